/*
 * Draws a two-panel inventory screen, with the worn equipment grid on one side and the hotbar,
 * carried rows, weight gauge and stats on the other, and turns mouse and key input into
 * `PlayerInventory.Perform` calls. Slot views report clicks and hovers back to the screen. The
 * screen keeps three pieces of drag state (`_hovered`, `_pressedOn`, `_liftedFrom`) between those
 * events and the release handled in `_Input`. Model events drive redraws. A change in main
 * capacity rebuilds the main slot views, and any other change only refreshes contents, the carried
 * icon and the readouts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.Client.Inventory;

// The two-panel inventory: wearing apparel on one side, your carried storage on the other,
// and the moves between them.
//
// The carried stack is drawn by this screen and follows the cursor. Each slot reports its
// presses through GUI input, and a press followed by a release over a *different* slot
// becomes a move on the model. The same press path serves the held-stack paradigm (click to
// pick up, click to place) and shift/ctrl/right/middle/double-click shortcuts. Everything
// flows through `PlayerInventory.Perform`.
public sealed partial class InventoryScreen : MenuScreen
{
    /// <summary>
    /// Parent panel of the side rail, kept only so `OverPanels` can treat the rail as non-slot
    /// space.
    /// </summary>
    private PanelContainer _rail;
    private PanelContainer _bagFrame;
    private PanelContainer _gearFrame;
    private GridContainer _hotbarGrid;
    private GridContainer _storageGrid;
    private VBoxContainer _statsColumn;
    private Label _slotsRead;
    private Label _weightRead;
    private ProgressBar _weightBar;
    private ItemTooltip _tooltip;
    private Control _carried;
    private TextureRect _carriedIcon;
    private Label _carriedCount;
    private SlotMenu _menu;
    private SplitDialog _split;
    /// <summary>
    /// Holds every slot view, equipment and main alike, in creation order; `Refresh` and `SlotAt`
    /// walk this list.
    /// </summary>
    private readonly List<SlotView> _slots = [];
    /// <summary>
    /// Main capacity the current main slot views were built for; -1 until the first `Rebuild`, so
    /// any real size differs from it.
    /// </summary>
    private int _builtCapacity = -1;
    /// <summary>
    /// Slot under the cursor while its tooltip is up; `_Process` moves the tooltip only while this
    /// is set.
    /// </summary>
    private SlotView _hovered;
    /// <summary>
    /// Slot whose left press just lifted a stack onto the cursor; a left release over a different
    /// slot places it there, and the release always clears this.
    /// </summary>
    private SlotView _pressedOn;
    /// <summary>
    /// Slot the held stack was last lifted from, so the second click of a double-click on that
    /// now-empty slot can put it back and use it.
    /// </summary>
    private SlotView _liftedFrom;

    /// <summary>The inventory this screen shows and edits.</summary>
    public required PlayerInventory Inventory { get; init; }

    /// <summary>Back to the menu it was opened from.</summary>
    public required Action OnClose { get; init; }

    /// <summary>Leave for the station-based crafting screen.</summary>
    public Action OnSwitchToCrafting { get; init; }

    protected override float BackdropAlpha => 0.28f;
    protected override float BackdropBlurLod => 1.75f;

    /// <summary>
    /// Subscribes to the model and builds the main slots once; `_ExitTree` removes both handlers
    /// again.
    /// </summary>
    public override void _Ready()
    {
        Theme = InventoryTheme.ThemeInventory;
        base._Ready();
        Inventory.Changed += OnInventoryChanged;
        Inventory.SelectionChanged += Refresh;
        // `Rebuild` adds views to `_hotbarGrid` and `_storageGrid`, so the layout has to exist
        // before this runs.
        Rebuild();
    }

    /// <summary>
    /// The carried preview and the tooltip are added after the layout, so in the child order they
    /// come after the panels.
    /// </summary>
    protected override void BuildScreen()
    {
        BuildLayout();
        BuildCarried();

        _tooltip = new ItemTooltip();
        AddChild(_tooltip);
    }

    /// <summary>
    /// Unsubscribes the same two handlers `_Ready` added, so the model stops calling into a screen
    /// that has left the tree.
    /// </summary>
    public override void _ExitTree()
    {
        base._ExitTree();
        Inventory.Changed -= OnInventoryChanged;
        Inventory.SelectionChanged -= Refresh;
    }

    // ------------------------------------------------------------------ frame

    public override void _Process(double delta)
    {
        // Global mouse position is used both to place the carried stack and to move the tooltip.
        var mouse = GetGlobalMousePosition();

        // The carried stack rides at the cursor. It passes MouseFilter.Ignore so the drag
        // preview never intercepts the drop it is supposed to follow.
        _carried.Position = mouse - _carried.Size * 0.5f;

        // Without a hovered slot there is no tooltip to follow the cursor.
        if (_hovered != null)
        {
            _tooltip.Track(mouse);
        }
    }

    public override void _Input(InputEvent @event)
    {
        // Only fresh key presses count, so holding Escape or C does not repeat the action.
        if (@event is InputEventKey key && key.Pressed && !key.Echo)
        {
            // Escape closes the topmost layer first: the split dialog, then the slot menu, and
            // only then the screen itself.
            if (key.Keycode == Key.Escape)
            {
                if (_split != null)
                {
                    CloseSplit();
                }
                else if (_menu != null)
                {
                    CloseMenu();
                }
                else
                {
                    OnClose();
                }

                GetViewport().SetInputAsHandled();
                return;
            }

            // C switches to crafting only when no dialog or menu is open; checking both the
            // keycode and the physical keycode catches the key under either layout mapping.
            if (_split == null && _menu == null
                && (key.Keycode == Key.C || key.PhysicalKeycode == Key.C))
            {
                OnSwitchToCrafting?.Invoke();
                GetViewport().SetInputAsHandled();
                return;
            }
        }

        // While the split dialog is open, this handler ignores mouse buttons entirely, so drags
        // and throws cannot happen behind it.
        if (@event is not InputEventMouseButton button || _split != null)
        {
            return;
        }

        var pointer = GetGlobalMousePosition();

        // Presses only close the menu and handle throws; slot presses reach `OnSlotClicked`
        // through the slot views themselves.
        if (button.Pressed)
        {
            // A press inside the open menu leaves it alone so its own buttons can act.
            if (_menu != null && !_menu.GetGlobalRect().HasPoint(pointer))
            {
                CloseMenu();
            }

            // A button press outside every panel throws the carried stack (drop outside).
            if (button.ButtonIndex is MouseButton.Left or MouseButton.Right
                && !OverPanels(pointer)
                && ThrowHeld())
            {
                // The press is marked handled only when a stack was actually thrown.
                GetViewport().SetInputAsHandled();
            }

            return;
        }

        // Release: a press followed by a release over another slot moves the stack.
        if (button.ButtonIndex == MouseButton.Left && _pressedOn != null)
        {
            var over = SlotAt(pointer);
            // A release back over the slot it was lifted from does nothing here, so the stack
            // stays held and the click-to-pick-up, click-to-place flow works.
            if (over != null && over != _pressedOn)
            {
                PlaceHeld(over);
            }
            else if (over == null && !OverPanels(pointer))
            {
                // A release over neither a slot nor any panel throws the held stack. A release
                // over panel background keeps it on the cursor.
                ThrowHeld();
            }

            _pressedOn = null;
        }
    }

    // ------------------------------------------------------------------ layout

    private void BuildLayout()
    {
        // `BuildRail` returns the rail's inner box, and its parent is the panel kept in `_rail`.
        var side = BuildRail("INVENTORY", "EXPEDITION PACK // GEAR & STORAGE");
        _rail = (PanelContainer)side.GetParent();

        // The inventory tab has an empty action because this screen is already showing; it is
        // drawn as active and takes no focus.
        var inventoryTab = new MenuActionButton("INVENTORY", "Gear, hotbar & carried storage  ·  Tab",
            () => { })
        {
            FocusMode = FocusModeEnum.None,
        };
        inventoryTab.SetActive(true, hovered: false);
        side.AddChild(inventoryTab);
        side.AddChild(new MenuActionButton("CRAFTING", "Recipes, stations & work queue  ·  C",
            () => OnSwitchToCrafting?.Invoke())
        {
            FocusMode = FocusModeEnum.None,
        });

        side.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });
        side.AddChild(UiKit.Tagline(
            "DRAG  move   ·   SHIFT+CLICK  quick move\nRIGHT-CLICK  options   ·   DROP OUTSIDE  throw"));
        side.AddChild(UiKit.Gap(10));

        var close = UiKit.Action("Close  ·  Esc", OnClose);
        close.FocusMode = FocusModeEnum.None;
        side.AddChild(close);

        var columns = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        columns.AddThemeConstantOverride("separation", 14);
        // Both panels sit side by side in one row 14 px apart, inside content built with a width
        // of 960.
        BuildFilledContent(width: 960).AddChild(columns);

        _gearFrame = InventoryTheme.Frame();
        columns.AddChild(_gearFrame);
        BuildGearPanel(_gearFrame);

        _bagFrame = InventoryTheme.Frame();
        _bagFrame.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        columns.AddChild(_bagFrame);
        BuildBagPanel(_bagFrame);
    }

    /// <summary>
    /// Builds the equipment grid and the stats column under it, which `RefreshReadouts` refills on
    /// every refresh.
    /// </summary>
    private void BuildGearPanel(PanelContainer frame)
    {
        var stack = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(300, 0),
        };
        stack.AddThemeConstantOverride("separation", 10);
        frame.AddChild(stack);

        stack.AddChild(InventoryTheme.Text("EQUIPPED", InventoryTheme.Ink, "InventoryTitle"));
        stack.AddChild(new HSeparator());

        // Two even columns reading down, so the display order keeps each wear point next to
        // the one it matches across the body.
        var grid = new GridContainer { Columns = 4 };
        grid.AddThemeConstantOverride("h_separation", 12);
        grid.AddThemeConstantOverride("v_separation", 8);
        stack.AddChild(grid);

        // Cells are filled row by row, but entries are taken column by column. For 7 entries, rows
        // is 4 and cells 0 to 6 map to entries 0, 4, 1, 5, 2, 6 and 3. The left column then shows
        // entries 0–3 and the right column 4–6, and cell 7 maps to 7 and stops the loop.
        var rows = (EquipmentLayout.DisplayOrder.Length + 1) / 2;
        for (var cell = 0; cell < rows * 2; cell++)
        {
            var ordered = (cell % 2) * rows + cell / 2;
            if (ordered >= EquipmentLayout.DisplayOrder.Length)
            {
                break;
            }

            var slot = EquipmentLayout.DisplayOrder[ordered];
            var index = EquipmentLayout.IndexOf(slot);

            // Equipment views are created once here and are never removed by `Rebuild`, which only
            // replaces main slots.
            var view = MakeSlot(SlotRef.Equipment(index));
            // Each display entry adds a slot followed by its caption, so the four grid columns
            // hold two slot-and-caption pairs per row.
            grid.AddChild(view);

            var caption = InventoryTheme.Text(
                EquipmentLayout.Caption(slot), InventoryTheme.Dim, "InventorySubheader");
            caption.VerticalAlignment = VerticalAlignment.Center;
            grid.AddChild(caption);
        }

        stack.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });
        stack.AddChild(new HSeparator());

        _statsColumn = new VBoxContainer();
        _statsColumn.AddThemeConstantOverride("separation", 4);
        stack.AddChild(_statsColumn);
    }

    private void BuildBagPanel(PanelContainer frame)
    {
        var stack = new VBoxContainer();
        stack.AddThemeConstantOverride("separation", 10);
        frame.AddChild(stack);

        // Header: title on the left, slot count on the right.
        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 16);
        stack.AddChild(header);

        var title = InventoryTheme.Text("PACK", InventoryTheme.Ink, "InventoryTitle");
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        header.AddChild(title);

        // Starts empty; `RefreshReadouts` writes the used and total slot count here.
        _slotsRead = InventoryTheme.Text(string.Empty, InventoryTheme.Dim, "InventoryReadout");
        _slotsRead.VerticalAlignment = VerticalAlignment.Center;
        if (UiKit.FontHud != null)
        {
            _slotsRead.AddThemeFontOverride("font", UiKit.FontHud);
        }

        header.AddChild(_slotsRead);

        stack.AddChild(new HSeparator());

        stack.AddChild(InventoryTheme.Text("HOTBAR   ·   1 – 9", InventoryTheme.Faint, "InventorySubheader"));
        _hotbarGrid = NewGrid();
        stack.AddChild(_hotbarGrid);

        stack.AddChild(UiKit.Gap(6));
        stack.AddChild(InventoryTheme.Text("CARRIED", InventoryTheme.Faint, "InventorySubheader"));
        _storageGrid = NewGrid();
        stack.AddChild(_storageGrid);

        stack.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });
        stack.AddChild(new HSeparator());

        var footerRow = new HBoxContainer();
        footerRow.AddThemeConstantOverride("separation", 10);
        stack.AddChild(footerRow);

        var weight = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        weight.AddThemeConstantOverride("separation", 4);
        footerRow.AddChild(weight);

        var weightHead = new HBoxContainer();
        weight.AddChild(weightHead);

        var weightLabel = InventoryTheme.Text("WEIGHT", InventoryTheme.Faint, "InventorySubheader");
        weightLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        weightHead.AddChild(weightLabel);

        _weightRead = InventoryTheme.Text(string.Empty, InventoryTheme.Dim, "InventoryReadout");
        if (UiKit.FontHud != null)
        {
            _weightRead.AddThemeFontOverride("font", UiKit.FontHud);
        }

        weightHead.AddChild(_weightRead);

        // The bar runs from 0 to 1 and shows the weight fraction clamped to that range.
        _weightBar = new ProgressBar
        {
            MinValue = 0,
            MaxValue = 1,
            ShowPercentage = false,
            CustomMinimumSize = new Vector2(0, 8),
        };
        _weightBar.AddThemeStyleboxOverride("background",
            InventoryTheme.Box(InventoryTheme.SlotEmpty, InventoryTheme.SlotEdge, 1, 3));
        weight.AddChild(_weightBar);

        footerRow.AddChild(new Control { CustomMinimumSize = new Vector2(12, 0) });

        // Sorting is a model operation like any other, sent through `Perform` with `Main(0)` as
        // its slot argument.
        var sort = InventoryTheme.Action("Sort", () =>
            Inventory.Perform(InventoryOp.Sort, SlotRef.Main(0)));
        sort.CustomMinimumSize = new Vector2(110, 36);
        sort.Alignment = HorizontalAlignment.Center;
        sort.TooltipText = "Sort the carried rows (the hotbar is left as it is)";
        sort.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        footerRow.AddChild(sort);

        // The drop button acts on the held stack first, otherwise on the selected hotbar slot (see
        // `DropSelected`).
        var drop = InventoryTheme.Action("Drop selected", DropSelected);
        drop.CustomMinimumSize = new Vector2(130, 36);
        drop.Alignment = HorizontalAlignment.Center;
        drop.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        footerRow.AddChild(drop);
    }

    private static GridContainer NewGrid()
    {
        // Nine columns put the first nine main slots, the hotbar, on one row, and lay out the
        // carried rows nine wide.
        var grid = new GridContainer { Columns = 9 };
        grid.AddThemeConstantOverride("h_separation", 4);
        grid.AddThemeConstantOverride("v_separation", 4);
        return grid;
    }

    private void BuildCarried()
    {
        // Ignoring the mouse lets presses, releases and hover reach the slots under the preview.
        // ZIndex 10 draws it above the panels, and it stays hidden until `RefreshCarried` finds a
        // held stack.
        _carried = new Control
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Size = Vector2.One * 58f,
            ZIndex = 10,
            Visible = false,
        };
        AddChild(_carried);

        _carriedIcon = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
            Modulate = new Color(1, 1, 1, 0.9f),
        };
        UiKit.Fill(_carriedIcon);
        _carried.AddChild(_carriedIcon);

        _carriedCount = InventoryTheme.Text(string.Empty, InventoryTheme.Ink, "SlotCount");
        if (UiKit.FontHud != null)
        {
            _carriedCount.AddThemeFontOverride("font", UiKit.FontHud);
        }

        _carriedCount.HorizontalAlignment = HorizontalAlignment.Right;
        _carriedCount.VerticalAlignment = VerticalAlignment.Bottom;
        _carriedCount.AddThemeConstantOverride("outline_size", 4);
        _carriedCount.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.85f));
        UiKit.Fill(_carriedCount);
        _carried.AddChild(_carriedCount);
    }

    /// <summary>
    /// Each view reports clicks and hovers to this screen and is tracked in `_slots` for refresh
    /// and hit-testing.
    /// </summary>
    private SlotView MakeSlot(SlotRef slot, string caption = "", string key = "")
    {
        var view = new SlotView { Slot = slot, Caption = caption, Key = key };
        view.Clicked += OnSlotClicked;
        view.Hovered += OnSlotHovered;
        _slots.Add(view);
        return view;
    }

    /// <summary>
    /// Capacity changes need new slot views; anything else only needs contents redrawn.
    /// </summary>
    private void OnInventoryChanged()
    {
        if (Inventory.Main.Size != _builtCapacity)
        {
            Rebuild();
        }
        else
        {
            Refresh();
        }
    }

    private void Rebuild()
    {
        // The list is copied with `ToArray` before removal, because `_slots` is changed inside the
        // loop.
        foreach (var view in _slots.Where(v => v.Slot.Area == SlotArea.Main).ToArray())
        {
            _slots.Remove(view);
            view.QueueFree();
        }

        // These may point at views just queued for freeing, so they are cleared before new views
        // exist.
        _hovered = null;
        _pressedOn = null;
        _liftedFrom = null;

        _builtCapacity = Inventory.Main.Size;
        for (var i = 0; i < _builtCapacity; i++)
        {
            // Main indices 0–8 go to the hotbar with key labels "1"–"9"; the rest go to the
            // carried grid unlabeled.
            var hotbar = i < 9;
            var view = MakeSlot(SlotRef.Main(i), key: hotbar ? HotbarKey(i) : string.Empty);
            (hotbar ? _hotbarGrid : _storageGrid).AddChild(view);
        }

        Refresh();
    }

    // ------------------------------------------------------------------ contents

    private void Refresh()
    {
        foreach (var view in _slots)
        {
            view.Refresh(Inventory.At(view.Slot));
            // Only a main slot whose index equals the inventory's selected index shows as
            // selected; equipment slots never do.
            view.SetSelected(view.Slot.Area == SlotArea.Main && view.Slot.Index == Inventory.Selected);
        }

        RefreshCarried();
        RefreshReadouts();
    }

    private void RefreshCarried()
    {
        // The cursor's first stack is the held stack; when there is none the preview is hidden and
        // left unchanged.
        var held = Inventory.Cursor[0];
        _carried.Visible = held != null;
        if (held == null)
        {
            return;
        }

        _carriedIcon.Texture = ItemIcons.For(held.Definition);
        // A single item shows no count; a stack of 12 shows "12".
        _carriedCount.Text = held.Count > 1 ? held.Count.ToString() : string.Empty;
    }

    private void RefreshReadouts()
    {
        _slotsRead.Text = $"{Inventory.Main.UsedSlots} / {Inventory.Main.Size} slots";

        var weight = Inventory.TotalWeight;
        var carry = Inventory.CarryLimit;
        // With 30 kg carried and a 40 kg limit, fraction is 0.75. A limit of 0 or less gives 0
        // instead of dividing by it.
        var fraction = carry > 0 ? weight / carry : 0f; // >1 is allowed here, so hold the line at 1 but keep the number honest

        _weightRead.Text = Inventory.Overloaded
            ? $"OVERLOADED  {weight:0.#} / {carry:0.#} kg"
            : $"{weight:0.#} / {carry:0.#} kg";
        _weightRead.AddThemeColorOverride("font_color",
            Inventory.Overloaded ? InventoryTheme.Bad : InventoryTheme.Dim);

        // The gauge colour comes from what is left: 0.75 used passes 0.25, and overloads pass
        // values below 0.
        var tint = InventoryTheme.Gauge(1 - fraction);
        _weightBar.Value = Mathf.Clamp(fraction, 0f, 1f);
        _weightBar.AddThemeStyleboxOverride("fill", InventoryTheme.Box(tint, tint, 0, 3));

        // Stat rows are thrown away and rebuilt on every refresh rather than updated in place.
        foreach (var child in _statsColumn.GetChildren())
        {
            child.QueueFree();
        }

        var armour = Inventory.Equipment.Stacks.Sum(stack => stack.Definition.Armour);
        // Extra slots count capacity above 18; a 27-slot inventory shows "+9", and 18 or fewer
        // shows a dash.
        var extra = Inventory.Main.Size - 18;
        Reading("Armour", armour > 0 ? $"{armour:0.#}" : "—",
            armour > 0 ? InventoryTheme.Good : InventoryTheme.Faint);
        Reading("Extra slots", extra > 0 ? $"+{extra}" : "—",
            extra > 0 ? InventoryTheme.Good : InventoryTheme.Faint);
    }

    /// <summary>
    /// Adds one label-and-value row to the stats column, with the label stretching and the value
    /// right-aligned.
    /// </summary>
    private void Reading(string label, string value, Color colour)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        var name = InventoryTheme.Text(label, InventoryTheme.Faint, "InventoryReadout");
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(name);
        var number = InventoryTheme.Text(value, colour, "InventoryReadout");
        number.HorizontalAlignment = HorizontalAlignment.Right;
        row.AddChild(number);
        _statsColumn.AddChild(row);
    }

    // ------------------------------------------------------------------ slot input

    private void OnSlotClicked(SlotView view, InputEventMouseButton button)
    {
        // Slot clicks are ignored while the split dialog is open.
        if (_split != null)
        {
            return;
        }

        // Any slot click dismisses an open slot menu before acting.
        CloseMenu();

        var held = Inventory.Cursor[0];
        var stack = Inventory.At(view.Slot);

        // Checks run in order, and the first match returns. So shift-click beats ctrl-click, and
        // both beat a double-click, when the hand is empty.
        switch (button.ButtonIndex)
        {
            case MouseButton.Left:
                if (button.ShiftPressed && held == null)
                {
                    Inventory.Perform(InventoryOp.QuickMove, view.Slot);
                    return;
                }

                // Ctrl-click on an empty hand splits off half, rounded down: a stack of 5 gives 2.
                if (button.CtrlPressed && held == null && stack is { Count: > 1 })
                {
                    Inventory.Perform(InventoryOp.Split, view.Slot, amount: stack.Count / 2);
                    return;
                }

                // Double-clicking a filled slot with an empty hand uses the item in it.
                if (button.DoubleClick && held == null && stack != null)
                {
                    Inventory.Perform(InventoryOp.Use, view.Slot);
                    return;
                }

                // A second click on the same empty slot, while holding, puts the stack down.
                if (button.DoubleClick && held != null && stack == null && _liftedFrom == view)
                {
                    Inventory.Perform(InventoryOp.Move, SlotRef.Cursor, view.Slot);
                    if (Inventory.At(view.Slot) != null)
                    {
                        Inventory.Perform(InventoryOp.Use, view.Slot);
                    }

                    _liftedFrom = null;
                    return;
                }

                // With an empty hand, clicking an empty slot does nothing; clicking a filled one
                // lifts the whole stack and arms the release path in `_Input`.
                if (held == null)
                {
                    if (stack != null) // pick it up
                    {
                        _pressedOn = view;
                        _liftedFrom = view;
                        Inventory.Perform(InventoryOp.Move, view.Slot, SlotRef.Cursor);
                    }
                }
                else
                {
                    PlaceHeld(view);
                }

                return;

            case MouseButton.Right:
                if (held != null)
                {
                    // With a held stack, right-click moves one item from the cursor into this
                    // slot.
                    Inventory.Perform(InventoryOp.Move, SlotRef.Cursor, view.Slot, 1); // a held stack: one more here
                }
                else if (stack != null)
                {
                    OpenMenu(view, stack);
                }

                return;

            case MouseButton.Middle:
                if (stack != null)
                {
                    // Middle-click quick-moves a filled slot regardless of what is held.
                    Inventory.Perform(InventoryOp.QuickMove, view.Slot);
                }

                return;
        }
    }

    /// <summary>
    /// Does nothing when the cursor is empty, which covers a release that follows a click that
    /// already placed the stack.
    /// </summary>
    private void PlaceHeld(SlotView view)
    {
        if (Inventory.Cursor[0] != null)
        {
            Inventory.Perform(InventoryOp.Move, SlotRef.Cursor, view.Slot);
        }
    }

    /// <summary>
    /// Returns whether anything was held, so `_Input` only marks the press handled when a throw
    /// happened.
    /// </summary>
    private bool ThrowHeld()
    {
        if (Inventory.Cursor[0] == null)
        {
            return false;
        }

        Inventory.Perform(InventoryOp.Drop, SlotRef.Cursor);
        return true;
    }

    /// <summary>
    /// The held stack takes priority; otherwise the selected main slot is dropped if it has a
    /// stack.
    /// </summary>
    private void DropSelected()
    {
        if (Inventory.Cursor[0] != null)
        {
            ThrowHeld();
        }
        else if (Inventory.SelectedStack != null)
        {
            Inventory.Perform(InventoryOp.Drop, SlotRef.Main(Inventory.Selected));
        }
    }

    /// <summary>
    /// An exit only clears the hover if it comes from the current slot, so a late exit from a
    /// previous slot does not wipe a newer hover.
    /// </summary>
    private void OnSlotHovered(SlotView view, bool entered)
    {
        if (!entered)
        {
            if (_hovered == view)
            {
                _hovered = null;
                _tooltip.Dismiss();
            }

            return;
        }

        _hovered = view;
        // Hovering an empty slot dismisses any tooltip still showing.
        var stack = view.Stack;
        if (stack != null)
        {
            _tooltip.Present(stack, GetGlobalMousePosition());
        }
        else
        {
            _tooltip.Dismiss();
        }
    }

    // ------------------------------------------------------------------ menus

    private void OpenMenu(SlotView view, ItemStack stack)
    {
        // Options are listed in a fixed order: wear, take off or use, then splits, then moving
        // between hotbar and carried rows, then drops.
        var def = stack.Definition;
        var backing = new SlotMenu { Title = stack.Label, OnChosen = CloseMenu };

        if (view.Slot.Area == SlotArea.Equipment)
        {
            backing.Add("Take off", () => Inventory.Perform(InventoryOp.Use, view.Slot));
        }
        else if (def.IsEquipment)
        {
            backing.Add($"Wear on {EquipmentLayout.Caption(def.Slot).ToLowerInvariant()}",
                () => Inventory.Perform(InventoryOp.Use, view.Slot));
        }
        else if (def.IsConsumable)
        {
            backing.Add("Use", () => Inventory.Perform(InventoryOp.Use, view.Slot));
        }

        // Split options appear only for stackable stacks above one while the hand is empty, since
        // a split puts the split-off part on the cursor.
        if (def.Stackable && stack.Count > 1 && Inventory.Cursor[0] == null)
        {
            backing.Add($"Split… ({stack.Count})",
                () => OpenSplit(view, stack));
            backing.Add($"Split half ({stack.Count / 2})",
                () => Inventory.Perform(InventoryOp.Split, view.Slot, amount: stack.Count / 2));
            backing.Add("Take one", () => Inventory.Perform(InventoryOp.Split, view.Slot, amount: 1));
        }

        if (view.Slot.Area == SlotArea.Main)
        {
            // Main indices below 9 are hotbar slots, so the label names the other area the quick
            // move will target.
            backing.Add(view.Slot.Index < 9 ? "Move to carried" : "Move to hotbar",
                () => Inventory.Perform(InventoryOp.QuickMove, view.Slot));
        }

        if (stack.Count > 1)
        {
            backing.Add("Drop one", () => Inventory.Perform(InventoryOp.Drop, view.Slot, amount: 1));
        }

        // Drop is always offered; with 4 items it reads "Drop all 4".
        backing.Add(stack.Count > 1 ? $"Drop all {stack.Count}" : "Drop",
            () => Inventory.Perform(InventoryOp.Drop, view.Slot));

        if (backing.IsEmpty)
        {
            return;
        }

        // The menu is kept in `_menu` so Escape, outside presses and slot clicks can close it, and
        // `OverPanels` counts its area as non-slot space.
        _menu = backing;
        backing.OpenAt(GetGlobalMousePosition());
        AddChild(backing);
        _tooltip.Dismiss();
    }

    /// <summary>
    /// Safe to call when no menu is open; `OnSlotClicked` calls it on every click.
    /// </summary>
    private void CloseMenu()
    {
        _menu?.QueueFree();
        _menu = null;
    }

    /// <summary>
    /// Any existing dialog is closed first, so only one split dialog exists; confirming splits the
    /// chosen amount from the slot and closes it.
    /// </summary>
    private void OpenSplit(SlotView view, ItemStack stack)
    {
        CloseSplit();
        _split = new SplitDialog
        {
            Stack = stack,
            OnConfirm = amount =>
            {
                Inventory.Perform(InventoryOp.Split, view.Slot, amount: amount);
                CloseSplit();
            },
            OnCancel = CloseSplit,
        };
        AddChild(_split);
        _tooltip.Dismiss();
    }

    private void CloseSplit()
    {
        _split?.QueueFree();
        _split = null;
    }

    // ------------------------------------------------------------------ hit-testing

    private SlotView SlotAt(Vector2 point) =>
        _slots.FirstOrDefault(view => view.GetGlobalRect().HasPoint(point));

    // Both panel frames draw the dark structure, not a slot, and the rail is not
    // drag-and-drop territory either: a release anywhere on them must be a valid "not a
    // slot" target, or side panels stop counting as a place a carried stack can be put down.
    private bool OverPanels(Vector2 point) =>
        _bagFrame.GetGlobalRect().HasPoint(point)
        || _gearFrame.GetGlobalRect().HasPoint(point)
        || _rail.GetGlobalRect().HasPoint(point)
        || (_menu != null && _menu.GetGlobalRect().HasPoint(point));

    /// <summary>
    /// Hotbar keys are one-based: index 0 shows "1" and index 8 shows "9".
    /// </summary>
    private static string HotbarKey(int index)
    {
        return (index + 1).ToString();
    }
}
