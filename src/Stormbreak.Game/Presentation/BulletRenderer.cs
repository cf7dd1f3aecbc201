/*
 * Draws enemy and player projectiles from a MissionSession as instances of two MultiMeshes of unit
 * quads, each turned by the camera basis. Setup must run before Update. It captures the camera
 * basis and chooses between sprite and SDF shaders. It also builds one child MultiMeshInstance3D
 * per side. Each Update reads the shot pools, interpolates positions by alpha, and writes a
 * transform, colour and custom data for every instance. It then sets the visible count to the pool
 * size. HighContrast forces the enemy side onto the SDF material and path, while the player side
 * ignores it.
 */
using Godot;
using Stormbreak.Core.Content;
using Stormbreak.Core.Math;
using Stormbreak.Core.Sim;

namespace Stormbreak.Game.Presentation;

/// <summary>
/// Two MultiMeshes (enemy/player) with per-instance shaders. On HDR-2D/ASTC, unshaded surfaces
/// are linear-clamped ≤1 — emissive glow only materialises in 2D → implicit glow required.
/// </summary>
public partial class BulletRenderer : Node3D
{
    /// <summary>
    /// Decided once in Setup. It is false when the atlas fails to load or the --sdf-bullets option
    /// is present.
    /// </summary>
    public bool Sprites { get; private set; }
    private MultiMesh _enemy = null!, _player = null!;
    private ShaderMaterial _enemySdf = null!, _enemySprite = null!;
    private Basis _cam;
    private bool _hc;
    public bool HighContrast
    {
        get => _hc;
        // The null check lets HighContrast be set before Setup. The value is only stored then, and
        // Setup reapplies it. The material chosen here must match the branch Update takes, which
        // uses the sprite material only when Sprites is true and high contrast is off.
        set { _hc = value; if (_enemy != null) ((QuadMesh)_enemy.Mesh).Material = Sprites && !value ? _enemySprite : _enemySdf; }
    }

    public void Setup(Camera3D camera, int enemyCapacity, int playerCapacity)
    {
        // Display-only: camera basis is fixed, so instance transforms are sim↔screen affine.
        _cam = camera.GlobalTransform.Basis;
        var atlas = SpriteKit.Texture("res://Art/Sprites/Bullets/bullets.png");
        Sprites = atlas != null && !Flow.Cmd.Has("--sdf-bullets");

        // Both enemy materials are built so HighContrast can swap between them later. Enemy
        // materials get render priority 10 and player materials get 0.
        _enemySdf = Material("res://Art/Shaders/bullet_enemy.gdshader", 10);
        _enemySprite = Material("res://Art/Shaders/bullet_sprite_enemy.gdshader", 10, atlas);
        var player = Sprites ? Material("res://Art/Shaders/bullet_sprite_player.gdshader", 0, atlas)
                             : Material("res://Art/Shaders/bullet_player.gdshader", 0);
        // Only the sprite player material receives this glow parameter.
        if (Sprites) player.SetShaderParameter("glow", 0.15f);

        _enemy = Build("EnemyBullets", Sprites ? _enemySprite : _enemySdf, enemyCapacity);
        _player = Build("PlayerBullets", player, playerCapacity);
        // Applies a HighContrast value stored before Setup, now that _enemy exists.
        HighContrast = _hc;
    }

    private static ShaderMaterial Material(string shader, int priority, Texture2D? atlas = null)
    {
        var m = new ShaderMaterial { Shader = GD.Load<Shader>(shader) } ; m.RenderPriority = priority;
        if (atlas != null) m.SetShaderParameter("atlas", atlas);
        return m;
    }

    private MultiMesh Build(string name, Material mat, int capacity)
    {
        // The instance count is fixed at capacity, so a pool larger than capacity would index past
        // it in Update. Nothing is drawn until the first Update raises VisibleInstanceCount from
        // 0.
        var mm = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = true,
            UseCustomData = true,
            Mesh = new QuadMesh { Size = Vector2.One, Material = mat },
            InstanceCount = capacity,
            VisibleInstanceCount = 0,
        };
        var node = new MultiMeshInstance3D { Name = name, Multimesh = mm, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        // A fixed box, x −17..17, y −2..2, z −24..24, so culling never depends on where the
        // instances were placed this frame.
        node.CustomAabb = new Aabb(new Vector3(-17, -2, -24), new Vector3(34, 4, 48));
        AddChild(node);
        return mm;
    }

