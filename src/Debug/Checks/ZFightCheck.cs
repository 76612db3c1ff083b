using System.Runtime.InteropServices;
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
/// Hunts coplanar decking: two opaque pieces whose faces lie in the same plane over any
/// real area, which is what Z-fights at distance.
///
/// The check walks the real article: <see cref="SettlementStructures.PartsOf"/> for each piece
/// model alone, then a sample of buildings under the exact placement and building transform the
/// mesh is stamped with, then every furniture kind from its real build path.
///
/// Faces wholly buried against an opposite-facing face of another piece are not counted as
/// fights: one of them is the other's interior.
/// </summary>
public static partial class ZFightCheck
{
    /// <summary>Planes within this many metres count as one.</summary>
    public const float PlaneTolerance = 0.004f;

    /// <summary>Overlap must clear this border, in metres, on both sides of a shared edge, so
    /// pieces that merely abut do not count as overlapping.</summary>
    public const float EdgeMargin = 0.003f;

    /// <summary>Below this overlap area (m²) a match is dismissed.</summary>
    public const float MinArea = 0.0004f;

    public readonly record struct Tri(Vector3 A, Vector3 B, Vector3 C, Vector3 N, float D, int Owner, Aabb Box);

    public sealed class Fight
    {
        public required string What { get; init; }
        public int Count { get; set; }
        public float Area { get; set; }
        public float WorstGap { get; set; }
        public Vector3 Example { get; set; }
    }

    // ------------------------------------------------------------------ run modes

    /// <summary>Run when the flag is present.</summary>
    public static bool TryRun(string[] args, int seed, out int exitCode)
    {
        exitCode = 0;
        // Without the flag the exit code stays 0 and false tells the caller nothing ran.
        if (!args.Contains("--zfightcheck")) return false;
        exitCode = Run(seed);
        return true;
    }

    static int Run(int seed)
    {
        TerrainField world = new(new WorldSeed(seed), WorldPreset.Resolve("archipelago"), true, true);
        var buildings = world.Civil.Buildings;
        GD.Print($"[zfight] seed {seed}: {buildings.Count} buildings");

        int pairs = 0;
        // Distinct ids in ordinal order keep the output the same from run to run.
        foreach (string id in buildings.SelectMany(b => b.Pieces).Select(p => p.Piece).Distinct().Order(StringComparer.Ordinal))
        {
            var parts = SettlementStructures.PartsOf(id);
            if (parts is null) continue;
            foreach (var (mesh, local, pane) in parts.Take(3))
            {
                Aabb box = local * mesh.GetAabb();
                GD.Print($"[zfight] piece {id}{(pane ? " (pane)" : "")}: {box.Position.X:0.000}..{box.End.X:0.000} x {box.Position.Y:0.000}..{box.End.Y:0.000} x {box.Position.Z:0.000}..{box.End.Z:0.000}");
            }
        }
        foreach (string id in buildings.SelectMany(b => b.Pieces).Select(p => p.Piece).Distinct().Order(StringComparer.Ordinal))
        {
            var m = Model(id);
            // The total counts distinct pair keys, not triangles.
            pairs += m.Count;
            GD.Print(m.Count > 0 ? $"[zfight] model {id}: {m.Count} fighting surface(s)" : $"[zfight] model {id}: clean");
            foreach (var f in m.Values.OrderByDescending(static f => f.Area))
                GD.Print($"[zfight]     {f.What}: {f.Count} tris, {f.Area:0.0000} m2, e.g. {f.Example}");
        }

        foreach (var building in Sample(buildings))
        {
            var found = Building(building);
            pairs += found.Count;
            string head = $"{building.Type} #{building.Id} ({building.Width:0}x{building.Depth:0}, {building.Pieces.Length} pieces)";
            if (found.Count == 0) GD.Print($"[zfight] {head}: clean");
            else
            {
                GD.Print($"[zfight] {head}: {found.Count} fighting pair(s)");
                foreach (var f in found.Values.OrderByDescending(static f => f.Area))
                    GD.Print($"[zfight]     {f.What}: {f.Count} tris, {f.Area:0.000} m2, gap {f.WorstGap * 1000f:0.0} mm, e.g. local {f.Example}");
            }
        }

        foreach (FurnitureKind kind in Enum.GetValues<FurnitureKind>())
        {
            var found = Furniture(kind);
            pairs += found.Count;
            GD.Print(found.Count > 0
                ? $"[zfight] furniture {kind}: {found.Count} fighting pair(s)"
                : $"[zfight] furniture {kind}: clean");
            foreach (var f in found.Values.OrderByDescending(static f => f.Area))
                GD.Print($"[zfight]     {f.What}: {f.Count} tris, {f.Area:0.000} m2, gap {f.WorstGap * 1000f:0.0} mm, e.g. {f.Example}");
        }

        // Release comes only after every pass, because Model and Building both read the shared
        // cache and it disposes those meshes.
        Release();
        GD.Print(pairs > 0 ? $"[zfight] {pairs} fighting pair(s)" : "[zfight] OK: no coplanar faces");
        // Any fight at all, from a model, building or furniture kind, fails the run with 1.
        return pairs > 0 ? 1 : 0;
    }

