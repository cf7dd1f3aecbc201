using System;
using System.Collections.Generic;
using Godot;
using Stormbreak.Core.Persistence;

namespace Stormbreak.Game.Presentation;

/// <summary>Deep-space backdrop: four textured planes stacked at different depths below the playfield.
/// The shader scrolls each one at its own parallax rate, and the storm tints the tinted layers red.
/// This scenery has no ambient sound.</summary>
public partial class SpaceEnvironment : Scenery
{
    private Godot.Environment? _env;

    private const float Width = 27f;
    private const float Depth = 38f;

    /// <summary>Ordered by depth, with the far layer first.</summary>
    private readonly List<Layer> _layers = [];

    private SettingsDocument _settings = new();

    /// <summary>Height of one background tile laid across the full <see cref="Width"/>. It comes from the
    /// far layer's texture aspect, or is <see cref="Depth"/> when that texture is missing. The shader's
    /// offset and coverage are in tile units.</summary>
    private float _tileHeight;

    public override bool HasAmbience => false;

    public void Setup(SettingsDocument settings)
    {
        _settings = settings;
        _env = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.01f, 0.01f, 0.03f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.6f, 0.65f, 0.8f),
            AmbientLightEnergy = 0.8f,
            TonemapMode = Godot.Environment.ToneMapper.Aces,
            GlowEnabled = settings.Bloom,
            GlowIntensity = 0.45f,
            GlowBloom = 0.03f,
            GlowHdrThreshold = 1.2f,
        };
        AddChild(new WorldEnvironment { Environment = _env });
        AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-60f, 25f, 0f), LightEnergy = 1.1f });

        var shader = GD.Load<Shader>("res://Art/Shaders/parallax.gdshader");
        var probe = SpriteKit.Texture("bg_bg");
        // Width is multiplied first, so the int pixel sizes divide as floats. A 1024x1440 texture
        // gives 27*1440/1024 ≈ 37.97.
        _tileHeight = probe != null ? Width * probe.GetHeight() / probe.GetWidth() : Depth;
        (string Name, float Parallax, float Stretch, int Priority, bool Tinted)[] defs =
        [
            ("bg_bg", -16f, 0.06f, -40, true),
            ("bg_stars", -14f, 0.16f, -39, false),
            ("bg_planets", -12f, 0.28f, -38, true),
            ("bg_meteors", -10f, 0.55f, -37, false),
        ];
        foreach (var (name, parallax, stretch, priority, tinted) in defs)
        {
            var texture = SpriteKit.Texture(name);
            // A missing texture drops that layer, so _layers can be shorter but keeps far-first
            // order.
            if (texture == null) continue;
            // Rising priorities from -40 to -37 draw the far layer first.
            var material = new ShaderMaterial { Shader = shader, RenderPriority = priority };
            material.SetShaderParameter("tex", texture);
            // This is the number of tiles along the plane, so it is 1 when the tile height equals
            // Depth.
            material.SetShaderParameter("coverage", Depth / _tileHeight);
            var node = new MeshInstance3D
            {
                Name = name,
                Mesh = new PlaneMesh { Size = new Vector2(Width, Depth) },
                MaterialOverride = material,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Position = new Vector3(0f, parallax, CombatSpace.ZShift(parallax)),
            };
            AddChild(node);
            _layers.Add(new Layer(node, material, stretch, tinted));
        }
    }

    /// <summary>
    /// This needs Setup to run first, or _env is null.
    /// </summary>
    public override void ApplyQuality() => _env!.GlowEnabled = _settings.Bloom;

    /// <inheritdoc />
    public override void Update(float scroll, float storm, double delta)
    {
        // The weight is not clamped: storm 0 gives white and 1 gives (1, 0.55, 0.55).
        var tint = new Color(1f, 1f, 1f).Lerp(new Color(1f, 0.55f, 0.55f), storm);
        foreach (var layer in _layers)
        {
            // Layer.Parallax holds the def's stretch, not its height. With scroll 100, stretch
            // 0.16 and tile height 38, the offset is 100*0.16*1.5/38 ≈ 0.63 tiles.
            layer.Mat.SetShaderParameter("offset",
                scroll * layer.Parallax * 1.5f / _tileHeight);
            // Untinted layers keep the shader's own tint.
            if (layer.Tinted) layer.Mat.SetShaderParameter("tint", tint);
        }
    }

    private sealed record Layer(MeshInstance3D Node, ShaderMaterial Mat, float Parallax, bool Tinted);
}
