/*
 * Draws the boss each frame from the simulation's boss state. Setup must run first: it adds the
 * prebuilt model root, indexes the named anchor nodes with their meshes, collects spinner and
 * exhaust nodes, and builds a hidden lane-telegraph plane. UpdateView then reads the session each
 * frame. It interpolates the boss position, sets part damage poses, hit flashes, turret aim and
 * telegraphs, animates the core shutters, emits smoke from wrecked parts and plays the defeat
 * fall. The shutter, smoke and defeat timers and the last seen phase carry over between calls.
 */
using Godot;
using System.Collections.Generic;
using Stormbreak.Core.Math;
using Stormbreak.Core.Sim;

namespace Stormbreak.Game.Presentation;

public partial class BossView : Node3D
{
    private Node3D _root = null!;
    private Node3D _visual = null!;
    private MeshInstance3D _lane = null!;
    private ShaderMaterial _laneMat = null!;
    private EffectsDirector _fx = null!;
    private Material _flash = null!;
    /// <summary>
    /// Keyed by the five fixed anchor names; boss components whose Name is not among them are
    /// skipped in UpdateView.
    /// </summary>
    private readonly Dictionary<string, Node3D> _anchors = new();
    /// <summary>
    /// Holds the meshes under each anchor, plus a "hull" entry with the visual's direct mesh
    /// children.
    /// </summary>
    private readonly Dictionary<string, List<MeshInstance3D>> _meshes = new();
    private readonly List<Node3D> _spinners = new();
    private readonly List<(Node3D node, float offset)> _exhausts = new();
    /// <summary>
    /// How far the core shutters are open, from 0 (closed) to 1 (open), eased toward its target
    /// each frame.
    /// </summary>
    private float _shutter;
    private float _smokeTimer;
    /// <summary>
    /// Seconds spent in the Defeat phase; reset to zero on every phase change.
    /// </summary>
    private float _defeatTimer;
    public float Drift;
    private BossPhase _lastPhase = BossPhase.Inactive;
    private bool _sprite;

    public void Setup(EffectsDirector fx, Material flash, Node3D root, float scale, bool sprite)
    {
        _fx = fx; _flash = flash; _sprite = sprite;
        _root = root;
        _root.Scale = Vector3.One * scale;
        _visual = _root.GetNode<Node3D>("Visual");
        AddChild(_root);
        // Each anchor is fetched by exact child path under "Visual", so the model needs a node
        // with each of these names.
        foreach (var anchor in new[] { "engine_l", "engine_r", "turret_l", "turret_r", "core" })
        {
            var node = _visual.GetNode<Node3D>(anchor);
            _anchors[anchor] = node;
            var list = new List<MeshInstance3D>();
            Gather(node, list);
            _meshes[anchor] = list;
        }
        foreach (var n in _visual.FindChildren("Spin*", "Node3D", true, false))
        {
            _spinners.Add((Node3D)n);
        }
        foreach (var n in _visual.FindChildren("Exhaust*", "Node3D", true, false))
        {
            // The offset is the exhaust's index times 1.7 (0, 1.7, 3.4, …), so their flicker sines
            // are out of step.
            _exhausts.Add(((Node3D)n, _exhausts.Count * 1.7f));
        }
        var hullMeshes = new List<MeshInstance3D>();
        // Only direct children count as hull; meshes nested under anchors are already in the
        // anchor lists.
        foreach (var child in _visual.GetChildren())
        {
            if (child is MeshInstance3D m)
            {
                hullMeshes.Add(m);
            }
        }
        _meshes["hull"] = hullMeshes;
        _root.Visible = false;
        _laneMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://Art/Shaders/telegraph.gdshader"), RenderPriority = 5 };
        _lane = new MeshInstance3D
        {
            Mesh = new PlaneMesh { Size = new Vector2(11.3f, 40f) },
            MaterialOverride = _laneMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Visible = false
        };
        AddChild(_lane);
    }

    private static void Gather(Node n, List<MeshInstance3D> into)
    {
        foreach (var child in n.GetChildren())
        {
            // Telegraph and Prop meshes are not added, but the recursion below still descends into
            // them, so their descendants are gathered.
            if (child is MeshInstance3D mi && mi.Name != "Telegraph" && mi.Name != "Prop")
            {
                into.Add(mi);
            }

            Gather(child, into);
        }
    }

