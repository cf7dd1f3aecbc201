using Godot;

namespace Stormbreak.Game.Presentation;

/// <summary>
/// 2D combat sim → 3D world: world = (x: sim.X, y: height, z: −sim.Y), viewed by a camera
/// pitched 75° at distance 60. A height shifts the apparent world Z by h·cos(pitch)/sin(pitch);
/// ProjectedToHeight compensates so a point at that height lines up with the sim position.
/// </summary>
public static class CombatSpace
{
    /// <summary>
    /// Pitch hard-codes 75° separately, so change both together.
    /// </summary>
    public const float TiltDegrees = 15f;          // 90° − pitch
    public const float CameraDistance = 60f;
    public const float OrthoSize = 32f;
    public const float OrthoWidth = 24f;
    public const float SeaLevel = -6f;
    public const float CloudLevel = -3.2f;
    public static readonly float Pitch = Mathf.DegToRad(75f);
    /// <summary>
    /// cot(75°) ≈ 0.268, so a height of 10 moves the apparent Z by about 2.68.
    /// </summary>
    private static readonly float Cot = Mathf.Cos(Pitch) / Mathf.Sin(Pitch);
    public static readonly Vector3 Forward = new(0f, -Mathf.Sin(Pitch), -Mathf.Cos(Pitch));

    /// <summary>Sim 2D point → world. Optional height goes up (presentation only).</summary>
    public static Vector3 ToWorld(Core.Math.Vec2 p, float height = 0f) => new(p.X, height, -p.Y);
    public static Vector3 ToWorld(float u, float v, float height = 0f) => new(u, height, -v);
    /// <summary>
    /// At SeaLevel (−6) the Z offset is about −1.61, so the point appears over its sim position.
    /// </summary>
    public static Vector3 ProjectedToHeight(Core.Math.Vec2 p, float height)
        => new(p.X, height, -p.Y + height * Cot);
    public static float ZShift(float height) => height * Cot;

    /// <summary>
    /// The camera sits 60 units back along −Forward, so it always looks at the world origin.
    /// </summary>
    public static Transform3D CameraTransform() =>
        new(new Basis(Vector3.Right, -Pitch), -Forward * CameraDistance);

    /// <summary>Yaw so the ship's nose points at world +X (combat right) for facing 0.</summary>
    public static float YawFromFacing(float facing) => facing + Mathf.Pi;
}
