using Godot;

namespace Zalteno.Core.Actor.Rigging;

/// <summary>
/// The bone-path contract for any clip that drives <c>HumanoidRig.tscn</c>.
/// </summary>
/// <remarks>
/// Imported motion carries animation NodePaths that name nothing in our rig.
/// <see cref="Retarget"/> points each resolvable track at the rig's skeleton, so the
/// contract is testable without rendering a frame.
/// <para>
/// If no track matches, this resolves nothing and the character silently keeps
/// whatever pose the skeleton was authored with. <b>Verify a drive by rotation
/// delta between two sampled frames</b> — a binary "is it bending" check passes
/// against the rest pose.
/// </para>
/// </remarks>
public static class HumanoidClip
{
    /// <summary>The bone that carries translation.</summary>
    public const string RootBone = "Hips";

    /// <summary>
    /// The spine column whose bend <see cref="ScaleSpineBend"/> scales.
    /// </summary>
    public static readonly string[] SpineBones = { "Spine", "Chest", "UpperChest" };

    /// <summary>
    /// Retarget every track onto <paramref name="target"/>, dropping what does not
    /// resolve.
    /// </summary>
    /// <returns>Tracks kept.</returns>
    public static int Retarget(Animation clip, Skeleton3D target, string skeletonPath, System.Collections.Generic.ICollection<string> dropped = null)
    {
        int kept = 0;
        // The loop walks backwards because RemoveTrack shifts the indices of later tracks; walking
        // forwards would skip the track after each one removed.
        for (int i = clip.GetTrackCount() - 1; i >= 0; i--)
        {
            NodePath from = clip.TrackGetPath(i);
            string name = from.GetConcatenatedSubNames();
            // A path without a bone subname, such as a plain node property track, is always
            // dropped.
            if (name.Length == 0 || target.FindBone(name) < 0)
            {
                // A dropped entry records the bone name, or the whole path when there is no
                // subname, so an empty string is never added.
                dropped?.Add(name.Length > 0 ? name : from.ToString());
                clip.RemoveTrack(i);
                continue;
            }
            // Only rewrite a path that differs.
            NodePath to = new(skeletonPath + ":" + name);
            if (from != to) clip.TrackSetPath(i, to);
            kept++;
        }
        return kept;
    }

    /// <summary>
    /// Keep <paramref name="keep"/> of an authored bend, slerped back toward the
    /// rest pose. Only the trunk is scaled.
    /// </summary>
    public static void ScaleSpineBend(Animation clip, Skeleton3D target, float keep)
    {
        // A keep of 1 or more leaves the clip as authored; 0 snaps each spine key back to the rest
        // rotation.
        if (keep >= 1f) return;
        for (int i = 0; i < clip.GetTrackCount(); i++)
        {
            if (clip.TrackGetType(i) != Animation.TrackType.Rotation3D) continue;
            // Only tracks whose subname exactly matches a spine bone are scaled, so every other
            // bone keeps its full motion.
            if (System.Array.IndexOf(SpineBones, clip.TrackGetPath(i).GetConcatenatedSubNames()) < 0) continue;
            int bone = target.FindBone(clip.TrackGetPath(i).GetConcatenatedSubNames());
            // Read the rest pose from the skeleton.
            Quaternion rest = target.GetBoneRest(bone).Basis.GetRotationQuaternion();
            for (int k = 0; k < clip.TrackGetKeyCount(i); k++)
            {
                Quaternion faced = clip.TrackGetKeyValue(i, k).AsQuaternion();
                // The slerp runs from rest toward the key, so keep 0.5 leaves half the authored
                // rotation away from rest.
                clip.TrackSetKeyValue(i, k, rest.Slerp(faced, keep));
            }
        }
    }

    /// <summary>A rig counts as humanoid if it carries this rig's pelvis.</summary>
    public static bool IsHumanoid(Skeleton3D skeleton) => skeleton.FindBone(RootBone) >= 0;
}
