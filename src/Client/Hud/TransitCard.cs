using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// The card shown while riding a vehicle: a title, the ride's state, the route to
/// the driver's pinged destination and a progress bar along it. Sits top-right.
/// </summary>
public sealed partial class TransitCard : PanelContainer
{
    const float ArriveMetres = 60f;

    readonly Label _title;
    readonly Label _state;
    readonly Label _route;
    readonly ProgressBar _progress;

    public required PlayerController Body { get; init; }

    public TransitCard()
    {
        Name = "TransitCard";
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeStyleboxOverride("panel", HoloStyle.Panel(8));
        UiKit.AnchorTopRight(this, new Vector2(-16, 60), new Vector2(210, 0));

        var column = new VBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new(194, 0),
        };
        column.AddThemeConstantOverride("separation", 2);
        AddChild(column);

        _title = HoloStyle.CaptionLabel(string.Empty, 11);
        column.AddChild(_title);
        _state = HoloStyle.ValueLabel(string.Empty, 15);
        column.AddChild(_state);
        _route = HoloStyle.CaptionLabel(string.Empty, 11);
        _route.AddThemeColorOverride("font_color", HoloStyle.Amber);
        column.AddChild(_route);

        _progress = new ProgressBar
        {
            MouseFilter = MouseFilterEnum.Ignore,
            ShowPercentage = false,
            CustomMinimumSize = new(0, 3),
            MaxValue = 1,
        };
        _progress.AddThemeStyleboxOverride("background",
            new StyleBoxFlat { BgColor = new(1f, 1f, 1f, 0.1f) });
        _progress.AddThemeStyleboxOverride("fill",
            new StyleBoxFlat { BgColor = HoloStyle.Cyan });
        column.AddChild(_progress);
    }

    // The driver's newest ping becomes the destination once it arrives.
    long _vehicleId = -1;
    Vector2? _destination;

    /// Minutes and seconds, clamped rather than wrapped so a long trip reads 99:59.
    static string Clock(float seconds)
    {
        // Clamped to 0..5999: 125.4 s gives "2:05", and negatives read "0:00".
        int total = Mathf.Clamp(Mathf.RoundToInt(seconds), 0, 100 * 60 - 1);
        return $"{total / 60}:{total % 60:00}";
    }

    /// <summary>
    /// Starts at -1 so that a ping born at zero is still taken.
    /// </summary>
    double _destinationBorn = -1;
    float _startDistance;

    /// <summary>Where the driver's ping asked the vehicle to go, or null while
    /// no ping has been taken up.</summary>
    public Vector2? Destination => _destination;

    void FollowDriversPing(Vehicle vehicle, Vector3 at)
    {
        // Pings are matched by the pilot's multiplayer authority; only one newer
        // than the current destination replaces it.
        var pilot = vehicle.Pilot;
        // With no pilot or no ping field, the current destination is kept.
        if (pilot == null || PingField.Current is not { } field)
            return;
        long peer = pilot.GetMultiplayerAuthority();
        // The threshold only rises, so after the loop the destination is this pilot's newest ping,
        // whatever order Live holds them in.
        foreach (var ping in field.Live)
        {
            if (ping.Peer != peer || ping.Born <= _destinationBorn)
                continue;
            _destinationBorn = ping.Born;
            _destination = ping.At;
            // Measured on the ground plane with height ignored, from where the vehicle was when
            // the ping was taken up.
            _startDistance = (float)new Vector2(at.X, at.Z).DistanceTo(ping.At);
        }
    }

    static void SetText(Label label, string text)
    {
        // Writes only on a change, so repeated calls leave an unchanged label untouched.
        if (label.Text != text)
            label.Text = text;
    }
}
