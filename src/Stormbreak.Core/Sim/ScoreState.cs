/*
 * Tracks score with a chain multiplier between 1 and 4 in 0.1 steps, and keeps separate totals for
 * kills, boss parts and bonuses. Chaining kills raise the multiplier and re-arm a 150-tick window.
 * Each Advance call counts that window down, then decays one step every 30 calls. BreakChain
 * resets it to 1.
 */
namespace Stormbreak.Core.Sim;

public sealed class ScoreState
{
    public long Score;
    public float Multiplier = 1f;
    public int ChainTimer;

    public const float MaxMultiplier = 4f;
    public const float MultiplierStep = 0.1f;
    public const int ChainWindowTicks = 150;
    public const int DecayIntervalTicks = 30;

    public long KillScore, BossScore, BonusScore;

    public void Reset()
    {
        Score = KillScore = BossScore = BonusScore = 0;
        Multiplier = 1f;
        ChainTimer = 0;
    }

    public long AwardKill(int baseScore, float rulesetScale, bool chains)
    {
        // The points use the multiplier from before this kill's increase. For example, base 100 at
        // ×1.5 and scale 1 gives 150, and the multiplier then becomes 1.6.
        long pts = (long)MathF.Round(baseScore * Multiplier * rulesetScale);
        Score += pts;
        KillScore += pts;
        if (chains)
        {
            Multiplier = MathF.Min(MaxMultiplier, Multiplier + MultiplierStep);
            ChainTimer = ChainWindowTicks;
        }
        return pts;
    }

    public long AwardBoss(int baseScore, float rulesetScale)
    {
        // Boss awards use the multiplier but never raise it or touch the chain timer.
        long pts = (long)MathF.Round(baseScore * Multiplier * rulesetScale);
        Score += pts;
        BossScore += pts;
        return pts;
    }

    public long AwardBonus(long pts)
    {
        Score += pts;
        BonusScore += pts;
        return pts;
    }

    /// <summary>Ticks down the chain window; when it lapses, drops one step per interval.</summary>
    public void Advance()
    {
        if (ChainTimer > 0) { ChainTimer--; return; }
        if (Multiplier <= 1f) return;
        // Drop one step per interval, then re-arm.
        Multiplier = MathF.Max(1f, Multiplier - MultiplierStep);
        ChainTimer = DecayIntervalTicks;
    }

    public void BreakChain()
    {
        Multiplier = 1f;
        ChainTimer = 0;
    }
}
