using Godot;

namespace Zalteno.Core.Client.Inventory;

/// <summary>
/// The paper doll's figure outlines, in the doll's 340 × 596 frame (centre line x = 170). The traced
/// body outlines are art that is not in the repository; until they are, both figures use this plain
/// blank placeholder: a head block over a straight-sided body, reaching the hand and foot slots.
/// </summary>
public static class PaperDollShapes
{
    static readonly Vector2[] Placeholder =
    [
        new(150, 12), new(190, 12), new(190, 74), new(254, 96), new(262, 330),
        new(222, 330), new(212, 560), new(176, 560), new(170, 380), new(164, 560),
        new(128, 560), new(118, 330), new(78, 330), new(86, 96), new(150, 74),
    ];

    public static Vector2[] Male => Placeholder;
    public static Vector2[] Female => Placeholder;
}
