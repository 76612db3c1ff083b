/*
 * Self-tests that load species models and clips from their scenes, retarget each clip onto the
 * model's skeleton with HumanoidClip, then check how many tracks bind, how far a zombie's torso
 * leans, the height the rise clip covers and how far the turn clips turn. Two more tests drive the
 * dev commands that retune static animal settings, the animation LOD ranges and the body cap, and
 * restore the defaults in a finally. The clip tests share one path: instantiate the model, find
 * its Skeleton3D depth-first, take the first animation of each clip scene's AnimationPlayer as a
 * shallow duplicate, retarget it, and sample it through Pose and Global. Every instantiated scene
 * is freed in a finally.
 */
using System;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Rigging;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Debug.Tests;

/// <summary>The animal ATLAS re-posing in the species' own clips, proven
/// against the models and clips on disk.</summary>
public static class AnimalRigTests
{
    /// <summary>
    /// Each test is registered under the sentence it proves, so the name reads as the claim being
    /// checked.
    /// </summary>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("composite-clip species bind their clips", CompositeClipsBind);
        suite.Test("animation LOD: every frame close up, coarser only out of reach", AnimationStrideByRange);
        suite.Test("bodycap sets and resets the body cap and refuses nonsense", BodyCap);
        suite.Test("zombie clips keep the torso off the floor", ZombieTorsoLean);
        suite.Test("zombie turn clips turn about 90 degrees each way", ZombieTurnClips);
    }

    /* The distance sieve (World.Life.Animal): a mob is posed every frame
       inside the full range, every second frame to the half range, every
       third beyond. */
    private static void AnimationStrideByRange()
    {
        // Zero distance and exactly the full range both give stride 1, so the full-range boundary
        // counts as close.
        SelfTest.Assert.Equal(1, Animal.AnimationStride(0f), "posed every frame at arm's length");
        SelfTest.Assert.Equal(1, Animal.AnimationStride(Animal.AnimationFullRange), "posed every frame out to the full range");
        // One metre past the full range already drops to every second frame.
        SelfTest.Assert.Equal(2, Animal.AnimationStride(Animal.AnimationFullRange + 1f), "every second frame past it");
        SelfTest.Assert.Equal(2, Animal.AnimationStride(Animal.AnimationHalfRange), "every second frame out to the half range");
        SelfTest.Assert.Equal(3, Animal.AnimationStride(Animal.AnimationHalfRange + 1f), "every third frame beyond");
        // The sieve has three tiers only, so 5000 m still gives stride 3 rather than anything
        // coarser.
        SelfTest.Assert.Equal(3, Animal.AnimationStride(5000f), "never coarser than every third frame");
        SelfTest.Assert.True(Animal.AnimationFullRange >= 20f, "a mob in melee reach is always posed every frame");

        // The dev command re-rates it at a glance (`animlod 25 60`), and put back.
        try
        {
            // "animlod 25 60" sets the full range to 25 m and the half range to 60 m, and the next
            // three asserts probe just inside and just past each boundary.
            Animal.AnimationLodCommand(["25", "60"]);
            SelfTest.Assert.Equal(1, Animal.AnimationStride(25f), "animlod 25 60: every frame to 25 m");
            SelfTest.Assert.Equal(2, Animal.AnimationStride(26f), "every second frame past it");
            SelfTest.Assert.Equal(3, Animal.AnimationStride(61f), "every third past 60 m");

            // "off" turns the sieve off, so even 5000 m gives stride 1.
            Animal.AnimationLodCommand(["off"]);
            SelfTest.Assert.Equal(1, Animal.AnimationStride(5000f), "animlod off: every frame everywhere");

            // An unparsable argument is answered with a string starting with "Usage", which is how
            // refusal is detected here.
            SelfTest.Assert.True(Animal.AnimationLodCommand(["junk"]).StartsWith("Usage", StringComparison.Ordinal), "a bad range is refused");
        }
        finally
        {
            // The ranges are static, so this restores them even when an assert throws; otherwise
            // later tests would run with the wrong LOD.
            Animal.AnimationLodCommand(["default"]);
        }
        // Checked after the finally: the default full range is 40 m.
        SelfTest.Assert.Equal(40f, Animal.AnimationFullRange, "and default puts it back");
    }

    /* The harness knob for the animals' body count (AnimalField): bodycap N
       sets the cap, refuses a negative or a word - and is always put back. */
    private static void BodyCap()
    {
        try
        {
            AnimalField.BodyCapCommand(["24"]);
            SelfTest.Assert.Equal(24, AnimalField.MaxActive, "bodycap 24");

            // Both refusals are detected by the returned text starting with "Usage", not by an
            // exception.
            SelfTest.Assert.True(AnimalField.BodyCapCommand(["-3"]).StartsWith("Usage", StringComparison.Ordinal), "a negative cap is refused");
            SelfTest.Assert.True(AnimalField.BodyCapCommand(["lots"]).StartsWith("Usage", StringComparison.Ordinal), "a word is refused");
            // The cap stays at 24, so a refused value is not partly applied.
            SelfTest.Assert.Equal(24, AnimalField.MaxActive, "and a refused one changes nothing");
        }
        finally
        {
            AnimalField.BodyCapCommand(["default"]);
        }
        // The default cap is 32.
        SelfTest.Assert.Equal(32, AnimalField.MaxActive, "and default puts it back");
    }

    /* A zombie's clips keep the torso off the floor: with the species' spine
       bend applied, the mean torso lean over each clip stays under 30 deg.
       The rise is checked on its own. */
    private static void ZombieTorsoLean()
    {
        AnimalDatabase.Reload();
        var zombie = AnimalDatabase.Get("zombie");
        // Only the first model path is used; the scene is freed at the outer finally.
        var node = ResourceLoader.Load<PackedScene>(zombie.ModelPaths[0]).Instantiate();
        try
        {
            var skeleton = FindSkeleton(node);
            // Each key is a clip name as returned by zombie.Clip, and each value is the scene file
            // holding that clip.
            foreach (var pair in zombie.ClipSources)
            {
                var model = pair.Key;
                var file = pair.Value;
                var clipNode = ResourceLoader.Load<PackedScene>(file).Instantiate();
                try
                {
                    var player = FindPlayer(clipNode)!;
                    // The first animation in the player is retargeted as a shallow duplicate, not
                    // as the loaded one.
                    var anim = (Animation)player.GetAnimation(player.GetAnimationList()[0]).Duplicate(false);
                    // The path from the model root to its skeleton lets the retargeted tracks
                    // address the model's bones.
                    HumanoidClip.Retarget(anim, skeleton, node.GetPathTo(skeleton).ToString());

                    // The rise gets its own checks and skips the lean check, since it begins lying
                    // down.
                    if (model == zombie.Clip("rise"))
                    {
                        /* The rise, posed with its root travel: at the first key
                           the head is under the ground, by the end the zombie
                           stands, and the clip's length matches rise_seconds. */
                        Pose(skeleton, anim, 0, true);
                        // Posed with position tracks, so the head height includes the root's
                        // travel; Global gives it in skeleton space.
                        var lyingHead = (float)Global(skeleton, "Head").Origin.Y;

                        Pose(skeleton, anim, anim.Length, true);
                        var standingHead = (float)Global(skeleton, "Head").Origin.Y;

                        SelfTest.Assert.True(lyingHead < 0f, $"the rise starts with the head under the ground, got {lyingHead:0.00} m");
                        SelfTest.Assert.True(standingHead > 1.2f, $"and ends standing, got the head at {standingHead:0.00} m");
                        // The clip length must be within 0.25 s of the species' rise_seconds.
                        SelfTest.Assert.True(Mathf.Abs((float)anim.Length - zombie.RiseSeconds) < 0.25f,
                            $"rise_seconds {zombie.RiseSeconds} matches the clip's {anim.Length:0.00} s");
                        continue;
                    }

                    // The species' spine bend is applied before measuring, so the lean is what the
                    // game would show.
                    HumanoidClip.ScaleSpineBend(anim, skeleton, zombie.SpineBend);

                    // The 24 samples fall at k/24 of the length, from 0 to 23/24, so the last key
                    // is not sampled.
                    const int samples = 24;
                    float dev = 0;
                    for (var k = 0; k < samples; k++)
                    {
                        // Rotations only, without withRoot, so root travel does not change the
                        // hips-to-head vector.
                        Pose(skeleton, anim, anim.Length * k / (double)samples);
                        var torso = Global(skeleton, "Head").Origin - Global(skeleton, "Hips").Origin;
                        // Each sample's angle from vertical adds in already divided by 24, so dev
                        // ends as the mean; if half the samples lean 20 degrees and half 40, dev
                        // is 30.
                        dev += (float)(Mathf.RadToDeg(torso.AngleTo(Vector3.Up)) / (double)samples);
                    }
                    SelfTest.Assert.InRange(dev, 0, 30, $"zombie '{model}' mean torso lean (deg)");
                }
                finally
                {
                    clipNode.Free();
                }
            }
        }
        finally
        {
            node.Free();
        }
    }

    /* A zombie's turn clips turn about 90 degrees each way, measured on the
       hips' turn curve. */
    private static void ZombieTurnClips()
    {
        AnimalDatabase.Reload();
        var zombie = AnimalDatabase.Get("zombie");
        var node = ResourceLoader.Load<PackedScene>(zombie.ModelPaths[0]).Instantiate();
        try
        {
            var skeleton = FindSkeleton(node);
            // The logical names are mapped through zombie.Clip to the clip names the species
            // ships.
            foreach (var model in (string[])["turn_left", "turn_right"])
            {
                var clip = zombie.Clip(model);
                SelfTest.Assert.True(zombie.ClipSources.TryGetValue(clip, out var file), $"zombie ships '{clip}' for {model}");

                var clipNode = ResourceLoader.Load<PackedScene>(file).Instantiate();
                try
                {
                    var player = FindPlayer(clipNode)!;
                    var anim = (Animation)player.GetAnimation(player.GetAnimationList()[0]).Duplicate(false);
                    HumanoidClip.Retarget(anim, skeleton, node.GetPathTo(skeleton).ToString());

                    // TurnClip.Of reads the turn curve from the Hips track and gives null when it
                    // finds none.
                    var turn = TurnClip.Of(anim, "Hips");
                    SelfTest.Assert.True(turn != null, $"zombie '{clip}' has a hips turn curve");
                    // Total is in radians; after conversion, 70 to 110 degrees counts as about a
                    // quarter turn.
                    SelfTest.Assert.InRange(Mathf.RadToDeg(turn!.Total), 70f, 110f,
                        $"zombie '{clip}' turns (deg)");
                }
                finally
                {
                    clipNode.Free();
                }
            }
        }
        finally
        {
            node.Free();
        }
    }

    private static void Pose(Skeleton3D skeleton, Animation animation, double time, bool withRoot = false)
    {
        // Resetting first puts bones without tracks at rest and clears the previous sample's pose.
        skeleton.ResetBonePoses();
        for (var t = 0; t < animation.GetTrackCount(); t++)
        {
            // The track's subname is the bone name, which is looked up on the skeleton.
            var bone = skeleton.FindBone(animation.TrackGetPath(t).GetConcatenatedSubNames());
            if (animation.TrackGetType(t) == Animation.TrackType.Rotation3D)
            {
                // Interpolated at the requested time, so samples between keys are blended.
                skeleton.SetBonePoseRotation(bone, animation.RotationTrackInterpolate(t, time));
            }
            else if (withRoot && animation.TrackGetType(t) == Animation.TrackType.Position3D)
            {
                // Position tracks are applied only when asked for.
                skeleton.SetBonePosePosition(bone, animation.PositionTrackInterpolate(t, time));
            }
        }
    }

    // Walks the bone chain up from the poses by hand.
    private static Transform3D Global(Skeleton3D skeleton, string name)
    {
        // The bone's pose is composed toward the root, each parent's local transform multiplied on
        // the left; for Head under Neck under Hips this gives Hips * Neck * Head.
        var result = Transform3D.Identity;
        // The loop stops once GetBoneParent returns -1 at the root.
        for (var bone = skeleton.FindBone(name); bone >= 0; bone = skeleton.GetBoneParent(bone))
            result = new Transform3D(
                new Basis(skeleton.GetBonePoseRotation(bone)).Scaled(skeleton.GetBonePoseScale(bone)),
                skeleton.GetBonePosePosition(bone)) * result;
        return result;
    }

    private static void CompositeClipsBind()
    {
        // The database is reloaded before reading, so every species is checked against the entries
        // as loaded now.
        AnimalDatabase.Reload();

        // Every species with clips: each model carries a humanoid skeleton and
        // every clip binds at least 20 tracks on it.
        foreach (var species in AnimalDatabase.All)
        {
            // Species with no clips are skipped entirely.
            if (species.ClipSources.Count == 0) continue;

            foreach (var path in species.ModelPaths)
            {
                var node = ResourceLoader.Load<PackedScene>(path).Instantiate();
                try
                {
                    var skeleton = FindSkeleton(node);
                    SelfTest.Assert.True(skeleton != null, $"{path}: no skeleton");
                    // IsHumanoid rejects a skeleton whose bones keep the source's own names
                    // instead of the humanoid ones.
                    SelfTest.Assert.True(HumanoidClip.IsHumanoid(skeleton!), $"{path}: skeleton has vendor bone names - wrong BoneMap in its .import");

                    foreach (var clip in species.ClipSources)
                    {
                        var clipNode = ResourceLoader.Load<PackedScene>(clip.Value).Instantiate();
                        try
                        {
                            var player = FindPlayer(clipNode);
                            SelfTest.Assert.True(player != null, $"{clip.Value}: no AnimationPlayer");
                            var names = player!.GetAnimationList();
                            SelfTest.Assert.True(names.Length > 0, $"{clip.Value}: no animation");
                            // Only the first animation in each clip scene is checked.
                            var animation = (Animation)player.GetAnimation(names[0]).Duplicate(false);

                            var bound = HumanoidClip.Retarget(animation, skeleton!, node.GetPathTo(skeleton).ToString());
                            // Retarget returns how many tracks found a bone; fewer than 20 fails.
                            SelfTest.Assert.True(bound >= 20, $"{species.Id} '{clip.Key}' on {path}: only {bound} tracks bind");
                        }
                        finally
                        {
                            clipNode.Free();
                        }
                    }
                }
                finally
                {
                    node.Free();
                }
            }
        }
    }

    // ----------------------------------------------------------- helpers

    private static Skeleton3D? FindSkeleton(Node node)
    {
        // Depth-first and pre-order, so the first skeleton met wins; null when the tree has none.
        if (node is Skeleton3D skeleton) return skeleton;
        foreach (var child in node.GetChildren())
        {
            var found = FindSkeleton(child);
            if (found != null) return found;
        }
        return null;
    }

    private static AnimationPlayer? FindPlayer(Node node)
    {
        // Same search as FindSkeleton, returning the first AnimationPlayer met, or null.
        if (node is AnimationPlayer player) return player;
        foreach (var child in node.GetChildren())
        {
            var found = FindPlayer(child);
            if (found != null) return found;
        }
        return null;
    }

}
