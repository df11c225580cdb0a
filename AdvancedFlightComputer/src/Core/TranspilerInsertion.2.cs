/*
 * A helper for Harmony transpilers that insert instructions ahead of an existing one. It moves the
 * anchor's labels and the exception-block markers it opens onto the first inserted instruction.
 * Call it once the new sequence exists and before the instruction list is returned.
 */
using HarmonyLib;

namespace AdvancedFlightComputer.Core;

/// <summary>
/// Inserting code at a method's top when the first instruction can be a jump
/// target. The label must land on the new code, not on the anchor.
/// </summary>
internal static class TranspilerInsertion
{
    /// <summary>
    /// Move an anchor's entry markers, its jump labels and the exception blocks
    /// it opens, onto the instruction now at the top of the inserted sequence,
    /// so jumps and protected regions begin at the inserted code.
    ///
    /// EndExceptionBlock closes a region at the anchor itself rather than
    /// opening one, so it stays on the anchor and is not copied.
    /// </summary>
    internal static void MoveEntryMarkers(CodeInstruction anchor, CodeInstruction first)
    {
        first.labels.AddRange(anchor.labels);
        // Cleared after copying, so no label marks two instructions.
        anchor.labels.Clear();

        foreach (ExceptionBlock block in anchor.blocks)
        {
            if (block.blockType == ExceptionBlockType.EndExceptionBlock)
                continue;

            first.blocks.Add(block);
        }

        // Removal waits until after the loop because the list cannot change while it is being
        // enumerated.
        anchor.blocks.RemoveAll(block =>
            block.blockType != ExceptionBlockType.EndExceptionBlock);
    }
}
