using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.World.Roots;

// The world's single map, read out of the terrain rather than registered into it. Build it
// once, keep it for the world, and read it through the views below. The roots spanning a
// field are the edges of one graph, grown as a minimum spanning tree between the nodes and
// then thickened with a few more roots between near ones.
public sealed class RootNetwork
{
	// The fewest nodes the fallback fills the network up to.
	public const int MinNodes = 3;

	// The most distant a monolith can be from a root node for it to reach that root.
	public const float VentReach = 4.5f;

	// How many blockage kinds a root's blockage is drawn from when none is forced.
	public const int RandomBlockages = 5;

	// Nodes closer than this are not different places, so a root between them says nothing.
	private const float MinSpacing = 400f;

	// Seed for which blockage a root gets. A mixing value, independent of the world seed.
	private const int EdgeSeed = 0x524F54;

	private readonly List<RootNode> _nodes = new();
	private readonly List<RootEdge> _edges = new();
	private readonly List<RootPassage> _passages = new();
	private readonly Dictionary<long, IReadOnlyList<Zalteno.Core.World.Gen.ContinentLayout.ItemCost>> _unlockCosts = new();

	public IReadOnlyList<RootNode> Nodes => _nodes;

	public IReadOnlyList<RootEdge> Edges => _edges;

	public IReadOnlyList<RootPassage> Passages => _passages;

	// True when this network is a chain: it holds passages between continents.
	public bool IsChain => _passages.Count > 0;

	public IReadOnlyList<Zalteno.Core.World.Gen.ContinentLayout.ItemCost> UnlockCostOf(MonolithId id)
	{
		// A node with no passage site gets an empty list, never null.
		return _unlockCosts.TryGetValue(id.Packed, out var list) ? list : Array.Empty<Zalteno.Core.World.Gen.ContinentLayout.ItemCost>();
	}

	// True when gate has a passage. Out gives the passage so the player can find
	// the next continent's monolith.
	public bool TryPassageOf(MonolithId gate, out RootPassage passage)
	{
		foreach (var p in _passages)
		{
			if (p.Gate == gate)
			{
				passage = p;
				return true;
			}
		}

		passage = default;
		return false;
	}

	// True when this monolith is the LANDING end of a passage edge.
	public bool IsLanding(MonolithId node, out RootPassage passage)
	{
		foreach (var p in _passages)
		{
			if (p.Landing == node)
			{
				passage = p;
				return true;
			}
		}

		passage = default;
		return false;
	}

	// A node's index in Nodes, or -1 when it is not there.
	public int SlotOf(MonolithId id)
	{
		for (var i = 0; i < _nodes.Count; i++)
		{
			if (_nodes[i].Id == id)
			{
				return i;
			}
		}

		return -1;
	}

	public bool TryGetNode(MonolithId id, out RootNode node)
	{
		foreach (var candidate in _nodes)
		{
			if (candidate.Id == id)
			{
				node = candidate;
				return true;
			}
		}

		node = default;
		return false;
	}

	public bool TryGetEdge(long id, out RootEdge edge)
	{
		foreach (var candidate in _edges)
		{
			if (candidate.Id == id)
			{
				edge = candidate;
				return true;
			}
		}

		edge = default;
		return false;
	}

	// The roots touching a node, in either direction.
	public void EdgesOf(MonolithId node, List<RootEdge> into)
	{
		foreach (var edge in _edges)
		{
			if (edge.Touches(node))
			{
				into.Add(edge);
			}
		}
	}

