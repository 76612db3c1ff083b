using System.Collections.Generic;
using System.Collections.Frozen;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.Client.Widgets;

/// <summary>
/// What an action's key is called right now — for tips and waypoint glyphs.
/// Reads the event back out of <c>InputMap</c> rather than carrying a second
/// copy of <see cref="KeyMap"/> here, so it can never name a key the action
/// doesn't answer.
/// </summary>
public static class ActionKeys
{
    static PadStyle _padStyle;
    static bool _hooked;

    public static string? Of(string action)
    {
        Hook();
        // The pad label is tried first only while a controller is in use; an action with no pad
        // binding still gets its keyboard name.
        if (InputDevices.UsingPad)
        {
            var pad = PadOf(action);
            if (pad is not null) return pad;
        }

        return KeyOf(action);
    }

    public static string KeyOf(string action)
    {
        Hook();
        // Misses are cached too, as "?", until the bindings change.
        if (KeyCache.TryGetValue(action, out string? hit)) return hit;

        string label = "?";
        string? mouse = null;
        if (InputMap.HasAction(action))
            foreach (var input in InputMap.ActionGetEvents(action))
            {
                // A keyboard key wins over a mouse button bound to the same
                // action: "RMB" beside "F" is a coin-flip question for nothing.
                if (input is InputEventKey && Bind.FromEvent(input) is { } bind)
                {
                    // KeyCache survives a pad-style swap, so key and mouse labels are read with
                    // one fixed style to stay valid.
                    label = bind.Label(PadStyle.Xbox);
                    // Drops any mouse label already seen, so the key wins below.
                    mouse = null;
                    break;
                }

                if (input is InputEventMouseButton && mouse is null
                    && Bind.FromEvent(input) is { } mouseBind)
                    mouse = mouseBind.Label(PadStyle.Xbox);
            }

        // The mouse label is used only if no key was found; an unbound or unknown action stays
        // "?".
        label = mouse ?? label;
        KeyCache[action] = label;
        return label;
    }

    /// <summary>Same question, for the controller bound to the action — null if none is.</summary>
    public static string? PadOf(string action)
    {
        Hook();
        var style = InputDevices.Style;
        if (style != _padStyle)
        {
            // A swap renames every pad label at once; never hand back last
            // family's word for a button.
            _padStyle = style;
            PadCache.Clear();
        }

        if (PadCache.TryGetValue(action, out string? hit))
            return hit.Length > 0 ? hit : null;

        // An empty string caches "no pad binding", so the lookup isn't repeated; callers get null.
        string result = "";
        if (InputMap.HasAction(action))
            foreach (var input in InputMap.ActionGetEvents(action))
                if (Bind.FromEvent(input) is { IsPad: true } bind)
                {
                    result = bind.Label(style);
                    break;
                }

        PadCache[action] = result;
        return result.Length > 0 ? result : null;
    }

    /// <summary>Drop every memo — the cache stays valid only for one key map.</summary>
    public static void Clear()
    {
        KeyCache.Clear();
        PadCache.Clear();
    }

    static void Hook()
    {
        // Subscribes once, on first use; the handlers are never removed.
        if (_hooked) return;
        _hooked = true;
        InputBindings.Changed += Clear;
        // A device change only touches pad labels; keyboard names stay cached.
        InputDevices.Changed += () => PadCache.Clear();
    }

    static readonly Dictionary<string, string> KeyCache = [];
    static readonly Dictionary<string, string> PadCache = [];
}
