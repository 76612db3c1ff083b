/*
 * Debug capture helpers that print wildlife state around the local player and drive Godot input
 * from timed scripts. ReportWildlife prints a census of the animal field, optionally killing the
 * nearest animal first. RunInputScript and RunHoldPress inject mouse motion and action presses and
 * releases once their times come due. StageWildlife spawns configured groups once and, when
 * tracing, logs state changes and a once-per-second snapshot of animals within 60 m. Every time
 * check reads the shared _elapsed clock, which none of these methods advance.
 */
using Godot;
using System.Collections.Generic;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Net;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Debug;

public partial class CaptureHarness : Node
{
    private void ReportWildlife()
    {
        if (!_wildlife)
        {
            return;
        }
        AnimalField field = AnimalField.Current;
        if (field == null)
        {
            GD.PrintErr("CHECK no animal field in this session");
            return;
        }
        var player = FindLocalPlayer();
        // With no local player, distances and bearings are measured from the world origin.
        Vector3 at = player?.GlobalPosition ?? Vector3.Zero;
        if (_animalKill)
        {
            // The kill runs before the census, so the counts below are taken after it.
            KillNearest(field, at);
        }
        var bySpecies = new Dictionary<string, int>();
        int near = 0;
        foreach (AnimalRecord animal in field.Animals)
        {
            // Species and activity together form the key, so one species can give two rows, one
            // active and one drowsy.
            string key = animal.Species.Id + (animal.IsActive ? " (active)" : " (drowsy)");
            bySpecies[key] = bySpecies.GetValueOrDefault(key) + 1;
            if (animal.Position.DistanceTo(at) <= 60.0)
            {
                near++;
            }
        }
        GD.Print("CAPTURE animals total=" + field.Animals.Count
            + " active=" + field.ActiveCount
            + " cells=" + field.CellCount
            + " within60m=" + near
            + " brain=" + field.BrainMillisecondsPerSecond.ToString("0.00")
            + "ms/s");
        foreach (var row in System.Linq.Enumerable.OrderByDescending(bySpecies, e => e.Value))
        {
            GD.Print("CAPTURE   " + row.Key.PadRight(22) + " " + row.Value);
        }
        foreach (AnimalRecord animal in field.Animals)
        {
            if (animal.IsActive && animal.Position.DistanceTo(at) <= 60.0)
            {
                Vector3 offset = animal.Position - at;
                // The bearing is in degrees from -180 to 180. An offset of (0, 0, -10) gives
                // atan2(0, 10) = 0, and an offset of (-10, 0, 0) gives 90.
                double bearing = Mathf.RadToDeg(Mathf.Atan2(-offset.X, -offset.Z));
                GD.Print("CAPTURE   near " + animal.Species.Id + " " + animal.Id
                    + " " + animal.State + " " + offset.Length().ToString("0") + " m at "
                    + "bearing " + bearing.ToString("0")
                    + " aware=" + animal.Awareness.ToString("0.00")
                    + " sense=" + animal.LastSense
                    + " target=" + animal.Target);
            }
        }
    }

    private void RunInputScript()
    {
        // Only the head entry is checked, so the script must be sorted by time. A later-listed
        // entry with an earlier time waits behind the head. All entries already due fire in the
        // same call.
        while (_inputScript.Count > 0 && _elapsed >= _inputScript[0].Item1)
        {
            (float at, string action, float seconds) = _inputScript[0];
            _inputScript.RemoveAt(0);
            if (action == "mousex" || action == "mousey")
            {
                // For mouse entries the third value is a relative motion in pixels, not a
                // duration.
                var relative = action == "mousex"
                    ? new Vector2(seconds, 0.0f)
                    : new Vector2(0.0f, seconds);
                Input.ParseInputEvent(new InputEventMouseMotion { Relative = relative });
                // action[5] is the axis letter after "mouse".
                GD.Print("CAPTURE t=" + _elapsed.ToString("0.00") + " mouse " + action[5] + " " + seconds);
            }
            else if (InputMap.HasAction(action))
            {
                Input.ActionPress(action);
                // The release time is stored beside the action and checked by the loop below in
                // this call and later calls.
                _inputHeld.Add((_elapsed + seconds, action));
                GD.Print("CAPTURE t=" + _elapsed.ToString("0.00") + " pressed " + action + " for " + seconds + "s");
            }
            else
            {
                GD.PrintErr("CAPTURE unknown action '" + action + "'");
            }
        }
        // The loop walks backwards so that RemoveAt does not skip the next entry. A press with
        // zero seconds is released in the same call that pressed it.
        for (int i = _inputHeld.Count - 1; i >= 0; i--)
        {
            if (_elapsed >= _inputHeld[i].Item1)
            {
                Input.ActionRelease(_inputHeld[i].Item2);
                GD.Print("CAPTURE t=" + _elapsed.ToString("0.00") + " released " + _inputHeld[i].Item2);
                _inputHeld.RemoveAt(i);
            }
        }
    }

    private void RunHoldPress()
    {
        // _holdPhase is 0 before the press, 1 while held and 2 when done, so each run gives at
        // most one press and one release.
        if (_holdAction.Length == 0 || _holdPhase >= 2 || !InputMap.HasAction(_holdAction))
        {
            return;
        }
        if (_holdPhase == 0 && _elapsed >= _holdStart)
        {
            _holdPhase = 1;
            Input.ActionPress(_holdAction);
            GD.Print("CAPTURE t=" + _elapsed.ToString("0.00") + " pressed " + _holdAction);
        }
        else if (_holdPhase == 1 && _elapsed >= _holdStart + _holdSeconds)
        {
            _holdPhase = 2;
            Input.ActionRelease(_holdAction);
            GD.Print("CAPTURE t=" + _elapsed.ToString("0.00") + " released " + _holdAction);
        }
    }


