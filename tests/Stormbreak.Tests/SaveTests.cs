using Stormbreak.Core.Persistence;
using Xunit;

namespace Stormbreak.Tests;

public sealed class SaveTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own directory, deleted in
    /// Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("stormbreak").FullName;
    private string Path => System.IO.Path.Combine(_dir, "settings.json");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void MissingFilesGiveDefaults()
    {
        var loaded = SaveSchemas.Settings(Path).Load();
        Assert.Equal(LoadStatus.Defaults, loaded.Status);
        Assert.Equal(0.8f, loaded.Document.MasterVolume);
    }

    [Fact]
    public void SettingsAndProgressRoundTrip()
    {
        var settings = SaveSchemas.Settings(Path);
        Assert.True(settings.Save(new SettingsDocument { MasterVolume = 0.33f, Bindings = { ["fire"] = new() { "key:Z" }, ["roll_left"] = new() } }));
        var s = settings.Load();
        Assert.Equal(LoadStatus.Loaded, s.Status);
        Assert.Equal((0.33f, "key:Z"), (s.Document.MasterVolume, s.Document.Bindings["fire"].Single()));
        Assert.Empty(Game.Flow.Bindings.Current(s.Document, Game.Flow.Bindings.RollLeft));   // its only key was taken by a rebind

        var store = SaveSchemas.Progress(System.IO.Path.Combine(_dir, "progress.json"));
        var progress = new ProgressDocument { UnlockedMissions = { "reefbreak_2" } };
        progress.Campaign.MissionIndex = 5;
        // Record keys take the form mission/mode/ruleset/version.
        progress.Records["reefbreak/Campaign/Standard/v1"] = new ScoreRecord { BestScore = 1234, Medals = { "Gold" } };
        Assert.True(store.Save(progress));
        var p = store.Load().Document;
        Assert.Equal(("reefbreak_2", 5, 1234L), (p.UnlockedMissions.Single(), p.Campaign.MissionIndex, p.Records["reefbreak/Campaign/Standard/v1"].BestScore));
    }

    [Fact]
    public void VersionOneSettingsMigrate()
    {
        // Version 1 used Volume and a boolean Shake; true becomes a ScreenShake of 0.7.
        File.WriteAllText(Path, """{ "SchemaVersion": 1, "Volume": 0.5, "Shake": true, "MusicVolume": 0.2 }""");
        var loaded = SaveSchemas.Settings(Path).Load();
        Assert.Equal(LoadStatus.Migrated, loaded.Status);
        Assert.Equal((0.5f, 0.7f, 0.2f), (loaded.Document.MasterVolume, loaded.Document.ScreenShake, loaded.Document.MusicVolume));
    }

    [Fact]
    public void DamagedFileIsRestoredFromTheBackupAndKept()
    {
        var store = SaveSchemas.Settings(Path);
        store.Save(new SettingsDocument { MasterVolume = 0.1f });
        store.Save(new SettingsDocument { MasterVolume = 0.2f });
        // After the second save the backup holds the first (0.1); then the main file is truncated.
        File.WriteAllText(Path, "{ \"MasterVolume\": ");

        var loaded = store.Load();
        Assert.Equal(LoadStatus.RecoveredFromBackup, loaded.Status);
        Assert.Equal(0.1f, loaded.Document.MasterVolume);
        Assert.NotNull(loaded.Message);
        // The damaged file is kept beside the original as .corrupt.
        Assert.Equal("{ \"MasterVolume\": ", File.ReadAllText(Path + ".corrupt"));

        // Valid JSON of the wrong shape makes the backup unusable too, so the load falls back to
        // defaults.
        File.WriteAllText(Path + ".bak", "[]");
        loaded = store.Load();
        Assert.Equal(LoadStatus.CorruptReset, loaded.Status);
        Assert.Equal(0.8f, loaded.Document.MasterVolume);
    }

    [Fact]
    public void NewerSchemaGivesDefaultsAndIsNotOverwritten()
    {
        const string newer = """{ "SchemaVersion": 9, "MasterVolume": 0.1 }""";
        File.WriteAllText(Path, newer);
        var store = SaveSchemas.Settings(Path);
        var loaded = store.Load();
        Assert.Equal(LoadStatus.NewerSchema, loaded.Status);
        Assert.Equal(0.8f, loaded.Document.MasterVolume);
        // Saving refuses to overwrite a newer schema, leaving the file byte-for-byte unchanged.
        Assert.False(store.Save(loaded.Document));
        Assert.Equal(newer, File.ReadAllText(Path));
    }
}
