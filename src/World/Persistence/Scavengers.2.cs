using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.World.Persistence;

/// <summary>
/// How exposed a place is to scavengers while the world runs unwatched, and what they
/// take. Exposure is one in and next to settlements and along roads, and fades to
/// <see cref="WildExposure"/> over <see cref="RoadReach"/> metres; <see cref="LootPerDay"/>
/// and <see cref="VehiclePerDay"/> are the daily take rates.
/// </summary>
public static class Scavengers
{
    /// <summary>
    /// Exposure in the wild, far from any settlement or road. Above zero: nowhere is
    /// quite a strongbox.
    /// </summary>
    public const float WildExposure = 0.15f;

    /// <summary>
    /// The reach of a settlement's edge or a road, in metres - past it a place is the
    /// wild's. Inside it exposure rises towards one.
    /// </summary>
    public const float RoadReach = 300.0f;

    /// <summary>The daily take rate for loose loot.</summary>
    public const float LootPerDay = 0.12f;

    /// <summary>The daily take rate for vehicles.</summary>
    public const float VehiclePerDay = 0.04f;

    /// <summary>Side, in metres, of the square that shares one cached exposure.</summary>
    private const float CacheSquare = 32.0f;

    /// <summary>
    /// Shared by every caller. Only one field's exposures are held at a time.
    /// </summary>
    private static TerrainField _cachedFor;
    private static readonly Dictionary<(int, int), float> _cache = [];

    /// <summary>
    /// The exposure at `at`, measured once per <see cref="CacheSquare"/> square at its
    /// centre and kept until a different field is asked about.
    /// </summary>
    public static float Exposure(TerrainField field, Vector3 at)
    {
        // Compared by reference: a different field object clears the cache even if it holds the
        // same world.
        if (!ReferenceEquals(field, _cachedFor))
        {
            _cache.Clear();
            _cachedFor = field;
        }
        (int, int) cell = (Mathf.FloorToInt(at.X / CacheSquare), Mathf.FloorToInt(at.Z / CacheSquare));
        if (_cache.TryGetValue(cell, out float cached))
        {
            return cached;
        }
        // Measured at the square's centre. For x = 70, the square is 2 and the centre is 80. For x
        // = -5, flooring gives square -1 and centre -16.
        float exposure = Measure(field, new Vector3((cell.Item1 + 0.5f) * CacheSquare, 0.0f, (cell.Item2 + 0.5f) * CacheSquare));
        _cache[cell] = exposure;
        return exposure;
    }

    /// <summary>The strongest claim any settlement or road has on `at`.</summary>
    public static float Measure(TerrainField field, Vector3 at)
    {
        // Starting at the wild floor means the result is never below 0.15.
        float here = WildExposure;

        // The strongest claim wins - a place near several settlements or roads takes
        // the closest.
        foreach (Settlement settlement in field.Civil.Settlements)
        {
            float distance = new Vector2(settlement.X - at.X, settlement.Z - at.Z).Length();
            // Distance is measured from the settlement's edge on the ground plane. Inside the
            // radius it goes negative, which clamps to full exposure.
            here = Mathf.Max(here, Fade(distance - settlement.Radius));
        }
        foreach (Road road in field.Civil.Roads)
        {
            // Stays at MaxValue for a road with fewer than two nodes, which is then skipped.
            float reach = float.MaxValue;
            for (int i = 0; i + 1 < road.Nodes.Length; i++)
            {
                // Squared distance to the nearest point of this span.
                reach = Mathf.Min(reach, Road.Project(road.Nodes[i], road.Nodes[i + 1], at.X, at.Z, out _));
            }
            if (reach < float.MaxValue)
            {
                // Fade takes metres, hence the root. At 150 m this gives Lerp(1, 0.15, 0.5) =
                // 0.575.
                here = Mathf.Max(here, Fade(Mathf.Sqrt(reach)));
            }
        }
        return here;
    }

    /// <summary>
    /// How much a scavenger wants an item, from zero to one: tools, weapons and
    /// ammunition most, clothing and containers next, food and raw resources little,
    /// and stone not at all.
    /// </summary>
    public static float Worth(ItemDefinition item) => item.Category switch
    {
        ItemCategory.Tool or ItemCategory.Weapon or ItemCategory.Ammunition => 1.0f,
        ItemCategory.Clothing or ItemCategory.Container => 0.8f,
        ItemCategory.Consumable when item.Tags.Contains("food") => 0.3f,
        ItemCategory.Consumable => 1.0f,
        ItemCategory.Resource when item.Tags.Contains("stone") => 0.0f,
        ItemCategory.Resource => 0.4f,
        ItemCategory.Building => 0.3f,
        _ => 0.6f,
    };

    /// <summary>The moment a decided loss first fell after `since` and at or before `now`, or null.</summary>
    public static double? TakenOn(int seed, uint key, double since, double now, float perDay)
    {
        // No rate or no elapsed time means no loss.
        if (perDay <= 0.0f || now <= since)
        {
            return null;
        }
        // A catch-up looks back at most thirty days.
        double first = System.Math.Max(since, now - 2592000.0);
        // Rolls fall at noon of each day (43200 s into 86400). This picks the first noon strictly
        // after `first`. For first = 100000, that is day 1 at 129600.
        long day = (long)System.Math.Floor((first - 43200.0) / 86400.0) + 1;
        while (true)
        {
            double at = day * 86400.0 + 43200.0;
            if (at > now)
            {
                return null;
            }
            // The roll's inputs are only seed, key and the day number, never the window's ends.
            // The loop runs at most about thirty-one times.
            if (at > first && Catchup.Unit(seed, key, (uint)day, 23719u) < perDay)
            {
                return at;
            }
            day++;
        }
    }

    /// <summary>Who a decided loss is rolled for - the item and the cell, never a position.</summary>
    public static uint KeyOf(string itemId, Vector3 at)
    {
        // X and Z are rounded to whole metres and Y is left out. An item nudged within the same
        // metre, or lifted, keeps its key.
        return Catchup.Key(itemId) ^ (uint)(Mathf.RoundToInt(at.X) * 73856093)
            ^ (uint)(Mathf.RoundToInt(at.Z) * 19349663);
    }

    /// <summary>One at distance zero, fading to <see cref="WildExposure"/> at <see cref="RoadReach"/> metres.</summary>
    private static float Fade(float metres) => Mathf.Lerp(1.0f, WildExposure,
        Mathf.Clamp(metres / RoadReach, 0.0f, 1.0f));
}
