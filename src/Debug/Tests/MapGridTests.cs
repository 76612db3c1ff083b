/*
 * Checks the zoom-dependent map grid in MilitaryGrid: the cell size and tier SpecFor picks at four
 * zoom values, and the labels LabelFor builds for one point at each tier. It also checks that
 * TryParse normalises several written forms to one label and returns the centre of the named cell.
 * The label and parse expectations share the point (3750, 2650) and its enclosing cells, so a
 * change to the grid origin or letter scheme moves both.
 */
using Zalteno.Core.Client.Map;

namespace Zalteno.Core.Debug.Tests;

public static class MapGridTests {
    public static void Register(SelfTest.Suite suite) {
        suite.Test("grid spacing adapts smoothly across all zoom scales", GridAdaptsToZoom);
        suite.Test("NATO grid labels omit I and O and nest cleanly across tiers", LabelsNestCleanly);
        suite.Test("NATO grid parser accepts common separators and returns the grid centre", ParseHandlesFormatsAndCenters);
    }

    private static void GridAdaptsToZoom() {
        // Zoomed in: individual squares readable.
        var close = MilitaryGrid.SpecFor(1.0f);
        SelfTest.Assert.Equal(100f, close.CellMetres, "close zoom uses 100 m tactical squares");
        SelfTest.Assert.Equal(MilitaryGrid.Tier.Tactical100m, close.Tier, "close zoom tier");

        // Normal play distance: quadrants still readable.
        var mid = MilitaryGrid.SpecFor(3.0f);
        SelfTest.Assert.Equal(500f, mid.CellMetres, "mid zoom uses 500 m quadrants");
        SelfTest.Assert.Equal(MilitaryGrid.Tier.Quadrant500m, mid.Tier, "mid zoom tier");

        // Whole-island overview.
        var wide = MilitaryGrid.SpecFor(8.0f);
        SelfTest.Assert.Equal(1000f, wide.CellMetres, "world-map zoom uses 1 km squares");
        SelfTest.Assert.Equal(MilitaryGrid.Tier.Kilometre1km, wide.Tier, "1 km tier");

        // Continental overview.
        var far = MilitaryGrid.SpecFor(32.0f);
        SelfTest.Assert.Equal(10000f, far.CellMetres, "continental zoom uses 10 km sectors");
        SelfTest.Assert.Equal(MilitaryGrid.Tier.Sector10km, far.Tier, "10 km sector tier");
    }

    private static void LabelsNestCleanly() {
        // Expected labels for (3750, 2650): the 1 km digits 3 and 2 are 3750/1000 and 2650/1000
        // floored. The 100 m digits 7 and 6 are the remainders 750 and 650 over 100. SE marks the
        // half with the larger x and larger z, as the quadrant centre parsed below confirms.
        SelfTest.Assert.Equal("NN", MilitaryGrid.LabelFor(3750f, 2650f, MilitaryGrid.Tier.Sector10km, false), "10 km sector label");
        SelfTest.Assert.Equal("NN 32", MilitaryGrid.LabelFor(3750f, 2650f, MilitaryGrid.Tier.Kilometre1km, false), "1 km label");
        SelfTest.Assert.Equal("NN 32·SE", MilitaryGrid.LabelFor(3750f, 2650f, MilitaryGrid.Tier.Quadrant500m, false), "500 m quadrant label");
        SelfTest.Assert.Equal("NN 32·76", MilitaryGrid.LabelFor(3750f, 2650f, MilitaryGrid.Tier.Tactical100m, false), "100 m full label");
        // Compact mode keeps only the 100 m digits.
        SelfTest.Assert.Equal("76", MilitaryGrid.LabelFor(3750f, 2650f, MilitaryGrid.Tier.Tactical100m, true), "100 m compact label");

        string negative_label = MilitaryGrid.LabelFor(-15000f, -15000f, MilitaryGrid.Tier.Sector10km, false);
        SelfTest.Assert.Equal(2, negative_label.Length, "negative coords still produce 2-letter sector");
        SelfTest.Assert.False(negative_label.Contains('I') || negative_label.Contains('O'), "NATO alphabet omits I and O");
    }

