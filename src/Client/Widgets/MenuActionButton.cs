/*
 * A Godot button that lays out a gold accent bar beside a title, with an optional subtitle, and
 * animates them between idle, hovered, active and disabled looks. The constructor builds the child
 * tree once. SetActive, the hover and focus handlers, and SetDisabledState then change only three
 * things: the bar's alpha, the row's x offset and the label font colours. The animated paths share
 * the single _tween field, killing the running tween before starting a new one. The hover handlers
 * read _isActive to choose which resting look to return to.
 */
using System;
using Godot;

namespace Zalteno.Core.Client.Widgets;

public partial class MenuActionButton : Button
{
	private readonly Label _titleLabel;
	private readonly Label? _subtitleLabel;
	private readonly ColorRect _accentBar;
	private readonly HBoxContainer _container;
	private readonly VBoxContainer _textGroup;

	private Tween? _tween;
	private float _currentOffset = 0f;
	private bool _isActive = false;

	public bool IsActive => _isActive;
	public Action? OnClick { get; set; }

	public MenuActionButton(string title, string? subtitle = null, Action? onClick = null)
	{
		OnClick = onClick;

		Flat = true;
		FocusMode = FocusModeEnum.All;
		// The taller size is chosen for any non-null subtitle, even though an empty string creates
		// no subtitle label.
		CustomMinimumSize = new Vector2(340, subtitle != null ? 52 : 40);
		MouseDefaultCursorShape = CursorShape.PointingHand;

		_container = new HBoxContainer();
		// Children ignore the mouse so hover, exit and press events all land on the Button itself.
		_container.MouseFilter = MouseFilterEnum.Ignore;
		_container.AddThemeConstantOverride("separation", 12);
		// Anchors stretch the row over the whole button; the later position.x tweens slide this
		// filled row to the right.
		_container.AnchorLeft = 0;
		_container.AnchorTop = 0;
		_container.AnchorRight = 1;
		_container.AnchorBottom = 1;
		AddChild(_container);

		_accentBar = new ColorRect();
		_accentBar.Color = UiKit.Gold;
		_accentBar.CustomMinimumSize = new Vector2(3, 0);
		// The bar starts fully transparent but keeps its 3px width, so showing it changes only
		// alpha and never shifts the text layout.
		_accentBar.Modulate = new Color(1, 1, 1, 0);
		_accentBar.MouseFilter = MouseFilterEnum.Ignore;
		_container.AddChild(_accentBar);

		_textGroup = new VBoxContainer();
		_textGroup.MouseFilter = MouseFilterEnum.Ignore;
		_textGroup.Alignment = BoxContainer.AlignmentMode.Center;
		_textGroup.AddThemeConstantOverride("separation", 2);
		_container.AddChild(_textGroup);

		_titleLabel = new Label();
		_titleLabel.Text = title;
		_titleLabel.MouseFilter = MouseFilterEnum.Ignore;
		_titleLabel.AddThemeColorOverride("font_color", UiKit.Ink);

		// Font fallback: Oxanium first, then the bold UI font; if both are null the label keeps
		// its theme font.
		if (UiKit.FontOxanium != null)
			_titleLabel.AddThemeFontOverride("font", UiKit.FontOxanium);
		else if (UiKit.FontUiBold != null)
			_titleLabel.AddThemeFontOverride("font", UiKit.FontUiBold);

		_titleLabel.AddThemeFontSizeOverride("font_size", UiKit.Px(20));
		_textGroup.AddChild(_titleLabel);

		// _subtitleLabel stays null when no subtitle is given, which is why every later use checks
		// it.
		if (!string.IsNullOrEmpty(subtitle))
		{
			_subtitleLabel = new Label
			{
				Text = subtitle,
				MouseFilter = MouseFilterEnum.Ignore
			};
			_subtitleLabel.AddThemeColorOverride("font_color", UiKit.Dim);

			if (UiKit.FontUiRegular != null)
				_subtitleLabel.AddThemeFontOverride("font", UiKit.FontUiRegular);

			_subtitleLabel.AddThemeFontSizeOverride("font_size", UiKit.Px(12));
			_textGroup.AddChild(_subtitleLabel);
		}

		MouseEntered += OnHoverEnter;
		MouseExited += OnHoverExit;
		// Focus reuses the hover handlers, so keyboard or gamepad focus shows the same highlight
		// as the mouse.
		FocusEntered += OnHoverEnter;
		FocusExited += OnHoverExit;

		// OnClick is read at press time, so assigning the property after construction still takes
		// effect.
		Pressed += () =>
		{
			OnClick?.Invoke();
		};
	}

	public void SetTitle(string title)
	{
		_titleLabel.Text = title;
	}

	public void SetSubtitle(string subtitle)
	{
		// A button built without a subtitle ignores this call; no label is created later.
		if (_subtitleLabel != null)
			_subtitleLabel.Text = subtitle;
	}

