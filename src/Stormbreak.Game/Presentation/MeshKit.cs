using System;
using System.Collections.Generic;
using Godot;
using Stormbreak.Core.Content;

namespace Stormbreak.Game.Presentation;

/// <summary>
/// Factory for all in-game models. Returns root nodes positioned at the origin with a child named "Visual",
/// so the game can tilt/bank/spin the visual part while the root follows gameplay transforms.
/// Also owns the shared material cache.
///
/// Heavy aircraft/ship geometry lives in the Godot project as imported .glb art; this class loads those
/// scenes and adds the runtime-driven extras (telegraph lights, prop blur discs, turret mounts, wake planes,
/// power-up glow).
/// </summary>
public static class MeshKit
{
    // Shared palette of materials keyed by their parameters.
    private static readonly Dictionary<string, StandardMaterial3D> Materials = new();
    /// <summary>
    /// Loaded scenes by resource path, so each .glb is loaded once until ClearCache.
    /// </summary>
    private static readonly Dictionary<string, PackedScene> Scenes = new();

    /// <summary>
    /// Existing nodes keep their materials. After this call, SetIslandStorm reaches only islands
    /// built later, because the terrain material is recreated.
    /// </summary>
    public static void ClearCache()
    {
        Materials.Clear();
        PaintCache.Clear();
        Scenes.Clear();
        _islandTerrain = null;
        _wake = null;
    }

    private static PackedScene Scene(string path)
    {
        if (!Scenes.TryGetValue(path, out var scene))
            Scenes[path] = scene = GD.Load<PackedScene>(path);
        return scene;
    }

    public static StandardMaterial3D Mat(Color c, float metallic = 0.2f, float roughness = 0.55f,
        float emission = 0f, bool transparent = false, bool unshaded = false)
    {
        // Equal parameters return the same instance, so changing a returned material changes every
        // part that uses it.
        string key = $"{c.ToHtml()}|{metallic}|{roughness}|{emission}|{transparent}|{unshaded}";
        if (Materials.TryGetValue(key, out var m)) return m;

        m = new StandardMaterial3D
        {
            AlbedoColor = c,
            Metallic = metallic,
            Roughness = roughness,
        };
        // Emission reuses the albedo colour.
        if (emission > 0)
        {
            m.EmissionEnabled = true;
            m.Emission = c;
            m.EmissionEnergyMultiplier = emission;
        }
        // Transparent also forces unshaded and double-sided rendering.
        if (transparent)
        {
            m.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
            m.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
            m.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
        }
        if (unshaded)
            m.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;

        Materials[key] = m;
        return m;
    }

    /// <summary>
    /// Adds the mesh as a child of parent with a material override; it casts shadows unless told
    /// not to.
    /// </summary>
    public static MeshInstance3D Part(Node3D parent, Mesh mesh, Material mat,
        Vector3 pos, Vector3? rotDeg = null, Vector3? scale = null, bool shadows = true, string? name = null)
    {
        var mi = new MeshInstance3D { Mesh = mesh, MaterialOverride = mat, Position = pos };
        if (rotDeg.HasValue) mi.RotationDegrees = rotDeg.Value;
        if (scale.HasValue) mi.Scale = scale.Value;
        mi.CastShadow = shadows ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off;
        if (name != null) mi.Name = name;
        parent.AddChild(mi);
        return mi;
    }

    public static BoxMesh Box(float x, float y, float z) => new() { Size = new Vector3(x, y, z) };
    public static CylinderMesh Cyl(float top, float bottom, float h, int seg = 16) =>
        new() { TopRadius = top, BottomRadius = bottom, Height = h, RadialSegments = seg, Rings = 1 };
    public static SphereMesh Sphere(float r, int seg = 16) =>
        new() { Radius = r, Height = r * 2f, RadialSegments = seg, Rings = seg / 2 };
    public static PrismMesh Prism(float x, float y, float z) => new() { Size = new Vector3(x, y, z) };

    /// <summary>
    /// The root takes gameplay transforms, while tilt, bank and spin go on the "Visual" child.
    /// </summary>
    private static Node3D Root(string name, out Node3D visual)
    {
        var root = new Node3D { Name = name };
        visual = new Node3D { Name = "Visual" };
        root.AddChild(visual);
        return root;
    }

