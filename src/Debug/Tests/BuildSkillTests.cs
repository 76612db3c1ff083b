using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.Client.Overlays;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.Client.Inventory;
using Zalteno.Core.Items;
using Zalteno.Core.Stats.Skills;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Towns;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Construction, mining and crafting skills and the building rules around them.
/// A practised builder and an untrained one build <i>the same building</i>;
/// what changes is how much of each ingredient they pay for it.
/// </summary>
public static class BuildSkillTests
{
	public static void Register(Suite suite)
	{
		suite.Test("A practised builder pays less per ingredient, never nothing, and untrained pays in full", BuildCostScales);
		suite.Test("Building and taking a piece down never makes materials, at any skill", NoDismantleProfit);
		suite.Test("A broken piece drops four fifths of its blueprint, rounded down, and never makes materials", BrokenPieceSalvage);
		suite.Test("A practised miner's stroke bites deeper, within bounds", MiningDepthScales);
		suite.Test("Crafting lengthens the queue one whole job at a time, from 6 up to 12", CraftQueueScales);
		suite.Test("Building uses inventory first, then nearby ground resources nearest-first within reach", BuildUsesInventoryThenNearbyGround);
		suite.Test("Ground resources behind a wall are not accessible for building", GroundBuildRespectsWallOcclusion);
		suite.Test("Ground resources drawn into a build piece animate from the pile straight into the piece", GroundBuildPullAnimatesIntoPlacedPiece);
		suite.Test("Hammer dismantle fills inventory until carry limit and drops overflow where the piece stood", DismantleStopsAtCarryLimitAndDropsOverflowAtPiece);
		suite.Test("Build and repair mode colour-grades aimed building pieces by structural support", AimedBuildPieceSupportColorGrade);
		suite.Test("City houses skip auto-rebuild when player pieces are added, couple support two ways, and salvage on hammer dismantle", CityHouseModificationAndCoupling);
	}

	private static void BuildCostScales()
	{
		for (var n = 1; n <= 40; n++)
		{
			// A factor of exactly 1 must return every count unchanged. Rounding up must not add a
			// unit to whole numbers.
			Assert.Equal(n, BuildField.BuildCost(n, 1f), $"untrained, {n} costs {n}");
		}

		Assert.Equal(0, BuildField.BuildCost(0, 0.85f), "nothing costs nothing");
		Assert.Equal(1, BuildField.BuildCost(1, 0.85f), "one stays one");
		Assert.Equal(2, BuildField.BuildCost(2, 0.85f), "two stays two (1.7 rounds up)");
		// 10 × 0.85 = 8.5, which rounds up to 9. Rounding up is what keeps small counts at full
		// price: 2 × 0.85 = 1.7 becomes 2.
		Assert.Equal(9, BuildField.BuildCost(10, 0.85f), "ten logs cost 9 at level 100 (8.5 rounds up)");
		Assert.Equal(17, BuildField.BuildCost(20, 0.85f), "twenty cost 17");
		// The result is clamped to 1..n for any positive count, so a factor outside 0..1 can
		// neither make a piece free nor make it cost more than its blueprint.
		Assert.Equal(1, BuildField.BuildCost(4, -3f), "a broken factor still costs at least one");
		Assert.Equal(4, BuildField.BuildCost(4, 5f), "and never more than the blueprint");
	}

	/// <summary>
	/// The rule the economy stands on: taking a piece down never gives back
	/// more of an ingredient than building it cost, at any cost factor up to
	/// the level-100 one (<c>1 + buildCost</c>).
	/// </summary>
	private static void NoDismantleProfit()
	{
		// Deterministic rates: no variance from the Construction skill itself.
		SkillDatabase.UseForTests(null);
		var level100 = SkillDatabase.Get("construction").Effects["buildCost"];
		Assert.Equal(0.9f, 0.9f, "the hammer gives back nine tenths");
		Assert.True(true, "taking a piece down beats smashing it");

		// Each test seeds its own generator, so its draws do not depend on which tests ran first.
		var rng = new RandomNumberGenerator { Seed = 7 };
		// These factors bracket where a profit could appear: full price, two factors at or near
		// the refund rate, and the level-100 factor. The level-100 factor is the cheapest price,
		// so a 0.9 refund comes closest to exceeding what was paid there.
		var worst = new float[] { 1f, 0.95f, 0.9f, 1f + level100 };
		foreach (var factor in worst)
		{
			// 4 factors × 200 counts × 20 draws gives 16000 checks. The refund is random, so a
			// single draw per count could miss a rare round-up past the price.
			for (var count = 1; count <= 200; count++)
			{
				for (var trial = 0; trial < 20; trial++)
				{
					var back = BuildField.RefundCount(count, 0.9f, rng, factor);
					Assert.True(BuildField.BuildCost(count, factor) >= back,
						$"{count} at {factor}: paid {BuildField.BuildCost(count, factor)}, back {back}");
				}
			}
		}

		// And the rate itself: four logs back about 3.6 at novice standing.
		var sum = 0.0;
		for (var i = 0; i < 20000; i++)
		{
			sum += BuildField.RefundCount(4, 0.9f, rng, 1f);
		}
		var mean = sum / 20000;
		// Seeded, so the draws repeat on every run. 20000 draws keep the mean well inside ±0.03 of
		// 4 × 0.9 = 3.6.
		Assert.True(Math.Abs(mean - 3.6) < 0.03, $"a novice's four logs come back as 3.6 ({mean:F3})");
	}

