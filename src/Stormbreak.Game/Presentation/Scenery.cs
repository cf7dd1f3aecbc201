using System;
using Godot;
using Godot.Bridge;
using Stormbreak.Core;

namespace Stormbreak.Game.Presentation;

/// What flies past.
///
/// Everything the run can ride on - the fixed sky, the city run, any future
/// chapter - derives from this and is driven once per frame through Update.
public abstract partial class Scenery : Node3D
{
    /// Each scenery stores its own baked storm exposure; thunder
    /// brightens every one of them, not just the one currently shown.
    public Action<float> OnThunder;

    public abstract void Update(float scroll, float storm, double delta);

    /// False for live-action footage - the ambience module still plays
    /// underneath.
    public virtual bool HasAmbience => true;

    /// Re-read the live quality tier and cap. Called when either changes
    /// mid-scene (pause -> settings -> back), so dial-backs land immediately.
    public virtual void ApplyQuality() { }

    /// The chapter's closing cinematic hands the run over here: returns the
    /// carrier to land on, or null for a flight out into space.
    public virtual Node3D BeginOutro() => null;
}
