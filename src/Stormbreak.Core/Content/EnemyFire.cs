/*
 * Declares byte-sized enums with explicit, stable numeric values for enemy aiming rules and enemy
 * archetypes.
 */
namespace Stormbreak.Core.Content;

public enum AimRule : byte
{
    LockAtTelegraphStart = 0,
    LockAtRelease = 1,
    FixedPattern = 2,
    AimedFan = 3,
    Spiral = 4,
}

public enum EnemyArchetype : byte
{
    Interceptor = 0,
    TorpedoBomber = 1,
    PatrolBoat = 2,
    Diver = 3,
    Strafer = 4,
    MiniBoss = 5,
}
