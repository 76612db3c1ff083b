namespace Zalteno.Core.Client.Inventory;

using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// The right-click menu: one column of verbs. Choosing one runs it at once
/// and then reports the choice.
/// </summary>
public sealed partial class SlotMenu : PanelContainer
{
  /// <summary>
  /// Kept in insertion order; _Ready builds one button per entry in that order, so verbs added
  /// after the menu is in the tree never appear.
  /// </summary>
  private readonly List<(string Label, Action Act)> _entries = [];
  private VBoxContainer _column = null!;
  private Vector2 _anchor;

  /// <summary>An optional header: the thing the menu is about.</summary>
  public string Title { get; init; } = string.Empty;

  /// <summary>Called once a verb has run.</summary>
  public required Action OnChosen { get; init; }

  /// <summary>Add a verb.</summary>
  public void Add(string label, Action act) => _entries.Add((label, act));

  /// <summary>True when there is nothing to show.</summary>
  public bool IsEmpty => _entries.Count == 0;

  /// <summary>Open at a screen point, keeping the panel on screen.</summary>
  public void OpenAt(Vector2 point) => _anchor = point;

  public override void _Ready()
  {
    Theme = InventoryTheme.ThemeInventory;
    StyleBoxFlat box = InventoryTheme.Box(InventoryTheme.Panel, InventoryTheme.PanelEdge, 1, 5);
    box.ContentMarginLeft = box.ContentMarginRight = box.ContentMarginTop = box.ContentMarginBottom = 6;
    AddThemeStyleboxOverride("panel", box);

    _column = new VBoxContainer { CustomMinimumSize = new Vector2(210, 0) };
    _column.AddThemeConstantOverride("separation", 2);
    AddChild(_column);

    // An empty Title means no header and no separator line.
    if (Title.Length > 0)
    {
      Label header = InventoryTheme.Text(Title, InventoryTheme.Ink, "InventoryTitle");
      header.HorizontalAlignment = HorizontalAlignment.Center;
      _column.AddChild(header);
      _column.AddChild(new HSeparator());
    }

    foreach ((string label, Action act) in _entries)
    {
      _column.AddChild(InventoryTheme.Action(label, () =>
      {
        // The verb runs before OnChosen, so whatever OnChosen does afterwards already sees the
        // verb's effect.
        act();
        OnChosen();
      }));
    }

    // First placement uses the raw anchor; _Process clamps it once the panel has a size.
    Position = _anchor;
  }

  /// <summary>
  /// Re-clamps every frame so the panel stays on screen as its size settles or the viewport
  /// changes.
  /// </summary>
  public override void _Process(double delta)
  {
    Vector2 view = GetViewportRect().Size;
    // Keeps an 8 px margin on each side. The Max stops a panel wider than the view from getting an
    // upper bound below 8, so it pins to the top-left instead.
    Position = new Vector2(
      Mathf.Clamp(_anchor.X, 8, Mathf.Max(8, view.X - Size.X - 8)),
      Mathf.Clamp(_anchor.Y, 8, Mathf.Max(8, view.Y - Size.Y - 8)));
  }
}
