/*
 * Int-backed enums for the outcome of a load attempt and for the Low, Medium and High quality
 * tiers.
 */
namespace Stormbreak.Core.Persistence;

public enum LoadStatus
{
    Defaults = 0,
    Loaded = 1,
    Migrated = 2,
    RecoveredFromBackup = 3,
    CorruptReset = 4,
    NewerSchema = 5,
}

public enum QualityTier
{
    Low = 0,
    Medium = 1,
    High = 2,
}
