using Godot;
using System;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.World.Progression;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// The full-detail readout, left of center: vitals as bars, the sky and air and grid, and the
/// directive you are meant to be doing. Not a toast, not a notification: the same branded
/// material, as a console, visible while held open and faded out when released.
/// </summary>
public sealed partial class GlanceView : PanelContainer
{
    private static readonly (string Name, Color Tone)[] Rows =
    {
        ("HEALTH",  new Color(0.88f, 0.24f, 0.24f, 1f)),
        ("STAMINA", new Color(0.92f, 0.70f, 0.20f, 1f)),
        ("SANITY",  new Color(0.60f, 0.40f, 0.98f, 1f)),
        ("COMFORT", new Color(0.24f, 0.82f, 0.68f, 1f)),
        ("FOOD",    new Color(0.78f, 0.52f, 0.24f, 1f)),
        ("WATER",   new Color(0.28f, 0.62f, 0.90f, 1f))
    };

    private const float Width = 330f;

    private readonly Label _clock;
    /// <summary>
    /// Sized to the six entries in Rows; adding a row needs these lengths and the values array in
    /// Refresh changed together.
    /// </summary>
    private readonly ProgressBar[] _bars = new ProgressBar[6];
    private readonly Label[] _values = new Label[6];
    private readonly Label _air, _wind, _grid, _place, _directive;

    private float _alpha;
    private double _refreshIn;

    /// <summary>The local player, whose position the readout follows.</summary>
    public PlayerController? Body { get; set; }

    /// <summary>The legible vitals provider.</summary>
    public PlayerVitals? Vitals { get; set; }

    /// <summary>The current cell's friendly name, read on each refresh.</summary>
    public Func<string> Place { get; set; } = static () => string.Empty;

    public bool Open { get; set; }

    public float Openness => _alpha;

    public GlanceView()
    {
        Name = "Glance";
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
        AddThemeStyleboxOverride("panel", HoloStyle.Panel());
        UiKit.AnchorCenterLeft(this, new Vector2(64f, -170f), new Vector2(Width, 0f));

        var column = new VBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(Width - 24f, 0f)
        };
        column.AddThemeConstantOverride("separation", 4);
        AddChild(column);

        // Header: the "console open" label, left, and the game clock.
        var header = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        column.AddChild(header);
        var title = HoloStyle.CaptionLabel("ZALTENO LINK · FULL READOUT", 12);
        title.AddThemeColorOverride("font_color", HoloStyle.Amber);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        header.AddChild(title);
        _clock = HoloStyle.ValueLabel("--:--", 15);
        header.AddChild(_clock);

        // Vitals, each a name, a holographic bar, and a number.
        foreach (var row in Rows)
        {
            var line = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            line.AddThemeConstantOverride("separation", 8);
            column.AddChild(line);

            var name = HoloStyle.CaptionLabel(row.Name, 12);
            name.CustomMinimumSize = new Vector2(76f, 0f);
            line.AddChild(name);

            var bar = new ProgressBar
            {
                MouseFilter = MouseFilterEnum.Ignore,
                ShowPercentage = false,
                MaxValue = 1,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
                CustomMinimumSize = new Vector2(0f, 6f)
            };
            // A faint empty track, the row's own tone filling left to right as the value changes.
            bar.AddThemeStyleboxOverride("background", new StyleBoxFlat
            {
                BgColor = new Color(1f, 1f, 1f, 0.10f)
            });
            bar.AddThemeStyleboxOverride("fill", new StyleBoxFlat { BgColor = row.Tone });
            line.AddChild(bar);
            // IndexOf relies on every Rows entry being distinct; two equal name and tone pairs
            // would write to the same slot and leave one null.
            _bars[Array.IndexOf(Rows, row)] = bar;

            var value = HoloStyle.ValueLabel("100", 14);
            value.CustomMinimumSize = new Vector2(34f, 0f);
            value.HorizontalAlignment = HorizontalAlignment.Right;
            line.AddChild(value);
            _values[Array.IndexOf(Rows, row)] = value;
        }

        column.AddChild(UiKit.Gap(4));

        // Where you are, and the sky and air around you, in numbers rather than excuses.
        _place = HoloStyle.ValueLabel(string.Empty, 14);
        column.AddChild(_place);
        _air = HoloStyle.CaptionLabel(string.Empty, 12);
        column.AddChild(_air);
        _wind = HoloStyle.CaptionLabel(string.Empty, 12);
        column.AddChild(_wind);
        _grid = HoloStyle.CaptionLabel(string.Empty, 12);
        column.AddChild(_grid);

        column.AddChild(UiKit.Gap(4));

