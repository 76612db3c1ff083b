using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;

namespace Zalteno.Core.World.Roots;

/// <summary>What an Alcove holds, drawn deterministically from <c>res://Data/AlcoveLoot.json</c>.</summary>
public static class AlcoveLoot
{
    /// <summary>
    /// A row without "item" throws in Parse, and Load then drops the whole file for the scrap
    /// fallback below.
    /// </summary>
    public const string Path = "res://Data/AlcoveLoot.json";

    /// <summary>The spawns drop this fraction of the way from the Alcove's centre.</summary>
    public const float DropHeight = 0.35f;

    private static Table _table;
    public static Table Data => _table ??= Load();

    public static Table Load()
    {
        if (FileAccess.FileExists(Path))
        {
            try
            {
                return Parse(FileAccess.GetFileAsString(Path));
            }
            catch (Exception e)
            {
                GD.PrintErr($"[alcoves] {Path} could not be read ({e.Message}); alcoves hold scrap only.");
            }
        }

        // With a single entry, Roll caps the stacks at 1, so the room holds one stack of 2 to 5
        // scrap metal.
        return new Table(1, 2, 0, [new Entry("scrap_metal", 1, 2, 5)]);
    }

    /// <summary>One row of the table: which item, how likely relative to the others, the size of the
    /// stack it comes as.</summary>
    public sealed record Entry(string Item, int Weight, int Min, int Max);

    /// <summary>
    /// How busy an Alcove is, how deep it gets with the depth, and what it can hold.
    /// <c>DepthBonus</c> adds stacks once the run has deepened — a room of the deep rounds holds more.
    /// </summary>
    public sealed record Table(int StacksMin, int StacksMax,
        int DepthBonus, IReadOnlyList<Entry> Entries);

    public static Table Parse(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;

        int stacksMin = root.TryGetProperty("stacks_min", out JsonElement lo) ? lo.GetInt32() : 2;
        int stacksMax = root.TryGetProperty("stacks_max", out JsonElement hi) ? hi.GetInt32() : 3;
        int depthBonus = root.TryGetProperty("depth_bonus", out JsonElement db) ? db.GetInt32() : 0;

        var entries = new List<Entry>();
        if (root.TryGetProperty("table", out JsonElement rows) && rows.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement row in rows.EnumerateArray())
            {
                string item = row.GetProperty("item").GetString() ?? "";
                int weight = row.TryGetProperty("weight", out JsonElement w) ? w.GetInt32() : 1;
                int min = row.TryGetProperty("min", out JsonElement mn) ? mn.GetInt32() : 1;
                int max = row.TryGetProperty("max", out JsonElement mx) ? mx.GetInt32() : min;
                // Rows with no item, or a weight or min of zero or less, are skipped. Every kept
                // weight is positive, so the weighted pick in Roll always stops inside the pool.
                if (item.Length > 0 && weight > 0 && min > 0)
                {
                    entries.Add(new Entry(item, weight, min, Math.Max(min, max)));
                }
            }
        }

        // StacksMin is at least 1 and StacksMax at least StacksMin, so the draw range in Roll is
        // never empty.
        return new Table(Math.Max(1, stacksMin), Math.Max(Math.Max(1, stacksMin), stacksMax),
            Math.Max(0, depthBonus), entries);
    }

    /// <summary>
    /// What an Alcove holds — the same on every branch, for every runner.
    /// <paramref name="depth"/> counts the branches cut so far.
    /// </summary>
    public static List<(string Item, int Count)> Roll(Table table, int worldSeed, int slot, int depth)
    {
        var rng = new Random(worldSeed * 73856093 ^ slot * 19349663 ^ depth * 83492791 ^ 269326);
        var drops = new List<(string, int)>();
        if (table.Entries.Count == 0) return drops;

        // The bonus is added once for any depth past zero. It does not grow with further depth.
        int stacks = rng.Next(table.StacksMin, table.StacksMax + 1) +
                     (depth > 0 ? table.DepthBonus : 0);
        // Stacks are drawn without replacement, so there can be no more stacks than entries.
        stacks = Math.Min(stacks, table.Entries.Count);

        var pool = new List<Entry>(table.Entries);
        for (int i = 0; i < stacks; i++)
        {
            int total = 0;
            foreach (Entry e in pool) total += e.Weight;
            // The walk subtracts weights until the pick falls inside one. With weights 3 and 1,
            // picks 0 to 2 land on the first entry and 3 on the second.
            int pick = rng.Next(total);
            int j = 0;
            while (pick >= pool[j].Weight) pick -= pool[j++].Weight;
            Entry entry = pool[j];
            pool.RemoveAt(j);
            drops.Add((entry.Item, rng.Next(entry.Min, entry.Max + 1)));
        }

        return drops;
    }

    /// <summary>Where an Alcove's spawns sit — kept well inside the cave.</summary>
    public static List<Vector2> Places(DungeonLayout layout, DungeonRoom alcove, int count)
    {
        var places = new List<Vector2>(count);
        // A room of radius 4 gives 1.4. Tiny or huge rooms stay within 0.8 to 2.2.
        float radius = Mathf.Clamp(alcove.Radius * DropHeight, 0.8f, 2.2f);
        for (int i = 0; i < count; i++)
        {
            float angle = (float)(2.0 * Math.PI * i / Math.Max(1, count)) + 0.4f;
            Vector2 place = alcove.Centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) *
                            (count == 1 ? 0f : radius);
            // A spot that is not open falls back to the centre, so several spawns may share it. A
            // single spawn always sits at the centre.
            places.Add(layout.IsOpen((float)place.X, (float)place.Y) ? place : alcove.Centre);
        }

        return places;
    }
}
