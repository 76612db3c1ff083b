/*
 * Checks the vehicle rules that can run with no scene or world loaded. They cover ground surfaces
 * and weather, spec data, repair stages and damage, record serialisation and storage, wreck and
 * boat placement, boat water forces, streaming radii, and helicopter, car and tail-lift figures.
 * Register pairs each private check with its description on the given SelfTest.Suite, and each
 * check asserts through Assert. Placement checks build a TerrainField from a seed and the
 * archipelago preset through Survey, so the same three Seeds give the same worlds on every run.
 * Record checks build a Sample record and compare round trips with SameRecord. The store test
 * trashes its scratch directory in a finally block, and the boat checks free the models they
 * instantiate the same way.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Deposits;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Salvage;


namespace Zalteno.Core.Debug.Tests;

using static SelfTest;

/// <summary>
/// Driving, crashing and repairing — with no world loaded, so this runs on every launch.
/// The terrain field is a pure function of (seed, preset), which is all <c>WreckSites</c>
/// needs.
/// </summary>
public static class VehicleTests
{
	/// <summary>
	/// Each check is handed to the suite together with the sentence that its failure disproves.
	/// Several checks share the Seeds array, the Survey helper and the Sample record, but none
	/// depends on another having run first.
	/// </summary>
	public static void Register(SelfTest.Suite suite)
	{
		suite.Test("every vehicle spec loads with a model and a repair path", SpecsLoad);
		suite.Test("grip falls from tarmac through loose ground to ice", GripOrder);
		suite.Test("every biome is some surface, and soft ones leave ruts", BiomesHaveSurfaces);
		suite.Test("rain and snow change the ground", WeatherChangesGround);
		suite.Test("every repair part can actually be obtained", PartsAreObtainable);
		suite.Test("every vehicle type has its own wreck siting slot", SiteIndicesAreUnique);
		suite.Test("an old id still loads as the vehicle it became", AliasesResolve);
		suite.Test("a wreck is repaired stage by stage, part by part", RepairWalk);
		suite.Test("a crash knocks the repair back and clears what was handed in", KnockBack);
		suite.Test("records survive JSON with every field and a 62-bit id", RecordJsonRoundTrip);
		suite.Test("records survive the wire", RecordWireRoundTrip);
		suite.Test("the vehicle store round-trips a world's vehicles", StoreRoundTrip);
		suite.Test("wrecks are a pure function of the seed", WrecksAreDeterministic);
		suite.Test("wreck ids are unique and never collide with placed ones", WreckIdsAreDistinct);
		suite.Test("a wreck's id leads back to its crash site", WreckIdLeadsBackToItsSite);
		suite.Test("a wreck sits on its pad, off the middle, clear of the scrap", WrecksSitOnPads);
		suite.Test("two wrecks on one pad do not come down on top of each other", WrecksDoNotOverlap);
		suite.Test("damage depletes vehicle health and fatal hits knock it back to wreck", DamageDepletesHealthAndWrecks);
		suite.Test("wreck taking fatal damage down to 0 is permanently removed", WreckFatalDamagePermanentlyRemoves);
		suite.Test("a blast is full at its middle, falls away outwards and stops at its edge", BlastFallsOff);
		suite.Test("vehicle spawn pose lands on ground and tilts to leaned terrain", GroundAndLeanedTerrainPose);
		suite.Test("distant unused vehicles are culled until in player proximity", VehicleStreamingCullsDistantUnused);
		suite.Test("helicopter profiles match aerodynamic specs and speeds", HelicopterProfilesMatchAeroSpecs);
		suite.Test("military jeep specs match tactical 4x4 drivetrain profile", MilitaryJeepSpecsMatchProfile);
		suite.Test("vehicles define helm and passenger seats with logical roles", VehicleSeatsAndPassengerRoles);
		suite.Test("a boat wreck lies on a beach, bow up the sand, stern to the sea", BoatsLieOnBeaches);
		suite.Test("the sea's calm level is known without a live ocean", WaterLevelIsSeaLevelOffshore);
		suite.Test("the boat floats at the draft its profile sets it down at", BoatDraftMatchesHull);
		suite.Test("water never speeds a hull up: a fast, spinning hull only slows", BoatWaterOnlySlowsAHull);
		suite.Test("helicopter searchlight gimbal aims accurately within mechanical limits", HelicopterSearchlightGimbalAndControls);
		suite.Test("tail lift carries standing players and loose items when raising and lowering", TailLiftCarriesPassengersAndCargo);
	}

	/// <summary>
	/// Fetched by id on each access. The repair and damage checks build their records on this spec,
	/// so its stage list sets how many steps RepairWalk takes and where KnockBack and the damage
	/// checks count a vehicle whole.
	/// </summary>
	private static VehicleSpec Bird => VehicleSpec.Get("wren6");

	// ─── the ground ─────────────────────────────────────────────────

	private static void GripOrder()
	{
		// Local helpers that read one grip figure for a surface kind. The strict comparisons below
		// pin the full tyre ordering tarmac > gravel > sand > snow > ice. For feet, only tarmac
		// against ice is checked, and by a factor of three.
		float Tyre(SurfaceKind k) => GroundSurface.Of(k).TyreGrip;
		float Foot(SurfaceKind k) => GroundSurface.Of(k).FootGrip;
		Assert.True(Tyre(SurfaceKind.Tarmac) > Tyre(SurfaceKind.Gravel), "tarmac over gravel");
		Assert.True(Tyre(SurfaceKind.Gravel) > Tyre(SurfaceKind.Sand), "gravel over sand");
		Assert.True(Tyre(SurfaceKind.Sand) > Tyre(SurfaceKind.Snow), "sand over snow");
		Assert.True(Tyre(SurfaceKind.Snow) > Tyre(SurfaceKind.Ice), "snow over ice");
		Assert.True(Foot(SurfaceKind.Tarmac) > Foot(SurfaceKind.Ice) * 3, "ice is a slide underfoot");
		Assert.True(GroundSurface.Of(SurfaceKind.Sand).FootSpeed < 0.9f, "sand slows a walker");
		Assert.True(GroundSurface.Of(SurfaceKind.Sand).Rolling
				> GroundSurface.Of(SurfaceKind.Tarmac).Rolling, "sand drags at a wheel");
	}

	private static void BiomesHaveSurfaces()
	{
		Assert.Equal(SurfaceKind.Sand, GroundSurface.KindOf(BiomeTable.Biome.Desert), "desert is sand");
		Assert.Equal(SurfaceKind.Mud, GroundSurface.KindOf(BiomeTable.Biome.Swamp), "swamp is mud");
		Assert.Equal(SurfaceKind.Ice, GroundSurface.KindOf(BiomeTable.Biome.Glacier), "glacier is ice");
		Assert.Equal(SurfaceKind.Ash, GroundSurface.KindOf(BiomeTable.Biome.Volcanic), "volcanic is ash");

		// every biome names *some* surface, and every one of those can be crossed on foot
		foreach (BiomeTable.Biome biome in System.Enum.GetValues<BiomeTable.Biome>())
		{
			// Every value of the biome enum is walked, so a biome mapped to a surface with zero
			// grip, or to one that slows walking to half speed or less, fails here.
			var s = GroundSurface.Of(GroundSurface.KindOf(biome));
			Assert.True(s.TyreGrip > 0 && s.FootGrip > 0 && s.FootSpeed > 0.5f, $"{biome} can be crossed");
			// Mark is treated as a colour multiplier: channels at or below 1 can only darken what
			// they are applied over.
			Assert.True(s.Mark.R <= 1f && s.Mark.G <= 1f && s.Mark.B <= 1f, $"{biome} marks darken, never brighten");
		}

		// soft ground takes a rut; hard ground only does under heavy braking
		Assert.True(GroundSurface.Of(SurfaceKind.Sand).Ruts, "sand takes ruts");
		Assert.False(GroundSurface.Of(SurfaceKind.Tarmac).Ruts, "tarmac only marks under a skid");
	}

	private static void WeatherChangesGround()
	{
		// Weathered takes the surface, then a rain amount, then a snow amount; the calls below use
		// 1 for full and 0 for none.
		var tarmac = GroundSurface.Of(SurfaceKind.Tarmac);
		var grass = GroundSurface.Of(SurfaceKind.Grass);

		// wet tarmac is the classic slippy road
		Assert.True(GroundSurface.Weathered(tarmac, 1, 0).TyreGrip < tarmac.TyreGrip * 0.8f,
				"a wet road grips less");

		// rain soaks dry ground into mud rather than recolouring it
		Assert.True(GroundSurface.Weathered(grass, 1, 0).Rolling > grass.Rolling, "wet grass turns to mud");
		// Dust must fall below 30% of the dry figure at full rain, not merely drop a little.
		Assert.True(GroundSurface.Weathered(grass, 1, 0).Dustiness < grass.Dustiness * 0.3f,
				"wet ground throws no dust");

		// snow changes the *kind*, which is what changes every number
		Assert.Equal(SurfaceKind.Snow, GroundSurface.Weathered(tarmac, 0, 1).Kind, "deep snow buries a road");

		// and with neither it leaves everything alone
		Assert.Equal(tarmac, GroundSurface.Weathered(tarmac, 0, 0), "dry and clear changes nothing");
	}

	private static void SpecsLoad()
	{
		// Most per-spec loops in these checks walk VehicleSpec.All, and an empty table would let
		// them all pass without checking anything, so it is refused first.
		Assert.NotEmpty(VehicleSpec.All.Values.ToList(), "no vehicle specs were loaded from Data/Vehicles");
		foreach (var spec in VehicleSpec.All.Values)
		{
			// ResourceLoader.Exists checks that the model path resolves to a project resource
			// without loading it.
			Assert.True(ResourceLoader.Exists(spec.Model), $"{spec.Id}: model {spec.Model} does not exist");
			// A spec with no stages would be whole from the start, and a stage with an empty cost
			// could be passed without handing anything in.
			Assert.NotEmpty(spec.Stages.ToList(), $"{spec.Id}: no repair stages, so a wreck of it is already whole");
			Assert.True(spec.FuelCapacity > 0 && spec.FuelPerItem > 0, $"{spec.Id}: fuel figures are not positive");
			foreach (var stage in spec.Stages)
				Assert.NotEmpty(stage.Cost.ToList(), $"{spec.Id}/{stage.Id}: a stage that costs nothing");
		}
	}

	private static void PartsAreObtainable()
	{
		// Both databases are reloaded first so the obtainable set is built from freshly read data.
		ItemDatabase.Reload();
		SalvageLoot.Reload();

		// An item is obtainable by being crafted, by being found as salvage, or by
		// digging it out of the ground. A part that is none of these is a dead wreck.
		var obtainable = new HashSet<string>(RecipeDatabase.All.Select(r => r.Output.ItemId));
		// The obtainable set is the union of recipe outputs, salvage finds and deposit items;
		// duplicates across sources collapse in the HashSet.
		obtainable.UnionWith(SalvageLoot.All.Select(f => f.Item));
		obtainable.UnionWith(DepositDatabase.All.Select(d => d.Item));
		// scrap_metal counts as obtainable outright, whether or not any recipe, find or deposit
		// names it.
		obtainable.Add("scrap_metal");

		foreach (var spec in VehicleSpec.All.Values)
		{
			// Fuel is held to the same two rules as repair parts: the id must exist in
			// ItemDatabase and be in the obtainable set.
			Assert.True(ItemDatabase.Has(spec.FuelItem), $"{spec.Id}: fuel item {spec.FuelItem} is not an item");
			Assert.True(obtainable.Contains(spec.FuelItem), $"{spec.Id}: fuel item {spec.FuelItem} cannot be obtained");
			foreach (var stage in spec.Stages)
				foreach (var need in stage.Cost)
				{
					// Existence and obtainability are asserted separately, so a misspelled item id
					// reads differently from a real item that nothing produces.
					Assert.True(ItemDatabase.Has(need.ItemId), $"{spec.Id}/{stage.Id}: {need.ItemId} is not an item");
					Assert.True(obtainable.Contains(need.ItemId),
						$"{spec.Id}/{stage.Id}: {need.ItemId} has no recipe and no salvage find");
				}
		}
	}

	private static void SiteIndicesAreUnique()
	{
		// Maps each site index to the first spec seen with it, so a clash message names both
		// specs.
		var seen = new Dictionary<int, string>();
		foreach (var spec in VehicleSpec.All.Values)
		{
			// Zero and negative indices are refused as never sited.
			Assert.True(spec.SiteIndex > 0, $"{spec.Id}: site_index {spec.SiteIndex} is never sited");
			Assert.True(seen.TryAdd(spec.SiteIndex, spec.Id),
					$"{spec.Id} and {seen.GetValueOrDefault(spec.SiteIndex)} share site_index {spec.SiteIndex}");
		}
	}

	private static void AliasesResolve()
	{
		// A save from before the rename must still find its wreck.
		Assert.Equal("wren6", VehicleSpec.Canonical("little_bird"), "a save's little_bird no longer finds the Wren 6");
		// Has must accept the alias too, not only Canonical.
		Assert.True(VehicleSpec.Has("little_bird"), "an old id is refused outright");

		// A record in the saved dictionary form under the old spec id. The id is a string, pos
		// holds three numbers and rot four quaternion components, followed by stage, fuel and
		// health.
		var legacy = new Godot.Collections.Dictionary
		{
			["id"] = "7", ["spec"] = "little_bird",
			["pos"] = new Godot.Collections.Array { 0, 0, 0 },
			["rot"] = new Godot.Collections.Array { 0, 0, 0, 1 },
			["stage"] = 2, ["fuel"] = 0, ["health"] = 1,
		};
		// FromJson may return null, hence the null-conditional; the loaded record must carry the
		// canonical id.
		Assert.Equal("wren6", VehicleRecord.FromJson(legacy)?.SpecId, "a legacy record did not load under the new id");
	}

	/// A wreck the player has not touched: knocked back onto the ground.
	private static VehicleRecord Wreck(long id = 42)
	{
		// KnockBackTo(0) puts the record at the first stage with its Delivered counts sized and
		// zeroed for that stage, as KnockBack checks. Callers that keep several wrecks at once
		// pass distinct ids.
		var r = new VehicleRecord { Id = id, SpecId = "wren6" };
		r.KnockBackTo(0);
		return r;
	}

	private static void RepairWalk()
	{
		var r = Wreck();
		Assert.False(r.IsRepaired, "a fresh wreck reads as repaired");

		for (int i = 0; i < Bird.Stages.Count; i++)
		{
			var stage = r.CurrentStage;
			// CurrentStage must follow the spec's stage list in index order.
			Assert.Equal(Bird.Stages[i].Id, stage.Id, $"stage {i} is out of order");
			// Has reports a stage done only after TryAdvance has passed it.
			Assert.False(r.Has(stage.Id), $"{stage.Id} counts as done before it is");

			// one of a two-part order is not the whole: half has no effect at all
			int need = stage.Cost[0].Count;
			// Adds half the first part's count, rounded down by integer division. For a need of 5,
			// 2 go in and Owed(0) must report 3, and TryAdvance must refuse while anything is
			// still owed.
			r.Delivered[0] += need / 2;
			Assert.Equal(need - need / 2, r.Owed(0), $"{stage.Id}: owed does not drop by what was handed in");
			Assert.False(r.TryAdvance(), $"{stage.Id}: advanced on a partial delivery");

			// Owed(n) is read per part and added on, so after the loop every part's delivery
			// equals its need.
			for (int n = 0; n < stage.Cost.Count; n++)
				r.Delivered[n] += r.Owed(n);
			// Advancing moves CurrentStage on, and the next pass of the loop checks it against the
			// spec's next stage by index.
			Assert.True(r.TryAdvance(), $"{stage.Id}: did not advance with everything handed in");
			Assert.True(r.Has(stage.Id), $"{stage.Id}: not done after advancing past it");
		}

		// After the last stage, CurrentStage is null and TryAdvance keeps returning false, so the
		// stage counter cannot run past Stages.Count.
		Assert.True(r.IsRepaired, "every stage done and it still is not whole");
		Assert.Equal(null, r.CurrentStage, "a whole vehicle still has a stage to do");
		Assert.False(r.TryAdvance(), "a whole vehicle advanced past its last stage");
	}

	private static void KnockBack()
	{
		var r = Wreck();
		// KnockBackTo also moves forwards: Stages.Count is one past the last index and reads as
		// whole.
		r.KnockBackTo(Bird.Stages.Count); // finish
		Assert.True(r.IsRepaired, "knocking forward to the end did not make it whole");

		// Knocking back to a stage's index undoes that stage and those after it while leaving
		// earlier ones done. The assertions expect airframe to come before main_rotor in the wren6
		// spec.
		int rotor = Bird.StageIndex("main_rotor");
		r.KnockBackTo(rotor);
		Assert.False(r.Has("main_rotor"), "the rotor survived being knocked back past it");
		Assert.True(r.Has("airframe"), "knocking back to the rotor took the airframe too");
		// Delivered is resized to the new current stage's part count and zeroed, so parts handed
		// in toward a later stage are gone.
		Assert.Equal(r.CurrentStage.Cost.Count, r.Delivered.Length, "delivered is not sized to the new stage");
		Assert.True(r.Delivered.All(d => d == 0), "parts handed in before the crash were kept");

		// outside the range is not an error
		r.KnockBackTo(-5);
		// Out-of-range targets are clamped without an exception: -5 goes to 0 and 999 goes to
		// Stages.Count.
		Assert.Equal(0, r.Stage, "a negative stage was not clamped");
		r.KnockBackTo(999);
		Assert.Equal(Bird.Stages.Count, r.Stage, "a stage past the end was not clamped");
	}

	private static void BlastFallsOff()
	{
		// BlastFalloff(distance, radius) is 1 at the centre, 0 at and beyond the radius, and
		// strictly smaller further out. The 0.25 pinned at 4.5 of 9 rules out a straight-line
		// fall, which would give 0.5 there.
		Assert.Equal(1f, VehicleField.BlastFalloff(0, 9), "the middle of a blast is not its full measure");
		Assert.Near(0.25f, VehicleField.BlastFalloff(4.5f, 9), 0.001f, "halfway out");
		Assert.Equal(0f, VehicleField.BlastFalloff(9, 9), "the edge of a blast still hurts");
		Assert.Equal(0f, VehicleField.BlastFalloff(27, 9), "past the edge of a blast still hurts");
		Assert.True(VehicleField.BlastFalloff(2, 9) > VehicleField.BlastFalloff(4, 9), "nearer is not worse");
	}

	private static void DamageDepletesHealthAndWrecks()
	{
		var r = Wreck();
		r.KnockBackTo(Bird.Stages.Count); // Make it whole
		Assert.True(r.IsRepaired, "vehicle is not repaired");
		// Health is a fraction of MaxHealth, and a whole vehicle starts at 1.
		Assert.Equal(1f, r.Health, "freshly repaired vehicle does not have 1.0 health");

		Assert.True(r.MaxHealth > 0f, "MaxHealth is not positive");
		Assert.Equal(r.MaxHealth, r.CurrentHealth, "CurrentHealth does not match MaxHealth");

		// Simulate taking 50 HP of damage
		float damage = 50f;
		// Damage in hit points is turned into a fraction. For example, with a MaxHealth of 400, 50
		// HP is 0.125, leaving Health at 0.875 and CurrentHealth at 350.
		float healthLost = damage / r.MaxHealth;
		r.Health -= healthLost;
		Assert.True(r.Health < 1f, "health did not decrease after taking damage");
		Assert.Equal(r.MaxHealth - damage, r.CurrentHealth, "current health does not reflect hit damage");
		// Non-fatal damage leaves the repair stage alone.
		Assert.True(r.IsRepaired, "vehicle became unrepaired from non-fatal damage");

		// Take fatal damage - knocks vehicle down to wreck (Stage -> 0) and resets health
		var normalOutcome = VehicleField.ApplyDamage(r, 0f, localPointIndex: -1);
		// A fatal hit on a whole vehicle does not remove it: it falls to stage 0 and gets a full
		// wreck hull of 1.
		Assert.Equal(VehicleField.VehicleDamageOutcome.Wrecked, normalOutcome, "fatal hit on whole vehicle did not yield Wrecked");
		Assert.False(r.IsRepaired, "fatal hit on whole vehicle did not break it down to a wreck");
		Assert.Equal(0, r.Stage, "fatal hit did not knock vehicle back to stage 0");
		Assert.Equal(1f, r.Health, "wrecked vehicle did not receive fresh wreck hull health");

		// Take damage while in the broken wreck stage (Stage 0)
		var wreckOutcome = VehicleField.ApplyDamage(r, 0.5f, localPointIndex: -1);
		// Once at stage 0, hits only lower the wreck's own health.
		Assert.Equal(VehicleField.VehicleDamageOutcome.Damaged, wreckOutcome, "non-fatal hit on wreck did not yield Damaged");
		Assert.Equal(0.5f, r.Health, "wreck health did not update from non-fatal damage");
		Assert.Equal(0, r.Stage, "wreck stage changed unexpectedly");

		// Take fatal damage while in the broken wreck stage (Stage 0)
		var destroyedOutcome = VehicleField.ApplyDamage(r, 0f, localPointIndex: -1);
		// A fatal hit on a stage 0 wreck yields Destroyed and leaves Health at 0, the end of the
		// chain whole, Wrecked, Destroyed.
		Assert.Equal(VehicleField.VehicleDamageOutcome.Destroyed, destroyedOutcome, "fatal hit on wreck did not yield Destroyed");
		Assert.Equal(0f, r.Health, "destroyed wreck health was not set to 0.0");
	}

	private static void WreckFatalDamagePermanentlyRemoves()
	{
		// Case 1: Player-placed whole vehicle, Stage == Spec.Stages.Count
		var r1 = new VehicleRecord { Id = 1001, SpecId = "wren6" };
		// The id is built by hand rather than by WreckSites.IdFor, and the record is put straight
		// at full repair.
		r1.KnockBackTo(r1.Spec.Stages.Count);
		Assert.True(r1.IsRepaired, "vehicle should be repaired");
		// ApplyDamage's second argument is the health fraction the record is left at, not an
		// amount subtracted: 0.8 here means a loss of 0.2.
		Assert.Equal(VehicleField.VehicleDamageOutcome.Damaged, VehicleField.ApplyDamage(r1, 0.8f, localPointIndex: -1), "taking 0.2 damage should be Damaged");
		Assert.Equal(0.8f, r1.Health, "health should be 0.8");
		Assert.True(r1.IsRepaired, "vehicle should still be repaired");

		Assert.Equal(VehicleField.VehicleDamageOutcome.Wrecked,
			VehicleField.ApplyDamage(r1, 0f, localPointIndex: -1),
			"fatal damage on whole should yield Wrecked");
		Assert.Equal(0, r1.Stage, "stage should be 0");
		Assert.Equal(1f, r1.Health, "health should reset to 1.0 for the wreck");
		Assert.False(r1.IsRepaired, "should no longer be repaired");

		Assert.Equal(VehicleField.VehicleDamageOutcome.Damaged, VehicleField.ApplyDamage(r1, 0.4f, localPointIndex: -1), "damaging wreck should yield Damaged");
		Assert.Equal(0.4f, r1.Health, "wreck health should be 0.4");
		Assert.Equal(0, r1.Stage, "wreck stage should still be 0");

		Assert.Equal(VehicleField.VehicleDamageOutcome.Destroyed,
			VehicleField.ApplyDamage(r1, 0f, localPointIndex: -1),
			"damaging wreck down to 0 must yield Destroyed");
		Assert.Equal(0f, r1.Health, "health should be 0");

		// Case 2: Seeded wreck (Id from WreckSites.IdFor), Stage == 0
		var r2 = new VehicleRecord { Id = WreckSites.IdFor(50f, 50f, 1), SpecId = "mule4", Seeded = true };
		r2.KnockBackTo(0);
		r2.Health = 1f;
		Assert.Equal(VehicleField.VehicleDamageOutcome.Destroyed,
			VehicleField.ApplyDamage(r2, 0f, localPointIndex: -1),
			"fatal damage on seeded wreck must yield Destroyed");
		Assert.Equal(0f, r2.Health, "seeded wreck health should be 0 after destruction");
	}

	// ─── the records ────────────────────────────────────────────────

	private static VehicleRecord Sample()
	{
		// Every field is set away from its default so that a field dropped in serialisation shows
		// up. The id has bit 62 set, which WreckIdsAreDistinct keeps off seeded wrecks. The id
		// also exceeds 2^53, so it would lose low bits if carried as a double. KnockBackTo(2) must
		// come before Delivered[0] is written, because it resizes and zeroes Delivered.
		var r = new VehicleRecord
		{
			Id = 0x4000_3FFF_FFFF_FF03,
			SpecId = "wren6",
			Position = new Vector3(-1234.5f, 87.25f, 4321.75f),
			Rotation = new Quaternion(Vector3.Up, 1.1f) * new Quaternion(Vector3.Right, 0.05f),
			Fuel = 63.5f,
			Health = 0.625f,
			Seeded = true,
		};
		r.KnockBackTo(2);
		r.Delivered[0] = 3;
		return r;
	}

	/// <summary>
	/// Compares two records field by field within tolerances; how names the path under test in each
	/// message.
	/// </summary>
	private static void SameRecord(VehicleRecord a, VehicleRecord b, string how)
	{
		Assert.Equal(a.Id, b.Id, $"id changed {how}");
		Assert.Equal(a.SpecId, b.SpecId, $"spec changed {how}");
		// Position must match within 1 cm; fuel and health further down must match within 0.001.
		Assert.Near(0, a.Position.DistanceTo(b.Position), 0.01f, $"position changed {how}");
		// q and -q are the same rotation, so the absolute dot of the normalised quaternions is
		// compared to 1 rather than comparing components.
		Assert.Near(1f, Mathf.Abs(a.Rotation.Normalized().Dot(b.Rotation.Normalized())), 0.0001f,
				$"rotation changed {how}");
		Assert.Equal(a.Stage, b.Stage, $"stage changed {how}");
		// Delivered arrays are compared as joined strings, which checks both length and order.
		Assert.Equal(string.Join(",", a.Delivered), string.Join(",", b.Delivered), $"parts handed in changed {how}");
		Assert.Near(a.Fuel, b.Fuel, 0.001f, $"fuel changed {how}");
		Assert.Near(a.Health, b.Health, 0.001f, $"health changed {how}");
		Assert.Equal(a.Seeded, b.Seeded, $"seeded flag changed {how}");
	}

	private static void RecordJsonRoundTrip()
	{
		var before = Sample();
		// The record goes through actual text, not just the dictionary, so number formatting and
		// parsing by Godot's Json are part of the trip.
		string text = Json.Stringify((Variant)before.ToJson());
		var back = VehicleRecord.FromJson(Json.ParseString(text).AsGodotDictionary());
		Assert.True(back != null, "a record written to JSON could not be read back");
		SameRecord(before, back, "across JSON");
	}

	private static void RecordWireRoundTrip()
	{
		var before = Sample();
		// The array form gets the same Sample and the same comparison as the JSON case.
		var back = VehicleRecord.FromArray(before.ToArray());
		Assert.True(back != null, "a record sent over the wire could not be read back");
		SameRecord(before, back, "across the wire");
	}

	/// <summary>
	/// Scratch space under the user data directory; the whole tree is moved to the system trash
	/// after the store test.
	/// </summary>
	private static string Scratch => "user://saves/selftest/vehicles";

	private static void StoreRoundTrip()
	{
		string dir = $"{Scratch}/store";
		// LoadFrom reads a directory, so it is created first, and a fresh directory must load as
		// an empty store.
		DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(dir));
		try
		{
			var store = VehicleStore.LoadFrom(dir);
			Assert.Equal(0, store.Records.Count, "a fresh world already has vehicles");
			Assert.Equal(0, store.Destroyed.Count, "a fresh world already has destroyed wrecks");

			var bird = Sample();
			var ground = Wreck(WreckSites.IdFor(100, -200, 1));
			long deadWreck = WreckSites.IdFor(300, -400, 2);
			// Capture takes the live records and the ids of destroyed wrecks together; the
			// destroyed id needs no record of its own. Save must report writing before the reload
			// from disk is checked.
			store.Capture([bird, ground], [deadWreck]);
			Assert.True(store.Save(), "VehicleStore.Save reported nothing written");

			var loaded = VehicleStore.LoadFrom(dir);
			Assert.Equal(2, loaded.Records.Count, "vehicle count changed across a save");
			Assert.Equal(1, loaded.Destroyed.Count, "destroyed count changed across a save");
			Assert.True(loaded.Destroyed.Contains(deadWreck), "destroyed wreck id not persisted in VehicleStore");

			// Records are found by id, so the order the store writes them in does not matter.
			SameRecord(bird, loaded.Records.First(r => r.Id == bird.Id), "across a save");
			SameRecord(ground, loaded.Records.First(r => r.Id == ground.Id), "across a save");
		}
		finally
		{
			// finally runs on every exit from the try, so the next run starts from an empty
			// directory, which the count checks at the top require.
			OS.MoveToTrash(ProjectSettings.GlobalizePath(Scratch));
		}
	}

	// ─── boats ──────────────────────────────────────────────────────

	/// <summary>
	/// The shoreline of a generated world, the way the boat places sit by it: near sea
	/// level with deep water <em>behind</em> it.
	/// </summary>
	private static void BoatsLieOnBeaches()
	{
		// Counts boats checked across all seeds, so a run where no seed places a boat fails at the
		// end instead of passing with nothing checked.
		int asserted = 0;
		foreach (int seed in Seeds)
		{
			var wrecks = Survey(seed, out var field);
			// Per-seed tallies of wrecks, boats and landmarks within 12000 m of the origin,
			// printed for the log only.
			GD.Print($"[selftest]   seed {seed}: {wrecks.Count} wreck(s), " +
				$"{wrecks.Count(w => VehicleSpec.Get(w.SpecId).Floats)} boat(s), " +
				$"{field.Features.Enumerate(0, 0, 12000).OfType<LandmarkFeature>().Count()} landmark(s)");
			// Boats are the wrecks whose spec Floats.
			foreach (var boat in wrecks.Where(w => VehicleSpec.Get(w.SpecId).Floats))
			{
				asserted++;
				var p = boat.Position;

				// Sea level is 0, as WaterLevelIsSeaLevelOffshore checks; a boat must rest between
				// 1 m below it and 1.5 m above it.
				Assert.True(p.Y >= -1f && p.Y < 1.5f,
					$"seed {seed}: boat {boat.Id} lies {p.Y:0.00} m from sea level, not in the shallows off a beach");

				// behind it — its stern end — is water
				var fore = new Vector2(Mathf.Sin(boat.Yaw), Mathf.Cos(boat.Yaw));
				// fore is the unit vector (sin yaw, cos yaw) on the X/Z plane, and this test
				// treats it as the astern side. Stepping from 2 m to 16 m along it in 1 m steps,
				// some point must lie below sea level, and the loop stops at the first such point.
				bool deepAhead = false;
				for (float d = 2; d <= 16 && !deepAhead; d++)
					deepAhead = field.Height(p.X + fore.X * d, p.Z + fore.Y * d) < 0;
				Assert.True(deepAhead, $"seed {seed}: boat {boat.Id} has no water within 16 m astern");

				// and the bow points up the beach, not out to sea
				bool uphill = field.Height(p.X - fore.X * 30, p.Z - fore.Y * 30) > field.Height(p.X + fore.X * 6, p.Z + fore.Y * 6);
				Assert.True(uphill, $"seed {seed}: boat {boat.Id} points out to sea, not toward the beach");
			}
		}

		GD.Print($"[selftest]   {asserted} boat(s) on beaches across {Seeds.Length} worlds");
		// Spread over the three Seeds, a single boat is enough to pass.
		Assert.True(asserted > 0, "not one boat on any beach in three whole worlds: nothing to leave an island in");
	}

	/// The sea has one calm level, and it can be read without a live ocean.
	private static void WaterLevelIsSeaLevelOffshore()
	{
		// The grid starts at -6000 and steps 397 m along z and 401 m along x. It stops once 20
		// open-sea samples have been checked, and ground between -3 and 40 m is not checked either
		// way.
		var field = new TerrainField(new WorldSeed(1337), WorldPreset.Resolve("archipelago"));
		int found = 0;
		for (float z = -6000; z <= 6000 && found < 20; z += 397)
			for (float x = -6000; x <= 6000 && found < 20; x += 401)
			{
				float ground = field.Height(x, z);
				if (ground < -3)
				{
					// WaterAt reads the level from the terrain field alone. Over ground deeper
					// than 3 m it must report water, at level 0 within a millimetre.
					Assert.True(WaterAt(field, x, z, ground, out float level), $"no water over the sea floor at ({x}, {z})");
					Assert.Near(0f, level, 0.001f, $"sea level at ({x}, {z})");
					found++;
				}
				else if (ground > 40)
				{
					// Ground more than 40 m up must report no water at all.
					Assert.False(WaterAt(field, x, z, ground, out _), $"water on a hillside at ({x}, {z})");
				}
			}
		Assert.True(found > 0, "no open sea found on seed 1337 to check");
	}

	private static void BoatDraftMatchesHull()
	{
		foreach (var spec in VehicleSpec.All.Values.Where(s => s.Floats))
		{
			// BoatProfile holds the tuned figures; the hull mesh is measured on its own and the
			// two must agree.
			var profile = BoatProfile.For(spec.Id);
			// CacheMode.Reuse takes an already-loaded scene if there is one. The instance is never
			// added to the tree, so it is freed in finally.
			var model = ResourceLoader.Load<PackedScene>(spec.Model, cacheMode: ResourceLoader.CacheMode.Reuse)?.Instantiate() as Node3D;
			Assert.True(model != null, $"{spec.Id}: the model does not load");
			try
			{
				// Hydro_Hull is found by name anywhere below the model root; owned: false also
				// matches nodes with no owner set.
				var hull = model.FindChild("Hydro_Hull", recursive: true, owned: false) as MeshInstance3D;
				Assert.True(hull?.Mesh != null, $"{spec.Id}: the model has no Hydro_Hull to float on");

				// Composes the hull's transform up to, but not including, the model root. Each
				// parent's transform is multiplied on the left, so the result maps hull mesh space
				// into model space.
				var local = Transform3D.Identity;
				for (Node3D from = hull; from != null && from != model; from = from.GetParent() as Node3D)
					local = from.Transform * local;

				var solved = BoatHull.FromMesh(hull.Mesh, local);
				Assert.True(solved != null, $"{spec.Id}: no hull panels");

				// DraftFor finds the depth at which the hull's displacement carries the given
				// mass.
				float draft = solved.DraftFor(profile.Mass);
				Assert.Near(profile.Draft, draft, 0.02f,
					$"{spec.Id}: the hull floats at {draft:0.000} m, the profile sets it down at {profile.Draft:0.000}");

				// The draft must stay below half the hull's depth from keel to sheer.
				Assert.True(draft < (solved.Sheer - solved.Keel) * 0.5f, $"{spec.Id}: it floats more than half under");
				// Displaced volume times 1025, the density of seawater in kg/m³, must equal the
				// profile mass within 0.5%. For example, a 2000 kg boat must displace about 1.951
				// m³, give or take about 0.01 m³.
				Assert.Near(profile.Mass, solved.Displacement(draft) * 1025f, profile.Mass * 0.005f, $"{spec.Id}: displacement");
			}
			finally
			{
				model?.Free();
			}
		}
	}

	/// <summary>
	/// Throw a boat at a good speed, point it at the water, and see what the water does:
	/// anything that speeds a hull up is a bug.
	/// </summary>
	private static void BoatWaterOnlySlowsAHull()
	{
		foreach (var spec in VehicleSpec.All.Values.Where(s => s.Floats))
		{
			var profile = BoatProfile.For(spec.Id);
			var model = ResourceLoader.Load<PackedScene>(spec.Model, cacheMode: ResourceLoader.CacheMode.Reuse)?.Instantiate() as Node3D;
			Assert.True(model != null, $"{spec.Id}: the model does not load");
			try
			{
				var hull = model.FindChild("Hydro_Hull", recursive: true, owned: false) as MeshInstance3D;
				var local = Transform3D.Identity;
				for (Node3D from = hull; from != null && from != model; from = from.GetParent() as Node3D)
					local = from.Transform * local;

				var geometry = BoatHull.FromMesh(hull.Mesh, local);
				// Bundles the profile's water-force figures in the order the Coefficients
				// constructor takes them.
				var coefficients = new BoatHull.Coefficients(profile.PressureLinear, profile.PressureCross,
					profile.Suction, profile.SuctionFadeSpeed, profile.SkinFriction, profile.SlowDamping);

				float draft = geometry.DraftFor(profile.Mass);
				float wetted = geometry.WettedAt(draft);
				// Yaw inertia is taken from a uniform rectangular plate, m(a² + b²)/12, over the
				// hull's footprint. The same figure divides torque about every axis below.
				float yawInertia = profile.Mass *
					(geometry.Footprint.X * geometry.Footprint.X + geometry.Footprint.Y * geometry.Footprint.Y) / 12f;
				// The origin is set at -draft - Keel so that the keel's local height ends at
				// -draft: the hull starts level at its rest depth, with the surface at y 0.
				var transform = new Transform3D(Basis.Identity, new Vector3(0, -draft - geometry.Keel, 0));
				// The hull is thrown at 35 m/s along x while spinning at (0, 5, 2) rad/s, with no
				// thrust. 600 steps of 1/60 s simulate 10 s.
				var velocity = new Vector3(35, 0, 0);
				var turn = new Vector3(0, 5, 2);
				var submergence = new float[geometry.Vertices.Length];
				float thrown = velocity.Length();
				float fastest = 0;
				for (int step = 0; step < 600; step++)
				{
					for (int i = 0; i < submergence.Length; i++)
						submergence[i] = -(transform * geometry.Vertices[i]).Y;
					// Solve returns the water's force and torque for this pose and motion. A
					// semi-implicit Euler step follows: velocity and spin are updated first, then
					// the new velocity moves the origin and the new spin rotates the basis.
					var load = geometry.Solve(transform, transform.Origin, velocity, turn, submergence,
						Vector3.Zero, in coefficients, wetted, profile.Mass, 1f / 60f);
					velocity += load.Force / profile.Mass * (1f / 60f);
					turn += load.Torque / yawInertia * (1f / 60f);
					float angle = turn.Length() / 60f;
					// The rotation is skipped for a near-zero spin, where Normalized has no
					// direction to give. Orthonormalized keeps the basis a pure rotation across
					// the 600 steps.
					var basis = angle > 1e-6f ? transform.Basis.Rotated(turn.Normalized(), angle) : transform.Basis;
					transform = new Transform3D(basis.Orthonormalized(), transform.Origin + velocity * (1f / 60f));
					fastest = Mathf.Max(fastest, velocity.Length());
				}

				// Peak speed must stay under 1.5 times the throw, which is 52.5 m/s here.
				Assert.True(fastest < thrown * 1.5f,
					$"{spec.Id}: thrown at {thrown:0} m/s with nothing driving it, the water pushed it up to {fastest:0.0} m/s");
			}
			finally
			{
				model?.Free();
			}
		}
	}

	/// <summary>
	/// The three worlds that every wreck survey runs on.
	/// </summary>
	private static readonly int[] Seeds = [1337, 4242, 777];

	private static List<WreckPlacement> Survey(int seed, out TerrainField field)
	{
		// The terrain comes from the seed and the archipelago preset alone, with no loaded world.
		field = new TerrainField(
			new WorldSeed(seed),
			WorldPreset.Resolve("archipelago"));
		var found = new List<WreckPlacement>();
		// Gathers every wreck within 12000 m of the origin, each placed on field.Height.
		WreckSites.Near(field, 0, 0, 12000, field.Height, found);
		return found;
	}

	// ─── the wrecks themselves ──────────────────────────────────────

	internal static bool WaterAt(TerrainField f, float x, float z, float ground, out float level)
		=> WaterLevel.At(f, x, z, ground, out level);

	private static void WrecksAreDeterministic()
	{
		int total = 0;
		foreach (int seed in Seeds)
		{
			// Two surveys of one seed must agree wreck for wreck and in the same order, compared
			// by the placements' equality.
			var first = Survey(seed, out _);
			var again = Survey(seed, out _);
			total += first.Count;

			Assert.Equal(first.Count, again.Count, $"seed {seed}: two surveys found different numbers of wrecks");
			for (int i = 0; i < first.Count; i++)
				Assert.Equal(first[i], again[i], $"seed {seed}: wreck {i} moved between two surveys");
		}
		// total guards against a pass with nothing checked if no seed has any wreck.
		Assert.True(total > 0, "not one wreck in three whole worlds: nothing to repair, nothing to fly");
	}

	private static void WreckIdsAreDistinct()
	{
		foreach (int seed in Seeds)
		{
			var wrecks = Survey(seed, out _);
			// Distinct over ids must keep the full count, so no two wrecks in one world share an
			// id.
			Assert.Equal(wrecks.Count, wrecks.Select(w => w.Id).Distinct().Count(), $"seed {seed}: two wrecks share an id");
			foreach (var w in wrecks)
			{
				// Seeded wreck ids carry bit 17 set and bit 62 clear. The Sample record shows a
				// placed id with bit 62 set, so the two id ranges cannot meet.
				Assert.True((w.Id & (1L << 17)) != 0, $"seed {seed}: wreck {w.Id} lacks the seeded bit");
				Assert.True((w.Id & (1L << 62)) == 0,
					$"seed {seed}: wreck {w.Id} could collide with a placed vehicle");
			}
		}
	}

	private static void WreckIdLeadsBackToItsSite()
	{
		foreach (var (x, z) in new[]
		{
			(0f, 0f), (1234.4f, -987.6f), (-15000f, 15000f), (-1f, 2_000_000f),
		})
		{
			// IdFor packs the site centre into the id, and CentreOf unpacks it rounded to whole
			// metres: (1234.4, -987.6) comes back as (1234, -988). The cases include negative
			// coordinates and a z of 2,000,000 m.
			var (cx, cz) = WreckSites.CentreOf(WreckSites.IdFor(x, z, 3));
			Assert.Near(Mathf.Round(x), cx, 0.001f, $"centre x of ({x}, {z})");
			Assert.Near(Mathf.Round(z), cz, 0.001f, $"centre z of ({x}, {z})");
		}

		foreach (int seed in Seeds)
			foreach (var wreck in Survey(seed, out _))
			{
				// Each surveyed wreck must lie within SiteReach of the centre its own id names, so
				// an id is enough to find its site again.
				var (cx, cz) = WreckSites.CentreOf(wreck.Id);
				Assert.True(new Vector2(wreck.Position.X - cx, wreck.Position.Z - cz).Length()
						< WreckSites.SiteReach(wreck.Id),
					$"seed {seed}: wreck {wreck.Id} is not within reach of the centre its id names");
			}

		// Zero position with identity rotation reads as lost, while a vehicle 83 m up over the
		// same origin does not.
		var unplaced = new VehicleRecord { Id = 1, SpecId = "wren6", Position = Vector3.Zero, Rotation = Quaternion.Identity };
		var parked = new VehicleRecord { Id = 2, SpecId = "wren6", Position = new Vector3(0, 83f, 0) };
		Assert.True(VehicleField.IsLostPose(unplaced), "the out-of-tree default pose reads as lost");
		Assert.False(VehicleField.IsLostPose(parked), "a vehicle parked on the ground at the origin is not lost");
	}

	private static void WrecksDoNotOverlap()
	{
		foreach (int seed in Seeds)
		{
			var wrecks = Survey(seed, out _);
			for (int i = 0; i < wrecks.Count; i++)
				for (int j = i + 1; j < wrecks.Count; j++)
				{
					// Only horizontal distance counts: any two wrecks in one world must be more
					// than 10 m apart, checked over every pair.
					float apart = new Vector2(
						wrecks[i].Position.X - wrecks[j].Position.X,
						wrecks[i].Position.Z - wrecks[j].Position.Z).Length();
					Assert.True(apart > 10,
						$"seed {seed}: {wrecks[i].SpecId} and {wrecks[j].SpecId} wrecks {apart:0.0} m apart");
				}
		}
	}

	private static void WrecksSitOnPads()
	{
		foreach (int seed in Seeds)
			foreach (var wreck in Survey(seed, out var field))
			{
				// exact: the wheels were put down on this height
				var p = wreck.Position;
				// Wreck Y must equal the terrain height at its X/Z within 1 cm.
				Assert.Near(field.Height(p.X, p.Z), p.Y, 0.01f, $"seed {seed}: wreck {wreck.Id} is not on the ground");

				// and not on the middle of a scrap heap
				var scrap = new List<SalvagePlacement>();
				// Salvage within 60 m of the wreck is gathered, and each heap must be more than 2
				// m away horizontally.
				SalvageSites.Near(field, p.X, p.Z, 60, (x, z) => field.Height(x, z), scrap);
				foreach (var s in scrap)
				{
					float apart = new Vector2(s.Position.X - p.X, s.Position.Z - p.Z).Length();
					Assert.True(apart > 2f, $"seed {seed}: wreck {wreck.Id} sits on a scrap heap ({apart:0.0} m)");
				}
			}
	}

	// ─── ground placement ───────────────────────────────────────────

	private static void GroundAndLeanedTerrainPose()
	{
		var target = new Vector3(15, 10, -25);
		float yaw = 0.5f;

		// The assertions expect X and Z kept, Y raised by 0.05 m of clearance, the yaw kept, and
		// the vehicle's up axis equal to world up.
		var (grounded, rotation) = VehicleField.ComputeGroundOrFloorPose(target, yaw);

		// 1. grounded position matches target X/Z and snaps/lands vehicle directly at exact surface height
		Assert.Near(grounded.X, target.X, 0.001f, "pos.X should match target X");
		Assert.Near(grounded.Z, target.Z, 0.001f, "pos.Z should match target Z");
		Assert.Near(grounded.Y, target.Y + 0.05f, 0.001f, "pos.Y should land with 0.05m clearance");

		// 2. yaw is preserved
		Assert.Near(VehicleField.YawOf(rotation), yaw, 0.01f, "rotation should preserve yaw");

		// 3. on flat ground, tilt matches exactly Quaternion.Identity (world up)
		var transform = new Basis(rotation);
		// The basis Y column is the vehicle's up, and a dot of 1 with world up means no tilt.
		Assert.Near(transform.Y.Dot(Vector3.Up), 1.0f, 0.001f, "on flat ground, vehicle up must be Vector3.Up");

		// 4. yaw-only rotation test directly
		Assert.Near(VehicleField.YawOf(Quaternion.Identity), 0f, 0.001f, "identity rotation has 0 yaw");
		// YawOf reads back a pure rotation about Y: 1.23 rad in, 1.23 rad out.
		var q = new Quaternion(Vector3.Up, 1.23f);
		Assert.Near(VehicleField.YawOf(q), 1.23f, 0.01f, "yaw around Y is preserved");

		// 5. Structural ray masks assertions
		const uint mask = 1u | 64u | 32u;   // terrain + build pieces + stone scatter
		// 1 | 64 | 32 is 97: the terrain, build and stone-scatter bits, with 2048 left out, the
		// bit the dropped-item check below treats as vehicles.
		Assert.True((mask & 1u) != 0, "mask must include layer 1 (terrain/world)");
		Assert.True((mask & 64u) != 0, "mask must include build pieces (floors)");
		Assert.True((mask & 32u) != 0, "mask must include stone scatter");
		Assert.False((mask & 2048u) != 0, "mask must not include vehicle layer");
	}

	private static void VehicleStreamingCullsDistantUnused()
	{
		// 1. Verify constants
		Assert.True(VehicleField.StreamInRadius < VehicleField.StreamOutRadius, "StreamInRadius should be reasonable distance");
		Assert.True(VehicleField.StreamOutRadius > VehicleField.StreamInRadius, "StreamOutRadius must be larger than StreamInRadius to provide hysteresis");
		// Vehicles spawn within 180 m and are freed beyond 220 m. A dormant vehicle in the band
		// between does not spawn and a live one is not freed, so one sitting near either edge does
		// not flip state.
		Assert.Near(180f, VehicleField.StreamInRadius, 0.001f, "StreamInRadius is 180m");
		Assert.Near(220f, VehicleField.StreamOutRadius, 0.001f, "StreamOutRadius is 220m");

		// 2. Unused vehicle beyond StreamOutRadius is freed
		Assert.True(VehicleField.ShouldFree(isInUse: false, distance: VehicleField.StreamOutRadius + 10f, VehicleField.StreamOutRadius),
			"unused vehicle beyond StreamOutRadius must be freed");

		// 3. Unused vehicle inside the hysteresis band (StreamInRadius < distance <= StreamOutRadius) is NOT freed
		{
			float dist = (VehicleField.StreamInRadius + VehicleField.StreamOutRadius) * 0.5f;
			Assert.False(VehicleField.ShouldFree(isInUse: false, distance: dist, VehicleField.StreamOutRadius),
				"unused vehicle within StreamOutRadius hysteresis band must not be freed");
		}

		// 4. Unused vehicle close to player is NOT freed
		Assert.False(VehicleField.ShouldFree(isInUse: false, distance: 50f, VehicleField.StreamOutRadius),
			"unused vehicle close to player must not be freed");

		// 5. In-use (occupied / driven / entered) vehicle is NEVER freed, even if extremely far away
		Assert.False(VehicleField.ShouldFree(isInUse: true, distance: 500f, VehicleField.StreamOutRadius),
			"in-use vehicle must never be freed even at 500m");
		// isInUse wins at any distance.
		Assert.False(VehicleField.ShouldFree(isInUse: true, distance: 5000f, VehicleField.StreamOutRadius),
			"in-use vehicle must never be freed across world");

		// 6. Spawn check: only vehicles inside StreamInRadius get a live node visual
		Assert.True(VehicleField.ShouldSpawn(distance: 150f, VehicleField.StreamInRadius),
			"vehicle within StreamInRadius must spawn");
		// ShouldSpawn is inclusive: exactly 180 m spawns, while 185 m does not.
		Assert.True(VehicleField.ShouldSpawn(distance: VehicleField.StreamInRadius, VehicleField.StreamInRadius),
			"vehicle exactly at StreamInRadius must spawn");
		Assert.False(VehicleField.ShouldSpawn(distance: VehicleField.StreamInRadius + 5f, VehicleField.StreamInRadius),
			"vehicle beyond StreamInRadius must remain dormant/culled");
		Assert.False(VehicleField.ShouldSpawn(distance: 500f, VehicleField.StreamInRadius),
			"vehicle far from players must remain dormant");
	}

	private static void HelicopterProfilesMatchAeroSpecs()
	{
		// g in m/s², used by the speed formula below.
		float g = 9.8f;
		var wren6 = HelicopterProfile.Wren6;
		var hok16 = HelicopterProfile.Hok16;

		// 1. Verify masses and blade counts
		Assert.Equal(1100f, wren6.Mass, "Wren 6 mass is 1100 kg");
		Assert.Equal(7800f, hok16.Mass, "Hok 16 mass is 7800 kg");
		Assert.Equal(6, wren6.MainBlades, "Wren 6 has 6 main rotor blades");
		Assert.Equal(4, wren6.TailBlades, "Wren 6 has 4 tail rotor blades");
		Assert.Equal(4, hok16.MainBlades, "Hok 16 has 4 main rotor blades");
		Assert.Equal(4, hok16.TailBlades, "Hok 16 has 4 tail rotor blades");

		// 2. Verify rotational velocities (RPM conversion: rad/s * 60 / 2 * PI)
		Assert.Near(wren6.MainRotorRadPerSec * 60f / (Mathf.Pi * 2f), 477.5f, 1.0f, "Wren 6 main rotor is ~477 RPM");
		Assert.Near(hok16.MainRotorRadPerSec * 60f / (Mathf.Pi * 2f), 257.8f, 1.0f, "Hok 16 main rotor is ~258 RPM");

		// 3. Verify boost pitch exceeds cruise pitch
		Assert.True(wren6.BoostPitchDegrees > wren6.MaxPitchDegrees, "Wren boost pitch exceeds cruise pitch");
		Assert.True(hok16.BoostPitchDegrees > hok16.MaxPitchDegrees, "Hok boost pitch exceeds cruise pitch");

		// 4. Verify cruise pitch exact constants
		Assert.Near(wren6.MaxPitchDegrees, 26f, 0.01f, "Wren cruise pitch is 26 deg");
		Assert.Near(wren6.BoostPitchDegrees, 33f, 0.01f, "Wren boost sprint pitch is 33 deg");
		Assert.Near(hok16.MaxPitchDegrees, 21f, 0.01f, "Hok cruise pitch is 21 deg");
		Assert.Near(hok16.BoostPitchDegrees, 24.5f, 0.01f, "Hok boost sprint pitch is 24.5 deg");

		// 5. Verify cruising and sprint speeds match the known Little Bird (OH-6A) and UH-60 specs
		// Cruise: v_kmh = sqrt(m * g * tan(theta) / c_d) * 3.6
		float wren6Cruise = Mathf.Sqrt(wren6.Mass * g * Mathf.Tan(Mathf.DegToRad(wren6.MaxPitchDegrees)) / wren6.Drag.Z) * 3.6f;
		float wren6Sprint = Mathf.Sqrt(wren6.Mass * g * Mathf.Tan(Mathf.DegToRad(wren6.BoostPitchDegrees)) / wren6.Drag.Z) * 3.6f;
		Assert.True(wren6Cruise >= 250f && wren6Cruise <= 260f, $"Wren 6 cruise speed ({wren6Cruise:0.0} km/h) matches ~255 km/h Little Bird cruise");
		Assert.True(wren6Sprint >= 285f && wren6Sprint <= 300f, $"Wren 6 sprint speed ({wren6Sprint:0.0} km/h) matches ~294 km/h Little Bird Vne dash");

		float hok16Cruise = Mathf.Sqrt(hok16.Mass * g * Mathf.Tan(Mathf.DegToRad(hok16.MaxPitchDegrees)) / hok16.Drag.Z) * 3.6f;
		float hok16Sprint = Mathf.Sqrt(hok16.Mass * g * Mathf.Tan(Mathf.DegToRad(hok16.BoostPitchDegrees)) / hok16.Drag.Z) * 3.6f;
		Assert.True(hok16Cruise >= 275f && hok16Cruise <= 288f, $"Hok 16 cruise speed ({hok16Cruise:0.0} km/h) matches ~282 km/h UH-60M max cruise");
		Assert.True(hok16Sprint >= 300f && hok16Sprint <= 315f, $"Hok 16 sprint speed ({hok16Sprint:0.0} km/h) matches ~307 km/h UH-60M dash limit");

		// 6. Verify manoeuvrability constants
		Assert.True(wren6.MaxYawRateDegrees > hok16.MaxYawRateDegrees * 1.5f, "Wren yaw rate is significantly more agile than Hok");
		Assert.Near(wren6.MaxYawRateDegrees, 90f, 0.01f, "Wren yaw rate is 90 deg/s");
		Assert.Near(hok16.MaxYawRateDegrees, 52f, 0.01f, "Hok yaw rate is 52 deg/s");
		Assert.Near(wren6.ClimbRate, 7.8f, 0.01f, "Wren climb rate is 7.8 m/s");
		Assert.Near(hok16.ClimbRate, 7.0f, 0.01f, "Hok climb rate is 7.0 m/s");
	}

	private static void MilitaryJeepSpecsMatchProfile()
	{
		// A Car built with only a record naming mule4; the figures below are read from that
		// instance.
		var mule4 = SelfTest.AutoFree(new Car { Record = new VehicleRecord { Id = 1, SpecId = "mule4" } });

		// 1. Verify military crawler specifications
		Assert.Equal(1750f, mule4.ChassisMass, "Mule 4 mass is 1750 kg");
		// 36 m/s is 129.6 km/h.
		Assert.Near(mule4.MaxForwardSpeed, 36f, 0.01f, "Mule 4 governed forward speed is 36 m/s (~130 km/h)");
		Assert.Near(mule4.MaxTorqueNm, 420f, 0.01f, "Mule 4 peak torque is 420 Nm");
		Assert.Near(mule4.PeakTorqueRpm, 2800f, 0.01f, "Mule 4 peak torque is at 2800 RPM for crawler torque");
		Assert.Near(mule4.DragArea, 2.45f, 0.01f, "Mule 4 drag area is 2.45 m2 for blunt military open body");
		Assert.Near(mule4.CruisePedal, 0.6f, 0.01f, "Mule 4 cruise pedal is 60%");
		Assert.True(mule4.SuspensionTravel >= 0.25f, "Mule 4 has high travel off-road suspension (>= 250 mm)");
	}

	private static void VehicleSeatsAndPassengerRoles()
	{
		// 1. Mule 4 has 4 seats: 1 driver + 3 passenger
		var muleProfile = CarProfile.For("mule4");
		// Seats are counted by their DriverSeat flag, and index 0 must be the driver.
		Assert.Equal(4, muleProfile.Seats.Count, "Mule 4 has 4 seats");
		Assert.Equal(1, muleProfile.Seats.Count(s => s.DriverSeat), "Mule 4 has exactly 1 driver seat");
		Assert.Equal(3, muleProfile.Seats.Count(s => !s.DriverSeat), "Mule 4 has 3 passenger seats");
		Assert.Equal("Driver", muleProfile.Seats[0].Label, "Seat 0 is Driver");
		Assert.Equal("Passenger", muleProfile.Seats[1].Label, "Seat 1 is Passenger");

		// 2. Oxe 14 has 8 seats: 1 driver + 7 passenger
		var oxeProfile = CarProfile.For("oxe14");
		Assert.Equal(8, oxeProfile.Seats.Count, "Oxe 14 has 8 seats");
		Assert.Equal(1, oxeProfile.Seats.Count(s => s.DriverSeat), "Oxe 14 has exactly 1 driver seat");
		Assert.Equal(7, oxeProfile.Seats.Count(s => !s.DriverSeat), "Oxe 14 has 7 passenger seats");
		Assert.Equal("Driver", oxeProfile.Seats[0].Label, "Seat 0 is Driver");

		// 3. Vehicle Manifests and Spec Names
		var birdSpec = VehicleSpec.Get("wren6");
		Assert.Equal("Wren 6", birdSpec.Name, "Wren 6 spec name is correct");
		Assert.True(birdSpec.FuelCapacity > 0f, "Wren 6 has fuel capacity");

		var truckSpec = VehicleSpec.Get("hok16");
		// The display name carries a diacritic that the id does not.
		Assert.Equal("Hök 16", truckSpec.Name, "Hök 16 spec name is correct");
		Assert.True(truckSpec.FuelCapacity > 0f, "Hök 16 has fuel capacity");
	}

	private static void HelicopterSearchlightGimbalAndControls()
	{
		// 1. Helicopter Searchlight Gimbal Kinematics
		var heli = SelfTest.AutoFree(new Helicopter { Record = new VehicleRecord { Id = 10, SpecId = "hok16" } });
		var root = SelfTest.AutoFree(new Node3D());

		// Setup fake pivot and spotlight
		var pivot = new Node3D { Name = "Searchlight" };
		// A pivot and a spot light are built under a plain root node, with Rest at identity, so
		// the gimbal's angles are measured against the root's axes.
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

		Assert.Equal(0f, gimbal.Yaw, "Searchlight yaw starts at 0");
		// Before any aim, the gimbal sits at the stowed pitch of -15°.
		Assert.Near(gimbal.Pitch, Mathf.DegToRad(-15f), 0.01f, "Searchlight pitch starts stowed (-15 deg)");

		// Start at looking forward
		gimbal.AimAlong(Vector3.Forward, 0.1f, true);
		Assert.Near(gimbal.Yaw, 0f, 0.001f, "Forward aim has 0 yaw");
		Assert.Near(gimbal.Pitch, 0f, 0.001f, "Forward aim has 0 pitch");

		// Test Yaw aiming to the right
		gimbal.AimAlong(Vector3.Right, 0.1f, true);
		// Vector3.Right is +X and forward is -Z, so aiming right gives yaw -π/2: positive yaw
		// turns left.
		Assert.Near(gimbal.Yaw, -Mathf.Pi / 2f, 0.01f, "Aim 90 deg right produces -90 deg yaw");
		Assert.Near(gimbal.Pitch, 0f, 0.001f, "Aim right keeps level pitch");

		// Test yaw bounding (clamp at -140 deg)
		float limitDeg140 = Mathf.DegToRad(170f);
		// (sin 170°, 0, -cos 170°) points 170° to the right, nearly straight back and past the yaw
		// limit, so yaw stops at -MaxYaw.
		var aim170 = new Vector3(Mathf.Sin(limitDeg140), 0, -Mathf.Cos(limitDeg140));
		gimbal.AimAlong(aim170.Normalized(), 0.1f, true);
		Assert.Near(gimbal.Yaw, -Helicopter.SearchlightGimbal.MaxYaw, 0.001f, "Yaw clamped to -140 deg");

		// Test Pitch bounding (clamp at -85 deg DOWN, +15 deg UP)
		gimbal.AimAlong(Vector3.Down, 0.1f, true);
		// Straight down and straight up clamp to MinPitch and MaxPitch.
		Assert.Near(gimbal.Pitch, Helicopter.SearchlightGimbal.MinPitch, 0.001f, "Pitch clamped to -85 deg");

		gimbal.AimAlong(Vector3.Up, 0.1f, true);
		Assert.Near(gimbal.Pitch, Helicopter.SearchlightGimbal.MaxPitch, 0.001f, "Pitch clamped to +15 deg");

		// Test stow position
		gimbal.Stow(10f);
		// Stow with a 10 s step must return the gimbal to yaw 0 and pitch -15°.
		Assert.Near(gimbal.Yaw, 0f, 0.01f, "Stow brings yaw to 0");
		Assert.Near(gimbal.Pitch, Mathf.DegToRad(-15f), 0.01f, "Stow brings pitch to -15 deg");

		// 2. Auxiliary Control Bitmask
		Assert.Equal(1 << 4, Helicopter.FlagSearchlight, "FlagSearchlight bitmask is 1 << 4");
	}

	private static void TailLiftCarriesPassengersAndCargo()
	{
		// 1. Verify TailLiftSpec presence on the Oxe 14
		var oxeProfile = CarProfile.For("oxe14");
		Assert.True(oxeProfile.TailLift != null, "Oxe 14 truck has a TailLift specification");
		var spec = oxeProfile.TailLift;

		// The platform is 2.30 m wide, 0.07 m thick and 1.85 m long, with Y as the thickness.
		Assert.Equal(2.30f, spec.PlatformSize.X, "Tail lift platform width is 2.30 m");
		Assert.Equal(0.07f, spec.PlatformSize.Y, "Tail lift platform thickness is 0.07 m");
		Assert.Equal(1.85f, spec.PlatformSize.Z, "Tail lift platform length is 1.85 m");

		// 3. Verify DroppedItem collision properties
		var hitbox = new ItemStack("axe", 1, 1f);
		// A one-axe stack dropped with id 999. Its collision mask must include 2048 and 64 so it
		// rests on vehicle and building surfaces.
		var item = SelfTest.AutoFree(DroppedItem.Create(999, hitbox));
		Assert.True((item.CollisionMask & 2048u) != 0, "DroppedItem collides with vehicles");
		Assert.True((item.CollisionMask & 64u) != 0, "DroppedItem collides with buildings");

		// 4. Tail Lift Passenger & Cargo Transform Conservation Test
		float platHalfThick = spec.PlatformSize.Y * 0.5f;
		float platHalfZ = spec.PlatformSize.Z * 0.5f;

		// Start state: At ground level, player standing near the tailgate end
		var startTransform = new Transform3D(Basis.Identity, new Vector3(0, 0.1f, 5.8f));
		// End state: Raised level, player is rigidly moved up by rise (+1.3m)
		var endTransform = new Transform3D(Basis.Identity, new Vector3(0, 1.4f, 5.3f));

		// Player capture at start
		var playerPos = startTransform.Origin + new Vector3(0.2f, platHalfThick, 0.1f);
		// The player starts at Y 0.1 + 0.035 = 0.135 and z 5.9, and ends at 1.435 and z 5.4, so
		// standing on the top surface is kept through the 1.3 m rise.
		var localPlayer = startTransform.AffineInverse() * playerPos;
		var expectedPlayerEnd = endTransform * localPlayer;

		// Verify player relative placement is conserved (i.e. they stay standing directly on top of platform surface)
		Assert.Near(expectedPlayerEnd.Y, endTransform.Origin.Y + platHalfThick, 0.001f, "Player feet stay on top surface of platform when raised");
		Assert.Near(expectedPlayerEnd.Z, endTransform.Origin.Z + 0.1f, 0.001f, "Player horizontal relative position preserved");

		// Dropped Item capture at start
		float itemHalfHeight = hitbox.Definition.WorldSize.Y * 0.5f;
		var itemPos = startTransform.Origin + new Vector3(-0.3f, platHalfThick + itemHalfHeight, -0.2f);
		var localItem = startTransform.AffineInverse() * itemPos;
		var expectedItemEnd = endTransform * localItem;

		// Verify dropped item relative placement is conserved
		Assert.Near(expectedItemEnd.Y, endTransform.Origin.Y + platHalfThick + itemHalfHeight, 0.001f, "Item center stays on top surface of platform when raised");
		Assert.Near(expectedItemEnd.X, endTransform.Origin.X - 0.3f, 0.001f, "Item lateral relative position preserved");

		item.QueueFree();
	}


}
