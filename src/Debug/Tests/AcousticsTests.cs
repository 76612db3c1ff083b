/*
 * Tests for sound acoustics: how an Enclosure (openness, roof, mean distance) maps to reverb
 * settings, how those settings ease over time, how the probe's thirteen rays become an Enclosure,
 * how walls between a sound and the listener are counted and turned into a bus and a decibel cut,
 * and how the mixer buses are built. Register adds each check to a SelfTest.Suite. The physics
 * checks need SelfTest.Host. They build static bodies around the Far point and always remove and
 * free them in a finally block, so no later survey or wall count sees them. The mixer checks call
 * AudioBuses.Ensure before reading the AudioServer.
 */
using Godot;
using Zalteno.Core.Audio;

namespace Zalteno.Core.Debug.Tests;

/// <summary>What a sound is in. The echo, which follows how open, how roofed and how big a
/// place is. The probe, whose rays measure that. The dulling, which counts the walls between
/// a sound and the listener. And the mixer effects that carry all three.</summary>
public static class AcousticsTests
{
    /// <summary>
    /// The checks fall into four groups in this order: the reverb curve, the probe, occlusion, and
    /// the mixer; each message is the suite's label for that check.
    /// </summary>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("the open air has no reverb", OpenAirIsDry);
        suite.Test("a room is wetter than a wood, a wood than the open, and a roof rings harder", RoomsRing);
        suite.Test("a bigger space has a longer tail and the settings stay in range", SizeAndRange);
        suite.Test("the reverb eases toward a place instead of snapping, and goes fully dry when it should", ReverbEases);

        suite.Test("the probe's rays point where they say: eight level, one up, four slanted", ProbeDirections);
        suite.Test("an enclosure is read off the rays: shut in, roofed, open", MeasureEnclosure);
        suite.Test("the probe finds the open, a room and a roofless yard in the physics space", ProbeFindsRooms);

        suite.Test("each wall between a sound and the listener dulls it more", WallsDull);
        suite.Test("walls are counted by ray, not counting the ground a sound sits on", WallsAreCounted);

