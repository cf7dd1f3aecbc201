/*
 * Byte-sized enums that describe a boss: its five part kinds, its phases from Inactive through
 * Escaped, its eight component slots and a three-step core cycle.
 */
namespace Stormbreak.Core.Sim;

public enum BossPartKind : byte
{
    Hull = 0,
    Wing = 1,
    Turret = 2,
    Engine = 3,
    Core = 4,
}

public enum BossPhase : byte
{
    Inactive = 0,
    Arrival = 1,
    DefensiveScreen = 2,
    EngineAssault = 3,
    CoreExposure = 4,
    Defeat = 5,
    Defeated = 6,
    Escaping = 7,
    Escaped = 8,
}

/// <summary>A boss part by its index in <see cref="BossState.Components"/>.</summary>
public enum BossComponentKind : byte
{
    /// <summary>
    /// These values double as indices into BossState.Components, so reordering them moves parts to
    /// different slots.
    /// </summary>
    Core = 0,
    TurretL = 1,
    TurretR = 2,
    EngineL = 3,
    EngineR = 4,
    Hull = 5,
    WingL = 6,
    WingR = 7,
}

public enum CoreCycle : byte
{
    Telegraph = 0,
    Sweep = 1,
    Open = 2,
}
