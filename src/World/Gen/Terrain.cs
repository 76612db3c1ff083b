using System;
using System.Collections.Generic;

namespace Zalteno.Core.World.Gen;

/// <summary>
/// A world's elevation. The spline turns continentalness into a base height; the land
/// shaper turns that into rows of hills and a smattering of peaks. It knows no seed and no
/// region, which is the point: every stream asking for the same coordinate gets the same
/// height, and the form is dealt out once per world rather than once per cell.
/// </summary>
public sealed class LandShaper
{
    private readonly Spline _elevation;
    private readonly int _hillSeed;
    private readonly int _mountainSeed;
    private readonly int _ruggedSeed;
    private readonly int _seabedSeed;
    private readonly int _detailSeed;
    private readonly int _spineSeed;
    private readonly int _erosionSeed;
    private readonly int _terraceSeed;
    private readonly ErosionSettings _erosion;
    private readonly float _gradientCutoff;

    private WorldPreset Preset { get; }

    public LandShaper(WorldSeed seed, WorldPreset preset)
    {
        Preset = preset;
        _elevation = preset.Elevation;
        // Each layer's seed comes from its label, so renaming a label reshapes that layer across
        // the whole world.
        _hillSeed = seed.Derive("relief.hills");
        _mountainSeed = seed.Derive("relief.mountains");
        _ruggedSeed = seed.Derive("relief.rugged");
        _seabedSeed = seed.Derive("relief.seabed");
        _detailSeed = seed.Derive("relief.detail");
        _spineSeed = seed.Derive("relief.spine");
        _erosionSeed = seed.Derive("relief.erosion");
        _terraceSeed = seed.Derive("relief.terraces");
        // With erosion off, default settings leave Gullies and Terraces false.
        _erosion = Erosion.Off ? default(ErosionSettings) : preset.Land.Erosion;
        // A cutoff of zero is passed to the noise whenever gullies are off.
        _gradientCutoff = _erosion.Gullies ? 1f / _erosion.Scale : 0f;
    }

    /// <summary>
    /// Land at c = 0, shallows near -0.25, drowned trenches toward -0.5.
    /// <paramref name="smooth"/> is the continent's least continentalness along the shore path
    /// (NaN when it cannot be supplied — then c stands in).
    /// </summary>
    public float Height(float c, float x, float z, float smooth = float.NaN,
        float waterReach = float.MaxValue)
    {
        float height = _elevation.At(c);
        // c = 0 exactly takes the seabed path.
        if (c > 0f)
            return height + LandRelief(c, x, z, smooth, waterReach);

        // seabed that shelves up toward the coast and never rises above it
        var shallow = 1f - TerrainNoise.SmoothStep(-0.35f, -0.02f, c);
        if (shallow > 0f)
            height += TerrainNoise.Fbm(_seabedSeed, x, z, 3,
                          Preset.SeabedFrequency, 2f, 0.5f) * Preset.SeabedRelief * shallow;
        return height;
    }

