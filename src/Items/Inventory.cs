using Godot;
using System;
using System.Collections.Generic;

namespace Zalteno.Core.Items;

/// <summary>
/// A grid of item slots.
///
/// Slots are addressed by index; a null entry is an empty slot. Indexes are stable, which is what
/// drag-and-drop and equipment slots rely on.
///
/// Every mutation raises Changed AFTER the operation has completed, so a UI repainting on it always
/// sees a consistent state.
/// </summary>
public sealed class Inventory
{
    /// <summary>
    /// Backing storage. Growing or shrinking an inventory swaps the whole array.
    /// </summary>
    private ItemStack[] _slots;

    public Inventory(int size, string name = "inventory")
    {
        // A negative size gives an empty inventory with zero slots rather than throwing.
        _slots = new ItemStack[Mathf.Max(0, size)];
        Name   = name;
    }

    public event Action? Changed;

    /// <summary>
    /// Optional insertion rule: "may this stack go in that slot?" Null means anything goes.
    /// </summary>
    public Func<int, ItemStack, bool>? Filter { get; set; }

    public string Name    { get; }
    public int    Size    => _slots.Length;

    /// <summary>Indexer returns null for an empty or out-of-range slot so callers rarely need IsValid.</summary>
    public ItemStack? this[int index]
    {
        // Out-of-range reads return null, the same as an empty slot.
        get => IsValid(index) ? _slots[index] : null;
        set
        {
            // Out-of-range writes are dropped silently and raise no Changed.
            if (!IsValid(index)) return;
            // An emptied stack is stored as null, so an occupied slot never holds a 0-count stack
            // through this setter.
            _slots[index] = value is { IsEmpty: true } ? null : value;
            Changed?.Invoke();
        }
    }

    public bool IsValid(int index) => index >= 0 && index < _slots.Length;

    /// <summary>How many slots are currently occupied.</summary>
    public int UsedSlots
    {
        get
        {
            int n = 0;
            foreach (ItemStack? stack in _slots) if (stack != null) n++;
            return n;
        }
    }

    public int FreeSlots => Size - UsedSlots;

    public float TotalWeight
    {
        get
        {
            float total = 0;
            foreach (ItemStack? stack in _slots) if (stack != null) total += stack.Weight;
            return total;
        }
    }

    /// <summary>Every occupied slot's stack, in slot order.</summary>
    public IEnumerable<ItemStack> Stacks
    {
        get
        {
            foreach (ItemStack? stack in _slots)
                if (stack != null) yield return stack;
        }
    }

    /// <summary>
    /// Everything equipped, and what it adds up to.
    /// A broken piece still counts its extra slots but adds no armour, warmth or fire resistance.
    /// </summary>
    public (float Armour, float Warmth, float FireResistance, int ExtraSlots) WornTotals()
    {
        float armour = 0, warmth = 0, fire = 0;
        int   extra  = 0;
        foreach (ItemStack? stack in _slots)
        {
            if (stack == null) continue;
            ItemDefinition def = stack.Definition;
            // Extra slots are added before the broken check, so a broken piece still contributes
            // them.
            extra += def.ExtraSlots;
            if (stack.IsBroken) continue;
            armour += def.Armour;
            warmth += def.Warmth;
            fire   += def.FireResistance;
        }
        return (armour, warmth, fire, extra);
    }

    public float WornCarryKg()
    {
        float total = 0;
        // Unlike WornTotals, broken stacks still count here.
        foreach (ItemStack? stack in _slots) if (stack != null) total += stack.Definition.CarryKg;
        return total;
    }

    /// <summary>Filter gate, exposed so dropping and shift-clicking can ask before moving.</summary>
    public bool Accepts(int index, ItemStack stack) => IsValid(index) && (Filter == null || Filter(index, stack));

    // -- Queries -------------------------------------------------------------

    public int CountOf(string itemId)
    {
        int n = 0;
        // Sums across every matching slot, so 5 in one slot and 7 in another gives 12; an absent
        // id gives 0.
        foreach (ItemStack? stack in _slots) if (stack != null && stack.ItemId == itemId) n += stack.Count;
        return n;
    }

    public int IndexOf(string itemId)
    {
        // The first matching slot in index order wins; -1 when nothing matches.
        for (int i = 0; i < _slots.Length; i++)
            if (_slots[i] is { } stack && stack.ItemId == itemId) return i;
        return -1;
    }

