/*
 * Loads vehicle definitions from the JSON files in a resource folder on first use and keeps them
 * in a static table keyed by id, with alias lookup so ids from older saves resolve to a current
 * definition. VehicleRecord tracks one vehicle's repair progress as a stage index plus
 * per-ingredient delivered counts that line up with the current stage's cost list, and moves
 * between stages through TryAdvance and KnockBackTo. Records serialize two ways: a positional
 * Godot array (ToArray, FromArray, Apply) and a keyed JSON dictionary (ToJson, FromJson).
 * VehicleStore reads and writes one world's vehicles.json, holding records and destroyed wreck ids
 * that Capture replaces before Save writes them out.
 */
using Godot;
using GFn = Godot.FileAccess;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalteno.Core.Vehicles;

/// <summary>Where a vehicle has been repaired to.</summary>
public sealed record RepairStage(string Id, string Name, IReadOnlyList<Items.RecipeIngredient> Cost);

/// <summary>
/// A JSON definition of a recoverable vehicle: its repair ladder, where its model lives,
/// and how it behaves before you've fixed it.
/// </summary>
public sealed class VehicleSpec
{
    public const string Folder = "res://Data/Vehicles";

    public required string Id { get; init; }
    public required string Name { get; init; }

    /// <summary>
    /// What the thing is. "helicopter" takes off from the ground; "boat" floats.
    /// </summary>
    public required string Kind { get; init; }

    /// <summary>
    /// The comparison is exact and case-sensitive, so a kind of "Boat" does not float.
    /// </summary>
    public bool Floats => Kind == "boat";

    /// <summary>The scene it's built from.</summary>
    public required string Model { get; init; }

    public string MapIcon { get; init; } = "";

    /// <summary>How much it will hold.</summary>
    public float FuelCapacity { get; init; } = 100f;

    /// <summary>What fuels it, and how much each one gives it back.</summary>
    public string FuelItem { get; init; } = "fuel_can";
    public float FuelPerItem { get; init; } = 20f;

    public float MaxHealth { get; init; } = 500f;

    /// <summary>In order, each with its shopping list.</summary>
    public IReadOnlyList<RepairStage> Stages { get; init; } = Array.Empty<RepairStage>();

    /// <summary>Where it's found: landmark kind → chance.</summary>
    public IReadOnlyDictionary<World.Gen.Features.LandmarkKind, float> WreckChance { get; init; }
        = new Dictionary<World.Gen.Features.LandmarkKind, float>();

    /// <summary>What's left in it, as loot.</summary>
    public IReadOnlyList<Items.RecipeIngredient> WreckDrops { get; init; } = Array.Empty<Items.RecipeIngredient>();

    public int SiteIndex { get; init; }

    public float BeachChance { get; init; }

    /// <summary>Other ids this definition answers to: saved worlds, mostly, and what used to be.</summary>
    public IReadOnlyList<string> Aliases { get; init; } = Array.Empty<string>();

    /// <summary>Which stage a stage id is, or -1 if the spec doesn't have it.</summary>
    public int StageIndex(string id)
    {
        // A linear scan that returns the first match, so if two stages share an id the later one
        // is never found.
        for (int i = 0; i < Stages.Count; i++)
            if (Stages[i].Id == id)
                return i;
        return -1;
    }

    private static Dictionary<string, VehicleSpec> _all;

    /// <summary>
    /// The first call to All, Has, Get or Canonical runs Load, and the table is then cached for the
    /// life of the process, so files added afterwards are not picked up.
    /// </summary>
    public static IReadOnlyDictionary<string, VehicleSpec> All => _all ??= Load();

    public static bool Has(string id) => All.ContainsKey(Canonical(id));

    /// <summary>
    /// Throws if the id is neither a known id nor an alias; callers that are unsure should check
    /// Has first.
    /// </summary>
    public static VehicleSpec Get(string id) => All[Canonical(id)];

    /// <summary>A saved world is asked for either name: what it called the machine then,
    /// or what it calls it now.</summary>
    public static string Canonical(string id)
    {
        // An exact id wins over any alias, and an unknown id comes back unchanged, so Has and Get
        // still fail on it.
        if (All.ContainsKey(id)) return id;
        foreach (var spec in All.Values)
            if (spec.Aliases.Contains(id))
                return spec.Id;
        return id;
    }

