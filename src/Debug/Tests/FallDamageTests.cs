using System.Collections.Generic;
using System;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Audio;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Stats;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Checks the fall damage for players, creatures and items, and the bookkeeping after a landing.
/// Speeds are downward landing speeds in m/s. A free fall from height h lands at sqrt(2·9.8·h), so
/// 8.5 m/s is about 3.7 m and 14 m/s about 10 m.
/// </summary>
public static class FallDamageTests
{
	public static void Register(SelfTest.Suite suite)
	{
		suite.Test("falldamage/player thresholds, curve, surfaces, parachute and water landings", PlayerFallCurve);
		suite.Test("falldamage/all animals and mobs survive own jumps and take mass-scaled fall damage", CreatureMassAndJumpSafety);
		suite.Test("falldamage/every item survives normal throws and takes damage on hard landings", AllItemsHardLanding);
		suite.Test("falldamage/player vitals apply fall trauma, pain, bleeding, death cause and stats", PlayerVitalsFallIntegration);
		suite.Test("falldamage/dropped item impact state updates count and condition safely", DroppedItemStateUpdates);
	}

	// =====================================================================
	// Player fall damage
	// =====================================================================

	private static void PlayerFallCurve()
	{
		// Vertical threshold semantics: falls the default jump skill can cause are harmless.
		SelfTest.Assert.Equal(0f, FallDamage.ForPlayer(4.64f, Surface.Dirt, false, 0f), "normal jump is harmless");
		SelfTest.Assert.Equal(0f, FallDamage.ForPlayer(4.9f, Surface.Dirt, false, 0f), "max Jumping skill jump is harmless");
		// Parachute: neutral glide floors at 4.2, a flared landing 3.0; both harmless.
		SelfTest.Assert.Equal(0f, FallDamage.ForPlayer(4.2f, Surface.Dirt, false, 0f), "neutral parachute landing is harmless");
		SelfTest.Assert.Equal(0f, FallDamage.ForPlayer(3f, Surface.Dirt, false, 0f), "flared parachute landing is harmless");
		// The threshold is inclusive: exactly 8.5 m/s gives 0, so damage begins only above it.
		SelfTest.Assert.Equal(0f, FallDamage.ForPlayer(8.5f, Surface.Dirt, false, 0f), "exact threshold is harmless");

		// Damage curve: rising speeds over dirt.
		float d10 = FallDamage.ForPlayer(10f, Surface.Dirt, false, 0f);
		float d13 = FallDamage.ForPlayer(13f, Surface.Dirt, false, 0f);
		float d165 = FallDamage.ForPlayer(16.5f, Surface.Dirt, false, 0f);
		float d195 = FallDamage.ForPlayer(19.5f, Surface.Dirt, false, 0f);
		// The bands are ranges, not exact values. The curve can be retuned as long as it keeps
		// rising and 19.5 m/s still reaches 100 or more.
		SelfTest.Assert.True(d10 > 0f && d10 < 10f, $"10 m/s is a light bruise ({d10:0.0})");
		SelfTest.Assert.True(d13 > d10 && d13 < 40f, $"13 m/s hurts noticeably ({d13:0.0})");
		SelfTest.Assert.True(d165 > d13 && d165 < 95f, $"16.5 m/s is severe trauma ({d165:0.0})");
		// 19.5² / 19.6 ≈ 19.4 m of free fall.
		SelfTest.Assert.True(d195 >= 100f, $"19.5 m/s (~19.4 m drop) is lethal ({d195:0.0})");

		// Harder surfaces hurt more at the same speed.
		float sn = FallDamage.ForPlayer(14f, Surface.Snow, false, 0f);
		float dr = FallDamage.ForPlayer(14f, Surface.Dirt, false, 0f);
		float rk = FallDamage.ForPlayer(14f, Surface.Rock, false, 0f);
		// The ordering is strict, so two surfaces with the same effect would fail here.
		SelfTest.Assert.True(sn < dr && dr < rk, $"snow ({sn:0.0}) < dirt ({dr:0.0}) < rock ({rk:0.0})");

		// Shallow water cushions some of a dry landing.
		float wet = FallDamage.ForPlayer(14f, Surface.Dirt, false, 0.6f);
		// The last argument is 0 in every dry call. At 0.6 it must lower the damage without
		// removing it.
		SelfTest.Assert.True(wet > 0f && wet < dr, $"shallow water ({wet:0.0}) cushions dry dirt ({dr:0.0})");

		// Water entry: the grace applies to diving speeds, not just a player's own jump.
		SelfTest.Assert.Equal(0f, FallDamage.ForPlayer(15f, Surface.Dirt, true, 0f), "15 m/s cliff dive into deep water is safe");
		// The third argument marks deep water. 18 m/s is about 16.5 m, yet it still gives 0, while
		// the same speed on dirt is far above 8.5.
		SelfTest.Assert.Equal(0f, FallDamage.ForPlayer(18f, Surface.Dirt, true, 0f), "18 m/s deep water dive is safe");
		float slam30 = FallDamage.ForPlayer(30f, Surface.Dirt, true, 0f);
		float slam42 = FallDamage.ForPlayer(42f, Surface.Dirt, true, 0f);
		SelfTest.Assert.True(slam30 > 10f, $"30 m/s water slam hurts ({slam30:0.0})");
		// 42 m/s is about 90 m of free fall.
		SelfTest.Assert.True(slam42 >= 100f, $"42 m/s water slam is lethal ({slam42:0.0})");
	}

