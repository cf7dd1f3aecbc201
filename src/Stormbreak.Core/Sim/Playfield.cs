using Stormbreak.Core.Math;

namespace Stormbreak.Core.Sim;

/// <summary>The playable region (24 × 32 units), origin at the centre.</summary>
public static class Playfield
{
    public const float Width  = 24f;
    public const float Height = 32f;
    public const float HalfWidth  = Width  / 2f;
    public const float HalfHeight = Height / 2f;

    /// <summary>Player limits inside the play region (ship centre).</summary>
    public const float PlayerMinU = -11.2f;
    /// <summary>
    /// The ship centre stays 0.8 units inside each side edge (half width 12).
    /// </summary>
    public const float PlayerMaxU =  11.2f;
    public const float PlayerMinV = -14.4f;
    /// <summary>
    /// The top limit leaves 4 units below the top edge at 16; the bottom limit sits 1.6 above -16.
    /// </summary>
    public const float PlayerMaxV =  12.0f;

    /// <summary>
    /// Spawn row is 1.5 above the top edge, so new spawns start out of view.
    /// </summary>
    public const float SpawnV  = 17.5f;
    public const float RetireMargin = 4f;

    /// <summary>Everything outside this box (plus margin) is culled.</summary>
    public static bool IsOutside(Vec2 p, float margin)
        => p.X < -HalfWidth - margin || p.X > HalfWidth + margin ||
           p.Y < -HalfHeight - margin || p.Y > HalfHeight + margin;

    /// <summary>
    /// Pad 0 counts points exactly on the edge as visible.
    /// </summary>
    public static bool IsVisible(Vec2 p, float pad = 0f) => !IsOutside(p, pad);
}
