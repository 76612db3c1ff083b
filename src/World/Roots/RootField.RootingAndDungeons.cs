using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.World.Roots;

public sealed partial class RootField : Node
{
    /// <summary>True when the chain node can be unlocked: it is the chain, it is not yet unlocked or
    /// rooted, the acting player stands at it and it has a cost to pay.</summary>
    internal static bool CanUnlock(bool isChain, bool unlocked, bool rooted, bool standingAtNode,
        bool hasCost)
        => isChain && !unlocked && !rooted && standingAtNode && hasCost;

    /// <summary>Server end of a request to root the node at <paramref name="at"/>: the chain node
    /// takes its item cost, any other node one resonance cell, and either opens its way down;
    /// the request is refused, and anything taken given back, otherwise.</summary>
    public bool ServerRoot(MonolithId at, Vector3 from, long peer)
    {
        // Only the authority settles root requests; anywhere else the request is simply refused.
        if (!IsAuthority) return false;
        if (IsChain)
        {
            var cost = UnlockCost(at);
            // The player counts as standing at the node only when the node nearest to where they
            // stand is the requested one. That same node is what gets unlocked below.
            var standingAtNode = TryFindNear(StandingOf(peer, from), out var chainNode) && chainNode.Id == at;
            // The items are taken only after every check passes. If the bag cannot cover the whole
            // cost, nothing is taken and the request is refused.
            if (CanUnlock(true, IsUnlocked(at), IsRooted(at), standingAtNode, cost.Count > 0)
                && BagOf(peer) is { } heir
                && heir.ServerTake(cost.Select(c => (c.Item, c.Count)).ToList()))
            {
                // A chain node that has not been attuned yet is attuned for the paying player
                // before it opens.
                if (!IsAttuned(at)) AttuneNow(at, peer);
                // Unlock fails when there is no network or world, or when the slot is outside 0 to
                // 23. The whole cost is then handed back entry by entry, so nothing is lost on a
                // way that did not open.
                if (!Unlock(chainNode))
                {
                    foreach (var item in cost)
                        heir.ServerGive(new ItemStack(item.Item, item.Count));
                    Refuse(peer, RootRequest.Root, at.Packed);
                    return false;
                }
                return true;
            }
            Refuse(peer, RootRequest.Root, at.Packed);
            return false;
        }
        // Any other node needs all of these: the surge survived, no ending chosen, the node
        // attuned but neither rooted nor unlocked, the player standing at it, and a link to at
        // least one open, attuned node. The cell is taken last, so a failed check costs nothing.
        if (_surge == SurgeState.Survived && Ending == RootEnding.None
            && !IsRooted(at) && !IsUnlocked(at) && IsAttuned(at)
            && Network is { } linkHost
            && TryFindNear(StandingOf(peer, from), out var standingNode) && standingNode.Id == at
            && linkHost.Linked(at, IsOpen, IsAttuned).Count > 0
            && BagOf(peer) is var carryingBag
            && carryingBag is not null && carryingBag.ServerTake([(CellItem, 1)]))
        {
                if (!Unlock(standingNode))
                {
                    // Refund, so no cell is spent on a way that did not open.
                    BagOf(peer)?.ServerGive(new ItemStack(CellItem, 1));
                    Refuse(peer, RootRequest.Root, at.Packed);
                    return false;
                }
                return true;
        }
        Refuse(peer, RootRequest.Root, at.Packed);
        return false;
    }

    private bool Unlock(RootNode node)
    {
        var network = Network;
        if (network is null || WorldRuntime.Current is null) return false;
        var slot = network.SlotOf(node.Id);
        // Dungeon slots run from 0 to 23. Every loop and index check in this class caps at 24 to
        // match.
        if (slot is < 0 or >= 24) return false;
        // Unlocking an open dungeon still returns true, so callers can call this freely. Only the
        // first unlock announces itself.
        if (!IsUnlocked(node.Id))
        {
            SetUnlocked(node.Id.Packed);
            Session.SendChat("The ground answers. A way down has opened under the node, and it will stay open.");
            // The log counts the top floor's main rooms minus two. For example, a MainCount of 7
            // logs 5 chambers.
            Godot.GD.Print($"[roots] Dungeon unlocked at {node.Id} (slot {slot}, {DungeonLayout.For(WorldRuntime.Current.Seed, slot, 0).MainCount - 2} chambers)");
        }
        return true;
    }

