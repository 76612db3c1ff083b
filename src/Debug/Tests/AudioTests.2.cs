using System;
using System.Linq;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.Actor;
using Zalteno.Core.Audio;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Debug.Tests;

/// Sound carries its own regressions, because most of them are silence that
/// only a person would notice.
///
/// These tests render the cues and look at the numbers: a sample that is not
/// finite, a peak out of range, a cue that is effectively silent or far too
/// long, or two takes that are the same sound. The footstep detector is
/// checked too: a character whose skeleton it cannot bind walks in silence.
public static class AudioTests
{
    public static void Register(Suite suite)
    {
        suite.Test("every cue renders finite, in range and audible", CuesRender);
        suite.Test("cue renders are deterministic", CuesAreDeterministic);
        suite.Test("cue takes actually differ", TakesDiffer);
        suite.Test("cue lengths are sane", CueLengthsAreSane);
        suite.Test("every biome has a footstep", BiomesHaveFootsteps);
        suite.Test("mixer buses exist for every settings slider", BusesExist);
        suite.Test("species only name voices that exist", SpeciesVoicesExist);
        suite.Test("footstep detector binds humanoid skeletons", FootstepDetectorBindsHumanoidSkeletons);
        suite.Test("footstep detector triggers on foot landing", FootstepDetectorDetectsTouchdownSequence);
    }

    private static void CuesRender()
    {
        foreach (SfxCue cue in Enum.GetValues<SfxCue>())
            for (var take = 0; take < SfxSynth.VariantsOf(cue); take++)
            {
                float[] samples = SfxSynth.Render(cue, take);
                float peak = 0f;
                double sumSq = 0;
                foreach (float s in samples)
                {
                    // One NaN or infinity is enough to fail the cue: it would also poison the peak
                    // and the RMS below, so it is reported here by name.
                    if (!float.IsFinite(s))
                        Assert.Fail($"{cue} take {take} has a non-finite sample — a filter went unstable");
                    peak = MathF.Max(peak, MathF.Abs(s));
                    sumSq += s * s;
                }
                // The peak is held in a narrow band just under 0.9, so a render that skips its
                // normalisation, or normalises to a different level, fails here and does not slip
                // through as merely loud or quiet.
                Assert.InRange(peak, 0.891f, 0.9009f, $"{cue} take {take} peak");
                // A cue that renders zero samples divides by zero here, and the NaN that results
                // fails the check below.
                var rms = (float)Math.Sqrt(sumSq / samples.Length);
                // An RMS of 0.02 against a peak near 0.9 catches a cue that is one click followed
                // by silence, which the peak check alone would pass.
                Assert.True(rms > 0.02f, $"{cue} take {take} is effectively silent (rms {rms:0.0000})");
            }
    }

    private static void CuesAreDeterministic()
    {
        foreach (SfxCue cue in Enum.GetValues<SfxCue>())
        {
            // The same cue and take rendered twice must agree sample for sample, so any randomness
            // in the synth has to come from a fixed seed.
            float[] a = SfxSynth.Render(cue, 0);
            float[] b = SfxSynth.Render(cue, 0);
            Assert.Equal(a.Length, b.Length, $"{cue} length between renders");
            for (var i = 0; i < a.Length; i++)
                if (a[i] != b[i])
                    Assert.Fail($"{cue} sample {i} differs between two renders");
        }
    }

    private static void TakesDiffer()
    {
        foreach (SfxCue cue in Enum.GetValues<SfxCue>())
            if (SfxSynth.VariantsOf(cue) >= 2)
            {
                float[] a = SfxSynth.Render(cue, 0);
                float[] b = SfxSynth.Render(cue, 1);
                // Only the overlapping samples are compared, so a take with a longer tail is not
                // indexed past its end.
                var n = Math.Min(a.Length, b.Length);
                double diff = 0;
                for (var i = 0; i < n; i++)
                    diff += Math.Abs(a[i] - b[i]);
                // Takes of different lengths count as different. Otherwise the mean absolute
                // difference per sample has to exceed 0.001, so takes that differ only by rounding
                // still fail.
                Assert.True(a.Length != b.Length || diff / n > 1e-3,
                    $"{cue} takes 0 and 1 are the same sound");
            }
    }

    private static void CueLengthsAreSane()
    {
        foreach (SfxCue cue in Enum.GetValues<SfxCue>())
            Assert.InRange(SfxSynth.Render(cue, 0).Length / 32000f,
                0.03f, 3f, $"{cue} length in seconds");
    }

    /// Every terrain a biome can stand on must have a step of its own.
    private static void BiomesHaveFootsteps()
    {
        foreach (BiomeTable.Biome biome in Enum.GetValues<BiomeTable.Biome>())
        {
            SfxCue step = Sfx.Footstep(Sfx.SurfaceOf(biome));
            // The test goes by the enum name, so a footstep cue has to keep the "Foot" prefix.
            Assert.True(step.ToString().StartsWith("Foot", StringComparison.Ordinal),
                $"{biome} maps to a footstep, got {step}");
        }
    }

