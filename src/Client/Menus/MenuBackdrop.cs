using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.World.Gen;
using GenPreset = Zalteno.Core.World.Gen.WorldPreset;

namespace Zalteno.Core.Client.Menus;

/// <summary>
/// A fluid backdrop behind the menu board: a shader canvas showing <see cref="Style"/>,
/// re-centered on the board's focus point each time the view changes.
/// <see cref="SetStyle"/> swaps in any other backdrop shader and crossfades
/// it over whatever is showing.
/// </summary>
public partial class MenuBackdrop : Control
{
	private const string ShaderDir = "res://Assets/Shaders/MenuBackdrop/";
	private const float StyleFade = 0.6f;

	/// <summary>The backdrop shader currently showing.</summary>
	public string Style { get; private set; } = GameSettings.MenuBackdrops[0];

	private ColorRect? _canvas;
	private ColorRect? _outgoing;
	private ShaderMaterial? _material;
	private ColorRect? _seasonalCanvas;
	private ShaderMaterial? _seasonalMaterial;
	private ColorRect? _mistVeilCanvas;
	private ShaderMaterial? _mistVeilMaterial;

	/// <summary>
	/// Seasonal overlay selection: "auto" follows the real calendar; a dev build takes
	/// the saved preset. Always "auto" in a release build.
	/// </summary>
	public string SeasonPreset { get; private set; } = GenPreset.DevBuild
		? GameSettings.MenuSeason : "auto";
	public bool IsMistVeilActive { get; private set; }
	public SeasonalInfo CurrentSeasonInfo { get; private set; }
	public string SeasonDisplayName => CurrentSeasonInfo.DisplayName;

	private ColorRect? _dimOverlay;
	private Tween? _dimTween;
	private Tween? _visibilityTween;
	private Tween? _focusTween;
	private Tween? _styleTween;

	public override void _Ready()
	{
		this.Fill();
		MouseFilter = MouseFilterEnum.Ignore;
		Visible = false;
		Modulate = new Color(1, 1, 1, 0);

		Vector2 focus = FocusFor(MenuView.MainMenu);
		Style = GameSettings.MenuBackdrop;
		_canvas = BuildCanvas(Style, focus);
		_material = (ShaderMaterial)_canvas.Material!;
		AddChild(_canvas);

		// Seasonal overlay is always present.
		_seasonalCanvas = BuildSeasonalCanvas(focus);
		// This material must be set before ApplySeason, which writes to it.
		_seasonalMaterial = (ShaderMaterial)_seasonalCanvas.Material!;
		ApplySeason(SeasonPreset);
		AddChild(_seasonalCanvas);
		_mistVeilCanvas = BuildMistVeilCanvas(focus);
		_mistVeilMaterial = (ShaderMaterial)_mistVeilCanvas.Material!;
		_mistVeilCanvas.Visible = false;
		AddChild(_mistVeilCanvas);

		// The dim overlay is added last so it draws above every canvas. Its alpha starts at 0.
		_dimOverlay = new ColorRect { Name = "SubmenuDimOverlay", Color = new Color(0.04f, 0.05f, 0.07f, 0f), MouseFilter = MouseFilterEnum.Ignore };
		_dimOverlay.Fill();
		AddChild(_dimOverlay);

		// The backdrop starts hidden and suspended, with processing off, every canvas invisible
		// and alpha 0, until ShowBackdrop or ShowMistVeil runs.
		Suspend();
	}

	public override void _ExitTree()
	{
		_dimTween?.Kill();
		_visibilityTween?.Kill();
		_focusTween?.Kill();
		_styleTween?.Kill();
	}

	/// <summary>
	/// targetAlpha sets the dim overlay's alpha. A new call kills the running dim tween, so the
	/// latest target wins.
	/// </summary>
	public void SetDim(float targetAlpha, float duration = 0.25f)
	{
		_dimTween?.Kill();
		_dimTween = CreateTween();
		_dimTween.TweenProperty(_dimOverlay!, "color:a", targetAlpha, duration).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
	}


	/// <summary>Moves every canvas's focus to the view's focus point.</summary>
	public void SetView(MenuView view, float duration = 1f)
	{
		Vector2 focus = FocusFor(view);
		_focusTween?.Kill();
		_focusTween = CreateTween();
		// Running in parallel moves every canvas over the same duration instead of one after
		// another.
		_focusTween.SetParallel();
		_focusTween.TweenProperty(_material!, "shader_parameter/focus", focus, duration)
			.SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
		_focusTween.TweenProperty(_seasonalMaterial!, "shader_parameter/focus", focus, duration)
			.SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
		if (_mistVeilMaterial is not null)
			_focusTween.TweenProperty(_mistVeilMaterial, "shader_parameter/focus", focus, duration)
				.SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
	}

	/// <summary>Swaps in the next backdrop shader over the current one, and saves the choice.
	/// Returns its name.</summary>
	public string CycleStyle()
	{
		string[] styles = GameSettings.MenuBackdrops;
		// IndexOf gives -1 for a style not in the list, which lands on index 0. The last style
		// wraps to the first.
		string style = styles[(System.Array.IndexOf(styles, Style) + 1) % styles.Length];
		SetStyle(style);
		GameSettings.MenuBackdrop = style;
		GameSettings.Save();
		return style;
	}

