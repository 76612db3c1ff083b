using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.World.Roots;

/// <summary>
/// The monoliths' shared state, and the authority for it.
///
/// *Unlocking* is competitive and server-exclusive: one peer holds both the published passage and
/// its landing, which removes the race at its root. *Attuning* is not. A landing is a landmark
/// that needs no item, so "first attunement wins" would hand it to the loudest client - the
/// sharpest savefile fails that test. Attuning is therefore monotonic set union: every peer's
/// attunement counts and none erases another's. The clock still never moves.
///
/// Convergence is a set union of the same shape as <c>DropField</c>'s ids and <c>IslandField</c>'s
/// departures: additive, eventually consistent, and the server stamps the durable verdict.
/// Sessions are additive only - opening an edge publishes it; nothing closes it, which keeps the
/// field independent of whether Island Cut's sessions are alive.
/// </summary>
public sealed partial class RootField : Node
{
	public static RootField? Current { get; private set; }

	public required GameSession Session { get; init; }

	/// <summary>
	/// Gates every state mutation. Defaults to "host" when there is no session at all, so a test
	/// that built a field without one still exercises the whole server path in-process - the same
	/// convention <c>DropField</c> and <c>IslandField</c> use.
	/// </summary>
	public bool IsAuthority => Session?.IsAuthority ?? true;

	// --- Events -------------------------------------------------------------------------------

	/// <summary>Attunement became known: which landing this peer can step to. Pre-relax.</summary>
	public event Action<MonolithId, long, bool>? Attuned;
	/// <summary>A published passage opened: its edge can be spent from. Pre-relax.</summary>
	public event Action<long, long, bool>? PassageOpened;
	/// <summary>
	/// The walk is finished - the last Warden fell. The game's one concluding moment: the Traveller's
	/// arrival still reads as memory above the Spire, the Old Keeper simply stops being at City
	/// Plaza, and the boards drop their Cinder question. Fires once the order carries the clock the
	/// answer was kept through, so it is never said by a peer the answer did not reach.
	/// </summary>
	public event Action? WalkCompleted;
	/// <summary>
	/// A request was refused. The argument is the peer the refusal is OWED to. On the host this is
	/// that peer and the view plays; on any OTHER peer a refusal is a fact about a peer that is not
	/// here and must play nowhere.
	/// </summary>
	public event Action<RootRequest, long>? RequestRefused;

	/// <summary>Killed by the tide, until the Bell is taken - then the answer comes.</summary>
	public event Action<SurgeState>? SurgeChanged;
	/// <summary>The small cache at this node's Wayfarer Monolith changed state.</summary>
	public event Action? CacheChanged;

	public SurgeState Surge => _surge;

	public bool IsChain => Network?.IsChain ?? false;

	/// <summary>What unlocking a node costs.</summary>
	public IReadOnlyList<ContinentLayout.ItemCost> UnlockCost(MonolithId id) =>
		Network?.UnlockCostOf(id) ?? Array.Empty<ContinentLayout.ItemCost>();

	/// <summary>
	/// Test knob: the directory to persist into.
	/// </summary>
	internal string? OverrideStoreDirectory { get; set; }

	/// <summary>The Surge state as a persisted integer.</summary>
	private int PersistedSurge => _surge == SurgeState.Active ? 1 : (int)_surge;
	public int AttunedCount => _attuned.Count;
	public int OpenCount => _open.Count;

	/// <summary>The dungeon the generator built. A child, so the page's free rebuild takes its matched
	/// bundle with it rather than leaving a current-gen dungeon running a reverted generator.</summary>
	public TaprootChambers? Chambers { get; private set; }

	public override void _Ready()
	{
		Current = this;
		Chambers = new() { Name = "Chambers", Field = this };
		AddChild(Chambers);
	}

	public override void _ExitTree()
	{
		if (_bossEventField is not null)
		{
			// Unsubscribed so the boss field no longer calls into a field that has left the tree.
			_bossEventField.BossPhaseShifted -= OnBossPhaseShifted;
			_bossEventField = null;
		}
		Save();
		// Cleared only if no newer field has taken Current since.
		if (Current == this) Current = null;
	}

