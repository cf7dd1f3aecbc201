/*
 * Holds the authored stats of one field enemy and chooses the attack it uses on each attack cycle.
 * If no attack list is authored, the flat shot fields are bundled into one attack that every cycle
 * repeats.
 */
using System.Collections.Generic;
using Stormbreak.Core.Math;
using Stormbreak.Core.Sim;

namespace Stormbreak.Core.Content;

/// <summary>Authored field enemy with fixed cooldown-driven attack behavior.</summary>
public sealed record EnemyDefinition
{
    public required string Id { get; init; }
    public required EnemyArchetype Archetype { get; init; }
    public TargetCategory Category { get; init; } = TargetCategory.EnemyAircraft;
    public float Health { get; init; }
    public HitShape Shape { get; init; }
    public int Score { get; init; }
    /// <summary>
    /// A score of zero or below counts as awarding nothing.
    /// </summary>
    public bool AwardsScore => Score > 0;
    public bool ContactDamage { get; init; } = true;
    public float Speed { get; init; }
    public int TelegraphTicks { get; init; }
    public int BurstCount { get; init; } = 1;
    public int BurstSpacingTicks { get; init; } = 6;
    public int RecoverTicks { get; init; } = 30;
    public int AttackCycles { get; init; } = 1;
    public int EngageTicks { get; init; }
    public AimRule Aim { get; init; }
    public float ShotSpeed { get; init; }
    public float ShotRadius { get; init; } = 0.22f;
    public ProjectileStyle ShotStyle { get; init; } = ProjectileStyle.EnemyOrb;
    public int FanCount { get; init; } = 1;
    public float FanArcDegrees { get; init; }
    public EffectSize DeathSize { get; init; } = EffectSize.Medium;
    public float SpinDegrees { get; init; }
    public float DiveSpeed { get; init; }
    /// <summary>
    /// Empty by default, which makes AttackFor fall back to the flat shot fields above.
    /// </summary>
    public IReadOnlyList<EnemyAttack> Attacks { get; init; } = System.Array.Empty<EnemyAttack>();
    public bool Boss => Archetype == EnemyArchetype.MiniBoss;

    /// <summary>
    /// Rotates through Attacks by modulo, so with three attacks cycle 4 uses index 1. The cycle
    /// must be non-negative, because % keeps the sign of the dividend.
    /// </summary>
    public EnemyAttack AttackFor(int cycle) => Attacks.Count > 0
        ? Attacks[cycle % Attacks.Count]
        : new EnemyAttack(
            Aim,
            TelegraphTicks,
            BurstCount,
            BurstSpacingTicks,
            RecoverTicks,
            ShotSpeed,
            ShotRadius,
            ShotStyle,
            FanCount,
            FanArcDegrees,
            SpinDegrees);
}
