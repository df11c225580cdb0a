using System;

namespace AdvancedFlightComputer.Features.Ui.Logic;

// One stage's fuel for burn arithmetic: the mass the stage ignites with,
// the propellant it holds and its exhaust velocity.
internal readonly record struct StageFuel(
    int Number,
    double StartMassKg,
    double FuelKg,
    double ExhaustVelocityMs);

// What one burn draws: the first and last stage it draws from, the
// propellant it uses and the Δv the stages cannot cover.
internal readonly record struct BurnPay(
    int FirstStage,
    int LastStage,
    double PropellantKg,
    double ShortMs);

// The burn budget: whether the stages carry the Δv the burns ask for, and
// which stages each burn draws from, by the rocket equation.
internal static class BurnBudget
{
    // The propellant to lose for a mass to change velocity by a Δv: the
    // inverse of DvFromMass. Zero on a non-positive Δv, mass or exhaust
    // velocity.
    public static double MassForDv(double m0, double dv, double ve)
    {
        return !(m0 > 0.0) || !(ve > 0.0) || !(dv > 0.0) ? 0.0 : m0 * (1.0 - Math.Exp(-dv / ve));
    }

    public static double DvFromMass(double m0, double m1, double ve)
    {
        return !(m0 > 0.0) || !(m1 > 0.0) || !(ve > 0.0) || !(m0 >= m1) ? 0.0 : ve * Math.Log(m0 / m1);
    }

    // The Δv the stages hold: the sum of each stage's whole draw to
    // exhaustion.
    public static double OnBoard(StageFuel[] stages)
    {
        double sum = 0.0;
        foreach (StageFuel s in stages)
        {
            sum += DvFromMass(s.StartMassKg, s.StartMassKg - s.FuelKg, s.ExhaustVelocityMs);
        }
        return sum;
    }

    // Short when the burns ask for more than 0.1 % over what is on board.
    public static bool IsShort(double onBoardMs, double totalDv)
    {
        return totalDv > onBoardMs * (1.0 + 0.001);
    }

    // The stage draw each burn pays, the stages worked in the given order:
    // the propellant it uses, the stages it draws down through, and the Δv
    // left uncovered once the stages run out. A burn that outlasts a stage
    // goes on with the next one at that stage's start mass.
    public static BurnPay[] Pay(StageFuel[] stages, double[] burnsDv)
    {
        var pays = new BurnPay[burnsDv.Length];
        int current = 0;
        double left = stages.Length > 0 ? stages[0].FuelKg : 0.0;
        double mass = stages.Length > 0 ? stages[0].StartMassKg : 0.0;
        for (int b = 0; b < burnsDv.Length; b++)
        {
            double want = Math.Max(0.0, burnsDv[b]);
            int first = -1;
            int last = -1;
            double paid = 0.0;
            while (want > 1.0e-6 && current < stages.Length)
            {
                if (left <= 1.0e-6)
                {
                    current++;
                    if (current < stages.Length)
                    {
                        left = stages[current].FuelKg;
                        mass = stages[current].StartMassKg;
                    }
                    continue;
                }
                double ve = stages[current].ExhaustVelocityMs;
                double draw = MassForDv(mass, want, ve);
                if (first < 0)
                {
                    first = current;
                }
                last = current;
                if (draw <= left)
                {
                    paid += draw;
                    left -= draw;
                    mass -= draw;
                    want = 0.0;
                }
                else
                {
                    want -= DvFromMass(mass, mass - left, ve);
                    paid += left;
                    mass -= left;
                    left = 0.0;
                }
            }
            pays[b] = new BurnPay(first, last, paid, want > 1.0e-6 ? want : 0.0);
        }
        return pays;
    }

    // What the stages hold once the given burns have drawn on them in
    // order; emptied stages are left out.
    public static StageFuel[] After(StageFuel[] stages, double[] burnsDv)
    {
        var left = (StageFuel[])stages.Clone();
        int current = 0;
        foreach (double want0 in burnsDv)
        {
            double want = Math.Max(0.0, want0);
            while (want > 1.0e-6 && current < left.Length)
            {
                StageFuel s = left[current];
                if (s.FuelKg <= 1.0e-6)
                {
                    current++;
                    continue;
                }
                double draw = MassForDv(s.StartMassKg, want, s.ExhaustVelocityMs);
                double payed = Math.Min(draw, s.FuelKg);
                want = draw <= s.FuelKg ? 0.0 : want - DvFromMass(s.StartMassKg, s.StartMassKg - s.FuelKg, s.ExhaustVelocityMs);
                left[current] = s with { StartMassKg = s.StartMassKg - payed, FuelKg = s.FuelKg - payed };
            }
        }
        return Array.FindAll(left, s => s.FuelKg > 1.0e-6);
    }

    // The stage a burn is drawn from, by name: one stage's number when
    // its whole draw sits on one stage, the run when it reaches past it.
    public static string Payer(StageFuel[] stages, in BurnPay pay)
    {
        if (pay.FirstStage != pay.LastStage)
        {
            return "SEQ " + stages[pay.FirstStage].Number.ToString(Fmt.Inv) + "-"
                 + stages[pay.LastStage].Number.ToString(Fmt.Inv);
        }
        return "SEQ " + stages[pay.FirstStage].Number.ToString(Fmt.Inv);
    }
}
