using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// Places the in-game HUD. Every panel says where it wants to live and how much room it needs; the arithmetic of that placing lives here,
/// once, rather than being repeated in every panel that wants a corner.
///
/// A panel here <b>is</b> told what to be. It is anchored to the corner it names, its height is recomputed from its content every frame,
/// and it is asked where it wants to be once, at registration.
///
/// - <see cref="Sizing.Content"/>: the panel needs what it asks for and no more. <see cref="Sizing.Declared"/>: whatever it asks for is a floor, and
///   its own size is kept where that is larger.
/// - The top zones stack downwards from their corner; the bottom zones, <see cref="Zone.BottomCentre"/> included, stack upwards from the floor.
/// - A panel that is hidden or measures no height takes no room in its column.
/// </summary>
public sealed partial class HudLayout : Node
{
    /// <summary>
    /// Inset between a panel and the screen edge that owns its anchor, and the width a panel keeps clear of that edge. The log shares the
    /// same margin on the right.
    /// </summary>
    public const float Margin = 16f;

    /// <summary>Room above the top edge.</summary>
    public const float TopMargin = 14f;

    /// <summary>Between two panels in the same column.</summary>
    public const float Gap = 10f;

    /// <summary>Between the log's bottom edge and the input line underneath it.</summary>
    private const float InputGap = 4f;

    private Control? _log;
    private Func<Vector2>? _logWanted;
    private Control? _logInput;
    private bool _safeArea;

    /// <summary>Whose space the panels are laid into, normally the HUD root. Set before <see cref="Node._Ready"/>.</summary>
    public required Control Host { get; init; }

    private readonly Dictionary<Zone, List<Member>> _stacks = new();
    private readonly Dictionary<Zone, float> _reach = new();

    public HudLayout()
    {
        Name = nameof(HudLayout);

        // After everything that might change a size has made its changes, so a panel is placed into the screen it will actually occupy.
        ProcessPriority = 1000;

        // Every zone gets a stack and a reach here, so indexing by any Zone in Add, Reach and
        // Arrange cannot miss.
        foreach (var zone in Enum.GetValues<Zone>())
        {
            _stacks[zone] = [];
            // Until the first pass with a sized host, Reach reports Margin for every zone, the top
            // ones included.
            _reach[zone] = Margin;
        }
    }

    public override void _Ready()
    {
        GameSettings.OnSettingsChanged += ReadSettings;
        // Read once now so the setting applies from the first frame, not only after a change.
        ReadSettings();
    }

    public override void _ExitTree()
    {
        GameSettings.OnSettingsChanged -= ReadSettings;
    }

    private void ReadSettings()
    {
        _safeArea = GameSettings.HudSafeArea;
    }

    /// <summary>
    /// Hand a panel to the shelf. It is positioned every frame from now on, so nothing else may set where it is or how big it is.
    /// </summary>
    /// <param name="zone">The corner this panel lives in.</param>
    /// <param name="control">The panel.</param>
    /// <param name="order">Its place within the zone; lower comes first.</param>
    /// <param name="sizing">How its size is worked out when <paramref name="measure"/> is not given.</param>
    /// <param name="after">Room below it before whatever comes next in the same column, beyond the shelf's own gap between panels.</param>
    /// <param name="measure">How much room the panel asks for, if it already knows it. Otherwise it is measured from
    /// <see cref="Control.GetCombinedMinimumSize"/>.</param>
    public void Add(
        Zone zone,
        Control control,
        int order,
        Sizing sizing = Sizing.Content,
        float after = 0,
        Func<Vector2>? measure = null)
    {
        var stack = _stacks[zone];

        // Registering the same control again in this zone replaces its entry rather than adding a
        // second one.
        stack.RemoveAll(m => m.Control == control);
        // List.Sort is not stable, so panels sharing an order have no fixed order between them.
        stack.Add(new(control, order, sizing, after, measure));

        // Ordered by the place each panel asked for.
        stack.Sort((a, b) => a.Order.CompareTo(b.Order));
    }

    /// <summary>
    /// The log is not in the shelf: it is placed along the right-hand edge, between whatever the top-right and bottom-right corners hold,
    /// with its input line underneath it, so it is told that separately.
    /// </summary>
    public void SetLog(Control log, Func<Vector2> wanted, Control input)
    {
        _log = log;
        _logWanted = wanted;
        _logInput = input;

        // It grows upwards and is placed above the shelf's own reach each frame.
        log.GrowVertical = Control.GrowDirection.Begin;
    }

