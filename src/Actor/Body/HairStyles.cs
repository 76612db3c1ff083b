/*
 * Holds the catalogue of hair, beard and brow ids paired with display names, plus a list of named
 * hair colours. The Sanitise methods turn any id that is not in its table, null included, into the
 * empty id. Each table lists the empty id first as the choice with no model. Name lookups fall
 * back to the id itself. PathFor builds a model path under Folder, and AllAssetIds lists every
 * non-empty id from all three tables.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.Actor.Body;

/// <summary>
/// The hair, beard and brow styles and the hair colours a body can wear.
/// </summary>
public static class HairStyles
{
    public const string Folder = "res://Assets/Hair";

    /// <summary>
    /// Entry 0 must stay the empty id, because IndexOf returns 0 for an unknown id, so a missing
    /// style lands on Bald.
    /// </summary>
    public static readonly (string Id, string Name)[] Styles =
    {
        (string.Empty, "Bald"),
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
        ("long_shaggy", "Long Shaggy"),
    };

    public static readonly (string Id, string Name)[] Beards =
    {
        (string.Empty, "Clean-shaven"),
        ("moustache", "Moustache"),
        ("chin_strap", "Chin Strap"),
        ("full_beard", "Full Beard"),
    };

    public static readonly (string Id, string Name)[] Brows =
    {
        (string.Empty, "None"),
        ("brows_thin", "Thin"),
        ("brows_natural", "Natural"),
        ("brows_arched", "Arched"),
        ("brows_straight", "Straight"),
        ("brows_thick", "Thick"),
        ("brows_bushy", "Bushy"),
    };

    /// <summary>
    /// DefaultColour reads index 6, which is Brown, so inserting or reordering entries above it
    /// changes the default.
    /// </summary>
    public static readonly (string Name, Color Colour)[] Colours =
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

    /// <summary>
    /// Any body type other than Female gets crew_cut.
    /// </summary>
    public static string DefaultStyle(BodyType body) => body == BodyType.Female ? "ponytail" : "crew_cut";

    public static Color DefaultColour => Colours[6].Colour;

    public static string DefaultBrows(BodyType body) => body == BodyType.Female ? "brows_arched" : "brows_natural";

    /// <summary>
    /// An id that is not in the table, or a null id, becomes the empty id, which picks the no-model
    /// entry.
    /// </summary>
    public static string SanitiseBrows(string id) => Contains(Brows, id) ? id : string.Empty;

    public static string BrowsName(string id) => NameIn(Brows, id);

    public static string SanitiseStyle(string id) => Contains(Styles, id) ? id : string.Empty;

    public static string SanitiseBeard(string id) => Contains(Beards, id) ? id : string.Empty;

    public static string StyleName(string id) => NameIn(Styles, id);

    public static string BeardName(string id) => NameIn(Beards, id);

    /// <summary>Position of the entry in the list, or the first one when it is not there.</summary>
    public static int IndexOf((string Id, string Name)[] list, string id) =>
        Math.Max(0, Array.FindIndex(list, entry => entry.Id == id));

    public static string PathFor(string id, string body) => $"{Folder}/{id}/{body}.glb";

    /// <summary>Every style that has a model to load, bald and the like left out.</summary>
    public static IEnumerable<string> AllAssetIds()
    {
        foreach (var (id, _) in Styles)
        {
            // The empty id has no model folder, so it is skipped; the order is all styles, then
            // beards, then brows.
            if (id.Length > 0) yield return id;
        }

        foreach (var (id, _) in Beards)
        {
            if (id.Length > 0) yield return id;
        }

        foreach (var (id, _) in Brows)
        {
            if (id.Length > 0) yield return id;
        }
    }

    /// <summary>
    /// A null id yields false without searching.
    /// </summary>
    private static bool Contains((string Id, string Name)[] list, string id) =>
        id != null && Array.Exists(list, entry => entry.Id == id);

    /// <summary>
    /// When no entry matches, Array.Find returns a default tuple whose Name is null, so the id
    /// itself is returned; for example, NameIn(Beards, "goatee") gives "goatee".
    /// </summary>
    private static string NameIn((string Id, string Name)[] list, string id) =>
        Array.Find(list, entry => entry.Id == id).Name ?? id;
}
