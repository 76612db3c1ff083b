using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Debug.Tests;
using Zalteno.Core.World.Deposits;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Map;
using Zalteno.Core.World.Roots;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// The continent-layout check, for --continentmap="res://Data/Debug/continents.png".
///
/// Proves the authored layout in Core/World/Gen/ContinentLayout.cs against the height field under
/// the real generator. Without this a continent whose island settings never rose above the ocean
/// - or whose biome reservation was overrun by its neighbour - is discovered by a player running
/// out of places to stand.
///
/// It draws the whole world flat at 1400 px. Flat, because the question is where each biome lands
/// and whether the boundary exists anywhere at all - not what it looks like walking through it,
/// which the screenshot suite and the walk are for.
///
/// It leaves an image on disk instead of reporting a pixel hash because "the authored world" is
/// what `git status` and the eye are both being asked about; a hash says the build is
/// self-consistent, which is not the claim.
/// </summary>
public static class ContinentMapCheck {
    const int Size = 1400;
    const string Flag = "--continentmap=";

    /// <summary>
    /// Nothing to say about the Archipelago, which has no layout. A preset the user named with
    /// --preset= wins; the default is the world the game ships.
    /// </summary>
    const string PresetId = "continents";

    /// <summary>Metres per sample for the biome census. 160 m comfortably resolves a continent
    /// that the walk proved is ~1.5 km wide, and keeps the count a second, not a minute.</summary>
    const float ShareStep = 160f;

    /// <summary>
    /// Below this many deposits a continent leans on another: a monolith whose cost needs an ore
    /// the continent barely carries sends someone there to find nothing to pull out. Only ores
    /// that are mined are counted.
    /// </summary>
    const int MinDepositsForCost = 20;

    /// <summary>True and an exit code if this is a continent-map run.</summary>
    public static bool TryRun(string[] args, int seed, out int exitCode) {
        exitCode = 0;

        // Only the first argument carrying the flag counts. Everything after the equals sign is
        // the path and goes to SavePng as given, so an empty value still counts as a continent-map
        // run.
        var output = args.FirstOrDefault(a => a.StartsWith(Flag, StringComparison.Ordinal));
        if (output == null) return false;

        exitCode = Run(seed, output[Flag.Length..]);
        return true;
    }