    private static Dictionary<string, VehicleSpec> Load()
    {
        var common = new Dictionary<string, VehicleSpec>();
        if (!Godot.DirAccess.DirExistsAbsolute(Folder))
        {
            Godot.GD.PrintErr($"VehicleSpec: {Folder} does not exist; no vehicles.");
            return common;
        }
        foreach (var file in Godot.DirAccess.GetFilesAt(Folder))
        {
            // Strips a trailing ".remap" so both kinds of listing give the same path, e.g.
            // "heli.json.remap" becomes "heli.json"; files that are not JSON are skipped.
            var name = file.EndsWith(".remap") ? file[..^6] : file;
            if (name.EndsWith(".json"))
            {
                var spec = Read($"{Folder}/{name}");
                // If two files declare the same id, the one listed later replaces the earlier.
                if (spec is not null) common[spec.Id] = spec;
            }
        }
        return common;
    }

    private static VehicleSpec Read(string path)
    {
        // Anything that does not parse to a JSON object, including an empty or broken file, is
        // reported and skipped rather than stopping the load.
        var value = Json.ParseString(GFn.GetFileAsString(path));
        if (value.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"VehicleSpec: {path} is not a JSON object.");
            return null;
        }
        var d = value.AsGodotDictionary();

        var stages = new List<RepairStage>();
        // A missing or non-array "stages" leaves the ladder empty, and a record of such a spec
        // counts as repaired from stage 0.
        if (d.TryGetValue("stages", out var s) && s.VariantType == Variant.Type.Array)
            foreach (var v in s.AsGodotArray())
            {
                var so = v.AsGodotDictionary();
                var cost = new List<Items.RecipeIngredient>();
                if (so.TryGetValue("cost", out var cv) && cv.VariantType == Variant.Type.Dictionary)
                    foreach (var (k, vv) in cv.AsGodotDictionary())
                        cost.Add(new Items.RecipeIngredient(k.AsString(), (int)vv.AsDouble()));
                stages.Add(new RepairStage(so["id"].AsString(), so["name"].AsString(), cost));
            }

        var drops = new List<Items.RecipeIngredient>();
        if (d.TryGetValue("wreck_drops", out var wd) && wd.VariantType == Variant.Type.Dictionary)
            foreach (var (k, vv) in wd.AsGodotDictionary())
                drops.Add(new Items.RecipeIngredient(k.AsString(), (int)vv.AsDouble()));

        var chance = new Dictionary<World.Gen.Features.LandmarkKind, float>();
        if (d.TryGetValue("wrecks", out var wv) && wv.VariantType == Variant.Type.Dictionary)
            foreach (var (k, vv) in wv.AsGodotDictionary())
                if (Enum.TryParse<World.Gen.Features.LandmarkKind>(k.AsString(), out var kind))
                    chance[kind] = (float)vv.AsDouble();

        // "id", "name" and "model" are read directly, while every other field falls back to the
        // same default as its property initializer.
        return new VehicleSpec
        {
            Id = d["id"].AsString(),
            Name = d["name"].AsString(),
            Kind = d.TryGetValue("kind", out var k2) ? k2.AsString() : "helicopter",
            Model = d["model"].AsString(),
            MapIcon = d.TryGetValue("map_icon", out var im) ? im.AsString() : "",
            FuelCapacity = d.TryGetValue("fuel_capacity", out var fc) ? (float)fc.AsDouble() : 100,
            FuelItem = d.TryGetValue("fuel_item", out var fi) ? fi.AsString() : "fuel_can",
            FuelPerItem = d.TryGetValue("fuel_per_item", out var fp) ? (float)fp.AsDouble() : 20,
            MaxHealth = d.TryGetValue("max_health", out var mh) ? (float)mh.AsDouble() : 500,
            Stages = stages,
            WreckChance = chance,
            WreckDrops = drops,
            SiteIndex = d.TryGetValue("site_index", out var si) ? (int)si.AsDouble() : 0,
            BeachChance = d.TryGetValue("beach_chance", out var bc) ? (float)bc.AsDouble() : 0,
            Aliases = d.TryGetValue("aliases", out var a) && a.VariantType == Variant.Type.Array
                ? a.AsGodotArray().Select(v => v.AsString()).ToList()
                : new List<string>(),
        };
    }
}