    private void StartRuns(WorldRuntime world)
    {
        // Only survivors inside a dungeon start a run (found by where they actually stand).
        var network = Network;
        if (network is null) return;
        foreach (var (peer, body) in Session.Bodies)
        {
            if (!GodotObject.IsInstanceValid(body) || body is PlayerController { IsDead: true }) continue;
            // The slot comes from the player's reckoned position, not the body's raw transform. A
            // negative slot means the player is in no dungeon.
            var pos = Session.ReckonedPosition(peer, body);
            var slot = TaprootChamber.SlotAt(world.ChamberDistrictX, (float)pos.X, (float)pos.Z);
            if (slot < 0 || slot >= network.Nodes.Count) continue;
            var key = network.Nodes[slot].Id.Packed;
            // One run per dungeon. It starts only while the dungeon is unlocked and not yet
            // rooted, and the first survivor found inside owns it.
            if (_unlocked.Contains(key) && !_rooted.Contains(key) && !_fights.ContainsKey(key))
                _fights[key] = new WardenFight(peer, slot);
        }
    }

    /// <summary>Finds every doorway a survivor has come near and wakes the room beyond it once per
    /// run: a chamber's guards (an Ironclad elite first, a Bilemaw spitter last), a descent vault's
    /// guardians around the stairs down, or on the bottom floor the Warden and its pack.</summary>
    private void WakeRooms(WorldRuntime world)
    {
        // Nothing wakes without a running fight and a live animal field.
        if (_fights.Count == 0 || AnimalField.Current is not { } animals) return;
        EnsureBossPhaseHook(animals);
        var through = new List<int>(2);
        foreach (var fight in _fights.Values)
        {
            var tier = TierOf(fight.Slot);
            var archetype = BossSpecs.ArchetypeFor(world.Seed, fight.Slot);
            foreach (var (peer, floor, position) in SurvivorsIn(fight.Slot))
            {
                var layout = DungeonLayout.For(world.Seed, fight.Slot, floor);
                var centre = TaprootChamber.Centre(world.ChamberDistrictX, fight.Slot, floor);
                var local = TaprootChamber.ToLocal(centre, position);
                var door = IsBossDoorUnlockedSlot(fight.Slot);
                layout.DoorRoomsToWake((float)local.X, (float)local.Y, door, through, 6.5f);
                foreach (var index in through)
                {
                    // Rooms are keyed by (floor, room index). A room wakes once per run even when
                    // several survivors cross its door, or cross it again on later ticks.
                    if (!fight.Woken.Add((floor, index))) continue;
                    // The room tier is the dungeon tier plus the floor, capped at 8. Tier 3 on
                    // floor 2 gives 5; tier 7 on floor 3 gives 8.
                    var roomTier = Math.Min(8, tier + floor);
                    var room = layout.Rooms[index];
                    // Depth grows with both the room's ordinal and the floor, so later rooms on
                    // deeper floors field bigger, tougher groups.
                    var depth = room.Ordinal + floor;
                    if (room.Kind == DungeonRoomKind.Chamber)
                    {
                        var places = layout.Places(index, TaprootChamber.GroupSize(depth, _rooted.Count), 0.5f);
                        var elite = TaprootChamber.HasChamberElite(depth, roomTier);
                        var spitter = TaprootChamber.HasAcidSpitterGuard(depth, roomTier, archetype);
                        for (var i = 0; i < places.Length; i++)
                        {
                            var isElite = elite && i == 0;
                            // The elite always takes the first place and the spitter the last. A
                            // single place with an elite present holds only the elite.
                            var isSpitter = spitter && i == places.Length - 1 && !isElite;
                            var tough = TaprootChamber.GuardToughness(depth, roomTier, isElite);
                            var kind = isElite ? WardenArchetype.Ironclad
                                : isSpitter ? WardenArchetype.Bilemaw
                                : WardenArchetype.None;
                            SpawnMob(animals, fight, centre, places[i], peer, position, false, tough, kind, roomTier);
                        }
                        Godot.GD.Print($"[roots] level {floor + 1} chamber {room.Ordinal} (tier {roomTier}) woke: {places.Length} guards (elite={elite}, spitter={spitter})");
                    }
                    else if (room.Kind == DungeonRoomKind.Boss)
                    {
                        if (!layout.IsBottomFloor)
                        {
                            var places = layout.Places(index, TaprootChamber.GroupSize(depth, _rooted.Count), 0.62f);
                            for (var i = 0; i < places.Length; i++)
                            {
                                var isLead = i == 0;
                                // The last vault guardian spits whenever the boss archetype is
                                // Bilemaw or Ashen, or the room tier is at least 1. The lead can
                                // never be that spitter.
                                var isSpitter = i == places.Length - 1 && !isLead
                                    && (archetype is WardenArchetype.Bilemaw or WardenArchetype.Ashen || roomTier >= 1);
                                // The lead's toughness gets 0.35 added on top, but it
                                // never goes past 2.9.
                                var tough = isLead
                                    ? MathF.Min(2.9f, TaprootChamber.GuardToughness(depth, roomTier, true) + 0.35f)
                                    : TaprootChamber.GuardToughness(depth, roomTier, false);
                                var kind = isLead ? WardenArchetype.Ironclad
                                    : isSpitter ? WardenArchetype.Bilemaw
                                    : WardenArchetype.None;
                                SpawnMob(animals, fight, centre, places[i], peer, position, false, tough, kind, roomTier);
                            }
                            // Floors count from zero, so the stairs on floor 0 lead down to Level
                            // 2.
                            Session.SendChat($"Vault guardians stir around the stairs down to Level {floor + 2}.");
                            Godot.GD.Print($"[roots] level {floor + 1} descent vault woke: {places.Length} guardians");
                        }
                        else
                        {
                            var wardenAt = layout.Nearest(room.Centre, 1.2f);
                            var toughness = BossSpecs.ToughnessFor(tier);
                            // The Warden and its pack spawn at the dungeon's own tier, not the
                            // floor-raised room tier. Only the pack's toughness uses the room
                            // tier.
                            SpawnMob(animals, fight, centre, wardenAt, peer, position, true, toughness, archetype, tier);
                            var pack = layout.Places(index, TaprootChamber.PackSize(_rooted.Count), 0.7f);
                            var packTough = TaprootChamber.GuardToughness(depth, roomTier, false);
                            for (var i = 0; i < pack.Length; i++)
                            {
                                // In a Bilemaw fight the first pack member is a Bilemaw too. Every
                                // other pack member is plain.
                                var kind = archetype == WardenArchetype.Bilemaw && i == 0
                                    ? WardenArchetype.Bilemaw
                                    : WardenArchetype.None;
                                SpawnMob(animals, fight, centre, pack[i], peer, position, false, packTough, kind, tier);
                            }
                            var phases = BossSpecs.PhaseCountFor(tier);
                            Session.SendChat("The " + BossSpecs.TitleOf(archetype) + " turns toward you.");
                            Godot.GD.Print($"[roots] {BossSpecs.TitleOf(archetype)} woke on level {floor + 1} (tier {tier}, {phases} phases, toughness {toughness:0.0}x, pack {pack.Length})");
                        }
                    }
                }
            }
        }
    }

