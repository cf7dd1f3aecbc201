/*
 * Holds a multi-part boss's mutable state: phase and transition counters, position, a core
 * open/close cycle and eight components built from a BossLayout. Left-side parts are mirrored
 * copies of the layout's right-side parts, and turret, engine and core health is multiplied by
 * HealthScale. Hull and wings get no MaxHealth or score. UpdateVulnerability decides which parts
 * can be hit from the current phase, transition and core state, so it has to run again after any
 * of those change. ProgressRemaining folds the remaining health into a 0–1 value split into
 * thirds.
 */
using Stormbreak.Core.Content;
using Stormbreak.Core.Math;

namespace Stormbreak.Core.Sim;

/// <summary>
/// The init-only properties are fixed at construction. Health, Destroyed, Vulnerable and
/// HitFlashTicks are mutable fields, restored by BossState.Reset.
/// </summary>
public sealed class BossComponent
{
    public required string Name { get; init; }
    public required BossPartKind Kind { get; init; }
    public required Vec2 Offset { get; init; }
    public required HitShape Shape { get; init; }
    public float MaxHealth { get; init; }
    public float Health;
    public bool Destroyed;
    public bool Vulnerable;
    public int Score { get; init; }
    public int HitFlashTicks;
    public bool BlocksShots => !Destroyed;
    public EntityId Id;
}

public sealed class BossState
{
    public const float TurretHealth = 140f;
    public const float EngineHealth = 200f;
    public const float CoreHealth   = 380f;
    /// <summary>
    /// ProgressRemaining counts the engine stage as done once combined engine damage reaches this.
    /// At HealthScale 1 that is below the 400 the two engines hold together.
    /// </summary>
    public const float EngineDamageRequired = 340f;
    public const int ArrivalTicks = 240;
    public const int TransitionTicks = 100;
    public const int DefeatTicks = 240;
    public const float BombDamageFraction = 0.06f;

    /// <summary>
    /// The parameterless constructor uses the Tempest layout.
    /// </summary>
    public BossState() : this(BossLayout.Tempest) { }
    public BossState(BossLayout layout)
    {
        Layout = layout;
        var wing = BossLayout.Mirror(layout.Wing);
        var turr = BossLayout.Mirror(layout.Turret);
        var eng = BossLayout.Mirror(layout.Engine);
        Hull = new BossComponent { Name = "hull", Kind = BossPartKind.Hull, Offset = layout.Hull.Offset, Shape = layout.Hull.Shape };
        WingL   = new BossComponent { Name = "wing_l", Kind = BossPartKind.Wing, Offset = wing.Offset, Shape = wing.Shape };
        WingR   = new BossComponent { Name = "wing_r", Kind = BossPartKind.Wing, Offset = layout.Wing.Offset, Shape = layout.Wing.Shape };
        TurretL = new BossComponent { Name = "turret_l", Kind = BossPartKind.Turret, Offset = turr.Offset, Shape = turr.Shape, MaxHealth = TurretHealth * layout.HealthScale, Score = 2000 };
        TurretR = new BossComponent { Name = "turret_r", Kind = BossPartKind.Turret, Offset = layout.Turret.Offset, Shape = layout.Turret.Shape, MaxHealth = TurretHealth * layout.HealthScale, Score = 2000 };
        EngineL = new BossComponent { Name = "engine_l", Kind = BossPartKind.Engine, Offset = eng.Offset, Shape = eng.Shape, MaxHealth = EngineHealth * layout.HealthScale, Score = 3000 };
        EngineR = new BossComponent { Name = "engine_r", Kind = BossPartKind.Engine, Offset = layout.Engine.Offset, Shape = layout.Engine.Shape, MaxHealth = EngineHealth * layout.HealthScale, Score = 3000 };
        CoreComp = new BossComponent { Name = "core", Kind = BossPartKind.Core, Offset = layout.Core.Offset, Shape = layout.Core.Shape, MaxHealth = CoreHealth * layout.HealthScale, Score = 10000 };
        // The order matters: the core comes first, then the turrets and engines. Anything that
        // takes the first vulnerable entry, such as the autopilot, prefers parts in this order.
        // Ids run from 1000 (core) to 1007 (wing_r), all with generation 1.
        Components = new[] { CoreComp, TurretL, TurretR, EngineL, EngineR, Hull, WingL, WingR };
        for (int i = 0; i < Components.Length; i++) Components[i].Id = new EntityId(1000 + i, 1);
        // Reset copies MaxHealth into Health, so it must run after every component is created.
        Reset();
    }

