using System.Linq;
using Godot;

namespace Zalteno.Core.Items;

/// <summary>
/// How an item ages while it's left on the ground, all in world days.
/// </summary>
/// <remarks>
/// <para>Two halves.</para>
/// <para><b><see cref="LifeDays"/></b> decides whether an item spoils at all and, if it
/// does, how related ones are staggered. A raw fish has a shorter life than a
/// hardboiled egg; a bandage never goes off.</para>
/// <para><see cref="WearPerDay"/> is the other one, per day on the ground. Worn and
/// carried items never take it — only the ground.</para>
/// <para>Every value here is a default by category and tag,
/// overridable on an item record, so adding an item never
/// means editing this file.</para>
/// </remarks>
public readonly record struct GroundWeathering(float LifeDays, float WearPerDay, float WearFloor)
{
    /// <summary>How many days a stack can lie on the ground before it rots.
    /// Zero or less never rots.</summary>
    public float LifeDays { get; init; } = LifeDays;

    /// <summary>Condition lost per day on the ground, until <see cref="WearFloor"/>. Zero never wears.</summary>
    public float WearPerDay { get; init; } = WearPerDay;

    /// <summary>Below this its condition stops falling: lying in a storm ruins a jacket, it doesn't bin it.</summary>
    public float WearFloor { get; init; } = WearFloor;

    /// <summary>Whether this kind rots at all.</summary>
    public bool Perishes => LifeDays > 0f;

    /// <summary>No rot and no wear: the fallback for anything without a rule.</summary>
    public static readonly GroundWeathering Lasting = new(0f, 0f, 0f);
}

public static class Weathering
{
    /// <summary>How far an item's own clock differs from its kind's: one stack of fish
    /// goes off a day earlier or later than another.</summary>
    public const float LifeSpread = 0.25f;

    /// <summary>An item's life, resolved: its definition's override if it has one, its
    /// category/tag default otherwise.</summary>
    public static GroundWeathering Of(ItemDefinition definition)
    {
        var baseline = OfKind(definition);
        // A negative life override becomes 0, which never rots. The wear override is taken as
        // given, and the floor always comes from the kind.
        float lifeDays = definition.GroundLifeDays is { } life
            ? Mathf.Max(0f, life)
            : baseline.LifeDays;
        float perDay = definition.GroundWearPerDay ?? baseline.WearPerDay;
        return baseline with { LifeDays = lifeDays, WearPerDay = perDay };
    }

    /// <summary>Perishable food in days, hides, fabrics and wood in more days;
    /// canned, drink and medical goods keep indefinitely (0). Wear: clothing, tools,
    /// weapons and containers wear down on the ground, everything else doesn't age.</summary>
    private static GroundWeathering OfKind(ItemDefinition definition)
    {
        // The first match wins, and tags beat category. Canned food never rots, raw forage rots in
        // 2 days, and a clothing item tagged cloth rots in 45 days without wearing.
        bool Has(string tag) => definition.Tags.Contains(tag);
        if (Has("canned") || Has("drink") || Has("medical"))
            return GroundWeathering.Lasting;
        if (Has("food"))
        {
            return Has("raw") ? new(2f, 0f, 0f)
                : Has("forage") ? new(3f, 0f, 0f)
                : new(5f, 0f, 0f);
        }
        if (Has("hide") || Has("material"))
            return new(20f, 0f, 0f);
        if (Has("fibre") || Has("cloth"))
            return new(45f, 0f, 0f);
        if (Has("wood"))
            return new(90f, 0f, 0f);
        // From condition 1, clothing reaches its 0.2 floor after 48 days. Tools, weapons and
        // containers reach 0.15 after 102 days.
        return definition.Category switch
        {
            ItemCategory.Clothing   => new(0f, 1f / 60f, 0.2f),
            ItemCategory.Tool       => new(0f, 1f / 120f, 0.15f),
            ItemCategory.Weapon     => new(0f, 1f / 120f, 0.15f),
            ItemCategory.Container  => new(0f, 1f / 120f, 0.15f),
            _ => GroundWeathering.Lasting,                         // never ages
        };
    }

    /// <summary>
    /// Life with <see cref="LifeSpread"/> either side, from a 0-1 <c>roll</c>, as a
    /// fraction rather than days.
    /// </summary>
    public static float LifeShare(float roll) =>
        1f + (Mathf.Clamp(roll, 0f, 1f) * 2f - 1f) * LifeSpread;

    /// <summary>
    /// Whether a stack of this kind has spoiled. The threshold is the item's life pulled in
    /// or out by its own fraction, so stacks of one kind rot a little apart instead of all
    /// at once.
    /// </summary>
    public static bool HasRotted(GroundWeathering weathering, float agedDays, float lifeShare)
    {
        // A kind that never rots stays unrotted however long it lies.
        if (!weathering.Perishes)
            return false;
        // LifeShare spans 0.75 to 1.25, so raw food with a 2-day life rots between 1.5 and 2.5
        // days. A roll of 0 gives 1.5.
        return agedDays >= weathering.LifeDays * lifeShare;
    }

    /// <summary>
    /// The condition a stack has today after <c>days</c> lying on the ground from a start
    /// of <c>condition</c>, never below the kind's <see cref="GroundWeathering.WearFloor"/>.
    /// A stack that starts below the floor keeps its reading rather than being raised to it.
    /// Taking the start as a parameter rather than reading the live condition is what keeps
    /// this arithmetic rather than accumulation: reading whenever, as often as a UI asks,
    /// gives the same answer as the day it was left.
    /// </summary>
    public static float Wear(GroundWeathering weathering, float condition, float days)
    {
        // With no wear rate, no elapsed time, or a start already at or below the floor, the start
        // is returned unchanged.
        if (weathering.WearPerDay <= 0f || days <= 0f || condition <= weathering.WearFloor)
            return condition;
        // Clothing that starts at 0.9 reads 0.9 - 0.5 = 0.4 after 30 days. After 60 days it would
        // be -0.1, so the 0.2 floor holds.
        return Mathf.Max(weathering.WearFloor, condition - weathering.WearPerDay * days);
    }
}