    private void SpawnMob(AnimalField animals, WardenFight? fight, Vector3 centre, Vector2 place,
        long peer, Vector3 target, bool warden, float toughness = 1f,
        WardenArchetype archetype = WardenArchetype.None,
        int bossTier = 0)
    {
        var world = TaprootChamber.ToWorld(centre, place);
        // A Warden spawned without a fight is treated as an ordinary mob: no toughness floor and
        // no Warden record.
        var warden_child = warden && fight is not null;
        // A Warden's toughness is never below WardenToughness, whatever the caller asked for.
        var tough = warden_child ? Mathf.Max(WardenToughness, toughness) : toughness;
        // A refused spawn is dropped silently, and the fight records nothing.
        if (!animals.ServerSpawn("zombie", world, YawToward(world, target), out var record, tough, archetype,
                bossTier, true) || record is null)
            return;
        AnimalBrain.OnLured(record, Quarry.Player(peer), target, 120f);
        // Wanderers pass a null fight, so the run does not track them. ResetChamber clears them by
        // position instead.
        fight?.Mobs.Add(record);
        if (warden_child && fight is not null) fight.Warden = record;
    }

    /// <summary>Puts a run back to nothing: its living mobs despawned, the boss hazards in its
    /// slot cleared, its wakes and its Warden forgotten.</summary>
    private void ResetRun(WardenFight fight)
    {
        var animals = AnimalField.Current;
        if (animals is not null)
        {
            // Only living mobs are despawned. The run's lists are cleared even when there is no
            // animal field.
            foreach (var record in fight.Mobs)
                if (!record.IsDead) animals.ServerDespawn(record);
            animals.ServerClearBossHazardsInSlot(fight.Slot);
        }
        fight.Mobs.Clear();
        fight.Woken.Clear();
        fight.Warden = null;
    }

