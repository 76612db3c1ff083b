/*
 * Checks client-side rules: military grid labels at three tiers and how a label parses back, the
 * colour of the felt-temperature readout around the comfort band, and the parser for the credits
 * file.
 */
using Godot;
using Xunit;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Client.Vitals;

namespace Zalteno.Tests;

/// <summary>Client rules: the map's grid reference for a world position, the felt-temperature tint of the vitals, and the credits read from their data file.</summary>
public class ClientRuleTests
{
    [Fact]
    public void AWorldPositionGetsItsGridReferenceAndParsesBack()
    {
        // World (3 450, −2 650) lies in sector NM, square 37, quadrant NW, 100 m square 43.
        Assert.Equal("NM", MilitaryGrid.LabelFor(3450f, -2650f, MilitaryGrid.Tier.Sector10km));
        Assert.Equal("NM 37·NW", MilitaryGrid.LabelFor(3450f, -2650f, MilitaryGrid.Tier.Quadrant500m));
        string label = MilitaryGrid.LabelFor(3450f, -2650f, MilitaryGrid.Tier.Tactical100m);
        Assert.Equal("NM 37·43", label);

        Assert.True(MilitaryGrid.TryParse(label, out Vector2 centre, out string normalized));
        // The parsed centre of a 100 m square must give back the same label, so labelling and
        // parsing agree.
        Assert.Equal(label, MilitaryGrid.LabelFor(centre.X, centre.Y, MilitaryGrid.Tier.Tactical100m));
        Assert.False(MilitaryGrid.TryParse("not a grid", out _, out _));
    }

    [Fact]
    public void FeltTemperatureIsTintedByTheComfortBand()
    {
        // One degree inside the band the readout is exactly the comfortable colour; 30 degrees
        // outside it comes out only approximately equal to the cold or hot colour.
        Assert.Equal(ComfortReadout.Comfortable, ComfortReadout.Colour(PlayerVitals.ComfortLowC + 1f));
        Assert.True(ComfortReadout.Colour(PlayerVitals.ComfortLowC - 30f).IsEqualApprox(ComfortReadout.Cold));
        Assert.True(ComfortReadout.Colour(PlayerVitals.ComfortHighC + 30f).IsEqualApprox(ComfortReadout.Hot));
        var chilly = ComfortReadout.Colour(PlayerVitals.ComfortLowC - 5f);
        // Five degrees below the band the blue lies strictly between the comfortable and cold
        // colours, so the tint blends rather than jumps.
        Assert.True(chilly.B > ComfortReadout.Comfortable.B && chilly.B < ComfortReadout.Cold.B);
    }

    [Fact]
    public void TheCreditsAreReadFromTheirFile()
    {
        var book = CreditsBook.Parse("""
            { "sections": [ { "title": "Fonts", "summary": "Type faces",
                "entries": [ { "what": "Rajdhani", "who": "Indian Type Foundry", "licence": "OFL 1.1" } ],
                "sources": [ "Assets/Fonts/CREDITS.md" ] } ] }
            """);
        var fonts = Assert.Single(book.Sections);
        Assert.Equal("Fonts", fonts.Title);
        Assert.Equal("Indian Type Foundry", Assert.Single(fonts.Entries).Who);
        // A section that has no paragraphs in the file gets an empty list, not null.
        Assert.Empty(fonts.Paragraphs);
        Assert.Equal("Assets/Fonts/CREDITS.md", Assert.Single(fonts.Sources));
    }
}
