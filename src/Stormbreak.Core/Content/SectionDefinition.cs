/*
 * Describes one mission section: its events, completion rule, tick-based timing limits and scroll
 * speed. By default it uses ClearGroup completion, a 60-second timeout, speed 6 and an empty event
 * list.
 */
using Stormbreak.Core.Sim;

namespace Stormbreak.Core.Content;

public sealed record SectionDefinition
{
    public required string Id { get; init; }
    public string Objective { get; init; } = "";
    public SectionCompletion Completion { get; init; } = SectionCompletion.ClearGroup;
    public int MinTicks { get; init; }
    public int TimeoutTicks { get; init; } = Ticks.FromSeconds(60f);
    public float ScrollSpeed { get; init; } = 6f;
    public bool Checkpoint { get; init; }
    public IReadOnlyList<MissionEvent> Events { get; init; } = new List<MissionEvent>();
}