    /// <summary>Every so often a few wanderers appear in each rooted dungeon someone is inside,
    /// on the floor of one of them (<see cref="TaprootChamber.AmbientCount"/>,
    /// <see cref="TaprootChamber.AmbientRoom"/>).</summary>
    private void TickAmbient(WorldRuntime world)
    {
        var network = Network;
        if (network is null || AnimalField.Current is not { } animals) return;
        var now = Time.GetTicksMsec();
        for (var slot = 0; slot < network.Nodes.Count && slot < 24; slot++)
        {
            if (!IsRooted(network.Nodes[slot].Id)) continue;
            var inside = SurvivorsIn(slot);
            // An empty dungeon loses its timer. The next survivor to enter waits out a fresh delay
            // instead of meeting wanderers at once.
            if (inside.Count == 0)
                _ambientDue.Remove(slot);
            else if (!_ambientDue.TryGetValue(slot, out var due))
                _ambientDue[slot] = now + TaprootChamber.AmbientDelayMs(_ambientRng);
            else if (now >= due)
            {
                // The next spawn is scheduled before this one, so every visit gets a new random
                // delay.
                _ambientDue[slot] = now + TaprootChamber.AmbientDelayMs(_ambientRng);
                SpawnWanderers(world, animals, slot, inside);
            }
        }
    }

    private void SpawnWanderers(WorldRuntime world, AnimalField animals, int slot,
        List<(long Peer, int Floor, Vector3 Position)> inside)
    {
        var districtX = world.ChamberDistrictX;
        // Pick a random survivor's floor; the wanderers appear there.
        var floor = inside[_ambientRng.Next(inside.Count)].Floor;
        var floorPeople = inside.Where(s => s.Floor == floor).ToList();
        var centre = TaprootChamber.Centre(districtX, slot, floor);
        var layout = DungeonLayout.For(world.Seed, slot, floor);
        // Living zombies already on that floor are counted, so AmbientCount can hold back when the
        // floor is full.
        var floorMobs = animals.Animals.Count(a => !a.IsDead && a.Species.Id == "zombie"
            && TaprootChamber.TryAt(districtX, world.Seed, (float)a.Position.X, (float)a.Position.Z, out var atSlot, out var atFloor)
            && atSlot == slot && atFloor == floor);
        var count = TaprootChamber.AmbientCount(_ambientRng, floorMobs);
        var alive = new List<Vector2>();
        foreach (var person in floorPeople)
            alive.Add(TaprootChamber.ToLocal(centre, person.Position));
        var room = TaprootChamber.AmbientRoom(layout, alive, _ambientRng);
        // Nothing spawns when the count is zero or no room qualifies.
        if (count == 0 || room < 0) return;
        var places = layout.Places(room, count, 0.5f);
        // Each one goes after whoever on the floor is nearest to where it appears.
        for (var i = 0; i < places.Length; i++)
        {
            var at = TaprootChamber.ToWorld(centre, places[i]);
            // First never throws, because floorPeople always holds the survivor whose floor was
            // picked.
            var nearest = floorPeople.OrderBy(s => s.Position.DistanceSquaredTo(at)).First();
            SpawnMob(animals, null, centre, places[i], nearest.Peer, nearest.Position, false);
        }
        Godot.GD.Print($"[roots] {places.Length} wanderer(s) in level {floor + 1} room {room} of dungeon {slot}");
    }

