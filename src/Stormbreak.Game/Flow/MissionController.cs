/*
 * Runs one mission inside Godot. It builds the camera, scenery, actor views, effects, audio, HUD
 * and overlay layers around a MissionSession. Each frame it feeds player or autopilot commands
 * into the session and advances it a bounded number of fixed steps. It then drains the session's
 * event list into audio, HUD and effects. The accumulator _acc and the interpolation alpha derived
 * from it link the stepping in _Process to the lerps in Present. _mode gates the loop: only
 * Playing advances the sim, and the overlay methods move it to Paused, GameOver or Results while
 * swapping the single overlay held in _overlay.
 */
using System.Diagnostics;
using Godot;
using Stormbreak.Core.Content;
using Stormbreak.Core.Math;
using Stormbreak.Core.Persistence;
using Stormbreak.Core.Sim;
using Stormbreak.Game.Presentation;

namespace Stormbreak.Game.Flow;

/// <summary>
/// The mission game loop. Sim ticks advance at the fixed rate from wall-clock time (render-rate
/// independent), presentation runs every frame with interpolation alpha. Ordering per frame:
/// poll input → tick sim (0–5) → consume one-shot input edges → dispatch events → interpolate →
/// presentation → HUD → debug. Pauses the tree and ignores sim while a menu overlay is open.
/// </summary>
public partial class MissionController : Node3D
{
	/// <summary>
	/// Assigned in _Ready before BuildScene, which reads it; it is null until then.
	/// </summary>
	public MissionSession Session { get; private set; } = null!;
	public MissionLaunch Launch { get; private set; } = null!;
	/// <summary>
	/// When positive, _Process runs exactly this many ticks per frame instead of following
	/// wall-clock time, stopping early if the session leaves Running, and Present advances the
	/// outro twenty times faster.
	/// </summary>
	public int TicksPerFrameOverride { get; set; }
	/// <summary>
	/// When set, suppresses touch controls, vibration, focus-loss and controller-disconnect pauses,
	/// mouse capture and result recording.
	/// </summary>
	public bool HarnessMode { get; set; }
	public bool ResultsShown => _mode == Mode.Results;
	public bool GameOverShown => _mode == Mode.GameOver;

	private Camera3D _camera = null!;
	private Scenery _env = null!;
	private ActorViews _views = null!;
	private BulletRenderer _bullets = null!;
	private EffectsDirector _fx = null!;
	private DebugOverlay _debug = null!;
	private AudioDirector _audio = null!;
	private Hud _hud = null!;
	private PlayfieldFrame _frame = null!;
	private Control _menuLayer = null!;
	private ColorRect _fade = null!;
	private InputAdapter _input = null!;
	private Autopilot? _pilot;
	private Outro? _outro;
	private Mode _mode;
	private Control? _overlay;
	/// <summary>
	/// _acc is unspent sim time in seconds. _time is total elapsed frame time. _fadeT drives the
	/// fade-in from black over 0.8 s.
	/// </summary>
	private double _acc, _time, _completeTimer, _fadeT;
	private float _alpha;
	private Vector3 _cameraBase;
	private readonly Stopwatch _simWatch = new();
	/// <summary>
	/// Ring buffer of the last 600 frame times in ms. _frameIdx is the next slot to write and
	/// _frameCount is how many slots hold data, capped at 600.
	/// </summary>
	private readonly double[] _frameMs = new double[600];
	private int _frameIdx, _frameCount;
	/// <summary>
	/// Sim cost is summed per tick and averaged into _lastSimMsPerTick once at least 60 ticks have
	/// accumulated, so the debug figure updates in batches rather than every tick.
	/// </summary>
	private double _simMsAccum;
	private int _simTicksAccum;
	private double _lastSimMsPerTick;
	private readonly List<double> _benchFrames = new();
	/// <summary>
	/// Negative means no benchmark is running; zero or more counts the seconds since capture began.
	/// </summary>
	private double _benchTimer = -1;

	public override void _Ready()
	{
		App a = App.Instance;
		// Falls back to a default Reefbreak launch when nothing queued one. The pending launch is
		// cleared so it is consumed only once.
		Launch = a.PendingLaunch ?? new MissionLaunch(ContentDb.Reefbreak.Id, new SessionOptions(), false, false, false, false);
		a.PendingLaunch = null;
		if (Cmd.Has("--autoplay")) Launch = Launch with { Autopilot = true };

		// An unknown mission id also falls back to Reefbreak.
		var mission = ContentDb.FindMission(Launch.MissionId) ?? ContentDb.Reefbreak;
		Session = new MissionSession(mission, Launch.Options);
		_input = new InputAdapter(a.Settings);
		if (Launch.Autopilot)
		{
			_pilot = new Autopilot();
			// Autopilot runs are made invulnerable so they can play to the end.
			Session.DebugInvulnerable = true;
		}

		// Must run after Session and _pilot exist, because the views take the session and the
		// touch-control check reads _pilot.
		BuildScene();

		if (Launch.StartAtBoss)
		{
			int b = Session.BossSectionIndex();
			// Fallback when the session reports no boss section: scans for a section whose id is
			// "leader". The loop does not break, so the last match wins; if none matches, b stays
			// negative and no jump happens.
			if (b < 0) for (int i = 0; i < mission.Sections.Count; i++) if (mission.Sections[i].Id == "leader") b = i;
			if (b >= 0) Session.DebugJumpToSection(b);
		}
		if (Launch.Stress)
		{
			Session.DebugStress(1000, 500, 50);
			// Starting the timer at zero turns on benchmark capture in RecordFrame.
			_benchTimer = 0;
		}
		if (Cmd.Has("--outro") && mission.HasBoss)
			Session.DebugEnterBossPhase(BossPhase.Defeated);
		// Both handlers are detached in _ExitTree. The direct call applies the current settings
		// once, which needs _bullets and _env from BuildScene.
		a.SettingsChanged += OnSettingsChanged;
		Input.JoyConnectionChanged += OnJoyConnectionChanged;
		OnSettingsChanged();
	}

