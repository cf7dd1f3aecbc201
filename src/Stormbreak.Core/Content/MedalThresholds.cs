/*
 * Holds the three long cutoff values for bronze, silver and gold medals.
 */
namespace Stormbreak.Core.Content;

public sealed record MedalThresholds(long Bronze, long Silver, long Gold);
