/*
 * Drives MissionSession tick by tick through a shared Fly loop with scripted or autopilot
 * commands, then checks end states: missions complete, a passive player runs out of lives,
 * continues restore checkpoint state, the boss passes its phases or escapes, equal seeds reproduce
 * a run, and rulesets change armour, shot speed, points and roll immunity.
 */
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
        session.DebugInvulnerable = true;
        // The 90,000-tick cap replaces Fly's default of 40,000 for whole-mission runs; the state
        // is asserted afterwards, since Fly stops quietly at the cap.
        Fly(session, new Autopilot().Next, x => x.State == SessionState.Complete, 90_000);
        Assert.Equal(SessionState.Complete, session.State);
        Assert.Equal(mission.HasBoss, session.Stats.BossDefeated);
        Assert.Equal(0, session.EnemyShots.OverflowCount);
    }

    private static void Fly(MissionSession s, Func<MissionSession, PlayerCommand> pilot, Func<MissionSession, bool> until, int maxTicks = 40_000)
    {
        // The stop condition is tested before each step, so a session already meeting it is not
        // stepped at all.
        for (int i = 0; i < maxTicks && !until(s); i++)
        {
            var cmd = pilot(s);
            s.Step(in cmd);
            // Clearing after every step means a caller sees only the events of a step it makes
            // itself, as Probe does with its bomb step.
            s.Events.Clear();
        }
    }

    [Fact]
    public void PlayerWhoNeverDodgesLosesEveryLife()
    {
        var s = new MissionSession(ContentDb.AllMissions[0], new SessionOptions { Seed = 3 });
        Fly(s, _ => new PlayerCommand { Fire = true }, x => x.State != SessionState.Running);

        Assert.Equal(SessionState.GameOver, s.State);
        Assert.Equal(0, s.Player.Lives);
        Assert.Equal(3, s.Stats.Deaths);
        var result = s.BuildResult();
        Assert.False(result.Completed);
        Assert.DoesNotContain(result.Medals, m => m.Earned);
        Assert.False(s.ContinueFromCheckpoint()); // the first checkpoint lies ahead
    }

    [Fact]
    public void ContinueResumesAtTheCheckpointWithItsState()
    {
        var s = new MissionSession(ContentDb.AllMissions[0], new SessionOptions { Seed = 3 });
        // Jumping to the second-to-last section gives a checkpoint to return to, captured before
        // the run is lost.
        int leader = s.Mission.Sections.Count - 2;
        s.DebugJumpToSection(leader);
        var cp = s.LastCheckpoint!;
        Fly(s, _ => new PlayerCommand { Fire = true }, x => x.State != SessionState.Running);
        Assert.Equal(SessionState.GameOver, s.State);
        // The tick must have moved on, so the equal tick checked after the continue shows it was
        // restored.
        Assert.NotEqual(cp.Tick, s.Tick);

        Assert.True(s.ContinueFromCheckpoint());
        Assert.Equal(SessionState.Running, s.State);
        Assert.Equal(leader, s.Director.SectionIndex);
        Assert.Equal((cp.Tick, cp.Score, cp.Lives, cp.WeaponLevel), (s.Tick, s.Score.Score, s.Player.Lives, s.Player.WeaponLevel));
        Assert.True(s.Player.Alive);
        // Deaths carry over from the lost run while the retry is counted, and the run is no longer
        // clean.
        Assert.Equal((3, 1), (s.Stats.Deaths, s.Stats.Retries));
        Assert.False(s.CleanRun);

        var attack = new MissionSession(ContentDb.AllMissions[0], new SessionOptions { Seed = 3, Mode = GameMode.ScoreAttack });
        attack.DebugJumpToSection(leader);
        Assert.False(attack.ContinueFromCheckpoint()); // score attack has no continues
    }

    private static MissionSession AtBoss()
    {
        var s = new MissionSession(ContentDb.Reefbreak, new SessionOptions { Seed = 11 });
        s.DebugJumpToSection(s.BossSectionIndex());
        s.DebugInvulnerable = true;
        return s;
    }

    [Fact]
    public void BossAdvancesThroughItsPhasesAsPartsFallAndIsDefeated()
    {
        var s = AtBoss();
        var pilot = new Autopilot();
        var b = s.Boss;
        var phases = new List<BossPhase>();
        for (int i = 0; i < 40_000 && s.State != SessionState.Complete; i++)
        {
            var cmd = pilot.Next(s);
            s.Step(in cmd);
            // Events are read before the clear at the end of the loop body; the new phase arrives
            // in the event's A field.
            foreach (var e in s.Events.Items)
                if (e.Type == GameEventType.BossPhaseChanged)
                {
                    var phase = (BossPhase)e.A;
                    phases.Add(phase);
                    if (phase >= BossPhase.EngineAssault) Assert.True(b.TurretL.Destroyed && b.TurretR.Destroyed);
                    if (phase >= BossPhase.CoreExposure) Assert.True(b.EngineL.Destroyed && b.EngineR.Destroyed);
                    if (phase == BossPhase.Defeat) Assert.True(b.CoreComp.Destroyed);
                }
            s.Events.Clear();
        }
        Assert.Equal(new[] { BossPhase.Arrival, BossPhase.DefensiveScreen, BossPhase.EngineAssault, BossPhase.CoreExposure, BossPhase.Defeat }, phases);
        Assert.Equal(BossPhase.Defeated, b.Phase);
        Assert.True(s.Stats.BossDefeated);

        var result = s.BuildResult();
        Assert.True(result.Completed);
        // The Stormbreaker medal must be earned exactly when the boss time is within the mission's
        // limit, whichever way this run went.
        Assert.Equal(result.BossSeconds <= s.Mission.BossTimeMedalSeconds, result.Medals.Single(m => m.Medal == Medal.Stormbreaker).Earned);
        Assert.True(result.Medals.Single(m => m.Medal == Medal.Unbroken).Earned);
        Assert.False(result.RecordEligible); // debug controls were used
    }

    [Fact]
    public void BossEscapesWhenItsTimeRunsOut()
    {
        var s = AtBoss();
        // With no input the boss is never destroyed, and the session still ends in Complete once
        // it escapes.
        Fly(s, _ => new PlayerCommand(), x => x.State == SessionState.Complete);

        Assert.Equal(BossPhase.Escaped, s.Boss.Phase);
        Assert.True(s.Stats.BossEscaped);
        Assert.False(s.Stats.BossDefeated);
        Assert.False(s.BuildResult().Medals.Single(m => m.Medal == Medal.Stormbreaker).Earned);
    }

    private static ulong Checksum(ulong seed)
    {
        var s = new MissionSession(ContentDb.Reefbreak, new SessionOptions { Seed = seed });
        s.DebugInvulnerable = true;
        // The stop condition never holds, so every call runs exactly 3000 steps before taking the
        // checksum.
        Fly(s, new Autopilot().Next, _ => false, 3000);
        return s.Checksum();
    }

    [Fact]
    public void SameSeedGivesTheSameRun()
    {
        Assert.Equal(Checksum(7), Checksum(7));
        // A different seed must give a different checksum, so the checksum is expected to reflect
        // the seed.
        Assert.NotEqual(Checksum(7), Checksum(8));
    }

    /// <summary>Armour, first enemy shot speed, first kill's points and a late roll's immunity.</summary>
    private static (int Armour, float ShotSpeed, float FirstKill, bool LateRollImmune) Probe(SessionOptions options)
    {
        var s = new MissionSession(ContentDb.AllMissions[0], options);
        // Flies idle until the first enemy shot exists, then takes that shot's speed.
        Fly(s, _ => new PlayerCommand(), x => x.EnemyShots.Count > 0);
        float speed = s.EnemyShots.Vel[0].Length;
        var bomb = new PlayerCommand { BombPressed = true };
        s.Step(in bomb);
        // First throws when the bomb step destroyed nothing, so the probe needs the bomb to kill
        // at least one enemy on that tick; B holds the kill's points.
        var kill = s.Events.Items.First(e => e.Type == GameEventType.EnemyDestroyed);
        // Setting the roll tick to the end of the immune window tests its boundary: Standard and
        // Ace read not immune there, while Assist's bonus ticks keep it immune.
        s.Player.RollTick = s.Tuning.RollImmuneEndTick;
        return (s.Player.Armour, speed, kill.B, s.Player.IsRollImmune(s.Tuning, s.Rules.RollWindowBonusTicks));
    }

    /// <summary>
    /// Rows give armour, shot speed relative to Standard, first-kill points and late-roll immunity:
    /// Assist 5, 0.8, 50, immune; Ace 3, 1.15, 150, not immune.
    /// </summary>
    [Theory]
    [InlineData(Ruleset.Assist, false, 5, 0.8f, 50f, true)]
    [InlineData(Ruleset.Ace, false, 3, 1.15f, 150f, false)]
    [InlineData(Ruleset.Standard, true, 3, 1f, 50f, false)] // a slowed game scores as Assist
    public void RulesetsChangeWhatTheirModifiersName(Ruleset ruleset, bool assistSpeed, int armour, float shotScale, float firstKill, bool lateRollImmune)
    {
        var standard = Probe(new SessionOptions { Seed = 4 });
        // Standard baseline from the same seed: armour 3, 100 points for the first kill, not
        // immune at the window's end.
        Assert.Equal((3, 100f, false), (standard.Armour, standard.FirstKill, standard.LateRollImmune));

        var probe = Probe(new SessionOptions { Seed = 4, Ruleset = ruleset, AssistSpeed = assistSpeed });
        Assert.Equal((armour, firstKill, lateRollImmune), (probe.Armour, probe.FirstKill, probe.LateRollImmune));
        Assert.Equal(shotScale, probe.ShotSpeed / standard.ShotSpeed, 3);
    }
}
