/*
 * Builds an archipelago world from a seed, then scans settlement piece models, a sample of
 * buildings and every furniture kind for coplanar, overlapping, same-facing triangles. Each source
 * turns its meshes into triangles through AddMesh, and each triangle carries an index into a
 * parallel list of part names. Find pairs these triangles with a sweep along X, after Buried has
 * dropped triangles that an opposite-facing face fully covers. Part meshes are cached in Parts
 * across Model and Building calls until Release disposes them. Run returns 1 if it found any
 * fight, otherwise 0.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.World.Furniture;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Towns;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// Settlement coplanarity and faces-overlap scan.
/// </summary>
public static partial class ZFightCheck {
	/// <summary>
	/// Distance in metres (4 mm) used both as the allowed gap between two triangle planes and as
	/// padding on every bounding-box overlap test.
	/// </summary>
	public const float PlaneTolerance = 0.004f;

	/// <summary>
	/// A group in Find whose summed overlap is below this is dropped; 0.0004 m² is a 2 cm by 2 cm
	/// patch.
	/// </summary>
	public const float MinArea = 0.0004f;

	public const float EdgeMargin = 3e-3f;

	/// <summary>
	/// When the flag is absent, returns false and leaves exitCode at 0; otherwise runs the scan and
	/// hands back its exit code.
	/// </summary>
	public static bool TryRun(string[] args, int seed, out int exitCode) {
		exitCode = 0;
		if (!args.Contains("--zfightcheck")) {
			return false;
		}
		exitCode = Run(seed);
		return true;
	}

	private static int Run(int seed) {
		var field = new TerrainField(
			new WorldSeed(seed),
			WorldPreset.Resolve("archipelago"),
			worldFaces: true,
			buildingInteriors: true);
		IReadOnlyList<SettlementBuilding> buildings = field.Civil.Buildings;
		GD.Print($"[zfight] seed {seed}: {buildings.Count} buildings");
		int fights = 0;
		// Prints the bounds of up to three parts for each distinct piece id, in the frame given by
		// each part's own transform.
		foreach (string id in buildings.SelectMany(b => b.Pieces).Select(p => p.Piece).Distinct().Order(StringComparer.Ordinal)) {
			var parts = SettlementStructures.PartsOf(id);
			if (parts == null) {
				continue;
			}
			foreach ((Mesh mesh, Transform3D at, bool pane) in parts.Take(3)) {
				Aabb lid = at * mesh.GetAabb();
				GD.Print($"[zfight] piece {id}{(pane ? " (pane)" : "")}: " +
					$"{lid.Position.X:0.000}..{lid.End.X:0.000} x " +
					$"{lid.Position.Y:0.000}..{lid.End.Y:0.000} x " +
					$"{lid.Position.Z:0.000}..{lid.End.Z:0.000}");
			}
		}
		// Ordinal ordering keeps the report order the same from run to run for a given seed.
		foreach (string id in buildings.SelectMany(b => b.Pieces).Select(p => p.Piece).Distinct().Order(StringComparer.Ordinal)) {
			Dictionary<string, Fight> found = Model(id);
			fights += found.Count;
			GD.Print(found.Count == 0
				? $"[zfight] model {id}: clean"
				: $"[zfight] model {id}: {found.Count} fighting surface(s)");
			foreach (var fight in found.Values.OrderByDescending(f => f.Area)) {
				GD.Print($"[zfight]     {fight.What}: {fight.Count} tris, {fight.Area:0.0000} m2, e.g. {fight.Example}");
			}
		}
		foreach (SettlementBuilding b in Sample(buildings)) {
			Dictionary<string, Fight> found = Building(b);
			fights += found.Count;
			string label = $"{b.Type} #{b.Id} ({b.Width:0}x{b.Depth:0}, {b.Pieces.Length} pieces)";
			if (found.Count == 0) {
				GD.Print($"[zfight] {label}: clean");
				continue;
			}
			GD.Print($"[zfight] {label}: {found.Count} fighting pair(s)");
			foreach (var fight in found.Values.OrderByDescending(f => f.Area)) {
				GD.Print($"[zfight]     {fight.What}: {fight.Count} tris, {fight.Area:0.000} m2, " +
					$"gap {fight.WorstGap * 1000f:0.0} mm, e.g. local {fight.Example}");
			}
		}
		foreach (FurnitureKind kind in Enum.GetValues<FurnitureKind>()) {
			Dictionary<string, Fight> found = Furniture(kind);
			fights += found.Count;
			GD.Print(found.Count == 0
				? $"[zfight] furniture {kind}: clean"
				: $"[zfight] furniture {kind}: {found.Count} fighting pair(s)");
			foreach (var fight in found.Values.OrderByDescending(f => f.Area)) {
				GD.Print($"[zfight]     {fight.What}: {fight.Count} tris, {fight.Area:0.000} m2, " +
					$"gap {fight.WorstGap * 1000f:0.0} mm, e.g. {fight.Example}");
			}
		}
		// Runs only after every Model and Building call, since both of them read meshes from
		// Parts.
		Release();
		GD.Print(fights == 0
			? "[zfight] OK: no coplanar faces"
			: $"[zfight] {fights} fighting pair(s)");
		return fights == 0 ? 0 : 1;
	}

	/// <summary>
	/// Buildings share a group when they match on type, width, depth and piece count divided by 40.
	/// For example, 39 pieces falls in bucket 0 and 40 pieces in bucket 1. The first `each`
	/// buildings of every group are kept, then ordered by type and id.
	/// </summary>
	public static IEnumerable<SettlementBuilding> Sample(IReadOnlyList<SettlementBuilding> buildings, int each = 2) {
		return buildings.GroupBy(b => (b.Type, b.Width, b.Depth, Size: b.Pieces.Length / 40))
			.SelectMany(g => g.Take(each))
			.OrderBy(b => b.Type, StringComparer.Ordinal)
			.ThenBy(b => b.Id);
	}

	/// <summary>
	/// Maps a piece id to its part list. A null value records that PartsOf returned null, so that
	/// lookup is not made again.
	/// </summary>
	private static readonly Dictionary<string, List<(Mesh Mesh, Transform3D At, bool Owner)>> Parts = new();

	public static void Release() {
		foreach (var part in Parts.Values.SelectMany(parts => parts ?? new())) {
			part.Mesh.Dispose();
		}
		Parts.Clear();
	}

	/// <summary>
	/// Builds one placement of the kind and walks the node tree it yields. Only boxes at different
	/// nodes are compared with each other.
	/// </summary>
	public static Dictionary<string, Fight> Furniture(FurnitureKind kind) {
		var pieces = new FurniturePlacement(0, kind, "test", 0f, 0f, 0f, 0f, 1f);
		var compartments = new List<FurnitureCompartment>();
		Node3D art = FurnitureArt.Build(1, pieces, interior: true, _ => false, compartments);
		var tris = new List<Tri>();
		var names = new List<string>();
		void Walk(Node node, Transform3D above) {
			foreach (Node child in node.GetChildren()) {
				if (child is not Node3D node3d) {
					continue;
				}
				Transform3D world = above * node3d.Transform;
				// Only box meshes add triangles, but every Node3D is still descended into,
				// carrying the accumulated transform.
				if (child is MeshInstance3D { Mesh: BoxMesh box }) {
					names.Add($"box{box.Size.X:0.00}x{box.Size.Y:0.00}x{box.Size.Z:0.00}" +
						$"@{world.Origin.X:0.00},{world.Origin.Y:0.00},{world.Origin.Z:0.00}");
					// The owner is the index of the name just added, so Find can print the part's
					// name.
					AddMesh(tris, box, world, names.Count - 1);
				}
				Walk(node3d, world);
			}
		}
		Walk(art, Transform3D.Identity);
		art.Free();
		return Find(tris, names);
	}

	/// <summary>
	/// Reports overlaps between parts of one piece and also within a single part, in the piece's
	/// own frame.
	/// </summary>
	public static Dictionary<string, Fight> Model(string id) {
		var tris = new List<Tri>();
		var names = new List<string>();
		if (!Parts.TryGetValue(id, out List<(Mesh Mesh, Transform3D At, bool Owner)>? parts)) {
			parts = SettlementStructures.PartsOf(id);
			Parts[id] = parts;
		}
		if (parts != null) {
			for (int i = 0; i < parts.Count; i++) {
				names.Add($"{id}.{parts[i].Mesh.ResourceName}{i}");
				AddMesh(tris, parts[i].Mesh, parts[i].At, names.Count - 1);
			}
		}
		// Find sorts its list in place, so the same-part pass gets a copy. The cross-part results
		// are merged in after it and win on an equal key.
		var found = Find(tris.ToList(), names, sameOwner: true);
		foreach (var (key, fight) in Find(tris, names)) {
			found[key] = fight;
		}
		return found;
	}

	public static Dictionary<string, Fight> Building(SettlementBuilding building) {
		var tris = new List<Tri>();
		var names = new List<string>();
		var cache = Parts;
		// The columns are right, up and forward. A forward of (0, 1) gives the identity basis.
		var frame = new Basis(new Vector3(building.ForwardZ, 0, -building.ForwardX),
			Vector3.Up, new Vector3(building.ForwardX, 0, building.ForwardZ));
		// The inverse moves triangles into building-local space, which is why the report says
		// "local".
		Transform3D place = new Transform3D(frame,
			new Vector3(building.X, building.FloorY, building.Z)).AffineInverse();
		foreach (var piece in building.Pieces) {
			if (!cache.TryGetValue(piece.Piece, out var parts)) {
				parts = SettlementStructures.PartsOf(piece.Piece);
				cache[piece.Piece] = parts;
			}
			if (parts == null) {
				continue;
			}
			Transform3D placement = place * SettlementStructures.Placement(piece, mirror: true);
			for (int i = 0; i < parts.Count; i++) {
				names.Add($"{piece.Piece}.{parts[i].Mesh.ResourceName}{i}");
				AddMesh(tris, parts[i].Mesh, placement * parts[i].At, names.Count - 1);
			}
		}
		return Find(tris, names);
	}

	/// <summary>`GetFaces()` hands back three vertices per triangle in the
	/// mesh's own space - index buffers, if present, are expanded - so this
	/// is the same triangle list the rasterizer sees.</summary>
	public static void AddMesh(List<Tri> into, Mesh mesh, Transform3D at, int owner) {
		Vector3[] faces = mesh.GetFaces();
		// The i + 2 bound ignores a trailing incomplete triangle.
		for (int i = 0; i + 2 < faces.Length; i += 3) {
			Vector3 a = at * faces[i];
			Vector3 b = at * faces[i + 1];
			Vector3 c = at * faces[i + 2];
			Vector3 cross = (b - a).Cross(c - a);
			float length = cross.Length();
			// The cross product's length is twice the triangle's area, so triangles under about
			// 5e-7 m² are skipped as degenerate.
			if (length < 1e-6f) {
				continue;
			}
			cross /= length;
			var box = new Aabb(a, Vector3.Zero).Expand(b).Expand(c);
			// Stores the unit normal and the plane offset D = N·A, so the distance of any point P
			// from the plane is |N·P - D|.
			into.Add(new Tri(a, b, c, cross, cross.Dot(a), owner, box));
		}
	}

	public readonly record struct Tri(Vector3 A, Vector3 B, Vector3 C,
		Vector3 N, float D, int Owner, Aabb Box);

	/// <summary>Every coplanar overlapping pair, grouped by the pair of parts
	/// that meet.</summary>
	public static Dictionary<string, Fight> Find(List<Tri> tris, IReadOnlyList<string> names,
			bool sameOwner = false) {
		var found = new Dictionary<string, Fight>();
		// Sorting by minimum X lets both sweeps stop as soon as a later triangle starts beyond p's
		// maximum X plus the tolerance. Buried relies on the same order, so its flags line up with
		// these indices.
		tris.Sort((p, q) => p.Box.Position.X.CompareTo(q.Box.Position.X));
		bool[] buried = Buried(tris);
		for (int i = 0; i < tris.Count; i++) {
			Tri p = tris[i];
			float reach = p.Box.End.X + PlaneTolerance;
			for (int j = i + 1; j < tris.Count && tris[j].Box.Position.X <= reach; j++) {
				Tri q = tris[j];
				// This parses as (q.Owner == p.Owner) != sameOwner. By default it skips pairs from
				// the same part, and with sameOwner set it skips pairs from different parts.
				if (q.Owner == p.Owner != sameOwner || buried[i] || buried[j]) {
					continue;
				}
				// The boxes must overlap in Y and Z within the tolerance, and the normals must
				// face the same way within about 1.8 degrees.
				if (q.Box.Position.Y > p.Box.End.Y + PlaneTolerance
					|| q.Box.End.Y < p.Box.Position.Y - PlaneTolerance
					|| q.Box.Position.Z > p.Box.End.Z + PlaneTolerance
					|| q.Box.End.Z < p.Box.Position.Z - PlaneTolerance
					|| p.N.Dot(q.N) < 0.9995f) {
					continue;
				}
				// Only q's first vertex is measured against p's plane. The normal test above
				// already bounds the tilt between the two planes.
				float planeGap = MathF.Abs(p.N.Dot(q.A) - p.D);
				if (planeGap > PlaneTolerance) {
					continue;
				}
				float area = OverlapArea(p, q);
				if (area < 1e-6f) {
					continue;
				}
				string a = names[p.Owner], b = names[q.Owner];
				// The names are ordered, so a pair is counted under one key whichever triangle
				// comes first.
				string key = string.CompareOrdinal(a, b) < 0 ? $"{a} vs {b}" : $"{b} vs {a}";
				if (!found.TryGetValue(key, out Fight? fight)) {
					// The example point is the centroid of the first triangle that fought in this
					// group.
					fight = new Fight { What = key, Example = (p.A + p.B + p.C) / 3 };
					found[key] = fight;
				}
				fight.Count++;
				fight.Area += area;
				fight.WorstGap = MathF.Max(fight.WorstGap, planeGap);
			}
		}
		foreach (string small in found.Where(kv => kv.Value.Area < MinArea).Select(kv => kv.Key).ToList()) {
			found.Remove(small);
		}
		return found;
	}

	/// <summary>
	/// Flags triangles that are at least 98% covered by coplanar, opposite-facing triangles from
	/// other parts, such as two walls pressed back to back. These hidden faces are left out of
	/// Find.
	/// </summary>
	private static bool[] Buried(List<Tri> tris) {
		var visible = new float[tris.Count];
		for (int i = 0; i < tris.Count; i++) {
			Tri p = tris[i];
			float reach = p.Box.End.X + PlaneTolerance;
			for (int j = i + 1; j < tris.Count && tris[j].Box.Position.X <= reach; j++) {
				Tri q = tris[j];
				if (q.Owner == p.Owner || p.N.Dot(q.N) > -0.9995f
					|| q.Box.Position.Y > p.Box.End.Y + PlaneTolerance
					|| q.Box.End.Y < p.Box.Position.Y - PlaneTolerance
					|| q.Box.Position.Z > p.Box.End.Z + PlaneTolerance
					|| q.Box.End.Z < p.Box.Position.Z - PlaneTolerance
					|| MathF.Abs(p.N.Dot(q.A) - p.D) > PlaneTolerance) {
					continue;
				}
				float area = OverlapArea(p, q, 0);
				visible[i] += area;
				visible[j] += area;
			}
		}
		var hidden = new bool[tris.Count];
		for (int i = 0; i < tris.Count; i++) {
			Tri p = tris[i];
			float area = ((p.B - p.A).Cross(p.C - p.A)).Length() / 2;
			// For example, a triangle of area 0.5 m² with 0.49 m² covered is flagged, because 0.49
			// ≥ 0.5 × 0.98.
			hidden[i] = visible[i] >= area * 0.98f;
		}
		return hidden;
	}

	/// <summary>
	/// The z component of the 3D cross product. It is positive when b turns counter-clockwise from
	/// a; for example, (1,0) and (0,1) give 1.
	/// </summary>
	internal static float Cross(Vector2 a, Vector2 b) {
		return a.X * b.Y - a.Y * b.X;
	}

	/// <summary>
	/// Totals for one key: Count is the number of overlapping triangle pairs, Area their summed
	/// overlap, and WorstGap the largest plane distance seen, in metres.
	/// </summary>
	public sealed class Fight {
		public required string What { get; init; }
		public int Count { get; set; }
		public float Area { get; set; }
		public float WorstGap { get; set; }
		public Vector3 Example { get; set; }
	}
}
