using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Zalteno.Core.Items;

/// <summary>
/// An ordered set of slots holding item stacks. Knows about capacity and stack merging; a slot is just
/// an index here.
/// </summary>
/// <remarks>
/// <para>Mutations are exposed as operations the callers compose (add, remove, sort, resize) rather than
/// as the slot array itself – everything that touches the contents goes through here so nothing moves
/// without <see cref="Changed"/> being raised.</para>
/// </remarks>
public sealed class Inventory(int size, string name = "inventory")
{
    /// <summary>Raised after the contents change.</summary>
    public event Action Changed;

    /// <summary>A name identifying the inventory.</summary>
    public string Name { get; } = name;

    /// <summary>
    /// A negative size gives an empty inventory rather than throwing.
    /// </summary>
    private ItemStack[] _slots = new ItemStack[Mathf.Max(0, size)];

    /// <summary>How many slots exist, some of which may be empty.</summary>
    public int Size { get => _slots.Length; }

    /// <summary>An optional rule about which items may move into which slot. When it is not set, every
    /// slot takes anything.</summary>
    public Func<int, ItemStack, bool> Filter { get; set; }

    /// <summary>A slot's contents, or <c>null</c> for an empty slot. Indexing outside the inventory reads
    /// as empty rather than throwing.</summary>
    public ItemStack this[int index]
    {
        get => IsValid(index) ? _slots[index] : null;
        set
        {
            if (!IsValid(index))
                return;
            // Empty stacks are stored as null, so a slot never holds an empty stack. Writes
            // outside the inventory are ignored and raise no Changed.
            _slots[index] = value is { IsEmpty: false } ? value : null;
            Changed?.Invoke();
        }
    }

    /// <summary>Whether a slot number names a real slot rather than one past either end of the inventory.</summary>
    public bool IsValid(int index) => index >= 0 && index < _slots.Length;

    /// <summary>Slots that currently hold something.</summary>
    public int UsedSlots => _slots.Count(slot => slot != null);

    /// <summary>Slots that are still empty.</summary>
    public int FreeSlots => Size - UsedSlots;

    /// <summary>Weight of everything held.</summary>
    public float TotalWeight => _slots.Sum(slot => slot?.Weight ?? 0f);

    /// <summary>Every non-empty slot, in order.</summary>
    public IEnumerable<ItemStack> Stacks => _slots.Where(slot => slot != null);

    /// <summary>Whether slot <paramref name="index"/> may hold <paramref name="stack"/> under <see cref="Filter"/>.</summary>
    public bool Accepts(int index, ItemStack stack)
        => IsValid(index) && (Filter == null || Filter(index, stack));

    /// <summary>Total amount of an item id, summed across every stack holding it.</summary>
    public int CountOf(string itemId)
        => _slots.Where(slot => slot?.ItemId == itemId).Sum(slot => slot.Count);

    /// <summary>The first slot holding an item id, or <c>-1</c> when there isn't one.</summary>
    public int IndexOf(string itemId) => Array.FindIndex(_slots, slot => slot?.ItemId == itemId);

    /// <summary>
    /// Changes how many slots the inventory has, keeping the ones that fit and handing back whatever
    /// stacks no longer have a home.
    /// </summary>
    public List<ItemStack> Resize(int size)
    {
        // A negative size is treated as zero, which hands back every stack.
        size = Mathf.Max(0, size);
        List<ItemStack> dropped = [];
        // An unchanged size raises no Changed.
        if (size == _slots.Length)
            return dropped;
        ItemStack[] grown = new ItemStack[size];
        for (int i = 0; i < _slots.Length; i++)
        {
            ItemStack stack = _slots[i];
            if (stack == null)
                continue;
            // Stacks keep their index and are not packed into earlier free slots. Going from 5
            // slots to 3 with slot 0 empty and a stack in slot 4 hands that stack back anyway.
            if (i < size)
                grown[i] = stack;
            else
                dropped.Add(stack);
        }
        _slots = grown;
        Changed?.Invoke();
        return dropped;
    }

    /// <summary>
    /// Puts an item into the slots in <c>[from, to)</c> that take it, filling matching stacks before
    /// opening new ones. Whatever does not fit into that range is left in <paramref name="stack"/>, and
    /// its count is returned.
    /// </summary>
    public int Add(ItemStack stack, int from = 0, int to = int.MaxValue)
    {
        // An empty stack adds nothing and raises no Changed.
        if (stack.IsEmpty)
            return 0;
        to = Mathf.Min(to, _slots.Length);
        // Topping up existing stacks comes before opening empty slots, so matching items gather in
        // as few slots as possible.
        if (stack.Definition.Stackable)
        {
            for (int i = from; i < to && !stack.IsEmpty; i++)
            {
                ItemStack slot = _slots[i];
                if (slot != null && slot.CanStackWith(stack) && Accepts(i, stack))
                    slot.Absorb(stack);
            }
        }
        // Each empty slot takes at most MaxStack. With 250 items, a MaxStack of 99 and three empty
        // slots, the slots get 99, 99 and 52.
        for (int i = from; i < to && !stack.IsEmpty; i++)
        {
            if (_slots[i] == null && Accepts(i, stack))
                _slots[i] = stack.Take(Mathf.Min(stack.Count, stack.Definition.MaxStack));
        }
        // This is raised even when nothing fitted.
        Changed?.Invoke();
        // The caller's stack has been drawn down, and this is what is left in it.
        return stack.Count;
    }