	public override void _Notification(int what)
	{
		// Saves when the window close is requested, not only when leaving the tree.
		if (what == NotificationWMCloseRequest) Save();
	}

	// --- Queries ------------------------------------------------------------------------------

	public bool IsAttuned(MonolithId id) => _attuned.ContainsKey(id.Packed);

	/// <summary>
	/// An edge with no blockage counts as open without ever being in _open.
	/// </summary>
	public bool IsOpen(long edgeId) =>
		_open.Contains(edgeId) || (Network is { } net && net.TryGetEdge(edgeId, out var edge) && edge.Blockage == Blockage.None);

	/// <summary>
	/// Test seam: a graph to use instead of the one built from the current world's terrain.
	/// </summary>
	internal RootNetwork? OverrideNetwork { get; set; }

	public RootNetwork? Network
	{
		get
		{
			if (OverrideNetwork is { } overridden) return overridden;
			var world = WorldRuntime.Current;
			if (world is null) return null;
			// The graph rebuilds when the TERRAIN changes, not only when the field does. Two worlds
			// generated with the same seed share a field instance and differ in landmarks - the `next`
			// command replaces only `world.Field`, so reseed-reuses-field is a live transition. Keying
			// this on the field alone left the new world's cuts reading the old world's graph, and a
			// byte-identical field beside differing endpoints is the exact shape of that fault.
			if (!ReferenceEquals(_networkFor, world.Field))
			{
				// The field is copied into a local so the worker thread builds from this field
				// even if world.Field is swapped before the task starts.
				var terrain = world.Field;
				_networkFor = terrain;
				_build = Task.Run(() => RootNetwork.Build(terrain));
			}
			// Null while the build is still running and also if it faulted. A faulted build is not
			// started again until world.Field is a different object, because _networkFor was
			// already set when it began.
			return _build is { IsCompletedSuccessfully: true } build ? build.Result : null;
		}
	}

	/// <summary>
	/// Wait for the graph to be built, off the main thread. The scenes await it instead of ticking
	/// each frame: the boards that opt into progressive attribution BEGIN from an empty result, and
	/// only stay empty while a build is still running. The scale suite builds off a worker
	/// for the same reason - a main-thread build stalls ~0.9s and looks like a frame-rate hang.
	///
	/// Reading this is what STARTS it - <see cref="Network"/> kicks the build off lazily - and that
	/// property is timing-sensitive: swapping the world object out between awaits leaves the build
	/// going against a world that is no longer the current one. So it is captured here, FIRST,
	/// and returned. Built for a page's free rebuild, which is exactly that swap mid-flight.
	/// </summary>
	public Task NetworkBuild
	{
		get
		{
			// Reading Network is what starts the build for the current world.
			_ = Network;
			// With an override network, or no world, no build was started, and an
			// already-completed task is returned.
			return _build ?? Task.CompletedTask;
		}
	}

	// --- Chambers -----------------------------------------------------------------------------

	/// <summary>
	/// Takes the survivors of the dungeon the reference survivor stands in one level up - or, on its
	/// first level or when asked for the surface, all the way out. Host only.
	/// </summary>
	internal string LeaveNearestChamber(bool surface)
	{
		if (!IsAuthority) return "Only the host can carry survivors up.";
		if (Network is not { } network || WorldRuntime.Current is not { } world)
			return "The root network is still being built; try again in a moment.";
		// With no living body at all, this falls back to LeaveChambers.
		if (ReferenceSurvivor() is not { } me) return LeaveChambers();
		// At most 24 node slots are searched. A survivor in the dungeon of slot 24 or later is not
		// found here and falls through to LeaveChambers.
		var slots = Math.Min(network.Nodes.Count, 24);
		for (int slot = 0; slot < slots; slot++)
		{
			var inside = SurvivorsIn(slot);
			// Only the dungeon holding the reference survivor is acted on. Everyone in it moves to
			// one level above the reference's floor, whatever level they themselves stand on.
			var index = inside.FindIndex(s => s.Peer == me.Peer);
			if (index < 0) continue;
			var floor = inside[index].Floor;
			if (surface || floor == 0)
			{
				foreach (var survivor in inside) CarryUp(survivor.Peer, network.Nodes[slot]);
				return $"{inside.Count} survivor(s) carried up out of node {slot}'s dungeon to the surface.";
			}
			var up = floor - 1;
			var levels = TaprootChamber.FloorCount(world.Seed, slot);
			Chambers?.Ensure(slot, world, up);
			var centre = TaprootChamber.Centre(world.ChamberDistrictX, slot, up);
			var layout = DungeonLayout.For(world.Seed, slot, up);
			for (int i = 0; i < inside.Count; i++)
				Session.ServerTeleport(inside[i].Peer, TaprootChamber.ToWorld(centre, layout.StairsDownArrival(i)));
			Session.SendChat($"Up to Level {up + 1} of {levels}.");
			return $"{inside.Count} survivor(s) taken up to Level {up + 1} of {levels} of node {slot}'s dungeon, by its stairs down.";
		}
		return LeaveChambers();
	}

