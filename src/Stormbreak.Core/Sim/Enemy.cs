using Stormbreak.Core.Content;
using Stormbreak.Core.Math;

namespace Stormbreak.Core.Sim;

// One slot of the enemy pool: identity, lifecycle, motion,
// health, old+new position for interpolation, and the per-enemy parameters the
// archetype behaviours need.
public sealed class Enemy
{
    public EntityId Id;
    public bool Active;
    public EnemyState State;
    public int StateTick;
    public int Age;
    public Vec2 Pos, Prev, Vel;
    public float Health;
    /// <summary>
    /// A non-null default, so a slot always has a definition before its first spawn.
    /// </summary>
    public EnemyDefinition Def = ContentDb.Interceptor;
    public bool Surface => Def.Category == TargetCategory.EnemySurface;

    // ---- pattern parameters ---------------------------------------------
    public int Path;               // approach path: interceptors weave on 0, slant otherwise
    public float Mirror = 1f;      // ±1 left/right mirror
    public float HoldV;            // height at which the approach ends
    public Vec2 AimDir = Vec2.Down; // aim direction (unit length)
    public float Facing;            // radians
    public int ShotsFired;         // repeating-attack shot counter
    public int CyclesDone;         // attack cycles completed
    /// <summary>
    /// -1 means not yet engaged. CommonAttackCycle treats a negative value as still engaged.
    /// </summary>
    public int EngagedAt = -1;     // Age at which it arrived and engaged
    public Vec2 Slot;              // station it moves to (a diver's dive target)
    /// <summary>
    /// CountAlive groups enemies by this value.
    /// </summary>
    public int SectionSerial;      // which section spawned it
    public int HitFlashTicks;
    public float Spin;             // roll/spin angle, rad
}
