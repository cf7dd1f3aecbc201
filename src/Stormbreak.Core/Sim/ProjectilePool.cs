/*
 * Stores one faction's projectiles as parallel arrays, so an index addresses the same projectile
 * in every array. Spawn appends at Count, Integrate moves each live entry and flags expired or
 * off-field ones, and Kill flags entries directly. Retire then compacts the arrays. Flagged
 * entries stay in place until Retire runs.
 */
using Stormbreak.Core.Content;
using Stormbreak.Core.Math;

namespace Stormbreak.Core.Sim;

/// <summary>Pool of same-faction projectiles: dense arrays with deterministic swap-removal.
/// Spawns beyond the capacity are counted as overflow.</summary>
public sealed class ProjectilePool
{
    public readonly int Capacity;
    public readonly Faction Faction;

    public int Count { get; private set; }
    public int OverflowCount { get; private set; }
    public int PeakCount { get; private set; }

    public readonly Vec2[] Pos, Prev, Vel;
    public readonly float[] Radius, Damage;
    public readonly ProjectileStyle[] Style;
    public readonly int[] Life;
    public readonly bool[] Dead;
    public readonly TargetCategory[] TargetMask;

    public ProjectilePool(Faction faction, int capacity)
    {
        Faction = faction;
        Capacity = capacity;
        Pos = new Vec2[capacity]; Prev = new Vec2[capacity]; Vel = new Vec2[capacity];
        Radius = new float[capacity]; Damage = new float[capacity];
        Style = new ProjectileStyle[capacity]; Life = new int[capacity];
        Dead = new bool[capacity]; TargetMask = new TargetCategory[capacity];
    }

    public bool Spawn(Vec2 pos, Vec2 vel, float radius, float damage, ProjectileStyle style, TargetCategory mask, int lifeTicks = 720)
    {
        // A full pool drops the spawn and reports false, with nothing stored.
        if (Count >= Capacity) { OverflowCount++; return false; }
        int i = Count++;
        // Prev equals Pos at spawn, so the first interpolated frame starts at the spawn point.
        Pos[i] = pos; Prev[i] = pos; Vel[i] = vel;
        Radius[i] = radius; Damage[i] = damage; Style[i] = style; Life[i] = lifeTicks;
        Dead[i] = false; TargetMask[i] = mask;
        if (Count > PeakCount) PeakCount = Count;
        return true;
    }

    public void Integrate(float dt)
    {
        for (int i = 0; i < Count; i++)
        {
            Prev[i] = Pos[i];
            Pos[i] += Vel[i] * dt;
            // Life drops by one per call, so the default of 720 lasts 720 Integrate calls.
            // Projectiles also die once outside the playfield by more than 1.5.
            if (--Life[i] <= 0 || Playfield.IsOutside(Pos[i], 1.5f)) Dead[i] = true;
        }
    }

    public void Kill(int i) => Dead[i] = true;

    /// <summary>Removes dead entries by swapping with the last entry.</summary>
    public void Retire()
    {
        // i is not advanced after a swap, because the entry moved into slot i must be checked too.
        // Order is not kept, and indices held from before this call may point at different
        // projectiles afterwards.
        for (int i = 0; i < Count;)
        {
            if (!Dead[i]) { i++; continue; }
            int last = --Count;
            if (i != last)
            {
                Pos[i] = Pos[last]; Prev[i] = Prev[last]; Vel[i] = Vel[last];
                Radius[i] = Radius[last]; Damage[i] = Damage[last]; Style[i] = Style[last];
                Life[i] = Life[last]; Dead[i] = Dead[last]; TargetMask[i] = TargetMask[last];
            }
        }
    }

    /// <summary>Clears everything without touching overflow stats.</summary>
    public int ClearAll()
    {
        int cleared = Count;
        // Only Count is reset. Stale array contents are overwritten by later spawns, and
        // OverflowCount and PeakCount are kept.
        Count = 0;
        return cleared;
    }

    public void SnapInterpolation()
    {
        // Sets Prev to Pos for every live entry so the next frame shows no interpolated motion.
        for (int i = 0; i < Count; i++) Prev[i] = Pos[i];
    }
}