	// The monoliths reachable from one node, against whatever state it is given:
	// `isOpen` over an edge and `isAttuned` over a node. Both are predicates, so this is a
	// query of a changing world and not a fact of the map. The start itself must be attuned,
	// or nothing is reached.
	public List<MonolithId> Linked(MonolithId from, Func<long, bool> isOpen, Func<MonolithId, bool> isAttuned)
	{
		// The start is marked visited before the search, so it is never in the result; reached
		// holds only other monoliths.
		var visited = new HashSet<long> { from.Packed };
		var frontier = new Queue<MonolithId>();
		var reached = new List<MonolithId>();
		if (!isAttuned(from))
		{
			return reached;
		}

		frontier.Enqueue(from);
		while (frontier.Count > 0)
		{
			var node = frontier.Dequeue();
			foreach (var edge in _edges)
			{
				// Every edge is scanned for each dequeued node, so the search costs nodes reached
				// times edges.
				if (!edge.Touches(node) || !isOpen(edge.Id))
				{
					continue;
				}

				var other = edge.Other(node);
				// Attunement is tested first, so an unattuned neighbour is never marked and is
				// tested again from each open edge.
				if (!isAttuned(other) || !visited.Add(other.Packed))
				{
					continue;
				}

				reached.Add(other);
				frontier.Enqueue(other);
			}
		}

		return reached;
	}

	// What it takes to clear one, in materials: each blockage has its own items, scaled
	// by the edge's length. Passages and open roots cost nothing.
	public static IReadOnlyList<RootCost> CostOf(RootEdge edge)
	{
		// Integer steps of 1500: length 1499 gives scale 1 and 3200 gives 3, so a Collapsed root
		// of 3200 costs 12 wood_log and 3 rope.
		var scale = 1 + (int)(edge.Length / 1500f);
		return edge.Blockage switch
		{
			Blockage.Collapsed => new RootCost[] { new("wood_log", 4 * scale), new("rope", scale) },
			Blockage.Dark => new RootCost[] { new("torch", 3 * scale) },
			Blockage.Flooded => new RootCost[] { new("fuel_can", scale) },
			Blockage.Severed => new RootCost[] { new("root_cable", 2 * scale) },
			Blockage.Passage => Array.Empty<RootCost>(),
			_ => Array.Empty<RootCost>()
		};
	}

	// How many nest sites an edge keeps: more for longer roots, at most eight.
	public static int NestSize(RootEdge edge)
	{
		// Lengths 0, 1500 and 3000 give 3, 5 and 7; from 4500 the raw 9 is capped to 8.
		return Math.Min(8, 3 + (int)(edge.Length / 1500f) * 2);
	}

