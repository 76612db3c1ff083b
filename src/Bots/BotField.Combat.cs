/*
 * Combat and hunting behaviour for bots. Target finding picks the nearest animal or enemy player
 * the bot can actually hear or see. Sight checks are rationed per scan, and a recently spotted
 * target is remembered through SpottedKey and SpottedAt. ExecuteCombatTick then runs each tick
 * against the chosen target: it equips and reloads, tests the line of fire, steers, faces the
 * target and attacks. Hits go through ApplyBotAttackHit, which can leave a LootPoint for
 * TryStepLoot. When there is no target, StepHuntSearch roams or follows spoor. State persists
 * between ticks on BotEntry, and animals and players share one key space through ChaseKey, so
 * spotted memory, chase give-up and Uncatchable all use the same keys.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.App;
using Zalteno.Core.World;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Net;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Life;
using Impact = Zalteno.Core.Actor.Equipment.GunFx.Impact;

namespace Zalteno.Core.Bots;

public sealed partial class BotField : Node
{
	/// <summary>
	/// Returns the first candidate the bot perceives, nearest first. It returns null when none is
	/// perceived and no remembered candidate exists.
	/// </summary>
	private CombatTarget? FindSpottedAnimal(BotEntry bot, PlayerController body, float range,
		bool zombiesOnly, string? speciesFilter, bool opportunisticPredators, bool takesPredators, double now)
	{
		Vector3 myPos = body.GlobalPosition;
		// Candidates beyond sight range, but within range, are kept only if they are the target
		// spotted within SpotMemorySeconds. All comparisons are done on squared distances.
		float senseCap = MathF.Min(range, BotEyes.Human.SightRange);
		float senseSq = senseCap * senseCap;
		float rangeSq = range * range;
		// _spotted is a reused field, so each scan starts by emptying it.
		_spotted.Clear();
		foreach (AnimalRecord threat in Session.Animals.Animals)
		{
			if (threat.IsDead) continue;
			// Uncatchable is keyed by the packed id, which is the same key ChaseKey gives animals.
			// Targets abandoned in ChaseIsHopeless are therefore skipped here.
			if (bot.Uncatchable.Count > 0 && bot.Uncatchable.ContainsKey((long)threat.Id.Packed)) continue;
			float distance = (float)threat.Position.DistanceSquaredTo(myPos);
			bool refocus = threat.Id.Packed == bot.SpottedKey && now - bot.SpottedAt < SpotMemorySeconds;
			// Despite its name, distance holds a squared distance.
			if (distance > senseSq && !(refocus && distance <= rangeSq)) continue;
			AnimalSpecies? species = threat.Species;
			// In opportunistic mode zombies always qualify. Other species qualify only as wolves,
			// hunters or aggressive animals. Without takesPredators, such an animal must also be
			// within 12 m (144 squared).
			if (opportunisticPredators)
			{
				if (species.Id != "zombie")
				{
					if (species.Id != "wolf" && !species.IsHunter && species.Temperament != Temperament.Aggressive) continue;
					if (!takesPredators && distance >= 12f * 12f) continue;
				}
			}
			else if (!Wanted(species, zombiesOnly, speciesFilter))
			{
				continue;
			}
			// The remembered target gets key -1, so it sorts ahead of every real squared distance.
			_spotted.Add((refocus ? -1f : distance, threat));
		}
		_spotted.Sort((a, b) => a.Distance2.CompareTo(b.Distance2));
		bot.Eyes.Follow(body);
		// looks caps the number of sight tests for the whole scan. Hearing is tried first and
		// costs nothing.
		int looks = SpotRays;
		foreach ((float distance, AnimalRecord threat) in _spotted)
		{
			CombatTarget target = ToAnimalTarget(threat);
			bool refocus = distance < 0f;
			var presence = Senses.AnimalPresence(threat, threat.Desired, false);
			if (Perceives(bot, presence, ref looks))
			{
				bot.SpottedKey = threat.Id.Packed;
				bot.SpottedAt = now;
				return target;
			}
			// The remembered target is kept even when not perceived this tick. SpottedAt is not
			// renewed in that case, so the memory still runs out.
			if (refocus) return target;
		}
		return null;
	}

	/// <summary>
	/// Hearing is checked first and is free. A sight test runs only while looks is positive, and
	/// each one decrements the count shared by the caller's loop.
	/// </summary>
	private bool Perceives(BotEntry bot, in Presence presence, ref int looks)
	{
		AnimalField herd = Session.Animals;
		Ambience ambience = herd.AmbientAt(bot.Eyes.Position);
		if (Senses.CanHear(bot.Eyes, presence, ambience)) return true;
		if (looks <= 0) return false;
		looks--;
		return Senses.CanSee(herd, bot.Eyes, presence, ambience, out _, out _);
	}

	/// <summary>
	/// Player keys have bit 62 XORed into the peer id, setting them apart from animal ids. The same
	/// formula is repeated in FindNearestEnemyPlayer.
	/// </summary>
	private static long ChaseKey(CombatTarget target) => target.IsAnimal && target.Animal != null
		? target.Animal.Id.Packed
		: target.PeerId ^ (1L << 62);

	private static bool ChaseIsHopeless(BotEntry bot, CombatTarget target, float dist, bool inReach, double now)
	{
		long key = ChaseKey(target);
		// Any progress restarts the give-up clock: a new target, being in reach, or closing more
		// than ChaseGainMetres past the best distance so far.
		if (key != bot.ChaseTarget || inReach || dist < bot.ChaseClosest - BotCombat.ChaseGainMetres)
		{
			bot.ChaseTarget = key;
			bot.ChaseClosest = dist;
			bot.ChaseGainedAt = now;
			return false;
		}
		// The allowed stall time grows with intelligence through ChaseGiveUpSeconds, scaled by
		// temper through ChaseFactor.
		if (now - bot.ChaseGainedAt < BotCombat.ChaseGiveUpSeconds(bot.Intelligence) * BotCombat.ChaseFactor(bot.Temper.Level)) return false;
		// The stored value is an expiry time. Resetting ChaseTarget to 0 makes the next call start
		// a fresh clock.
		bot.Uncatchable[key] = now + BotCombat.UncatchableSeconds;
		bot.ChaseTarget = 0L;
		GD.Print($"[bots] {bot.Session.DisplayName} gave up chasing {target.Label}: it is not getting any closer");
		return true;
	}

	/// <summary>
	/// Returns null outside PvP. It also returns null when the searcher stands in a camp site and
	/// has no team or peer filter. Players standing in camp sites are never chosen.
	/// </summary>
	private CombatTarget? FindNearestEnemyPlayer(long botPeerId, Vector3 from, TerrainField? field, int teamFilter, long peerFilter, float maxRadius, BotEntry? looker = null, double now = 0)
	{
		GameHost host = Session.Host;
		if (host == null || !Session.Teams.Rules.IsPvP) return null;
		if (field != null && CampSites.Covers(field, (float)from.X, (float)from.Z, 0f) && teamFilter == 0 && peerFilter == 0) return null;
		// At most four sight tests are spent on players per search.
		int humanLooks = 4;
		PlayerController? body = looker?.Body;
		if (body != null) looker!.Eyes.Follow(body);
		CombatTarget? best = null;
		float bestSq = maxRadius * maxRadius;
		foreach (PlayerSession player in host.Players)
		{
			if (player.PeerId == botPeerId) continue;
			if (player.Body3D is not PlayerController body2 || !GodotObject.IsInstanceValid(body2) || body2.IsDead) continue;
			if (peerFilter != 0 && player.PeerId != peerFilter) continue;
			if (teamFilter != 0 && Session.Teams.TeamOf(player.PeerId) != teamFilter) continue;
			if (!Session.Teams.CanHarm(botPeerId, player.PeerId)) continue;
			Vector3 position = body2.GlobalPosition;
			if (field != null && CampSites.Covers(field, (float)position.X, (float)position.Z, 0f)) continue;
			float distance = (float)position.DistanceSquaredTo(from);
			// bestSq starts at maxRadius squared and shrinks, so only players nearer than the
			// current best are perceived and accepted.
			if (distance >= bestSq) continue;
			if (looker != null)
			{
				long key = player.PeerId ^ (1L << 62);
				// A player spotted within SpotMemorySeconds skips the sense checks. Any other
				// player must be located and then perceived.
				if (key != looker.SpottedKey || now - looker.SpottedAt >= SpotMemorySeconds)
				{
					if (Session.Animals?.Locate(Quarry.Player(player.PeerId), out Presence presence) != true) continue;
					if (!Perceives(looker, presence, ref humanLooks)) continue;
					looker.SpottedKey = key;
					looker.SpottedAt = now;
				}
			}
			bestSq = distance;
			// Players use a fixed target size of 1.75 m height and 0.42 m radius.
			best = new CombatTarget(false, null, player.PeerId, body2, position, body2.Velocity, 1.75f, 0.42f, player.DisplayName);
		}
		return best;
	}

	private static CombatTarget ToAnimalTarget(AnimalRecord animal)
	{
		// Height is at least 0.7 m. Radius is 1.15 times the body radius, clamped to 0.38..1.1: a
		// radius of 0.2 gives 0.23, raised to 0.38, and 1.0 gives 1.15, lowered to 1.1. The
		// animal's Desired value serves as its velocity.
		float height = MathF.Max(0.7f, animal.Species.BodyHeight);
		float radius = Math.Clamp(animal.Species.BodyRadius * 1.15f, 0.38f, 1.1f);
		return new CombatTarget(true, animal, 0L, null, animal.Position, animal.Desired, height, radius, animal.Species.DisplayName);
	}

	private void ExecuteCombatTick(BotEntry bot, PlayerController body, PlayerInventory? bag, CombatTarget enemy, WorldRuntime? world, TerrainField? field, IReadOnlyList<CampSite> camps, int activeTeams, double now, float dt)
	{
		Vector3 myPos = body.GlobalPosition;
		Vector2 myXz = new(myPos.X, myPos.Z);
		Vector2 enemyXz = new(enemy.Position.X, enemy.Position.Z);
		float dist = (float)myPos.DistanceTo(enemy.Position);
		// Without a bag the bot fights with a fixed bare-handed choice.
		BotWeaponChoice choice = bag != null
			? BotLoadout.ChooseWeapon(bag.Main, dist)
			: new BotWeaponChoice(-1, null, false, false, 2.1f, 0.8f, 1.9f, 0.65f, 8f);
		// An empty string stands for empty hands, so both sides of the comparison turn null into
		// the same value.
		string? wantsHeld = choice.Stack?.ItemId ?? string.Empty;
		if (body.HeldItemId != (wantsHeld ?? string.Empty))
		{
			// Only slot indices 0 to 8 change the selected slot, but the held weapon is updated
			// either way.
			if (bag != null && choice.SlotIndex is >= 0 and < 9)
			{
				bag.Selected = choice.SlotIndex;
			}
			body.UpdateHeldWeapon(choice.Stack);
		}
		// A reload starts only when none is running. While ReloadTimer is positive, attacks are
		// blocked further down.
		if (choice is { IsFirearm: true, NeedsReload: true } && bot.ReloadTimer <= 0f && bag != null
			&& BotLoadout.TryReload(bag.Main, choice.SlotIndex, out float reloadSeconds, out bool underway))
		{
			bot.ReloadTimer = reloadSeconds;
			body.BotEmitReload(underway);
		}
		// The shot starts 1.42 m above the bot's feet and aims at 62% of the target's height.
		Vector3 gunPoint = myPos + Vector3.Up * 1.42f;
		Vector3 enemyCenter = enemy.Position + Vector3.Up * (enemy.Height * 0.62f);
		long key = ChaseKey(enemy);
		bool sightline;
		// The sightline result is reused for up to 0.12 s for the same target key. A new target
		// always forces a fresh test.
		if (key == bot.LosTargetKey && now - bot.LosCheckedAt < 0.12)
		{
			sightline = bot.LosCached;
		}
		else
		{
			sightline = HasSightline(body, world, gunPoint, enemyCenter, enemy);
			bot.LosTargetKey = key;
			bot.LosCheckedAt = now;
			bot.LosCached = sightline;
		}
		Vector3 gunRay = enemyCenter - gunPoint;
		float gunFlat = (float)System.Math.Sqrt(gunRay.X * gunRay.X + gunRay.Z * gunRay.Z);
		// Elevation angle of the shot. Under 0.1 m of horizontal distance it is held at 0 to avoid
		// near-vertical angles.
		float liftRad = gunFlat > 0.1f ? (float)Mathf.Atan2(gunRay.Y, gunFlat) : 0f;
		// The aim pose is raised only with a firearm, a clear sightline and a distance within 1.2
		// times the effective range.
		body.BotSetAim(choice.IsFirearm && sightline && dist <= choice.EffectiveRange * 1.2f, liftRad);
		// Counts as in reach with a sightline inside the larger of the effective range and the
		// ideal maximum plus 1 m. When the chase is hopeless, the bot lowers its aim and drops the
		// target for this tick.
		if (ChaseIsHopeless(bot, enemy, dist, sightline && dist <= MathF.Max(choice.EffectiveRange, choice.IdealMaxRange + 1f), now))
		{
			body.BotSetAim(false, 0f);
			bot.CombatTargetLabel = null;
			return;
		}
		int myTeamStep = Session.Teams.TeamOf(bot.PeerId);
		bool wade = false;
		if (field != null && world != null)
		{
			float groundY = world.Surface.Height((float)myXz.X, (float)myXz.Y);
			// The bot is treated as wading when water stands at least 1.15 m above the ground.
			if (WaterLevel.At(field, (float)myXz.X, (float)myXz.Y, groundY, out float wL)) wade = wL - groundY >= 1.15f;
		}
		Vector2 campWardAvoidance = BotNavigator.CampWardAvoidance(myXz, (enemyXz - myXz).Normalized(), myTeamStep, activeTeams, camps, 3.5f);
		BotSteerResult steered;
		// It follows a route when more than 6 m past the ideal maximum range or when blind.
		// Otherwise it uses the direct combat move with strafing.
		if (dist > choice.IdealMaxRange + 6f || !sightline)
		{
			bot.Navigator.UpdateRoute(field, myXz, enemyXz, dt, GpsTravelMode.Foot);
			steered = bot.Navigator.StepSteer(myXz, enemyXz, MathF.Max(1.8f, choice.IdealMaxRange * 0.8f), isFollow: false, inDeepWater: wade, dt, Vector2.Zero, campWardAvoidance, default, BotLocomotion.AvoiderFor(bot, body, dt));
			steered = steered with { LookTarget = enemyXz };
		}
		else
		{
			(Vector2 dir, BotPace pace) = BotCombat.ComputeCombatMove(myXz, enemyXz, choice, sightline, bot.StrafeSign);
			// Camp avoidance is weighted double before renormalising, so it outweighs the combat
			// direction.
			if (campWardAvoidance.LengthSquared() > 0.0001f) dir = (dir + campWardAvoidance * 2f).Normalized();
			if (wade && pace != BotPace.Idle) pace = BotPace.Swim;
			steered = new BotSteerResult(dir, pace, pace == BotPace.Idle, false, enemyXz);
		}
		BotLocomotion.Step(bot, steered, world, myTeamStep, activeTeams, dt);
		Vector3 face = enemy.Position - body.GlobalPosition;
		// The bot turns only when the horizontal offset exceeds 0.2 m (0.04 squared), which avoids
		// erratic yaw from a near-zero vector.
		if (face.X * face.X + face.Z * face.Z > 0.04f)
		{
			float yaw = (float)Mathf.Atan2(-face.X, -face.Z);
			body.SetFacing(yaw);
		}
		// An attack needs no reload running, an expired cooldown, a sightline and the target
		// within effective range.
		if (bot.ReloadTimer > 0f || bot.AttackCooldown > 0f || !sightline || dist > choice.EffectiveRange) return;
		if (choice.IsFirearm)
		{
			// A round must be consumed before the shot is evaluated, so an empty magazine means no
			// shot.
			if (bag == null || !BotLoadout.TryConsumeRound(bag.Main, choice.SlotIndex)) return;
			FirearmSpec spec = choice.Stack!.Firearm!;
			Vector2 targetVelXz = new Vector2(enemy.Velocity.X, enemy.Velocity.Z);
			float targetSpeed = (float)targetVelXz.Length();
			BotShotOutcome shot = BotCombat.EvaluateShot(gunPoint, enemyCenter, enemy.Radius, targetSpeed, choice.BaseDamage, spec.Range, spec.AimSpread + bot.PsychReaction.ExtraAimSpreadDeg, bot.RecoilBloom, _rng);
			// Bloom rises 0.65 per shot up to 4. The cooldown gets up to 0.12 s of random jitter.
			bot.RecoilBloom = MathF.Min(4f, bot.RecoilBloom + 0.65f);
			bot.AttackCooldown = choice.FireInterval + (float)(_rng.NextDouble() * 0.12);
			body.BotEmitShot(gunPoint, shot.ImpactPoint, -shot.AimDirection, shot.Hit ? Impact.Flesh : Impact.Ground);
			if (shot.Hit)
			{
				ApplyBotAttackHit(bot, enemy, shot.Damage, shot.Zone, shot.AimDirection * 3.5f, PlayerHitKind.Round, now);
			}
			return;
		}
		// Melee swings alternate between combo steps 0 and 1.
		bot.ComboStep = (bot.ComboStep + 1) % 2;
		bot.AttackCooldown = choice.FireInterval;
		float selfYaw = body.ModelYaw;
		body.BotEmitSwing(bot.ComboStep, selfYaw);
		Vector3 knockbackDirection = (enemy.Position - myPos).Normalized();
		// A melee hit lands on the head 20% of the time.
		HitZone melee = _rng.NextDouble() < 0.2 ? HitZone.Head : HitZone.Body;
		ApplyBotAttackHit(bot, enemy, choice.BaseDamage, melee, knockbackDirection * 4.5f, PlayerHitKind.Melee, now);
	}

	private void ApplyBotAttackHit(BotEntry bot, CombatTarget enemy, float damage, HitZone zone, Vector3 knockback, PlayerHitKind kind, double now)
	{
		// A loot point is set for 10 s only when ServerDamage returns true and the animal is not a
		// zombie. An animal target already dead causes nothing.
		if (enemy.IsAnimal)
		{
			AnimalRecord? animal = enemy.Animal;
			if (animal != null && !animal.IsDead)
			{
				if (Session.Animals.ServerDamage(animal.Id, damage, Quarry.Player(bot.PeerId), knockback, zone) && animal.Species.Id != "zombie")
				{
					bot.LootPoint = animal.Position;
					bot.LootUntil = now + 10.0;
				}
				return;
			}
		}
		if (!enemy.IsAnimal && enemy.PeerId != 0L)
		{
			Session.PlayerHits.ServerBotHit(bot.PeerId, enemy.PeerId, damage, zone, knockback, kind);
		}
	}

	private bool TryStepLoot(BotEntry bot, PlayerController body, PlayerInventory bag, WorldRuntime? world, TerrainField field, IReadOnlyList<CampSite> camps, int activeTeams, float dt)
	{
		// The caller must have set LootPoint. Only drops within 10 m of it (100 squared) are
		// considered.
		Vector3 loot = bot.LootPoint!.Value;
		DroppedItem? nearest = null; float bestSq = 100f;
		foreach (DroppedItem item in Session.Drops.Items)
		{
			if (!GodotObject.IsInstanceValid(item) || item.Stack.IsEmpty) continue;
			float distanceSq = (float)item.GlobalPosition.DistanceSquaredTo(loot);
			if (distanceSq < bestSq) { bestSq = distanceSq; nearest = item; }
		}
		// With no drop left near the point, looting ends and false is returned.
		if (nearest == null) { bot.LootPoint = null; return false; }
		Vector3 myPos = body.GlobalPosition;
		if ((float)myPos.DistanceTo(nearest.GlobalPosition) <= 3f)
		{
			int room = bag.Main.RoomFor(nearest.Stack);
			if (room > 0)
			{
				// The bot takes as much as the bag has room for, up to the stack count. On success
				// it keeps LootPoint, so later ticks can take remaining drops.
				ItemStack? taken = Session.Drops.ServerTake(nearest.DropId, myPos, System.Math.Min(room, nearest.Stack.Count));
				if (taken != null)
				{
					bag.Main.Add(taken, 0, int.MaxValue);
					bag.PushSync();
					GD.Print($"[bots] {bot.Session.DisplayName} looted {taken.Count}x {taken.ItemId}");
					return true;
				}
			}
			// A full bag or a failed take ends looting, but the tick is still used up.
			bot.LootPoint = null;
			return true;
		}
		Vector2 myXz = new(myPos.X, myPos.Z);
		Vector2 lootXz = new(nearest.GlobalPosition.X, nearest.GlobalPosition.Z);
		int myTeam3 = Session.Teams.TeamOf(bot.PeerId);
		Vector2 campWardAvoidance = BotNavigator.CampWardAvoidance(myXz, (lootXz - myXz).Normalized(), myTeam3, activeTeams, camps, 3.5f);
		BotSteerResult steered = bot.Navigator.StepSteer(myXz, lootXz, 2.4f, isFollow: false, inDeepWater: false, dt, Vector2.Zero, campWardAvoidance, default, BotLocomotion.AvoiderFor(bot, body, dt));
		BotLocomotion.Step(bot, steered, world, myTeam3, activeTeams, dt);
		return true;
	}

	private void StepHuntSearch(BotEntry bot, PlayerController body, WorldRuntime? world, TerrainField? field, IReadOnlyList<CampSite> camps, int activeTeams, float dt)
	{
		Vector3 pos = body.GlobalPosition;
		Vector2 place = new(pos.X, pos.Z);
		Vector3? track = FollowTrail(bot, pos);
		// A trail point takes priority. Otherwise the roam point is kept until the bot comes
		// within 5 m of it.
		if (track is { } picked) bot.HuntRoamPoint = picked;
		else if (bot.HuntRoamPoint is not { } here || place.DistanceTo(new Vector2(here.X, here.Z)) <= 5.0)
		{
			double angle = _rng.NextDouble() * System.Math.PI * 2;
			// A new roam point lies 35 to 80 m away in a random direction, at ground height when a
			// world is present. The old route is cleared.
			float distance = 35f + (float)(_rng.NextDouble() * 45);
			float x = (float)pos.X + (float)(System.Math.Cos(angle) * distance);
			float z = (float)pos.Z + (float)(System.Math.Sin(angle) * distance);
			float y = world != null ? world.Surface.Height(x, z) : (float)pos.Y;
			bot.HuntRoamPoint = new Vector3(x, y, z);
			bot.Navigator.Clear();
		}
		Vector3 goal3 = bot.HuntRoamPoint!.Value;
		Vector2 goal = new(goal3.X, goal3.Z);
		bot.ActiveGoalPoint = goal3;
		bot.Navigator.UpdateRoute(field, place, goal, dt, GpsTravelMode.Foot);
		int myTeam = Session.Teams.TeamOf(bot.PeerId);
		Vector2 campAvoidance = BotNavigator.CampWardAvoidance(place, (goal - place).Normalized(), myTeam, activeTeams, camps, 3.5f);
		BotSteerResult steered = bot.Navigator.StepSteer(place, goal, 4f, isFollow: false, inDeepWater: false, dt, Vector2.Zero, campAvoidance, default, BotLocomotion.AvoiderFor(bot, body, dt));
		BotLocomotion.Step(bot, steered, world, myTeam, activeTeams, dt);
	}

	private Vector3? FollowTrail(BotEntry bot, Vector3 pos)
	{
		// Tracking applies only to hunt goals for zombies or animals.
		bool wantsKill = bot.Goal.Kind == BotGoalKind.Hunt && bot.Goal.HuntKind is BotHuntKind.Zombies or BotHuntKind.Animals;
		AnimalField? herd = Session.Animals;
		if (!wantsKill || herd == null) return null;
		// While following, the current point is kept without advancing the trail until the bot is
		// within 3 m of it.
		if (bot.Trail.Following && bot.HuntRoamPoint is { } last && new Vector2(last.X - pos.X, last.Z - pos.Z).Length() > 3.0) return last;
		bool zombies = bot.Goal.HuntKind == BotHuntKind.Zombies;
		string? filter = bot.Goal.HuntSpecies;
		// Spoor counts only for a wanted species whose animal is alive and not marked uncatchable.
		switch (bot.Trail.Advance(herd.Spoor, pos, radius: BotCombat.TrackSearchRadius, now: AnimalField.SpoorClock, skill: bot.Wits.TrackSkill, wanted: p => Wanted(p.Species, zombies, filter) && !bot.Uncatchable.ContainsKey((long)p.Animal) && herd.IsAlive(p.Animal), out SpoorPoint taken))
		{
		case TrailStep.PickedUp:
			GD.Print($"[bots] {bot.Session.DisplayName} picked up the tracks of a {taken.Species.DisplayName.ToLowerInvariant()}");
			bot.Navigator.Clear(); return taken.Position;
		case TrailStep.Onward:
			return taken.Position;
		case TrailStep.Lost:
			GD.Print($"[bots] {bot.Session.DisplayName} lost the trail");
			// Clearing the roam point makes StepHuntSearch pick a random one next.
			bot.HuntRoamPoint = null; return null;
		}
		return null;
	}

	private static bool HasSightline(PlayerController body, WorldRuntime? world, Vector3 from, Vector3 to, CombatTarget enemy)
	{
		if (world != null)
		{
			// Terrain is sampled at five interior points, at t from 1/6 to 5/6. Ground more than
			// 0.35 m above the line blocks it.
			for (int i = 1; i < 6; i++)
			{
				float t = i / 6f;
				Vector3 point = from.Lerp(to, t);
				if (world.Surface.Height((float)point.X, (float)point.Z) > point.Y + 0.35f)
				{
					return false;
				}
			}
		}
		// In headless runs only the terrain test applies.
		if (!LaunchOptions.Headless)
		{
			PhysicsDirectSpaceState3D? state = body.GetWorld3D()?.DirectSpaceState;
			if (state != null)
			{
				const uint Mask = 65;
				if (!enemy.IsAnimal && enemy.PlayerBody is PlayerController other && GodotObject.IsInstanceValid(other))
				{
					// LosExclude is a reused list. Excluding the target's own body keeps a ray
					// that reaches the player from counting as blocked.
					LosExclude.Clear();
					LosExclude.Add(body.GetRid());
					LosExclude.Add(other.GetRid());
					var clear = Rays.Cast(state, from, to, Mask, LosExclude, false);
					if (clear.Collided) return false;
				}
				else if (Rays.Cast(state, from, to, Mask, body.GetRid(), false).Collided)
				{
					return false;
				}
			}
		}
		return true;
	}

	private BotCraftStep PlanCraft(BotEntry bot, PlayerController body, IReadOnlyList<CampSite> camps, int activeTeams)
	{
		// The plan and keep set are reset first, so every early return yields Nothing with an
		// empty keep set.
		bot.CraftPlan = BotCraftStep.Nothing;
		bot.CraftKeep = new HashSet<string>();
		if (bot.Intelligence < BotCraftPlanner.MinIntelligence) return bot.CraftPlan;
		PlayerInventory? bag = body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
		if (bag == null) return bot.CraftPlan;
		Vector3 myPos = body.GlobalPosition;
		int myTeam = Session.Teams.TeamOf(bot.PeerId);
		// Crafting is centred on an admissible camp when one is found, otherwise on the bot
		// itself.
		Vector3 craftCentre = TryFindAdmissibleCamp(myPos, myTeam, activeTeams, camps, out CampSite camp) ? camp.Centre : myPos;
		ulong nowMs = Time.GetTicksMsec();
		List<string> shunned = new();
		// Only shunned items whose expiry, in engine milliseconds, lies in the future are passed
		// to the planner.
		foreach ((string itemId, ulong until) in bot.CraftShunned)
		{
			if (until > nowMs) shunned.Add(itemId);
		}
		bool armed = false;
		// The bot counts as armed once any non-draws firearm has rounds loaded or spare ammo. The
		// loop stops at the first such firearm.
		for (int i = 0; i < bag.Main.Size && !armed; i++)
		{
			ItemStack? stack = bag.Main[i];
			if (stack == null || stack.IsEmpty || stack.Firearm is not { Draws: false } gun) continue;
			armed = stack.RoundsLoaded > 0 || BotLoadout.HasSpareAmmo(bag.Main, gun);
		}
		BotCraftSituation situation = new(bot.Intelligence, Tally(bag.Main), RideStores(myPos, myTeam, activeTeams, camps), StationsNear(craftCentre, camps, myTeam, activeTeams), shunned, armed);
		bot.CraftPlan = BotCraftPlanner.Plan(situation);
		// The keep set holds every item in the goal's crafting tree.
		bot.CraftKeep = bot.CraftPlan.IsSomething ? BotCraftPlanner.TreeItems(bot.CraftPlan.Goal) : new HashSet<string>();
		return bot.CraftPlan;
	}
}
