/*
 * Holds immutable visual and audio presets for the sea, sky, lighting, clouds, precipitation, hull
 * tints and music, with one shared static instance per biome. The property defaults make up the
 * tropical look. Every other preset is an object initializer that overrides only what differs, so
 * any property a preset omits silently takes the tropical value. For maps an id string to one of
 * these instances. Lit then derives a lighting variant with a `with` copy, leaving the static
 * presets untouched. Most looks come in calm and storm pairs: Lit rewrites only the calm side, and
 * overcast reads the storm side as its mix targets.
 */
namespace Stormbreak.Game.Presentation;

using Godot;

/// <summary>
/// Visual presets for the sea, sky, and lighting. All values are tuned:
/// change something here, not scattered through the environment code.
/// </summary>
public sealed record Biome
{
    /// <summary>Stable id, as a mission names its biome.</summary>
    public required string Id { get; init; }

    /// <summary>Island model set: its folder under res://Art/Models/Islands.</summary>
    public string IslandSet { get; init; } = "tropical";

    /// <summary>Island footprint radius range: peaks for islands, mounds for icebergs, dunes for sand.</summary>
    public float IslandMin { get; init; } = 2.4f;

    /// <summary>
    /// Upper bound of the range that IslandMin starts. Desert is the only preset that moves the
    /// pair, to 3.0 and 5.8; all others keep 2.4 to 5.2.
    /// </summary>
    public float IslandMax { get; init; } = 5.2f;

    /// <summary>
    /// Dawn, dusk and overcast each mix Sun toward a fixed tone, but no lighting state touches
    /// StormSun.
    /// </summary>
    public Color Sun { get; init; } = new(1.0f, 0.94f, 0.82f, 1f);

    public Color StormSun { get; init; } = new(0.72f, 0.78f, 0.9f, 1f);

    /// <summary>
    /// Lit scales this by 0.9 at dawn, 0.8 at dusk and 0.62 when overcast, and leaves
    /// StormSunEnergy as set. For Tropical, dusk gives 1.45 * 0.8 = 1.16.
    /// </summary>
    public float SunEnergy { get; init; } = 1.45f;

    public float StormSunEnergy { get; init; } = 0.45f;

    /// <summary>
    /// Dawn, dusk and overcast replace SunPitch with fixed values (-20, -17, -65) whatever the
    /// biome. SunYaw is only offset, so per-biome yaw differences survive a lighting change.
    /// </summary>
    public float SunPitch { get; init; } = -52f;

    public float SunYaw { get; init; } = 32f;

    /// <summary>
    /// Overcast multiplies Ambient by 1.05, so it rises slightly (Tropical 0.75 becomes 0.7875),
    /// while dawn and dusk lower it.
    /// </summary>
    public float Ambient { get; init; } = 0.75f;

    public float StormAmbient { get; init; } = 0.55f;

    public Color SkyTop { get; init; } = new(0.25f, 0.5f, 0.85f, 1f);

    public Color StormSkyTop { get; init; } = new(0.16f, 0.18f, 0.22f, 1f);

    public Color SkyHorizon { get; init; } = new(0.7f, 0.82f, 0.92f, 1f);

    public Color StormSkyHorizon { get; init; } = new(0.3f, 0.32f, 0.36f, 1f);

    public Color Fog { get; init; } = new(0.75f, 0.85f, 0.95f, 1f);

    public Color StormFog { get; init; } = new(0.25f, 0.28f, 0.33f, 1f);

    /// <summary>
    /// Overcast is the only lighting state that changes fog density: 0.0008 * 1.5 = 0.0012 for
    /// Tropical. In every preset the storm density is at least three times the calm one.
    /// </summary>
    public float FogDensity { get; init; } = 0.0008f;

    public float StormFogDensity { get; init; } = 0.0065f;

    /// <summary>Sky glow multiplier.</summary>
    public float Glow { get; init; } = 0.35f;

    /// <summary>
    /// Only dusk shifts Deep and Mid, and overcast shifts Deep and Shallow toward their storm
    /// counterparts; dawn leaves the water colors alone. There is no storm property for Mid.
    /// </summary>
    public Color Deep { get; init; } = new(0.01f, 0.16f, 0.34f, 1f);

