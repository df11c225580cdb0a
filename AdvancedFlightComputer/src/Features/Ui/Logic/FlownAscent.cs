namespace AdvancedFlightComputer.Features.Ui.Logic;

// What the last insertion left behind: the body, the orbit reached and the orbit aimed
// for, kept so the ascent page can show the flown orbit against the goal.
internal readonly record struct FlownAscent(string Body, double PeKm, double ApKm, double GoalPeKm, double GoalApKm)
{
    // The flown-to-goal line the page shows, or nothing once the record is no longer
    // this one: you are off the body, or no longer coasting in flight or orbit.
    public string Line(in SituationFacts now)
    {
        var coasting = now.Where is CraftSituation.Airborne or CraftSituation.Orbit;
        return now.Body == Body && coasting && double.IsFinite(PeKm) && double.IsFinite(ApKm)
            ? PageText.FlownAgainstGoal(PeKm, ApKm, GoalPeKm, GoalApKm)
            : "";
    }
}
