using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.App;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Terrain;
using Godot;

namespace Zalteno.Core.Debug.Checks
{
	/// <summary>
	/// <c>--animalcheck</c> builds every range cell within sixteen of the origin once and prints a census.
	/// It then builds one cell twice and insists the two results match.
	///
	/// <c>--animalsim=&lt;seconds&gt;</c> runs AnimalBrain against a stand-in range that answers every question
	/// with nothing there: no predator, calm weather, nobody speaking. Separation and the wander are
	/// judged against the two things they are supposed to be doing on their own: holding a gap, and
	/// coming back.
	///
	/// Pair work here is exhaustive, which is fine because it only runs here.
	/// </summary>
	public static class AnimalChecks
	{
		/// <summary>
		/// Thirty-two cells per side, so the census loops run from -16 to 15 on each axis: 1,024
		/// cells in all.
		/// </summary>
		const int Lattice = 32; // sixteen each way

		public static bool TryRun(string[] args, int seed, out int exitCode)
		{
			exitCode = 0;
			// The flags are tested in this order, so when several are given only the first match
			// runs: --animalcheck, then --gaitcheck, --sensecheck and --animalsim.
			if (args.Contains("--animalcheck"))
			{
				exitCode = Census(seed);
				return true;
			}

			if (args.Contains("--gaitcheck"))
			{
				exitCode = GaitChecks.Run(args.Contains("--write"));
				return true;
			}

			if (args.Contains("--sensecheck"))
			{
				exitCode = SenseChecks.Run(seed);
				return true;
			}

			foreach (var argument in args)
				if (argument.StartsWith("--animalsim=", StringComparison.Ordinal))
				{
					// "--animalsim=" is twelve characters long, so the slice is the number after
					// the "=". It is clamped to 1–7200 seconds; "--animalsim=90" runs for 90 s.
					exitCode = Simulate(seed, Mathf.Clamp(argument[12..].ToFloat(), 1f, 7200f),
						args.Contains("--stacked"));
					return true;
				}

			return false;
		}