	public override void _ExitTree()
	{
		if (App.Instance != null) App.Instance.SettingsChanged -= OnSettingsChanged;
		Input.JoyConnectionChanged -= OnJoyConnectionChanged;
		// Leaves the tree unpaused and the cursor visible so the next scene does not inherit a
		// paused tree or a captured mouse.
		GetTree().Paused = false;
		Input.MouseMode = Input.MouseModeEnum.Visible;
	}

	// ---------- setup ----------

	private void BuildScene()
	{
		_camera = new Camera3D
		{
			Projection = Camera3D.ProjectionType.Orthogonal,
			Size = CombatSpace.OrthoWidth,
			KeepAspect = Camera3D.KeepAspectEnum.Width,
			Near = 1, Far = 200, Current = true,
			Transform = CombatSpace.CameraTransform(),
		};
		// Kept so Present can rebuild the position each frame from base plus outro offset plus
		// shake, without the offsets accumulating.
		_cameraBase = _camera.Position;
		AddChild(_camera);

		bool space = Session.Mission.Theme == MissionTheme.Space;
		Biome biome = Biome.For(Session.Mission.Biome).Lit(Session.Mission.Lighting);
		if (space)
		{
			if (!SpriteKit.Available)
				GD.PushWarning("craftpix art not imported (tools/import-craftpix.sh); using placeholder visuals");
			var spaceEnv = new SpaceEnvironment { Name = "Environment" };
			AddChild(spaceEnv);
			spaceEnv.Setup(App.Instance.Settings);
			_env = spaceEnv;
		}
		else
		{
			var env = new EnvironmentController { Name = "Environment" };
			AddChild(env);
			env.Setup(App.Instance.Settings, Launch.Options.Seed, !Launch.StartAtBoss, biome);
			_env = env;
		}
		// Null-conditional because _audio is only assigned further down; the callback runs later,
		// once it exists.
		_env.OnThunder = db => _audio?.Thunder(db);
		_fx = new EffectsDirector { Name = "Effects" };
		AddChild(_fx);
		_fx.Setup(App.Instance.Settings, space);
		_views = new ActorViews { Name = "Views" };
		AddChild(_views);
		_views.Setup(Session, _fx, space, biome);
		_bullets = new BulletRenderer { Name = "Bullets" };
		AddChild(_bullets);
		_bullets.Setup(_camera, MissionSession.EnemyBulletCapacity, MissionSession.PlayerBulletCapacity);
		_debug = new DebugOverlay { Name = "DebugOverlay", Enabled = Cmd.Has("--hitboxes") };
		AddChild(_debug);
		_audio = new AudioDirector { Name = "Audio", Biome = biome };
		AddChild(_audio);
		_audio.AmbienceEnabled = _env.HasAmbience;

		// Canvas layer order: 1 holds frame and HUD, 2 touch controls, 5 menus and 10 the fade,
		// which draws over everything.
		var uiLayer = new CanvasLayer { Layer = 1 };
		AddChild(uiLayer);
		uiLayer.AddChild(_frame = new PlayfieldFrame());
		_hud = new Hud();
		uiLayer.AddChild(_hud);
		if (Cmd.Has("--clean-shot"))
		{
			uiLayer.Visible = false;
			_bullets.Visible = false;
		}
		_hud.Setup(_camera, App.Instance.Settings);

		// Touch controls are built only when enabled outside harness runs, and with autopilot only
		// if a screenshot is being taken.
		if (TouchControls.Enabled && (_pilot == null || Cmd.Get("--screenshot") != null) && !HarnessMode)
		{
			var c = new CanvasLayer { Layer = 2 };
			AddChild(c);
			// The Active callback limits touch input to the Playing mode.
			c.AddChild(new TouchControls { Active = () => _mode == Mode.Playing, OnPause = Pause });
		}

		// ProcessMode Always keeps menus responsive while the tree is paused.
		var menu = new CanvasLayer { Layer = 5, ProcessMode = ProcessModeEnum.Always };
		AddChild(menu);
		_menuLayer = new UiRoot();
		menu.AddChild(_menuLayer);
		// Ignore lets clicks pass through the fade rect; its alpha is set every frame in _Process.
		_fade = new ColorRect { Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Ignore };
		_fade.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		var fadeLayer = new CanvasLayer { Layer = 10 };
		AddChild(fadeLayer);
		fadeLayer.AddChild(_fade);
	}

	private void OnSettingsChanged()
	{
		SettingsDocument s = App.Instance.Settings;
		_bullets.HighContrast = s.HighContrastBullets;
		_env.ApplyQuality();
	}

	private void OnJoyConnectionChanged(long device, bool connected)
	{
		_hud.Toast(connected ? "Controller connected" : "Controller disconnected",
			connected ? null : new Color(1, 0.6f, 0.4f), 2.2);
		// A disconnect pauses only during live play, and never in harness runs.
		if (!connected && _mode == Mode.Playing && !HarnessMode) Pause();
	}

	public override void _Notification(int what)
	{
		// Focus loss pauses only an interactive human run: not harness, stress or autopilot, and
		// only if the setting is on.
		if (what == NotificationApplicationFocusOut && _mode == Mode.Playing && App.Instance.Settings.PauseOnFocusLoss
			&& !HarnessMode && !Launch.Stress && _pilot == null)
		{
			Pause();
		}
	}

	// ---------- main loop ----------

