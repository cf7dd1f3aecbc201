/*
 * Checks that shipped content passes validation, that one broken field in a copied definition is
 * reported alone, and that the swept and static hit tests give the expected hits, misses and
 * first-contact times for circles and a horizontal capsule.
 */
using Stormbreak.Core.Content;
using Stormbreak.Core.Math;
using Xunit;

namespace Stormbreak.Tests;

public class ContentTests
{
    [Fact]
    public void ShippedContentValidates() => Assert.Empty(ContentValidator.ValidateAll());

    [Fact]
    public void BrokenDefinitionsAreReported()
    {
        // Runs one validator against a fresh error list and returns its message; Assert.Single
        // fails when the change raises no error or more than one, so each broken definition must
        // trip exactly one rule.
        static string Only(Action<List<string>> validate)
        {
            var errors = new List<string>();
            validate(errors);
            return Assert.Single(errors);
        }
        // Each case copies a shipped definition with one field changed by a with expression and
        // looks for a phrase in the resulting message.
        Assert.Contains("dive speed", Only(e => ContentValidator.ValidateEnemy(ContentDb.Dart with { DiveSpeed = 0 }, e)));
        Assert.Contains("hit radius", Only(e => ContentValidator.ValidateAircraft(ContentDb.Kestrel with { HitRadius = 1f }, e)));
        Assert.Contains("ascend", Only(e => ContentValidator.ValidateMission(ContentDb.Reefbreak with { Medals = new(3, 2, 1) }, e)));
        Assert.Contains("from above", Only(e => ContentValidator.ValidateBoss(BossLayout.Tempest with { EntryV = 12f }, "boss", e)));
    }

    [Fact]
    public void HitTestsCatchFastShotsAndRespectShapes()
    {
        var still = Vec2.Zero;
        // a shot that crosses a circle within one tick is caught at its first contact
        Assert.True(Collision.Swept(new(0f, -5f), new(0f, 5f), 0.2f, still, still, HitShape.Circle(1f), out float t));
        // Combined radius 1.2, start offset (0, -5), travel (0, 10): disc = 2500 - 100 * 23.56 =
        // 144, so t = (50 - 12) / 100 = 0.38.
        Assert.Equal(0.38f, t, 3);
        Assert.False(Collision.Swept(new(1.5f, -5f), new(1.5f, 5f), 0.2f, still, still, HitShape.Circle(1f), out _));
        // a target that moves through a still shot
        Assert.True(Collision.Swept(still, still, 0.2f, new(-5f, 0f), new(5f, 0f), HitShape.Circle(0.5f), out t));
        Assert.Equal(0.43f, t, 3);
        // along a capsule's side, on its end cap, and just past it
        var wing = HitShape.HorizontalCapsule(0.5f, 3f);
        Assert.True(Collision.Swept(new(2.5f, -5f), new(2.5f, 5f), 0.1f, still, still, wing, out t));
        // Side hit: with combined radius 0.6 the shot reaches w = -0.6 at t = (5 - 0.6) / 10 =
        // 0.44, before the end-cap root near 0.467, and u = 2.5 lies within the half length 3.
        Assert.Equal(0.44f, t, 3);
        Assert.True(Collision.Swept(new(-2.5f, 5f), new(-2.5f, -5f), 0.1f, still, still, wing, out t));
        Assert.Equal(0.44f, t, 3);
        Assert.True(Collision.Swept(new(3.4f, -5f), new(3.4f, 5f), 0.2f, still, still, wing, out _));
        Assert.False(Collision.Swept(new(3.8f, -5f), new(3.8f, 5f), 0.1f, still, still, wing, out _));
        // a shot starting inside hits at once
        Assert.True(Collision.Swept(new(-2f, 0.2f), new(-2f, 5f), 0.1f, still, still, wing, out t));
        Assert.Equal(0f, t);

        Assert.True(Collision.Overlap(new(3.5f, 0.9f), HitShape.Circle(0.6f), still, wing));
        Assert.False(Collision.Overlap(new(0f, 1.2f), HitShape.Circle(0.6f), still, wing));
        Assert.True(Collision.Overlap(new(0f, 2f), HitShape.Capsule(0.3f, 3f, Vec2.Up), still, wing));
    }
}
