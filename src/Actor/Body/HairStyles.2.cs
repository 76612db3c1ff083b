using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.Actor.Body;

/// <summary>
/// Human hair styles, beards, brow shapes and hair colours: the catalogue the menus
/// offer, with a default per body type, id sanitising, read-back names and the glb
/// path of each asset under ``HairStyles.Folder``.
/// </summary>
public static class HairStyles
{
    /// <summary>
    /// Asset paths are built as Folder/id/body.glb, so renaming this moves every hair, beard and
    /// brow asset.
    /// </summary>
    public const string Folder = "res://Assets/Hair";

    /// <summary>The style each human body type starts on.</summary>
    public static string DefaultStyle(BodyType body) => body == BodyType.Female ? "ponytail" : "crew_cut";

    /// <summary>The brown new humans' hair starts on.</summary>
    public static Color DefaultColour => Colours[6].colour;

    /// <summary>The brow shape human bodies start on: a bodily default, like the hair.</summary>
    public static string DefaultBrows(BodyType body) => body == BodyType.Female ? "brows_arched" : "brows_natural";
    /// <summary>The read-back name for a brow shape id ("None" for ``""``).</summary>
    public static string BrowsName(string id) => NameIn(Brows, id);

    /// <summary>The human head hair styles, in swatch order: bald, then the short cuts, then the longer ones.</summary>
    public static readonly (string id, string name)[] Styles =
    {
        ("", "Bald"),
        ("crew_cut", "Crew Cut"),
        ("slicked_back", "Slicked Back"),
        ("side_part", "Side Part"),
        ("short_fringe", "Short Fringe"),
        ("cropped_curls", "Cropped Curls"),
        ("messy", "Messy"),
        ("quiff", "Quiff"),
        ("shaggy", "Shaggy"),
        ("tied_back", "Tied Back"),
        ("bob", "Bob"),
        ("swept_bob", "Swept Bob"),
        ("blunt_bob", "Blunt Bob"),
        ("blunt_bob_bangs", "Blunt Bob, Bangs"),
        ("curled_bob", "Curled Bob"),
        ("inverted_bob", "Inverted Bob"),
        ("inverted_bob_bangs", "Inverted Bob, Bangs"),
        ("straight_bangs", "Straight with Bangs"),
        ("curly", "Curly"),
        ("ponytail", "Ponytail"),
        ("braid", "Braid"),
        ("long_straight", "Long Straight"),
        ("long_shaggy", "Long Shaggy")
    };

    /// <summary>
    /// The beard styles. ``""`` = the clean-shaven default, not an asset.
    /// </summary>
    public static readonly (string id, string name)[] Beards =
    {
        ("", "Clean-shaven"),
        ("moustache", "Moustache"),
        ("chin_strap", "Chin Strap"),
        ("full_beard", "Full Beard")
    };

    /// <summary>
    /// The brow shapes. ``""`` = none, not an asset.
    /// </summary>
    public static readonly (string id, string name)[] Brows =
    {
        ("", "None"),
        ("brows_thin", "Thin"),
        ("brows_natural", "Natural"),
        ("brows_arched", "Arched"),
        ("brows_straight", "Straight"),
        ("brows_thick", "Thick"),
        ("brows_bushy", "Bushy")
    };

    /// <summary>The head hair swatches: Platinum through to Black, then Grey and White last.</summary>
    public static readonly (string name, Color colour)[] Colours =
    {
        ("Platinum", Color.FromHtml("ddd3bd")),
        ("Blonde", Color.FromHtml("c9a86a")),
        ("Dirty Blonde", Color.FromHtml("9c8150")),
        ("Strawberry", Color.FromHtml("b5704a")),
        ("Auburn", Color.FromHtml("7e3a22")),
        ("Light Brown", Color.FromHtml("7a5a3c")),
        ("Brown", Color.FromHtml("4f3522")),
        ("Dark Brown", Color.FromHtml("2e1f15")),
        ("Black", Color.FromHtml("161312")),
        ("Grey", Color.FromHtml("8a8782")),
        ("White", Color.FromHtml("d9d7d2")),
    };

    /// <summary>Sanitises a brow id: an empty or unknown id is ``""`` (no brows).</summary>
    public static string SanitiseBrows(string id) => Contains(Brows, id) ? id : "";
    /// <summary>Sanitises a style id: an unknown id is ``""`` (bald).</summary>
    public static string SanitiseStyle(string id) => Contains(Styles, id) ? id : "";
    /// <summary>Sanitises a beard id: an unknown id is the shaved default ``""``.</summary>
    public static string SanitiseBeard(string id) => Contains(Beards, id) ? id : "";
    /// <summary>The read-back name for a style id (the id itself when unknown).</summary>
    public static string StyleName(string id) => NameIn(Styles, id);
    /// <summary>The read-back name for a beard id (the id itself when unknown).</summary>
    public static string BeardName(string id) => NameIn(Beards, id);

    /// <summary>The ``<paramref name="id"/>`` index in ``<paramref name="list"/>`` (0 when unknown) -- the menu swatch.</summary>
    public static int IndexOf((string id, string name)[] list, string id) =>
        Math.Max(0, Array.FindIndex(list, entry => entry.id == id));

    // True when an id names one of the list's entries.
    private static bool Contains((string id, string name)[] list, string id) => id is not null && Array.Exists(list, entry => entry.id == id);

    // The ``<paramref name="id"/>`` entry's read-back name (the id itself for an unknown id).
    private static string NameIn((string id, string name)[] list, string id) => Array.Find(list, entry => entry.id == id).name ?? id;

    /// <summary>A tier asset's glb: ``HairStyles.Folder`` + ``<paramref name="id"/>`` + ``<paramref name="body"/>``.</summary>
    public static string PathFor(string id, string body) => $"{Folder}/{id}/{body}.glb";

    /// <summary>
    /// Every asset id that names an asset: each style, beard and brow shape, skipping
    /// the empty ids (bald, clean-shaven, no brows).
    /// </summary>
    public static IEnumerable<string> AllAssetIds()
    {
        // The empty ids stand for "nothing worn" and have no glb, so they are never yielded; each
        // list's order is kept, styles first.
        foreach (var (id, _) in Styles)
            if (id.Length > 0) yield return id;
        // Beards follow the styles; an id shared across lists would be yielded more than once, as
        // nothing removes duplicates.
        foreach (var (id, _) in Beards)
            if (id.Length > 0) yield return id;
        // Brows come last, after styles and beards, with the empty "None" entry skipped like the
        // others.
        foreach (var (id, _) in Brows)
            if (id.Length > 0) yield return id;
    }
}
