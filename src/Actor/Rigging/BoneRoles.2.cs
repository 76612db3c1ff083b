namespace Zalteno.Core.Actor.Rigging;

/// <summary>
/// Bone-name vocabulary shared by anything that has to find limbs and joints in a
/// skeleton, whatever rig built it.
/// </summary>
/// <remarks>
/// <para>
/// Kept apart from <see cref="HumanoidClip"/> on purpose: that is one rig's contract
/// with Godot, this is a naming convention with many consumers and no Godot reference.
/// The pure call exists so the role logic can be tested without loading a model.
/// </para>
/// </remarks>
public static class BoneRoles
{
    /// <summary>
    /// Classify a bone by the shape of its name. Specific names are tested before
    /// general ones, so the order of these checks matters.
    /// </summary>
    public static BoneRole Of(string rawName, int childCount, bool hasParent, bool leaf)
    {
        // Normalised once: separators are noise, case is not a convention.
        string name = rawName.ToLowerInvariant().Replace("_", string.Empty).Replace(".", string.Empty);

        // Knee and elbow come before extremity and upper limb, because names such as "lowerleg" or
        // "forearm" would otherwise also match the more general checks.
        if (Contains(name, "lowerleg", "legslower", "shin", "calf", "knee", "leglower", "crus")) return BoneRole.Knee;
        if (Contains(name, "lowerarm", "forearm", "elbow", "armlower")) return BoneRole.Elbow;
        // Tail comes before extremity so that a tail bone whose name also holds an extremity word
        // is still counted as a tail.
        if (Contains(name, "tail")) return BoneRole.Tail;
        if (Contains(name, "hand", "foot", "toe", "wrist", "ankle", "hoof", "paw")) return BoneRole.Extremity;
        // Head is checked before neck, so a name containing both words resolves to Head.
        if (Contains(name, "head")) return BoneRole.Head;
        if (Contains(name, "neck")) return BoneRole.Neck;
        if (Contains(name, "upperleg", "thigh", "upperarm", "shoulder", "clavicle")) return BoneRole.UpperLimb;
        if (Contains(name, "hip", "pelvis", "spine", "chest", "torso", "abdomen")) return BoneRole.Torso;

        // Names that say nothing fall back to the shape: the root and any node
        // branching into three or more is trunk, a leaf is an extremity.
        if (childCount >= 3 || !hasParent) return BoneRole.Torso;
        // A bone with one or two children that has a parent and no telling name is Other unless it
        // is a leaf.
        return leaf ? BoneRole.Extremity : BoneRole.Other;
    }

    /// <summary>
    /// Matching is on substrings of the normalised name, so "lefthand2" still counts as a hand.
    /// </summary>
    private static bool Contains(string name, params string[] parts)
    {
        foreach (string part in parts)
            if (name.Contains(part)) return true;
        return false;
    }
}
