using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Hud;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;

namespace Zalteno.Core.Client.Inventory;

/// <summary>One slot of an inventory grid — an empty box, with its caption and its key in the
/// corner, or a box whose icon dominates and which shows how many it holds.
///
/// The view never decides what a press does: it reports the press and lets its owner answer,
/// because where the item goes depends on what the player is doing.</summary>
public sealed partial class SlotView : Control, IPadFocusDrop
{
    /// <summary>
    /// One box per view, recoloured on every draw, so views never share colours.
    /// </summary>
    private readonly StyleBoxFlat _box = InventoryTheme.Box(InventoryTheme.SlotEmpty, InventoryTheme.SlotEdge, 1, 4);

    private TextureRect _icon = default!;
    private Label _count = default!;
    private Label _corner = default!;
    private Label _caption = default!;
    private bool _hovered;
    private HoloBox? _holoBox;

    /// <summary>The slot this view shows and presses for.</summary>
    public required SlotRef Slot { get; init; }

    /// <summary>What sits in the empty slot when there is nothing to show — "head", "tool", … Left
    /// unset, an empty slot shows no caption at all.</summary>
    public string Caption { get; init; } = string.Empty;

    /// <summary>The slot's key label — shown faint in the corner so what the key does is
    /// always on the slot, not hunted for. Empty means the slot answers no key.</summary>
    public string Key { get; init; } = string.Empty;

    /// <summary>Slot side in pixels.</summary>
    public int Side { get; init; } = InventoryTheme.SlotSize;

    /// <summary>Draw the slot as a holo plate instead of a parchment box.</summary>
    public bool Holo { get; init; }

    /// <summary>Tell the owner a mouse press happened on this slot.</summary>
    public event System.Action<SlotView, InputEventMouseButton>? Clicked;

    /// <summary>Cursor or pad focus entered or left this slot — the screen above decides what that
    /// means, because what there is to do with an item depends on what the player is doing.</summary>
    public event System.Action<SlotView, bool>? Hovered;

    /// <summary>Whether the pad can focus and press this slot at all.</summary>
    public bool PadFocusable { get; init; }

    /// <summary>A pad press on this slot — true for A, false for X. The owner decides what each
    /// means.</summary>
    public event System.Action<SlotView, bool>? PadPressed;

    /// <summary>What the slot is showing — null while it is empty. Set by Refresh().</summary>
    public ItemStack? Stack { get; private set; }

    /// <summary>Held or targeted — drawn with a firmer edge.</summary>
    public bool IsSelected { get; private set; }

    /// <summary>Mark the slot as held or targeted, and redraw when that changes.</summary>
    public void SetSelected(bool selected)
    {
        // An unchanged flag costs no redraw.
        if (IsSelected == selected)
            return;
        IsSelected = selected;
        QueueRedraw();
    }

