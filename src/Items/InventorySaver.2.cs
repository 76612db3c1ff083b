using Godot;
using Zalteno.Core.Determinism;

namespace Zalteno.Core.Items;

/// <summary>
/// Writes one player's inventory to disk once changes settle, and again when the node leaves the tree
/// or the window is asked to close.
/// </summary>
/// <remarks>
/// <para>Writes are gated on the saved text changing, not on the inventory being non-empty, so clearing
/// an inventory is a change and is written too.</para>
/// </remarks>
public sealed partial class InventorySaver : Node
{
    public const string NodeName = "InventorySaver";

    /// <summary>Seconds of quiet before a pending write lands, so a burst of moves is one write.</summary>
    private const double Settle = 1.5;

    /// <summary>A stream of moves resets the settle timer, so it would never fire on its own; this caps
    /// how long a change can sit unsaved.</summary>
    private const double MaxWait = 10.0;

    /// <summary>Path of the save file.</summary>
    public required string Path { get; init; }

    private PlayerInventory _bag;
    /// <summary>
    /// Starts empty, so the first flush with state always writes.
    /// </summary>
    private string _lastText = "";
    /// <summary>
    /// A negative value means no write is pending.
    /// </summary>
    private double _settleIn = -1d;
    /// <summary>
    /// Counts up only while a write is pending. A new change does not reset it, so it measures time
    /// since the first unsaved change.
    /// </summary>
    private double _waited;

    public override void _Ready()
    {
        _bag = GetParent<PlayerInventory>();
        _bag.Changed += OnChanged;
        // Crafting changes are saved like any other change.
        _bag.CraftingChanged += OnChanged;
    }

    public override void _ExitTree()
    {
        if (_bag != null)
        {
            _bag.Changed -= OnChanged;
            _bag.CraftingChanged -= OnChanged;
        }
        // Leaving the tree writes whatever is pending.
        Flush();
    }

    public override void _Notification(int what)
    {
        // When the window is asked to close, so quitting keeps the latest inventory.
        if (what == NotificationWMCloseRequest)
            Flush();
    }

    public override void _Process(double delta)
    {
        if (_settleIn < 0)
            return;
        _settleIn -= delta;
        _waited += delta;
        // With a change every second the settle timer never runs out, and the write lands at 10
        // seconds.
        if (_settleIn <= 0 || _waited >= MaxWait)
            Flush();
    }

    /// <summary>Writes right now, if the contents differ from the last write.</summary>
    public void Flush()
    {
        // Pending state is cleared before the state check, so a bag without state drops its
        // pending write.
        _settleIn = -1;
        _waited = 0;
        if (_bag is not { HasState: true })
            return;
        Godot.Collections.Array main = _bag.SaveMain();
        Godot.Collections.Array worn = _bag.Equipment.ToArray();
        // The cursor stack too, so an item picked up but not yet placed is saved.
        Godot.Collections.Array held = _bag.Cursor.ToArray();
        // The crafting grid and hotbar slot too, so a save does not reset them to empty and 0.
        Godot.Collections.Array crafting = _bag.SaveCrafting();
        int selected = _bag.Selected;

        // Compared as text, so reorganising without changing anything writes nothing.
        string text = Json.Stringify(new Godot.Collections.Array { main, worn, held, crafting, selected });
        if (text == _lastText)
            return;
        // A failed save leaves the last text alone, so the next flush tries again.
        if (InventoryFile.Save(Path, main, worn, held, selected, crafting) == null)
            return;
        _lastText = text;
    }

    private void OnChanged()
    {
        // Changes made before the bag has state schedule nothing.
        if (_bag is { HasState: true })
            _settleIn = Settle;
    }
}
