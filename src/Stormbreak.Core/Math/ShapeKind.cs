/*
 * Names the two hit-shape kinds, circle and capsule, as byte values.
 */
namespace Stormbreak.Core.Math;

public enum ShapeKind : byte
{
    Circle = 0,
    Capsule = 1,
}
