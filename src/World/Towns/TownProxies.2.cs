using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.World.Towns;

/// <summary>
/// The settlements at distance: merged box meshes, one per settlement,
/// standing in the places Townscape would otherwise rebuild.
/// </summary>
/// <remarks>
/// The proxy is the whole settlement in a few hundred triangles of flat boxes
/// painted in the real piece's colour, as seen from far enough away that the
/// missing detail does not show.
/// </remarks>
public sealed partial class TownProxies : Node3D
{
    /// <summary>The scene-tree name the display scenes look this layer up by.</summary>
    public const string NodeName = nameof(TownProxies);

    /// <summary>
    /// Where the proxies take over from Townscape, and where they stop.
    /// </summary>
    /// <remarks>
    /// A proxy draws from four hundred metres out to seven kilometres, fading
    /// out over the last three hundred, so the proxy and the real settlement
    /// do not stand in the view together.
    /// </remarks>
    private const float DrawFrom = 400f;
    private const float DrawTo = 7000f;
    private const double RebuildDelay = 2d;

    private readonly Dictionary<int, MeshInstance3D> _drawn = [];
    private StandardMaterial3D _material = null!;
    private readonly HashSet<int> _dirty = [];
    private double _rebuildIn = -1d;
    private Task? _building;
    private readonly ConcurrentQueue<(int Id, Vector3 Centre, Arrays? Mesh)> _built = new();
    private bool _started;
    private ulong _startedAt;

    /// <summary>How many settlements carry a proxy right now.</summary>
    public int DrawnCount => _drawn.Count;

    public override void _Ready()
    {
        TownDamageField.PieceChanged += OnPieceChanged;
        _material = new StandardMaterial3D
        {
            VertexColorUseAsAlbedo = true,
            VertexColorIsSrgb = true,
            Roughness = 0.92f,
        };
    }

    public override void _ExitTree()
    {
        TownDamageField.PieceChanged -= OnPieceChanged;
        // The worker is waited for before the node leaves the tree, so it cannot go on queuing
        // meshes after the node is gone.
        _building?.Wait();
    }

    private void OnPieceChanged(long key, bool standing)
    {
        // Changes made before the first full build are ignored, because that build marks every
        // settlement dirty anyway.
        if (!_started || WorldRuntime.Current is not { Field.Civil.BuildingsReady: true } world)
        {
            return;
        }

        int building = TownDamageField.BuildingOf(key);
        var buildings = world.Field.Civil.Buildings;
        // A key whose building index is out of range is dropped rather than indexing past the
        // list.
        if (building < 0 || building >= buildings.Count)
        {
            return;
        }

        // A destroyed wall changes the settlement it belongs to; a replaced
        // one has put its shape back.
        var one = buildings[building];
        foreach (var settlement in world.Field.Civil.Settlements)
        {
            float dx = one.X - settlement.X;
            float dz = one.Z - settlement.Z;
            // A building counts toward every settlement whose reach, plus fifty metres, covers it,
            // so a building near two settlements dirties both.
            if (dx * dx + dz * dz <= (settlement.Reach + 50f) * (settlement.Reach + 50f))
            {
                _dirty.Add(settlement.Id);
            }
        }
        // An already running countdown is not restarted, so a burst of changes is rebuilt once,
        // two seconds after the first change rather than the last.
        _rebuildIn = _rebuildIn < 0 ? RebuildDelay : _rebuildIn;
    }

    public override void _Process(double delta)
    {
        Upload();

        if (WorldRuntime.Current is not { Field.Civil.BuildingsReady: true } world)
        {
            return;
        }

        if (!_started)
        {
            // The first frame after buildings are ready marks every settlement dirty and starts
            // building at once, without the rebuild delay.
            _started = true;
            _startedAt = Time.GetTicksMsec();
            foreach (var settlement in world.Field.Civil.Settlements)
            {
                _dirty.Add(settlement.Id);
            }
            Build(world);
            return;
        }

        if (_rebuildIn >= 0)
        {
            _rebuildIn -= delta;
            // Build refuses while the worker is still busy; retrying half a second later keeps a
            // change from being lost while the earlier rebuild finishes.
            if (_rebuildIn < 0 && !Build(world))
            {
                // The dirty ids are kept when Build refuses, so the retry still covers them.
                _rebuildIn = 0.5;
            }
        }
    }

