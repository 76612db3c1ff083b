/*
 * Maps each region kind to fixed climate parameters, a display name and a one-line hint; all three
 * lookups are static, and the class holds no mutable state.
 */
namespace Zalteno.Core.World.Gen;

public readonly record struct RegionClimate(
    float Temperature,
    float Moisture,
    float Variety,
    float Cooling
);

public static class Regions
{
    /// <summary>
    /// Equals the number of rows in Table, so the two must be kept in step when a region is added.
    /// </summary>
    public const int Count = 9;

    /// <summary>
    /// Rows are read by position, so their order must follow the numeric order of RegionKind; the
    /// trailing names only label the rows. Ashlands is the one row with Cooling 0.
    /// </summary>
    private static readonly RegionClimate[] Table =
    {
        //                                        Temp   Moist  Var   Cool
        new RegionClimate(0f,      0.58f, 1.0f, 1f), // Heartland
        new RegionClimate(0.12f,   0.86f, 0.8f, 1f), // Wildwood
        new RegionClimate(0.08f,   0.33f, 0.8f, 1f), // Downs
        new RegionClimate(0.06f,   1.02f, 0.35f, 1f), // Fenland
        new RegionClimate(-0.3f,   0.82f, 0.7f, 1f), // Pinewood
        new RegionClimate(-0.52f,  0.45f, 0.8f, 1f), // Frostlands
        new RegionClimate(0.76f,   0.5f,  0.8f, 1f), // Savanna
        new RegionClimate(0.8f,    0.1f,  0.6f, 1f), // Dunes
        new RegionClimate(1.1f,    0.22f, 0.5f, 0.0f), // Ashlands
    };

    /// <summary>
    /// Casts the kind to int and indexes Table directly, so a value outside 0 to 8 throws
    /// IndexOutOfRangeException instead of falling back.
    /// </summary>
    public static RegionClimate Climate(RegionKind kind) => Table[(int)kind];

    /// <summary>
    /// The discard arm catches Ashlands and any other value, so unlike Climate this never throws.
    /// </summary>
    public static string NameOf(RegionKind kind) => kind switch
    {
        RegionKind.Heartland => "the Heartland",
        RegionKind.Wildwood => "the Wildwood",
        RegionKind.Downs => "the Downs",
        RegionKind.Fenland => "the Fenland",
        RegionKind.Pinewood => "the Pinewood",
        RegionKind.Frostlands => "the Frostlands",
        RegionKind.Savanna => "the Savanna",
        RegionKind.Dunes => "the Dunes",
        _ => "the Ashlands",
    };

    /// <summary>
    /// Uses the same fallback as NameOf, so unlisted values get the Ashlands hint.
    /// </summary>
    public static string HintOf(RegionKind kind) => kind switch
    {
        RegionKind.Heartland => "Birch and meadow. Flint shows in the chalk, clay by the water.",
        RegionKind.Wildwood => "Old maple wood. Hardwood for a copper axe, coal where the hills break open.",
        RegionKind.Downs => "Open chalk downland. Flint underfoot, copper in the rises.",
        RegionKind.Fenland => "Black water and dead trees. Clay, peat coal, and bog iron in the mire.",
        RegionKind.Pinewood => "Fir and pine, heavy with resin. Coal seams, iron on the far islands.",
        RegionKind.Frostlands => "Frozen ground. The richest iron in the world, if you can stand the cold.",
        RegionKind.Savanna => "Hot grass and lone trees. Copper runs green in the rocks.",
        RegionKind.Dunes => "Sand to the horizon. Copper in the bare rock, little water.",
        _ => "Ash and black glass. Obsidian, for whoever brought an iron pick.",
    };
}