		static int Census(int seed)
		{
			var field = new WorldSeed(seed);
			var preset = WorldPreset.Resolve(LaunchOptions.Preset);
			var surface = new TerrainSurface(new TerrainField(field, preset, true, true),
				new TerrainOverlay());
			// One cell seed serves every cell in the census and both builds of the repeat cell, so
			// a mismatch between those two builds cannot come from the seed.
			int make = RangeCells.SeedFor(field);

			GD.Print($"[animalcheck] seed {seed}, preset '{preset.Id}', " +
				$"{AnimalDatabase.Count} species, {Lattice}x{Lattice} cells " +
				$"({8.192f:0.0} km across)");
			if (AnimalDatabase.Count == 0)
			{
				GD.PrintErr("[animalcheck] no species loaded — check Data/Animals.");
				return 1;
			}

			var perSpecies = new Dictionary<string, int>();
			var anEdge     = new Dictionary<string, Vector3>();
			var population = new List<AnimalRecord>();

			var made = new int[Lattice * Lattice];

			var started = Time.GetTicksUsec();
			int half = Lattice / 2;
			for (int cz = -half; cz < half; cz++)
			for (int cx = -half; cx < half; cx++)
			{
				int before = population.Count;
				RangeCells.Realise(surface, make, cx, cz, population, 1f);
				made[(cz + half) * Lattice + cx + half] = population.Count - before;
			}
			double millisecondsPerCell =
				(Time.GetTicksUsec() - started) / 1000.0 / (Lattice * Lattice);

			foreach (var being in population)
			{
				perSpecies[being.Species.Id] = perSpecies.GetValueOrDefault(being.Species.Id) + 1;
				// Keeps, for each species, the home with the smallest squared length, so the
				// printed --spawnat is that species' closest appearance to the origin.
				if (!anEdge.TryGetValue(being.Species.Id, out var seen) || being.Home.LengthSquared() < seen.LengthSquared())
					anEdge[being.Species.Id] = being.Home;
			}

			var first  = new List<AnimalRecord>();
			var second = new List<AnimalRecord>();
			// Cell (3,-2) is built into two fresh lists. They are compared in order, so the same
			// animals in a different order also count as unstable.
			RangeCells.Realise(surface, make, 3, -2, first, 1f);
			RangeCells.Realise(surface, make, 3, -2, second, 1f);
			bool stable = first.Count == second.Count;
			for (int i = 0; stable && i < first.Count; i++)
				stable = first[i].Id == second[i].Id && first[i].Home.IsEqualApprox(second[i].Home);

			// The 8.192 km width is written out by hand, the same figure as in the header line. It
			// is 32 cells of 256 m each, and it does not follow Lattice.
			float squareKilometres = 8.192f * 8.192f;
			int filled = made.Count(count => count > 0);
			int busiest = made.Length == 0 ? 0 : made.Max();
			GD.Print($"[animalcheck] {population.Count} animals over {squareKilometres:0.0} km² " +
				$"({population.Count / Mathf.Max(squareKilometres, 0.001f):0.0}/km²)");
			GD.Print($"[animalcheck] {filled}/{made.Length} cells populated, " +
				$"busiest holds {busiest}, realisation cost {millisecondsPerCell:0.00} ms/cell");
			GD.Print("[animalcheck] determinism: " + (stable ? "stable" : "UNSTABLE"));

			foreach (var (id, count) in perSpecies.OrderByDescending(entry => entry.Value))
			{
				var species = AnimalDatabase.Get(id);
				var spot = anEdge[id];
				GD.Print($"[animalcheck]   {species.DisplayName,-14} {count,5}  {species.Temperament.ToString().ToLowerInvariant(),-11} " +
					$"nearest --spawnat={spot.X:0},{spot.Z:0}");
			}

			/*	Rarer and colder species are expected to be missing on a given seed, so naming the
				absences is what keeps a thin census from reading as a thin range.
			*/
			foreach (var species in AnimalDatabase.All)
				if (!perSpecies.ContainsKey(species.Id))
					GD.Print($"[animalcheck]   {species.DisplayName,-14}     0  " +
						"(none in range — expected only for a rare or a cold-biome species)");

			// This is quadratic in the population. Each animal counts itself, so any non-empty
			// population scores at least 1.
			int crowded = WorstCrowd(population, radius: 140f);
			GD.Print($"[animalcheck] busiest {140f:0} m radius holds {crowded} " +
				$"animals; the active cap is {AnimalField.MaxActive}");
			// IndexOf returns the first cell holding the top count, so a tie goes to the lowest
			// row, then the lowest column.
			int peak = Array.IndexOf(made, busiest);
			if (busiest > 0 && peak >= 0)
			{
				var heart = RangeCells.Centre(peak % Lattice - half, peak / Lattice - half);
				GD.Print($"[animalcheck] busiest cell holds {busiest}; go and look with " +
					$"--spawnat={heart.X:0},{heart.Y:0}");
			}

			// Instability is reported before emptiness, so a run that is both returns the
			// determinism failure.
			if (!stable)
			{
				GD.PrintErr("[animalcheck] FAILED: the same cell realised twice gave two answers.");
				return 1;
			}

			if (population.Count == 0)
			{
				GD.PrintErr("[animalcheck] FAILED: the whole area is empty. Check biome names and " +
					"densities in Data/Animals.");
				return 1;
			}

			GD.Print("[animalcheck] OK");
			return 0;
		}

		/// <summary>
		/// The most animals inside any one circle, tried centred on every animal in turn rather than on
		/// cell centres, which can sit in the empty ground between two groups.
		/// </summary>
		static int WorstCrowd(List<AnimalRecord> animals, float radius)
		{
			float squared = radius * radius;
			int worst = 0;
			foreach (var centre in animals)
			{
				int inside = 0;
				foreach (var other in animals)
				{
					float dx = (float)(other.Position.X - centre.Position.X);
					float dz = (float)(other.Position.Z - centre.Position.Z);
					// The test is on the flat plane only, with height ignored. The edge is
					// inclusive, so an animal exactly 140 m away counts.
					if (dx * dx + dz * dz <= squared) inside++;
				}
				worst = Math.Max(worst, inside);
			}
			return worst;
		}

