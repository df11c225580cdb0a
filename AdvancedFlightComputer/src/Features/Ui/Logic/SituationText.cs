using System;

namespace AdvancedFlightComputer.Features.Ui.Logic;

// What the craft is doing, as words: the kind of motion (where, an orbit, a fall), the
// figures worth reading about that kind of motion (an orbit's extremes, the height and
// time to impact of a fall, whether the engine is lit), and who flies it.
internal enum CraftSituation { Unknown, Ground, Orbit, CoastingUp, FallingAir, FallingNoAir, Escaping,
    // The same situations by the other names the pages give them.
    Airborne = CoastingUp, Suborbital = CoastingUp, Flying = FallingAir, AtmosphericFlight = FallingAir, Terminal = FallingNoAir,
    Static = Ground }

internal enum SeedPhase
{
    Unknown,
    Ground,
    Orbit,
    Suborbital,
    Escaping,
}

// What the craft is doing, with the figures worth reading about it. NaN here means
// that figure has no reading the caller could show, and the text downstream leaves it
// out rather than printing one.
internal readonly record struct SituationFacts(
    CraftSituation Where,
    string Body = "",
    double PeKm = double.NaN,
    double ApKm = double.NaN,
    bool Thrust = false,
    bool HasAir = false,
    double HeightM = double.NaN,
    double ImpactS = double.NaN);

internal static class SituationText
{
    // Who flies when the computer does not: the player.
    public const string YouFly = "MANUAL";

    // Where the craft is.
    public static CraftSituation Classify(bool contact, bool bound, double periapsis, double nearSurfaceRadius,
                                          double radialSpeed, bool hasAir)
    {
        if (contact) return CraftSituation.Ground;
        if (double.IsNaN(periapsis) || double.IsNaN(nearSurfaceRadius) || double.IsNaN(radialSpeed)) return CraftSituation.Unknown;
        bool clear = periapsis > nearSurfaceRadius;
        bool outbound = radialSpeed > 0.0;
        if (bound && clear) return CraftSituation.Orbit;
        if (!bound && (clear || outbound)) return CraftSituation.Escaping;
        if (outbound) return CraftSituation.CoastingUp;
        return hasAir ? CraftSituation.FallingAir : CraftSituation.FallingNoAir;
    }

    public static bool IsFalling(CraftSituation where) =>
        where is CraftSituation.FallingAir or CraftSituation.FallingNoAir;

    // A falling craft with a known, positive time to impact.
    public static bool ImpactKnown(in SituationFacts f) =>
        IsFalling(f.Where) && double.IsFinite(f.ImpactS) && f.ImpactS > 0.0;

    // The sentence inside a landing line: from "IMPACT T-" through its period.
    public static (int At, int Length) ImpactWords(string line)
    {
        int at = line.IndexOf("IMPACT T-", StringComparison.Ordinal);
        if (at < 0) return (-1, 0);
        int period = line.IndexOf('.', at);
        return (at, (period < 0 ? line.Length : period + 1) - at);
    }

    // FALL, unless the engine is lit with no impact in sight: then DESCENT.
    private static string FallWord(in SituationFacts f) =>
        !f.Thrust || (double.IsFinite(f.ImpactS) && f.ImpactS > 0.0) ? "FALL" : "DESCENT";

    // A falling craft's detail: height first, then the time to impact.
    private static string FallFacts(in SituationFacts f, bool height = true, bool impact = true)
    {
        string heightText = height && double.IsFinite(f.HeightM) ? Fmt.Height(f.HeightM) : "";
        string imp = impact && double.IsFinite(f.ImpactS) && f.ImpactS > 0.0 ? "IMPACT T-" + Fmt.Time(f.ImpactS) : "";
        return heightText.Length > 0 && imp.Length > 0 ? heightText + ". " + imp : heightText + imp;
    }

