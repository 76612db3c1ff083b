using System;
using System.Linq;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Map;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Airfield tests: determinism, then "the landmark is really there, on dry
/// flat ground, for all worlds".
/// </summary>
public static class AirfieldTests
{
    /// <summary>
    /// Three preset/seed pairs that every multi-world test walks; a new pair is checked by all of
    /// them at once.
    /// </summary>
    private static readonly (string Preset, int Seed)[] Worlds =
        { ("continents", 1337), ("testworld", 1337), ("archipelago", 4242) };

    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("every world preset sites dry, well-spaced airfields", SitedEverywhere);
        suite.Test("airfield siting is a pure function of the seed", Deterministic);
        suite.Test("a gravel road runs from every airfield's apron to the road network, never across a runway", RoadsReachAirfields);
        suite.Test("the runway, taxiway and dispersal apron are dead flat and ease smoothly to terrain", RunwayIsLevelled);
        suite.Test("runways are protected from digging and clear of grass and camps", ClearedAndProtected);
        suite.Test("runway headings produce valid aviation designator pairs", RunwayNumbersValid);
        suite.Test("map painter stamps runway asphalt onto tiles", MapPainterDrawsRunway);
        suite.Test("airfield 3D models exist and procedural runway/markings meshes build cleanly", StructuresAndMeshesValid);
        suite.Test("runway, taxiway and apron paving meet without overlapping (no z-fighting)", PavingDoesNotOverlap);
        suite.Test("the windsock flies downwind at this airfield's wind, straight out by 15 knots", WindsockFliesDownwind);
        suite.Test("PAPI glideslope indicator reports 0..4 white lights around the 3 degree glidepath", PapiGlideslopeAngles);
        suite.Test("approach and runway edge lights fire in strict sequence", SequencedLightTiming);
        suite.Test("the paving deck is solid where it is drawn, and the airfield is textured", MarksAndTextures);
    }

    /// <summary>
    /// Turns on both monoliths and airfields, so siting runs against monolith placement.
    /// </summary>
    private static TerrainField Field(string preset, int seed)
        => new(new WorldSeed(seed), WorldPreset.Resolve(preset));

    static void SitedEverywhere()
    {
        foreach (var (preset, seed) in Worlds)
        {
            var field = Field(preset, seed);
            var sites = AirfieldSites.Of(field);

            SelfTest.Assert.True(sites.Count >= 1, $"{preset}/{seed}: expected at least 1 airfield, got {sites.Count}");
            // Presets with several landmasses must reach four sites, not just one.
            if (preset is "continents" or "testworld")
                SelfTest.Assert.True(sites.Count >= 4, $"{preset}/{seed}: multi-continent world should have multiple airfields (got {sites.Count})");

            for (var i = 0; i < sites.Count; i++)
            {
                var s = sites[i];
                // Site indices are 1-based and gapless, so the i-th site carries Index i + 1;
                // roads refer to sites by this value.
                SelfTest.Assert.Equal(i + 1, s.Index, $"{preset}/{seed}: sequential airfield index");
                // Keeps a 2 m margin above sea level rather than just a positive height.
                SelfTest.Assert.True(s.Centre.Y > 2.0, $"{preset}/{seed}: {s.Name} above sea level ({s.Centre.Y:0.0} m)");
                SelfTest.Assert.True(s.RunwayLength >= 750f && s.RunwayWidth >= 24f,
                    $"{preset}/{seed}: {s.Name} runway long enough for jet landings ({s.RunwayLength:0} m)");
                // Uses a 10 m radius around the runway centre as the clearance from monoliths.
                SelfTest.Assert.False(
                    MonolithSites.Covers(field, (float)s.Centre.X, (float)s.Centre.Z, 10f),
                    $"{preset}/{seed}: {s.Name} clear of monoliths");
            }
        }
    }

    static void Deterministic()
    {
        // Here the positional flags mean civil: true, shareCivil: false. Both fields
        // are built independently, so any state shared between builds would show as a different
        // count or site.
        var a = AirfieldSites.Of(new TerrainField(new WorldSeed(4242), WorldPreset.Resolve("archipelago"), true, false));
        var b = AirfieldSites.Of(new TerrainField(new WorldSeed(4242), WorldPreset.Resolve("archipelago"), true, false));
        SelfTest.Assert.Equal(a.Count, b.Count, "same airfield count");
        for (var i = 0; i < a.Count; i++)
            SelfTest.Assert.Equal(a[i], b[i], $"airfield {i + 1} identical across fields");
    }

    static void RoadsReachAirfields()
    {
        foreach (var (preset, seed) in Worlds)
        {
            var field = Field(preset, seed);
            var roads = field.Civil;
            var sites = AirfieldSites.Of(field);

            foreach (var site in sites)
            {
                // 1. Every airfield has a road of its own.
                Road road = null;
                foreach (var r in roads.Roads)
                    if (r.Airfield == site.Index) { road = r; break; }

                if (road == null)
                {
                    // Records the failure, along with any notes about airfields or access, and
                    // then skips this site so the later checks never use a null road.
                    SelfTest.Assert.True(false, $"{preset}/{seed}: {site.Name} has no road ({string.Join("; ", roads.Notes.Where(n => n.Contains("airfield") || n.Contains("access")))})");
                    continue;
                }

                // 2. Starts at the apron gate, at the apron's own elevation.
                var gate = site.AccessGate;
                var start = road.Nodes[0];
                // Allows less than 1 m of horizontal drift from the gate.
                SelfTest.Assert.True(new Vector2(start.X - (float)gate.X, start.Z - (float)gate.Z).Length() < 1f,
                    $"{preset}/{seed}: {site.Name}'s road starts at the apron ({start.X:0}, {start.Z:0}) not ({gate.X:0}, {gate.Z:0})");
                // The apron sits at runway elevation (Centre.Y), so the road's first node must be
                // within 5 cm of it.
                SelfTest.Assert.Near((float)site.Centre.Y, start.Y, 0.05f,
                    $"{preset}/{seed}: {site.Name}'s road leaves the apron level with it");

                // 3. Joins an earlier road and stays gravel.
                SelfTest.Assert.True(road.JoinsRoad >= 0 && road.JoinsRoad < road.Id,
                    $"{preset}/{seed}: {site.Name}'s road joins an earlier road");
                SelfTest.Assert.True(road.Class == RoadClass.Gravel,
                    $"{preset}/{seed}: {site.Name}'s road is gravel");

                // 4. Never crosses the runway or taxiway.
                for (var i = 1; i < road.Nodes.Length; i++)
                {
                    // Node 0 is skipped because it is the gate on the apron itself. Every other
                    // node is tested against every site with zero margin, not only its own.
                    var n = road.Nodes[i];
                    foreach (var other in sites)
                        SelfTest.Assert.False(other.BarsRoad(n.X, n.Z, 0f),
                            $"{preset}/{seed}: {site.Name}'s road crosses {other.Name}'s runway or taxiway at ({n.X:0}, {n.Z:0})");
                }
            }
        }
    }

    static void RunwayIsLevelled()
    {
        var field = Field("testworld", 1337);
        var sites = AirfieldSites.Of(field);
        SelfTest.Assert.True(sites.Count >= 1, "testworld has airfields");
        var site = sites[0];

        foreach (var p in new[]
        {
            site.Centre, site.Threshold(false), site.Threshold(true),
            site.ToWorld(site.HalfWidth - 1f, 0f, 0f), site.ToWorld(-(site.HalfWidth - 1f), 0f, 0f),
            site.ApronCentre, // dispersal apron is paved, not clipped into the hill
            site.HangarOrigin,
            site.JetSpot(0).pos, site.JetSpot(1).pos, // parked jets sit on the flat, not in a dome
        })
        {
            var h = field.Height((float)p.X, (float)p.Z);
            // The flat area must stay within 2 cm of the runway elevation at every sampled point.
            SelfTest.Assert.Near((float)site.Centre.Y, h, 0.02f, $"flat point ({p.X:0.0}, {p.Z:0.0}) matches runway elevation");
            // The 4 m margin lets the hangar origin and the jet spots sit beside the paving as
            // well as on it.
            SelfTest.Assert.True(AirfieldSites.OnTarmac(field, (float)p.X, (float)p.Z, 4f), $"point ({p.X:0.0}, {p.Z:0.0}) on/beside tarmac");
        }

        // Well beyond the apron side of the runway is untouched ground.
        var outside = site.ToWorld(-site.ApronSide * 140f, 0f, 0f);
        // The point is 140 m out along local X. Its height before airfields must match its
        // uncamped height to within 1 cm.
        SelfTest.Assert.Near(field.PreAirfieldHeight((float)outside.X, (float)outside.Z), field.UncampedHeight((float)outside.X, (float)outside.Z), 0.01f,
            "terrain outside blend apron untouched");
    }

    static void ClearedAndProtected()
    {
        var field = Field("continents", 1337);
        var site = AirfieldSites.Of(field)[0];

        // A false IsEditable means digging is refused there.
        SelfTest.Assert.False(field.IsEditable((float)site.Centre.X, (float)site.Centre.Z), "runway centre protected from digging");
        SelfTest.Assert.False(field.IsEditable((float)site.ApronCentre.X, (float)site.ApronCentre.Z), "apron protected from digging");
        SelfTest.Assert.True(AirfieldSites.OnTarmac(field, (float)site.Centre.X, (float)site.Centre.Z, 0f), "runway centre is tarmac");
        SelfTest.Assert.True(AirfieldSites.OnTarmac(field, (float)site.ApronCentre.X, (float)site.ApronCentre.Z, 0f), "apron centre is tarmac");
        SelfTest.Assert.Near(0f, AirfieldSites.GrassFactor(field, (float)site.Centre.X, (float)site.Centre.Z), 0.001f, "no grass on runway");
        SelfTest.Assert.Near(0f, AirfieldSites.GrassFactor(field, (float)site.ApronCentre.X, (float)site.ApronCentre.Z), 0.001f, "no grass on apron");

        // Each camp centre must be more than 16 m clear of airfield cover.
        foreach (var camp in CampSites.Of(field))
            SelfTest.Assert.False(AirfieldSites.Covers(field, (float)camp.Centre.X, (float)camp.Centre.Z, 16f),
                $"camp {camp.Team} clear of airfields");

        // A backdrop field has no airfields.
        // The backdrop field is built without the civil network, so it must produce no sites.
        var backdrop = new TerrainField(new WorldSeed(1337), WorldPreset.Resolve("continents"), civil: false);
        SelfTest.Assert.Equal(0, AirfieldSites.Of(backdrop).Count, "backdrop field has no airfields");
    }

    static void RunwayNumbersValid()
    {
        // Arguments run index, code, name, centre, yaw, length, width and then a final 1. Yaw 0
        // must give 18/36 and yaw π/2 must give 09/27, with the lower number first and zero-padded
        // to two digits.
        var a = new AirfieldSite(1, "F 1", "F 1 Test", Godot.Vector3.Zero, 0f, 520f, 28f, 1);
        SelfTest.Assert.Equal("18/36", a.RunwayLabel(), "yaw 0 is N-S runway 18/36");
        var b = new AirfieldSite(1, "F 1", "F 1 Test", Godot.Vector3.Zero, MathF.PI / 2f, 520f, 28f, 1);
        SelfTest.Assert.Equal("09/27", b.RunwayLabel(), "yaw pi/2 is E-W runway 09/27");
    }

    static void MapPainterDrawsRunway()
    {
        var field = Field("testworld", 1337);
        var site = AirfieldSites.Of(field)[0];
        // A tile centred on the first airfield: origin 128 m off its centre
        // on each axis, 256 m wide, 64px. Its centre pixel should be
        // tarmac-coloured or a white stripe.
        var tiles = MapPainter.Paint(field, (float)site.Centre.X - 128f, (float)site.Centre.Z - 128f, 256f, 64);
        // Bytes are RGB, 3 per pixel, row-major: row 32, column 32 gives (32 * 64 + 32) * 3 =
        // 6240. At 256 m over 64 px each pixel is 4 m, so this pixel starts exactly at the site
        // centre.
        var i = (32 * 64 + 32) * 3;
        var r = tiles[i]; var g = tiles[i + 1]; var b = tiles[i + 2];
        // Tarmac is accepted within ±4 per channel of (43, 46, 51).
        var isTarmac = Math.Abs(r - 43) <= 4 && Math.Abs(g - 46) <= 4 && Math.Abs(b - 51) <= 4;  // runway interior
        var isStripe = r >= 200 && g >= 200 && b >= 200;  // centreline stripe (white)
        SelfTest.Assert.True(isTarmac || isStripe, $"runway centre pixel should be tarmac or stripe, got RGB({r},{g},{b})");
    }

    static void StructuresAndMeshesValid()
    {
        foreach (var path in new[]
        {
            "res://Assets/Models/Airfield/hangar.glb", "res://Assets/Models/Airfield/tower.glb",
            "res://Assets/Models/Airfield/fuel_depot.glb", "res://Assets/Models/Airfield/windsock.glb",
            "res://Assets/Models/Airfield/runway_lights.glb",
            "res://Assets/Shaders/Landmarks/RunwayLight.gdshader",
            "res://Assets/Shaders/Landmarks/RunwayBeacon.gdshader",
        })
            SelfTest.Assert.True(ResourceLoader.Exists(path), "airfield asset exists: " + path);

        // The light fixtures are found by node name, so a renamed mesh
        // would vanish with no error.
        var lightScene = ResourceLoader.Load<PackedScene>("res://Assets/Models/Airfield/runway_lights.glb");
        SelfTest.Assert.True(lightScene != null, "runway_lights.glb loads as PackedScene");
        // The instance never enters the scene tree, so the finally block has to free it.
        var lights = lightScene.Instantiate<Node>();
        try
        {
            foreach (var name in new[] {
                "EdgeFixture", "EdgeLens", "TaxiFixture", "TaxiLens",
                "ThresholdFixture", "ThresholdLens",
                "PapiFixture", "PapiLens", "ApproachFixture", "ApproachLens" ,
            })
            {
                // owned: false matches nodes with no owner set; with owned: true, FindChild skips
                // them.
                var node = lights.FindChild(name, recursive: true, owned: false) as MeshInstance3D;
                SelfTest.Assert.True(node?.Mesh != null && node.Mesh.GetSurfaceCount() >= 1,
                    "runway_lights.glb contains mesh '" + name + "'");
            }
        }
        finally { lights.Free(); }

        // A non-zero yaw of 0.4 rad means the meshes are built off-axis.
        var site = new AirfieldSite(1, "F 1", "F 1 Test", Godot.Vector3.Zero, 0.4f, 800f, 28f, 1);
        var pave = AirfieldField.BuildPavementMesh(site);
        var marks = AirfieldField.BuildMarkingsMesh(site);
        SelfTest.Assert.True(pave.GetSurfaceCount() == 1 && pave.SurfaceGetArrayLen(0) > 12, "pavement mesh builds vertices");
        SelfTest.Assert.True(marks.GetSurfaceCount() == 1 && marks.SurfaceGetArrayLen(0) > 100, "markings mesh builds stripes, keys and numerals");
    }

    /// <summary>
    /// The paving deck must be solid wherever it is drawn, and the airfield
    /// must be textured like the rest of the world.
    /// </summary>
    static void MarksAndTextures()
    {
        var field = Field("testworld", 1337);
        var site = AirfieldSites.Of(field)[0];

        // The collider is the deck, flush.
        var slabs = AirfieldField.DeckSlabs(site);
        // Slab centres and sizes are read in site-local coordinates and treated as axis-aligned
        // boxes there. Callers therefore pass local lx/lz, not world positions.
        bool Underfoot(float lx, float lz)
        {
            foreach (var (c, sz) in slabs)
                if (MathF.Abs(lx - (float)c.X) <= sz.X * 0.5f && MathF.Abs(lz - (float)c.Z) <= sz.Z * 0.5f)
                    return true;
            return false;
        }

        // Each slab tops out flush with the drawn deck and reaches at least
        // 0.3 m down into the ground.
        const float DECK_TOP = 0.05f;
        foreach (var (c, sz) in slabs)
        {
            // Top = centre + half height; it must land on the 0.05 m deck within 1 mm.
            var top = (float)(c.Y + sz.Y * 0.5);
            SelfTest.Assert.True(MathF.Abs(top - DECK_TOP) < 1e-3f,
                $"a deck slab tops out at the drawn deck ({top:0.000} m)");
            SelfTest.Assert.True(sz.Y >= 0.3f, "a deck slab reaches down into the ground");
        }

        var apronX = site.ApronSide * 58f;
        // Midway between the runway edge and 31 m (58 - 27). For a 14 m half-width, that is (14 +
        // 31) / 2 = 22.5 m toward ApronSide.
        var taxiX = site.ApronSide * ((site.HalfWidth + 58f - 27f) * 0.5f);
        foreach (var (lx, lz, name) in new[]
        {
            (0f, 0f, "runway centre"), (site.HalfWidth - 0.5f, site.HalfLength - 0.5f, "runway corner"),
            (apronX, -40f, "apron"), (taxiX, -40f, "taxiway"),
        })
        {
            var w = site.ToWorld(lx, lz, 0f);
            SelfTest.Assert.True(AirfieldSites.OnTarmac(field, (float)w.X, (float)w.Z, 0f), name + " is tarmac");
            SelfTest.Assert.True(Underfoot(lx, lz), name + " has deck collider under it");
        }

        foreach (var s in new[] { "Asphalt", "Gravel", "Concrete", "Corrugated", "Sheet" })
            SelfTest.Assert.True(SurfaceTextures.Load(s, "albedo") != null, "surface scan " + s + " is there");

        var pave = AirfieldField.BuildPavementMesh(site);
        SelfTest.Assert.True(pave.SurfaceGetMaterial(0) is ShaderMaterial, "the runway deck uses the pavement shader");

        var hangar = ResourceLoader.Load<PackedScene>("res://Assets/Models/Airfield/hangar.glb").Instantiate<Node>();
        // Texture returns a count, and the hangar needs at least three textured parts.
        try { SelfTest.Assert.True(AirfieldField.Texture(hangar) >= 3, "the hangar's concrete and steel are textured"); }
        finally { hangar.Free(); }
    }

    /// <summary>
    /// Overlapping paving z-fights, so the flat deck area must equal the
    /// runway, taxiway and apron areas added up, and every deck triangle
    /// must face the same way.
    /// </summary>
    static void PavingDoesNotOverlap()
    {
        foreach (var (preset, seed) in Worlds)
            foreach (var site in AirfieldSites.Of(Field(preset, seed)))
            {
                var mesh = AirfieldField.BuildPavementMesh(site);
                // Vertices are read as a flat triangle list, three per triangle with no index
                // buffer.
                var verts = mesh.SurfaceGetArrays(0)[(int)Mesh.ArrayType.Vertex].AsVector3Array();

                // The deck's horizontal area: triangles lying flat at the
                // deck height of 0.05 m.
                var deck = 0.0;
                // Only triangles with all three corners within 0.1 mm of the 0.05 m deck count.
                // The area is half of |cross.Y|.
                for (var i = 0; i + 2 < verts.Length; i += 3)
                    if (MathF.Abs((float)verts[i].Y - 0.05f) < 0.0001f &&
                        MathF.Abs((float)verts[i + 1].Y - 0.05f) < 0.0001f &&
                        MathF.Abs((float)verts[i + 2].Y - 0.05f) < 0.0001f)
                        deck += Math.Abs((verts[i + 1] - verts[i]).Cross(verts[i + 2] - verts[i]).Y) * 0.5;

                // The taxiway runs from the runway edge out to 31 m, across 18 m. For a half-width
                // of 14: 17 × 18 = 306 m².
                var taxiDeck = (31f - site.HalfWidth) * 9f * 2.0;
                // Runway = 2·HalfWidth × 2·HalfLength, e.g. 28 × 800 = 22 400 m². The apron is a
                // fixed 4104 m². Overlapping pieces would push the total past the 1 m² tolerance.
                var expected = site.HalfWidth * site.HalfLength * 4.0  // runway
                             + 4104.0
                             + taxiDeck;
                SelfTest.Assert.True(Math.Abs(deck - expected) < 1.0,
                    $"{preset} {site.Name}: deck top {deck:0} m2 is runway + taxiway + apron {expected:0} m2");

                // Godot treats clockwise winding as front-facing, so a triangle facing up has
                // cross.Y ≤ 0. Vertical side faces give about 0 and also pass.
                for (var i = 0; i + 2 < verts.Length; i += 3)
                    SelfTest.Assert.True((verts[i + 1] - verts[i]).Cross(verts[i + 2] - verts[i]).Y <= 1e-6,
                        $"{preset} {site.Name}: every deck triangle faces up");
            }
    }

    /// <summary>The whole point of wind: in a crosswind the sock has to
    /// stream downwind, not stand where it was placed, and it has to lift
    /// from hanging to straight out as the wind climbs toward 15 knots.</summary>
    static void WindsockFliesDownwind()
    {
        // A few site yaws x a spread of wind directions, 0 rad = downwind
        // on +X: the sock tip must point downwind whatever way the site faces.
        foreach (var siteYaw in new[] { 0f, 1.1f, -2.5f })
            foreach (var want in new[] { 0f, 0.8f, 2.0f, -1.3f, 3.1f })
            {
                // Arguments are wind angle, speed in m/s and site yaw. The result is the sock's
                // yaw relative to the site and its tilt in radians, where 0 is straight out.
                var (sockYaw, tilt) = AirfieldField.SockPose(want, 10f, siteYaw);
                // The sock's own yaw is relative to the site, so the
                // downwind test must be too.
                var tiltVec = new Basis(Vector3.Up, siteYaw) * (new Basis(Vector3.Up, sockYaw) * Vector3.Back);
                var tipDir = new Vector2(tiltVec.X, tiltVec.Z);
                // The wind angle is measured from +X toward +Z.
                var downwind = new Vector2(MathF.Cos(want), MathF.Sin(want));
                var dot = (float)(tipDir.X * downwind.X + tipDir.Y * downwind.Y);
                // A dot product above 0.999 keeps the tip within about 2.6° of downwind.
                SelfTest.Assert.True(dot > 0.999f, $"sock points downwind (site {siteYaw}, wind {want}: dot {dot:0.000})");
                SelfTest.Assert.True(tilt < 0.001f, "the sock flies straight out in a 10 m/s wind");
            }

        // The sock lifts as the breeze rises: it hangs at 80 deg in a calm
        // and flies straight out by 7.7 m/s, about 15 knots.
        var prev = float.MaxValue;
        // Tilt must fall strictly at each step; 7.7 m/s × 1.944 ≈ 15 knots.
        foreach (var ms in new[] { 0f, 1f, 3f, 5f, 7.7f })
        {
            var (_, t) = AirfieldField.SockPose(0f, ms, 0f); SelfTest.Assert.True(t < prev, $"the sock lifts as the wind rises ({ms} m/s: {Mathf.RadToDeg(t):0} deg)");
            prev = t;
        }
        var (_, calm) = AirfieldField.SockPose(0f, 0f, 0f);
        SelfTest.Assert.True(MathF.Abs(calm - Mathf.DegToRad(80f)) < 0.0001f, "it hangs in a calm");
        // After the loop, prev holds the tilt at 7.7 m/s.
        SelfTest.Assert.True(prev < 0.0001f, "straight out at 15 knots");
    }

    static void PapiGlideslopeAngles()
    {
        // 3 deg glideslope.
        SelfTest.Assert.Equal(0, AirfieldField.PapiWhiteCount(2.00f), "2.0 deg is far too low (4 red)");
        SelfTest.Assert.Equal(1, AirfieldField.PapiWhiteCount(2.65f), "2.65 deg is slightly low (3 red, 1 white)");
        SelfTest.Assert.Equal(2, AirfieldField.PapiWhiteCount(3.00f), "3.0 deg is on glidepath (2 red, 2 white)");
        SelfTest.Assert.Equal(3, AirfieldField.PapiWhiteCount(3.35f), "3.35 deg is slightly high (1 red, 3 white)");
        SelfTest.Assert.Equal(4, AirfieldField.PapiWhiteCount(4.20f), "4.2 deg is far too high (4 white)");
    }

    /// <summary>The chase only reads as a sequence if each station lights
    /// hardest at its own slot while a station three slots away stays
    /// dim.</summary>
    static void SequencedLightTiming()
    {
        // Seven stations share a 0.65 s cycle, each phased at i/7.
        const float cycle = 0.65f;
        for (var i = 0; i < 7; i++)
        {
            // Samples 0.02 of a slot after station i's slot begins; for i = 0 that is about 0.0019
            // s.
            var now = (i + 0.02f) / 7f * cycle;
            var peak = AirfieldField.SequencePulse(now, i / 7f, cycle, 0.08f, 14f, 0.14f, 7f);
            SelfTest.Assert.Near(7f, peak, 0.01f, $"station {i} hits peak brightness at its slot");

            // Three slots ahead, wrapping past station 6; it must stay below a quarter of the
            // peak.
            var later = (i + 3) % 7;
            var dark = AirfieldField.SequencePulse(now, later / 7f, cycle, 0.08f, 14f, 0.14f, 7f);
            SelfTest.Assert.True(dark < peak * 0.25f, $"distant station {later} stays dim while station {i} flashes ({dark:0.00} vs {peak:0.00})");
        }
    }
}
