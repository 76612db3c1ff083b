using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.World.Building;

/// <summary>
/// A colour the paintbrush can lay, and what it can be laid on.
/// </summary>
/// <param name="Index">1.. in the order of the data file, stored in a piece as an int.</param>
/// <param name="Name">What the player reads.</param>
/// <param name="Colour">The colour itself, as an HTML colour string in the file.</param>
/// <param name="Cover">0 a wash you read through, 1 opaque.</param>
/// <param name="Gloss">How tight the highlight is, from 0 to 1.</param>
/// <param name="On">Which materials it takes; it is only offered on these.</param>
public sealed record PaintDef(int Index, string Id, string Name, Color Colour, float Cover,
    float Gloss, string PotItemId, IReadOnlySet<PaintMaterial> On)
{
    public IReadOnlySet<PaintMaterial> On { get; init; } = On;

    public bool Suits(PaintMaterial material) => On.Contains(material);

    /// <summary>A picture tiled over the surface, by the path it is imported at; "" paints
    /// the flat colour.</summary>
    public string Pattern { get; init; } = string.Empty;

    /// <summary>World units one tile spans.</summary>
    public Vector2 PatternSize { get; init; } = Vector2.One;

    /// <summary>Which shelf of the pattern array holds it, or -1 for a plain colour.
    /// Assigned in the order the file lists them.</summary>
    public int PatternLayer { get; init; } = -1;

    public bool IsPattern => PatternLayer >= 0;

    /// <summary>Which faces of a block it goes on; empty is all of them.</summary>
    public IReadOnlySet<PaintClass> Faces { get; init; } = new HashSet<PaintClass>();

    /// <summary>
    /// An empty set means every face.
    /// </summary>
    public bool SuitsFace(PaintClass paintClass) => Faces.Count == 0 || Faces.Contains(paintClass);

    /// <summary>A wallpaper comes off the roller, and a colour off a brush.</summary>
    public bool LaidBy(ItemDefinition tool) =>
        tool.IsWallpaperRoller ? IsPattern : tool.IsPaintbrush && !IsPattern;

    /// <summary>How large a pot this is, in the tool's own units. Read from the pot's
    /// definition rather than kept here, and never less than 1.</summary>
    public float PotCovers => ItemDatabase.Has(PotItemId) ? Mathf.Max(1, ItemDatabase.Get(PotItemId).Uses) : 1f;

}

/// <summary>
/// The palette, read from one JSON file; the order there is the order of the indices.
/// </summary>
public static class PaintCatalog
{
    public const string Path = "res://Data/Paints.json";

    private static List<PaintDef>? _all;
    private static Dictionary<string, PaintDef>? _byId;
    private static int _patterns;

    public static IReadOnlyList<PaintDef> All
    {
        get
        {
            Load();
            return _all!;
        }
    }

    /// <summary>The paint a piece stores by its number, or null when the number is out
    /// of range.</summary>
    public static PaintDef? At(int index)
    {
        Load();
        // Indices run from 1, so paint n is stored at n - 1. Zero and negatives give null, like
        // numbers past the end.
        return index < 1 || index > _all!.Count ? null : _all[index - 1];
    }

    public static PaintDef? Find(string id)
    {
        Load();
        return _byId!.GetValueOrDefault(id);
    }

    public static IEnumerable<PaintDef> For(PaintMaterial material)
    {
        foreach (var paint in All)
            if (paint.Suits(material))
                yield return paint;
    }

    /// <summary>What may be chosen right now: the face under the tool and the tool in the
    /// hand.</summary>
    public static IEnumerable<PaintDef> For(PaintMaterial material,
        PaintClass paintClass, ItemDefinition tool)
    {
        // Filtered by material first, then by the face under the tool, then by the tool.
        foreach (var paint in For(material))
            if (paint.SuitsFace(paintClass) && paint.LaidBy(tool))
                yield return paint;
    }

    public static void Reload()
    {
        _all = null;
        _byId = null;
        Load();
    }

