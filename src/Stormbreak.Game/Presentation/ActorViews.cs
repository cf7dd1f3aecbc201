/*
 * Draws the mission's simulation state each frame: the player ship, one view per active enemy
 * slot, pickups and the boss. Setup must run first; it builds the player, pickup and boss views
 * and pre-fills per-variant free stacks of enemy views. Update is then called with an
 * interpolation alpha between each entity's previous and current sim positions. Enemy views are
 * bound to sim slots through `_bound` and checked against the slot's generation and definition Id,
 * going back to the `_free` stacks when a slot empties or changes. Once the outro starts, Update
 * only poses the player from outside input and updates the boss.
 */
using System;
using System.Collections.Generic;
using Godot;
using Stormbreak.Core.Content;
using Stormbreak.Core.Math;
using Stormbreak.Core.Sim;

namespace Stormbreak.Game.Presentation;

// Persistent meshes for the player and live enemies, each wrapped in a banking/facing body node.
// Weapon-level visibility and flash tint are driven here from sim state. A tick of restore
// (checkpoint continue, debug skip) invalidates every binding and rebaselines, since slots and generations
// rebuild wholesale.
public partial class ActorViews : Node3D
{
    // Outro pose: once the outro begins, enemies and pickups are released and the player's
    // transform and prop visibility are set from outside through PosePlayer.
    public bool Outro { get; private set; }
    /// <summary>
    /// The bank is the smoothed value from UpdatePlayer and leaves out any barrel-roll angle.
    /// </summary>
    public (Vector3 Position, float Bank) PlayerPose => (_player.Root.Position, _playerBank);

    /// <summary>
    /// Nothing in this class sets Outro back to false, so from here on Update takes only its outro
    /// branch and enemies are never bound again.
    /// </summary>
    public void BeginOutro()
    {
        Outro = true;
        for (int i = 0; i < _bound.Length; i++)
            if (_bound[i] is { } v) { Release(v); _bound[i] = null; }
        foreach (var p in _pickups) p.Root.Visible = false;
    }

    /// <summary>
    /// The pose is only stored here; Update applies it on each later frame while Outro is true.
    /// </summary>
    public void PosePlayer(Transform3D pose, bool prop)
    {
        (_outroPose, _outroProp) = (pose, prop);
    }

    /// <summary>
    /// Keyed by enemy definition Id (View.Variant); Release pushes onto these stacks and Acquire
    /// pops from them.
    /// </summary>
    private readonly Dictionary<string, Stack<View>> _free = new();
    private Biome _biome = Biome.Tropical;
    /// <summary>
    /// Indexed by enemy slot index and sized to the slot array in Setup; a null entry means that
    /// slot has no view bound.
    /// </summary>
    private View[] _bound = Array.Empty<View>();
    /// <summary>
    /// Matches s.Pickups index for index, because Setup creates exactly one view per pickup slot.
    /// </summary>
    private readonly List<View> _pickups = new();
    private View _player = null!;
    private StandardMaterial3D _flashMat = null!;
    private StandardMaterial3D _bossFlashMat = null!;
    private BossView _boss = null!;
    private EffectsDirector _fx = null!;
    private float _playerBank;
    /// <summary>
    /// The starting value of -1 means the first Update snaps unless the session's serial is also
    /// -1.
    /// </summary>
    private int _restoreSerial = -1;
    private bool _sprites;
    private Transform3D _outroPose = Transform3D.Identity;
    private bool _outroProp = true;

    private static readonly Color FlakPaint = new(0.15f, 0.17f, 0.21f);

    /// <summary>
    /// A wrapped visual plus the named sub-nodes found in it; Generation is -1 whenever the view
    /// sits in a free stack.
    /// </summary>
    private sealed class View
    {
        public Node3D Root = null!;
        public Node3D Visual = null!;
        public Node3D? Telegraph;
        public Node3D? Turret;
        public Node3D? Prop;
        public EnemyArchetype Archetype;
        public float Bank;
        public Node3D? Damaged;
        public Node3D? Normal;
        /// <summary>
        /// Stays null when the visual has no nodes matching "Lvl?", so weapon-level display is
        /// skipped.
        /// </summary>
        public Node3D[]? Levels;
        public readonly List<MeshInstance3D> Meshes = new();
        public int Generation = -1;
        public string Variant = "";
        public Node3D[] Turrets = Array.Empty<Node3D>();
    }

