namespace Stormbreak.Core.Content;

/// <summary>A mission's place in the campaign story: its chapter, codename and theatre, the
/// briefing with its objectives and intel, and the debrief shown once it is won.</summary>
public sealed record MissionStory(
    string Chapter,
    string Codename,
    string Theatre,
    string Briefing,
    IReadOnlyList<string> Objectives,
    string Intel,
    string Debrief);