    // The situation alone: where the craft is, named after what it orbits or falls
    // toward, and how. Empty in an unknown state with no words to give it.
    public static string Place(in SituationFacts f, bool orbitShown = false)
    {
        string lead = f.Where switch
        {
            CraftSituation.Ground => "LANDED",
            CraftSituation.Orbit => "ORBIT",
            CraftSituation.CoastingUp => f.Thrust ? "ASCENT" : "COAST",
            CraftSituation.FallingAir or CraftSituation.FallingNoAir => FallWord(f),
            CraftSituation.Escaping => "ESCAPE",
            _ => "",
        };
        if (lead.Length == 0) return "";

        string body = f.Body.Length > 0 ? ", " + f.Body : "";

        string detail;
        if (IsFalling(f.Where))
        {
            string fall = FallFacts(f);
            detail = fall.Length > 0 ? ", " + fall : f.Where == CraftSituation.FallingNoAir ? ", NO AIR" : "";
        }
        else if (f.Where == CraftSituation.Orbit && !orbitShown && double.IsFinite(f.PeKm) && double.IsFinite(f.ApKm))
            detail = ", " + Fmt.Orbit(f.PeKm, f.ApKm);
        else if (f.Where == CraftSituation.CoastingUp && !orbitShown && double.IsFinite(f.ApKm))
            detail = ", AP " + Fmt.Km(f.ApKm);
        else
            detail = "";

        return lead + body + detail;
    }

    // The Now and flying sentence: the situation, then who has it, dot-separated.
    public static string Line(in SituationFacts f, string who = YouFly)
    {
        string place = Place(f);
        return place.Length > 0 ? place + ". " + who : who;
    }

    // The Now sentence re-laid for the room it has, as whole sentences: the body drops
    // first, then the falling height, then the fall word, and last all but who flies.
    public static string LineThatFits(in SituationFacts f, Func<string, float> measure, float room, string who = YouFly)
    {
        string line = Line(f, who);
        string full = IsFalling(f.Where) ? FallFacts(f) : "";
        if (full.Length == 0 || measure(line) <= room) return line;

        string word = FallWord(f);
        string narrower = word + ", " + full + ". " + who;
        if (measure(narrower) <= room) return narrower;

        string impactText = FallFacts(f, height: false);
        string narrowest = impactText.Length > 0 ? word + ". " + impactText + ". " + who : word + ". " + who;
        if (measure(narrowest) <= room) return narrowest;

        string bare = impactText.Length > 0 ? impactText + ". " + who : who;
        return measure(bare) <= room ? bare : who;
    }

    // A message followed by who flies, as its own sentence.
    public static string WithWho(string message, string who = YouFly) =>
        message.EndsWith('.') ? message + " " + who : message + ". " + who;

    // A message with who flies, or its brief form when the full one does not fit. If
    // neither fits, the message stands alone.
    public static string MessageLine(string message, Func<string, float> measure, float room, string who = YouFly)
    {
        string line = WithWho(message, who);
        if (measure(line) <= room) return line;

        string brief = WithWho(PageText.FinishedBrief(message), who);
        return brief != line && measure(brief) <= room ? brief : message;
    }

    // The engine's share left while the craft falls. Nothing when it is unknown or
    // below half a percent.
    public static string EngineLeftLine(in SituationFacts f, double? percent) =>
        IsFalling(f.Where) && percent is { } left && left >= 0.5
            ? "ENGINE AT " + left.ToString("F0", Fmt.Inv) + " %."
            : "";

    // The body line's own reading: the place with its figures, leaving out those
    // already shown elsewhere.
    public static string FlyingPlace(
        in SituationFacts f, bool orbitShown = false, bool heightShown = false, bool impactShown = false)
    {
        switch (f.Where)
        {
            case CraftSituation.CoastingUp:
                return orbitShown || !double.IsFinite(f.ApKm) ? f.Body : Joined(f.Body, "AP " + Fmt.Km(f.ApKm));
            case CraftSituation.FallingAir:
            case CraftSituation.FallingNoAir:
                return Joined(f.Body, FallFacts(f, !heightShown, !impactShown));
        }
        return Place(f, orbitShown);
    }

    private static string Joined(string body, string detail) =>
        body.Length > 0 && detail.Length > 0 ? body + ", " + detail : body + detail;
}
