/*
 * Builds the inventory menu's repair panel: a left list of every item that
 * RepairSystem.GetAllRepairable reports for the injected inventory, and a right column with
 * workbench status, the selected item's details, its material cost and the mend buttons. Refresh
 * is the single update pass. It reads whether a workbench is in reach, re-collects the repairable
 * items, reconciles the current selection against the inventory, then rebuilds the list and
 * redraws the details from that same snapshot. Row presses and MoveSelection change the shared
 * _selected value and call Refresh. The mend actions send an operation through Inventory.Perform
 * and queue Refresh deferred. Inventory must be set before the node enters the tree, since _Ready
 * ends with Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;

namespace Zalteno.Core.Client.Inventory;

/// <summary>
/// Repair panel of the inventory menu.
/// Displays all damaged gear across all inventory zones, workbench status banner, 
/// material cost list, and repair actions for one item or all of them.
/// </summary>
public sealed partial class RepairView : HBoxContainer
{
    /// <summary>The player's backpack; required injection.</summary>
    public required PlayerInventory Inventory { get; init; }

    /// <summary>
    /// Side length in pixels of the square icon on each list row, used by RebuildList.
    /// </summary>
    private const int ListIconSize = 32;

    // Left Column (Damaged Items list)
    private VBoxContainer _listContainer = null!;
    private ScrollContainer _scroller = null!;
    /// <summary>
    /// Rewritten on every Refresh with the item count and a plural suffix.
    /// </summary>
    private Label _countBadge = null!;

    // Right Column (Repair Details)
    private VBoxContainer _detailsContainer = null!;

    // Workstation Banner
    private PanelContainer _stationBanner = null!;
    private Label _stationTitle = null!;
    private Label _stationSubtitle = null!;

    // Selected Item Preview
    private VBoxContainer _itemContent = null!;
    /// <summary>
    /// _emptyNotice and _itemContent are siblings whose visibility RefreshDetails sets opposite to
    /// each other, so only one of them shows.
    /// </summary>
    private PanelContainer _emptyNotice = null!;
    private Label _emptyTitle = null!;
    private Label _emptySubtitle = null!;

    private TextureRect _detailIcon = null!;
    private Label _detailName = null!;
    private Label _detailMeta = null!;
    private Label _detailDesc = null!;

    private Label _detailConditionText = null!;
    /// <summary>
    /// One gauge instance is reused for every selection. RefreshDetails sets its values and then
    /// asks it to redraw.
    /// </summary>
    private ConditionGauge _detailConditionGauge = null!;

    /// <summary>
    /// Children are freed and recreated on every RefreshDetails call, one row per cost entry.
    /// </summary>
    private VBoxContainer _materialsList = null!;
    private Button _repairButton = null!;
    private Button _repairAllButton = null!;

    /// <summary>
    /// Mirrors the list buttons in display order, so MoveSelection can step by index. It is cleared
    /// at the start of every RebuildList.
    /// </summary>
    private readonly List<RepairRow> _rows = new();
    /// <summary>
    /// Slot and stack of the selected item, or null for none. Refresh re-checks the slot against
    /// the inventory each time, so a stale stack is replaced.
    /// </summary>
    private (SlotRef Stack, ItemStack Item)? _selected = null;

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 16);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ExpandFill;

        // Children are added left column, separator, then right column, which sets their
        // left-to-right order in this HBoxContainer.
        BuildLeftColumn();
        AddChild(new VSeparator());
        BuildRightColumn();

        // Must run after both Build methods, because Refresh writes to the labels, containers and
        // buttons they create.
        Refresh();
    }

    private void BuildLeftColumn()
    {
        var left = new VBoxContainer { CustomMinimumSize = new Vector2(320f, 0f), SizeFlagsHorizontal = SizeFlags.ExpandFill };
        left.AddThemeConstantOverride("separation", 10);
        AddChild(left);

        var hdr = new HBoxContainer();
        var title = InventoryTheme.Text("DAMAGED GEAR", InventoryTheme.Dim, "InventoryHeader");
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        hdr.AddChild(title);
        _countBadge = InventoryTheme.Text("0 items", InventoryTheme.Faint, "InventoryHint");
        hdr.AddChild(_countBadge);
        left.AddChild(hdr);

        // Horizontal scrolling is off and vertical scrolling appears only when the rows overflow
        // the column height.
        _scroller = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
        };
        _scroller.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        left.AddChild(_scroller);

        var margin = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // Keeps the list contents 8 pixels clear of the scroller's right edge.
        margin.AddThemeConstantOverride("margin_right", 8);
        _scroller.AddChild(margin);

        _listContainer = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _listContainer.AddThemeConstantOverride("separation", 6);
        margin.AddChild(_listContainer);
    }

    private void BuildRightColumn()
    {
        // Both columns expand, and the stretch ratio of 1.15 against the left column's default of
        // 1 gives this column a slightly larger share of spare width.
        _detailsContainer = new VBoxContainer { CustomMinimumSize = new Vector2(380f, 0f), SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill, SizeFlagsStretchRatio = 1.15f };
        _detailsContainer.AddThemeConstantOverride("separation", 12);
        AddChild(_detailsContainer);

        // Station status banner
        _stationBanner = InventoryTheme.Frame(10);
        var stationBox = new VBoxContainer();
        stationBox.AddThemeConstantOverride("separation", 2);
        _stationTitle = InventoryTheme.Text("WORKBENCH STATUS", InventoryTheme.Ink, "InventoryHeader");
        // Left empty here and filled by Refresh according to whether a workbench is in reach.
        _stationSubtitle = InventoryTheme.Text(string.Empty, InventoryTheme.Dim, "InventoryHint");
        stationBox.AddChild(_stationTitle);
        stationBox.AddChild(_stationSubtitle);
        _stationBanner.AddChild(stationBox);
        _detailsContainer.AddChild(_stationBanner);

        // Empty Notice Panel
        _emptyNotice = InventoryTheme.Frame(16);
        _emptyNotice.SizeFlagsVertical = SizeFlags.ExpandFill;
        var emptyBox = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        emptyBox.AddThemeConstantOverride("separation", 6);
        _emptyTitle = InventoryTheme.Text("No Damaged Gear", InventoryTheme.Ink, "InventoryHeader");
        _emptyTitle.HorizontalAlignment = HorizontalAlignment.Center;
        _emptySubtitle = InventoryTheme.Text("All tools, weapons and clothing in your possession are fully functional.", InventoryTheme.Dim, "InventoryHint");
        _emptySubtitle.HorizontalAlignment = HorizontalAlignment.Center;
        _emptySubtitle.AutowrapMode = TextServer.AutowrapMode.Word;
        emptyBox.AddChild(_emptyTitle);
        emptyBox.AddChild(_emptySubtitle);
        _emptyNotice.AddChild(emptyBox);
        _detailsContainer.AddChild(_emptyNotice);

        // Item content box
        _itemContent = new VBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        _itemContent.AddThemeConstantOverride("separation", 10);
        _detailsContainer.AddChild(_itemContent);

        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 12);
        _detailIcon = new TextureRect { CustomMinimumSize = new Vector2(48, 48), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered };
        header.AddChild(_detailIcon);
        var namebox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        namebox.AddThemeConstantOverride("separation", 2);
        _detailName = InventoryTheme.Text("Item Name", InventoryTheme.Ink, "InventoryHeader");
        _detailMeta = InventoryTheme.Text("Category · Location", InventoryTheme.Dim, "InventoryHint");
        namebox.AddChild(_detailName);
        namebox.AddChild(_detailMeta);
        header.AddChild(namebox);
        _itemContent.AddChild(header);

        _detailDesc = InventoryTheme.Text(string.Empty, InventoryTheme.Dim, "InventoryHint");
        _detailDesc.AutowrapMode = TextServer.AutowrapMode.Word;
        _itemContent.AddChild(_detailDesc);

        // Condition Panel
        var condPanel = InventoryTheme.Frame(10);
        var condBox = new VBoxContainer();
        condBox.AddThemeConstantOverride("separation", 6);
        var condHeader = new HBoxContainer();
        var condTitle = InventoryTheme.Text("CONDITION", InventoryTheme.Faint, "TooltipStat");
        condTitle.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // Placeholder text and colour, overwritten by RefreshDetails before the panel is shown.
        _detailConditionText = InventoryTheme.Text("0% (BROKEN)", InventoryTheme.Bad, "TooltipStat");
        condHeader.AddChild(condTitle);
        condHeader.AddChild(_detailConditionText);
        condBox.AddChild(condHeader);
        _detailConditionGauge = new ConditionGauge { CustomMinimumSize = new Vector2(0f, 8f) };
        condBox.AddChild(_detailConditionGauge);
        condPanel.AddChild(condBox);
        _itemContent.AddChild(condPanel);

        _itemContent.AddChild(InventoryTheme.Text("REPAIR MATERIALS", InventoryTheme.Faint, "InventoryHeader"));
        _materialsList = new VBoxContainer();
        _materialsList.AddThemeConstantOverride("separation", 4);
        _itemContent.AddChild(_materialsList);

        // Empty expanding spacer that pushes the action buttons to the bottom of the details
        // column.
        _itemContent.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });

        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 8);
        // Pressing calls OnRepairSelected. FocusMode None keeps the button from taking focus.
        _repairButton = UiKit.Action("Mend Item  ·  Enter", OnRepairSelected);
        _repairButton.CustomMinimumSize = new Vector2(160f, 44f);
        _repairButton.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _repairButton.FocusMode = Control.FocusModeEnum.None;
        actions.AddChild(_repairButton);

        _repairAllButton = new Button { Text = "Mend All" };
        _repairAllButton.CustomMinimumSize = new Vector2(110f, 44f);
        _repairAllButton.FocusMode = Control.FocusModeEnum.None;
        _repairAllButton.AddThemeStyleboxOverride("normal", InventoryTheme.Box(InventoryTheme.SlotEmpty, InventoryTheme.SlotEdge, 1, 4));
        _repairAllButton.AddThemeStyleboxOverride("hover", InventoryTheme.Box(InventoryTheme.SlotHover, InventoryTheme.Selected, 1, 4));
        _repairAllButton.AddThemeStyleboxOverride("disabled", InventoryTheme.Box(InventoryTheme.SlotEmpty, InventoryTheme.SlotEdge, 1, 4));
        _repairAllButton.AddThemeColorOverride("font_color", InventoryTheme.Ink);
        _repairAllButton.AddThemeColorOverride("font_disabled_color", InventoryTheme.Faint);
        // Wired directly to OnRepairAll. Its enabled state and caption are set in RefreshDetails.
        _repairAllButton.Pressed += OnRepairAll;
        actions.AddChild(_repairAllButton);

        _itemContent.AddChild(actions);
    }

    /// <summary>
    /// Full redraw of the panel. It is called from _Ready, from every list row press, from
    /// MoveSelection, and deferred after each mend.
    /// </summary>
    public void Refresh()
    {
        bool atBench = Inventory.StationInReach("workbench");

        // 1. Update banner status
        if (atBench)
        {
            _stationTitle.Text = "● WORKBENCH IN REACH";
            _stationTitle.AddThemeColorOverride("font_color", InventoryTheme.Good);
            _stationSubtitle.Text = "Mending is available. Repairs consume half the original materials.";
            // Each branch replaces the banner's panel stylebox and title colour, so switching
            // between in reach and out of reach does not stack overrides.
            _stationBanner.AddThemeStyleboxOverride("panel", InventoryTheme.Box(new Color(0.12f, 0.20f, 0.14f, 0.85f), InventoryTheme.Good, 1, 4));
        }
        else
        {
            _stationTitle.Text = "○ WORKBENCH NEEDED NEARBY";
            _stationTitle.AddThemeColorOverride("font_color", InventoryTheme.Warn);
            _stationSubtitle.Text = "Stand near a placed workbench to mend damaged and broken gear.";
            _stationBanner.AddThemeStyleboxOverride("panel", InventoryTheme.Box(new Color(0.20f, 0.16f, 0.10f, 0.85f), InventoryTheme.Warn, 1, 4));
        }

        // 2. Collect all damaged items
        var allItems = RepairSystem.GetAllRepairable(Inventory);
        // Pluralises the badge: 1 gives "1 item", while 0 or 3 give "0 items" and "3 items".
        _countBadge.Text = $"{allItems.Count} item{(allItems.Count == 1 ? "" : "s")}";

        // Keep selection or fallback to first item
        if (_selected is var selVal && selVal is not null)
        {
            // If selected item stack reference is invalid, or condition is 100%, select first
            var stack = Inventory.At(selVal.Value.Stack);
            if (stack != null && stack.CanRepair)
            {
                // Stores the freshly read stack, so the details show its current condition rather
                // than the old instance.
                _selected = (selVal.Value.Stack, stack);
            }
            else
            {
                // For example, once the selected item is mended to full, CanRepair is false and
                // the selection jumps to the first remaining item, or to null if the list is
                // empty.
                _selected = allItems.Count > 0 ? allItems[0] : null;
            }
        }
        else if (allItems.Count > 0)
        {
            // Only reached with no prior selection; with an empty list _selected stays null.
            _selected = allItems[0];
        }

        // The list is rebuilt before the details, and both use the same allItems snapshot and
        // bench flag.
        RebuildList(allItems, atBench);
        RefreshDetails(atBench, allItems);
    }

    /// <summary>
    /// Replaces every list button with new ones for the given items, marking the one whose slot
    /// matches _selected.
    /// </summary>
    private void RebuildList(List<(SlotRef Stack, ItemStack Item)> items, bool atBench)
    {
        _rows.Clear();
        foreach (var child in _listContainer.GetChildren())
        {
            // QueueFree removes nodes at the end of the frame, so old rows stay children until
            // then and the new buttons are appended after them.
            child.QueueFree();
        }

        // An empty list shows a placeholder frame instead of rows and leaves _rows empty.
        if (items.Count == 0)
        {
            var empty = InventoryTheme.Frame(12);
            var box = new VBoxContainer();
            box.AddChild(InventoryTheme.Text("No Damaged Gear", InventoryTheme.Ink, "InventoryHeader"));
            box.AddChild(InventoryTheme.Text("All equipment is at 100% condition.", InventoryTheme.Dim, "InventoryHint"));
            empty.AddChild(box);
            _listContainer.AddChild(empty);
            return;
        }

        foreach (var (slot, stack) in items)
        {
            // Matching is by slot only, so the highlight follows the slot even if the stack there
            // was replaced.
            bool isSelected = _selected is var sel && sel is not null && sel.Value.Stack == slot;
            // CanAfford is given Inventory.CountOf as its lookup for how many of each material the
            // player holds.
            bool canAfford = RepairSystem.CanAfford(stack, Inventory.CountOf);

            var btn = new Button { CustomMinimumSize = new Vector2(0f, 48f), SizeFlagsHorizontal = SizeFlags.ExpandFill, FocusMode = Control.FocusModeEnum.None };
            var hb = new HBoxContainer();
            // Every child of the button uses MouseFilter Ignore, so clicks pass through the labels
            // and icons to the button underneath.
            hb.MouseFilter = MouseFilterEnum.Ignore;
            hb.AddThemeConstantOverride("separation", 8);
            UiKit.Fill(hb);
            // Offsets inset the row content 6 pixels from the button's left edge and 8 pixels from
            // its right.
            hb.OffsetLeft = 6f;
            hb.OffsetRight = -8f;
            btn.AddChild(hb);

            var icon = new TextureRect { Texture = ItemIcons.For(stack.Definition), CustomMinimumSize = new Vector2(ListIconSize, ListIconSize), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore };
            hb.AddChild(icon);

            var paired = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = MouseFilterEnum.Ignore };
            paired.AddThemeConstantOverride("separation", 1);
            hb.AddChild(paired);

            var row1 = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            row1.AddThemeConstantOverride("separation", 6);
            var name = InventoryTheme.Text(stack.Definition.DisplayName, InventoryTheme.Ink, "InventorySubheader");
            name.MouseFilter = MouseFilterEnum.Ignore;
            row1.AddChild(name);
            if (stack.IsBroken)
            {
                var broken = InventoryTheme.Text("[BROKEN]", InventoryTheme.Bad, "TooltipStat");
                broken.MouseFilter = MouseFilterEnum.Ignore;
                row1.AddChild(broken);
            }
            paired.AddChild(row1);

            var row2 = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            row2.AddThemeConstantOverride("separation", 8);
            var locControl = InventoryTheme.Text(SlotLocation(slot), InventoryTheme.Faint, "InventoryHint");
            locControl.MouseFilter = MouseFilterEnum.Ignore;
            locControl.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row2.AddChild(locControl);

            // Condition is a fraction rounded to a whole percent, for example 0.426 becomes 43.
            int pct = Mathf.RoundToInt(stack.Condition * 100f);
            // Broken items always read 0% in the bad colour, whatever their Condition value.
            var condLabel = InventoryTheme.Text(stack.IsBroken ? "0%" : $"{pct}%", stack.IsBroken ? InventoryTheme.Bad : InventoryTheme.Dim, "InventoryHint");
            condLabel.MouseFilter = MouseFilterEnum.Ignore;
            row2.AddChild(condLabel);
            paired.AddChild(row2);

            var gauge = new ConditionGauge
            {
                Fraction = stack.Condition,
                IsBroken = stack.IsBroken,
                CustomMinimumSize = new Vector2(0f, 3f),
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
            };
            paired.AddChild(gauge);

            // Bench reach takes priority: away from a bench the row reads "Needs Bench" whether or
            // not materials are held; at a bench it reads "Ready" or "Missing Mats".
            string statusLabel = atBench ? (canAfford ? "Ready" : "Missing Mats") : "Needs Bench";
            Color statusColor = atBench ? (canAfford ? InventoryTheme.Good : InventoryTheme.Dim) : InventoryTheme.Faint;
            var status = InventoryTheme.Text(statusLabel, statusColor, "InventoryHint");
            status.MouseFilter = MouseFilterEnum.Ignore;
            status.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            hb.AddChild(status);

            Color bg = isSelected ? InventoryTheme.SlotHover : InventoryTheme.SlotEmpty;
            // The selection border wins over the broken border. Either one raises the border width
            // from 1 to 2.
            Color border = isSelected ? InventoryTheme.Selected : (stack.IsBroken ? InventoryTheme.Bad : InventoryTheme.SlotEdge);
            btn.AddThemeStyleboxOverride("normal", InventoryTheme.Box(bg, border, isSelected || stack.IsBroken ? 2 : 1, 4));
            btn.AddThemeStyleboxOverride("hover", InventoryTheme.Box(InventoryTheme.SlotHover, InventoryTheme.Selected, 2, 4));

            var captureSlot = slot;
            var captureStack = stack;
            btn.Pressed += () =>
            {
                // A press stores this row's slot and stack and runs a full Refresh, which rebuilds
                // the whole list, including this button.
                _selected = (captureSlot, captureStack);
                Refresh();
            };

            // Added in the same order as the buttons, so _rows indexes match the visual order.
            _rows.Add(new RepairRow(slot, stack, btn));
            _listContainer.AddChild(btn);
        }
    }

    /// <summary>
    /// Shows the selected item's icon, text, condition and material rows, and sets both mend
    /// buttons from bench reach and affordability.
    /// </summary>
    private void RefreshDetails(bool atBench, List<(SlotRef Stack, ItemStack Item)> allItems)
    {
        // Falls back to the empty notice when there is no selection or no repairable item at all.
        if (_selected is not (var slot, var stack) || allItems.Count == 0)
        {
            _emptyNotice.Visible = true;
            _itemContent.Visible = false;
            return;
        }
        _emptyNotice.Visible = false;
        _itemContent.Visible = true;

        var def = stack.Definition;
        _detailIcon.Texture = ItemIcons.For(def);
        _detailName.Text = def.DisplayName;
        // The meta line joins the category and slot location, for example "Tools  ·  Hotbar #2".
        _detailMeta.Text = $"{def.Category}  ·  {SlotLocation(slot)}";
        _detailDesc.Text = def.Description;

        // Condition display
        int pct = Mathf.RoundToInt(stack.Condition * 100f);
        if (stack.IsBroken)
        {
            _detailConditionText.Text = "0% (BROKEN)";
            _detailConditionText.AddThemeColorOverride("font_color", InventoryTheme.Bad);
            _detailConditionGauge.Fraction = 0f;
            _detailConditionGauge.IsBroken = true;
        }
        else
        {
            // Shows the current percentage next to the full-repair target, for example "43%  ──►
            // 100% (Repaired)".
            _detailConditionText.Text = $"{pct}%  ──►  100% (Repaired)";
            _detailConditionText.AddThemeColorOverride("font_color", InventoryTheme.Gauge(stack.Condition));
            _detailConditionGauge.Fraction = stack.Condition;
            _detailConditionGauge.IsBroken = false;
        }
        // Fraction and IsBroken are plain properties that do not trigger drawing, so the redraw
        // must be requested here.
        _detailConditionGauge.QueueRedraw();

        // Material costs
        foreach (var child in _materialsList.GetChildren())
        {
            child.QueueFree();
        }

        // Each cost entry names a material by ItemId and the Count needed to mend this item.
        var cost = RepairSystem.GetCost(stack);
        bool canAfford = RepairSystem.CanAfford(stack, Inventory.CountOf);

        foreach (var ing in cost)
        {
            var mat = ItemDatabase.Get(ing.ItemId);
            int have = Inventory.CountOf(ing.ItemId);
            // A row turns green only when held count meets the need. For example, holding 3
            // against a need of 4 shows "3 / 4" in the bad colour.
            bool enough = have >= ing.Count;

            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 8);
            var matIcon = new TextureRect { Texture = ItemIcons.For(mat), CustomMinimumSize = new Vector2(24, 24), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered };
            row.AddChild(matIcon);
            var matName = InventoryTheme.Text(mat.DisplayName, InventoryTheme.Ink);
            matName.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row.AddChild(matName);
            var countLabel = InventoryTheme.Text($"{have} / {ing.Count}", enough ? InventoryTheme.Good : InventoryTheme.Bad, "TooltipStat");
            row.AddChild(countLabel);

            _materialsList.AddChild(row);
        }

        // Mending needs both a bench in reach and enough materials. The caption reports the bench
        // first, then missing materials.
        _repairButton.Disabled = !atBench || !canAfford;
        _repairButton.Text = atBench ? (canAfford ? "Mend Item" : "Missing Materials") : "Needs Workbench Nearby";

        // Each listed item is checked on its own against the current material totals.
        int affordableCount = allItems.Count(item => RepairSystem.CanAfford(item.Item, Inventory.CountOf));
        _repairAllButton.Disabled = !atBench || affordableCount == 0;
        // With three affordable items the caption reads "Mend All (3)". With none it reads plain
        // "Mend All" and the button is disabled.
        _repairAllButton.Text = affordableCount > 0 ? $"Mend All ({affordableCount})" : "Mend All";
    }

    /// <summary>Steps the selection through the listed rows (pad and arrow keys), stopping at either end.</summary>
    public void MoveSelection(int step)
    {
        // With an empty list there is nothing to select, and Refresh is not called.
        if (_rows.Count == 0) return;
        int at = _rows.FindIndex(row => _selected is var sel && sel is not null && sel.Value.Stack == row.Slot);
        // When the current selection is not in the list (at is -1), the first row is chosen
        // regardless of step. Otherwise the index is clamped: with 5 rows at index 4, step +1
        // stays on 4.
        int next = Mathf.Clamp(at < 0 ? 0 : at + step, 0, _rows.Count - 1);
        _selected = (_rows[next].Slot, _rows[next].Stack);
        Refresh();
    }

    /// <summary>Mends the selected item, as its button does.</summary>
    public void RepairSelected() => OnRepairSelected();

    /// <summary>Mends every affordable item, as the Mend All button does.</summary>
    public void RepairAll() => OnRepairAll();

    private void OnRepairSelected()
    {
        // Does nothing when no item is selected. Otherwise it sends a Repair operation for the
        // selected slot only.
        if (_selected is (var slot, _))
        {
            Inventory.Perform(InventoryOp.Repair, slot);
            // Refresh is deferred to idle time, after the current press or call has finished, and
            // then re-reads the inventory.
            CallDeferred(MethodName.Refresh);
        }
    }

    private void OnRepairAll()
    {
        // RepairAll targets no particular slot, so a default SlotRef is passed.
        Inventory.Perform(InventoryOp.RepairAll, default);
        CallDeferred(MethodName.Refresh);
    }

    /// <summary>
    /// Turns a slot into a readable place name. An equipment slot within EquipmentLayout.Order
    /// gives "Equipped (caption)", main slots 0 to 8 give "Hotbar #1" to "Hotbar #9", and any other
    /// slot gives "Carried #n" with a 1-based number; for example main index 9 gives "Carried #10".
    /// </summary>
    public static string SlotLocation(SlotRef slot)
    {
        if (slot.Area == SlotArea.Equipment && slot.Index >= 0 && slot.Index < EquipmentLayout.Order.Length)
        {
            return "Equipped (" + EquipmentLayout.Caption(EquipmentLayout.Order[slot.Index]) + ")";
        }
        if (slot.Area == SlotArea.Main && slot.Index < 9)
        {
            return $"Hotbar #{slot.Index + 1}";
        }
        return $"Carried #{slot.Index + 1}";
    }

    /// <summary>Condition gauge control (0.0 to 1.0).</summary>
    private sealed partial class ConditionGauge : Control
    {
        /// <summary>
        /// Fill fraction, defaulting to a full gauge. Values outside 0 to 1 are clamped only for
        /// the bar's width.
        /// </summary>
        public float Fraction { get; set; } = 1f;
        public bool IsBroken { get; set; } = false;

        public override void _Draw()
        {
            // Nothing is drawn while the control has no width or height.
            if (Size.X <= 0f || Size.Y <= 0f)
            {
                return;
            }

            // Draw background track
            DrawRect(new Rect2(Vector2.Zero, Size), new Color(0f, 0f, 0f, 0.55f));
            
            if (IsBroken)
            {
                // A broken item fills the whole track with the bad colour instead of a partial
                // bar.
                DrawRect(new Rect2(Vector2.Zero, Size), InventoryTheme.Bad);
                return;
            }

            // Fill gauge
            float width = Size.X * Mathf.Clamp(Fraction, 0f, 1f);
            Color fillColor = InventoryTheme.Gauge(Fraction);
            DrawRect(new Rect2(0f, 0f, width, Size.Y), fillColor);
        }
    }

    /// <summary>
    /// One list entry: the slot, the stack shown and the button created for it.
    /// </summary>
    private sealed record RepairRow(SlotRef Slot, ItemStack Stack, Button Button);
}