	public static RootNetwork Build(TerrainField field)
	{
		var network = new RootNetwork();

		// Collect the pads that hold no monolith in two groups for the deep-node fallback.
		var mountainCandidates = new List<LandmarkFeature>();
		var plainCandidates = new List<LandmarkFeature>();
		foreach (var feature in field.Features.Enumerate(0f, 0f, field.Preset.WorldRadius))
		{
			if (feature is not LandmarkFeature pad)
			{
				continue;
			}

			// Pads that take a monolith become ordinary nodes (false); only the rest are kept as
			// fallback candidates.
			if (MonolithSites.TryPlace(pad, field.Height, out var placement))
			{
				network._nodes.Add(new RootNode(placement.Id, placement.Position, false));
			}
			else if (pad.Kind == LandmarkKind.MountainPad)
			{
				mountainCandidates.Add(pad);
			}
			else
			{
				plainCandidates.Add(pad);
			}
		}

		// Chain mode needs both passages and continents; if either is missing, the single-tree
		// build runs instead.
		if (field.Passages is not null && field.Continents is not null)
		{
			// Chain mode: every passage site (a gate or a landing) must stand on a
			// monolith node; unlock costs live on that node.
			foreach (var site in field.Passages.Sites)
			{
				var id = MonolithId.From(site.X, site.Z);
				// Every site is checked here, which is what lets the later TryGetNode calls for
				// gates and landings ignore their result.
				if (!network.TryGetNode(id, out _))
				{
					throw new InvalidOperationException($"Passage site at ({site.X}, {site.Z}) on continent '{site.Continent}' (opens: '{site.Opens}') has no monolith node.");
				}

				// Two sites on the same monolith leave the cost of the later one.
				network._unlockCosts[id.Packed] = site.Cost;
			}

			// Group the nodes by the continent nearest to them.
			var keyed = new Dictionary<string, List<int>>();
			for (int i = 0; i < network._nodes.Count; i++)
			{
				var node = network._nodes[i];
				var continent = field.Continents.Nearest((float)node.Position.X, (float)node.Position.Z);
				if (!keyed.TryGetValue(continent.Id, out var indices))
				{
					indices = new List<int>();
					keyed[continent.Id] = indices;
				}

				indices.Add(i);
			}

			// Join each continent's nodes with open roots, in the layout's continent order.
			foreach (var continent in field.Continents.Layout.Continents)
			{
				if (keyed.TryGetValue(continent.Id, out var group))
				{
					// Forcing None overrides the hashed blockage, so roots within a continent are
					// open, and only passages link continents.
					network.Join(group, Blockage.None);
				}
			}

			// For each gate, find the landing on the continent it opens (the last
			// non-gate site for that continent) and run a passage between them.
			var landingByContinent = new Dictionary<string, MonolithId>();
			foreach (var site in field.Passages.Sites)
			{
				if (!site.IsGate)
				{
					// A later non-gate site for the same continent replaces an earlier one, so the
					// last listed is the landing.
					landingByContinent[site.Continent] = MonolithId.From(site.X, site.Z);
				}
			}

			foreach (var site in field.Passages.Sites)
			{
				if (!site.IsGate)
				{
					continue;
				}

				var gateId = MonolithId.From(site.X, site.Z);
				if (!landingByContinent.TryGetValue(site.Opens, out var landingId))
				{
					throw new InvalidOperationException($"No landing site found for continent '{site.Opens}' opened by gate on '{site.Continent}'.");
				}

				network.TryGetNode(gateId, out var gateNode);
				network.TryGetNode(landingId, out var landingNode);
				var edgeId = EdgeId(gateId, landingId);
				var length = (float)new Vector2(gateNode.Position.X - landingNode.Position.X, gateNode.Position.Z - landingNode.Position.Z).Length();
				network._edges.Add(new RootEdge(edgeId, gateId, landingId, length, Blockage.Passage));
				network._passages.Add(new RootPassage(edgeId, gateId, landingId, site.Continent, site.Opens));
			}
		}
		else
		{
			// Legacy mode (no passages or no continents): the other pads fill in deep
			// nodes first, then mountain pads, and one spanning tree joins every node.
			network.AddDeepNodes(field, plainCandidates);
			// This runs only if plain pads could not reach MinNodes, because AddDeepNodes returns
			// once the count is met.
			network.AddDeepNodes(field, mountainCandidates);

			var all = new int[network._nodes.Count];
			for (var i = 0; i < all.Length; i++)
			{
				all[i] = i;
			}

			network.Join(all);
		}
		return network;
	}

	// Fill the network up to MinNodes from `pads` using farthest-point sampling, so the
	// spatial spread is maximised before the spanning tree runs.
	private void AddDeepNodes(TerrainField field, List<LandmarkFeature> pads)
	{
		if (_nodes.Count >= MinNodes)
		{
			return;
		}

		// Deterministic fallback: order by identifier before sampling.
		pads.Sort((a, b) =>
		{
			var ma = MonolithId.From(a.Centre.Item1, a.Centre.Item2);
			var mb = MonolithId.From(b.Centre.Item1, b.Centre.Item2);
			return ma.Packed.CompareTo(mb.Packed);
		});

		while (_nodes.Count < MinNodes)
		{
			LandmarkFeature best = null;
			var bestDist = -1f;
			foreach (var pad in pads)
			{
				var (padX, padZ) = pad.Centre;
				// Farthest-point: pick the candidate farthest from all existing nodes.
				// For the first filler node, the pad nearest the world origin wins.
				var dist = _nodes.Count == 0
					? (float)(1.0 / (1.0 + new Vector2(padX, padZ).Length()))
					: NearestNode(padX, padZ);
				// A pad already taken sits at distance 0 from its own node, so this check also
				// keeps it from being picked twice.
				if (_nodes.Count > 0 && dist < MinSpacing)
				{
					continue;
				}

				// Strict greater-than keeps the earliest pad in identifier order on a tie, so the
				// pick does not depend on enumeration order.
				if (dist > bestDist)
				{
					bestDist = dist;
					best = pad;
				}
			}

			// Every remaining pad is within MinSpacing of a node, and the network then stays below
			// MinNodes.
			if (best is null)
			{
				return;
			}

			var (px, pz) = best.Centre;
			_nodes.Add(new RootNode(MonolithId.From(px, pz), new Vector3(px, field.Height(px, pz), pz), true));
		}
	}

