using Godot;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// LeafSplashes: the clustered water spots tapping on a floor under the wet
/// canopy of a rain-soaked wood. The patch size, the water falling on it per
/// second, where each spot lands, the toned-down strength of one spot, the
/// frame-time accounting that keeps the count right at any frame rate - and
/// that saplings shed none of these spots.
/// </summary>
public static class LeafSplashTests
{
	/// <summary>
	/// All six checks join the suite under names that spell out the expected numbers, so a failing
	/// name already says which rule broke.
	/// </summary>
	public static void Register(SelfTest.Suite suite)
	{
		suite.Test("crown radius: 12 m -> 2 m, 3 m -> 1 m floor, grows with height",
			CrownRadiusBehavior);

		suite.Test("landings per second: 0 below threshold, rises with leafFall, clamped radius factor, exact value",
			LandingsPerSecondBehavior);

		suite.Test("landing point: uniform disc, zero carry on centre at u1=0, downwind displacement limited by radius, ignores carry Y",
			LandingPointBehavior);

		suite.Test("strength: 0.10 at 0, 0.20 at 1, clamped outside 0..1",
			StrengthBehavior);

		suite.Test("take: frame rate accumulation, fraction carries, max cap drops excess, non-positive returns 0 unchanged",
			TakeBehavior);

		suite.Test("sapling: thinner leaf, sheds nothing; a grown tree keeps its full crown",
			SaplingLeafBehavior);
	}

	/// <summary>
	/// A birch at <paramref name="scale"/>, everything else at its default: the
	/// tree's own leaf, and by extension its splash, come from scale alone.
	/// </summary>
	private static Zalteno.Core.World.Foliage.TreePlacement Birch(float scale) =>
		new(new Zalteno.Core.World.Foliage.TreeId(1, 2),
			Vector3.Zero, 0, 0f, scale, (1f, 1f, 1f), 1f, 0f);

	/// <summary>
	/// A sapling sheds nothing into ripples, whatever the season, and carries a
	/// thinner leaf than a grown tree. A tree above the sapling threshold keeps
	/// its full crown.
	/// </summary>
	private static void SaplingLeafBehavior()
	{
		// Only the scale differs between these three. Any change in Stage or LeafThinning
		// therefore comes from scale alone.
		var sapling = Birch(0.5f);
		var mature = Birch(1f);
		var old = Birch(1.8f);

		SelfTest.Assert.Equal(Zalteno.Core.World.Foliage.TreeStage.Sapling, sapling.Stage,
			"scale 0.5 is a sapling");
		SelfTest.Assert.False(sapling.HasLeaves,
			"a sapling never sheds leaves, whatever the season");

		// Thinner, not gone: the tree still carries part of its leaf.
		SelfTest.Assert.True(sapling.LeafThinning > 0f && sapling.LeafThinning < 1f,
			"a sapling goes without part of its leaf, not all of it");

		// Both are exactly 0, so the sapling cut lies somewhere between scale 0.5 and 1.
		SelfTest.Assert.Equal(0f, mature.LeafThinning, "a young tree keeps its full crown");
		SelfTest.Assert.Equal(0f, old.LeafThinning, "a mature tree keeps its full crown");
	}

	private static void CrownRadiusBehavior()
	{
		// The classic 12 m tree.
		SelfTest.Assert.Equal(2f, LeafSplashes.CrownRadius(12f), "12 m tree -> 2 m crown radius");

		// The floor: a young tree's crown never shrinks below 1 m.
		SelfTest.Assert.Equal(1f, LeafSplashes.CrownRadius(3f), "3 m sapling -> 1 m floor");
		// Zero and negative heights still give the 1 m floor, never 0 or a negative radius.
		SelfTest.Assert.Equal(1f, LeafSplashes.CrownRadius(0f), "0 m height -> 1 m floor");
		SelfTest.Assert.Equal(1f, LeafSplashes.CrownRadius(-6f), "negative height -> 1 m floor");

		// Grows with height (above the floor).
		float h6 = LeafSplashes.CrownRadius(6f);
		float h12 = LeafSplashes.CrownRadius(12f);
		float h18 = LeafSplashes.CrownRadius(18f);
		float h24 = LeafSplashes.CrownRadius(24f);
		// Strictly rising, even though 6 m already sits on the floor: 6 / 6 = 1, so the formula
		// and the floor meet exactly at 6 m.
		SelfTest.Assert.True(h6 < h12 && h12 < h18 && h18 < h24, "crown radius grows with height");

		// Exact values: height / 6, floored at 1 m.
		SelfTest.Assert.Equal(1f, h6, "6 m tree -> 1 m");
		SelfTest.Assert.Equal(2f, h12, "12 m tree -> 2 m");
		SelfTest.Assert.Equal(3f, h18, "18 m tree -> 3 m");
		SelfTest.Assert.Equal(4f, h24, "24 m tree -> 4 m");
	}

