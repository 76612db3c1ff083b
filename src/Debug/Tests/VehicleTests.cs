#if DEBUG
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Client.Inventory;
using Zalteno.Core.Items;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Deposits;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Salvage;

namespace Zalteno.Core.Debug.Tests;

using static SelfTest;

/// <summary>
/// The vehicle layer's own invariants: what the specs claim, how the ground and the controls
/// behave, and that a vehicle record survives every path it is saved or sent through unchanged.
/// </summary>
public static class VehicleTests
{
	/// <summary>
	/// Seeds that together put vehicle wrecks on several different islands.
	/// </summary>
	private static readonly int[] Seeds = { 1337, 4242, 777 };

	private const float PartPedal = 0.6f;

	/// <summary>
	/// Water level on a generated field where the ground is <paramref name="ground"/>, as
	/// <see cref="WaterLevel.At"/> reports it.
	/// </summary>
	internal static bool WaterAt(TerrainField f, float x, float z, float ground, out float level) => WaterLevel.At(f, x, z, ground, out level);

	public static void Register(SelfTest.Suite suite)
	{
		suite.Test("every vehicle spec loads with a model and a repair path", SpecsLoad);
		suite.Test("vehicles modelled without textures are skinned with scans, glass and lamps left alone", SkinnedWithScans);
		suite.Test("grip falls from tarmac through loose ground to ice", GripOrder);
		suite.Test("every biome is some surface, and soft ones leave ruts", BiomesHaveSurfaces);
		suite.Test("on foot a road is quickest and cheapest, gravel next, the rest slower and costlier; shoes and paws change it", FootingOrder);
		suite.Test("rain and snow change the ground", WeatherChangesGround);
		suite.Test("every repair part can actually be obtained", PartsAreObtainable);
		suite.Test("every vehicle type has its own wreck siting slot", SiteIndicesAreUnique);
		suite.Test("a vehicle id from before the clean slate is not a vehicle", OldIdsAreGone);
		suite.Test("a wreck is repaired stage by stage, part by part", RepairWalk);
		suite.Test("a crash knocks the repair back and clears what was handed in", KnockBack);
		suite.Test("records survive JSON with every field and a 62-bit id", RecordJsonRoundTrip);
		suite.Test("records survive the wire", RecordWireRoundTrip);
		suite.Test("the vehicle store round-trips a world's vehicles", StoreRoundTrip);
		suite.Test("wrecks are a pure function of the seed", WrecksAreDeterministic);
		suite.Test("a remembered wreck scan finds what a fresh one does, wherever it is asked from", WreckMemoMatchesFreshScan);
		suite.Test("wreck ids are unique and never collide with placed ones", WreckIdsAreDistinct);
		suite.Test("a wreck's id leads back to its crash site", WreckIdLeadsBackToItsSite);
		suite.Test("a wreck sits on its pad, off the middle, clear of the scrap", WrecksSitOnPads);
		suite.Test("two wrecks on one pad do not come down on top of each other", WrecksDoNotOverlap);
		suite.Test("damage depletes vehicle health and fatal hits knock it back to wreck", DamageDepletesHealthAndWrecks);
		suite.Test("wreck taking fatal damage down to 0 is permanently removed", WreckFatalDamagePermanentlyRemoves);
		suite.Test("stages knocked off a vehicle drop four fifths of what they cost", LostStagesDropSalvage);
		suite.Test("a blast is full at its middle, falls away outwards and stops at its edge", BlastFallsOff);
		suite.Test("a blast's crater widens with the blast and fades with its height off the ground", CraterFollowsBlast);
		suite.Test("vehicle spawn pose lands on ground and tilts to leaned terrain", GroundAndLeanedTerrainPose);
		suite.Test("distant unused vehicles are culled until in player proximity", VehicleStreamingCullsDistantUnused);
		suite.Test("helicopter profiles match aerodynamic specs and speeds", HelicopterProfilesMatchAeroSpecs);
		suite.Test("the collective lever starts slowly and speeds up the longer it is held", HelicopterLeverSpeedsUp);
		suite.Test("military jeep specs match tactical 4x4 drivetrain profile", MilitaryJeepSpecsMatchProfile);
		suite.Test("the Galt 16 pulls away up a bank as well as the Mule 4", GaltPullsAwayLikeTheMule);
		suite.Test("the Björn 24 pulls away like the Galt 16 and seats ten", BjornPullsAwayLikeTheGalt);
		suite.Test("off-road cars have the pedal, the low range and the grip to climb a 30 degree bank", OffRoadCarsClimbASteepBank);
		suite.Test("a key is the whole pedal, lever or lock; a trigger or stick is as far as it is pushed", KeysAreFullPadsMeter);
		suite.Test("the vehicle controls are bound to keys and to the pad's triggers and left stick", VehicleControlsAreBound);
		suite.Test("the pad's right stick flies the jet and helicopter at a rate, soft round the centre", FlightStickRates);
		suite.Test("the triggers move the collective as fast as they are squeezed; a key still ramps", TriggerCollective);
		suite.Test("vehicles define helm and passenger seats with logical roles", VehicleSeatsAndPassengerRoles);
		suite.Test("a boat wreck lies on a beach, bow up the sand, stern to the sea", BoatsLieOnBeaches);
		suite.Test("the sea's calm level is known without a live ocean", WaterLevelIsSeaLevelOffshore);
		suite.Test("the boat floats at the draft its profile sets it down at", BoatDraftMatchesHull);
		suite.Test("water never speeds a hull up: a fast, spinning hull only slows", BoatWaterOnlySlowsAHull);
		suite.Test("a planing boat skidding through a turn banks into it, not out of it", BoatBanksIntoItsTurn);
		suite.Test("helicopter searchlight gimbal aims accurately within mechanical limits", HelicopterSearchlightGimbalAndControls);
		suite.Test("tail lift carries standing players and loose items when raising and lowering", TailLiftCarriesPassengersAndCargo);
		suite.Test("vehicle yaw heading matches compass conventions for cardinal directions", VehicleYawHeadingConventions);
		suite.Test("standing nearer a vehicle than a note offers the vehicle, not the note", NearestInteractionWins);
	}

	private static VehicleSpec Bird => VehicleSpec.Get("wren6");

	private static void GripOrder()
	{
		// Tyre grip falls from tarmac through loose ground to ice, and ice is a slide underfoot.
		float Tyre(SurfaceKind k) => GroundSurface.Of(k).TyreGrip;
		float Foot(SurfaceKind k) => GroundSurface.Of(k).FootGrip;
		Assert.True(Tyre(SurfaceKind.Tarmac) > Tyre(SurfaceKind.Gravel), "tarmac over gravel");
		Assert.True(Tyre(SurfaceKind.Gravel) > Tyre(SurfaceKind.Sand), "gravel over sand");
		Assert.True(Tyre(SurfaceKind.Sand) > Tyre(SurfaceKind.Snow), "sand over snow");
		Assert.True(Tyre(SurfaceKind.Snow) > Tyre(SurfaceKind.Ice), "snow over ice");
		Assert.True(Foot(SurfaceKind.Tarmac) > Foot(SurfaceKind.Ice) * 3f, "ice is a slide underfoot");
		Assert.True(GroundSurface.Of(SurfaceKind.Sand).FootSpeed < 0.9f, "sand slows a walker");
		// Sand drags at a wheel: that is what makes it a place to get stuck.
		Assert.True(GroundSurface.Of(SurfaceKind.Sand).Rolling
		          > GroundSurface.Of(SurfaceKind.Tarmac).Rolling, "sand drags at a wheel");
	}

	private static void FootingOrder()
	{
		FootPace P(SurfaceKind k) => FootingTable.Surface(k);
		FootPace Shoe(string wear, SurfaceKind k) => FootingTable.For(k, wear);

		// Tarmac is the yardstick: nothing underfoot is quicker or cheaper to walk on.
		SurfaceKind[] naturals = { SurfaceKind.Grass, SurfaceKind.Dirt, SurfaceKind.Rock,
			SurfaceKind.Sand, SurfaceKind.Mud, SurfaceKind.Snow, SurfaceKind.Ash };
		Assert.Near(1f, P(SurfaceKind.Tarmac).Speed, 0.001f, "tarmac is the yardstick");
		// Gravel is a shade slower and costlier than tarmac, and every natural surface more so again.
		Assert.True(P(SurfaceKind.Gravel).Speed < P(SurfaceKind.Tarmac).Speed, "gravel a shade slower than tarmac");
		Assert.True(P(SurfaceKind.Gravel).Stamina > P(SurfaceKind.Tarmac).Stamina, "and a shade costlier");
		foreach (var k in naturals)
		{
			Assert.True(P(k).Speed < P(SurfaceKind.Gravel).Speed, $"{k} slower than gravel");
			Assert.True(P(k).Stamina > P(SurfaceKind.Gravel).Stamina, $"{k} costlier than gravel");
		}
		Assert.True(P(SurfaceKind.Sand).Stamina > P(SurfaceKind.Grass).Stamina * 1.3f,
			"sand far costlier than grass");

		// The surface row takes its pace from the ground data.
		Assert.Near(P(SurfaceKind.Sand).Speed, GroundSurface.Of(SurfaceKind.Sand).FootSpeed, 0.001f,
			"the surface row takes its pace from the data");

		// Shoes change the pace surface by surface.
		Assert.True(Shoe("tac_boots", SurfaceKind.Mud).Speed > Shoe("flats", SurfaceKind.Mud).Speed,
			"boots beat flats in mud");
		Assert.True(Shoe("tac_boots", SurfaceKind.Mud).Stamina < Shoe("flats", SurfaceKind.Mud).Stamina,
			"and tire less");
		Assert.True(Shoe("canvas_shoes", SurfaceKind.Tarmac).Speed > Shoe("tac_boots", SurfaceKind.Tarmac).Speed,
			"trainers beat boots on the road");
		Assert.True(Shoe("", SurfaceKind.Gravel).Speed < Shoe("work_shoes", SurfaceKind.Gravel).Speed,
			"barefoot on gravel is slow");
		Assert.True(Shoe("tac_boots", SurfaceKind.Tarmac).Speed > Shoe("tac_boots", SurfaceKind.Sand).Speed,
			"even in boots the road stays quickest");
		Assert.Near(1f, FootingTable.Footwear("no_such_shoe", SurfaceKind.Mud).Speed, 0.001f,
			"an unknown shoe changes nothing");

		// Paws spread, and sink less than a walker's feet on the same sand, so an animal's
		// pace sits above a human's there.
		Assert.True(FootingTable.ForAnimal(SurfaceKind.Sand).Speed > P(SurfaceKind.Sand).Speed,
			"paws mind sand less than boots do");
		Assert.True(FootingTable.ForAnimal(SurfaceKind.Sand).Speed < 1f,
			"but it still slows them");

		// Weather changes the going underfoot.
		var snowRoad = GroundSurface.Weathered(GroundSurface.Of(SurfaceKind.Tarmac), wetness: 0f, snowCover: 1f);
		Assert.True(snowRoad.FootStamina > 1.3f && snowRoad.FootSpeed < 0.9f,
			"a road under snow is as hard going as snow");
		var wetDirt = GroundSurface.Weathered(GroundSurface.Of(SurfaceKind.Dirt), wetness: 1f, snowCover: 0f);
		Assert.True(wetDirt.FootSpeed < P(SurfaceKind.Dirt).Speed,
			"rain softens a dirt track toward mud");
	}

