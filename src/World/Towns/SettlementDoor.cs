using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.World.Towns;

/// <summary>
/// A door in a settlement, present while its building is: the leaf drawn and
/// collidable, and the same call answers somebody asking for it.
/// </summary>
[GlobalClass]
public sealed partial class SettlementDoor : StaticBody3D
{
    private const float SwingSpeed = 5f;
    private const float QuarterTurn = MathF.PI / 2f;

    public long DoorId { get; private init; }
    public bool IsOpen { get; private set; }
    public float OpeningHeight { get; private init; }

    /// <summary>
    /// The leaf's own size, which for a piece whose opening is wider than the leaf is
    /// not the footprint <see cref="StaticBody3D.GlobalTransform"/> describes.
    /// </summary>
    public Vector3 LeafSize => BuildShapes.Leaf(_size).Size;

    /// <summary>
    /// Where the leaf's shape sits in the world, for somebody keeping somebody off it.
    /// Reads the live hull rather than <see cref="_angle"/>, which the swing has not
    /// caught up to yet.
    /// </summary>
    public Transform3D LeafGlobalTransform =>
        _hull is not null && GodotObject.IsInstanceValid(_hull)
            ? _hull.GlobalTransform
            : GlobalTransform * BuildShapes.LeafTransform(_size, _angle);

    private Vector3 _size;
    private Vector3 _artScale = Vector3.One;
    private Node3D _leaf;
    private CollisionShape3D _hull;
    private float _angle;

    /// <summary>
    /// The piece index keeps its low 16 bits, so index 65536 packs the same as 0. The building id
    /// sits above them, e.g. building 3, piece 2 packs to 196610.
    /// </summary>
    public static long Pack(int buildingId, int pieceIndex) =>
        ((long)buildingId << 16) | (uint)(pieceIndex & 0xFFFF);

    public static SettlementDoor Create(long id, Transform3D at, Vector3 size, Node3D art, Vector3 artSize, uint layer, bool open,
        Node3D frame = null)
    {
        // The leaf is smaller than its footprint where the piece's opening is wider
        // than the leaf, and the two answers disagree about what should block.
        Vector3 hull = BuildShapes.Leaf(size).Size, artigial = BuildShapes.Leaf(artSize).Size;
        var door = new SettlementDoor
        {
            Name = $"Door{id}",
            DoorId = id,
            Transform = at,
            OpeningHeight = BuildShapes.Opening(size).Y,
            CollisionLayer = layer,
            CollisionMask = 0,
            _size = size,
            _artScale = new Vector3(hull.X / artigial.X, hull.Y / artigial.Y, hull.Z / artigial.Z),
        };

        // One shape that swings, so the leaf blocks where it is drawn. The mesh swings
        // with it.
        door._hull = new CollisionShape3D
        {
            Name = "LeafHull",
            Shape = new BoxShape3D { Size = hull },
        };
        door.AddChild(door._hull);

        if (art is not null)
        {
            door._leaf = art;
            art.Name = "Leaf";
            door.AddChild(art);
        }

        // The frame stands still around the opening; only the leaf swings.
        if (frame is not null)
        {
            frame.Name = "Frame";
            door.AddChild(frame);
        }

        // Placed at its final angle at once, so a door created open never swings on its first
        // frames.
        door.SetOpen(open, immediate: true);
        return door;
    }

    public void SetOpen(bool open, bool immediate = false)
    {
        IsOpen = open;
        if (immediate)
        {
            _angle = open ? QuarterTurn : 0f;
            ApplyLeaf();
            SetProcess(false);
            return;
        }
        // The swing runs in _Process, which switches itself off once the angle reaches its target.
        SetProcess(true);
    }

    public override void _Process(double delta)
    {
        float target = IsOpen ? QuarterTurn : 0f;
        // At 5 radians a second a quarter turn takes about 0.31 s.
        _angle = Mathf.MoveToward(_angle, target, SwingSpeed * (float)delta);
        ApplyLeaf();
        if (Mathf.IsEqualApprox(_angle, target)) SetProcess(false);
    }

    private void ApplyLeaf()
    {
        Transform3D local = BuildShapes.LeafTransform(_size, _angle);
        if (_hull is not null) _hull.Transform = local;
        // The art takes the hull's transform plus its own scale, so the drawn leaf follows the
        // collider.
        if (_leaf is not null) _leaf.Transform = local.ScaledLocal(_artScale);
    }

    /// <summary>
    /// Where the door a piece id names stands, read off the settlement so this and the
    /// building wear the same answer.
    /// </summary>
    public static Vector3? PositionOf(SettlementNetwork civil, long id)
    {
        // Generation swaps the civil out underneath us, and the old network never gets a
        // frame to say so, so an index of its pieces just gets thrown away when it changes.
        if (!ReferenceEquals(_indexedFor, civil))
        {
            // The index is static, so every door shares it, and it holds only one network at a
            // time.
            ById.Clear();
            foreach (SettlementBuilding building in civil.Buildings) ById[building.Id] = building;
            _indexedFor = civil;
        }

        // Reverses Pack; a piece index of 65536 or more never round-trips.
        var buildingId = (int)(id >> 16);
        var piece = (int)(id & 0xFFFF);
        // A negative piece index from a negative packed id is not guarded here.
        if (!ById.TryGetValue(buildingId, out SettlementBuilding found) || piece >= found.Pieces.Length)
            return null;

        PiecePlacement placement = found.Pieces[piece];
        // An id naming a real piece that is not a doorway, such as an arch, gets no position.
        if (!IsDoorway(placement.Piece))
            return null;

        return new Vector3(placement.X, placement.Y, placement.Z);
    }

    private static readonly Dictionary<int, SettlementBuilding> ById = new();
    private static SettlementNetwork _indexedFor;

    /// <summary>
    /// Whether a settlement piece is a closure: an arch takes the place of a doorway
    /// but offers it no door to open, so the two hang different answers off the same
    /// footprint.
    /// </summary>
    public static bool IsDoorway(string pieceId) => pieceId.EndsWith("_doorway", StringComparison.Ordinal);
}