    /// <summary>
    /// Needle and Flak have their own colours, and any other style falls to the last arm. hc picks
    /// brighter, more saturated variants.
    /// </summary>
    public static Color EnemyColor(ProjectileStyle s, bool hc = false) => s switch
    {
        ProjectileStyle.EnemyNeedle => hc ? new Color(1f, 0.85f, 0.1f) : new Color(1f, 0.42f, 0.12f),
        ProjectileStyle.EnemyFlak  => hc ? new Color(1f, 0.2f, 1f) : new Color(1f, 0.16f, 0.32f),
        _                      => hc ? new Color(1f, 0.3f, 0.95f) : new Color(1f, 0.24f, 0.62f),
    };

    // (u,v) in 1/6-cell on the atlas.
    private const float C = 1f / 6f;
    private enum Cell { Focus, Spread, Heavy, Needle, Orb, Flak, Count }
    /// <summary>
    /// Packs an atlas sub-rectangle into a Color as (u, v, width, height), with cells 1/6 wide in
    /// enum order. Round cells take the middle half of the height. For example, Flak (index 5,
    /// round) gives (0.833, 0.25, 0.167, 0.5), and Needle (3, not round) gives (0.5, 0, 0.167, 1).
    /// </summary>
    private static Color Rect(Cell c, bool round) => round ? new Color((int)c * C, 0.25f, C, 0.5f) : new Color((int)c * C, 0f, C, 1f);

    public void Update(MissionSession s, float alpha, double time)
    {
        // The enemy path follows the same condition as the material swap in HighContrast.
        if (Sprites && !_hc) UpdateEnemySprites(s, alpha, time); else UpdateEnemySdf(s, alpha, time);
        if (Sprites) UpdatePlayerSprites(s, alpha, time); else UpdatePlayerSdf(s, alpha);
    }

    // Enemy: round body + tangent needle shard + flak rune, each breathing ±7%.
    private void UpdateEnemySprites(MissionSession s, float alpha, double time)
    {
        var pool = s.EnemyShots;
        float t = (float)time;
        for (int i = 0; i < pool.Count; i++)
        {
            var pos = Vec2.Lerp(pool.Prev[i], pool.Pos[i], alpha);
            float r = pool.Radius[i];
            // The i·1.7 phase offset keeps shots from pulsing in step.
            float breathe = 1f + 0.07f * Mathf.Sin(t * 15f + i * 1.7f);
            Basis basis; Color cd; Vector3 wp = CombatSpace.ToWorld(pos, 0.05f);
            switch (pool.Style[i])
            {
                case ProjectileStyle.EnemyNeedle:
                {
                    // Subtracting π/2 turns the quad's local +Y onto the velocity. Velocity (0,1)
                    // gives atan2 = π/2, so ang = 0.
                    var v = pool.Vel[i]; float ang = Mathf.Atan2(v.Y, v.X) - Mathf.Pi * 0.5f;
                    // Radius 0.2 at breathe 1 gives L = 1.24, drawn 0.62 wide.
                    float L = r * 6.2f * breathe;
                    basis = _cam * new Basis(Vector3.Back, ang).Scaled(new Vector3(L * 0.5f, L, 1));
                    // Body end on the sim point.
                    var up = basis.Y.Normalized(); wp -= up * L * 0.14f; cd = Rect(Cell.Needle, false);
                    break;
                }
                case ProjectileStyle.EnemyFlak:
                {
                    float size = r * 3.1f * breathe;
                    // Spins at 2.5 rad/s, offset by index.
                    basis = _cam * new Basis(Vector3.Back, t * 2.5f + i).Scaled(new Vector3(size, size, 1));
                    cd = Rect(Cell.Flak, true); break;
                }
                default:
                {
                    float size = r * 4.4f * breathe;
                    // Orbs only face the camera and are never rotated.
                    basis = _cam.Scaled(new Vector3(size, size, 1));
                    cd = Rect(Cell.Orb, true); break;
                }
            }
            _enemy.SetInstanceTransform(i, new Transform3D(basis, wp));
            // Colour stays white in sprite mode; the shot's look comes from the atlas cell in
            // custom data.
            _enemy.SetInstanceColor(i, Colors.White);
            _enemy.SetInstanceCustomData(i, cd);
        }
        _enemy.VisibleInstanceCount = pool.Count;
    }

