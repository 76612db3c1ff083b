using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;

namespace Zalteno.Core.World.Terrain
{
    /// <summary>
    /// Renders the valley's *inland* water - the streams and ponds the terrain field reports
    /// near a target - as one subtree per connected run of water patches.
    ///
    /// Design notes:
    ///
    ///   * A run whose first patch is round is a pond: a disc surface over a cylinder volume
    ///     reaching down below the surface.
    ///   * Any other run is one ribbon mesh through its patches' end points, with one box
    ///     volume per patch that carries the current along that patch.
    ///   * Nothing here animates per frame; the run set is only rebuilt after the target has
    ///     moved <see cref="RefreshMove"/> from where it was last built.  Runs that stay in
    ///     range keep their nodes, new runs are created and runs that left are freed.
    /// </summary>
    public sealed partial class WaterSurfaces : Node3D
    {
        public const string NodeName = "Water";

        [Export] public float Range { get; set; } = 420f;

        /// <summary>The camera (or player) whose neighbourhood is built.</summary>
        public Node3D Target { get; set; }

        /// <summary>
        /// Refresh the run set only after the target has moved this far from the last rebuild.
        /// </summary>
        [Export] public float RefreshMove { get; set; } = 48f;

        /// <summary>Flow speed per square root of a patch's surface gradient.</summary>
        [Export] public float FlowPerGradient { get; set; } = 9f;

        [Export] public float MinFlowSpeed { get; set; } = 0.35f;

        [Export] public float MaxFlowSpeed { get; set; } = 4f;
        
        /// <summary>Live run subtrees, keyed by run id.</summary>
        private readonly Dictionary<long, Node3D> _live = new Dictionary<long, Node3D>();
        private readonly List<WaterPatch> _scratch = new List<WaterPatch>();
        private readonly List<long> _stale = new List<long>();
        private readonly Dictionary<long, List<WaterPatch>> _runs = new Dictionary<long, List<WaterPatch>>();

        private CylinderMesh _disc;
        private StandardMaterial3D _material;
        private TerrainField _field;
        /// <summary>
        /// This is an unreachable sentinel position so that no real target position compares as
        /// near.
        /// </summary>
        private Vector3 _lastBuiltAt = new Vector3(float.MaxValue, 0f, float.MaxValue);
        private bool _built;
        private int _lastReported = -1;

        public void Bind(TerrainField field)
        {
            _field = field;
        }
        
        /// <summary>Number of live run subtrees.</summary>
        public int LiveCount => _live.Count;

        public override void _Ready()
        {
            // A thin unit disc centred on its origin; each pond scales it by its radius.
            _disc = new CylinderMesh
            {
                TopRadius = 1f,
                BottomRadius = 1f,
                Height = 0.04f,
                RadialSegments = 24,
                Rings = 1
            };

            _material = new StandardMaterial3D
            {
                AlbedoColor  = new Color(0.13f, 0.30f, 0.36f, 0.78f),
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                Metallic     = 0.25f,
                Roughness    = 0.06f,
                CullMode     = BaseMaterial3D.CullModeEnum.Disabled
            };
        }

        public override void _Process(double delta)
        {
            if (_field == null || Target == null || !GodotObject.IsInstanceValid(Target))
                return;

            Vector3 at = Target.GlobalPosition;
            // _lastBuiltAt starts at float.MaxValue, but _built is what forces the first rebuild;
            // without it the distance test would rely on that sentinel.
            if (_built && at.DistanceTo(_lastBuiltAt) < RefreshMove)
                return;
            
            _lastBuiltAt = at;
            _built       = true;
            Rebuild(at);
        }

        private void Rebuild(Vector3 focus)
        {
            _scratch.Clear();
            // CollectWaterNear may return patches whose bounds reach into Range while their
            // centres lie outside it, and those are filtered below.
            _field.Features.CollectWaterNear(focus.X, focus.Z, Range, _scratch);

            // Group the patches by run: one subtree per run means a new run is a new node
            // under this one while runs that stay in range are left as they are.
            _runs.Clear();
            foreach (WaterPatch patch in _scratch)
            {
                (float cx, float cz) = patch.Centre;
                float dx = cx - focus.X, dz = cz - focus.Z;

                // Only patches whose centre lies inside the range disc are rendered.
                if (dx * dx + dz * dz > Range * Range)
                    continue;

                if (!_runs.TryGetValue(patch.Run, out List<WaterPatch> members))
                {
                    members = new List<WaterPatch>();
                    _runs[patch.Run] = members;
                }

                members.Add(patch);
            }

            var keep = new HashSet<long>();
            foreach ((long key, List<WaterPatch> members) in _runs)
            {
                keep.Add(key);
                // A run already live keeps its node unchanged even if more of its patches have
                // come into range since. It is only rebuilt after it fully leaves and returns.
                if (_live.ContainsKey(key))
                    continue;

                // Sorting by Index puts the patches in downstream order, which the ribbon needs so
                // that consecutive patches share end points. Runs already live are not re-sorted
                // because they are not rebuilt.
                members.Sort((WaterPatch a, WaterPatch b) => a.Index.CompareTo(b.Index));
                _live[key] = CreateRun(members);
            }

            _stale.Clear();
            foreach (long key in _live.Keys)
            {
                if (!keep.Contains(key))
                    _stale.Add(key);
            }

            foreach (long key in _stale)
            {
                // QueueFree defers deletion to the end of the frame, and the key is dropped now so
                // the same run id can be recreated next rebuild.
                _live[key].QueueFree();
                _live.Remove(key);
            }

            // The count is logged only when it changes, so a static scene prints once.
            if (_live.Count != _lastReported)
            {
                _lastReported = _live.Count;
                GD.Print($"[water] {_live.Count} inland run(s) within {Range:0} m " +
                         $"({_scratch.Count} patch(es) found)");
            }
        }

