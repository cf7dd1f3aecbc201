/*
 * Plays short-lived 3D effects (explosions, splashes, sparks, muzzle flashes, smoke, fire and bomb
 * waves) by reusing a fixed set of hidden MeshInstance3D children created once in Setup. Setup
 * must run before any effect call. Each public effect method claims slots through Take, fills an
 * Fx record with lifetime, scale, colour and motion, and shows the node. Every frame, _Process
 * ages each active slot, moves it, advances flipbook frames and calls Apply to interpolate scale
 * and tint, hiding slots whose age reaches their life. A separate trauma value, raised by Shake
 * and decayed in _Process, drives the camera offset that ShakeOffset returns.
 */
using System;
using System.Collections.Generic;
using Godot;
using Stormbreak.Core.Persistence;
using Stormbreak.Core.Sim;

namespace Stormbreak.Game.Presentation;

/// <summary>
/// All one-shot VFX. Budgeted pool: when an effect kind has no free slot, the
/// furthest-advanced lower-priority effect is reused; if there is none, the new
/// effect is not shown and the drop counter increases.
/// </summary>
public partial class EffectsDirector : Node3D {
    /// <summary>
    /// Cell indices in the Glow atlas, passed as the frame argument of Sprite so a glow shows a
    /// fixed cell instead of a random one.
    /// </summary>
    private const int GlowShock = 0;
    private const int GlowRing = 1;
    private const int GlowBurst = 2;
    private const int GlowBurst2 = 3;
    private const int GlowSoft = 4;
    private const int GlowFlare = 5;
    private const int GlowSmokeRing = 6;
    private const int GlowFlame = 7;
    private const int GlowStar = 8;
    /// <summary>
    /// Count of mesh slots that Setup splits across Volume, Flash, Ring and Debris; SpriteCapacity
    /// is the separate count of sheet-sprite slots.
    /// </summary>
    private const int Capacity = 240;
    private const int SpriteCapacity = 360;

    /// <summary>
    /// One list holds the slots of every kind. Take scans all of it and skips other kinds, so each
    /// claim costs a pass over up to 648 entries (48 + 360 + 240).
    /// </summary>
    private readonly List<Fx> _pool = new();
    /// <summary>
    /// The fixed seed gives the same sequence of random spins, offsets and frames on each run for
    /// the same sequence of calls.
    /// </summary>
    private readonly RandomNumberGenerator _rng = new() { Seed = 777 };
    private SettingsDocument _settings = new();
    private Material[] _explosionFrames = Array.Empty<Material>();
    private Material[] _shockFrames = Array.Empty<Material>();
    /// <summary>
    /// One material per Fam value, indexed by the enum's integer value; the array is sized to the
    /// five Fam members.
    /// </summary>
    private readonly Material[] _famMat = new Material[5];
    /// <summary>
    /// ActiveCount is refreshed only at the end of _Process and includes delayed sprites still
    /// waiting to appear. Dropped only grows; Clear does not reset it.
    /// </summary>
    public int ActiveCount { get; private set; }
    public int Dropped { get; private set; }

    /// <summary>
    /// Shake strength from 0 to 1: Shake adds to it, _Process lowers it by 1.6 per second, and
    /// ShakeOffset squares it.
    /// </summary>
    private float _trauma;
    private bool _space;

