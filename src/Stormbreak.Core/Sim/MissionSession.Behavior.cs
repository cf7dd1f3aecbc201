/*
 * Runs every active enemy once per tick. UpdateEnemies ages each enemy, forces an exit past an age
 * cap, and hands the enemy to a per-archetype routine that sets its velocity and state. It then
 * integrates the position and eases the facing toward a look direction. Most archetypes share
 * CommonAttackCycle for the telegraph, burst and recover loop, which fires through FireAttack and
 * Muzzles. PickStation and SteerToSlot choose and reach the next hover point. DamageEnemy and
 * KillEnemy apply hits, award score, drop pickups and free the pool slot, sharing _rng, Player and
 * Enemies with the session core.
 */
using System;
using Stormbreak.Core.Content;
using Stormbreak.Core.Math;

namespace Stormbreak.Core.Sim;

// Enemy behaviour: what each enemy does with its time on screen.
public sealed partial class MissionSession
{
    /// <summary>
    /// Every state change zeroes StateTick, so per-state timers count from the switch. Entering
    /// Attack restarts the burst count. Entering Telegraph may lock the aim, set a diver's dive
    /// target and emit the telegraph event.
    /// </summary>
    private void SetState(Enemy e, EnemyState s)
    {
        e.State = s;
        e.StateTick = 0;
        if (s == EnemyState.Attack) e.ShotsFired = 0;
        if (s == EnemyState.Telegraph)
        {
            // The attack is chosen by CyclesDone, so the aim rule is that of the cycle about to
            // run.
            if (e.Def.AttackFor(e.CyclesDone).Aim is AimRule.LockAtTelegraphStart or AimRule.AimedFan)
                e.AimDir = AimAtPlayer(e.Pos);
            if (e.Def.Archetype == EnemyArchetype.Diver)
                e.Slot = (Player.Alive ? Player.Pos : e.Pos + Vec2.Down * 12f) + e.AimDir * 3f;
            Emit(GameEventType.TelegraphStarted, e.Pos, (int)e.Def.Archetype,
                surface: e.Surface, entity: e.Id);
        }
    }

    /// <summary>
    /// Returns a unit vector toward the player. It falls back to straight down when the player is
    /// dead or exactly on the muzzle, because normalising a zero vector gives no direction.
    /// </summary>
    private Vec2 AimAtPlayer(Vec2 from)
    {
        if (!Player.Alive) return Vec2.Down;
        Vec2 d = (Player.Pos - from).Normalized();
        return d == Vec2.Zero ? Vec2.Down : d;
    }

    /// <summary>
    /// Speed is scaled by the ruleset, so the content's shot speeds stay ruleset-neutral. Every
    /// enemy shot deals 1 damage and targets only the player.
    /// </summary>
    private void FireEnemyShot(Vec2 pos, Vec2 dir, float speed, float radius, ProjectileStyle style)
        => EnemyShots.Spawn(pos, dir * (speed * Rules.EnemyShotSpeedScale), radius,
            damage: 1, style, TargetCategory.Player, 720);