	/// <summary>The living body to act for: the local peer's if it has one, otherwise the first living one.</summary>
	private (long Peer, Node3D Body)? ReferenceSurvivor()
	{
		// Prefers the local peer's living body. Otherwise it takes the first valid living body in
		// Bodies order.
		var local = NetworkService.Instance.LocalPeerId;
		(long Peer, Node3D Body)? found = null;
		foreach (var (peer, body) in Session.Bodies)
		{
			if (!GodotObject.IsInstanceValid(body) || body is PlayerController { IsDead: true }) continue;
			if (found is null || peer == local)
			{
				found = (peer, body);
				if (peer == local) break;
			}
		}
		return found;
	}

	/// <summary>Takes the given survivors one level down, or straight to the Warden's room.</summary>
	private string DownALevel(int slot, List<(long Peer, int Floor, Vector3 Position)> inside, int floor, bool boss)
	{
		if (WorldRuntime.Current is not { } world) return "The world is not ready.";
		var levels = TaprootChamber.FloorCount(world.Seed, slot);
		// A boss request always targets the last level. Otherwise the target is the next level,
		// which may lie past the deepest.
		var target = boss ? levels - 1 : floor + 1;
		if (target >= levels)
			return $"Already on the deepest level ({floor + 1} of {levels}) of node {slot}'s dungeon; 'chamber down boss' goes to the Warden's room.";
		Chambers?.Ensure(slot, world, target);
		var centre = TaprootChamber.Centre(world.ChamberDistrictX, slot, target);
		var layout = DungeonLayout.For(world.Seed, slot, target);
		for (int i = 0; i < inside.Count; i++)
		{
			var spot = boss ? layout.BossArrival(i) : layout.Arrival(i);
			Session.ServerTeleport(inside[i].Peer, TaprootChamber.ToWorld(centre, spot));
		}
		var where = boss ? "the Warden's room" : "the level's entrance";
		Session.SendChat($"Down to Level {target + 1} of {levels}.");
		return $"{inside.Count} survivor(s) taken down to Level {target + 1} of {levels} of node {slot}'s dungeon, to {where}.";
	}

	/// <summary>
	/// Yaw about Y measured from +Z toward +X; a target straight along +X gives π/2.
	/// </summary>
	private static float YawToward(Vector3 from, Vector3 to) => Mathf.Atan2(to.X - from.X, to.Z - from.Z);

	private List<long> PeersIn(int slot)
	{
		var peers = new List<long>();
		peers.AddRange(SurvivorsIn(slot).Select(s => s.Peer));
		return peers;
	}

	/// <summary>The living peers inside a node's dungeon, with the level each stands on.</summary>
	private List<(long Peer, int Floor, Vector3 Position)> SurvivorsIn(int slot)
	{
		var inside = new List<(long Peer, int Floor, Vector3 Position)>();
		if (WorldRuntime.Current is not { } world) return inside;
		var districtX = world.ChamberDistrictX;
		foreach (var (peer, body) in Session.Bodies)
		{
			if (!GodotObject.IsInstanceValid(body) || body is PlayerController { IsDead: true }) continue;
			// Uses the reckoned position rather than the body's own transform.
			var position = Session.ReckonedPosition(peer, body);
			if (TaprootChamber.TryAt(districtX, world.Seed, position.X, position.Z, out var at, out var floor) && at == slot)
				inside.Add((peer, floor, position));
		}
		return inside;
	}

