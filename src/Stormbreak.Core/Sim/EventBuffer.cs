namespace Stormbreak.Core.Sim;

// The per-tick event list the host consumes each frame. Overflow
// beyond Capacity is dropped AND COUNTED.
public sealed class EventBuffer
{
    public const int Capacity = 4096;

    /// <summary>
    /// The list may grow past its initial 512 up to Capacity.
    /// </summary>
    private readonly List<GameEvent> _events = new(512);
    public int Dropped { get; private set; }
    public IReadOnlyList<GameEvent> Items => _events;
    public int Count => _events.Count;

    public void Add(in GameEvent e)
    {
        if (_events.Count >= Capacity) { Dropped++; return; }
        _events.Add(e);
    }

    /// <summary>
    /// Dropped is not reset here, so it keeps counting across ticks.
    /// </summary>
    public void Clear() => _events.Clear();
}
