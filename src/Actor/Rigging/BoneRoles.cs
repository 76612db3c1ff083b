/*
 * Assigns a bone a BoneRole by matching fragments of its normalised name in a fixed priority
 * order. Only when no fragment matches does it fall back on tree shape: a root bone or one with
 * three or more children counts as torso, a leaf as an extremity, and anything else as Other.
 */
using System;
using Godot;

namespace Zalteno.Core.Actor.Rigging;

/// <summary>
/// Assigns a bone its role from its name, falling back on its place in the tree.
/// </summary>
public static class BoneRoles
{
    public static BoneRole Of(string rawName, int childCount, bool hasParent, bool leaf)
    {
        // Lower-casing and stripping underscores and dots lets "Lower_Leg.L" match "lowerleg".
        string name = rawName.ToLowerInvariant().Replace("_", string.Empty).Replace(".", string.Empty);
        // The first match wins, so "forearm_hand" holds fragments of two roles and gets the
        // earlier one, Elbow.
        if (Contains(name, "lowerleg", "legslower", "shin", "calf", "knee", "leglower", "crus"))
        {
            return BoneRole.Knee;
        }
        if (Contains(name, "lowerarm", "forearm", "elbow", "armlower"))
        {
            return BoneRole.Elbow;
        }
        if (Contains(name, "tail"))
        {
            return BoneRole.Tail;
        }
        if (Contains(name, "hand", "foot", "toe", "wrist", "ankle", "hoof", "paw"))
        {
            return BoneRole.Extremity;
        }
        if (Contains(name, "head"))
        {
            return BoneRole.Head;
        }
        if (Contains(name, "neck"))
        {
            return BoneRole.Neck;
        }
        if (Contains(name, "upperleg", "thigh", "upperarm", "shoulder", "clavicle"))
        {
            return BoneRole.UpperLimb;
        }
        if (Contains(name, "hip", "pelvis", "spine", "chest", "torso", "abdomen"))
        {
            return BoneRole.Torso;
        }
        // Only the caller's leaf flag decides Extremity; childCount is used solely for the torso
        // test.
        if (childCount >= 3 || !hasParent)
        {
            return BoneRole.Torso;
        }
        return leaf ? BoneRole.Extremity : BoneRole.Other;
    }

    static bool Contains(string name, params string[] parts)
    {
        foreach (string part in parts)
        {
            if (name.Contains(part))
            {
                return true;
            }
        }
        return false;
    }
}
