using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Client.Vitals;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.World.Progression;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// The unfolded readout: every vital, the time, the weather, the grid and the
/// current directive in one sheet. It shares the compass band's upper edge,
/// so the two always read as one machine and never stack on top of each
/// other. Purely derived - it reads the same objects the other views do and
/// owns no state worth saving, which is why it has no scene twin and simply
/// appears when the play HUD spawns one.
/// </summary>
public sealed partial class GlanceView : PanelContainer
{
    private const float Width = 330f;

    private readonly Label _clock;
    /// <summary>
    /// Both arrays must hold as many entries as Rows, because the constructor fills them by Rows
    /// index.
    /// </summary>
    private readonly ProgressBar[] _bars = new ProgressBar[6];
    private readonly Label[] _values = new Label[6];
    private readonly Label _air;
    private readonly Label _wind;
    private readonly Label _grid;
    private readonly Label _place;
    private readonly Label _directive;

    private static readonly (string Name, Color Tint)[] Rows =
    {
        ("HEALTH",  new Color(0.88f, 0.24f, 0.24f)),
        ("STAMINA", new Color(0.92f, 0.7f, 0.2f)),
        ("SANITY",  new Color(0.6f, 0.4f, 0.98f)),
        ("COMFORT", new Color(0.24f, 0.82f, 0.68f)),
        ("FOOD",    new Color(0.78f, 0.52f, 0.24f)),
        ("WATER",   new Color(0.28f, 0.62f, 0.9f))
    };

    private float _alpha;
    private double _refreshIn;

    public PlayerController Body { get; set; }
    public PlayerVitals Vitals { get; set; }

    public System.Func<string> Place { get; set; }

    public bool Open { get; set; }

    /// <summary>
    /// Reports the current fade level, which lags behind Open while a fade is running.
    /// </summary>
    public float Openness => _alpha;

    public GlanceView()
    {
        Name = "Glance";
        // Ignore keeps the panel from swallowing clicks meant for the game beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;

        AddThemeStyleboxOverride("panel", HoloStyle.Panel());

        // Anchored to the middle-left and growing outward, so whatever the
        // player has placed in the corners above never has to move: the two
        // columns keep a clear gutter between them at any viewport size.
        this.AnchorCenterLeft(new Vector2(64f, -170f), new Vector2(Width, 0f));

        VBoxContainer box = new VBoxContainer();
        box.MouseFilter = MouseFilterEnum.Ignore;
        box.CustomMinimumSize = new Vector2(Width - 24f, 0f);
        box.AddThemeConstantOverride("separation", 4);
        AddChild(box);

        HBoxContainer head = new HBoxContainer();
        head.MouseFilter = MouseFilterEnum.Ignore;
        box.AddChild(head);

        Label headline = HoloStyle.CaptionLabel("ZALTENO LINK · FULL READOUT", 12);
        headline.AddThemeColorOverride("font_color", HoloStyle.Amber);
        headline.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(headline);

        _clock = HoloStyle.ValueLabel("--:--", 15);
        head.AddChild(_clock);

        for (int i = 0; i < Rows.Length; i++)
        {
            HBoxContainer row = new HBoxContainer();
            row.MouseFilter = MouseFilterEnum.Ignore;
            row.AddThemeConstantOverride("separation", 8);
            box.AddChild(row);

            Label label = HoloStyle.CaptionLabel(Rows[i].Name, 12);
            label.CustomMinimumSize = new Vector2(76f, 0f);
            row.AddChild(label);

            // MaxValue is 1, so the 0-1 fractions from Fraction are assigned directly.
            var bar = new ProgressBar { MouseFilter = MouseFilterEnum.Ignore, ShowPercentage = false, MaxValue = 1d };
            bar.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            bar.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            bar.CustomMinimumSize = new Vector2(0f, 6f);
            bar.AddThemeStyleboxOverride("background",
                new StyleBoxFlat { BgColor = new Color(1f, 1f, 1f, 0.1f) });
            bar.AddThemeStyleboxOverride("fill",
                new StyleBoxFlat { BgColor = Rows[i].Tint });
            row.AddChild(bar);
            _bars[i] = bar;

            Label value = HoloStyle.ValueLabel("100", 14);
            value.CustomMinimumSize = new Vector2(34f, 0f);
            value.HorizontalAlignment = HorizontalAlignment.Right;
            row.AddChild(value);
            _values[i] = value;
        }

        box.AddChild(UiKit.Gap(4));

        _place = HoloStyle.ValueLabel(string.Empty, 14);
        box.AddChild(_place);

        _air = HoloStyle.CaptionLabel(string.Empty, 12);
        box.AddChild(_air);

        _wind = HoloStyle.CaptionLabel(string.Empty, 12);
        box.AddChild(_wind);

        _grid = HoloStyle.CaptionLabel(string.Empty, 12);
        box.AddChild(_grid);

        box.AddChild(UiKit.Gap(4));

        Label directiveCap = HoloStyle.CaptionLabel("DIRECTIVE", 12);
        directiveCap.AddThemeColorOverride("font_color", HoloStyle.Amber);
        box.AddChild(directiveCap);

        _directive = HoloStyle.ValueLabel(string.Empty, 14);
        _directive.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        box.AddChild(_directive);
    }

