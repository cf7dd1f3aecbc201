/*
 * App is a Godot node that acts as a static singleton: it loads the settings and progress saves,
 * applies audio, window and render settings, and routes every scene change through a deferred
 * call. _EnterTree publishes Instance, and _Ready then loads saves before anything reads Settings.
 * Launch methods build a MissionLaunch, store it in PendingLaunch and switch to the mission scene.
 * Campaign methods mutate Progress.Campaign and save it straight away. _Process polls flag files
 * for debug logging and screenshots, and AudioSetup creates and levels the buses that
 * ApplySettings relies on.
 */
using System;
using System.Collections.Generic;
using Godot;
using FileAccess = Godot.FileAccess;
using Stormbreak.Core.Content;
using Stormbreak.Core.Persistence;
using Stormbreak.Core.Sim;

namespace Stormbreak.Game.Flow;

/// <summary>
/// The one root. Owns saves, settings and scene transitions so screens are interchangeable
/// and tests/agents can drive the game by calling methods, not poking buttons.
/// </summary>
public partial class App : Node
{
    public const string MainMenuScene = "res://Scenes/Menus/MainMenu.tscn";
    public const string MissionScene = "res://Scenes/Missions/Mission.tscn";

    /// <summary>
    /// Stays null until _EnterTree runs, so anything that reads Instance earlier gets null.
    /// </summary>
    public static App Instance { get; private set; } = null!;
    public SettingsDocument Settings { get; private set; } = new();
    public ProgressDocument Progress { get; private set; } = new();
    /// <summary>
    /// Launch fills this just before the deferred scene change, and nothing in this class clears
    /// it.
    /// </summary>
    public MissionLaunch? PendingLaunch { get; set; }
    /// <summary>
    /// Set by LoadSaves when either store reports a message.
    /// </summary>
    public string? SaveNotice { get; set; }
    public MissionResult? LastResult { get; set; }
    public string? PendingStoryScreen { get; set; }

    /// <summary>Root path, "user://" in the game. Tests use a user:// folder of their own.</summary>
    public string SaveDirectory { get; set; } = "user://";

    /// <summary>
    /// Raised at the end of every ApplySettings call, after audio, window and viewport have been
    /// updated.
    /// </summary>
    public event Action? SettingsChanged;

    /// <summary>
    /// These stay null until LoadSaves creates them, so LoadSaves must run before any save call.
    /// </summary>
    private JsonDocumentStore<SettingsDocument> _settingsStore = null!;
    private JsonDocumentStore<ProgressDocument> _progressStore = null!;

    public override void _EnterTree()
    {
        Instance = this;
        // Keeps processing while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
    }

    // -- standing debug hooks: load-time checks can't see mid-play spikes or the frame buffer
    private double _debugTimer;
    /// <summary>
    /// Wrapped with % 30 when used, so screenshots rotate through shot_00 to shot_29 and overwrite
    /// the oldest.
    /// </summary>
    private int _shotIndex;
    private bool _shotsOn;
    private bool _perfOn;
    /// <summary>
    /// Buffers spike lines between two-second flushes so the log file is not opened every frame.
    /// </summary>
    private readonly List<string> _spikes = new();

    public override void _Process(double delta)
    {
        // A delta above 0.025 s is a frame longer than 25 ms, below 40 fps; a 0.031 s frame logs
        // as "31.0ms". MemoryStatic is divided by 1048576 to give MB.
        if (_perfOn && delta > 0.025)
            _spikes.Add($"{Time.GetTicksMsec() / 1000.0:0.00}s {delta * 1000:0.0}ms fps={Engine.GetFramesPerSecond()} static={Performance.GetMonitor(Performance.Monitor.MemoryStatic) / 1048576:0}MB");
        // The rest runs at most once per two seconds, and the flags are reread each time, so
        // creating or deleting a flag file toggles them without a restart.
        if ((_debugTimer += delta) < 2) return;
        _debugTimer = 0;
        _shotsOn = Flag("user://debug_shots");
        _perfOn = Flag("user://debug_perf");
        if (_spikes.Count > 0)
        {
            // An existing log is opened ReadWrite and the cursor moved to its end so lines are
            // appended; Write is used only to create the file.
            using var f = FileAccess.FileExists("user://perf.log")
                ? FileAccess.Open("user://perf.log", FileAccess.ModeFlags.ReadWrite)
                : FileAccess.Open("user://perf.log", FileAccess.ModeFlags.Write);
            if (f != null)
            {
                f.SeekEnd();
                foreach (var s in _spikes) f.StoreLine(s);
            }
            // Cleared even when the file could not be opened, so the buffer cannot grow without
            // limit.
            _spikes.Clear();
        }
        if (!_shotsOn) return;
        DirAccess.MakeDirRecursiveAbsolute("user://shots");
        var img = GetViewport().GetTexture().GetImage();
        img.SavePng($"user://shots/shot_{(_shotIndex++) % 30:00}.png");
    }

