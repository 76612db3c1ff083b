/*
 * Spawns two short-lived aircraft-ejection effects as top-level nodes under the scene root: a
 * tumbling, falling canopy and a rocket flare with a smoke ribbon that follows the pilot. Both
 * public methods do nothing when LaunchOptions.Headless is set, when their source node is outside
 * the tree, or when no root is found. Each effect node builds its own meshes and materials in
 * _Ready, advances itself in _Process, and frees itself with QueueFree once its age reaches a
 * fixed lifetime. Neither effect is tracked after it is spawned.
 */
using System;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;

namespace Zalteno.Core.Vehicles
{
    /// <summary>One-off VFX for an aircraft ejection.</summary>
    public static partial class JetEjectFx
    {
        /// <summary>
        /// Starts the canopy at a point offset from the jet's drawn body, moving with the jet's
        /// Motion plus a push along the body's up and local +Z axes. The basis is orthonormalized,
        /// so scale or skew in DrawnBody does not distort the canopy's pose.
        /// </summary>
        public static void SpawnJettisonedCanopy(Jet jet)
        {
            if (LaunchOptions.Headless || !jet.IsInsideTree())
                return;
            var tree = jet.GetTree()?.Root;
            if (tree == null)
                return;
            var body = jet.DrawnBody;
            var tf = body.Basis.Orthonormalized();
            var origin = body * new Vector3(0f, 2.08f, -1.55f);
            var vel = jet.Motion + tf.Y * 11.5f + tf.Z * 14f;
            var angVel = tf.X * 6.5f + tf.Z * 2.2f;
            var canopy = new JettisonedCanopy(vel, angVel) { Name = "JettisonedCanopy" };
            canopy.GlobalTransform = new Transform3D(tf, origin);
            // The canopy's parent is the root, not the jet, so later jet movement or freeing does
            // not carry it along.
            tree.AddChild(canopy);
        }

        /// <summary>Bright flare + hot smoke ribbon at the ejection seat.</summary>
        public static void SpawnRocketTrail(PlayerController pilot)
        {
            if (LaunchOptions.Headless || !pilot.IsInsideTree())
                return;
            var tree = pilot.GetTree()?.Root;
            if (tree == null)
                return;
            // The trail keeps the pilot reference and reads its position every frame while the
            // burn lasts.
            var trail = new EjectRocketTrail(pilot) { Name = "EjectRocketTrail" };
            tree.AddChild(trail);
        }

        /// <summary>Detachable transparent clamshell.</summary>
        private sealed partial class JettisonedCanopy : Node3D
        {
            /// <summary>
            /// Integrated every frame. _angVel stays fixed and is applied directly as Euler-angle
            /// rates.
            /// </summary>
            private Vector3 _vel;
            private readonly Vector3 _angVel;
            private float _age;
            /// <summary>
            /// Age can pass this bound before 6 s of wall time, because drag during descent also
            /// adds to _age.
            /// </summary>
            private const float LifetimeSec = 6.0f;

            public JettisonedCanopy(Vector3 velocity, Vector3 angularVelocity)
            {
                _vel = velocity;
                _angVel = angularVelocity;
                // TopLevel makes the node ignore any parent transform, so GlobalPosition alone
                // places it.
                TopLevel = true;
            }