    /// The settings sliders address buses by name. A bus that is missing turns
    /// AudioServer.SetBusVolumeDb into an error and the volume does nothing.
    private static void BusesExist()
    {
        AudioBuses.Ensure();
        // The second call checks that Ensure is idempotent. The count below would reach 2 if it
        // appended the layout again.
        AudioBuses.Ensure(); // and ensures twice without stacking a second layout

        foreach (var bus in new[] { "Master", "Music", "SFX", "Ambient" })
        {
            Assert.True(AudioServer.GetBusIndex(bus) >= 0, $"bus '{bus}' exists");

            var occurrences = 0;
            // GetBusIndex only finds one match, so duplicate buses are counted by scanning every
            // bus.
            for (var i = 0; i < AudioServer.BusCount; i++)
                if (AudioServer.GetBusName(i) == bus)
                    occurrences++;
            Assert.Equal(1, occurrences, $"number of '{bus}' buses");
        }
    }

    private static void SpeciesVoicesExist()
    {
        AnimalDatabase.Reload();
        foreach (AnimalSpecies species in AnimalDatabase.All)
            Assert.True(species.Voice is "" or "groan", $"species '{species.Id}' voice '{species.Voice}' is one Animal knows");
    }

    /// Walking in total silence is what this guards against — a character model with no
    /// bound skeleton or unknown bone names never triggers the touchdown.
    private static void FootstepDetectorBindsHumanoidSkeletons()
    {
        const string male = "res://Assets/Characters/PlayerMale.glb";
        const string female = "res://Assets/Characters/PlayerFemale.glb";
        foreach (string path in new[] { male, female })
        {
            var packed = ResourceLoader.Load<PackedScene>(path);
            Assert.True(packed != null, $"PackedScene loaded from {path}");
            Node instance = packed.Instantiate();
            // The skeleton may be the scene root itself or a descendant under either of the two
            // names. owned: false is needed because nodes instanced from a glb are not owned by
            // the root.
            var skeleton = instance as Skeleton3D
                ?? instance.FindChild("Skeleton3D", recursive: true, owned: false) as Skeleton3D
                ?? instance.FindChild("GeneralSkeleton", recursive: true, owned: false) as Skeleton3D;
            Assert.True(skeleton != null, $"Skeleton3D in {path}");

            var detector = new FootstepDetector();
            Assert.True(detector.Bind(skeleton), $"FootstepDetector binds skeleton in {path}");
            Assert.True(detector.IsConfigured, $"FootstepDetector is configured for {path}");
            // The instance is never added to the tree, so QueueFree is what releases it.
            instance.QueueFree();
        }
    }

    /// The detection is the sequence: foot air above the ground, then a drop into the ground.
    private static void FootstepDetectorDetectsTouchdownSequence()
    {
        var skeleton = new Skeleton3D();
        int leftBone = skeleton.AddBone("LeftFoot");
        int rightBone = skeleton.AddBone("RightFoot");
        // Both feet rest at y 0.076, and the stationary ticks below take this as the ground
        // height.
        skeleton.SetBoneRest(leftBone, new Transform3D(Basis.Identity, new Vector3(0.14f, 0.076f, 0f)));
        skeleton.SetBoneRest(rightBone, new Transform3D(Basis.Identity, new Vector3(-0.14f, 0.076f, 0f)));
        skeleton.ResetBonePoses();

        var detector = new FootstepDetector();
        Assert.True(detector.Bind(skeleton), "detector binds synthetic skeleton");
        var touchdowns = 0;
        detector.OnTouchdown = (_, _, _) => touchdowns++;

        for (var i = 0; i < 10; i++) // Both feet secured on the ground plane
            detector.Update(skeleton, null, Vector3.Zero, true, 0f, 0.016f, _ => Surface.Grass);
        Assert.Equal(0, touchdowns, "no footstep while stationary");

        // Lifting only the left foot to 0.25 puts it in the air. A touchdown can only count after
        // an airborne phase.
        skeleton.SetBoneGlobalPoseOverride(leftBone, new Transform3D(Basis.Identity, new Vector3(0.14f, 0.25f, 0f)), 1f, true);
        detector.Update(skeleton, null, Vector3.Zero, true, 1f, 0.05f, _ => Surface.Grass);
        Assert.Equal(0, touchdowns, "no touchdown while foot is rising in the air");

        // The longer 0.2 s tick keeps the foot at its peak, so the detector does not read the
        // landing as part of the rise.
        detector.Update(skeleton, null, Vector3.Zero, true, 1f, 0.20f, _ => Surface.Grass); // Holds peak air tick

        skeleton.SetBoneGlobalPoseOverride(leftBone, new Transform3D(Basis.Identity, new Vector3(0.14f, 0.076f, 0f)), 1f, true);
        // The foot drops back to rest height on the next tick, and that drop is the one touchdown
        // expected.
        detector.Update(skeleton, null, Vector3.Zero, true, 1f, 0.016f, _ => Surface.Grass);

        Assert.Equal(1, touchdowns, "touchdown triggered when foot lands on ground");

        // With the foot held on the ground, further ticks must not fire again until the foot has
        // lifted.
        for (var i = 0; i < 5; i++) // Walking in place on the ground
            detector.Update(skeleton, null, Vector3.Zero, true, 1f, 0.05f, _ => Surface.Grass);
        Assert.Equal(1, touchdowns, "no repeat touchdown while foot remains on ground");

        skeleton.QueueFree();
    }
}
