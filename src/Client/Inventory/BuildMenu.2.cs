/*
 * Builds the hammer's build menu: a rail of category buttons, a search field and a scrolling grid
 * with one Repair tile followed by one tile for each plan in BuildPlans.All. Each tile records its
 * id and derived category in _tiles, and Filter shows or hides tiles by the current category and
 * search text. Cost and station lines start out empty. Closures kept in _lineUpdates set their
 * text and colour from live inventory counts and a given build site, so nothing is shown until
 * they are invoked. Clicking a tile stores its id in Chosen, calls Refresh and then OnPick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;
using Zalteno.Core.World.Building;

namespace Zalteno.Core.Client.Inventory;

/// <summary>
/// The build menu. Pieces group by kind (Foundations, Walls, Roofs, Stations) and
/// can be FILTERED by typing. Each tile shows the piece's AUTHORED icon (the shared <see cref="ItemIcons"/>
/// — a floor tile, a studded wall, a doorway, a peaked roof, never a generic colour swatch), its cost
/// with EXACT counts (3× Stone   ✗ 1/3 Stone   — short lines read plainly red), and a stamp only when the
/// OTHER gate blocks (at a workbench). Click to raise it.
/// </summary>
public sealed partial class BuildMenu : MenuScreen
{
    public required PlayerInventory Inventory { get; init; }
    /// <summary>
    /// Holds the id of the last clicked tile; the Repair tile reports an empty id here.
    /// </summary>
    public string Chosen { get; set; } = string.Empty;
    public required Func<Vector3> SiteOf { get; init; }
    public required Action<string> OnPick { get; init; }
    public required Action OnClose { get; init; }
    protected override float BackdropAlpha => 0.28f;
    protected override float BackdropBlurLod => 1.75f;

    private const int TileWidth = 150;
    private const int IconSize = 44;
    private const int Gap = 8;

    /// <summary>
    /// One entry per tile in the order added to the grid; the Repair entry has an empty id and an
    /// empty category.
    /// </summary>
    private readonly List<(string Id, string Category, PanelContainer Tile)> _tiles = new();
    private readonly List<(string Category, MenuActionButton Button)> _railButtons = new();
    /// <summary>
    /// One closure per ingredient line and per station line; each takes a build site and rewrites
    /// its own label.
    /// </summary>
    private readonly List<Action<Vector3>> _lineUpdates = new();
    private GridContainer _grid = null!;
    private ScrollContainer _scroll = null!;
    private LineEdit _search = null!;
    private static readonly (string Name, string Caption)[] Categories =
    {
        ("All", "Every blueprint, and repair"),
        ("Foundations", "Foundations, floors, stairs & steps"),
        ("Walls", "Walls, doors, windows, pillars, palisades"),
        ("Roofs", "Roofs & gables"),
        ("Stations", "Workbench, forge, campfire"),
        ("Hedges", "Living hedges"),
        ("Other", "Everything else"),
    };
    /// <summary>
    /// Static, so the chosen category carries over to the next menu instance; BuildScreen falls
    /// back to "All" if that category has no tiles.
    /// </summary>
    private static string _category = "All";

    public override void _Ready()
    {
        Theme = InventoryTheme.ThemeInventory;
        base._Ready();
        Refresh();
    }

    protected override void BuildScreen()
    {
        var rail = BuildRail("BUILD", "HAMMER // BLUEPRINTS & REPAIR");
        foreach (var (name, caption) in Categories)
        {
            // The button's lambda captures this per-iteration local, so each button opens its own
            // category.
            var category = name;
            var railButton = new MenuActionButton(name.ToUpperInvariant(), caption, () => ShowCategory(category))
            {
                FocusMode = Control.FocusModeEnum.None,
            };
            _railButtons.Add((category, railButton));
            rail.AddChild(railButton);
        }
        rail.AddChild(UiKit.Gap(18));
        rail.AddChild(UiKit.Tagline("CLICK  choose   ·   /  search   ·   ESC  close\nMaterials are spent where the piece goes up.\nHOLD R  on a piece with the hammer to take it down\n(80% of its materials back)."));
        rail.AddChild(UiKit.Gap(10));
        var close = UiKit.Action("Close  ·  Esc", () => OnClose());
        close.FocusMode = Control.FocusModeEnum.None;
        rail.AddChild(close);

        var panel = BuildFilledContent();
        var paper = InventoryTheme.Frame(contentMargin: 16, filled: true);
        paper.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        panel.AddChild(paper);
        var content = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        content.AddThemeConstantOverride("separation", 10);
        paper.AddChild(content);

        _search = new LineEdit
        {
            PlaceholderText = "Search pieces or materials…",
            ClearButtonEnabled = true,
            CustomMinimumSize = new Vector2(0, 38),
        };
        if (UiKit.FontUiSemiBold is not null) _search.AddThemeFontOverride("font", UiKit.FontUiSemiBold);
        _search.AddThemeFontSizeOverride("font_size", UiKit.Px(16));
        var searchBox = InventoryTheme.Box(InventoryTheme.SlotEmpty, InventoryTheme.SlotEdge);
        searchBox.ContentMarginLeft = 12;
        searchBox.ContentMarginRight = 10;
        var searchFocus = InventoryTheme.Box(InventoryTheme.SlotEmpty, InventoryTheme.Selected);
        searchFocus.ContentMarginLeft = 12;
        searchFocus.ContentMarginRight = 10;
        _search.AddThemeStyleboxOverride("normal", searchBox);
        _search.AddThemeStyleboxOverride("focus", searchFocus);
        _search.AddThemeColorOverride("font_color", InventoryTheme.Ink);
        _search.AddThemeColorOverride("font_placeholder_color", InventoryTheme.Faint);
        // Every edit re-runs Filter, so results narrow as the player types.
        _search.TextChanged += _ => Filter();
        content.AddChild(_search);

        _scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        content.AddChild(_scroll);
        // Four columns is only the starting value; FitColumns resets it whenever the scroll area
        // is resized.
        _grid = new GridContainer
        {
            Columns = 4,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        _grid.AddThemeConstantOverride("h_separation", Gap);
        _grid.AddThemeConstantOverride("v_separation", Gap);
        _scroll.AddChild(_grid);

        // The Repair tile goes in first, so it leads both the grid and _tiles.
        _grid.AddChild(RepairTile());
        foreach (var plan in BuildPlans.All)
            _grid.AddChild(PlanTile(plan));
        _scroll.Resized += FitColumns;
        // Category buttons with no tiles are hidden; "All" counts every tile including Repair, so
        // it always stays visible.
        foreach (var (category, button) in _railButtons)
            button.Visible = Count(category) > 0;
        if (Count(_category) == 0) _category = "All";
        ShowCategory(_category);
    }

    private void FitColumns()
    {
        var vbar = _scroll.GetVScrollBar();
        float barWidth = vbar.Visible ? vbar.Size.X + 4f : 0f;
        // n tiles need n·TileWidth + (n−1)·Gap, hence the added Gap; e.g. a width of 656 with no
        // scrollbar gives (656+8)/158 = 4.2, so 4 columns.
        int columns = (int)((_scroll.Size.X - barWidth + Gap) / (TileWidth + Gap));
        // A very narrow area (e.g. 100 wide gives 0) still keeps one column.
        _grid.Columns = Math.Max(1, columns);
    }

    /// <summary>
    /// Only "All" counts the Repair tile, since its category is empty and matches no named
    /// category.
    /// </summary>
    private int Count(string category) => category == "All"
        ? _tiles.Count
        : _tiles.Count(t => t.Category == category);

    private void ShowCategory(string category)
    {
        _category = category;
        foreach (var (name, button) in _railButtons)
            button.SetActive(name == category);
        Filter();
    }

    private void Filter()
    {
        string query = _search.Text.Trim();
        foreach (var (id, category, tile) in _tiles)
        {
            // The Repair tile (empty id) shows under every category.
            bool categoryShown = id.Length == 0 || _category == "All" || category == _category;
            bool match = categoryShown &&
                (query.Length == 0 || SearchText(id).Contains(query, StringComparison.OrdinalIgnoreCase));
            tile.Visible = match;
        }
        // Jumps back to the top so the filtered results are not left scrolled out of view.
        _scroll.ScrollVertical = 0;
    }

    /// <summary>
    /// Builds the text that searches match: the display name, category, every ingredient's display
    /// name (or its raw id if the database lacks it), and the station name. Typing "stone"
    /// therefore finds every piece that costs Stone.
    /// </summary>
    private static string SearchText(string id)
    {
        if (id.Length == 0) return "repair hammer mend";
        var item = ItemDatabase.Get(id);
        string words = item.DisplayName + " " + CategoryOf(item);
        var plan = BuildPlans.For(id);
        if (plan is not null)
        {
            foreach (var ingredient in plan.Ingredients)
                words += " " + (ItemDatabase.Has(ingredient.ItemId) ? ItemDatabase.Get(ingredient.ItemId).DisplayName : ingredient.ItemId);
            if (plan.NeedsStation) words += " " + plan.StationName;
        }
        return words;
    }

    public override void _Input(InputEvent @event)
    {
        // Only fresh key presses count; held-key repeats are ignored.
        if (@event is not InputEventKey key || !key.Pressed || key.Echo) return;
        // While the search field has focus, keys go to it; Escape or Enter only drop focus, so
        // Escape must be pressed a second time to close the menu.
        if (_search.HasFocus())
        {
            if (key.Keycode is Key.Escape or Key.Enter or Key.KpEnter)
            {
                _search.ReleaseFocus();
                GetViewport().SetInputAsHandled();
            }
            return;
        }
        if (key.Keycode == Key.Escape)
        {
            GetViewport().SetInputAsHandled();
            OnClose();
            return;
        }
        if (key.Keycode == Key.Slash)
        {
            // Marked handled before focusing, so this same slash event is not passed on to the
            // newly focused field.
            GetViewport().SetInputAsHandled();
            _search.GrabFocus();
        }
    }

    /// <summary>True when the player can raise this blueprint right now — materials in hand, and at a workbench if it wants one.</summary>
    private bool Affordable(string blueprintId, Vector3 site)
    {
        // False for an unknown id; otherwise both gates must pass: enough of each ingredient, and
        // a matching station within reach of the site when the plan requires one.
        var plan = BuildPlans.For(blueprintId);
        return plan is not null && plan.IsCraftable(Inventory.CountOf)
            && (!plan.NeedsStation || BuildField.StationInReach(site, plan.StationId));
    }

    private PanelContainer RepairTile()
    {
        // The empty id marks this as the Repair tile in _tiles, Filter and the click handler.
        var tile = Tile(string.Empty, out var body);
        // The hammer icon is added only when that item exists; otherwise the tile shows text
        // alone.
        if (ItemDatabase.Has("hammer"))
            body.AddChild(Icon(ItemDatabase.Get("hammer")));
        body.AddChild(InventoryTheme.Text("Repair", InventoryTheme.Ink, 14));
        body.AddChild(InventoryTheme.Text("Mend what you hit,\nnear a workbench", InventoryTheme.Dim, 11));
        return tile;
    }

    private PanelContainer PlanTile(RecipeDefinition plan)
    {
        // The tile's id is the plan's output item id, which later feeds category, search text and
        // the click callback.
        var tile = Tile(plan.Output.ItemId, out var body);
        var piece = BuildPlans.PieceOf(plan);
        body.AddChild(Icon(piece));
        body.AddChild(InventoryTheme.Text(piece.DisplayName, InventoryTheme.Ink, 14));
        foreach (var ingredient in plan.Ingredients)
        {
            string name = ItemDatabase.Has(ingredient.ItemId) ? ItemDatabase.Get(ingredient.ItemId).DisplayName : ingredient.ItemId;
            var line = InventoryTheme.Text(string.Empty, InventoryTheme.Dim, 11);
            body.AddChild(line);
            // Ignores the site and reads the count fresh on each call; e.g. needing 3 Stone with 1
            // held shows "✗ 1/3 Stone" in the Bad colour, while holding 5 shows "3× Stone" dimmed.
            _lineUpdates.Add(_ =>
            {
                int have = Inventory.CountOf(ingredient.ItemId);
                bool met = have >= ingredient.Count;
                line.Text = met ? $"{ingredient.Count}\u00d7 {name}" : $"\u2717 {have}/{ingredient.Count} {name}";
                line.AddThemeColorOverride("font_color", met ? InventoryTheme.Dim : InventoryTheme.Bad);
            });
        }
        if (plan.NeedsStation)
        {
            var line = InventoryTheme.Text(string.Empty, InventoryTheme.Warn, 11);
            body.AddChild(line);
            // Uses the site to check reach to the plan's station, switching between the Warn and
            // Bad colours.
            _lineUpdates.Add(site =>
            {
                bool here = BuildField.StationInReach(site, plan.StationId);
                line.Text = here ? "at a " + plan.StationName : "\u2717 no " + plan.StationName + " nearby";
                line.AddThemeColorOverride("font_color", here ? InventoryTheme.Warn : InventoryTheme.Bad);
            });
        }
        return tile;
    }

    /// <summary>One grid tile — a framed card with a hidden click surface over its whole face.</summary>
    private PanelContainer Tile(string id, out VBoxContainer body)
    {
        // Named "Repair" for the empty id, otherwise named by the item id.
        var tile = new PanelContainer { Name = id.Length == 0 ? "Repair" : id };
        tile.CustomMinimumSize = new Vector2(TileWidth, 0);
        tile.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        var margin = new MarginContainer();
        foreach (var side in new[] { "left", "right", "top", "bottom" })
            margin.AddThemeConstantOverride("margin_" + side, 8);
        tile.AddChild(margin);
        body = new VBoxContainer();
        body.AddThemeConstantOverride("separation", 2);
        margin.AddChild(body);
        // A flat button stretched over the whole tile; it is added after the margin, so it sits on
        // top of the content and takes the clicks.
        var click = new Button { Flat = true, MouseFilter = Control.MouseFilterEnum.Pass };
        UiKit.Fill(click);
        // Chosen is set and Refresh runs before OnPick is told which id was picked.
        click.Pressed += () => { Chosen = id; Refresh(); OnPick(id); };
        tile.AddChild(click);
        // The category is worked out once, when the tile is created; the Repair tile gets an empty
        // one.
        _tiles.Add((id, id.Length == 0 ? string.Empty : CategoryOf(ItemDatabase.Get(id)), tile));
        return tile;
    }

    /// <summary>
    /// The hedge and station guards come before the BuildKind cases, so a station or hedge lands in
    /// its own group whatever its kind; any unlisted kind falls to "Other".
    /// </summary>
    private static string CategoryOf(ItemDefinition item) => BuildKinds.Of(item) switch
    {
        _ when Hedge.Is(item) => "Hedges",
        _ when item.IsStation => "Stations",
        BuildKind.Foundation or BuildKind.Floor or BuildKind.Stairs
            or BuildKind.Steps => "Foundations",
        BuildKind.Wall or BuildKind.Doorway or BuildKind.Door or BuildKind.Pillar or BuildKind.Palisade
            or BuildKind.Window or BuildKind.WideWindow => "Walls",
        BuildKind.Roof or BuildKind.Gable => "Roofs",
        _ => "Other",
    };

    /// <summary>
    /// Scales the shared icon into a 44×44 box, keeping its aspect ratio, and lets mouse input pass
    /// it by.
    /// </summary>
    private static TextureRect Icon(ItemDefinition item) => new()
    {
        Texture = ItemIcons.For(item),
        CustomMinimumSize = new Vector2(IconSize, IconSize),
        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        MouseFilter = Control.MouseFilterEnum.Ignore,
    };
}
