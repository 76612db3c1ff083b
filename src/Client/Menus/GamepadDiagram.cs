using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Menus;

/// <summary>
/// The Controls page's drawn gamepad: the pad's outline with each control that does something
/// labelled, left-hand controls called out down the left side and right-hand ones down the right.
/// The callouts come from the live bindings, and the button names follow the chosen pad style.
/// Menu is not rebindable and always pauses.
/// </summary>
public sealed partial class GamepadDiagram : Control
{
    /// <summary>The controls the diagram draws, each with a fixed place on the pad.</summary>
    public enum Part
    {
        LeftTrigger, LeftShoulder, LeftStick, LeftStickPress, DpadUp, DpadLeft, DpadRight, DpadDown, Back,
        RightTrigger, RightShoulder, Y, X, B, A, RightStick, RightStickPress, Start,
    }

    /// <summary>Read on every draw, since the settings screen can swap in a new binding set.</summary>
    public required Func<BindingSet> Bindings { get; init; }
    /// <summary>The pad style to name buttons by; null names them as on an Xbox pad.</summary>
    public required Func<PadStyle?> Style { get; init; }

    private const float Width = 620f, Height = 300f;
    private static readonly Color Body = new(0.16f, 0.18f, 0.22f, 0.9f);
    private static readonly Color Edge = new(0.42f, 0.46f, 0.52f, 1f);