        // What you are meant to be doing now, pulled from the very data that tracks it.
        var orderLabel = HoloStyle.CaptionLabel("DIRECTIVE", 12);
        orderLabel.AddThemeColorOverride("font_color", HoloStyle.Amber);
        column.AddChild(orderLabel);
        _directive = HoloStyle.ValueLabel(string.Empty, 14);
        _directive.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        column.AddChild(_directive);
    }

    public override void _Process(double delta)
    {
        float fade = Open ? 0.10f : 0.20f;
        // Fade time in seconds: a full 0-to-1 swing takes 0.10 s while opening and 0.20 s while
        // closing, since the step per frame is delta divided by that time.
        _alpha = Mathf.MoveToward(_alpha, Open ? 1f : 0f, (float)delta / fade);
        // The node is hidden only once fully faded, so _Process returns early and skips refreshes
        // while closed.
        Visible = _alpha > 0.00f;
        Modulate = new Color(1f, 1f, 1f, _alpha);
        if (!Visible)
        {
            // Zeroing the countdown makes the first visible frame after reopening refresh at once
            // instead of showing stale text.
            _refreshIn = 0d;
            return;
        }

        // Five refreshes a second are plenty; nobody reads a readout faster than that.
        _refreshIn -= delta;
        if (_refreshIn > 0d) return;
        // The countdown is reset rather than carried over, so a late frame pushes the next refresh
        // back instead of catching up.
        _refreshIn = 0.2d;

        Refresh();
    }

    private void Refresh()
    {
        var sky = TimeManager.Instance;
        if (sky is not null) _clock.Text = $"{sky.Hour:D2}:{sky.Minute:D2}";

        if (Vitals is not null && GodotObject.IsInstanceValid(Vitals))
        {
            // Values in widget order.
            float[] values =
            {
                Fraction(Vitals.CurrentHealth, Vitals.MaxHealth),
                Fraction(Vitals.CurrentStamina, Vitals.MaxStamina),
                Fraction(Vitals.CurrentSanity, Vitals.MaxSanity),
                Fraction(Vitals.CurrentComfort, Vitals.MaxComfort),
                Fraction(Vitals.CurrentHunger, Vitals.MaxHunger),
                Fraction(Vitals.CurrentThirst, Vitals.MaxThirst)
            };
            for (int i = 0; i < values.Length; i++)
            {
                _bars[i].Value = values[i];
                _values[i].Text = Mathf.RoundToInt(values[i] * 100f).ToString();
                // A gauge running low earns the warning color.
                _values[i].AddThemeColorOverride("font_color", values[i] < 0.4f ? HoloStyle.Amber : HoloStyle.Ink);
            }
        }

        // Without a Place delegate the line is blanked; weather, grid and clock instead keep their
        // last text when their source is missing.
        _place.Text = Place?.Invoke() ?? string.Empty;

        var weather = WeatherManager.Instance;
        if (weather is not null)
        {
            var sample = weather.AtPlayer;
            _air.Text = $"AIR {sample.TemperatureC:0}°C  ·  HUMIDITY {Mathf.Clamp(sample.Humidity, 0f, 1f) * 100f:0}%";
            // Wind bearing from the sample's own vector.
            float bearing = Mathf.PosMod(Mathf.RadToDeg(Mathf.Atan2(sample.Wind.X, -sample.Wind.Y)) + 180f, 360f);
            // Snaps the bearing to the nearest 45 degrees for the label lookup, e.g. 337.5 or more
            // rounds to 360, so LabelOf is handed 360 as well as 0..315.
            _wind.Text = $"WIND {sample.WindSpeed:0} M/S FROM {CompassRibbon.LabelOf(Mathf.RoundToInt(bearing / 45f) * 45)}";
        }

        var body = Body;
        if (body is not null && GodotObject.IsInstanceValid(body))
        {
            var at = body.GlobalPosition;
            _grid.Text = $"GRID {at.X:0} / {at.Z:0}  ·  ALT {at.Y:0} M";
        }

        _directive.Text = CurrentDirective();
    }

    private static string CurrentDirective()
    {
        var journal = JournalStore.Current;
        foreach (var order in ObjectivesCatalog.All)
        {
            // The first in-progress objective in catalog order wins, so catalog order decides
            // which directive shows when several run at once.
            if (journal.GetObjectiveState(order.Id) != ObjectiveState.InProgress) continue;
            return $"{order.Title}  ·  {journal.GetObjectiveProgress(order.Id)} / {order.TargetCount}";
        }
        return "All directives complete";
    }

    /// <summary>
    /// Written as !(max &gt; 0f) so a zero, negative or NaN maximum reads as a full gauge of 1
    /// rather than dividing by it; e.g. 30 of 120 gives 0.25, and 150 of 120 clamps to 1.
    /// </summary>
    private static float Fraction(float current, float max) => !(max > 0f) ? 1f : Mathf.Clamp(current / max, 0f, 1f);
}
