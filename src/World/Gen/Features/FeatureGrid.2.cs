using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Zalteno.Core.World.Gen.Features;

/// <summary>
/// The shared spatial index for terrain features, and the only place any of them should
/// be asked a question.
///
/// One index per aspect because each has its own cell size and reach. Sharing the index
/// is what stops a feature being two features by accident: a spatial question has
/// exactly one owner.
/// </summary>
public sealed class FeatureGrid
{
    /// <summary>
    /// Fills <c>into</c> with the cell's features. It must be a pure function of the
    /// cell, so that neighbouring cells agree about a feature crossing their border.
    /// </summary>
    public delegate void Populate(int cellX, int cellZ, List<TerrainFeature> into);
    /// <summary>
    /// One shared empty array for empty cells, so they do not each allocate.
    /// </summary>
    static readonly TerrainFeature[] Empty = [];

    readonly ConcurrentDictionary<long, TerrainFeature[]> _cells = new();
    readonly Populate _populate;
    readonly float _cellSize;
    readonly int _searchRadius;

    public FeatureGrid(float cellSize, float maxReach, Populate populate)
    {
        _cellSize = cellSize;
        _populate = populate;

        // A feature whose centre is in another cell can still reach into this one, so
        // lookups visit every cell within the maximum reach.
        _searchRadius = TerrainNoise.Floor(maxReach / cellSize) + 1;
    }

    public int CachedCells => _cells.Count;

    public float Apply(float x, float z, float baseHeight)
    {
        int cellX = TerrainNoise.Floor(x / _cellSize);
        int cellZ = TerrainNoise.Floor(z / _cellSize);

        float surface = baseHeight;
        float flatAccumulator = 0f, flatWeight = 0f;

        // Carvings combine by the MINIMUM of their clipped surfaces; flat features are
        // collected first and applied once afterwards.
        for (int dz = -_searchRadius; dz <= _searchRadius; dz++)
        {
            for (int dx = -_searchRadius; dx <= _searchRadius; dx++)
            {
                foreach (TerrainFeature feature in CellAt(cellX + dx, cellZ + dz))
                {
                    // Bounds are an exact cull: influence outside them is zero.
                    if (!feature.Touches(x, z))
                        continue;

                    if (!feature.Evaluate(x, z, baseHeight, out float targetSurface, out float influence))
                        continue;

                    if (influence <= 0f)
                        continue;

                    if (feature.IsCarving)
                    {
                        // Influence only moves the basin toward the base height; a lower clipped
                        // surface cannot go above the height already reached.
                        float clipped = TerrainNoise.Lerp(baseHeight, targetSurface, influence);

                        if (clipped < surface)
                            surface = clipped;
                    }
                    else if (influence > flatWeight || (influence == flatWeight && targetSurface > flatAccumulator))
                    {
                        // Flat features do not blend: the strongest influence wins, and
                        // a tie goes to the higher surface.
                        flatWeight = influence;
                        flatAccumulator = targetSurface;
                    }
                }
            }
        }

        // One strike, by whichever flat feature won — not a weighted average of all of
        // them.
        if (flatWeight > 0f)
            return TerrainNoise.Lerp(surface, flatAccumulator, flatWeight);

        return surface;
    }

    /// <summary>Memoises each cell's features. The population is a pure function of the
    /// cell, so this is exactly as correct as regenerating, without re-running it for
    /// every terrain sample a chunk needs.</summary>
    TerrainFeature[] CellAt(int cellX, int cellZ)
    {
        // The X coordinate fills the high 32 bits and Z the low 32; the cast to uint keeps a
        // negative Z from sign-extending over X.
        long key = ((long)cellX << 32) | (uint)cellZ;

        if (_cells.TryGetValue(key, out TerrainFeature[] cached))
            return cached;

        List<TerrainFeature> generated = [];
        // Two threads may populate the same cell at once; GetOrAdd keeps one result, which is
        // harmless since population is pure.
        _populate(cellX, cellZ, generated);

        TerrainFeature[] stored = generated.Count == 0 ? Empty : generated.ToArray();
        return _cells.GetOrAdd(key, stored);
    }

    /// <summary>
    /// Whether any feature's exclusion covers the point.
    /// </summary>
    public bool Protects(float x, float z)
    {
        int cellX = TerrainNoise.Floor(x / _cellSize);
        int cellZ = TerrainNoise.Floor(z / _cellSize);

        for (int dz = -_searchRadius; dz <= _searchRadius; dz++)
        {
            for (int dx = -_searchRadius; dx <= _searchRadius; dx++)
            {
                foreach (TerrainFeature feature in CellAt(cellX + dx, cellZ + dz))
                {
                    // Touches is the cheap bounds check and runs first; the first covering feature
                    // returns at once.
                    if (feature.Touches(x, z) && feature.Protects(x, z))
                        return true;
                }
            }
        }

        return false;
    }

