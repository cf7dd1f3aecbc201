namespace Stormbreak.Core.Sim;

/// <summary>The player aircraft's default sizes in playfield units.</summary>
public static class Geometry
{
    /// <summary>The hit circle: only this small core of the ship takes bullets.</summary>
    public const float HitCircleRadius = 0.22f;

    /// <summary>The ship body, for contact with enemy hulls.</summary>
    public const float ShipRadius = 0.7f;

    /// <summary>Pickups within this distance of the ship are collected.</summary>
    public const float PickupMagnetRadius = 1.6f;
}
