/*
 * Defines the Frostline mission as data. The static constructor derives the Glacier boss layout
 * from BossLayout.Tempest, and Build returns a new MissionDefinition each call with Glacier as
 * boss and seven sections in play order. Sections 1 and 2 time out after 60 seconds and section 3
 * after 65. Sections 0, 4 and 6 are Timed with MinTicks, and section 5 is the Boss section and the
 * checkpoint. Weather events step the snow cover: 0.15 at departure, 0.45 over 18 seconds in
 * section 3, full cover in section 4 and 0.2 in the outro.
 */
using Stormbreak.Core.Sim;

namespace Stormbreak.Core.Content.Missions;

/// <summary>Frostline: ice fjords crossed from a storm-broken ice shelf. Drifting
/// snow builds toward a blizzard, gunboats hide among the pack-ice floes, a bomber
/// stream is backed by a heavy bomber, and a whiteout leads into the Glacier ice
/// fortress.</summary>
public static class Frostline
{
    /// <summary>
    /// Readonly, so the static constructor is the only place it is assigned; Build puts it in Boss.
    /// </summary>
    public static readonly BossLayout Glacier;

    /// <summary>
    /// Runs before Frostline's static members are first used, so Build reads an already assigned
    /// Glacier.
    /// </summary>
    static Frostline()
    {
        // Glacier has the lowest HealthScale of the derived layouts, 1.15, and the smallest core
        // sway, 1.8. All properties not listed keep BossLayout.Tempest's values.
        Glacier = BossLayout.Tempest with
        {
            Name = "Glacier",
            HealthScale = 1.15f,
            SwayAmplitude = 2.8f,
            CoreSwayAmplitude = 1.8f,
        };
    }

    /// <summary>
    /// Enemy-kind keys for Spawn. There is no H key: the one heavy bomber, at 8 seconds in section
    /// 3, is written as the literal "heavy_bomber", as are "dart" and "strafer".
    /// </summary>
    const string I = "interceptor";
    const string V = "veteran";
    const string B = "bomber";
    /// <summary>
    /// P is used twice, both in section 2: a pair at x 5 at 1.5 seconds and a line of three at 15
    /// seconds.
    /// </summary>
    const string P = "patrol_boat";
    const string G = "gunboat";