    /// <summary>Spawns one mob at an authored place on the top floor of a chamber, lured toward
    /// <paramref name="peer"/> at <paramref name="target"/>; returns it, or null when the server
    /// refused the spawn - the in-game test hook.</summary>
    internal AnimalRecord? DebugSendMob(int slot, Vector2 place, long peer, Vector3 target)
    {
        if (!IsAuthority || WorldRuntime.Current is not { } world
            || AnimalField.Current is not { } animals) return null;
        var world_at = TaprootChamber.ToWorld(TaprootChamber.Centre(world.ChamberDistrictX, slot, 0), place);
        if (!animals.ServerSpawn("zombie", world_at, YawToward(world_at, target), out var record, 1f,
                WardenArchetype.None, 0, true)
            || record is null)
            return null;
        AnimalBrain.OnLured(record, Quarry.Player(peer), target, 120f);
        return record;
    }

    /// <summary>Opens a node's dungeon and takes a survivor down to its first floor - the in-game
    /// test hook.</summary>
    internal bool DebugWake(RootNode node, long peer)
    {
        // The dungeon is opened first. If it will not open, nobody is moved.
        if (!IsAuthority || !Unlock(node) || WorldRuntime.Current is not { } world
            || Network is not { } network) return false;
        var slot = network.SlotOf(node.Id);
        Chambers?.Ensure(slot, world, 0);
        Session.ServerTeleport(peer, TaprootChamber.ToWorld(TaprootChamber.Centre(world.ChamberDistrictX, slot, 0),
            DungeonLayout.For(world.Seed, slot, 0).Arrival(0)));
        return true;
    }

    /// <summary>Forgets every rooted, unlocked and opened boss door, every fight, every ambient
    /// timer and every clue - the in-game test hook.</summary>
    internal void DebugForgetDungeons()
    {
        _bossDoorsUnlocked.Clear();
        _unlocked.Clear();
        _rooted.Clear();
        _fights.Clear();
        _ambientDue.Clear();
        DungeonCodeLock.ForgetAllClues();
        // Persist after clearing, so the forgotten state also survives a reload.
        Persist();
    }

    /// <summary>Makes wanderers due at once in every dungeon - the in-game test hook.</summary>
    internal void DebugAmbientNow()
    {
        // A due time of 0 makes the next tick spawn in every slot with someone inside. Empty slots
        // just drop the entry.
        for (var slot = 0; slot < 24; slot++)
            _ambientDue[slot] = 0;
    }

    /// <summary>The standing Warden in a node's dungeon, or null - the in-game test hook.</summary>
    internal AnimalRecord? DebugWarden(MonolithId node)
        => _fights.TryGetValue(node.Packed, out var fight) ? fight.Warden : null;

    /// <summary>The rooms woken so far in a node's dungeon, as floor * 100 + room.</summary>
    internal IReadOnlyCollection<int> DebugWoken(MonolithId node)
        => _fights.TryGetValue(node.Packed, out var fight)
            ? fight.Woken.Select(w => w.Item1 == 0 ? w.Item2 : w.Item1 * 100 + w.Item2).ToList()
            : new List<int>();

    /// <summary>The mobs spawned so far in a node's dungeon - the in-game test hook.</summary>
    internal IReadOnlyList<AnimalRecord> DebugMobs(MonolithId node)
        => _fights.TryGetValue(node.Packed, out var fight) ? fight.Mobs : new List<AnimalRecord>();

    internal string DescribeChambers()
    {
        if (Network is null) return "The root network is still being built; try again in a moment.";
        var lines = new List<string>
        {
            "Taproot dungeons (chamber <number> goes down and unlocks it, chamber <number> boss goes to the Warden's room, chamber down goes a level deeper, or from the surface into the nearest, chamber up goes a level up, chamber up surface straight out):",
        };
        for (var i = 0; i < Network.Nodes.Count; i++)
        {
            var node = Network.Nodes[i];
            // Rooted outranks unlocked, and unlocked outranks attuned, when several hold at once.
            var state = IsRooted(node.Id) ? "rooted, open"
                : IsUnlocked(node.Id) ? "open, Warden asleep"
                : IsAttuned(node.Id) ? "awake, locked"
                : "dormant";
            // Without a world the listing uses seed 0.
            var seed = WorldRuntime.Current?.Seed ?? 0;
            var archetype = BossSpecs.ArchetypeFor(seed, i);
            var tier = TierOf(i);
            var floors = TaprootChamber.FloorCount(seed, i);
            // Tiers show from 1 here, while they count from 0 in code.
            lines.Add($"  {i}: {(node.IsDeep ? "deep node" : "spire")} at {node.Position.X:0}, {node.Position.Z:0}  ({state}, {archetype} T{tier + 1}, {floors}L, {PeersIn(i).Count} inside)");
        }
        return string.Join('\n', lines);
    }