	// =====================================================================
	// Animal and mob fall damage
	// =====================================================================

	private static void CreatureMassAndJumpSafety()
	{
		// Guards the loop below: an empty database would pass every per-species check without
		// running one.
		SelfTest.Assert.True(AnimalDatabase.All.Count > 0, "animal database is populated");

		// Every creature survives hops up to its own jump, and takes meaningful damage well above it.
		foreach (AnimalSpecies s in AnimalDatabase.All)
		{
			// 19.6 is 2·9.8, so this is the landing speed after falling the species' own
			// JumpHeight; a 1 m jump gives about 4.4 m/s. It must give exactly 0 at that speed,
			// with no allowance above it.
			float ownJump = Mathf.Sqrt(19.6f * s.JumpHeight);
			float hop = FallDamage.ForCreature(ownJump, s.Mass, s.JumpHeight, Surface.Dirt, false, 0f);
			SelfTest.Assert.Equal(0f, hop, $"{s.Id} must never hurt itself from its own jump ({ownJump:0.0} m/s)");

			// 20 m/s drop (20.4 m, any mass) hurts everyone.
			float big = FallDamage.ForCreature(20f, s.Mass, s.JumpHeight, Surface.Dirt, false, 0f);
			SelfTest.Assert.True(big > 0f, $"{s.Id} takes damage on a 20 m/s cliff drop ({big:0.0})");

			// 30 m/s is lethal for everyone.
			float lethal = FallDamage.ForCreature(30f, s.Mass, s.JumpHeight, Surface.Dirt, false, 0f);
			// Lethal means at least this species' own MaxHealth, whatever its size.
			SelfTest.Assert.True(lethal >= s.MaxHealth, $"{s.Id} is killed by a 30 m/s drop ({lethal:0.0} vs {s.MaxHealth:0.0} HP)");
		}

		// Mass scaling: same downward speed.
		var fox = AnimalDatabase.Get("fox");
		var zombie = AnimalDatabase.Get("zombie");
		var bull = AnimalDatabase.Get("bull");
		// Same speed, surface and dry landing for all three, so only Mass and JumpHeight differ
		// between them.
		float dFox = FallDamage.ForCreature(16f, fox.Mass, fox.JumpHeight, Surface.Dirt, false, 0f);
		float dZombie = FallDamage.ForCreature(16f, zombie.Mass, zombie.JumpHeight, Surface.Dirt, false, 0f);
		float dBull = FallDamage.ForCreature(16f, bull.Mass, bull.JumpHeight, Surface.Dirt, false, 0f);
		SelfTest.Assert.True(dFox < dZombie && dZombie < dBull, $"mass scaling: fox ({dFox:0.0}) < zombie ({dZombie:0.0}) < bull ({dBull:0.0})");

		// 15 m/s into deep water must give 0. 38 m/s, about 74 m of fall, must still exceed 50.
		SelfTest.Assert.Equal(0f, FallDamage.ForCreature(15f, zombie.Mass, zombie.JumpHeight, Surface.Dirt, true, 0f), "15 m/s plunge into deep water does not hurt zombie");
		SelfTest.Assert.True(FallDamage.ForCreature(38f, zombie.Mass, zombie.JumpHeight, Surface.Dirt, true, 0f) > 50f, "38 m/s plunge into deep water severely hurts zombie");
	}

