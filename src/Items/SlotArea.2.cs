namespace Zalteno.Core.Items;

/// <summary>Which inventory area a slot belongs to. Numeric order is
/// network order: Main 0, Equipment 1, Cursor 2.</summary>
public enum SlotArea
{
    /// <summary>
    /// New areas must append, because inserting one would change the network numbers.
    /// </summary>
    Main,
    Equipment,
    Cursor,
}
