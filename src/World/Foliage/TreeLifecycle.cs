using Godot;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// How a tree's afterlife reads: what a cell grew back as, and what it has become.
/// </summary>
/// <remarks>
/// A tree that was chopped down leaves a stump for three days, then regrows as a sapling
/// for five, young for ten, and grown thereafter. A tree that was never felled instead
/// rolls its stage from the forest stand's age: a young stand holds more saplings, an old
/// one more elders.
/// </remarks>
public static class TreeLifecycle
{
	/// <summary>Seconds in a day.</summary>
	public const double SecondsPerDay = 86400.0;

	/// <summary>Days a felled tree stays a stump.</summary>
	public const double StumpDays = 3.0;

	/// <summary>
	/// Counted after the stump days, so saplings last from day 3 to day 8.
	/// </summary>
	public const double SaplingDays = 5.0;

	/// <summary>
	/// Counted after the sapling days, so young trees last from day 8 to day 18. Full regrowth
	/// takes 18 days, or 1,555,200 s.
	/// </summary>
	public const double YoungDays = 10.0;

	/// <summary>
	/// 0.5 and 1 fall in StageOf's Sapling and Young bands, so a capped tree reads as the growth it
	/// was capped at.
	/// </summary>
	const float RegrownSaplingScale = 0.5f;

	const float RegrownYoungScale = 1f;

	/// <summary>
	/// The tallest scale a rolled tree reaches.
	/// </summary>
	public const float MaxScale = 3.2f;

	/// <summary>The full cycle, in seconds of world time.</summary>
	public static double RegrowthSeconds => (StumpDays + SaplingDays + YoungDays) * SecondsPerDay;

	/// <summary>What an age of absence has made of a felled tree.</summary>
	public static TreeGrowth GrowthAt(double ageSeconds)
	{
		var days = ageSeconds / SecondsPerDay;
		if (days < StumpDays)
			return TreeGrowth.Stump;
		if (days < StumpDays + SaplingDays)
			return TreeGrowth.Sapling;
		// For example, 10 days after felling gives Young.
		return days < StumpDays + SaplingDays + YoungDays ? TreeGrowth.Young : TreeGrowth.Grown;
	}

	/// <summary>
	/// The size a regrowing cell may reach: saplings and young trees are capped, grown and
	/// wild ones keep their natural scale.
	/// </summary>
	public static float RegrownScale(float naturalScale, TreeGrowth growth) => growth switch
	{
		TreeGrowth.Sapling => Mathf.Min(naturalScale, RegrownSaplingScale),
		TreeGrowth.Young => Mathf.Min(naturalScale, RegrownYoungScale),
		_ => naturalScale,
	};

	/// <summary>The stage a scale reads as.</summary>
	public static TreeStage StageOf(float scale)
	{
		// These bands enclose RollStage's ranges: sapling 0.35–0.6, young 0.8–1.3, mature 1.5–2.2,
		// elder 2.4–3.2. A rolled scale therefore reads back as its rolled stage.
		if (scale < 0.7f)
			return TreeStage.Sapling;
		if (scale < 1.4f)
			return TreeStage.Young;
		return scale < 2.3f ? TreeStage.Mature : TreeStage.Elder;
	}