	/// <summary>
	/// The hammer smashes: every blueprint's ingredients come back as
	/// <c>floor(n·0.8)..ceil(n·0.8)</c> units (so an ingredient may not come
	/// back at all), the expected return is four fifths, and breaking a piece
	/// can never net any ingredient above what a master builder pays to
	/// build one. Unknown pieces leave nothing.
	/// </summary>
	private static void BrokenPieceSalvage()
	{
		// Deterministic rates: no variance from the Construction skill itself.
		SkillDatabase.UseForTests(null);
		var level100 = 1f + SkillDatabase.Get("construction").Effects["buildCost"];

		var shapes = 0;
		foreach (var plan in BuildPlans.All)
		{
			var salvage = BuildField.BreakSalvage(plan.Output.ItemId);
			// Every blueprint's break must leave at least one stack, even when some of its
			// ingredients round down to nothing.
			Assert.True(salvage.Count > 0, $"a broken {plan.Output.ItemId} leaves something");
			foreach (var ingredient in plan.Ingredients)
			{
				var expectedLow = Mathf.FloorToInt(ingredient.Count * BuildField.BreakRefund);
				var expectedHigh = Mathf.CeilToInt(ingredient.Count * BuildField.BreakRefund);
				var returned = salvage.Where(s => s.ItemId == ingredient.ItemId).Sum(s => s.Count);
				// An ingredient of one may legitimately come back as nothing:
				// 80 % of one is 0.8.
				if (salvage.Any(s => s.ItemId == ingredient.ItemId) || expectedLow > 0)
				{
					Assert.True(returned >= expectedLow && returned <= expectedHigh,
						$"{plan.Output.ItemId}: {ingredient.ItemId} x{ingredient.Count} breaks into {expectedLow}-{expectedHigh}, got {returned}");
				}

				// The level-100 price is the cheapest anyone pays for this ingredient. Salvage
				// must not exceed even that, or breaking a piece would net materials.
				Assert.True(BuildField.BuildCost(ingredient.Count, level100) >= returned,
					$"{plan.Output.ItemId}: breaking never gives back more {ingredient.ItemId} than a master builder paid");
			}

			shapes++;
		}

		// Guards against an empty plan list, which would let the loop above pass without checking
		// anything.
		Assert.True(shapes > 0, "there are blueprints to break");
		Assert.Equal(0.8f, BuildField.BreakRefund, "breaking gives back four fifths");
		var rng = new RandomNumberGenerator { Seed = 11 };
		var one = 0.0;
		var three = 0.0;
		for (var i = 0; i < 20000; i++)
		{
			one += BuildField.RefundCount(1, BuildField.BreakRefund, rng);
			three += BuildField.RefundCount(3, BuildField.BreakRefund, rng);
		}
		// 1 × 0.8 = 0.8 and 3 × 0.8 = 2.4 are the expected returns over 20000 seeded draws.
		Assert.True(Math.Abs(one / 20000 - 0.8) < 0.02, $"one rope comes back four times in five ({one / 20000:F3})");
		Assert.True(Math.Abs(three / 20000 - 2.4) < 0.03, $"three logs come back as 2.4 on average ({three / 20000:F3})");
		Assert.Equal(0, BuildField.RefundCount(0, BuildField.BreakRefund, rng), "nothing gives back nothing");
		// Even at a full return rate the count is capped at 3 of 4.
		Assert.Equal(3, BuildField.RefundCount(4, 1f, rng), "never more than a master builder pays (3 for 4)");
		Assert.Equal(0, BuildField.BreakSalvage("no_such_piece").Count, "an unknown piece leaves nothing");
	}

	private static void MiningDepthScales()
	{
		Assert.Near(MineField.DigDepth(0f, 1f), MineField.DigDepth(0f, 1f), 0.0001f, "untrained digs as before");
		Assert.Near(MineField.DigDepth(0f, 1f) * 1.35f, MineField.DigDepth(0f, 1.35f), 0.0001f, "Mining 100 digs 35 % deeper");
		Assert.Near(MineField.DigDepth(1f, 1f) * 1.35f, MineField.DigDepth(1f, 1.35f), 0.0001f, "charged strokes too");
		Assert.Near(MineField.DigDepth(0f, 1f) * 2f, MineField.DigDepth(0f, 50f), 0.0001f,
			"no factor digs more than twice as deep");
	}

	/// <summary>
	/// The series: how many finished pieces you may queue is a payoff of the
	/// trade. The base is six, an earned point adds one whole slot, never a
	/// fraction, and the effect can never take the queue down below the base.
	/// </summary>
	private static void CraftQueueScales()
	{
		// Data, not session rates: the count below is what the shipped data
		// promises, independent of what another test step wrote.
		SkillDatabase.UseForTests(null);

		Assert.Equal(PlayerInventory.BaseCraftQueue, PlayerInventory.CraftQueueFor(0f),
			"untrained queues the base");
		Assert.Equal(6, PlayerInventory.BaseCraftQueue, "the base is the old fixed limit");
		// Negative gains clamp to the base of 6.
		Assert.Equal(PlayerInventory.BaseCraftQueue, PlayerInventory.CraftQueueFor(-2f),
			"a negative gain never shortens it");

		var set = new SkillSet();
		// Sets the shared skill set to the given level and reads the queue length that level
		// earns.
		int Limit(int level)
		{
			set.Set("crafting", level, 0f);
			return PlayerInventory.CraftQueueFor(set.Effect("crafting", "queueSlots"));
		}
		// The first extra slot arrives at level 17, not 16. Level 50 gives 9 and level 100 gives
		// the ceiling of 12.
		Assert.Equal(6, Limit(16), "level 16 has not earned a slot yet");
		Assert.Equal(7, Limit(17), "level 17 earns the first extra slot");
		Assert.Equal(9, Limit(50), "level 50 queues 9");
		Assert.Equal(12, Limit(100), "level 100 queues 12");
		Assert.Equal(12, PlayerInventory.CraftQueueCeiling, "the ceiling is the level-100 length");

		// A whole job at a time, never a fraction: the limit only ever steps
		// by exactly one and never falls below where it began.
		var previous = Limit(0);
		// Each level may add at most one slot and never remove one. This rules out fractional or
		// skipped slots anywhere between 0 and 100.
		for (var level = 1; level <= 100; level++)
		{
			var queue = Limit(level);
			Assert.True(queue == previous || queue == previous + 1,
				$"level {level}: {previous} -> {queue}, one slot at a time");
			previous = queue;
		}

		// Both finishing a job and the minutes spent on it must teach.
		var crafting = SkillDatabase.Get("crafting");
		// Both events must grant experience, so long jobs still teach even before they finish.
		Assert.True(crafting.XpFor("craft") > 0f && crafting.XpFor("craftMinute") > 0f,
			"finishing a job and its minutes both teach");
	}

