/*
 * Runs a mission attempt as a fixed-step simulation. Step advances scroll, weather and score, then
 * the section director, player, enemies, boss and pickups. It integrates both shot pools, resolves
 * hits against a per-tick target table, and retires whatever has left. The director plays each
 * section's planned events, judges completion, waits at checkpoint boundaries and starts the boss
 * phase machine. Checkpoints save score, stats, RNG and scroll for ContinueFromCheckpoint.
 * Checksum fingerprints state for determinism checks, BuildResult awards medals, and debug calls
 * set DebugUsed.
 */
using System;
using System.Collections.Generic;
using Stormbreak.Core.Content;
using Stormbreak.Core.Math;

namespace Stormbreak.Core.Sim;

/// <summary>
/// One attempt or continuation of a mission. Fixed generation-safe storage
/// is allocated at construction; Step performs no heap allocation.
/// </summary>
public sealed partial class MissionSession
{
    public MissionPlan Plan { get; }
    public MissionDefinition Mission => Plan.Definition;
    public SessionOptions Options { get; }
    public RulesetModifiers Rules { get; }
    public AircraftTuning Tuning { get; }

    /// <summary>
    /// Increments at the start of each Step and is rewound by ContinueFromCheckpoint.
    /// </summary>
    public int Tick { get; private set; }
    public SessionState State { get; private set; } = SessionState.Running;
    public MissionStats Stats { get; private set; } = new();

    // --- scroll (written before anything reads it)
    public float ScrollDistance { get; private set; }
    /// <summary>
    /// The distance before this tick's advance, so readers can take the per-tick delta.
    /// </summary>
    public float PrevScrollDistance { get; private set; }
    public float ScrollSpeed { get; private set; }

    public Checkpoint? LastCheckpoint { get; private set; }
    /// <summary>
    /// Cleared by any checkpoint continue. Score Attack results are recorded only while this is
    /// true.
    /// </summary>
    public bool CleanRun { get; private set; } = true;
    /// <summary>
    /// Increments whenever state is rebuilt by a section jump or a continue.
    /// </summary>
    public int RestoreSerial { get; private set; }

    public bool DebugInvulnerable
    {
        get => _debugInvulnerable;
        // Clearing invulnerability later leaves DebugUsed set.
        set { _debugInvulnerable = value; if (value) DebugUsed = true; }
    }
    private bool _debugInvulnerable;

    // --- storage
    public readonly PlayerState Player = new();
    public readonly ProjectilePool PlayerShots = new(Faction.Player, PlayerBulletCapacity);
    public readonly ProjectilePool EnemyShots = new(Faction.Enemy, EnemyBulletCapacity);
    public readonly EnemyPool Enemies = new(EnemyCapacity);
    /// <summary>
    /// Eight reusable pickup slots, filled once in the constructor. Spawning beyond eight is
    /// dropped.
    /// </summary>
    public readonly Pickup[] Pickups = new Pickup[PickupCapacity];
    public readonly DirectorState Director = new();
    public readonly WeatherState Weather = new();
    public readonly ScoreState Score = new();
    public readonly BossState Boss;
    public readonly EventBuffer Events = new();

    /// <summary>
    /// Pool sizes are fixed, so Step draws from the pools instead of allocating.
    /// </summary>
    public const int EnemyBulletCapacity = 2048;
    public const int PlayerBulletCapacity = 1024;
    public const int EnemyCapacity = 128;
    public const int PickupCapacity = 8;
    /// <summary>
    /// The longest the director waits at a checkpoint boundary before clearing the board by force.
    /// </summary>
    private const int MaxBoundaryWaitTicks = 300;
    /// <summary>
    /// Section serial given to boss escorts. It keeps them out of section clear counts and lets
    /// CountEscorts and DismissEscorts find them.
    /// </summary>
    private const int EscortSerial = -1;
    /// <summary>
    /// While this many engaging aircraft are on screen, the section timeline pauses.
    /// </summary>
    public const int MaxEngagedAir = 7;
    private const int MaxEnemyAgeTicks = 2400;
    private const int MaxEngagedAgeTicks = 4500;
    public const int MaxBombs = 5;

    /// <summary>
    /// The gameplay random stream. Checkpoints save it and a continue restores it, so replays
    /// diverge only through input.
    /// </summary>
    private Rng _rng;
    /// <summary>
    /// Counts down after the last life is lost. Game over is declared when it runs out.
    /// </summary>
    private int _gameOverTimer;
    private int _bomberKills;

    // the boss sits visibly at the horizon before the upper screen edge
    private Vec2 BossEntryFrom => new(0f, Boss.Layout.EntryV);
    private Vec2 BossStation => new(0f, Boss.Layout.StationV);

    public MissionSession(MissionDefinition mission, SessionOptions? options = null)
    {
        Options = options ?? new SessionOptions();
        Plan = new MissionPlan(mission);
        Boss = new BossState(mission.Boss);
        Tuning = Options.Aircraft;
        var baseRules = RulesetModifiers.For(Options.Ruleset);
        // Assist speed on another ruleset takes the Assist modifiers but keeps that ruleset's shot
        // speed, extra armour and roll window.
        Rules = !Options.AssistSpeed || Options.Ruleset == Ruleset.Assist
            ? baseRules
            : RulesetModifiers.For(Ruleset.Assist) with
            {
                EnemyShotSpeedScale = baseRules.EnemyShotSpeedScale,
                ExtraArmour = baseRules.ExtraArmour,
                RollWindowBonusTicks = baseRules.RollWindowBonusTicks,
            };

        for (int i = 0; i < Pickups.Length; i++) Pickups[i] = new Pickup();

        _rng = Rng.Stream(Options.Seed, "gameplay");
        // An unknown weapon id falls back to the cannon.
        Player.Weapon = ContentDb.FindWeapon(Options.WeaponId) ?? ContentDb.Cannon;
        Player.WeaponLevel = System.Math.Clamp(Options.WeaponLevel, 1, Player.Weapon.MaxLevel);
        Player.Lives = Tuning.Lives;
        // A bomb option can only raise the count, and only up to MaxBombs. With Tuning.Bombs 3, an
        // option of 1 gives 3 and an option of 9 gives 5.
        Player.Bombs = Options.Bombs is { } b ? System.Math.Clamp(b, Tuning.Bombs, MaxBombs) : Tuning.Bombs;
        Player.Armour = MaxArmour;
        Player.Pos = Player.Prev = PlayerState.StartPosition;
        Player.RespawnImmunity = Ticks.FromSeconds(1.5f);
        // The scroll starts at the first section's speed, so the first ticks do not ramp up from
        // zero.
        ScrollSpeed = mission.Sections.Count > 0 ? mission.Sections[0].ScrollSpeed : 6f;
        // Section 0 is started with recording on, so a checkpoint flag there saves the opening
        // state.
        StartSection(0, recordCheckpoint: true);
    }

    public int MaxArmour => Tuning.Armour + Rules.ExtraArmour;
    public SectionDefinition CurrentSection => Mission.Sections[Director.SectionIndex];
    public bool CanContinueFromCheckpoint =>
        LastCheckpoint is not null && Options.Mode != GameMode.ScoreAttack;

    // ------------------------------------------------------------------
    public void Step() { var c = default(PlayerCommand); Step(in c); }

