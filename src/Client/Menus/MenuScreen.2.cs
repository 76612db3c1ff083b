/*
 * Base class for menu screens: `_Ready` adds an optional backdrop, then calls the `BuildScreen`
 * hook, whose default builds a centred card and hands its column to `Build`. Subclasses can
 * instead use the rail and content builders. A screen that builds a left rail registers in a
 * static list, so a later rail screen fades in only its contents while any screen still dismissing
 * is freed at once. `Dismiss` makes the screen inert, fades it out and frees it. Builders must run
 * inside `BuildScreen` so `_Ready` sees `_rail` and `_contentHost` before the entrance plays.
 */
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Client.Widgets;
namespace Zalteno.Core.Client.Menus
{
    public abstract partial class MenuScreen : Control
    {
        public const float RailWidth = 420.0f;
        private const float FadeIn = 0.22f;
        private const float FadeOut = 0.16f;
        /// <summary>
        /// Live screens that built a rail, in arrival order. A screen joins in `_Ready` and leaves
        /// in `_ExitTree` or when a newer rail screen frees it mid-dismiss.
        /// </summary>
        private static readonly List<MenuScreen> RailScreens = new List<MenuScreen>();
        private PanelContainer _rail;
        private VBoxContainer _railColumn;
        /// <summary>
        /// Outer host of the content area, set by whichever content builder ran last.
        /// `PlayEntrance` slides it in; it stays null for card-only screens, so they get no slide.
        /// </summary>
        private Control _contentHost;
        /// <summary>
        /// Set once by `Dismiss`. It makes repeat calls no-ops and lets a newer rail screen find
        /// screens that are still fading out.
        /// </summary>
        private bool _dismissing;
        public override void _Ready()
        {
            UiKit.Fill(this);
            MouseFilter = MouseFilterEnum.Stop;
            // With both values at their default of zero, no backdrop node is added at all.
            if (BackdropAlpha > 0.001f || BackdropBlurLod > 0.001f)
                AddChild(UiKit.Backdrop(BackdropAlpha, BackdropBlurLod));
            BuildScreen();
            bool railCarried = false;
            // `_rail` is non-null only if `BuildScreen` called `BuildRail`, so card-only screens
            // never enter the registry.
            if (_rail != null)
            {
                // Iterates a copy because entries are removed inside the loop. Any existing entry
                // sets `railCarried`, whether or not it is dismissing.
                foreach (MenuScreen other in RailScreens.ToArray())
                {
                    if (other._dismissing)
                    {
                        // A dismissing screen is dropped and queued for freeing now, cutting its
                        // fade short so two rails are not drawn on top of each other.
                        RailScreens.Remove(other);
                        other.QueueFree();
                    }
                    railCarried = true;
                }
                RailScreens.Add(this);
            }
            PlayEntrance(railCarried);
        }
        public override void _ExitTree() => RailScreens.Remove(this);
        protected virtual float BackdropAlpha => 0f;
        protected virtual bool InstantEntrance => false;
        protected virtual float BackdropBlurLod => 0f;
        protected virtual int PanelWidth => 460;
        /// <summary>
        /// Default layout is a single card `PanelWidth` pixels wide. Subclasses that want a rail or
        /// content panel override this instead of `Build`.
        /// </summary>
        protected virtual void BuildScreen() => Build(BuildCard(PanelWidth));
        protected virtual void Build(VBoxContainer column) { }
        /// <summary>
        /// Safe to call more than once. Input is cut before the fade starts, so the fading screen
        /// cannot take clicks or keep focus.
        /// </summary>
        public void Dismiss()
        {
            if (_dismissing) return;
            _dismissing = true;
            MakeInert(this);
            SetProcessInput(false);
            SetProcessUnhandledInput(false);
            // Outside the tree a tween cannot run, so the node is freed immediately.
            if (!IsInsideTree())
            {
                QueueFree();
                return;
            }
            // Alpha goes to zero over `FadeOut` seconds with an ease-in, then the callback frees
            // the node once the fade ends.
            var tween = CreateTween();
            tween.TweenProperty(this, "modulate:a", 0f, FadeOut)
                .SetTrans(Tween.TransitionType.Cubic)
                .SetEase(Tween.EaseType.In);
            tween.TweenCallback(Callable.From(QueueFree));
        }
        /// <summary>
        /// Builds the left rail (`RailWidth` wide) with title, tagline, accent line and a 14-pixel
        /// gap. It returns the rail column so the caller can append its own items below.
        /// </summary>
        protected VBoxContainer BuildRail(string title, string tagline, int titleSize = 38)
        {
            _rail = new PanelContainer { Name = "MenuRail" };
            UiKit.AnchorLeftRail(_rail, 0f, RailWidth);
            _rail.AddThemeStyleboxOverride("panel", UiKit.FrostedRail(0.42f, 1, 0));
            AddChild(UiKit.Glass(_rail));
            _railColumn = new VBoxContainer();
            _railColumn.AddThemeConstantOverride("separation", 6);
            _rail.AddChild(_railColumn);
            _railColumn.AddChild(UiKit.ScreenTitle(title, titleSize));
            _railColumn.AddChild(UiKit.Tagline(tagline));
            _railColumn.AddChild(UiKit.AccentLine(220f));
            _railColumn.AddChild(UiKit.Gap(14));
            return _railColumn;
        }
        /// <summary>
        /// Fills the area right of the rail with a framed panel: a header, a 1-pixel divider, and a
        /// scrolling body. The heading and description labels start empty and are handed back for
        /// the caller to fill in. The returned margin container sits inside the scroll container.
        /// </summary>
        protected MarginContainer BuildContentPanel(out Label heading, out Label description)
        {
            var host = new MarginContainer { Name = "MenuContent" };
            UiKit.Fill(host);
            host.MouseFilter = MouseFilterEnum.Ignore;
            // 460 is the 420-pixel rail plus a 40-pixel gutter.
            host.AddThemeConstantOverride("margin_left", 460);
            host.AddThemeConstantOverride("margin_top", 48);
            host.AddThemeConstantOverride("margin_right", 64);
            host.AddThemeConstantOverride("margin_bottom", 48);
            AddChild(host);
            _contentHost = host;
            var panel = new PanelContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ExpandFill
            };
            panel.AddThemeStyleboxOverride("panel", UiKit.FrostedPanel(0.42f, 8));
            host.AddChild(UiKit.Glass(panel));
            var column = new VBoxContainer();
            column.AddThemeConstantOverride("separation", 14);
            panel.AddChild(column);
            var header = new VBoxContainer();
            header.AddThemeConstantOverride("separation", 3);
            column.AddChild(header);
            heading = UiKit.ScreenTitle(string.Empty, 22, UiKit.Ink, new Color(0f, 0f, 0f, 0f));
            header.AddChild(heading);
            description = UiKit.Tagline(string.Empty);
            header.AddChild(description);
            header.AddChild(new ColorRect
            {
                CustomMinimumSize = new Vector2(0f, 1f),
                Color = UiKit.BorderSubtle
            });
            var scroll = new ScrollContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ExpandFill
            };
            column.AddChild(scroll);
            var content = new MarginContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ExpandFill
            };
            content.AddThemeConstantOverride("margin_left", 6);
            content.AddThemeConstantOverride("margin_right", 12);
            content.AddThemeConstantOverride("margin_top", 10);
            content.AddThemeConstantOverride("margin_bottom", 10);
            scroll.AddChild(content);
            return content;
        }
        /// <summary>
        /// Left margin 444 is `RailWidth` plus 24, matching the 24-pixel right margin. The returned
        /// container centres whatever the caller adds.
        /// </summary>
        protected CenterContainer BuildCenteredContent()
        {
            var host = new MarginContainer { Name = "MenuContent" };
            UiKit.Fill(host);
            host.MouseFilter = MouseFilterEnum.Ignore;
            host.AddThemeConstantOverride("margin_left", 444);
            host.AddThemeConstantOverride("margin_top", 32);
            host.AddThemeConstantOverride("margin_right", 24);
            host.AddThemeConstantOverride("margin_bottom", 32);
            AddChild(host);
            _contentHost = host;
            var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
            host.AddChild(center);
            return center;
        }
        protected VBoxContainer BuildFilledContent(float maxWidth)
        {
            var host = new MarginContainer { Name = "MenuContent" };
            UiKit.Fill(host);
            host.MouseFilter = MouseFilterEnum.Ignore;
            host.AddThemeConstantOverride("margin_left", 444);
            host.AddThemeConstantOverride("margin_top", 32);
            host.AddThemeConstantOverride("margin_right", 24);
            host.AddThemeConstantOverride("margin_bottom", 32);
            AddChild(host);
            _contentHost = host;
            var row = new HBoxContainer
            {
                Alignment = BoxContainer.AlignmentMode.Center,
                MouseFilter = MouseFilterEnum.Ignore
            };
            host.AddChild(row);
            var column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            column.AddThemeConstantOverride("separation", 14);
            row.AddChild(column);
            // Column width is `maxWidth` capped at the viewport width minus the rail and both
            // 24-pixel margins. For example, at 1920 wide: 1920-420-48=1452, so a `maxWidth` of
            // 900 wins. At 1280 wide the cap is 812.
            void Measure() => column.CustomMinimumSize = new Vector2(
                Mathf.Min(maxWidth, GetViewportRect().Size.X - RailWidth - 48f), 0f);
            // Recomputed whenever the host resizes, so the column follows window changes.
            host.Resized += Measure;
            Measure();
            return column;
        }
        protected VBoxContainer BuildCard(int width = 460, StyleBoxFlat style = null)
        {
            var centerer = UiKit.Fill(new CenterContainer());
            centerer.MouseFilter = MouseFilterEnum.Ignore;
            AddChild(centerer);
            var card = new PanelContainer
            {
                Name = "MenuCard",
                CustomMinimumSize = new Vector2(width, 0f)
            };
            // The content margins below are written onto whatever style is passed in, so that
            // object keeps them afterwards.
            var skin = style ?? UiKit.FrostedPanel(0.46f, 8);
            skin.ContentMarginLeft = 34;
            skin.ContentMarginRight = 34;
            skin.ContentMarginTop = 28;
            skin.ContentMarginBottom = 30;
            card.AddThemeStyleboxOverride("panel", skin);
            centerer.AddChild(UiKit.Glass(card));
            var column = new VBoxContainer();
            column.AddThemeConstantOverride("separation", 8);
            card.AddChild(column);
            return column;
        }
        /// <summary>
        /// `InstantEntrance` shows the screen at full opacity with no fade and no content slide.
        /// </summary>
        private void PlayEntrance(bool railCarried)
        {
            if (InstantEntrance)
            {
                Modulate = new Color(1f, 1f, 1f, 1f);
                return;
            }
            if (!railCarried)
            {
                Modulate = new Color(1f, 1f, 1f, 0f);
                FadeTo(this, 1f, FadeIn);
            }
            else
            {
                // The hand-off: the rail never blinks out. Only the
                // screen's own content transitions in.
                foreach (var child in GetChildren())
                {
                    // Compared by identity with `_rail`, so only that exact node is left unfaded.
                    // Every other direct `CanvasItem` child, such as the backdrop or content host,
                    // fades from zero.
                    if (child is CanvasItem item && child != _rail)
                    {
                        item.Modulate = new Color(1f, 1f, 1f, 0f);
                        FadeTo(item, 1f, FadeIn);
                    }
                }
                // The rail frame stays opaque, but its own title and items still fade in.
                _railColumn.Modulate = new Color(1f, 1f, 1f, 0f);
                FadeTo(_railColumn, 1f, FadeIn);
            }
            if (_contentHost != null)
            {
                // Both offsets start 28 pixels right and tween to zero together over 0.30 seconds.
                // The host keeps its width while it slides in from the right.
                _contentHost.OffsetLeft = 28f;
                _contentHost.OffsetRight = 28f;
                var slide = CreateTween().SetParallel(true);
                slide.TweenProperty(_contentHost, "offset_left", 0f, 0.30)
                    .SetTrans(Tween.TransitionType.Cubic)
                    .SetEase(Tween.EaseType.Out);
                slide.TweenProperty(_contentHost, "offset_right", 0f, 0.30)
                    .SetTrans(Tween.TransitionType.Cubic)
                    .SetEase(Tween.EaseType.Out);
            }
        }
        private void FadeTo(CanvasItem item, float alpha, float seconds)
        {
            // The tween is created on this screen, not on `item`, and eases out over the given
            // seconds.
            CreateTween().TweenProperty(item, "modulate:a", alpha, seconds)
                .SetTrans(Tween.TransitionType.Cubic)
                .SetEase(Tween.EaseType.Out);
        }
        /// <summary>
        /// Walks the whole subtree depth-first. Each `Control` releases focus, ignores the mouse
        /// and cannot regain focus. Non-`Control` nodes are passed through, but their children are
        /// still visited.
        /// </summary>
        private static void MakeInert(Node node)
        {
            if (node is Control control)
            {
                if (control.HasFocus()) control.ReleaseFocus();
                control.MouseFilter = MouseFilterEnum.Ignore;
                control.FocusMode = FocusModeEnum.None;
            }
            foreach (Node child in node.GetChildren())
                MakeInert(child);
        }
    }
}
