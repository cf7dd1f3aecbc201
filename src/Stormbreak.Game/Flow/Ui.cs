using System;
using System.Linq;
using Godot;

namespace Stormbreak.Game.Flow;

/// <summary>
/// The shared look of the game's tab screens. One theme keeps every menu and tab feeling like part
/// of the same command chain rather than a stack of one-off widgets.
/// </summary>
public static partial class Ui
{
    public static readonly Color Panel = new Color(0.04f, 0.07f, 0.11f, 0.88f);
    public static readonly Color Accent = new Color(1f, 0.78f, 0.25f, 1f);
    public static readonly Color Ink = new Color(0.94f, 0.96f, 1f, 1f);
    public static readonly Color Muted = new Color(0.65f, 0.72f, 0.8f, 1f);

    /// <summary>
    /// Built on the first read of Theme and reused from then on.
    /// </summary>
    static Theme _theme;

    /// <summary>
    /// The portrait-phone layout: on a mobile device (or when run with --phone) whose viewport is
    /// more than 1.6 times taller than it is wide. Desktop-dimensioned screens are then laid out
    /// against a smaller logical size and drawn larger by Scale.
    /// </summary>
    public static bool Compact => (OS.HasFeature("mobile") || Cmd.Has("--phone"))
        && ViewportSize.Y / ViewportSize.X > 1.6f;

    /// <summary>Design scale for desktop-dimensioned layouts on the phone: 1.6x, so type and touch
    /// targets stay readable on a portrait screen.</summary>
    public static float Scale => Compact ? 1.6f : 1f;

    /// <summary>
    /// Without a SceneTree this falls back to 1536×2048 (ratio 1.33), so Compact is false there. A
    /// 1080×2400 phone (2.22) is compact: its logical size is 675×1500, its ContentWidth 475, and
    /// Fit(600) gives 475.
    /// </summary>
    static Vector2 ViewportSize => (Engine.GetMainLoop() as SceneTree)?.Root.GetVisibleRect().Size
        ?? new Vector2(1536, 2048);

    /// <summary>The size content is laid out against: the real viewport divided by Scale.</summary>
    public static Vector2 LogicalSize => ViewportSize / Scale;

    /// <summary>Width that works on either device: the device-fitted value on phones (capped so the
    /// inset is never dropped), the design value on desktop.</summary>
    public static int Fit(float width) => (int)(Compact ? Mathf.Min(width, ContentWidth) : width);

    /// <summary>The usable content width: the logical width less a 200px inset. Width sweeps cap
    /// horizontal content to this; desktop is unchanged.</summary>
    public static float ContentWidth => LogicalSize.X - 200;

    /// <summary>The screen's top and bottom safe-area insets, in logical units.</summary>
    public static (float top, float bottom) SafeInsets()
    {
        // With no scene tree there is no layout to ask, so the insets are zero.
        var tree = Engine.GetMainLoop() as SceneTree;
        if (tree == null)
        {
            return (0, 0);
        }
        var layout = Presentation.ScreenLayout.Of(tree.Root);
        // Dividing by Scale converts viewport pixels to logical units, e.g. 128 px becomes 80.
        return (layout.SafeTop / Scale, layout.SafeBottom / Scale);
    }

    /// <summary>Makes long body text wrap on a compact (two-column-on-phone) screen.</summary>
    public static Label Wrap(Label l)
    {
        if (Compact)
        {
            l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        }
        return l;
    }

