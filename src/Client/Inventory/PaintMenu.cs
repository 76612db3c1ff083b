using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;
using Zalteno.Core.World.Building;

namespace Zalteno.Core.Client.Inventory;

/// <summary>
/// The brush menu. Pick a colour for each surface — one per face, so a wall
/// wears one colour outside and another inside — then click a piece with the
/// brush or the roller.
/// </summary>
public sealed partial class PaintMenu : MenuScreen, IPadScreen
{
    public required PlayerInventory Inventory { get; init; }
    public required System.Func<Vector3> SiteOf { get; init; }

    /// <summary>class -> material -> slot -> chosen paint. 0 is bare wood/stone.</summary>
    public required Dictionary<(PaintClass Class, PaintMaterial Material, PaintSlot Slot), int> Choices { get; init; }

    /// <summary>
    /// What you are dressing with: a paint brush or a wallpaper roller. Both
    /// take the same slots; the tool decides which paints are offered.
    /// </summary>
    public required ItemDefinition Tool { get; init; }
    bool Roller => Tool.IsWallpaperRoller;

    /// <summary>A class to open on, when a surface menu sends you here.</summary>
    public PaintClass OpenOn { get; init; }

    public required System.Action OnClose { get; init; }

    /// <summary>
    /// The pages down the rail, each with a line on the surfaces it covers.
    /// </summary>
    private static readonly (PaintClass Class, string Hint)[] Pages =
    {
        (PaintClass.Walls, "Outside & inside faces, timber & stone"),
        (PaintClass.Floors, "Floors, and the ceiling of the room below"),
        (PaintClass.Roofs, "Outer roof & inner roof"),
        (PaintClass.Framing, "Beams, posts, pillars & railings"),
        (PaintClass.Doors, "Doors & gates"),
    };

    /// <summary>
    /// Static, so every PaintMenu shares it and a reopened menu starts on the page last shown.
    /// </summary>
    private static PaintClass _page = PaintClass.Walls;
    readonly List<(PaintClass Class, MenuActionButton Button)> _railButtons = new();
    /// <summary>
    /// Holds only the tiles of the page shown, rebuilt on every page change.
    /// </summary>
    readonly List<(PaintClass Class, PaintMaterial Material, PaintSlot Slot, int Index, PanelContainer Tile, Button Click, Label Status)> _tiles = new();
    HashSet<(PaintClass Class, PaintMaterial Material)> _offered = new();
    VBoxContainer _sections;
    ScrollContainer _scroll;

    const int TileWidth = 150;
    const int SwatchSize = 40;
    const int Gap = 10;
    const int FramePad = 20;

    public override void _Ready()
    {
        // Set before base._Ready so anything created there already sees this theme.
        Theme = InventoryTheme.ThemeInventory;
        base._Ready();
    }

    protected override float BackdropAlpha => 0.28f;
    protected override float BackdropBlurLod => 1.75f;

    /// <summary>
    /// The (class, material) rows at least one plan builds. A surface the
    /// catalogue has a roll for but no plan ever produces would only ever
    /// paint pieces you cannot build, so it does not get a section.
    /// </summary>
    public static HashSet<(PaintClass Class, PaintMaterial Material)> OfferedRows()
    {
        var rows = new HashSet<(PaintClass, PaintMaterial)>();
        foreach (var plan in BuildPlans.All)
        {
            var piece = BuildPlans.PieceOf(plan);
            var material = PaintSurface.MaterialOf(piece);
            if (material == PaintMaterial.None) continue;
            rows.Add((PaintSurface.ClassOf(piece), material));
        }
        return rows;
    }