	public override void _Process(double delta)
	{
		_time += delta;
		_fadeT += delta;
		// Alpha is 1 - t/0.8 clamped to 0–1. At t = 0.4 s it is 0.5, and after 0.8 s the screen is
		// clear.
		_fade.Color = new Color(0, 0, 0, Mathf.Clamp(1 - (float)_fadeT / 0.8f, 0, 1));

		// Polling before the ticks lets each Tick build its command from this frame's input.
		_input.Poll();
		UpdateMouseCapture();

		if (_mode == Mode.Playing)
		{
			int ticks = 0;
			if (TicksPerFrameOverride > 0)
			{
				for (int i = 0; i < TicksPerFrameOverride && Session.State == SessionState.Running; i++) { Tick(); ticks++; }
				_acc = 0;
			}
			else
			{
				// GameSpeed is clamped to 0.6–1, so it can slow the sim but never speed it up.
				float scale = Mathf.Clamp(App.Instance.Settings.GameSpeed, 0.6f, 1f);
				_acc += delta * scale;
				// Example: if the accumulator holds 2.5 steps, two ticks run and half a step
				// remains, giving an alpha of 0.5.
				while (_acc >= Ticks.Step && ticks < 5) { Tick(); ticks++; _acc -= Ticks.Step; }
				if (ticks == 5) _acc = 0; // didn't keep up; drop the backlog instead of spiralling
			}

			// In the override branch _acc was zeroed, so alpha is 0 there.
			_alpha = (float)(_acc / Ticks.Step);

			// ShowGameOver returns early if it is already showing, so calling it every frame is
			// harmless.
			if (Session.State == SessionState.GameOver) ShowGameOver();
			if (Session.State == SessionState.Complete)
			{
				// The outro is created once, on the first Complete frame, and kept for later
				// frames.
				_outro ??= StartOutro();
				// A skip press is accepted only after the outro has run for more than one second.
				if (_outro.Time > 1 && (Input.IsActionJustPressed(Bindings.Fire) || Input.IsActionJustPressed(Bindings.Bomb) || Input.IsActionJustPressed("ui_accept")))
					_outro.Skip();
				// ShowResults switches the mode away from Playing, so this block stops running
				// afterwards.
				if (_outro.Done) ShowResults();
			}
		}

		Present(delta);
		RecordFrame(delta);
		HandleCapture();
	}

	private void Tick()
	{
		// Autopilot commands replace device input entirely when present.
		PlayerCommand cmd = _pilot != null ? _pilot.Next(Session) : _input.Build(Session.Player, Session.Tuning.Speed, Session.Tuning.FocusSpeed);
		// The stopwatch brackets only Session.Step, so the sim cost excludes dispatch and stress
		// top-ups.
		_simWatch.Restart();
		Session.Step(ref cmd);
		_simMsAccum += _simWatch.Elapsed.TotalMilliseconds;
		_simTicksAccum++;
		// Edges are consumed after every tick, so when several ticks run in one frame a single
		// press counts only on the first.
		_input.ConsumeEdges();
		if (Launch.Stress) TopUpStress();
		// Dispatching per tick handles each tick's events before the list is cleared for the next.
		Dispatch();
	}

	private void TopUpStress()
	{
		// Keep the stress populations full so the benchmark measures the worst case instead of
		// the (fast) transient while thousands of shots sweep and despawn in a second or two.
		var rng = new RandomNumberGenerator { Seed = (ulong)Session.Tick };
		// Refills enemy shots to 1000 from the top edge moving down, and player shots to 500 from
		// the bottom edge moving up.
		while (Session.EnemyShots.Count < 1000)
			Session.EnemyShots.Spawn(new Vec2(rng.RandfRange(-12, 12), 16), new Vec2(rng.RandfRange(-1.5f, 1.5f), -rng.RandfRange(3, 7)),
				0.24f, 1f, (ProjectileStyle)rng.RandiRange(2, 4), TargetCategory.Player, 720);
		while (Session.PlayerShots.Count < 500)
			Session.PlayerShots.Spawn(new Vec2(rng.RandfRange(-12, 12), -16), new Vec2(0, rng.RandfRange(20, 40)),
				0.18f, 0.01f, ProjectileStyle.PlayerFocus, TargetCategory.AllEnemies, 720);
	}

	// ---------- event dispatch ----------

	private void Dispatch()
	{
		// Each event goes to audio and HUD first, then to the type-specific effects below.
		var list = Session.Events.Items;
		for (int i = 0; i < list.Count; i++)
		{
			GameEvent e = list[i];
			_audio.Handle(e, Session);
			_hud.Handle(e, Session);
			// Surface events are projected to a fixed height of -5.7; the others map straight to
			// world space.
			Vector3 at = e.Surface ? CombatSpace.ProjectedToHeight(e.Position, -5.7f) : CombatSpace.ToWorld(e.Position);
			switch (e.Type)
			{
				case GameEventType.EnemyDestroyed:
					_fx.Explosion(at, e.Size, e.Surface);
					// With --fx-shots, the third kill sets the start time and position that
					// HandleCapture crops around.
					if (++_kills == 3 && Cmd.Has("--fx-shots")) { _fxShotFrom = _time; _fxShotAt = at; }
					break;
				case GameEventType.BossComponentDestroyed:
					_fx.Explosion(at, e.Size, false);
					break;
				case GameEventType.BossDefeated:
					_fx.Explosion(at, e.Size, false);
					_fx.Shockwave(at);
					Vibrate(0.8f, 0.4f);
					break;
				case GameEventType.PlayerHit:
					_fx.Shake(0.35f);
					_fx.Sparks(at);
					Vibrate(0.5f, 0.2f);
					break;
				case GameEventType.EnemyHit:
					_fx.Sparks(at, e.Surface);
					break;
				case GameEventType.ArmourDeflect:
					_fx.Deflect(at);
					break;
				case GameEventType.PlayerFired:
					_fx.Muzzle(at);
					break;
				case GameEventType.BombDetonated:
					_fx.BombWave(at);
					Vibrate(1f, 0.5f);
					break;
				// The first matching case wins. A Power pickup with B of 0 takes this green pop
				// and skips the later case; any other pickup reaches the plain case, which pops
				// only when B > 0. Event types with no case get no effect.
				case GameEventType.PickupCollected when (PickupKind)e.C == PickupKind.Power && e.B == 0:
					_fx.Pop(at, new Color(0.5f, 1, 0.6f, 0.9f));
					break;
				// Fires only for a warning with A of -1 while the boss is arriving, producing two
				// huge blasts offset from each other.
				case GameEventType.BossWarning when e.A == -1 && Session.Boss.Phase == BossPhase.Arrival:
					_fx.Explosion(at, EffectSize.Huge, false);
					_fx.Explosion(at + new Vector3(6, 0, 1), EffectSize.Huge, true);
					break;
				case GameEventType.PickupCollected:
					if (e.B > 0) _fx.Pop(at, new Color(1, 0.6f, 0.8f, 0.6f));
					break;
			}
		}
		// Cleared after handling so events are never dispatched twice.
		Session.Events.Clear();
	}

