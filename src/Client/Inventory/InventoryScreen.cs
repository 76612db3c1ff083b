using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.Client.Inventory;

/// <summary>
/// The inventory frontend: the paper-doll, the grids and the readouts, over a `PlayerInventory`.
/// This class presents and takes input — every action goes through `PlayerInventory.Perform`.
/// The layout is built once per grid size; `Refresh` only repaints contents.
/// Releasing a drag over another slot places the stack, over the dock sends it across, and
/// outside every panel throws it; releasing over a panel's body does nothing.
/// </summary>
public sealed partial class InventoryScreen : MenuScreen, IPadScreen
{
    private PanelContainer _rail = null!;
    private PanelContainer _bagFrame = null!;
    private PanelContainer _gearFrame = null!;
    private GridContainer _hotbarGrid = null!;
    private GridContainer _storageGrid = null!;
    private GridContainer _statsGrid = null!;
    private Label _slotsRead = null!;
    private Label _weightRead = null!;
    private LoadBar _weightBar = null!;
    private ItemTooltip _tooltip = null!;
    private Control _carried = null!;
    private TextureRect _carriedIcon = null!;
    private Label _carriedCount = null!;
    private readonly List<SlotView> _slots = new();
    private SlotMenu? _menu;
    private SplitDialog? _split;

    private SlotView? _hovered;

    private SlotView? _pressedOn;

    /// <summary>The slot the carried stack was lifted from, while the drag is in progress.</summary>
    private SlotView? _liftedFrom;

    private int _builtCapacity = -1;

    /// <summary>The row holding the gear, bag and store panels and the dock.</summary>
    private HBoxContainer? _panelRow;

    /// <summary>The store page's panel, built while a container is open.</summary>
    private PanelContainer? _chestFrame;

    private Label? _chestSlotsRead;
    private Label? _personalSlotsRead;

    private int _builtChestCapacity = -1;

    /// <summary>Capacities `_chestFrame` was built for.</summary>
    private int _builtPersonalCapacity = -1;

    /// <summary>What `_chestFrame` was built for. The same container commonly reopens, so the
    /// capacities alone cannot say whether the panel belongs to the current page.</summary>
    private int _builtChestId;

    private int _builtPersonalId;

    /// <summary>The slot that last had gamepad focus — focus returns here when a modal (context
    /// menu, split dialog) closes, so the player never has to hunt for the slot they were working on.</summary>
    private SlotView? _lastPadSlot;

    /// <summary>A move waiting on a store opening: `true` is the personal store, `false` the team
    /// store. It is carried out once the container arrives, within its deadline.</summary>
    private (bool Personal, SlotRef Slot, string ItemId, ulong Deadline)? _pendingSend;

    /// <summary>The left-nav inventory entry, stored so the page swap can light it up.</summary>
    private MenuActionButton _inventoryEntry = null!;

    /// <summary>Listens for the open containers, so the screen stays right while it is open.</summary>
    private Items.Inventory? _subscribedChest;

    private Items.Inventory? _subscribedPersonal;

    public required PlayerInventory Inventory { get; init; }
    public BodyType Body { get; init; }
    public required Action OnClose { get; init; }
    public Action<MenuPage>? OnOpenPage { get; init; }
    public bool HoldsKeys => _split != null || _menu != null;

    protected override float BackdropAlpha => 0.28f;
    protected override float BackdropBlurLod => 1.75f;

    /// <summary>The left-nav entry for the store page, shown while a container is open.</summary>
    private MenuActionButton? _storeEntry;

    /// <summary>Whether the store page is the one showing while a container is open.</summary>
    private bool _storeView;

    /// <summary>The container the `_storeView` choice was made for, so a page you chose is not
    /// reset every time the screen refreshes — but a store opening afresh starts on its own page.</summary>
    private int _storeViewFor;

    private StoreDock _dock = null!;

    /// <summary>The space kept free to the right of the panel row when fitting the dock.</summary>
    private const float PanelRightMargin = 24f;

    /// <summary>The store grids' width, in columns — named so the split's two ends stay coupled.</summary>
    private const int ChestMinColumns = 3;

    /// <summary>What the store grids can widen to.</summary>
    private const int ChestMaxColumns = 16;

    /// <summary>The store grids' separation, both axes.</summary>
    private const int ChestGap = 4;

    /// <summary>The width the grid's vertical scroll bar takes from the column fit.</summary>
    private const int ChestScrollBar = 14;

    public override void _Ready()
    {
        Theme = InventoryTheme.ThemeInventory;
        base._Ready();
        Inventory.Changed += OnInventoryChanged;
        Inventory.SelectionChanged += Refresh;
        Inventory.ChestChanged += OnChestChanged;
        Rebuild();
        UpdateChestSubscription();
        RebuildChest();
        // A resize re-applies the view, which refits the dock to the new width.
        GetViewport().SizeChanged += QueueApplyStoreView;
        QueueApplyStoreView();
    }

    /// <summary>The frame's content: the layout, the drag ghost and the tooltip.</summary>
    protected override void BuildScreen()
    {
        BuildLayout();
        BuildCarried();
        _tooltip = new ItemTooltip();
        AddChild(_tooltip);
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        GetViewport().SizeChanged -= QueueApplyStoreView;
        Inventory.Changed -= OnInventoryChanged;
        Inventory.SelectionChanged -= Refresh;
        Inventory.ChestChanged -= OnChestChanged;
        // Passing null detaches the container listeners.
        Subscribe(ref _subscribedChest, null);
        Subscribe(ref _subscribedPersonal, null);
    }

    public override void _Process(double delta)
    {
        var pointer = PointerAt();
        _carried.Position = pointer - _carried.Size * 0.5f;
        // Lit only while carrying over the dock. ApplyStoreView clears it, and this sets it again
        // each frame.
        if (GodotObject.IsInstanceValid(_dock)) _dock.Hot = Inventory.Cursor[0] != null && OverDock(pointer);
        if (_hovered != null) _tooltip.Track(pointer);

        // Gamepad quick actions on the focused slot: RT uses (outside the stores), LT quick-moves. No menu.
        if (_split != null || _menu != null) return;
        // The quick actions need empty hands and a non-empty focused slot.
        if (PadSlot() is not { } slot || Inventory.Cursor[0] != null || Inventory.At(slot.Slot) == null) return;
        if (Input.IsActionJustPressed("menu_trigger_right") && !slot.Slot.Area.IsStore())
        {
            Inventory.Perform(InventoryOp.Use, slot.Slot);
            return;
        }
        if (Input.IsActionJustPressed("menu_trigger_left"))
            Inventory.Perform(InventoryOp.QuickMove, slot.Slot);
    }

    /// <summary>The focused slot, only while the pad drives — mouse hover never arms the quick actions.</summary>
    private SlotView? PadSlot() =>
        InputDevices.UsingPad && GetViewport().GuiGetFocusOwner() is SlotView { PadFocusable: true } slot && _slots.Contains(slot)
            ? slot
            : null;

    /// <summary>
    /// The pointer's stand-in for the pad: a point on the focused slot's lower right, where the menu
    /// opens and the icon sits. The mouse keeps its own position.
    /// </summary>
    private Vector2 PointerAt() =>
        PadSlot() is { } slot ? slot.GlobalPosition + slot.Size * new Vector2(0.75f, 0.7f) : GetGlobalMousePosition();

    /// <summary>Resting place on entry: the last pad slot, else a slot of the bag — the hotbar
    /// first. Held while a modal is up.</summary>
    public Control? PadFocus() =>
        _split != null || _menu != null ? null
        : _lastPadSlot != null && GodotObject.IsInstanceValid(_lastPadSlot) && _lastPadSlot.IsVisibleInTree() ? _lastPadSlot
        : _slots.FirstOrDefault(v => v.Slot.Area == SlotArea.Main && v.IsVisibleInTree())
            ?? _slots.FirstOrDefault(v => v.IsVisibleInTree());

