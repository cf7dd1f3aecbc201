using System;
using Godot;
using Stormbreak.Core.Persistence;
using Stormbreak.Core.Sim;
using MathV = Stormbreak.Core.Math.Vec2;

namespace Stormbreak.Game.Flow;

/// <summary>Translates Godot input into a PlayerCommand.</summary>
public sealed class InputAdapter
{
    private readonly SettingsDocument _settings;

    public InputAdapter(SettingsDocument settings) => _settings = settings;

    /// <summary>
    /// These edges stay set from Poll until ConsumeEdges, so a press seen in any Poll is still
    /// there when a command is built.
    /// </summary>
    private bool _rollLatched, _bombLatched;
    private bool _focusToggled;
    private bool _fireToggled;
    /// <summary>
    /// The value is -1 for left, 1 for right and 0 for none. If both are pressed in the same Poll,
    /// right wins because it is checked last.
    /// </summary>
    private sbyte _rollDir;

    public void Poll()
    {
        if (Input.IsActionJustPressed(Bindings.Roll)) _rollLatched = true;
        if (Input.IsActionJustPressed(Bindings.RollLeft)) _rollDir = -1;
        if (Input.IsActionJustPressed(Bindings.RollRight)) _rollDir = 1;
        if (Input.IsActionJustPressed(Bindings.Bomb)) _bombLatched = true;
        // The toggle flips only on a press. When ToggleFocus is off, its state is kept but
        // ignored.
        if (_settings.ToggleFocus && Input.IsActionJustPressed(Bindings.Focus)) _focusToggled = !_focusToggled;
        // Build fires when the toggle is false, so with AutoFire on, firing starts active and each
        // press pauses or resumes it.
        if (_settings.AutoFire && Input.IsActionJustPressed(Bindings.Fire)) _fireToggled = !_fireToggled;
    }

    /// <summary>Mouse motion lands in a pending-offset accumulator instead of the ship. Each tick consumes
    /// as much of it as the ship's speed allows.</summary>
    private MathV _mousePending;
    private const float MaxMouseLag = 4f;   // Cap the catch-up: a stutter shouldn't send the ship flying
    /// <summary>
    /// Example: at sensitivity 1.0, 64 pixels of motion equal 1 sim unit.
    /// </summary>
    private const float UnitsPerPixel = 0.5f / 32f;   // Sim units per screen pixel at sensitivity 1.0

    public void MouseMoved(Vector2 relative)
    {
        if (!_settings.MouseControls) return;
        // Sensitivity is clamped to 0.3–3. At 1.0, a 100 px move right queues 1.5625 units.
        float scale = UnitsPerPixel * Mathf.Clamp(_settings.MouseSensitivity, 0.3f, 3f);
        // Y is negated because screen Y grows downward, while up is positive in the sim, matching
        // ReadMove.
        _mousePending += new MathV(relative.X * scale, -relative.Y * scale);
        _mousePending = _mousePending.LimitLength(MaxMouseLag);
    }

    public PlayerCommand Build(PlayerState player, float speed, float focusSpeed)
    {
        // Held focus and toggled focus are exclusive, depending on the setting.
        bool focusHeld = _settings.ToggleFocus ? _focusToggled : Input.IsActionPressed(Bindings.Focus);
        MathV move = ReadMove();

        // Any keyboard/pad input cancels the mouse catch-up immediately.
        if (move != MathV.Zero) _mousePending = MathV.Zero;
        else if (_mousePending != MathV.Zero && player.Alive)
        {
            // Clamp the target to the playable area so the pending offset never exceeds what the ship can reach.
            var target = player.Pos + _mousePending;
            target = new MathV(System.Math.Clamp(target.X, Playfield.PlayerMinU, Playfield.PlayerMaxU), System.Math.Clamp(target.Y, Playfield.PlayerMinV, Playfield.PlayerMaxV));
            _mousePending = target - player.Pos;
            // s is the distance the ship covers in one tick. Speed must be positive, since the
            // pending offset is divided by it.
            float s = (focusHeld ? focusSpeed : speed) * Ticks.Step;
            // This is the fraction of full speed needed. Example: s = 0.2 with 0.05 pending gives
            // a move of length 0.25 and clears the offset; anything from 0.2 up gives full speed.
            var want = (_mousePending / s).LimitLength(1f);
            move = want;
            // Only this tick's travel is removed; the remainder carries into later ticks.
            _mousePending -= want * s;
            // A tiny leftover is snapped to zero so the ship doesn't creep forever.
            if (_mousePending.LengthSquared < 1e-6f) _mousePending = MathV.Zero;
        }

        // The roll, direction and bomb edges are copied here and are not cleared until
        // ConsumeEdges.
        return new PlayerCommand
        {
            Move = move,
            Fire = _settings.AutoFire ? !_fireToggled : Input.IsActionPressed(Bindings.Fire),
            Focus = focusHeld,
            RollPressed = _rollLatched,
            RollDir = _rollDir,
            BombPressed = _bombLatched,
        };
    }

    /// <summary>
    /// This clears only the one-shot edges; the toggles and pending mouse motion survive.
    /// </summary>
    public void ConsumeEdges()
    {
        _rollLatched = false; _bombLatched = false; _rollDir = 0;
    }

    /// <summary>
    /// This clears the latches and mouse catch-up but keeps the focus and fire toggles.
    /// </summary>
    public void Reset() { _rollLatched = _bombLatched = false; _rollDir = 0; _mousePending = MathV.Zero; }

    private MathV ReadMove()
    {
        // Opposite directions cancel out; both held gives 0.
        float x = Input.GetActionStrength(Bindings.MoveRight) - Input.GetActionStrength(Bindings.MoveLeft);
        float y = Input.GetActionStrength(Bindings.MoveUp) - Input.GetActionStrength(Bindings.MoveDown);
        // Diagonals are limited to length 1, so (1,1) becomes about (0.707, 0.707).
        var key = new MathV(x, y).LimitLength(1f);
        var pad = MathV.Zero;
        foreach (int device in Input.GetConnectedJoypads())
        {
            // Godot reports stick-down as positive Y, so Y is negated to make up positive.
            var stick = new MathV(Input.GetJoyAxis(device, JoyAxis.LeftX), -Input.GetJoyAxis(device, JoyAxis.LeftY));
            // Clamp at 0.05 — anything lower and a resting thumb generates phantom motion.
            float dead = Mathf.Clamp(_settings.StickDeadZone, 0.05f, 0.6f);
            float len = stick.Length;
            // Sticks inside the dead zone are ignored entirely.
            if (len <= dead) continue;
            // Magnitude is rescaled so it starts at 0 at the dead-zone edge. Example: dead 0.2 and
            // length 0.6 give 0.4 / 0.8 = 0.5, in the same direction.
            var v = stick / len * Mathf.Min(1f, (len - dead) / (1f - dead));
            // With several pads connected, the one pushed furthest wins.
            if (v.LengthSquared > pad.LengthSquared) pad = v;
        }
        // The pad wins when its length is more than half the digital input's. Example: key 1.0 and
        // pad 0.6 gives the pad. The digital side also includes D-pad buttons.
        return pad.LengthSquared > key.LengthSquared * 0.25f && pad != MathV.Zero ? pad : key;
    }
}