	private void Vibrate(float strength, float seconds)
	{
		if (!App.Instance.Settings.Vibration || HarnessMode) return;
		// The weak motor gets 60% of the strength: 0.8 gives 0.48 weak and 0.8 strong.
		foreach (int dev in Input.GetConnectedJoypads()) Input.StartJoyVibration(dev, strength * 0.6f, strength, seconds);
	}

	private Outro StartOutro()
	{
		// Collapse the action: any live enemies pop and bullets stop drawing.
		foreach (var e in Session.Enemies.Slots)
			if (e.Active) _fx.Explosion(e.Surface ? CombatSpace.ProjectedToHeight(e.Pos, -5.7f) : CombatSpace.ToWorld(e.Pos), EffectSize.Small, e.Surface);
		// Bullets stay hidden for the rest of the outro.
		_bullets.Visible = false;
		(Vector3 pos, float roll) = _views.PlayerPose;
		// A player who died moments before the clear has no pose to fly from; start from a fixed point.
		if (!Session.Player.Alive) pos = new Vector3(0, 0, 12);
		// Views, scenery and audio switch to their outro behaviour. The scenery may return a
		// carrier node, which selects the landing subtitle and is handed to the Outro.
		_views.BeginOutro();
		Node3D? carrier = _env.BeginOutro();
		_audio.Victory();
		bool space = Session.Mission.Theme == MissionTheme.Space;
		_hud.Cinematic = true;
		// The stage number is the mission's index plus one, so index 0 reads "STAGE 1 CLEAR".
		_hud.CinematicTitle = Session.Mission.HasBoss ? "MISSION COMPLETE"
			: $"STAGE {ContentDb.MissionIndex(Session.Mission.Id) + 1} CLEAR";
		_hud.CinematicSub = space ? "Breaking orbit for home"
			: carrier != null ? "Welcome home, Kestrel — on the wire" : "";
		// The Outro drives the player pose through the callback, fires smoke, shake, sound and
		// rumble on touchdown, and plays a whoosh through the last callback.
		return new Outro(carrier, pos, roll, Session.ScrollSpeed,
			(t, prop) => _views.PosePlayer(t, prop),
			at =>
			{
				_fx.Smoke(at);
				_fx.Smoke(at + new Vector3(0.4f, 0, 0.3f), 0.6f);
				_fx.Shake(0.12f);
				_audio.Touchdown();
				Vibrate(0.4f, 0.25f);
			},
			() => _audio.Whoosh());
	}

	// ---------- presentation ----------

	private void Present(double delta)
	{
		float dt = (float)delta;
		// _outro is null until the session completes, so this and the other outro reads are
		// skipped during play.
		_outro?.Update(delta * (TicksPerFrameOverride > 0 ? 20 : 1)); // harness runs at a compressed rate
		// Scroll is lerped between the last two ticks by alpha, plus any extra distance the outro
		// adds.
		float scroll = Mathf.Lerp(Session.PrevScrollDistance, Session.ScrollDistance, _alpha) + (_outro?.ExtraScroll ?? 0);
		// Scenery time stands still unless play is live or an outro is running.
		_env.Update(scroll, Session.Weather.Value, _mode == Mode.Playing || _outro != null ? delta : 0);
		if (_outro != null) _views.BossDrift = _outro.ExtraScroll;
		if (_outro?.Boosting == true)
			_fx.Fire(_views.PlayerPose.Position + new Vector3(0, -0.2f, 1.1f), 0.9f);
		_views.Update(Session, _alpha, _time, dt);
		_bullets.Update(Session, _alpha, _time);
		_debug.Draw(Session, _alpha);

		// Rebuilt from _cameraBase each frame, so shake and outro offsets never accumulate.
		_camera.Position = _cameraBase + (_outro?.CameraOffset ?? Vector3.Zero) + _fx.ShakeOffset(_time);

		float size = _outro?.CameraSize ?? CombatSpace.OrthoSize;
		float rel = size / CombatSpace.OrthoSize;
		ScreenLayout layout = ScreenLayout.Of(GetViewport());
		// Camera width scales with the outro's requested size; an outro size of 1.5 × OrthoSize
		// makes the width 1.5 × OrthoWidth.
		_camera.Size = CombatSpace.OrthoWidth * rel;
		float letter = Mathf.SmoothStep(0, 1, _outro?.Letterbox ?? 0);
		// The layout's vertical offset fades to zero as the smoothstepped letterbox reaches 1, and
		// the playfield frame fades with it.
		_camera.VOffset = layout.CameraVOffset(rel) * (1 - letter);
		_frame.Layout = layout;
		_frame.Fade = 1 - letter;
		_hud.SuppressLetterbox = layout.Extra > 0.5f;
		_hud.LayoutScale = layout.HudScale;
		_hud.PowerTop = layout.ControlsInBand && TouchControls.Enabled;
		_hud.OffsetTop = layout.SafeTop;
		_hud.OffsetBottom = -layout.SafeBottom;
		// Title is forced to 0 once results show, so the overlay is not covered by the outro
		// title.
		if (_outro != null) { _hud.LetterboxAmount = _outro.Letterbox; _hud.TitleAmount = _mode == Mode.Results ? 0 : _outro.Title; }

		PlayerState player = Session.Player;
		if (_outro != null) _audio.SetEngine(_outro.Throttle, _outro.EngineOn);
		else _audio.SetEngine(Mathf.Clamp(player.Velocity.Length / Session.Tuning.Speed * 0.6f + (player.Firing ? 0.4f : 0), 0, 1),
			player.Alive && _mode == Mode.Playing);
		_audio.SetStorm(Session.Weather.Value);
		// The debug text is only built while it is shown, skipping the monitor queries otherwise.
		if (_hud.ShowDebug) _hud.DebugText = DebugText();
		_hud.UpdateHud(Session, _alpha, _time);
	}

