namespace Stormbreak.Core.Content;

/// <summary>Finite mission definition — named ordered sections with entry thresholds and completion rules.</summary>
public sealed record MissionDefinition
{
    /// <summary>
    /// Must be unique among missions and have a Campaign story, or validation fails.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Order matters: the first section may not be a checkpoint, ids must be unique within the
    /// mission, and at most one section may complete on Boss.
    /// </summary>
    public required IReadOnlyList<SectionDefinition> Sections { get; init; }
    public required MedalThresholds Medals { get; init; }
    /// <summary>
    /// Ocean pairs with any biome except "space"; Space pairs only with "space".
    /// </summary>
    public MissionTheme Theme { get; init; } = MissionTheme.Ocean;
    /// <summary>Per-boss encounter feel + part geometry. Tempest by default.</summary>
    public BossLayout Boss { get; init; } = BossLayout.Tempest;

    /// <summary>The world this mission flies over (a <c>Biome</c> id). Different missions may share one world.</summary>
    public string Biome { get; init; } = "tropical";

    /// <summary>The player-facing one-line briefing (the stage list's tooltip, the opening objective).</summary>
    public string Briefing { get; init; } = "";

    /// <summary>
    /// The theatre this stage belongs to — the id of the theatre's boss mission, whose art the stage shares.
    /// Empty = the mission is its own theatre (see <see cref="TheatreId"/>).
    /// </summary>
    public string Theatre { get; init; } = "";

    /// <summary>
    /// Position within the theatre, 1..4: three stages lead up to the fortress boss stage, 4.
    /// Default 4 is the boss mission itself.
    /// </summary>
    public int Stage { get; init; } = 4;

    /// <summary>
    /// The light over the biome: "dawn", "dusk" or "overcast". Empty = daylight.
    /// </summary>
    public string Lighting { get; init; } = "";

    /// <summary>
    /// The named leader a stage without a boss ends on — its target on the briefing and the HUD.
    /// </summary>
    public string Leader { get; init; } = "";

    /// <summary>True if this mission has a boss section.</summary>
    public bool HasBoss
    {
        // Scans the sections on every call. The validator requires this to be true exactly when
        // Stage is 4.
        get { foreach (var s in Sections) if (s.Completion == SectionCompletion.Boss) return true; return false; }
    }

    /// <summary>The id the briefing art resolves from: the mission's own <see cref="Theatre"/> if one is set,
    /// otherwise <see cref="Id"/>.</summary>
    public string TheatreId => Theatre.Length > 0 ? Theatre : Id;

    /// <summary>The boss time (in seconds) at or under which the Stormbreaker medal is won. 90 s — near the timing of even a good first learning pass against the Tempest.</summary>
    public float BossTimeMedalSeconds { get; init; } = 90f;

    /// <summary>Content version; a checkpoint resumes only into the version it was taken from.</summary>
    public int ContentVersion { get; init; } = 1;
}