	private void CarryUp(long peer, RootNode node) => Session.ServerTeleport(peer, Arrival(node));

	/// <summary>
	/// Where a peer who died inside a dungeon comes back. A run whose only survivor was that peer
	/// starts over.
	/// </summary>
	internal bool TryDungeonRespawn(long peerId, out Vector3 spawnPos, out int floor, out int floorCount)
	{
		spawnPos = Vector3.Zero;
		floor = 0;
		floorCount = 0;
		if (!IsAuthority || WorldRuntime.Current is not { } world || !Session.Bodies.TryGetValue(peerId, out var body) || !GodotObject.IsInstanceValid(body))
			return false;
		// Spreads respawns over eight points by peer id; for example peer 13 gives 13 % 8 = 5.
		var spread = (int)(Math.Abs(peerId) % 8);
		if (!TaprootChamber.TryRespawnPoint(world.ChamberDistrictX, world.Seed, body.GlobalPosition, spread, out spawnPos, out var slot, out floor, out floorCount))
			return false;
		Chambers?.Ensure(slot, world, floor);
		if (Network is { } network && slot < network.Nodes.Count
			&& _fights.TryGetValue(network.Nodes[slot].Id.Packed, out var fight)
			&& SurvivorsIn(slot).All(s => s.Peer == peerId)
			&& (fight.Woken.Count > 0 || fight.Mobs.Count > 0 || fight.Warden is not null))
			ResetRun(fight);
		return true;
	}

	/// <summary>The dungeons' per-tick work: caches, runs, rooms, and the stairs and exits peers step onto.</summary>
	private void TickChambers()
	{
		if (WorldRuntime.Current is not { } world || Network is not { } network || Session.Bodies.Count == 0) return;
		const int Up = 0, Down = 1, Exit = 2;
		var districtX = world.ChamberDistrictX;
		// Moves are gathered during the scan and applied only after it. The list is allocated only
		// when someone stands on a trigger.
		List<(long Peer, int Slot, int Floor, int Way)>? moves = null;
		StockAlcoves(world);
		StartRuns(world);
		WakeRooms(world);
		TickAmbient(world);
		foreach (var (peer, body) in Session.Bodies)
		{
			if (!GodotObject.IsInstanceValid(body) || body is PlayerController { IsDead: true }) continue;
			var position = Session.ReckonedPosition(peer, body);
			if (!TaprootChamber.TryAt(districtX, world.Seed, position.X, position.Z, out var slot, out var floor) || slot >= network.Nodes.Count) continue;
			var centre = TaprootChamber.Centre(districtX, slot, floor);
			var layout = DungeonLayout.For(world.Seed, slot, floor);
			// One trigger per peer per tick, checked in this order: stairs up, then stairs down,
			// then the exit. The exit only counts once the node is rooted.
			if (TaprootChamber.AtStairs(centre, layout, position)) (moves ??= new()).Add((peer, slot, floor, Up));
			else if (TaprootChamber.AtStairsDown(centre, layout, position)) (moves ??= new()).Add((peer, slot, floor, Down));
			else if (IsRooted(network.Nodes[slot].Id) && TaprootChamber.AtBossExit(centre, layout, position)) (moves ??= new()).Add((peer, slot, floor, Exit));
		}
		if (moves is null) return;
		// One arrival index is shared by every move this tick, across all dungeons and both
		// directions. Peers moving together therefore land on distinct spots.
		int arrival = 0;
		foreach (var (peer, slot, floor, way) in moves)
		{
			if (way == Down)
			{
				var next = floor + 1;
				var levels = TaprootChamber.FloorCount(world.Seed, slot);
				// Taking the stairs down on the deepest level does nothing.
				if (next >= levels) continue;
				Chambers?.Ensure(slot, world, next);
				var centre = TaprootChamber.Centre(districtX, slot, next);
				var layout = DungeonLayout.For(world.Seed, slot, next);
				Session.ServerTeleport(peer, TaprootChamber.ToWorld(centre, layout.Arrival(arrival++)));
				Session.SendChat($"Descended to Level {next + 1} of {levels}.");
			}
			else if (way == Exit)
			{
				CarryUp(peer, network.Nodes[slot]);
				Session.SendChat("The Return Gate carries you back to the surface.");
			}
			else if (floor == 0)
				CarryUp(peer, network.Nodes[slot]);
			else
			{
				var up = floor - 1;
				Chambers?.Ensure(slot, world, up);
				var centre = TaprootChamber.Centre(districtX, slot, up);
				var layout = DungeonLayout.For(world.Seed, slot, up);
				Session.ServerTeleport(peer, TaprootChamber.ToWorld(centre, layout.StairsDownArrival(arrival++)));
				Session.SendChat($"Ascended to Level {up + 1}.");
			}
		}
	}