    // ------------------------------------------------------------------
    private void UpdateEnemies()
    {
        foreach (var e in Enemies.Slots)
        {
            if (!e.Active) continue;
            // Prev is captured before any motion so that BuildTargets can hand the collision code
            // this tick's swept path.
            e.Prev = e.Pos;
            e.Age++;
            e.StateTick++;
            if (e.HitFlashTicks > 0) e.HitFlashTicks--;

            // safety: nothing stays forever
            {
                // Engaging enemies get the larger of MaxEngagedAgeTicks and their window plus 600.
                // For example, EngageTicks 3000 gives 4500 and EngageTicks 4200 gives 4800, while
                // non-engaging enemies get 2400.
                int cap = e.Def.EngageTicks > 0
                    ? System.Math.Max(MaxEngagedAgeTicks, e.Def.EngageTicks + 600)
                    : MaxEnemyAgeTicks;
                // The Exit check avoids re-entering Exit every tick, which would keep zeroing
                // StateTick.
                if (e.Age > cap && e.State != EnemyState.Exit) SetState(e, EnemyState.Exit);
            }

            // An archetype not listed keeps its velocity and only drifts.
            switch (e.Def.Archetype)
            {
                case EnemyArchetype.Interceptor: UpdateInterceptor(e); break;
                case EnemyArchetype.TorpedoBomber: UpdateBomber(e); break;
                case EnemyArchetype.PatrolBoat: UpdateBoat(e); break;
                case EnemyArchetype.Diver: UpdateDiver(e); break;
                case EnemyArchetype.Strafer: UpdateStrafer(e); break;
                case EnemyArchetype.MiniBoss: UpdateMiniBoss(e); break;
            }

            // The archetype routine sets velocity first, and movement is applied here once per
            // tick.
            e.Pos += e.Vel * Ticks.Step;

            // automatic facing toward the travel (or aim) direction
            var aim = e.Def.AttackFor(e.CyclesDone).Aim;
            // While telegraphing or attacking with an aimed rule, the enemy faces its aim.
            // Otherwise it faces its travel direction when moving faster than 0.5 units, and down
            // when slower.
            var look = (e.State == EnemyState.Telegraph || e.State == EnemyState.Attack) &&
                       aim != AimRule.FixedPattern && aim != AimRule.Spiral
                ? e.AimDir
                : e.Vel.LengthSquared > 0.25f ? e.Vel.Normalized() : Vec2.Down;
            if (e.Def.Archetype == EnemyArchetype.PatrolBoat) look = e.AimDir;
            if (e.Def.Archetype == EnemyArchetype.MiniBoss)
                look = e.Surface ? AimAtPlayer(e.Pos) : Vec2.Down;
            if (e.Def.Archetype == EnemyArchetype.Strafer)
                look = new Vec2(e.Vel.X * 0.08f, -1f).Normalized(); // a yaw, the plane stays level
            // A look of (0,-1) gives 0 and (1,0) gives π/2, so a facing of 0 points down the
            // screen.
            float target = MathF.Atan2(look.X, -look.Y);
            // The facing covers 15% of the remaining angle each tick, so turns ease out rather
            // than snap.
            e.Facing = LerpAngle(e.Facing, target, 0.15f);
        }
    }

    /// <summary>
    /// Interpolates by the short way round. C# % keeps the dividend's sign, so both corrections are
    /// needed. For example, a=3.0 and b=-3.0 give d=-6.0, which becomes +0.283, a small turn
    /// through π instead of nearly a full circle.
    /// </summary>
    private static float LerpAngle(float a, float b, float t)
    {
        float d = (b - a) % (MathF.PI * 2f);
        if (d > MathF.PI) d -= MathF.PI * 2f;
        if (d < -MathF.PI) d += MathF.PI * 2f;
        return a + d * t;
    }

    // ------------------------------------------------------------------
    // Shared attack flow: Telegraph → Attack (burst) → Recover → next cycle.
    // Archetypes decide only *when* to switch to Telegraph and what is shot.
    // ------------------------------------------------------------------
    private bool CommonAttackCycle(Enemy e)
    {
        var def = e.Def;
        var cycle = def.AttackFor(e.CyclesDone);
        switch (e.State)
        {
            case EnemyState.Telegraph:
                // LockAtRelease keeps re-aiming through the whole telegraph, so the burst follows
                // the player up to release.
                if (cycle.Aim == AimRule.LockAtRelease) e.AimDir = AimAtPlayer(e.Pos);
                if (e.StateTick >= cycle.Telegraph) SetState(e, EnemyState.Attack);
                return true;
            case EnemyState.Attack:
                // StateTick is already 1 on the first Attack tick, so the first shot is immediate.
                // With Spacing 6 and Burst 3, shots fall on ticks 1, 7 and 13, and Recover begins
                // on tick 13. At most one shot fires per tick.
                if (e.StateTick - 1 >= e.ShotsFired * cycle.Spacing && e.ShotsFired < cycle.Burst)
                {
                    FireAttack(e, in cycle);
                    e.ShotsFired++;
                }
                if (e.ShotsFired >= cycle.Burst) SetState(e, EnemyState.Recover);
                return true;
            case EnemyState.Recover:
                // bosses recover faster below half strength
                int recover = def.Boss && e.Health < def.Health * 0.5f
                    ? cycle.Recover * 3 / 5 : cycle.Recover;
                // The 3/5 factor uses integer maths, so a Recover of 100 becomes 60.
                if (e.StateTick >= recover)
                {
                    e.CyclesDone++;
                    if (def.EngageTicks > 0)
                    {
                        // An EngagedAt of -1 means the enemy never arrived, which counts as still
                        // engaged.
                        bool engaged = e.EngagedAt < 0 || e.Age - e.EngagedAt < def.EngageTicks;
                        if (engaged) { PickStation(e); SetState(e, EnemyState.Reposition); }
                        else SetState(e, EnemyState.Exit);
                    }
                    else
                        SetState(e, e.CyclesDone < def.AttackCycles ? EnemyState.Telegraph : EnemyState.Exit);
                }
                return true;
            default:
                // Approach, Reposition and Exit belong to the archetype routines, so the call
                // reports that it did nothing.
                return false;
        }
    }

