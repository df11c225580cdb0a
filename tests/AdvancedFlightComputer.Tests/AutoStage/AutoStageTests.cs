/*
 * Drives automatic staging through the game loop on a GameHost. A craft is armed by pressing its
 * gauge button, and Program.RunFrame then advances the game in 0.1 s frames so the vehicle hook
 * ticks the staging logic. The tests check when a dry booster leaves and the next engine lights,
 * when a shroud row is released against altitude and dynamic pressure, how delay defaults survive
 * a save and reload, how staging done by the player is recorded, and which states the gauge button
 * shows. StagingConfig and StagingHooks are static, so several tests undo their overrides and hook
 * subscriptions in finally blocks.
 */
using AdvancedFlightComputer.Features.AutoStage;
using AdvancedFlightComputer.Tests.Core;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.AutoStage;

/// <summary>AutoStage as the entry class joins it: armed from the gauge, ticked by the vehicle hook.</summary>
[Collection(GameHostCollection.Name)]
public class AutoStageTests
{
    /// <summary>
    /// Frame length in seconds, used by Run and by the hand-written frame loops; Run(2) is 20
    /// frames.
    /// </summary>
    private const double Dt = 0.1;

    /// <summary>
    /// Arms the craft the way a player does, with one press of a button bound to
    /// AfcAutoStageToggle.Enabled; a second press switches it off again, as the button test shows.
    /// </summary>
    private static void Arm(Vehicle vehicle) => new GaugeButtonFlightComputer(vehicle, AfcAutoStageToggle.Enabled).Press();

    private static void Run(double seconds)
    {
        // The frame count is rounded from seconds / Dt, so Run(12) is exactly 120 frames even
        // though 12 / 0.1 is not exact in floating point.
        for (int i = 0; i < Math.Round(seconds / Dt); i++) Program.RunFrame(Dt);
    }

    /// <summary>
    /// Single throws unless exactly one tank sits on the named part, so a wrong part id fails the
    /// test at once.
    /// </summary>
    private static Tank TankOn(Vehicle vehicle, string partId) =>
        vehicle.Parts.Tanks.Modules.ToArray().Single(t => t.Parent.Id == partId);

    /// <summary>
    /// An engine counts as on board only while its part belongs to the vehicle's own PartTree
    /// instance; once a decoupler fires, the dropped parts end up in another tree.
    /// </summary>
    private static bool OnBoard(Vehicle vehicle, EngineController engine) => ReferenceEquals(engine.Parent.Tree, vehicle.Parts);

    /// <summary>A craft of the caller's parts, in flight at <paramref name="altitude"/>, climbing at 100 m/s.</summary>
    private static Vehicle Fly(GameHost host, Part root, double altitude, params Part[][] rows)
    {
        // Each row becomes a staging sequence in the order given, so the first array passed is
        // sequence 0.
        var tree = new PartTree(root);
        foreach (var row in rows) tree.AddSequence(row);
        var vehicle = new Vehicle("craft", host.Body, tree);
        Universe.CurrentSystem!.All.Add(vehicle);
        // The position is on the x axis and the velocity points along +x, straight outward, so all
        // 100 m/s of it is climb.
        double r = GameHost.Radius + altitude;
        vehicle.PlaceInFlight(Universe.GetElapsedTime(), new double3(r, 0, 0), new double3(100, 0, 0));
        return vehicle;
    }

