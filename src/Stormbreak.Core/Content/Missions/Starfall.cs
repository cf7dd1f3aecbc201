/*
 * Builds the Starfall campaign mission as data. Each call to Build returns a MissionDefinition
 * with the Space theme, medal score thresholds, a boss-time medal target and six sections.
 * Sections carry MissionEvent lists: the spawn events name enemies by string key and give each a
 * Formation and an offset, and the pickup events are mixed in between the waves. The deep_field
 * section raises the storm with a Weather event and posts the dreadnought warning as an Objective
 * event before the Boss-completed dreadskull section begins. Boss is set from the static
 * Dreadskull layout, which places each boss part and gives it a hit shape.
 */
using Stormbreak.Core.Math;
using Stormbreak.Core.Sim;

namespace Stormbreak.Core.Content.Missions;

/// <summary>
/// Starfall — a vertical orbital fight against the Dreadskull, authored through
/// <see cref="MissionEvent"/> content; the storm arrives as a mid-mission Weather event.
/// </summary>
public static class Starfall
{
    /// <summary>
    /// Aliases for the two enemy keys used most in the spawn lists. The dart, strafer and
    /// flak_bomber keys are written inline, so renaming an enemy key means editing those literals
    /// as well as these constants.
    /// </summary>
    private const string I = "interceptor", B = "bomber";