    /// <summary>
    /// Fills at most two entries and returns how many were written. The caller's span must hold
    /// two.
    /// </summary>
    private int Muzzles(Enemy e, in EnemyAttack a, Span<Vec2> into)
    {
        // on the boss surface a spiral comes from the centre, anything else
        // from a fore and an aft gun
        if (e.Def.Boss && e.Surface && a.Aim == AimRule.Spiral) { into[0] = e.Pos; return 1; }
        if (e.Def.Boss && e.Surface)
        {
            into[0] = e.Pos + new Vec2(0f, 1.9f);
            into[1] = e.Pos + new Vec2(0f, -1.5f);
            return 2;
        }
        // An airborne boss fires LockAtRelease attacks from two wing guns 1.6 units either side.
        if (e.Def.Boss && a.Aim == AimRule.LockAtRelease)
        {
            into[0] = e.Pos + new Vec2(-1.6f, -0.6f);
            into[1] = e.Pos + new Vec2(1.6f, -0.6f);
            return 2;
        }
        into[0] = e.Def.Boss ? e.Pos + new Vec2(0f, -1.2f) : e.Pos;
        return 1;
    }

    /// <summary>
    /// One release of an attack from every muzzle: an escort launch, or a fan of shots —
    /// straight down, at the locked aim, at the player now, or a spinning ring.
    /// </summary>
    private void FireAttack(Enemy e, in EnemyAttack a)
    {
        // Two slots match the most that Muzzles writes.
        Span<Vec2> muzzles = stackalloc Vec2[2];
        int count = Muzzles(e, in a, muzzles);
        // A Fan of 0 or less still fires one shot.
        int fan = System.Math.Max(1, a.Fan);
        for (int m = 0; m < count; m++)
        {
            var from = muzzles[m];
            if (a.Launch is not null)
            {
                // A launch spawns an escort at each muzzle instead of shots. The escort takes the
                // parent's section serial, and every odd muzzle mirrors it. When the pool is full,
                // SpawnEnemy returns null and the launch is skipped.
                var escort = SpawnEnemy(ContentDb.GetEnemy(a.Launch), from.X, 0, m % 2 == 1, e.SectionSerial);
                if (escort is not null) escort.Pos = escort.Prev = from;
                continue;
            }
            var aim = a.Aim switch
            {
                AimRule.LockAtRelease => AimAtPlayer(from),
                AimRule.LockAtTelegraphStart or AimRule.AimedFan => e.AimDir,
                _ => Vec2.Down,
            };
            for (int i = 0; i < fan; i++)
            {
                // A spiral spaces shots evenly round a full ring and turns the ring by SpinDegrees
                // per shot already fired. Fan 8 with SpinDegrees 10 on the third shot starts at
                // 20° with 45° steps. Any other fan spreads its shots evenly across Arc, centred
                // on the aim. Fan 3 with Arc 30 gives -15°, 0° and +15°.
                float angle = a.Aim == AimRule.Spiral
                    ? i * MathF.Tau / fan + e.ShotsFired * a.SpinDegrees * (MathF.PI / 180f)
                    : fan == 1 ? 0f : (i / (fan - 1f) - 0.5f) * a.Arc * (MathF.PI / 180f);
                FireEnemyShot(from, aim.Rotated(angle), a.ShotSpeed, a.ShotRadius, a.Style);
            }
        }
        // One fired event per release, placed at the first muzzle. Launches emit none.
        if (a.Launch is null)
            Emit(GameEventType.EnemyFired, muzzles[0], (int)e.Def.Archetype, surface: e.Surface, entity: e.Id);
    }

