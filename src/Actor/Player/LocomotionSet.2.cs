using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Rigging;

namespace Zalteno.Core.Actor.Player;

/// The character's animation set, read from a JSON config that lists the
/// clips of each locomotion state. Every clip is loaded from its own source
/// scene and retargeted onto *this* character's skeleton at load; its
/// measured ground speed and phase point travel with it in <see cref="Clip"/>.
public sealed class LocomotionSet
{
    public sealed record Clip(
        string Name,
        string Scene,
        string Role,
        float Length,
        float Speed,     // m/s, from Tools/measure_clip_speeds.py
        Vector2 Point,   // strafe/backpedal reference direction; Zero = in-place
        float Phase      // where this clip's own foot-contact point falls,
                         // 0..1 of its length;
                         // 0 = not measured — the clip plays from its first frame
    );

    public Dictionary<string, List<Clip>> States { get; } = new();
    public AnimationLibrary Library { get; } = new();

    static readonly Dictionary<string, LocomotionSet> Cache = new();

    LocomotionSet()
    {
    }

    public static LocomotionSet Load(string configPath, Skeleton3D skeleton, string skeletonPath)
    {
        // The cache key uses both paths, so the same config on another skeleton path gets its own
        // retargeted set.
        string key = $"{configPath}|{skeletonPath}";
        if (Cache.TryGetValue(key, out LocomotionSet cached))
            return cached;
        LocomotionSet set = new();
        set.Build(configPath, skeleton, skeletonPath);
        // A set is cached even when Build stopped early, so a failed load stays empty for this key
        // until the process ends.
        Cache[key] = set;
        return set;
    }

    void Build(string configPath, Skeleton3D skeleton, string skeletonPath)
    {
        // On each early return, States and Library stay empty, so Find gives null and Get gives an
        // empty list.
        if (!FileAccess.FileExists(configPath))
        {
            GD.PrintErr($"LocomotionSet: missing {configPath} — run Tools/measure_clip_speeds.py");
            return;
        }
        if (!HumanoidClip.IsHumanoid(skeleton))
        {
            GD.PrintErr($"LocomotionSet: skeleton '{skeleton.Name}' has no '{HumanoidClip.Root}' " +
                "bone — the character .glb needs a bone map in its import settings " +
                "(Assets/Animation/BoneMaps/BoneMap-Mesh2Motion.tres)");
            return;
        }

        Variant root = Json.ParseString(FileAccess.GetFileAsString(configPath));
        if (root.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"LocomotionSet: {configPath} is not a JSON object");
            return;
        }