    public Color Mid { get; init; } = new(0f, 0.36f, 0.55f, 1f);

    public Color Shallow { get; init; } = new(0.1f, 0.7f, 0.68f, 1f);

    public Color StormDeep { get; init; } = new(0.02f, 0.07f, 0.1f, 1f);

    public Color StormShallow { get; init; } = new(0.1f, 0.3f, 0.33f, 1f);

    public Color SkyTint { get; init; } = new(0.55f, 0.75f, 0.95f, 1f);

    public Color StormSkyTint { get; init; } = new(0.25f, 0.28f, 0.33f, 1f);

    /// <summary>Cloud puff albedo and how many puffs per billboard.</summary>
    public Color CloudLit { get; init; } = new(1f, 1f, 1f, 1f);

    /// <summary>
    /// Lit never reads StormCloudLit; StormCloudShade is read only as overcast's CloudShade mix
    /// target.
    /// </summary>
    public Color StormCloudLit { get; init; } = new(0.5f, 0.53f, 0.58f, 1f);

    public Color CloudShade { get; init; } = new(0.7f, 0.76f, 0.84f, 1f);

    public Color StormCloudShade { get; init; } = new(0.22f, 0.24f, 0.28f, 1f);

    /// <summary>
    /// Overcast adds 0.2 with no clamp: Tropical goes from 0.22 to 0.42, Night from 0.3 to 0.5.
    /// </summary>
    public float CloudDensity { get; init; } = 0.22f;

    /// <summary>More puffs under a storm so it reads as overcast.</summary>
    public float StormCloudDensity { get; init; } = 0.8f;

    /// <summary>Ambient precipitation: rain, snow, sand, or none (clear skies in space).</summary>
    public Precip Precip { get; init; }

    /// <summary>Precipitation amount on a calm day.</summary>
    public float CalmPrecip { get; init; }

    /// <summary>Whether this biome has lightning.</summary>
    public bool Lightning { get; init; } = true;

    /// <summary>Lightning flash color (warm for volcanic ash, pale elsewhere).</summary>
    public Color FlashColor { get; init; } = new(0.85f, 0.9f, 1f, 1f);

    /// <summary>Per-biome hull tint; null keeps the model's own paint.</summary>
    public Color? Interceptor { get; init; }

    /// <summary>
    /// Unlike the other hull tints, Veteran and HeavyBomber default to a color rather than null.
    /// Presets that omit them still carry that tint: all but Volcanic for Veteran, and every preset
    /// for HeavyBomber.
    /// </summary>
    public Color? Veteran { get; init; } = new(0.12f, 0.12f, 0.14f, 1f);

    public Color? Bomber { get; init; }

    public Color? HeavyBomber { get; init; } = new(0.3f, 0.2f, 0.12f, 1f);

    public Color? Boat { get; init; }

    public Color? BossHull { get; init; }

    public Color? BossPlate { get; init; }

    /// <summary>Music keys: biome theme, the biome's boss, and an optional one-shot boss intro.</summary>
    public string Music { get; init; } = "reefbreak_orch";

    public string BossMusic { get; init; } = "reefbreak_boss";

    /// <summary>
    /// Only Tropical keeps this default key. Every other preset sets BossIntro to null, which here
    /// stands for no intro.
    /// </summary>
    public string BossIntro { get; init; } = "reefbreak_boss_intro";

    /// <summary>Chart label.</summary>
    public string Label { get; init; } = "";

    /// <summary>
    /// Sets only Id and Label, so the tropical look is exactly the property defaults above. Precip
    /// stays at its enum default and CalmPrecip at 0.
    /// </summary>
    public static readonly Biome Tropical = new() { Id = "tropical", Label = "Tropical reef" };

