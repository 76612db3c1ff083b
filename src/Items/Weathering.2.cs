namespace Zalteno.Core.Items;

using System.Linq;
using Godot;

/// <summary>
/// How a thing laid down in the world goes off on its own. Two curves, kept apart:
/// <para>
/// What perishes rots out over <see cref="LifeDays"/> game days; wear is the <b>other</b> curve and
/// keeps its own pace: gear loses condition per day down to a floor.
/// </para>
/// A drop's lifetime is scaled by <see cref="Weathering.LifeShare"/>, so stock from the same source
/// doesn't all rot on the very same day.
/// </summary>
public readonly record struct GroundWeathering(float LifeDays, float WearPerDay, float WearFloor)
{
	/// <summary>Wares that keep whole out in the weather (canned food, medicine, coin): perishing is <em>per item</em>.</summary>
	public static readonly GroundWeathering Lasting = new GroundWeathering(0f, 0f, 0f);

	/// <summary>Game days a perishable stack set out survives (<c>x LifeShare</c> when spawned). 0 = lasting.</summary>
	public float LifeDays { get; init; } = LifeDays;

	/// <summary>Condition lost per game day set out — gear only. 0 = lasting.</summary>
	public float WearPerDay { get; init; } = WearPerDay;

	/// <summary>The condition it settles at after enough days — never all the way to ruin.</summary>
	public float WearFloor { get; init; } = WearFloor;

	/// <summary>Whether these stacks can go off at all.</summary>
	public bool Perishes => LifeDays > 0f;
}

/// <summary>
/// The kind's two curves of a thing set out: wares rot out in days (raw food first, then cooked
/// food), gear wears down to a floor, both overridable by the item's lifetime/wear data.
/// </summary>
public static class Weathering
{
	/// <summary>How far a drop's lifetime may stray either way from its data's value, as a share of it.</summary>
	public const float LifeSpread = 0.25f;

	/// <summary>An item's curves — the kind's, with any data override winning below.</summary>
	public static GroundWeathering Of(ItemDefinition definition)
	{
		GroundWeathering kind = OfKind(definition);
		// Data overrides beat the kind's curve; a negative life becomes 0, which makes the item
		// lasting.
		return kind with
		{
			LifeDays = definition.GroundLifeDays is { } life ? Mathf.Max(0f, life) : kind.LifeDays,
			WearPerDay = definition.GroundWearPerDay ?? kind.WearPerDay
		};
	}

	private static GroundWeathering OfKind(ItemDefinition definition)
	{
		bool Has(string tag)
		{
			return definition.Tags.Contains(tag);
		}
		// What a tin or a sealed drink is good for keeps whole out in the weather.
		if (Has("canned") || Has("drink") || Has("medical"))
		{
			return GroundWeathering.Lasting;
		}
		if (Has("food"))
		{
			if (!Has("raw"))
			{
				// Forage is only checked on non-raw food; raw forage falls to the two-day raw
				// case.
				return Has("forage")
					 // Salad greens wilt where they lie.
					? new GroundWeathering(3f, 0f, 0f)
					 // Cooked food keeps five days.
					: new GroundWeathering(5f, 0f, 0f);
			}
			return new GroundWeathering(2f, 0f, 0f); // Raw meat goes off first.
		}
		// Raw skin and materials go soft slower than food.
		if (Has("hide") || Has("material"))
		{
			return new GroundWeathering(20f, 0f, 0f);
		}
		if (Has("fibre") || Has("cloth"))
		{
			return new GroundWeathering(45f, 0f, 0f);
		}
		// Cut logs darken; everything else (tools, firearms, containers, coin) stays whole as wares.
		if (Has("wood"))
		{
			return new GroundWeathering(90f, 0f, 0f);
		}
		// Gear laid in the open still wears — down to a floor where it stays worth picking up.
		return definition.Category switch
		{
			ItemCategory.Clothing => new GroundWeathering(0f, 1f / 60f, 0.2f),
			ItemCategory.Tool or ItemCategory.Weapon or ItemCategory.Container => new GroundWeathering(0f, 1f / 120f, 0.15f),
			_ => GroundWeathering.Lasting,
		};
	}

	/// <summary>A drop's life-share from its own roll: everything sits at 75–125 % of its data's lifetime, none lasts to the very same day.</summary>
	public static float LifeShare(float roll)
	{
		// Roll 0..1 maps linearly onto 0.75..1.25: roll 0.5 gives 1.0, so a 4-day item rots
		// between day 3 and day 5.
		return 0.75f + Mathf.Clamp(roll, 0f, 1f) * 2f * LifeSpread;
	}

	/// <summary>Whether <paramref name="agedDays"/> is enough for an individually lasting stack to have gone off by now.</summary>
	public static bool HasRotted(GroundWeathering weathering, float agedDays, float lifeShare)
	{
		// A lasting item (LifeDays 0) never rots, whatever its age.
		return weathering.Perishes && agedDays >= weathering.LifeDays * lifeShare;
	}

	/// <summary>Gear's condition after being set out <paramref name="days"/> more, settling at the floor: it only ever goes down.</summary>
	public static float Wear(GroundWeathering weathering, float condition, float days)
	{
		// Gear already at or below the floor is left as it is, so wear never raises a condition up
		// to the floor.
		if (weathering.WearPerDay <= 0f || days <= 0f || condition <= weathering.WearFloor)
		{
			return condition;
		}
		// E.g. clothing at 1.0 after 30 days: 1 − 30/60 = 0.5; after 60 days it stops at the 0.2
		// floor.
		return Mathf.Max(weathering.WearFloor, condition - weathering.WearPerDay * days);
	}
}
