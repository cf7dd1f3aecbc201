/*
 * Immutable records describing a finished mission: its score split into parts, its stats, its
 * medal outcomes and the flags that decide record eligibility.
 */
using System.Collections.Generic;
using Stormbreak.Core.Content;

namespace Stormbreak.Core.Sim;

public sealed record MedalInfo(Medal Medal, string Name, string Requirement, bool Earned);

public sealed record MissionResult(
    string MissionId,
    bool Completed,
    long Score,
    long KillScore,
    long BossScore,
    long BonusScore,
    MissionStats Stats,
    IReadOnlyList<MedalInfo> Medals,
    bool CleanRun,
    bool RecordEligible,
    Ruleset Ruleset,
    GameMode Mode,
    float BossSeconds)
{
    /// <summary>
    /// Combines mission, mode and ruleset into one key, for example "m1/Campaign/Standard/v1".
    /// Results that differ in any of the three therefore get separate keys.
    /// </summary>
    public string RecordKey => $"{MissionId}/{Mode}/{Ruleset}/v1";
}
