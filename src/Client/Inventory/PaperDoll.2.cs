/*
 * Lays out equipment slots around a drawn body silhouette and connects each slot to the body with
 * a line. Place positions each slot with Layout and records where its line ends. Every frame,
 * _Process packs which slots hold a stack into a bitmask and asks for a redraw only when that mask
 * changes. _Draw then paints the lines, bright or faint by worn state, and draws the silhouette on
 * top in two passes.
 */
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Client.Hud;
using Zalteno.Core.Items;

namespace Zalteno.Core.Client.Inventory;

/// <summary>The person the window is about: a holographic silhouette
/// centred in the panel, the body slots arranged around it. A fine line
/// runs from each slot to a dot on the body, bright while an item is worn
/// there and faint while the slot is empty.</summary>
public sealed partial class PaperDoll : Control
{
    private const float Width = 340f, Height = 392f;
    /// <summary>
    /// With Width 340, Cx is 170, the body's vertical axis.
    /// </summary>
    private static float Cx => Width * 0.5f;

    private static readonly Color BodyFill = new(0.07f, 0.12f, 0.15f, 1f);
    private static readonly Color BodyEdge = new(0.20f, 0.46f, 0.52f, 1f);
    private static readonly Color LineIdle = HoloStyle.Cyan with { A = 0.18f };
    private static readonly Color LineWorn = HoloStyle.Cyan with { A = 0.75f };

    private readonly List<(SlotView Slot, Vector2 To)> _slots = new();
    /// <summary>
    /// Starts at -1, which no mask built from fewer than 32 slots can equal, so the first frame
    /// always redraws.
    /// </summary>
    private int _wornMask = -1;                     // what the lines were drawn for

    public PaperDoll()
    {
        CustomMinimumSize = new Vector2(Width, Height);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>Each slot's own position, and the point its line meets the
    /// body at, both in panel pixels. Paper-doll placement; no Godot node,
    /// so it can be reasoned over directly.</summary>
    public static (Vector2 Pos, Vector2 LineTo) Layout(EquipSlot slot)
    {
        // The two columns mirror each other: left at x 0, right at 282, so a 58-pixel slot ends at
        // 340, the panel's width. Rows step by 83.5, so the last row at 334 ends at 392, the
        // height. Any slot not listed falls to the right column's bottom row.
        const float right = 282f;
        return slot switch
        {
            EquipSlot.Head  => (new Vector2(0,     0),     new Vector2(Cx - 20f, 38)),
            EquipSlot.Torso => (new Vector2(0,     83.5f), new Vector2(Cx - 30f, 112)),
            EquipSlot.Hands => (new Vector2(0,     167),   new Vector2(Cx - 92f, 196)),
            EquipSlot.Legs  => (new Vector2(0,     250.5f), new Vector2(Cx - 24f, 290)),
            EquipSlot.Feet  => (new Vector2(0,     334),   new Vector2(Cx - 30f, 376)),

            EquipSlot.Back     => (new Vector2(right, 0),     new Vector2(Cx + 30f, 76)),
            EquipSlot.Chest    => (new Vector2(right, 83.5f), new Vector2(Cx + 30f, 112)),
            EquipSlot.OffHand  => (new Vector2(right, 167),   new Vector2(Cx + 92f, 196)),
            _                  => (new Vector2(right, 334),   new Vector2(Cx + 30f, 376)),
        };
    }

    public void Place(SlotView view, EquipSlot kind)
    {
        var (pos, to) = Layout(kind);
        view.Position = pos;
        // The 58-pixel size is the one the column and row numbers in Layout are built around.
        view.Size = Vector2.One * 58f;
        AddChild(view);
        // The order of Place calls sets each slot's bit in the worn mask.
        _slots.Add((view, to));
    }

    public override void _Process(double delta)
    {
        // Lines only change when something is worn or taken off.
        var mask = 0;
        // For example, if slots 0 and 2 hold stacks, the mask is 0b101, which is 5.
        for (var i = 0; i < _slots.Count; i++)
            if (_slots[i].Slot.Stack is not null) mask |= 1 << i;
        if (mask != _wornMask) { _wornMask = mask; QueueRedraw(); }
    }

    public override void _Draw()
    {
        var cx = Cx;

        for (var i = 0; i < _slots.Count; i++)
        {
            var (slot, to) = _slots[i];
            // A slot left of the centre line sends its line from its right edge, and a
            // right-column slot from its left edge. Either way the line starts halfway down the
            // slot.
            var leftSide = slot.Position.X < cx;
            var from = new Vector2(leftSide ? slot.Position.X + slot.Size.X : slot.Position.X,
                                   slot.Position.Y + slot.Size.Y * 0.5f);
            var worn = slot.Stack is not null;
            var line = worn ? LineWorn : LineIdle;
            DrawLine(from, to, line, 1.5f, true);
            DrawCircle(to, 3f, line);
        }

        // Pass 0 draws every shape in the edge colour, enlarged by 3 pixels. Pass 1 redraws the
        // same shapes in the fill colour at their normal size, leaving a 3-pixel rim. Limb widths
        // grow by 6 because a width spans both sides.
        for (var pass = 0; pass < 2; pass++)
        {
            var colour = pass == 0 ? BodyEdge : BodyFill;
            var grow = pass == 0 ? 3f : 0f;

            DrawCircle(new Vector2(cx, 40), 22f + grow, colour);
            Limb(new Vector2(cx, 58), new Vector2(cx, 84), 16f + grow * 2, colour);
            DrawColoredPolygon(new[]
            {
                new Vector2(cx - 44 - grow, 84 - grow), new Vector2(cx + 44 + grow, 84 - grow),
                new Vector2(cx + 34 + grow, 210 + grow), new Vector2(cx - 34 - grow, 210 + grow),
            }, colour);
            foreach (var side in new[] { -1f, 1f })
            {
                DrawCircle(new Vector2(cx + side * 44, 98), 13f + grow, colour);
                Limb(new Vector2(cx + side * 44, 98), new Vector2(cx + side * 80, 150), 22f + grow * 2, colour);
                Limb(new Vector2(cx + side * 80, 150), new Vector2(cx + side * 98, 208), 17f + grow * 2, colour);
                DrawCircle(new Vector2(cx + side * 101, 220), 10f + grow, colour);
                Limb(new Vector2(cx + side * 17, 206), new Vector2(cx + side * 25, 300), 34f + grow * 2, colour);
                Limb(new Vector2(cx + side * 25, 300), new Vector2(cx + side * 28, 362), 26f + grow * 2, colour);
                // Squashes the foot circle to 62% height. On the outline pass the width is also
                // stretched to 1.18.
                DrawSetTransform(new Vector2(cx + side * 31, 376), 0f,
                    new Vector2(1f + grow * 0.06f, 0.62f));
                DrawCircle(Vector2.Zero, 17f + grow, colour);
                // Resets the transform so the next limb and the next pass are not scaled.
                DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
            }
        }
    }

    /// <summary>
    /// A thick line capped with circles of radius width/2, so joints look rounded.
    /// </summary>
    private void Limb(Vector2 from, Vector2 to, float width, Color colour)
    {
        DrawLine(from, to, colour, width, true);
        DrawCircle(from, width * 0.5f, colour);
        DrawCircle(to, width * 0.5f, colour);
    }
}