    /// <summary>
    /// Arctic trades lightning for snow with a calm amount of 0.25. Its storm sky and fog are
    /// lighter than the defaults, and it leaves Veteran and HeavyBomber at their default tints.
    /// </summary>
    public static readonly Biome Arctic = new()
    {
        Id = "arctic",
        IslandSet = "arctic",
        Label = "Arctic fjords",
        Sun = new(0.92f, 0.96f, 1.0f, 1f),
        StormSun = new(0.75f, 0.8f, 0.9f, 1f),
        SunEnergy = 1.25f,
        StormSunEnergy = 0.55f,
        SunPitch = -38f,
        SunYaw = 20f,
        Ambient = 0.9f,
        StormAmbient = 0.75f,
        SkyTop = new(0.45f, 0.58f, 0.75f, 1f),
        SkyHorizon = new(0.82f, 0.88f, 0.94f, 1f),
        StormSkyTop = new(0.55f, 0.6f, 0.66f, 1f),
        StormSkyHorizon = new(0.78f, 0.82f, 0.86f, 1f),
        Fog = new(0.82f, 0.88f, 0.94f, 1f),
        StormFog = new(0.62f, 0.67f, 0.74f, 1f),
        FogDensity = 0.0009f,
        StormFogDensity = 0.0028f,
        Deep = new(0.02f, 0.09f, 0.15f, 1f),
        Mid = new(0.04f, 0.2f, 0.28f, 1f),
        Shallow = new(0.3f, 0.55f, 0.6f, 1f),
        StormDeep = new(0.04f, 0.08f, 0.12f, 1f),
        StormShallow = new(0.25f, 0.38f, 0.44f, 1f),
        SkyTint = new(0.7f, 0.8f, 0.9f, 1f),
        StormSkyTint = new(0.75f, 0.8f, 0.85f, 1f),
        CloudLit = new(1f, 1f, 1f, 1f),
        CloudShade = new(0.75f, 0.8f, 0.88f, 1f),
        StormCloudLit = new(0.82f, 0.85f, 0.9f, 1f),
        StormCloudShade = new(0.45f, 0.5f, 0.57f, 1f),
        CloudDensity = 0.22f,
        StormCloudDensity = 0.55f,
        Precip = Precip.Snow,
        CalmPrecip = 0.25f,
        Lightning = false,
        Interceptor = new(0.78f, 0.8f, 0.82f, 1f),
        Bomber = new(0.42f, 0.46f, 0.5f, 1f),
        Boat = new(0.75f, 0.78f, 0.8f, 1f),
        BossHull = new(0.62f, 0.66f, 0.7f, 1f),
        BossPlate = new(0.85f, 0.87f, 0.9f, 1f),
        Music = "frostline_orch",
        BossMusic = "frostline_boss_orch",
        BossIntro = null,
    };

    /// <summary>
    /// Desert sets Sand precipitation but no CalmPrecip, so its calm amount stays 0.
    /// </summary>
    public static readonly Biome Desert = new()
    {
        Id = "desert",
        IslandSet = "desert",
        Label = "Desert coast",
        IslandMin = 3.0f,
        IslandMax = 5.8f,
        Sun = new(1.0f, 0.9f, 0.72f, 1f),
        StormSun = new(0.95f, 0.72f, 0.48f, 1f),
        SunEnergy = 1.7f,
        StormSunEnergy = 0.8f,
        SunPitch = -58f,
        SunYaw = 40f,
        Ambient = 0.8f,
        StormAmbient = 0.65f,
        SkyTop = new(0.32f, 0.55f, 0.85f, 1f),
        SkyHorizon = new(0.92f, 0.86f, 0.72f, 1f),
        StormSkyTop = new(0.62f, 0.48f, 0.32f, 1f),
        StormSkyHorizon = new(0.85f, 0.66f, 0.42f, 1f),
        Fog = new(0.95f, 0.86f, 0.7f, 1f),
        StormFog = new(0.82f, 0.62f, 0.38f, 1f),
        FogDensity = 0.0007f,
        StormFogDensity = 0.005f,
        Deep = new(0f, 0.2f, 0.36f, 1f),
        Mid = new(0f, 0.45f, 0.55f, 1f),
        Shallow = new(0.25f, 0.8f, 0.72f, 1f),
        StormDeep = new(0.12f, 0.16f, 0.15f, 1f),
        StormShallow = new(0.45f, 0.45f, 0.32f, 1f),
        SkyTint = new(0.7f, 0.82f, 0.9f, 1f),
        StormSkyTint = new(0.75f, 0.6f, 0.4f, 1f),
        CloudLit = new(1f, 0.98f, 0.94f, 1f),
        CloudShade = new(0.85f, 0.8f, 0.72f, 1f),
        StormCloudLit = new(0.85f, 0.68f, 0.45f, 1f),
        StormCloudShade = new(0.55f, 0.4f, 0.26f, 1f),
        CloudDensity = 0.12f,
        StormCloudDensity = 0.75f,
        Precip = Precip.Sand,
        Lightning = false,
        Interceptor = new(0.72f, 0.58f, 0.36f, 1f),
        Bomber = new(0.55f, 0.42f, 0.25f, 1f),
        Boat = new(0.66f, 0.55f, 0.4f, 1f),
        BossHull = new(0.55f, 0.43f, 0.28f, 1f),
        BossPlate = new(0.7f, 0.58f, 0.4f, 1f),
        Music = "dunewake_orch",
        BossMusic = "dunewake_boss_orch",
        BossIntro = null,
    };

