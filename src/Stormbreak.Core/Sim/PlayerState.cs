/*
 * Holds the mutable state of the single player aircraft. Countdown fields such as the cooldowns,
 * immunity counters and respawn timer are plain ints for the simulation to step.
 */
using Stormbreak.Core.Content;
using Stormbreak.Core.Math;

namespace Stormbreak.Core.Sim;

public sealed class PlayerState
{
    public static readonly Vec2 StartPosition = new(0f, -11f);

    public EntityId Id = new(0, 1);
    public Vec2 Pos, Prev, Velocity;
    public int Armour;
    public int Lives;
    public bool Alive = true;

    public WeaponDefinition Weapon = ContentDb.Cannon;
    public int WeaponLevel = 1;
    public int FireCooldown;
    public bool Firing;
    public bool Focusing;

    /// <summary>Tick index within the roll, or -1 when not rolling.</summary>
    public int RollTick = -1;
    public int RollDir = 1;
    public bool RollDodge;
    public int RollCooldown;

    public int PostHitImmunity;
    public int RespawnImmunity;
    public int BombImmunity;
    public int Bombs;
    public int RespawnTimer;

    /// <summary>True while the current roll tick lies in the aircraft's immune window, widened
    /// by <paramref name="bonusTicks"/>.</summary>
    public bool IsRollImmune(AircraftTuning t, int bonusTicks)
    {
        // A RollTick of -1 marks "not rolling", so no roll immunity applies outside a roll.
        if (RollTick < 0) return false;
        // The bonus is split across both ends, with the smaller half taken from the start. Start
        // is clamped at tick 0.
        int start = System.Math.Max(0, t.RollImmuneStartTick - bonusTicks / 2);
        // Any odd tick goes to the end. With start 4, end 10 and bonus 3, the start becomes 3 and
        // the end 12, so ticks 3 to 11 are immune.
        int end = t.RollImmuneEndTick + (bonusTicks + 1) / 2;
        return RollTick >= start && RollTick < end;
    }

    public bool Rolling => RollTick >= 0;
    /// <summary>
    /// True if any of the three immunity counters is still positive, whether or not a roll is in
    /// progress.
    /// </summary>
    public bool HasGeneralImmunity => PostHitImmunity > 0 || RespawnImmunity > 0 || BombImmunity > 0;
}
