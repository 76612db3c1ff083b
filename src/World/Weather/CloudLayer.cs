using Godot;

namespace Zalteno.Core.World.Weather;

/// <summary>
/// The cloud cover over the world, added under the weather manager. The weather map's
/// channels are read from the local weather: how tall the cloud stands and how dark (wet)
/// it is.
/// </summary>
public partial class CloudLayer : Node
{
    /// <summary>
    /// How tall the cloud stands, 0..1: instability builds towers, full cover and heavy rain
    /// lift them further. Fair weather stays flat.
    /// </summary>
    public static float Towering(WeatherSample sample) =>
        Mathf.Clamp(0.6f * sample.Instability + 0.2f * sample.CloudCover
            + 0.2f * Mathf.SmoothStep(0f, 20f, sample.PrecipitationMmH), 0f, 1f);

    /// <summary>
    /// How much water the cloud holds, 0..1, which darkens its base: its opacity and the rain
    /// falling from it.
    /// </summary>
    public static float Wetness(WeatherSample sample) =>
        Mathf.Clamp(0.5f * sample.CloudOpacity + 0.5f * Mathf.SmoothStep(0f, 10f, sample.PrecipitationMmH), 0f, 1f);
}