    public GamepadDiagram()
    {
        CustomMinimumSize = new Vector2(Width, Height);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>What each control does under these bindings: the labels of the actions bound to it on
    /// the pad, joined when several share it (in different contexts); Start always reads "Pause".</summary>
    public static Dictionary<Part, string> Callouts(BindingSet bindings)
    {
        var labels = new Dictionary<Part, List<string>>();
        foreach (var entry in InputBindings.Catalogue)
        {
            if (bindings[entry.Action][InputBindings.PadSlot] is not { } bind || PartOf(bind) is not { } part)
                continue;
            if (!labels.TryGetValue(part, out var list)) labels[part] = list = new List<string>();
            if (!list.Contains(entry.Label)) list.Add(entry.Label);
        }
        var callouts = labels.ToDictionary(p => p.Key, p => string.Join(" / ", p.Value));
        callouts[Part.Start] = "Pause";
        return callouts;
    }

    /// <summary>The drawn control a pad binding lands on, or null for one the diagram has no place for.</summary>
    private static Part? PartOf(Bind bind) => bind.Kind switch
    {
        BindKind.PadButton => (JoyButton)bind.Code switch
        {
            JoyButton.A => Part.A,
            JoyButton.B => Part.B,
            JoyButton.X => Part.X,
            JoyButton.Y => Part.Y,
            JoyButton.LeftShoulder => Part.LeftShoulder,
            JoyButton.RightShoulder => Part.RightShoulder,
            JoyButton.LeftStick => Part.LeftStickPress,
            JoyButton.RightStick => Part.RightStickPress,
            JoyButton.DpadUp => Part.DpadUp,
            JoyButton.DpadDown => Part.DpadDown,
            JoyButton.DpadLeft => Part.DpadLeft,
            JoyButton.DpadRight => Part.DpadRight,
            JoyButton.Back => Part.Back,
            JoyButton.Start => Part.Start,
            _ => null,
        },
        BindKind.PadAxis => (JoyAxis)bind.Code switch
        {
            JoyAxis.TriggerLeft => Part.LeftTrigger,
            JoyAxis.TriggerRight => Part.RightTrigger,
            JoyAxis.LeftX or JoyAxis.LeftY => Part.LeftStick,
            JoyAxis.RightX or JoyAxis.RightY => Part.RightStick,
            _ => null,
        },
        _ => null,
    };

    /// <summary>The name printed on a control for the pad style.</summary>
    private static string NameOf(Part part, PadStyle style) => part switch
    {
        Part.LeftTrigger => Bind.PadAxisName(JoyAxis.TriggerLeft, 1, style),
        Part.RightTrigger => Bind.PadAxisName(JoyAxis.TriggerRight, 1, style),
        Part.LeftStick => "Left Stick",
        Part.RightStick => "Right Stick",
        Part.LeftShoulder => Bind.PadButtonName(JoyButton.LeftShoulder, style),
        Part.RightShoulder => Bind.PadButtonName(JoyButton.RightShoulder, style),
        Part.LeftStickPress => Bind.PadButtonName(JoyButton.LeftStick, style),
        Part.RightStickPress => Bind.PadButtonName(JoyButton.RightStick, style),
        Part.DpadUp => Bind.PadButtonName(JoyButton.DpadUp, style),
        Part.DpadDown => Bind.PadButtonName(JoyButton.DpadDown, style),
        Part.DpadLeft => Bind.PadButtonName(JoyButton.DpadLeft, style),
        Part.DpadRight => Bind.PadButtonName(JoyButton.DpadRight, style),
        Part.Back => Bind.PadButtonName(JoyButton.Back, style),
        Part.Start => Bind.PadButtonName(JoyButton.Start, style),
        Part.A => Bind.PadButtonName(JoyButton.A, style),
        Part.B => Bind.PadButtonName(JoyButton.B, style),
        Part.X => Bind.PadButtonName(JoyButton.X, style),
        _ => Bind.PadButtonName(JoyButton.Y, style),
    };

    /// <summary>Where each control sits on the drawn pad, in the diagram's own frame.</summary>
    private static Vector2 SpotOf(Part part) => part switch
    {
        Part.LeftTrigger => new(232, 62),
        Part.LeftShoulder => new(238, 84),
        Part.LeftStick or Part.LeftStickPress => new(250, 130),
        Part.DpadUp => new(280, 168),
        Part.DpadLeft => new(266, 182),
        Part.DpadRight => new(294, 182),
        Part.DpadDown => new(280, 196),
        Part.Back => new(290, 122),
        Part.RightTrigger => new(388, 62),
        Part.RightShoulder => new(382, 84),
        Part.Y => new(370, 110),
        Part.X => new(354, 126),
        Part.B => new(386, 126),
        Part.A => new(370, 142),
        Part.RightStick or Part.RightStickPress => new(340, 182),
        _ => new(330, 122),
    };

    public override void _Draw()
    {
        var font = UiKit.FontUiMedium ?? GetThemeDefaultFont();
        int size = UiKit.Px(12);
        var style = Style() ?? PadStyle.Xbox;
        var callouts = Callouts(Bindings());

        // The pad: a body with two grips.
        DrawRect(new Rect2(220, 90, 180, 90), Body, true);
        DrawCircle(new Vector2(240, 170), 38, Body);
        DrawCircle(new Vector2(380, 170), 38, Body);
        DrawRect(new Rect2(220, 90, 180, 90), Edge, false, 1.5f);

        // Left-hand controls are called out down the left column, right-hand ones down the right.
        var parts = Enum.GetValues<Part>();
        int left = 0, right = 0;
        foreach (var part in parts)
        {
            bool onLeft = part <= Part.Back;
            var spot = SpotOf(part);
            bool bound = callouts.TryGetValue(part, out string does);
            DrawCircle(spot, 5f, bound ? UiKit.Gold : Edge);
            if (!bound) continue;

            int row = onLeft ? left++ : right++;
            float y = 20 + row * 28;
            var text = $"{NameOf(part, style)}  {does}";
            if (onLeft)
            {
                DrawLine(spot, new Vector2(200, y - 4), Edge, 1f);
                DrawString(font, new Vector2(0, y), text, HorizontalAlignment.Right, 196, size, UiKit.Ink);
            }
            else
            {
                DrawLine(spot, new Vector2(420, y - 4), Edge, 1f);
                DrawString(font, new Vector2(424, y), text, HorizontalAlignment.Left, Width - 424, size, UiKit.Ink);
            }
        }
    }
}
