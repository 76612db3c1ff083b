using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Hud;
using Zalteno.Core.Items;

namespace Zalteno.Core.Client.Inventory;

/// <summary>
/// The body the equipment slots are laid out on, with each worn slot highlighted.
/// </summary>
public sealed partial class PaperDoll : Control
{
  public PaperDoll()
  {
    CustomMinimumSize = new Vector2(Width, Height);
    // The doll is furniture. It must never stop a click from landing on a slot.
    MouseFilter = MouseFilterEnum.Ignore;
  }

  public BodyType Body { get; init; }

  /// The figure actually being drawn.
  Shape Figure => Body == BodyType.Female ? Female : Male;

  static readonly Shape Male = new(Round(PaperDollShapes.Male), 72f, 90f, 316f);
  static readonly Shape Female = new(Round(PaperDollShapes.Female), 56f, 80f, 312f);

  readonly List<SlotView> _slots = [];
  /// <summary>
  /// Starts at -1 rather than 0 so the first _Process always queues a redraw, even when no slot is
  /// filled and the mask is 0.
  /// </summary>
  int _wornMask = -1;

  public const int SlotSide = 50;
  const float Width = 340f, Height = 596f;
  const float Cx = 170f;

  static readonly Color FillTop = new(0.11f, 0.19f, 0.23f, 0.92f);
  static readonly Color FillBottom = new(0.05f, 0.09f, 0.12f, 0.92f);
  static readonly Color Rim = new(0.28f, 0.62f, 0.7f, 1f);
  static readonly Color Worn = HoloStyle.Cyan with { A = 0.85f };

  Vector2 CentreOf(EquipSlot slot) => slot switch
  {
    EquipSlot.Head => new(Cx, 42),
    EquipSlot.Torso => new(Cx, 146),
    EquipSlot.Chest => new(Cx, 208),
    EquipSlot.Back => new(Cx + Figure.PackX, 142),
    EquipSlot.Hands => new(Cx - Figure.HandX, Figure.HandY),
    EquipSlot.Wrist => new(Cx - Figure.HandX, Figure.HandY - 56),
    EquipSlot.OffHand => new(Cx + Figure.HandX, Figure.HandY),
    EquipSlot.Legs => new(Cx, 336),
    EquipSlot.Socks => new(Cx, 456),       // down on the calf, where socks actually are
    _ => new(Cx, 538),                     // Feet
  };

  public void Place(SlotView view, EquipSlot kind)
  {
    // The slot is centred on its point. Head at (170, 42) gets its top-left at (145, 17).
    view.Position = (CentreOf(kind) - Vector2.One * SlotSide / 2).Round();
    view.Size = Vector2.One * SlotSide;
    AddChild(view);
    _slots.Add(view);
  }

  public override void _Process(double delta)
  {
    var mask = 0;
    for (var i = 0; i < _slots.Count; i++)
      if (_slots[i].Stack != null) mask |= 1 << i;
    if (mask == _wornMask) return;
    _wornMask = mask;
    QueueRedraw();
  }

  public override void _Draw()
  {
    DrawFloor();

    // A soft glow around the silhouette in two widths, then the fill, then a
    // crisp rim on top. The polyline is closed back onto its first point.
    var outline = Figure.Outline;
    Vector2[] closed = [.. outline, outline[0]];
    DrawPolyline(closed, Rim with { A = 0.07f }, 11f, true);
    DrawPolyline(closed, Rim with { A = 0.14f }, 6f, true);
    DrawPolygon(outline, Figure.Fill);
    DrawPolyline(closed, Rim, 2f, true);

    foreach (var slot in _slots)
      if (slot.Stack != null)
      {
        // Grows the highlight 2 px on every side, so a 50 px slot gets a 54 px frame.
        var r = new Rect2(slot.Position - Vector2.One * 2, slot.Size + Vector2.One * 4);
        DrawRect(r, Worn with { A = 0.18f });
        DrawRect(r, Worn, false, 1.5f);
      }
  }

  void DrawFloor()
  {
    // A ring of floor under the feet, so the figure reads as standing on something
    // instead of floating.
    var centre = new Vector2(Cx, 566);
    for (var i = 0; i < 4; i++)
    {
      // The four rings have radii 74, 96, 118 and 140, fading from 0.34 to 0.10 alpha.
      var r = 74 + i * 22;
      var a = 0.34f - i * 0.08f;
      // Squashes the circle vertically to 0.18, so the radius-74 ring draws about 148 wide and 27
      // tall.
      DrawSetTransform(centre, 0, new Vector2(1, 0.18f));
      DrawArc(Vector2.Zero, r, 0, Mathf.Tau, 72, Rim with { A = a }, 1.5f, true);
    }
    // Resets the transform so the outline and highlights drawn after the floor are not squashed.
    DrawSetTransform(default, 0, Vector2.One);
  }

  /// Per-vertex fill for the outline: FillTop at its highest point shading down to
  /// FillBottom at its lowest, so the figure darkens towards the floor.
  static Color[] ShadeOutline(Vector2[] outline)
  {
    float top = float.MaxValue, bottom = float.MinValue;
    foreach (var p in outline) { top = Mathf.Min(top, p.Y); bottom = Mathf.Max(bottom, p.Y); }
    var colours = new Color[outline.Length];
    for (var i = 0; i < outline.Length; i++)
      colours[i] = FillTop.Lerp(FillBottom, bottom > top ? (outline[i].Y - top) / (bottom - top) : 0f);
    return colours;
  }

  static Vector2[] Round(Vector2[] traced) => Smooth(traced);

  /// Chaikin corner cutting on a closed outline.
  static Vector2[] Smooth(Vector2[] closed, int passes = 1)
  {
    var points = closed;
    for (var pass = 0; pass < passes; pass++)
    {
      // Each pass doubles the point count, for example 30 points become 60.
      var cut = new Vector2[points.Length * 2];
      for (var i = 0; i < points.Length; i++)
      {
        var from = points[i];
        // The modulo wraps the last edge back to the first point, which keeps the outline closed.
        var to = points[(i + 1) % points.Length];
        cut[i * 2] = from.Lerp(to, 0.25f);
        cut[i * 2 + 1] = from.Lerp(to, 0.75f);
      }
      points = cut;
    }
    return points;
  }

  /// Everything that has to agree with the outline's own geometry. Adding a new
  /// outline goes through this, not through copying a magic number.
  sealed record Shape(Vector2[] Outline, float PackX, float HandX, float HandY)
  {
    public Color[] Fill { get; } = ShadeOutline(Outline);
  }
}
