/*
 * Checks the content database for configuration mistakes and returns them as a list of readable
 * error lines. ValidateAll checks id uniqueness in each collection, then runs the per-entry
 * validators for enemies, weapons, the Kestrel aircraft and missions. Every validator appends to
 * one shared list instead of stopping at the first problem. Enemy attacks, hit shapes and boss
 * layouts are checked by helpers that those validators call. Mission checks also expand each
 * section's events through MissionPlan.Expand so that individual spawns can be bounds-checked.
 */
using System;
using System.Collections.Generic;
using Stormbreak.Core.Math;

namespace Stormbreak.Core.Content;

/// <summary>Maps and entries are content, not code: validation turns wiring mistakes into readable error lines.</summary>
public static class ContentValidator
{
    /// <summary>The biome ids a mission may name.</summary>
    public static readonly string[] KnownBiomes = { "tropical", "arctic", "desert", "volcanic", "night", "space" };

    /// <summary>Lighting variants; the empty string is the biome's default lighting.</summary>
    public static readonly string[] KnownLighting = { "", "dawn", "dusk", "overcast" };

    /// <summary>Every content id must be unique and its definitions sane. Returns the violations found;
    /// they are configuration bugs, surfaced at load time rather than as runtime panics.</summary>
    public static List<string> ValidateAll()
    {
        // One list is shared by every check, so the caller sees all violations together and an
        // empty list means nothing was found.
        var errors = new List<string>();
        // A duplicated id is reported here, and each entry carrying it is still validated on its
        // own below.
        CheckUnique(ContentDb.Enemies, e => e.Id, "enemy", errors);
        CheckUnique(ContentDb.Weapons, w => w.Id, "weapon", errors);
        CheckUnique(ContentDb.AllMissions, m => m.Id, "mission", errors);
        foreach (var enemy in ContentDb.Enemies) ValidateEnemy(enemy, errors);
        foreach (var weapon in ContentDb.Weapons) ValidateWeapon(weapon, errors);
        // Only the Kestrel tuning is checked as an aircraft.
        ValidateAircraft(ContentDb.Kestrel, errors);
        foreach (var mission in ContentDb.AllMissions) ValidateMission(mission, errors);
        return errors;
    }

    /// <summary>
    /// Blank ids are reported as empty and never enter the set, so two blank ids give two "empty
    /// id" lines and no duplicate line. The ids "a", "a", "a" give two duplicate lines.
    /// </summary>
    private static void CheckUnique<T>(IEnumerable<T> items, Func<T, string> key, string kind, List<string> errors)
    {
        var seen = new HashSet<string>();
        foreach (var item in items)
        {
            var id = key(item);
            if (string.IsNullOrWhiteSpace(id)) errors.Add($"{kind}: empty id");
            else if (!seen.Add(id)) errors.Add($"{kind}: duplicate id '{id}'");
        }
    }

    public static void ValidateEnemy(EnemyDefinition e, List<string> errors)
    {
        string p = $"enemy '{e.Id}'";
        if (e.Health <= 0) errors.Add($"{p}: health must be positive");
        ValidateShape(e.Shape, p, errors);
        // This parses as Boss != (Attacks.Count > 0), so a boss without attacks and a non-boss
        // with attacks both fail.
        if (e.Boss != e.Attacks.Count > 0) errors.Add($"{p}: mini-bosses (and only they) need an attack list");
        if (e.Archetype == EnemyArchetype.Diver && e.DiveSpeed <= 0) errors.Add($"{p}: divers need a dive speed");
        // With an empty attack list the loop still runs once and checks AttackFor(0) under the
        // enemy's plain prefix. With three attacks it checks each one, labelled attack 1 to 3.
        for (int i = 0; i < System.Math.Max(e.Attacks.Count, 1); i++)
        {
            var a = e.Attacks.Count == 0 ? e.AttackFor(0) : e.Attacks[i];
            ValidateAttack(a, e.Attacks.Count == 0 ? p : $"{p} attack {i + 1}", errors);
        }
        if (e.Category is not (Sim.TargetCategory.EnemyAircraft or Sim.TargetCategory.EnemySurface))
            errors.Add($"{p}: unsupported target category {e.Category}");
        if (e.Category == Sim.TargetCategory.EnemySurface && e.ContactDamage)
            errors.Add($"{p}: surface units cannot deal contact damage");
    }

