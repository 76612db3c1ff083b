using System.Diagnostics;
using System.Linq;
using Godot;
using Zalteno.Core.Net;

namespace Zalteno.Core.App;

/// <summary>
/// Takes the client down to a trickle while the player is off it, and puts it back when they return.
/// </summary>
/// <remarks>
/// Three things are done while the window is unfocused:
/// <list type="bullet">
/// <item> The master bus is muted. </item>
/// <item> The frame rate cap is set to <see cref="BackgroundFps" />, or <see cref="HostBackgroundFps" /> while hosting
/// other players. </item>
/// <item> The process priority is lowered to <c>BelowNormal</c>, unless hosting other players. </item>
/// </list>
/// </remarks>
public sealed partial class BackgroundThrottle : Node
{
    /// <summary>The cap used while the window is unfocused, unless this process hosts other players.</summary>
    private const int BackgroundFps = 20;

    /// <summary>
    /// The cap used while the window is unfocused and this process hosts other players.
    /// </summary>
    private const int HostBackgroundFps = 30;

    private bool _background;
    private int _fpsBefore;
    /// <summary>
    /// Whether the master bus was already muted on entering the background, so that leaving puts it back as it was.
    /// </summary>
    private bool _muteBefore;
    private ProcessPriorityClass? _priorityBefore;
    private bool _enabled;

    public override void _Ready()
    {
        // Screenshot, performance, movie and self-test runs must render every frame, so they are never throttled.
        string[] args = [.. OS.GetCmdlineArgs(), .. OS.GetCmdlineUserArgs()];
        // Prefix matches, so forms like "--perf=..." or "--shot-dir" are also caught.
        bool harness = args.Any(a => a.StartsWith("--shot", System.StringComparison.Ordinal) ||
            a.StartsWith("--perf", System.StringComparison.Ordinal) ||
            a.StartsWith("--write-movie", System.StringComparison.Ordinal) ||
            a.StartsWith("--selftest", System.StringComparison.Ordinal));
        _enabled = !LaunchOptions.Headless && !harness && !args.Contains("--no-background-throttle");
        // Subscribed even when throttling is off; Remute returns early unless in the background.
        GameSettings.OnSettingsChanged += Remute;

        if (!_enabled)
        {
            return;
        }
        // The window may already be unfocused at start, when no focus-out notification arrives.
        GetTree().CreateTimer(1.0, processAlways: true, processInPhysics: false, ignoreTimeScale: false).Timeout += () =>
        {
            // Enter() does nothing if the client is already in the background.
            if (GodotObject.IsInstanceValid(this) && !DisplayServer.WindowIsFocused())
            {
                Enter();
            }
        };
    }

    public override void _ExitTree()
    {
        // Restores the sound, frame rate and priority on the way out.
        GameSettings.OnSettingsChanged -= Remute;
        // Leave does nothing unless in the background, so this is harmless when throttling was
        // never entered.
        Leave();
    }

    public override void _Notification(int what)
    {
        if (!_enabled)
        {
            return;
        }

        // Notification codes are compared as long because the engine constants are long.
        switch ((long)what)
        {
            case NotificationApplicationFocusOut:
                Enter();
                break;
            case NotificationApplicationFocusIn:
                Leave();
                break;
        }
    }

    public bool InBackground => _background;

    private void Enter()
    {
        if (_background)
        {
            return;
        }

        _background = true;

        // While hosting other players the frame rate is kept higher and the priority is not lowered.
        bool hosting = GameSession.Current?.Host?.Players
            .Any(p => !p.IsLocalHost) == true;

        int masterBus = MasterBus;
        // The earlier mute state is kept so that a player who had already muted stays muted after
        // leaving.
        _muteBefore = masterBus >= 0 && AudioServer.IsBusMute(masterBus);
        if (masterBus >= 0)
        {
            AudioServer.SetBusMute(masterBus, true);
        }

        // The previous cap is kept so leaving restores it; an uncapped game is capped at the background rate.
        _fpsBefore = Engine.MaxFps;
        int cap = hosting ? HostBackgroundFps : BackgroundFps;
        // An existing cap is lowered, never raised: a 144 fps cap becomes 20, a 15 fps cap stays
        // 15, and 0 (uncapped) becomes 20.
        Engine.MaxFps = _fpsBefore > 0 ? System.Math.Min(_fpsBefore, cap) : cap;

        // Reset first so Leave restores a priority only when this entry actually changed it.
        _priorityBefore = null;
        if (!hosting)
        {
            try
            {
                using Process current = Process.GetCurrentProcess();
                _priorityBefore = current.PriorityClass;
                current.PriorityClass = ProcessPriorityClass.BelowNormal;
            }
            catch (System.Exception ex)
            {
                // A denied priority change is never worth failing anything over.
                GD.Print($"[background] could not lower the process priority: {ex.Message}");
            }
        }

        GD.Print($"[background] window inactive: muted, {Engine.MaxFps} fps cap" +
            (_priorityBefore is null ? string.Empty : ", below-normal priority"));
    }

    private void Leave()
    {
        if (!_background)
        {
            return;
        }

        _background = false;

        int masterBus = MasterBus;
        if (masterBus >= 0)
        {
            AudioServer.SetBusMute(masterBus, _muteBefore);
        }

        // Restores the saved cap, including 0 for uncapped.
        Engine.MaxFps = _fpsBefore;

        if (_priorityBefore is ProcessPriorityClass priority)
        {
            try
            {
                using Process current = Process.GetCurrentProcess();
                current.PriorityClass = priority;
            }
            catch (System.Exception)
            {
            }

            _priorityBefore = null;
        }

        GD.Print("[background] window active again: sound, frame rate and priority restored");
    }

    private void Remute()
    {
        if (!_background)
        {
            return;
        }

        int masterBus = MasterBus;
        if (masterBus >= 0)
        {
            // A settings change while in the background may have reapplied the player's mute
            // choice; it is saved as the state to restore and the bus is muted again.
            _muteBefore = AudioServer.IsBusMute(masterBus);
            AudioServer.SetBusMute(masterBus, true);
        }
    }

    /// <summary>
    /// -1 when no bus has this name, which every caller checks before touching the bus.
    /// </summary>
    private static int MasterBus => AudioServer.GetBusIndex(Interned.Name("Master"));
}
