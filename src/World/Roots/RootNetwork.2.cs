/*
 * Builds a graph of root nodes from the terrain's landmark features and keeps per-world root state
 * in a JSON file. Build looks at every landmark within the world radius and turns each placeable
 * monolith site into a surface node. If there are fewer than MinNodes, it adds deep nodes from the
 * other pads, then Join links the nodes with a minimum spanning tree plus a few short extra edges.
 * Each edge gets a blockage drawn deterministically from its id. RootStore holds the attuned
 * times, open ids, rooted hashes, surge, ending and a cache array; it loads them from roots.json,
 * Capture replaces them all, and Save writes or deletes the file.
 */
using System;
using System.Collections.Generic;
using GC = Godot.Collections;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Landmarks;
namespace Zalteno.Core.World.Roots;
public readonly record struct RootNode(MonolithId Id, Vector3 Position, bool IsDeep)
{
	/// <summary>
	/// Deep nodes use VentReach; surface nodes use a fixed 15.8.
	/// </summary>
	public float Reach => IsDeep ? RootNetwork.VentReach : 15.8f;
}
public readonly record struct RootCost(string ItemId, int Count);
public readonly record struct RootEdge(
	long Id,
	MonolithId A,
	MonolithId B,
	float Length,
	Blockage Blockage)
{
	/// <summary>
	/// Any id other than A returns A, so callers must pass one of the edge's two ends.
	/// </summary>
	public MonolithId Other(MonolithId from) => from == A ? B : A;
	public bool Touches(MonolithId node) => A == node || B == node;
}
public sealed class RootNetwork
{
	public const int MinNodes = 3;
	public const float VentReach = 4.5f;
	const float MinSpacing = 400f;
	const int EdgeSeed = 0x524F54;
	readonly List<RootNode> _nodes = new List<RootNode>();

	readonly List<RootEdge> _edges = new List<RootEdge>();

	public IReadOnlyList<RootNode> Nodes => _nodes;
	public IReadOnlyList<RootEdge> Edges => _edges;
	/// <summary>
	/// A linear scan that returns the first node with a matching id.
	/// </summary>
	public bool TryGetNode(MonolithId id, out RootNode node)
	{
		foreach (var candidate in _nodes)
		{
			if (candidate.Id != id) continue;
			node = candidate;
			return true;
		}
		node = default;
		return false;
	}

