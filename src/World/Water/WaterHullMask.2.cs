// Stamps a boat's gunwale into the level the wake shader tests against.

using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Water;

public sealed partial class WaterHullMask : Node
{
    /// <summary>
    /// Eight hulls is the shader's budget; beyond that only the nearest eight to the camera are
    /// sent each frame.
    /// </summary>
    public const int MaxHulls = 8;
    /// <summary>
    /// Must stay even: stations go to the shader two per Vector4, so an odd count would drop the
    /// last one and index past the outline.
    /// </summary>
    public const int Stations  = 24;

    // How far above the rail the mask still holds, so a crest over the gunwale stays out of the boat.
    public const float DryAbove = 4f;

    const float EndMargin = 0.7f;
    const float Reach     = 600f;
    static readonly StringName ParamCount    = "hull_count";
    static readonly StringName ParamRows     = "hull_rows";
    static readonly StringName ParamSpan     = "hull_span";
    static readonly StringName ParamStations = "hull_stations";
    /// <summary>
    /// Static, so InsideAny can test without an instance; a hull whose Frame was freed stays here
    /// until the next _Process prunes it.
    /// </summary>
    static readonly List<Hull> Hulls = new();

    public sealed class Hull
    {
        public required Node3D   Frame     { get; init; }
        public required float    ZFirst    { get; init; }
        public required float    ZLast     { get; init; }
        public required Vector2[] Outline  { get; init; }
        public required float    Keel      { get; init; }
        public Func<bool>?       Dry       { get; init; }
    }

    readonly ShaderMaterial _material;
    // Scratch filled here and handed over as one array per parameter.
    readonly Vector4[] _rows     = new Vector4[MaxHulls * 3];
    readonly Vector4[] _span     = new Vector4[MaxHulls];
    readonly Vector4[] _stations = new Vector4[MaxHulls * Stations / 2];
    /// <summary>
    /// Which hull each shader slot last held, compared by reference to spot a reorder that leaves
    /// the count unchanged.
    /// </summary>
    readonly Hull?[]   _sent     = new Hull?[MaxHulls];
    readonly List<(float Distance, Hull Hull)> _near = new();

    // How many hulls the shader last heard of; the gunwales are resent only when that or the
    // set of hulls changes, while the rows go every frame.
    int _sentCount = -1;

    public WaterHullMask(ShaderMaterial material)
    {
        Name    = "HullMask";
        _material = material;

        // after OceanWake put the boat where it should be, or this reads the old frame
        ProcessPriority = 10000;
    }

    public static void Register(Hull hull)
    {
        // A second Register of the same hull is ignored, so one Unregister always removes it.
        if (!Hulls.Contains(hull)) Hulls.Add(hull);
    }

    public static void Unregister(Hull hull) => Hulls.Remove(hull);

    // The gunwale as the water level sees it: above the outline and inside its wale. The gate
    // the level enforces, read back on the CPU so a test can say where a spawn would be lifted.
    public static bool InsideAny(Vector3 world)
    {
        foreach (var hull in Hulls)
            if (Usable(hull)
                && Sample(hull, hull.Frame.GlobalTransform.AffineInverse() * world,
                          out var at, out var point)
                && Mathf.Abs(point.X) < at.X && point.Y > hull.Keel && point.Y < at.Y + DryAbove)
                return true;

        return false;
    }

    public override void _Process(double delta)
    {
        // With no camera the distances are measured from the world origin.
        var cam    = GetViewport().GetCamera3D()?.GlobalPosition ?? Vector3.Zero;
        var reach2 = Reach * Reach;

        _near.Clear();
        // Walks backwards so RemoveAt does not skip the entry that slides into the freed index.
        for (int i = Hulls.Count - 1; i >= 0; i--)
        {
            var hull = Hulls[i];
            if (!GodotObject.IsInstanceValid(hull.Frame)) { Hulls.RemoveAt(i); continue; }
            if (!Usable(hull)) continue;

            var dist = hull.Frame.GlobalPosition.DistanceSquaredTo(cam);
            // Squared on both sides, so no square root; 600 m reach compares against 360000.
            if (dist < reach2) _near.Add((dist, hull));
        }

        _near.Sort((a, b) => a.Distance.CompareTo(b.Distance));

        int count   = Mathf.Min(_near.Count, MaxHulls);
        // Starts true on the first frame because _sentCount begins at -1.
        bool changed = count != _sentCount;

        for (int i = 0; i < count; i++)
        {
            var hull = _near[i].Hull;
            // Nearest-first order can swap two hulls without changing the count; this catches that
            // and resends their gunwales.
            changed |= !ReferenceEquals(_sent[i], hull);
            _sent[i] = hull;

            // Three rows of the world-to-hull transform, one per local axis, so the shader can
            // take a dot product with (x, y, z, 1) for each.
            var t = hull.Frame.GlobalTransform.AffineInverse();
            _rows[i * 3 + 0] = new(t.Basis.X.X, t.Basis.Y.X, t.Basis.Z.X, t.Origin.X);
            _rows[i * 3 + 1] = new(t.Basis.X.Y, t.Basis.Y.Y, t.Basis.Z.Y, t.Origin.Y);
            _rows[i * 3 + 2] = new(t.Basis.X.Z, t.Basis.Y.Z, t.Basis.Z.Z, t.Origin.Z);
        }

        if (changed)
        {
            for (int i = 0; i < count; i++)
            {
                var hull = _sent[i]!;
                _span[i] = new(hull.ZFirst, hull.ZLast, DryAbove, 0f);
                // Packs stations s and s+1 into one Vector4; with 24 stations that is 12 vectors
                // per hull.
                for (int s = 0; s < Stations; s += 2)
                {
                    var a = hull.Outline[s];
                    var b = hull.Outline[s + 1];
                    _stations[i * (Stations / 2) + s / 2] = new(a.X, a.Y, b.X, b.Y);
                }
            }

            // Cleared slots make a hull that returns to a freed slot count as changed.
            for (int i = count; i < MaxHulls; i++) _sent[i] = null;
            _sentCount = count;

            _material.SetShaderParameter(ParamCount,    count);
            _material.SetShaderParameter(ParamSpan,     _span);
            _material.SetShaderParameter(ParamStations, _stations);
        }

        // Rows go every frame because hulls move even when the set is unchanged.
        if (count > 0) _material.SetShaderParameter(ParamRows, _rows);
    }

