/*
 * Self-tests for the root network built from the "continents" preset and for how RootField behaves
 * on it in chain mode. One terrain field and network, built lazily from seed 44, is shared by most
 * tests. Each test that needs live state makes its own RootField with no session, points it at
 * that shared network, drives it through Test* helpers or Server* requests, and frees it at the
 * end. The checks cover the graph's shape (passages, continent membership, connectivity), state
 * changes (unlocking, rooting, opening, attuning), refused requests, the Surge, and a save/load
 * round trip. The older "scandinavia" and "archipelago" presets serve as the contrast case without
 * passages.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Roots;

namespace Zalteno.Core.Debug.Tests;

using Assert = SelfTest.Assert;

public static class RootPassageTests {
	/// <summary>
	/// Built on the first read of Value and then shared, so every test sees the same field and
	/// network. Tests change only their own RootField state, never the network. If the preset
	/// cannot be resolved, the exception is cached by Lazy, so every later test that reads Value
	/// throws it again.
	/// </summary>
	private static readonly Lazy<(TerrainField field, RootNetwork network)> LazyContinents = new(() => {
		if (!WorldPreset.TryResolve("continents", out var preset)) {
			throw new System.InvalidOperationException("Preset 'continents' not found");
		}
		// The fixed seed makes the counts asserted below, 7 passages and 14 nodes, deterministic
		// for this preset.
		var field = new TerrainField(new WorldSeed(44), preset);
		var network = RootNetwork.Build(field);
		return (field, network);
	});

	public static void Register(SelfTest.Suite suite) {
		suite.Test("network has 7 passages matching layout gates and landings", SevenPassagesInContinents);
		suite.Test("passage endpoints stand on their respective continents", PassageEndpointsOnContinents);
		suite.Test("no non-passage edge crosses continents and continents are internally connected", ContinentsInternallyConnected);
		suite.Test("all world nodes reachable from home continent through passages", NetworkFullyConnectedThroughPassages);
		suite.Test("old worlds without layout have no passages and roll unchanged", OldWorldsUnchanged);
		suite.Test("rooting a gate opens its passage and attunes its landing", RootingGateOpensPassage);
		suite.Test("a world of continents has spires only at its gates and landings", SpiresOnlyAtPassages);
		suite.Test("ServerRestore refuses to restore a passage edge", ServerRestoreRefusesPassage);
		suite.Test("non-passage edges are Blockage.None and born open in chain mode", NonPassageEdgesAreNoneAndBornOpen);
		suite.Test("unlock costs exist for all 14 monoliths and old worlds have none", UnlockCostsInChainMode);
		suite.Test("chain mode has the Surge and refuses the old network's requests", ChainModeHasTheSurgeAndRefusesLegacyRequests);
		suite.Test("chain mode unlock validation rule requires all prerequisites", ChainModeUnlockRule);
		suite.Test("unlock wakes and opens monolith and rooting gate allows Rootwalk", UnlockWakesAndOpensPassageAllowsWalk);
		suite.Test("chain mode unlocks rooted gates and passages survive save and load", ChainModeSaveAndLoad);
	}

	private static void SpiresOnlyAtPassages() {
		var (_, network) = LazyContinents.Value;
		// Together with the loop below, this pins the layout exactly. The 7 passages contribute at
		// most 14 ids to atPassage, and all 14 nodes must be among them. So every gate and landing
		// is a distinct node, and no node serves two passages.
		Assert.Equal(14, network.Nodes.Count, "7 gates and 7 landings and nothing else");
		var atPassage = new HashSet<MonolithId>();
		foreach (var passage in network.Passages) {
			atPassage.Add(passage.Gate); atPassage.Add(passage.Landing);
		}
		foreach (var node in network.Nodes) {
			Assert.True(atPassage.Contains(node.Id), $"monolith {node.Id} is neither a gate nor a landing");
		}
	}

	private static void SevenPassagesInContinents() {
		var (_, network) = LazyContinents.Value;
		Assert.Equal(7, network.Passages.Count, "expected 7 passages in continents preset");
		foreach (var p in network.Passages) {
			Assert.True(network.TryGetNode(p.Gate, out _), $"gate {p.Gate} not in network nodes");
			Assert.True(network.TryGetNode(p.Landing, out _), $"landing {p.Landing} not in network nodes");
			Assert.True(network.TryGetEdge(p.EdgeId, out var edge), $"passage edge {p.EdgeId} not in edges");
			// Each passage must name nodes and an edge that exist in the network, and its edge
			// must carry Blockage.Passage. The next test relies on this to tell passage edges
			// apart.
			Assert.Equal(Blockage.Passage, edge.Blockage, $"edge {p.EdgeId} is not Blockage.Passage");
		}
	}

	private static void PassageEndpointsOnContinents() {
		var (field, network) = LazyContinents.Value;
		var continents = field.Continents;
		foreach (var p in network.Passages) {
			Assert.True(network.TryGetNode(p.Gate, out var gateNode), "gate node missing");
			Assert.True(network.TryGetNode(p.Landing, out var landNode), "landing node missing");
			
			// A node belongs to whichever continent is nearest to its X and Z. Height plays no
			// part, and the coordinates are narrowed to float for Nearest.
			var gateContinent = continents.Nearest((float)gateNode.Position.X, (float)gateNode.Position.Z);
			var landContinent = continents.Nearest((float)landNode.Position.X, (float)landNode.Position.Z);
			Assert.Equal(p.FromContinent, gateContinent.Id, "gate continent mismatch");
			Assert.Equal(p.ToContinent, landContinent.Id, "landing continent mismatch");
		}
	}

	private static void ContinentsInternallyConnected() {
		var (field, network) = LazyContinents.Value;
		var continents = field.Continents;

		// First half: an edge that is not a passage must join two nodes whose nearest continent is
		// the same. Only passage edges may cross between continents.
		foreach (var e in network.Edges) {
			if (e.Blockage != Blockage.Passage) {
				Assert.True(network.TryGetNode(e.A, out var na), "node A missing");
				Assert.True(network.TryGetNode(e.B, out var nb), "node B missing");
				var ca = continents.Nearest((float)na.Position.X, (float)na.Position.Z).Id;
				var cb = continents.Nearest((float)nb.Position.X, (float)nb.Position.Z).Id;
				Assert.Equal(ca, cb, $"non-passage edge {e.Id} joins continent '{ca}' and '{cb}'");
			}
		}

		// Second half: a breadth-first search from each continent's first node follows only
		// non-passage edges. By the first half, such edges cannot leave the continent, so visited
		// holds only that continent's nodes. Equal counts mean the continent is connected on its
		// own.
		foreach (var cid in continents.Layout.Continents) {
			var nodesOnContinent = network.Nodes.Where(n => continents.Nearest((float)n.Position.X, (float)n.Position.Z).Id == cid.Id).ToList();
			// A continent with zero or one node is connected trivially, and indexing [0] below
			// would fail on an empty list.
			if (nodesOnContinent.Count < 2) {
				continue;
			}
			var visited = new HashSet<MonolithId> { nodesOnContinent[0].Id };
			var queue = new Queue<MonolithId>();
			queue.Enqueue(nodesOnContinent[0].Id);

			while (queue.Count > 0) {
				var curr = queue.Dequeue();
				// A fresh list for each dequeued node keeps the edges of earlier nodes out of this
				// pass.
				var edges = new List<RootEdge>();
				network.EdgesOf(curr, edges);
				foreach (var e in edges) {
					if (e.Blockage != Blockage.Passage) {
						var next = e.Other(curr);
						if (visited.Add(next)) {
							queue.Enqueue(next);
						}
					}
				}
			}
			Assert.Equal(nodesOnContinent.Count, visited.Count, $"continent '{cid.Id}' nodes not fully connected by non-passage edges");
		}
	}

	private static void NetworkFullyConnectedThroughPassages() {
		var (field, network) = LazyContinents.Value;
		var continents = field.Continents;

		// Home continent is Ring 0
		var home = continents.Layout.Continents.First(c => c.Ring == 0);
		// The search starts at the first node nearest the Ring 0 continent. First throws if that
		// continent or such a node is missing.
		var homeNode = network.Nodes.First(n => continents.Nearest((float)n.Position.X, (float)n.Position.Z).Id == home.Id);

		var visited = new HashSet<MonolithId> { homeNode.Id };
		var queue = new Queue<MonolithId>();
		queue.Enqueue(homeNode.Id);

		// Every edge is followed here, passages included, and open state is ignored. This checks
		// the topology only, not what a player can walk today.
		while (queue.Count > 0) {
			var curr = queue.Dequeue();
			var edges = new List<RootEdge>();
			network.EdgesOf(curr, edges);
			foreach (var e in edges) {
				var next = e.Other(curr);
				if (visited.Add(next)) {
					queue.Enqueue(next);
				}
			}
		}

		Assert.Equal(network.Nodes.Count, visited.Count, "full network not reachable from home continent");
	}

	private static void OldWorldsUnchanged() {
		// Pins the numeric value of Blockage.Passage, so renumbering the enum fails this test.
		Assert.Equal(5, (int)Blockage.Passage, "Blockage.Passage must have integer value 5");

		// Presets without a continent layout must yield no passages and no edge marked Passage.
		foreach (var id in new[] { "scandinavia", "archipelago" }) {
			Assert.True(WorldPreset.TryResolve(id, out var preset), $"preset '{id}' not found");
			var field = new TerrainField(new WorldSeed(44), preset);
			var network = RootNetwork.Build(field);

			Assert.Equal(0, network.Passages.Count, $"{id} should have no passages");
			foreach (var e in network.Edges) {
				Assert.True(e.Blockage != Blockage.Passage, $"{id} has an edge with Blockage.Passage");
			}
		}
	}

	private static void RootingGateOpensPassage() {
		var (_, network) = LazyContinents.Value;
		// Picks the first passage whose landing also has an ordinary edge. That guarantees a
		// neighbour on the landing's continent exists for the Linked check below. First throws if
		// no passage qualifies.
		var passage = network.Passages.First(p => {
			var landingEdges = new List<RootEdge>();
			network.EdgesOf(p.Landing, landingEdges);
			return landingEdges.Any(e => e.Blockage != Blockage.Passage);
		});

		// With no session and an override network, the field works purely against the shared
		// network.
		var field = new RootField { Session = null };
		field.OverrideNetwork = network;

		Assert.False(field.IsOpen(passage.EdgeId), "edge should not be open before rooting");
		Assert.False(field.IsAttuned(passage.Landing), "landing should not be attuned before rooting");

		var edgesList = new List<RootEdge>();
		network.EdgesOf(passage.Landing, edgesList);
		var normalEdge = edgesList.First(e => e.Blockage != Blockage.Passage);
		var linkedNeighbor = normalEdge.Other(passage.Landing);

		// The neighbour is attuned and the edge to it opened before rooting. Once rooting attunes
		// the landing, Linked should then reach the neighbour through an open edge to an attuned
		// node.
		field.TestAttune(linkedNeighbor);
		field.TestOpen(normalEdge.Id);
		field.TestRoot(passage.Gate);

		Assert.True(field.IsOpen(passage.EdgeId), "edge should be open after rooting");
		Assert.True(field.IsAttuned(passage.Landing), "landing should be attuned after rooting");

		// Linked takes the field's IsOpen and IsAttuned as predicates, so it reflects this field's
		// state rather than anything stored in the network.
		var linked = network.Linked(passage.Landing, field.IsOpen, field.IsAttuned);
		Assert.True(linked.Contains(linkedNeighbor), "linked did not contain open-linked neighbor on landing's continent");

		field.Free();
	}

	private static void ServerRestoreRefusesPassage() {
		var (_, network) = LazyContinents.Value;
		var passage = network.Passages[0];
		// Only the gate's position is needed, to pass as the requester's position.
		network.TryGetNode(passage.Gate, out var gateNode);

		var field = new RootField { Session = null, OverrideNetwork = network };
		field.TestAttune(passage.Gate);

		// These sentinels differ from the expected Restore kind and edge id, so the asserts fail
		// if RequestRefused never fires.
		RootRequest refusedWhat = RootRequest.Attune;
		long refusedId = -1;
		field.RequestRefused += (what, id) => { refusedWhat = what; refusedId = id; };

		// A passage edge must not be restorable through the ordinary restore request, even with
		// the gate attuned. The field both returns false and raises RequestRefused with the edge
		// id.
		var result = field.ServerRestore(passage.EdgeId, passage.Gate, gateNode.Position, 1L);
		Assert.False(result, "ServerRestore should return false for passage edge");
		Assert.Equal(RootRequest.Restore, refusedWhat, "refused request kind was not Restore");
		Assert.Equal(passage.EdgeId, refusedId, "refused edge id mismatch");

		field.Free();
	}

	/// <summary>
	/// In chain mode ordinary edges start open with no TestOpen, and passage edges start closed.
	/// The count guards against the loop passing vacuously on a network with only passages.
	/// </summary>
	private static void NonPassageEdgesAreNoneAndBornOpen() {
		var (_, network) = LazyContinents.Value;
		var field = new RootField { Session = null };
		field.OverrideNetwork = network;

		int nonPassageCount = 0;
		foreach (var e in network.Edges) {
			if (e.Blockage == Blockage.Passage) {
				Assert.False(field.IsOpen(e.Id), $"passage edge {e.Id} should be closed initially");
			} else {
				Assert.Equal(Blockage.None, e.Blockage, $"non-passage edge {e.Id} must be Blockage.None");
				Assert.True(field.IsOpen(e.Id), $"non-passage edge {e.Id} must be born open without TestOpen");
				nonPassageCount++;
			}
		}
		Assert.True(nonPassageCount > 0, "continents network should have non-passage edges");

		// Rooting the gate still flips the passage open.
		var passage = network.Passages[0];
		Assert.False(field.IsOpen(passage.EdgeId), "passage edge must be closed before rooting gate");
		field.TestRoot(passage.Gate);
		Assert.True(field.IsOpen(passage.EdgeId), "passage edge must be open after rooting gate");

		field.Free();
	}

	/// <summary>
	/// Each of the 14 nodes needs a non-empty unlock cost. Every item in it must exist in the item
	/// database with a positive count.
	/// </summary>
	private static void UnlockCostsInChainMode() {
		var (_, network) = LazyContinents.Value;
		Assert.Equal(14, network.Nodes.Count, "continents network should have 14 nodes");

		foreach (var node in network.Nodes) {
			var cost = network.UnlockCostOf(node.Id);
			Assert.True(cost.Count > 0, $"unlock cost for node {node.Id} should be non-empty");
			foreach (var item in cost) {
				Assert.True(Zalteno.Core.Items.ItemDatabase.Has(item.Item), $"item '{item.Item}' in cost for node {node.Id} does not exist in ItemDatabase");
				Assert.True(item.Count > 0, $"count for item '{item.Item}' at node {node.Id} must be positive");
			}
		}

		// Heartland gate to Wildmark cost contains resonance_cell
		var gbPassage = network.Passages.First(p => p.ToContinent == "wildmark");
		Assert.True(network.UnlockCostOf(gbPassage.Gate).Any(c => c.Item == "resonance_cell"), "Heartland gate to Wildmark cost must contain resonance_cell");

		// Old world networks have empty costs
		Assert.True(WorldPreset.TryResolve("scandinavia", out var scandinavia), "scandinavia preset not found");
		var scandinaviaNetwork = RootNetwork.Build(new TerrainField(new WorldSeed(44), scandinavia));
		// A preset without layout is not chain mode, and all its unlock costs are empty.
		Assert.False(scandinaviaNetwork.IsChain, "scandinavia network should not be chain");
		foreach (var node in scandinaviaNetwork.Nodes) {
			Assert.Equal(0, scandinaviaNetwork.UnlockCostOf(node.Id).Count, $"scandinavia node {node.Id} must have empty unlock cost");
		}
	}

	private static void ChainModeHasTheSurgeAndRefusesLegacyRequests() {
		var (_, network) = LazyContinents.Value;
		var field = new RootField { Session = null };
		field.OverrideNetwork = network;
		Assert.True(field.IsChain, "continents network should be chain");

		// Refusals are recorded in order, so the count and index checked after each request line
		// up with the request that caused it.
		var refused = new List<(RootRequest what, long id)>();
		field.RequestRefused += (what, id) => refused.Add((what, id));

		var anyNode = network.Nodes[0];
		var anyEdge = network.Edges[0];

		// Refused because not every monolith is rooted
		Assert.False(field.ServerEnding(RootEnding.Wake, anyNode.Id, anyNode.Position, 1L), "ServerEnding should be refused before every node is rooted");
		Assert.Equal(1, refused.Count, "refused request");
		Assert.Equal(RootRequest.Ending, refused[0].what, "refused request");

		foreach (var node in network.Nodes) {
			field.TestAttune(node.Id);
		}
		// Every monolith awake is not enough: the passages between continents are still
		// shut, so the world is not whole yet - only attuned lands are reachable.
		Assert.False(field.IsWhole(), "IsWhole should wait for the passages between continents");
		// Opening every edge opens the passages too; the ordinary edges were already open. Only
		// then is IsWhole true. TestCheckWhole then moves the Surge to Pending, and
		// ServerBeginSurge moves it to Active.
		foreach (var edge in network.Edges) {
			field.TestOpen(edge.Id);
		}
		Assert.True(field.IsWhole(), "IsWhole once every monolith is awake and every passage open");
		field.TestCheckWhole();
		Assert.Equal(SurgeState.Pending, field.Surge, "a whole world of continents owes the Surge");
		Assert.True(field.ServerBeginSurge(), "the next night is the Surge in chain mode too");
		Assert.Equal(SurgeState.Active, field.Surge, "the Surge is under way");

		// The old network's requests get no answer any more.
		Assert.False(field.ServerAttune(anyNode.Id, anyNode.Position, 1L), "ServerAttune should be refused");
		Assert.Equal(2, refused.Count, "refused request");
		Assert.Equal(RootRequest.Attune, refused[1].what, "refused request");
		// An attune refusal reports the node's packed id, while the restore refusal below reports
		// the edge id.
		Assert.Equal(anyNode.Id.Packed, refused[1].id, "refused request");

		Assert.False(field.ServerRestore(anyEdge.Id, anyNode.Id, anyNode.Position, 1L), "ServerRestore should be refused");
		Assert.Equal(3, refused.Count, "refused request");
		Assert.Equal(RootRequest.Restore, refused[2].what, "refused request");
		Assert.Equal(anyEdge.Id, refused[2].id, "refused request");

		field.Free();
	}

	private static void ChainModeUnlockRule() {
		// Going by the messages, the arguments are: chain mode, already unlocked, already rooted,
		// standing at the node, and cost present. Only the combination true, false, false, true,
		// true allows an unlock. Each failing case flips exactly one of those five.
		Assert.True(RootField.CanUnlock(true, false, false, true, true), "expected true when all conditions are met");
		Assert.False(RootField.CanUnlock(false, false, false, true, true), "expected false when not chain");
		Assert.False(RootField.CanUnlock(true, true, false, true, true), "expected false when already unlocked");
		Assert.False(RootField.CanUnlock(true, false, true, true, true), "expected false when already rooted");
		Assert.False(RootField.CanUnlock(true, false, false, false, true), "expected false when not standing at node");
		Assert.False(RootField.CanUnlock(true, false, false, true, false), "expected false when cost is not present");
	}

	private static void UnlockWakesAndOpensPassageAllowsWalk() {
		var (_, network) = LazyContinents.Value;
		var passage = network.Passages[0];

		var field = new RootField { Session = null, OverrideNetwork = network };

		Assert.False(field.IsAttuned(passage.Gate), "gate should not be attuned initially");
		Assert.False(field.IsUnlocked(passage.Gate), "gate should not be unlocked initially");

		// Unlocking both unlocks and attunes the gate, but leaves the passage shut and the landing
		// asleep. Only rooting the gate opens the passage and attunes the landing, after which
		// Rootwalk works in both directions.
		field.TestUnlock(passage.Gate);
		Assert.True(field.IsAttuned(passage.Gate), "gate must be attuned after TestUnlock");
		Assert.True(field.IsUnlocked(passage.Gate), "gate must be unlocked after TestUnlock");

		Assert.False(field.IsOpen(passage.EdgeId), "passage edge must not be open before rooting gate");
		Assert.False(field.IsAttuned(passage.Landing), "landing must not be attuned before rooting gate");
		Assert.False(field.CanWalk(passage.Gate, passage.Landing), "cannot walk between gate and landing before rooting");

		field.TestRoot(passage.Gate);
		Assert.True(field.IsOpen(passage.EdgeId), "passage edge must be open after TestRoot");
		Assert.True(field.IsAttuned(passage.Landing), "landing must be attuned after TestRoot");
		Assert.True(field.CanWalk(passage.Gate, passage.Landing), "Rootwalk must be allowed from gate to landing");
		Assert.True(field.CanWalk(passage.Landing, passage.Gate), "Rootwalk must be allowed from landing to gate");

		field.Free();
	}

	private static void ChainModeSaveAndLoad() {
		var (_, network) = LazyContinents.Value;
		var passage = network.Passages[0];

		string tempDir = "user://selftest_roots_chain_save";
		var field = new RootField {
			Session = null,
			OverrideNetwork = network,
			OverrideStoreDirectory = tempDir
		};

		field.TestUnlock(passage.Gate);
		field.TestRoot(passage.Gate);
		// The first field saves and is freed before the second is made. Whatever the reloaded
		// field reports must therefore come from the store on disk.
		field.Save();
		field.Free();

		var fieldReloaded = new RootField {
			Session = null,
			OverrideNetwork = network,
			OverrideStoreDirectory = tempDir
		};
		fieldReloaded.Load();

		Assert.True(fieldReloaded.IsUnlocked(passage.Gate), "gate must remain unlocked on reload");
		Assert.True(fieldReloaded.IsRooted(passage.Gate), "gate must remain rooted on reload");
		Assert.True(fieldReloaded.IsOpen(passage.EdgeId), "passage must be open on reload");
		Assert.True(fieldReloaded.IsAttuned(passage.Landing), "landing must be attuned on reload");

		// After the checks, the store in the shared directory is overwritten with an empty capture
		// and saved, so a later run does not start from this test's rooted gate.
		var store = RootStore.LoadFrom(tempDir);
		// Reset the saved store
		store.Capture(new Dictionary<long, double>(), null, 0, null, null, 0, null, null, null, null);
		store.Save();

		fieldReloaded.Free();
	}

}
