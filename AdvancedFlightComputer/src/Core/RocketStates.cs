/*
 * Reads the rocket module states stored on a part tree, giving an empty span when the tree, its
 * states or the rocket entry is missing.
 */
using System;
using KSA;

namespace AdvancedFlightComputer.Core;

/// <summary>
/// The states of the rockets of a part tree, or empty when the tree has none.
/// </summary>
internal static class RocketStates
{
    internal static ReadOnlySpan<RocketState> Of(PartTree tree) =>
        tree?.States != null && ModuleStateful<Rocket, RocketState, EmptyStruct, EmptyStruct>
            .TryGetFrom(tree.States, out var states) && states != null
            ? states.States
            : ReadOnlySpan<RocketState>.Empty;
}