    /// <summary>How many triangles one building's proxy takes, and how far down and up it reaches.</summary>
    internal static (int Triangles, float Bottom, float Top) Measure(
        SettlementBuilding building, HashSet<long> down)
    {
        var into = new Arrays();
        AddBuilding(into, building, Vector3.Zero, down);
        // A building with nothing standing reports zero triangles and a height range of zero.
        if (into.Vertices.Count == 0)
        {
            return (0, 0, 0);
        }

        float bottom = float.PositiveInfinity;
        float top = float.NegativeInfinity;
        foreach (var vertex in into.Vertices)
        {
            bottom = MathF.Min(bottom, vertex.Y);
            top = MathF.Max(top, vertex.Y);
        }
        return (into.Indices.Count / 3, bottom, top);
    }

    // ------------------------------------------------------------------
    // Building one settlement
    // ------------------------------------------------------------------

    /// <summary>Re-reads the dirty settlements on the worker; the meshes are uploaded on the main thread.</summary>
    private bool Build(WorldRuntime world)
    {
        if (_building is { IsCompleted: false })
        {
            return false;
        }

        var civil = world.Field.Civil;
        // The dirty set is copied and cleared on the main thread before the worker starts, so
        // changes that come in during the build mark settlements for the next rebuild instead of
        // being dropped.
        int[] ids = [.. _dirty];
        _dirty.Clear();
        // The worker reads a snapshot of the destroyed pieces taken here, not the live field, so
        // damage arriving mid-build waits for the next rebuild.
        var down = TownDamageField.Current?.SnapshotDown() ?? [];

        _building = Task.Run(() =>
        {
            foreach (int id in ids)
            {
                var settlement = civil.Settlements[id];
                var buildings = civil.BuildingsOf(settlement);
                var centre = new Vector3(settlement.X, settlement.PlaneY, settlement.Z);

                var into = new Arrays();
                foreach (var building in buildings)
                {
                    AddBuilding(into, building, centre, down);
                }
                // An empty mesh is queued as null, so Upload still removes the old proxy of a
                // settlement that now has nothing standing.
                _built.Enqueue((id, centre, into.Indices.Count > 0 ? into : null));
            }
        });
        return true;
    }

    /// <summary>Puts one mesh the worker made on a node, and reports once all of them are up.</summary>
    private void Upload()
    {
        if (!_built.TryDequeue(out var next))
        {
            // The timing report is printed once, after the first full build has been uploaded, and
            // _startedAt is then zeroed so it never prints again.
            if (_startedAt != 0 && _building is { IsCompleted: true } && _built.IsEmpty)
            {
                long triangles = 0;
                foreach (var node in _drawn.Values)
                {
                    triangles += ((ArrayMesh)node.Mesh).SurfaceGetArrayIndexLen(0) / 3;
                }
                GD.Print($"[towns] {_drawn.Count} settlement(s) drawn as distant proxies, " +
                    $"{triangles} triangles, ready in {Time.GetTicksMsec() - _startedAt} ms");
                // Zero marks the report as done, and later rebuilds do not print it.
                _startedAt = 0;
            }
            return;
        }

        // The old node is freed even when the new mesh is null, so a settlement that has been
        // fully destroyed loses its proxy.
        if (_drawn.Remove(next.Id, out var old))
        {
            old.QueueFree();
        }
        if (next.Mesh is not { } mesh)
        {
            return;
        }

        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = mesh.Vertices.ToArray();
        arrays[(int)Mesh.ArrayType.Normal] = mesh.Normals.ToArray();
        arrays[(int)Mesh.ArrayType.Color] = mesh.Colors.ToArray();
        arrays[(int)Mesh.ArrayType.Index] = mesh.Indices.ToArray();

        var array = new ArrayMesh();
        array.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        array.SurfaceSetMaterial(0, _material);

        var proxy = new MeshInstance3D
        {
            Name = $"Proxy{next.Id}",
            Mesh = array,
            Position = next.Centre,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            GIMode = GeometryInstance3D.GIModeEnum.Disabled,
            VisibilityRangeBegin = DrawFrom,
            VisibilityRangeEnd = DrawTo,
            VisibilityRangeEndMargin = 300f,
            VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Self,
            PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off,
        };
        AddChild(proxy);
        _drawn[next.Id] = proxy;
        // The node holds the mesh resource, so only this local handle is released here.
        array.Dispose();
    }

