using System;
using System.Collections.Generic;
using Brutal.ImGuiApi;
using KSA;

namespace AdvancedFlightComputer.Features.Ui.Logic;

/// <summary>
/// Descriptive layer over the guidance-mode enum: page, method label, stop order,
/// liveness predicate, stop target, phases, availability, display labels, the
/// chain of steps and the mode that follows once the chain completes.
/// </summary>
internal sealed record GuidanceModeDescriptor(GuidanceModeId Id,
                                              ConsolePage Page,
                                              string MethodLabel,
                                              int StopOrder,
                                              Func<CraftActivity, bool> IsLive,
                                              Func<CraftActivity, StopTarget> Stop,
                                              IReadOnlyList<string> Phases,
                                              bool Available = true,
                                              string UnavailableReason = "",
                                              string CommitVerb = "",
                                              string StopLabel = "",
                                              string StopOutcome = "",
                                              string StopDetail = "",
                                              string ModeName = "",
                                              Func<PathFacts, ChainStep[]> Steps = null,
                                              Func<PathFacts, GuidanceModeId?> Next = null);
