using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Inventory;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Vitals;

/// <summary>
/// The little vital-bars HUD strip. It reads the local player's PlayerVitals
/// component directly, so the bars are live without any extra sync.
///
/// Two modes, chosen by the constructor:
/// - standalone (default): the bottom-left strip, glass backing, vitals theme,
///   auto-grows with visible bars.
/// - embedded: fills the parent and centers the VitalBar tiles on a clear
///   backing; the panel we are mounted in supplies the chrome.
/// </summary>
public sealed partial class VitalBarsView : Control
{
	private readonly VitalBar _healthBar;
	private readonly VitalBar _staminaBar;
	private readonly VitalBar _sanityBar;
	private readonly VitalBar _comfortBar;
	private readonly VitalBar _hungerBar;
	private readonly VitalBar _thirstBar;
	private readonly VitalBar _airBar;
	private readonly bool _standalone;
	private PlayerVitals _vitals;

	/// <summary>
	/// Bind the view to a PlayerVitals component. Setting the same component
	/// again does nothing.
	/// </summary>
	public PlayerVitals Vitals
	{
		get => _vitals;
		set
		{
			// Rebinding the same component would otherwise unhook, rehook and repaint for nothing.
			if (ReferenceEquals(_vitals, value))
			{
				return;
			}

			// A component that has already been freed is only dropped, never unhooked.
			if (_vitals is not null && GodotObject.IsInstanceValid(_vitals))
			{
				_vitals.VitalsChanged -= OnVitalsChanged;
			}

			_vitals = value;

			if (_vitals is not null && GodotObject.IsInstanceValid(_vitals))
			{
				// Hook before the first paint so no change is missed between the two.
				_vitals.VitalsChanged += OnVitalsChanged;

				// Paint once right away so the bars show full state immediately
				// rather than waiting for the first change event.
				OnVitalsChanged(_vitals.CurrentHealth, _vitals.MaxHealth, _vitals.CurrentStamina, _vitals.MaxStamina, _vitals.CurrentSanity, _vitals.MaxSanity);
			}
		}
	}

	/// <summary>
	/// How many vital tiles the resting row has. The row's width is a
	/// pure function of this, so the embedded panel can size itself before it
	/// has ever bound a player.
	/// </summary>
	public static int BarCount => 6;

	/// <summary>The resting row width for BarCount tiles: 38px tiles + 10px gaps + 4px margin.</summary>
	public static float RowWidth => (BarCount * 38) + ((BarCount - 1) * 10) + 4;

	/// <summary>Live row width including the air tile while it is exposed.</summary>
	public float CurrentRowWidth
	{
		get
		{
			int count = BarCount;
			if (_airBar is not null && _airBar.Visible)
			{
				count += 1;
			}

			// Same formula as RowWidth, so keep the two in step. With air showing: 7*38 + 6*10 + 4
			// = 330, against 282 at rest.
			return (count * 38) + ((count - 1) * 10) + 4;
		}
	}

	/// <summary>
	/// Defaults to the standalone strip.
	/// </summary>
	public VitalBarsView() : this(true) { }

	/// <param name="standalone">The bottom-left HUD strip when true; a fill-the-parent tile mount when false.</param>
	public VitalBarsView(bool standalone)
	{
		_standalone = standalone;

		// The strip is display only, so clicks pass through to whatever is under it.
		MouseFilter = MouseFilterEnum.Ignore;
		Theme = InventoryTheme.ThemeVitals;

		if (standalone)
		{
			// Bottom-left corner of the screen.
			this.AnchorBottomLeft(new Vector2(20, -184), new Vector2(144, 168));
		}
		else
		{
			// Mounted by a parent that owns our rect; the minimum size keeps
			// the row from collapsing.
			CustomMinimumSize = new Vector2(120, 144);
			this.Fill();
		}

		PanelContainer glass = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		glass.Fill();
		if (standalone)
		{
			// The glass wraps the row with a margin.
			StyleBoxFlat glassStyle = InventoryTheme.Box(new Color(0.08f, 0.09f, 0.11f, 0.88f), new Color(0.24f, 0.27f, 0.32f, 0.7f), 1, 4);
			glassStyle.ContentMarginLeft = 10f;
			glassStyle.ContentMarginRight = 10f;
			glassStyle.ContentMarginTop = 8f;
			glassStyle.ContentMarginBottom = 8f;
			glass.AddThemeStyleboxOverride("panel", glassStyle);
		}
		else
		{
			// The mounting panel owns background and padding. A tiny card
			// inset keeps the tiles off the panel edge without double-backing.
			StyleBoxEmpty clearGlass = new StyleBoxEmpty { ContentMarginLeft = 2f, ContentMarginRight = 2f, ContentMarginTop = 2f, ContentMarginBottom = 2f };
			glass.AddThemeStyleboxOverride("panel", clearGlass);
		}
		AddChild(glass);

		HBoxContainer bars = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = Control.MouseFilterEnum.Ignore };
		bars.AddThemeConstantOverride("separation", 8);
		bars.Fill();
		glass.AddChild(bars);

