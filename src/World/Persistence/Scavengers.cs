using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.World.Persistence;

/// <summary>
/// How likely things left lying around are to be taken, from the world seed
/// and a position alone: pure reads, so every peer agrees on the answer.
/// </summary>
public static class Scavengers
{
	/// <summary>Exposure in the wild: past the last road, past the last town.</summary>
	public const float WildExposure = 0.15f;

	/// <summary>Distance over which exposure fades from full to wild.</summary>
	public const float RoadReach = 300f;

	/// <summary>Daily chance that a loot item at full exposure is taken.</summary>
	public const float LootPerDay = 0.12f;

	/// <summary>The same dial for a vehicle left standing.</summary>
	public const float VehiclePerDay = 0.04f;

	/// <summary>
	/// Metres. Every point in one 32 m square shares the exposure measured at its centre.
	/// </summary>
	private const float CacheSquare = 32f;

	/// <summary>
	/// Measured exposures by square: <see cref="Measure"/> walks every settlement
	/// and road, and the answer depends on nothing else.
	/// </summary>
	private static readonly Dictionary<(int, int), float> _cache = new();
	private static TerrainField _cachedFor;

	/// <summary>Exposure at a point: <see cref="WildExposure"/> by default, full
	/// inside a settlement, and a straight ramp between.</summary>
	public static float Exposure(TerrainField field, Vector3 at)
	{
		// Compared by reference: a new field object clears the cache even if it holds the same
		// world.
		if (!ReferenceEquals(field, _cachedFor))
		{
			_cache.Clear();
			_cachedFor = field;
		}
		// Flooring puts negatives in their own squares. x = 70 gives square 2 with centre 80; x =
		// -1 gives square -1.
		var key = (Mathf.FloorToInt(at.X / CacheSquare), Mathf.FloorToInt(at.Z / CacheSquare));
		if (_cache.TryGetValue(key, out var remembered)) return remembered;
		// Height is ignored; only X and Z matter.
		var measured = Measure(field, new Vector3((key.Item1 + 0.5f) * CacheSquare, 0, (key.Item2 + 0.5f) * CacheSquare));
		_cache[key] = measured;
		return measured;
	}

	/// <summary>Uncached exposure at a point.</summary>
	public static float Measure(TerrainField field, Vector3 at)
	{
		var exposure = WildExposure;
		foreach (var settlement in field.Civil.Settlements)
		{
			var out_ = (float)new Vector2(settlement.X - at.X, settlement.Z - at.Z).Length();
			// Distance is taken from the settlement's edge. Inside it the value is negative and
			// clamps to full exposure.
			exposure = Mathf.Max(exposure, Fade(out_ - settlement.Radius));
		}
		foreach (var road in field.Civil.Roads)
		{
			var nearest = float.MaxValue;
			for (var i = 0; i + 1 < road.Nodes.Length; i++)
				nearest = Mathf.Min(nearest, Road.Project(road.Nodes[i], road.Nodes[i + 1], (float)at.X, (float)at.Z, out _));
			// A road with fewer than two nodes has no segment and is skipped.
			if (nearest < float.MaxValue) exposure = Mathf.Max(exposure, Fade(Mathf.Sqrt(nearest)));
		}
		return exposure;
	}

	/// <summary>
	/// Example: 150 m gives t 0.5 and exposure 0.575. At 300 m or more it is 0.15.
	/// </summary>
	private static float Fade(float metres) =>
		Mathf.Lerp(1f, WildExposure, Mathf.Clamp(metres / RoadReach, 0f, 1f));

	/// <summary>Per-kind multiplier on the taking odds: tools, weapons and
	/// ammunition are taken readily, food and building stock less, stone not at
	/// all.</summary>
	public static float Worth(ItemDefinition item) => item.Category switch
	{
		ItemCategory.Tool or ItemCategory.Weapon or ItemCategory.Ammunition => 1f,
		ItemCategory.Clothing or ItemCategory.Container => 0.8f,
		ItemCategory.Consumable => item.Tags.Contains("food") ? 0.3f : 1f,
		ItemCategory.Resource => item.Tags.Contains("stone") ? 0f : 0.4f,
		ItemCategory.Building => 0.3f,
		_ => 0.6f,
	};

	/// <summary>When the taking fell, if it did at all in
	/// (<paramref name="since"/>, <paramref name="now"/>]: the noon of the first
	/// day whose draw falls under <paramref name="perDay"/>, looking back at most
	/// thirty days.</summary>
	public static double? TakenOn(int seed, uint key, double since, double now, float perDay)
	{
		// A zero or negative chance, or an empty window, is never taken.
		if (perDay <= 0 || now <= since) return null;
		since = Math.Max(since, now - 30 * 86400.0);
		// First day whose noon lies after since. With since 40000 this is day 0, whose noon is
		// 43200.
		for (var day = (long)Math.Floor((since - 43200.0) / 86400.0) + 1; ; day++)
		{
			var noon = day * 86400.0 + 43200.0;
			// Every day up to now was drawn and none fell under perDay.
			if (noon > now) return null;
			// Days whose noon predates `since` lie outside the window.
			if (noon <= since) continue;
			// The draw depends only on seed, key and day, so every peer finds the same day.
			if (Catchup.Unit(seed, key, (uint)day, 23719u) >= perDay) continue;
			return noon;
		}
	}

	/// <summary>Combines an item's key with its position rounded to whole
	/// metres.</summary>
	public static uint KeyOf(string itemId, Vector3 at) =>
		Catchup.Key(itemId) ^ (uint)(Mathf.RoundToInt(at.X) * 73856093) ^ (uint)(Mathf.RoundToInt(at.Z) * 19349663);
}