    private float LandRelief(float c, float x, float z, float smooth, float waterReach)
    {
        // Where the ranges run: rugged noise, biased by the preset and lifted along the spine.
        var rugged = TerrainNoise.SmoothStep(-0.3f, 0.55f,
                         TerrainNoise.Fbm(_ruggedSeed, x, z, 2, Preset.RuggedFrequency) +
                         Preset.RuggedBias + Spine(x, z));
        // Inland is 0 for c ≤ 0.02 and 1 for c ≥ 0.14. It zeroes hills, gullies, terraces and
        // detail at the coast.
        var inland = TerrainNoise.SmoothStep(0.02f, 0.14f, c);
        // the hills, with their slope, which the mountains and the erosion below build on
        var h = TerrainNoise.ErodedFbm(_hillSeed, x, z, Preset.HillOctaves,
                    Preset.HillFrequency, 2f, 0.52f,
                    Preset.HillDamping, _gradientCutoff, out float hdx, out float hdz)
                * Preset.HillAmplitude * (0.4f + 0.6f * rugged) * inland;
        var relief = h;
        // The hill layer's gradient, scaled as its height is.
        float hillScale = Preset.HillAmplitude * (0.4f + 0.6f * rugged) * inland;
        var dXHills = hdx * hillScale;
        var dZHills = hdz * hillScale;

        // Far from any sea the ranges are at full strength; near the shore they fade.
        // `smooth` is how near the coast is; c stands in only where it cannot be supplied.
        bool wide = Preset.ShoreRelief > 0f && !float.IsNaN(smooth);
        var land = TerrainNoise.SmoothStep(0.05f, 0.62f, wide ? smooth : c)
                   * TerrainNoise.SmoothStep(0.12f, 0.82f, rugged);

        // MaxValue means sheltered or undetermined, which leaves the rise to the
        // distance field alone.
        if (wide && waterReach < float.MaxValue)
            land *= TerrainNoise.SmoothStep(0f, Preset.ShoreRelief, waterReach);
        // No ranges right at the waterline.
        if (wide)
            land *= TerrainNoise.SmoothStep(0f, 0.25f, c);

        if (land > 0f)
        {
            var swiss = TerrainNoise.Swiss(_mountainSeed, x, z, Preset.MountainOctaves,
                          Preset.MountainFrequency, 2f, 0.5f, Preset.MountainWarp,
                          _gradientCutoff, out var srdx, out var srdz, _erosion);
            var above = 1f - Preset.MountainFloor;
            // Only the swiss ramp above the floor rises, and only that part adds to the
            // hill gradients.
            var swissLift = above > 0f ? MathF.Max(0f, swiss - Preset.MountainFloor) / above : 0f;
            relief += swissLift * land * Preset.MountainHeight;
            if (swiss > Preset.MountainFloor && above > 0f)
            {
                // The smoothstep phases in the mountain gradient over the first 0.06 above the
                // floor, so the hill gradient does not jump where the lift starts.
                var scale = land * Preset.MountainHeight / above *
                            TerrainNoise.SmoothStep(Preset.MountainFloor,
                                Preset.MountainFloor + 0.06f, swiss);
                dXHills += srdx * scale;
                dZHills += srdz * scale;
            }
        }

        // incision sees the land being carved, hills and mountains together
        if (_erosion.Gullies && inland > 0f)
        {
            var gullied = Erosion.Gullies(_erosionSeed, x, z, relief, dXHills, dZHills,
                _erosion, out _);
            // This blends toward the gullied height by inland, so at the coast the carving fades
            // to nothing.
            relief += (gullied - relief) * inland;
        }

        // the terraces come after incision, so its carving is already in
        if (_erosion.Terraces && inland > 0f)
        {
            // This slope comes from hills and mountains before incision, because the gully pass
            // discards its own gradient.
            var planeSlope = MathF.Sqrt(dXHills * dXHills + dZHills * dZHills);
            relief = Erosion.Terraces(_terraceSeed, x, z, relief, planeSlope, _erosion);
        }

        // Fine detail on top, damped at low elevation.
        var detail = TerrainNoise.Fbm(_detailSeed, x, z, Preset.DetailOctaves,
                         Preset.DetailFrequency) * Preset.DetailAmplitude *
                     (0.19f + 0.81f * TerrainNoise.SmoothStep(10f, 80f, relief)) * inland;
        return relief + detail;
    }

    /// <summary>
    /// The range's axis across the world (see <see cref="TerrainField.SpineBand"/>),
    /// weighted by the preset's spine strength; zero when the preset has none.
    /// </summary>
    private float Spine(float x, float z) =>
        Preset.SpineStrength == 0f
            ? 0f
            : Preset.SpineStrength *
              TerrainField.SpineBand(_spineSeed, Preset, x, z);
}

/// <summary>
/// One candidate landing pad, already snapped to open ground.
/// </summary>
/// <param name="Continent">The continent the pad is nearest to.</param>
/// <param name="Opens">The region it leads to; empty for a continent's landing.</param>
/// <param name="X">Centre.</param>
/// <param name="Z">Centre.</param>
/// <param name="PadHeight">the platform's height above this column's own ground</param>
/// <param name="Unlock">The cost to open a gate; null for a landing, which crossing it consumes.</param>
public readonly record struct PassageSite(string Continent, string Opens, float X, float Z,
    float PadHeight, IReadOnlyList<ContinentLayout.ItemCost> Unlock = null)
{
    /// <summary>
    /// Landings are added with an empty Opens, so a non-empty Opens is what marks a gate.
    /// </summary>
    public bool IsGate => Opens.Length > 0;

    /// <summary>Consumed by the pad: a landing charges to leave, a gate to open.</summary>
    public IReadOnlyList<ContinentLayout.ItemCost> Cost =>
        Unlock ?? Array.Empty<ContinentLayout.ItemCost>();
}

/// <summary>
/// Every gate and landing pad, computed once for the whole world.
/// </summary>
/// <remarks>
/// Built from the layout and the un-stamped height, which is what decides placement.
/// </remarks>
public sealed class PassageSites
{
    public const float Search = 1100f;
    public const float PadRadius = 40f;
    private const float MinPad = 38f;

    private readonly List<PassageSite> _sites = new();
    private readonly Dictionary<(int, int), List<PassageSite>> _byCell = new();

