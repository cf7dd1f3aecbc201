/*
 * Builds the title screen: an orthographic 3D backdrop with three looping aircraft, menu music,
 * and a UI layer with the title block and main menu panel. `_Ready` builds everything and may
 * divert to a screenshot capture or straight to a story, briefing or sub-screen, based on `App`
 * state and command-line flags. Each sub-screen is an overlay added under `_root` while the menu
 * (and usually the title) is hidden. `CloseScreen` or a local close undoes that. Difficulty and
 * mission choices live in `_difficultyIndex` and `_missionIndex`, are read through the clamped
 * `Ruleset` and `MissionId` properties, and feed the launch helpers. `_Process` animates the
 * formation and weather each frame.
 */
using System;
using Godot;
using Stormbreak.Core.Content;
using Stormbreak.Core.Persistence;
using Stormbreak.Core.Sim;
using Stormbreak.Game.Presentation;

namespace Stormbreak.Game.Flow;

/// <summary>Title screen with a cinematic formation flythrough behind the menu.</summary>
public partial class MainMenu : Node3D
{
    /// <summary>
    /// Base offsets for the leader (index 0, pushed forward on Z) and two wingmen flanking it
    /// symmetrically on X. `_Process` adds its sway on top of these every frame.
    /// </summary>
    private static readonly Vector3[] Formation =
    {
        new Vector3(0f, 0.6f, -2.2f),
        new Vector3(-3.6f, 0.3f, 0.6f),
        new Vector3(3.6f, 0.3f, 0.6f),
    };

    private EnvironmentController _env;
    /// <summary>
    /// Sized to match `Formation`; `_Process` indexes both arrays with the same loop counter.
    /// </summary>
    private readonly Node3D[] _planes = new Node3D[3];
    /// <summary>
    /// Accumulated backdrop scroll distance, advancing 5 units per second in `_Process`.
    /// </summary>
    private float _scroll;
    private double _time;
    private Control _root;
    private Control _menu;
    private Control _title;
    private int _missionIndex;
    /// <summary>
    /// Starts at 1 so it matches the Segmented controls, which all preselect the middle option.
    /// </summary>
    private int _difficultyIndex = 1;
    /// <summary>
    /// Holds the overlay currently shown; set when an overlay opens and cleared on close.
    /// </summary>
    private Control _sub;
    private AudioStreamPlayer _music;
    /// <summary>
    /// The focused default button, assigned in `BuildMenu`. `CloseScreen` checks `IsInstanceValid`
    /// before focusing it.
    /// </summary>
    private Button _primary;

    public override void _ExitTree()
    {
        // Stops playback and detaches the stream from the player before disposing it, so the
        // player no longer references the disposed resource.
        var s = _music.Stream; _music.Stop(); _music.Stream = null; s?.Dispose();
    }

