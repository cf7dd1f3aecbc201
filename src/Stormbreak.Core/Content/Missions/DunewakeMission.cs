/*
 * Defines the Dunewake mission as data. Its static constructor builds the Sirocco boss layout from
 * BossLayout.Tempest, and Build returns a new MissionDefinition each call with Sirocco as boss.
 * The seven sections run in play order: a timed departure, then three sections with TimeoutTicks
 * of 60, 60 and 70 seconds, then a timed sandstorm. After that come the boss and checkpoint
 * section and a timed outro. Weather events set 0.4 cover in section 3 and full cover in section
 * 4. The outro sets 0, the only outro here that clears the cloud completely.
 */
using Stormbreak.Core.Sim;

namespace Stormbreak.Core.Content.Missions;

/// <summary>Dunewake: a dusty desert coast of ruined stone harbours. The weather
/// is a dust cycle: clear at the start, haze over the heavy bomber wing, and a
/// sandstorm ahead of the Sirocco raider fortress, clearing once it goes down.</summary>
public static class Dunewake
{
    /// <summary>
    /// Set only by the static constructor; Build passes it to MissionDefinition.Boss.
    /// </summary>
    public static readonly BossLayout Sirocco;

    /// <summary>
    /// As an explicit static constructor, it completes before any static member of Dunewake, Build
    /// included, is first used.
    /// </summary>
    static Dunewake()
    {
        // A copy of BossLayout.Tempest with four properties replaced. Sirocco has the widest body
        // sway of the derived layouts, 3.4, against a core sway of 2.2 and a HealthScale of 1.3.
        // Anything not listed, StationV included, comes from Tempest.
        Sirocco = BossLayout.Tempest with
        {
            Name = "Sirocco",
            HealthScale = 1.3f,
            SwayAmplitude = 3.4f,
            CoreSwayAmplitude = 2.2f,
        };
    }

    /// <summary>
    /// String keys for MissionEvent.Spawn. Dunewake declares all six because it spawns
    /// interceptors, veterans, both bomber kinds, patrol boats and gunboats. Rarer kinds such as
    /// "dart", "strafer" and "flak_bomber" stay as literals.
    /// </summary>
    const string I = "interceptor";
    const string V = "veteran";
    const string B = "bomber";
    const string H = "heavy_bomber";
    /// <summary>
    /// P appears once, for the four-boat column at x 0 in the harbour section, which uses 40 as its
    /// last argument. The gunboat column at 18 seconds in that section uses 45 instead.
    /// </summary>
    const string P = "patrol_boat";
    const string G = "gunboat";

