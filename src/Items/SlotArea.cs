namespace Zalteno.Core.Items;

public static class SlotAreaExtensions
{
    /// <summary>
    /// Only the two storage areas, a chest and the personal store, count as an open store.
    /// </summary>
    public static bool IsStore(this SlotArea area) =>
        area is SlotArea.Chest or SlotArea.PersonalStore;
}

public readonly record struct SlotRef(SlotArea Area, int Index)
{
    /// <summary>
    /// The cursor holds a single place, so its index is always 0.
    /// </summary>
    public static readonly SlotRef Cursor = new(SlotArea.Cursor, 0);

    public static SlotRef Main(int index) => new(SlotArea.Main, index);

    public static SlotRef Equipment(int index) => new(SlotArea.Equipment, index);

    public static SlotRef Equipment(EquipSlot slot) => new(SlotArea.Equipment, EquipmentLayout.IndexOf(slot));

    /// <summary>
    /// A negative index means no slot, as Equipment(EquipSlot) gives for a slot the layout lacks.
    /// </summary>
    public bool IsValid => Index >= 0;

    public override string ToString() => $"{Area}[{Index}]";
}
