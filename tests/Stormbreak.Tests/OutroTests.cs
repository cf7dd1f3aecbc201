/*
 * Runs an Outro at 60 updates a second until Done, counting callbacks: one pose from the
 * constructor plus one per update, a single whoosh near 2.5 seconds, no touchdown, and an end time
 * between 5 and 5 + 1/30 seconds.
 */
using Godot;
using Stormbreak.Game.Presentation;
using Xunit;

namespace Stormbreak.Tests;

public class OutroTests
{
    [Fact]
    public void SpaceEndingBoostsAwayToItsEnd()
    {
        int poses = 0, touchdowns = 0;
        var whooshes = new List<double>();
        Outro outro = null!;
        outro = new Outro(null!, new Vector3(2f, 0f, 10f), 0.3f, 7f,
            (_, _) => poses++, _ => touchdowns++, () => whooshes.Add(outro?.Time ?? 0));
        Assert.Equal(1, poses);
        int updates = 0;
        while (!outro.Done)
        {
            outro.Update(1.0 / 60.0);
            Assert.Equal(++updates + 1, poses);
        }
        Assert.InRange(outro.Time, 5.0, 5.0 + 1.0 / 30.0);
        Assert.InRange(Assert.Single(whooshes), 2.48, 2.52);
        Assert.Equal(0, touchdowns);
    }
}
