using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Godot;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Debug;
using Zalteno.Core.Net;
using Zalteno.Core.World.Persistence;

namespace Zalteno.Core.World.Life;

/// <summary>The realised alien creatures of a level: a disposable presentation layer, not a source
/// of truth.
/// </summary>
/// <remarks>
/// Cell population is deferred: a cell is read on a worker thread and realised on the main thread.
/// </remarks>
public sealed partial class AnimalField : Node, IAnimalHabitat, ISightWorld
{
    // ---------------------------------------------------------------- presentation of shots

    /// <summary>A damage pool already on the ground.</summary>
    private sealed class ActiveAcidPool
    {
        public required int Id { get; init; }
        public required Vector3 Position { get; init; }
        public required float Radius { get; init; }
        /// <summary>
        /// Remaining and DamageTickIn are plain fields because they change over the pool's life.
        /// The other members are fixed once the pool is created.
        /// </summary>
        public float Remaining;
        public required float Dps { get; init; }
        public float DamageTickIn;
    }

    /// <summary>
    /// Keyed by the pool's own Id.
    /// </summary>
    private readonly Dictionary<int, ActiveAcidPool> _acidPools = new();

    private readonly List<FlyingAcidGlob> _flyingAcid = new();

    private sealed class FlyingAcidGlob
    {
        public required int SourceId { get; init; }
        public required Vector3 Target { get; init; }
        /// <summary>
        /// Nullable: a glob may have no pool target, whatever its Target.
        /// </summary>
        public Vector3? PoolTarget { get; init; }
        public required float PoolRadius { get; init; }
        public required float DirectDamage { get; init; }
        public required int Tier { get; init; }
        /// <summary>
        /// Remaining is the only member of a glob that changes in flight.
        /// </summary>
        public float Remaining;
    }

    private readonly Dictionary<int, BossVisuals.AcidPoolNode> _acidPoolVisuals = new();
    private int _nextAcidPoolId = 1;

    // ---------------------------------------------------------------- the wire

    public readonly record struct CrowdEntry(int Id, int Species, Vector3 Position, float Yaw, float Heading, float Speed);

    private readonly Dictionary<int, AnimalRecord> _crowdReplicas = new();
    private readonly List<int> _crowdGone = new();
    private byte[] _crowdBuffer = Array.Empty<byte>();

    /// <summary>Which animals each connection holds a replica of.</summary>
    private readonly Dictionary<long, Dictionary<int, bool>> _views = new();
    private readonly List<int> _scratchIds = new();
    private readonly List<long> _scratchPeers = new();

    private readonly Dictionary<int, AnimalRecord> _animals = new();
    private readonly Dictionary<long, List<AnimalRecord>> _cells = new();
    private readonly HashSet<long> _cellsInFlight = new();
    /// <summary>
    /// This is the only hand-off between the worker thread that reads a cell and the main thread
    /// that realises it, which is why it is concurrent.
    /// </summary>
    private readonly ConcurrentQueue<(long Key, List<AnimalRecord> Animals)> _realisedCells = new();
    private readonly CancellationTokenSource _cellCancellation = new();
    private readonly List<(float Distance, AnimalRecord Animal)> _ranked = new();
    private readonly List<AnimalRecord> _activeRecords = new();
    private readonly List<AnimalRecord> _drowsy = new();

    /// <summary>Whether `_drowsy` is due re-collecting. Starts dirty so `_drowsy` can never be
    /// read uncollected.
    /// </summary>
    private bool _drowsyDirty = true;
    private readonly List<AnimalRecord> _nearCrowd = new();
    private readonly List<Vector3> _players = new();
    private readonly List<long> _playerPeers = new();
    private readonly List<Presence> _presences = new();
    private readonly Dictionary<long, PlayerTrail> _trails = new();
    private readonly List<SoundEvent> _sounds = new();
    private readonly List<ulong> _soundTimes = new();
    private Ambience _ambient = Ambience.Noon;

    private byte[] _packBuffer = Array.Empty<byte>();

    private double _saveIn = AutosaveStagger.First(AutosaveInterval, 3);

    /// <summary>The trace of where each player has been, per player.</summary>
    public Spoor Spoor { get; } = new();

    private double _costIn = 1d;
    private readonly Queue<Action> _warm = new();
    private readonly List<ScriptedAnimal> _scriptedScratch = new();
    private bool[] _packedFresh = Array.Empty<bool>();
    private int[] _packedIds = Array.Empty<int>();
    private byte[] _sliceBuffer = Array.Empty<byte>();

    /// <summary>Hostile animals that may exist at once.</summary>
    public static int MaxActive { get; private set; } = 32;

    /// <summary>
    /// Read once, when the type is first used, from the user arguments Godot passes after "--". It
    /// only matches an exact "--indoorcheck", so "--indoorcheck=1" leaves it off, and arguments
    /// changed later have no effect.
    /// </summary>
    private static readonly bool IndoorCheck = Array.IndexOf(OS.GetCmdlineUserArgs(), "--indoorcheck") >= 0;
}
