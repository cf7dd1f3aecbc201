using Godot;

namespace Stormbreak.Game.Presentation;

/// Darkens and rims the screen area outside the 1536x2048 gameplay square.
/// When the screen is taller than the square, this covers whatever sticks
/// out on top or bottom so the play area stays the view. Pure dressing -
/// no input and no layout of its own.
public partial class PlayfieldFrame : Control
{
    static readonly Color Shade = new(0.01f, 0.03f, 0.06f, 0.62f);
    static readonly Color Rim = new(0.35f, 0.75f, 1f, 0.35f);

    private ScreenLayout _layout;
    public ScreenLayout Layout
    {
        set
        {
            // ScreenLayout is a record struct, so this compares by value and skips the redraw when
            // nothing changed.
            if (value == _layout) return;
            _layout = value;
            QueueRedraw();
        }
    }

    /// Matches the rest of the HUD fading out.
    private float _fade = 1f;
    public float Fade
    {
        // The approximate compare avoids queueing a redraw for float noise.
        set { if (!Mathf.IsEqualApprox(value, _fade)) { _fade = value; QueueRedraw(); } }
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Ignore lets clicks reach the controls underneath.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        var l = _layout;
        // Draws nothing when the screen is at most half a unit taller than the square, or when the
        // frame has faded out.
        if (l.Extra <= 0.5f || _fade <= 0.001f) return;
        // Scales the base alpha, so at full fade the shade reaches 0.62.
        var shade = new Color(Shade, Shade.A * _fade);
        var rim = new Color(Rim, Rim.A * _fade);
        var w = l.Size.X;
        if (l.PlayTop > 0.5f)
        {
            DrawRect(new Rect2(0, 0, w, l.PlayTop), shade);
            DrawLine(new Vector2(0, l.PlayTop), new Vector2(w, l.PlayTop), rim, 2f);
        }
        if (l.Size.Y - l.PlayBottom > 0.5f)
        {
            DrawRect(new Rect2(0, l.PlayBottom, w, l.Size.Y - l.PlayBottom), shade);
            DrawLine(new Vector2(0, l.PlayBottom), new Vector2(w, l.PlayBottom), rim, 2f);
        }
    }
}
