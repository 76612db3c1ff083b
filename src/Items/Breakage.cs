using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;

namespace Zalteno.Core.Items;

/// <summary>
/// What tools do to materials. The table is data — res://Data/Materials.json: which
/// blow (tags) a tool can deliver, what fraction of full force one lands on each
/// material, how hard tools and materials are by tier, and the lean word a player sees
/// until they have sourced a better tool. Pure functions over it; the world applies them.
/// </summary>
public static class Breakage
{
    public const string Path = "res://Data/Materials.json";

    static Table? _table;
    /// <summary>
    /// Parsed once on first access and cached. A bad file throws on every access until it parses.
    /// </summary>
    static Table Data => _table ??= Parse(FileAccess.GetFileAsString(Path));

    /// <summary>Share of the blow that reaches a target with nothing it breaks.</summary>
    public static float Wrong => Data.Wrong;

    /// <summary>Hardness tier of a material; unlisted ones count as timber-soft.</summary>
    public static int TierOf(MaterialKind material) =>
        Data.Rows.TryGetValue(material, out var row) ? row.Tier : 1;

    /// <summary>The tool a player must find on their own, in one lean word.</summary>
    public static string HintFor(MaterialKind material) =>
        Data.Rows.TryGetValue(material, out var row) ? row.Hint : "another tool";

    /// <summary>Share of a blow of <paramref name="kind"/> that lands on
    /// <paramref name="material"/>.</summary>
    public static float Share(BlowKind kind, MaterialKind material)
    {
        if (Data.Rows.TryGetValue(material, out var row) && row.Shares.TryGetValue(kind, out var share))
            return share;
        // A material without a row, or a row without this kind, gives rounds and blasts nothing.
        // Every melee kind gets the Wrong graze.
        return kind is BlowKind.Round or BlowKind.Blast ? 0f : Data.Wrong;
    }

    /// <summary>Factor for a tool of that tier against stock of that tier: a weaker tool
    /// grinds hard stock (exponential), the right tool does its best, and a mid tool eases
    /// off soft stock — it lands harder but hangs up less.</summary>
    public static float TierFactor(int toolTier, int materialTier) =>
        toolTier < materialTier ? Mathf.Pow(Data.TierPenalty, materialTier - toolTier)
        : 1f + Data.TierBonus * (toolTier - materialTier);

    /// <summary>The blow kinds a tool's tags imply, in tag order, no repeats;
    /// bare hands when none.</summary>
    public static IReadOnlyList<BlowKind> KindsOf(IEnumerable<string>? tags)
    {
        var kinds = new List<BlowKind>(2);
        foreach (var tag in tags ?? [])
            if (Data.Actions.TryGetValue(tag, out var kind) && !kinds.Contains(kind))
                kinds.Add(kind);
        // Never returns an empty list, so BestShare always has at least one kind to weigh.
        if (kinds.Count == 0) kinds.Add(BlowKind.Bare);
        return kinds;
    }

    public static float BestShare(IReadOnlyList<BlowKind> kinds, MaterialKind material)
    {
        float best = 0f;
        foreach (var kind in kinds) best = Mathf.Max(best, Share(kind, material));
        return best;
    }

    /// <summary>Damage one melee swing of these tags deals to <paramref name="material"/>.</summary>
    public static float Melee(float damage, IEnumerable<string>? tags, int toolTier, MaterialKind material,
        int? materialTier = null) =>
        damage * BestShare(KindsOf(tags), material) * TierFactor(toolTier, materialTier ?? TierOf(material));

    /// <summary>A tool that breaks nothing here grazes it — the hit still lands.</summary>
    public static bool IsWrongTool(IEnumerable<string>? tags, MaterialKind material) =>
        BestShare(KindsOf(tags), material) <= Data.Wrong + 1e-6f;

    /// <summary>Structural damage of a round through <paramref name="material"/> from a
    /// gun of tier <paramref name="gunTier"/>: the structural blow scaled by the material's
    /// round share. A gun weaker than the material's hardness tier does nothing to it.</summary>
    public static float Round(float structural, int gunTier, MaterialKind material, int? materialTier = null) =>
        gunTier >= (materialTier ?? TierOf(material)) ? structural * Share(BlowKind.Round, material) : 0f;

