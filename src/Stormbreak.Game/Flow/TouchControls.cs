namespace Stormbreak.Game.Flow;

using Godot;
using System.Collections.Generic;
using Stormbreak.Game.Presentation;

/// <summary>
/// On-screen touch controls for phones with no physical keyboard: a floating
/// thumbstick (right side of the screen) plus FIRE / BOMB / ROLL / PAUSE buttons.
/// Drives the same actions the keyboard and Xbox pad use.
///
/// Auto-shows when the OS reports feature "mobile" (any native Android/iOS build).
/// Forceable on desktop with --touch, which is how we test without a phone.
///
/// Invisible on anything else, so a PC player who somehow taps never sees a
/// missing-touch-controls panic.
/// </summary>
public partial class TouchControls : Control {
    /// Supplied by MissionController: true while a mission is actually playing (not
    /// paused, not on the game-over or results panel). Nothing to tap otherwise.
    public System.Func<bool> Active = () => true;
    /// <summary>
    /// Tapping PAUSE calls this only after every held action has been released.
    /// </summary>
    public System.Action OnPause;

    public static bool Enabled => OS.HasFeature("mobile") || Cmd.Has("--touch");

    /// <summary>
    /// Drag distance in pixels that counts as full deflection.
    /// </summary>
    const float StickRadius = 150f;
    const float StickDeadZone = 0.12f;   // radial, so pure-down is still pure-down

    readonly List<Btn> _buttons = new();
    Btn _pauseBtn;
    int _stickFinger = -1;
    Vector2 _stickOrigin, _stickPos;
    bool _wasActive;
    Font _font;

    /// <summary>
    /// One on-screen button. Finger is the touch index holding it, or −1 while it is up.
    /// </summary>
    sealed class Btn {
        public string Label = "", Action;     // Action null => not an Input action
        /// <summary>
        /// Recomputed from the current size at every hit test and draw, so a resize moves the
        /// buttons with it.
        /// </summary>
        public System.Func<Vector2, Vector2> Center = _ => Vector2.Zero;
        public float Radius;
        public Color Tint;
        public int Finger = -1;
    }

    public override void _Ready() {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        ProcessMode = ProcessModeEnum.Always;
        _font = ThemeDB.FallbackFont;

        // In the band, FIRE sits at x 220 on the band's middle. ROLL is 155 above and BOMB 155
        // below, both at x 470.
        _buttons.Add(new Btn { Label = "FIRE", Action = Bindings.Fire, Radius = 125f, Tint = new Color(1f, 0.45f, 0.3f),
            Center = s => Band is { } b ? new Vector2(220f, b.Mid) : new Vector2(230f, s.Y - 360f) });
        _buttons.Add(new Btn { Label = "BOMB", Action = Bindings.Bomb, Radius = 72f, Tint = Ui.Accent,
            Center = s => Band is { } b ? new Vector2(470f, b.Mid + 155f) : new Vector2(530f, s.Y - 190f) });
        _buttons.Add(new Btn { Label = "ROLL", Action = Bindings.Roll, Radius = 72f, Tint = new Color(0.4f, 1f, 0.6f),
            Center = s => Band is { } b ? new Vector2(470f, b.Mid - 155f) : new Vector2(130f, s.Y - 610f) });

        // With visible bands, PAUSE drops into the top band, centred horizontally.
        _pauseBtn = new Btn { Label = "II", Radius = 48f, Tint = Ui.Ink,
            Center = s => Band is null
                ? new Vector2(s.X - 76f, PauseY)
                : new Vector2(s.X / 2f, TopBandMid) };
        // PAUSE has no Action, so TouchDown handles it apart from the Input actions.
        _buttons.Add(_pauseBtn);
    }

    /// <summary>
    /// Releases held actions so none stay pressed after the node leaves the tree.
    /// </summary>
    public override void _ExitTree() => ReleaseAll();

    /// The portrait screen, minus whatever the device reserves at the bottom
    /// (gesture pill / home bar). ScreenLayout owns the viewport geometry; this
    /// is just that shifted down by SafeBottom.
    Vector2 Size2 {
        get {
            var l = ScreenLayout.Of(GetViewport());
            return new Vector2(l.Size.X, l.Size.Y - l.SafeBottom);
        }
    }

    float PauseY { get {
        var l = ScreenLayout.Of(GetViewport());
        // e.g. SafeTop 80 and HudScale 1 put PAUSE's centre at 80 + 190 + 110 = 380.
        return l.SafeTop + 190f * l.HudScale + 110f;
    } }

    /// Where the stick rests while no finger holds it: the right side, level
    /// with the FIRE button on the left.
    Vector2 StickRest => Band is { } b ? new Vector2(Size2.X - 280f, b.Mid) : new Vector2(Size2.X - 300f, Size2.Y - 380f);

    /// The bottom thumb band's top edge and its middle (where FIRE sits), or
    /// null where ScreenLayout puts no controls band.
    (float Top, float Mid)? Band {
        get {
            var l = ScreenLayout.Of(GetViewport());
            if (!l.ControlsInBand) return null;
            return (l.PlayBottom, l.PlayBottom + l.BottomBand / 2f);
        }
    }

    float TopBandMid {
        get {
            var l = ScreenLayout.Of(GetViewport());
            // 45% of the way from the safe top to the play area's top: SafeTop 80 and PlayTop 300
            // give 179.
            return l.SafeTop + (l.PlayTop - l.SafeTop) * 0.45f;
        }
    }

    public override void _Process(double delta) {
        bool on = Active();
        if (!on && _wasActive) ReleaseAll();   // don't leave movement pressed across a level end
        _wasActive = on;
        // Redrawn every frame, since the drawing follows the layout and the stick's finger.
        Visible = on;
        QueueRedraw();
    }

