using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// Triangle soup of the hull's outer shell, with the two measurements hydrostatics actually needs: the volume under any
/// given waterline, and where that volume's force acts.
/// </summary>
public sealed class BoatHull
{
    public readonly record struct Panel(int A, int B, int C, Vector3 Normal, float Area)
    {
        public int A { get; init; } = A;
        public int B { get; init; } = B;
        public int C { get; init; } = C;
        public Vector3 Normal { get; init; } = Normal;
        public float Area { get; init; } = Area;
    }

    public Vector3[] Vertices { get; }

    public Panel[] Panels { get; }

    /// <summary>Lowest point of the hull, in the vessel's own space; what draft is measured from, so the saved value
    /// keeps meaning the same depth whatever the shell's origin.</summary>
    public float Keel { get; }

    /// <summary>Top of the shell, bulwark rail or splash board, not deck: water on top is not carried.</summary>
    public float Sheer { get; }

    /// <summary>Length fore-aft, beam abreast, in that order; what the moving fluid's flow meets.</summary>
    public Vector2 Footprint { get; }

    /// <summary>Seawater at rest, kg/m3, the figure the immersed volume is computed against.</summary>
    public const float Density = 1025f;

    private const float Gravity = 9.81f;

    private BoatHull(Vector3[] vertices, Panel[] panels)
    {
        Vertices = vertices;
        Panels = panels;
        // The box starts as a zero-size box at the first vertex, not at the origin, so an origin
        // outside the shell does not stretch Keel or Sheer. Vertices is never empty here, because
        // a hull is only built once at least one panel exists.
        Aabb box = new Aabb(vertices[0], Vector3.Zero);
        foreach (Vector3 v in vertices) box = box.Expand(v);
        Keel = box.Position.Y;
        Sheer = box.End.Y;
        // Z is read as fore-aft and X as abreast.
        Footprint = new Vector2(box.Size.Z, box.Size.X);
    }

    /// <summary>Reads the model's visible surface into body-local space. <paramref name="toBody"/> carries the
    /// ship model's own space in, since the packed part is usually scaled and set down with an offset.</summary>
    public static BoatHull FromMesh(Mesh mesh, Transform3D toBody)
    {
        List<Vector3> vertices = [];
        var lookup = new Dictionary<Vector3I, int>();
        int Index(Vector3 v)
        {
            // a source mesh lists every corner of every triangle on its own, so welding is what makes there a boundary to follow at all
            var key = new Vector3I(Mathf.RoundToInt(v.X * 1000f), Mathf.RoundToInt(v.Y * 1000f), Mathf.RoundToInt(v.Z * 1000f));
            if (!lookup.TryGetValue(key, out int at))
            {
                at = vertices.Count;
                vertices.Add(v);
                lookup[key] = at;
            }
            return at;
        }

        List<Panel> panels = [];
        // Normals go through the inverse transpose of the basis. This keeps them perpendicular to
        // the surface when the model is scaled unevenly, which a plain basis multiply would not.
        var toHull = toBody.Basis.Inverse().Transposed();
        for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
        {
            Godot.Collections.Array arrays = mesh.SurfaceGetArrays(surface);
            Vector3[] pos = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            Vector3[] normals = arrays[(int)Mesh.ArrayType.Normal].VariantType == Variant.Type.Nil
                ? [] : arrays[(int)Mesh.ArrayType.Normal].AsVector3Array();
            int[] indices = arrays[(int)Mesh.ArrayType.Index].VariantType == Variant.Type.Nil
                ? [] : arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
            int count = indices.Length > 0 ? indices.Length : pos.Length;
            for (int i = 0; i + 2 < count; i += 3)
            {
                int ia = indices.Length > 0 ? indices[i] : i;
                int ib = indices.Length > 0 ? indices[i + 1] : i + 1;
                int ic = indices.Length > 0 ? indices[i + 2] : i + 2;

                Vector3 a = toBody * pos[ia];
                Vector3 b = toBody * pos[ib];
                Vector3 c = toBody * pos[ic];
                Vector3 cross = (b - a).Cross(c - a);
                float area = cross.Length() * 0.5f;
                // Slivers under 1e-5 m2 carry no useful force, and their cross product is too
                // small to give a stable normal.
                if (area < 1e-5f) continue;

                // the authored facet decides which side is out, winding is read off afterwards and is what fails when two halves were wound against each other
                Vector3 normal = cross.Normalized();
                // Authored normals are used only when the normal array reaches index ic. Otherwise
                // the winding alone decides the side.
                if (normals.Length > ic)
                {
                    if ((toHull * (normals[ia] + normals[ib] + normals[ic])).Dot(normal) < 0f) normal = -normal;
                }
                else normal = -normal;
                panels.Add(new Panel(Index(a), Index(b), Index(c), normal, area));
            }
        }
        // A mesh with no usable triangles gives null, so callers have to check for it.
        if (panels.Count == 0) return null;
        return new BoatHull([.. vertices], [.. panels]);
    }