    /// <summary>Collects the water patches of every feature in the cells within the
    /// radius of the point, widened by the search reach.</summary>
    public void CollectWaterNear(float x, float z, float radius, List<WaterPatch> into)
    {
        // The span grows by the search radius, as with terrain lookups, to reach features centred
        // outside the query radius.
        int span = TerrainNoise.Floor(radius / _cellSize) + 1 + _searchRadius;
        int cellX = TerrainNoise.Floor(x / _cellSize);
        int cellZ = TerrainNoise.Floor(z / _cellSize);

        for (int dz = -span; dz <= span; dz++)
        {
            for (int dx = -span; dx <= span; dx++)
            {
                foreach (TerrainFeature feature in CellAt(cellX + dx, cellZ + dz))
                    feature.CollectWater(into);
            }
        }
    }

    /// <summary>
    /// No reach padding and no distance test: this returns every feature in the cells around the
    /// point, some outside the radius, and the same feature can be yielded only once since each
    /// lives in one cell.
    /// </summary>
    public IEnumerable<TerrainFeature> Enumerate(float centreX, float centreZ, float radius)
    {
        int span = TerrainNoise.Floor(radius / _cellSize) + 1;
        int cellX = TerrainNoise.Floor(centreX / _cellSize);
        int cellZ = TerrainNoise.Floor(centreZ / _cellSize);

        for (int dz = -span; dz <= span; dz++)
        {
            for (int dx = -span; dx <= span; dx++)
            {
                foreach (TerrainFeature feature in CellAt(cellX + dx, cellZ + dz))
                    yield return feature;
            }
        }
    }
}

/// <summary>
/// A landmark: a flat build plateau hosted as a feature.
/// </summary>
public sealed class LandmarkFeature : TerrainFeature
{
    /// <summary>The plateau's fully flat core, as a fraction of the radius; beyond it
    /// the pad blends out to the edge.</summary>
    const float FlatFraction = 0.55f;

    /// <summary>The exclusion covers the landmark up to this fraction of the
    /// radius.</summary>
    const float ProtectFraction = 0.85f;

    readonly float _x, _z;
    readonly float _radius;
    readonly float _padHeight;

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

    public override (float MinX, float MinZ, float MaxX, float MaxZ) Bounds =>
        (_x - _radius, _z - _radius, _x + _radius, _z + _radius);

    public override bool IsCarving => false;

    public override bool Evaluate(float x, float z, float baseHeight, out float surface, out float influence)
    {
        float dx = x - _x;
        float dz = z - _z;
        float r = MathF.Sqrt(dx * dx + dz * dz);

        // Beyond the radius this returns false with zero influence, so Apply skips it.
        if (r >= _radius)
        {
            surface = 0f;
            influence = 0f;
            return false;
        }

        surface = _padHeight;
        // Influence is 1 up to 55% of the radius and smoothly falls to 0 at the edge.
        influence = 1f - TerrainNoise.SmoothStep(FlatFraction, 1f, r / _radius);
        return true;
    }

    public override bool Protects(float x, float z)
    {
        float dx = x - _x;
        float dz = z - _z;
        float pr = _radius * ProtectFraction;
        // Squared distances are compared, so no square root is needed.
        return dx * dx + dz * dz < pr * pr;
    }
}

/// <summary>
/// A pond: a shallow basin carved below the surrounding ground.
/// </summary>
public sealed class PondFeature : TerrainFeature
{
    /// <summary>Where the carving starts to fade out, as a fraction of the
    /// radius.</summary>
    const float RimFraction = 0.72f;

    /// <summary>How far below the rim height the water surface sits, so the lip
    /// always breaks the surface.</summary>
    const float LipDrop = 0.70f;

    readonly float _x, _z;
    readonly float _radius;
    readonly float _depth;
    readonly float _surfaceY;

    public PondFeature(float x, float z, float radius, float depth, float rimHeight)
    {
        _x = x;
        _z = z;
        _radius = radius;
        _depth = depth;
        // The surface sits 0.7 below the given rim height, and the basin bottom at the centre is
        // at surface − depth.
        _surfaceY = rimHeight - LipDrop;
    }

    public float SurfaceY => _surfaceY;

    public float Radius => _radius;

    public override (float MinX, float MinZ, float MaxX, float MaxZ) Bounds =>
        (_x - _radius, _z - _radius, _x + _radius, _z + _radius);

    public override bool IsCarving => true;

    public override bool Evaluate(float x, float z, float baseHeight, out float surface, out float influence)
    {
        float dx = x - _x;
        float dz = z - _z;
        float r = MathF.Sqrt(dx * dx + dz * dz);

        if (r >= _radius)
        {
            surface = 0f;
            influence = 0f;
            return false;
        }

        float t = r / _radius;
        // For example at t = 0.5 the shape is 0.75, so three quarters of the depth is carved
        // there.
        float shape = 1f - t * t;

        surface = _surfaceY - _depth * shape;
        influence = 1f - TerrainNoise.SmoothStep(RimFraction, 1f, t);
        return true;
    }

    public override void CollectWater(List<WaterPatch> into)
    {
        // A deterministic identity rather than a reference: the pond is a value and may
        // be recomputed, so the same basin must key the same way every time it is asked.
        long id = ((long)_x.GetHashCode() << 20) ^ (uint)_z.GetHashCode();

        into.Add(new WaterPatch(_x, _z, _x, _z,
            shapeRadius: _radius * 0.94f,
            surfaceMin: _surfaceY, surfaceMax: _surfaceY,
            minSeafloor: _depth + LipDrop,
            id: id, generation: 0));
    }
}
