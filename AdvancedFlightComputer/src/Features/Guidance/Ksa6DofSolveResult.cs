/*
 * Carries the outcome of one guidance solve and links it to the job and the source guidance it was
 * computed from, so a caller can check whether the result still applies.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using AdvancedFlightComputer;
using AdvancedFlightComputer.Guidance.Conic;
using AdvancedFlightComputer.Guidance.Gfold;
using AdvancedFlightComputer.Guidance.Numerics;
using AdvancedFlightComputer.Guidance.Scvx;
using BepuPhysics;
using BepuPhysics.CollisionDetection;
using BepuPhysics.Collidables;
using BepuUtilities;
using CommunityToolkit.HighPerformance;
using HarmonyLib;
using StarMap.API;
using Brutal.Logging;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Features.Guidance;

/// <summary>
/// Ok, Error, Faulted and Produced are stored exactly as given, and nothing here checks that they
/// agree with each other.
/// </summary>
public sealed record Ksa6DofSolveResult(
    Ksa6DofJob Job,
    Ksa6DofGuidance Source,
    bool Ok,
    string? Error,
    bool Faulted,
    Ksa6DofGuidance? Produced)
{
    /// <summary>
    /// Source is compared by identity rather than by value, so an equal but separate guidance
    /// instance does not match.
    /// </summary>
    public bool Matches(Ksa6DofJob job, Ksa6DofGuidance? source)
        => Job == job && ReferenceEquals(Source, source);
}