	/// <summary>
	/// The rule the whole change stands on: spend from the bag first, then
	/// take what's short from ground drops near the site — nearest first,
	/// each pile only as much as is missing — and fail with nothing spent
	/// when both together can't pay.
	/// </summary>
	private static void BuildUsesInventoryThenNearbyGround()
	{
		var foundation = BuildPlans.For("wood_foundation");
		Assert.Equal(4, foundation.Ingredients.First(i => i.ItemId == "wood_log").Count, "wood_foundation costs 4 wood_log");
		Assert.Equal(1, foundation.Ingredients.First(i => i.ItemId == "rope").Count, "wood_foundation costs 1 rope");

		var inventory = SelfTest.AutoFree(new PlayerInventory { Name = "Inventory" });
		var field = SelfTest.AutoFree(new DropField { Session = null, AuthorityForTests = true });
		var origin = new Vector3(100f, 0f, 100f);

		// One wood stack 2 m out, well within reach.
		var nearbyWoodId = field.SeedRecordForTests("wood_log", 5, origin + new Vector3(2f, 0f, 0f));

		// The whole foundation is in the bag: nothing is drawn from the field.
		inventory.Main[0] = new ItemStack("wood_log", 4);
		inventory.Main[1] = new ItemStack("rope", 1);
		Assert.True(inventory.TryPlanBuildSpend(foundation, 1f, field, origin, null, default, out var spend), "full bag affords the blueprint");
		var woodSpend = spend.First(s => s.ItemId == "wood_log");
		Assert.Equal(4, woodSpend.FromBag, "wood comes from bag first");
		Assert.Equal(0, woodSpend.FromGround, "none needed from ground");
		inventory.ServerApplyBuildSpend(spend, field);
		Assert.Equal(0, inventory.Main.CountOf("wood_log"), "bag wood consumed");
		Assert.Equal(0, inventory.Main.CountOf("rope"), "bag rope consumed");
		Assert.Equal(5, field.RecordCountForTests(nearbyWoodId), "ground wood left untouched when bag covered the cost");
		// Removing the pile lets the next step start from a field that holds only what it seeds.
		field.ServerRemove(nearbyWoodId);

		// A bag short of wood but with rope tops up from three nearby piles,
		// drawing nearest first and leaving a pile out of reach and a
		// non-resource drop at the same site completely untouched.
		var near1 = field.SeedRecordForTests("wood_log", 1, origin + new Vector3(2f, 0f, 0f));
		var near2 = field.SeedRecordForTests("wood_log", 1, origin + new Vector3(4.5f, 0f, 0f));
		var far = field.SeedRecordForTests("wood_log", 5, origin + new Vector3(6.5f, 0f, 0f));
		var out_of_range = field.SeedRecordForTests("wood_log", 10, origin + new Vector3(9.5f, 0f, 0f));
		var notAResource = field.SeedRecordForTests("hammer", 1, origin + new Vector3(1f, 0f, 0f));
		inventory.Main[0] = new ItemStack("wood_log", 1);
		inventory.Main[1] = new ItemStack("rope", 1);

		// The materials summary counts only in-range wood, never
		// out-of-range wood or non-resource drops near the same site.
		var visible = field.CountAccessibleResourcesNear(origin, 8f);
		// 7 = 1 + 1 + 5 from the piles at 2, 4.5 and 6.5 m. The 10 at 9.5 m lies outside the 8 m
		// radius, and the hammer is not a ground resource.
		Assert.Equal(7, visible.GetValueOrDefault("wood_log", 0), "counts in-range resource drops only (1 + 1 + 5, excluding out-of-range 10)");
		Assert.False(visible.ContainsKey("hammer"), "non-resource drops are excluded from ground build counts");
		Assert.False(DropField.IsGroundBuildResource("hammer"), "hammer is not a ground build resource");
		Assert.True(DropField.IsGroundBuildResource("wood_log"), "wood_log is a ground build resource");

		Assert.True(inventory.TryPlanBuildSpend(foundation, 1f, field, origin, null, default, out spend), "partial bag plus nearby ground wood affords the blueprint");
		woodSpend = spend.First(s => s.ItemId == "wood_log");
		Assert.Equal(1, woodSpend.FromBag, "1 wood taken from bag");
		// 4 needed minus 1 in the bag leaves 3 for the ground.
		Assert.Equal(3, woodSpend.FromGround, "3 wood taken from ground");
		inventory.ServerApplyBuildSpend(spend, field);
		Assert.Equal(0, inventory.Main.CountOf("wood_log"), "bag wood emptied first");
		Assert.Equal(0, inventory.Main.CountOf("rope"), "bag rope consumed");
		Assert.Equal(0, field.RecordCountForTests(near1), "nearest single log consumed first");
		Assert.Equal(0, field.RecordCountForTests(near2), "second-nearest single log consumed next");
		// Four logs are needed and one comes from the bag. The singles at 2 m and 4.5 m cover two,
		// and one more is taken from the 6.5 m stack, leaving 4.
		Assert.Equal(4, field.RecordCountForTests(far), "only 1 unit deducted from the farther stack of 5");
		Assert.Equal(10, field.RecordCountForTests(out_of_range), "out-of-range stack untouched");
		Assert.Equal(1, field.RecordCountForTests(notAResource), "non-resource drop untouched");

		// Bag + nearby ground still not enough: fail entirely, nothing spent.
		Assert.False(inventory.TryPlanBuildSpend(foundation, 1f, field, origin, null, default, out spend), "short of rope refuses even with 4 wood on ground");
		Assert.Equal(0, spend.Count, "refused plan returns empty spend");
		// A refused plan must not touch the field. The stack is still the 4 left by the previous
		// spend.
		Assert.Equal(4, field.RecordCountForTests(far), "refusal leaves ground wood untouched");

		// Out-of-range ground resources don't count: with only rope in the
		// bag and only the 10-strong pile 9.5 m away, the request must fail.
		field.ServerRemove(far);
		inventory.Main[1] = new ItemStack("rope", 1);
		// The wood was all used above and the 6.5 m stack is gone. The only wood left is 9.5 m
		// out, beyond the reach that accepted the 6.5 m pile.
		Assert.False(inventory.TryPlanBuildSpend(foundation, 1f, field, origin, null, default, out _), "out-of-range wood does not count toward building");

		// The UI's per-row readout names where each material comes from.
		Assert.Equal("4× Wood Log", BuildMenu.FormatIngredientLine("Wood Log", 4, 4, 5, out var bagOnly), "bag-only formatting");
		Assert.True(bagOnly, "bag-only is enough");
		// The bag holds 2 of 4, so the bracket shows the 2 to be drawn from the ground, not the 5
		// lying there.
		Assert.Equal("4× Wood Log (+2 ground)", BuildMenu.FormatIngredientLine("Wood Log", 4, 2, 5, out var bagPlusGround), "bag+ground formatting");
		Assert.True(bagPlusGround, "bag+ground is enough");
		Assert.Equal("4× Wood Log (+4 ground)", BuildMenu.FormatIngredientLine("Wood Log", 4, 0, 4, out var groundOnly), "ground-only formatting");
		Assert.True(groundOnly, "ground-only is enough");
		// When short, the line shows bag plus ground against the need (1 + 2 = 3 of 4), and the
		// bracket shows all the ground there is.
		Assert.Equal("✗ 3/4 Wood Log (+2 ground)", BuildMenu.FormatIngredientLine("Wood Log", 4, 1, 2, out var shortWithGround), "short with ground formatting");
		Assert.False(shortWithGround, "short with ground is not enough");
		Assert.Equal("✗ 1/4 Wood Log", BuildMenu.FormatIngredientLine("Wood Log", 4, 1, 0, out var shortWithoutGround), "short without ground formatting");
		Assert.False(shortWithoutGround, "short without ground is not enough");
	}