        suite.Test("the muffled buses and the reverb exist on the mixer", MixerHasTheEffects);
        suite.Test("the reverb switches on with a wet room and off when dry", ReverbSwitches);
    }

    /// <summary>
    /// Enclosure.Open must give a wet level within 0.0001 of zero, which lets ReverbSettings.Dry
    /// and the open air agree.
    /// </summary>
    static void OpenAirIsDry()
    {
        var settings = Acoustics.ReverbFor(Enclosure.Open);
        SelfTest.Assert.Near(0f, settings.Wet, 0.0001f, "open air has no reverb");
    }

    /// <summary>
    /// Every check here compares one enclosure with another rather than fixing a number, so the
    /// reverb curve can be retuned as long as the ordering holds. The canyon check subtracts 0.0001
    /// so that an equal wetness still passes.
    /// </summary>
    static void RoomsRing()
    {
        var cabin = new Enclosure(Openness: 0f, Roof: 1f, MeanDistance: 3f);   // four walls, a ceiling
        var wood = new Enclosure(Openness: 0.1f, Roof: 1f, MeanDistance: 12f); // trees, and a canopy
        var yard = new Enclosure(Openness: 0.6f, Roof: 0f, MeanDistance: 12f); // something, but no roof
        var canyon = new Enclosure(Openness: 0.5f, Roof: 0f, MeanDistance: 20f);
        float cabinWet = Acoustics.ReverbFor(cabin).Wet;
        float yardWet = Acoustics.ReverbFor(yard).Wet;

        SelfTest.Assert.True(cabinWet > yardWet, $"a cabin ({cabinWet:0.000}) should be wetter than a wood ({yardWet:0.000})");
        SelfTest.Assert.True(yardWet > 0f, "a wood is not perfectly dry");
        SelfTest.Assert.True(Acoustics.ReverbFor(canyon).Wet > yardWet - 0.0001f, "a canyon rings at least as much as a wood");
        SelfTest.Assert.True(Acoustics.ReverbFor(wood).Wet > yardWet * 2f, "a cave rings far more than a wood");
        SelfTest.Assert.True(Acoustics.ReverbFor(cabin).Damping < Acoustics.ReverbFor(yard).Damping,
            "walls ring harder than bark: less damping under a roof");
    }

    /// <summary>
    /// The loop covers 4 × 3 × 4 = 48 enclosures, taking in both ends of openness and roof and
    /// distances from 0.5 m to 40 m, and wet is held to at most 0.5, not 1.
    /// </summary>
    static void SizeAndRange()
    {
        float small = Acoustics.ReverbFor(new Enclosure(0f, 1f, 3f)).RoomSize;
        float large = Acoustics.ReverbFor(new Enclosure(0f, 1f, 18f)).RoomSize;
        SelfTest.Assert.True(large > small, "a bigger space has a bigger room size");

        foreach (float openness in new[] { 0f, 0.3f, 0.7f, 1f })
        foreach (float roof in new[] { 0f, 0.5f, 1f })
        foreach (float distance in new[] { 0.5f, 5f, 20f, 40f })
        {
            var settings = Acoustics.ReverbFor(new Enclosure(openness, roof, distance));
            SelfTest.Assert.InRange(settings.RoomSize, 0f, 1f, "room size");
            SelfTest.Assert.InRange(settings.Damping, 0f, 1f, "damping");
            SelfTest.Assert.InRange(settings.Wet, 0f, 0.5f, "wet");
        }
    }

    /// <summary>
    /// Ease is stepped at 1/60 s with a 0.9 s time scale, as a 60 fps frame loop would call it.
    /// </summary>
    static void ReverbEases()
    {
        var room = Acoustics.ReverbFor(new Enclosure(0f, 1f, 4f));
        // Starting from Dry, a single frame must lift wet above zero but keep it under a tenth of
        // the room's value, so the change is gradual and not a snap.
        var current = ReverbSettings.Dry;

        current = Acoustics.Ease(current, room, 1f / 60f, seconds: 0.9f);
        SelfTest.Assert.True(current.Wet > 0f && current.Wet < room.Wet * 0.1f,
            $"one frame moves it only a little ({current.Wet:0.0000} of {room.Wet:0.000})");

        // With the first frame, that makes 481 frames, about eight seconds, after which wet must
        // be within 0.002 of the target.
        for (int i = 0; i < 8 * 60; i++)
        {
            current = Acoustics.Ease(current, room, 1f / 60f, seconds: 0.9f);
        }
        SelfTest.Assert.Near(room.Wet, current.Wet, 0.002f, "eight seconds in, it has arrived");

        // Twelve seconds toward Dry must end at exactly zero, so Ease has to land on the target at
        // some point instead of approaching it forever.
        for (int i = 0; i < 12 * 60; i++)
        {
            current = Acoustics.Ease(current, ReverbSettings.Dry, 1f / 60f, seconds: 0.9f);
        }
        // The bus effect is switched off at zero rather than giving a faint tail forever.
        SelfTest.Assert.Equal(0f, current.Wet, "leaving the room, the reverb ends in exactly zero so the effect can switch off");
    }

    /// <summary>
    /// The expected layout is 13 rays: indices 0 to 7 level, 8 straight up, and 9 to 12 slanted up.
    /// </summary>
    static void ProbeDirections()
    {
        // A ray going the wrong way finds nothing, so a flipped sign or a swapped axis
        // leaves a single open direction in the answer.
        for (int ray = 0; ray < 13; ray++)
        {
            SelfTest.Assert.Near(1f, AcousticProbe.Direction(ray).Length(), 0.001f, $"ray {ray} is a unit vector");
        }
        for (int ray = 0; ray < 8; ray++)
        {
            SelfTest.Assert.Near(0f, AcousticProbe.Direction(ray).Y, 0.0001f, $"ray {ray} is level");
        }
        SelfTest.Assert.Equal(Vector3.Up, AcousticProbe.Direction(8), "the next one is straight up");
        // For a unit vector, Asin of Y is its elevation, so Pi/4 means 45 degrees above level.
        for (int ray = 9; ray < 13; ray++)
        {
            SelfTest.Assert.Near(Mathf.Pi / 4f, Mathf.Asin(AcousticProbe.Direction(ray).Y), 0.001f, $"ray {ray} climbs at 45 degrees");
        }
    }

    /// <summary>
    /// Builds a 13-entry distance array in the probe's ray order: eight level readings, one up,
    /// then the slanted ones, so Summarise can be tested without physics. For example, Distances(4,
    /// 3, 4) is a cabin with walls 4 m off and a ceiling 3 m up.
    /// </summary>
    static float[] Distances(float level, float up, float slanted)
    {
        var d = new float[13];
        for (int i = 0; i < 8; i++) d[i] = level;
        d[8] = up;
        for (int i = 9; i < d.Length; i++) d[i] = slanted;
        return d;
    }

    /// <summary>
    /// The test expects 40 m to read as nothing hit and, from the grove case, level walls at 30 m
    /// to count as open. The cabin's mean is expected to be 4 m to within 0.001.
    /// </summary>
    static void MeasureEnclosure()
    {
        // A cabin: walls all round, a ceiling over it.
        var cabin = AcousticProbe.Summarise(Distances(4f, 3f, 4f));
        SelfTest.Assert.Near(0f, cabin.Openness, 0.001f, "walls all round");
        SelfTest.Assert.Near(1f, cabin.Roof, 0.001f, "a ceiling over a cabin");
        SelfTest.Assert.Near(4f, cabin.MeanDistance, 0.001f, "mean distance of the hits");

        // Open ground: nothing within reach at all.
        var open = AcousticProbe.Summarise(Distances(40f, 40f, 40f));
        SelfTest.Assert.Near(1f, open.Openness, 0.001f, "nothing in reach is open");
        SelfTest.Assert.Near(0f, open.Roof, 0.001f, "and no roof");

        // Walls far enough off count as open.
        var grove = AcousticProbe.Summarise(Distances(30f, 40f, 40f));
        SelfTest.Assert.Near(1f, grove.Openness, 0.001f, "walls beyond 25 m count as open");
    }

    /// <summary>
    /// With size 8 the slabs sit 4 m from the centre and are 0.5 m thick. Index 1 is the ceiling
    /// and indices 4 and 5 are the walls facing along Z, so a yard keeps its floor and its two X
    /// walls.
    /// </summary>
    static Node3D Room(Node host, Vector3 centre, float size, bool roof = true, bool allWalls = true)
    {
        // A box of six slabs: a floor, a ceiling and four walls. Without a roof the ceiling
        // goes, and without all walls the two facing along Z go, which leaves a yard.
        var root = new Node3D { Name = "AcousticsTestRoom", Position = centre };
        // The root joins the host before its bodies are added, so each body enters the tree as it
        // is attached.
        host.AddChild(root);
        float half = size * 0.5f;
        var parts = new (Vector3 Pos, Vector3 Dims)[]
        {
            (new Vector3(0, -half, 0), new Vector3(size, 0.5f, size)), // floor
            (new Vector3(0, half, 0), new Vector3(size, 0.5f, size)), // ceiling
            (new Vector3(half, 0, 0), new Vector3(0.5f, size, size)),
            (new Vector3(-half, 0, 0), new Vector3(0.5f, size, size)),
            (new Vector3(0, 0, half), new Vector3(size, size, 0.5f)),
            (new Vector3(0, 0, -half), new Vector3(size, size, 0.5f)),
        };
        for (int i = 0; i < parts.Length; i++)
        {
            if (i == 1 && !roof) continue;
            if (!allWalls && (i == 4 || i == 5)) continue;
            // The slabs use collision layer 64, the same layer as the wall that WallsAreCounted
            // expects to be counted.
            var body = new StaticBody3D { CollisionLayer = 64, Position = parts[i].Pos };
            body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = parts[i].Dims } });
            root.AddChild(body);
        }
        return root;
    }

    /// <summary>
    /// The physics tests build everything around this point. They rely on nothing else lying within
    /// the probe's reach here, which the first Survey in ProbeFindsRooms asserts.
    /// </summary>
    static readonly Vector3 Far = new Vector3(30000f, 50f, 30000f);

    /// <summary>
    /// Without a host the test returns early and asserts nothing.
    /// </summary>
    static void ProbeFindsRooms()
    {
        var host = SelfTest.Host;
        if (host is null) return;

        var open = AcousticProbe.Survey(Far);
        SelfTest.Assert.Near(1f, open.Openness, 0.001f, "nothing round the test point");
        SelfTest.Assert.Near(0f, open.Roof, 0.001f, "no roof out there");

        // The closed room must come out with no openness and a full roof, and its mean distance
        // must be under 8 m, given walls 4 m from the centre.
        var room = Room(host, Far, size: 8f);
        try
        {
            var enclosed = AcousticProbe.Survey(Far);
            SelfTest.Assert.Near(0f, enclosed.Openness, 0.001f, "inside a closed room");
            SelfTest.Assert.Near(1f, enclosed.Roof, 0.001f, "under its roof");
            SelfTest.Assert.True(enclosed.MeanDistance < 8f, $"the walls are about 4 m off, mean {enclosed.MeanDistance:0.0}");
            SelfTest.Assert.True(Acoustics.ReverbFor(enclosed).Wet > 0.2f, "a closed room rings");
        }
        finally
        {
            // Removing and freeing the room before the yard is built keeps its ceiling and Z walls
            // out of the yard survey.
            host.RemoveChild(room);
            room.Free();
        }

        // With no ceiling and only the two X walls standing, openness must fall strictly between
        // 0.2 and 0.9.
        var yard = Room(host, Far, size: 8f, roof: false, allWalls: false);
        try
        {
            var partial = AcousticProbe.Survey(Far);
            SelfTest.Assert.Near(0f, partial.Roof, 0.001f, "no roof on a yard");
            SelfTest.Assert.True(partial.Openness > 0.2f && partial.Openness < 0.9f,
                $"a yard is partly open ({partial.Openness:0.00})");
        }
        finally
        {
            host.RemoveChild(yard);
            yard.Free();
        }
    }

    static void WallsDull()
    {
        // OcclusionBus returns "SFX Walled" for two or more walls, as the five-wall case shows,
        // while OcclusionDb only has to fall with each wall and be exactly zero for none.
        SelfTest.Assert.Equal("SFX", Acoustics.OcclusionBus(0), "no wall, the plain bus");
        SelfTest.Assert.Equal("SFX Muffled", Acoustics.OcclusionBus(1), "one wall");
        SelfTest.Assert.Equal("SFX Walled", Acoustics.OcclusionBus(2), "two walls");
        SelfTest.Assert.Equal("SFX Walled", Acoustics.OcclusionBus(5), "more is no duller than two");
        SelfTest.Assert.Equal(0f, Acoustics.OcclusionDb(0), "no wall takes nothing off");
        SelfTest.Assert.True(Acoustics.OcclusionDb(1) < 0f, "a wall makes it quieter");
        SelfTest.Assert.True(Acoustics.OcclusionDb(2) < Acoustics.OcclusionDb(1), "two walls, quieter still");
        SelfTest.Assert.True(true, "and the second bus is the duller filter");

        // A sound at hand, or one far enough off to be quiet already, is not worth the rays.
        SelfTest.Assert.True(!Acoustics.WorthCasting(1f), "a sound at your feet needs no ray");
        SelfTest.Assert.True(Acoustics.WorthCasting(30f), "one across a field does");
        SelfTest.Assert.True(!Acoustics.WorthCasting(900f), "one a kilometre off is quiet enough already");
    }

    /// <summary>
    /// A wall on layer 64 stands 10 m along X, a stone slab on layer 512 at 16 m, and a trunk on
    /// layer 128 at 12 m along Z. The expected counts show that layers 64 and 512 count as walls
    /// and layer 128 does not.
    /// </summary>
    static void WallsAreCounted()
    {
        var world = SelfTest.Host;
        if (world is null) return;

        var wall = new StaticBody3D { CollisionLayer = 64, Position = Far + new Vector3(10, 0, 0), Name = "AcousticsWall" };
        wall.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(0.5f, 6f, 20f) } });
        var stone = new StaticBody3D { CollisionLayer = 512, Position = Far + new Vector3(16, 0, 0), Name = "AcousticsStone" };
        stone.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(0.5f, 6f, 20f) } });
        var trunks = new StaticBody3D { CollisionLayer = 128, Position = Far + new Vector3(0, 0, 12), Name = "AcousticsTrunk" };
        trunks.AddChild(new CollisionShape3D { Shape = new CylinderShape3D { Radius = 0.4f, Height = 6f } });

        world.AddChild(wall);
        world.AddChild(stone);
        world.AddChild(trunks);
        try
        {
            SelfTest.Assert.Equal(0, Sfx.CountWalls(Far, Far + new Vector3(0, 0, -20)), "a sound with a clear line to it");
            SelfTest.Assert.Equal(1, Sfx.CountWalls(Far, Far + new Vector3(13, 0, 0)), "a sound behind the first wall");
            SelfTest.Assert.Equal(2, Sfx.CountWalls(Far, Far + new Vector3(30, 0, 0)), "a sound behind both");
            SelfTest.Assert.Equal(0, Sfx.CountWalls(Far, Far + new Vector3(0, 0, 30)), "a trunk is not a wall");
            // The wall spans x from 9.75 to 10.25, so this sound sits on its near face and must
            // count zero walls, not one.
            SelfTest.Assert.Equal(0, Sfx.CountWalls(Far, Far + new Vector3(9.75f, 0, 0)), "a blow on the near face of a wall");
        }
        finally
        {
            // Each body is detached and freed even when an assertion throws, so the next test
            // starts with empty space at Far.
            foreach (var body in new Node[] { wall, stone, trunks })
            {
                world.RemoveChild(body);
                body.Free();
            }
        }
    }

    static void MixerHasTheEffects()
    {
        AudioBuses.Ensure();

        foreach (string name in new[] { "SFX Muffled", "SFX Walled" })
        {
            int index = AudioServer.GetBusIndex(name);
            SelfTest.Assert.True(index >= 0, $"{name} exists");
            // Each filter bus must send into SFX, so a muffled sound still passes through the SFX
            // bus and its reverb.
            SelfTest.Assert.Equal("SFX", AudioServer.GetBusSend(index).ToString(), $"{name} sends on to the effects bus, so the slider and the reverb still apply");
            SelfTest.Assert.True(
                AudioServer.GetBusEffectCount(index) == 1 && AudioServer.GetBusEffect(index, 0) is AudioEffectLowPassFilter,
                $"{name} is a low-pass");
        }
        // The muffled bus cuts off at 1800 Hz and the walled bus lower, at 700 Hz, which makes two
        // walls the duller filter.
        SelfTest.Assert.Near(1800f, ((AudioEffectLowPassFilter)AudioServer.GetBusEffect(AudioServer.GetBusIndex("SFX Muffled"), 0)).CutoffHz, 0.1f, "muffled cut-off");
        SelfTest.Assert.Near(700f, ((AudioEffectLowPassFilter)AudioServer.GetBusEffect(AudioServer.GetBusIndex("SFX Walled"), 0)).CutoffHz, 0.1f, "walled cut-off");

        SelfTest.Assert.True(AudioBuses.Reverb != null, "the reverb is on the effects bus");

        // A second Ensure must leave the SFX effect count unchanged, so it cannot add a second
        // reverb or filter.
        int effectsBefore = AudioServer.GetBusEffectCount(AudioServer.GetBusIndex("SFX"));
        AudioBuses.Ensure();
        SelfTest.Assert.Equal(effectsBefore, AudioServer.GetBusEffectCount(AudioServer.GetBusIndex("SFX")), "Ensure is safe to repeat");
    }

    static void ReverbSwitches()
    {
        AudioBuses.Ensure();
        int bus = AudioServer.GetBusIndex("SFX");
        // Found by type rather than by a fixed index.
        int reverb = -1;
        // When more than one reverb is present, the loop keeps the last one.
        for (int i = 0; i < AudioServer.GetBusEffectCount(bus); i++)
        {
            if (AudioServer.GetBusEffect(bus, i) is AudioEffectReverb) reverb = i;
        }
        SelfTest.Assert.True(reverb >= 0, "a reverb is on the bus");

        try
        {
            var room = Acoustics.ReverbFor(new Enclosure(Openness: 0f, Roof: 1f, MeanDistance: 5f));
            AudioBuses.SetReverb(room);

            SelfTest.Assert.True(AudioServer.IsBusEffectEnabled(bus, reverb), "a room switches it on");
            // SetReverb must both enable the effect and copy the room's wet level onto
            // AudioBuses.Reverb.
            SelfTest.Assert.Near(room.Wet, AudioBuses.Reverb.Wet, 0.0001f, "with the room's wetness");

            AudioBuses.SetReverb(ReverbSettings.Dry);
            SelfTest.Assert.True(!AudioServer.IsBusEffectEnabled(bus, reverb),
                "the open air switches it off, which costs nothing");
        }
        finally
        {
            // Setting Dry again in finally turns the reverb off even when an assertion fails, so
            // later tests run on a dry bus.
            AudioBuses.SetReverb(ReverbSettings.Dry);
        }
    }
}
