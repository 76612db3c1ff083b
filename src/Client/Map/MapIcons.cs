using Godot;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Client.Map;

/// <summary>
/// The SVG icons both maps draw, loaded once by name from
/// <c>res://Assets/UI/MapIcons</c> and cached, misses included.
/// </summary>
public static class MapIcons
{
    private const string Folder = "res://Assets/UI/MapIcons";

    private static readonly System.Collections.Generic.Dictionary<string, Texture2D?> Cache = new();

    public const string Wreck = "wreck";
    public const string Monolith = "monolith";
    public const string Horde = "horde";
    public const string Ping = "ping";

    /// <summary>Drops the cached icons, so the textures are freed on quitting.</summary>
    public static void Clear() => Cache.Clear();

    public static Texture2D? Get(string name)
    {
        // A cached null is returned here too, so a missing icon is looked up and reported once,
        // not every frame.
        if (Cache.TryGetValue(name, out Texture2D? tex)) return tex;

        string path = $"{Folder}/{name}.svg";
        // Checking Exists first keeps Load from raising its own error for a missing file.
        tex = ResourceLoader.Exists(path) ? ResourceLoader.Load<Texture2D>(path, null, ResourceLoader.CacheMode.Reuse) : null;
        if (tex == null) GD.PrintErr($"MapIcons: no icon {path}");
        Cache[name] = tex;
        return tex;
    }

    /// <summary>
    /// Any kind not listed, including future ones, falls back to the homestead icon.
    /// </summary>
    public static Texture2D? ForSettlement(SettlementKind kind) => kind switch
    {
        SettlementKind.Capital => Get("settlement_capital"),
        SettlementKind.City => Get("settlement_city"),
        SettlementKind.Village => Get("settlement_village"),
        _ => Get("settlement_homestead"),
    };

    /// <summary>The spec's own map icon, or else one picked by its kind.</summary>
    public static Texture2D? ForVehicle(VehicleSpec spec)
    {
        // An empty MapIcon means unset; unknown kinds draw as a car.
        string icon = spec.MapIcon.Length > 0 ? spec.MapIcon : spec.Kind switch
        {
            "helicopter" => "heli_small",
            "boat" => "boat_small",
            "craft" => "ufo_small",
            _ => "car",
        };
        return Get(icon);
    }
}
