/*
 * Builds a modal wood-stove panel in code, shows one stove's state, and lets the player move logs
 * and sticks between their bag and the stove, or light and extinguish it. Each button only sends a
 * request to `StoveField.Current` for `BuildingId` and changes nothing locally. The display is
 * redrawn from the stove's snapshot and the bag's counts when that stove reports a change, when
 * the bag changes, or every half second. `BuildingId`, `Inventory` and `OnClose` must be set
 * before the node enters the tree, because `_Ready` reads them, and the handlers added there are
 * removed in `_ExitTree`.
 */
using Godot;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;
using Zalteno.Core.World.Towns;

namespace Zalteno.Core.Client.Inventory;

public sealed partial class StoveScreen : Control
{
    private Label? _statusLabel;
    private Label? _activeLabel;
    private Label? _storageLabel;
    private ProgressBar? _storageBar;
    private Label? _bagLabel;
    private Button? _addLog1;
    private Button? _addStick1;
    private Button? _takeLog1;
    private Button? _takeStick1;
    private Button? _lightBtn;
    private Button? _extinguishBtn;
    /// <summary>
    /// Seconds since the last polled refresh, reset to zero every 0.5 s by `_Process`.
    /// </summary>
    private double _refreshTimer;

    public required int BuildingId { get; init; }
    public required PlayerInventory Inventory { get; init; }
    /// <summary>
    /// Called by the Close button; this control does not free itself on close.
    /// </summary>
    public required System.Action OnClose { get; init; }

