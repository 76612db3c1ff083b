using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Building;

namespace Zalteno.Core.World.Persistence;

/// <summary>Where you are kept. A fire's warmth and a cache's contents are
/// yours only while you stand where you left them: step outside and they lie
/// at the cut between the worlds, as open ground always has.</summary>
public static class Anchors
{
    /// <summary>How far a tent, cache, or pack reaches from its own post.</summary>
    public const float Radius = 30f;

    /// <summary>
    /// Any station counts, as does any item tagged "respawn", whether or not it is a station.
    /// </summary>
    public static bool Anchoring(ItemDefinition item) =>
        item.IsStation || item.Tags.Contains("respawn");

    private static ulong _scannedAt;
    private static BuildField? _scannedFrom;
    private static readonly List<Vector3> _points = new();
    /// <summary>
    /// Each read may rescan the build field, so hold the returned list within one pass instead of
    /// reading this repeatedly; the list is reused and cleared on every rescan.
    /// </summary>
    public static IReadOnlyList<Vector3> Points { get { Refresh(); return _points; } }

    /// <summary>Anchoring posts cache a little; a stale post for a moment is no matter.</summary>
    private const ulong CacheMs = 2000;

    private static void Refresh()
    {
        var field = BuildField.Current;
        ulong now = Time.GetTicksMsec();
        // Reuses the last scan only when the field is the same instance and fewer than 2000 ms
        // have passed; the zero check forces a first scan even if the clock is still at zero.
        if (ReferenceEquals(field, _scannedFrom) && now - _scannedAt < CacheMs && _scannedAt != 0) return;
        // Stamp and clear before the null check so a missing field yields an empty list that is
        // itself cached.
        _scannedFrom = field; _scannedAt = now; _points.Clear();
        if (field is null) return;
        // Records whose item id is not in the database are skipped rather than failing the scan.
        foreach (var rec in field.Records)
            if (ItemDatabase.Has(rec.ItemId) && Anchoring(ItemDatabase.Get(rec.ItemId)))
                _points.Add(rec.Position);
    }

    public static bool Covers(Vector3 position) => Covers(Points, position);
    public static bool Covers(IReadOnlyList<Vector3> points, Vector3 position)
    {
        foreach (var p in points)
        {
            float dx = p.X - position.X, dz = p.Z - position.Z;
            // Distance is measured on the ground plane only, ignoring height, and compared squared
            // to avoid a square root; a point 18 across and 24 along lies at exactly 30 and counts
            // as covered.
            if (dx * dx + dz * dz <= Radius * Radius) return true;
        }
        return false;
    }
}