    // ------------------------------------------------------------------
    private void UpdateInterceptor(Enemy e)
    {
        var d = e.Def;
        switch (e.State)
        {
            case EnemyState.Approach:
                // Path 0 weaves on a sine that Mirror flips, and other paths slant diagonally.
                e.Vel = e.Path == 0
                    ? new Vec2(MathF.Sin(e.Age * 0.05f) * 1.6f * e.Mirror, -d.Speed)
                    : new Vec2(e.Mirror * d.Speed * 0.55f, -d.Speed * 0.75f);
                // Enemies travel toward negative Y, so reaching HoldV means arriving from above.
                if (e.Pos.Y <= e.HoldV) Arrive(e);
                break;
            case EnemyState.Reposition:
                SteerToSlot(e, d.Speed * 0.55f, 0.06f);
                // Repositioning lasts at least 20 ticks. It ends within about 0.77 units of the
                // slot (0.6 squared), or after 110 ticks.
                if (e.StateTick > 20 &&
                    ((e.Slot - e.Pos).LengthSquared < 0.6f || e.StateTick > 110))
                    SetState(e, EnemyState.Telegraph);
                break;
            case EnemyState.Exit:
            {
                // The interceptor flees toward the nearer side. Within 0.5 of centre, Mirror
                // breaks the tie.
                float flee = MathF.Abs(e.Pos.X) > 0.5f ? MathF.Sign(e.Pos.X) : e.Mirror;
                e.Vel = Vec2.Lerp(e.Vel, new Vec2(flee * d.Speed * 1.1f, -d.Speed * 0.45f), 0.05f);
                break;
            }
            default:
                // Covers Telegraph, Attack and Recover. Velocity decays 14% per tick, so the
                // interceptor nearly hovers while it fights.
                e.Vel *= 0.86f;
                CommonAttackCycle(e);
                break;
        }
    }

    private void UpdateBomber(Enemy e)
    {
        var d = e.Def;
        switch (e.State)
        {
            case EnemyState.Approach:
                e.Vel = new Vec2(0f, -d.Speed);
                if (e.Pos.Y <= e.HoldV) Arrive(e);
                break;
            case EnemyState.Reposition:
                SteerToSlot(e, d.Speed * 0.8f, 0.03f);
                if (e.StateTick > 30 &&
                    ((e.Slot - e.Pos).LengthSquared < 0.8f || e.StateTick > 150))
                    SetState(e, EnemyState.Telegraph);
                break;
            case EnemyState.Exit:
                e.Vel = Vec2.Lerp(e.Vel, new Vec2(0f, -d.Speed * 1.4f), 0.04f);
                break;
            default:
                e.Vel = Vec2.Lerp(e.Vel, new Vec2(0f, -d.Speed * 0.3f), 0.08f); // drifts, easy target
                CommonAttackCycle(e);
                break;
        }
    }