    /// <summary>A few of each kind (type, size and piece count) rather than one per shape,
    /// ordered by type and id.</summary>
    public static IEnumerable<SettlementBuilding> Sample(IReadOnlyList<SettlementBuilding> buildings, int each = 2)
        => buildings.GroupBy(static b => (b.Type, b.Width, b.Depth, Size: b.Pieces.Length / 40))
                    .SelectMany(g => g.Take(each))
                    .OrderBy(static b => b.Type, StringComparer.Ordinal)
                    .ThenBy(static b => b.Id);

    /// <summary>Each piece's parts, once per id rather than once per placement, and freed
    /// by <see cref="Release"/>.</summary>
    static readonly Dictionary<string, List<(Mesh Mesh, Transform3D Local, bool Pane)>?> Parts = new();

    public static void Release()
    {
        foreach (var parts in Parts.Values) parts?.ForEach(static part => part.Mesh.Dispose());
        Parts.Clear();
    }

    // ------------------------------------------------------------------ building

    public static Dictionary<string, Fight> Building(SettlementBuilding building)
    {
        List<Tri> tris = new();
        List<string> names = new();
        var parts = Parts;

        // Buildings face toward +Z in their local space.
        Vector3 forward = new(building.ForwardX, 0f, building.ForwardZ);
        Basis basis = new(new Vector3(building.ForwardZ, 0f, -building.ForwardX), Vector3.Up, forward);
        // Inverting the building transform after the placement leaves the triangles in
        // building-local space. That is why examples are printed as "local".
        Transform3D building3d = new Transform3D(basis, new Vector3(building.X, building.FloorY, building.Z)).AffineInverse();

        foreach (var placement in building.Pieces)
        {
            // Null is cached as well, so an id with no parts is looked up once. The cache is
            // shared with Model.
            if (!parts.TryGetValue(placement.Piece, out var piece))
            {
                piece = SettlementStructures.PartsOf(placement.Piece);
                parts[placement.Piece] = piece;
            }
            if (piece is null) continue;
            Transform3D xform = building3d * SettlementStructures.Placement(placement, true);
            for (int n = 0; n < piece.Count; n++)
            {
                names.Add($"{placement.Piece}.{piece[n].Mesh.ResourceName}{n}");
                AddMesh(tris, piece[n].Mesh, xform * piece[n].Local, names.Count - 1);
            }
        }

        return Find(tris, names);
    }