    public void Setup(SettingsDocument settings, bool space = false) {
        _settings = settings;
        // Space mode also needs the first explosion frame texture. If that texture is missing,
        // space mode stays off even when requested, and Explosion uses the sprite layers instead.
        _space = space && SpriteKit.Texture("explosion_00") != null;
        if (_space) {
            _explosionFrames = LoadFrames("explosion");
            _shockFrames = LoadFrames("shockwave");
            var flipbookQuad = new PlaneMesh { Size = Vector2.One };
            // Flipbook slots are created only in space mode, which is the only mode whose calls
            // reach Flipbook.
            for (var i = 0; i < 48; i++) {
                var flipbook = new MeshInstance3D {
                    Mesh = flipbookQuad,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    Visible = false,
                };
                AddChild(flipbook);
                _pool.Add(new Fx { Node = flipbook, Kind = Kind.Flipbook });
            }
        }
        var sheetShader = GD.Load<Shader>("res://Art/Shaders/fx_sprite.gdshader");
        var addShader = GD.Load<Shader>("res://Art/Shaders/fx_sprite_add.gdshader");
        // Each Fam loads its atlas from a file named after the lower-cased member name. Flash and
        // Glow use the additive shader. RenderPriority orders the families Puff, Smoke, Fire, then
        // Flash and Glow, which share the highest value.
        foreach (Fam k in Enum.GetValues<Fam>()) {
            var mat = new ShaderMaterial {
                Shader = k is Fam.Flash or Fam.Glow ? addShader : sheetShader,
            };
            mat.SetShaderParameter("atlas",
                GD.Load<Texture2D>("res://Art/Effects/" + k.ToString().ToLowerInvariant() + ".png"));
            mat.RenderPriority = k switch { Fam.Puff => 0, Fam.Smoke => 1, Fam.Fire => 2, _ => 3 };
            _famMat[(int)k] = mat;
        }
        var spriteMesh = new QuadMesh { Size = Vector2.One };
        for (var i = 0; i < SpriteCapacity; i++) {
            var node = new MeshInstance3D {
                Mesh = spriteMesh, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false,
            };
            AddChild(node);
            _pool.Add(new Fx { Node = node, Kind = Kind.Sprite });
        }
        Material frameVolume = new ShaderMaterial {
            Shader = GD.Load<Shader>("res://Art/Shaders/fx_volume.gdshader"),
        };
        Material frameFlash = new ShaderMaterial {
            Shader = GD.Load<Shader>("res://Art/Shaders/fx_flash.gdshader"),
        };

        var volumeMesh = new SphereMesh { Radius = 0.5f, Height = 1f, RadialSegments = 14, Rings = 7 };
        var flashMesh = new QuadMesh { Size = Vector2.One };
        var ringMesh = new TorusMesh { InnerRadius = 0.42f, OuterRadius = 0.5f, Rings = 28, RingSegments = 6 };
        var debrisMesh = new BoxMesh { Size = new Vector3(0.25f, 0.08f, 0.35f) };
        var debrisMat = MeshKit.Mat(new Color(0.12f, 0.11f, 0.10f), 0.4f, 0.7f, 0f, false, false);

        // The slot index fixes the kind: 0–39 Volume, 40–99 Flash, 100–134 Ring, 135–239 Debris.
        // Volume and Ring share one material and differ per node only through instance shader
        // parameters.
        for (var i = 0; i < Capacity; i++) {
            var kind = i < 40 ? Kind.Volume : i < 100 ? Kind.Flash : i < 135 ? Kind.Ring : Kind.Debris;
            var node = new MeshInstance3D {
                Mesh = kind switch { Kind.Volume => volumeMesh, Kind.Flash => flashMesh, Kind.Ring => ringMesh, _ => debrisMesh },
                MaterialOverride = kind switch { Kind.Volume or Kind.Ring => frameVolume, Kind.Flash => frameFlash, _ => debrisMat },
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Visible = false,
            };
            AddChild(node);
            _pool.Add(new Fx { Node = node, Kind = kind });
        }
    }

    /// <summary>
    /// Collects up to 32 consecutive frames named prefix_00, prefix_01 and so on, stopping at the
    /// first missing texture, so a gap ends the sequence. Returns an empty array when the first
    /// frame is absent.
    /// </summary>
    private static Material[] LoadFrames(string prefix) {
        var list = new List<Material>();
        for (var i = 0; i < 32; i++) {
            if (SpriteKit.Texture($"{prefix}_{i:00}") == null) break;
            list.Add(SpriteKit.Material($"{prefix}_{i:00}", false, 4));
        }
        return list.ToArray();
    }