/// <summary>
/// One recoverable vehicle in the world: found as a <see cref="VehicleSpec"/> wreck
/// and brought back to life stage by stage.
/// </summary>
public sealed class VehicleRecord
{
    public required long Id { get; init; }
    public required string SpecId { get; init; }
    public Vector3 Position { get; set; }
    public Quaternion Rotation { get; set; } = Quaternion.Identity;

    /// <summary>0 is a blackened frame; the last is a machine again.</summary>
    public int Stage { get; set; }
    /// <summary>
    /// Parallel to the current stage's Cost list: entry i counts what has been handed in toward
    /// Cost[i].
    /// </summary>
    public int[] Delivered { get; set; } = Array.Empty<int>();

    public float Fuel { get; set; }
    /// <summary>
    /// A fraction of the spec's MaxHealth rather than hit points; 0.5 on a 500 spec gives a
    /// CurrentHealth of 250.
    /// </summary>
    public float Health { get; set; } = 1f;

    public bool Seeded { get; set; }

    public bool Anchored { get; set; }

    public int Lift { get; set; }

    /// <summary>
    /// NaN means unset. ToJson writes it as -1 and FromJson turns any negative value back into NaN;
    /// the positional array does not carry it.
    /// </summary>
    public double Since { get; set; } = double.NaN;

    public VehicleSpec Spec => VehicleSpec.Get(SpecId);

    public float MaxHealth => Spec.MaxHealth;
    public float CurrentHealth => Health * MaxHealth;
    /// <summary>
    /// Stage equal to the number of stages means fully repaired; with three stages, Stage 3 is
    /// repaired and CurrentStage is null.
    /// </summary>
    public bool IsRepaired => Stage >= Spec.Stages.Count;
    public RepairStage CurrentStage => IsRepaired ? null : Spec.Stages[Stage];

    /// <summary>Whether a stage has been done. A stage the spec doesn't have counts as done.</summary>
    public bool Has(string stageId)
    {
        int i = Spec.StageIndex(stageId);
        // A stage is done only once Stage has moved past it: stage index 1 is done when Stage is 2
        // or more.
        return i < 0 || Stage > i;
    }

    /// <summary>How many of a current-stage ingredient the player still owes.</summary>
    public int Owed(int ingredient)
    {
        var s = CurrentStage;
        if (s is null || ingredient < 0 || ingredient >= s.Cost.Count) return 0;
        // A Delivered array shorter than the cost list counts the missing entries as zero, and
        // over-delivery clamps the debt at 0 instead of going negative.
        int delivered = ingredient < Delivered.Length ? Delivered[ingredient] : 0;
        return Math.Max(0, s.Cost[ingredient].Count - delivered);
    }

    /// <summary>Moves to the next stage once every ingredient is delivered. Report completion.</summary>
    public bool TryAdvance()
    {
        var s = CurrentStage;
        if (s is null) return false;
        // A stage with an empty cost list advances on the first call.
        for (int i = 0; i < s.Cost.Count; i++)
            if (Owed(i) > 0) return false;
        Stage++;
        var next = CurrentStage;
        // Progress is reset to zeros sized for the new stage, so Owed never reads counts left from
        // the stage just finished.
        Delivered = next is null ? Array.Empty<int>() : new int[next.Cost.Count];
        return true;
    }

    /// <summary>Knocked back to a stage, with nothing delivered toward the next one.</summary>
    public void KnockBackTo(int stage)
    {
        // Out-of-range stages are clamped, e.g. 7 on a three-stage spec becomes 3, which is
        // repaired, and -2 becomes 0.
        Stage = Math.Clamp(stage, 0, Spec.Stages.Count);
        var s = CurrentStage;
        Delivered = s is null ? Array.Empty<int>() : new int[s.Cost.Count];
    }

    /// <summary>
    /// FromArray and Apply read these entries back by position, so the order here and the indices
    /// there must change together.
    /// </summary>
    public Godot.Collections.Array ToArray() =>
    [
        Id.ToString(), SpecId, Position, Rotation, Stage,
        new Godot.Collections.Array(Array.ConvertAll(Delivered, v => Variant.From(v))),
        Fuel, Health, Seeded, Anchored, Lift,
    ];

