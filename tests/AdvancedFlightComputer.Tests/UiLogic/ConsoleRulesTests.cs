using AdvancedFlightComputer.Features.Ui.Logic;

namespace AdvancedFlightComputer.Tests.UiLogic;

/// <summary>
/// The rules the console's footer and settings rest on: the take-over confirmation of a commit,
/// the clamp of a typed setting, and the per-body defaults file.
/// </summary>
[Collection(UiLogicStateCollection.Name)]
public class ConsoleRulesTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    private static CommitSpec TakeOver(Action act, string endsLabel = "") =>
        new("G-FOLD", "AFC", "", "", false, "Flies the powered descent.", true, act, Owner.Afc,
            "After EXEC, AFC flies.", TakeOverFrom: "LANDING", Caution: "", EndsLabel: endsLabel);

    [Fact]
    public void TakeOverArmsThenConfirmsOnlyAfterTheDelayAndAnyOtherCommitDropsIt()
    {
        TakeOverAsk.Clear();
        try
        {
            int fired = 0;
            CommitSpec commit = TakeOver(() => { });
            Assert.Equal("TAKE OVER: G-FOLD", commit.ButtonLabel);
            Assert.False(commit.Lit);

            TakeOverAsk.Raise("G-FOLD", "LANDING", "G-FOLD ENDS THE LANDING. CONTINUE?", () => fired++, T0);

            // Inside the delay: the CONFIRM look with nothing to fire.
            CommitSpec early = TakeOverAsk.Apply(commit, T0.AddSeconds(0.2));
            Assert.Equal("CONFIRM: TAKE OVER", early.ButtonLabel);
            Assert.Null(early.Act);
            Assert.True(early.Lit);
            Assert.Equal("G-FOLD ENDS THE LANDING. CONTINUE?", early.AnswerStatus);
            Assert.Equal("", early.ShownOutcome);
            Assert.Equal("CANCEL", early.Secondary!.Verb);

            // After it: the press fires the armed action once and clears the ask.
            CommitSpec settled = TakeOverAsk.Apply(commit, T0.AddSeconds(0.5));
            settled.Act!();
            Assert.Equal(1, fired);
            Assert.False(TakeOverAsk.Active);

            // A commit for another verb drops the ask and passes unchanged.
            TakeOverAsk.Raise("G-FOLD", "LANDING", "?", () => fired++, T0);
            CommitSpec other = TakeOver(() => { }) with { Verb = "HOVER" };
            Assert.Same(other, TakeOverAsk.Apply(other, T0.AddSeconds(1)));
            Assert.False(TakeOverAsk.Active);

            // A press that can only end what flies confirms under its stop verb.
            TakeOverAsk.Raise("G-FOLD", "LANDING", "?", () => { }, T0);
            CommitSpec ends = TakeOver(() => { }, endsLabel: "END LANDING");
            Assert.Equal("END LANDING", ends.ButtonLabel);
            Assert.Equal("CONFIRM: END LANDING", TakeOverAsk.Apply(ends, T0.AddSeconds(1)).ButtonLabel);
        }
        finally
        {
            TakeOverAsk.Clear();
        }
    }

    [Theory]
    // The refusal owns the answer and unlights the press; a calm caution is not a warning.
    [InlineData("NEEDS ORBIT.", "", false, "NEEDS ORBIT.", true, false)]
    [InlineData("", "FUEL SHORT.", false, "FUEL SHORT.", true, false)]
    [InlineData("", "NEXT: LAND.", true, "NEXT: LAND.", false, false)]
    [InlineData("", "", false, "IN 5 MIN", false, true)]
    public void FooterAnswerTakesRefusalThenCautionThenStatus(string refusal, string caution, bool calm,
        string answer, bool warn, bool lit)
    {
        var commit = new CommitSpec("CREATE BURN", "STOCK AUTO", refusal, "IN 5 MIN", false, "Creates the burn.", false,
            () => { }, Owner.None, "", Caution: caution, Calm: calm);

        Assert.Equal(answer, commit.AnswerStatus);
        Assert.Equal(warn, commit.AnswerInWarnInk);
        Assert.Equal(lit, commit.Lit);
        Assert.Equal(refusal.Length == 0, commit.Enabled);
        Assert.Equal(refusal.Length > 0 ? refusal + "\n\nCreates the burn." : "Creates the burn.", commit.VerbCard);
        // The owner comes from the FLOWN BY words when none is given.
        Assert.Equal(new OwnerMark("EXEC:", "STOCK AUTO", ""), commit.Mark);
        Assert.True(CommitSpec.None.SaysNothing);
    }

    [Theory]
    [InlineData(double.NaN, 200.0)]
    [InlineData(-5.0, 0.0)]
    [InlineData(2e7, 1e7)]
    [InlineData(350.0, 350.0)]
    public void TypedSettingIsClampedToItsLimitsAndNaNTakesTheDefault(double typed, double kept)
    {
        Assert.Equal(kept, SettingMath.Clamp(GuidanceSettingSpecs.PeKm, typed));
    }

    [Fact]
    public void BodyDefaultsFileSetsPerBodyDefaultsAndListsWhatItRefused()
    {
        try
        {
            int set = BodyDefaults.Load(
            [
                "# per-body defaults",
                "[Mars]",
                "PeKm = 150",
                "ApKm = -3",
                "NoSuchKey = 1",
                "[[bad]]",
                "PeKm = 10",
            ], out string unread);

            Assert.Equal(1, set);
            Assert.Contains("Mars.ApKm = -3", unread);
            Assert.Contains("NoSuchKey", unread);
            Assert.Contains("table [[bad]]", unread);
            Assert.Contains("line 7: PeKm = 10", unread);

            Assert.Equal(150.0, BodyDefaults.On(GuidanceSettingSpecs.PeKm, "Mars").Default);
            Assert.Equal(GuidanceSettingSpecs.ApKm.Default, BodyDefaults.On(GuidanceSettingSpecs.ApKm, "Mars").Default);
            Assert.Equal(200.0, BodyDefaults.On(GuidanceSettingSpecs.PeKm, "Venus").Default);
            // A document adds to the built-in tables.
            Assert.Equal(30.0, BodyDefaults.On(GuidanceSettingSpecs.PeKm, "Luna").Default);
            Assert.StartsWith("MARS ", BodyDefaults.GhostText(GuidanceSettingSpecs.PeKm, "Mars"));
        }
        finally
        {
            BodyDefaults.Reset();
        }
    }
}