		static int Simulate(int seed, float seconds, bool stacked)
		{
			var field = new WorldSeed(seed);
			var preset = WorldPreset.Resolve(LaunchOptions.Preset);
			var surface = new TerrainSurface(new TerrainField(field, preset, true, true),
				new TerrainOverlay());

			var population = new List<AnimalRecord>();
			// A 7×7 block of 49 cells centred on the origin.
			for (int dz = -3; dz <= 3; dz++)
			for (int dx = -3; dx <= 3; dx++)
				RangeCells.Realise(surface, RangeCells.SeedFor(field), dx, dz, population, 1f);

			// The range holds this same list. Because positions are written in place, animals
			// later in a step separate from where earlier ones have already moved.
			var range = new EmptyRange(surface) { Population = population };

			// Piled on one point first when asked, so separation has to pull each herd apart
			// rather than inherit a spread.
			if (stacked) Stack(population);

			if (population.Count == 0)
			{
				GD.PrintErr("[animalsim] no animals near the origin on this seed; try another.");
				return 1;
			}

			GD.Print($"[animalsim] {population.Count} animals, {seconds:0} s at 2 Hz" +
				(stacked ? ", STACKED (every herd piled on one point)" : string.Empty));
			var before = ClosestPair(population);
			GD.Print($"[animalsim] closest pair at spawn: {before.gap:0.00} m ({before.pair})");

			int steps = Mathf.RoundToInt(seconds / 0.5f);
			var started = Time.GetTicksUsec();
			for (int i = 0; i < steps; i++)
				foreach (var animal in population)
				{
					AnimalBrain.Tick(animal, range, 0.5f, (ulong)i);
					// Desired is scaled by the 0.5 s tick, which treats it as metres per second.
					var step = animal.Desired * 0.5f;
					// A near-zero step is skipped, so the animal's height is not sampled again.
					if (step.LengthSquared() < 1e-8f) continue;
					float x = (float)(animal.Position.X + step.X);
					float z = (float)(animal.Position.Z + step.Z);
					// Height is taken from the terrain at the new spot, keeping the animal on the
					// ground.
					animal.Position = new Vector3(x, surface.Height(x, z), z);
				}
			double milliseconds = (Time.GetTicksUsec() - started) / 1000.0;

			// Judged by where the animals ended up, not by whether they moved.
			float worst = 0f;
			float total = 0f;
			int stray = 0;
			int below = 0;
			foreach (var animal in population)
			{
				var offset = new Vector2(animal.Position.X - animal.Home.X, animal.Position.Z - animal.Home.Z);
				float away = (float)offset.Length();
				worst = Mathf.Max(worst, away);
				total += away;
				if (!animal.IsPristine) stray++;
				if (animal.Position.Y < 0) below++;
			}
			// The count cannot be zero here because of the empty check above.
			GD.Print($"[animalsim] mean {total / population.Count:0.0} m from home, worst {worst:0.0} m");
			GD.Print($"[animalsim] {stray}/{population.Count} would have to be saved " +
				$"(stray limit {32f:0} m)");
			GD.Print($"[animalsim] {below} ended below sea level");

			var after = ClosestPair(population);
			var overlaps = CountOverlaps(population);
			GD.Print($"[animalsim] closest pair after: {after.gap:0.00} m ({after.pair})");
			GD.Print($"[animalsim] {overlaps.close} pair(s) inside their preferred gap, " +
				$"{overlaps.overlapping} actually overlapping; tightest {overlaps.worst}");
			GD.Print($"[animalsim] {milliseconds:0.0} ms for {steps} steps " +
				$"= {milliseconds / steps / population.Count * 1000.0:0.00} µs per animal-tick " +
				"(exhaustive neighbour search; the field's is bounded)");

			/*	One standing inside another is a hard failure rather than a statistic, because it is the
				herd visibly pressed together for no reason.
			*/
			if (overlaps.overlapping > 0)
			{
				GD.PrintErr($"[animalsim] FAILED: {overlaps.overlapping} pair(s) are standing inside each " +
					"other. Separation steering is not holding.");
				return 1;
			}

			// Integer division: with 49 animals the allowance is 4, so a fifth stray fails. With
			// fewer than ten animals, any stray fails.
			if (stray > population.Count / 10)
			{
				GD.PrintErr($"[animalsim] FAILED: {stray} animals drifted past the stray limit " +
					"with nothing chasing them. Wandering is not returning home.");
				return 1;
			}

			GD.Print("[animalsim] OK");
			return 0;
		}

		/// <summary>
		/// Puts every herd on a single point: each animal goes back to its home, then every herd-mate
		/// joins the first member's spot and takes that spot as its goal.
		/// </summary>
		static void Stack(List<AnimalRecord> animals)
		{
			foreach (var animal in animals)
				animal.Position = animal.Home with { X = animal.Home.X, Z = animal.Home.Z };

			var spike = new Dictionary<(int cx, int cz, int herd), Vector3>();
			foreach (var animal in animals)
			{
				// The cell is part of the key, so herds that share a number in different cells
				// stay apart.
				var key = (animal.Id.CellX, animal.Id.CellZ, animal.Herd);
				if (spike.TryGetValue(key, out var standing)) animal.Position = standing;
				else spike[key] = animal.Position;
				// Every member's goal, the first member's included, is the shared spot, so no goal
				// pulls them apart.
				animal.Goal = animal.Position;
			}
		}

