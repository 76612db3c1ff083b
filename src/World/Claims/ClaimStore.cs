/*
 * Loads and saves a world's land claims as one JSON object holding a format number and a claims
 * array, kept in the world's save directory. LoadFrom reads the file once into Restored and
 * remembers the directory. Save needs that directory, so a store made any other way has an empty
 * directory and Save returns false. Missing or mistyped fields read as zero or empty instead of
 * failing the load. A file that is not an object, or carries another format number, is set aside
 * and read as no claims.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.World.Claims;

/// <summary>
/// One claim as saved: where its totem stood, who owns it and who may build in it, its two battery
/// slots (null = empty) with the shared power stamp, and where its solar panel stood, if cabled.
/// A saved claim has no piece id; it is matched back to its rebuilt totem by position.
/// </summary>
public sealed record StoredClaim(
    Vector3 Position,
    float Radius,
    string OwnerId,
    string OwnerName,
    IReadOnlyList<PermittedEntry> Permitted,
    float?[] Batteries,
    double LastPowerUtc,
    Vector3? SolarPanelPos);

/// <summary>
/// Every land claim of a world, kept as a JSON file in the world's save directory.
/// </summary>
public sealed class ClaimStore
{
    /// <summary>
    /// Written under "format" and matched exactly on load.
    /// </summary>
    private const int Format = 0;
    private const string FileName = "claims.json";

    private readonly List<StoredClaim> _restored = new();
    private string _directory = string.Empty;

    /// <summary>The claims read by <see cref="LoadFrom"/>.</summary>
    public IReadOnlyList<StoredClaim> Restored => _restored;

    public static ClaimStore LoadFrom(string directory)
    {
        var store = new ClaimStore { _directory = directory };
        var path = directory + "/" + FileName;

        // No file means no claims, and that is not an error.
        if (!FileAccess.FileExists(path)) return store;

        // Text that does not parse to a JSON object goes to the set-aside branch below.
        var json = Json.ParseString(FileAccess.GetFileAsString(path));
        if (json.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"ClaimStore: {path} is not a claims file; ignoring it.");
            SafeFile.SetAside(path, nameof(ClaimStore));
            return store;
        }

        var root = json.AsGodotDictionary();
        // JSON numbers come back as floats, so the format is read as a double and cast; 0.0
        // becomes 0 and matches.
        if (!root.TryGetValue("format", out var format) || (int)format.AsDouble() != Format)
        {
            GD.PrintErr($"ClaimStore: {path} is not format {Format}; ignoring it.");
            SafeFile.SetAside(path, nameof(ClaimStore));
            return store;
        }

        // A missing or non-array "claims" gives an empty store and leaves the file where it is.
        if (!root.TryGetValue("claims", out var claims) || claims.VariantType != Variant.Type.Array) return store;
        foreach (var entry in claims.AsGodotArray())
        {
            // A non-object entry is skipped, so one bad entry does not drop the claims after it.
            if (entry.VariantType != Variant.Type.Dictionary) continue;
            var claim = entry.AsGodotDictionary();

            var permitted = new List<PermittedEntry>();
            if (claim.TryGetValue("permitted", out var list) && list.VariantType == Variant.Type.Array)
            {
                foreach (var p in list.AsGodotArray())
                {
                    if (p.VariantType != Variant.Type.Dictionary) continue;
                    var d = p.AsGodotDictionary();
                    permitted.Add(new PermittedEntry((int)Number(d, "slot"), Text(d, "id"), Text(d, "name")));
                }
            }

            // There are always exactly two slots. Extra saved entries are ignored and missing ones
            // stay null, so [0.5] loads as {0.5, null}; a JSON null also loads as an empty slot.
            var batteries = new float?[2];
            if (claim.TryGetValue("batteries", out var slots) && slots.VariantType == Variant.Type.Array)
            {
                var array = slots.AsGodotArray();
                for (int i = 0; i < batteries.Length && i < array.Count; i++)
                    batteries[i] = array[i].VariantType == Variant.Type.Nil ? null : (float)array[i].AsDouble();
            }

            // A solar position exists only when the claim holds a "solar" object.
            Vector3? solar = claim.TryGetValue("solar", out var s) && s.VariantType == Variant.Type.Dictionary
                ? PointOf(s.AsGodotDictionary())
                : null;

            // Position is read from x, y and z at the claim's top level, the same layout Save
            // writes.
            store._restored.Add(new StoredClaim(
                PointOf(claim),
                (float)Number(claim, "radius"),
                Text(claim, "owner"),
                Text(claim, "owner_name"),
                permitted,
                batteries,
                Number(claim, "last_power"),
                solar));
        }

        return store;
    }

    /// <summary>Write the claims, or remove the file when there are none.</summary>
    public bool Save(IEnumerable<StoredClaim> claims)
    {
        if (_directory.Length == 0) return false;
        var path = _directory + "/" + FileName;
        var all = claims.ToList();

        // With no claims the file is removed rather than written empty, so the next load finds no
        // file and starts with no claims.
        if (all.Count == 0)
        {
            if (FileAccess.FileExists(path))
            {
                DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
            }
            return true;
        }

        if (!UserPaths.Ensure(_directory)) return false;

        var array = new Godot.Collections.Array();
        foreach (var claim in all)
        {
            var permitted = new Godot.Collections.Array();
            foreach (var p in claim.Permitted)
                permitted.Add(new Godot.Collections.Dictionary { ["slot"] = p.SlotId, ["id"] = p.PlayerId, ["name"] = p.DisplayName });

            var batteries = new Godot.Collections.Array();
            // Null Batteries is saved as two empty slots, and an empty slot is written as a JSON
            // null, which LoadFrom reads back as null.
            foreach (var charge in claim.Batteries ?? new float?[2])
                batteries.Add(charge.HasValue ? Variant.From(charge.Value) : default);

            var entry = Point(claim.Position);
            entry["radius"] = claim.Radius;
            // A null owner is saved as an empty string.
            entry["owner"] = claim.OwnerId ?? string.Empty;
            entry["owner_name"] = claim.OwnerName ?? string.Empty;
            entry["permitted"] = permitted;
            entry["batteries"] = batteries;
            entry["last_power"] = claim.LastPowerUtc;
            if (claim.SolarPanelPos is Vector3 solar) entry["solar"] = Point(solar);
            array.Add(entry);
        }

        var root = new Godot.Collections.Dictionary { ["format"] = Format, ["claims"] = array };
        return SafeFile.WriteText(path, Json.Stringify(root), nameof(ClaimStore));
    }

    private static Godot.Collections.Dictionary Point(Vector3 at)
        => new() { ["x"] = at.X, ["y"] = at.Y, ["z"] = at.Z };

    private static Vector3 PointOf(Godot.Collections.Dictionary d)
        => new((float)Number(d, "x"), (float)Number(d, "y"), (float)Number(d, "z"));

    /// <summary>
    /// Only Float and Int values count; a missing key or a value of another type gives 0.0.
    /// </summary>
    private static double Number(Godot.Collections.Dictionary d, string key)
        => d.TryGetValue(key, out var v) && v.VariantType is Variant.Type.Float or Variant.Type.Int ? v.AsDouble() : 0.0;

    /// <summary>
    /// Any stored value is turned into text; a missing key gives an empty string.
    /// </summary>
    private static string Text(Godot.Collections.Dictionary d, string key)
        => d.TryGetValue(key, out var v) ? v.AsString() : string.Empty;
}
