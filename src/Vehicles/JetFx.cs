using System;
using Godot;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// Cosmetic overlay drawn on top of the jet's existing fuselage: a three-layer
/// afterburner plume and two camera-facing additive-ribbon condensation trails
/// (a vortex spike + a clear-air contrail). It adds NO physics and NO collider
/// - it only reprojects already-simulated <see cref="Jet"/> state into visuals.
/// </summary>
public sealed partial class JetFx : Node3D
{
    // ---- Tunables -----------------------------------------------

    /// <summary>Maximum number of retained samples per ribbon.</summary>
    private const int RibbonCapacity = 44;

    /// <summary>
    /// Seconds between new trail samples (40 Hz): 44 samples x 0.025 s = 1.1 s
    /// of ribbon at most.
    /// </summary>
    private const float SampleIntervalSec = 0.025f;

    /// <summary>Altitude band over which the clear-air contrail fades in.</summary>
    public const float ContrailStartAltM = 600f;

    /// <summary>Altitude at which the contrail is fully formed.</summary>
    public const float ContrailFullAltM = 760f;

    private Jet? _jet;
    private float _sampleAccum;
    private float _flickerClock;

    // Afterburner plume -------------------------------------------
    private Node3D? _plumeRoot;
    private MeshInstance3D? _outerFlame;
    private MeshInstance3D? _innerCore;
    private MeshInstance3D? _nozzleGlow;
    private StandardMaterial3D? _outerMat;
    private StandardMaterial3D? _innerMat;
    private StandardMaterial3D? _glowMat;
    private OmniLight3D? _burnerLight;

    // Wingtip trails ----------------------------------------------
    private TrailRibbon? _leftTrail;
    private TrailRibbon? _rightTrail;

    // ---- Pure decision helpers ----------------------------------

    /// <summary>
    /// Tip-vortex spike intensity in [0, 1]: a trail that appears under stress.
    /// Gates on speed (a slow aircraft sheds nothing worth drawing) and blends
    /// g-load with angle-of-attack so either pulling hard or flying at a high
    /// angle of attack spikes the trail.
    /// </summary>
    /// <param name="currentG">Vertical load factor in g.</param>
    /// <param name="forwardSpeed">Signed speed along the nose in m/s.</param>
    /// <param name="aoaDeg">Angle of attack in degrees.</param>
    public static float VortexIntensity(float currentG, float forwardSpeed, float aoaDeg)
    {
        // Below 70 m/s there is no trail at all. From 70 to 135 m/s the speed gate ramps 0..1, so
        // at 100 m/s and 5 g: 0.46 x (5 - 2.8) / 3.2 = 0.46 x 0.69, about 0.32.
        if (forwardSpeed < 70f) return 0f;
        float speedGate = Mathf.Clamp((forwardSpeed - 70f) / 65f, 0f, 1f);
        float gLoad = Mathf.Clamp((Mathf.Abs(currentG) - 2.8f) / 3.2f, 0f, 1f);
        float aoaLoad = Mathf.Clamp((Mathf.Abs(aoaDeg) - 12f) / 10f, 0f, 1f);
        // Max, not sum, so a hard pull at high angle of attack still tops out at 1.
        return speedGate * Mathf.Max(gLoad, aoaLoad);
    }

    /// <summary>
    /// Clear-air contrail intensity in [0, 1]: fades in above
    /// <see cref="ContrailStartAltM"/> proportionally to altitude and airspeed,
    /// and only while the engine is running.
    /// </summary>
    public static float ContrailIntensity(float altitudeM, float forwardSpeed, bool engineOn)
    {
        // World Y stands in for altitude, so the band is measured from the scene origin, not from
        // terrain.
        if (!engineOn || forwardSpeed < 100f || altitudeM < ContrailStartAltM) return 0f;
        // At 680 m and 122.5 m/s: alt = 80 / 160 = 0.5, spd = 22.5 / 45 = 0.5, intensity 0.25.
        float alt = Mathf.Clamp((altitudeM - ContrailStartAltM) / (ContrailFullAltM - ContrailStartAltM), 0f, 1f);
        float spd = Mathf.Clamp((forwardSpeed - 100f) / 45f, 0f, 1f);
        return alt * spd;
    }

    /// <summary>
    /// Flame length in metres for an afterburner fraction, 0 below the wet threshold
    /// so dry-power operation (or an aircraft with no afterburner) draws nothing.
    /// </summary>
    public static float PlumeLengthMetres(float afterburner)
    {
        float ab = Mathf.Clamp(afterburner, 0f, 1f);
        // Length jumps from 0 to about 0.85 m just past the 0.02 threshold, and reaches 5.6 m at
        // full afterburner (3.18 m at 0.5).
        return ab <= 0.02f ? 0f : 0.75f + 4.85f * ab;
    }