    /// <summary>Parts of a model alone, in piece-local space. Each built once per id and
    /// kept in the cache.</summary>
    public static Dictionary<string, Fight> Model(string id)
    {
        List<Tri> tris = new();
        List<string> names = new();
        if (!Parts.TryGetValue(id, out var piece))
        {
            piece = SettlementStructures.PartsOf(id);
            Parts[id] = piece;
        }
        if (piece is not null)
            for (int n = 0; n < piece.Count; n++)
            {
                names.Add($"{id}.{piece[n].Mesh.ResourceName}{n}");
                AddMesh(tris, piece[n].Mesh, piece[n].Local, names.Count - 1);
            }

        // Within one part as well as across parts.
        Dictionary<string, Fight> result = Find(tris.ToList(), names, sameOwner: true);
        // Cross-owner results are merged into the within-owner ones under the same key set. Find
        // sorts the list it is given, so the first call sorts a copy.
        foreach (var (key, fight) in Find(tris, names))
            result[key] = fight;
        return result;
    }

    /// <summary>One furniture art from its real build path, at the origin.</summary>
    public static Dictionary<string, Fight> Furniture(FurnitureKind kind)
    {
        FurniturePlacement placement = new(0, kind, "test", 0f, 0f, 0f, 0f, 1f);
        List<FurnitureCompartment> seats = [];
        Node3D node = FurnitureArt.Build(1, placement, true, _ => false, seats);
        List<Tri> tris = [];
        List<string> names = [];

        // Walked recursively: sub-parts need not be direct children.
        void Walk(Node node, Transform3D above)
        {
            foreach (var child in node.GetChildren())
            {
                // Non-3D children are skipped along with everything beneath them.
                if (child is not Node3D box) continue;
                // Transforms accumulate from the root's children down. The root's own transform is
                // left out.
                Transform3D here = above * box.Transform;
                // Only BoxMesh instances give triangles; other children are still descended into.
                if (box is MeshInstance3D { Mesh: BoxMesh } instance && instance.Mesh is BoxMesh mesh)
                {
                    names.Add($"box{mesh.Size.X:0.00}x{mesh.Size.Y:0.00}x{mesh.Size.Z:0.00}@{here.Origin.X:0.00},{here.Origin.Y:0.00},{here.Origin.Z:0.00}");
                    AddMesh(tris, mesh, here, names.Count - 1);
                }
                Walk(box, here);
            }
        }
        Walk(node, Transform3D.Identity);
        // Freed only after the walk, once the triangles have been copied out.
        node.Free();

        return Find(tris, names);
    }

    // ------------------------------------------------------------------ triangles

    public static void AddMesh(List<Tri> into, Mesh mesh, Transform3D at, int owner)
    {
        if (mesh is ArrayMesh array)
        {
            for (int surface = 0; surface < array.GetSurfaceCount(); surface++)
            {
                // Snow shells hang just off a surface by design; they are not fights.
                if (array.SurfaceGetMaterial(surface) is ShaderMaterial material
                    && (material.ResourceName.StartsWith("snow_shell")
                        || material.Shader is { } sh && sh.ResourcePath.EndsWith("SnowShell.gdshader")))
                    continue;
                Godot.Collections.Array arrays = array.SurfaceGetArrays(surface);
                Vector3[] verts = arrays[0].AsVector3Array();
                // With no index array the surface is non-indexed, and consecutive vertex triples
                // form the triangles.
                var indices = arrays[(int)Mesh.ArrayType.Index].VariantType == Variant.Type.Nil
                    ? Array.Empty<int>()
                    : arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
                int count = indices.Length > 0 ? indices.Length : verts.Length;
                // A trailing group of fewer than three indices or vertices is ignored.
                for (int i = 0; i + 2 < count; i += 3)
                {
                    int a = indices.Length > 0 ? indices[i] : i;
                    int b = indices.Length > 0 ? indices[i + 1] : i + 1;
                    int c = indices.Length > 0 ? indices[i + 2] : i + 2;
                    AddTri(into, at * verts[a], at * verts[b], at * verts[c], owner);
                }
            }
            return;
        }

        // Any other mesh: its faces, flat in triples.
        Vector3[] faces = mesh.GetFaces();
        for (int i = 0; i + 2 < faces.Length; i += 3) AddTri(into, at * faces[i], at * faces[i + 1], at * faces[i + 2], owner);
    }

