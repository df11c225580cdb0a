/*
 * The shared assessment and stage colours, and the rule that inks a miss. The canvas's Palette is
 * only the drawable view of this one table, so the Logic layer and its tests read the same colours.
 * Warnings are orange and bad news red, results that hold green; the OnBand and Dim variants keep
 * them readable on the highlighted band and on dimmed rows.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>The colours with meaning, and how a miss is inked.</summary>
internal static class ColorRules
{
    /// <summary>A warning: orange.</summary>
    public static readonly Rgb8 Warn = new(255, 166, 48);

    /// <summary>Something that fails: red.</summary>
    public static readonly Rgb8 Bad = new(238, 82, 72);

    /// <summary>AFC's own colour, also its plan's.</summary>
    public static readonly Rgb8 Afc = new(86, 196, 255);

    /// <summary>The path the craft flies.</summary>
    public static readonly Rgb8 Flown = new(236, 240, 245);

    /// <summary>The target and where the craft arrives at it.</summary>
    public static readonly Rgb8 Target = new(220, 120, 255);

    /// <summary>The game's own autopilot and planner.</summary>
    public static readonly Rgb8 Stock = new(255, 214, 92);

    /// <summary><see cref="Stock"/> on a dimmed row.</summary>
    public static readonly Rgb8 StockDim = new(150, 128, 66);

    /// <summary><see cref="Warn"/> on the highlighted band.</summary>
    public static readonly Rgb8 WarnOnBand = new(255, 196, 110);

    /// <summary><see cref="Bad"/> on the highlighted band.</summary>
    public static readonly Rgb8 BadOnBand = new(255, 132, 120);

    /// <summary>Dimmed text on the highlighted band.</summary>
    public static readonly Rgb8 DimOnBand = new(160, 172, 186);

    /// <summary>A result that holds: green.</summary>
    public static readonly Rgb8 Good = new(96, 214, 120);

    /// <summary><see cref="Warn"/> on a dimmed row.</summary>
    public static readonly Rgb8 WarnDim = new(150, 104, 44);

    /// <summary><see cref="Bad"/> on a dimmed row.</summary>
    public static readonly Rgb8 BadDim = new(140, 62, 58);

    /// <summary>The atmosphere.</summary>
    public static readonly Rgb8 Air = new(92, 150, 220);

    /// <summary>Dynamic pressure and angle of attack.</summary>
    public static readonly Rgb8 QAlpha = new(240, 140, 80);

    /// <summary>A value changed from its default.</summary>
    public static readonly Rgb8 Changed = new(120, 220, 200);

    /// <summary>The stage hues, in the order the stages fire; further stages take them again.</summary>
    private static readonly Rgb8[] Stages =
    [
        new(86, 196, 255),
        new(255, 166, 48),
        new(140, 220, 90),
        new(230, 110, 200),
        new(255, 226, 90),
        new(120, 140, 255),
        new(90, 220, 200),
        new(220, 130, 100),
    ];

    /// <summary>The hue of stage <paramref name="index"/>, cycling through the stage hues; a negative index counts back from the end.</summary>
    public static Rgb8 Stage(int index) => Stages[(index % Stages.Length + Stages.Length) % Stages.Length];

    /// <summary>
    /// The ink for a miss of <paramref name="km"/>: green on target, orange when far off, or when
    /// off target with nothing flying to correct it; plain otherwise and when the miss is not a number.
    /// </summary>
    public static PlanTone MissTone(double km, bool flying, bool far, double onTargetKm)
    {
        if (!double.IsFinite(km)) return PlanTone.Plain;
        if (km <= onTargetKm) return PlanTone.Good;
        return far || !flying ? PlanTone.Warn : PlanTone.Plain;
    }
}