    // -- Mutation ------------------------------------------------------------
    //
    // Overflow is REPORTED, never deleted. A change that does not fit comes back to its caller as a
    // count or a list of stacks, and the caller puts it somewhere.

    /// <summary>
    /// Grows or shrinks the inventory, returning whatever cannot stay.
    /// Growing simply widens the array: every existing index stays exactly where it was.
    /// Shrinking trims the END, so anything in a removed slot is evicted and returned rather than
    /// deleted.
    /// </summary>
    public List<ItemStack> Resize(int size)
    {
        size = Mathf.Max(0, size);
        List<ItemStack> evicted = new();

        // An unchanged size returns an empty list and raises no Changed.
        if (size == _slots.Length) return evicted;

        // A fresh array rather than Array.Resize: resizing in place cannot also hand back what it
        // discarded, and the caller needs those stacks to put them somewhere.
        ItemStack?[] resized = new ItemStack?[size];
        for (int i = 0; i < _slots.Length; i++)
        {
            ItemStack? held = _slots[i];
            if (held == null) continue;
            // Example: shrinking 10 slots to 6 keeps slots 0..5 and returns whatever sat in slots
            // 6..9.
            if (i < size) resized[i]    = held;
            else          evicted.Add(held);
        }

        _slots = resized;
        Changed?.Invoke();
        return evicted;
    }

    /// <summary>
    /// Adds as much of the stack as fits and returns the count left over in the caller's stack.
    /// Fills existing partial stacks first, then empty slots, inside from..to.
    /// </summary>
    public int Add(ItemStack stack, int from = 0, int to = int.MaxValue)
    {
        // An empty stack leaves everything alone and raises no Changed.
        if (stack.IsEmpty) return 0;
        // Only the upper bound is clamped, so from must already lie within 0..Size.
        to = Mathf.Min(to, _slots.Length);

        // Partial stacks are topped up before any empty slot is used, so matching items merge
        // rather than spreading over new slots.
        if (stack.Definition.Stackable)
        {
            for (int i = from; i < to && !stack.IsEmpty; i++)
            {
                ItemStack? existing = _slots[i];
                if (existing != null && existing.CanStackWith(stack) && Accepts(i, stack))
                    existing.Absorb(stack);
            }
        }

        for (int i = from; i < to && !stack.IsEmpty; i++)
        {
            if (_slots[i] == null && Accepts(i, stack))
                _slots[i] = stack.Take(Mathf.Min(stack.Count, stack.Definition.MaxStack));
        }

        // Raised even when nothing fitted.
        Changed?.Invoke();
        // Whatever did not fit stays in the caller's stack. 0 means all of it went in.
        return stack.Count;
    }

    /// <summary>How much of a stack would fit right now, without changing anything.</summary>
    public int RoomFor(ItemStack stack)
    {
        ItemDefinition def = stack.Definition;
        int room = 0;
        // Scans every slot, with no from..to range as Add has.
        for (int i = 0; i < _slots.Length; i++)
        {
            ItemStack? held = _slots[i];
            if (held != null)
            {
                // Example: two partial stacks with 3 spaces each plus one accepted empty slot with
                // MaxStack 20 give 26.
                if (def.Stackable && held.CanStackWith(stack)) room += held.SpaceLeft;
            }
            else if (Accepts(i, stack))
                room += def.MaxStack;
        }
        return room;
    }

    /// <summary>Removes up to amount of an item id; returns how many were removed.</summary>
    public int Remove(string itemId, int amount)
    {
        int removed = 0;
        // Stops as soon as amount is reached. An amount of zero or less removes nothing.
        for (int i = 0; i < _slots.Length && removed < amount; i++)
        {
            ItemStack? stack = _slots[i];
            if (stack == null || stack.ItemId != itemId) continue;

            ItemStack? taken = stack.Take(amount - removed);
            // A null Take result counts as nothing removed.
            removed += taken?.Count ?? 0;
            // A stack taken down to zero frees its slot.
            if (stack.IsEmpty) _slots[i] = null;
        }
        if (removed > 0) Changed?.Invoke();
        return removed;
    }

    /// <summary>Empties the inventory and returns what was in it, for spilling onto the ground.</summary>
    public List<ItemStack> Clear()
    {
        List<ItemStack> dropped = new List<ItemStack>();
        // Collected before the array is wiped, since Stacks reads the live slots.
        dropped.AddRange(Stacks);
        Array.Clear(_slots);
        Changed?.Invoke();
        return dropped;
    }

