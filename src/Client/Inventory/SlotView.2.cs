/*
 * A square inventory cell that builds its icon, count, caption and key labels once in _Ready, then
 * shows whatever stack Refresh is given. Refresh uses those child controls, so it works only after
 * _Ready has built them. Background, border and condition bar are painted in _Draw from hover,
 * selection, stack and rarity, which is why Refresh, SetSelected and hover changes each queue a
 * redraw. Mouse presses and hover changes are raised as events, leaving the response to listeners.
 */
namespace Zalteno.Core.Client.Inventory;

using System;
using Godot;
using Zalteno.Core.Items;

/// <summary>
/// One cell. It knows nothing about inventories beyond the stack it holds
/// and where that stack lives (Slot). Every pane is just a grid of these.
/// </summary>
public sealed partial class SlotView : Control
{
  /// <summary>
  /// The one style box is recoloured and reused on every _Draw call.
  /// </summary>
  private readonly StyleBoxFlat _box = InventoryTheme.Box(InventoryTheme.SlotEmpty, InventoryTheme.SlotEdge, 1, 4);
  private TextureRect _icon = null!;
  private Label _count = null!;
  private Label _corner = null!;
  private Label _caption = null!;
  private bool _hovered;

  public required SlotRef Slot { get; init; }

  /// <summary>What the slot is for, drawn faintly in the middle of an empty slot.</summary>
  public string Caption { get; init; } = string.Empty;

  /// <summary>The small key hint in the top-left corner.</summary>
  public string Key { get; init; } = string.Empty;

  /// <summary>Edge of the square slot, in pixels.</summary>
  public int Side { get; init; } = 58;

  /// <summary>What the slot holds; set through Refresh.</summary>
  public ItemStack? Stack { get; private set; }

  public bool IsSelected { get; private set; }

  public event Action<SlotView, InputEventMouseButton>? Clicked;
  public event Action<SlotView, bool>? Hovered;

  public override void _Ready()
  {
    CustomMinimumSize = Vector2.One * Side;
    // Stop lets the cell itself receive mouse input; every child sets Ignore, so clicks on the
    // icon or labels still land in _GuiInput here.
    MouseFilter = MouseFilterEnum.Stop;

    _caption = InventoryTheme.Text(Caption, InventoryTheme.Faint, "SlotCaption");
    _caption.HorizontalAlignment = HorizontalAlignment.Center;
    _caption.VerticalAlignment = VerticalAlignment.Center;
    _caption.MouseFilter = MouseFilterEnum.Ignore;
    _caption.Fill();
    AddChild(_caption);

    // IgnoreSize lets the icon take the slot's size, inset 4 pixels on each side, and
    // KeepAspectCentered keeps the texture from being stretched.
    _icon = new TextureRect { ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore };
    _icon.Fill();
    _icon.OffsetLeft = _icon.OffsetTop = 4;
    _icon.OffsetRight = _icon.OffsetBottom = -4;
    AddChild(_icon);

    _count = InventoryTheme.Text(string.Empty, InventoryTheme.Ink, "SlotCount");
    if (UiKit.FontUiBold is not null) _count.AddThemeFontOverride("font", UiKit.FontUiBold);
    _count.AddThemeFontSizeOverride("font_size", 16);

    _count.HorizontalAlignment = HorizontalAlignment.Right;
    _count.VerticalAlignment = VerticalAlignment.Bottom;
    _count.MouseFilter = MouseFilterEnum.Ignore;
    _count.AddThemeConstantOverride("outline_size", 4);
    _count.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.85f));
    _count.Fill();
    _count.OffsetRight = -4;
    _count.OffsetBottom = -2;
    AddChild(_count);

    _corner = InventoryTheme.Text(Key, InventoryTheme.Faint, "SlotKey");
    if (UiKit.FontUiBold is not null) _corner.AddThemeFontOverride("font", UiKit.FontUiBold);
    _corner.AddThemeFontSizeOverride("font_size", 14);
    _corner.MouseFilter = MouseFilterEnum.Ignore;
    _corner.Position = new Vector2(4, 1);
    AddChild(_corner);

    MouseEntered += () => SetHovered(true);
    MouseExited += () => SetHovered(false);
    // Starts empty, so the caption shows and the count is blank.
    Refresh(null);
  }

  public void Refresh(ItemStack? stack)
  {
    Stack = stack;
    if (stack is null)
    {
      _icon.Texture = null;
      _count.Text = string.Empty;
      // Only an empty slot with a caption shows one.
      _caption.Visible = Caption.Length > 0;
    }
    else
    {
      ItemDefinition def = stack.Definition;
      _icon.Texture = ItemIcons.For(def);
      // One of something needs no number at all.
      _count.Text = stack.Count > 1 ? stack.Count.ToString() : string.Empty;
      _caption.Visible = false;
    }

    QueueRedraw();
  }

  public void SetSelected(bool selected)
  {
    // Skips the redraw when the selection does not change.
    if (IsSelected == selected) return;
    IsSelected = selected;
    QueueRedraw();
  }

  public override void _GuiInput(InputEvent @event)
  {
    // Any mouse button press counts; releases, motion and keys are ignored, and AcceptEvent keeps
    // the press from reaching parent controls.
    if (@event is not InputEventMouseButton { Pressed: true } press) return;
    Clicked?.Invoke(this, press);
    AcceptEvent();
  }

  public override void _Draw()
  {
    ItemDefinition? def = Stack?.Definition;
    // Hover overrides the empty and filled backgrounds.
    _box.BgColor = _hovered ? InventoryTheme.SlotHover : Stack is null ? InventoryTheme.SlotEmpty : InventoryTheme.Slot;
    // Selection outranks rarity, and only items above Common get a rarity border.
    _box.BorderColor = IsSelected ? InventoryTheme.Selected : def is { Rarity: > ItemRarity.Common } ? def.RarityColour : InventoryTheme.SlotEdge;
    _box.SetBorderWidthAll(IsSelected ? 2 : 1);
    DrawStyleBox(_box, new Rect2(Vector2.Zero, Size));

    // A full-condition item draws no bar. With Side 58 and condition 0.5, the dark track is 50
    // wide at y 52 and the coloured fill is 25 wide.
    if (Stack is { TracksCondition: true, Condition: < 1 } tracked)
    {
      var bar = new Rect2(4, Size.Y - 6, Size.X - 8, 3);
      DrawRect(bar, new Color(0, 0, 0, 0.55f));
      bar.Size = new Vector2(bar.Size.X * tracked.Condition, bar.Size.Y);
      DrawRect(bar, InventoryTheme.Gauge(tracked.Condition));
    }
  }

  private void SetHovered(bool hovered)
  {
    _hovered = hovered;
    Hovered?.Invoke(this, hovered);
    QueueRedraw();
  }
}