    private void UpdateDiver(Enemy e)
    {
        var d = e.Def;
        switch (e.State)
        {
            case EnemyState.Approach:
                e.Vel = new Vec2(MathF.Sin(e.Age * 0.06f) * 2f * e.Mirror, -d.Speed);
                if (e.Pos.Y <= e.HoldV) Arrive(e);
                break;
            // Divers use their own TelegraphTicks instead of the cycle's telegraph length.
            case EnemyState.Telegraph:
                e.Vel *= 0.82f;
                if (e.StateTick >= d.TelegraphTicks)
                {
                    // The slot is clamped to |X| ≤ 11 and Y ≥ -13.5 before the dive.
                    var slot = new Vec2(
                        System.Math.Clamp(e.Slot.X, -11f, 11f),
                        System.Math.Max(e.Slot.Y, -13.5f));
                    e.Slot = slot;
                    // The state switches before FireAttack, so ShotsFired is 0 for the single
                    // release at the start of the dive.
                    SetState(e, EnemyState.Attack);
                    FireAttack(e, d.AttackFor(e.CyclesDone));
                    e.Vel = (slot - e.Pos).Normalized() * d.DiveSpeed;
                }
                break;
            case EnemyState.Attack:
                // the dive ends at its slot or on timeout
                if (Vec2.Dot(e.Slot - e.Pos, e.Vel) <= 0 || e.StateTick > 90)
                {
                    e.CyclesDone++;
                    if (e.Age - e.EngagedAt < d.EngageTicks)
                    {
                        PickStation(e);
                        // The next station is raised to at least Y 6, so the diver climbs back
                        // before it telegraphs again.
                        e.Slot = new Vec2(e.Slot.X, System.Math.Max(e.Slot.Y, 6f));
                        SetState(e, EnemyState.Reposition);
                    }
                    else SetState(e, EnemyState.Exit);
                }
                break;
            case EnemyState.Reposition:
                SteerToSlot(e, d.Speed * 1.3f, 0.08f);
                if (e.StateTick > 20 &&
                    ((e.Slot - e.Pos).LengthSquared < 0.8f || e.StateTick > 200))
                    SetState(e, EnemyState.Telegraph);
                break;
            case EnemyState.Exit:
                // Exits toward positive Y, the opposite of its approach.
                e.Vel = Vec2.Lerp(e.Vel, new Vec2(0f, d.Speed * 1.2f), 0.05f);
                break;
            default:
                SetState(e, EnemyState.Telegraph);
                break;
        }
    }

    /// <summary>
    /// The strafer crosses the screen from side to side at a held height,
    /// turning back at the edges and shifting its height a little on each
    /// pass until its engagement time runs out.
    /// </summary>
    private void UpdateStrafer(Enemy e)
    {
        var d = e.Def;
        float x = 10.2f; // roughly the screen edge margin
        if (e.State == EnemyState.Approach)
        {
            // The strafer descends to its height at 1.4 times its speed.
            e.Vel = new Vec2(0f, -d.Speed * 1.4f);
            if (e.Pos.Y <= e.HoldV)
            {
                e.EngagedAt = e.Age;
                // It sets off toward the far side from where it arrived.
                e.Mirror = e.Pos.X > 0 ? -1f : 1f;
                SetState(e, EnemyState.Telegraph);
            }
        }
        else if (e.State == EnemyState.Exit)
        {
            e.Vel = Vec2.Lerp(e.Vel, new Vec2(e.Mirror * d.Speed * 1.5f, d.Speed * 0.3f), 0.05f);
        }
        else
        {
            // It turns only when past the edge while still heading outward, so each pass reverses
            // once.
            if ((e.Pos.X > x && e.Mirror > 0) || (e.Pos.X < -x && e.Mirror < 0))
            {
                e.Mirror = -e.Mirror;
                // Each turn moves the held height by up to ±3, clamped to between 4.5 and 12.5.
                e.HoldV = System.Math.Clamp(e.HoldV + _rng.Range(-3f, 3f), 4.5f, 12.5f);
                // Expiry is checked only at a turn, so the current pass always finishes.
                if (e.Age - e.EngagedAt > d.EngageTicks) { SetState(e, EnemyState.Exit); return; }
            }
            // The vertical target is proportional to the height error: 2 units off asks for a
            // vertical speed of 3.
            var want = new Vec2(e.Mirror * d.Speed, (e.HoldV - e.Pos.Y) * 1.5f);
            e.Vel = Vec2.Lerp(e.Vel, want, 0.06f);
            CommonAttackCycle(e);
            // When CommonAttackCycle chose a station, the strafer ignores it and telegraphs again
            // straight away, so it attacks while crossing.
            if (e.State == EnemyState.Reposition) SetState(e, EnemyState.Telegraph);
        }
    }

