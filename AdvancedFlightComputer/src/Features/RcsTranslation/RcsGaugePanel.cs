/*
 * The RCS line on the burn gauge's canvas, along its bottom edge: the delta-v flown of a burn the
 * thrusters fly now with its attitude and thruster mix, a stopped burn, or that the burn will be
 * flown on RCS with the propellant on board. Nothing is drawn for a burn the engine flies or a
 * craft without thrusters.
 */
using System.Globalization;
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Ui.Canvas;
using AdvancedFlightComputer.Features.Ui.Logic;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.RcsTranslation;

internal static class RcsGaugePanel
{
    private const float LineHeight = 18f;

    internal static void Draw(Burn? burn, Vehicle vehicle, FlightComputer fc, float2 min, float2 size)
    {
        if (burn is null || !SharedVehicleHooks.RcsEnabled) return;
        if (vehicle.Parts.Modules.Get<ThrusterController>().Length == 0) return;
        RcsExecRegistry.TryGet(vehicle.Id, out RcsExecution exec);
        string line;
        if (exec is { Faulted: true })
            line = exec.CleanupPending ? "RCS STOPPED, CLEANUP FAILED" : "RCS STOPPED: ERROR";
        else if (exec is { IsActive: true } && ReferenceEquals(exec.ActiveBurn, burn))
            line = string.Format(CultureInfo.InvariantCulture, "RCS {0:F2} / {1:F2} m/s, {2}, {3}",
                exec.FlownCci.Length(), exec.TargetCci.Length(), StrategyLabel(exec), ResolvedAllocator(exec));
        else if (RcsExecutor.ResolveMode(vehicle, exec?.FindOptions(burn.Time.Seconds(), burn.DeltaVVlf.Length())) == RcsExecutionMode.Rcs)
            line = string.Format(CultureInfo.InvariantCulture, "ON RCS, {0:F1} kg on board", RcsExecutor.AvailablePropellantCached(vehicle));
        else
            return;

        ImDrawListPtr dl = ImGui.GetWindowDrawList();
        float2 at = new(min.X + 6f, min.Y + size.Y - LineHeight - 4f);
        dl.AddRectFilled(new float2(min.X, at.Y - 2f), new float2(min.X + size.X, at.Y + LineHeight), Palette.Grid.A(0.5f), 0f);
        dl.AddText(at, exec is { Faulted: true } ? Palette.Warn.Solid : Palette.Text.Solid, line);
    }

    /// <summary>The thruster mix a burn flies with, as the BURNS page names it.</summary>
    internal static string ResolvedAllocator(RcsExecution exec) =>
        PageText.AllocatorLabels[exec.ResolvedAllocator == RcsAllocator.Lp ? 1 : 0];

    private static string StrategyLabel(RcsExecution exec) =>
        exec.ResolvedStrategy == RcsAttitudeStrategy.Align ? "ALIGN " + RcsExecutor.AxisName(exec.ResolvedAxis) : "HOLD";
}
