namespace Stormbreak.Core.Content;

/// <summary>
/// One enemy pattern.
/// The simulation reads nothing but these, so a new pattern is data, never a code change.
/// Names and the roster live in <see cref="ContentDb"/>; the closed vocabulary is code.
/// </summary>
public readonly record struct EnemyAttack(AimRule Aim, int Telegraph, int Burst, int Spacing, int Recover, float ShotSpeed, float ShotRadius = 0.22f, ProjectileStyle Style = ProjectileStyle.EnemyOrb, int Fan = 1, float Arc = 0f, float SpinDegrees = 0f, string? Launch = null);
