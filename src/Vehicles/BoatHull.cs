using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// The below-water shape of an inflated boat: a closed triangle mesh with outward normals in body
/// coordinates with the CoM at the origin, and the per-panel pressure integration over it.
/// </summary>
public sealed class BoatHull
{
    /// <summary>Water density in kg/m³.</summary>
    public const float Density = 1025f;
    private const float Gravity = 9.81f;
    private const float SlamMinWet = 0.25f;

    /// <summary>Per-hull coefficients for the hydrodynamic terms.</summary>
    public readonly record struct Coefficients(
        float PressureLinear,
        float PressureCross,
        float Suction,
        float SuctionFadeSpeed,
        float SkinFriction,
        float SlowDamping);

    /// <summary>Hull vertices in body coordinates.</summary>
    public Vector3[] Vertices { get; }
    /// <summary>Triangles, each with its outward normal.</summary>
    public Panel[] Panels { get; }
    /// <summary>Lowest point of the hull. Depth below a panel is the waterline above it minus this.</summary>
    public float Keel { get; }
    /// <summary>Highest point, for capping the draft search.</summary>
    public float Sheer { get; }
    /// <summary>Bounding length and top-down beam in metres, to size drift and wake against the actual body.</summary>
    public Vector2 Footprint { get; }

    private BoatHull(Vector3[] vertices, Panel[] panels)
    {
        Vertices = vertices;
        Panels = panels;
        // Needs at least one vertex. FromMesh only builds a hull once it has panels.
        var bounds = new Aabb(vertices[0], Vector3.Zero);
        foreach (var v in vertices) bounds = bounds.Expand(v);
        Keel = (float)bounds.Position.Y;
        Sheer = (float)bounds.End.Y;
        // Length is taken along Z and beam along X.
        Footprint = new Vector2(bounds.Size.Z, bounds.Size.X);
    }

    /// <summary>
    /// Builds a hull from a closed surface, vertices being runtime geometry we don't own. No
    /// index buffer means consecutive triples, and a triple with no area is simply dropped.
    /// </summary>
    /// <param name="mesh">The same surface as the drawn recipe, or the hull and the water disagree.</param>
    /// <param name="toBody">Model space to body coordinates, origin at the centre of mass.</param>
    public static BoatHull? FromMesh(Mesh mesh, Transform3D toBody)
    {
        var vertices = new List<Vector3>();
        var lookup = new Dictionary<Vector3I, int>();
        int Index(Vector3 v)
        {
            // Welds vertices onto a millimetre grid so that neighbouring triangles share one
            // index, and so one depth, along their common edges. The first position seen in a cell
            // is the one kept.
            var key = new Vector3I(Mathf.RoundToInt(v.X * 1000), Mathf.RoundToInt(v.Y * 1000), Mathf.RoundToInt(v.Z * 1000));
            if (!lookup.TryGetValue(key, out var i)) { i = vertices.Count; vertices.Add(v); lookup[key] = i; }
            return i;
        }
        var panels = new List<Panel>();
        // Directions go through the inverse-transpose so that normals stay perpendicular to the
        // surface under non-uniform scale.
        var toBodyDir = toBody.Basis.Inverse().Transposed();
        for (var s = 0; s < mesh.GetSurfaceCount(); s++)
        {
            var arrays = mesh.SurfaceGetArrays(s);
            var v = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            var normals = arrays[(int)Mesh.ArrayType.Normal].VariantType == Variant.Type.Nil
                ? Array.Empty<Vector3>() : arrays[(int)Mesh.ArrayType.Normal].AsVector3Array();
            var indices = arrays[(int)Mesh.ArrayType.Index].VariantType == Variant.Type.Nil
                ? Array.Empty<int>() : arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
            var count = indices.Length != 0 ? indices.Length : v.Length;
            for (var i = 0; i + 2 < count; i += 3)
            {
                var a = indices.Length != 0 ? indices[i] : i;
                var b = indices.Length != 0 ? indices[i + 1] : i + 1;
                var c = indices.Length != 0 ? indices[i + 2] : i + 2;
                var pa = toBody * v[a];
                var pb = toBody * v[b];
                var pc = toBody * v[c];
                var cross = (pb - pa).Cross(pc - pa);
                var area = (float)(cross.Length() * 0.5);
                if (area < 1e-5f) continue;
                var n = cross.Normalized();
                // Faceted normals can point either way. Face them the way the recipe's panels do.
                if (normals.Length > c)
                {
                    var declared = toBodyDir * (normals[a] + normals[b] + normals[c]);
                    if (declared.Dot(n) < 0) n = -n;
                }
                else { n = -n; }
                panels.Add(new Panel(Index(pa), Index(pb), Index(pc), n, area));
            }
        }
        // Null when no triangle had usable area.
        if (panels.Count == 0) return null;
        return new BoatHull(vertices.ToArray(), panels.ToArray());
    }

