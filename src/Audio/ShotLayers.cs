using Godot;

namespace Zalteno.Core.Audio;

/// <summary>The distant tail of each gunshot. One shot is really two recordings: the live report the
/// firer's own ears get, and the long outdoor tail of the same shot. Which one you hear, and how
/// loud, is decided by range alone, handed across between the near end (60 m) and the far start (450 m).</summary>
public static class ShotLayers
{
    /// <summary>
    /// Handover is 0 at or below 60 m and 1 at or beyond 450 m, with a smooth ramp between.
    /// FarStart must stay above NearEnd or the band collapses.
    /// </summary>
    public const float NearEnd = 60f;
    public const float FarStart = 450f;
    public const float AudibleShare = 0.02f;

    /// <summary>The distant tail cue for a given report, or null when the report has no tail.</summary>
    public static SfxCue? FarOf(SfxCue shot) => shot switch
    {
        SfxCue.Gunshot => SfxCue.GunshotFar,
        // Longer arms carry further over open ground: rifle, shotgun and the hunting rifle share one
        // long tail; the townsman's revolver a smaller one.
        SfxCue.RifleShot or SfxCue.ShotgunShot or SfxCue.HuntingRifleShot => SfxCue.RifleShotFar,
        SfxCue.RevolverShot => SfxCue.GunshotFar,
        _ => null,
    };

    /// <summary>0 within the near distance (live report speaking alone), 1 at the far distance (distant tail
    /// alone). Inside the handover band both are faded inversely: the shot is ONE event, heard once, so
    /// the two layers splice over the band instead of stacking.</summary>
    public static float Handover(float distance) => Mathf.SmoothStep(NearEnd, FarStart, distance);

    /// <summary>Equal-power curves over the handover band: the live report falls to zero across it, the
    /// distant tail rises from it (cos / sin), so the walker hears both at near distance but never both
    /// at full strength, and the summed loudness stays roughly constant.</summary>
    public static float NearShare(float distance) => (float)Mathf.Cos(Handover(distance) * Mathf.Pi * 0.5f);

    /// <summary>
    /// At 255 m the band midpoint is t = (255 - 60) / 390 = 0.5, so Handover is 0.5. Both shares
    /// are then about 0.707, and their squares sum to 1 (equal power).
    /// </summary>
    public static float FarShare(float distance) => (float)Mathf.Sin(Handover(distance) * Mathf.Pi * 0.5f);

    /// <summary>A handover share as playback volume: linear amplitude to decibels.</summary>
    public static float Db(float share) => share <= 0.001f ? -60f : 20f * Mathf.Log(share) / Mathf.Log(10f);
}