    public void Step(in PlayerCommand command)
    {
        // A completed session is frozen. Game over still steps, so shots and wreckage keep moving.
        if (State == SessionState.Complete) return;
        Tick++;

        // Scroll goes first, because patrol boats read ScrollSpeed when they move.
        AdvanceScroll();
        Weather.Advance();
        Score.Advance();

        // The director runs only while Running, so no new spawns or section changes happen after
        // game over.
        if (State == SessionState.Running) AdvanceDirector();

        UpdatePlayer(in command);
        UpdateEnemies();
        UpdateBoss();
        UpdatePickups();

        // Shots integrate after the update routines, so shots fired this tick move at once.
        PlayerShots.Integrate(Ticks.Step);
        EnemyShots.Integrate(Ticks.Step);

        // Targets are built after all movement, so every Prev/Pos pair spans this tick's motion.
        BuildTargets();
        ResolvePlayerShots();
        ResolveEnemyShots();
        ResolveContacts();
        // Boss transitions are checked after damage, so a killing hit changes phase in the same
        // tick.
        CheckBossTransition();
        CheckGameOver();

        // Removal runs after every resolution pass has finished reading the pools.
        PlayerShots.Retire();
        EnemyShots.Retire();
        RetireEnemies();
    }

    private void AdvanceScroll()
    {
        PrevScrollDistance = ScrollDistance;
        float target = CurrentSection.ScrollSpeed;
        float step = 2.5f * Ticks.Step;
        // Speed moves toward the section's speed by at most 2.5 times Step per tick, so a change
        // ramps instead of jumping.
        ScrollSpeed += System.Math.Clamp(target - ScrollSpeed, -step, step);
        ScrollDistance += ScrollSpeed * Ticks.Step;
    }

    /// <summary>
    /// Every event carries the current Tick.
    /// </summary>
    private void Emit(GameEventType type, Vec2 pos, int a = 0, float b = 0f,
        EffectSize size = EffectSize.Small, bool surface = false, EntityId entity = default, int c = 0)
        => Events.Add(new GameEvent(type, Tick, pos, a, b, size, surface, entity, c));

    private void CheckGameOver()
    {
        // Acts only once the player is dead with no lives left.
        if (State != SessionState.Running || Player.Alive || Player.Lives > 0) return;
        // DestroyPlayer arms the timer in the same tick. A RespawnDelayTicks of 90 declares game
        // over on the 90th call, counting that tick.
        if (--_gameOverTimer > 0) return;
        State = SessionState.GameOver;
        Emit(GameEventType.MissionFailed, Player.Pos);
    }

    private void CompleteMission()
    {
        // The guard stops the bonuses from being awarded twice.
        if (State == SessionState.Complete) return;
        // 10,000 for no deaths, plus 1,500 for each bomb left.
        if (Stats.Deaths == 0) Score.AwardBonus(10000);
        Score.AwardBonus(Player.Bombs * 1500L);
        State = SessionState.Complete;
        Emit(GameEventType.MissionComplete, Player.Pos);
    }

    // ------------------------------------------------------------------
    // deterministic checksum — FNV over the stable structural state
    public ulong Checksum()
    {
        // The 64-bit FNV offset basis. Each value is XORed in whole and multiplied by the FNV
        // prime.
        ulong h = 1469598103934665603UL;
        // Floats are mixed by bit pattern, so states hash equal only when their values are
        // bit-identical.
        static void Mix(ref ulong a, float f) { a ^= BitConverter.SingleToUInt32Bits(f); a *= 1099511628211UL; }
        static void MixI(ref ulong a, long v) { a ^= (ulong)v; a *= 1099511628211UL; }

        MixI(ref h, Tick);
        Mix(ref h, Player.Pos.X); Mix(ref h, Player.Pos.Y);
        MixI(ref h, Player.Armour); MixI(ref h, Player.Lives);
        MixI(ref h, Score.Score);
        // Enemies are hashed in slot order and include the id generation, so a reused slot gives a
        // different hash.
        foreach (var e in Enemies.Slots)
            if (e.Active) { MixI(ref h, e.Id.Generation); Mix(ref h, e.Pos.X); Mix(ref h, e.Pos.Y); Mix(ref h, e.Health); }
        // Enemy shots contribute their positions in pool order. Player shots contribute only their
        // count.
        for (int i = 0; i < EnemyShots.Count; i++)
        { Mix(ref h, EnemyShots.Pos[i].X); Mix(ref h, EnemyShots.Pos[i].Y); }
        MixI(ref h, PlayerShots.Count);
        MixI(ref h, (int)Boss.Phase);
        Mix(ref h, Boss.CoreComp.Health);
        return h;
    }

    // ------------------------------------------------------------------
    // Debug controls. Any method here marks the run as debugged; such a
    // result is not recorded.
    public bool DebugUsed { get; private set; }

    public void DebugClearBullets()
    {
        DebugUsed = true;
        // Unlike ClearEnemyShots, this emits no BulletsCleared event.
        EnemyShots.ClearAll();
    }

    /// <summary>
    /// Rebuild the world at <paramref name="index"/> as a checkpoint start
    /// would: enemies and shots are cleared, the boss is reset and the weather
    /// is set to what the earlier sections left behind.
    /// </summary>
    public void DebugJumpToSection(int index)
    {
        // An out-of-range index is ignored and leaves DebugUsed unset.
        if (index < 0 || index >= Mission.Sections.Count) return;
        DebugUsed = true;

        Enemies.ReleaseAll();
        EnemyShots.ClearAll();
        Boss.Reset();
        State = SessionState.Running;
        Director.Finished = false;

        // A section with no positive scroll speed keeps the current speed.
        if (Mission.Sections[index].ScrollSpeed > 0f) ScrollSpeed = Mission.Sections[index].ScrollSpeed;
        float w = Weather.Value;
        // The last weather event among the earlier sections wins. If there is none, the current
        // weather is kept.
        for (int i = 0; i < index; i++)
            foreach (var ev in Mission.Sections[i].Events)
                if (ev.Kind == MissionEventKind.Weather) w = ev.WeatherTarget;
        Weather.Target = Weather.From = Weather.Value = w;
        // A one-tick blend makes the weather land instantly instead of fading.
        Weather.BlendTicks = Weather.Tick = 1;

        StartSection(index, recordCheckpoint: true);
        // Observers see the same serial bump as after a continue.
        RestoreSerial++;
    }

    /// <summary>The section that hosts the mission boss, if any.</summary>
    public int BossSectionIndex()
    {
        // Returns the first boss section, or -1 if none.
        for (int i = 0; i < Mission.Sections.Count; i++)
            if (Mission.Sections[i].Completion == SectionCompletion.Boss) return i;
        return -1;
    }

    /// <summary>
    /// Put the boss straight into a later phase. Parts belonging to earlier
    /// phases are marked destroyed.
    /// </summary>
    public void DebugEnterBossPhase(BossPhase phase)
    {
        // Outside an active boss fight, it jumps to the boss section first, which starts the boss
        // in Arrival.
        if (!Boss.Active || CurrentSection.Completion != SectionCompletion.Boss)
        {
            int idx = BossSectionIndex();
            if (idx < 0) return;
            DebugJumpToSection(idx);
        }
        DebugUsed = true;

        var b = Boss;
        // Placing the boss at its station and zeroing the transition skips the arrival glide and
        // any pending reveal.
        b.Pos = b.Prev = BossStation;
        b.TransitionRemaining = 0;
        // Relies on phase enum order: every later phase also marks the earlier phases' parts
        // destroyed.
        if (phase >= BossPhase.EngineAssault)
        {
            b.TurretL.Destroyed = b.TurretR.Destroyed = true;
            b.TurretL.Health = b.TurretR.Health = 0f;
        }
        if (phase >= BossPhase.CoreExposure)
        {
            b.EngineL.Destroyed = b.EngineR.Destroyed = true;
            b.EngineL.Health = b.EngineR.Health = 0f;
        }
        // EnterPhase clears enemy shots and dismisses escorts as a real phase change would.
        EnterPhase(phase);
    }

