using System;
using Godot;

namespace Stormbreak.Game.Presentation;

/// Closing cinematic. With a carrier the plane eases down to the carrier's
/// speed and sets down on its deck; without one it boosts off into space.
/// This class only paces the beats and hands poses back to the caller.
public sealed partial class Outro
{
    public const float CarrierSpeed = 2.5f;
    private const float CarrierTargetZ = -1.5f;
    private const float Cruise = 10f;
    private const float DeckY = 0.68f;
    private const float DeckScale = 0.62f;
    private const float GlideEnd = 1.1f;
    private const float RollEnd = 2.3f;
    private const float LoopEnd = 4.1f;
    private const float TouchDown = 6.9f;
    private const float RolloutEnd = 8.1f;
    private const float LandedEnd = 9.6f;
    private const float BoostStart = 2.5f;
    private const float BoostEnd = 4f;
    private const float SpaceEnd = 5f;

    private readonly Node3D _carrier;
    private readonly Vector3 _start;
    private readonly float _v0;  // the player's own scroll speed, eased through
    private readonly float _bank0;
    private readonly float _carrierZ0;
    private readonly Action<Transform3D, bool> _pose;
    private readonly Action<Vector3> _touchdown;
    private readonly Action _whoosh;
    private bool _touched;
    private bool _rolled;
    private bool _boosted;

    public double Time { get; private set; }
    /// Extra map distance travelled (in scroll-speed units) - the controller
    /// keeps the cinematic camera trailing the plane through the eased ramps.
    public float ExtraScroll { get; private set; }
    public Vector3 CameraOffset { get; private set; }
    /// True when a carrier was handed over to land on.
    public bool Landing => _carrier != null;
    /// <summary>
    /// The boost counts as active until 4.3 s, a little past BoostEnd at 4 s.
    /// </summary>
    public bool Boosting => _carrier == null && Time >= BoostStart && Time < 4.3;

    public bool Done => Time >= (Landing ? LandedEnd : SpaceEnd);
    /// 0..1 letterbox and title-card fade for the controller.
    public float Title => Mathf.Clamp((float)(Time - (Landing ? 6.5f : 2.5f)) / 0.8f, 0f, 1f);
    public float Letterbox => Mathf.Clamp((float)Time / 0.8f, 0f, 1f);

    public float CameraSize { get; private set; } = CombatSpace.OrthoSize;
    public float Throttle { get; private set; } = 0.6f;
    public bool EngineOn { get; private set; } = true;

    public Outro(Node3D carrier, Vector3 playerStart, float playerBank, float scrollSpeed,
        Action<Transform3D, bool> pose, Action<Vector3> touchdown, Action whoosh)
    {
        _carrier = carrier;
        _start = playerStart;
        _bank0 = playerBank;
        // Floors the starting speed at 2, so the eased ramps never start from below that.
        _v0 = Mathf.Max(scrollSpeed, 2f);
        _pose = pose;
        _touchdown = touchdown;
        _whoosh = whoosh;
        if (_carrier != null)
        {
            // Place the carrier so that it ends up at CarrierTargetZ once the
            // plane has caught up with it.
            float gap = 0f;
            // Integrates how far the plane gains on the carrier, as the plane's speed minus
            // CarrierSpeed, in 1/240 s steps. From 8 s on the two speeds are equal, so the time
            // past that adds nothing.
            for (float s = 0f; s < 8.6f; s += 1f / 240f)
                gap += (Speed(s) - CarrierSpeed) * (1f / 240f);
            _carrierZ0 = CarrierTargetZ - gap;
            _carrier.Position = new Vector3(0f, -5.6f, _carrierZ0);
        }
        // Poses the plane at its start before the first Update.
        Apply(0f);
    }

    public void Skip()
    {
        // Steps in 1/30 s frames instead of jumping, so the one-shot whoosh and touchdown still
        // fire. ExtraScroll and the carrier position also integrate to their end values.
        double end = Landing ? LandedEnd : SpaceEnd;
        while (Time < end) Update(1f / 30f);
    }

    private static float Smooth(float from, float to, float t) => Mathf.SmoothStep(from, to, t);

    // Without a carrier: v0 ramps to 26 over the boost. With one: v0 eases to
    // cruise, holds, then slows to the carrier's own speed.
    private float Speed(float t)
    {
        if (_carrier == null)
            return Mathf.Lerp(_v0, 26f, Smooth(BoostStart, BoostEnd, t));
        if (t < 2f)
            return Mathf.Lerp(_v0, Cruise, Smooth(0f, 2f, t));
        if (t < 4f)
            return Cruise;
        // From 8 s the speed equals CarrierSpeed exactly, so the carrier stops moving relative to
        // the plane.
        return Mathf.Lerp(Cruise, CarrierSpeed, Smooth(4f, 8f, t));
    }

    public void Update(double delta)
    {
        float dt = (float)delta;
        float t0 = (float)Time;
        Time += delta;
        float t1 = (float)Time;
        float v1 = Speed(t1);
        ExtraScroll += (Speed(t0) + v1) * 0.5f * dt;  // trapezoid
        if (_carrier != null)
        {
            var p = _carrier.Position;
            // Moves the carrier by the relative speed, using the same trapezoid mean as
            // ExtraScroll. This is the motion the constructor's gap integral predicts, so it ends
            // near CarrierTargetZ.
            p.Z += ((Speed(t0) + v1) * 0.5f - CarrierSpeed) * dt;
            _carrier.Position = p;
        }
        Apply(t1);
    }

