/*
 * Builds one PlayerCommand per call that always fires, steers sideways toward a chosen target and
 * vertically toward HoldV, and sidesteps nearby enemy shots. A vulnerable boss component overrides
 * the enemy target. Shot danger uses each shot's closest approach to the player's current
 * position. Rolling and bombing are triggered only when a shot is about to pass very close.
 */
using Stormbreak.Core.Math;

namespace Stormbreak.Core.Sim;

public sealed class Autopilot
{
    public float HoldV { get; set; } = -10f;
    public bool UseBombs { get; set; } = true;
    public bool Dodge { get; set; } = true;

    public PlayerCommand Next(MissionSession s)
    {
        var cmd = new PlayerCommand { Fire = true };
        var pl = s.Player;
        if (!pl.Alive) return cmd;

        float targetU = pl.Pos.X;
        float best = float.MaxValue;
        foreach (var e in s.Enemies.Slots)
        {
            // Only enemies between V 16 and one unit above the player count; the score adds 0.3
            // per unit of height, so an enemy 2 across at V 2 (2.6) beats one straight ahead at V
            // 10 (3.0).
            if (!e.Active || e.Pos.Y > 16f || e.Pos.Y < pl.Pos.Y + 1f) continue;
            float score = MathF.Abs(e.Pos.X - pl.Pos.X) + e.Pos.Y * 0.3f;
            if (score < best) { best = score; targetU = e.Pos.X; }
        }
        if (s.Boss.Solid)
            foreach (var bc in s.Boss.Components)
                if (bc.Vulnerable) { targetU = s.Boss.WorldPos(bc).X; break; }

        Vec2 repelV = Vec2.Zero;
        bool dangerClose = false;
        var shots = s.EnemyShots;
        for (int i = 0; i < shots.Count && Dodge; i++)
        {
            var rel = shots.Pos[i] - pl.Pos;
            if (rel.LengthSquared > 12f) continue;
            var relVel = shots.Vel[i];
            // A positive t means the shot is closing. tc is its time to closest approach, capped
            // at 0.6, with the divisor floored to avoid dividing by zero.
            float t = -Vec2.Dot(rel, relVel);
            if (t <= 0) continue;
            float tc = MathF.Min(t / MathF.Max(relVel.LengthSquared, 1e-3f), 0.6f);
            var cpa = rel + relVel * tc;
            if (cpa.LengthSquared < 0.8f)
            {
                var perp = new Vec2(-relVel.Y, relVel.X).Normalized();
                // Flipping makes the push point away from where the shot will pass; weight runs
                // from about 6.7 at tc 0 to 1.33 at tc 0.6.
                if (Vec2.Dot(perp, cpa) > 0) perp = -perp;
                repelV += perp * (1f / (0.15f + tc));
                if (tc < 0.12f && cpa.LengthSquared < 0.3f) dangerClose = true;
            }
        }

        var move = new Vec2(System.Math.Clamp((targetU - pl.Pos.X) * 0.8f, -1f, 1f),
                            System.Math.Clamp((HoldV - pl.Pos.Y) * 0.8f, -1f, 1f));
        if (repelV != Vec2.Zero) move = move * 0.4f + repelV.Normalized();
        cmd.Move = move.LimitLength(1f);
        cmd.RollPressed = dangerClose && pl.RollCooldown == 0;
        // The bomb is a fallback for when the roll is still cooling down.
        cmd.BombPressed = UseBombs && dangerClose && pl.Armour <= 1
                          && pl.Bombs > 0 && pl.RollCooldown > 0 && !pl.HasGeneralImmunity;
        return cmd;
    }
}
