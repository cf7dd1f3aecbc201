using Stormbreak.Core.Math;

namespace Stormbreak.Core.Content;

/// <summary>
/// Explicit per-boss layout metadata. Every distinctive boss carries
/// its own data — preferred station distance + entry ratio, pattern-period
/// counts, per-part placement, and sway tuning — instead of relying on
/// Tempest defaults. Absence of a layout is valid: bosses without one retain the base
/// <see cref="BossPart"/> defaults.
///
/// This is a first-class content field — a
/// <see cref="MissionDefinition.Boss"/> carries its own layout, so the editor can build
/// and tune bosses for any boss capsule rather than only the built-in Tempest data.
/// <see cref="Tempest"/> remains the default and the graybox encounter's layout.
/// </summary>
public sealed record BossLayout
{
    public required string Name { get; init; }

    /// <summary>Preferred station distance along V for the entry lull.</summary>
    public float StationV { get; init; } = 10f;

    /// <summary>Entry fraction of the fixed V length — the threshold after which the boss commits.</summary>
    public float EntryV { get; init; } = 24f;

    /// <summary>
    /// Combat-motion sway amplitude for the lateral parts (wings). 2.4 u gives every
    /// sweeping wing enough breadth to slide the scene's green water well clear, so the
    /// boss and the terrain plainly read as separate things — the same rationale as
    /// <see cref="CoreSwayAmplitude"/>.
    /// </summary>
    public float SwayAmplitude { get; init; } = 2.4f;

    /// <summary>
    /// Heave amplitude for the central ship (hull and core, vertical sway only).
    /// 1.6 u puts the hull and core comfortably on the sky side of the horizon so a player can plainly see the boss
    /// is <b>above</b> the terrain rather than behind it; the sway keeps the motion readable (a breathing boss, not a
    /// correcting one) without risking the single-column motion rule, which constrains lateral wobble.
    /// The hull multiplies this by its own visual sway scale (see <c>BossController</c>).
    /// </summary>
    public float CoreSwayAmplitude { get; init; } = 1.6f;

    /// <summary>Whole-encounter health multiplier for bosses larger or smaller than Tempest by design.</summary>
    public float HealthScale { get; init; } = 1.0f;

    public required PartPlacement Hull { get; init; }
    public required PartPlacement Wing { get; init; }
    public required PartPlacement Turret { get; init; }
    public required PartPlacement Engine { get; init; }
    public required PartPlacement Core { get; init; }

    /// <summary>Mirror a placement across the boss centerline (negate X; axis-aware for capsules).</summary>
    public static PartPlacement Mirror(PartPlacement p) => new(
        MirrorX(p.Offset),
        p.Shape.Kind == ShapeKind.Capsule
            ? HitShape.Capsule(p.Shape.Radius, p.Shape.HalfLength, MirrorX(p.Shape.Axis))
            : p.Shape);

    private static Vec2 MirrorX(Vec2 v) => new(-v.X, v.Y);

    /// <summary>
    /// The Tempest's part geometry, relocated one time from the deleted base-part
    /// constants in BossEntity. Hull is a horizontal
    /// capsule along +X. The turret and exhaust anchor to the hull's ring mounts, which the
    /// controller sets LIVE from HullRearArc()/HullFrontArc() each fixed tick; the
    /// Offset constants (+3.75,-0.98 / +6.75,+0.3) are the graybox pose and carry the
    /// identical values, so a standalone/replay-test boss is unchanged.
    /// </summary>
    public static readonly BossLayout Tempest = new()
    {
        Name = nameof(Tempest),
        Hull = new PartPlacement(new Vec2(0, 0.6f), HitShape.HorizontalCapsule(1.5f, 4.5f)),
        Wing = new PartPlacement(new Vec2(7.88f, 1.65f), HitShape.HorizontalCapsule(0.45f, 1.95f)),
        // The generic circle was replaced with a named, readable ventral weapon; the gameplay know-how this relies
        // on is confined to the controller (one permanent home), the part keeps its shape, centre, and bullet anchor.
        Turret = new PartPlacement(new Vec2(3.75f, -0.98f), HitShape.Circle(0.88f)),
        // Axis-aware antiparallel exhaust plumes: the hull is a
        // horizontal capsule along +X, so the aft plumes aim -X with the engine centres
        // collinear and their separating plane spanwise.
        Engine = new PartPlacement(new Vec2(6.75f, 0.3f), HitShape.Capsule(0.75f, 0.62f, Vec2.Up)),
        // Offset y = -1.2: keeps the core (the boss commit trigger — BossEntity.CenterLine is its y) well above the water.
        Core = new PartPlacement(new Vec2(0f, -1.2f), HitShape.Circle(1.12f)),
    };
}