    static void AddTri(List<Tri> into, Vector3 a, Vector3 b, Vector3 c, int owner)
    {
        Vector3 n = (b - a).Cross(c - a);
        float double_area = (float)n.Length();
        // The cross product's length is twice the area, so this drops triangles under 5e-7 m².
        // That also avoids dividing by zero below.
        if (double_area < 1e-6f) return; // degenerate
        n /= double_area;
        // D is the plane offset along the unit normal. The box starts at a with zero size and
        // grows to cover b and c.
        into.Add(new Tri(a, b, c, n, (float)n.Dot(a), owner, new Aabb(a, Vector3.Zero).Expand(b).Expand(c)));
    }

    // ------------------------------------------------------------------ detection

    public static Dictionary<string, Fight> Find(List<Tri> tris, IReadOnlyList<string> names, bool sameOwner = false)
    {
        var fights = new Dictionary<string, Fight>();
        // Sorting by the boxes' minimum X lets both sweeps stop early: once a later triangle
        // starts past reach, no further one can touch. Buried is computed after the sort, so its
        // flags line up with these indices.
        tris.Sort(static (p, q) => p.Box.Position.X.CompareTo(q.Box.Position.X));
        // A face wholly hidden against an opposite-facing face is buried, not fighting.
        bool[] buried = Buried(tris);

        for (int i = 0; i < tris.Count; i++)
        {
            Tri a = tris[i];
            // Reach includes the tolerance, so boxes that miss each other by less than
            // PlaneTolerance are still compared.
            float reach = (float)(a.Box.End.X + PlaneTolerance);
            for (int j = i + 1; j < tris.Count && tris[j].Box.Position.X <= reach; j++)
            {
                Tri b = tris[j];
                // With sameOwner false, only pairs from two different owners are kept; with true,
                // only pairs within one owner.
                if ((a.Owner == b.Owner) != sameOwner) continue; // within one piece, across two
                if (buried[i] || buried[j]) continue;
                if (b.Box.Position.Y > a.Box.End.Y + PlaneTolerance || b.Box.End.Y < a.Box.Position.Y - PlaneTolerance) continue;
                if (b.Box.Position.Z > a.Box.End.Z + PlaneTolerance || b.Box.End.Z < a.Box.Position.Z - PlaneTolerance) continue;
                // Parallel, same-facing only.
                if (a.N.Dot(b.N) < 0.9995f) continue;
                // With the normals this close, the distance of one vertex of b from a's plane
                // stands for the gap between the planes.
                float gap = MathF.Abs((float)(a.N.Dot(b.A) - a.D));
                if (gap > PlaneTolerance) continue;
                // The EdgeMargin inset makes faces that only share an edge give no overlap area.
                float near = OverlapArea(a, b, EdgeMargin);
                if (near < 1e-6f) continue;

                string p = names[a.Owner], q = names[b.Owner];
                // Names are ordered so a vs b and b vs a add up under one key.
                string key = string.CompareOrdinal(p, q) < 0 ? $"{p} vs {q}" : $"{q} vs {p}";
                if (!fights.TryGetValue(key, out var fight)) fights[key] = fight = new Fight { What = key, Example = (a.A + a.B + a.C) / 3f };
                fight.Count++;
                fight.Area += near;
                fight.WorstGap = MathF.Max(fight.WorstGap, gap);
            }
        }

        // Matches below MinArea in total are dismissed.
        foreach (string key in fights.Where(static kv => kv.Value.Area < MinArea).Select(static kv => kv.Key).ToList()) fights.Remove(key);
        return fights;
    }