    public PassageSites(ContinentLayout layout, Func<float, float, float> baseHeight,
        float cellSize)
    {
        var seen = new HashSet<string>();
        foreach (var continent in layout.Continents)
        foreach (var gate in continent.Gates)
        {
            Add(continent.Id, gate.Opens, gate.X, gate.Z, gate.Cost, baseHeight, cellSize);
            var region = layout.Find(gate.Opens);
            // one landing per region, however many gates open it
            if (region != null && seen.Add(region.Id))
                Add(region.Id, "", region.X + region.LandingX, region.Z + region.LandingZ,
                    region.LandingUnlock, baseHeight, cellSize);
        }
    }

    public IReadOnlyList<PassageSite> Sites => _sites;

    /// <summary>The pads indexed to a horizontal cell.</summary>
    public IReadOnlyList<PassageSite> InCell(int cellX, int cellZ) =>
        _byCell.TryGetValue((cellX, cellZ), out var list) ? list : new List<PassageSite>();

    private void Add(string continent, string opens, float x, float z,
        IReadOnlyList<ContinentLayout.ItemCost> unlock, Func<float, float, float> baseHeight,
        float cellSize)
    {
        var (px, pz, padHeight) = Snap(x, z, baseHeight);
        var site = new PassageSite(continent, opens, px, pz, padHeight, unlock);
        _sites.Add(site);
        // A pad is indexed only under the cell holding its centre. A pad near a cell edge does not
        // appear in the neighbouring cell.
        var cell = (TerrainNoise.Floor(px / cellSize), TerrainNoise.Floor(pz / cellSize));
        if (!_byCell.TryGetValue(cell, out var list))
            _byCell[cell] = list = new List<PassageSite>();
        list.Add(site);
    }

    /// <remarks>
    /// Searches rings around the declared point for the nearest, flattest, highest ground;
    /// falls back to the declared point at the minimum pad height when none qualifies.
    /// </remarks>
    private static (float X, float Z, float PadHeight) Snap(float x, float z,
        Func<float, float, float> baseHeight)
    {
        var best = float.MaxValue;
        // If no candidate qualifies, the pad stays at the declared point at MinPad height.
        var (bx, bz, bh) = (x, z, MinPad);
        for (var dist = 0f; dist <= Search; dist += 110f)
        {
            // Ring 0 is a single sample. Other rings take one sample per PadRadius of distance, at
            // least eight: 8 at 110 and 27 at 1100. Rings step by 110, so there are eleven of
            // them.
            var n = dist == 0f ? 1 : Math.Max(8, (int)(dist / PadRadius));
            for (var i = 0; i < n; i++)
            {
                var (dx, dz) = Direction(i, n);
                var cx = x + dx * dist;
                var cz = z + dz * dist;
                var center = baseHeight(cx, cz);
                if (center < 6f) continue;
                // The sum covers the centre plus the eight ring samples, nine heights in all,
                // which is why the mean below divides by 9.
                var min = center; var max = center; var sum = center;
                for (var k = 0; k < 8; k++)
                {
                    var (ox, oz) = Direction(k, 8);
                    var h = baseHeight(cx + ox * PadRadius * 0.7f, cz + oz * PadRadius * 0.7f);
                    min = MathF.Min(min, h);
                    max = MathF.Max(max, h);
                    sum += h;
                }
                var rise = max - min;
                // A candidate is rejected if its samples span more than 9 or any one of them lies
                // below 3.
                if (rise > 9f || min < 3f) continue;
                // prefer near the declared point, flat, and well above the sea
                var score = dist / Search + rise / 9f
                            + MathF.Max(0f, 45f - center) / 45f;
                if (score < best)
                {
                    best = score;
                    (bx, bz) = (MathF.Round(cx), MathF.Round(cz));
                    // The pad sits at the mean of the nine samples, never below MinPad. Only a
                    // snapped site gets rounded coordinates; the fallback keeps the declared point
                    // as given.
                    bh = MathF.Max(sum / 9f, MinPad);
                }
            }
        }
        return (bx, bz, bh);
    }

    /// <summary>i of n, evenly around a square, as a unit direction.</summary>
    private static (float X, float Z) Direction(int i, int n)
    {
        // Samples are spread evenly along a square's perimeter, not evenly in angle. For n = 8, i
        // = 0 gives the corner (1, -1) normalised, and i = 1 gives (1, 0).
        var t = i / (float)n * 4f;
        var quad = (int)t;
        var f = (t - quad) * 2f - 1f;
        var (dx, dz) = quad switch { 0 => (1f, f), 1 => (-f, 1f), 2 => (-1f, -f), _ => (f, -1f) };
        var len = MathF.Sqrt(dx * dx + dz * dz);
        return (dx / len, dz / len);
    }
}