	/// <summary>A dead Warden wins the fight; one no longer held by the animals is abandoned.</summary>
	internal static FightOutcome Judge(bool dead, bool held) =>
		dead ? FightOutcome.Won : held ? FightOutcome.Going : FightOutcome.Abandoned;

	private void CheckWardens()
	{
		if (_fights.Count == 0 || AnimalField.Current is not { } animals) return;
		List<long>? won = null;
		foreach (var (node, fight) in _fights)
		{
			var dead = fight.Warden is { IsDead: true };
			// A fight with no Warden yet counts as held, so it is judged Going and never Abandoned
			// until a Warden exists.
			var held = fight.Warden is null || animals.Holds(fight.Warden);
			switch (Judge(dead, held))
			{
				case FightOutcome.Won:
					(won ??= new()).Add(node);
					// The node is rooted before the run is reset.
					SetRooted(node, fight.Peer);
					ResetRun(fight);
					break;
				case FightOutcome.Abandoned:
					ResetRun(fight);
					Session.SendChat("The Warden sinks back into the rock. It is not finished with you.");
					break;
				default:
					// A run nobody is inside any more starts over.
					if ((fight.Woken.Count > 0 || fight.Mobs.Count > 0) && PeersIn(fight.Slot).Count == 0) ResetRun(fight);
					break;
			}
		}
		// Won fights leave _fights after the scan. Abandoned and idle ones stay, reset.
		if (won is null) return;
		foreach (var node in won) _fights.Remove(node);
	}

	/// <summary>
	/// Peer 1 is the host's peer id in Godot's multiplayer.
	/// </summary>
	internal void TestRoot(MonolithId node) => SetRooted(node.Packed, 1);

	internal void TestUnlock(MonolithId node)
	{
		// Unlocking here attunes first if needed, as a real unlock would require.
		if (!IsAttuned(node)) AttuneNow(node, 1);
		SetUnlocked(node.Packed);
	}

	private void SetRooted(long node, long peer)
	{
		// The result of Add is ignored. A repeat root still persists, broadcasts, fires NodeRooted
		// and announces, unlike SetUnlocked.
		_rooted.Add(node);
		Persist();
		// Rpc needs the node in the scene tree; outside it only local state and listeners change.
		if (IsInsideTree()) Rpc(MethodName.NodeRootedRpc, node, peer);
		NodeRooted?.Invoke(new(node), peer, true);
		// Rooted, the passage whose portal grew in under those feet OPENS - as soon as the node
		// falls, not when the journey the attuned sessions might one day run completes.
		var at = new MonolithId(node);
		RootPassage cut = default;
		// Only true once the graph is built and this node has a passage. With no graph, no passage
		// is opened or attuned.
		var arrived = Network is { } onArrive && onArrive.TryPassageOf(at, out cut);
		// In a chain, a node that owns a passage gets no generic Warden line here; the passage
		// announcement below is its only message.
		if (IsChain)
		{
			if (IsAllRooted()) Session?.SendChat("The last Warden falls. Every monolith is rooted. The First Spire is calling, and the Return Gate awakens.");
			else if (!arrived) Session?.SendChat("The Warden falls. The way down is quiet for good, and the Return Gate awakens.");
		}
		else
			Session?.SendChat(IsAllRooted()
				? "The last Warden falls. Every node is rooted. The First Spire is calling, and the Return Gate awakens."
				: "The Warden falls. The node is rooted, its ground will hold, and the Return Gate awakens.");
		if (arrived)
		{
			// Both calls are skipped when already done, so rooting again opens and attunes nothing
			// twice.
			if (!IsOpen(cut.EdgeId)) OpenPassage(cut.EdgeId, peer);
			if (!IsAttuned(cut.Landing)) AttuneNow(cut.Landing, peer);
			// Island Cut is narrated where it is fought: each ward falling says what fell and what
			// it opens. The walk's arrival - everything below the Spire - is Depth's concluding
			// chapter, not a fourth interruption.
			var name = ResolveContinentName(cut.ToContinent);
			// The name, not the id.
			Session?.SendChat("The Warden falls and the Root opens under the sea: " + name + " is open. Its landing is awake, and the Return Gate awakens.");
		}
	}

