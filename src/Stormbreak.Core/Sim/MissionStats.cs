/*
 * Per-mission counters. Clone's memberwise copy is a full snapshot because every field is an int
 * or a bool.
 */
namespace Stormbreak.Core.Sim;

public sealed class MissionStats
{
    public int Kills, EnemiesSpawned;
    public int Deaths, HitsTaken, BombsUsed, Retries;
    public int PickupsCollected, PickupsSpawned;
    public int BossTicks;
    public bool BossDefeated, BossEscaped;

    public MissionStats Clone() => (MissionStats)MemberwiseClone();
}
