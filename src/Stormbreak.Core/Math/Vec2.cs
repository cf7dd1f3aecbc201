namespace Stormbreak.Core.Math;

/// <summary>A playfield vector: X across the screen (u), Y up the screen (v).</summary>
public readonly record struct Vec2(float X, float Y)
{
    public static readonly Vec2 Zero = new(0f, 0f);
    /// <summary>
    /// Up is +Y, because Y grows up the screen.
    /// </summary>
    public static readonly Vec2 Up = new(0f, 1f);
    public static readonly Vec2 Down = new(0f, -1f);

    public float LengthSquared => X * X + Y * Y;
    public float Length => MathF.Sqrt(LengthSquared);

    /// <summary>The unit vector along this one, or zero for a zero vector.</summary>
    public Vec2 Normalized()
    {
        float len = Length;
        // Lengths at or below 1e-6 give Zero instead of blowing up the components.
        return len > 1e-6f ? new Vec2(X / len, Y / len) : Zero;
    }

    /// <summary>Rotated counter-clockwise by <paramref name="radians"/>.</summary>
    public Vec2 Rotated(float radians)
    {
        // With Y up, a positive angle turns counter-clockwise on screen.
        float c = MathF.Cos(radians), s = MathF.Sin(radians);
        return new Vec2(X * c - Y * s, X * s + Y * c);
    }

    /// <summary>This vector, shortened to <paramref name="max"/> when it is longer.</summary>
    public Vec2 LimitLength(float max)
    {
        float len = Length;
        // A zero vector comes back unchanged. A length of 5 with max 2 scales by 0.4.
        return len > max && len > 0f ? this * (max / len) : this;
    }

    public static float Dot(Vec2 a, Vec2 b) => a.X * b.X + a.Y * b.Y;
    /// <summary>
    /// Squared, to compare against r * r without a square root.
    /// </summary>
    public static float DistanceSquared(Vec2 a, Vec2 b) => (a - b).LengthSquared;
    /// <summary>
    /// t is not clamped; t = 2 extrapolates past b.
    /// </summary>
    public static Vec2 Lerp(Vec2 a, Vec2 b, float t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    /// <summary>The unit vector at <paramref name="radians"/> counter-clockwise from +X.</summary>
    public static Vec2 FromAngle(float radians) => new(MathF.Cos(radians), MathF.Sin(radians));

    public static Vec2 operator +(Vec2 a, Vec2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vec2 operator -(Vec2 a) => new(-a.X, -a.Y);
    public static Vec2 operator *(Vec2 a, float k) => new(a.X * k, a.Y * k);
    /// <summary>
    /// Both operand orders exist, so scalar-first expressions also compile.
    /// </summary>
    public static Vec2 operator *(float k, Vec2 a) => new(a.X * k, a.Y * k);
    /// <summary>
    /// Dividing by zero follows float rules and yields infinities or NaN.
    /// </summary>
    public static Vec2 operator /(Vec2 a, float k) => new(a.X / k, a.Y / k);
}
