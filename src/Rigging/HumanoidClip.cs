using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Rigging;

/// <summary>
///     Makes a stock humanoid clip (a Hips-rooted rig) playable on the
///     target rig. Every track whose bone exists on the target skeleton is
///     repointed at that skeleton; every other track is dropped.
/// </summary>
public static class HumanoidClip
{
    /// <summary>The humanoid root bone name the foreign clips all share.</summary>
    public const string RootBone = "Hips";

    /// <summary>
    ///     Rewrites every track in <paramref name="clip" /> onto
    ///     <paramref name="target" />. Returns how many tracks survived.
    ///     Dropped track paths are appended to <paramref name="dropped" />
    ///     so callers can log them; pass null to ignore them.
    /// </summary>
    public static int Retarget(Animation clip, Skeleton3D target,
                               string skeletonPath,
                               ICollection<string>? dropped = null)
    {
        var kept = 0;

        // Tracks are walked from last to first so that removing one leaves the indices still to
        // visit unchanged.
        for (var track = clip.GetTrackCount() - 1; track >= 0; track--)
        {
            var path          = clip.TrackGetPath(track);
            var boneName      = path.GetConcatenatedSubNames();
            var hasBonePath   = boneName.Length > 0;
            var existsOnRig   = hasBonePath && target.FindBone(boneName) >= 0;

            // Tracks with no bone subname, or a bone the target lacks, are removed; the bone name
            // is reported if there is one, otherwise the whole path.
            if (!hasBonePath || !existsOnRig)
            {
                dropped?.Add(hasBonePath ? boneName : path.ToString());
                clip.RemoveTrack(track);
                continue;
            }

            // For example, skeletonPath "Rig/Skeleton3D" and bone "Spine" give
            // "Rig/Skeleton3D:Spine".
            var newPath = new NodePath(skeletonPath + ":" + boneName);
            // The path is only rewritten when it differs, so a clip already aimed at this skeleton
            // is left as it was.
            if (path != newPath) clip.TrackSetPath(track, newPath);
            kept++;
        }

        // This count covers only tracks that remain; after the call the clip holds exactly this
        // many tracks.
        return kept;
    }

    /// <summary>
    ///     True when the skeleton carries the shared humanoid root bone.
    /// </summary>
    public static bool IsHumanoid(Skeleton3D skeleton)
        => skeleton.FindBone(RootBone) >= 0;
}