    public static Theme Theme
    {
        get
        {
            // Skin.Available is read only on the first build. Later reads get whichever branch ran
            // then.
            if (_theme != null)
            {
                return _theme;
            }
            var t = new Theme { DefaultFontSize = 22 };
            // The plain styles go in first. The skin branch below overwrites the same entries when
            // a skin is bound.
            t.SetStylebox("normal", "Button", ThemeBox(new Color(0.1f, 0.16f, 0.24f, 0.9f), new Color(0.3f, 0.42f, 0.55f, 1f), 1));
            t.SetStylebox("hover", "Button", ThemeBox(new Color(0.14f, 0.22f, 0.32f, 0.95f), new Color(0.5f, 0.65f, 0.8f, 1f), 1));
            t.SetStylebox("pressed", "Button", ThemeBox(new Color(0.2f, 0.16f, 0.06f, 0.95f), Accent, 2));
            t.SetStylebox("focus", "Button", ThemeBox(new Color(0, 0, 0, 0), Accent, 3));
            t.SetStylebox("disabled", "Button", ThemeBox(new Color(0.08f, 0.1f, 0.12f, 0.7f), new Color(0.2f, 0.22f, 0.25f, 1f), 1));
            t.SetColor("font_color", "Button", Ink);
            t.SetColor("font_focus_color", "Button", Accent);
            t.SetColor("font_hover_color", "Button", Ink);
            t.SetColor("font_disabled_color", "Button", new Color(0.5f, 0.5f, 0.55f, 1f));
            t.SetStylebox("panel", "PanelContainer", ThemeBox(Panel, new Color(0.3f, 0.45f, 0.6f, 0.6f), 1));
            t.SetColor("font_color", "Label", Ink);
            t.SetStylebox("focus", "HSlider", ThemeBox(new Color(0, 0, 0, 0), Accent, 2));
            t.SetStylebox("focus", "CheckButton", ThemeBox(new Color(0, 0, 0, 0), Accent, 2));
            t.SetStylebox("focus", "OptionButton", ThemeBox(new Color(0, 0, 0, 0), Accent, 3));
            t.SetStylebox("normal", "OptionButton", ThemeBox(new Color(0.1f, 0.16f, 0.24f, 0.9f), new Color(0.3f, 0.42f, 0.55f, 1f), 1));
            t.SetStylebox("hover", "OptionButton", ThemeBox(new Color(0.14f, 0.22f, 0.32f, 0.95f), new Color(0.5f, 0.65f, 0.8f, 1f), 1));
            if (Skin.Available)
            {
                t.SetStylebox("normal", "Button", Skin.Button("btn_blue", 26, 8));
                t.SetStylebox("hover", "Button", Skin.Button("btn_blue_hover", 26, 8));
                t.SetStylebox("pressed", "Button", Skin.Button("btn_blue_pressed", 26, 8));
                t.SetStylebox("disabled", "Button", Skin.Button("btn_disabled", 26, 8));
                t.SetStylebox("focus", "Button", Focus());
                t.SetFont("font", "Button", Skin.Font);
                t.SetFontSize("font_size", "Button", 24);
                t.SetColor("font_focus_color", "Button", new Color(1f, 0.92f, 0.6f, 1f));
                t.SetColor("font_hover_color", "Button", new Color(1f, 1f, 1f, 1f));
                foreach (var type in new[] { "OptionButton" })
                {
                    t.SetStylebox("normal", type, Skin.Button("btn_blue", 26, 6));
                    t.SetStylebox("hover", type, Skin.Button("btn_blue_hover", 26, 6));
                    t.SetStylebox("pressed", type, Skin.Button("btn_blue_pressed", 26, 6));
                    t.SetStylebox("focus", type, Focus());
                }
                t.SetStylebox("panel", "PanelContainer", Window());
                t.SetStylebox("tab_selected", "TabContainer", Skin.Button("btn_gold_pressed", 22, 8));
                t.SetStylebox("tab_unselected", "TabContainer", Skin.Button("btn_blue", 22, 8));
                t.SetStylebox("tab_hovered", "TabContainer", Skin.Button("btn_blue_hover", 22, 8));
                t.SetStylebox("tab_focus", "TabContainer", Focus());
                t.SetStylebox("panel", "TabContainer", Flat(new Color(0.01f, 0.05f, 0.09f, 0.75f),
                    new Color(0.2f, 0.5f, 0.75f, 0.5f), 1, radius: 6, padX: 8, padY: 8));
                t.SetFont("font", "TabContainer", Skin.Font);
                t.SetFontSize("font_size", "TabContainer", 22);
                t.SetConstant("side_margin", "TabContainer", 0);
                t.SetColor("font_selected_color", "TabContainer", new Color(1f, 0.98f, 0.9f, 1f));
                t.SetColor("font_unselected_color", "TabContainer", new Color(0.75f, 0.85f, 0.95f, 1f));
                t.SetColor("font_hovered_color", "TabContainer", new Color(1f, 1f, 1f, 1f));
                t.SetColor("font_outline_color", "TabContainer", new Color(0.02f, 0.05f, 0.1f, 1f));
                t.SetConstant("outline_size", "TabContainer", 4);
                t.SetStylebox("slider", "HSlider", Skin.Box("slider_track", 8, 8, 8, 8, 0, 6, 1f));
                t.SetStylebox("grabber_area", "HSlider", Skin.Box("slider_fill", 6, 6, 6, 6, 0, 5, 1f));
                t.SetStylebox("grabber_area_highlight", "HSlider", Skin.Box("slider_fill", 6, 6, 6, 6, 0, 5, 1f));
                t.SetIcon("grabber", "HSlider", Knob(new Color(1f, 0.78f, 0.25f, 1f)));
                t.SetIcon("grabber_highlight", "HSlider", Knob(new Color(1f, 0.9f, 0.55f, 1f)));
                t.SetIcon("checked", "CheckButton", Skin.Tex("toggle_on"));
                t.SetIcon("unchecked", "CheckButton", Skin.Tex("toggle_off"));
                t.SetIcon("checked", "CheckBox", Skin.Tex("toggle_on"));
                t.SetIcon("unchecked", "CheckBox", Skin.Tex("toggle_off"));
            }
            _theme = t;
            return t;
        }
    }