        // The "states" value is read from the root object without first checking that the key
        // exists.
        Godot.Collections.Dictionary states = root.AsGodotDictionary()["states"].AsGodotDictionary();
        foreach (Variant stateKey in states.Keys)
        {
            string state = stateKey.AsString();
            List<Clip> clips = new();
            foreach (Variant entry in states[stateKey].AsGodotArray())
            {
                Godot.Collections.Dictionary data = entry.AsGodotDictionary();
                Clip clip = new(
                    Name: data["clip"].AsString(),
                    Scene: data["scene"].AsString(),
                    Role: data["role"].AsString(),
                    Length: (float)data["length_s"].AsDouble(),
                    Speed: (float)data["speed_mps"].AsDouble(),
                    Point: new Vector2(
                        data.ContainsKey("x") ? (float)data["x"].AsDouble() : 0f,
                        data.ContainsKey("y") ? (float)data["y"].AsDouble() : 0f),
                    Phase: data.ContainsKey("phase") ? (float)data["phase"].AsDouble() : 0f);
                // a clip that fails to import is left out of its state
                if (Import(clip, state, skeleton, skeletonPath))
                    clips.Add(clip);
            }
            States[state] = clips;   // the key always exists, even when empty
        }
    }

    /// Each clip lives in its own source scene; that scene is instantiated
    /// (never added to the tree), its first animation duplicated and
    /// retargeted onto the player's own skeleton, then freed.
    bool Import(Clip clip, string state, Skeleton3D skeleton, string skeletonPath)
    {
        PackedScene packed = ResourceLoader.Load<PackedScene>(clip.Scene);
        if (packed is null) { GD.PrintErr("LocomotionSet: cannot load " + clip.Scene); return false; }

        Node scene = packed.Instantiate();
        AnimationPlayer player = FindChild<AnimationPlayer>(scene);
        // The first animation in the list is taken; any others in the scene are ignored.
        string[] animations = player?.GetAnimationList() ?? System.Array.Empty<string>();
        if (player is null || animations.Length == 0)
        {
            GD.PrintErr("LocomotionSet: no animation in " + clip.Scene);
            scene.QueueFree();
            return false;
        }

        // The duplicate is retargeted, not the source scene's own animation; if Duplicate does not
        // give an Animation, the original is used.
        Animation animation = player.GetAnimation(animations[0]).Duplicate() as Animation
            ?? player.GetAnimation(animations[0]);
        List<string> dropped = new();
        int bound = HumanoidClip.Retarget(animation, skeleton, skeletonPath, dropped);
        // The source scene is freed only after retargeting, since the animation is read from its
        // player until then.
        scene.QueueFree();

        // A clip that binds nothing would play as a frozen pose, so it is left out.
        if (bound == 0)
        {
            GD.PrintErr($"LocomotionSet: '{clip.Name}' bound no bones — check the " +
                $"retarget bone map on {clip.Scene}");
            return false;
        }
        // A clip is kept when most tracks bind; this warns only when more tracks were dropped than
        // bound, and lists at most eight.
        if (dropped.Count > bound)
            GD.PrintErr($"LocomotionSet: '{clip.Name}' dropped {dropped.Count} of {dropped.Count + bound} " +
                        $"tracks: {string.Join(", ", dropped.Take(8))}");

        // one-shot states play once; every other state loops.
        animation.LoopMode = IsOneShot(state) ? Animation.LoopModeEnum.None : Animation.LoopModeEnum.Linear;

        // Only looping clips are shifted; one-shot clips keep their first frame as the start, and
        // a phase of 0 means no measurement.
        if (!IsOneShot(state) && clip.Phase > 0f)
            AlignPhase(animation, clip);

        Library.AddAnimation(clip.Name, animation);
        return true;
    }

    /// Re-origins the loop on this clip's own foot-contact point: every key
    /// moves earlier by phase × length, wrapping, so the loop still runs one
    /// full cycle 0 → 1 and starts on a known point in playtime.
    static void AlignPhase(Animation animation, Clip clip)
    {
        float length = (float)animation.Length;
        // A zero-length clip has no cycle to shift.
        if (length <= 0f)
            return;
        // The phase is a fraction of the length, so it becomes seconds here; with phase 0.25 on a
        // 1.2 s clip, shift = 0.3 s, and a key at 0.1 s moves to 1.0 s.
        float shift = clip.Phase * length;
        for (int t = 0; t < animation.GetTrackCount(); t++)
        {
            int keyCount = animation.TrackGetKeyCount(t);
            if (keyCount == 0)
                continue;
            List<(float, Variant, float)> keys = new(keyCount);
            for (int k = 0; k < keyCount; k++)
            {
                float time = (float)animation.TrackGetKeyTime(t, k) - shift;
                if (time < 0f)
                    time += length;          // the part before the cut restarts from the cycle's end
                keys.Add((time,
                    animation.TrackGetKeyValue(t, k),
                    (float)animation.TrackGetKeyTransition(t, k)));
            }
            // Keys are re-inserted in ascending time after the wrap, so a key moved from the start
            // to the end lands after the others.
            keys.Sort((a, b) => a.Item1.CompareTo(b.Item1));   // re-inserting shifted keys out of order errors otherwise
            // Old keys are removed back to front so the remaining indices stay valid while
            // removing.
            for (int k = keyCount - 1; k >= 0; k--)
                animation.TrackRemoveKey(t, k);
            foreach ((float time, Variant value, float transition) in keys)
                animation.TrackInsertKey(t, time, value, transition);
        }
        // The length read before the loop is restored, so the cycle still runs its full original
        // duration.
        animation.Length = length;   // removing/re-adding keys can shrink it if the last key was the old pivot
    }

    /// States that play once and hand back to the state machine instead of looping.
    static bool IsOneShot(string state) =>
        state is "air_takeoff" or "air_landing";

    /// <summary>
    /// Returns the first clip with this role in config order, or null for an unknown state or role.
    /// </summary>
    public Clip Find(string state, string role) =>
        States.TryGetValue(state, out var clips)
            ? clips.FirstOrDefault(c => c.Role == role)
            : null;

    public IReadOnlyList<Clip> Get(string state) =>
        States.TryGetValue(state, out var clips) ? clips : System.Array.Empty<Clip>();

    /// <summary>
    /// Depth-first search that returns the root itself when it already matches.
    /// </summary>
    static T FindChild<T>(Node root) where T : Node
    {
        if (root is T wanted)
            return wanted;
        foreach (Node child in root.GetChildren())
        {
            T found = FindChild<T>(child);
            if (found is not null)
                return found;
        }
        return null;
    }
}
