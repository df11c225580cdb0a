/*
 * Holds mutable entry-guidance settings, each with a default. HeatingRateMax, CommandSmoothS and
 * TerminalRangeM default to zero, and the range-band ends default to NaN. The only logic here is
 * the range-band check, a speed-scaled reversal band and copying.
 */
using System;

namespace AdvancedFlightComputer.Guidance.Scvx.OrbitalEntry;

public sealed class EntryConfig
{
  public double DynamicPressureMax { get; set; } = 16000.0;
  public double HeatingRateMax { get; set; }
  public double LoadFactorMax { get; set; } = 2.5;
  public double AltitudeFloor { get; set; } = 5000.0;

  public double BankMinDeg { get; set; } = 15.0;
  public double BankMaxDeg { get; set; } = 100.0;
  public double OverbankDeg { get; set; } = 120.0;
  public double RollRateDegS { get; set; } = 5.0;
  public double PlanRollRateShare { get; set; } = 0.5;
  public double StartDrag { get; set; } = 0.02;
  public double PlanStartDrag { get; set; } = 0.5;
  public double PreStartBankDeg { get; set; } = 100.0;
  public bool EngageInAtmosphere { get; set; } = true;

  public double GainDragFloor { get; set; } = 10.0;
  public double TrackRollRateDegS { get; set; } = 5.0;
  public double CommandSmoothS { get; set; }

  public double HandoverAltitude { get; set; } = 25000.0;
  public double HandoverMach { get; set; } = 2.0;
  public double HandoverAltitudeTol { get; set; } = 3000.0;

  public double TerminalRangeM { get; set; }
  /// <summary>
  /// Both ends start as NaN, so HasRangeBand stays false until finite ends are set with long above
  /// short.
  /// </summary>
  public double TerminalRangeShortM { get; set; } = double.NaN;
  public double TerminalRangeLongM { get; set; } = double.NaN;
  public double RangeBandShare { get; set; } = 0.5;

  public double RangePullShare { get; set; } = 0.05;

  public bool HasRangeBand =>
    double.IsFinite(TerminalRangeShortM) && double.IsFinite(TerminalRangeLongM) && TerminalRangeLongM > TerminalRangeShortM;

  public int Nodes { get; set; } = 60;
  public int SubSteps { get; set; } = 6;
  public int ColdIterations { get; set; } = 60;
  public int WarmIterations { get; set; } = 15;

  public double SmoothWeight { get; set; } = 0.05;
  public double CurvatureWeight { get; set; } = 0.5;
  public double ConsistencyWeight { get; set; } = 0.2;
  public double CorridorWeight { get; set; } = 1.0;
  public double HeatWeight { get; set; } = 1.0;
  public double PenaltyWeight { get; set; } = 1000.0;

  public double TargetShare { get; set; } = 1.0;
  public double FloorShare { get; set; } = 0.1;

  public bool ParallelLinearise { get; set; }
  public double ProximalWeight { get; set; } = 0.001;

  public double GateDefect { get; set; } = 0.25;
  public double GateRangeM { get; set; } = 25000.0;

  public double TrackOmega { get; set; } = 0.03;
  public double FeedbackShare { get; set; } = 0.35;
  public double MeasureSmoothS { get; set; } = 4.0;
  public double TrackZeta { get; set; } = 0.7;

  public double ReversalBandDeg { get; set; } = 5.0;
  public double ReversalBandFullSpeed { get; set; } = 0.25;

  /// <summary>
  /// Converts ReversalBandDeg to radians and scales it by speedNorm / ReversalBandFullSpeed, held
  /// between 0.2 and 1. Example: speedNorm 0.1 gives a factor of 0.4, so 2°. Any speed at or above
  /// 0.25 gives the full 5°, and any speed below 0.05 gives the floor of 1°.
  /// </summary>
  public double ReversalBand(double speedNorm) =>
    ReversalBandDeg * Math.PI / 180.0 * Math.Clamp(speedNorm / ReversalBandFullSpeed, 0.2, 1.0);

  /// <summary>
  /// Every property is a double, int or bool, so the memberwise copy shares nothing and can be
  /// changed independently.
  /// </summary>
  public EntryConfig Clone() => (EntryConfig)MemberwiseClone();
}
