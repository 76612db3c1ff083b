namespace Zalteno.Core.Audio;

/// <summary>
/// Reverb bus settings: room size, damping and wet level.
/// </summary>
public readonly record struct ReverbSettings(float RoomSize, float Damping, float Wet)
{
    /// <summary>
    /// Wet 0 silences the reverb, and Ease snaps a fading wet to exactly this 0.
    /// </summary>
    public static ReverbSettings Dry => new(0.2f, 0.5f, 0f);
}
