/*
 * Scripted input and in-game checks for the capture harness, each advanced from per-frame calls
 * and timed against _elapsed. Every step compares _elapsed with its own due time and switches
 * itself off by moving a stage counter, setting a done flag, or setting its time to -1. Taps, the
 * single mouse move and the clicks share one timeline: the move comes 0.3 s after the slot
 * following the last tap, and the clicks begin 0.6 s after it. Swing and RunTaps share
 * _releaseNext, so an attack pressed by Swing is released on RunTaps' next call. WorldShown
 * decides when the world counts as loaded, and its log line marks when the clock starts.
 */
using System;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Debug.Checks;
using Zalteno.Core.Debug.Labs;
using Zalteno.Core.Net;
using Zalteno.Core.Items;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Towns;

namespace Zalteno.Core.Debug;

/// <summary>
/// Drives a running game through a short sequence of input taps, for
/// checking what the renderer actually produces rather than what we
/// believe we told it.
/// </summary>
public partial class CaptureHarness : Node
{
    /// <summary>
    /// Steps the town-wreck sequence: first knocks out the ground-floor walls
    /// and windows of the framed or nearest settlement house, then walks the
    /// player 300 m off and runs the clock on three days, then brings the
    /// player back. Each later stage reports how much of the house is down.
    /// </summary>
    void RunTownWreck()
    {
        // _townWreck holds the elapsed time at which each stage is due. The stage counter advances
        // only after player, runtime and damage field are all found, so a missing one just retries
        // on the next call.
        if (_townWreckStage >= _townWreck.Length || _elapsed < _townWreck[_townWreckStage])
        {
            return;
        }
        PlayerController? player = FindLocalPlayer();
        if (player == null)
        {
            return;
        }
        WorldRuntime? runtime = WorldRuntime.Current;
        if (runtime == null)
        {
            return;
        }
        TownDamageField? towns = TownDamageField.Current;
        if (towns == null)
        {
            return;
        }
        // Post-increment: stage is this call's stage and _townWreckStage already points at the
        // next one.
        int stage = _townWreckStage++;
        SettlementNetwork civil = runtime.Field.Civil;
        if (stage == 0)
        {
            // With a framed house, best starts at 0 so no distance can beat it. Without one, 90000
            // is 300 m squared: a building 200 m away gives 40000 and qualifies, one 310 m away
            // gives 96100 and does not.
            SettlementBuilding? house = TownView.FramedHouse >= 0
                ? civil.Buildings[TownView.FramedHouse]
                : null;
            float best = house == null ? 90000f : 0f;
            foreach (int k in Enumerable.Range(0, civil.Buildings.Count))
            {
                SettlementBuilding building = civil.Buildings[k];
                Vector3 at = player.GlobalPosition;
                // Horizontal distance only; height is ignored.
                float distSq = (float)((building.X - at.X) * (building.X - at.X)
                    + (building.Z - at.Z) * (building.Z - at.Z));
                if (distSq < best)
                {
                    best = distSq;
                    house = building;
                }
            }
            // The stage counter has already moved on, so stage 0 is not retried after this.
            if (house == null)
            {
                GD.PrintErr("CAPTURE town-wreck: no settlement building within 300 m");
                return;
            }
            // The start position is kept so stage 1 can walk away from it and the last stage can
            // return to it.
            _wreckBuilding = house.Id;
            _wreckFrom = player.GlobalPosition;
            int knocked = 0;
            for (int n = 0; n < house.Pieces.Length; n++)
            {
                PiecePlacement piece = house.Pieces[n];
                // Only pieces whose item is known and that sit no more than 1 m above the floor
                // count as ground floor.
                if (!ItemDatabase.Has(piece.Piece) || piece.Y > house.FloorY + 1f)
                {
                    continue;
                }
                BuildKind kind = BuildKinds.Of(ItemDatabase.Get(piece.Piece));
                if (kind is BuildKind.Wall
                    or BuildKind.Window or BuildKind.WideWindow)
                {
                    long key = TownDamageField.Key(house.Id, n);
                    // The requested damage is one more than the piece's current health, so it asks
                    // for more than the piece has left.
                    towns.RequestDamage(key, towns.HealthOf(key) + 1f);
                    knocked++;
                }
            }
            GD.Print($"CAPTURE town-wreck: {house.Type} #{house.Id} ({house.Pieces.Length} pieces), " +
                $"{knocked} ground-floor wall(s) knocked out");
            return;
        }
        // Every stage after the first prints the house's state before acting, so the log shows it
        // before the walk-off, after the three days, and on return.
        ReportWreck(towns, civil);
        if (stage == 1)
        {
            player.GlobalPosition = _wreckFrom + new Vector3(300, 0, 0);
            // The 300 m move keeps the old height, so Y is reset to the terrain height there plus
            // 1 m.
            player.GlobalPosition = new Vector3(
                player.GlobalPosition.X,
                runtime.HeightAt((float)player.GlobalPosition.X, (float)player.GlobalPosition.Z) + 1f,
                player.GlobalPosition.Z);
            // 259200 s is 3 × 86400 s, i.e. three days.
            TimeManager.Instance?.RequestShiftTime(259200d);
            GD.Print("CAPTURE town-wreck: walked 300 m off, clock on 3 days");
            return;
        }
        // Stage 2 and later return to the stored spot; the guard at the top stops the method once
        // all stage times are used.
        player.GlobalPosition = _wreckFrom;
        GD.Print("CAPTURE town-wreck: back at the house");
    }