    // Player: focus, spread and heavy cells; implicit glow 0.15 set in Setup.
    private void UpdatePlayerSprites(MissionSession s, float alpha, double time)
    {
        var pool = s.PlayerShots;
        // One flicker value, ranging from 0.84 to 1.0, is shared by all player shots this frame.
        float flick = 0.92f + 0.08f * Mathf.Sin((float)time * 40f);
        for (int i = 0; i < pool.Count; i++)
        {
            var pos = Vec2.Lerp(pool.Prev[i], pool.Pos[i], alpha);
            var v = pool.Vel[i]; float ang = Mathf.Atan2(v.Y, v.X) - Mathf.Pi * 0.5f;
            bool spread = pool.Style[i] == ProjectileStyle.PlayerSpread;
            // Heavy means not spread and damage of at least 1.3. Charge grows 0.9 per damage point
            // above 1, so damage 1.2 gives 1.18, and a focus shot becomes about 2.07 by 0.59.
            float dmg = pool.Damage[i]; bool heavy = !spread && dmg >= 1.3f;
            float charge = 1f + Mathf.Max(0f, dmg - 1f) * 0.9f;
            Cell cell; float length, width;
            if (spread) { length = 1.25f; width = 0.5f; cell = Cell.Spread; }
            else if (!heavy) { length = 1.75f * charge; width = 0.5f * charge; cell = Cell.Focus; }
            else { length = 2.1f; width = 0.42f; cell = Cell.Heavy; }
            // The X scale is width times length, so width is a fraction of length. A spread shot
            // is 0.625 wide and 1.25 long.
            var basis = _cam * new Basis(Vector3.Back, ang).Scaled(new Vector3(length * width, length, 1));
            // Player quads sit at −0.05, below enemies at +0.05. They are pulled back 36% of their
            // length along their heading.
            var wp = CombatSpace.ToWorld(pos, -0.05f); var up = basis.Y.Normalized(); wp -= up * length * 0.36f;
            _player.SetInstanceTransform(i, new Transform3D(basis, wp));
            _player.SetInstanceColor(i, new Color(flick, flick, flick));
            _player.SetInstanceCustomData(i, Rect(cell, false));
        }
        _player.VisibleInstanceCount = pool.Count;
    }

    private void UpdateEnemySdf(MissionSession s, float alpha, double time)
    {
        var pool = s.EnemyShots;
        // Unlike the sprite path, every shot breathes in phase, at ±6%.
        float breathe = 1f + 0.06f * Mathf.Sin((float)time * 14f);
        float hcScale = _hc ? 1.2f : 1f;
        for (int i = 0; i < pool.Count; i++)
        {
            var pos = Vec2.Lerp(pool.Prev[i], pool.Pos[i], alpha);
            var style = pool.Style[i];
            float diameter = pool.Radius[i] * 2f;
            // Radius 0.2 gives diameter 0.4 and drawLen 0.7. A needle then becomes 0.42 wide by
            // 1.19 long, or 20% larger in high contrast.
            float drawLen = diameter * 1.75f * hcScale * breathe;
            float drawW = drawLen, angle = 0f;
            if (style == ProjectileStyle.EnemyNeedle)
            {
                var v = pool.Vel[i];
                angle = Mathf.Atan2(v.Y, v.X) - Mathf.Pi * 0.5f;
                drawW = drawLen * 0.6f; drawLen = drawLen * 1.7f;
            }
            var basis = _cam * new Basis(Vector3.Back, angle).Scaled(new Vector3(drawW, drawLen, 1));
            _enemy.SetInstanceTransform(i, new Transform3D(basis, CombatSpace.ToWorld(pos, 0.05f)));
            _enemy.SetInstanceColor(i, EnemyColor(style, _hc));
            // The SDF shader receives the drawn size in custom data instead of an atlas rectangle.
            _enemy.SetInstanceCustomData(i, new Color(drawW, drawLen, 0f, 0f));
        }
        _enemy.VisibleInstanceCount = pool.Count;
    }

    private void UpdatePlayerSdf(MissionSession s, float alpha)
    {
        var pool = s.PlayerShots;
        for (int i = 0; i < pool.Count; i++)
        {
            var pos = Vec2.Lerp(pool.Prev[i], pool.Pos[i], alpha);
            var v = pool.Vel[i];
            float angle = Mathf.Atan2(v.Y, v.X) - Mathf.Pi * 0.5f;
            bool spread = pool.Style[i] == ProjectileStyle.PlayerSpread;
            // Sizes are fixed and do not depend on damage, unlike the sprite path.
            var size = spread ? new Vector2(0.42f, 1f) : new Vector2(0.36f, 1.5f);
            var basis = _cam * new Basis(Vector3.Back, angle).Scaled(new Vector3(size.X, size.Y, 1));
            _player.SetInstanceTransform(i, new Transform3D(basis, CombatSpace.ToWorld(pos, -0.05f)));
            _player.SetInstanceColor(i, spread ? new Color(0.35f, 1f, 0.6f) : new Color(0.4f, 0.75f, 1f));
            _player.SetInstanceCustomData(i, new Color(size.X, size.Y, 0f, 0f));
        }
        // Instances past pool.Count keep stale data but are hidden by this count.
        _player.VisibleInstanceCount = pool.Count;
    }
}
