using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// The vehicles of the world, scattered and player-built alike. Records are keyed by
/// <b>placement id</b>; built ids count up from <see cref="_nextPlaced"/>. Near players a record
/// may own a live body.
/// </summary>
public sealed partial class VehicleField : Node
{
    /// <summary>Scrap a wreck patch costs.</summary>
    public static readonly Items.RecipeIngredient PatchCost = new("scrap_metal", 2);

    /// <summary>Where a returning vehicle spawns, whether the driver boards it, and its label.</summary>
    public readonly record struct VehicleReturn(Vector3 SpawnAt, bool Board, string Label);

    // Scratch lists reused each tick.
    private readonly List<(int Piece, BuildRecord Rec)> _blastPieces = new();

    private readonly List<(long Key, Vector3 Pos, float Radius)> _blastTown = new();

    private readonly List<(long Key, Vector3 Pos, float Radius)> _blastFurniture = new();
    private readonly List<(AnimalId Id, Vector3 Pos)> _blastAnimals = new();
    private readonly List<TreePlacement> _blastTrees = new();
    private readonly Dictionary<long, VehicleRecord> _records = new();
    /// <summary>
    /// Live bodies share the placement-id keys of _records. Only records near players have an entry
    /// here, so a missing key does not mean the record is gone.
    /// </summary>
    private readonly Dictionary<long, Vehicle> _bodies = new();
    /// <summary>
    /// A set, so marking the same id destroyed twice keeps a single entry.
    /// </summary>
    private readonly HashSet<long> _destroyed = new();
    private readonly List<WreckPlacement> _scratch = new();
    private readonly List<Vector3> _scratchFoci = new();
    /// <summary>
    /// Reused for eviction ids, so bodies are not removed from _bodies while it is being
    /// enumerated.
    /// </summary>
    private readonly List<long> _scratchEvict = new();
    /// <summary>
    /// Save and stream timers start at different values, so the first stream pass comes well before
    /// the first save.
    /// </summary>
    private double _saveIn = 30.0;
    private double _streamIn = 0.5;

    /// <summary>Next placement id handed to a built vehicle.</summary>
    private long _nextPlaced = 1;

    /// <summary>Result of damage to a vehicle.</summary>
    public enum VehicleDamageOutcome { Damaged, Wrecked, Destroyed }
}
