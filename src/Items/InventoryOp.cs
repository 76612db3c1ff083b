namespace Zalteno.Core.Items;

/// <summary>One unit of player intent against an inventory. A drag is a <see cref="Move"/>
/// and a hold a <see cref="Split"/>; a shift-click is <see cref="QuickMove"/>, a double-click
/// <see cref="Use"/>, dropping outside the panel <see cref="Drop"/>; <see cref="Sort"/> tidies
/// a container. <see cref="Fire"/> and <see cref="Reload"/> are the held gun acting.</summary>
public enum InventoryOp
{
    /// <summary>
    /// Move is value 0, so an unset op reads as a move, not as a no-op.
    /// </summary>
    Move,
    Split,
    QuickMove,
    Use,
    Drop,
    Sort,
    Fire,
    Reload,
}