    protected override void BuildScreen()
    {
        _offered = OfferedRows();
        // Anything this menu says it can do must be able to do: a wallpaper
        // roll against a pole, or a colour with no outfit in it, is not an offer.
        _offered.RemoveWhere(row => !PaintCatalog.For(row.Material, row.Class, Tool).Any());
        string P(JoyButton b) => MenuPad.Name(b);
        var rail = BuildRail(Roller ? "WALLPAPER" : "PAINT",
                             Roller ? "ROLLER // WALLPAPER & FLOORCLOTH" : "BRUSH // COLOURS FOR EVERY SURFACE", 38);
        foreach (var (page, hint) in Pages)
        {
            if (!_offered.Any(row => row.Class == page)) continue;
            // Rail buttons and Close take no focus, so pad focus only moves among tiles. Pages
            // change through the page actions in ReadPad.
            var button = new MenuActionButton(PaintSurface.ClassName(page).ToUpperInvariant(), hint, () => ShowPage(page))
            { FocusMode = Control.FocusModeEnum.None };
            _railButtons.Add((page, button));
            rail.AddChild(button);
        }
        rail.AddChild(UiKit.Gap(12));
        var tagline = UiKit.Tagline(
            (InputDevices.UsingPad ? $"{P(JoyButton.A)}  choose  ·  {P(JoyButton.LeftShoulder)}/{P(JoyButton.RightShoulder)}  page  ·  {P(JoyButton.B)}  close\n" : "CLICK  choose  ·  ESC / RMB  close\n") +
            (Roller
                ? "Pick a wallpaper for each face, then click a piece with the roller: it gets the paper chosen for the face you hit.\nA roll covers about 20 m²: five sides of a 2 m wall, or five 2 m floors. Rolls come from your bag first, then rolls on the ground nearby.\n"
                : $"Pick a colour for each face, then click a piece with the brush: it gets the colour chosen for the face you hit.\nA pot covers about {PotCoversHint} m², nine sides of a 2 m wall; a coat takes what the face measures. Paint comes from pots in your bag first, then pots on the ground nearby.\n") +
            "A wall face is \"inside\" when a roof stands over the room in front of it.");
        tagline.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        tagline.CustomMinimumSize = new Vector2(348, 0);
        rail.AddChild(tagline);
        rail.AddChild(UiKit.Gap(Gap));
        var close = UiKit.Action("Close  ·  Esc", () => OnClose());
        close.FocusMode = Control.FocusModeEnum.None;
        rail.AddChild(close);

        var panel = InventoryTheme.Frame(FramePad, true);
        panel.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        panel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        panel.ClipContents = true;
        BuildFullContent().AddChild(panel);

        _scroll = new ScrollContainer
        {
            FollowFocus = true,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            ClipContents = true,
        };
        panel.AddChild(_scroll);
        var padder = new MarginContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        padder.AddThemeConstantOverride("margin_right", 8);
        _scroll.AddChild(padder);
        _sections = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _sections.AddThemeConstantOverride("separation", 14);
        padder.AddChild(_sections);

        // An OpenOn left at its default counts as no request, so the class with value zero can
        // never be asked for this way. Otherwise the last page shown is kept while it still has
        // rows. Failing that, the first rail page is used, and Roofs only when the rail is empty.
        if (OpenOn != default && _offered.Any(row => row.Class == OpenOn)) _page = OpenOn;
        else if (!_offered.Any(row => row.Class == _page))
            _page = _railButtons.Count > 0 ? _railButtons[0].Class : PaintClass.Roofs;
        ShowPage(_page);
    }

    void ShowPage(PaintClass page)
    {
        _page = page;
        foreach (var (p, button) in _railButtons) button.SetActive(p == page);
        // QueueFree only frees at a later point, so _tiles is cleared too and Refresh and PadFocus
        // see only the new page's tiles.
        foreach (var child in _sections.GetChildren()) child.QueueFree();
        _tiles.Clear();
        // Sections run outer faces first, then inner, and within each face wood before stone. A
        // row missing from _offered is skipped.
        var sides = PaintSurface.IsTwoFaced(page) ? new[] { PaintSlot.Outer, PaintSlot.Inner } : new[] { PaintSlot.Outer };
        foreach (var slot in sides)
        foreach (var material in new[] { PaintMaterial.Wood, PaintMaterial.Stone })
        {
            if (!_offered.Contains((page, material))) continue;
            _sections.AddChild(Section(page, material, slot));
        }
        Refresh();
        // A new page always starts scrolled to the top.
        _scroll.ScrollVertical = 0;
    }

