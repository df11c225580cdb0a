/*
 * Moves an anchor instruction's labels and exception-block openings onto an instruction inserted
 * before it, so jumps and blocks enter at the insertion point. End markers stay on the anchor.
 */
using System.Reflection.Emit;
using HarmonyLib;

namespace AdvancedFlightComputer.Core;

internal static class TranspilerInsertion
{
    internal static void MoveEntryMarkers(CodeInstruction anchor, CodeInstruction first)
    {
        first.labels.AddRange(anchor.labels);
        anchor.labels.Clear();
        foreach (ExceptionBlock block in anchor.blocks)
            if (block.blockType != ExceptionBlockType.EndExceptionBlock)
                first.blocks.Add(block);
        anchor.blocks.RemoveAll(block => block.blockType != ExceptionBlockType.EndExceptionBlock);
    }
}
