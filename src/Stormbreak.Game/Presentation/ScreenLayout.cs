using System;
using Godot;
using Stormbreak.Game.Flow;

namespace Stormbreak.Game.Presentation;

public readonly record struct ScreenLayout(Vector2 Size, float SafeTop, float SafeBottom, float PlayTop, float HudScale)
{
    /// The UI compose reference: the 1536x2048 play square.
    public const float BaseWidth = 1536f;
    public const float BaseHeight = 2048f;
    /// Screen units above the square's top edge that belong to the hud,
    /// before HudScale is applied.
    private const float HudBand = 185f;

    static bool _logged;

    public float PlayBottom => PlayTop + BaseHeight;
    /// <summary>
    /// This is the space below the square minus the bottom safe inset, never negative.
    /// </summary>
    public float BottomBand => Mathf.Max(0f, Size.Y - SafeBottom - PlayBottom);
    /// <summary>
    /// The controls only move into the bottom band when it is at least 520 units tall.
    /// </summary>
    public bool ControlsInBand => BottomBand >= 520f;
    /// How much taller this screen is than the composed square.
    public float Extra => Mathf.Max(0f, Size.Y - BaseHeight);

    public static ScreenLayout Of(Viewport vp)
    {
        var size = vp.GetVisibleRect().Size;
        float top = 0, bottom = 0;
        // The value is "top" or "top,bottom" in viewport units, parsed with the invariant culture
        // so "." is the decimal mark whatever the locale. Malformed numbers make float.Parse
        // throw.
        string raw = Cmd.Get("--safe-insets");
        if (raw != null)
        {
            var v = raw.Split(',');
            top = float.Parse(v[0], System.Globalization.CultureInfo.InvariantCulture);
            if (v.Length > 1) bottom = float.Parse(v[1], System.Globalization.CultureInfo.InvariantCulture);
        }
        else if (OS.HasFeature("mobile"))
        {
            var window = DisplayServer.WindowGetSize();
            var safe = DisplayServer.GetDisplaySafeArea();
            // Prints the layout diagnostics once per run.
            if (!_logged)
            {
                _logged = true;
                GD.Print($"layout: viewport {size} window {window} screen {DisplayServer.ScreenGetSize()} safe {safe} scale {DisplayServer.ScreenGetScale()}");
            }
            // Guards the division below and skips an unreported safe area.
            if (window.Y > 0 && safe.Size.Y > 0)
            {
                // Converts window pixels to viewport units. For example, a 2048-tall viewport in a
                // 1024-tall window gives 2, so a 40 px inset becomes 80.
                float viewToWindow = size.Y / window.Y;
                top = Mathf.Max(0, safe.Position.Y) * viewToWindow;
                bottom = Mathf.Max(0, window.Y - safe.End.Y) * viewToWindow;
            }
        }
        // The compose reference is the `compact` width; a wider (desktop) viewport
        // shows more of the run behind the artwork instead of stretching it.
        bool compact = Ui.Compact;
        // The hud-scale preference rides on whatever the viewport already bought.
        float userScale = Mathf.Clamp(App.Instance?.Settings.HudScale ?? 1f, 0.75f, 1.5f);
        float hudScale = (compact ? Ui.Scale : 1f) * userScale;
        // The hud band only owns area above the square on a viewport that is
        // actually taller than it.
        float hudTop = Mathf.Min(Mathf.Max(0f, size.Y - BaseHeight), top + HudBand * hudScale);
        return new ScreenLayout(size, top, bottom, hudTop, hudScale);
    }

    /// The combat camera's VOffset: how far the play square's centre
    /// sits below the viewport's centre, in units of 64 screen pixels, scaled
    /// by `zoom`.
    public float CameraVOffset(float zoom = 1f)
        => (PlayTop + BaseHeight / 2f - Size.Y / 2f) / 64f * zoom;
}
