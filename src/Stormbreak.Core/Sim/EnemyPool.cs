namespace Stormbreak.Core.Sim;

// Fixed-size, allocation-free enemy pool. A full pool discards the
// new spawn and counts it.
public sealed class EnemyPool
{
    public readonly Enemy[] Slots;
    public int OverflowCount { get; private set; }
    public int ActiveCount { get; private set; }

    public EnemyPool(int capacity)
    {
        Slots = new Enemy[capacity];
        // Generation 0 is never handed out by Allocate, which counts from 1.
        for (var i = 0; i < capacity; i++) Slots[i] = new Enemy { Id = new EntityId(i, 0) };
    }

    /// <summary>
    /// One counter for all slots. ReleaseAll does not reset it, so a generation is never reused.
    /// </summary>
    private int _nextGeneration = 1;

    // Returns the first free slot, marked active and generation-bumped so any
    // stale handle to this slot's previous occupant fails the check.
    public Enemy? Allocate()
    {
        // Linear scan, so the lowest free index is reused first.
        for (var i = 0; i < Slots.Length; i++)
        {
            var e = Slots[i];
            if (e.Active) continue;
            e.Id = new EntityId(i, _nextGeneration++);
            e.Active = true;
            ActiveCount++;
            return e;
        }
        OverflowCount++;
        return null;
    }

    public void Release(Enemy e)
    {
        // Releasing twice is a no-op, which keeps ActiveCount from being decremented twice.
        if (!e.Active) return;
        e.Active = false;
        ActiveCount--;
    }

    // True when the handle points at a slot still holding this exact occupant.
    public bool IsCurrent(EntityId id) =>
        id.Index >= 0 && id.Index < Slots.Length
        && Slots[id.Index].Active && Slots[id.Index].Id.Generation == id.Generation;

    public void ReleaseAll()
    {
        // Generations are not bumped here. Stale handles fail IsCurrent through Active until the
        // slot is reallocated.
        foreach (var e in Slots) e.Active = false;
        ActiveCount = 0;
    }

    // Counts the active enemies spawned by the given section.
    public int CountAlive(int sectionSerial)
    {
        int n = 0;
        foreach (var e in Slots)
            if (e.Active && e.SectionSerial == sectionSerial) n++;
        return n;
    }
}
