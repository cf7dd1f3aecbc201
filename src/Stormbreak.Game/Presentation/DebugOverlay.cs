/*
 * Draws collision outlines for the player, active enemies, boss components, every shot and the
 * playfield border as a line mesh rebuilt on each Draw call. _Ready must run first, since it
 * creates the mesh and material. Draw opens one Lines surface, and Circle, Shape and Line append
 * vertex pairs to it, so they only work between its SurfaceBegin and SurfaceEnd. Positions are
 * blended from previous to current by alpha.
 */
using Godot;
using Stormbreak.Core.Math;
using Stormbreak.Core.Sim;

namespace Stormbreak.Game.Presentation;

public partial class DebugOverlay : MeshInstance3D {
	ImmediateMesh _im = null!;
	public bool Enabled { get; set; }

	public override void _Ready() {
		_im = new ImmediateMesh();
		this.Mesh = _im;
		this.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
		var m = new StandardMaterial3D();
		m.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
		m.VertexColorUseAsAlbedo = true;
		// Without depth testing the outlines show through scene geometry; alpha transparency
		// blends the half-transparent colors.
		m.NoDepthTest = true;
		m.RenderPriority = 20;
		m.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
		this.MaterialOverride = m;
	}

	/// <summary>
	/// Approximates a circle with seg chords of two vertices each; with seg 16 the last chord ends
	/// at angle Tau, closing the loop.
	/// </summary>
	void Circle(Vec2 c, float r, Color col, int seg = 16) {
		for (int i = 0; i < seg; i++) {
			float a0 = Mathf.Tau * i / seg, a1 = Mathf.Tau * (i + 1) / seg;
			_im.SurfaceSetColor(col); _im.SurfaceAddVertex(CombatSpace.ToWorld(c + new Vec2(Mathf.Cos(a0), Mathf.Sin(a0)) * r, 0.1f));
			_im.SurfaceSetColor(col); _im.SurfaceAddVertex(CombatSpace.ToWorld(c + new Vec2(Mathf.Cos(a1), Mathf.Sin(a1)) * r, 0.1f));
		}
	}

	void Shape(Vec2 c, in HitShape s, Color col) {
		if (s.Kind == ShapeKind.Circle) {
			Circle(c, s.Radius, col);
			return;
		}
		// capsule: two caps + connector
		var a = c - s.Axis * s.HalfLength;
		var b = c + s.Axis * s.HalfLength;
		Circle(a, s.Radius, col);
		Circle(b, s.Radius, col);
		// Perpendicular to the axis, scaled by the radius: axis (1,0) and radius 2 give (0,2), so
		// both lines touch both caps.
		var n = new Vec2(-s.Axis.Y, s.Axis.X) * s.Radius;
		Line(a + n, b + n, col);
		Line(a - n, b - n, col);
	}

	void Line(Vec2 a, Vec2 b, Color col) {
		_im.SurfaceSetColor(col); _im.SurfaceAddVertex(CombatSpace.ToWorld(a, 0.1f));
		_im.SurfaceSetColor(col); _im.SurfaceAddVertex(CombatSpace.ToWorld(b, 0.1f));
	}

	public void Draw(MissionSession s, float alpha) {
		_im.ClearSurfaces();
		// Clearing before this check leaves a disabled overlay empty instead of showing the last
		// frame.
		if (!Enabled) return;
		_im.SurfaceBegin(Mesh.PrimitiveType.Lines);
		var p = s.Player;
		var pp = Vec2.Lerp(p.Prev, p.Pos, alpha);
		Circle(pp, s.Tuning.HitRadius, new Color(0.2f, 1f, 0.3f));
		Circle(pp, s.Tuning.BodyRadius, new Color(1f, 1f, 0.2f, 0.5f));
		foreach (var e in s.Enemies.Slots) if (e.Active) {
				var ep = Vec2.Lerp(e.Prev, e.Pos, alpha);
				Shape(ep, e.Def.Shape, e.Surface ? new Color(1f, 0.6f, 0.1f) : new Color(1f, 0.2f, 0.2f));
			}
		if (s.Boss.Solid) foreach (var c in s.Boss.Components) if (!c.Destroyed) {
					var cp = Vec2.Lerp(s.Boss.Prev, s.Boss.Pos, alpha) + c.Offset;
					Shape(cp, c.Shape, c.Vulnerable ? new Color(1f, 0.2f, 1f) : new Color(.6f, .6f, .7f));
				}
		var enemyShots = s.EnemyShots;
		for (int i = 0; i < enemyShots.Count; i++) Circle(Vec2.Lerp(enemyShots.Prev[i], enemyShots.Pos[i], alpha), enemyShots.Radius[i], new Color(1, .9f, .2f), 8);
		var playerShots = s.PlayerShots;
		for (int i = 0; i < playerShots.Count; i++) Circle(Vec2.Lerp(playerShots.Prev[i], playerShots.Pos[i], alpha), playerShots.Radius[i], new Color(.3f, .9f, 1f, 0.7f), 6);
		var gl = new Color(1f, 1f, 1f, 0.4f);
		// The border spans ±HalfWidth by ±HalfHeight around the origin.
		float w = Playfield.HalfWidth, hh = Playfield.HalfHeight;
		Line(new Vec2(-w, -hh), new Vec2(w, -hh), gl); Line(new Vec2(w, -hh), new Vec2(w, hh), gl);
		Line(new Vec2(w, hh), new Vec2(-w, hh), gl); Line(new Vec2(-w, hh), new Vec2(-w, -hh), gl);
		_im.SurfaceEnd();
	}
}