    /// <summary>
    /// Water displaced when the waterline sits <paramref name="draft"/> above the hull's lowest
    /// point. The buoyant force on a panel is <c>depth × normal.y × area × ρg</c>, with its sign
    /// flipped since the normals point outward.
    /// </summary>
    public float Displacement(float draft)
    {
        var level = Keel + draft;
        var depths = new float[Vertices.Length];
        for (var i = 0; i < Vertices.Length; i++) depths[i] = (float)(level - Vertices[i].Y);
        var volume = 0f;
        foreach (var panel in Panels)
        {
            WetPart(panel, depths, out var area, out var depth, out _);
            // Divergence theorem over the wet surface. The waterplane that closes it has zero
            // depth, so it adds nothing. For a 2 m² flat bottom at depth 0.5, this gives
            // −(−1)·2·0.5 = 1 m³, and vertical sides add nothing.
            volume += (float)(-panel.Normal.Y * area * depth);
        }
        return volume;
    }

    /// <summary>The draft for displacing <paramref name="mass"/> kg, by bisection (Displacement is monotonic non-decreasing in draft).</summary>
    public float DraftFor(float mass)
    {
        var volume = mass / Density;
        // Brackets from dry to fully sunk. A mass heavier than the whole hull displaces settles at
        // Sheer − Keel; zero or negative mass settles near 0. 40 halvings go past float precision.
        float lo = 0, hi = Sheer - Keel;
        for (var i = 0; i < 40; i++)
        {
            var mid = (lo + hi) * 0.5f;
            if (Displacement(mid) < volume) lo = mid; else hi = mid;
        }
        return (lo + hi) * 0.5f;
    }

    /// <summary>One step's wet surface against the waterline, as a force and torque on the body.</summary>
    public Load Solve(
        Transform3D body, Vector3 centreOfMass, Vector3 linear, Vector3 angular, float[] depths,
        Vector3 flow, in Coefficients k, float restWetted, float mass, float dt)
    {
        var r = default(Load);
        var basis = body.Basis;
        // 1 when moving with the water, 0 at SuctionFadeSpeed or faster. The 0.1 floor avoids a
        // divide by zero. At a fade speed of 2 and a relative speed of 0.5, fade is 0.75.
        var fade = (float)Mathf.Clamp(1 - (linear - flow).Length() / Mathf.Max(k.SuctionFadeSpeed, 0.1f), 0, 1);
        var suction = k.Suction * fade;
        foreach (var panel in Panels)
        {
            WetPart(panel, depths, out var wet, out var depth, out var local);
            if (wet <= 0f) continue;
            var normal = basis * panel.Normal;
            var centroid = body * local;
            var dr = centroid - centreOfMass;
            // The panel's own water velocity, so left to itself a hull exactly tracks the current.
            var water = linear + angular.Cross(dr) - flow;
            var speed = (float)water.Length();
            var rho = Density / 2;

            // Hydrostatic pressure ρgh on the wet area, pushing inward. Depth 0.2 m on 1 m² gives
            // about 2011 N.
            var f = -normal * (Density * Gravity * depth * wet);
            r.Static += f;
            if (speed > 1e-4f)
            {
                // Cosine between the water velocity and the normal. It is positive when the panel
                // drives into the water.
                var along = (float)(water.Dot(normal) / speed);
                // Only downward-facing, sufficiently wet panels register a slam.
                if (along > 0f && normal.Y < -0.2f && speed * along > r.SlamSpeed && wet >= SlamMinWet * panel.Area)
                {
                    r.SlamSpeed = speed * along;
                    r.SlamPoint = centroid;
                }
                // Dynamic pressure ½ρv² times the wet area.
                var pressure = rho * speed * speed * wet;
                var push = Vector3.Zero;
                if (along > 0f)
                    push = -normal * (pressure * (k.PressureLinear * along + k.PressureCross * along * along));
                else if (suction > 0f)
                    push = -normal * (pressure * suction * (k.PressureLinear * along - k.PressureCross * along * along));
                var tangent = water - normal * water.Dot(normal);
                var skin = -tangent * (rho * k.SkinFriction * wet * tangent.Length());
                var damp = -normal * (k.SlowDamping * fade * wet * water.Dot(normal));
                var drag = push + skin + damp;
                // The force that would take 40% of the relative speed off the whole mass in one
                // step, shared by wet area against the resting wetted area (at least 1 m²). At 300
                // kg, 2 m/s and dt 1/60, that is 14400 N. Buoyancy is not capped.
                var maxDrag = 0.4f * mass * speed / Mathf.Max(dt, 0.001f) * (wet / Mathf.Max(restWetted, 1f));
                var capped = (float)drag.Length();
                if (capped > maxDrag)
                {
                    // All three terms scale by the same factor, so the drag keeps its direction.
                    var s = maxDrag / capped;
                    push *= s;
                    skin *= s;
                    damp *= s;
                }
                f += push + skin + damp;
                r.Dynamic += push;
                r.Friction += skin;
                r.Damping += damp;
            }
            r.Force += f;
            r.Torque += dr.Cross(f);
            r.WettedArea += wet;
        }
        // 0 when there is no resting wetted area to compare against.
        r.Immersion = restWetted > 0f ? r.WettedArea / restWetted : 0f;
        return r;
    }