    /// <summary>Immersed volume at a draft (height of the waterline above the keel).</summary>
    public float Displacement(float draft)
    {
        float waterline = Keel + draft;
        float volume = 0f;
        // Depth is positive below the waterline and negative above it.
        var depths = new float[Vertices.Length];
        for (int i = 0; i < Vertices.Length; i++) depths[i] = waterline - Vertices[i].Y;
        foreach (Panel panel in Panels)
        {
            WetPart(panel, depths, out float area, out float depth, out _);
            // flux of the depth field through the hull's outer side
            volume += -panel.Normal.Y * area * depth;
        }
        return volume;
    }

    /// <summary>Draft at which the immersed volume carries the mass.</summary>
    public float DraftFor(float mass)
    {
        // For example, 2050 kg of mass needs 2 m3 of seawater.
        float need = mass / Density;
        float low = 0f, high = Sheer - Keel;
        // Bisection assumes displacement grows with draft. Forty halvings of a 3 m range leave
        // about 3e-12 m, well below float resolution. A mass the shell cannot carry ends up at the
        // full height Sheer - Keel.
        for (int i = 0; i < 40; i++)
        {
            float mid = (low + high) * 0.5f;
            if (Displacement(mid) < need) low = mid; else high = mid;
        }
        return (low + high) * 0.5f;
    }

    /// <summary>Water force and torque, summed over the panels that are submerged.</summary>
    public Load Solve(Transform3D body, Vector3 centreOfMass, Vector3 linear, Vector3 angular,
        float[] depths, Vector3 flow, in Coefficients k, float restWetted, float mass, float dt)
    {
        var work = new Load();
        Basis frame = body.Basis;
        // how far the ship is still from moving with the water; suction and damping fade out as that gap grows
        float faded = Mathf.Clamp(1f - (linear - flow).Length() / Mathf.Max(k.SuctionFadeSpeed, 0.1f), 0f, 1f);
        float suction = k.Suction * faded;
        foreach (Panel panel in Panels)
        {
            WetPart(panel, depths, out float area, out float depth, out Vector3 local);
            if (area <= 0f) continue;
            Vector3 normal = frame * panel.Normal;
            // The wet centroid is taken to world space and then measured from the centre of mass.
            Vector3 arm = body * local - centreOfMass;
            // what the water is moving through this panel at, the ship's own speed against the moving field under it
            Vector3 relative = linear + angular.Cross(arm) - flow;
            float speed = relative.Length();

            // This is hydrostatic pressure, rho * g * depth, over the wet area, pushing in against
            // the outward normal.
            Vector3 static_ = -normal * (Density * Gravity * depth * area);
            work.Static += static_;

            Vector3 dynamic = Vector3.Zero;
            // Below this speed the slope would divide by almost nothing, so the panel gets only
            // its static load.
            if (speed > 1e-4f)
            {
                // the panel's slope against the way it is being run at
                float slope = relative.Dot(normal) / speed;
                float p = 0.5f * Density * speed * speed * area;
                if (slope > 0f)
                    // the panel is pushing into the water: ordinary pressure loading
                    dynamic = -normal * (p * (k.PressureLinear * slope + k.PressureCross * slope * slope));
                else if (suction > 0f)
                    // the panel is moving away from the water behind it: the same formula mirrored, scaled by suction
                    dynamic = -normal * (p * suction * (k.PressureLinear * slope - k.PressureCross * slope * slope));

                // the part of the relative motion across the panel's grain, which is the water being sheared past it
                Vector3 tangent = relative - normal * relative.Dot(normal);
                Vector3 friction = -tangent * (0.5f * Density * k.SkinFriction * area * tangent.Length());
                // and the part along its normal, damped only while the ship is near the water's own flow
                Vector3 damping = -normal * (k.SlowDamping * faded * area * relative.Dot(normal));

                Vector3 sold = dynamic + friction + damping;
                // The velocity-dependent part of each panel's force is capped at removing 0.4 of
                // the momentum in one tick, shared out by the panel's fraction of the resting
                // wetted area. For example, 1000 kg at 2 m/s with dt 0.02 gives 40000 N, and a 1
                // m2 panel out of 10 m2 gets 4000 N. The static load is never trimmed.
                float allowed = 0.4f * mass * speed / Mathf.Max(dt, 0.001f) * (area / Mathf.Max(restWetted, 1f));
                float cap = sold.Length();
                if (cap > allowed)
                {
                    // All three parts are scaled by one factor, which keeps the direction of their
                    // sum.
                    float trim = allowed / cap;
                    dynamic *= trim;
                    friction *= trim;
                    damping *= trim;
                }
                // From here on, static_ holds the panel's whole force.
                static_ += dynamic + friction + damping;
                work.Dynamic += dynamic;
                work.Friction += friction;
                work.Damping += damping;
            }

            work.Force += static_;
            // the moment is taken about the centre of mass, at the wet part's centroid
            work.Torque += arm.Cross(static_);
            work.WettedArea += area;
        }
        // With a resting area of zero or less, immersion is reported as 0, not as a division.
        work.Immersion = restWetted > 0f ? work.WettedArea / restWetted : 0f;
        return work;
    }

