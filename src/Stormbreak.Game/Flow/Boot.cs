using Godot;

namespace Stormbreak.Game.Flow;

/// <summary>First scene: prints the runtime banner, then jumps to the menu or to whatever --flags requested.
/// Also where flag-driven entry points live, so captures and regression runs don't need a UI path.</summary>
public partial class Boot : Node
{
    /// <summary>
    /// Flag handling runs in a fixed order: --harness wins, then --stress, then --autoplay or
    /// --boss, and otherwise the main menu opens.
    /// </summary>
    public override void _Ready()
    {
        // This is log output only; nothing reads it back.
        GD.Print($"Stormbreak Squadron · Godot {Engine.GetVersionInfo()["string"]} · .NET {System.Environment.Version} · {RenderingServer.GetCurrentRenderingMethod()} · window {DisplayServer.WindowGetSize()} {DisplayServer.WindowGetMode()} · screen {DisplayServer.ScreenGetSize()} · viewport {GetViewport().GetVisibleRect().Size}");

        // In-process sim harness.
        if (Cmd.Has("--harness")) {
            // The add is deferred because the root is still adding its children during this
            // _Ready, and Godot refuses direct adds then. The return skips every other flag.
            GetTree().Root.CallDeferred(Node.MethodName.AddChild, new Tools.Harness());
            return;
        }

        // Command-line hooks for headless captures and smoke tests.
        var options = new Stormbreak.Core.Sim.SessionOptions
        {
            Seed = 2026, WeaponId = Stormbreak.Core.Content.ContentDb.Cannon.Id, WeaponLevel = (int)Cmd.GetFloat("--power", 1),
        };
        // The mission comes from --mission=<id>; without it, Reefbreak is used.
        var id = Cmd.Get("--mission") ?? Stormbreak.Core.Content.ContentDb.Reefbreak.Id;
        // --stress takes priority. --boss without --autoplay gives a manual run that starts at the
        // boss, while --autoplay alone plays from the start.
        if (Cmd.Has("--stress")) App.Instance.Launch(new MissionLaunch(id, options with { Mode = Stormbreak.Core.Content.GameMode.ScoreAttack }, Stress: true));
        else if (Cmd.Has("--autoplay") || Cmd.Has("--boss")) App.Instance.Launch(new MissionLaunch(id, options with { Mode = Stormbreak.Core.Content.GameMode.ScoreAttack }, Cmd.Has("--autoplay"), StartAtBoss: Cmd.Has("--boss")));
        else App.Instance.GoTo(App.MainMenuScene);
    }
}

/// <summary>
/// Only the user arguments Godot passes through are read. They are fetched once, on first use, and
/// then cached.
/// </summary>
public static class Cmd
{
    private static string[]? _args;
    private static string[] Args => _args ??= OS.GetCmdlineUserArgs();

    public static bool Has(string flag)
    {
        // A bare flag and a flag=value form both count. Matching "flag=" rather than a plain
        // prefix keeps "--boss" from matching a longer flag name.
        foreach (var a in Args) if (a == flag || a.StartsWith(flag + "=")) return true;
        return false;
    }

    public static string? Get(string flag)
    {
        // This returns the text after the first "=". A bare flag with no value gives null.
        foreach (var a in Args) if (a.StartsWith(flag + "=")) return a[(flag.Length + 1)..];
        return null;
    }

    /// <summary>
    /// Invariant culture makes "--power=2.5" parse the same on every locale. A missing or
    /// unparsable value gives the fallback.
    /// </summary>
    public static float GetFloat(string flag, float fallback) =>
        float.TryParse(Get(flag), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : fallback;
}
