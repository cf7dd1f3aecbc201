/*
 * Pairs a mission id and session options with four launch flags, all defaulting to false.
 */
using Stormbreak.Core.Sim;

namespace Stormbreak.Game.Flow;

public sealed record MissionLaunch(string MissionId, SessionOptions Options, bool Autopilot = false,
    bool Stress = false, bool StartAtBoss = false, bool Story = false);