    /// <summary>
    /// Each call builds a new definition with new section and event arrays, and Boss is taken from
    /// the Dreadskull field instead of being built here. Events are not listed in order of their
    /// first argument: raiders ends with spawns at 7f and 16f after ones at 19f, and corsairs ends
    /// with 12f and 18f after 22f.
    /// </summary>
    public static MissionDefinition Build() => new()
    {
        Id = "starfall",
        Name = "Starfall",
        Theme = MissionTheme.Space,
        Biome = "space",
        Briefing = "Into orbit · raider screen · final assault",
        Boss = Dreadskull,
        ContentVersion = 1,
        Medals = new MedalThresholds(25_000L, 55_000L, 85_000L),
        BossTimeMedalSeconds = 100f,
        Sections = new SectionDefinition[]
        {
            new()
            {
                // Launch has no events and uses the Timed rule, with MinTicks set from 5 seconds
                // through Ticks.FromSeconds. Raiders and corsairs set only TimeoutTicks.
                // Deep_field and outro use Timed with MinTicks again. Only dreadskull sets
                // Checkpoint, and it pairs Boss completion with a 300-second timeout. Outro's
                // Weather event passes 0f where deep_field's passes 1f.
                Id = "launch", Objective = "Break orbit and pursue the raiders",
                Completion = SectionCompletion.Timed, MinTicks = Ticks.FromSeconds(5f), ScrollSpeed = 9f,
            },
            new()
            {
                Id = "raiders", Objective = "Destroy the raider screen",
                TimeoutTicks = Ticks.FromSeconds(45f), ScrollSpeed = 9f,
                Events = new[]
                {
                    MissionEvent.Spawn(0f, I, Formation.Vee, 0f, 5, 0, false, 10),
                    MissionEvent.Spawn(4f, I, Formation.Column, -8.5f, 4, 1, false, 18),
                    MissionEvent.Spawn(4f, I, Formation.Column, 8.5f, 4, 1, true, 18),
                    MissionEvent.Spawn(9f, I, Formation.Line, 0f, 5, 0, false, 20),
                    MissionEvent.PowerUp(11f, 0f, Stormbreak.Core.Sim.PickupKind.Power),
                    MissionEvent.Spawn(14f, I, Formation.Pair, -5f, 1, 0, false, 20),
                    MissionEvent.Spawn(15f, I, Formation.Pair, 5f, 1, 0, true, 20),
                    MissionEvent.Spawn(19f, I, Formation.Vee, -3f, 3, 0, false, 8),
                    MissionEvent.Spawn(19f, I, Formation.Vee, 3f, 3, 0, false, 8),
                    MissionEvent.Spawn(7f, "dart", Formation.Vee, 0f, 3, 0, false, 12),
                    MissionEvent.Spawn(16f, "strafer", Formation.Pair, -6f, 1, 0, false, 20),
                },
            },
            new()
            {
                Id = "corsairs", Objective = "Intercept the corsair gunships",
                TimeoutTicks = Ticks.FromSeconds(55f), ScrollSpeed = 8f,
                Events = new[]
                {
                    MissionEvent.Spawn(0f, B, Formation.Single, -5f, 1, 0, false, 20),
                    MissionEvent.Spawn(1.5f, B, Formation.Single, 5f, 1, 0, false, 20),
                    MissionEvent.Spawn(5f, I, Formation.Column, -9f, 3, 1, false, 20),
                    MissionEvent.Spawn(5f, I, Formation.Column, 9f, 3, 1, true, 20),
                    MissionEvent.Spawn(9f, B, Formation.Column, 0f, 2, 0, false, 80),
                    MissionEvent.ShieldCrate(12f, -4f),
                    MissionEvent.Spawn(15f, B, Formation.Single, -6f, 1, 0, false, 20),
                    MissionEvent.Spawn(15f, B, Formation.Single, 6f, 1, 0, false, 20),
                    MissionEvent.Spawn(17f, I, Formation.Line, 0f, 4, 0, false, 20),
                    MissionEvent.Spawn(22f, I, Formation.Vee, 0f, 5, 0, false, 8),
                    MissionEvent.Spawn(12f, "flak_bomber", Formation.Single, 0f, 1, 0, false, 20),
                    MissionEvent.Spawn(18f, "dart", Formation.Pair, 6f, 1, 0, false, 20),
                },
            },
            new()
            {
                Id = "deep_field", Objective = "Massive contact behind the moon",
                Completion = SectionCompletion.Timed, MinTicks = Ticks.FromSeconds(12f), ScrollSpeed = 11f,
                Events = new[]
                {
                    MissionEvent.Weather(0f, 1f, 10f),
                    MissionEvent.BombCrate(2f, 3f),
                    MissionEvent.Objective(7f, "WARNING: DREADSKULL dreadnought closing"),
                },
            },
            new()
            {
                Id = "dreadskull", Objective = "Destroy the Dreadskull",
                Completion = SectionCompletion.Boss, Checkpoint = true,
                TimeoutTicks = Ticks.FromSeconds(300f), ScrollSpeed = 5f,
            },
            new()
            {
                Id = "outro", Objective = "Dreadskull destroyed — the lane is open",
                Completion = SectionCompletion.Timed, MinTicks = Ticks.FromSeconds(5f), ScrollSpeed = 12f,
                Events = new[] { MissionEvent.Weather(0f, 0f, 4f) },
            },
        },
    };

    /// <summary>
    /// Gives five placements, one for each BossPartKind, and each is an offset plus a HitShape.
    /// Hull is a horizontal capsule, Wing and Engine are capsules along Vec2.Up, and Turret and
    /// Core are circles. Editing these values changes the boss in every definition that Build
    /// returns.
    /// </summary>
    public static readonly BossLayout Dreadskull = new()
    {
        Name = "Dreadskull",
        StationV = 9f, EntryV = 24f, SwayAmplitude = 2.2f, CoreSwayAmplitude = 1.4f, HealthScale = 1.7f,
        Hull = new PartPlacement(new Vec2(0f, 2f), HitShape.HorizontalCapsule(2f, 1f)),
        Wing = new PartPlacement(new Vec2(8f, 0f), HitShape.Capsule(0.8f, 3.4f, Vec2.Up)),
        Turret = new PartPlacement(new Vec2(3.83f, -1.36f), HitShape.Circle(0.9f)),
        Engine = new PartPlacement(new Vec2(4f, 2.1f), HitShape.Capsule(1.1f, 1.5f, Vec2.Up)),
        Core = new PartPlacement(new Vec2(0f, -2.7f), HitShape.Circle(1.5f)),
    };
}