    /// <summary>Real layered flipbook via the packed sprite sheet.</summary>
    private void Flipbook(Material[] frames, Vector3 at, float size, float life, Priority pr) {
        // With an empty frame set, or when no slot can be claimed, the call has no effect.
        // Flipbook slots keep a constant size because Scale0 equals Scale1.
        if (frames.Length == 0) return;
        var fx = Take(Kind.Flipbook, pr);
        if (fx == null) return;
        fx.Active = true; fx.Priority = pr;
        fx.Age = 0; fx.Life = life;
        fx.Frames = frames; fx.Scale0 = fx.Scale1 = size;
        fx.Velocity = Vector3.Zero; fx.Gravity = 0;
        fx.Node.Position = at + Vector3.Up * 0.3f;
        // A random yaw about the vertical axis varies each instance placed at the same spot.
        fx.Node.Rotation = new Vector3(0, _rng.RandfRange(0, Mathf.Tau), 0);
        fx.Node.Scale = Vector3.One * size;
        fx.Node.MaterialOverride = frames[0];
        fx.Node.Visible = true;
    }

    public void Shockwave(Vector3 at) {
        if (_space) Flipbook(_shockFrames, at, 7f, 0.70f, Priority.Critical);
        Shake(0.4f);
    }

    /// <summary>
    /// Returns the first inactive slot of the kind. If every slot is busy, it picks, among effects
    /// of strictly lower priority, the one furthest through its life (Age/Life), so an
    /// equal-priority effect is never displaced. Example: a Normal request with busy Low slots at
    /// 0.2 and 0.7 takes the 0.7 one. A delayed sprite has negative Age and ranks last. If nothing
    /// qualifies, Dropped increments and null is returned.
    /// </summary>
    private Fx? Take(Kind kind, Priority pr) {
        Fx? grab = null;
        foreach (var fx in _pool) {
            if (fx.Kind != kind) continue;
            if (!fx.Active) return fx;                 // free slot
            if (fx.Priority < pr && (grab == null || fx.Age / fx.Life > grab.Age / grab.Life)) {
                grab = fx;
            }
        }
        if (grab == null) Dropped++;                   // not shown
        return grab;
    }

    private void Spawn(Kind kind, Priority pr, Vector3 at, float life,
                       float s0, float s1, Color c0, Color c1, Vector3 vel = default, float gravity = 0) {
        // Shared setup for mesh kinds. The effect starts at Age 0 with a random tumble in Spin,
        // which _Process uses only for debris. Rotation is reset, and Apply runs at t = 0 so the
        // first rendered frame already has the start scale and tint.
        var fx = Take(kind, pr);
        if (fx == null) return;
        fx.Active = true; fx.Priority = pr;
        fx.Age = 0; fx.Life = life;
        fx.Scale0 = s0; fx.Scale1 = s1; fx.Color0 = c0; fx.Color1 = c1;
        fx.Velocity = vel; fx.Gravity = gravity;
        fx.Spin = new Vector3(_rng.RandfRange(-6, 6), _rng.RandfRange(-6, 6), _rng.RandfRange(-6, 6));
        fx.Node.Position = at;
        fx.Node.Rotation = Vector3.Zero;
        // Clamped to 0.001 so the node's scale never reaches zero.
        fx.Node.Scale = Vector3.One * Mathf.Max(0.001f, s0);
        fx.Node.Visible = true;
        Apply(fx, 0);
    }