	public void SetActive(bool active, bool animate = true)
	{
		// The flag is stored before the Disabled check, so a disabled button still remembers it,
		// and SetDisabledState and the hover handlers use it.
		_isActive = active;

		if (Disabled)
			return;

		// Killing first stops a hover tween and this one from driving the same properties at once.
		_tween?.Kill();
		// CreateTween needs the node in the scene tree; otherwise, or when animate is false, the
		// values are set immediately.
		if (animate && IsInsideTree())
		{
			// Parallel mode runs every TweenProperty below at the same time rather than one after
			// another.
			_tween = CreateTween().SetParallel(true);
			if (active)
			{
				_tween.TweenProperty(_accentBar, "modulate:a", 1f, 0.16f);
				_tween.TweenProperty(_container, "position:x", 12f, 0.18f)
					  .SetTrans(Tween.TransitionType.Cubic)
					  .SetEase(Tween.EaseType.Out);
				_tween.TweenProperty(_titleLabel, "theme_override_colors/font_color", UiKit.Gold, 0.16f);
				if (_subtitleLabel != null)
					_tween.TweenProperty(_subtitleLabel, "theme_override_colors/font_color", UiKit.Ink, 0.16f);
			}
			else
			{
				_tween.TweenProperty(_accentBar, "modulate:a", 0f, 0.2f);
				_tween.TweenProperty(_container, "position:x", 0f, 0.2f)
					  .SetTrans(Tween.TransitionType.Cubic)
					  .SetEase(Tween.EaseType.Out);
				_tween.TweenProperty(_titleLabel, "theme_override_colors/font_color", UiKit.Ink, 0.2f);
				if (_subtitleLabel != null)
					_tween.TweenProperty(_subtitleLabel, "theme_override_colors/font_color", UiKit.Dim, 0.2f);
			}
		}
		else
		{
			_accentBar.Modulate = new Color(1, 1, 1, active ? 1f : 0f);
			_container.Position = new Vector2(active ? 12f : 0f, _container.Position.Y);
			_titleLabel.AddThemeColorOverride("font_color", active ? UiKit.Gold : UiKit.Ink);
			if (_subtitleLabel != null)
				_subtitleLabel.AddThemeColorOverride("font_color", active ? UiKit.Ink : UiKit.Dim);
		}
	}

	public void SetDisabledState(bool disabled)
	{
		Disabled = disabled;

		// Multiplying a Godot Color by 0.6 scales all four channels, alpha included, so disabled
		// text is both darker and more transparent.
		_titleLabel.AddThemeColorOverride("font_color", disabled ? UiKit.Dim * 0.6f : (_isActive ? UiKit.Gold : UiKit.Ink));
		if (_subtitleLabel != null)
			_subtitleLabel.AddThemeColorOverride("font_color", disabled ? UiKit.Dim * 0.4f : (_isActive ? UiKit.Ink : UiKit.Dim));
	}

	private void OnHoverEnter()
	{
		if (Disabled)
			return;

		_tween?.Kill();
		_tween = CreateTween().SetParallel(true);
		_tween.TweenProperty(_accentBar, "modulate:a", 1f, 0.16f);
		// An active button nudges from its 12px resting offset to 16px; an inactive one moves from
		// 0 to 12.
		_tween.TweenProperty(_container, "position:x", _isActive ? 16f : 12f, 0.18f)
			  .SetTrans(Tween.TransitionType.Cubic)
			  .SetEase(Tween.EaseType.Out);
		_tween.TweenProperty(_titleLabel, "theme_override_colors/font_color", UiKit.GoldHover, 0.16f);
		if (_subtitleLabel != null)
			_tween.TweenProperty(_subtitleLabel, "theme_override_colors/font_color", UiKit.Ink, 0.16f);
	}

	private void OnHoverExit()
	{
		if (Disabled)
			return;

		_tween?.Kill();
		_tween = CreateTween().SetParallel(true);
		// Exit restores the same targets SetActive uses for the current state, with 0.2s durations
		// throughout.
		if (_isActive)
		{
			_tween.TweenProperty(_accentBar, "modulate:a", 1f, 0.2f);
			_tween.TweenProperty(_container, "position:x", 12f, 0.2f)
				  .SetTrans(Tween.TransitionType.Cubic)
				  .SetEase(Tween.EaseType.Out);
			_tween.TweenProperty(_titleLabel, "theme_override_colors/font_color", UiKit.Gold, 0.2f);
			if (_subtitleLabel != null)
				_tween.TweenProperty(_subtitleLabel, "theme_override_colors/font_color", UiKit.Ink, 0.2f);
		}
		else
		{
			_tween.TweenProperty(_accentBar, "modulate:a", 0f, 0.2f);
			_tween.TweenProperty(_container, "position:x", 0f, 0.2f)
				  .SetTrans(Tween.TransitionType.Cubic)
				  .SetEase(Tween.EaseType.Out);
			_tween.TweenProperty(_titleLabel, "theme_override_colors/font_color", UiKit.Ink, 0.2f);
			if (_subtitleLabel != null)
				_tween.TweenProperty(_subtitleLabel, "theme_override_colors/font_color", UiKit.Dim, 0.2f);
		}
	}
}
