/*
 * A radial emote menu. Each emote id from 1 to Emotes.Count gets one wedge, and the wedges run
 * clockwise from the top. PickWedge turns a pointer offset from the control's centre into a wedge
 * id, and both hover tracking and clicks use it. SelectedEmote holds the hovered id and drives the
 * highlight and hub text in _Draw. Picks and cancels only go out through OnPick and OnCancel, so
 * the caller must close the wheel.
 */
using Godot;
using Zalteno.Core.Actor.Player;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// A radial emote picker: one wedge for each emote around a central hub.
/// Hovering highlights a wedge, a left click or a digit key picks it, and a
/// right click or Escape cancels. It applies its own full-rect anchors.
/// </summary>
public sealed partial class EmoteWheel : Control
{
    /// <summary>The input action, bound to N by default in <see cref="EnsureInputAction"/>.</summary>
    public const string ActionName = "emote_wheel";

    /// <summary>
    /// DeadzoneRadius is smaller than InnerRadius, so a pointer between 32 and 48 px still picks a
    /// wedge even though it is over the drawn hub. Nothing limits the outer distance.
    /// </summary>
    public const float OuterRadius = 152f;
    public const float InnerRadius = 48f;
    public const float DeadzoneRadius = 32f;

    /// <summary>Arc polygon steps per wedge face.</summary>
    private const int ArcStepsPerWedge = 18;

    private static readonly Color RingFill = new(0.08f, 0.10f, 0.13f, 0.84f);
    private static readonly Color HoverFill = new(0.85f, 0.66f, 0.31f, 0.36f);
    private static readonly Color HubFill = new(0.06f, 0.08f, 0.10f, 0.92f);
    private static readonly Color BorderColor = new(0.75f, 0.78f, 0.82f, 0.35f);
    private static readonly Color AccentBorder = new(0.92f, 0.73f, 0.36f, 0.9f);
    private static readonly Color TextNormal = new(0.90f, 0.92f, 0.94f, 0.92f);
    private static readonly Color TextHover = new(1.00f, 0.94f, 0.78f, 1.00f);
    private static readonly Color TextMuted = new(0.65f, 0.68f, 0.72f, 0.82f);
    private static readonly Color TextBlocked = new(0.92f, 0.45f, 0.38f, 0.95f);

    /// <summary>Invoked with the id of the picked emote.</summary>
    public System.Action<int> OnPick { get; set; }

    /// <summary>
    /// Raised by a right click, by Escape, or by a left click inside the deadzone.
    /// </summary>
    public System.Action OnCancel { get; set; }

    /// <summary>When true, the hub shows <see cref="BlockedReason"/>.</summary>
    public bool Blocked { get; set; }
    /// <summary>
    /// Only _Draw reads Blocked and BlockedReason, where they replace the hub text and colour. The
    /// input handling here does not check them.
    /// </summary>
    public string BlockedReason { get; set; } = "Hands full";
    /// <summary>
    /// 0 means the pointer is in the deadzone. Only mouse motion updates this value.
    /// </summary>
    public int SelectedEmote { get; private set; }

    /// <summary>
    /// Adds the action only when it is missing, so repeated calls or an existing binding leave the
    /// map unchanged.
    /// </summary>
    public static void EnsureInputAction()
    {
        if (!InputMap.HasAction(ActionName))
        {
            InputMap.AddAction(ActionName, 0.2f);
            InputMap.ActionAddEvent(ActionName, new InputEventKey { Keycode = Key.N, PhysicalKeycode = Key.N });
        }
    }

    /// <summary>
    /// Returns a 1-based id, or 0 for the deadzone or when count &lt;= 0. Screen y points down, so
    /// straight up is -π/2. Adding π/2 makes up 0, and adding half a step centres wedge 1 on the
    /// top. For count 5 the step is 72°. Offset (0,-100) gives 0+36=36°, which floors to 0 and
    /// returns id 1. Offset (100,0) gives 90+36=126°, which floors to 1 and returns id 2.
    /// </summary>
    public static int PickWedge(Vector2 offset, int count, float deadzoneRadius = DeadzoneRadius)
    {
        if (count <= 0 || offset.Length() < deadzoneRadius) return 0;
        float step = Mathf.Tau / count;
        float angle = Mathf.Atan2(offset.Y, offset.X) + Mathf.Pi / 2f + step * 0.5f;
        // The raw angle can fall anywhere from -π/2 to 5π/2, so one wrap in each direction brings
        // it into [0, τ). The clamp absorbs float rounding at τ.
        if (angle < 0f) angle += Mathf.Tau;
        if (angle >= Mathf.Tau) angle -= Mathf.Tau;
        return System.Math.Clamp((int)Mathf.Floor(angle / step), 0, count - 1) + 1;
    }

