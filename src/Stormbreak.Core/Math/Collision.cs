namespace Stormbreak.Core.Math;

/// <summary>Circle and capsule tests for the simulation's hit checks.</summary>
public static class Collision
{
    /// <summary>
    /// A circle of <paramref name="radius"/> moving from <paramref name="a"/> to <paramref name="b"/>
    /// against a shape moving from <paramref name="targetPrev"/> to <paramref name="targetPos"/> over
    /// the same tick. On a hit, <paramref name="t"/> is the time of first contact in [0, 1].
    /// </summary>
    public static bool Swept(Vec2 a, Vec2 b, float radius, Vec2 targetPrev, Vec2 targetPos, HitShape shape, out float t)
    {
        // In the target's frame the circle runs from p0 to p1 against a still shape at the origin.
        Vec2 p0 = a - targetPrev, d = (b - targetPos) - p0;
        // A circle gets a placeholder +X axis with zero half-length, so the capsule maths below
        // reduces to the circle case.
        Vec2 axis = shape.Kind == ShapeKind.Capsule ? shape.Axis : new Vec2(1f, 0f);
        float hl = shape.Kind == ShapeKind.Capsule ? shape.HalfLength : 0f;
        // The target is grown by the mover's radius, so the mover is treated as a point against
        // that enlarged shape.
        float r = radius + shape.Radius;
        // Local frame: u along the axis, w across it.
        float u0 = Vec2.Dot(p0, axis), w0 = p0.X * -axis.Y + p0.Y * axis.X;
        float du = Vec2.Dot(d, axis), dw = d.X * -axis.Y + d.Y * axis.X;
        // Already touching at the start of the tick counts as contact at t = 0.
        t = 0f;
        float cu = System.Math.Clamp(u0, -hl, hl);
        if ((u0 - cu) * (u0 - cu) + w0 * w0 <= r * r) return true;

        // The hit circle at one end of the core. For a circle, this is the whole shape.
        float best = RayCircle(u0 - hl, w0, du, dw, r, out float tc) ? tc : float.MaxValue;
        if (hl > 0f)
        {
            // a capsule adds its other end cap and its two long sides
            if (RayCircle(u0 + hl, w0, du, dw, r, out tc)) best = MathF.Min(best, tc);
            // Motion parallel to the axis never crosses a side line, and skipping it avoids
            // dividing by zero.
            if (dw != 0f)
            {
                // These are the times w reaches +r and -r. Side keeps only those inside the tick
                // and within the core's span.
                Side((r - w0) / dw);
                Side((-r - w0) / dw);
            }
        }
        void Side(float ts)
        {
            if (ts >= 0f && ts <= 1f && MathF.Abs(u0 + du * ts) <= hl) best = MathF.Min(best, ts);
        }
        // best is still float.MaxValue when nothing was hit.
        if (best > 1f) return false;
        t = best;
        return true;
    }

    // Earliest t in [0, 1] at which (x + dx t, y + dy t) is r from the origin.
    private static bool RayCircle(float x, float y, float dx, float dy, float r, out float t)
    {
        t = 0f;
        float aa = dx * dx + dy * dy;
        // No relative motion means no entry, because a start-of-tick overlap was already handled.
        if (aa <= 0f) return false;
        float bb = x * dx + y * dy, cc = x * x + y * y - r * r;
        float disc = bb * bb - aa * cc;
        if (disc < 0f) return false;
        // This is the smaller root, the entry time. A negative value means the point is moving
        // away, since it started outside.
        t = (-bb - MathF.Sqrt(disc)) / aa;
        return t >= 0f && t <= 1f;
    }

    /// <summary>True when two shapes at the given centres touch.</summary>
    public static bool Overlap(Vec2 posA, HitShape shapeA, Vec2 posB, HitShape shapeB)
    {
        var (a0, a1) = Core(posA, shapeA);
        var (b0, b1) = Core(posB, shapeB);
        float r = shapeA.Radius + shapeB.Radius;
        // Strict < 0 accepts only proper crossings of the two core segments. Touching or collinear
        // cores fall through to the distance test.
        if (Cross(a1 - a0, b0 - a0) * Cross(a1 - a0, b1 - a0) < 0f &&
            Cross(b1 - b0, a0 - b0) * Cross(b1 - b0, a1 - b0) < 0f) return true;
        // Otherwise the closest approach of two segments lies at one of their endpoints.
        float d = MathF.Min(MathF.Min(PointSegment(a0, b0, b1), PointSegment(a1, b0, b1)),
                            MathF.Min(PointSegment(b0, a0, a1), PointSegment(b1, a0, a1)));
        // Squared values on both sides. Circles of radius 1 and 2 with centres 3 apart give 9 <=
        // 9, so they touch.
        return d <= r * r;
    }

    private static (Vec2, Vec2) Core(Vec2 pos, HitShape s) => s.Kind == ShapeKind.Capsule
        ? (pos - s.Axis * s.HalfLength, pos + s.Axis * s.HalfLength) : (pos, pos);

    private static float Cross(Vec2 a, Vec2 b) => a.X * b.Y - a.Y * b.X;

    // Squared distance from p to the segment a-b.
    private static float PointSegment(Vec2 p, Vec2 a, Vec2 b)
    {
        Vec2 ab = b - a;
        float len = ab.LengthSquared;
        // A zero-length segment, such as a circle's core, is measured from its single point.
        float k = len > 0f ? System.Math.Clamp(Vec2.Dot(p - a, ab) / len, 0f, 1f) : 0f;
        return Vec2.DistanceSquared(p, a + ab * k);
    }
}
