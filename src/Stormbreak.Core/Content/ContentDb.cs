/*
 * Defines every piece of game content as static readonly fields, which C# initialises top to
 * bottom before any of them is first read. Enemy variants are copied from a base with `with`, boss
 * attacks come from small factory helpers, and the six fortress missions come from their own Build
 * calls. Enemies and Weapons feed ordinal dictionaries behind the Find and Get lookups, while
 * Fortresses feeds BuildCampaignOrder to form the 24-mission AllMissions list. An initialiser only
 * sees the fields above it, so declaration order matters: a variant follows its base, Enemies
 * precedes EnemyById, and Fortresses precedes AllMissions.
 */
using System;
using System.Collections.Generic;
using Stormbreak.Core.Content.Missions;
using Stormbreak.Core.Math;
using Stormbreak.Core.Sim;

namespace Stormbreak.Core.Content;

/// <summary>
/// The whole game's content in code: the player's aircraft and weapon, the enemies, the bosses,
/// and the missions of the campaign.
/// </summary>
public static class ContentDb
{
    /// <summary>
    /// Only Id and Name are set; every other tuning value keeps the initial value AircraftTuning
    /// itself declares, so changing the player's handling means setting more properties here.
    /// </summary>
    public static readonly AircraftTuning Kestrel = new() { Id = "kestrel", Name = "Kestrel" };

    // One story weapon that levels via power-ups.
    // The salvo widens from a twin nose gun to a full broadside.
    public static readonly WeaponDefinition Cannon = new()
    {
        Id = "cannon",
        Name = "Storm Cannon",
        CooldownTicks = 5,
        Levels = new[]
        {
            new WeaponLevel(new[] { F(-0.30f), F(0.30f) }),
            new WeaponLevel(new[] { F(-0.40f), F(0f), F(0.40f) }),
            new WeaponLevel(new[] { F(-0.60f), F(-0.20f), F(0.20f), F(0.60f) }),
            new WeaponLevel(new[]
            {
                F(-0.60f), F(-0.20f), F(0.20f), F(0.60f),
                S(-12f, 0.7f), S(12f, 0.7f),
            }),
            new WeaponLevel(new[]
            {
                F(-0.65f), F(-0.32f), F(0f, 1.2f), F(0.32f), F(0.65f),
                S(-12f, 0.7f), S(12f, 0.7f),
            }),
            new WeaponLevel(new[]
            {
                F(-0.65f), F(-0.32f), F(0f, 1.2f), F(0.32f), F(0.65f),
                S(-20f, 0.7f), S(-10f, 0.7f), S(10f, 0.7f), S(20f, 0.7f),
            }),
            new WeaponLevel(new[]
            {
                F(-0.65f, 1.1f), F(-0.32f, 1.1f), F(0f, 1.3f), F(0.32f, 1.1f), F(0.65f, 1.1f),
                S(-20f, 0.75f), S(-10f, 0.75f), S(10f, 0.75f), S(20f, 0.75f),
            }),
            new WeaponLevel(new[]
            {
                F(-0.65f, 1.2f), F(-0.32f, 1.2f), F(0f, 1.4f), F(0.32f, 1.2f), F(0.65f, 1.2f),
                S(-24f, 0.7f), S(-16f, 0.7f), S(-8f, 0.7f), S(8f, 0.7f), S(16f, 0.7f), S(24f, 0.7f),
            }),
        },
    };

    // ── Enemies ──────────────────────────────────────────────────────────────

    public static readonly EnemyDefinition Interceptor = new()
    {
        Id = "interceptor", Archetype = EnemyArchetype.Interceptor, Health = 8, Shape = HitShape.Circle(0.75f),
        Score = 100, Speed = 10, TelegraphTicks = 26, BurstCount = 3, BurstSpacingTicks = 7, RecoverTicks = 20,
        EngageTicks = 2400, Aim = AimRule.LockAtTelegraphStart, ShotSpeed = 9.5f,
        ShotStyle = ProjectileStyle.EnemyNeedle, DeathSize = EffectSize.Small,
    };

    /// <summary>The wingman: the same fighter, a little weaker, worth no score.</summary>
    public static readonly EnemyDefinition Escort = Interceptor with { Id = "escort", Score = 0, Health = 6 };

