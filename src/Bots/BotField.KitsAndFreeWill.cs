/*
 * Handles the bot roster's equipment, persistence and autonomous behaviour. Kits are written into
 * a bot's live inventory and body. Persistent bots are recorded into the store and respawned from
 * it at boot, up to the room limit. Operator orders set the bot's stance and goal. Each free-will
 * step decays timers, and when the bot is idle or its think timer runs out, it senses a context
 * snapshot and picks an action, dispatching it only when something changed. The stuck watch and
 * work callouts reset or shorten that think timer, which makes the owning bot, or bots on the same
 * team nearby, think again sooner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Godot;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.Bots;

/// <summary>
/// The world's bot population: a factory and roster of automatic players, each of which is driven
/// like an ordinary player once started.
/// </summary>
public sealed partial class BotField : Node
{
	/// <summary>Pure selector resolution other simulations (horses today) may adopt without binding to <see cref="BotEntry"/>.</summary>
	public static List<T> MatchSelector<T>(
		IReadOnlyList<(T Bot, string DisplayName, long PeerId, int Team, Vector3 Position)> bots,
		string selector,
		Vector3? referencePoint = null)
	{
		// Checks run in a fixed order: "all", "nearest", "team:N", peer id, exact name, then name
		// prefix. The first rule that matches returns its result. A null or blank selector, or an
		// empty bot list, yields an empty list.
		string token = (selector ?? string.Empty).Trim();
		if (token.Length == 0 || bots.Count == 0)
		{
			return new List<T>();
		}

		if (token.Equals("all", StringComparison.OrdinalIgnoreCase))
		{
			return bots.Select(static b => b.Bot).ToList();
		}

		// The empty-list case has already returned above, so First() always has a bot to return. A
		// null reference point measures from the origin.
		if (token.Equals("nearest", StringComparison.OrdinalIgnoreCase))
		{
			Vector3 origin = referencePoint ?? Vector3.Zero;
			var nearest = bots.OrderBy(b => b.Position.DistanceSquaredTo(origin)).First();
			return new List<T> { nearest.Bot };
		}

		// "team:2" selects team 2. "team:0" or "team:x" fails this check and falls through to the
		// peer-id and name rules.
		if (token.StartsWith("team:", StringComparison.OrdinalIgnoreCase) &&
			int.TryParse(token[5..], out int teamNum) && teamNum >= 1)
		{
			return bots.Where(b => b.Team == teamNum).Select(static b => b.Bot).ToList();
		}

		// A numeric token that matches no peer id is not final. For example, "42" can still match
		// a bot whose name is or starts with "42".
		if (long.TryParse(token, out long peerId))
		{
			var byPeer = bots.Where(b => b.PeerId == peerId).Select(static b => b.Bot).ToList();
			if (byPeer.Count > 0)
			{
				return byPeer;
			}
		}

		var exact = bots.Where(b => b.DisplayName.Equals(token, StringComparison.OrdinalIgnoreCase))
			.Select(static b => b.Bot)
			.ToList();
		if (exact.Count > 0)
		{
			return exact;
		}

		// Prefix matching can return several bots, or none.
		return bots.Where(b => b.DisplayName.StartsWith(token, StringComparison.OrdinalIgnoreCase))
			.Select(static b => b.Bot)
			.ToList();
	}

	/// <summary>
	/// Equips <paramref name="kit"/> on the bot's live body: inventory contents, worn items and the held item.
	/// </summary>
	private void ApplyKitInternal(BotEntry bot, BotKit kit)
	{
		var body = bot.Body;
		if (body is null || !GodotObject.IsInstanceValid(body))
		{
			return;
		}

		var inventory = body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
		if (inventory is not null)
		{
			// The inventory is emptied first, so applying a kit replaces the current contents
			// instead of adding to them.
			inventory.ServerClear();
			var filledSlots = new HashSet<EquipSlot>();
			foreach (string itemId in kit.Worn)
			{
				if (!ItemDatabase.Has(itemId))
				{
					continue;
				}

				var stack = new ItemStack(itemId);
				int equipmentSlot = EquipmentLayout.IndexOf(stack.Definition.Slot);
				// A worn item is equipped only if the layout has its slot, no earlier kit item
				// claimed that slot, and the slot is empty. Because of short-circuiting, an
				// unknown slot is never added to filledSlots. A second helmet, for instance, goes
				// into main storage.
				if (equipmentSlot >= 0 && filledSlots.Add(stack.Definition.Slot) && inventory.Equipment[equipmentSlot] is null)
				{
					inventory.Equipment[equipmentSlot] = stack;
					// The capacity is recomputed after each equip, presumably because worn items
					// can change how much the main storage holds.
					inventory.RefreshCapacity(false);
				}
				else
				{
					inventory.Main.Add(stack);
				}
			}

			foreach (BotKitItem item in kit.Items)
			{
				if (!ItemDatabase.Has(item.Id))
				{
					continue;
				}

				// A positive Loaded count goes through the four-argument constructor so that the
				// stack starts with rounds loaded.
				ItemStack stack = item.Loaded > 0
					? new ItemStack(item.Id, item.Count, 1f, item.Loaded)
					: new ItemStack(item.Id, item.Count);
				inventory.Main.Add(stack);
			}

			inventory.PushSync();
		}

		// Dressing uses the kit's known worn ids even when the body has no inventory node, so the
		// look is applied either way.
		var worn = kit.Worn.Where(ItemDatabase.Has).ToList();
		body.Dress(worn);

		ItemStack? held = null;
		if (kit.Held.Length > 0 && ItemDatabase.Has(kit.Held))
		{
			if (inventory is not null)
			{
				// Picks the first main-storage stack with the held id. Only indices 0 to 8 become
				// the selected slot; a later match is still held but not selected.
				for (int i = 0; i < inventory.Main.Size; i++)
				{
					ItemStack? stack = inventory.Main[i];
					if (stack is not null && !stack.IsEmpty && stack.ItemId == kit.Held)
					{
						held = stack;
						if (i < 9)
						{
							inventory.Selected = i;
						}

						break;
					}
				}
			}

			// When the inventory has no matching stack, the bot holds a new stack that is not in
			// its inventory. An empty or unknown Held id leaves held null, and null is passed on
			// to UpdateHeldWeapon.
			held ??= new ItemStack(kit.Held);
		}

		body.UpdateHeldWeapon(held);
	}

	/// <summary>
	/// If a bot restores and stays empty (for example a load with no bot snapshot),
	/// re-equip its roster kit.
	/// </summary>
	private void ReapplyKitIfEmpty(BotEntry bot)
	{
		PlayerController? body = bot.Body;
		if (body is null || !GodotObject.IsInstanceValid(body))
		{
			return;
		}

		var inv = body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
		// A body without an inventory node counts as empty, so its kit is applied (dress and held
		// item only).
		bool empty = inv is null || (inv.Main.UsedSlots == 0 && inv.Equipment.UsedSlots == 0);
		if (!empty || !BotCatalog.TryGetKit(bot.KitId, out BotKit kit))
		{
			return;
		}

		ApplyKitInternal(bot, kit);
	}

	/// <summary>Replays the store at boot, as far as the bot room allows.</summary>
	private void RestorePersistentBots()
	{
		if (_store is null || _store.Count == 0)
		{
			return;
		}

		int restored = 0;
		// The loop walks a snapshot of the records, so changes to the store during Spawn cannot
		// disturb it.
		foreach (BotRecord rec in _store.All.ToArray())
		{
			// Once the roster reaches BotRoom, the remaining records stay in the store unspawned.
			// BenchedRecord can find them later.
			if (_bots.Count >= BotRoom)
			{
				break;
			}

			if (Restore(rec))
			{
				restored++;
			}
		}

		if (restored > 0)
		{
			GD.Print($"[bots] restored {restored} persistent bot(s) from bots.json");
		}
	}

	/// <summary>
	/// A persistent bot that is on the books but not among the live ones, or null when every stored bot is live.
	/// </summary>
	public static BotRecord? BenchedRecord(BotStore store, IEnumerable<string> live)
	{
		// Ids are compared ordinally and case-sensitively. The first stored record in store order
		// that has a non-blank id and is not live is returned.
		var present = new HashSet<string>(live, StringComparer.Ordinal);
		foreach (BotRecord record in store.All)
		{
			if (!string.IsNullOrWhiteSpace(record.Id) && !present.Contains(record.Id))
			{
				return record;
			}
		}

		return null;
	}

	private bool Restore(BotRecord rec)
	{
		// A record with a blank id or name is skipped and does not count as restored.
		if (string.IsNullOrWhiteSpace(rec.Id) || string.IsNullOrWhiteSpace(rec.Name))
		{
			return false;
		}

		// A team outside 1 to Rules.Teams is dropped, for example team 5 when only 4 teams exist.
		// An unknown kit id falls back to the default kit.
		int? team = rec.Team >= 1 && rec.Team <= Session.Teams.Rules.Teams ? rec.Team : null;
		var look = Appearance.FromWire(rec.LookWire, rec.Body);
		string kitId = BotCatalog.TryGetKit(rec.KitId, out _) ? rec.KitId : BotCatalog.DefaultKit;
		// The literal true marks the bot as persistent. The stored id is passed through so the bot
		// keeps its identity.
		return Spawn(
			rec.Name,
			team,
			kitId,
			true,
			rec.Position,
			rec.Yaw,
			out _,
			out _,
			rec.Id,
			rec.Body,
			look,
			rec.Intelligence);
	}

	/// <summary>
	/// Only bots marked Persist are written. A missing store makes this a no-op.
	/// </summary>
	private void CapturePersistent()
	{
		if (_store is null)
		{
			return;
		}

		foreach (BotEntry bot in _bots.Values)
		{
			if (bot.Persist)
			{
				RecordPersistent(bot);
			}
		}
	}

	/// <summary>Writes a persistent bot's current state into the store.</summary>
	private void RecordPersistent(BotEntry bot)
	{
		// A bot whose body is gone is not written, so its last stored record stays as it was.
		if (_store is null || bot.Body is not { } body || !GodotObject.IsInstanceValid(body))
		{
			return;
		}

		_store.Upsert(new BotRecord(
			bot.BotId,
			bot.Session.DisplayName,
			bot.Session.Body,
			bot.Session.Look.ToWire(),
			Session.Teams.TeamOf(bot.PeerId),
			bot.KitId,
			body.GlobalPosition,
			body.ModelYaw,
			(long)Time.GetUnixTimeFromSystem(),
			bot.Intelligence));
	}

	/// <summary>Drops a point onto the ground with a little clearance for the capsule. Spawn height, not
	/// something the per-tick ground contact depends on.</summary>
	private Vector3 GroundAt(Vector3 point)
	{
		var world = Session.Runtime;
		if (world is not null)
		{
			float height = world.Surface.Height((float)point.X, (float)point.Z);
			// The point is only ever raised, never lowered. With a surface height of 12, a Y of 5
			// becomes 12.1 and a Y of 20 stays 20. A NaN or infinite Y is also snapped to the
			// surface, and without a world runtime the point is returned unchanged.
			if (!double.IsFinite(point.Y) || point.Y < height)
			{
				point.Y = height + 0.1f;
			}
		}

		return point;
	}

	/// <summary>
	/// Keeps roster names distinct: two bots must never share the same chat identity even if their
	/// preset first names collide.
	/// </summary>
	private static string UniqueName(string wanted, ISet<string> taken)
	{
		if (!taken.Contains(wanted))
		{
			return wanted;
		}

		// "Ada" taken gives "Ada (2)"; if that is taken too, "Ada (3)", and so on. If suffixes 2
		// through 99 are all taken, the wanted name is returned unchanged.
		for (int n = 2; n < 100; n++)
		{
			string candidate = $"{wanted} ({n})";
			if (!taken.Contains(candidate))
			{
				return candidate;
			}
		}

		return wanted;
	}

	/// <summary>Hands the bot to its own free will under a profile; a bot that cannot use free will has it switched off.</summary>
	public void SetFreeWill(BotEntry bot, string? profileId = null)
	{
		// This is checked before any state changes, so an ineligible bot only has free will
		// switched off.
		if (!BotIntelligence.CanUseFreeWill(bot.Intelligence))
		{
			bot.FreeWillEnabled = false;
			return;
		}

		// A null profile id keeps the bot's current profile.
		BotProfile profile = BotCatalog.GetProfileOrDefault(profileId ?? bot.ProfileId);
		bot.FreeWillEnabled = true;
		// Navigation, gather node, goal and action are all cleared and the think timer is zeroed.
		// This drops any operator order, so the next free-will step evaluates from scratch.
		bot.HasOperatorOrder = false;
		bot.ProfileId = profile.Id;
		bot.Stance = profile.DefaultStance;
		bot.FreeWillAction = BotFreeWillAction.None;
		bot.FreeWillThinkTimer = 0f;
		bot.Navigator.Clear();
		ClearGatherNode(bot);
		bot.Goal = BotGoal.MakeIdle();
		bot.ActiveGoalPoint = null;
		// The callout goes through the chat cooldown, so it may be silently skipped. The bubble is
		// always shown.
		TryTeamCallout(bot, "Going autonomous (" + profile.Id + ").");
		ShowBubble(bot, BotBubbleKind.Yes, 2.5f);
	}

	/// <summary>Raid order: hunt the enemy team in PvP, otherwise guard toward the target.</summary>
	public void SetRaid(BotEntry bot, BotWaypoint target, int enemyTeam = 0)
	{
		bot.FreeWillEnabled = false;
		bot.Stance = BotStance.Aggressive;
		// Hunting applies only when PvP is on and an enemy team is given. Otherwise the bot guards
		// the target with an 18 m radius.
		if (enemyTeam > 0 && Session.Teams.Rules.IsPvP)
		{
			SetHuntTeam(bot, enemyTeam);
			TryTeamCallout(bot, "Raiding " + SessionRules.TeamName(enemyTeam) + "!");
			return;
		}

		SetGuard(bot, target, 18f);
		TryTeamCallout(bot, "Advancing to raid " + target.Label + "!");
	}

	/// <summary>Fortress defence: ward a team anchor / stronghold against invaders.</summary>
	public void SetDefend(BotEntry bot, BotWaypoint anchor, float radius = 16f)
	{
		// Free will is switched off so the guard order is not overridden by the next free-will
		// step.
		bot.FreeWillEnabled = false;
		bot.Stance = BotStance.Aggressive;
		SetGuard(bot, anchor, radius);
		TryTeamCallout(bot, "Holding perimeter at " + anchor.Label + ".");
	}

	/// <summary>Medic order: tend a wounded ally, named by peer id or display name.</summary>
	public void SetHeal(BotEntry bot, long targetPeerId = 0, string targetName = "")
	{
		MarkExplicitOrder(bot);
		// Clearing the path and gather node stops the bot from carrying on with its previous task
		// while heading to the ally.
		bot.Navigator.Clear();
		ClearGatherNode(bot);
		bot.Goal = BotGoal.MakeHeal(targetPeerId, targetName);
		bot.ActiveGoalPoint = null;
	}

	public void TryTeamCallout(BotEntry bot, string message)
	{
		// The cooldown drops only inside StepFreeWill. A bot that just spoke stays silent for
		// CalloutMinGapSeconds, and extra callouts in that window are dropped rather than queued.
		if (bot.CalloutCooldown > 0f || string.IsNullOrWhiteSpace(message))
		{
			return;
		}

		bot.CalloutCooldown = CalloutMinGapSeconds;
		Session.BroadcastTeamChat(bot.PeerId, bot.Session.DisplayName, message);
	}

	/// <summary>One free-will evaluation: sense the context, pick the best action with
	/// <see cref="BotFreeWill.PickBestAction"/>, and dispatch it when it changes.</summary>
	private void StepFreeWill(
		BotEntry bot,
		PlayerController body,
		WorldRuntime world,
		TerrainField field,
		IReadOnlyList<CampSite> camps,
		int activeTeams,
		float dt)
	{
		// The cooldown decays before the free-will check, so bots under operator orders can still
		// speak again later.
		bot.CalloutCooldown = Math.Max(0f, bot.CalloutCooldown - dt);
		if (!bot.FreeWillEnabled || !BotIntelligence.CanUseFreeWill(bot.Intelligence))
		{
			return;
		}

		bot.FreeWillThinkTimer = Math.Max(0f, bot.FreeWillThinkTimer - dt);
		StepChatter(bot, body, dt);

		// A busy bot keeps its goal until the think timer runs out. An idle bot re-evaluates on
		// every step.
		if (bot.Goal.Kind != BotGoalKind.Idle && bot.FreeWillThinkTimer > 0f)
		{
			return;
		}

		bot.FreeWillThinkTimer = FreeWillReevalSeconds;
		BotProfile profile = BotCatalog.GetProfileOrDefault(bot.ProfileId);
		BotFreeWillContext context = SenseFreeWillContext(bot, body, world, field, camps, activeTeams, out PlayerSession? woundedAlly, out int enemyTeamHint);
		BotFreeWillAction current = bot.Goal.Kind == BotGoalKind.Idle ? BotFreeWillAction.None : bot.FreeWillAction;
		// The seed changes every 15 s and differs between bots. For example, peer 7 at 31000 ms
		// gives 7 + 2 = 9.
		int seed = (int)Math.Abs(bot.PeerId) + (int)(Time.GetTicksMsec() / 15000u);
		BotFreeWillAction next = BotFreeWill.PickBestAction(profile, context, current, seed);

		// Re-dispatches CraftGear even though the action is unchanged, but only when the current
		// craft plan's signature differs from the one the bot is working on. This lets the bot
		// move on to the next step of the craft.
		bool craftProgress = next == BotFreeWillAction.CraftGear
			&& bot.FreeWillAction == next
			&& bot.Goal.Kind is BotGoalKind.Gather or BotGoalKind.Build
			&& bot.CraftPlan.IsSomething
			&& bot.CraftPlan.Signature != bot.CraftSignature;
		// The same action on a live goal is not re-dispatched, so the goal and its path are kept.
		if (next == bot.FreeWillAction && bot.Goal.Kind != BotGoalKind.Idle && !craftProgress)
		{
			return;
		}

		bot.FreeWillAction = next;
		bot.FreeWillSinceMs = Time.GetTicksMsec();
		CallOutWork(bot, body);
		try
		{
			// The flag is true only while the dispatch runs, and the finally block clears it even
			// if the dispatch throws.
			_inFreeWillDispatch = true;
			DispatchFreeWillAction(
				bot, body, profile, next, world, field, camps, activeTeams, woundedAlly, enemyTeamHint);
		}
		finally
		{
			_inFreeWillDispatch = false;
		}
	}

	private BotFreeWillContext SenseFreeWillContext(
		BotEntry bot,
		PlayerController body,
		WorldRuntime world,
		TerrainField field,
		IReadOnlyList<CampSite> camps,
		int activeTeams,
		out PlayerSession? woundedAlly,
		out int enemyTeamHint)
	{
		woundedAlly = null;
		enemyTeamHint = 0;
		Vector3 pos = body.GlobalPosition;
		PlayerVitals? vitals = bot.Vitals;
		PlayerInventory? inv = bot.Inventory;
		// Missing vitals read as full health and a hunger and thirst level of 80.
		float health01 = vitals is not null && vitals.MaxHealth > 0f ? vitals.CurrentHealth / vitals.MaxHealth : 1f;
		float hunger = vitals?.CurrentHunger ?? 80f;
		float thirst = vitals?.CurrentThirst ?? 80f;
		BotCraftStep craft = PlanCraft(bot, body, camps, activeTeams);
		bool craftStep = craft.IsSomething;
		float loadFree01 = 0f;
		int foodItems = 0, scrapStacks = 0, firewoodItems = 0, rawStone = 0;
		bool hasReloadableFirearm = false;
		if (inv is not null)
		{
			float protectedWeight = 0f;
			int protectedStacks = 0;
			// Items listed in CraftKeep are tallied separately so that materials kept for crafting
			// do not make the bot count as loaded.
			for (int i = 0; i < inv.Main.Size; i++)
			{
				ItemStack? protectedStack = inv.Main[i];
				if (protectedStack is not null && !protectedStack.IsEmpty
					&& bot.CraftKeep.Contains(protectedStack.ItemId))
				{
					protectedWeight += protectedStack.Definition.Weight * protectedStack.Count;
					protectedStacks++;
				}
			}

			// The larger of the slot fraction and the weight fraction, with kept items excluded.
			// With 20 slots, 10 used and 2 kept, the slot fraction is 0.4. With a carry limit of
			// 50, weight 30 and 5 kept, the weight fraction is 0.5. The result is 0.5.
			loadFree01 = Math.Max(
				inv.Main.Size > 0 ? (float)(inv.Main.UsedSlots - protectedStacks) / inv.Main.Size : 0f,
				inv.CarryLimit > 0.1f ? (inv.TotalWeight - protectedWeight) / inv.CarryLimit : 0f);
			firewoodItems = inv.Main.CountOf("wood_log");
			rawStone = inv.Main.CountOf("stone");
			for (int i = 0; i < inv.Main.Size; i++)
			{
				ItemStack? stack = inv.Main[i];
				if (stack is null || stack.IsEmpty)
				{
					continue;
				}

				ItemDefinition def = stack.Definition;
				if (def.Firearm is not null && (stack.RoundsLoaded > 0 || BotLoadout.HasSpareAmmo(inv.Main, def.Firearm)))
				{
					hasReloadableFirearm = true;
				}

				// These three ids count as medical supplies: the total item count across their
				// stacks, not the number of stacks.
				if (def.Id is "bandage" or "healing_salve" or "herbal_poultice")
				{
					scrapStacks += stack.Count;
				}
				else if (def.IsConsumable)
				{
					foreach (ItemEffect effect in def.Effects)
					{
						// A consumable counts as food when any of its effects raises hunger. Its
						// whole stack counts once, even if it has several such effects.
						if (effect.Stat == VitalStat.Hunger && effect.Amount > 0f)
						{
							foodItems += stack.Count;
							break;
						}
					}
				}
			}
		}

		int hour = TimeManager.Instance?.Hour ?? 12;
		// Night runs from 21:00 up to 06:00. With no time manager the hour defaults to noon.
		bool isNight = hour < 6 || hour >= 21;
		bool pvp = Session.Teams.Rules.IsPvP;
		int team = Session.Teams.TeamOf(bot.PeerId);
		float nearestThreat = float.MaxValue;
		float nearestAlly = float.MaxValue;
		GameHost? host = Session.Host;
		if (host is not null)
		{
			foreach (PlayerSession ps in host.Players)
			{
				if (ps.PeerId == bot.PeerId)
				{
					continue;
				}

				if (ps.Body3D is not PlayerController b || !GodotObject.IsInstanceValid(b) || b.IsDead)
				{
					continue;
				}

				float d = (float)pos.DistanceTo(b.GlobalPosition);
				// The team hint comes from the nearest player this bot can harm.
				if (Session.Teams.CanHarm(bot.PeerId, ps.PeerId))
				{
					if (d < nearestThreat)
					{
						nearestThreat = d;
						enemyTeamHint = Session.Teams.TeamOf(ps.PeerId);
					}
				}
				else if (Session.Teams.SharesWith(bot.PeerId, ps.PeerId) && d < nearestAlly)
				{
					PlayerVitals? av = b.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
					if (av is not null && !av.IsDead
						&& (av.CurrentBleeding > 0.5f || av.CurrentHealth < av.MaxHealth * 0.75f))
					{
						nearestAlly = d;
						woundedAlly = ps;
					}
				}
			}
		}

		float nearestHerd2 = float.MaxValue;
		float nearestPredator2 = float.MaxValue;
		foreach (AnimalRecord an in Session.Animals.Animals)
		{
			if (an.IsDead)
			{
				continue;
			}

			float d2 = (float)an.Position.DistanceSquaredTo(pos);
			// Zombies are treated as predators and every other living animal as herd. Squared
			// distances are compared, and the square root is taken once at the end.
			if (an.Species.Id == "zombie")
			{
				if (d2 < nearestPredator2)
				{
					nearestPredator2 = d2;
				}
			}
			else if (d2 < nearestHerd2)
			{
				nearestHerd2 = d2;
			}
		}

		float nearestPredator = nearestPredator2 < float.MaxValue ? Mathf.Sqrt(nearestPredator2) : float.MaxValue;
		float nearestHerd = nearestHerd2 < float.MaxValue ? Mathf.Sqrt(nearestHerd2) : float.MaxValue;

		bool campfireAtHome = Session.Buildings.HasStation(pos, "campfire", false);
		bool denAtHome = false;
		foreach (BuildRecord rec in Session.Buildings.Records)
		{
			if (rec.ItemId is not ("wood_foundation" or "wood_wall"))
			{
				continue;
			}

			// Any wooden foundation or wall within 35 m counts as a den at home.
			if (rec.Position.DistanceSquaredTo(pos) < 35f * 35f)
			{
				denAtHome = true;
				break;
			}
		}

		// The distance stays 0 when no admissible camp exists.
		float distToCamp = 0f;
		if (TryFindAdmissibleCamp(pos, team, activeTeams, camps, out CampSite nearestCamp))
		{
			distToCamp = (float)pos.DistanceTo(nearestCamp.Centre);
		}

		var peopleNearWork = MatesOnWorkNear(bot, pos);
		// A gave-up action is reported only until GaveUpUntilMs, which StepStuckWatch sets 90 s
		// ahead.
		BotFreeWillAction gaveUpOn = Time.GetTicksMsec() < bot.GaveUpUntilMs ? bot.GaveUpOn : BotFreeWillAction.None;

		return new BotFreeWillContext(
			health01,
			hunger,
			thirst,
			loadFree01,
			foodItems,
			firewoodItems,
			rawStone,
			scrapStacks,
			hasReloadableFirearm,
			isNight,
			pvp,
			activeTeams,
			nearestThreat,
			nearestPredator,
			nearestHerd,
			campfireAtHome,
			denAtHome,
			woundedAlly is not null,
			nearestAlly,
			distToCamp,
			peopleNearWork,
			BotFreeWill.Listening(bot.Intelligence),
			bot.Intelligence,
			vitals is not null && vitals.CurrentBleeding > 0.5f,
			gaveUpOn,
			craftStep);
	}

	/// <summary>Own goal made no progress for too long (nav failure, blocked path) — give up on it and think again.</summary>
	private void StepStuckWatch(BotEntry bot, PlayerController body, float dt)
	{
		Vector3 here = body.GlobalPosition;
		float load = bot.Inventory?.TotalWeight ?? 0f;
		// Goals that legitimately hold still, and seated bots, are never judged stuck.
		bool working = body.IsSeated || bot.Goal.Kind is BotGoalKind.Idle or BotGoalKind.Follow or BotGoalKind.Guard
			or BotGoalKind.Drive or BotGoalKind.Pickup or BotGoalKind.Heal or BotGoalKind.Land;
		// Moving more than StuckRadius from the anchor, or a load change over 0.05, counts as
		// progress. Either one resets the anchor and the timer.
		if (working || bot.ProgressAnchor is not { } anchor
			|| anchor.DistanceSquaredTo(here) > StuckRadius * StuckRadius || Math.Abs(load - bot.ProgressLoad) > 0.05f)
		{
			bot.ProgressAnchor = here;
			bot.ProgressLoad = load;
			bot.NoProgressFor = 0f;
			return;
		}

		bot.NoProgressFor += dt;
		if (bot.NoProgressFor < StuckSeconds)
		{
			return;
		}

		// Check BEFORE we touch FreeWillAction, because the task has to be judged as it was.
		BotFreeWillAction task = bot.FreeWillEnabled ? bot.FreeWillAction : WorkOf(bot);
		GD.Print($"[bots] {bot.Session.DisplayName} got nowhere with {bot.Goal.Kind} for {StuckSeconds:0} s; thinking again");
		// An item that could not be gathered or crafted is shunned for CraftShunMs, so the craft
		// planner avoids it for that time.
		if (task == BotFreeWillAction.CraftGear && bot.CraftPlan is { Kind: BotCraftStepKind.Gather or BotCraftStepKind.Craft } per)
		{
			bot.CraftShunned[per.Item] = Time.GetTicksMsec() + CraftShunMs;
		}

		bot.GaveUpOn = task;
		// The gave-up task is passed to the next context for 90 s, so the free-will picker can
		// avoid choosing it again right away.
		bot.GaveUpUntilMs = Time.GetTicksMsec() + 90_000UL;
		bot.ProgressAnchor = here;
		bot.NoProgressFor = 0f;

		// Clear navigation and goal alike, so the task the bot has just given up on is not simply resumed.
		bot.Navigator.Clear();
		ClearGatherNode(bot);
		bot.Goal = BotGoal.MakeIdle();
		bot.ActiveGoalPoint = null;

		ShowBubble(bot, BotBubbleKind.No, 2.5f);
		// A bot that could use free will but was under orders is handed to free will. A bot
		// already in free will just clears its action and think timer, so it re-evaluates on the
		// next step.
		if (!bot.FreeWillEnabled && BotIntelligence.CanUseFreeWill(bot.Intelligence))
		{
			SetFreeWill(bot);
		}
		else
		{
			bot.FreeWillAction = BotFreeWillAction.None;
			bot.FreeWillThinkTimer = 0f;
		}
	}

	/// <summary>
	/// Occasional barks for a busy bot when a living teammate is close by. Uses <see cref="CallOutWork"/>.
	/// </summary>
	private void StepChatter(BotEntry bot, PlayerController body, float dt)
	{
		bot.ChatterTimer -= dt;
		// The teammate check runs at most every 4 s while the bot is busy. A successful callout
		// pushes the next one 45 to 95 s out.
		if (bot.ChatterTimer > 0f || bot.Goal.Kind == BotGoalKind.Idle)
		{
			return;
		}

		bot.ChatterTimer = 4f;
		GameHost? host = Session.Host;
		if (host is null)
		{
			return;
		}

		Vector3 pos = body.GlobalPosition;
		foreach (PlayerSession ps in host.Players)
		{
			if (ps.PeerId == bot.PeerId)
			{
				continue;
			}

			if (ps.Body3D is not PlayerController b || !GodotObject.IsInstanceValid(b) || b.IsDead)
			{
				continue;
			}

			if (!Session.Teams.SharesWith(bot.PeerId, ps.PeerId))
			{
				continue;
			}

			// Only the first nearby living teammate matters; one callout is made and the scan
			// stops.
			if (b.GlobalPosition.DistanceSquaredTo(pos) < ChatterMetres * ChatterMetres)
			{
				CallOutWork(bot, body);
				return;
			}
		}
	}

	/// <summary>
	/// Bubble for the current work, plus a nudge to other free-will bots on the same team in earshot
	/// that listen at all: they think again within a couple of seconds.
	/// </summary>
	private void CallOutWork(BotEntry bot, PlayerController body)
	{
		// The timer is reset even when the action has no bubble, so chatter stays throttled.
		bot.ChatterTimer = 45f + Random.Shared.NextSingle() * 50f;
		BotBubbleKind kind = BotFreeWill.CalloutFor(bot.FreeWillAction);
		// Actions without a bubble also send no nudge to nearby bots.
		if (kind == BotBubbleKind.None)
		{
			return;
		}

		ShowBubble(bot, kind, 3f);

		const float earshot2 = EarshotMetres * EarshotMetres;
		Vector3 here = body.GlobalPosition;
		foreach (BotEntry other in _bots.Values)
		{
			// Bots under an operator order are not nudged, so their orders stand.
			if (other == bot || !other.FreeWillEnabled || other.HasOperatorOrder)
			{
				continue;
			}

			if (other.Body is not { } b || !GodotObject.IsInstanceValid(b))
			{
				continue;
			}

			if (!Session.Teams.SharesWith(bot.PeerId, other.PeerId))
			{
				continue;
			}

			if (b.GlobalPosition.DistanceSquaredTo(here) >= earshot2)
			{
				continue;
			}

			float listen = BotFreeWill.Listening(other.Intelligence);
			if (listen <= 0f)
			{
				continue;
			}

			// Min only ever shortens the wait, to between 1 and 2.5 s. A bot that was already
			// about to think is not delayed.
			other.FreeWillThinkTimer = System.Math.Min(other.FreeWillThinkTimer, 1f + (Random.Shared.NextSingle() * 1.5f));
		}
	}
}
