/*
 * A flat Godot Button whose look comes entirely from child nodes: a thin accent bar and a title
 * with an optional subtitle, laid out in an HBox. It has three visual poses. Idle and active are
 * chosen through SetActive, and a hover pose is shown while the pointer or focus is on it. Every
 * transition animates the bar's alpha, the HBox's x offset and the label colors through the single
 * _tween field. Each change kills the previous tween first, so only the latest pose is animated.
 * While disabled, hover and SetActive leave the visuals alone, but the active flag is still
 * recorded.
 */
using System;
using Godot;

namespace Zalteno.Core.Client;

/// <summary>
/// Project-styled action button: gold active state, animated left-accent bar,
/// subtle hover glide. Remembers each instance's settled active pose.
/// </summary>
public partial class MenuActionButton : Button
{
    private readonly Label _titleLabel;
    private readonly Label? _subtitleLabel;
    private readonly ColorRect _accentBar;
    private readonly HBoxContainer _container;
    private readonly VBoxContainer _textGroup;
    /// <summary>
    /// The one running transition, shared by SetActive and both hover handlers. Killing it before
    /// starting another keeps two tweens from driving the same properties at once.
    /// </summary>
    private Tween? _tween;
    private float _currentOffset;

    public bool IsActive => _isActive;
    /// <summary>
    /// Stored even while the button is disabled, so SetDisabledState and OnHoverExit can later
    /// restore the matching colors and offset.
    /// </summary>
    private bool _isActive;

    /// <summary>
    /// Read at the moment of each press, so replacing it after construction rewires the button.
    /// </summary>
    public Action? OnClick { get; set; }

    public MenuActionButton(string title, string? subtitle = null, Action? onClick = null)
    {
        OnClick = onClick;
        Flat = true;
        FocusMode = FocusModeEnum.All;
        // A non-null subtitle gives a 52 px height and none gives 40. An empty string still gets
        // 52, though no subtitle label is created below.
        CustomMinimumSize = new Vector2(340, subtitle != null ? 52 : 40);
        MouseDefaultCursorShape = CursorShape.PointingHand;

        // HBox Container for accent layout
        _container = new HBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        // The children ignore the mouse, so hover and clicks land on the Button itself and raise
        // its MouseEntered and Pressed events.
        _container.AddThemeConstantOverride("separation", 12);
        // Anchors make the container span the whole button. Its position.x is the offset that
        // every pose slides.
        _container.AnchorLeft = 0;
        _container.AnchorTop = 0;
        _container.AnchorRight = 1;
        _container.AnchorBottom = 1;
        AddChild(_container);

        // Left accent bar
        _accentBar = new ColorRect
        {
            Color = UiKit.Gold,
            CustomMinimumSize = new Vector2(3, 0),
            Modulate = new Color(1, 1, 1, 0),
            MouseFilter = MouseFilterEnum.Ignore
        };
        // The bar starts fully transparent. Only its modulate alpha changes afterwards, never its
        // 3 px width.
        _container.AddChild(_accentBar);

        // Text container
        _textGroup = new VBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.Center
        };
        _textGroup.AddThemeConstantOverride("separation", 2);
        _container.AddChild(_textGroup);

        // Title
        _titleLabel = new Label
        {
            Text = title,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _titleLabel.AddThemeColorOverride("font_color", UiKit.Ink);
        // The title font falls back from Oxanium to UiBold, and then to the theme default if
        // neither loaded.
        if (UiKit.FontOxanium is not null)
        {
            _titleLabel.AddThemeFontOverride("font", UiKit.FontOxanium);
        }
        else if (UiKit.FontUiBold is not null)
        {
            _titleLabel.AddThemeFontOverride("font", UiKit.FontUiBold);
        }
        _titleLabel.AddThemeFontSizeOverride("font_size", 20);
        _textGroup.AddChild(_titleLabel);

        // If no subtitle is given, _subtitleLabel stays null, and every later color change checks
        // for that.
        if (!string.IsNullOrEmpty(subtitle))
        {
            _subtitleLabel = new Label
            {
                Text = subtitle,
                MouseFilter = MouseFilterEnum.Ignore
            };
            _subtitleLabel.AddThemeColorOverride("font_color", UiKit.Dim);
            if (UiKit.FontUiRegular is not null)
            {
                _subtitleLabel.AddThemeFontOverride("font", UiKit.FontUiRegular);
            }
            _subtitleLabel.AddThemeFontSizeOverride("font_size", 12);
            _textGroup.AddChild(_subtitleLabel);
        }

        MouseEntered += OnHoverEnter;
        MouseExited += OnHoverExit;
        // Focus gets the same highlight as the mouse, so keyboard or gamepad navigation shows the
        // hover pose too.
        FocusEntered += OnHoverEnter;
        FocusExited += OnHoverExit;

        Pressed += () => OnClick?.Invoke();
    }

    /// <summary>
    /// Has no effect on a button built without a subtitle, because no label exists to update.
    /// </summary>
    public void SetSubtitle(string subtitle)
    {
        if (_subtitleLabel != null)
        {
            _subtitleLabel.Text = subtitle;
        }
    }