    /// <summary>
    /// Base for HeavyBomber and FlakBomber. Any value they don't override changes for them too when
    /// edited here, such as EngageTicks 3000, AttackCycles 2, the EnemyOrb style and the Large
    /// death effect. Its own fixed pattern is a fan of 7 over 60°.
    /// </summary>
    public static readonly EnemyDefinition TorpedoBomber = new()
    {
        Id = "bomber", Archetype = EnemyArchetype.TorpedoBomber, Health = 34,
        Shape = HitShape.HorizontalCapsule(0.6f, 1.05f), Score = 300, Speed = 3.2f,
        TelegraphTicks = 45, BurstCount = 2, BurstSpacingTicks = 30, RecoverTicks = 60, AttackCycles = 2,
        EngageTicks = 3000, Aim = AimRule.FixedPattern, ShotSpeed = 6.5f, ShotRadius = 0.26f,
        ShotStyle = ProjectileStyle.EnemyOrb, FanCount = 7, FanArcDegrees = 60f,
        DeathSize = EffectSize.Large,
    };

    /// <summary>
    /// Unlike the aircraft, it is an EnemySurface target with ContactDamage off and a capsule built
    /// along Vec2.Up, and it has AttackCycles 99 where the bombers have 2. Gunboat copies all of
    /// this and changes only health, score and burst timing.
    /// </summary>
    public static readonly EnemyDefinition PatrolBoat = new()
    {
        Id = "patrol_boat", Archetype = EnemyArchetype.PatrolBoat, Category = TargetCategory.EnemySurface,
        Health = 14, Shape = HitShape.Capsule(0.6f, 0.9f, Vec2.Up), Score = 200, ContactDamage = false,
        Speed = 1.2f, TelegraphTicks = 40, BurstCount = 1, RecoverTicks = 70, AttackCycles = 99,
        Aim = AimRule.LockAtRelease, ShotSpeed = 8, ShotStyle = ProjectileStyle.EnemyOrb,
        DeathSize = EffectSize.Medium,
    };

    /// <summary>Veterans: tougher interceptors with longer, faster bursts.</summary>
    public static readonly EnemyDefinition Veteran = Interceptor with
    {
        Id = "veteran", Health = 13, Score = 160, BurstCount = 4, BurstSpacingTicks = 6,
        ShotSpeed = 10.5f, TelegraphTicks = 22,
    };
    /// <summary>
    /// Keeps TorpedoBomber's aim, telegraph 45, recovery 60, shot speed 6.5 and shot radius 0.26;
    /// it widens the fan from 7 over 60° to 9 over 84°, raises BurstCount to 3 at 24-tick spacing
    /// and grows the capsule.
    /// </summary>
    public static readonly EnemyDefinition HeavyBomber = TorpedoBomber with
    {
        Id = "heavy_bomber", Health = 55, Score = 480, FanCount = 9, FanArcDegrees = 84f,
        BurstCount = 3, BurstSpacingTicks = 24, Shape = HitShape.HorizontalCapsule(0.7f, 1.2f),
    };
    public static readonly EnemyDefinition Gunboat = PatrolBoat with
    {
        Id = "gunboat", Health = 24, Score = 320, BurstCount = 3, BurstSpacingTicks = 8, RecoverTicks = 80,
    };

    // ── Divers, strafers and flak bombers ───────────────────────────────────

    /// <summary>
    /// The diver: a fast, fragile fighter that telegraphs, then dives at full speed
    /// with a small aimed fan.
    /// </summary>
    public static readonly EnemyDefinition Dart = new()
    {
        Id = "dart", Archetype = EnemyArchetype.Diver, Health = 6, Shape = HitShape.Circle(0.6f), Score = 150,
        Speed = 12, DiveSpeed = 19, TelegraphTicks = 34, BurstCount = 1, RecoverTicks = 30, EngageTicks = 1800,
        Aim = AimRule.AimedFan, FanCount = 3, FanArcDegrees = 26f, ShotSpeed = 10,
        ShotStyle = ProjectileStyle.EnemyNeedle, DeathSize = EffectSize.Small,
    };

    /// <summary>The wingmen of a dive wing: a little weaker, worth no score.</summary>
    public static readonly EnemyDefinition DartEscort = Dart with { Id = "dart_escort", Score = 0, Health = 5 };

