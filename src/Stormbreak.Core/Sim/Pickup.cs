/*
 * Holds one pickup's state: an active flag, its kind, current and previous positions, and age.
 */
using Stormbreak.Core.Math;

namespace Stormbreak.Core.Sim;

public sealed class Pickup
{
    public bool Active;
    public PickupKind Kind;
    public Vec2 Pos, Prev;
    public int Age;
}
