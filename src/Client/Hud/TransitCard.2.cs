using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// Where the vehicle is going, and how long it is going to take.
///
/// The driver's ping is the assignment: the card reads it, turns it into a bearing and a
/// reckoning, and clears once the <i>vehicle</i> is there rather than when the driver
/// stops looking at it.
///
/// The destination is <b>captured</b>, not re-read: a ping born later than the one we
/// have is a new job, and a field that has simply emptied out (the pilot seat changed
/// hands, or the relay lost the peer) leaves the last route on screen rather than
/// silently reverting to nothing.
/// </summary>
public sealed partial class TransitCard : PanelContainer
{
    private readonly Label _title, _state, _route;
    private readonly ProgressBar _progress;
    /// <summary>
    /// -1 marks that no vehicle has been taken yet.
    /// </summary>
    private long _vehicleId = -1;
    private Vector2? _destination;
    /// <summary>
    /// Birth time of the captured ping; only a ping born strictly later than this replaces the
    /// route.
    /// </summary>
    private double _destinationBorn;
    /// <summary>
    /// Distance at capture, kept as the baseline for the progress bar.
    /// </summary>
    private float _startDistance;

    /// <summary>Within this of the destination, the route is delivered and the card clears.</summary>
    private const float ArriveMetres = 60f;

    public required PlayerController Body { get; init; }

    public TransitCard()
    {
        Name = nameof(TransitCard);
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeStyleboxOverride("panel", HoloStyle.Panel());
        // The vertical offset reuses ArriveMetres, so changing the arrival radius also moves the
        // card on screen.
        UiKit.AnchorTopRight(this, new Vector2(-16f, ArriveMetres), new Vector2(210f, 0f));

        var box = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(194f, 0f) };
        box.AddThemeConstantOverride("separation", 2);
        AddChild(box);

        _title = HoloStyle.CaptionLabel(string.Empty);
        box.AddChild(_title);

        _state = HoloStyle.ValueLabel(string.Empty, 15);
        box.AddChild(_state);

        _route = HoloStyle.CaptionLabel(string.Empty);
        _route.AddThemeColorOverride("font_color", HoloStyle.Amber);
        box.AddChild(_route);

        _progress = new ProgressBar { MouseFilter = MouseFilterEnum.Ignore, ShowPercentage = false, MaxValue = 1, CustomMinimumSize = new Vector2(0f, 3f) };
        _progress.AddThemeStyleboxOverride("background", new StyleBoxFlat { BgColor = new Color(1f, 1f, 1f, 0.10f) });
        _progress.AddThemeStyleboxOverride("fill", new StyleBoxFlat { BgColor = HoloStyle.Cyan });
        box.AddChild(_progress);
    }

    /// <summary>The captured route, in world metres; <c>null</c> means none to show.</summary>
    public Vector2? Destination => _destination;

    /// <summary>
    /// Looks for the driver's newer pings and, if there is one this card has not seen,
    /// makes <i>that</i> the route. A field that no longer holds the peer leaves the
    /// existing route alone (the pilot may have handed over), which is deliberate: a
    /// route that silently disappeared the moment the relay blinked would be worse than
    /// a stale one.
    /// </summary>
    private void FollowDriversPing(Vehicle vehicle, Vector3 at)
    {
        // With no pilot there is no peer to follow, so the current route stays as it is.
        if (vehicle.Pilot is not { } pilot) return;
        var field = PingField.Current;
        if (field == null) return;

        var peer = pilot.GetMultiplayerAuthority();
        foreach (var ping in field.Live)
        {
            // Skips other peers' pings and anything not newer, so a ping that has already been
            // captured is never taken again.
            if (ping.Peer != peer || ping.Born <= _destinationBorn) continue;
            _destinationBorn = ping.Born;
            _destination = ping.At;
            // Measured on the ground plane: the world X and Z of the vehicle against the ping's 2D
            // position.
            _startDistance = new Vector2(at.X, at.Z).DistanceTo(ping.At);
        }
    }

    private static string Clock(float seconds)
    {
        // Capped at 99:59, and negative times read as 0:00; for example, 125.4 seconds rounds to
        // 125 and shows "2:05".
        var s = Mathf.Clamp(Mathf.RoundToInt(seconds), 0, 99 * 60 + 59);
        return $"{s / 60}:{s % 60:00}";
    }

    private static void SetText(Label label, string text)
    {
        // Assigns only on a real change, so an unchanged text does not touch the label.
        if (label.Text != text) label.Text = text;
    }
}
