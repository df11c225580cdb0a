/*
 * Keeps a process-wide registry of surface providers, each a bundle of delegates, and turns their
 * raw per-vehicle lists into ControlSurface objects. Register swaps in a new provider array under
 * a lock, so Collect and Any read a snapshot without locking. Collect refills a list the caller
 * owns, skipping invalid entries and logging provider exceptions instead of throwing. Each surface
 * keeps its provider, so reads, clamped commands and Poser lookups all go back to the delegates
 * that listed it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdvancedFlightComputer.Core;

namespace AdvancedFlightComputer.Features.AeroControl;

/// <summary>
/// One commandable aerodynamic surface on a vehicle, as reported by a registered provider.
/// <para>
/// The FCS only ever sees a deflection setpoint per surface and its limits; everything part-specific
/// lives in the provider.
/// </para>
/// </summary>
/// <remarks>
/// Deflections are degrees; commands are clamped to [MinDeg, MaxDeg]; `RateDegS` is the actuator slew
/// in &deg;/s (0 = commanded step).
/// </remarks>
public sealed class ControlSurface
{
    /// <summary>
    /// Only Collect builds surfaces, after checking that the range is finite with MaxDeg above
    /// MinDeg and turning a bad rate into 0.
    /// </summary>
    internal ControlSurface(
        ControlSurfaces.Provider provider,
        KSA.Part part,
        string name,
        double minDeg,
        double maxDeg,
        double rateDegS)
    {
        Provider = provider;
        Part = part;
        Name = name;
        MinDeg = minDeg;
        MaxDeg = maxDeg;
        RateDegS = rateDegS;
    }

    internal ControlSurfaces.Provider Provider { get; }
    public KSA.Part Part { get; }
    public string Name { get; }
    public double MinDeg { get; }
    public double MaxDeg { get; }
    public double RateDegS { get; }

    /// <summary>
    /// Each read calls the provider again, so the value is live and never cached here.
    /// </summary>
    public double DeflectionDeg => Provider.Deflection(Part);
    /// <summary>
    /// Math.Clamp throws when min exceeds max, which Collect rules out; with a range of -20 to 15,
    /// Command(30) sends 15 and Command(-40) sends -20.
    /// </summary>
    public void Command(double deg) => Provider.Command(Part, Math.Clamp(deg, MinDeg, MaxDeg));
}

/// <summary>The control-surface provider registry.</summary>
public static class ControlSurfaces
{
    private static readonly object Gate = new();
    /// <summary>
    /// The array is replaced whole and never changed in place, so a reader iterating it keeps a
    /// consistent snapshot even if Register runs at the same time.
    /// </summary>
    private static Provider[] _providers = Array.Empty<Provider>();

    internal sealed record Provider(
        string Name,
        Func<KSA.Vehicle, IReadOnlyList<(KSA.Part Part, string Name, double MinDeg, double MaxDeg, double RateDegS)>> Collect,
        Func<KSA.Part, double> Deflection,
        Action<KSA.Part, double> Command,
        Func<KSA.Vehicle, KSA.Part, Func<KSA.Aero.Aerodynamics, Action<double>>> Poser);

    /// <summary>Register (or replace, by name) a surface provider.</summary>
    public static void Register(
        string name,
        Func<KSA.Vehicle, IReadOnlyList<(KSA.Part Part, string Name, double MinDeg, double MaxDeg, double RateDegS)>> collect,
        Func<KSA.Part, double> deflection,
        Action<KSA.Part, double> command,
        Func<KSA.Vehicle, KSA.Part, Func<KSA.Aero.Aerodynamics, Action<double>>> poser)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(collect);
        ArgumentNullException.ThrowIfNull(deflection);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(poser);

        var provider = new Provider(name, collect, deflection, command, poser);
        lock (Gate)
        {
            // Any provider with the same name (ordinal, case-sensitive match) is dropped before
            // appending, so re-registering replaces it and also moves it to the end of the
            // iteration order.
            var list = new List<Provider>(_providers.Length + 1);
            foreach (var p in _providers)
                if (!string.Equals(p.Name, name, StringComparison.Ordinal)) list.Add(p);
            list.Add(provider);
            _providers = list.ToArray();
        }
    }

    /// <summary>True once at least one surface provider is registered.</summary>
    public static bool Any => _providers.Length != 0;

    /// <summary>
    /// All control surfaces on the vehicle across every registered provider. Filtered to finite,
    /// ordered ranges; never mutates the vehicle.
    /// </summary>
    internal static void Collect(KSA.Vehicle vehicle, List<ControlSurface> into)
    {
        // Cleared first so the caller can reuse one list; on a null vehicle it stays empty.
        into.Clear();
        if (vehicle is null) return;

        foreach (var provider in _providers)
        {
            try
            {
                foreach (var (part, name, minDeg, maxDeg, rateDegS) in provider.Collect(vehicle))
                {
                    // The negated comparison also drops NaN bounds, because every comparison with
                    // NaN is false; equal bounds are dropped too.
                    if (part is null || !(maxDeg > minDeg)) continue;
                    if (!double.IsFinite(minDeg) || !double.IsFinite(maxDeg)) continue;
                    // A NaN, infinite, zero or negative rate becomes 0, the commanded-step case,
                    // so a rate of -5 is stored as 0.
                    into.Add(new ControlSurface(provider, part, name ?? "",
                        minDeg, maxDeg, double.IsFinite(rateDegS) && rateDegS > 0d ? rateDegS : 0d));
                }
            }
            catch (Exception ex)
            {
                // Surfaces this provider added before throwing stay in the list; the warning key
                // includes the provider name, so each provider is keyed separately.
                LogHelper.WarnOnce("afc-surfaces-collect:" + provider.Name,
                    $"[AFC] Control surface provider '{provider.Name}' failed to list the surfaces of " +
                    $"'{vehicle.Id}': {ex.Message}");
            }
        }
    }

    /// <summary>Resolve the aero-sweep poser for one surface.</summary>
    internal static Func<KSA.Aero.Aerodynamics, Action<double>>? Poser(KSA.Vehicle vehicle, ControlSurface surface)
    {
        try
        {
            return surface.Provider.Poser(vehicle, surface.Part);
        }
        catch (Exception ex)
        {
            LogHelper.WarnOnce("afc-surfaces-poser:" + surface.Provider.Name,
                $"[AFC] Control surface provider '{surface.Provider.Name}' failed to prepare '{surface.Name}' " +
                $"for the aero sweep: {ex.Message}");
            // A failing provider yields null rather than an exception, so the caller can go on
            // without a poser for this surface.
            return null;
        }
    }
}
