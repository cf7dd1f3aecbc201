/*
 * Eases Value toward a 0–1 Target over BlendTicks using smoothstep, 3u²−2u³. SetTarget restarts
 * from the present Value, so retargeting mid-blend causes no jump.
 */
namespace Stormbreak.Core.Sim;

public sealed class WeatherState
{
    public float Value;
    public float From, Target;
    public int BlendTicks;
    public int Tick;

    public void SetTarget(float target, int blendTicks)
    {
        From = Value;
        Target = System.Math.Clamp(target, 0f, 1f);
        // A blend of 0 or less becomes 1 tick, which avoids dividing by zero and snaps on the next
        // Advance.
        BlendTicks = System.Math.Max(1, blendTicks);
        Tick = 0;
    }

    public void Advance()
    {
        if (Tick >= BlendTicks) { Value = Target; return; }
        Tick++;
        float u = Tick / (float)BlendTicks;
        float eased = u * u * (3 - 2 * u);
        Value = From + (Target - From) * eased;
    }
}