    static int Run(int seed, string path) {
        var clock = Stopwatch.StartNew();

        // A preset the user named with --preset= wins. Without it this draws the release world,
        // which is what every use of this check is actually about; the Archipelago has nothing
        // here to draw.
        var userPreset = LaunchOptions.Preset;
        // Naming the Archipelago outright still falls back to the release world, since it has no
        // layout to draw.
        var chosen = userPreset is { Length: > 0 } id && id != "archipelago" ? id : PresetId;
        var preset = WorldPreset.Resolve(chosen);
        // Stops before the field is built, so a preset without a layout costs nothing and exits 1.
        if (preset.Layout == null) {
            GD.PrintErr($"[continentmap] preset '{preset.Id}' has no layout; name one with --preset= (the release world is '{PresetId}').");
            return 1;
        }

        var layout = preset.Layout;
        // These are printed now but only decide the exit code at the very end, after the image is
        // written, so a broken layout still leaves a picture to look at.
        var problems = layout.Validate();
        foreach (var problem in problems) GD.PrintErr("[continentmap] layout problem: " + problem);

        var field = new TerrainField(new WorldSeed(seed), preset);
        GD.Print($"[continentmap] field built in {clock.ElapsedMilliseconds} ms");

        // The roads are the product of a planning pass now, not a by-product of the walk, so the
        // map has to be asked for the whole-world report before StarterSettlements is read - on
        // the eager build that answer is already there and this line is free.
        clock.Restart();
        var report = field.Civil.Report;
        GD.Print($"[continentmap] settlements and roads planned in {clock.ElapsedMilliseconds} ms: {field.Civil.Settlements.Count} settlements, {field.Civil.Roads.Count} roads, {report}");

        // A touch wider than the walkable radius, so the open sea around it is part of the picture
        // and the continents read as shaped rather than cropped.
        var span = preset.WorldRadius * 1.02f;

        clock.Restart();
        // The square starts at (-span, -span) and is span * 2 wide over Size pixels. A 5000 m
        // radius gives a span of 5100 m and about 7.3 m per pixel.
        var pixels = MapPainter.Paint(field, -span, -span, span * 2f, Size);
        GD.Print($"[continentmap] painted {Size}x{Size} in {clock.ElapsedMilliseconds} ms");

        // Has to run after Paint and before the bytes are encoded, since it draws straight into
        // the same buffer.
        DrawPassages(field, layout, pixels, span);

        // Rgb8 takes Size * Size * 3 bytes, row by row, which is the layout Dot writes to.
        var png = Image.CreateFromData(Size, Size, false, Image.Format.Rgb8, pixels);
        var err = png.SavePng(path);
        if (err != Error.Ok) {
            GD.PrintErr($"[continentmap] could not write {path}: {err}");
            return 1;
        }
        GD.Print($"[continentmap] seed {seed}: {span * 2f / 1000f:0.0} km across, written to {path}");

        clock.Restart();
        Report(field, layout);
        GD.Print($"[continentmap] biome shares counted in {clock.ElapsedMilliseconds} ms");

        clock.Restart();
        problems.AddRange(DepositCensus(field, layout));
        GD.Print($"[continentmap] deposits counted in {clock.ElapsedMilliseconds} ms");

        // For the scripts driving this check, the same two shapes every other check in here
        // prints at the end.
        GD.Print(problems.Count == 0 ? "[continentmap] layout is sound" : $"[continentmap] {problems.Count} layout problem(s)");
        // Nonzero for any layout problem or any deposit shortfall. A failed write has already
        // returned 1, before the report runs.
        return problems.Count != 0 ? 1 : 0;
    }

    /// <summary>
    /// Every gate joined to its landing, and both marked in a colour of their own, over the
    /// picture painted before it.
    /// </summary>
    static void DrawPassages(TerrainField field, ContinentLayout layout, byte[] pixels, float span) {
        float metresPerPixel = span * 2f / Size;
        // The cast truncates toward zero, so a point less than a pixel left of or above the edge
        // lands on column or row 0. +span maps to Size, which Dot clips.
        int Px(float world) => (int)((world + span) / metresPerPixel);

        var passages = field.Passages;

        // The gate and its landing first, joined, so a pair split across a strait reads as the
        // two-ended fact it is and not as two unrelated markers.
        foreach (var gate in passages.Sites.Where(s => s.IsGate)) {
            // First throws if a gate's continent has no landing at all. With several landings,
            // only the first is joined.
            var endAt = passages.Sites.First(s => !s.IsGate && s.Continent == gate.Opens);
            Line(pixels, Px(gate.X), Px(gate.Z), Px(endAt.X), Px(endAt.Z), 255, 220, 40);
        }
        // The squares come after all the lines so the markers sit over the dashes. Each square is
        // 9 by 9 pixels.
        foreach (var site in passages.Sites) {
            if (site.IsGate) Square(pixels, Px(site.X), Px(site.Z), 4, 230, 40, 40);
            else Square(pixels, Px(site.X), Px(site.Z), 4, 40, 230, 240);
        }

        GD.Print($"[continentmap] {passages.Sites.Count(s => s.IsGate)} gate(s) and {passages.Sites.Count(s => !s.IsGate)} landing(s) placed on good ground");
    }

    /// <summary>A dashed line: six pixels drawn, six skipped, so it still reads as a line at
    /// 1400 px.</summary>
    static void Line(byte[] pixels, int x0, int y0, int x1, int y1, byte r, byte g, byte b) {
        // One step per pixel along the longer axis, so the dash pattern counts pixels. Equal
        // endpoints give a single dot.
        int steps = Math.Max(Math.Abs(x1 - x0), Math.Abs(y1 - y0));
        for (int i = 0; i <= steps; i++) {
            float t = steps == 0 ? 0f : i / (float)steps;
            // Steps 0-5 are drawn, 6-11 skipped, and so on.
            if ((i / 6) % 2 != 0) continue;
            int x = (int)MathF.Round(x0 + (x1 - x0) * t);
            int y = (int)MathF.Round(y0 + (y1 - y0) * t);
            Dot(pixels, x, y, r, g, b);
        }
    }