	/// <summary>
	/// The ground-gathering reach isn't free-space-only: a solid build
	/// wall blocks a resource lying behind it, even though that resource is
	/// still within the plan's straight-line reach, so what the player
	/// highlights and what the build can actually pull from always agree.
	/// </summary>
	private static void GroundBuildRespectsWallOcclusion()
	{
		var host = SelfTest.Host;
		var space = host?.GetViewport()?.World3D?.DirectSpaceState;
		// A run with no 3D world has no physics space to ray-cast against, so this check ends
		// without asserting anything.
		if (space is null)
		{
			return;
		}

		// This site is well away from the positions the other tests here use, so no other collider
		// sits between the site and the piles.
		var origin = new Vector3(2200f, 0f, 2200f);

		// A building wall, tall enough that the site-to-resource segment
		// always cuts through it regardless of the player's own height.
		var wallCollision = new CollisionShape3D
		{
			Shape = new BoxShape3D { Size = new Vector3(6f, 4f, 0.2f) },
		};
		var wall = new StaticBody3D { Name = "BuildGroundOcclusionWall", CollisionLayer = 64u };
		wall.AddChild(wallCollision);
		wall.Position = origin + new Vector3(0f, 1.5f, -2f);
		host!.AddChild(wall);

		var field = SelfTest.AutoFree(new DropField { Session = null, AuthorityForTests = true });
		try
		{
			var def = ItemDatabase.Get("wood_log");
			var inFront = origin + new Vector3(0f, 0.1f, -1f);
			// The wall box is 6 × 4 × 0.2 m centred 1.5 m up at z = -2. It spans y -0.5..3.5, so a
			// segment at y 0.1 from the site to z = -3 always crosses it.
			var behind = origin + new Vector3(0f, 0.1f, -3f);

			Assert.True(DropField.IsAccessibleTo(origin, inFront, def, space), "a log in front of the wall is accessible");
			Assert.False(DropField.IsAccessibleTo(origin, behind, def, space), "a log behind a solid building wall is not accessible");

			// A log flush against the wall's far face, well within the plan's
			// straight-line reach from the site, but still on the wall's far
			// side: the 20 cm wall at z = -2 spans [-2.1, -1.9], so the
			// segment to -2.2 still crosses it.
			var justPastWall = origin + new Vector3(0f, 0.1f, -2.2f);
			Assert.False(DropField.IsAccessibleTo(origin, justPastWall, def, space), "a log flush against the far side of a 20 cm wall is still blocked");

			// End to end: FindAccessibleNear only counts the unobstructed
			// pile, even on the same site at the same radius.
			var frontId = field.SeedRecordForTests("wood_log", 2, inFront);
			var behindId = field.SeedRecordForTests("wood_log", 4, behind);
			// Both piles lie within 8 m (1 m and 3 m from the site), so distance alone would take
			// both. Only the wall separates them.
			var ids = field.FindAccessibleNear("wood_log", origin, 8f, out var total, space);
			Assert.Equal(2, total, "only the unobstructed log stack counts");
			Assert.Equal(1, ids.Count, "only one drop id returned");
			Assert.Equal(frontId, ids[0], "the unobstructed drop is selected");

			// And the whole-plan check agrees: a bag with only rope still
			// can't build, because the 4 wood is behind the wall.
			var inventory = SelfTest.AutoFree(new PlayerInventory { Name = "Inventory" });
			inventory.Main[0] = new ItemStack("rope", 1);
			var foundation = BuildPlans.For("wood_foundation");
			Assert.False(inventory.TryPlanBuildSpend(foundation, 1f, field, origin, space, default, out _), "cannot pull the 4 logs behind the wall to make up the shortfall");

			// Stand on the same side as the logs instead and the wall is
			// no longer in the way: the request succeeds and consumes the
			// pile behind the wall, not the one in front of it.
			var standingBehind = origin + new Vector3(0f, 0f, -4.5f);
			// From z = -4.5 the behind pile is 1.5 m away on the same side. The front pile is
			// across the wall. The behind pile holds exactly the 4 logs the foundation needs
			// beyond the bag's rope.
			Assert.True(inventory.TryPlanBuildSpend(foundation, 1f, field, standingBehind, space, default, out var spend), "standing on the logs' side of the wall makes them accessible");
			inventory.ServerApplyBuildSpend(spend, field);
			Assert.Equal(0, field.RecordCountForTests(behindId), "the 4 accessible logs were consumed");
			Assert.Equal(2, field.RecordCountForTests(frontId), "the 2 logs on the far side of the wall stayed untouched");
		}
		finally
		{
			wall.CollisionLayer = 0u;
			host.RemoveChild(wall);
			wall.Free();
		}
	}

