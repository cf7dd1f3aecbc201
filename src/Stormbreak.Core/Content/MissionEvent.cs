/*
 * Describes one timed mission event as a single record in which Kind decides which group of fields
 * matters: spawn, weather, or objective and pickup. The static factories convert seconds to ticks
 * and fill only their group, leaving the other fields at their defaults.
 */
using Stormbreak.Core.Sim;

namespace Stormbreak.Core.Content;

public sealed record MissionEvent
{
    /// <summary>
    /// Stored in ticks; every factory takes seconds and converts them with Ticks.FromSeconds.
    /// </summary>
    public required int OffsetTicks { get; init; }
    public required MissionEventKind Kind { get; init; }

    // Spawn
    public string? EnemyId { get; init; }
    public Formation Formation { get; init; }
    /// <summary>
    /// Count and SpacingTicks still default to 1 and 20 when an event is built with a plain
    /// initializer instead of Spawn.
    /// </summary>
    public int Count { get; init; } = 1;
    public float U { get; init; }
    public int SpacingTicks { get; init; } = 20;
    public int PathVariant { get; init; }
    public bool Mirror { get; init; }

    // Weather
    public float WeatherTarget { get; init; }
    public int BlendTicks { get; init; }

    // Objective / Pickup
    public string? Text { get; init; }
    public PickupKind Pickup { get; init; }

    /// <summary>
    /// The wave argument becomes SpacingTicks and is already in ticks, unlike seconds; flipX sets
    /// Mirror and path sets PathVariant.
    /// </summary>
    public static MissionEvent Spawn(float seconds, string enemy, Formation f, float u,
        int count = 1, int path = 0, bool flipX = false, int wave = 20) => new()
    {
        OffsetTicks = Ticks.FromSeconds(seconds), Kind = MissionEventKind.Spawn,
        EnemyId = enemy, Formation = f, U = u, Count = count,
        PathVariant = path, Mirror = flipX, SpacingTicks = wave,
    };

    public static MissionEvent PowerUp(float seconds, float u, PickupKind kind = PickupKind.Power) => new()
    {
        OffsetTicks = Ticks.FromSeconds(seconds), Kind = MissionEventKind.Pickup, U = u, Pickup = kind,
    };

    /// <summary>
    /// Shield and bomb crates go through PowerUp, so they differ from a power pickup only in
    /// Pickup.
    /// </summary>
    public static MissionEvent ShieldCrate(float seconds, float u) => PowerUp(seconds, u, PickupKind.Shield);
    public static MissionEvent BombCrate(float seconds, float u) => PowerUp(seconds, u, PickupKind.Bomb);

    /// <summary>
    /// Both the start time and the ramp length are converted to ticks.
    /// </summary>
    public static MissionEvent Weather(float seconds, float coverage, float rampSeconds) => new()
    {
        OffsetTicks = Ticks.FromSeconds(seconds), Kind = MissionEventKind.Weather,
        WeatherTarget = coverage, BlendTicks = Ticks.FromSeconds(rampSeconds),
    };

    public static MissionEvent Objective(float seconds, string text) => new()
    {
        OffsetTicks = Ticks.FromSeconds(seconds), Kind = MissionEventKind.Objective, Text = text,
    };
}
