/*
 * Defines the Cinderfall mission as data. The static constructor derives the Inferno layout from
 * BossLayout.Tempest, and Build returns a new MissionDefinition naming it as the boss, with seven
 * sections in play order. Sections 1 and 2 time out after 65 seconds and section 3 after 75.
 * Sections 0, 4 and 6 are Timed with MinTicks, and section 5 is the Boss section and the
 * checkpoint. Weather starts in section 0 at 0.25 cover, rises to 0.55 in section 3 and to full
 * cover in section 4, then drops back to 0.25 in the outro.
 */
using Stormbreak.Core.Sim;

namespace Stormbreak.Core.Content.Missions;

/// <summary>Cinderfall: volcanic islands at dusk with lava channels between them.
/// Ash cloud sits under the departure, the firestorm section thickens it, and the
/// eruption section brings full cover as the fortress comes out of the ash plume.</summary>
public static class Cinderfall
{
    /// <summary>
    /// Assigned once, in the static constructor. Build assigns this value to Boss on every call.
    /// </summary>
    public static readonly BossLayout Inferno;

    /// <summary>
    /// Runs before Cinderfall's first static member access, so Inferno is set by the time Build
    /// reads it.
    /// </summary>
    static Cinderfall()
    {
        // Inferno is the only derived layout in these missions that overrides StationV, setting it
        // to 9.5. Its HealthScale of 1.45 sits between Sirocco's 1.3 and Nightshade's 1.6. It is
        // also the only one whose core sway (2.4) exceeds its body sway (2.2); Nightshade, Sirocco
        // and Glacier have it the other way round. Unlisted properties keep Tempest's values.
        Inferno = BossLayout.Tempest with
        {
            Name = "Inferno",
            HealthScale = 1.45f,
            SwayAmplitude = 2.2f,
            CoreSwayAmplitude = 2.4f,
            StationV = 9.5f,
        };
    }

    /// <summary>
    /// Enemy-kind keys for Spawn. This file declares no P key, because the lava channels in section
    /// 2 hold only gunboats and no section here spawns patrol boats.
    /// </summary>
    const string I = "interceptor";
    const string V = "veteran";
    const string B = "bomber";
    /// <summary>
    /// H covers the heavy bombers in sections 2 and 3. Section 3 places two singles at -5 and 5,
    /// one second apart at 15 and 16 seconds, rather than a single mirrored pair.
    /// </summary>
    const string H = "heavy_bomber";
    const string G = "gunboat";

