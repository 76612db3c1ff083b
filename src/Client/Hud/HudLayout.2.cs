using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// Places the HUD. Each zone takes a stack of members, laid out along the zone's edge
/// in their declared order. The log sits on the right, between the top right and
/// bottom right stacks.
/// </summary>
public sealed partial class HudLayout : Node
{
    private readonly Dictionary<Zone, List<Member>> _stacks = new();
    private readonly Dictionary<Zone, float> _reach = new();

    /// <summary>The log, placed between the right-hand stacks.</summary>
    private Control _log;
    private Func<Vector2> _logWanted;

    /// <summary>
    /// Its input line, placed beneath it. The log takes whatever room is left above.
    /// </summary>
    private Control _logInput;

    /// <summary>
    /// Mirrors <see cref="GameSettings.HudSafeArea"/>, refreshed whenever the settings change.
    /// </summary>
    private bool _safeArea;

    /// <summary>
    /// The control whose size sets where the edges fall.
    /// </summary>
    public required Control Host { get; init; }

    /// <summary>
    /// How far from its edge a zone's stack reached at the last arrangement.
    /// </summary>
    public float Reach(Zone zone) => _reach[zone];

    public const float Margin = 16f;

    /// <summary>
    /// The starting margin of <see cref="Zone.TopRight"/> and <see cref="Zone.TopLeft"/>.
    /// </summary>
    public const float TopMargin = 14f;

    /// <summary>Between consecutive members of a zone's stack.</summary>
    public const float Gap = 10f;

    /// <summary>
    /// Between the log and its input line.
    /// </summary>
    private const float InputGap = 4f;

    /// <summary>
    /// Zones get no stacks until Add, and no log until SetLog.
    /// </summary>
    public HudLayout()
    {
        Name = "HudLayout";

        // Runs after the controls it places, so their sizes are current.
        ProcessPriority = 1000;

        // Every zone gets an empty stack and a starting reach, so indexing by zone never misses.
        foreach (Zone zone in Enum.GetValues<Zone>())
        {
            _stacks[zone] = new();
            _reach[zone] = Margin;
        }
    }

    public override void _Ready()
    {
        // Unsubscribed in _ExitTree so the static event does not keep this node alive.
        GameSettings.OnSettingsChanged += ReadSettings;
        ReadSettings();
    }

    public override void _ExitTree()
    {
        GameSettings.OnSettingsChanged -= ReadSettings;
    }

    private void ReadSettings() => _safeArea = GameSettings.HudSafeArea;

    public void Add(
        Zone zone,
        Control control,
        int order,
        Sizing sizing = Sizing.Content,
        float after = 0f,
        Func<Vector2> measure = null
    )
    {
        var stack = _stacks[zone];
        // Adding a control already in the zone replaces its entry, so a control has at most one
        // member per zone. A control added to two zones is placed by both, and the zone laid out
        // later wins.
        stack.RemoveAll(m => m.Control == control);
        stack.Add(new Member(control, order, sizing, after, measure));
        // List.Sort is not stable, so members with equal order may swap places between calls.
        stack.Sort((a, b) => a.Order.CompareTo(b.Order));
    }

    public void SetLog(Control log, Func<Vector2> wanted, Control input)
    {
        _log = log;
        _logWanted = wanted;
        _logInput = input;
        // The log grows upward when its content outgrows its rect.
        log.GrowVertical = GrowDirection.Begin;
    }

    public override void _Process(double delta) => Arrange();

    public void Arrange()
    {
        var screen = Host.Size;

        // Not laid out yet.
        if (screen.X <= 0 || screen.Y <= 0)
            return;

        // With the safe area on, the sides move in far enough to leave a 16:9 area
        // in the middle of a wider surface.
        var inset = _safeArea ? Mathf.Max(0f, (screen.X - screen.Y * 16f / 9f) * 0.5f) : 0f;

        // Every zone is laid out before the log, which reads the right-hand reaches from this same
        // frame.
        foreach (var (zone, stack) in _stacks)
            _reach[zone] = Lay(zone, stack, inset);

        PlaceLog(screen, inset);
    }

    private static float Lay(Zone zone, List<Member> stack, float inset)
    {
        var top = zone is Zone.TopLeft or Zone.TopRight;
        var along = top ? TopMargin : Margin;
        var side = Margin + inset;

        // Members whose control has been freed leave the stack.
        var placed = false;
        // Walks backwards so RemoveAt does not shift members still to be checked.
        for (var i = stack.Count - 1; i >= 0; i--)
        {
            if (IsInstanceValid(stack[i].Control))
                continue;
            stack.RemoveAt(i);
        }

        foreach (var member in stack)
        {
            var control = member.Control;
            if (!control.IsVisibleInTree())
                continue;

            // Members with no height take no slot.
            var size = SizeOf(member);
            if (size.Y < 0.5f)
                continue;

            Place(control, zone, side, along, size);
            along += size.Y + member.After + Gap;
            placed = true;
        }

        // The trailing gap after the last placed member is taken back, so reach ends at that
        // member's far edge plus its After. With nothing placed, reach is the starting margin.
        return placed ? along - Gap : (top ? TopMargin : Margin);
    }

