/*
 * Holds the cut supervisor's current action and its state flags with a shortfall figure; a default
 * state reads Idle and unarmed.
 */
namespace AdvancedFlightComputer.Features.Ui.Logic;

public enum CutSupervisorAction
{
    Idle,
    Watching,
    Building,
    Cut,
    HoldOff,
}

public struct CutSupervisorState
{
    public bool Armed;
    public bool Cut;
    public bool CutAtPlanEnd;
    public double ShortfallM;
}
