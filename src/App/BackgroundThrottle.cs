using System;
using System.Diagnostics;
using System.Linq;
using Godot;
using Zalteno.Core.Debug;
using Zalteno.Core.Net;

namespace Zalteno.Core.App;

/// <summary>
/// Holds the game to a background rate while its window is not the one in use: the master bus
/// is muted, the frame rate is capped and the process priority is lowered. While other players
/// are on this host, the frame cap and the priority drop are left out.
/// </summary>
public sealed partial class BackgroundThrottle : Node
{
    // The frame cap while the window is in the background.
    private const int BackgroundFps = 10;
    private bool _background;
    private int _fpsBefore;
    private bool _muteBefore;
    private ProcessPriorityClass? _priorityBefore;
    private bool _enabled;
    private bool _serving;
    private double _servingCheck;

    public override void _Ready()
    {
        string[] arguments = [.. OS.GetCmdlineArgs(), .. OS.GetCmdlineUserArgs()];
        bool headedCheck = arguments.Any(a => a.StartsWith("--shot", StringComparison.Ordinal)
                                              || a.StartsWith("--perf", StringComparison.Ordinal)
                                              || a.StartsWith("--write-movie", StringComparison.Ordinal)
                                              || a.StartsWith("--selftest", StringComparison.Ordinal));
        // Headless runs, headed checks and the opt-out flag never throttle, because focus changes
        // are then ignored.
        _enabled = !LaunchOptions.Headless && !headedCheck
                   && !arguments.Contains("--no-background-throttle");
        // Settings applied while the window is away would unmute the bus: mute it again.
        GameSettings.OnSettingsChanged += Remute;
        // Always processing keeps the once-a-second serving check running while the tree is
        // paused.
        ProcessMode = ProcessModeEnum.Always;
        // A window that starts without focus enters the background after a second.
        if (_enabled)
        {
            GetTree().CreateTimer(1.0).Timeout += () =>
            {
                // The timer can fire after this node is freed, so validity is checked before
                // touching it.
                if (IsInstanceValid(this) && !DisplayServer.WindowIsFocused())
                {
                    Enter();
                }
            };
        }
    }

    public override void _ExitTree()
    {
        GameSettings.OnSettingsChanged -= Remute;
        // Leaving the tree while in the background still gives back sound, frame rate and
        // priority.
        Leave();
    }

    public override void _Notification(int what)
    {
        if (!_enabled)
        {
            return;
        }
        if (what == (int)NotificationApplicationFocusOut)
        {
            Enter();
        }
        else if (what == (int)NotificationApplicationFocusIn)
        {
            Leave();
        }
    }

    /// <summary>True while the window is held to the background rate.</summary>
    public bool InBackground => _background;

    private void Enter()
    {
        if (_background)
        {
            return;
        }
        _background = true;
        int bus = MasterBus;
        // The earlier mute state is kept so Leave returns to it rather than always unmuting.
        _muteBefore = bus >= 0 && AudioServer.IsBusMute(bus);
        if (bus >= 0)
        {
            AudioServer.SetBusMute(bus, true);
        }
        // Read before ApplyLoad changes it, so it is the rate Leave and serving return to.
        _fpsBefore = Engine.MaxFps;
        // Judged afresh on each entry, then looked at again once a second.
        _serving = Serving;
        _servingCheck = 0;
        ApplyLoad();
    }

    public override void _Process(double delta)
    {
        if (!_background)
        {
            return;
        }
        _servingCheck += delta;
        // Serving is re-read once a second of accumulated delta, which is about 10 frames at the
        // cap.
        if (_servingCheck < 1.0)
        {
            return;
        }
        _servingCheck = 0;
        bool serving = Serving;
        if (serving != _serving)
        {
            _serving = serving;
            ApplyLoad();
        }
    }

    /// <summary>
    /// Sets the load for the background: while players are being served, the frame rate and
    /// priority stay as they were; otherwise the frame rate is capped and the priority lowered.
    /// </summary>
    private void ApplyLoad()
    {
        if (_serving)
        {
            // This undoes a cap set earlier in the same background spell when players join.
            Engine.MaxFps = _fpsBefore;
            PhysicsCatchUp.Apply(catchUp: false);
            RestorePriority();
            GD.Print("[background] window inactive: muted; serving players, so no frame cap");
            return;
        }
        // Engine.MaxFps 0 means no cap, so it becomes 10; a lower cap is kept. For example, 60
        // becomes 10 and 5 stays 5.
        Engine.MaxFps = _fpsBefore > 0 ? Math.Min(_fpsBefore, BackgroundFps) : BackgroundFps;
        PhysicsCatchUp.Apply(catchUp: true);
        // Captured only when nothing is held, so the saved value is never the lowered BelowNormal
        // one.
        if (_priorityBefore == null)
        {
            try
            {
                using Process me = Process.GetCurrentProcess();
                _priorityBefore = me.PriorityClass;
                me.PriorityClass = ProcessPriorityClass.BelowNormal;
            }
            catch (Exception e)
            {
                // Null means nothing will be restored and the log leaves out the priority.
                _priorityBefore = null;
                GD.Print("[background] could not lower the process priority: " + e.Message);
            }
        }
        GD.Print($"[background] window inactive: muted, {Engine.MaxFps} fps cap"
            + (_priorityBefore == null ? string.Empty : ", below-normal priority"));
    }

    private void RestorePriority()
    {
        if (_priorityBefore is not { } value)
        {
            return;
        }
        try
        {
            using Process me = Process.GetCurrentProcess();
            me.PriorityClass = value;
        }
        catch (Exception)
        {
            // The priority is left as it is.
        }
        // Cleared even when the restore throws, so the next lowering reads the priority afresh.
        _priorityBefore = null;
    }

    /// <summary>True while any player other than the local host is on the host.</summary>
    private static bool Serving
    {
        get
        {
            GameHost? host = GameSession.Current?.Host;
            return host != null && host.Players.Any(p => !p.IsLocalHost);
        }
    }

    private void Leave()
    {
        if (!_background)
        {
            return;
        }
        _background = false;
        int bus = MasterBus;
        if (bus >= 0)
        {
            AudioServer.SetBusMute(bus, _muteBefore);
        }
        Engine.MaxFps = _fpsBefore;
        PhysicsCatchUp.Apply(catchUp: false);
        RestorePriority();
        GD.Print("[background] window active again: sound, frame rate and priority restored");
    }

    private void Remute()
    {
        if (!_background)
        {
            return;
        }
        int bus = MasterBus;
        if (bus >= 0)
        {
            // A mute state set by the settings becomes the one Leave restores.
            _muteBefore = AudioServer.IsBusMute(bus);
            AudioServer.SetBusMute(bus, true);
        }
    }

    private static int MasterBus => AudioServer.GetBusIndex(Interned.Name("Master"));
}