    // Primary emissive glow marker, shown only while a shot telegraph is active; the emissive colour
    // mirrors the incoming fire's style so the marker doubles as a colour key.
    private static MeshInstance3D Glow(Node3D parent, Color c, Vector3 pos, float r)
    {
        // Unlit, casts no shadow, and starts hidden.
        var mi = Part(parent, Sphere(r, 12),
            Mat(c, emission: 4f, unshaded: true), pos, null, null, false, "Telegraph");
        mi.Visible = false;
        return mi;
    }

    private static Node3D Aircraft(string name, string file, Color telegraph, Vector3 telegraphPos, float telegraphRadius,
        float propRadius, Color? paint = null)
    {
        var root = Root(name, out var visual);
        var model = Scene("res://Art/Models/Aircraft/" + file + ".glb").Instantiate<Node3D>();
        // Bombers get larger paint panels; the kestrel wears less than the other airframes.
        ApplyPaint(model, file == "bomber" ? 0.3f : 0.24f,
            file == "kestrel" ? 0.3f : 0.4f, 0.6f, paint);
        visual.AddChild(model);
        var bladeMat = Mat(new Color(0.08f, 0.08f, 0.08f, 0.28f), transparent: true);
        bool first = true;
        foreach (Node node in model.FindChildren("*", "", true, false))
        {
            // Modelled blades are hidden; a blur disc stands in at each prop anchor.
            if (node is MeshInstance3D mesh && mesh.Name.ToString().StartsWith("Blades")) mesh.Visible = false;
            if (node is Node3D anchor && anchor.Name.ToString().StartsWith("PropAnchor"))
            {
                // A 0.01-thick cylinder turned 90° about X so it faces along Z. Only the first
                // disc is named "Prop"; later ones are "PropBlur".
                Part(visual, Cyl(propRadius, propRadius, 0.01f, 28), bladeMat,
                    anchor.Position, new Vector3(90, 0, 0), shadows: false, name: first ? "Prop" : "PropBlur").Visible = true;
                first = false;
            }
        }
        // Parented to the visual node so the marker banks with the model.
        Glow(visual, telegraph, telegraphPos, telegraphRadius);
        return root;
    }

    // Player: Kestrel, with a semi-transparent blur disc over its blades.
    public static Node3D Kestrel() => Aircraft("Kestrel", "kestrel",
        telegraph: new Color(0.6f, 0.9f, 1f), telegraphPos: new Vector3(0, 0.1f, -1.1f), telegraphRadius: 0.01f,
        propRadius: 0.45f);

    // Interceptor (or its escort variant). No prop.
    public static Node3D Interceptor(bool escort, Color? paint = null) => Aircraft(
        escort ? "Escort" : "Interceptor", escort ? "escort" : "interceptor",
        telegraph: BulletRenderer.EnemyColor(ProjectileStyle.EnemyNeedle), telegraphPos: new Vector3(0, 0.05f, -1.05f), telegraphRadius: 0.20f,
        propRadius: 0f, paint: paint);

    // Bomber: one prop on the nose.
    public static Node3D Bomber(Color? paint = null) => Aircraft("Bomber", "bomber",
        telegraph: BulletRenderer.EnemyColor(ProjectileStyle.EnemyOrb), telegraphPos: new Vector3(0, -0.3f, -0.2f), telegraphRadius: 0.34f,
        propRadius: 0.36f, paint: paint);

    // Attack Dart. No prop.
    public static Node3D Dart() => Aircraft("Dart", "dart",
        telegraph: BulletRenderer.EnemyColor(ProjectileStyle.EnemyNeedle), telegraphPos: new Vector3(0, 0.05f, -0.95f), telegraphRadius: 0.22f,
        propRadius: 0f);

    // Strafer: attack plane with prop blur discs at its prop anchors.
    public static Node3D Strafer() => Aircraft("Strafer", "strafer",
        telegraph: BulletRenderer.EnemyColor(ProjectileStyle.EnemyOrb), telegraphPos: new Vector3(0, 0.05f, -0.9f), telegraphRadius: 0.24f,
        propRadius: 0.3f);