	// ---------- debug & diagnostics ----------

	private void RecordFrame(double delta)
	{
		_frameMs[_frameIdx] = delta * 1000;
		_frameIdx = (_frameIdx + 1) % _frameMs.Length;
		_frameCount = Math.Min(_frameCount + 1, _frameMs.Length);
		// The batch resets after averaging, so the figure reflects roughly the most recent 60
		// ticks.
		if (_simTicksAccum >= 60)
		{
			_lastSimMsPerTick = _simMsAccum / _simTicksAccum;
			_simMsAccum = 0;
			_simTicksAccum = 0;
		}
		if (_benchTimer >= 0)
		{
			_benchTimer += delta;
			// Samples start after 2 s and the run ends after 17 s, leaving about 15 s of frames.
			if (_benchTimer > 2) _benchFrames.Add(delta * 1000); // skip the spawn hitch
			if (_benchTimer > 17) FinishBenchmark();
		}
	}

	/// <summary>
	/// Copies the first count values and sorts them, so ring-buffer order does not matter.
	/// Percentiles use index floor(count × p): with 600 frames p95 is s[570] and p99 is s[594]. An
	/// empty sample returns all zeros.
	/// </summary>
	private (double avg, double p95, double p99, double max) FrameStats(IList<double> src, int count)
	{
		double[] s = new double[count];
		for (int i = 0; i < count; i++) s[i] = src[i];
		Array.Sort(s);
		double sum = 0;
		foreach (double v in s) sum += v;
		return count == 0 ? (0, 0, 0, 0)
			: (sum / count, s[(int)(count * 0.95)], s[(int)(count * 0.99)], s[count - 1]);
	}

	private string DebugText()
	{
		(double avg, double p95, double _, double max) = FrameStats(_frameMs, _frameCount);
		var s = Session;
		return string.Join("\n", new[]
		{
			$"FPS {Engine.GetFramesPerSecond():0}   frame avg {avg:0.0} ms  p95 {p95:0.0}  max {max:0.0}",
			$"sim {_lastSimMsPerTick:0.000} ms/tick   tick {s.Tick}",
			$"section {s.CurrentSection.Id} ({Ticks.ToSeconds(s.Director.SectionTick):0.0}s)",
			$"boss {s.Boss.Phase}{(s.Boss.InTransition ? " (transition)" : "")}  core {s.Boss.Core}",
			$"enemy bullets {s.EnemyShots.Count}/{s.EnemyShots.Capacity} peak {s.EnemyShots.PeakCount} overflow {s.EnemyShots.OverflowCount}",
			$"player bullets {s.PlayerShots.Count} peak {s.PlayerShots.PeakCount}",
			$"enemies {s.Enemies.ActiveCount}/{s.Enemies.Slots.Length} overflow {s.Enemies.OverflowCount}",
			$"effects {_fx.ActiveCount} dropped {_fx.Dropped}   voices {_audio.VoicesPlaying}",
			$"draw calls {Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame)}  objects {Performance.GetMonitor(Performance.Monitor.RenderTotalObjectsInFrame)}",
			$"orphans {Performance.GetMonitor(Performance.Monitor.ObjectOrphanNodeCount)}  nodes {Performance.GetMonitor(Performance.Monitor.ObjectNodeCount)}",
			$"static mem {Performance.GetMonitor(Performance.Monitor.MemoryStatic) / 1048576.0:0} MB  vram {Performance.GetMonitor(Performance.Monitor.RenderVideoMemUsed) / 1048576.0:0} MB",
			$"invulnerable {s.DebugInvulnerable}   clean {s.CleanRun}",
			"F1 hitboxes F2 stats F3 invuln F4 boss F5-7 phases",
			"F8 clear bullets F9 spawn F10 benchmark F11 next section",
		});
	}

	private void FinishBenchmark()
	{
		(double avg, double p95, double p99, double max) = FrameStats(_benchFrames, _benchFrames.Count);
		var s = Session;
		string report = $"benchmark: frames={_benchFrames.Count} avg={avg:0.00}ms p95={p95:0.00}ms p99={p99:0.00}ms max={max:0.00}ms sim={_lastSimMsPerTick:0.000}ms/tick " +
			$"enemyBullets={s.EnemyShots.Count} playerBullets={s.PlayerShots.Count} enemies={s.Enemies.ActiveCount} quality={App.Instance.Settings.Quality} " +
			$"renderer={RenderingServer.GetVideoAdapterName()} driver={string.Join(" ", OS.GetVideoAdapterDriverInfo())}";
		GD.Print(report);
		try
		{
			DirAccess.MakeDirRecursiveAbsolute("user://benchmarks");
			using var f = Godot.FileAccess.Open($"user://benchmarks/bench-{DateTime.UtcNow:yyyyMMdd-HHmmss}.txt", Godot.FileAccess.ModeFlags.Write);
			f?.StoreString(report + "\n");
		}
		catch (Exception e) { GD.PushWarning($"benchmark save failed: {e.Message}"); }
		// The toast shows only the first 90 characters of the report.
		_hud.Toast(report[..Math.Min(report.Length, 90)], null, 8);
		_benchTimer = -1;
		_benchFrames.Clear();
		// Only the command-line --stress run quits; a benchmark started with F10 leaves the game
		// running.
		if (Cmd.Has("--stress")) GetTree().Quit();
	}