	/// <summary>
	/// A fresh cell's age: roll in [0,1) spread across the stages so a new forest
	/// looks like a later one already decades old — most trees mature, a few
	/// elders, the odd sapling. Returns the stage and its grown scale.
	/// </summary>
	public static (TreeStage Stage, float Scale) RollStage(float roll, float age = 0.5f)
	{
		age = Mathf.Clamp(age, 0f, 1f);
		// At age 0.5 the cuts fall at 0.20, 0.47 and 0.885, so 11.5% of trees are elders. Age 0
		// gives 1% elders and age 1 gives 22%.
		var saplingCut = Mathf.Lerp(0.34f, 0.06f, age);
		var youngCut = saplingCut + Mathf.Lerp(0.40f, 0.14f, age);
		var matureCut = youngCut + Mathf.Lerp(0.25f, 0.58f, age);
		if (roll < saplingCut)
			return (TreeStage.Sapling, Mathf.Lerp(0.35f, 0.6f, roll / saplingCut));
		if (roll < youngCut)
			return (TreeStage.Young, Mathf.Lerp(0.8f, 1.3f, (roll - saplingCut) / (youngCut - saplingCut)));
		if (roll < matureCut)
			return (TreeStage.Mature, Mathf.Lerp(1.5f, 2.2f, (roll - youngCut) / (matureCut - youngCut)));
		// matureCut never exceeds 0.99 after the clamp, so the divisor stays positive.
		var t = (roll - matureCut) / (1f - matureCut);
		// Squaring bunches elders near 2.4. For example, t = 0.5 gives 2.6.
		return (TreeStage.Elder, Mathf.Lerp(2.4f, MaxScale, t * t));
	}

	/// <summary>
	/// The stage a healthy tree grows toward over one span. A tree grows from
	/// <see cref="TreeStage.Sapling"/> to <see cref="TreeStage.Young"/>,
	/// to <see cref="TreeStage.Mature"/>, then <see cref="TreeStage.Elder"/>;
	/// an elder tree's next step is death.
	/// </summary>
	public static TreeStage NextStage(TreeStage stage) => stage switch
	{
		TreeStage.Sapling => TreeStage.Young,
		TreeStage.Young => TreeStage.Mature,
		TreeStage.Mature => TreeStage.Elder,
		_ => TreeStage.Dead,
	};

	/// <summary>
	/// The grown scale a stage implies. Saplings and young trees have fixed scales; mature and
	/// elder trees keep <paramref name="naturalScale"/> when it lies in their range; a dead tree
	/// shrinks a mature-sized scale.
	/// </summary>
	public static float ScaleFor(TreeStage stage, float naturalScale = 1.8f) => stage switch
	{
		TreeStage.Sapling => 0.5f,
		TreeStage.Young => 1f,
		TreeStage.Mature => naturalScale >= 1.4f && naturalScale < 2.3f ? naturalScale : 1.8f,
		TreeStage.Elder => naturalScale >= 2.3f ? naturalScale : 2.6f,
		TreeStage.Dead => (naturalScale >= 1.4f && naturalScale < 2.3f ? naturalScale : 1.8f) * 0.7f,
		_ => naturalScale,
	};

	/// <summary>The plain name of a stage.</summary>
	public static string StageName(TreeStage stage) => stage switch
	{
		TreeStage.Sapling => "Sapling",
		TreeStage.Young => "Young",
		TreeStage.Mature => "Mature",
		TreeStage.Elder => "Elder",
		TreeStage.Dead => "Dead",
		_ => "Tree",
	};

	/// <summary>The name a tree is shown by: its species, qualified by its stage.</summary>
	public static string DisplayName(TreeStage stage, int meshIndex)
	{
		// Dead meshes 10–19, and any index outside the known ranges, name no species.
		var species = meshIndex switch
		{
			>= 0 and <= 4 => "Birch",
			>= 5 and <= 9 => "Maple",
			>= 20 and <= 22 => "Fir",
			>= 23 and <= 25 => "Pine",
			_ => "Dead Tree",
		};
		// Either a recorded death or a dead mesh makes the name dead, and "Dead Tree" is never
		// doubled.
		if (stage == TreeStage.Dead || TreeMaterial.IsDead(meshIndex))
			return species == "Dead Tree" ? "Dead Tree" : "Dead " + species;
		return stage switch
		{
			TreeStage.Sapling => species + " Sapling",
			TreeStage.Young => "Young " + species,
			TreeStage.Mature => species + " Tree",
			TreeStage.Elder => "Elder " + species,
			_ => species,
		};
	}

};
