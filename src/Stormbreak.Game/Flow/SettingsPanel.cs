/*
 * Builds a full-screen modal of settings tabs and applies each option as soon as it changes. Every
 * control writes through a setter lambda into the shared settings document and then calls
 * App.Instance.ApplySettings. _Input switches between two modes. While a binding is being
 * captured, the next usable input event is turned into a rebind. Otherwise it handles closing and
 * tab cycling. Close saves and reapplies the settings, raises Closed and frees the panel.
 */
using System;
using Godot;
using Stormbreak.Core.Persistence;

namespace Stormbreak.Game.Flow;

/// <summary>
/// The settings modal: tabs of live-applying options. Works in pause
/// (process always). Every change writes straight to the live settings and is
/// persisted when the panel closes.
/// </summary>
public partial class SettingsPanel : Control
{
	/// <summary>
	/// Non-null only between Listen and the next accepted or cancelled input, and while set it
	/// diverts every input event in _Input to rebinding.
	/// </summary>
	private string? _listeningAction;
	/// <summary>
	/// The binding button that started the current listen, refocused once the rebind lands so
	/// gamepad navigation resumes in place.
	/// </summary>
	private Button? _listeningButton;
	/// <summary>
	/// Filled only by BuildControls, so on compact layouts, where that tab is skipped, it stays
	/// empty and RefreshBindings does nothing.
	/// </summary>
	private readonly Dictionary<string, (Button Keyboard, Button Mouse, Button Pad)> _bindButtons = new();
	private Label? _hint;
	private TabContainer? _tabs;

	public event Action? Closed;

	/// <summary>
	/// Resolved on every access, so the setter lambdas always write to whatever settings object App
	/// currently holds.
	/// </summary>
	private SettingsDocument S => App.Instance.Settings;