    /// <summary>Per triangle, whether at least 98% of its area lies within PlaneTolerance of
    /// opposite-facing triangles of another owner.</summary>
    static bool[] Buried(List<Tri> tris)
    {
        float[] lost = new float[tris.Count];
        for (int i = 0; i < tris.Count; i++)
        {
            Tri a = tris[i];
            float reach = (float)(a.Box.End.X + PlaneTolerance);
            for (int j = i + 1; j < tris.Count && tris[j].Box.Position.X <= reach; j++)
            {
                Tri b = tris[j];
                // Only another owner's opposite-facing face can bury a triangle; same-facing pairs
                // fall through to the fight test.
                if (b.Owner == a.Owner) continue;
                if (a.N.Dot(b.N) > -0.9995f) continue;
                if (b.Box.Position.Y > a.Box.End.Y + PlaneTolerance || b.Box.End.Y < a.Box.Position.Y - PlaneTolerance) continue;
                if (b.Box.Position.Z > a.Box.End.Z + PlaneTolerance || b.Box.End.Z < a.Box.Position.Z - PlaneTolerance) continue;
                if (MathF.Abs((float)(a.N.Dot(b.A) - a.D)) > PlaneTolerance) continue;
                // No inset: for a buried surface the overlap is most of its area.
                float near = OverlapArea(a, b, 0f);
                // Overlap is credited to both triangles. Several covering triangles can together
                // reach the 98% share.
                lost[i] += near;
                lost[j] += near;
            }
        }
        var buried = new bool[tris.Count];
        for (int i = 0; i < tris.Count; i++)
        {
            Tri t = tris[i];
            // Half the cross product's length is the area. For example, legs of 1 m and 1 m give
            // 0.5 m², so 0.49 m² of cover buries it.
            float full = (float)((t.B - t.A).Cross(t.C - t.A).Length() * 0.5);
            buried[i] = lost[i] >= full * 0.98f;
        }
        return buried;
    }

    /// <summary>The area that b covers of a, both laid flat in a's plane, with a's edges moved in
    /// by inset: b's outline is clipped against each of a's edges in turn.</summary>
    static float OverlapArea(Tri a, Tri b, float inset)
    {
        Vector3 u = (a.B - a.A).Normalized();
        Vector3 v = a.N.Cross(u);
        Vector2 Flat(Vector3 p) => new((p - a.A).Dot(u), (p - a.A).Dot(v));
        Vector2[] corners = [Flat(a.A), Flat(a.B), Flat(a.C)];
        float winding = MathF.Sign(Cross2(corners[1] - corners[0], corners[2] - corners[0]));
        if (winding == 0f) return 0f;
        List<Vector2> outline = [Flat(b.A), Flat(b.B), Flat(b.C)];
        for (int e = 0; e < 3 && outline.Count > 0; e++)
        {
            Vector2 from = corners[e], along = corners[(e + 1) % 3] - from;
            float length = along.Length();
            // How far a point lies inside this edge, less the inset.
            float Inside(Vector2 p) => winding * Cross2(along, p - from) / length - inset;
            List<Vector2> kept = [];
            for (int i = 0; i < outline.Count; i++)
            {
                Vector2 p = outline[i], q = outline[(i + 1) % outline.Count];
                float dp = Inside(p), dq = Inside(q);
                if (dp >= 0f) kept.Add(p);
                if ((dp >= 0f) != (dq >= 0f)) kept.Add(p + (q - p) * (dp / (dp - dq)));
            }
            outline = kept;
        }
        float twice = 0f;
        for (int i = 0; i < outline.Count; i++) twice += Cross2(outline[i], outline[(i + 1) % outline.Count]);
        return MathF.Abs(twice) * 0.5f;
    }

    internal static float Cross2(Vector2 a, Vector2 b) => (float)(a.X * b.Y - a.Y * b.X);
}