	// =====================================================================
	// Item fall damage: survives a body throw, breaks on a hard drop
	// =====================================================================

	private static void AllItemsHardLanding()
	{
		// Same guard: an empty item database would let the loop pass untested.
		SelfTest.Assert.True(ItemDatabase.All.Count > 0, "item database is populated");

		foreach (ItemDefinition item in ItemDatabase.All)
		{
			// Every item must survive being thrown by hand (6.5 m/s).
			FallDamage.ItemLandingOutcome tossed = FallDamage.ForItem(6.5f, item, 1, 1f, false);
			// 6.5 m/s is about 2.2 m of fall. Every item, fragile ones included, must stay
			// harmless here.
			SelfTest.Assert.False(tossed.Damaged, item.Id + " must survive a normal 6.5 m/s throw");

			// A hard drop (30 m/s) must damage or destroy it.
			int stackCount = item.Stackable ? Mathf.Min(10, item.MaxStack) : 1;
			// Stackables are tested with up to 10 units, capped by MaxStack, so there are units to
			// lose; single items are tested as one.
			FallDamage.ItemLandingOutcome slam = FallDamage.ForItem(30f, item, stackCount, 1f, false);
			// Damaged covers both damage and destruction; the branches below check which kind
			// applies.
			SelfTest.Assert.True(slam.Damaged, item.Id + " must be damaged or broken by a 30 m/s slam");

			if (item.Stackable)
			{
				// Stackables pay in units, never condition, so NewCondition stays at the 1 passed
				// in.
				SelfTest.Assert.Near(1f, slam.NewCondition, 0.0001f, "stackable " + item.Id + " must keep condition untouched");
				SelfTest.Assert.True(slam.UnitsLost > 0, "stackable " + item.Id + " must lose units on a 30 m/s slam");
			}
			else if (ItemStack.TracksConditionFor(item))
			{
				// Condition-tracked items lose condition.
				SelfTest.Assert.True(slam.NewCondition < 1f, "condition-tracked " + item.Id + " must lose condition on a 30 m/s slam");
			}
			else
			{
				// Single-count, non-tracked items shatter.
				SelfTest.Assert.True(slam.Destroyed, "non-condition single item " + item.Id + " must shatter on a 30 m/s slam");
			}
		}

		// Fragility classes: water bottle fragile < ark24 standard < stone tough.
		var bottle = ItemDatabase.Get("water_bottle");
		var ark24 = ItemDatabase.Get("ark24");
		var stone = ItemDatabase.Get("stone");
		SelfTest.Assert.Equal(FallDamage.ItemFragility.Fragile, FallDamage.FragilityOf(bottle), "water_bottle is fragile");
		SelfTest.Assert.Equal(FallDamage.ItemFragility.Standard, FallDamage.FragilityOf(ark24), "ark24 is standard");
		SelfTest.Assert.Equal(FallDamage.ItemFragility.Tough, FallDamage.FragilityOf(stone), "stone is tough");
		// The safe speeds must rise strictly with the class, not merely carry the enum values
		// above.
		SelfTest.Assert.True(
			FallDamage.ItemSafeSpeed(bottle, false) < FallDamage.ItemSafeSpeed(ark24, false)
			&& FallDamage.ItemSafeSpeed(ark24, false) < FallDamage.ItemSafeSpeed(stone, false),
			"safe speeds ordered fragile < standard < tough");

		// A single condition-tracked tool (pickaxe) at 16 m/s loses condition but is not destroyed.
		var pickaxe = ItemDatabase.Get("pickaxe");
		// Full condition 1 at 16 m/s: damaged, but with some condition left above 0.
		FallDamage.ItemLandingOutcome pickOutcome = FallDamage.ForItem(16f, pickaxe, 1, 1f, false);
		SelfTest.Assert.True(pickOutcome.Damaged && !pickOutcome.Destroyed && pickOutcome.NewCondition > 0f && pickOutcome.NewCondition < 1f, $"pickaxe at 16 m/s loses condition without vanishing (cond={pickOutcome.NewCondition:0.00})");

		// An already-broken tool (condition 0) slammed over its safe speed shatters.
		FallDamage.ItemLandingOutcome brokenSlam = FallDamage.ForItem(22f, pickaxe, 1, 0f, false);
		// Condition 0 leaves nothing to subtract, so a damaging landing must destroy it.
		SelfTest.Assert.True(brokenSlam.Damaged && brokenSlam.Destroyed, "an already-broken pickaxe slammed at 22 m/s shatters");

		// Fuel can: loses fuel on a hard landing.
		var fuel = ItemDatabase.Get("fuel_can");
		FallDamage.ItemLandingOutcome fuelOutcome = FallDamage.ForItem(15f, fuel, 1, 1f, false);
		// Lost fuel shows up as a NewCondition below 1.
		SelfTest.Assert.True(fuelOutcome.Damaged && fuelOutcome.NewCondition < 1f, $"fuel_can loses fuel on 15 m/s hard landing (cond={fuelOutcome.NewCondition:0.00})");

		// Water swallows the fall for a fragile bottle: the same 14 m/s is safe in water.
		FallDamage.ItemLandingOutcome dryBottle = FallDamage.ForItem(14f, bottle, 3, 1f, false);
		// Same speed and a count of 3; only the last argument, landing in water, differs.
		FallDamage.ItemLandingOutcome wetBottle = FallDamage.ForItem(14f, bottle, 3, 1f, true);
		SelfTest.Assert.True(dryBottle.Damaged && !wetBottle.Damaged, "water_bottle shatters on solid ground at 14 m/s but survives splashing into water");
	}

