/*
 * Tests the guidance hub against FakeMode, a registered mode whose hooks record every commit and
 * stop. FakeMode's commit hook logs the call, may throw, and otherwise adds the craft's autopilot
 * state to Live; its stop hook logs the call and removes that state. Its is-live hook reads Live,
 * so the hub's view of whether the mode flies follows those two calls. Each test commits, stops,
 * takes over, refuses or fails through GuidanceWindow. It then checks both the recorded calls and
 * what the hub reports: ReadMode, status lines, cues, failures and control ownership. Dispose
 * undoes the static registrations and switches, so one test's modes and refusals do not reach the
 * next.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Guidance;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Tests.Core;
using Brutal.ImGuiApi;
using KSA;

namespace AdvancedFlightComputer.Tests.Hub;

/// <summary>A registered mode whose controller records what the hub asks of it.</summary>
internal sealed class FakeMode
{
    /// <summary>
    /// Each hook call in order, for example "commit OrbitalEntry AFC-1 Homeworld" then "stop
    /// OrbitalEntry AFC-1".
    /// </summary>
    public readonly List<string> Calls = new();
    /// <summary>
    /// States whose craft this mode currently flies; the is-live hook answers from this set.
    /// </summary>
    public readonly HashSet<VehicleAutopilotState> Live = new();
    /// <summary>
    /// When set, commit throws after logging, so the call is recorded but the craft never becomes
    /// live.
    /// </summary>
    public bool Throws;

    public FakeMode(GuidanceModeId id, string label)
    {
        // Registering the descriptor first gives the id a label and the phases "BURN" and "DONE"
        // before the hooks are attached.
        GuidanceModes.Register(GuidanceModes.Registered(id, ConsolePage.Land, label, 45,
            ["BURN", "DONE"], label, "STOP " + label, "ends " + label, "", label));
        // The hooks, in order: is-live check, phase (always "BURN"), commit and stop.
        GuidanceWindow.RegisterMode(new GuidanceModeHooks(id,
            state => Live.Contains(state),
            _ => "BURN",
            (vehicle, orbit, body) =>
            {
                Calls.Add($"commit {id} {vehicle.Id} {body.Id}");
                if (Throws) throw new InvalidOperationException("no solution");
                // Reached only when commit does not throw.
                Live.Add(VehicleAutopilotState.For(vehicle));
            },
            vehicle =>
            {
                Calls.Add($"stop {id} {vehicle.Id}");
                // Stop removes the state even if it was never added.
                Live.Remove(VehicleAutopilotState.For(vehicle));
            }));
    }
}

[Collection(GameHostCollection.Name)]
public class HubTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own host.
    /// </summary>
    private readonly GameHost _host = new();

    /// <summary>
    /// A 200 km orbit is the starting point of every test here.
    /// </summary>
    public HubTests() => _host.Orbit(200_000);

    public void Dispose()
    {
        // Guidance is released before the registries are reset, while the fake's stop hook is
        // still registered. Resetting to built-ins drops the fake modes, and SetModActive(true)
        // undoes tests that switch guidance off.
        GuidanceWindow.ReleaseGuidance(_host.Vehicle);
        GuidanceWindow.ResetConsoleState();
        GuidanceModes.ResetToBuiltIns();
        GuidanceWindow.SetModActive(true);
        _host.Dispose();
    }

    [Fact]
    public void CommitReachesTheRegisteredModeAndStopReleasesIt()
    {
        var mode = new FakeMode(GuidanceModeId.OrbitalEntry, "ORBITAL ENTRY");
        Vehicle craft = _host.Vehicle;

        Assert.True(GuidanceWindow.CommitMode(craft, GuidanceModeId.OrbitalEntry, StopTarget.None, false, false));
        // AFC-1 and Homeworld are the host craft's id and its body's id as passed to commit.
        Assert.Equal(["commit OrbitalEntry AFC-1 Homeworld"], mode.Calls);
        // A successful commit gives control of the craft to Guidance.
        Assert.Equal(ControlClaimant.Guidance, VehicleControlOwnership.HolderOf(craft));
        ModeReadout read = GuidanceWindow.ReadMode(craft);
        Assert.Equal(GuidanceModeId.OrbitalEntry, read.Activity.RegisteredModeLive);
        Assert.Equal("ORBITAL ENTRY", read.ModeName);
        Assert.Equal("BURN", read.Phase);
        Assert.Equal(ModeTone.AfcAccent, read.Tone);
        // With only a registered mode live, StopResolver picks the Registered stop target.
        Assert.Equal(StopTarget.Registered, StopResolver.Resolve(read.Activity));

        GuidanceWindow.StopGuidance(craft, StopTarget.Registered);
        Assert.Equal("stop OrbitalEntry AFC-1", mode.Calls[^1]);
        Assert.Equal(ControlClaimant.None, VehicleControlOwnership.HolderOf(craft));
        // After stop the is-live hook returns false, so nothing reads as live.
        Assert.False(GuidanceWindow.ReadMode(craft).Activity.AnyLive);
    }

    [Fact]
    public void AStopRequestedForAnotherCraftWaitsForTheNextConsoleFrame()
    {
        var mode = new FakeMode(GuidanceModeId.OrbitalEntry, "ORBITAL ENTRY");
        Vehicle craft = _host.Vehicle;
        GuidanceWindow.CommitMode(craft, GuidanceModeId.OrbitalEntry, StopTarget.None, false, false);

        // RequestStop does not stop at once; the mode stays live until the next console frame for
        // that craft.
        GuidanceWindow.RequestStop(craft, StopTarget.Registered);
        Assert.True(GuidanceWindow.ReadMode(craft).Activity.AnyGuidanceLive);
        GuidanceWindow.BeginConsoleFrame(craft);
        Assert.False(GuidanceWindow.ReadMode(craft).Activity.AnyGuidanceLive);
        // Exactly one commit and one stop were recorded.
        Assert.Equal(2, mode.Calls.Count);
    }

    [Fact]
    public void ATakeOverStopsTheRunningModeBeforeCommitting()
    {
        var entry = new FakeMode(GuidanceModeId.EntryHere, "RETRO BURN");
        var orbital = new FakeMode(GuidanceModeId.OrbitalEntry, "ORBITAL ENTRY");
        Vehicle craft = _host.Vehicle;
        GuidanceWindow.CommitMode(craft, GuidanceModeId.EntryHere, StopTarget.None, false, false);

        // With takeOver and EntryHere named as the running mode, the hub calls EntryHere's stop
        // before committing OrbitalEntry.
        Assert.True(GuidanceWindow.CommitMode(craft, GuidanceModeId.OrbitalEntry, StopTarget.Registered,
            takeOver: true, pressEnds: false, registered: GuidanceModeId.EntryHere));
        Assert.Equal(["commit EntryHere AFC-1 Homeworld", "stop EntryHere AFC-1"], entry.Calls);
        Assert.Equal(GuidanceModeId.OrbitalEntry, GuidanceWindow.ReadMode(craft).Activity.RegisteredModeLive);

        // A press that can only end what flies stops it and commits nothing.
        Assert.False(GuidanceWindow.CommitMode(craft, GuidanceModeId.EntryHere, StopTarget.Registered,
            takeOver: true, pressEnds: true, registered: GuidanceModeId.OrbitalEntry));
        // Both modes are now stopped.
        Assert.False(GuidanceWindow.ReadMode(craft).Activity.AnyGuidanceLive);
        // EntryHere was committed only once, by the first call.
        Assert.Single(entry.Calls, c => c.StartsWith("commit"));
    }

    [Theory]
    [InlineData("unloaded", "REFUSED: SPARE CANNOT FLY: ITS CONTROLLER IS NOT LOADED")]
    [InlineData("gravity", "REFUSED: NEEDS GRAVITY TURN")]
    [InlineData("off", "REFUSED: GUIDANCE OFF")]
    [InlineData("held", "REFUSED: RCS TRANSLATION HOLDS THE CRAFT")]
    [InlineData("throws", "REFUSED: ORBITAL ENTRY FAILED TO START")]
    public void ACommitThatCannotFlyIsRefusedWithItsReason(string why, string line)
    {
        var mode = new FakeMode(GuidanceModeId.OrbitalEntry, "ORBITAL ENTRY");
        Vehicle craft = _host.Vehicle;
        // The gravity case commits a built-in ascent mode, and the unloaded case commits the spare
        // id registered below. The remaining cases use the fake's id.
        GuidanceModeId id = why switch
        {
            "unloaded" => GuidanceModeId.Registered,
            "gravity" => GuidanceModeId.AscentGravityTurn,
            _ => GuidanceModeId.OrbitalEntry,
        };
        // A mode with a descriptor and no controller: every built-in mode has its controller now.
        if (why == "unloaded") GuidanceModes.Register(GuidanceModes.Registered(GuidanceModeId.Registered, ConsolePage.Land, "SPARE", 46,
            ["BURN"], "SPARE", "STOP SPARE", "ends SPARE", "", "SPARE"));
        // Each case sets up one reason to refuse: guidance switched off, RCS translation holding
        // the craft, or a commit hook that throws.
        if (why == "off") GuidanceWindow.SetModActive(false);
        if (why == "held") VehicleControlOwnership.Claim(craft, ControlClaimant.RcsTranslation);
        mode.Throws = why == "throws";

        // Every case is refused, RefusedLine holds its reason, and nothing is left live.
        Assert.False(GuidanceWindow.CommitMode(craft, id, StopTarget.None, false, false));
        Assert.Equal(line, GuidanceWindow.RefusedLine);
        Assert.False(GuidanceWindow.ReadMode(craft).Activity.AnyGuidanceLive);

        // The head carries the line, and the refused mode's commit button answers with it.
        var lines = new List<StatusLine>();
        GuidanceWindow.BuildStatusLines(craft, lines);
        Assert.Contains(lines, l => l.Text == line && l.Severity == Severity.Warning);
        // RefusedAnswer returns the line only for the refused mode's id; for any other id it
        // returns the given fallback, here "".
        Assert.Equal(line, GuidanceWindow.RefusedAnswer(id, lines, ""));
        Assert.Equal("", GuidanceWindow.RefusedAnswer(GuidanceModeId.Boostback, lines, ""));

        VehicleControlOwnership.Release(craft, ControlClaimant.RcsTranslation);
        // A change of subject clears the refusal line.
        GuidanceWindow.OnSubjectChanged();
        Assert.Equal("", GuidanceWindow.RefusedLine);
    }

    [Fact]
    public void AControllerThatThrowsIsAFailureOfTheConsolesCraft()
    {
        var mode = new FakeMode(GuidanceModeId.OrbitalEntry, "ORBITAL ENTRY") { Throws = true };
        Vehicle craft = _host.Vehicle;
        // The commit throws, so control is never claimed.
        GuidanceWindow.CommitMode(craft, GuidanceModeId.OrbitalEntry, StopTarget.None, false, false);
        Assert.Equal(ControlClaimant.None, VehicleControlOwnership.HolderOf(craft));

        // The failure is reported at the console's next frame for the craft.
        GuidanceWindow.BeginConsoleFrame(craft);
        var failures = new List<CraftFailure>();
        GuidanceWindow.ReadFailures(failures);
        Assert.Equal("ORBITAL ENTRY STOPPED: ERROR", Assert.Single(failures).What);

        mode.Throws = false;
        // A successful commit of the same mode clears the earlier failure.
        GuidanceWindow.CommitMode(craft, GuidanceModeId.OrbitalEntry, StopTarget.None, false, false);
        failures.Clear();
        GuidanceWindow.ReadFailures(failures);
        Assert.Empty(failures);
    }

    [Fact]
    public void ReleaseEndsEveryModeAndTheLandingCueFollowsTheLiveLanding()
    {
        var entry = new FakeMode(GuidanceModeId.EntryHere, "RETRO BURN");
        Vehicle craft = _host.Vehicle;
        var lines = new List<StatusLine>();
        var cues = new List<StatusLine>();
        // Building status lines once before the commit and once after makes the mode going live
        // produce a cue.
        GuidanceWindow.BuildStatusLines(craft, lines);
        GuidanceWindow.CommitMode(craft, GuidanceModeId.EntryHere, StopTarget.None, false, false);
        GuidanceWindow.BuildStatusLines(craft, lines);
        GuidanceWindow.ConsumeCues(cues);
        Assert.Equal("AFC: RETRO BURN", Assert.Single(cues).Text);
        cues.Clear();
        // ConsumeCues drains the queue, so a second read right away is empty.
        GuidanceWindow.ConsumeCues(cues);
        Assert.Empty(cues);

        GuidanceWindow.ReleaseGuidance(craft);
        Assert.Equal("stop EntryHere AFC-1", entry.Calls[^1]);
        // After release nothing is left that a release could end.
        Assert.True(StopResolver.NothingToRelease(GuidanceWindow.ReadMode(craft).Activity));
    }

    [Fact]
    public void SwitchingGuidanceOffEndsEveryModeAndLetsGo()
    {
        var entry = new FakeMode(GuidanceModeId.EntryHere, "RETRO BURN");
        Vehicle craft = _host.Vehicle;
        GuidanceWindow.CommitMode(craft, GuidanceModeId.EntryHere, StopTarget.None, false, false);

        // Switching guidance off stops the live mode and releases control; switching it back on
        // does not restart it.
        GuidanceWindow.SetModActive(false);
        Assert.Equal("stop EntryHere AFC-1", entry.Calls[^1]);
        Assert.Equal(ControlClaimant.None, VehicleControlOwnership.HolderOf(craft));
        GuidanceWindow.SetModActive(true);
        Assert.False(GuidanceWindow.ReadMode(craft).Activity.AnyLive);
    }

    [Theory]
    [InlineData(true, true, "")]
    [InlineData(false, true, "AFC MAY STEER OFF >")]
    [InlineData(false, false, "AFC MAY STEER + USE ENGINES OFF >")]
    public void TheMayOffLineNamesTheSwitchesThatAreOff(bool steer, bool engines, string line)
    {
        // A null craft always gives an empty line.
        Assert.Equal("", GuidanceWindow.MayOffLine(null));
        var state = VehicleAutopilotState.For(_host.Vehicle);
        // Engage maps to "AFC MAY STEER" and AutoStage to "USE ENGINES"; the line names whichever
        // are off, and is empty when both are on.
        state.Engage = steer;
        state.AutoStage = engines;
        Assert.Equal(line, GuidanceWindow.MayOffLine(_host.Vehicle));
    }

    [Fact]
    public void TurningAfcMaySteerOffEndsTheGuidanceThatHoldsTheCraft()
    {
        var entry = new FakeMode(GuidanceModeId.EntryHere, "RETRO BURN");
        Vehicle craft = _host.Vehicle;
        GuidanceWindow.CommitMode(craft, GuidanceModeId.EntryHere, StopTarget.None, false, false);
        var state = VehicleAutopilotState.For(craft);

        ImGuiHost.NewFrame();
        // The press is queued before the draw so the toggle is handled during that draw.
        ImGuiHost.Press("AfcCraftAutoStage");
        GuidanceWindow.DrawCraftSwitches(craft, true, "A launch arms it at liftoff.");
        // Turning AutoStage off leaves guidance flying, and the hint passed in is drawn.
        Assert.False(state.AutoStage);
        Assert.True(GuidanceWindow.ReadMode(craft).Activity.AnyGuidanceLive);
        Assert.Contains(ImGuiHost.Lines, l => l.Contains("A launch arms it at liftoff."));

        ImGuiHost.NewFrame();
        ImGuiHost.Press("AfcCraftEngage");
        GuidanceWindow.DrawCraftSwitches(craft, true, "");
        // Turning Engage off stops the live mode and releases control, so the line now names both
        // switches as off.
        Assert.False(state.Engage);
        Assert.Equal("stop EntryHere AFC-1", entry.Calls[^1]);
        Assert.Equal(ControlClaimant.None, VehicleControlOwnership.HolderOf(craft));
        Assert.Equal("AFC MAY STEER + USE ENGINES OFF >", GuidanceWindow.MayOffLine(craft));
    }

    [Fact]
    public void TheTuneSetsCountTheCraftsChangesAndLockWhileTheirModeFlies()
    {
        var entry = new FakeMode(GuidanceModeId.EntryHere, "RETRO BURN");
        Vehicle craft = _host.Vehicle;
        GuidanceWindow.BeginConsoleFrame(craft);
        var state = VehicleAutopilotState.For(craft);
        // Three changes, which split as one under Landing's Entry tab, one under its SixDof tab
        // and one in the Recover set; Ascent counts none.
        state.ThreeDofTrackKp += 1;
        state.SixDofTrack = !state.SixDofTrack;
        state.GlideKp += 1;

        Assert.Equal(1, GuidanceWindow.CountTuneChanged(TuneSet.Landing, TuneLanding.Entry));
        Assert.Equal(1, GuidanceWindow.CountTuneChanged(TuneSet.Landing, TuneLanding.SixDof));
        Assert.Equal(2, GuidanceWindow.CountTuneSetChanged(TuneSet.Landing));
        Assert.Equal(1, GuidanceWindow.CountTuneSetChanged(TuneSet.Recover));
        Assert.Equal(0, GuidanceWindow.CountTuneSetChanged(TuneSet.Ascent));

        // The Entry tab is unlocked until its mode flies.
        Assert.Equal("", GuidanceWindow.TuneSetResetLock(TuneSet.Landing, TuneLanding.Entry));
        GuidanceWindow.CommitMode(craft, GuidanceModeId.EntryHere, StopTarget.None, false, false);
        // Once RETRO BURN flies the Entry tab is locked with a reason, while the Hover tab of the
        // same set stays unlocked.
        Assert.StartsWith("RETRO BURN FLIES", GuidanceWindow.TuneSetResetLock(TuneSet.Landing, TuneLanding.Entry));
        Assert.Equal("", GuidanceWindow.TuneSetResetLock(TuneSet.Landing, TuneLanding.Hover));
    }
}
