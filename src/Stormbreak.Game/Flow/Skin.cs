namespace Stormbreak.Game.Flow;

using Godot;

/// <summary>
/// Maps the imported craft-pix GUI pack onto the HUD's small vocabulary:
/// a panel, a row of buttons, an accent, and normal/pressed/disabled.
///
/// Everything gates on <see cref="Available"/>. In a build made before the pack
/// was imported (or with --flat-ui), Ui falls back to the flat StyleBoxFlat
/// primitives it always used — an unfinished import never leaves a blank HUD.
/// </summary>
public static class Skin {
    const string Dir = "res://Art/ThirdParty/craftpix_gui/";

    static bool? _available;
    /// <summary>
    /// Computed once and cached, so the flag and the pack's presence are fixed for the run. The
    /// --flat-ui check comes first, so with the flag set nothing is loaded. Exists is checked
    /// before Load so a missing pack simply reads as false.
    /// </summary>
    public static bool Available =>
        _available ??= !Cmd.Has("--flat-ui")
                       && ResourceLoader.Exists(Dir + "btn_blue.png")
                       && ResourceLoader.Load<Texture2D>(Dir + "btn_blue.png") != null;

    /// <summary>
    /// Not gated on Available, so callers must check it first.
    /// </summary>
    public static Texture2D Tex(string name) => GD.Load<Texture2D>(Dir + name + ".png");

    /// A 9-sliced panel/button background: the middle stretches, the edges don't,
    /// so the artwork's bevels survive at any size.
    public static StyleBoxTexture Box(string name, int l, int t, int r, int b,
                                      int padX, int padY, float alpha = 1f) => new() {
        Texture = Tex(name),
        TextureMarginLeft = l, TextureMarginTop = t, TextureMarginRight = r, TextureMarginBottom = b,
        ContentMarginLeft = padX, ContentMarginRight = padX,
        ContentMarginTop = padY, ContentMarginBottom = padY,
        ModulateColor = new Color(1, 1, 1, alpha),
    };

    /// A button background with the button art's 9-slice margins.
    public static StyleBoxTexture Button(string name, int padX = 26, int padY = 8)
        => Box(name, 26, 22, 26, 22, padX, padY);

    static Font _font;

    /// The pack's UI typeface, with Godot's fallback font behind it for any
    /// glyph it lacks.
    public static Font Font {
        get {
            if (!Available) return null;   // caller falls through to Ui's own font
            if (_font != null) return _font;
            var f = ResourceLoader.Load<FontFile>(Dir + "SaranaiGame-Bold.ttf");
            // A failed load is not cached, so every later access tries the load again.
            if (f == null) return null;
            f.Fallbacks = new Godot.Collections.Array<Font> { ThemeDB.FallbackFont };
            return _font = f;
        }
    }
}
