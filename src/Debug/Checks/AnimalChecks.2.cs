/*
 * Command-line debug checks for the wildlife model. TryRun reads the launch arguments and hands
 * off to one of three checks: a census of a large square of range cells, the sense checks, or a
 * headless simulation. Census and Simulate each build terrain from the seed and
 * LaunchOptions.Preset, and they realise range cells into one shared list. Simulate then ticks
 * AnimalBrain against an EmptyRange habitat that offers only terrain height and separation. Each
 * check prints its findings first and only then returns 1 on a failed condition, or 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Debug.Checks;

/// <summary>Command-line census of the whole wildlife model.</summary>
public static class AnimalChecks
{
    /// <summary>
    /// Side of the census square in cells, centred on the origin: 32 covers cells -16 to 15 on each
    /// axis, 1024 in all.
    /// </summary>
    private const int Lattice = 32;

    /// <summary>
    /// A true return means one of the checks ran, and exitCode then holds its result. A false
    /// return leaves exitCode at 0 for the normal launch. The flags are tested in a fixed order:
    /// --animalcheck wins over --sensecheck, which wins over --animalsim.
    /// </summary>
    public static bool TryRun(string[] args, int seed, out int exitCode)
    {
        exitCode = 0;
        if (Array.Exists(args, a => a == "--animalcheck"))
        {
            exitCode = Census(seed);
            return true;
        }

        if (Array.Exists(args, a => a == "--sensecheck"))
        {
            exitCode = SenseChecks.Run(seed);
            return true;
        }

        foreach (string arg in args)
        {
            // Only the first --animalsim= argument is used, while --stacked counts wherever it
            // appears. The duration is clamped to 1–7200 seconds, so --animalsim=99999 runs for
            // 7200 s.
            if (arg.StartsWith("--animalsim=", StringComparison.Ordinal))
            {
                exitCode = Simulate(seed,
                    Mathf.Clamp(arg["--animalsim=".Length..].ToFloat(), 1f, 7200f),
                    Array.Exists(args, a => a == "--stacked"));
                return true;
            }
        }

        return false;
    }

    private static int Census(int seed)
    {
        WorldSeed worldSeed = new WorldSeed(seed);
        WorldPreset preset = WorldPreset.Resolve(LaunchOptions.Preset);
        TerrainSurface surface = new TerrainSurface(new TerrainField(worldSeed, preset), new TerrainOverlay());
        // One life seed is shared by every Realise call, so each cell is realised from the same
        // world-wide value.
        int life = RangeCells.SeedFor(worldSeed);

        GD.Print($"[animalcheck] seed {seed}, preset '{preset.Id}', {AnimalDatabase.Count} species, " +
                 $"{Lattice}x{Lattice} cells ({Lattice * RangeCells.CellSize / 1000f:0.0} km across)");
        if (AnimalDatabase.Count == 0)
        {
            GD.PrintErr("[animalcheck] no species loaded — check Data/Animals.");
            return 1;
        }

        Dictionary<string, int> census = new Dictionary<string, int>();
        Dictionary<string, Vector3> nearest = new Dictionary<string, Vector3>();
        List<AnimalRecord> animals = new List<AnimalRecord>();
        // Counts per cell in row-major order, offset by half: cell (-16,-16) lands at index 0 and
        // cell (15,15) at index 1023.
        int[] perCell = new int[Lattice * Lattice];

        ulong start = Time.GetTicksUsec();
        int half = Lattice / 2;
        for (int z = -half; z < half; z++)
        for (int x = -half; x < half; x++)
        {
            int before = animals.Count;
            // Realise appends to the shared list, so the change in animals.Count is what this one
            // cell added.
            RangeCells.Realise(surface, life, x, z, animals);
            perCell[(z + half) * Lattice + x + half] = animals.Count - before;
        }
        // The timing covers only the realisation loop, not the tallying below it.
        double milliseconds = (Time.GetTicksUsec() - start) / 1000.0;

        foreach (AnimalRecord animal in animals)
        {
            census[animal.Species.Id] = census.GetValueOrDefault(animal.Species.Id) + 1;
            // The first sighting of a species is always stored. A later one replaces it only when
            // its Home is closer to the world origin, measured in 3D, so height counts too.
            if (!nearest.TryGetValue(animal.Species.Id, out Vector3 close)
                || animal.Home.LengthSquared() < close.LengthSquared())
            {
                nearest[animal.Species.Id] = animal.Home;
            }
        }

        // Realising one cell twice must give the same answer, or every journey through a
        // boundary would meet a different set of animals.
        List<AnimalRecord> first = new List<AnimalRecord>();
        // The results are compared element by element, so the two runs must agree on order as well
        // as on ids and homes.
        RangeCells.Realise(surface, life, 3, -2, first);
        List<AnimalRecord> second = new List<AnimalRecord>();
        RangeCells.Realise(surface, life, 3, -2, second);
        bool stable = first.Count == second.Count;
        for (int index = 0; stable && index < first.Count; index++)
        {
            stable = first[index].Id == second[index].Id
                     && first[index].Home.IsEqualApprox(second[index].Home);
        }

        // Area of the square in km², the side length squared. If CellSize were 250 m, the side
        // would be 32 × 250 / 1000 = 8 km, giving 64 km².
        float squareKilometres = Lattice * RangeCells.CellSize / 1000f * (Lattice * RangeCells.CellSize / 1000f);
        int occupied = perCell.Count(count => count > 0);
        int busiest = perCell.Length == 0 ? 0 : perCell.Max();

        GD.Print($"[animalcheck] {animals.Count} animals over {squareKilometres:0.0} km² " +
                 $"({animals.Count / Mathf.Max(squareKilometres, 0.001f):0.0}/km²)");
        GD.Print($"[animalcheck] {occupied}/{perCell.Length} cells populated, " +
                 $"busiest holds {busiest}, realisation cost {milliseconds / perCell.Length:0.00} ms/cell");
        GD.Print($"[animalcheck] determinism: {(stable ? "stable" : "UNSTABLE")}");

        // Species are listed by count, highest first. nearest[id] always exists here because every
        // census key was written in the same loop.
        foreach ((string id, int count) in census.OrderByDescending(entry => entry.Value))
        {
            AnimalSpecies species = AnimalDatabase.Get(id);
            Vector3 close = nearest[id];
            GD.Print($"[animalcheck]   {species.DisplayName,-14} {count,5}  " +
                     $"{species.Temperament.ToString().ToLowerInvariant(),-11} " +
                     $"nearest --spawnat={close.X:0},{close.Z:0}");
        }

        // Species that produced no animals get a zero row, so they still show up.
        foreach (AnimalSpecies species in AnimalDatabase.All)
        {
            if (!census.ContainsKey(species.Id))
            {
                GD.Print($"[animalcheck]   {species.DisplayName,-14}     0  " +
                         "(none in range — expected only for a rare or a cold-biome species)");
            }
        }

        // The 140 m crowd and the 40 printed beside it are for information only. Neither one can
        // fail the check.
        int worst = WorstCrowd(animals, 140f);
        GD.Print($"[animalcheck] busiest {140f:0} m radius holds {worst} " +
                 $"animals; the active cap is {40}");

        // IndexOf finds the first cell holding the maximum. Its index is decoded back into cell
        // coordinates: index 33 gives x = 33 % 32 − 16 = −15 and z = 33 / 32 − 16 = −15.
        int densest = Array.IndexOf(perCell, busiest);
        if (busiest > 0 && densest >= 0)
        {
            Vector2 centre = RangeCells.Centre(densest % Lattice - half, densest / Lattice - half);
            GD.Print($"[animalcheck] busiest cell holds {busiest}; go and look with " +
                     $"--spawnat={centre.X:0},{centre.Y:0}");
        }

        // The failure tests come after all the reporting, so the full report prints even on a
        // failed run.
        if (!stable)
        {
            GD.PrintErr("[animalcheck] FAILED: the same cell realised twice gave two answers.");
            return 1;
        }

        if (animals.Count == 0)
        {
            GD.PrintErr("[animalcheck] FAILED: the whole area is empty. Check biome names and " +
                        "densities in Data/Animals.");
            return 1;
        }

        GD.Print("[animalcheck] OK");
        return 0;
    }

    /// <summary>
    /// Checks every pair in O(n²) using horizontal distance. Each animal counts itself, so any
    /// non-empty list gives at least 1, and an empty one gives 0.
    /// </summary>
    private static int WorstCrowd(List<AnimalRecord> animals, float radius)
    {
        float radiusSquared = radius * radius;
        int worst = 0;
        foreach (AnimalRecord physical in animals)
        {
            int count = 0;
            foreach (AnimalRecord other in animals)
            {
                float dx = other.Position.X - physical.Position.X;
                float dz = other.Position.Z - physical.Position.Z;
                if (dx * dx + dz * dz <= radiusSquared)
                {
                    count++;
                }
            }
            worst = Math.Max(worst, count);
        }
        return worst;
    }

    /// <summary>
    /// Runs the decision rules with no player and no scene tree, then says how the herds
    /// came out: how far they wandered from home, which pairs ended up inside one another,
    /// and how long a step costs.
    /// </summary>
    ///
    /// <remarks>
    /// <c>--stacked</c> pulls every animal in a herd back onto that herd's first member. A
    /// herd realised across two cells can already begin piled up; gathering them by id is
    /// what makes separation then have something to work on from the very first step.
    /// </remarks>
    private static int Simulate(int seed, float seconds, bool stacked)
    {
        WorldSeed worldSeed = new WorldSeed(seed);
        WorldPreset preset = WorldPreset.Resolve(LaunchOptions.Preset);
        TerrainSurface surface = new TerrainSurface(new TerrainField(worldSeed, preset), new TerrainOverlay());

        // Take 49 cells around the origin and realise them, so herds that reach across a
        // boundary are handled as in play.
        List<AnimalRecord> animals = new List<AnimalRecord>();
        // Cells -3 to 3 on both axes give 7 × 7 = 49 cells.
        for (int z = -3; z <= 3; z++)
        for (int x = -3; x <= 3; x++)
        {
            RangeCells.Realise(surface, RangeCells.SeedFor(worldSeed), x, z, animals);
        }

        // The habitat holds the same list object that the tick loop moves. Separation therefore
        // sees the current positions, and stacking after this line still reaches the habitat.
        EmptyRange habitat = new EmptyRange(surface) { Population = animals };

        if (stacked)
        {
            Stack(animals);
        }

        if (animals.Count == 0)
        {
            GD.PrintErr($"[animalsim] no animals near the origin on this seed; try another.");
            return 1;
        }

        GD.Print($"[animalsim] {animals.Count} animals, {seconds:0} s at 2 Hz" +
                 (stacked ? ", STACKED (every herd piled on one point)" : string.Empty));

        (float close, string pair) = ClosestPair(animals);
        GD.Print($"[animalsim] closest pair at spawn: {close:0.00} m ({pair})");

        // Steps are half a second long: 60 s gives 120 steps, and the 1 s minimum still gives 2.
        int steps = Mathf.RoundToInt(seconds / 0.5f);
        ulong start = Time.GetTicksUsec();
        for (int step = 0; step < steps; step++)
        {
            foreach (AnimalRecord animal in animals)
            {
                // The step index is passed as the tick counter.
                AnimalBrain.Tick(animal, habitat, 0.5f, (ulong)step);

                // Carry the requested movement the way AnimalController would: flat motion,
                // then the animal stands on whatever the ground is where it ends up.
                Vector3 want = animal.Desired * 0.5f;
                // A squared length under 1e-8 means a move below 1e-4 m. Such an animal is left
                // exactly where it was, height included.
                if (want.LengthSquared() < 1e-08f)
                {
                    continue;
                }
                float nextX = animal.Position.X + want.X;
                float nextZ = animal.Position.Z + want.Z;
                // Height is sampled again at the new horizontal point, so the animal follows the
                // ground instead of keeping its old Y.
                animal.Position = new Vector3(nextX, surface.Height(nextX, nextZ), nextZ);
            }
        }
        double milliseconds = (Time.GetTicksUsec() - start) / 1000.0;

        // --- what the herds actually did -------------------------------------------
        float worst = 0f;
        float sum = 0f;
        int despondent = 0;
        int submerged = 0;
        foreach (AnimalRecord animal in animals)
        {
            // Distance from home in the horizontal plane only.
            float from = new Vector2(animal.Position.X - animal.Home.X, animal.Position.Z - animal.Home.Z).Length();
            worst = Mathf.Max(worst, from);
            sum += from;
            // An animal that is no longer pristine is counted as needing rescue. The 32 m in the
            // message below is a literal and is not read from the model.
            if (!animal.IsPristine)
            {
                despondent++;
            }
            // A Y value below 0 counts as below sea level.
            if (animal.Position.Y < 0f)
            {
                submerged++;
            }
        }

        // The early return above guarantees animals.Count is non-zero here.
        GD.Print($"[animalsim] mean {sum / animals.Count:0.0} m from home, worst {worst:0.0} m");
        GD.Print($"[animalsim] {despondent}/{animals.Count} would have to be saved " +
                 $"(stray limit {32f:0} m)");
        GD.Print($"[animalsim] {submerged} ended below sea level");

        (close, pair) = ClosestPair(animals);
        (int innerPairs, int overlapping, string tightest) = CountOverlaps(animals);
        GD.Print($"[animalsim] closest pair after: {close:0.00} m ({pair})");
        GD.Print($"[animalsim] {innerPairs} pair(s) inside their preferred gap, {overlapping} actually overlapping; tightest {tightest}");
        // Per animal-tick cost: 200 ms over 120 steps with 50 animals gives 200 / 120 / 50 × 1000
        // ≈ 33.33 µs.
        GD.Print($"[animalsim] {milliseconds:0.0} ms for {steps} steps " +
                 $"= {milliseconds / steps / animals.Count * 1000.0:0.00} µs per animal-tick " +
                 "(exhaustive neighbour search; the field's is bounded)");

        if (overlapping > 0)
        {
            GD.PrintErr($"[animalsim] FAILED: {overlapping} pair(s) are standing inside each " +
                        "other. Separation steering is not holding.");
            return 1;
        }

        // The limit uses integer division. With 25 animals it is 2, so 3 strays fail the check.
        if (despondent > animals.Count / 10)
        {
            GD.PrintErr($"[animalsim] FAILED: {despondent} animals drifted past the stray limit " +
                        "with nothing chasing them. Wandering is not returning home.");
            return 1;
        }

        GD.Print("[animalsim] OK");
        return 0;
    }

    /// <summary>
    /// Every animal first goes back home. Then, in list order, the first animal of each (cell,
    /// herd) key becomes the anchor and later herd-mates take its position. Including the cell in
    /// the key keeps herds that share a number in different cells apart. Goal is reset to the new
    /// position.
    /// </summary>
    private static void Stack(List<AnimalRecord> animals)
    {
        foreach (AnimalRecord animal in animals)
        {
            animal.Position = new Vector3(animal.Home.X, animal.Home.Y, animal.Home.Z);
        }

        Dictionary<(int cellX, int cellZ, int herd), Vector3> anchor = new Dictionary<(int, int, int), Vector3>();
        foreach (AnimalRecord animal in animals)
        {
            (int cellX, int cellZ, int herd) key = (animal.Id.CellX, animal.Id.CellZ, animal.Herd);
            if (anchor.TryGetValue(key, out Vector3 point))
            {
                animal.Position = point;
            }
            else
            {
                anchor[key] = animal.Position;
            }
            animal.Goal = animal.Position;
        }
    }

    /// <summary>
    /// Returns the horizontally closest pair, and on a tie the first pair found wins. With fewer
    /// than two animals it returns 0 and "none".
    /// </summary>
    private static (float, string) ClosestPair(List<AnimalRecord> animals)
    {
        float close = float.MaxValue;
        string pair = "none";
        for (int i = 0; i < animals.Count; i++)
        for (int j = i + 1; j < animals.Count; j++)
        {
            float d = Flat(animals[i], animals[j]);
            if (d < close)
            {
                close = d;
                pair = $"{animals[i].Species.Id} {animals[i].Id} / {animals[j].Species.Id} {animals[j].Id}";
            }
        }

        return (close == float.MaxValue ? 0f : close, pair);
    }

    /// <summary>
    /// Uses two thresholds: pairs closer than MinimumGap count as inner pairs, and pairs closer
    /// than TouchDistance count as overlapping. The tightest pair is the one with the largest
    /// shortfall, need − d.
    /// </summary>
    private static (int, int, string) CountOverlaps(List<AnimalRecord> animals)
    {
        int innerPairs = 0;
        int overlapping = 0;
        float worst = 0f;
        string tightest = "none";
        for (int i = 0; i < animals.Count; i++)
        for (int j = i + 1; j < animals.Count; j++)
        {
            AnimalRecord a = animals[i];
            AnimalRecord b = animals[j];
            float d = Flat(a, b);
            if (d < AnimalSpecies.MinimumGap(a.Species, b.Species))
            {
                innerPairs++;
            }

            float need = AnimalSpecies.TouchDistance(a.Species, b.Species);
            if (d < need)
            {
                overlapping++;
                if (need - d > worst)
                {
                    worst = need - d;
                    tightest = $"{a.Species.Id} {a.Id} / {b.Species.Id} {b.Id} " +
                               $"{d:0.00} m apart, {need:0.00} m needed";
                }
            }
        }
        return (innerPairs, overlapping, overlapping == 0 ? "none overlapping" : tightest);
    }

    /// <summary>
    /// Distance in the XZ plane, ignoring height.
    /// </summary>
    private static float Flat(AnimalRecord a, AnimalRecord b)
        => new Vector2(a.Position.X - b.Position.X, a.Position.Z - b.Position.Z).Length();

    /// <summary>
    /// Lets the decision rules run with no animal server and no scene tree, on exactly the
    /// terrain the seed produced rather than the flat plane it would otherwise have.
    /// </summary>
    private sealed class EmptyRange : IAnimalHabitat
    {
        private readonly TerrainSurface surface;
        public EmptyRange(TerrainSurface surface)
        {
            this.surface = surface;
            Sounds = Array.Empty<SoundEvent>();
            Population = new List<AnimalRecord>();
        }

        public float Height(float x, float z) => surface.Height(x, z);

        /// <summary>No weather, no time of day.</summary>
        public Ambience AmbientAt(Vector3 position) => Ambience.Noon;
        /// <summary>
        /// It is always day, there is never a threat, Gather adds no one and Locate never finds a
        /// quarry. So the brain runs only its undisturbed rules.
        /// </summary>
        public bool IsDaytime(Vector3 position) => true;
        public float Menace => 0f;
        public void Gather(AnimalRecord record, float radius, List<Presence> into) { }
        public bool Locate(Quarry who, out Presence presence) { presence = default; return false; }
        public IReadOnlyList<SoundEvent> Sounds { get; }
        public void MakeSound(Vector3 position, float radius, SoundKind kind,
            Quarry about, AnimalRecord madeBy) { }
        /// <summary>
        /// Each animal's herd centre is its own home, so cohesion pulls toward home instead of
        /// toward herd-mates.
        /// </summary>
        public Vector3 HerdCentre(AnimalRecord record) => record.Home;
        public Vector3 Separation(AnimalRecord record)
        {
            Vector3 push = Vector3.Zero;

            // Handing the same list the brain will act on means the overlaps the census
            // goes on to count are exactly the ones that were steered apart.
            Crowding.Accumulate(record, Population, ref push);
            // The push is scaled down only when longer than 1: (3,0,4) becomes (0.6,0,0.8), while
            // (0.3,0,0.4) passes through unchanged.
            return push.LengthSquared() > 1f ? push.Normalized() : push;
        }
        /// <summary>
        /// Set through the object initializer, which replaces the empty list made in the
        /// constructor.
        /// </summary>
        public List<AnimalRecord> Population { get; init; }
        public void ForEachHerdMate(AnimalRecord record, Action<AnimalRecord> visit) { }
        /// <summary>
        /// Strike always fails, so no attack lands during the simulation.
        /// </summary>
        public bool Strike(AnimalRecord record, Quarry target) => false;
    }
}
