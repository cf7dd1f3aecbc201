/*
 * Drives the game end to end from inside a running scene tree as an automated test. After checking
 * content, input bindings and settings persistence, it loads real menu and mission scenes through
 * App, lets each mission run at an overridden tick rate and inspects the session state. Each
 * result goes through Check, which prints a line and counts failures in _failures, and _Ready
 * turns that count into the process exit code. Scene changes are awaited frame by frame within
 * fixed frame budgets, and steps must run in the order shown because later checks reuse the
 * options, save directory and session left by earlier ones.
 */
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Stormbreak.Core.Content;
using Stormbreak.Core.Math;
using Stormbreak.Core.Persistence;
using Stormbreak.Core.Sim;
using Stormbreak.Game.Flow;
using Stormbreak.Game.Presentation;

namespace Stormbreak.Game.Tools;

/// <summary>
/// Runs the mission flow through the real scenes, prints a pass/fail line per check
/// and quits with a non-zero exit code when any check failed.
/// </summary>
public partial class Harness : Node
{
    /// <summary>
    /// Failed checks plus any exception escaping Run; zero means the run passed and the process
    /// exits with 0.
    /// </summary>
    private int _failures;

    /// <summary>
    /// Passing lines go to standard output; failing lines go to standard error and raise the
    /// failure count.
    /// </summary>
    private void Check(bool ok, string what)
    {
        if (ok)
            GD.Print($"  ok   {what}");
        else
        {
            GD.PrintErr($"  FAIL {what}");
            _failures++;
        }
    }

    /// <summary>
    /// async void lets the engine's ready callback await Run; catching here means a thrown
    /// exception still counts as a failure and the process still quits.
    /// </summary>
    public override async void _Ready()
    {
        // Keeps this node processing while the tree is paused, which matters once the pause check
        // below pauses it.
        ProcessMode = ProcessModeEnum.Always;
        GD.Print("harness: start");
        try
        {
            await Run();
        }
        catch (System.Exception e)
        {
            GD.PrintErr($"harness exception: {e}");
            _failures++;
        }
        GD.Print(_failures == 0 ? "harness: PASSED" : $"harness: FAILED ({_failures})");
        // Exit code 1 on any failure lets a calling script detect the failed run.
        GetTree().Quit(_failures == 0 ? 0 : 1);
    }