	// =====================================================================
	// Player vitals: fall trauma, pain, bleeding, death, stats
	// =====================================================================

	private static void PlayerVitalsFallIntegration()
	{
		// 35 dmg at 14.5 m/s is severe: health drops, pain spikes, heavy fall bleeds.
		PlayerVitals vitals = SelfTest.AutoFree(new PlayerVitals());
		// Start from full health, no pain and no bleeding, so each change below comes from the
		// fall alone.
		vitals.CurrentHealth = 100f;
		vitals.CurrentPain = 0f;
		vitals.CurrentBleeding = 0f;
		// 35 damage at 14.5 m/s, about 10.7 m of fall; 100 - 35 gives the 65 checked next.
		vitals.TakeFallDamage(35f, 14.5f, new Vector3(1f, 2f, 3f));

		SelfTest.Assert.Near(65f, vitals.CurrentHealth, 0.01f, "fall damage subtracts health");
		SelfTest.Assert.Equal(DeathCause.Fall, vitals.LastDamageCause, "last damage cause is Fall");
		SelfTest.Assert.True(vitals.CurrentPain > 0f, "hard landing inflicts acute pain");
		SelfTest.Assert.True(vitals.CurrentBleeding > 0f, "heavy fall (>= 25 dmg) inflicts bleeding");

		// Lethal landing kills with cause Fall.
		vitals.TakeFallDamage(120f, 20f, Vector3.Zero);
		// The 120 lands on vitals already at 65, so health ends below zero.
		SelfTest.Assert.True(vitals.IsDead, "lethal fall kills player");
		SelfTest.Assert.Equal(DeathCause.Fall, vitals.CauseOfDeath, "cause of death is Fall");
		// string.Contains is case-sensitive: the tagline needs "FELL" in capitals and the
		// description needs "Fall".
		SelfTest.Assert.True(DeathCause.Fall.GetTagline().Contains("FELL"), "fall tagline mentions falling");
		SelfTest.Assert.True(DeathCause.Fall.GetDescription().Contains("Fall"), "fall description mentions fall");

		// Stat telemetry: RecordDamageTaken and RecordFallSurvived.
		var stats = SelfTest.AutoFree(new CharacterStatsTracker
		{
			PlayerId = "test_fall_player",
			CharacterId = "test_fall_char",
			Body = null,
			Client = null,
		});
		// The tracker has no Body or Client; only the counters in Stats are read. One fall hit
		// must count once in DamageTakenTotal and once in DamageTakenFalls.
		stats.RecordDamageTaken(25f, DeathCause.Fall);
		// The value is compared with LongestFallSurvivedMeters, so it is a height in metres, not a
		// speed.
		stats.RecordFallSurvived(9.5f);
		SelfTest.Assert.Near(25f, (float)stats.Stats.DamageTakenTotal, 0.01f, "total damage counted once");
		SelfTest.Assert.Near(25f, (float)stats.Stats.DamageTakenFalls, 0.01f, "fall damage counted once");
		SelfTest.Assert.Near(9.5f, (float)stats.Stats.LongestFallSurvivedMeters, 0.01f, "longest survived fall recorded");
	}