    /// <summary>
    /// The boss flash material is much dimmer than the regular one. Enemy tints are chosen per
    /// frame in UpdateEnemies.
    /// </summary>
    public void Setup(MissionSession s, EffectsDirector fx, bool sprites = false, Biome? biome = null) {
        _fx = fx;
        _biome = biome ?? Biome.Tropical;
        // Sprites are used only when both requested and available; otherwise every visual falls
        // back to meshes.
        _sprites = sprites && SpriteKit.Available;
        _bound = new View[s.Enemies.Slots.Length];
        _flashMat = new StandardMaterial3D { AlbedoColor = new Color(0.55f, 0.42f, 0.25f, 1f), ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, BlendMode = BaseMaterial3D.BlendModeEnum.Add, Transparency = BaseMaterial3D.TransparencyEnum.Alpha };
        _bossFlashMat = new StandardMaterial3D { AlbedoColor = new Color(0.16f, 0.12f, 0.07f, 1f), ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, BlendMode = BaseMaterial3D.BlendModeEnum.Add, Transparency = BaseMaterial3D.TransparencyEnum.Alpha };
        _player = Wrap(_sprites ? SpriteKit.Player() : MeshKit.Kestrel());
        AddChild(_player.Root);
        // Pickup views start hidden and are shown only while their sim pickup is active.
        for (int i = 0; i < s.Pickups.Length; i++)
        {
            var p = Wrap(_sprites ? SpriteKit.PickupSprite() : MeshKit.PowerUp());
            // Readable letter so the pickup kind is obvious at a glance, not just by colour.
            var letter = new Label3D { Name = "Letter", Text = "P", FontSize = 96, OutlineSize = 24, PixelSize = 0.008f,
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, NoDepthTest = true, Shaded = false,
                Position = new Vector3(0f, 0.9f, 0f), Modulate = new Color(1f, 1f, 1f, 1f),
                OutlineModulate = new Color(0f, 0f, 0f, 0.85f) };
            p.Root.AddChild(letter);
            p.Root.Visible = false;
            AddChild(p.Root);
            _pickups.Add(p);
        }
        _boss = new BossView();
        AddChild(_boss);
        // Space missions draw the boss as a sprite built from its layout; other themes keep the
        // generic tempest build.
        if (s.Mission.Theme == MissionTheme.Space)
            _boss.Setup(fx, _flashMat, SpriteKit.Boss(s.Boss.Layout, 18f), 1.0f, true);
        else
            _boss.Setup(fx, _flashMat, MeshKit.Tempest(_biome.BossHull, _biome.BossPlate), 0.75f, false);
        // Pre-bake one visual per variant (and per launched minion) so wave bursts never stall on
        // mesh construction.
        var minions = new HashSet<string> { ContentDb.Escort.Id };
        // The pool covers every enemy named in any section event and every Launch id from its
        // attacks. The escort is always included.
        foreach (var section in s.Plan.SectionEvents)
            foreach (var e in section)
                if (e.Enemy is { } def)
                {
                    minions.Add(def.Id);
                    foreach (var attack in def.Attacks) if (attack.Launch is { } l) minions.Add(l);
                }
        foreach (var id in minions)
        {
            var def = ContentDb.GetEnemy(id);
            // How many views to pre-build per variant. For example, a MiniBoss gets 1, a Diver
            // gets 6, and an Interceptor falls to the default of 8. Acquire still creates more on
            // demand if a wave needs them.
            int count = def.Archetype switch { EnemyArchetype.MiniBoss => 1, EnemyArchetype.TorpedoBomber or EnemyArchetype.Strafer => 4, EnemyArchetype.Diver or EnemyArchetype.PatrolBoat => 6, _ => 8 };
            for (int i = 0; i < count; i++) Release(Create(def));
        }
    }

