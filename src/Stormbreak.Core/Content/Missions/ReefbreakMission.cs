/*
 * Defines the Reefbreak mission as data through a single Build method that returns a new
 * MissionDefinition on each call. It declares no boss layout and leaves MissionDefinition.Boss
 * unset, so that property keeps whatever default MissionDefinition gives it. Its seven sections
 * follow the same plan as the other missions: a timed departure, then three sections ending on
 * TimeoutTicks of 45, 50 and 55 seconds. These lead into a timed storm approach, the Boss section
 * with the checkpoint, and a timed outro.
 */
using Stormbreak.Core.Sim;

namespace Stormbreak.Core.Content.Missions;

/// <summary>Reefbreak: the tutorial hop out to a tropical reef chain, through
/// patrol fighters, patrol boats in the reef channels, torpedo bombers, a squall,
/// and the Tempest flying fortress.
/// Progressive formations: the first wing is pairs, then a vee.</summary>
public static class Reefbreak
{
    /// <summary>
    /// Only three kinds get keys here, and "dart" and "strafer" are literals. No veteran, heavy
    /// bomber or gunboat is spawned anywhere in this mission.
    /// </summary>
    const string I = "interceptor";
    /// <summary>
    /// B supplies the torpedo bombers of section 3: seven entries, six of them singles. They end
    /// with a three-bomber column at 23 seconds whose last argument is 70, the largest spacing
    /// value in these missions.
    /// </summary>
    const string B = "bomber";
    /// <summary>
    /// P appears in sections 2 and 3. The section 2 columns at 8.5 and -9 start two seconds apart,
    /// at 10 and 12 seconds, with 45 as the last argument.
    /// </summary>
    const string P = "patrol_boat";

