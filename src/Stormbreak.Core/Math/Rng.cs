namespace Stormbreak.Core.Math;

/// <summary>
/// Deterministic random stream (SplitMix64). A value type, so copying it into a checkpoint
/// and back resumes the very same sequence. Each named stream of one seed is independent.
/// </summary>
public struct Rng
{
    /// <summary>
    /// This field is the whole stream state, so two copies of one Rng produce identical sequences
    /// from then on.
    /// </summary>
    private ulong _state;

    public static Rng Stream(ulong seed, string name)
    {
        ulong h = 1469598103934665603UL; // FNV-1a of the stream name
        foreach (char ch in name) { h ^= ch; h *= 1099511628211UL; }
        // The name hash separates streams that share a seed.
        var rng = new Rng { _state = seed ^ h };
        // One output is discarded, so the first value returned has been through an extra mixing
        // step.
        rng.NextULong();
        return rng;
    }

    public ulong NextULong()
    {
        // The state advances by a fixed step, and each output depends only on the new state.
        ulong z = _state += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>Uniform in [0, 1).</summary>
    public float NextFloat() => (NextULong() >> 40) * (1f / (1 << 24));

    /// <summary>Uniform in [min, max).</summary>
    public float Range(float min, float max) => min + (max - min) * NextFloat();

    /// <summary>Uniform integer in [min, max); min when the range is empty.</summary>
    public int Range(int min, int max) => max > min ? min + (int)(NextULong() % (ulong)(max - min)) : min;
}