    /// <summary>
    /// A flag is on only when the file exists and its trimmed text is exactly "on".
    /// </summary>
    static bool Flag(string path) => FileAccess.FileExists(path) && FileAccess.GetFileAsString(path).Trim() == "on";

    public override void _Ready()
    {
        if (Cmd.Has("--touch")) Input.EmulateTouchFromMouse = true;
        // Must come before Bindings.Apply and ApplySettings, because both read Settings.
        LoadSaves();
        Bindings.Apply(Settings);
        ApplySettings();
    }

    public override void _ExitTree()
    {
        // Godot doesn't free cached resources or orphan nodes at exit on its own.
        // Flush every cache before the tree dies so Godot has nothing left to report
        // and our C# objects can finalise before the runtime shuts down.
        Stormbreak.Game.Presentation.SpriteKit.ClearCache();
        Stormbreak.Game.Presentation.MeshKit.ClearCache();
        Stormbreak.Game.Presentation.AudioDirector.ClearCache();
        Ui.ClearCache();
        // Forces collection and waits for finalizers so they run now, before shutdown.
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    public void LoadSaves()
    {
        var dir = ProjectSettings.GlobalizePath(SaveDirectory);
        _settingsStore = SaveSchemas.Settings(System.IO.Path.Combine(dir, "settings.json"));
        _progressStore = SaveSchemas.Progress(System.IO.Path.Combine(dir, "progress.json"));
        // First run is judged by whether settings.json is missing, so mobile defaults apply once
        // and never overwrite later choices.
        bool firstRun = !System.IO.File.Exists(System.IO.Path.Combine(dir, "settings.json"));
        var s = _settingsStore.Load();
        var p = _progressStore.Load();
        Settings = s.Document;
        Progress = p.Document;
        if (firstRun && OS.HasFeature("mobile")) ApplyMobileDefaults(Settings);
        Progress.Campaign.Migrate(4);
        Progression.Migrate(Progress);
        // When both stores report a message, the settings message wins.
        var notice = s.Message ?? p.Message;
        if (notice != null) { SaveNotice = notice; GD.PushWarning("save: " + notice); }
    }

    static void ApplyMobileDefaults(SettingsDocument s)
    {
        s.Quality = QualityTier.Medium;
        s.RenderScale = 0.75f;
        s.MouseControls = false;
    }

    public void SaveSettings()
    {
        // A false return is reported as a write-protected newer schema, and exceptions are logged
        // rather than rethrown, so a failed save never breaks the caller.
        try { if (!_settingsStore.Save(Settings)) GD.PushWarning("settings are write-protected (newer schema)"); }
        catch (Exception ex) { GD.PushError("settings save failed: " + ex.Message); }
    }

    public void SaveProgress()
    {
        try { if (!_progressStore.Save(Progress)) GD.PushWarning("progress is write-protected (newer schema)"); }
        catch (Exception ex) { GD.PushError("progress save failed: " + ex.Message); }
    }

    /// <summary>
    /// Returns whether the result set a record. Progression advances only for completed missions,
    /// but progress is saved either way.
    /// </summary>
    public bool RecordResult(MissionResult result)
    {
        bool record = Records.Apply(Progress, result);
        if (result.Completed) Progression.Complete(Progress, result.MissionId);
        SaveProgress();
        return record;
    }

    public void ApplySettings()
    {
        var s = Settings;
        AudioSetup.EnsureBuses();
        AudioSetup.SetVolumes(s);
        var win = GetWindow();
        // Window management needs a desktop window to manage — skip it in the editor,
        // under a headless server and on mobile.
        if (!Engine.IsEditorHint() && DisplayServer.GetName() != "headless" && !OS.HasFeature("mobile"))
        {
            // A --window value such as "1280x720" forces windowed mode and resizes the window,
            // taking precedence over the Fullscreen setting; a malformed value leaves the window
            // windowed at its current size.
            string? res = Cmd.Get("--window");
            var mode = DisplayServer.WindowGetMode();
            bool full = mode == DisplayServer.WindowMode.Fullscreen || mode == DisplayServer.WindowMode.ExclusiveFullscreen;
            if (res != null)
            {
                // Leaving fullscreen goes to Maximized rather than a plain window.
                if (mode != DisplayServer.WindowMode.Windowed) DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
                var parts = res.Split('x');
                if (parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h))
                    DisplayServer.WindowSetSize(new Vector2I(w, h));
            }
            else if (s.Fullscreen && !full)
                DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
            else if (!s.Fullscreen && full)
                DisplayServer.WindowSetMode(DisplayServer.WindowMode.Maximized);
            // VSync is set only inside this desktop branch.
            DisplayServer.WindowSetVsyncMode(s.VSync ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled);
        }
        // Quality caps the render scale before the clamp. Medium with RenderScale 1.0 gives 0.9,
        // and Low with 0.4 stays 0.4 but is then raised to 0.5.
        float scale = s.Quality switch
        {
            QualityTier.Low => Mathf.Min(s.RenderScale, 0.75f),
            QualityTier.Medium => Mathf.Min(s.RenderScale, 0.9f),
            _ => s.RenderScale,
        };
        win.Scaling3DScale = Mathf.Clamp(scale, 0.5f, 1f);
        win.Scaling3DMode = Viewport.Scaling3DModeEnum.Bilinear;
        // High uses 4x MSAA, Medium 2x, and any other tier none.
        win.Msaa3D = s.Quality == QualityTier.High ? Viewport.Msaa.Msaa4X : s.Quality == QualityTier.Medium ? Viewport.Msaa.Msaa2X : Viewport.Msaa.Disabled;
        SettingsChanged?.Invoke();
    }