    // Gunship: heavy craft carrying turrets at its turret anchors.
    public static Node3D Gunship(Color? paint = null)
    {
        var root = Aircraft("Gunship", "gunship",
            telegraph: BulletRenderer.EnemyColor(ProjectileStyle.EnemyOrb), telegraphPos: new Vector3(0, 0.6f, -2f), telegraphRadius: 0.45f,
            propRadius: 0.42f, paint: paint);
        // Turrets go on the root; the search is recursive, so anchors inside the model are found.
        MountTurrets(root, 0.55f);
        return root;
    }

    // Destroyer: armoured sea hull with turrets at its turret anchors and a wake.
    public static Node3D Destroyer(Color? paint = null)
    {
        var root = Root("Destroyer", out var visual);
        var model = Scene("res://Art/Models/Aircraft/destroyer.glb").Instantiate<Node3D>();
        ApplyPaint(model, 0.35f, 0.6f, 0.5f, paint);
        visual.AddChild(model);
        MountTurrets(root, 1f);
        Glow(visual, BulletRenderer.EnemyColor(ProjectileStyle.EnemyOrb), new Vector3(0, 1.4f, -0.6f), 0.4f);
        // One wake material is shared by destroyers, patrol boats and carriers.
        _wake ??= new ShaderMaterial { Shader = GD.Load<Shader>("res://Art/Shaders/wake.gdshader") };
        // Rotated -90° about X to lie flat, and placed at +Z behind the hull.
        Part(visual, new QuadMesh { Size = new Vector2(3.4f, 5.5f) }, _wake,
            new Vector3(0, -0.12f, 6.2f), new Vector3(-90, 0, 0), shadows: false, name: "Wake").Visible = true;
        return root;
    }

    // The shared armoured turret placed at a model's own TurretAnchor* markers.
    private static void MountTurrets(Node3D root, float scale)
    {
        int index = 0;
        foreach (Node anchorNode in root.FindChildren("TurretAnchor*", "", true, false))
        {
            if (anchorNode is not Node3D anchor) continue;
            // Each mount gets a fresh instance with fixed paint; the caller's paint does not reach
            // turrets.
            var turret = Scene("res://Art/Models/Aircraft/destroyer_turret.glb").Instantiate<Node3D>();
            ApplyPaint(turret, 0.2f, 0.5f, 0.4f);
            // Named Turret0, Turret1 … in the order the anchors are found.
            var mount = new Node3D { Name = $"Turret{index++}", Position = anchor.Position, Scale = Vector3.One * scale };
            mount.AddChild(turret);
            // Sibling under whatever node the marker lives on (the hull) so the turret inherits
            // the hull's motion.
            anchor.GetParent().AddChild(mount);
        }
    }

    // Patrol boat: armoured landing craft with a single turret.
    public static Node3D PatrolBoat(Color? paint = null)
    {
        var root = Root("PatrolBoat", out var visual);
        var model = Scene("res://Art/Models/Aircraft/gunboat.glb").Instantiate<Node3D>();
        ApplyPaint(model, 0.3f, 0.7f, 0.5f, paint);
        visual.AddChild(model);
        var dark = Mat(new Color(0.15f, 0.16f, 0.17f), 0.5f, 0.5f);
        var turret = new Node3D { Name = "Turret", Position = new Vector3(0, 0.3f, -0.4f) };
        visual.AddChild(turret);
        Part(turret, Cyl(0.22f, 0.25f, 0.2f, 16), dark, Vector3.Zero);
        Part(turret, Box(0.08f, 0.08f, 0.6f), dark, new Vector3(0, 0.05f, -0.35f));
        Glow(turret, BulletRenderer.EnemyColor(ProjectileStyle.EnemyOrb), new Vector3(0, 0.08f, -0.7f), 0.17f);
        _wake ??= new ShaderMaterial { Shader = GD.Load<Shader>("res://Art/Shaders/wake.gdshader") };
        Part(visual, new QuadMesh { Size = new Vector2(2.4f, 4.5f) }, _wake,
            new Vector3(0, -0.12f, 3.35f), new Vector3(-90, 0, 0), shadows: false, name: "Wake").Visible = true;
        return root;
    }

    // Pickup material by kind.
    public static StandardMaterial3D PickupMat(int kind) => kind switch
    {
        1 => Mat(new Color(0.15f, 0.55f, 1f), 0.6f, 0.3f, emission: 0.8f),   // blue
        2 => Mat(new Color(0.9f, 0.15f, 0.12f), 0.6f, 0.3f, emission: 0.8f), // red
        _ => Mat(new Color(0.2f, 0.75f, 0.35f), 0.6f, 0.3f, emission: 0.6f), // green
    };

