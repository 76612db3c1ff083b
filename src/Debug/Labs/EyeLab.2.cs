/*
 * Builds one of two debug layouts on a full-rect control, depending on whether the user
 * command-line arguments include "--ui". With the flag, it adds a dark backdrop and a
 * CharacterScreen, then a deferred step walks the screen's node tree and clicks the second
 * MenuActionButton it finds. Without the flag, it adds a dark backdrop and a row of four
 * CharacterPortraits with fixed male and female appearances built from eye presets, hair styles,
 * hair colours and brow names.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Debug.Labs;

public partial class EyeLab : Control
{
    public override void _Ready()
    {
        // OS.GetCmdlineUserArgs returns only the arguments placed after the "--" separator, so the
        // flag has to follow that separator on the command line.
        if (Array.IndexOf(OS.GetCmdlineUserArgs(), "--ui") >= 0)
        {
            AddChild(new ColorRect
            {
                Color = new Color(0.10f, 0.11f, 0.13f, 1f),
                AnchorRight = 1f, AnchorBottom = 1f,
            });

            var screen = new CharacterScreen
            {
                OnBack = () => { },
                AnchorRight = 1f,
                AnchorBottom = 1f,
            };
            AddChild(screen);

            // The search is deferred so it runs after _Ready returns and sees the buttons the
            // screen has built by then. Collect visits a node before its children, so index 1 is
            // the second button in tree order. With fewer than two buttons, nothing is clicked.
            Callable.From(() =>
            {
                var buttons = new List<MenuActionButton>();
                Collect(screen, buttons);
                if (buttons.Count > 1)
                    buttons[1].OnClick?.Invoke();
            }).CallDeferred();
            // Returning here keeps the portrait row out of the UI layout.
            return;
        }

        // Dark bg
        AddChild(new ColorRect
        {
            Color = new Color(0.10f, 0.11f, 0.13f, 1f),
            AnchorRight = 1f, AnchorBottom = 1f,
        });

        var row = new HBoxContainer { AnchorRight = 1f, AnchorBottom = 1f };
        row.AddThemeConstantOverride("separation", 8);
        AddChild(row);

        // 4 Portraits: Male/Female with various eye presets.
        var testCases = new[]
        {
            (BodyType.Male, new Appearance
            {
                Eyes = Eyes.Presets[1].Item2,
                Hair = "quiff",
                HairColour = HairStyles.Colours[1].Item2,
                Brows = "brows_natural"
            }),
            (BodyType.Female, new Appearance
            {
                Eyes = Eyes.Presets[5].Item2,
                Hair = "blunt_bob_bangs",
                HairColour = HairStyles.Colours[4].Item2,
                Brows = "brows_thin"
            }),
            (BodyType.Male, new Appearance
            {
                Eyes = Eyes.Presets[10].Item2,
                Hair = "crew_cut",
                Beard = "full_beard",
                HairColour = HairStyles.Colours[7].Item2,
                Brows = "brows_bushy"
            }),
            (BodyType.Female, new Appearance
            {
                Eyes = Eyes.Presets[7].Item2,
                Hair = "ponytail",
                HairColour = HairStyles.Colours[0].Item2,
                Brows = "brows_arched"
            })
        };

        foreach (var (type, appearance) in testCases)
        {
            var portrait = new CharacterPortrait
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ExpandFill
            };
            // Each portrait is in the row before SetBody and then SetAppearance are called on it.
            // ExpandFill on both axes lets the four portraits split the row's width and take its
            // full height.
            row.AddChild(portrait);
            portrait.SetBody(type);
            portrait.SetAppearance(appearance);
        }
    }

    private static void Collect(Node node, List<MenuActionButton> into)
    {
        if (node is MenuActionButton btn) into.Add(btn);
        foreach (var child in node.GetChildren())
            Collect(child, into);
    }
}