    /// <summary>
    /// Waits n process frames of the scene tree; n of zero returns at once.
    /// </summary>
    private async Task Frames(int n)
    {
        for (var i = 0; i < n; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>
    /// Polls once per frame, for at most 600 frames, until the current scene is a ready
    /// MissionController; the throw aborts Run and _Ready counts it as one failure.
    /// </summary>
    private async Task<MissionController> EnterMission(MissionLaunch launch)
    {
        App.Instance.Launch(launch);
        for (var i = 0; i < 600; i++)
        {
            await Frames(1);
            if (GetTree().CurrentScene is MissionController m && m.IsNodeReady())
                return m;
        }
        throw new System.Exception("mission scene did not load");
    }

    private async Task ToMenu()
    {
        App.Instance.GoTo(App.MainMenuScene);
        for (var i = 0; i < 600; i++)
        {
            await Frames(1);
            if (GetTree().CurrentScene is MainMenu m && m.IsNodeReady())
            {
                // Extra frames give the menu time to act on entry, such as consuming the pending
                // story screen checked later.
                await Frames(3);
                return;
            }
        }
        throw new System.Exception("main menu did not load");
    }

    private async Task Run()
    {
        // Content and bindings.
        var problems = ContentValidator.ValidateAll();
        // Each problem is printed, but together they count as a single check.
        foreach (var p in problems)
            GD.PrintErr($"  content: {p}");
        Check(problems.Count == 0, "content validates");

        // An action passes only if it exists in the input map and has at least one event bound.
        foreach (var action in Bindings.Actions)
            Check(InputMap.HasAction(action) && InputMap.ActionGetEvents(action).Count > 0, $"action '{action}' bound");

        // Settings save/load round-trip.
        var dir = ProjectSettings.GlobalizePath("user://harness");
        System.IO.Directory.CreateDirectory(dir);
        var settings = SaveSchemas.Settings(System.IO.Path.Combine(dir, "settings.json"));
        settings.Save(new SettingsDocument { MasterVolume = 0.33f });
        // Compared with a 1e-5 tolerance because the float volume passes through a saved file.
        Check(Mathf.Abs(settings.Load().Document.MasterVolume - 0.33f) < 1e-5, "settings save round-trip");

        // Profile saves start from an empty directory.
        var saves = System.IO.Path.Combine(dir, "app");
        // Deleting and recreating the profile directory makes every run start with no saves, so
        // campaign checks don't depend on earlier runs.
        if (System.IO.Directory.Exists(saves))
            System.IO.Directory.Delete(saves, true);
        System.IO.Directory.CreateDirectory(saves);
        // Set before LoadSaves so App reads and writes only the fresh harness directory.
        App.Instance.SaveDirectory = "user://harness/app";
        App.Instance.LoadSaves();

        // Top-level navigation reaches real scenes.
        await ToMenu();
        Check(GetTree().CurrentScene is MainMenu, "main menu loads");

        // Completing a mission shows the results screen.
        var baselineNodes = (long)Performance.GetMonitor(Performance.Monitor.ObjectNodeCount);
        var opts = new SessionOptions { Seed = 7, Mode = GameMode.Campaign };
        var mc = await EnterMission(new MissionLaunch(ContentDb.Reefbreak.Id, opts, true, false, false, false));
        // The loop below waits at most 3000 frames for results; the checks after it report
        // whatever state was reached, so a timeout shows up as failed checks rather than an
        // exception.
        mc.HarnessMode = true; mc.TicksPerFrameOverride = 30;
        for (var i = 0; i < 3000 && !mc.ResultsShown; i++)
            await Frames(1);
        Check(mc.Session.State == SessionState.Complete, $"Reefbreak completes (tick {mc.Session.Tick})");
        Check(mc.Session.Stats.BossDefeated, "Tempest defeated");
        Check(mc.ResultsShown, "results screen shown");
        Check(mc.Session.EnemyShots.OverflowCount == 0, "no bullet pool overflow");

        await ToMenu();
        // Starfall runs through to its boss.
        mc = await EnterMission(new MissionLaunch(ContentDb.Starfall.Id, opts, true, false, false, false));
        mc.HarnessMode = true; mc.TicksPerFrameOverride = 30;
        for (var i = 0; i < 3000 && !mc.ResultsShown; i++)
            await Frames(1);
        Check(mc.Session.State == SessionState.Complete && mc.Session.Stats.BossDefeated,
              $"Starfall completes with {mc.Session.Boss.Name} defeated");
        // Note when the sprite art is missing.
        if (!SpriteKit.Available)
            GD.Print("  note craftpix art not imported: Starfall ran with placeholder visuals");

        // Every other mission runs to completion.
        foreach (var m in ContentDb.AllMissions)
        {
            // Reefbreak and Starfall already ran above, so they are skipped here.
            if (m.Id == ContentDb.Reefbreak.Id || m.Id == ContentDb.Starfall.Id)
                continue;
            await ToMenu();
            mc = await EnterMission(new MissionLaunch(m.Id, opts, true, false, false, false));
            mc.HarnessMode = true; mc.TicksPerFrameOverride = 30;
            for (var i = 0; i < 3000 && !mc.ResultsShown; i++)
                await Frames(1);
            // Boss missions must end with the boss defeated; others only need to complete and show
            // results. A mission with empty Lighting is labelled day, and the zero-based
            // MissionIndex is shown plus one.
            if (m.HasBoss)
                Check(mc.Session.State == SessionState.Complete && mc.Session.Stats.BossDefeated,
                      $"{m.Name} ({m.Biome}) completes with {mc.Session.Boss.Name} defeated");
            else
            {
                var cleared = mc.Session.State == SessionState.Complete && mc.ResultsShown;
                Check(cleared, $"stage {ContentDb.MissionIndex(m.Id) + 1} {m.Name} ({m.Biome}/{(m.Lighting.Length > 0 ? m.Lighting : "day")}) clears its {m.Leader}");
            }
        }

        // A new campaign carries the loadout from stage 1 into stage 2.
        await ToMenu();
        // Starts a standard campaign, whose current mission is expected to be the first entry of
        // AllMissions.
        App.Instance.NewCampaign(Ruleset.Standard);
        var first = ContentDb.AllMissions[0];
        Check(App.Instance.CampaignMission?.Id == first.Id, "new campaign starts at stage 1");
        mc = await EnterMission(new MissionLaunch(first.Id,
            opts with { Mode = GameMode.Campaign }, true, false, false, true));
        mc.HarnessMode = true; mc.TicksPerFrameOverride = 30;
        for (var i = 0; i < 3000 && !mc.ResultsShown; i++)
            await Frames(1);
        // Read after the mission ends; the checks compare it with the finished session's weapon
        // and score to confirm they were carried into the campaign.
        var campaign = App.Instance.Campaign;
        Check(mc.ResultsShown && campaign.MissionIndex == 1 && App.Instance.CampaignMission?.Id == ContentDb.AllMissions[1].Id,
              "story debrief advances the campaign to stage 2");
        Check(campaign.WeaponLevel == mc.Session.Player.WeaponLevel && campaign.WeaponId == mc.Session.Player.Weapon.Id
              && campaign.TotalScore == mc.Session.Score.Score,
              $"loadout carried forward ({campaign.WeaponId} L{campaign.WeaponLevel}, {campaign.Bombs} bombs, {campaign.TotalScore:N0})");
        // A pending story screen is consumed by the menu.
        App.Instance.PendingStoryScreen = "briefing";
        await ToMenu();
        Check(App.Instance.PendingStoryScreen == null, "menu opens the next briefing");
        await ToMenu();
        Check(GetTree().CurrentScene is MainMenu, "return to menu");

        // Do a pre-boss checkpoint and then the death-to-game-over-to-continue path.
        mc = await EnterMission(new MissionLaunch(ContentDb.Reefbreak.Id,
            opts with { Mode = GameMode.Campaign }, false, false, true, false));
        // A checkpoint is expected within five frames at 10 ticks per frame.
        mc.HarnessMode = true; mc.TicksPerFrameOverride = 10;
        await Frames(5);
        Check(mc.Session.LastCheckpoint != null, "pre-boss checkpoint recorded");

        var s = mc.Session;
        // Leaves the player with one life and one armour and clears respawn immunity, so the shots
        // spawned below can end the run within the 400-frame budget.
        s.Player.Lives = 1; s.Player.Armour = 1; s.Player.RespawnImmunity = 0;
        for (var i = 0; i < 400 && !mc.GameOverShown; i++)
        {
            // A shot is spawned on the player's position each frame while they are alive and not
            // immune, until game over shows or 400 frames pass.
            if (s.Player.Alive && !s.Player.HasGeneralImmunity)
                s.EnemyShots.Spawn(s.Player.Pos, Vec2.Zero, 0.30f, 1f, ProjectileStyle.EnemyFlak, TargetCategory.Player, 720);
            await Frames(1);
        }
        Check(mc.GameOverShown && s.State == SessionState.GameOver, "player death leads to game over");
        mc.ContinueFromCheckpoint();
        await Frames(3);
        // Continuing must resume the running state with the player alive and mark the run as no
        // longer clean.
        Check(s.State == SessionState.Running && s.Player.Alive && !s.CleanRun, "continue from checkpoint");

        // Each later boss phase can be entered and runs.
        s.DebugInvulnerable = true;
        foreach (var phase in new[] { BossPhase.DefensiveScreen, BossPhase.EngineAssault, BossPhase.CoreExposure })
        {
            s.DebugEnterBossPhase(phase);
            await Frames(40);
            Check(s.Boss.Phase == phase, $"boss phase {phase} runs");
        }

        // Pause freezes the simulation without ending the session.
        mc.TicksPerFrameOverride = 0;
        mc.Pause();
        var tick = s.Tick;
        await Frames(10);
        Check(s.Tick == tick && GetTree().Paused, "pause freezes simulation");
        mc.Resume();
        await Frames(10);
        Check(!GetTree().Paused, "resume unpauses");

        // Leaving a mission returns the scene tree and node count to the menu baseline.
        await ToMenu();
        // Three enter/exit cycles of the same mission; each ToMenu should release that mission's
        // nodes.
        for (var i = 0; i < 3; i++)
        {
            mc = await EnterMission(new MissionLaunch(ContentDb.Reefbreak.Id, opts, false, false, false, false));
            mc.HarnessMode = true;
            await Frames(20);
            await ToMenu();
        }
        await Frames(10);
        var nodes = (long)Performance.GetMonitor(Performance.Monitor.ObjectNodeCount);
        var orphans = (long)Performance.GetMonitor(Performance.Monitor.ObjectOrphanNodeCount);
        GD.Print($"  nodes: baseline {baselineNodes}, after loops {nodes}, orphans {orphans}");
        // Allows a drift of five nodes from the menu baseline; orphan nodes must be zero.
        Check(System.Math.Abs(nodes - baselineNodes) <= 5, "node count stable across mission entry/exit");
        Check(orphans == 0, "no orphan nodes");
    }
}