	/// <summary>
	/// The authored name of the Sunken continent behind a cut - the full place name, not the id's
	/// first letter. A fourth cut must not have to be added here: the id the cut points at IS the
	/// layout's id, so the layout has the name.
	/// </summary>
	private static string ResolveContinentName(string continentId)
	{
		var azure = WorldRuntime.Current?.Field.Continents?.Layout.Find(continentId);
		if (azure is not null && !string.IsNullOrEmpty(azure.Name)) return azure.Name;
		// Fallback is the id with its first letter capitalised, for example "kelp" becomes "Kelp".
		// An empty id stays empty.
		return continentId.Length == 0 ? continentId
			: char.ToUpperInvariant(continentId[0]) + continentId[1..];
	}

	/// <summary>
	/// The alcove caches: stocked once for each unlocked node, on every level of its
	/// dungeon, wherever the drops are authoritative. The rolls are seeded by the world and the
	/// node's slot, not by the server's RNG.
	/// </summary>
	private void StockAlcoves(WorldRuntime world)
	{
		if (Network is not { } network || DropField.Current is not { IsAuthority: true } drops) return;
		var stocked = false;
		foreach (var raw in _unlocked)
		{
			// Each unlocked node is stocked at most once, and the set is saved once anything new
			// was stocked.
			if (_stocked.Contains(raw)) continue;
			var slot = network.SlotOf(new(raw));
			if (slot < 0) continue;
			var table = AlcoveLoot.Data;
			// Every LEVEL, not only level zero. The index is level-multiplied the way the RNG keys
			// are.
			int levels = TaprootChamber.FloorCount(world.Seed, slot);
			// Both counters are only used for the log line and the roll key, not to cap anything.
			int alcoves = 0, spawned = 0;
			for (int floor = 0; floor < levels; floor++)
			{
				Chambers?.Ensure(slot, world, floor);
				var dungeon = DungeonLayout.For(world.Seed, slot, floor);
				var centre = TaprootChamber.Centre(world.ChamberDistrictX, slot, floor);
				foreach (var alcove in dungeon.Rooms)
				{
					if (alcove.Kind != DungeonRoomKind.Alcove) continue;
					// The roll key is alcoves++ + floor * 2. The counter runs across every level
					// and is never reset, so keys only climb and never repeat. With two alcoves
					// per level, level 0 uses 0 and 1, and level 1 uses 2+2=4 and 3+2=5.
					var stacks = AlcoveLoot.Roll(table, world.Seed, slot, alcoves++ + floor * 2);
					var places = AlcoveLoot.Places(dungeon, alcove, stacks.Count);
					for (int i = 0; i < stacks.Count; i++)
					{
						if (ItemDatabase.Get(stacks[i].Item) == ItemDefinition.Unknown)
						{
							// A typo or a content regen mismatch must not vanish into the ground silently.
							GD.PrintErr("[alcoves] Data/AlcoveLoot.json names '" + stacks[i].Item + "', which is not an item; skipped.");
							continue;
						}
						// Standing height on the alcove's plinth, so the free body lands where
						// it can be seen instead of buried in it (the free-item floor rule).
						var world3 = TaprootChamber.ToWorld(centre, places[i]) + Vector3.Up * 0.35f;
						drops.ServerSpawn(new ItemStack(stacks[i].Item, stacks[i].Count), world3, Vector3.Zero, Vector3.Zero);
						spawned++;
					}
				}
			}
			// Marked stocked even when it had no alcoves or every item was skipped. It is never
			// rolled again either way.
			_stocked.Add(raw);
			stocked = true;
			GD.Print($"[roots] Alcove caches laid in the dungeon at {new MonolithId(raw)} (slot {slot}, {levels} levels, {alcoves} alcove(s), {spawned} stack(s))");
		}
		if (stocked) Persist();
	}

