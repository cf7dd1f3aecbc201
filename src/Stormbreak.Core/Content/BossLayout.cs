using Stormbreak.Core.Math;

namespace Stormbreak.Core.Content;

/// <summary>
/// Explicit per-boss layout metadata. Every distinctive boss carries
/// its own data — station and entry heights, per-part placement, sway
/// tuning and a health scale — instead of relying on Tempest defaults.
///
/// This is a content field — a <see cref="MissionDefinition.Boss"/> carries
/// its own layout, tuned from the built-in Tempest data.
/// <see cref="Tempest"/> remains the default.
/// </summary>
public sealed record BossLayout
{
    /// <summary>
    /// Shown in validator messages as boss '&lt;Name&gt;'. Copies made with `with` should set their
    /// own name, or their errors read as the Tempest's.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>Station along V that the boss holds through the fight.</summary>
    public float StationV { get; init; } = 10f;

    /// <summary>Where along V the boss appears; it eases from here down to its station.</summary>
    public float EntryV { get; init; } = 24f;

    /// <summary>
    /// Sideways sway amplitude about the station. 2.4 u slides the boss well clear
    /// of the scene's green water, so the boss and the terrain plainly read as
    /// separate things — the same rationale as <see cref="CoreSwayAmplitude"/>.
    /// </summary>
    public float SwayAmplitude { get; init; } = 2.4f;

    /// <summary>
    /// Sideways sway amplitude while the core is exposed.
    /// 1.6 u lets a player plainly see the boss
    /// is <b>above</b> the terrain rather than behind it; the sway keeps the motion readable (a breathing boss, not a
    /// correcting one).
    /// </summary>
    public float CoreSwayAmplitude { get; init; } = 1.6f;

    /// <summary>Whole-encounter health multiplier for bosses larger or smaller than Tempest by design.</summary>
    public float HealthScale { get; init; } = 1.0f;

    /// <summary>
    /// Offsets are measured from the boss centre. Wing, Turret and Engine are the right-hand (+X)
    /// instances, and the validator rejects X ≤ 0 for them because Mirror derives the left side.
    /// </summary>
    public required PartPlacement Hull { get; init; }
    public required PartPlacement Wing { get; init; }
    public required PartPlacement Turret { get; init; }
    public required PartPlacement Engine { get; init; }
    /// <summary>
    /// The validator needs StationV + Core.Offset.Y ≥ 0. For the Tempest that is 10 + (−1.2) = 8.8.
    /// </summary>
    public required PartPlacement Core { get; init; }

    /// <summary>Mirror a placement across the boss centerline (negate X; axis-aware for capsules).</summary>
    public static PartPlacement Mirror(PartPlacement p) => new(
        MirrorX(p.Offset),
        p.Shape.Kind == ShapeKind.Capsule
            ? HitShape.Capsule(p.Shape.Radius, p.Shape.HalfLength, MirrorX(p.Shape.Axis))
            : p.Shape);

    /// <summary>
    /// Only X flips, so twins share their height. Circles are symmetric and pass through Mirror
    /// unchanged; a capsule's axis must flip as well, or its tilt would not mirror.
    /// </summary>
    private static Vec2 MirrorX(Vec2 v) => new(-v.X, v.Y);

    /// <summary>
    /// The Tempest's part geometry. Hull is a horizontal
    /// capsule along +X. Wing, turret and engine are placed on the right (+X);
    /// <see cref="Mirror"/> gives their left twins.
    /// </summary>
    public static readonly BossLayout Tempest = new()
    {
        Name = nameof(Tempest),
        Hull = new PartPlacement(new Vec2(0, 0.6f), HitShape.HorizontalCapsule(1.5f, 4.5f)),
        Wing = new PartPlacement(new Vec2(7.88f, 1.65f), HitShape.HorizontalCapsule(0.45f, 1.95f)),
        // A ventral weapon: its circle is both its hit shape and where its shots leave from.
        Turret = new PartPlacement(new Vec2(3.75f, -0.98f), HitShape.Circle(0.88f)),
        // The engines stand upright beside the hull, a capsule along +Y.
        Engine = new PartPlacement(new Vec2(6.75f, 0.3f), HitShape.Capsule(0.75f, 0.62f, Vec2.Up)),
        // Offset y = -1.2 keeps the core well above the water.
        Core = new PartPlacement(new Vec2(0f, -1.2f), HitShape.Circle(1.12f)),
    };
}