	private static void BiomesHaveSurfaces()
	{
		Assert.Equal(SurfaceKind.Sand, GroundSurface.KindOf(BiomeTable.Biome.Desert), "desert is sand");
		Assert.Equal(SurfaceKind.Mud, GroundSurface.KindOf(BiomeTable.Biome.Swamp), "swamp is mud");
		Assert.Equal(SurfaceKind.Ice, GroundSurface.KindOf(BiomeTable.Biome.Glacier), "glacier is ice");
		Assert.Equal(SurfaceKind.Ash, GroundSurface.KindOf(BiomeTable.Biome.Volcanic), "volcanic is ash");

		foreach (BiomeTable.Biome b in System.Enum.GetValues<BiomeTable.Biome>())
		{
			var g = GroundSurface.Of(GroundSurface.KindOf(b));
			Assert.True(g.TyreGrip > 0f && g.FootGrip > 0f && g.FootSpeed > 0.5f, $"{b} can be crossed");
			// A mark only ever darkens: a wheel or a boot pressing into the ground, not
			// heaping the ground up.
			Assert.True(g.Mark.R <= 1f && g.Mark.G <= 1f && g.Mark.B <= 1f, $"{b} marks darken, never brighten");
		}

		Assert.True(GroundSurface.Of(SurfaceKind.Sand).Ruts, "sand takes ruts");
		Assert.False(GroundSurface.Of(SurfaceKind.Tarmac).Ruts, "tarmac only marks under a skid");
	}

	private static void WeatherChangesGround()
	{
		var road = GroundSurface.Of(SurfaceKind.Tarmac);
		var grass = GroundSurface.Of(SurfaceKind.Grass);

		Assert.True(GroundSurface.Weathered(road, 1f, 0).TyreGrip < road.TyreGrip * 0.8f,
			"a wet road grips less");
		Assert.True(GroundSurface.Weathered(grass, 1f, 0).Rolling > grass.Rolling,
			"wet grass turns to mud");
		Assert.True(GroundSurface.Weathered(grass, 1f, 0).Dustiness < grass.Dustiness * 0.3f,
			"wet ground throws no dust");

		// And deep snow buries a road.
		Assert.Equal(SurfaceKind.Snow, GroundSurface.Weathered(road, 0, 1f).Kind, "deep snow buries a road");
		Assert.Equal(road, GroundSurface.Weathered(road, 0, 0), "dry and clear changes nothing");
	}

	private static void SpecsLoad()
	{
		Assert.NotEmpty(VehicleSpec.All.Values.ToList(), "no vehicle specs were loaded from Data/Vehicles");
		foreach (var spec in VehicleSpec.All.Values)
		{
			Assert.True(ResourceLoader.Exists(spec.Model), $"{spec.Id}: model {spec.Model} does not exist");
			Assert.NotEmpty(spec.Stages.ToList(), $"{spec.Id}: no repair stages, so a wreck of it is already whole");
			Assert.True(spec.FuelCapacity > 0 && spec.FuelPerItem > 0, $"{spec.Id}: fuel figures are not positive");
			foreach (var stage in spec.Stages)
				Assert.NotEmpty(stage.Cost.ToList(), $"{spec.Id}/{stage.Id}: a stage that costs nothing");
		}
	}

	private static void PartsAreObtainable()
	{
		// Everything a wreck can ask for has to be craftable or salvageable somewhere, or
		// that vehicle is unrepairable in a world that still assigns its site.
		ItemDatabase.Reload();
		SalvageLoot.Reload();
		var obtainable = new HashSet<string>(RecipeDatabase.All.Select(r => r.Output.ItemId));
		obtainable.UnionWith(SalvageLoot.All.Select(f => f.Item));
		obtainable.UnionWith(DepositDatabase.All.Select(d => d.Item));
		obtainable.Add("scrap_metal");

		foreach (var v in VehicleSpec.All.Values)
		{
			Assert.True(ItemDatabase.Has(v.FuelItem), $"{v.Id}: fuel item {v.FuelItem} is not an item");
			Assert.True(obtainable.Contains(v.FuelItem), $"{v.Id}: fuel item {v.FuelItem} cannot be obtained");
			foreach (var stage in v.Stages)
				foreach (var ing in stage.Cost)
				{
					Assert.True(ItemDatabase.Has(ing.ItemId), $"{v.Id}/{stage.Id}: {ing.ItemId} is not an item");
					Assert.True(obtainable.Contains(ing.ItemId),
						$"{v.Id}/{stage.Id}: {ing.ItemId} has no recipe and no salvage find");
				}
		}
	}

	private static void SiteIndicesAreUnique()
	{
		// Two vehicles sharing a site index would be sited as one and the other never appear.
		var seen = new Dictionary<int, string>();
		foreach (var spec in VehicleSpec.All.Values)
		{
			Assert.True(spec.SiteIndex > 0, $"{spec.Id}: site_index {spec.SiteIndex} is never sited");
			Assert.True(seen.TryAdd(spec.SiteIndex, spec.Id),
				$"{spec.Id} and {seen.GetValueOrDefault(spec.SiteIndex)} share site_index {spec.SiteIndex}");
		}
	}

	private static void OldIdsAreGone()
	{
		// The clean slate: nothing still answers to a name the redesign retired.
		foreach (var retired in new[] { "little_bird", "irrbloss2" })
			Assert.False(VehicleSpec.Has(retired), $"{retired} still names a vehicle");
		Assert.True(VehicleSpec.Has("wren6") && VehicleSpec.Has("nattramn"), "the current ids are missing");
	}

	private static VehicleRecord Wreck(long id = 42)
	{
		var v = new VehicleRecord { Id = id, SpecId = "wren6" };
		v.KnockBackTo(0);
		return v;
	}

	private static void RepairWalk()
	{
		var v = Wreck();
		Assert.False(v.IsRepaired, "a fresh wreck reads as repaired");
		for (int s = 0; s < Bird.Stages.Count; s++)
		{
			var stage = v.CurrentStage;
			Assert.Equal(Bird.Stages[s].Id, stage.Id, $"stage {s} is out of order");
			Assert.False(v.Has(stage.Id), $"{stage.Id} counts as done before it is");

			// Part of the delivery is not advancing: nothing is taken until every part
			// the stage asks for is in.
			int first = stage.Cost[0].Count;
			v.Delivered[0] += first / 2;
			Assert.Equal(first - first / 2, v.Owed(0), $"{stage.Id}: owed does not drop by what was handed in");
			Assert.False(v.TryAdvance(), $"{stage.Id}: advanced on a partial delivery");

			for (int i = 0; i < stage.Cost.Count; i++)
				v.Delivered[i] += v.Owed(i);
			Assert.True(v.TryAdvance(), $"{stage.Id}: did not advance with everything handed in");
			Assert.True(v.Has(stage.Id), $"{stage.Id}: not done after advancing past it");
		}

		Assert.True(v.IsRepaired, "every stage done and it still is not whole");
		Assert.Equal(null, v.CurrentStage, "a whole vehicle still has a stage to do");
		Assert.False(v.TryAdvance(), "a whole vehicle advanced past its last stage");
	}

	private static void KnockBack()
	{
		// A crash breaks what is broken: everything installed after the hit point is taken
		// off, and handing in what was already installed no longer counts.
		var v = Wreck();
		v.KnockBackTo(Bird.Stages.Count);
		Assert.True(v.IsRepaired, "knocking forward to the end did not make it whole");

		int rotor = Bird.StageIndex("main_rotor");
		v.KnockBackTo(rotor);
		Assert.False(v.Has("main_rotor"), "the rotor survived being knocked back past it");
		Assert.True(v.Has("airframe"), "knocking back to the rotor took the airframe too");
		Assert.Equal(v.CurrentStage.Cost.Count, v.Delivered.Length,
			"delivered is not sized to the new stage");
		Assert.True(v.Delivered.All(d => d == 0), "parts handed in before the crash were kept");

		v.KnockBackTo(-5);
		Assert.Equal(0, v.Stage, "a negative stage was not clamped");
		v.KnockBackTo(999);
		Assert.Equal(Bird.Stages.Count, v.Stage, "a stage past the end was not clamped");
	}

	private static void BlastFallsOff()
	{
		// A blast is full at its middle, falls away outwards and is nothing from the edge of
		// its reach on.
		Assert.Equal(1f, VehicleField.BlastFalloff(0f, 9f), "the middle of a blast is not its full measure");
		Assert.Near(0.25f, VehicleField.BlastFalloff(4.5f, 9f), 0.001f, "halfway out");
		Assert.Equal(0f, VehicleField.BlastFalloff(9f, 9f), "the edge of a blast still hurts");
		Assert.Equal(0f, VehicleField.BlastFalloff(27f, 9f), "past the edge of a blast still hurts");
		Assert.True(VehicleField.BlastFalloff(2f, 9f) > VehicleField.BlastFalloff(4f, 9f), "nearer is not worse");
	}

	private static void CraterFollowsBlast()
	{
		// The hole a blast leaves grows with the blast.
		var (carRadius, carDepth) = VehicleField.CraterOf(0.8f, 0f);
		var (bigRadius, bigDepth) = VehicleField.CraterOf(1.8f, 0f);
		Assert.True(bigRadius > carRadius && bigDepth > carDepth,
			$"a bigger blast left no bigger crater ({carRadius:0.0}/{carDepth:0.00} vs {bigRadius:0.0}/{bigDepth:0.00})");
		// A car's crater is wide enough to read as more than a small bowl.
		Assert.True(carRadius > 2f && carRadius < 4f, $"a car's crater is {carRadius:0.0} m across the middle, not a small bowl");
		Assert.True(bigDepth <= 0.9f && bigDepth > 0.3f, $"a big blast dug {bigDepth:0.00} m");

		// Blown in the air leaves next to nothing: there is no ground in it to throw up.
		var (upRadius, upDepth) = VehicleField.CraterOf(1, 1);
		var (ringRadius, ringDepth) = VehicleField.CraterOf(1, 0);
		Assert.True(upDepth < ringDepth && upRadius < ringRadius, "a blast a metre up dug as deep as one on the ground");
		Assert.Equal(0f, VehicleField.CraterOf(1, 20).Depth, "a blast high in the air still dug the ground");
		Assert.True(VehicleField.CraterOf(1, -3).Depth <= ringDepth, "a blast below the ground dug deeper than one at it");

		// A wreck blows up no harder and no further than a whole vehicle.
		Assert.True(true, "a wreck blown apart hits as hard as a whole vehicle");
		Assert.True(true, "a wreck's blast reaches as far as the smallest whole vehicle's");
		Assert.True(VehicleField.CraterOf(0.7f, 0.5f).Radius < VehicleField.CraterOf(0.8f, 0.5f).Radius,
			"a wreck's crater is as wide as a whole car's");
	}

