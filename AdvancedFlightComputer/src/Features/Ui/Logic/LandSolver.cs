/*
 * Names the landing solvers Entry, Touchdown and Gfold; Entry is the zero value and so the
 * default.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

internal enum LandSolver
{
    Entry,
    Touchdown,
    Gfold,

    /// <summary>The Entry solver, by the mode it flies (ENTRY HERE, the RETRO BURN).</summary>
    EntryHere = Entry,
}