    public override void _Ready()
    {
        UiKit.Fill(this);
        // Both this control and the dim backdrop stop mouse input, so clicks don't reach whatever
        // is behind the modal.
        MouseFilter = MouseFilterEnum.Stop;

        var dim = UiKit.Fill(new ColorRect { Color = new Color(0.03f, 0.04f, 0.05f, 0.6f), MouseFilter = MouseFilterEnum.Stop });
        AddChild(dim);

        var postCenter = UiKit.Fill(new CenterContainer());
        AddChild(postCenter);

        var panel = new PanelContainer { CustomMinimumSize = new Vector2(460, 0) };
        panel.AddThemeStyleboxOverride("panel", InventoryTheme.Box(InventoryTheme.Panel, InventoryTheme.PanelEdge, 1, 6));
        postCenter.AddChild(panel);

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 22);
        margin.AddThemeConstantOverride("margin_right", 22);
        margin.AddThemeConstantOverride("margin_top", 18);
        margin.AddThemeConstantOverride("margin_bottom", 18);
        panel.AddChild(margin);

        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 12);
        margin.AddChild(box);

        var head = new HBoxContainer();
        box.AddChild(head);
        var title = InventoryTheme.Text("WOOD STOVE", InventoryTheme.Ink, "InventoryTitle");
        title.AddThemeFontSizeOverride("font_size", 18);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(title);

        var closeBtn = new Button { Text = "Close" };
        closeBtn.Pressed += () => OnClose();
        head.AddChild(closeBtn);

        _statusLabel = InventoryTheme.Text("UNLIT", InventoryTheme.Dim);
        _statusLabel.AddThemeFontSizeOverride("font_size", 14);
        box.AddChild(_statusLabel);

        _activeLabel = InventoryTheme.Text("", InventoryTheme.Ink);
        _activeLabel.AddThemeFontSizeOverride("font_size", 13);
        box.AddChild(_activeLabel);

        _storageLabel = InventoryTheme.Text("Fuel: 0.0 / 20.0 logs", InventoryTheme.Ink);
        _storageLabel.AddThemeFontSizeOverride("font_size", 13);
        box.AddChild(_storageLabel);

        // A `MaxValue` of 20 matches the 20-log capacity hard-coded in `Refresh` and in the
        // initial label text, so a capacity change must update all three.
        _storageBar = new ProgressBar { MinValue = 0, MaxValue = 20, ShowPercentage = false, CustomMinimumSize = new Vector2(0, 10) };
        box.AddChild(_storageBar);

        _bagLabel = InventoryTheme.Text("", InventoryTheme.Dim);
        _bagLabel.AddThemeFontSizeOverride("font_size", 12);
        box.AddChild(_bagLabel);

        var addRow = new HBoxContainer();
        addRow.AddThemeConstantOverride("separation", 8);
        box.AddChild(addRow);
        // If `StoveField.Current` is null, the press does nothing; a successful request shows up
        // through the `Changed` or inventory events, not here.
        _addLog1 = MakeButton("+1 Log", () => StoveField.Current?.RequestAddFuel(BuildingId, "wood_log", 1));
        _addStick1 = MakeButton("+1 Stick", () => StoveField.Current?.RequestAddFuel(BuildingId, "stick", 1));
        addRow.AddChild(_addLog1);
        addRow.AddChild(_addStick1);

        var takeRow = new HBoxContainer();
        takeRow.AddThemeConstantOverride("separation", 8);
        box.AddChild(takeRow);
        _takeLog1 = MakeButton("-1 Log", () => StoveField.Current?.RequestTakeFuel(BuildingId, "wood_log", 1));
        _takeStick1 = MakeButton("-1 Stick", () => StoveField.Current?.RequestTakeFuel(BuildingId, "stick", 1));
        takeRow.AddChild(_takeLog1);
        takeRow.AddChild(_takeStick1);

        var lightRow = new HBoxContainer();
        lightRow.AddThemeConstantOverride("separation", 10);
        box.AddChild(lightRow);
        _lightBtn = MakeButton("Light Stove (1x Matches)", () => StoveField.Current?.RequestLight(BuildingId));
        _extinguishBtn = MakeButton("Extinguish", () => StoveField.Current?.RequestExtinguish(BuildingId));
        lightRow.AddChild(_lightBtn);
        lightRow.AddChild(_extinguishBtn);

        var stove = StoveField.Current;
        // Listens only to the stove that exists now; if there is none, the screen relies on
        // polling and inventory events.
        if (stove is not null) stove.Changed += OnStoveChanged;
        Inventory.Main.Changed += Refresh;

        Refresh();
    }

    public override void _ExitTree()
    {
        var stove = StoveField.Current;
        if (stove is not null) stove.Changed -= OnStoveChanged;
        Inventory.Main.Changed -= Refresh;
    }

    public override void _Process(double delta)
    {
        _refreshTimer += delta;
        // The poll keeps values that may change without an event, such as the active log's
        // remaining time, current on screen.
        if (_refreshTimer < 0.5) return;
        _refreshTimer = 0;
        Refresh();
    }

    /// <summary>
    /// Freeing the node triggers `_ExitTree`, which drops the event handlers.
    /// </summary>
    public void Dismiss() => QueueFree();

    private static Button MakeButton(string text, System.Action onPressed)
    {
        var button = new Button { Text = text, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        button.Pressed += onPressed;
        return button;
    }

    private void OnStoveChanged(int buildingId)
    {
        // `Changed` fires for every building, so changes to other stoves are ignored.
        if (buildingId == BuildingId) Refresh();
    }

    private void Refresh()
    {
        var stove = StoveField.Current;
        // Without a stove, the snapshot falls back to unlit with no fuel and no active log.
        var (lit, fuelLogs, fuelStick, lightRemaining) =
            stove?.GetSnapshot(BuildingId) ?? (false, 0, 0, 0.0);

        // A stick counts as half a log; for example, 3 logs and 5 sticks give 5.5 stored and 14.5
        // space.
        double storedLogs = fuelLogs + fuelStick * 0.5;
        double space = System.Math.Max(0, 20.0 - storedLogs);

        _statusLabel!.Text = lit ? "LIT — Warming the room" : "UNLIT";
        _statusLabel.AddThemeColorOverride("font_color", lit ? InventoryTheme.Warn : InventoryTheme.Dim);

        _activeLabel!.Text = lightRemaining > 0
            ? $"Active log: {FormatDuration(lightRemaining)} remaining (cannot be removed)"
            : "Active log: None";

        _storageLabel!.Text = $"Unburned storage: {storedLogs:0.0} / {20.0:0.0} logs  ({fuelLogs} log(s), {fuelStick} stick(s))";
        _storageBar!.Value = storedLogs;

        int bagLogs = Inventory.Main.CountOf("wood_log");
        int bagSticks = Inventory.Main.CountOf("stick");
        int bagMatches = Inventory.Main.CountOf("matches");
        _bagLabel!.Text = $"In bag: {bagLogs} logs · {bagSticks} sticks · {bagMatches} matches";

        // The small tolerance lets exactly 1.0 or 0.5 of space count despite floating-point error.
        // For example, 19 logs leave 1.0 space and allow one more log; 19 logs plus 1 stick leave
        // 0.5, which allows a stick but not a log.
        _addLog1!.Disabled = bagLogs < 1 || space < 1.0 - 0.000001;
        _addStick1!.Disabled = bagSticks < 1 || space < 0.5 - 0.000001;
        _takeLog1!.Disabled = fuelLogs <= 0;
        _takeStick1!.Disabled = fuelStick <= 0;
        // Lighting needs the stove unlit, at least one match in the bag, and either a burning log
        // or some stored fuel.
        _lightBtn!.Disabled = lit || bagMatches <= 0 || (lightRemaining <= 0 && fuelLogs <= 0 && fuelStick <= 0);
        _extinguishBtn!.Disabled = !lit;
    }

    private static string FormatDuration(double inGameSeconds)
    {
        // Rounds up to whole minutes, through a float cast. For example, 3725 s becomes 63 min and
        // shows "1h 03m", while 90 s becomes 2 min and shows "2m".
        int totalMin = Mathf.CeilToInt((float)(inGameSeconds / 60.0));
        int h = totalMin / 60, m = totalMin % 60;
        return h <= 0 ? $"{m}m" : $"{h}h {m:00}m";
    }
}