    /// <summary>
    /// Expects a child named "Visual". The other parts are the first match found anywhere below
    /// root, and Normal is looked up only when a Damaged node exists.
    /// </summary>
    private static View Wrap(Node3D root) {
        var v = new View { Root = root, Visual = root.GetNode<Node3D>("Visual") };
        v.Telegraph = root.FindChild("Telegraph", true, false) as Node3D;
        v.Turret = root.FindChild("Turret", true, false) as Node3D;
        v.Prop = root.FindChild("Prop", true, false) as Node3D;
        // In a Godot name pattern, "?" matches exactly one character, so this finds "Turret1" or
        // "TurretA" but not a node named plain "Turret".
        v.Turrets = Children(root, "Turret?");
        var levels = Children(root, "Lvl?");
        if (levels.Length > 0) v.Levels = levels;
        v.Damaged = root.FindChild("Damaged", true, false) as Node3D;
        v.Normal = v.Damaged is null ? null : root.FindChild("Sprite", true, false) as Node3D;
        Collect(root, v.Meshes);
        return v;
    }

    // Every Node3D below root whose name matches the pattern, in tree order.
    private static Node3D[] Children(Node root, string pattern) {
        var found = new List<Node3D>();
        foreach (var n in root.FindChildren(pattern, "", true, false))
            if (n is Node3D n3) found.Add(n3);
        return found.ToArray();
    }

    /// <summary>
    /// Recursively gathers the meshes that receive the hit flash and transparency. Meshes named
    /// Telegraph, Wake, Prop or PropBlur are left out, but their children are still searched.
    /// </summary>
    private static void Collect(Node n, List<MeshInstance3D> into) {
        foreach (var child in n.GetChildren())
        {
            if (child is MeshInstance3D mi && mi.Name != "Telegraph" && mi.Name != "Wake" && mi.Name != "Prop" && mi.Name != "PropBlur") into.Add(mi);
            Collect(child, into);
        }
    }

    /// <summary>
    /// Surface-category enemies always get meshes, even in sprite mode. The new visual is added as
    /// a child here, and Acquire's caller makes it visible when binding.
    /// </summary>
    private View Create(EnemyDefinition def) {
        var a = def.Archetype;
        bool escort = def.Id == ContentDb.Escort.Id;
        var b = _biome;
        bool onLand = def.Category == TargetCategory.EnemySurface;
        Node3D visual = _sprites && !onLand
            ? a switch
            {
                EnemyArchetype.MiniBoss => SpriteKit.MiniBoss("gunship_space", def.Id == ContentDb.HeavyGunship.Id ? 8.4f : 7.6f),
                EnemyArchetype.Diver => SpriteKit.Enemy("dart", 1.8f, "dart_damaged"),
                EnemyArchetype.Strafer => SpriteKit.Enemy("strafer", 2.5f, "strafer_damaged", BulletRenderer.EnemyColor(ProjectileStyle.EnemyOrb)),
                EnemyArchetype.TorpedoBomber => def.Id == ContentDb.FlakBomber.Id
                    ? SpriteKit.Enemy("flak", 3.4f, "flak_damaged", BulletRenderer.EnemyColor(ProjectileStyle.EnemyFlak))
                    : SpriteKit.Enemy("corsair", 3.6f, null, BulletRenderer.EnemyColor(ProjectileStyle.EnemyFlak)),
                _ => escort ? SpriteKit.Enemy("escort", 1.9f, "escort_damaged") : SpriteKit.Enemy("raider", 2.1f, "raider_damaged")
            }
            : a switch
            {
                EnemyArchetype.MiniBoss when onLand => Scaled(MeshKit.Destroyer(b.Boat), def.Id == ContentDb.HeavyDestroyer.Id ? 1.08f : 1f),
                EnemyArchetype.MiniBoss => Scaled(MeshKit.Gunship(), def.Id == ContentDb.HeavyGunship.Id ? 1.1f : 1f),
                EnemyArchetype.Diver => MeshKit.Dart(),
                EnemyArchetype.Strafer => MeshKit.Strafer(),
                EnemyArchetype.TorpedoBomber => def.Id == ContentDb.FlakBomber.Id ? Scaled(MeshKit.Bomber(FlakPaint), 0.95f)
                    : def.Id == ContentDb.HeavyBomber.Id ? Scaled(MeshKit.Bomber(b.HeavyBomber), 1.0f)
                    : Scaled(MeshKit.Bomber(b.Bomber), 0.85f),
                EnemyArchetype.PatrolBoat => def.Id == ContentDb.Gunboat.Id ? Scaled(MeshKit.PatrolBoat(b.Boat ?? new Color(0.25f, 0.27f, 0.28f, 1f)), 1.15f)
                    : MeshKit.PatrolBoat(b.Boat),
                _ => def.Id == ContentDb.Veteran.Id ? MeshKit.Interceptor(false, b.Veteran)
                    : MeshKit.Interceptor(escort, b.Interceptor)
            };
        var v = Wrap(visual);
        v.Archetype = a;
        v.Variant = def.Id;
        AddChild(visual);
        return v;
    }