    [Fact]
    public void ArmedTwoStageCraftStagesOnceAfterItsDelay()
    {
        using var host = new GameHost();
        var vehicle = host.Vehicle;
        // The booster's tank is cut to 600 units, which the inline note puts at 6 s of burn, so it
        // runs dry early in the 15 s loop.
        vehicle.Parts.SetPropellant(TankOn(vehicle, "booster-tank"), 600); // 6 s of burn
        // Sequence 1 gets a 2 s engine delay, so the upper engine should light about 2 s after the
        // booster leaves; the check allows 0.15 s for frame granularity.
        StagingConfig.SetSequenceEngineOverride(vehicle, 1, 2f);
        int decouplers = 0;
        // Every decoupler that fires passes through this static hook, so the counter proves
        // staging happened exactly once.
        Action<Vehicle, Decoupler> count = (_, _) => decouplers++;
        StagingHooks.DecouplerActivating += count;
        try
        {
            Arm(vehicle);
            Assert.True(StagingDetector.IsArmed(vehicle));
            vehicle.Throttle = 1f;
            // Sequence 0 is activated by hand to light the booster; everything after that is left
            // to auto staging.
            vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);

            double? dropped = null, lit = null;
            // 150 frames cover 15 s, well past the roughly 6 s burn plus the 2 s delay.
            for (int i = 0; i < 150; i++)
            {
                Program.RunFrame(Dt);
                double now = Universe.GetElapsedSeconds();
                // Records the first frame on which the booster is no longer on board, and likewise
                // the first frame the upper engine is active.
                if (dropped == null && !OnBoard(vehicle, host.Booster)) dropped = now;
                if (lit == null && host.Upper.IsActive) lit = now;
            }

            Assert.NotNull(dropped);
            // The window of 5.5 to 7.5 s leaves room around the expected dry-out near 6 s.
            Assert.InRange(dropped!.Value, 5.5, 7.5);
            Assert.Equal(2.0, lit!.Value - dropped.Value, 0.15);
            Assert.Equal(1, decouplers);
            // LastAutoSequence = 1 shows that sequence 1 was fired by auto staging and not by the
            // player.
            Assert.Equal(1, StagingDetector.StateOf(vehicle).LastAutoSequence);
            Assert.True(vehicle.Parts.SequenceList.Sequences[1].Activated);
            Assert.True(vehicle.Altitude > 0);
        }
        finally
        {
            // Unsubscribes from the static event so that decouplers firing in later tests do not
            // touch this test's captured counter.
            StagingHooks.DecouplerActivating -= count;
            StagingConfig.ClearSequenceEngineOverride(vehicle, 1);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SpentBoosterDropsEarlyOnlyWhenAsked(bool dropSpent)
    {
        using var host = new GameHost();
        // Builds a three-row craft: the core and the radial booster are lit together in row 0, the
        // radial decoupler forms row 1, and the core decoupler with the upper engine forms row 2;
        // the booster hangs off the core tank through the radial decoupler.
        var probe = new Part("probe", 50);
        probe.Add(new Control());
        var upperTank = new Part("upper-tank", 200);
        var upperEngine = new Part("upper-engine", 100);
        upperEngine.Add(new EngineController(new Rocket(30_000, 3_000, new RocketCore(upperTank.Add(new Tank(500))))));
        var coreDecoupler = new Part("decoupler", 40);
        coreDecoupler.Add(new Decoupler());
        var coreTank = new Part("core-tank", 500);
        var coreEngine = new Part("core-engine", 300);
        var core = coreEngine.Add(new EngineController(new Rocket(120_000, 3_000, new RocketCore(coreTank.Add(new Tank(3_000))))));
        var radial = new Part("radial-decoupler", 20);
        radial.Add(new Decoupler());
        var boosterTank = new Part("booster-tank", 200);
        var boosterEngine = new Part("booster-engine", 200);
        var booster = boosterEngine.Add(new EngineController(new Rocket(100_000, 2_500, new RocketCore(boosterTank.Add(new Tank(400))))));
        probe.Attach(upperTank).Attach(upperEngine).Attach(coreDecoupler).Attach(coreTank, internalAttach: false).Attach(coreEngine);
        coreTank.Attach(radial).Attach(boosterTank, internalAttach: false).Attach(boosterEngine);
        var vehicle = Fly(host, probe, 1_000, [coreEngine, boosterEngine], [radial], [coreDecoupler, upperEngine]);

        StagingConfig.DropSpentStages = dropSpent;
        Arm(vehicle);
        vehicle.Throttle = 1f;
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        // At 12 s the booster is dry but the core is still burning, so only the spent-booster rule
        // can make anything leave.
        Run(12); // the booster runs dry after 10 s, the core burns for 75 s

        // The booster is gone only when DropSpentStages is set, and the core stays on board and
        // lit in both cases.
        Assert.Equal(!dropSpent, OnBoard(vehicle, booster));
        Assert.True(OnBoard(vehicle, core) && core.IsActive);
        // Row 2, the core decoupler and the upper engine, must not fire while the core still
        // burns, whichever setting is used.
        Assert.False(vehicle.Parts.SequenceList.Sequences[2].Activated);
    }

    /// <summary>
    /// Each case sets an altitude, a speed and a climb direction; only a craft that is climbing,
    /// above the release altitude and below the dynamic-pressure limit sheds its shroud, and the
    /// notes give the pressure for each case.
    /// </summary>
    [Theory]
    [InlineData(40, 500, true, true)]    // above 30 km, 0.7 kPa after the 45 kPa peak: released
    [InlineData(20, 150, true, false)]   // 1 kPa, but below the clearance
    [InlineData(40, 3_000, true, false)] // above it, but 23 kPa
    [InlineData(40, 500, false, false)]  // falling back
    public void ShroudRowGoesAboveItsAltitudeAndBelowItsDynamicPressure(double altitudeKm, double speed, bool climbing, bool released)
    {
        using var host = new GameHost();
        var probe = new Part("probe", 50);
        probe.Add(new Control());
        var tank = new Part("upper-tank", 200);
        var engine = new Part("upper-engine", 100);
        engine.Add(new EngineController(new Rocket(30_000, 3_000, new RocketCore(tank.Add(new Tank(500))))));
        const string decouplerId = "CoreStructuralA_Prefab_RadialDecouplerSmallA", shroudId = "CoreFairingA_Prefab_AeroshroudSmallV1A";
        var radial = new Part(decouplerId, 20);
        radial.Add(new Decoupler());
        var shroud = new Part(shroudId, 120)
        {
            Template = new PartTemplate(shroudId) { EditorTags = [new EditorTag("Structural"), EditorTag.Radial] },
        };
        probe.Attach(tank).Attach(engine);
        // The shroud hangs off the probe through the radial decoupler, which is row 1; the upper
        // engine alone makes row 0.
        probe.Attach(radial).Attach(shroud);
        var vehicle = Fly(host, probe, 10_000, [engine], [radial]);
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle); // lit, at zero throttle
        Arm(vehicle);

        Place(vehicle, 10_000, new double3(300, 400, 0)); // 45 kPa low down: max Q
        // Two seconds at peak dynamic pressure must leave the shroud attached, which also records
        // the peak that the later release follows.
        Run(2);
        Assert.Same(vehicle.Parts, shroud.Tree);

        // The velocity is split 0.6 radial and 0.8 along the surface, so its size equals speed;
        // for example speed 500 climbing gives (300, 400, 0), and the sign of the radial part
        // decides between climbing and falling back.
        Place(vehicle, altitudeKm * 1000, new double3((climbing ? 0.6 : -0.6) * speed, 0.8 * speed, 0));
        Run(2);

        var state = StagingDetector.StateOf(vehicle);
        Assert.Equal(released, !ReferenceEquals(vehicle.Parts, shroud.Tree));
        // The release message names the row and the shroud's 120 kg mass, and it stays empty when
        // nothing was released.
        Assert.Equal(released ? "ROW 1 RELEASED 120.0 kg" : "", state.FairingLastRelease);
        // The shroud leaves without its row's staging sequence being activated.
        Assert.False(vehicle.Parts.SequenceList.Sequences[1].Activated);
    }

