/*
 * Keeps the game's remappable controls as short string tokens such as "key:W" or "joy_axis:5:+",
 * stored per action in settings.Bindings, with Defaults used for any action that has no saved
 * list. Apply turns each action's tokens into Godot input events via Parse and replaces the events
 * in the global InputMap. Tokenize goes the other way, from a captured event to a token. Rebind
 * and ResetAll edit settings.Bindings and then call Apply themselves, so the InputMap follows
 * every change they make.
 */
using System;
using System.Collections.Generic;
using Godot;
using Stormbreak.Core.Persistence;

namespace Stormbreak.Game.Flow;

/// <summary>Remappable controls that live in the settings document and are pushed into Godot's InputMap.</summary>
public static class Bindings
{
    /// <summary>
    /// These strings are the InputMap action names and also the keys of Defaults and
    /// settings.Bindings.
    /// </summary>
    public const string MoveLeft = "move_left", MoveRight = "move_right", MoveUp = "move_up", MoveDown = "move_down",
        Fire = "fire", Focus = "focus", Roll = "roll", Bomb = "bomb", Pause = "pause",
        RollLeft = "roll_left", RollRight = "roll_right";

    /// <summary>
    /// Apply and Rebind walk this list, and Current indexes Defaults[action], so every entry here
    /// needs a Defaults entry or a KeyNotFoundException is thrown.
    /// </summary>
    public static readonly string[] Actions =
        [MoveUp, MoveDown, MoveLeft, MoveRight, Fire, Focus, Roll, RollLeft, RollRight, Bomb, Pause];

    /// <summary>Settings screen order. Movement listed last.</summary>
    public static readonly string[] Rebindable =
        [Fire, Focus, Roll, RollLeft, RollRight, Bomb, Pause, MoveUp, MoveDown, MoveLeft, MoveRight];

    /// <summary>
    /// An action with no label falls back to its raw name.
    /// </summary>
    public static string Label(string action) => action switch
    {
        MoveUp => "Move up", MoveDown => "Move down", MoveLeft => "Move left", MoveRight => "Move right",
        Fire => "Fire", Focus => "Focus (slow)", Roll => "Barrel roll",
        RollLeft => "Dodge roll left", RollRight => "Dodge roll right",
        Bomb => "Bomb", Pause => "Pause", _ => action,
    };

    /// <summary>
    /// Multiple device events per action: keyboard + mouse + gamepad, including triggers and D-pad.
    /// Mouse events are skipped at apply time while touch controls are enabled.
    /// </summary>
    public static readonly Dictionary<string, string[]> Defaults = new()
    {
        [MoveUp]    = ["key:W", "key:Up", "joy_button:11"],
        [MoveDown]  = ["key:S", "key:Down", "joy_button:12"],
        [MoveLeft]  = ["key:A", "key:Left", "joy_button:13"],
        [MoveRight] = ["key:D", "key:Right", "joy_button:14"],
        [Fire]      = ["key:Space", "key:J", "mouse:1", "joy_button:0", "joy_axis:5:+"],
        [Focus]     = ["key:Shift", "joy_button:9", "joy_axis:4:+"],
        [Roll]      = ["key:Ctrl", "key:K", "mouse:2", "joy_button:1", "joy_button:10"],
        [RollLeft]  = ["key:Q"],
        [RollRight] = ["key:E"],
        [Bomb]      = ["key:B", "key:L", "mouse:3", "joy_button:3", "joy_button:2"],
        [Pause]     = ["key:Escape", "key:P", "joy_button:6"],
    };

    /// <summary>Push the saved bindings (or defaults) into Godot's InputMap. Call at boot and after any change.</summary>
    public static void Apply(SettingsDocument settings)
    {
        // Events are erased before re-adding, so calling Apply again replaces bindings rather than
        // piling up duplicates.
        foreach (string action in Actions)
        {
            // The 0.35 deadzone is given only when the action is created; an action that already
            // exists keeps its deadzone.
            if (!InputMap.HasAction(action)) InputMap.AddAction(action, 0.35f);
            InputMap.ActionEraseEvents(action);
            // The touch check runs here at apply time, so switching touch controls on or off needs
            // another Apply to take effect.
            foreach (var t in Current(settings, action))
            {
                if (TouchControls.Enabled && t.StartsWith("mouse")) continue;   // stick owns touch
                // A token that Parse cannot turn into an event is skipped, leaving the action
                // without it.
                if (Parse(t) is { } ev) InputMap.ActionAddEvent(action, ev);
            }
        }
    }

    /// <summary>
    /// Returns a new list so callers can edit it freely; a saved entry wins even when it is empty,
    /// which leaves the action unbound instead of falling back to Defaults.
    /// </summary>
    public static List<string> Current(SettingsDocument settings, string action) =>
        settings.Bindings.TryGetValue(action, out var saved)
            ? new(saved) : new(Defaults[action]);