    private static Vector2 SizeOf(Member member)
    {
        // A measure callback overrides both sizing modes.
        if (member.Measure is { } measure)
            return measure();

        var minimum = member.Control.GetCombinedMinimumSize();
        if (member.Sizing == Sizing.Content)
            return minimum;

        // Declared sizing keeps the control's own size, grown to its minimum on
        // each axis.
        var declared = member.Control.Size;
        return new Vector2(Mathf.Max(declared.X, minimum.X), Mathf.Max(declared.Y, minimum.Y));
    }

    private static void Place(Control control, Zone zone, float side, float along, Vector2 size)
    {
        var (ax, ay) = zone switch
        {
            Zone.TopLeft => (0f, 0f),
            Zone.TopRight => (1f, 0f),
            Zone.BottomLeft => (0f, 1f),
            Zone.BottomRight => (1f, 1f),
            _ => (0.5f, 1f),
        };

        // Right zones put the control's right edge side in from the edge. BottomCentre ignores
        // side and the safe-area inset and centres on the middle.
        var left = zone switch
        {
            Zone.TopLeft or Zone.BottomLeft => side,
            Zone.TopRight or Zone.BottomRight => -side - size.X,
            _ => -size.X * 0.5f,
        };

        // Bottom zones anchor at the bottom edge, so offsets are negative: a member 40 tall at
        // along 16 spans -56 to -16.
        var top = ay == 0f ? along : -along - size.Y;
        SetRect(control, ax, ay, left, top, size);
    }

    private void PlaceLog(Vector2 screen, float inset)
    {
        if (_log is null || !IsInstanceValid(_log))
        {
            // The log has been freed; drop the reference.
            _log = null;
            return;
        }

        // The size the log wants, from its owner when given, else its current size.
        var size = _logWanted?.Invoke() ?? _log.Size;

        // Right-anchored, a margin in from the edge.
        var right = -Margin - inset;

        // Between the top right stack and the bottom right stack.
        var top = _reach[Zone.TopRight] + Gap;
        // Reach is measured from the bottom edge, so it is converted to a y from the top. E.g.
        // screen 1080, reach 200 gives 1080 - 200 - 10 = 870.
        var bottom = screen.Y - _reach[Zone.BottomRight] - Gap;

        // The log ends a little below the middle of the screen at most, and never
        // inside the bottom right stack.
        var ceiling = Mathf.Min(screen.Y * 0.5f + 100, bottom);

        // The input line sits at that foot and the log ends above it.
        if (_logInput is { } input && IsInstanceValid(input) && input.IsVisibleInTree())
        {
            // Takes the larger of the current and minimum height, so the input line never shrinks
            // below its content.
            var inputHeight = Mathf.Max(input.Size.Y, input.GetCombinedMinimumSize().Y);
            // Both log and input anchor at the top right (1, 0), so vertical offsets are absolute
            // y values from the top of the host.
            SetRect(input, 1f, 0f, right - size.X, ceiling - inputHeight, new Vector2(size.X, inputHeight));
            ceiling -= inputHeight + InputGap;
        }

        // The clamp to zero keeps the height non-negative when the stacks leave no room; the log
        // is never taller than it wants. E.g. top 120, ceiling 400, wanted 500 gives 280.
        var height = Mathf.Clamp(ceiling - top, 0, size.Y);
        SetRect(_log, 1f, 0f, right - size.X, ceiling - height, new Vector2(size.X, height));
    }

    private static void SetRect(Control control, float ax, float ay, float left, float top, Vector2 size)
    {
        // Anchors first, and no-op when unchanged.
        if (control.AnchorLeft != ax)
            control.AnchorLeft = ax;
        if (control.AnchorRight != ax)
            control.AnchorRight = ax;
        if (control.AnchorTop != ay)
            control.AnchorTop = ay;
        if (control.AnchorBottom != ay)
            control.AnchorBottom = ay;

        var right = left + size.X;
        var bottom = top + size.Y;

        // Assigned only when they differ, because every assignment marks the control
        // dirty and _process runs this loop every frame.
        if (!Mathf.IsEqualApprox(control.OffsetLeft, left))
            control.OffsetLeft = left;
        if (!Mathf.IsEqualApprox(control.OffsetRight, right))
            control.OffsetRight = right;
        if (!Mathf.IsEqualApprox(control.OffsetTop, top))
            control.OffsetTop = top;
        if (!Mathf.IsEqualApprox(control.OffsetBottom, bottom))
            control.OffsetBottom = bottom;
    }

    private sealed record Member(Control Control, int Order, Sizing Sizing, float After, Func<Vector2> Measure);

    public enum Sizing
    {
        Declared = 0,
        Content = 1,
    }

    public enum Zone
    {
        TopLeft = 0,
        TopRight = 1,
        BottomLeft = 2,
        BottomRight = 3,
        BottomCentre = 4,
    }
}
