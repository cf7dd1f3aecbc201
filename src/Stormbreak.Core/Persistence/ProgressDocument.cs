using System.Collections.Generic;
using Stormbreak.Core.Content;

namespace Stormbreak.Core.Persistence;

/// Per stage-set record.
public sealed class ScoreRecord {
    public long BestScore { get; set; }
    public long BestCleanScore { get; set; }
    public int Completions { get; set; }
    public int RulesVersion { get; set; }
    /// <summary>
    /// Medal names as written by Records, one entry per medal.
    /// </summary>
    public List<string> Medals { get; set; } = new();
}

public sealed class ProgressDocument {
    /// <summary>
    /// Progress has no migration step yet; see SaveSchemas.Progress.
    /// </summary>
    public const int CurrentSchema = 1;

    /// Unlock layout the mission list follows; see Progression.Migrate.
    public int UnlockLayout { get; set; }

    /// <summary>
    /// New documents start at the current schema. A loaded file sets its own value.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchema;

    /// Ids of missions unlocked beyond the first one.
    public List<string> UnlockedMissions { get; set; } = new();

    /// <summary>
    /// The starting aircraft is always granted to a new document.
    /// </summary>
    public List<string> UnlockedAircraft { get; set; } = new() { "kestrel" };
    public Dictionary<string, ScoreRecord> Records { get; set; } = new();

    public CampaignState Campaign { get; set; } = new();
}

public sealed class CampaignState {
    public bool Active { get; set; }
    public int MissionIndex { get; set; }   // index into stage order
    /// <summary>
    /// Nullable, so a missing value stays distinct from zero.
    /// </summary>
    public int? Bombs { get; set; }
    public long TotalScore { get; set; }
    public int Completions { get; set; }

    /// saves written before theatre sizes became data meant "the next stage is
    /// the next slot in the global order"; a size change must not silently
    /// reassign what they were playing, so the index is scaled once.
    public int StagesPerTheatre { get; set; }

    /// <summary>
    /// Example: an active save with StagesPerTheatre 0 at index 2, given 4, moves to index 8. Any
    /// other change, such as 4 to 5, only records the new size. Calling again with the same size
    /// does nothing.
    /// </summary>
    public void Migrate(int stagesPerTheatre) {
        if (StagesPerTheatre == stagesPerTheatre) return;
        if (StagesPerTheatre == 0 && Active)
            MissionIndex *= stagesPerTheatre;
        StagesPerTheatre = stagesPerTheatre;
    }

    public string WeaponId { get; set; } = "cannon";
    public int WeaponLevel { get; set; } = 1;
    public Ruleset Ruleset { get; set; } = Ruleset.Standard;
}

/// Unlock sequencing over the mission order (theatre by theatre, in file order).
public static class Progression {
    /// <summary>
    /// Documents with a lower UnlockLayout are rebuilt by Migrate.
    /// </summary>
    public const int CurrentUnlockLayout = 2;

    public static bool IsUnlocked(ProgressDocument p, string missionId) {
        int i = ContentDb.MissionIndex(missionId);
        // An unknown id gives -1 and is never unlocked.
        return i >= 0 && i <= HighestUnlocked(p);
    }

    /// Index of the newest mission the player may start.
    public static int HighestUnlocked(ProgressDocument p) {
        // Mission 0 is always open. The walk stops at the first gap: ids for missions 1 and 3 give
        // a result of 1.
        int i = 0;
        while (i + 1 < ContentDb.AllMissions.Count
            && p.UnlockedMissions.Contains(ContentDb.AllMissions[i + 1].Id)) i++;
        return i;
    }

    /// Marks `missionId` won and unlocks its successor; returns true if a new
    /// mission was unlocked.
    public static bool Complete(ProgressDocument p, string missionId) {
        int i = ContentDb.MissionIndex(missionId);
        // An unknown id, or the last mission, has no successor to unlock.
        if (i < 0 || i + 1 >= ContentDb.AllMissions.Count) return false;
        string next = ContentDb.AllMissions[i + 1].Id;
        // The list never gains duplicates, and a replay returns false.
        if (p.UnlockedMissions.Contains(next)) return false;
        p.UnlockedMissions.Add(next);
        return true;
    }

    /// Rebuilds the unlock list for the current layout, keeping the same
    /// highest unlocked mission.
    public static void Migrate(ProgressDocument p) {
        // Running this again on a migrated document does nothing.
        if (p.UnlockLayout >= CurrentUnlockLayout) return;
        int highest = HighestUnlocked(p);
        // The list is replaced, which drops ids past a gap and ids no longer in the mission order.
        p.UnlockedMissions = new List<string>();
        for (int i = 1; i <= highest; i++)
            p.UnlockedMissions.Add(ContentDb.AllMissions[i].Id);
        p.UnlockLayout = CurrentUnlockLayout;
    }
}