	private float NearestNode(float x, float z)
	{
		var nearest = float.MaxValue;
		foreach (var node in _nodes)
		{
			nearest = (float)Mathf.Min(nearest, new Vector2(node.Position.X - x, node.Position.Z - z).Length());
		}

		return nearest;
	}

	// Grow a minimum spanning tree over 'group' (node indices): connect the nearest
	// not-yet-connected node to the growing part, repeated until all are joined. Every
	// node ends up on at least one root.
	private void Join(IReadOnlyList<int> group, Blockage? blockage = null)
	{
		var size = group.Count;
		// With zero or one node there is nothing to join, and no root is added.
		if (size < 2)
		{
			return;
		}

		var connected = new bool[size];
		var ids = new HashSet<long>();
		// The tree grows from the group's first entry; each step scans every in-out pair.
		connected[0] = true;
		for (var step = 1; step < size; step++)
		{
			// Connect the closest pair with one end in and one end out.
			int bestFrom = -1, bestTo = -1;
			var bestDist = float.MaxValue;
			for (var i = 0; i < size; i++)
			{
				if (!connected[i])
				{
					continue;
				}

				for (var j = 0; j < size; j++)
				{
					if (connected[j])
					{
						continue;
					}

					var dist = Distance(group[i], group[j]);
					if (dist < bestDist)
					{
						bestDist = dist;
						bestFrom = i;
						bestTo = j;
					}
				}
			}

			connected[bestTo] = true;
			ids.Add(AddEdge(group[bestFrom], group[bestTo], blockage));
		}

		// Thicken with up to two more roots between the closest pairs the tree did not
		// already join, which gives a root somewhere else to go.
		var extra = size >= 5 ? 2 : size >= 3 ? 1 : 0;
		// Extra roots: 2 nodes give none, 3 or 4 give one, 5 or more give two. With 3 nodes the
		// tree uses two pairs, which leaves exactly the third.
		var candidates = new List<(float d, int a, int b)>();
		for (var i = 0; i < size; i++)
		{
			for (var j = i + 1; j < size; j++)
			{
				if (!ids.Contains(EdgeId(_nodes[group[i]].Id, _nodes[group[j]].Id)))
				{
					candidates.Add((Distance(group[i], group[j]), group[i], group[j]));
				}
			}
		}

		candidates.Sort((x, y) => x.d.CompareTo(y.d));
		for (var i = 0; i < extra && i < candidates.Count; i++)
		{
			AddEdge(candidates[i].a, candidates[i].b, blockage);
		}
	}

	private float Distance(int a, int b)
	{
		return (float)new Vector2(_nodes[a].Position.X - _nodes[b].Position.X, _nodes[a].Position.Z - _nodes[b].Position.Z).Length();
	}

	private long AddEdge(int a, int b, Blockage? blockage = null)
	{
		var idA = _nodes[a].Id;
		var idB = _nodes[b].Id;
		// The hash below takes bits 0–30 and 31–61 of this id as two non-negative ints; bits 62
		// and 63 do not take part.
		var id = EdgeId(idA, idB);
		// A forced blockage wins; otherwise the blockage is fixed here from the edge's
		// identifier, so it is the same from every side and never changes.
		var type = (Blockage)(WorldSeed.Hash(EdgeSeed, (int)(id & 0x7FFFFFFF), (int)((id >> 31) & 0x7FFFFFFF)) % RandomBlockages);
		var resolved = blockage ?? type;
		_edges.Add(new RootEdge(id, idA, idB, Distance(a, b), resolved));
		return id;
	}

	// Identifier, not slot: the same pair of nodes always gives the same edge id,
	// whichever order they are passed in.
	public static long EdgeId(MonolithId a, MonolithId b)
	{
		var low = Math.Min(a.Packed, b.Packed);
		var high = Math.Max(a.Packed, b.Packed);
		// A large odd constant spreads the low identifier before the high one is mixed in.
		return (low * unchecked((long)0x9E3779B97F4A7C15u)) ^ high;
	}
}