    public void DebugSpawn(string enemyId, float u)
    {
        var def = ContentDb.FindEnemy(enemyId);
        if (def is null) return;
        DebugUsed = true;
        // An unknown id spawns nothing. A spawned enemy belongs to the current section.
        SpawnEnemy(def, u, path: 0, mirror: false, Director.SectionSerial);
    }

    public void DebugStress(int enemyBullets = 1000, int playerBullets = 500, int enemies = 50)
    {
        DebugUsed = true;
        DebugInvulnerable = true;
        var rng = Rng.Stream(Options.Seed, "stress");
        // Starts a boss fight when none is active, so the load includes boss parts.
        if (!Boss.Active) DebugEnterBossPhase(BossPhase.DefensiveScreen);
        for (int i = 0; i < enemies; i++)
        {
            // Every third enemy is a patrol boat and the rest are interceptors.
            var d = i % 3 == 0 ? ContentDb.PatrolBoat : ContentDb.Interceptor;
            // Serial -2 keeps these out of the escort checks. The enemies are then moved onto the
            // screen.
            var e = SpawnEnemy(d, rng.Range(-11f, 11f), 0, false, -2);
            if (e is not null) e.Pos = e.Prev = new Vec2(e.Pos.X, rng.Range(-10f, 14f));
        }
        for (int i = 0; i < enemyBullets; i++)
            EnemyShots.Spawn(
                new Vec2(rng.Range(-12f, 12f), rng.Range(-16f, 16f)),
                Vec2.FromAngle(rng.Range(0f, 6.283f)) * 2f,
                0.22f, 1, (ProjectileStyle)rng.Range(2, 5), TargetCategory.Player, 720);
        for (int i = 0; i < playerBullets; i++)
            PlayerShots.Spawn(
                new Vec2(rng.Range(-12f, 12f), rng.Range(-16f, 16f)),
                new Vec2(0f, 0.5f), 0.18f, 0f, ProjectileStyle.PlayerFocus,
                TargetCategory.None, // no target set → travels through everything
                720);
    }

    // ------------------------------------------------------------------
    private void AdvanceDirector()
    {
        var d = Director;
        if (d.Finished) return;

        // At a checkpoint boundary, the next section waits until no enemies of any kind and no
        // enemy shots remain.
        if (d.WaitingForBoundary)
        {
            bool clear = CountOrdinaryEnemies() == 0 && EnemyShots.Count == 0;
            if (!clear && ++d.BoundaryWaitTicks < MaxBoundaryWaitTicks) return;
            // After 300 ticks the board is cleared by force rather than waiting forever.
            if (!clear) ForceCleanBoundary();
            d.WaitingForBoundary = false;
            // The section starts here and its timeline advances within this same tick.
            StartSection(d.SectionIndex, recordCheckpoint: true);
        }

        var section = CurrentSection;
        d.SectionTick++;
        // The timeline advances only while fewer than MaxEngagedAir engaged
        // aircraft are on screen; past the timeout it runs regardless.
        if (CountEngagedAir() < MaxEngagedAir || d.SectionTick >= section.TimeoutTicks)
            d.EventTick++;

        var events = Plan.SectionEvents[d.SectionIndex];
        // An event for tick T fires once EventTick reaches T+1, and several events due together
        // all fire. EventTick is incremented first, so tick-0 events fire on the section's first
        // advancing step.
        while (d.NextEvent < events.Count && events[d.NextEvent].Tick <= d.EventTick - 1)
        {
            var ev = events[d.NextEvent++];
            Execute(in ev);
        }
        bool timelineDone = d.NextEvent >= events.Count;

        // Timed sections need the timeline finished and MinTicks passed. ClearGroup sections need
        // the timeline finished and either this section's enemies gone after MinTicks, or the
        // timeout. Boss sections end on defeat or escape, and any other kind ends at once.
        bool done = section.Completion switch
        {
            SectionCompletion.Timed => timelineDone && d.SectionTick >= section.MinTicks,
            SectionCompletion.ClearGroup => timelineDone &&
                ((d.SectionTick >= section.MinTicks && Enemies.CountAlive(d.SectionSerial) == 0) ||
                 (timelineDone && d.SectionTick >= section.TimeoutTicks)),
            SectionCompletion.Boss => Boss.Phase is BossPhase.Defeated or BossPhase.Escaped,
            _ => true,
        };
        // A boss that outlasts the section timeout escapes. BossEscape ignores repeat calls once
        // escaping.
        if (section.Completion == SectionCompletion.Boss && d.SectionTick >= section.TimeoutTicks)
            BossEscape();

        if (!done) return;
        int next = d.SectionIndex + 1;
        // Finishing the last section completes the mission.
        if (next >= Mission.Sections.Count) { d.Finished = true; CompleteMission(); return; }
        EnterSection(next);
    }

    private void EnterSection(int index)
    {
        var section = Mission.Sections[index];
        // At a checkpoint section, all enemies are told to leave and StartSection is deferred
        // until AdvanceDirector sees a clear board.
        if (section.Checkpoint)
        {
            // new content begins only once the outgoing ordinary enemies are gone
            Director.SectionIndex = index;
            Director.WaitingForBoundary = true;
            Director.BoundaryWaitTicks = 0;
            foreach (var e in Enemies.Slots)
                if (e.Active && e.State != EnemyState.Exit) SetState(e, EnemyState.Exit);
        }
        else StartSection(index, recordCheckpoint: true);
    }

    private void StartSection(int index, bool recordCheckpoint)
    {
        var d = Director;
        var section = Mission.Sections[index];
        d.SectionIndex = index;
        d.SectionTick = 0;
        d.EventTick = 0;
        d.NextEvent = 0;
        // A new serial separates this section's spawns from stragglers in the ClearGroup count.
        d.SectionSerial++;
        d.WaitingForBoundary = false;
        d.Objective = section.Objective;
        d.ObjectiveSerial++;
        Emit(GameEventType.SectionStarted, Vec2.Zero, index);

        // ContinueFromCheckpoint passes false, so restoring does not overwrite the checkpoint it
        // came from.
        if (section.Checkpoint && recordCheckpoint)
        {
            LastCheckpoint = CaptureCheckpoint(index);
            Emit(GameEventType.CheckpointReached, Player.Pos, index);
        }

        if (section.Completion == SectionCompletion.Boss) BeginBoss();
    }

    private void Execute(in PlannedEvent ev)
    {
        switch (ev.Kind)
        {
            case MissionEventKind.Spawn:
                if (ev.Enemy is not null) SpawnEnemy(ev.Enemy, ev.U, ev.Path, ev.Mirror, Director.SectionSerial);
                break;
            case MissionEventKind.Pickup:
                // Pickup events carry the pickup kind in the Path field.
                SpawnPickup(ev.U, (PickupKind)ev.Path);
                break;
            case MissionEventKind.Weather:
                Weather.SetTarget(ev.WeatherTarget, ev.BlendTicks);
                Emit(GameEventType.WeatherChanged, Vec2.Zero, b: ev.WeatherTarget);
                break;
            case MissionEventKind.Objective:
                Director.Objective = ev.Text ?? "";
                Director.ObjectiveSerial++;
                break;
        }
    }

    private int CountEngagedAir()
    {
        int n = 0;
        foreach (var e in Enemies.Slots)
            if (e.Active && !e.Surface && e.State != EnemyState.Exit && e.Def.EngageTicks > 0) n++;
        return n;
    }

    private int CountOrdinaryEnemies()
    {
        int n = 0;
        // Counts every active enemy, escorts included.
        foreach (var e in Enemies.Slots)
            if (e.Active) n++;
        return n;
    }

    private void ForceCleanBoundary()
    {
        // Releases enemies without score, events or drops.
        Enemies.ReleaseAll();
        EnemyShots.ClearAll();
    }