    /// <summary>
    /// Adds one building's standing pieces to the mesh. Town-local (the node
    /// sits on the ground at the centre), which is where the node is built and
    /// what the measuring reads.
    /// </summary>
    private static void AddBuilding(
        Arrays into, SettlementBuilding building, Vector3 centre, HashSet<long> down)
    {
        var forward = new Vector3(building.ForwardX, 0, building.ForwardZ);
        // The right axis is the forward axis turned a quarter turn about the vertical, so it and
        // forward span the footprint for any facing.
        var right = new Vector3(building.ForwardZ, 0, -building.ForwardX);
        const float Inset = 0.2f;

        // One box per vertical band per footprint, painted with the colour
        // that shows most of it, so that a storey that is a different
        // material is the colour it is rather than an average of the two.
        // Walls and doorways and the windows and doors in them all vote on
        // the same band.
        var bands = new SortedDictionary<int, Band>();
        float eaveTop = float.NegativeInfinity;
        var roofVotes = new Dictionary<Color, int>();
        var gableVotes = new Dictionary<Color, int>();

        for (int index = 0; index < building.Pieces.Length; index++)
        {
            var built = building.Pieces[index];
            // Destroyed pieces and pieces whose item is not in the database add nothing to the
            // mesh.
            if (down.Contains(TownDamageField.Key(building.Id, index))
                || !ItemDatabase.Has(built.Piece))
            {
                continue;
            }
            var item = ItemDatabase.Get(built.Piece);
            var (kind, size, local) = SettlementStructures.Solid(built, item);
            float localY = local.Origin.Y;
            float top = localY + size.Y;
            var paint = PaintOf(built, item);

            switch (kind)
            {
                case BuildKind.Roof:
                    eaveTop = MathF.Max(eaveTop, top);
                    Vote(roofVotes, paint);
                    continue;
                case BuildKind.Gable:
                    Vote(gableVotes, paint);
                    continue;
                // A foundation counts only where it stays at or under the floor.
                case BuildKind.Foundation when top <= building.FloorY + 0.1f:
                case BuildKind.Wall:
                case BuildKind.Doorway:
                case BuildKind.Door:
                case BuildKind.Window:
                case BuildKind.WideWindow:
                {
                    // The piece's position in the footprint's own axes, which
                    // is the side it is on for any orientation of the run.
                    float dx = built.X - building.X;
                    float dz = built.Z - building.Z;
                    float along = dx * right.X + dz * right.Z;
                    float across = dx * forward.X + dz * forward.Z;
                    // Pieces more than half a metre outside the footprint are left out, since the
                    // box is drawn only to the footprint and would not cover them.
                    if (MathF.Abs(along) > building.Width * 0.5f + 0.5f
                        || MathF.Abs(across) > building.Depth * 0.5f + 0.5f)
                    {
                        continue;
                    }

                    // Foundations share a band across a terrace even where
                    // the slope height-snapped each of them separately.
                    int key = kind == BuildKind.Foundation
                        ? int.MinValue
                        : (int)MathF.Round(localY * 10);
                    if (!bands.TryGetValue(key, out var band))
                    {
                        band = new Band { Bottom = localY, Top = top, Votes = [] };
                    }
                    band.Bottom = MathF.Min(band.Bottom, localY);
                    band.Top = MathF.Max(band.Top, top);
                    Vote(band.Votes, paint);
                    bands[key] = band;
                    break;
                }
            }
        }

        if (bands.Count == 0)
        {
            return;
        }
        var axis = new Vector3(building.X, 0, building.Z) - new Vector3(centre.X, 0, centre.Z);

        // Merge bands that landed the same colour: each merge is one box less.
        float floor = float.NegativeInfinity;
        float wallTop = float.NegativeInfinity;
        (float Bottom, float Top, Color Paint)? run = null;
        foreach (var band in bands.Values)
        {
            // Each band starts no lower than the top of the band under it, so overlapping bands
            // never draw two boxes through the same height; a band wholly covered by the one below
            // is skipped.
            float bottom = MathF.Max(band.Bottom, floor);
            if (band.Top <= bottom)
            {
                continue;
            }
            var paint = Winner(band.Votes);
            // Adjacent bands that win the same colour extend the open run instead of starting a
            // box. For example, two white storeys from 0 to 3 and 3 to 6 become one box from 0 to
            // 6.
            if (run is var (rb, _, rp) && rp == paint)
            {
                run = (rb, band.Top, paint);
            }
            else
            {
                if (run is var (b, t, p))
                {
                    // The box is drawn relative to the settlement centre, with heights less the
                    // centre's plane height, because the node is placed at the centre.
                    AddBox(into, axis, right, forward, building.Width * 0.5f - Inset,
                        building.Depth * 0.5f - Inset, b - centre.Y, t - centre.Y, p);
                }
                run = (bottom, band.Top, paint);
            }
            floor = band.Top;
            wallTop = MathF.Max(wallTop, band.Top);
        }
        if (run is var (lb, lt, lp))
        {
            AddBox(into, axis, right, forward, building.Width * 0.5f - Inset,
                building.Depth * 0.5f - Inset, lb - centre.Y, lt - centre.Y, lp);
        }

        // The roof is drawn only when the eaves rise more than the inset above the highest band,
        // so a building whose roofing sits level with its wall tops gets a flat-topped box and no
        // zero-height roof.
        if (eaveTop > wallTop + Inset)
        {
            AddRoof(into, axis, right, forward,
                building.Width * 0.5f - Inset, building.Depth * 0.5f - Inset,
                wallTop - centre.Y, eaveTop - Inset - centre.Y,
                Winner(roofVotes), gableVotes.Count > 0 ? Winner(gableVotes) : Winner(roofVotes));
        }
    }

