/*
 * Defines the Blackwater mission as data. A static constructor derives the Nightshade boss layout
 * from BossLayout.Tempest. Build then returns a new MissionDefinition on each call, naming that
 * layout as the boss and listing seven sections in play order. Sections 0, 4 and 6 are Timed and
 * set a MinTicks length. Sections 1 to 3 set only a TimeoutTicks. Section 5 is the Boss section
 * and the checkpoint. Cloud changes come only from Weather events: none in sections 0 to 2, then
 * 0.4 in section 3, full cover in section 4 and 0.2 in the outro.
 */
using Stormbreak.Core.Sim;

namespace Stormbreak.Core.Content.Missions;

/// <summary>Blackwater: a night raid over moonlit atolls and glowing shallows.
/// Close spreads of veteran night fighters, a gunboat picket, and a mixed bomber
/// wing under building cloud. The searchlight section leads into the Nightshade
/// stealth fortress; once it goes down, dawn comes and the cloud lifts.</summary>
public static class Blackwater
{
    /// <summary>
    /// Public and readonly, so it can be assigned only in the static constructor below. Build reads
    /// it into MissionDefinition.Boss, and other code can read it without calling Build.
    /// </summary>
    public static readonly BossLayout Nightshade;

    /// <summary>
    /// An explicit static constructor runs once, before any static member of Blackwater is first
    /// used. Nightshade is therefore already assigned when Build reads it, even on the very first
    /// call.
    /// </summary>
    static Blackwater()
    {
        // The with expression copies BossLayout.Tempest and replaces only the four properties
        // listed. Every other property, such as StationV, keeps Tempest's value, so a change to
        // Tempest also reaches Nightshade unless it is overridden here. HealthScale 1.6 is the
        // highest of the derived layouts in these missions, above Glacier 1.15, Sirocco 1.3 and
        // Inferno 1.45.
        Nightshade = BossLayout.Tempest with
        {
            Name = "Nightshade",
            HealthScale = 1.6f,
            SwayAmplitude = 3.0f,
            CoreSwayAmplitude = 2.6f,
        };
    }

    /// <summary>
    /// Single-letter keys hold the enemy-kind strings passed to MissionEvent.Spawn; as consts they
    /// are inlined at compile time. Kinds used only a few times, such as "dart", "strafer" and
    /// "flak_bomber", are written as literals in the events instead.
    /// </summary>
    const string I = "interceptor";
    const string V = "veteran";
    const string B = "bomber";
    /// <summary>
    /// B and H are separate keys because section 3 spawns both "bomber" and "heavy_bomber" in the
    /// same wing.
    /// </summary>
    const string H = "heavy_bomber";
    /// <summary>
    /// P is used once, for the two patrol boat columns at 5 seconds in the picket section. Those
    /// columns carry 40 as their last argument, against 8 to 14 for the fighter vees and columns.
    /// </summary>
    const string P = "patrol_boat";
    const string G = "gunboat";

