/*
 * Scans the small_archipelago world at seed 1337 on a 25-unit grid for sightseeing candidates: the
 * highest sample, low shore samples, steep cliff tops and mid-height valley samples. All four are
 * gathered in one pass. Cliffs and valleys are then ranked, and at most ten of each list are
 * written to scenic_spots.txt in the project folder and echoed to the log. The scene tree quits
 * shortly after.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.Debug.Labs;

public partial class FindScenicSpots : Node
{
    public override void _Ready()
    {
        var preset = WorldPreset.Resolve("small_archipelago");
        var seed = new WorldSeed(1337);
        var terrain = new TerrainField(seed, preset, blendSea: false, blendModels: true);

        GD.Print("=== SCANNING SCENIC SPOTS IN REAL WORLD (small_archipelago, seed 1337) ===");

        // Starting at -999 lets the first sample replace it. The strict comparison below keeps the
        // first point found when heights tie.
        float maxH = -999f;
        Vector3 highestPos = Vector3.Zero;

        var cliffs = new List<(Vector3 Pos, float Drop)>();
        var valleys = new List<(Vector3 Pos, float Score)>();
        var shores = new List<Vector3>();

        // x and z each run from -600 to 600 inclusive in steps of 25, which is 49 values per axis
        // and 2401 sampled points. Because 25 is exact in binary floating point, the end value 600
        // is reached exactly.
        for (float x = -600f; x <= 600f; x += 25f)
        {
            for (float z = -600f; z <= 600f; z += 25f)
            {
                var sample = terrain.Sample(x, z);
                float h = sample.Height;

                // 1. Highest mountain
                if (h > maxH)
                {
                    maxH = h;
                    highestPos = new Vector3(x, h, z);
                }

                // 2. Sea shore (land elevation close to sea level)
                if (h >= 1.5f && h <= 5.0f)
                {
                    // Shores stay in scan order, x outer then z inner, and are never sorted, so
                    // the ten reported are simply the first ten found.
                    shores.Add(new Vector3(x, h, z));
                }

                // 3. Cliff edges (drop > 25m over 25m step)
                float nZ = terrain.Height(x, z - 25f);
                float sZ = terrain.Height(x, z + 25f);
                float eX = terrain.Height(x + 25f, z);
                float wX = terrain.Height(x - 25f, z);
                float minNeighbor = Mathf.Min(nZ, Mathf.Min(sZ, Mathf.Min(eX, wX)));
                // Drop is measured against the lowest of the four axis neighbours, which for edge
                // points lie outside the scanned square at ±625. Example: h = 60 with neighbours
                // 50, 40, 58 and 30 gives a drop of 30, which passes both tests below.
                float drop = h - minNeighbor;

                if (h > 35f && drop > 25f)
                {
                    cliffs.Add((new Vector3(x, h, z), drop));
                }

                // 4. Valley floor (moisture + temperature high, low elevation)
                if (h > 12f && h < 55f)
                {
                    float score = sample.Moisture + sample.Temperature;
                    valleys.Add((new Vector3(x, h, z), score));
                }
            }
        }

        var outText = new List<string>
        {
            "=== SCANNING SCENIC SPOTS IN REAL WORLD (small_archipelago, seed 1337) ===",
            $"Highest Mountain Peak: {highestPos} (Height: {maxH:0.0}m)",
            $"Total cliff candidates: {cliffs.Count}, Shore candidates: {shores.Count}, Valley candidates: {valleys.Count}"
        };

        // The descending sort puts the largest drop first. Math.Min caps the output at ten entries
        // and prints fewer when the list is shorter.
        cliffs.Sort((a, b) => b.Drop.CompareTo(a.Drop));
        for (int i = 0; i < Math.Min(10, cliffs.Count); i++)
        {
            outText.Add($"Cliff {i + 1}: Pos=({cliffs[i].Pos.X:0.0}, {cliffs[i].Pos.Y:0.0}, {cliffs[i].Pos.Z:0.0}), Drop={cliffs[i].Drop:0.0}m");
        }

        valleys.Sort((a, b) => b.Score.CompareTo(a.Score));
        for (int i = 0; i < Math.Min(10, valleys.Count); i++)
        {
            outText.Add($"Valley {i + 1}: Pos=({valleys[i].Pos.X:0.0}, {valleys[i].Pos.Y:0.0}, {valleys[i].Pos.Z:0.0}), Score={valleys[i].Score:0.00}");
        }

        for (int i = 0; i < Math.Min(10, shores.Count); i++)
        {
            outText.Add($"Shore {i + 1}: Pos=({shores[i].X:0.0}, {shores[i].Y:0.0}, {shores[i].Z:0.0})");
        }

        string targetPath = ProjectSettings.GlobalizePath("res://scenic_spots.txt");
        File.WriteAllLines(targetPath, outText);

        GD.Print($"[SCENIC] Wrote {outText.Count} lines to {targetPath}");
        foreach (var line in outText)
        {
            GD.Print("[SCENIC] " + line);
        }

        QuitAfterDelay();
    }

    /// <summary>
    /// Because this is async void, _Ready runs on to its end once the await is reached, and the
    /// quit happens on a later frame when the 0.2-second timer fires.
    /// </summary>
    private async void QuitAfterDelay()
    {
        await ToSignal(GetTree().CreateTimer(0.2), SceneTreeTimer.SignalName.Timeout);
        GetTree().Quit();
    }
}
