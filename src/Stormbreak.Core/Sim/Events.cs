using Stormbreak.Core.Math;

namespace Stormbreak.Core.Sim;

// One gameplay happening, for the event pipeline. A, B and C carry
// event-specific data; Entity carries the subject. Unused fields stay
// zero/default.
public readonly record struct GameEvent(
    GameEventType Type,
    int Tick,
    Vec2 Position,
    int A = 0,
    float B = 0f,
    EffectSize Size = EffectSize.Small,
    bool Surface = false,
    EntityId Entity = default,
    int C = 0);