    public static string DisplayLabel(int emoteId)
    {
        var name = Emotes.NameOf(emoteId);
        // Upper-cases the first character. An empty name stays empty.
        return name.Length == 0 ? string.Empty : char.ToUpperInvariant(name[0]) + name[1..];
    }

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        // With full-rect anchors and Stop, the wheel takes mouse events over its whole screen
        // area.
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.None;
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseMotion motion)
        {
            var centre = Size * 0.5f;
            var hovered = PickWedge(motion.Position - centre, Emotes.Count, DeadzoneRadius);
            // Redraws only when the hovered wedge changes, not on every motion event.
            if (hovered != SelectedEmote)
            {
                SelectedEmote = hovered;
                QueueRedraw();
            }
            AcceptEvent();
            return;
        }

        // Releases are skipped. Buttons other than left and right fall through without being
        // accepted.
        if (@event is InputEventMouseButton { Pressed: true } mouse)
        {
            if (mouse.ButtonIndex == MouseButton.Right)
            {
                AcceptEvent();
                OnCancel?.Invoke();
                return;
            }

            if (mouse.ButtonIndex == MouseButton.Left)
            {
                var centre = Size * 0.5f;
                var id = PickWedge(mouse.Position - centre, Emotes.Count, DeadzoneRadius);
                AcceptEvent();
                // A left click in the deadzone counts as a cancel.
                if (id != 0)
                    OnPick?.Invoke(id);
                else
                    OnCancel?.Invoke();
            }
            return;
        }

        // Echo false ignores auto-repeat, so holding a digit key picks only once.
        if (@event is InputEventKey { Pressed: true, Echo: false } key)
        {
            if (key.Keycode == Key.Escape)
            {
                AcceptEvent();
                OnCancel?.Invoke();
                return;
            }

            var id = key.Keycode switch
            {
                Key.Key1 => 1,
                Key.Key2 => 2,
                Key.Key3 => 3,
                Key.Key4 => 4,
                Key.Key5 => 5,
                _ => 0,
            };
            // Digits above Emotes.Count are not accepted, so the event goes on to other handlers.
            if (id >= 1 && id <= Emotes.Count)
            {
                AcceptEvent();
                OnPick?.Invoke(id);
            }
        }
    }

    public override void _Draw()
    {
        var centre = Size * 0.5f;
        int count = Emotes.Count;
        if (count <= 0) return;
        float step = Mathf.Tau / count;
        var font = ThemeDB.FallbackFont;

        for (int i = 0; i < count; i++)
        {
            int id = i + 1;
            // Uses the same top-first, clockwise layout that PickWedge assumes, so the wedge drawn
            // as highlighted is the one a click would pick.
            float mid = -Mathf.Pi / 2f + i * step;
            float start = mid - step * 0.5f;
            float end = mid + step * 0.5f;
            bool hovered = id == SelectedEmote;

            DrawWedge(centre, InnerRadius, OuterRadius, start, end, hovered ? HoverFill : RingFill);
            if (hovered)
                DrawArc(centre, OuterRadius, start, end, ArcStepsPerWedge, AccentBorder, 2.5f, true);

            // Each wedge draws only its start edge, and together these edges give every boundary.
            var edgeDir = new Vector2(Mathf.Cos(start), Mathf.Sin(start));
            DrawLine(centre + edgeDir * InnerRadius, centre + edgeDir * OuterRadius, BorderColor, 1.2f, true);

            // Stack name over its digit, centred on the wedge.
            const float labelRadius = (InnerRadius + OuterRadius) * 0.5f;
            // Labels sit halfway between the radii, which is 100 px from the centre. The digit is
            // placed below the name, offset by its own height plus 3 px.
            var labelPos = centre + new Vector2(Mathf.Cos(mid), Mathf.Sin(mid)) * labelRadius;
            string label = DisplayLabel(id);
            var labelSize = font.GetStringSize(label, HorizontalAlignment.Center, -1, 15);
            DrawString(font, labelPos + new Vector2(-labelSize.X * 0.5f, labelSize.Y * 0.25f), label,
                HorizontalAlignment.Left, -1, 15, hovered ? TextHover : TextNormal);

            string num = id.ToString();
            var numSize = font.GetStringSize(num, HorizontalAlignment.Center, -1, 11);
            DrawString(font, labelPos + new Vector2(-numSize.X * 0.5f, labelSize.Y * 0.25f + numSize.Y + 3f), num,
                HorizontalAlignment.Left, -1, 11, TextMuted);
        }

        DrawArc(centre, OuterRadius, 0f, Mathf.Tau, 64, BorderColor, 1.5f, true);
        DrawCircle(centre, InnerRadius, HubFill);
        DrawArc(centre, InnerRadius, 0f, Mathf.Tau, 48, SelectedEmote != 0 ? AccentBorder : BorderColor, 1.5f, true);

        // Blocked text takes priority, then the hovered emote's name, and otherwise "Cancel".
        string hubText = Blocked ? BlockedReason : SelectedEmote != 0 ? DisplayLabel(SelectedEmote) : "Cancel";
        var hubColor = Blocked ? TextBlocked : SelectedEmote != 0 ? TextHover : TextMuted;
        var hubSize = font.GetStringSize(hubText, HorizontalAlignment.Center, -1, 13);
        DrawString(font, centre + new Vector2(-hubSize.X * 0.5f, hubSize.Y * 0.30f), hubText,
            HorizontalAlignment.Left, -1, 13, hubColor);
    }

    private void DrawWedge(Vector2 centre, float innerR, float outerR, float startAngle, float endAngle, Color fill)
    {
        // The polygon has 38 points: 19 along the outer arc and 19 along the inner arc.
        int points = ArcStepsPerWedge + ArcStepsPerWedge + 2;
        var poly = new Vector2[points];
        for (int step = 0; step <= ArcStepsPerWedge; step++)
        {
            float t = step / (float)ArcStepsPerWedge;
            float angle = Mathf.Lerp(startAngle, endAngle, t);
            var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            poly[step] = centre + direction * outerR;
            // The inner arc is filled from the end of the array backwards. The polygon therefore
            // runs out along the outer arc and back along the inner one, forming a ring segment
            // that does not cross itself.
            poly[points - 1 - step] = centre + direction * innerR;
        }
        DrawColoredPolygon(poly, fill);
    }
}
