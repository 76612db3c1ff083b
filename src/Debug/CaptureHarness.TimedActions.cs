/*
 * Runs a debug capture's scheduled actions, checked against the elapsed time on each call of one
 * method so a test can drive the game without input. Most actions are armed by a float time field
 * that stays negative while idle; once `_elapsed` passes it and the objects the action needs
 * exist, the field is set back to -1 and the action fires once, printing a `CAPTURE` line for the
 * test to read. Until those objects exist the field stays armed and the action is retried on the
 * next call, so a time means "no earlier than". Some actions chain through shared fields: the
 * placed spot feeds the respawn check and the destroy step, a respawn arms the screen and ground
 * checks, and the gun set-up arms a per-change state log. A few blocks run every call instead,
 * logging field counts or aim steadiness.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Client;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Debug.Checks;
using Zalteno.Core.Debug.Labs;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Server;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World;
using Zalteno.Core.World.Salvage;

namespace Zalteno.Core.Debug;

public partial class CaptureHarness
{
    /// <summary>
    /// Despite the name, runs every timed action in one pass; each block checks its own timer, so
    /// several can fire on the same call and their order here is the order they run in.
    /// </summary>
    private void RunTimedKills()
    {
        // Kills the nearest animal once; the timer is cleared only after both the player and the
        // animal field exist, so an early time waits for them.
        if (_killAt >= 0f && _elapsed >= _killAt)
        {
            PlayerController player = FindLocalPlayer();
            AnimalField field = AnimalField.Current;
            if (player != null && field != null)
            {
                // one fire, whether an animal answers or not
                _killAt            = -1f;
                // Searches 90 m around the player; a null result still uses up the one shot,
                // because the timer was already cleared above.
                AnimalRecord prey  = field.Nearest(player.GlobalPosition, 90f);
                if (prey == null)
                {
                    GD.PrintErr("CAPTURE kill-at: nothing within 90 m");
                }
                else
                {
                    // The shove is kept horizontal: e.g. prey 3 m along X and 4 m along -Z gives
                    // flat (3, 0, -4), normalised to (0.6, 0, -0.8), and with `_killSpeed` 10 a
                    // launch of (6, 0, -8).
                    Vector3 flat = prey.Position - player.GlobalPosition;
                    flat.Y = 0f;
                    // When the prey is within 0.1 m horizontally (squared length 0.01) the
                    // direction is too short to normalise, so `Vector3.Forward` is used instead.
                    Vector3 launch    = (flat.LengthSquared() > 0.01f ? flat.Normalized() : Vector3.Forward) * _killSpeed;
                    // Twice the species' maximum health so the hit is lethal regardless of current
                    // health; the printed result is whatever `ServerDamage` reports.
                    bool    lethal    = field.ServerDamage(prey.Id, prey.Species.MaxHealth * 2f, Actor.Mind.Quarry.Player(1L), launch);
                    GD.Print($"CAPTURE kill-at: {prey.Species.Id} at {prey.Position.DistanceTo(player.GlobalPosition):0.0} m, " +
                            $"shove {launch.Length():0} m/s -> {lethal}");
                }
            }
        }

        // a client's command comes back as a chat line; show it in the log so the test can read the connection out
        if (!_repliesHooked && _commandsAt.Count > 0)
        {
            // The handler is added only on a non-authority session and only while commands are
            // still scheduled; `_repliesHooked` keeps it from being subscribed twice, which would
            // print every reply twice.
            GameSession session = GameSession.Current;
            if (session is { IsAuthority: false })
            {
                _repliesHooked = true;
                // Newlines are flattened so each reply stays on one log line the test can match.
                session.CommandReplied += reply => GD.Print("CAPTURE reply -> " + reply.Replace('\n', ' '));
            }
        }

        // Walks backwards so `RemoveAt(i)` does not shift entries still to be visited; when
        // several commands are due together, the later-listed one runs first.
        for (int i = _commandsAt.Count - 1; i >= 0; i--)
        {
            // Entries not yet due stay in the list and are checked again on the next call.
            if (_elapsed < _commandsAt[i].At)
            {
                continue;
            }

            // Removed before running, so a command runs at most once even if the steps below fail
            // or `continue`.
            string line = _commandsAt[i].Line;
            _commandsAt.RemoveAt(i);
            // someone to talk to: the first peer who isn't us
            if (line.Contains("{other}"))
            {
                // Without a session the `{other}` placeholder is left in the line as it stands.
                GameSession who = GameSession.Current;
                if (who != null)
                {
                    // `FirstOrDefault` on `long` keys yields 0 when no other peer has a body, so
                    // the placeholder then becomes "0".
                    long other = who.Bodies.Keys.FirstOrDefault(id => id != NetworkService.Instance.LocalPeerId);
                    line = line.Replace("{other}", other.ToString());
                }
            }

            // a bare command from a client should behave like a key bound in that client's game: it runs there,
            // and only reaches the host when it has to be the host's
            // so the log says which one it ran and whether it was sent there
            if (line.StartsWith('/') && GameSession.Current is { IsAuthority: false } asClient && !ConsoleCommands.RunsOnClient(line))
            {
                // The slash is dropped before sending: "/time 12" goes to the host as "time 12".
                string command = line;
                asClient.SendCommand(command[1..]);
                GD.Print($"CAPTURE cmd '{line}' -> sent to host");
                continue;
            }

            // Handled before the console, so these two exact lines never reach `ConsoleCommands`.
            if (line == "physics off" || line == "physics on")
            {
                // one server stepping its physics, the others holding still, so a 2-process test can watch
                // two worlds the same headless code drew apart over a few minutes
                PhysicsServer3D.SetActive(line == "physics on");
                // Each process toggles only its own physics server, so the test can stop one
                // process while another keeps stepping.
                GD.Print($"CAPTURE cmd '{line}' -> physics server " + (line == "physics on" ? "stepping" : "stopped"));
                continue;
            }
            // Created lazily on first use with an empty callback and a null second argument; the
            // same instance is shared with the turn and blend checks below.
            _commands  ??= new ConsoleCommands(() => { }, null);
            // The console's result is flattened to one line like the replies above.
            GD.Print($"CAPTURE cmd '{line}' -> " + _commands.Execute(line).Replace('\n', ' '));
        }

        // 8 s after the respawn: how the respawned player came out on the ground.
        // the old trouble was fine at the moment of the snap and gone again before the log was read
        if (_respawnCheckAt >= 0f && _elapsed >= _respawnCheckAt)
        {
            // Armed 8 s after a respawn request further down; it retries until the player and
            // world both exist.
            PlayerController player = FindLocalPlayer();
            WorldRuntime world      = WorldRuntime.Current;
            if (player != null && world != null)
            {
                _respawnCheckAt = -1f;
                Vector3 at  = player.GlobalPosition;
                // Terrain height under the player's current X/Z, used as the reference for "above
                // ground".
                float ground = world.HeightAt((float)at.X, (float)at.Z);
                string dot  = $"CAPTURE respawn-check 8 s later: at {at.Snapped(Vector3.One * 0.01f)}, ground {ground:0.00}, " +
                            $"above ground {at.Y - ground:0.00} m, on floor={player.IsOnFloor()}, simulated={player.Simulated} -> ";
                // OK needs both: within 1.5 m of the terrain and on a floor, e.g. y 10.3 over
                // ground 10.0 is 0.3 m and passes if `IsOnFloor()`; anything else prints
                // FELL/FLOATING.
                string dry  = Mathf.Abs(at.Y - ground) < 1.5f && player.IsOnFloor() ? "OK" : "FELL/FLOATING";
                // A zero `_placedAt` means nothing was placed, so the distance is left off;
                // otherwise it is the horizontal distance only, ignoring height.
                string dst  = _placedAt == Vector3.Zero ? string.Empty : $", {new Vector2(at.X - _placedAt.X, at.Z - _placedAt.Z).Length():0.0} m from the campfire spot";
                GD.Print(dot + dry + dst);
            }
        }

        // the building panel screenshot
        if (_buildShowAt >= 0f && _elapsed >= _buildShowAt)
        {
            // The screenshot showcases below follow one pattern: wait for the local player, clear
            // the timer, hand the player to a `BuildChecks` helper.
            PlayerController player = FindLocalPlayer();
            if (player != null)
            {
                _buildShowAt = -1f;
                BuildChecks.Showcase(player);
            }
        }

        // the hut screenshot
        if (_hutShowAt >= 0f && _elapsed >= _hutShowAt)
        {
            PlayerController player = FindLocalPlayer();
            if (player != null)
            {
                _hutShowAt = -1f;
                BuildChecks.ShowHut(player);
            }
        }

        // every finish on the paint swatch set
        if (_paintShowAt >= 0f && _elapsed >= _paintShowAt)
        {
            PlayerController player = FindLocalPlayer();
            if (player != null)
            {
                _paintShowAt = -1f;
                BuildChecks.ShowPaint(player);
            }
        }

        // the wallpaper swatch set
        if (_wallpaperShowAt >= 0f && _elapsed >= _wallpaperShowAt)
        {
            PlayerController player = FindLocalPlayer();
            if (player != null)
            {
                _wallpaperShowAt = -1f;
                BuildChecks.ShowWallpaper(player);
            }
        }

        // the undermine screenshot
        if (_undermineAt >= 0f && _elapsed >= _undermineAt)
        {
            PlayerController player = FindLocalPlayer();
            if (player != null)
            {
                _undermineAt = -1f;
                BuildChecks.ShowUndermine(player);
            }
        }

        // swing every door
        if (_doorSwingAt >= 0f && _elapsed >= _doorSwingAt)
        {
            // The only showcase that needs no player, so it fires as soon as its time passes.
            _doorSwingAt = -1f;
            BuildChecks.SwingDoors();
        }

        // The checks from here on are added as child nodes of this harness, so they run in the
        // scene tree from the next frame on, carrying the options the test gave.
        if (_doorCheckAt >= 0f && _elapsed >= _doorCheckAt)
        {
            PlayerController player = FindLocalPlayer();
            if (player != null)
            {
                _doorCheckAt = -1f;
                // `Stay` and `HouseType` are passed through from the test's settings unchanged.
                AddChild(new DoorCheck { Player = player, Stay = _doorCheckStay, HouseType = _doorCheckHouse });
            }
        }

        // Starts the mob-follow check for the local player, passing `_mobFollowShut` through as
        // `Shut`.
        if (_mobFollowAt >= 0f && _elapsed >= _mobFollowAt)
        {
            PlayerController player = FindLocalPlayer();
            if (player != null)
            {
                _mobFollowAt = -1f;
                AddChild(new MobFollowCheck { Player = player, Shut = _mobFollowShut });
            }
        }

        // drive a mob up a house's stairs, or down them again
        if (_mobStairsAt >= 0f && _elapsed >= _mobStairsAt)
        {
            PlayerController player = FindLocalPlayer();
            if (player != null)
            {
                _mobStairsAt = -1f;
                AddChild(new MobStairCheck
                {
                    Player = player, Species = _mobStairsSpecies, ItemId = _mobStairsItem, Down = _mobStairsDown,
                });
            }
        }

        // the player on a house's stairs, walking or sprinting
        if (_stairsAt >= 0f && _elapsed >= _stairsAt)
        {
            PlayerController player = FindLocalPlayer();
            if (player != null)
            {
                _stairsAt = -1f;
                AddChild(new StairCheck { Player = player, HouseType = _stairsType, Sprint = _stairsSprint });
            }
        }

        // The town view gets the player plus the requested kind and house, as set by the test.
        if (_townViewAt >= 0f && _elapsed >= _townViewAt)
        {
            PlayerController player = FindLocalPlayer();
            if (player != null)
            {
                _townViewAt = -1f;
                AddChild(new TownView { Player = player, Kind = _townViewKind, House = _townViewHouse });
            }
        }

        // Starts the furniture check for the given house type once the player exists.
        if (_furnCheckAt >= 0f && _elapsed >= _furnCheckAt)
        {
            PlayerController player = FindLocalPlayer();
            if (player != null)
            {
                _furnCheckAt = -1f;
                AddChild(new FurnitureCheck { Player = player, HouseType = _furnCheckHouse });
            }
        }

        // The turn check gets a `Run` delegate so it can issue console lines itself; the `??=`
        // shares the lazily created console with the scheduled commands.
        if (_turnCheckAt >= 0f && _elapsed >= _turnCheckAt)
        {
            PlayerController player = FindLocalPlayer();
            if (player != null)
            {
                _turnCheckAt = -1f;
                AddChild(new TurnCheck
                {
                    Player = player, OutDir = _turnCheckOut, Only = _turnCheckOnly,
                    Run = line => (_commands ??= new ConsoleCommands(() => { }, null)).Execute(line),
                });
            }
        }

        // Same wiring as the turn check, with the blend options.
        if (_blendCheckAt >= 0f && _elapsed >= _blendCheckAt)
        {
            PlayerController player = FindLocalPlayer();
            if (player != null)
            {
                _blendCheckAt = -1f;
                AddChild(new BlendCheck
                {
                    Player = player, OutDir = _blendCheckOut, Only = _blendCheckOnly,
                    Run = line => (_commands ??= new ConsoleCommands(() => { }, null)).Execute(line),
                });
            }
        }

        // Starts the step check with the item and the spot to stand at, as the test set them.
        if (_stepCheckAt >= 0f && _elapsed >= _stepCheckAt)
        {
            PlayerController player = FindLocalPlayer();
            if (player != null)
            {
                _stepCheckAt = -1f;
                AddChild(new StepCheck { Player = player, ItemId = _stepCheckItem, StandAt = _stepCheckStand });
            }
        }

        // Takes only the player; nothing else is configured.
        if (_chamberCheckAt >= 0f && _elapsed >= _chamberCheckAt)
        {
            PlayerController player = FindLocalPlayer();
            if (player != null)
            {
                _chamberCheckAt = -1f;
                AddChild(new ChamberCheck { Player = player });
            }
        }

        // Every vehicle-walk option is copied onto the check as it starts, so later changes to
        // these fields do not reach a running check.
        if (_vehicleWalkAt >= 0f && _elapsed >= _vehicleWalkAt)
        {
            PlayerController player = FindLocalPlayer();
            if (player != null)
            {
                _vehicleWalkAt = -1f;
                AddChild(new VehicleWalkCheck
                {
                    Player = player, SpecId = _vehicleWalkSpec, Angle = _vehicleWalkAngle,
                    Trace = _vehicleWalkTrace, Dynamic = _vehicleWalkDynamic, Female = _vehicleWalkFemale,
                    OnlyTrip = _vehicleWalkTripOnly,
                });
            }
        }

        // Starts the boat-deck check with the spec and trace flag.
        if (_boatDeckAt >= 0f && _elapsed >= _boatDeckAt)
        {
            PlayerController player = FindLocalPlayer();
            if (player != null)
            {
                _boatDeckAt = -1f;
                AddChild(new BoatDeckCheck { Player = player, SpecId = _boatDeckSpec, Trace = _boatDeckTrace });
            }
        }

        // place a piece 3 m ahead on the ground and say whether it stands
        if (_placeAt >= 0f && _elapsed >= _placeAt)
        {
            PlayerController player = FindLocalPlayer();
            // Also waits for the player's `Inventory` child, which this check otherwise does not
            // use.
            if (player != null && player.GetNodeOrNull<PlayerInventory>("Inventory") != null)
            {
                _placeAt               = -1f;
                // Facing from the model yaw along Godot's -Z forward: yaw 0 gives (0, 0, -1), yaw
                // π/2 gives (-1, 0, 0).
                Vector3 forward        = new(-Mathf.Sin(player.ModelYaw), 0, -Mathf.Cos(player.ModelYaw));
                Vector3 at             = player.GlobalPosition + forward * 3f;
                // Without a world runtime the piece keeps the player's own height.
                at.Y                   = WorldRuntime.Current?.HeightAt((float)at.X, (float)at.Z) ?? at.Y;    // onto the ground
                BuildField.Current?.ServerPlace(_placeItem, at, player.ModelYaw);
                // Remembered for the respawn check's distance and for the destroy step, whether or
                // not placement worked.
                _placedAt              = at;
                // Placement is judged by finding a respawn piece within 1 m of the spot
                // afterwards, not by `ServerPlace` itself.
                bool ok                = BuildField.Current?.RespawnPieceNear(at, 1f) != null;
                GD.Print($"CAPTURE place-at: {_placeItem} at {at.Snapped(Vector3.One * 0.01f)} -> {(ok ? "standing" : "not placed")}");
            }
        }

        // at the rig: seat an empty battery in the nearest panel and note the game clock it went in at
        if (_solarCheckAt >= 0f && _elapsed >= _solarCheckAt)
        {
            PlayerController player = FindLocalPlayer();
            BuildField field        = BuildField.Current;
            if (player != null && field != null)
            {
                _solarCheckAt = -1f;
                // Looks for a panel within 8 m; a 0 id is logged as "not found".
                _solarPanel   = field.ServerPanelNear(player.GlobalPosition, 8f);
                // If the panel has no contents the slot is left alone and `_solarFrom` is not set.
                Inventory chest = field.ChestContents(_solarPanel);
                if (chest != null)
                {
                    // Overwrites whatever sat in slot 0 with one battery created with a third
                    // argument of 0.
                    chest[0] = new ItemStack("battery", 1, 0f);
                    // Falls back to 0 game seconds when no time manager exists.
                    _solarFrom = TimeManager.Instance?.TotalInGameSeconds ?? 0.0;
                }
                GD.Print($"CAPTURE solar-check: panel {_solarPanel} {(_solarPanel != 0 ? "seated an empty battery" : "not found")}");
            }
        }

        // show the window at the size the test asked for
        if (_windowSize.X > 0)
        {
            // Runs until a window is available, then applies the size once.
            Window window = GetWindow();
            if (window != null)
            {
                // Set before the window is switched to windowed mode and resized.
                WindowGeometry.Transient = true;
                window.Mode = Window.ModeEnum.Windowed;
                window.Size = _windowSize;
                GD.Print($"CAPTURE window-size: {_windowSize}");
                // Zeroing the size disarms the block, so the resize happens once.
                _windowSize = Vector2I.Zero;
            }
        }

        // stand at the team's home camp and ask to open its store
        if (_tentStoreAt >= 0f && _elapsed >= _tentStoreAt)
        {
            PlayerController player = FindLocalPlayer();
            WorldRuntime world      = WorldRuntime.Current;
            if (player != null && world != null)
            {
                _tentStoreAt = -1f;
                // The team is clamped to at least 1: a team of 0, or no session at all, both
                // resolve to team 1.
                int team     = Mathf.Max(1, GameSession.Current?.Teams.TeamOf(Multiplayer.GetUniqueId()) ?? 1);
                // If no home camp is found the timer is already cleared and nothing is logged.
                if (CampSites.TryHome(world.Field, team, out CampSite site))
                {
                    // Moves the player to the camp's local (0, 1) spot in world space before
                    // asking to open the store.
                    Vector3 spot                  = site.ToWorld(0, 1);
                    player.GlobalPosition         = spot + Vector3.Up * 0.1f;  // a hair up, off the ground
                    BuildField.Current?.RequestOpenCampStore(site.Team);
                    PlayerInventory inv           = player.GetNodeOrNull<PlayerInventory>("Inventory");
                    // The ids read back straight after the request; 0 when the inventory is
                    // missing or nothing is open yet.
                    GD.Print($"CAPTURE tentstore-at: camp {site.Team} -> team {inv?.OpenChestId ?? 0}, " +
                             $"personal {inv?.OpenPersonalId ?? 0}");
                }
            }
        }

        // the chute drop: lift the player, then open it; this path stands for the open button
        if (_chuteAt >= 0f && _elapsed >= _chuteAt)
        {
            PlayerController player = FindLocalPlayer();
            if (player != null)
            {
                // Two phases across calls: first lift and schedule the opening, then open once
                // that time comes.
                if (_chuteOpenAt < 0f)
                {
                    // 0.3 s later, once the fall has started
                    _chuteOpenAt = player.DebugLift(_chuteHeight) ? _elapsed + 0.3f : -1f;
                    // A failed lift clears `_chuteAt` too, so the drop is not retried.
                    _chuteAt     = _chuteOpenAt < 0f ? -1f : _chuteAt;
                }
                else if (_elapsed >= _chuteOpenAt)
                {
                    _chuteAt     = -1f;
                    _chuteOpenAt = -1f;
                    bool opened  = player.DebugOpenChute();
                    GD.Print($"CAPTURE chute-at: {(opened ? "canopy open" : "could not open")} at {player.GlobalPosition.Snapped(Vector3.One * 0.1f)}");
                }
            }
        }

        // eat an item: stands for the Use key with it in hand, without the action bar's own latency
        if (_eatAt >= 0f && _elapsed >= _eatAt && _eatItem.Length > 0)
        {
            // Eating only goes ahead on the server side of the inventory and with vitals present;
            // otherwise it waits.
            PlayerController player = FindLocalPlayer();
            PlayerInventory inv     = player?.GetNodeOrNull<PlayerInventory>("Inventory");
            PlayerVitals vitals     = player?.GetNodeOrNull<PlayerVitals>("Vitals");
            if (inv != null && inv.IsServer && vitals != null)
            {
                _eatAt = -1f;
                // The item is given first and then looked up by id, so an earlier copy in the bag
                // may be the one found and eaten.
                inv.ServerGive(new ItemStack(_eatItem));
                int i = inv.Main.IndexOf(_eatItem);
                if (i < 0)
                {
                    GD.Print($"CAPTURE eat-at: '{_eatItem}' never reached the bag");
                }
                else
                {
                    // Vitals are printed just before and just after the Use, to show what the one
                    // Use changed.
                    GD.Print($"CAPTURE eat-at before: health={vitals.CurrentHealth:0.0} stamina={vitals.CurrentStamina:0.0} " +
                             $"hunger={vitals.CurrentHunger:0.0} thirst={vitals.CurrentThirst:0.0} " +
                             $"bleed={vitals.CurrentBleeding:0.0} pain={vitals.CurrentPain:0.0}");
                    inv.Perform(InventoryOp.Use, SlotRef.Main(i));
                    GD.Print($"CAPTURE eat-at after:  health={vitals.CurrentHealth:0.0} stamina={vitals.CurrentStamina:0.0} " +
                             $"hunger={vitals.CurrentHunger:0.0} thirst={vitals.CurrentThirst:0.0} " +
                             $"bleed={vitals.CurrentBleeding:0.0} pain={vitals.CurrentPain:0.0}");
                }
            }
        }

        // Sends the focus-out notification down the whole tree, then logs master bus mute, the
        // frame cap and the process priority it left behind.
        if (_blurAt >= 0f && _elapsed >= _blurAt)
        {
            _blurAt = -1f;
            GetTree().Root.PropagateNotification((int)MainLoop.NotificationApplicationFocusOut);
            GD.Print($"CAPTURE focus out: master muted={AudioServer.IsBusMute(0)} max_fps={Engine.MaxFps} " +
                     $"priority={System.Diagnostics.Process.GetCurrentProcess().PriorityClass}");
        }
        // `_blurAt < 0f` makes focus-in wait for the focus-out to have fired first, so the two
        // always run in that order.
        if (_focusAt >= 0f && _blurAt < 0f && _elapsed >= _focusAt)
        {
            _focusAt = -1f;
            GetTree().Root.PropagateNotification((int)MainLoop.NotificationApplicationFocusIn);
            GD.Print($"CAPTURE focus in: master muted={AudioServer.IsBusMute(0)} max_fps={Engine.MaxFps} " +
                     $"priority={System.Diagnostics.Process.GetCurrentProcess().PriorityClass}");
        }

        // sink the player straight down by the set depth
        if (_sinkAt >= 0f && _elapsed >= _sinkAt)
        {
            PlayerController player = FindLocalPlayer();
            if (player != null)
            {
                _sinkAt = -1f;
                // Moves straight down by `_sinkBy` metres, even below the terrain.
                player.GlobalPosition = player.GlobalPosition - new Vector3(0f, _sinkBy, 0f);
                // Without this the interpolated visual would glide from the old position instead
                // of jumping.
                player.ResetPhysicsInterpolation();
                GD.Print($"CAPTURE sank the player {_sinkBy:0.0} m to y {player.GlobalPosition.Y:0.0}");
            }
        }

        if (_pingAt >= 0f && _elapsed >= _pingAt)
        {
            PlayerController player = FindLocalPlayer();
            PingField ping          = PingField.Current;
            if (player != null && ping != null)
            {
                _pingAt          = -1f;
                // The offset is added in the horizontal plane, with X as X and Z as the vector's
                // Y.
                Vector2 spot     = new Vector2(player.GlobalPosition.X, player.GlobalPosition.Z) + _pingOffset;
                ping.Request(spot);
                GD.Print($"CAPTURE ping at {spot.X:0} , {spot.Y:0}");
            }
        }

        // find the nearest salvage pile within 4 km, turn the camera to it and log it
        if (_salvageAt >= 0f && _elapsed >= _salvageAt)
        {
            // Finds and faces the nearest salvage pile; retries until both the player and the
            // world runtime exist.
            PlayerController player = FindLocalPlayer();
            WorldRuntime world      = WorldRuntime.Current;
            if (player != null && world != null)
            {
                _salvageAt = -1f;
                var piles  = new List<SalvagePlacement>();
                // Fills `piles` with everything within 4000 m, using the world's height function
                // for the pile positions.
                SalvageSites.Near(world.Field, (float)player.GlobalPosition.X, (float)player.GlobalPosition.Z, 4000f, world.HeightAt, piles);
                if (piles.Count == 0)
                {
                    GD.Print("CAPTURE salvage-at: no landmark within 4 km");
                }
                else
                {
                    SalvagePlacement pile = piles[0];
                    // A linear scan for the smallest squared distance; the list order is not
                    // relied on.
                    foreach (SalvagePlacement p in piles)
                    {
                        if (p.Position.DistanceSquaredTo(player.GlobalPosition) < pile.Position.DistanceSquaredTo(player.GlobalPosition))
                        {
                            pile = p;
                        }
                    }

                    // face it, so the glow and the prompt both show
                    ThirdPersonCamera look = GetTree().Root.FindChild("PlayerCamera", true, false) as ThirdPersonCamera;
                    // Found by node name anywhere under the root; with no camera the pile is still
                    // logged.
                    Camera3D eye           = look?.Camera;
                    if (eye != null)
                    {
                        // Aims half a metre above the pile's base.
                        look.LookAtDirection(pile.Position + Vector3.Up * 0.5f - eye.GlobalPosition);
                    }

                    GD.Print($"CAPTURE salvage-at: {piles.Count} pile(s) within 4 km; nearest {pile.Id} " +
                             $"worth {pile.Yield} at {pile.Position.Snapped(Vector3.One * 0.1f)}, {pile.Position.DistanceTo(player.GlobalPosition):0.0} m away");
                }
            }
        }

        // put on an item without the wait the bound key would impose; the QuickMove is the key's own move, run server-side
        if (_dressAt >= 0f && _elapsed >= _dressAt && _dressItem.Length > 0)
        {
            // Wears an item straight from the bag; waits until the player's inventory is on the
            // server side.
            PlayerController player = FindLocalPlayer();
            PlayerInventory inv     = player?.GetNodeOrNull<PlayerInventory>("Inventory");
            if (player != null && inv != null && inv.IsServer)
            {
                _dressAt = -1f;
                inv.ServerGive(new ItemStack(_dressItem));
                int i    = inv.Main.IndexOf(_dressItem);
                // If the item did not reach the bag nothing moves, but the worn list is still
                // printed.
                if (i >= 0)
                {
                    inv.Perform(InventoryOp.QuickMove, SlotRef.Main(i));
                }
                GD.Print($"CAPTURE dress-at: worn=" + string.Join(',', inv.WornItemIds));
            }
        }

        // spend uses off the held item, so a condition can ride down without sixty keypresses
        if (_wearAt >= 0f && _elapsed >= _wearAt)
        {
            // Waits for the player and inventory; unlike the other item steps this one has no
            // server check.
            PlayerController player   = FindLocalPlayer();
            PlayerInventory inv       = player?.GetNodeOrNull<PlayerInventory>("Inventory");
            if (player != null && inv != null)
            {
                _wearAt               = -1f;
                // Uses the selected main slot as it is now; the loop keeps wearing that same slot.
                SlotRef held          = SlotRef.Main(inv.Selected);
                ItemStack before      = inv.At(held);
                GD.Print($"CAPTURE wear-at: holding {before?.ItemId ?? "nothing"} " +
                         $"at {(before?.Condition ?? 0f) * 100f:0.#}% ({before?.Definition.Uses ?? 0} uses when new)");
                // With `_wearUses` at 0 nothing is worn and both lines show the same stack.
                for (int k = 0; k < _wearUses; k++)
                {
                    inv.Perform(InventoryOp.Wear, held);
                }
                ItemStack after = inv.At(held);
                GD.Print($"CAPTURE wear-at: after {_wearUses} use(s), " +
                         (after != null ? $"{after.ItemId} at {after.Condition * 100f:0.#}%" : "the slot is empty — it broke"));
            }
        }

        if (_salvageStripAt >= 0f && _elapsed >= _salvageStripAt)
        {
            PlayerController player = FindLocalPlayer();
            if (player != null)
            {
                _salvageStripAt = -1f;
                // Hands the player to `StripSalvage`, which does the work.
                StripSalvage(player);
            }
        }

        if (_monolithAt >= 0f && _elapsed >= _monolithAt)
        {
            PlayerController player = FindLocalPlayer();
            if (player != null)
            {
                _monolithAt = -1f;
                // Hands the player to `ProbeMonolith`, which does the work.
                ProbeMonolith(player);
            }
        }

        // Counts are logged every 240 process frames once 2 s have passed, about every 4 s at 60
        // fps; the interval tracks frame count, not time.
        if (SalvageField.Current is { } salvage && _elapsed > 2f && Engine.GetProcessFrames() % 240 == 0)
        {
            GD.Print($"CAPTURE salvage field: standing={salvage.StandingCount} taken={salvage.TakenCount}");
        }

        // Same cadence and frame test as the salvage count, for berries.
        if (BerryField.Current is { } berries && _elapsed > 2f && Engine.GetProcessFrames() % 240 == 0)
        {
            GD.Print($"CAPTURE berry field: standing={berries.StandingCount} picked={berries.PickedCount}");
        }

        // the held item from now on, with its rounds in a bag; the screenshots show the weapon in the hand
        if (_equipAt >= 0f && _elapsed >= _equipAt && _equipItem.Length > 0)
        {
            // Only the server-side inventory is changed; it waits until one is found.
            PlayerController player = FindLocalPlayer();
            PlayerInventory inv     = player?.GetNodeOrNull<PlayerInventory>("Inventory");
            if (player != null && inv != null && inv.IsServer)
            {
                _equipAt = -1f;
                inv.ServerGive(new ItemStack(_equipItem));
                // A missing item or a non-firearm gives a null spec, so no ammo is added.
                FirearmSpec firearm = ItemDatabase.Has(_equipItem) ? ItemDatabase.Get(_equipItem).Firearm : null;
                if (firearm != null && firearm.AmmoItem is { Length: > 0 } && ItemDatabase.Has(firearm.AmmoItem))
                {
                    // Twelve rounds, given only when the firearm names an ammo item that the
                    // database knows.
                    inv.ServerGive(new ItemStack(firearm.AmmoItem, 12));
                }
                int i = inv.Main.IndexOf(_equipItem);
                // Index 0 is already the first slot and -1 means it never arrived; only other
                // slots are moved.
                if (i > 0)
                {
                    inv.Perform(InventoryOp.Move, SlotRef.Main(i), SlotRef.Main(0));
                }
                // toggling the slot re-fires the change, as a real select key does
                inv.Selected = 1;
                inv.Selected = 0;
                GD.Print($"CAPTURE equip-at: held={player.HeldItemId} (asked for {_equipItem})");
            }
        }

        // a light in the off hand, switched on, so it can be seen in the screenshot
        if (_offHandAt >= 0f && _elapsed >= _offHandAt)
        {
            PlayerController player = FindLocalPlayer();
            PlayerInventory inv     = player?.GetNodeOrNull<PlayerInventory>("Inventory");
            // Puts a light in the off hand; waits for a server-side inventory.
            if (player != null && inv != null && inv.IsServer)
            {
                _offHandAt = -1f;
                inv.ServerGive(new ItemStack(_offHandItem));
                int i      = inv.Main.IndexOf(_offHandItem);
                if (i >= 0)
                {
                    // Moved from the bag into the off-hand equipment slot; a missing item leaves
                    // that slot unchanged.
                    inv.Perform(InventoryOp.Move, SlotRef.Main(i), SlotRef.Equipment(EquipSlot.OffHand));
                }
                // Switched on only when off, so an already lit light is not toggled.
                if (!player.FlashlightOn)
                {
                    player.SetFlashlightOn(true);
                }
                GD.Print($"CAPTURE offhand-at: off hand='{player.OffHandItemId}' on={player.FlashlightOn} worn='{player.WornKey}'");
            }
        }

        // clear the selected slot, so the hand is empty
        if (_bareAt >= 0f && _elapsed >= _bareAt)
        {
            // Empties the hand; waits for a server-side inventory.
            PlayerController player = FindLocalPlayer();
            PlayerInventory inv     = player?.GetNodeOrNull<PlayerInventory>("Inventory");
            if (player != null && inv != null && inv.IsServer)
            {
                _bareAt = -1f;
                // The stack in the selected slot is discarded outright, not moved elsewhere.
                inv.Main[inv.Selected] = null;
                // Weapon and hand are refreshed by hand, since nulling the slot alone is not a
                // selection change.
                player.UpdateHeldWeapon(null);
                inv.RefreshHand();
                GD.Print($"CAPTURE bare-at: held='{player.HeldItemId}'");
            }
        }

        // the flashlight hunt: whether the off-hand light sits where the model's hand is, every ~1 s
        if (FlashlightPose.Trace && _offHandAt < 0f)
        {
            PlayerController player = FindLocalPlayer();
            Flashlight off           = player?.OffHandFlashlight;
            // Sampled every 60 process frames, about once a second at 60 fps.
            if (off != null && Engine.GetProcessFrames() % 60 == 0)
            {
                Vector3 forward = new Vector3(player.ViewDirection.X, 0, player.ViewDirection.Z).Normalized();
                // Up × forward points to the player's left: facing (0, 0, -1) it gives (-1, 0, 0).
                Vector3 left    = Vector3.Up.Cross(forward);
                // The light's offset is split into left, up and ahead parts relative to the
                // horizontal view.
                Vector3 at      = off.GlobalPosition - player.GlobalPosition;
                // The light's local Y axis is the beam; a dot of 1.00 with the view means it
                // points where the player looks.
                Vector3 beam    = off.GlobalBasis.Y;
                GD.Print($"CAPTURE offhand light at left={at.Dot(left):0.00} up={at.Y:0.00} ahead={at.Dot(forward):0.00} " +
                        $"beam·view={beam.Dot(player.ViewDirection):0.00} raised={player.FlashlightRaised}");
            }
        }

        // a gun in hand with its rounds, so the aim/fire/reload poses can be caught in motion
        if (_gunAt >= 0f && _elapsed >= _gunAt)
        {
            PlayerController player = FindLocalPlayer();
            PlayerInventory inv     = player?.GetNodeOrNull<PlayerInventory>("Inventory");
            if (player != null && inv != null && inv.IsServer)
            {
                // `_gunner` is what turns on the per-change gun log below, from this call on.
                _gunAt = -1f;
                _gunner = player;
                FirearmSpec spec = ItemDatabase.Has(_gunItem) ? ItemDatabase.Get(_gunItem).Firearm : null;
                // clear out any copy already carried, so the new one is the one moved into the first slot
                for (int i = 0; i < inv.Main.Size; i++)
                {
                    if (inv.Main[i]?.ItemId == _gunItem)
                    {
                        inv.Main[i] = null;
                    }
                }
                // Given with `_gunMods` after the old copies are gone, so `IndexOf` below finds
                // this one.
                inv.ServerGive(new ItemStack(_gunItem, mods: _gunMods));
                if (spec != null)
                {
                    if (spec.UsesMagazine)
                    {
                        inv.ServerGive(new ItemStack(spec.MagazineItem));
                    }
                    // A full load plus three spare: capacity 5 gives 8 rounds.
                    inv.ServerGive(new ItemStack(spec.AmmoItem, spec.Capacity + 3));
                }
                int held = inv.Main.IndexOf(_gunItem);
                if (held > 0)
                {
                    inv.Perform(InventoryOp.Move, SlotRef.Main(held), SlotRef.Main(0));
                }
                // Toggles the selection so the held gun is picked up even if slot 0 was already
                // selected.
                inv.Selected = 1;
                inv.Selected = 0;
                // aim the camera at the nearest animal within 40 m, or slightly down when there is none
                ThirdPersonCamera cam = PlayerRig();
                AnimalRecord prey = AnimalField.Current?.Nearest(player.GlobalPosition, 40f);
                if (cam != null && prey != null && cam.Camera is { } eye)
                {
                    // Aims at 55% of the species' body height above its position: a 1 m tall
                    // animal is aimed at 0.55 m up.
                    Vector3 at = prey.Position + Vector3.Up * prey.Species.BodyHeight * 0.55f;
                    cam.LookAtDirection(at - eye.GlobalPosition);
                    // Kept for the camera lock below until the first shot.
                    _gunAimAt = at;
                }
                else
                {
                    // No target: keeps the yaw and pitches the camera 6° down.
                    cam?.SetAngles(cam.Yaw, Mathf.DegToRad(-6f));
                }
                GD.Print($"CAPTURE gun-at: {_gunItem} in hand={player.HoldingFirearm}, loaded={inv.SelectedStack?.Loaded}, " +
                         $"rounds={(spec == null ? 0 : inv.CountOf(spec.AmmoItem))}");
            }
        }

        // log the gun's state whenever it changes, so each shot and reload step shows
        if (_gunner != null && GodotObject.IsInstanceValid(_gunner))
        {
            PlayerInventory inv = _gunner.GetNodeOrNull<PlayerInventory>("Inventory");
            if (inv != null)
            {
                // until the first shot, keep the camera on the live mark, or on the spot it was aimed at
                if (_gunner.ShotIndex == 0 && PlayerRig() is { } cam && cam.Camera is { } eye)
                {
                    // A live mark takes priority; the stored aim point is used only when there is
                    // none, and with neither the camera is left alone.
                    Vector3? spot = LiveMark(_gunner.GlobalPosition);
                    if (spot != null || _gunAimAt != null)
                    {
                        cam.LookAtDirection((spot ?? _gunAimAt).Value - eye.GlobalPosition);
                    }
                }
                FirearmSpec spec = ItemDatabase.Has(_gunItem) ? ItemDatabase.Get(_gunItem).Firearm : null;
                string state = $"loaded={inv.SelectedStack?.Loaded} rounds={(spec == null ? 0 : inv.CountOf(spec.AmmoItem))} " +
                               $"mags={(spec == null ? 0 : inv.CountOf(spec.MagazineItem))} shots={_gunner.ShotIndex} reloads={_gunner.ReloadIndex} " +
                               $"aiming={_gunner.IsAiming} reloading={_gunner.IsReloading}";
                // Printed only when some field of the state text differs, so one line appears per
                // shot, reload step or aim change.
                if (state != _gunState)
                {
                    _gunState = state;
                    GD.Print($"CAPTURE t={_elapsed:0.00} gun {state}");
                }
            }
        }

        // how steady the aim is: what the view and the barrel did between consecutive frames while aiming
        if (_aimCheck)
        {
            // Aim steadiness is sampled only while aiming with a camera present; any other frame
            // breaks the chain of deltas.
            PlayerController p = FindLocalPlayer();
            if (p != null && p.IsAiming && PlayerRig() is { } camJit && camJit.Camera is { } eyeJit)
            {
                Vector3 look = (-eyeJit.GlobalTransform.Basis.Z).Normalized();
                Vector3 eye  = eyeJit.GlobalPosition;
                // Needs the previous frame's values; the first aiming frame only records them.
                if (_jitterPrevValid)
                {
                    // View turn in degrees between frames, compared with the sway part on its own.
                    float turn = (float)Mathf.RadToDeg(_jitterPrevLook.AngleTo(look));
                    float sway = (float)Mathf.RadToDeg(new Vector2(camJit.SwayYaw - _jitterPrevSway.X, camJit.SwayPitch - _jitterPrevSway.Y).Length());
                    // Eye movement in millimetres: 0.002 m between frames counts as 2.
                    float move = (float)(eye - _jitterPrevEye).Length() * 1000f;
                    // Squares are summed so the report can take a root mean square.
                    _jitterSway  += sway * sway;
                    _jitterTurn  += turn * turn;
                    _jitterMove  += move * move;
                    _jitterFrames++;
                }
                // the muzzle is looked up again whenever the one held before has left the tree
                if (_gunMuzzle == null || !GodotObject.IsInstanceValid(_gunMuzzle) || !_gunMuzzle.IsInsideTree())
                {
                    // A new muzzle has no valid previous pose, so its first frame only records
                    // one.
                    _gunMuzzle   = p.FindChild("Muzzle", true, false) as Node3D;
                    _gunPrevValid = false;
                }
                if (_gunMuzzle != null)
                {
                    // where the barrel is seen from the camera
                    Transform3D aim = eyeJit.GlobalTransform.AffineInverse() * _gunMuzzle.GlobalTransform;
                    if (_gunPrevValid)
                    {
                        // Orthonormalised so scale or skew does not count as rotation.
                        Basis a  = _gunPrevInEye.Basis.Orthonormalized();
                        Basis b  = aim.Basis.Orthonormalized();
                        // Turn is the largest angle any one of the three axes moved.
                        float turn = (float)Mathf.RadToDeg(Mathf.Max(a.X.AngleTo(b.X), Mathf.Max(a.Y.AngleTo(b.Y), a.Z.AngleTo(b.Z))));
                        float move = (float)(aim.Origin - _gunPrevInEye.Origin).Length() * 1000f;
                        _gunTurn  += turn * turn;
                        _gunMove  += move * move;
                        _gunFrames++;
                    }
                    _gunPrevInEye = aim;
                    _gunPrevValid = true;
                }
                _jitterPrevSway = new Vector2(camJit.SwayYaw, camJit.SwayPitch);
                _jitterPrevLook = look;
                _jitterPrevEye  = eye;
                _jitterPrevValid = true;
            }
            else
            {
                // Leaving aim drops both previous poses, so the gap does not count as one large
                // jump when aiming resumes.
                _jitterPrevValid = false;
                _gunPrevValid    = false;
            }
        }
        else
        {
            // With the check off, the previous poses are dropped the same way.
            _jitterPrevValid = false;
            _gunPrevValid    = false;
        }
        // Reports every 0.5 s of `_elapsed`, only once a player and camera exist.
        if (_aimCheck && _elapsed - _lastAimReport > 0.5f)
        {
            PlayerController ap = FindLocalPlayer();
            if (ap != null && PlayerRig() is { } cam && cam.Camera is { } eye)
            {
                _lastAimReport = _elapsed;
                if (_jitterFrames > 0)
                {
                    // RMS = √(sum of squares / frames): turns of 0.01° and 0.03° sum to 0.001,
                    // over 2 frames give 0.0005, root 0.0224.
                    GD.Print($"CAPTURE t={_elapsed:0.0} aim-jitter rms turn={Mathf.Sqrt(_jitterTurn / _jitterFrames):0.0000} deg/frame (sway alone {Mathf.Sqrt(_jitterSway / _jitterFrames):0.0000}), " +
                             $"move={Mathf.Sqrt(_jitterMove / _jitterFrames):0.00} mm/frame over {_jitterFrames} frames, fov={eye.Fov:0.0}");
                    // Accumulators are reset after each report, so each line covers only the time
                    // since the last one.
                    _jitterTurn = 0; _jitterSway = 0; _jitterMove = 0; _jitterFrames = 0;
                }
                if (_gunFrames > 0)
                {
                    PlayerVitals v = ap.GetNodeOrNull<PlayerVitals>("Vitals");
                    GD.Print($"CAPTURE t={_elapsed:0.0} gun-in-view rms turn={Mathf.Sqrt(_gunTurn / _gunFrames):0.0000} deg/frame move={Mathf.Sqrt(_gunMove / _gunFrames):0.00} mm/frame over {_gunFrames} frames" +
                             $" (felt {v?.EffectiveTemperatureC ?? float.NaN:0.0} C, stamina {v?.CurrentStamina ?? float.NaN:0})");
                    _gunTurn = 0; _gunMove = 0; _gunFrames = 0;
                }
                Vector3 arm = (-eye.GlobalTransform.Basis.Z).Normalized();
                // The barrel's local Y axis and the camera's look direction are passed to `Off`;
                // the part is left out when not holding a firearm or no muzzle is found.
                string pose = ap.HoldingFirearm && ap.FindChild("Muzzle", true, false) is Node3D barrel
                    ? "barrel " + Off(barrel.GlobalTransform.Basis.Y, arm) + "  "
                    : string.Empty;
                GD.Print($"CAPTURE t={_elapsed:0.0} aim {pose}" +
                         $"speed={new Vector2(ap.Velocity.X, ap.Velocity.Z).Length():0.00}");
            }
        }

        // destroy the piece placed earlier, so none is left standing there
        if (_destroyRespawnAt >= 0f && _elapsed >= _destroyRespawnAt)
        {
            BuildField field = BuildField.Current;
            if (field != null)
            {
                _destroyRespawnAt = -1f;
                // the piece within 2 m of where the place-at put one
                BuildPiece bag = field.RespawnPieceNear(_placedAt, 2f);
                if (bag != null)
                {
                    // Prints whatever `ServerDestroyPiece` returns.
                    GD.Print($"CAPTURE destroy-respawn-at: destroyed {bag.ItemId} -> {field.ServerDestroyPiece(bag.PieceId)}");
                }
                else
                {
                    GD.Print("CAPTURE destroy-respawn-at: nothing to destroy");
                }
            }
        }

        // the respawn screen, at 0.1 s, 2 s and 7 s after the respawn
        if (_respawnScreenChecks > 0 && GetTree().Root.FindChild("ClientApp", true, false) is ClientApp app)
        {
            // Counts down 3, 2, 1 for 0.1 s, 2 s and 7 s after `_respawnedAt`; each stage prints
            // once and only steps down when its own time is reached.
            float since = _elapsed - _respawnedAt;
            // Only one stage can pass per call, so a late frame prints the stages one call apart
            // rather than together.
            if ((_respawnScreenChecks == 3 && since >= 0.1f) ||
                (_respawnScreenChecks == 2 && since >= 2f) ||
                (_respawnScreenChecks == 1 && since >= 7f))
            {
                GD.Print($"CAPTURE respawn screen {since:0.0} s after respawn: loading={app.IsRespawnLoading}, " +
                         $"released={WorldRuntime.Current?.IsPlayerReleased}, trees/grass/props settled={WorldRuntime.Current?.Trees?.IsSettled}/{WorldRuntime.Current?.Grass?.IsSettled}/{WorldRuntime.Current?.Props?.IsSettled}");
                _respawnScreenChecks--;
            }
        }

        // ask for a respawn at each time the test gave; the screen and the ground checks run after it
        if (_respawnTimes.Count > 0 && _elapsed >= _respawnTimes[0] && FindLocalPlayer() is { } rp && GameSession.Current is { } live)
        {
            // Only the head of the list is checked, so a later entry waits behind it.
            _respawnTimes.RemoveAt(0);
            // Restarts the three screen readings and, below, the 8 s ground check for this
            // respawn.
            _respawnScreenChecks = 3;
            _respawnedAt         = _elapsed;
            // Ragdoll state is read before and after the request to show whether it changed.
            bool wasDown = rp.Ragdoll != null;
            // Whatever the request changes by the time it returns shows in the "after" values.
            live.RequestRespawn();
            // whether the player's animation tree is driving the body again
            bool ticking = rp.FindChild("AnimationTree", true, false) is AnimationTree t && t.Active;
            _respawnCheckAt = _elapsed + 8f;
            GD.Print($"CAPTURE respawn-at: ragdoll before={wasDown} after={rp.Ragdoll != null}, dead={rp.IsDead}, " +
                     $"collision layer={rp.CollisionLayer}, animation tree active={ticking}");
        }

        // kill the local player with a 7 m/s hit at head height
        if (_selfKillAt >= 0f && _elapsed >= _selfKillAt && FindLocalPlayer() is { } dead && dead.GetNodeOrNull<PlayerVitals>("Vitals") is { } deathVitals)
        {
            // Kills the local player once, and only when the player has vitals.
            _selfKillAt = -1f;
            // struck from behind or in front, as the test asked
            Vector3 facing   = new(-Mathf.Sin(dead.ModelYaw), 0, -Mathf.Cos(dead.ModelYaw));
            // From behind the strike side is the back: the point sits 0.25 m behind the head and
            // the push of 7 m/s is along the facing.
            Vector3 strike   = _selfKillFromBehind ? -facing : facing;
            deathVitals.RecordHit(dead.GlobalPosition + Vector3.Up * 1.5f + strike * 0.25f, -strike * 7f);
            // Twice the maximum health, so the hit is lethal regardless of current health.
            deathVitals.TakeDamage(deathVitals.MaxHealth * 2f);
            GD.Print($"CAPTURE selfkill-at: struck from {(_selfKillFromBehind ? "behind" : "in front")} at head height, 7 m/s, " +
                     $"facing {facing.Snapped(Vector3.One * 0.01f)}");
        }
    }
}
