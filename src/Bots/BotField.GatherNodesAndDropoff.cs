/*
 * Picks gather targets for bots and runs the dropoff, crafting and movement steps of their orders.
 * Each node search scans outward in growing radii or rings. It skips nodes that are spent, felled,
 * cut or already listed in _mateClaims, and on success writes the node kind, id, piece and
 * position into the bot's entry. Dropoff walks the bot to a player, chest or camp tent, moves
 * resources across, then hands control back through FinishDropoff. Crafting walks to a station
 * when one is needed and fills the bag's craft queue. All travel goes through SteerBotToward,
 * which tries riding before walking.
 */
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Deposits;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Terrain;
using System;
using System.Collections.Generic;

namespace Zalteno.Core.Bots;

public sealed partial class BotField : Node
{
	// ---- Gather node search ---------------------------------------------

	/// <summary>True when a teammate has already claimed this node. Trees and fallen trunks are matched by tree id, everything else by kind and id.</summary>
	private bool ClaimedByMate(BotGatherNodeKind kind, long id, TreeId tree)
	{
		// Standing trees and fallen trunks are compared only by tree id. A claim on a standing
		// tree therefore also blocks its trunk once felled, and the reverse. The id argument is
		// ignored for these two kinds.
		bool byTree = kind is BotGatherNodeKind.Tree or BotGatherNodeKind.FallenTrunk;
		foreach (var (claimKind, claimId, claimTree) in _mateClaims)
		{
			bool same = byTree
				? (claimKind is BotGatherNodeKind.Tree or BotGatherNodeKind.FallenTrunk) && claimTree.Equals(tree)
				: claimKind == kind && claimId == id;
			if (same)
				return true;
		}
		return false;
	}

