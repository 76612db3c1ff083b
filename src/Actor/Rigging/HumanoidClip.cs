using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Actor.Rigging;

/// <summary>
/// Brings a clip authored for another skeleton onto ours.
/// </summary>
public static class HumanoidClip
{
    /// <summary>The root bone of a humanoid skeleton.</summary>
    public const string RootBone = "Hips";

    /// <summary>
    /// Re-aims each track at the player skeleton and drops the ones it has no bone for,
    /// returning how many survived.
    /// </summary>
    public static int Retarget(Animation clip, Skeleton3D target, string skeletonPath, System.Collections.Generic.ICollection<string>? dropped = null)
    {
        int kept = 0;
        // Walks backwards because removing a track shifts the later indices down.
        for (int track = clip.GetTrackCount() - 1; track >= 0; track--)
        {
            NodePath path = clip.TrackGetPath(track);
            // The bone is the part after the colon. Tracks without one are dropped too.
            string bone = path.GetConcatenatedSubNames();
            if (bone.Length == 0 || target.FindBone(bone) < 0)
            {
                // With no bone name, the whole path is recorded instead.
                dropped?.Add(bone.Length > 0 ? bone : path.ToString());
                clip.RemoveTrack(track);
                continue;
            }
            // Every kept track ends up as skeletonPath:bone.
            NodePath wanted = new($"{skeletonPath}:{bone}");
            if (path != wanted)
            {
                clip.TrackSetPath(track, wanted);
            }
            kept++;
        }
        return kept;
    }

    public static readonly string[] SpineBones = ["Spine", "Chest", "UpperChest"];

    /// <summary>
    /// Blends each spine rotation key back toward our rest rotation, keeping only the
    /// given share of the clip's bend.
    /// </summary>
    public static void ScaleSpineBend(Animation clip, Skeleton3D target, float keep)
    {
        // keep 1 or more leaves the clip as is. keep 0 snaps to rest, and 0.5 lands halfway.
        if (keep >= 1f)
        {
            return;
        }
        for (int track = 0; track < clip.GetTrackCount(); track++)
        {
            // Only rotation tracks whose bone name exactly matches a SpineBones entry,
            // case-sensitively.
            if (clip.TrackGetType(track) != Animation.TrackType.Rotation3D
                || System.Array.IndexOf(SpineBones, clip.TrackGetPath(track).GetConcatenatedSubNames()) < 0)
            {
                continue;
            }
            // Expects the bone to exist in target, as Retarget leaves every remaining track.
            Quaternion level = target.GetBoneRest(target.FindBone(clip.TrackGetPath(track).GetConcatenatedSubNames())).Basis.GetRotationQuaternion();
            for (int key = 0; key < clip.TrackGetKeyCount(track); key++)
            {
                clip.TrackSetKeyValue(track, key, level.Slerp(clip.TrackGetKeyValue(track, key).AsQuaternion(), keep));
            }
        }
    }

    /// <summary>True when the skeleton has the humanoid root bone.</summary>
    public static bool IsHumanoid(Skeleton3D skeleton)
        => skeleton.FindBone(RootBone) >= 0;
}