    public static VehicleRecord FromArray(Godot.Collections.Array a)
    {
        // Nine entries, through Seeded, are the minimum; the anchored and lift entries at the end
        // are optional.
        if (a.Count < 9 || !long.TryParse(a[0].AsString(), out var vid) || !VehicleSpec.Has(a[1].AsString()))
            return null;
        // Canonical maps an alias from an older save onto the current spec id.
        var v = new VehicleRecord { Id = vid, SpecId = VehicleSpec.Canonical(a[1].AsString()) };
        v.Apply(a);
        return v;
    }

    /// <summary>Puts saved values onto this record. The id stays.</summary>
    public void Apply(Godot.Collections.Array a)
    {
        Position = (Vector3)a[2];
        Rotation = (Quaternion)a[3];
        Stage = (int)a[4];
        var delivered = (Godot.Collections.Array)a[5];
        Delivered = new int[delivered.Count];
        for (int i = 0; i < delivered.Count; i++) Delivered[i] = (int)delivered[i];
        // Numbers come back as double in a Variant, so they are unboxed as double before narrowing
        // to float.
        Fuel = (float)(double)a[6];
        Health = (float)(double)a[7];
        Seeded = (bool)a[8];
        // Shorter arrays leave Anchored false and Lift 0.
        Anchored = a.Count > 9 && (bool)a[9];
        Lift = a.Count > 10 ? (int)a[10] : 0;
    }

    public Godot.Collections.Dictionary ToJson()
    {
        var d = new Godot.Collections.Array();
        foreach (var delivered in Delivered) d.Add(delivered);
        return new Godot.Collections.Dictionary
        {
            ["id"] = Id.ToString(),
            ["spec"] = SpecId,
            ["pos"] = new Godot.Collections.Array { Position.X, Position.Y, Position.Z },
            ["rot"] = new Godot.Collections.Array { Rotation.X, Rotation.Y, Rotation.Z, Rotation.W },
            ["stage"] = Stage,
            ["delivered"] = d,
            ["fuel"] = Fuel,
            ["health"] = Health,
            ["seeded"] = Seeded,
            ["anchored"] = Anchored,
            ["lift"] = Lift,
            ["since"] = double.IsNaN(Since) ? -1.0 : Since,
        };
    }

    public static VehicleRecord FromJson(Godot.Collections.Dictionary d)
    {
        // A record with no parsable id, or whose spec is unknown by both id and alias, is dropped
        // as a whole.
        if (!d.TryGetValue("id", out var idv) || !long.TryParse(idv.AsString(), out var id)
            || !d.TryGetValue("spec", out var sp) || !VehicleSpec.Has(sp.AsString()))
            return null;
        var p = d["pos"].AsGodotArray();
        var q = d["rot"].AsGodotArray();
        var v = new VehicleRecord
        {
            Id = id,
            SpecId = VehicleSpec.Canonical(sp.AsString()),
            Position = new Vector3((float)p[0].AsDouble(), (float)p[1].AsDouble(), (float)p[2].AsDouble()),
            Rotation = new Quaternion(
                (float)q[0].AsDouble(), (float)q[1].AsDouble(), (float)q[2].AsDouble(), (float)q[3].AsDouble()).Normalized(),
            Stage = (int)d["stage"].AsDouble(),
            Fuel = (float)d["fuel"].AsDouble(),
            Health = (float)d["health"].AsDouble(),
            Seeded = d.TryGetValue("seeded", out var se) && se.AsBool(),
            Anchored = d.TryGetValue("anchored", out var an) && an.AsBool(),
            Lift = d.TryGetValue("lift", out var li) ? (int)li.AsDouble() : 0,
            Since = d.TryGetValue("since", out var su) && su.AsDouble() >= 0 ? su.AsDouble() : double.NaN,
        };
        var del = d.TryGetValue("delivered", out var dv) ? dv.AsGodotArray() : new Godot.Collections.Array();
        v.Delivered = new int[del.Count];
        for (int i = 0; i < del.Count; i++) v.Delivered[i] = (int)del[i].AsDouble();
        // If the saved stage is past the end of the ladder, or the delivered counts no longer
        // match the current stage's ingredients (say the spec now lists four and the save had
        // three), progress toward that stage is discarded and the stage is clamped.
        if (v.Stage > v.Spec.Stages.Count || v.Delivered.Length != (v.CurrentStage?.Cost.Count ?? 0))
            v.KnockBackTo(v.Stage);
        return v;
    }
}