    public static InputEvent? Parse(string token)
    {
        // For example, "joy_axis:5:+" splits into "joy_axis", "5" and "+".
        var p = token.Split(':');
        switch (p[0])
        {
            // Binds by physical keycode, so the key position counts rather than the layout letter;
            // an unknown key name gives Key.None and no event.
            case "key": { var k = OS.FindKeycodeFromString(p[1]); return k == Key.None ? null : new InputEventKey { PhysicalKeycode = k }; }
            case "mouse": return new InputEventMouseButton { ButtonIndex = (MouseButton)int.Parse(p[1]) };
            // Device -1 makes the event match any connected joypad.
            case "joy_button": return new InputEventJoypadButton { ButtonIndex = (JoyButton)int.Parse(p[1]), Device = -1 };
            // Only "-" gives a negative direction; "+" or a missing third part both give +1.
            case "joy_axis": return new InputEventJoypadMotion { Axis = (JoyAxis)int.Parse(p[1]), AxisValue = p.Length > 2 && p[2] == "-" ? -1 : 1, Device = -1 };
        }
        return null;
    }

    /// <summary>Stable token for an event, or null for events we don't capture. Key releases, mouse motion,
    /// joystick noise below threshold all return null so the capture loop ignores them.</summary>
    public static string? Tokenize(InputEvent ev) => ev switch
    {
        InputEventKey k when k.Pressed && !k.Echo => "key:" + OS.GetKeycodeString(k.PhysicalKeycode != Key.None ? k.PhysicalKeycode : k.Keycode),
        InputEventMouseButton m when m.Pressed && m.ButtonIndex is MouseButton.Left or MouseButton.Right or MouseButton.Middle or MouseButton.Xbutton1 or MouseButton.Xbutton2
            => "mouse:" + (int)m.ButtonIndex,
        InputEventJoypadButton j when j.Pressed => "joy_button:" + (int)j.ButtonIndex,
        InputEventJoypadMotion a when Mathf.Abs(a.AxisValue) > 0.6f => $"joy_axis:{(int)a.Axis}:{(a.AxisValue < 0 ? "-" : "+")}",
        _ => null,
    };

    /// <summary>Families: pressing a key for a device-specific action shouldn't steal mouse/pad slots.</summary>
    public static bool IsPad(string token) => token.StartsWith("joy");
    /// <summary>
    /// Anything that does not start with "joy" or "mouse" is treated as a key.
    /// </summary>
    public static string Kind(string token) => token.StartsWith("joy") ? "pad" : token.StartsWith("mouse") ? "mouse" : "key";

    public static string Describe(string token)
    {
        var p = token.Split(':');
        // Mouse 8 and 9 become back and forward, and axes 4 and 5 are labelled as the triggers.
        return p[0] switch
        {
            "key" => p[1],
            "mouse" => int.Parse(p[1]) switch { 1 => "Mouse left", 2 => "Mouse right", 3 => "Mouse middle", 8 => "Mouse back", 9 => "Mouse forward", var b => $"Mouse {b}" },
            "joy_button" => (JoyButton)int.Parse(p[1]) switch
            {
                JoyButton.A => "Pad A", JoyButton.B => "Pad B", JoyButton.X => "Pad X", JoyButton.Y => "Pad Y",
                JoyButton.LeftShoulder => "Pad LB", JoyButton.RightShoulder => "Pad RB",
                JoyButton.Start => "Pad Start", JoyButton.Back => "Pad Back",
                JoyButton.DpadUp => "D-pad up", JoyButton.DpadDown => "D-pad down",
                JoyButton.DpadLeft => "D-pad left", JoyButton.DpadRight => "D-pad right",
                var b => $"Pad {(int)b}",
            },
            "joy_axis" => int.Parse(p[1]) switch { 4 => "Pad LT", 5 => "Pad RT", _ => $"Axis {int.Parse(p[1])}{p[2]}" },
            _ => token,
        };
    }

    /// <summary>Replace a binding: drops the same device family and steals from other actions.</summary>
    public static void Rebind(SettingsDocument settings, string action, string token)
    {
        var kind = Kind(token);
        var cur = Current(settings, action);
        // For example, rebinding Fire to "key:F" removes Space and J, leaves the mouse and pad
        // tokens, and then puts "key:F" first.
        cur.RemoveAll(t => Kind(t) == kind);   // one per device family
        cur.Insert(0, token);
        foreach (var other in Actions)
        {
            if (other == action) continue;
            var oc = Current(settings, other);
            // Only actions that actually lost the token are written back, so untouched actions
            // keep falling back to Defaults.
            if (oc.Remove(token)) settings.Bindings[other] = oc;
        }
        settings.Bindings[action] = cur;
        // Re-applies every action, since the token may have been taken from another action.
        Apply(settings);
    }

    public static void ResetAll(SettingsDocument settings)
    {
        // With no saved entries left, Current returns Defaults for every action.
        settings.Bindings.Clear();
        Apply(settings);
    }
}