            public override void _Ready()
            {
                // Translucent and double-sided, so the inner faces of the capsule show through the
                // glass.
                var glass = new StandardMaterial3D
                {
                    AlbedoColor = new Color(0.24f, 0.20f, 0.12f, 0.36f),
                    Roughness = 0.06f,
                    Metallic = 0.24f,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    CullMode = BaseMaterial3D.CullModeEnum.Disabled
                };
                var metal = new StandardMaterial3D
                {
                    AlbedoColor = new Color(0.14f, 0.16f, 0.18f, 1f),
                    Roughness = 0.55f,
                    Metallic = 0.3f
                };

                // Godot applies the scale in the mesh's own axes, then the rotation. The capsule's
                // long Y axis ends up along local Z, and the 0.65 squash becomes vertical: about
                // 0.88 wide, 0.57 tall and 2.65 long.
                var shell = new MeshInstance3D
                {
                    Mesh = new CapsuleMesh { Radius = 0.44f, Height = 2.65f, RadialSegments = 12, Rings = 4 },
                    MaterialOverride = glass,
                    Rotation = new Vector3(Mathf.Pi * 0.5f, 0f, 0f),
                    Scale = new Vector3(1f, 1f, 0.65f)
                };
                AddChild(shell);

                // Small carrier rails — readable as a separate object from the cockpit interior.
                var railL = new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(0.06f, 0.07f, 2.3f) },
                    MaterialOverride = metal,
                    Position = new Vector3(-0.44f, -0.14f, 0f)
                };
                // Matches railL, mirrored to x = +0.44, the capsule radius.
                var railR = new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(0.06f, 0.07f, 2.3f) },
                    MaterialOverride = metal,
                    Position = new Vector3(0.44f, -0.14f, 0f)
                };
                AddChild(railL);
                AddChild(railR);
            }

            public override void _Process(double delta)
            {
                float dt = (float)delta;
                _age += dt;
                if (_age >= LifetimeSec)
                {
                    QueueFree();
                    return;
                }

                // Constant downward acceleration of 7.4 units/s² before drag is applied.
                _vel.Y -= 7.4f * dt;
                float vsp = _vel.Y;
                if (vsp < 0f)
                {
                    // Drag scales with dt over the fall speed squared (floored at 1), so it is
                    // strongest just after the apex and weakens as the fall speeds up. Example:
                    // vsp = -2, dt = 0.016 gives cd = 0.0094.
                    float cd = 2.35f * dt / Mathf.Max(vsp * vsp, 1f);
                    // Horizontal speed only. Vertical speed is never damped, so the canopy keeps
                    // falling.
                    float hs = Mathf.Sqrt(_vel.X * _vel.X + _vel.Z * _vel.Z);
                    if (hs > 0.001f)
                    {
                        // Faster horizontal motion loses a larger share of its speed. Example: cd
                        // = 0.0094, hs = 14 gives hk = 0.868. The Min keeps hk at or above 0, so
                        // the velocity never reverses.
                        float hk = 1f - Mathf.Min(1f, cd * hs);
                        _vel.X *= hk;
                        _vel.Z *= hk;
                    }

                    // Slow descents, where cd is large, use up the lifetime faster than wall time.
                    // The floor caps cd at 2.35 * dt, so the canopy still falls after the apex.
                    _age += cd * 4.5f;
                }

                GlobalPosition = GlobalPosition + _vel * dt;

                // vsp is read after gravity and before horizontal drag. Tumbling slows as fall
                // speed grows: vsp = 0 gives 0.8, vsp = -20 gives 1 / 2.37 ≈ 0.42.
                float spin = 1f / (1.25f + vsp * vsp * 0.0028f);
                GlobalRotation = GlobalRotation with
                {
                    X = GlobalRotation.X + _angVel.X * dt * spin,
                    Y = GlobalRotation.Y + _angVel.Y * dt * spin,
                    Z = GlobalRotation.Z + _angVel.Z * dt * spin
                };
            }
        }

        private sealed partial class EjectRocketTrail : Node3D
        {
            /// <summary>
            /// The smoke lives 3.2 s after its last sample, and 0.85 + 3.2 = 4.05 stays under
            /// TotalDuration, so smoke taken late in the burn can fade out before the node is
            /// freed.
            /// </summary>
            private const float BurnDuration = 0.85f;
            private const float TotalDuration = 4.2f;
            /// <summary>
            /// New samples are dropped once the buffer is full. Samples are never overwritten.
            /// </summary>
            private const int MaxSamples = 48;

            private readonly PlayerController _pilot;
            /// <summary>
            /// One ImmediateMesh, cleared and rebuilt every frame from _samples.
            /// </summary>
            private readonly ImmediateMesh _smokeMesh = new();
            private int _count;
            private float _age;
            private float _sampleTimer;
            private MeshInstance3D _smokeNode;
            private MeshInstance3D _flareNode;
            private OmniLight3D _flashLight;
            private readonly SmokeSample[] _samples = new SmokeSample[MaxSamples];

            public EjectRocketTrail(PlayerController pilot)
            {
                _pilot = pilot;
                TopLevel = true;
            }

            public override void _Ready()
            {
                // Top-level with an identity transform, so the vertex positions in _smokeMesh are
                // world positions.
                _smokeNode = new MeshInstance3D
                {
                    Name = "RocketSmoke",
                    TopLevel = true,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    Mesh = _smokeMesh
                };
                // Per-vertex colour carries each sample's alpha. With depth writes off, the two
                // crossed translucent ribbons do not hide each other.
                _smokeNode.MaterialOverride = new StandardMaterial3D
                {
                    VertexColorUseAsAlbedo = true,
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                    DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled
                };
                AddChild(_smokeNode);

                _flareNode = new MeshInstance3D
                {
                    Name = "RocketFlare",
                    TopLevel = true,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    Mesh = new SphereMesh { Radius = 0.42f, Height = 0.84f, RadialSegments = 10, Rings = 6 }
                };
                // Additive blending brightens whatever is behind the flare.
                _flareNode.MaterialOverride = new StandardMaterial3D
                {
                    AlbedoColor = new Color(1f, 0.72f, 0.28f, 0.92f),
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled
                };
                AddChild(_flareNode);

                _flashLight = new OmniLight3D
                {
                    Name = "RocketFlash",
                    TopLevel = true,
                    LightColor = new Color(1f, 0.68f, 0.25f, 1f),
                    LightEnergy = 18f,
                    OmniRange = 36f,
                    ShadowEnabled = false
                };
                AddChild(_flashLight);
            }

            public override void _Process(double delta)
            {
                float dt = (float)delta;
                _age += dt;
                if (_age >= TotalDuration)
                {
                    QueueFree();
                    return;
                }

                // The flare and light follow the pilot only in the first 0.85 s and only while the
                // pilot node is valid and in the tree. Otherwise they are hidden, but the existing
                // smoke still ages and draws.
                bool burning = _age < BurnDuration && GodotObject.IsInstanceValid(_pilot) && _pilot.IsInsideTree();
                if (burning)
                {
                    var nozzle = _pilot.GlobalPosition + new Vector3(0f, 0.35f, 0f);
                    // burnT stays at 1 until 0.4675 s, then eases down to 0 at 0.85 s. flicker
                    // swings between 0.6 and 1.1 at roughly 26 Hz.
                    float burnT = 1f - Mathf.SmoothStep(BurnDuration * 0.55f, BurnDuration, _age);
                    float flicker = 0.85f + 0.25f * Mathf.Sin(_age * 165f);
                    float energy = burnT * flicker;
                    _flareNode.Visible = true;
                    _flareNode.GlobalPosition = nozzle;
                    // The flare scales from 0.75 up to about 1.47 at peak energy.
                    _flareNode.Scale = Vector3.One * (0.75f + 0.65f * energy);
                    _flashLight.Visible = true;
                    _flashLight.GlobalPosition = nozzle;
                    _flashLight.LightEnergy = 18f * energy;

                    _sampleTimer += dt;
                    if (_sampleTimer >= 0.02f)
                    {
                        // The timer resets to zero instead of subtracting 0.02, so at most one
                        // sample is taken per frame. At 60 fps that is one sample every second
                        // frame.
                        _sampleTimer = 0f;
                        if (_count < MaxSamples)
                            _samples[_count++] = new SmokeSample { Pos = nozzle, Age = 0f };
                    }
                }
                else
                {
                    _flareNode.Visible = false;
                    _flashLight.Visible = false;
                }

                // Compacts the array in place and keeps oldest-first order. All samples age
                // equally, so removals happen only at the front.
                int keep = 0;
                for (int i = 0; i < _count; i++)
                {
                    var s = _samples[i];
                    s.Age += dt;
                    if (s.Age < 3.2f)
                        _samples[keep++] = s;
                }
                _count = keep;

                _smokeMesh.ClearSurfaces();
                // A ribbon needs at least two samples to form a tangent and a triangle strip.
                if (_count < 2)
                    return;

                // Two ribbons on different reference axes form a cross-section, so the trail keeps
                // visible width from most viewing angles.
                EmitRibbon(Vector3.Right);
                EmitRibbon(Vector3.Forward);
            }

            /// <summary>
            /// Emits one triangle strip, two vertices per sample, offset to either side of the
            /// trail's direction.
            /// </summary>
            private void EmitRibbon(Vector3 refAxis)
            {
                _smokeMesh.SurfaceBegin(Mesh.PrimitiveType.TriangleStrip);
                for (int i = 0; i < _count; i++)
                {
                    var s = _samples[i];
                    // life runs from 0 to 1 over 3.2 s. Example: at life 0.5, alpha = 0.25 × 0.62
                    // = 0.155 and the half-width is 0.965.
                    float life = Math.Clamp(s.Age / 3.2f, 0f, 1f);
                    // Grayish-white core: soft fade so it reads as exhaust, not a solid red ribbon.
                    float alpha = (1f - life) * (1f - life) * 0.62f;
                    float half = 0.24f + life * 1.45f;

                    // Uses a forward difference, or a backward one for the last sample. Coincident
                    // samples give a zero tangent, which falls through to the Vector3.Right side
                    // below.
                    var tan = i < _count - 1
                        ? (_samples[i + 1].Pos - s.Pos).Normalized()
                        : (s.Pos - _samples[i - 1].Pos).Normalized();
                    var side = tan.Cross(refAxis);
                    // If the tangent nearly parallels refAxis, the cross product is too short to
                    // use, so Up is tried instead.
                    if (side.LengthSquared() < 0.01f)
                        side = tan.Cross(Vector3.Up);
                    side = side.LengthSquared() > 0.001f ? side.Normalized() : Vector3.Right;

                    var c = new Color(0.88f, 0.87f, 0.84f, alpha);
                    _smokeMesh.SurfaceSetColor(c);
                    _smokeMesh.SurfaceAddVertex(s.Pos - side * half);
                    _smokeMesh.SurfaceSetColor(c);
                    _smokeMesh.SurfaceAddVertex(s.Pos + side * half);
                }
                _smokeMesh.SurfaceEnd();
            }

            /// <summary>
            /// A value type: reading from _samples copies it, so the aging loop must write s back
            /// to keep its new Age.
            /// </summary>
            private struct SmokeSample
            {
                public Vector3 Pos;
                public float Age;
            }
        }
    }
}
