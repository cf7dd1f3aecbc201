using System;
using Godot;

namespace Stormbreak.Game.Presentation;

/// What flies past.
///
/// Everything the run can ride on - the ocean with its weather, deep space -
/// derives from this and is driven once per frame through Update.
public abstract partial class Scenery : Node3D
{
    /// Raised with a thunder volume in dB a moment after a lightning
    /// flash, for the audio to play.
    public Action<float> OnThunder;

    /// <summary>
    /// The only abstract member, which every scenery must implement. The other hooks default to
    /// ambience on, no quality work and no carrier.
    /// </summary>
    public abstract void Update(float scroll, float storm, double delta);

    /// False for deep space - elsewhere the ambience plays
    /// underneath.
    public virtual bool HasAmbience => true;

    /// Re-read the live quality tier and bloom. Called when either changes
    /// mid-scene (pause -> settings -> back), so dial-backs land immediately.
    public virtual void ApplyQuality() { }

    /// The chapter's closing cinematic hands the run over here: returns the
    /// carrier to land on, or null for a flight out into space.
    public virtual Node3D BeginOutro() => null;
}