    /// <summary>
    /// Dead players are recorded with at least one life. ContentVersion lets a continue refuse a
    /// checkpoint taken on different mission content.
    /// </summary>
    private Checkpoint CaptureCheckpoint(int sectionIndex) => new(
        sectionIndex, Tick, Player.Alive ? Player.Lives : System.Math.Max(1, Player.Lives),
        Player.Bombs, Player.Weapon.Id, Player.WeaponLevel,
        Score.Score, Score.KillScore, Score.BossScore, Score.BonusScore,
        Stats.Clone(), _rng, Weather.Value, ScrollDistance, ScrollSpeed, Mission.ContentVersion);

    /// <summary>
    /// Resume from the last checkpoint. Deaths, hits taken and bombs used stay
    /// with the run; everything else rewinds to the checkpoint.
    /// </summary>
    public bool ContinueFromCheckpoint()
    {
        var cp = LastCheckpoint;
        // A checkpoint that is missing, disallowed in Score Attack, or from other content blocks
        // the continue.
        if (cp is null || !CanContinueFromCheckpoint || cp.ContentVersion != Mission.ContentVersion) return false;

        // Deaths, hits and bombs used survive the rewind, and retries go up by one.
        int deaths = Stats.Deaths;
        int retries = Stats.Retries + 1;
        int hits = Stats.HitsTaken;
        int bombsUsed = Stats.BombsUsed;

        Enemies.ReleaseAll();
        EnemyShots.ClearAll();
        PlayerShots.ClearAll();
        foreach (var pk in Pickups) pk.Active = false;
        Boss.Reset();

        var p = Player;
        p.Alive = true;
        // The player resumes with at least one life and at least two bombs.
        p.Lives = System.Math.Max(1, cp.Lives);
        p.Armour = MaxArmour;
        p.Bombs = System.Math.Max(cp.Bombs, 2);
        p.Weapon = ContentDb.FindWeapon(cp.WeaponId) ?? ContentDb.Cannon;
        p.WeaponLevel = cp.WeaponLevel;
        p.Pos = p.Prev = PlayerState.StartPosition;
        p.RollTick = -1;
        p.RollCooldown = p.FireCooldown = p.PostHitImmunity = p.BombImmunity = 0;
        p.RespawnImmunity = Tuning.RespawnImmunityTicks;

        Score.Score = cp.Score;
        Score.KillScore = cp.KillScore;
        Score.BossScore = cp.BossScore;
        Score.BonusScore = cp.BonusScore;
        // Score rewinds, but the kill chain does not carry over.
        Score.BreakChain();

        // The stats are cloned, so play after this does not alter the checkpoint's saved copy.
        Stats = cp.Stats.Clone();
        Stats.Deaths = deaths;
        Stats.Retries = retries;
        Stats.HitsTaken = hits;
        Stats.BombsUsed = bombsUsed;

        _rng = cp.GameplayRng;
        Weather.Target = Weather.From = Weather.Value = cp.WeatherValue;
        Weather.BlendTicks = Weather.Tick = 1;
        ScrollDistance = PrevScrollDistance = cp.ScrollDistance;
        ScrollSpeed = cp.ScrollSpeed;
        // Tick rewinds too, so tick numbers after a continue repeat earlier ones.
        Tick = cp.Tick;

        CleanRun = false;
        State = SessionState.Running;
        Director.Finished = false;
        StartSection(cp.SectionIndex, recordCheckpoint: false);
        RestoreSerial++;
        return true;
    }

    public Enemy? SpawnEnemy(EnemyDefinition def, float u, int path, bool mirror, int sectionSerial)
    {
        var e = Enemies.Allocate();
        // Returns null when all 128 slots are in use. Callers must handle that.
        if (e is null) return null;
        e.Def = def;
        e.State = EnemyState.Approach;
        e.StateTick = e.Age = e.ShotsFired = e.CyclesDone = e.HitFlashTicks = 0;
        e.Health = def.Health;
        e.Mirror = mirror ? -1f : 1f;
        e.Path = path;
        e.SectionSerial = sectionSerial;
        e.Vel = Vec2.Zero;
        e.AimDir = Vec2.Down;
        e.Facing = 0f;
        // -1 marks an enemy that has not yet arrived at its hold height.
        e.EngagedAt = -1;
        // enters above the top edge; boats a little higher, bosses higher still
        e.Pos = e.Prev = new Vec2(u,
            Playfield.SpawnV + (def.Archetype == EnemyArchetype.PatrolBoat ? 0.8f : def.Boss ? 3f : 0f));
        // Hold heights depend on archetype. Interceptors use 8.5 on path 0 and 5.5 otherwise,
        // jittered ±0.8. Only some archetypes draw from _rng, so the spawn mix shapes the random
        // sequence.
        e.HoldV = def.Archetype switch
        {
            EnemyArchetype.Interceptor => (path == 0 ? 8.5f : 5.5f) + _rng.Range(-0.8f, 0.8f),
            EnemyArchetype.TorpedoBomber => 10f,
            EnemyArchetype.Diver => 9f + _rng.Range(-1.5f, 1.5f),
            EnemyArchetype.Strafer => 10.5f + _rng.Range(-1.5f, 1.5f),
            EnemyArchetype.MiniBoss => e.Surface ? 7.5f : 9.5f,
            _ => 13f,
        };
        e.Spin = 0f;
        // Only scoring enemies count toward the kill rate in BuildResult.
        if (def.AwardsScore) Stats.EnemiesSpawned++;
        return e;
    }

    // entry → defensive screen → engine assault → core → defeat.
    private void BeginBoss()
    {
        Boss.Reset();
        Boss.Phase = BossPhase.Arrival;
        Boss.Pos = Boss.Prev = BossEntryFrom;
        // The warning carries -1 in its first field, and the phase change carries Arrival.
        Emit(GameEventType.BossWarning, BossStation, -1);
        Emit(GameEventType.BossPhaseChanged, BossStation, (int)BossPhase.Arrival);
    }

    private void UpdateBoss()
    {
        var b = Boss;
        if (!b.Active) return;
        b.Prev = b.Pos;
        b.TotalTicks++;
        b.PhaseTick++;
        foreach (var c in b.Components) if (c.HitFlashTicks > 0) c.HitFlashTicks--;

        // Boss time counts only the fighting phases. It feeds the time bonus and the boss medal.
        if (b.Phase is BossPhase.DefensiveScreen or BossPhase.EngineAssault or BossPhase.CoreExposure)
            Stats.BossTicks++;

        // During a transition the boss only sways, without attacking. When the countdown reaches
        // zero it enters the pending phase.
        if (b.InTransition)
        {
            b.SwayTick++;
            b.Pos = StationPosition(b);
            if (--b.TransitionRemaining == 0) EnterPhase(b.PendingPhase);
            b.UpdateVulnerability();
            return; // the reveal is clean and untouchable
        }

        switch (b.Phase)
        {
            case BossPhase.Arrival:
            {
                float u = System.Math.Min(1f, b.PhaseTick / (float)BossState.ArrivalTicks);
                // A cubic ease-out: halfway through the time, the boss has covered 87.5% of the
                // glide.
                float eased = 1f - (1f - u) * (1f - u) * (1f - u);
                b.Pos = Vec2.Lerp(BossEntryFrom, BossStation, eased);
                if (b.PhaseTick >= BossState.ArrivalTicks) EnterPhase(BossPhase.DefensiveScreen);
                break;
            }
            case BossPhase.DefensiveScreen:
                b.SwayTick++;
                b.Pos = StationPosition(b);
                DefensiveScreenAttacks(b);
                break;
            case BossPhase.EngineAssault:
                b.SwayTick++;
                b.Pos = StationPosition(b);
                EngineAssaultAttacks(b);
                break;
            case BossPhase.CoreExposure:
                b.SwayTick++;
                b.Pos = StationPosition(b);
                CoreExposureAttacks(b);
                break;
            case BossPhase.Defeat:
                b.Pos += new Vec2(0.9f, -1.4f) * Ticks.Step;
                if (b.PhaseTick >= BossState.DefeatTicks)
                {
                    b.Phase = BossPhase.Defeated;
                    Emit(GameEventType.BossDefeated, b.Pos, size: EffectSize.Huge);
                }
                break;
            case BossPhase.Escaping:
                b.Pos += new Vec2(0f, 7f) * Ticks.Step;
                // The boss leaves after 120 ticks of rising off the top.
                if (b.PhaseTick >= 120)
                {
                    b.Phase = BossPhase.Escaped;
                    Emit(GameEventType.BossEscaped, b.Pos);
                }
                break;
        }
        b.UpdateVulnerability();
    }

