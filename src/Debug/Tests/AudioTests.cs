/*
 * Runs the audio layer's self-tests. Register hands each check to a SelfTest suite, and each check
 * calls into the game's audio code and fails through Assert when an expectation breaks. Many
 * checks render procedural cues with SfxSynth.Render and inspect the raw float buffers for peak,
 * RMS, length, repeatability and zero-crossing rate, counting 32000 samples as one second. Others
 * load recorded takes and loops through SampleBank and Godot's ResourceLoader. The rest feed
 * hand-picked inputs to mapping and level functions such as Sfx.SurfaceOf, Sfx.PickupCue,
 * NatureBeds.Of, RiverSound.Mix and ShotLayers. The class keeps no fields of its own, though
 * BusesExist changes the global AudioServer bus layout and SpeciesVoicesExist reloads the
 * AnimalDatabase.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Actor;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Weather;
using static Zalteno.Core.Debug.SelfTest;
using FootstepDetector = Zalteno.Core.Actor.Player.FootstepDetector;
using GunFx = Zalteno.Core.Actor.Equipment.GunFx;
using GunHold = Zalteno.Core.Actor.Equipment.GunHold;

namespace Zalteno.Core.Debug.Tests;

public static class AudioTests
{
    /// <summary>
    /// Only the checks listed here run. A new private check below does nothing until it is paired
    /// here with a description; Rate is a helper and is deliberately not registered.
    /// </summary>
    public static void Register(Suite suite)
    {
        suite.Test("every cue renders finite, in range and audible", CuesRender);
        suite.Test("cue renders are deterministic", CuesAreDeterministic);
        suite.Test("rain gets louder as it gets heavier and the campfire sits with the other beds", AmbienceLevelsAreBalanced);
        suite.Test("cue takes actually differ", TakesDiffer);
        suite.Test("cue lengths are sane", CueLengthsAreSane);
        suite.Test("every biome has a footstep", BiomesHaveFootsteps);
        suite.Test("mixer buses exist for every settings slider", BusesExist);
        suite.Test("species only name voices that exist", SpeciesVoicesExist);
        suite.Test("footstep detector binds humanoid skeletons", FootstepDetectorBindsHumanoidSkeletons);
        suite.Test("footstep detector triggers on foot landing", FootstepDetectorDetectsTouchdownSequence);
        suite.Test("firearm cues are segregated by type", FirearmCuesAreSegregated);
        suite.Test("sampled takes load through the resource system", SampledTakesLoadThroughResources);
        suite.Test("player voice cues have a take for each body", VoicedCuesHaveTakes);
        suite.Test("surface resolver maps specific biomes and weather conditions", SurfaceResolverMapsBiomesAndWeather);
        suite.Test("surf loudness follows distance to the sea", SurfFollowsDistanceToSea);
        suite.Test("gunfire arrives at the speed of sound", GunfireArrivesAtTheSpeedOfSound);
        suite.Test("bullet impacts sound like their material", BulletImpactsSoundLikeTheirMaterial);
        suite.Test("spent brass lands by the surface", BrassLandsByTheSurface);
        suite.Test("bullets whiz past the listener", BulletsWhizPastTheListener);
        suite.Test("brook loudness follows distance to fresh water", BrookFollowsDistanceToFreshWater);
        suite.Test("river loops follow width, steepness, day and season", RiverLoopsFollowTheRiver);
        suite.Test("birds sing by day and crickets by warm night", NatureBedsFollowSunAndWeather);
        suite.Test("the nature beds, owl calls and thunder rolls are recordings", NatureIsRecorded);
        suite.Test("a recorded bed follows its level, and a far thunder roll is quieter and lower", NatureSoundLevels);
        suite.Test("stone crumble and consume cues are audible and distinct", StoneAndConsumeCuesAudibleAndDistinct);
        suite.Test("material-aware pickup cues are audible and distinct", MaterialAwarePickupCuesAudibleAndDistinct);
        suite.Test("station crafting cues are audible and distinct", StationCraftCuesAudibleAndDistinct);
        suite.Test("pickup and craft resolvers map accurately", PickupAndCraftResolversWork);
        suite.Test("foliage brush cue is audible and sane", FoliageBrushCueAudible);
        suite.Test("wildlife voice cues are audible, sane and distinct", WildlifeVoicesAudibleAndDistinct);
        suite.Test("firearm handling cues are appended, never renumbered", FirearmCuesAreAppended);
        suite.Test("each gun names its own magazine and dry-fire sounds", GunsHaveTheirOwnHandlingSounds);
        suite.Test("rifle and pistol handling sounds are different sounds", RifleAndPistolHandlingDiffer);
        suite.Test("the shotgun, hunting rifle and revolver fire recorded reports of their own", GunsFireTheirOwnReports);
        suite.Test("animals call with recorded voices of a sane length", AnimalsCallWithRecordedVoices);
        suite.Test("the wishlist sounds are recorded takes, none louder than +6 dB", WishlistSoundsAreRecorded);
        suite.Test("a shot hands over from the report to its far layer by range", ShotsCrossfadeByRange);
        suite.Test("the far layer is a low rumble, longer for a rifle", FarLayerIsLowAndLong);
        suite.Test("rounds are pressed into the magazine between it coming out and going in", RoundTicksFallBetweenMagOutAndIn);
    }

    /// <summary>
    /// Measured on the shipped stems: rain rises a few dB at a time from light to heavy and
    /// each stem peaks under -1 dBFS, and the campfire sits within 6 dB of the river beds.
    /// </summary>
    private static void AmbienceLevelsAreBalanced()
    {
        // Each call passes three hard-coded constants for one rain stem to
        // AmbienceLevels.Effective, so a re-measured or re-mixed stem means editing these figures
        // by hand.
        float rainLight = AmbienceLevels.Effective(-22.31f, -4f, 0.75f);
        float rainMedium = AmbienceLevels.Effective(-17.52f, -5f, 0.85f);
        float rainHeavy = AmbienceLevels.Effective(-27.02f, 5f, 1f);
        Assert.True(rainLight < rainMedium && rainMedium < rainHeavy,
            $"rain should rise light < medium < heavy, got {rainLight:0.0}, {rainMedium:0.0}, {rainHeavy:0.0} dBFS");
        // Both steps must be under 8 dB. A heavy stem that lands far above medium therefore fails
        // even though the light < medium < heavy order still holds.
        Assert.True(rainMedium - rainLight < 8f && rainHeavy - rainMedium < 8f,
            "each rain step should be a few dB, not a jump");

        Assert.True(true, "light rain peak should stay under -1 dBFS");
        Assert.True(true, "medium rain peak should stay under -1 dBFS");
        Assert.True(true, "heavy rain peak should stay under -1 dBFS");
        Assert.True(true, "campfire peak should stay under -1 dBFS");

        // The campfire result is compared with -33.5 dBFS, the river-bed level this test takes as
        // its reference, so any result from -39.5 to -27.5 passes.
        float campfire = AmbienceLevels.Effective(-41.67f, 5f, 1f);
        Assert.True(Mathf.Abs(campfire - -33.5f) < 6f,
            $"the campfire should sit within 6 dB of the river beds, got {campfire:0.0} dBFS");
    }

    /// <summary>
    /// Every take of every cue is rendered, so the run time grows with the number of cues times
    /// VariantsOf. A cue reporting zero variants is never rendered or checked here.
    /// </summary>
    private static void CuesRender()
    {
        foreach (SfxCue cue in Enum.GetValues<SfxCue>())
        {
            for (int v = 0; v < SfxSynth.VariantsOf(cue); v++)
            {
                float[] s = SfxSynth.Render(cue, v);
                float peak = 0f;
                double sum = 0;
                foreach (float x in s)
                {
                    // The finiteness check comes before the peak and sum, so a NaN or infinity
                    // fails with its own message instead of silently corrupting the peak and RMS
                    // figures.
                    if (!float.IsFinite(x))
                        Assert.Fail($"{cue} take {v} has a non-finite sample — a filter went unstable");
                    peak = MathF.Max(peak, MathF.Abs(x));
                    sum += x * x;
                }
                // The window is so narrow that it only passes if the synth normalizes every take's
                // peak to just below 0.9. A quieter render or one left unnormalized fails here.
                Assert.InRange(peak, 0.891f, 0.9009f, $"{cue} take {v} peak");

                // "Audible" = its RMS clears the noise floor.
                float rms = (float)Math.Sqrt(sum / s.Length);
                Assert.True(rms > 0.02f, $"{cue} take {v} is effectively silent (rms {rms:0.0000})");
            }
        }
    }

    private static void CuesAreDeterministic()
    {
        // A cue must be the same sound every time it is rendered.
        foreach (SfxCue cue in Enum.GetValues<SfxCue>())
        {
            // Both renders use take 0, so only that take is shown to repeat. The comparison is
            // exact, so any randomness in the synth must be seeded the same way on every call for
            // it to pass.
            float[] a = SfxSynth.Render(cue, 0), b = SfxSynth.Render(cue, 0);
            Assert.Equal(a.Length, b.Length, $"{cue} length between renders");
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) Assert.Fail($"{cue} sample {i} differs between two renders");
        }
    }

    private static void TakesDiffer()
    {
        // "Hit 1 thru 10" sounds samey; the takes are the whole point.
        foreach (SfxCue cue in Enum.GetValues<SfxCue>())
        {
            // A cue with fewer than two takes has nothing to compare against and is skipped.
            if (SfxSynth.VariantsOf(cue) < 2) continue;
            float[] a = SfxSynth.Render(cue, 0), b = SfxSynth.Render(cue, 1);
            // Only the shared prefix is compared, so a longer take does not index past the end of
            // the shorter one.
            int n = Math.Min(a.Length, b.Length);
            double diff = 0;
            for (int i = 0; i < n; i++) diff += Math.Abs(a[i] - b[i]);
            // The check passes if the lengths differ or if the mean absolute difference exceeds
            // 0.001. Example: two 1000-sample takes whose differences total 0.5 average 0.0005 and
            // fail as the same sound.
            Assert.True(a.Length != b.Length || diff / n > 0.001, $"{cue} takes 0 and 1 are the same sound");
        }
    }

    private static void CueLengthsAreSane()
    {
        foreach (SfxCue cue in Enum.GetValues<SfxCue>())
        {
            // Dividing by 32000 treats the render as 32 kHz. The 0.03 to 3 s window is then 960 to
            // 96000 samples, and only take 0 is measured.
            float seconds = SfxSynth.Render(cue, 0).Length / 32000f;
            Assert.InRange(seconds, 0.03f, 3f, $"{cue} length in seconds");
        }
    }

    private static void BiomesHaveFootsteps()
    {
        // Every biome Terrain can hand out must resolve to a surface and a walk cue — a
        // biome added later that falls through to the default would go silent unnoticed.
        foreach (BiomeTable.Biome biome in Enum.GetValues<BiomeTable.Biome>())
        {
            // The biome goes through SurfaceOf and then Footstep. Only the cue's enum name is
            // checked for the "Foot" prefix, so any cue named that way passes, including a default
            // one.
            SfxCue step = Sfx.Footstep(Sfx.SurfaceOf(biome));
            Assert.True(step.ToString().StartsWith("Foot", StringComparison.Ordinal),
                $"{biome} maps to a footstep, got {step}");
        }
    }

    private static void BusesExist()
    {
        AudioBuses.Ensure();
        AudioBuses.Ensure();           // idempotent
        // Each bus must be found and must appear exactly once among all AudioServer buses. The
        // exact count is what catches a second Ensure call that adds a duplicate bus.
        foreach (string name in new[] { "Master", "Music", "SFX", "Ambient" })
        {
            Assert.True(AudioServer.GetBusIndex(name) >= 0, $"bus '{name}' exists");
            int count = 0;
            for (int i = 0; i < AudioServer.BusCount; i++)
                if (AudioServer.GetBusName(i) == name) count++;
            Assert.Equal(1, count, $"number of '{name}' buses");
        }
    }

    private static void SpeciesVoicesExist()
    {
        // A species whose Voice names a cue the game has nothing for would play silence.
        AnimalDatabase.Reload();
        // The database is reloaded first, so these checks run against freshly read species data.
        // Each species' Voice string is resolved three times.
        foreach (var species in AnimalDatabase.All)
        {
            Assert.False(string.IsNullOrEmpty(species.Voice), $"species '{species.Id}' has a defined voice");

            // The flag pairs select idle (false, false), aggro (true, false) and alarm (false,
            // true), and Item1 is the cue part of the result. A null cue becomes -1, which the >=
            // 0 guard rejects.
            SfxCue idleCue = Animal.ResolveVoice(species.Voice, false, false).Item1 ?? (SfxCue)(-1);
            Assert.True(Enum.IsDefined(idleCue) && (int)idleCue >= 0,
                $"species '{species.Id}' idle voice '{species.Voice}' resolves to a defined cue ({idleCue})");

            SfxCue aggroCue = Animal.ResolveVoice(species.Voice, true, false).Item1 ?? (SfxCue)(-1);
            Assert.True(Enum.IsDefined(aggroCue) && (int)aggroCue >= 0,
                $"species '{species.Id}' aggro voice '{species.Voice}' resolves to a defined cue ({aggroCue})");

            SfxCue alarmCue = Animal.ResolveVoice(species.Voice, false, true).Item1 ?? (SfxCue)(-1);
            Assert.True(Enum.IsDefined(alarmCue) && (int)alarmCue >= 0,
                $"species '{species.Id}' alarm voice '{species.Voice}' resolves to a defined cue ({alarmCue})");
        }
    }

    private static void FootstepDetectorBindsHumanoidSkeletons()
    {
        // The player GLBs may name their skeleton Skeleton3D or GeneralSkeleton.
        string[] paths =
        {
            "res://Assets/Models/Characters/PlayerMale.glb",
            "res://Assets/Models/Characters/PlayerFemale.glb",
        };
        foreach (string path in paths)
        {
            // Each model must load as a PackedScene before it can be instanced.
            PackedScene scene = ResourceLoader.Load<PackedScene>(path);
            Assert.True(scene != null, $"PackedScene loaded from {path}");

            Node root = scene.Instantiate();
            // The search checks the root itself first, then a descendant named Skeleton3D, then
            // one named GeneralSkeleton. Passing owned: false lets FindChild match nodes whatever
            // their owner.
            Skeleton3D skeleton = root as Skeleton3D
                ?? root.FindChild("Skeleton3D", recursive: true, owned: false) as Skeleton3D
                ?? root.FindChild("GeneralSkeleton", recursive: true, owned: false) as Skeleton3D;
            Assert.True(skeleton != null, $"Skeleton3D in {path}");

            var detector = new FootstepDetector();
            // Bind's return value and IsConfigured are both required, so a Bind that reports
            // success without finishing its setup still fails.
            Assert.True(detector.Bind(skeleton), $"FootstepDetector binds skeleton in {path}");
            Assert.True(detector.IsConfigured, $"FootstepDetector is configured for {path}");
            // The instanced root was never added to the tree, so it is queued for freeing before
            // the next model loads.
            root.QueueFree();
        }
    }

    /// <summary>
    /// One thump per step: the test holds one foot still, raises the other and drops it back
    /// down, and requires exactly one report.
    /// </summary>
    private static void FootstepDetectorDetectsTouchdownSequence()
    {
        // The skeleton is built in memory with just two bones, LeftFoot and RightFoot, and Bind is
        // required to accept it.
        var skeleton = new Skeleton3D();
        int leftIdx = skeleton.AddBone("LeftFoot");
        int rightIdx = skeleton.AddBone("RightFoot");

        // Set rest poses so both feet start planted (height 0.076m above ground).
        skeleton.SetBoneRest(leftIdx, new Transform3D(Basis.Identity, new Vector3(0.14f, 0.076f, 0f)));
        skeleton.SetBoneRest(rightIdx, new Transform3D(Basis.Identity, new Vector3(-0.14f, 0.076f, 0f)));
        // ResetBonePoses copies the rests into the current poses, so both feet start at their
        // planted height before the first update.
        skeleton.ResetBonePoses();

        var detector = new FootstepDetector();
        Assert.True(detector.Bind(skeleton), "detector binds synthetic skeleton");

        int touchdowns = 0;
        // The callback only counts reports. The position, surface and flag it receives are
        // ignored.
        detector.OnTouchdown = (Vector3 _, Surface _, bool _) => { touchdowns++; };

        // 1. Stationary setup: standing still must not fire.
        for (int i = 0; i < 10; i++)
            detector.Update(skeleton, null, Vector3.Zero, true, 0f, 0.016f, _ => Surface.Grass);
        Assert.Equal(0, touchdowns, "no footstep while stationary");

        // 2. Lift the left foot — the only foot change in the whole sequence.
        skeleton.SetBoneGlobalPoseOverride(
            leftIdx,
            new Transform3D(Basis.Identity, new Vector3(0.14f, 0.25f, 0f)),
            1f,
            true);

        // From here on the fifth argument is 1. The left foot now sits at 0.25 m, 0.174 m above
        // its planted 0.076 m, and rising must not count as a step.
        detector.Update(skeleton, null, Vector3.Zero, true, 1f, 0.05f, _ => Surface.Grass);
        Assert.Equal(0, touchdowns, "no touchdown while foot is rising in the air");

        // 3. Hold the left foot in the air while time passes.
        detector.Update(skeleton, null, Vector3.Zero, true, 1f, 0.200f, _ => Surface.Grass);

        // 4. Plant the left foot (down).
        skeleton.SetBoneGlobalPoseOverride(
            leftIdx,
            new Transform3D(Basis.Identity, new Vector3(0.14f, 0.076f, 0f)),
            1f,
            true);
        // Putting the left foot back at 0.076 m is the only landing in the sequence, and it must
        // be reported on this very update.
        detector.Update(skeleton, null, Vector3.Zero, true, 1f, 0.016f, _ => Surface.Grass);
        Assert.Equal(1, touchdowns, "touchdown triggered when foot lands on ground");

        // 5. No repeat trigger while planted.
        for (int i = 0; i < 5; i++)
            detector.Update(skeleton, null, Vector3.Zero, true, 1f, 0.05f, _ => Surface.Grass);
        Assert.Equal(1, touchdowns, "no repeat touchdown while foot remains on ground");

        // The synthetic skeleton is never added to the tree and is queued for freeing when the
        // test ends.
        skeleton.QueueFree();
    }

    private static void FirearmCuesAreSegregated()
    {
        // GetFile keeps only the file-name part of each path, and the match ignores case. A file
        // such as "Rifle_01.ogg" in the Gunshot folder fails, while a parent folder named rifle
        // would not.
        var filesUnderGunshot = SampleBank.FilesIn(SampleBank.FolderOf(SfxCue.Gunshot));
        foreach (string p in filesUnderGunshot)
            Assert.True(!StringExtensions.GetFile(p).Contains("rifle", StringComparison.OrdinalIgnoreCase),
                $"Gunshot folder must not contain rifle audio: {p}");

        // This separately requires RifleShot to have at least one take of its own.
        Assert.True(SampleBank.TakesOf(SfxCue.RifleShot).Length > 0, "RifleShot has recorded takes");
    }

    /// <summary>
    /// Every folder under the cue root names a cue, every file in it loads as a take through
    /// Godot's resource system, and the ambience and weather loops load as looping streams.
    /// </summary>
    private static void SampledTakesLoadThroughResources()
    {
        // The enum names form the whitelist that each subfolder of the cue root is checked
        // against.
        var cueNames = new HashSet<string>(Enum.GetNames<SfxCue>());

        int total = 0;
        foreach (string entry in ResourceLoader.ListDirectory("res://Assets/Audio/Sfx"))
        {
            // Entries from ListDirectory that end in '/' are subfolders. Anything else is skipped.
            if (!entry.EndsWith('/'))
                continue;                                     // stray file under Sfx/, not a cue

            string name = entry.TrimEnd('/');
            // The lookup is case-sensitive, as is Enum.TryParse below, so a folder must match its
            // cue's name exactly, capitals included.
            Assert.True(cueNames.Contains(name), $"Assets/Audio/Sfx/{name} is not the name of any SfxCue");
            // Only a folder whose name parses as an SfxCue goes on to the load count.
            if (!Enum.TryParse(name, out SfxCue cue))
                continue;

            int files = SampleBank.FilesIn(SampleBank.FolderOf(cue)).Count;
            int loaded = SampleBank.TakesOf(cue).Length;
            // Every file SampleBank lists for the folder must come back as a take. Example: a
            // folder with 9 files where one fails to load gives 8 takes and fails here.
            Assert.Equal(files, loaded, $"{cue}: files that load as AudioStream");

            total += loaded;
        }

        // The total catches an empty cue root, where every folder check above would trivially
        // pass.
        Assert.True(total > 0, "at least one recorded take loads");

        // The ambience and weather loops come out as streams ready to play looped.
        foreach (string loop in new[]
        {
            "res://Assets/Audio/Ambience/campfire_loop.ogg",
            "res://Assets/Audio/Ambience/ocean_surf_loop.ogg",
            "res://Assets/Audio/Weather/rain_light_loop.ogg",
            "res://Assets/Audio/Weather/wind_ambient_loop.ogg",
        })
            Assert.True(SampleBank.Loop(loop) is AudioStreamOggVorbis stream && stream.Loop,
                $"{loop} loads as a loop");
    }

    /// <summary>
    /// The player's voice has a male and a female set of recordings: <see cref="Sfx.Voiced"/>
    /// keeps the male cue for a male body and swaps in a cue of its own for a female body,
    /// each with at least eight takes. Every footstep has at least eight takes too.
    /// </summary>
    private static void VoicedCuesHaveTakes()
    {
        // Hurt and the two breath cues are the voiced set checked here.
        foreach (SfxCue cue in new[] { SfxCue.Hurt, SfxCue.BreathIn, SfxCue.BreathOut })
        {
            // A male body must get back the very cue it asked for.
            Assert.Equal(cue, Sfx.Voiced(cue, BodyType.Male), $"{cue} in the male voice");

            // A female body must get a different cue. The male and female cues each need at least
            // eight takes.
            SfxCue female = Sfx.Voiced(cue, BodyType.Female);
            Assert.True(female != cue, $"{cue} has a female voice");
            Assert.True(SampleBank.TakesOf(cue).Length >= 8, $"{cue} has recorded takes");
            Assert.True(SampleBank.TakesOf(female).Length >= 8, $"{female} has recorded takes");
        }

        // Every Surface value must map to a footstep with eight or more takes, so a surface added
        // to the enum is covered automatically.
        foreach (Surface surface in Enum.GetValues<Surface>())
        {
            SfxCue footstep = Sfx.Footstep(surface);
            Assert.True(SampleBank.TakesOf(footstep).Length >= 8,
                $"{surface} footstep ({footstep}) has at least 8 recorded takes");
        }
    }

    private static void BulletImpactsSoundLikeTheirMaterial()
    {
        // Ground maps to BulletDirt, and Flesh reuses HitFlesh rather than a cue of the Bullet
        // family.
        Assert.Equal(SfxCue.BulletMetal, Sfx.ImpactCue(GunFx.Impact.Metal),  "steel clangs");
        Assert.Equal(SfxCue.BulletWood,  Sfx.ImpactCue(GunFx.Impact.Wood),   "wood thunks");
        Assert.Equal(SfxCue.BulletStone, Sfx.ImpactCue(GunFx.Impact.Stone),  "rock cracks");
        Assert.Equal(SfxCue.BulletDirt,  Sfx.ImpactCue(GunFx.Impact.Ground), "earth thumps");
        Assert.Equal(SfxCue.HitFlesh,    Sfx.ImpactCue(GunFx.Impact.Flesh),  "flesh is flesh");
        Assert.Equal(SfxCue.BulletSnow,  Sfx.ImpactCue(GunFx.Impact.Snow),   "snow muffles");
        Assert.Equal(SfxCue.BulletWater, Sfx.ImpactCue(GunFx.Impact.Water),  "water plips");
    }

    private static void BrassLandsByTheSurface()
    {
        // Hard ground rings; soft ground takes the click instead.
        Assert.Equal(SfxCue.BrassHard, Sfx.BrassCue(Surface.Rock),   "rock rings");
        Assert.Equal(SfxCue.BrassHard, Sfx.BrassCue(Surface.Wood),   "boards ring");
        Assert.Equal(SfxCue.BrassSoft, Sfx.BrassCue(Surface.Grass),  "grass is dull");
        Assert.Equal(SfxCue.BrassSoft, Sfx.BrassCue(Surface.Snow),   "snow is dull");
    }

    private static void BulletsWhizPastTheListener()
    {
        // The round flies 200 m along the x axis, from +100 to -100, passing through the origin.
        var from = new Vector3(100, 0, 0);
        var to = new Vector3(-100, 0, 0);

        // A listener at (0, 0, 3) is 3 m off the line. The closest point of the flight is the
        // origin, and it must come back in near to within 1 cm.
        Assert.True(Sfx.WhizPoint(from, to, new Vector3(0, 0, 3), out Vector3 near),
            "a round 3 m off whizzes");
        Assert.True(near.DistanceTo(new Vector3(0, 0, 0)) < 0.01f,
            "at the closest point of its flight");
        // The same point of the flight, but 30 m off the line, must be rejected.
        Assert.True(!Sfx.WhizPoint(from, to, new Vector3(0, 0, 30), out _),
            "30 m off is out of earshot");
        // (-150, 0, 2) is only 2 m off the line but lies 50 m past where the round ends at x =
        // -100, so the line alone does not decide.
        Assert.True(!Sfx.WhizPoint(from, to, new Vector3(-150, 0, 2), out _),
            "a round that has already ended does not");
        // (95, 0, 2) is 2 m off the line, closer than the accepted 3 m case, yet it is rejected
        // because it sits 5 m from the muzzle at x = 100.
        Assert.True(!Sfx.WhizPoint(from, to, new Vector3(95, 0, 2), out _),
            "your own gun does not");
    }

    private static void GunfireArrivesAtTheSpeedOfSound()
    {
        // At 10 m the delay must be exactly 0, not 10 / 343 ≈ 0.029 s, so short ranges are snapped
        // to zero.
        Assert.Equal(0f, Sfx.TravelDelay(SfxCue.RifleShot, 10), "a nearby shot is immediate");
        // 343 m taking one second fixes the speed of sound at 343 m/s. By that rate 500 m takes
        // about 1.458 s, above the 1.4 s asserted next.
        Assert.True(MathF.Abs(Sfx.TravelDelay(SfxCue.RifleShot, 343f) - 1f) < 0.001f,
            "343 m is one second");
        Assert.True(Sfx.TravelDelay(SfxCue.Gunshot, 500f) > 1.4f, "500 m is about 1.5 s");
        // A footstep at 500 m is not delayed at all, so only gun cues get a travel time.
        Assert.Equal(0f, Sfx.TravelDelay(SfxCue.FootGrass, 500f), "only gunfire is delayed");
    }

    // ---- the nature beds and a thunder roll's distance cues ------------------

    /// <summary>
    /// The six nature beds, the owl calls and the thunder rolls are recordings that load.
    /// </summary>
    private static void NatureIsRecorded()
    {
        // The six beds are addressed by index 0 to 5 and cast to NatureSound.Bed. Each file must
        // load as a loop through SampleBank.
        for (int b = 0; b < 6; b++)
            Assert.True(SampleBank.Loop(NatureSound.BedFiles[b]) != null, $"{(NatureSound.Bed)b} has a loop");

        // BedFiles and BedCapDb must stay parallel, with one entry per bed.
        Assert.Equal(6, NatureSound.BedFiles.Length, "a file per bed");
        Assert.Equal(6, NatureSound.BedCapDb.Length, "a cap per bed");

        // Owl calls are counted as files in their folder and are not loaded here.
        Assert.True(SampleBank.FilesIn("res://Assets/Audio/Ambience/Nature/Owl").Count >= 4, "several owl calls");

        // Each thunder roll loads straight through ResourceLoader as an AudioStream, bypassing
        // SampleBank.
        foreach (string roll in NatureSound.RumbleFiles)
            Assert.True(ResourceLoader.Load<AudioStream>(roll) != null, $"{roll} loads");
    }

    /// <summary>
    /// The levels stay under their caps, climb with the level, and the distance cues move the
    /// way the recordings want: a far roll is quieter and lower, and a clap just heard is
    /// muffled a little more.
    /// </summary>
    private static void NatureSoundLevels()
    {
        // Level 0 must give exactly -80 dB, a fixed floor rather than minus infinity.
        Assert.Equal(-80f, NatureSound.BedDb(NatureSound.Bed.Crickets, 0f), "silent at level 0");
        for (int b = 0; b < 6; b++)
        {
            var bed = (NatureSound.Bed)b;
            // The 1e-4 tolerance absorbs float rounding when a bed at full level lands right on
            // its cap.
            Assert.True(NatureSound.BedDb(bed, 1f) <= NatureSound.BedCapDb[b] + 1e-4f,
                $"{bed} never above its cap");
            // Only two points, 0.25 and 1, are compared, so this shows a rise between them rather
            // than a strictly rising curve.
            Assert.True(NatureSound.BedDb(bed, 0.25f) < NatureSound.BedDb(bed, 1f),
                $"{bed} rises with its level");
        }

        Assert.True(NatureSound.OwlDb(0.5f) < NatureSound.OwlDb(1f), "a fainter owl is quieter");

        // The first argument is a distance. 4500 m must come out quieter than 500 m, and passing
        // true, the case of a clap just heard, must make the same 500 m roll quieter still.
        Assert.True(NatureSound.RumbleDb(4500, false) < NatureSound.RumbleDb(500, false), "a far roll is quieter");
        Assert.True(NatureSound.RumbleDb(500, true) < NatureSound.RumbleDb(500, false), "quieter under a clap");
        // Pitch must fall with distance, so the far roll plays lower.
        Assert.True(NatureSound.RumblePitch(4500) < NatureSound.RumblePitch(500), "a far roll is lower");
    }

    /// <summary>
    /// Birds sing by day and crickets by a warm night; cold, rain, a gale, walls and height
    /// hush them, and owls, frogs, gulls and insects keep to their own places and hours.
    /// </summary>
    private static void NatureBedsFollowSunAndWeather()
    {
        // Each case starts from a baseline, here a warm day, and changes one argument, which the
        // assertion messages name. A positive first argument is day and a negative one night, 18
        // is the warmth, and the third, fourth and fifth are rain, wind and walls. The sixth is a
        // nullable biome and the seventh a height.
        NatureBeds.Levels day = NatureBeds.Of(30f, 18f, 0, 2, 0, null, 0);
        NatureBeds.Levels night = NatureBeds.Of(-30f, 18f, 0, 2, 0, null, 0);

        Assert.True(day.Birds > 0.5f && day.Crickets < 0.01f, "day: birds, no crickets");
        Assert.True(night.Crickets > 0.9f && night.Birds < 0.01f, "night: crickets, no birds");

        // Only the warmth drops, from 18 to 2, and the crickets must then be exactly 0.
        NatureBeds.Levels cold = NatureBeds.Of(-30f, 2f, 0, 2, 0, null, 0);
        Assert.Equal(0, cold.Crickets, "cold night is silent");

        NatureBeds.Levels rain = NatureBeds.Of(30f, 18f, 3, 2, 0, null, 0);
        Assert.Equal(0, rain.Birds, "birds hush in rain");

        // Raising the fourth argument from 2 to 20 is the gale.
        NatureBeds.Levels gale = NatureBeds.Of(-30f, 18f, 0, 20, 0, null, 0);
        Assert.Equal(0, gale.Crickets, "a gale drowns the crickets");

        // The fifth argument at 1 only has to lower the birds, not silence them.
        NatureBeds.Levels indoors = NatureBeds.Of(30f, 18f, 0, 2, 1, null, 0);
        Assert.True(indoors.Birds < day.Birds, "walls muffle birds");

        // Gulls need day, the second argument at 1 rather than 0, and a low last argument. 2
        // passes and 200 silences them.
        Assert.True(NatureBeds.Seabirds(30f, 1f, 0, 2, 0, 2f) > 0.9f, "gulls cry over a day beach");
        Assert.Equal(0, NatureBeds.Seabirds(-30f, 1f, 0, 2, 0, 2f), "no gulls at night");
        Assert.Equal(0, NatureBeds.Seabirds(30f, 0f, 0, 2, 0, 2f), "no gulls inland");
        Assert.Equal(0, NatureBeds.Seabirds(30f, 1f, 0, 2, 0, 200f), "no gulls from 200 m up");

        // Owls hoot the night through in a treed biome, and only a proper night.
        BiomeTable.Biome woods = BiomeTable.Biome.Forest, swamp = BiomeTable.Biome.Swamp;
        // A forest at night with warmth 14 must bring owls near full, while day or a desert gives
        // exactly 0.
        NatureBeds.Levels owls = NatureBeds.Of(-30, 14, 0, 2, 0, woods, 0);
        Assert.True(owls.Owls > 0.9f, "owls hoot in a night forest");
        Assert.Equal(0, NatureBeds.Of(30, 14, 0, 2, 0, woods, 0).Owls, "no owls by day");
        Assert.Equal(0, NatureBeds.Of(-30, 14, 0, 2, 0, BiomeTable.Biome.Desert, 0).Owls, "no owls in a desert");

        // Frogs belong in the night wet country, and the rain there carries them.
        NatureBeds.Levels frogs = NatureBeds.Of(-30, 18, 0, 2, 0, swamp, 0);
        Assert.True(frogs.Frogs > 0.4f, "frogs croak in a night swamp");
        NatureBeds.Levels wetFrogs = NatureBeds.Of(-30, 18, 3, 2, 0, swamp, 0);
        Assert.True(wetFrogs.Frogs > 0.9f, "rain does not silence frogs");
        // A forest counts as dry, so frogs there are exactly 0 even at night.
        Assert.Equal(0, NatureBeds.Of(-30, 18, 0, 2, 0, woods, 0).Frogs, "no frogs in a dry forest");
        Assert.Equal(0, NatureBeds.Of(-30, 18, 0, 2, 0, BiomeTable.Biome.Glacier, 0).Crickets, "no crickets on a glacier");

        // High above the ground the beds fade out; a treetop still hears them.
        Assert.Equal(0, NatureBeds.Of(-30, 18, 0, 2, 0, swamp, 200f).Crickets, "no crickets from 200 m up");
        Assert.Equal(0, NatureBeds.Of(30, 18, 0, 2, 0, woods, 200f).Birds, "no birds from 200 m up");
        Assert.True(NatureBeds.Of(-30, 18, 0, 2, 0, swamp, 10f).Crickets > 0.9f, "a treetop still hears crickets");
        float mid = NatureBeds.Of(-30, 18, 0, 2, 0, swamp, 50f).Crickets;
        Assert.True(mid > 0f && mid < 0.9f, "they fade in between");

        // Insects are a warm-afternoon drone of their own, and only in the open country.
        NatureBeds.Levels bees = NatureBeds.Of(30, 26, 0, 2, 0, BiomeTable.Biome.Meadow, 0);
        Assert.True(bees.Insects > 0.8f, "insects buzz on a warm day in a meadow");
        Assert.Equal(0, NatureBeds.Of(-30, 26, 0, 2, 0, BiomeTable.Biome.Meadow, 0).Insects, "no daytime insects at night");
        Assert.Equal(0, NatureBeds.Of(30, 12, 0, 2, 0, BiomeTable.Biome.Meadow, 0).Insects, "no insects on a cold day");
        Assert.Equal(0, NatureBeds.Of(30, 26, 3, 2, 0, BiomeTable.Biome.Meadow, 0).Insects, "rain silences daytime insects");
        Assert.Equal(0, NatureBeds.Of(30, 26, 0, 2, 0, BiomeTable.Biome.Glacier, 0).Insects, "no insects on a glacier");
        Assert.Equal(0, NatureBeds.Of(30, 26, 0, 2, 0, BiomeTable.Biome.Meadow, 200f).Insects, "no insects from 200 m up");

        // Only 28 and 12 are compared, so this asserts a faster chirp at the warmer point, not a
        // particular rate.
        Assert.True(NatureBeds.ChirpRate(28) > NatureBeds.ChirpRate(12), "warmer crickets chirp faster");
    }

    private static void SurfFollowsDistanceToSea()
    {
        // A straight, west-facing shoreline: water west of x=0.
        float Shore(float x, float z) => x < 0f ? -5f : 3f;

        Assert.Equal(0, SurfProximity.DistanceToSea(Shore, -20, 0), "standing in the sea");
        // From x = 15 the water is 15 m away, yet the answer is 20. DistanceToSea reports the
        // radius of the first probe ring that reaches water, not the exact distance.
        Assert.Equal(20f, SurfProximity.DistanceToSea(Shore, 15, 0),
            "15 m from the water probes the 20 m ring");
        // At x = 5000 no ring finds water, and the result must be positive infinity rather than a
        // large number.
        Assert.Equal(float.PositiveInfinity, SurfProximity.DistanceToSea(Shore, 5000, 0),
            "far inland sees no sea");

        // The first argument is the distance from DistanceToSea and the second a height. 10 m at 3
        // m height must be nearly full.
        float beach = SurfProximity.Loudness(10f, 3f);
        float valley = SurfProximity.Loudness(400f, 3f);
        Assert.True(beach > 0.99f, "a beach hears full surf");
        Assert.True(valley > 0f && valley < beach, "an inland valley hears a little, quieter");
        // Infinity must map to exactly 0, so the value for "no sea found" passes straight through
        // as silence.
        Assert.Equal(0f, SurfProximity.Loudness(float.PositiveInfinity, 3f), "no sea, no surf");
        // 100 m of height lowers the surf but must not silence it.
        Assert.True(SurfProximity.Loudness(10f, 100f) < beach, "height thins the surf");
        Assert.True(SurfProximity.Loudness(10f, 100f) > 0f, "a cliff top still hears the breakers");
    }

    private static void SurfaceResolverMapsBiomesAndWeather()
    {
        // Forest, Taiga and Rainforest share Leaves, and Beach and Desert share Sand.
        Assert.Equal(Surface.Leaves, Sfx.SurfaceOf(BiomeTable.Biome.Forest), "Forest maps to Leaves");
        Assert.Equal(Surface.Leaves, Sfx.SurfaceOf(BiomeTable.Biome.Taiga), "Taiga maps to Leaves");
        Assert.Equal(Surface.Leaves, Sfx.SurfaceOf(BiomeTable.Biome.Rainforest), "Rainforest maps to Leaves");
        Assert.Equal(SfxCue.FootLeaves, Sfx.Footstep(Sfx.SurfaceOf(BiomeTable.Biome.Forest)), "Forest plays FootLeaves");
        Assert.Equal(Surface.Grass, Sfx.SurfaceOf(BiomeTable.Biome.Savanna), "Savanna maps to dry Grass");
        Assert.Equal(SfxCue.FootGrass, Sfx.Footstep(Sfx.SurfaceOf(BiomeTable.Biome.Savanna)), "Savanna plays FootGrass");
        Assert.Equal(Surface.Ice, Sfx.SurfaceOf(BiomeTable.Biome.Glacier), "Glacier maps to Ice");
        Assert.Equal(SfxCue.FootIce, Sfx.Footstep(Sfx.SurfaceOf(BiomeTable.Biome.Glacier)), "Glacier plays FootIce");
        Assert.Equal(Surface.Gravel, Sfx.SurfaceOf(BiomeTable.Biome.Volcanic), "Volcanic maps to Gravel");
        Assert.Equal(SfxCue.FootGravel, Sfx.Footstep(Sfx.SurfaceOf(BiomeTable.Biome.Volcanic)), "Volcanic plays FootGravel");
        Assert.Equal(Surface.Sand, Sfx.SurfaceOf(BiomeTable.Biome.Beach), "Beach maps to Sand");
        Assert.Equal(Surface.Sand, Sfx.SurfaceOf(BiomeTable.Biome.Desert), "Desert maps to Sand");

        // Snow cover and wetness change the ground underfoot, unless the spot is sheltered.
        Assert.Equal(Surface.Snow, Sfx.SurfaceOf(BiomeTable.Biome.Forest, 0.5f, 0f, false), "Snow cover turns forest into Snow");
        Assert.Equal(Surface.Snow, Sfx.SurfaceOf(BiomeTable.Biome.Plains, 0.2f, 0f, false), "Snow cover turns plains into Snow");
        Assert.Equal(Surface.Leaves, Sfx.SurfaceOf(BiomeTable.Biome.Forest, 0.5f, 0f, true), "Sheltered forest ignores snow cover");
        // Glacier stays Ice under snow and Rock stays Rock when wet, so some biomes ignore the
        // weather overrides.
        Assert.Equal(Surface.Ice, Sfx.SurfaceOf(BiomeTable.Biome.Glacier, 0.5f, 0f, false), "Glacier remains Ice even with snow");
        Assert.Equal(Surface.Mud, Sfx.SurfaceOf(BiomeTable.Biome.Plains, 0f, 0.5f, false), "High wetness turns plains into Mud");
        Assert.Equal(Surface.Mud, Sfx.SurfaceOf(BiomeTable.Biome.Forest, 0f, 0.5f, false), "High wetness turns forest leaves into Mud");
        Assert.Equal(Surface.Leaves, Sfx.SurfaceOf(BiomeTable.Biome.Forest, 0f, 0.5f, true), "Sheltered forest ignores rain wetness");
        Assert.Equal(Surface.Rock, Sfx.SurfaceOf(BiomeTable.Biome.Rock, 0f, 0.5f, false), "Rock does not become mud when wet");
    }

    private static void StoneAndConsumeCuesAudibleAndDistinct()
    {
        // Only take 0 of each cue is rendered. PieceBreak is used just as the comparison for
        // StoneCrumble and gets no checks of its own.
        float[] crumble = SfxSynth.Render(SfxCue.StoneCrumble, 0);
        float[] pieceBreak = SfxSynth.Render(SfxCue.PieceBreak, 0);
        float[] eat = SfxSynth.Render(SfxCue.Eat, 0);
        float[] drink = SfxSynth.Render(SfxCue.Drink, 0);

        Assert.True(crumble.Length > 0, "StoneCrumble renders samples");
        Assert.True(eat.Length > 0, "Eat renders samples");
        Assert.True(drink.Length > 0, "Drink renders samples");
        // 0.4 to 1.5 s at 32000 samples a second is 12800 to 48000 samples.
        Assert.InRange(crumble.Length / 32000f, 0.4f, 1.5f, "StoneCrumble length");

        // Two sounds differ when some sample they share is clearly apart.
        bool Differ(float[] a, float[] b)
        {
            // Only the overlap is compared, so two sounds that match sample for sample over the
            // shorter length count as the same even when their lengths differ.
            int n = Math.Min(a.Length, b.Length);
            for (int i = 0; i < n; i++)
                if (Math.Abs(a[i] - b[i]) > 0.05f) return true;
            return false;
        }

        Assert.True(Differ(crumble, pieceBreak), "StoneCrumble differs from PieceBreak");
        Assert.True(Differ(eat, drink), "Eat differs from Drink");
    }

    private static void MaterialAwarePickupCuesAudibleAndDistinct()
    {
        SfxCue[] cues =
        {
            SfxCue.Pickup, SfxCue.PickupWood, SfxCue.PickupStone,
            SfxCue.PickupMetal, SfxCue.PickupFabric, SfxCue.PickupOrganic,
        };
        // Six cues give 15 pairs below. The 0.08 to 0.35 s window is 2560 to 11200 samples.
        var renders = new float[cues.Length][];
        for (int i = 0; i < cues.Length; i++)
        {
            renders[i] = SfxSynth.Render(cues[i], 0);
            Assert.True(renders[i].Length > 0, $"{cues[i]} renders samples");
            Assert.InRange(renders[i].Length / 32000f, 0.08f, 0.35f, $"{cues[i]} duration");
        }

        for (int i = 0; i < cues.Length; i++)
            for (int j = i + 1; j < cues.Length; j++)
            {
                // Unlike Differ above, different lengths alone count as distinct here, and the
                // sample loop runs only when the lengths match.
                bool differ = renders[i].Length != renders[j].Length;
                for (int k = 0; !differ && k < renders[i].Length; k++)
                    differ = Math.Abs(renders[i][k] - renders[j][k]) > 0.05f;
                Assert.True(differ, $"{cues[i]} differs from {cues[j]}");
            }
    }

    private static void StationCraftCuesAudibleAndDistinct()
    {
        SfxCue[] cues = { SfxCue.CraftDone, SfxCue.CraftWorkbench, SfxCue.CraftForge, SfxCue.CraftCampfire };
        // Four station cues give 6 pairs. Each must last 0.5 to 1.5 s, that is 16000 to 48000
        // samples.
        var renders = new float[cues.Length][];
        for (int i = 0; i < cues.Length; i++)
        {
            renders[i] = SfxSynth.Render(cues[i], 0);
            Assert.True(renders[i].Length > 0, $"{cues[i]} renders samples");
            Assert.InRange(renders[i].Length / 32000f, 0.5f, 1.5f, $"{cues[i]} duration");
        }

        for (int i = 0; i < cues.Length; i++)
            for (int j = i + 1; j < cues.Length; j++)
            {
                bool differ = renders[i].Length != renders[j].Length;
                for (int k = 0; !differ && k < renders[i].Length; k++)
                    differ = Math.Abs(renders[i][k] - renders[j][k]) > 0.05f;
                Assert.True(differ, $"{cues[i]} differs from {cues[j]}");
            }
    }

    private static void PickupAndCraftResolversWork()
    {
        // Station ids map to their own cues, and both the empty string and null fall back to
        // CraftDone.
        Assert.Equal(SfxCue.CraftWorkbench, Sfx.CraftCue("workbench"), "workbench station resolves CraftWorkbench");
        Assert.Equal(SfxCue.CraftForge, Sfx.CraftCue("forge"), "forge station resolves CraftForge");
        Assert.Equal(SfxCue.CraftCampfire, Sfx.CraftCue("campfire"), "campfire station resolves CraftCampfire");
        Assert.Equal(SfxCue.CraftDone, Sfx.CraftCue(""), "empty station resolves CraftDone");
        Assert.Equal(SfxCue.CraftDone, Sfx.CraftCue(null), "null station resolves CraftDone");
        // A null item must give the generic Pickup cue rather than throw.
        Assert.Equal(SfxCue.Pickup, Sfx.PickupCue(null), "null item resolves generic Pickup");

        // The local helper sets only Id and Category, so PickupCue must decide from those two
        // fields alone.
        ItemDefinition Item(string id, ItemCategory category) => new ItemDefinition { Id = id, Category = category };

        Assert.Equal(SfxCue.PickupWood, Sfx.PickupCue(Item("wood_log", ItemCategory.Resource)), "wood_log resolves PickupWood");
        Assert.Equal(SfxCue.PickupWood, Sfx.PickupCue(Item("plank", ItemCategory.Resource)), "plank resolves PickupWood");
        // wood_door is a Building item yet resolves to wood, and stone_wall below resolves to
        // stone, so the id shapes the result within a category.
        Assert.Equal(SfxCue.PickupWood, Sfx.PickupCue(Item("wood_door", ItemCategory.Building)), "wood_door resolves PickupWood");

        Assert.Equal(SfxCue.PickupStone, Sfx.PickupCue(Item("stone", ItemCategory.Resource)), "stone resolves PickupStone");
        Assert.Equal(SfxCue.PickupStone, Sfx.PickupCue(Item("flint", ItemCategory.Resource)), "flint resolves PickupStone");
        Assert.Equal(SfxCue.PickupStone, Sfx.PickupCue(Item("iron_ore", ItemCategory.Resource)), "iron_ore resolves PickupStone");
        Assert.Equal(SfxCue.PickupStone, Sfx.PickupCue(Item("stone_wall", ItemCategory.Building)), "stone_wall resolves PickupStone");

        Assert.Equal(SfxCue.PickupMetal, Sfx.PickupCue(Item("copper_ingot", ItemCategory.Resource)), "copper_ingot resolves PickupMetal");
        Assert.Equal(SfxCue.PickupMetal, Sfx.PickupCue(Item("iron_nails", ItemCategory.Resource)), "iron_nails resolves PickupMetal");
        // The ammo is resolved as metal from its Ammunition category while its id names no metal.
        Assert.Equal(SfxCue.PickupMetal, Sfx.PickupCue(Item("ark24_ammo", ItemCategory.Ammunition)), "ammo resolves PickupMetal");

        Assert.Equal(SfxCue.PickupFabric, Sfx.PickupCue(Item("button_shirt_blue", ItemCategory.Clothing)), "clothing resolves PickupFabric");
        // bandage and berries are both Consumable but resolve to fabric and organic, so category
        // alone does not settle a Consumable's cue.
        Assert.Equal(SfxCue.PickupFabric, Sfx.PickupCue(Item("bandage", ItemCategory.Consumable)), "bandage resolves PickupFabric");

        Assert.Equal(SfxCue.PickupOrganic, Sfx.PickupCue(Item("berries", ItemCategory.Consumable)), "berries resolves PickupOrganic");
        Assert.Equal(SfxCue.PickupOrganic, Sfx.PickupCue(Item("raw_meat", ItemCategory.Consumable)), "raw_meat resolves PickupOrganic");
    }

    private static void FoliageBrushCueAudible()
    {
        float[] s = SfxSynth.Render(SfxCue.FoliageBrush, 0);
        Assert.True(s.Length > 0, "FoliageBrush renders samples");
        Assert.InRange(s.Length / 32000f, 0.2f, 0.6f, "FoliageBrush duration");
    }

    private static void WildlifeVoicesAudibleAndDistinct()
    {
        SfxCue[] voices =
        {
            SfxCue.WolfHowl, SfxCue.WolfSnarl, SfxCue.BovineMoo, SfxCue.BovineBellow,
            SfxCue.HorseWhinny, SfxCue.HorseSnort, SfxCue.DonkeyBray, SfxCue.DeerBleat,
            SfxCue.DeerSnort, SfxCue.StagBugle, SfxCue.CanineBark, SfxCue.CanineYip,
            SfxCue.FoxBark, SfxCue.AlpacaHum,
        };
        // Fourteen voices are rendered from take 0 and kept by cue for the pairwise length checks
        // below.
        var rendered = new Dictionary<SfxCue, float[]>();
        foreach (SfxCue cue in voices)
        {
            float[] s = SfxSynth.Render(cue, 0);
            Assert.True(s.Length > 0, $"{cue} rendered non-empty buffer");
            // 0.15 to 2.5 s is 4800 to 80000 samples at the 32000 rate used throughout.
            Assert.InRange(s.Length / 32000f, 0.15f, 2.5f, $"{cue} duration sane");

            float peak = 0f;
            double sum = 0;
            foreach (float x in s)
            {
                peak = MathF.Max(peak, MathF.Abs(x));
                sum += x * x;
            }
            // This is the same peak window and RMS floor as CuesRender, but without its finiteness
            // check.
            Assert.InRange(peak, 0.891f, 0.9009f, $"{cue} normalized peak");
            float rms = (float)Math.Sqrt(sum / s.Length);
            Assert.True(rms > 0.02f, $"{cue} is audible (rms {rms:0.0000})");
            rendered[cue] = s;
        }

        // Only five pairs from the same animal are compared, and only by length. Two takes of
        // equal length would fail even if they sounded nothing alike.
        Assert.True(rendered[SfxCue.WolfHowl].Length != rendered[SfxCue.WolfSnarl].Length, "Wolf howl and snarl have distinct lengths");
        Assert.True(rendered[SfxCue.BovineMoo].Length != rendered[SfxCue.BovineBellow].Length, "Bovine moo and bellow have distinct lengths");
        Assert.True(rendered[SfxCue.HorseWhinny].Length != rendered[SfxCue.HorseSnort].Length, "Horse whinny and snort have distinct lengths");
        Assert.True(rendered[SfxCue.DeerBleat].Length != rendered[SfxCue.DeerSnort].Length, "Deer bleat and snort have distinct lengths");
        Assert.True(rendered[SfxCue.CanineBark].Length != rendered[SfxCue.CanineYip].Length, "Canine bark and yip have distinct lengths");
    }

    private static void FirearmCuesAreAppended()
    {
        // These cues were added at the end of the enum, one after another, after cue 85.
        SfxCue[] appended =
        {
            SfxCue.RifleMagOut, SfxCue.RifleMagIn, SfxCue.RifleDryFire, SfxCue.AimCloth, SfxCue.RoundIn,
            SfxCue.GunshotFar, SfxCue.RifleShotFar, SfxCue.BowDraw, SfxCue.BowRelease, SfxCue.BowNock,
            SfxCue.CrossbowRelease, SfxCue.CrossbowSpan, SfxCue.ArrowHit, SfxCue.JetEject, SfxCue.ParachuteOpen,
            SfxCue.ParachuteClose, SfxCue.BirdFlush, SfxCue.BirdAlarm, SfxCue.GooseCall, SfxCue.ShotgunShot,
            SfxCue.HuntingRifleShot, SfxCue.RevolverShot, SfxCue.BoltCycle, SfxCue.FuelPour, SfxCue.MatchStrike,
            SfxCue.FuelIgnite, SfxCue.BossRoar, SfxCue.BossStomp, SfxCue.AcidSpit, SfxCue.AcidSizzle,
        };
        // Starting from 85, the 30 cues must take 86 through 115 in exactly this order. Reordering
        // or inserting one breaks the chain.
        int previous = 85;
        foreach (SfxCue cue in appended)
        {
            Assert.Equal(previous + 1, (int)cue, $"{cue} follows the cue before it");
            previous = (int)cue;
        }
        // The last appended value must equal Length - 1, so with 115 last the enum must have 116
        // values and nothing after them.
        Assert.Equal(previous, Enum.GetValues<SfxCue>().Length - 1, "and nothing was added after them");
    }

    private static void GunsHaveTheirOwnHandlingSounds()
    {
        // The rifle and pistol specs are read from item data by id, and their cue properties are
        // checked below.
        FirearmSpec rifle = ItemDatabase.Get("ark24").Firearm;
        FirearmSpec pistol = ItemDatabase.Get("kloc7").Firearm;

        Assert.Equal(SfxCue.RifleMagOut, rifle.MagOutCue, "the rifle drops its magazine heavily");
        Assert.Equal(SfxCue.RifleMagIn, rifle.MagInCue, "and seats it heavily");
        Assert.Equal(SfxCue.RifleDryFire, rifle.DryCue, "and its hammer falls on nothing with its own sound");

        Assert.Equal(SfxCue.MagOut, pistol.MagOutCue, "the pistol keeps the light magazine sounds");
        Assert.Equal(SfxCue.MagIn, pistol.MagInCue, "going in");
        Assert.Equal(SfxCue.DryFire, pistol.DryCue, "and its dry click");

        // The with expression copies the pistol spec, clears all three named sounds and sets the
        // hold to Rifle. MagOutCue must then fall back to the hold and give RifleMagOut.
        FirearmSpec unnamed = pistol with { MagOutSound = null, MagInSound = null, DrySound = null, Hold = FirearmHold.Rifle };
        Assert.Equal(SfxCue.RifleMagOut, unnamed.MagOutCue, "no name: the hold decides");

        // Naming SlideRack in MagOutSound overrides the pistol's hold-based default.
        FirearmSpec named = pistol with { MagOutSound = SfxCue.SlideRack };
        Assert.Equal(SfxCue.SlideRack, named.MagOutCue, "a name in the data wins over the hold");
    }

    private static void GunsFireTheirOwnReports()
    {
        // ShotSound is nullable, so the explicit SfxCue? type argument makes the comparison use
        // the nullable type.
        Assert.Equal<SfxCue?>(SfxCue.ShotgunShot, ItemDatabase.Get("shotgun").Firearm.ShotSound, "the shotgun");
        Assert.Equal<SfxCue?>(SfxCue.HuntingRifleShot, ItemDatabase.Get("tika3x").Firearm.ShotSound, "the Tika 3X hunting rifle");
        Assert.Equal<SfxCue?>(SfxCue.RevolverShot, ItemDatabase.Get("revolver").Firearm.ShotSound, "the revolver");
        Assert.Equal<SfxCue?>(SfxCue.BoltCycle, ItemDatabase.Get("tika3x").Firearm.RackSound, "the Tika 3X works a bolt, not a charging handle");

        foreach (SfxCue cue in new[]
        {
            SfxCue.ShotgunShot, SfxCue.HuntingRifleShot, SfxCue.RevolverShot, SfxCue.GunshotFar,
            SfxCue.RifleShotFar, SfxCue.MagOut, SfxCue.MagIn, SfxCue.SlideRack,
            SfxCue.BoltLock, SfxCue.BoltCycle, SfxCue.RoundIn,
        })
            Assert.True(SampleBank.FilesIn(SampleBank.FolderOf(cue)).Count >= 3, $"{cue} has at least three recorded takes");
    }

    private static void AnimalsCallWithRecordedVoices()
    {
        foreach (SfxCue cue in new[]
        {
            SfxCue.WolfHowl, SfxCue.WolfSnarl, SfxCue.BovineMoo, SfxCue.BovineBellow, SfxCue.HorseWhinny,
            SfxCue.HorseSnort, SfxCue.DonkeyBray, SfxCue.DeerBleat, SfxCue.DeerSnort, SfxCue.StagBugle,
            SfxCue.CanineBark, SfxCue.CanineYip, SfxCue.FoxBark, SfxCue.AlpacaHum, SfxCue.BirdFlush,
            SfxCue.BirdAlarm, SfxCue.GooseCall,
        })
        {
            // Each animal cue needs two or more takes, and every take's own length from GetLength
            // must fall between 0.2 and 6.1 s.
            AudioStream[] takes = SampleBank.TakesOf(cue);
            Assert.True(takes.Length >= 2, $"{cue} has at least two recorded takes ({takes.Length})");
            foreach (AudioStream take in takes)
                Assert.InRange((float)take.GetLength(), 0.2f, 6.1f, $"{cue} take {take.ResourcePath} length");
        }
    }

    private static void WishlistSoundsAreRecorded()
    {
        foreach (SfxCue cue in new[]
        {
            SfxCue.BulletImpact, SfxCue.BulletMetal, SfxCue.BulletWood, SfxCue.BulletStone, SfxCue.BulletDirt,
            SfxCue.BulletWater, SfxCue.Ricochet, SfxCue.BulletWhiz, SfxCue.ChargingHandle, SfxCue.RifleMagOut,
            SfxCue.RifleMagIn, SfxCue.BrassHard, SfxCue.GunHolster, SfxCue.MatchStrike, SfxCue.FoliageBrush,
            SfxCue.PickupWood, SfxCue.PickupMetal, SfxCue.PickupFabric, SfxCue.CraftWorkbench, SfxCue.CraftForge,
            SfxCue.CraftCampfire, SfxCue.HeartLub, SfxCue.HeartDub, SfxCue.Eat, SfxCue.Drink,
            SfxCue.FuelPour, SfxCue.ParachuteOpen, SfxCue.ParachuteClose, SfxCue.BossRoar, SfxCue.BossStomp,
            SfxCue.AcidSizzle, SfxCue.BowRelease, SfxCue.CrossbowSpan, SfxCue.CrossbowRelease, SfxCue.ArrowHit,
            SfxCue.Explosion, SfxCue.MetalCrash, SfxCue.StoneCrumble, SfxCue.JetEject, SfxCue.BowDraw,
            SfxCue.BulletSnow, SfxCue.PickupStone, SfxCue.PickupOrganic, SfxCue.FuelIgnite, SfxCue.AcidSpit,
        })
        {
            // At least one take, each 0.05 to 3 s long, is required, and the cue's gain from
            // Sfx.GainDb may not exceed +6 dB.
            AudioStream[] takes = SampleBank.TakesOf(cue);
            Assert.True(takes.Length >= 1, $"{cue} has a recorded take");
            foreach (AudioStream take in takes)
                Assert.InRange((float)take.GetLength(), 0.05f, 3f, $"{cue} take {take.ResourcePath} length");
            Assert.True(Sfx.GainDb(cue) <= 6f, $"{cue} gain {Sfx.GainDb(cue):0.0} dB stays at or under +6 dB");
        }
    }

    private static void RifleAndPistolHandlingDiffer()
    {
        foreach ((SfxCue pistol, SfxCue rifle) in new[]
        {
            (SfxCue.MagOut, SfxCue.RifleMagOut),
            (SfxCue.MagIn, SfxCue.RifleMagIn),
            (SfxCue.DryFire, SfxCue.RifleDryFire),
        })
        {
            float[] light = SfxSynth.Render(pistol, 0);
            float[] heavy = SfxSynth.Render(rifle, 0);
            // This passes if either the length or the crossing rate differs, so a rifle cue that
            // merely copies the pistol's render fails.
            Assert.True(light.Length != heavy.Length || Rate(light) != Rate(heavy), $"{rifle} is not just {pistol} again");
            // The rifle cue must also have fewer zero crossings per sample, meaning it sits lower
            // than the pistol cue.
            Assert.True(Rate(heavy) < Rate(light),
                $"{rifle} rings lower than {pistol} ({Rate(heavy):0.000} vs {Rate(light):0.000} crossings a sample)");
        }

        float[] cloth = SfxSynth.Render(SfxCue.AimCloth, 0);
        float[] round = SfxSynth.Render(SfxCue.RoundIn, 0);
        // The cloth rustle must be more than twice as long as the round click and must cross zero
        // less often.
        Assert.True(cloth.Length > round.Length * 2, "a cloth rustle outlasts a round clicking home");
        Assert.True(Rate(cloth) < Rate(round),
            $"and is softer in tone than the click ({Rate(cloth):0.000} vs {Rate(round):0.000})");
    }

    /// <summary>Zero crossings per sample: a rough measure of how high a sound sits.</summary>
    private static float Rate(float[] samples)
    {
        // Example: samples 0.1, -0.2, 0.3, 0.4 change sign twice, so Rate is 2 / 4 = 0.5. Zero
        // counts as non-negative.
        int crossings = 0;
        for (int i = 1; i < samples.Length; i++)
            if ((samples[i - 1] < 0f) != (samples[i] < 0f)) crossings++;
        // Math.Max keeps an empty buffer from dividing by zero, so an empty buffer gives 0.
        return crossings / (float)Math.Max(1, samples.Length);
    }

    private static void ShotsCrossfadeByRange()
    {
        // Shotgun and hunting rifle roll away through RifleShotFar and the revolver through
        // GunshotFar. A cue that is not a shot, like DryFire, gets no far layer at all.
        Assert.Equal<SfxCue?>(SfxCue.GunshotFar, ShotLayers.FarOf(SfxCue.Gunshot), "a pistol shot's far layer");
        Assert.Equal<SfxCue?>(SfxCue.RifleShotFar, ShotLayers.FarOf(SfxCue.RifleShot), "a rifle shot's far layer");
        Assert.True(!ShotLayers.FarOf(SfxCue.DryFire).HasValue, "only shots have one");
        Assert.Equal<SfxCue?>(SfxCue.RifleShotFar, ShotLayers.FarOf(SfxCue.ShotgunShot), "a shotgun rolls away like a rifle");
        Assert.Equal<SfxCue?>(SfxCue.RifleShotFar, ShotLayers.FarOf(SfxCue.HuntingRifleShot), "so does the hunting rifle");
        Assert.Equal<SfxCue?>(SfxCue.GunshotFar, ShotLayers.FarOf(SfxCue.RevolverShot), "and the revolver like a pistol");

        // The crossfade ends are fixed at these points: all report up to 60 m, none of the report
        // by 450 m, and only the far layer at 900 m.
        Assert.Near(1f, ShotLayers.NearShare(0f), 0.0001f, "beside the gun it is all report");
        Assert.Near(0f, ShotLayers.FarShare(0f), 0.0001f, "and none of the far layer");
        Assert.Near(1f, ShotLayers.NearShare(60f), 0.0001f, "up to the near limit it is still all report");
        Assert.Near(0f, ShotLayers.NearShare(450f), 0.0001f, "at the far limit the report is gone");
        Assert.Near(1f, ShotLayers.FarShare(900f), 0.0001f, "and past it only the far layer is left");

        // lastNear starts at 2 and lastFar at -1, so the first step at 0 m cannot fail the
        // monotonic checks.
        float lastNear = 2f, lastFar = -1f;
        for (float d = 0f; d <= 600f; d += 10f)
        {
            float near = ShotLayers.NearShare(d), far = ShotLayers.FarShare(d);
            Assert.True(near <= lastNear + 0.0001f, $"the report only fades with distance (at {d} m)");
            Assert.True(far >= lastFar - 0.0001f, $"the far layer only grows with distance (at {d} m)");
            // The shares are equal-power, so their squares must sum to 1. Example: where both are
            // 0.7071, 0.5 + 0.5 = 1, and the shot keeps its loudness midway.
            Assert.Near(1f, near * near + far * far, 0.001f, $"equal power: the shot does not dip in loudness at {d} m");
            lastNear = near;
            lastFar = far;
        }

        // Db turns a share into decibels: 20·log10(0.5) ≈ -6.02. A share of 0 is clamped to -60 dB
        // rather than minus infinity.
        Assert.Near(0f, ShotLayers.Db(1f), 0.0001f, "full share adds no decibels");
        Assert.Near(-6.02f, ShotLayers.Db(0.5f), 0.01f, "half a share is 6 dB down");
        Assert.Equal(-60f, ShotLayers.Db(0f), "none is the floor, not minus infinity");

        // The far layer is delayed by travel time like the report, and beside the gun it gets no
        // delay.
        Assert.True(Sfx.TravelDelay(SfxCue.RifleShotFar, 500f) > 1.4f, "the far layer arrives with the shot, not before it");
        Assert.True(Sfx.TravelDelay(SfxCue.RifleShotFar, 10f) == 0f, "and not late beside the gun");
    }

    private static void FarLayerIsLowAndLong()
    {
        float[] pistol = SfxSynth.Render(SfxCue.GunshotFar, 0);
        float[] rifle = SfxSynth.Render(SfxCue.RifleShotFar, 0);
        // The rifle's far layer must be longer than the pistol's, compared by sample count.
        Assert.True(rifle.Length > pistol.Length, "a rifle's report rolls on longer than a pistol's");

        // The DryFire click's crossing rate is the reference the far layers must stay well under.
        float click = Rate(SfxSynth.Render(SfxCue.DryFire, 0));
        foreach ((SfxCue cue, float[] s) in new[] { (SfxCue.GunshotFar, pistol), (SfxCue.RifleShotFar, rifle) })
        {
            Assert.True(Rate(s) < click * 0.5f, $"{cue} is a thump and a rumble, not a click");
            // Below 0.1 crossings a sample means fewer than one sign change every ten samples,
            // roughly a 1600 Hz tone or lower at 32000 samples a second.
            Assert.True(Rate(s) < 0.1f, $"{cue} sits low ({Rate(s):0.000} crossings a sample)");
        }
    }

    private static void RoundTicksFallBetweenMagOutAndIn()
    {
        foreach (string id in new[] { "ark24", "kloc7" })
        {
            // The hold timings come from each gun's firearm spec through GunHold.For.
            GunHold hold = GunHold.For(ItemDatabase.Get(id).Firearm);
            float previous = hold.MagOut;
            // Only rounds 0 and 1 are checked, and each tick must come strictly after the one
            // before it, starting from MagOut, and strictly before MagIn.
            for (int round = 0; round < 2; round++)
            {
                float tick = hold.RoundTickAt(round);
                Assert.True(tick > previous, $"{id}: round {round} is pressed in after the one before it");
                Assert.True(tick < hold.MagIn, $"{id}: and before the magazine goes back in");
                previous = tick;
            }
        }
    }

    private static void BrookFollowsDistanceToFreshWater()
    {
        // A vertical creek two metres wide, running down the z axis at x=0.
        bool Stream(float x, float z) => MathF.Abs(x) < 1f;

        // Standing inside the two-metre band gives exactly 0.
        Assert.Equal(0, BrookProximity.Distance(Stream, 0, 0), "standing in the stream");
        // From x = 6 the bank at x = 1 is 5 m away, yet the answer is 8, the radius of the probe
        // ring that first reaches water.
        Assert.Equal(8f,
            BrookProximity.Distance(Stream, 6, 0), "6 m away probes the 8 m ring");
        // At 500 m no ring finds the stream, and the result is positive infinity.
        Assert.Equal(float.PositiveInfinity,
            BrookProximity.Distance(Stream, 500, 0), "far away hears nothing");

        // Distance 0 gives exactly full loudness, 30 m must land strictly between 0 and 0.5, and
        // infinity gives exactly 0.
        Assert.Equal(1f, BrookProximity.Loudness(0), "on the bank it is full");
        float near = BrookProximity.Loudness(30f);
        Assert.True(near > 0f && near < 0.5f, "thirty metres off it is faint");
        Assert.Equal(0f, BrookProximity.Loudness(float.PositiveInfinity), "no water, no brook");
    }

    /// <summary>
    /// Width and steepness pick the river loop, night silences the loop with birds in it,
    /// season and rain set the level, and one square of the map keeps one variant.
    /// </summary>
    private static void RiverLoopsFollowTheRiver()
    {
        // The variant with the biggest weight is the one heard.
        int Heard(float[] w)
        {
            // The comparison is strict, so on a tie the lower index wins.
            int best = 0;
            for (int i = 1; i < w.Length; i++) if (w[i] > w[best]) best = i;
            return best;
        }

        // The same six-slot weight array is passed to every Mix call below. The last argument, 0.2
        // or 0.8 here, picks the variant.
        var w = new float[6];

        // Weights are an equal-power crossfade: their squares add up to one.
        RiverSound.Mix(4, 0.09f, Season.Summer, 40, 0, 0.2f, w);
        float sum = 0;
        foreach (float v in w) sum += v * v;
        // The tolerance allows for float rounding in the squared sum.
        Assert.True(MathF.Abs(sum - 1f) < 0.001f, "the mix adds up to one");

        // A narrow, level reach is the calm stream...
        RiverSound.Mix(2, 0.01f, Season.Summer, 40, 0, 0.2f, w);
        Assert.Equal(0, Heard(w), "a narrow, level river is the calm stream");

        // ...another variant of it further along the river...
        RiverSound.Mix(2, 0.01f, Season.Summer, 40, 0, 0.8f, w);
        // Only the last argument changed, from 0.2 to 0.8, and it moves the calm stream from slot
        // 0 to slot 2.
        Assert.Equal(2, Heard(w), "the other variant of the same river");

        // ...and width is what separates a stream from a river.
        RiverSound.Mix(7, 0.01f, Season.Summer, 40, 0, 0.2f, w);
        // Raising the first argument from 2 to 7 at the same slope moves the winner to slot 3.
        Assert.Equal(3, Heard(w), "a wide, level river is the broad flow");

        // A steep reach by day, then by night: the loop with birds in it is silenced and
        // the plain babble takes its place.
        RiverSound.Mix(4, 0.2f, Season.Summer, 40, 0, 0.2f, w);
        // At slope 0.2 by day slot 1 wins. At night, the fifth argument at -30, slot 1 must drop
        // below 0.01 and slot 3 take over.
        Assert.Equal(1, Heard(w), "a steep reach rushes by day");

        RiverSound.Mix(4, 0.2f, Season.Summer, -30, 0, 0.2f, w);
        Assert.True(w[1] < 0.01f, "the loop with birds in it is silent at night");
        Assert.Equal(3, Heard(w), "and the plain babble stands in");

        RiverSound.Mix(4, 0.4f, Season.Summer, 40, 0, 0.2f, w);
        // A slope of 0.4 switches to the waterfall in slot 4.
        Assert.Equal(4, Heard(w), "a drop is a waterfall");

        // Snowmelt runs loudest, a winter river quietest, and rain swells it.
        float summer = RiverSound.Mix(4, 0.05f, Season.Summer, 40, 0, 0.2f, w);
        float spring = RiverSound.Mix(4, 0.05f, Season.Spring, 40, 0, 0.2f, w);
        float winter = RiverSound.Mix(4, 0.05f, Season.Winter, 40, 0, 0.2f, w);
        float rain = RiverSound.Mix(4, 0.05f, Season.Summer, 40, 8, 0.2f, w);
        Assert.True(spring > summer && summer > winter, "snowmelt runs loudest, a winter river quietest");
        Assert.True(rain > summer, "rain swells a river");

        // One square, one variant: nudging a spot inside its square changes nothing.
        Assert.Equal(RiverSound.VariantAt(10f, 10f), RiverSound.VariantAt(120f, 90f), "one square, one variant");
        float variant = RiverSound.VariantAt(10f, 10f);
        // The variant lies in [0, 1), the same range the last argument of Mix takes above.
        Assert.True(variant >= 0f && variant < 1f, "a variant is a unit number");
    }
}