	private void SetUnlocked(long node)
	{
		// A node already unlocked changes nothing: no save, no broadcast, no event.
		if (!_unlocked.Add(node)) return;
		Persist();
		if (IsInsideTree()) Rpc(MethodName.UnlockedChangedRpc, node, true);
		// The shared dungeon arrives WITH the reward - what was sealed is open now. Only
		// the matching slot is touched; the other nodes' chambers cost nothing. ONE level:
		// every level did a noise's worth of work for what the next arrival replaces anyway.
		Chambers?.EnsureFor(new MonolithId(node), 0);
		UnlockChanged?.Invoke();
	}

	// --- The climax ---------------------------------------------------------------------------

	public bool ServerEnding(RootEnding choice, MonolithId at, Vector3 from, long peer)
	{
		if (!IsAuthority) return false;
		// Both conditions: every node rooted, and a Return Gate under the asker's own feet. Not just
		// the latter. A landing, an exit cell - the savefile hands a peer a gate to stand beside, and
		// one club near an awakened gate would then claim the house's ending without walking the dark.
		// The request speaks of a gate the server must find ITSELF on the asker's own
		// floor-anchored body.
		if (choice == default || !Enum.IsDefined(choice) || Ending != default || !IsAllRooted() || !AtAwakeNode(StandingOf(peer, from), at)) { Refuse(peer, RootRequest.Ending, at.Packed); return false; }
		SetEnding(choice);
		Session.SendChat(choice switch
		{
			RootEnding.Wake => "The lattice lets go. Across the archipelago, the Fog begins to thin.",
			RootEnding.Hold => "The Root closes round the Fog and holds it. The ground around every node is a wall.",
			_ => "The Root is cut. The spires go quiet. The world is its own again, and it is not kind.",
		});
		return true;
	}

	private void SetEnding(RootEnding ending)
	{
		Ending = ending;
		Persist();
		// Convergence's value is the ENDING, not its demand: the walk and its consequence
		// are the game's ending device, and this broadcast is how every peer learns.
		Rpc(MethodName.EndingChangedRpc, (int)ending);
		EndingChanged?.Invoke(ending);
	}

