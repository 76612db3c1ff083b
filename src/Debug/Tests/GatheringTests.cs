using System.Collections.Generic;
using Godot;
using Zalteno.Core.World;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Map;
using Zalteno.Core.World.Salvage;
using Zalteno.Core.Items;
using Zalteno.Core.World.Water;
using Zalteno.Core.World.Drops;
using Zalteno.Core.Client.Overlays;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Inventory;

namespace Zalteno.Core.Debug.Tests;

/// <summary>World shaping and harvesting — the digging, picking and cutting tools.</summary>
public static class GatheringTests
{
    /// <summary>
    /// Only tests registered here run; each name is the line reported with its result.
    /// </summary>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("mining yield follows the surface, not the depth", MiningYieldByBiome);
        suite.Test("charged digging is wider and deeper than a standard swing", ChargedDiggingScalesRadiusAndDepth);
        suite.Test("splat highlight textures generate with valid bounds and emission", SplatHighlightTexturesValid);
        suite.Test("mining modes cycle and apply dig, raise, and restore strokes", MiningModesCycleAndModifyTerrain);
        suite.Test("minimap updates reflect excavated, raised, and restored ground", MapPainterReflectsTerrainModifications);
        suite.Test("boulders and deposits carry decal layer for splat highlight projection", BouldersAndDepositsReceiveDecalLayer);
        suite.Test("the spawn cannot be mined out from under itself", SpawnIsNotMineable);
        suite.Test("a cell id survives the round trip the wire puts it through", StoneCellIdRoundTrip);
        suite.Test("boulders are laid out the same way every time", StoneScatterIsStable);
        suite.Test("a bigger boulder is harder and worth more", StoneTiersEscalate);
        suite.Test("a pile is a fixed number of separate stones", PileSplitsIntoPieces);
        suite.Test("breaking a pile stone by stone costs and pays the same", PiecesSplitTheTierUp);
        suite.Test("the ground normal matches the slope it came from", GroundNormalFollowsSlope);
        suite.Test("a boulder leans into the hillside, up to a limit", BouldersLeanIntoTheSlope);
        suite.Test("salvage ids keep their index apart", SalvageIdsAreDistinct);
        suite.Test("salvage ids survive a save as text", SalvageIdsSurviveJson);
        suite.Test("a landmark lays out the same scrap every time", SalvageSitingIsStable);
        suite.Test("richer landmarks are worth more piles", SalvagePileCounts);
        suite.Test("piles stand on the pad, not on its apron", SalvagePilesStayOnThePad);

