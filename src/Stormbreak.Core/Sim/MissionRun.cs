/*
 * Run-level types: the session outcome, the pickup kinds, a numbered list of game event types, and
 * PlayerCommand, a bundle of player inputs that uses Vec2 from Math.
 */
using Stormbreak.Core.Math;

namespace Stormbreak.Core.Sim;

public enum SessionState : byte
{
    Running = 0,
    GameOver = 1,
    Complete = 2,
}

/// <summary>
/// Starfall names PickupKind.Power directly in its PowerUp event.
/// </summary>
public enum PickupKind : byte
{
    Power = 0,
    Shield = 1,
    Bomb = 2,
}

/// <summary>
/// Values are explicit and run contiguously from 0 to 25. A new type appended as 26 leaves every
/// existing number unchanged.
/// </summary>
public enum GameEventType : byte
{
    PlayerFired = 0,
    EnemyFired = 1,
    EnemyHit = 2,
    ArmourDeflect = 3,
    EnemyDestroyed = 4,
    PlayerHit = 5,
    PlayerDestroyed = 6,
    PlayerRespawned = 7,
    RollStarted = 8,
    BombDetonated = 9,
    BulletsCleared = 10,
    PickupCollected = 11,
    PickupSpawned = 12,
    TelegraphStarted = 13,
    BossWarning = 14,
    BossPhaseChanged = 15,
    BossComponentDestroyed = 16,
    BossDefeated = 17,
    BossEscaped = 18,
    SectionStarted = 19,
    CheckpointReached = 20,
    WeatherChanged = 21,
    MissionComplete = 22,
    MissionFailed = 23,
    MultiplierChanged = 24,
    ScoreAwarded = 25,
}

/// <summary>
/// A mutable struct, so assigning it copies all six fields. A change made to a copy never reaches
/// the original. RollDir is an sbyte, which limits it to -128 through 127.
/// </summary>
public struct PlayerCommand
{
    public Vec2 Move;
    public bool Fire;
    public bool Focus;
    public bool RollPressed;
    public sbyte RollDir;
    public bool BombPressed;
}