    /// <summary>Takes every survivor down to the dungeon of node <paramref name="index"/> - host
    /// only, usually typed through the session commands ('chamber &lt;index&gt;');
    /// opens the dungeon first when it is still shut.</summary>
    internal string EnterChamber(int index, bool boss = false)
    {
        if (!IsAuthority) return "Only the host can send survivors down.";
        if (Network is not { } network || WorldRuntime.Current is not { } world)
            return "The root network is still being built; try again in a moment.";
        if (index < 0 || index >= network.Nodes.Count || index >= 24)
            return $"There is no node {index}; the world has {network.Nodes.Count} (0 to {network.Nodes.Count - 1}).";
        // Every living survivor, the host along with everyone else.
        var peers = new List<long>();
        foreach (var (peer, body) in Session.Bodies)
        {
            if (!GodotObject.IsInstanceValid(body) || body is PlayerController { IsDead: true }) continue;
            peers.Add(peer);
        }
        if (peers.Count == 0) return "Nobody to send down.";
        // Dormant dungeons open on first entry.
        var node = network.Nodes[index];
        // A rooted dungeon already counts as open, so only a truly dormant one is unlocked here.
        var once = !IsUnlocked(node.Id) && !IsRooted(node.Id);
        if (once)
            if (!Unlock(node))
                return "The dungeon would not open.";
        // A boss descent goes straight to the last floor.
        var floor = boss ? TaprootChamber.FloorCount(world.Seed, index) - 1 : 0;
        // Add is true only the first time, so persisting, the RPC and the door refresh happen only
        // when the door really changes. The RPC needs the node to be in the tree.
        if (boss && _bossDoorsUnlocked.Add(node.Id.Packed))
        {
            Persist();
            if (IsInsideTree())
                Rpc(MethodName.BossDoorChangedRpc, node.Id.Packed, true);
            Chambers?.RefreshBossDoor(index, true, false);
        }
        var centre = TaprootChamber.Centre(world.ChamberDistrictX, index, floor);
        var spec = DungeonLayout.For(world.Seed, index, floor);
        // The floor must exist before anyone is teleported onto it.
        Chambers?.Ensure(index, world, floor);
        for (var i = 0; i < peers.Count; i++)
        {
            // Each survivor gets its own arrival index.
            var arrival = boss ? spec.BossArrival(i) : spec.Arrival(i);
            Session.ServerTeleport(peers[i], TaprootChamber.ToWorld(centre, arrival));
        }
        return $"{peers.Count} survivor(s) taken down to the dungeon of node {index} (Level {floor + 1}/{spec.FloorCount})"
            + (boss ? ", to the Warden's room" : string.Empty)
            + (once ? "; it is unlocked for good" : string.Empty)
            + (IsRooted(node.Id) ? " (its Warden is already dead)" : string.Empty)
            + ". Walk onto the stairs, or 'chamber up', to come back.";
    }