	/// <summary>Advances the overlay to the next preset and saves the choice.
	/// Returns the new preset's display name.</summary>
	public string CycleSeason()
	{
		string preset = SeasonalCalendar.GetNextPreset(SeasonPreset);
		SetSeason(preset);
		GameSettings.MenuSeason = preset;
		GameSettings.Save();
		return SeasonDisplayName;
	}

	/// <summary>Applies a seasonal overlay preset without touching save data.</summary>
	public void SetSeason(string preset)
	{
		SeasonPreset = preset;
		ApplySeason(preset);
	}

	private void ApplySeason(string preset)
	{
		CurrentSeasonInfo = SeasonalCalendar.GetPreset(preset);
		_seasonalMaterial!.SetShaderParameter("season_mode", (int)CurrentSeasonInfo.Season);
		_seasonalMaterial.SetShaderParameter("event_mode", (int)CurrentSeasonInfo.Event);
	}

	/// <summary>Swaps in the named backdrop shader over the current one.</summary>
	public void SetStyle(string style)
	{
		// Choosing the style already showing, or a name not in GameSettings.MenuBackdrops, changes
		// nothing.
		if (style == Style || System.Array.IndexOf(GameSettings.MenuBackdrops, style) < 0)
			return;
		Style = style;

		// Fade the new canvas in over the old one rather than cutting; a previous fade
		// still running no longer owns either canvas.
		_styleTween?.Kill();
		// The running focus tween drives the old material. The new canvas starts from the focus
		// value reached so far, and the next SetView moves it on.
		_focusTween?.Kill();
		// A canvas left from an interrupted fade is still a child. Its freeing callback died with
		// the killed tween, so it is freed here.
		_outgoing?.QueueFree();
		ColorRect old = _canvas!;
		_outgoing = old;
		old.Name = "ShaderBackdropOutgoing";
		_canvas = BuildCanvas(style, (Vector2)_material!.GetShaderParameter("focus"));
		_material = (ShaderMaterial)_canvas.Material!;
		_canvas.Modulate = new Color(1, 1, 1, 0);
		AddChild(_canvas);
		// The new canvas goes directly above the outgoing one, so it fades in over the old style
		// while the seasonal overlay, mist veil and dim overlay, added later, stay on top.
		MoveChild(_canvas, old.GetIndex() + 1);

		_styleTween = CreateTween();
		_styleTween.TweenProperty(_canvas, "modulate:a", 1f, StyleFade).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
		_styleTween.TweenCallback(Callable.From(() => { old.QueueFree(); _outgoing = null; }));
	}

	public float ShowMistVeil(float rollInDuration = 0f)
	{
		_visibilityTween?.Kill();
		// Only a veil that is both active and on screen keeps its reveal. Otherwise the roll
		// starts from fully veiled, at reveal 1.
		bool wasActive = IsMistVeilActive && Visible;
		float previousReveal = 1f;
		// The reveal is read only when the parameter holds a float, so an unset parameter falls
		// back to 1.
		if (wasActive && _mistVeilMaterial is not null && _mistVeilMaterial.GetShaderParameter("reveal").VariantType == Variant.Type.Float)
			previousReveal = Mathf.Clamp(_mistVeilMaterial.GetShaderParameter("reveal").AsSingle(), 0f, 1f);

		IsMistVeilActive = true;

		Visible = true;
		Modulate = new Color(1, 1, 1, 1);
		ProcessMode = ProcessModeEnum.Always;

		_canvas!.Visible = false;
		if (_seasonalCanvas is not null) _seasonalCanvas.Visible = false;

		if (_mistVeilCanvas is not null)
		{
			_mistVeilCanvas.Visible = true;
			_mistVeilCanvas.Modulate = new Color(1, 1, 1, 1);
		}

		if (rollInDuration <= 0f || _mistVeilMaterial is null)
		{
			// Snap straight to fully dissipated.
			_mistVeilMaterial?.SetShaderParameter("reveal", 0.0f);
			SetDim(0f, 0f);
			return 0f;
		}

		// Retarget from the current reveal on an already-active mist instead of snapping.
		float initialReveal = wasActive ? Mathf.Clamp(previousReveal, 0f, 1f) : 1f;
		_mistVeilMaterial.SetShaderParameter("reveal", initialReveal);
		if (initialReveal <= 0.001f)
			return 0f;

		// Roll-in time scales with how much veil is left: a 2 s roll-in retargeted at reveal 0.5
		// runs 1 s. The caller gets this time back, or 0 when nothing is left to roll.
		float remaining = rollInDuration * initialReveal;
		_visibilityTween = CreateTween();
		_visibilityTween.TweenProperty(_mistVeilMaterial, "shader_parameter/reveal", 0.0f, remaining)
			.SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
		return remaining;
	}