    private void Sprite(Fam fam, Priority pr, Vector3 at, float life, float s0, float s1,
                        Color c0, Color c1, Vector3 vel = default,
                        float delay = 0, int frame = -1, float spinRate = 0, float drag = 0, float glow = 1) {
        // Sheet sprites count Age up from -delay, so the slot is held for delay plus life, and
        // _Process shows the node once Age reaches zero. Frame is a cell in the family atlas; a
        // negative frame picks a random cell from 0 to 8.
        var fx = Take(Kind.Sprite, pr);
        if (fx == null) return;
        fx.Active = true; fx.Priority = pr;
        fx.Age = -delay; fx.Delay = delay; fx.Life = life;
        fx.Scale0 = s0; fx.Scale1 = s1; fx.Color0 = c0; fx.Color1 = c1;
        fx.Velocity = vel; fx.Gravity = 0;
        fx.SpinRate = spinRate; fx.Drag = drag; fx.Glow = glow;
        fx.Angle = _rng.RandfRange(0, Mathf.Tau);
        fx.Node.MaterialOverride = _famMat[(int)fam];
        fx.Node.Position = at;
        fx.Node.SetInstanceShaderParameter("frame", (float)(frame >= 0 ? frame : (int)(_rng.Randi() % 9)));
        fx.Node.SetInstanceShaderParameter("glow", glow);
        fx.Node.Visible = delay <= 0;
        Apply(fx, 0);
    }

    /// <summary>
    /// Multiplies the alpha of flash and glow colours: with reduced flashes, an alpha of 0.95
    /// becomes 0.3325.
    /// </summary>
    private float FlashScale => _settings.ReducedFlashes ? 0.35f : 1f;

