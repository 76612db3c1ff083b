/*
 * Builds a bottom-centred row of nine hotbar slot views and keeps it in step with a
 * PlayerInventory. A click on a slot sets the inventory's selection unless SessionHud reports the
 * hotbar locked. The inventory's Changed and SelectionChanged events drive Refresh, which redraws
 * each slot and its highlight. A selection change also shows the item's name above the row, and
 * _Process fades it. Handlers are attached in _Ready and detached in _ExitTree.
 */
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;

namespace Zalteno.Core.Client.Inventory;

/// <summary>The bottom hotbar: nine slots and the selected item's name floating
/// over them. Clicking a slot selects it, but only when the hotbar is not locked.</summary>
public sealed partial class HotbarView : Control
{
    public required PlayerInventory Inventory { get; init; }

    private readonly List<SlotView> _slots = [];
    private Label _name = null!;
    /// <summary>
    /// Seconds of name display left. Alpha is this value clamped to 0..1, so from 2.5 the name
    /// stays opaque for 1.5 seconds, then fades over one.
    /// </summary>
    private double _nameFade;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Theme = InventoryTheme.ThemeInventory;

        int width = 482;

        AnchorLeft = 0.5f;
        AnchorRight = 0.5f;
        AnchorTop = 1f;
        AnchorBottom = 1f;
        // With both horizontal anchors at the midpoint, offsets of -241 and +241 centre the
        // 482-pixel width.
        OffsetLeft = -width / 2f;
        OffsetRight = width / 2f;
        // Measured from the bottom edge, this gives a 50-pixel strip 16 pixels above the screen
        // bottom.
        OffsetTop = -66f;
        OffsetBottom = -16f;

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 4);
        row.Fill();
        AddChild(row);

        for (int i = 0; i < 9; i++)
        {
            var view = new SlotView { Slot = SlotRef.Main(i), Key = (i + 1).ToString(), Side = InventoryTheme.HotbarSlotSize, Holo = true };
            view.Clicked += (slot, _) =>
            {
                if (SessionHud.HotbarLocked(Inventory.Body)) return;
                Inventory.Selected = slot.Slot.Index;
            };
            _slots.Add(view);
            row.AddChild(view);
        }

        _name = InventoryTheme.Text(string.Empty, InventoryTheme.Ink, "InventoryTitle");
        _name.HorizontalAlignment = HorizontalAlignment.Center;
        _name.MouseFilter = MouseFilterEnum.Ignore;
        _name.AddThemeConstantOverride("outline_size", 5);
        _name.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.8f));
        _name.AnchorRight = 1f;
        // Negative offsets put the label in the 20 pixels above the row.
        _name.OffsetTop = -24f;
        _name.OffsetBottom = -4f;
        AddChild(_name);

        Inventory.Changed += Refresh;
        Inventory.SelectionChanged += OnSelectionChanged;
        Refresh();
    }

    public override void _ExitTree()
    {
        Inventory.Changed -= Refresh;
        Inventory.SelectionChanged -= OnSelectionChanged;
    }

    public override void _Process(double delta)
    {
        if (_nameFade <= 0) return;
        _nameFade -= delta;
        _name.Modulate = new Color(1f, 1f, 1f, Mathf.Clamp((float)_nameFade, 0f, 1f));
    }

    private void OnSelectionChanged()
    {
        Refresh();
        ItemStack? stack = Inventory.SelectedStack;
        // An empty slot gives empty text and the default ink colour.
        _name.Text = stack?.Definition.DisplayName ?? string.Empty;
        _name.AddThemeColorOverride("font_color", stack?.Definition.RarityColour ?? InventoryTheme.Ink);
        _nameFade = 2.5;
        _name.Modulate = Colors.White;
    }

    private void Refresh()
    {
        foreach (SlotView slot in _slots)
        {
            slot.Refresh(Inventory.Hotbar(slot.Slot.Index));
            slot.SetSelected(slot.Slot.Index == Inventory.Selected);
        }
    }
}
