/*
 * Builds and runs the scene's weather and ground: sky, sun, fog, the ocean shader, recycled
 * islands and clouds, a storm-front plane, precipitation and an optional carrier model. Setup
 * creates every node once and has to run before ApplyQuality or Update, which use _ocean, _sun,
 * _rain and _env without null checks. Each Update takes the scroll distance and a storm value. It
 * moves islands and clouds that have fallen behind to positions ahead and writes island positions
 * into the ocean shader. It then blends every light, fog and sky setting from the biome's calm
 * values toward its storm values, adding the current lightning flash on top. BeginOutro switches
 * island placement into landing mode and returns a second carrier node.
 */
using System;
using System.Collections.Generic;
using Godot;
using Stormbreak.Core.Persistence;

namespace Stormbreak.Game.Presentation;

/// <summary>
/// The game's weather and ground — the ocean underfoot, the islands passing
/// a static camera, the clouds, the storm, the rain, the lightning. One
/// storm scalar drives the lighting, the ocean and the effects. Also keeps
/// the clouds in sync with the combat-space scroll.
/// </summary>
public partial class EnvironmentController : Scenery
{
    SettingsDocument _settings = new();
    readonly RandomNumberGenerator _rng = new();

    // ── Ground (static camera: scroll feeds positions).
    sealed class Island { public Node3D Node; public float U, V, Radius; }
    /// <summary>
    /// Islands live in scroll space: V is distance along the path and U is sideways offset. Update
    /// turns V into a scene Z as scroll minus V, so an island with V 50 at scroll 40 sits at Z −10,
    /// in front of the camera.
    /// </summary>
    readonly List<Island> _islands = new();
    sealed class Cloud { public MeshInstance3D Node; public float U, V; }
    readonly List<Cloud> _clouds = new();
    /// <summary>
    /// Ocean shader uniform with room for eight islands. Only the first six slots are ever written,
    /// so slots 6 and 7 stay zero vectors.
    /// </summary>
    readonly Vector4[] _islandUniform = new Vector4[8];
    /// <summary>
    /// Carrier offset along the path. Update places the carrier at Z = scroll × 0.65 + 3.5.
    /// </summary>
    float _carrierV = -3.5f;

    DirectionalLight3D _sun;
    Godot.Environment _env;
    ProceduralSkyMaterial _sky;
    ShaderMaterial _ocean;
    ShaderMaterial _cloudMat;
    MeshInstance3D _stormFront;
    GpuParticles3D _rain;
    GpuParticles3D _ambientPrecip;
    Node3D _carrier;
    bool _landing;

    float _storm;
    /// <summary>
    /// Seconds until the next lightning strike. It counts down only while the storm is above 0.75.
    /// </summary>
    float _lightningTimer = 8f;
    float _flash;
    float _flashTarget;
    bool _flashRising;
    float _scroll;
    const float CloudParallax = 1.3f;
    /// <summary>
    /// Current lightning brightness. UpdateLightning moves it toward the target and back to zero.
    /// </summary>
    public float Flash => _flash;
    string _experiments = "";

    Biome _biome = Biome.Tropical;

    public void Setup(SettingsDocument settings, ulong seed, bool withCarrier,
        Biome biome = null)
    {
        _settings = settings;
        // A null biome falls back to Tropical. The glow intensity below reads the biome argument
        // rather than _biome, so with no biome passed it is 0.35.
        _biome = biome ?? Biome.Tropical;
        // The random stream comes from the run seed, so the same seed gives the same island and
        // cloud layout at setup.
        _rng.Seed = seed ^ 0xC0FFEEul;

        _sky = new ProceduralSkyMaterial();
        _env = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Sky,
            Sky = new Sky { SkyMaterial = _sky },
            AmbientLightSource = Godot.Environment.AmbientSource.Sky,
            ReflectedLightSource = Godot.Environment.ReflectionSource.Disabled,
            TonemapMode = Godot.Environment.ToneMapper.Aces,
            TonemapExposure = 1.0f,
            GlowEnabled = true,
            GlowIntensity = biome?.Glow ?? 0.35f,
            GlowBloom = 0.02f,
            GlowHdrThreshold = 1.4f,
            FogEnabled = true,
            FogDensity = 0.001f,
            FogSkyAffect = 0.0f,
        };
        AddChild(new WorldEnvironment { Environment = _env });

