using Stormbreak.Core.Sim;

namespace Stormbreak.Core.Content;

/// <summary>
/// One playable aircraft. The roll is the signature action: its immunity window sits inside the roll,
/// so the protected part of the roll can end before the roll itself does.
/// </summary>
public sealed record AircraftTuning
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public float Speed { get; init; } = 13f;

    /// <summary>
    /// Defaults to half of Speed.
    /// </summary>
    public float FocusSpeed { get; init; } = 6.5f;

    /// <summary>The hit circle is smaller than the ship body.</summary>
    public float HitRadius { get; init; } = Geometry.HitCircleRadius;

    public float BodyRadius { get; init; } = Geometry.ShipRadius;

    public float PickupRadius { get; init; } = Geometry.PickupMagnetRadius;

    public int RollTotalTicks { get; init; } = Ticks.FromSeconds(0.55f);

    /// <summary>
    /// Counted in ticks from the start of the roll, as is the end tick. The defaults protect 0.10 s
    /// to 0.35 s of a 0.55 s roll, which leaves the first 0.10 s and the last 0.20 s exposed.
    /// </summary>
    public int RollImmuneStartTick { get; init; } = Ticks.FromSeconds(0.10f);

    public int RollImmuneEndTick { get; init; } = Ticks.FromSeconds(0.35f);

    public int RollCooldownTicks { get; init; } = Ticks.FromSeconds(2.0f);

    public float RollDodgeDistance { get; init; } = 2.6f;

    public int Armour { get; init; } = 3;

    public int Lives { get; init; } = 3;

    public int Bombs { get; init; } = 3;

    public int PostHitImmunityTicks { get; init; } = Ticks.FromSeconds(1.5f);

    public int RespawnDelayTicks { get; init; } = Ticks.FromSeconds(1.2f);

    public int RespawnImmunityTicks { get; init; } = Ticks.FromSeconds(2.5f);

    public int BombImmunityTicks { get; init; } = Ticks.FromSeconds(1.0f);
}