    /// <summary>
    /// The size maps to a factor s that scales every layer: Small 1.2, Medium 1.8, Large 3.0,
    /// anything larger 5.5. Large and above claim slots at Critical priority, so they can displace
    /// Normal and Low effects.
    /// </summary>
    public void Explosion(Vector3 at, EffectSize size, bool surface = false) {
        var s = size switch {
            EffectSize.Small => 1.2f, EffectSize.Medium => 1.8f,
            EffectSize.Large => 3.0f, _ => 5.5f,
        };
        var pr = size >= EffectSize.Large ? Priority.Critical : Priority.Normal;

        if (_space) {
            // Space mode replaces the sprite layers with one flipbook, a flash and flat debris
            // without gravity, then returns. For example, Large gives a 9.6-unit flipbook lasting
            // 0.69 s.
            Flipbook(_explosionFrames, at, s * 3.2f, 0.45f + s * 0.08f, pr);
            Spawn(Kind.Flash, pr, at + Vector3.Up * 0.5f, 0.15f, s * 1.4f, s * 2.2f,
                new Color(1, 0.9f, 0.6f, 0.7f * FlashScale), new Color(1, 0.5f, 0.2f, 0f));
            var debNum = size switch { EffectSize.Small => 3, EffectSize.Medium => 5, EffectSize.Large => 8, _ => 12 };
            for (var i = 0; i < debNum; i++) {
                var dir = new Vector3(_rng.RandfRange(-1, 1), _rng.RandfRange(-0.2f, 0.2f), _rng.RandfRange(-1, 1)).Normalized();
                var v = dir * _rng.RandfRange(3f, 8f) * Mathf.Sqrt(s);
                Spawn(Kind.Debris, Priority.Low, at, _rng.RandfRange(0.6f, 1.2f), s * 0.5f, s * 0.2f,
                    Colors.White, Colors.White, v);
            }
            Shake(size switch { EffectSize.Small => 0.08f, EffectSize.Medium => 0.15f, EffectSize.Large => 0.35f, _ => 0.6f });
            return;
        }

        // Layers start 0.6 above the impact point: a soft glow, a white flash, a burst or star
        // glow at Low priority, and for Large and up an expanding ring.
        var c = at + Vector3.Up * 0.6f;
        Sprite(Fam.Glow, pr, c, 0.28f, s * 2.6f, s * 4.2f,
            new Color(1.0f, 0.75f, 0.45f, 0.7f * FlashScale), new Color(1f, 0.45f, 0.15f, 0f),
            frame: GlowSoft);
        Sprite(Fam.Flash, pr, c, 0.20f, s * 1.5f, s * 2.3f,
            new Color(1, 1, 1, 0.95f * FlashScale), new Color(1, 0.7f, 0.3f, 0f));
        Sprite(Fam.Glow, Priority.Low, c, 0.22f, s * 1.1f, s * 2.6f,
            new Color(1f, 0.9f, 0.6f, 0.9f * FlashScale), new Color(1f, 0.55f, 0.2f, 0f),
            frame: _rng.Randf() < 0.5f ? GlowBurst : GlowStar, spinRate: _rng.RandfRange(-2f, 2f));
        if (size >= EffectSize.Large) {
            Sprite(Fam.Glow, pr, at + Vector3.Up * 0.2f, 0.40f, s * 0.6f, s * 3.2f,
                new Color(1f, 0.9f, 0.75f, 0.4f * FlashScale), new Color(1f, 0.7f, 0.4f, 0f),
                frame: GlowRing);
        }

        // Only the first fire burst uses the explosion's priority; the rest use Normal. Each burst
        // starts 0.025 s after the previous one and is slowed by drag. For example, Medium gives 7
        // bursts, the last starting at 0.15 s, each living 0.726 s times its random factor g.
        var burstCount = size switch {
            EffectSize.Small => 5, EffectSize.Medium => 7,
            EffectSize.Large => 10, _ => 15,
        };
        for (var i = 0; i < burstCount; i++) {
            var o = new Vector3(_rng.RandfRange(-1, 1), _rng.RandfRange(0f, 0.8f), _rng.RandfRange(-1, 1));
            var g = _rng.RandfRange(0.75f, 1.2f);
            Sprite(Fam.Fire, i == 0 ? pr : Priority.Normal, at + o * s * 0.3f,
                (0.6f + s * 0.07f) * g, s * 0.75f * g, s * 1.7f * g,
                new Color(1f, 0.95f, 0.85f, 1f), new Color(0.3f, 0.26f, 0.24f, 0f),
                vel: o * s * 1.8f, delay: i * 0.025f,
                spinRate: _rng.RandfRange(-1.5f, 1.5f), drag: 3.5f, glow: 1.55f);
        }
        var smokeNum = size switch { EffectSize.Small => 3, EffectSize.Medium => 4,
            EffectSize.Large => 6, _ => 10 };
        // Smoke starts 0.18 to 0.33 s in, after the fire, and drifts upward and toward +Z under
        // light drag.
        for (var i = 0; i < smokeNum; i++) {
            var o = new Vector3(_rng.RandfRange(-1, 1), _rng.RandfRange(0f, 0.5f), _rng.RandfRange(-1, 1)) * s * 0.5f;
            var g = _rng.RandfRange(0.8f, 1.2f);
            Sprite(Fam.Smoke, Priority.Low, at + o, _rng.RandfRange(1.4f, 2.2f) + s * 0.12f,
                s * 0.8f * g, s * 2.3f * g,
                new Color(0.75f, 0.7f, 0.66f, 0.85f), new Color(0.85f, 0.85f, 0.85f, 0f),
                vel: new Vector3(_rng.RandfRange(-0.5f, 0.5f), 0.8f, _rng.RandfRange(0.2f, 1.2f)) + o * 0.8f,
                delay: 0.18f + _rng.RandfRange(0f, 0.15f),
                spinRate: _rng.RandfRange(-0.6f, 0.6f), drag: 0.6f);
        }
        // Debris thrown under gravity, spinning as it falls.
        var debrisNum = size switch {
            EffectSize.Small => 3, EffectSize.Medium => 5,
            EffectSize.Large => 8, _ => 12,
        };
        for (var i = 0; i < debrisNum; i++) {
            var dir = new Vector3(_rng.RandfRange(-1, 1), _rng.RandfRange(0.4f, 1.4f), _rng.RandfRange(-1, 1));
            var v = dir * _rng.RandfRange(3f, 7f) * Mathf.Sqrt(s);
            // Debris falls under gravity 18, and _Process retires it early once it drops below sea
            // level.
            Spawn(Kind.Debris, Priority.Low, at,
                _rng.RandfRange(0.9f, 1.6f), s * 0.5f, s * 0.3f,
                Colors.White, Colors.White, vel: v, gravity: 18f);
        }
        // A surface hit adds a splash whose radius is the explosion's factor s.
        if (surface) Splash(at, s);

        Shake(size switch { EffectSize.Small => 0.08f, EffectSize.Medium => 0.15f, EffectSize.Large => 0.35f, _ => 0.6f });
    }