    public override void _Input(InputEvent ev) {
        // While inactive, touches are left unhandled so the menus underneath receive them.
        if (!Active()) return;
        switch (ev) {
            case InputEventScreenTouch t: if (t.Pressed) TouchDown(t.Index, t.Position); else TouchUp(t.Index); break;
            // Drags of any other finger return early and stay unhandled.
            case InputEventScreenDrag d: if (d.Index != _stickFinger) return; _stickPos = d.Position; UpdateStick(); break;
            default: return;
        }
        GetViewport().SetInputAsHandled();
    }

    void TouchDown(int finger, Vector2 pos) {
        var s = Size2;
        foreach (var b in _buttons) {
            // Generous hit area: finger is fatter than the drawn circle.
            if (b.Finger < 0 && pos.DistanceTo(b.Center(s)) <= b.Radius * 1.25f) {
                b.Finger = finger;
                // ReleaseAll also clears PAUSE's own finger, so that finger's later TouchUp
                // releases nothing.
                if (b == _pauseBtn) { ReleaseAll(); OnPause?.Invoke(); return; }
                if (b.Action is { } a) Input.ActionPress(a);
                return;
            }
        }
        // The far side of the screen is the stick's: anywhere except the button
        // cluster at bottom-left and the pause button at top.
        if (_stickFinger < 0 && pos.X > s.X * 0.45f && pos.Y > s.Y * 0.3f) {
            // Only one finger drives the stick. Its touch point becomes the ring centre.
            _stickFinger = finger;
            _stickOrigin = _stickPos = pos;
            UpdateStick();
        }
    }

    void TouchUp(int finger) {
        // Lifting the stick finger centres movement.
        if (finger == _stickFinger) { _stickFinger = -1; SetMove(Vector2.Zero); return; }
        foreach (var b in _buttons)
            if (b.Finger == finger) { b.Finger = -1; if (b.Action is { } a) Input.ActionRelease(a); }
    }

    void UpdateStick() {
        var delta = _stickPos - _stickOrigin;
        // Clamp: if the finger has dragged past the ring, the ring follows it, so
        // letting go mid-drag still reads as "back to centre" rather than flinging.
        if (delta.Length() > StickRadius) {
            // e.g. a 300 px drag to the right moves the origin 150 px along, leaving full
            // deflection of 1.
            _stickOrigin = _stickPos - delta.Normalized() * StickRadius;
            delta = _stickPos - _stickOrigin;
        }
        var v = delta / StickRadius;
        float len = v.Length();
        // Remaps the range past the dead zone onto 0–1: a length of 0.56 gives (0.56 − 0.12) /
        // 0.88 = 0.5.
        v = len <= StickDeadZone ? Vector2.Zero : (v / len) * Mathf.Min(1f, (len - StickDeadZone) / (1f - StickDeadZone));
        SetMove(v);
    }

    static void SetMove(Vector2 v) {
        Axis(Bindings.MoveRight, Bindings.MoveLeft, v.X);
        Axis(Bindings.MoveDown, Bindings.MoveUp, v.Y);
    }

    static void Axis(string positive, string negative, float value) {
        // Presses one direction with the axis strength and releases the other, so opposite actions
        // are never held together.
        if (value > 0) { Input.ActionPress(positive, value); Input.ActionRelease(negative); }
        else if (value < 0) { Input.ActionPress(negative, -value); Input.ActionRelease(positive); }
        else { Input.ActionRelease(positive); Input.ActionRelease(negative); }
    }

    public void ReleaseAll() {
        // Movement is reset only if the stick was held. Buttons release only the actions they
        // hold.
        if (_stickFinger >= 0) SetMove(Vector2.Zero);
        _stickFinger = -1;
        foreach (var b in _buttons) { if (b.Finger >= 0 && b.Action is { } a) Input.ActionRelease(a); b.Finger = -1; }
    }

    public override void _Draw() {
        var s = Size2;
        bool stickHeld = _stickFinger >= 0;
        var movePt = stickHeld ? _stickOrigin : StickRest;
        var dot = stickHeld ? _stickPos : StickRest;

        // Always drawn, not just while held: a touch game with no visible affordance
        // reads as desktop-only even when it works.
        DrawCircle(movePt, StickRadius, new Color(0, 0, 0, stickHeld ? 0.28f : 0.16f));
        DrawArc(movePt, StickRadius, 0, Mathf.Tau, 64, new Color(1, 1, 1, stickHeld ? 0.5f : 0.25f), 4f, antialiased: true);
        DrawCircle(dot, 62f, new Color(1, 1, 1, stickHeld ? 0.45f : 0.22f));

        foreach (var b in _buttons) {
            var c = b.Center(s);
            bool down = b.Finger >= 0;
            DrawCircle(c, b.Radius, new Color(b.Tint, down ? 0.5f : 0.2f));
            DrawArc(c, b.Radius, 0, Mathf.Tau, 64, new Color(b.Tint, down ? 0.95f : 0.6f), 4f, antialiased: true);
            // FIRE (radius 125) gets font size 34, BOMB and ROLL (72) get 24, and PAUSE (48) gets
            // 26.
            int fs = b.Radius > 100 ? 34 : (b.Radius > 60 ? 24 : 26);
            var ts = _font.GetStringSize(b.Label, HorizontalAlignment.Left, -1, fs);
            // Centres the label horizontally. Shifting down by 0.35 of the font size sets the
            // baseline so the text sits near the circle's middle.
            DrawString(_font, c + new Vector2(-ts.X / 2f, fs * 0.35f),
                b.Label, HorizontalAlignment.Left, -1, fs, new Color(1, 1, 1, down ? 1f : 0.8f));
        }
    }
}