        _sun = new DirectionalLight3D
        {
            RotationDegrees = new Vector3(-52f, 32f, 0f),
            ShadowEnabled = true,
            DirectionalShadowMode = DirectionalLight3D.ShadowMode.Orthogonal,
            DirectionalShadowMaxDistance = 110f,
            ShadowBias = 0.03f,
            ShadowBlur = 1.5f,
        };
        AddChild(_sun);

        var oceanMesh = new PlaneMesh
            { Size = new Vector2(60f, 82f), SubdivideWidth = 100, SubdivideDepth = 140 };
        _ocean = new ShaderMaterial { Shader = GD.Load<Shader>("res://Art/Shaders/ocean.gdshader") };
        _ocean.SetShaderParameter("deep_color", _biome.Deep);
        _ocean.SetShaderParameter("mid_color", _biome.Mid);
        _ocean.SetShaderParameter("shallow_color", _biome.Shallow);
        _ocean.SetShaderParameter("storm_deep", _biome.StormDeep);
        _ocean.SetShaderParameter("storm_shallow", _biome.StormShallow);
        var ocean = new MeshInstance3D
        {
            Name = "Ocean", Mesh = oceanMesh, MaterialOverride = _ocean,
            Position = new Vector3(0f, CombatSpace.SeaLevel, -1.6f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(ocean);

        // Static camera: a few islands across depth, motionless in the path —
        // what changes their perspective is the scroll closing on them.
        float v = 6f;
        // Six islands start at V = 6, and each later one is 8 to 13 units beyond the previous one.
        // That gives a first batch ending somewhere between V 46 and 71.
        for (int i = 0; i < 6; i++)
        {
            var isl = new Island();
            PlaceIsland(isl, v);
            v += _rng.RandfRange(8f, 13f);
            _islands.Add(isl);
        }

        // Clouds: one slab material, many planes — all at one ground height,
        // so every one of them stays ahead of the camera.
        _cloudMat = new ShaderMaterial
            { Shader = GD.Load<Shader>("res://Art/Shaders/cloud.gdshader") };
        var cloudMesh = new PlaneMesh { Size = new Vector2(13f, 9f) };   // readable puffs
        // Nine clouds start evenly spaced at V = −14, −8, …, 34. Their sideways U is random in
        // ±13.
        for (int i = 0; i < 9; i++)
        {
            var c = new Cloud();
            c.Node = new MeshInstance3D { Mesh = cloudMesh, MaterialOverride = _cloudMat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            c.Node.SetInstanceShaderParameter("seed", _rng.Randf() * 10f);
            AddChild(c.Node);
            c.U = _rng.RandfRange(-13f, 13f);
            c.V = i * 6f - 14f;
            _clouds.Add(c);
        }
        _stormFront = new MeshInstance3D
        {
            Mesh = new PlaneMesh { Size = new Vector2(64f, 26f) },
            MaterialOverride = new ShaderMaterial { Shader = _cloudMat.Shader },
            Position = new Vector3(0f, -2.7f, -32f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        // The storm front gets its own ShaderMaterial instance. Its density and colours therefore
        // stay fixed while Update keeps changing the shared cloud material.
        var front = (ShaderMaterial)_stormFront.MaterialOverride;
        front.SetShaderParameter("density", 1.0f);
        front.SetShaderParameter("lit_color", new Color(0.30f, 0.33f, 0.38f));
        front.SetShaderParameter("shade_color", new Color(0.12f, 0.13f, 0.16f));
        AddChild(_stormFront);

        // Heavy precipitation starts with an AmountRatio of 0. Update raises it only once the
        // storm passes 0.45.
        _rain = BuildPrecip(_biome.Precip, heavy: true);
        AddChild(_rain);
        // Biome calm-skies precipitation, always on but light.
        if (_biome.CalmPrecip > 0f)
        {
            _ambientPrecip = BuildPrecip(_biome.Precip, heavy: false);
            AddChild(_ambientPrecip);
        }

        if (withCarrier)
        {
            _carrier = MeshKit.Carrier();
            AddChild(_carrier);
        }

        // Called after the precipitation nodes exist because it sets their particle counts,
        // replacing the 1400 given in BuildPrecip. It runs before the experiment flags so that
        // noshadow and the other switches have the final say at setup.
        ApplyQuality();
        // Experiment switches are plain substring checks on the command-line value, and a missing
        // value becomes an empty string.
        _experiments = Flow.Cmd.Get("--exp") ?? "";
        if (_experiments.Contains("noclouds"))
        {
            foreach (var c in _clouds) c.Node.Visible = false;
            _stormFront.Visible = false;
        }
        if (_experiments.Contains("nofog")) _env.FogEnabled = false;
        if (_experiments.Contains("noglow")) _env.GlowEnabled = false;
        if (_experiments.Contains("noshadow")) _sun.ShadowEnabled = false;
        if (_experiments.Contains("noocean")) GetNode<Node3D>("Ocean").Visible = false;
        if (_experiments.Contains("oceandbg1")) _ocean.SetShaderParameter("debug_view", 1);
        if (_experiments.Contains("oceandbg2")) _ocean.SetShaderParameter("debug_view", 2);
        // Zero scroll, zero storm and zero delta apply the calm biome mood right away. This also
        // overwrites the sun rotation set above with the biome's pitch and yaw, and it does not
        // advance the lightning timer.
        Update(0f, 0f, 0.0);    // initial mood
    }

    public override void ApplyQuality()
    {
        var q = _settings.Quality;
        // Ocean detail drops from 1.0 to 0.7 to 0.35 as the tier goes from High to Medium to Low.
        _ocean.SetShaderParameter("detail", q == QualityTier.High ? 1.0f
            : q == QualityTier.Medium ? 0.7f : 0.35f);
        _sun.ShadowEnabled = true;
        _sun.DirectionalShadowMaxDistance = q == QualityTier.Low ? 80f : 110f;
        RenderingServer.DirectionalShadowAtlasSetSize(
            q == QualityTier.High ? 4096 : q == QualityTier.Medium ? 2048 : 1024, true);
        _env.GlowEnabled = _settings.Bloom;
        _env.SsaoEnabled = false;
        // Particle counts per tier. The heavy layer's visible share is still scaled by AmountRatio
        // in Update.
        _rain.Amount = q == QualityTier.High ? 900 : q == QualityTier.Medium ? 600 : 250;
        if (_ambientPrecip != null)
            _ambientPrecip.Amount = q == QualityTier.High ? 260
                : q == QualityTier.Medium ? 160 : 80;
        // At Low quality only clouds with an even index stay visible, which is 5 of the 9.
        for (int i = 0; i < _clouds.Count; i++)
            _clouds[i].Node.Visible = q != QualityTier.Low || i % 2 == 0;
    }

    GpuParticles3D BuildPrecip(Precip kind, bool heavy)
    {
        // Emission comes from a 32 × 2 × 48 box with gravity off, so each kind's motion comes only
        // from its direction, spread and initial speed.
        var m = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(16f, 1f, 24f),
            Gravity = Vector3.Zero,
        };
        Color col;
        Vector2 size;
        double life;
        switch (kind)
        {
            case Precip.Snow:   // slow flakes drifting side to side
                m.Direction = new Vector3(0.3f, -1f, 0.2f);
                m.Spread = 12f;
                m.InitialVelocityMin = heavy ? 14f : 4f;
                m.InitialVelocityMax = heavy ? 20f : 7f;
                m.TurbulenceEnabled = true;
                m.TurbulenceNoiseStrength = 2.0f;
                m.TurbulenceInfluenceMin = 0.05f;
                m.TurbulenceInfluenceMax = 0.15f;
                col = new Color(1f, 1f, 1f, heavy ? 0.75f : 0.85f);
                size = new Vector2(0.09f, 0.09f);
                life = heavy ? 1.1 : 3.0;
                break;
            case Precip.Sand:   // fast hard horizontal streaks
                m.Direction = new Vector3(1f, -0.25f, 0.15f);
                m.Spread = 6f;
                m.InitialVelocityMin = 24f;
                m.InitialVelocityMax = 34f;
                col = new Color(0.9f, 0.72f, 0.45f, 0.35f);
                size = new Vector2(0.6f, 0.035f);
                life = 0.9;
                break;
            case Precip.Ash:    // downdraft: soft specks settling and drifting
                m.Direction = new Vector3(0.15f, -1f, 0.1f);
                m.Spread = 18f;
                m.InitialVelocityMin = heavy ? 6f : 2.5f;
                m.InitialVelocityMax = heavy ? 10f : 4.5f;
                m.TurbulenceEnabled = true;
                m.TurbulenceNoiseStrength = 3.0f;
                m.TurbulenceInfluenceMin = 0.08f;
                m.TurbulenceInfluenceMax = 0.2f;
                col = heavy ? new Color(1f, 0.45f, 0.12f, 0.9f)         // ember falling
                    : new Color(0.3f, 0.28f, 0.27f, 0.85f);             // soot
                size = heavy ? new Vector2(0.07f, 0.07f) : new Vector2(0.1f, 0.1f);
                life = heavy ? 2.5 : 4.5;
                break;
            default:            // rain streaks
                m.Direction = new Vector3(0.12f, -1f, 0.35f);
                m.Spread = 2f;
                m.InitialVelocityMin = 38f;
                m.InitialVelocityMax = 46f;
                col = new Color(0.75f, 0.82f, 0.95f, 0.13f);
                size = new Vector2(0.02f, 0.6f);
                life = 0.55;
                break;
        }

        var mat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            AlbedoColor = col,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
        };
        // Only heavy ash gets emission, at three times the ember colour, so it shows up brightly
        // against a storm-darkened sky.
        if (kind == Precip.Ash && heavy)
        {   // embers glow against the dark sky
            mat.EmissionEnabled = true;
            mat.Emission = col;
            mat.EmissionEnergyMultiplier = 3f;
        }
        var draw = new QuadMesh { Size = size, Material = mat };
        return new GpuParticles3D
        {
            Name = heavy ? "Precip" : "AmbientPrecip",
            Amount = 1400,
            Lifetime = life,
            ProcessMaterial = m,
            DrawPass1 = draw,
            Position = kind == Precip.Sand ? new Vector3(-14f, 6f, -1.5f) : new Vector3(0f, 12f, -1.5f),
            VisibilityAabb = new Aabb(new Vector3(-30f, -25f, -35f), new Vector3(60f, 40f, 70f)),
            AmountRatio = heavy ? 0f : 1f,
            Emitting = true,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
    }

    public override Node3D BeginOutro()
    {
        _landing = true;                    // islands return near over water
        _carrier?.QueueFree();
        _carrier = null;
        foreach (var isl in _islands)       // none vanish above the water —
        {                                   // close ones come up from underneath
            // Moves only islands that are still well ahead (near edge more than 18 past the
            // scroll) and inside the landing lane. For a radius of 4 the lane half-width is 11.5,
            // so an island at U −3 is moved out to between −11.5 and −15. Closer islands keep
            // their place.
            if (isl.V - isl.Radius > _scroll + 18f
                && Math.Abs(isl.U) < 9.5f + isl.Radius * 0.5f)
                isl.U = (isl.U < 0 ? -1 : 1) * _rng.RandfRange(9.5f + isl.Radius * 0.5f, 15f);
        }
        var c = MeshKit.Carrier();
        c.Name = "LandingCarrier";
        AddChild(c);
        return c;
    }

    void PlaceIsland(Island isl, float v)
    {
        // Reuses the Island record and frees any old node, so the list always holds the same six
        // entries.
        isl.Node?.QueueFree();
        isl.Radius = _rng.RandfRange(_biome.IslandMin, _biome.IslandMax);
        float side = _rng.Randf() < 0.5f ? -1 : 1;
        // In landing mode the island goes outside the lane half-width of 9.5 + radius/2. Otherwise
        // there is a 20% chance of a central spot between −5 and 5, and the rest go 7 to 14.5
        // units to one side.
        isl.U = _landing
            ? side * _rng.RandfRange(9.5f + isl.Radius * 0.5f, 15f)   // keep the landing lane clear
            : _rng.Randf() < 0.2f ? _rng.RandfRange(-5f, 5f) : side * _rng.RandfRange(7f, 14.5f);
        isl.V = v;
        isl.Node = MeshKit.Island(isl.Radius, _rng.Randi(), _biome.IslandSet);
        AddChild(isl.Node);
    }

    public override void Update(float scroll, float storm, double delta)
    {
        _scroll = scroll;
        _storm = storm;
        float dt = (float)delta;

        for (int i = 0; i < _islands.Count; i++)
        {
            var isl = _islands[i];
            // For example, at scroll 40 an island of radius 3 is recycled once its V drops below
            // 15. Its new V is at least scroll + 26 = 66 and at least 8 to 13 past the farthest
            // island, so the islands never bunch up.
            if (isl.V < scroll - 22f - isl.Radius)          // passed behind — load ahead
            {
                float maxV = 0f;
                foreach (var o in _islands) maxV = Math.Max(maxV, o.V);
                float ahead = Math.Max(scroll + 26f, maxV + _rng.RandfRange(8f, 13f));
                PlaceIsland(isl, ahead);
            }
            isl.Node.Position = new Vector3(isl.U, -5.85f, scroll - isl.V);
            // The slot index follows the list index, so slot i always describes the same Island
            // record even after it is recycled.
            _islandUniform[i] = new Vector4(isl.U, isl.V, isl.Radius, 1f);
        }

        if (_carrier != null)
        {
            _carrier.Position = new Vector3(0f, -5.6f, scroll * 0.65f - _carrierV);
            // Z passes 30 once the scroll exceeds roughly 40.8 (26.5 / 0.65). The carrier is then
            // freed and the reference cleared so later frames skip it.
            if (_carrier.Position.Z > 30f) { _carrier.QueueFree(); _carrier = null; }
        }

        _ocean.SetShaderParameter("scroll", scroll);
        _ocean.SetShaderParameter("storm", storm);
        _ocean.SetShaderParameter("sky_tint", _biome.SkyTint.Lerp(_biome.StormSkyTint, storm));
        _ocean.SetShaderParameter("islands", _islandUniform);
        MeshKit.SetIslandStorm(storm);

        // Clouds move 1.3 times faster than the scroll. At scroll 10 the base is 13, a cloud is
        // recycled once its V drops below −9, and it reappears 22 to 30 units ahead with a new U.
        float cloudBase = scroll * CloudParallax;
        foreach (var c in _clouds)
        {
            if (c.V < cloudBase - 22f)
            {
                c.V = cloudBase + _rng.RandfRange(22f, 30f);
                c.U = _rng.RandfRange(-13f, 13f);
            }
            c.Node.Position = new Vector3(c.U, CombatSpace.CloudLevel, cloudBase - c.V + CombatSpace.ZShift(CombatSpace.CloudLevel));
        }
        _cloudMat.SetShaderParameter("density", Mathf.Lerp(_biome.CloudDensity, _biome.StormCloudDensity, storm));
        _cloudMat.SetShaderParameter("lit_color", _biome.CloudLit.Lerp(_biome.StormCloudLit, storm));
        _cloudMat.SetShaderParameter("shade_color", _biome.CloudShade.Lerp(_biome.StormCloudShade, storm));
        // The front only appears above a storm value of 0.05. This check repeats the noclouds
        // switch because the line would otherwise turn it visible again every frame.
        _stormFront.Visible = storm > 0.05f && !_experiments.Contains("noclouds");
        // The front moves from Z −40 at calm to −25 at full storm, so at a storm value of 0.5 it
        // sits at −32.5.
        _stormFront.Position = new Vector3(0f, -2.7f, Mathf.Lerp(-40f, -25f, storm));

        // Lightning runs before the mood is applied so that this frame's flash value is the one
        // added to the sun and ambient light.
        UpdateLightning(dt);

        // The mood, resolved — everything follows one scalar.
        float flash = _flash;
        _sun.LightEnergy = Mathf.Lerp(_biome.SunEnergy, _biome.StormSunEnergy, storm) + flash * 1.2f;
        _sun.LightColor = _biome.Sun.Lerp(_biome.StormSun, storm).Lerp(_biome.FlashColor, flash * 0.6f);
        _sun.RotationDegrees = new Vector3(
            Mathf.Lerp(_biome.SunPitch, _biome.SunPitch - 12f, storm), _biome.SunYaw, 0f);
        _env.AmbientLightEnergy = Mathf.Lerp(_biome.Ambient, _biome.StormAmbient, storm) + flash * 0.6f;
        _env.FogDensity = Mathf.Lerp(_biome.FogDensity, _biome.StormFogDensity, storm);
        _env.FogLightColor = _biome.Fog.Lerp(_biome.StormFog, storm);
        _sky.SkyTopColor = _biome.SkyTop.Lerp(_biome.StormSkyTop, storm);
        _sky.SkyHorizonColor = _biome.SkyHorizon.Lerp(_biome.StormSkyHorizon, storm);
        // The ground halves of the sky copy the horizon colour, so there is no visible seam below
        // the horizon line.
        _sky.GroundBottomColor = _sky.SkyHorizonColor;
        _sky.GroundHorizonColor = _sky.SkyHorizonColor;
        // Rain stays off up to a storm value of 0.45 and ramps linearly to full at 1.0. For
        // example, 0.725 gives a ratio of 0.5.
        _rain.AmountRatio = Mathf.Clamp((storm - 0.45f) / 0.55f, 0f, 1f);
        _env.TonemapExposure = 1.0f;
    }

    void UpdateLightning(float dt)
    {
        bool reduced = _settings.ReducedFlashes;
        if (_storm > 0.75f && _biome.Lightning)
        {
            _lightningTimer -= dt;
            if (_lightningTimer <= 0f)
            {
                // The next strike comes 7 to 14 seconds later. With reduced flashes the peak is
                // 0.25 instead of 0.85.
                _lightningTimer = _rng.RandfRange(7f, 14f);
                _flashTarget = reduced ? 0.25f : 0.85f;     // reduced → dim flash
                _flashRising = true;
                float delay = _rng.RandfRange(0.5f, 1.4f);
                // The thunder callback fires after a 0.5 to 1.4 second scene-tree timer, so the
                // sound lags the flash. A handler is invoked only if one is subscribed when the
                // timer fires.
                GetTree().CreateTimer(delay).Timeout += () =>
                    OnThunder?.Invoke(reduced ? -6f : -2f);
            }
        }
        // Fast attack, slow decay — a lightning look, not a light switch.
        float attack = reduced ? 0.6f : 0.08f;
        float decay = reduced ? 1.2f : 0.55f;
        if (_flashRising)
        {
            // MoveToward with a step of dt/attack covers one full unit in attack seconds. The
            // normal 0.85 peak is therefore reached in about 0.07 s, and the reduced 0.25 peak in
            // about 0.15 s.
            _flash = Mathf.MoveToward(_flash, _flashTarget, dt / attack);
            // The small tolerance guards against float error so the rise always ends and the decay
            // begins.
            if (_flash >= _flashTarget - 0.001f) _flashRising = false;
        }
        else
        {
            // The decay covers one unit in decay seconds. A 0.85 flash fades in about 0.47 s, and
            // a reduced 0.25 flash in about 0.3 s.
            _flash = Mathf.MoveToward(_flash, 0f, dt / decay);
        }
    }
}