	public override void _Ready()
	{
		Theme = Ui.Theme;
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		// Always mode keeps input and the controls responsive while the scene tree is paused.
		ProcessMode = ProcessModeEnum.Always;

		var dim = new ColorRect { Color = new Color(0, 0, 0, 0.6f) };
		AddChild(dim);
		dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

		var center = new CenterContainer();
		AddChild(center);
		center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		if (Ui.Compact)
		{
			var (safeTop, safeBottom) = Ui.SafeInsets();
			center.OffsetTop = safeTop;
			center.OffsetBottom = -safeBottom;
		}

		// Compact layouts fill the logical width minus a 16-pixel gutter on each side; otherwise
		// the window is a fixed 1120 wide.
		var window = new PanelContainer { CustomMinimumSize = new Vector2(Ui.Compact ? Ui.LogicalSize.X - 32 : 1120, 0) };
		window.AddThemeStyleboxOverride("panel", Ui.Window(0.97f, true));
		center.AddChild(window);
		var v = Ui.VBox(16);
		var pad = new MarginContainer();
		foreach (var side in new[] { "left", "right", "top", "bottom" }) pad.AddThemeConstantOverride("margin_" + side, Skin.Available ? 0 : 24);
		window.AddChild(pad);
		pad.AddChild(v);

		v.AddChild(Ui.TabTitle("SETTINGS"));
		if (Skin.Available) v.AddChild(new Control { CustomMinimumSize = new Vector2(0, 26) });

		var tabs = new TabContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 860) };
		v.AddChild(tabs);
		tabs.AddChild(Page("Audio", BuildAudio));
		tabs.AddChild(Page("Display", BuildDisplay));
		tabs.AddChild(Page("Comfort", BuildComfort));
		// Rebinding is left out on compact layouts, which also leaves _bindButtons empty.
		if (!Ui.Compact) tabs.AddChild(Page("Controls", BuildControls));
		tabs.AddChild(Page("Assist", BuildAssist));

		_hint = Ui.Label("Q / E or LB / RB to switch tabs  ·  Esc / B to close", 16, Ui.Muted, alignment: HorizontalAlignment.Center);
		// The keyboard and pad hint is hidden when touch controls are active.
		_hint.Visible = !TouchControls.Enabled;
		v.AddChild(_hint);

		var done = Ui.Button("Done", Close, 360);
		done.CustomMinimumSize = new Vector2(320, 64);
		done.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
		v.AddChild(done);

		// Lets the tab bar take focus so a pad can reach it, then focuses the first control on the
		// Audio page.
		tabs.GetTabBar().FocusMode = Control.FocusModeEnum.All;
		Ui.FocusFirst(tabs.GetChild<Control>(0));

		// Stored last. SwitchTab dereferences it without a null check, which relies on _Ready
		// having completed.
		_tabs = tabs;
	}

	private Control Page(string name, Action<VBoxContainer> build)
	{
		// The TabContainer shows this node name as the tab title, so the name string is what the
		// player sees.
		var scroll = new ScrollContainer { Name = name, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		var v = Ui.VBox(18);
		v.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		var pad = new MarginContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		foreach (var side in new[] { "left", "right", "top", "bottom" }) pad.AddThemeConstantOverride("margin_" + side, 18);
		pad.AddChild(v);
		scroll.AddChild(pad);
		build(v);
		return scroll;
	}

	private void Row(VBoxContainer into, string label, Control control)
	{
		// One line: the label keeps a fixed width and the control takes the rest.
		var h = Ui.HBox(16);
		var labelText = Ui.Wrap(Ui.Label(label, 24, alignment: HorizontalAlignment.Left));
		labelText.CustomMinimumSize = new Vector2(Ui.Compact ? 300 : 400, 0);
		h.AddChild(labelText);
		control.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		h.AddChild(control);
		into.AddChild(h);
	}

	private void Slider(VBoxContainer into, string label, float value, float min, float max, Action<float> set, float step = 0.05f)
	{
		// The initial value is assigned in the initializer, before ValueChanged is hooked, so
		// building the row triggers no setter or apply.
		var slider = new HSlider { MinValue = min, MaxValue = max, Step = step, Value = value, FocusMode = Control.FocusModeEnum.All, CustomMinimumSize = new Vector2(300, 36) };
		var readout = Ui.Label(Percent(value), 20, Ui.Muted, alignment: HorizontalAlignment.Left);
		readout.CustomMinimumSize = new Vector2(72, 0);
		readout.HorizontalAlignment = HorizontalAlignment.Right;
		// Each drag step writes the setting, updates the readout, then reapplies everything. For
		// example, 0.75 shows "75%". Ranges that go above 1 read past 100%, so a mouse sensitivity
		// of 3 shows "300%".
		slider.ValueChanged += v =>
		{
			set((float)v);
			readout.Text = Percent(v);
			App.Instance.ApplySettings();           // live
		};
		var holder = Ui.HBox(10);
		holder.AddChild(slider);
		slider.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		holder.AddChild(readout);
		Row(into, label, holder);
	}

	private static string Percent(double v) => $"{Math.Round(v * 100)}%";

	private void Toggle(VBoxContainer into, string label, bool value, Action<bool> set)
	{
		var check = new CheckButton { ButtonPressed = value, FocusMode = Control.FocusModeEnum.All };
		check.Toggled += v =>
		{
			set(v);
			App.Instance.ApplySettings();
		};
        Row(into, label, check);
	}

	/// <summary>
	/// The option index is passed straight through as the value, so option order must match the
	/// numeric values of the setting it drives.
	/// </summary>
	private void Choice(VBoxContainer into, string label, string[] options, int selected, Action<int> set)
	{
		var pick = new OptionButton { FocusMode = Control.FocusModeEnum.All };
		foreach (var o in options) pick.AddItem(o);
		pick.Selected = selected;
		pick.ItemSelected += i =>
		{
			set((int)i);
			App.Instance.ApplySettings();
		};
		Row(into, label, pick);
	}

	private void BuildAudio(VBoxContainer v)
	{
		Slider(v, "Master volume", S.MasterVolume, 0, 1, x => S.MasterVolume = x);
		Slider(v, "Music", S.MusicVolume, 0, 1, x => S.MusicVolume = x);
		Slider(v, "Effects", S.SfxVolume, 0, 1, x => S.SfxVolume = x);
		Slider(v, "Ambience", S.AmbienceVolume, 0, 1, x => S.AmbienceVolume = x);
	}

	private void BuildDisplay(VBoxContainer v)
	{
		Toggle(v, "Fullscreen", S.Fullscreen, x => S.Fullscreen = x);
		Toggle(v, "VSync", S.VSync, x => S.VSync = x);
		// Low, Medium and High must stay in the same order as QualityTier's integer values,
		// because the enum is cast to and from the list index.
		Choice(v, "Quality", new[] { "Low", "Medium", "High" }, (int)S.Quality, i => S.Quality = (QualityTier)i);
		Slider(v, "3D render scale", S.RenderScale, 0.5f, 1, x => S.RenderScale = x);
		Slider(v, "HUD scale", S.HudScale, 0.75f, 1.5f, x => S.HudScale = x);
		Toggle(v, "Bloom", S.Bloom, x => S.Bloom = x);
	}

	private void BuildComfort(VBoxContainer v)
	{
		Slider(v, "Screen shake", S.ScreenShake, 0, 1, x => S.ScreenShake = x);
		Toggle(v, "Reduced flashes", S.ReducedFlashes, x => S.ReducedFlashes = x);
		Toggle(v, "High-contrast bullets", S.HighContrastBullets, x => S.HighContrastBullets = x);
		Toggle(v, "Always show hitbox", S.ShowHitbox, x => S.ShowHitbox = x);
		Toggle(v, "Auto-fire (fire button toggles)", S.AutoFire, x => S.AutoFire = x);
		Toggle(v, "Focus is a toggle", S.ToggleFocus, x => S.ToggleFocus = x);
		Slider(v, "Stick dead zone", S.StickDeadZone, 0.05f, 0.6f, x => S.StickDeadZone = x);
		Toggle(v, "Mouse steers the aircraft", S.MouseControls, x => S.MouseControls = x);
		Slider(v, "Mouse sensitivity", S.MouseSensitivity, 0.3f, 3, x => S.MouseSensitivity = x);
		Toggle(v, "Controller vibration", S.Vibration, x => S.Vibration = x);
		Toggle(v, "Pause when window loses focus", S.PauseOnFocusLoss, x => S.PauseOnFocusLoss = x);
	}

	private void BuildAssist(VBoxContainer v)
	{
		v.AddChild(Ui.Label("Assist options are recorded with your scores: runs below full speed\nare filed under the Assist ruleset, separate from Standard records.", 18, Ui.Muted, alignment: HorizontalAlignment.Left));
		Slider(v, "Game speed", S.GameSpeed, 0.6f, 1, x => S.GameSpeed = x);
		v.AddChild(Ui.Label("The Assist difficulty (main menu) adds armour, widens the roll window\nand slows enemy fire.", 18, Ui.Muted, alignment: HorizontalAlignment.Left));
	}

	private void BuildControls(VBoxContainer v)
	{
		v.AddChild(Ui.Label("Select a binding, then press the new key, mouse button or pad button.", 18, Ui.Muted, alignment: HorizontalAlignment.Left));
		foreach (var action in Bindings.Rebindable)
		{
			var row = Ui.HBox(10);
			var name = Ui.Label(Bindings.Label(action), 20, alignment: HorizontalAlignment.Left);
			name.CustomMinimumSize = new Vector2(260, 0);
			row.AddChild(name);
			// The buttons get no-op callbacks because a lambda cannot use key, mouse or pad inside
			// their own initializers. The real handlers are attached on the next lines, once each
			// variable is assigned.
			Button key = Ui.Button("", () => { }, 200), mouse = Ui.Button("", () => { }, 200), pad = Ui.Button("", () => { }, 200);
			key.Pressed += () => Listen(action, key);
			mouse.Pressed += () => Listen(action, mouse);
			pad.Pressed += () => Listen(action, pad);
			row.AddChild(key);
			row.AddChild(mouse);
			row.AddChild(pad);
			v.AddChild(row);
			// Assigned by indexer, so an action listed twice keeps only its last row of buttons.
			_bindButtons[action] = (key, mouse, pad);
		}
		v.AddChild(Ui.Button("Reset controls to defaults", () => { Bindings.ResetAll(S); RefreshBindings(); }, 360));
		RefreshBindings();
	}

	/// <summary>
	/// For each action it shows the first keyboard, mouse and pad token from the current bindings.
	/// A missing kind shows "—". This also replaces the "press…" text after a cancel or rebind.
	/// </summary>
	private void RefreshBindings()
	{
		foreach (var (action, (key, mouse, pad)) in _bindButtons)
		{
			var tokens = Bindings.Current(S, action);
			var keyboard = tokens.Find(t => Bindings.Kind(t) == "key") ?? "";
			var mouseButton = tokens.Find(t => Bindings.Kind(t) == "mouse") ?? "";
			var gamepad = tokens.Find(Bindings.IsPad) ?? "";
			key.Text = keyboard.Length > 0 ? Bindings.Describe(keyboard) : "—";
			mouse.Text = mouseButton.Length > 0 ? Bindings.Describe(mouseButton) : "—";
			pad.Text = gamepad.Length > 0 ? Bindings.Describe(gamepad) : "—";
		}
	}

	private void Listen(string action, Button b)
	{
		_listeningAction = action;
		_listeningButton = b;
		b.Text = "press…";
	}

	public override void _Input(InputEvent ev)
	{
		// Escape is normally cancel, but when rebinding pause it must be capturable as the new
		// key.
		if (_listeningAction != null)
		{
			// Escape cancels the listen, unless the action being bound is pause.
			if (ev is InputEventKey esc && esc.Pressed && esc.PhysicalKeycode == Key.Escape && _listeningAction != Bindings.Pause)
			{
				_listeningAction = null;
				RefreshBindings();
				GetViewport().SetInputAsHandled();
				return;
			}
			var token = Bindings.Tokenize(ev);
			// Events that yield no token, such as pointer motion, leave the listen active and are
			// not consumed.
			if (token == null) return;
			Bindings.Rebind(S, _listeningAction, token);
			_listeningAction = null;
			RefreshBindings();
			_listeningButton?.GrabFocus();
			GetViewport().SetInputAsHandled();
			return;
		}
		// Reached only when not listening, so Escape during capture never closes the panel.
		if (ev.IsActionPressed("ui_cancel")) { Close(); GetViewport().SetInputAsHandled(); return; }
		// Q or the left shoulder button moves one tab left; E or the right shoulder button moves
		// one tab right.
		if (ev is InputEventKey { Pressed: true, PhysicalKeycode: Key.Q } || ev is InputEventJoypadButton { Pressed: true, ButtonIndex: JoyButton.LeftShoulder }) SwitchTab(-1);
		if (ev is InputEventKey { Pressed: true, PhysicalKeycode: Key.E } || ev is InputEventJoypadButton { Pressed: true, ButtonIndex: JoyButton.RightShoulder }) SwitchTab(1);
	}

	private void SwitchTab(int d)
	{
		var t = _tabs!;
		// Adding the count keeps the value non-negative before the modulo. With 5 tabs, going left
		// from tab 0 gives (0 - 1 + 5) % 5 = 4, the last tab.
		t.CurrentTab = (t.CurrentTab + d + t.GetTabCount()) % t.GetTabCount();
		Ui.FocusFirst(t.GetCurrentTabControl());
		GetViewport().SetInputAsHandled();
	}

	private void Close()
	{
		// Saving comes first so the persisted file matches the settings that are then applied.
		// Closed listeners run before the node is queued for freeing.
		App.Instance.SaveSettings();
		App.Instance.ApplySettings();
		Closed?.Invoke();
		QueueFree();
	}
}