    private void OnSlotPad(SlotView view, bool primary)
    {
        _lastPadSlot = view;
        OnSlotClicked(view, new InputEventMouseButton { ButtonIndex = primary ? MouseButton.Left : MouseButton.Right, Pressed = true });
        // The pad has no release event, so the synthetic press must not leave a drag armed.
        // Otherwise the next left mouse release would place the lifted stack.
        _pressedOn = null;
        // A menu that the press opened takes the focus.
        if (_menu != null) Callable.From(() => { if (_menu != null) MenuPad.FirstFocusable(_menu)?.GrabFocus(); }).CallDeferred();
    }

    private void RefocusPadSlot()
    {
        // Mouse users keep their focus as it is. Only pad play returns it.
        if (!InputDevices.UsingPad || _lastPadSlot == null || !GodotObject.IsInstanceValid(_lastPadSlot)) return;
        // Deferred: the freed menu/dialog is still visible this frame. Visibility is re-checked
        // at fire time, since the layout may have changed underneath.
        Callable.From(() => { if (GodotObject.IsInstanceValid(_lastPadSlot) && _lastPadSlot.IsVisibleInTree()) _lastPadSlot.GrabFocus(); }).CallDeferred();
    }

    public override void _Input(InputEvent @event)
    {
        // Pressing or releasing Alt while hovering redraws the tooltip with or without the
        // comparison.
        if (@event is InputEventKey { Keycode: Key.Alt, Echo: false } keyEvent && _hovered != null)
            PresentHovered(keyEvent.Pressed);

        // Back closes the innermost thing first: the split dialog, then the menu, and only then
        // the screen.
        if (@event is (InputEventKey { Pressed: true, Echo: false }) or (InputEventJoypadButton { Pressed: true }) && MenuPad.IsBack(@event))
        {
            if (_split != null) CloseSplit();
            else if (_menu != null) CloseMenu();
            else OnClose();
            GetViewport().SetInputAsHandled();
            return;
        }

        // While the split dialog is up, the screen ignores mouse buttons entirely.
        if (@event is not InputEventMouseButton button || _split != null) return;
        var point = GetGlobalMousePosition();

        // A press closes a menu it missed, and outside every panel throws what is held.
        if (button.Pressed)
        {
            // The press still goes on after closing the menu, so the same click can also throw or
            // hit the dock.
            if (_menu != null && !_menu.GetGlobalRect().HasPoint(point)) CloseMenu();
            // A click on the dock is its own job, not the outside-panels throw.
            if (button.ButtonIndex == MouseButton.Left && OverDock(point))
            {
                PressDock();
                GetViewport().SetInputAsHandled();
                return;
            }
            // Both buttons throw outside the panels. The event is consumed only when something was
            // actually thrown.
            if (button.ButtonIndex is MouseButton.Left or MouseButton.Right && !OverPanels(point) && ThrowHeld())
                GetViewport().SetInputAsHandled();
            // Presses never reach the release logic below.
            return;
        }

        // Only the left release ends a drag.
        if (button.ButtonIndex != MouseButton.Left || _pressedOn == null) return;
        // A release over the slot the press lifted from does nothing, and the stack stays in hand.
        // That makes a plain click lift and a second click place, and it lets a double-click's
        // second press find the stack still held.
        if (SlotAt(point) is { } target && target != _pressedOn) PlaceHeld(target);
        else if (SlotAt(point) == null && OverDock(point))
        {
            if (Inventory.Cursor[0] != null) PressDock();
        }
        else if (SlotAt(point) == null && !OverPanels(point)) ThrowHeld();
        _pressedOn = null;
    }

