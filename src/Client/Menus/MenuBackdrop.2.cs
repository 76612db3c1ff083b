/*
 * Draws a full-screen menu backdrop as three stacked children: a style shader canvas, a seasonal
 * overlay canvas and a dim overlay on top. _Ready builds them hidden, transparent and suspended,
 * and ShowBackdrop and HideBackdrop fade the node's alpha while switching processing and canvas
 * visibility. SetView moves the shared "focus" shader parameter toward a fixed point per view, and
 * SetStyle crossfades a freshly built style canvas over the old one. CycleStyle and CycleSeason
 * step to the next option and save it through GameSettings. Each animation kind keeps its own
 * tween field, so a new request kills only the running tween of that kind.
 */
using System;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Menus
{
    /// <summary>
    /// Persistent shader plate behind the menu. This node owns presentation state.
    /// </summary>
    public partial class MenuBackdrop : Control
    {
        /// <summary>
        /// BuildCanvas appends ".gdshader" to a style name under this folder, so each entry in
        /// GameSettings.MenuBackdrops must match a shader file name here.
        /// </summary>
        private const string ShaderDir = "res://Assets/Shaders/MenuBackdrop/";
        private const float StyleFade = 0.6f;

        /// <summary>
        /// _Ready replaces this with GameSettings.MenuBackdrop.
        /// </summary>
        public string Style { get; private set; } = GameSettings.MenuBackdrops[0];
        public string SeasonPreset { get; private set; } = GameSettings.MenuSeason;

        private ColorRect _canvas;
        private ColorRect _outgoing;
        private ShaderMaterial _material;
        private ColorRect _seasonalCanvas;
        private ShaderMaterial _seasonalMaterial;
        private ColorRect _dimOverlay;
        private Tween _dimTween;
        private Tween _visibilityTween;
        private Tween _focusTween;
        private Tween _styleTween;

        /// <summary>
        /// Set by ApplySeason, so this is only meaningful after _Ready has run.
        /// </summary>
        public SeasonalInfo CurrentSeasonInfo { get; private set; }
        public string SeasonDisplayName => CurrentSeasonInfo.DisplayName;

        public override void _Ready()
        {
            this.Fill();
            MouseFilter = MouseFilterEnum.Ignore;
            // Starts invisible at alpha 0 so ShowBackdrop fades in from nothing.
            Visible = false;
            Modulate = new Color(1, 1, 1, 0);
            var view = MenuView.MainMenu;
            var focus = FocusFor(view);
            Style = GameSettings.MenuBackdrop;

            // Child order sets draw order: style canvas first, the seasonal overlay above it, and
            // the dim overlay added last on top.
            _canvas = BuildCanvas(Style, focus);
            _material = (ShaderMaterial)_canvas.Material;
            AddChild(_canvas);

            _seasonalCanvas = BuildSeasonalCanvas(focus);
            _seasonalMaterial = (ShaderMaterial)_seasonalCanvas.Material;
            // ApplySeason writes to _seasonalMaterial, so it can only run after the material is
            // taken from the canvas.
            ApplySeason(SeasonPreset);
            AddChild(_seasonalCanvas);

            _dimOverlay = new ColorRect
            {
                Name = "SubmenuDimOverlay",
                Color = new Color(0.04f, 0.05f, 0.07f, 0f),
                MouseFilter = MouseFilterEnum.Ignore
            };
            _dimOverlay.Fill();
            AddChild(_dimOverlay);

            // Suspend touches _canvas, so it must come after the canvas is built; the node stays
            // disabled until ShowBackdrop calls Resume.
            Suspend();
        }

        /// <summary>Animates the full-screen dim overlay on or off smoothly.</summary>
        public void SetDim(float targetAlpha, float duration = 0.25f)
        {
            // Killing the running tween lets a new target interrupt a fade; the new tween starts
            // from the current alpha.
            _dimTween?.Kill();
            _dimTween = CreateTween();
            _dimTween.TweenProperty(_dimOverlay, "color:a", targetAlpha, duration)
                     .SetTrans(Tween.TransitionType.Cubic)
                     .SetEase(Tween.EaseType.Out);
        }

        public void SetView(MenuView view, float duration = 1f)
        {
            var focus = FocusFor(view);
            _focusTween?.Kill();
            _focusTween = CreateTween();
            // Parallel mode moves both materials at once, so the style and seasonal layers share
            // one focal point throughout.
            _focusTween.SetParallel(true);
            _focusTween.TweenProperty(_material, "shader_parameter/focus", focus, duration)
                       .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
            _focusTween.TweenProperty(_seasonalMaterial, "shader_parameter/focus", focus, duration)
                       .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
        }

        public string CycleStyle()
        {
            var styles = GameSettings.MenuBackdrops;
            // Wraps past the last style to the first; with three styles and Style at index 2, (2 +
            // 1) % 3 = 0. A Style missing from the list gives IndexOf -1, which also lands on
            // index 0.
            var next = styles[(Array.IndexOf(styles, Style) + 1) % styles.Length];
            SetStyle(next);
            GameSettings.MenuBackdrop = next;
            GameSettings.Save();
            return next;
        }

        public string CycleSeason()
        {
            // The new preset is saved before its display name is returned.
            var next = SeasonalCalendar.GetNextPreset(SeasonPreset);
            SetSeason(next);
            GameSettings.MenuSeason = next;
            GameSettings.Save();
            return SeasonDisplayName;
        }

        public void SetSeason(string preset)
        {
            // Unlike SetStyle, no check is made against a list; whatever
            // SeasonalCalendar.GetPreset gives for the string is applied.
            SeasonPreset = preset;
            ApplySeason(preset);
        }

        private void ApplySeason(string preset)
        {
            CurrentSeasonInfo = SeasonalCalendar.GetPreset(preset);
            _seasonalMaterial.SetShaderParameter("season_mode", (int)CurrentSeasonInfo.Season);
            _seasonalMaterial.SetShaderParameter("event_mode", (int)CurrentSeasonInfo.Event);
        }

        public void SetStyle(string style)
        {
            // Ignores repeat requests and names not in GameSettings.MenuBackdrops, so no shader is
            // loaded for an unknown name.
            if (style == Style || Array.IndexOf(GameSettings.MenuBackdrops, style) < 0) return;
            Style = style;
            _styleTween?.Kill();
            // The focus tween targets the old material; killing it freezes focus where it stopped,
            // which is then copied to the new canvas.
            _focusTween?.Kill();
            // An interrupted crossfade had its freeing callback killed with _styleTween, so its
            // leftover canvas is freed here, leaving at most one outgoing canvas.
            _outgoing?.QueueFree();
            var old = _canvas;
            _outgoing = old;
            old.Name = "ShaderBackdropOutgoing";

            // Keep the focus seamless across the mode swap; the outgoing plate
            // holds until the crossfade completes, avoiding a one-frame void.
            _canvas = BuildCanvas(style, (Vector2)_material.GetShaderParameter("focus"));
            _material = (ShaderMaterial)_canvas.Material;
            _canvas.Modulate = new Color(1, 1, 1, 0);
            AddChild(_canvas);
            // AddChild put the new canvas last, above the dim overlay; moving it just above the
            // old canvas keeps it beneath the seasonal and dim layers.
            MoveChild(_canvas, old.GetIndex() + 1);

            _styleTween = CreateTween();
            _styleTween.TweenProperty(_canvas, "modulate:a", 1f, StyleFade)
                       .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
            // Tween steps run in sequence, so the old canvas is freed only once the new one is
            // fully opaque.
            _styleTween.TweenCallback(Callable.From(() =>
            {
                old.QueueFree();
                _outgoing = null;
            }));
        }

        public void ShowBackdrop(float duration = 0.35f)
        {
            _visibilityTween?.Kill();
            Visible = true;
            Resume();
            // The "auto" preset is resolved again on every show, so a changed GetPreset result is
            // picked up.
            if (SeasonPreset == "auto")
                ApplySeason(SeasonPreset);
            if (duration <= 0)
            {
                Modulate = new Color(1, 1, 1, 1);
                return;
            }
            _visibilityTween = CreateTween();
            _visibilityTween.TweenProperty(this, "modulate:a", 1f, duration);
        }

        public void HideBackdrop(float duration = 0.35f)
        {
            _visibilityTween?.Kill();
            if (duration <= 0)
            {
                Visible = false;
                Modulate = new Color(1, 1, 1, 0);
                Suspend();
                return;
            }
            _visibilityTween = CreateTween();
            _visibilityTween.TweenProperty(this, "modulate:a", 0f, duration);
            // The callback runs after alpha reaches 0; a ShowBackdrop in between kills this tween,
            // so the node is not hidden after reappearing.
            _visibilityTween.Chain().TweenCallback(Callable.From(() =>
            {
                Visible = false;
                Suspend();
            }));
        }

        private static ColorRect BuildCanvas(string style, Vector2 focus)
        {
            var shader = GD.Load<Shader>($"{ShaderDir}{style}.gdshader");
            var material = new ShaderMaterial { Shader = shader };
            material.SetShaderParameter("focus", focus);
            var canvas = new ColorRect
            {
                Name = "ShaderBackdrop",
                Color = Colors.White,
                Material = material,
                MouseFilter = MouseFilterEnum.Ignore
            };
            return canvas.Fill<ColorRect>();
        }

        private static ColorRect BuildSeasonalCanvas(Vector2 focus)
        {
            var shader = GD.Load<Shader>("res://Assets/Shaders/MenuBackdrop/seasonal_overlay.gdshader");
            var material = new ShaderMaterial { Shader = shader };
            material.SetShaderParameter("focus", focus);
            // The seasonal overlay always starts with drift and intensity at 1.
            material.SetShaderParameter("drift_speed", 1.0f);
            material.SetShaderParameter("intensity", 1.0f);
            var canvas = new ColorRect
            {
                Name = "SeasonalOverlay",
                Color = Colors.White,
                Material = material,
                MouseFilter = MouseFilterEnum.Ignore
            };
            return canvas.Fill<ColorRect>();
        }

        // Normalized focal point for each menu view.
        private static Vector2 FocusFor(MenuView view) => view switch
        {
            MenuView.Survivors => new Vector2(0.70f, 0.50f),
            MenuView.Worlds => new Vector2(0.58f, 0.40f),
            MenuView.Settings => new Vector2(0.74f, 0.54f),
            MenuView.Join => new Vector2(0.66f, 0.42f),
            MenuView.Loading => new Vector2(0.50f, 0.48f),
            _ => new Vector2(0.64f, 0.46f)
        };

        private void Suspend()
        {
            // Disabled stops processing for this node and for children that inherit their mode,
            // and hiding the canvases stops them drawing.
            ProcessMode = ProcessModeEnum.Disabled;
            _canvas.Visible = false;
            if (_seasonalCanvas != null) _seasonalCanvas.Visible = false;
        }

        private void Resume()
        {
            ProcessMode = ProcessModeEnum.Inherit;
            _canvas.Visible = true;
            if (_seasonalCanvas != null) _seasonalCanvas.Visible = true;
        }
    }
}
