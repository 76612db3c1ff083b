using Zalteno.Core.Items;

namespace Zalteno.Core.World.Building;

/// <summary>
/// How a piece is handled. The item definition says what it is made of; its tags say what
/// kind of piece it is.
/// </summary>
public enum BuildKind
{
    Block,
    Wall,
    Foundation,
    Floor,
    Roof,
    Stairs,
    Doorway,
    Door,
    Window,
    WideWindow,
    Pillar,
    Palisade,
    Balcony,
    Gable,
    Steps
}

/// <summary>Lets the build path ask "is this a window" without caring which kind of window,
/// and tells what each piece leaves behind.</summary>
public static class BuildKinds
{
    public static bool IsWindow(this BuildKind kind)
        => kind is BuildKind.Window or BuildKind.WideWindow;

    public static BuildKind Of(ItemDefinition item)
    {
        // Tags are checked in item order and the first known one wins. A piece tagged both "wall"
        // and "window" is a Wall if "wall" comes first.
        foreach (var tag in item.Tags)
            switch (tag)
            {
                case "door": return BuildKind.Door;
                case "window": return BuildKind.Window;
                case "wide_window": return BuildKind.WideWindow;
                case "balcony": return BuildKind.Balcony;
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
        // Items with no shape tag fall back to a plain full box.
        return BuildKind.Block;
    }

    /// <summary>What a piece leaves when it goes: the item id of its debris, or empty for
    /// pieces that are neither stone nor wood.</summary>
    public static string Debris(ItemDefinition item)
    {
        // The first "stone" or "wood" tag in item order decides the debris.
        foreach (var tag in item.Tags)
            switch (tag)
            {
                case "stone": return "stone";
                case "wood": return "wood_log";
            }
        // Untagged items whose id starts with "wood_" still drop logs.
        return item.Id.StartsWith("wood_") ? "wood_log" : string.Empty;
    }
}
