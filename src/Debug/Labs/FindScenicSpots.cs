/*
 * Scans one fixed world (the "small_archipelago" preset with seed 1337) on a 25 m grid and reports
 * candidate viewpoints, then exits. Each grid point is sampled once for height, moisture and
 * temperature and sorted into up to three lists (shore band, cliff edge, valley), while the single
 * highest sample is tracked. The report lists the top ten cliffs by drop, the top ten valleys by
 * score and the first ten shore points in scan order. It is written to a text file and echoed to
 * the log before the tree quits.
 */
using Godot;
using System.Collections.Generic;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.Debug.Labs;

public partial class FindScenicSpots : Node
{
  public override void _Ready()
  {
    WorldPreset preset = WorldPreset.Resolve("small_archipelago");
    TerrainField field = new TerrainField(new WorldSeed(1337), preset);

    GD.Print("=== SCANNING SCENIC SPOTS IN REAL WORLD (small_archipelago, seed 1337) ===");

    // Start far below any expected height so the first sample becomes the peak; the strict
    // comparison keeps the earliest point on ties.
    float maxElev = -999f;
    Vector3 maxPos = Vector3.Zero;

    List<(Vector3 Pos, float Drop)> cliffs = new List<(Vector3, float)>();
    List<(Vector3 Pos, float Score)> valleys = new List<(Vector3, float)>();
    List<Vector3> shores = new List<Vector3>();

    // Grid scan from -600 to 600, step 25m
    for (float x = -600f; x <= 600f; x += 25f)
    {
      // From -600 to 600 inclusive at 25 m gives 49 values per axis, so 2401 samples.
      for (float z = -600f; z <= 600f; z += 25f)
      {
        TerrainSample s = field.Sample(x, z);
        float y = s.Height;

        if (y > maxElev)
        {
          maxElev = y;
          maxPos = new Vector3(x, y, z);
        }

        // Shore band check: height between 1.5 and 5.0
        if (y >= 1.5f && y <= 5.0f)
        {
          shores.Add(new Vector3(x, y, z));
        }

        // Cliff drop check: max drop to neighbors > 25m and elevation > 35m
        float nNorth = field.Height(x, z - 25f);
        float nSouth = field.Height(x, z + 25f);
        float nEast = field.Height(x + 25f, z);
        float nWest = field.Height(x - 25f, z);

        // The drop is measured to the lowest of the four neighbours 25 m away. For example, y = 60
        // with neighbours 50, 40, 30 and 45 gives a drop of 30, so it counts as a cliff (60 > 35
        // and 30 > 25).
        float minNeighbor = Mathf.Min(nNorth, Mathf.Min(nSouth, Mathf.Min(nEast, nWest)));
        float drop = y - minNeighbor;

        if (y > 35f && drop > 25f)
        {
          cliffs.Add((new Vector3(x, y, z), drop));
        }

        // Valley check: height between 12.0 and 55.0, scored by moisture plus temperature
        if (y > 12f && y < 55f)
        {
          // The score is the plain sum of the two sample values, so the hottest, wettest
          // mid-height points rank first.
          valleys.Add((new Vector3(x, y, z), s.Moisture + s.Temperature));
        }
      }
    }

    List<string> lines = new List<string>
    {
      "=== SCANNING SCENIC SPOTS IN REAL WORLD (small_archipelago, seed 1337) ===",
      $"Highest Mountain Peak: {maxPos} (Height: {maxElev:0.0}m)",
      $"Total cliff candidates: {cliffs.Count}, Shore candidates: {shores.Count}, Valley candidates: {valleys.Count}"
    };

    cliffs.Sort((a, b) => b.Drop.CompareTo(a.Drop));
    for (int i = 0; i < Mathf.Min(10, cliffs.Count); i++)
    {
      lines.Add($"Cliff {i + 1}: Pos=({cliffs[i].Pos.X:0.0}, {cliffs[i].Pos.Y:0.0}, {cliffs[i].Pos.Z:0.0}), Drop={cliffs[i].Drop:0.0}m");
    }

    valleys.Sort((a, b) => b.Score.CompareTo(a.Score));
    for (int i = 0; i < Mathf.Min(10, valleys.Count); i++)
    {
      lines.Add($"Valley {i + 1}: Pos=({valleys[i].Pos.X:0.0}, {valleys[i].Pos.Y:0.0}, {valleys[i].Pos.Z:0.0}), Score={valleys[i].Score:0.00}");
    }

    // Shores are never sorted, so these are the first ten in scan order: lowest x first, then
    // lowest z.
    for (int i = 0; i < Mathf.Min(10, shores.Count); i++)
    {
      lines.Add($"Shore {i + 1}: Pos=({shores[i].X:0.0}, {shores[i].Y:0.0}, {shores[i].Z:0.0})");
    }

    // Write to absolute path and output log lines
    string absPath = ProjectSettings.GlobalizePath("res://scenic_spots.txt");
    System.IO.File.WriteAllLines(absPath, lines);

    GD.Print($"[SCENIC] Wrote {lines.Count} lines to {absPath}");
    foreach (string line in lines)
    {
      GD.Print("[SCENIC] " + line);
    }

    // This is not awaited, so _Ready returns first and the quit happens on a later frame.
    QuitAfterDelay();
  }

  private async void QuitAfterDelay()
  {
    await ToSignal(GetTree().CreateTimer(0.2f), SceneTreeTimer.SignalName.Timeout);
    GetTree().Quit();
  }
}
