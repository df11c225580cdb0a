/*
 * Chooses between the SCS and Clarabel conic backends through one process-wide setting and keeps a
 * lazily created workspace per backend. Current follows the setting at each read, and ForSolve
 * records which workspace a solve used.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace AdvancedFlightComputer.Guidance.Conic;

/// <summary>Selectable conic-subproblem backend.</summary>
public enum ScvxConicBackend
{
    Scs,
    Clarabel,
}

/// <summary>Process-wide backend selection: one backend per optimization, switched before any solve.</summary>
public static class ScvxConic
{
    /// <summary>Defaults to Clarabel.</summary>
    public static ScvxConicBackend Backend
    {
        get => _backend;
        set => _backend = value;
    }

    /// <summary>
    /// Volatile so a switch made on one thread is seen by the next read on another.
    /// </summary>
    private static volatile ScvxConicBackend _backend = ScvxConicBackend.Clarabel;
}

/// <summary>Owns a workspace per backend and remembers which one was used last, so callers need not branch.</summary>
public sealed class ScvxConicWorkspaces : IDisposable
{
    /// <summary>
    /// Handed to the Clarabel workspace as its per-workspace default; the static
    /// ClarabelWorkspace.EquilibrateMaxIter still overrides it.
    /// </summary>
    private readonly uint? _clarabelEquilibrateMaxIter;
    private ScsWorkspace? _scs;
    private ClarabelWorkspace? _clarabel;

    public IScvxConicWorkspace? Last { get; private set; }

    public ScvxConicWorkspaces(uint? clarabelEquilibrateMaxIter = null)
    {
        _clarabelEquilibrateMaxIter = clarabelEquilibrateMaxIter;
        // Reading Current here already creates the workspace for the selected backend.
        Last = Current;
    }

    /// <summary>
    /// Each backend's workspace is created at first use and reused afterwards.
    /// </summary>
    public IScvxConicWorkspace Current =>
        ScvxConic.Backend == ScvxConicBackend.Clarabel
            ? _clarabel ??= new ClarabelWorkspace { DefaultEquilibrateMaxIter = _clarabelEquilibrateMaxIter }
            : _scs ??= new ScsWorkspace();

    public IScvxConicWorkspace ForSolve() => Last = Current;

    public void ResetWarmStart()
    {
        _scs?.ResetWarmStart();
        _clarabel?.ResetWarmStart();
    }

    /// <summary>
    /// Frees the Clarabel native solver and drops the workspace, so a later Current builds a new
    /// one.
    /// </summary>
    public void Dispose()
    {
        _clarabel?.Dispose();
        _clarabel = null;
    }
}
