using System;
using System.Collections.Generic;
using Godot;
using Stormbreak.Core.Content;
using Stormbreak.Core.Math;

namespace Stormbreak.Game.Presentation;

/// <summary>Painted art on <b>upright</b> quads. This class loads and caches the sprite textures and their
/// shader materials. It also builds the player ship, enemies, mini-bosses, pickups and the multi-part
/// boss from them.</summary>
public static class SpriteKit
{
    public const string Dir = "res://Art/ThirdParty/craftpix/";

    private static Shader? _sprite;
    private static Shader _add = null!;

    /// <summary>The Dreadskull boss's sprite parts.</summary>
    private const string DreadDir = "res://Art/Sprites/Dreadskull/";

    public static Shader SpriteShader => _sprite ??=
        GD.Load<Shader>("res://Art/Shaders/sprite.gdshader");

    public static Shader AddShader => _add ??= GD.Load<Shader>("res://Art/Shaders/sprite_add.gdshader");

    /// <summary>False when the sprite textures aren't available.</summary>
    public static bool Available => Texture("player_1") != null && Texture("boss") != null;

    private static readonly Dictionary<string, Texture2D?> Textures = [];
    private static readonly Dictionary<string, ShaderMaterial> Materials = [];

    /// <summary>Stretches depth so that quads keep their proportions under the camera pitch.</summary>
    private static readonly float DepthStretch = 1f / Mathf.Sin(CombatSpace.Pitch);

    /// <summary>Looks up a texture by name or by full path and caches it. Returns null when the file hasn't
    /// been imported or is absent.</summary>
    public static Texture2D? Texture(string name)
    {
        // Misses are cached as null too, so absent files are not probed again until ClearCache.
        if (Textures.TryGetValue(name, out var cached)) return cached;
        // A bare name resolves under Dir with ".png" appended. The cache key is the name as given,
        // so a bare name and its full path are cached separately.
        var path = name.StartsWith("res://") ? name : Dir + name + ".png";
        var texture = ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
        Textures[name] = texture;
        return texture;
    }

    public static ShaderMaterial Material(string name, bool additive = false, int priority = 0)
    {
        // One material per name, blend and priority, shared by every quad with that key. A shader
        // parameter set on it shows on all of them.
        var key = $"{name}|{additive}|{priority}";
        if (Materials.TryGetValue(key, out var cached)) return cached;

        var material = new ShaderMaterial
        {
            Shader = additive ? AddShader : SpriteShader,
            RenderPriority = priority,
        };
        material.SetShaderParameter("tex", Texture(name));
        return Materials[key] = material;
    }

