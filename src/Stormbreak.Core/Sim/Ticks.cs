namespace Stormbreak.Core.Sim;

public static class Ticks
{
    public const int Rate = 60;
    public const float Dt = 1f / 60f;
    public const int PerSecond = Rate;
    public const float Step = Dt;

    public static int FromSeconds(float seconds) => System.Math.Max(0, (int)MathF.Round(seconds * Rate));
    public static float ToSeconds(int ticks) => ticks / (float)Rate;
}