    /// <summary>
    /// Volcanic keeps lightning and gives it a warm FlashColor. It is also the only preset that
    /// overrides Veteran.
    /// </summary>
    public static readonly Biome Volcanic = new()
    {
        Id = "volcanic",
        IslandSet = "volcanic",
        Label = "Volcanic islands",
        Sun = new(1.0f, 0.7f, 0.48f, 1f),
        StormSun = new(0.9f, 0.35f, 0.18f, 1f),
        SunEnergy = 1.4f,
        StormSunEnergy = 0.6f,
        SunPitch = -24f,
        SunYaw = -40f,
        Ambient = 0.8f,
        StormAmbient = 0.55f,
        SkyTop = new(0.25f, 0.18f, 0.3f, 1f),
        SkyHorizon = new(0.95f, 0.5f, 0.28f, 1f),
        StormSkyTop = new(0.18f, 0.08f, 0.06f, 1f),
        StormSkyHorizon = new(0.55f, 0.18f, 0.08f, 1f),
        Fog = new(0.3f, 0.2f, 0.2f, 1f),
        StormFog = new(0.25f, 0.12f, 0.1f, 1f),
        FogDensity = 0.0008f,
        StormFogDensity = 0.004f,
        Deep = new(0.02f, 0.06f, 0.11f, 1f),
        Mid = new(0.05f, 0.14f, 0.19f, 1f),
        Shallow = new(0.12f, 0.3f, 0.3f, 1f),
        StormDeep = new(0.06f, 0.03f, 0.03f, 1f),
        StormShallow = new(0.22f, 0.1f, 0.06f, 1f),
        SkyTint = new(0.45f, 0.32f, 0.3f, 1f),
        StormSkyTint = new(0.45f, 0.18f, 0.1f, 1f),
        CloudLit = new(0.75f, 0.6f, 0.55f, 1f),
        CloudShade = new(0.25f, 0.22f, 0.25f, 1f),
        StormCloudLit = new(0.55f, 0.25f, 0.15f, 1f),
        StormCloudShade = new(0.12f, 0.08f, 0.08f, 1f),
        CloudDensity = 0.2f,
        StormCloudDensity = 0.7f,
        Precip = Precip.Ash,
        CalmPrecip = 0.35f,
        Lightning = true,
        FlashColor = new(1f, 0.55f, 0.3f, 1f),
        Interceptor = new(0.1f, 0.1f, 0.11f, 1f),
        Veteran = new(0.45f, 0.06f, 0.04f, 1f),
        Bomber = new(0.18f, 0.16f, 0.15f, 1f),
        Boat = new(0.2f, 0.18f, 0.17f, 1f),
        BossHull = new(0.08f, 0.07f, 0.07f, 1f),
        BossPlate = new(0.35f, 0.08f, 0.05f, 1f),
        Music = "cinderfall_orch",
        BossMusic = "cinderfall_boss_orch",
        BossIntro = null,
    };