    private static void Place(Vehicle vehicle, double altitude, double3 velocity) =>
        vehicle.PlaceInFlight(Universe.GetElapsedTime(), new double3(GameHost.Radius + altitude, 0, 0), velocity);

    [Fact]
    public void DelaysSavedAsDefaultsLoadAgain()
    {
        using var host = new GameHost();
        // Sets a part default for engines, one for decouplers and the drop flag, which marks the
        // defaults as unsaved until SaveDefaults writes them.
        StagingConfig.EngineDefaults["engine"] = 1.5f;
        StagingConfig.DecouplerDefaults["decoupler"] = 0.5f;
        StagingConfig.DropSpentStages = true;
        Assert.True(AutoStageDefaults.Unsaved);

        AutoStageDefaults.SaveDefaults();
        Assert.False(AutoStageDefaults.Unsaved);
        Assert.True(File.Exists(Path.Combine(host.Documents, "mods", "AdvancedFlightComputer", "autostage.toml")));

        // The in-memory engine defaults and the drop flag are wiped before the reload, so the
        // values read afterwards can only have come from the file.
        StagingConfig.EngineDefaults.Clear();
        StagingConfig.DropSpentStages = false;
        host.Unload();
        host.Load();

        Assert.True(StagingConfig.DropSpentStages);
        Assert.False(AutoStageDefaults.Unsaved);
        Assert.Equal(1.5, StagingConfig.GetSequenceEngineDelay(host.Vehicle, 1), 6);
        Assert.Equal(0.5, StagingConfig.GetSequenceDecouplerDelay(host.Vehicle, 1), 6);
        // Sequence 0 reads no decoupler delay even though a 0.5 s decoupler default was loaded.
        Assert.Equal(0.0, StagingConfig.GetSequenceDecouplerDelay(host.Vehicle, 0), 6);

        // With the file deleted, a reload leaves the engine defaults empty, so loading does not
        // keep stale values.
        File.Delete(Path.Combine(host.Documents, "mods", "AdvancedFlightComputer", "autostage.toml"));
        host.Unload();
        host.Load();
        Assert.Empty(StagingConfig.EngineDefaults);
    }