    /// A straight lane at LaneAngle off the Z axis.
    private static Vector3 Lane(float t, float y)
        => new(-1.3f - Mathf.Sin(LaneAngle) * t, y, 4.9f - Mathf.Cos(LaneAngle) * t);

    private static Vector3 Bezier(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float u)
    {
        float v = 1f - u;
        return v * v * v * p0 + 3f * v * v * u * p1 + 3f * v * u * u * p2 + u * u * u * p3;
    }

    /// <summary>
    /// Rotations apply yaw, then pitch, then roll, then uniform scale.
    /// </summary>
    private static Transform3D Pose(Vector3 pos, float yaw, float pitch, float roll, float scale)
        => new(new Basis(Vector3.Up, yaw) * new Basis(Vector3.Right, pitch) * new Basis(Vector3.Back, roll)
               * Basis.FromScale(Vector3.One * scale), pos);

    private static readonly float LaneAngle = Mathf.DegToRad(9f);
    private static readonly Vector3 Hold = new(-1.3f, 0f, 8f);  // in line with the deck lane
    private static readonly Vector3 SpaceHold = new(0f, 0f, 8f);
    private const float LoopRadius = 3f;
    private const float Rollout = 5f;

    /// Poses the plane, the camera and the engine for time t of the beats.
    private void Apply(float t)
    {
        if (_carrier == null)
        {
            // Level out low over the field, then boost off the top of the screen.
            if (t >= BoostStart && !_boosted) { _boosted = true; _whoosh(); }
            float k = Mathf.Clamp((t - BoostStart) / (BoostEnd - BoostStart), 0f, 1f);
            // The Z pull grows with k squared. For example, halfway through the boost (k 0.5) it
            // is -11.25, and at the end it is -45.
            var at = _start.Lerp(SpaceHold, Smooth(0f, BoostStart, t)) + new Vector3(0f, 0f, -45f * k * k);
            _pose(Pose(at, 0f, 0f, _bank0 * (1f - Smooth(0f, 1f, t)), 1f), true);
            Throttle = t < BoostStart ? 0.6f : 1f;
            CameraSize = Mathf.Lerp(CombatSpace.OrthoSize, 36f, Smooth(BoostStart, SpaceEnd, t));
            return;
        }

        // Read each frame because Update moves the carrier, so the touch point tracks the deck.
        Vector3 deck = _carrier.Position;
        Vector3 touch = deck + Lane(0f, DeckY);
        float yaw = 0f, pitch = 0f, roll = 0f, scale = 1f;
        Vector3 p;
        // The whoosh fires once, at the start of the roll.
        if (t >= GlideEnd && !_rolled) { _rolled = true; _whoosh(); }
        if (t < GlideEnd)
        {
            // glide into line with the deck lane, levelling the wings
            p = _start.Lerp(Hold, Smooth(0f, GlideEnd, t));
            roll = _bank0 * (1f - Smooth(0f, GlideEnd, t));
            Throttle = 0.7f;
        }
        else if (t < RollEnd)
        {
            p = Hold;
            // A full turn, so the plane ends the roll with the same orientation it started with.
            roll = -Mathf.Tau * Smooth(GlideEnd, RollEnd, t);
            Throttle = 0.9f;
        }
        else if (t < LoopEnd)
        {
            pitch = Mathf.Tau * Smooth(RollEnd, LoopEnd, t);
            // Traces a circle of radius 3 in the Y-Z plane that starts and ends at Hold. At pitch
            // π the plane is 6 units above Hold.
            p = Hold + LoopRadius * new Vector3(0f, 1f - Mathf.Cos(pitch), -Mathf.Sin(pitch));
            Throttle = 1f;
        }
        else if (t < TouchDown)
        {
            // the approach: down behind the stern and onto the deck lane
            float u = Smooth(LoopEnd, TouchDown, t);
            var behind = new Vector3(4f * Mathf.Sin(LaneAngle), 1.2f, 4f * Mathf.Cos(LaneAngle));
            // The third control point sits behind the touch point along the lane direction, so the
            // curve arrives aligned with the deck lane.
            p = Bezier(Hold, Hold + new Vector3(0f, 0f, -3f), touch + behind, touch, u);
            yaw = LaneAngle * u;
            pitch = -0.15f * Mathf.Sin(Mathf.Pi * u);
            scale = Mathf.Lerp(1f, DeckScale, u);
            Throttle = 0.4f;
        }
        else
        {
            // The touchdown callback fires once, with the touch point as it was on that frame.
            if (!_touched) { _touched = true; _touchdown(touch); }
            float u = Mathf.Clamp((t - TouchDown) / (RolloutEnd - TouchDown), 0f, 1f);
            // This is an ease-out over the Rollout distance. For example, u 0.5 covers 3.75 of the
            // 5 units.
            p = deck + Lane(Rollout * (1f - (1f - u) * (1f - u)), DeckY);
            yaw = LaneAngle;
            scale = DeckScale;
            Throttle = 0.3f * (1f - u);
            // After RolloutEnd the engine stays off, and that state is also passed to _pose.
            EngineOn = t < RolloutEnd;
        }
        _pose(Pose(p, yaw, pitch, roll, scale), EngineOn);

        // The camera closes in on the deck for the landing.
        float close = Smooth(LoopEnd, RolloutEnd, t);
        Vector3 focus = deck + Lane(Rollout * 0.5f, DeckY);
        // At close 0 the offset is zero, which keeps the combat framing until the loop ends.
        CameraOffset = new Vector3(focus.X, 0f, focus.Z - CombatSpace.ZShift(focus.Y)) * close;
        CameraSize = Mathf.Lerp(CombatSpace.OrthoSize, 22f, close);
    }
}
