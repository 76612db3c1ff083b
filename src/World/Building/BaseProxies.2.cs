using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.World.Building;

public sealed partial class BaseProxies : Node3D
{
    public const string NodeName = "BaseProxies";

    /// <summary>
    /// Ground cell edge in world units; CellOf and Centre both use it, so the two stay consistent.
    /// </summary>
    private const float CellSize = 32.0f;

    /// <summary>
    /// The proxy shows only between these distances from the camera.
    /// </summary>
    private const float DrawFrom = 130.0f;
    private const float DrawTo = 3000.0f;
    /// <summary>
    /// Each box face is pulled in by this much per side, so proxies sit just inside the real
    /// model's outline.
    /// </summary>
    private const float Inset = 0.04f;

    // Items whose largest extent is below this get no proxy
    private const float SmallestSeen = 0.8f;

    // The proxy texture's flat idea of the item's colour, darkened one notch so they
    // read as a further step from the real model
    private const float TextureShade = 0.9f;

    /// <summary>
    /// Seconds a version change must wait before a rebuild, except the first build, which starts at
    /// once.
    /// </summary>
    private const double RebuildDelay = 1.0;

    public required BuildField Field { get; init; }

    // A cell that holds only small castings has no geometry and no node
    private readonly Dictionary<Vector2I, (MeshInstance3D View, int Content)> _drawn = new();

    private StandardMaterial3D _material = null!;
    /// <summary>
    /// -1 is never a real built version, so the first _Process always counts as a change.
    /// </summary>
    private int _builtVersion = -1;
    /// <summary>
    /// Counts from the first frame a change is seen and is reset only while nothing is pending, so
    /// further changes do not push the rebuild back.
    /// </summary>
    private double _quietFor;
    /// <summary>
    /// At most one build runs at a time; _Process will not start another until this one has been
    /// swapped in.
    /// </summary>
    private Task<Dictionary<Vector2I, Cell>>? _building;

    public int DrawnCount => _drawn.Count;

    public override void _Ready()
    {
        _material = new StandardMaterial3D
        {
            VertexColorUseAsAlbedo = true,
            VertexColorIsSrgb = true,
            Roughness = TextureShade
        };
    }

    /// <summary>
    /// Blocks until a pending build ends, so no background task is left running after the node
    /// leaves the tree.
    /// </summary>
    public override void _ExitTree() => _building?.Wait();

    public override void _Process(double delta)
    {
        if (_building is { IsCompleted: true } finished)
        {
            _building = null;
            Swap(finished.Result);
        }

        // While a build is running, later changes wait; the version check after the swap picks
        // them up.
        if (Field.RecordsVersion == _builtVersion || _building is not null)
        {
            _quietFor = 0.0;
            return;
        }

        _quietFor += delta;
        if (_builtVersion >= 0 && _quietFor < RebuildDelay)
        {
            return;
        }

        // Taken before the snapshot, so a change made during the build shows as a new version
        // afterwards.
        _builtVersion = Field.RecordsVersion;

        // Build runs on another thread, so it gets a copy of the records rather than the live
        // collection.
        var records = new List<BuildRecord>();
        records.AddRange(Field.Records);
        var snapshot = records.ToArray();

        _building = Task.Run(() => Build(snapshot));
    }

