using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Net;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Life;
using Zalteno.Core.Combat;
using Zalteno.Core.World.Fx;
using static Zalteno.Core.Debug.SelfTest;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Who gets hurt, and where, at camp: where the camps are, whom their wards admit, and what
/// the ground, the grass, fire and creatures do around them.
/// </summary>
public static class CampTests
{
    /// <summary>
    /// Preset and seed both vary: 4242 appears under two presets, and archipelago appears with two
    /// seeds.
    /// </summary>
    static readonly (string preset, int seed)[] Worlds =
    {
        ("continents", 4242), ("archipelago", 4242), ("archipelago", 777), ("continents", 99),
    };

    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("every world has three camps on dry, even ground, well apart", ThreeCampsEverywhere);
        suite.Test("siting is a pure function of the seed", Deterministic);
        suite.Test("a player wakes inside their own team's camp, by the fire", SpawnsAtHome);
        suite.Test("a ward admits its own team, everyone on a one-team host, and everyone at a spare camp",
            AdmitRules);
        suite.Test("the ward pushes a point out to its ring, and leaves the admitted and the outside alone",
            PushOutToTheRing);
        suite.Test("no PvP blow lands in a camp", NoPvpInCamp);
        suite.Test("the Test World has no camps", TestWorldHasNone);
        suite.Test("a creature panics the nearer it comes to a camp", DreadRisesNearTheRing);
        suite.Test("the ground is level across a camp and eases back to the land past it", GroundIsLevelled);
        suite.Test("grass is cleared under and around each camp's tent and campfire",
            TentAndFireClearedOfGrass);
        suite.Test("looking at a camp's fire or tent from close by picks it", FirePickedByLook);
        suite.Test("a vehicle placed inside a camp's ward is put down outside it, where it can drive away",
            VehiclesKeptOutOfWards);
        suite.Test("no fire starts or spreads inside a camp's ward, out to just past its edge", NoFireInWards);
    }

    // ---- Which fire a line of sight has on --------------------------------

    /// <summary>
    /// Looking AT a camp's fire or tent from close by picks it; looking away from it, well over
    /// it, or from out of reach does not, and the fire is never taken for the tent.
    /// </summary>
    static void FirePickedByLook()
    {
        var field = Field("archipelago", 4242);
        foreach (var c in CampSites.Of(field))
        {
            var eyeAt = c.ToWorld(1.6f, 3.35f);
            var eye = eyeAt + Vector3.Up * 1.6f;                            // eye height
            var into = c.Fire + Vector3.Up * 0.25f - eye;                   // the middle of the fire

            // The hit must be this camp's own fire, not a neighbouring camp's.
            Assert.True(CampSites.TryFireInSight(field, eye, into, eyeAt, 4f, out var hit)
                        && hit.Team == c.Team, $"camp {c.Team}: looking at the fire picks it");

            Assert.False(CampSites.TryFireInSight(field, eye, -into, eyeAt, 4f, out _),
                $"camp {c.Team}: the fire behind you is not picked");
            // The direction is not normalised, so adding 3 m of up tilts the look by a fixed
            // amount above the fire.
            Assert.False(CampSites.TryFireInSight(field, eye, into + Vector3.Up * 3f, eyeAt, 4f, out _),
                $"camp {c.Team}: looking well over the fire does not pick it");

            // Out of reach: nothing.
            var tooFar = c.ToWorld(1.6f, 8.85f);
            var farEye = tooFar + Vector3.Up * 1.6f;
            Assert.False(CampSites.TryFireInSight(field, farEye, c.Fire - farEye, tooFar, 4f, out _),
                $"camp {c.Team}: out of reach the fire is not picked");

            // The tent.
            var tentAt = c.ToWorld(0f, 0.7f);
            var tentEye = tentAt + Vector3.Up * 1.6f;
            var inTent = CampSites.Tent(c) + Vector3.Up * 0.9f - tentEye;
            Assert.True(CampSites.TryTentInSight(field, tentEye, inTent, tentAt, 4f, out var thit)
                        && thit.Team == c.Team, $"camp {c.Team}: looking at the tent picks it");
            Assert.False(CampSites.TryTentInSight(field, tentEye, -inTent, tentAt, 4f, out _),
                $"camp {c.Team}: the tent behind you is not picked");

            // And the fire is not the tent.
            Assert.False(CampSites.TryTentInSight(field, eye, into, eyeAt, 4f, out _),
                $"camp {c.Team}: looking at the fire picks the tent");
        }
    }

    // ---- Where camps are ---------------------------------------------------

    static TerrainField Field(string preset, int seed) =>
        new(new WorldSeed(seed), WorldPreset.Resolve(preset), true, true);

    static void ThreeCampsEverywhere()
    {
        foreach (var (preset, seed) in Worlds)
        {
            var field = Field(preset, seed);
            var camps = CampSites.Of(field);
            Assert.Equal(3, camps.Count, $"{preset}/{seed}: camps");

            for (var n = 0; n < camps.Count; n++)
            {
                var c = camps[n];
                Assert.Equal(n + 1, c.Team, $"{preset}/{seed}: camp {n} is team {n + 1}'s");
                // 2 m is the lowest allowed centre height.
                Assert.True(c.Centre.Y > 2f,
                    $"{preset}/{seed}: camp {c.Team} is above the tide ({c.Centre.Y:0.0} m)");
                Assert.True(field.SlopeDegrees((float)c.Centre.X, (float)c.Centre.Z) <= 9f,
                    $"{preset}/{seed}: camp {c.Team} is on gentle ground");
                Assert.True(field.SlopeDegrees((float)c.Fire.X, (float)c.Fire.Z) <= 18f,
                    $"{preset}/{seed}: camp {c.Team}'s fire is on gentle ground");
                // Clearance from a monolith is tested with a 16 m radius around the centre.
                Assert.False(MonolithSites.Covers(field, (float)c.Centre.X, (float)c.Centre.Z, 16f),
                    $"{preset}/{seed}: camp {c.Team} is clear of a monolith");

                // m < n visits each unordered pair exactly once.
                for (var m = 0; m < n; m++)              // every pair
                {
                    // Distance is measured flat, on x and z only, so height differences between
                    // camps do not count.
                    var apart = (float)new Vector2(c.Centre.X - camps[m].Centre.X,
                        c.Centre.Z - camps[m].Centre.Z).Length();
                    Assert.True(apart >= 120f,
                        $"{preset}/{seed}: camps {m + 1} and {n + 1} are {apart:0} m apart");
                }
            }
        }
    }

    static void Deterministic()
    {
        var a = CampSites.Of(Field("archipelago", 4242));
        // The second field is built from scratch, so equal camps show siting depends on the seed
        // alone.
        var b = CampSites.Of(Field("archipelago", 4242));
        Assert.Equal(a.Count, b.Count, "same count");
        for (var n = 0; n < a.Count; n++)
            Assert.Equal(a[n], b[n], $"camp {n + 1} the same on a second field");
    }

    // ---- Where a player wakes -------------------------------------------------

    static void SpawnsAtHome()
    {
        var field = Field("archipelago", 4242);
        var camps = CampSites.Of(field);
        for (var team = 0; team <= 3; team++)
        {
            // Team 0 is unplaced: it wakes at the first camp.
            var camp = camps[Math.Max(team, 1) - 1];
            for (var slot = 0; slot < 8; slot++)
            {
                Assert.True(CampSites.TrySpawn(field, team, slot, out var spot),
                    $"team {team}: a spawn");
                Assert.True(CampSites.TryAt(field, (float)spot.X, (float)spot.Z, 0f, out var home)
                            && home.Team == camp.Team, $"team {team} spawn {slot} is inside camp {camp.Team}");
                var byTheFire = (float)new Vector2(spot.X - camp.Fire.X, spot.Z - camp.Fire.Z).Length();
                Assert.Near(3.5f, byTheFire, 0.05f, $"team {team} spawn {slot} is by the fire");

                // And not on the tent. Measured back along its heading.
                var fwd = Mathf.Sin(camp.Yaw);
                var right = Mathf.Cos(camp.Yaw);
                // This projects the offset from the centre onto the camp's heading (along) and
                // across it (aside). With yaw 0, along is the z offset and aside the x offset.
                var along = (float)(spot.X - camp.Centre.X) * fwd + (float)(spot.Z - camp.Centre.Z) * right;
                var aside = (float)(spot.X - camp.Centre.X) * right - (float)(spot.Z - camp.Centre.Z) * fwd;
                // The tent lies on the negative-along side. A spawn passes if it is more than 0.2
                // m forward, or more than 1.5 m to either side.
                Assert.True(along > 0.2f || Mathf.Abs(aside) > 1.5f,
                    $"team {team} spawn {slot} is clear of the tent ({aside:0.0}, {along:0.0})");
            }
        }

        // They spread, and they do not collide.
        var set = new HashSet<Vector3>();
        for (var slot = 0; slot < 8; slot++)
        {
            CampSites.TrySpawn(field, 1, slot, out var p);
            // Spawns are snapped to a 0.1 m grid, so two slots landing in the same 0.1 m cell
            // count as one place.
            Assert.True(set.Add(p.Snapped(Vector3.One * 0.1f)), $"spawn {slot} is a place of its own");
        }
    }

    // ---- Admission -----------------------------------------------------------

    static void AdmitRules()
    {
        // Own camp; someone else's; and a spare camp on a full three-team host.
        Assert.True(CampSites.Admits(1, 1, 3), "own camp");
        // Admits reads as (camp's team, visitor's team, teams on the host). Team 3's camp refuses
        // team 1 here only because all three teams are taken.
        Assert.False(CampSites.Admits(1, 2, 3), "another team's camp");
        Assert.False(CampSites.Admits(3, 1, 3), $"team 3's camp to team 1 on a three-team host");

        // A LOCAL game is a one-team host, and it shares every camp.
        Assert.True(CampSites.Admits(2, 1, 1), "a one-team host shares every camp");

        // A two-team host has one spare camp, and everyone may use it.
        Assert.True(CampSites.Admits(3, 1, 2), $"a spare camp on a two-team host admits everyone");
        // A camp whose team number is above the host's team count is spare and admits everyone.
        // Camp 2 on a two-team host is still owned, so it still refuses team 1.
        Assert.False(CampSites.Admits(2, 1, 2), "but team 2's camp does not admit team 1");

        // Someone not yet placed is not hurt or shoved about.
        Assert.True(CampSites.Admits(2, 0, 3), "an unplaced player is not shoved about");
    }

    static void PushOutToTheRing()
    {
        var field = Field("archipelago", 4242);
        // Index 1 is team 2, since camp n always belongs to team n + 1.
        var camp = CampSites.Of(field)[1];                       // team 2's

        // Mid-ward, not by the fire, and not on the tent: the test is about the ring, and a
        // point by the fire would read the wrong bearing off it afterwards.
        var inside = camp.Centre + new Vector3(3f, 0f, 0f);

        // An enemy is shoved out to just past the ring, the way it was pointing.
        Assert.True(CampSites.PushOut(field, inside, null, out var moved), "a creature at the fire is moved");
        // A null predicate admits nobody, so the point is always pushed.
        var back = (float)new Vector2(moved.X - camp.Centre.X, moved.Z - camp.Centre.Z).Length();
        // 16.5 m is the 16 m ring plus half a metre. A point 3 m out along +x ends up 16.5 m out
        // along +x.
        Assert.Near(16.5f, back, 0.01f, "to just past the ring");
        Assert.True(moved.X > camp.Centre.X, "straight out, the way it was from the centre");

        // The camp's own team is left as it is.
        Assert.False(CampSites.PushOut(field, inside, site => CampSites.Admits(site.Team, camp.Team, 3),
            out _), "the camp's own team stays");

        // Another team is moved.
        Assert.True(CampSites.PushOut(field, inside, site => CampSites.Admits(site.Team, camp.Team % 3 + 1, 3),
            out _), "another team is moved");

        // 19 m is already past the 16.5 m push-out distance, so nothing moves.
        var outside = camp.Centre + new Vector3(19f, 0f, 0f);
        Assert.False(CampSites.PushOut(field, outside, null, out _), "a point outside the ward stays");
    }

    static void NoPvpInCamp()
    {
        var pvp = new SessionRules(PlayMode.PvP, 2);
        // Refuse returns a reason string, or null when the blow lands. fromCamp alone decides
        // here: the same melee hit with fromCamp false returns null.
        Assert.Equal("in a camp",
            PlayerHitField.Refuse(pvp, 1, 2, false, false, 2f, 30f, PlayerHitKind.Melee, fromCamp: true),
            "a swing at someone in a camp");
        // A round at 200 m is refused just like a swing at 2 m, so distance plays no part once
        // fromCamp is set.
        Assert.Equal("in a camp",
            PlayerHitField.Refuse(pvp, 1, 2, false, false, 200f, 30f, PlayerHitKind.Round, fromCamp: true),
            "a round into or out of a camp");

        // Outside, the same blow lands as ever.
        Assert.Equal(null,
            PlayerHitField.Refuse(pvp, 1, 2, false, false, 2f, 30f, PlayerHitKind.Melee, fromCamp: false),
            "outside, it lands as before");
    }

    static void TestWorldHasNone()
    {
        var t = Field("testworld", 1);
        // Only a field with a showroom is held to zero camps. Without one, the test returns having
        // checked nothing.
        if (!t.Civil.Showroom.HasValue) return;
        Assert.Equal(0, CampSites.Of(t).Count, "the Test World starts at its shelf, not at a camp");
    }

    // ---- The camp reads from the approach ------------------------------------

    static void DreadRisesNearTheRing()
    {
        // Dread is 1 from the ring out to 8 m, and 0 from 45 m on.
        Assert.Equal(1f, AnimalBrain.CampDreadChance(0f), "at the ring: always");
        Assert.Equal(1f, AnimalBrain.CampDreadChance(8f), "within 8 m of it: always");
        Assert.Equal(0f, AnimalBrain.CampDreadChance(45f), "45 m off: never");
        Assert.Equal(0f, AnimalBrain.CampDreadChance(200f), "far off: never");

        // And eased in between, nearer the ring meaning more of it.
        var last = 1f;
        // This samples 9, 12, … 42 m. Because last starts at 1, the chance at 9 m must already be
        // below 1, and each sample must be below the one before.
        for (var d = 9f; d < 45f; d += 3f)
        {
            var c = AnimalBrain.CampDreadChance(d);
            Assert.True(c > 0f && c < last, $"{d} m off: {c:0.000} is less than nearer in ({last:0.000})");
            last = c;
        }
    }

    // ---- The ground is made for it ---------------------------------------------

    /// <summary>
    /// Inside the ground is flat to the last bit, so the tent sits level everywhere; and past
    /// the blend it is EXACTLY the natural ground, so the land meets the camp without a step.
    /// </summary>
    static void GroundIsLevelled()
    {
        var field = Field("archipelago", 4242);
        foreach (var camp in CampSites.Of(field))
        {
            // The tent and the fire sit clear across it: all one height.
            for (var leg = 0; leg < 16; leg++)
            {
                var angle = (float)(leg * Mathf.Tau / 16f);
                var along = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                // The flat reaches 18 m, which is 2 m past the 16 m ring, before the blend begins.
                foreach (var dist in new float[] { 0f, 5f, 16f, 18f })
                {
                    var x = (float)(camp.Centre.X + along.X * dist);
                    var z = (float)(camp.Centre.Z + along.Y * dist);
                    Assert.Near(camp.Centre.Y, field.Height(x, z), 1e-3f,
                        $"camp {camp.Team}: level {dist} m out");
                }

                // And past the blend it is the land the camp was cut into.
                var wx = (float)(camp.Centre.X + along.X * 34.5f);
                var wz = (float)(camp.Centre.Z + along.Y * 34.5f);
                // This is exact equality, not a tolerance: 34.5 m out, the blended height must
                // come back bit-for-bit as the uncamped height.
                Assert.Equal(field.UncampedHeight(wx, wz), field.Height(wx, wz), $"camp {camp.Team}: natural ground past the blend");

                // Continuous, not just flat: a step at the ground's own edge would read as a
                // terrace and throw the wheels. Walk out across the whole blend.
                var previous = field.Height((float)(camp.Centre.X + along.X * 18f),
                    (float)(camp.Centre.Z + along.Y * 18f));
                // This walks from 19 m to 35 m in 1 m steps, starting from the 18 m flat edge. No
                // single metre may rise or fall 1.2 m or more.
                for (var m = 19f; m <= 35f; m += 1f)
                {
                    var h = field.Height((float)(camp.Centre.X + along.X * m), (float)(camp.Centre.Z + along.Y * m));
                    Assert.True(Math.Abs(h - previous) < 1.2f,
                        $"camp {camp.Team}: no step at {m} m ({previous:0.00} to {h:0.00})");
                    previous = h;
                }
            }
        }
    }

    static void VehiclesKeptOutOfWards()
    {
        // This camp is built by hand with yaw 0, so no field is needed. The radius of 16 m matches
        // the ring used elsewhere in these tests.
        var camp = new CampSite(1, new Vector3(100f, 20f, 100f), 0f);
        var ring = 16f;

        // A place inside the ward is moved to just past the ring + the margin, along the way it
        // already lay, rather than snapped to a side.
        var inside = new Vector3(105f, 20f, 100f);
        // A margin of 6 m puts the vehicle at 22 m from the middle.
        var moved = CampSites.OutsideWards(new[] { camp }, inside, 6f);
        var off = new Vector2((float)(moved.X - 100f), (float)(moved.Z - 100f));
        Assert.Near(ring + 6f, (float)off.Length(), 0.01f, "pushed out to the ward and the margin");
        Assert.True(moved.X > 100f && Math.Abs(moved.Z - 100f) < 0.01,
            "straight out the way it already lay from the middle");

        // Even from the very middle there is some way to leave by which is away ENOUGH.
        var dead = CampSites.OutsideWards(new[] { camp }, new Vector3(100f, 20f, 100f), 6f);
        // The exact centre gives no direction to push along, yet the result must still land at
        // ring plus margin, 16 + 6 = 22 m.
        Assert.Near(ring + 6f, (float)new Vector2((float)(dead.X - 100f), (float)(dead.Z - 100f)).Length(), 0.01f,
            "even from the very middle");

        // Already outside is left where it is.
        var outside = new Vector3(140f, 20f, 100f);
        // 40 m is past the 22 m the push would give, and the point must come back unchanged, not
        // merely near.
        Assert.Equal(outside, CampSites.OutsideWards(new[] { camp }, outside, 6f),
            "outside already: left where it is");
    }

    static void NoFireInWards()
    {
        var field = Field("archipelago", 4242);
        var camps = CampSites.Of(field);
        // Without this, a world with no camps would pass the loop below having checked nothing.
        Assert.True(camps.Count > 0, "the test world has camps");
        foreach (var camp in camps)
        {
            // Inside the dome, and round the fire itself.
            Assert.True(FireField.InCampWard(field, camp.Centre), "the middle of the camp");
            Assert.True(FireField.InCampWard(field, camp.Fire), "round its fire");
            // Just past the dome is not.
            Assert.True(FireField.InCampWard(field, camp.Centre + new Vector3(17f, 0f, 0f)), "just past the dome");
            Assert.False(FireField.InCampWard(field, camp.Centre + new Vector3(24f, 0f, 0f)),
                "well outside it fire is fire");
        }
    }

    /// <summary>
    /// A camp is BARE: no grass under or around its tent or campfire. The authored fade has to
    /// read zero by both, and the scatter has to leave nothing there.
    /// </summary>
    static void TentAndFireClearedOfGrass()
    {
        var field = Field("archipelago", 4242);
        var surface = new TerrainSurface(field, new TerrainOverlay());
        var ring = new GrassScatter.Ring(0.55f, 1f, 0.34f);              // lush, so sparing matters

        foreach (var camp in CampSites.Of(field))
        {
            // What the authored fade says, for the two fancy bits the camp is built on.
            var inTent = camp.ToWorld(0f, -1.3f);
            var byFire = camp.ToWorld(0f, 0.2f);
            var fire = camp.Fire;
            var outside = camp.ToWorld(4.3f, 0.85f);   // just past the hearth
            var meadow = camp.ToWorld(0f, 9f);         // camp meadow

            Assert.True(CampSites.CoversCampFootprint(field, (float)inTent.X, (float)inTent.Z), $"camp {camp.Team}: tent interior covered");
            Assert.Equal(0f, CampSites.GrassFactor(field, (float)inTent.X, (float)inTent.Z), $"camp {camp.Team}: tent interior bare");
            Assert.True(CampSites.CoversCampFootprint(field, (float)byFire.X, (float)byFire.Z), $"camp {camp.Team}: tent doorway covered");
            Assert.Equal(0f, CampSites.GrassFactor(field, (float)byFire.X, (float)byFire.Z), $"camp {camp.Team}: tent doorway bare");
            Assert.True(CampSites.CoversCampFootprint(field, (float)fire.X, (float)fire.Z), $"camp {camp.Team}: campfire covered");
            Assert.Equal(0f, CampSites.GrassFactor(field, (float)fire.X, (float)fire.Z), $"camp {camp.Team}: campfire bare");
            var feather = CampSites.GrassFactor(field, (float)outside.X, (float)outside.Z);
            // Strictly between 0 and 1: the clearing fades out past the hearth rather than ending
            // in a hard edge.
            Assert.True(feather > 0f && feather < 1f, $"camp {camp.Team}: grass feathers outside hearth ({feather:0.00})");
            Assert.False(CampSites.CoversCampFootprint(field, (float)meadow.X, (float)meadow.Z), $"camp {camp.Team}: camp meadow not covered");
            // 9 m out is outside the footprint and has full grass.
            Assert.Equal(1f, CampSites.GrassFactor(field, (float)meadow.X, (float)meadow.Z), $"camp {camp.Team}: camp meadow full grass");

            // And what the scatter actually produces over a patch laid over the camp.
            var patch = new Rect2((float)camp.Centre.X - 8f, (float)camp.Centre.Z - 8f, 16, 16);
            var tile = GrassScatter.Build(surface, patch, ring, 1f, null);
            // The tile is released on every path, including when an assertion throws out of the
            // loop part-way through.
            try
            {
                var values = tile.Values;
                for (var i = 0; i < tile.Count; i++)
                {
                    // Each tuft is read as a record of 20 floats, with x at offset 3 and z at
                    // offset 11 of the record. These offsets have to follow GrassScatter's value
                    // layout if that layout ever changes.
                    var at = i * 20;
                    var x = values[at + 3];
                    var z = values[at + 11];
                    Assert.False(CampSites.CoversCampFootprint(field, x, z),
                        $"camp {camp.Team}: no grass tuft inside tent/campfire at ({x:0.00}, {z:0.00})");
                }
            }
            finally { tile.Release(); }
        }

        // And the tent wears cloth, not noise: the shader exists and wind sways it.
        var cloth = ResourceLoader.Load<Shader>("res://Assets/Shaders/Landmarks/TentCloth.gdshader",
            cacheMode: ResourceLoader.CacheMode.Reuse);
        // The null check comes first because Load gives null when the resource is missing. The
        // wind include is checked by its name in the shader source.
        Assert.True(cloth != null && cloth.Code.Contains("Wind.gdshaderinc"), "tent cloth wind shader loads");
    }
}