    /// <summary>
    /// Medals are the lowest of these missions at 20,000 / 45,000 / 75,000, with a 100-second
    /// boss-time medal. Section 1 steps up from interceptor pairs at 0, 3 and 6.5 seconds to a
    /// five-plane vee at 10 seconds, then mirrored edge columns at 16.
    /// </summary>
    public static MissionDefinition Build()
    {
        // Section 4 is the longest timed lead-in here: 16 seconds, with a 14-second ramp to full
        // cover. The bomb crate comes at x 3 after 2 seconds and the warning at 9. Section 3 lists
        // events out of time order, such as the 9-second strafer placed last, so the first
        // argument gives the firing time. The outro eases cover to 0.35, the heaviest outro cloud
        // of these missions.
        return new MissionDefinition
        {
            Id = "reefbreak",
            Name = "Reefbreak",
            Biome = "tropical",
            Briefing = "Tropical reef · patrol boats · storm front",
            Medals = new MedalThresholds(Bronze: 20_000, Silver: 45_000, Gold: 75_000),
            BossTimeMedalSeconds = 100f,
            Sections = new[]
            {
                // 0 - calm open water before the reef appears
                new SectionDefinition
                {
                    // The two Objective events show control hints at 0.3 and 3.6 seconds of this
                    // 7-second departure, the only departure here longer than 6 seconds. Nothing
                    // spawns and no weather changes during it.
                    Id = "departure",
                    Objective = "Form up over the reef",
                    Completion = SectionCompletion.Timed,
                    MinTicks = Ticks.FromSeconds(7f),
                    ScrollSpeed = 7f,
                    Events = new[]
                    {
                        MissionEvent.Objective(0.3f, "Move: mouse / WASD / stick    Fire: Left click / Space / A    Focus: Shift / LB"),
                        MissionEvent.Objective(3.6f, "Roll: Right click / Ctrl / B (dodges bullets)    Bomb: Middle click / X / Y"),
                    },
                },
                // 1 - first wave: patrol fighters
                new SectionDefinition
                {
                    Id = "interceptors",
                    Objective = "Intercept the patrol fighters",
                    TimeoutTicks = Ticks.FromSeconds(45f),
                    ScrollSpeed = 7f,
                    Events = new[]
                    {
                        MissionEvent.Spawn(0f, I, Formation.Pair, -5f, 1, 0, false),
                        MissionEvent.Spawn(3f, I, Formation.Pair, 5f, 1, 0, true),
                        MissionEvent.Spawn(6.5f, I, Formation.Pair, -1.5f, 1, 1, false),
                        MissionEvent.Spawn(10f, I, Formation.Vee, 0f, 5, 0, false, 10),
                        // two vertical columns near the edges
                        MissionEvent.Spawn(16f, I, Formation.Column, -8.5f, 4, 1, false, 22),
                        MissionEvent.Spawn(16f, I, Formation.Column, 8.5f, 4, 1, true, 22),
                        MissionEvent.Spawn(24f, I, Formation.Line, 0f, 4, 0, false),
                        MissionEvent.Spawn(20f, "dart", Formation.Pair, 5f, 1, 0, false),
                    },
                },
                // 2 - reef channels: patrol boats
                new SectionDefinition
                {
                    Id = "reef_boats",
                    Objective = "Sink the patrol boats in the reef channels",
                    TimeoutTicks = Ticks.FromSeconds(50f),
                    ScrollSpeed = 6f,
                    Events = new[]
                    {
                        MissionEvent.Spawn(0f, P, Formation.Single, -6.5f, 1, 0, false),
                        MissionEvent.Spawn(1.5f, P, Formation.Single, 4.5f, 1, 0, false),
                        MissionEvent.PowerUp(3f, 0f, PickupKind.Power),
                        MissionEvent.Spawn(5f, P, Formation.Pair, -2.5f, 1, 0, false),
                        MissionEvent.Spawn(7.5f, I, Formation.Pair, 6.5f, 1, 1, true),
                        // paired vertical lanes near the screen edges to dodge between
                        MissionEvent.Spawn(10f, P, Formation.Column, 8.5f, 3, 0, false, 45),
                        MissionEvent.Spawn(12f, P, Formation.Column, -9f, 3, 0, false, 45),
                        MissionEvent.Spawn(16f, I, Formation.Vee, -3f, 3, 0, false, 10),
                        MissionEvent.Spawn(21f, P, Formation.Line, 0f, 3, 0, false),
                    },
                },
                // 3 - torpedo bombers close in
                new SectionDefinition
                {
                    Id = "bombers",
                    Objective = "Stop the torpedo bombers",
                    TimeoutTicks = Ticks.FromSeconds(55f),
                    ScrollSpeed = 7f,
                    Events = new[]
                    {
                        // ramp the storm in ahead of the bombers
                        // (coverage 0 then 0.3 at t=20s)
                        MissionEvent.Weather(0f, coverage: 0.3f, rampSeconds: 20f),
                        MissionEvent.Spawn(0f, B, Formation.Single, 0f, 1, 0, false),
                        MissionEvent.Spawn(5f, B, Formation.Single, -6f, 1, 0, false),
                        MissionEvent.Spawn(6.5f, B, Formation.Single, 6f, 1, 0, false),
                        MissionEvent.Spawn(6f, I, Formation.Pair, 6.5f, 1, 1, true),
                        MissionEvent.Spawn(11f, P, Formation.Pair, 3f, 1, 0, false),
                        MissionEvent.Spawn(13f, B, Formation.Single, -6.5f, 1, 0, false),
                        MissionEvent.Spawn(13f, B, Formation.Single, 6.5f, 1, 0, false),
                        MissionEvent.Spawn(15f, B, Formation.Single, 0f, 1, 0, false),
                        MissionEvent.ShieldCrate(15f, -4.5f),
                        // paired vertical lanes near the screen edges
                        MissionEvent.Spawn(19f, I, Formation.Column, -9f, 3, 1, false, 20),
                        MissionEvent.Spawn(19f, I, Formation.Column, 9f, 3, 1, true, 20),
                        MissionEvent.Spawn(23f, B, Formation.Column, 0f, 3, 0, false, 70),
                        // a strafer and a dart pair harass from the flanks
                        MissionEvent.Spawn(9f, "strafer", Formation.Single, -7f, 1, 0, false),
                        MissionEvent.Spawn(21f, "dart", Formation.Pair, -4f, 1, 0, false),
                    },
                },
                // 4 - the squall makes the island chain look like a wall
                new SectionDefinition
                {
                    Id = "storm_approach",
                    Objective = "Storm front ahead — something huge on radar",
                    Completion = SectionCompletion.Timed,
                    MinTicks = Ticks.FromSeconds(16f),
                    ScrollSpeed = 8f,
                    Events = new[]
                    {
                        MissionEvent.Weather(0f, coverage: 1f, rampSeconds: 14f),
                        MissionEvent.BombCrate(2f, 3f),
                        MissionEvent.Objective(9f, "WARNING: TEMPEST flying fortress approaching"),
                    },
                },
                // 5 - TEMPEST
                new SectionDefinition
                {
                    Id = "tempest",
                    Objective = "Bring down the Tempest",
                    Completion = SectionCompletion.Boss,
                    Checkpoint = true,
                    TimeoutTicks = Ticks.FromSeconds(300f),
                    ScrollSpeed = 4f,
                },
                // 6 - outro: return to the carrier
                new SectionDefinition
                {
                    Id = "outro",
                    Objective = "Tempest down — return to the carrier",
                    Completion = SectionCompletion.Timed,
                    MinTicks = Ticks.FromSeconds(5f),
                    ScrollSpeed = 9f,
                    Events = new[]
                    {
                        MissionEvent.Weather(0f, coverage: 0.35f, rampSeconds: 5f),
                    },
                },
            },
        };
    }
}