    /// <summary>A textured quad. The width is given, and the height comes from the PNG's own proportions,
    /// stretched by <see cref="DepthStretch"/>.</summary>
    public static MeshInstance3D Quad(string name, float width, bool additive = false,
                                      int priority = 0, string? nodeName = null)
    {
        var texture = Texture(name);
        // A missing texture falls back to a square aspect, so the quad is still built.
        var aspect = texture != null ? (float)texture.GetHeight() / texture.GetWidth() : 1f;
        return new MeshInstance3D
        {
            Name = nodeName ?? "Sprite",
            Mesh = new PlaneMesh { Size = new Vector2(width, width * aspect * DepthStretch) },
            MaterialOverride = Material(name, additive, priority),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
    }

    /// <summary>Drops the cached textures, materials and shaders so the next use loads them again.</summary>
    public static void ClearCache()
    {
        Textures.Clear();
        Materials.Clear();
        // The shader properties reload on their next access.
        _add = null!;
        _sprite = null!;
    }

    /// <summary>True for quads that use one of the sprite shaders.</summary>
    public static bool IsSprite(MeshInstance3D m) =>
        m.MaterialOverride is ShaderMaterial mat && (mat.Shader == SpriteShader || mat.Shader == AddShader);

    #region Factories

    private static Node3D Root(string name, out Node3D visual)
    {
        // Art goes under the "Visual" child while the returned pivot stays the outer node.
        var pivot = new Node3D { Name = name };
        visual = new Node3D { Name = "Visual" };
        pivot.AddChild(visual);
        return pivot;
    }

    private static MeshInstance3D Glow(Node3D parent, Color c, Vector3 pos, float r,
                                       string name = "Telegraph")
    {
        var glow = MeshKit.Part(parent, MeshKit.Sphere(r, 12),
            MeshKit.Mat(c, 0.2f, 0.55f, 4f, false, true), pos, name: name);
        // Starts hidden, and only the caller shows it.
        glow.Visible = false;
        return glow;
    }

    /// <summary>The player ship has three level hulls, with only the first one shown. An additive exhaust
    /// sits behind them.</summary>
    public static Node3D Player()
    {
        var pivot = Root("PlayerShip", out var visual);
        for (int lvl = 1; lvl <= 3; lvl++)
        {
            var img = Quad($"player_{lvl}", 2.3f, priority: 2, nodeName: $"Lvl{lvl}");
            // The level hulls are named Lvl1 to Lvl3, and only Lvl1 starts visible.
            img.Visible = lvl == 1;
            visual.AddChild(img);
        }
        var exhaust = Quad("exhaust", 0.7f, additive: true, priority: 1, nodeName: "Prop");
        // Sits slightly below and behind the hull. Its priority of 1 is below the hull's 2, so the
        // hull draws over it.
        exhaust.Position = new Vector3(0f, -0.01f, 1.25f);
        visual.AddChild(exhaust);
        return pivot;
    }

    /// <summary>An enemy sprite. The optional <paramref name="damaged"/> texture is added as a hidden
    /// layer. A hidden <paramref name="glow"/> sits at the rear.</summary>
    public static Node3D Enemy(string name, float width, string? damaged = null, Color? glow = null)
    {
        var root = Root(name, out var visual);
        visual.AddChild(Quad(name, width, priority: 1));
        // The "Damaged" child only exists when its texture loads, so lookups for it can come back
        // empty.
        if (damaged != null && Texture(damaged) != null)
        {
            var broken = Quad(damaged, width, priority: 1, nodeName: "Damaged");
            broken.Visible = false;
            visual.AddChild(broken);
        }
        Glow(visual, glow ?? BulletRenderer.EnemyColor(ProjectileStyle.EnemyNeedle),
             new Vector3(0f, 0.1f, -width * 0.42f), 0.22f);
        return root;
    }

    /// <summary>A mini-boss: one sprite with a hidden warden glow.</summary>
    public static Node3D MiniBoss(string name, float width)
    {
        var root = Root(name, out var visual);
        var body = Quad(name, width);
        visual.AddChild(body);
        Glow(visual, BulletRenderer.EnemyColor(ProjectileStyle.EnemyOrb),
             new Vector3(0f, 0.2f, -width * 0.32f), 0.5f);
        return root;
    }

    public static Node3D PickupSprite()
    {
        var root = Root("Pickup", out var visual);
        visual.AddChild(Quad("pickup", 1.4f, priority: 3));
        return root;
    }

    /// <summary>The Dreadskull boss is built from a hull, two turrets and two engines, plus a core that
    /// has eyes, shutter doors and a telegraph ring. Each part is anchored at its layout offset.</summary>
    public static Node3D Boss(BossLayout layout, float width = 18f)
    {
        void HitGlow(Node3D anchor, float radius) =>
            Disc(anchor, new Color(0.55f, 0.4f, 0.25f), Vector3.Up * 0.1f,
                 new Vector2(radius, radius) * 1.5f, "HitGlow", 4).Visible = false;

        var root = Root("Dreadskull", out var visual);

        Node3D Anchor(string anchorName, Vec2 offset)
        {
            var anchor = new Node3D { Name = anchorName, Position = CombatSpace.ToWorld(offset, 0.05f) };
            visual.AddChild(anchor);
            return anchor;
        }

        visual.AddChild(Quad(DreadDir + "hull.png", width, nodeName: "Body"));

        foreach (var x in new[] { -0.75f, 0.75f })
        {
            var hull = new Node3D { Name = "ExhaustHull", Position = P(x, 4.75f) };
            visual.AddChild(hull);
            // Plumes use priority -1, so they sort beneath the other parts.
            Disc(hull, new Color(1f, 0.45f, 0.1f), new Vector3(0f, 0f, -0.9f), new Vector2(1.1f, 2.6f), "Plume", -1);
        }
        Disc(visual, new Color(1f, 0.4f, 0.08f), P(0f, 1.15f, 0.1f), new Vector2(1.6f, 1.4f), "Reactor");

        // The left part is mirrored from the right one's layout.
        foreach (var (partName, part) in new[] { ("turret_l", BossLayout.Mirror(layout.Turret)), ("turret_r", layout.Turret) })
        {
            var anchor = Anchor(partName, part.Offset);
            var turret = new Node3D { Name = "Turret" };
            anchor.AddChild(turret);
            // The width is 6 × the collision radius (2.1 / 0.35). For example, radius 0.5 gives 3.
            var gun = Quad(DreadDir + "turret.png", part.Shape.Radius * 2.1f / 0.35f, priority: 2, nodeName: "Gun");
            gun.Position = Vector3.Up * 0.04f;
            turret.AddChild(gun);
            Glow(anchor, BulletRenderer.EnemyColor(ProjectileStyle.EnemyFlak), Vector3.Up * 0.3f, part.Shape.Radius * 0.6f);
        }

        foreach (var (partName, part) in new[] { ("engine_l", BossLayout.Mirror(layout.Engine)), ("engine_r", layout.Engine) })
        {
            var anchor = Anchor(partName, part.Offset);
            var exhaust = new Node3D
            {
                Name = "Exhaust",
                Position = new Vector3(0f, 0f, -(part.Shape.HalfLength + part.Shape.Radius) * DepthStretch),
            };
            anchor.AddChild(exhaust);
            Disc(exhaust, new Color(1f, 0.45f, 0.1f), new Vector3(0f, 0f, -1.3f), new Vector2(2.2f, 3.6f), "Plume", -1);
            Disc(exhaust, new Color(1f, 0.85f, 0.55f), new Vector3(0f, 0.01f, -0.5f), new Vector2(1.1f, 1.5f), "PlumeCore", -1);
            HitGlow(anchor, part.Shape.Radius);
        }

        var core = Anchor("core", layout.Core.Offset);
        var coreGlow = new Node3D { Name = "CoreGlow" };
        core.AddChild(coreGlow);
        foreach (var x in new[] { -0.59f, 0.59f })
        {
            Disc(coreGlow, new Color(1f, 0.3f, 0.08f),
                 new Vector3(x, 0.05f, -(-2.43f - layout.Core.Offset.Y) * DepthStretch),
                 new Vector2(1.3f, 1.1f), "Eye", 3);
        }

        // Same depth scheme as the eyes, plus the ZShift for a 0.6 height.
        var doorZ = CombatSpace.ZShift(0.6f) - (-2.75f - layout.Core.Offset.Y) * DepthStretch;
        foreach (var (shutterName, file) in new[] { ("ShutterL", "door_l.png"), ("ShutterR", "door_r.png") })
        {
            var shutter = new Node3D { Name = shutterName };
            core.AddChild(shutter);
            // The two doors use slightly different widths.
            var door = Quad(DreadDir + file, shutterName == "ShutterL" ? 1.43f : 1.46f, priority: 2, nodeName: "Door");
            door.Position = new Vector3(0f, 0f, doorZ);
            shutter.AddChild(door);
        }

        var ring = new TorusMesh
        {
            InnerRadius = layout.Core.Shape.Radius * 1.1f,
            OuterRadius = layout.Core.Shape.Radius * 1.3f,
            Rings = 32,
            RingSegments = 8,
        };
        // The ring stays hidden until a telegraph shows it.
        MeshKit.Part(core, ring, MeshKit.Mat(new Color(1f, 0.3f, 0.5f, 0.8f), 0.2f, 0.55f, 0f, true, false),
                     Vector3.Up * 0.3f, name: "Telegraph").Visible = false;
        HitGlow(core, layout.Core.Shape.Radius);
        return root;
    }

    #endregion

    /// <summary>Maps sprite-space coordinates to world space. The depth axis is stretched by
    /// <see cref="DepthStretch"/>.</summary>
    internal static Vector3 P(float x, float y, float h = 0.05f) =>
        CombatSpace.ToWorld(x, y * DepthStretch, h);

    /// <summary>Adds a flat flame-material disc to <paramref name="parent"/>.</summary>
    internal static MeshInstance3D Disc(Node3D parent, Color c, Vector3 pos, Vector2 size,
                                        string name, int priority = 1)
    {
        var disc = new MeshInstance3D
        {
            Name = name,
            Mesh = new PlaneMesh { Size = size },
            MaterialOverride = MeshKit.FlameMat(c, priority),
            Position = pos,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        parent.AddChild(disc);
        return disc;
    }
}