	/// <summary>
	/// The noise floor counts 0.01 itself as below it, so only leafFall strictly above 0.01 gives
	/// landings. A radius of 0 or less also gives 0, before any clamping.
	/// </summary>
	private static void LandingsPerSecondBehavior()
	{
		// Below the noise floor: 0 regardless of how big the crown is.
		SelfTest.Assert.Equal(0f, LeafSplashes.LandingsPerSecond(0.01f, 4f), "0 when leafFall is 0.01");
		SelfTest.Assert.Equal(0f, LeafSplashes.LandingsPerSecond(0.005f, 4f), "0 when leafFall is below 0.01");
		SelfTest.Assert.Equal(0f, LeafSplashes.LandingsPerSecond(0f, 4f), "0 when leafFall is 0");
		SelfTest.Assert.Equal(0f, LeafSplashes.LandingsPerSecond(-0.5f, 4f), "0 when leafFall is negative");

		// Radius 0 or below: 0 regardless of leafFall.
		SelfTest.Assert.Equal(0f, LeafSplashes.LandingsPerSecond(0.5f, 0f), "0 when radius is 0");
		SelfTest.Assert.Equal(0f, LeafSplashes.LandingsPerSecond(0.5f, -2f), "0 when radius is negative");

		// Rises with leafFall, same crown.
		const float radius = 4f;
		// Same radius throughout, so only leafFall moves the result: 3 * 0.2 * 2 = 1.2, then 3.0,
		// then 4.8.
		float low = LeafSplashes.LandingsPerSecond(0.2f, radius);
		float mid = LeafSplashes.LandingsPerSecond(0.5f, radius);
		float high = LeafSplashes.LandingsPerSecond(0.8f, radius);
		SelfTest.Assert.True(low < mid && mid < high, "landings per second rises with leafFall");

		// Clamping the radius factor: the formula is 3 * leafFall * clamp(0.5 * radius, 0.5, 2.5).
		float floored = LeafSplashes.LandingsPerSecond(0.4f, 0.5f);
		float alsoFloored = LeafSplashes.LandingsPerSecond(0.4f, 0.1f);
		float ceiled = LeafSplashes.LandingsPerSecond(0.4f, 100f);
		float alsoCeiled = LeafSplashes.LandingsPerSecond(0.4f, 200f);
		// 3 * 0.4 * 0.5 = 0.6 at the low clamp, and 3 * 0.4 * 2.5 = 3.0 at the high clamp. Any
		// radius past a bound gives the same value.
		SelfTest.Assert.Equal(0.6f, floored, "radius 0.5 clamps factor to 0.5");
		SelfTest.Assert.Equal(0.6f, alsoFloored, "radius 0.1 clamps factor to 0.5");
		SelfTest.Assert.Equal(3f, ceiled, "radius 100 clamps factor to 2.5");
		SelfTest.Assert.Equal(3f, alsoCeiled, "radius 200 clamps factor to 2.5");

		// Exact formula check: leafFall 0.5, radius 4 -> 3 * 0.5 * clamp(2.0, 0.5, 2.5) = 3.0.
		float exact = LeafSplashes.LandingsPerSecond(0.5f, 4f);
		SelfTest.Assert.Equal(3f, exact, "leafFall 0.5, radius 4 gives exactly 3.0");
	}

