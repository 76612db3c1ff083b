using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// The prompt shown while seated: the key to hold to leave the vehicle, the hold's progress,
/// and a verdict on what leaving would mean right now. The verdict covers a drop from a
/// helicopter or craft, an ejection from a jet, stepping off a boat into deep water, and
/// jumping from a moving vehicle. A figure is shown when one exists; otherwise a word.
/// Green SAFE means nothing stands in the way.
/// </summary>
public sealed partial class ExitCue : PanelContainer
{
    private readonly Label _key;
    private readonly Label _verdict;
    private float _pulse;
    /// <summary>
    /// This starts as transparent black, which no tone equals, so the first frame always applies a
    /// colour.
    /// </summary>
    private Color _drawn;

    private static readonly Color Good = new(0.50f, 0.88f, 0.62f, 1f);
    private static readonly Color Danger = new(1.00f, 0.36f, 0.32f, 1f);

    public required PlayerController Body { get; init; }

    public ExitCue()
    {
        Name = "ExitCue";
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeStyleboxOverride("panel", HoloStyle.Panel());
        AnchorLeft = 0.5f;
        AnchorRight = 0.5f;
        AnchorTop = 1f;
        AnchorBottom = 1f;
        GrowHorizontal = GrowDirection.Both;
        OffsetTop = -140f;
        OffsetBottom = -112f;

        HBoxContainer row = new() { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 10);
        AddChild(row);

        _key = HoloStyle.CaptionLabel(HoldToLeave);
        _key.AddThemeColorOverride("font_color", HoloStyle.Ink);
        row.AddChild(_key);

        _verdict = HoloStyle.CaptionLabel(string.Empty, 13);
        row.AddChild(_verdict);
    }

    /// <summary>The verdict line currently shown.</summary>
    public string Showing => _verdict.Text;

    private static string HoldToLeave =>
        $"HOLD {ActionKeys.Of("interact").ToUpperInvariant()} · LEAVE";

    /// <summary>What leaving the given vehicle would mean right now, with the line to show.</summary>
    public static (ExitVerdict Verdict, string Line) Judge(Vehicle vehicle)
    {
        // Only horizontal speed counts, so climbing or sinking never reads as moving. For example,
        // motion (3, -10, 4) gives a speed of 5 m/s.
        Vector3 motion = vehicle.Motion with { Y = 0f };
        float speed = (float)motion.Length();

        switch (vehicle)
        {
            case Helicopter heli:
            {
                float agl = heli.HeightAboveGround;
                // Above 6 m is Danger and 1.5 to 6 m is Caution. Speed matters only below 1.5 m.
                // The "0" format rounds, so 5.8 m reads "6 M" in amber.
                if (agl > 6f)
                    return (ExitVerdict.Danger, $"{agl:0} M DROP");
                if (agl > 1.5f)
                    return (ExitVerdict.Caution, $"LOW HOVER {agl:0} M");
                if (speed > 3f)
                    return (ExitVerdict.Caution, $"MOVING {speed * 3.6f:0} KM/H");
                return (ExitVerdict.Safe, "SAFE");
            }
            case Craft craft:
            {
                float agl = craft.HeightAboveGround;
                if (agl > 6f)
                    return (ExitVerdict.Danger, $"{agl:0} M DROP");
                if (agl > 1.5f)
                    return (ExitVerdict.Caution, $"HOVERING {agl:0} M");
                if (speed > 3f)
                    return (ExitVerdict.Caution, $"MOVING {speed * 3.6f:0} KM/H");
                return (ExitVerdict.Safe, "SAFE");
            }
            // This guarded case must stay above the plain Jet case. An airborne jet is always
            // Caution, whatever its height.
            case Jet jet when !jet.WeightOnWheels:
                return (ExitVerdict.Caution, $"EJECT · {jet.HeightAboveGround:0} M AGL");
            case Jet jet:
                return jet.ForwardSpeed > 6f
                    ? (ExitVerdict.Caution, $"EJECT · {jet.ForwardSpeed * 3.6f:0} KM/H")
                    : (ExitVerdict.Safe, "SAFE");
            case Boat boat:
            {
                // Speed is checked before depth, so a fast boat over deep water shows its speed
                // rather than the water warning.
                if (speed > 6f)
                    return (ExitVerdict.Caution, $"MOVING {speed * 1.9438f:0} KN");
                if (boat.DepthUnderKeel > 1.4f)
                    return (ExitVerdict.Caution, "INTO THE WATER");
                return (ExitVerdict.Safe, "SAFE");
            }
            default:
                if (speed > 20f)
                    return (ExitVerdict.Danger, $"MOVING {speed * 3.6f:0} KM/H");
                if (speed > 6f)
                    return (ExitVerdict.Caution, $"MOVING {speed * 3.6f:0} KM/H");
                return (ExitVerdict.Safe, "SAFE");
        }
    }

    public override void _Process(double delta)
    {
        _pulse += (float)delta;

        // Without a valid seated vehicle, both labels keep their last text and colour.
        if (!GodotObject.IsInstanceValid(Body) || Body.CurrentSeat?.Vehicle is not { } vehicle ||
            !GodotObject.IsInstanceValid(vehicle))
        {
            return;
        }

        (ExitVerdict verdict, string line) = Judge(vehicle);

        if (_verdict.Text != line)
            _verdict.Text = line;

        Color tone = verdict switch
        {
            ExitVerdict.Danger => Danger,
            ExitVerdict.Caution => HoloStyle.Amber,
            _ => Good,
        };
        float progress = vehicle.LeaveProgress;
        // The pulse runs only while a hold is under way and leaving is dangerous. Alpha swings
        // between 0.1 and 1.0.
        if (progress > 0f && verdict == ExitVerdict.Danger)
            tone.A = 0.55f + (0.45f * Mathf.Sin(_pulse * 10f));
        if (_drawn != tone)
        {
            _drawn = tone;
            _verdict.AddThemeColorOverride("font_color", tone);
        }

        // The key line says whether the hold would eject or simply leave, and shows the
        // hold's progress while it runs.
        bool eject = Body.CurrentSeat is { } seat && vehicle.ShouldEjectOnLeave(seat);
        // For example, progress 0.374 shows "LEAVING 37%".
        string key = progress > 0f
            ? $"{(eject ? "EJECTING" : "LEAVING")} {Mathf.RoundToInt(progress * 100f)}%"
            : eject
                ? $"HOLD {ActionKeys.Of("interact").ToUpperInvariant()} · EJECT"
                : HoldToLeave;
        if (_key.Text != key)
            _key.Text = key;
    }
}