    /// <summary>Change scene safely at the end of the frame (never frees things mid-call).</summary>
    public void GoTo(string scene) => CallDeferred(MethodName.DeferredGoTo, scene);

    /// <summary>
    /// Unpauses first, so a scene left while paused does not start the next one paused.
    /// </summary>
    private void DeferredGoTo(string scene)
    {
        GetTree().Paused = false;
        var err = GetTree().ChangeSceneToFile(scene);
        if (err != Error.Ok) GD.PushError($"scene change to {scene} failed: {err}");
    }

    public void Launch(MissionLaunch launch)
    {
        PendingLaunch = launch;
        GoTo(MissionScene);
    }

    /// <summary>
    /// --unlock-all on the command line bypasses progression for every mission.
    /// </summary>
    public bool IsUnlocked(string missionId) => Cmd.Has("--unlock-all") || Progression.IsUnlocked(Progress, missionId);

    // --- campaign ---

    public CampaignState Campaign => Progress.Campaign;

    /// <summary>The mission you should be playing now, or null.</summary>
    public MissionDefinition? CampaignMission =>
        Campaign.Active && Campaign.MissionIndex < ContentDb.AllMissions.Count
            ? ContentDb.AllMissions[Campaign.MissionIndex] : null;

    public void NewCampaign(Ruleset ruleset)
    {
        // Completions carries over, while score, index and kit start fresh.
        int cycles = Campaign.Completions;
        Progress.Campaign = new CampaignState { Active = true, Ruleset = ruleset, Completions = cycles, StagesPerTheatre = 4 };
        SaveProgress();
    }

