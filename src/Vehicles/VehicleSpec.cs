using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Gen.Features;
using GodotDictionary = Godot.Collections.Dictionary;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// The static data behind one vehicle: what kind she is, what she looks like,
/// her fuel, her health and what her repair costs, read from one JSON file per
/// vehicle in res://Data/Vehicles. A mod adds a vehicle by dropping its file in.
///
/// Immutable: what a vehicle is does not change while she exists.
/// </summary>
public sealed class VehicleSpec
{
    /// <summary>The folder that holds every vehicle file.</summary>
    public const string Folder = "res://Data/Vehicles";

    /// <summary>
    /// Filled on the first read of All and kept for the rest of the run; null until then.
    /// </summary>
    static Dictionary<string, VehicleSpec> _all;

    /// <summary>This vehicle's id, the one her file wrote.</summary>
    public required string Id { get; init; }

    /// <summary>Her name, on the screen.</summary>
    public required string Name { get; init; }

    /// <summary>What kind of vehicle she is; "helicopter" when her file names none.</summary>
    public required string Kind { get; init; }

    /// <summary>Whether she floats, which is true for a boat.</summary>
    public bool Floats => Kind == "boat";

    /// <summary>The model scene this vehicle wears.</summary>
    public required string Model { get; init; }

    /// <summary>The bitmap her map icon is, or "" for none.</summary>
    public string MapIcon { get; init; } = "";

    /// <summary>How much fuel a fill holds.</summary>
    public float FuelCapacity { get; init; } = 100f;

    /// <summary>What her tyres are made for.</summary>
    public string Tyres { get; init; } = "all_terrain";

    /// <summary>The name of the item that refuels her.</summary>
    public string FuelItem { get; init; } = "fuel_can";

    /// <summary>How much fuel one <see cref="FuelItem"/> puts in.</summary>
    public float FuelPerItem { get; init; } = 20f;

    /// <summary>Her health when she is built, and the most she can be.</summary>
    public float MaxHealth { get; init; } = 500f;

    /// <summary>The repairs in the order she takes them.</summary>
    public IReadOnlyList<RepairStage> Stages { get; init; } = Array.Empty<RepairStage>();

    /// <summary>The chance a landmark of each kind holds her wreck.</summary>
    public IReadOnlyDictionary<LandmarkKind, float> WreckChance { get; init; } = new Dictionary<LandmarkKind, float>();

    /// <summary>What is recovered from her wreck.</summary>
    public IReadOnlyList<RecipeIngredient> WreckDrops { get; init; } = Array.Empty<RecipeIngredient>();

    /// <summary>The named anchors an add-on mounts to.</summary>
    public IReadOnlyList<MountPoint> Mounts { get; init; } = Array.Empty<MountPoint>();

    /// <summary>Which site this vehicle belongs to; 0 when her file names none.</summary>
    public int SiteIndex { get; init; }

    /// <summary>The chance she lies on a beach; 0 when her file names none.</summary>
    public float BeachChance { get; init; }

    /// <summary>The repair stage's index in her order, by its id, or -1.</summary>
    public int StageIndex(string id)
    {
        // A plain scan in file order, so if two stages share an id, the first one wins.
        for (int index = 0; index < Stages.Count; index++)
            if (Stages[index].Id == id)
                return index;
        return -1;
    }

    /// <summary>Every vehicle, read from her folder on the first ask.</summary>
    public static IReadOnlyDictionary<string, VehicleSpec> All => _all ??= Load();

    /// <summary>Whether a vehicle with that id is written down.</summary>
    public static bool Has(string id) => All.ContainsKey(id);

    /// <summary>Her spec by id. Ask Has first.</summary>
    public static VehicleSpec Get(string id) => All[id];

    /// <summary>
    /// Files are read in the order GetFilesAt returns them. A later file with the same id replaces
    /// the earlier entry, so a mod file that reuses an id overrides that vehicle.
    /// </summary>
    static Dictionary<string, VehicleSpec> Load()
    {
        var all = new Dictionary<string, VehicleSpec>();
        // A missing folder gives an empty set, not an exception, so Has is false for every id.
        if (!DirAccess.DirExistsAbsolute(Folder))
        {
            GD.PrintErr($"VehicleSpec: {Folder} does not exist; no vehicles.");
            return all;
        }
        foreach (string file in DirAccess.GetFilesAt(Folder))
        {
            // An exported build may list a data file with ".remap" appended;
            // strip that suffix before opening it.
            string name = file.EndsWith(".remap") ? file[..^6] : file;
            // Only .json files count; any other file in the folder is skipped.
            if (!name.EndsWith(".json"))
                continue;
            VehicleSpec spec = Read(Folder + "/" + name);
            // Read returns null for a file that is not a JSON object. That file is logged and left
            // out, and the rest still load.
            if (spec != null)
                all[spec.Id] = spec;
        }
        return all;
    }