    /// <summary>
    /// Telegraph and burst apply to every attack. Launch attacks are checked through the escort
    /// they name, and only shot attacks get the speed and aim rules.
    /// </summary>
    private static void ValidateAttack(in EnemyAttack a, string p, List<string> errors)
    {
        if (a.Telegraph < 10) errors.Add($"{p}: telegraph shorter than 10 ticks is unreadable");
        if (a.Burst < 1) errors.Add($"{p}: burst count must be ≥ 1");
        if (a.Launch is not null)
        {
            // The escort must exist, and if it does, it may neither award score nor be a boss.
            var escort = ContentDb.FindEnemy(a.Launch);
            if (escort is null) errors.Add($"{p}: launches unknown enemy '{a.Launch}'");
            else if (escort.AwardsScore || escort.Boss) errors.Add($"{p}: launched escorts must award no score and not be bosses");
        }
        else
        {
            if (a.ShotSpeed <= 0 || a.ShotSpeed > 20) errors.Add($"{p}: shot speed {a.ShotSpeed} out of range");
            if (a.Aim is AimRule.AimedFan && a.Fan < 1) errors.Add($"{p}: fan count must be ≥ 1");
            if (a.Aim == AimRule.Spiral && (a.Fan < 3 || a.SpinDegrees == 0)) errors.Add($"{p}: spirals need ≥ 3 bullets and a spin");
        }
    }

    private static void ValidateShape(HitShape s, string p, List<string> errors)
    {
        if (s.Radius <= 0) errors.Add($"{p}: hit radius must be positive");
        // The capsule axis must have a length within 0.01 of 1, so 1.005 passes and 1.02 fails.
        if (s.Kind == ShapeKind.Capsule && (s.HalfLength <= 0 || MathF.Abs(s.Axis.Length - 1f) > 0.01f))
            errors.Add($"{p}: capsule needs positive half-length and unit axis");
    }

    public static void ValidateWeapon(WeaponDefinition w, List<string> errors)
    {
        string p = $"weapon '{w.Id}'";
        if (w.CooldownTicks < 1) errors.Add($"{p}: cooldown must be ≥ 1 tick");
        if (w.Levels.Count == 0) errors.Add($"{p}: needs at least one level");
        for (int i = 0; i < w.Levels.Count; i++)
        {
            if (w.Levels[i].Muzzles.Count == 0) errors.Add($"{p}: level {i + 1} has no muzzles");
            foreach (var m in w.Levels[i].Muzzles)
                if (m.Speed <= 0 || m.Damage <= 0 || m.Radius <= 0) errors.Add($"{p}: level {i + 1} muzzle has non-positive speed/damage/radius");
        }
        // Pool budget: do not permit sustained firing that exceeds half the pool per second.
        int worstMuzzles = 0;
        // The budget assumes the level with the most muzzles, which is the worst case for
        // sustained fire.
        foreach (var lvl in w.Levels) worstMuzzles = System.Math.Max(worstMuzzles, lvl.Muzzles.Count);
        // The float division keeps the fraction in shots per second, and the cast truncates the
        // product. For example, four muzzles firing ten times a second give 40.
        int peakPerSecond = (int)(worstMuzzles * ((float)Sim.Ticks.PerSecond / w.CooldownTicks));
        if (peakPerSecond > 512) errors.Add($"{p}: estimated peak {peakPerSecond} exceeds half the player bullet pool");
    }