/// <summary>
/// All vehicles in one world, and which wrecks have already been destroyed,
/// written to <c>vehicles.json</c> in the world's directory.
/// </summary>
public sealed class VehicleStore
{
    /// <summary>
    /// Only this exact format number is read; any other version leaves the store empty after a
    /// message.
    /// </summary>
    private const int Format = 1;
    private const string FileName = "vehicles.json";

    private readonly List<VehicleRecord> _records = new();
    private readonly HashSet<long> _destroyed = new();
    /// <summary>
    /// Stays empty unless LoadFrom sets it, and Save refuses to write while it is empty.
    /// </summary>
    private string _directory = string.Empty;

    public IReadOnlyList<VehicleRecord> Records => _records;
    public IReadOnlySet<long> Destroyed => _destroyed;

    public static VehicleStore LoadFrom(string directory)
    {
        var store = new VehicleStore { _directory = directory };
        string path = $"{directory}/{FileName}";
        // With no file yet, an empty store is still bound to the directory, so the first Save
        // creates the file.
        if (!GFn.FileExists(path))
            return store;

        var value = Json.ParseString(GFn.GetFileAsString(path));
        if (value.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"VehicleStore: {path} is not a vehicle file; ignoring it.");
            return store;
        }

        var d = value.AsGodotDictionary();
        if (!d.TryGetValue("format", out var f) || (int)f.AsDouble() != Format)
        {
            GD.PrintErr($"VehicleStore: {path} is not format {Format}; ignoring it.");
            return store;
        }

        // Entries that are not objects, or that FromJson rejects, are skipped one at a time
        // without stopping the rest.
        if (d.TryGetValue("vehicles", out var v) && v.VariantType == Variant.Type.Array)
            foreach (var entry in v.AsGodotArray())
                if (entry.VariantType == Variant.Type.Dictionary)
                {
                    var vehicle = VehicleRecord.FromJson(entry.AsGodotDictionary());
                    if (vehicle is not null) store._records.Add(vehicle);
                }

        if (d.TryGetValue("destroyed", out var dv) && dv.VariantType == Variant.Type.Array)
            foreach (var id in dv.AsGodotArray())
                if (long.TryParse(id.AsString(), out var l))
                    store._destroyed.Add(l);

        return store;
    }

    /// <summary>Replaces the list with the current state of the near sphere.</summary>
    public void Capture(IEnumerable<VehicleRecord> records,
        IEnumerable<long> destroyed = null)
    {
        // The record list is replaced outright, so anything not passed in is lost on the next
        // Save.
        _records.Clear();
        _records.AddRange(records);
        // A null set leaves the destroyed ids untouched, while an empty sequence clears them.
        if (destroyed is not null)
        {
            _destroyed.Clear();
            foreach (long id in destroyed) _destroyed.Add(id);
        }
    }

    /// <returns>Whether the file is now up to date.</returns>
    public bool Save()
    {
        // Returns false without writing when the store has no directory or App.UserPaths.Ensure
        // reports failure for it.
        if (_directory.Length == 0 || !App.UserPaths.Ensure(_directory))
            return false;

        var vehicles = new Godot.Collections.Array();
        foreach (var v in _records)
            vehicles.Add(v.ToJson());

        var destroyed = new Godot.Collections.Array();
        foreach (long id in _destroyed)
            destroyed.Add(id.ToString());

        string path = $"{_directory}/{FileName}";
        // Write mode truncates any existing file, and the using declaration closes it when the
        // method returns.
        using var file = GFn.Open(path, global::Godot.FileAccess.ModeFlags.Write);
        if (file is null)
        {
            GD.PrintErr($"VehicleStore: cannot write {path}.");
            return false;
        }

        // The whole file is rewritten each time with tab indentation; "format" lets LoadFrom
        // reject files from another layout.
        file.StoreString(Json.Stringify(new Godot.Collections.Dictionary
        {
            ["format"] = Format,
            ["vehicles"] = vehicles,
            ["destroyed"] = destroyed,
        }, "\t"));
        return true;
    }
}

/// <summary>
/// Where a wreck of a given spec is placed, with its heading given as a single yaw angle.
/// </summary>
public readonly record struct WreckPlacement(long Id, string SpecId, Vector3 Position, float Yaw);