    // Power-up: green capsule with a yellow-white emissive band.
    public static Node3D PowerUp()
    {
        var root = Root("PowerUp", out var visual);
        // A 90° turn about Z lays the cylinders on their side.
        var axis = new Vector3(0, 0, 90);
        Part(visual, Cyl(0.35f, 0.35f, 0.6f, 16), PickupMat(0), Vector3.Zero, rotDeg: axis, name: "Body");
        Part(visual, Cyl(0.37f, 0.37f, 0.2f, 16),
            Mat(new Color(1f, 1f, 0.85f), emission: 2.5f, unshaded: true),
            Vector3.Zero, rotDeg: axis, shadows: false);
        return root;
    }

    // Boss: a huge multi-part body with two engines, two turrets and a shuttered core.
    public static Node3D Tempest(Color? hull = null, Color? plates = null)
    {
        // Every Tempest part shares the same paint parameters and the hull and plate colours.
        Node3D Model(string file)
        {
            Node3D model = Scene("res://Art/Models/Aircraft/" + file + ".glb").Instantiate<Node3D>();
            ApplyPaint(model, 0.9f, 0.75f, 0.7f, hull, plates);
            return model;
        }

        var root = Root("Tempest", out var visual);
        var shutterMat = Mat(plates.HasValue ? plates.Value : new Color(0.36f, 0.37f, 0.38f), 0.55f, 0.5f);
        // Flatten the hull model's meshes under the visual node, baking each one's Node3D parent chain
        // into its transform.
        var hullModel = Model("tempest_hull");
        foreach (MeshInstance3D mi in hullModel.FindChildren("*", nameof(MeshInstance3D), true, false))
        {
            var transform = mi.Transform;
            // Composes every Node3D ancestor, including the model root, stopping at the first
            // non-Node3D parent.
            for (var p = mi.GetParent() as Node3D; p != null; p = p.GetParent() as Node3D)
                transform = p.Transform * transform;
            // The old owner stops being an ancestor once the mesh moves, so ownership is cleared
            // first.
            mi.Owner = null;
            // A node can have only one parent, so it is removed before being added under the
            // visual node.
            mi.GetParent().RemoveChild(mi);
            mi.Transform = transform;
            visual.AddChild(mi);
        }
        // Frees the now mesh-less model at once; the moved meshes already live under the visual
        // node.
        hullModel.Free();

        foreach ((string name, float side) in new[] { ("engine_l", -9f), ("engine_r", 9f) })
        {
            var engine = new Node3D { Name = name, Position = new Vector3(side, 0, -0.4f) };
            visual.AddChild(engine);
            engine.AddChild(Model("tempest_engine"));
            Part(engine, Cyl(1.3f, 1.3f, 0.02f, 28),
                Mat(new Color(0.05f, 0.05f, 0.05f, 0.3f), transparent: true),
                new Vector3(0, 0.1f, 1.85f), new Vector3(90, 0, 0), shadows: false, name: "Prop");
            Part(engine, Sphere(0.42f, 16), Mat(new Color(1f, 0.55f, 0.2f), emission: 3f, unshaded: true),
                new Vector3(0, 0.2f, -2.1f), shadows: false, name: "Exhaust");
        }

        foreach ((string name, float side) in new[] { ("turret_l", -5f), ("turret_r", 5f) })
        {
            var turret = new Node3D { Name = name, Position = new Vector3(side, 0.6f, 1.3f) };
            visual.AddChild(turret);
            turret.AddChild(Model("tempest_turret_base"));
            // A separate node from the base, so the gun can be transformed on its own.
            var gun = new Node3D { Name = "Turret" };
            turret.AddChild(gun);
            gun.AddChild(Model("tempest_turret_gun"));
            // The glow hangs on the turret, not the gun node.
            Glow(turret, BulletRenderer.EnemyColor(ProjectileStyle.EnemyOrb), new Vector3(0, 0.8f, 0.6f), 0.4f);
        }

        var core = new Node3D { Name = "core", Position = new Vector3(0, 1.9f, 1.6f) };
        visual.AddChild(core);
        Part(core, Sphere(1.2f, 20), Mat(new Color(1f, 0.25f, 0.2f), emission: 2.5f), Vector3.Zero, shadows: false, name: "CoreGlow");
        // Shutters 1.4 wide centred at ±0.72 leave a 0.04 gap at the centre.
        Part(core, Box(1.4f, 0.5f, 2.8f), shutterMat, new Vector3(-0.72f, 0.6f, 0), name: "ShutterL");
        Part(core, Box(1.4f, 0.5f, 2.8f), shutterMat, new Vector3(0.72f, 0.6f, 0), name: "ShutterR");
        Part(core, new TorusMesh { InnerRadius = 1.7f, OuterRadius = 1.95f, Rings = 32, RingSegments = 8 },
            Mat(new Color(1f, 0.3f, 0.5f, 0.8f), transparent: true), new Vector3(0, 0.4f, 0), shadows: false, name: "Telegraph").Visible = false;
        return root;
    }