    /// <summary>Frames each tile of the page shown: gold for the paint chosen for its class,
    /// material and face, and marks that tile's status line.</summary>
    void Refresh()
    {
        foreach (var (page, material, slot, index, tile, _, status) in _tiles)
        {
            bool chosen = Choices.TryGetValue((page, material, slot), out int current) ? current == index : index == 0;
            tile.AddThemeStyleboxOverride("panel", InventoryTheme.Box(
                chosen ? InventoryTheme.SlotHover : InventoryTheme.Slot,
                chosen ? InventoryTheme.Selected : InventoryTheme.SlotEdge, chosen ? 2 : 1));
            status.Text = chosen ? "chosen" : index == 0 ? "free" : string.Empty;
            status.AddThemeColorOverride("font_color", chosen ? InventoryTheme.Selected : InventoryTheme.Dim);
        }
    }

    VBoxContainer Section(PaintClass page, PaintMaterial material, PaintSlot slot)
    {
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 6);
        var face = PaintSurface.IsTwoFaced(page) ? $"{PaintSurface.SlotName(page, slot)}  ·  " : string.Empty;
        box.AddChild(InventoryTheme.Text((face + $"{PaintSurface.MaterialName(material)} {PaintSurface.ClassName(page).ToLowerInvariant()}").ToUpperInvariant(),
            InventoryTheme.Ink, 14));
        var grid = new GridContainer { Columns = Columns(), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", Gap);
        grid.AddThemeConstantOverride("v_separation", Gap);
        box.AddChild(grid);
        // Index 0 is bare, the same 0 that Choices treats as unpainted. Every section offers it,
        // whatever the catalogue holds.
        grid.AddChild(Tile(page, material, slot, 0, null));   // bare is always there
        foreach (var paint in PaintCatalog.For(material, page, Tool)) grid.AddChild(Tile(page, material, slot, paint.Index, paint));
        return box;
    }

    int Columns()
    {
        var pageWidth = GetViewportRect().Size.X;
        var inner = pageWidth > 0 ? pageWidth - RailWidth - 80f - 40f - 28f : 900f;
        // n tiles need n·150 + (n−1)·10 px, so n = (inner + 10) / 160. With the 900 px fallback
        // used before the viewport has a size, that is 910 / 160 → 5 columns. Never fewer than
        // one.
        return Mathf.Max(1, (int)((inner + Gap) / (TileWidth + Gap)));
    }