    /// <summary>
    /// The strafer: a burst of flak fans on every run.
    /// </summary>
    public static readonly EnemyDefinition Strafer = new()
    {
        Id = "strafer", Archetype = EnemyArchetype.Strafer, Health = 13, Shape = HitShape.HorizontalCapsule(0.55f, 0.75f),
        Score = 220, Speed = 6.5f, TelegraphTicks = 22, BurstCount = 3, BurstSpacingTicks = 9, RecoverTicks = 38,
        EngageTicks = 2400, Aim = AimRule.FixedPattern, FanCount = 3, FanArcDegrees = 34f, ShotSpeed = 8,
        ShotStyle = ProjectileStyle.EnemyFlak, DeathSize = EffectSize.Medium,
    };

    /// <summary>A bomber that fires spiralling rings.</summary>
    public static readonly EnemyDefinition FlakBomber = TorpedoBomber with
    {
        Id = "flak_bomber", Health = 50, Score = 450, Aim = AimRule.Spiral, FanCount = 9, SpinDegrees = 13f,
        BurstCount = 6, BurstSpacingTicks = 10, RecoverTicks = 75, TelegraphTicks = 40, ShotSpeed = 5.5f,
        ShotRadius = 0.25f, Shape = HitShape.HorizontalCapsule(0.65f, 1.1f),
    };

    // ── Bosses: the Gunship and the Destroyer, each with a heavier copy.

    private static Muzzle F(float u, float dmg = 1f) => new(u, 0f, 42f, dmg, 0.18f, ProjectileStyle.PlayerFocus);
    /// <summary>
    /// F and S build every Cannon muzzle. F varies only its first argument, u, with 0 in the
    /// second, and uses 42, 0.18 and PlayerFocus; S puts 0 first and varies the second, deg, with
    /// 34, 0.2 and PlayerSpread, and its damage defaults to 0.8 where F's is 1. The Cannon's levels
    /// grow from 2 muzzles to 3, 4, 6, 7, 9, 9 and 11. Summing damages, level one deals 2 per salvo
    /// and the last 4×1.2 + 1.4 + 6×0.7 = 10.4.
    /// </summary>
    private static Muzzle S(float deg, float dmg = 0.8f) => new(0f, deg, 34f, dmg, 0.2f, ProjectileStyle.PlayerSpread);

    /// <summary>
    /// Each attack helper fixes the aim rule, a size value and the projectile style, and passes its
    /// own tele, burst, spacing, recover and speed arguments into EnemyAttack in that order,
    /// followed by fan and arc. Example: Gunship's Fan(5, 40f, 3, 14, 9f) becomes AimedFan with
    /// tele 40 and recover 50 from the defaults, burst 3, spacing 14, speed 9, 0.2, needle shots,
    /// fan 5 and arc 40.
    /// </summary>
    private static EnemyAttack Fan(int fan, float arc, int burst, int spacing, float speed,
        int tele = 40, int recover = 50) =>
        new(AimRule.AimedFan, tele, burst, spacing, recover, speed, 0.2f, ProjectileStyle.EnemyNeedle, fan, arc);
    /// <summary>
    /// Passes 0 for the arc and adds spin after it; HeavyGunship uses one Spiral with spin 12 and
    /// another with -10, the opposite sign.
    /// </summary>
    private static EnemyAttack Spiral(int fan, float spin, int burst, int spacing, float speed,
        int tele = 45, int recover = 60) =>
        new(AimRule.Spiral, tele, burst, spacing, recover, speed, 0.26f, ProjectileStyle.EnemyOrb, fan, 0f, spin);
    private static EnemyAttack Wall(int fan, float arc, int burst, int spacing, float speed,
        int tele = 40, int recover = 60) =>
        new(AimRule.FixedPattern, tele, burst, spacing, recover, speed, 0.24f, ProjectileStyle.EnemyFlak, fan, arc);
    /// <summary>Turret volley: single shots, each aimed at the moment of release.</summary>
    private static EnemyAttack Turrets(int burst, int spacing, float speed, int tele = 36, int recover = 40) =>
        new(AimRule.LockAtRelease, tele, burst, spacing, recover, speed, 0.24f, ProjectileStyle.EnemyOrb, 1);

    /// <summary>Launch attack: a single release carrying the id of the enemy to launch.</summary>
    private static EnemyAttack Launch(string id, int tele = 30, int recover = 50) =>
        new(AimRule.FixedPattern, tele, 1, 1, recover, 0f, 0.22f, ProjectileStyle.EnemyOrb, 1, 0f, 0f, id);