    /// <summary>
    /// Medals are 30,000 / 65,000 / 105,000, with a 115-second boss-time medal. The harbour opens
    /// with gunboat pairs at -5 and 5, half a second apart at 0 and 0.5 seconds, instead of at the
    /// same moment.
    /// </summary>
    public static MissionDefinition Build()
    {
        // This mission scrolls faster than the other four in most sections: 7.5 in sections 0 and
        // 1, 6 in section 2, 8.5 in the sandstorm and 4.5 in the boss section, against 4
        // elsewhere. Section 3 lists the 10-second dart vee and the 16-second flak bomber after
        // the 22-second veteran vee. The sandstorm's bomb crate lands at x -3.
        return new MissionDefinition
        {
            Id = "dunewake",
            Name = "Dunewake",
            Biome = "desert",
            Briefing = "Desert coast · ruined harbours · sandstorm",
            Boss = Sirocco,
            Medals = new MedalThresholds(Bronze: 30_000, Silver: 65_000, Gold: 105_000),
            BossTimeMedalSeconds = 115f,
            Sections = new[]
            {
                // 0 - departure along the coast road
                new SectionDefinition
                {
                    // The departure runs 6 seconds with no events, so the first spawn is the
                    // sweep's five-interceptor line at time 0. No Weather event fires until
                    // section 3's 0.4 haze.
                    Id = "departure",
                    Objective = "Sweep the coast road",
                    Completion = SectionCompletion.Timed,
                    MinTicks = Ticks.FromSeconds(6f),
                    ScrollSpeed = 7.5f,
                },
                // 1 - fighter sweep over the open desert
                new SectionDefinition
                {
                    Id = "sweep",
                    Objective = "Clear the fighter sweep",
                    TimeoutTicks = Ticks.FromSeconds(60f),
                    ScrollSpeed = 7.5f,
                    Events = new[]
                    {
                        MissionEvent.Spawn(0f, I, Formation.Line, 0f, 5, 0, false),
                        MissionEvent.Spawn(4f, V, Formation.Column, -9f, 3, 1, false, 16),
                        MissionEvent.Spawn(4f, V, Formation.Column, 9f, 3, 1, true, 16),
                        MissionEvent.PowerUp(8f, 0f, PickupKind.Power),
                        MissionEvent.Spawn(10f, I, Formation.Vee, -4f, 3, 0, false, 8),
                        MissionEvent.Spawn(10f, I, Formation.Vee, 4f, 3, 0, false, 8),
                        MissionEvent.Spawn(16f, V, Formation.Vee, 0f, 5, 0, false, 8),
                        MissionEvent.Spawn(6f, "dart", Formation.Pair, 6f, 1, 0, false),
                        MissionEvent.Spawn(14f, "strafer", Formation.Single, -7f, 1, 0, false),
                    },
                },
                // 2 - harbour raid: ruined-jetty gunboats and patrol boats
                new SectionDefinition
                {
                    Id = "harbour",
                    Objective = "Raid the ruined harbour",
                    TimeoutTicks = Ticks.FromSeconds(60f),
                    ScrollSpeed = 6.0f,
                    Events = new[]
                    {
                        MissionEvent.Spawn(0f, G, Formation.Pair, -5f, 1, 0, false),
                        MissionEvent.Spawn(0.5f, G, Formation.Pair, 5f, 1, 0, false),
                        MissionEvent.Spawn(4f, P, Formation.Column, 0f, 4, 0, false, 40),
                        MissionEvent.Spawn(7f, I, Formation.Pair, -7f, 1, 1, false),
                        MissionEvent.Spawn(7f, I, Formation.Pair, 7f, 1, 1, true),
                        MissionEvent.ShieldCrate(9f, 5f),
                        MissionEvent.Spawn(11f, G, Formation.Line, 0f, 3, 0, false),
                        MissionEvent.Spawn(15f, B, Formation.Pair, 0f, 1, 0, false),
                        MissionEvent.Spawn(18f, G, Formation.Column, -8f, 3, 0, false, 45),
                    },
                },
                // 3 - heavy formation: heavy bombers flanked by the veteran escort
                new SectionDefinition
                {
                    Id = "heavy_wing",
                    Objective = "Intercept the heavy bomber wing",
                    TimeoutTicks = Ticks.FromSeconds(70f),
                    ScrollSpeed = 7f,
                    Events = new[]
                    {
                        MissionEvent.Weather(0f, coverage: 0.4f, rampSeconds: 15f),
                        MissionEvent.Spawn(0f, H, Formation.Single, -5f, 1, 0, false),
                        MissionEvent.Spawn(2f, H, Formation.Single, 5f, 1, 0, false),
                        MissionEvent.Spawn(5f, V, Formation.Pair, 0f, 1, 0, false),
                        MissionEvent.Spawn(9f, B, Formation.Line, 0f, 3, 0, false),
                        MissionEvent.PowerUp(11f, 0f, PickupKind.Power),
                        MissionEvent.Spawn(13f, I, Formation.Column, -9f, 4, 1, false, 16),
                        MissionEvent.Spawn(13f, I, Formation.Column, 9f, 4, 1, true, 16),
                        MissionEvent.Spawn(18f, H, Formation.Pair, 0f, 1, 0, false),
                        MissionEvent.Spawn(22f, V, Formation.Vee, 0f, 3, 0, false, 8),
                        MissionEvent.Spawn(10f, "dart", Formation.Vee, 0f, 3, 0, false, 12),
                        MissionEvent.Spawn(16f, "flak_bomber", Formation.Single, -4f, 1, 0, false),
                    },
                },
                // 4 - sandstorm ahead: the dust rolls in
                new SectionDefinition
                {
                    Id = "sandstorm",
                    Objective = "Sandstorm rising — something is riding it",
                    Completion = SectionCompletion.Timed,
                    MinTicks = Ticks.FromSeconds(14f),
                    ScrollSpeed = 8.5f,
                    Events = new[]
                    {
                        MissionEvent.Weather(0f, coverage: 1f, rampSeconds: 12f),
                        MissionEvent.BombCrate(2f, -3f),
                        MissionEvent.Objective(8f, "WARNING: SIROCCO raider fortress approaching"),
                    },
                },
                // 5 - SIROCCO
                new SectionDefinition
                {
                    Id = "sirocco",
                    Objective = "Bring down the Sirocco",
                    Completion = SectionCompletion.Boss,
                    Checkpoint = true,
                    TimeoutTicks = Ticks.FromSeconds(300f),
                    ScrollSpeed = 4.5f,
                },
                // 6 - outro: over the far dunes
                new SectionDefinition
                {
                    Id = "outro",
                    Objective = "Sirocco down — the coast is clear",
                    Completion = SectionCompletion.Timed,
                    MinTicks = Ticks.FromSeconds(5f),
                    ScrollSpeed = 9f,
                    Events = new[]
                    {
                        MissionEvent.Weather(0f, coverage: 0f, rampSeconds: 5f),
                    },
                },
            },
        };
    }
}
