/*
 * Immutable per-session settings with defaults, so callers override only the values they need with
 * "with" or init syntax.
 */
using Stormbreak.Core.Content;

namespace Stormbreak.Core.Sim;

public sealed record SessionOptions
{
    public ulong Seed { get; init; } = 24301;
    public string WeaponId { get; init; } = "cannon";
    public Ruleset Ruleset { get; init; } = Ruleset.Standard;
    public GameMode Mode { get; init; } = GameMode.Campaign;
    public bool AssistSpeed { get; init; }
    public AircraftTuning Aircraft { get; init; } = ContentDb.Kestrel;
    public int WeaponLevel { get; init; } = 1;
    /// <summary>
    /// Nullable, so a null count stays distinct from an explicit zero.
    /// </summary>
    public int? Bombs { get; init; }
}