    public override void _Process(double delta)
    {
        float d = (float)delta;

        // Fading in takes 0.1 s and fading out 0.2 s. At 60 fps a frame step is about 0.167 going
        // in and 0.083 going out, so the panel is opaque after about 6 frames and gone after about
        // 12.
        _alpha = Mathf.MoveToward(_alpha, Open ? 1f : 0f, d / (Open ? 0.10f : 0.2f));
        // MoveToward lands exactly on its target, so the panel stays visible through the whole
        // fade-out and hides only once alpha reaches 0.
        Visible = _alpha > 0f;
        Modulate = new Color(1f, 1f, 1f, _alpha);

        // Zeroing the countdown while hidden makes the first visible frame refresh at once, so a
        // reopened panel never shows stale numbers.
        if (!Visible) { _refreshIn = 0d; return; }

        _refreshIn -= delta;
        if (_refreshIn > 0d) return;
        // Refreshes five times a second while any part of the panel is visible.
        _refreshIn = 0.2d;
        Refresh();
    }

    private void Refresh()
    {
        TimeManager clock = TimeManager.Instance;
        if (clock != null)
        {
            _clock.Text = (string)$"{clock.Hour:D2}:{clock.Minute:D2}";
        }

        PlayerVitals vitals = Vitals;
        // The vitals node may have been freed while this reference is still held, so a plain null
        // check is not enough.
        if (vitals != null && GodotObject.IsInstanceValid(vitals))
        {
            // This order must match Rows. Refresh indexes bars and labels by position, and index 3
            // is taken to be COMFORT.
            float[] fractions =
            {
                Fraction(vitals.CurrentHealth, vitals.MaxHealth),
                Fraction(vitals.CurrentStamina, vitals.MaxStamina),
                Fraction(vitals.CurrentSanity, vitals.MaxSanity),
                Fraction(vitals.CurrentComfort, vitals.MaxComfort),
                Fraction(vitals.CurrentHunger, vitals.MaxHunger),
                Fraction(vitals.CurrentThirst, vitals.MaxThirst)
            };
            for (int i = 0; i < fractions.Length; i++)
            {
                _bars[i].Value = fractions[i];
                // Percentages, not raw internal numbers: "Comfort 62" means
                // nothing to a player, and a 0-100 scale matches every other
                // gauge in the game.
                // Comfort is shown as the temperature the player actually feels,
                // because that is the number of consequence and the only way
                // to understand what "Comfort 9" costs.
                _values[i].Text = i == 3
                    ? ComfortReadout.Text(vitals.FeltTemperatureC)
                    : (string)$"{Mathf.RoundToInt(fractions[i] * 100f)}";

                // Values under 40% turn amber. The comfort row is tinted by its fraction even
                // though its text shows a temperature.
                _values[i].AddThemeColorOverride("font_color",
                    fractions[i] < 0.4f ? HoloStyle.Amber : HoloStyle.Ink);
            }
        }

        _place.Text = Place?.Invoke() ?? string.Empty;

        WeatherManager weather = WeatherManager.Instance;
        if (weather != null)
        {
            WeatherSample sample = weather.AtPlayer;
            _air.Text = (string)$"AIR {GameSettings.Degrees(sample.TemperatureC)}{GameSettings.DegreeSymbol}"
                      + $"  ·  HUMIDITY {Mathf.Clamp(sample.Humidity, 0f, 1f) * 100f:0}%";

            // The wind velocity is the direction it is blowing toward, so its
            // bearing is where it came from.
            float from = (float)Mathf.PosMod(Mathf.RadToDeg(Mathf.Atan2(sample.Wind.X, -sample.Wind.Y)) + 180d, 360d);
            // The bearing snaps to the nearest 45 degrees, and 350 snaps to 360, not 0. LabelOf
            // therefore receives multiples of 45 from 0 to 360 inclusive.
            _wind.Text = (string)$"WIND {sample.WindSpeed:0} M/S FROM {CompassRibbon.LabelOf(Mathf.RoundToInt(from / 45f) * 45)}";
        }

        PlayerController body = Body;
        if (body != null && GodotObject.IsInstanceValid(body))
        {
            Vector3 at = body.GlobalPosition;
            // Godot's Y axis is up, so the map grid is X and Z and the altitude is Y.
            _grid.Text = (string)$"GRID {at.X:0} / {at.Z:0}  ·  ALT {at.Y:0} M";
        }

        _directive.Text = CurrentDirective();
    }

    /// <summary>
    /// Returns the first in-progress objective in catalog order. If none is in progress, including
    /// when the catalog is empty, it returns the completion line.
    /// </summary>
    private static string CurrentDirective()
    {
        JournalStore journal = JournalStore.Current;
        foreach (SurvivalObjective objective in ObjectivesCatalog.All)
        {
            if (journal.GetObjectiveState(objective.Id) == ObjectiveState.InProgress)
                return (string)$"{objective.Title}  ·  {journal.GetObjectiveProgress(objective.Id)} / {objective.TargetCount}";
        }
        return "All directives complete";
    }

    /// <summary>
    /// If max is zero or negative, the bar shows full instead of dividing by zero. Over-full or
    /// negative values are clamped, so current 45 of max 60 gives 0.75 and 70 of 60 gives 1.
    /// </summary>
    private static float Fraction(float current, float max)
        => max > 0f ? Mathf.Clamp(current / max, 0f, 1f) : 1f;
}