    /// <summary>
    /// How far into the screen this corner's shelf reaches, including its own inset, which is what a caller reads when it needs to say how
    /// much of something else it has kept clear of a corner. Only as old as the last layout pass, which is the last frame.
    /// </summary>
    public float Reach(Zone zone) => _reach[zone];

    public override void _Process(double delta) => Arrange();

    /// <summary>
    /// Work out where every panel goes this frame.
    /// </summary>
    public void Arrange()
    {
        var screen = Host.Size;
        // While the host has no size, every zone's reach keeps its previous value.
        if (screen.X <= 0 || screen.Y <= 0)
        {
            // Not given a size yet, so there is nothing meaningful to place anything at.
            return;
        }

        // How far the corners are pulled in from the screen's edge: with the safe area on, panels are kept inside a centred 16:9 area.
        var inset = (float)(_safeArea ? Mathf.Max(0, (screen.X - screen.Y * 16.0 / 9.0) * 0.5) : 0);

        foreach (var (zone, stack) in _stacks)
        {
            _reach[zone] = Lay(zone, stack, inset);
        }

        // After every zone is laid, so the log reads this frame's reach of the right-hand corners.
        PlaceLog(screen, inset);
    }

    private static float Lay(Zone zone, List<Member> stack, float inset)
    {
        var top = zone is Zone.TopLeft or Zone.TopRight;
        var margin = top ? TopMargin : Margin;
        // Only the side edge is pulled in. For example, a 2560×1080 screen with the safe area on
        // has inset = (2560 − 1080·16/9)/2 = 320, so its panels sit 336 from their side. A screen
        // 16:9 or narrower gets inset 0.
        var side = Margin + inset;
        var anyVisible = false;

        // Backwards, so that RemoveAt does not skip the entry after a removed one. A freed panel
        // is only dropped here.
        for (var i = stack.Count - 1; i >= 0; i -= 1)
        {
            if (!GodotObject.IsInstanceValid(stack[i].Control))
            {
                stack.RemoveAt(i);
            }
        }

        foreach (var member in stack)
        {
            var control = member.Control;

            // One that is not showing takes no room.
            if (!control.IsVisibleInTree())
            {
                continue;
            }

            var size = SizeOf(member);

            // And one that has nothing in it takes no height either.
            if (size.Y < 0.5f)
            {
                continue;
            }

            Place(control, zone, side, margin, size);
            // Cursor for the next panel. For example, a top zone has panels 40 and 30 high, with
            // After 0. The first goes at 14 and the second at 14 + 40 + 10 = 64. The zone's reach
            // is then 64 + 30 + 10 − 10 = 94, with the trailing gap taken off.
            margin += (float)(size.Y + member.After + Gap);
            anyVisible = true;
        }

        // An empty corner reaches only as far as its margin.
        return !anyVisible ? (zone is Zone.BottomCentre ? Margin : MarginOf(zone)) : margin - Gap;

        static float MarginOf(Zone zone) => zone is Zone.TopLeft or Zone.TopRight ? TopMargin : Margin;
    }

    private static Vector2 SizeOf(Member member)
    {
        // A measurement of what a panel holds, where it owns one.
        if (member.Measure != null)
        {
            // A measure is used as it is; Sizing is not consulted for it.
            return member.Measure();
        }

        // Otherwise its minimum size; a declared panel keeps its own size where that is larger.
        var floor = member.Control.GetCombinedMinimumSize();

        if (member.Sizing == Sizing.Content)
        {
            return floor;
        }

        // This shelf writes the panel's size every frame, so Size here is what it was given last
        // frame; a Declared panel whose content shrinks keeps that larger size.
        var declared = member.Control.Size;
        return new Vector2(Mathf.Max(declared.X, floor.X), Mathf.Max(declared.Y, floor.Y));
    }