    private static void ParseHandlesFormatsAndCenters() {
        // Common formats all land on the same canonical fix.
        string[] variants = ["MM 99·86", "MM 99.86", "MM 99-86", "MM 99 86", "mm 99.86", "MM9986"];
        Godot.Vector2? canonical = null;
        // Dot, hyphen, space, no separator and lowercase must all normalise to the middle-dot
        // form.
        foreach (string variant in variants) {
            SelfTest.Assert.True(MilitaryGrid.TryParse(variant, out Godot.Vector2 centre, out string normalized), $"should parse '{variant}'");
            SelfTest.Assert.Equal("MM 99·86", normalized, $"normalized form of '{variant}'");
            SelfTest.Assert.Equal("MM 99·86", MilitaryGrid.LabelFor(centre.X, centre.Y, MilitaryGrid.Tier.Tactical100m, false), $"round-trip label for '{variant}'");
            // The double modulo maps negative coordinates into [0, 100): -150 % 100 is -50, plus
            // 100 is 50, and 50 % 100 stays 50.
            SelfTest.Assert.Near(50f, (float)(((centre.X % 100.0) + 100.0) % 100.0), 0.01f, $"X centred in 100 m cell for '{variant}'");
            SelfTest.Assert.Near(50f, (float)(((centre.Y % 100.0) + 100.0) % 100.0), 0.01f, $"Z centred in 100 m cell for '{variant}'");
            // The first variant's centre becomes the reference, and every later variant must match
            // it exactly.
            canonical ??= centre;
            SelfTest.Assert.Equal(canonical.Value, centre, $"'{variant}' matches canonical centre");
        }

        // 500 m quadrant.
        SelfTest.Assert.True(MilitaryGrid.TryParse("NN 32-SE", out Godot.Vector2 centre_b, out string canonical_b), "parses 500 m quadrant");
        SelfTest.Assert.Equal("NN 32·SE", canonical_b, "normalized quadrant");
        SelfTest.Assert.Equal("NN 32·SE", MilitaryGrid.LabelFor(centre_b.X, centre_b.Y, MilitaryGrid.Tier.Quadrant500m, false), "quadrant round-trip");
        // Quadrant SE of NN 32 spans x 3500 to 4000 and z 2500 to 3000, so its centre is (3750,
        // 2750). The square NN 32 centres at (3500, 2500), and sector NN at (5000, 5000).
        SelfTest.Assert.Near(3750f, centre_b.X, 0.01f, "SE quadrant X centre");
        SelfTest.Assert.Near(2750f, centre_b.Y, 0.01f, "SE quadrant Z centre");

        // 1 km square.
        SelfTest.Assert.True(MilitaryGrid.TryParse("NN 32", out Godot.Vector2 centre_c, out string canonical_c), "parses 1 km square");
        SelfTest.Assert.Equal("NN 32", canonical_c, "normalized 1 km");
        SelfTest.Assert.Near(3500f, centre_c.X, 0.01f, "1 km X centre");
        SelfTest.Assert.Near(2500f, centre_c.Y, 0.01f, "1 km Z centre");

        // 10 km sector.
        SelfTest.Assert.True(MilitaryGrid.TryParse("NN", out Godot.Vector2 centre_d, out string canonical_d), "parses 10 km sector");
        SelfTest.Assert.Equal("NN", canonical_d, "normalized 10 km");
        SelfTest.Assert.Near(5000f, centre_d.X, 0.01f, "10 km X centre");
        SelfTest.Assert.Near(5000f, centre_d.Y, 0.01f, "10 km Z centre");

        // Rejections.
        SelfTest.Assert.False(MilitaryGrid.TryParse("IO 12.34", out _, out _), "rejects omitted NATO letters I and O");
        SelfTest.Assert.False(MilitaryGrid.TryParse("monolith", out _, out _), "rejects place words");
        // A second digit group of only one digit must be rejected rather than read at a coarser
        // tier.
        SelfTest.Assert.False(MilitaryGrid.TryParse("MM 99.8", out _, out _), "rejects truncated coords");
    }
}