    private void UpdateMiniBoss(Enemy e)
    {
        var d = e.Def;
        if (e.State == EnemyState.Approach)
        {
            // The mini-boss descends at 2.2 times its speed and stops dead on arrival.
            e.Vel = new Vec2(0f, -d.Speed * 2.2f);
            if (e.Pos.Y <= e.HoldV) { e.Vel = Vec2.Zero; Arrive(e); }
        }
        else if (e.State == EnemyState.Exit)
        {
            e.Vel = Vec2.Lerp(e.Vel, new Vec2(0f, d.Speed * 2.5f), 0.02f);
        }
        else
        {
            // a slow weave about the hold height, quicker below half health
            float sway = e.Health < d.Health * 0.5f ? 1.4f : 1f;
            // The weave phase counts from arrival and runs 1.4 times faster below half health.
            float t = (e.Age - e.EngagedAt) * 0.012f * sway;
            // It traces a figure-eight about HoldV. The width is 4 on the surface and 6.5 in the
            // air, and the vertical wobble is 1.2 at double frequency.
            var station = new Vec2(
                MathF.Sin(t) * (e.Surface ? 4f : 6.5f),
                e.HoldV + MathF.Sin(t * 2f) * 1.2f);
            var steer = (station - e.Pos) * 1.2f;
            // A proportional pull of 1.2 per unit of distance, capped at twice the speed times
            // sway.
            e.Vel = Vec2.Lerp(e.Vel, steer.LimitLength(d.Speed * 2f * sway), 0.08f);
            CommonAttackCycle(e);
            if (e.State == EnemyState.Reposition) SetState(e, EnemyState.Telegraph);
        }
    }

    private void Arrive(Enemy e)
    {
        // EngagedAt starts the engagement window and the mini-boss weave phase.
        e.EngagedAt = e.Age;
        SetState(e, EnemyState.Telegraph);
    }

    /// <summary>
    /// Tries five random candidates and keeps the least crowded one. The first candidate always
    /// beats float.MaxValue, so the slot is never left at the current position.
    /// </summary>
    private void PickStation(Enemy e)
    {
        bool bomber = e.Def.Archetype == EnemyArchetype.TorpedoBomber;
        if (e.Def.Archetype == EnemyArchetype.Diver) bomber = true;
        // Bombers and divers pick from a higher band (7.5 to 12.5) with a narrower ±4 sideways
        // jitter. The others use 2.5 to 12 with ±6.5.
        float min = bomber ? 7.5f : 2.5f;
        float max = bomber ? 12.5f : 12f;
        float maxX = 10.4f;
        Vec2 best = e.Pos;
        float bestScore = float.MaxValue;
        for (int i = 0; i < 5; i++)
        {
            float span = bomber ? 4f : 6.5f;
            float bx = e.Pos.X + _rng.Range(-span, span);
            // With a live player, the candidate is pulled 30% toward the player's X. For example,
            // bx 2 with the player at -6 gives -0.4.
            if (Player.Alive) bx = bx * 0.7f + Player.Pos.X * 0.3f;
            var s = new Vec2(System.Math.Clamp(bx, -maxX, maxX), _rng.Range(min, max));
            float crowd = 0f;
            foreach (var o in Enemies.Slots)
            {
                if (!o.Active || o == e || o.Surface) continue;
                // A repositioning neighbour counts at its destination rather than at its current
                // position.
                var os = o.State == EnemyState.Reposition ? o.Slot : o.Pos;
                float d = (os - s).LengthSquared;
                // Neighbours within 3 units add 9 minus the squared distance, so close ones weigh
                // most. Surface enemies are ignored.
                if (d < 9f) crowd += 9f - d;
            }
            if (crowd < bestScore) { bestScore = crowd; best = s; }
        }
        e.Slot = best;
    }

    private void SteerToSlot(Enemy e, float speed, float response)
    {
        var to = e.Slot - e.Pos;
        float d = to.Length;
        // Full speed until within 2.5 units, then it scales linearly: at 1 unit it is 0.4 of
        // speed. Inside 0.01 the target is zero.
        var want = d > 0.01f ? to * (speed * MathF.Min(1f, d / 2.5f) / d) : Vec2.Zero;
        e.Vel = Vec2.Lerp(e.Vel, want, response);
    }