    /// <summary>
    /// Night reuses the tropical island set. It is the only preset that raises Glow, to 0.6, and it
    /// has the densest calm fog at 0.0020.
    /// </summary>
    public static readonly Biome Night = new()
    {
        Id = "night",
        IslandSet = "tropical",
        Label = "Night raid",
        Sun = new(0.55f, 0.66f, 1.0f, 1f),
        StormSun = new(0.4f, 0.45f, 0.65f, 1f),
        SunEnergy = 0.55f,
        StormSunEnergy = 0.25f,
        SunPitch = -60f,
        SunYaw = -20f,
        Ambient = 0.35f,
        StormAmbient = 0.25f,
        SkyTop = new(0.02f, 0.04f, 0.1f, 1f),
        SkyHorizon = new(0.08f, 0.12f, 0.25f, 1f),
        StormSkyTop = new(0.02f, 0.02f, 0.04f, 1f),
        StormSkyHorizon = new(0.06f, 0.07f, 0.1f, 1f),
        Fog = new(0.08f, 0.12f, 0.22f, 1f),
        StormFog = new(0.05f, 0.06f, 0.09f, 1f),
        FogDensity = 0.0020f,
        StormFogDensity = 0.008f,
        Glow = 0.6f,
        Deep = new(0f, 0.02f, 0.07f, 1f),
        Mid = new(0f, 0.06f, 0.14f, 1f),
        Shallow = new(0f, 0.42f, 0.5f, 1f),
        StormDeep = new(0f, 0.02f, 0.04f, 1f),
        StormShallow = new(0.02f, 0.2f, 0.25f, 1f),
        SkyTint = new(0.25f, 0.35f, 0.6f, 1f),
        StormSkyTint = new(0.12f, 0.14f, 0.2f, 1f),
        CloudLit = new(0.45f, 0.52f, 0.7f, 1f),
        CloudShade = new(0.12f, 0.15f, 0.24f, 1f),
        StormCloudLit = new(0.25f, 0.27f, 0.34f, 1f),
        StormCloudShade = new(0.06f, 0.07f, 0.1f, 1f),
        CloudDensity = 0.3f,
        StormCloudDensity = 0.8f,
        Precip = Precip.Rain,
        Lightning = true,
        Interceptor = new(0.1f, 0.12f, 0.16f, 1f),
        Bomber = new(0.12f, 0.14f, 0.12f, 1f),
        Boat = new(0.15f, 0.16f, 0.18f, 1f),
        BossHull = new(0.06f, 0.07f, 0.1f, 1f),
        BossPlate = new(0.18f, 0.2f, 0.28f, 1f),
        Music = "blackwater_orch",
        BossMusic = "blackwater_boss_orch",
        BossIntro = null,
    };

    /// <summary>In space: no lightning, its own music, and lighting variants leave it unchanged.</summary>
    public static readonly Biome Space = new()
    {
        Id = "space",
        Label = "Deep space",
        Lightning = false,
        Music = "starfall_orch",
        BossMusic = "starfall_boss_orch",
        BossIntro = null,
    };

    /// <summary>
    /// Ids match exactly and case-sensitively. Any unlisted id, null included, falls to Tropical,
    /// so a misspelled id yields the tropical look without an error. The shared static instances
    /// are returned, not copies; every property is init-only, so callers cannot alter them in
    /// place.
    /// </summary>
    public static Biome For(string id) => id switch
    {
        "arctic" => Arctic,
        "desert" => Desert,
        "volcanic" => Volcanic,
        "night" => Night,
        "space" => Space,
        _ => Tropical,
    };