    public override void _Ready()
    {
        // Below the default side of 58, the caption drops to 12 px.
        CustomMinimumSize = Vector2.One * Side;
        MouseFilter = MouseFilterEnum.Stop;

        _caption = InventoryTheme.Text(Caption, InventoryTheme.Faint, "SlotCaption");
        _caption.HorizontalAlignment = HorizontalAlignment.Center;
        _caption.VerticalAlignment = VerticalAlignment.Center;
        _caption.MouseFilter = MouseFilterEnum.Ignore; // Presses belong to the slot, not the label.
        _caption.AddThemeFontSizeOverride("font_size", UiKit.Px(Side < InventoryTheme.SlotSize ? 12 : 14));
        _caption.ClipText = true;
        UiKit.Fill(_caption);
        AddChild(_caption);

        // The icon takes the whole box, inset a little, so a potion reads as a potion at a glance.
        _icon = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        UiKit.Fill(_icon);
        // A 4 px inset on each side leaves a 50×50 icon area at the default side of 58.
        _icon.OffsetLeft = _icon.OffsetTop = 4;
        _icon.OffsetRight = _icon.OffsetBottom = -4;
        AddChild(_icon);

        // The count takes the slot all the same, to its bottom corner, outlined so it reads over the icon.
        _count = InventoryTheme.Text(string.Empty, InventoryTheme.Ink, "SlotCount");
        // Falls back to the theme font when the bold font is absent.
        if (UiKit.FontUiBold != null)
            _count.AddThemeFontOverride("font", UiKit.FontUiBold);
        _count.AddThemeFontSizeOverride("font_size", UiKit.Px(16));
        _count.HorizontalAlignment = HorizontalAlignment.Right;
        _count.VerticalAlignment = VerticalAlignment.Bottom;
        _count.MouseFilter = MouseFilterEnum.Ignore;
        _count.AddThemeConstantOverride("outline_size", 4);
        _count.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.85f));
        UiKit.Fill(_count);
        _count.OffsetRight = -4;
        _count.OffsetBottom = -2;
        AddChild(_count);

        // The slot's key, top-left and a size the count doesn't share — what the key does,
        // spelled on the slot.
        _corner = InventoryTheme.Text(Key, InventoryTheme.Faint, "SlotKey");
        if (UiKit.FontUiBold != null)
            _corner.AddThemeFontOverride("font", UiKit.FontUiBold);
        _corner.AddThemeFontSizeOverride("font_size", UiKit.Px(14));
        _corner.MouseFilter = MouseFilterEnum.Ignore;
        _corner.Position = new Vector2(4, 1);
        AddChild(_corner);
        if (Holo)
            _corner.AddThemeColorOverride("font_color", HoloStyle.Caption);

        MouseEntered += () => SetHovered(true);
        MouseExited += () => SetHovered(false);

        // A pad cursor rests on these, and only these: focus is what it rides on, and holding
        // focus reads the same as hover.
        if (PadFocusable)
        {
            // Only pad-focusable slots take focus. Focus enters and leaves through SetHovered,
            // just as the mouse does.
            FocusMode = FocusModeEnum.All;
            FocusEntered += () => SetHovered(true);
            FocusExited += () => SetHovered(false);
        }

        // Refresh writes to the labels and icon made above, so it may only run after _Ready.
        Refresh(null);
    }

    /// <summary>Redraw from the stack now in the slot (null when it is empty).</summary>
    public void Refresh(ItemStack? stack)
    {
        Stack = stack;
        if (stack == null)
        {
            _icon.Texture = null;
            _count.Text = string.Empty;
            _caption.Visible = Caption.Length > 0;
        }
        else
        {
            var item = stack.Definition;
            _icon.Texture = ItemIcons.For(item);
            // A single item shows no number; the count appears only from 2 up.
            _count.Text = stack.Count > 1 ? stack.Count.ToString() : string.Empty;
            _caption.Visible = false;
        }
        QueueRedraw();
    }

    /// <summary>A pad press goes out through PadPressed, a mouse press through Clicked.</summary>
    public override void _GuiInput(InputEvent @event)
    {
        // The pad check comes before the mouse check. The event only tells the owner whether A or
        // X was pressed.
        if (PadFocusable && (MenuPad.IsPad(@event, JoyButton.A) || MenuPad.IsPad(@event, JoyButton.X)))
        {
            PadPressed?.Invoke(this, MenuPad.IsPad(@event, JoyButton.A));
            AcceptEvent();
            return;
        }
        if (@event is not InputEventMouseButton { Pressed: true } ev)
            return; // Released events mean nothing to the inventory — it reacts on the press.
        Clicked?.Invoke(this, ev);
        AcceptEvent(); // The panel is full screen; don't let a miss fall through to it.
    }

    /// <summary>The plate for the slot's look, then a condition bar for worn gear.</summary>
    public override void _Draw()
    {
        var item = Stack?.Definition;

        if (Holo)
            DrawHoloBox(item);
        else
            DrawBagBox(item);

        // Gear at full condition draws no bar. A broken item draws the whole bar red and skips the
        // fill.
        if (Stack is { TracksCondition: true, Condition: < 1f } gear)
        {
            // At side 58 the bar is the 50×3 strip at (4, 52). A condition of 0.4 fills 20 px of
            // it.
            var bar = new Rect2(4, Size.Y - 6, Size.X - 8, 3);
            DrawRect(bar, new Color(0, 0, 0, 0.55f));
            if (gear.IsBroken)
            {
                DrawRect(bar, InventoryTheme.Bad);
                return;
            }
            var fill = bar;
            fill.Size = new Vector2(bar.Size.X * gear.Condition, bar.Size.Y);
            DrawRect(fill, InventoryTheme.Gauge(gear.Condition));
        }
    }

    /// <summary>The parchment box: tinted and edged by rarity, red-edged when broken, a firmer
    /// edge when selected, and a gold ring while the pad's focus rests on it.</summary>
    private void DrawBagBox(ItemDefinition? item)
    {
        // Items above Common move the slot colour 16% toward their rarity colour. The slot's alpha
        // is kept, so the box's transparency stays the same.
        var rarity = item is { Rarity: > ItemRarity.Common }
            ? InventoryTheme.Slot.Lerp(item.RarityColour with { A = InventoryTheme.Slot.A }, 0.16f)
            : InventoryTheme.Slot;
        // Hover wins over emptiness, and emptiness wins over the rarity tint.
        _box.BgColor = _hovered ? InventoryTheme.SlotHover : Stack == null ? InventoryTheme.SlotEmpty : rarity;
        // The border follows this order: selected, then broken, then rarity, then the plain edge.
        // The width is 2 only for selected or broken.
        _box.BorderColor = IsSelected
            ? InventoryTheme.Selected
            : Stack?.IsBroken == true
                ? InventoryTheme.Bad
                : item is { Rarity: > ItemRarity.Common } ? item.RarityColour : InventoryTheme.SlotEdge;
        _box.SetBorderWidthAll(IsSelected || Stack?.IsBroken == true ? 2 : 1);
        DrawStyleBox(_box, new Rect2(Vector2.Zero, Size));

        // The gold ring is 1 px inside the edge, so it doesn't cover the box's border.
        if (PadFocusable && HasFocus())
            DrawRect(new Rect2(Vector2.One, Size - Vector2.One * 2), UiKit.Gold, filled: false, width: 2);
    }

    /// <summary>The holo plate: the accent and fill follow selection, breakage, rarity and whether
    /// anything is held; hover lifts the fill, and a selected slot gets an amber glow along its foot.</summary>
    private void DrawHoloBox(ItemDefinition? item)
    {
        // Created once and reused; every field is set again on each draw.
        _holoBox ??= new HoloBox { TopGlow = 0f };
        // Held is amber, broken is the warning red, and otherwise the item's own colour when it has one.
        var accent = IsSelected ? HoloStyle.Amber
            : Stack?.IsBroken == true ? InventoryTheme.Bad
            : item is { Rarity: > ItemRarity.Common } ? item.RarityColour
            : HoloStyle.Cyan;
        _holoBox.Accent = accent;
        _holoBox.Fill = IsSelected
            ? new Color(0.22f, 0.16f, 0.05f, 0.62f)
            : Stack?.IsBroken == true
                ? new Color(0.25f, 0.05f, 0.04f, 0.55f)
                : Stack != null
                    ? HoloStyle.GlassDeep
                    : HoloStyle.Glass with { A = 0.22f };
        _holoBox.TopGlow = IsSelected ? 0.35f : item is { Rarity: > ItemRarity.Common } ? 0.25f : 0f;
        // Hover adds 0.12 to whichever fill was chosen, so an empty slot goes from 0.22 to 0.34.
        if (_hovered)
            _holoBox.Fill = _holoBox.Fill with { A = _holoBox.Fill.A + 0.12f };
        DrawStyleBox(_holoBox, new Rect2(Vector2.Zero, Size));

        if (IsSelected)
        {
            DrawRect(new Rect2(0, Size.Y - 2, Size.X, 2), HoloStyle.Amber);
            // Six 1 px rows sit above the 2 px foot line, with alpha fading from 0.3 to 0.05 in
            // steps of 0.05.
            for (var row = 0; row < 6; row++)
                DrawRect(new Rect2(0, Size.Y - 3 - row, Size.X, 1), HoloStyle.Amber with { A = 0.3f * (1f - row / 6f) });
        }
    }

    /// <summary>
    /// Hovered is raised on every call, even when the flag doesn't change.
    /// </summary>
    private void SetHovered(bool hovered)
    {
        _hovered = hovered;
        Hovered?.Invoke(this, hovered);
        QueueRedraw();
    }
}
