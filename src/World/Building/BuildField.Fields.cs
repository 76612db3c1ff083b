using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Persistence;

namespace Zalteno.Core.World.Building;

/// <summary>
/// The standing-structure service (MAP.md §13). Holds every piece's record on every peer — the
/// shared spatial fact support, offline play and the client map all read (§13.3) — renders a 16 m
/// chunk around each peer, turns collider hits into piece ids, and on the authority decides what
/// may be built and when a cut structure lets go.
///
/// Singular rule: the authority decides, everyone else follows.
/// </summary>
public sealed partial class BuildField : Node
{
    private readonly Dictionary<int, CampSection> _teamStores = [];
    private readonly Dictionary<string, CampSection> _personalStores = [];
    private readonly Dictionary<int, BuildRecord> _records = [];
    private readonly BuildSpatialIndex _spatial = new();
    private readonly Dictionary<int, StructureBox> _boxes = [];
    private readonly Dictionary<int, float> _supports = [];
    /// <summary>
    /// A set, so a seed marked twice is re-evaluated once.
    /// </summary>
    private readonly HashSet<int> _dirtySupportSeeds = [];
    private readonly Dictionary<int, BuildPiece> _pieces = [];   // live nodes only — a sliver of the records
    private readonly HashSet<int> _dynamicIds = [];
    private readonly HashSet<int> _stationIds = [];              // every workbench/forge/chemist piece, for 6 m reach
    private readonly HashSet<int> _respawnIds = [];
    private readonly Dictionary<Vector2I, HashSet<int>> _staticByChunk = [];
    private readonly List<int> _pendingSpawns = [];              // the budget's overflow, best-first
    private readonly List<Vector2I> _pendingChunks = [];         // the rings waiting their turn on the budget
    /// <summary>
    /// The scratch collections are reused across calls instead of allocated each time. A method
    /// filling one must finish with it before another user of the same list runs.
    /// </summary>
    private readonly List<int> _scratchEvict = [];
    private readonly List<Vector2I> _scratchEvictChunks = [];
    private readonly List<int> _scratchIds = [];
    private readonly List<int> _scratchTownQueryIds = [];
    private readonly List<int> _scratchSnapIds = [];
    private readonly Dictionary<int, BuildRecord> _scratchSnapRecords = [];
    private readonly List<(StructureBox Box, float Height)> _scratchTownBoxes = [];
    private readonly List<int> _scratchComponent = [];
    private readonly List<Vector3> _streamedFoci = [];
    private readonly Dictionary<int, double> _collapsing = [];   // an unreached unstable id, when it gives way (clock + delay)
    /// The settlement doors that stand open (§16.2.13), settlement and door packed into one key —
    /// open is this set, nothing per-town; the durable state is owner-held and exports with the settlements.
    private readonly HashSet<long> _openSettlementDoors = [];
    private double _saveIn = AutosaveStagger.First(AutosaveInterval, 1);
    private int _nextId = 1;       // the authority mints the ids; remote peers learn them through the records
    private readonly List<Vector3> _scratchFoci = [];
    private double _solarIn = SolarStepInterval;               // the countdown to the next solar check
    private readonly List<int> _solarNearby = [];
    private readonly Dictionary<int, double> _solarStamps = [];    // a sunlit stretch's render, paid once each
    private readonly Dictionary<int, MeshInstance3D> _chargeLamps = [];  // a charging pack's own carried lamp
    /// Live chest nodes by piece id.
    private readonly Dictionary<int, Chest> _chests = [];
    private double _chestCheckIn = ChestCheckInterval;  // the cadence the proximity checks come round at

    private static readonly RandomNumberGenerator RefundRng = MakeRefundRng();

    private sealed class CampSection(Zalteno.Core.Items.Inventory items)
    {
        public Inventory Items { get; } = items;
        public HashSet<long> Viewers { get; } = [];
    }

    // A chest's own box — one store per chest, sorted and watched like a camp's corner.
    private sealed class Chest(Inventory items, int team)
    {
        public Inventory Items { get; } = items;
        public int Team { get; } = team;
        public HashSet<long> Viewers { get; } = [];
    }

    /// Where a charge lamp sits, a hair proud of the piece's local −Z face. A render-only constant.
    internal static readonly Vector3 ChargeLampAt = new(0.05f, 0.47f, -0.33f);

    public enum PlacementCheck
    {
        /// <summary>
        /// Ok is first, so a default PlacementCheck reads as Ok. Reordering the members changes
        /// that.
        /// </summary>
        Ok,
        Blocked,
        Unsupported,
        NoDoorway,
        Protected,
        Claimed,
    }

    private (BuildRecord Record, StoredChest Storage) WithStorage(KeyValuePair<int, BuildRecord> pair)
        => (pair.Value, StorageOf(pair.Key));

    // One axis of a ray-against-box slab test: narrows [t0, t1] to where the ray lies between lo and hi.
    internal static bool ClipSlab(float origin, float dir, float lo, float hi, ref float t0, ref float t1)
    {
        // A ray nearly parallel to this axis never crosses the slab planes. It hits only if its
        // origin already lies between lo and hi, and t0 and t1 are left unchanged. This also
        // avoids dividing by a value near zero.
        if (MathF.Abs(dir) < 1e-6f)
            return origin >= lo && origin <= hi;
        float inv = 1f / dir;
        float near = (lo - origin) * inv;
        float far = (hi - origin) * inv;
        // A negative direction reaches hi before lo, so swap to keep near no greater than far.
        if (near > far)
            (near, far) = (far, near);
        // Intersect the running interval with this slab's. For example, origin 0, dir 2, lo 1, hi
        // 3 gives near 0.5 and far 1.5, so t0 becomes at least 0.5 and t1 at most 1.5.
        t0 = MathF.Max(t0, near);
        t1 = MathF.Min(t1, far);
        // The interval is empty once t1 drops below t0, so a miss on any one axis rejects the
        // whole box.
        return t1 >= t0;
    }
}