    /// <summary>
    /// Gentle sway about the station; the core phase uses its own amplitude.
    /// </summary>
    private Vec2 StationPosition(BossState b)
    {
        // Time is in seconds. X sways by the layout amplitude at 0.55 rad/s, and Y by 0.35 at 0.9
        // rad/s.
        float t = b.SwayTick / (float)Ticks.PerSecond;
        float amp = b.Phase == BossPhase.CoreExposure ? b.Layout.CoreSwayAmplitude : b.Layout.SwayAmplitude;
        return BossStation + new Vec2(amp * MathF.Sin(t * 0.55f), 0.35f * MathF.Sin(t * 0.9f));
    }

    private void DefensiveScreenAttacks(BossState b)
    {
        // each turret fires while it is alive — losing one thins the screen
        for (int i = 0; i < 2; i++)
        {
            var c = i == 0 ? b.TurretL : b.TurretR;
            if (c.Destroyed) continue;
            // Each turret runs a 90-tick cycle, the right one offset by 45. The left fires at
            // phase ticks 30, 120 and so on; the right at 75, 165 and so on. Each volley
            // telegraphs 30 ticks before it.
            int cycle = (b.PhaseTick + i * 45) % 90;
            var pos = b.WorldPos(c);
            if (cycle == 0)
                Emit(GameEventType.TelegraphStarted, pos, 100 + i);
            if (cycle == 30)
            {
                var dir = AimAtPlayer(pos);
                // Three flak shots at -0.3, 0 and +0.3 rad, spawned 0.8 ahead of the turret.
                for (int n = -1; n <= 1; n++)
                    FireEnemyShot(pos + dir * 0.8f, dir.Rotated(n * 0.3f), 7.5f, 0.34f, ProjectileStyle.EnemyFlak);
                Emit(GameEventType.EnemyFired, pos, 100 + i);
            }
        }
        // a slow alternating ring between the turrets, so the middle stays a
        // route rather than a wall even close up
        if (b.PhaseTick % 240 == 140)
        {
            var from = b.Pos + new Vec2(0f, -0.5f);
            // Alternate rings are turned by half the 14-shot spacing, so gaps shift between rings.
            float offset = (b.AttackSerial++ % 2) * Single.Pi / 14f;
            for (int i = 0; i < 14; i++)
                FireEnemyShot(from, Vec2.FromAngle(offset + i * Single.Pi * 2f / 14f),
                    4.8f, 0.24f, ProjectileStyle.EnemyOrb);
            Emit(GameEventType.EnemyFired, from, 110);
        }
        // Every 420 ticks, from phase tick 200, two mirrored escorts enter from X ±10 while fewer
        // than four are present.
        if (b.PhaseTick % 420 == 200 && CountEscorts() < 4)
        {
            SpawnEnemy(ContentDb.Escort, -10f, 1, false, EscortSerial);
            SpawnEnemy(ContentDb.Escort, 10f, 1, true, EscortSerial);
        }
    }

    private void EngineAssaultAttacks(BossState b)
    {
        // a lane of needles falls beside one engine at a time, alternating
        // sides; later in the cycle each live engine fires an aimed pair
        int phase = b.PhaseTick % 330;
        if (phase == 1)
        {
            // The lane side flips at the start of each 330-tick cycle and is announced with a
            // warning.
            b.LaneSide = -b.LaneSide;
            b.LaneTelegraphTick = Tick;
            Emit(GameEventType.BossWarning, b.Pos, b.LaneSide);
        }
        var live = b.LaneSide < 0 ? b.EngineL : b.EngineR;
        // Volleys fall at cycle ticks 60, 72, 84, 96 and 108, only while the engine on that side
        // stands. Each volley places needles at distances 1.0 to 11.2 in steps of 1.7, seven per
        // volley.
        if (!live.Destroyed && phase >= 60 && phase <= 108 && (phase - 60) % 12 == 0)
        {
            for (float x = 1.0f; x <= 11.8f; x += 1.7f)
                FireEnemyShot(new Vec2(b.LaneSide * x, b.Pos.Y - 0.8f), Vec2.Down,
                    7.5f, 0.24f, ProjectileStyle.EnemyNeedle);
            Emit(GameEventType.EnemyFired, b.WorldPos(live), 120);
        }
        // At cycle tick 200, each live engine fires an aimed pair 0.16 rad apart.
        if (phase == 200)
            for (int i = 0; i < 2; i++)
            {
                var c = i == 0 ? b.EngineL : b.EngineR;
                if (c.Destroyed) continue;
                var from = b.WorldPos(c);
                var dir = AimAtPlayer(from);
                FireEnemyShot(from, dir.Rotated(-0.08f), 8f, 0.22f, ProjectileStyle.EnemyNeedle);
                FireEnemyShot(from, dir.Rotated(0.08f), 8f, 0.22f, ProjectileStyle.EnemyNeedle);
            }
    }

    private void CoreExposureAttacks(BossState b)
    {
        b.CoreTick++;
        var pos = b.WorldPos(b.CoreComp);
        switch (b.Core)
        {
            case CoreCycle.Telegraph:
                if (b.CoreTick == 1) Emit(GameEventType.BossWarning, pos, 2);
                // The core loops: 70 ticks of telegraph, 160 of sweep, then 180 open.
                if (b.CoreTick >= 70) { b.Core = CoreCycle.Sweep; b.CoreTick = 0; }
                break;
            case CoreCycle.Sweep:
                // Every 5 ticks it fires three orbs 120° apart and turns by 0.11 rad, which makes
                // 32 volleys per sweep. SweepAngle is not reset, so each sweep resumes where the
                // last ended.
                if (b.CoreTick % 5 == 0)
                {
                    for (int i = 0; i < 3; i++)
                        FireEnemyShot(pos, Vec2.FromAngle(b.SweepAngle + i * Single.Pi * 2f / 3f),
                            6.5f, 0.24f, ProjectileStyle.EnemyOrb);
                    b.SweepAngle += 0.11f;
                }
                if (b.CoreTick >= 160) { b.Core = CoreCycle.Open; b.CoreTick = 0; Emit(GameEventType.TelegraphStarted, pos, 130); }
                break;
            case CoreCycle.Open:
                // A five-shot aimed fan, ±0.52 rad at the edges, at open ticks 20, 65, 110 and
                // 155.
                if (b.CoreTick % 45 == 20)
                {
                    var dir = AimAtPlayer(pos);
                    for (int n = -2; n <= 2; n++)
                        FireEnemyShot(pos, dir.Rotated(n * 0.26f), 5.5f, 0.26f, ProjectileStyle.EnemyOrb);
                    Emit(GameEventType.EnemyFired, pos, 130);
                }
                if (b.CoreTick >= 180) { b.Core = CoreCycle.Telegraph; b.CoreTick = 0; }
                break;
        }
    }

