/*
 * Builds a Godot menu screen that lists a repair entry and every plan in BuildPlans.All as tiles
 * in a grid, beside a rail of category buttons, a search box, and mode and grid toggles.
 * BuildScreen creates the tiles, recording each in _tiles and _tileButtons, while PlanTile also
 * queues per-line updaters in _lineUpdates. Refresh reads the build site once, counts nearby
 * ground materials once, replays every updater with them, and then re-frames and dims each tile.
 * Pressing a tile sets Chosen, refreshes, and hands the id to OnPick. Keyboard input is handled in
 * _Input, and other events fall through to ReadPad.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Drops;

namespace Zalteno.Core.Client.Inventory;

/// <summary>
/// The base-builder's blueprint picker. It is opened with the bag it draws on
/// and a way to read the build site; picking a blueprint hands its id back.
/// </summary>
public sealed partial class BuildMenu : MenuScreen, IPadScreen
{
    /// <summary>
    /// TileWidth is the minimum tile width that FitColumns divides by, and Gap is used both as the
    /// grid spacing and as the page separation.
    /// </summary>
    const int TileWidth = 156, IconSize = 44, Gap = 10;
    /// <summary>
    /// FitColumns subtracts this frame padding on both sides of the grid.
    /// </summary>
    const int FramePad = 20;

    public required PlayerInventory Inventory { get; init; }
    /// <summary>
    /// Called on every Refresh, so the site is re-read each time a tile is picked.
    /// </summary>
    public required System.Func<Vector3> SiteOf { get; init; }
    /// <summary>
    /// The repair tile is registered under the empty id, so with this default the repair tile is
    /// the one Refresh highlights and PadFocus prefers.
    /// </summary>
    public string Chosen { get; set; } = string.Empty;
    public BuildMode Mode { get; set; } = BuildMode.Simple;
    public bool GridEnabled { get; set; } = true;
    public System.Action<BuildMode>? OnModeChanged { get; init; }
    public System.Action<bool>? OnGridChanged { get; init; }
    /// <summary>
    /// Receives the picked item id, which is empty for the repair tile.
    /// </summary>
    public required System.Action<string> OnPick { get; init; }
    public required System.Action OnClose { get; init; }

    /// <summary>Build menu uses a soft whole-screen backdrop.</summary>
    protected override float BackdropAlpha => 0.28f;
    protected override float BackdropBlurLod => 1.75f;

    /// <summary>
    /// Kept in creation order, with the repair tile first and then the plans in BuildPlans.All
    /// order; PadFocus falls back along this order. The repair tile's category is empty.
    /// </summary>
    readonly List<(string Id, string Category, PanelContainer Tile)> _tiles = [];
    /// <summary>
    /// Each rail button is paired with its category name, which ShowCategory and ReadPad compare
    /// against _category.
    /// </summary>
    readonly List<(string Id, MenuActionButton Button)> _railButtons = [];

    /// <summary>Each category with the blurb its title reveals. "All" is the
    /// whole catalog.</summary>
    public static readonly (string Category, string Blurb)[] Categories =
    [
        ("All",         "Every blueprint, by tier & build order"),
        ("Stations",    "Workbench, campfire & forge — place first"),
        ("Foundations", "Foundations, floors, stairs & steps"),
        ("Walls",       "Walls, arches, doors, gates, windows & palisades"),
        ("Framing",     "Beams, posts, pillars, X-braces & railings"),
        ("Roofs",       "Pitched, hip, valley & flat roofs, overhangs, gables & crests"),
        ("Hedges",      "Living hedges"),
        ("Other",       "Storage & misc"),
    ];

    /// <summary>
    /// This field is static, so the last category shown carries over to the next BuildMenu;
    /// BuildScreen resets it to "All" if that category has no tiles.
    /// </summary>
    static string _category = "All";
    readonly Dictionary<string, Button> _tileButtons = [];
    /// <summary>
    /// Each entry rewrites one ingredient or station line from the site and the ground counts;
    /// Refresh runs them all with the same counts.
    /// </summary>
    readonly List<Action<Vector3, Dictionary<string, int>>> _lineUpdates = [];
    GridContainer _grid = null!;
    ScrollContainer _scroll = null!;
    LineEdit _search = null!;
    Button _modeButton = null!;
    Button _gridButton = null!;

    public override void _Ready()
    {
        // The inventory theme is assigned before base._Ready runs, and Refresh runs after it, so
        // it can only paint tiles and lines that are already registered.
        Theme = InventoryTheme.ThemeInventory;
        base._Ready();
        Refresh();
    }

    protected override void BuildScreen()
    {
        string PadP(JoyButton button) => MenuPad.Name(button);

        // body is the rail column that receives the category buttons, the toggles, the help text
        // and the close action.
        var body = BuildRail("BUILD", "HAMMER // BLUEPRINTS & REPAIR", 38);

        // Each title names its category; hovering reveals its blurb — and a
        // category with no pieces hides its title entirely.
        foreach (var (category, blurb) in Categories)
        {
            // Each lambda captures its own category, because a foreach variable is fresh on every
            // iteration.
            var button = new MenuActionButton(category.ToUpperInvariant(), blurb, () => ShowCategory(category))
            {
                FocusMode = Control.FocusModeEnum.None,
            };
            _railButtons.Add((category, button));
            body.AddChild(button);
        }

        body.AddChild(UiKit.Gap(14));
        // The label starts from the current Mode, which callers may set before the screen is
        // built.
        _modeButton = UiKit.Action(ModeButtonText(Mode), ToggleMode);
        _modeButton.FocusMode = Control.FocusModeEnum.None;
        body.AddChild(_modeButton);
        body.AddChild(UiKit.Gap(6));
        _gridButton = UiKit.Action(GridButtonText(GridEnabled), ToggleGrid);
        _gridButton.FocusMode = Control.FocusModeEnum.None;
        body.AddChild(_gridButton);
        body.AddChild(UiKit.Gap(12));

        // The pad or keyboard hints are chosen once, when the screen is built, from
        // InputDevices.UsingPad.
        var tagline = UiKit.Tagline(
            (InputDevices.UsingPad
                ? $"{PadP(JoyButton.A)}  choose  ·  {PadP(JoyButton.LeftShoulder)}/{PadP(JoyButton.RightShoulder)}  tab  ·  {PadP(JoyButton.X)}  mode  ·  {PadP(JoyButton.B)}  close\n"
                : "CLICK  choose  ·  /  search  ·  B  mode  ·  H  grid  ·  ESC  close\n")
            + "Materials come from your bag first, then nearby ground.\n"
                + "MIDDLE-CLICK on a piece with the hammer to dismantle\n"
                + $"({Mathf.RoundToInt(90f)}% of its materials back).");
        tagline.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        tagline.CustomMinimumSize = new Vector2(348, 0);
        body.AddChild(tagline);

        body.AddChild(UiKit.Gap(10));
        var close = UiKit.Action("Close  ·  Esc", () => OnClose());
        close.FocusMode = Control.FocusModeEnum.None;
        body.AddChild(close);

        var frame = InventoryTheme.Frame(FramePad, true);
        frame.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        frame.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        frame.ClipContents = true;
        // The frame holding the search box and the grid fills the content area beside the rail,
        // and it clips what overflows.
        BuildFullContent().AddChild(frame);
        var page = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                                        SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        page.AddThemeConstantOverride("separation", Gap);
        frame.AddChild(page);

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
        // Every edit re-runs Filter, so visibility follows each keystroke.
        _search.TextChanged += _ => Filter();
        page.AddChild(_search);

        _scroll = new ScrollContainer
        {
            FollowFocus = true,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            ClipContents = true,
        };
        page.AddChild(_scroll);
        // Four columns is only a starting value; FitColumns replaces it immediately afterwards and
        // again on every resize.
        _grid = new GridContainer { Columns = 4, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _grid.AddThemeConstantOverride("h_separation", Gap);
        _grid.AddThemeConstantOverride("v_separation", Gap);
        var gridRight = new MarginContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };
        gridRight.AddThemeConstantOverride("margin_right", 8);
        gridRight.AddChild(_grid);
        _scroll.AddChild(gridRight);
        // The repair tile is added first, so it leads the grid and the _tiles list.
        _grid.AddChild(RepairTile());
        foreach (var plan in BuildPlans.All) _grid.AddChild(PlanTile(plan));
        Resized += FitColumns;
        FitColumns();
        // A rail title is hidden when its category has no tiles. "All" counts every tile,
        // including the repair tile.
        foreach (var (id, button) in _railButtons) button.Visible = Count(id) > 0;
        if (Count(_category) == 0) _category = "All";
        ShowCategory(_category);
    }

    /// <summary>Fits as many tile columns as the width beside the rail holds,
    /// never fewer than one.</summary>
    void FitColumns()
    {
        // For example, an area of 900 gives (max(156, 900 − 40 − 28) + 10) / 166 = 842 / 166,
        // which is 5 columns. A zero width falls back to an area of 1100, which gives 6 columns.
        // The smallest area, 224, still yields exactly 1.
        float width = (float)GetViewportRect().Size.X;
        float area = width > 0
            ? Mathf.Max(TileWidth + FramePad * 2 + 28, width - RailWidth - 80) : 1100;
        int columns = (int)((Mathf.Max(TileWidth, area - FramePad * 2 - 28) + Gap)
                            / (TileWidth + Gap));
        _grid.Columns = Math.Max(1, columns);
    }

    /// <summary>
    /// The repair tile's empty category never equals a rail name, so it is counted only under
    /// "All".
    /// </summary>
    int Count(string category) => category == "All"
        ? _tiles.Count
        : _tiles.Count(t => t.Category == category);

    void ShowCategory(string category)
    {
        // ShowCategory stores the category, lights the matching rail button, and reapplies the
        // search, so the tab and the text filter always combine.
        _category = category;
        foreach (var (id, button) in _railButtons) button.SetActive(id == category);
        Filter();
    }

    void Filter()
    {
        string term = _search.Text.Trim();
        foreach (var (id, category, tile) in _tiles)
        {
            // The repair tile (empty id) is in range for every category, but the search term can
            // still hide it.
            bool inRange = id.Length == 0 || _category == "All" || category == _category;
            tile.Visible = inRange && (term.Length == 0
                || SearchText(id).Contains(term, StringComparison.OrdinalIgnoreCase));
        }
        // The list jumps back to the top after each filter, so newly visible tiles are not left
        // above the view.
        _scroll.ScrollVertical = 0;
    }

    static string SearchText(string id)
    {
        // Search text for the repair tile is fixed. For a plan it is the display name, the
        // category, each ingredient's display name (or its raw id when the database lacks it), and
        // the station name when one is needed.
        if (id.Length == 0) return "repair hammer mend";
        var item = ItemDatabase.Get(id);
        string text = item.DisplayName + " " + CategoryOf(item);
        var plan = BuildPlans.For(id);
        if (plan is not null)
        {
            foreach (var ingredient in plan.Ingredients)
                text += " " + (ItemDatabase.Has(ingredient.ItemId)
                    ? ItemDatabase.Get(ingredient.ItemId).DisplayName : ingredient.ItemId);
            if (plan.NeedsStation) text += " " + plan.StationName;
        }
        return text;
    }

    public override void _Input(InputEvent @event)
    {
        // Only fresh key presses reach this branch; held-key echoes are ignored.
        if (@event is InputEventKey { Pressed: true, Echo: false } key)
        {
            // While the search box has focus, letters such as B, H and / type into it rather than
            // triggering shortcuts. Only Escape or Enter release focus, and they are consumed.
            if (_search.HasFocus())
            {
                if (key.Keycode is Key.Escape or Key.Enter or Key.KpEnter)
                { _search.ReleaseFocus(); GetViewport().SetInputAsHandled(); }
                return;
            }
            // The back check comes first, so a key that counts as back closes the menu before any
            // other shortcut is tried.
            if (MenuPad.IsBack(@event)) { GetViewport().SetInputAsHandled(); OnClose(); }
            else if (key.Keycode == Key.Slash) { GetViewport().SetInputAsHandled(); _search.GrabFocus(); }
            else if (@event.IsActionPressed("fire_mode"))
            { GetViewport().SetInputAsHandled(); ToggleMode(); }
            else if (key.Keycode == Key.H) { GetViewport().SetInputAsHandled(); ToggleGrid(); }
            return;
        }
        // Non-key events, such as pad buttons, go to ReadPad only when the search box is not
        // focused.
        if (!_search.HasFocus() && ReadPad(@event)) GetViewport().SetInputAsHandled();
    }

    /// <summary>Pad focus parks on the chosen tile (falling back to the first
    /// visible one).</summary>
    public Control? PadFocus()
    {
        // Returns the chosen tile's button if it is visible in the tree, otherwise the first
        // visible tile in _tiles order, or null when the filter hides everything.
        if (_tileButtons.TryGetValue(Chosen, out var chosen) && chosen.IsVisibleInTree()) return chosen;
        foreach (var (id, _, tile) in _tiles)
            if (tile.Visible && _tileButtons.TryGetValue(id, out var button)) return button;
        return null;
    }

    bool ReadPad(InputEvent @event)
    {
        // Returns true when the event was consumed, so _Input can mark it handled.
        if (MenuPad.IsBack(@event)) { OnClose(); return true; }
        if (MenuPad.IsPad(@event, JoyButton.X)) { ToggleMode(); return true; }
        int delta = @event.IsActionPressed("menu_page_next") ? 1
            : @event.IsActionPressed("menu_page_prev") ? -1 : 0;
        if (delta == 0) return false;

        // Paging cycles only through categories whose rail buttons are visible, in rail order.
        var categories = _railButtons.Where(r => r.Button.Visible).Select(r => r.Id).ToList();
        if (categories.Count > 0)
        {
            // If the current category is hidden, the index is −1, so paging forward lands on the
            // first entry. The double modulo wraps negatives: with 5 categories, index 0 and delta
            // −1 gives ((−1 % 5) + 5) % 5 = 4.
            int index = categories.IndexOf(_category);
            ShowCategory(categories[((index + delta) % categories.Count + categories.Count) % categories.Count]);
            // If filtering hid the focused control or left no focus owner, focus moves to the
            // chosen or first visible tile.
            if (GetViewport().GuiGetFocusOwner() is not { } owner || !owner.IsVisibleInTree())
                PadFocus()?.GrabFocus();
        }
        return true;
    }

    void ToggleMode()
    {
        // Mode alternates between exactly two values, and each flip is reported through
        // OnModeChanged.
        Mode = Mode is BuildMode.Simple ? BuildMode.Advanced : BuildMode.Simple;
        // The null check lets the toggle run even when the button has not been built yet.
        if (_modeButton is not null) _modeButton.Text = ModeButtonText(Mode);
        OnModeChanged?.Invoke(Mode);
    }

    static string ModeButtonText(BuildMode mode) => mode == BuildMode.Simple
        ? "Mode: Simple (45° · 1 m)  ·  B"
        : "Mode: Advanced (22.5° · 0.5 m)  ·  B";

    void ToggleGrid()
    {
        GridEnabled = !GridEnabled;
        // This mirrors ToggleMode: flip the flag, relabel the button if it exists, then notify.
        if (_gridButton is not null) _gridButton.Text = GridButtonText(GridEnabled);
        OnGridChanged?.Invoke(GridEnabled);
    }

    static string GridButtonText(bool enabled) =>
        enabled ? "Level Grid: On (2 m bays)  ·  H" : "Level Grid: Off  ·  H";

    /// <summary>Ground materials near the site, counted once for the whole
    /// refresh rather than per tile.</summary>
    Dictionary<string, int> CollectGroundResources(Vector3 site)
    {
        // With no current DropField, the result is empty, so only bag counts cover the plans.
        var field = DropField.Current;
        if (field is null) return [];
        // The player is taken as the inventory's parent. A physics space is passed only while that
        // player is valid and inside the tree, and its RID is passed only while it is valid;
        // otherwise null and a default Rid are passed.
        var player = Inventory.GetParent() as Core.Actor.Player.PlayerController;
        var space = player is not null && GodotObject.IsInstanceValid(player) && player.IsInsideTree()
            ? player.GetWorld3D()?.DirectSpaceState : null;
        Rid exclusion = player is not null && GodotObject.IsInstanceValid(player) ? player.GetRid() : default;
        return field.CountAccessibleResourcesNear(site, 8f, space, exclusion);
    }

    /// <summary>Rereads the build site and the ground near it, rewrites every ingredient and
    /// station line from them, and frames each tile: gold for the chosen piece, dimmed when the
    /// bag and ground can't cover it.</summary>
    void Refresh()
    {
        // The ground is counted once here and shared by every line updater and every Affordable
        // check in this pass.
        var site = SiteOf();
        var ground = CollectGroundResources(site);
        foreach (var update in _lineUpdates) update(site, ground);
        foreach (var (id, _, tile) in _tiles)
        {
            // The chosen tile gets the hover fill, the selected edge and a border of 2 instead of
            // 1.
            bool chosen = id == Chosen;
            tile.AddThemeStyleboxOverride("panel", InventoryTheme.Box(
                chosen ? InventoryTheme.SlotHover : InventoryTheme.Slot,
                chosen ? InventoryTheme.Selected : InventoryTheme.SlotEdge, chosen ? 2 : 1));
            // The repair tile has no plan, so it is never dimmed.
            bool affordable = id.Length == 0 || Affordable(id, site, ground);
            // Unaffordable tiles are drawn at 55% alpha but stay clickable.
            tile.Modulate = affordable ? Colors.White : new Color(1f, 1f, 1f, 0.55f);
        }
    }

    /// <summary>True when the bag and nearby ground together cover the plan
    /// and any station it needs is in reach of the site.</summary>
    bool Affordable(string blueprintId, Vector3 site, Dictionary<string, int> ground)
    {
        var plan = BuildPlans.For(blueprintId);
        // An id with no plan counts as unaffordable.
        if (plan is null) return false;
        // IsCraftable is given a count that adds bag and ground for each item id. The station
        // check comes only after materials pass.
        if (!plan.IsCraftable(id => Inventory.Main.CountOf(id) + ground.GetValueOrDefault(id)))
            return false;
        return !plan.NeedsStation || BuildField.StationInReach(site, plan.StationId);
    }

    /// <summary>One ingredient line, showing how the pull will split between
    /// what's carried and what's lying near the build site.</summary>
    public static string FormatIngredientLine(string name, int required, int carried,
        int ground, out bool enough)
    {
        // For example, required 5, carried 3 and ground 4 give "5× Name (+2 ground)". Required 5,
        // carried 1 and ground 2 give "✗ 3/5 Name (+2 ground)". With no ground, the short line is
        // "✗ 1/5 Name".
        int available = carried + ground;
        enough = available >= required;
        if (enough)
        {
            // The bag is drawn first, so only the shortfall beyond what is carried is shown as
            // coming from the ground.
            int fromGround = Mathf.Max(0, required - carried);
            return fromGround <= 0
                ? $"{required}× {name}"
                : $"{required}× {name} (+{fromGround} ground)";
        }
        return ground <= 0
            ? $"✗ {carried}/{required} {name}"
            : $"✗ {available}/{required} {name} (+{ground} ground)";
    }

    /// <summary>The repair hammer, dressed up as a build entry.</summary>
    PanelContainer RepairTile()
    {
        var tile = Tile(string.Empty, out var body);
        // The hammer icon is added only when the database has a "hammer" item; the tile works
        // without it.
        if (ItemDatabase.Has("hammer"))
            body.AddChild(Icon(ItemDatabase.Get("hammer")));
        var name = InventoryTheme.Text("Repair", InventoryTheme.Ink, 13);
        name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        name.CustomMinimumSize = new Vector2(136, 0);
        body.AddChild(name);
        var line = InventoryTheme.Text("Mend what you hit,\nnear a workbench", InventoryTheme.Dim, 11);
        line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        line.CustomMinimumSize = new Vector2(136, 0);
        body.AddChild(line);
        return tile;
    }

    PanelContainer PlanTile(RecipeDefinition plan)
    {
        var tile = Tile(plan.Output.ItemId, out var body);
        // The icon and title come from the piece that BuildPlans.PieceOf returns for the plan,
        // while the tile is registered under the plan's output item id.
        var piece = BuildPlans.PieceOf(plan);
        body.AddChild(Icon(piece));
        var name = InventoryTheme.Text(piece.DisplayName, InventoryTheme.Ink, 13);
        name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        name.CustomMinimumSize = new Vector2(136, 0);
        body.AddChild(name);
        foreach (var ingredient in plan.Ingredients)
        {
            // The ingredient's display name is resolved once, at build time, with the raw id as
            // the fallback.
            string needed = ItemDatabase.Has(ingredient.ItemId)
                ? ItemDatabase.Get(ingredient.ItemId).DisplayName : ingredient.ItemId;
            var line = InventoryTheme.Text(string.Empty, InventoryTheme.Dim, 11);
            line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            line.CustomMinimumSize = new Vector2(136, 0);
            body.AddChild(line);
            // The closure captures this line, the ingredient and its name. It re-reads the bag
            // count on every Refresh and colours the line Bad whenever the ingredient is short.
            _lineUpdates.Add((_, ground) =>
            {
                int carried = Inventory.Main.CountOf(ingredient.ItemId);
                int onGround = ground.GetValueOrDefault(ingredient.ItemId);
                line.Text = FormatIngredientLine(needed, ingredient.Count, carried, onGround, out bool enough);
                line.AddThemeColorOverride("font_color", enough ? InventoryTheme.Dim : InventoryTheme.Bad);
            });
        }
        if (plan.NeedsStation)
        {
            var line = InventoryTheme.Text(string.Empty, InventoryTheme.Warn, 11);
            line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            line.CustomMinimumSize = new Vector2(136, 0);
            body.AddChild(line);
            // The station line re-checks reach from the current site on every Refresh and turns
            // Bad when the station is out of reach.
            _lineUpdates.Add((site, _) =>
            {
                bool near = BuildField.StationInReach(site, plan.StationId);
                line.Text = near ? $"at a {plan.StationName}" : $"✗ no {plan.StationName} nearby";
                line.AddThemeColorOverride("font_color", near ? InventoryTheme.Warn : InventoryTheme.Bad);
            });
        }
        return tile;
    }

    /// <summary>A catalog card, registered under its item id (empty for the
    /// repair tile), with a flat button over its body.</summary>
    PanelContainer Tile(string id, out VBoxContainer body)
    {
        // The node is named after the item id, or "Repair" for the empty id.
        var tile = new PanelContainer
        {
            Name = id.Length == 0 ? "Repair" : id,
            CustomMinimumSize = new Vector2(TileWidth, 0),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        var margin = new MarginContainer();
        foreach (string edge in new[] { "left", "right", "top", "bottom" })
            margin.AddThemeConstantOverride($"margin_{edge}", 8);
        tile.AddChild(margin);
        body = new VBoxContainer();
        body.AddThemeConstantOverride("separation", 2);
        margin.AddChild(body);
        // The flat button is added after the margin, so it lies over the tile body. Its Pass
        // filter lets mouse events also reach the controls above it, such as the scroll container.
        var button = new Button { Flat = true, MouseFilter = Control.MouseFilterEnum.Pass };
        button.Fill();
        button.FocusEdge();
        // A repeated id overwrites the earlier button here, while _tiles would still hold both
        // tiles.
        _tileButtons[id] = button;
        // Order matters here: Chosen is set first so that Refresh re-frames the new pick, and
        // OnPick runs last.
        button.Pressed += () => { Chosen = id; Refresh(); OnPick(id); };
        tile.AddChild(button);
        // The repair tile gets an empty category, so only Filter's id check ever places it in
        // range.
        _tiles.Add((id, id.Length == 0 ? string.Empty : CategoryOf(ItemDatabase.Get(id)), tile));
        return tile;
    }

    static string CategoryOf(ItemDefinition item)
    {
        // The checks run in order: hedges win over stations, stations win over build kinds, and
        // gables and roof crests join the roof kinds before the switch. Any remaining kind falls
        // to "Other".
        if (Hedge.Is(item)) return "Hedges";
        if (item.IsStation) return "Stations";
        var kind = BuildKinds.Of(item);
        if (BuildKinds.IsRoof(kind) || kind is BuildKind.Gable or BuildKind.RoofCrest) return "Roofs";
        return kind switch
        {
            BuildKind.Foundation or BuildKind.Floor or BuildKind.Stairs or BuildKind.Steps
                => "Foundations",
            BuildKind.Wall or BuildKind.Doorway or BuildKind.Door or BuildKind.Palisade
                or BuildKind.Window or BuildKind.WideWindow or BuildKind.WallAngle
                or BuildKind.GateFrame or BuildKind.DoubleGate or BuildKind.Arch => "Walls",
            BuildKind.Pillar or BuildKind.BeamAngle or BuildKind.Beam or BuildKind.CrossBrace
                or BuildKind.Railing => "Framing",
            _ => "Other",
        };
    }

    /// <summary>
    /// The icon ignores the mouse, so clicks over it go to the tile's button.
    /// </summary>
    static TextureRect Icon(ItemDefinition item) => new()
    {
        Texture = ItemIcons.For(item),
        CustomMinimumSize = new Vector2(IconSize, IconSize),
        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        MouseFilter = Control.MouseFilterEnum.Ignore,
    };
}