    [Fact]
    public void PlayersOwnStagingIsRecordedAndNotRepeated()
    {
        using var host = new GameHost();
        var vehicle = host.Vehicle;
        vehicle.FlightComputer.BurnMode = FlightComputerBurnMode.VabStage;
        vehicle.Parts.SetPropellant(TankOn(vehicle, "booster-tank"), 600);
        // Three-second engine and decoupler delays on sequence 1 leave time for the player to
        // stage by hand while an automatic step is still pending.
        StagingConfig.SetSequenceEngineOverride(vehicle, 1, 3f);
        StagingConfig.SetSequenceDecouplerOverride(vehicle, 1, 3f);
        try
        {
            Arm(vehicle);
            vehicle.Throttle = 1f;
            vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
            var state = StagingDetector.StateOf(vehicle);
            // The player's own activation of sequence 0 is recorded together with the engine it
            // lit, the booster.
            Assert.Equal(new[] { host.Booster }, state.PlayerStagedEngines);

            while (state.Pending == null && Universe.GetElapsedSeconds() < 10) Program.RunFrame(Dt);
            Assert.NotNull(state.Pending);
            // One second into the three-second wait, the player stages by hand.
            Run(1);
            double pressed = Universe.GetElapsedSeconds();
            vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
            Run(4);

            // The press time and the newly lit upper engine are recorded, the pending step is
            // dropped, and LastAutoSequence stays -1, so auto staging never repeats what the
            // player did.
            Assert.Equal(pressed, state.PlayerStagedAt, 6);
            Assert.Equal(new[] { host.Upper }, state.PlayerStagedEngines);
            Assert.Null(state.Pending);
            Assert.Equal(-1, state.LastAutoSequence);
            Assert.False(OnBoard(vehicle, host.Booster));
            Assert.True(host.Upper.IsActive);
        }
        finally
        {
            StagingConfig.ClearSequenceEngineOverride(vehicle, 1);
            StagingConfig.ClearSequenceDecouplerOverride(vehicle, 1);
        }
    }

    [Fact]
    public void GaugeButtonLightsWhenArmedAndGreysWhenNothingIsLeft()
    {
        using var host = new GameHost();
        var vehicle = host.Vehicle;
        // The toggle's enum type is registered with the gauge button while the mod is loaded, and
        // it is removed again on unload.
        Assert.Contains(GaugeButtonFlightComputer.EnumTypes, o => o.Type == typeof(AfcAutoStageToggle));
        var button = new GaugeButtonFlightComputer(vehicle, AfcAutoStageToggle.Enabled);

        Assert.False(button.IsDisabled());
        // The packed value differs between unarmed (8), armed (11) and greyed out (4).
        Assert.Equal(8u, button.PackData().X);
        button.Press();
        Assert.True(vehicle.IsSet(AfcAutoStageToggle.Enabled));
        Assert.Equal(11u, button.PackData().X);

        // Activating both sequences leaves nothing to stage, yet the armed button stays enabled so
        // that it can still be switched off.
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        vehicle.Parts.SequenceList.ActivateNextSequence(vehicle);
        Assert.False(button.IsDisabled()); // armed: it can always be switched off
        button.Press();
        Assert.False(StagingDetector.IsArmed(vehicle));
        Assert.True(button.IsDisabled());
        Assert.Equal(4u, button.PackData().X);

        host.Unload();
        Assert.DoesNotContain(GaugeButtonFlightComputer.EnumTypes, o => o.Type == typeof(AfcAutoStageToggle));
    }
}
