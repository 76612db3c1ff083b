/*
 * Static helpers that spawn short-lived visual nodes for a shot: a flash and a light under the
 * muzzle, a stretched box tracer, and a one-shot particle burst at the impact. Materials and the
 * flash and tracer meshes are created on first use and shared by every later node, while each
 * impact builds its own sphere mesh. Every spawned node goes to FreeAfter, which queues it for
 * freeing after a short timer.
 */
using Godot;

namespace Zalteno.Core.Actor
{
    /// <summary>
    /// Muzzle flash, tracer, and surface impact for the shared combat raycast path.
    /// Nodes expire on their own so rapid fire remains bounded even without cleanup hooks.
    /// </summary>
    public static class GunFx
    {
        public enum Impact { None, Ground, Flesh, Wood }

        /// <summary>
        /// These cached resources are shared by every spawned node, so changing one alters all live
        /// effects that use it.
        /// </summary>
        private static StandardMaterial3D _flashMaterial;
        private static StandardMaterial3D _tracerMaterial;
        private static StandardMaterial3D _dustMaterial;
        private static StandardMaterial3D _bloodMaterial;
        private static SphereMesh _flashMesh;
        private static BoxMesh _tracerMesh;

        public static void MuzzleFlash(Node3D muzzle)
        {
            // Emission 6 is baked into the albedo, giving roughly (6, 4.92, 2.7) in RGB.
            _flashMaterial ??= Unshaded(new Color(1f, 0.82f, 0.45f), 6f);
            _flashMesh ??= new SphereMesh { Radius = 0.035f, Height = 0.07f, RadialSegments = 8, Rings = 4 };
            // A random yaw on each shot varies the flash, and the 2.2 Y scale stretches the sphere
            // vertically.
            var flash = new MeshInstance3D
            {
                Name = "MuzzleFlash",
                Mesh = _flashMesh,
                MaterialOverride = _flashMaterial,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Scale = new Vector3(1f, 2.2f, 1f),
                Position = new Vector3(0f, 0.03f, 0f),
                RotationDegrees = new Vector3(0f, GD.Randf() * 360f, 0f)
            };
            muzzle.AddChild(flash);

            var light = new OmniLight3D
            {
                Name = "MuzzleLight",
                LightColor = new Color(1f, 0.72f, 0.38f),
                LightEnergy = 3.5f,
                OmniRange = 5f,
                ShadowEnabled = false
            };
            muzzle.AddChild(light);

            // The light lasts slightly longer than the flash (0.06 s against 0.045 s).
            FreeAfter(flash, 0.045f);
            FreeAfter(light, 0.06f);
        }

        public static void Tracer(Node parent, Vector3 from, Vector3 to)
        {
            var delta = to - from;
            float length = delta.Length();
            // Shots shorter than 0.5 m, or a parent outside the scene tree, spawn no tracer.
            if (length < 0.5f || !parent.IsInsideTree())
            {
                return;
            }

            _tracerMaterial ??= Unshaded(new Color(1f, 0.9f, 0.62f, 0.55f), 3f, transparent: true);
            _tracerMesh ??= new BoxMesh { Size = new Vector3(0.012f, 0.012f, 1f) };
            // Visible length is capped at 18 m, and the start is pushed out by the smaller of 0.4
            // m and 20% of the length; a 10 m shot starts 0.4 m out, with the box centred 5 m
            // beyond that.
            float visibleLength = Mathf.Min(length, 18f);
            var direction = delta / length;
            var start = from + direction * Mathf.Min(0.4f, length * 0.2f);
            // TopLevel keeps the tracer at its own global transform instead of following the
            // parent.
            var tracer = new MeshInstance3D
            {
                Name = "Tracer",
                Mesh = _tracerMesh,
                MaterialOverride = _tracerMaterial,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                TopLevel = true
            };
            parent.AddChild(tracer);
            // The up hint switches to Right when the direction is near vertical, because LookingAt
            // needs an up that is not parallel to it.
            var up = Mathf.Abs(direction.Y) > 0.95f ? Vector3.Right : Vector3.Up;
            // The box mesh is 1 m along Z, so the local Z scale stretches it to visibleLength
            // along the look direction.
            tracer.GlobalTransform = new Transform3D(
                Basis.LookingAt(direction, up),
                start + direction * visibleLength * 0.5f
            ).ScaledLocal(new Vector3(1f, 1f, visibleLength));
            FreeAfter(tracer, 0.05f);
        }