    /// <summary>
    /// Medals are 25,000 / 55,000 / 90,000, with a 110-second boss-time medal. In section 2 the
    /// gunboat columns at 8.5 and -8.5 start 4 seconds apart, at 4 and 8 seconds, instead of
    /// together. Both use 50 as the last argument, the largest value in this file.
    /// </summary>
    public static MissionDefinition Build()
    {
        // Section 3 has this mission's longest Weather ramp, 18 seconds. Its event list is out of
        // time order: the 12-second strafer pair and 20-second dart vee follow the 20-second
        // veteran pairs. Section 4 ramps to full cover over 12 of its 14 seconds, drops the bomb
        // crate at 2 and shows the warning at 8.
        return new MissionDefinition
        {
            Id = "frostline",
            Name = "Frostline",
            Biome = "arctic",
            Briefing = "Ice fjords · gunboats in the floes · blizzard",
            Boss = Glacier,
            Medals = new MedalThresholds(Bronze: 25_000, Silver: 55_000, Gold: 90_000),
            BossTimeMedalSeconds = 110f,
            Sections = new[]
            {
                // 0 - ice shelf: light drifting snow
                new SectionDefinition
                {
                    // This departure sets 0.15 cover over 5 of its 6 seconds, lighter than
                    // Cinderfall's 0.25. The snow is therefore already falling when the
                    // interceptor vee appears at time 0 of section 1.
                    Id = "departure",
                    Objective = "Cross the ice shelf",
                    Completion = SectionCompletion.Timed,
                    MinTicks = Ticks.FromSeconds(6f),
                    ScrollSpeed = 6.5f,
                    Events = new[]
                    {
                        MissionEvent.Weather(0f, coverage: 0.15f, rampSeconds: 5f),
                    },
                },
                // 1 - pickets: interceptor vees and edge columns
                new SectionDefinition
                {
                    Id = "pickets",
                    Objective = "Break the fighter pickets",
                    TimeoutTicks = Ticks.FromSeconds(60f),
                    ScrollSpeed = 6.5f,
                    Events = new[]
                    {
                        MissionEvent.Spawn(0f, I, Formation.Vee, -4f, 3, 0, false, 10),
                        MissionEvent.Spawn(2.5f, I, Formation.Vee, 4f, 3, 0, true, 10),
                        MissionEvent.Spawn(6f, V, Formation.Pair, 0f, 1, 0, false),
                        MissionEvent.Spawn(9f, I, Formation.Column, -9f, 4, 1, false, 20),
                        MissionEvent.Spawn(9f, I, Formation.Column, 9f, 4, 1, true, 20),
                        MissionEvent.PowerUp(12f, 0f, PickupKind.Power),
                        MissionEvent.Spawn(15f, V, Formation.Line, 0f, 3, 0, false),
                        MissionEvent.Spawn(19f, I, Formation.Vee, 0f, 5, 0, false, 8),
                        MissionEvent.Spawn(8f, "dart", Formation.Pair, -5f, 1, 0, false),
                        MissionEvent.Spawn(18f, "strafer", Formation.Single, 7f, 1, 0, false),
                    },
                },
                // 2 - gunboat floes: gunboats and patrol boats among the pack ice
                new SectionDefinition
                {
                    Id = "floes",
                    Objective = "Sink the gunboats hiding in the floes",
                    TimeoutTicks = Ticks.FromSeconds(60f),
                    ScrollSpeed = 5.5f,
                    Events = new[]
                    {
                        MissionEvent.Spawn(0f, G, Formation.Single, -6f, 1, 0, false),
                        MissionEvent.Spawn(1.5f, P, Formation.Pair, 5f, 1, 0, false),
                        MissionEvent.Spawn(4f, G, Formation.Column, 8.5f, 3, 0, false, 50),
                        MissionEvent.Spawn(6f, I, Formation.Pair, -6f, 1, 1, false),
                        MissionEvent.Spawn(8f, G, Formation.Column, -8.5f, 3, 0, false, 50),
                        MissionEvent.ShieldCrate(10f, -3f),
                        MissionEvent.Spawn(12f, V, Formation.Pair, 4f, 1, 1, true),
                        MissionEvent.Spawn(15f, P, Formation.Line, 0f, 3, 0, false),
                        MissionEvent.Spawn(18f, G, Formation.Pair, 0f, 1, 0, false),
                    },
                },
                // 3 - bomber stream ahead of the blizzard
                new SectionDefinition
                {
                    Id = "bomber_stream",
                    Objective = "Stop the bomber stream before the blizzard",
                    TimeoutTicks = Ticks.FromSeconds(65f),
                    ScrollSpeed = 7.0f,
                    Events = new[]
                    {
                        MissionEvent.Weather(0f, coverage: 0.45f, rampSeconds: 18f),
                        MissionEvent.Spawn(0f, B, Formation.Pair, 0f, 1, 0, false),
                        MissionEvent.Spawn(3f, I, Formation.Column, -9f, 3, 1, false, 18),
                        MissionEvent.Spawn(3f, I, Formation.Column, 9f, 3, 1, true, 18),
                        MissionEvent.Spawn(8f, "heavy_bomber", Formation.Single, 0f, 1, 0, false),
                        MissionEvent.Spawn(11f, V, Formation.Vee, 0f, 3, 0, false, 10),
                        MissionEvent.PowerUp(13f, 4f, PickupKind.Power),
                        MissionEvent.Spawn(15f, B, Formation.Line, 0f, 3, 0, false),
                        MissionEvent.Spawn(20f, V, Formation.Pair, -5f, 1, 1, false),
                        MissionEvent.Spawn(20f, V, Formation.Pair, 5f, 1, 1, true),
                        MissionEvent.Spawn(12f, "strafer", Formation.Pair, -6f, 1, 0, false),
                        MissionEvent.Spawn(20f, "dart", Formation.Vee, 0f, 3, 0, false, 12),
                    },
                },
                // 4 - whiteout: full cover ahead of the fortress
                new SectionDefinition
                {
                    Id = "whiteout",
                    Objective = "Whiteout ahead — heavy contact",
                    Completion = SectionCompletion.Timed,
                    MinTicks = Ticks.FromSeconds(14f),
                    ScrollSpeed = 8f,
                    Events = new[]
                    {
                        MissionEvent.Weather(0f, coverage: 1f, rampSeconds: 12f),
                        MissionEvent.BombCrate(2f, 0f),
                        MissionEvent.Objective(8f, "WARNING: GLACIER ice fortress approaching"),
                    },
                },
                // 5 - GLACIER
                new SectionDefinition
                {
                    Id = "glacier",
                    Objective = "Bring down the Glacier",
                    Completion = SectionCompletion.Boss,
                    Checkpoint = true,
                    TimeoutTicks = Ticks.FromSeconds(300f),
                    ScrollSpeed = 4f,
                },
                // 6 - outro
                new SectionDefinition
                {
                    Id = "outro",
                    Objective = "Glacier down — the fjords are open",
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