    private static void Load()
    {
        if (_all is not null) return;
        // These are set before the file is checked. A missing or malformed file therefore leaves
        // an empty palette that stays loaded until Reload.
        _all = new List<PaintDef>();
        _byId = new Dictionary<string, PaintDef>();
        // Reset with the lists so that layers restart at 0 on Reload.
        _patterns = 0;

        if (!FileAccess.FileExists(Path))
        {
            GD.PrintErr($"PaintCatalog: {Path} is missing; the paintbrush has no colours.");
            return;
        }
        var parsed = Json.ParseString(FileAccess.GetFileAsString(Path));
        if (parsed.VariantType != Variant.Type.Dictionary
            || !parsed.AsGodotDictionary().TryGetValue("paints", out var list) || list.VariantType != Variant.Type.Array)
        {
            GD.PrintErr($"PaintCatalog: {Path} has no \"paints\" list.");
            return;
        }

        foreach (var element in list.AsGodotArray())
        {
            if (element.VariantType != Variant.Type.Dictionary) continue;
            var entry = element.AsGodotDictionary();
            string id = entry.TryGetValue("id", out var rawId) ? rawId.AsString() : string.Empty;
            // The first entry with an id wins, and at most 255 paints are kept. Skipped entries
            // use no index, so the paints after them shift down by one.
            if (id.Length == 0 || _byId.ContainsKey(id) || _all.Count >= 255)
            {
                GD.PrintErr($"PaintCatalog: skipping paint \"{id}\" " +
                            $"(empty, duplicate or past {255}).");
                continue;
            }

            var on = new HashSet<PaintMaterial>();
            if (entry.TryGetValue("on", out var rawOn) && rawOn.VariantType == Variant.Type.Array)
                foreach (var material in rawOn.AsGodotArray())
                    switch (material.AsString())
                    {
                        // Unknown material names are dropped. A paint with none left is never
                        // offered by For.
                        case "wood": on.Add(PaintMaterial.Wood); break;
                        case "stone": on.Add(PaintMaterial.Stone); break;
                    }

            var paint = new PaintDef(
                Index: _all.Count + 1,
                Id: id,
                Name: entry.TryGetValue("name", out var name) ? name.AsString() : id,
                Colour: entry.TryGetValue("colour", out var rawColour)
                    ? Color.FromHtml(rawColour.AsString())
                    : Colors.White,
                Cover: entry.TryGetValue("cover", out var cover) ? Mathf.Clamp((float)cover.AsDouble(), 0f, 1f) : 0.8f,
                Gloss: entry.TryGetValue("gloss", out var gloss) ? Mathf.Clamp((float)gloss.AsDouble(), 0f, 1f) : 0f,
                PotItemId: entry.TryGetValue("pot", out var pot) ? pot.AsString() : string.Empty,
                On: on);

            if (entry.TryGetValue("pattern", out var rawPattern) && rawPattern.AsString().Length > 0)
            {
                // Only the first MaxLayers patterned paints get a layer. Later ones still join the
                // palette as plain colours, keeping their index.
                if (_patterns >= PaintPatterns.MaxLayers)
                {
                    GD.PrintErr($"PaintCatalog: \"{id}\" is past {PaintPatterns.MaxLayers} " +
                                "patterns; it paints plain.");
                }
                else
                {
                    var size = Vector2.One;
                    // The size needs exactly two numbers. Anything else keeps one world unit
                    // square.
                    if (entry.TryGetValue("pattern_size", out var rawSize)
                        && rawSize.VariantType == Variant.Type.Array
                        && rawSize.AsGodotArray() is { Count: 2 } sizes)
                    {
                        size = new Vector2((float)sizes[0].AsDouble(), (float)sizes[1].AsDouble());
                    }
                    // Layers are handed out in file order with no gaps from 0, which PaintPatterns
                    // relies on to line images up with layers.
                    paint = paint with { Pattern = rawPattern.AsString(), PatternSize = size, PatternLayer = _patterns++ };
                }
            }

            if (entry.TryGetValue("faces", out var rawFaces)
                && rawFaces.VariantType == Variant.Type.Array)
            {
                var faces = new HashSet<PaintClass>();
                foreach (var face in rawFaces.AsGodotArray())
                    if (System.Enum.TryParse<PaintClass>(face.AsString(), ignoreCase: true, out var paintClass)
                        && paintClass != PaintClass.None)
                        faces.Add(paintClass);
                paint = paint with { Faces = faces };
            }

            _all.Add(paint);
            _byId[id] = paint;
        }
    }
}
