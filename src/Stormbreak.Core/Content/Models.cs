namespace Stormbreak.Core.Content;

/// <summary>
/// One projectile owned by a muzzle.
/// Adding a muzzle to a definition means appending an instance of this with a different offset
/// and angle: a centre gun is <c>(0, 0, ...)</c>, an angled pair is <c>±x, ±angle</c>.
/// A shot dies at the arena edge or when its short lifetime runs out.
/// </summary>
public readonly record struct Muzzle(float OffsetU, float AngleDegrees, float Speed, float Damage, float Radius, ProjectileStyle Style);

/// <summary>The ordered set of muzzles an upgrade stage grants.</summary>
public sealed record WeaponLevel(IReadOnlyList<Muzzle> Muzzles);

/// <summary>A weapon powered up in place: its muzzles change with level, its cadence never does.</summary>
public sealed record WeaponDefinition
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>Ticks a muzzle must idle before it can fire again. A per-weapon knob, not a constant.</summary>
    public int CooldownTicks { get; init; }
    /// <summary>
    /// Upgrade stages, in order. Appending one raises MaxLevel by one.
    /// </summary>
    public required IReadOnlyList<WeaponLevel> Levels { get; init; }
    /// <summary>
    /// Three entries give a max level of 3, and an empty list gives 0.
    /// </summary>
    public int MaxLevel => Levels.Count;
}
