using System.Diagnostics.CodeAnalysis;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Map;
using Zalteno.Core.World.Roots;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Client.Map;

public abstract partial class MapView
{
    /// <summary>Screen size of other players' markers, as a share of the local player's.</summary>
    private const float PeerMarkerScale = 0.8f;

    /// <summary>Screen size of a marker pinned to the map's rim, as a share of the local player's.</summary>
    protected const float EdgeMarkerScale = 0.75f;

    /// <summary>Hordes show only while a player is within this of them.</summary>
    private const float HordeShowRadius = 350f;

    /// <summary>The last biome name looked up, and the cell it was for.</summary>
    private string? _biomeName;

    /// <summary>
    /// A sentinel cell. Together with the null name, it forces the first call to look the biome up.
    /// </summary>
    private Vector2I _biomeCell = new(int.MinValue, int.MinValue);

    /// <summary>The biome's name, cached per 1 m cell so the plate's measuring pass has nothing to redo.</summary>
    protected string? BiomeNameAt(Vector2 world)
    {
        var runtime = WorldRuntime.Current;
        if (runtime is null)
            return null;
        // One-metre cells by flooring, so (3.7, −0.2) becomes (3, −1).
        var cell = new Vector2I(Mathf.FloorToInt(world.X), Mathf.FloorToInt(world.Y));
        if (cell != _biomeCell || _biomeName is null)
        {
            _biomeCell = cell;
            // Below height 0 the answer is "Ocean", whatever biome lies under the water.
            _biomeName = runtime.HeightAt((float)world.X, (float)world.Y) < 0f
                ? "Ocean"
                : runtime.BiomeAt((float)world.X, (float)world.Y).ToString();
        }
        return _biomeName;
    }

    /// <summary>Weather names as the 3D view words them.</summary>
    protected static string WeatherName(WeatherType type) => type switch
    {
        WeatherType.PartlyCloudy => "Partly cloudy",
        WeatherType.HeavyRain => "Heavy rain",
        WeatherType _ => type.ToString(),
    };

}
