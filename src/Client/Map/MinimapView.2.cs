using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Client.Map;

/// <summary>
/// The corner minimap: the player-centred projection of the shared map base, with the peers'
/// positions, the player's marker, a coordinate readout and a wind indicator under the panel.
/// Pure view — the data is the shared base's.
/// </summary>
public sealed partial class MinimapView : MapView {
	/// <summary>Square panel side, in pixels.</summary>
	public const int PanelSize = 190;
	/// <summary>Gap from the view's corner, in pixels.</summary>
	public const int Margin = 14;

	/// <summary>The readout's ink, shared by the coordinate and wind labels.</summary>
	private static readonly Color ReadOutInk = new(0.92f, 0.93f, 0.95f, 0.85f);

	/// <summary>The band's thickness and gap, in pixels.</summary>
	private const float BandHeight = 16f, BandGap = 3f;

	/// <summary>The player marker's edge, in pixels.</summary>
	private const float MarkerSize = 9f;

	/// <summary>The finest zoom in metres: the panel side at the base's finest scale.</summary>
	private static readonly float MinMetres = PanelSize * FinestScale;

	/// <summary>The widest zoom in metres.</summary>
	private const float MaxMetres = 3040f;

	/// <summary>How many metres the view spans across, default 380m.</summary>
	[Export] public float ViewMetres { get; set; } = 380f;

	/// <summary>Whether the view anchors itself and places the readouts itself.</summary>
	public bool Standalone { get; init; } = true;

	/// <summary>
	/// One minimap zoom step (scroll): scales the span by the factor, clamps it to the zoom range
	/// and saves it.
	/// </summary>
	public void ZoomBy(float factor) { ViewMetres = Mathf.Clamp(ViewMetres * factor, MinMetres, MaxMetres); GameSettings.MinimapMetres = ViewMetres; GameSettings.Save(); }

	/// <summary>The coordinate readout label, built on first use.</summary>
	public Label Coords { get { InitControls(); return _coords; } } // even pre-ready
	private Label _coords = null!;

	/// <summary>The wind indicator control.</summary>
	public Label WindControl { get { InitControls(); return _windControl; } }
	private Label _windControl = null!;

