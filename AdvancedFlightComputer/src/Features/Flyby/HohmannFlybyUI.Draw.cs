/*
 * The TRANSFER page's flyby request, drawing half: the FLYBY rows of the page's GNC fold (the
 * switch, the periapsis height, what it is measured from and the side), the inset's readouts (the
 * periapsis the armed departure predicts and the side's word), and the preview of the plan that
 * departure gives, as lines on the map and markers in the world. The preview is built again only
 * when the armed departure changes.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Transfer;
using KSA;

namespace AdvancedFlightComputer.Features.Flyby;

internal static partial class HohmannFlybyUI
{
    private static readonly string[] ReferenceLabels = ["SURFACE", "CENTER", "ATMOSPHERE"];
    private static readonly FlybyReference[] References = [FlybyReference.Surface, FlybyReference.Center, FlybyReference.Atmosphere];
    private static readonly string[] SideLabels = ["INNER", "OUTER", "NORTH", "SOUTH"];
    private static readonly FlybySide[] Sides = [FlybySide.Inner, FlybySide.Outer, FlybySide.North, FlybySide.South];

    // the preview: the craft and the departure it was built for, the plan, its periapsis at the moon
    private static Vehicle? _previewOwner;
    private static FlybyTargeting.FlybyResult? _previewFor;
    private static FlightPlan? _previewPlan;
    private static double _previewPe = double.NaN;

    /// <summary>Whether the FLYBY rows show: the session's destination is a moon of the craft's body.</summary>
    internal static bool FoldRowsShown
        => TransferSession.Source?.Orbit?.Parent is { } parent && TransferSession.Destination is Celestial moon
           && moon.Orbit?.Parent?.Id == parent.Id;

    /// <summary>How many FLYBY rows differ from their defaults.</summary>
    internal static int ChangedInFold
        => !Enabled ? 0 : 1 + (PeriapsisAltitudeM != 100_000 ? 1 : 0) + (Reference != FlybyReference.Surface ? 1 : 0)
            + (Side != FlybySide.Outer ? 1 : 0);

    /// <summary>The side the flyby passes, as the inset names it.</summary>
    internal static string SideLabel => SideLabels[Array.IndexOf(Sides, Side)] + " SIDE";

    /// <summary>The periapsis radius (m) about the moon that the armed departure's plan predicts; NaN without one.</summary>
    internal static double PredictedPeriapsisRadius
    {
        get
        {
            RefreshPreview();
            return _previewPe;
        }
    }

    /// <summary>The FLYBY rows: the switch, then with it on the periapsis height, its reference and the side.</summary>
    internal static void DrawFoldRows()
    {
        bool on = Enabled;
        if (ConsoleUi.CheckboxRow("TARGET FLYBY PERIAPSIS", "AfcFlybyEnabled", ref on,
                "Aims the departure at a periapsis beside the moon instead of its centre."))
            Enabled = on;
        if (!Enabled)
            return;
        double km = PeriapsisAltitudeM / 1000d;
        if (ConsoleUi.InputDoubleRow("FLYBY PE", "##AfcFlybyPe", ref km, 10, 100, "%.1f", default, "km"))
            PeriapsisAltitudeM = Math.Max(0d, km) * 1000d;
        int from = ConsoleUi.ChoiceRow("PE FROM", "AfcFlybyReference", ReferenceLabels, Array.IndexOf(References, Reference));
        if (from >= 0)
            Reference = References[from];
        int side = ConsoleUi.ChoiceRow("SIDE", "AfcFlybySide", SideLabels, Array.IndexOf(Sides, Side));
        if (side >= 0)
            Side = Sides[side];
    }

    /// <summary>A flyby is asked for, so the line aimed at the moon's centre would show the wrong course.</summary>
    internal static bool ReplacesCenterAimedPreview() => FlybyRequested;

    /// <summary>Whether the flyby preview draws this frame, and for which craft.</summary>
    internal static bool ShouldRenderPreview(out Vehicle vehicle)
    {
        RefreshPreview();
        vehicle = _previewOwner!;
        return _previewPlan is { Patches.Count: > 0 } && TransferSession.ShowMap && TransferSession.PageVisible
               && !TransferSession.SingleBurnCreated;
    }

    /// <summary>The preview's orbit lines on the map.</summary>
    internal static void RenderPreview(IViewport viewport, Vehicle vehicle)
    {
        if (_previewPlan is not { Patches.Count: > 0 } plan)
            return;
        if (plan.Patches[0].Orbit.IsMissingPoints())
        {
            foreach (var patch in plan.Patches)
            {
                patch.HidePatch = false;
                patch.Orbit.UpdateCachedPoints(UpdateTaskUtils.GenerateSpacedPoints(patch));
            }
        }
        plan.AddLineInstances(viewport, vehicle, true, false, null, true);
    }

    /// <summary>The preview's markers (the burn, the periapsis at the moon) in the world.</summary>
    internal static void DrawPreviewUi(IGameViewport viewport, Astronomical.UiContext context)
        => _previewPlan?.DrawUi(viewport, context, true, false, false, true);

    // Builds the preview again when the armed departure (or the craft) changed; clears it when none is armed.
    private static void RefreshPreview()
    {
        Vehicle? vehicle = TransferSession.Source;
        if (vehicle is null || vehicle.IsDisposed || TransferSession.Info?.Target is not Celestial moon
            || !TryGetArmed(vehicle, out FlybyTargeting.FlybyResult armed))
        {
            ClearPreview();
            return;
        }
        if (ReferenceEquals(vehicle, _previewOwner) && _previewFor == armed)
            return;
        _previewOwner = vehicle;
        _previewFor = armed;
        // a periapsis under the surface is drawn too: the inset marks the graze
        var prediction = BuildPreview(vehicle, moon, moon, armed, out FlightPlan? plan, surface: false);
        _previewPlan = plan;
        _previewPe = prediction.PeriapsisRadius ?? double.NaN;
    }

    private static void ClearPreview()
    {
        _previewOwner = null;
        _previewFor = null;
        _previewPlan = null;
        _previewPe = double.NaN;
    }
}