    /// <summary>
    /// The same biome under a lighting state. "dawn" warms the light; "dusk" goes rose to blue;
    /// "overcast" desaturates and heavies the haze. Space is a vacuum: every state reads as itself.
    /// </summary>
    public Biome Lit(string lighting)
    {
        // The check is by Id, not by reference, so any Biome whose Id is "space" comes back
        // unchanged under every lighting value.
        if (Id == "space")
        {
            // Returns the same instance, not a copy.
            return this;
        }
        // Thin wrapper over Godot's Color.Lerp: t = 0 keeps c, t = 1 gives b, and values in
        // between interpolate each channel linearly. For dawn on Tropical's Sun, green is 0.94 +
        // (0.72 - 0.94) * 0.6 = 0.808 and blue is 0.82 + (0.5 - 0.82) * 0.6 = 0.628. Alpha stays 1
        // because both inputs have alpha 1.
        static Color Mix(Color c, Color b, float t) => c.Lerp(b, t);
        // Each case builds a new record with `with` from the current instance's values, so calling
        // Lit on an already-lit biome compounds the change: dawn twice scales SunEnergy by 0.81
        // and shifts SunYaw by -140. Yaw is never wrapped, so Tropical dusk gives 32 + 110 = 142.
        // An unknown lighting string, null included, returns this. No case writes a Storm
        // property, so storm visuals match the unlit biome.
        return lighting switch
        {
            "dawn" => this with
            {
                Sun = Mix(Sun, new(1f, 0.72f, 0.5f, 1f), 0.6f),
                SunEnergy = SunEnergy * 0.9f,
                SunPitch = -20f,
                SunYaw = SunYaw - 70f,
                Ambient = Ambient * 0.9f,
                SkyTop = Mix(SkyTop, new(0.35f, 0.42f, 0.7f, 1f), 0.4f),
                SkyHorizon = Mix(SkyHorizon, new(1f, 0.72f, 0.55f, 1f), 0.55f),
                Fog = Mix(Fog, new(1f, 0.8f, 0.65f, 1f), 0.45f),
                SkyTint = Mix(SkyTint, new(0.95f, 0.75f, 0.65f, 1f), 0.4f),
                CloudLit = Mix(CloudLit, new(1f, 0.82f, 0.7f, 1f), 0.55f),
                CloudShade = Mix(CloudShade, new(0.62f, 0.55f, 0.65f, 1f), 0.4f),
            },
            "dusk" => this with
            {
                Sun = Mix(Sun, new(1f, 0.52f, 0.32f, 1f), 0.7f),
                SunEnergy = SunEnergy * 0.8f,
                SunPitch = -17f,
                SunYaw = SunYaw + 110f,
                Ambient = Ambient * 0.72f,
                SkyTop = Mix(SkyTop, new(0.2f, 0.16f, 0.36f, 1f), 0.55f),
                SkyHorizon = Mix(SkyHorizon, new(0.95f, 0.45f, 0.35f, 1f), 0.6f),
                Fog = Mix(Fog, new(0.65f, 0.42f, 0.42f, 1f), 0.5f),
                Deep = Mix(Deep, new(0.03f, 0.06f, 0.16f, 1f), 0.4f),
                Mid = Mix(Mid, new(0.08f, 0.16f, 0.3f, 1f), 0.35f),
                SkyTint = Mix(SkyTint, new(0.85f, 0.5f, 0.5f, 1f), 0.45f),
                CloudLit = Mix(CloudLit, new(1f, 0.62f, 0.5f, 1f), 0.6f),
                CloudShade = Mix(CloudShade, new(0.38f, 0.3f, 0.45f, 1f), 0.5f),
            },
            "overcast" => this with
            {
                Sun = Mix(Sun, new(0.85f, 0.88f, 0.92f, 1f), 0.6f),
                SunEnergy = SunEnergy * 0.62f,
                SunPitch = -65f,
                Ambient = Ambient * 1.05f,
                SkyTop = Mix(SkyTop, StormSkyTop, 0.45f),
                SkyHorizon = Mix(SkyHorizon, StormSkyHorizon, 0.4f),
                Fog = Mix(Fog, StormFog, 0.3f),
                FogDensity = FogDensity * 1.5f,
                Deep = Mix(Deep, StormDeep, 0.35f),
                Shallow = Mix(Shallow, StormShallow, 0.3f),
                SkyTint = Mix(SkyTint, StormSkyTint, 0.4f),
                CloudShade = Mix(CloudShade, StormCloudShade, 0.3f),
                CloudDensity = CloudDensity + 0.2f,
            },
            _ => this,
        };
    }
}
