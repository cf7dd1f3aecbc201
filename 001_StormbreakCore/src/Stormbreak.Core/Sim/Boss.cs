using Stormbreak.Core.Content;
using Stormbreak.Core.Math;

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

public enum CoreCycle : byte
{
    Telegraph = 0,
    Sweep = 1,
    Open = 2,
}