	/// <summary>
	/// Shows the shader backdrop rather than the mist veil, fading it in over
	/// <paramref name="duration"/>.
	/// </summary>
	public void ShowBackdrop(float duration = 0.35f)
	{
		_visibilityTween?.Kill();
		// This is cleared before Resume so that Resume shows the shader canvases rather than the
		// veil.
		IsMistVeilActive = false;
		Visible = true;
		Resume();

		if (SeasonPreset == "auto")
			ApplySeason(SeasonPreset); // Re-evaluates against the current date.

		if (duration <= 0)
		{
			Modulate = new Color(1, 1, 1, 1);
			return;
		}

		_visibilityTween = CreateTween();
		// The fade starts from the current alpha: 0 after a finished hide, or partway through an
		// interrupted one.
		_visibilityTween.TweenProperty(this, "modulate:a", 1f, duration);
	}

	public void HideBackdrop(float duration = 0.35f)
	{
		_visibilityTween?.Kill();

		if (duration <= 0)
		{
			// A hidden veil is left at reveal 1, matching the state the tweened path below ends
			// in.
			_mistVeilMaterial?.SetShaderParameter("reveal", 1.0f);
			Visible = false;
			Modulate = new Color(1, 1, 1, 0);
			Suspend();
			return;
		}

		_visibilityTween = CreateTween();
		if (IsMistVeilActive && _mistVeilMaterial is not null)
		{
			// Roll the veil back in before hiding.
			_visibilityTween.TweenProperty(_mistVeilMaterial, "shader_parameter/reveal", 1.0f, duration)
				.SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
		}
		else
		{
			_visibilityTween.TweenProperty(this, "modulate:a", 0f, duration).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
		}

		// Chain makes hiding and suspending wait until the fade or roll-in has finished.
		_visibilityTween.Chain().TweenCallback(Callable.From(() =>
		{
			Modulate = new Color(1, 1, 1, 0);
			Visible = false;
			Suspend();
		}));
	}

	private static ColorRect BuildCanvas(string style, Vector2 focus)
	{
		var material = new ShaderMaterial
		{
			Shader = GD.Load<Shader>(ShaderDir + style + ".gdshader"),
		};
		material.SetShaderParameter("focus", focus);

		var canvas = new ColorRect { Name = "ShaderBackdrop", Color = Colors.White, Material = material, MouseFilter = MouseFilterEnum.Ignore };
		return canvas.Fill();
	}

	private static ColorRect BuildMistVeilCanvas(Vector2 focus)
	{
		var material = new ShaderMaterial
		{
			Shader = GD.Load<Shader>("res://Assets/Shaders/MenuBackdrop/mist_veil.gdshader"),
		};
		material.SetShaderParameter("focus", focus);

		var canvas = new ColorRect { Name = "MistVeilBackdrop", Color = Colors.White, Material = material, MouseFilter = MouseFilterEnum.Ignore };
		return canvas.Fill();
	}

	private static ColorRect BuildSeasonalCanvas(Vector2 focus)
	{
		var material = new ShaderMaterial
		{
			Shader = GD.Load<Shader>("res://Assets/Shaders/MenuBackdrop/seasonal_overlay.gdshader"),
		};
		// Season and event modes are set by ApplySeason right after.
		material.SetShaderParameter("focus", focus);
		material.SetShaderParameter("drift_speed", 1.0f);
		material.SetShaderParameter("intensity", 1.0f);

		var canvas = new ColorRect { Name = "SeasonalOverlay", Color = Colors.White, Material = material, MouseFilter = MouseFilterEnum.Ignore };
		return canvas.Fill();
	}

	/// <summary>
	/// The focus point for each menu view, in normalized screen coordinates.
	/// Views without their own point use a shared default.
	/// </summary>
	private static Vector2 FocusFor(MenuView view) => view switch
	{
		MenuView.Survivors => new Vector2(0.70f, 0.50f),
		MenuView.Worlds => new Vector2(0.58f, 0.40f),
		MenuView.Settings => new Vector2(0.74f, 0.54f),
		MenuView.Join => new Vector2(0.66f, 0.42f),
		MenuView.Loading => new Vector2(0.50f, 0.48f),
		_ => new Vector2(0.64f, 0.46f),
	};

	private void Suspend()
	{
		IsMistVeilActive = false;
		ProcessMode = ProcessModeEnum.Disabled;
		_canvas!.Visible = false;
		if (_seasonalCanvas is not null) _seasonalCanvas.Visible = false;
		if (_mistVeilCanvas is not null) _mistVeilCanvas.Visible = false;
	}

	private void Resume()
	{
		ProcessMode = ProcessModeEnum.Always;
		// The shader canvases and the mist veil are never shown together; IsMistVeilActive picks
		// which.
		_canvas!.Visible = !IsMistVeilActive;
		if (_seasonalCanvas is not null) _seasonalCanvas.Visible = !IsMistVeilActive;
		if (_mistVeilCanvas is not null) _mistVeilCanvas.Visible = IsMistVeilActive;
	}
}
