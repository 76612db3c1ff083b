using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Life;

/// <summary>The animals' layout rule: the world is tiled into range cells, and
/// each cell's beasts are a pure function of the island seed plus its
/// coordinates – re-realising a cell lands the same animals in the same places.
/// Cells are DERIVED data, never saved (same rule as the flora catalogue): only
/// an animal's carcass, harvest days, or out-of-field contents persist.</summary>
public static class RangeCells
{
    /// <summary>Range cell edge length (256 m).</summary>
    public const float CellSize = 256f;

    private const int ProbeGrid = 4;            // 4×4 biome probes per cell
    /// <summary>
    /// 256 m × 256 m = 65,536 m² = 0.065536 km²; keep it in step with CellSize.
    /// </summary>
    private const float CellAreaKm2 = 0.065536f; // a cell is 256 m × 256 m
    private const float MaxSlope = 34f;         // no beast stands on a 55° cliff
    private const float MinDryHeight = 1f;      // nothing lives in the surf or the sea
    private const float PredatorFreeRadius = 160f; // around the shipwreck site
    private const float HerdScatter = 9f;       // members orbit their lead
    private const int PlacementAttempts = 4;    // tries for spacing before a member takes the last spot anyway
    /// <summary>
    /// XORed into the animal seed so pressure herds draw from their own stream and never shift the
    /// base draws.
    /// </summary>
    private const int PressureSalt = 23166;     // sub-stream of the base roll, for the alpha

    /// <param name="Viable">Dry and flat.</param>
    private readonly record struct Probe(float X, float Z, BiomeTable.Biome Biome, bool Viable);

    /// <summary>
    /// Each value depends only on seed, cell and draw count. PlaceHerd takes this mutable struct by
    /// ref so its draws carry back to the caller; a copy would replay the same numbers. Adding,
    /// removing or reordering any draw moves every later animal in the cell.
    /// </summary>
    private struct CellRandom
    {
        private readonly int _seed, _x, _z;
        private int _step;
        public CellRandom(int seed, int cellX, int cellZ) { _seed = seed; _x = cellX; _z = cellZ; }
        public uint Next() => WorldSeed.Hash(_seed, _x, _z, _step++);
        public float Unit() => WorldSeed.ToUnit(Next());
        public float Range(float min, float max) => WorldSeed.ToRange(Next(), min, max);
        public int Range(int count) => WorldSeed.ToRange(Next(), count);
    }

    /// <summary>
    /// Floor rather than truncation, so negative coordinates land in the right cell: x = -1 gives
    /// cell -1, and x = 300 gives cell 1.
    /// </summary>
    public static (int CellX, int CellZ) At(float x, float z)
        => (Mathf.FloorToInt(x / CellSize), Mathf.FloorToInt(z / CellSize));

    public static Vector2 Centre(int cellX, int cellZ)
        => new((cellX + 0.5f) * CellSize, (cellZ + 0.5f) * CellSize);

    /// <summary>The animal-entropy seed – a salted island-seed stream, so
    /// adding this world feature can never shift the world itself.</summary>
    public static int SeedFor(WorldSeed seed) => seed.Derive("animals");