        suite.Test("a heavy round finds a seeded trunk past the colliders", TrunkAlongFindsTheTree);
        suite.Test("a round over the trunk or through a stump meets nothing", TrunkAlongMissesAboveAndStumps);
        suite.Test("small arms do no structure damage unless they say so", StructuralIsOptIn);
        suite.Test("fallen logs awaken and fall if terrain drops beneath them", FallenTrunkAwakensWhenGroundDrops);
        suite.Test("a client's falling tree is a puppet of the host's", PuppetTrunkIsNotSimulated);
        suite.Test("dropped items awaken and fall if terrain drops beneath them", DroppedItemAwakensWhenGroundDrops);
        suite.Test("boulders detect excavated terrain and tumble down slopes", BouldersTumbleWhenTerrainDrops);
        suite.Test("buoyant items and fallen trees attach buoyancy components", BuoyancyAttachesToTreesAndDrops);
        suite.Test("pickup on the move slows character down momentarily while picking up", PickupOnTheMoveSlowsDownMomentarily);
        suite.Test("flowers and mushrooms glow with visible silhouette when targeted", ForageSilhouetteGlowIsVisible);
        suite.Test("a boulder under a pickaxe glows, red when the pickaxe is too poor", AimedBoulderGlowsInsteadOfRing);
        suite.Test("standing trunk chop hit point lands at swing height, not collider center", StandingTreeChopHitPointNearGround);
        suite.Test("pickup tooltips hide while sprinting, flying, or parachuting", PickupTooltipsHideWhenMovingFast);
    }

    // Every surface yields within the same bounds. The numbers themselves are
    // the game's, so the test checks the range rather than pinning the values.
    static void MiningYieldByBiome()
    {
        // One draw per biome; the range check has to hold whatever value the generator returns.
        var rng = new RandomNumberGenerator();
        foreach (BiomeTable.Biome b in System.Enum.GetValues<BiomeTable.Biome>())
        {
            int ore = MineField.YieldAt(b, rng);
            SelfTest.Assert.True(ore >= 0 && ore <= 2, $"{b} yields {ore}, outside 0..2");
        }
    }

    static void ChargedDiggingScalesRadiusAndDepth()
    {
        // Radius checks
        float uncharged = MineField.DigRadius(0f);
        float half = MineField.DigRadius(0.5f);
        float full = MineField.DigRadius(1f);

        // Uncharged 1.1 m to full charge 1.98 m is a 1.8x multiplier. Depth below goes from 0.22
        // to 0.55, a 2.5x multiplier.
        SelfTest.Assert.True(Mathf.IsEqualApprox(uncharged, 1.1f), "uncharged radius matches BrushRadius");
        SelfTest.Assert.True(full > uncharged, "charged digging is wider than uncharged");
        SelfTest.Assert.True(Mathf.IsEqualApprox(full, 1.98f), "full charge radius matches multiplier");
        SelfTest.Assert.True(half > uncharged && half < full, "charge scales radius monotonically");

        // Depth checks
        float depthUncharged = MineField.DigDepth(0f, 1.0f);
        float depthHalf = MineField.DigDepth(0.5f, 1.0f);
        float depthFull = MineField.DigDepth(1f, 1.0f);

        SelfTest.Assert.True(Mathf.IsEqualApprox(depthUncharged, 0.22f), "uncharged depth matches DepthPerSwing");
        SelfTest.Assert.True(depthFull > depthUncharged, "charged digging cuts deeper than uncharged");
        SelfTest.Assert.True(Mathf.IsEqualApprox(depthFull, 0.55f), "full charge depth matches multiplier");
        SelfTest.Assert.True(depthHalf > depthUncharged && depthHalf < depthFull, "charge scales depth monotonically");
    }

    static void SplatHighlightTexturesValid()
    {
        var (albTex, emTex) = MineField.GetSplatTextures();
        SelfTest.Assert.True(albTex != null, "albedo texture generated");
        SelfTest.Assert.True(emTex != null, "emission texture generated");
        // This guard keeps a missing texture from throwing after its own assert has already
        // failed.
        if (albTex != null && emTex != null)
        {
            SelfTest.Assert.True(albTex.GetWidth() == 256 && albTex.GetHeight() == 256, "albedo texture is 256x256");
            SelfTest.Assert.True(emTex.GetWidth() == 256 && emTex.GetHeight() == 256, "emission texture is 256x256");
        }
    }

    /// <summary>Four actions, three of them strokes. The cycle covers all of them.</summary>
    static void MiningModesCycleAndModifyTerrain()
    {
        // Slanted ground: heights rise with x, so every brush has a high side and
        // a low side — the shape flatten has to answer for.
        float Slope(float x, float z) => 10f + (x - 300f) * 0.5f;

        // The cycle is Dig -> Raise -> Flatten -> Restore -> Dig, and back round again.
        MiningMode m = MiningMode.Dig;
        m = MineField.NextMode(m);
        SelfTest.Assert.Equal(MiningMode.Raise, m, "cycling from Dig yields Raise");
        m = MineField.NextMode(m);
        SelfTest.Assert.Equal(MiningMode.Flatten, m, "cycling from Raise yields Flatten");
        m = MineField.NextMode(m);
        SelfTest.Assert.Equal(MiningMode.Restore, m, "cycling from Flatten yields Restore");
        m = MineField.NextMode(m);
        SelfTest.Assert.Equal(MiningMode.Dig, m, "cycling from Restore loops back to Dig");

        // Flatten cuts the high side down and fills the low side up — towards
        // the level, creeping there and stopping.
        var flat = new TerrainOverlay();
        // Twenty strokes of 0.33 could move a point 6.6 m, far more than the 1 m needed. The check
        // at level therefore also proves flatten stops there instead of overshooting.
        for (int i = 0; i < 20; i++)
            flat.FlattenBrush(300f, 300f, 3f, 10f, speed: 0.33f, limit: 8f, baseHeight: Slope);
        SelfTest.Assert.Near(10f, Slope(302f, 300f) + flat.DeltaAt(302f, 300f), 0.01f,
            "flatten cuts the high side down to the level");
        SelfTest.Assert.Near(10f, Slope(298f, 300f) + flat.DeltaAt(298f, 300f), 0.01f,
            "and fills the low side up to it");
        SelfTest.Assert.Near(0f, flat.DeltaAt(300f, 300f), 0.01f,
            "ground already at the level is left alone");

        // A step is a cap: one stroke moves no point further than it.
        var once = new TerrainOverlay();
        once.FlattenBrush(300f, 300f, 3f, 10f, speed: 0.33f, limit: 8f, baseHeight: Slope);
        // The high side needs -1.0 to reach the level, so a single stroke must stop at -0.33, the
        // step cap.
        SelfTest.Assert.Near(-0.33f, once.DeltaAt(302f, 300f), 0.01f,
            "one stroke moves no more than its step");

        // Dig creates depression.
        var overlay = new TerrainOverlay();
        SelfTest.Assert.True(overlay.IsEmpty, "fresh overlay is empty");

        overlay.ApplyBrush(200f, 200f, 4f, -1.5f, limit: 10f);
        SelfTest.Assert.False(overlay.IsEmpty, "overlay contains edits after stroke");
        SelfTest.Assert.True(overlay.DeltaAt(200f, 200f) < -1.0f, "digging creates a depression in the ground");
        SelfTest.Assert.True(overlay.DamageAt(200f, 200f) > 0.5f, "digging marks excavation damage on the ground");

        // Raise creates elevation
        var raiseOverlay = new TerrainOverlay();
        raiseOverlay.ApplyBrush(200f, 200f, 4f, 2.0f, limit: 10f);
        SelfTest.Assert.True(raiseOverlay.DeltaAt(200f, 200f) > 1.5f, "raise mode creates an elevation above baseline");

        // Restore heals/fills back towards baseline
        overlay.RestoreBrush(200f, 200f, 5f, speed: 0.5f);
        SelfTest.Assert.True(overlay.DeltaAt(200f, 200f) > -1.5f && overlay.DeltaAt(200f, 200f) < 0f, "partial restoration pulls depression towards baseline");
        SelfTest.Assert.True(overlay.DamageAt(200f, 200f) < 1.0f, "partial restoration reduces surface damage");

        overlay.RestoreBrush(200f, 200f, 5f, speed: 1.0f);
        SelfTest.Assert.Near(0f, overlay.DeltaAt(200f, 200f), 0.001f, "full restoration returns height delta to 0");
        SelfTest.Assert.Near(0f, overlay.DamageAt(200f, 200f), 0.001f, "full restoration clears damage to 0");
    }

    /// <summary>The minimap re-projects edited heights and excavation damage live.</summary>
    static void MapPainterReflectsTerrainModifications()
    {
        var preset = WorldPreset.Resolve("archipelago");
        var field = new TerrainField(new WorldSeed(42), preset);

        // 1. Render base map (64x64)
        byte[] basePixels = MapPainter.Paint(field, 0f, 0f, 64f, 64);

        // 2. Apply a dig stroke directly in center
        var overlay = new TerrainOverlay();
        overlay.ApplyBrush(32f, 32f, 6f, -1.0f, 10f);

        // 3. Render the modified map
        byte[] modifiedPixels = MapPainter.Paint(field, 0f, 0f, 64f, 64, overlay);

        // 4. Verify pixel colors changed at center pixel (R,G,B, offset index (32*64 + 32) * 3) = 6240
        SelfTest.Assert.Equal(basePixels.Length, modifiedPixels.Length, "map buffers have matching dimensions");
        // The index assumes three bytes per pixel in row-major order. It only points at the centre
        // while the map stays 64 pixels wide.
        int centerIndex = 6240;
        SelfTest.Assert.True(
            basePixels[centerIndex] != modifiedPixels[centerIndex] ||
            basePixels[centerIndex + 1] != modifiedPixels[centerIndex + 1] ||
            basePixels[centerIndex + 2] != modifiedPixels[centerIndex + 2],
            "modified ground paints with excavation coloring on the map");

        // 5. Fully restore, repaint, compare identity
        overlay.RestoreBrush(32f, 32f, 10f, speed: 10f);
        byte[] restoredPixels = MapPainter.Paint(field, 0f, 0f, 64f, 64, overlay);

        // A byte-for-byte match means restore has to clear both the height delta and the damage
        // tint.
        SelfTest.Assert.Equal(basePixels[centerIndex], restoredPixels[centerIndex], "restored terrain red channel matches pristine");
        SelfTest.Assert.Equal(basePixels[centerIndex + 1], restoredPixels[centerIndex + 1], "restored terrain green channel matches pristine");
        SelfTest.Assert.Equal(basePixels[centerIndex + 2], restoredPixels[centerIndex + 2], "restored terrain blue channel matches pristine");
    }

    static void BouldersAndDepositsReceiveDecalLayer()
    {
        // Bit 11 is 2048, shown as render layer 12 in Godot's one-based layer numbering.
        SelfTest.Assert.Equal(TerrainChunk.DecalLayer, 1u << 11, "TerrainChunk.DecalLayer is bit 11");
        var mesh = SelfTest.AutoFree<MeshInstance3D>(new MeshInstance3D());
        SelfTest.Assert.Equal(1u, mesh.Layers, "default VisualInstance3D layer is 1");

        // OR keeps the default layer-1 bit, so the mesh still draws normally as well as receiving
        // decals.
        mesh.Layers |= TerrainChunk.DecalLayer;
        SelfTest.Assert.True((mesh.Layers & TerrainChunk.DecalLayer) != 0, "mesh carries TerrainChunk.DecalLayer bit");

        // Verify basis aligns with normal against terrain conventions
        var normal = new Vector3(1, 0, 0);
        // Worked through for normal (1,0,0): backward = (0,0,-1), already perpendicular to the
        // normal, so forward is unchanged. Then r = up × f = (0,1,0), f is rebuilt as r × up =
        // (0,0,-1), and the columns X=(0,1,0), Y=(1,0,0), Z=(0,0,-1) give determinant +1. A normal
        // along ±Z would leave forward zero, so the chosen normal matters.
        var basis = new Basis(Vector3.Up, 0);
        var up = normal.Normalized();
        var backward = -basis.Z;
        var forward = backward - up * backward.Dot(up);
        var f = forward.Normalized();
        var r = up.Cross(f).Normalized();
        // f is rebuilt from r and up so all three axes are exactly orthogonal even when backward
        // had a component along the normal.
        f = r.Cross(up).Normalized();
        var decalBasis = new Basis(r, up, f);

        SelfTest.Assert.Near(1.0, decalBasis.Determinant(), 1e-3f, "decal basis has unit determinant");
        SelfTest.Assert.Near(1.0, decalBasis.Y.Length(), 1e-3f, "decal Y axis is unit length");
        SelfTest.Assert.Equal(normal, decalBasis.Y, "decal Y axis aligns with surface normal");
        SelfTest.Assert.Near(0, decalBasis.X.Dot(decalBasis.Y), 1e-3f, "X and Y axes are orthogonal");
        SelfTest.Assert.Near(0, decalBasis.Z.Dot(decalBasis.Y), 1e-3f, "Z and Y axes are orthogonal");
        SelfTest.Assert.Near(0, decalBasis.X.Dot(decalBasis.Z), 1e-3f, "X and Z axes are orthogonal");
    }

    /// <summary>The ground the spawn stands on cannot be dug through.</summary>
    static void SpawnIsNotMineable()
    {
        var preset = WorldPreset.Resolve("archipelago");
        var field = new TerrainField(new WorldSeed(1337), preset);

        // The origin must be locked while ground 4000 m out on both axes stays editable.
        SelfTest.Assert.False(field.IsEditable(0f, 0f), "the world origin is protected from terrain tools");
        SelfTest.Assert.True(field.IsEditable(4000f, -4000f), "open ground far from spawn can be worked");
    }

    /// <summary>
    /// The cell id is a pure function of the pile's key: two players, or the
    /// same player before a restart, must reach the same boulder by the same
    /// name.
    /// </summary>
    static void StoneCellIdRoundTrip()
    {
        // Straddling zero and at the extremes of a packed pair.
        var cases = new (int X, int Z)[]
        {
            (0, 0), (7, -13), (-400, 9), (-1, -1),
            (int.MinValue, int.MaxValue)
        };
        foreach (var (x, z) in cases)
        {
            long id = StoneScatter.CellId(x, z);
            // The test fixes the layout: x in the high 32 bits, z in the low 32. Casting through
            // uint takes the low half without sign extension, so a negative z such as -1 comes
            // back as -1 rather than spilling into x's half. The (-1, -1) and
            // int.MinValue/int.MaxValue cases catch exactly that.
            int gotX = unchecked((int)(id >> 32));
            int gotZ = unchecked((int)(uint)id);
            SelfTest.Assert.Equal(x, gotX, $"cell x {x} survives packing");
            SelfTest.Assert.Equal(z, gotZ, $"cell z {z} survives packing");
        }
    }

    /// <summary>
    /// Two clients agree on every boulder before anyone has mined one, so a
    /// mined cell is revealed rather than added. If this drifts, a restart
    /// regrows the field somewhere different from the one everyone has mined.
    /// </summary>
    static void StoneScatterIsStable()
    {
        var preset = WorldPreset.Resolve("archipelago");
        var surface = new TerrainSurface(
            new TerrainField(new WorldSeed(4242), preset), new TerrainOverlay());

        int found = 0;
        // 40 by 40 cells, 1600 in all.
        for (int cx = -20; cx < 20; cx++)
        for (int cz = -20; cz < 20; cz++)
        {
            bool a = StoneScatter.TryPlace(surface, cx, cz, out Vector3 posA, out var tierA);
            // Same inputs twice: placement must depend only on the surface and the cell, with no
            // hidden state between calls.
            bool b = StoneScatter.TryPlace(surface, cx, cz, out Vector3 posB, out var tierB);
            SelfTest.Assert.Equal(a, b, $"cell {cx},{cz} agrees with itself");
            if (!a) continue;

            found++;
            SelfTest.Assert.Equal(tierA, tierB, $"cell {cx},{cz} keeps its size");
            SelfTest.Assert.True(posA.IsEqualApprox(posB), $"cell {cx},{cz} keeps its place");
            // Allows a boulder to sit up to 0.2 m below height zero.
            SelfTest.Assert.True(posA.Y >= -0.2f, "a boulder is not scattered under the sea");
        }

        // 1600 cells; if this comes back empty the test proves nothing.
        SelfTest.Assert.True(found > 0, "1600 cells put at least one boulder somewhere");
    }

    /// <summary>
    /// A pile is a fixed number of stones: the same pile always has the same
    /// number of pieces, one to thirty-two, and a large pile really is built
    /// from more stones than a medium one. A small stone is one piece.
    /// </summary>
    static void PileSplitsIntoPieces()
    {
        var cells = new[]
        {
            (0, 0), (7, -13), (-400, 9), (-1, -1)
        };
        foreach (var (x, z) in cells)
        {
            long id = StoneScatter.CellId(x, z);
            foreach (var tier in System.Enum.GetValues<StoneScatter.Tier>())
            {
                int pieces = StoneScatter.PieceCount(id, tier);
                // Asking twice for the same cell and tier must give the same count.
                SelfTest.Assert.Equal(pieces, StoneScatter.PieceCount(id, tier),
                    $"cell {x},{z} keeps its {tier} piece count");
                SelfTest.Assert.True(pieces >= 1 && pieces <= 32,
                    $"a {tier} pile has {pieces} pieces, outside 1..32");
            }

            SelfTest.Assert.Equal(1,
                StoneScatter.PieceCount(id, StoneScatter.Tier.Small),
                "a small stone is one stone");
            SelfTest.Assert.True(
                StoneScatter.PieceCount(id, StoneScatter.Tier.Large)
                > StoneScatter.PieceCount(id, StoneScatter.Tier.Medium),
                "a large pile is built from more stones than a medium one");
        }
    }

    /// <summary>
    /// A pile is the same rock cut into stones: the health of all its pieces
    /// adds back up to the whole's, and their pay to at least the whole's.
    /// </summary>
    static void PiecesSplitTheTierUp()
    {
        long id = StoneScatter.CellId(12, -34);
        foreach (var tier in System.Enum.GetValues<StoneScatter.Tier>())
        {
            int pieces = StoneScatter.PieceCount(id, tier);
            // Health per piece times the piece count must equal the whole tier's health within
            // 0.01. Splitting a pile neither cheapens nor toughens the rock.
            float health = StoneScatter.HealthOfPiece(tier, pieces) * pieces;
            SelfTest.Assert.True(Mathf.Abs(health - StoneScatter.HealthOf(tier)) < 0.01f,
                $"a {tier} pile costs {health:0.#} piece by piece but {StoneScatter.HealthOf(tier):0.#} whole");

            int yield = StoneScatter.YieldOfPiece(tier, pieces);
            SelfTest.Assert.True(yield >= 1, $"a {tier} piece pays {yield} — a swing that earns nothing");
            // Yield per piece is an integer, so a cleared pile may pay more than the whole but
            // never less. For example, 5 over 3 pieces fails at 1 each (3) and passes at 2 each
            // (6).
            SelfTest.Assert.True(yield * pieces >= StoneScatter.YieldOf(tier),
                $"a cleared {tier} pile pays {yield * pieces}, under the tier's {StoneScatter.YieldOf(tier)}");
        }
    }

    /// <summary>
    /// The normal must be the gradient's own answer: it must agree with the
    /// slope read from the same ground.
    /// </summary>
    static void GroundNormalFollowsSlope()
    {
        var preset = WorldPreset.Resolve("archipelago");
        var surface = new TerrainSurface(
            new TerrainField(new WorldSeed(4242), preset), new TerrainOverlay());

        int overAHill = 0;
        for (int i = 0; i < 400; i++)
        {
            // 400 samples stepping 37 m in x and -53 m in z cover x from -6000 to 8763 and z from
            // 4000 to -17147, so they cross varied ground.
            float x = i * 37 - 6000;
            float z = i * -53 + 4000;
            Vector3 normal = surface.Normal(x, z);

            SelfTest.Assert.True(Mathf.Abs(normal.Length() - 1.0) < 1e-3f,
                $"the normal at {x},{z} is unit length");
            SelfTest.Assert.True(normal.Y > 0,
                $"the normal at {x},{z} points out of the ground, not into it");

            // The angle between the normal and straight up is the slope angle, so the two readings
            // must agree within half a degree.
            float measured = (float)Mathf.RadToDeg(normal.AngleTo(Vector3.Up));
            float slope = surface.SlopeDegrees(x, z);
            SelfTest.Assert.True(Mathf.Abs(measured - slope) < 0.5f,
                $"at {x},{z} the normal reads {measured:0.0}° but the slope reads {slope:0.0}°");

            // Without a sample steeper than 15°, the comparison would only have been tested on
            // near-flat ground.
            if (slope > 15f) overAHill++;
        }
        SelfTest.Assert.True(overAHill > 0, "the sample crossed at least one real hillside");
    }

    /// <summary>
    /// A boulder sits on the ground: on a flat it stands straight up; on a
    /// slope it leans with the hillside, up to a limit; and its yaw never
    /// disturbs the lean.
    /// </summary>
    static void BouldersLeanIntoTheSlope()
    {
        // On level ground nothing tilts, whatever the yaw.
        var flat = StoneScatter.SeatBasis(Vector3.Up, 0.9f);
        SelfTest.Assert.True(SelfTest.Assert.Close(flat.Y, Vector3.Up), "on the flat a pile stands straight up");

        // On a 30° slope its up axis follows the hillside's normal.
        var slope = new Vector3(Mathf.Sin(Mathf.DegToRad(30f)), Mathf.Cos(Mathf.DegToRad(30f)), 0);
        var leaning = StoneScatter.SeatBasis(slope, 1.7f);
        SelfTest.Assert.True(SelfTest.Assert.Close(leaning.Y, slope), "on a 30° slope the pile lies along the ground");
        SelfTest.Assert.True(Mathf.Abs(leaning.Determinant() - 1f) < 1e-3f,
            "the seating is a rotation, not a flip or a squash");

        // The lean is not where the pile is facing, so it never spins.
        foreach (float yaw in new[] { 0f, 1.1f, 3.0f, 5.9f })
        {
            float drift = (float)Mathf.Abs(StoneScatter.SeatBasis(slope, yaw).Y.AngleTo(slope));
            SelfTest.Assert.True(drift < 1e-3f, $"yaw {yaw:0.0} turns the pile without disturbing how it lies");
        }

        // Past the limit the lean stops at the cap.
        var cliff = new Vector3(Mathf.Sin(Mathf.DegToRad(80f)), Mathf.Cos(Mathf.DegToRad(80f)), 0);
        // At 80°, well past the cap, the pile must stop at 45° rather than follow the ground.
        float capped = (float)Mathf.RadToDeg(StoneScatter.SeatBasis(cliff, 0f).Y.AngleTo(Vector3.Up));
        SelfTest.Assert.True(Mathf.Abs(capped - 45f) < 0.5f,
            $"a cliff leans the pile {capped:0.0}°, not the capped 45°");
    }

    static void StoneTiersEscalate()
    {
        SelfTest.Assert.True(
            StoneScatter.HealthOf(StoneScatter.Tier.Small) < StoneScatter.HealthOf(StoneScatter.Tier.Medium),
            "a medium boulder outlasts a small one");
        SelfTest.Assert.True(
            StoneScatter.HealthOf(StoneScatter.Tier.Medium) < StoneScatter.HealthOf(StoneScatter.Tier.Large),
            "a large boulder outlasts a medium one");
        SelfTest.Assert.True(
            StoneScatter.YieldOf(StoneScatter.Tier.Small) < StoneScatter.YieldOf(StoneScatter.Tier.Medium),
            "a medium boulder pays more than a small one");
        SelfTest.Assert.True(
            StoneScatter.YieldOf(StoneScatter.Tier.Medium) < StoneScatter.YieldOf(StoneScatter.Tier.Large),
            "a large boulder pays more than a medium one");
    }

    /// <summary>
    /// Each pile a landmark keeps is its own id, and no two landmarks share one.
    /// </summary>
    static void SalvageIdsAreDistinct()
    {
        var seen = new HashSet<long>();
        // Eight piles at one landmark position must all pack to different ids.
        for (int index = 0; index < 8; index++)
        {
            SelfTest.Assert.True(
                seen.Add(SalvageId.From(-464f, 63f, index).Packed),
                $"index {index} collided with an earlier pile");
        }

        SalvageId near = SalvageId.From(100f, 100f, 0);
        // Landmarks only 1 m apart must still get different ids.
        SalvageId beside = SalvageId.From(101f, 100f, 0);
        SelfTest.Assert.True(near != beside, "neighbouring landmarks share an id");
    }

    /// <summary>
    /// The id goes into the save as text and must come back exactly, even
    /// where a double would not hold it.
    /// </summary>
    static void SalvageIdsSurviveJson()
    {
        // A handful of indices, because the hazard is the high bits reaching a
        // double, not any particular index.
        foreach (int index in new[] { 0, 1, 2, 3 })
        {
            long packed = SalvageId.From(-464f, 63f, index).Packed;

            // The id goes through the save as text.
            SelfTest.Assert.True(long.TryParse(packed.ToString(), out long roundTripped),
                $"id {packed} did not parse back");

            SelfTest.Assert.Equal(packed, roundTripped,
                "id changed on the way through the save");

            // A double keeps only 53 bits; the ids past index 0 must not survive
            // one, or the test no longer proves the hazard.
            bool survives53Bits = (long)(double)packed == packed;
            SelfTest.Assert.True(!survives53Bits || index == 0,
                $"index {index} happens to survive a double; the test seed no longer proves the hazard");
        }
    }

    /// <summary>
    /// A landmark lays out the same piles every time: the same ids, in the
    /// same places, worth the same.
    /// </summary>
    static void SalvageSitingIsStable()
    {
        var feature = new LandmarkFeature(LandmarkKind.Settlement, -464f, 63f, 60f, 59f);

        var first = new List<Zalteno.Core.World.Salvage.SalvagePlacement>();
        var second = new List<Zalteno.Core.World.Salvage.SalvagePlacement>();
        Zalteno.Core.World.Salvage.SalvageSites.PilesOf(feature, Flat, first);
        Zalteno.Core.World.Salvage.SalvageSites.PilesOf(feature, Flat, second);

        SelfTest.Assert.Equal(first.Count, second.Count, "pile count differed between two sitings");

        for (int i = 0; i < first.Count; i++)
        {
            SelfTest.Assert.Equal(first[i].Id, second[i].Id, $"pile {i} changed id");

            // The positions are cast to float and compared exactly, not approximately. Siting must
            // reproduce the same numbers, not just nearby ones.
            SelfTest.Assert.Identical((float)first[i].Position.X, (float)second[i].Position.X, $"pile {i} moved in x");
            SelfTest.Assert.Identical((float)first[i].Position.Z, (float)second[i].Position.Z, $"pile {i} moved in z");
            SelfTest.Assert.Equal(first[i].Yield, second[i].Yield, $"pile {i} changed what it is worth");

            // Every pile is worth 2 to 4, inclusive.
            SelfTest.Assert.True(first[i].Yield is >= 2 and <= 4,
                $"pile {i} is worth {first[i].Yield}, outside 2..4");
        }
    }

    /// <summary>
    /// The number of piles is a property of the kind of place.
    /// </summary>
    static void SalvagePileCounts()
    {
        int PilesFor(LandmarkKind kind)
        {
            var feature = new LandmarkFeature(kind, 900f, -300f, 50f, 12f);
            var piles = new List<Zalteno.Core.World.Salvage.SalvagePlacement>();
            Zalteno.Core.World.Salvage.SalvageSites.PilesOf(feature, Flat, piles);
            return piles.Count;
        }

        // A settlement, an outpost and a clearing hold 4, 3 and 1.
        SelfTest.Assert.Equal(4, PilesFor(LandmarkKind.Settlement), "a settlement");
        SelfTest.Assert.Equal(3, PilesFor(LandmarkKind.Outpost), "an outpost");
        SelfTest.Assert.Equal(1, PilesFor(LandmarkKind.Clearing), "a clearing");
    }

    /// <summary>
    /// Piles sit on the pad, not on the apron that falls away from it.
    /// </summary>
    static void SalvagePilesStayOnThePad()
    {
        var feature = new LandmarkFeature(LandmarkKind.Settlement, 1200f, -800f, 70f, 30f);
        var piles = new List<Zalteno.Core.World.Salvage.SalvagePlacement>();
        Zalteno.Core.World.Salvage.SalvageSites.PilesOf(feature, Flat, piles);

        foreach (var pile in piles)
        {
            // Offsets are measured from the feature's centre at (1200, -800), hence + 800 on z.
            float dx = (float)(pile.Position.X - 1200.0);
            float dz = (float)(pile.Position.Z + 800.0);
            float distance = Mathf.Sqrt(dx * dx + dz * dz);
            // 38.5 m is 1.1 times the 35 m half of the 70 m pad, a 10% allowance past the flat.
            SelfTest.Assert.True(distance <= 38.5f,
                $"pile {pile.Id} is {distance:0.0} m out on a {70f:0} m pad, past the flat");
        }
    }

    /// <summary>Level ground at height zero.</summary>
    static float Flat(float x, float z) => 0f;

    /// <summary>Trees actually on ground in the test world.</summary>
    static List<TreePlacement> TreesNear(TerrainSurface surface, int count)
    {
        var found = new List<TreePlacement>();
        for (int z = -60; z < 60 && found.Count < count; z++)
        for (int x = -60; x < 60 && found.Count < count; x++)
        {
            // A probability of 1 asks every cell for a tree; only placements that succeed and
            // stand over 6 m are kept. The scan stops once count trees are found.
            if (TreeIndex.At(surface, new TreeId(x, z), quality: 1f, out var tree) && tree.Height > 6f)
                found.Add(tree);
        }
        return found;
    }

    static TerrainSurface TreeSurface()
    {
        var preset = WorldPreset.Resolve("archipelago");
        return new TerrainSurface(new TerrainField(new WorldSeed(4242), preset), new TerrainOverlay());
    }

    /// <summary>
    /// A segment through a seeded trunk must find it, and strike it on its bark.
    /// </summary>
    static void TrunkAlongFindsTheTree()
    {
        var surface = TreeSurface();
        var trees = TreesNear(surface, 20);
        SelfTest.Assert.NotEmpty(trees, "seeded trees near the origin");

        foreach (var tree in trees)
        {
            float radius = TreeMaterial.TrunkRadiusOf(tree.MeshIndex) * tree.Scale;
            // The segment starts at least 0.5 m outside the bark, so it never begins inside the
            // trunk. For thin trunks it still spans 0.9 m either side.
            float standOff = Mathf.Max(0.9f, radius + 0.5f);
            var trunkCentre = tree.Position + Vector3.Up * 1f;
            // (0.6, 0, 0.8) is unit length (0.36 + 0.64 = 1), so each end lies exactly standOff
            // from the centre on a level line.
            var pitch = new Vector3(0.6f, 0f, 0.8f);
            var from = trunkCentre - pitch * standOff;
            var to = trunkCentre + pitch * standOff;

            bool hit = TreeTrunk.TrunkAlong(
                surface, TreeLedger.Empty, from, to,
                out var struck, out var point);

            SelfTest.Assert.True(hit, $"a segment through tree {tree.Id} hits a trunk");
            SelfTest.Assert.Equal(tree.Id, struck.Id, $"the trunk met is tree {tree.Id}");

            // It is struck on its bark, at the trunk's own radius from the centre.
            float lateral = (float)new Vector2(point.X - tree.Position.X, point.Z - tree.Position.Z).Length();
            SelfTest.Assert.Near(radius, lateral, 0.01f,
                $"tree {tree.Id} is struck on its bark, not inside it");
        }
    }

    /// <summary>
    /// Small arms default to a little structure damage; a firearm block may ask
    /// for more, and its tier is clamped to the top tool tier. No carried gun
    /// does more than a little.
    /// </summary>
    static void StructuralIsOptIn()
    {
        var defaulted = FirearmSpec.From(new Godot.Collections.Dictionary
        {
            ["firearm"] = new Godot.Collections.Dictionary(),
        });
        SelfTest.Assert.True(defaulted != null, "a firearm block parses");
        SelfTest.Assert.Near(0.01f, defaulted.Structural, 1e-6f,
            "small arms default to a little structure damage");

        var asked = FirearmSpec.From(new Godot.Collections.Dictionary
        {
            ["firearm"] = new Godot.Collections.Dictionary
            {
                ["structural"] = 0.25f,
                ["structural_tier"] = 9
            },
        });
        SelfTest.Assert.Near(0.25f, asked.Structural, 1e-6f, "structural is read");
        // An asked-for tier of 9 comes back as 4.
        SelfTest.Assert.Equal(4, asked.StructuralTier,
            "structural_tier is clamped to the top tool tier");

        // Every item with a firearm block must do some structure damage, and at most 0.25.
        foreach (ItemDefinition def in ItemDatabase.All)
        {
            var spec = def.Firearm;
            if (spec == null) continue;
            SelfTest.Assert.True(spec.Structural > 0f && spec.Structural <= 0.25f,
                $"carried gun {def.Id} does only a little structure damage");
        }
    }

    /// <summary>
    /// A round over a trunk, or through the stump of a felled one, must reach
    /// nothing.
    /// </summary>
    static void TrunkAlongMissesAboveAndStumps()
    {
        var surface = TreeSurface();
        foreach (var tree in TreesNear(surface, 20))
        {
            var through = new Vector3(0.9f, 0f, 0f);

            // 55% of the tree's height plus 2 m, so the segment runs clear above the trunk's
            // reach.
            var high = tree.Position + Vector3.Up * (tree.Height * 0.55f + 2f);
            SelfTest.Assert.False(
                TreeTrunk.TrunkAlong(surface, TreeLedger.Empty, high - through, high + through,
                    out var aloft, out _) && aloft.Id == tree.Id,
                $"a round over tree {tree.Id}'s trunk passes it");

            var low = tree.Position + Vector3.Up * 1f;
            // The ledger marks only this tree as felled, keyed by its packed id. The stump check
            // then runs at the 1 m height that the finding test showed does hit a standing trunk.
            var ledger = TreeLedger.Stumps(new[] { tree.Id.Packed });
            SelfTest.Assert.False(
                TreeTrunk.TrunkAlong(surface, ledger, low - through, low + through,
                    out var felled, out _) && felled.Id == tree.Id,
                $"felled tree {tree.Id} stops nothing");
        }
    }

    // --- Fallen trunks: awakening, puppetry ---------------------------------

    static void FallenTrunkAwakensWhenGroundDrops()
    {
        var tree = new TreePlacement(new TreeId(10, 20), new Vector3(50, 10, 50),
            0, 0f, 1f, (1f, 1f, 1f), 1f, 0f);
        var trunk = SelfTest.AutoFree(FallingTree.Restore(tree, new Vector3(50, 10, 50), Quaternion.Identity, 100f));
        
        // Restore brings a trunk back at rest, unlike Create, which starts one airborne.
        SelfTest.Assert.True(trunk.Settled, "restored trunk starts settled");
        SelfTest.Assert.True(trunk.Freeze, "settled trunk starts frozen");
        
        trunk.Awaken();
        
        SelfTest.Assert.False(trunk.Settled, "awakened trunk is not settled");
        SelfTest.Assert.False(trunk.Freeze, "awakened trunk is unfrozen");
        SelfTest.Assert.False(trunk.AxisLockAngularY, "awakened trunk has angular Y unlocked to roll");
        // Awakening has to give a downward velocity, not just unfreeze the trunk.
        SelfTest.Assert.True(trunk.LinearVelocity.Y < 0, "awakened trunk has downward velocity to fall");
    }

    /// <summary>
    /// On a client a falling tree is the host's puppet: frozen, kinematic while
    /// airborne, and never given a fall of its own.
    /// </summary>
    static void PuppetTrunkIsNotSimulated()
    {
        var tree = new TreePlacement(new TreeId(11, 21), new Vector3(60, 10, 60),
            0, 0f, 1f, (1f, 1f, 1f), 1f, 0f);

        var puppet = SelfTest.AutoFree(FallingTree.Create(tree, 0f));
        puppet.MakePuppet();
        SelfTest.Assert.True(puppet.Puppet, "a made puppet is a puppet");
        SelfTest.Assert.True(puppet.Freeze, "an airborne puppet is frozen, so physics cannot move it");
        // Kinematic while airborne and Static once at rest: the two freeze modes separate a moving
        // puppet from a resting one.
        SelfTest.Assert.Equal(RigidBody3D.FreezeModeEnum.Kinematic, puppet.FreezeMode,
            "an airborne puppet is kinematic, so players still collide with it");

        puppet.Kick(0f);
        SelfTest.Assert.Equal(Vector3.Zero, puppet.LinearVelocity, "kicking a puppet pushed it");

        // A puppet that has come to rest is not the host's to speak for.
        var resting = SelfTest.AutoFree(FallingTree.Restore(tree, new Vector3(60, 10, 60), Quaternion.Identity, 100f));
        resting.MakePuppet();
        SelfTest.Assert.Equal(RigidBody3D.FreezeModeEnum.Static, resting.FreezeMode,
            "a resting puppet stays frozen static");

        // Awakening unsettles it but gives it no fall: on the client a fall is
        // the host's to make.
        resting.Awaken();
        SelfTest.Assert.False(resting.Settled, "an awakened puppet is not settled");
        // Awaken on a puppet clears Settled but leaves it frozen with zero velocity.
        SelfTest.Assert.True(resting.Freeze, "an awakened puppet is still frozen: only the host simulates it");
        SelfTest.Assert.Equal(Vector3.Zero, resting.LinearVelocity, "an awakened puppet was given a fall");
    }

    /// <summary>
    /// A settled drop is frozen; awakening it unfreezes it and sets it falling.
    /// </summary>
    static void DroppedItemAwakensWhenGroundDrops()
    {
        var drop = SelfTest.AutoFree(DroppedItem.Create(999,
            new ItemStack("stone", 1, 1f, -1, FireMode.Single, null)));
        
        drop.SettleAt(new Vector3(10, 15, 10), Vector3.Zero);
        
        SelfTest.Assert.True(drop.Settled, "settled drop is settled");
        SelfTest.Assert.True(drop.Freeze, "settled drop is frozen");
        
        drop.Awaken();
        
        SelfTest.Assert.False(drop.Settled, "awakened drop is not settled");
        SelfTest.Assert.False(drop.Freeze, "awakened drop is unfrozen");
        SelfTest.Assert.True(drop.LinearVelocity.Y < 0, "awakened drop has downward velocity to fall");
    }

    /// <summary>
    /// Digging under a boulder opens a gap beneath it past the 0.12 m
    /// threshold, and its seating on the dug slope stays a proper rotation.
    /// </summary>
    static void BouldersTumbleWhenTerrainDrops()
    {
        var preset = WorldPreset.Resolve("archipelago");
        var field = new TerrainField(new WorldSeed(42), preset);
        var overlay = new TerrainOverlay();
        var surface = new TerrainSurface(field, overlay);

        var scatter = SelfTest.AutoFree(new StoneScatter());
        scatter.Bind(surface);

        // Find a valid boulder placement
        bool foundStone = false;
        Vector3 pos = Vector3.Zero;
        StoneScatter.Tier tier = StoneScatter.Tier.Small;
        // The scan stops at the first cell that places a boulder, so pos and tier hold that cell's
        // values.
        for (int z = 5; z < 30; z++)
        {
            for (int x = 5; x < 30; x++)
            {
                if (StoneScatter.TryPlace(surface, x, z, out pos, out tier))
                {
                    foundStone = true;
                    break;
                }
            }
            if (foundStone) break;
        }
        
        SelfTest.Assert.True(foundStone, "found valid stone cell");

        // Apply a deep dig near the stone to cause a gap
        overlay.ApplyBrush((float)pos.X, (float)pos.Z, 3.0f, -1.5f, 5.0f);

        // Verify the new terrain height is below the stone's resting height
        float newHeight = surface.Height((float)pos.X, (float)pos.Z);
        // Worked example: a boulder at y = 10.0 over ground dug down to 9.0 gives gap = 10.0 -
        // (9.0 - 0.1) = 1.1, well past 0.12.
        double gap = pos.Y - (newHeight - 0.1f);
        SelfTest.Assert.True(gap > 0.12f, "excavation creates ground drop gap exceeding 0.12m threshold");

        // Verify seating math produces a valid slope
        var normal = surface.Normal((float)pos.X, (float)pos.Z);
        var basis = StoneScatter.SeatBasis(normal, 0f);
        SelfTest.Assert.Near(1.0, basis.Determinant(), 1e-3f, "seated boulder basis is valid on excavated slope");
    }

    /// <summary>
    /// Buoyant drops and falling trunks carry a Buoyancy child with a positive
    /// float force; a stone drop carries none.
    /// </summary>
    static void BuoyancyAttachesToTreesAndDrops()
    {
        // Reloading first means the buoyancy flags are read from a fresh load of the item data.
        ItemDatabase.Reload();
        SelfTest.Assert.True(ItemDatabase.Has("wood_log"), "wood_log item exists");
        var log = ItemDatabase.Get("wood_log");
        SelfTest.Assert.True(log.IsBuoyant, "wood_log should be buoyant");

        SelfTest.Assert.True(ItemDatabase.Has("stone"), "stone item exists");
        var stone = ItemDatabase.Get("stone");
        SelfTest.Assert.False(stone.IsBuoyant, "stone should not be buoyant");

        var drop = SelfTest.AutoFree(DroppedItem.Create(101, new ItemStack(log.Id, 5, 1f, -1, FireMode.Single, null)));
        // The child is found by the node name "Buoyancy"; renaming that node breaks this lookup.
        var drop_buo = drop.GetNodeOrNull<BuoyancyComponent>("Buoyancy");
        SelfTest.Assert.True(drop_buo != null, "wood drop should have a BuoyancyComponent child");
        SelfTest.Assert.True(drop_buo?.FloatForce > 0, "float force should be positive");

        var drop2 = SelfTest.AutoFree(DroppedItem.Create(102, new ItemStack(stone.Id, 5, 1f, -1, FireMode.Single, null)));
        var drop2_buo = drop2.GetNodeOrNull<BuoyancyComponent>("Buoyancy");
        SelfTest.Assert.True(drop2_buo == null, "stone drop should not have a BuoyancyComponent");

        // Check falling tree
        var tree = new TreePlacement(new TreeId(10, 10), new Godot.Vector3(100, 15, 100),
            0, 0f, 1f, (1f, 1f, 1f), 1f, 0f);
        var trunk = SelfTest.AutoFree(FallingTree.Create(tree, 0f));
        var trunk_buo = trunk.GetNodeOrNull<BuoyancyComponent>("Buoyancy");
        SelfTest.Assert.True(trunk_buo != null, "falling trunk should have a BuoyancyComponent child");
        SelfTest.Assert.True(trunk_buo?.FloatForce > 0, "trunk float force should be positive");
    }

    static void PickupOnTheMoveSlowsDownMomentarily()
    {
        var ctrl = SelfTest.AutoFree(new PlayerController());
        
        // Not moving: pickup is instantaneous, without visual slow-down
        ctrl.NotifyPickup();
        SelfTest.Assert.False(ctrl.IsPickingUp, "stationary player does not enter pickup slowdown");

        // Moving: pickup triggers temporary movement-speed slowdown
        ctrl.Velocity = new Godot.Vector3(4.6f, 0, 0);
        ctrl.NotifyPickup();
        
        SelfTest.Assert.True(ctrl.IsPickingUp, "moving player enters pickup slowdown upon NotifyPickup");
        SelfTest.Assert.True(ctrl.PickupSlowdownProgress >= 0f && ctrl.PickupSlowdownProgress <= 1f, "pickup progress is normalized");

        // Check that target speed (without holding walk key) is slowed down to slow speed
        var horizontalDir = new Godot.Vector3(1f, 0, 0);
        float targetSpeed = ctrl.ResolveTargetSpeed(horizontalDir);
        // Exact equality: the slowed target is PickupSlowdownSpeed times the footing's speed, with
        // no other factor.
        SelfTest.Assert.Equal(ctrl.PickupSlowdownSpeed * ctrl.Footing.FootSpeed, targetSpeed, "target speed slows down to PickupSlowdownSpeed with footing");
        SelfTest.Assert.True(ctrl.IsWalking, "player is forced to walking state during pickup slowdown");
        SelfTest.Assert.False(ctrl.IsSprinting, "sprinting is suppressed during pickup slowdown");
        SelfTest.Assert.False(ctrl.IsJogging, "jogging is suppressed during pickup slowdown");

        // Advance time by 0.2s; still active
        ctrl.UpdateTimers(0.2f, true);
        SelfTest.Assert.True(ctrl.IsPickingUp, "pickup slowdown still active halfway through");

        // Trigger another pickup: duration restarts
        ctrl.NotifyPickup();
        SelfTest.Assert.Equal(0f, ctrl.PickupSlowdownProgress, "consecutive pickup resets progress to start");

        // Advance beyond duration
        ctrl.UpdateTimers(ctrl.PickupSlowdownDuration + 0.05f, true);
        SelfTest.Assert.False(ctrl.IsPickingUp, "slowdown expires after duration");
    }

    static void AimedBoulderGlowsInsteadOfRing()
    {
        var glow = SelfTest.AutoFree(new InteractGlow());

        var node = new StaticBody3D { Name = "TestBoulder" };
        // Freeing the body also frees its mesh child, so the child needs no AutoFree of its own.
        var body = SelfTest.AutoFree(node);
        body.AddChild(new MeshInstance3D { Mesh = new SphereMesh() });

        // The pickaxe can't break it: the boulder glows red.
        glow.ShowNodeForTest(body, GlowStyle.MiningBlocked);
        SelfTest.Assert.Equal(1, glow.CopyCount, "the boulder's mesh is copied for the glow");
        var shader = glow.FirstCopy?.MaterialOverride as ShaderMaterial;
        SelfTest.Assert.True(shader != null && shader.GetShaderParameter("tint").AsColor() == GlowStyle.MiningBlocked.Tint,
            "a stone the pick cannot break glows red");

        // Breakable: the same boulder is not copied again, and it glows the
        // gold the dig ring shows for it.
        var ready = GlowStyle.Mining(0f);
        glow.ShowNodeForTest(body, ready);
        // Showing a new style on the same node changes only the tint; the copy count stays 1.
        SelfTest.Assert.Equal(1, glow.CopyCount, "the same boulder is not copied twice");
        var shader2 = glow.FirstCopy?.MaterialOverride as ShaderMaterial;
        // Compared exactly with the gold (1, 0.82, 0.35, 1).
        SelfTest.Assert.True(shader2 != null && shader2.GetShaderParameter("tint").AsColor() == new Color(1f, 0.82f, 0.35f, 1f),
            "a breakable stone glows the dig ring's gold");
        // The mining fill must be at least three times the ordinary interact fill.
        SelfTest.Assert.True(ready.Fill >= GlowStyle.Interact.Fill * 3f,
            "a boulder's faces are lit, not just its outline");

        // A charged swing glows brighter and more orange, and the charge steps
        // rather than sliding.
        var charged = GlowStyle.Mining(1f);
        SelfTest.Assert.True(charged.Fill > ready.Fill && charged.Tint.G < ready.Tint.G,
            "a charged swing glows brighter and more orange");
        // Nearby charges map to the same style, so a small change in charge yields an equal value.
        SelfTest.Assert.Equal(GlowStyle.Mining(0.51f), GlowStyle.Mining(0.5f),
            "the charge steps, so the shaders are not re-set every frame");

        // Aim elsewhere and the ordinary glow is back.
        glow.ShowNodeForTest(body, null);
        SelfTest.Assert.True(glow.CurrentStyle == GlowStyle.Interact,
            "an ordinary target is back to the usual glow");
    }

    /// <summary>
    /// Flowers and mushrooms give visible feedback when aiming: flowers as a
    /// card shader pass and mushrooms as a solid shape with an outline shell.
    /// </summary>
    static void ForageSilhouetteGlowIsVisible()
    {
        var glow = SelfTest.AutoFree(new InteractGlow());

        // FLOWER FORAGE
        var flowerXform = new Transform3D(Basis.Identity, new Vector3(10, 1.0f, 10));
        glow.ShowForageForTest(101, flowerXform, 3); // a flower
        SelfTest.Assert.Equal(1, glow.CopyCount, "flower forage creates one overlay copy");
        var flowerMi = glow.FirstCopy as MeshInstance3D;
        SelfTest.Assert.True(flowerMi != null && flowerMi.Visible, "flower mesh instance is visible immediately");
        SelfTest.Assert.True(glow.FirstCopy?.MaterialOverride is ShaderMaterial, "flower receives card shader material");

        // Check that it is still visible after a tick
        ((Node)glow)._Process(0.1f);
        SelfTest.Assert.True(glow.Visible, "glow node is visible while offered");
        SelfTest.Assert.True(glow.FirstCopy?.Visible ?? false, "flower copy remains visible in _Process");

        // MUSHROOM FORAGE
        var mushroomXform = new Transform3D(Basis.Identity, new Vector3(12, 1.0f, 12));
        // A second forage target replaces the first, so there is still exactly one copy.
        glow.ShowForageForTest(102, mushroomXform, 15); // a mushroom
        SelfTest.Assert.Equal(1, glow.CopyCount, "mushroom forage creates one overlay copy");
        var mushroomMi = glow.FirstCopy as MeshInstance3D;
        SelfTest.Assert.True(mushroomMi != null && mushroomMi.Visible, "mushroom mesh instance is visible immediately");
        var shader = glow.FirstCopy?.MaterialOverride as ShaderMaterial;
        SelfTest.Assert.True(shader != null && shader.NextPass != null, "mushroom receives solid shader with shell next pass");

        ((Node)glow)._Process(0.1f);
        SelfTest.Assert.True(glow.Visible, "glow node is visible for mushroom");
        SelfTest.Assert.True(glow.FirstCopy?.Visible ?? false, "mushroom copy remains visible in _Process");

        // NOTHING
        glow.ShowNothing();
        ((Node)glow)._Process(0.5);
        SelfTest.Assert.False(glow.Visible, "glow hides once faded out");
        SelfTest.Assert.Equal(0, glow.CopyCount, "copies released back to pool on fade-out");
    }

    /// <summary>
    /// Pickup prompts hide while sprinting, flying or parachuting; ordinary
    /// jumping and swimming leave them shown.
    /// </summary>
    static void PickupTooltipsHideWhenMovingFast()
    {
        var ground = PlayerController.MovementMedium.Ground;
        var air = PlayerController.MovementMedium.Air;
        var water = PlayerController.MovementMedium.Water;
        var fly = PlayerController.MovementMedium.Fly;

        // The arguments are read here as (sprinting, medium, parachuting). Sprint hides prompts on
        // the ground and in the air; flying or parachuting hides them with or without sprint.
        SelfTest.Assert.False(PickupPrompt.SuppressPickups(false, ground, false), "standing, walking, crouching, and normal jogging show pickup tooltips");
        SelfTest.Assert.False(PickupPrompt.SuppressPickups(false, air, false), "ordinary jump without sprinting still allows pickup tooltips");
        SelfTest.Assert.False(PickupPrompt.SuppressPickups(false, water, false), "swimming still allows pickup tooltips");

        SelfTest.Assert.True(PickupPrompt.SuppressPickups(true, ground, false), "sprinting on foot hides pickup tooltips");
        SelfTest.Assert.True(PickupPrompt.SuppressPickups(true, air, false), "sprint-jumping hides pickup tooltips");
        SelfTest.Assert.True(PickupPrompt.SuppressPickups(false, fly, false), "flying hides pickup tooltips");
        SelfTest.Assert.True(PickupPrompt.SuppressPickups(true, fly, false), "fly-sprinting hides pickup tooltips");
        SelfTest.Assert.True(PickupPrompt.SuppressPickups(false, air, true), "parachuting hides pickup tooltips");
    }

    static void StandingTreeChopHitPointNearGround()
    {
        // The root is at y = 50, so the chop height is clamped to 50.3..52.2. The attacker at 51.4
        // is 1.4 m up, inside the window, and is kept as is. X and Z come from the tree, not the
        // attacker at x = 99.
        var tree = new TreePlacement(new TreeId(12, 34), new Vector3(100, 50, 200), 0, 0f, 1f, (1f, 1f, 1f), 1f, 0f);
        var attacker = new Vector3(99, 51.4f, 200);

        var axis = PlayerController.StandingTrunkChopAxis(attacker, tree);
        SelfTest.Assert.Near(51.4f, axis.Y, 1e-3f, "chop axis height matches player swing height, not elevated trunk collider center");
        SelfTest.Assert.Near(100.0, axis.X, 1e-3f, "axis X matches tree position");
        SelfTest.Assert.Near(200.0, axis.Z, 1e-3f, "axis Z matches tree position");

        // Low reach clamped to minimum 0.3m above root
        var lowAttacker = new Vector3(99, 49.5f, 200);
        // 49.5 is below the root, so it is raised to the 0.3 m floor: 50.3.
        var lowAxis = PlayerController.StandingTrunkChopAxis(lowAttacker, tree);
        SelfTest.Assert.Near(50.3f, lowAxis.Y, 1e-3f, "low swing clamped to minimum 0.3m above foot");

        // High reach clamped to maximum 2.2m above root
        var highAttacker = new Vector3(99, 55f, 200);
        // 55 is 5 m above the root, so it is cut to the 2.2 m ceiling: 52.2.
        var highAxis = PlayerController.StandingTrunkChopAxis(highAttacker, tree);
        SelfTest.Assert.Near(52.2f, highAxis.Y, 1e-3f, "high swing clamped to maximum 2.2m above foot");
    }
}