    private int CountEscorts()
    {
        int n = 0;
        foreach (var e in Enemies.Slots)
            if (e.Active && e.SectionSerial == EscortSerial) n++;
        return n;
    }

    // ------------------------------------------------------------------
    // A phase opens on a clear board: enemy shots are cleared and escorts
    // are sent away.
    private void EnterPhase(BossPhase next)
    {
        var b = Boss;
        // Entering a phase ends any transition and restarts the core loop at Telegraph.
        b.Phase = next;
        b.PhaseTick = 0;
        b.AttackSerial = 0;
        b.CoreTick = 0;
        b.Core = CoreCycle.Telegraph;
        b.TransitionRemaining = 0;
        b.PhaseChanges++;
        ClearEnemyShots(b.Pos);
        DismissEscorts();
        b.UpdateVulnerability();
        Emit(GameEventType.BossPhaseChanged, b.Pos, (int)next);
    }

    private void RequestTransition(BossPhase next)
    {
        var b = Boss;
        // A second request during a transition is ignored, so the first pending phase wins.
        if (b.InTransition) return;
        b.PendingPhase = next;
        // The old phase stays set during the countdown, and UpdateBoss only sways until it ends.
        b.TransitionRemaining = BossState.TransitionTicks;
        ClearEnemyShots(b.Pos);
        DismissEscorts();
        b.UpdateVulnerability();
    }

    // Escorts belong to the boss fight, not to the section; they leave on
    // every phase change.
    private void DismissEscorts()
    {
        foreach (var e in Enemies.Slots)
            if (e.Active && e.SectionSerial == EscortSerial && e.State != EnemyState.Exit)
                SetState(e, EnemyState.Exit);
    }

    private void CheckBossTransition()
    {
        var b = Boss;
        if (!b.Active || b.InTransition) return;
        switch (b.Phase)
        {
            case BossPhase.DefensiveScreen:
                // Needs both turrets destroyed.
                if (!b.TurretL.Destroyed || !b.TurretR.Destroyed) break;
                RequestTransition(BossPhase.EngineAssault);
                break;
            case BossPhase.EngineAssault:
                // once enough engine damage is dealt, any engine still standing
                // is destroyed
                if (b.EngineDamageDealt < BossState.EngineDamageRequired) break;
                // Engines forced down here still award their component score.
                if (!b.EngineL.Destroyed) DestroyComponent(b.EngineL);
                if (!b.EngineR.Destroyed) DestroyComponent(b.EngineR);
                RequestTransition(BossPhase.CoreExposure);
                break;
            case BossPhase.CoreExposure:
                if (!b.CoreComp.Destroyed) break;
                Stats.BossDefeated = true;
                float elapsed = Stats.BossTicks / (float)Ticks.PerSecond;
                Score.AwardBoss(20000, Rules.ScoreScale);
                // 100 points per second under 180, scaled. A 120-second fight gives 6,000 times
                // ScoreScale.
                Score.AwardBonus((long)(MathF.Max(0f, 180f - elapsed) * 100f * Rules.ScoreScale));
                EnterPhase(BossPhase.Defeat);
                break;
        }
    }

    private void BossEscape()
    {
        var b = Boss;
        // An inactive boss, one already defeated or one already escaping cannot escape.
        if (!b.Active || b.Phase is BossPhase.Defeat or BossPhase.Escaping) return;
        b.TransitionRemaining = 0;
        Stats.BossEscaped = true;
        EnterPhase(BossPhase.Escaping);
    }

    // ------------------------------------------------------------------
    private struct Target
    {
        public Vec2 Prev, Pos;
        public HitShape Shape;
        public TargetCategory Category;
        public Enemy? Enemy;
        public BossComponent? Component;
        /// <summary>
        /// Bounding radius for the cheap box test before the swept check.
        /// </summary>
        public float Bound;
    }

    /// <summary>
    /// Holds every enemy plus up to 16 boss parts.
    /// </summary>
    private readonly Target[] _targets = new Target[EnemyCapacity + 16];
    public int TargetCount => _targetCount;
    private int _targetCount;

    private void BuildTargets()
    {
        _targetCount = 0;
        foreach (var e in Enemies.Slots)
        {
            // Enemies above Y 16.3 have not yet entered and cannot be hit.
            if (!e.Active || e.Pos.Y > 16.3f) continue;
            ref var t = ref _targets[_targetCount++];
            t.Prev = e.Prev; t.Pos = e.Pos; t.Shape = e.Def.Shape;
            t.Category = e.Def.Category; t.Enemy = e; t.Component = null;
            t.Bound = e.Def.Shape.BoundingRadius;
        }
        // Boss parts are targets only while the boss is solid.
        if (!Boss.Solid) return;
        foreach (var c in Boss.Components)
        {
            if (c.Destroyed) continue;
            ref var t = ref _targets[_targetCount++];
            t.Prev = Boss.WorldPrev(c); t.Pos = Boss.WorldPos(c);
            t.Shape = c.Shape; t.Category = TargetCategory.EnemyComponent;
            t.Enemy = null; t.Component = c;
            t.Bound = c.Shape.BoundingRadius;
        }
    }

    private void ResolvePlayerShots()
    {
        var pool = PlayerShots;
        for (int i = 0; i < pool.Count; i++)
        {
            var a = pool.Prev[i];
            var b = pool.Pos[i];
            float r = pool.Radius[i];
            // A box round the shot's whole path this tick, padded by its radius.
            float minX = MathF.Min(a.X, b.X) - r, maxX = MathF.Max(a.X, b.X) + r;
            float minY = MathF.Min(a.Y, b.Y) - r, maxY = MathF.Max(a.Y, b.Y) + r;
            int best = -1;
            float bestT = float.MaxValue;
            for (int ti = 0; ti < _targetCount; ti++)
            {
                ref var t = ref _targets[ti];
                if ((pool.TargetMask[i] & t.Category) == 0) continue;
                // An enemy killed earlier in this pass stays in the table and must be skipped.
                if (t.Enemy is { Active: false }) continue;
                if (t.Component is { Destroyed: true }) continue;
                // A 0.5 margin keeps fast targets inside the broad test.
                float reach = t.Bound + 0.5f;
                if (t.Pos.X + reach < minX || t.Pos.X - reach > maxX ||
                    t.Pos.Y + reach < minY || t.Pos.Y - reach > maxY) continue;
                // The earliest contact along the path wins, so a shot hits the first thing it
                // passes through.
                if (Collision.Swept(a, b, r, t.Prev, t.Pos, t.Shape, out float tt) && tt < bestT)
                { bestT = tt; best = ti; }
            }
            if (best < 0) continue;
            // Each shot hits at most one target.
            pool.Kill(i);
            var hit = Vec2.Lerp(a, b, bestT);
            ref var target = ref _targets[best];
            if (target.Enemy is not null) DamageEnemy(target.Enemy, pool.Damage[i], hit);
            else if (target.Component is not null) DamageComponent(target.Component, pool.Damage[i], hit);
        }
    }

    private void ResolveEnemyShots()
    {
        var p = Player;
        if (!p.Alive || _debugInvulnerable) return;
        var sphere = HitShape.Circle(Tuning.HitRadius);
        var pool = EnemyShots;
        for (int i = 0; i < pool.Count; i++)
        {
            // Immunity is checked after contact, so an immune player lets shots pass without using
            // them up.
            if (!Collision.Swept(pool.Prev[i], pool.Pos[i], pool.Radius[i], p.Prev, p.Pos, sphere, out _))
                continue;
            if (p.HasGeneralImmunity || p.IsRollImmune(Tuning, Rules.RollWindowBonusTicks)) continue;
            pool.Kill(i);
            DamagePlayer(p.Pos);
            // Once the player is destroyed, the remaining shots are left alone.
            if (!p.Alive) return;
        }
    }