    private static void Vote(Dictionary<Color, int> votes, Color paint)
    {
        votes[paint] = votes.TryGetValue(paint, out int count) ? count + 1 : 1;
    }

    private static Color Winner(Dictionary<Color, int> votes)
    {
        // With no votes the colour is gray. On a tie the first entry counted wins, which depends
        // on the dictionary's order.
        Color best = Colors.Gray;
        int bestCount = -1;
        foreach (var (paint, count) in votes)
        {
            if (count > bestCount)
            {
                best = paint;
                bestCount = count;
            }
        }
        return best;
    }

    /// <summary>The colour a placed piece shows, in sRGB (the vertex-colour mesh is drawn linear again).</summary>
    private static Color PaintOf(PiecePlacement piece, ItemDefinition item)
    {
        // A nonzero paint is read as 0xRRGGBB: shifted up a byte with full alpha added to make the
        // RGBA value the colour constructor takes.
        var colour = piece.Paint == 0
            ? item.Tint
            : new Color(piece.Paint << 8 | 0xFFu);
        // Every colour is darkened by a tenth, including the alpha-free colour from the tint, and
        // alpha is forced to 1.
        const float Shade = 0.9f;
        return new Color(colour.R * Shade, colour.G * Shade, colour.B * Shade, 1f);
    }