    /// <summary>Realise one cell's wild life onto the end of <paramref name="into"/>.
    /// <paramref name="pressure"/> > 1 adds extra herds of pressured species;
    /// below 1 pressured herds are thinned out.</summary>
    public static void Realise(TerrainSurface surface, int animalSeed,
                               int cellX, int cellZ, List<AnimalRecord> into, float pressure = 1f)
    {
        var rng = new CellRandom(animalSeed, cellX, cellZ);

        // The list may already hold other cells' animals, and spacing checks only look from here
        // on.
        int start = into.Count;
        Span<Probe> probes = stackalloc Probe[ProbeGrid * ProbeGrid];
        if (ReadProbes(surface, cellX, cellZ, probes) == 0)
            return; // the whole cell is sea or cliff

        // Each species takes its proportional area of the cell, expressed as a
        // whole number of density-places. Fractional places are a seeded
        // chance of one more – so the herd count is stable between seeds yet
        // exact over the long run.
        var members = new List<(AnimalSpecies Species, float Multiplier)>();
        Gather(probes, members);

        int numberInCell = 0;     // members placed so far, across all herds
        int herdNumber = 0;       // the base herds' stream index (pressure-stable)
        foreach ((AnimalSpecies species, float multiplier) in members)
        {
            float expected = species.Density * CellAreaKm2 * multiplier;
            int herdsHere = Mathf.FloorToInt(expected);
            // The roll is taken even when expected is whole, so each species always spends one
            // draw here. Example: density 30/km² with multiplier 0.5 gives 0.983, which means no
            // sure herd and a 98% chance of one.
            if (rng.Unit() < expected - herdsHere) herdsHere++;

            for (int h = 0; h < herdsHere; h++)
            {
                // Every herd draws from the cell's shared stream, so its
                // positions never depend on pressure; below pressure 1 a
                // pressured herd is then dropped by its own keyed roll.
                int rollStart = into.Count;
                // herdNumber and numberInCell are not rolled back when the herd is dropped, so
                // later herds keep their numbers and ids at any pressure.
                int herdNumberRoll = herdNumber++;
                numberInCell = PlaceHerd(surface, species, probes, ref rng, cellX, cellZ,
                                         numberInCell, herdNumberRoll, start, into);
                // At pressure 0.6 a pressured base herd stays only when its roll is below 0.6, so
                // about 60% remain; at 0 or less none do.
                if (species.Pressured && pressure < 1f
                    && HerdUnit(animalSeed, cellX, cellZ, herdNumberRoll) >= pressure)
                    into.RemoveRange(rollStart, into.Count - rollStart);  // beyond this herd's pressure
            }
        }

        // Pressure herds come after every base herd, so they never change base herds' positions or
        // ids.
        if (pressure > 1f)
        {
            // The pressure: pressured species deepen with it. Each pressured
            // species adds a fractional expected number of herds driven by a
            // dedicated sub-stream, so its contribution is exactly zero at
            // pressure 1.0 – borders stay seamless.
            var pressureRng = new CellRandom(animalSeed ^ PressureSalt, cellX, cellZ);
            foreach ((AnimalSpecies species, float multiplier) in members)
            {
                if (species.Pressured)
                {
                    float added = species.Density * CellAreaKm2 * multiplier * (pressure - 1f);
                    int add = Mathf.FloorToInt(added);
                    if (pressureRng.Unit() < added - add) add++;
                    for (int h = 0; h < add; h++)
                        numberInCell = PlaceHerd(surface, species, probes, ref pressureRng,
                                                 cellX, cellZ, numberInCell, herdNumber++, start, into);
                }
            }
        }
    }

    /// <summary>The deterministic 0..1 roll that decides whether a pressured
    /// base herd stays below pressure 1. A keyed hash rather than the cell's
    /// shared stream, so pressure NEVER reshuffles the beasts already placed.</summary>
    private static float HerdUnit(int animalSeed, int cellX, int cellZ, int herdNumber)
        => WorldSeed.ToUnit(WorldSeed.Hash(animalSeed ^ 0x5A7E00, cellX, cellZ, herdNumber));

    /// <summary>One herd: a habitat-weighted centre, then its members scattered
    /// around it, skipping any spot too close to an already-placed animal.
    /// Returns the running in-cell member count for the salt index.</summary>
    private static int PlaceHerd(TerrainSurface surface, AnimalSpecies species,
                                 Span<Probe> probes, ref CellRandom rng,
                                 int cellX, int cellZ, int index, int herdNumber,
                                 int cellStart, List<AnimalRecord> into)
    {
        // All five header draws are taken before either early return, so a herd with no habitat or
        // inside the predator-free zone still advances the stream by five.
        float pick = rng.Unit();
        float jitterX = rng.Range(-0.5f, 0.5f);     // ± half a world tile
        float jitterZ = rng.Range(-0.5f, 0.5f);
        int groupSize = species.GroupMin + rng.Range(species.GroupMax - species.GroupMin + 1);
        float facing = rng.Range(0f, Mathf.Tau);    // every member of a herd faces one way

        if (!ChooseProbe(species, probes, pick, out Probe home)) return index;

        // The centre jitters around the chosen probe; a hunter herd centred
        // inside the predator-free radius is skipped.
        const float herdSpacing = 64f; // one probe stride: a bit under a world tile
        // 64 m × 0.7 × ±0.5 puts the centre within ±22.4 m of the probe on each axis.
        float centreX = home.X + jitterX * herdSpacing * 0.7f;
        float centreZ = home.Z + jitterZ * herdSpacing * 0.7f;
        // The predator-free radius is measured from the world origin.
        if (species.IsHunter
            && centreX * centreX + centreZ * centreZ < PredatorFreeRadius * PredatorFreeRadius)
            return index;

        for (int i = 0; i < groupSize; i++)
        {
            // Member indices stop at 255. Past that, the rest of this herd is dropped and every
            // later herd in the cell logs again.
            if (index > 255)
            {
                GD.PrintErr($"[animals] cell {cellX},{cellZ} overflowed "
                    + "256 animals; check the densities in Data/Animals.");
                return index;
            }

            float x = 0f, z = 0f;
            bool placed = false;
            // All attempts run even after a spot is taken, so each member spends exactly two draws
            // per attempt whatever the spacing.
            for (int attempt = 0; attempt < PlacementAttempts; attempt++)
            {
                // Members orbit their lead in a tight ring; the last try is
                // taken even without room.
                float angle = rng.Range(0f, Mathf.Tau);
                // The square root spreads members evenly over the 9 m disc instead of bunching
                // them at the centre.
                float distance = Mathf.Sqrt(rng.Unit()) * HerdScatter;
                float candidateX = centreX + Mathf.Cos(angle) * distance;
                float candidateZ = centreZ + Mathf.Sin(angle) * distance;
                if (!placed && (attempt == PlacementAttempts - 1
                                || HasRoom(species, candidateX, candidateZ, cellStart, into)))
                {
                    x = candidateX;
                    z = candidateZ;
                    placed = true;
                }
            }
            float height = surface.Height(x, z);
            // A member landing in water takes no id and skips its StateTimer draw, so terrain
            // height shifts the later draws in this cell.
            if (height < MinDryHeight) continue;

            into.Add(new AnimalRecord
            {
                Id = AnimalId.Make(cellX, cellZ, index),
                Species = species,
                Home = new Vector3(x, height, z),
                Herd = herdNumber,
                Position = new Vector3(x, height, z),
                Yaw = facing,
                Health = species.MaxHealth,
                Goal = new Vector3(x, height, z),
                State = AnimalState.Idle,
                StateTimer = rng.Range(0.5f, 4f), // realised life is already mid-flight
            });
            index++;
        }
        return index;
    }

