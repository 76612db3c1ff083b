/*
 * Checks two foliage rules in ShorePlants through ordered and boundary assertions: ReedDepthFactor
 * maps water depth to a density factor, and ShallowReedChance combines depth with a pond flag, a
 * current value and a sea flag. The tests pin only relative orderings and a few exact points, such
 * as 0.5 at 0.3 m and 0 at and beyond 0.6 m, so the exact curve between those points can change as
 * long as the orderings hold.
 */
using Zalteno.Core.World.Foliage;

namespace Zalteno.Core.Debug.Tests
{
	// Tests for the depth / water-body rules behind the reeds that the shallows scatter
	// places at the water line: how reeds thin out as the water deepens until they stop
	// at 0.6 m, and that they grow thicker in still water (a pond) than along a river,
	// while rushing water carries none and reeds never appear in the open sea.
	public static class ReedShallowsTests
	{
		public static void Register(SelfTest.Suite suite)
		{
			suite.Test("reeds stand in shallows up to 0.6 m and thin out with depth", DepthRuleThinsWithDepth);
			suite.Test("ponds grow thicker reed margins than slow rivers, and rushing water carries none", PondsThickerThanRiversAndRapids);
			suite.Test("reeds never stand in the open sea", NeverInOpenSea);
		}

		private static void DepthRuleThinsWithDepth()
		{
			// A depth of zero or less counts as bank and must give exactly 0, not a small positive
			// factor.
			SelfTest.Assert.Equal(0.0f, ShorePlants.ReedDepthFactor(0.0f), "dry ground has no water for shallows reeds");
			SelfTest.Assert.Equal(0.0f, ShorePlants.ReedDepthFactor(-0.2f), "negative depth is bank, not shallows");

			float edge = ShorePlants.ReedDepthFactor(0.05f);
			float shallow = ShorePlants.ReedDepthFactor(0.15f);
			float deeper = ShorePlants.ReedDepthFactor(0.30f);
			float muchDeeper = ShorePlants.ReedDepthFactor(0.50f);

			SelfTest.Assert.InRange(edge, 0.9f, 1.0f, "edge is almost full strength");
			SelfTest.Assert.True(edge > shallow, "0.05 m is thicker than 0.15 m");
			SelfTest.Assert.True(shallow > deeper, "0.15 m is thicker than 0.30 m");
			SelfTest.Assert.True(deeper > muchDeeper, "0.30 m is thicker than 0.50 m");
			// Half of the 0.6 m limit must give a factor of 0.5 to within 0.0001.
			SelfTest.Assert.Near(0.5f, deeper, 0.0001f, "0.3 m is exactly half of the 0.6 m maximum shallow depth");
			// The 0.6 m limit itself already gives 0, so the cut-off excludes that depth rather
			// than including it.
			SelfTest.Assert.Equal(0.0f, ShorePlants.ReedDepthFactor(0.6f), "reeds stop at the 0.6 m limit");
			SelfTest.Assert.Equal(0.0f, ShorePlants.ReedDepthFactor(0.65f), "past 0.6 m is too deep for reeds");
			SelfTest.Assert.Equal(0.0f, ShorePlants.ReedDepthFactor(1.2f), "deep pond water is for lilies, not reeds");
		}

		private static void PondsThickerThanRiversAndRapids()
		{
			// Same calm-edge depth in each kind of water.
			float pond = ShorePlants.ShallowReedChance(0.10f, true, 0f, false);
			// Each river case keeps the pond flag false and raises only the current value: 0.005
			// and 0.030 must still give some reeds, while 0.060 and above must give none. The
			// cut-off therefore lies somewhere between 0.030 and 0.060.
			float calmRiver = ShorePlants.ShallowReedChance(0.10f, false, 0.005f, false);
			float slowRiver = ShorePlants.ShallowReedChance(0.10f, false, 0.030f, false);
			float swiftRiver = ShorePlants.ShallowReedChance(0.10f, false, 0.060f, false);
			float rapids = ShorePlants.ShallowReedChance(0.10f, false, 0.150f, false);

			SelfTest.Assert.True(pond > calmRiver, "a pond's calm edge grows thicker reeds than a river");
			SelfTest.Assert.True(calmRiver > slowRiver, "a gentle river reach grows more reeds than a swift one");
			SelfTest.Assert.True(slowRiver > 0f, "a moderate current still lets a few reeds root");
			SelfTest.Assert.Equal(0f, swiftRiver, "rushing water washes reed clumps away");
			SelfTest.Assert.Equal(0f, rapids, "rapids and torrents carry no reeds");

			// With the current held at zero in a pond, depth alone must still thin the reeds, and
			// the 0.6 m limit must still end them.
			float pondDeeper = ShorePlants.ShallowReedChance(0.30f, true, 0f, false);
			SelfTest.Assert.True(pond > pondDeeper, "pond reeds thin as the water deepens");
			SelfTest.Assert.Equal(0f, ShorePlants.ShallowReedChance(0.60f, true, 0f, false), "pond reeds end at 0.6 m");
		}

		private static void NeverInOpenSea()
		{
			// The sea flag gives 0 even at a calm, shallow depth with zero current, so it
			// overrides the depth rule.
			SelfTest.Assert.Equal(0f, ShorePlants.ShallowReedChance(0.05f, false, 0f, true), "never in the sea at the waterline");
			SelfTest.Assert.Equal(0f, ShorePlants.ShallowReedChance(0.20f, false, 0f, true), "never in the sea in the shallows");
			SelfTest.Assert.Equal(0f, ShorePlants.ShallowReedChance(0.50f, false, 0f, true), "never in the sea near the 0.6 m limit");
		}
	}
}
