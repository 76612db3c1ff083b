using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Items;

namespace Zalteno.Core.Client.Inventory;

/// <summary>
/// Follows the pointer and explains whatever the pointer is over.
///
/// Sized once per hover rather than every frame: a tooltip resizes as its text
/// wraps, and a resize every frame reads as the panel shimmering. It keeps a
/// fixed width and grows only as tall as its content needs.
///
/// Mouse filtering is off entirely. If the tooltip itself caught the pointer it
/// would cover the very slot it was describing and flicker on and off as it
/// appeared and disappeared beneath the cursor.
/// </summary>
public sealed partial class ItemTooltip : PanelContainer
{
    /// <summary>
    /// Distance from the pointer to the tooltip's corner, on both axes. The same gap is used when
    /// the tooltip flips to the left of the pointer.
    /// </summary>
    private const int PointerGap = 18;
    private const int Width = 300;
    /// <summary>
    /// Seconds for a full fade. Alpha moves by delta / FadeTime each frame, so a frame of 0.03 s
    /// moves it by about a third of the way.
    /// </summary>
    private const float FadeTime = 0.09f;

    private VBoxContainer _body;
    private Vector2 _anchor;
    private bool _shown;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
        Theme = InventoryTheme.ThemeTooltip;

        _body = new VBoxContainer { CustomMinimumSize = new Vector2(Width, 0) };
        _body.AddThemeConstantOverride("separation", 4);
        AddChild(_body);
    }

    public override void _Process(double delta)
    {
        // A hidden tooltip is neither faded nor positioned. Present sets alpha to zero before
        // making it visible again.
        if (!Visible) return;
        float target = _shown ? 1f : 0f;
        float a      = Mathf.MoveToward(Modulate.A, target, (float)delta / FadeTime);
        Modulate     = new Color(1, 1, 1, a);
        // Visible is cleared only after a dismissed tooltip has faded all the way out. This keeps
        // the fade-out on screen before the panel goes.
        if (!_shown && a <= 0f) { Visible = false; return; }

        // Size to content once the layout has actually settled, then leave the
        // panel alone for the rest of the hover.
        if (Size != GetCombinedMinimumSize()) ResetSize();

        // Sit to the lower right of the pointer, and flip to the other side
        // rather than run off the window.
        Vector2 port = GetViewportRect().Size;
        float x = _anchor.X + PointerGap;
        float y = _anchor.Y + PointerGap;
        // Flipping puts the right edge one gap left of the pointer. The bottom edge is clamped to
        // 8 px above the window instead of flipping, so the panel stays level with the pointer.
        if (x + Size.X > port.X) x = _anchor.X - Size.X - PointerGap;
        if (y + Size.Y > port.Y) y = port.Y - Size.Y - 8;

        // The top-left corner is kept at least 8 px inside the window even when a flip would push
        // it off the left or top.
        Position = new Vector2(Mathf.Max(8, x), Mathf.Max(8, y));
    }

    /// <summary>Describe a stack and show the tooltip, fading in from wherever
    /// it last was rather than popping up.</summary>
    public void Present(ItemStack stack, Vector2 pointer)
    {
        // The anchor is set before Build so the next _Process places the new content at the right
        // spot.
        _anchor = pointer;
        Build(stack);
        if (!Visible)
        {
            Modulate = new Color(1, 1, 1, 0);
            Visible  = true;
        }
        // Present while a fade-out is running resumes from the current alpha instead of restarting
        // at zero.
        _shown = true;
    }

    /// <summary>Move without rebuilding — the text stays put while the panel
    /// follows the pointer across the slot it describes.</summary>
    public void Track(Vector2 pointer) => _anchor = pointer;

    /// <summary>
    /// The tooltip only starts fading out here. _Process hides it once alpha reaches zero.
    /// </summary>
    public void Dismiss() => _shown = false;

    private void Build(ItemStack stack)
    {
        // Each child is removed at once and freed later. If it stayed until QueueFree ran, the old
        // rows would still count towards this frame's minimum size.
        foreach (Node child in _body.GetChildren(false)) { _body.RemoveChild(child); child.QueueFree(); }
        ItemDefinition d = stack.Definition;

        // Name in the rarity's own colour, category beneath it.
        var name = InventoryTheme.Text(d.DisplayName, d.RarityColour, "TooltipTitle");
        name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _body.AddChild(name);
        // Common rarity is left out of the subtitle. Every other rarity is appended after the
        // category.
        string category = d.Rarity == Rarity.Common ? d.CategoryLabel : $"{d.CategoryLabel} · {d.Rarity}";
        _body.AddChild(InventoryTheme.Text(category, InventoryTheme.Faint, "TooltipSub"));

        if (d.Description.Length > 0)
        {
            _body.AddChild(new HSeparator());
            var desc = InventoryTheme.Text(d.Description, InventoryTheme.Dim, "TooltipDescription");
            if (UiKit.FontLore != null) desc.AddThemeFontOverride("font", UiKit.FontLore);
            desc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            // The fixed width lets autowrap break long descriptions instead of widening the panel.
            desc.CustomMinimumSize = new Vector2(Width, 0);
            _body.AddChild(desc);
        }

        _body.AddChild(new HSeparator());

        if (d.Stackable) Stat("Stack", $"{stack.Count} / {d.MaxStack}");
        // The total is shown only for more than one item, since for a single item it equals the
        // per-item weight.
        Stat("Weight", stack.Count > 1
            ? $"{d.Weight:0.##} kg each · {stack.Weight:0.##} kg total"
            : $"{d.Weight:0.##} kg");
        if (d.Damage > 0) Stat("Damage", $"{d.Damage:0.#}", InventoryTheme.Warn);
        if (d.Armour > 0) Stat("Armour", $"{d.Armour:0.#}", InventoryTheme.Good);
        if (d.ExtraSlots > 0) Stat("Capacity", $"+{d.ExtraSlots} slots", InventoryTheme.Good);
        if (d.IsEquipment) Stat("Worn on", EquipmentLayout.Caption(d.Slot));
        if (stack.TracksCondition) Stat("Condition", $"{stack.Condition * 100f:0}%",
            InventoryTheme.Gauge(stack.Condition));

        foreach ((string label, float amount) in PlayerVitals.Resolve(d.Effects))
            Stat(label, $"{amount:+0;-0}", amount >= 0 ? InventoryTheme.Good : InventoryTheme.Bad);

        if (d.Tags.Count > 0)
            _body.AddChild(InventoryTheme.Text(string.Join(" · ", d.Tags),
                InventoryTheme.Faint, "TooltipTag"));

        _body.AddChild(new HSeparator());
        _body.AddChild(InventoryTheme.Text(HintFor(stack), InventoryTheme.Faint, "TooltipHint"));
    }

    /// <summary>Label on the left, value on the right.</summary>
    private void Stat(string label, string value, System.Nullable<Color> colour = null)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        Label l = InventoryTheme.Text(label, InventoryTheme.Faint, "TooltipStat");
        l.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        Label v      = InventoryTheme.Text(value, colour ?? InventoryTheme.Ink, "TooltipStat");
        v.HorizontalAlignment = HorizontalAlignment.Right;
        row.AddChild(l);
        row.AddChild(v);
        _body.AddChild(row);
    }

    /// <summary>The gestures that apply to this stack, as a line beneath the
    /// details. Only the relevant ones, at most three.</summary>
    private static string HintFor(ItemStack stack)
    {
        ItemDefinition d = stack.Definition;
        var actions      = new List<string>();
        if (d.IsEquipment)            actions.Add("Double-click to wear");
        else if (d.IsConsumable)      actions.Add("Double-click to use");
        if (d.Stackable && stack.Count > 1) actions.Add("Ctrl-click takes half");
        actions.Add("Shift-click moves it");
        actions.Add("Right-click for options");
        // Shift-click and right-click are always added, so with an action and a split hint the
        // right-click line is the one dropped.
        return string.Join("   ", actions.Take(3));
    }
}