    /// <summary>
    /// Medals are 35,000 / 75,000 / 120,000, with a 120-second boss-time medal. In section 2 the
    /// gunboat columns at -8.5 and 8.5 both start at 4 seconds with 40 as their last argument. The
    /// fighter columns in sections 1 and 3 use 16.
    /// </summary>
    public static MissionDefinition Build()
    {
        // Sections 1 and 3 list events out of time order, so the first argument, not the position,
        // gives the firing time. For example, the 6-second dart vee comes after the 21-second
        // veteran pair. Section 4 ramps to full cover over 12 of its 14 seconds, with the bomb
        // crate at 2 seconds and the warning at 8. Section 5 then runs the boss fight with a
        // 300-second timeout.
        return new MissionDefinition
        {
            Id = "cinderfall",
            Name = "Cinderfall",
            Biome = "volcanic",
            Briefing = "Volcanic islands at dusk · lava channels · ashfall",
            Boss = Inferno,
            Medals = new MedalThresholds(Bronze: 35_000, Silver: 75_000, Gold: 120_000),
            BossTimeMedalSeconds = 120f,
            Sections = new[]
            {
                // 0 - ash cloud over the cinder road; the departure builds the cloud in
                new SectionDefinition
                {
                    // With the ramp starting at time 0, 0.25 cover is reached after 4 of the
                    // departure's 6 seconds. The ash is therefore in place before the first
                    // veteran vee appears at time 0 of section 1.
                    Id = "departure",
                    Objective = "Fly through the ash cloud",
                    Completion = SectionCompletion.Timed,
                    MinTicks = Ticks.FromSeconds(6f),
                    ScrollSpeed = 6.5f,
                    Events = new[]
                    {
                        MissionEvent.Weather(0f, coverage: 0.25f, rampSeconds: 4f),
                    },
                },
                // 1 - ember squadrons
                new SectionDefinition
                {
                    Id = "embers",
                    Objective = "Engage the ember squadrons",
                    TimeoutTicks = Ticks.FromSeconds(65f),
                    ScrollSpeed = 6.5f,
                    Events = new[]
                    {
                        MissionEvent.Spawn(0f, V, Formation.Vee, 0f, 3, 0, false, 10),
                        MissionEvent.Spawn(3f, I, Formation.Column, -9f, 4, 1, false, 16),
                        MissionEvent.Spawn(3f, I, Formation.Column, 9f, 4, 1, true, 16),
                        MissionEvent.Spawn(8f, B, Formation.Pair, 0f, 1, 0, false),
                        MissionEvent.PowerUp(10f, 0f, PickupKind.Power),
                        MissionEvent.Spawn(12f, V, Formation.Line, 0f, 4, 0, false),
                        MissionEvent.Spawn(17f, I, Formation.Vee, -4f, 3, 0, false, 8),
                        MissionEvent.Spawn(17f, I, Formation.Vee, 4f, 3, 0, false, 8),
                        MissionEvent.Spawn(21f, V, Formation.Pair, 0f, 1, 1, false),
                        MissionEvent.Spawn(6f, "dart", Formation.Vee, 0f, 3, 0, false, 12),
                        MissionEvent.Spawn(14f, "strafer", Formation.Pair, 6f, 1, 0, false),
                    },
                },
                // 2 - channels: lava gorges full of gunboats
                new SectionDefinition
                {
                    Id = "channels",
                    Objective = "Burn out the gunboat nests",
                    TimeoutTicks = Ticks.FromSeconds(65f),
                    ScrollSpeed = 5.5f,
                    Events = new[]
                    {
                        MissionEvent.Spawn(0f, G, Formation.Line, 0f, 3, 0, false),
                        MissionEvent.Spawn(4f, G, Formation.Column, -8.5f, 3, 0, false, 40),
                        MissionEvent.Spawn(4f, G, Formation.Column, 8.5f, 3, 0, false, 40),
                        MissionEvent.Spawn(7f, V, Formation.Pair, 0f, 1, 0, false),
                        MissionEvent.ShieldCrate(9f, -4f),
                        MissionEvent.Spawn(12f, H, Formation.Single, 0f, 1, 0, false),
                        MissionEvent.Spawn(15f, G, Formation.Pair, -4f, 1, 0, false),
                        MissionEvent.Spawn(15f, G, Formation.Pair, 4f, 1, 0, false),
                        MissionEvent.Spawn(19f, I, Formation.Vee, 0f, 5, 0, false, 8),
                    },
                },
                // 3 - firestorm: strong ash mid-mission, mixed waves
                new SectionDefinition
                {
                    Id = "firestorm",
                    Objective = "Hold the line in the firestorm",
                    TimeoutTicks = Ticks.FromSeconds(75f),
                    ScrollSpeed = 7f,
                    Events = new[]
                    {
                        MissionEvent.Weather(0f, coverage: 0.55f, rampSeconds: 15f),
                        MissionEvent.Spawn(0f, H, Formation.Pair, 0f, 1, 0, false),
                        MissionEvent.Spawn(4f, V, Formation.Column, -9f, 3, 1, false, 16),
                        MissionEvent.Spawn(4f, V, Formation.Column, 9f, 3, 1, true, 16),
                        MissionEvent.PowerUp(8f, 3f, PickupKind.Power),
                        MissionEvent.Spawn(10f, B, Formation.Line, 0f, 4, 0, false),
                        MissionEvent.Spawn(15f, H, Formation.Single, -5f, 1, 0, false),
                        MissionEvent.Spawn(16f, H, Formation.Single, 5f, 1, 0, false),
                        MissionEvent.Spawn(20f, V, Formation.Vee, 0f, 5, 0, false, 8),
                        MissionEvent.Spawn(10f, "flak_bomber", Formation.Single, 4f, 1, 0, false),
                        MissionEvent.Spawn(18f, "strafer", Formation.Pair, -6f, 1, 0, false),
                        MissionEvent.Spawn(22f, "dart", Formation.Pair, 0f, 1, 0, false),
                    },
                },
                // 4 - eruption: the cloud is thickest as the fortress comes out of it
                new SectionDefinition
                {
                    Id = "eruption",
                    Objective = "The volcano is erupting — massive contact in the plume",
                    Completion = SectionCompletion.Timed,
                    MinTicks = Ticks.FromSeconds(14f),
                    ScrollSpeed = 8f,
                    Events = new[]
                    {
                        MissionEvent.Weather(0f, coverage: 1f, rampSeconds: 12f),
                        MissionEvent.BombCrate(2f, 0f),
                        MissionEvent.Objective(8f, "WARNING: INFERNO armoured fortress approaching"),
                    },
                },
                // 5 - INFERNO
                new SectionDefinition
                {
                    Id = "inferno",
                    Objective = "Bring down the Inferno",
                    Completion = SectionCompletion.Boss,
                    Checkpoint = true,
                    TimeoutTicks = Ticks.FromSeconds(300f),
                    ScrollSpeed = 4f,
                },
                // 6 - outro: out the back of the plume as the ash clears
                new SectionDefinition
                {
                    Id = "outro",
                    Objective = "Inferno down — out of the ash",
                    Completion = SectionCompletion.Timed,
                    MinTicks = Ticks.FromSeconds(5f),
                    ScrollSpeed = 9f,
                    Events = new[]
                    {
                        MissionEvent.Weather(0f, coverage: 0.25f, rampSeconds: 5f),
                    },
                },
            },
        };
    }
}
