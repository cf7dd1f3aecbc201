/*
 * Enums shared by the combat code: projectile styles in Content, and in Sim the faction,
 * combinable target categories, the enemy behaviour state and effect sizes. System is imported for
 * the Flags attribute.
 */
using System;
using Stormbreak.Core.Content;
using Stormbreak.Core.Math;

namespace Stormbreak.Core.Content
{
    public enum ProjectileStyle : byte
    {
        PlayerFocus = 0,
        PlayerSpread = 1,
        EnemyOrb = 2,
        EnemyNeedle = 3,
        EnemyFlak = 4,
    }
}

namespace Stormbreak.Core.Sim
{
    public enum Faction : byte
    {
        Player = 0,
        Enemy = 1,
    }

    /// <summary>
    /// Each value is a distinct power of two, so categories combine with |. AllEnemies is 2|4|8 =
    /// 14, and None (0) gives zero in any bitwise test.
    /// </summary>
    [Flags]
    public enum TargetCategory : ushort
    {
        None = 0,
        Player = 1,
        EnemyAircraft = 2,
        EnemySurface = 4,
        EnemyComponent = 8,
        PlayerProjectile = 16,
        EnemyProjectile = 32,
        Pickup = 64,
        AllEnemies = EnemyAircraft | EnemySurface | EnemyComponent,
    }

    public enum EnemyState : byte
    {
        Approach = 0,
        Telegraph = 1,
        Attack = 2,
        Recover = 3,
        Exit = 4,
        Reposition = 5,
    }

    public enum EffectSize : byte
    {
        Small = 0,
        Medium = 1,
        Large = 2,
        Huge = 3,
    }
}