    static VehicleSpec Read(string path)
    {
        // Malformed JSON parses to a nil Variant, which fails the Dictionary check below.
        Variant data = Json.ParseString(FileAccess.GetFileAsString(path));
        if (data.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"VehicleSpec: {path} is not a JSON object.");
            return null;
        }
        GodotDictionary root = data.AsGodotDictionary();

        // Each optional section is read only when it is present with the expected JSON type. A
        // wrong type leaves that list empty instead of failing the file.
        var stages = new List<RepairStage>();
        if (root.TryGetValue("stages", out Variant stagesValue) && stagesValue.VariantType == Variant.Type.Array)
            foreach (Variant stage in stagesValue.AsGodotArray())
            {
                GodotDictionary one = stage.AsGodotDictionary();
                var cost = new List<RecipeIngredient>();
                if (one.TryGetValue("cost", out Variant costValue) && costValue.VariantType == Variant.Type.Dictionary)
                    foreach (KeyValuePair<Variant, Variant> pair in costValue.AsGodotDictionary())
                        cost.Add(new RecipeIngredient(pair.Key.AsString(), (int)pair.Value.AsDouble()));
                // Stages keep their file order, which is the order StageIndex reports.
                stages.Add(new(one["id"].AsString(), one["name"].AsString(), cost));
            }

        var drops = new List<RecipeIngredient>();
        if (root.TryGetValue("wreck_drops", out Variant dropsValue) && dropsValue.VariantType == Variant.Type.Dictionary)
            foreach (KeyValuePair<Variant, Variant> pair in dropsValue.AsGodotDictionary())
                drops.Add(new RecipeIngredient(pair.Key.AsString(), (int)pair.Value.AsDouble()));

        var wreck = new Dictionary<LandmarkKind, float>();
        if (root.TryGetValue("wrecks", out Variant wrecksValue) && wrecksValue.VariantType == Variant.Type.Dictionary)
            foreach (KeyValuePair<Variant, Variant> pair in wrecksValue.AsGodotDictionary())
                if (Enum.TryParse(pair.Key.AsString(), out LandmarkKind kind))
                    wreck[kind] = (float)pair.Value.AsDouble();

        var mounts = new List<MountPoint>();
        if (root.TryGetValue("mounts", out Variant mountsValue) && mountsValue.VariantType == Variant.Type.Array)
            foreach (Variant mount in mountsValue.AsGodotArray())
                if (mount.VariantType == Variant.Type.Dictionary)
                {
                    GodotDictionary one = mount.AsGodotDictionary();
                    // "operator" is optional and falls back to "". id, anchor and accepts have no
                    // fallback.
                    mounts.Add(new(one["id"].AsString(), one["anchor"].AsString(), one["accepts"].AsString(),
                        one.TryGetValue("operator", out Variant operatorValue) ? operatorValue.AsString() : ""));
                }

        // Missing optional fields get the same defaults as the property initialisers. For example,
        // a file without "kind" gives "helicopter", so Floats is false. id, name and model have no
        // default here.
        var spec = new VehicleSpec
        {
            Id = root["id"].AsString(),
            Name = root["name"].AsString(),
            Kind = root.TryGetValue("kind", out Variant kindValue) ? kindValue.AsString() : "helicopter",
            Model = root["model"].AsString(),
            MapIcon = root.TryGetValue("map_icon", out Variant mapIconValue) ? mapIconValue.AsString() : "",
            FuelCapacity = root.TryGetValue("fuel_capacity", out Variant fuelCapacityValue) ? (float)fuelCapacityValue.AsDouble() : 100f,
            Tyres = root.TryGetValue("tyres", out Variant tyresValue) ? tyresValue.AsString() : "all_terrain",
            FuelItem = root.TryGetValue("fuel_item", out Variant fuelItemValue) ? fuelItemValue.AsString() : "fuel_can",
            FuelPerItem = root.TryGetValue("fuel_per_item", out Variant fuelPerItemValue) ? (float)fuelPerItemValue.AsDouble() : 20f,
            MaxHealth = root.TryGetValue("max_health", out Variant maxHealthValue) ? (float)maxHealthValue.AsDouble() : 500f,
            Stages = stages,
            Mounts = mounts,
            WreckChance = wreck,
            WreckDrops = drops,
            SiteIndex = root.TryGetValue("site_index", out Variant siteIndexValue) ? (int)siteIndexValue.AsDouble() : 0,
            BeachChance = root.TryGetValue("beach_chance", out Variant beachChanceValue) ? (float)beachChanceValue.AsDouble() : 0f,
        };
        return spec;
    }
}