    public override void _Ready()
    {
        // `KeepAspect` Height fixes the vertical extent to `CombatSpace.OrthoSize`, so wider
        // windows show more sideways rather than cropping top and bottom.
        var camera = new Camera3D
        {
            Projection = Camera3D.ProjectionType.Orthogonal,
            Size = CombatSpace.OrthoSize,
            KeepAspect = Camera3D.KeepAspectEnum.Height,
            Current = true,
            Far = 200f,
        };
        camera.Transform = CombatSpace.CameraTransform();
        AddChild(camera);
        _env = new EnvironmentController();
        AddChild(_env);
        // The seed is a constant literal, so this call receives the same value on every launch.
        _env.Setup(App.Instance.Settings, 12345ul, false, null);
        for (int i = 0; i < _planes.Length; i++)
        {
            _planes[i] = MeshKit.Kestrel();
            _planes[i].Scale = Vector3.One * 1.5f;
            AddChild(_planes[i]);
        }
        // Called before the player is created so that the `AudioSetup.Music` bus it is assigned to
        // exists.
        AudioSetup.EnsureBuses();
        var stream = GD.Load<AudioStreamOggVorbis>("res://Audio/Music/menu_orch.ogg");
        stream.Loop = true;
        _music = new AudioStreamPlayer { Stream = stream, Bus = AudioSetup.Music, VolumeDb = -6f };
        AddChild(_music);
        _music.Play();
        var layer = new CanvasLayer();
        AddChild(layer);
        _root = new UiRoot { Theme = Ui.Theme };
        layer.AddChild(_root);
        // Vertical shade: 0.75 alpha at the top, fading to clear by 0.3, clear through 0.5, then
        // darkening to 0.88 at the bottom. This darkens the backdrop behind the title and the menu
        // panel while leaving the middle band open.
        var gradient = new Gradient();
        gradient.SetColor(0, new Color(0.01f, 0.03f, 0.07f, 0.75f));
        gradient.AddPoint(0.3f, new Color(0.01f, 0.03f, 0.07f, 0f));
        gradient.AddPoint(0.5f, new Color(0.01f, 0.03f, 0.07f, 0f));
        // After the two inserted points, the last index is the end stop, so this colours the
        // bottom edge.
        gradient.SetColor(gradient.GetPointCount() - 1, new Color(0.01f, 0.03f, 0.07f, 0.88f));
        // A 4×256 texture stretched over the full rect. Ignoring the mouse lets clicks reach the
        // controls added after it.
        var shade = new TextureRect
        {
            Texture = new GradientTexture2D
            {
                Gradient = gradient,
                FillFrom = new Vector2(0f, 0f),
                FillTo = new Vector2(0f, 1f),
                Width = 4,
                Height = 256,
            },
            StretchMode = TextureRect.StretchModeEnum.Scale,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        shade.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(shade);
        BuildTitle();
        BuildMenu();

        // Screenshot mode: hides the planes, title and menu and silences music. After 3 seconds it
        // writes the viewport image to the given path and quits. The early return skips the
        // fade-in, the notice and all story routing.
        string splashPath = Cmd.Get("--splash-shot");
        if (splashPath != null && splashPath.Length > 0)
        {
            foreach (Node3D plane in _planes)
            {
                plane.Visible = false;
            }
            _title.Visible = false;
            _menu.Visible = false;
            _music.Stop();
            GetTree().CreateTimer(3.0).Timeout += () =>
            {
                GetViewport().GetTexture().GetImage().SavePng(splashPath);
                GD.Print("splash saved: " + splashPath);
                GetTree().Quit();
            };
            return;
        }

        // A one-shot message from `App`. It is cleared after being added so it does not reappear
        // when the menu is rebuilt.
        string notice = App.Instance.SaveNotice;
        if (notice != null)
        {
            Label label = Ui.Label(notice, 18, new Color(1f, 0.7f, 0.5f), HorizontalAlignment.Center);
            label.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
            // With CenterTop anchors, an x offset of -400 and a width of 800 centre the label
            // horizontally, 420 units below the top.
            label.Position = new Vector2(-400f, 420f);
            label.Size = new Vector2(800f, 40f);
            _root.AddChild(label);
            App.Instance.SaveNotice = null;
        }

        // Both blocks start transparent. The parallel tween fades the title in after 0.2 s while
        // sliding it down from 60 units above its laid-out Y, and fades the menu in after 0.6 s.
        _title.Modulate = new Color(1f, 1f, 1f, 0f);
        _menu.Modulate = new Color(1f, 1f, 1f, 0f);
        Tween tween = CreateTween().SetParallel(true);
        tween.TweenProperty(_title, "modulate:a", 1f, 0.9f).SetDelay(0.2f);
        tween.TweenProperty(_title, "position:y", _title.Position.Y, 0.9f)
            .From(_title.Position.Y - 60f)
            .SetTrans(Tween.TransitionType.Cubic)
            .SetEase(Tween.EaseType.Out)
            .SetDelay(0.2f);
        tween.TweenProperty(_menu, "modulate:a", 1f, 0.7f).SetDelay(0.6f);
        if (_primary != null)
        {
            // Deferred so focus is taken once the newly added button is in the tree and laid out.
            _primary.CallDeferred(Control.MethodName.GrabFocus);
        }
        else
        {
            Ui.FocusFirst(_menu);
        }

        // A story screen queued by `App` takes priority. Only when none is queued is the `--story`
        // flag consulted.
        string story = App.Instance.PendingStoryScreen;
        if (story == null)
        {
            string requested = Cmd.Get("--story");
            if (requested != null && requested.Length > 0)
            {
                // Builds a fresh active campaign when there is no current mission or a stage is
                // forced. `--stage 3` gives MissionIndex 2; the default of 1 gives 0, and values
                // below 1 clamp to 0.
                if (App.Instance.CampaignMission == null || Cmd.Get("--stage") != null)
                {
                    App.Instance.Progress.Campaign = new CampaignState
                    {
                        Active = true,
                        StagesPerTheatre = 4,
                        MissionIndex = Math.Max(0, (int)Cmd.GetFloat("--stage", 1f) - 1),
                    };
                }
                // The prologue returns immediately, skipping the `--menu-screen` switch and the
                // clearing below.
                if (requested == "prologue")
                {
                    ShowBriefing(prologue: true);
                    return;
                }
                story = requested;
            }
        }
        // Cleared so a queued story screen is shown only once.
        App.Instance.PendingStoryScreen = null;

        // An explicit `--menu-screen` request wins over the briefing or epilogue story chosen
        // above.
        switch (Cmd.Get("--menu-screen"))
        {
            case "select":
                ShowMissionSelect();
                return;
            case "settings":
                ShowSettings();
                return;
            case "credits":
                ShowCredits();
                return;
        }
        if (story == "briefing")
        {
            ShowBriefing(prologue: false);
            return;
        }
        if (story == "epilogue")
        {
            ShowEpilogue();
        }
    }

    /// <summary>
    /// Builds the STORMBREAK logo, an accent rule around "SQUADRON", and a tagline in one vertical
    /// box, stored as `_title` for fading and hiding.
    /// </summary>
    private void BuildTitle()
    {
        VBoxContainer title = Ui.VBox(0);
        title.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        title.GrowHorizontal = Control.GrowDirection.Both;
        // Width is capped at 1400 but shrinks to the logical screen width. Offsetting by minus
        // half the width centres the box on the CenterTop anchor, 120 units down plus the top safe
        // inset.
        float width = Mathf.Min(1400f, Ui.LogicalSize.X);
        title.Position = new Vector2(-width / 2f, 120f + Ui.SafeInsets().top);
        title.Size = new Vector2(width, 0f);
        title.MouseFilter = Control.MouseFilterEnum.Ignore;

        Label logo = Ui.Label("STORMBREAK", Ui.Compact ? 92 : 150, Ui.Ink, HorizontalAlignment.Center);
        logo.AddThemeFontOverride("font", Ui.Display(1.2f, 14));
        logo.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.6f));
        logo.AddThemeConstantOverride("shadow_offset_y", 8);
        logo.AddThemeConstantOverride("shadow_offset_x", 0);
        logo.AddThemeConstantOverride("outline_size", 6);
        logo.AddThemeColorOverride("font_outline_color", new Color(0.03f, 0.08f, 0.15f, 1f));
        title.AddChild(logo);

