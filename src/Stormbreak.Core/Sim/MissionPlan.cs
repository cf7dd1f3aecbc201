/*
 * Turns a MissionDefinition into one sorted list of PlannedEvents per section, built once in the
 * constructor. Spawn events are expanded by formation into one event per ship; other kinds are
 * copied one-to-one. Each section is then ordered by tick, with ties kept in authored and
 * expansion order.
 */
using Stormbreak.Core.Content;

namespace Stormbreak.Core.Sim;

public readonly record struct PlannedEvent(
    int Tick,
    MissionEventKind Kind,
    EnemyDefinition? Enemy,
    float U,
    int Path,
    bool Mirror,
    float WeatherTarget,
    int BlendTicks,
    string? Text);

/// <summary>Formation expansion and per-section event sorting.</summary>
public sealed class MissionPlan
{
    public MissionDefinition Definition { get; }
    public IReadOnlyList<IReadOnlyList<PlannedEvent>> SectionEvents { get; }

    public MissionPlan(MissionDefinition def)
    {
        Definition = def;
        var plans = new List<IReadOnlyList<PlannedEvent>>();
        foreach (var section in def.Sections)
        {
            var evs = new List<PlannedEvent>();
            foreach (var e in section.Events) Expand(e, evs);
            // Stable sort: by tick then authored order.
            var indexed = new List<(PlannedEvent Ev, int Order)>();
            for (int i = 0; i < evs.Count; i++) indexed.Add((evs[i], i));
            // List.Sort is not stable, so the original index acts as the tiebreaker.
            indexed.Sort((a, b) => a.Ev.Tick != b.Ev.Tick ? a.Ev.Tick.CompareTo(b.Ev.Tick) : a.Order.CompareTo(b.Order));
            var sorted = new List<PlannedEvent>(indexed.Count);
            foreach (var t in indexed) sorted.Add(t.Ev);
            plans.Add(sorted);
        }
        SectionEvents = plans;
    }

    public static void Expand(MissionEvent e, List<PlannedEvent> into)
    {
        if (e.Kind != MissionEventKind.Spawn)
        {
            // For non-spawn events the Path slot carries the pickup kind as an int.
            into.Add(new PlannedEvent(e.OffsetTicks, e.Kind, null, e.U, (int)e.Pickup, false, e.WeatherTarget, e.BlendTicks, e.Text));
            return;
        }
        var def = ContentDb.GetEnemy(e.EnemyId);
        // Only Pair uses w. Mirroring swaps which side spawns first: U 0 unmirrored gives −1.5 at
        // +0 and +1.5 at +6 ticks.
        float w = e.Mirror ? -1f : 1f;
        void S(int dt, float u) => into.Add(new PlannedEvent(e.OffsetTicks + dt, e.Kind, def, u, e.PathVariant, e.Mirror, 0f, 0, null));
        // A formation with no matching case adds no events.
        switch (e.Formation)
        {
            case Formation.Single: S(0, e.U); break;
            case Formation.Pair:
                S(0, e.U - 1.5f * w);
                S(6, e.U + 1.5f * w);
                break;
            case Formation.Line:
                // The ships are centred on U, 3 apart, all on the same tick. Count 3 at U 0 gives
                // −3, 0 and 3; Count 0 gives nothing.
                for (int i = 0; i < e.Count; i++) S(0, e.U + (i - (e.Count - 1) / 2f) * 3f);
                break;
            case Formation.Column:
                for (int i = 0; i < e.Count; i++) S(i * e.SpacingTicks, e.U);
                break;
            case Formation.Vee:
                for (int i = 0; i < e.Count; i++)
                {
                    // Vee ranks step out alternately. Ship 0 is centred, ships 1 and 2 sit at ∓2
                    // after one spacing, and ships 3 and 4 sit at ∓4 after two.
                    int rank = (i + 1) / 2;
                    float side = i == 0 ? 0 : (i % 2 == 1 ? -1 : 1);
                    S(rank * e.SpacingTicks, e.U + side * rank * 2f);
                }
                break;
        }
    }
}