    private void BuildLayout()
    {
        var actions = BuildRail("INVENTORY", "EXPEDITION PACK // GEAR & STORAGE", 38);
        _rail = (PanelContainer)actions.GetParent();
        var entries = MenuPages.AddEntries(actions, MenuPage.Inventory, page =>
        {
            if (page != MenuPage.Inventory) { OnOpenPage?.Invoke(page); return; }
            // Choosing Inventory while the store page shows switches back to the pack panels.
            if (_storeView) { _storeView = false; ApplyStoreView(); }
        });
        _inventoryEntry = entries[0];

        // The store page's entry, placed right under the INVENTORY row and shown while a container is open.
        _storeEntry = new MenuActionButton("TENT STORE", "Team & personal sections  ·  at the tent", () => { _storeView = true; ApplyStoreView(); }) { FocusMode = FocusModeEnum.None, Visible = false };
        actions.AddChild(_storeEntry);
        // The store entry goes right under the INVENTORY entry, not at the end of the rail.
        actions.MoveChild(_storeEntry, _inventoryEntry.GetIndex() + 1);

        actions.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });
        actions.AddChild(UiKit.Tagline(InputDevices.UsingPad
            ? $"{MenuPad.Name(JoyButton.A)}  lift / place   ·   {MenuPad.Name(JoyButton.X)}  options\n{MenuPad.Name(JoyAxis.TriggerRight)}  use   ·   {MenuPad.Name(JoyAxis.TriggerLeft)}  quick move   ·{MenuPad.Name(JoyButton.LeftShoulder)} / {MenuPad.Name(JoyButton.RightShoulder)}  pages"
            : "DRAG  move   ·   SHIFT+CLICK  quick move\nRIGHT-CLICK  options   ·   DROP OUTSIDE  throw"));
        actions.AddChild(UiKit.Gap(10));
        var close = UiKit.Action("Close  ·  Esc", OnClose);
        close.FocusMode = FocusModeEnum.None;
        actions.AddChild(close);

        var panelRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        panelRow.AddThemeConstantOverride("separation", 14);
        _panelRow = panelRow;
        BuildFullContent().AddChild(panelRow);

        _gearFrame = InventoryTheme.Frame(16, true);
        _gearFrame.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // The gear panel takes 0.7 of the bag's share of free width.
        _gearFrame.SizeFlagsStretchRatio = 0.7f;
        panelRow.AddChild(_gearFrame);
        BuildGearPanel(_gearFrame);

        _bagFrame = InventoryTheme.Frame(16, true);
        _bagFrame.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        panelRow.AddChild(_bagFrame);
        BuildBagPanel(_bagFrame);

        _dock = new StoreDock { Visible = false };
        panelRow.AddChild(_dock);
    }

    /// <summary>The left panel: the paper-doll over the stat readouts.</summary>
    private void BuildGearPanel(PanelContainer frame)
    {
        var column = new VBoxContainer { CustomMinimumSize = new Vector2(300, 0) };
        column.AddThemeConstantOverride("separation", 10);
        frame.AddChild(column);

        column.AddChild(InventoryTheme.Text("EQUIPPED", InventoryTheme.Ink, "InventoryTitle"));
        column.AddChild(new HSeparator());
        column.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });

        var paperDoll = new PaperDoll { Body = Body, SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
        column.AddChild(paperDoll);
        foreach (var slot in EquipmentLayout.DisplayOrder)
            paperDoll.Place(MakeSlot(SlotRef.Equipment(EquipmentLayout.IndexOf(slot)), EquipmentLayout.Caption(slot), side: PaperDoll.SlotSide), slot);

        column.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });
        column.AddChild(new HSeparator());

        // Two columns of stat readouts.
        _statsGrid = new GridContainer { Columns = 2 };
        _statsGrid.AddThemeConstantOverride("h_separation", 8);
        _statsGrid.AddThemeConstantOverride("v_separation", 8);
        column.AddChild(_statsGrid);
    }

    /// <summary>The right panel: the slots readout, the hotbar and carried grids, then weight and
    /// the sort and drop buttons.</summary>
    private void BuildBagPanel(PanelContainer frame)
    {
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 10);
        frame.AddChild(column);

        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 16);
        column.AddChild(header);
        var title = InventoryTheme.Text("PACK", InventoryTheme.Ink, "InventoryTitle");
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        header.AddChild(title);
        _slotsRead = InventoryTheme.Text(string.Empty, InventoryTheme.Dim, "InventoryReadout");
        _slotsRead.VerticalAlignment = VerticalAlignment.Center;
        if (UiKit.FontHud != null) _slotsRead.AddThemeFontOverride("font", UiKit.FontHud);
        header.AddChild(_slotsRead);

        column.AddChild(new HSeparator());
        column.AddChild(InventoryTheme.Text("HOTBAR   ·   1 – 9", InventoryTheme.Faint, "InventorySubheader"));
        _hotbarGrid = NewGrid();
        column.AddChild(_hotbarGrid);
        column.AddChild(UiKit.Gap(6));
        column.AddChild(InventoryTheme.Text("CARRIED", InventoryTheme.Faint, "InventorySubheader"));
        _storageGrid = NewGrid();
        column.AddChild(_storageGrid);
        column.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });
        column.AddChild(new HSeparator());

        var footer = new HBoxContainer();
        footer.AddThemeConstantOverride("separation", 10);
        column.AddChild(footer);
        var weightBlock = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, Alignment = BoxContainer.AlignmentMode.Center };
        weightBlock.AddThemeConstantOverride("separation", 4);
        footer.AddChild(weightBlock);
        var weightHeader = new HBoxContainer();
        weightBlock.AddChild(weightHeader);
        var weightTitle = InventoryTheme.Text("WEIGHT", InventoryTheme.Faint, "InventorySubheader");
        weightTitle.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        weightHeader.AddChild(weightTitle);
        _weightRead = InventoryTheme.Text(string.Empty, InventoryTheme.Dim, "InventoryReadout");
        if (UiKit.FontHud != null) _weightRead.AddThemeFontOverride("font", UiKit.FontHud);
        weightHeader.AddChild(_weightRead);
        _weightBar = new LoadBar();
        weightBlock.AddChild(_weightBar);

        footer.AddChild(new Control { CustomMinimumSize = new Vector2(12, 0) });
        var sort = InventoryTheme.Action("Sort", () => Inventory.Perform(InventoryOp.Sort, SlotRef.Main(0)), 36);
        sort.CustomMinimumSize = new Vector2(110, 36);
        sort.Alignment = HorizontalAlignment.Center;
        sort.TooltipText = "Sort the carried rows (the hotbar is left as it is)";
        sort.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        footer.AddChild(sort);
        var drop = InventoryTheme.Action("Drop selected", DropSelected, 36);
        drop.CustomMinimumSize = new Vector2(130, 36);
        drop.Alignment = HorizontalAlignment.Center;
        drop.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        footer.AddChild(drop);
    }

    /// <summary>Both bag grids: nine columns with 4 px separators.</summary>
    private static GridContainer NewGrid()
    {
        var grid = new GridContainer { Columns = 9 };
        grid.AddThemeConstantOverride("h_separation", 4);
        grid.AddThemeConstantOverride("v_separation", 4);
        return grid;
    }

    /// <summary>
    /// The drag ghost: an icon-and-count readout stuck to the cursor, never framed. The count sits
    /// in the corner, in ink over a dark outline, same as the slots'.
    /// </summary>
    private void BuildCarried()
    {
        // The ghost ignores the mouse so it never covers the slot under the cursor. ZIndex 10
        // keeps it above the panels.
        _carried = new Control { MouseFilter = MouseFilterEnum.Ignore, Size = Vector2.One * 58, ZIndex = 10, Visible = false };
        AddChild(_carried);
        _carriedIcon = new TextureRect { ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore, Modulate = new Color(1, 1, 1, 0.9f) };
        UiKit.Fill(_carriedIcon);
        _carried.AddChild(_carriedIcon);
        _carriedCount = InventoryTheme.Text(string.Empty, InventoryTheme.Ink, "SlotCount");
        if (UiKit.FontHud != null) _carriedCount.AddThemeFontOverride("font", UiKit.FontHud);
        _carriedCount.HorizontalAlignment = HorizontalAlignment.Right;
        _carriedCount.VerticalAlignment = VerticalAlignment.Bottom;
        _carriedCount.AddThemeConstantOverride("outline_size", 4);
        _carriedCount.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.85f));
        UiKit.Fill(_carriedCount);
        _carried.AddChild(_carriedCount);
    }

    /// <summary>A slot view, wired to the screen's click, pad and hover handlers.</summary>
    private SlotView MakeSlot(SlotRef slot, string caption = "", string key = "", int side = InventoryTheme.SlotSize)
    {
        var view = new SlotView { Slot = slot, Caption = caption, Key = key, Side = side, PadFocusable = true };
        view.Clicked += OnSlotClicked;
        view.PadPressed += OnSlotPad;
        view.Hovered += OnSlotHovered;
        _slots.Add(view);
        return view;
    }

    /// <summary>The bag changed: rebuild when its size changed, else only repaint.</summary>
    private void OnInventoryChanged()
    {
        // A bag whose size changed gets new slot views. The same size only repaints.
        if (Inventory.Main.Size != _builtCapacity) Rebuild();
        else Refresh();
    }

    /// <summary>Rebuilds the bag's slots: the first nine go to the hotbar, the rest to the carried grid.</summary>
    private void Rebuild()
    {
        // A snapshot, since views are removed from `_slots` while iterating.
        foreach (var view in _slots.Where(v => v.Slot.Area == SlotArea.Main).ToArray()) { _slots.Remove(view); view.QueueFree(); }
        // Any of the freed views may be the one hovered, pressed or lifted. None of these may
        // point at a freed slot.
        _hovered = null;
        if (_pressedOn?.Slot.Area == SlotArea.Main) _pressedOn = null;
        if (_liftedFrom?.Slot.Area == SlotArea.Main) _liftedFrom = null;
        _builtCapacity = Inventory.Main.Size;
        for (var i = 0; i < _builtCapacity; i++)
        {
            // Bag slots 0–8 form the hotbar and are keyed "1"–"9". Every later slot goes to the
            // carried grid.
            var onHotbar = i < 9;
            var view = MakeSlot(SlotRef.Main(i), key: onHotbar ? HotbarKey(i) : string.Empty);
            (onHotbar ? _hotbarGrid : _storageGrid).AddChild(view);
        }

        Refresh();
    }

    /// <summary>
    /// The set of open containers changed: follow it, rebuild the store page, re-apply the page
    /// choice and carry out a send that was waiting on the container.
    /// </summary>
    private void OnChestChanged()
    {
        UpdateChestSubscription();
        RebuildChest();
        QueueApplyStoreView();
        SendPending();
    }

    /// <summary>
    /// The camp whose tent the local player is standing at (within 4 m), if its rules admit the
    /// player's team; null otherwise.
    /// </summary>
    private static int? TentInReach()
    {
        var network = GameSession.Current;
        var player = network?.LocalClient?.Body;
        if (network == null || player == null || WorldRuntime.Current is not { } world)
            return null;
        var field = world.Field;
        var at = player.GlobalPosition;
        // 16 is 4 m squared, compared against the squared distance to the tent.
        if (!CampSites.TryAt(field, at.X, at.Z, 0f, out var camp) || at.DistanceSquaredTo(CampSites.Tent(camp)) > 16f)
            return null;
        var team = network.Teams.TeamOf(network.Multiplayer.GetUniqueId());
        return CampSites.Admits(camp.Team, team, network.Teams.Rules.Teams) ? camp.Team : null;
    }

    /// <summary>
    /// Files a stack in this camp's store: the send is remembered with a three-second deadline,
    /// the store is asked to open, and the move goes through on the container's arrival.
    /// </summary>
    private void SendToTent(SlotRef slot, ItemStack stack, int camp, bool personal)
    {
        // The deadline is 3000 ms from now. A container arriving later than that drops the send.
        _pendingSend = (personal, slot, stack.ItemId, Time.GetTicksMsec() + 3000);
        BuildField.Current?.RequestOpenCampStore(camp);
    }

    /// <summary>Carries out a pending send once its container is here, inside the deadline.</summary>
    private void SendPending()
    {
        // Waits until the container the send targets is open. It stays pending through changes
        // where that container is not yet open.
        if (_pendingSend is not (var personal, var slot, var itemId, var deadline)
            || (personal ? Inventory.OpenPersonal : Inventory.OpenChest) == null)
            return;
        // Cleared as soon as the container is here, whether or not the send then goes through. A
        // late or changed send is dropped, never retried.
        _pendingSend = null;
        // The slot must still hold what was promised.
        if (Time.GetTicksMsec() > deadline || Inventory.At(slot) is not { } held || held.ItemId != itemId) return;
        if (personal) MoveInto(slot, SlotArea.PersonalStore);
        else Inventory.Perform(InventoryOp.QuickMove, slot);
    }

    /// <summary>
    /// Moves a stack into one store: onto a matching stack with room, else into the first free slot.
    /// </summary>
    private void MoveInto(SlotRef from, SlotArea area)
    {
        if (Inventory.At(from) is not { } stack) return;
        var store = Inventory.Container(area);
        var target = -1;
        // First pass: the first stack of the same kind that still has room.
        for (var i = 0; i < store.Size && target < 0; i++)
            if (store[i] is { } other && other.CanStackWith(stack) && other.SpaceLeft > 0) target = i;
        // Second pass, only when the first found nothing: the first empty slot. A store with
        // neither gets no move.
        for (var i = 0; i < store.Size && target < 0; i++)
            if (store[i] == null) target = i;
        if (target >= 0) Inventory.Perform(InventoryOp.Move, from, new SlotRef(area, target));
    }

    private void QueueApplyStoreView() => Callable.From(ApplyStoreView).CallDeferred();

    /// <summary>
    /// Shows either the store page or the gear and bag panels, sets the dock and the left nav's
    /// entries to match, and keeps pad focus on a visible slot.
    /// </summary>
    private void ApplyStoreView()
    {
        if (!IsInsideTree() || !GodotObject.IsInstanceValid(_gearFrame)) return;
        var show = _chestFrame != null && GodotObject.IsInstanceValid(_chestFrame) && Inventory.AnyStoreOpen;
        if (!show) { _storeView = false; _storeViewFor = 0; }
        // A store opening afresh starts on its own page.
        else if (_storeViewFor == 0) _storeView = true;
        // Records the chest's id when there is one, else the personal store's.
        if (show) _storeViewFor = Inventory.OpenChestId != 0 ? Inventory.OpenChestId : Inventory.OpenPersonalId;
        var storePage = show && _storeView;
        _gearFrame.Visible = !storePage;
        _bagFrame.Visible = !storePage;
        // `_chestFrame` is only touched when `show`, which already proved it exists and is valid.
        if (show) _chestFrame!.Visible = storePage;
        _dock.Visible = show;
        _dock.Hot = false;
        RefreshDock();
        // FitRow measures the row, so it runs after RefreshDock has set the dock's label and size.
        FitRow();
        // A focused slot that the swap hid hands the focus to the first visible one.
        if (InputDevices.UsingPad && GetViewport().GuiGetFocusOwner() is SlotView focused && !focused.IsVisibleInTree())
            Callable.From(() => _slots.FirstOrDefault(view => view.IsVisibleInTree() && view.PadFocusable)?.GrabFocus()).CallDeferred();
        if (_storeEntry != null)
        {
            var tent = TentOpen;
            _storeEntry.Visible = show;
            _storeEntry.SetTitle(tent ? "TENT STORE" : "STORAGE CHEST");
            _storeEntry.SetSubtitle(tent ? "Team & personal sections  ·  at the tent" : "The chest you opened");
            _storeEntry.SetActive(storePage, false);
        }
        _inventoryEntry.SetActive(!storePage, false);
    }

    /// <summary>Whether the panel shows the store page.</summary>
    private bool StorePageShowing => _chestFrame is { Visible: true } && Inventory.AnyStoreOpen;

    /// <summary>Labels the dock with the other side of the move: the pack while the store page
    /// shows, else the open store.</summary>
    private void RefreshDock()
    {
        // Past this guard some store is open, so `store` below is never null.
        if (!GodotObject.IsInstanceValid(_dock) || !_dock.Visible || !Inventory.AnyStoreOpen) return;
        if (StorePageShowing)
            _dock.Show(StoreDock.Glyph.Pack, "PACK", $"{Inventory.Main.UsedSlots} / {Inventory.Main.Size}");
        else
        {
            var tent = TentOpen;
            var store = Inventory.OpenChest ?? Inventory.OpenPersonal;
            _dock.Show(tent ? StoreDock.Glyph.Tent : StoreDock.Glyph.Chest, tent ? "TENT STORE" : "CHEST", $"{store!.UsedSlots} / {store.Size}");
        }
    }

    /// <summary>Folds the dock to its compact tile when the row does not fit the window, and hides
    /// it when even the tile does not fit.</summary>
    private void FitRow()
    {
        if (!IsInsideTree() || !GodotObject.IsInstanceValid(_panelRow) || !_dock.Visible || StorePageShowing)
            { _dock.Compact = false; return; }
        // The room left for the row on screen. For example, a 1920 px window with the row starting
        // at x 300 leaves 1920 − 300 − 24 = 1596 px.
        var fits = GetViewportRect().Size.X - _panelRow!.GlobalPosition.X - PanelRightMargin;
        // Always tries the full dock first, so a window that has grown gets it back.
        _dock.Compact = false;
        if (_panelRow.GetCombinedMinimumSize().X <= fits) return;
        _dock.Compact = true;
        // The dock is hidden here, but ApplyStoreView sets `Visible` again from `show` before
        // every fit. Each resize retries.
        if (_panelRow.GetCombinedMinimumSize().X > fits) _dock.Visible = false;
    }

    private bool OverDock(Vector2 point) => _dock.IsVisibleInTree() && _dock.GetGlobalRect().HasPoint(point);

    /// <summary>The dock's press: from empty hands it flips between the store page and the pack;
    /// carrying, it sends the stack across to the other side.</summary>
    private void PressDock()
    {
        var onPack = StorePageShowing;
        // Empty-handed, the dock flips the page: from the store page back to the pack, else to the
        // store page.
        if (Inventory.Cursor[0] == null) { _storeView = !onPack; ApplyStoreView(); return; }
        if (onPack) SendHeldToPack();
        else Inventory.Perform(InventoryOp.QuickMove, SlotRef.Cursor);
        // The stack has left the hand, so no double-click may treat it as lifted any more.
        _liftedFrom = null;
    }

    /// <summary>The store page's send to the pack: the carried stack is set down in the store —
    /// back where it was lifted, else the first free store slot — then quick-moved to the pack.</summary>
    private void SendHeldToPack()
    {
        // Index −1 stands for "no target yet". The loops below run only while the target is not
        // valid.
        var target = new SlotRef(SlotArea.Chest, -1);
        // The lifted-from slot must be a store slot that is still empty and still inside its
        // container, which may have shrunk since the lift.
        if (_liftedFrom is { } from && from.Slot.Area.IsStore() && Inventory.At(from.Slot) == null && from.Slot.Index < Inventory.Container(from.Slot.Area).Size)
            target = from.Slot;
        // …or the first free store slot: the chest, else the personal store.
        foreach (var area in new[] { SlotArea.Chest, SlotArea.PersonalStore })
        {
            var store = Inventory.Container(area);
            for (var i = 0; !target.IsValid && i < store.Size; i++)
                if (store[i] == null) target = new SlotRef(area, i);
        }
        if (!target.IsValid) return;
        // Two steps: set the stack down in the store, then quick-move it from there to the pack.
        Inventory.Perform(InventoryOp.Move, SlotRef.Cursor, target);
        Inventory.Perform(InventoryOp.QuickMove, target);
    }

    /// <summary>Keeps change listening on whatever containers are open right now.</summary>
    private void UpdateChestSubscription()
    {
        Subscribe(ref _subscribedChest, Inventory.OpenChest);
        Subscribe(ref _subscribedPersonal, Inventory.OpenPersonal);
    }

    private void Subscribe(ref Items.Inventory? subscribed, Items.Inventory? open)
    {
        // The same container again is left alone, so a listener is never added twice.
        if (subscribed == open) return;
        if (subscribed != null) subscribed.Changed -= OnChestInventoryChanged;
        subscribed = open;
        if (subscribed != null) subscribed.Changed += OnChestInventoryChanged;
    }

    private void OnChestInventoryChanged()
    {
        // A closed container's size is null, and null never equals the built −1, so a closed side
        // always goes to RebuildChest. RebuildChest counts closed as −1 in its own test, so it
        // usually only repaints.
        if (Inventory.OpenChest?.Size == _builtChestCapacity && Inventory.OpenPersonal?.Size == _builtPersonalCapacity)
            Refresh();
        else RebuildChest();
    }

    /// <summary>
    /// The store page appearing, changing or going away: an unchanged container set only repaints,
    /// anything else tears the panel down and builds it again for the open containers.
    /// </summary>
    private void RebuildChest()
    {
        var open = Inventory.AnyStoreOpen;
        // The ids and the capacities must all match. The same container reopening with a new size,
        // or a different one of the same size, is rebuilt.
        if (open && _chestFrame != null
            && Inventory.OpenChestId == _builtChestId && Inventory.OpenPersonalId == _builtPersonalId
            && (Inventory.OpenChest?.Size ?? -1) == _builtChestCapacity
            && (Inventory.OpenPersonal?.Size ?? -1) == _builtPersonalCapacity)
        { Refresh(); return; }
        if (_chestFrame != null)
        {
            // Copied to an array first, because the loop removes from `_slots`.
            foreach (var view in _slots.Where(v => v.Slot.Area.IsStore()).ToArray()) { _slots.Remove(view); view.QueueFree(); }
            if (_hovered?.Slot.Area.IsStore() == true) { _hovered = null; _tooltip.Dismiss(); }
            if (_pressedOn?.Slot.Area.IsStore() == true) _pressedOn = null;
            if (_liftedFrom?.Slot.Area.IsStore() == true) _liftedFrom = null;

            // The frame is removed now because QueueFree waits until the frame ends, and the row
            // would measure and show both panels meanwhile.
            _panelRow!.RemoveChild(_chestFrame);
            _chestFrame.QueueFree();
            _chestFrame = null;
            _chestSlotsRead = null;
            _personalSlotsRead = null;
            _builtChestCapacity = -1;
            _builtPersonalCapacity = -1;
            _builtChestId = _builtPersonalId = 0;
        }

        if (!open) return;

        _chestFrame = InventoryTheme.Frame(16, true);
        _chestFrame.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _chestFrame.SizeFlagsStretchRatio = 0.8f;
        _panelRow!.AddChild(_chestFrame);
        // The dock stays last in the row.
        _panelRow.MoveChild(_dock, -1);
        _builtChestId = Inventory.OpenChestId;
        _builtPersonalId = Inventory.OpenPersonalId;
        // −1 marks a closed side, matching the test at the top of this method.
        _builtChestCapacity = Inventory.OpenChest?.Size ?? -1;
        _builtPersonalCapacity = Inventory.OpenPersonal?.Size ?? -1;
        BuildChestPanel(_chestFrame);
        Refresh();
    }

    /// <summary>Whether the open container is a camp store — the team's or the player's own account.</summary>
    private bool TentOpen => BuildField.IsCampStoreId(Inventory.OpenChestId) || BuildField.IsCampStoreId(Inventory.OpenPersonalId);

    /// <summary>
    /// The store page's contents: a camp store shows the personal section over the team section;
    /// a plain chest keeps its one grid.
    /// </summary>
    private void BuildChestPanel(PanelContainer frame)
    {
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 10);
        frame.AddChild(column);

        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 16);
        column.AddChild(header);
        var tent = TentOpen;
        var title = InventoryTheme.Text(tent ? "TENT STORE" : "STORAGE CHEST", InventoryTheme.Ink, "InventoryTitle");
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        header.AddChild(title);
        column.AddChild(new HSeparator());

        if (!tent)
        {
            _chestSlotsRead = SlotsReadout();
            header.AddChild(_chestSlotsRead);
            column.AddChild(InventoryTheme.Text("CHEST", InventoryTheme.Faint, "InventorySubheader"));
            column.AddChild(StoreGrid(SlotArea.Chest, Inventory.OpenChest!.Size, 1f));
            return;
        }

        var personal = Inventory.OpenPersonal;
        if (personal != null)
        {
            _personalSlotsRead = SlotsReadout();
            column.AddChild(SectionHeader("PERSONAL", "ONLY YOU · AT ANY CAMP YOU MAY ENTER", _personalSlotsRead));
            column.AddChild(StoreGrid(SlotArea.PersonalStore, personal.Size, 1f));
        }
        if (Inventory.OpenChest is { } team)
        {
            _chestSlotsRead = SlotsReadout();
            column.AddChild(SectionHeader("TEAM", "SHARED WITH EVERYONE THIS CAMP ADMITS", _chestSlotsRead));
            // The team grid gets three times the personal grid's share of the column's height.
            column.AddChild(StoreGrid(SlotArea.Chest, team.Size, 3f));
        }
    }

    /// <summary>A store's slots readout label.</summary>
    private static Label SlotsReadout()
    {
        var read = InventoryTheme.Text(string.Empty, InventoryTheme.Dim, "InventoryReadout");
        read.VerticalAlignment = VerticalAlignment.Center;
        if (UiKit.FontHud != null) read.AddThemeFontOverride("font", UiKit.FontHud);
        return read;
    }

    /// <summary>Name and about on the left, the slots reading on the right — the camp store's section lines.</summary>
    private static HBoxContainer SectionHeader(string name, string about, Label slotsRead)
    {
        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 12);
        header.AddChild(InventoryTheme.Text(name, InventoryTheme.Ink, "InventoryReadout"));
        var aboutLabel = InventoryTheme.Text(about, InventoryTheme.Faint, "InventorySubheader");
        aboutLabel.VerticalAlignment = VerticalAlignment.Center;
        aboutLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        header.AddChild(aboutLabel);
        header.AddChild(slotsRead);
        return header;
    }

    private ScrollContainer StoreGrid(SlotArea area, int size, float share)
    {
        // Starts at the minimum, 3 columns. FitChestColumns widens it once the scroll has a width.
        var grid = new GridContainer { Columns = 3 };
        grid.AddThemeConstantOverride("h_separation", 4);
        grid.AddThemeConstantOverride("v_separation", 4);
        // Scrolls vertically only; `share` sets the section's part of the column's height.
        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.ShowNever,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SizeFlagsStretchRatio = share,
            CustomMinimumSize = new Vector2(200, 120),
        };
        scroll.AddChild(grid);
        // The lambda keeps `grid`, so the fit checks the grid is still valid before touching it.
        scroll.Resized += () => FitChestColumns(scroll, grid);
        for (var i = 0; i < size; i++) grid.AddChild(MakeSlot(new SlotRef(area, i)));
        FitChestColumns(scroll, grid);
        return scroll;
    }

    /// <summary>The store grids take as many columns as the scroll's width fits in full slots,
    /// between `ChestMinColumns` and `ChestMaxColumns`.</summary>
    private static void FitChestColumns(ScrollContainer scroll, GridContainer grid)
    {
        if (!GodotObject.IsInstanceValid(grid)) return;
        // Fits n slots of 58 px with n − 1 gaps of 4 px after the scroll bar's 14 px, so adding
        // one gap to the width and dividing by 62 counts whole slots. For example, 400 px gives
        // (400 − 14 + 4) / 62 = 6.3, which is 6 columns (6 × 58 + 5 × 4 + 14 = 382 ≤ 400). A zero
        // width gives −0.16, which floors to −1 and clamps up to 3.
        var columns = Mathf.Clamp(Mathf.FloorToInt((scroll.Size.X - ChestScrollBar + ChestGap) / (InventoryTheme.SlotSize + ChestGap)), ChestMinColumns, ChestMaxColumns);
        if (grid.Columns != columns) grid.Columns = columns;
    }

    private void Refresh()
    {
        foreach (var view in _slots)
        {
            view.Refresh(Inventory.At(view.Slot)); // nulls, for the slots that just emptied
            // Only bag slots can show the hotbar selection.
            view.SetSelected(view.Slot.Area == SlotArea.Main && view.Slot.Index == Inventory.Selected);
        }

        RefreshCarried();
        RefreshReadouts();
    }

    private void RefreshCarried()
    {
        var held = Inventory.Cursor[0];
        _carried.Visible = held != null;
        if (held == null) return;
        _carriedIcon.Texture = ItemIcons.For(held.Definition);
        // A single item shows no count.
        _carriedCount.Text = held.Count > 1 ? held.Count.ToString() : string.Empty;
    }

    private void RefreshReadouts()
    {
        // Slots first, so the dock's count in the very same refresh is the settled one.
        _slotsRead.Text = $"{Inventory.Main.UsedSlots} / {Inventory.Main.Size} slots";
        RefreshDock();
        // An empty-sized bag reads as 0 fill instead of dividing by zero. Fill of 1 or more is bad
        // and 0.9 or more warns. For example, 17 / 18 = 0.94 warns.
        var slotFill = Inventory.Main.Size > 0 ? Inventory.Main.UsedSlots / (float)Inventory.Main.Size : 0f;
        _slotsRead.AddThemeColorOverride("font_color", slotFill >= 1 ? InventoryTheme.Bad : slotFill >= 0.9f ? InventoryTheme.Warn : InventoryTheme.Ink);

        var weight = Inventory.TotalWeight;
        // Negative while under the limit. It is only printed when overloaded.
        var excess = weight - Inventory.CarryLimit;
        _weightRead.Text = Inventory.Overloaded
            ? $"OVERLOADED  +{excess:0.#} kg   {weight:0.#} / {Inventory.CarryLimit:0.#} kg"
            : $"{weight:0.#} / {Inventory.CarryLimit:0.#} kg";
        _weightRead.AddThemeColorOverride("font_color", Inventory.Overloaded ? InventoryTheme.Bad : InventoryTheme.Ink);
        _weightBar.Set(weight, Inventory.CarryLimit);

        // The readout cells are rebuilt on every refresh. They are removed first so the
        // queued-free cells never show beside the new ones.
        foreach (var child in _statsGrid.GetChildren()) { _statsGrid.RemoveChild(child); child.QueueFree(); }
        var armour = Inventory.Equipment.Stacks.Sum(stack => stack.Definition.Armour);
        var warmth = Inventory.WarmthTotal;
        var fireResist = Inventory.FireResistanceTotal;
        // Counts slots beyond a base of 18. For example, a 27-slot bag reads "+9", and 18 or fewer
        // reads "—".
        var extraSlots = Inventory.Main.Size - 18;
        Reading("Armour", armour > 0 ? $"{armour:0.#}" : "—", armour > 0 ? InventoryTheme.Good : InventoryTheme.Faint);
        Reading("Warmth", warmth > 0 ? $"+{warmth:0.#} °C" : "—", warmth > 0 ? InventoryTheme.Good : InventoryTheme.Faint);
        Reading("Fire Resist", fireResist > 0 ? $"{fireResist:0.#}" : "—", fireResist > 0 ? InventoryTheme.Good : InventoryTheme.Faint);
        Reading("Extra slots", extraSlots > 0 ? $"+{extraSlots}" : "—", extraSlots > 0 ? InventoryTheme.Good : InventoryTheme.Faint);

        ShowSlotsRead(_chestSlotsRead, Inventory.OpenChest);
        ShowSlotsRead(_personalSlotsRead, Inventory.OpenPersonal);
    }

    /// <summary>One store's slots reading, with the bag's own bad/warn/good thresholds.</summary>
    private static void ShowSlotsRead(Label? read, Items.Inventory? store)
    {
        if (read == null || store == null || !GodotObject.IsInstanceValid(read)) return;
        read.Text = $"{store.UsedSlots} / {store.Size} slots";
        var fill = store.Size > 0 ? store.UsedSlots / (float)store.Size : 0f;
        read.AddThemeColorOverride("font_color", fill >= 1 ? InventoryTheme.Bad : fill >= 0.9f ? InventoryTheme.Warn : InventoryTheme.Ink);
    }

    private void Reading(string label, string value, Color colour)
    {
        // `Faint` is the "nothing here" marker (see the readout calls above).
        bool active = colour != InventoryTheme.Faint;
        var cell = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // Inactive cells get a dimmed empty-slot fill and edge. Active cells get an edge in their
        // value's colour.
        var style = InventoryTheme.Box(active ? InventoryTheme.Slot : InventoryTheme.SlotEmpty with { A = 0.55f }, active ? colour with { A = 0.45f } : InventoryTheme.SlotEdge with { A = 0.5f }, 1, 5);
        style.ContentMarginLeft = 12;
        style.ContentMarginRight = 12;
        style.ContentMarginTop = 5;
        style.ContentMarginBottom = 5;
        cell.AddThemeStyleboxOverride("panel", style);
        var stack = new VBoxContainer();
        stack.AddThemeConstantOverride("separation", 0);
        cell.AddChild(stack);
        var number = InventoryTheme.Text(value, colour, "InventoryTitle");
        if (UiKit.FontHud != null) number.AddThemeFontOverride("font", UiKit.FontHud);
        stack.AddChild(number);
        stack.AddChild(InventoryTheme.Text(label, InventoryTheme.Dim, "InventorySubheader"));
        _statsGrid.AddChild(cell);
    }

    // --- Input ----------------------------------------------------------------------------------

    private void OnSlotClicked(SlotView view, InputEventMouseButton button)
    {
        if (_split != null) return;
        CloseMenu();
        var held = Inventory.Cursor[0];
        var stack = Inventory.At(view.Slot);
        switch (button.ButtonIndex)
        {
            case MouseButton.Left:
                // Shift with empty hands quick-moves. Ctrl splits off half, rounded down: 7
                // becomes 3.
                if (button.ShiftPressed && held == null) { Inventory.Perform(InventoryOp.QuickMove, view.Slot); return; }
                if (button.CtrlPressed && held == null && stack is { Count: > 1 }) { Inventory.Perform(InventoryOp.Split, view.Slot, amount: stack.Count / 2); return; }
                // Double-click with empty hands uses the stack, outside the stores.
                if (button.DoubleClick && held == null && stack != null)
                {
                    if (!view.Slot.Area.IsStore()) Inventory.Perform(InventoryOp.Use, view.Slot);
                    return;
                }
                // The first click of a double-click lifted the stack: set it back and use it.
                if (button.DoubleClick && held != null && stack == null && ReferenceEquals(_liftedFrom, view))
                {
                    Inventory.Perform(InventoryOp.Move, SlotRef.Cursor, view.Slot);
                    // Uses the stack only if the move actually landed it back in this slot.
                    if (!view.Slot.Area.IsStore() && Inventory.At(view.Slot) != null)
                        Inventory.Perform(InventoryOp.Use, view.Slot);
                    _liftedFrom = null;
                    return;
                }

                if (held == null)
                {
                    // Nothing in hand: a press lifts the whole stack. The grab is remembered so the
                    // release that ends this click can be recognised.
                    if (stack != null) { _pressedOn = view; _liftedFrom = view; Inventory.Perform(InventoryOp.Move, view.Slot, SlotRef.Cursor); }
                    return;
                }

                PlaceHeld(view);
                return;

            case MouseButton.Right:
                // Carrying: set one down here. Empty-handed: the slot's options.
                if (held != null) { Inventory.Perform(InventoryOp.Move, SlotRef.Cursor, view.Slot, amount: 1); return; }
                if (stack != null) OpenMenu(view, stack);
                return;

            case MouseButton.Middle:
                if (stack != null) Inventory.Perform(InventoryOp.QuickMove, view.Slot);
                return;
        }
    }

    private void AddModuleVerbs(SlotMenu menu, SlotView view, ItemStack stack)
    {
        // A gun: each occupied slot offers its own remove, then the carried attachments that fit it.
        if (stack.Firearm is { Slots.Count: > 0 } gun)
        {
            for (var i = 0; i < gun.Slots.Count; i++)
            {
                var slotIndex = i;
                if (stack.ModIn(gun.Slots[i]) is { Length: > 0 } onRail)
                    menu.Add($"Remove {ItemDatabase.Get(onRail).DisplayName}", () => Inventory.Perform(InventoryOp.Attach, view.Slot, default, slotIndex));
            }
            // One "Fit" row per item id. A part already in its slot is not offered again.
            var offered = new HashSet<string>();
            for (var i = 0; i < Inventory.Main.Size; i++)
                if (Inventory.Main[i] is { } attachment && attachment.Definition?.Attachment is { } part
                    && part.FitsOn(stack.Definition) && stack.ModIn(part.Slot) != attachment.ItemId && offered.Add(attachment.ItemId))
                {
                    var from = SlotRef.Main(i);
                    menu.Add($"Fit {attachment.Definition.DisplayName}", () => Inventory.Perform(InventoryOp.Attach, from, view.Slot));
                }
        }
        // A watch: each installed module offers its own remove, then the carried modules.
        if (stack.Definition.Watch is { } watch)
        {
            for (var i = 0; i < watch.Slots; i++)
            {
                // The index is copied for the same reason: each remove row needs its own slot.
                var slotIndex = i;
                // Watch module slots are keyed "mod1", "mod2", … for indexes 0, 1, ….
                var key = $"mod{i + 1}";
                // A module id missing from the database offers no remove row.
                if (stack.ModIn(key) is { Length: > 0 } installed && ItemDatabase.Has(installed))
                    menu.Add($"Remove {ItemDatabase.Get(installed).DisplayName}", () => Inventory.Perform(InventoryOp.Attach, view.Slot, default, slotIndex));
            }
            var offered = new HashSet<string>();
            for (var i = 0; i < Inventory.Main.Size; i++)
            {
                if (Inventory.Main[i] is { } module && module.Definition?.WatchModule != null && offered.Add(module.ItemId))
                {
                    var from = SlotRef.Main(i);
                    menu.Add($"Install {module.Definition.DisplayName}", () => Inventory.Perform(InventoryOp.Attach, from, view.Slot));
                }
            }
        }

        // An attachment goes to any fitting gun the player is carrying.
        if (stack.Definition.Attachment is { } carried)
            for (var i = 0; i < Inventory.Main.Size; i++)
                if (Inventory.Main[i] is { } firearm && firearm.Definition.IsFirearm && carried.FitsOn(firearm.Definition))
                {
                    var to = SlotRef.Main(i);
                    menu.Add($"Fit to {firearm.Definition.DisplayName}", () => Inventory.Perform(InventoryOp.Attach, view.Slot, to));
                }
        if (stack.Definition.WatchModule != null)
        {
            // A module goes to a watch the player is wearing or carrying.
            for (var i = 0; i < Inventory.Equipment.Size; i++)
                if (Inventory.Equipment[i] is { } worn && worn.Definition?.Watch != null)
                {
                    var to = SlotRef.Equipment(i);
                    menu.Add($"Install in {worn.Definition.DisplayName}", () => Inventory.Perform(InventoryOp.Attach, view.Slot, to));
                }
            for (var i = 0; i < Inventory.Main.Size; i++)
                if (Inventory.Main[i] is { } packed && packed.Definition?.Watch != null)
                {
                    var to = SlotRef.Main(i);
                    menu.Add($"Install in {packed.Definition.DisplayName}", () => Inventory.Perform(InventoryOp.Attach, view.Slot, to));
                }
        }
    }

    /// <summary>
    /// Sets the carried stack down on a slot: a held attachment onto a fitting gun, a held watch
    /// module onto a watch, else a plain move.
    /// </summary>
    private void PlaceHeld(SlotView view)
    {
        // A held attachment onto a gun it fits is fitted, not swapped into the slot.
        if (Inventory.Cursor[0]?.Definition is { Attachment: { } part } && Inventory.At(view.Slot)?.Definition is { IsFirearm: true } gun && part.FitsOn(gun))
        {
            Inventory.Perform(InventoryOp.Attach, SlotRef.Cursor, view.Slot);
            return;
        }
        if (Inventory.Cursor[0]?.Definition is { WatchModule: not null } && Inventory.At(view.Slot)?.Definition is { IsWatch: true })
        {
            Inventory.Perform(InventoryOp.Attach, SlotRef.Cursor, view.Slot);
            return;
        }
        // Does nothing when nothing is carried.
        if (Inventory.Cursor[0] != null) Inventory.Perform(InventoryOp.Move, SlotRef.Cursor, view.Slot);
    }

    /// <summary>Throws the carried stack onto the ground; false when nothing is carried.</summary>
    private bool ThrowHeld()
    {
        if (Inventory.Cursor[0] == null) return false;
        Inventory.Perform(InventoryOp.Drop, SlotRef.Cursor);
        return true;
    }

    /// <summary>Drops the carried stack, else the selected hotbar slot's.</summary>
    private void DropSelected()
    {
        // Carrying takes priority over the hotbar selection.
        if (Inventory.Cursor[0] != null) { ThrowHeld(); return; }
        if (Inventory.SelectedStack != null) Inventory.Perform(InventoryOp.Drop, SlotRef.Main(Inventory.Selected));
    }

    private void OnSlotHovered(SlotView view, bool entered)
    {
        // A leave can arrive after the next slot's enter. Only the slot still recorded as hovered
        // clears the tooltip.
        if (!entered) { if (ReferenceEquals(_hovered, view)) { _hovered = null; _tooltip.Dismiss(); } return; }
        _hovered = view;
        PresentHovered();
    }

    /// <summary>Shows the hovered stack's tooltip; Alt (held, or as given) turns on the comparison
    /// with the worn copy.</summary>
    private void PresentHovered(bool? compare = null)
    {
        var stack = _hovered?.Stack;
        if (stack == null) { _tooltip.Dismiss(); return; }
        // Compare against what is worn in the same slot, for equipment in the bag.
        ItemStack? comparison = _hovered!.Slot.Area == SlotArea.Main && stack.Definition.IsEquipment ? Inventory.Worn(stack.Definition.Slot) : null;
        // The Alt key event passes its own state in. Otherwise the live key state decides.
        _tooltip.Present(stack, PointerAt(), comparison, compare ?? Input.IsKeyPressed(Key.Alt));
    }

    private void OpenMenu(SlotView view, ItemStack stack)
    {
        var definition = stack.Definition;
        var menu = new SlotMenu { Title = stack.Label, OnChosen = CloseMenu };

        // A store slot offers the splits, the way back to the pack and, at a camp, the other store.
        if (view.Slot.Area.IsStore())
        {
            if (definition.Stackable && stack.Count > 1 && Inventory.Cursor[0] == null)
            {
                // Half rounded down: 7 gives 3, 2 gives 1.
                var take = stack.Count / 2;
                menu.Add($"Split… ({stack.Count})", () => OpenSplit(view, stack));
                menu.Add($"Split half ({take})", () => Inventory.Perform(InventoryOp.Split, view.Slot, amount: take));
                menu.Add("Take one", () => Inventory.Perform(InventoryOp.Split, view.Slot, amount: 1));
            }

            menu.Add(TentOpen ? "Send to pack" : "Take to pack", () => Inventory.Perform(InventoryOp.QuickMove, view.Slot));
            if (TentOpen)
            {
                var other = view.Slot.Area == SlotArea.Chest ? SlotArea.PersonalStore : SlotArea.Chest;
                // A store id of 0 means that store is not open.
                if (Inventory.StoreIdOf(other) != 0)
                    menu.Add(other == SlotArea.Chest ? "Send to team store" : "Send to personal store", () => MoveInto(view.Slot, other));
            }
            // With no row to offer, no menu opens.
            if (menu.IsEmpty) return;
            _menu = menu;
            menu.OpenAt(PointerAt());
            AddChild(menu);
            _tooltip.Dismiss();
            return;
        }

        if (view.Slot.Area == SlotArea.Equipment) menu.Add("Take off", () => Inventory.Perform(InventoryOp.Use, view.Slot));
        else if (definition.IsEquipment) menu.Add($"Wear on {EquipmentLayout.Caption(definition.Slot).ToLowerInvariant()}", () => Inventory.Perform(InventoryOp.Use, view.Slot));
        else if (definition.IsConsumable) menu.Add("Use", () => Inventory.Perform(InventoryOp.Use, view.Slot));
        AddModuleVerbs(menu, view, stack);

        if (stack.CanRepair)
        {
            var atBench = Inventory.StationInReach("workbench");
            // The cost is checked against everything the player holds, through `CountOf`.
            var affordable = RepairSystem.CanAfford(stack, Inventory.CountOf);
            var costText = string.Join(", ", RepairSystem.GetCost(stack).Select(cost => $"{cost.Count} {ItemDatabase.Get(cost.ItemId).DisplayName}"));
            if (atBench && affordable) menu.Add($"Repair at workbench ({costText})", () => Inventory.Perform(InventoryOp.Repair, view.Slot));
            else if (atBench) menu.Add($"Repair (needs {costText})", () => Inventory.SendNotice($"Not enough materials to repair: needs {costText}."));
            else menu.Add("Repair (needs workbench)", () => Inventory.SendNotice("Needs a Workbench nearby to repair."));
        }
        if (definition.Stackable && stack.Count > 1 && Inventory.Cursor[0] == null)
        {
            var take = stack.Count / 2;
            menu.Add($"Split… ({stack.Count})", () => OpenSplit(view, stack));
            menu.Add($"Split half ({take})", () => Inventory.Perform(InventoryOp.Split, view.Slot, amount: take));
            menu.Add("Take one", () => Inventory.Perform(InventoryOp.Split, view.Slot, amount: 1));
        }

        if (view.Slot.Area == SlotArea.Main)
        {
            // At an open camp store the row files into it; standing at a camp's tent with nothing
            // open, it opens the store and files once it arrives; otherwise it is the quick move.
            if (TentOpen)
            {
                if (Inventory.OpenChest != null)
                    menu.Add("Send to team store", () => Inventory.Perform(InventoryOp.QuickMove, view.Slot));
                if (Inventory.OpenPersonal != null)
                    menu.Add("Send to personal store", () => MoveInto(view.Slot, SlotArea.PersonalStore));
            }
            else if (!Inventory.AnyStoreOpen && TentInReach() is { } tentCamp)
            {
                menu.Add("Send to team store", () => SendToTent(view.Slot, stack, tentCamp, false));
                menu.Add("Send to personal store", () => SendToTent(view.Slot, stack, tentCamp, true));
            }
            else
            {
                // With a chest open the quick move targets it. Otherwise it swaps between hotbar
                // (index below 9) and carried.
                var quickMoveLabel = Inventory.OpenChest != null ? "Move to chest" : view.Slot.Index < 9 ? "Move to carried" : "Move to hotbar";
                menu.Add(quickMoveLabel, () => Inventory.Perform(InventoryOp.QuickMove, view.Slot));
            }
        }

        // Drop one only for stacks of two or more. A single item gets one "Drop".
        if (stack.Count > 1) menu.Add("Drop one", () => Inventory.Perform(InventoryOp.Drop, view.Slot, amount: 1));
        menu.Add(stack.Count > 1 ? $"Drop all {stack.Count}" : "Drop", () => Inventory.Perform(InventoryOp.Drop, view.Slot));

        // Operator rows, with Alt held: on a client the operator flag decides, on the host also
        // the debug flag.
        var network = GameSession.Current;
        // Without a session this falls to the debug flag alone. The rows also need Alt held when
        // the menu opens.
        if ((network is { IsAuthority: false } ? network.IsLocalOperator : PlayerInventory.DebugCheatsAllowed || (network?.IsLocalOperator ?? false)) && Input.IsKeyPressed(Key.Alt))
        {
            if (stack.CanRepair) menu.Add("* Repair", () => Inventory.Perform(InventoryOp.DebugRepair, view.Slot));
            if (PlayerInventory.CanDebugRestock(stack)) menu.Add("* Max stock", () => Inventory.Perform(InventoryOp.DebugRestock, view.Slot));
        }

        if (menu.IsEmpty) return;
        _menu = menu;
        menu.OpenAt(PointerAt());
        AddChild(menu);
        _tooltip.Dismiss();
    }

    private void CloseMenu()
    {
        if (_menu == null) return;
        // QueueFree leaves the menu up until the frame ends, which is why the refocus is deferred.
        _menu.QueueFree();
        _menu = null;
        // Put the focus back where the player was.
        RefocusPadSlot();
    }

    private void OpenSplit(SlotView view, ItemStack stack)
    {
        // Only one split dialog at a time. A second open replaces the first.
        CloseSplit();
        // The dialog closes only after the split is performed.
        _split = new SplitDialog { Stack = stack, OnConfirm = amount => { Inventory.Perform(InventoryOp.Split, view.Slot, amount: amount); CloseSplit(); }, OnCancel = CloseSplit };
        AddChild(_split);
        _tooltip.Dismiss();
    }

    private void CloseSplit()
    {
        if (_split == null) return;
        _split.QueueFree();
        _split = null;
        RefocusPadSlot();
    }

    // --- Geometry -------------------------------------------------------------------------------

    private SlotView? SlotAt(Vector2 point) => _slots.FirstOrDefault(view => view.IsVisibleInTree() && view.GetGlobalRect().HasPoint(point));

    /// <summary>
    /// The open menu counts as a panel, so a press on a menu row never throws the held stack. The
    /// rail always counts.
    /// </summary>
    private bool OverPanels(Vector2 point) =>
        (_bagFrame.IsVisibleInTree() && _bagFrame.GetGlobalRect().HasPoint(point))
        || OverDock(point)
        || (_gearFrame.IsVisibleInTree() && _gearFrame.GetGlobalRect().HasPoint(point))
        || _rail.GetGlobalRect().HasPoint(point)
        || (_chestFrame != null && _chestFrame.IsVisibleInTree() && _chestFrame.GetGlobalRect().HasPoint(point))
        || (_menu != null && _menu.GetGlobalRect().HasPoint(point));

    /// <summary>
    /// Index 0 is key "1".
    /// </summary>
    private static string HotbarKey(int index) => (index + 1).ToString();
}
