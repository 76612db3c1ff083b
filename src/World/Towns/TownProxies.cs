using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;

using Zalteno.Core.Items;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.World.Towns
{
    /// <summary>
    /// Distant settlements drawn as one box per storey band of each
    /// building's walls, with a gable roof over the top, shown only
    /// between DrawFrom and DrawTo.
    ///
    /// Damaged or removed pieces mark the settlements around them for a
    /// rebuild, which runs off the main thread and is swapped in once done.
    /// </summary>
    public sealed partial class TownProxies : Node3D
    {
        public const string NodeName = "TownProxies";
        const float DrawFrom = 400f, DrawTo = 7000f;
        const float Inset = 0.2f;
        const float TextureShade = 0.9f;

        readonly Dictionary<int, MeshInstance3D> _drawn = [];
        StandardMaterial3D _material;

        readonly HashSet<int> _dirty = [];
        readonly ConcurrentQueue<(int Id, Vector3 At, Arrays? Mesh)> _built = [];
        Task? _building;
        double _rebuildIn = -1; // from the first change to the rebuild starting
        bool _started;
        ulong _startedAt;


        // draws the proxies from zero distance instead of from DrawFrom
        bool _bypassNearCutoff;

        /// Seconds between a piece changing and its settlements being rebuilt
        const double RebuildDelay = 2;

        public void SetBypassNearCutoff(bool bypass)
        {
            // Nothing to update when the setting is unchanged.
            if (_bypassNearCutoff == bypass) return;
            _bypassNearCutoff = bypass;
            float begin = bypass ? 0 : DrawFrom;
            // Skips proxies already freed.
            foreach (var drawn in _drawn.Values)
                if (GodotObject.IsInstanceValid(drawn)) drawn.VisibilityRangeBegin = begin;
        }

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
            // Blocks until a running build finishes.
            _building?.Wait();
        }

        void OnPieceChanged(long key, bool standing)
        {
            // Changes before the first build are ignored, since that pass builds every settlement
            // anyway.
            if (!_started) return;

            var world = WorldRuntime.Current;
            if (world?.Field?.Civil is not { BuildingsReady: true }) return;

            int buildingId = TownDamageField.BuildingOf(key);
            var buildings = world.Field.Civil.Buildings;
            // Keys whose building id is out of range are ignored.
            if (buildingId < 0 || buildingId >= buildings.Count) return;

            var building = buildings[buildingId];
            foreach (var settlement in world.Field.Civil.Settlements)
            {
                float x = building.X - settlement.X, z = building.Z - settlement.Z;
                // Squared distances avoid a square root. A Reach of 200 marks buildings within
                // 250, or 62500 squared.
                if (x * x + z * z <= (settlement.Reach + 50f) * (settlement.Reach + 50f))
                    _dirty.Add(settlement.Id);
            }

            // the first change starts the countdown; later ones join that rebuild
            if (_rebuildIn < 0)
                _rebuildIn = RebuildDelay;
        }

        public override void _Process(double delta)
        {
            Upload();

            var world = WorldRuntime.Current;
            if (world?.Field?.Civil is not { BuildingsReady: true })
                return;

            if (!_started)
            {
                _started = true;
                _startedAt = Time.GetTicksMsec();
                // the first pass builds every settlement
                foreach (var settlement in world.Field.Civil.Settlements)
                    _dirty.Add(settlement.Id);
                // Cannot be refused, since no build has run yet.
                Build(world);
                return;
            }

            // a build still running refuses a new one, so try again shortly
            if (_rebuildIn >= 0 && (_rebuildIn -= delta) < 0 && !Build(world)) _rebuildIn = 0.5;
        }

        bool Build(WorldRuntime world)
        {
            // Only one build runs at a time. A refused call leaves _dirty untouched, so no marked
            // settlement is lost.
            if (_building is { IsCompleted: false }) return false;

            var civil = world.Field.Civil;
            // The ids are copied and _dirty cleared on the main thread, so the task never touches
            // the set. Changes arriving during the build go into the next one.
            var ids = new int[_dirty.Count];
            _dirty.CopyTo(ids);
            _dirty.Clear();
            // The task works from this fixed copy of removed pieces, not the live damage field.
            var down = TownDamageField.Current?.SnapshotDown() ?? [];
            _building = Task.Run(() =>
            {
                foreach (int id in ids)
                {
                    var settlement = civil.Settlements[id];
                    // vertices are placed relative to the settlement's centre
                    var buildings = civil.BuildingsOf(settlement);
                    var centre = new Vector3(settlement.X, settlement.PlaneY, settlement.Z);

                    var mesh = new Arrays();
                    foreach (var building in buildings)
                        AddBuilding(mesh, building, centre, down);

                    // A null mesh still gets queued, so Upload removes the old proxy of a
                    // settlement that has nothing left standing.
                    _built.Enqueue((id, centre, mesh.Indices.Count > 0 ? mesh : null));
                }
            });
            return true;
        }

        void Upload()
        {
            // Takes one result per frame, spreading mesh creation over several frames.
            if (!_built.TryDequeue(out var result))
            {
                // report once, when the first full build has been uploaded
                if (_startedAt != 0 && _building is { IsCompleted: true } && _built.IsEmpty)
                {
                    long triangles = 0;
                    foreach (var drawn in _drawn.Values)
                        triangles += ((ArrayMesh)drawn.Mesh).SurfaceGetArrayIndexLen(0) / 3;
                    GD.Print($"[towns] {_drawn.Count} settlement(s) drawn as distant proxies, {triangles} triangles, ready in {Time.GetTicksMsec() - _startedAt} ms");
                    _startedAt = 0;
                }
                return;
            }

            // The old proxy goes even when the new result has no mesh.
            if (_drawn.Remove(result.Id, out var old))
                old.QueueFree();
            if (result.Mesh is not { } into)
                return;

            var arrays = new Godot.Collections.Array();
            try
			{
				// The surface array needs one slot per array type. Unused slots stay empty.
				arrays.Resize((int)Mesh.ArrayType.Max);
				// Copies the lists into Godot packed arrays.
				arrays[(int)Mesh.ArrayType.Vertex] = into.Vertices.ToArray();
				arrays[(int)Mesh.ArrayType.Normal] = into.Normals.ToArray();
				arrays[(int)Mesh.ArrayType.Color] = into.Colors.ToArray();
				arrays[(int)Mesh.ArrayType.Index] = into.Indices.ToArray();

				var mesh = new ArrayMesh();
				mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
				mesh.SurfaceSetMaterial(0, _material);

				var drawn = new MeshInstance3D
				{
					Name = $"Proxy{result.Id}",
					Mesh = mesh,
					Position = result.At,
					CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
					GIMode = GeometryInstance3D.GIModeEnum.Disabled,
					VisibilityRangeBegin = _bypassNearCutoff ? 0 : DrawFrom,
					VisibilityRangeEnd = DrawTo,
					VisibilityRangeEndMargin = 300,
					VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Self,
					PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off,
				};
				AddChild(drawn, false, InternalMode.Disabled);
				_drawn[result.Id] = drawn;
				// the node keeps the mesh; only this wrapper is released
				mesh.Dispose();
			}
			finally
            {
                arrays?.Dispose();
            }
        }

        /// <summary>
        /// Triangle count and height range of one building's proxy
        /// </summary>
        internal static (int Triangles, float Lowest, float Highest) Measure(SettlementBuilding building, HashSet<long> down)
        {
            // Built around Vector3.Zero, so heights stay in world Y.
            var mesh = new Arrays();
            AddBuilding(mesh, building, Vector3.Zero, down);
            // A building with nothing to draw gives zero triangles and zero heights.
            if (mesh.Vertices.Count == 0) return (0, 0, 0);

            float lowest = float.PositiveInfinity, highest = float.NegativeInfinity;
            foreach (var point in mesh.Vertices)
            {
                lowest = MathF.Min(lowest, (float)point.Y);
                highest = MathF.Max(highest, (float)point.Y);
            }
            return (mesh.Indices.Count / 3, lowest, highest);
        }

        /// <summary>
        /// One building's walls as one box per storey band, with a gable
        /// roof over them when its roof rises above the walls.
        /// </summary>
        static void AddBuilding(Arrays into, SettlementBuilding building, Vector3 centre, HashSet<long> down)
        {
            var forward = new Vector3(building.ForwardX, 0, building.ForwardZ);
            // Forward turned a quarter about Y, the building's width axis.
            var right = new Vector3(building.ForwardZ, 0, -building.ForwardX);
            // Each box side sits Inset inside the footprint, so an 8-wide building gets halfWidth
            // 3.8.
            float halfWidth = building.Width * 0.5f - Inset, halfDepth = building.Depth * 0.5f - Inset;

            var bands = new SortedDictionary<int, Band>();
            float roofTop = float.NegativeInfinity;
            var roofColours = new Dictionary<Color, int>();
            var gableColours = new Dictionary<Color, int>();

            for (int index = 0; index < building.Pieces.Length; index++)
            {
                var piece = building.Pieces[index];
                // a removed wall is a hole in the mesh, not a zero-height box
                if (down.Contains(TownDamageField.Key(building.Id, index)) || !ItemDatabase.Has(piece.Piece)) continue;
                var item = ItemDatabase.Get(piece.Piece);
                var (kind, size, transform) = SettlementStructures.Solid(piece, item);

                float floor = (float)transform.Origin.Y, top = (float)(floor + size.Y);
                var paint = PaintOf(piece, item);

                switch (kind)
                {
                    case BuildKind.Roof:
                        // roofs only give the ridge height and colour
                        roofTop = MathF.Max(roofTop, top);
                        Vote(roofColours, paint);
                        continue;
                    case BuildKind.Gable:
                        Vote(gableColours, paint);
                        continue;
                    // Foundations more than 0.1 above the building's floor are skipped.
                    case BuildKind.Foundation when top > building.FloorY + 0.1f:
                        // only a foundation at floor level counts as the base
                        continue;
                    case BuildKind.Foundation:
                    case BuildKind.Wall:
                    case BuildKind.Doorway:
                    case BuildKind.Door:
                    case BuildKind.Window:
                    case BuildKind.WideWindow:
                        break;
                    default:
                        continue;
                }

                float dx = piece.X - building.X, dz = piece.Z - building.Z;
                float along = (float)(dx * right.X + dz * right.Z);
                float depth = (float)(dx * forward.X + dz * forward.Z);
                // Pieces more than 0.5 outside the footprint are skipped. For a width of 8, that
                // means |along| over 4.5.
                if (MathF.Abs(along) > building.Width * 0.5f + 0.5f ||
                    MathF.Abs(depth) > building.Depth * 0.5f + 0.5f)
                    continue;

                // Walls are grouped by floor height rounded to 0.1, so floors of 2.96 and 3.04
                // both give key 30 and share a band. Every base foundation shares int.MinValue,
                // which sorts below every storey.
                int key = kind == BuildKind.Foundation ? int.MinValue : (int)MathF.Round(floor * 10);
                var band = bands.TryGetValue(key, out var existing)
                    ? existing
                    : new Band { Bottom = floor, Top = top, Votes = [] };
                band.Bottom = MathF.Min(band.Bottom, floor);
                band.Top = MathF.Max(band.Top, top);
                Vote(band.Votes, paint);
                // Band is a struct, so the changed copy must be written back.
                bands[key] = band;
            }

            if (bands.Count == 0) return;

            // Horizontal offset from the settlement centre. Heights subtract centre.Y separately.
            var flatOrigin = new Vector3(building.X, 0, building.Z) - new Vector3(centre.X, 0, centre.Z);
            float below = float.NegativeInfinity, chimney = float.NegativeInfinity;
            (float Bottom, float Top, Color Colour)? run = null;
            // The sorted keys yield bands from the bottom up, foundation first.
            foreach (var band in bands.Values)
            {
                // a band starts no lower than the top of the one below it
                float bottom = MathF.Max(band.Bottom, below);
                // A band wholly inside the ones below adds nothing.
                if (band.Top <= bottom) continue;
                var colour = Winner(band.Votes);
                // Adjacent bands of the same colour grow one box instead of adding another.
                if (run is { Colour: var runColour } && runColour == colour)
                    run = (run.Value.Bottom, band.Top, colour);
                else
                {
                    if (run is { } done) 
                        AddBox(into, flatOrigin, right, forward, halfWidth, halfDepth,
                            (float)(done.Bottom - centre.Y), (float)(done.Top - centre.Y), done.Colour);
                    run = (bottom, band.Top, colour);
                }
                below = band.Top;
                // The highest wall top, used as the eave height of the roof.
                chimney = MathF.Max(chimney, band.Top);
            }
            if (run is { } last)
                AddBox(into, flatOrigin, right, forward, halfWidth, halfDepth,
                    (float)(last.Bottom - centre.Y), (float)(last.Top - centre.Y), last.Colour);

            // the roof starts at the top of the walls and needs to rise above them
            if (roofTop > chimney + Inset)
            {
                AddRoof(into, flatOrigin, right, forward, halfWidth, halfDepth,
                    (float)(chimney - centre.Y), (float)(roofTop - Inset - centre.Y),
                    Winner(roofColours), gableColours.Count > 0 ? Winner(gableColours) : Winner(roofColours));
            }
        }

        static void Vote(Dictionary<Color, int> votes, Color paint)
            => votes[paint] = votes.TryGetValue(paint, out int count) ? count + 1 : 1;

        /// <summary>
        /// Empty votes give gray. Ties go to the colour enumerated first, since only a strictly
        /// higher count replaces it.
        /// </summary>
        static Color Winner(Dictionary<Color, int> votes)
        {
            var colour = Colors.Gray;
            int most = -1;
            foreach (var (paint, count) in votes)
                if (count > most) { colour = paint; most = count; }
            return colour;
        }

        /// <summary>
        /// The piece's paint, or the item's tint when unpainted, darkened
        /// by TextureShade
        /// </summary>
        static Color PaintOf(PiecePlacement piece, ItemDefinition item)
        {
            // Paint 0 means unpainted. Otherwise the low 24 bits are RGB, shifted to make room for
            // an opaque alpha, so 0xFF0000 becomes 0xFF0000FF.
            var paint = piece.Paint == 0 ? item.Tint : new Color((piece.Paint << 8) | 0xFF);
            // This constructor sets alpha back to 1.
            return new Color(paint.R * TextureShade, paint.G * TextureShade, paint.B * TextureShade);
        }

        /// <summary>
        /// Four walls and a top around origin along right and forward,
        /// with half extents halfW and halfD, from bottom to top.
        ///
        /// The underside is left open.
        /// </summary>
        static void AddBox(Arrays into, Vector3 origin, Vector3 right, Vector3 forward,
            float halfW, float halfD, float bottom, float top, Color paint)
        {
            Vector3 Corner(float x, float y, float z)
                => origin + right * x + Vector3.Up * y + forward * z;

            var bl = Corner(-halfW, bottom, halfD);  // front left
            var br = Corner(halfW, bottom, halfD);
            var frontRight = Corner(halfW, bottom, -halfD);
            var backLeft = Corner(-halfW, bottom, -halfD);
            var tl = Corner(-halfW, top, halfD);
            var tr = Corner(halfW, top, halfD);
            var frontTop = Corner(halfW, top, -halfD);
            var backTop = Corner(-halfW, top, -halfD);

            Quad(into, bl, br, tr, tl, forward, paint);
            Quad(into, br, frontRight, frontTop, tr, right, paint);
            Quad(into, frontRight, backLeft, backTop, frontTop, -forward, paint);
            Quad(into, backLeft, bl, tl, backTop, -right, paint);
            Quad(into, tl, tr, frontTop, backTop, Vector3.Up, paint);
        }

        /// <summary>
        /// A gable roof from the eaves along the front and back walls up to
        /// a ridge running along right, with the two gable ends in their own
        /// colour. The slopes' normals tilt by the pitch the two heights imply
        /// </summary>
        static void AddRoof(Arrays into, Vector3 origin, Vector3 right, Vector3 forward,
            float halfW, float halfD, float eave, float ridge, Color paint, Color gable)
        {
            Vector3 Corner(float x, float y, float z)
                => origin + right * x + Vector3.Up * y + forward * z;

            var fl = Corner(-halfW, eave, halfD);
            var fr = Corner(halfW, eave, halfD);
            var bl = Corner(-halfW, eave, -halfD);
            var br = Corner(halfW, eave, -halfD);
            var fm = Corner(-halfW, ridge, 0);
            var bm = Corner(halfW, ridge, 0);

            float rise = ridge - eave;
            // Perpendicular to the slope from eave to ridge. With rise 2 and halfD 4 this is about
            // 0.45 forward and 0.89 up.
            var front = (forward * rise + Vector3.Up * halfD).Normalized();
            var back = (-forward * rise + Vector3.Up * halfD).Normalized();

            Quad(into, fl, fr, bm, fm, front, paint);
            Quad(into, br, bl, fm, bm, back, paint);
            // the gable ends
            Triangle(into, fr, br, bm, right, gable);
            Triangle(into, bl, fl, fm, -right, gable);
        }

        static void Quad(Arrays into, Vector3 a, Vector3 b, Vector3 c, Vector3 d,
            Vector3 normal, Color paint)
        {
            // Base index of the vertices about to be appended.
            int i = into.Vertices.Count;
            into.Vertices.AddRange([a, b, c, d]);
            // a colour per vertex, which the material uses as albedo
            for (int corner = 0; corner < 4; corner++)
            {
                into.Normals.Add(normal);
                into.Colors.Add(paint);
            }
            // The winding is reversed from the listed order, so corners given counter-clockwise as
            // seen from outside face outward under Godot's clockwise front faces.
            into.Indices.AddRange([i, i + 2, i + 1, i, i + 3, i + 2]);
        }

        static void Triangle(Arrays into, Vector3 a, Vector3 b, Vector3 c, Vector3 normal, Color paint)
        {
            int i = into.Vertices.Count;
            into.Vertices.AddRange([a, b, c]);
            for (int corner = 0; corner < 3; corner++)
            {
                into.Normals.Add(normal);
                into.Colors.Add(paint);
            }
            into.Indices.AddRange([i, i + 2, i + 1]);
        }

/// <summary>
/// Parallel lists with one normal and colour per vertex. They are plain managed lists, so the
/// background task can fill them.
/// </summary>
private sealed class Arrays
        {
            public readonly List<Vector3> Vertices = [];
            public readonly List<Vector3> Normals = [];
            public readonly List<Color> Colors = [];
            public readonly List<int> Indices = [];
        }

        /// <summary>
        /// One storey's height range and colour votes.
        /// </summary>
        struct Band
        {
            public float Bottom, Top;
            public Dictionary<Color, int> Votes;
        }
    }
}
