using System;
using System.Collections.Generic;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;
using Godot;

namespace Zalteno.Core.Client.Menus;

/// <summary>
/// A full-screen, modal menu. An optional backdrop (via <see cref="Widgets.UiKit.Backdrop"/>, whose
/// alpha and blur are per-screen) covers the whole screen, and the content floats on it as frosted
/// panels. Subclasses override <see cref="Build"/> (the content of a centered card) or
/// <see cref="BuildScreen"/> (raw access to the screen); <see cref="BuildRail"/> adds the frosted
/// left rail, <see cref="BuildContentPanel"/> and <see cref="BuildFullContent"/> add the padded
/// right host, and <see cref="BuildCard"/> opens a centered card instead.
/// Entry is a fade from zero alpha; <see cref="Dismiss"/> makes the screen inert, fades it out
/// and frees it.
/// </summary>
public abstract partial class MenuScreen : Control
{
    /// <summary>The left rail's width.</summary>
    public const float RailWidth = 420f;
    /// <summary>The right content host's pad vertically and toward the rail.</summary>
    public const int ContentSidePad = 40;
    /// <summary>The right content host's pad from the screen's far (right) edge.</summary>
    public const int ContentEdgePad = 40;
    private PanelContainer _rail;
    private VBoxContainer _railColumn;
    private Control _contentHost;
    private bool _dismissing;
    private const float FadeIn = 0.22f, FadeOut = 0.16f;

    /// <summary>Screens that built a rail and are still alive.</summary>
    private static readonly List<MenuScreen> RailScreens = [];

    /// <summary>Assemble the screen: the backdrop (if any), what the subclass builds, then the
    /// entrance.</summary>
    public override void _Ready()
    {
        // The screen covers the whole viewport and, with Stop, keeps mouse input from reaching the
        // page beneath until Dismiss switches every control to Ignore.
        UiKit.Fill(this);
        MouseFilter = MouseFilterEnum.Stop;
        // Both values at or near zero mean no backdrop node at all.
        if (BackdropAlpha > 0.001f || BackdropBlurLod > 0.001f)
            AddChild(UiKit.Backdrop(BackdropAlpha, BackdropBlurLod));
        // This must run before the rail check, because _rail is only set when the subclass calls
        // BuildRail from here.
        BuildScreen();
        var carried = false;
        if (_rail is not null)
        {
            // Free rail screens that are already on their way out
            foreach (var old in RailScreens.ToArray())
            {
                // A screen that is still fading out is freed now, which cuts its fade short.
                if (old._dismissing) { RailScreens.Remove(old); old.QueueFree(); }
                // This is set for every registered rail screen, dismissing or not, so any other
                // live rail screen counts as a carried rail.
                carried = true;
            }
            RailScreens.Add(this);
        }
        PlayEntrance(carried);
        MenuPad.Enter(this);
    }

    public override void _ExitTree()
    {
        RailScreens.Remove(this);
        MenuPad.Leave(this);
    }