        public static void ImpactPuff(Node parent, Vector3 at, Vector3 normal, Impact kind)
        {
            if (kind == Impact.None || !parent.IsInsideTree())
            {
                return;
            }
            // Flesh picks the blood look; Wood differs from Ground only by the tint in Color,
            // which the dust material applies through vertex colour.
            bool flesh = kind == Impact.Flesh;
            _dustMaterial ??= Unshaded(new Color(0.62f, 0.56f, 0.46f), 0f, vertexColour: true);
            _bloodMaterial ??= Unshaded(new Color(0.42f, 0.03f, 0.03f), 0f, vertexColour: true);
            var particles = new CpuParticles3D
            {
                Name = "BulletImpact",
                TopLevel = true,
                Emitting = false,
                OneShot = true,
                Explosiveness = 1f,
                Amount = flesh ? 14 : 18,
                Lifetime = flesh ? 0.35f : 0.6f,
                Mesh = new SphereMesh
                {
                    Radius = flesh ? 0.02f : 0.03f,
                    Height = flesh ? 0.04f : 0.06f,
                    RadialSegments = 4,
                    Rings = 2
                },
                MaterialOverride = flesh ? _bloodMaterial : _dustMaterial,
                Direction = Vector3.Up,
                Spread = 35f,
                InitialVelocityMin = flesh ? 1.2f : 1f,
                InitialVelocityMax = flesh ? 3f : 2.6f,
                Gravity = new Vector3(0f, flesh ? -9f : -2.5f, 0f),
                ScaleAmountMin = 0.5f,
                ScaleAmountMax = 1.4f,
                DampingMin = 1f,
                DampingMax = 3f,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Color = kind == Impact.Wood ? new Color(0.55f, 0.42f, 0.28f) : Colors.White
            };
            parent.AddChild(particles);
            // A degenerate normal falls back to world up; the basis puts Y along the normal so the
            // particles' Up direction sprays outward from the surface.
            var upward = normal.LengthSquared() > 0.001f ? normal.Normalized() : Vector3.Up;
            // The tangent switches to Right when the normal is nearly parallel to Forward, which
            // keeps the cross product non-zero.
            var tangent = Mathf.Abs(upward.Dot(Vector3.Forward)) > 0.95f ? Vector3.Right : Vector3.Forward;
            var side = tangent.Cross(upward).Normalized();
            // The emitter sits 0.02 m off the surface along the normal.
            particles.GlobalTransform = new Transform3D(
                new Basis(side, upward, side.Cross(upward)),
                at + upward * 0.02f
            );
            // The burst is restarted only after the transform is set, so it emits at the impact
            // point.
            particles.Restart();
            particles.Emitting = true;
            // 1.2 s outlasts the longest particle lifetime of 0.6 s.
            FreeAfter(particles, 1.2f);
        }

        private static StandardMaterial3D Unshaded(
            Color colour,
            float emission,
            bool transparent = false,
            bool vertexColour = false
        )
        {
            var material = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                AlbedoColor = colour,
                VertexColorUseAsAlbedo = vertexColour,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                DisableReceiveShadows = true
            };
            // Emission scales only RGB in the albedo; alpha is kept.
            if (emission > 0f)
            {
                material.AlbedoColor = new Color(colour.R * emission, colour.G * emission, colour.B * emission, colour.A);
            }

            if (transparent)
            {
                material.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
                // Additive blending makes overlapping tracers brighten instead of covering each
                // other.
                material.BlendMode = BaseMaterial3D.BlendModeEnum.Add;
            }

            return material;
        }

        private static void FreeAfter(Node node, float seconds)
        {
            // A node outside any scene tree has no timer to wait on, so it is queued for freeing
            // at once.
            var tree = node.GetTree();
            if (tree == null)
            {
                node.QueueFree();
                return;
            }

            // processAlways lets the timer run while the tree is paused; the validity check skips
            // nodes that were already freed, for example along with their parent.
            tree.CreateTimer(seconds, processAlways: true, processInPhysics: false).Timeout += () =>
            {
                if (GodotObject.IsInstanceValid(node))
                {
                    node.QueueFree();
                }
            };
        }
    }
}