    public static void ValidateAircraft(AircraftTuning a, List<string> errors)
    {
        string p = $"aircraft '{a.Id}'";
        // Together these checks enforce start < end ≤ total ≤ cooldown. The defaults of 0.10,
        // 0.35, 0.55 and 2.0 seconds keep that order.
        if (a.RollImmuneStartTick >= a.RollImmuneEndTick) errors.Add($"{p}: roll immunity window is empty");
        if (a.RollImmuneEndTick > a.RollTotalTicks) errors.Add($"{p}: roll immunity extends beyond the roll");
        if (a.RollCooldownTicks < a.RollTotalTicks) errors.Add($"{p}: roll cooldown shorter than the roll");
        if (a.Armour < 1 || a.Lives < 1) errors.Add($"{p}: needs at least one armour point and life");
        // The hit radius must lie in the range (0, BodyRadius].
        if (a.HitRadius <= 0 || a.HitRadius > a.BodyRadius) errors.Add($"{p}: hit radius must be positive and ≤ body radius");
    }

    public static void ValidateMission(MissionDefinition m, List<string> errors)
    {
        string p = $"mission '{m.Id}'";
        // The early return means a mission with no sections gets no further checks, including its
        // boss layout.
        if (m.Sections.Count == 0) { errors.Add($"{p}: no sections"); return; }
        if (m.Medals.Bronze > m.Medals.Silver || m.Medals.Silver > m.Medals.Gold)
            errors.Add($"{p}: medal thresholds must ascend");
        if (Campaign.For(m.Id) is null) errors.Add($"{p}: no campaign story (briefing/debrief)");
        if (Array.IndexOf(KnownBiomes, m.Biome) < 0) errors.Add($"{p}: unknown biome '{m.Biome}'");
        if (Array.IndexOf(KnownLighting, m.Lighting) < 0) errors.Add($"{p}: unknown lighting '{m.Lighting}'");
        if (m.Stage is < 1 or > 4) errors.Add($"{p}: stage {m.Stage} outside 1..4");
        // A stage-4 mission must have a boss, and a mission with a boss must be stage 4.
        if ((m.Stage == 4) != m.HasBoss) errors.Add($"{p}: stage 4 (and only stage 4) is a fortress boss stage");
        if (!m.HasBoss && m.Leader.Length == 0) errors.Add($"{p}: non-boss stage needs a named leader");
        // The space theme and the "space" biome must appear together or not at all.
        if ((m.Theme == MissionTheme.Space) != (m.Biome == "space"))
            errors.Add($"{p}: biome '{m.Biome}' does not match theme {m.Theme}");

        var sectionIds = new HashSet<string>();
        int bossSections = 0;
        int checkpoints = 0;
        // Besides the per-section checks, the loop counts boss sections and checkpoints for the
        // mission-wide rules that follow it.
        for (int si = 0; si < m.Sections.Count; si++)
        {
            var s = m.Sections[si];
            string sp = $"{p} section '{s.Id}'";
            if (!sectionIds.Add(s.Id)) errors.Add($"{p}: duplicate section id '{s.Id}'");
            if (s.Completion == SectionCompletion.Boss) bossSections++;
            if (s.Checkpoint) checkpoints++;
            if (s.Checkpoint && si == 0) errors.Add($"{sp}: first section cannot be a checkpoint boundary");
            if (s.Completion == SectionCompletion.Timed && s.MinTicks <= 0)
                errors.Add($"{sp}: timed section needs MinTicks");
            // Timed sections end through MinTicks, and every other kind needs TimeoutTicks as a
            // way out when its condition is never met.
            if (s.Completion != SectionCompletion.Timed && s.TimeoutTicks <= 0)
                errors.Add($"{sp}: conditional section needs a timeout recovery path");
            if (s.ScrollSpeed < 0) errors.Add($"{sp}: negative scroll speed");
            // Starting at 0 means a conditional section with no events is still compared against
            // its timeout, so a timeout of 0 fails both here and below.
            int lastOffset = 0;
            foreach (var ev in s.Events)
            {
                if (ev.OffsetTicks < 0) errors.Add($"{sp}: negative event offset");
                lastOffset = System.Math.Max(lastOffset, ev.OffsetTicks);
                if (ev.Kind == MissionEventKind.Spawn)
                {
                    if (ev.EnemyId is null || ContentDb.FindEnemy(ev.EnemyId) is null)
                    {
                        errors.Add($"{sp}: unknown enemy '{ev.EnemyId}'");
                        // An unknown enemy is reported once, and the formation count of that event
                        // is then skipped.
                        continue;
                    }
                    if (ev.Count < 1) errors.Add($"{sp}: formation count must be ≥ 1");
                }
                if (ev.Kind == MissionEventKind.Weather && (ev.WeatherTarget < 0 || ev.WeatherTarget > 1))
                    errors.Add($"{sp}: weather target outside 0..1");
                if (ev.Kind == MissionEventKind.Pickup && MathF.Abs(ev.U) > 11f)
                    errors.Add($"{sp}: pickup spawns outside the playfield");
            }
            // For conditional sections the last event must come strictly before the timeout, so an
            // event at 600 with a timeout of 600 fails. Timed sections allow an event exactly at
            // MinTicks.
            if (s.Completion != SectionCompletion.Timed && !(lastOffset < s.TimeoutTicks)) errors.Add($"{sp}: events scheduled after the timeout");
            if (s.Completion == SectionCompletion.Timed && lastOffset > s.MinTicks) errors.Add($"{sp}: events scheduled after the section ends");
            // The second pass leaves out spawns whose enemy is unknown, since those were already
            // reported, so Expand only receives spawns it can resolve. The ?? "" keeps a null id
            // out of FindEnemy.
            var flat = new List<Sim.PlannedEvent>();
            foreach (var ev in s.Events)
                if (ev.Kind != MissionEventKind.Spawn || ContentDb.FindEnemy(ev.EnemyId ?? "") is not null)
                    Sim.MissionPlan.Expand(ev, flat);
            int members = 0;
            // Only expanded spawn members are counted and bounds-checked, not the authored events.
            // Their limit of 11.5 is looser than the 11 used for pickups.
            for (int i = 0; i < flat.Count; i++)
            {
                if (flat[i].Kind != MissionEventKind.Spawn) continue;
                members++;
                if (MathF.Abs(flat[i].U) > 11.5f) errors.Add($"{sp}: spawn at u={flat[i].U:0.0} is out of bounds");
            }
            if (members > 64) errors.Add($"{sp}: {members} spawns risk exhausting the enemy pool");
        }
        if (bossSections > 1) errors.Add($"{p}: more than one boss section");
        // The boss layout is validated even when the mission has no boss section.
        ValidateBoss(m.Boss, $"{p} boss '{m.Boss.Name}'", errors);
        // This counts checkpoints anywhere in the mission. The first section can never be one.
        if (bossSections == 1 && checkpoints == 0) errors.Add($"{p}: boss mission needs a pre-boss checkpoint");
    }