    /// <summary>Pad B's cancel callback, wired by subclasses; null leaves pad B unhandled.</summary>
    protected Action PadBack { get; set; }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Once Dismiss has begun, pad B is ignored even if the callback is still set.
        if (PadBack is not null && !_dismissing && MenuPad.IsPad(@event, JoyButton.B))
        {
            // The event is marked handled before the callback runs, so nothing else receives this
            // press.
            GetViewport().SetInputAsHandled();
            PadBack();
        }
    }

    protected virtual float BackdropAlpha => 0f;
    protected virtual bool InstantEntrance => false;
    protected virtual float BackdropBlurLod => 0f;
    protected virtual int PanelWidth => 460;

    /// <summary>
    /// The default layout is one centred card of PanelWidth whose column goes to Build.
    /// </summary>
    protected virtual void BuildScreen() => Build(BuildCard(PanelWidth));
    protected virtual void Build(VBoxContainer column) { }

    /// <summary>Fade out and free. Later calls (a fast double-press) no-op. Every control is made
    /// inert before the fade runs, so the page beneath answers at once.</summary>
    public void Dismiss()
    {
        if (_dismissing) return;
        _dismissing = true;
        // Leave is also called from _ExitTree, so it runs twice for a screen dismissed inside the
        // tree.
        MenuPad.Leave(this);
        // Inertness covers this node and every descendant, so clicks and focus pass to the page
        // beneath during the fade.
        MakeInert(this);
        SetProcessInput(false);
        SetProcessUnhandledInput(false);
        // A node outside the tree has no fade to play, so it is freed at once.
        if (!IsInsideTree()) { QueueFree(); return; }
        var fade = CreateTween();
        fade.TweenProperty(this, "modulate:a", 0f, FadeOut).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.In);
        // The tween steps run in sequence, so the free happens only after the alpha reaches zero.
        fade.TweenCallback(Callable.From(QueueFree));
    }

    /// <summary>The frosted LEFT RAIL over <see cref="UiKit.Glass"/>, holding a left-aligned title,
    /// its tagline, the accent rule and a gap. Returns the rail's column for the buttons.</summary>
    protected VBoxContainer BuildRail(string title, string tagline, int titleSize = 38)
    {
        _rail = new PanelContainer { Name = "MenuRail" };
        UiKit.AnchorLeftRail(_rail, 0, RailWidth);
        _rail.AddThemeStyleboxOverride("panel", UiKit.FrostedRail(0.42f));
        AddChild(UiKit.Glass(_rail));
        _railColumn = new VBoxContainer();
        _railColumn.AddThemeConstantOverride("separation", 6);
        _rail.AddChild(_railColumn);
        _railColumn.AddChild(UiKit.ScreenTitle(title, titleSize, align: HorizontalAlignment.Left));
        _railColumn.AddChild(UiKit.Tagline(tagline, align: HorizontalAlignment.Left));
        _railColumn.AddChild(UiKit.AccentLine());
        _railColumn.AddChild(UiKit.Gap(14));
        return _railColumn;
    }

    /// <summary>The content host's full surface beside the rail, clipped, without a frosted
    /// panel.</summary>
    protected MarginContainer BuildFullContent()
    {
        var host = new MarginContainer { Name = "MenuContent", MouseFilter = MouseFilterEnum.Ignore, ClipContents = true };
        UiKit.Fill(host);
        PadContent(host);
        AddChild(host);
        _contentHost = host;
        return host;
    }

    private static void PadContent(MarginContainer host)
    {
        // With the defaults the left margin is 420 + 40 = 460, which clears the rail.
        host.AddThemeConstantOverride("margin_left", (int)RailWidth + ContentSidePad);
        host.AddThemeConstantOverride("margin_top", ContentSidePad);
        host.AddThemeConstantOverride("margin_right", ContentEdgePad);
        host.AddThemeConstantOverride("margin_bottom", ContentSidePad);
    }

    /// <summary>The content area's grouping surface: inside the padded host, a frosted panel
    /// (<see cref="UiKit.FrostedPanel"/> over <see cref="UiKit.Glass"/>) holding the heading, the
    /// description, a divider, then a scroll region. Returns the scroll region's padded content
    /// column for the caller to fill.</summary>
    protected MarginContainer BuildContentPanel(out Label heading, out Label description)
    {
        var host = new MarginContainer { Name = "MenuContent" };
        UiKit.Fill(host);
        host.MouseFilter = MouseFilterEnum.Ignore;
        PadContent(host);
        AddChild(host);
        _contentHost = host;
        var panel = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        panel.AddThemeStyleboxOverride("panel", UiKit.FrostedPanel(0.42f));
        host.AddChild(UiKit.Glass(panel));
        var column = new VBoxContainer();
        column.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        column.SizeFlagsVertical = SizeFlags.ExpandFill;
        column.AddThemeConstantOverride("separation", 14);
        panel.AddChild(column);
        var titleStack = new VBoxContainer();
        titleStack.AddThemeConstantOverride("separation", 3);
        column.AddChild(titleStack);
        // The heading and description start empty; the caller fills them through the out
        // parameters.
        heading = UiKit.ScreenTitle(string.Empty, 22, UiKit.Ink, new Color(0f, 0f, 0f, 0f));
        titleStack.AddChild(heading);
        description = UiKit.Tagline(string.Empty);
        titleStack.AddChild(description);
        titleStack.AddChild(new ColorRect { CustomMinimumSize = new Vector2(0, 1), Color = UiKit.BorderSubtle });
        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 0),
        };
        column.AddChild(scroll);
        var body = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        body.AddThemeConstantOverride("margin_left", 6);
        body.AddThemeConstantOverride("margin_right", 12);
        body.AddThemeConstantOverride("margin_top", 10);
        body.AddThemeConstantOverride("margin_bottom", 10);
        scroll.AddChild(body);
        // Keep the body as wide as the scroll region, less its pads
        scroll.Resized += () =>
        {
            // The guard stops the handler from touching the body after it has been freed while the
            // scroll still emits.
            if (IsInstanceValid(body))
                body.CustomMinimumSize = new Vector2(Mathf.Max(0, scroll.Size.X - 24f), 0);
        };
        return body;
    }

    /// <summary>A frosted card over <see cref="UiKit.Glass"/>, centered on the screen with a fixed
    /// width.</summary>
    protected VBoxContainer BuildCard(int width = 460, StyleBoxFlat style = null)
    {
        var center = UiKit.Fill(new CenterContainer());
        center.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(center);
        var panel = new PanelContainer { Name = "MenuCard", CustomMinimumSize = new Vector2(width, 0) };
        // A caller-supplied style is changed in place, because its content margins are overwritten
        // here.
        var plate = style ?? UiKit.FrostedPanel(0.46f);
        plate.ContentMarginLeft = 34;
        plate.ContentMarginRight = 34;
        plate.ContentMarginTop = 28;
        plate.ContentMarginBottom = 30;
        panel.AddThemeStyleboxOverride("panel", plate);
        center.AddChild(UiKit.Glass(panel));
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 8);
        panel.AddChild(column);
        return column;
    }

    /// <summary>Fades the screen in from zero alpha. With a carried rail, every child but the rail
    /// fades instead, plus the rail's column. The content host, if any, slides in from the
    /// right.</summary>
    private void PlayEntrance(bool railCarried)
    {
        // An instant entrance skips both the fade and the content slide.
        if (InstantEntrance) { Modulate = new Color(1, 1, 1, 1); return; }
        if (!railCarried)
        {
            Modulate = new Color(1, 1, 1, 0);
            FadeTo(this, 1, FadeIn);
        }
        else
        {
            // When a rail is carried, the screen itself stays opaque so the rail stays in place,
            // and only the other children fade.
            foreach (Node child in GetChildren())
                if (child is CanvasItem item && !ReferenceEquals(item, _rail))
                {
                    item.Modulate = new Color(1, 1, 1, 0);
                    FadeTo(item, 1, FadeIn);
                }
            _railColumn.Modulate = new Color(1, 1, 1, 0);
            FadeTo(_railColumn, 1, FadeIn);
        }
        if (_contentHost is not null)
        {
            // Both offsets move by 28, so the host starts 28 px to the right at its full width.
            _contentHost.OffsetLeft = 28;
            _contentHost.OffsetRight = 28;
            // The two offsets tween in parallel over 0.3 s so the host slides without stretching.
            var sweep = CreateTween().SetParallel();
            sweep.TweenProperty(_contentHost, "offset_left", 0f, 0.3).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
            sweep.TweenProperty(_contentHost, "offset_right", 0f, 0.3).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        }
    }

    private void FadeTo(CanvasItem item, float alpha, float seconds) =>
        CreateTween().TweenProperty(item, "modulate:a", alpha, seconds).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);

    /// <summary>Releases focus and strips mouse filter and focusability from the node and every
    /// control beneath it.</summary>
    private static void MakeInert(Node node)
    {
        if (node is Control control)
        {
            // Focus is released before FocusMode is set to None, so the control no longer holds
            // focus.
            if (control.HasFocus()) control.ReleaseFocus();
            control.MouseFilter = MouseFilterEnum.Ignore;
            control.FocusMode = FocusModeEnum.None;
        }
        foreach (var child in node.GetChildren())
            MakeInert(child);
    }
}