    /// <summary>
    /// Sorts slots in the range, consolidating partial stacks first. Sorting is the one operation
    /// allowed to move slot indexes, so UIs owning a range call this rather than shuffling themselves.
    /// </summary>
    public void Sort(int from, int to)
    {
        // Both ends are clamped and to is never below from, so an out-of-range request sorts an
        // empty range.
        from = Mathf.Clamp(from, 0, _slots.Length);
        to   = Mathf.Clamp(to, from, _slots.Length);

        List<ItemStack> stacks = new List<ItemStack>();
        for (int i = from; i < to; i++)
        {
            ItemStack? stack = _slots[i];
            if (stack == null) continue;
            stacks.Add(stack);                       // same instances, so live GUI references stay valid
            // The range is emptied now so it can be refilled from its start.
            _slots[i] = null;
        }

        // Combine into fewer stacks first.
        List<ItemStack> combined = new List<ItemStack>();
        foreach (ItemStack stack in stacks)
        {
            // Only a target with room qualifies, and the loop keeps looking until the stack is
            // used up or no target is left.
            ItemStack? target = combined.Find(c => c.CanStackWith(stack) && c.SpaceLeft > 0);
            while (target != null && !stack.IsEmpty)
            {
                target.Absorb(stack);
                target = combined.Find(c => c.CanStackWith(stack) && c.SpaceLeft > 0);
            }
            // Any remainder keeps its own place as a separate stack.
            if (!stack.IsEmpty) combined.Add(stack);
        }

        // Order is category, then ordinal display name, then larger counts first.
        combined.Sort((a, b) =>
        {
            int byCategory = a.Definition.Category.CompareTo(b.Definition.Category);
            if (byCategory != 0) return byCategory;
            int byName = string.CompareOrdinal(a.Definition.DisplayName, b.Definition.DisplayName);
            return byName != 0 ? byName : b.Count.CompareTo(a.Count);
        });

        // Combining never yields more stacks than were taken out, so every stack gets a slot: the
        // earliest free one in the range that accepts it, or the earliest free one if none does.
        foreach (ItemStack stack in combined)
        {
            int i = from;
            while (i < to && (_slots[i] != null || !Accepts(i, stack))) i++;
            if (i == to) i = Array.FindIndex(_slots, from, to - from, slot => slot == null);
            _slots[i] = stack;
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Announces an in-place edit the indexer or the mutation methods did not already announce.
    /// </summary>
    public void NotifyChanged()
    {
        // Pruning first means listeners never see 0-count stacks.
        Prune();
        Changed?.Invoke();
    }

    /// <summary>Clears stacks that have emptied so they never linger as 0-count.</summary>
    public void Prune()
    {
        // Raises no Changed of its own; NotifyChanged does that.
        for (int i = 0; i < _slots.Length; i++)
        {
            ItemStack? stack = _slots[i];
            if (stack is { IsEmpty: true }) _slots[i] = null;
        }
    }

    // -- Persistence ---------------------------------------------------------

    /// <summary>
    /// Godot Array rather than System.Collections: an empty slot is written as 0.
    /// </summary>
    public Godot.Collections.Array ToArray()
    {
        Godot.Collections.Array array = new Godot.Collections.Array();
        // Writing 0 for an empty slot keeps the array length equal to Size, so slot positions
        // survive a save.
        foreach (ItemStack? stack in _slots) array.Add(stack == null ? (Variant)0 : stack.ToArray());
        return array;
    }

    public void ApplyArray(Godot.Collections.Array array)
    {
        // The inventory takes the saved length, replacing the slot array when it differs.
        if (array.Count != _slots.Length) _slots = new ItemStack[array.Count];

        for (int i = 0; i < array.Count; i++)
        {
            // A stack the inventory cannot hold is refused here rather than dumped in a wrong slot.
            ItemStack? stack = ItemStack.FromVariant(array[i]);
            // A stack the Filter refuses is dropped here, not returned to any caller.
            _slots[i] = stack != null && Accepts(i, stack) ? stack : null;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Clears any stack whose item id is no longer known. Returns how many were cleared.
    /// </summary>
    public int PruneUnknown()
    {
        int cleared = 0;
        for (int i = 0; i < _slots.Length; i++)
        {
            ItemStack? stack = _slots[i];
            // Only slots whose id ItemDatabase no longer has are cleared.
            if (stack != null && !ItemDatabase.Has(stack.ItemId))
            {
                _slots[i]  = null;
                cleared   += 1;
            }
        }
        if (cleared > 0) Changed?.Invoke();
        return cleared;
    }
}