	private static void LandingPointBehavior()
	{
		var center = new Vector2(10f, 20f);
		const float radius = 4f;

		// Zero carry: every output lands within the crown radius.
		for (int i = 0; i <= 4; i++)
		{
			// The grid takes both ends, 0 and 1, of u1 and u2, so the rim sample must stay on the
			// disc too. The 0.0001 slack only absorbs float rounding.
			float u1 = i / 4f;
			for (int j = 0; j <= 4; j++)
			{
				float u2 = j / 4f;
				float d = (float)(LeafSplashes.LandingPoint(center, radius, Vector3.Zero, u1, u2) - center).Length();
				SelfTest.Assert.True(d <= radius + 0.0001f,
					$"zero carry: point at u1={u1}, u2={u2} is within crown radius ({d} <= {radius})");
			}
		}

		// u1 = 0 lands exactly on the centre: the one result that has to be
		// exact rather than just within the disc.
		Vector2 onCentre = LeafSplashes.LandingPoint(center, radius, Vector3.Zero, 0f, 0.5f);
		// An exact Equal, not Near: with u1 = 0 the disc sample adds nothing at all.
		SelfTest.Assert.Equal(center, onCentre, "u1 = 0 lands exactly on the centre");

		// Carry toward +X (downwind) at radius 4: the cap is 0.5 * 4 + 2 = 4 m and
		// does not bite, so the point moves exactly 3 m along +X and keeps its Y.
		const float radiusBig = 4f;
		// With u1 = 0 the disc sample sits on the centre, so the whole offset is the carry. A
		// carry of 10 must come out as 3 m.
		var noCarry = LeafSplashes.LandingPoint(center, radiusBig, new Vector3(10f, 0f, 0f), 0f, 0f);
		SelfTest.Assert.Near(center.X + 3.0, noCarry.X, 0.0001f,
			"carry (10,0,0) moves downwind by 3 m (x grows)");
		SelfTest.Assert.Near(center.Y, noCarry.Y, 0.0001f, "carry (10,0,0) does not change y");

		// And now with a small radius so the 0.5 * radius + 2 m cap bites: radius
		// 1 -> cap = 0.5 * 1 + 2 = 2.5, so the same carry is clamped to exactly
		// 2.5 along +X.
		var capped = LeafSplashes.LandingPoint(center, 1f, new Vector3(10f, 0f, 0f), 0f, 0f);
		SelfTest.Assert.Near(center.X + 2.5, capped.X, 0.0001f,
			"carry (10,0,0) never moves more than 0.5 * radius + 2 m");
		SelfTest.Assert.Near(center.Y, capped.Y, 0.0001f, "y unchanged under cap");

		// Wind far beyond the cap: the result is still 0.5 * radius + 2 m from
		// centre, however big the carry.
		var extreme = LeafSplashes.LandingPoint(center, radiusBig, new Vector3(1000f, 0f, 1000f), 0f, 0f);
		// The cap bounds the length of the shift, not each axis. A diagonal carry of (1000, 0,
		// 1000) at radius 4 must end exactly 4 m from centre in total.
		float maxShift = radiusBig * 0.5f + 2f;
		float shiftLen = (float)(extreme - center).Length();
		SelfTest.Assert.Near(maxShift, shiftLen, 0.0001f,
			"huge carry is limited to 0.5 * radius + 2 m");

		// Result is independent of carry Y: Y is just the vertical velocity and
		// plays no part in the floor-level landing point.
		var sameCenter = new Vector2(10f, 20f);
		// The u1 and u2 here are off-centre, so the disc sample is non-zero. Only carry Y differs
		// between the three calls.
		var zeroCarry = LeafSplashes.LandingPoint(sameCenter, radius, new Vector3(0f, 0f, 0f), 0.4f, 0.7f);
		var positiveCarryY = LeafSplashes.LandingPoint(sameCenter, radius, new Vector3(0f, 50f, 0f), 0.4f, 0.7f);
		var negativeCarryY = LeafSplashes.LandingPoint(sameCenter, radius, new Vector3(0f, -50f, 0f), 0.4f, 0.7f);
		SelfTest.Assert.Equal(zeroCarry, positiveCarryY, "result does not depend on positive carry Y");
		SelfTest.Assert.Equal(zeroCarry, negativeCarryY, "result does not depend on negative carry Y");
	}

	private static void StrengthBehavior()
	{
		// A straight line, 0.10 + 0.10 * x, clamped to 0..1 first: 0.5 gives 0.15, and -0.5 or 1.5
		// give the ends.
		SelfTest.Assert.Near(0.10f, LeafSplashes.Strength(0f), 0.0001f, "strength is 0.10 at 0");
		SelfTest.Assert.Near(0.20f, LeafSplashes.Strength(1f), 0.0001f, "strength is 0.20 at 1");
		SelfTest.Assert.Near(0.15f, LeafSplashes.Strength(0.5f), 0.0001f, "strength is 0.15 at 0.5");
		SelfTest.Assert.Near(0.10f, LeafSplashes.Strength(-0.5f), 0.0001f, "strength clamped to 0.10 below 0");
		SelfTest.Assert.Near(0.20f, LeafSplashes.Strength(1.5f), 0.0001f, "strength clamped to 0.20 above 1");
	}