	/// <summary>
	/// The controls are built here so the whole thing also stands without a scene tree.
	/// </summary>
	public MinimapView() { InitControls(); }
	private void InitControls() {
		// Builds the controls only once, guarded on _coords. The constructor, both properties and
		// _Ready all call this, so later calls return at once.
		if (_coords is not null) return;
		_coords = new Label { Name = "Coords", MouseFilter = MouseFilterEnum.Ignore, HorizontalAlignment = HorizontalAlignment.Center, ThemeTypeVariation = "InventoryReadout" };
		if (UiKit.FontHud is not null) _coords.AddThemeFontOverride("font", UiKit.FontHud);
		_coords.AddThemeColorOverride("font_color", ReadOutInk);
		_coords.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.9f));
		_coords.AddThemeConstantOverride("shadow_offset_y", 1);

		_windControl = new Label { Name = "WindIndicator", MouseFilter = MouseFilterEnum.Ignore, HorizontalAlignment = HorizontalAlignment.Center, ThemeTypeVariation = "InventoryReadout" };
		if (UiKit.FontHud is not null) _windControl.AddThemeFontOverride("font", UiKit.FontHud);
		_windControl.AddThemeColorOverride("font_color", ReadOutInk);
		_windControl.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.9f));
		_windControl.AddThemeConstantOverride("shadow_offset_y", 1);

		_windControl.Draw += DrawWindIndicator;
	}

	public override void _Ready() {
		InitControls();
		// A saved zoom replaces the default span, clamped to the zoom range.
		if (GameSettings.MinimapMetres > 0f) ViewMetres = Mathf.Clamp(GameSettings.MinimapMetres, MinMetres, MaxMetres);
		// The corner anchors only when the view is standalone; otherwise the scene sets the layout.
		MouseFilter = MouseFilterEnum.Ignore; ClipContents = true;
		if (Standalone) {
			AnchorLeft = AnchorRight = 1f; AnchorTop = AnchorBottom = 0f;
			OffsetLeft = -PanelSize - Margin; OffsetRight = -Margin; OffsetTop = Margin; OffsetBottom = Margin + PanelSize;
			
			// The readouts take the panel's top-right anchors. The coordinates sit 3 px under the
			// panel and are 16 px tall. The wind label follows after another 3 px gap.
			_coords.AnchorLeft = _coords.AnchorRight = AnchorLeft; _coords.AnchorTop = _coords.AnchorBottom = AnchorTop;
			_coords.OffsetLeft = -PanelSize - Margin; _coords.OffsetRight = -Margin; _coords.OffsetTop = Margin + PanelSize + 3; _coords.OffsetBottom = Margin + PanelSize + 19;
			// The readouts are added to the parent rather than to this view, so ClipContents does
			// not hide them below the panel.
			GetParent().AddChild(_coords);

			_windControl.AnchorLeft = _windControl.AnchorRight = AnchorLeft; _windControl.AnchorTop = _windControl.AnchorBottom = AnchorTop;
			_windControl.OffsetLeft = -PanelSize - Margin; _windControl.OffsetRight = -Margin; _windControl.OffsetTop = Margin + PanelSize + 22; _windControl.OffsetBottom = Margin + PanelSize + 38;
			GetParent().AddChild(_windControl);
		}
	}

	/// <inheritdoc />
	public override void _ExitTree() {
		if (Standalone) {
			// Only standalone views put the readouts in the parent, so only they free them.
			// IsInstanceValid skips labels that are already gone.
			if (GodotObject.IsInstanceValid(_coords)) _coords.QueueFree();
			if (GodotObject.IsInstanceValid(_windControl)) _windControl.QueueFree();
		}
	}

	/// <inheritdoc />
	public override void _Process(double delta) {
		// No tile store or no body: the minimap and its readouts hide and idle.
		if (Tiles is null || Body is null || !GodotObject.IsInstanceValid(Body)) { Visible = false; _coords.Visible = false; _windControl.Visible = false; return; }
		Visible = true; _coords.Visible = true; _windControl.Visible = true;
		Vector3 p = Body.GlobalPosition;
		Centre = new Vector2(p.X, p.Z); // follow the body
		// The panel is square, so its width is the whole span. The default 380 m across 190 px
		// gives 2 m per pixel. Before layout, Size.X is 0, so PanelSize stands in to avoid
		// dividing by zero.
		MetresPerPixel = ViewMetres / (Size.X > 0f ? Size.X : PanelSize); // square panel: width is the span
		_coords.Text = $"{p.X:0} , {p.Z:0}";

		// With no weather manager, the wind label keeps its last text.
		var wm = WeatherManager.Instance;
		if (wm is not null)
		{
			// When the label is centred, the leading spaces shift the text right so it clears the
			// arrow, which is drawn 25 px left of centre.
			_windControl.Text = _windControl.HorizontalAlignment == HorizontalAlignment.Right ? $"{wm.WindEffectiveSpeed:F1} m/s" : $"       {wm.WindEffectiveSpeed:F1} m/s";
			// Changing the text does not redraw the arrow, which is painted in the label's Draw
			// hook, so the label is queued for a redraw here.
			_windControl.QueueRedraw();
		}

		QueueRedraw();
	}

	/// <inheritdoc />
	public override void _Draw() { DrawGround(); DrawPeers(MarkerSize, false, true); if (Body is not null && GodotObject.IsInstanceValid(Body)) DrawMarker(Centre, Body.ModelYaw, MarkerSize); }

	private void DrawWindIndicator()
	{
		var wm = WeatherManager.Instance;
		if (wm is null) return;

		float speed = wm.WindEffectiveSpeed;
		float angleRad = Mathf.DegToRad(wm.WindAngleDegrees);
		// Angle 0 points along +X. Screen Y grows downward, so positive angles turn clockwise on
		// screen.
		Vector2 forward = new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad));

		Color arrowColor = ReadOutInk;
		// The checks run in rising order, so the last one that passes wins. Up to 10 m/s uses the
		// readout ink, above 10 yellow, above 20 orange, and above 30 red. The bounds are strict,
		// so exactly 10 stays ink.
		if (speed > 10f) arrowColor = Colors.Yellow;
		if (speed > 20f) arrowColor = Colors.Orange;
		if (speed > 30f) arrowColor = Colors.Red;

		float length = 12f;
		float thickness = 2f;

		Vector2 center;
		if (_windControl.HorizontalAlignment == HorizontalAlignment.Right)
		{
			string timeStr = $"{speed:F1} m/s";
			float panelWidth = 46f;
			if (UiKit.FontHud is not null)
			{
				// Measures the readout at font size 15 so the arrow can sit just left of
				// right-aligned text. The fallback width is 46 px.
				panelWidth = UiKit.FontHud.GetStringSize(timeStr, HorizontalAlignment.Left, -1, 15).X;
			}
			center = new Vector2(_windControl.Size.X - panelWidth - 14f, _windControl.Size.Y * 0.5f);
		}
		else
		{
			center = new Vector2(_windControl.Size.X / 2f - 25f, _windControl.Size.Y / 2f);
		}

		// The 12 px shaft is centred on the centre point, so its end is 6 px downwind, where the
		// head sits.
		Vector2 start = center - forward * (length / 2f);
		Vector2 end = center + forward * (length / 2f);

		_windControl.DrawLine(start, end, arrowColor, thickness, true);

		float headLength = 5f;
		// The head's two corners lie 5 px back from the tip, at ±30° from the shaft.
		Vector2 cross1 = end - forward.Rotated(Mathf.Pi / 6f) * headLength;
		Vector2 cross2 = end - forward.Rotated(-Mathf.Pi / 6f) * headLength;

		_windControl.DrawColoredPolygon(new Vector2[] { end, cross1, cross2 }, arrowColor);
	}
}