    public void UpdateView(MissionSession s, float alpha, double time, float dt)
    {
        BossState b = s.Boss;
        // In Defeat the boss stays visible only while the defeat timer is at most 3 seconds, which
        // leaves time for the fall and explosions.
        bool shown = b.Phase != BossPhase.Inactive && b.Phase != BossPhase.Defeated && (b.Phase != BossPhase.Defeat || _defeatTimer <= 3f);
        _root.Visible = shown;
        if (b.Phase != _lastPhase)
        {
            _lastPhase = b.Phase;
            _defeatTimer = 0f;
        }

        if (!shown)
        {
            _lane.Visible = false;
            return;
        }

        // Blends the previous and current tick positions: alpha 0 gives Prev and alpha 1 gives
        // Pos.
        Vec2 bossPos = Vec2.Lerp(b.Prev, b.Pos, alpha);
        _root.Position = CombatSpace.ToWorld(bossPos) + new Vector3(0f, 0f, Drift);
        float t = (float)time;
        _visual.Rotation = new Vector3(0.02f * Mathf.Sin(t * 0.8f), 0f, 0.03f * Mathf.Sin(t * 0.6f));

        foreach (BossComponent c in b.Components)
        {
            if (!_anchors.TryGetValue(c.Name, out Node3D node))
            {
                continue;
            }
            bool dead = c.Destroyed;
            // This tilt also marks the part as dead for the spinner loop below, which checks for a
            // nonzero parent rotation.
            node.Rotation = dead ? new Vector3(0.35f, 0f, 0.25f) : Vector3.Zero;
            // A part with a HitGlow child shows hits by toggling that node; other parts tint their
            // gathered meshes.
            if (node.FindChild("HitGlow", false, false) is Node3D glow)
            {
                glow.Visible = c.HitFlashTicks > 0;
            }
            else
            {
                foreach (MeshInstance3D mi in _meshes[c.Name])
                {
                    ActorViews.Flash(mi, c.HitFlashTicks > 0, _flash);
                }
            }
            if (node.FindChild("Exhaust", false, false) is Node3D ex)
            {
                ex.Visible = !dead;
            }

            if (node.FindChild("Prop", false, false) is Node3D prop)
            {
                prop.Visible = !dead;
            }

            if (_sprite && c.Kind == BossPartKind.Turret && node.FindChild("Turret", false, false) is Node3D tur)
            {
                tur.Visible = !dead;
            }

            if (c.Kind == BossPartKind.Turret && node.FindChild("Turret", false, false) is Node3D turret && !dead && s.Player.Alive)
            {
                Vec2 worldAnchor = bossPos + c.Offset;
                Vec2 to = s.Player.Pos - worldAnchor;
                // Yaw that faces the player. With the player straight ahead, to = (0, d), so
                // Atan2(0, d) = 0 and the rotation is π.
                turret.Rotation = new Vector3(0f, Mathf.Atan2(-to.X, to.Y) + Mathf.Pi, 0f);
            }

            if (c.Kind == BossPartKind.Turret && node.FindChild("Telegraph", false, false) is Node3D tele)
            {
                // TurretL uses offset 0 and the other turret 45 of a 90-tick cycle, so they
                // alternate. At PhaseTick 100 the left turret has fireTick 10: it is visible with
                // scale 0.6 + 10/30 ≈ 0.93. The right turret has fireTick 55 and is hidden.
                int phase = (c == b.TurretL ? 0 : 1);
                int fireTick = (b.PhaseTick + phase * 45) % 90;
                tele.Visible = !dead && b.Phase == BossPhase.DefensiveScreen && !b.InTransition && fireTick < 30;
                tele.Scale = Vector3.One * (0.6f + fireTick / 30f);
            }
        }

        foreach (Node3D spin in _spinners)
        {
            bool dead = spin.GetParent<Node3D>().Rotation != Vector3.Zero;
            // Radians per second: 0.3 on a dead part, 2.4 during CoreExposure, 0.9 otherwise.
            spin.RotateObjectLocal(Vector3.Up, dt * (dead ? 0.3f : b.Phase == BossPhase.CoreExposure ? 2.4f : 0.9f));
        }
        foreach ((Node3D node, float offset) in _exhausts)
        {
            float flicker = (float)time * 31f + offset;
            // The pulse stays roughly within 0.65–1.05. Depth is stretched 1.35× during
            // EngineAssault.
            float pulse = 0.85f + 0.12f * Mathf.Sin(flicker) + 0.08f * Mathf.Sin(flicker * 2.7f + 1.3f);
            node.Scale = new Vector3(pulse, pulse, pulse * (b.Phase == BossPhase.EngineAssault ? 1.35f : 1f));
        }
        foreach (MeshInstance3D mi in _meshes["hull"])
        {
            // While transitioning, the hull flashes whenever sin(6t) > 0.6, a bit under a third of
            // each cycle.
            ActorViews.Flash(mi, b.InTransition && Mathf.Sin(t * 6f) > 0.6f, _flash, 0.65f);
        }

        Node3D core = _anchors["core"];
        bool corePoint = b.Phase == BossPhase.CoreExposure && b.Core == CoreCycle.Open && !b.InTransition;
        // At 3 per second a full open or close takes about a third of a second. Each shutter
        // slides from ±0.72 out to ±2.02.
        _shutter = Mathf.MoveToward(_shutter, corePoint ? 1f : 0f, dt * 3f);
        core.GetNode<Node3D>("ShutterL").Position = new Vector3(-0.72f - _shutter * 1.3f, 0.6f, 0f);
        core.GetNode<Node3D>("ShutterR").Position = new Vector3(0.72f + _shutter * 1.3f, 0.6f, 0f);
        Node3D coreGlow = core.GetNode<Node3D>("CoreGlow");
        if (_sprite)
        {
            coreGlow.Visible = _shutter > 0.02f;
            // Max keeps the glow children's scale at least 0.01. While the core is open, the scale
            // pulses up to 18% with sin(8t).
            float amount = Mathf.Max(0.01f, _shutter * (1f + (corePoint ? 0.18f * Mathf.Sin(t * 8f) : 0f)));
            foreach (Node child in coreGlow.GetChildren())
            {
                if (child is Node3D n)
                {
                    n.Scale = Vector3.One * amount;
                }
            }
            // The Reactor node is optional; the model may lack it.
            Node3D? reactor = _visual.GetNodeOrNull<Node3D>("Reactor");
            if (reactor != null)
            {
                reactor.Scale = Vector3.One * (0.85f + 0.15f * Mathf.Sin(t * 3.1f) + (corePoint ? 0.25f : 0f));
            }
        }
        else
        {
            coreGlow.Scale = Vector3.One * (0.7f + _shutter * 0.35f + (corePoint ? 0.05f * Mathf.Sin(t * 8f) : 0f));
        }
        Node3D coreTelegraph = core.GetNode<Node3D>("Telegraph");
        coreTelegraph.Visible = b.Phase == BossPhase.CoreExposure && b.Core == CoreCycle.Telegraph && !b.InTransition;
        coreTelegraph.Scale = Vector3.One * (1f + 0.15f * Mathf.Sin(t * 5f));

        // Ticks since the lane telegraph started. The lane shows for 108 ticks: it pulses between
        // 0.2 and 1.0 intensity for the first 60, then holds at 0.35.
        int ageLane = s.Tick - b.LaneTelegraphTick;
        _lane.Visible = b.Phase == BossPhase.EngineAssault && !b.InTransition && ageLane >= 0 && ageLane < 108;
        if (_lane.Visible)
        {
            // The lane sits at LaneSide × 6.4 across. Its centre is 20.5 behind the boss in Y, so
            // the 40-long plane spans 0.5 to 40.5 from the boss.
            _lane.Position = CombatSpace.ToWorld(new Vec2(b.LaneSide * 6.4f, bossPos.Y - 20.5f), 0.02f);
            _laneMat.SetShaderParameter("intensity", ageLane < 60 ? 0.6f + 0.4f * Mathf.Sin(ageLane * 0.2f) : 0.35f);
        }

        _smokeTimer -= dt;
        if (_smokeTimer <= 0f)
        {
            // Every 0.12 seconds each destroyed, anchored part emits one smoke puff and one fire
            // puff.
            _smokeTimer = 0.12f;
            foreach (BossComponent c in b.Components)
            {
                if (c.Destroyed && _anchors.TryGetValue(c.Name, out Node3D node))
                {
                    _fx.Smoke(node.GlobalPosition + Vector3.Up * 1f, 1.6f);
                    _fx.Fire(node.GlobalPosition + Vector3.Up * 0.6f, 1.2f);
                }
            }
        }

        if (b.Phase == BossPhase.Defeat)
        {
            _defeatTimer += dt;
            _visual.Rotation = new Vector3(0.25f * _defeatTimer, 0f, 0.18f * _defeatTimer);
            // The root position was reset from the boss position earlier this frame, so the drop
            // does not stack. After T seconds it is 0.8·T², for example 3.2 units at T = 2.
            _root.Position += Vector3.Down * _defeatTimer * _defeatTimer * 0.8f;
            // A chance of dt × 10 per frame gives about ten explosions per second, spread across
            // ±8.5 in x and ±2 in z.
            if (GD.Randf() < dt * 10f)
            {
                _fx.Explosion(_root.GlobalPosition + new Vector3((float)GD.RandRange(-8.5, 8.5), 1f, (float)GD.RandRange(-2, 2)), EffectSize.Large);
            }
        }
    }
}