		static (float gap, string pair) ClosestPair(List<AnimalRecord> animals)
		{
			float best = float.MaxValue;
			string pair = "none";
			for (int a = 0; a < animals.Count; a++)
				for (int b = a + 1; b < animals.Count; b++)
				{
					float gap = Flat(animals[a], animals[b]);
					// Strict comparison: among equal gaps, the first pair found is kept.
					if (gap >= best) continue;
					best = gap;
					pair = $"{animals[a].Species.Id} {animals[a].Id} / {animals[b].Species.Id} {animals[b].Id}";
				}
			// With fewer than two animals this reports 0 m and "none".
			return (best == float.MaxValue ? 0f : best, pair);
		}

		/// <summary>
		/// Counts how many pairs are closer than their preferred gap, and how many are actually
		/// overlapping. The worst overlap is reported by how far short of touching distance it fell.
		/// Kept apart from <see cref="ClosestPair"/> so the report can say both.
		/// </summary>
		static (int close, int overlapping, string worst) CountOverlaps(List<AnimalRecord> animals)
		{
			int close = 0;
			int overlapping = 0;
			float worstShortfall = 0f;
			string worst = "none";
			for (int a = 0; a < animals.Count; a++)
				for (int b = a + 1; b < animals.Count; b++)
				{
					var x = animals[a];
					var y = animals[b];
					float gap = Flat(x, y);
					// The two counts are independent, so an overlapping pair is usually also
					// inside its preferred gap.
					if (gap < AnimalSpecies.MinimumGap(x.Species, y.Species)) close++;

					float touching = AnimalSpecies.TouchDistance(x.Species, y.Species);
					if (gap >= touching) continue;
					overlapping++;
					// Only a strictly deeper overlap replaces the recorded worst.
					if (touching - gap <= worstShortfall) continue;
					worstShortfall = touching - gap;
					worst = $"{x.Species.Id} {x.Id} / {y.Species.Id} {y.Id} " +
						$"{gap:0.00} m apart, {touching:0.00} m needed";
				}
			return (close, overlapping, overlapping == 0 ? "none overlapping" : worst);
		}

		static float Flat(AnimalRecord a, AnimalRecord b)
		{
			return (float)new Vector2(a.Position.X - b.Position.X, a.Position.Z - b.Position.Z).Length();
		}

		/// <summary>An empty world for the brain to live in — the check needs the mind, not the outside.</summary>
		sealed class EmptyRange : IAnimalHabitat, Core.Actor.Mind.ISightWorld
		{
			public EmptyRange(TerrainSurface surface) { this.surface = surface; }
			readonly TerrainSurface surface;
			public float Height(float x, float z) => surface.Height(x, z);
			public Core.Actor.Mind.Ambience AmbientAt(Vector3 position) =>
				Core.Actor.Mind.Ambience.Noon;
			public bool IsDaytime(Vector3 position) => true;
			public float Menace => 0f;
			public void Gather(AnimalRecord record, float radius, List<Core.Actor.Mind.Presence> into) { }
			public bool Locate(Core.Actor.Mind.Quarry who, out Core.Actor.Mind.Presence presence)
			{
				presence = default;
				return false;
			}

			public IReadOnlyList<Core.Actor.Mind.SoundEvent> Sounds { get; } = Array.Empty<Core.Actor.Mind.SoundEvent>();
			public void MakeSound(Vector3 position, float radius, SoundKind kind,
				Core.Actor.Mind.Quarry about, AnimalRecord madeBy) { }

			/// <summary>
			/// Herd pull is toward home, which makes returning home part of what is being judged.
			/// </summary>
			public Vector3 HerdCentre(AnimalRecord record) => record.Home;

			public Vector3 Separation(AnimalRecord record)
			{
				var direction = Vector3.Zero;
				Crowding.Accumulate(record, Population, ref direction);
				// Only a push longer than one unit is scaled down to unit length; weaker pushes
				// pass through unchanged.
				return direction.LengthSquared() <= 1.0 ? direction : direction.Normalized();
			}

			public List<AnimalRecord> Population { get; init; } = new List<AnimalRecord>();
			/// <summary>
			/// No herd-mates are ever visited here.
			/// </summary>
			public void ForEachHerdMate(AnimalRecord record, Action<AnimalRecord> visit) { }
			public bool Strike(AnimalRecord record, Core.Actor.Mind.Quarry target) => false;
		}
	}
}