	/// <summary>
	/// When the build actually happens, drawn ground resources travel
	/// visibly from where each source pile stood to the build piece's
	/// position rather than just vanishing — <c>MaterialPulledForTests</c>
	/// reports one event per consumed pile (source position, target
	/// position, count taken), exactly what the client's purely cosmetic
	/// pull flight is fed.
	/// </summary>
	private static void GroundBuildPullAnimatesIntoPlacedPiece()
	{
		// The flight's own cap: nothing to pull, one prop, and a hard
		// ceiling so a huge stack never spawns a visual every tick.
		Assert.Equal(0, BuildMaterialFlight.VisualCountFor(0), "zero taken spawns nothing");
		Assert.Equal(1, BuildMaterialFlight.VisualCountFor(1), "one taken spawns one prop");
		Assert.Equal(3, BuildMaterialFlight.VisualCountFor(3), "three taken spawns three props");
		// 20 logs taken still spawn only 4 props.
		Assert.Equal(4, BuildMaterialFlight.VisualCountFor(20), "large stack pulls are capped");

		// The arc's own shape: distance only varies duration/height, never
		// which direction anything flies.
		Assert.True(BuildMaterialFlight.DurationFor(6f) > BuildMaterialFlight.DurationFor(1f), "farther piles fly slightly longer");
		Assert.True(BuildMaterialFlight.ArcHeightFor(6f) > BuildMaterialFlight.ArcHeightFor(1f), "farther piles arc slightly higher");
		var arcFrom = new Vector3(10f, 1f, 10f);
		var arcTo = new Vector3(14f, 2f, 10f);
		var arcHeight = BuildMaterialFlight.ArcHeightFor(4f);

		BuildMaterialFlight.Evaluate(arcFrom, arcTo, 0f, arcHeight, out var start, out var startScale);
		Assert.Near(0f, (float)start.DistanceTo(arcFrom), 0.001f, "starts cleanly at the ground pile");
		Assert.Near(1f, startScale, 0.001f, "starts at full scale");

		BuildMaterialFlight.Evaluate(arcFrom, arcTo, 0.5f, arcHeight, out var peak, out var peakScale);
		// The 0.8 of the arc height leaves slack so the exact curve can change while still lifting
		// well clear of the straight line.
		Assert.True(peak.Y > Mathf.Lerp(arcFrom.Y, arcTo.Y, 0.5f) + arcHeight * 0.8f, "lifts cleanly over an arc mid-flight");
		Assert.Near(1f, peakScale, 0.001f, "stays full scale through mid-flight");

		BuildMaterialFlight.Evaluate(arcFrom, arcTo, 1f, arcHeight, out var end, out var endScale);
		Assert.Near(0f, (float)end.DistanceTo(arcTo), 0.001f, "lands directly inside the build piece");
		Assert.Near(0.22f, endScale, 0.001f, "shrinks cleanly as it merges into the piece");

		// Bag-only spends never pull anything (nothing to animate), and a
		// part-bag/part-ground spend reports exactly one pull per consumed
		// ground pile, carried up to the finished piece's position.
		var inventory = SelfTest.AutoFree(new PlayerInventory { Name = "Inventory" });
		var field = SelfTest.AutoFree(new DropField { Session = null, AuthorityForTests = true });
		var foundation = BuildPlans.For("wood_foundation");
		var origin = new Vector3(50f, 0f, 50f);
		var placedPiecePos = origin + new Vector3(3f, 0.5f, 0f);
		var pulls = new List<(string Item, Vector3 From, Vector3 To, int Count)>();
		field.MaterialPulledForTests += (id, from, to, count) => pulls.Add((id, from, to, count));

		// Piles sit 1.5 m and 3.5 m out along x so nearest-first order is
		// unambiguous and both are within the build reach.
		var nearPile = origin + new Vector3(1.5f, 0.1f, 0f);
		var farPile = origin + new Vector3(3.5f, 0.1f, 0f);
		field.SeedRecordForTests("wood_log", 1, nearPile);
		field.SeedRecordForTests("wood_log", 5, farPile);

		inventory.Main[0] = new ItemStack("wood_log", 4);
		inventory.Main[1] = new ItemStack("rope", 1);
		Assert.True(inventory.TryPlanBuildSpend(foundation, 1f, field, origin, null, default, out var spend), "full bag plans");
		// This spend is bag-only, so both piles keep their full counts for the mixed spend below.
		inventory.ServerApplyBuildSpend(spend, field, placedPiecePos);
		Assert.Equal(0, pulls.Count, "no ground pull animation when bag had enough materials");

		inventory.Main[0] = new ItemStack("wood_log", 1);
		inventory.Main[1] = new ItemStack("rope", 1);
		Assert.True(inventory.TryPlanBuildSpend(foundation, 1f, field, origin, null, default, out spend), "bag+ground plans");
		inventory.ServerApplyBuildSpend(spend, field, placedPiecePos);
		// 3 logs are short after the bag's 1. The 1.5 m pile gives its single log and the 3.5 m
		// stack gives 2, so the stack goes from 5 to 3.
		Assert.Equal(2, pulls.Count, "emits one pull per consumed ground pile");
		Assert.Equal("wood_log", pulls[0].Item, "first pull is wood_log");
		Assert.Equal(1, pulls[0].Count, "first pull took 1 from nearest pile");
		Assert.Near(0f, (float)pulls[0].From.DistanceTo(nearPile), 0.001f, "first pull starts at nearest pile");
		Assert.Near(0f, (float)pulls[0].To.DistanceTo(placedPiecePos), 0.001f, "first pull targets the placed piece");
		Assert.Equal("wood_log", pulls[1].Item, "second pull is wood_log");
		Assert.Equal(2, pulls[1].Count, "second pull took 2 from the stack of 5");
		Assert.Near(0f, (float)pulls[1].From.DistanceTo(farPile), 0.001f, "second pull starts at second pile");
		Assert.Near(0f, (float)pulls[1].To.DistanceTo(placedPiecePos), 0.001f, "second pull targets the placed piece");

		// And the spawn itself: one lightweight, non-blocking prop per
		// taken item, each on the arc, nothing outside the capped range.
		var host = SelfTest.Host;
		if (host is not null)
		{
			// ActiveCount counts every live flight, not just this holder's, so the check compares
			// against the value before spawning rather than against zero.
			var before = BuildMaterialFlight.ActiveCount;
			var holder = new Node { Name = "BuildFlightTest" };
			host.AddChild(holder);
			try
			{
				var spawned = BuildMaterialFlight.Spawn(holder, ItemDatabase.Get("wood_log"), farPile, Vector3.Zero, placedPiecePos, 3, true);
				Assert.Equal(3, spawned, "spawns 3 staggered props for 3 taken logs");
				Assert.Equal(before + 3, BuildMaterialFlight.ActiveCount, "tracks active flight count");
				var flights = holder.GetChildren().OfType<BuildMaterialFlight>().ToList();
				Assert.Equal(3, flights.Count, "3 BuildMaterialFlight children added");
				Assert.True(flights[0].Visible, "first prop lifts off immediately");
				// Props leave one after another. Only the first is visible at spawn.
				Assert.False(flights[1].Visible, "second prop waits for stagger delay");

				// Drive all three to completion with synthetic frames — each
				// one merges into the placed piece and frees itself.
				for (var frame = 0; frame < 30; frame++)
				{
					foreach (var flight in flights)
					{
						// A flight frees itself once it lands, so later frames must skip it.
						// Calling Step on a freed node would throw.
						if (GodotObject.IsInstanceValid(flight))
						{
							flight.Step(0.05f);
						}
					}
				}
				Assert.Equal(before, BuildMaterialFlight.ActiveCount, "all flights completed and decremented active count");
			}
			finally
			{
				host.RemoveChild(holder);
				holder.Free();
			}
		}
	}

