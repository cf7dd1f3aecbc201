/*
 * Converts at a fixed 60 ticks per second. FromSeconds rounds to the nearest tick and clamps
 * negative results to 0, so 0.51 s becomes 31 ticks.
 */
namespace Stormbreak.Core.Sim;

public static class Ticks
{
    public const int PerSecond = 60;
    public const float Step = 1f / PerSecond;

    public static int FromSeconds(float seconds) => System.Math.Max(0, (int)MathF.Round(seconds * PerSecond));
    public static float ToSeconds(int ticks) => ticks / (float)PerSecond;
}
