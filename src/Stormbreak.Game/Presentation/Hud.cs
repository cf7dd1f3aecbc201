/*
 * Draws the in-mission heads-up display as a full-screen overlay: score and multiplier, status
 * panel, weapon power, roll cooldown, objectives, boss and mini-boss bars, banners, toasts, the
 * hitbox marker and a damage vignette. Setup stores the camera, settings and fallback font that
 * drawing later dereferences. Handle turns game events into toasts, banners and the damage flash.
 * UpdateHud runs each frame: it stores the session, interpolation alpha and HUD clock, ages timed
 * state and queues a redraw. _Draw then paints from that stored state, or only the letterbox and
 * title when Cinematic is set.
 */
using Godot;
using Stormbreak.Core.Persistence;
using Stormbreak.Core.Sim;

namespace Stormbreak.Game.Presentation;

public partial class Hud : Control
{
    public string DebugText = "";

    /// <summary>
    /// Starts as a default document so UpdateHud can read HudScale before Setup supplies the real
    /// settings.
    /// </summary>
    SettingsDocument _settings = new();

    MissionSession? _session;
    Camera3D? _camera;
    Font? _font;
    /// <summary>
    /// Interpolation fraction between the player's previous and current simulation positions, used
    /// to place the hitbox marker between ticks.
    /// </summary>
    float _alpha;
    double _time;
    string _objective = "";
    /// <summary>
    /// Starting at -1 makes the first UpdateHud treat any other serial as a new objective and
    /// capture it.
    /// </summary>
    int _objectiveSerial = -1;
    /// <summary>
    /// Starts far in the past so the objective age is already beyond the 6-second display window
    /// before the first capture.
    /// </summary>
    double _objectiveAt = -100;

    string _banner = "";

    /// <summary>
    /// Each toast keeps its expiry as an absolute HUD time. Toasts are drawn stacked in insertion
    /// order and pruned in UpdateHud.
    /// </summary>
    readonly List<(string text, double until, Color color)>
        _toasts = new();

    double _bannerUntil;
    double _damageFlash;
    /// <summary>
    /// Tick of the last pair-down toast. Both parts of a pair can fall in one tick and raise two
    /// events, and this stops the second event repeating the toast.
    /// </summary>
    int _pairDownTick = -1;

    public bool ShowDebug;
    public bool Cinematic;
    public float LetterboxAmount;
    /// <summary>
    /// LetterboxAmount and TitleAmount are passed through SmoothStep in DrawCinematic, so values
    /// from 0 to 1 ease the bars and title in.
    /// </summary>
    public float TitleAmount;
    public string CinematicTitle = "MISSION COMPLETE";
    public string CinematicSub = "";
    public bool SuppressLetterbox;
    /// <summary>
    /// A value above zero overrides the HudScale setting in UpdateHud.
    /// </summary>
    public float LayoutScale;
    /// <summary>
    /// Moves the power and roll block to a fixed height of 160 instead of anchoring it to the
    /// bottom edge.
    /// </summary>
    public bool PowerTop;

    static readonly Color Ink = new(0.96f, 0.97f, 1.0f);
    static readonly Color Shadow = new(0f, 0f, 0f, 0.6f);
    static readonly Color Accent = new(1.0f, 0.8f, 0.25f);
    static readonly Color Danger = new(1.0f, 0.3f, 0.45f);
    static readonly Color Cool = new(0.5f, 0.85f, 1f);
    static readonly Color ShieldBlue = new(0.45f, 0.85f, 1f);
    Texture2D? _shield;
    Texture2D? _bomb;
    Texture2D? _heart;

