/*
 * Every guidance alert raises a stock timed notice first and then, if a history writer is set,
 * passes the same text, the vehicle's id and the severity to it.
 */
using System;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Core;

/// <summary>
/// The one path every guidance alert goes through: raises KSA's own notice and, when a history
/// writer has been registered (<see cref="History"/>), records the same string under the vehicle it
/// concerns. A missing registration leaves the alert itself to fire untouched, so the history is not
/// load bearing.
/// </summary>
internal static class AfcAlerts
{
    /// <summary>
    /// Optional history writer: text, owning vehicle's id, warning severity.
    /// </summary>
    internal static Action<string, string, bool>? History;

    /// <summary>
    /// In-game note in the given color for the given number of seconds.
    /// </summary>
    public static void Info(string text, byte4 color, double seconds,
        KSA.Vehicle? vehicle = null)
    {
        // The notice fires before Record, so a history failure cannot suppress it.
        TimedAlert.Create(text, color, seconds);
        Record(text, vehicle, warning: false);
    }

    /// <summary>
    /// In-game warning, shown for five seconds.
    /// </summary>
    public static void Warning(string text, KSA.Vehicle? vehicle = null)
    {
        // Warnings always last five seconds, whatever the caller would like.
        TimedAlert.CreateWarning(text, 5.0);
        Record(text, vehicle, warning: true);
    }

    private static void Record(string text, KSA.Vehicle? vehicle, bool warning)
    {
        // The history is best effort: the in-game alert above has already fired.
        try
        {
            // With no vehicle given, the controlled vehicle is used; if that is also null, the id
            // sent is an empty string.
            History?.Invoke(text, (vehicle ?? KSA.Program.ControlledVehicle)?.Id ?? "", warning);
        }
        catch (Exception e)
        {
            // Keyed on the exception type, so each kind of failure is logged once instead of once
            // per alert.
            LogHelper.WarnOnce("afc-alert-history:" + e.GetType().Name,
                $"[AFC] Alert history failed: {e.Message}");
        }
    }
}
