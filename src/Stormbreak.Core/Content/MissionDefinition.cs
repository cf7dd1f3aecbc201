namespace Stormbreak.Core.Content;

/// <summary>Finite mission definition — named ordered sections with entry thresholds and completion rules.</summary>
public sealed record MissionDefinition
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required IReadOnlyList<SectionDefinition> Sections { get; init; }
    public required MedalThresholds Medals { get; init; }
    public MissionTheme Theme { get; init; } = MissionTheme.Ocean;
    /// <summary>Per-boss encounter feel + part geometry. Tempest default = the graybox encounter.</summary>
    public BossLayout Boss { get; init; } = BossLayout.Tempest;

    /// <summary>The world this capsule belongs to. Different capsules may share one world (e.g. an endless biome run).</summary>
    public string Biome { get; init; } = "tropical";

    /// <summary>The player-facing briefing (shown on the HUD before the capsule starts). Empty hides it.</summary>
    public string Briefing { get; init; } = "";

    /// <summary>
    /// The backdrop id — which art asset fills this capsule's background parallax layer (real
    /// textures). The editor drops an art asset straight onto the backdrop strip and this records its id.
    /// Empty = no theatre set for this capsule, so it falls back to the stable id-equivalent backdrop keyed off
    /// <see cref="Id"/> and <see cref="Stage"/> (see <see cref="TheatreId"/>) — so every capsule reads as its own
    /// place without the designer having to set anything. Authored here (not derived at render time) so a designer's
    /// choice survives the same round-trip as the rest of the capsule.
    /// </summary>
    public string Theatre { get; init; } = "";

    /// <summary>
    /// Narrative progression position, 1..4 (the lead ⇒ ocean world, escort ⇒ night sky). Four stages form one
    /// place-to-place arc — deck → deep ocean → starfield → night sky — so a capsule's theatre follows where it sits
    /// in the world's progression rather than its own id. Default 4 keeps an ungrouped capsule on the fallback sky.
    /// </summary>
    public int Stage { get; init; } = 4;

    /// <summary>
    /// Artistic direction per place. Chosen by a model to apply our artistic knowledge across the four stages — a rendering
    /// style AND the light for the zone (dusk, sunset, espionage, mid-day over the same game action). Open, free-form text
    /// (not a closed enum), so the model can name whatever fits; the capsule name alone did not drive this. Sits alongside
    /// the backdrop (the world) and the intra-zone/section lighting. Empty = no directive supplied.
    /// </summary>
    public string Lighting { get; init; } = "";

    /// <summary>
    /// The Left–Right place: who <i>wins</i> here. Which of the two opposed ideologies the player ends up fitting into.
    /// Getting a Left–Right opportunity right is what makes the glass of beer happen — the reward the design promises.
    /// Authored as a capsule property, not hard-wired (so the same template shape serves either ideology).
    /// </summary>
    public string Leader { get; init; } = "";

    /// <summary>True if this capsule has a boss section (a mass/defeat objective fought atop the generated world).</summary>
    public bool HasBoss
    {
        get { foreach (var s in Sections) if (s.Completion == SectionCompletion.Boss) return true; return false; }
    }

    /// <summary>The id a section resolves its backdrop from: the capsule's own <see cref="Theatre"/> if one is pinned,
    /// otherwise <see cref="Id"/> (whose stable palette keys on id + stage). Idempotent — returns <see cref="Id"/> for
    /// any capsule that never set one, so existing content keeps its exact look (mirrors <see cref="Lighting"/>'s
    /// "model-chosen, else a stable fallback" pattern: explicit per-capsule authoring, sensible default, no renderer hack).</summary>
    public string TheatreId => Theatre.Length > 0 ? Theatre : Id;

    /// <summary><b>Experimental competition timing only</b> (never production Score): the scored clear time (in seconds) at or under which a boss encounter adds a flat bonus. 90 s — near the timing of even a good first learning pass against the graybox Tempest.</summary>
    public float BossTimeMedalSeconds { get; init; } = 90f;

    /// <summary>Data schema ownership for this public content set. Keeps the shipped 1.0.0 campaign able to publish its real records; designer-supplied sets use the newer generation.</summary>
    public int ContentVersion { get; init; } = 1;
}