    /// <summary>
    /// How many of <paramref name="stack"/> would fit in the whole inventory: free room in matching
    /// stacks plus a full stack for every empty slot that accepts it.
    /// </summary>
    public int RoomFor(ItemStack stack)
    {
        ItemDefinition definition = stack.Definition;
        int room = 0;
        // With a MaxStack of 20, two empty accepting slots and a matching stack holding 15 give 20
        // + 20 + 5 = 45.
        for (int i = 0; i < _slots.Length; i++)
        {
            ItemStack slot = _slots[i];
            if (slot == null)
            {
                if (Accepts(i, stack))
                    room += definition.MaxStack;
            }
            else if (definition.Stackable && slot.CanStackWith(stack))
                room += slot.SpaceLeft;
        }
        return room;
    }

    /// <summary>
    /// Takes up to <paramref name="amount"/> of an item out of wherever it lies across the stacks and
    /// hands back how much was found.
    /// </summary>
    public int Remove(string itemId, int amount)
    {
        int taken = 0;
        // This stops once the amount is met, so an amount of zero or less takes nothing.
        for (int i = 0; i < _slots.Length && taken < amount; i++)
        {
            ItemStack slot = _slots[i];
            if (slot == null || slot.ItemId != itemId)
                continue;
            taken += slot.Take(amount - taken)?.Count ?? 0;
            if (slot.IsEmpty)
                _slots[i] = null;
        }
        // Only raised when something was actually taken.
        if (taken > 0)
            Changed?.Invoke();
        return taken;
    }

    /// <summary>Empties the inventory and gives back the stacks.</summary>
    public List<ItemStack> Clear()
    {
        // The stacks are copied out before the slots are wiped, so the caller still gets them.
        List<ItemStack> removed = [.. Stacks];
        Array.Clear(_slots);
        Changed?.Invoke();
        return removed;
    }

    /// <summary>
    /// Tidies a range of slots in place: empty stacks are discarded, the rest are topped up stack by
    /// stack, grouped by category and name and emptiest-last.
    /// </summary>
    public void Sort(int from, int to)
    {
        from = Mathf.Clamp(from, 0, _slots.Length);
        // The end is clamped to at least the start, so a reversed range sorts nothing.
        to = Mathf.Clamp(to, from, _slots.Length);
        List<ItemStack> range = [];
        for (int i = from; i < to; i++)
        {
            ItemStack stack = _slots[i];
            if (stack == null)
                continue;
            range.Add(stack);
            // The range is emptied and then rewritten from the merged list.
            _slots[i] = null;
        }
        List<ItemStack> merged = [];
        foreach (ItemStack stack in range)
        {
            // Each stack pours into the earliest compatible stack with room, moving on until it is
            // spent or nothing has room.
            ItemStack storage = merged.FirstOrDefault(slot => slot.CanStackWith(stack) && slot.SpaceLeft > 0);
            while (storage != null && !stack.IsEmpty)
            {
                storage.Absorb(stack);
                storage = merged.FirstOrDefault(slot => slot.CanStackWith(stack) && slot.SpaceLeft > 0);
            }
            // A remainder keeps its own entry.
            if (!stack.IsEmpty)
                merged.Add(stack);
        }
        merged.Sort((a, b) =>
        {
            int ordering = a.Definition.Category.CompareTo(b.Definition.Category);
            if (ordering != 0)
                return ordering;
            ordering = string.CompareOrdinal(a.Definition.DisplayName, b.Definition.DisplayName);
            // Stacks with the same name go largest first, so a partial stack sorts after the full
            // ones.
            return ordering == 0 ? b.Count.CompareTo(a.Count) : ordering;
        });
        // Merging never adds entries, so everything fits back in. Each stack goes to the earliest free
        // slot in the range that accepts it (or the earliest free one if none does), and the rest stay empty.
        foreach (ItemStack stack in merged)
        {
            int index = from;
            while (index < to && (_slots[index] != null || !Accepts(index, stack)))
                index++;
            if (index == to)
                index = Array.FindIndex(_slots, from, to - from, slot => slot == null);
            _slots[index] = stack;
        }
        Changed?.Invoke();
    }

    /// <summary>Announces a change made to a stack in place, after dropping stacks that have run dry.</summary>
    public void NotifyChanged()
    {
        Prune();
        Changed?.Invoke();
    }

    /// <summary>Drops stacks that have run dry, for code that decrements a count rather than going through
    /// <see cref="Remove"/> or <see cref="Add"/>.</summary>
    public void Prune()
    {
        // This raises no Changed itself; NotifyChanged wraps it with one.
        for (int i = 0; i < _slots.Length; i++)
        {
            ItemStack stack = _slots[i];
            if (stack is { IsEmpty: true })
                _slots[i] = null;
        }
    }

    /// <summary>A flat array of variants, <c>0</c> for an empty slot, for the save file.</summary>
    public Godot.Collections.Array ToArray()
    {
        Godot.Collections.Array array = [];
        foreach (ItemStack stack in _slots)
            array.Add(stack != null ? stack.ToArray() : Variant.From(0));
        return array;
    }

    /// <summary>Restores slots from a flat array written by <see cref="ToArray"/>. The inventory takes the
    /// array's size, and entries that no longer resolve to an item or that a slot refuses read as empty.</summary>
    public void ApplyArray(Godot.Collections.Array array)
    {
        // A size mismatch replaces the slots outright, and the old stacks are not handed back.
        if (array.Count != _slots.Length)
            _slots = new ItemStack[array.Count];
        for (int i = 0; i < array.Count; i++)
        {
            ItemStack stack = ItemStack.FromVariant(array[i]);
            // Entries that do not resolve, or that the filter refuses, are dropped rather than
            // moved elsewhere.
            _slots[i] = stack != null && Accepts(i, stack) ? stack : null;
        }
        Changed?.Invoke();
    }
}