    private static bool HasRoom(AnimalSpecies species, float x, float z,
                                int cellStart, List<AnimalRecord> placed)
    {
        // Only animals from this Realise call are checked; there is no spacing against
        // neighbouring cells.
        for (int i = cellStart; i < placed.Count; i++)
        {
            AnimalRecord other = placed[i];
            float needed = AnimalSpecies.MinimumGap(species, other.Species);
            float dx = (float)(other.Position.X - x);
            float dz = (float)(other.Position.Z - z);
            if (dx * dx + dz * dz < needed * needed) return false;
        }
        return true;
    }

    private static bool ChooseProbe(AnimalSpecies species, Span<Probe> probes, float pick, out Probe chosen)
    {
        float total = 0f;
        foreach (Probe probe in probes)
            if (probe.Viable) total += species.WeightIn(probe.Biome);
        // With no viable probe where this species has weight, the herd is skipped.
        if (total <= 0f) { chosen = default; return false; }

        float target = pick * total;
        foreach (Probe probe in probes)
        {
            if (!probe.Viable) continue;
            target -= species.WeightIn(probe.Biome);
            if (target <= 0f) { chosen = probe; return true; }
        }
        // This is reached only if rounding leaves target above zero after the last viable probe.
        chosen = default;
        return false;
    }

    /// <summary>Sample the cell's 4x4 probe grid into <paramref name="probes"/>,
    /// returning how many are viable (dry and gentle).</summary>
    private static int ReadProbes(TerrainSurface surface, int cellX, int cellZ, Span<Probe> probes)
    {
        // The stride is 64 m, so probes sit 32, 96, 160 and 224 m into the cell on each axis.
        const float stride = CellSize / ProbeGrid;
        float originX = cellX * CellSize;
        float originZ = cellZ * CellSize;
        int viable = 0;
        for (int gz = 0; gz < ProbeGrid; gz++)
        for (int gx = 0; gx < ProbeGrid; gx++)
        {
            float x = originX + (gx + 0.5f) * stride;
            float z = originZ + (gz + 0.5f) * stride;
            TerrainSample field = surface.Sample(x, z);
            float slope = surface.SlopeDegrees(x, z);
            BiomeTable.Biome biome = BiomeTable.Classify(field.Height, field.Temperature,
                                                         field.Moisture, slope,
                                                         BiomeTable.Sample(surface.Field.JitterSeed, x, z));
            bool ok = field.Height >= MinDryHeight && slope <= MaxSlope;
            // Probes are stored row-major as gz × 4 + gx, and ChooseProbe and Gather walk them in
            // this order.
            probes[gz * ProbeGrid + gx] = new Probe(x, z, biome, ok);
            if (ok) viable++;
        }
        return viable;
    }

    private static void Gather(Span<Probe> probes, List<(AnimalSpecies, float)> into)
    {
        // Each viable probe adds a sixteenth of the species' weight there, so a cell that is half
        // sea or cliff yields about half the herds.
        const float perProbe = 1f / (ProbeGrid * ProbeGrid); // 4x4 probes tile the cell
        foreach (Probe probe in probes)
        {
            if (!probe.Viable) continue;
            foreach (AnimalSpecies species in AnimalDatabase.InBiome(probe.Biome))
            {
                float share = species.WeightIn(probe.Biome) * perProbe;
                // Species match by reference. The list keeps first-seen order, which fixes the
                // order species roll in Realise.
                int at = IndexOf(into, species);
                if (at >= 0) into[at] = (species, into[at].Item2 + share);
                else into.Add((species, share));
            }
        }
    }

    private static int IndexOf(List<(AnimalSpecies, float)> list, AnimalSpecies species)
    {
        for (int i = 0; i < list.Count; i++)
            if (ReferenceEquals(list[i].Item1, species)) return i;
        return -1;
    }
}
