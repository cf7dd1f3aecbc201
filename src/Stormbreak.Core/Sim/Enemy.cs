using Stormbreak.Core.Content;
using Stormbreak.Core.Math;

namespace Stormbreak.Core.Sim;

// One slot of the enemy pool: identity, lifecycle, motion,
// health, old+new position for interpolation, and the per-enemy parameters the
// approved pattern templates need.
public sealed class Enemy
{
    public EntityId Id;
    public bool Active;
    public EnemyState State;
    public int StateTick;
    public int Age;
    public Vec2 Pos, Prev, Vel;
    public float Health;
    public EnemyDefinition Def = ContentDb.Interceptor;
    public bool Surface => Def.Category == TargetCategory.EnemySurface;

    // ---- pattern parameters ---------------------------------------------
    public int Path;               // straight-flyer headings: 0..NumPaths-1
    public float Mirror = 1f;      // ±1 left/right mirror
    public float HoldV;            // swoop hold speed
    public Vec2 AimDir = Vec2.Down; // straight-flyer aim direction (fixed units/tick)
    public float Facing;            // radians
    public int ShotsFired;         // repeating-attack shot counter
    public int CyclesDone;         // loop-to-entry cycle counter (bounded)
    public int EngagedAt = -1;     // entry/loop: fixed tick the motion engaged
    public Vec2 Slot;              // the entry-attack position it holds
    public int SectionSerial;      // which section spawned it
    public int HitFlashTicks;
    public float Spin;             // roll/spin angle, rad
}