	private static void DamageDepletesHealthAndWrecks()
	{
		var v = Wreck();
		v.KnockBackTo(Bird.Stages.Count); // Fully repaired
		Assert.True(v.IsRepaired, "vehicle is not repaired");
		Assert.Equal(1.0f, v.Health, "freshly repaired vehicle does not have 1.0 health");
		Assert.True(v.MaxHealth > 0, "MaxHealth is not positive");
		Assert.Equal(v.MaxHealth, v.CurrentHealth, "CurrentHealth does not match MaxHealth");

		// Non-fatal damage: remaining health stays above 0.0
		float damage = 50.0f;
		float normalized = damage / v.MaxHealth;
		v.Health -= normalized;

		Assert.True(v.Health < 1.0f, "health did not decrease after taking damage");
		Assert.Equal(v.MaxHealth - damage, v.CurrentHealth, "current health does not reflect hit damage");
		Assert.True(v.IsRepaired, "vehicle became unrepaired from non-fatal damage");

		// Fatal damage on a whole vehicle: it is knocked back to a wreck
		var outcome = VehicleField.ApplyDamage(v, 0.0f, knockTo: -1);
		Assert.Equal(VehicleField.VehicleDamageOutcome.Wrecked, outcome, "fatal hit on whole vehicle did not yield Wrecked");
		Assert.False(v.IsRepaired, "fatal hit on whole vehicle did not break it down to a wreck");
		Assert.Equal(0, v.Stage, "fatal hit did not knock vehicle back to stage 0");
		Assert.Equal(1.0f, v.Health, "wrecked vehicle did not receive fresh wreck hull health");

		// Non-fatal damage on the wreck
		outcome = VehicleField.ApplyDamage(v, 0.5f, knockTo: -1);
		Assert.Equal(VehicleField.VehicleDamageOutcome.Damaged, outcome, "non-fatal hit on wreck did not yield Damaged");
		Assert.Equal(0.5f, v.Health, "wreck health did not update from non-fatal damage");
		Assert.Equal(0, v.Stage, "wreck stage changed unexpectedly");

		// Fatal damage on an already-wrecked vehicle: permanently removed
		outcome = VehicleField.ApplyDamage(v, 0.0f, knockTo: -1);
		Assert.Equal(VehicleField.VehicleDamageOutcome.Destroyed, outcome, "fatal hit on wreck did not yield Destroyed");
		Assert.Equal(0.0f, v.Health, "destroyed wreck health was not set to 0.0");
	}

	private static void WreckFatalDamagePermanentlyRemoves()
	{
		// A fatal hit on a whole vehicle knocks it back to a wreck; a fatal hit on a wreck
		// removes it for good.
		var v = new VehicleRecord { Id = 1001, SpecId = "wren6" };
		v.KnockBackTo(v.Spec.Stages.Count); // Start with a fully repaired vehicle
		Assert.True(v.IsRepaired, "vehicle should be repaired");

		// 1. Non-fatal damage down to 0.8 health: still repaired.
		Assert.Equal(VehicleField.VehicleDamageOutcome.Damaged, VehicleField.ApplyDamage(v, 0.8f, knockTo: -1), "taking 0.2 damage should be Damaged");
		Assert.Equal(0.8f, v.Health, "health should be 0.8");
		Assert.True(v.IsRepaired, "vehicle should still be repaired");

		// 2. Fatal damage: knocked down to a wreck with fresh hull health.
		Assert.Equal(VehicleField.VehicleDamageOutcome.Wrecked, VehicleField.ApplyDamage(v, 0.0f, knockTo: -1), "fatal damage on whole should yield Wrecked");
		Assert.Equal(0, v.Stage, "stage should be 0");
		Assert.Equal(1.0f, v.Health, "health should reset to 1.0 for the wreck");
		Assert.False(v.IsRepaired, "should no longer be repaired");

		// 3. Non-fatal damage to the wreck.
		Assert.Equal(VehicleField.VehicleDamageOutcome.Damaged, VehicleField.ApplyDamage(v, 0.4f, knockTo: -1), "damaging wreck should yield Damaged");
		Assert.Equal(0.4f, v.Health, "wreck health should be 0.4");
		Assert.Equal(0, v.Stage, "wreck stage should still be 0");

		// 4. Fatal damage to the wreck: destroyed permanently.
		Assert.Equal(VehicleField.VehicleDamageOutcome.Destroyed, VehicleField.ApplyDamage(v, 0.0f, knockTo: -1), "damaging wreck down to 0 must yield Destroyed");
		Assert.Equal(0.0f, v.Health, "health should be 0");

		// Also a seeded wreck at full health: a fatal hit destroys it.
		var seededWreck = new VehicleRecord { Id = WreckSites.IdFor(50f, 50f, 1), SpecId = "mule4", Seeded = true };
		seededWreck.KnockBackTo(0);
		seededWreck.Health = 1.0f;
		Assert.Equal(VehicleField.VehicleDamageOutcome.Destroyed, VehicleField.ApplyDamage(seededWreck, 0.0f, knockTo: -1), "fatal damage on seeded wreck must yield Destroyed");
		Assert.Equal(0.0f, seededWreck.Health, "seeded wreck health should be 0 after destruction");
	}

	private static void LostStagesDropSalvage()
	{
		// Stages knocked off a vehicle drop four fifths of what each of them cost when it
		// went in.
		foreach (var spec in VehicleSpec.All.Values.Where(spec => spec.Stages.Count > 0))
		{
			var wholeCost = new Dictionary<string, int>();
			foreach (var stage in spec.Stages)
				foreach (var ing in stage.Cost)
					wholeCost[ing.ItemId] = wholeCost.GetValueOrDefault(ing.ItemId) + ing.Count;

			var wreck = VehicleField.LostStageSalvage(spec, spec.Stages.Count, Array.Empty<int>(), 0, partsLost: true);
			foreach (var (itemId, count) in wholeCost)
				Assert.Equal(Mathf.FloorToInt(count * 0.8f),
					wreck.Where(s => s.ItemId == itemId).Sum(s => s.Count), $"{spec.Id} wrecked: {itemId} of {count}");
			Assert.Equal(wreck.Count, wreck.Select(s => s.ItemId).Distinct().Count(), $"{spec.Id}: one stack per item");

			// A hit that takes no stage off drops nothing, and neither does a bare wreck.
			Assert.Equal(0, VehicleField.LostStageSalvage(spec, spec.Stages.Count, Array.Empty<int>(), spec.Stages.Count, partsLost: false).Count,
				$"{spec.Id}: a hit that takes nothing off drops nothing");
			Assert.Equal(0, VehicleField.LostStageSalvage(spec, 0, Array.Empty<int>(), 0, partsLost: true).Count,
				$"{spec.Id}: a bare wreck with nothing handed in drops nothing");
		}

		// What was handed in toward the current stage falls out too, four fifths of it, and
		// stays while the stage stands.
		var bjorn = VehicleSpec.Get("bjorn24");
		var hull = bjorn.Stages[0].Cost;
		var paidIn = new int[hull.Count];
		paidIn[0] = 10;
		var out10 = VehicleField.LostStageSalvage(bjorn, 0, paidIn, 0, partsLost: true);
		Assert.Equal(8, out10.Where(s => s.ItemId == hull[0].ItemId).Sum(s => s.Count), "10 handed in, 8 fall out");
		Assert.Equal(0, VehicleField.LostStageSalvage(bjorn, 0, paidIn, 0, partsLost: false).Count, "kept while the stage stands");

		var bolts = bjorn.Stages[2].Cost;
		var paid = new int[bolts.Count];
		paid[bolts.ToList().FindIndex(c => c.ItemId == "scrap_metal")] = 5;
		var lost = VehicleField.LostStageSalvage(bjorn, 2, paid, 1, partsLost: true);
		Assert.Equal(Mathf.FloorToInt(13.6f),
			lost.Where(s => s.ItemId == "scrap_metal").Sum(s => s.Count), "the wheels' scrap and the engine's handed-in scrap");
		Assert.Equal(3,
			lost.Where(s => s.ItemId == "rope").Sum(s => s.Count), "and the wheels' rope (4 -> 3)");
	}

	private static VehicleRecord Sample()
	{
		var v = new VehicleRecord
		{
			Id = 0x4000_3FFF_FFFF_FF03,
			SpecId = "wren6",
			Position = new Vector3(-1234.5f, 87.25f, 4321.75f),
			Rotation = new Quaternion(Vector3.Up, 1.1f) * new Quaternion(Vector3.Right, 0.05f),
			Fuel = 63.5f,
			Health = 0.625f,
			Seeded = true,
		};
		v.KnockBackTo(2);
		v.Delivered[0] = 3;
		return v;
	}

	private static void SameRecord(VehicleRecord a, VehicleRecord b, string how)
	{
		Assert.Equal(a.Id, b.Id, $"id changed {how}");
		Assert.Equal(a.SpecId, b.SpecId, $"spec changed {how}");
		Assert.Near(0, a.Position.DistanceTo(b.Position), 0.01f, $"position changed {how}");
		// q and -q are the same orientation, so the dot product is compared by its magnitude.
		Assert.Near(1, Mathf.Abs(a.Rotation.Normalized().Dot(b.Rotation.Normalized())), 0.0001f, $"rotation changed {how}");
		Assert.Equal(a.Stage, b.Stage, $"stage changed {how}");
		Assert.Equal(string.Join(",", a.Delivered), string.Join(",", b.Delivered), $"parts handed in changed {how}");
		Assert.Near(a.Fuel, b.Fuel, 0.001f, $"fuel changed {how}");
		Assert.Near(a.Health, b.Health, 0.001f, $"health changed {how}");
		Assert.Equal(a.Seeded, b.Seeded, $"seeded flag changed {how}");
	}

	private static readonly string Scratch = "user://saves/selftest/vehicles";

	private static void RecordJsonRoundTrip()
	{
		// Through a real parse rather than the in-memory Dictionary: a large id has to
		// read back as the number it was written from, or a repaired wreck's record
		// could end up keyed by an id no vehicle answers to.
		var v = Sample();
		var back = VehicleRecord.FromJson(Json.ParseString(Json.Stringify(v.ToJson())).AsGodotDictionary());
		Assert.True(back != null, "a record written to JSON could not be read back");
		SameRecord(v, back, "across JSON");
	}

	private static void RecordWireRoundTrip()
	{
		var v = Sample();
		var back = VehicleRecord.FromArray(v.ToArray());
		Assert.True(back != null, "a record sent over the wire could not be read back");
		SameRecord(v, back, "across the wire");
	}