    // ---- Wiring -------------------------------------------------

    /// <summary>
    /// Builds the plume + trail geometry. Meant to be called once per aircraft.
    /// </summary>
    public void Attach(Jet jet)
    {
        _jet = jet;
        BuildAfterburner(jet);
        BuildWingtipTrails();
    }

    private void BuildAfterburner(Jet jet)
    {
        Node3D? anchor = jet.AfterburnerAnchor;
        // With no anchor the plume fields stay null, and every plume block in UpdateAfterburner
        // skips itself on those null checks.
        if (anchor == null) return;

        _plumeRoot = new Node3D { Name = "AfterburnerPlume" };
        anchor.AddChild(_plumeRoot);

        // Tight hot disc at the nozzle rim.
        _glowMat = MakeAdditiveMat(new Color(1f, 0.38f, 0.08f, 0f));
        _nozzleGlow = new MeshInstance3D
        {
            Name = "NozzleGlow",
            Mesh = new SphereMesh { Radius = 0.42f, Height = 0.84f, RadialSegments = 12, Rings = 6 },
            MaterialOverride = _glowMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Position = new Vector3(0f, 0f, 0.15f),
            Scale = new Vector3(1f, 1f, 0.6f),
            Visible = false,
        };
        _plumeRoot.AddChild(_nozzleGlow);

        // Long cone, outer shell: orange fringe.
        _outerMat = MakeAdditiveMat(new Color(1f, 0.48f, 0.12f, 0.78f));
        var outerCone = new CylinderMesh
        {
            TopRadius = 0.02f,
            BottomRadius = 0.44f,
            Height = 1f,
            RadialSegments = 14,
            Rings = 1,
            CapTop = false,
            CapBottom = false,
        };
        // The quarter turn about X lays the mesh's Y axis along +Z. Y scale then sets flame
        // length, and X/Z scale set girth.
        _outerFlame = new MeshInstance3D
        {
            Name = "OuterFlame",
            Mesh = outerCone,
            MaterialOverride = _outerMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Rotation = new Vector3(Mathf.Pi * 0.5f, 0f, 0f),
            Visible = false,
        };
        _plumeRoot.AddChild(_outerFlame);

        // Slimmer white-blue core riding inside.
        _innerMat = MakeAdditiveMat(new Color(0.68f, 0.9f, 1f, 0.92f));
        var innerCone = new CylinderMesh
        {
            TopRadius = 0.01f,
            BottomRadius = 0.27f,
            Height = 1f,
            RadialSegments = 12,
            Rings = 1,
            CapTop = false,
            CapBottom = false,
        };
        _innerCore = new MeshInstance3D
        {
            Name = "InnerCore",
            Mesh = innerCone,
            MaterialOverride = _innerMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Rotation = new Vector3(Mathf.Pi * 0.5f, 0f, 0f),
            Visible = false,
        };
        _plumeRoot.AddChild(_innerCore);

        _burnerLight = new OmniLight3D
        {
            Name = "AfterburnerLight",
            LightColor = new Color(1f, 0.56f, 0.22f, 1f),
            LightEnergy = 0f,
            OmniRange = 28f,
            OmniAttenuation = 1.6f,
            ShadowEnabled = false,
            Position = new Vector3(0f, 0f, 1.8f),
            Visible = false,
        };
        _plumeRoot.AddChild(_burnerLight);
    }

    private void BuildWingtipTrails()
    {
        _leftTrail = new TrailRibbon("WingtipTrail_L");
        _rightTrail = new TrailRibbon("WingtipTrail_R");
        AddChild(_leftTrail);
        AddChild(_rightTrail);
    }

    // ---- Per-frame ----------------------------------------------

    public void UpdateFx(float dt)
    {
        // The jet can be freed while this node lives on, so a stale reference is checked before
        // any property read.
        if (_jet == null || !GodotObject.IsInstanceValid(_jet)) return;
        _flickerClock += dt;

        UpdateAfterburner(_jet);
        UpdateTrails(_jet, dt);
    }