    /// <summary>Reports how many pieces of the wrecked house are down.</summary>
    void ReportWreck(TownDamageField towns, SettlementNetwork civil)
    {
        // Skips when no house was chosen in stage 0.
        if (_wreckBuilding < 0)
        {
            return;
        }
        SettlementBuilding house = civil.Buildings[_wreckBuilding];
        int down = 0;
        for (int n = 0; n < house.Pieces.Length; n++)
        {
            // Counts down pieces by index, matching the keys used when the damage was requested.
            down += towns.IsDown(house.Id, n) ? 1 : 0;
        }
        GD.Print($"CAPTURE town-wreck: #{house.Id} has {down} of {house.Pieces.Length} pieces down " +
            $"(world total {towns.DownCount})");
    }

    /// <summary>
    /// Runs only with _doorGunTree set. Without a player, gun, runtime or fell field it clears
    /// PlayerController.DebugGunTarget, so no stale aim point stays shown.
    /// </summary>
    void AimDoorGunAtTree()
    {
        // Keeps the current pine as the gun's target until it falls, then looks
        // outward ring by ring for the next standing tree in range and clear line.
        PlayerController? player = _doorGunTree ? FindLocalPlayer() : null;
        MountedGun? gun = player?.MountedGun;
        WorldRuntime? runtime = gun != null ? WorldRuntime.Current : null;
        FellField? fell = runtime != null ? FellField.Current : null;
        if (player == null || gun == null || runtime == null || fell == null)
        {
            PlayerController.DebugGunTarget = null;
            return;
        }
        // A chosen tree stays the target while it stands; the search runs only when there is none
        // or it has fallen.
        if (_doorGunTarget is TreeId taken && !fell.IsFelled(taken))
        {
            return;
        }
        // Only the muzzle position is needed; the bore direction is discarded.
        gun.Bore(out Vector3 muzzle, out Vector3 _);
        PhysicsDirectSpaceState3D space = player.GetWorld3D().DirectSpaceState;
        TreeId center = TreeIndex.CellOf((float)muzzle.X, (float)muzzle.Z);
        // Rings count tree-index cells outward from the muzzle's cell, starting at ring 9. The
        // 45–150 m check below does the actual range filtering.
        for (int ring = 9; ring <= 30; ring++)
        {
            for (int dz = -ring; dz <= ring; dz++)
            {
                for (int dx = -ring; dx <= ring; dx++)
                {
                    // Keeps only cells on the ring's border. Ring 9 spans 19×19 cells, and its
                    // border is 361 − 289 = 72 cells.
                    if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != ring)
                    {
                        continue;
                    }
                    var id = new TreeId(center.Cx + dx, center.Cz + dz);
                    // Skips cells where TreeIndex.At yields no tree, and trees under 6 m tall.
                    if (!TreeIndex.At(runtime.Surface, id, 1f, out TreePlacement tree, fell.Ledger)
                        || tree.Height < 6f)
                    {
                        continue;
                    }
                    // The aim point is 1.5 m above the tree's base position.
                    Vector3 aim = tree.Position + Vector3.Up * 1.5f;
                    // Range is measured in the horizontal plane only.
                    float dist = (float)new Vector2(
                        aim.X - muzzle.X, aim.Z - muzzle.Z).Length();
                    if (dist < 45f || dist > 150f)
                    {
                        continue;
                    }
                    // The gun is turned toward the candidate first, so AtLimit reflects this
                    // direction; the next candidate re-aims if this one is rejected.
                    gun.AimAlong(aim - muzzle, 0f);
                    if (gun.AtLimit)
                    {
                        continue;
                    }
                    // The gun's own vehicle is excluded from the ray, so its body does not count
                    // as blocking the shot.
                    RayHit hit = Rays.Cast(
                        space, muzzle, aim, 1, new Godot.Collections.Array<Rid> { gun.Vehicle.GetRid() }, false);
                    if (hit.Collided)
                    {
                        continue;
                    }
                    // Skip a tree whose line of fire meets another trunk first.
                    if (TreeTrunk.TrunkAlong(
                            runtime.Surface, fell.Ledger, muzzle, aim, out TreePlacement trunk, out _)
                        && trunk.Id != tree.Id)
                    {
                        continue;
                    }
                    // Storing the id makes later calls return early at the check above until this
                    // tree is felled.
                    _doorGunTarget = id;
                    PlayerController.DebugGunTarget = aim;
                    GD.Print(
                        $"CAPTURE doorgun-tree: {tree.DisplayName} {id} at {dist:0} m, " +
                        $"{tree.Height:0.0} m tall, health " +
                        $"{fell.HealthOf(tree):0.#}");
                    return;
                }
            }
        }
        // No candidate on any ring: both are cleared so the next call searches again.
        _doorGunTarget = null;
        PlayerController.DebugGunTarget = null;
    }

    /// <summary>
    /// Takes the named item off the player at its time, then leaves the
    /// session at its own time.
    /// </summary>
    void RunUnequipAndLeave()
    {
        // A negative _unequipAt means done or not wanted. It is cleared only once the bag has
        // state, so the step waits until the inventory is ready.
        if (_unequipAt >= 0f && _elapsed >= _unequipAt)
        {
            PlayerController? player = FindLocalPlayer();
            PlayerInventory? bag = player?.GetNodeOrNull<PlayerInventory>("Inventory");
            if (bag != null && bag.HasState)
            {
                _unequipAt = -1f;
                // IndexOf gives -1 when the item is not worn; then nothing moves, but the worn
                // list is still printed.
                int slot = bag.Equipment.IndexOf(_unequipItem);
                if (slot >= 0)
                {
                    bag.Perform(InventoryOp.QuickMove, SlotRef.Equipment(slot), default(SlotRef), 0);
                }
                GD.Print($"CAPTURE unequip {_unequipItem}: worn [{string.Join(", ", bag.WornItemIds)}]");
            }
        }
        // Leaving is timed independently of the unequip and runs once, only when a session exists.
        if (_leaveAt >= 0f && _elapsed >= _leaveAt)
        {
            GameSession? session = GameSession.Current;
            if (session != null)
            {
                _leaveAt = -1f;
                GD.Print("CAPTURE leaving the session");
                session.Leave("");
            }
        }
    }

    /// <summary>
    /// True once the menu veil is gone, the chunk streamer has nothing
    /// pending and a player exists, held for three seconds; or once the
    /// wait runs past its limit.
    /// </summary>
    bool WorldShown(float delta)
    {
        // _awaited grows on every call, whether or not the world looks ready, so the limit bounds
        // the whole wait.
        _awaited += delta;
        bool veiled = false;
        // All Control nodes under the root are scanned. Any visible MenuBackdrop with its mist
        // veil active counts as veiled.
        foreach (Node node in GetTree().Root.FindChildren("*", "Control", true, false))
        {
            veiled |= node is MenuBackdrop backdrop
                && backdrop.IsMistVeilActive && backdrop.IsVisibleInTree();
        }
        ChunkStreamer? streamer = WorldRuntime.Current?.Streamer;
        bool streaming = streamer != null;
        int pending = streamer?.PendingCount ?? 0;
        // The quiet time resets to zero whenever a condition fails, so three unbroken seconds are
        // needed. If a chunk goes pending at 2.5 s of quiet, counting starts over.
        _quietFor = !veiled && streaming && pending == 0 && FindLocalPlayer() != null
            ? _quietFor + delta
            : 0f;
        if (_quietFor < 3f && _awaited < AwaitLimitSeconds)
        {
            return false;
        }
        _worldShown = true;
        // The message tells whether the wait ended by quiet time or by the limit, listing each
        // condition on a timeout.
        GD.Print(_quietFor >= 3f
            ? $"CAPTURE world shown after {_awaited:0.0} s; clock starts"
            : $"CAPTURE world still loading after {_awaited:0.0} s (veil={veiled}, streamer={streaming}, " +
                $"pending chunks={pending}, player={FindLocalPlayer() != null}); starting anyway");
        return true;
    }

    /// <summary>
    /// Releases last frame's tap, or presses the next one: <c>key:NAME</c>
    /// goes through as a key event with its modifiers, anything else as an
    /// input action.
    /// </summary>
    void RunTaps()
    {
        // A release uses the whole call, so every tap is held for exactly one call, and a new tap
        // never starts in the same call as a release.
        if (_releaseNext.Length > 0)
        {
            Input.ActionRelease(_releaseNext);
            _releaseNext = string.Empty;
            return;
        }
        if (_releaseKey != null)
        {
            Input.ParseInputEvent(_releaseKey);
            _releaseKey = null;
            return;
        }
        // Tap i is due at _firstTapAt + i × TapInterval. With the first tap at 2 s and a 0.5 s
        // interval, index 2 is due at 3 s. A pending release delays the press by a call but does
        // not shift later slots.
        if (_tapped >= _tap.Length || _elapsed < _firstTapAt + _tapped * TapInterval)
        {
            return;
        }
        string action = _tap[_tapped++];
        if (action.StartsWith("key:"))
        {
            // The parsed keycode can carry modifier bits. CodeMask keeps the bare key, and each
            // modifier mask sets its own flag on the event.
            Key key = OS.FindKeycodeFromString(action.Substring(4));
            Key code = (Key)((long)key & (long)KeyModifierMask.CodeMask);
            bool alt = ((long)key & (long)KeyModifierMask.MaskAlt) != 0;
            bool ctrl = ((long)key & (long)KeyModifierMask.MaskCtrl) != 0;
            bool shift = ((long)key & (long)KeyModifierMask.MaskShift) != 0;
            var press = new InputEventKey
            {
                Keycode = code, PhysicalKeycode = code, Pressed = true,
                AltPressed = alt, CtrlPressed = ctrl, ShiftPressed = shift,
            };
            Input.ParseInputEvent(press);
            // The release mirrors the press and is sent by the next call.
            _releaseKey = new InputEventKey
            {
                Keycode = code, PhysicalKeycode = code, Pressed = false,
                AltPressed = alt, CtrlPressed = ctrl, ShiftPressed = shift,
            };
            GD.Print($"CAPTURE key {code} at {_elapsed:F2}s");
            return;
        }
        // The tap index has already advanced, so an unknown action is reported once and skipped.
        if (!InputMap.HasAction(action))
        {
            GD.PrintErr("CAPTURE unknown action '" + action + "'");
            return;
        }
        Input.ActionPress(action, 1f);
        _releaseNext = action;
        GD.Print($"CAPTURE tap {action} at {_elapsed:F2}s");
    }

    /// <summary>
    /// Feeds horizontal mouse motion at the turn's speed between its start
    /// and end times, with the pointer captured meanwhile.
    /// </summary>
    void TurnMouse(float dt)
    {
        // The turn is a (start, end, speed) tuple; null means no turn is staged.
        if (_mouseTurn is not { } turn)
        {
            return;
        }
        (float start, float end, float speed) = turn;
        // The end is checked before the start. The pointer is set back to visible only if this
        // turn captured it.
        if (_elapsed >= end)
        {
            _mouseTurn = null;
            if (_mouseTurnCaptured)
            {
                Input.MouseMode = Input.MouseModeEnum.Visible;
            }
            GD.Print($"CAPTURE t={_elapsed:0.00} mouse turn ends");
            return;
        }
        if (_elapsed < start)
        {
            return;
        }
        if (!_mouseTurnCaptured)
        {
            _mouseTurnCaptured = true;
            Input.MouseMode = Input.MouseModeEnum.Captured;
            GD.Print($"CAPTURE t={_elapsed:0.00} mouse turn starts, {speed} px/s");
        }
        // Motion per call is speed × dt: 600 px/s at dt = 1/60 s gives 10 px.
        Input.ParseInputEvent(new InputEventMouseMotion { Relative = new Vector2(speed * dt, 0) });
    }

    /// <summary>Moves the pointer once, shortly after the last tap.</summary>
    void MoveMouse()
    {
        // Due 0.3 s after the slot that would follow the last tap, i.e. one interval after the
        // last tap plus 0.3 s.
        if (_mouseAt is not { } at || _elapsed < _firstTapAt + _tap.Length * TapInterval + 0.3f)
        {
            return;
        }
        _mouseAt = null;
        // The warp moves the real pointer, and the parsed motion event lets input handlers see the
        // new position too.
        Input.WarpMouse(at);
        Input.ParseInputEvent(new InputEventMouseMotion { Position = at, GlobalPosition = at });
        GD.Print($"CAPTURE mouse to {at}");
    }

    /// <summary>Reads <c>x,y[,right|middle]</c> clicks, separated by semicolons.</summary>
    void ParseClicks(string spec)
    {
        // Empty entries between semicolons are dropped.
        foreach (string click in spec.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = click.Split(',');
            if (parts.Length < 2)
            {
                GD.PrintErr("CAPTURE cannot read click '" + click + "'; wants x,y[,right|middle]");
                continue;
            }
            // The button word is lower-cased before comparing; anything other than right or
            // middle, or a missing third part, means left.
            string which = parts.Length > 2 ? parts[2].ToLower() : "left";
            MouseButton button = which == "right" ? MouseButton.Right
                : which == "middle" ? MouseButton.Middle
                : MouseButton.Left;
            _clicks.Add((new Vector2(parts[0].ToFloat(), parts[1].ToFloat()), button));
        }
    }

    /// <summary>Sends the queued clicks one by one after the taps and the mouse move.</summary>
    void RunClicks()
    {
        // Clicks start 0.3 s after the mouse move's due time; click k is due at start + k ×
        // TapInterval.
        float start = _firstTapAt + _tap.Length * TapInterval + 0.6f;
        if (_clicked >= _clicks.Count || _elapsed < start + _clicked * TapInterval)
        {
            return;
        }
        (Vector2 at, MouseButton button) = _clicks[_clicked++];
        // Each click warps, sends motion, then a press and a release all in one call, so the click
        // lands on the new pointer position.
        Input.WarpMouse(at);
        Input.ParseInputEvent(new InputEventMouseMotion { Position = at, GlobalPosition = at });
        Input.ParseInputEvent(new InputEventMouseButton
        {
            Position = at,
            GlobalPosition = at,
            ButtonIndex = button,
            ButtonMask = button == MouseButton.Right ? MouseButtonMask.Right : MouseButtonMask.Left,
            Pressed = true,
        });
        Input.ParseInputEvent(new InputEventMouseButton
        {
            Position = at,
            GlobalPosition = at,
            ButtonIndex = button,
            Pressed = false,
        });
        GD.Print($"CAPTURE click {button} at {at}");
    }

    /// <summary>Asks the player's inventory to craft the staged recipe, once.</summary>
    void RunCraftRequest()
    {
        // _crafted is set before the bag lookup, so the request is tried once even when no
        // inventory is found.
        if (_crafted || _craftRecipe.Length == 0 || _elapsed < _craftAt)
        {
            return;
        }
        _crafted = true;
        PlayerInventory? bag = LocalBag();
        if (bag == null)
        {
            GD.PrintErr("CRAFT no inventory to craft with");
            return;
        }
        GD.Print($"CRAFT requesting '{_craftRecipe}' at {_elapsed:F1}s");
        bag.RequestCraft(_craftRecipe);
    }

    /// <summary>
    /// Chops the nearest standing tree until it falls, then cuts its trunk
    /// into logs, one axe swing per interval. In <c>fell</c> mode it stops
    /// once the trunk lies; in <c>cut</c> mode it takes over the latest trunk
    /// somebody else felled.
    /// </summary>
    void RunCutCheck()
    {
        // A negative _cutAt means the check is finished or off. Every pass reschedules it
        // SwingInterval later, so all phases run at swing pace.
        if (_cutAt < 0f || _elapsed < _cutAt)
        {
            return;
        }
        PlayerController? player = FindLocalPlayer();
        if (player == null)
        {
            return;
        }
        FellField? fell = FellField.Current;
        if (fell == null)
        {
            return;
        }
        WorldRuntime? runtime = WorldRuntime.Current;
        if (runtime == null)
        {
            return;
        }
        _cutAt = _elapsed + SwingInterval;
        _cutSwings++;
        // A non-zero trunk id means the tree is down and the check is in its cutting phase.
        if (_cutTrunkId != 0L)
        {
            FallingTree? trunk = fell.FallenTrunk(TreeId.FromPacked(_cutTrunkId));
            if (trunk != null)
            {
                // On first sight of the trunk, the start health is recorded and the swing count
                // reset, so MaxSwings applies anew to cutting.
                if (_cutStartHealth < 0f)
                {
                    _cutStartHealth = trunk.Health;
                    _cutSwings = 0;
                    GD.Print($"CHECK cutcheck the tree is down; cutting the trunk (health {trunk.Health:0.#})");
                }
                // The player stands 1.1 m from the trunk's midpoint.
                StandAndFace(player, trunk.PointAlong(0.5f), 1.1f);
                Swing();
                if (_cutSwings > MaxSwings)
                {
                    _cutAt = -1f;
                    Report(false, $"cutting a felled trunk with the axe: {MaxSwings} swings left it at " +
                        $"{trunk.Health:0.#} of {_cutStartHealth:0.#} health");
                }
                return;
            }
        }
        // The trunk was seen earlier but FallenTrunk no longer returns it, and this is taken as
        // the trunk having turned into logs.
        if (_cutTrunkId != 0L && _cutStartHealth >= 0f)
        {
            _cutAt = -1f;
            Report(true, $"cutting a felled trunk with the axe turns it into logs ({_cutSwings} swing(s))");
            return;
        }
        // Cut mode waits up to 90 s after _cutStartedAt for any felled trunk, then takes the last
        // one in the list.
        if (_cutMode == "cut")
        {
            if (fell.Fallen.Count == 0)
            {
                if (_elapsed > _cutStartedAt + 90f)
                {
                    _cutAt = -1f;
                    Report(false, "no felled trunk ever appeared to cut");
                }
                return;
            }
            FallingTree taken = fell.Fallen[fell.Fallen.Count - 1];
            _cutTrunkId = taken.Id.Packed;
            GD.Print($"CHECK cutcheck taking over a trunk somebody else felled: {taken.Id} at " +
                $"({taken.GlobalPosition.X:0.0}, {taken.GlobalPosition.Y:0.0}, {taken.GlobalPosition.Z:0.0})");
            return;
        }
        // The target is picked once: the nearest standing tree within 80 m of the player.
        if (_cutTarget == null)
        {
            _cutTarget = TreeIndex.Nearest(runtime.Surface, player.GlobalPosition, 80f, fell.Ledger);
            if (_cutTarget == null)
            {
                _cutAt = -1f;
                Report(false, "no standing tree within 80 m to chop");
                return;
            }
            _cutSwings = 0;
            GD.Print($"CHECK cutcheck chopping {_cutTarget.Value.Id} ({_cutTarget.Value.Height:0.0} m tall)");
        }
        // Once the target shows up among fallen trees, fell mode passes here and other modes move
        // to the cutting phase on the next call.
        foreach (FallingTree fallen in fell.Fallen)
        {
            if (fallen.Id != _cutTarget.Value.Id)
            {
                continue;
            }
            if (_cutMode == "fell")
            {
                _cutAt = -1f;
                Report(true, $"felling a tree leaves a trunk ({fallen.Id}) for the other player");
                return;
            }
            _cutTrunkId = fallen.Id.Packed;
            return;
        }
        // The player stands 1.3 m from the tree's base, facing a point 1 m up.
        StandAndFace(player, _cutTarget.Value.Position + Vector3.Up, 1.3f);
        Swing();
        if (_cutSwings > MaxSwings)
        {
            _cutAt = -1f;
            Report(false, $"chopping a standing tree down: {MaxSwings} swings and it is still up");
        }
    }

    /// <summary>
    /// Puts the player on the ground <paramref name="distance"/> from the
    /// target on its own side, and turns the camera to face it.
    /// </summary>
    void StandAndFace(PlayerController player, Vector3 target, float distance)
    {
        // The offset is horizontal from target to player, so the player stays on their current
        // side. Within 0.1 m (0.01 squared) it falls back to +X.
        Vector3 away = player.GlobalPosition - target;
        away.Y = 0;
        away = away.LengthSquared() > 0.01f ? away.Normalized() : Vector3.Right;
        Vector3 stand = target + away * distance;
        // Ground height at the standing spot, or the target's own height without a runtime; the
        // player is placed 0.1 m above it.
        float ground = WorldRuntime.Current?.HeightAt((float)stand.X, (float)stand.Z) ?? (float)target.Y;
        player.GlobalPosition = new Vector3(stand.X, ground + 0.1f, stand.Z);
        if (GetTree().Root.FindChild("PlayerCamera", true, false) is ThirdPersonCamera camera)
        {
            // Yaw comes from the horizontal offset, with a fixed 20° downward pitch.
            camera.SetAngles((float)Mathf.Atan2(away.X, away.Z), Mathf.DegToRad(-20f));
        }
    }

    /// <summary>
    /// Presses attack and leaves the release to RunTaps' next call through the shared _releaseNext
    /// slot.
    /// </summary>
    void Swing()
    {
        Input.ActionPress("attack", 1f);
        _releaseNext = "attack";
    }

    /// <summary>Prints every fallen trunk's pose and state twice a second.</summary>
    void RunTrunkTrace()
    {
        // Prints at most once every 0.5 s of elapsed time, and only when tracing is on.
        if (!_trunkTrace || _elapsed - _trunkTracedAt < 0.5f)
        {
            return;
        }
        FellField? fell = FellField.Current;
        if (fell == null)
        {
            return;
        }
        _trunkTracedAt = _elapsed;
        foreach (FallingTree trunk in fell.Fallen)
        {
            // Skips trunks whose nodes are no longer valid instances.
            if (!IsInstanceValid(trunk))
            {
                continue;
            }
            Vector3 at = trunk.GlobalPosition;
            Vector3 up = trunk.GlobalTransform.Basis.Y;
            // Lean is the angle between the trunk's up axis and world up. up.Y = 1 gives 0°, up.Y
            // = 0 gives 90°, and the clamp keeps Acos in its domain.
            GD.Print($"TRUNK t={_elapsed:0.0} {trunk.Id} at ({at.X:0.0}, {at.Y:0.0}, {at.Z:0.0}) " +
                $"lean={Mathf.RadToDeg(Mathf.Acos(Mathf.Clamp(up.Y, -1, 1))):0} " +
                $"settled={trunk.Settled} health={trunk.Health:0.#} frozen={trunk.Freeze}");
        }
    }

    /// <summary>Prints the cut check's one result line.</summary>
    void Report(bool ok, string what)
    {
        // Only the first result is printed, so a later pass or fail from the same check is
        // dropped.
        if (_cutReported)
        {
            return;
        }
        _cutReported = true;
        GD.Print("CHECK cutcheck " + (ok ? "pass" : "FAIL") + "  " + what);
    }

    /// <summary>Digs in front of the player once a second until the digs run out.</summary>
    void RunDigCheck()
    {
        // One dig per second of elapsed time until _digsLeft reaches zero.
        if (_digsLeft <= 0 || _elapsed < _digAt)
        {
            return;
        }
        PlayerController? player = FindLocalPlayer();
        if (player == null)
        {
            return;
        }
        MineField? mines = MineField.Current;
        if (mines == null)
        {
            return;
        }
        _digsLeft--;
        _digAt = _elapsed + 1f;
        // 1.5 m along −Z of the player's basis, Godot's forward direction.
        Vector3 at = player.GlobalPosition - player.GlobalTransform.Basis.Z * 1.5f;
        GD.Print($"CHECK dig request at ({at.X:0.0}, {at.Z:0.0}), {_digsLeft} left; " +
            $"editable={MineField.CanMine((float)at.X, (float)at.Z)}");
        mines.RequestDig(at, player.GlobalPosition, 0f, MiningMode.Dig);
    }

    /// <summary>Fells a tree near the player once, at its time.</summary>
    void RunTreeFell()
    {
        // Runs only with the tree check on, and only once; the flag is set even if no player is
        // found.
        if (_treeFelled || !_treeCheck || _elapsed < _treeFellAt)
        {
            return;
        }
        _treeFelled = true;
        PlayerController? player = FindLocalPlayer();
        if (player == null)
        {
            GD.PrintErr("CHECK no player to fell a tree near");
            return;
        }
        GD.Print($"CHECK felling a tree at {_elapsed:F1}s");
        TreeChecks.Fell(player);
    }

    /// <summary>Prints the crafting queue and how many of the recipe's output the bag holds.</summary>
    void ReportCrafting()
    {
        if (_craftRecipe.Length == 0)
        {
            return;
        }
        PlayerInventory? bag = LocalBag();
        if (bag == null)
        {
            return;
        }
        foreach (CraftJob job in bag.Crafting)
        {
            GD.Print($"CRAFT queued {job.RecipeId} remaining={job.Remaining:F1}s " +
                $"of {job.TotalSeconds:F1}s stalled={job.Stalled}");
        }
        // Falls back to the recipe id as the item id when the recipe is not in the database.
        string output = RecipeDatabase.Get(_craftRecipe)?.Output.ItemId ?? _craftRecipe;
        GD.Print($"CRAFT jobs={bag.Crafting.Count} {output}={bag.Main.CountOf(output)}");
    }

    /// <summary>
    /// The inventory is the node named Inventory under the local player; null when either is
    /// missing.
    /// </summary>
    PlayerInventory? LocalBag()
    {
        return FindLocalPlayer()?.GetNodeOrNull<PlayerInventory>("Inventory");
    }

    /// <summary>
    /// The bag checks run only with _bagCheck set; their own results come from InventoryChecks.Run.
    /// </summary>
    void RunBagChecks()
    {
        if (!_bagCheck)
        {
            return;
        }
        PlayerInventory? bag = FindLocalPlayer()?.GetNodeOrNull<PlayerInventory>("Inventory");
        if (bag == null)
        {
            GD.PrintErr("CHECK no inventory to test");
            return;
        }
        InventoryChecks.Run(bag);
    }

    /// <summary>
    /// StoneChecks.Run returns a failure count; zero prints OK.
    /// </summary>
    void RunStoneChecks()
    {
        if (!_rockCheck)
        {
            return;
        }
        PlayerController? player = FindLocalPlayer();
        if (player == null)
        {
            GD.PrintErr("CHECK no player to break stone near");
            return;
        }
        int failures = StoneChecks.Run(player);
        GD.Print(failures == 0 ? "CHECK boulders OK" : $"CHECK boulders FAILED ({failures})");
    }

    /// <summary>
    /// Same pattern as the stone checks, using DepositChecks.Run's failure count.
    /// </summary>
    void RunDepositChecks()
    {
        if (!_depositCheck)
        {
            return;
        }
        PlayerController? player = FindLocalPlayer();
        if (player == null)
        {
            GD.PrintErr("CHECK no player to mine near");
            return;
        }
        int failures = DepositChecks.Run(player);
        GD.Print(failures == 0 ? "CHECK deposits OK" : $"CHECK deposits FAILED ({failures})");
    }

    void RunTreeChecks()
    {
        // The persistence check runs independently of _treeCheck and prints nothing when there is
        // no player.
        if (_treePersist)
        {
            PlayerController? persisted = FindLocalPlayer();
            if (persisted != null)
            {
                int lost = TreeChecks.Persisted(persisted);
                GD.Print(lost == 0 ? "CHECK tree persistence OK" : $"CHECK tree persistence FAILED ({lost})");
            }
        }
        if (!_treeCheck)
        {
            return;
        }
        PlayerController? player = FindLocalPlayer();
        if (player == null)
        {
            GD.PrintErr("CHECK no player to test the forest around");
            return;
        }
        int failures = TreeChecks.Run(player);
        GD.Print(failures == 0 ? "CHECK trees OK" : $"CHECK trees FAILED ({failures})");
    }
}