    /// <summary>The theme's plain box: rounded, bordered, no shadow.</summary>
    internal static StyleBoxFlat ThemeBox(Color bg, Color border, int bw = 2) =>
        new()
        {
            BgColor = bg,
            BorderColor = border,
            BorderWidthBottom = bw,
            BorderWidthTop = bw,
            BorderWidthLeft = bw,
            BorderWidthRight = bw,
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6,
            CornerRadiusTopLeft = 6,
            CornerRadiusTopRight = 6,
            ContentMarginLeft = 18,
            ContentMarginRight = 18,
            ContentMarginTop = 8,
            ContentMarginBottom = 8,
        };

    /// <summary>
    /// Buttons are at least 50 tall. minWidth defaults to 360.
    /// </summary>
    public static Button Button(string text, Action onPressed, int minWidth = 360)
    {
        var b = new Button
        {
            Text = text,
            CustomMinimumSize = new Vector2(minWidth, 50),
            FocusMode = Control.FocusModeEnum.All,
        };
        b.Pressed += onPressed;
        WithSounds(b);
        return b;
    }

    /// <summary>Adds the UI click on press and the hover tick on mouse-over (skipped while disabled).</summary>
    public static T WithSounds<T>(T b) where T : BaseButton
    {
        // Each call adds new handlers, so a button passed through twice plays every sound twice.
        b.Pressed += () => Sound("ui_click", -8f);
        b.MouseEntered += () =>
        {
            // Disabled is checked at hover time, so a button enabled later ticks normally.
            if (!b.Disabled)
            {
                Sound("ui_hover", -16f);
            }
        };
        return b;
    }

    static AudioStreamPlayer _uiPlayer, _uiHover;
    static readonly Dictionary<string, AudioStream> _uiStreams = new();

    public static void ClearCache()
    {
        // Stops both players and drops their streams before the streams are disposed, so no player
        // is left holding a disposed stream.
        foreach (var p in new[] { _uiPlayer, _uiHover })
        {
            // IsInstanceValid guards against players already freed along with the tree.
            if (p != null && GodotObject.IsInstanceValid(p))
            {
                p.Stop();
                p.Stream = null;
            }
        }
        foreach (var s in _uiStreams.Values)
        {
            s.Dispose();
        }
        _uiStreams.Clear();
        // With the players nulled, the next Sound call creates fresh ones.
        _uiHover = _uiPlayer = null;
    }

    /// <summary>Plays a UI sound from res://Audio/Sfx on the UI bus. Hover ticks have a voice of
    /// their own so they never cut a click short; both keep playing while the tree is paused.</summary>
    public static void Sound(string name, float volumeDb)
    {
        if (Engine.GetMainLoop() is not SceneTree tree) return;
        // Streams are cached by name. A missing file is not cached, so its path is checked again
        // on every call.
        if (!_uiStreams.TryGetValue(name, out var stream))
        {
            var path = $"res://Audio/Sfx/{name}.ogg";
            // A missing sound is silently skipped.
            if (!ResourceLoader.Exists(path)) return;
            _uiStreams[name] = stream = GD.Load<AudioStream>(path);
        }
        bool hover = name == "ui_hover";
        // Hover has its own player. Every other name shares one, so a new click restarts that
        // player and cuts the previous sound.
        var player = hover ? _uiHover : _uiPlayer;
        if (player == null || !GodotObject.IsInstanceValid(player))
        {
            // Processes always so UI sounds play while paused. It is parented to the root, not the
            // calling screen, and recreated if freed.
            player = new AudioStreamPlayer { Bus = AudioSetup.UI, ProcessMode = Node.ProcessModeEnum.Always };
            tree.Root.AddChild(player);
            if (hover) _uiHover = player; else _uiPlayer = player;
        }
        player.Stream = stream;
        player.VolumeDb = volumeDb;
        player.Play();
    }