    private void UpdateAfterburner(Jet jet)
    {
        float ab = jet.Afterburner;
        // Burn from the throttle lever above 55%, scaled by engine RPM.
        float burn = jet.EngineOn && jet.ThrottleLever > 0.55f
            ? Mathf.Clamp((jet.ThrottleLever - 0.55f) / 0.45f, 0f, 1f) * jet.Rpm
            : 0f;

        // Tight nozzle glow.
        if (_nozzleGlow != null && _glowMat != null)
        {
            // Throttle 0.775 at full Rpm gives burn 0.5, so glow 0.21 without afterburner.
            float glow = Mathf.Max(burn * 0.42f, ab * 0.85f);
            _nozzleGlow.Visible = glow > 0.02f;
            if (_nozzleGlow.Visible)
            {
                _glowMat.AlbedoColor = new Color(1f, 0.42f + 0.25f * ab, 0.12f + 0.2f * ab, glow);
            }
        }

        // Plume length: afterburner length plus a high-frequency flicker so the
        // plume reads as burning gas rather than a rigid mesh.
        float flicker = 1f + 0.08f * Mathf.Sin(_flickerClock * 176f) + 0.05f * Mathf.Sin(_flickerClock * 295f);
        float len = PlumeLengthMetres(ab) * flicker;
        // EngineOn is required as well, so a nonzero Afterburner value with the engine off draws
        // no flame.
        bool plumeVisible = len > 0.05f && jet.EngineOn;

        if (_outerFlame != null && _outerMat != null)
        {
            _outerFlame.Visible = plumeVisible;
            if (plumeVisible)
            {
                float radius = 0.72f + 0.32f * ab + 0.04f * (flicker - 1f);
                _outerFlame.Scale = new Vector3(radius, len, radius);
                // Half the length offset puts the wide end at the anchor and the tip at +len along
                // Z.
                _outerFlame.Position = new Vector3(0f, 0f, len * 0.5f);
                _outerMat.AlbedoColor = new Color(1f, 0.46f, 0.1f, Mathf.Clamp(0.32f + 0.55f * ab, 0f, 0.92f));
            }
        }

        if (_innerCore != null && _innerMat != null)
        {
            _innerCore.Visible = plumeVisible;
            if (plumeVisible)
            {
                float coreLen = len * 0.62f;
                float coreRadius = 0.65f + 0.35f * ab;
                _innerCore.Scale = new Vector3(coreRadius, coreLen, coreRadius);
                _innerCore.Position = new Vector3(0f, 0f, coreLen * 0.5f);
                _innerMat.AlbedoColor = new Color(0.68f, 0.9f, 1f, Mathf.Clamp(0.4f + 0.55f * ab, 0f, 0.96f));
            }
        }

        if (_burnerLight != null)
        {
            // Up to about 2.2 + 15 x 1.13, about 19 at full afterburner, since flicker ranges
            // 0.87..1.13.
            float energy = burn * 2.2f + ab * 15f * flicker;
            _burnerLight.Visible = energy > 0.15f;
            if (_burnerLight.Visible)
            {
                _burnerLight.LightEnergy = energy;
                // Follows the flame so the light stays near its middle as the plume grows.
                _burnerLight.Position = new Vector3(0f, 0f, 1f + len * 0.45f);
            }
        }
    }

    private void UpdateTrails(Jet jet, float dt)
    {
        if (_leftTrail == null || _rightTrail == null) return;

        float vortex = VortexIntensity(jet.CurrentG, jet.ForwardSpeed, jet.AngleOfAttackDeg);
        float contrail = ContrailIntensity(jet.GlobalPosition.Y, jet.ForwardSpeed, jet.EngineOn);
        float intensity = Mathf.Max(vortex, contrail);
        // Width and life widen only when the contrail dominates. A vortex-only trail is always
        // 0.14 m wide and lives 0.55 s. A contrail of 0.5 gives 0.36 m and 1.875 s.
        float width = Mathf.Lerp(0.14f, 0.58f, contrail > vortex ? contrail : 0f);
        float life = Mathf.Lerp(0.55f, 3.2f, contrail > vortex ? contrail : 0f);

        _sampleAccum += dt;
        bool sample = _sampleAccum >= SampleIntervalSec;
        // Resetting to zero rather than subtracting means at most one sample per frame. Below 40
        // fps samples are laid less often than every 0.025 s.
        if (sample) _sampleAccum = 0f;

        // The aircraft's own up axis, stored with each sample.
        Vector3 up = jet.GlobalBasis.Y;

        if (jet.WingtipLeft != null)
        {
            _leftTrail.Step(dt, sample, jet.WingtipLeft.GlobalPosition, up, intensity, width, life);
        }
        if (jet.WingtipRight != null)
        {
            _rightTrail.Step(dt, sample, jet.WingtipRight.GlobalPosition, up, intensity, width, life);
        }
    }

    private static StandardMaterial3D MakeAdditiveMat(Color colour)
    {
        return new StandardMaterial3D
        {
            AlbedoColor = colour,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled,
            NoDepthTest = false,
        };
    }

    // ---- Trail ribbon -------------------------------------------

    /// <summary>
    /// A persistent, fading condensation ribbon in world space. Each retained
    /// point keeps its own up-vector (the aircraft's up at the moment it was
    /// laid) so a banked turn draws a curve that then HOLDS its shape.
    /// Cross-sections are two perpendicular quads (one along the stored up, one
    /// across it), which gives a readable streak from most viewing angles.
    /// </summary>
    private sealed partial class TrailRibbon : MeshInstance3D
    {
        private readonly ImmediateMesh _mesh;
        private readonly Point[] _points;
        private int _count;