    // Cached additive flame material: a soft radial gradient with alpha falloff, tinted by the colour.
    // Cached per colour and render priority.
    public static StandardMaterial3D FlameMat(Color c, int priority = 0)
    {
        // The "flame|" prefix keeps these keys apart from Mat keys in the same dictionary.
        string key = $"flame|{c.ToHtml()}|{priority}";
        if (Materials.TryGetValue(key, out var m)) return m;
        var grad = new Gradient();
        // Sets the gradient's existing end points: opaque white at the centre, clear at the edge,
        // with a 0.55 step added at 0.35.
        grad.SetColor(0, new Color(1, 1, 1, 1));
        grad.SetColor(1, new Color(1, 1, 1, 0));
        grad.AddPoint(0.35f, new Color(1, 1, 1, 0.55f));
        var tex = new GradientTexture2D
        {
            Gradient = grad, Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(0.5f, 0f),
            Width = 64, Height = 64,
        };
        m = new StandardMaterial3D
        {
            AlbedoColor = c,
            AlbedoTexture = tex,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            NoDepthTest = false,
            RenderPriority = priority,
        };
        Materials[key] = m;
        return m;
    }

    // Carrier: flight-deck hull with parked Kestrels and a wake.
    public static Node3D Carrier()
    {
        // No Visual child here; the root carries the model directly.
        var root = new Node3D { Name = "Carrier" };
        var model = Scene("res://Art/Models/Aircraft/carrier.glb").Instantiate<Node3D>();
        ApplyPaint(model, 1.1f, 0f, 0.8f); // large panels, no weather wear
        root.AddChild(model);

        // parked Kestrels on deck
        foreach ((Vector3 pos, float yawOff) in new[] {
            (new Vector3(1.25f, 0.68f, 5.6f), -25f), (new Vector3(1.25f, 0.68f, 7.4f), -25f),
            (new Vector3(1.25f, 0.68f, 3.8f), -25f) })
        {
            var k = Kestrel();
            // Parked aircraft are shown at 62% scale, yawed -25°.
            k.Scale = Vector3.One * 0.62f;
            k.Position = pos;
            k.RotationDegrees = new Vector3(0, yawOff, 0);
            // Parked aircraft hide the disc named "Prop".
            if (k.FindChild("Prop", true, false) is Node3D prop) prop.Visible = false;
            root.AddChild(k);
        }

        _wake ??= new ShaderMaterial { Shader = GD.Load<Shader>("res://Art/Shaders/wake.gdshader") };
        Part(root, new QuadMesh { Size = new Vector2(9f, 16f) }, _wake,
            new Vector3(0, -0.9f, 17.6f), new Vector3(-90, 0, 0), shadows: false).Name = "Wake";
        return root;
    }

    // Paint shader materials keyed by surface role, colour and paint parameters.
    private static readonly Dictionary<string, ShaderMaterial> PaintCache = new();
    private static ShaderMaterial? _islandTerrain;
    private static ShaderMaterial? _wake;