    /// <summary>
    /// The active pose is an opaque bar, a 12 px shift, a gold title and an ink subtitle. The idle
    /// pose is alpha 0, a 0 px shift, an ink title and a dim subtitle. Values are set immediately
    /// instead of tweened when animate is false or the node is not in the scene tree.
    /// </summary>
    public void SetActive(bool active, bool animate = true)
    {
        _isActive = active;
        // On a disabled button only the flag changes, and SetDisabledState uses it when the button
        // is re-enabled.
        if (Disabled) return;

        _tween?.Kill();

        if (animate && IsInsideTree())
        {
            // SetParallel runs all property tweens together rather than one after another.
            _tween = CreateTween().SetParallel();
            if (active)
            {
                _tween.TweenProperty(_accentBar, "modulate:a", 1.0f, 0.16f);
                _tween.TweenProperty(_container, "position:x", 12f, 0.18f).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
                _tween.TweenProperty(_titleLabel, "theme_override_colors/font_color", UiKit.Gold, 0.16f);
                if (_subtitleLabel != null)
                {
                    _tween.TweenProperty(_subtitleLabel, "theme_override_colors/font_color", UiKit.Ink, 0.16f);
                }
            }
            else
            {
                _tween.TweenProperty(_accentBar, "modulate:a", 0.0f, 0.20f);
                _tween.TweenProperty(_container, "position:x", 0f, 0.20f).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
                _tween.TweenProperty(_titleLabel, "theme_override_colors/font_color", UiKit.Ink, 0.20f);
                if (_subtitleLabel != null)
                {
                    _tween.TweenProperty(_subtitleLabel, "theme_override_colors/font_color", UiKit.Dim, 0.20f);
                }
            }
        }
        else
        {
            _accentBar.Modulate = new Color(1, 1, 1, active ? 1.0f : 0.0f);
            // Only X changes, and the current Y is kept.
            _container.Position = new Vector2(active ? 12f : 0f, _container.Position.Y);
            _titleLabel.AddThemeColorOverride("font_color", active ? UiKit.Gold : UiKit.Ink);
            if (_subtitleLabel != null)
            {
                _subtitleLabel.AddThemeColorOverride("font_color", active ? UiKit.Ink : UiKit.Dim);
            }
        }
    }

    /// <summary>
    /// Sets colors directly, without killing a running tween or touching the bar and offset.
    /// Multiplying a Color by 0.6 or 0.4 scales all four channels, so disabled text becomes darker
    /// and more transparent. When re-enabled, the colors follow _isActive: gold and ink if active,
    /// ink and dim if not.
    /// </summary>
    public void SetDisabledState(bool disabled)
    {
        Disabled = disabled;
        _titleLabel.AddThemeColorOverride("font_color", disabled ? UiKit.Dim * 0.6f : (_isActive ? UiKit.Gold : UiKit.Ink));
        if (_subtitleLabel != null)
        {
            _subtitleLabel.AddThemeColorOverride("font_color", disabled ? UiKit.Dim * 0.4f : (_isActive ? UiKit.Ink : UiKit.Dim));
        }
    }

    private void OnHoverEnter()
    {
        if (Disabled) return;
        _tween?.Kill();
        _tween = CreateTween().SetParallel();
        _tween.TweenProperty(_accentBar, "modulate:a", 1.0f, 0.16f);
        // An idle button slides to 12 px, while an already active one goes to 16 px. An active
        // entry therefore still moves 4 px further and brightens to GoldHover.
        _tween.TweenProperty(_container, "position:x", _isActive ? 16f : 12f, 0.18f).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        _tween.TweenProperty(_titleLabel, "theme_override_colors/font_color", UiKit.GoldHover, 0.16f);
        if (_subtitleLabel != null)
        {
            _tween.TweenProperty(_subtitleLabel, "theme_override_colors/font_color", UiKit.Ink, 0.16f);
        }
    }

    /// <summary>
    /// Returns to exactly the pose SetActive would give for the current _isActive, over 0.20 s.
    /// That is 12 px with a gold title when active, or 0 px with an ink title and a hidden bar when
    /// idle.
    /// </summary>
    private void OnHoverExit()
    {
        if (Disabled) return;
        _tween?.Kill();
        _tween = CreateTween().SetParallel();
        if (_isActive)
        {
            _tween.TweenProperty(_accentBar, "modulate:a", 1.0f, 0.20f);
            _tween.TweenProperty(_container, "position:x", 12f, 0.20f).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
            _tween.TweenProperty(_titleLabel, "theme_override_colors/font_color", UiKit.Gold, 0.20f);
            if (_subtitleLabel != null)
            {
                _tween.TweenProperty(_subtitleLabel, "theme_override_colors/font_color", UiKit.Ink, 0.20f);
            }
        }
        else
        {
            _tween.TweenProperty(_accentBar, "modulate:a", 0.0f, 0.20f);
            _tween.TweenProperty(_container, "position:x", 0f, 0.20f).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
            _tween.TweenProperty(_titleLabel, "theme_override_colors/font_color", UiKit.Ink, 0.20f);
            if (_subtitleLabel != null)
            {
                _tween.TweenProperty(_subtitleLabel, "theme_override_colors/font_color", UiKit.Dim, 0.20f);
            }
        }
    }
}