        public TrailRibbon(string name)
        {
            _mesh = new ImmediateMesh();
            _points = new Point[RibbonCapacity];
            Name = name;
            // Ignores the parent transform, so the world-space tip positions stored in each point
            // are drawn where they were laid.
            TopLevel = true;
            CastShadow = ShadowCastingSetting.Off;
            Mesh = _mesh;
            var mat = new StandardMaterial3D
            {
                VertexColorUseAsAlbedo = true,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled,
            };
            MaterialOverride = mat;
        }

        /// <param name="up">The aircraft's up axis at this wingtip, stored with the sample.</param>
        public void Step(float dt, bool sampleNow, Vector3 tipPos, Vector3 up, float strength, float width, float life)
        {
            // Age every retained point and drop the dead.
            int w = 0;
            for (int i = 0; i < _count; i++)
            {
                Point p = _points[i];
                p.Age += dt;
                // Point is a struct, so the aged copy must be written back. Compaction keeps
                // order, oldest first.
                if (p.Age < p.Life) _points[w++] = p;
            }
            _count = w;

            // A respawn/teleport must not draw a ribbon back across the map.
            if (sampleNow && strength > 0.03f)
            {
                // Squared distance avoids a square root. A gap over 120 m from the newest point
                // restarts the ribbon.
                if (_count > 0 && _points[_count - 1].Pos.DistanceSquaredTo(tipPos) > 120f * 120f)
                {
                    _count = 0;
                }

                // A full buffer drops samples before their life ends, so a long life only shows
                // once sampling stops (strength at or below 0.03).
                if (_count >= RibbonCapacity)
                {
                    // Full: drop the oldest sample.
                    System.Array.Copy(_points, 1, _points, 0, RibbonCapacity - 1);
                    _count = RibbonCapacity - 1;
                }

                _points[_count++] = new Point
                {
                    Pos = tipPos,
                    Up = up,
                    Age = 0f,
                    Life = life,
                    // Capped well below full opacity.
                    Alpha = Mathf.Min(strength * 0.52f, 0.56f),
                    HalfWidth = width * 0.5f,
                };
            }

            // Rebuild the surface for this frame.
            _mesh.ClearSurfaces();
            // EmitStrip needs at least two points: the last point's tangent reads the point before
            // it.
            if (_count < 2)
            {
                Visible = false;
                return;
            }
            Visible = true;
            EmitStrip(false);
            EmitStrip(true);
        }

        /// <summary>
        /// Emits one cross-section plane of the ribbon: spanning each point's
        /// retained up (<c>vertical</c> true), or spanning <c>tangent x up</c>.
        /// </summary>
        private void EmitStrip(bool vertical)
        {
            _mesh.SurfaceBegin(Mesh.PrimitiveType.TriangleStrip);
            for (int i = 0; i < _count; i++)
            {
                Point p = _points[i];
                // The 0.05 floor keeps a zero life from dividing by zero.
                float t = Mathf.Clamp(p.Age / Mathf.Max(p.Life, 0.05f), 0f, 1f);
                float envelope = 1f - t;
                // Quadratic fade: a condensation streak thins as it evaporates.
                // The newest point is dimmed so the streak blends in at the wingtip.
                float alpha = p.Alpha * envelope * envelope * (i == _count - 1 ? 0.35f : 1f);
                // Width grows from 0.65x to 1.8x the half-width as the point ages, so the streak
                // spreads as it fades.
                float lateralScale = p.HalfWidth * (0.65f + 1.15f * t);

                Vector3 tangent = i < _count - 1 ? _points[i + 1].Pos - p.Pos : p.Pos - _points[i - 1].Pos;
                if (tangent.LengthSquared() < 0.00001f) tangent = Vector3.Forward;
                else tangent = tangent.Normalized();

                Vector3 lateral = vertical ? p.Up : tangent.Cross(p.Up);
                // Tangent parallel to up gives a near-zero cross product, so a fixed axis is used
                // instead.
                if (lateral.LengthSquared() < 0.0001f) lateral = Vector3.Right;
                else lateral = lateral.Normalized();

                var col = new Color(0.95f, 0.97f, 1f, alpha);
                // Each vertex takes the colour set before it, so both edges of a cross-section
                // share one alpha.
                _mesh.SurfaceSetColor(col);
                _mesh.SurfaceAddVertex(p.Pos - lateral * lateralScale);
                _mesh.SurfaceSetColor(col);
                _mesh.SurfaceAddVertex(p.Pos + lateral * lateralScale);
            }
            _mesh.SurfaceEnd();
        }

        private struct Point
        {
            public Vector3 Pos;
            public Vector3 Up;
            public float Age;
            public float Life;
            public float Alpha;
            public float HalfWidth;
        }
    }
}
