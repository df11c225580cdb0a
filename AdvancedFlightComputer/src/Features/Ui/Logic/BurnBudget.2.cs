/*
 * Splits planned burns over the craft's stages by the rocket equation. MassForDv and DvFromMass
 * are the two directions of that equation, and everything else is built on them. OnBoard sums each
 * stage's full-fuel dv, while Pay walks the burns in order through the stages, carrying the
 * current stage, its fuel and its mass from burn to burn. After replays the same walk on a copy
 * and returns the stages still holding fuel, and Payer turns one Pay entry into a stage label.
 */
using System;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// What a burn can spend of the craft: one stage's own fuel by the rocket equation, then the
/// stage below.
/// </summary>
internal static class BurnBudget
{
    /// <summary>The propellant mass the rocket equation burns out of <paramref name="m0"/> at
    /// <paramref name="ve"/> to gain <paramref name="dv"/>.</summary>
    public static double MassForDv(double m0, double dv, double ve)
    {
        // A zero, negative or NaN input fails the positive tests and yields 0 kg. Example: m0 1000
        // kg, ve 3000 m/s and dv 300 m/s give 1000 × (1 − e^−0.1) ≈ 95.2 kg.
        if (!(m0 > 0d) || !(ve > 0d) || !(dv > 0d)) return 0d;
        return m0 * (1d - Math.Exp(-dv / ve));
    }

    public static double DvFromMass(double m0, double m1, double ve)
    {
        // Non-positive or NaN masses or velocity, or an end mass above the start mass, give 0.
        // Example: 1000 kg down to 500 kg at 3000 m/s gives 3000 × ln 2 ≈ 2079 m/s.
        if (!(m0 > 0d) || !(m1 > 0d) || !(ve > 0d) || m0 < m1) return 0d;
        return ve * Math.Log(m0 / m1);
    }

    /// <summary>What the craft's own fuel can do, stage by stage.</summary>
    public static double OnBoard(StageFuel[] stages)
    {
        double sum = 0;
        // A stage whose fuel is at least its start mass leaves no positive end mass and adds 0.
        foreach (StageFuel s in stages)
            sum += DvFromMass(s.StartMassKg, s.StartMassKg - s.FuelKg, s.ExhaustVelocityMs);
        return sum;
    }

    /// <summary>Whether the burns ask for more than 0.1% above what is on board.</summary>
    public static bool IsShort(double onBoardMs, double totalDv)
        => totalDv > onBoardMs * 1.001;

    /// <summary>Which stages pay each burn, the propellant it spends and the dv left unpaid.</summary>
    public static BurnPay[] Pay(StageFuel[] stages, double[] burnsDv)
    {
        var result = new BurnPay[burnsDv.Length];
        int stage = 0;
        // The running fuel and mass belong to the current stage and carry across burns, so a later
        // burn starts from what the earlier ones left of that stage.
        double fuelKg = stages.Length > 0 ? stages[0].FuelKg : 0;
        double m = stages.Length > 0 ? stages[0].StartMassKg : 0;
        for (int i = 0; i < burnsDv.Length; i++)
        {
            double remainTarget = Math.Max(0d, burnsDv[i]);
            int first = -1, last = -1;
            double spent = 0;
            // The 1e-6 limits here and below absorb rounding residue in m/s and kg, so a leftover
            // crumb neither opens a new stage nor counts as unpaid.
            while (remainTarget > 1e-6 && stage < stages.Length)
            {
                // An empty stage hands over to the next, which restarts from its own start mass;
                // past the last stage the loop ends with the rest of the burn unpaid.
                if (fuelKg <= 1e-6)
                {
                    stage++;
                    if (stage < stages.Length)
                    {
                        fuelKg = stages[stage].FuelKg;
                        m = stages[stage].StartMassKg;
                    }
                    continue;
                }
                double v = stages[stage].ExhaustVelocityMs;
                double need = MassForDv(m, remainTarget, v);
                if (first < 0) first = stage;
                last = stage;
                // Either the stage covers the rest of the burn, or it burns dry, the dv its whole
                // remaining fuel gives is taken off, and the next pass moves to the next stage.
                if (need <= fuelKg)
                {
                    spent += need;
                    fuelKg -= need;
                    m -= need;
                    remainTarget = 0;
                }
                else
                {
                    remainTarget -= DvFromMass(m, m - fuelKg, v);
                    spent += fuelKg;
                    m -= fuelKg;
                    fuelKg = 0;
                }
            }
            // First and last stay -1 when the burn is zero or no stage has fuel left to pay it.
            result[i] = new BurnPay(first, last, spent, remainTarget > 1e-6 ? remainTarget : 0);
        }
        return result;
    }

    /// <summary>The stages left after the burns, with the propellant they spent taken off.</summary>
    public static StageFuel[] After(StageFuel[] stages, double[] burnsDv)
    {
        // Works on a copy so the caller's array is untouched; index i carries across burns in the
        // same way as Pay's stage.
        var chain = (StageFuel[])stages.Clone();
        int i = 0;
        foreach (double dv in burnsDv)
        {
            double rem = Math.Max(0, dv);
            while (rem > 1e-6 && i < chain.Length)
            {
                StageFuel s = chain[i];
                if (s.FuelKg <= 1e-6) { i++; continue; }
                double need = MassForDv(s.StartMassKg, rem, s.ExhaustVelocityMs);
                double spend = Math.Min(need, s.FuelKg);
                // Same split as Pay: the burn is fully paid when the fuel covers it, otherwise the
                // stage is emptied and its fuel's dv is deducted from what remains.
                rem = need <= s.FuelKg ? 0d
                    : rem - DvFromMass(s.StartMassKg, s.StartMassKg - s.FuelKg, s.ExhaustVelocityMs);
                chain[i] = s with { StartMassKg = s.StartMassKg - spend, FuelKg = s.FuelKg - spend };
            }
        }
        // Stages emptied to within 1e-6 kg are dropped, so the result can be shorter than the
        // input.
        return Array.FindAll(chain, s => s.FuelKg > 1e-6);
    }

    /// <summary>"SEQ n" for one stage, "SEQ n-m" when the burn spends across sequences.</summary>
    public static string Payer(StageFuel[] stages, in BurnPay pay) => pay.FirstStage == pay.LastStage
        ? "SEQ " + stages[pay.FirstStage].Number.ToString(Fmt.Inv)
        : "SEQ " + stages[pay.FirstStage].Number.ToString(Fmt.Inv) + "-" + stages[pay.LastStage].Number.ToString(Fmt.Inv);
}
