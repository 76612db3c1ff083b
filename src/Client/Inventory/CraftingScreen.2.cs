/*
 * Builds and runs the crafting page: a filterable recipe list, a detail panel with quantity
 * controls and a craft button, and a queue of jobs in the side rail. _Ready subscribes to the
 * inventory's Changed and CraftingChanged events and _ExitTree removes those subscriptions. Those
 * events, a 0.25-second poll in _Process and user input all lead to RefreshStates, which
 * recomputes each row's status and the detail panel from the inventory's counts. RefreshRecipes,
 * RefreshDetails and RefreshQueue rebuild widgets when the list, the selection or the queue
 * changes, while _Process only moves progress bars and timers each frame. Crafting and cancelling
 * are requests handed to the inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.Client.Inventory;

/// <summary>
/// The crafting page of the menu. Recipes on the left, details and
/// quantity on the right, and the queue in the side rail.
///
/// Everything here asks <see cref="PlayerInventory"/> for facts and asks it to
/// do things. Materials, timing and refunds all live there, so the host can
/// refuse a request the screen believed was fine.
/// </summary>
public sealed partial class CraftingScreen : MenuScreen
{
    /// <summary>
    /// Background of the craft button in its normal and pressed states; CraftFillHover below is
    /// used for its hover state.
    /// </summary>
    private static readonly Color CraftFill = new(0.32f, 0.24f, 0.1f, 0.98f);
    private static readonly Color CraftFillHover = new(0.42f, 0.31f, 0.13f, 1f);

    /// <summary>
    /// Station reach and materials are polled on this interval rather than
    /// pushed. Quantity arithmetic does not go through here.
    /// </summary>
    private const double StationPollInterval = 0.25;

    /// <summary>Icon size for rows in the recipe list.</summary>
    private const int ListIconSize = 28;

    /// <summary>
    /// Source of every count, station check and job the screen shows; _Ready subscribes to its
    /// events, so it must be set before the node enters the tree.
    /// </summary>
    public required PlayerInventory Inventory { get; init; }

    /// <summary>
    /// Invoked by the close button, by the Escape and C shortcuts and by the physical C key; it is
    /// called without a null check, unlike OnSwitchToInventory.
    /// </summary>
    public required Action OnClose { get; init; }

    /// <summary>Goes back to the inventory page.</summary>
    public Action OnSwitchToInventory { get; init; }

    /// <summary>
    /// Station filter to open with.
    /// </summary>
    public string InitialStationFilter { get; init; }

    /// <summary>
    /// This page's overrides of MenuScreen's backdrop opacity and blur level.
    /// </summary>
    protected override float BackdropAlpha => 0.28f;
    protected override float BackdropBlurLod => 1.75f;

    /// <summary>
    /// Rows currently in the recipe list, in display order; MoveSelection indexes into it, so it is
    /// cleared whenever the list widgets are rebuilt.
    /// </summary>
    private readonly List<RecipeListRow> _recipeRows = [];
    /// <summary>
    /// Job rows in queue order; a row's position here is the index UpdateJobRow uses to decide
    /// whether that job is the one shown as working.
    /// </summary>
    private readonly List<JobRow> _jobRows = [];
    /// <summary>
    /// Each category pill paired with the station id it filters on; null stands for All and an
    /// empty string for recipes made by hand.
    /// </summary>
    private readonly List<(Button Button, string CategoryId)> _categoryButtons = [];
    /// <summary>
    /// Have / need labels for the selected recipe's ingredients, rebuilt by RefreshDetails and
    /// rewritten by RefreshDetailsState.
    /// </summary>
    private readonly List<(RecipeIngredient Ingredient, Label Have)> _ingredientRows = [];

    private VBoxContainer _recipeList;
    private ScrollContainer _recipeScroller;
    private LineEdit _search;
    private VBoxContainer _detailsContainer;
    private VBoxContainer _queueContainer;
    private Label _queueTitle;
    private Label _queueTotal;
    /// <summary>
    /// These detail widgets are set to null by RefreshDetails and recreated only when a recipe is
    /// selected; RefreshDetailsState checks _craftButton before it uses any of them.
    /// </summary>
    private Label _stationLabel;
    private Label _quantityLabel;
    private Label _blockedLabel;
    private Button _craftButton;
    private Button _minusButton;
    private Button _plusButton;
    private Button _maxButton;
    /// <summary>
    /// Station id filter: null shows every recipe grouped under station headers, and any other
    /// value keeps only recipes whose StationId equals it.
    /// </summary>
    private string _activeCategory;
    /// <summary>
    /// Recipe shown in the detail panel; it stays null when the filtered list is empty and nothing
    /// was selected before.
    /// </summary>
    private RecipeDefinition _selectedRecipe;
    /// <summary>
    /// Batch size for the next craft, kept between 1 and MaxQuantity (1 when that is zero) and
    /// reset to 1 when the selection changes or a craft is queued.
    /// </summary>
    private int _quantity = 1;
    /// <summary>
    /// Seconds until the next poll; it starts at zero, so the first _Process call polls at once.
    /// </summary>
    private double _pollIn;

    public override void _Ready()
    {
        Theme = InventoryTheme.ThemeInventory;

        // Set before the layout and the first refresh read it, so the pill for the opening filter
        // is highlighted and the list starts filtered.
        _activeCategory = InitialStationFilter;

        // RefreshRecipes and RefreshQueue below use _search, _recipeList and _queueContainer, so
        // the layout has to exist once this call returns.
        base._Ready();

        // Matched by the unsubscriptions in _ExitTree; without them the inventory would keep
        // calling handlers on a screen that has left the tree.
        Inventory.Changed += OnInventoryChanged;
        Inventory.CraftingChanged += OnCraftingChanged;

        // RefreshRecipes also selects the first visible recipe and fills the detail panel;
        // RefreshQueue builds rows for work that is already queued.
        RefreshRecipes();
        RefreshQueue();
    }

    /// <summary>
    /// Hook that builds the whole page through BuildLayout.
    /// </summary>
    protected override void BuildScreen()
    {
        BuildLayout();
    }

    public override void _ExitTree()
    {
        base._ExitTree();

        Inventory.Changed -= OnInventoryChanged;
        Inventory.CraftingChanged -= OnCraftingChanged;
    }

    public override void _Process(double delta)
    {
        // Smooth per-frame motion is purely visual, so it does not need the
        // inventory to be touched and cannot drift from it.
        for (int i = 0; i < _jobRows.Count; i++)
            UpdateJobRow(_jobRows[i], i);

        // The summed remaining time changes every frame while a job runs, so the total is
        // rewritten here rather than on events.
        UpdateQueueTotal();

        // Countdown throttle: at a delta of 0.016 s about 16 frames pass before RefreshStates
        // runs, so station reach and counts are at most 0.25 s old.
        _pollIn -= delta;
        if (_pollIn > 0)
            return;

        _pollIn = StationPollInterval;
        RefreshStates();
    }

    public override void _Input(InputEvent @event)
    {
        // Only key presses are handled; releases and every other kind of event pass on to the
        // controls.
        if (@event is not InputEventKey key || !key.Pressed)
            return;

        if (_search.HasFocus())
        {
            // Typing should beat the menu shortcuts. Enter, Esc and Down hand
            // focus back to the list; everything else stays with the line edit.
            if (!key.Echo && key.Keycode is Key.Escape or Key.Enter or Key.KpEnter or Key.Down)
            {
                _search.ReleaseFocus();
                GetViewport().SetInputAsHandled();
            }

            return;
        }

        // Echo (key repeat) is allowed for navigation and quantity, so holding a key keeps moving
        // or counting, while close, craft, search and page switch fire only on the first press.
        switch (key.Keycode)
        {
            case Key.Up:
                MoveSelection(-1);
                break;
            case Key.Down:
                MoveSelection(1);
                break;
            case Key.Minus or Key.KpSubtract:
                SetQuantity(_quantity - 1);
                break;
            case Key.Plus or Key.Equal or Key.KpAdd:
                SetQuantity(_quantity + 1);
                break;
            // The when guard applies to both keys in the pattern.
            case Key.Enter or Key.KpEnter when !key.Echo:
                CraftSelected();
                break;
            case Key.Slash when !key.Echo:
                _search.GrabFocus();
                break;
            case Key.Escape or Key.C when !key.Echo:
                OnClose();
                break;
            case Key.Tab or Key.I when !key.Echo:
                OnSwitchToInventory?.Invoke();
                break;
            default:
                // The close shortcut also follows the physical key, so it
                // works whatever the keyboard layout.
                if (key.PhysicalKeycode == Key.C && !key.Echo)
                    OnClose();
                else
                    return;
                // Reached only after the physical C key closed the screen; every other unmatched
                // key returned above without marking the input handled.
                break;
        }

        // Marks the key handled so it does not also reach other nodes.
        GetViewport().SetInputAsHandled();
    }

    // ---------------------------------------------------------- layout ---

    private void BuildLayout()
    {
        // The rail holds the page tabs, the queue, the key hints and the close button; the framed
        // panel with the two columns goes into the filled content area.
        var rail = BuildRail("CRAFTING", "FIELD FABRICATION // RECIPES & QUEUE");

        // CRAFTING and INVENTORY are two pages of one menu, so the console
        // tells you which one you are on rather than offering the other.
        rail.AddChild(new MenuActionButton(
            "INVENTORY",
            "Gear, hotbar & carried storage  ·  Tab",
            () => OnSwitchToInventory?.Invoke())
        {
            FocusMode = FocusModeEnum.None,
        });

        // Tab for the current page does nothing when pressed; it is only drawn as active, with
        // input turned off.
        var cratingTab = new MenuActionButton(
            "CRAFTING",
            "Recipes, stations & work queue  ·  C",
            () => { })
        {
            FocusMode = FocusModeEnum.None,
        };
        cratingTab.SetActive(active: true, input: false);

        rail.AddChild(cratingTab);
        rail.AddChild(UiKit.Gap(18));

        // The queue sits between the tabs and the hint text, and its scroller expands to take up
        // the rail's spare height.
        BuildQueue(rail);

        rail.AddChild(UiKit.Gap(10));
        rail.AddChild(UiKit.Tagline("↑↓  select   ·   ENTER  craft   ·   −/+  amount\n/  search   ·   DOUBLE-CLICK  craft one"));
        rail.AddChild(UiKit.Gap(10));
        var closeButton = UiKit.Action("Close  ·  Esc", OnClose);
        closeButton.FocusMode = FocusModeEnum.None;
        rail.AddChild(closeButton);

        var panel = InventoryTheme.Frame();
        panel.SizeFlagsVertical = SizeFlags.ExpandFill;

        BuildFilledContent().AddChild(panel);

        var columns = new HBoxContainer();
        columns.AddThemeConstantOverride("separation", 16);

        panel.AddChild(columns);

        // The left column creates _search and _recipeList and the right column creates
        // _detailsContainer; all three must exist before the first RefreshRecipes.
        BuildLeftColumn(columns);
        columns.AddChild(new VSeparator());
        BuildRightColumn(columns);
    }

    private void BuildLeftColumn(HBoxContainer parent)
    {
        var column = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(300, 0),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };

        column.AddThemeConstantOverride("separation", 10);

        parent.AddChild(column);

        _search = new LineEdit
        {
            PlaceholderText = "Search recipes or materials…",
            ClearButtonEnabled = true,
            CustomMinimumSize = new Vector2(0, 38),
        };

        // When the semibold font is not loaded, the override is skipped and the theme font is
        // kept.
        if (UiKit.FontUiSemiBold != null)
            _search.AddThemeFontOverride("font", UiKit.FontUiSemiBold);

        _search.AddThemeFontSizeOverride("font_size", 16);

        // The two boxes differ only in edge colour and share the same margins, so focus shows in
        // the border and the text does not shift.
        var searchBox = InventoryTheme.Box(InventoryTheme.SlotEmpty, InventoryTheme.SlotEdge, 1, 4);
        searchBox.ContentMarginLeft = 12;
        searchBox.ContentMarginRight = 10;
        var searchFocus = InventoryTheme.Box(InventoryTheme.SlotEmpty, InventoryTheme.Selected, 1, 4);
        searchFocus.ContentMarginLeft = 12;
        searchFocus.ContentMarginRight = 10;

        _search.AddThemeStyleboxOverride("normal", searchBox);
        _search.AddThemeStyleboxOverride("focus", searchFocus);
        _search.AddThemeColorOverride("font_color", InventoryTheme.Ink);
        _search.AddThemeColorOverride("font_placeholder_color", InventoryTheme.Faint);
        // Every keystroke rebuilds the recipe list.
        _search.TextChanged += _ => RefreshRecipes();

        column.AddChild(_search);

        // Every station in the catalogue is one reachable view, so the filter
        // never hides a whole family of recipes behind a flat list.
        var categories = new HFlowContainer();
        categories.AddThemeConstantOverride("h_separation", 4);
        categories.AddThemeConstantOverride("v_separation", 4);

        column.AddChild(categories);

        // All carries a null category id, which GetFilteredRecipes treats as no filter.
        AddCategoryButton(categories, "All", null);

        // OrderBy on Length > 0 puts the empty id (by hand) first, since false sorts before true;
        // the others follow by station display name. Example: ids "", "b", "a" give By Hand first,
        // then the other two in the order of their names.
        var stationIds = RecipeDatabase.All
            .Select(r => r.StationId)
            .Distinct()
            .OrderBy(id => id.Length > 0)
            .ThenBy(ItemDatabase.StationName);

        foreach (string stationId in stationIds)
            AddCategoryButton(categories, stationId.Length == 0 ? "By Hand" : ItemDatabase.StationName(stationId), stationId);

        _recipeScroller = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
        };

        _recipeScroller.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());

        column.AddChild(_recipeScroller);

        // The ten-pixel right margin gives the rows room on the side where the vertical scrollbar
        // appears.
        var scrollPad = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };

        scrollPad.AddThemeConstantOverride("margin_left", 0);
        scrollPad.AddThemeConstantOverride("margin_top", 0);
        scrollPad.AddThemeConstantOverride("margin_bottom", 0);
        scrollPad.AddThemeConstantOverride("margin_right", 10);

        _recipeScroller.AddChild(scrollPad);

        _recipeList = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };

        _recipeList.AddThemeConstantOverride("separation", 4);

        scrollPad.AddChild(_recipeList);
    }

    /// <summary>
    /// Creates one filter pill; pressing it stores the pill's id, restyles every pill and rebuilds
    /// the list.
    /// </summary>
    private void AddCategoryButton(HFlowContainer row, string caption, string categoryId)
    {
        var button = new Button
        {
            Text = caption,
            CustomMinimumSize = new Vector2(0, 28),
            FocusMode = FocusModeEnum.None,
        };

        // Hover and pressed looks are fixed; only the normal look follows the selection, and
        // RefreshCategoryButtons sets it.
        button.AddThemeStyleboxOverride("hover", Pill(InventoryTheme.SlotHover, InventoryTheme.Selected));
        button.AddThemeStyleboxOverride("pressed", Pill(InventoryTheme.SlotHover, InventoryTheme.Selected));
        button.AddThemeFontSizeOverride("font_size", 12);
        button.Pressed += () =>
        {
            _activeCategory = categoryId;
            RefreshCategoryButtons();
            RefreshRecipes();
        };

        _categoryButtons.Add((button, categoryId));
        row.AddChild(button);

        // Restyling after each add means the pill for the opening filter is highlighted as soon as
        // it exists.
        RefreshCategoryButtons();
    }

    private void RefreshCategoryButtons()
    {
        foreach (var (button, categoryId) in _categoryButtons)
        {
            // String equality, so null matches only the All pill and an empty id matches only By
            // Hand.
            bool active = _activeCategory == categoryId;
            var fill = active ? InventoryTheme.SlotHover : InventoryTheme.SlotEmpty;
            var edge = active ? InventoryTheme.Selected : InventoryTheme.SlotEdge;

            button.AddThemeStyleboxOverride("normal", Pill(fill, edge));
            button.AddThemeColorOverride("font_color", active ? InventoryTheme.Ink : InventoryTheme.Dim);
        }
    }

    private static StyleBoxFlat Pill(Color fill, Color border)
    {
        // Builds a new box on every call, so each pill state gets its own StyleBox object.
        var box = InventoryTheme.Box(fill, border, 1, 3);
        box.ContentMarginLeft = 12;
        box.ContentMarginRight = 12;

        return box;
    }

    private void BuildRightColumn(HBoxContainer parent)
    {
        // Only the empty container is created here; RefreshDetails fills it for the selected
        // recipe.
        var column = _detailsContainer = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(360, 0),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,

            // The detail panel breathes a little more than the list so a long
            // ingredient list still has room around it.
            SizeFlagsStretchRatio = 1.15f,
        };

        column.AddThemeConstantOverride("separation", 10);

        parent.AddChild(column);
    }

    private void BuildQueue(VBoxContainer rail)
    {
        // Creates the queue header (title and total time) and the scrolling job list that
        // RefreshQueue fills.
        var header = new HBoxContainer();
        rail.AddChild(header);

        _queueTitle = InventoryTheme.Text("QUEUE", InventoryTheme.Dim, "InventorySubheader");
        _queueTitle.SizeFlagsHorizontal = SizeFlags.ExpandFill;

        header.AddChild(_queueTitle);

        // Stays empty until UpdateQueueTotal writes a remaining time.
        _queueTotal = InventoryTheme.Text(string.Empty, InventoryTheme.Faint, "InventoryHint");
        _queueTotal.VerticalAlignment = VerticalAlignment.Center;

        header.AddChild(_queueTotal);

        rail.AddChild(new ColorRect
        {
            CustomMinimumSize = new Vector2(0, 1),
            Color = UiKit.BorderSubtle,
        });

        // The queue is capacity-fixed, so it scrolls once it outgrows the rail
        // rather than growing the window.
        var scroller = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
        };

        rail.AddChild(scroller);

        _queueContainer = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };

        _queueContainer.AddThemeConstantOverride("separation", 6);

        scroller.AddChild(_queueContainer);
    }

    // ---------------------------------------------------- availability ---

    private int AffordableCount(RecipeDefinition recipe)
    {
        // Number of batches the carried materials cover: for each ingredient, carried
        // integer-divided by the count needed, then the minimum. Example: 7 of one item at 2 each
        // and 5 of another at 1 each give min(3, 5) = 3. Math.Max keeps an ingredient count of
        // zero from dividing by zero.
        if (recipe.Ingredients.Count == 0)
            return PlayerInventory.QueueCapacity; // nothing to run out of

        return recipe.Ingredients.Min(ing => Inventory.CountOf(ing.ItemId) / Math.Max(1, ing.Count));
    }

    /// <summary>
    /// Empty slots in the inventory's queue, clamped at zero if the queue holds more than
    /// QueueCapacity jobs.
    /// </summary>
    private int QueueSlotsFree => Math.Max(0, PlayerInventory.QueueCapacity - Inventory.Crafting.Count);

    /// <summary>
    /// Largest batch the screen offers. Each item in a batch becomes its own job, so both materials
    /// and free slots limit it: materials for 3 with 2 slots free gives 2.
    /// </summary>
    private int MaxQuantity(RecipeDefinition recipe) => Math.Min(AffordableCount(recipe), QueueSlotsFree);

    /// <summary>
    /// Cause that keeps a recipe from being queued now; BlockerFor reports the first one found,
    /// checking the queue, then the station, then materials.
    /// </summary>
    private enum Blocker
    {
        None,
        Materials,
        Station,
        QueueFull,
    }

    private Blocker BlockerFor(RecipeDefinition recipe)
    {
        // This order sets priority: a full queue hides the other causes, and a missing station is
        // reported before missing materials, so ApplyRecipeState checks IsCraftable again to tell
        // those cases apart.
        if (QueueSlotsFree == 0)
            return Blocker.QueueFull;

        // Recipes whose NeedsStation is false skip the reach check.
        if (recipe.NeedsStation && !Inventory.StationInReach(recipe.StationId))
            return Blocker.Station;

        // CountOf is passed as the lookup from item id to carried count.
        if (!recipe.IsCraftable(Inventory.CountOf))
            return Blocker.Materials;

        return Blocker.None;
    }

    private IEnumerable<RecipeDefinition> GetFilteredRecipes()
    {
        // Base order is hand recipes first (false sorts before true), then station name, then
        // display name; the header grouping in RefreshRecipes depends on this order.
        IEnumerable<RecipeDefinition> recipes = RecipeDatabase.All
            .OrderBy(r => r.NeedsStation)
            .ThenBy(r => r.StationName)
            .ThenBy(r => r.DisplayName);

        // These Where clauses run lazily and read _activeCategory and the search text only when
        // RefreshRecipes enumerates them with ToList.
        if (_activeCategory != null)
            recipes = recipes.Where(r => r.StationId == _activeCategory);

        // Search text that is only whitespace counts as no search.
        string query = _search.Text.Trim();

        if (query.Length > 0)
            recipes = recipes.Where(r => Matches(r, query));

        return recipes;
    }

    private static bool Matches(RecipeDefinition recipe, string query)
    {
        // Case-insensitive substring match on the recipe name, or else on any ingredient's display
        // name, so typing a material lists the recipes that use it.
        if (recipe.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase))
            return true;

        // ItemName falls back to the raw id for unknown items, so such ids can be matched too.
        return recipe.Ingredients.Any(ing => ItemName(ing.ItemId).Contains(query, StringComparison.OrdinalIgnoreCase));
    }

    // ------------------------------------------------------- recipe list ---

    private void RefreshRecipes()
    {
        // The row list is cleared together with the widgets, so MoveSelection and RefreshStates
        // never reach rows that are about to be freed.
        _recipeRows.Clear();

        // RemoveChild takes each old row out of the container at once, because QueueFree frees it
        // only at the end of the frame and it would still be counted among the children until
        // then.
        foreach (Node child in _recipeList.GetChildren())
        {
            _recipeList.RemoveChild(child);
            child.QueueFree();
        }

        var recipes = GetFilteredRecipes().ToList();

        // Within "All" the list is grouped by station so each cooking method
        // reads as its own family rather than two recipes far apart.
        string group = null;

        foreach (RecipeDefinition recipe in recipes)
        {
            // A header is added whenever the station name changes, which gives one header per
            // station only because the list is sorted by station name; headers appear only in the
            // All view.
            if (_activeCategory == null && recipe.StationName != group)
            {
                group = recipe.StationName;
                // An empty station name is labelled BY HAND.
                _recipeList.AddChild(InventoryTheme.Text(group.Length > 0 ? group.ToUpperInvariant() : "BY HAND", InventoryTheme.Faint, "InventoryHint"));
            }

            _recipeList.AddChild(BuildRecipeRow(recipe));
        }

        if (recipes.Count == 0)
        {
            string empty = _search.Text.Trim().Length > 0 ? "No recipes match that search." : "No recipes in this category.";
            _recipeList.AddChild(InventoryTheme.Text(empty, InventoryTheme.Faint, "InventoryHint"));
        }

        // Vanishing under the cursor is clumsy, so the selection leaves only
        // when the recipe really is no longer on offer.
        if (_selectedRecipe == null || recipes.All(r => r.Id != _selectedRecipe.Id))
        {
            // Outcomes: a selection that left a non-empty list moves to its first recipe; with no
            // earlier selection, Select gets the first recipe or null, and null shows the select
            // prompt; if the list is now empty, the old selection and its details stay.
            if (recipes.Count > 0 || _selectedRecipe == null)
                Select(recipes.FirstOrDefault());
        }
        else
        {
            // The selection is still listed, so the detail panel stays as it is and only the row
            // highlights are applied again.
            UpdateRowStyles();
        }

        // Fills the status line of every new row and brings the details up to the current counts.
        RefreshStates();
    }

    private Control BuildRecipeRow(RecipeDefinition recipe)
    {
        // The whole row is one button; the layout, labels and icon ignore the mouse, so clicks and
        // double-clicks reach the button beneath them.
        var button = new Button
        {
            CustomMinimumSize = new Vector2(0, 42),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            FocusMode = FocusModeEnum.None,
        };

        var layout = new HBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
        };

        layout.AddThemeConstantOverride("separation", 8);
        layout.Fill();
        // Offsets set after Fill inset the content 6 px from the left edge and 8 px from the
        // right.
        layout.OffsetLeft = 6;
        layout.OffsetRight = -8;

        button.AddChild(layout);

        // ItemIcon returns null for ids missing from the item database; the row then has no icon
        // and RecipeListRow.Icon is null.
        var icon = ItemIcon(recipe.Output.ItemId, ListIconSize);

        if (icon != null)
            layout.AddChild(icon);

        var text = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            Alignment = BoxContainer.AlignmentMode.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };

        text.AddThemeConstantOverride("separation", 0);

        layout.AddChild(text);

        // The yield suffix appears only above one; an output count of 4 shows " ×4".
        string suffix = recipe.Output.Count > 1 ? $" ×{recipe.Output.Count}" : string.Empty;

        var name = InventoryTheme.Text(recipe.DisplayName + suffix, InventoryTheme.Ink, "InventorySubheader");
        name.MouseFilter = MouseFilterEnum.Ignore;
        text.AddChild(name);

        // Starts empty; ApplyRecipeState fills it during RefreshStates.
        var status = InventoryTheme.Text(string.Empty, InventoryTheme.Dim, "InventoryHint");
        status.MouseFilter = MouseFilterEnum.Ignore;
        text.AddChild(status);

        var time = InventoryTheme.Text(FormatSeconds(recipe.CraftSeconds), InventoryTheme.Faint, "InventoryHint");
        time.MouseFilter = MouseFilterEnum.Ignore;
        time.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        layout.AddChild(time);

        var row = new RecipeListRow(recipe, button, name, status, icon);
        _recipeRows.Add(row);

        // Styled when built, so a rebuilt list shows the current selection straight away.
        UpdateRowStyle(row, _selectedRecipe?.Id == recipe.Id);

        button.Pressed += () => Select(recipe);
        // A left double-click selects the row and crafts at the current _quantity, which is 1 if
        // this row was not already selected, because the first click of the pair reset it through
        // Select.
        button.GuiInput += e =>
        {
            if (e is InputEventMouseButton pressed
                && pressed.ButtonIndex == MouseButton.Left
                && pressed.DoubleClick
                && pressed.Pressed)
            {
                Select(recipe);
                CraftSelected();
            }
        };

        return button;
    }

    private void Select(RecipeDefinition recipe)
    {
        // Compares by Id, so another instance of the same recipe counts as unchanged and keeps the
        // quantity; null to null is also unchanged.
        bool changed = _selectedRecipe?.Id != recipe?.Id;

        _selectedRecipe = recipe;

        if (changed)
        {
            // On a real change the batch size goes back to 1 and the details are rebuilt for the
            // new recipe.
            _quantity = 1;
            RefreshDetails();
        }

        UpdateRowStyles();

        foreach (RecipeListRow row in _recipeRows)
        {
            // CallDeferred puts the scroll off until idle time, by which point a row created
            // during this same rebuild has been added to the list.
            if (row.Recipe.Id == recipe?.Id)
                _recipeScroller.CallDeferred(ScrollContainer.MethodName.EnsureControlVisible, row.Button);
        }
    }

    private void MoveSelection(int step)
    {
        if (_recipeRows.Count == 0)
            return;

        // When the selection is not among the rows, any step lands on the first row; otherwise the
        // index is clamped at both ends, so with 5 rows Down on index 4 stays on 4.
        int current = _recipeRows.FindIndex(r => r.Recipe.Id == _selectedRecipe?.Id);
        int next = current < 0 ? 0 : Math.Clamp(current + step, 0, _recipeRows.Count - 1);

        Select(_recipeRows[next].Recipe);
    }

    private void UpdateRowStyles()
    {
        foreach (RecipeListRow row in _recipeRows)
            UpdateRowStyle(row, row.Recipe.Id == _selectedRecipe?.Id);
    }

    private static void UpdateRowStyle(RecipeListRow row, bool selected)
    {
        // A selected row keeps the selection edge and a 2-pixel border in every state; an
        // unselected row shows the panel edge on hover.
        var fill = selected ? InventoryTheme.SlotHover : InventoryTheme.SlotEmpty;
        var edge = selected ? InventoryTheme.Selected : InventoryTheme.SlotEdge;

        row.Button.AddThemeStyleboxOverride("normal", InventoryTheme.Box(fill, edge, selected ? 2 : 1, 4));
        row.Button.AddThemeStyleboxOverride("hover", InventoryTheme.Box(InventoryTheme.SlotHover, selected ? InventoryTheme.Selected : InventoryTheme.PanelEdge, selected ? 2 : 1, 4));
        row.Button.AddThemeStyleboxOverride("pressed", InventoryTheme.Box(InventoryTheme.SlotHover, InventoryTheme.Selected, 2, 4));
    }

    private void ApplyRecipeState(RecipeListRow row)
    {
        RecipeDefinition recipe = row.Recipe;
        // Station and QueueFull get their own wording only when the materials are also there;
        // otherwise the shortfall summary is shown, because BlockerFor stops at the first cause it
        // finds.
        Blocker blocker = BlockerFor(recipe);

        (string text, Color color) = blocker switch
        {
            Blocker.None => ($"Ready · can make {MaxQuantityIgnoringQueue(recipe)}", InventoryTheme.Good),
            Blocker.Station when recipe.IsCraftable(Inventory.CountOf) => ($"Needs {recipe.StationName} nearby", InventoryTheme.Warn),
            Blocker.QueueFull when recipe.IsCraftable(Inventory.CountOf) => ("Queue full", InventoryTheme.Warn),
            _ => (MissingSummary(recipe), InventoryTheme.Faint),
        };

        row.Status.Text = text;
        row.Status.AddThemeColorOverride("font_color", color);

        // Any recipe that cannot be queued right now has its name and icon dimmed to 55% opacity;
        // the status line keeps its colour at full opacity.
        float alpha = blocker == Blocker.None ? 1f : 0.55f;

        row.Name.Modulate = new Color(1, 1, 1, alpha);

        if (row.Icon != null)
            row.Icon.Modulate = new Color(1, 1, 1, alpha);
    }

    private int MaxQuantityIgnoringQueue(RecipeDefinition recipe)
    {
        // Count for the Ready text: materials only, without the free-slot limit; a recipe with no
        // ingredients reports 1 rather than QueueCapacity.
        return recipe.Ingredients.Count == 0 ? 1 : AffordableCount(recipe);
    }

    private string MissingSummary(RecipeDefinition recipe)
    {
        // Shortfall of each ingredient for a single craft, need minus carried, kept only when
        // positive. Example: needing 3 of an item with 1 carried gives "Missing 2" and the item's
        // name; two or more short ingredients give only their count.
        var missing = recipe.Ingredients
            .Select(ing => (Ing: ing, Short: ing.Count - Inventory.CountOf(ing.ItemId)))
            .Where(m => m.Short > 0)
            .ToList();

        return missing.Count switch
        {
            0 => "Ready",
            1 => $"Missing {missing[0].Short} {ItemName(missing[0].Ing.ItemId)}",
            _ => $"Missing {missing.Count} materials",
        };
    }

    // ----------------------------------------------------------- details ---

    private void RefreshDetails()
    {
        // Removes every detail widget, clears the references to them and rebuilds for
        // _selectedRecipe; the null references tell RefreshDetailsState there is nothing to
        // update.
        foreach (Node child in _detailsContainer.GetChildren())
        {
            _detailsContainer.RemoveChild(child);
            child.QueueFree();
        }

        _ingredientRows.Clear();
        _stationLabel = null;
        _quantityLabel = null;
        _blockedLabel = null;
        _craftButton = null;
        _minusButton = null;
        _plusButton = null;
        _maxButton = null;

        // With no selection a centred prompt is shown and the control references stay null.
        if (_selectedRecipe == null)
        {
            var empty = InventoryTheme.Text("Select a recipe to craft.", InventoryTheme.Dim);
            empty.SizeFlagsVertical = SizeFlags.ExpandFill;
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            empty.VerticalAlignment = VerticalAlignment.Center;

            _detailsContainer.AddChild(empty);
            return;
        }

        RecipeDefinition recipe = _selectedRecipe;
        // The output item may be missing from the item database; output is then null and only the
        // recipe's own description can be shown.
        ItemDefinition output = ItemDatabase.Has(recipe.Output.ItemId) ? ItemDatabase.Get(recipe.Output.ItemId) : null;

        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 12);

        _detailsContainer.AddChild(header);

        // The same frame and glyph rendering as the bag page, so an item reads
        // the same wherever it appears.
        var iconSlot = new PanelContainer
        {
            CustomMinimumSize = new Vector2(76, 76),
        };

        var iconStyle = InventoryTheme.Box(InventoryTheme.Slot, InventoryTheme.SlotEdge, 1, 6);
        iconStyle.SetContentMarginAll(6);
        iconSlot.AddThemeStyleboxOverride("panel", iconStyle);

        header.AddChild(iconSlot);

        var bigIcon = ItemIcon(recipe.Output.ItemId, 64);

        if (bigIcon != null)
            iconSlot.AddChild(bigIcon);

        var title = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            Alignment = BoxContainer.AlignmentMode.Center,
        };

        title.AddThemeConstantOverride("separation", 2);
        header.AddChild(title);

        title.AddChild(InventoryTheme.Text(recipe.DisplayName, InventoryTheme.Ink, "InventoryTitle"));

        string yield = recipe.Output.Count > 1 ? $"Makes {recipe.Output.Count}  ·  " : string.Empty;
        title.AddChild(InventoryTheme.Text(yield + FormatSeconds(recipe.CraftSeconds) + " each", InventoryTheme.Dim, "InventoryHint"));

        _stationLabel = InventoryTheme.Text(string.Empty, InventoryTheme.Dim, "InventoryHint");
        title.AddChild(_stationLabel);

        // The recipe's description wins, then the output item's, then nothing; ?: binds more
        // loosely than ??, so the fallback applies only to the output branch.
        string description = recipe.Description.Length > 0 ? recipe.Description : output?.Description ?? string.Empty;

        if (description.Length > 0)
        {
            var flavor = InventoryTheme.Text(description, InventoryTheme.Dim, "InventoryHint");
            flavor.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _detailsContainer.AddChild(flavor);
        }

        _detailsContainer.AddChild(UiKit.Gap(4));

        var heading = new HBoxContainer();
        _detailsContainer.AddChild(heading);

        var headingLabel = InventoryTheme.Text("MATERIALS", InventoryTheme.Dim, "InventorySubheader");
        headingLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        heading.AddChild(headingLabel);

        var headingCount = InventoryTheme.Text("HAVE / NEED", InventoryTheme.Faint, "InventoryHint");
        headingCount.VerticalAlignment = VerticalAlignment.Center;
        heading.AddChild(headingCount);

        var ingredients = new VBoxContainer();
        ingredients.AddThemeConstantOverride("separation", 4);

        _detailsContainer.AddChild(ingredients);

        // A recipe without ingredients shows a note instead of rows, and _ingredientRows stays
        // empty.
        if (recipe.Ingredients.Count == 0)
            ingredients.AddChild(InventoryTheme.Text("Nothing — just time.", InventoryTheme.Faint, "InventoryHint"));

        foreach (RecipeIngredient ingredient in recipe.Ingredients)
        {
            var slot = new PanelContainer();

            var slotStyle = InventoryTheme.Box(InventoryTheme.SlotEmpty, InventoryTheme.SlotEdge, 1, 4);
            slotStyle.ContentMarginLeft = 6;
            slotStyle.ContentMarginRight = 10;
            slotStyle.ContentMarginTop = 3;
            slotStyle.ContentMarginBottom = 3;

            slot.AddThemeStyleboxOverride("panel", slotStyle);
            ingredients.AddChild(slot);

            var slotRow = new HBoxContainer();
            slotRow.AddThemeConstantOverride("separation", 8);

            slot.AddChild(slotRow);

            var thumb = ItemIcon(ingredient.ItemId, 26);

            if (thumb != null)
                slotRow.AddChild(thumb);

            var name = InventoryTheme.Text(ItemName(ingredient.ItemId), InventoryTheme.Ink, "InventoryHint");
            name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            name.VerticalAlignment = VerticalAlignment.Center;
            slotRow.AddChild(name);

            var have = InventoryTheme.Text(string.Empty, InventoryTheme.Ink, "InventoryHint");
            have.VerticalAlignment = VerticalAlignment.Center;
            slotRow.AddChild(have);

            // The label is kept so RefreshDetailsState can rewrite the counts without a rebuild.
            _ingredientRows.Add((ingredient, have));
        }

        // The expanding spacer pushes the status line, quantity controls and craft button to the
        // bottom of the panel.
        _detailsContainer.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });
        _detailsContainer.AddChild(new HSeparator());

        _blockedLabel = InventoryTheme.Text(string.Empty, InventoryTheme.Bad, "InventoryHint");
        _blockedLabel.CustomMinimumSize = new Vector2(0, 18);
        _blockedLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;

        _detailsContainer.AddChild(_blockedLabel);

        var quantityRow = new HBoxContainer();
        quantityRow.AddThemeConstantOverride("separation", 6);
        _detailsContainer.AddChild(quantityRow);

        _minusButton = SmallButton("−", () => SetQuantity(_quantity - 1));
        quantityRow.AddChild(_minusButton);

        _quantityLabel = InventoryTheme.Text("1", InventoryTheme.Ink, "InventorySubheader");
        _quantityLabel.CustomMinimumSize = new Vector2(34, 0);
        _quantityLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _quantityLabel.VerticalAlignment = VerticalAlignment.Center;
        quantityRow.AddChild(_quantityLabel);

        _plusButton = SmallButton("+", () => SetQuantity(_quantity + 1));
        quantityRow.AddChild(_plusButton);

        // Max jumps to MaxQuantity, the smaller of what the materials and the free queue slots
        // allow.
        _maxButton = SmallButton("Max", () => SetQuantity(MaxQuantity(recipe)));
        _maxButton.CustomMinimumSize = new Vector2(48, 34);
        quantityRow.AddChild(_maxButton);

        _craftButton = CraftButton();
        quantityRow.AddChild(_craftButton);

        // Fills the new widgets with the current counts and blocker.
        RefreshDetailsState();
    }

    private void RefreshDetailsState()
    {
        RecipeDefinition recipe = _selectedRecipe;

        // Returns early when nothing is selected or the detail controls have not been built, so
        // the poll and events do nothing before RefreshDetails runs.
        if (recipe == null || _craftButton == null)
            return;

        Blocker blocker = BlockerFor(recipe);
        int max = MaxQuantity(recipe);

        // Clamps the batch again after counts change: quantity 5 with materials now for 3 drops to
        // 3, and with max 0 the quantity stays at 1.
        _quantity = Math.Clamp(_quantity, 1, Math.Max(1, max));

        // Station reach is shown even before materials are right, since it is
        // the other thing a player is waiting on.
        if (_stationLabel != null)
        {
            if (!recipe.NeedsStation)
            {
                _stationLabel.Text = "No station needed";
                _stationLabel.AddThemeColorOverride("font_color", InventoryTheme.Faint);
            }
            else if (Inventory.StationInReach(recipe.StationId))
            {
                _stationLabel.Text = $"{recipe.StationName} in reach";
                _stationLabel.AddThemeColorOverride("font_color", InventoryTheme.Good);
            }
            else
            {
                _stationLabel.Text = $"Needs a {recipe.StationName} nearby";
                _stationLabel.AddThemeColorOverride("font_color", InventoryTheme.Warn);
            }
        }

        // Need scales with the batch: 2 per craft at quantity 4 shows "carried / 8", green once
        // carried reaches 8.
        foreach ((RecipeIngredient ingredient, Label have) in _ingredientRows)
        {
            int carried = Inventory.CountOf(ingredient.ItemId);
            int needed = ingredient.Count * _quantity;

            have.Text = $"{carried} / {needed}";
            have.AddThemeColorOverride("font_color", carried >= needed ? InventoryTheme.Good : InventoryTheme.Bad);
        }

        bool ready = blocker == Blocker.None;

        _quantityLabel.Text = _quantity.ToString();
        // While any blocker applies, every control is disabled; minus stops at 1, and plus and Max
        // stop at max.
        _minusButton.Disabled = !ready || _quantity <= 1;
        _plusButton.Disabled = !ready || _quantity >= max;
        _maxButton.Disabled = !ready || _quantity >= max;
        _craftButton.Disabled = !ready;

        // Shows total time as seconds per craft times quantity: 12 s at quantity 5 gives "Craft 5
        // · 1m 00s".
        _craftButton.Text = _quantity > 1
            ? $"Craft {_quantity}  ·  {FormatSeconds(recipe.CraftSeconds * _quantity)}"
            : "Craft  ·  " + FormatSeconds(recipe.CraftSeconds);

        (string, Color) state = blocker switch
        {
            Blocker.QueueFull => ($"Queue is full ({PlayerInventory.QueueCapacity} jobs).", InventoryTheme.Warn),
            Blocker.Station => ($"Find a {recipe.StationName} to work at.", InventoryTheme.Warn),
            Blocker.Materials => (MissingSummary(recipe) + ".", InventoryTheme.Bad),
            _ => (ready ? $"Ready  ·  enough for {MaxQuantityIgnoringQueue(recipe)}" : string.Empty, InventoryTheme.Good),
        };

        // The Ready count leaves out the queue-slot limit, so it can be larger than what Max
        // allows.
        _blockedLabel.Text = state.Item1;
        _blockedLabel.AddThemeColorOverride("font_color", state.Item2);
    }

    private void SetQuantity(int quantity)
    {
        if (_selectedRecipe == null)
            return;

        // Every path that changes the batch (keys, buttons, Max) clamps it to 1..max here; with
        // max 3, pressing plus at 3 keeps 3, and with max 0 the result is 1.
        _quantity = Math.Clamp(quantity, 1, Math.Max(1, MaxQuantity(_selectedRecipe)));
        RefreshDetailsState();
    }

    private void CraftSelected()
    {
        RecipeDefinition recipe = _selectedRecipe;

        // Enter and double-click arrive here without going through the craft button, so the
        // blocker is checked again.
        if (recipe == null || BlockerFor(recipe) != Blocker.None)
            return;

        // Each craft is its own job, so ten jobs cost ten recipes' worth.
        int amount = Math.Clamp(_quantity, 1, Math.Max(1, MaxQuantity(recipe)));

        // One RequestCraft per item; the outcome reaches the screen through the inventory's change
        // events, which rebuild the queue and states.
        for (int i = 0; i < amount; i++)
            Inventory.RequestCraft(recipe.Id);

        // The batch size goes back to 1 before the states are recomputed against what is left.
        _quantity = 1;
        RefreshStates();
    }

    private Button CraftButton()
    {
        var button = new Button
        {
            CustomMinimumSize = new Vector2(0, 34),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            FocusMode = FocusModeEnum.None,
        };

        button.AddThemeStyleboxOverride("normal", InventoryTheme.Box(CraftFill, InventoryTheme.Selected, 1, 4));
        button.AddThemeStyleboxOverride("hover", InventoryTheme.Box(CraftFillHover, InventoryTheme.Selected, 2, 4));
        button.AddThemeStyleboxOverride("pressed", InventoryTheme.Box(CraftFill, InventoryTheme.Selected, 2, 4));
        button.AddThemeStyleboxOverride("disabled", InventoryTheme.Box(InventoryTheme.SlotEmpty, InventoryTheme.SlotEdge, 1, 4));
        button.AddThemeColorOverride("font_color", InventoryTheme.Ink);
        button.AddThemeColorOverride("font_hover_color", Colors.White);
        button.AddThemeColorOverride("font_disabled_color", InventoryTheme.Faint);
        // Clicks take the same CraftSelected path and checks as Enter.
        button.Pressed += CraftSelected;

        return button;
    }

    private static Button SmallButton(string text, Action pressed)
    {
        // Square 34-pixel themed button with a muted disabled look; the per-job cancel button also
        // uses it and sets its own size.
        var button = InventoryTheme.Action(text, pressed, 34);
        button.CustomMinimumSize = new Vector2(34, 34);
        button.Alignment = HorizontalAlignment.Center;
        button.FocusMode = FocusModeEnum.None;
        button.AddThemeStyleboxOverride("disabled", InventoryTheme.Box(InventoryTheme.SlotEmpty, InventoryTheme.SlotEdge, 1, 4));
        button.AddThemeColorOverride("font_disabled_color", InventoryTheme.Faint);

        return button;
    }

    // ------------------------------------------------------------ queue ---

    private void OnCraftingChanged()
    {
        // Queue rows are rebuilt first, then states, since the free-slot count that BlockerFor
        // reads has changed.
        RefreshQueue();
        RefreshStates();
    }

    private void RefreshQueue()
    {
        // Rebuilt in full whenever the queue changes; per-frame progress is then handled by
        // UpdateJobRow on the rows built here.
        _jobRows.Clear();

        foreach (Node child in _queueContainer.GetChildren())
        {
            _queueContainer.RemoveChild(child);
            child.QueueFree();
        }

        // Title shows jobs in use over capacity.
        _queueTitle.Text = $"QUEUE  {Inventory.Crafting.Count}/{PlayerInventory.QueueCapacity}";

        if (Inventory.Crafting.Count == 0)
            _queueContainer.AddChild(InventoryTheme.Text("Nothing in progress.", InventoryTheme.Faint, "InventoryHint"));

        // A row's index is its queue position, which UpdateJobRow and the cancel button both use.
        for (int i = 0; i < Inventory.Crafting.Count; i++)
            _queueContainer.AddChild(BuildJobRow(Inventory.Crafting[i], i));

        UpdateQueueTotal();
    }

    private void UpdateQueueTotal()
    {
        // Sums Remaining over every job, waiting ones included; the text is empty when the sum is
        // zero or less.
        float remaining = Inventory.Crafting.Sum(job => job.Remaining);
        _queueTotal.Text = remaining > 0 ? FormatSeconds(remaining) + " left" : string.Empty;
    }

    private Control BuildJobRow(CraftJob job, int index)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 6);

        RecipeDefinition recipe = job.Recipe;

        // A job's recipe may be null; the row then has no icon but still shows the job's own
        // DisplayName.
        if (recipe != null)
        {
            var icon = ItemIcon(recipe.Output.ItemId, 22);

            if (icon != null)
                row.AddChild(icon);
        }

        var label = InventoryTheme.Text(job.DisplayName, InventoryTheme.Ink, "InventoryHint");
        // Fixed width with clipping keeps long names from squeezing the bar.
        label.CustomMinimumSize = new Vector2(110, 0);
        label.ClipText = true;
        row.AddChild(label);

        // The bar runs from 0 to 1, so Progress is read as a fraction of the job.
        var bar = new ProgressBar
        {
            MinValue = 0,
            MaxValue = 1,
            Value = job.Progress,
            ShowPercentage = false,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            CustomMinimumSize = new Vector2(0, 10),
        };

        bar.AddThemeStyleboxOverride("background", InventoryTheme.Box(InventoryTheme.SlotEmpty, InventoryTheme.SlotEdge, 1, 3));
        row.AddChild(bar);

        var read = InventoryTheme.Text(string.Empty, InventoryTheme.Dim, "InventoryHint");
        read.CustomMinimumSize = new Vector2(62, 0);
        read.HorizontalAlignment = HorizontalAlignment.Right;
        row.AddChild(read);

        // Cancelling goes through the inventory, which refunds the materials.
        var cancel = SmallButton("×", () => Inventory.RequestCancelCraft(index));
        // The lambda captures the position at build time, not the job, so a click cancels whatever
        // sits at that index; RefreshQueue rebuilds the rows on each CraftingChanged to keep them
        // lined up.
        cancel.CustomMinimumSize = new Vector2(24, 22);
        cancel.TooltipText = "Cancel and refund materials";
        row.AddChild(cancel);

        var jobRow = new JobRow(job, bar, read);
        _jobRows.Add(jobRow);
        // Applies the bar colour and readout when the row is built; Look starts as Unset, so the
        // style pass always runs.
        UpdateJobRow(jobRow, index);

        return row;
    }

    private static void UpdateJobRow(JobRow row, int index)
    {
        // Called every frame for each row from _Process.
        row.Bar.Value = row.Job.Progress;

        // Stalled wins; otherwise only the head of the queue, index 0, is shown as working and the
        // rest as waiting.
        JobLook look = row.Job.Stalled ? JobLook.Stalled : index == 0 ? JobLook.Working : JobLook.Waiting;

        // The fill StyleBox is replaced only when the look changes, so no new box is built every
        // frame.
        if (look != row.Look)
        {
            row.Look = look;

            var fill = look switch
            {
                JobLook.Working => InventoryTheme.Good,
                JobLook.Stalled => InventoryTheme.Warn,
                _ => InventoryTheme.Faint,
            };

            row.Bar.AddThemeStyleboxOverride("fill", InventoryTheme.Box(fill, fill, 0, 3));
        }

        row.Read.Text = look switch
        {
            JobLook.Working => FormatSeconds(row.Job.Remaining),
            JobLook.Stalled => "no station",
            _ => "queued",
        };
        row.Read.AddThemeColorOverride("font_color", look == JobLook.Stalled ? InventoryTheme.Warn : InventoryTheme.Dim);
    }

    /// <summary>
    /// Unset is the default value of JobRow.Look and no computed look equals it, so the first
    /// UpdateJobRow always applies a fill.
    /// </summary>
    private enum JobLook
    {
        Unset,
        Working,
        Waiting,
        Stalled,
    }

    /// <summary>
    /// One queue row: its job, the two widgets that change each frame and the last look applied.
    /// </summary>
    private sealed class JobRow(CraftJob job, ProgressBar bar, Label read)
    {
        public CraftJob Job { get; } = job;

        public ProgressBar Bar { get; } = bar;

        public Label Read { get; } = read;

        /// <summary>
        /// Compared in UpdateJobRow to skip restyling when nothing changed.
        /// </summary>
        public JobLook Look { get; set; }
    }

    // ------------------------------------------------------------ state ---

    private void OnInventoryChanged()
    {
        // Inventory changes only affect counts, so rows and details are re-evaluated without
        // rebuilding widgets.
        RefreshStates();
    }

    private void RefreshStates()
    {
        // Shared by the poll, both inventory events, crafting and list rebuilds: updates each
        // row's status line, then the detail panel.
        foreach (RecipeListRow row in _recipeRows)
            ApplyRecipeState(row);

        RefreshDetailsState();
    }

    /// <summary>
    /// Widgets of one recipe row that ApplyRecipeState and UpdateRowStyle change; Icon is null when
    /// the output item is unknown.
    /// </summary>
    private sealed record RecipeListRow(
        RecipeDefinition Recipe,
        Button Button,
        Label Name,
        Label Status,
        TextureRect Icon);

    /// <summary>
    /// Falls back to the raw id when the item is not in the database, so unknown ingredients still
    /// get a label.
    /// </summary>
    private static string ItemName(string itemId) => ItemDatabase.Has(itemId) ? ItemDatabase.Get(itemId).DisplayName : itemId;

    /// <summary>
    /// Returns null for unknown ids, so each caller checks before adding it. IgnoreSize lets the
    /// texture shrink to the size×size box, KeepAspectCentered keeps its proportions, and the icon
    /// ignores the mouse so clicks reach the row.
    /// </summary>
    private static TextureRect ItemIcon(string itemId, int size)
    {
        if (!ItemDatabase.Has(itemId))
            return null;

        ItemDefinition item = ItemDatabase.Get(itemId);

        return new TextureRect
        {
            Texture = ItemIcons.For(item),
            CustomMinimumSize = new Vector2(size, size),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore,
        };
    }

    /// <summary>
    /// Under a minute shows at most one decimal, so 4.34 gives "4.3s" and 12 gives "12s"; from 60
    /// up it shows whole minutes and zero-padded whole seconds, so 95.7 gives "1m 35s".
    /// </summary>
    private static string FormatSeconds(float seconds)
    {
        return seconds >= 60 ? $"{(int)(seconds / 60)}m {(int)(seconds % 60):00}s" : $"{seconds:0.#}s";
    }
}
