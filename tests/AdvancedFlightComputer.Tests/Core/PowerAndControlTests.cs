/*
 * Checks the probe power estimate and the control left after staging. Craft builds a probe with a
 * control module, a power consumer and an attached battery pack. Its Build starts a new universe
 * with fresh rules, kitten roster and storm list, so no case inherits global state from another.
 * Each case changes the parts before Build and the universe rules after it.
 * ProbePower.RemainingSeconds or StageControl.Evaluate is then compared with the expected value.
 * NaN expectations mean no estimate.
 */
using AdvancedFlightComputer.Core;
using Brutal.Numerics;
using KSA;

namespace AdvancedFlightComputer.Tests.Core;

[Collection(GameHostCollection.Name)]
public class PowerAndControlTests
{
    /// <summary>
    /// Cases change the public parts and modules before calling Build, which fixes the vehicle.
    /// </summary>
    private sealed class Craft
    {
        public readonly Part Probe = new("probe", 50);
        public readonly Part Pack = new("battery-pack", 20);
        public readonly PowerConsumer Consumer;
        public readonly Battery Battery;
        public Vehicle Vehicle = null!;

        /// <summary>
        /// With the defaults, 360,000 J at 20 W lasts 18,000 s, the "drains" case.
        /// </summary>
        public Craft(double watts = 20, double chargeJ = 360_000)
        {
            Probe.Add(new Control());
            Consumer = Probe.Add(new PowerConsumer(watts));
            Battery = Pack.Add(new Battery(chargeJ, chargeJ));
            Probe.Attach(Pack);
        }

        public Craft Build()
        {
            var system = new CelestialSystem("Home");
            var body = new Celestial("Homeworld", 1.5e23, 1_000_000, 0);
            system.All.Add(body);
            Universe.Start(system, new UniverseTime(100));
            Universe.Rules = new GameRules();
            Universe.KittenRoster = new KittenRoster();
            // The storm list is static, so it is cleared for each craft.
            SpaceWeatherAlerts.Storms.Clear();
            Vehicle = new Vehicle("craft", body, new PartTree(Probe));
            Vehicle.PlaceLanded(new double3(1_000_000, 0, 0));
            return this;
        }
    }

    [Theory]
    [InlineData("drains", 18_000.0)]
    [InlineData("generator covers the draw", double.PositiveInfinity)]
    [InlineData("no power switch", double.PositiveInfinity)]
    [InlineData("switched off", double.NaN)]
    [InlineData("attended by a kitten", double.PositiveInfinity)]
    [InlineData("kitten killed", double.NaN)]
    [InlineData("idle circuit extends", 260.0)]
    public void ProbePowerLasts(string setup, double seconds)
    {
        var craft = new Craft();
        switch (setup)
        {
            case "generator covers the draw":
                craft.Pack.Add(new Generator(50));
                break;
            case "no power switch":
                craft.Consumer.PowerSwitch = false;
                break;
            case "switched off":
                craft.Consumer.Mode = PowerSwitchMode.Off;
                break;
            case "attended by a kitten":
            case "kitten killed":
                craft.Probe.Add(new Habitat());
                craft.Probe.Add(new IVASeat { AssignedKittenHash = KeyHash.Of("kitten") });
                break;
            case "idle circuit extends":
                // circuit 0: 10 W on 1000 J sets 100 s; circuit 1: an idle 3 W probe beside a 2 W heater
                craft = new Craft(watts: 10, chargeJ: 1000);
                var second = new Part("second-probe", 10) { Circuit = 1 };
                second.Add(new Control());
                second.Add(new PowerConsumer(3) { Wanted = false });
                second.Add(new PowerConsumer(2) { PowerSwitch = false });
                second.Add(new Battery(1000, 1000));
                craft.Probe.Attach(second);
                break;
        }
        craft.Build();
        // The kitten is added after Build because Build replaces the roster.
        if (setup is "attended by a kitten" or "kitten killed")
            Universe.KittenRoster.Add(KeyHash.Of("kitten")).Kia = setup == "kitten killed";

        double remaining = ProbePower.RemainingSeconds(craft.Vehicle);
        // NaN cases are checked with IsNaN, not an equality with an expected value.
        if (double.IsNaN(seconds)) Assert.True(double.IsNaN(remaining), $"{remaining}");
        else Assert.Equal(seconds, remaining, 6);
    }

