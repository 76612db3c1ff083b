using System;
using System.Numerics;
using Zalteno.Core.World;

namespace Zalteno.Core.World.Gen.Features
{
    /// <summary>
    /// A fixed, authored ground surface: inside radius, sit exactly at padHeight (smoothstepped
    /// back to natural terrain over the rim's last 45%). All random, natural, or place-defining
    /// terrain carving goes through the grid's carving features instead — a landmark
    /// exists to be a reproducible marker of where something is.
    ///
    /// The `Spire` property is carried for callers but does nothing to terrain height.
    /// </summary>
    public sealed class LandmarkFeature : TerrainFeature
    {
        /// <summary>
        /// The pad has full influence inside 55% of the radius and fades to natural ground over the
        /// remaining 45%.
        /// </summary>
        private const float FlatFraction = 0.55f;
        /// <summary>
        /// Example: with radius 20, points within 17 are protected, while influence already starts
        /// falling at 11.
        /// </summary>
        private const float ProtectFraction = 0.85f;

        public bool Spire { get; init; } = true;

        public LandmarkFeature(LandmarkKind kind, float x, float z, float radius, float padHeight)
        {
            Kind = kind;
            _x = x;
            _z = z;
            _radius = radius;
            _padHeight = padHeight;
        }

        public LandmarkKind Kind { get; }
        public (float X, float Z) Centre => (_x, _z);
        public float Radius => _radius;
        public float PadHeight => _padHeight;

        private readonly float _x;
        private readonly float _z;
        private readonly float _radius;
        private readonly float _padHeight;

        public override (float X0, float Z0, float X1, float Z1) Bounds =>
            (_x - _radius, _z - _radius, _x + _radius, _z + _radius);

        /// <summary>
        /// As a non-carving feature, a landmark competes in FeatureGrid.Apply on influence, and
        /// only the strongest one is blended in.
        /// </summary>
        public override bool IsCarving => false;

        public override bool Evaluate(float x, float z, float baseHeight, out float surface, out float influence)
        {
            float dx = x - _x, dz = z - _z;
            float distance = MathF.Sqrt(dx * dx + dz * dz);
            // The rim itself and everything beyond it have no influence, even though Bounds is the
            // enclosing square.
            if (distance >= _radius)
            {
                surface = influence = 0;
                return false;
            }

            surface = _padHeight;
            // Example: distance / radius = 0.775 is the midpoint of 0.55..1, so the smoothstep
            // gives 0.5 and the influence is 0.5.
            influence = 1f - TerrainNoise.SmoothStep(FlatFraction, 1f, distance / _radius);
            return true;
        }

        /// <summary>Foundation: strictly inside the pad's core it keeps its height, so no
        /// seam can land under a building.</summary>
        public override bool Protects(float x, float z)
        {
            float dx = x - _x, dz = z - _z;
            float core = _radius * ProtectFraction;
            // The squared compare avoids a square root. The comparison is strict, so a point
            // exactly at 85% is not protected.
            return dx * dx + dz * dz < core * core;
        }
    }
}