    private void StageWildlife(float delta)
    {
        // Staging waits until 2 seconds of _elapsed have passed and a field exists.
        if (_elapsed < 2.0f || AnimalField.Current is not { } field)
        {
            return;
        }

        PlayerController player = FindLocalPlayer();
        if (player is null)
        {
            return;
        }

        if (_spawnGroups.Count > 0 && !_spawned && field.IsAuthority)
        {
            // The flag is set before spawning, so a failed ServerSpawn is not retried.
            _spawned = true;
            foreach (SpawnGroup group in _spawnGroups)
            {
                // The group's direction is relative to the player's facing.
                float facing = player.ModelYaw + Mathf.DegToRad(group.Bearing);
                // This is the player's forward on the ground plane. A facing of 0 gives (0, 0,
                // -1), and across is then (-1, 0, 0).
                var away = new Vector3(-Mathf.Sin(facing), 0.0f, -Mathf.Cos(facing));
                var across = new Vector3(away.Z, 0.0f, -away.X);
                for (int index = 0; index < group.Count; index++)
                {
                    Vector3 at = _spawnCentre is { } centre
                        ? new Vector3(centre.X + (index - (group.Count - 1) * 0.5f) * 2.0f, 0.0f, centre.Y)
                        : player.GlobalPosition
                            + away * group.Distance
                            + across * ((index - (group.Count - 1) * 0.5f) * 2.0f);
                    // Without a runtime the Y stays 0 for a fixed centre, or the player's height
                    // otherwise.
                    at.Y = GameSession.Current?.Runtime?.HeightAt((float)at.X, (float)at.Z) ?? at.Y;
                    Vector3 toward = group.FacesAway
                        ? at - player.GlobalPosition
                        : player.GlobalPosition - at;
                    toward.Y = 0f;
                    bool ok = field.ServerSpawn(
                        group.Species,
                        at,
                        (float)Mathf.Atan2(-toward.X, -toward.Z));
                    GD.Print($"CAPTURE spawned {group.Species} at {at.Snapped(Vector3.One * 0.1f)} -> {ok}");
                }
            }
        }

        if (!_trace)
        {
            return;
        }
        foreach (AnimalRecord animal in field.Animals)
        {
            if (animal.Position.DistanceTo(player.GlobalPosition) > 60.0)
            {
                continue;
            }
            // The first sighting only records the state. Entries are kept after an animal leaves
            // range, so a change made while it was away prints when it returns.
            if (_lastStates.TryGetValue(animal.Id.Packed, out AnimalState before)
                && before != animal.State)
            {
                GD.Print($"TRACE   t={_elapsed:0.00} {animal.Species.Id} {animal.Id} {before} -> {animal.State}"
                    + $" by {animal.LastSense} aware={animal.Awareness:0.00}"
                    + $" at {animal.Position.DistanceTo(player.GlobalPosition):0.0} m");
            }
            _lastStates[animal.Id.Packed] = animal.State;
        }

        _traceIn -= delta;
        if (_traceIn > 0.0f)
        {
            return;
        }
        // The timer resets to 1 instead of carrying the overshoot, so snapshots come slightly more
        // than a second apart.
        _traceIn = 1.0f;
        Vector3 at2 = player.GlobalPosition;
        PlayerVitals vitals = player.GetNodeOrNull<PlayerVitals>("Vitals");
        // A value of -1 marks a player without a Vitals node.
        float healthNow = vitals?.CurrentHealth ?? -1.0f;
        string body = $"stm={vitals?.CurrentStamina ?? -1.0f:0} "
            + (player.IsCharging ? $"CHARGING {player.ChargeLevel:0.00} " : string.Empty)
            + (player.IsAttacking ? $"attacking step {player.AttackComboStep} " : string.Empty);
        Ambience sky = field.Ambient;
        string smell = string.Empty;
        // Noise, visibility and speed print only when the field tracks the local peer as a
        // presence.
        if (field.Locate(Quarry.Player(NetworkService.Instance.LocalPeerId), out Presence me))
        {
            smell = $"noise={me.Noise:0}m vis={me.Visibility:0.00} speed={new Vector2(me.Velocity.X, me.Velocity.Z).Length():0.00} ";
        }
        GD.Print($"TRACE t={_elapsed:0} hp={healthNow:0} {body}{smell}"
            + $"light={sky.Daylight:0.00} wind={sky.Wind.Length():0.0}m/s rain={sky.Rain:0.00} "
            + $"brain={field.BrainMillisecondsPerSecond:0.00}ms/s active={field.ActiveCount}");
        foreach (AnimalRecord animal in field.Animals)
        {
            float distance = (float)animal.Position.DistanceTo(at2);
            if (distance > 60.0f)
            {
                continue;
            }
            GD.Print($"TRACE   {animal.Species.Id,-8} {animal.Id,-10} {animal.State,-11} {distance,5:0.0} m"
                + $" aware={animal.Awareness:0.00} sense={animal.LastSense}"
                + $" sees={animal.SeesTarget} target={animal.Target} hp={animal.Health:0}");
        }
    }
}