    // Swaps every base material on a model for a sibling carrying the weathered-panel shader
    // (aircraft_paint.gdshader), with wear and grime modulated by surface role.
    // paint/plate recolour surfaces named *_Paint or *_Hull / *_Plate (per-instance skins on shared models).
    public static void ApplyPaint(Node model, float panelSize, float wear, float grime,
        Color? paint = null, Color? plate = null)
    {
        foreach (MeshInstance3D mi in model.FindChildren("*", nameof(MeshInstance3D), true, false))
        {
            if (mi.Mesh == null) continue;
            for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
            {
                // Only StandardMaterial3D surfaces are replaced; others keep their material.
                if (mi.Mesh.SurfaceGetMaterial(s) is not StandardMaterial3D src) continue;
                string role = src.ResourceName ?? "";
                // Canopy glass, emissive and transparent surfaces are left untouched.
                if (role.Contains("Glass") || src.EmissionEnabled || src.Transparency != BaseMaterial3D.TransparencyEnum.Disabled)
                    continue;
                Color albedo = src.AlbedoColor;
                // Paint recolours _Paint and _Hull roles; plate recolours _Plate. Any other role
                // keeps its own albedo.
                if (paint.HasValue && (role.EndsWith("_Paint") || role.EndsWith("_Hull"))) albedo = paint.Value;
                if (plate.HasValue && role.EndsWith("_Plate")) albedo = plate.Value;
                // The key omits the source's metallic and roughness, so models sharing a role name
                // and parameters reuse the first material built for that role.
                string key = $"{role}|{albedo.ToHtml()}|{panelSize}|{wear}|{grime}";
                if (!PaintCache.TryGetValue(key, out var paintMat))
                {
                    paintMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://Art/Shaders/aircraft_paint.gdshader") };
                    paintMat.SetShaderParameter("paint", albedo);                      // per-airframe skin
                    paintMat.SetShaderParameter("metallic_paint", src.Metallic);
                    // Roughness is floored at 0.3.
                    paintMat.SetShaderParameter("roughness_paint", Mathf.Max(0.3f, src.Roughness));
                    paintMat.SetShaderParameter("panel_size", panelSize);
                    bool decal = role.Contains("Roundel") || role.Contains("Stripe") || role.Contains("Hazard") || role.Contains("_Mark");
                    paintMat.SetShaderParameter("wear", decal ? wear * 0.4f : wear);   // decals age slowly
                    paintMat.SetShaderParameter("grime", decal ? 0f : grime);          // no grime on decals
                    // Gives a seed from 0 to 96. The .NET string hash is randomised per process,
                    // so the seed differs between runs.
                    paintMat.SetShaderParameter("seed", (float)(Mathf.Abs(role.GetHashCode()) % 97));
                    PaintCache[key] = paintMat;
                }
                // The override is per instance and per surface; the shared mesh resource is left
                // unchanged.
                mi.SetSurfaceOverrideMaterial(s, paintMat);
            }
        }
    }

    /// <summary>
    /// The variant index runs 0–7 and names the island_N files.
    /// </summary>
    public const int IslandVariants = 8;

    // An island: one of the set's eight variants, scaled to the radius and rotated by the seed; its
    // terrain meshes share the procedural island terrain shader.
    public static Node3D Island(float radius, ulong seed, string set = "tropical")
    {
        // Low bits pick the variant, and bits from 8 up pick the yaw. For example, seed 0x1234
        // gives variant 4 and 18°.
        int variant = (int)(seed % (ulong)IslandVariants);
        var scene = Scene($"res://Art/Models/Islands/{set}/island_{variant}.gltf");
        var root = new Node3D { Name = "Island" };
        var terrain = scene.Instantiate<Node3D>();
        // Uniform scale by radius, in model units.
        terrain.Scale = Vector3.One * radius;
        terrain.RotationDegrees = new Vector3(0, (float)((seed >> 8) % 360), 0);
        root.AddChild(terrain);
        _islandTerrain ??= new ShaderMaterial { Shader = GD.Load<Shader>("res://Art/Shaders/island_terrain.gdshader") };
        foreach (Node node in terrain.FindChildren("*", nameof(MeshInstance3D), true, false))
            if (node is MeshInstance3D mi && mi.Name.ToString().StartsWith("Terrain"))
            {
                mi.MaterialOverride = _islandTerrain; // shared: one shader-param push storms every island
                mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            }
        return root;
    }

    public static void SetIslandStorm(float storm)
    {
        // Does nothing until an island has been built since the last ClearCache.
        _islandTerrain?.SetShaderParameter("storm", storm);
    }
}