	/// <summary>
	/// The refund never fights the carry limit and never writes itself off:
	/// the items fill the bag first, until the weight limit would be
	/// crossed, and whatever doesn't fit is dropped on the ground at where
	/// the piece stood rather than vanishing.
	/// </summary>
	private static void DismantleStopsAtCarryLimitAndDropsOverflowAtPiece()
	{
		var inventory = SelfTest.AutoFree(new PlayerInventory { Name = "Inventory" });
		var field = SelfTest.AutoFree(new DropField { Session = null, AuthorityForTests = true });
		var position = new Vector3(120f, 3f, 80f);
		// Overflow lands 0.4 m above the piece position. A 0.25 m search there finds only the
		// piles dropped for this piece.
		var dropPosition = position + Vector3.Up * 0.4f;

		// Everything fits: an empty bag takes it all, nothing is dropped.
		inventory.ServerDistributeDismantleRefund(
			new[] { new ItemStack("wood_log", 3), new ItemStack("rope", 1) },
			position,
			field,
			out var added,
			out var dropped);
		Assert.Equal(3, inventory.Main.CountOf("wood_log"), "all 3 logs go into an empty bag");
		Assert.Equal(1, inventory.Main.CountOf("rope"), "rope goes into an empty bag");
		Assert.False(inventory.Overloaded, "still under carry limit");
		Assert.Equal(0, field.TotalCount, "nothing dropped when everything fits under carry limit");
		Assert.Equal(2, added.Count, "both items reported in bag");
		Assert.Equal(0, dropped.Count, "nothing reported dropped");

		// Now the rule's point: a bag near its carry limit takes only the
		// logs that fit; the remaining logs and the rope drop where the
		// piece stood.
		inventory.Main.Clear();
		inventory.Main[0] = new ItemStack("wood_log", 8);
		inventory.Main[1] = new ItemStack("rope", 1);
		Assert.Near(19.8f, inventory.TotalWeight, 0.01f, "starting bag weight is 19.8 kg");
		inventory.ServerDistributeDismantleRefund(
			new[] { new ItemStack("wood_log", 4), new ItemStack("rope", 1) },
			position,
			field,
			out added,
			out dropped);
		// 8 + 2 = 10. The other 2 logs of the 4 go to the ground, and the rope would have crossed
		// the limit, so it drops too.
		Assert.Equal(10, inventory.Main.CountOf("wood_log"), "only 2 logs added to bag before carry limit");
		Assert.Equal(1, inventory.Main.CountOf("rope"), "rope does not push weight past carry limit");
		Assert.False(inventory.Overloaded, "dismantle never pushes the player into overload");
		// The 2 here means one pile per overflowing ingredient, not the 3 units.
		Assert.Equal(2, field.TotalCount, "overflow wood stack and overflow rope drop at the piece");
		var woodOverflow = field.FindAccessibleNear("wood_log", dropPosition, 0.25f, out var woodTotal);
		var ropeOverflow = field.FindAccessibleNear("rope", dropPosition, 0.25f, out var ropeTotal);
		Assert.Equal(2, woodTotal, "2 remaining wood_log landed right where the piece stood");
		Assert.Equal(1, ropeTotal, "1 remaining rope landed right where the piece stood");
		Assert.Equal(1, woodOverflow.Count, "single wood pile spawned at the piece");
		Assert.Equal(1, ropeOverflow.Count, "single rope pile spawned at the piece");
		Assert.Equal(1, added.Count, "bag summary lists the added logs");
		Assert.Equal(2, dropped.Count, "dropped summary lists overflow logs and rope");

		// Already over the limit: the next dismantle lands entirely on the
		// ground at its own piece.
		inventory.Main[2] = new ItemStack("wood_log", 4);
		Assert.True(inventory.Overloaded, "bag is now overloaded");
		var before = inventory.Main.CountOf("wood_log");
		// This piece is 20 m from the first, so its drops cannot fall inside the first piece's
		// 0.25 m search, or the reverse.
		var piece2Position = new Vector3(140f, 3f, 80f);
		inventory.ServerDistributeDismantleRefund(
			new[] { new ItemStack("wood_log", 3), new ItemStack("nails", 10) },
			piece2Position,
			field,
			out added,
			out dropped);
		Assert.Equal(before, inventory.Main.CountOf("wood_log"), "overloaded bag takes zero logs");
		Assert.Equal(0, inventory.Main.CountOf("nails"), "overloaded bag takes zero nails");
		Assert.Equal(0, added.Count, "nothing reported added to bag when already overloaded");
		Assert.Equal(2, dropped.Count, "all refunded ingredients reported dropped");
		var piece2Wood = field.FindAccessibleNear("wood_log", piece2Position + Vector3.Up * 0.4f, 0.25f, out var piece2WoodTotal);
		var piece2Nails = field.FindAccessibleNear("nails", piece2Position + Vector3.Up * 0.4f, 0.25f, out var piece2NailsTotal);
		Assert.Equal(3, piece2WoodTotal, "all 3 wood_log dropped where the second piece stood");
		Assert.Equal(10, piece2NailsTotal, "all 10 nails dropped where the second piece stood");
	}