    /// <summary>
    /// Each call builds fresh section and event arrays, and only Boss refers to the shared static
    /// Nightshade. Section 4 runs at least 14 seconds with a 12-second ramp to full cover starting
    /// at time 0, so cover reaches 1 two seconds before that minimum ends. The bomb crate comes at
    /// 2 seconds and the warning at 8. Medals of 40,000 / 85,000 / 135,000 and a 125-second
    /// boss-time medal are the highest of these five missions.
    /// </summary>
    public static MissionDefinition Build()
    {
        // In section 1 the events are not in time order: the darts at 5 and 12 seconds and the
        // strafer at 18 come after the 20-second vee. Read each event's first argument, not its
        // position, to know when it fires. Mirrored spawns differ in the sign of x, like the
        // veteran columns at -9 and 9, both at 10 seconds. Among these spawns, the boolean is true
        // only on the positive-x entry.
        return new MissionDefinition
        {
            Id = "blackwater",
            Name = "Blackwater",
            Biome = "night",
            Briefing = "Night raid · moonlit atolls · glowing shallows",
            Boss = Nightshade,
            Medals = new MedalThresholds(Bronze: 40_000, Silver: 85_000, Gold: 135_000),
            BossTimeMedalSeconds = 125f,
            Sections = new[]
            {
                // 0 - lights out
                new SectionDefinition
                {
                    // Section 0 has no Events, so during its 6 seconds at scroll speed 6.5 nothing
                    // spawns and no Weather event fires. The first contact is the veteran pair at
                    // time 0 of section 1.
                    Id = "departure",
                    Objective = "Lights out — follow the moonlit reef",
                    Completion = SectionCompletion.Timed,
                    MinTicks = Ticks.FromSeconds(6f),
                    ScrollSpeed = 6.5f,
                },
                // 1 - night fighters: close, fast, and eager to come sideways
                new SectionDefinition
                {
                    Id = "night_fighters",
                    Objective = "Shoot down the night fighters",
                    TimeoutTicks = Ticks.FromSeconds(65f),
                    ScrollSpeed = 6.5f,
                    Events = new[]
                    {
                        MissionEvent.Spawn(0f, V, Formation.Pair, -4f, 1, 1, false),
                        MissionEvent.Spawn(1f, V, Formation.Pair, 4f, 1, 1, true),
                        MissionEvent.Spawn(5f, I, Formation.Vee, 0f, 5, 0, false, 8),
                        MissionEvent.PowerUp(8f, 0f, PickupKind.Power),
                        MissionEvent.Spawn(10f, V, Formation.Column, -9f, 3, 1, false, 14),
                        MissionEvent.Spawn(10f, V, Formation.Column, 9f, 3, 1, true, 14),
                        MissionEvent.Spawn(15f, I, Formation.Line, 0f, 5, 0, false),
                        MissionEvent.Spawn(20f, V, Formation.Vee, 0f, 3, 0, false, 8),
                        // darts and a strafer pair round out the warm-up
                        MissionEvent.Spawn(5f, "dart", Formation.Pair, -6f, 1, 0, false),
                        MissionEvent.Spawn(12f, "dart", Formation.Pair, 6f, 1, 0, false),
                        MissionEvent.Spawn(18f, "strafer", Formation.Pair, 0f, 1, 0, false),
                    },
                },
                // 2 - picket: gunboats backed by patrol boat columns
                new SectionDefinition
                {
                    Id = "picket",
                    Objective = "Break the gunboat picket",
                    TimeoutTicks = Ticks.FromSeconds(65f),
                    ScrollSpeed = 5.5f,
                    Events = new[]
                    {
                        MissionEvent.Spawn(0f, G, Formation.Line, 0f, 4, 0, false),
                        MissionEvent.Spawn(5f, P, Formation.Column, -8f, 3, 0, false, 40),
                        MissionEvent.Spawn(5f, P, Formation.Column, 8f, 3, 0, false, 40),
                        MissionEvent.Spawn(8f, V, Formation.Pair, 0f, 1, 0, false),
                        MissionEvent.ShieldCrate(10f, 3f),
                        MissionEvent.Spawn(12f, G, Formation.Pair, -5f, 1, 0, false),
                        MissionEvent.Spawn(12f, G, Formation.Pair, 5f, 1, 0, false),
                        MissionEvent.Spawn(16f, H, Formation.Single, 0f, 1, 0, false),
                        MissionEvent.Spawn(20f, I, Formation.Vee, -4f, 3, 0, false, 8),
                        MissionEvent.Spawn(20f, I, Formation.Vee, 4f, 3, 0, false, 8),
                    },
                },
                // 3 - launch site: the bomber wing is up.
                // Half-cloud builds in after sections 1-2 went out dry.
                new SectionDefinition
                {
                    Id = "launch_site",
                    Objective = "Hit the bomber wing before it launches",
                    TimeoutTicks = Ticks.FromSeconds(75f),
                    ScrollSpeed = 7.0f,
                    Events = new[]
                    {
                        MissionEvent.Weather(0f, coverage: 0.4f, rampSeconds: 15f),
                        MissionEvent.Spawn(0f, H, Formation.Pair, 0f, 1, 0, false),
                        MissionEvent.Spawn(3f, V, Formation.Column, -9f, 4, 1, false, 14),
                        MissionEvent.Spawn(3f, V, Formation.Column, 9f, 4, 1, true, 14),
                        MissionEvent.PowerUp(8f, -3f, PickupKind.Power),
                        MissionEvent.Spawn(10f, B, Formation.Line, 0f, 4, 0, false),
                        MissionEvent.Spawn(14f, H, Formation.Line, 0f, 3, 0, false),
                        MissionEvent.Spawn(19f, V, Formation.Vee, 0f, 5, 0, false, 8),
                        MissionEvent.Spawn(23f, G, Formation.Pair, 0f, 1, 0, false),
                        MissionEvent.Spawn(10f, "flak_bomber", Formation.Single, -4f, 1, 0, false),
                        MissionEvent.Spawn(18f, "dart", Formation.Vee, 0f, 5, 0, false, 10),
                    },
                },
                // 4 - searchlights: the fortress has seen us
                new SectionDefinition
                {
                    Id = "searchlights",
                    Objective = "Searchlights ahead — the fortress has seen us",
                    Completion = SectionCompletion.Timed,
                    MinTicks = Ticks.FromSeconds(14f),
                    ScrollSpeed = 8f,
                    Events = new[]
                    {
                        MissionEvent.Weather(0f, coverage: 1f, rampSeconds: 12f),
                        MissionEvent.BombCrate(2f, 0f),
                        MissionEvent.Objective(8f, "WARNING: NIGHTSHADE stealth fortress approaching"),
                    },
                },
                // 5 - NIGHTSHADE
                new SectionDefinition
                {
                    Id = "nightshade",
                    Objective = "Bring down the Nightshade",
                    Completion = SectionCompletion.Boss,
                    Checkpoint = true,
                    TimeoutTicks = Ticks.FromSeconds(300f),
                    ScrollSpeed = 4.0f,
                },
                // 6 - outro: dawn over the lagoon; the cloud lifts
                new SectionDefinition
                {
                    Id = "outro",
                    Objective = "Nightshade down — dawn is coming",
                    Completion = SectionCompletion.Timed,
                    MinTicks = Ticks.FromSeconds(5f),
                    ScrollSpeed = 9f,
                    Events = new[]
                    {
                        MissionEvent.Weather(0f, coverage: 0.2f, rampSeconds: 5f),
                    },
                },
            },
        };
    }
}