    public struct Load
    {
        public Vector3 Force;
        public Vector3 Torque;
        public float WettedArea;
        public float Immersion;
        public Vector3 Static;
        public Vector3 Dynamic;
        public Vector3 Friction;
        public Vector3 Damping;
        /// <summary>Fastest normal slam seen this step, with where it happened.</summary>
        public float SlamSpeed;
        public Vector3 SlamPoint;
    }

    /// <summary>
    /// The wet part of a panel, area, average depth and centroid, with the waterline level taken
    /// from the vertex depths at the hull's triangles.
    /// </summary>
    private void WetPart(in Panel panel, float[] depths, out float area, out float depth, out Vector3 centroid)
    {
        var a = Vertices[panel.A];
        var b = Vertices[panel.B];
        var c = Vertices[panel.C];
        var da = depths[panel.A];
        var db = depths[panel.B];
        var dc = depths[panel.C];
        // Counts the vertices strictly below the waterline; a depth of exactly 0 counts as dry.
        var wet = (da > 0 ? 1 : 0) + (db > 0 ? 1 : 0) + (dc > 0 ? 1 : 0);
        if (wet == 0) { area = depth = 0; centroid = Vector3.Zero; return; }
        if (wet == 3)
        {
            area = panel.Area;
            depth = (da + db + dc) / 3;
            centroid = (a + b + c) / 3;
            return;
        }
        var dry = wet == 1;
        // Reorder so the lone vertex — above water for a wet panel, below it for a dry one — is `a`.
        if ((da > 0) != dry)
        {
            if ((db > 0) == dry) { (a, b, c) = (b, c, a); (da, db, dc) = (db, dc, da); }
            else { (a, b, c) = (c, a, b); (da, db, dc) = (dc, da, db); }
        }
        // The two edges out of `a` and where they cross the waterline.
        var tb = da / (da - db);
        var tc = da / (da - dc);
        var ab = a + (b - a) * tb;
        var ac = a + (c - a) * tc;
        // The piece carved off is a triangle sharing the angle at `a`,
        // so its area is the whole triangle's times tb × tc.
        var apex = panel.Area * tb * tc;
        // With one vertex under, the wet part is the apex triangle. Depth is linear over it and 0
        // at the two cut points, so its mean is da/3.
        if (dry)
        {
            area = apex;
            depth = da / 3;
            centroid = (a + ab + ac) / 3;
            return;
        }
        var midDepth = (da + db + dc) / 3;
        var apexDepth = da / 3;
        area = panel.Area - apex;
        // Area-weighted mean depth of the remaining quad. For da = −0.3 and db = dc = 0.3, tb = tc
        // = 0.5 and the apex is a quarter of the panel. The wet depth is (0.1 + 0.025) / 0.75 ≈
        // 0.167.
        var cut = panel.Area * midDepth - apex * apexDepth;
        depth = area > 1e-6f ? cut / area : 0;
        var fullCentroid = (a + b + c) / 3;
        var apexCentroid = (a + ab + ac) / 3;
        centroid = area > 1e-6f
            ? (fullCentroid * panel.Area - apexCentroid * apex) / area
            : fullCentroid;
    }

    private bool[]? _bowSquare;

    /// <summary>
    /// True for a vertex of the flat square at the bow: one that a forward-facing panel (outward
    /// normal within 45° of ahead, -Z) holds, in the forward fifth of the hull's length.
    /// </summary>
    public bool BowSquareAt(int vertex)
    {
        if (_bowSquare == null)
        {
            var square = new bool[Vertices.Length];
            float front = float.MaxValue;
            foreach (var v in Vertices) front = Mathf.Min(front, (float)v.Z);
            float reach = front + Footprint.X * 0.2f;
            foreach (var panel in Panels)
            {
                if (panel.Normal.Z > -0.7071f) continue;
                foreach (int i in new[] { panel.A, panel.B, panel.C })
                    if (Vertices[i].Z <= reach) square[i] = true;
            }
            _bowSquare = square;
        }
        return vertex >= 0 && vertex < _bowSquare.Length && _bowSquare[vertex];
    }

    public float WettedAt(float draft)
    {
        var level = Keel + draft;
        var depths = new float[Vertices.Length];
        for (var i = 0; i < Vertices.Length; i++) depths[i] = (float)(level - Vertices[i].Y);
        var area = 0f;
        foreach (var panel in Panels) { WetPart(panel, depths, out var wet, out _, out _); area += wet; }
        return area;
    }

    /// <param name="Normal">Unit length, pointing outward from the hull.</param>
    public readonly record struct Panel(int A, int B, int C, Vector3 Normal, float Area);
}
