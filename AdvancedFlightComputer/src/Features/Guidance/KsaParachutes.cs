/*
 * Counts, arms and inspects the stock parachute modules across a whole vehicle. Every method
 * returns zero or false when the vehicle or its parts are null. ArmAll only hands chutes to the
 * game's own deployment processing, and AnyOpen reads the resulting state, so a caller can arm and
 * then poll for an open canopy.
 */
namespace AdvancedFlightComputer.Features.Guidance;

// The stock `Parachute` module: Arm() moves a fitted chute from its initial state into the safety
// check, from where the game's own processing deploys it.
internal static class KsaParachutes {
    // Counts the fitted, enabled chutes.
    public static int Count(KSA.Vehicle? vehicle) {
        var parts = vehicle?.Parts;
        if (parts == null) {
            return 0;
        }
        var count = 0;
        foreach (var chute in parts.Modules.Get<KSA.Parachute>()) {
            // Counts chutes regardless of their current state, so chutes that are already open or
            // spent are included.
            if (chute.Fitted && chute.IsEnabled !=false) {
                count++;
            }
        }
        return count;
    }

    // Arms every fitted, enabled chute still in its initial state and returns how many were armed.
    public static int ArmAll(KSA.Vehicle? vehicle) {
        var parts = vehicle?.Parts;
        if (parts == null) {
            return 0;
        }
        var armed = 0;
        foreach (var chute in parts.Modules.Get<KSA.Parachute>()) {
            // Only chutes whose State reads Deployed are passed to Arm().
            if (!chute.Fitted || !chute.IsEnabled || chute.State != KSA.ChuteState.Deployed) {
                continue;
            }
            chute.Arm();
            // A chute counts only if Arm() actually moved it to SafetyCheck.
            if (chute.State == KSA.ChuteState.SafetyCheck) {
                armed++;
            }
        }
        return armed;
    }

    // Whether any chute is deploying or open.
    public static bool AnyOpen(KSA.Vehicle? vehicle) {
        var parts = vehicle?.Parts;
        if (parts == null) {
            return false;
        }
        foreach (var chute in parts.Modules.Get<KSA.Parachute>()) {
            // Looks at every chute, whether fitted or enabled, and returns on the first one in any
            // of these four states.
            switch (chute.State) {
                case KSA.ChuteState.PilotDeploying:
                case KSA.ChuteState.CanopyDeploying:
                case KSA.ChuteState.Open:
                case KSA.ChuteState.UserSlider:
                    return true;
            }
        }
        return false;
    }
}