    /// <summary>
    /// A MiniBoss whose firing comes only from its Attacks array; the single-attack fields the
    /// regular enemies set are left unset. It sets no Category, so it keeps EnemyDefinition's
    /// default, while Destroyer sets EnemySurface. Launch reads DartEscort.Id during
    /// initialisation, which works because DartEscort is declared above; "dart_escort" is in
    /// Enemies, so GetEnemy can resolve it.
    /// </summary>
    public static readonly EnemyDefinition Gunship = new()
    {
        Id = "gunship", Archetype = EnemyArchetype.MiniBoss, Health = 800, Shape = HitShape.HorizontalCapsule(1.2f, 2.4f),
        Score = 5000, Speed = 2.2f, EngageTicks = 5400, DeathSize = EffectSize.Huge,
        Attacks = new[]
        {
            Fan(5, 40f, 3, 14, 9f), Spiral(7, 14f, 9, 8, 5.5f), Launch(DartEscort.Id), Wall(11, 100f, 3, 22, 7f),
        },
    };
    /// <summary>
    /// `with` copies Gunship but replaces the whole Attacks array rather than merging, so these
    /// five entries are all it has; Speed, EngageTicks and the Huge death effect carry over.
    /// </summary>
    public static readonly EnemyDefinition HeavyGunship = Gunship with
    {
        Id = "heavy_gunship", Health = 1200, Score = 8000, Shape = HitShape.HorizontalCapsule(1.3f, 2.6f),
        Attacks = new[]
        {
            Fan(7, 50f, 3, 12, 10f, 40, 40), Spiral(9, 12f, 12, 7, 6f), Launch(DartEscort.Id, 30, 30),
            Wall(13, 110f, 3, 20, 7.5f), Spiral(9, -10f, 10, 8, 5.5f),
        },
    };

    /// <summary>
    /// Like the boats, an EnemySurface target with ContactDamage off. Its last Turrets call repeats
    /// the default telegraph of 36 so it can pass recovery 60.
    /// </summary>
    public static readonly EnemyDefinition Destroyer = new()
    {
        Id = "destroyer", Archetype = EnemyArchetype.MiniBoss, Category = TargetCategory.EnemySurface,
        Health = 760, Shape = HitShape.Capsule(1.0f, 2.8f, Vec2.Up), Score = 5000,
        ContactDamage = false, Speed = 1.4f, EngageTicks = 5400, DeathSize = EffectSize.Huge,
        Attacks = new[]
        {
            Turrets(4, 8, 9.5f), Spiral(10, 9f, 6, 12, 5.5f), Fan(7, 70f, 2, 24, 8.5f), Turrets(6, 6, 10.5f, 36, 60),
        },
    };
    /// <summary>
    /// Unlike HeavyGunship it doesn't override Shape, so it keeps Destroyer's Capsule(1.0f, 2.8f,
    /// Vec2.Up); its attacks add a Launch that Destroyer lacks.
    /// </summary>
    public static readonly EnemyDefinition HeavyDestroyer = Destroyer with
    {
        Id = "heavy_destroyer", Health = 1150, Score = 8000,
        Attacks = new[]
        {
            Turrets(5, 7, 10f, 36, 30), Spiral(11, 8f, 8, 11, 6f), Fan(9, 80f, 3, 20, 9f), Launch(DartEscort.Id), Turrets(7, 6, 11f, 36, 50),
        },
    };

    public static readonly IReadOnlyList<WeaponDefinition> Weapons = new[] { Cannon };
    public static readonly IReadOnlyList<EnemyDefinition> Enemies = new[]
    {
        Interceptor, Escort, TorpedoBomber, PatrolBoat, Veteran, HeavyBomber, Gunboat,
        Dart, DartEscort, Strafer, FlakBomber, Gunship, HeavyGunship, Destroyer, HeavyDestroyer,
    };

    /// <summary>
    /// Must follow Enemies, as WeaponById must follow Weapons: reading a list before its
    /// initialiser has run hands Index a null and fails the whole class's initialisation. An enemy
    /// left out of Enemies can't be found by FindEnemy or GetEnemy; all 15 enemy fields above are
    /// listed, with distinct ids.
    /// </summary>
    private static readonly Dictionary<string, EnemyDefinition> EnemyById = Index(Enemies, e => e.Id);
    private static readonly Dictionary<string, WeaponDefinition> WeaponById = Index(Weapons, w => w.Id);

