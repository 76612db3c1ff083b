using Godot;
using System.Collections.Generic;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.App;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Debug.Labs;

/// <summary>
/// Character lab: four figures over a plain stage, each with its own eyes, hair and brows.
/// `--ui` opens the character editor full screen instead and presses its second button.
/// </summary>
public partial class EyeLab : Control
{
  public override void _Ready()
  {
    // This checks only for the bare flag; a form like --ui=1 does not open the editor.
    bool ui = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--ui") >= 0;
    if (ui)
    {
      // the editor full screen, with the second of its buttons pressed
      AddChild(new ColorRect { Color = new Color(0.10f, 0.11f, 0.13f, 1f), AnchorRight = 1, AnchorBottom = 1 });
      CharacterScreen editor = new() { OnBack = () => { }, AnchorRight = 1, AnchorBottom = 1 };
      AddChild(editor);
      // Deferred until after this _Ready returns, so the editor's own setup in the tree has run
      // before its buttons are searched.
      Callable.From(() =>
      {
        List<MenuActionButton> cards = []; Collect(editor, cards);
        // Index 1 is the second button in tree order. With fewer than two buttons nothing is
        // pressed and the editor is simply shown.
        if (cards.Count > 1) cards[1].OnClick?.Invoke();
      }).CallDeferred();
      return;
    }
    AddChild(new ColorRect { Color = new Color(0.10f, 0.11f, 0.13f, 1f), AnchorRight = 1, AnchorBottom = 1 });
    HBoxContainer row = new() { AnchorRight = 1, AnchorBottom = 1 };
    row.AddThemeConstantOverride("separation", 8);
    AddChild(row);
    (BodyType Type, Appearance Look)[] looks =
    [
      (BodyType.Male, new Appearance { Eyes = Eyes.Presets[1].Colour, Hair = "quiff",
        HairColour = HairStyles.Colours[1].Colour, Brows = "brows_natural" }),
      (BodyType.Female, new Appearance { Eyes = Eyes.Presets[5].Colour, Hair = "blunt_bob_bangs",
        HairColour = HairStyles.Colours[4].Colour, Brows = "brows_thin" }),
      (BodyType.Male, new Appearance { Eyes = Eyes.Presets[10].Colour, Hair = "crew_cut",
        Beard = "full_beard", HairColour = HairStyles.Colours[7].Colour, Brows = "brows_bushy" }),
      (BodyType.Female, new Appearance { Eyes = Eyes.Presets[7].Colour, Hair = "ponytail",
        HairColour = HairStyles.Colours[0].Colour, Brows = "brows_arched" }),
    ];
    foreach ((BodyType type, Appearance look) in looks)
    {
      // Expand-fill on both axes lets the four portraits split the row's width evenly, with 8 px
      // between them.
      CharacterPortrait portrait = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
      row.AddChild(portrait);
      portrait.SetBody(type);
      portrait.SetAppearance(look);
    }
  }

  /// <summary>Gathers every menu button under the node, in tree order.</summary>
  private static void Collect(Node node, List<MenuActionButton> into)
  {
    // The node is checked before its children, so the order is depth-first with parents before
    // descendants.
    if (node is MenuActionButton card) into.Add(card);
    foreach (Node child in node.GetChildren()) Collect(child, into);
  }
}
