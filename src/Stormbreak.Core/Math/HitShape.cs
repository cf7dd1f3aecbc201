namespace Stormbreak.Core.Math;

/// <summary>
/// A hit area about an entity's centre: a circle, or a capsule whose core segment runs
/// <see cref="HalfLength"/> each way along the unit <see cref="Axis"/>.
/// </summary>
public readonly record struct HitShape(ShapeKind Kind, float Radius, float HalfLength, Vec2 Axis)
{
    /// <summary>Radius of the circle about the centre that holds the whole shape.</summary>
    public float BoundingRadius => Radius + HalfLength;

    /// <summary>
    /// Collision ignores the axis of a circle; +X is only a placeholder.
    /// </summary>
    public static HitShape Circle(float radius) => new(ShapeKind.Circle, radius, 0f, new Vec2(1f, 0f));

    /// <summary>
    /// The axis is normalised, so any length works. Capsule(0.8, 3.4, Vec2.Up) has a bounding
    /// radius of 4.2.
    /// </summary>
    public static HitShape Capsule(float radius, float halfLength, Vec2 axis) =>
        new(ShapeKind.Capsule, radius, halfLength, axis.Normalized());

    /// <summary>A capsule lying across the screen, along +X.</summary>
    public static HitShape HorizontalCapsule(float radius, float halfLength) =>
        Capsule(radius, halfLength, new Vec2(1f, 0f));
}