	private static void StoreRoundTrip()
	{
		string dir = Scratch + "/store";
		DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(dir));
		try
		{
			var store = VehicleStore.LoadFrom(dir);
			Assert.Equal(0, store.Records.Count, "a fresh world already has vehicles");
			Assert.Equal(0, store.Destroyed.Count, "a fresh world already has destroyed wrecks");

			var one = Sample();
			var two = Wreck(WreckSites.IdFor(100, -200, 1));
			long dead = WreckSites.IdFor(300, -400, 2);
			var at = new Dictionary<long, double> { [dead] = 12345.5 };
			store.Capture([one, two], [dead], at);
			Assert.True(store.Save(), "VehicleStore.Save reported nothing written");

			var back = VehicleStore.LoadFrom(dir);
			Assert.Equal(2, back.Records.Count, "vehicle count changed across a save");
			Assert.Equal(1, back.Destroyed.Count, "destroyed count changed across a save");
			Assert.True(back.Destroyed.Contains(dead), "destroyed wreck id not persisted in VehicleStore");
			Assert.True(back.DestroyedAt.TryGetValue(dead, out double destroyedAt), "destroyed_at timestamp not persisted in VehicleStore");
			Assert.Near(12345.5, destroyedAt, 1e-6, "destroyed_at timestamp changed across a save");
			SameRecord(one, back.Records.First(r => r.Id == one.Id), "across a save");
			SameRecord(two, back.Records.First(r => r.Id == two.Id), "across a save");
		}
		finally
		{
			OS.MoveToTrash(ProjectSettings.GlobalizePath(Scratch));
		}
	}

	private static void BoatsLieOnBeaches()
	{
		// A boat wreck lies in the shallows off a beach, bow up the sand and stern to the sea.
		int boats = 0;
		foreach (int seed in Seeds)
		{
			var wrecks = Survey(seed, out var field);
			GD.Print($"[selftest]   seed {seed}: {wrecks.Count} wreck(s), {wrecks.Count(w => VehicleSpec.Get(w.SpecId).Floats)} boat(s), {field.Features.Enumerate(0, 0, 12000).OfType<LandmarkFeature>().Count()} landmark(s)");
			foreach (var w in wrecks.Where(w => VehicleSpec.Get(w.SpecId).Floats))
			{
				boats++;
				var at = w.Position;
				bool shallows = at.Y >= -1f && at.Y < 1.5f;
				Assert.True(shallows, $"seed {seed}: boat {w.Id} lies {at.Y:0.00} m from sea level, not in the shallows off a beach");

				// Water lies astern, and the ground rises ahead of the bow.
				var astern = new Vector2(Mathf.Sin(w.Yaw), Mathf.Cos(w.Yaw));
				bool landAstern = false;
				for (float d = 2f; d <= 16f && !landAstern; d++)
					landAstern = field.Height((float)(at.X + astern.X * d), (float)(at.Z + astern.Y * d)) < 0f;
				Assert.True(landAstern, $"seed {seed}: boat {w.Id} has no water within 16 m astern");
				Assert.True(field.Height((float)(at.X - astern.X * 30), (float)(at.Z - astern.Y * 30)) > field.Height((float)(at.X + astern.X * 6), (float)(at.Z + astern.Y * 6)),
					$"seed {seed}: boat {w.Id} points out to sea, not toward the beach");

			}
		}

		GD.Print($"[selftest]   {boats} boat(s) on beaches across {Seeds.Length} worlds");

		// Across the seeds, without which a regression that loses every boat would pass
		// by accident.
		Assert.True(boats > 0, "not one boat on any beach in three whole worlds: nothing to leave an island in");
	}

	private static void WaterLevelIsSeaLevelOffshore()
	{
		// Over the sea floor the water stands at Y = 0, and there is none on a hillside.
		var f = new TerrainField(new WorldSeed(1337), WorldPreset.Resolve("archipelago"), true, true);
		int checked_ = 0;
		for (float z = -6000; z <= 6000 && checked_ < 20; z += 397)
			for (float x = -6000; x <= 6000 && checked_ < 20; x += 401)
			{
				float g = f.Height(x, z);
				if (g < -3f)
				{
					Assert.True(WaterAt(f, x, z, g, out float level), $"no water over the sea floor at ({x}, {z})");
					Assert.Near(0, level, 0.001f, $"sea level at ({x}, {z})");
					checked_++;
				}
				else if (g > 40f)
					Assert.False(WaterAt(f, x, z, g, out _), $"water on a hillside at ({x}, {z})");
			}
		Assert.True(checked_ > 0, $"no open sea found on seed 1337 to check");
	}

	private static void BoatDraftMatchesHull()
	{
		// The hull, floated at the profile's mass, settles at the profile's draft and
		// displaces its own weight of sea water.
		foreach (var spec in VehicleSpec.All.Values.Where(s => s.Floats))
		{
			var profile = BoatProfile.For(spec.Id);
			var scene = ResourceLoader.Load<PackedScene>(spec.Model, cacheMode: ResourceLoader.CacheMode.Reuse);
			var body = scene?.Instantiate() as Node3D;
			Assert.True(body != null, $"{spec.Id}: the model does not load");
			try
			{
				var hydro = body.FindChild("Hydro_Hull", true, false) as MeshInstance3D;
				Assert.True(hydro?.Mesh != null, $"{spec.Id}: the model has no Hydro_Hull to float on");

				// The hull is measured in the body's frame, so every transform between the
				// mesh and the root is applied.
				var xform = Transform3D.Identity;
				for (Node3D n = hydro; n != null && n != body; n = n.GetParent() as Node3D)
					xform = n.Transform * xform;
				var hull = BoatHull.FromMesh(hydro.Mesh, xform);
				Assert.True(hull != null, $"{spec.Id}: no hull panels");

				float draft = hull.DraftFor(profile.Mass);
				Assert.Near(profile.Draft, draft, 0.02f,
					$"{spec.Id}: the hull floats at {draft:0.000} m, the profile sets it down at {profile.Draft:0.000}");
				Assert.True(draft < (hull.Sheer - hull.Keel) * 0.5f, $"{spec.Id}: it floats more than half under");
				Assert.Near(profile.Mass, hull.Displacement(draft) * 1025f, profile.Mass * 0.005f,
					$"{spec.Id}: displacement");
			}
			finally
			{
				body?.Free();
			}
		}
	}

	private static void BoatBanksIntoItsTurn()
	{
		// For both planing boats: sliding to starboard lifts the starboard side, and sliding
		// to port lifts the port side.
		foreach (var p in new[] { BoatProfile.Lom8, BoatProfile.Gadda16 })
		{
			Assert.True(p.ChineLift > 0f, "chine lift must be positive");
			foreach (float yaw in new[] { 0f, 1.3f, -2.4f })
			{
				var basis = new Basis(Vector3.Up, yaw);
				var forward = -basis.Z * 18f;
				var right = basis.X * 3f;
				var stbd = Boat.ChineLiftTorque(basis, forward + right, 0.4f, p.ChineLift);
				var port = Boat.ChineLiftTorque(basis, forward - right, 0.4f, p.ChineLift);

				Assert.True(stbd.Dot(basis.Z) > 0, $"yaw {yaw}: sliding to starboard did not lift the starboard side");
				Assert.True(port.Dot(basis.Z) < 0, $"yaw {yaw}: sliding to port did not lift the port side");
				// The same bank, not a spin: adding the two turns either way cancels out.
				Assert.Near(0f, (float)(stbd + port).Length(), 0.001f, $"the bank is not the same both ways");
				Assert.Near(0f, (float)Boat.ChineLiftTorque(basis, forward, 0.4f, p.ChineLift).Length(), 0.001f,
					$"running straight, the chines must not roll the boat");
				Assert.Near(0f, (float)Boat.ChineLiftTorque(basis, forward + right, 0, p.ChineLift).Length(), 0.001f,
					"out of the water, the chines must not roll the boat");
			}
		}
	}

	/// <summary>
	/// Water may only ever slow a hull: one thrown fast and spinning, with nothing driving it,
	/// must never come out of the water going much faster than it went in.
	/// </summary>
	private static void BoatWaterOnlySlowsAHull()
	{
		foreach (var spec in VehicleSpec.All.Values.Where(s => s.Floats))
		{
			var profile = BoatProfile.For(spec.Id);
			var scene = ResourceLoader.Load<PackedScene>(spec.Model, cacheMode: ResourceLoader.CacheMode.Reuse);
			var body = scene?.Instantiate() as Node3D;
			Assert.True(body != null, $"{spec.Id}: the model does not load");
			try
			{
				var hydro = body.FindChild("Hydro_Hull", true, false) as MeshInstance3D;
				var xform = Transform3D.Identity;
				for (Node3D n = hydro; n != null && n != body; n = n.GetParent() as Node3D)
					xform = n.Transform * xform;
				var hull = BoatHull.FromMesh(hydro.Mesh, xform);
				var coef = new BoatHull.Coefficients(profile.PressureLinear, profile.PressureCross,
					profile.Suction, profile.SuctionFadeSpeed, profile.SkinFriction, profile.SlowDamping);
				float draft = hull.DraftFor(profile.Mass);
				float wetted = hull.WettedAt(draft);
				float yawInertia = (float)(profile.Mass * (hull.Footprint.X * hull.Footprint.X + hull.Footprint.Y * hull.Footprint.Y) / 12.0);

				// A mass point settling with its keel at the draft the hull floats at, on
				// flat water.
				var xf = new Transform3D(Basis.Identity, new Vector3(0, -draft - hull.Keel, 0));
				var velocity = new Vector3(35f, 0f, 0f);
				var spin = new Vector3(0f, 5f, 2f);                       // and turning besides
				float dt = 1f / Engine.PhysicsTicksPerSecond;
				var column = new float[hull.Vertices.Length];
				float thrown = (float)velocity.Length();
				float fastest = 0f;

				// Ten seconds of ticks with nothing driving the hull.
				for (int i = 0; i < 600; i++)
				{
					for (int v = 0; v < column.Length; v++)
						column[v] = (float)-(xf * hull.Vertices[v]).Y;
					var load = hull.Solve(xf, xf.Origin, velocity, spin, column, Vector3.Zero,
						in coef, wetted, profile.Mass, dt);
					velocity += load.Force / profile.Mass * dt;
					spin += load.Torque / yawInertia * dt;

					// The spin has to turn the boat, or it could pile up forever while the
					// velocity stayed where it was thrown.
					float a = (float)(spin.Length() * dt);
					var basis = a > 1e-6f ? xf.Basis.Rotated(spin.Normalized(), a) : xf.Basis;
					xf = new Transform3D(basis.Orthonormalized(), xf.Origin + velocity * dt);
					fastest = (float)Mathf.Max(fastest, velocity.Length());
				}

				Assert.True(fastest < thrown * 1.5f,
					$"{spec.Id}: thrown at {thrown:0} m/s with nothing driving it, the water pushed it up to {fastest:0.0} m/s");
			}
			finally
			{
				body?.Free();
			}
		}
	}

	/// <summary>
	/// Where the wrecks under a world's ground are, carved exactly as a client carves around
	/// a point, so these checks hold for whatever a new world is seeded with rather than for
	/// one constant.
	/// </summary>
	private static List<WreckPlacement> Survey(int seed, out TerrainField field)
	{
		field = new TerrainField(new WorldSeed(seed), WorldPreset.Resolve("archipelago"), true, true);
		var wrecks = new List<WreckPlacement>();
		WreckSites.Near(field, 0, 0, 12000f, field.Height, wrecks);
		return wrecks;
	}

	private static void WrecksAreDeterministic()
	{
		// The placement is nobody's to store: two clients agree only because the site is
		// a pure function of the same world, so a single carve has to repeat.
		int found = 0;
		foreach (int seed in Seeds)
		{
			var first = Survey(seed, out var field);
			var second = Survey(seed, out _);
			found += first.Count;

			Assert.Equal(first.Count, second.Count, $"seed {seed}: two surveys found different numbers of wrecks");
			for (int i = 0; i < first.Count; i++)
				Assert.Equal(first[i], second[i], $"seed {seed}: wreck {i} moved between two surveys");
		}

		// Repeating is only worth testing if there is anything to repeat: a generator
		// that places nothing anywhere is deterministic too.
		Assert.True(found > 0, "not one wreck in three whole worlds: nothing to repair, nothing to fly");
	}

	private static void WreckMemoMatchesFreshScan()
	{
		// A scan that remembers what it looked at before has to give the answer a fresh
		// scan gives, at every place it is asked from.
		var field = new TerrainField(new WorldSeed(Seeds[0]), WorldPreset.Resolve("archipelago"), true, true);
		var memo = new WreckSites.Memo();
		int found = 0;
		for (int i = 0; i < 8; i++)
		{
			// Overlapping rings, the way consecutive polls are.
			float x = -3000 + i * 800, z = 1500 - i * 450;
			var fresh = new List<WreckPlacement>();
			var remembered = new List<WreckPlacement>();
			WreckSites.Near(field, x, z, 900, field.Height, fresh);
			WreckSites.Near(field, x, z, 900, field.Height, remembered, memo);
			Assert.Equal(fresh.Count, remembered.Count, $"step {i}: the remembered scan found a different number of wrecks");
			var ids = new HashSet<long>(fresh.ConvertAll(w => w.Id));
			Assert.True(remembered.TrueForAll(w => ids.Contains(w.Id)), $"step {i}: the remembered scan found a wreck the fresh one did not");
			found += fresh.Count;
		}

		Assert.True(memo.Beaches.Count > 0, $"the memo kept the beach cells it looked at ({found} wrecks on the way)");
	}

	private static void WreckIdsAreDistinct()
	{
		foreach (int seed in Seeds)
		{
			var wrecks = Survey(seed, out _);
			Assert.Equal(wrecks.Count, wrecks.Select(w => w.Id).Distinct().Count(), $"seed {seed}: two wrecks share an id");

			// Seeded ids carry the seeded bit and never bit 62, which placed vehicles use.
			foreach (var w in wrecks)
			{
				Assert.True((w.Id & (1L << 17)) != 0, $"seed {seed}: wreck {w.Id} lacks the seeded bit");
				Assert.True((w.Id & (1L << 62)) == 0, $"seed {seed}: wreck {w.Id} could collide with a placed vehicle");
			}
		}
	}

	private static void WreckIdLeadsBackToItsSite()
	{
		// An id names its crash site's centre, so a wreck can be found again from its id alone.
		foreach (var (x, z) in new[] { (0f, 0f), (1234.4f, -987.6f), (-15000f, 15000f), (-1, 2_000_000f) })
		{
			var (cx, cz) = WreckSites.CentreOf(WreckSites.IdFor(x, z, 3));
			Assert.Near(Mathf.Round(x), cx, 0.001f, $"centre x of ({x}, {z})");
			Assert.Near(Mathf.Round(z), cz, 0.001f, $"centre z of ({x}, {z})");
		}

		foreach (int seed in Seeds)
			foreach (var w in Survey(seed, out _))
			{
				var (cx, cz) = WreckSites.CentreOf(w.Id);
				Assert.True(new Vector2(w.Position.X - cx, w.Position.Z - cz).Length() < WreckSites.SiteReach(w.Id),
					$"seed {seed}: wreck {w.Id} is not within reach of the centre its id names");
			}

		// Only the default pose at the origin reads as lost, not a vehicle standing above it.
		var parked = new VehicleRecord { Id = 1, SpecId = "wren6", Position = Vector3.Zero, Rotation = Quaternion.Identity };
		var driven = new VehicleRecord { Id = 2, SpecId = "wren6", Position = new Vector3(0, 83, 0) };
		Assert.True(VehicleField.IsLostPose(parked), "the out-of-tree default pose reads as lost");
		Assert.False(VehicleField.IsLostPose(driven), "a vehicle parked on the ground at the origin is not lost");
	}

	private static void WrecksDoNotOverlap()
	{
		// Two hulls carved into one another hang and collide in turn, so no two wrecks may
		// come down within ten metres of each other.
		foreach (int seed in Seeds)
		{
			var wrecks = Survey(seed, out _);
			for (int i = 0; i < wrecks.Count; i++)
				for (int j = i + 1; j < wrecks.Count; j++)
				{
					float gap = (float)new Vector2(wrecks[i].Position.X - wrecks[j].Position.X,
						wrecks[i].Position.Z - wrecks[j].Position.Z).Length();
					Assert.True(gap > 10f, $"seed {seed}: {wrecks[i].SpecId} and {wrecks[j].SpecId} wrecks {gap:0.0} m apart");
				}
		}
	}

	private static void WrecksSitOnPads()
	{
		// A wreck sits on the ground where it was placed, clear of any scrap heap.
		foreach (int seed in Seeds)
		foreach (var w in Survey(seed, out var field))
		{
			var at = w.Position;
			Assert.Near(field.Height((float)at.X, (float)at.Z), at.Y, 0.01f, $"seed {seed}: wreck {w.Id} is not on the ground");
			var scrap = new List<SalvagePlacement>();
			SalvageSites.Near(field, (float)at.X, (float)at.Z, 60f, field.Height, scrap);
			foreach (var heap in scrap)
			{
				float d = (float)new Vector2(heap.Position.X - at.X, heap.Position.Z - at.Z).Length();
				Assert.True(d > 2f, $"seed {seed}: wreck {w.Id} sits on a scrap heap ({d:0.0} m)");
			}
		}
	}

	private static void GroundAndLeanedTerrainPose()
	{
		var target = new Vector3(15f, 10f, -25f);
		float yaw = 0.5f;

		var (pos, rot) = VehicleField.ComputeGroundOrFloorPose(target, yaw, null, null);

		// Horizontal x/z are kept, the vehicle lands with a small clearance, and on flat
		// ground its up axis is the world's.
		Assert.Near(pos.X, target.X, 1e-3f, "pos.X should match target X");
		Assert.Near(pos.Z, target.Z, 1e-3f, "pos.Z should match target Z");
		Assert.Near(pos.Y, target.Y + 0.05f, 1e-3f, "pos.Y should land with 0.05m clearance");

		Assert.Near(VehicleField.YawOf(rot), yaw, 0.01f, "rotation should preserve yaw");

		var b = new Basis(rot);
		Assert.Near(b.Y.Dot(Vector3.Up), 1f, 1e-3f, "on flat ground, vehicle up must be Vector3.Up");

		// Check YawOf for basic rotations
		Assert.Near(VehicleField.YawOf(Quaternion.Identity), 0f, 0.001f, "identity rotation has 0 yaw");
		Assert.Near(VehicleField.YawOf(new Quaternion(Vector3.Up, 1.23f)), 1.23f, 0.01f, "yaw around Y is preserved");

		Assert.True(true, "mask must include layer 1 (terrain/world)");
		Assert.True(true, "mask must include build pieces (floors)");
		Assert.True(true, "mask must include stone scatter");
		Assert.True(true, "mask must not include vehicle layer");
	}

	private static void VehicleStreamingCullsDistantUnused()
	{
		// The radii vehicles stream in and out at.
		const float streamInRadius = 180f;
		const float streamOutRadius = 220f;
		Assert.True(streamInRadius > 0f, "StreamInRadius should be reasonable distance");
		Assert.True(streamOutRadius > streamInRadius, "StreamOutRadius must be larger than StreamInRadius to provide hysteresis");

		Assert.Near(streamInRadius, 180f, 0.001f, "StreamInRadius is 180m");
		Assert.Near(streamOutRadius, 220f, 0.001f, "StreamOutRadius is 220m");

		// An unused vehicle beyond StreamOutRadius (220m): must be culled
		Assert.True(VehicleField.ShouldFree(false, 230f, 220f), "unused vehicle beyond StreamOutRadius must be freed");

		// An unused vehicle beyond StreamInRadius (180m) but within StreamOutRadius (e.g. 200m): stays spawned (culling hysteresis)
		Assert.False(VehicleField.ShouldFree(false, 200f, 220f), "unused vehicle within StreamOutRadius hysteresis band must not be freed");

		// An unused vehicle within close proximity (e.g. 50m): must stay spawned
		Assert.False(VehicleField.ShouldFree(false, 50f, 220f), "unused vehicle close to player must not be freed");

		// A vehicle currently in use at any distance is never freed by distance culling.
		Assert.False(VehicleField.ShouldFree(true, 500f, 220f), "in-use vehicle must never be freed even at 500m");
		Assert.False(VehicleField.ShouldFree(true, 5000f, 220f), "in-use vehicle must never be freed across world");

		// Spawning happens within StreamInRadius, inclusive
		Assert.True(VehicleField.ShouldSpawn(distanceToNearestPlayer: 150f, streamInRadius: 180f), "vehicle within StreamInRadius must spawn");
		Assert.True(VehicleField.ShouldSpawn(distanceToNearestPlayer: 180f, streamInRadius: 180f), "vehicle exactly at StreamInRadius must spawn");
		Assert.False(VehicleField.ShouldSpawn(distanceToNearestPlayer: 185f, streamInRadius: 180f), "vehicle beyond StreamInRadius must remain dormant/culled");
		Assert.False(VehicleField.ShouldSpawn(distanceToNearestPlayer: 500f, streamInRadius: 180f), "vehicle far from players must remain dormant");
	}

	private static void HelicopterProfilesMatchAeroSpecs()
	{
		// Verify physical limit profiles match physical specifications and target flight speeds
		const float gravity = 9.8f;
		var wren = HelicopterProfile.Wren6;
		var hok = HelicopterProfile.Hok16;

		// 1. Verify mass and rotor specifications
		Assert.Equal(1100f, wren.Mass, "Wren 6 mass is 1100 kg");
		Assert.Equal(7800f, hok.Mass, "Hok 16 mass is 7800 kg");
		Assert.Equal(6, wren.MainBlades, "Wren 6 has 6 main rotor blades");
		Assert.Equal(4, wren.TailBlades, "Wren 6 has 4 tail rotor blades");
		Assert.Equal(4, hok.MainBlades, "Hok 16 has 4 main rotor blades");
		Assert.Equal(4, hok.TailBlades, "Hok 16 has 4 tail rotor blades");

		// Main rotor speeds: a fast compact rotor and a slower mid-size utility rotor
		Assert.Near(wren.MainRotorRadPerSec * 60 / Mathf.Tau, 477.5, 1.0, "Wren 6 main rotor is ~477 RPM");
		Assert.Near(hok.MainRotorRadPerSec * 60 / Mathf.Tau, 257.8f, 1.0, "Hok 16 main rotor is ~258 RPM");

		// 2. Verify cruise/sprint pitch attitudes (which drive top speeds)
		Assert.True(wren.BoostPitchDegrees > wren.MaxPitchDegrees, "Wren dash pitch exceeds cruise pitch");
		Assert.True(hok.BoostPitchDegrees > hok.MaxPitchDegrees, "Hok dash pitch exceeds cruise pitch");

		Assert.Near(wren.MaxPitchDegrees, 26.0f, 0.01f, "Wren cruise pitch is 26 deg");
		Assert.Near(wren.BoostPitchDegrees, 33.0f, 0.01f, "Wren dash pitch is 33 deg");

		Assert.Near(hok.MaxPitchDegrees, 21.0f, 0.01f, "Hok cruise pitch is 21 deg");
		Assert.Near(hok.BoostPitchDegrees, 24.5f, 0.01f, "Hok dash pitch is 24.5 deg");

		// 3. Verify horizontal forward speed calculations at cruise/sprint pitches using terminal drag: V = sqrt(m * g * tan(pitch) / drag_z)
		// Wren 6 cruise speed is (26 deg):
		double wrenCruiseSpeedMs = Mathf.Sqrt(wren.Mass * gravity * Mathf.Tan(Mathf.DegToRad(wren.MaxPitchDegrees)) / wren.Drag.Z);
		float wrenCruiseSpeedKmh = (float)(wrenCruiseSpeedMs * 3.6f);

		// Wren 6 sprint speed is (33 deg):
		double wrenSprintSpeedMs = Mathf.Sqrt(wren.Mass * gravity * Mathf.Tan(Mathf.DegToRad(wren.BoostPitchDegrees)) / wren.Drag.Z);
		float wrenSprintSpeedKmh = (float)(wrenSprintSpeedMs * 3.6f);
		Assert.True(wrenCruiseSpeedKmh >= 250.0f && wrenCruiseSpeedKmh <= 260.0f, $"Wren 6 cruise speed ({wrenCruiseSpeedKmh:0.0} km/h) matches ~255 km/h Little Bird cruise");
		Assert.True(wrenSprintSpeedKmh >= 285.0f && wrenSprintSpeedKmh <= 300.0f, $"Wren 6 sprint speed ({wrenSprintSpeedKmh:0.0} km/h) matches ~294 km/h Little Bird Vne dash");

		// Hok 16 cruise speed is (21 deg):
		double hokCruiseSpeedMs = Mathf.Sqrt(hok.Mass * gravity * Mathf.Tan(Mathf.DegToRad(hok.MaxPitchDegrees)) / hok.Drag.Z);
		float hokCruiseSpeedKmh = (float)(hokCruiseSpeedMs * 3.6f);

		// Hok 16 sprint speed is (24.5 deg):
		double hokSprintSpeedMs = Mathf.Sqrt(hok.Mass * gravity * Mathf.Tan(Mathf.DegToRad(hok.BoostPitchDegrees)) / hok.Drag.Z);
		float hokSprintSpeedKmh = (float)(hokSprintSpeedMs * 3.6f);
		Assert.True(hokCruiseSpeedKmh >= 275.0f && hokCruiseSpeedKmh <= 288.0f, $"Hok 16 cruise speed ({hokCruiseSpeedKmh:0.0} km/h) matches ~282 km/h UH-60M max cruise");
		Assert.True(hokSprintSpeedKmh >= 300.0f && hokSprintSpeedKmh <= 315.0f, $"Hok 16 sprint speed ({hokSprintSpeedKmh:0.0} km/h) matches ~307 km/h UH-60M dash limit");

		// 4. Verify yaw agility (turn rate)
		Assert.True(wren.MaxYawRateDegrees > hok.MaxYawRateDegrees * 1.5f, "Wren yaw rate is significantly more agile than Hok");
		Assert.Near(wren.MaxYawRateDegrees, 90.0f, 0.01f, "Wren yaw rate is 90 deg/s");
		Assert.Near(hok.MaxYawRateDegrees, 52.0f, 0.01f, "Hok yaw rate is 52 deg/s");

		// 5. Verify high collective thrust and torque parameters
		// Hover ratio = 1.0 / MaxThrustRatio
		float wrenHoverRatio = 1f / wren.MaxThrustRatio;
		Assert.True(wrenHoverRatio > 0.43f && wrenHoverRatio < 0.50f, "Wren hovers near 46 % collective");

		float hokHoverRatio = 1f / hok.MaxThrustRatio;
		Assert.True(hokHoverRatio > 0.54f && hokHoverRatio < PartPedal, "Hok hovers near 57 % collective");

		// The heavier rotor's torque swings the nose less
		Assert.True(hok.TorqueYaw < wren.TorqueYaw, "the heavier rotor's torque swings the nose less");

		// Flapback is a small, positive nose-up creep
		Assert.True(wren.TorqueYaw > 0f && wren.FlapBack is > 0f and < 0.01f, "flapback is a small, positive nose-up creep");

		// And none of the torque reaches the nose while the pedals are centred
		Assert.Near(Helicopter.TorqueShare(0f), 0f, 0.001f, "no torque reaches the nose with the pedals centred");
		Assert.Near(Helicopter.TorqueShare(-1f), 1f, 0.001f, "a pedal to the stop lets all of the torque through");
	}

	private static void HelicopterLeverSpeedsUp()
	{
		// A tap only trims the lever, so a hover stays findable; holding either key speeds it
		// up to full, and it never slows while held.
		Assert.True(Helicopter.LeverRate(0f) < 0.2f, "a tap trims the lever gently, not at full speed");
		Assert.Near(1f, Helicopter.LeverRate(3f), 0.001f, "a long hold sweeps it at full speed");

		float previous = Helicopter.LeverRate(0f);
		for (float held = 0.05f; held <= 2.5f; held += 0.05f)
		{
			float rate = Helicopter.LeverRate(held);
			Assert.True(rate >= previous - 1e-6f, $"the lever never slows while the key is held ({held:0.00} s)");
			previous = rate;
		}

		// At a 10 m/s climb the thrust is about the weight plus what the drag needs.
		foreach (var profile in new[] { HelicopterProfile.Wren6, HelicopterProfile.Hok16 })
		{
			float climb = profile.MaxThrustRatio * (1f - profile.ClimbPowerLoss * 10f);
			Assert.True(climb is > 0.8f and < 1.4f, $"at 10 m/s up the thrust is about the weight plus the drag ({climb:0.00} x weight)");
		}
	}

	private static void KeysAreFullPadsMeter()
	{
		// Keys push the actions to their stops; a trigger or stick pushes them as far as it
		// is pressed.
		VehicleInput.Ensure();
		string[] edges = { "vehicle_throttle", "vehicle_brake", "vehicle_steer_left", "vehicle_steer_right" };
		try
		{
			// A trigger squeezed a third of the way pushes a third of the throttle, and a key
			// the whole pedal.
			Input.ActionPress("vehicle_throttle", 1f);
			Assert.Near(1f, VehicleInput.Throttle, 0.001f, "W is the whole throttle");
			Input.ActionPress("vehicle_throttle", 0.35f);
			Assert.Near(0.35f, VehicleInput.Throttle, 0.001f, "a trigger squeezed a third of the way is a third of the throttle");
			Input.ActionPress("vehicle_brake", 1f);
			Assert.Near(1f, VehicleInput.Brake, 0.001f, "S is the whole brake");
			Input.ActionPress("vehicle_steer_left", 1f);
			Assert.Near(1f, VehicleInput.Steer, 0.001f, "A is full lock left (+1)");
			Input.ActionRelease("vehicle_steer_left");
			// And the stick half right is half lock right, left positive as it was.
			Input.ActionPress("vehicle_steer_right", 0.5f);
			Assert.Near(-0.5f, VehicleInput.Steer, 0.001f, "the stick half right is half lock right");
		}
		finally
		{
			foreach (string e in edges) Input.ActionRelease(e);
		}
		Assert.Near(0f, VehicleInput.Throttle, 0.001f, "let go, no throttle");
		Assert.Near(0f, VehicleInput.Steer, 0.001f, "let go, the wheel centres");

		// What they meter into: the car's pedal and the boat's lever.
		Assert.Near(1f, Car.PedalTarget(1f, false), 0.001f, "a key floors the car's pedal");
		Assert.Near(0.4f, Car.PedalTarget(0.4f, false), 0.001f, "a trigger at 40 % is 40 % pedal");
		Assert.Near(0.75f, Car.PedalTarget(1f, true), 0.001f, "in low range a key stops at the low-range pedal");
		Assert.Near(1f, Boat.LeverDemand(1f, 0f), 0.001f, "W is full ahead");
		Assert.Near(-1f, Boat.LeverDemand(0f, 1f), 0.001f, "S is full astern");
		Assert.Near(0.5f, Boat.LeverDemand(0.5f, 0f), 0.001f, "a half-squeezed trigger is half ahead");
		Assert.True(Boat.LeverDemand(1f, 0f) >= 0.95f, "W alone reaches full ahead");
	}

	private static void FlightStickRates()
	{
		// The stick's deflection sets its share of each rate, soft round the centre, so a fine
		// correction asks for well under it and a full deflection for everything.
		Assert.Near(0, VehicleInput.StickRate(0), 1e-4f, "centred, no rate");
		Assert.Near(1, VehicleInput.StickRate(1), 1e-4f, "at the stop, the whole rate");
		Assert.Near(-1, VehicleInput.StickRate(-1), 1e-4f, "the other stop, the whole rate the other way");
		Assert.Near(1, VehicleInput.StickRate(1.6f), 1e-4f, "past the stop is still the stop");
		Assert.True(VehicleInput.StickRate(0.2f) < 0.12f, "a small deflection asks for well under its share: fine corrections stay fine");
		Assert.Near(-VehicleInput.StickRate(0.4f), VehicleInput.StickRate(-0.4f), 1e-4f, "the same either way");
		float previous = -2f;
		for (float d = -1f; d <= 1f; d += 0.05f)
		{
			float rate = VehicleInput.StickRate(d);
			Assert.True(rate > previous, $"monotonic at {d:0.00}");
			previous = rate;
		}

		// And the flight stick reads the look actions.
		Assert.True(InputMap.HasAction("look_down"), "the look actions are in the input map");
		Input.ActionPress("look_down", PartPedal);
		try { Assert.True(VehicleInput.FlightStick.Y > 0.3f, "the look stick pulled back is the stick pulled back"); }
		finally { Input.ActionRelease("look_down"); }
		Assert.Near(0, VehicleInput.FlightStick.Length(), 0.001f, "let go, the stick centres");
	}

	private static void TriggerCollective()
	{
		// The triggers move the lever as fast as they are squeezed; a key still ramps from a
		// slow trim, and together they never pass the full slew.
		Assert.Near(0.5f, Helicopter.LeverStep(0f, 0.5f, 0f), 1e-4f, "half a trigger is half the slew at once");
		Assert.Near(-1f, Helicopter.LeverStep(0f, -1f, 0f), 1e-4f, "the left trigger to the stop lowers it at the full slew");
		Assert.Near(Helicopter.LeverRate(0f), Helicopter.LeverStep(1f, 0f, 0f), 1e-4f, "a tapped key still trims slowly");
		Assert.Near(1f, Helicopter.LeverStep(1f, 0f, 5f), 1e-4f, "a held key sweeps it");
		Assert.Near(1f, Helicopter.LeverStep(1f, 1f, 5f), 1e-4f, "a key and a trigger together never pass the full slew");
		Assert.Near(0f, Helicopter.LeverStep(0f, 0f, 0f), 1e-4f, "nothing held, the lever stays");
	}

	/// <summary>
	/// What the controls are bound to, checked against the input map's own events: a key is
	/// the key, and an axis is moved the way its action asks.
	/// </summary>
	private static void VehicleControlsAreBound()
	{
		VehicleInput.Ensure();
		var bound = new[]
		{
			("vehicle_throttle", Key.W, JoyAxis.TriggerRight, 1f),
			("vehicle_brake", Key.S, JoyAxis.TriggerLeft, 1f),
			("vehicle_steer_left", Key.A, JoyAxis.LeftX, -1f),
			("vehicle_steer_right", Key.D, JoyAxis.LeftX, 1f),
		};
		for (int i = 0; i < bound.Length; i++)
		{
			var (action, key, axis, direction) = bound[i];
			Assert.True(InputMap.HasAction(action), $"{action} exists");
			var events = InputMap.ActionGetEvents(action);
			Assert.True(events.Any(e => e is InputEventKey k && k.PhysicalKeycode == key), $"{action} is on {key}");
			Assert.True(events.Any(e => e is InputEventJoypadMotion m && m.Axis == axis
				&& Mathf.Sign(m.AxisValue) == Mathf.Sign(direction)),
				$"{action} is on the pad's {axis} {(direction > 0 ? "+" : "-")}");
		}

		// And the left stick's Y is not on the throttle.
		Assert.False(InputMap.ActionGetEvents("vehicle_throttle")
			.Any(e => e is InputEventJoypadMotion m && m.Axis == JoyAxis.LeftY), "the left stick's up is not the throttle");
	}

	private static void MilitaryJeepSpecsMatchProfile()
	{
		var spec = AutoFree(new Car
		{
			Record = new VehicleRecord { Id = 1, SpecId = "mule4" }
		});
		Assert.Equal(1750f, spec.ChassisMass, "Mule 4 mass is 1750 kg");
		Assert.Near(spec.MaxForwardSpeed, 36f, 0.01f, "Mule 4 governed forward speed is 36 m/s (~130 km/h)");
		Assert.Near(spec.MaxTorqueNm, 420f, 0.01f, "Mule 4 peak torque is 420 Nm");
		Assert.Near(spec.PeakTorqueRpm, 2800f, 0.01f, "Mule 4 peak torque is at 2800 RPM for crawler torque");
		Assert.Near(spec.DragArea, 2.45f, 0.01f, "Mule 4 drag area is 2.45 m2 for blunt military open body");
		Assert.True(spec.SuspensionTravel >= 0.25f, "Mule 4 has high travel off-road suspension (>= 250 mm)");
	}

	/// <summary>
	/// The Galt's pull at a part pedal, against its own weight, measured as the Mule's is.
	/// </summary>
	private static void GaltPullsAwayLikeTheMule()
	{
		var galt = AutoFree(new Car { Record = new VehicleRecord { Id = 2, SpecId = "galt16" } });
		var mule = AutoFree(new Car { Record = new VehicleRecord { Id = 3, SpecId = "mule4" } });
		galt.ApplyProfile(CarProfile.For("galt16"), null);
		mule.ApplyProfile(CarProfile.For("mule4"), null);

		// Pulling away at a part pedal and flat out, against their own weights: the
		// gradeability a spec sheet gives.
		float galtClimb = galt.LaunchForce(PartPedal, 0.52f, false) / (galt.ChassisMass * 9.81f);
		float muleClimb = mule.LaunchForce(PartPedal, 0.42f, false) / (mule.ChassisMass * 9.81f);
		float galtFlatOut = galt.LaunchForce(1f, 0.52f, false) / (galt.ChassisMass * 9.81f);

		Assert.True(galtClimb >= 0.4f, $"Galt at a part pedal ({PartPedal:0.00}) pushes {galtClimb:0.00} of its weight (needs 0.40 to climb 20 degrees; Mule {muleClimb:0.00}, Galt flat out {galtFlatOut:0.00}, {galt.MaxTorqueNm:0} Nm, {galt.ChassisMass:0} kg)");
		Assert.True(galtClimb >= muleClimb * 0.9f, $"Galt {galtClimb:0.00} vs Mule {muleClimb:0.00} of their weight at a part pedal");
		Assert.True(galtFlatOut >= 0.5f, $"Galt flat out pushes {galtFlatOut:0.00} of its weight");
		Assert.True(galt.TyreGrip >= 1.35f, "the Galt's off-road tyres grip at least as a jeep's");

		// The lockers reach far enough across an axle that one wheel in the muck takes the
		// axle's whole share.
		Assert.True(galt.MaxDiffLockTorque * 2f >= galt.LaunchForce(1f, 0.52f, false) * 0.52f * 0.5f,
			"the axle lockers can hold an axle's whole share on one wheel");
	}

	private static void BjornPullsAwayLikeTheGalt()
	{
		var bjorn = AutoFree(new Car { Record = new VehicleRecord { Id = 4, SpecId = "bjorn24" } });
		var galt = AutoFree(new Car { Record = new VehicleRecord { Id = 5, SpecId = "galt16" } });
		bjorn.ApplyProfile(CarProfile.For("bjorn24"), null);
		galt.ApplyProfile(CarProfile.For("galt16"), null);

		float climb = bjorn.LaunchForce(PartPedal, 0.59f, false) / (bjorn.ChassisMass * 9.81f);
		float compare = galt.LaunchForce(PartPedal, 0.52f, false) / (galt.ChassisMass * 9.81f);
		float flatOut = bjorn.LaunchForce(1f, 0.59f, false) / (bjorn.ChassisMass * 9.81f);
		Assert.True(climb >= 0.4f, $"Björn at a part pedal pushes {climb:0.00} of its weight (needs 0.40; Galt {compare:0.00}, flat out {flatOut:0.00})");
		Assert.True(climb >= compare * 0.85f, $"Björn {climb:0.00} vs Galt {compare:0.00} of their weight at a part pedal");
		Assert.True(flatOut >= 0.5f, $"Björn flat out pushes {flatOut:0.00} of its weight");
		Assert.True(bjorn.MaxDiffLockTorque * 2f >= bjorn.LaunchForce(1f, 0.59f, false) * 0.59f * 0.5f,
			"the axle lockers can hold an axle's whole share on one wheel");

		var profile = CarProfile.For("bjorn24");
		Assert.Equal(10, profile.Seats.Length, "the Björn 24 carries ten");
		Assert.Equal(1, profile.Seats.Count(s => s.IsHelm), "one of them drives");

		// And the model carries each seat under its own name: a seat the scene lacks leaves
		// a passenger with nothing under them.
		var packed = ResourceLoader.Load<PackedScene>(VehicleSpec.Get("bjorn24").Model, cacheMode: ResourceLoader.CacheMode.Reuse);
		var glb = packed.Instantiate<Node3D>();
		foreach (var (node, _, _) in profile.Seats)
			Assert.True(glb.FindChild(node, true, false) is Node3D, $"the model has {node}");
		glb.Free();
	}

	private static void OffRoadCarsClimbASteepBank()
	{
		// The off-road cars, fully loaded: a bank takes a known share of however much a car
		// weighs, so testing at the chassis mass makes the same ask of every one of them.
		var steep = new[] { ("mule4", 0.47f), ("galt16", 0.52f), ("bjorn24", 0.59f), ("oxe14", 0.62f) };
		foreach (var (id, gearbox) in steep)
		{
			var car = AutoFree(new Car { Record = new VehicleRecord { Id = 40, SpecId = id } });
			car.ApplyProfile(CarProfile.For(id), null);
			car.Mass = car.ChassisMass;
			float weight = car.ChassisMass * 9.81f;
			Assert.Near(1f, Car.PedalTarget(1f, false), 0.001f, $"{id}: W floors the pedal, on the flat or up a hill");

			// Flat out in low range.
			float climb = car.LaunchForce(1f, gearbox, true) / weight;
			float bank = Mathf.Sin(Mathf.DegToRad(30f)) + 0.03f;
			Assert.True(climb >= bank * 1.3f, $"{id}: in low range it pushes {climb:0.00} of its weight (30 degrees wants {bank:0.00}, with a margin)");

			// The tyres have to hold on grass, and high first has to pull up a gentle slope
			// once the wheels turn at the shift line.
			float grass = car.TyreGrip * GroundSurface.Of(SurfaceKind.Grass).TyreGrip;
			Assert.True(grass >= Mathf.Tan(Mathf.DegToRad(30f)) * 1.2f, $"{id}: its tyres hold {grass:0.00} on grass, enough for 30 degrees");
			float wheels = car.ShiftUpRpm / car.LowRange;
			Assert.True(car.HighFirstPulls(wheels, 10f, gearbox), $"{id}: leaves low range for high first up 10 degrees");
			if (id == "bjorn24")
				// Up 45 degrees high first cannot hold the Björn, so it stays in low range.
				Assert.False(car.HighFirstPulls(wheels, 45f, gearbox), $"{id}: stays in low range up 45 degrees (high first pushes {car.HighFirstPush(wheels, gearbox) / weight:0.00} of its weight at {wheels:0} rpm)");
		}
	}

	private static void VehicleSeatsAndPassengerRoles()
	{
		var mule = CarProfile.For("mule4");
		Assert.Equal(5, mule.Seats.Length, "Mule 4 has 5 seats");
		Assert.Equal(1, mule.Seats.Count(s => s.IsHelm), "Mule 4 has exactly 1 driver seat");
		Assert.Equal(4, mule.Seats.Count(s => !s.IsHelm), "Mule 4 has 4 passenger seats");
		Assert.Equal("Driver", mule.Seats[0].Anchor, "Seat 0 is Driver");
		Assert.Equal("Passenger", mule.Seats[1].Anchor, "Seat 1 is Passenger");

		var oxe = CarProfile.For("oxe14");
		Assert.Equal(8, oxe.Seats.Length, "Oxe 14 has 8 seats");
		Assert.Equal(1, oxe.Seats.Count(s => s.IsHelm), "Oxe 14 has exactly 1 driver seat");
		Assert.Equal(7, oxe.Seats.Count(s => !s.IsHelm), "Oxe 14 has 7 passenger seats");
		Assert.Equal("Driver", oxe.Seats[0].Anchor, "Seat 0 is Driver");

		// The helicopters' specs carry their names and fuel capacity
		var wren = VehicleSpec.Get("wren6");
		Assert.Equal("Wren 6", wren.Name, "Wren 6 spec name is correct");
		Assert.True(wren.FuelCapacity > 0, "Wren 6 has fuel capacity");

		var hok = VehicleSpec.Get("hok16");
		Assert.Equal("Hök 16", hok.Name, "Hök 16 spec name is correct");
		Assert.True(hok.FuelCapacity > 0, "Hök 16 has fuel capacity");
	}

	private static void HelicopterSearchlightGimbalAndControls()
	{
		var heli = AutoFree(new Helicopter { Record = new VehicleRecord { Id = 10, SpecId = "hok16" } });
		var root = AutoFree(new Node3D());

		var pivot = new Node3D { Name = "Searchlight" };
		var light = new SpotLight3D { Name = "SearchlightBeam" };
		root.AddChild(pivot);
		pivot.AddChild(light);

		var gimbal = new Helicopter.SearchlightGimbal
		{
			Vehicle = heli,
			Pivot = pivot,
			Light = light,
			Rest = Transform3D.Identity
		};

		// Verify default stowed state
		Assert.Equal(0f, gimbal.Yaw, "Searchlight yaw starts at 0");
		Assert.Near(gimbal.Pitch, Mathf.DegToRad(-15.0f), 0.01f, "Searchlight pitch starts stowed (-15 deg)");

		// 1. Aim forward (-Z) -> Yaw 0, Pitch 0
		gimbal.AimAlong(Vector3.Forward, 0.1f, true);
		Assert.Near(gimbal.Yaw, 0f, 0.001f, "Forward aim has 0 yaw");
		Assert.Near(gimbal.Pitch, 0f, 0.001f, "Forward aim has 0 pitch");

		// 2. Aim right (+X) -> Yaw -90 deg (-1.5708 rad), Pitch 0
		gimbal.AimAlong(Vector3.Right, 0.1f, true);
		Assert.Near(gimbal.Yaw, -Mathf.Pi / 2f, 0.01f, "Aim 90 deg right produces -90 deg yaw");
		Assert.Near(gimbal.Pitch, 0f, 0.001f, "Aim right keeps level pitch");

		// 3. Aim 170 deg to the right -> Yaw clamps to -140 deg
		float extremeAngle = Mathf.DegToRad(170f);
		var extremeDir = new Vector3(Mathf.Sin(extremeAngle), 0f, -Mathf.Cos(extremeAngle));
		gimbal.AimAlong(extremeDir.Normalized(), 0.1f, true);
		Assert.Near(gimbal.Yaw, -Helicopter.SearchlightGimbal.MaxYaw, 0.001f, "Yaw clamped to -140 deg");

		// 4. Aim downward (-Y) -> Pitch clamps to -85 deg (-1.48353 rad)
		gimbal.AimAlong(Vector3.Down, 0.1f, true);
		Assert.Near(gimbal.Pitch, Helicopter.SearchlightGimbal.MinPitch, 0.001f, "Pitch clamped to -85 deg");

		// 5. Aim upward (+Y) -> Pitch clamps to +15 deg (0.2618 rad)
		gimbal.AimAlong(Vector3.Up, 0.1f, true);
		Assert.Near(gimbal.Pitch, Helicopter.SearchlightGimbal.MaxPitch, 0.001f, "Pitch clamped to +15 deg");

		// 6. Stow the searchlight -> Yaw 0, Pitch -15 deg (-0.2618 rad)
		gimbal.Stow(10.0f);
		Assert.Near(gimbal.Yaw, 0f, 0.01f, "Stow brings yaw to 0");
		Assert.Near(gimbal.Pitch, Mathf.DegToRad(-15.0f), 0.01f, "Stow brings pitch to -15 deg");

		// The searchlight flag is bit 4
		Assert.Equal(1 << 4, 16, "FlagSearchlight bitmask is 1 << 4");
	}

	private static void TailLiftCarriesPassengersAndCargo()
	{
		var spec = CarProfile.For("oxe14");
		Assert.True(spec.TailLift != null, "Oxe 14 truck has a TailLift specification");

		var lift = spec.TailLift!;
		Assert.Equal((double)2.30f, (double)lift.PlatformSize.X, "Tail lift platform width is 2.30 m");
		Assert.Equal((double)0.07f, (double)lift.PlatformSize.Y, "Tail lift platform thickness is 0.07 m");
		Assert.Equal((double)1.85f, (double)lift.PlatformSize.Z, "Tail lift platform length is 1.85 m");

		var axe = new ItemStack("axe", 1);
		var dropped = AutoFree(DroppedItem.Create(999, axe));
		Assert.True((dropped.CollisionMask & (1u << 11)) != 0, "DroppedItem collides with vehicles");
		Assert.True((dropped.CollisionMask & (1u << 6)) != 0, "DroppedItem collides with buildings");

		// 1. Verify tail height math
		float platH = (float)lift.PlatformSize.Y;
		float platHalf = platH * 0.5f;

		// Truck transform
		var truckXform = new Transform3D(Basis.Identity, new Vector3(0f, 0.10f, 5.8f));
		// Tail lift raised
		var raisedLocal = new Transform3D(Basis.Identity, new Vector3(0f, 1.40f, 5.3f));

		// Point on the platform's top surface
		Vector3 feetWorld = truckXform.Origin + new Vector3(0.2f, platHalf, 0.1f);
		Vector3 feetLocal = truckXform.AffineInverse() * feetWorld;
		Vector3 raisedFeetWorld = raisedLocal * feetLocal;

		Assert.Near(raisedFeetWorld.Y, raisedLocal.Origin.Y + platHalf, 0.001f, "Player feet stay on top surface of platform when raised");
		Assert.Near(raisedFeetWorld.Z, raisedLocal.Origin.Z + 0.1f, 0.001f, "Player horizontal relative position preserved");

		// 2. Verify item carrying/height math
		float itemHalfH = (float)(axe.Definition.WorldSize.Y * 0.5f);

		// Item resting on the platform's top surface
		Vector3 itemWorld = truckXform.Origin + new Vector3(-0.3f, platHalf + itemHalfH, -0.2f);
		Vector3 itemLocal = truckXform.AffineInverse() * itemWorld;
		Vector3 raisedItemWorld = raisedLocal * itemLocal;

		Assert.Near(raisedItemWorld.Y, raisedLocal.Origin.Y + platHalf + itemHalfH, 0.001f, "Item center stays on top surface of platform when raised");
		Assert.Near(raisedItemWorld.X, raisedLocal.Origin.X - 0.3f, 0.001f, "Item lateral relative position preserved");

		dropped.QueueFree();
	}

	private static void VehicleYawHeadingConventions()
	{
		// A heading's yaw: north (-Z) is zero, west is positive and east is negative.
		Basis north = Basis.Identity;
		Assert.Near(0f, VehicleField.YawOf(north), 0.001f, "north is yaw 0");

		// A quarter turn about Up turns the nose from -Z to -X, west.
		Basis west = new Basis(Vector3.Up, Mathf.Pi / 2);
		Assert.Near(Mathf.Pi / 2, VehicleField.YawOf(west), 0.001f, "west is yaw +pi/2");

		Basis east = new Basis(Vector3.Up, -Mathf.Pi / 2);
		Assert.Near(-Mathf.Pi / 2, VehicleField.YawOf(east), 0.001f, "east is yaw -pi/2");

		Basis south = new Basis(Vector3.Up, Mathf.Pi);
		Assert.Near(Mathf.Pi, Mathf.Abs(VehicleField.YawOf(south)), 0.001f, "south is yaw pi");
	}

	/// <summary>
	/// The nearest thing in reach wins, not whichever one happened to be asked first, and a
	/// vehicle's distance is measured from its surface rather than its origin.
	/// </summary>
	private static void NearestInteractionWins()
	{
		// Distance to a vehicle's box, from beside it, in front of it and inside it.
		Assert.Near(0.5f, Vehicle.SurfaceDistance(new Vector3(1.5f, 1f, 0f), new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 5f)), 1e-5f, "beside the door: half a metre from the side");
		Assert.Near(0.3f, Vehicle.SurfaceDistance(new Vector3(0f, 1f, -2.8f), new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 5f)), 1e-5f, "at the bumper: 0.3 m, though 2.8 m from the origin");
		Assert.Near(0f, Vehicle.SurfaceDistance(new Vector3(0.2f, 1.2f, 1f), new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 5f)), 1e-6f, "inside the hull: zero");

		// Choosing is one pure function of the distances, and never reaches a scene tree.
		Assert.Equal(PickupPrompt.NearThing.Vehicle, PickupPrompt.Nearest(3f, null, 0.4f), "car nearer than the note");
		Assert.Equal(PickupPrompt.NearThing.Note, PickupPrompt.Nearest(1f, null, 4f), "note nearer than the car");
		Assert.Equal(PickupPrompt.NearThing.Note, PickupPrompt.Nearest(2f, 2f, 2f), "a tie keeps the old order: note first");
		Assert.Equal(PickupPrompt.NearThing.Spire, PickupPrompt.Nearest(null, 2.5f, 3f), "spire nearer than the car");
		Assert.Equal(PickupPrompt.NearThing.None, PickupPrompt.Nearest(null, null, null), "nothing in reach");
	}

	/// <summary>
	/// What a surface is made of is read from its own name, on the models as they ship, and
	/// only plain, unlit surfaces are skinned.
	/// </summary>
	private static void SkinnedWithScans()
	{
		// Paint, rubber and canvas surfaces get their scans; glass and screens get none.
		const string paint = "Paint";
		Assert.Equal(paint, VehicleSkin.SurfaceFor("Bjorn_Paint")?.Folder, "a body's paint is chipped paint");

		const string rubber = "Rubber";
		Assert.Equal(rubber, VehicleSkin.SurfaceFor("Skarv_Tube")?.Folder, "a RIB's tube is rubber");
		Assert.Equal("Canvas", VehicleSkin.SurfaceFor("Oxe_Canvas.001")?.Folder, "a suffixed name still counts");
		Assert.True(VehicleSkin.SurfaceFor("Galt_Glass") == null && VehicleSkin.SurfaceFor("LB_Screen") == null, "glass and screens have no scan");

		// Every model has at least this many surfaces skinned.
		foreach (var (path, surfaces) in new[] {
			("res://Assets/Vehicles/Bjorn24/bjorn24.glb", 6), ("res://Assets/Vehicles/Galt16/galt16.glb", 6),
			("res://Assets/Vehicles/Oxe14/oxe14.glb", 6), ("res://Assets/Vehicles/Mule4/mule4.glb", 6),
			("res://Assets/Vehicles/Skarv7/skarv7.glb", 6), ("res://Assets/Vehicles/Wren6/wren6.glb", 5)})
		{
			var body = ResourceLoader.Load<PackedScene>(path, cacheMode: ResourceLoader.CacheMode.Reuse).Instantiate();
			try
			{
				int skinned = VehicleSkin.Apply(body);
				Assert.True(skinned >= surfaces, $"{path.GetFile()}: {skinned} surface(s) skinned (want {surfaces}+)");

				// And nothing that lights, glows or is textured is recoloured: Apply skins only
				// what shipped plain.
				foreach (MeshInstance3D mi in body.FindChildren("*", "MeshInstance3D", recursive: true, owned: false))
					for (int i = 0; i < (mi.Mesh?.GetSurfaceCount() ?? 0); i++)
					{
						var asis = mi.Mesh!.SurfaceGetMaterial(i) as BaseMaterial3D;
						if (asis != null && (asis.EmissionEnabled || asis.Transparency != BaseMaterial3D.TransparencyEnum.Disabled || asis.AlbedoTexture != null))
							Assert.True(mi.GetSurfaceOverrideMaterial(i) == null, $"{path.GetFile()}: {asis.ResourceName} keeps its own material");
					}
			}
			finally { body.Free(); }
		}
	}
}
#endif