    private void UpdateBoat(Enemy e)
    {
        var d = e.Def;
        // The boat's vertical velocity is its own speed minus the scroll, so it moves with the
        // ground, plus a small mirrored sway.
        e.Vel = new Vec2(MathF.Sin(e.Age * 0.02f) * 0.5f * e.Mirror, -ScrollSpeed + d.Speed);
        if (e.State == EnemyState.Approach)
        {
            // During approach the aim tracks the player every tick. Afterwards it changes only
            // through the attack aim rules.
            e.AimDir = AimAtPlayer(e.Pos);
            if (e.Pos.Y <= e.HoldV) SetState(e, EnemyState.Telegraph);
        }
        else
        {
            if (e.State == EnemyState.Exit) return; // leaves with the ground
            // A boat still telegraphing below Y -8 gives up and leaves with the ground.
            if (e.State == EnemyState.Telegraph && e.Pos.Y < -8f)
            {
                SetState(e, EnemyState.Exit);
                return;
            }
            CommonAttackCycle(e);
        }
    }

    public Enemy? ActiveMiniBoss
    {
        get
        {
            // Returns the first active boss-flagged enemy in slot order, or null.
            foreach (var e in Enemies.Slots)
                if (e.Active && e.Def.Boss) return e;
            return null;
        }
    }

    // ------------------------------------------------------------------
    internal void DamageEnemy(Enemy e, float damage, Vec2 at)
    {
        // The guard makes a kill happen once. Hits on a released or already-dead enemy do nothing.
        if (!e.Active || e.Health <= 0) return;
        e.Health -= damage;
        e.HitFlashTicks = 4;
        Emit(GameEventType.EnemyHit, at, b: damage, surface: e.Surface, entity: e.Id);
        if (e.Health <= 0) KillEnemy(e);
    }

    private void KillEnemy(Enemy e)
    {
        var d = e.Def;
        long awarded = 0;
        if (d.AwardsScore)
        {
            // Only enemies with AwardsScore give score and count as kills, which feeds the kill
            // rate in BuildResult.
            awarded = Score.AwardKill(d.Score, Rules.ScoreScale, true);
            Stats.Kills++;
            Emit(GameEventType.ScoreAwarded, e.Pos, 0,
                Score.Multiplier, EffectSize.Small);
        }
        Emit(GameEventType.EnemyDestroyed, e.Pos, (int)d.Archetype, awarded, d.DeathSize, e.Surface, e.Id);

        // A boss enemy drops two pickups, 1.2 units either side.
        if (d.Boss)
        {
            // mini-bosses drop a shield and a power pickup
            SpawnPickupAt(e.Pos + new Vec2(-1.2f, 0), PickupKind.Shield);
            SpawnPickupAt(e.Pos + new Vec2(1.2f, 0), PickupKind.Power);
            // Active enemies that give no score and are not already exiting are sent away.
            foreach (var o in Enemies.Slots)
                if (o.Active && o != e && !o.Def.AwardsScore && o.State != EnemyState.Exit)
                    SetState(o, EnemyState.Exit); // a dying big ship takes its escorts
        }
        else if (d.AwardsScore && d.Archetype == EnemyArchetype.TorpedoBomber &&
                 (d.Id != ContentDb.TorpedoBomber.Id || ++_bomberKills % 2 == 0))
        {
            // every other standard torpedo bomber, and every variant, drops a
            // random pickup
            float roll = _rng.NextFloat();
            // 65% power, 20% shield and 15% bomb. When all pickup slots are taken, SpawnPickupAt
            // drops the pickup silently.
            var kind = roll < 0.65f ? PickupKind.Power : roll < 0.85f ? PickupKind.Shield : PickupKind.Bomb;
            SpawnPickupAt(e.Pos, kind);
        }
        // Released last, because the events and pickups above still read the enemy's fields.
        Enemies.Release(e);
    }
}