    /// <summary>Launches the next campaign mission with the carried kit and difficulty.</summary>
    public void LaunchCampaignMission()
    {
        // Does nothing when no campaign is active or every mission is done.
        if (CampaignMission is not { } m) return;
        var c = Campaign;
        var o = new SessionOptions
        {
            Seed = (ulong)DateTime.UtcNow.Ticks,
            WeaponId = c.WeaponId,
            WeaponLevel = c.WeaponLevel,
            Bombs = c.Bombs,
            Ruleset = c.Ruleset,
            Mode = GameMode.Campaign,
            AssistSpeed = Settings.GameSpeed < 0.999f,
        };
        Launch(new MissionLaunch(m.Id, o, false, false, false, true));
    }

    /// <summary>Called after a campaign mission is won. Carries the kit forward so the
    /// campaign remembers you.</summary>
    public bool AdvanceCampaign(string missionId, long score, string weaponId, int weaponLevel, int bombs)
    {
        var c = Campaign;
        // A result for a mission other than the current one, or one arriving with no active
        // campaign, is ignored, so a stale result cannot advance the campaign.
        if (!c.Active || CampaignMission?.Id != missionId) return false;
        c.TotalScore += score;
        c.WeaponId = weaponId;
        c.WeaponLevel = weaponLevel;
        c.Bombs = bombs;
        c.MissionIndex++;
        // With three missions and MissionIndex at 2, a win raises the index to 3, which ends the
        // campaign and counts one more completion.
        bool over = c.MissionIndex >= ContentDb.AllMissions.Count;
        if (over) { c.Active = false; c.Completions++; }
        SaveProgress();
        return over;
    }

    /// <summary>Launch a quick mission from explicit settings (used by the menu + agents).</summary>
    public void LaunchDefault(GameMode mode, string weapon, Ruleset ruleset, string? missionId = null)
    {
        var options = new SessionOptions
        {
            Seed = (ulong)DateTime.UtcNow.Ticks,
            WeaponId = weapon,
            Ruleset = ruleset,
            Mode = mode,
            AssistSpeed = Settings.GameSpeed < 0.999f,
        };
        // With no mission id, the mission defaults to Reefbreak.
        Launch(new MissionLaunch(missionId ?? ContentDb.Reefbreak.Id, options, false, false, false, false));
    }
}

/// <summary>Audio buses, created in code so the project has no fragile .tres bus layout.</summary>
public static class AudioSetup
{
    public const string Music = "Music", Engines = "Engines", Weapons = "Weapons", Impacts = "Impacts", Ambience = "Ambience", UI = "UI";
    static readonly string[] Buses = { Music, Engines, Weapons, Impacts, Ambience, UI };

    public static void EnsureBuses()
    {
        foreach (var name in Buses)
        {
            // Existing buses are skipped, so repeated ApplySettings calls never duplicate them.
            if (AudioServer.GetBusIndex(name) >= 0) continue;
            AudioServer.AddBus();
            // AddBus appends a bus, so the new one sits at index BusCount - 1.
            int i = AudioServer.BusCount - 1;
            AudioServer.SetBusName(i, name);
            AudioServer.SetBusSend(i, "Master");
        }
        int master = AudioServer.GetBusIndex("Master");
        // The limiter is added only when Master has no effects at all, so repeated calls add at
        // most one.
        if (AudioServer.GetBusEffectCount(master) == 0)
            AudioServer.AddBusEffect(master, new AudioEffectHardLimiter { CeilingDb = -0.5f, PreGainDb = 0 });
    }

    /// <summary>
    /// Levels at or below 0.001 map to -80 dB as silence; otherwise the linear level becomes dB, so
    /// 0.5 gives about -6 dB.
    /// </summary>
    static float Db(float linear) => linear <= 0.001f ? -80f : Mathf.LinearToDb(linear);

    public static void SetVolumes(SettingsDocument s)
    {
        AudioServer.SetBusVolumeDb(AudioServer.GetBusIndex("Master"), Db(s.MasterVolume));
        AudioServer.SetBusVolumeDb(AudioServer.GetBusIndex(Music), Db(s.MusicVolume));
        AudioServer.SetBusVolumeDb(AudioServer.GetBusIndex(Ambience), Db(s.AmbienceVolume));
        // One SFX slider drives all four effect buses.
        foreach (var b in new[] { Engines, Weapons, Impacts, UI })
            AudioServer.SetBusVolumeDb(AudioServer.GetBusIndex(b), Db(s.SfxVolume));
    }
}