    private void ResolveContacts()
    {
        var p = Player;
        if (!p.Alive || _debugInvulnerable || p.HasGeneralImmunity) return;
        var body = HitShape.Circle(Tuning.BodyRadius);
        foreach (var e in Enemies.Slots)
        {
            // Only contact-damage enemies that are on screen can ram.
            if (!e.Active || !e.Def.ContactDamage || e.Pos.Y > 16f) continue;
            if (!Collision.Overlap(p.Pos, body, e.Pos, e.Def.Shape)) continue;
            // A ram costs the enemy 12 health and the player one hit. At most one ram counts per
            // tick.
            DamageEnemy(e, 12f, e.Pos);
            DamagePlayer(p.Pos);
            return;
        }
        if (!Boss.Solid) return;
        foreach (var c in Boss.Components)
        {
            if (c.Destroyed) continue;
            if (!Collision.Overlap(p.Pos, body, Boss.WorldPos(c), c.Shape)) continue;
            DamagePlayer(p.Pos); // contact with the hull is a touch, not structural
            break;
        }
    }

    internal void DamageComponent(BossComponent c, float damage, Vec2 at)
    {
        if (c.Destroyed) return;
        // An invulnerable part takes no damage but still shows a deflect.
        if (!c.Vulnerable)
        {
            Emit(GameEventType.ArmourDeflect, at); // spent but unable to register
            return;
        }
        c.Health -= damage;
        c.HitFlashTicks = 4;
        Emit(GameEventType.EnemyHit, at, b: damage);
        // engine health is floored at zero
        if (c.Kind == BossPartKind.Engine && c.Health < 0f) c.Health = 0f;
        if (c.Health <= 0f) DestroyComponent(c);
    }

    private void DestroyComponent(BossComponent c)
    {
        if (c.Destroyed) return;
        c.Destroyed = true;
        c.Health = 0f;
        c.Vulnerable = false;
        long awarded = Score.AwardBoss(c.Score, Rules.ScoreScale);
        // The event carries the part's index in the boss's component list.
        int index = Array.IndexOf(Boss.Components, c);
        Emit(GameEventType.BossComponentDestroyed, Boss.WorldPos(c), index, awarded,
            c.Kind == BossPartKind.Core ? EffectSize.Huge : EffectSize.Large);
    }

    // ------------------------------------------------------------------
    private void RetireEnemies()
    {
        foreach (var e in Enemies.Slots)
        {
            if (!e.Active) continue;
            // Boats retire beyond fixed vertical bands. Other enemies get 30 ticks of grace so
            // they can enter from above the edge.
            bool gone = e.Def.Archetype == EnemyArchetype.PatrolBoat
                ? e.Pos.Y < -18f || e.Pos.Y > 21.5f
                : e.Age > 30 && Playfield.IsOutside(e.Pos, Playfield.RetireMargin);
            if (gone) Enemies.Release(e);
        }
    }

    // ------------------------------------------------------------------
    private void UpdatePlayer(in PlayerCommand cmd)
    {
        var p = Player;
        p.Prev = p.Pos;
        if (p.PostHitImmunity > 0) p.PostHitImmunity--;
        if (p.RespawnImmunity > 0) p.RespawnImmunity--;
        if (p.BombImmunity > 0) p.BombImmunity--;
        if (p.RollCooldown > 0) p.RollCooldown--;
        if (p.FireCooldown > 0) p.FireCooldown--;
        // RollTick is -1 when idle. Otherwise it counts up and ends the roll at RollTotalTicks.
        if (p.RollTick >= 0 && ++p.RollTick >= Tuning.RollTotalTicks) p.RollTick = -1;

        if (!p.Alive)
        {
            p.Velocity = Vec2.Zero;
            p.Firing = false;
            // A dead player respawns only while the session runs and lives remain.
            if (State == SessionState.Running && p.Lives > 0 && --p.RespawnTimer <= 0) Respawn();
            return;
        }
        if (State != SessionState.Running)
        {
            p.Velocity = Vec2.Zero;
            p.Firing = false;
            return;
        }

        // Diagonal input is capped at length 1, so it is not faster than straight input.
        var move = cmd.Move.LimitLength(1f);
        p.Focusing = cmd.Focus;
        float speed = cmd.Focus ? Tuning.FocusSpeed : Tuning.Speed;
        p.Velocity = move * speed;
        var next = p.Pos + p.Velocity * Ticks.Step;

        // a dodge roll adds this tick's share of the eased sideways burst on
        // top of normal movement
        if (p.RollDodge && p.RollTick > 0)
        {
            float total = Tuning.RollTotalTicks;
            float eased = EaseBurst(p.RollTick / total) -
                          EaseBurst((p.RollTick - 1f) / total);
            next += new Vec2(p.RollDir * Tuning.RollDodgeDistance * eased, 0f);
        }
        p.Pos = new Vec2(
            System.Math.Clamp(next.X, Playfield.PlayerMinU, Playfield.PlayerMaxU),
            System.Math.Clamp(next.Y, Playfield.PlayerMinV, Playfield.PlayerMaxV));

        // A roll starts after this tick's move and shifts the player from the next tick on. Only a
        // directional roll dodges sideways.
        if ((cmd.RollPressed || cmd.RollDir != 0) && p.RollCooldown == 0 && !p.Rolling)
        {
            p.RollTick = 0;
            p.RollCooldown = Tuning.RollCooldownTicks;
            p.RollDodge = cmd.RollDir != 0;
            p.RollDir = cmd.RollDir != 0 ? cmd.RollDir
                : p.Velocity.X < -0.1f ? -1 : 1;
            Emit(GameEventType.RollStarted, p.Pos, p.RollDir);
        }

        if (cmd.BombPressed && p.Bombs > 0) DetonateBomb();

        p.Firing = cmd.Fire;
        if (cmd.Fire && p.FireCooldown <= 0)
        {
            FirePlayerWeapon();
            p.FireCooldown = p.Weapon.CooldownTicks;
        }
    }

    /// <summary>
    /// Quadratic ease-out: 0 gives 0, 0.5 gives 0.75, and 1 gives 1.
    /// </summary>
    internal static float EaseBurst(float t) => 1f - (1f - t) * (1f - t);

    private void FirePlayerWeapon()
    {
        var p = Player;
        // The level is clamped before indexing, so an out-of-range WeaponLevel still picks a valid
        // level.
        var level = p.Weapon.Levels[System.Math.Clamp(p.WeaponLevel, 1, p.Weapon.MaxLevel) - 1];
        foreach (var m in level.Muzzles)
        {
            var dir = Vec2.Up.Rotated(-m.AngleDegrees * (MathF.PI / 180f));
            // Shots spawn 0.55 ahead of the player, can hit any enemy category, and last 60 ticks.
            PlayerShots.Spawn(
                p.Pos + new Vec2(m.OffsetU, 0.55f),
                dir * m.Speed,
                m.Radius, m.Damage, m.Style,
                TargetCategory.AllEnemies, lifeTicks: 60);
        }
        bool focus = p.WeaponLevel >= 4;
        Emit(GameEventType.PlayerFired, p.Pos, focus ? 1 : 0);
    }

    private void Respawn()
    {
        var p = Player;
        p.Alive = true;
        p.Pos = p.Prev = PlayerState.StartPosition;
        p.Armour = MaxArmour;
        p.RespawnImmunity = Tuning.RespawnImmunityTicks;
        p.PostHitImmunity = 0;
        p.RollTick = -1;
        p.RollCooldown = 0;
        // Tops bombs up to two, or to the aircraft's default if that is lower.
        p.Bombs = System.Math.Max(p.Bombs, System.Math.Min(2, Tuning.Bombs));
        Emit(GameEventType.PlayerRespawned, p.Pos);
    }

