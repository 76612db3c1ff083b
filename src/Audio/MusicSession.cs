namespace Zalteno.Core.Audio;

using Zalteno.Core.App;
using Zalteno.Core.Net;

/// <summary>
/// The session's play mode and difficulty.
/// </summary>
public readonly record struct MusicSession(
    PlayMode Mode = PlayMode.PvE,
    Difficulty Difficulty = Difficulty.Easy)
{
    /// <summary>
    /// Same values as the parameter defaults. default(MusicSession) skips those and zeroes both
    /// fields.
    /// </summary>
    public static MusicSession Default => new(PlayMode.PvE, Difficulty.Easy);
}
