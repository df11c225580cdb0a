using AdvancedFlightComputer.Features.MultiPass;
using AdvancedFlightComputer.Features.Ui.Logic;
using AdvancedFlightComputer.Tests.Core;

namespace AdvancedFlightComputer.Tests.Staging;

/// <summary>The stage hues read from the craft's staged burn.</summary>
[Collection(GameHostCollection.Name)]
public class StageHuesTests
{
    [Fact]
    public void EachBurningSequenceTakesItsStagesHueAndOthersNone()
    {
        // Landed: the booster row (0) burns first, the decoupler row (1) lights the upper engine.
        using var host = new GameHost();
        MultiPassPreviewCache.Reset();

        Assert.Equal(new StageHueRange(0, 1, 0), StageHues.Of(host.Vehicle, 0));
        Assert.Equal(new StageHueRange(1, 1, 1), StageHues.Of(host.Vehicle, 1));
        Assert.Equal(StageHueRange.None, StageHues.Of(host.Vehicle, 7));

        Span<float> shares = stackalloc float[4];
        Span<int> hues = stackalloc int[4];
        Assert.Equal(1, StageHues.Rows(host.Vehicle, 1, shares, hues));
        Assert.Equal(1f, shares[0]);
        Assert.Equal(1, hues[0]);
    }

    [Fact]
    public void ASequenceKeepsItsHueAfterTheStagesBeforeItAreShed()
    {
        using var host = new GameHost();
        MultiPassPreviewCache.Reset();
        Assert.Equal(1, StageHues.Of(host.Vehicle, 1).First);

        // Both rows fire: the booster goes and only the upper stage is left to burn.
        host.Vehicle.Parts.SequenceList.ActivateNextSequence(host.Vehicle);
        host.Vehicle.Parts.SequenceList.ActivateNextSequence(host.Vehicle);
        Assert.Single(MultiPassPreviewCache.GetSequenceState(host.Vehicle).Sequences);

        Assert.Equal(new StageHueRange(1, 1, 1), StageHues.Of(host.Vehicle, 1));
    }
}