    /// <summary>
    /// Only the Visual child is scaled, so Root position and rotation are unaffected.
    /// </summary>
    private static Node3D Scaled(Node3D n, float s) {
        n.GetNode<Node3D>("Visual").Scale = Vector3.One * s;
        return n;
    }

    /// <summary>
    /// Hides the view and marks it unbound before pooling it. The stack for a variant is created
    /// the first time one of its views is released.
    /// </summary>
    private void Release(View v) {
        v.Root.Visible = false;
        v.Generation = -1;
        if (!_free.TryGetValue(v.Variant, out var stack)) _free[v.Variant] = stack = new Stack<View>();
        stack.Push(v);
    }

    /// <summary>
    /// Pops a pooled view of this exact definition Id if one exists; otherwise it builds a new one,
    /// so the pool can grow past the pre-built count.
    /// </summary>
    private View Acquire(EnemyDefinition def) =>
        _free.TryGetValue(def.Id, out var stack) && stack.Count > 0 ? stack.Pop() : Create(def);

    private static void SetFlash(View v, bool on, Material m, float spriteStrength = 0.65f) {
        foreach (var mesh in v.Meshes) Flash(mesh, on, m, spriteStrength);
    }

    // Hit flash for anything the renderer may have turned into a sprite: the sprite shader adds
    // its own brightening, a mesh keeps the plain overlay tint.
    public static void Flash(MeshInstance3D mesh, bool on, Material overlay, float spriteStrength = 0.65f)
    {
        // A sprite gets a per-instance shader parameter (0 turns it off). A mesh has its overlay
        // swapped in, or cleared to null.
        if (SpriteKit.IsSprite(mesh)) mesh.SetInstanceShaderParameter("flash", on ? spriteStrength : 0f);
        else mesh.MaterialOverlay = on ? overlay : null;
    }

    private static void SetTransparency(View v, float t) {
        foreach (var mesh in v.Meshes) mesh.Transparency = t;
    }

    public float BossDrift { set => _boss.Drift = value; }

    /// <summary>
    /// The restore serial is read before the outro check, so a restore during the outro is consumed
    /// and will not cause a snap later.
    /// </summary>
    public void Update(MissionSession s, float alpha, double time, float dt) {
        bool snap = s.RestoreSerial != _restoreSerial;
        _restoreSerial = s.RestoreSerial;
        if (Outro)
        {
            var p = _player;
            p.Root.Visible = true;
            p.Root.Transform = _outroPose;
            // Clears the bob and bank that UpdatePlayer left on Visual, so the outside pose is the
            // only transform shown.
            p.Visual.Rotation = Vector3.Zero;
            p.Visual.Position = Vector3.Zero;
            if (p.Prop is not null) p.Prop.Visible = _outroProp;
            SetTransparency(p, 0f);
            _boss.UpdateView(s, alpha, time, dt);
            return;
        }
        UpdatePlayer(s, alpha, time, dt);
        UpdateEnemies(s, alpha, time, snap, dt);
        UpdatePickups(s, alpha, time);
        _boss.UpdateView(s, alpha, time, dt);
    }