    static void Square(byte[] pixels, int cx, int cy, int half, byte r, byte g, byte b) {
        for (int dy = -half; dy <= half; dy++)
            for (int dx = -half; dx <= half; dx++)
                Dot(pixels, cx + dx, cy + dy, r, g, b);
    }

    static void Dot(byte[] pixels, int x, int y, byte r, byte g, byte b) {
        // Anything off the image is dropped, so a marker at the edge is only partly drawn.
        if (x < 0 || y < 0 || x >= Size || y >= Size) return;
        int i = (y * Size + x) * 3;
        pixels[i] = r; pixels[i + 1] = g; pixels[i + 2] = b;
    }

    /// <summary>Fraction of each continent's land that is each biome, and which biomes no
    /// continent reaches: a biome reserved in the table but overwritten by its neighbour draws
    /// nothing.</summary>
    static void Report(TerrainField field, ContinentLayout layout) {
        int n = layout.Continents.Count;
        // Has to cover every BiomeTable.Biome value as an int. A value of 15 or more indexes past
        // shares and throws.
        const int biomes = 15;
        var shares = new int[n, biomes];
        var land = new long[n];

        float radius = field.Preset.WorldRadius;
        // Samples the square around the world. A 5000 m radius gives 63 samples a side, 3969 in
        // all; the corners outside the circle are left to the continentalness test.
        for (float z = -radius; z < radius; z += ShareStep)
            for (float x = -radius; x < radius; x += ShareStep) {
                // "Land" here is wherever the continent field rises above the shore line.
                if (field.Continentalness(x, z) <= 0.05f) continue;
                var continent = field.Continents.Nearest(x, z);
                // Continents are indexed by their position in the layout. If Nearest returns a
                // continent that is not in the layout, the index is -1 and the next line throws.
                int c = layout.Continents.ToList().IndexOf(continent);
                var b = field.SurfaceBiome(x, z);
                shares[c, (int)b]++;
                land[c]++;
            }

        GD.Print("[continentmap] biome share of each continent's land (>= 2 %), land area in km2:");
        for (int c = 0; c < n; c++) {
            // Each sample is 25 600 m2, so 400 land samples make 10.24 km2.
            var continent = layout.Continents[c];
            // Each sample stands for a 160 m square of land.
            double km2 = land[c] * 160d * 160d / 1e6;
            // The zero-land guard keeps the percentages from dividing by zero. The 2 % cut only
            // trims the printout; the seen set below still counts every sample.
            var densest = land[c] == 0 ? "(no land)" : string.Join(", ", Enumerable.Range(0, biomes)
                .Select(b => (Biome: (BiomeTable.Biome)b, Percent: shares[c, b] * 100.0 / land[c]))
                .Where(s => s.Percent >= 2)
                .OrderByDescending(s => s.Percent)
                .Select(s => $"{s.Biome} {s.Percent:0}%"));
            GD.Print($"[continentmap]   {continent.Name,-11} ring {continent.Ring} {km2,6:0} km2  {densest}");
        }

        // What each continent's landmarks reach for: the root network's monoliths, counted by the
        // continent nearest each one.
        var network = RootNetwork.Build(field);
        // Monoliths are matched to a continent by Id, not by list position.
        GD.Print("[continentmap] monoliths per continent: " + string.Join(", ",
            layout.Continents.Select(c => $"{c.Name} {network.Nodes.Count(node => field.Continents.Nearest((float)node.Position.X, (float)node.Position.Z).Id == c.Id)}")));

        int islets = field.Continents.EnumerateOffshoreIslets().Count();
        // A field without signatures reports 0.
        int seating = field.Signatures?.Sites.Count ?? 0;
        GD.Print($"[continentmap] offshore islets: {islets}, signature sites: {seating}");

        // A biome that no continent's land ever shows is reserved in the table and drawn nowhere.
        var seen = new System.Collections.Generic.HashSet<BiomeTable.Biome>();
        // A biome patch that falls between 160 m samples also counts as appearing nowhere.
        for (int c = 0; c < n; c++)
            for (int b = 0; b < biomes; b++)
                if (shares[c, b] > 0) seen.Add((BiomeTable.Biome)b);
        var missing = string.Join(", ", Enumerable.Range(0, biomes).Select(b => (BiomeTable.Biome)b).Where(b => !seen.Contains(b)));
        GD.Print("[continentmap] biomes appearing nowhere: " + (missing.Length == 0 ? "none" : missing));
    }

