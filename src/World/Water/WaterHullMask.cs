using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Zalteno.Core.World.Water;

/// <summary>
/// Hull footprints for the water shader. The nearest registered hulls within reach of
/// the camera are sent as inverse transforms every frame. Their span and gunwale outline
/// are sent only when the set of hulls changes, so the water inside a hull stays dry.
/// </summary>
public sealed partial class WaterHullMask : Node {
    /// <summary>
    /// Stations must stay even: the outline is packed two points per Vector4. Every Outline must
    /// hold exactly Stations points, since sampling and packing index up to Stations - 1.
    /// </summary>
    public const int MaxHulls = 8, Stations = 24;
    public const float DryAbove = 4f, EndMargin = 0.05f, GunwaleOverlap = 0.15f, KeelMargin = 0.05f;
    const float Reach = 600f;

    public sealed class Hull {
        public required Node3D Frame { get; init; }
        public required float ZFirst { get; init; }
        public required float ZLast { get; init; }
        public required Vector2[] Outline { get; init; }
        public required float Keel { get; init; }
        public Func<bool> Dry { get; init; }
    }

    /// <summary>
    /// Static, so every WaterHullMask and every static query shares one registry.
    /// </summary>
    static readonly List<Hull> Hulls = [];
    static readonly StringName ParamCount = "hull_count", ParamRows = "hull_rows", ParamSpan = "hull_span", ParamStations = "hull_stations";

    readonly ShaderMaterial _material;
    readonly Vector4[] _rows = new Vector4[MaxHulls * 3];
    readonly Vector4[] _span = new Vector4[MaxHulls];
    /// <summary>
    /// 8 hulls × 24 stations / 2 = 96 vectors, each holding (x, y) of two neighbouring stations.
    /// </summary>
    readonly Vector4[] _stations = new Vector4[MaxHulls * Stations / 2];
    readonly Hull[] _sent = new Hull[MaxHulls];
    readonly List<(float d2, Hull hull)> _near = [];
    /// <summary>
    /// Starts at -1 so the first frame always sends shapes, even with no hulls near.
    /// </summary>
    int _sentCount = -1;

    public WaterHullMask(ShaderMaterial material) {
        Name = "HullMask";
        _material = material;
        // Processed late in the frame, after the hulls have moved.
        ProcessPriority = 10000;
    }

    public static void Register(Hull hull) {
        // Registering the same hull twice has no effect.
        if (!Hulls.Contains(hull)) Hulls.Add(hull);
    }
    public static void Unregister(Hull hull) => Hulls.Remove(hull);

    /// <summary>True when the world point lies inside the footprint of a usable hull,
    /// above its keel and below <see cref="DryAbove"/> over its gunwale.</summary>
    public static bool InsideAny(Vector3 world) {
        foreach (Hull hull in Hulls) {
            if (!Usable(hull)) continue;
            if (!Sample(hull, hull.Frame.GlobalTransform.AffineInverse() * world, out Vector2 at, out Vector3 point))
                continue;
            if (Mathf.Abs(point.X) < at.X && point.Y > hull.Keel && point.Y < at.Y + DryAbove) return true;
        }
        return false;
    }

    /// <summary>True when the water point sits in the band at the hull's gunwale and the
    /// point <paramref name="behindWorld"/> it came from lies inside the hull. False
    /// when there is nothing behind.</summary>
    public static bool ShouldDiscardWater(Hull hull, Vector3 waterWorld, Vector3? behindWorld) {
        if (!Usable(hull) || behindWorld is not { } behind) return false;
        Transform3D to = hull.Frame.GlobalTransform.AffineInverse();
        if (!Sample(hull, to * waterWorld, out Vector2 at, out Vector3 point)) return false;
        // Only a small overlap below the gunwale counts, not a whole draught.
        if (Mathf.Abs(point.X) >= at.X || point.Y <= at.Y - GunwaleOverlap || point.Y >= at.Y + DryAbove) return false;
        return Sample(hull, to * behind, out Vector2 behindAt, out Vector3 behindPoint)
            && Mathf.Abs(behindPoint.X) < behindAt.X && behindPoint.Y > hull.Keel - KeelMargin && behindPoint.Y < behindAt.Y + DryAbove;
    }

