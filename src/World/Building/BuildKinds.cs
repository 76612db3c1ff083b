/*
 * Sorts building pieces into BuildKind values and groups those kinds. Of maps an item definition
 * to a kind by scanning its tags, and Debris picks a salvage item id from its tags or id prefix.
 * The extension predicates group kinds into windows, doors, openings and roofs, so callers such as
 * the shelter checks can test a kind without repeating these lists.
 */
using System;
using Zalteno.Core.Items;

namespace Zalteno.Core.World.Building;

public static class BuildKinds
{
    public static bool IsWindow(this BuildKind kind) =>
        kind == BuildKind.Window || kind == BuildKind.WideWindow;

    public static bool IsDoor(this BuildKind kind) =>
        kind == BuildKind.Door || kind == BuildKind.DoubleGate;

    public static bool IsDoorway(this BuildKind kind) =>
        kind == BuildKind.Doorway || kind == BuildKind.GateFrame;

    /// <summary>
    /// Arch counts as an opening but has no matching door in DoorFitsFrame, and the door kinds
    /// themselves are not openings.
    /// </summary>
    public static bool IsOpening(this BuildKind kind) =>
        kind == BuildKind.Doorway || kind == BuildKind.GateFrame || kind == BuildKind.Arch;

    /// <summary>
    /// Only two pairs fit: Door with Doorway and DoubleGate with GateFrame. Any other pair,
    /// including any door with Arch, is false.
    /// </summary>
    public static bool DoorFitsFrame(BuildKind door, BuildKind frame) =>
        (door == BuildKind.Door && frame == BuildKind.Doorway)
        || (door == BuildKind.DoubleGate && frame == BuildKind.GateFrame);

    /// <summary>
    /// RoofCrest is not in this list, so code that treats crests like roofs has to test for it
    /// separately.
    /// </summary>
    public static bool IsRoof(this BuildKind kind)
        => kind == BuildKind.Roof
           || kind == BuildKind.RoofSlope
           || kind == BuildKind.RoofRidge
           || kind == BuildKind.RoofOCorner
           || kind == BuildKind.RoofICorner
           || kind == BuildKind.RoofFlat
           || kind == BuildKind.RoofOverhang;

    public static BuildKind Of(ItemDefinition item)
    {
        // Tags are scanned in the item's own order, and the first tag that matches any case wins,
        // so case order sets no priority. Tags ["wood", "wall", "door"] give Wall: "wood" matches
        // nothing here, and "wall" comes before "door".
        foreach (var tag in item.Tags)
            switch (tag)
            {
                case "double_gate": return BuildKind.DoubleGate;
                case "gate_frame": return BuildKind.GateFrame;
                case "arch": return BuildKind.Arch;
                case "door": return BuildKind.Door;
                case "window": return BuildKind.Window;
                case "wide_window": return BuildKind.WideWindow;
                case "balcony": return BuildKind.Balcony;
                case "roof_slope": return BuildKind.RoofSlope;
                case "roof_ridge": return BuildKind.RoofRidge;
                case "roof_ocorner": return BuildKind.RoofOCorner;
                case "roof_icorner": return BuildKind.RoofICorner;
                case "roof_flat": return BuildKind.RoofFlat;
                case "roof_overhang": return BuildKind.RoofOverhang;
                case "roof_crest": return BuildKind.RoofCrest;
                case "wall_angle": return BuildKind.WallAngle;
                case "beam_angle": return BuildKind.BeamAngle;
                case "beam": return BuildKind.Beam;
                case "xbrace": return BuildKind.CrossBrace;
                case "railing": return BuildKind.Railing;
                case "gable": return BuildKind.Gable;
                case "steps": return BuildKind.Steps;
                case "doorway": return BuildKind.Doorway;
                case "palisade": return BuildKind.Palisade;
                case "stairs": return BuildKind.Stairs;
                case "pillar": return BuildKind.Pillar;
                case "roof": return BuildKind.Roof;
                case "floor": return BuildKind.Floor;
                case "foundation": return BuildKind.Foundation;
                case "wall": return BuildKind.Wall;
            }
        // Reached when no tag matches, including when the item has no tags.
        return BuildKind.Block;
    }

    public static string Debris(ItemDefinition item)
    {
        // The first matching tag wins here too, so an item tagged ["wood", "reinforced"] yields
        // "wood_log", not "iron_ingot".
        foreach (var tag in item.Tags)
            switch (tag)
            {
                case "iron_wood":
                case "reinforced":
                    return "iron_ingot";
                case "stone":
                    return "stone";
                case "wood":
                    return "wood_log";
            }
        // The id prefix is checked only when no tag matched. When neither gives a material, the
        // result is string.Empty.
        if (item.Id.StartsWith("wood_"))
            return "wood_log";
        return string.Empty;
    }
}