    private void UpdatePlayer(MissionSession s, float alpha, double time, float dt) {
        var p = s.Player; var v = _player;
        v.Root.Visible = p.Alive ;
        if (!p.Alive) return;
        v.Root.Position = CombatSpace.ToWorld(Vec2.Lerp(p.Prev, p.Pos, alpha));
        // Target bank is lateral speed as a fraction of tuning speed, times 0.6; moving right at
        // full speed gives -0.6 rad. The smoothing factor 1 - exp(-12·dt) is about 0.18 at 60 fps,
        // which keeps it frame-rate independent.
        float bank = -p.Velocity.X / s.Tuning.Speed * 0.6f;
        _playerBank = Mathf.Lerp(_playerBank, bank, 1f - Mathf.Exp(-dt * 12f));
        float roll = 0f;
        if (p.RollTick >= 0)
        {
            // Progress through the roll includes alpha for sub-tick smoothness. The ease-out
            // 1-(1-f)² turns f = 0.5 into 0.75 of a full turn, and a negative RollDir spins in the
            // positive direction.
            float f = Mathf.Clamp((p.RollTick + alpha) / s.Tuning.RollTotalTicks, 0f, 1f);
            roll = Mathf.Tau * (1f - (1f - f) * (1f - f)) * (p.RollDir < 0 ? 1 : -1);
        }
        v.Visual.Rotation = new Vector3(0f, 0f, _playerBank + roll);
        v.Visual.Position = new Vector3(0f, 0.08f * Mathf.Sin((float)time * 2.3f), 0f);
        if (v.Prop is not null) v.Prop.Visible = true;
        // Weapon level shown by which nose piece is visible.
        if (v.Levels is not null)
        {
            // Maps weapon level onto the nose pieces with integer division. With 3 pieces and
            // MaxLevel 5: level 1 → 1, level 3 → 1+6/5 = 2, level 5 → 1+12/5 = 3.
            int shown = Math.Clamp(1 + (p.WeaponLevel - 1) * v.Levels.Length / p.Weapon.MaxLevel, 1, v.Levels.Length);
            for (int i = 0; i < v.Levels.Length; i++) v.Levels[i].Visible = i == shown - 1;
            // Prop length flickers quickly around 0.8 and gets an extra 0.3 while forward velocity
            // is above 1.
            if (v.Prop is not null) v.Prop.Scale = new Vector3(1f, 1f, 0.8f + 0.25f * Mathf.Sin((float)time * 40f) + (p.Velocity.Y > 1f ? 0.3f : 0f));
        }
        // Big immunity flickers fast so the zero-damage state is unmistakable at a glance.
        bool immune = p.HasGeneralImmunity;
        // During immunity, transparency swings between 0.1 and 0.6; otherwise the ship is fully
        // opaque.
        SetTransparency(v, immune ? 0.35f + 0.25f * Mathf.Sin((float)time * 9f) : 0f);
    }