    private void Swap(Dictionary<Vector2I, Cell> cells)
    {
        // A cell that has kept its surface keeps its mesh; the rest are replaced. Placing
        // and breaking both change the hash, so a cell is never judged by its count alone
        var keys = new List<Vector2I>();
        foreach (var (cell, (view, hash)) in _drawn)
        {
            // Each cell missing from the new build or carrying a different hash loses its node.
            if (!cells.TryGetValue(cell, out var current) || current.Hash != hash)
            {
                view.QueueFree();
                keys.Add(cell);
            }
        }

        foreach (var key in keys)
        {
            _drawn.Remove(key);
        }

        foreach (var (cell, data) in cells)
        {
            // A cell with no triangles, for instance when BuildShapes gave no boxes, gets no node
            // and no entry.
            if (_drawn.ContainsKey(cell) || data.Indices.Count == 0)
            {
                continue;
            }

            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex] = data.Vertices.ToArray();
            arrays[(int)Mesh.ArrayType.Normal] = data.Normals.ToArray();
            arrays[(int)Mesh.ArrayType.Color] = data.Colors.ToArray();
            arrays[(int)Mesh.ArrayType.Index] = data.Indices.ToArray();

            using var mesh = new ArrayMesh();
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            mesh.SurfaceSetMaterial(0, _material);

            // Vertices are relative to the cell centre, so the node sits at Centre(cell). The far
            // end fades out over a 200-unit margin.
            var view = new MeshInstance3D
            {
                Name = $"Cell{cell.X}_{cell.Y}",
                Mesh = mesh,
                Position = Centre(cell),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.DoubleSided,
                GIMode = GeometryInstance3D.GIModeEnum.Disabled,
                VisibilityRangeBegin = DrawFrom,
                VisibilityRangeEnd = DrawTo,
                VisibilityRangeEndMargin = 200.0f,
                VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Self,
                PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off
            };

            AddChild(view);
            _drawn[cell] = (view, data.Hash);
        }
    }

    /// <summary>
    /// Floors instead of truncating, so negative positions land in their own cells: x = -1 gives
    /// cell -1, and x = 40 gives cell 1.
    /// </summary>
    private static Vector2I CellOf(Vector3 position) =>
        new(Mathf.FloorToInt(position.X / CellSize), Mathf.FloorToInt(position.Z / CellSize));

    private static Vector3 Centre(Vector2I cell) =>
        new((cell.X + 0.5f) * CellSize, 0.0f, (cell.Y + 0.5f) * CellSize);

    private sealed class Cell
    {
        public int Hash;
        public readonly List<Vector3> Vertices = new();
        public readonly List<Vector3> Normals = new();
        public readonly List<Color> Colors = new();
        public readonly List<int> Indices = new();
    }

    internal static int BoxCount(BuildRecord[] records)
    {
        var count = 0;
        foreach (var cell in Build(records).Values)
        {
            // Every box adds 6 faces of 6 indices, so 36 indices make one box.
            count += cell.Indices.Count / 36;
        }

        return count;
    }

    /// <summary>
    /// All records in one ground cell are merged into a single Cell, whose hash folds in each
    /// record in the order given.
    /// </summary>
    private static Dictionary<Vector2I, Cell> Build(BuildRecord[] records)
    {
        var cells = new Dictionary<Vector2I, Cell>();
        var boxes = new List<(Vector3 Size, Transform3D Offset)>();

        foreach (var record in records)
        {
            if (!ItemDatabase.Has(record.ItemId))
            {
                continue;
            }

            var item = ItemDatabase.Get(record.ItemId);
            var size = item.WorldSize;

            // Small castings are left out of the proxies. Judged by the largest extent,
            // not the volume, so a board one casting thick is still a board
            if (Math.Max(size.X, Math.Max(size.Y, size.Z)) < SmallestSeen)
            {
                continue;
            }

            var kind = BuildKinds.Of(item);

            boxes.Clear();
            BuildShapes.Boxes(kind, size, boxes);

            if (kind == BuildKind.Door && !record.Open)
            {
                // Closed, the leaf is added to the frame's boxes, so one rotation carries both
                var (leafSize, _) = BuildShapes.Leaf(size);
                boxes.Add((leafSize, BuildShapes.LeafTransform(size, 0.0f)));
            }

            // The cell is chosen by the record's own position only, so an item's boxes may reach
            // past the cell edge.
            var cell = CellOf(record.Position);
            if (!cells.TryGetValue(cell, out var mesh))
            {
                mesh = new Cell();
                cells[cell] = mesh;
            }

            mesh.Hash = HashCode.Combine(mesh.Hash, record.ItemId, record.Position, record.Yaw, record.Open);

            // The record's yaw about Up, moved to its position relative to the cell centre;
            // composed with each box offset below.
            var orientation = new Transform3D(new Basis(Vector3.Up, record.Yaw), record.Position - Centre(cell));
            // Every colour channel of the tint is scaled by 0.9, and the result is fully opaque.
            var paint = new Color(item.Tint.R * TextureShade, item.Tint.G * TextureShade, item.Tint.B * TextureShade, 1.0f);

            foreach (var (boxSize, offset) in boxes)
            {
                AddBox(mesh, orientation * offset, boxSize, paint);
            }
        }

        return cells;
    }

    // A box of any size, freely rotated to follow the record exactly
    private static void AddBox(Cell into, Transform3D at, Vector3 size, Color paint)
    {
        // Half extents less the inset, kept at 0.01 at least: a 0.08 side gives 0.04 - 0.04 = 0,
        // which becomes 0.01.
        var half = size * 0.5f - Vector3.One * Inset;
        half = half.Max(Vector3.One * 0.01f);

        // Each face has its normal and two in-plane axes. The pairs are ordered so every face
        // winds clockwise seen from outside, which Godot treats as the front.
        ReadOnlySpan<(Vector3 Normal, Vector3 UAxis, Vector3 VAxis)> faces =
        [
            (Vector3.Right, Vector3.Up, Vector3.Back),
            (Vector3.Left, Vector3.Back, Vector3.Up),
            (Vector3.Up, Vector3.Back, Vector3.Right),
            (Vector3.Down, Vector3.Right, Vector3.Back),
            (Vector3.Back, Vector3.Right, Vector3.Up),
            (Vector3.Forward, Vector3.Up, Vector3.Right)
        ];

        foreach (var (normal, uAxis, vAxis) in faces)
        {
            // Multiplying axis by axis picks out the half extent along that axis, for example Up
            // times (0.5, 0.2, 1) gives (0, 0.2, 0).
            var uOffset = uAxis * half;
            var vOffset = vAxis * half;
            var centre = normal * half;

            var first = into.Vertices.Count;
            into.Vertices.Add(at * (centre - uOffset - vOffset));
            into.Vertices.Add(at * (centre + uOffset - vOffset));
            into.Vertices.Add(at * (centre + uOffset + vOffset));
            into.Vertices.Add(at * (centre - uOffset + vOffset));

            // Normalised, because the box offset's basis may not be of unit length.
            var worldNormal = (at.Basis * normal).Normalized();
            for (var i = 0; i < 4; i++)
            {
                into.Normals.Add(worldNormal);
                into.Colors.Add(paint);
            }

            // Two triangles per quad, using corners 0-2-1 and 0-3-2, with indices offset by the
            // vertices already in the cell.
            into.Indices.AddRange([first, first + 2, first + 1, first, first + 3, first + 2]);
        }
    }
}
