using Stormbreak.Core.Content;
using Stormbreak.Core.Sim;
using Xunit;

namespace Stormbreak.Tests;

public class MissionFlightTests
{
    /// <summary>Flies each mission the way MissionController does under the autopilot.</summary>
    public static IEnumerable<object[]> Missions() => ContentDb.AllMissions.Select(m => new object[] { m.Id });

    [Theory]
    [MemberData(nameof(Missions))]
    public void AutopilotCompletesEveryMission(string id)
    {
        var mission = ContentDb.FindMission(id)!;
        var session = new MissionSession(mission, new SessionOptions { Seed = 2026 });
        var pilot = new Autopilot();
        session.DebugInvulnerable = true;
        for (int i = 0; i < 90_000 && session.State != SessionState.Complete; i++)
        {
            var cmd = pilot.Next(session);
            session.Step(in cmd);
            session.Events.Clear();
        }
        Assert.Equal(SessionState.Complete, session.State);
        Assert.Equal(mission.HasBoss, session.Stats.BossDefeated);
        Assert.Equal(0, session.EnemyShots.OverflowCount);
    }
}
