using Stormbreak.Core.Math;

namespace Stormbreak.Core.Sim;

// Gameplay-critical serialized state: deliberately small, and never a
// field-for-field clone of MissionSession — only the what-to-restore fields. Not a
// save/replay format: this does not version or migrate, only restores an in-memory resume
// point.
public sealed record Checkpoint(
    int SectionIndex,
    int Tick,
    int Lives,
    int Bombs,
    string WeaponId,
    int WeaponLevel,
    long Score,
    long KillScore,
    long BossScore,
    long BonusScore,
    MissionStats Stats,
    Rng GameplayRng,
    float WeatherValue,
    float ScrollDistance,
    float ScrollSpeed,
    int ContentVersion);
