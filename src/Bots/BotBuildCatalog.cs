/*
 * Loads bot camp blueprints from JSON files on first use and caches them by lower-case id until
 * Reload clears the cache. Callers look a template up by exact id or by an unambiguous id prefix,
 * then use the geometry helpers to place it in the world. FindFlatSite picks a site, and
 * TransformPiece turns each piece's local offset into a world position and yaw. TotalMaterialCost
 * sums the build plan ingredients still owed. ValidateStructuralOrder replays a template on flat
 * ground at the origin and reports the first piece that is unknown, unsupported, overlapping or a
 * door without a doorway.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.Bots;

/// <summary>
/// Data-driven bot camp blueprints (<c>.json</c> under <c>res://Data/BotBuilds</c>). Each template is a list of
/// pieces checked with the same structure solver and <see cref="BuildField"/> materials as a player build.
/// </summary>
public static class BotBuildCatalog
{
    public const string Folder = "res://Data/BotBuilds";

    /// <summary>
    /// Stays null until Table is first read, which fills it through LoadAll.
    /// </summary>
    private static Dictionary<string, BotBuildTemplate>? _templates;
    private static Dictionary<string, BotBuildTemplate> Table => _templates ??= LoadAll();

    public static IReadOnlyCollection<BotBuildTemplate> All => Table.Values;

    /// <summary>
    /// Sorted with ordinal order so callers get a stable listing regardless of how the dictionary
    /// holds its keys.
    /// </summary>
    public static IEnumerable<string> TemplateIds
        => Table.Keys.OrderBy(k => k, StringComparer.Ordinal);

    /// <summary>Drops the cache; the next access re-reads from disk.</summary>
    public static void Reload() => _templates = null;

    /// <summary>
    /// An exact match wins first. Otherwise the id counts as a prefix and succeeds only when
    /// exactly one template starts with it. For example, "ca" against ids "camp_a" and "cabin"
    /// gives two hits and returns false.
    /// </summary>
    public static bool TryGet(string? id, out BotBuildTemplate template)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            template = null!;
            return false;
        }

        var key = id.Trim().ToLowerInvariant();
        if (Table.TryGetValue(key, out var hit))
        {
            template = hit;
            return true;
        }

        // The prefix test ignores case, matching the case-insensitive table.
        var prefix = Table.Values
            .Where(t => t.Id.StartsWith(key, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (prefix.Count == 1)
        {
            template = prefix[0];
            return true;
        }

        template = null!;
        return false;
    }

    // --- geometry ---------------------------------------------------------

    /// <summary>World transform of one piece. <c>{Vector3 Pos, float Yaw}</c>.</summary>
    public static (Vector3 Pos, float Yaw) TransformPiece(
        Vector3 siteCenter,
        float siteBaseY,
        float siteYaw,
        BotBuildPiece piece,
        Func<float, float, float>? terrainHeight = null)
    {
        // Rotates the local X/Z offset by the site yaw. With yaw π/2 (cos 0, sin 1), offset (1, 0,
        // 0) gives rx = 0 and rz = −1.
        var cos = Mathf.Cos(siteYaw);
        var sin = Mathf.Sin(siteYaw);
        var ox = (float)piece.Offset.X;
        var oz = (float)piece.Offset.Z;
        var rx = (ox * cos) + (oz * sin);
        var rz = (-ox * sin) + (oz * cos);
        var x = (float)siteCenter.X + rx;
        var z = (float)siteCenter.Z + rz;
        // Terrain snapping needs both the piece flag and a height callback; otherwise the piece
        // sits at the site base height plus its Y offset.
        var y = piece.GroundSnap && terrainHeight != null
            ? terrainHeight(x, z) + (float)piece.Offset.Y
            : siteBaseY + (float)piece.Offset.Y;
        // The piece's own yaw is stored in degrees and is added on top of the site yaw in radians.
        var yaw = siteYaw + Mathf.DegToRad(piece.YawDegrees);
        return (new Vector3(x, y, z), yaw);
    }

    /// <summary>
    /// Sum of all materials a template needs, read off <see cref="BuildPlans"/>. <paramref name="fromIndex"/> skips
    /// the pieces already raised (so a resumed template knows what it still owes).
    /// </summary>
    public static Dictionary<string, int> TotalMaterialCost(BotBuildTemplate template, int fromIndex = 0)
    {
        var totals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // fromIndex is clamped at 0. A value at or past the piece count yields an empty result.
        for (var i = Math.Max(0, fromIndex); i < template.Pieces.Count; i++)
        {
            // Pieces without a build plan add nothing and raise no error. Two pieces whose plans
            // each need 3 of one item total 6, with ids merged regardless of case.
            var plan = BuildPlans.For(template.Pieces[i].ItemId);
            if (plan is null)
                continue;

            foreach (var ingredient in plan.Ingredients)
                totals[ingredient.ItemId] = totals.GetValueOrDefault(ingredient.ItemId) + ingredient.Count;
        }

        return totals;
    }

    /// <summary>
    /// Flattest open patch near <paramref name="around"/> (editable ground, clear of camp sites), or reports that
    /// none was found.
    /// </summary>
    public static bool FindFlatSite(
        TerrainField field,
        Func<float, float, float> surfaceHeight,
        Vector3 around,
        float footprintRadius,
        out Vector3 siteCenter,
        out float baseY)
    {
        // The out values start at the query point so they are set even when nothing is found.
        siteCenter = around;
        baseY = surfaceHeight((float)around.X, (float)around.Z);
        var leastRelief = float.MaxValue;
        var found = false;

        // The search walks rings of growing radius. The centre is sampled once, and every other
        // ring is sampled at 12 points 30° apart.
        float[] offsets = [0.0f, 6.0f, 12.0f, 20.0f, 30.0f, 42.0f];
        foreach (var radius in offsets)
        {
            var samples = radius <= 0.1f ? 1 : 12;
            for (var s = 0; s < samples; s++)
            {
                var angle = (float)(s * (Mathf.Tau / samples));
                var cx = (float)around.X + (Mathf.Cos(angle) * radius);
                var cz = (float)around.Z + (Mathf.Sin(angle) * radius);
                if (!EvaluateSite(field, surfaceHeight, cx, cz, footprintRadius, out var relief, out var y))
                    continue;

                // A small distance penalty favours nearer spots. Relief 0.5 at radius 0 scores
                // 0.5, and beats relief 0.3 at radius 20, which scores 0.3 + 0.3 = 0.6.
                var score = relief + (radius * 0.015f);
                if (score < leastRelief)
                {
                    leastRelief = score;
                    siteCenter = new Vector3(cx, y, cz);
                    baseY = y;
                    found = true;
                }
            }

            // The search stops after a whole ring once a site scoring under 0.75 exists. Otherwise
            // it keeps the best site found across all rings.
            if (found && leastRelief < 0.75f)
                break;
        }

        return found;
    }

    private static bool EvaluateSite(
        TerrainField field,
        Func<float, float, float> surfaceHeight,
        float cx,
        float cz,
        float radius,
        out float relief,
        out float baseY)
    {
        relief = float.MaxValue;
        baseY = 0f;

        // Ground that cannot be edited, or that a camp site already covers within the footprint,
        // is rejected outright.
        if (!field.IsEditable(cx, cz) || CampSites.Covers(field, cx, cz, radius))
            return false;

        var y0 = surfaceHeight(cx, cz);
        // The centre must stand above 0.5 and every probe above 0.3. Any lower sample fails the
        // spot.
        if (y0 <= 0.5f)
            return false;

        var minY = y0;
        var maxY = y0;

        // Probes lie at 85% of the footprint radius, but never closer than 1.5. A radius of 4
        // gives probes at 3.4, and the diagonals at 0.7·r sit just inside that circle.
        var r = Math.Max(1.5f, radius * 0.85f);
        ReadOnlySpan<(float dx, float dz)> probes =
        [
            (r, 0f), (-r, 0f), (0f, r), (0f, -r),
            (r * 0.7f, r * 0.7f), (-r * 0.7f, r * 0.7f),
            (r * 0.7f, -r * 0.7f), (-r * 0.7f, -r * 0.7f),
        ];

        foreach (var (dx, dz) in probes)
        {
            var px = cx + dx;
            var pz = cz + dz;
            if (!field.IsEditable(px, pz))
                return false;

            var y = surfaceHeight(px, pz);
            if (y <= 0.3f)
                return false;

            if (y < minY) minY = y;
            if (y > maxY) maxY = y;
        }

        relief = maxY - minY;
        // The base height leans toward the low side: min 10 and max 11 give 10.35.
        baseY = Mathf.Lerp(minY, maxY, 0.35f);
        return relief <= 1.8f; // enough level ground for a footprint + a little clearance
    }

    // --- simulation -------------------------------------------------------

    /// <summary>
    /// Dry-run structural check: place every piece in order against the structure solver, return a
    /// human-readable reason on failure (null on success).
    /// </summary>
    public static string? ValidateStructuralOrder(BotBuildTemplate template)
    {
        // An empty template fails at once, because the loop below would otherwise report success.
        if (template.Pieces.Count == 0)
            return $"Template '{template.Id}' has no pieces.";

        // placed and supports run in parallel, and supports is rebuilt from the solver after every
        // added box.
        var placed = new List<StructureBox>();
        var supports = new List<float>();
        var hasDoors = new List<(Vector3 Pos, float Yaw)>();

        for (var index = 0; index < template.Pieces.Count; index++)
        {
            var piece = template.Pieces[index];
            if (!ItemDatabase.Has(piece.ItemId))
                return $"Template '{template.Id}' piece #{index} references unknown item '{piece.ItemId}'.";

            var def = ItemDatabase.Get(piece.ItemId);
            if (!def.IsBuildable || BuildPlans.For(piece.ItemId) is null)
                return $"Template '{template.Id}' piece #{index} ('{piece.ItemId}') is not a buildable blueprint.";

            // Each piece is placed at the origin with zero yaw over ground of height 0, so a
            // snapped piece sits at its raw Y offset.
            var (pos, yaw) = TransformPiece(Vector3.Zero, 0f, 0f, piece, (_, _) => 0f);
            var kind = BuildKinds.Of(def);

            if (BuildKinds.IsDoor(kind))
            {
                // A door counts as framed only if an earlier doorway lies within 0.3 units, since
                // 0.09 is the squared distance.
                var hasFrame = hasDoors.Any(d => d.Pos.DistanceSquaredTo(pos) < 0.09f);
                if (!hasFrame)
                    return $"Template '{template.Id}' piece #{index} ('{piece.ItemId}') has no prior doorway at {pos}.";

                continue; // doors attach to an existing frame — no fresh structural solve
            }

            if (kind == BuildKind.Doorway)
                hasDoors.Add((pos, yaw));

            var box = new StructureBox(
                pos,
                yaw,
                def.WorldSize,
                def.SupportLossVertical,
                def.SupportLossHorizontal,
                kind,
                BuildField.MaterialOf(def));

            // Every earlier structural box is tested for overlap before support is computed.
            for (var i = 0; i < placed.Count; i++)
            {
                if (StructureSolver.Overlaps(box, placed[i]))
                    return $"Template '{template.Id}' piece #{index} ('{piece.ItemId}' at {pos}) overlaps earlier piece #{i}.";
            }

            // A support value at or below 0.001 counts as floating.
            var support = StructureSolver.SupportFor(box, placed, supports, (_, _) => 0f);
            if (support <= 0.001f)
                return $"Template '{template.Id}' piece #{index} ('{piece.ItemId}' at {pos}) has no structural support ({support:0.00}).";

            placed.Add(box);
            // The whole structure is re-solved so the next piece sees support values that include
            // this one.
            supports = StructureSolver.Solve(placed, (_, _) => 0f, null).ToList();
        }

        // null means every piece passed in template order.
        return null;
    }

    // --- loading ----------------------------------------------------------

    private static Dictionary<string, BotBuildTemplate> LoadAll()
    {
        var table = new Dictionary<string, BotBuildTemplate>(StringComparer.OrdinalIgnoreCase);
        // A missing folder yields an empty table, and that empty table is cached until Reload.
        if (!DirAccess.DirExistsAbsolute(Folder))
            return table;

        // Files are read in ordinal name order, so when two files share an id, the later one
        // replaces the earlier.
        foreach (var file in DirAccess.GetFilesAt(Folder).OrderBy(f => f, StringComparer.Ordinal))
        {
            // Exported projects can list files with a ".remap" suffix; stripping it lets the real
            // JSON path be opened.
            var name = file.EndsWith(".remap", StringComparison.Ordinal) ? file[..^".remap".Length] : file;
            if (!name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                continue;

            using var handle = FileAccess.Open(Folder + "/" + name, FileAccess.ModeFlags.Read);
            // Unreadable files and JSON whose root is not an object are skipped without error.
            if (handle == null)
                continue;

            var json = Json.ParseString(handle.GetAsText());
            if (json.VariantType != Variant.Type.Dictionary)
                continue;

            // The file name without ".json" serves as the id when the JSON has no string "id".
            var id = name[..^".json".Length];
            var template = ParseTemplate(json.AsGodotDictionary(), id);
            if (template != null)
                table[template.Id.ToLowerInvariant()] = template;
        }

        return table;
    }

    private static BotBuildTemplate? ParseTemplate(Godot.Collections.Dictionary dict, string fallbackId)
    {
        // An "id" given as a string in the JSON takes priority over the file name. Both are
        // trimmed or lower-cased to match table keys.
        var id = dict.TryGetValue("id", out var idRaw) && idRaw.VariantType == Variant.Type.String
            ? idRaw.AsString().Trim().ToLowerInvariant()
            : fallbackId.ToLowerInvariant();
        if (id.Length == 0)
            return null;

        var name = dict.TryGetValue("name", out var nameRaw) && nameRaw.VariantType == Variant.Type.String
            ? nameRaw.AsString()
            : id;
        var description = dict.TryGetValue("description", out var descRaw) && descRaw.VariantType == Variant.Type.String
            ? descRaw.AsString()
            : string.Empty;
        // The footprint defaults to 4 and is later clamped to at least 1.5.
        var footprint = dict.TryGetValue("footprint_radius", out var fpRaw) ? (float)fpRaw.AsDouble() : 4f;

        var pieces = new List<BotBuildPiece>();
        if (dict.TryGetValue("pieces", out var arrRaw) && arrRaw.VariantType == Variant.Type.Array)
        {
            foreach (var itemRaw in arrRaw.AsGodotArray())
            {
                if (itemRaw.VariantType != Variant.Type.Dictionary)
                    continue;

                var p = itemRaw.AsGodotDictionary();
                // Entries that are not objects or lack a string "item" are dropped, so later
                // pieces shift down in index.
                if (!p.TryGetValue("item", out var itemIdRaw) || itemIdRaw.VariantType != Variant.Type.String)
                    continue;

                var offset = Vector3.Zero;
                if (p.TryGetValue("offset", out var offRaw) && offRaw.VariantType == Variant.Type.Array)
                {
                    var arr = offRaw.AsGodotArray();
                    // An offset with fewer than three numbers is ignored and stays zero.
                    if (arr.Count >= 3)
                        offset = new Vector3((float)arr[0].AsDouble(), (float)arr[1].AsDouble(), (float)arr[2].AsDouble());
                }

                var yaw = p.TryGetValue("yaw", out var yawRaw) ? (float)yawRaw.AsDouble() : 0f;
                var snap = p.TryGetValue("ground_snap", out var snapRaw) && snapRaw.AsBool();

                pieces.Add(new BotBuildPiece(itemIdRaw.AsString().Trim(), offset, yaw, snap));
            }
        }

        // A template that ends up with no usable pieces is not loaded at all.
        if (pieces.Count == 0)
            return null;

        return new BotBuildTemplate
        {
            Id = id,
            Name = name,
            Description = description,
            FootprintRadius = Math.Max(1.5f, footprint),
            Pieces = pieces,
        };
    }
}