    /// <summary>The part of a panel under the given per-vertex depth of water, its area, then the depth and centre of
    /// what is left of it, in the hull's own space; winding is preserved, which is what keeps the normal pointing out.</summary>
    private void WetPart(Panel panel, float[] depths, out float area, out float depth, out Vector3 centroid)
    {
        Vector3 a = Vertices[panel.A], b = Vertices[panel.B], c = Vertices[panel.C];
        float da = depths[panel.A], db = depths[panel.B], dc = depths[panel.C];
        // This counts corners with positive depth, which are the ones under water.
        int dry = (da > 0f ? 1 : 0) + (db > 0f ? 1 : 0) + (dc > 0f ? 1 : 0);
        if (dry == 0) { area = depth = 0f; centroid = Vector3.Zero; return; }
        if (dry == 3) { area = panel.Area; depth = (da + db + dc) / 3f; centroid = (a + b + c) / 3f; return; }

        // one corner on its own side of the water gets rotated to the front, so the two cases never have to be written twice
        bool lone = dry == 1;
        // Each rotation keeps the cyclic order of the corners, so the winding, and with it the
        // normal's side, is unchanged.
        if ((da > 0f) != lone)
        {
            if ((db > 0f) == lone) { (a, b, c) = (b, c, a); (da, db, dc) = (db, dc, da); }
            else { (a, b, c) = (c, a, b); (da, db, dc) = (dc, da, db); }
        }

        // These are the fractions along a-b and a-c where the depth crosses zero. The corners
        // differ in sign, so the denominators are never zero.
        float tb = da / (da - db), tc = da / (da - dc);
        Vector3 b2 = a + (b - a) * tb, c2 = a + (c - a) * tc;
        // The corner triangle scales with both edge fractions. For example, 0.5 and 0.5 give a
        // quarter of the panel.
        float cut = panel.Area * tb * tc;
        if (lone)
        {
            // Depth is zero at both cut points, so the corner triangle's mean depth is da / 3.
            area = cut; depth = da / 3f;
            centroid = (a + b2 + c2) / 3f;
        }
        else
        {
            float mean = (da + db + dc) / 3f;
            float corner = da / 3f;
            area = panel.Area - cut;
            // Here da is negative, so taking away cut * da / 3 removes the dry tip's negative
            // share from the whole triangle's depth integral.
            float volume = panel.Area * mean - cut * corner;
            depth = area > 1e-6f ? volume / area : 0f;
            Vector3 wholeCentroid = (a + b + c) / 3f, capCentroid = (a + b2 + c2) / 3f;
            // The wet centroid is the whole triangle's centroid with the dry tip removed, weighted
            // by area. A near-zero remainder falls back to the whole centroid.
            centroid = area > 1e-6f ? (wholeCentroid * panel.Area - capCentroid * cut) / area : wholeCentroid;
        }
    }

    /// <summary>Immersed surface at a draft.</summary>
    public float WettedAt(float draft)
    {
        float waterline = Keel + draft;
        var depths = new float[Vertices.Length];
        for (int i = 0; i < Vertices.Length; i++) depths[i] = waterline - Vertices[i].Y;
        float area = 0f;
        foreach (Panel panel in Panels)
        {
            WetPart(panel, depths, out float part, out _, out _);
            area += part;
        }
        return area;
    }

    /// <summary>What the hull answered with on one tick. The fields are the contributions to <see cref="Force"/>,
    /// which is their sum: static and dynamic are the water's pressure, friction and damping are the parts that
    /// oppose the ship's own motion through the water.</summary>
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
    }

    public readonly record struct Coefficients(float PressureLinear, float PressureCross, float Suction,
        float SuctionFadeSpeed, float SkinFriction, float SlowDamping)
    {
        /// <summary>Pressure loaded onto a panel in proportion to how directly it is being run into the water.</summary>
        public float PressureLinear { get; init; } = PressureLinear;

        /// <summary>The part of that loading that grows with the square of the panel's slope against the flow.</summary>
        public float PressureCross { get; init; } = PressureCross;

        /// <summary>The same pressure, taken off again on the part of the hull that has water coming away from it behind
        /// the way it is going.</summary>
        public float Suction { get; init; } = Suction;

        /// <summary>How fast the ship has to move relative to the water before the suction and damping on it are
        /// gone completely.</summary>
        public float SuctionFadeSpeed { get; init; } = SuctionFadeSpeed;

        /// <summary>Shear of the water along a panel.</summary>
        public float SkinFriction { get; init; } = SkinFriction;

        /// <summary>Damping along each panel's own normal while the ship moves slowly relative to the water, added
        /// next to <see cref="PressureLinear"/>.</summary>
        public float SlowDamping { get; init; } = SlowDamping;
    }
}