    public void Splash(Vector3 at, float r) {
        // Splashes always sit at height -5.9; only the X and Z of the impact are kept. A radius
        // under 0.6 yields one puff, otherwise four, each 0.03 s after the previous.
        var s = new Vector3(at.X, -5.9f, at.Z);
        Spawn(Kind.Ring, Priority.Normal, s, 1.1f, r * 0.4f, r * 2.4f,
            new Color(0.95f, 0.98f, 1f, 0.8f), new Color(0.9f, 0.95f, 1f, 0f));
        var count = r < 0.6f ? 1 : 4;
        for (var i = 0; i < count; i++) {
            var o = new Vector3(_rng.RandfRange(-1, 1), 0, _rng.RandfRange(-1, 1)) * 0.4f;
            Sprite(Fam.Puff, Priority.Low, s + o * r, _rng.RandfRange(0.6f, 0.95f),
                r * 0.35f, r * 1.2f, new Color(0.95f, 0.97f, 1f, 0.9f), new Color(1, 1, 1, 0f),
                vel: new Vector3(o.X * r, 3.2f, o.Z * r), delay: i * 0.03f,
                spinRate: _rng.RandfRange(-1f, 1f), drag: 2.2f);
        }
    }

    public void Sparks(Vector3 at, bool surface = false) {
        Sprite(Fam.Glow, Priority.Low, at, 0.09f, 0.5f, 1.1f,
            new Color(1f, 0.9f, 0.6f, 0.95f * FlashScale), new Color(1, 0.55f, 0.2f, 0f),
            frame: _rng.Randf() < 0.5f ? GlowBurst2 : GlowStar);
        // About 30% of surface sparks add a splash of radius 0.3, which gives a single puff.
        if (surface && _rng.Randf() < 0.3f) Splash(new Vector3(at.X + _rng.RandfRange(-0.4f, 0.4f), 0, at.Z), 0.3f);
    }

    public void Deflect(Vector3 at) {
        Sprite(Fam.Glow, Priority.Low, at, 0.09f, 0.6f, 1.1f,
            new Color(0.8f, 0.88f, 1f, 0.9f * FlashScale), new Color(0.5f, 0.6f, 1f, 0f), frame: GlowFlare);
    }

    public void Muzzle(Vector3 at) {
        Spawn(Kind.Flash, Priority.Low, at, 0.09f, 0.6f, 0.9f,
            new Color(1, 0.5f, 0.7f, 0.7f * FlashScale), new Color(1, 0.3f, 0.5f, 0f));
    }

    public void Smoke(Vector3 at, float scale = 1f) {
        Sprite(Fam.Smoke, Priority.Low, at, 1.6f, scale * 0.45f, scale * 1.3f,
            new Color(0.45f, 0.42f, 0.40f, 0.7f), new Color(0.55f, 0.55f, 0.55f, 0f),
            vel: new Vector3(0.3f, 0.8f, 1.5f), spinRate: _rng.RandfRange(-0.6f, 0.6f));
    }

    public void Fire(Vector3 at, float scale) {
        Sprite(Fam.Fire, Priority.Low, at, 0.38f, scale * 0.75f, scale * 0.3f,
            new Color(1, 0.9f, 0.75f, 0.95f), new Color(0.8f, 0.25f, 0.08f, 0f),
            vel: new Vector3(0, 0.5f, 1.5f), spinRate: _rng.RandfRange(-2f, 2f), glow: 1.4f);
    }