	/// <summary>
	/// A trunk already on the ground beats any standing tree. For standing trees, the first radius
	/// holding an eligible tree decides, and within it the nearest tree is taken. An empty filter
	/// accepts every species. Returns false with the bot's node fields untouched when nothing fits
	/// within the last radius.
	/// </summary>
	private bool FindNearestWoodNode(BotEntry bot, Vector3 pos, WorldRuntime world, string filter = "")
	{
		// A trunk already on the ground is the cheapest wood there is.
		FallingTree bestTrunk = null;
		// The distance is squared, so trunks more than 22 units away are never chosen.
		float bestTrunkDist = 22f * 22f;
		foreach (FallingTree trunk in Session.Felling.Fallen)
		{
			// Id 0 is passed because trunk claims are matched on tree id alone.
			if (!IsInstanceValid(trunk) || ClaimedByMate(BotGatherNodeKind.FallenTrunk, 0L, trunk.Id))
				continue;
			if (!BotGather.TreeFits(filter, trunk.Placement.MeshIndex, trunk.Placement.Stage))
				continue;
			float dist = (float)trunk.GlobalPosition.DistanceSquaredTo(pos);
			if (dist < bestTrunkDist)
			{
				bestTrunkDist = dist;
				bestTrunk = trunk;
			}
		}
		if (bestTrunk is not null)
		{
			bot.GatherNodeKind = BotGatherNodeKind.FallenTrunk;
			bot.GatherTreeId = bestTrunk.Id;
			bot.GatherNodePos = bestTrunk.GlobalPosition;
			return true;
		}

		// A filtered search may have to look further afield for the wanted species.
		float[] radii = filter.Length > 0 ? new[] { 24f, 60f, 120f, 220f } : new[] { 24f, 60f, 120f };
		foreach (float radius in radii)
		{
			// _treeScratch is reused across calls and radii, so it is emptied before each fill.
			_treeScratch.Clear();
			Session.Felling.TreesWithin(pos, radius, _treeScratch);
			if (_treeScratch.Count == 0)
				continue;

			TreePlacement? best = null;
			float bestDist = float.MaxValue;
			foreach (TreePlacement tree in _treeScratch)
			{
				if (Session.Felling.IsFelled(tree.Id) || ClaimedByMate(BotGatherNodeKind.Tree, 0L, tree.Id))
					continue;
				if (!BotGather.TreeFits(filter, tree.MeshIndex, tree.Stage))
					continue;
				float dist = (float)tree.Position.DistanceSquaredTo(pos);
				if (dist < bestDist)
				{
					bestDist = dist;
					best = tree;
				}
			}
			if (best.HasValue)
			{
				bot.GatherNodeKind = BotGatherNodeKind.Tree;
				bot.GatherTreeId = best.Value.Id;
				bot.GatherNodePos = best.Value.Position;
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Loose stones are placed at most one per 10-unit cell. Rings widen from 4 to 9 to 16 cells,
	/// and each ring yields the nearest stone that still has a piece and is unclaimed. If every
	/// ring comes up empty, the method falls back to a ground dig spot where mining is allowed.
	/// </summary>
	private bool FindNearestStoneNode(BotEntry bot, Vector3 pos, WorldRuntime world)
	{
		TerrainSurface surface = world.Surface;
		double now = BreakLedger.Now();
		BreakLedger ledger = StoneField.Current?.Ledger;
		// FloorToInt rounds down, so pos.X = -3 lands in cell -1 rather than 0.
		int cellX = Mathf.FloorToInt((float)pos.X / 10f);
		int cellZ = Mathf.FloorToInt((float)pos.Z / 10f);
		int[] rings = { 4, 9, 16 };
		// scanned holds the half-width of the last ring searched, or -1 before the first. Ring 4
		// covers 81 cells, and ring 9 then visits only the 280 of its 361 cells outside that
		// square.
		int scanned = -1;
		foreach (int ring in rings)
		{
			bool found = false;
			long bestId = 0L;
			int bestPiece = 0;
			Vector3 bestPos = Vector3.Zero;
			float bestDist = float.MaxValue;
			for (int dz = -ring; dz <= ring; dz++)
			{
				for (int dx = -ring; dx <= ring; dx++)
				{
					// Cells inside the previous ring were already searched.
					if (scanned >= 0 && Math.Abs(dx) <= scanned && Math.Abs(dz) <= scanned)
						continue;
					int cx = cellX + dx;
					int cz = cellZ + dz;
					if (!StoneScatter.TryPlace(surface, cx, cz, out Vector3 at, out var tier))
						continue;
					// Packs cell x into the high 32 bits and cell z, reinterpreted as unsigned,
					// into the low 32. For example, cx = 1 and cz = -1 give 0x00000001FFFFFFFF.
					// The unsigned cast keeps a negative z from sign-extending over the x half.
					long id = (long)cx << 32 | (uint)cz;
					int pieces = StoneScatter.PieceCount(id, tier);
					uint goneMask = 0u;
					// With no ledger, or no entry for this id, goneMask stays 0 and every piece
					// counts as present.
					ledger?.TryGet(id, now, out goneMask, out _);
					// A result of -1 means every piece of this stone is gone.
					int piece = FirstRemainingPiece(pieces, goneMask);
					if (piece < 0 || ClaimedByMate(BotGatherNodeKind.Stone, id, default))
						continue;
					float dist = (float)at.DistanceSquaredTo(pos);
					if (dist < bestDist)
					{
						bestDist = dist;
						bestId = id;
						bestPiece = piece;
						bestPos = at;
						found = true;
					}
				}
			}
			if (found)
			{
				bot.GatherNodeKind = BotGatherNodeKind.Stone;
				bot.GatherNodeId = bestId;
				bot.GatherNodePiece = bestPiece;
				bot.GatherNodePos = bestPos;
				return true;
			}
			scanned = ring;
		}

		// No loose stone nearby: dig the ground beside the bot where mining is allowed.
		if (MineField.Current is not null)
		{
			// The dig spot lies 1.6 units along +X from the bot. Its height comes from the world
			// so the node sits on the ground.
			Vector3 dig = pos + new Vector3(1.6f, 0f, 0f);
			if (MineField.CanMine((float)dig.X, (float)dig.Z))
			{
				dig.Y = world.HeightAt((float)dig.X, (float)dig.Z);
				bot.GatherNodeKind = BotGatherNodeKind.DigGround;
				bot.GatherNodePos = dig;
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Uses the same ring search as stones, but on 24-unit cells with rings of 5, 12 and 22. A
	/// non-empty filter matches a deposit kind by its id or its item name, ignoring case. Unlike
	/// stones, there is no dig fallback.
	/// </summary>
	private bool FindNearestDepositNode(BotEntry bot, Vector3 pos, WorldRuntime world, string depositFilter)
	{
		TerrainSurface surface = world.Surface;
		double now = BreakLedger.Now();
		BreakLedger ledger = Session.Deposits.Ledger;
		int cellX = Mathf.FloorToInt((float)pos.X / 24f);
		int cellZ = Mathf.FloorToInt((float)pos.Z / 24f);
		int[] rings = { 5, 12, 22 };
		int scanned = -1;
		foreach (int ring in rings)
		{
			bool found = false;
			long bestId = 0L;
			int bestPiece = 0;
			Vector3 bestPos = Vector3.Zero;
			float bestDist = float.MaxValue;
			for (int dz = -ring; dz <= ring; dz++)
			{
				for (int dx = -ring; dx <= ring; dx++)
				{
					if (scanned >= 0 && Math.Abs(dx) <= scanned && Math.Abs(dz) <= scanned)
						continue;
					int cx = cellX + dx;
					int cz = cellZ + dz;
					if (!DepositScatter.TryPlace(surface, cx, cz, out Vector3 at, out DepositKind kind, out _))
						continue;
					if (depositFilter.Length > 0
						&& !kind.Id.Equals(depositFilter, StringComparison.OrdinalIgnoreCase)
						&& !kind.Item.Equals(depositFilter, StringComparison.OrdinalIgnoreCase))
						continue;
					// Deposit ids come from DepositScatter.CellId, so they must match the ids the
					// deposit ledger stores.
					long id = DepositScatter.CellId(cx, cz);
					int pieces = DepositScatter.PieceCount(id);
					ledger.TryGet(id, now, out uint goneMask, out _);
					int piece = FirstRemainingPiece(pieces, goneMask);
					if (piece < 0 || ClaimedByMate(BotGatherNodeKind.Deposit, id, default))
						continue;
					float dist = (float)at.DistanceSquaredTo(pos);
					if (dist < bestDist)
					{
						bestDist = dist;
						bestId = id;
						bestPiece = piece;
						bestPos = at;
						found = true;
					}
				}
			}
			if (found)
			{
				bot.GatherNodeKind = BotGatherNodeKind.Deposit;
				bot.GatherNodeId = bestId;
				bot.GatherNodePiece = bestPiece;
				bot.GatherNodePos = bestPos;
				return true;
			}
			scanned = ring;
		}
		return false;
	}

	/// <summary>
	/// Takes the first clump, in the order BerriesNear filled the list, that is neither cut nor
	/// claimed. No distances are compared here.
	/// </summary>
	private bool FindNearestBerryNode(BotEntry bot, Vector3 pos, WorldRuntime world)
	{
		// _berryScratch is shared, so it is emptied before each query.
		_berryScratch.Clear();
		GroundCover.BerriesNear(world.Surface, pos, 40f, 16f, _berryScratch);
		foreach (GroundCover.BerryClump clump in _berryScratch)
		{
			if (BushCuts.IsCut(clump.Id) || ClaimedByMate(BotGatherNodeKind.Forage, clump.Id, default))
				continue;
			bot.GatherNodeKind = BotGatherNodeKind.Forage;
			bot.GatherNodeId = clump.Id;
			bot.GatherNodePos = clump.At.Origin;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Builds a prop tile around the bot for each of two radii and picks the nearest wanted, uncut,
	/// unclaimed prop. Mushrooms and herbs come back as Bush nodes, while sticks come back as
	/// Forage nodes. Any other resource kind matches nothing and returns false.
	/// </summary>
	private bool FindNearestPropNode(BotEntry bot, Vector3 pos, WorldRuntime world, BotResourceKind kind)
	{
		const float cell = 2.5f;
		float[] radii = { 14f, 36f };
		bool harvest = kind is BotResourceKind.Mushrooms or BotResourceKind.Herbs;
		foreach (float radius in radii)
		{
			int minX = Mathf.FloorToInt(((float)pos.X - radius) / cell);
			int minZ = Mathf.FloorToInt(((float)pos.Z - radius) / cell);
			int maxX = Mathf.FloorToInt(((float)pos.X + radius) / cell);
			int maxZ = Mathf.FloorToInt(((float)pos.Z + radius) / cell);
			// The area is snapped to whole 2.5-unit cells. For example, pos.X = 10 with radius 14
			// gives cells -2 to 9, so the rectangle starts at -5 and is 30 wide.
			var area = new Rect2(minX * cell, minZ * cell, (maxX - minX + 1) * cell, (maxZ - minZ + 1) * cell);
			PropTileData tile = PropScatter.Build(world.Surface, area, 1f, Session.Felling.Ledger);

			bool found = false;
			long bestId = 0L;
			Vector3 bestPos = Vector3.Zero;
			// Starting at radius squared drops props in the tile's square corners that lie outside
			// the circle.
			float bestDist = radius * radius;
			foreach (PropGroup group in tile.Groups)
			{
				bool wanted = kind switch
				{
					BotResourceKind.Mushrooms => PropMaterial.IsMushroom(group.MeshIndex),
					BotResourceKind.Herbs     => PropMaterial.IsFlower(group.MeshIndex),
					BotResourceKind.Sticks    => PropMaterial.IsBush(group.MeshIndex) || PropMaterial.IsDeadwood(group.MeshIndex),
					_                         => false
				};
				if (!wanted)
					continue;
				for (int i = 0; i < group.Count; i++)
				{
					// Each instance takes 20 floats in the buffer, and elements 3, 7 and 11 of a
					// record are read as its x, y and z.
					int stride = i * 20;
					var at = new Vector3(group.Buffer[stride + 3], group.Buffer[stride + 7], group.Buffer[stride + 11]);
					// The prop id is derived from its x and z position, and both cut state and
					// claims are looked up by it.
					long id = BushCuts.IdAt((float)at.X, (float)at.Z);
					if (BushCuts.IsCut(id))
						continue;
					// One prop id may be claimed as either Forage or Bush, so both kinds are
					// checked.
					if (ClaimedByMate(BotGatherNodeKind.Forage, id, default) || ClaimedByMate(BotGatherNodeKind.Bush, id, default))
						continue;
					float dx = (float)(at.X - pos.X);
					float dz = (float)(at.Z - pos.Z);
					// Only horizontal distance counts here, unlike the 3D distances used for
					// stones and trees.
					float dist = dx * dx + dz * dz;
					if (dist < bestDist)
					{
						bestDist = dist;
						bestId = id;
						bestPos = at;
						found = true;
					}
				}
			}
			if (found)
			{
				bot.GatherNodeKind = harvest ? BotGatherNodeKind.Bush : BotGatherNodeKind.Forage;
				bot.GatherNodeId = bestId;
				bot.GatherNodePos = bestPos;
				return true;
			}
		}
		return false;
	}

	// ---- Roaming, dropoff and crafting ----------------------------------

	private void StepGatherRoam(BotEntry bot, PlayerController body, WorldRuntime world, TerrainField field, IReadOnlyList<CampSite> camps, int activeTeams, float dt)
	{
		Vector3 pos = body.GlobalPosition;
		// A new roam point is drawn when there is none or the bot is within 6 units of the current
		// one.
		if (bot.HuntRoamPoint is not { } roam || pos.DistanceTo(roam) < 6f)
		{
			float angle = (float)(_rng.NextDouble() * Math.PI * 2d);
			// The new point lies in a random direction, 35 to 80 units away.
			float dist = 35f + (float)(_rng.NextDouble() * 45d);
			float x = (float)pos.X + Mathf.Cos(angle) * dist;
			float z = (float)pos.Z + Mathf.Sin(angle) * dist;
			// Height comes from the terrain surface so the target sits on the ground.
			float y = world.Surface.Height(x, z);
			bot.HuntRoamPoint = new Vector3(x, y, z);
		}
		Vector3 target = bot.HuntRoamPoint.Value;
		bot.ActiveGoalPoint = target;
		SteerBotToward(bot, body, target, 5f, world, field, camps, activeTeams, dt);
	}

	/// <summary>
	/// Player mode hands items to one player. Chest mode uses the nearest chest the team may open,
	/// at any range. Auto tries a chest within 120 units, then a camp tent. Any other mode goes
	/// straight to the camp tent. Each branch ends the order through FinishDropoff after one
	/// transfer, or at once when its destination is missing.
	/// </summary>
	private void StepDropoff(BotEntry bot, PlayerController body, WorldRuntime world, TerrainField field, IReadOnlyList<CampSite> camps, int activeTeams, float dt)
	{
		PlayerInventory bag = bot.Inventory;
		if (bag is null || world is null || field == null)
			return;

		BotGoal goal = bot.Goal;
		Vector3 pos = body.GlobalPosition;
		int team = Session.Teams.TeamOf(bot.PeerId);
		string name = bot.Session.DisplayName;

		if (goal.DropoffMode == BotDropoffMode.Player)
		{
			PlayerSession target = null;
			GameHost host = Session.Host;
			if (host is not null)
			{
				foreach (PlayerSession player in host.Players)
				{
					if (player.PeerId == goal.DropoffPeerId)
					{
						target = player;
						break;
					}
				}
			}
			// A missing host, player or body ends the dropoff with nothing moved.
			var targetBody = target?.Body3D as PlayerController;
			if (targetBody is null || !IsInstanceValid(targetBody))
			{
				GD.Print($"[bots] {name} dropoff target {goal.DropoffTargetName} is unavailable");
				FinishDropoff(bot, goal);
				return;
			}
			Vector3 targetPos = targetBody.GlobalPosition;
			bot.ActiveGoalPoint = targetPos;
			// Beyond 3.2 units the bot keeps walking. The smaller arrive radius of 2.5 lets it
			// finish inside the hand-over range.
			if (pos.DistanceTo(targetPos) > 3.2f)
			{
				SteerBotToward(bot, body, targetPos, 2.5f, world, field, camps, activeTeams, dt);
				return;
			}
			var targetBag = targetBody.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
			int delivered = 0;
			if (targetBag is not null)
			{
				// CraftKeep is passed only when free will is on. Both bags are synced only when
				// something actually moved.
				delivered = BotGather.TransferResources(bag.Main, targetBag.Main, goal.DropoffFilter, bot.FreeWillEnabled ? bot.CraftKeep : null);
				if (delivered > 0)
				{
					bag.PushSync();
					targetBag.PushSync();
				}
			}
			GD.Print($"[bots] {name} delivered {delivered} item(s) to {target.DisplayName}");
			FinishDropoff(bot, goal);
			return;
		}

		int chestId = 0;
		Vector3 chestPos = Vector3.Zero;
		if (goal.DropoffMode is BotDropoffMode.Auto or BotDropoffMode.Chest)
		{
			// Chest mode passes float.MaxValue, which FindNearestAccessibleChest treats as no
			// distance limit.
			float maxDist = goal.DropoffMode == BotDropoffMode.Chest ? float.MaxValue : 120f;
			FindNearestAccessibleChest(pos, team, maxDist, out chestId, out chestPos);
		}
		// A chestId of 0 means no chest was found or the mode skipped the chest search.
		if (chestId > 0)
		{
			bot.ActiveGoalPoint = chestPos;
			if (!CloseEnoughToWork(bot, pos, chestPos, ChestStance, 3.4f, dt))
			{
				SteerBotToward(bot, body, chestPos, 1.04f, world, field, camps, activeTeams, dt);
				return;
			}
			int deposited = 0;
			Inventory chest = Session.Buildings.ChestContents(chestId);
			if (chest != null)
			{
				deposited = BotGather.TransferResources(bag.Main, chest, goal.DropoffFilter, bot.FreeWillEnabled ? bot.CraftKeep : null);
				if (deposited > 0)
				{
					bag.PushSync();
					Session.Buildings.ServerChestEdited(chestId, bot.PeerId);
				}
			}
			GD.Print($"[bots] {name} deposited {deposited} item(s) into chest #{chestId}");
			FinishDropoff(bot, goal);
			return;
		}
		// Chest mode never falls back to the camp tent.
		if (goal.DropoffMode == BotDropoffMode.Chest)
		{
			GD.Print("[bots] " + name + " found no accessible storage chest for dropoff");
			FinishDropoff(bot, goal);
			return;
		}

		if (TryFindAdmissibleCamp(pos, team, activeTeams, camps, out CampSite camp))
		{
			Vector3 tent = CampSites.Tent(camp);
			bot.ActiveGoalPoint = tent;
			if (!CloseEnoughToWork(bot, pos, tent, TentStance, 3.4f, dt))
			{
				SteerBotToward(bot, body, tent, 1.6f, world, field, camps, activeTeams, dt);
				return;
			}
			int deposited = 0;
			// Items go into the store of the camp's team, which can differ from the bot's team
			// when the bot was admitted to another camp.
			Inventory store = Session.Buildings.CampStoreContents(camp.Team, null);
			if (store != null)
			{
				deposited = BotGather.TransferResources(bag.Main, store, goal.DropoffFilter, bot.FreeWillEnabled ? bot.CraftKeep : null);
				if (deposited > 0)
				{
					bag.PushSync();
					Session.Buildings.ServerChestEdited(BuildField.TeamStoreId(camp.Team), bot.PeerId);
				}
			}
			GD.Print($"[bots] {name} deposited {deposited} item(s) into Team {camp.Team} camp tent store");
			FinishDropoff(bot, goal);
			return;
		}
		// With no camp admitting the bot, the dropoff ends and the bag is left as it was.
		FinishDropoff(bot, goal);
	}

	/// <summary>Returns to the order the dropoff interrupted, or stops when there is none.</summary>
	private void FinishDropoff(BotEntry bot, BotGoal dropoffGoal)
	{
		// Clearing the route and gather node first makes the resumed goal plan its path and pick
		// its node afresh, instead of reusing the dropoff's.
		BotGoal resume = dropoffGoal.ResumeGoal;
		if (resume != null)
		{
			bot.Navigator.Clear();
			ClearGatherNode(bot);
			bot.Goal = resume;
			bot.ActiveGoalPoint = null;
			return;
		}
		StopOrder(bot, false);
	}

	/// <summary>
	/// Walks to a station when the recipe needs one, holds still, and queues crafts until the
	/// order's count is used up or ingredients run out. The order is stopped on an unknown recipe,
	/// when no station exists, or when crafting is finished.
	/// </summary>
	private void StepCraft(BotEntry bot, PlayerController body, WorldRuntime world, TerrainField field, IReadOnlyList<CampSite> camps, int activeTeams, float dt)
	{
		// The bag is read from the body's Inventory node here, not from bot.Inventory.
		var bag = body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
		if (bag is null)
			return;

		BotGoal goal = bot.Goal;
		RecipeDefinition recipe = RecipeDatabase.Get(goal.CraftRecipeId);
		if (recipe == null)
		{
			StopOrder(bot, false);
			return;
		}

		Vector3 pos = body.GlobalPosition;
		int team = Session.Teams.TeamOf(bot.PeerId);
		if (recipe.NeedsStation)
		{
			// Because && binds tighter than ||, the bot walks when the station is out of the bag's
			// reach, or when a station is found but the bot is not yet close enough to stand at
			// it.
			bool mustWalk = !bag.StationInReach(recipe.StationId)
				|| TryFindNearestStation(pos, recipe.StationId, team, activeTeams, camps, out Vector3 nearStation)
				&& !CloseEnoughToWork(bot, pos, nearStation, StationStance, float.MaxValue, dt);
			if (mustWalk)
			{
				if (TryFindNearestStation(pos, recipe.StationId, team, activeTeams, camps, out Vector3 station))
				{
					bot.ActiveGoalPoint = station;
					SteerBotToward(bot, body, station, 2.4f, world, field, camps, activeTeams, dt);
					return;
				}
				GD.Print($"[bots] {bot.Session.DisplayName} cannot craft {recipe.DisplayName}: no {recipe.StationName} found in the world");
				StopOrder(bot, false);
				return;
			}
		}

		// Stand still while working the queue.
		var here = new Vector2((float)pos.X, (float)pos.Z);
		// Any speed above 0.1 units per second (0.01 squared) gets a zero-move idle step so the
		// bot stops in place.
		if (body.Velocity.LengthSquared() > 0.01f)
			BotLocomotion.Step(bot, new BotSteerResult(Vector2.Zero, BotPace.Idle, true, false, here), world, team, activeTeams, dt);

		while (goal.CraftRemaining > 0 && bag.Crafting.Count < bag.CraftQueueLimit)
		{
			if (!recipe.IsCraftable(bag.CountOf))
			{
				// While crafts are still queued the bot just waits. It gives up, logging what one
				// more craft lacks, only once the queue has emptied.
				if (bag.Crafting.Count == 0)
				{
					List<(string, int)> missing = BotGather.MissingIngredients(recipe, bag.Main, 1);
					string list = string.Join(", ", missing.ConvertAll(m => $"{m.Item2}x {m.Item1}"));
					GD.Print($"[bots] {bot.Session.DisplayName} stopped crafting {recipe.DisplayName} (missing {list})");
					StopOrder(bot, false);
				}
				return;
			}
			int queued = bag.Crafting.Count;
			bag.RequestCraft(recipe.Id);
			// If the request did not grow the queue, the loop stops instead of spinning. The
			// order's counters change only for crafts that were actually queued.
			if (bag.Crafting.Count <= queued)
				break;
			goal.CraftRemaining--;
			goal.CraftCompleted++;
		}

		// The order ends only after every queued craft has finished, not merely been requested.
		if (goal.CraftRemaining <= 0 && bag.Crafting.Count == 0)
		{
			GD.Print($"[bots] {bot.Session.DisplayName} finished crafting {goal.CraftCompleted}x {recipe.DisplayName}");
			StopOrder(bot, false);
		}
	}

	// ---- Movement -------------------------------------------------------

	private void SteerBotToward(BotEntry bot, PlayerController body, Vector3 dest, float arriveRadius, WorldRuntime world, TerrainField field, IReadOnlyList<CampSite> camps, int activeTeams, float dt)
	{
		// Walking is used only when TryRide does not take over this tick.
		if (TryRide(bot, body, dest, world, field, camps, activeTeams, dt))
			return;
		WalkBotToward(bot, body, dest, arriveRadius, world, field, camps, activeTeams, dt);
	}

	private void WalkBotToward(BotEntry bot, PlayerController body, Vector3 dest, float arriveRadius, WorldRuntime world, TerrainField field, IReadOnlyList<CampSite> camps, int activeTeams, float dt)
	{
		Vector3 pos = body.GlobalPosition;
		var from = new Vector2((float)pos.X, (float)pos.Z);
		var to = new Vector2((float)dest.X, (float)dest.Z);
		int team = Session.Teams.TeamOf(bot.PeerId);
		// The route is refreshed on every call, in foot travel mode.
		bot.Navigator.UpdateRoute(field, from, to, dt, GpsTravelMode.Foot);

		bool deepWater = false;
		if (field != null && world is not null)
		{
			// from.Y holds the world Z coordinate, since the 2D vectors map X and Z.
			float ground = world.Surface.Height((float)from.X, (float)from.Y);
			if (WaterLevel.At(field, (float)from.X, (float)from.Y, ground, out float water))
				deepWater = water - ground >= 1.15f;
		}

		// The camp avoidance push is computed from the straight-line heading to the destination,
		// not from the route.
		Vector2 campPush = BotNavigator.CampWardAvoidance(from, (to - from).Normalized(), team, activeTeams, camps, 3.5f);
		BotSteerResult steer = bot.Navigator.StepSteer(from, to, arriveRadius, false, deepWater, dt, Vector2.Zero, campPush, default(Vector2),
			BotLocomotion.AvoiderFor(bot, body, dt));
		BotLocomotion.Step(bot, steer, world, team, activeTeams, dt);
	}

	// ---- Destinations ---------------------------------------------------

	private void FindNearestAccessibleChest(Vector3 from, int botTeam, float maxDist, out int bestId, out Vector3 bestPos)
	{
		// An id of 0 with a zero position is the "none found" result that StepDropoff checks.
		bestId = 0;
		bestPos = Vector3.Zero;
		// A limit of 1e15 or more means no limit, so float.MaxValue is never squared.
		float bestDist = maxDist < 1e15f ? maxDist * maxDist : float.MaxValue;
		SessionRules rules = Session.Teams.Rules;
		foreach (var (id, record) in Session.Buildings.RecordsById)
		{
			if (!Session.Buildings.IsChest(id))
				continue;
			int chestTeam = Session.Buildings.ChestTeam(id);
			// Only chests whose team the session rules let the bot's team open are considered.
			if (!BuildField.ChestOpensFor(rules, chestTeam, botTeam))
				continue;
			float dist = (float)record.Position.DistanceSquaredTo(from);
			if (dist < bestDist)
			{
				bestDist = dist;
				bestId = id;
				bestPos = record.Position;
			}
		}
	}

	/// <summary>
	/// Any building whose item carries the wanted station id counts, whatever team placed it, and
	/// the nearest wins. For "campfire", the fires of camps that admit the bot also compete on
	/// distance.
	/// </summary>
	private bool TryFindNearestStation(Vector3 from, string stationId, int botTeam, int activeTeams, IReadOnlyList<CampSite> camps, out Vector3 bestPos)
	{
		bestPos = Vector3.Zero;
		float bestDist = float.MaxValue;
		bool found = false;
		foreach (var (_, record) in Session.Buildings.RecordsById)
		{
			if (!ItemDatabase.Has(record.ItemId) || ItemDatabase.Get(record.ItemId).StationId != stationId)
				continue;
			float dist = (float)record.Position.DistanceSquaredTo(from);
			if (dist < bestDist)
			{
				bestDist = dist;
				bestPos = record.Position;
				found = true;
			}
		}
		// Every camp the bot may enter has a fire to cook at.
		if (stationId == "campfire")
		{
			foreach (CampSite camp in camps)
			{
				if (!CampSites.Admits(camp.Team, botTeam, activeTeams))
					continue;
				float dist = (float)camp.Fire.DistanceSquaredTo(from);
				if (dist < bestDist)
				{
					bestDist = dist;
					bestPos = camp.Fire;
					found = true;
				}
			}
		}
		return found;
	}

	/// <summary>The bot's own team camp when it has one, otherwise the nearest camp that admits it.</summary>
	private static bool TryFindAdmissibleCamp(Vector3 from, int botTeam, int activeTeams, IReadOnlyList<CampSite> camps, out CampSite result)
	{
		foreach (CampSite camp in camps)
		{
			// The bot's own team camp wins regardless of distance, provided it admits the bot.
			if (camp.Team == botTeam && CampSites.Admits(camp.Team, botTeam, activeTeams))
			{
				result = camp;
				return true;
			}
		}

		// Otherwise the camp with the nearest centre among those that admit the bot is chosen.
		float bestDist = float.MaxValue;
		result = default;
		bool found = false;
		foreach (CampSite camp in camps)
		{
			if (!CampSites.Admits(camp.Team, botTeam, activeTeams))
				continue;
			float dist = (float)camp.Centre.DistanceSquaredTo(from);
			if (dist < bestDist)
			{
				bestDist = dist;
				result = camp;
				found = true;
			}
		}
		return found;
	}

	// ---- Bag helpers ----------------------------------------------------

	private static bool HasDeliverableItems(Inventory bag)
	{
		// Returns true on the first stack that is neither empty nor essential gear. A bag holding
		// only gear therefore has nothing to deliver.
		for (int i = 0; i < bag.Size; i++)
		{
			ItemStack stack = bag[i];
			if (stack != null && !stack.IsEmpty && !BotGather.IsEssentialGear(stack))
				return true;
		}
		return false;
	}

	private static int CountBagItems(Inventory bag)
	{
		// Sums item counts, not slots: stacks of 5 and 3 give 8.
		int total = 0;
		for (int i = 0; i < bag.Size; i++)
		{
			ItemStack stack = bag[i];
			if (stack != null && !stack.IsEmpty)
				total += stack.Count;
		}
		return total;
	}

	/// <summary>Index of the first piece not yet broken off, or -1 when the node is spent.</summary>
	private static int FirstRemainingPiece(int pieces, uint goneMask)
	{
		// Bit i of goneMask marks piece i as broken off. With pieces = 3, a mask of 0b011 returns
		// 2 and a mask of 0b111 returns -1.
		for (int i = 0; i < pieces; i++)
		{
			if ((goneMask & (1u << i)) == 0)
				return i;
		}
		return -1;
	}
}