        private Node3D CreateRun(List<WaterPatch> run)
        {
            // A round first patch makes the run a pond.
            WaterPatch first = run[0];
            (float centreX, float centreZ) = first.Centre;
            // Only the first patch after sorting decides the kind. A run mixing round and straight
            // patches renders as a single pond from that one patch.
            if (first.IsRound)
                return CreatePond(first, centreX, centreZ);

            // Otherwise the run is one ribbon under a container; the surface and the volumes
            // are placed relative to the container's origin.
            Node3D container = new Node3D
            {
                Name     = $"River_{centreX:0}_{centreZ:0}",
                Position = new Vector3(centreX, 0f, centreZ)
            };

            var surface = new MeshInstance3D
            {
                Name             = "Surface",
                Mesh             = BuildRibbon(run, centreX, centreZ),
                MaterialOverride = _material,
                CastShadow       = GeometryInstance3D.ShadowCastingSetting.Off
            };

            container.AddChild(surface);

            // One volume per patch, each carrying the current along its own patch.
            foreach (WaterPatch patch in run)
                container.AddChild(CreateChannelVolume(patch, centreX, centreZ));

            AddChild(container);

            return container;
        }
        
        /// <summary>A round pond: disc surface over a cylinder volume reaching down to the floor.</summary>
        private Node3D CreatePond(WaterPatch patch, float centreX, float centreZ)
        {
            // VolumeDepth adds a metre below the reported depth (at least 0.6 m), so the volume
            // reaches under the terrain floor and leaves no dry gap at the bottom.
            float depth = VolumeDepth(patch);
            // Layer 16 (bit 5) is the water layer. A mask of 0 means the volume detects nothing
            // itself, and swimmers find it instead.
            var volume = new WaterVolume
            {
                Name           = $"Pond_{centreX:0}_{centreZ:0}",
                Position       = new Vector3(centreX, 0f, centreZ),
                CollisionLayer = 16,
                CollisionMask  = 0
            };
            volume.AddChild(new CollisionShape3D
            {
                Name     = "Volume",
                Shape    = new CylinderShape3D { Radius = patch.Radius, Height = depth },
                Position = new Vector3(0f, patch.SurfaceY - depth * 0.5f, 0f)
            });

            var surface = new MeshInstance3D
            {
                Name             = "Surface",
                Mesh             = _disc,
                MaterialOverride = _material,
                Position         = new Vector3(0f, patch.SurfaceY, 0f),
                Scale            = new Vector3(patch.Radius, 1f, patch.Radius),
                CastShadow       = GeometryInstance3D.ShadowCastingSetting.Off
            };
            volume.AddChild(surface);

            AddChild(volume);
            return volume;
        }

        private WaterVolume CreateChannelVolume(WaterPatch patch, float originX, float originZ)
        {
            float depth = VolumeDepth(patch);
            (float centreX, float centreZ) = patch.Centre;

            // The patch's own direction and length.
            float dx   = patch.Bx - patch.Ax;
            float dz   = patch.Bz - patch.Az;
            float span = Mathf.Sqrt(dx * dx + dz * dz);

            var volume = new WaterVolume
            {
                Name           = $"Seg_{patch.Index}",
                Position       = new Vector3(centreX - originX, 0f, centreZ - originZ),
                CollisionLayer = 16,
                CollisionMask  = 0,
                Flow           = FlowAlong(patch, dx, dz, span)
            };

            // The rotated box spans the segment centred on the patch, so neighbouring segments
            // overlap their shared cell rather than leaving a gap a diver could pass through.
            volume.AddChild(new CollisionShape3D
            {
                Name     = "Volume",
                Shape    = new BoxShape3D
                {
                    Size = new Vector3(patch.Radius * 2f, depth, span + patch.Radius * 0.5f)
                },
                Position = new Vector3(0f, patch.SurfaceY - depth * 0.5f, 0f),
                Rotation = new Vector3(0f, Mathf.Atan2(dx, dz), 0f)
            });

            return volume;
        }
        