    private void UpdateEnemies(MissionSession s, float alpha, double time, bool snap, float dt) {
        var slots = s.Enemies.Slots;
        for (int i = 0; i < slots.Length; i++)
        {
            ref var e = ref slots[i];
            var v = _bound[i];
            // On a snap, every bound view is released, including those of active slots, so they
            // are rebound fresh below.
            if (!e.Active || snap)
            {
                if (v is not null) { Release(v); _bound[i] = null; }
                if (!e.Active) continue;
                v = null;
            }
            // A slot reused by a new spawn shows up as a different generation or definition Id,
            // and the old view goes back to its own variant stack.
            if (v is not null && (v.Generation != e.Id.Generation || v.Variant != e.Def.Id)) { Release(v); v = null; }
            // New bindings start with zero bank so they don't inherit the previous owner's tilt.
            if (v is null) { v = Acquire(e.Def); v.Generation = e.Id.Generation; v.Bank = 0f; v.Root.Visible = true; _bound[i] = v; }
            var pos = Vec2.Lerp(e.Prev, e.Pos, alpha);
            if (e.Surface)
            {
                // Ground targets sit on the floor and only pivot their turret to the simulation facing.
                v.Root.Position = CombatSpace.ProjectedToHeight(pos, -5.75f);
                v.Root.Rotation = Vector3.Zero;
                if (v.Turret is not null) v.Turret.Rotation = new Vector3(0, CombatSpace.YawFromFacing(e.Facing), 0);
                // Adding the slot index to the phase keeps neighbouring ground targets from
                // swaying in step.
                v.Visual.Rotation = new Vector3(0.03f * Mathf.Sin((float)time * 1.7f + i), 0f, 0.04f * Mathf.Sin((float)time * 1.3f + i));
            }
            else
            {
                v.Root.Position = CombatSpace.ToWorld(pos);
                float yaw = CombatSpace.YawFromFacing(e.Facing);
                // The difference is measured against last frame's yaw before it is overwritten,
                // and wrapped into [-π, π]. A 0.1 rad turn targets a bank of -0.6, which lerps in
                // by 0.15 per frame.
                float diff = Mathf.Wrap(yaw - v.Root.Rotation.Y, -Mathf.Pi, Mathf.Pi);
                v.Bank = Mathf.Lerp(v.Bank, Mathf.Clamp(-diff * 6f, -0.8f, 0.8f), 0.15f);
                v.Root.Rotation = new Vector3(0f, yaw, 0f);
                // Extra roll from sideways velocity applies only to interceptors and strafers, and
                // more weakly to mini-bosses.
                float strafeBank = e.Def.Archetype == EnemyArchetype.Interceptor || e.Def.Archetype == EnemyArchetype.Strafer ? e.Vel.X * -0.04f
                    : e.Def.Archetype == EnemyArchetype.MiniBoss ? e.Vel.X * -0.025f : 0f;
                v.Visual.Rotation = new Vector3(0f, 0f, v.Bank + strafeBank);
            }
            // Individual gun nodes aim at the player rather than following the hull rotation.
            if (v.Turrets.Length > 0 && s.Player.Alive)
            {
                var origin = v.Root.GlobalPosition;
                foreach (var gun in v.Turrets)
                {
                    // Converts each gun's world offset from the hull back into the sim plane
                    // (world Z becomes negative sim Y) to find the vector from that gun to the
                    // player.
                    var delta = gun.GlobalPosition - origin;
                    var to = s.Player.Pos - (pos + new Vec2(delta.X, -delta.Z));
                    gun.GlobalRotation = new Vector3(0f, CombatSpace.YawFromFacing(MathF.Atan2(to.X, -to.Y)), 0f);
                }
            }
            // Below half health, a boss-flagged enemy emits smoke with a chance of dt·9 per frame,
            // about 0.15 at 60 fps. 40% of those also spawn fire.
            if (e.Def.Boss && e.Health < e.Def.Health * 0.5f && GD.Randf() < dt * 9f)
            {
                var p = v.Root.GlobalPosition + new Vector3((float)GD.RandRange(-2d, 2d), 0.6f, (float)GD.RandRange(-1d, 1d));
                _fx.Smoke(p, 1.3f);
                if (GD.Randf() < 0.4f) _fx.Fire(p, 1f);
            }
            if (v.Telegraph is not null) v.Telegraph.Visible = e.State == EnemyState.Telegraph;
            // Swaps to the damaged art below half the definition's health; this only applies when
            // the visual has both a Damaged and a Sprite node.
            if (v.Damaged is not null && v.Normal is not null)
            {
                bool hurt = e.Health < e.Def.Health * 0.5f;
                v.Damaged.Visible = hurt;
                v.Normal.Visible = !hurt;
            }
            // Boss-flagged enemies flash with the dimmer material and a sprite strength of 0.18
            // instead of 0.65.
            SetFlash(v, e.HitFlashTicks > 0, e.Def.Boss ? _bossFlashMat : _flashMat, e.Def.Boss ? 0.18f : 0.65f);
        }
    }

    private void UpdatePickups(MissionSession s, float alpha, double time) {
        for (int i = 0; i < s.Pickups.Length; i++) {
            ref var p = ref s.Pickups[i]; var v = _pickups[i];
            // Pickup views are never pooled; each index just shows or hides with its sim pickup.
            v.Root.Visible = p.Active;
            if (!p.Active) continue;
            v.Root.Position = CombatSpace.ToWorld(Vec2.Lerp(p.Prev, p.Pos, alpha));
            // Letter/colour match the pickup: P power, S shield, B bomb.
            if (v.Root.GetNodeOrNull<Label3D>("Letter") is { } letter)
            {
                letter.Text = p.Kind switch { PickupKind.Shield => "S", PickupKind.Bomb => "B", _ => "P" };
                letter.Modulate = p.Kind switch { PickupKind.Shield => new Color(0.55f, 0.9f, 1f), PickupKind.Bomb => new Color(1f, 0.45f, 0.4f), _ => new Color(0.6f, 1f, 0.65f) };
            }
            // The body material is reassigned every frame from the pickup kind, since a pickup
            // slot's kind can change between activations.
            if (v.Visual.GetNodeOrNull<MeshInstance3D>("Body") is { } body) body.MaterialOverride = MeshKit.PickupMat((int)p.Kind);
            v.Visual.Rotation = new Vector3((float)time * 2.5f, (float)time * 1.3f, 0f);
        }
    }
}