    public static void ValidateBoss(BossLayout b, string p, List<string> errors)
    {
        // Each of the five parts is shape-checked, and its horizontal reach plus the sway must
        // stay within 13. An offset of 10 with a sway of 3.5 gives 13.5 and fails.
        var parts = new[] { ("hull", b.Hull), ("wing", b.Wing), ("turret", b.Turret), ("engine", b.Engine), ("core", b.Core) };
        foreach (var (name, pl) in parts)
        {
            ValidateShape(pl.Shape, $"{p} {name}", errors);
            if (MathF.Abs(pl.Offset.X) + b.SwayAmplitude > 13f) errors.Add($"{p} {name}: sways outside the playfield");
        }
        // Turret, engine and wing must sit at positive u. The hull and core are not checked here.
        if (b.Turret.Offset.X <= 0 || b.Engine.Offset.X <= 0 || b.Wing.Offset.X <= 0)
            errors.Add($"{p}: mirrored parts must be defined on the right (+u)");
        // The core's vertical position is StationV plus its offset, which must not be negative. A
        // station of 4 with a core offset of -5 gives -1 and fails.
        if (b.StationV + b.Core.Offset.Y < 0) errors.Add($"{p}: core sits in the lower half of the field");
        // EntryV must be strictly greater than 16, so exactly 16 is rejected.
        if (b.EntryV <= 16f) errors.Add($"{p}: must enter from above the screen");
    }
}