    public override void _Process(double delta) {
        Vector3 camera = GetViewport().GetCamera3D()?.GlobalPosition ?? Vector3.Zero;
        _near.Clear();
        // Walks backwards so RemoveAt does not skip the next entry.
        for (int i = Hulls.Count - 1; i >= 0; i--) {
            Hull hull = Hulls[i];
            // Only hulls whose frame was freed leave the registry. Hidden or wet hulls stay
            // registered and are just skipped.
            if (!GodotObject.IsInstanceValid(hull.Frame)) { Hulls.RemoveAt(i); continue; }
            if (!Usable(hull)) continue;
            float d2 = (float)hull.Frame.GlobalPosition.DistanceSquaredTo(camera);
            // Compared squared: the 600 m reach is 360000.
            if (d2 >= Reach * Reach) continue;
            _near.Add((d2, hull));
        }
        _near.Sort(static (a, b) => a.d2.CompareTo(b.d2));
        int count = Mathf.Min(_near.Count, MaxHulls);
        // Transforms go up every frame; the shape data only when the set of hulls changes.
        bool shapes = count != _sentCount;
        for (int i = 0; i < count; i++) {
            Hull hull = _near[i].hull;
            // A different hull in any slot, including the same hulls in a new distance order,
            // forces a shape resend.
            shapes |= !ReferenceEquals(_sent[i], hull);
            _sent[i] = hull;
            Transform3D inverse = hull.Frame.GlobalTransform.AffineInverse();
            // Each Vector4 is one row of the 3×4 inverse, so the shader gets local = dot(row, (p,
            // 1)) per axis.
            _rows[i * 3] = new(inverse.Basis.X.X, inverse.Basis.Y.X, inverse.Basis.Z.X, inverse.Origin.X);
            _rows[i * 3 + 1] = new(inverse.Basis.X.Y, inverse.Basis.Y.Y, inverse.Basis.Z.Y, inverse.Origin.Y);
            _rows[i * 3 + 2] = new(inverse.Basis.X.Z, inverse.Basis.Y.Z, inverse.Basis.Z.Z, inverse.Origin.Z);
        }
        if (shapes) {
            for (int i = 0; i < count; i++) {
                Hull hull = _sent[i];
                _span[i] = new(hull.ZFirst, hull.ZLast, DryAbove, hull.Keel);
                for (int s = 0; s < Stations; s += 2)
                    _stations[i * Stations / 2 + s / 2] = new(hull.Outline[s].X, hull.Outline[s].Y, hull.Outline[s + 1].X, hull.Outline[s + 1].Y);
            }
            // Drops references to hulls no longer sent.
            for (int i = count; i < MaxHulls; i++) _sent[i] = null;
            _sentCount = count;
            _material.SetShaderParameter(ParamCount, count);
            _material.SetShaderParameter(ParamSpan, _span);
            _material.SetShaderParameter(ParamStations, _stations);
        }
        // With zero hulls only the count matters, so the rows are not uploaded.
        if (count > 0) _material.SetShaderParameter(ParamRows, _rows);
    }

    public override void _ExitTree() {
        // The shader stops masking while the node is out of the tree. The -1 forces a full resend
        // if it re-enters.
        _material.SetShaderParameter(ParamCount, 0);
        _sentCount = -1;
    }

    /// <summary>
    /// A hull without a Dry callback counts as dry.
    /// </summary>
    static bool Usable(Hull hull) => GodotObject.IsInstanceValid(hull.Frame) && hull.Frame.IsVisibleInTree() && (hull.Dry?.Invoke() ?? true);

    static bool Sample(Hull hull, Vector3 local, out Vector2 at, out Vector3 point) {
        point = local;
        // Normalised position along the span. For ZFirst -5, ZLast 5 and z 0: t 0.5, along 11.5,
        // so stations 11 and 12 are blended half and half.
        float t = (float)((local.Z - hull.ZFirst) / (hull.ZLast - hull.ZFirst));
        // A zero-length span gives NaN or infinity, and both are rejected here.
        if (t is < 0f or > 1f || float.IsNaN(t)) {
            at = default;
            return false;
        }
        float along = t * (Stations - 1);
        // At t = 1, along is 23; low is clamped to 22 and the blend weight of 1 lands exactly on
        // the last station.
        int low = Mathf.Min((int)along, Stations - 2);
        at = hull.Outline[low].Lerp(hull.Outline[low + 1], along - low);
        return true;
    }

    /// <summary>Builds a hull in the frame's space from its port and starboard gunwale
    /// points: per station the wider half-width plus <paramref name="margin"/> and the
    /// lower gunwale height.</summary>
    public static Hull FromGunwale(Node3D frame, IReadOnlyList<Vector3> port, IReadOnlyList<Vector3> starboard, float keel, float margin, Func<bool> dry) {
        // Returns null when either rail has fewer than two points; callers must check.
        if (port.Count < 2 || starboard.Count < 2) return null;
        var left = new List<Vector3>(port);
        var right = new List<Vector3>(starboard);
        // Sorted copies leave the caller's lists untouched. Along needs ascending Z.
        left.Sort((a, b) => a.Z.CompareTo(b.Z));
        right.Sort((a, b) => a.Z.CompareTo(b.Z));

        // Span both rails with a small margin at each end; past a rail's end its last
        // point stands in.
        float zFirst = (float)(Mathf.Min(left[0].Z, right[0].Z) - EndMargin), zLast = (float)(Mathf.Max(left[^1].Z, right[^1].Z) + EndMargin);
        // Spans under 0.5 m, margins included, give no hull.
        if (zLast - zFirst < 0.5f) return null;
        var outline = new Vector2[Stations];
        for (int i = 0; i < Stations; i++) {
            float z = Mathf.Lerp(zFirst, zLast, i / (float)(Stations - 1));
            Vector3 a = Along(left, z), b = Along(right, z);
            // Taking the wider side and the lower gunwale makes the footprint symmetric and never
            // smaller than either rail.
            outline[i] = new(Mathf.Max(Mathf.Abs(a.X), Mathf.Abs(b.X)) + margin, Mathf.Min(a.Y, b.Y));
        }
        return new() { Frame = frame, ZFirst = zFirst, ZLast = zLast, Outline = outline, Keel = keel, Dry = dry };
    }

    static Vector3 Along(List<Vector3> side, float z) {
        if (z <= side[0].Z) return side[0];
        for (int i = 1; i < side.Count; i++)
            if (z <= side[i].Z) {
                Vector3 lo = side[i - 1], hi = side[i];
                // Points with nearly equal Z take the later one instead of dividing by almost
                // zero.
                float t = (float)(hi.Z - lo.Z > 1e-5f ? (z - lo.Z) / (hi.Z - lo.Z) : 1f);
                return lo.Lerp(hi, t);
            }
        return side[^1];
    }
}