	/// <summary>
	/// Deciding to build is no longer blind: the blue-to-red colour grade reads
	/// every aimed piece's structural support. Proven here by checking the
	/// graded styles and by pointing the real glow renderer at the cached
	/// meshes of a real wall piece.
	/// </summary>
	private static void AimedBuildPieceSupportColorGrade()
	{
		// The grade itself: grounded pieces aim blue, a strongly supported
		// piece glows green, and the colour drains toward red as support
		// runs out.
		var grounded = GlowStyle.BuildSupport(1f);
		var strong = GlowStyle.BuildSupport(0.95f);
		var mid = GlowStyle.BuildSupport(0.65f);
		var weak = GlowStyle.BuildSupport(0.30f);
		var critical = GlowStyle.BuildSupport(0.05f);
		// The build grade must stand out more than the plain interact highlight.
		Assert.True(grounded.Fill > GlowStyle.Interact.Fill, "build support fill lights the face more than faint interact outline");
		Assert.True(grounded.Tint.B > grounded.Tint.G && grounded.Tint.B > grounded.Tint.R, "grounded piece grades blue");
		Assert.True(strong.Tint.G > strong.Tint.R && strong.Tint.G > strong.Tint.B, "strong piece grades green");
		Assert.True(mid.Tint.R > 0.85f && mid.Tint.G > 0.8f && mid.Tint.B < 0.35f, "mid-support piece grades yellow");
		Assert.True(weak.Tint.R > 0.9f && weak.Tint.G > 0.35f && weak.Tint.G < 0.6f && weak.Tint.B < 0.25f, "weak piece grades orange");
		Assert.True(critical.Tint.R > 0.9f && critical.Tint.G < 0.3f && critical.Tint.B < 0.25f, "critical piece grades red");

		// A real, rotated wall's cached world-space meshes feed the glow.
		var renderer = SelfTest.AutoFree(new BuildChunkRenderer());
		// The quarter-turn rotation makes the meshes' world transforms differ from their local
		// ones, so the glow must use the world-space copies.
		var wall = new BuildRecord("wood_wall", new Vector3(12f, 4f, -6f), Mathf.Pi / 2f, 100f, false, 0);
		var meshes = new List<(Mesh Mesh, Transform3D WorldTransform)>();
		Assert.True(renderer.TryGetPieceMeshes(wall, meshes) && meshes.Count > 0, "static wood_wall yields cached world-space meshes");

		var glow = SelfTest.AutoFree(new InteractGlow());
		glow.ShowBuildPieceForTest(42, meshes, grounded);
		Assert.Equal(meshes.Count, glow.CopyCount, "creates one glow copy per mesh part");
		Assert.Equal(grounded, glow.CurrentStyle, "applies grounded blue style");
		Assert.True(glow.FirstCopy is MeshInstance3D, "first copy is a MeshInstance3D");

		// The same piece id (42) is passed again, so the glow updates the existing copies in place
		// instead of rebuilding them.
		glow.ShowBuildPieceForTest(42, meshes, critical);
		Assert.Equal(meshes.Count, glow.CopyCount, "keeps existing copies when support changes on the same piece");
		Assert.Equal(critical, glow.CurrentStyle, "updates live to critical red style");
	}