	// --- RPC plumbing -------------------------------------------------------------------------

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitRoot(long atPacked, Vector3 from)
	{
		// The peer is taken from the sender id rather than from the arguments, so a request cannot
		// speak for another peer.
		if (IsAuthority) ServerRoot(new MonolithId(atPacked), from, Multiplayer.GetRemoteSenderId());
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitDescend(long atPacked, Vector3 from)
	{
		if (IsAuthority) ServerDescend(new MonolithId(atPacked), from, Multiplayer.GetRemoteSenderId());
	}

	/// <summary>The unsealed result, obeyed - never trusted, because the answer is the id the server names.</summary>
	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitBossDoorCode(int slot, string code)
	{
		if (IsAuthority) ServerUnlockBossDoor(slot, code, Multiplayer.GetRemoteSenderId());
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitEnding(int choice, long atPacked, Vector3 from)
	{
		// An undefined choice is dropped here without a refusal. ServerEnding checks it again for
		// host-local calls.
		if (IsAuthority && Enum.IsDefined(typeof(RootEnding), choice))
			ServerEnding((RootEnding)choice, new MonolithId(atPacked), from, Multiplayer.GetRemoteSenderId());
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void BossDoorChangedRpc(long node, bool unlocked)
	{
		if (!FromHost()) return;
		if (unlocked) _bossDoorsUnlocked.Add(node); else _bossDoorsUnlocked.Remove(node);
		// Through the one mapping both peers share: a peer with no graph yet has nothing to set,
		// but one that HAS realised the slot has to hear it.
		if (Network is { } net)
		{
			var slot = net.SlotOf(new(node));
			if (slot >= 0)
			{
				Chambers?.RefreshBossDoor(slot, unlocked, unlocked);
				// Re-locking leaves no open gate to remember a gesture at - and a memory that
				// outlived the door would open the next one instantly.
				if (!unlocked && WorldRuntime.Current is { } ownedWorld) DungeonCodeLock.ForgetClues(ownedWorld.Seed, slot);
			}
		}
	}

	// --- Wire in (client) ---------------------------------------------------------------------

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void NodeRootedRpc(long node, long byPeer)
	{
		if (!FromHost()) return;
		_rooted.Add(node);
		NodeRooted?.Invoke(new(node), byPeer, true);
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void NodeUnrootedRpc(long node)
	{
		// Unrooting raises UnlockChanged, not NodeRooted, and only when the node was actually
		// rooted here.
		if (FromHost() && _rooted.Remove(node)) UnlockChanged?.Invoke();
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void UnlockedChangedRpc(long node, bool live)
	{
		// Applied only the first time this node is unlocked. live decides whether its dungeon is
		// realised in place.
		if (FromHost() && _unlocked.Add(node))
		{
			// A peer standing in this dungeon when its door opens updates in place -
			// the door is gone and a room is passable, and no transition will be coming to say so.
			if (live) Chambers?.EnsureFor(new(node), 0);
			UnlockChanged?.Invoke();
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void EndingChangedRpc(int ending)
	{
		if (FromHost() && Enum.IsDefined(typeof(RootEnding), ending))
		{
			Ending = (RootEnding)ending;
			EndingChanged?.Invoke(Ending);
		}
	}

	/// <summary>Convergence's reconcile beat, for one (re)connecting peer.</summary>
	private void SendConvergenceTo(long peerId)
	{
		// Gated on FACT before a one-peer connection costs anything: nothing is sent for a
		// session nobody has progress against.
		if (_rooted.Count == 0 && _unlocked.Count == 0 && _bossDoorsUnlocked.Count == 0 && Ending == default) return;
		// The argument order must match ConvergenceReplay's parameters exactly.
		RpcId(peerId, MethodName.ConvergenceReplay, _rooted.ToArray(), (int)Ending, _unlocked.ToArray(), _bossDoorsUnlocked.ToArray());
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void ConvergenceReplay(long[] rooted, int ending, long[] unlocked, long[] bossDoorsUnlocked)
	{
		if (!FromHost()) return;
		foreach (var node in rooted)
		{
			_rooted.Add(node);
			// Replayed, not lived: the listeners hear it without the peer that rooted it.
			NodeRooted?.Invoke(new(node), 0, false);
		}
		// Carrying an unlock that no portal then consumed. A peer whose OWN session already
		// opened the edge has nothing to consume either - and must still be able to RECORD the
		// unlock, or its dungeon would stay sealed behind a boss door it could press all day.
		var any = false;
		// Uses |= rather than ||, so every node is added even after the first one that is new.
		foreach (var node in unlocked) any |= _unlocked.Add(node);
		foreach (var node in bossDoorsUnlocked)
		{
			_bossDoorsUnlocked.Add(node);
			// Boss doors are recorded even with no graph yet, but their chambers are only
			// refreshed here when the graph already exists.
			if (Network is { } answerNet)
			{
				var slot = answerNet.SlotOf(new(node));
				if (slot >= 0) Chambers?.RefreshBossDoor(slot, true, false);
			}
		}
		if (any) UnlockChanged?.Invoke();
		// Ending and its event only change when the host's value differs. Any defined value is
		// accepted, including the default.
		if (Enum.IsDefined(typeof(RootEnding), ending) && (RootEnding)ending != Ending)
		{
			Ending = (RootEnding)ending;
			EndingChanged?.Invoke(Ending);
		}
	}
}