    /// <summary>Blast damage onto <paramref name="material"/>, scaled by the material's
    /// blast share.</summary>
    public static float Blast(float damage, MaterialKind material) =>
        damage * Share(BlowKind.Blast, material);

    /// <summary>The material a world piece is taken for: its declared material, then its
    /// tags (hedge is brush, stone is masonry), else timber.</summary>
    public static MaterialKind OfPiece(ItemDefinition item)
    {
        // The declared name is matched case-insensitively with underscores dropped. An unknown
        // name falls through to the tags, where the first matching tag wins.
        if (item.Material.Length > 0 && TryParse(item.Material, out var declared)) return declared;
        foreach (var tag in item.Tags)
            switch (tag)
            {
                case "stone": return MaterialKind.Masonry;
                case "metal": return MaterialKind.Metal;
                case "hedge":
                case "plant": return MaterialKind.Brush;
            }
        return MaterialKind.Timber;
    }

    /// <summary>Metal, masonry, crystal, bone: the hard stock only their tool grinds fast.</summary>
    public static bool IsHard(MaterialKind material) =>
        material is MaterialKind.Metal or MaterialKind.Masonry or MaterialKind.Crystal or MaterialKind.Bone;

    static bool TryParse(string name, out MaterialKind material) =>
        Enum.TryParse(name.Replace("_", string.Empty), true, out material);

    static Table Parse(string json)
    {
        var actions = new Dictionary<string, BlowKind>(StringComparer.Ordinal);
        var rows = new Dictionary<MaterialKind, Row>();
        // These fallbacks apply when the file omits a key or gives a non-number.
        float wrong = 0.03f, bonus = 0.25f, penalty = 0.35f;
        if (string.IsNullOrWhiteSpace(json))
        {
            GD.PushError($"[breakage] {Path} is missing; every blow lands in full");
            // Wrong 1, no bonus and penalty 1 make TierFactor always 1. Every melee kind then
            // lands fully.
            return new Table(1f, 0f, 1f, actions, rows);
        }

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        wrong = Number(root, "wrong", wrong);
        bonus = Number(root, "tier_bonus", bonus);
        penalty = Number(root, "tier_penalty", penalty);

        if (root.TryGetProperty("actions", out var actionsNode) && actionsNode.ValueKind == JsonValueKind.Object)
            foreach (var kinds in actionsNode.EnumerateObject())
            {
                var kind = Kind(kinds.Name);
                foreach (var tag in kinds.Value.EnumerateArray())
                    actions[tag.GetString() ?? string.Empty] = kind;
            }

        if (root.TryGetProperty("materials", out var materials) && materials.ValueKind == JsonValueKind.Object)
            foreach (var entry in materials.EnumerateObject())
            {
                // An unknown material or blow kind name fails the whole load, not just that row.
                if (!TryParse(entry.Name, out var material))
                    throw new FormatException($"{Path}: no material '{entry.Name}'");
                var shares = new Dictionary<BlowKind, float>();
                if (entry.Value.TryGetProperty("shares", out var node))
                    foreach (var share in node.EnumerateObject())
                        shares[Kind(share.Name)] = Mathf.Max(0f, share.Value.GetSingle());
                rows[material] = new Row(
                    Tier: Math.Clamp((int)Number(entry.Value, "tier", 1), 1, 4),
                    Hint: entry.Value.TryGetProperty("hint", out var hint) ? hint.GetString() ?? string.Empty : string.Empty,
                    Shares: shares);
            }

        return new Table(wrong, bonus, penalty, actions, rows);
    }

    static BlowKind Kind(string name) =>
        Enum.TryParse(name, true, out BlowKind kind) ? kind : throw new FormatException($"{Path}: no blow kind '{name}'");

    static float Number(JsonElement e, string name, float fallback) =>
        e.TryGetProperty(name, out var node) && node.ValueKind == JsonValueKind.Number ? node.GetSingle() : fallback;

    /// <summary>What a material demands of a tool: its hardness tier, the hint a green
    /// player reads, and how much of a blow of each kind it takes.</summary>
    sealed record Row(int Tier, string Hint, Dictionary<BlowKind, float> Shares);

    sealed record Table(float Wrong, float TierBonus, float TierPenalty,
        Dictionary<string, BlowKind> Actions, Dictionary<MaterialKind, Row> Rows);
}
