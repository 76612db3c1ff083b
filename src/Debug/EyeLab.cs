/*
 * A lab scene root that builds one of two layouts once it is ready, chosen by the command-line
 * user arguments. Without "--ui" it puts a dark full-rect backdrop under a horizontal row, and
 * each row entry is a portrait given a body type and an appearance. With "--ui" it puts the same
 * backdrop under a CharacterScreen. A deferred call then gathers the screen's menu buttons with
 * Collect and fires one button's click handler.
 */
using Godot;
using System.Collections.Generic;
using Zalteno.Core.Actor;
using Zalteno.Core.Client;

namespace Zalteno.Core.Debug; // lab only, not shipped

// Lab only. By default shows four preset portraits side by side; with --ui it
// shows the Character Screen with its second button engaged.
public partial class EyeLab : Control
{
    public override void _Ready()
    {
        // Only user arguments are checked, which are those given after "--" on the command line;
        // any other value leaves the portrait layout.
        if (!System.Array.Exists(OS.GetCmdlineUserArgs(), a => a is "--ui"))
        {
            AddChild(new ColorRect { Color = new Color(0.1f, 0.11f, 0.13f, 1), AnchorRight = 1, AnchorBottom = 1 });
            var row = new HBoxContainer { AnchorRight = 1, AnchorBottom = 1 };
            row.AddThemeConstantOverride("separation", 8);
            AddChild(row);
            var looks = new[]
            {
                (App.BodyType.Male, new Appearance
                {
                    Eyes = Zalteno.Core.Actor.Eyes.Presets[1].Item2, Hair = "quiff",
                    HairColour = Zalteno.Core.Actor.HairStyles.Colours[1].Item2, Brows = "brows_natural",
                }),
                (App.BodyType.Female, new Appearance
                {
                    Eyes = Zalteno.Core.Actor.Eyes.Presets[5].Item2, Hair = "blunt_bob_bangs",
                    HairColour = Zalteno.Core.Actor.HairStyles.Colours[4].Item2, Brows = "brows_thin",
                }),
                (App.BodyType.Male, new Appearance
                {
                    Eyes = Zalteno.Core.Actor.Eyes.Presets[10].Item2, Hair = "crew_cut", Beard = "full_beard",
                    HairColour = Zalteno.Core.Actor.HairStyles.Colours[7].Item2, Brows = "brows_bushy",
                }),
                (App.BodyType.Female, new Appearance
                {
                    Eyes = Zalteno.Core.Actor.Eyes.Presets[7].Item2, Hair = "ponytail",
                    HairColour = Zalteno.Core.Actor.HairStyles.Colours[0].Item2, Brows = "brows_arched",
                }),
            };
            foreach (var (b, a) in looks)
            {
                var p = new CharacterPortrait
                    { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
                row.AddChild(p);
                p.SetBody(b);
                p.SetAppearance(a);
            }
            // Returning here keeps the CharacterScreen branch below from also being built.
            return;
        }
        AddChild(new ColorRect { Color = new Color(0.1f, 0.11f, 0.13f, 1), AnchorRight = 1, AnchorBottom = 1 });
        var screen = new CharacterScreen { OnBack = () => { }, AnchorRight = 1, AnchorBottom = 1 };
        AddChild(screen);
        // The lookup is deferred to idle time, so it walks the screen's tree after the current
        // setup instead of during this _Ready.
        Callable.From(() =>
        {
            var bs = new List<MenuActionButton>();
            Collect(screen, bs);
            // Index 1 is the second button in pre-order; with fewer than two buttons nothing
            // fires, and a null OnClick is skipped.
            if (bs.Count > 1) bs[1].OnClick?.Invoke();
        }).CallDeferred();
    }

    private static void Collect(Node node, List<MenuActionButton> into)
    {
        // Adding the node before recursing gives depth-first pre-order, so parents come before
        // their descendants.
        if (node is MenuActionButton b) into.Add(b);
        foreach (var child in node.GetChildren()) Collect(child, into);
    }
}