    /// <summary>An optional briefing illustration by name, or null when there is none.</summary>
    public static Texture2D BriefingArt(string name)
    {
        var p = $"res://Art/Briefing/{name}.jpg";
        // Null when no file exists under that name.
        return ResourceLoader.Exists(p) ? GD.Load<Texture2D>(p) : null;
    }

    /// <summary>A mission's stage illustration, falling back to its theatre's when the mission
    /// has none of its own.</summary>
    public static Texture2D StageArt(Core.Content.MissionDefinition m) =>
        BriefingArt(m.Id) ?? BriefingArt(m.TheatreId);

    /// <summary>A full-width illustrated header: the image behind a readable gradient with the
    /// tab's title laid over its foot — the same treatment the between-mission briefing has.</summary>
    public static Control ImageHeader(Texture2D tex, Vector2 size, string kicker, string title,
        string subtitle, int titleSize = 96)
    {
        // On a compact screen the band and its type shrink to the column rather than wrapping
        // the title letter by letter.
        if (Compact && size.X > ContentWidth)
        {
            // e.g. a 1200×400 header against a 475 content width: k ≈ 0.40 gives 475×158, and a 96
            // title shrinks to 38, then rises to the 56 floor.
            var k = ContentWidth / size.X;
            size *= k;
            titleSize = Mathf.Max(56, (int)(titleSize * k));
        }
        var c = new Control { CustomMinimumSize = size, ClipContents = true, MouseFilter = Control.MouseFilterEnum.Ignore };
        if (tex != null)
        {
            var art = new TextureRect { Texture = tex, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered };
            art.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            c.AddChild(art, false, Node.InternalMode.Disabled);
        }
        else
        {
            c.AddChild(new ColorRect { Color = new Color(0.05f, 0.08f, 0.12f, 1), Size = size },
                false, Node.InternalMode.Disabled);
        }
        var grad = new Gradient();
        grad.SetColor(0, new Color(0, 0, 0, 0));
        // Clear down to 45%, then darken toward the foot so the title stays readable.
        grad.AddPoint(0.45f, new Color(0.01f, 0.02f, 0.05f, 0.05f));
        grad.SetColor(grad.GetPointCount() - 1, new Color(0.01f, 0.02f, 0.05f, 0.92f));
        // A 4×128 gradient stretched over the whole header. FillTo (0,1) runs it from top to
        // bottom.
        var shade = new TextureRect
        {
            Texture = new GradientTexture2D { Gradient = grad, FillFrom = Vector2.Zero,
                FillTo = new Vector2(0, 1), Width = 4, Height = 128 },
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
        };
        shade.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        c.AddChild(shade, false, Node.InternalMode.Disabled);
        var foot = VBox(0);
        // The foot block starts titleSize + 118 above the bottom and is titleSize + 80 tall,
        // leaving 38 px below it. With a 96 title in a 400-tall header it starts at y = 186.
        foot.Position = new Vector2(36, size.Y - (titleSize + 118));
        foot.Size = new Vector2(size.X - 72, titleSize + 80);
        var kick = Label(kicker, 24, Accent);
        kick.AddThemeFontOverride("font", Display(0.6f, 8));
        var head = Label(title, titleSize, Ink);
        head.AddThemeFontOverride("font", Display(1.1f, 10));
        head.AddThemeConstantOverride("outline_size", 6);
        head.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.6f));
        var sub = Label(subtitle, 24, new Color(0.85f, 0.9f, 0.95f, 1));
        foot.AddChild(kick, false, Node.InternalMode.Disabled);
        foot.AddChild(head, false, Node.InternalMode.Disabled);
        foot.AddChild(sub, false, Node.InternalMode.Disabled);
        c.AddChild(foot, false, Node.InternalMode.Disabled);
        return c;
    }

    /// <summary>A small labelled statistic — "BOMBS 3" — framed in the UI panel style.</summary>
    public static Control Chip(string label, string value)
    {
        var p = new PanelContainer();
        // 9-slice chip panel on the bound skin; flat-box fallback otherwise. Padding kept per side
        // (not the 9-slice's equal hint) — the chips are wide and short, hint-width padding would
        // swallow them.
        p.AddThemeStyleboxOverride("panel", Skin.Available
            ? Skin.Box("field", 18, 16, 18, 16, 20, 8)
            : Flat(new Color(0.10f, 0.15f, 0.22f, 0.95f), new Color(0.3f, 0.42f, 0.55f, 0.7f), 1,
                radius: 14, padX: 16, padY: 8));
        var row = HBox(10);
        row.AddChild(Label(label, 18, Muted), false, Node.InternalMode.Disabled);
        row.AddChild(Label(value, 20, Ink), false, Node.InternalMode.Disabled);
        p.AddChild(row, false, Node.InternalMode.Disabled);
        return p;
    }

    /// <summary>A centred row of chips: an HBox on desktop; on a compact screen an HFlowContainer,
    /// so a row too wide for the phone column wraps inside it instead of running off the edge.</summary>
    public static Container ChipRow(int sep = 14)
    {
        if (!Compact)
        {
            var row = HBox(sep);
            row.Alignment = BoxContainer.AlignmentMode.Center;
            return row;
        }
        var flow = new HFlowContainer { Alignment = FlowContainer.AlignmentMode.Center };
        flow.AddThemeConstantOverride("h_separation", sep);
        flow.AddThemeConstantOverride("v_separation", sep);
        return flow;
    }

    /// <summary>The game's heading and command face — the brass display serif with a faint embolden,
    /// so titles read as inked orders rather than generic UI type. Falls back to the theme serif.</summary>
    public static Font Display(float embolden = 1.1f, int spacing = 6)
    {
        var face = Skin.Font;
        // With the skin font, embolden is ignored and spacing is halved (8 becomes 4). The
        // fallback font emboldens and uses the full spacing.
        return face != null ? new FontVariation { BaseFont = face, SpacingGlyph = spacing / 2 }
            : new FontVariation { BaseFont = ThemeDB.FallbackFont, VariationEmbolden = embolden, SpacingGlyph = spacing };
    }

    /// <summary>A flat round slider knob that stays legible at small sizes. Tinted fill with a
    /// lighter top and a dark edge.</summary>
    static ImageTexture Knob(Color c)
    {
        // 34×34 px. Pixel centres are offset by 0.5 so the disc is symmetric.
        const int n = 34;
        var img = Image.CreateEmpty(n, n, false, Image.Format.Rgba8);
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                var d = new Vector2(x - n / 2f + 0.5f, y - n / 2f + 0.5f).Length();
                // Alpha falls from 1 to 0 across the last pixel of the radius, giving a one-pixel
                // antialiased rim.
                var a = Mathf.Clamp(n / 2f - d, 0, 1);
                // The outer 4 px is a dark edge. Inside it the tint is lightened by up to 35% on
                // the top row, fading to nothing by row 12 (0.35 − 12/34 < 0).
                var core = d > n / 2f - 4 ? new Color(0.05f, 0.08f, 0.12f, 1)
                    : c.Lerp(new Color(1, 1, 1, 1), Mathf.Clamp(0.35f - y / (float)n, 0f, 0.35f));
                img.SetPixel(x, y, new Color(core, a));
            }
        }
        return ImageTexture.CreateFromImage(img);
    }

    static StyleBoxFlat Focus()
    {
        // Flat adds a 6 px shadow whenever the border is non-zero, so the focus ring drops it.
        var f = Flat(new Color(0, 0, 0, 0), new Color(1f, 0.85f, 0.35f, 0.95f), 3, radius: 6, padX: 0, padY: 0);
        f.ShadowSize = 0;
        // The 3 px expand margin draws the ring just outside the control rather than over its
        // content.
        f.ExpandMarginLeft = f.ExpandMarginRight = f.ExpandMarginTop = f.ExpandMarginBottom = 3;
        return f;
    }

    /// <summary>The standing panel style: the bound skin's 9-slice window frame, or a flat box;
    /// used by panel and tab-page style entries.</summary>
    public static StyleBox Window(float alpha = 0.97f, bool tabTitle = false) => Skin.Available
        // A smaller top pad on a tab page with a title; ordinary windows keep the inset their
        // titles were laid against.
        ? Skin.Box("panel", 150, 110, 180, 44, 44, 0, alpha).SetPad(64, tabTitle ? 22 : 96, 64, 44)
        : Flat(Panel, new Color(0.3f, 0.45f, 0.6f, 0.6f), 1, padX: 18, padY: 10);

    /// <summary>
    /// Returns the same box so the call can chain straight after Skin.Box.
    /// </summary>
    static StyleBoxTexture SetPad(this StyleBoxTexture b, int l, int t, int r, int bottom)
    {
        b.ContentMarginLeft = l; b.ContentMarginTop = t;
        b.ContentMarginRight = r; b.ContentMarginBottom = bottom;
        return b;
    }

    /// <summary>
    /// The shadow appears only with a border: bw 0 gives ShadowSize 0.
    /// </summary>
    static StyleBoxFlat Flat(Color bg, Color border, int bw, int radius = 8, int padX = 18, int padY = 10) =>
        new()
        {
            BgColor = bg,
            BorderColor = border,
            BorderWidthBottom = bw,
            BorderWidthTop = bw,
            BorderWidthLeft = bw,
            BorderWidthRight = bw,
            CornerRadiusBottomLeft = radius,
            CornerRadiusBottomRight = radius,
            CornerRadiusTopLeft = radius,
            CornerRadiusTopRight = radius,
            ContentMarginLeft = padX,
            ContentMarginRight = padX,
            ContentMarginTop = padY,
            ContentMarginBottom = padY,
            ShadowColor = new Color(0f, 0f, 0f, 0.35f),
            ShadowSize = bw > 0 ? 6 : 0,
            ShadowOffset = new Vector2(0, 3),
        };

    /// <summary>A brass call-to-action button: the gold Button-skin 9-slice at heavy hint with the
    /// game's display face on its tiers — used for the menus' commit buttons — or flat when no
    /// skin is bound.</summary>
    public static Button Primary(string text, Action onPressed, int minWidth = 560)
    {
        var b = Button(text, onPressed, minWidth);
        // Taller than a plain button: 84 instead of 50.
        b.CustomMinimumSize = new Vector2(minWidth, 84);
        b.AddThemeFontOverride("font", Display(0.9f, 8));
        // With a skin this is raised to 40 below. The flat fallback keeps 36.
        b.AddThemeFontSizeOverride("font_size", 36);
        if (Skin.Available)
        {
            // The skinned path returns early, so the flat styles below apply only without a skin.
            b.AddThemeStyleboxOverride("normal", Skin.Button("btn_gold_pressed", 34, 10));
            b.AddThemeStyleboxOverride("hover", Skin.Button("btn_gold_hover", 34, 10));
            b.AddThemeStyleboxOverride("pressed", Skin.Button("btn_gold", 34, 12));
            b.AddThemeStyleboxOverride("focus", Focus());
            b.AddThemeFontSizeOverride("font_size", 40);
            foreach (var key in new[] { "font_color", "font_hover_color", "font_focus_color", "font_pressed_color" })
            {
                b.AddThemeColorOverride(key, new Color(1f, 0.98f, 0.9f, 1));
            }

            b.AddThemeColorOverride("font_outline_color", new Color(0.35f, 0.17f, 0f, 1));
            b.AddThemeConstantOverride("outline_size", 8);
            return b;
        }

        b.AddThemeStyleboxOverride("normal", Flat(new Color(0.95f, 0.66f, 0.12f, 1f),
            new Color(1f, 0.88f, 0.5f, 1f), 2, radius: 12, padX: 18, padY: 10));
        b.AddThemeStyleboxOverride("hover", Flat(new Color(1f, 0.76f, 0.24f, 1f),
            new Color(1f, 0.95f, 0.75f, 1f), 2, radius: 12, padX: 18, padY: 10));
        b.AddThemeStyleboxOverride("pressed", Flat(new Color(0.8f, 0.5f, 0.05f, 1f),
            new Color(1f, 0.88f, 0.5f, 1f), 2, radius: 12, padX: 18, padY: 10));
        b.AddThemeStyleboxOverride("focus", Flat(new Color(0, 0, 0, 0), new Color(1f, 1f, 1f, 1f), 4,
            radius: 12, padX: 18, padY: 10));
        foreach (var key in new[] { "font_color", "font_hover_color", "font_focus_color", "font_pressed_color" })
            b.AddThemeColorOverride(key, new Color(0.12f, 0.07f, 0.02f, 1f));
        return b;
    }

    public static Button Choice(string text, ButtonGroup group, Action onSelected, int minWidth,
        int minHeight = 56, int fontSize = 22)
    {
        var b = new Button { Text = text };
        b.ToggleMode = true;
        b.ButtonGroup = group;
        b.FocusMode = Control.FocusModeEnum.All;
        b.CustomMinimumSize = new Vector2(minWidth, minHeight);
        b.Alignment = HorizontalAlignment.Center;
        b.AddThemeFontSizeOverride("font_size", fontSize);
        // Call-to-action segmented button: muted blue when idle, gold when selected — the
        // game's one accent — with deeper hints so the frame never eats the wrapped label.
        if (Skin.Available)
        {
            b.AddThemeStyleboxOverride("normal", Skin.Button("btn_blue", 20, 6));
            b.AddThemeStyleboxOverride("hover", Skin.Button("btn_blue_hover", 20, 6));
            b.AddThemeStyleboxOverride("pressed", Skin.Button("btn_gold_pressed", 20, 6));
            b.AddThemeStyleboxOverride("hover_pressed", Skin.Button("btn_gold_hover", 20, 6));
            b.AddThemeStyleboxOverride("disabled", Skin.Button("btn_disabled", 20, 6));
            b.AddThemeStyleboxOverride("focus", Focus());
            b.AddThemeColorOverride("font_pressed_color", new Color(1f, 0.98f, 0.9f, 1));
            b.AddThemeColorOverride("font_hover_pressed_color", new Color(1f, 1f, 1f, 1));
            b.AddThemeColorOverride("font_outline_color", new Color(0.02f, 0.05f, 0.1f, 0.8f));
            b.AddThemeConstantOverride("outline_size", 4);
            // Fires only on turning on, so the group switching the previous choice off calls
            // nothing.
            b.Toggled += (on) => { if (on) onSelected(); };
            WithSounds(b);
            return b;
        }

        b.AddThemeStyleboxOverride("normal", Flat(new Color(0.07f, 0.12f, 0.19f, 0.88f),
            new Color(0.3f, 0.42f, 0.55f, 0.8f), 1, padX: 18, padY: 10));
        b.AddThemeStyleboxOverride("hover", Flat(new Color(0.12f, 0.2f, 0.3f, 0.95f),
            new Color(0.55f, 0.7f, 0.85f, 1f), 1, padX: 18, padY: 10));
        b.AddThemeStyleboxOverride("pressed", Flat(new Color(0.22f, 0.17f, 0.06f, 0.95f),
            Accent, 3, padX: 18, padY: 10));
        b.AddThemeStyleboxOverride("hover_pressed", Flat(new Color(0.28f, 0.21f, 0.08f, 0.95f),
            Accent, 3, padX: 18, padY: 10));
        b.AddThemeStyleboxOverride("disabled", Flat(new Color(0.05f, 0.07f, 0.09f, 0.75f),
            new Color(0.2f, 0.22f, 0.25f, 1f), 1, padX: 18, padY: 10));
        b.AddThemeColorOverride("font_pressed_color", Accent);
        b.AddThemeColorOverride("font_hover_pressed_color", Accent);
        b.Toggled += (on) => { if (on) onSelected(); };
        WithSounds(b);
        return b;
    }

    public static Label Label(string text, int size = 22, Color? color = null,
        HorizontalAlignment alignment = HorizontalAlignment.Left)
    {
        var l = new Label { Text = text, HorizontalAlignment = alignment };
        l.AddThemeFontSizeOverride("font_size", size);
        // Without a colour, the theme's Label colour (Ink) applies.
        if (color.HasValue)
        {
            l.AddThemeColorOverride("font_color", color.Value);
        }
        return l;
    }

    public static VBoxContainer VBox(int sep = 12)
    {
        var b = new VBoxContainer();
        b.AddThemeConstantOverride("separation", sep);
        return b;
    }

    public static HBoxContainer HBox(int sep = 12)
    {
        var b = new HBoxContainer();
        b.AddThemeConstantOverride("separation", sep);
        return b;
    }

    /// <summary>
    /// A full-screen modal panel (the confirm-launch dialog): a dim over the tab content and a
    /// centred window. The caller adds its controls to the "body" box and declares its buttons'
    /// focus neighbours so the gamepad can reach them.
    /// </summary>
    public static (Control overlay, VBoxContainer body) Overlay(string title, float dim = 0.55f,
        float minWidth = 560)
    {
        // Stop keeps clicks from reaching the content under the dim. The backdrop itself ignores
        // them.
        var overlay = new Control { Theme = Theme, MouseFilter = Control.MouseFilterEnum.Stop };
        overlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);

        var backdrop = new ColorRect { Color = new Color(0, 0, 0, dim), MouseFilter = Control.MouseFilterEnum.Ignore };
        backdrop.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        overlay.AddChild(backdrop);

        var centre = new CenterContainer();
        centre.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        overlay.AddChild(centre);

        // On phone a wide desktop dialog would overrun the screen: the panel fits the column and
        // tall bodies scroll; desktop dims and sizes are untouched.
        bool wide = Compact && minWidth >= 1000;
        var (inTop, inBottom) = SafeInsets();
        if (Compact)
        {
            // Keep the centred panel clear of the top and bottom safe areas.
            centre.OffsetTop = inTop;
            centre.OffsetBottom = -inBottom;
        }
        // Narrower dialogs keep their width on a phone unless it exceeds the column: min(560, 675
        // − 32) = 560.
        var panel = new PanelContainer
        {
            CustomMinimumSize = new Vector2(Compact ? Mathf.Min(minWidth, LogicalSize.X - 32) : minWidth, 0),
        };
        if (wide)
        {
            // Wide dialogs take the whole column whatever minWidth asked for.
            panel.CustomMinimumSize = new Vector2(LogicalSize.X - 32, 0);
        }
        // A titled dialog gets the smaller top pad.
        panel.AddThemeStyleboxOverride("panel", Window(tabTitle: title.Length > 0));
        centre.AddChild(panel);

        var margin = new MarginContainer();
        foreach (var side in new[] { "left", "right", "top", "bottom" })
        {
            margin.AddThemeConstantOverride("margin_" + side, 28);
        }
        panel.AddChild(margin);

        var body = VBox(14);
        if (wide)
        {
            // Only the body scrolls: the title sits outside the ScrollContainer, so no drag can
            // carry it out of frame. Its height is reserved before the body sizes.
            var page = VBox(14);
            margin.AddChild(page);
            // Reserves 168 logical px of chrome outside the scroll, plus 92 more when a title is
            // shown.
            float reserved = 168;
            if (title.Length > 0)
            {
                page.AddChild(TabTitle(title));
                if (Skin.Available)
                {
                    page.AddChild(new Control { CustomMinimumSize = new Vector2(0, 30) });
                }
                reserved += 92;
            }
            var scroll = new ScrollContainer
            {
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
                // With touch controls, tapping a control would otherwise scroll it into view on
                // every tap; the keyboard path keeps FollowFocus.
                FollowFocus = !TouchControls.Enabled,
            };
            body.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            scroll.AddChild(body);
            page.AddChild(scroll);
            // e.g. 1500 logical height, insets of 30 and 20, and a title: 1500 − 50 − 260 = 1190
            // at most for the body.
            float maxH = LogicalSize.Y - inTop - inBottom - reserved;
            // The scroll grows with its body up to the room left on screen.
            body.MinimumSizeChanged += () =>
                scroll.CustomMinimumSize = new Vector2(0, Mathf.Min(body.GetCombinedMinimumSize().Y, maxH));
            // Deferred so the measurement happens after the caller has filled the body in the same
            // frame.
            body.Ready += () => Callable.From(() =>
                scroll.CustomMinimumSize = new Vector2(0, Mathf.Min(body.GetCombinedMinimumSize().Y, maxH)))
                .CallDeferred();
            return (overlay, body);
        }
        margin.AddChild(body);

        if (title.Length > 0)
        {
            body.AddChild(TabTitle(title));
            // ornate skin: clear the tabs strip's hanging ornaments before the next control
            if (Skin.Available)
            {
                body.AddChild(new Control { CustomMinimumSize = new Vector2(0, 30) });
            }
        }

        return (overlay, body);
    }

    /// <summary>A tab-page title: the game's display serif in cool command-space blue
    /// with a dark outline, so it reads as a heading that belongs to its page rather than a
    /// floating label.</summary>
    public static Label TabTitle(string text)
    {
        if (!Skin.Available)
        {
            // Without a skin this is a plain accent-coloured label, with no display face or
            // outline.
            return Label(text, 34, Accent, HorizontalAlignment.Center);
        }
        var l = Label(text, 34, new Color(0.50f, 0.82f, 1f, 1f), HorizontalAlignment.Center);
        l.AddThemeFontOverride("font", Display(0.6f, 8));
        l.AddThemeColorOverride("font_outline_color", new Color(0.01f, 0.06f, 0.12f, 1));
        l.AddThemeConstantOverride("outline_size", 6);
        return l;
    }

    /// <summary>Focus the first focusable descendant in the next frame.</summary>
    public static void FocusFirst(Control root)
    {
        var first = FindFocusable(root);
        // Deferred to the next frame. Nothing happens when no control qualifies.
        first?.CallDeferred(Control.MethodName.GrabFocus);
    }

    static Control FindFocusable(Node n)
    {
        // Depth-first: a child's descendants are searched before the next sibling.
        foreach (var child in n.GetChildren())
        {
            // Hidden controls, such as inactive tab pages, and disabled buttons are passed over.
            if (child is Control c && c.FocusMode == Control.FocusModeEnum.All && c.IsVisibleInTree() &&
                !(c is BaseButton b && b.Disabled))
            {
                return c;
            }
            if (FindFocusable(child) is { } found)
            {
                return found;
            }
        }
        return null;
    }
}
