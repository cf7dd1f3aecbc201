/*
 * Holds the player's audio, display, accessibility, input and game-speed preferences as one
 * mutable object. Each property starts at a built-in default, so a freshly constructed document is
 * complete without any loading. Key bindings are kept as a map from action name to a list of
 * binding tokens.
 */
using System.Collections.Generic;
using Stormbreak.Core.Content;

namespace Stormbreak.Core.Persistence;

/// <summary>Settings document.</summary>
public sealed class SettingsDocument
{
    public const int CurrentSchema = 2;

    /// <summary>
    /// Starts at CurrentSchema, so a new document always reports the current layout. A document
    /// read from elsewhere may carry a smaller number, and comparing it with CurrentSchema is how
    /// an older one can be recognised.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchema;
    public float MasterVolume { get; set; } = 0.8f;
    public float MusicVolume { get; set; } = 0.7f;
    public float SfxVolume { get; set; } = 0.8f;
    public float AmbienceVolume { get; set; } = 0.6f;
    public bool Fullscreen { get; set; } = true;
    public bool VSync { get; set; } = true;
    public QualityTier Quality { get; set; } = QualityTier.High;
    public float RenderScale { get; set; } = 1f;
    public float HudScale { get; set; } = 1f;
    public bool ReducedFlashes { get; set; }
    public float ScreenShake { get; set; } = 0.7f;
    public bool Bloom { get; set; } = true;
    public bool ShowHitbox { get; set; } = true;
    public bool HighContrastBullets { get; set; }
    public float StickDeadZone { get; set; } = 0.2f;
    public bool MouseControls { get; set; } = true;
    public float MouseSensitivity { get; set; } = 1f;
    public bool Vibration { get; set; } = true;
    public bool PauseOnFocusLoss { get; set; } = true;
    public bool AutoFire { get; set; }
    public bool ToggleFocus { get; set; }
    public float GameSpeed { get; set; } = 1f;
    /// <summary>Binding tokens per action: actionName → tokens.</summary>
    public Dictionary<string, List<string>> Bindings { get; set; } = new();
}