		_healthBar = new VitalBar(VitalType.Health, "HP", new Color(0.88f, 0.24f, 0.24f), new Color(1f, 0.5f, 0.5f));
		bars.AddChild(_healthBar);

		_staminaBar = new VitalBar(VitalType.Stamina, "STM", new Color(0.92f, 0.7f, 0.2f), new Color(1f, 0.88f, 0.5f));
		bars.AddChild(_staminaBar);

		_sanityBar = new VitalBar(VitalType.Sanity, "SAN", new Color(0.6f, 0.4f, 0.98f), new Color(0.82f, 0.68f, 1f));
		bars.AddChild(_sanityBar);

		_comfortBar = new VitalBar(VitalType.Comfort, "COMF", new Color(0.24f, 0.82f, 0.68f), new Color(0.55f, 0.96f, 0.85f));
		bars.AddChild(_comfortBar);

		_hungerBar = new VitalBar(VitalType.Hunger, "FUD", new Color(0.78f, 0.52f, 0.24f), new Color(0.96f, 0.76f, 0.48f));
		bars.AddChild(_hungerBar);

		_thirstBar = new VitalBar(VitalType.Thirst, "H2O", new Color(0.28f, 0.62f, 0.9f), new Color(0.58f, 0.84f, 1f));
		bars.AddChild(_thirstBar);

		_airBar = new VitalBar(VitalType.Air, "AIR", new Color(0.2f, 0.72f, 0.9f), new Color(0.55f, 0.9f, 1f));
		// Air starts hidden so the resting row is BarCount tiles. Added last, it appears at the
		// right end.
		_airBar.Visible = false;
		bars.AddChild(_airBar);
	}

	public override void _ExitTree()
	{
		if (_vitals is not null && GodotObject.IsInstanceValid(_vitals))
		{
			_vitals.VitalsChanged -= OnVitalsChanged;
		}
	}

	public override void _Process(double delta)
	{
		// Read PlayerVitals state each frame; a freed component is skipped
		// by the validity check.
		if (_vitals is not null && GodotObject.IsInstanceValid(_vitals))
		{
			_healthBar.UpdateValues(_vitals.CurrentHealth, _vitals.MaxHealth);
			_staminaBar.UpdateValues(_vitals.CurrentStamina, _vitals.MaxStamina);
			_sanityBar.UpdateValues(_vitals.CurrentSanity, _vitals.MaxSanity);
			_comfortBar.UpdateValues(_vitals.CurrentComfort, _vitals.MaxComfort);
			// The comfort tile reads the felt temperature, and the bar fill
			// colour follows the same warmth.
			_comfortBar.ValueText = ComfortReadout.Text(_vitals.FeltTemperatureC);
			_comfortBar.BarColor = ComfortReadout.Colour(_vitals.FeltTemperatureC);
			_hungerBar.UpdateValues(_vitals.CurrentHunger, _vitals.MaxHunger);
			_thirstBar.UpdateValues(_vitals.CurrentThirst, _vitals.MaxThirst);

			// Air shows while submerged and stays visible until the local
			// player is back at full air.
			bool shouldShowAir = _vitals.IsSubmerged || _vitals.CurrentAir < _vitals.MaxAir - 0.5f;
			if (_airBar.Visible != shouldShowAir)
			{
				_airBar.Visible = shouldShowAir;
			}

			// A hidden air tile is not updated.
			if (shouldShowAir)
			{
				_airBar.UpdateValues(_vitals.CurrentAir, _vitals.MaxAir);
			}
		}
		else
		{
			// Detached or freed reference - hide the air bar so it doesn't
			// linger as a stale tile.
			if (_airBar.Visible)
			{
				_airBar.Visible = false;
			}
		}

		// Only the standalone strip sizes itself; in embedded mode the parent owns the rect.
		if (_standalone)
		{
			// Re-fit the anchored rect when visibility flips the natural width.
			// Cheap guard against float drift swapping the rect every frame.
			float needed = CurrentRowWidth;
			// Standalone never sets CustomMinimumSize in the constructor, so the first frame
			// always refits, e.g. to 282 wide with a rect of 306.
			if (Mathf.Abs(CustomMinimumSize.X - needed) > 0.5f)
			{
				// The height of 168 matches the anchored rect set in the constructor.
				CustomMinimumSize = new Vector2(needed, 168);
				this.AnchorBottomLeft(new Vector2(20, -184), new Vector2(needed + 24, 168));
			}
		}
	}

	/// <summary>
	/// Signature must match the VitalsChanged event. It only repaints three tiles early, because
	/// _Process rewrites them every frame anyway.
	/// </summary>
	private void OnVitalsChanged(float health, float maxHealth, float stamina, float maxStamina, float sanity, float maxSanity)
	{
		// The event carries health, stamina and sanity; the other tiles are
		// refreshed in _Process.
		_healthBar.UpdateValues(health, maxHealth);
		_staminaBar.UpdateValues(stamina, maxStamina);
		_sanityBar.UpdateValues(sanity, maxSanity);
	}
}