	// =====================================================================
	// Dropped items: impact bookkeeping (count / condition) and peak reset
	// =====================================================================

	private static void DroppedItemStateUpdates()
	{
		// Condition-tracked drop: a damaging impact lowers condition and keeps the unit.
		var tool = SelfTest.AutoFree(DroppedItem.Create(9501, new ItemStack("pickaxe", 1, 1f, -1, FireMode.Single, null)));
		SelfTest.Assert.True(tool.MaxContactsReported >= 4, "dropped item reports multiple contacts for impact checks");
		// ApplyImpactDamage takes the resulting count and condition, not the amounts lost. Here
		// 0.65 sets the condition to 0.65, and below, 6 leaves 6 of 10 berries.
		tool.ApplyImpactDamage(1, 0.65f);
		SelfTest.Assert.Near(0.65f, tool.Stack.Condition, 0.001f, "condition-tracked drop updates condition");
		SelfTest.Assert.Equal(1, tool.Stack.Count, "single tool keeps count 1");

		// Stackable drop: the same call updates the stack count instead of condition.
		var berries = SelfTest.AutoFree(DroppedItem.Create(9502, new ItemStack("berries", 10, 1f, -1, FireMode.Single, null)));
		// The 0.4 is passed in but must not reach a stackable's condition.
		berries.ApplyImpactDamage(6, 0.4f);
		SelfTest.Assert.Equal(6, berries.Stack.Count, "stackable drop updates count");
		SelfTest.Assert.Near(1f, berries.Stack.Condition, 0.001f, "stackable drop ignores condition mutation");

		// Settling resets the per-landing peak fall speed; awakening resets it again.
		tool.SettleAt(Vector3.Zero, Vector3.Zero);
		// PeakFallSpeed must read 0 after SettleAt and again after Awaken, so the next landing is
		// judged by its own fall only.
		SelfTest.Assert.Near(0f, tool.PeakFallSpeed, 0.001f, "settling clears peak fall speed");
		tool.Awaken();
		SelfTest.Assert.Near(0f, tool.PeakFallSpeed, 0.001f, "awakening resets peak fall speed");
	}
}