    private void DamagePlayer(Vec2 at)
    {
        var p = Player;
        // Immune, dead or debug-invulnerable players take nothing.
        if (!p.Alive || p.HasGeneralImmunity || _debugInvulnerable) return;
        Stats.HitsTaken++;
        Score.BreakChain();
        p.Armour--;
        Emit(GameEventType.PlayerHit, at, p.Armour);
        // Post-hit immunity is granted only when the hit is survived.
        if (p.Armour <= 0) DestroyPlayer();
        else p.PostHitImmunity = Tuning.PostHitImmunityTicks;
    }

    /// <summary>
    /// The cost of dying is a life and one weapon level — score, bombs and
    /// progress within the level are kept, so one slip never throws away a
    /// strong run.
    /// </summary>
    private void DestroyPlayer()
    {
        var p = Player;
        p.Alive = false;
        p.Lives--;
        p.Armour = 0;
        p.RollTick = -1;
        // The player loses a weapon level, but never drops below level 1.
        p.WeaponLevel = System.Math.Max(1, p.WeaponLevel - 1);
        p.RespawnTimer = Tuning.RespawnDelayTicks;
        Stats.Deaths++;
        Emit(GameEventType.PlayerDestroyed, p.Pos, size: EffectSize.Large);
        // Enemy shots are cleared, so the respawn does not land in a live pattern.
        ClearEnemyShots(p.Pos);
        // On the last life this arms the countdown that CheckGameOver reads.
        if (p.Lives <= 0) _gameOverTimer = Tuning.RespawnDelayTicks;
    }

    internal void DetonateBomb()
    {
        var p = Player;
        // Callers must check Bombs first. UpdatePlayer does.
        p.Bombs--;
        Stats.BombsUsed++;
        p.BombImmunity = Tuning.BombImmunityTicks;
        Emit(GameEventType.BombDetonated, p.Pos, size: EffectSize.Huge);
        ClearEnemyShots(p.Pos);

        foreach (var e in Enemies.Slots)
        {
            if (!e.Active || !Playfield.IsVisible(e.Pos, 0.5f)) continue;
            // Visible enemies take 40, but boss-flagged ones take at most their health times
            // BombDamageFraction.
            DamageEnemy(e, e.Def.Boss ? MathF.Min(40f, e.Def.Health * BossState.BombDamageFraction) : 40f, e.Pos);
        }
        // Only vulnerable boss parts are hurt, capped the same way.
        if (Boss.Solid)
            foreach (var c in Boss.Components)
                if (c.Vulnerable)
                    DamageComponent(c, MathF.Min(40f, c.MaxHealth * BossState.BombDamageFraction), Boss.WorldPos(c));
    }

    private void ClearEnemyShots(Vec2 at)
    {
        int cleared = EnemyShots.ClearAll();
        if (cleared > 0)
            Emit(GameEventType.BulletsCleared, at, cleared);
    }

    // ------------------------------------------------------------------
    private void UpdatePickups()
    {
        var p = Player;
        foreach (var pk in Pickups)
        {
            if (!pk.Active) continue;
            pk.Prev = pk.Pos;
            pk.Age++;
            // Pickups sink at 2.4 while swaying sideways.
            pk.Pos += new Vec2(MathF.Sin(pk.Age * 0.045f) * 2.2f, -2.4f) * Ticks.Step;
            if (p.Alive && Vec2.DistanceSquared(pk.Pos, p.Pos) <= Tuning.PickupRadius * Tuning.PickupRadius)
            {
                pk.Active = false;
                Stats.PickupsCollected++;
                int bonus = 0;
                switch (pk.Kind)
                {
                    case PickupKind.Shield:
                        // A full bar converts a pickup into a 1,000 bonus. The same holds for
                        // bombs and weapon level below.
                        if (p.Armour < MaxArmour) p.Armour = MaxArmour; else bonus = (int)Score.AwardBonus(1000);
                        break;
                    case PickupKind.Bomb:
                        if (p.Bombs < MaxBombs) p.Bombs++; else bonus = (int)Score.AwardBonus(1000);
                        break;
                    default:
                        if (p.WeaponLevel < p.Weapon.MaxLevel) p.WeaponLevel++; else bonus = (int)Score.AwardBonus(1000);
                        break;
                }
                Emit(GameEventType.PickupCollected, pk.Pos,
                    pk.Kind == PickupKind.Shield ? p.Armour : p.WeaponLevel,
                    bonus, surface: false, c: (int)pk.Kind);
            }
            else if (pk.Pos.Y < -17.5f)
                pk.Active = false;
        }
    }

    private void SpawnPickup(float u, PickupKind kind = PickupKind.Power)
        => SpawnPickupAt(new Vec2(u, Playfield.SpawnV), kind);

    private void SpawnPickupAt(Vec2 at, PickupKind kind)
    {
        // Takes the first free slot. With none free, the pickup is silently not spawned or
        // counted.
        foreach (var p in Pickups)
        {
            if (p.Active) continue;
            p.Active = true;
            p.Age = 0;
            p.Kind = kind;
            p.Pos = p.Prev = at;
            Stats.PickupsSpawned++;
            Emit(GameEventType.PickupSpawned, p.Pos, c: (int)kind);
            return;
        }
    }

    // ------------------------------------------------------------------
    public MissionResult BuildResult()
    {
        var thresholds = Mission.Medals;
        long score = Score.Score;
        bool cleared = State == SessionState.Complete;
        float bossSeconds = Stats.BossTicks / (float)Ticks.PerSecond;
        // The kill rate is kills over scoring spawns, or 0 if none spawned.
        float killRate = Stats.EnemiesSpawned > 0 ? (float)Stats.Kills / Stats.EnemiesSpawned : 0f;
        // All medals require a clear. Missions without a boss replace the boss time medal with a
        // no-bomb medal.
        var medals = new List<MedalInfo>
        {
            new(Medal.Bronze, "Bronze Wings", $"Score {thresholds.Bronze:N0}", cleared && score >= thresholds.Bronze),
            new(Medal.Silver, "Silver Wings", $"Score {thresholds.Silver:N0}", cleared && score >= thresholds.Silver),
            new(Medal.Gold, "Gold Wings", $"Score {thresholds.Gold:N0}", cleared && score >= thresholds.Gold),
            new(Medal.Unbroken, "Unbroken", "Complete without losing a life", cleared && Stats.Deaths == 0),
            Mission.HasBoss
                ? new(Medal.Stormbreaker, "Stormbreaker", $"Defeat {Mission.Boss!.Name} within {Mission.BossTimeMedalSeconds:0} s",
                    cleared && Stats.BossDefeated && bossSeconds <= Mission.BossTimeMedalSeconds)
                : new(Medal.Stormbreaker, "Guns Only", "Complete the stage without using a bomb", cleared && Stats.BombsUsed == 0),
            new(Medal.Marksman, "Marksman", "Destroy 85% of enemies", cleared && killRate >= 0.85f),
        };
        // A result is recorded unless debug was used or the mode is practice. Score Attack also
        // requires a clean run.
        bool record = !DebugUsed &&
            (Options.Mode != GameMode.ScoreAttack || CleanRun) &&
            Options.Mode != GameMode.Practice;
        return new MissionResult(Mission.Id, cleared, score, Score.KillScore, Score.BossScore,
            Score.BonusScore, Stats.Clone(), medals, CleanRun, record,
            Rules.Ruleset, Options.Mode, bossSeconds);
    }
}