    public string Name => Layout.Name;
    public BossPhase Phase = BossPhase.Inactive;
    public int PhaseTick;
    public int TransitionRemaining;
    public BossPhase PendingPhase;
    public int TotalTicks;
    public Vec2 Pos, Prev;
    public CoreCycle Core = CoreCycle.Telegraph;
    public int CoreTick;
    public int AttackSerial;
    public float SweepAngle;
    public int LaneSide = -1;
    public int LaneTelegraphTick = -1000;
    public int PhaseChanges;
    public int SwayTick;

    /// <summary>
    /// Solid lists only four phases, while Active covers every phase except Inactive, Defeated and
    /// Escaped.
    /// </summary>
    public bool Active => Phase is not (BossPhase.Inactive or BossPhase.Defeated or BossPhase.Escaped);
    public bool InTransition => TransitionRemaining > 0;
    public bool Solid => Phase is BossPhase.Arrival or BossPhase.DefensiveScreen or BossPhase.EngineAssault or BossPhase.CoreExposure;

    public readonly BossComponent Hull, WingL, WingR, TurretL, TurretR, EngineL, EngineR, CoreComp;
    public readonly BossComponent[] Components;

    public BossLayout Layout { get; }

    /// <summary>
    /// Sums the damage taken by both engines. For example, left at 50/200 and right untouched gives
    /// 150.
    /// </summary>
    public float EngineDamageDealt => (EngineL.MaxHealth - EngineL.Health) + (EngineR.MaxHealth - EngineR.Health);

    public void Reset()
    {
        Phase = BossPhase.Inactive;
        PhaseTick = TransitionRemaining = TotalTicks = CoreTick = AttackSerial = SwayTick = PhaseChanges = 0;
        LaneTelegraphTick = -1000;
        SweepAngle = 0;
        LaneSide = -1;
        Core = CoreCycle.Telegraph;
        // Pos and Prev start equal, so WorldPrev matches WorldPos until something moves the boss.
        Pos = Prev = new Vec2(0, Layout.EntryV);
        foreach (var c in Components)
        {
            c.Health = c.MaxHealth;
            c.Destroyed = false;
            c.Vulnerable = false;
            c.HitFlashTicks = 0;
        }
    }

    public Vec2 WorldPos(BossComponent c) => Pos + c.Offset;
    public Vec2 WorldPrev(BossComponent c) => Prev + c.Offset;

    public void UpdateVulnerability()
    {
        // Everything is cleared first, and nothing is armed while a transition is counting down.
        bool armed = !InTransition;
        foreach (var c in Components) c.Vulnerable = false;
        if (!armed) return;
        switch (Phase)
        {
            case BossPhase.DefensiveScreen:
                TurretL.Vulnerable = !TurretL.Destroyed;
                TurretR.Vulnerable = !TurretR.Destroyed;
                break;
            case BossPhase.EngineAssault:
                EngineL.Vulnerable = !EngineL.Destroyed;
                EngineR.Vulnerable = !EngineR.Destroyed;
                break;
            case BossPhase.CoreExposure:
                // The core can only be hit while the core cycle is Open.
                CoreComp.Vulnerable = Core == CoreCycle.Open && !CoreComp.Destroyed;
                break;
        }
    }

    public float ProgressRemaining()
    {
        // The defensive screen maps to 2/3–1, the engine assault to 1/3–2/3 and core exposure to
        // 0–1/3. For example, turrets at 70/140 and 140/140 give tFrac 0.75, which returns 2.75/3
        // ≈ 0.92.
        float tFrac = (TurretL.Health + TurretR.Health) / (TurretL.MaxHealth + TurretR.MaxHealth);
        float eFrac = MathF.Max(0f, EngineDamageRequired - EngineDamageDealt) / EngineDamageRequired;
        float cFrac = CoreComp.Health / CoreComp.MaxHealth;
        return Phase switch
        {
            BossPhase.Inactive => 1f,
            BossPhase.Arrival => 1f,
            BossPhase.DefensiveScreen => (2 + tFrac) / 3f,
            BossPhase.EngineAssault => (1 + eFrac) / 3f,
            BossPhase.CoreExposure => cFrac / 3f,
            _ => 0f,
        };
    }
}