    public void BombWave(Vector3 at) {
        // Every layer is Critical, so the wave can take slots from Normal or Low effects but not
        // from another Critical one.
        Spawn(Kind.Ring, Priority.Critical, at, 0.8f, 1f, 40f,
            new Color(0.75f, 0.9f, 1f, 0.9f), new Color(0.5f, 0.8f, 1f, 0f));
        Spawn(Kind.Volume, Priority.Critical, at, 0.6f, 1f, 18f,
            new Color(0.85f, 0.95f, 1f, 0.45f * FlashScale), new Color(0.6f, 0.8f, 1f, 0f));
        Spawn(Kind.Flash, Priority.Critical, at, 0.3f, 8f, 30f,
            new Color(0.9f, 0.95f, 1f, 0.8f * FlashScale), new Color(0.5f, 0.7f, 1f, 0f));
        Sprite(Fam.Glow, Priority.Critical, at, 0.7f, 4f, 46f,
            new Color(0.8f, 0.92f, 1f, 0.8f * FlashScale), new Color(0.5f, 0.75f, 1f, 0f), frame: GlowShock, glow: 1f);
        Sprite(Fam.Glow, Priority.Critical, at, 1.1f, 6f, 30f,
            new Color(0.85f, 0.9f, 1f, 0.55f), new Color(0.7f, 0.8f, 1f, 0f), frame: GlowSmokeRing, spinRate: 0.4f, glow: 1f);
        Shake(0.5f);
    }

    public void Pop(Vector3 at, Color c) {
        // The ring fades from the given colour to the same colour with zero alpha.
        Spawn(Kind.Ring, Priority.Normal, at, 0.35f, 0.3f, 1.6f, c, c with { A = 0f });
    }

    public void Shake(float amount) {
        // Trauma accumulates but caps at 1, so stacked hits saturate instead of growing without
        // limit.
        _trauma = Mathf.Min(1f, _trauma + amount);
    }

    public Vector3 ShakeOffset(double time) {
        // Squaring trauma makes shake fall off quickly: trauma 0.5 gives 0.25 of full strength
        // before the ScreenShake setting scales it. The summed sines at unequal rates keep each
        // horizontal axis within 1.5 × 0.45 × intensity, and Y is always zero.
        var intensity = _trauma * _trauma * _settings.ScreenShake;
        var t = (float)time * 37f;
        var ox = Mathf.Sin(t * 1.3f) + Mathf.Sin(t * 2.9f) * 0.5f;
        var oz = Mathf.Cos(t * 1.7f) + Mathf.Sin(t * 3.3f) * 0.5f;
        return new Vector3(ox, 0, oz) * (0.45f * intensity);
    }

    public void Clear() {
        // Hides every slot and zeroes trauma; ActiveCount keeps its old value until the next
        // _Process.
        foreach (var fx in _pool) { fx.Active = false; fx.Node.Visible = false; }
        _trauma = 0f;
    }

    // ---- animation ---------------------------------------------------------

    private void Apply(Fx f, float t) {
        // t is Age/Life, from 0 to 1. k eases out: t = 0.5 gives k = 0.75, so size has covered
        // three quarters of its change at mid-life.
        var k = 1f - (1f - t) * (1f - t); // growth that eases off slightly

        var c = f.Color0.Lerp(f.Color1, t);
        var size = Mathf.Lerp(f.Scale0, f.Scale1, k);
        f.Node.Scale = Vector3.One * Mathf.Max(0.001f, size);

        // Debris and flipbooks get only scale here; their look comes from their fixed material or
        // their frames.
        if (f.Kind is Kind.Debris or Kind.Flipbook) {
            return;
        }
        if (f.Kind == Kind.Sprite) {
            // Sprite alpha starts at 15% and ramps to full by t ≈ 0.06. It then follows the colour
            // lerp by t squared, so it stays bright longer before fading, while RGB lerps
            // linearly.
            var fade = Mathf.Min(1f, t * 14f + 0.15f);
            var tint = new Color(
                f.Color0.R + (f.Color1.R - f.Color0.R) * t,
                f.Color0.G + (f.Color1.G - f.Color0.G) * t,
                f.Color0.B + (f.Color1.B - f.Color0.B) * t,
                Mathf.Lerp(f.Color0.A, f.Color1.A, t * t) * fade);
            f.Node.SetInstanceShaderParameter("tint", tint);
            // Angle goes to the shader as spin instead of rotating the node.
            f.Node.SetInstanceShaderParameter("spin", f.Angle);
            return;
        }
        f.Node.SetInstanceShaderParameter("tint", c);
        if (f.Kind == Kind.Volume) {
            // Volumes glow harder while the interpolated red channel is above 0.8.
            f.Node.SetInstanceShaderParameter("glow", c.R > 0.8f ? 1.6f : 1f);
        }
    }

