/*
 * Exercises the mod's entry points against a GameHost world. The tests cover loading and unloading
 * the Harmony patches and the AFC menu, and switching guidance off, which releases only guidance
 * holds. They check that every reflected game member resolves and that the burn-completed and
 * dispose hooks reach their subscribers. A last test checks that WarnOnce logs a key only once.
 */
using AdvancedFlightComputer.Core;
using AdvancedFlightComputer.Features.Guidance;
using Brutal.Numerics;
using HarmonyLib;
using KSA;

namespace AdvancedFlightComputer.Tests.Core;

[Collection(GameHostCollection.Name)]
public class EntryTests
{
    /// <summary>
    /// Counts patched methods owned by the mod's Harmony id; a method with no patch info does not
    /// count.
    /// </summary>
    private static int AfcPatchedMethods() =>
        Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m)?.Owners.Contains(AfcMod.HarmonyId) == true);

    [Fact]
    public void ModLoadsPatchesDrawsTheMenuAndUnloadsClean()
    {
        using var host = new GameHost();
        // Only a lower bound is checked, so adding patches does not break the test.
        Assert.True(AfcPatchedMethods() >= 6);
        Assert.True(SharedVehicleHooks.GuidanceEnabled);

        var lines = host.Frame("AFC");
        // FindIndex gives -1 when the menu is missing; index 0 must be the menu bar, hence afc >
        // 0.
        int afc = lines.ToList().FindIndex(l => l.Trim().StartsWith("[menu] AFC"));
        Assert.True(afc > 0, string.Join("\n", lines));
        Assert.Equal("[menu bar]", lines[0]);
        Assert.Contains(lines, l => l.Trim() == "[item] [x] GUIDANCE ENABLED");

        // Pressing the checked item switches guidance off, shown unchecked and as ModActive false.
        lines = host.Frame("GUIDANCE ENABLED");
        Assert.Contains(lines, l => l.Trim().StartsWith("[item] [ ] GUIDANCE ENABLED"));
        Assert.False(GuidanceWindow.ModActive);
        // Guidance is switched back on so the unload below starts from the loaded state.
        GuidanceWindow.SetModActive(true);

        // Unloading must remove every patch owned by the mod, clear the guidance flag and stop
        // drawing the menu.
        host.Unload();
        Assert.Equal(0, AfcPatchedMethods());
        Assert.False(SharedVehicleHooks.GuidanceEnabled);
        lines = host.Frame("AFC");
        Assert.DoesNotContain(lines, l => l.Contains("AFC"));
    }

    [Fact]
    public void GuidanceOffReleasesOnlyTheCraftGuidanceHolds()
    {
        using var host = new GameHost();
        var other = new Vehicle("other", host.Body, new PartTree(new Part("p", 10)));
        Assert.True(VehicleControlOwnership.Claim(host.Vehicle, ControlClaimant.Guidance));
        Assert.True(VehicleControlOwnership.Claim(other, ControlClaimant.RcsTranslation));
        // A claim fails while a different claimant holds the vehicle.
        Assert.False(VehicleControlOwnership.Claim(other, ControlClaimant.Guidance));

        // Switching guidance off frees the host vehicle's guidance hold but leaves the other
        // vehicle's RCS translation hold.
        GuidanceWindow.SetModActive(false);
        Assert.Equal(ControlClaimant.None, VehicleControlOwnership.HolderOf(host.Vehicle));
        Assert.Equal(ControlClaimant.RcsTranslation, VehicleControlOwnership.HolderOf(other));
        Assert.Equal("", GuidanceWindow.ReleaseFailure(host.Vehicle));
        GuidanceWindow.SetModActive(true);
        // A release by a claimant that is not the holder leaves the hold in place.
        VehicleControlOwnership.Release(other, ControlClaimant.Guidance);
        Assert.Equal(ControlClaimant.RcsTranslation, VehicleControlOwnership.HolderOf(other));
        // The hold is freed so it does not carry over into later tests in the shared process.
        VehicleControlOwnership.Release(other, ControlClaimant.RcsTranslation);
    }

    [Fact]
    public void EveryReflectedGameMemberIsFound()
    {
        // Each reference is null when its game member cannot be found by reflection.
        Assert.NotNull(GameReflection.TransferPlanner_timeUnitsRef);
        Assert.NotNull(GameReflection.TransferPlanner_selectedTimeUnitRef);
        Assert.NotNull(GameReflection.TransferPlanner_sourceBodyRef);
        Assert.NotNull(GameReflection.TransferPlanner_transferInfoRef);
        Assert.NotNull(GameReflection.GaugeButtonFlightComputer_enumValueRef);
        Assert.NotNull(GameReflection.GaugeButtonFlightComputer_EnumTypes);
        Assert.NotNull(GameReflection.GaugeButtonFlightComputer_IsDisabled);
        Assert.NotNull(GameReflection.GaugeButtonFlightComputer_PackData);
        Assert.NotNull(GameReflection.Vehicle_IsSet_Enum);
        Assert.NotNull(GameReflection.Vehicle_IsFlightComputerDisabled_Enum);
        Assert.NotNull(GameReflection.Vehicle_ToggleEnum);
        Assert.NotNull(GameReflection.Vehicle_manualControlInputsRef);
        Assert.NotNull(GameReflection.VehicleEditor_OnDrawUi);
        Assert.NotNull(GameReflection.SequencePerformanceList_RunDrainSimulation);
        Assert.NotNull(GameReflection.SequencePerformanceList_activeCores);
        Assert.NotNull(GameReflection.SequencePerformanceList_activeCoreCount);
        // the planner's source is read through the reflected field
        TransferPlanner.SetSource(null);
        Assert.Null(StockPlanner.SourceVehicle);
    }

    [Fact]
    public void CompletedAutoBurnReachesTheBurnEndSubscribers()
    {
        using var host = new GameHost();
        host.Orbit(200_000);
        host.Vehicle.Parts.SequenceList.ActivateNextSequence(host.Vehicle);
        // Ignition is 5 s ahead; the loop below allows 200 frames of 0.1 s, or 20 s.
        var burn = new Burn(host.Vehicle, Universe.GetElapsedTime() + 5, new double3(20, 0, 0));
        host.Vehicle.FlightComputer.AddBurn(burn);
        host.Vehicle.FlightComputer.BurnMode = FlightComputerBurnMode.AutoBurn;
        var completed = new List<Burn>();
        // The throwing subscriber is added first, so the second one is reached only if one failing
        // handler does not stop the rest.
        SharedVehicleHooks.BurnCompleted += (_, _) => throw new InvalidOperationException("a failing subscriber");
        SharedVehicleHooks.BurnCompleted += (v, b) => completed.Add(b);

        for (int i = 0; i < 200 && completed.Count == 0; i++) host.Frame();

        Assert.Equal([burn], completed);
        // After completion the flight computer holds no burn.
        Assert.Null(host.Vehicle.FlightComputer.Burn);
    }

    [Fact]
    public void DisposedVehicleReachesTheDisposeSubscribers()
    {
        using var host = new GameHost();
        var disposed = new List<string>();
        SharedVehicleHooks.Disposing += v => disposed.Add(v.Id);
        host.Vehicle.Dispose();
        // The id is the name "AFC-1" that GameHost gives its vehicle.
        Assert.Equal(["AFC-1"], disposed);
    }

    [Fact]
    public void WarnOnceLogsOncePerKey()
    {
        int before = Brutal.Logging.DefaultCategory.Log.Entries.Count;
        // A fresh Guid keeps the key unused, since WarnOnce remembers keys for the whole process.
        string key = "test-key-" + Guid.NewGuid();
        LogHelper.WarnOnce(key, "first");
        LogHelper.WarnOnce(key, "second");
        LogHelper.WarnOnce(key + "-other", "third");
        // Only entries added by this test are kept; the repeated key logs nothing, and the new key
        // logs again.
        var added = Brutal.Logging.DefaultCategory.Log.Entries.Skip(before).ToList();
        Assert.Equal(["WARN first", "WARN third"], added);
    }
}
