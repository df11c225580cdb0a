/*
 * The guidance on/off switch of the AFC menu and the console. On at every start and kept until the
 * game closes. Turning it off ends every AFC mode, RCS burn and split run and lets go of every craft AFC guidance holds; a craft that could not be
 * let go keeps a note that the menu shows under the switch until guidance is switched on again.
 * This is the slice of GuidanceWindow that the start needs; the guidance controller's other
 * slices join it.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.RcsTranslation;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

internal static partial class GuidanceWindow
{
    private static readonly Dictionary<string, string> _releaseFailures = new(StringComparer.Ordinal);

    /// <summary>Whether AFC guidance may fly at all; on at every start.</summary>
    internal static bool ModActive { get; private set; } = true;

    /// <summary>Switches guidance on or off; off ends every AFC mode, RCS burn and split run and releases every craft AFC guidance holds.</summary>
    internal static void SetModActive(bool active)
    {
        if (active == ModActive) return;
        ModActive = active;
        _releaseFailures.Clear();
        if (active) return;
        StopAllModes();
        foreach (Astronomical craft in LoadedVehicles.All)
        {
            if (craft is not Vehicle flown) continue;
            RcsStop.Cancel(flown);
            MultiPassController.Cancel(flown);
        }
        foreach (Vehicle vehicle in VehicleControlOwnership.HeldBy(ControlClaimant.Guidance))
        {
            try
            {
                VehicleControlOwnership.Release(vehicle, ControlClaimant.Guidance);
            }
            catch (Exception ex)
            {
                _releaseFailures[vehicle.Id] = $"AFC could not let go of {vehicle.Id}: {ex.Message}";
                LogHelper.WarnOnce("guidance-release:" + vehicle.Id + ":" + ex.GetType().Name,
                    $"[AFC] Releasing '{vehicle.Id}' when guidance was switched off failed: {ex}");
            }
        }
    }

    /// <summary>Why AFC could not let go of <paramref name="vehicle"/> when guidance went off; empty when it did.</summary>
    internal static string ReleaseFailure(Vehicle? vehicle)
        => vehicle is not null && _releaseFailures.TryGetValue(vehicle.Id, out string? failure) ? failure : "";
}