    PanelContainer Tile(PaintClass page, PaintMaterial material, PaintSlot slot, int index, PaintDef paint)
    {
        var box = new PanelContainer { Name = paint?.Id ?? "bare", CustomMinimumSize = new Vector2(TileWidth, 0), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        var inner = new MarginContainer();
        foreach (var side in new[] { "left", "right", "top", "bottom" }) inner.AddThemeConstantOverride($"margin_{side}", 8);
        box.AddChild(inner);
        var stack = new VBoxContainer();
        stack.AddThemeConstantOverride("separation", 2);
        inner.AddChild(stack);
        stack.AddChild(Swatch(material, paint));
        var name = InventoryTheme.Text(paint?.Name ?? (Roller ? "Strip bare" : "Scrape bare"), InventoryTheme.Ink, 13);
        name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        name.CustomMinimumSize = new Vector2(130, 0);
        stack.AddChild(name);
        var status = InventoryTheme.Text(paint == null ? "free" : string.Empty, InventoryTheme.Dim, 11);
        status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        status.CustomMinimumSize = new Vector2(130, 0);
        stack.AddChild(status);

        // A flat button laid over the whole tile is the click target. Pass lets events it does not
        // take go on to the parents, such as the scroll container.
        var click = new Button { Flat = true, MouseFilter = Control.MouseFilterEnum.Pass };
        UiKit.Fill(click);
        UiKit.FocusEdge(click, 4);
        // Writes straight into the shared Choices dictionary, keyed by the tile's own class,
        // material and face.
        click.Pressed += () => { Choices[(page, material, slot)] = index; Refresh(); };
        box.AddChild(click);
        _tiles.Add((page, material, slot, index, box, click, status));
        return box;
    }

    static Control Swatch(PaintMaterial material, PaintDef paint)
    {
        // A missing pattern path, or a load that returns null, falls through to a flat colour
        // swatch.
        if (paint is { IsPattern: true } && ResourceLoader.Exists(paint.Pattern))
        {
            var art = ResourceLoader.Load<Texture2D>(paint.Pattern);
            if (art != null)
            {
                // Height follows the pattern's aspect, clamped to 0.5–2, so a 40 px wide swatch is
                // 20–80 px tall. For example, a 2×1 pattern gives 40×20. Max guards a zero width.
                var ratio = Mathf.Clamp(paint.PatternSize.Y / Mathf.Max(0.01f, paint.PatternSize.X), 0.5f, 2f);
                var image = new TextureRect
                {
                    Texture = art,
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.Scale,
                    TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
                    CustomMinimumSize = new Vector2(SwatchSize, SwatchSize * ratio),
                    SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                };
                return image;
            }
        }
        var colour = paint?.Colour ?? (material == PaintMaterial.Stone
            ? new Color(0.55f, 0.55f, 0.53f)
            : new Color(0.56f, 0.42f, 0.28f));
        return new ColorRect { Color = colour, CustomMinimumSize = new Vector2(SwatchSize, SwatchSize), MouseFilter = Control.MouseFilterEnum.Ignore };
    }

    /// <summary>
    /// Roughly what one pot covers, for the instructions. It is read off the
    /// catalogue at open time so a designer who retunes the pot retunes the
    /// sentence with it.
    /// </summary>
    static string PotCoversHint => PaintCatalog.All.Count > 0 ? $"{PaintCatalog.All[0].PotCovers:0}" : "36";

    /// <summary>
    /// A count of pots for display: a whole number when it is ten or more or
    /// close to a whole number, otherwise one decimal.
    /// </summary>
    public static string Pots(float pots) => pots >= 9.95f || Mathf.Abs(pots - Mathf.Round(pots)) < 0.05f
        ? $"{Mathf.Round(pots):0}"
        : $"{pots:0.0}";

    public override void _Input(InputEvent @event)
    {
        // A keyboard back press closes the menu, but only on the first press and not on key
        // repeat.
        if (@event is InputEventKey key && key.Pressed && !key.Echo && MenuPad.IsBack(@event))
        {
            GetViewport().SetInputAsHandled();
            OnClose();
            return;
        }
        // Other keys are left unhandled here; only non-key events go on to the pad reader.
        if (@event is InputEventKey) return;
        if (ReadPad(@event)) GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// Where the cursor goes when he comes to this menu on the pad: the first
    /// tile that can be pressed.
    /// </summary>
    public Control PadFocus() => _tiles.FirstOrDefault(t => !t.Click.Disabled && t.Click.IsVisibleInTree()).Click;

    bool ReadPad(InputEvent @event)
    {
        // This also covers back from the pad or the mouse, which the key check above does not see.
        if (MenuPad.IsBack(@event))
        {
            OnClose();
            return true;
        }
        var steps = @event.IsActionPressed("menu_page_next") ? 1 : @event.IsActionPressed("menu_page_prev") ? -1 : 0;
        // Events other than paging, or an empty rail, are left unhandled.
        if (steps == 0 || _railButtons.Count == 0) return false;
        var at = _railButtons.FindIndex(r => r.Class == _page);
        // The double modulo keeps the index in range when stepping back. With five pages, stepping
        // back from the first gives (-1 % 5 + 5) % 5 = 4, the last page. If the current page is
        // not on the rail, FindIndex gives -1, so next lands on 0 and previous on 3.
        ShowPage(_railButtons[((at + steps) % _railButtons.Count + _railButtons.Count) % _railButtons.Count].Class);
        // Deferred so focus is taken after this input event is done, and lands on a tile of the
        // page just built.
        CallDeferred(MethodName.FocusFirst);
        return true;
    }

    /// <summary>
    /// PadFocus gives null when no tile can be pressed, and then nothing takes focus.
    /// </summary>
    void FocusFirst() => PadFocus()?.GrabFocus();
}
