/*
 * Holds the vehicle field's shared state: interval timers, a counter for placed ids, records and
 * spawned bodies keyed by vehicle id, destroyed-vehicle tracking, scratch lists, and buffers for
 * what a blast touches.
 */
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// Multiplayer replication for vehicles: wrecks appear and vanish as players approach,
/// and seat, controller and vehicle state changes replicate to all peers.
/// </summary>
public sealed partial class VehicleField : Node
{
    public readonly record struct VehicleReturn(Vector3 SpawnAt, bool Board, string Label)
    {
        /// <summary>
        /// Each property is declared explicitly and set from its constructor parameter, so it stays
        /// init-only and can be replaced with a with expression.
        /// </summary>
        public Vector3 SpawnAt { get; init; } = SpawnAt;
        public bool Board      { get; init; } = Board;
        public string Label    { get; init; } = Label;
    }

    public enum VehicleDamageOutcome { Damaged, Wrecked, Destroyed }

    /// <summary>
    /// Both timers start at the full interval value rather than zero.
    /// </summary>
    private double _saveIn = AutosaveInterval;
    private double _streamIn = StreamInterval;
    private long _nextPlaced = 1;

    private readonly HashSet<long> _blasting = new();
    private readonly List<(int Domain, BuildRecord Record)> _blastPieces = new();
    private readonly List<(long Id, Vector3 Pos, float Radius)> _blastTown = new();
    private readonly List<(long Id, Vector3 Pos, float Radius)> _blastFurniture = new();
    private readonly List<(AnimalId Id, Vector3 Pos)> _blastAnimals = new();
    private readonly List<TreePlacement> _blastTrees = new();

    public static readonly RecipeIngredient PatchCost = new("scrap_metal", 2);

    private static void AddToTotals(Dictionary<string, int> totals, string itemId, int count)
    {
        // GetValueOrDefault yields 0 for an absent key, so adding 3 to a new item stores 3, and
        // adding 2 more gives 5.
        totals[itemId] = totals.GetValueOrDefault(itemId) + count;
    }

    private readonly WreckSites.Memo _wreckMemo = new();
    private readonly Dictionary<long, VehicleRecord> _records = new();
    private readonly Dictionary<long, Vehicle> _bodies = new();
    private readonly HashSet<long> _destroyed = new();
    /// <summary>
    /// Keyed by the same vehicle id as the destroyed set.
    /// </summary>
    private readonly Dictionary<long, double> _destroyedAt = new();
    private readonly List<WreckPlacement> _scratch = new();
    private readonly List<Vector3> _scratchFoci = new();
    private readonly List<long> _scratchEvict = new();
}
