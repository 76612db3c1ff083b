using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.Client.Inventory;

/// <summary>One small parchment panel of choices pinned at a point — how you act on an item:
/// <c>Use</c>, <c>Equip</c>, <c>Drop</c>. Taking an entry runs it and then <see cref="OnChosen"/>.</summary>
public sealed partial class SlotMenu : PanelContainer
{
    /// <summary>What the panel sits on and offers — the item's name, or the slot's.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>What happens after any entry has run — the panel's to hold, not any one entry's.</summary>
    public required Action OnChosen { get; init; }

    /// <summary>An entry. <paramref name="act"/> is what runs when the player takes it.</summary>
    public void Add(string label, Action act) => _entries.Add((label, act));

    /// <summary>True when there is nothing to offer, so the caller can say no and free the panel
    /// rather than pop an empty one.</summary>
    public bool IsEmpty => _entries.Count == 0;

    /// <summary>
    /// Read once in _Ready to build the buttons, so entries added after the panel enters the tree
    /// never appear.
    /// </summary>
    private readonly List<(string Label, Action Act)> _entries = [];
    private VBoxContainer _column = default!;
    private Vector2 _anchor;

    /// <summary>
    /// Call before the panel enters the tree; _Ready places it at this point.
    /// </summary>
    public void OpenAt(Vector2 point) => _anchor = point;

    public override void _Ready()
    {
        Theme = InventoryTheme.ThemeInventory;
        var box = InventoryTheme.Box(InventoryTheme.Panel, InventoryTheme.PanelEdge, 1, 5);
        box.ContentMarginLeft = box.ContentMarginRight = box.ContentMarginTop = box.ContentMarginBottom = 6f;
        AddThemeStyleboxOverride("panel", box);

        _column = new VBoxContainer { CustomMinimumSize = new Vector2(210, 0) };
        _column.AddThemeConstantOverride("separation", 2);
        AddChild(_column);

        if (Title.Length > 0)
        {
            var head = InventoryTheme.Text(Title, InventoryTheme.Ink, "InventoryTitle");
            head.HorizontalAlignment = HorizontalAlignment.Center;
            _column.AddChild(head);
            _column.AddChild(new HSeparator());
        }

        // Each button runs its own entry first and then OnChosen.
        foreach ((var label, var act) in _entries)
            _column.AddChild(InventoryTheme.Action(label, () => { act(); OnChosen(); }));

        Position = _anchor;
    }

    /// <summary>Keep the panel on the screen when it was opened near the right or bottom edge.</summary>
    public override void _Process(double delta)
    {
        var screen = GetViewportRect().Size;
        // The clamp reruns every frame because Size is only known after layout. A 226 px panel
        // opened at x 1200 on a 1280 px screen lands at 1046. Max keeps the lower bound at 8 when
        // the panel is larger than the screen.
        Position = new Vector2(
            Mathf.Clamp(_anchor.X, 8, Mathf.Max(8, screen.X - Size.X - 8)),
            Mathf.Clamp(_anchor.Y, 8, Mathf.Max(8, screen.Y - Size.Y - 8)));
    }
}