	private int _kills;
	private int _fxShot;
	private double _fxShotFrom = -1;
	private Vector3 _fxShotAt;
	private double _nextOutroShot;
	private int _outroShot;

	private void HandleCapture()
	{
		// Outro capture takes priority over the other capture modes and saves a frame every 0.6 s
		// of outro time.
		if (Cmd.Get("--outro-shots") is string ds && _outro != null)
		{
			if (_outro.Time >= _nextOutroShot)
			{
				_nextOutroShot += 0.6;
				var img = GetViewport().GetTexture().GetImage();
				img.SavePng($"{ds}/outro_{_outroShot++:00}.png");
			}
			// _nextOutroShot - 0.6 is when the last frame was taken; the tree quits 0.3 s after
			// that once the outro is done.
			if (_outro.Done && _outro.Time > _nextOutroShot - 0.6 + 0.3) GetTree().Quit();
			return;
		}
		if (Cmd.Get("--fx-shots") is string dir)
		{
			// Waits for the third kill, then saves one crop every 0.1 s; after fx_24, 25 crops in
			// all, it quits.
			if (_fxShotFrom < 0 || _time < _fxShotFrom + _fxShot * 0.1) return;
			var img = GetViewport().GetTexture().GetImage();
			Vector2 p = _camera.UnprojectPosition(_fxShotAt);
			float s = img.GetWidth();
			// Converts from viewport coordinates to image pixels, in case the texture size differs
			// from the visible rect.
			Vector2 px = p * (s / GetViewport().GetVisibleRect().Size.X);
			// A 512 × 512 crop centred on the effect, shifted inward so it never leaves the image.
			int x0 = Mathf.Clamp((int)px.X - 256, 0, img.GetWidth() - 512);
			int y0 = Mathf.Clamp((int)px.Y - 256, 0, img.GetHeight() - 512);
			var crop = img.GetRegion(new Rect2I(x0, y0, 512, 512));
			crop.SavePng($"{dir}/fx_{_fxShot++:00}.png");
			if (_fxShot > 24) GetTree().Quit();
			return;
		}
		string? path = Cmd.Get("--screenshot");
		if (path == null) return;
		// Without --shot-at, the shot is taken at 6 s.
		if (_time < Cmd.GetFloat("--shot-at", 6)) return;
		var image = GetViewport().GetTexture().GetImage();
		image.SavePng(path);
		GD.Print("screenshot saved: " + path);
		GetTree().Quit();
	}

	// ---------- input ----------

	private void UpdateMouseCapture()
	{
		SettingsDocument s = App.Instance.Settings;
		// The cursor is captured only during live, focused, human play with mouse controls on and
		// touch controls off.
		Input.MouseModeEnum want = _mode == Mode.Playing && s.MouseControls && !TouchControls.Enabled
			&& _pilot == null && !HarnessMode && !Launch.Stress && DisplayServer.WindowIsFocused()
			? Input.MouseModeEnum.Captured : Input.MouseModeEnum.Visible;
		// Written only on change, so the mode is not reassigned every frame.
		if (Input.MouseMode != want) Input.MouseMode = want;
	}

	public override void _Input(InputEvent ev)
	{
		// Mouse motion feeds the ship only while the cursor is captured.
		if (ev is InputEventMouseMotion m && _mode == Mode.Playing && Input.MouseMode == Input.MouseModeEnum.Captured)
			_input.MouseMoved(m.Relative);
	}

	public override void _UnhandledInput(InputEvent ev)
	{
		// Echo repeats are ignored so a held pause key does not retrigger.
		if (_mode == Mode.Playing && ev.IsActionPressed(Bindings.Pause) && !ev.IsEcho())
		{
			Pause();
			GetViewport().SetInputAsHandled();
			return;
		}
		// Debug keys work only in debug builds. An unmatched key returns without marking the event
		// handled.
		if (!OS.IsDebugBuild() || ev is not InputEventKey k || !k.Pressed || k.Echo) return;
		switch (k.PhysicalKeycode)
		{
			case Key.F1: _debug.Enabled = !_debug.Enabled; break;
			case Key.F2: _hud.ShowDebug = !_hud.ShowDebug; break;
			case Key.F3:
				Session.DebugInvulnerable = !Session.DebugInvulnerable;
				_hud.Toast("Invulnerable " + (Session.DebugInvulnerable ? "ON" : "OFF"));
				break;
			case Key.F4: Session.DebugJumpToSection(Session.BossSectionIndex()); _fx.Clear(); break;
			case Key.F5: Session.DebugEnterBossPhase(BossPhase.DefensiveScreen); break;
			case Key.F6: Session.DebugEnterBossPhase(BossPhase.EngineAssault); break;
			case Key.F7: Session.DebugEnterBossPhase(BossPhase.CoreExposure); break;
			case Key.F8: Session.DebugClearBullets(); break;
			case Key.F9: Session.DebugSpawn(ContentDb.Interceptor.Id, GD.RandRange(-10, 10)); break;
			case Key.F10:
				_benchTimer = 0;
				_benchFrames.Clear();
				_hud.Toast("Benchmark capturing (15 s)…");
				break;
			case Key.F11:
				// Clamped to the last section, so pressing F11 there stays put.
				Session.DebugJumpToSection(Math.Min(Session.Mission.Sections.Count - 1, Session.Director.SectionIndex + 1));
				_fx.Clear();
				break;
			default: return;
		}
		GetViewport().SetInputAsHandled();
	}