    /// <summary>Puts node <paramref name="index"/>'s dungeon back to nothing: unlocked, not rooted,
    /// guards and Warden gone and the Warden asleep - the next descent wakes it fresh. A negative
    /// index resets every dungeon in the world that has ever been anything but dormant, which is
    /// what a host testing a floor or re-running the ending wants. Anyone already inside finds
    /// their boss fight abandoned and can simply leave by the stairs.</summary>
    internal string ResetChamber(int index)
    {
        if (!IsAuthority) return "Only the host can reset the dungeons.";
        if (Network is not { } network || WorldRuntime.Current is not { } world)
            return "The root network is still being built; try again in a moment.";
        // A negative index is allowed here and means every dungeon.
        if (index >= network.Nodes.Count || index >= 24)
            return $"There is no node {index}; the world has {network.Nodes.Count} (0 to {network.Nodes.Count - 1}).";
        var first = index < 0 ? 0 : index;
        // With a negative index the range covers slots 0 up to the lesser of the node count and
        // 24, minus one.
        var last = index < 0 ? Math.Min(network.Nodes.Count, 24) - 1 : index;
        var done = new List<int>();
        for (var slot = first; slot <= last; slot++)
        {
            var id = network.Nodes[slot].Id.Packed;
            // Dungeons that were never opened, rooted or fought in are left alone and are not
            // reported.
            if (!_rooted.Contains(id) && !_unlocked.Contains(id) && !_fights.ContainsKey(id)) continue;
            if (_fights.Remove(id, out var fight)) ResetRun(fight);
            // Every living animal standing in the slot goes, including untracked wanderers.
            if (AnimalField.Current is { } animals)
                foreach (var record in animals.Animals.Where(a => !a.IsDead
                    && TaprootChamber.SlotAt(world.ChamberDistrictX, (float)a.Position.X, (float)a.Position.Z) == slot).ToList())
                    animals.ServerDespawn(record);
            _ambientDue.Remove(slot);
            // The unrooted RPC goes out only when the node really was rooted.
            if (_rooted.Remove(id))
                Rpc(MethodName.NodeUnrootedRpc, id);
            if (_bossDoorsUnlocked.Remove(id))
            {
                if (IsInsideTree())
                    Rpc(MethodName.BossDoorChangedRpc, id, false);
                Chambers?.RefreshBossDoor(slot, false, false);
            }
            DungeonCodeLock.ForgetClues(world.Seed, slot);
            // The dungeon is left unlocked, so a reset never shuts a dungeon.
            SetUnlocked(id);
            done.Add(slot);
        }
        // Nothing is persisted or announced when no dungeon changed.
        if (done.Count == 0)
            return index < 0 ? "No dungeon has been opened or rooted." : $"The dungeon of node {index} is untouched already.";
        Persist();
        UnlockChanged?.Invoke();
        return $"Dungeon(s) {string.Join(", ", done)} reset: unlocked, no longer rooted, the Warden asleep at the far end."
            + (Ending != RootEnding.None ? " (The ending already chosen stands.)" : string.Empty);
    }

    /// <summary>Carries every survivor in a dungeon back up to its node - host only, the usual way
    /// to leave one after a test.</summary>
    internal string LeaveChambers()
    {
        if (!IsAuthority) return "Only the host can carry survivors up.";
        if (Network is not { } network) return "The root network is still being built; try again in a moment.";
        var moved = 0;
        for (var slot = 0; slot < network.Nodes.Count && slot < 24; slot++)
            foreach (var peer in PeersIn(slot))
            {
                CarryUp(peer, network.Nodes[slot]);
                moved++;
            }
        return moved == 0 ? "Nobody is in a chamber." : $"{moved} survivor(s) carried up to their nodes.";
    }

    /// <summary>Takes survivors a level deeper when the reference survivor is already in a
    /// dungeon, otherwise down to the dungeon of the node nearest to him - host only.</summary>
    internal string EnterNearestChamber(bool boss)
    {
        if (!IsAuthority) return "Only the host can send survivors down.";
        if (Network is not { } network) return "The root network is still being built; try again in a moment.";
        if (ReferenceSurvivor() is not (var reference, var referenceBody)) return "Nobody to send down.";
        var n = Math.Min(network.Nodes.Count, 24);
        for (var slot = 0; slot < n; slot++)
        {
            var people = SurvivorsIn(slot);
            var entry = people.FindIndex(s => s.Item1 == reference);
            // A survivor already inside goes one level deeper from their own floor, rather than to
            // another dungeon.
            if (entry >= 0)
                return DownALevel(slot, people, people[entry].Item2, boss);
        }
        var best = -1;
        var bestDist = float.MaxValue;
        for (var slot = 0; slot < n; slot++)
        {
            var at = network.Nodes[slot].Position;
            // Distance uses X and Z only, so height does not count.
            var dist = (float)new Vector2(at.X - referenceBody.GlobalPosition.X, at.Z - referenceBody.GlobalPosition.Z).Length();
            // A strict comparison means ties keep the lower slot.
            if (dist < bestDist) { bestDist = dist; best = slot; }
        }
        return best < 0 ? "This world has no Taproot dungeons."
            : $"Node {best} is the nearest, {bestDist:0} m away. {EnterChamber(best, boss)}";
    }
}
