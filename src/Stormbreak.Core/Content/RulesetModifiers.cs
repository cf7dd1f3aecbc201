namespace Stormbreak.Core.Content;

/// <summary>Assist and Ace are behaviour presets, not a fork. Values apply on the fixed core.
/// Each ruleset keeps its own records (see <see cref="Sim.MissionResult.RecordKey"/>). Ruleset effects are
/// bounded and declared: only the named multipliers below.</summary>
public sealed record RulesetModifiers
{
    public Ruleset Ruleset { get; init; } = Ruleset.Standard;
    public float EnemyShotSpeedScale { get; init; } = 1f;
    public int ExtraArmour { get; init; }
    public int RollWindowBonusTicks { get; init; }
    public float ScoreScale { get; init; } = 1f;

    /// <summary>Score rules version.</summary>
    public const int ScoreRulesVersion = 1;

    /// <summary>
    /// Any unlisted value falls back to Standard and is recorded as Standard. Ace leaves armour and
    /// roll window at zero. With ScoreScale, 10,000 becomes 5,000 on Assist and 15,000 on Ace.
    /// </summary>
    public static RulesetModifiers For(Ruleset r) => r switch
    {
        Ruleset.Assist => new RulesetModifiers { Ruleset = r, EnemyShotSpeedScale = 0.8f, ExtraArmour = 2, RollWindowBonusTicks = 6, ScoreScale = 0.5f },
        Ruleset.Ace => new RulesetModifiers { Ruleset = r, EnemyShotSpeedScale = 1.15f, ScoreScale = 1.5f },
        _ => new RulesetModifiers { Ruleset = Ruleset.Standard },
    };
}