	public bool TryGetEdge(long id, out RootEdge edge)
	{
		foreach (var candidate in _edges)
		{
			if (candidate.Id != id) continue;
			edge = candidate;
			return true;
		}
		edge = default;
		return false;
	}
	/// <summary>
	/// Appends to the caller's list without clearing it, so a reused buffer must be cleared first.
	/// </summary>
	public void EdgesOf(MonolithId node, List<RootEdge> into)
	{
		foreach (var edge in _edges)
			if (edge.Touches(node)) into.Add(edge);
	}
	/// <summary>
	/// A breadth-first search that crosses only edges isOpen accepts and visits only nodes
	/// isAttuned accepts. The start node is left out of the result, and the result is empty when
	/// the start is not attuned. For example, with A-B open and B-C closed, a search from A returns
	/// [B].
	/// </summary>
	public List<MonolithId> Linked(MonolithId from, Func<long, bool> isOpen, Func<MonolithId, bool> isAttuned)
	{
		var seen = new HashSet<long> { from.Packed };
		var frontier = new Queue<MonolithId>();
		var reached = new List<MonolithId>();
		if (!isAttuned(from)) return reached;
		frontier.Enqueue(from);
		while (frontier.Count > 0)
		{
			var here = frontier.Dequeue();
			foreach (var edge in _edges)
			{
				if (!edge.Touches(here) || !isOpen(edge.Id)) continue;
				var other = edge.Other(here);
				if (!isAttuned(other) || !seen.Add(other.Packed)) continue;
				reached.Add(other);
				frontier.Enqueue(other);
			}
		}
		return reached;
	}
	/// <summary>
	/// The scale steps up once every 1500 units: a length of 3200 gives scale 3, so a Collapsed
	/// edge costs 12 wood_log and 3 rope. Any other blockage value costs nothing.
	/// </summary>
	public static IReadOnlyList<RootCost> CostOf(RootEdge edge)
	{
		var scale = 1 + (int)(edge.Length / 1500f);
		return edge.Blockage switch
		{
			Blockage.Collapsed => new[] {
				new RootCost("wood_log", 4 * scale),
				new RootCost("rope", scale),
			},
			Blockage.Dark => new[] { new RootCost("torch", 3 * scale) },
			Blockage.Flooded => new[] { new RootCost("fuel_can", scale) },
			Blockage.Severed => new[] { new RootCost("root_cable", 2 * scale) },
			_ => Array.Empty<RootCost>(),
		};
	}
	/// <summary>
	/// A length of 3200 gives 3 + 2*2 = 7. At a length of 4500 the formula gives 9, which is capped
	/// at 8.
	/// </summary>
	public static int NestSize(RootEdge edge) => Math.Min(8, 3 + (int)(edge.Length / 1500f) * 2);
	public static RootNetwork Build(TerrainField field)
	{
		var roots = new RootNetwork();
		var deepPads = new List<LandmarkFeature>();
		var extraPads = new List<LandmarkFeature>();
		foreach (var feature in field.Features.Enumerate(0f, 0f, field.Preset.WorldRadius))
		{
			if (feature is not LandmarkFeature landmark) continue;
			if (MonolithSites.TryPlace(landmark, field.Height, out var site))
				roots._nodes.Add(new RootNode(site.Id, site.Position, false));
			else if (landmark.Kind == LandmarkKind.Trainyard)
				extraPads.Add(landmark);
			else
				deepPads.Add(landmark);
		}
		// Non-trainyard pads are tried first; trainyards are used only if the count is still below
		// MinNodes.
		roots.AddDeepNodes(field, deepPads);
		roots.AddDeepNodes(field, extraPads);
		roots.Join();
		return roots;
	}
	void AddDeepNodes(TerrainField field, List<LandmarkFeature> pads)
	{
		if (_nodes.Count >= MinNodes) return;
		// Sorting by packed id fixes the order of the pads. Because the score must be strictly
		// greater, the earliest pad wins a tie, so the same terrain always picks the same pads.
		pads.Sort((a, b) => {
			var ka = MonolithId.From(a.Centre.Item1, a.Centre.Item2).Packed;
			return ka.CompareTo(MonolithId.From(b.Centre.Item1, b.Centre.Item2).Packed);
		});
		while (_nodes.Count < MinNodes)
		{
			LandmarkFeature best = null;
			var bestScore = -1f;
			foreach (var candidate in pads)
			{
				var (x, z) = candidate.Centre;
				// With no nodes yet, the pad nearest the world origin scores highest. After that,
				// each pad scores the distance to its nearest node, and the farthest pad at least
				// MinSpacing away wins. A pad already picked scores 0 and is skipped.
				var score = _nodes.Count == 0
					? 1f / (1f + new Vector2(x, z).Length())
					: NearestNode(x, z);
				if (_nodes.Count > 0 && score < MinSpacing) continue;
				if (score > bestScore) { bestScore = score; best = candidate; }
			}
			// No eligible pad is left, so the network stays below MinNodes.
			if (best == null) return;
			var (cx, cz) = best.Centre;
			_nodes.Add(new RootNode(MonolithId.From(cx, cz), new Vector3(cx, field.Height(cx, cz), cz), true));
		}
	}
	float NearestNode(float x, float z)
	{
		var best = float.MaxValue;
		foreach (var node in _nodes)
			best = Mathf.Min(best, new Vector2(node.Position.X - x, node.Position.Z - z).Length());
		return best;
	}
	/// <summary>
	/// Prim's algorithm, grown from node 0 by repeatedly adding the shortest edge from the tree to
	/// a node outside it. Each round scans every pair of nodes, so the cost grows with the cube of
	/// the node count.
	/// </summary>
	void Join()
	{
		var n = _nodes.Count;
		if (n < 2) return;
		var inTree = new bool[n];
		var have = new HashSet<long>();
		inTree[0] = true;
		for (var added = 1; added < n; added++)
		{
			var fromBest = -1;
			var toBest = -1;
			var best = float.MaxValue;
			for (var a = 0; a < n; a++)
			{
				if (!inTree[a]) continue;
				for (var b = 0; b < n; b++)
				{
					if (inTree[b]) continue;
					var dist = Distance(a, b);
					if (dist >= best) continue;
					best = dist;
					fromBest = a;
					toBest = b;
				}
			}
			inTree[toBest] = true;
			have.Add(AddEdge(fromBest, toBest));
		}
		// Five or more nodes get two extra edges, three or four get one, and two get none. The
		// extras are the shortest pairs not already in the tree, which creates loops.
		var extras = n >= 5 ? 2 : n >= 3 ? 1 : 0;
		var candidates = new List<(float Dist, int A, int B)>();
		for (var a = 0; a < n; a++)
			for (var b = a + 1; b < n; b++)
			{
				if (have.Contains(EdgeId(_nodes[a].Id, _nodes[b].Id))) continue;
				candidates.Add((Distance(a, b), a, b));
			}
		candidates.Sort((x, y) => x.Dist.CompareTo(y.Dist));
		for (var i = 0; i < extras && i < candidates.Count; i++)
			AddEdge(candidates[i].A, candidates[i].B);
	}
	/// <summary>
	/// The distance is measured in the horizontal XZ plane; height is ignored.
	/// </summary>
	float Distance(int a, int b)
	{
		var dx = _nodes[a].Position.X - _nodes[b].Position.X;
		var dz = _nodes[a].Position.Z - _nodes[b].Position.Z;
		return new Vector2(dx, dz).Length();
	}
	long AddEdge(int a, int b)
	{
		var an = _nodes[a].Id;
		var bn = _nodes[b].Id;
		var id = EdgeId(an, bn);
		// The 64-bit id is split into two 31-bit halves to feed the hash. The blockage is the hash
		// modulo the number of Blockage values, so a given pair of nodes always gets the same
		// blockage.
		var lo = (int)(id & 0x7fffffff);
		var hi = (int)((id >> 31) & 0x7fffffff);
		var blockage = (Blockage)(int)(WorldSeed.Hash(EdgeSeed, lo, hi) % (uint)Enum.GetValues<Blockage>().Length);
		_edges.Add(new RootEdge(id, an, bn, Distance(a, b), blockage));
		return id;
	}
	/// <summary>
	/// The ends are ordered by min and max, so EdgeId(a, b) equals EdgeId(b, a). The multiplication
	/// may wrap around.
	/// </summary>
	public static long EdgeId(MonolithId a, MonolithId b)
	{
		var low = Math.Min(a.Packed, b.Packed);
		var high = Math.Max(a.Packed, b.Packed);
		return (low * unchecked((long)0x9e3779b97f4a7c15)) ^ high;
	}
}
public sealed class RootStore
{
	const int Format = 1;
	const string FileName = "roots.json";
	readonly Dictionary<long, double> _attuned = new Dictionary<long, double>();
	readonly HashSet<long> _open = new HashSet<long>();
	readonly HashSet<long> _rooted = new HashSet<long>();
	string _directory = string.Empty;
	bool _dirty;
	public IReadOnlyDictionary<long, double> Attuned => _attuned;
	public IReadOnlyCollection<long> Open => _open;
	public int Surge { get; private set; }
	public IReadOnlyCollection<long> Rooted => _rooted;
	public int Ending { get; private set; }
	/// <summary>
	/// Hashes are written as strings because JSON numbers are read back as doubles and would lose
	/// the precision of 64-bit values.
	/// </summary>
	Godot.Collections.Array RootedAsText()
	{
		var stored = new GC.Array();
		foreach (var hash in _rooted) stored.Add(hash.ToString());
		return stored;
	}
	public GC.Array Cache { get; private set; } = new GC.Array();
	/// <summary>
	/// An empty cache, or one without any nested array, counts as no cache.
	/// </summary>
	bool HasCache => Cache.Count > 0 && HasStoredItems(Cache);
	static bool HasStoredItems(GC.Array cache)
	{
		foreach (var entry in cache)
			if (entry.VariantType == Godot.Variant.Type.Array) return true;
		return false;
	}
	/// <summary>
	/// A missing file, a file that is not a dictionary, or a file with the wrong format yields an
	/// empty store. The directory is still set, so a later Save can write. Entries with unparsable
	/// ids are skipped.
	/// </summary>
	public static RootStore LoadFrom(string directory)
	{
		var store = new RootStore { _directory = directory };
		var path = directory + "/" + FileName;
		if (!FileAccess.FileExists(path)) return store;
		var parsed = Json.ParseString(FileAccess.GetFileAsString(path));
		if (parsed.VariantType != Godot.Variant.Type.Dictionary)
		{
			GD.PrintErr($"RootStore: {path} is not a roots file; ignoring it.");
			return store;
		}
		var dict = parsed.AsGodotDictionary();
		// JSON numbers parse as doubles, so the format is read as a double and truncated.
		if (!dict.TryGetValue("format", out var format) || (int)format.AsDouble() != Format)
		{
			GD.PrintErr($"RootStore: {path} is not format {Format}; ignoring it.");
			return store;
		}
		if (dict.TryGetValue("attuned", out var attuned) && attuned.VariantType == Godot.Variant.Type.Array)
			foreach (var entry in attuned.AsGodotArray())
			{
				if (entry.VariantType != Godot.Variant.Type.Dictionary) continue;
				var d = entry.AsGodotDictionary();
				if (!d.TryGetValue("id", out var id) || !d.TryGetValue("at", out var at) || !long.TryParse(id.AsString(), out var hash)) continue;
				store._attuned[hash] = at.AsDouble();
			}
		if (dict.TryGetValue("surge", out var surge)) store.Surge = (int)surge.AsDouble();
		if (dict.TryGetValue("cache", out var cache) && cache.VariantType == Godot.Variant.Type.Array)
			store.Cache = (GC.Array)cache;
		if (dict.TryGetValue("ending", out var ending)) store.Ending = (int)ending.AsDouble();
		if (dict.TryGetValue("rooted", out var rooted) && rooted.VariantType == Godot.Variant.Type.Array)
			foreach (var seen in rooted.AsGodotArray())
				if (long.TryParse(seen.AsString(), out var hash)) store._rooted.Add(hash);
		if (dict.TryGetValue("open", out var open) && open.VariantType == Godot.Variant.Type.Array)
			foreach (var vent in open.AsGodotArray())
				if (long.TryParse(vent.AsString(), out var hash)) store._open.Add(hash);
		return store;
	}
	/// <summary>
	/// Replaces all state at once; any argument left out resets that field to zero or empty. The
	/// store is marked dirty so the next Save writes.
	/// </summary>
	public void Capture(IReadOnlyDictionary<long, double> attuned, IReadOnlyCollection<long> open = null, int surge = 0, GC.Array cache = null, IReadOnlyCollection<long> rooted = null, int ending = 0)
	{
		_attuned.Clear();
		foreach (var (hash, time) in attuned) _attuned[hash] = time;
		Surge = surge;
		Cache = cache ?? new GC.Array();
		Ending = ending;
		_rooted.Clear();
		if (rooted != null) _rooted.UnionWith(rooted);
		_open.Clear();
		if (open != null) _open.UnionWith(open);
		_dirty = true;
	}
	/// <summary>
	/// Returns false if nothing has changed since the last load or save, if no directory is set, or
	/// if the directory or file cannot be opened. Returns true after writing or deleting the file.
	/// </summary>
	public bool Save()
	{
		if (!_dirty || _directory.Length == 0) return false;
		var path = _directory + "/" + FileName;
		// When every field is empty, the file is deleted rather than written as an empty record.
		if (_attuned.Count == 0 && _open.Count == 0 && Surge == 0 && !HasCache && _rooted.Count == 0 && Ending == 0)
		{
			if (FileAccess.FileExists(path))
				DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
			_dirty = false;
			return true;
		}
		if (!UserPaths.Ensure(_directory)) return false;
		var attuned = new GC.Array();
		foreach (var (hash, time) in _attuned)
			attuned.Add(new GC.Dictionary { ["id"] = hash.ToString(), ["at"] = time });
		using var file = FileAccess.Open(path, FileAccess.ModeFlags.Write);
		if (file == null)
		{
			GD.PrintErr("RootStore: cannot write " + path + ".");
			return false;
		}
		var opened = new GC.Array();
		foreach (var hash in _open) opened.Add(hash.ToString());
		var stored = new GC.Dictionary {
			["format"] = Format,
			["attuned"] = attuned,
			["open"] = opened,
			["surge"] = Surge,
			["rooted"] = RootedAsText(),
			["cache"] = HasCache ? Cache : new GC.Array(),
			["ending"] = Ending,
		};
		file.StoreString(Json.Stringify(stored, "", true, false));
		_dirty = false;
		return true;
	}
}
