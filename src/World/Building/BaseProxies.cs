/*
 * Turns a BuildField's building records into one merged, vertex-coloured box mesh per 32 m ground
 * cell, shown only from 210 m outward. _Process watches the field's records version. It copies the
 * records and runs Build on a worker task, either at once on the first pass or after the version
 * has differed for a second. When that task completes, Swap replaces or frees only the cells whose
 * content hash changed or that vanished. Build places each item's boxes from BuildShapes in its
 * cell's local space, and AddBox writes four vertices and two triangles per face.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.World.Building;

public sealed partial class BaseProxies : Node3D
{
    public const string NodeName = "BaseProxies";

    /// One chunk. The field's 8 m dropped too finely for a few tens of houses.
    private const float CellSize = 32f;

    /// MeshInstance3D drops out below 210 and a visibility range can never be left
    /// degenerate. Local <see cref="PickupProxies"/> draws its rubble at this
    /// distance, so the hut does not pop first.
    private const float DrawFrom = 210f;
    private const float DrawTo = 3000f;

    /// <summary>
    /// Drawn node per cell, with the hash of the records that built it, so Swap can keep unchanged
    /// cells untouched.
    /// </summary>
    private readonly Dictionary<Vector2I, (MeshInstance3D Node, int Hash)> _drawn = new();
    private StandardMaterial3D _material;
    /// <summary>
    /// Non-null only while a Build runs; at most one build is in flight at a time.
    /// </summary>
    private Task<Dictionary<Vector2I, Cell>> _building;
    /// <summary>
    /// Starts at -1 so the first pass builds at once instead of waiting out RebuildDelay.
    /// </summary>
    private int _builtVersion = -1;
    /// <summary>
    /// Seconds the records version has differed from the built one with no build running; reset
    /// whenever they match or a build is pending.
    /// </summary>
    private double _quietFor;

    /// Trimmed ~4 cm a side. z-fighting is not forgiven at hut scale.
    private const float Inset = 0.04f;

    /// Gates, logs and the sleeping bag are small. Flagstone and snow (probe 110) do not.
    private const float SmallestSeen = 0.8f;

    /// The albedo carries the grain; the tint only darkens. Lit twice, it clips.
    private const float TextureShade = 0.9f;

    public required BuildField Field { get; init; }

    /// Regenerated this late at worst. Falling probes after a break would otherwise make the
    /// proxies flicker in and out — the one effect this exists to remove.
    private const double RebuildDelay = 1.0;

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
    /// Blocks until a pending build ends, so no worker task is still running after the node leaves
    /// the tree.
    /// </summary>
    public override void _ExitTree() => _building?.Wait();

    public override void _Process(double delta)
    {
        // The finished result is applied here on the main thread, because only here may nodes be
        // added or freed.
        if (_building is { IsCompleted: true } done)
        {
            _building = null;
            Swap(done.Result);
        }

        // A pending build also resets the timer, so changes made during a build count their delay
        // only from when it ends.
        if (Field.RecordsVersion == _builtVersion || _building != null)
        {
            _quietFor = 0;
            return;
        }

        _quietFor += delta;
        // The timer is not reset when the version changes again, so a steady stream of edits still
        // rebuilds about 1 s after the first one.
        if (_builtVersion >= 0 && _quietFor < RebuildDelay) return;

        _builtVersion = Field.RecordsVersion;
        var records = new List<BuildRecord>();
        records.AddRange(Field.Records);
        // The copy lets the worker read a fixed array while the field's records keep changing on
        // the main thread.
        var snapshot = records.ToArray();
        _building = Task.Run(() => Build(snapshot));
    }

    private void Swap(Dictionary<Vector2I, Cell> cells)
    {
        var gone = new List<Vector2I>();
        foreach (var (cell, (node, hash)) in _drawn)
        {
            // A cell stays only if the new build has it with an equal hash; a changed or missing
            // cell is freed and, if still present, redrawn by the loop below.
            if (cells.TryGetValue(cell, out var now) && now.Hash == hash) continue;
            node.QueueFree();
            gone.Add(cell);
        }

        foreach (var cell in gone) _drawn.Remove(cell);

        foreach (var (cell, data) in cells)
        {
            // Kept cells are skipped here, as are cells whose items gave no boxes.
            if (_drawn.ContainsKey(cell) || data.Indices.Count == 0) continue;
            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)ArrayMesh.ArrayType.Max);
            arrays[(int)ArrayMesh.ArrayType.Vertex] = data.Vertices.ToArray();
            arrays[(int)ArrayMesh.ArrayType.Normal] = data.Normals.ToArray();
            arrays[(int)ArrayMesh.ArrayType.Color] = data.Colors.ToArray();
            arrays[(int)ArrayMesh.ArrayType.Index] = data.Indices.ToArray();

            var mesh = new ArrayMesh();
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            mesh.SurfaceSetMaterial(0, _material);

            var node = new MeshInstance3D
            {
                Name = $"Cell{cell.X}_{cell.Y}",
                Mesh = mesh,
                Position = Centre(cell),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.DoubleSided,
                GIMode = GeometryInstance3D.GIModeEnum.Disabled,
                VisibilityRangeBegin = DrawFrom,
                VisibilityRangeEnd = DrawTo,
                VisibilityRangeEndMargin = 200,
                VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Self,

                // No-op under Jolt today; kept against the settle-idle spike.
                PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off
            };
            AddChild(node);
            // Mesh vertices are relative to Centre(cell), so the node's Position puts them back in
            // field space.
            _drawn[cell] = (node, data.Hash);
            mesh.Dispose();
        }
    }

    /// <summary>
    /// Floors instead of truncating, so negatives land correctly: x = -5 gives floor(-0.156) = -1,
    /// whose Centre is x = -16.
    /// </summary>
    private static Vector2I CellOf(Vector3 position) =>
        new(Mathf.FloorToInt(position.X / CellSize), Mathf.FloorToInt(position.Z / CellSize));

    /// <summary>
    /// Y is 0, so vertex heights stay absolute and only X and Z are shifted.
    /// </summary>
    private static Vector3 Centre(Vector2I cell) =>
        new((cell.X + 0.5f) * CellSize, 0, (cell.Y + 0.5f) * CellSize);

    internal static int BoxCount(BuildRecord[] records)
    {
        var boxes = 0;
        foreach (var cell in Build(records).Values) boxes += cell.Indices.Count / 6;
        // AddBox writes 6 faces of 6 indices, so each box is 36 indices: two boxes give 72 / 6 =
        // 12, then 12 / 6 = 2.
        return boxes / 6;
    }

    private sealed class Cell
    {
        /// <summary>
        /// Combined from every record placed in the cell, in record order. Health and Paint are not
        /// part of it, so a change to only those keeps the drawn node.
        /// </summary>
        public int Hash;
        public readonly List<Vector3> Vertices = new();
        public readonly List<Vector3> Normals = new();
        public readonly List<Color> Colors = new();
        public readonly List<int> Indices = new();
    }

    /// <summary>
    /// Runs on a worker thread and touches no nodes; it returns plain vertex lists that Swap turns
    /// into meshes.
    /// </summary>
    private static Dictionary<Vector2I, Cell> Build(BuildRecord[] records)
    {
        var cells = new Dictionary<Vector2I, Cell>();
        var boxes = new List<(Vector3 Size, Transform3D Local)>();
        foreach (var record in records)
        {
            // Unknown item ids are dropped, as are campfires and anything under 0.8 m in every
            // dimension.
            if (!ItemDatabase.Has(record.ItemId)) continue;
            var definition = ItemDatabase.Get(record.ItemId);
            var size = definition.WorldSize;

            // Matched to the mesh, which skips its own lights and its flame under 0.8 m.
            if (record.ItemId == "campfire"
                || MathF.Max((float)size.X, MathF.Max((float)size.Y, (float)size.Z)) < SmallestSeen) continue;

            var kind = BuildKinds.Of(definition);
            boxes.Clear();
            BuildShapes.Boxes(kind, size, boxes);

            // Closed doors and gates get their leaves drawn shut at angle 0; open ones show only
            // the frame boxes.
            if (kind == BuildKind.Door && !record.Open)
                boxes.Add((BuildShapes.Leaf(size).Item1, BuildShapes.LeafTransform(size, 0f)));
            else if (kind == BuildKind.DoubleGate && !record.Open)
            {
                boxes.Add((BuildShapes.GateLeaf(size, true).Item1, BuildShapes.GateLeafTransform(size, 0f, true)));
                boxes.Add((BuildShapes.GateLeaf(size, false).Item1, BuildShapes.GateLeafTransform(size, 0f, false)));
            }

            var cell = CellOf(record.Position);
            if (!cells.TryGetValue(cell, out var data)) cells[cell] = data = new Cell();
            // Folds every visible field of the record into the cell's running hash, which starts
            // at 0.
            data.Hash = HashCode.Combine(data.Hash, record.ItemId, record.Position, record.Yaw, record.Open);

            // Item placement is a yaw about Up, then an offset from the cell centre; each box's
            // own transform is applied after it.
            var origin = record.Position - Centre(cell);
            var basis = new Basis(Vector3.Up, record.Yaw);
            var placed = new Transform3D(basis, origin);
            // Alpha is forced to 1, and the item tint is dimmed by TextureShade.
            var paint = new Color(definition.Tint.R * TextureShade, definition.Tint.G * TextureShade, definition.Tint.B * TextureShade, 1);

            foreach (var (size_, local) in boxes) AddBox(data, placed * local, size_, paint);
        }

        return cells;
    }

    /// Smaller than the solid by Inset, floored at 1 cm. A slab only 6 cm thick would
    /// otherwise collapse to zero and turn coplanar with its neighbour.
    private static void AddBox(Cell into, Transform3D at, Vector3 size, Color paint)
    {
        // Example: a 1 m edge gives half 0.46, drawn at 0.92 m; a 0.06 m slab gives 0.03 - 0.04 =
        // -0.01, floored to 0.01 and drawn 2 cm thick.
        var half = size * 0.5f - Vector3.One * Inset;
        half = half.Max(Vector3.One * 0.01f);

        // Each face is its outward normal N and two in-plane axes U and V; corners are the face
        // centre plus or minus U and V scaled by the half extents.
        ReadOnlySpan<(Vector3 N, Vector3 U, Vector3 V)> faces =
        [
            (Vector3.Right, Vector3.Up, Vector3.Back),
            (Vector3.Left, Vector3.Back, Vector3.Up),
            (Vector3.Up, Vector3.Back, Vector3.Right),
            (Vector3.Down, Vector3.Right, Vector3.Back),
            (Vector3.Back, Vector3.Right, Vector3.Up),
            (Vector3.Forward, Vector3.Up, Vector3.Right)
        ];

        foreach (var (n, u, v) in faces)
        {
            var centre = n * half;
            var du = u * half;
            var dv = v * half;

            var start = into.Vertices.Count;
            // Corners go around the quad in order (-U-V, +U-V, +U+V, -U+V) so the two triangles
            // below share the diagonal from corner 0 to corner 2.
            into.Vertices.Add(at * (centre - du - dv));
            into.Vertices.Add(at * (centre + du - dv));
            into.Vertices.Add(at * (centre + du + dv));
            into.Vertices.Add(at * (centre - du + dv));

            // Only the basis rotates the normal; translation must not apply. It is renormalised in
            // case the box transform scales.
            var normal = (at.Basis * n).Normalized();
            for (var i = 0; i < 4; i++)
            {
                into.Normals.Add(normal);
                into.Colors.Add(paint);
            }

            // Triangles (0, 2, 1) and (0, 3, 2) split the quad along its 0-2 diagonal.
            into.Indices.AddRange([start, start + 2, start + 1, start, start + 3, start + 2]);
        }
    }
}