    public static EnemyDefinition? FindEnemy(string id) =>
        EnemyById.TryGetValue(id, out EnemyDefinition? e) ? e : null;
    public static EnemyDefinition GetEnemy(string id) =>
        FindEnemy(id) ?? throw new KeyNotFoundException("Unknown enemy '" + id + "'");
    /// <summary>
    /// The dictionary is tried first; only on a miss do "focused" and "spread" fall back to Cannon,
    /// whose own Id is "cannon". Any other unknown id gives null, which GetWeapon turns into
    /// KeyNotFoundException. A null id throws from TryGetValue before the fallback is reached.
    /// </summary>
    public static WeaponDefinition? FindWeapon(string id) =>
        WeaponById.TryGetValue(id, out WeaponDefinition? w) ? w : (id is "focused" or "spread" ? Cannon : null);
    public static WeaponDefinition GetWeapon(string id) =>
        FindWeapon(id) ?? throw new KeyNotFoundException("Unknown weapon '" + id + "'");

    /// <summary>
    /// The map is ordinal, so lookups need exact case. It is filled through the indexer, so a
    /// duplicate key keeps the later item instead of throwing as Add would.
    /// </summary>
    private static Dictionary<string, T> Index<T>(IEnumerable<T> items, Func<T, string> key)
    {
        var map = new Dictionary<string, T>(StringComparer.Ordinal);
        foreach (T item in items) map[key(item)] = item;
        return map;
    }

    // ── Missions: six flying fortresses ──

    public static readonly MissionDefinition Reefbreak = Missions.Reefbreak.Build();
    public static readonly MissionDefinition Starfall = Missions.Starfall.Build();
    public static readonly MissionDefinition Frostline = Missions.Frostline.Build();
    public static readonly MissionDefinition Dunewake = Missions.Dunewake.Build();
    public static readonly MissionDefinition Cinderfall = Missions.Cinderfall.Build();
    public static readonly MissionDefinition Blackwater = Missions.Blackwater.Build();

    /// <summary>
    /// Its order is the campaign order: BuildCampaignOrder passes each position as the theatre
    /// index to Stages.Build, so Starfall, built second above, still comes last. It must stay above
    /// AllMissions, which reads it during initialisation.
    /// </summary>
    public static readonly IReadOnlyList<MissionDefinition> Fortresses = new[]
    {
        Reefbreak, Frostline, Dunewake, Cinderfall, Blackwater, Starfall,
    };

    /// <summary>
    /// The whole war as an ordered campaign: for each theatre, three stages and then the fortress,
    /// then the next theatre, ending at Starfall.
    /// </summary>
    public static readonly IReadOnlyList<MissionDefinition> AllMissions = BuildCampaignOrder();

    /// <summary>
    /// For each fortress f it appends Stages.Build(f, 1), (f, 2) and (f, 3), then the fortress,
    /// giving 6 × 4 = 24 missions. Stage s lands at 4f + s − 1 and the fortress at 4f + 3, so
    /// Frostline (f = 1) is at 7 and Starfall at 23.
    /// </summary>
    private static IReadOnlyList<MissionDefinition> BuildCampaignOrder()
    {
        var list = new List<MissionDefinition>();
        for (int fort = 0; fort < Fortresses.Count; fort++)
        {
            for (int stage = 1; stage <= 3; stage++) list.Add(Stages.Build(fort, stage));
            list.Add(Fortresses[fort]);
        }
        return list;
    }

    /// <summary>Campaign position of a mission id (-1 when unknown).</summary>
    public static int MissionIndex(string id)
    {
        // Linear scan with ordinal ==; the first match wins if ids repeat, and an unknown id gives
        // -1. FindMission below uses the same scan but returns the definition, or null on a miss.
        for (int i = 0; i < AllMissions.Count; i++)
            if (AllMissions[i].Id == id) return i;
        return -1;
    }

    public static MissionDefinition? FindMission(string id)
    {
        foreach (MissionDefinition missionDefinition in AllMissions)
            if (missionDefinition.Id == id) return missionDefinition;
        return null;
    }
}
