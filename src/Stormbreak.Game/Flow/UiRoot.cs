using Godot;

namespace Stormbreak.Game.Flow;

/// <summary>
/// Root of the menu UI tree: a full-screen Control that holds the whole tree and scales it at a
/// fixed, resolution-derived factor (<see cref="Ui.Scale"/>) so the panel sizes are authored as
/// base-weight and the ratios hold at every preset. Its Size reports the UI-space extent
/// (viewport/scale) so CenterContainer reads the right centering rectangle, and its fit tracks
/// preset/fullscreen changes. MouseFilter is Ignore because this is a scaling/centering shell
/// only.
/// </summary>
public partial class UiRoot : Control
{
    public UiRoot()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // Always, so the fit keeps tracking resolution changes while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
    }

    public override void _EnterTree() => Fit();

    public override void _Process(double delta) => Fit();

    private void Fit()
    {
        float factor = Ui.Scale;
        // A 1920-wide viewport at factor 1.5 gives a 1280-wide UI space, which the scaled root
        // then fills exactly.
        Vector2 uiSize = GetViewportRect().Size / factor;
        if (Scale.X != factor)
        {
            Scale = new Vector2(factor, factor);
        }
        if (Position != Vector2.Zero)
        {
            Position = Vector2.Zero;
        }
        if (Size != uiSize)
        {
            Size = uiSize;
        }
    }
}