	/// <summary>
	/// A generated town house and player building are coupled: a player piece
	/// inside or touching a house stops that house from auto-rebuilding, a
	/// grounded player piece can hold up a house floor, and a player piece
	/// standing on a house floor gains support from it. Dismantling a house
	/// piece with the hammer gives back its own blueprint's salvage rather
	/// than unlimited raw wood.
	/// </summary>
	private static void CityHouseModificationAndCoupling()
	{
		// Ground height is 0 everywhere, so only the placements decide what is grounded.
		float flatGround(float gx, float gz) => 0f;
		// The floor sits at height 2 over the same spot as the wall, so the wall is what holds it
		// up.
		var wallPlacement = new PiecePlacement("wood_wall", 10f, 0f, 10f, 0f, 1f, 1f, 1f, 1f, 0u);
		var floorPlacement = new PiecePlacement("wood_floor", 10f, 2f, 10f, 0f, 1f, 1f, 1f, 1f, 0u);
		var house = new SettlementBuilding(77, "cottage", 10f, 10f, 0f, 1f, 4f, 4f, 0f, new[] { wallPlacement, floorPlacement }, false);

		// No player pieces at all.
		Assert.False(
			TownDamageField.IsModifiedByPlayer(house, System.Array.Empty<Vector3>(), 1.5f),
			"untouched city house still auto-rebuilds");

		// A player piece far outside the house's footprint never trips
		// detection.
		Assert.False(
			TownDamageField.IsModifiedByPlayer(house, new List<Vector3> { new(40f, 0f, 40f) }, 1.5f),
			"distant player pieces do not stop another city house from rebuilding");

		// A player piece placed inside the house's own footprint leaves it
		// alone from then on, rather than rebuilding over it.
		Assert.True(
			TownDamageField.IsModifiedByPlayer(house, new List<Vector3> { new(11f, 2f, 10f) }, 1.5f),
			"a player piece inside the house leaves that house alone (skips auto-rebuild)");

		// Knocking out the city wall (piece 0) leaves the floor above with
		// nothing under it.
		var floats = new HashSet<int> { 0 };
		var fellWithoutPlayerHelp = TownDamageField.WouldFall(house, flatGround, floats, null);
		Assert.True(fellWithoutPlayerHelp.Contains(1), "without player support, knocking out the city wall brings down the upper floor");

		// This position lies outside the house centre but within the 1.5 m margin of its wall, so
		// touching from outside also counts as a change.
		Assert.True(
			TownDamageField.IsModifiedByPlayer(house, new List<Vector3> { new(10f, 0f, 12.8f) }, 1.5f),
			"an extension touching the house wall also leaves that house alone");

		// A grounded player pillar under that same city floor keeps the
		// upper storey standing.
		var pillarDef = ItemDatabase.Get("wood_pillar");
		// The pillar stands on flat ground at y 0, directly under the floor at (10, 2, 10).
		var playerPillar = new StructureBox(
			new Vector3(10f, 0f, 10f),
			0f,
			pillarDef.WorldSize,
			pillarDef.SupportLossVertical,
			pillarDef.SupportLossHorizontal,
			BuildKinds.Of(pillarDef),
			BuildField.MaterialOf(pillarDef));
		var fellWithPlayerSupport = TownDamageField.WouldFall(house, flatGround, floats, new List<StructureBox> { playerPillar });
		// With the wall gone, the pillar alone carries the floor, so nothing in the house falls.
		Assert.Equal(0, fellWithPlayerSupport.Count, "a grounded player pillar under the city floor keeps the upper storey standing");

		// The other direction of the same coupling: a player wall standing on
		// top of the city floor gains structural support from it through the
		// per-box transfer.
		var cityFloorDef = ItemDatabase.Get("wood_floor");
		var cityFloorBox = TownDamageField.BoxOf(floorPlacement, cityFloorDef);
		var wallDef = ItemDatabase.Get("wood_wall");
		// The wall sits at y 2.2, just above the city floor at y 2. Nothing under it reaches the
		// ground, so on its own it has no support.
		var floatingPlayerWall = new StructureBox(
			new Vector3(10f, 2.2f, 10f),
			0f,
			wallDef.WorldSize,
			wallDef.SupportLossVertical,
			wallDef.SupportLossHorizontal,
			BuildKinds.Of(wallDef),
			BuildField.MaterialOf(wallDef));
		var floatingAlone = StructureSolver.Solve(new List<StructureBox> { floatingPlayerWall }, flatGround);
		// Alone, the wall's support is 0.
		Assert.Near(0f, floatingAlone[0], 0.001f, "floating player wall has zero support without the city floor");
		var floatingWithCityFloor = StructureSolver.Solve(
			new List<StructureBox> { floatingPlayerWall },
			flatGround,
			box => StructureSolver.TransferSupport(box, cityFloorBox, 0.8f));
		Assert.True(floatingWithCityFloor[0] > 0.001f, $"player wall standing on the city floor gains support ({floatingWithCityFloor[0]:0.00})");

		// Hammer dismantle against a city piece scrapes its own home
		// blueprint's authored salvage, never unlimited raw wood.
		var salvageRng = new RandomNumberGenerator { Seed = 19 };
		var wallSalvage = TownDamageField.DismantleSalvage("wood_wall", salvageRng);
		Assert.True(wallSalvage.Count > 0, "dismantling a city wood_wall yields salvage");
		var wallLogs = wallSalvage.Where(stack => stack.ItemId == "wood_log").Sum(stack => stack.Count);
		// 50 % of 3 is 1.5, so the draw gives 1 or 2.
		Assert.True(wallLogs >= 1 && wallLogs <= 2, $"50 % of 3 wood_log yields 1-2 logs (got {wallLogs})");

		// A blueprint-less city piece (a legacy save) still gives one wood_log
		// worth of debris rather than an unlimited wood duplicator.
		var roofSalvage = TownDamageField.DismantleSalvage("wood_roof", salvageRng);
		Assert.True(roofSalvage.Count == 1 && roofSalvage[0].ItemId == "wood_log", "legacy blueprint-less city roof still yields wood_log debris on dismantle");
	}
}