    public override void _ExitTree()
    {
        _material.SetShaderParameter(ParamCount, 0);
        // Forces a full resend if the node re-enters the tree.
        _sentCount = -1;
    }

    static bool Usable(Hull hull)
        => GodotObject.IsInstanceValid(hull.Frame)
           && hull.Frame.IsVisibleInTree()
           && (hull.Dry?.Invoke() ?? true);

    // Inside the stretch of the hull, found along its own line: where the timber actually is.
    static bool Sample(Hull hull, Vector3 local, out Vector2 at, out Vector3 point)
    {
        point = local;
        at    = default;

        // Position along the keel as 0..1; a zero-length span gives NaN or infinity and is
        // rejected.
        var u = (local.Z - hull.ZFirst) / (hull.ZLast - hull.ZFirst);
        if (u < 0f || u > 1f || float.IsNaN(u)) return false;

        var f = u * (Stations - 1);
        // Clamped so u = 1 lands on the last segment at fraction 1 rather than reading past the
        // outline; u = 0.5 gives f = 11.5, segment 11.
        var i = Mathf.Min((int)f, Stations - 2);
        at = hull.Outline[i].Lerp(hull.Outline[i + 1], f - i);
        return true;
    }

    public static Hull? FromGunwale(
        Node3D frame,
        IReadOnlyList<Vector3> port,
        IReadOnlyList<Vector3> starboard,
        float keel, float margin, Func<bool>? dry)
    {
        // Interpolating along a side needs at least two points on each.
        if (port.Count < 2 || starboard.Count < 2) return null;

        var p = new List<Vector3>(port);
        var s = new List<Vector3>(starboard);
        // Along walks each side by ascending Z, so the copies are sorted; the caller's lists stay
        // untouched.
        p.Sort((a, b) => a.Z.CompareTo(b.Z));
        s.Sort((a, b) => a.Z.CompareTo(b.Z));

        // just past the bow and stern, or the ring at the end reads as one more station and the
        // first and last cells are gone
        var zFirst = Mathf.Min(p[0].Z, s[0].Z) - EndMargin;
        var zLast  = Mathf.Max(p[^1].Z, s[^1].Z) + EndMargin;
        // Rejects a hull shorter than half a metre, which with the margins also rules out a
        // near-zero divisor in Sample.
        if (zLast - zFirst < 0.5f) return null;

        var stations = new Vector2[Stations];
        for (int i = 0; i < Stations; i++)
        {
            // Evenly spaced; with 24 stations over a 10 m span they sit about 0.43 m apart.
            var z  = Mathf.Lerp(zFirst, zLast, i / (float)(Stations - 1));
            var pp = Along(p, z);
            var sp = Along(s, z);

            // the wider side, not their average: a station is a solid, and a gap between the
            // curves is still wood
            stations[i] = new(
                Mathf.Max(Mathf.Abs(pp.X), Mathf.Abs(sp.X)) + margin,
                Mathf.Min(pp.Y, sp.Y));
        }

        return new Hull
        {
            Frame    = frame,
            ZFirst   = zFirst,
            ZLast    = zLast,
            Outline  = stations,
            Keel     = keel,
            Dry      = dry
        };
    }

    static Vector3 Along(List<Vector3> side, float z)
    {
        // Past either end the nearest point is held, so the end margins see the bow and stern
        // outline.
        if (z <= side[0].Z) return side[0];
        for (int i = 1; i < side.Count; i++)
        {
            if (z <= side[i].Z)
            {
                var a = side[i - 1];
                var b = side[i];
                // Two points at the same Z would divide by near zero; the later one is taken
                // instead.
                var f = b.Z - a.Z > 1e-5f ? (z - a.Z) / (b.Z - a.Z) : 1f;
                return a.Lerp(b, f);
            }
        }
        return side[^1];
    }

}