    /// <summary>Five faces of a box spanning the footprint between two heights, open underneath, painted one colour.</summary>
    private static void AddBox(
        Arrays into, Vector3 origin, Vector3 right, Vector3 forward,
        float halfW, float halfD, float bottom, float top, Color paint)
    {
        Vector3 Corner(float x, float y, float z) => origin + right * x + Vector3.Up * y + forward * z;

        var bl = Corner(-halfW, bottom, halfD);
        var br = Corner(halfW, bottom, halfD);
        var fr = Corner(halfW, bottom, -halfD);
        var fl = Corner(-halfW, bottom, -halfD);
        var tl = Corner(-halfW, top, halfD);
        var tr = Corner(halfW, top, halfD);
        var ftr = Corner(halfW, top, -halfD);
        var ftl = Corner(-halfW, top, -halfD);

        Quad(into, bl, br, tr, tl, forward, paint);
        Quad(into, br, fr, ftr, tr, right, paint);
        Quad(into, fr, fl, ftl, ftr, -forward, paint);
        Quad(into, fl, bl, tl, ftl, -right, paint);
        Quad(into, tl, tr, ftr, ftl, Vector3.Up, paint);
    }

    /// <summary>A pitched roof standing on the wall tops, its ridge across the width over the middle of the depth.</summary>
    private static void AddRoof(
        Arrays into, Vector3 origin, Vector3 right, Vector3 forward,
        float halfW, float halfD, float eave, float ridge, Color paint, Color gable)
    {
        Vector3 Corner(float x, float y, float z) => origin + right * x + Vector3.Up * y + forward * z;

        var bl = Corner(-halfW, eave, halfD);
        var br = Corner(halfW, eave, halfD);
        var fl = Corner(-halfW, eave, -halfD);
        var fr = Corner(halfW, eave, -halfD);
        var rf = Corner(-halfW, ridge, 0);
        var rr = Corner(halfW, ridge, 0);

        var rise = ridge - eave;
        // The slope normal tilts forward by the rise and up by the half-depth. For example, a rise
        // of 2 over a half-depth of 4 gives a normal of (forward 2, up 4), normalised.
        var front = (forward * rise + Vector3.Up * halfD).Normalized();
        var back = (-forward * rise + Vector3.Up * halfD).Normalized();

        // The long faces, painted like the roofing; the two gable ends painted
        // like the gable pieces.
        Quad(into, bl, br, rr, rf, front, paint);
        Quad(into, fr, fl, rf, rr, back, paint);
        Triangle(into, br, fr, rr, right, gable);
        Triangle(into, fl, bl, rf, -right, gable);
    }

    private static void Quad(Arrays into, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal, Color paint)
    {
        int first = into.Vertices.Count;
        into.Vertices.AddRange(new[] { a, b, c, d });
        for (int i = 0; i < 4; i++)
        {
            into.Normals.Add(normal);
            into.Colors.Add(paint);
        }
        // Each quad is two triangles, a-c-b and a-d-c, wound in the order the renderer takes as
        // front-facing for these corners.
        into.Indices.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
    }

    private static void Triangle(Arrays into, Vector3 a, Vector3 b, Vector3 c, Vector3 normal, Color paint)
    {
        int first = into.Vertices.Count;
        into.Vertices.AddRange(new[] { a, b, c });
        for (int i = 0; i < 3; i++)
        {
            into.Normals.Add(normal);
            into.Colors.Add(paint);
        }
        into.Indices.AddRange(new[] { first, first + 2, first + 1 });
    }

    /// <summary>The vertex, normal, colour and index lists of one mesh being put together.</summary>
    private sealed class Arrays
    {
        public readonly List<Vector3> Vertices = [];
        public readonly List<Vector3> Normals = [];
        public readonly List<Color> Colors = [];
        public readonly List<int> Indices = [];
    }

    private struct Band
    {
        public float Bottom;
        public float Top;
        public Dictionary<Color, int> Votes;
    }
}