    private static void Place(Control control, Zone zone, float side, float along, Vector2 size)
    {
        // Any zone not listed, BottomCentre included, is anchored at the bottom centre.
        var (ax, ay) = zone switch
        {
            Zone.TopLeft => (0f, 0f),
            Zone.TopRight => (1f, 0f),
            Zone.BottomLeft => (0f, 1f),
            Zone.BottomRight => (1f, 1f),
            _ => (0.5f, 1f),
        };

        // The offsets are measured from the anchor, so a right-hand panel is anchored at 1 and pulled in by its margin and width.
        var left = zone switch
        {
            Zone.TopLeft or Zone.BottomLeft => side,
            Zone.TopRight or Zone.BottomRight => (float)(-side - size.X),

            // A footer is centred, so its offsets are from the centre.
            _ => (float)(-size.X * 0.5f),
        };

        // Bottom-anchored panels stack upwards from the floor rather than down from the top.
        var top = (float)(ay == 0 ? along : -along - size.Y);

        // For a bottom zone, along 16 and height 40 give offsets −56 to −16 from the floor.
        SetRect(control, ax, ay, left, top, size);
    }

    private void PlaceLog(Vector2 screen, float inset)
    {
        if (_log is null || !GodotObject.IsInstanceValid(_log))
        {
            // A freed log is forgotten, so later frames return here at once until SetLog is called
            // again.
            _log = null;
            return;
        }

        var size = _logWanted?.Invoke() ?? _log.Size;
        var left = -Margin - inset;

        // The reach, not the zone, of the two right-hand corners: the log keeps clear of whatever they hold.
        var top = _reach[Zone.TopRight] + Gap;
        // For example, take a 1080-high screen with both right corners empty. Then top = 14 + 10 =
        // 24 and bottom = 1080 − 16 − 10 = 1054, so the log's space ends at min(640, 1054) = 640.
        var bottom = screen.Y - _reach[Zone.BottomRight] - Gap;

        // No lower than half the screen plus a little, and never into the bottom-right corner's panels.
        var ceiling = (float)Mathf.Min(screen.Y * 0.5 + 100, bottom);

        // The input line sits at the bottom of that space, and the log above it.
        if (_logInput is { } input && GodotObject.IsInstanceValid(input) && input.IsVisibleInTree())
        {
            var inputHeight = (float)Mathf.Max(input.Size.Y, input.GetCombinedMinimumSize().Y);

            // The input line takes the log's width and is anchored top-right like the log, with
            // its bottom at the ceiling.
            SetRect(input, 1, 0, (float)(left - size.X), ceiling - inputHeight, new(size.X, inputHeight));

            ceiling -= inputHeight + InputGap;
        }

        // Never negative: where the corners leave no room, the log gets zero height. Never taller
        // than it asks for either, in which case its bottom stays at the ceiling and the room
        // above is left empty.
        var height = (float)Mathf.Clamp(ceiling - top, 0, size.Y);

        SetRect(_log, 1, 0, (float)(left - size.X), ceiling - height, new(size.X, height));
    }

    private static void SetRect(Control control, float ax, float ay, float left, float top, Vector2 size)
    {
        // Anchors before offsets: an offset is read relative to its anchor.
        if (control.AnchorLeft != ax)
        {
            // An exact comparison is enough for anchors: only 0, 0.5 and 1 are ever written.
            control.AnchorLeft = ax;
        }

        if (control.AnchorRight != ax)
        {
            control.AnchorRight = ax;
        }

        if (control.AnchorTop != ay)
        {
            control.AnchorTop = ay;
        }

        if (control.AnchorBottom != ay)
        {
            control.AnchorBottom = ay;
        }

        var right = (float)(left + size.X);
        var bottom = (float)(top + size.Y);

        // Only where they have moved: writing an unchanged offset every frame is what tells the layout there is a layout pass to do.
        if (!Mathf.IsEqualApprox(control.OffsetLeft, left))
        {
            control.OffsetLeft = left;
        }

        if (!Mathf.IsEqualApprox(control.OffsetRight, right))
        {
            control.OffsetRight = right;
        }

        if (!Mathf.IsEqualApprox(control.OffsetTop, top))
        {
            control.OffsetTop = top;
        }

        if (!Mathf.IsEqualApprox(control.OffsetBottom, bottom))
        {
            control.OffsetBottom = bottom;
        }
    }

    private sealed record Member(Control Control, int Order, Sizing Sizing, float After, Func<Vector2>? Measure);

    public enum Sizing
    {
        /// <summary>A floor: the panel keeps its own size where that is larger than its content's minimum.</summary>
        Declared,

        /// <summary>What it needs and no more.</summary>
        Content,
    }

    public enum Zone
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,

        /// <summary>Centred on the bottom edge.</summary>
        BottomCentre,
    }
}