        HBoxContainer rule = Ui.HBox(28);
        rule.Alignment = BoxContainer.AlignmentMode.Center;
        rule.MouseFilter = Control.MouseFilterEnum.Ignore;
        int bar = Ui.Compact ? 120 : 220;
        rule.AddChild(new ColorRect
        {
            Color = Ui.Accent,
            CustomMinimumSize = new Vector2(bar, 5f),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        });
        Label squadron = Ui.Label("SQUADRON", Ui.Compact ? 48 : 64, Ui.Accent, HorizontalAlignment.Center);
        squadron.AddThemeFontOverride("font", Ui.Display(0.9f, 26));
        squadron.AddThemeConstantOverride("outline_size", 4);
        squadron.AddThemeColorOverride("font_outline_color", new Color(0.15f, 0.08f, 0f, 1f));
        rule.AddChild(squadron);
        rule.AddChild(new ColorRect
        {
            Color = Ui.Accent,
            CustomMinimumSize = new Vector2(bar, 5f),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        });
        title.AddChild(rule);

        Label tagline = Ui.Wrap(Ui.Label("Hold the skies over the reef. Bring down the fortress.", Ui.Compact ? 22 : 26, Ui.Muted, HorizontalAlignment.Center));
        tagline.AddThemeConstantOverride("outline_size", 3);
        tagline.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.7f));
        title.AddChild(new Control { CustomMinimumSize = new Vector2(0f, 18f) });
        title.AddChild(tagline);
        _root.AddChild(title);
        _title = title;
    }

    /// <summary>
    /// Scans every progress record whose key starts with "missionId/". It keeps the highest best
    /// score (returned via `best`, 0 if none match) and the highest medal count. That count is
    /// drawn as six stars: 2 medals gives "★★☆☆☆☆", and 8 medals is capped at six filled stars.
    /// </summary>
    private static string Stars(string missionId, out long best)
    {
        best = 0L;
        int medals = 0;
        foreach (var (key, scoreRecord) in App.Instance.Progress.Records)
        {
            // The trailing slash keeps one id from matching another id that merely begins with the
            // same characters.
            if (key.StartsWith(missionId + "/", StringComparison.Ordinal))
            {
                best = Math.Max(best, scoreRecord.BestScore);
                medals = Math.Max(medals, scoreRecord.Medals.Count);
            }
        }
        return new string('★', Math.Min(medals, 6)) + new string('☆', Math.Max(0, 6 - Math.Min(medals, 6)));
    }

    /// <summary>
    /// Builds the bottom-anchored menu panel. With a campaign mission pending, Continue is the
    /// primary action and a separate difficulty picker governs new campaigns. Without one, the
    /// difficulty picker sits above a New Campaign primary. Both paths assign `_primary`.
    /// </summary>
    private void BuildMenu()
    {
        var margin = new MarginContainer();
        margin.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        foreach (string n in new[] { "left", "right" })
        {
            margin.AddThemeConstantOverride("margin_" + n, Ui.Compact ? 16 : 120);
        }
        // Compact layouts add the bottom safe inset to a 40 margin; otherwise a flat 90 is used.
        margin.AddThemeConstantOverride("margin_bottom", (int)(Ui.Compact ? 40f + Ui.SafeInsets().bottom : 90f));
        margin.MouseFilter = Control.MouseFilterEnum.Ignore;
        _root.AddChild(margin);

        var panel = new PanelContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
            SizeFlagsVertical = Control.SizeFlags.ShrinkEnd,
            Theme = Ui.Theme,
            CustomMinimumSize = new Vector2(Ui.Compact ? Ui.LogicalSize.X - 32f : 1060f, 0f),
        };
        panel.AddThemeStyleboxOverride("panel", Ui.Window(0.93f, true));
        margin.AddChild(panel);

        VBoxContainer box = Ui.VBox(26);
        box.Alignment = BoxContainer.AlignmentMode.End;
        box.MouseFilter = Control.MouseFilterEnum.Ignore;
        panel.AddChild(box);
        _menu = panel;

        App instance = App.Instance;
        MissionDefinition nextMission = instance.CampaignMission;
        box.AddChild(Ui.TabTitle(Campaign.Title.ToUpperInvariant()));
        if (Skin.Available)
        {
            box.AddChild(new Control { CustomMinimumSize = new Vector2(0f, 8f) });
        }
        if (nextMission != null)
        {
            // MissionIndex is zero-based, so the +1 shows the stage number players see: index 0
            // reads "STAGE 1".
            _primary = Ui.Primary($"CONTINUE  ·  STAGE {instance.Campaign.MissionIndex + 1}: {nextMission.Name.ToUpperInvariant()}", () =>
            {
                ShowBriefing(prologue: false);
            }, Ui.Fit(900f));
            if (Ui.Compact)
            {
                _primary.AddThemeFontSizeOverride("font_size", 30);
            }
            _primary.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            box.AddChild(_primary);
            CampaignState campaign = instance.Campaign;
            box.AddChild(Ui.Wrap(Ui.Label($"{campaign.Ruleset} difficulty  ·  Power {campaign.WeaponLevel} / {ContentDb.Cannon.MaxLevel}  ·  Campaign score {campaign.TotalScore:N0}", 22, Ui.Muted, HorizontalAlignment.Center)));
            // Created before the difficulty selector but added after it, so the selector appears
            // above this button. `NewCampaign` reads `Ruleset` when pressed, so whatever the
            // selector last set applies.
            Button button = Ui.Button("Start a new campaign", () =>
            {
                App.Instance.NewCampaign(Ruleset);
                ShowBriefing(prologue: true);
            }, 420);
            button.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            box.AddChild(Segmented("NEW CAMPAIGN DIFFICULTY", new[] { "Assist", "Standard", "Ace" }, 1, i =>
            {
                _difficultyIndex = i;
            }, 180));
            box.AddChild(button);
        }
        else
        {
            box.AddChild(Segmented("DIFFICULTY", new[] { "Assist", "Standard", "Ace" }, 1, i =>
            {
                _difficultyIndex = i;
            }, 200));
            // After one or more completions the label changes to invite a replay, and a completion
            // count is shown beneath.
            string text = instance.Campaign.Completions > 0 ? "NEW CAMPAIGN  ·  FLY IT AGAIN" : "NEW CAMPAIGN";
            _primary = Ui.Primary(text, () =>
            {
                App.Instance.NewCampaign(Ruleset);
                ShowBriefing(prologue: true);
            }, Ui.Fit(760f));
            _primary.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            box.AddChild(_primary);
            if (instance.Campaign.Completions > 0)
            {
                box.AddChild(Ui.Label($"Campaign completed {instance.Campaign.Completions}×", 20, Ui.Accent, HorizontalAlignment.Center));
            }
        }
        box.AddChild(Divider());

        HBoxContainer row = Ui.HBox(16);
        row.Alignment = BoxContainer.AlignmentMode.Center;
        row.AddChild(Tall(Ui.Button("Mission Select", ShowMissionSelect, 280)));
        row.AddChild(Tall(Ui.Button("Settings", ShowSettings, 210)));
        // Quit and the keyboard/mouse help line are only added when touch controls are off.
        if (!TouchControls.Enabled)
        {
            row.AddChild(Tall(Ui.Button("Quit", () =>
            {
                GetTree().Quit();
            }, 170)));
        }
        box.AddChild(row);
        if (!TouchControls.Enabled)
        {
            box.AddChild(Ui.Label("Mouse: steer · Left click fire · Right click roll · Middle click bomb   ·   Q / E dodge roll · B bomb", 17, Ui.Muted, HorizontalAlignment.Center));
        }
        var credits = new Button
        {
            Text = "Credits & licences",
            Flat = true,
            FocusMode = Control.FocusModeEnum.All,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
        };
        credits.AddThemeFontSizeOverride("font_size", Ui.Compact ? 20 : 17);
        credits.AddThemeColorOverride("font_color", Ui.Muted);
        credits.Pressed += ShowCredits;
        box.AddChild(credits);
    }

    /// <summary>
    /// Opens the credits overlay, hiding only the menu; the title stays visible. The local `Close`
    /// therefore restores only the menu, unlike `CloseScreen`.
    /// </summary>
    private void ShowCredits()
    {
        var (root, box) = Ui.Overlay("CREDITS", 0.6f, 1100f);
        VBoxContainer content = box;
        // Non-compact layouts wrap the text in a vertical-only scroll area whose height is
        // min(1150, logical height − 600). Compact layouts write straight into the overlay box.
        // The local helpers append to whichever `content` was chosen.
        if (!Ui.Compact)
        {
            var scroll = new ScrollContainer
            {
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
                CustomMinimumSize = new Vector2(1044f, Mathf.Min(1150f, Ui.LogicalSize.Y - 600f)),
            };
            content = Ui.VBox(14);
            content.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            scroll.AddChild(content);
            box.AddChild(scroll);
        }
        content.AddChild(Ui.Wrap(Ui.Label($"Stormbreak Squadron  ·  v{ProjectSettings.GetSetting("application/config/version")}", 26, Ui.Ink, HorizontalAlignment.Center)));
        AddText("© 2026 ServiceStack, Inc. All rights reserved.");
        AddSection("MUSIC & SOUND");
        AddText("Music by Composer A, Composer B, Composer C, Composer D, Composer E (Studio E), Composer F, Composer G, Composer H and Composer I. Sound effects by Sound Designer A, Sound Designer B, Sound Designer C, Sound Designer D, Sound Designer E, Sound Designer F and Sound Designer G. All CC0, via OpenGameArt.org.");
        AddSection("ART");
        AddText("Island props: Prop Maker (props.example) and Model Maker, CC0. Sprites, effects and interface kit: craftpix.net.");
        AddSection("ENGINE");
        AddText("Made with Godot Engine (godotengine.org) and .NET.");
        AddText(Engine.GetLicenseText(), 15);
        AddText("Portions of this software are copyright © The FreeType Project (www.freetype.org). All rights reserved.", 15);
        AddText(".NET runtime: Copyright (c) .NET Foundation and Contributors. Licensed under the MIT License.", 15);
        // The same delegate serves the Back button and the PauseInput back action, so both close
        // the overlay identically.
        Action onBack = Close;
        Button back = Ui.Button("Back", onBack, 260);
        back.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        // Added to `box`, not `content`, so Back stays outside the scroll area and is always
        // visible.
        box.AddChild(back);
        root.AddChild(new PauseInput
        {
            OnBack = onBack
        });
        _root.AddChild(root);
        _menu.Visible = false;
        _sub = root;
        Ui.FocusFirst(root);

        void AddSection(string t)
        {
            content.AddChild(Ui.Label(t, 24, Ui.Accent, HorizontalAlignment.Left));
        }

        void AddText(string t, int size = 19)
        {
            Label label = Ui.Label(t, size, null, HorizontalAlignment.Left);
            label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            content.AddChild(label);
        }

        void Close()
        {
            root.QueueFree();
            _sub = null;
            _menu.Visible = true;
            Ui.FocusFirst(_menu);
        }
    }

    /// <summary>
    /// Keeps the button's existing minimum width and forces a 64-unit minimum height, giving the
    /// row of main buttons a uniform height.
    /// </summary>
    private static Button Tall(Button b)
    {
        b.CustomMinimumSize = new Vector2(b.CustomMinimumSize.X, 64f);
        return b;
    }

    private static Control Divider()
    {
        var centre = new CenterContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        centre.AddChild(new ColorRect
        {
            Color = new Color(0.35f, 0.7f, 0.95f, 0.35f),
            CustomMinimumSize = new Vector2(Ui.Fit(820f), 2f),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        });
        return centre;
    }

    /// <summary>
    /// Section heading; uses larger, blue text when `Skin.Available` is true and smaller muted text
    /// otherwise.
    /// </summary>
    private static Label Section(string text)
    {
        Label label = Ui.Label(text, Skin.Available ? 26 : 22, Skin.Available ? new Color(0.45f, 0.78f, 1f) : Ui.Muted, HorizontalAlignment.Center);
        label.AddThemeFontOverride("font", Ui.Display(0.6f, 10));
        return label;
    }

    // A labelled row of mutually-exclusive buttons.
    private static Control Segmented(string title, string[] options, int selected, Action<int> onSelect, int width)
    {
        // Exclusivity comes from the shared ButtonGroup. Only the button at index `selected`
        // starts pressed, so an out-of-range `selected` leaves none pressed.
        VBoxContainer node = Ui.VBox(14);
        node.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        node.AddChild(Section(title));
        HBoxContainer row = Ui.HBox(14);
        row.Alignment = BoxContainer.AlignmentMode.Center;
        var buttons = new ButtonGroup();
        for (int i = 0; i < options.Length; i++)
        {
            // Copies the loop counter because the closures would otherwise all capture the single
            // shared `i` and report options.Length.
            int idx = i;
            Button button = Ui.Choice(options[i], buttons, () =>
            {
                onSelect(idx);
            }, width, 64, 24);
            if (i == selected)
            {
                button.ButtonPressed = true;
            }
            row.AddChild(button);
        }
        node.AddChild(row);
        return node;
    }

    /// <summary>
    /// The cast maps the segment position to the enum value; the clamp keeps any stray index within
    /// 0 to 2.
    /// </summary>
    private Ruleset Ruleset => (Ruleset)Math.Clamp(_difficultyIndex, 0, 2);

    /// <summary>
    /// Clamps `_missionIndex` into the list range so a stale index still yields a valid mission id.
    /// </summary>
    private string MissionId => ContentDb.AllMissions[Math.Clamp(_missionIndex, 0, ContentDb.AllMissions.Count - 1)].Id;

    /// <summary>
    /// Launches the selected mission with the base cannon and the menu's difficulty. This is the
    /// Score Attack path.
    /// </summary>
    private void Start(GameMode mode)
    {
        Ui.Sound("ui_start", -4f);
        App.Instance.LaunchDefault(mode, ContentDb.Cannon.Id, Ruleset, MissionId);
    }

    private void StartPractice()
    {
        Ui.Sound("ui_start", -4f);
        // Practice seeds from the current UTC tick count, so each run differs. It starts at weapon
        // level 6, which is the power the briefing chip shows for practice.
        var o = new SessionOptions
        {
            Seed = (ulong)DateTime.UtcNow.Ticks,
            Ruleset = Ruleset,
            Mode = GameMode.Practice,
            WeaponLevel = 6,
        };
        App.Instance.Launch(new MissionLaunch(MissionId, o, false, false, true, false));
    }

    /// <summary>
    /// Shared close for overlays that hid both the menu and the title: frees the overlay, restores
    /// both, and refocuses the primary button if it still exists, else the first menu control.
    /// </summary>
    private void CloseScreen(Control root)
    {
        root.QueueFree();
        _sub = null;
        _menu.Visible = true;
        _title.Visible = true;
        if (IsInstanceValid(_primary))
        {
            _primary.GrabFocus();
        }
        else
        {
            Ui.FocusFirst(_menu);
        }
    }

    /// <summary>
    /// Mission grid overlay. A press on an unlocked card opens that mission's replay briefing.
    /// Locked cards are disabled. Non-compact layouts add difficulty and Score Attack / Finale
    /// Practice controls.
    /// </summary>
    private void ShowMissionSelect()
    {
        var (root, content) = Ui.Overlay("MISSION SELECT", 0.72f, 1260f);
        if (!Ui.Compact)
        {
            content.AddChild(Ui.Label("Clear a stage to unlock the next. Score Attack: base cannon. Finale Practice: full power.", 20, Ui.Muted, HorizontalAlignment.Center));
        }
        var grid = new GridContainer
        {
            Columns = Ui.Compact ? 2 : 4,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
        };
        // Compact uses two columns, each half of the content width after a 12-unit gap. Otherwise
        // four fixed 272-wide columns.
        int width = Ui.Compact ? (int)(Ui.ContentWidth - 12f) / 2 : 272;
        bool compact = Ui.Compact;
        // Compact mode has no difficulty picker here, so it borrows the campaign's ruleset for the
        // duration. The prior choice is saved and restored by `onBack`.
        int chosen = _difficultyIndex;
        if (compact)
        {
            _difficultyIndex = (int)App.Instance.Campaign.Ruleset;
        }
        grid.AddThemeConstantOverride("h_separation", 12);
        grid.AddThemeConstantOverride("v_separation", 12);
        var buttons = new ButtonGroup();

        // Hides the grid and disables its processing, so its PauseInput does not react while the
        // briefing is open. The briefing's back callback re-enables, re-shows and refocuses it.
        void Pick(bool practice = false)
        {
            root.Hide();
            root.ProcessMode = ProcessModeEnum.Disabled;
            ShowBriefing(prologue: false, replay: true, practice, () =>
            {
                root.ProcessMode = ProcessModeEnum.Inherit;
                root.Show();
                _sub = root;
                Ui.FocusFirst(root);
            });
        }

        for (int i = 0; i < ContentDb.AllMissions.Count; i++)
        {
            MissionDefinition mission = ContentDb.AllMissions[i];
            bool unlocked = App.Instance.IsUnlocked(mission.Id);
            string stars = Stars(mission.Id, out long best);
            // The index is zero-based, so the mission at index 2 shows "3 · LOCKED" and "Clear
            // stage 2 first", naming the stage just before it.
            string text = !unlocked
                ? $"{i + 1} · LOCKED\nClear stage {i} first\n{(mission.HasBoss ? "★ Fortress" : " ")}"
                : $"{i + 1} · {mission.Name.ToUpperInvariant()}\n{(mission.HasBoss ? "★ vs " + mission.Boss.Name : Biome.For(mission.Biome).Label)}\n{stars}  {(best > 0L ? $"{best:N0}" : "new")}";
            int idx = i;
            // The Choice callback only records the selection, while the Pressed handler also opens
            // the briefing, so one press selects and proceeds.
            Button button = Ui.Choice(text, buttons, () =>
            {
                _missionIndex = idx;
            }, width, 112, Ui.Compact ? 22 : 17);
            button.Pressed += () =>
            {
                _missionIndex = idx;
                Pick();
            };
            button.ClipText = true;
            button.Disabled = !unlocked;
            button.TooltipText = mission.Briefing;
            // Preselects the current mission only in non-compact layouts and only when that
            // mission is unlocked.
            if (!compact && i == Math.Clamp(_missionIndex, 0, ContentDb.AllMissions.Count - 1) && unlocked)
            {
                button.ButtonPressed = true;
            }
            grid.AddChild(button);
        }
        // If the remembered mission is locked, the selection falls back to the first mission.
        if (!App.Instance.IsUnlocked(MissionId))
        {
            _missionIndex = 0;
        }
        content.AddChild(grid);
        Action onBack = () =>
        {
            if (compact)
            {
                _difficultyIndex = chosen;
            }
            CloseScreen(root);
        };
        if (compact)
        {
            Button back = Ui.Button("Back", onBack, 260);
            back.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            content.AddChild(back);
        }
        else
        {
            // Reflects the current `_difficultyIndex` rather than the default of 1, so the menu's
            // choice carries over.
            content.AddChild(Segmented("DIFFICULTY", new[] { "Assist", "Standard", "Ace" }, _difficultyIndex, i =>
            {
                _difficultyIndex = i;
            }, 200));
            HBoxContainer row = Ui.HBox(20);
            row.Alignment = BoxContainer.AlignmentMode.Center;
            // These buttons open the briefing for the currently selected mission without changing
            // the selection first.
            row.AddChild(Ui.Button("Score Attack", () =>
            {
                Pick();
            }, 320));
            row.AddChild(Ui.Button("Finale Practice", () =>
            {
                Pick(practice: true);
            }, 320));
            row.AddChild(Ui.Button("Back", onBack, 220));
            content.AddChild(row);
        }
        root.AddChild(new PauseInput
        {
            OnBack = onBack
        });
        _root.AddChild(root);
        _menu.Visible = false;
        _title.Visible = false;
        _sub = root;
        Ui.FocusFirst(root);
    }

    /// <summary>
    /// Shows a mission briefing. In replay mode the mission comes from `_missionIndex` and the
    /// power, bombs and difficulty chips use replay values. Otherwise it shows the campaign's
    /// current mission and state. Returns with nothing shown when no mission applies.
    /// </summary>
    private void ShowBriefing(bool prologue, bool replay = false, bool practice = false, Action onBack = null)
    {
        MissionDefinition mission = (replay ? ContentDb.AllMissions[_missionIndex] : App.Instance.CampaignMission);
        if (mission == null) return;

        MissionStory story = Campaign.For(mission.Id);
        CampaignState campaignState = App.Instance.Campaign;
        var (root, box) = Ui.Overlay("", 0.82f, 1300f);
        box.AddThemeConstantOverride("separation", 22);
        box.AddChild(Ui.ImageHeader(Ui.StageArt(mission), new Vector2(1244f, 700f), $"{story.Chapter.ToUpperInvariant()}  ·  STAGE {(replay ? _missionIndex : campaignState.MissionIndex) + 1} OF {ContentDb.AllMissions.Count}", story.Codename.ToUpperInvariant(), story.Theatre + "  ·  " + Biome.For(mission.Biome).Label, 96));
        if (prologue)
        {
            box.AddChild(Ui.Wrap(Ui.Label(Campaign.Prologue, 22, Ui.Muted, HorizontalAlignment.Center)));
        }
        box.AddChild(Ui.Wrap(Ui.Label(story.Briefing, 30, Ui.Ink, HorizontalAlignment.Center)));

        // Compact stacks objectives above the target column; wider layouts place them side by
        // side.
        BoxContainer columns = Ui.Compact ? Ui.VBox(28) : Ui.HBox(28);
        VBoxContainer objectives = Ui.VBox(14);
        objectives.CustomMinimumSize = new Vector2(Ui.Fit(600f), 0f);
        objectives.AddChild(Section("OBJECTIVES"));
        foreach (string item in story.Objectives)
        {
            objectives.AddChild(Ui.Wrap(Ui.Label("▸  " + item, 24, Ui.Accent, HorizontalAlignment.Left)));
        }
        columns.AddChild(objectives);

        VBoxContainer target = Ui.VBox(8);
        if (Ui.Compact)
        {
            target.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        }
        // Falls back to the mission itself when no theatre mission is found.
        MissionDefinition theatreMission = ContentDb.FindMission(mission.TheatreId) ?? mission;
        target.AddChild(Section(mission.HasBoss ? ("TARGET · " + mission.Boss.Name.ToUpperInvariant()) : ("TARGET · " + mission.Leader.ToUpperInvariant())));
        Texture2D art = Ui.BriefingArt("boss_" + mission.TheatreId);
        if (art != null)
        {
            var frame = new Control
            {
                CustomMinimumSize = new Vector2(610f, 305f),
                ClipContents = true
            };
            var picture = new TextureRect
            {
                Texture = art,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered
            };
            picture.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            frame.AddChild(picture);
            // For stages without a boss, the theatre boss art is dimmed and labelled with the
            // stage where that boss appears. `MissionIndex` + 1 gives its one-based number.
            if (!mission.HasBoss)
            {
                picture.Modulate = new Color(0.55f, 0.55f, 0.6f, 1f);
                Label label = Ui.Label($"AHEAD · STAGE {ContentDb.MissionIndex(theatreMission.Id) + 1} · {theatreMission.Boss.Name.ToUpperInvariant()}", 18, Ui.Accent, HorizontalAlignment.Center);
                label.Position = new Vector2(0f, 265f);
                label.Size = new Vector2(610f, 32f);
                frame.AddChild(label);
            }
            target.AddChild(frame);
        }
        Label intel = Ui.Label(story.Intel, 20, Ui.Muted, HorizontalAlignment.Center);
        intel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        intel.CustomMinimumSize = new Vector2(610f, 0f);
        target.AddChild(intel);
        columns.AddChild(target);
        box.AddChild(columns);

        Container board = Ui.ChipRow(14);
        // Replay power is 6 for practice (matching `StartPractice`) and 1 for Score Attack.
        // Campaign shows the saved weapon level.
        board.AddChild(Ui.Chip("POWER", $"{(replay ? (practice ? 6 : 1) : campaignState.WeaponLevel)} / {ContentDb.Cannon.MaxLevel}"));
        // Campaign bombs fall back to 3 when the stored value is null; replays always show 3.
        board.AddChild(Ui.Chip("BOMBS", $"{(replay ? 3 : campaignState.Bombs ?? 3)}"));
        board.AddChild(Ui.Chip("DIFFICULTY", $"{(replay ? Ruleset : campaignState.Ruleset)}"));
        if (!replay && campaignState.TotalScore > 0)
        {
            board.AddChild(Ui.Chip("SCORE", $"{campaignState.TotalScore:N0}"));
        }
        box.AddChild(board);

        HBoxContainer buttons = Ui.HBox(20);
        buttons.Alignment = BoxContainer.AlignmentMode.Center;
        // Replays launch practice or Score Attack from the menu's selections; otherwise the
        // campaign launches its current mission.
        Button primary = Ui.Primary("TAKE OFF", () =>
        {
            if (replay)
            {
                if (practice)
                {
                    StartPractice();
                }
                else
                {
                    Start(GameMode.ScoreAttack);
                }
            }
            else
            {
                Ui.Sound("ui_start", -4f);
                App.Instance.LaunchCampaignMission();
            }
        }, Ui.Compact ? 460 : 560);
        buttons.AddChild(primary);
        // Without a callback this returns to the main menu. With one (from Mission Select) it
        // frees only the briefing and lets the caller restore its own overlay.
        Action back = () =>
        {
            if (onBack == null)
            {
                CloseScreen(root);
            }
            else
            {
                root.QueueFree();
                onBack();
            }
        };
        buttons.AddChild(Ui.Button("Back", back, Ui.Compact ? 200 : 220));
        box.AddChild(buttons);
        root.AddChild(new PauseInput
        {
            OnBack = back
        });
        _root.AddChild(root);
        _menu.Visible = false;
        _title.Visible = false;
        _sub = root;
        primary.CallDeferred(Control.MethodName.GrabFocus);
        // Starts the briefing transparent and fades it in over 0.35 s.
        root.Modulate = new Color(1f, 1f, 1f, 0f);
        CreateTween().TweenProperty(root, "modulate:a", 1f, 0.35f);
    }

    /// <summary>
    /// End-of-campaign overlay with the final score and ruleset. Its single button returns to the
    /// main menu through `CloseScreen`.
    /// </summary>
    private void ShowEpilogue()
    {
        var (root, box) = Ui.Overlay("", 0.85f, 1300f);
        box.AddThemeConstantOverride("separation", 22);
        CampaignState campaign = App.Instance.Campaign;
        box.AddChild(Ui.ImageHeader(Ui.BriefingArt("starfall"), new Vector2(1244f, 700f), Campaign.Title.ToUpperInvariant(), "THE WAR IS OVER", $"Campaign score {campaign.TotalScore:N0}  ·  {campaign.Ruleset}", 88));
        box.AddChild(Ui.Wrap(Ui.Label(Campaign.Epilogue, 28, Ui.Ink, HorizontalAlignment.Center)));
        Action onBack = () =>
        {
            CloseScreen(root);
        };
        Button primary = Ui.Primary("RETURN TO THE RESOLUTE", onBack, 640);
        primary.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        box.AddChild(primary);
        root.AddChild(new PauseInput
        {
            OnBack = onBack
        });
        _root.AddChild(root);
        _menu.Visible = false;
        _title.Visible = false;
        _sub = root;
        primary.CallDeferred(Control.MethodName.GrabFocus);
    }

    /// <summary>
    /// Hides only the menu while the settings panel is open. The panel's Closed event restores and
    /// refocuses the menu.
    /// </summary>
    private void ShowSettings()
    {
        SettingsPanel node = new SettingsPanel();
        _root.AddChild(node);
        _menu.Visible = false;
        node.Closed += () =>
        {
            _menu.Visible = true;
            Ui.FocusFirst(_menu);
        };
    }

    public override void _Process(double delta)
    {
        _time += delta;
        _scroll += (float)delta * 5f;
        // Storm intensity oscillates between 0 and 0.3 with a period of about 126 s (2π / 0.05).
        float storm = 0.15f + 0.15f * Mathf.Sin((float)_time * 0.05f);
        _env.Update(_scroll, storm, delta);
        float t = (float)_time;
        for (int i = 0; i < _planes.Length; i++)
        {
            // Wingmen trail the leader's sway by 0.6 s. They also get a small per-plane wobble on
            // Z, offset by index so they do not move in lockstep.
            float lag = i == 0 ? 0f : 0.6f;
            // Lateral sway of ±3.2 units with a period of about 14 s (2π / 0.45).
            float sway = Mathf.Sin((t - lag) * 0.45f) * 3.2f;
            Vector3 offset = Formation[i] + new Vector3(sway, 0f, Mathf.Sin((t - lag) * 0.3f) * 1.2f + ((i == 0) ? 0f : (Mathf.Sin(t * 0.9f + i) * 0.25f)));
            _planes[i].Position = offset;
            // The bank uses the negative cosine of the sway phase, its rate of change, so the
            // aircraft rolls hardest as it crosses centre and levels at the ends of each swing.
            _planes[i].GetNode<Node3D>("Visual").Rotation = new Vector3(0f, 0f, -Mathf.Cos((t - lag) * 0.45f) * 0.4f);
            if (_planes[i].FindChild("Prop", true, false) is Node3D prop)
            {
                // Rapidly pulses the propeller's depth scale between 0.55 and 1.05 to suggest
                // spinning; offsetting by index keeps planes out of sync.
                prop.Scale = new Vector3(1f, 1f, 0.8f + 0.25f * Mathf.Sin(t * 40f + i));
            }
        }
        // Screenshot mode checked every frame: once elapsed time passes `--shot-at` (default 3 s),
        // the viewport is saved to the given path and the game quits.
        string shotPath = Cmd.Get("--menu-shot");
        if (shotPath != null && shotPath.Length > 0 && _time > Cmd.GetFloat("--shot-at", 3f))
        {
            GetViewport().GetTexture().GetImage().SavePng(shotPath);
            GetTree().Quit();
        }
    }
}