        /// <summary>The ribbon through a run's patch end points, two vertices per point.
        ///
        /// Each pair is stepped sideways by the patch radius, perpendicular to the run's local
        /// direction, and each point sits at its patch's surface height, so the ribbon follows
        /// the slope.</summary>
        private static ArrayMesh BuildRibbon(List<WaterPatch> run, float originX, float originZ)
        {
            // N patches give N+1 points because consecutive patches are assumed to share end
            // points. Only the first patch's A end is read; every later A end is taken to equal
            // the previous B end.
            int count = run.Count + 1;
            var centres = new Vector3[count];
            var widths  = new float[count];

            centres[0] = new Vector3(run[0].Ax - originX, run[0].SurfaceA, run[0].Az - originZ);
            widths[0]  = run[0].Radius;

            // Each shared point takes the wider of the two patches that meet there.
            for (int i = 0; i < run.Count; i++)
            {
                WaterPatch patch = run[i];
                centres[i + 1] = new Vector3(patch.Bx - originX, patch.SurfaceB, patch.Bz - originZ);
                widths[i + 1]  = patch.Radius;

                // Point i is shared by the previous patch's B end and this patch's A end, so
                // widening it here after the previous loop step has set it leaves the joint as
                // wide as the wider neighbour.
                widths[i] = Mathf.Max(widths[i], patch.Radius);
            }

            var verts   = new Vector3[count * 2];
            var normals = new Vector3[count * 2];
            var uvs     = new Vector2[count * 2];

            for (int i = 0; i < count; i++)
            {
                // The direction at each point averages the incoming and outgoing headings.
                Vector3 headingA = i > 0         ? centres[i] - centres[i - 1] : Vector3.Zero;
                Vector3 headingB = i + 1 < count ? centres[i + 1] - centres[i] : Vector3.Zero;

                Vector2 along = Flat(headingA).Normalized();
                // Normalized on a zero vector stays zero, so the end points fall back to their
                // single heading. A sharp reversal cancels to zero and is caught below.
                along = (along + Flat(headingB).Normalized()).Normalized();
                if (along == Vector2.Zero)
                    along = Vector2.Down; // coincident points: any direction will do

                // This is the left-hand perpendicular of along in the XZ plane. Swapping the signs
                // would mirror the ribbon but keep its width.
                var across = new Vector3(along.Y, 0f, -along.X);

                verts[i * 2]     = centres[i] - across * widths[i];
                verts[i * 2 + 1] = centres[i] + across * widths[i];
                normals[i * 2]     = Vector3.Up;
                normals[i * 2 + 1] = Vector3.Up;

                // U runs across the ribbon, V counts points downstream.
                float downstream = i;
                uvs[i * 2]     = new Vector2(0f, downstream);
                uvs[i * 2 + 1] = new Vector2(1f, downstream);
            }

            // Two triangles per quad between point pairs i and i+1. The winding is irrelevant for
            // visibility because the material disables culling.
            var indices = new int[(count - 1) * 6];
            for (int i = 0; i < count - 1; i++)
            {
                int a = i * 2;
                int b = a + 1;
                int c = a + 2;
                int d = a + 3;
                int o = i * 6;

                // Vertices a,b are the left/right at point i and c,d are the same at point i+1.
                indices[o]     = a; indices[o + 1] = c; indices[o + 2] = b;
                indices[o + 3] = b; indices[o + 4] = c; indices[o + 5] = d;
            }

            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex]  = verts;
            arrays[(int)Mesh.ArrayType.Normal]  = normals;
            arrays[(int)Mesh.ArrayType.TexUV]   = uvs;
            arrays[(int)Mesh.ArrayType.Index]   = indices;

            var mesh = new ArrayMesh();
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            return mesh;
        }

        private Vector3 FlowAlong(WaterPatch patch, float dx, float dz, float span)
        {
            // A zero-length patch has no direction, and dividing by its span would produce NaN
            // flow.
            if (span < 0.001f)
                return Vector3.Zero;          // a degenerate patch - no direction to flow along

            // Speed grows with the square root of the patch's own surface drop per metre,
            // clamped to the allowed range.
            float gradient = Mathf.Max(patch.SurfaceA - patch.SurfaceB, 0f) / span;
            // Speed is FlowPerGradient·√(drop per metre), clamped to [MinFlowSpeed, MaxFlowSpeed].
            // Example: a 0.5 m drop over 20 m gives a gradient of 0.025, √ ≈ 0.158, times 9 ≈ 1.42
            // m/s. A flat or uphill patch clamps up to MinFlowSpeed, so every non-degenerate
            // segment still carries a current.
            float speed    = Mathf.Clamp(FlowPerGradient * Mathf.Sqrt(gradient), MinFlowSpeed, MaxFlowSpeed);
            return new Vector3(dx / span, 0f, dz / span) * speed;
        }

        private static Vector2 Flat(Vector3 value) => new Vector2(value.X, value.Z);

        private static float VolumeDepth(WaterPatch patch) =>
            Mathf.Max(patch.Depth, 0.6f) + 1f;
    }
}