    public override void _Process(double delta) {
        // Each frame, trauma decays, then every active slot ages. Slots at or past their life are
        // hidden before any update. Delayed sprites count as live but neither move nor update.
        var dt = (float)delta;
        _trauma = Mathf.Max(0f, _trauma - dt * 1.6f);

        var live = 0;
        foreach (var fx in _pool) {
            if (!fx.Active) continue;
            fx.Age += dt;
            if (fx.Age >= fx.Life) {
                fx.Active = false;
                fx.Node.Visible = false;
                continue;
            }
            live++;
            if (fx.Age < 0f) continue; // waiting for its delay to run out

            if (fx.Kind == Kind.Sprite) {
                fx.Node.Visible = true;
                // Drag scales velocity by 1 - drag·dt each frame, floored at zero; for example,
                // drag 3.5 at 60 fps keeps about 94% per frame.
                fx.Velocity *= Mathf.Max(0f, 1f - fx.Drag * dt);
                fx.Angle += fx.SpinRate * dt;
            }
            fx.Velocity += Vector3.Down * fx.Gravity * dt;
            fx.Node.Position += fx.Velocity * dt;
            if (fx.Kind == Kind.Flipbook && fx.Frames != null) {
                // The frame index is the fraction of life times the frame count, clamped to the
                // last frame. For example, 16 frames at age 0.35 of a 0.7 life shows frame 8.
                var k = System.Math.Min(fx.Frames.Length - 1, (int)(fx.Age / fx.Life * fx.Frames.Length));
                fx.Node.MaterialOverride = fx.Frames[k];
            } else if (fx.Kind == Kind.Debris) {
                fx.Node.Rotation += fx.Spin * dt;
                // Debris below CombatSpace.SeaLevel is retired without a final Apply.
                if (fx.Node.Position.Y < CombatSpace.SeaLevel) { fx.Active = false; fx.Node.Visible = false; continue; }
            }
            Apply(fx, fx.Age / fx.Life);
        }
        ActiveCount = live;
    }

    // ---- FX pool -----------------------------------------------------------

    private enum Kind { Volume, Flash, Ring, Debris, Flipbook, Sprite }
    private enum Fam { Fire, Flash, Smoke, Puff, Glow }

    /// <summary>
    /// Take compares these with &lt;, so the declared order Low &lt; Normal &lt; Critical decides
    /// which effects can be displaced.
    /// </summary>
    public enum Priority { Low, Normal, Critical }

    /// <summary>
    /// One pooled slot. Node and Kind are fixed at creation; the fields its kind reads are
    /// rewritten by Spawn, Sprite or Flipbook each time the slot is claimed.
    /// </summary>
    private sealed class Fx {
        public MeshInstance3D Node = null!;
        public Kind Kind;
        public bool Active;
        public Priority Priority;
        /// <summary>
        /// Age runs from zero, or from minus the delay, up to Life; Age/Life is the t passed to
        /// Apply.
        /// </summary>
        public float Age;
        public float Life;
        /// <summary>
        /// _Process moves every kind by Velocity and Gravity; only sprites also apply Drag.
        /// </summary>
        public Vector3 Velocity;
        public float Gravity;
        public float Scale0, Scale1;
        public Color Color0, Color1;
        /// <summary>
        /// Per-axis tumble rate applied only to debris rotation; sheet sprites use SpinRate and
        /// Angle instead.
        /// </summary>
        public Vector3 Spin;
        public Material[]? Frames;

        public float Delay;
        public float SpinRate;
        public float Drag;
        public float Glow;
        public float Angle;
    }
}