    /// <summary>How many deposits of each kind each continent holds, scattered over a fresh
    /// terrain surface, and which monoliths a continent leans on another to build: every mined
    /// ore a monolith costs that has fewer than <see cref="MinDepositsForCost"/> deposits on its
    /// continent is returned as a problem.</summary>
    static System.Collections.Generic.List<string> DepositCensus(TerrainField field, ContinentLayout layout) {
        var terrain = new TerrainSurface(field, new TerrainOverlay());
        var census = new System.Collections.Generic.Dictionary<string, int>[layout.Continents.Count];
        for (int i = 0; i < census.Length; i++) census[i] = new System.Collections.Generic.Dictionary<string, int>();

        // Cells are 24 m. A 5000 m radius gives 209, so cells -209 to 208 each way, 174 724 tried.
        int span = (int)MathF.Ceiling(field.Preset.WorldRadius / 24f);
        for (int cz = -span; cz < span; cz++)
            for (int cx = -span; cx < span; cx++) {
                // At most one deposit per cell; cells where nothing is placed are skipped.
                if (!DepositScatter.TryPlace(terrain, cx, cz, out var position, out var kind, out _)) continue;
                var continent = field.Continents.Nearest((float)position.X, (float)position.Z);
                int c = layout.Continents.ToList().IndexOf(continent);
                // Counted by deposit kind. The shortfall test below sums every kind that yields
                // the same item.
                census[c][kind.Id] = census[c].GetValueOrDefault(kind.Id) + 1;
            }

        GD.Print("[continentmap] deposits per continent:");
        for (int c = 0; c < census.Length; c++) {
            var continent = layout.Continents[c];
            var held = census[c].Count == 0 ? "(none)" : string.Join(", "
                , census[c].OrderBy(k => k.Key)
                    .Select(k => $"{k.Key} {k.Value}"));
            GD.Print($"[continentmap]   {continent.Name,-11} ring {continent.Ring}  {held}");
        }

        var problems = new System.Collections.Generic.List<string>();
        for (int i = 0; i < census.Length; i++) {
            var continent = layout.Continents[i];
            foreach (var (name, costs) in Zalteno.Core.Debug.Tests.DepositTests.Monoliths(continent)) {
                var needed = costs
                    .Where(cost => !Zalteno.Core.Debug.Tests.DepositTests.NotMined.Contains(cost.Item))
                    .SelectMany(cost => Zalteno.Core.Debug.Tests.DepositTests.MinedFrom(cost.Item, true));
                // Distinct stops an ore shared by two costs of one monolith from being reported
                // twice.
                foreach (var ore in needed.Distinct()) {
                    int yield = Zalteno.Core.World.Deposits.DepositDatabase.All
                        .Where(k => k.Item == ore)
                        .Sum(k => census[i].GetValueOrDefault(k.Id));
                    // Exactly 20 passes. 19 is a problem, reported once per monolith and ore.
                    if (yield >= MinDepositsForCost) continue;
                    var problem = $"{name} wants {ore}, but {continent.Name} has only {yield} deposit(s) of it";
                    GD.PrintErr("[continentmap] " + problem);
                    problems.Add(problem);
                }
            }
        }
        return problems;
    }
}
