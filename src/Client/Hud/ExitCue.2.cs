/*
 * Shows a HUD strip near the bottom centre of the screen that tells a seated player whether
 * leaving the current vehicle now is safe. Each frame, _Process reads the body's seat and asks the
 * static Judge for a verdict and a caption. It then writes them to two labels, changing text and
 * colour overrides only when they differ. Judge decides by vehicle type: height above ground for
 * helicopters and crafts, speed and keel depth for boats, and speed alone for anything else.
 */
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Client.Hud;

public sealed partial class ExitCue : PanelContainer
{
    private static readonly Color Good = new(0.5f, 0.88f, 0.62f);
    private static readonly Color Danger = new(1f, 0.36f, 0.32f);

    private readonly Label _key;
    private readonly Label _verdict;
    /// <summary>
    /// Seconds accumulated since the first frame, used as the clock for the danger flash.
    /// </summary>
    private float _pulse;
    /// <summary>
    /// Last colour applied to the verdict label, so the theme override is re-added only when the
    /// colour changes.
    /// </summary>
    private Color _drawn;

    public required PlayerController Body { get; init; }

    public ExitCue()
    {
        Name = "ExitCue";
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeStyleboxOverride("panel", HoloStyle.Panel(6f));

        // The anchors sit at the horizontal middle and the bottom edge, and the panel grows both
        // ways, so it stays centred; the offsets make it a 28-pixel strip 112 to 140 pixels above
        // the bottom.
        AnchorLeft = 0.5f;
        AnchorRight = 0.5f;
        AnchorTop = 1f;
        AnchorBottom = 1f;
        GrowHorizontal = GrowDirection.Both;
        OffsetTop = -140f;
        OffsetBottom = -112f;

        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 10);
        AddChild(row);

        _key = HoloStyle.CaptionLabel("HOLD E · LEAVE", 12);
        _key.AddThemeColorOverride("font_color", HoloStyle.Ink);
        row.AddChild(_key);

        _verdict = HoloStyle.CaptionLabel(string.Empty, 13);
        row.AddChild(_verdict);
    }

    public string Showing => _verdict.Text;

    public static (ExitVerdict Verdict, string Words) Judge(Vehicle vehicle)
    {
        var motion = vehicle.Motion;
        // Zeroing the vertical part makes speed count horizontal travel only, so a vehicle
        // dropping straight down reads 0.
        motion.Y = 0f;
        float speed = motion.Length();

        switch (vehicle)
        {
            case Helicopter ship:
            {
                float agl = ship.HeightAboveGround;
                if (agl > 6f)
                {
                    return (ExitVerdict.Danger, $"{agl:0} M DROP");
                }

                if (agl > 1.5f)
                {
                    return (ExitVerdict.Caution, $"LOW HOVER {agl:0} M");
                }

                // Hovering below 1.5 m breaks to the shared check after the switch.
                break;
            }

            case Craft craft:
            {
                float agl = craft.HeightAboveGround;
                if (agl > 6f)
                {
                    return (ExitVerdict.Danger, $"{agl:0} M DROP");
                }

                if (agl > 1.5f)
                {
                    return (ExitVerdict.Caution, $"HOVERING {agl:0} M");
                }

                break;
            }

            case Boat hull:
            {
                if (speed > 6f)
                {
                    // Converts m/s to knots: 8 m/s reads "MOVING 16 KN".
                    float knots = speed * 1.9438f;
                    return (ExitVerdict.Caution, $"MOVING {knots:0} KN");
                }

                if (hull.DepthUnderKeel > 1.4f)
                {
                    return (ExitVerdict.Caution, "INTO THE WATER");
                }

                return (ExitVerdict.Safe, "SAFE");
            }

            default:
                // Speeds are shown in km/h (×3.6): 25 m/s gives Danger "MOVING 90 KM/H", and 10
                // m/s gives Caution at 36 km/h.
                if (speed > 20f)
                {
                    return (ExitVerdict.Danger, $"MOVING {speed * 3.6f:0} KM/H");
                }

                if (speed > 6f)
                {
                    return (ExitVerdict.Caution, $"MOVING {speed * 3.6f:0} KM/H");
                }

                return (ExitVerdict.Safe, "SAFE");
        }

        // Horizontal speed above 3 m/s, or 10.8 km/h, still warns low aircraft.
        if (speed > 3f)
        {
            return (ExitVerdict.Caution, $"MOVING {speed * 3.6f:0} KM/H");
        }

        return (ExitVerdict.Safe, "SAFE");
    }

    public override void _Process(double delta)
    {
        _pulse += (float)delta;

        // With no valid body, seat or vehicle, nothing updates, and both labels keep their last
        // text.
        if (!GodotObject.IsInstanceValid(Body) || Body.CurrentSeat?.Vehicle is not { } vehicle || !GodotObject.IsInstanceValid(vehicle))
        {
            return;
        }

        var (verdict, words) = Judge(vehicle);

        if (_verdict.Text != words)
        {
            _verdict.Text = words;
        }

        var colour = verdict switch
        {
            ExitVerdict.Danger => Danger,
            ExitVerdict.Caution => HoloStyle.Amber,
            _ => Good,
        };

        float leaving = vehicle.LeaveProgress;
        if (leaving > 0f && verdict == ExitVerdict.Danger)
        {
            // Alpha swings between 0.1 and 1.0 about every 0.63 s, so the danger text flashes
            // while the leave is in progress.
            colour.A = 0.55f + (0.45f * Mathf.Sin(_pulse * 10f));
        }

        if (_drawn != colour)
        {
            _drawn = colour;
            _verdict.AddThemeColorOverride("font_color", colour);
        }

        // A LeaveProgress of 0.42 shows "LEAVING 42%".
        string hint = leaving > 0f
            ? $"LEAVING {Mathf.RoundToInt(leaving * 100f)}%"
            : "HOLD E · LEAVE";

        if (_key.Text != hint)
        {
            _key.Text = hint;
        }
    }
}