    [Theory]
    [InlineData("whole craft", VehicleControl.Full)]
    [InlineData("battery staged away", VehicleControl.None)]
    [InlineData("battery kept by the selection", VehicleControl.Full)]
    [InlineData("switched off", VehicleControl.None)]
    [InlineData("avionics destroyed under radiation", VehicleControl.None)]
    [InlineData("storm standby", VehicleControl.None)]
    [InlineData("rebooting", VehicleControl.Limited)]
    [InlineData("incapacitated crew under life support", VehicleControl.Limited)]
    [InlineData("crew without life support", VehicleControl.Full)]
    public void StagingKeepsControl(string setup, VehicleControl control)
    {
        var craft = new Craft();
        // A null selection means the whole craft; with exclude set, the selected parts are the
        // ones staged away.
        IReadOnlySet<Part>? parts = null;
        bool exclude = false;
        Avionics? avionics = null;
        switch (setup)
        {
            case "battery staged away":
                // Staging away the battery pack leaves the probe unpowered, so it has no control.
                parts = new HashSet<Part> { craft.Pack };
                exclude = true;
                break;
            case "battery kept by the selection":
                // Keeping both probe and pack in the selection keeps full control.
                parts = new HashSet<Part> { craft.Probe, craft.Pack };
                break;
            case "switched off":
                craft.Consumer.Mode = PowerSwitchMode.Off;
                break;
            case "avionics destroyed under radiation":
                avionics = craft.Probe.Add(new Avionics { Health = AvionicsHealth.Destroyed });
                break;
            case "storm standby":
                craft.Consumer.StandbyInStorms = true;
                avionics = craft.Probe.Add(new Avionics());
                break;
            case "rebooting":
                avionics = craft.Probe.Add(new Avionics { RebootingUntilS = 1_000 });
                break;
            case "incapacitated crew under life support":
            case "crew without life support":
                craft.Probe.Add(new Habitat());
                craft.Probe.Add(new IVASeat { AssignedKittenHash = KeyHash.Of("kitten") });
                craft.Consumer.Mode = PowerSwitchMode.Off;
                break;
        }
        craft.Build();
        // Radiation rules are switched on only for cases that add avionics.
        if (avionics != null) Universe.Rules.Radiation = true;
        if (setup == "storm standby") SpaceWeatherAlerts.Storms.Add((0, 1_000, 500));
        if (setup.Contains("crew"))
        {
            var kitten = Universe.KittenRoster.Add(KeyHash.Of("kitten"));
            // The universe starts at 100 s, so a kitten incapacitated from 50 s is already
            // incapacitated.
            kitten.Condition.IncapacitatedFrom = new UniverseTime(50);
            // Life support is on only for the incapacitated case; without it the crew gives full
            // control even with the consumer switched off.
            Universe.Rules.LifeSupport = setup.StartsWith("incapacitated");
        }

        Assert.Equal(control, StageControl.Evaluate(craft.Vehicle, parts, exclude));
    }

    [Fact]
    public void NoControlPartKeepsNoControl()
    {
        var bare = new Part("bare", 10);
        bare.Attach(new Part("tank", 10));
        var system = new CelestialSystem("Home");
        var body = new Celestial("Homeworld", 1.5e23, 1_000_000, 0);
        Universe.Start(system, new UniverseTime(0));
        var vehicle = new Vehicle("bare", body, new PartTree(bare));
        // With no control part, Evaluate returns null and the power estimate is NaN.
        Assert.Null(StageControl.Evaluate(vehicle));
        Assert.True(double.IsNaN(ProbePower.RemainingSeconds(vehicle)));
    }
}
