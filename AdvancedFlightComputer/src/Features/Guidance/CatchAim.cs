/*
 * Holds the mutable state of one catch engagement and of its wave-off fallback (the ascent target
 * that sat here is in AscentPlaneTarget.cs). The two classes carry no behaviour: other code fills and reads their public
 * fields. Both hold the same vehicle, part, spec, body, name and set-coordinate fields, so a
 * wave-off can be filled from an aim. Several doubles start as NaN so readers can tell a value not
 * yet latched from a real zero.
 */
using AdvancedFlightComputer.Features.LandingSites;
using AdvancedFlightComputer.Guidance.Conic;
using AdvancedFlightComputer.Guidance.Gfold;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>A catch boundary vehicle's glide-slope aim at a <see cref="CatchPointSpec"/>.</summary>
internal sealed class CatchAim {
  public KSA.Vehicle Catcher;
  public uint PartId;
  public CatchPointSpec Spec;
  public IParentBody Body;
  /// <summary>
  /// The live aim point. It can move away from the SetLatDeg/SetLonDeg pair below, which keeps what
  /// the crew entered.
  /// </summary>
  public double LatDeg;
  public double LonDeg;
  public double AltitudeM;

  /// <summary>The coordinates the crew set, so the command line reflects a setting rather than a drifted aim.</summary>
  public double SetLatDeg;

  /// <summary>
  /// Pairs with SetLatDeg and has the same role for longitude.
  /// </summary>
  public double SetLonDeg;

  /// <summary>The fitting's height the vehicle holds above the catch center, latched on engagement (NaN until then).</summary>
  public double FittingAboveComM = double.NaN;

  /// <summary>The vehicle-to-fitting height latched when the command was set: the distance the vehicle closes on
  /// the stack, so the kept height can clear arming before the contact.</summary>
  public double KeptVehicleHeightM;

  /// <summary>The early-contact gate latched with it: confirmation rides on fitting contact alone, the vehicle's discipline not
  /// held while it is still closing.</summary>
  public double KeptEarlyContactM;

  /// <summary>Whether the command has been confirmed for this vehicle: the kept height latches only after it.</summary>
  public bool HeldSeen;

  public int OffArmsReSolves;

  /// <summary>Whether the arm front's roll-freeness was already voiced this engagement, so the announcement says it once.</summary>
  public bool RollFreeWarned;

  public double[]? CradleAt;

  /// <summary>The resolved catch site (null = the boundary waits for the spec to load).</summary>
  public LandingSites.CatchTarget? Target;

  /// <summary>The catch hull measured from the parts, so a boat streamed in above is noticed and the aim can clear it.</summary>
  public AdvancedFlightComputer.Guidance.Scvx.SixDof.CatchHull? Hull;

  public bool HullMeasured;

  public long HullNextMs;

  /// <summary>
  /// Typed as object, so any plan type can be stored here and readers must cast it back to the type
  /// that was stored.
  /// </summary>
  public object? MarginPlan;
  public string Name = "";

  /// <summary>
  /// These NaN defaults mark values not yet set. Every comparison with NaN is false, so readers
  /// must test double.IsNaN rather than compare against zero.
  /// </summary>
  public double YawBase = double.NaN;
  public double YawTarget = double.NaN;
  public double BellyflopNose = double.NaN;
  public double BellyflopTurnedYaw = double.NaN;
  public double WaveOffLeastM = double.NaN;
  public double WaveOffGroundZ = double.NaN;
  public double WaveOffGeometryAt = double.NaN;

  /// <summary>
  /// Ordinal comparison makes the deduplication exact and case-sensitive. HashSet.Add returns false
  /// for a note already said, which callers can use to speak each note once.
  /// </summary>
  public HashSet<string> NotesSaid = new(StringComparer.Ordinal);

  /// <summary>
  /// Each aim constructs its own tracker, so margin state never carries over between engagements.
  /// </summary>
  public CatchMarginTracker Margin = new();
}

/// <summary>
/// The catch's wave-off: the crane-clear hover over the landing site after an abort of a moored catch, with the session's
/// land-elsewhere guidance — armed with the session, so the fallback is ready the moment the command aborts.
/// </summary>
internal sealed class CatchWaveOff
{
  public KSA.Vehicle Catcher;
  public uint PartId;
  public AdvancedFlightComputer.Features.LandingSites.CatchPointSpec Spec;
  public KSA.IParentBody Body;
  /// <summary>
  /// Phase holds the enum's zero value until it is assigned.
  /// </summary>
  public CatchWaveOffPhase Phase;
  public double StartTime;
  public double CatchAltitudeM;
  public double HoverLatDeg;
  public double HoverLonDeg;
  public double HoverUpM;
  public double ApronLatDeg;
  public double ApronLonDeg;

  /// <summary>
  /// ApronName and Name start empty rather than null, so string use needs no null check.
  /// </summary>
  public string ApronName = "";

  /// <summary>The command's old boxes, carried along to the next site's guidance for the site commander's clear-storage check.</summary>
  public IReadOnlyList<LandingSites.LocatedBox> Boxes = Array.Empty<LandingSites.LocatedBox>();

  /// <summary>The session's catch hull, carried so the land-elsewhere exterior clearance measures the same arms the turn does.</summary>
  public AdvancedFlightComputer.Guidance.Scvx.SixDof.CatchHull? Hull;

  public string Name = "";

  public double SetLatDeg;

  public double SetLonDeg;
}
