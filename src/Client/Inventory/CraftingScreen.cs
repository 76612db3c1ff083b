/*
 * Runs the crafting menu that sits over the running game. The player browses non-blueprint recipes
 * as tile grids grouped by station, inspects one in a details column, picks an amount and queues
 * crafting jobs on a PlayerInventory. The same body can swap to a repair view. Shared state is
 * small: the selected recipe, the quantity, the station filter and the view mode. Lists of tile
 * and job-row records let readouts update in place without rebuilding. Inventory events, crafting,
 * and a quarter-second poll in _Process all funnel into RefreshStates, while job progress bars are
 * written every frame. Keyboard input in _Input and pad input in ReadPad route to craft or repair
 * actions depending on the view mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.World.Building;

namespace Zalteno.Core.Client.Inventory;

/// <summary>
/// The crafting menu. Production is a standing order: each confirmed craft becomes a job in a queue
/// that ticks down and delivers into the inventory, so the player is never frozen waiting.
/// </summary>
public sealed partial class CraftingScreen : MenuScreen, IPadScreen
{
    /// <summary>
    /// Source of every count, station-reach check and queue entry shown here, and the publisher of
    /// the Changed and CraftingChanged events the screen subscribes to in _Ready.
    /// </summary>
    public required PlayerInventory Inventory { get; init; }

    /// <summary>
    /// Invoked by Escape, the pad back button and the rail's Close button.
    /// </summary>
    public required Action OnClose { get; init; }

    /// <summary>
    /// Receives rail pages other than Crafting and Repair; when it is null those page buttons do
    /// nothing.
    /// </summary>
    public Action<MenuPage>? OnOpenPage { get; init; }

    /// <summary>The view mode the menu is showing.</summary>
    public CraftingViewMode ViewMode => _viewMode;

    /// <summary>The station filter the menu opens on.</summary>
    public string? InitialStationFilter { get; init; }

    /// <summary>Which view the menu opens in.</summary>
    public CraftingViewMode InitialMode { get; init; }

    /// <summary>
    /// Seconds between RefreshStates passes in _Process; job bars are not bound by this clock.
    /// </summary>
    private const double StationPollInterval = 0.25;

    /// <summary>
    /// Recipes show as square-ish tiles in a grid inside each station section.
    /// Order is fixed: by station, then by name.
    /// </summary>
    private const int TileMinWidth = 132;
    /// <summary>
    /// Minimum height of each tile button; only the width grows to fill a grid column.
    /// </summary>
    private const int TileHeight = 112;
    /// <summary>
    /// Edge length of the icon well and of the tile icon placed in it.
    /// </summary>
    private const int TileIconSize = 48;
    /// <summary>
    /// Used both as the grid separation and in ColumnsForWidth, so the computed column count
    /// matches the spacing the grids really draw.
    /// </summary>
    private const int TileGap = 6;
    /// <summary>
    /// Right margin of the grid host, also subtracted in ColumnsForWidth so the scrollbar's room is
    /// not counted as tile space.
    /// </summary>
    private const int ListRightMargin = 10;
    /// <summary>
    /// Fill of the craft button in its normal and pressed states; the hover colour below is a
    /// lighter shade of it.
    /// </summary>
    private static readonly Color CraftFill = new(0.32f, 0.24f, 0.1f, 0.98f);
    private static readonly Color CraftFillHover = new(0.42f, 0.31f, 0.13f, 1f);

    /// <summary>
    /// Holds section captions, gaps, grids and the empty-list message; RefreshRecipes empties it
    /// and fills it again.
    /// </summary>
    private VBoxContainer _recipeList = null!;
    /// <summary>
    /// Its width decides the tile column count, and Select scrolls it to bring the chosen tile into
    /// view.
    /// </summary>
    private ScrollContainer _recipeScroller = null!;
    /// <summary>
    /// Starts at 4 until FitRecipeGridColumns measures the space; StepGridRow reads it to know
    /// where rows wrap.
    /// </summary>
    private int _gridColumns = 4;
    /// <summary>
    /// Its text filters recipes on each change, and while it has focus it takes keyboard input
    /// ahead of the grid.
    /// </summary>
    private LineEdit _search = null!;
    /// <summary>
    /// Emptied and rebuilt by RefreshDetails whenever the selected recipe changes.
    /// </summary>
    private VBoxContainer _detailsContainer = null!;
    /// <summary>
    /// Holds one row per queued job, or a placeholder line when the queue is empty.
    /// </summary>
    private VBoxContainer _queueContainer = null!;
    private Label _queueTitle = null!;
    private Label _queueTotal = null!;

    /// <summary>
    /// Taken from the rail entries by index, and highlighted by SetViewMode to show which view is
    /// active.
    /// </summary>
    private MenuActionButton _craftTab = null!;
    private MenuActionButton _repairTab = null!;
    /// <summary>
    /// The craft columns, the queue, and the two hint lines are shown or hidden together by
    /// SetViewMode.
    /// </summary>
    private HBoxContainer _craftColumns = null!;
    private RepairView _repairView = null!;
    private VBoxContainer _queueWrapper = null!;
    private Control _craftTagline = null!;
    private Control _repairTagline = null!;
    /// <summary>
    /// Read by input handling to decide whether keys and pad buttons drive recipes or repairs.
    /// </summary>
    private CraftingViewMode _viewMode;

    // Detail readouts that update in place.
    private Label? _stationLabel;
    /// <summary>
    /// These readouts exist only while a recipe's details are built; RefreshDetails sets them to
    /// null before each rebuild.
    /// </summary>
    private Label? _quantityLabel;
    private Label? _blockedLabel;
    private Button? _craftButton;
    private Button? _minusButton, _plusButton, _maxButton;

    /// <summary>
    /// Null shows every station; an empty string is the by-hand group; any other value is a station
    /// id matched against RecipeStationId.
    /// </summary>
    private string? _activeCategory;
    /// <summary>
    /// Compared by Id everywhere, so a recipe matching a fresh list entry by Id counts as the same
    /// selection.
    /// </summary>
    private RecipeDefinition? _selectedRecipe;
    /// <summary>
    /// Kept between 1 and the current maximum by SetQuantity, RefreshDetailsState and
    /// CraftSelected.
    /// </summary>
    private int _quantity = 1;
    /// <summary>
    /// Counts down to the next state poll; it starts at zero, so the first _Process frame polls at
    /// once.
    /// </summary>
    private double _pollIn;

    // Tile records are cleared whenever the grids are rebuilt.
    private readonly List<RecipeTile> _recipeTiles = [];
    /// <summary>
    /// One grid per section in display order; _sectionCounts holds a tile count for each, at the
    /// same index.
    /// </summary>
    private readonly List<GridContainer> _recipeGrids = [];
    // How many tiles each grid holds, in list order, so Up/Down can step between grids.
    private readonly List<int> _sectionCounts = [];
    /// <summary>
    /// Parallel to Inventory.Crafting: entry i is the row for job i, and _Process passes that index
    /// on.
    /// </summary>
    private readonly List<JobRow> _jobRows = [];

    // Category buttons are built once and carry their category id, so the active filter is found
    // by id rather than by caption.
    private readonly List<(Button Button, string? Category)> _categoryButtons = [];

    // The ingredient rows keep references so counts can update without rebuilding.
    private readonly List<(RecipeIngredient Ingredient, Label Count)> _ingredientRows = [];

    // The screen sits over the running game, which keeps drawing underneath.
    protected override float BackdropAlpha => 0.28f;
    /// <summary>
    /// Blur strength applied to the game drawn behind the screen.
    /// </summary>
    protected override float BackdropBlurLod => 1.75f;

    /// <summary>
    /// BuildLayout reads the filter and mode (RefreshCategoryButtons, SetViewMode), so both are
    /// copied from the init properties before base._Ready runs.
    /// </summary>
    public override void _Ready()
    {
        Theme = InventoryTheme.ThemeInventory;

        _activeCategory = InitialStationFilter;
        _viewMode = InitialMode;

        base._Ready();

        // Subscriptions are removed in _ExitTree.
        Inventory.Changed += OnInventoryChanged;
        Inventory.CraftingChanged += OnCraftingChanged;

        // Builds the tiles, selects the first recipe when none is selected, and evaluates every
        // tile's state in one pass.
        RefreshRecipes();
        RefreshQueue();
    }

    /// <summary>
    /// The base screen's build hook; all controls of this screen come from BuildLayout.
    /// </summary>
    protected override void BuildScreen() => BuildLayout();

    /// <summary>
    /// Unsubscribes, so inventory events stop calling into a screen that has left the tree.
    /// </summary>
    public override void _ExitTree()
    {
        base._ExitTree();
        Inventory.Changed -= OnInventoryChanged;
        Inventory.CraftingChanged -= OnCraftingChanged;
    }

    /// <summary>
    /// Two clocks: progress is cheap and written every frame, while RefreshStates, which restyles
    /// every tile, waits for the poll interval.
    /// </summary>
    public override void _Process(double delta)
    {
        // Job bars tick every frame so they move smoothly. The heavier checks — whether a station
        // is still in reach, whether an ingredient count still holds — run on a slower clock.
        for (int i = 0; i < _jobRows.Count; i++)
        {
            // The index tells UpdateJobRow which row is at the head of the queue.
            UpdateJobRow(_jobRows[i], i);
        }

        // The total falls every frame with job progress, so it is recomputed here too.
        UpdateQueueTotal();

        // When the countdown runs out it resets to the full interval rather than carrying any
        // overshoot forward.
        _pollIn -= delta;
        if (_pollIn > 0f)
        {
            return;
        }

        _pollIn = StationPollInterval;
        RefreshStates();
    }

    /// <summary>
    /// Key presses are routed first; other events reach the pad reader only while the search box is
    /// not focused.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        if (@event is InputEventKey key && key.Pressed)
        {
            // The search box owns the keyboard while it has focus; Escape, Enter or Down hands it back.
            if (_search.HasFocus())
            {
                // Down also releases focus, so the player can move from searching into the grid;
                // the event is consumed so it does not also move the selection.
                if (!key.Echo && key.Keycode is Key.Escape or Key.Enter or Key.KpEnter or Key.Down)
                {
                    _search.ReleaseFocus();
                    GetViewport().SetInputAsHandled();
                }

                // Other keys go unhandled so the LineEdit can type them.
                return;
            }

            // The craft keys act on the hidden recipe grid, so the repair view passes them on; only
            // the arrow keys and Enter act on the repair list, as the pad's do.
            if (_viewMode == CraftingViewMode.Repair && key.Keycode != Key.Escape)
            {
                // Echoed Enter and all other keys fall to the bare return and stay unhandled; Up
                // and Down repeat on echo for quick scrolling.
                if (key.Keycode is Key.Up or Key.Down) _repairView.MoveSelection(key.Keycode == Key.Up ? -1 : 1);
                else if (key.Keycode is Key.Enter or Key.KpEnter && !key.Echo) _repairView.RepairSelected();
                else return;
                GetViewport().SetInputAsHandled();
                return;
            }

            // Arrow and quantity keys act on echo too, so holding them repeats; Enter, slash and
            // Escape require a fresh press.
            switch (key.Keycode)
            {
                case Key.Left: MoveSelection(-1); break;
                case Key.Right: MoveSelection(1); break;
                case Key.Up: MoveSelectionRow(-1); break;
                case Key.Down: MoveSelectionRow(1); break;
                // Minus and plus go through SetQuantity, which clamps to 1 and to the current
                // maximum.
                case Key.Minus:
                case Key.KpSubtract: SetQuantity(_quantity - 1); break;
                case Key.Equal:
                case Key.Plus:
                case Key.KpAdd: SetQuantity(_quantity + 1); break;
                // The echo guard stops a held Enter from queuing a new order on every key repeat.
                case Key.Enter when !key.Echo:
                case Key.KpEnter when !key.Echo:
                    CraftSelected();
                    break;
                case Key.Slash when !key.Echo: _search.GrabFocus(); break;
                case Key.Escape when !key.Echo: OnClose(); break;
                // Keys the screen does not use return before SetInputAsHandled, so they stay
                // available elsewhere.
                default: return;
            }

            GetViewport().SetInputAsHandled();
        }
        else if (!_search.HasFocus() && ReadPad(@event))
        {
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Returns true when the event was consumed. Back closes in either view; the other pad buttons
    /// branch on the view mode.
    /// </summary>
    private bool ReadPad(InputEvent @event)
    {
        if (MenuPad.IsBack(@event))
        {
            OnClose();
            return true;
        }

        // Pad up and down step one tile through the flat recipe order via MoveSelection, not by
        // grid row as the keyboard arrows do.
        bool repair = _viewMode == CraftingViewMode.Repair;

        // Up/down moves the selection; left/right changes the amount.
        Vector2I step = MenuPad.NavStep(@event);
        if (step.Y != 0)
        {
            if (repair) _repairView.MoveSelection(step.Y);
            else MoveSelection(step.Y);
            return true;
        }

        // Left and right are consumed in repair mode too, though they change nothing there.
        if (step.X != 0)
        {
            if (!repair) SetQuantity(_quantity + step.X);
            return true;
        }

        // A crafts the selected recipe at the current quantity, or repairs the selected item in
        // repair view.
        if (MenuPad.IsPad(@event, JoyButton.A))
        {
            if (repair) _repairView.RepairSelected();
            else CraftSelected();
            return true;
        }

        // X steps the category filter.
        if (MenuPad.IsPad(@event, JoyButton.X))
        {
            if (repair) _repairView.RepairAll();
            else StepCategory(1);
            return true;
        }

        return false;
    }

    /// <summary>Steps to the next or previous station filter, wrapping round.</summary>
    private void StepCategory(int step)
    {
        // Nothing to cycle before the filter buttons are built.
        if (_categoryButtons.Count == 0)
        {
            return;
        }

        // If the active filter matches no button, FindIndex gives -1, so a step of 1 lands on the
        // first button.
        int index = _categoryButtons.FindIndex(c => c.Category == _activeCategory);
        // Wraps in both directions. For example, with 5 buttons, index 0 and step -1: (-1 % 5 + 5)
        // % 5 = 4, the last button.
        int next = ((index + step) % _categoryButtons.Count + _categoryButtons.Count) % _categoryButtons.Count;
        // Emitting Pressed runs the same handler as a click, so filter, styling and list all
        // update together.
        _categoryButtons[next].Button.EmitSignal(BaseButton.SignalName.Pressed);
    }

    /// <summary>
    /// No control is offered for pad focus; pad input is read directly in _Input and ReadPad.
    /// </summary>
    public Control? PadFocus() => null;

    // -------- Layout --------

    private void BuildLayout()
    {
        // The rail holds the page entries, the queue, the hint lines and Close; the craft and
        // repair bodies go in the full-width content area.
        var rail = BuildRail("CRAFTING", "FIELD FABRICATION // RECIPES & QUEUE", 38);

        // Crafting and Repair switch the view on this screen; other pages are routed out.
        MenuActionButton[] buttons = MenuPages.AddEntries(rail, MenuPage.Crafting, page =>
        {
            switch (page)
            {
                case MenuPage.Crafting: SetViewMode(CraftingViewMode.Craft); break;
                case MenuPage.Repair: SetViewMode(CraftingViewMode.Repair); break;
                default: OnOpenPage?.Invoke(page); break;
            }
        });

        // Shorthand for a pad button's display name inside the hint strings.
        static string P(JoyButton b) => MenuPad.Name(b);

        // The code reads the Crafting and Repair entries from positions 1 and 2 of the returned
        // buttons.
        _craftTab = buttons[1];
        _repairTab = buttons[2];

        // The queue lives in the rail under the page buttons.
        rail.AddChild(UiKit.Gap(18));
        // The queue goes right under the page entries.
        BuildQueue(rail);

        rail.AddChild(UiKit.Gap(10));
        // Both hint texts are chosen once, when the layout is built, from whether a pad is in use
        // at that moment.
        _craftTagline = UiKit.Tagline(InputDevices.UsingPad
            ? $"↑↓  select   ·   {P(JoyButton.A)}  craft   ·   ←→  amount\n{P(JoyButton.X)}  category   ·   {P(JoyButton.LeftShoulder)} / {P(JoyButton.RightShoulder)}  pages   ·   {P(JoyButton.B)}  close"
            : "↑↓←→  select   ·   ENTER  craft   ·   −/+  amount\n/  search   ·   DOUBLE-CLICK  craft one");
        rail.AddChild(_craftTagline);
        _repairTagline = UiKit.Tagline(InputDevices.UsingPad
            ? $"↑↓  select   ·   {P(JoyButton.A)}  mend   ·   {P(JoyButton.X)}  mend all\nRequires placed workbench nearby"
            : "SELECT  damaged item   ·   Mend gear\nRequires placed workbench nearby");
        rail.AddChild(_repairTagline);

        rail.AddChild(UiKit.Gap(10));
        // Kept out of focus so it cannot take keyboard or pad focus from the grid.
        var close = UiKit.Action("Close  ·  Esc", OnClose);
        close.FocusMode = FocusModeEnum.None;
        rail.AddChild(close);

        // The craft columns and the repair view share this frame; SetViewMode shows one of them at
        // a time.
        var body = InventoryTheme.Frame(16);
        body.SizeFlagsVertical = SizeFlags.ExpandFill;
        body.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        BuildFullContent().AddChild(body);

        _craftColumns = new HBoxContainer();
        _craftColumns.AddThemeConstantOverride("separation", 16);
        _craftColumns.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _craftColumns.SizeFlagsVertical = SizeFlags.ExpandFill;
        body.AddChild(_craftColumns);

        BuildLeftColumn(_craftColumns);
        _craftColumns.AddChild(new VSeparator());
        BuildRightColumn(_craftColumns);

        // The repair view gets the same inventory and sits beside the craft columns in the body.
        _repairView = new RepairView { Inventory = Inventory };
        body.AddChild(_repairView);

        // Applies visibility and tab highlighting for the starting mode now that every control
        // exists.
        SetViewMode(_viewMode);
    }

    /// <summary>
    /// The search box, filter pills and scrolling recipe grids. A stretch ratio of 1.25 against the
    /// details column's 1 gives this column the larger share.
    /// </summary>
    private void BuildLeftColumn(HBoxContainer parent)
    {
        var column = new VBoxContainer { CustomMinimumSize = new Vector2(360, 0), SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsStretchRatio = 1.25f };
        column.AddThemeConstantOverride("separation", 10);
        parent.AddChild(column);

        _search = new LineEdit
        {
            PlaceholderText = "Search recipes or materials…",
            ClearButtonEnabled = true,
            CustomMinimumSize = new Vector2(0, 38),
        };
        // The semibold font is applied only when it loaded.
        if (UiKit.FontUiSemiBold is not null) _search.AddThemeFontOverride("font", UiKit.FontUiSemiBold);
        _search.AddThemeFontSizeOverride("font_size", UiKit.Px(16));
        var searchNormal = InventoryTheme.Box(InventoryTheme.SlotEmpty, InventoryTheme.SlotEdge, 1, 4);
        searchNormal.ContentMarginLeft = 12;
        searchNormal.ContentMarginRight = 10;
        var searchFocus = InventoryTheme.Box(InventoryTheme.SlotEmpty, InventoryTheme.Selected, 1, 4);
        searchFocus.ContentMarginLeft = 12;
        searchFocus.ContentMarginRight = 10;
        _search.AddThemeStyleboxOverride("normal", searchNormal);
        _search.AddThemeStyleboxOverride("focus", searchFocus);
        _search.AddThemeColorOverride("font_color", InventoryTheme.Ink);
        _search.AddThemeColorOverride("font_placeholder_color", InventoryTheme.Faint);
        // Each edit rebuilds the whole recipe list.
        _search.TextChanged += _ => RefreshRecipes();
        column.AddChild(_search);

        var categories = new HFlowContainer();
        categories.AddThemeConstantOverride("h_separation", 4);
        categories.AddThemeConstantOverride("v_separation", 4);
        column.AddChild(categories);

        // The All button carries a null category, which GetFilteredRecipes treats as no filter.
        AddCategoryButton(categories, "All", null);
        // One button per distinct station among non-blueprint recipes. OrderBy on Length > 0 puts
        // the empty by-hand id first, since false sorts before true; the rest sort by station
        // name.
        foreach (string station in RecipeDatabase.All.Where(r => !BuildPlans.IsBlueprint(r)).Select(r => r.StationId).Distinct().OrderBy(id => id.Length > 0).ThenBy(ItemDatabase.StationName))
        {
            AddCategoryButton(categories, station.Length == 0 ? "By Hand" : ItemDatabase.StationName(station), station);
        }

        _recipeScroller = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
        };
        _recipeScroller.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        column.AddChild(_recipeScroller);

        // Reserves room on the right for the vertical scrollbar.
        var gridHost = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        gridHost.AddThemeConstantOverride("margin_left", 0);
        gridHost.AddThemeConstantOverride("margin_top", 0);
        gridHost.AddThemeConstantOverride("margin_bottom", 0);
        gridHost.AddThemeConstantOverride("margin_right", ListRightMargin);
        _recipeScroller.AddChild(gridHost);

        _recipeList = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _recipeList.AddThemeConstantOverride("separation", 8);
        gridHost.AddChild(_recipeList);

        // Column count follows the scroller on every resize.
        _recipeScroller.Resized += FitRecipeGridColumns;
        // Called once now; before layout the scroller may have no width, and FitRecipeGridColumns
        // estimates one.
        FitRecipeGridColumns();
    }

    /// <summary>
    /// A filter button on a pill background. Clicking scopes the list to one station at a time.
    /// </summary>
    private void AddCategoryButton(HFlowContainer row, string caption, string? categoryId)
    {
        // Focus is off, so the pills can be clicked but are never reached by focus navigation.
        var button = new Button { Text = caption, CustomMinimumSize = new Vector2(0, 28), FocusMode = FocusModeEnum.None };

        button.AddThemeStyleboxOverride("hover", Pill(InventoryTheme.SlotHover, InventoryTheme.Selected));
        button.AddThemeStyleboxOverride("pressed", Pill(InventoryTheme.SlotHover, InventoryTheme.Selected));
        button.AddThemeFontSizeOverride("font_size", UiKit.Px(12));
        // The new filter is restyled first, then the list rebuilds; RefreshRecipes keeps the
        // selection if the recipe is still listed and otherwise selects the first match.
        button.Pressed += () =>
        {
            _activeCategory = categoryId;
            RefreshCategoryButtons();
            RefreshRecipes();
        };
        // Stored with its category id, so StepCategory and RefreshCategoryButtons match by id
        // rather than by caption.
        _categoryButtons.Add((button, categoryId));
        row.AddChild(button);
        // Run after each add so every button, the new one included, gets its normal stylebox for
        // the current filter.
        RefreshCategoryButtons();
    }

    /// <summary>
    /// Only the normal stylebox and font colour depend on the filter; hover and pressed were fixed
    /// when each button was made.
    /// </summary>
    private void RefreshCategoryButtons()
    {
        foreach (var (button, categoryId) in _categoryButtons)
        {
            bool active = _activeCategory == categoryId;
            Color fill = active ? InventoryTheme.SlotHover : InventoryTheme.SlotEmpty;
            Color border = active ? InventoryTheme.Selected : InventoryTheme.SlotEdge;
            button.AddThemeStyleboxOverride("normal", Pill(fill, border));
            button.AddThemeColorOverride("font_color", active ? InventoryTheme.Ink : InventoryTheme.Dim);
        }
    }

    /// <summary>Full-pill background for the filter row: equal side margins so the text sits centred.</summary>
    private static StyleBoxFlat Pill(Color fill, Color border)
    {
        // A one-pixel border; InventoryTheme.Box receives 1 and 3 as its last two arguments.
        var box = InventoryTheme.Box(fill, border, 1, 3);
        box.ContentMarginLeft = 12;
        box.ContentMarginRight = 12;
        return box;
    }

    private void BuildRightColumn(HBoxContainer parent)
    {
        // Only its children change; RefreshDetails fills it for the selected recipe.
        _detailsContainer = new VBoxContainer { CustomMinimumSize = new Vector2(340, 0), SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill, SizeFlagsStretchRatio = 1f };
        _detailsContainer.AddThemeConstantOverride("separation", 10);
        parent.AddChild(_detailsContainer);
    }

    /// <summary>
    /// Builds the queue header (title and time left), a divider, and a scrolling list of job rows
    /// that RefreshQueue fills.
    /// </summary>
    private void BuildQueue(VBoxContainer rail)
    {
        _queueWrapper = new VBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        rail.AddChild(_queueWrapper);

        var header = new HBoxContainer();
        _queueWrapper.AddChild(header);

        // RefreshQueue rewrites this title with the used and total slot counts.
        _queueTitle = InventoryTheme.Text("QUEUE", InventoryTheme.Dim, "InventorySubheader");
        _queueTitle.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        header.AddChild(_queueTitle);
        // Empty while no time remains; UpdateQueueTotal fills it.
        _queueTotal = InventoryTheme.Text(string.Empty, InventoryTheme.Faint, "InventoryHint");
        _queueTotal.VerticalAlignment = VerticalAlignment.Center;
        header.AddChild(_queueTotal);
        _queueWrapper.AddChild(new ColorRect { CustomMinimumSize = new Vector2(0, 1), Color = UiKit.BorderSubtle });

        var scroller = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
        };
        _queueWrapper.AddChild(scroller);

        _queueContainer = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _queueContainer.AddThemeConstantOverride("separation", 6);
        scroller.AddChild(_queueContainer);
    }

    /// <summary>
    /// Public so outside code can switch views; it also runs from the rail entries and at the end
    /// of BuildLayout.
    /// </summary>
    public void SetViewMode(CraftingViewMode mode)
    {
        _viewMode = mode;
        bool craft = mode == CraftingViewMode.Craft;

        _craftTab.SetActive(craft);
        _repairTab.SetActive(!craft);

        _craftColumns.Visible = craft;
        _repairView.Visible = !craft;
        // The queue is only shown alongside the craft view.
        _queueWrapper.Visible = craft;
        _craftTagline.Visible = craft;
        _repairTagline.Visible = !craft;

        // The repair list is refreshed each time the repair view is entered.
        if (!craft)
        {
            _repairView.Refresh();
        }
    }

    // -------- Recipes --------

    private int AffordableCount(RecipeDefinition recipe)
    {
        // A recipe with no ingredients is capped only by the queue limit.
        if (recipe.Ingredients.Count == 0)
        {
            return Inventory.CraftQueueLimit;
        }

        // The minimum, over all ingredients, of have / need with integer division. For example,
        // with 10 held of a 3-needed item and 3 held of a 2-needed one: min(3, 1) = 1. Math.Max(1,
        // …) keeps a zero count from dividing by zero.
        return recipe.Ingredients.Min(ing => Inventory.Main.CountOf(ing.ItemId) / Math.Max(1, ing.Count));
    }

    /// <summary>Open queue slots — a full queue stops new orders, but the time already placed ticks on.</summary>
    private int QueueSlotsFree => Math.Max(0, Inventory.CraftQueueLimit - Inventory.Crafting.Count);

    /// <summary>
    /// The biggest order you can place right now: the materials you hold, or how many free queue
    /// slots remain — whichever runs out first.
    /// </summary>
    private int MaxQuantity(RecipeDefinition recipe) => Math.Min(AffordableCount(recipe), QueueSlotsFree);

    /// <summary>
    /// BlockerFor checks these in a fixed order, so when several apply, a full queue outranks a
    /// missing station, which outranks missing materials.
    /// </summary>
    private enum Blocker { None, Materials, Station, QueueFull }

    /// <summary>
    /// Checked before every craft and on every state refresh; only Blocker.None allows crafting.
    /// </summary>
    private Blocker BlockerFor(RecipeDefinition recipe)
    {
        // Checked first, so a full queue blocks every recipe however well stocked.
        if (QueueSlotsFree == 0)
        {
            return Blocker.QueueFull;
        }

        // Only recipes that need a station are checked for reach.
        if (recipe.NeedsStation && !Inventory.StationInReach(recipe.StationId))
        {
            return Blocker.Station;
        }

        // The material test goes through the recipe's own IsCraftable, using the main inventory's
        // counts.
        return !recipe.IsCraftable(Inventory.Main.CountOf) ? Blocker.Materials : Blocker.None;
    }

    /// <summary>
    /// Sorted by-hand first (NeedsStation false sorts first), then by station name, then by display
    /// name. RefreshRecipes starts a new section whenever the station name changes, so it depends
    /// on this grouping.
    /// </summary>
    private IEnumerable<RecipeDefinition> GetFilteredRecipes()
    {
        IEnumerable<RecipeDefinition> list = RecipeDatabase.All
            .Where(recipe => !BuildPlans.IsBlueprint(recipe))
            .OrderBy(recipe => recipe.NeedsStation)
            .ThenBy(recipe => recipe.StationName)
            .ThenBy(recipe => recipe.DisplayName);

        // Matches the exact station id, so the empty id selects only by-hand recipes.
        if (_activeCategory is not null)
        {
            list = list.Where(recipe => recipe.StationId == _activeCategory);
        }

        // The query is trimmed, so a box holding only spaces does not filter.
        string query = _search.Text.Trim();
        if (query.Length > 0)
        {
            list = list.Where(recipe => Matches(recipe, query));
        }

        return list;
    }

    /// <summary>
    /// Case-insensitive substring match on the recipe's display name or on any ingredient's item
    /// name.
    /// </summary>
    private static bool Matches(RecipeDefinition recipe, string query) =>
        recipe.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)
        || recipe.Ingredients.Any(ing => ItemName(ing.ItemId).Contains(query, StringComparison.OrdinalIgnoreCase));

    // -------- Recipe tiles --------

    /// <summary>How many tile columns fit a scroller of <paramref name="scrollerWidth"/>.</summary>
    internal static int ColumnsForWidth(float scrollerWidth)
    {
        // Subtracts the scrollbar margin and a further 16 pixels, and never goes below one tile
        // width.
        float usable = Mathf.Max(TileMinWidth, scrollerWidth - ListRightMargin - 16f);
        // A row of n tiles needs n × 132 + (n − 1) × 6 pixels, so adding one gap and dividing by
        // 138 gives n. For a 600 px scroller: usable = 574, and (574 + 6) / 138 = 4.2, which gives
        // 4 columns.
        return Math.Max(1, (int)((usable + TileGap) / (TileMinWidth + TileGap)));
    }

    /// <summary>
    /// Computes the next row position, even at a section boundary where a straight formula would
    /// jump to a meaningless column, and stops at the list's edges.
    /// </summary>
    internal static int StepGridRow(int current, int rowDelta, int columns, IReadOnlyList<int> sectionCounts)
    {
        // No sections, a non-positive column count, or no movement leaves the index unchanged.
        if (sectionCounts.Count == 0 || columns <= 0 || rowDelta == 0)
        {
            return current;
        }

        // The total tile count over all sections, used for clamping.
        int total = 0;
        for (int i = 0; i < sectionCounts.Count; i++)
        {
            total += sectionCounts[i];
        }

        // Sections exist but all are empty; 0 is the only answer left.
        if (total == 0)
        {
            return 0;
        }

        // -1 means "no selection yet" — start of the list, whether stepping down from above or up
        // from below (the player cannot see what is off-screen, so there is nothing better to guess).
        if (current < 0)
        {
            return 0;
        }

        // Out-of-range indexes are pulled back onto a real tile before the section search.
        current = Math.Clamp(current, 0, total - 1);

        int sectionStart = 0;
        int section = 0;
        // Walks forward until current falls inside a section; the last section catches anything
        // past the others.
        while (section < sectionCounts.Count - 1 && current >= sectionStart + sectionCounts[section])
        {
            sectionStart += sectionCounts[section];
            section++;
        }

        // Position within the section as a row and column; rows rounds up, so a partial last row
        // counts.
        int count = sectionCounts[section];
        int within = current - sectionStart;
        int row = within / columns;
        int col = within % columns;
        int rows = (count + columns - 1) / columns;

        // Moving down tries the next row of the same section, then the first row of the next
        // section, then stays put at the bottom.
        if (rowDelta > 0)
        {
            if (row + 1 < rows)
            {
                // Clamped to the last tile when the row below is partial. With 5 tiles in 4
                // columns, index 1 (row 0, col 1) steps to min(5, 4) = 4.
                return sectionStart + Math.Min((row + 1) * columns + col, count - 1);
            }

            // Keeps the column when entering the next section, or lands on its last tile if that
            // section is narrower.
            if (section + 1 < sectionCounts.Count)
            {
                int nextStart = sectionStart + count;
                int nextCount = sectionCounts[section + 1];
                return nextStart + Math.Min(col, nextCount - 1);
            }

            return current;
        }

        // Moving up within a section needs no clamp, since every row above the current one is
        // full.
        if (row > 0)
        {
            return sectionStart + ((row - 1) * columns) + col;
        }

        // Jumps to the same column in the previous section's last row. With prevCount 5 and 4
        // columns, that row is 1; column 3 gives min(7, 4) = 4, the lone tile on that row.
        if (section > 0)
        {
            int prevCount = sectionCounts[section - 1];
            int prevStart = sectionStart - prevCount;
            int prevLastRow = ((prevCount + columns - 1) / columns) - 1;
            return prevStart + Math.Min((prevLastRow * columns) + col, prevCount - 1);
        }

        return current;
    }

    /// <summary>
    /// Sets the column count from the scroller's width and applies it to every grid.
    /// </summary>
    private void FitRecipeGridColumns()
    {
        // Width is 0 before the first layout pass.
        float width = (float)_recipeScroller.Size.X;
        if (width <= 0f)
        {
            // Until then a width is estimated from the viewport, less the rail and fixed padding,
            // with at least one tile's room; 600 is the fallback when the viewport is also zero.
            float viewport = (float)GetViewportRect().Size.X;
            width = viewport > 0f
                ? Mathf.Max(TileMinWidth + 26f, (viewport - RailWidth - 80f - 48f) * 0.55f)
                : 600f;
        }

        int columns = ColumnsForWidth(width);
        // Nothing to do when the count is unchanged and every grid already has it.
        if (columns == _gridColumns && _recipeGrids.All(g => g.Columns == columns))
        {
            return;
        }

        _gridColumns = columns;
        foreach (var grid in _recipeGrids)
        {
            grid.Columns = _gridColumns;
        }
    }

    /// <summary>
    /// Pushes a zero onto _sectionCounts with each grid, keeping the two lists index-aligned for
    /// StepGridRow.
    /// </summary>
    private GridContainer CreateRecipeGrid()
    {
        var grid = new GridContainer { Columns = _gridColumns, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", TileGap);
        grid.AddThemeConstantOverride("v_separation", TileGap);
        _recipeList.AddChild(grid);
        _recipeGrids.Add(grid);
        _sectionCounts.Add(0);
        return grid;
    }

    /// <summary>
    /// Rebuilds the whole grid from the current filter and search. It keeps or replaces the
    /// selection, then refreshes all states.
    /// </summary>
    private void RefreshRecipes()
    {
        // The tile, grid and count records are cleared with the controls, so nothing points at
        // nodes about to be freed.
        _recipeTiles.Clear();
        _recipeGrids.Clear();
        _sectionCounts.Clear();

        foreach (Node child in _recipeList.GetChildren())
        {
            // Removing before QueueFree takes the old nodes out of layout now, rather than at the
            // end of the frame beside the new ones.
            _recipeList.RemoveChild(child);
            child.QueueFree();
        }

        // The count is refreshed first, so new grids are created with the current column count.
        FitRecipeGridColumns();
        var recipes = GetFilteredRecipes().ToList();

        // With every station shown, recipes read in labelled sections; one category needs no label.
        string? currentSection = null;
        GridContainer? grid = null;
        foreach (var recipe in recipes)
        {
            // Section captions appear only in the All view; a single filtered station uses one
            // unlabelled grid.
            if (_activeCategory is null && recipe.StationName != currentSection)
            {
                currentSection = recipe.StationName;
                // A gap goes between sections, not above the first.
                if (_recipeGrids.Count > 0)
                {
                    _recipeList.AddChild(UiKit.Gap(4));
                }

                // The by-hand group has an empty station name and gets its own caption.
                _recipeList.AddChild(InventoryTheme.Text(currentSection.Length > 0 ? currentSection.ToUpperInvariant() : "BY HAND", InventoryTheme.Faint, "InventoryHint"));
                grid = CreateRecipeGrid();
            }
            else
            {
                // In a filtered view, the first recipe creates the one grid and the rest reuse it.
                grid ??= CreateRecipeGrid();
            }

            grid.AddChild(BuildRecipeTile(recipe));
            // The tile goes into the newest grid, so _recipeTiles runs in the same flat order that
            // StepGridRow counts through.
            _sectionCounts[^1]++;
        }

        // The message depends on whether a search is active.
        if (recipes.Count == 0)
        {
            string message = _search.Text.Trim().Length > 0 ? "No recipes match that search." : "No recipes in this category.";
            _recipeList.AddChild(InventoryTheme.Text(message, InventoryTheme.Faint, "InventoryHint"));
        }

        // A selection still listed is kept. Otherwise the first listed recipe is selected; an
        // empty list leaves an existing selection and its details in place.
        if (_selectedRecipe is null || !recipes.Any(recipe => recipe.Id == _selectedRecipe.Id))
        {
            if (recipes.Count > 0 || _selectedRecipe is null)
            {
                Select(recipes.FirstOrDefault());
            }
        }
        else
        {
            // Same recipe still present: Select is skipped so the quantity and details survive,
            // and only the highlight is reapplied to the new tiles.
            UpdateTileStyles();
        }

        RefreshStates();
    }

    /// <summary>
    /// A square tile: the output's real icon over its name, so the grid reads as a picture rather
    /// than a list. Status lives in the foot line.
    /// </summary>
    private Control BuildRecipeTile(RecipeDefinition recipe)
    {
        // Tiles never take focus; selection is tracked in _selectedRecipe and drawn by
        // UpdateTileStyle.
        var button = new Button
        {
            CustomMinimumSize = new Vector2(TileMinWidth, TileHeight),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            FocusMode = FocusModeEnum.None,
        };

        // Children ignore the mouse so clicks and double-clicks reach the button.
        var margin = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        UiKit.Fill(margin);
        margin.AddThemeConstantOverride("margin_left", 6);
        margin.AddThemeConstantOverride("margin_right", 6);
        margin.AddThemeConstantOverride("margin_top", 6);
        margin.AddThemeConstantOverride("margin_bottom", 5);
        button.AddChild(margin);

        var column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        column.AddThemeConstantOverride("separation", 2);
        margin.AddChild(column);

        // Icon gets a fixed well above the text so rows line up and the art stays the hero.
        var iconWell = new CenterContainer
        {
            CustomMinimumSize = new Vector2(0, TileIconSize),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        column.AddChild(iconWell);

        // Items unknown to the database get no icon, and the well stays empty.
        TextureRect? icon = ItemIcon(recipe.Output.ItemId, TileIconSize);
        if (icon is not null)
        {
            iconWell.AddChild(icon);
        }

        var name = InventoryTheme.Text(recipe.DisplayName, InventoryTheme.Ink, "InventoryHint");
        name.HorizontalAlignment = HorizontalAlignment.Center;
        name.VerticalAlignment = VerticalAlignment.Center;
        name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        name.MaxLinesVisible = 2;
        name.SizeFlagsVertical = SizeFlags.ExpandFill;
        name.MouseFilter = MouseFilterEnum.Ignore;
        column.AddChild(name);

        // Left blank here; ApplyRecipeState writes it during the RefreshStates at the end of
        // RefreshRecipes.
        var status = InventoryTheme.Text(string.Empty, InventoryTheme.Dim, "InventoryHint");
        status.HorizontalAlignment = HorizontalAlignment.Center;
        status.ClipText = true;
        status.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        status.MouseFilter = MouseFilterEnum.Ignore;
        column.AddChild(status);

        // Badges are separate Controls so ellipsis trimming cannot drop time/count.
        var badges = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        badges.SetAnchorsPreset(Control.LayoutPreset.TopWide);
        badges.OffsetLeft = 6;
        badges.OffsetRight = -6;
        badges.OffsetTop = 3;
        button.AddChild(badges);

        var time = InventoryTheme.Text(FormatSeconds(recipe.CraftSeconds), InventoryTheme.Faint, "InventoryHint");
        time.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        time.MouseFilter = MouseFilterEnum.Ignore;
        badges.AddChild(time);

        // The count badge appears only for recipes that make more than one.
        if (recipe.Output.Count > 1)
        {
            var count = InventoryTheme.Text($"×{recipe.Output.Count}", InventoryTheme.Selected, "InventoryHint");
            count.HorizontalAlignment = HorizontalAlignment.Right;
            count.MouseFilter = MouseFilterEnum.Ignore;
            badges.AddChild(count);
        }

        // The record keeps the labels and icon that state refreshes restyle.
        var tile = new RecipeTile(recipe, button, name, status, icon);
        _recipeTiles.Add(tile);
        UpdateTileStyle(tile, _selectedRecipe?.Id == recipe.Id);

        // A single click only selects.
        button.Pressed += () => Select(recipe);
        // A double-click selects, then crafts at _quantity. If the recipe was just changed, Select
        // has reset that to 1; on the already-selected recipe any chosen amount is used.
        button.GuiInput += e =>
        {
            if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, DoubleClick: true, Pressed: true })
            {
                Select(recipe);
                CraftSelected();
            }
        };
        return button;
    }

    /// <summary>
    /// Compares by Id, so reselecting the same recipe keeps the quantity and details and only
    /// restyles and scrolls.
    /// </summary>
    private void Select(RecipeDefinition? recipe)
    {
        bool changed = _selectedRecipe?.Id != recipe?.Id;
        _selectedRecipe = recipe;
        if (changed)
        {
            // A new recipe always starts at an amount of 1.
            _quantity = 1;
            RefreshDetails();
        }
        UpdateTileStyles();

        foreach (var tile in _recipeTiles)
        {
            if (tile.Recipe.Id == recipe?.Id)
            {
                // Deferred, so the scroll runs after pending layout has placed freshly built
                // tiles.
                _recipeScroller.CallDeferred(ScrollContainer.MethodName.EnsureControlVisible, tile.Button);
            }
        }
    }

    /// <summary>
    /// Steps through tiles in flat order, crossing section borders and stopping at either end.
    /// </summary>
    private void MoveSelection(int step)
    {
        if (_recipeTiles.Count == 0)
        {
            return;
        }

        int current = _recipeTiles.FindIndex(r => r.Recipe.Id == _selectedRecipe?.Id);
        // With nothing selected, any step goes to the first tile.
        int next = current < 0 ? 0 : Math.Clamp(current + step, 0, _recipeTiles.Count - 1);
        Select(_recipeTiles[next].Recipe);
    }

    /// <summary>
    /// Moves one grid row up or down. Explicit rather than relying on Godot's spatial focus search,
    /// which behaves poorly when sections have ragged rows. Stops at the ends of the list instead of wrapping.
    /// </summary>
    private void MoveSelectionRow(int rowDelta)
    {
        if (_recipeTiles.Count == 0)
        {
            return;
        }

        // An unselected index of -1 makes StepGridRow return 0, the first tile.
        int index = _recipeTiles.FindIndex(r => r.Recipe.Id == _selectedRecipe?.Id);
        int next = StepGridRow(index, rowDelta, _gridColumns, _sectionCounts);
        Select(_recipeTiles[next].Recipe);
    }

    /// <summary>
    /// Restyles every tile against the current selection.
    /// </summary>
    private void UpdateTileStyles()
    {
        foreach (var tile in _recipeTiles)
        {
            UpdateTileStyle(tile, tile.Recipe.Id == _selectedRecipe?.Id);
        }
    }

    /// <summary>
    /// The selected tile gets a 2-pixel accent border; hover and pressed styles are also replaced
    /// on each call.
    /// </summary>
    private static void UpdateTileStyle(RecipeTile tile, bool selected)
    {
        Color fill = selected ? InventoryTheme.SlotHover : InventoryTheme.SlotEmpty;
        Color border = selected ? InventoryTheme.Selected : InventoryTheme.SlotEdge;
        tile.Button.AddThemeStyleboxOverride("normal", InventoryTheme.Box(fill, border, selected ? 2 : 1, 4));
        tile.Button.AddThemeStyleboxOverride("hover", InventoryTheme.Box(InventoryTheme.SlotHover, selected ? InventoryTheme.Selected : InventoryTheme.PanelEdge, selected ? 2 : 1, 4));
        tile.Button.AddThemeStyleboxOverride("pressed", InventoryTheme.Box(InventoryTheme.SlotHover, InventoryTheme.Selected, 2, 4));
    }

    /// <summary>
    /// Sets one tile's status line and dimming from its blocker.
    /// </summary>
    private void ApplyRecipeState(RecipeTile tile)
    {
        RecipeDefinition recipe = tile.Recipe;
        // Queue full and station checks come first, so a tile with enough materials can still show
        // a warning.
        Blocker blocker = BlockerFor(recipe);

        (string status, Color color) = blocker switch
        {
            Blocker.None => ($"Ready · {MaxQuantityIgnoringQueue(recipe)}", InventoryTheme.Good),
            Blocker.Station when recipe.IsCraftable(Inventory.Main.CountOf) => ("Needs " + recipe.StationName, InventoryTheme.Warn),
            Blocker.QueueFull when recipe.IsCraftable(Inventory.Main.CountOf) => ("Queue full", InventoryTheme.Warn),
            _ => (MissingSummary(recipe), InventoryTheme.Faint),
        };

        // "Ready" shows the most the materials allow; station and queue warnings show only when
        // the materials would suffice; every other case lists what is short.
        tile.Status.Text = status;
        tile.Status.AddThemeColorOverride("font_color", color);

        // Dim, but only when it genuinely cannot be made — recipes are never hidden.
        float dim = blocker == Blocker.None ? 1f : 0.55f;
        // Any blocker, including a full queue, dims the name and icon to 55% alpha.
        tile.Name.Modulate = new Color(1, 1, 1, dim);
        if (tile.Icon is not null)
        {
            tile.Icon.Modulate = new Color(1, 1, 1, dim);
        }
    }

    /// <summary>What could be made if you had the materials and room — used when something else blocks.</summary>
    private int MaxQuantityIgnoringQueue(RecipeDefinition recipe)
    {
        // Ignores the queue and station. A recipe with no ingredients reports 1 here, though
        // AffordableCount would report the queue limit.
        return recipe.Ingredients.Count == 0 ? 1 : AffordableCount(recipe);
    }

    /// <summary>A short account of what is short, for the recipe line when the craft is not ready.</summary>
    private string MissingSummary(RecipeDefinition recipe)
    {
        // Shortfall per ingredient is need minus have for a single craft, keeping only those still
        // short.
        var missing = recipe.Ingredients
            .Select(ing => (ing, need: ing.Count - Inventory.Main.CountOf(ing.ItemId)))
            .Where(m => m.need > 0)
            .ToList();

        // One short ingredient is named with its count; several are summarised by how many.
        return missing.Count switch
        {
            0 => "Ready",
            1 => $"Missing {missing[0].need} {ItemName(missing[0].ing.ItemId)}",
            _ => $"Missing {missing.Count} materials",
        };
    }

    // -------- Details --------

    private void RefreshDetails()
    {
        // Tears down and rebuilds the details column for _selectedRecipe.
        foreach (Node child in _detailsContainer.GetChildren())
        {
            _detailsContainer.RemoveChild(child);
            child.QueueFree();
        }

        // References are cleared before rebuilding, so RefreshDetailsState, which exits early
        // while _craftButton is null, cannot touch freed controls.
        _ingredientRows.Clear();
        _stationLabel = _quantityLabel = _blockedLabel = null;
        _craftButton = _minusButton = _plusButton = _maxButton = null;

        // With no selection only a centred hint is shown, and the craft controls stay null.
        if (_selectedRecipe is null)
        {
            var empty = InventoryTheme.Text("Select a recipe to craft.", InventoryTheme.Dim);
            empty.SizeFlagsVertical = SizeFlags.ExpandFill;
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            empty.VerticalAlignment = VerticalAlignment.Center;
            _detailsContainer.AddChild(empty);
            return;
        }

        RecipeDefinition recipe = _selectedRecipe;
        // The product definition is looked up only for ids the item database knows; it supplies a
        // fallback description.
        ItemDefinition? product = ItemDatabase.Has(recipe.Output.ItemId) ? ItemDatabase.Get(recipe.Output.ItemId) : null;

        // Header.
        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 12);
        _detailsContainer.AddChild(header);

        // A 76 px framed slot holds a 64 px icon.
        var frame = new PanelContainer { CustomMinimumSize = new Vector2(76, 76) };
        var frameBox = InventoryTheme.Box(InventoryTheme.Slot, InventoryTheme.SlotEdge, 1, 6);
        frameBox.SetContentMarginAll(6);
        frame.AddThemeStyleboxOverride("panel", frameBox);
        header.AddChild(frame);
        TextureRect? icon = ItemIcon(recipe.Output.ItemId, 64);
        if (icon is not null)
        {
            frame.AddChild(icon);
        }

        var titles = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, Alignment = BoxContainer.AlignmentMode.Center };
        titles.AddThemeConstantOverride("separation", 2);
        header.AddChild(titles);
        titles.AddChild(InventoryTheme.Text(recipe.DisplayName, InventoryTheme.Ink, "InventoryTitle"));
        // The output count is named only when above one; the time is always per single craft.
        string made = recipe.Output.Count > 1 ? $"Makes {recipe.Output.Count}  ·  " : string.Empty;
        titles.AddChild(InventoryTheme.Text(made + FormatSeconds(recipe.CraftSeconds) + " each", InventoryTheme.Dim, "InventoryHint"));
        // Left blank; RefreshDetailsState fills it with the station requirement and reach.
        _stationLabel = InventoryTheme.Text(string.Empty, InventoryTheme.Dim, "InventoryHint");
        titles.AddChild(_stationLabel);

        // The recipe's own description wins; otherwise the product's; neither present means no
        // text line.
        string description = recipe.Description.Length > 0 ? recipe.Description : product?.Description ?? string.Empty;
        if (description.Length > 0)
        {
            var flavour = InventoryTheme.Text(description, InventoryTheme.Dim, "InventoryHint");
            flavour.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _detailsContainer.AddChild(flavour);
        }

        _detailsContainer.AddChild(UiKit.Gap(4));

        // Ingredients, each with a have/need readout.
        var subhead = new HBoxContainer();
        _detailsContainer.AddChild(subhead);
        var materialsTitle = InventoryTheme.Text("MATERIALS", InventoryTheme.Dim, "InventorySubheader");
        materialsTitle.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        subhead.AddChild(materialsTitle);
        var have = InventoryTheme.Text("HAVE / NEED", InventoryTheme.Faint, "InventoryHint");
        have.VerticalAlignment = VerticalAlignment.Center;
        subhead.AddChild(have);

        var ingredients = new VBoxContainer();
        ingredients.AddThemeConstantOverride("separation", 4);
        _detailsContainer.AddChild(ingredients);

        // An ingredient-free recipe shows a note instead of cards.
        if (recipe.Ingredients.Count == 0)
        {
            ingredients.AddChild(InventoryTheme.Text("Nothing — just time.", InventoryTheme.Faint, "InventoryHint"));
        }

        foreach (RecipeIngredient ingredient in recipe.Ingredients)
        {
            var card = new PanelContainer();
            var cardBox = InventoryTheme.Box(InventoryTheme.SlotEmpty, InventoryTheme.SlotEdge);
            cardBox.ContentMarginLeft = 6;
            cardBox.ContentMarginRight = 10;
            cardBox.ContentMarginTop = 3;
            cardBox.ContentMarginBottom = 3;
            card.AddThemeStyleboxOverride("panel", cardBox);
            ingredients.AddChild(card);

            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 8);
            card.AddChild(row);
            TextureRect? gem = ItemIcon(ingredient.ItemId, 26);
            if (gem is not null)
            {
                row.AddChild(gem);
            }
            var name = InventoryTheme.Text(ItemName(ingredient.ItemId), InventoryTheme.Ink, "InventoryHint");
            name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            name.VerticalAlignment = VerticalAlignment.Center;
            row.AddChild(name);
            var count = InventoryTheme.Text(string.Empty, InventoryTheme.Ink, "InventoryHint");
            count.VerticalAlignment = VerticalAlignment.Center;
            row.AddChild(count);
            // Only the count label is kept; RefreshDetailsState rewrites it for the current
            // quantity.
            _ingredientRows.Add((ingredient, count));
        }

        // An expanding spacer pushes the craft controls to the bottom of the column.
        _detailsContainer.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });
        _detailsContainer.AddChild(new HSeparator());

        // Craft controls.
        _blockedLabel = InventoryTheme.Text(string.Empty, InventoryTheme.Bad, "InventoryHint");
        _blockedLabel.CustomMinimumSize = new Vector2(0, 18);
        _blockedLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _detailsContainer.AddChild(_blockedLabel);

        var controls = new HBoxContainer();
        controls.AddThemeConstantOverride("separation", 6);
        _detailsContainer.AddChild(controls);

        // All three buttons call SetQuantity, which clamps, so the label cannot leave the allowed
        // range.
        _minusButton = SmallButton("−", () => SetQuantity(_quantity - 1));
        controls.AddChild(_minusButton);
        _quantityLabel = InventoryTheme.Text("1", InventoryTheme.Ink, "InventorySubheader");
        _quantityLabel.CustomMinimumSize = new Vector2(34, 0);
        _quantityLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _quantityLabel.VerticalAlignment = VerticalAlignment.Center;
        controls.AddChild(_quantityLabel);
        _plusButton = SmallButton("+", () => SetQuantity(_quantity + 1));
        controls.AddChild(_plusButton);
        // The maximum is computed when Max is clicked, so it reflects the inventory and queue at
        // that moment.
        _maxButton = SmallButton("Max", () => SetQuantity(MaxQuantity(recipe)));
        _maxButton.CustomMinimumSize = new Vector2(48, 34);
        controls.AddChild(_maxButton);

        // Pressing it runs CraftSelected, the same path as Enter, pad A and double-click.
        _craftButton = CraftButton();
        controls.AddChild(_craftButton);

        // Fills every readout at once, instead of waiting for the next poll.
        RefreshDetailsState();
    }

    /// <summary>
    /// Updates the details readouts in place from the live inventory; runs after RefreshStates and
    /// SetQuantity.
    /// </summary>
    private void RefreshDetailsState()
    {
        RecipeDefinition? recipe = _selectedRecipe;
        if (recipe is null || _craftButton is null)
        {
            return;
        }

        Blocker blocker = BlockerFor(recipe);
        int max = MaxQuantity(recipe);
        // The upper bound never drops below 1, so a zero maximum (no materials or no free slots)
        // still shows an amount of 1.
        _quantity = Math.Clamp(_quantity, 1, Math.Max(1, max));

        if (_stationLabel is not null)
        {
            // Three cases: no station required, required and in reach, or required and out of
            // reach.
            if (!recipe.NeedsStation)
            {
                _stationLabel.Text = "No station needed";
                _stationLabel.AddThemeColorOverride("font_color", InventoryTheme.Faint);
            }
            else if (Inventory.StationInReach(recipe.StationId))
            {
                _stationLabel.Text = recipe.StationName + " in reach";
                _stationLabel.AddThemeColorOverride("font_color", InventoryTheme.Good);
            }
            else
            {
                _stationLabel.Text = "Needs a " + recipe.StationName + " nearby";
                _stationLabel.AddThemeColorOverride("font_color", InventoryTheme.Warn);
            }
        }

        // Counts colour themselves from have vs. need for the chosen quantity.
        foreach (var (ingredient, count) in _ingredientRows)
        {
            // Need scales with the chosen amount. At 2 per craft and an amount of 3, 5 held shows
            // "5 / 6" in the bad colour.
            int have = Inventory.Main.CountOf(ingredient.ItemId);
            int need = ingredient.Count * _quantity;
            count.Text = $"{have} / {need}";
            count.AddThemeColorOverride("font_color", have >= need ? InventoryTheme.Good : InventoryTheme.Bad);
        }

        // Any blocker disables every amount and craft control together.
        bool ready = blocker == Blocker.None;

        // These are non-null here because RefreshDetails creates them together with _craftButton,
        // which was checked above.
        _quantityLabel!.Text = _quantity.ToString();
        _minusButton!.Disabled = !ready || _quantity <= 1;
        _plusButton!.Disabled = !ready || _quantity >= max;
        _maxButton!.Disabled = !ready || _quantity >= max;
        _craftButton.Disabled = !ready;
        // The button shows the total time for the whole order, which is single craft time times
        // amount.
        _craftButton.Text = _quantity > 1
            ? $"Craft {_quantity}  ·  {FormatSeconds(recipe.CraftSeconds * _quantity)}"
            : "Craft  ·  " + FormatSeconds(recipe.CraftSeconds);

        (string label, Color color) = blocker switch
        {
            Blocker.QueueFull => ($"Queue is full ({Inventory.CraftQueueLimit} jobs). Crafting skill adds more.", InventoryTheme.Warn),
            Blocker.Station => ("Find a " + recipe.StationName + " to work at.", InventoryTheme.Warn),
            Blocker.Materials => (MissingSummary(recipe) + ".", InventoryTheme.Bad),
            _ => (ready ? $"Ready  ·  enough for {MaxQuantityIgnoringQueue(recipe)}" : string.Empty, InventoryTheme.Good),
        };
        // One line explains the blocker; with none it shows how many the materials allow.
        _blockedLabel!.Text = label;
        _blockedLabel.AddThemeColorOverride("font_color", color);
    }

    /// <summary>
    /// Clamps to at least 1 and at most the current maximum, then refreshes the readouts; ignored
    /// with no selection.
    /// </summary>
    private void SetQuantity(int quantity)
    {
        if (_selectedRecipe is null)
        {
            return;
        }

        _quantity = Math.Clamp(quantity, 1, Math.Max(1, MaxQuantity(_selectedRecipe)));
        RefreshDetailsState();
    }

    /// <summary>
    /// Queues the selected recipe at the current amount if nothing blocks it, then resets the
    /// amount to 1.
    /// </summary>
    private void CraftSelected()
    {
        RecipeDefinition? recipe = _selectedRecipe;
        // Rechecked here, so stale buttons, Enter and double-click cannot queue a blocked recipe.
        if (recipe is null || BlockerFor(recipe) != Blocker.None)
        {
            return;
        }

        // A multi-order becomes several jobs, each of which can be cancelled on its own.
        int count = Math.Clamp(_quantity, 1, Math.Max(1, MaxQuantity(recipe)));
        for (int i = 0; i < count; i++)
        {
            // One request per unit, so the queue slot count limits a single order.
            Inventory.RequestCraft(recipe.Id);
        }

        // The next order starts at 1 whatever was just crafted.
        _quantity = 1;
        RefreshStates();
    }

    private Button CraftButton()
    {
        var button = new Button { CustomMinimumSize = new Vector2(0, 34), SizeFlagsHorizontal = SizeFlags.ExpandFill, FocusMode = FocusModeEnum.None };
        button.AddThemeStyleboxOverride("normal", InventoryTheme.Box(CraftFill, InventoryTheme.Selected));
        button.AddThemeStyleboxOverride("hover", InventoryTheme.Box(CraftFillHover, InventoryTheme.Selected, 2));
        button.AddThemeStyleboxOverride("pressed", InventoryTheme.Box(CraftFill, InventoryTheme.Selected, 2));
        button.AddThemeStyleboxOverride("disabled", InventoryTheme.Box(InventoryTheme.SlotEmpty, InventoryTheme.SlotEdge));
        button.AddThemeColorOverride("font_color", InventoryTheme.Ink);
        button.AddThemeColorOverride("font_hover_color", Colors.White);
        button.AddThemeColorOverride("font_disabled_color", InventoryTheme.Faint);
        // The same handler that keyboard and pad crafting use.
        button.Pressed += CraftSelected;
        return button;
    }

    /// <summary>
    /// A square 34 px button with its own disabled look, never focusable; also used for the queue's
    /// cancel buttons.
    /// </summary>
    private static Button SmallButton(string text, Action pressed)
    {
        var button = InventoryTheme.Action(text, pressed, 34);
        button.CustomMinimumSize = new Vector2(34, 34);
        button.Alignment = HorizontalAlignment.Center;
        button.FocusMode = FocusModeEnum.None;
        button.AddThemeStyleboxOverride("disabled", InventoryTheme.Box(InventoryTheme.SlotEmpty, InventoryTheme.SlotEdge));
        button.AddThemeColorOverride("font_disabled_color", InventoryTheme.Faint);
        return button;
    }

    // -------- Queue --------

    private void OnCraftingChanged()
    {
        // Queue changes alter free slots and so each recipe's blocker, so tile and detail states
        // refresh after the rows.
        RefreshQueue();
        RefreshStates();
    }

    /// <summary>
    /// Rebuilds every job row from Inventory.Crafting in queue order; _jobRows is refilled to
    /// match.
    /// </summary>
    private void RefreshQueue()
    {
        _jobRows.Clear();
        foreach (Node child in _queueContainer.GetChildren())
        {
            _queueContainer.RemoveChild(child);
            child.QueueFree();
        }

        // Shows used and total slots, such as 2/5.
        _queueTitle.Text = $"QUEUE  {Inventory.Crafting.Count}/{Inventory.CraftQueueLimit}";

        if (Inventory.Crafting.Count == 0)
        {
            _queueContainer.AddChild(InventoryTheme.Text("Nothing in progress.", InventoryTheme.Faint, "InventoryHint"));
        }

        for (int i = 0; i < Inventory.Crafting.Count; i++)
        {
            // Each row is bound to its queue position at build time.
            _queueContainer.AddChild(BuildJobRow(Inventory.Crafting[i], i));
        }

        UpdateQueueTotal();
    }

    /// <summary>
    /// Remaining time summed over all jobs, queued ones included; the total is blank once nothing
    /// is left.
    /// </summary>
    private void UpdateQueueTotal()
    {
        float left = Inventory.Crafting.Sum(job => job.Remaining);
        _queueTotal.Text = left > 0f ? FormatSeconds(left) + " left" : string.Empty;
    }

    /// <summary>
    /// One row: output icon, name, progress bar, status text, and a cancel button.
    /// </summary>
    private Control BuildJobRow(CraftJob job, int index)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 6);

        // A job without a recipe still gets a row, just without an icon.
        RecipeDefinition? recipe = job.Recipe;
        if (recipe is not null)
        {
            TextureRect? icon = ItemIcon(recipe.Output.ItemId, 22);
            if (icon is not null)
            {
                row.AddChild(icon);
            }
        }

        var name = InventoryTheme.Text(job.DisplayName, InventoryTheme.Ink, "InventoryHint");
        name.CustomMinimumSize = new Vector2(110, 0);
        name.ClipText = true;
        row.AddChild(name);

        // Progress runs from 0 to 1, matching the bar's range.
        var bar = new ProgressBar { MinValue = 0, MaxValue = 1, Value = job.Progress, ShowPercentage = false, SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter, CustomMinimumSize = new Vector2(0, 10) };
        bar.AddThemeStyleboxOverride("background", InventoryTheme.Box(InventoryTheme.SlotEmpty, InventoryTheme.SlotEdge, 1, 3));
        row.AddChild(bar);

        // Colours are set in UpdateJobRow, where stalled, working and waiting jobs are told apart.
        var read = InventoryTheme.Text(string.Empty, InventoryTheme.Dim, "InventoryHint");
        read.CustomMinimumSize = new Vector2(62, 0);
        read.HorizontalAlignment = HorizontalAlignment.Right;
        row.AddChild(read);

        // The cancel button sends the index captured at build; RefreshQueue rebuilds the rows when
        // CraftingChanged fires, so each index matches the queue as last drawn.
        var cancel = SmallButton("×", () => Inventory.RequestCancelCraft(index));
        cancel.CustomMinimumSize = new Vector2(24, 22);
        cancel.TooltipText = "Cancel and refund materials";
        row.AddChild(cancel);

        // Stored so _Process can update the bar and text without searching the tree.
        var jobRow = new JobRow(job, bar, read);
        _jobRows.Add(jobRow);
        // The first update also sets the bar's fill colour, since Look starts as Unset.
        UpdateJobRow(jobRow, index);
        return row;
    }

    /// <summary>
    /// Stalled takes precedence; otherwise only the head of the queue (index 0) shows as working
    /// and the rest as waiting.
    /// </summary>
    private static void UpdateJobRow(JobRow row, int index)
    {
        row.Bar.Value = row.Job.Progress;

        JobLook look = row.Job.Stalled
            ? JobLook.Stalled
            : index == 0 ? JobLook.Working : JobLook.Waiting;
        // The fill stylebox is replaced only when the look changes, not on every frame.
        if (look != row.Look)
        {
            row.Look = look;
            Color fill = look switch
            {
                JobLook.Working => InventoryTheme.Good,
                JobLook.Stalled => InventoryTheme.Warn,
                _ => InventoryTheme.Faint,
            };
            row.Bar.AddThemeStyleboxOverride("fill", InventoryTheme.Box(fill, fill, 0, 3));
        }

        // Working rows show time left, stalled rows a station warning, and waiting rows a plain
        // label.
        row.Read.Text = look switch
        {
            JobLook.Working => FormatSeconds(row.Job.Remaining),
            JobLook.Stalled => "no station",
            _ => "queued",
        };
        row.Read.AddThemeColorOverride("font_color", look == JobLook.Stalled ? InventoryTheme.Warn : InventoryTheme.Dim);
    }

    /// <summary>
    /// Unset is the default for new rows, so the first UpdateJobRow call always differs and applies
    /// a colour.
    /// </summary>
    private enum JobLook { Unset, Working, Waiting, Stalled }

    /// <summary>
    /// Inventory changes shift material counts, so every recipe's state and the repair list are
    /// refreshed.
    /// </summary>
    private void OnInventoryChanged()
    {
        RefreshStates();
        // Guards against the event arriving when the repair view is missing or already freed.
        if (_repairView is not null && GodotObject.IsInstanceValid(_repairView))
        {
            _repairView.Refresh();
        }
    }

    /// <summary>
    /// Reapplies blocker-driven state to all tiles, then to the details column.
    /// </summary>
    private void RefreshStates()
    {
        foreach (var tile in _recipeTiles)
        {
            ApplyRecipeState(tile);
        }

        RefreshDetailsState();
    }

    // -------- Formatting --------

    private static string ItemName(string itemId) => !ItemDatabase.Has(itemId) ? itemId : ItemDatabase.Get(itemId).DisplayName;

    /// <summary>
    /// Returns null for ids the item database does not know, and callers then skip the icon.
    /// </summary>
    private static TextureRect? ItemIcon(string itemId, int size)
    {
        if (!ItemDatabase.Has(itemId))
        {
            return null;
        }

        // Ignoring size lets CustomMinimumSize set the icon size; the texture keeps its aspect,
        // centred.
        var icon = new TextureRect
        {
            Texture = ItemIcons.For(ItemDatabase.Get(itemId)),
            CustomMinimumSize = new Vector2(size, size),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            // Not a button in any sense; clicks should reach the tile behind.
            MouseFilter = MouseFilterEnum.Ignore,
        };
        return icon;
    }

    /// <summary>
    /// Minutes and zero-padded seconds from 60 s up, such as 125.5 giving "2m 05s"; below that, one
    /// optional decimal, such as 12.34 giving "12.3s" and 5 giving "5s".
    /// </summary>
    private static string FormatSeconds(float seconds) =>
        seconds >= 60f ? $"{(int)(seconds / 60f)}m {(int)(seconds % 60f):00}s" : $"{seconds:0.#}s";

    /// <summary>
    /// Owns one recipe tile: the button plus the readouts it keeps in sync, so a state change can
    /// update styling without rebuilding the whole list.
    /// </summary>
    private sealed record RecipeTile(RecipeDefinition Recipe, Button Button, Label Name, Label Status, TextureRect? Icon);

    /// <summary>
    /// Owns one in-progress job's readouts. The ProgressBar needs writing every frame to move
    /// smoothly, so the row keeps a reference instead of this screen doing a tree search.
    /// </summary>
    private sealed class JobRow(CraftJob job, ProgressBar bar, Label read)
    {
        /// <summary>
        /// The job is read each frame for progress, remaining time and stall state.
        /// </summary>
        public CraftJob Job { get; } = job;
        public ProgressBar Bar { get; } = bar;
        public Label Read { get; } = read;
        /// <summary>
        /// The look last applied to the bar, compared against the new one so the fill is only
        /// restyled on change.
        /// </summary>
        public JobLook Look { get; set; }
    }
}
