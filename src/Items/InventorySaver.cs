using System.Text.Json;
using Godot;

namespace Zalteno.Core.Items;

/// <summary>
/// Writes the player's main pack to a sidecar JSON file so that what you carry
/// survives reloading. A sidecar rather than another entry in world.json, so it is
/// independent of the level file's schema; and independent of the player scene, so
/// every game that reuses the scene gets it too.
///
/// Give PlayerInventory a child InventorySaver (Path = "user://data/inventory.json")
/// and it does the rest: it waits Settle seconds after the last change (a stack may
/// still be mid-shift when the inventory emits), then writes. Crafting and selection
/// changes start the timer too, so they are saved as well. Quitting flushes pending
/// changes.
///
/// Restores the hotbar selection when it enters the tree.
/// </summary>
public sealed partial class InventorySaver : Node
{
    public const string NodeName = "InventorySaver";

    const double Settle = 1.5;

    /// <summary>
    /// The longest a run of changes may go unsaved. A key held on the slider storms
    /// the machine with updates and the settle timer alone would keep postponing the
    /// write; this bounds it.
    /// </summary>
    const double MaxWait = 10.0;

    public required string Path { get; init; }

    PlayerInventory _bag;
    string _lastText = string.Empty;
    /// <summary>
    /// Negative means no write is pending; _Process does nothing until OnChanged arms the timer.
    /// </summary>
    double _settleIn = -1;
    double _waited = 0;

    public override void _Ready()
    {
        _bag ??= GetParentOrNull<PlayerInventory>();
        if (_bag != null)
        {
            _bag.Changed += OnChanged;
            _bag.CraftingChanged += OnChanged;
            _bag.SelectionChanged += OnChanged;
        }
        RestoreSelected();
    }

    public override void _ExitTree()
    {
        if (_bag != null)
        {
            _bag.Changed -= OnChanged;
            _bag.CraftingChanged -= OnChanged;
            _bag.SelectionChanged -= OnChanged;
        }
        Flush();
    }

    public override void _Notification(int what)
    {
        if (what == NotificationWMCloseRequest) Flush();
    }

    public override void _Process(double delta)
    {
        if (_settleIn < 0) return;
        _settleIn -= delta;
        _waited += delta;
        // Later changes never reset _waited, so changes every second keep the settle timer from
        // expiring but still get written 10 seconds after the run began.
        if (_settleIn <= 0 || _waited >= MaxWait) Flush();
    }

    /// <summary>
    /// Write now, if there is anything to write. Public so a game can flush before
    /// loading another level without waiting for the settle timer.
    /// </summary>
    public void Flush()
    {
        _bag ??= GetParentOrNull<PlayerInventory>();
        // The timers are cleared before the early return, so a pending change with nothing to save
        // does not retry every frame.
        _settleIn = -1;
        _waited = 0;
        if (_bag == null || !_bag.HasState || Path.Length == 0) return;

        // The same snapshots feed both the comparison text and the save, so the text matches what
        // was actually written.
        var main = _bag.Main.ToArray();
        var equipment = _bag.Equipment.ToArray();
        var cursor = _bag.Cursor.ToArray();
        var crafting = _bag.SaveCrafting();
        var selected = _bag.Selected;

        // Saving rewrites the file even when nothing changed. Quitting is the
        // common case and it should not write a second copy of the same file.
        var text =
            Json.Stringify(new Godot.Collections.Dictionary
            {
                ["main"] = main,
                ["equipment"] = equipment,
                ["cursor"] = cursor,
                ["crafting"] = crafting,
                ["selected"] = selected
            });
        if (text == _lastText) return;

        // _lastText moves only when the save succeeds, so a failed write is tried again on the
        // next flush instead of being skipped as unchanged.
        if (InventoryFile.Save(Path, main, equipment, cursor, selected, crafting) != null)
            _lastText = text;
    }

    /// <summary>
    /// Read the hotbar selection back into the inventory. Called once from _Ready.
    /// A file that does not exist is not an error; it is a first run.
    /// </summary>
    public void RestoreSelected()
    {
        _bag ??= GetParentOrNull<PlayerInventory>();
        if (_bag == null || Path.Length == 0) return;

        var data = InventoryFile.Load(Path);
        if (data == null) return;

        if (data.TryGetValue("selected", out var v))
            _bag.Selected = Mathf.Clamp((int)v.AsDouble(), 0, 8);
    }

    void OnChanged()
    {
        // Changes made before the inventory has state schedule nothing.
        if (_bag?.HasState == true) _settleIn = Settle;
    }
}