	// ---------- overlays (pause / game over / results) ----------

	private enum Mode { Playing, Paused, GameOver, Results }

	private void SetOverlay(Control? c)
	{
		// The previous overlay is freed, so at most one overlay exists. Passing null just removes
		// it.
		_overlay?.QueueFree();
		_overlay = c;
		if (c != null) { _menuLayer.AddChild(c); Ui.FocusFirst(c); }
	}

	public void Pause()
	{
		if (_mode != Mode.Playing) return;
		_mode = Mode.Paused;
		GetTree().Paused = true;
		Input.MouseMode = Input.MouseModeEnum.Visible;
		var (o, box) = Ui.Overlay("PAUSED");
		// Always, so the buttons keep working while the tree is paused.
		o.ProcessMode = ProcessModeEnum.Always;
		// Show what this stage is asking for.
		box.AddChild(Ui.Label(Session.CurrentSection.Objective, 20, Ui.Muted));
		box.AddChild(Ui.Button("Resume", Resume, 360));
		// Checkpoint restart is offered only past the first section; Resume runs first so the mode
		// is back to Playing before the session restores.
		if (Session.CanContinueFromCheckpoint && Session.LastCheckpoint.SectionIndex > 0)
			box.AddChild(Ui.Button("Restart from checkpoint", () => { Resume(); ContinueFromCheckpoint(); }, 360));
		box.AddChild(Ui.Button("Restart mission", Restart, 360));
		box.AddChild(Ui.Button("Settings", OpenSettings, 360));
		box.AddChild(Ui.Button("Quit to menu", QuitToMenu, 360));
		// The back action on the pause overlay resumes play.
		var pin = new PauseInput { OnBack = Resume };
		o.AddChild(pin);
		SetOverlay(o);
		_audio.UiClick();
	}

	private void OpenSettings()
	{
		var panel = new SettingsPanel();
		_menuLayer.AddChild(panel);
		// Settings open on top and only hide the current overlay, which is shown and refocused
		// when the panel closes.
		if (_overlay != null) _overlay.Visible = false;
		panel.Closed += () =>
		{
			if (_overlay != null) { _overlay.Visible = true; Ui.FocusFirst(_overlay); }
		};
	}

	public void Resume()
	{
		if (_mode != Mode.Paused) return;
		_mode = Mode.Playing;
		SetOverlay(null);
		GetTree().Paused = false;
		// Resetting input and the accumulator means keys held in the menu and any leftover step
		// fraction do not carry into play.
		_input.Reset();
		_acc = 0;
	}

	private void ShowGameOver()
	{
		if (_mode == Mode.GameOver) return;
		_mode = Mode.GameOver;
		var (o, box) = Ui.Overlay("MISSION FAILED");
		o.ProcessMode = ProcessModeEnum.Always;
		box.AddChild(Ui.Label($"Score {Session.Score.Score:N0}", 24));
		if (Session.CanContinueFromCheckpoint)
		{
			box.AddChild(Ui.Button("Continue from checkpoint", ContinueFromCheckpoint, 360));
			box.AddChild(Ui.Label("Continuing keeps your checkpoint score but the run\nwill not count as a clean record.", 16, Ui.Muted));
		}
		box.AddChild(Ui.Button("Restart mission", Restart, 360));
		box.AddChild(Ui.Button("Quit to menu", QuitToMenu, 360));
		SetOverlay(o);
	}

	public void ContinueFromCheckpoint()
	{
		// If the session refuses the continue, nothing else changes and the overlay stays.
		if (!Session.ContinueFromCheckpoint()) return;
		// Stale events and effects from the failed run are discarded before play resumes.
		Session.Events.Clear();
		_fx.Clear();
		_completeTimer = 0;
		_mode = Mode.Playing;
		SetOverlay(null);
		GetTree().Paused = false;
		_hud.Toast("CHECKPOINT", new Color(0.5f, 0.85f, 1f), 2.2);
		// Restarting the fade at 0.3 s gives a brief dip starting at alpha 0.625.
		_fadeT = 0.3;
	}

