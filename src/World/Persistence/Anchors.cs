using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Building;

namespace Zalteno.Core.World.Persistence;

/// <summary>
/// Where this world's builders have put something to wake up at. A world nobody
/// built on has no anchors.
///
/// Only things that are a *station* or that are tagged as a respawn point count.
/// </summary>
public static class Anchors
{
    /// <summary>Within this of a point and you have come home to it.</summary>
    public const float Radius = 30f;

    /// <summary>This many milliseconds between rescans of the build register.</summary>
    private const ulong CacheMs = 2000;

    /// <summary>
    /// Callers get this same list back from Points, so it changes under them on each rescan.
    /// </summary>
    private static readonly List<Vector3> _points = new();
    private static ulong _scannedAt;
    private static BuildField _scannedFrom;

    /// <summary>What makes a building a thing you wake up at: a station, or anything tagged "respawn".</summary>
    public static bool Anchoring(ItemDefinition item) => item.IsStation || item.Tags.Contains("respawn");

    /// <summary>
    /// Every anchor in this world. Cached for <see cref="CacheMs"/>; the cache is keyed on
    /// the <see cref="BuildField"/> itself, so a different world looks again at once.
    /// </summary>
    public static IReadOnlyList<Vector3> Points
    {
        get
        {
            // This may rescan and replace the contents of the list returned before.
            Refresh();
            return _points;
        }
    }

    /// <summary>Are you standing inside what one of these anchors covers?</summary>
    public static bool Covers(Vector3 position) => Covers(Points, position);

    /// <summary>
    /// The same, against a list somebody already worked out.
    /// </summary>
    public static bool Covers(IReadOnlyList<Vector3> points, Vector3 position)
    {
        foreach (Vector3 anchor in points)
        {
            // Only horizontal distance counts. Height is ignored, so standing above or below an
            // anchor still counts as being at it.
            float dx = anchor.X - position.X, dz = anchor.Z - position.Z;
            // Squared distances avoid a square root. A Radius of 30 compares against 900.
            if (dx * dx + dz * dz <= Radius * Radius) return true;
        }
        return false;
    }

    private static void Refresh()
    {
        BuildField build = BuildField.Current;
        ulong now = Time.GetTicksMsec();
        // _scannedAt starts at 0, so the first call always scans. A change of BuildField rescans
        // at once, whatever the age of the cache.
        if (ReferenceEquals(build, _scannedFrom) && now - _scannedAt < CacheMs && _scannedAt != 0) return;
        _scannedFrom = build;
        _scannedAt = now;
        // Cleared before the null check, so with no BuildField the list is empty rather than
        // holding the last world's anchors.
        _points.Clear();
        if (build is null) return;
        foreach (BuildRecord record in build.Records)
        {
            // Records whose item is no longer in the database are skipped rather than failing the
            // scan.
            if (!ItemDatabase.Has(record.ItemId)) continue;
            if (Anchoring(ItemDatabase.Get(record.ItemId))) _points.Add(record.Position);
        }
    }
}