    public void Setup(Camera3D camera, SettingsDocument settings)
    {
        _camera = camera;
        _settings = settings;
        _font = ThemeDB.FallbackFont;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Expiry is measured from the clock of the last UpdateHud, so a toast added before any update
    /// counts from time 0.
    /// </summary>
    public void Toast(string text, Color? color = null, double seconds = 2.2)
    =>  _toasts.Add((text, _time + seconds, color ?? Ink));

    /// <summary>
    /// Only one banner slot exists, so a new banner replaces the current one and its timer.
    /// </summary>
    public void Banner(string text, double seconds)
    {
        _banner = text;
        _bannerUntil = _time + seconds;
    }

    public void Handle(in GameEvent e, MissionSession s)
    {
        switch (e.Type)
        {
            // Restarts the red edge flash at full strength. UpdateHud lowers it by 0.04 per call,
            // so it fades over about 25 updates.
            case GameEventType.PlayerHit: _damageFlash = 1.0; break;
            case GameEventType.CheckpointReached:
                // A toast appears only when e.A is positive.
                if (e.A > 0) Toast("CHECKPOINT", Cool);
                break;
            case GameEventType.PickupCollected:
            {
                string label;
                // A positive e.B takes precedence over the pickup kind. For example, e.B = 5000
                // gives "MAX  +5,000" under a culture that groups thousands with commas.
                if (e.B > 0) label = $"MAX  +{e.B:N0}";
                else label = (PickupKind)e.C switch
                {
                    PickupKind.Shield => "SHIELD RESTORED",
                    PickupKind.Bomb => $"BOMB +1  ({s.Player.Bombs})",
                    _ when e.A >= s.Player.Weapon.MaxLevel => "MAX POWER",
                    _ => $"POWER UP  ·  LEVEL {e.A} / {s.Player.Weapon.MaxLevel}"
                };
                // The colour depends only on the pickup kind, so a MAX label also takes the colour
                // of its kind.
                Toast(label, (PickupKind)e.C == PickupKind.Shield ? ShieldBlue : (PickupKind)e.C == PickupKind.Bomb ? new Color(1f, 0.55f, 0.5f) : new Color(0.5f, 1f, 0.6f), 2.2);
                break;
            }
            case GameEventType.BossWarning:
                // The e.A == -1 case is tested first, so during Arrival it gives the approach
                // warning. During EngineAssault the same value reaches the third branch and gives
                // the left barrage. Values of -1 or 1 in other phases show nothing.
                if (e.A == -1 && s.Boss.Phase == BossPhase.Arrival)
                    Banner("WARNING  ·  " + s.Boss.Name.ToUpperInvariant() + " APPROACHING", 4.0);
                else if (e.A == 2)
                    Banner("CORE SWEEP INCOMING", 1.6);
                else if ((e.A == -1 || e.A == 1)
                         && s.Boss.Phase == BossPhase.EngineAssault)
                    Banner(e.A < 0 ? "◀  LANE BARRAGE  LEFT" : "LANE BARRAGE  RIGHT  ▶", 1.8);
                break;
            case GameEventType.BossComponentDestroyed:
            {
                // A pair is down when its second part falls; both parts can fall in one tick.
                var b = s.Boss;
                var kind = (BossComponentKind)e.A;
                // Once a pair-down toast has been shown this tick, a second destruction event on
                // the same tick is skipped.
                if (s.Tick == _pairDownTick) break;
                // A toast appears only when the destroyed part belongs to a pair and both sides of
                // that pair are now destroyed. A single part going down falls through to the
                // break.
                if (kind is BossComponentKind.TurretL or BossComponentKind.TurretR && b.TurretL.Destroyed && b.TurretR.Destroyed) Toast("TURRETS DOWN — HIT THE ENGINES", Accent, 3.0);
                else if (kind is BossComponentKind.EngineL or BossComponentKind.EngineR && b.EngineL.Destroyed && b.EngineR.Destroyed) Toast("ENGINES DOWN — STRIKE THE CORE WHEN IT OPENS", Accent, 3.5);
                else break;
                // Recorded only after a toast was shown, so a lone part going down does not block
                // a pair-down toast later in the same tick.
                _pairDownTick = s.Tick;
                break;
            }
            case GameEventType.BossDefeated: Banner(s.Boss.Name.ToUpperInvariant() + " DESTROYED", 3.0); break;
            case GameEventType.BossEscaped: Banner(s.Boss.Name.ToUpperInvariant() + " ESCAPED", 3.0); break;
            case GameEventType.PlayerDestroyed:
                // Shown only while lives remain. The last loss gets no toast.
                if (s.Player.Lives > 0) Toast("AIRCRAFT LOST — " + s.Player.Lives + " LEFT", Danger);
                break;
        }
    }

    public void UpdateHud(MissionSession s, float alpha, double time)
    {
        _session = s;
        _alpha = alpha;
        _time = time;
        // Change is detected by serial, not by text, so reissuing the same objective still
        // restarts its fade.
        if (s.Director.ObjectiveSerial != _objectiveSerial)
        {
            _objectiveSerial = s.Director.ObjectiveSerial;
            _objective = s.Director.Objective;
            _objectiveAt = time;
        }
        // The decay is applied per call, not per elapsed second.
        _damageFlash = Mathf.Max(0, _damageFlash - 0.04);
        _toasts.RemoveAll(t => t.until < time);

        // The clamp bounds the settings value. For example, a HudScale of 2.0 is applied as 1.5.
        Scale = Vector2.One * (LayoutScale > 0 ? LayoutScale : Mathf.Clamp(_settings.HudScale, 0.75f, 1.5f));
        QueueRedraw();
    }

    /// <summary>
    /// The shadow is drawn first, offset 2 pixels down and right, so the coloured text sits on top
    /// of it.
    /// </summary>
    void Text(string s, Vector2 pos, int size, Color c, HorizontalAlignment align = HorizontalAlignment.Left, float width = -1)
    {
        DrawString(_font, pos + new Vector2(2, 2), s, align, width, size, Shadow);
        DrawString(_font, pos, s, align, width, size, c);
    }

    public override void _Draw()
    {
        var s = _session;
        if (s == null) return;
        // Layout is written in logical units. Dividing by Scale maps them back to the control's
        // full area, for example a width of 1920 at scale 1.5 becomes 1280.
        var size = Size / Scale;
        var p = s.Player;

        if (Cinematic) { DrawCinematic(size); return; }

        Text($"SCORE  {s.Score.Score:N0}", new Vector2(28, 44), 26, Ink);
        float m = s.Score.Multiplier;
        Text($"×{m:0.0}", new Vector2(28, 78), 22, m > 1.05f ? Accent : new Color(Ink, 0.6f));
        if (s.Score.ChainTimer > 0 && m > 1.05f)
        {
            // The bar shrinks with the remaining chain time. For example, a timer at half the
            // window gives 60 of the 120 pixels.
            float wd = 120f * s.Score.ChainTimer / ScoreState.ChainWindowTicks;
            DrawRect(new Rect2(92, 66, 120, 6), new Color(1, 1, 1, 0.15f));
            DrawRect(new Rect2(92, 66, wd, 6), Accent);
        }

        DrawStatus(s, size);

        float y = PowerTop ? 160 : size.Y - 28;
        bool max = p.WeaponLevel >= p.Weapon.MaxLevel;
        string pwr = max ? "POWER  MAX" : $"POWER  {p.WeaponLevel} / {p.Weapon.MaxLevel}";
        Text(pwr, new Vector2(28, y - 40), 20, max ? Accent : Ink);
        for (int i = 0; i < p.Weapon.MaxLevel; i++)
            DrawRect(new Rect2(28 + i * 22, y - 30, 18, 8), i < p.WeaponLevel ? (max ? Accent : Cool) : new Color(1, 1, 1, 0.15f));

        // Readiness is 1 when the cooldown is 0 and falls toward 0 as the cooldown approaches
        // RollCooldownTicks.
        float roll = 1f - p.RollCooldown / (float)s.Tuning.RollCooldownTicks;
        RefreshKeys();
        string rollLabel = _rollKeys.Length > 0 ? $"ROLL ({_rollKeys})" : "ROLL";
        Text(rollLabel, new Vector2(28, y), 16, roll >= 1 ? Ink : new Color(Ink, 0.5f));
        // The cooldown bar starts 12 pixels after the measured width of the roll label, so longer
        // key names push it right.
        float lw = 28 + _font!.GetStringSize(rollLabel, HorizontalAlignment.Left, -1, 16).X + 12f;
        DrawRect(new Rect2(lw, y - 12, 110, 8), new Color(1, 1, 1, 0.15f));
        DrawRect(new Rect2(lw, y - 12, 110 * roll, 8), roll >= 1 ? new Color(0.4f, 1f, 0.6f) : new Color(0.9f, 0.9f, 0.9f, 0.6f));

        double objectiveAge = _time - _objectiveAt;
        if (objectiveAge < 6 && _objective.Length > 0)
        {
            // Fades in over the first third of a second and out over the last two thirds. For
            // example, at age 5.5 the fade is min(16.5, 0.75) = 0.75.
            float fade = (float)Mathf.Clamp(Mathf.Min(objectiveAge * 3.0, (6 - objectiveAge) * 1.5), 0.0, 1.0);
            Text(_objective, new Vector2(0, 262), 22, new Color(Ink.R, Ink.G, Ink.B, fade), HorizontalAlignment.Center, size.X);
        }
        DrawBoss(s, size);
        DrawMiniBoss(s, size);

        if (_time < _bannerUntil)
        {
            // Pulses between 0.4 and 1.0 about once per second.
            float pulse = 0.7f + 0.3f * Mathf.Sin((float)_time * 6.28f);
            DrawRect(new Rect2(0, size.Y * 0.36f, size.X, 54), new Color(0.35f, 0.02f, 0.08f, 0.45f * pulse));
            Text(_banner, new Vector2(0, size.Y * 0.36f + 38), 30, new Color(1, 0.85f, 0.88f, pulse), HorizontalAlignment.Center, size.X);
        }
        // Toasts start at 62% of the height and stack downward 30 units apart.
        float ty = size.Y * 0.62f;
        foreach (var t in _toasts)
        { Text(t.text, new Vector2(0, ty), 22, t.color, HorizontalAlignment.Center, size.X); ty += 30; }

        if (p.Alive && (_settings.ShowHitbox || p.Focusing))
        {
            var playerPos = Core.Math.Vec2.Lerp(p.Prev, p.Pos, _alpha);
            Vector3 w = CombatSpace.ToWorld(playerPos, 0);
            // The projected screen point is moved into this control's local, scaled space by
            // subtracting Position and dividing by Scale.
            Vector2 c = (_camera!.UnprojectPosition(w) - Position) / Scale;
            // Converts world units of the orthographic combat view into HUD units, and the radius
            // is kept at least 3.5 so the marker stays visible.
            float viewHalfWorldWidth = GetViewportRect().Size.X / CombatSpace.OrthoWidth / Scale.Y;
            float r = Mathf.Max(3.5f, s.Tuning.HitRadius * viewHalfWorldWidth);
            if (p.Focusing)
            {
                DrawCircle(c, r + 2, new Color(0, 0, 0, 0.85f));
                DrawCircle(c, r, new Color(1, 1, 1, 1.0f));
            }
            else
            {
                DrawArc(c, r, 0, Mathf.Tau, 24, new Color(0, 0, 0, 0.45f), 3.0f, true);
                DrawArc(c, r, 0, Mathf.Tau, 24, new Color(1, 1, 1, 0.6f), 1.5f, true);
            }
        }

        if (_damageFlash > 0)
        {
            // The reduced-flashes setting lowers peak alpha from 0.4 to 0.18.
            float a = (float)_damageFlash * (_settings.ReducedFlashes ? 0.18f : 0.4f);
            var c = new Color(0.9f, 0.05f, 0.1f, a);
            DrawRect(new Rect2(0, 0, size.X, 24), c);
            DrawRect(new Rect2(0, size.Y - 24, size.X, 24), c);
            DrawRect(new Rect2(0, 0, 24, size.Y), c);
            DrawRect(new Rect2(size.X - 24, 0, 24, size.Y), c);
        }

        if (ShowDebug && DebugText.Length > 0)
        {
            DrawRect(new Rect2(20, 300, 430, 330), new Color(0, 0, 0, 0.55f));
            int i = 0;
            // Each line of DebugText is drawn 19 units below the previous one inside the fixed
            // panel, and lines beyond the panel are not clipped.
            foreach (var l in DebugText.Split('\n'))
                DrawString(_font, new Vector2(28, 322 + i++ * 19), l, HorizontalAlignment.Left, -1, 15,
                    new Color(0.7f, 1f, 0.7f));
        }
    }

    void DrawCinematic(Vector2 size)
    {
        const float T = 0.075f;
        // At full letterbox each bar covers 7.5% of the height. SuppressLetterbox removes the bars
        // but keeps the title.
        float inset = SuppressLetterbox ? 0f : size.Y * T * Mathf.SmoothStep(0f, 1f, LetterboxAmount);
        DrawRect(new Rect2(0, 0, size.X, inset), new Color(0, 0, 0, 0.92f));
        DrawRect(new Rect2(0, size.Y - inset, size.X, inset), new Color(0, 0, 0, 0.92f));

        float tt = Mathf.SmoothStep(0f, 1f, TitleAmount);
        // Nothing more is drawn until the title has started easing in.
        if (tt <= 0f) return;
        float cy = size.Y * 0.20f;
        DrawRect(new Rect2(0, cy - 52, size.X, 92), new Color(0, 0, 0, 0.35f * tt));
        DrawRect(new Rect2(size.X * 0.3f, cy + 40, size.X * 0.4f, 2), new Color(Accent, 0.8f * tt));
        Text(CinematicTitle, new Vector2(0, cy + 4), 46, new Color(1f, 0.95f, 0.85f, tt), HorizontalAlignment.Center, size.X);
        if (CinematicSub.Length > 0)
            Text(CinematicSub, new Vector2(0, cy + 76), 22, new Color(Ink, 0.85f * tt), HorizontalAlignment.Center, size.X);
    }

    /// <summary>
    /// Returns the first binding of kind "key" for the action in upper case, or an empty string
    /// when it has none.
    /// </summary>
    string KeyFor(string action)
    {
        foreach (var b in Flow.Bindings.Current(_settings, action))
            if (Flow.Bindings.Kind(b) == "key") return Flow.Bindings.Describe(b).ToUpperInvariant();
        return "";
    }

    string _bombKey = "";
    string _rollKeys = "";
    double _keysAt = -1;

    void RefreshKeys()
    {
        // Key labels are rebuilt at most once per second of HUD time. A _keysAt of -1 forces the
        // first build.
        if (_keysAt >= 0 && (_time - _keysAt) < 1.0) return;
        _keysAt = _time;
        // With touch controls enabled both labels are cleared, so no key hints are drawn.
        if (Flow.TouchControls.Enabled) { _bombKey = _rollKeys = ""; return; }
        _bombKey = KeyFor(Flow.Bindings.Bomb);
        string lk = KeyFor(Flow.Bindings.RollLeft), rk = KeyFor(Flow.Bindings.RollRight);
        // Both keys are joined with " / ". If only one exists it is used alone, and if neither
        // exists the label is empty.
        _rollKeys = lk.Length > 0 && rk.Length > 0 ? lk + " / " + rk : lk + rk;
    }

    string BombKey() { RefreshKeys(); return _bombKey; }

    void DrawStatus(MissionSession s, Vector2 size)
    {
        var p = s.Player;
        // Skin textures are loaded once, on the first draw where the skin is available. Only
        // _shield is checked, so all three are fetched together.
        if (Flow.Skin.Available && _shield is null)
        {
            _shield = Flow.Skin.Tex("icon_shield");
            _bomb = Flow.Skin.Tex("icon_bomb");
            _heart = Flow.Skin.Tex("icon_heart");
        }
        float w = 360f;
        float x = size.X - 24 - w, y = 18;
        DrawRect(new Rect2(x, y, w, 150), new Color(0.02f, 0.06f, 0.11f, 0.62f));
        DrawRect(new Rect2(x, y, w, 150), new Color(0.3f, 0.65f, 0.95f, 0.45f), false, 2f);
        DrawRect(new Rect2(x, y, 70, 3), new Color(0.35f, 0.75f, 1f, 0.9f));

        float lx = x + 18, sx = lx + 96;
        var lab = new Color(Ink, 0.7f);

        float r0 = y + 34;
        Text("LIVES", new Vector2(lx, r0 + 7), 16, lab);
        for (int i = 0; i < p.Lives; i++) DrawHeart(new Vector2(sx + 16 + i * 36, r0), 14);

        float r1 = y + 34 + 42;
        Text("SHIELD", new Vector2(lx, r1 + 7), 16, lab);
        // At exactly one armour left, the filled slots flicker in the danger colour.
        bool critical = p.Armour == 1;
        float flicker = critical ? (0.65f + 0.35f * Mathf.Sin((float)_time * 6.28f)) : 1f;
        // Slots above the current armour, up to MaxArmour, are drawn greyed.
        for (int i = 0; i < s.MaxArmour; i++)
        {
            Color c = i >= p.Armour ? new Color(0.35f, 0.4f, 0.48f, 0.45f)
                : (critical ? new Color(Danger, flicker) : new Color(1f, 1f, 1f, 1f));
            DrawShield(new Vector2(sx + 16 + i * 36, r1), 15, c);
        }

        float r2 = y + 34 + 84;
        Text("BOMBS", new Vector2(lx, r2 + 7), 16, lab);
        for (int i = 0; i < p.Bombs; i++)
        {
            if (_bomb is not null)
                DrawTextureRect(_bomb, new Rect2(sx + i * 36, r2 - 16, 32, 32), false);
            else
            {
                DrawCircle(new Vector2(sx + 16 + i * 36, r2), 13, new Color(0, 0, 0, 0.6f));
                DrawCircle(new Vector2(sx + 16 + i * 36, r2), 11, new Color(1f, 0.78f, 0.25f));
            }
        }
        if (p.Bombs == 0) Text("NONE", new Vector2(sx, r2 + 7), 16, new Color(Ink, 0.45f));

        string bk = BombKey();
        if (bk.Length > 0)
        {
            // The badge width fits the key text plus 20 units of padding and is right-aligned
            // inside the panel. It dims when no bombs remain.
            float tw = _font!.GetStringSize(bk, HorizontalAlignment.Left, -1, 16).X + 20f;
            var r = new Rect2(x + w - 16 - tw, r2 - 14, tw, 28);
            DrawRect(r, new Color(0.08f, 0.06f, 0.02f, 0.85f));
            DrawRect(r, new Color(Accent, p.Bombs > 0 ? 0.9f : 0.35f), false, 1.5f);
            DrawString(_font, r.Position + new Vector2(10, 20), bk, HorizontalAlignment.Left, -1, 16,
                new Color(Accent, p.Bombs > 0 ? 1f : 0.45f));
        }
    }

    void DrawShield(Vector2 c, float r, Color col)
    {
        if (_shield is not null)
        { DrawTextureRect(_shield, new Rect2(c - new Vector2(r, r * 1.05f), new Vector2(r * 2f, r * 2.1f)), false, col); return; }
        // In the polygon fallback, plain white marks a full slot and is drawn in ShieldBlue.
        // Greyed and danger colours are used as given.
        Color fill = col == Colors.White ? ShieldBlue : col;
        var v = new[]
        {
            c + new Vector2(-r, -r), c + new Vector2(r, -r),
            c + new Vector2(r * 0.85f, r * 0.2f), c + new Vector2(0, r * 1.1f), c + new Vector2(-r * 0.85f, r * 0.2f)
        };
        DrawColoredPolygon(v, fill);
        DrawPolyline(new[] { v[0], v[1], v[2], v[3], v[4], v[0] }, new Color(0, 0, 0, 0.7f), 2f);
    }

    void DrawHeart(Vector2 c, float r)
    {
        // The fallback heart is two circles over a downward triangle.
        if (_heart is not null)
        { DrawTextureRect(_heart, new Rect2(c - new Vector2(r, r), new Vector2(r * 2f, r * 2f)), false); return; }
        Color red = new(0.92f, 0.18f, 0.2f);
        DrawCircle(c + new Vector2(-r * 0.45f, -r * 0.25f), r * 0.52f, red);
        DrawCircle(c + new Vector2(r * 0.45f, -r * 0.25f), r * 0.52f, red);
        DrawColoredPolygon(new[]
        {
            c + new Vector2(-r * 0.95f, -r * 0.05f), c + new Vector2(r * 0.95f, -r * 0.05f),
            c + new Vector2(0, r * 0.95f)
        }, red);
    }

    void DrawMiniBoss(MissionSession s, Vector2 size)
    {
        Enemy? e = s.ActiveMiniBoss;
        // The bar appears only once the mini-boss has an engagement time of 0 or more.
        if (e is null || e.EngagedAt < 0) return;
        float w = size.X - 56; float x = 28; float y = 200;
        float frac = Mathf.Clamp(e.Health / e.Def.Health, 0f, 1f);
        // Below half health the label reads ENRAGED and the bar colour oscillates. The black mark
        // drawn at the midpoint shows that threshold.
        bool enraged = frac < 0.5f;
        string label = s.Mission.Leader.Length > 0 ? s.Mission.Leader.ToUpperInvariant() : "STAGE LEADER";
        Text(label + "  ·  " + (enraged ? "ENRAGED" : (e.Surface ? "DESTROYER" : "GUNSHIP")), new Vector2(x, y - 10), 18,
            enraged ? new Color(1f, 0.55f, 0.35f, 1f) : new Color(1f, 0.75f, 0.8f, 1f));
        DrawRect(new Rect2(x, y, w, 12), new Color(0, 0, 0, 0.5f));
        Color barC = enraged
            ? new Color(1f, 0.45f, 0.2f, 1f).Lerp(new Color(1f, 0.3f, 0.45f, 1f), 0.5f + 0.5f * Mathf.Sin((float)_time * 6f))
            : new Color(1f, 0.3f, 0.45f, 1f);
        DrawRect(new Rect2(x, y, w * frac, 12), barC);
        DrawLine(new Vector2(x + w * 0.5f, y), new Vector2(x + w * 0.5f, y + 12), new Color(0, 0, 0, 0.8f), 2f);
        if (e.HitFlashTicks > 0)
            DrawRect(new Rect2(x, y, w * frac, 12), new Color(1, 1, 1, 0.25f));
    }

    void DrawBoss(MissionSession s, Vector2 size)
    {
        var b = s.Boss;
        // The boss bar is hidden before the fight and after it ends by defeat or escape.
        if (b.Phase == BossPhase.Inactive || b.Phase == BossPhase.Defeated || b.Phase == BossPhase.Escaped) return;
        float w = size.X - 56; float x = 28; float y = 200;
        // While the boss is in transition the label shows REGROUPING whatever the phase.
        string p = b.InTransition ? "REGROUPING" : b.Phase switch
        {
            BossPhase.Arrival => "INBOUND",
            BossPhase.DefensiveScreen => "DEFENSIVE SCREEN",
            BossPhase.EngineAssault => "ENGINE ASSAULT",
            BossPhase.CoreExposure => (b.Core == CoreCycle.Open ? "CORE EXPOSED" : "CORE SEALED"),
            BossPhase.Defeat => "GOING DOWN",
            BossPhase.Escaping => "ESCAPING",
            _ => ""
        };
        Text(s.Boss.Name.ToUpperInvariant() + "  ·  " + p, new Vector2(x, y - 10), 18, new Color(1f, 0.75f, 0.8f, 1f));
        DrawRect(new Rect2(x, y, w, 12), new Color(0, 0, 0, 0.5f));
        DrawRect(new Rect2(x, y, w * b.ProgressRemaining(), 12), new Color(1f, 0.3f, 0.45f, 1f));
        // Two dividers split the progress bar into thirds.
        for (int i = 1; i < 3; i++) DrawLine(new Vector2(x + w * i / 3f, y), new Vector2(x + w * i / 3f, y + 12), new Color(0, 0, 0, 0.8f), 2f);

        // Components are listed in left-to-right screen order, and abbr matches them by index.
        var comps = new[] { b.TurretL, b.EngineL, b.CoreComp, b.EngineR, b.TurretR };
        string[] abbr = { "TUR", "ENG", "CORE", "ENG", "TUR" };
        for (int i = 0; i < comps.Length; i++)
        {
            var cc = comps[i];
            // Each box is centred in its fifth of the bar. For example, with w = 1000 the first
            // box starts at x + 100 - 22.
            float cx = x + w * (i + 0.5f) / comps.Length - 22;
            Color col = cc.Destroyed ? new Color(0.25f, 0.25f, 0.25f, 0.8f)
                : cc.Vulnerable ? new Color(1f, 0.85f, 0.3f, 1f) : new Color(0.65f, 0.68f, 0.72f, 0.7f);
            DrawRect(new Rect2(cx, y + 18, 44, 18), col);
            // The health strip is drawn only for live components with a positive MaxHealth, which
            // also keeps the division away from zero.
            if (cc.MaxHealth > 0 && !cc.Destroyed)
                DrawRect(new Rect2(cx, y + 34, 44 * (cc.Health / cc.MaxHealth), 3), new Color(1, 1, 1, 0.8f));
            DrawString(_font, new Vector2(cx, y + 32), abbr[i], HorizontalAlignment.Center, 44, 13, new Color(0, 0, 0, 0.85f));
        }
    }
}
