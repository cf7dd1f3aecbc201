/*
 * Checks the saved progress rules: Records.Apply merging completed results into per-mission
 * records, Progression unlocking missions in campaign order, and migrations of old unlock lists
 * and campaign indexes.
 */
using Stormbreak.Core.Content;
using Stormbreak.Core.Persistence;
using Stormbreak.Core.Sim;
using Xunit;

namespace Stormbreak.Tests;

public class ProgressTests
{
    /// <summary>
    /// Builds a completed, record-eligible Standard campaign result for reefbreak that lists every
    /// medal, marked earned only when passed in.
    /// </summary>
    private static MissionResult Result(long score, bool clean, params Medal[] earned) => new(
        "reefbreak", true, score, score, 0, 0, new MissionStats(),
        Enum.GetValues<Medal>().Select(m => new MedalInfo(m, m.ToString(), "", earned.Contains(m))).ToList(),
        clean, true, Ruleset.Standard, GameMode.Campaign, 60f);

    [Fact]
    public void RecordsKeepTheBestScoresAndEarnedMedals()
    {
        var progress = new ProgressDocument();
        var first = Result(50_000, true, Medal.Bronze, Medal.Silver);
        Assert.True(Records.Apply(progress, first));
        // The test keeps this record and reads later changes through it, so Apply updates the
        // stored entry in place.
        var record = progress.Records[first.RecordKey];
        Assert.Equal((50_000L, 50_000L), (record.BestScore, record.BestCleanScore));

        // Returns false because no best score rises, yet the completion and the Unbroken medal are
        // still added, as the asserts below show.
        Assert.False(Records.Apply(progress, Result(40_000, true, Medal.Unbroken)));
        Assert.True(Records.Apply(progress, Result(60_000, false)));
        Assert.Equal((60_000L, 50_000L, 3), (record.BestScore, record.BestCleanScore, record.Completions));
        // Medals are the union of all medals earned so far.
        Assert.Equal(new[] { "Bronze", "Silver", "Unbroken" }, record.Medals);

        Assert.False(Records.Apply(progress, Result(90_000, true) with { RecordEligible = false }));
        Assert.False(Records.Apply(progress, Result(90_000, true) with { Completed = false }));
        // Ineligible and incomplete results change nothing, not even the completion count.
        Assert.Equal((60_000L, 3), (record.BestScore, record.Completions));
    }

    [Fact]
    public void CompletingAMissionUnlocksTheNextOnce()
    {
        var all = ContentDb.AllMissions;
        var p = new ProgressDocument();
        Assert.True(Progression.IsUnlocked(p, all[0].Id));
        Assert.False(Progression.IsUnlocked(p, all[1].Id));

        Assert.True(Progression.Complete(p, all[0].Id));
        Assert.False(Progression.Complete(p, all[0].Id));
        Assert.True(Progression.IsUnlocked(p, all[1].Id));
        Assert.False(Progression.IsUnlocked(p, all[2].Id));
        Assert.False(Progression.Complete(p, all[^1].Id)); // the last mission has no successor
        // Only the second mission is stored; the first counts as unlocked without an entry.
        Assert.Single(p.UnlockedMissions);
    }

    [Fact]
    public void MigrationsKeepWhatThePlayerHad()
    {
        var all = ContentDb.AllMissions;
        var old = new ProgressDocument { UnlockedMissions = { all[2].Id, "retired", all[1].Id } };
        Progression.Migrate(old);
        // The unknown id is dropped and the rest put into campaign order.
        Assert.Equal(new[] { all[1].Id, all[2].Id }, old.UnlockedMissions);
        Assert.Equal(Progression.CurrentUnlockLayout, old.UnlockLayout);

        var active = new CampaignState { Active = true, MissionIndex = 2 };
        active.Migrate(4);
        active.Migrate(4);
        Assert.Equal(8, active.MissionIndex);
        var ended = new CampaignState { MissionIndex = 2 };
        ended.Migrate(4);
        Assert.Equal(2, ended.MissionIndex);
    }
}