	/// <summary>
	/// The water falling on a frame's worth of floor: the fractional amount
	/// carried between frames is what keeps the amount honest whatever
	/// rate x dt works out to. LeafSplashes keeps no accumulator of its own,
	/// so every case threads it through by ref.
	/// </summary>
	private static void TakeBehavior()
	{
		// --- Rate 2, dt 0.25 per call: per call adds 0.5 to pending. The first
		// call returns 0 (pending 0.5 < 1), the second returns 1 (pending 1.0 -> 0).
		float pending = 0f;
		// pending += rate * dt. The whole part is returned and subtracted, and the fraction stays
		// in pending for the next call.
		int first = LeafSplashes.Take(ref pending, 2f, 0.25f);
		SelfTest.Assert.Equal(0, first, "rate 2 at dt 0.25 first call returns 0");
		SelfTest.Assert.Near(0.5f, pending, 0.0001f, "pending is 0.5 after first call");
		int second = LeafSplashes.Take(ref pending, 2f, 0.25f);
		SelfTest.Assert.Equal(1, second, "rate 2 at dt 0.25 second call returns 1");
		SelfTest.Assert.Near(0f, pending, 0.0001f, "pending is 0.0 after second call");

		// --- Rate 1, dt 0.4 per call (1*0.4 = 0.4): per call adds 0.4 to pending.
		// Call 1 -> 0.4 (0), call 2 -> 0.8 (0), call 3 -> 1.2 -> floor 1, rem 0.2.
		pending = 0f;
		// Near, not Equal: 0.4 has no exact float form, so three additions only come close to 1.2.
		int c1 = LeafSplashes.Take(ref pending, 1f, 0.4f);
		SelfTest.Assert.Equal(0, c1, "rate 1, dt 0.4 call 1 returns 0");
		SelfTest.Assert.Near(0.4f, pending, 0.0001f, "pending is 0.4");
		int c2 = LeafSplashes.Take(ref pending, 1f, 0.4f);
		SelfTest.Assert.Equal(0, c2, "rate 1, dt 0.4 call 2 returns 0");
		SelfTest.Assert.Near(0.8f, pending, 0.0001f, "pending is 0.8");
		int c3 = LeafSplashes.Take(ref pending, 1f, 0.4f);
		SelfTest.Assert.Equal(1, c3, "rate 1, dt 0.4 call 3 returns 1");
		SelfTest.Assert.Near(0.2f, pending, 0.0001f, "pending is 0.2");

		// --- Max cap: rate 100, dt 1 -> pending hits 100 in one call, floored to
		// 100 but capped at MaxPerFrame (3); the remainder (97) is dropped, so
		// pending ends far below 1 and nothing piles up the next frame.
		pending = 0f;
		// 100 whole landings in one frame, but only MaxPerFrame (3) come back. The other 97 are
		// dropped, not queued, so one long frame cannot flood the next ones.
		int capped = LeafSplashes.Take(ref pending, 100f, 1f);
		SelfTest.Assert.Equal(3, capped, "rate 100, dt 1 returns MaxPerFrame");
		SelfTest.Assert.True(pending >= 0f && pending < 1f,
			$"pending ends < 1 (got {pending})");
		SelfTest.Assert.Near(0f, pending, 0.0001f, "pending is 0.0");

		// And with a nonzero pending already carried in: pending 0.35 + 100 = 100.35,
		// floored to 100, capped to 3, remainder dropped, pending ends 0.35.
		pending = 0.35f;
		// 0.35 + 100 = 100.35, and 3 are returned. Only the whole excess is dropped; the fraction
		// 0.35 survives.
		int cappedWithCarry = LeafSplashes.Take(ref pending, 100f, 1f);
		SelfTest.Assert.Equal(3, cappedWithCarry, "rate 100, dt 1 with pending 0.35 returns MaxPerFrame");
		SelfTest.Assert.True(pending >= 0f && pending < 1f,
			$"pending ends < 1 (got {pending})");
		SelfTest.Assert.Near(0.35f, pending, 0.0001f, "pending fraction 0.35 preserved");

		// --- Non-positive rate / dt: 0, and pending is left untouched - nothing
		// accumulates (and so nothing is carried into a next call) when there's
		// nothing falling to catch.
		pending = 0.7f;
		// pending starts at 0.7 so any change would show. Exact Equal because an early return must
		// not touch it, and the same pending runs through all four cases.
		int zeroRate = LeafSplashes.Take(ref pending, 0f, 0.5f);
		SelfTest.Assert.Equal(0, zeroRate, "rate 0 returns 0");
		SelfTest.Assert.Equal(0.7f, pending, "rate 0 leaves pending unchanged");

		int negRate = LeafSplashes.Take(ref pending, -2f, 0.5f);
		SelfTest.Assert.Equal(0, negRate, "negative rate returns 0");
		SelfTest.Assert.Equal(0.7f, pending, "negative rate leaves pending unchanged");

		int zeroDt = LeafSplashes.Take(ref pending, 2f, 0f);
		SelfTest.Assert.Equal(0, zeroDt, "dt 0 returns 0");
		SelfTest.Assert.Equal(0.7f, pending, "dt 0 leaves pending unchanged");

		int negDt = LeafSplashes.Take(ref pending, 2f, -0.5f);
		SelfTest.Assert.Equal(0, negDt, "negative dt returns 0");
		SelfTest.Assert.Equal(0.7f, pending, "negative dt leaves pending unchanged");
	}
}