	private void ShowResults()
	{
		if (_mode == Mode.Results) return;
		_mode = Mode.Results;
		MissionResult r = Session.BuildResult();
		bool best = false;
		// Results are recorded only outside harness mode and when eligible; best reflects what
		// RecordResult returns.
		if (!HarnessMode && r.RecordEligible)
			best = App.Instance.RecordResult(r);
		App.Instance.LastResult = r;

		// Completed story runs go to the debrief instead of this score screen.
		if (Launch.Story && r.Completed)
		{
			ShowDebrief(r, best);
			return;
		}

		var (o, box) = Ui.Overlay(Session.Mission.HasBoss ? "MISSION COMPLETE" : "STAGE CLEAR", 0.4f, 700);
		o.ProcessMode = ProcessModeEnum.Always;
		box.AddChild(Ui.Label($"{Session.Mission.Name}  ·  {r.Mode}  ·  {r.Ruleset}", 20, Ui.Muted));
		box.AddChild(Ui.Label($"{r.Score:N0}", 52, Ui.Accent));
		if (best) box.AddChild(Ui.Label("NEW BEST", 22, new Color(0.5f, 1, 0.6f)));

		var grid = new GridContainer { Columns = 2 };
		// Adds a label and a value; with two columns, each call fills one row.
		void Line(string k, string v)
		{
			grid.AddChild(Ui.Label(k, 20, Ui.Muted, HorizontalAlignment.Left));
			grid.AddChild(Ui.Label(v, 20, null, HorizontalAlignment.Left));
		}
		grid.AddThemeConstantOverride("h_separation", 40);
		Line("Kills", $"{r.KillScore:N0}   ({r.Stats.Kills}/{r.Stats.EnemiesSpawned})");
		if (Session.Mission.HasBoss)
			Line(Session.Boss.Name, r.Stats.BossDefeated ? $"{r.BossScore:N0}   ({r.BossSeconds:0.0} s)" : r.Stats.BossEscaped ? "escaped" : "—");
		Line("Bonuses", $"{r.BonusScore:N0}");
		Line("Deaths / retries", $"{r.Stats.Deaths} / {r.Stats.Retries}");
		Line("Bombs used", $"{r.Stats.BombsUsed}");
		Line("Record", r.RecordEligible ? (r.CleanRun ? "clean run" : "checkpoint run (not clean)") : "not recorded (debug/practice)");
		box.AddChild(grid);

		box.AddChild(Ui.Label("MEDALS", 22, Ui.Accent));
		foreach (MedalInfo m in r.Medals)
			box.AddChild(Ui.Label($"{(m.Earned ? "★" : "☆")}  {m.Name}  —  {m.Requirement}", 18, m.Earned ? Ui.Ink : Ui.Muted, HorizontalAlignment.Left));

		var row = Ui.HBox(12);
		row.Alignment = BoxContainer.AlignmentMode.Center;
		row.AddChild(Ui.Button("Retry", Restart, 220));
		row.AddChild(Ui.Button("Main menu", QuitToMenu, 220));
		box.AddChild(row);

		SetOverlay(o);
	}

	private void ShowDebrief(MissionResult r, bool best)
	{
		PlayerState p = Session.Player;
		// Advances the campaign with the score, weapon, level and bombs, and reports whether this
		// was the final mission.
		bool final = App.Instance.AdvanceCampaign(Session.Mission.Id, r.Score, p.Weapon.Id, p.WeaponLevel, p.Bombs);
		MissionStory? story = Campaign.For(Session.Mission.Id);

		var (o, box) = Ui.Overlay("", 0.6f, 1300);
		o.ProcessMode = ProcessModeEnum.Always;
		box.AddThemeConstantOverride("separation", 22);
		box.AddChild(Ui.ImageHeader(Ui.StageArt(Session.Mission),
			new Vector2(1244, 560),
			Session.Mission.HasBoss ? $"{story?.Chapter.ToUpperInvariant()} COMPLETE" : $"{story?.Chapter.ToUpperInvariant()}  ·  STAGE {Session.Mission.Stage} CLEAR",
			Session.Mission.Name.ToUpperInvariant(), $"{r.Score:N0} points" + (best ? "  ·  NEW BEST" : ""), 88));
		box.AddChild(Ui.Wrap(Ui.Label(story?.Debrief ?? "", 28, Ui.Ink)));

		var stats = Ui.ChipRow();
		stats.AddChild(Ui.Chip("SHOT DOWN", $"{r.Stats.Kills}/{r.Stats.EnemiesSpawned}"));
		if (Session.Mission.HasBoss)
			stats.AddChild(Ui.Chip(Session.Boss.Name.ToUpperInvariant(), r.Stats.BossDefeated ? $"{r.BossSeconds:0} s" : "escaped"));
		stats.AddChild(Ui.Chip("MEDALS", $"{r.Medals.Count(m => m.Earned)}/{r.Medals.Count}"));
		stats.AddChild(Ui.Chip("CAMPAIGN", $"{App.Instance.Campaign.TotalScore:N0}"));
		box.AddChild(stats);

		var carry = Ui.ChipRow();
		carry.AddChild(Ui.Chip("CARRY FORWARD", $"{p.Bombs} bombs  ·  power resets to 1 / {p.Weapon.MaxLevel}"));
		box.AddChild(carry);

		var row = Ui.HBox(20);
		row.Alignment = BoxContainer.AlignmentMode.Center;
		MissionDefinition? next = App.Instance.CampaignMission;
		Button? cue = null;
		// The primary button leads to the epilogue after the final mission, otherwise to the next
		// mission's briefing; if neither applies, only Main menu is shown.
		if (final) { row.AddChild(cue = Ui.Primary("EPILOGUE", () => ToStory("epilogue"), Ui.Compact ? 440 : 520)); }
		else if (next != null) { row.AddChild(cue = Ui.Primary($"NEXT: {next.Name.ToUpperInvariant()}", () => ToStory("briefing"), Ui.Compact ? 460 : 600)); }
		if (Ui.Compact) cue?.AddThemeFontSizeOverride("font_size", 30);
		row.AddChild(Ui.Button("Main menu", QuitToMenu, Ui.Compact ? 200 : 240));
		box.AddChild(row);

		SetOverlay(o);
		// Focus is grabbed deferred so the button is already in the tree.
		cue?.CallDeferred(Control.MethodName.GrabFocus);
	}

	private void ToStory(string screen)
	{
		// Unpauses before changing scene so the next scene does not start paused.
		GetTree().Paused = false;
		App.Instance.PendingStoryScreen = screen;
		App.Instance.GoTo(App.MainMenuScene);
	}

	public void Restart()
	{
		GetTree().Paused = false;
		var opts = Launch.Options with
		{
			// A challenge run always replays the same seed; other modes take a new one.
			Seed = Launch.Options.Mode == GameMode.ScoreAttack ? Launch.Options.Seed : (ulong)DateTime.UtcNow.Ticks,
		};
		// Relaunches through App with a copy of the launch that carries the new seed.
		App.Instance.Launch(Launch with { Options = opts });
	}

	public void QuitToMenu()
	{
		GetTree().Paused = false;
		App.Instance.GoTo(App.MainMenuScene);
	}
}
