/*
 * Drives one peer's side of a networked test scenario, where each Step* method checks a phase goal
 * on every call and returns true once it holds. The mesh phases share state in fields, in order:
 * StepBodies records the spawn points and home spot that StepMove and StepDrop read, EnterStep
 * snapshots the drop baseline and bag target that StepDrop and StepTake test, and PinBody holds
 * the local body wherever _pinStage points. The PvP and ring-gun methods split into host, shooter
 * or gunner, and target or watcher roles that poll replicated state and end the run through
 * Finish. Per-role timers throttle the retries and the log lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Godot.Collections;
using FileAccess = Godot.FileAccess;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Drops;
using Zalteno.Core.Combat;

namespace Zalteno.Core.Debug;

public sealed partial class NetScenario : Node
{
    /// <summary>
    /// Only entering phase 3 does anything. It counts the MeshDropItem drops already in the world
    /// and sets the bag target one above the local holding, so two in the bag gives a target of 3,
    /// and no local client gives 1.
    /// </summary>
    private void EnterStep(GameSession session)
    {
        if (_meshPhase == 3)
        {
            _dropBaseline = CountDrops(session);
            _bagTarget = (session.LocalClient?.Inventory?.CountOf(MeshDropItem) ?? 0) + 1;
        }
    }

    /// <summary>
    /// Any _meshPhase outside 0 to 4, negative included, falls to StepLeave, which never returns
    /// true.
    /// </summary>
    private bool Step(GameSession session, double delta)
    {
        return _meshPhase switch
        {
            0 => StepBodies(session, delta),
            1 => StepMove(session),
            2 => StepBuild(session, delta),
            3 => StepDrop(session),
            4 => StepTake(session, delta),
            _ => StepLeave(session, delta),
        };
    }

    /// <summary>
    /// Both name lists are sorted ordinally before SequenceEqual, so arrival order does not matter
    /// but duplicates and counts do. The mismatch log fires only after _meshClock passes 20 s, and
    /// then once every 5 s.
    /// </summary>
    private bool StepBodies(GameSession session, double delta)
    {
        string[] seen = session.Bodies.Values.Select(GameSession.DisplayNameOf).Order(StringComparer.Ordinal).ToArray();
        string[] wanted = _meshBodies.Order(StringComparer.Ordinal).ToArray();
        if (!seen.SequenceEqual(wanted))
        {
            _meshLogIn -= delta;
            if (_meshClock > 20d && _meshLogIn <= 0d)
            {
                _meshLogIn = 5d;
                GD.Print($"[scenario] {_who} sees bodies [{string.Join(',', seen)}], wants [{string.Join(',', wanted)}]");
            }
            return false;
        }

        // These spawn points are the reference for where StepMove expects each peer to stand and
        // where StepDrop puts the item.
        foreach (var (peer, body) in session.Bodies)
        {
            _meshSpawn[peer] = body.GlobalPosition;
        }

        // With no local body, _meshHome keeps whatever value it held before.
        PlayerController own = session.LocalClient?.Body;
        if (own != null)
        {
            _meshHome = own.GlobalPosition;
        }
        return true;
    }

    /// <summary>
    /// Stage 0 leaves the body free, stage 1 holds it at _meshSpot, and any other stage holds it at
    /// _meshHome. Each call rewrites the position, and when a runtime exists it sets Y to ground
    /// height plus 0.05; without one the stored Y stands.
    /// </summary>
    private void PinBody(GameSession session)
    {
        if (_pinStage == 0)
        {
            return;
        }
        PlayerController body = session.LocalClient?.Body;
        if (body == null)
        {
            return;
        }

        Vector3 target = _pinStage == 1 ? _meshSpot : _meshHome;
        WorldRuntime runtime = session.Runtime;
        if (runtime != null)
        {
            target.Y = runtime.HeightAt((float)target.X, (float)target.Z) + 0.05f;
        }
        body.Simulated = false;
        body.Velocity = Vector3.Zero;
        body.GlobalPosition = target;
    }

    /// <summary>
    /// The first call that finds a local body picks this peer's spot as home plus SpotOf(peer) and
    /// starts pinning there. The step succeeds only when every other body is within 3 m on the flat
    /// of its own spawn plus SpotOf. The local body is skipped because it is pinned.
    /// </summary>
    private bool StepMove(GameSession session)
    {
        if (_pinStage == 0 && session.LocalClient?.Body != null)
        {
            long peer = NetworkService.Instance.LocalPeerId;
            _meshSpot = _meshHome + SpotOf(peer);
            _pinStage = 1;
            GD.Print($"[scenario] {_who} (peer {peer}) walks to {_meshSpot}");
        }

        foreach (var (peer, body) in session.Bodies)
        {
            if (body != session.LocalClient?.Body && Flat(body.GlobalPosition, _meshSpawn[peer] + SpotOf(peer)) > 3f)
            {
                return false;
            }
        }
        GD.Print("[scenario] " + _who + " sees every other body at its own spot");
        return true;
    }

    /// <summary>
    /// Every peer waits for a BuildField and succeeds once it holds at least one piece. Only the
    /// MeshBuilder peer places anything, and doing so also moves its pin back to home.
    /// </summary>
    private bool StepBuild(GameSession session, double delta)
    {
        BuildField field = BuildField.Current;
        if (field == null)
        {
            return false;
        }

        if (_who == MeshBuilder)
        {
            GameClient client = session.LocalClient;
            PlayerController body = client?.Body;
            PlayerInventory inventory = client?.Inventory;
            if (body != null && inventory != null)
            {
                _pinStage = 2;
                if (CountPieces(field) == 0)
                {
                    // Requests repeat every 3 s while no piece exists. The offset cycles through
                    // BuildOffsets by attempt count, so with four offsets the fifth attempt (index
                    // 4) wraps to offset 0. The spot is put at ground height.
                    _meshRetryIn -= delta;
                    if (_meshRetryIn <= 0d)
                    {
                        _meshRetryIn = 3d;
                        Vector3 spot = body.GlobalPosition + BuildOffsets[_meshAttempts++ % BuildOffsets.Length];
                        WorldRuntime runtime = session.Runtime;
                        if (runtime != null)
                        {
                            spot.Y = runtime.HeightAt((float)spot.X, (float)spot.Z);
                        }
                        GD.Print($"[scenario] {_who} asks for a {Blueprint} at {spot} (holding {inventory.CountOf("wood_log")} timber, {inventory.CountOf("rope")} rope)");
                        inventory.RequestBuild(Blueprint, spot, 0f);
                    }
                }
            }
        }
        return CountPieces(field) > 0;
    }

    /// <summary>
    /// Only drops whose stack item is MeshDropItem are counted. Other drops do not move the
    /// baseline.
    /// </summary>
    private static int CountDrops(GameSession session)
    {
        int count = 0;
        foreach (DroppedItem drop in session.Drops.Items)
        {
            if (drop.Stack.ItemId == MeshDropItem)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Only the authority spawns the item, and only once. If no body carries MeshBuilder's name,
    /// FirstOrDefault yields key 0 and the lookup normally fails, so the step returns false and
    /// tries again on the next call. Every peer finishes once its own count rises above the
    /// EnterStep baseline.
    /// </summary>
    private bool StepDrop(GameSession session)
    {
        if (session.IsAuthority && !_dropSpawned)
        {
            long builder = session.Bodies.FirstOrDefault(b => GameSession.DisplayNameOf(b.Value) == MeshBuilder).Key;
            if (!_meshSpawn.TryGetValue(builder, out Vector3 spawn))
            {
                return false;
            }
            // The flag is set before ServerSpawn, so a spawn that returns null is reported in the
            // log but not retried.
            _dropSpawned = true;
            // Vector3.Right is +X, so the item lands 1.2 m along world X from the builder's spawn,
            // 0.3 m above the ground.
            Vector3 spot = spawn + Vector3.Right * 1.2f;
            WorldRuntime runtime = session.Runtime;
            if (runtime != null)
            {
                spot.Y = runtime.HeightAt((float)spot.X, (float)spot.Z) + 0.3f;
            }
            bool placed = session.Drops.ServerSpawn(new ItemStack(MeshDropItem, 1, 1f, -1, FireMode.Single, null), spot, Vector3.Zero, Vector3.Zero) != null;
            GD.Print($"[scenario] {_who} puts a {MeshDropItem} down by {MeshBuilder} at {spot} (placed: {placed})");
        }
        return CountDrops(session) > _dropBaseline;
    }

    /// <summary>
    /// The authority logs the distance between the first matching drop and the builder every 5 s.
    /// The builder requests a pickup every 2 s and cannot finish until its bag reaches _bagTarget.
    /// After that every peer, the builder included, finishes when the world count drops back to the
    /// baseline or below.
    /// </summary>
    private bool StepTake(GameSession session, double delta)
    {
        _meshLogIn -= delta;
        if (_meshLogIn <= 0d && session.IsAuthority)
        {
            _meshLogIn = 5d;
            Node3D builder = session.Bodies.Values.FirstOrDefault(b => GameSession.DisplayNameOf(b) == MeshBuilder);
            DroppedItem drop = session.Drops.Items.FirstOrDefault(d => d.Stack.ItemId == MeshDropItem);
            if (builder != null && drop != null)
            {
                GD.Print($"[scenario] {_who}: drop {drop.DropId} at {drop.GlobalPosition} (settled {drop.Settled}), {MeshBuilder} at {builder.GlobalPosition}, {drop.GlobalPosition.DistanceTo(builder.GlobalPosition):0.0} m apart");
            }
        }

        if (_who == MeshBuilder)
        {
            PlayerInventory inventory = session.LocalClient?.Inventory;
            if (inventory != null)
            {
                _meshRetryIn -= delta;
                if (_meshRetryIn <= 0d)
                {
                    _meshRetryIn = 2d;
                    DroppedItem drop = session.Drops.Items.FirstOrDefault(d => d.Stack.ItemId == MeshDropItem);
                    if (drop != null)
                    {
                        // The free room for one such stack is logged next to both positions, so a
                        // refused pickup can be told apart from one that never reached the item.
                        GD.Print($"[scenario] {_who} picks up drop {drop.DropId} at {drop.GlobalPosition} from {inventory.GetParent<Node3D>().GlobalPosition}; "
                            + $"room for {inventory.Main.RoomFor(new ItemStack(MeshDropItem, 1, 1f, -1, FireMode.Single, null))}");
                        inventory.RequestPickup(drop.DropId);
                    }
                }
                if (inventory.CountOf(MeshDropItem) < _bagTarget)
                {
                    return false;
                }
            }
        }
        return CountDrops(session) <= _dropBaseline;
    }

    /// <summary>
    /// Nothing happens until _meshGrace has run out. The leaving peer quits the session. The others
    /// switch to watching and reset _meshClock so WatchLeaver times the departure from this moment.
    /// Both branches return false, so this phase never completes through Step.
    /// </summary>
    private bool StepLeave(GameSession session, double delta)
    {
        _meshGrace -= delta;
        if (_meshGrace > 0d)
        {
            return false;
        }
        if (_who == MeshLeaver)
        {
            GD.Print("[scenario] " + _who + " leaves the session");
            _meshLeft = true;
            session.Leave("scenario done");
            return false;
        }
        _meshWatchingLeave = true;
        _meshClock = 0d;
        return false;
    }

    /// <summary>
    /// The run succeeds as soon as no body carries MeshLeaver's name. It fails once _meshClock,
    /// reset in StepLeave, exceeds MeshLeaveSeconds.
    /// </summary>
    private void WatchLeaver(GameSession session)
    {
        if (session.Bodies.Values.All(b => GameSession.DisplayNameOf(b) != MeshLeaver))
        {
            Finish(true, "every step was seen here, and bob's body went when he left");
            return;
        }
        if (_meshClock > MeshLeaveSeconds)
        {
            Finish(false, $"{MeshLeaver} left but his body is still in the world after {MeshLeaveSeconds:0} s");
        }
    }

    /// <summary>
    /// Each peer is stocked at most once, tracked in _supplied, with 10 wood_log and 2 rope. A body
    /// whose Inventory child is not there yet is not recorded and is tried again on a later call.
    /// </summary>
    private void SupplyTimber(GameSession session)
    {
        foreach (var (peer, body) in session.Bodies)
        {
            if (_supplied.Contains(peer))
            {
                continue;
            }
            PlayerInventory inventory = body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
            if (inventory != null)
            {
                _supplied.Add(peer);
                inventory.ServerGive(new ItemStack("wood_log", 10, 1f, -1, FireMode.Single, null));
                inventory.ServerGive(new ItemStack("rope", 2, 1f, -1, FireMode.Single, null));
                GD.Print($"[scenario] {_who} stocked peer {peer} (now {inventory.CountOf("wood_log")} timber, {inventory.CountOf("rope")} rope)");
            }
        }
    }

    /// <summary>
    /// Returns the first PlayerController whose display name matches, or null when none does.
    /// Bodies that are not PlayerControllers are ignored.
    /// </summary>
    private static PlayerController Named(GameSession session, string name)
    {
        return session.Bodies.Values.OfType<PlayerController>().FirstOrDefault(b => GameSession.DisplayNameOf(b) == name);
    }

    /// <summary>
    /// This waits for both named players and the shooter's inventory. The first pass fails the run
    /// unless the team rules are PvP; otherwise it hands the shooter a loaded Rifle and returns, so
    /// hits are checked only from the next call on. Any landed player hit then counts as success.
    /// </summary>
    private void WatchPvpHost(GameSession session)
    {
        PlayerController shooter = Named(session, MeshBuilder);
        if (shooter == null || Named(session, MeshLeaver) == null)
        {
            return;
        }
        PlayerInventory inventory = shooter.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
        if (inventory == null)
        {
            return;
        }

        if (!_pvpArmed)
        {
            if (!session.Teams.Rules.IsPvP)
            {
                Finish(false, "the host is not PvP (" + session.Teams.Rules.Describe() + "); run it with -features=pvp|teams=2");
                return;
            }
            _pvpArmed = true;
            inventory.ServerGive(new ItemStack(Rifle, 1, 1f, RifleRounds, FireMode.Single, null));
            GD.Print("[scenario] host armed alice (" + session.Teams.Rules.Describe() + ")");
            return;
        }
        if (session.PlayerHits.Landed > 0)
        {
            Finish(true, $"the host landed {session.PlayerHits.Landed} player hit(s) between teams");
        }
    }

    /// <summary>
    /// Stage 0 moves the rifle into main slot 8 and returns. A later call finds it there, selects
    /// it, and moves on to stage 1. The run succeeds as soon as this client has sent any hit,
    /// releasing attack first so the input is not left held.
    /// </summary>
    private void PvpShooter(GameSession session, double delta)
    {
        GameClient client = session.LocalClient;
        PlayerController shooter = client?.Body;
        PlayerInventory inventory = client?.Inventory;
        if (shooter == null || inventory == null)
        {
            return;
        }
        PlayerController target = Named(session, MeshLeaver);
        if (target == null)
        {
            return;
        }
        PlayerHitField hits = PlayerHitField.Current;
        if (hits == null)
        {
            return;
        }

        int slot = FindRifle(inventory);
        if (slot < 0)
        {
            return;
        }
        if (_pvpStage == 0)
        {
            if (slot != 8)
            {
                inventory.Perform(InventoryOp.Move, SlotRef.Main(slot), SlotRef.Main(8), 0);
                return;
            }
            inventory.Selected = slot;
            _pvpStage = 1;
            return;
        }
        if (hits.Sent > 0)
        {
            Godot.Input.ActionRelease("attack");
            Finish(true, $"alice's round met bob's hit boxes and {hits.Sent} hit(s) went to the host");
            return;
        }

        // While the rifle is not in hand or the target may not be hurt, the log fires only on the
        // call where _pvpClock crosses 5 s. For example, 4.99 plus 0.02 gives 5.01, with the
        // previous value at or below 5.
        _pvpClock += delta;
        if (!shooter.HoldingFirearm || !hits.MayHurt(target))
        {
            if (_pvpClock > 5d && _pvpClock - delta <= 5d)
            {
                GD.Print($"[scenario] alice waiting: rifle in hand {shooter.HoldingFirearm}, may hurt bob {hits.MayHurt(target)}");
            }
            return;
        }

        // The shooter stands 6 m along +X from the target and is moved only when it has drifted
        // more than 0.5 m. The yaw Atan2(-x, -z) turns the -Z forward toward the target. With the
        // target 6 m toward -X, the yaw is Atan2(6, 0) = π/2, which sends forward to -X.
        Vector3 stand = target.GlobalPosition + new Vector3(6, 0, 0);
        if (shooter.GlobalPosition.DistanceTo(stand) > 0.5)
        {
            shooter.GlobalPosition = stand;
            shooter.Velocity = Vector3.Zero;
        }
        Vector3 toTarget = target.GlobalPosition - shooter.GlobalPosition;
        shooter.Rotation = new Vector3(0, Mathf.Atan2(-toTarget.X, -toTarget.Z), 0);

        // Every 1.5 s of _pvpClock, attack is pressed and held for four calls, then released. The
        // clock resets at each press, so presses do not overlap.
        if (_pvpPress > 0)
        {
            _pvpPress--;
            if (_pvpPress == 0)
            {
                Godot.Input.ActionRelease("attack");
            }
        }
        else if (_pvpClock > 1.5)
        {
            _pvpClock = 0d;
            _pvpPress = 4;
            Godot.Input.ActionPress("attack", 1f);
            GD.Print($"[scenario] alice fires at bob (shots {shooter.ShotIndex}, last {shooter.LastShot.From} -> {shooter.LastShot.To}, bob at {target.GlobalPosition})");
        }
    }

    /// <summary>
    /// The first call with both vitals and a hit field subscribes to Hurt exactly once, using
    /// _pvpArmed as the guard in this role. Any hurt event finishes the run and reports the health
    /// left at that moment.
    /// </summary>
    private void PvpTarget(GameSession session)
    {
        PlayerVitals vitals = session.LocalClient?.Vitals;
        if (vitals == null)
        {
            return;
        }
        PlayerHitField hits = PlayerHitField.Current;
        if (hits == null)
        {
            return;
        }

        if (!_pvpArmed)
        {
            _pvpArmed = true;
            hits.Hurt += (who, landed) =>
                Finish(true, $"bob was hit by {who} for {landed:0.#} and is at {vitals.CurrentHealth:0} hp");
        }
    }

    /// <summary>
    /// One gadda16 is placed 5 m along the gunner's local X axis with the gunner's yaw. The flag is
    /// set first, so a null placement is logged but not repeated. Success needs the gunner in this
    /// boat's Seat_RingGun index and the ring turned more than 0.3 rad either way.
    /// </summary>
    private void WatchRingGunHost(GameSession session, double delta)
    {
        if (session.Vehicles == null)
        {
            return;
        }
        PlayerController gunner = Named(session, MeshBuilder);
        PlayerController watcher = Named(session, MeshLeaver);
        if (gunner == null || watcher == null)
        {
            return;
        }

        if (!_ringGunBoatSpawned)
        {
            _ringGunBoatSpawned = true;
            Vector3 spot = gunner.GlobalPosition + gunner.GlobalBasis.X * 5;
            float yaw = VehicleField.YawOf(gunner.GlobalBasis);
            Vehicle placed = session.Vehicles.ServerPlace("gadda16", spot, yaw, false);
            GD.Print($"[scenario] host placed gadda16 {(placed != null ? placed.VehicleId.ToString() : "null")} near alice at {spot.Snapped(Vector3.One * 0.1f)}");
        }

        Boat boat = session.Vehicles.Vehicles.OfType<Boat>().FirstOrDefault(b => b.Record.SpecId == "gadda16");
        if (boat == null)
        {
            return;
        }

        // The seat index is the position of "Seat_RingGun" in SeatNodes. It stays -1 when there is
        // no such node, which makes seated false.
        int ringSeat = -1;
        int index = 0;
        foreach (string seatNode in boat.SeatNodes)
        {
            if (seatNode == "Seat_RingGun")
            {
                ringSeat = index;
                break;
            }
            index++;
        }

        var seat = gunner.CurrentSeat;
        bool seated = ringSeat >= 0 && seat != null && seat.Vehicle == boat && seat.Index == ringSeat;
        if (seated)
        {
            RingGun ring = boat.Ring;
            if (ring != null && Mathf.Abs(ring.Yaw) > 0.3f)
            {
                Finish(true, $"host confirmed alice in Seat_RingGun turned ring gun to yaw={ring.Yaw:0.00} rad");
                return;
            }
        }

        _ringGunHostLogTimer += delta;
        if (_ringGunHostLogTimer >= 2d)
        {
            _ringGunHostLogTimer = 0d;
            GD.Print($"[scenario] host waiting: alice seated={seated}, ring yaw={boat.Ring?.Yaw ?? 0f:0.00} rad");
        }
    }

    /// <summary>
    /// Shot tracing is switched on for every PlayerController. The gunner waits for the gadda16,
    /// then finds the ring seat and checks it against Seats before indexing.
    /// </summary>
    private void RingGunGunner(GameSession session, double delta)
    {
        PlayerController body = session.LocalClient?.Body;
        if (body == null || session.Vehicles == null)
        {
            return;
        }
        PlayerController.TraceShots = true;

        Boat boat = session.Vehicles.Vehicles.OfType<Boat>().FirstOrDefault(b => b.Record.SpecId == "gadda16");
        if (boat == null)
        {
            _ringGunLogTimer += delta;
            if (_ringGunLogTimer >= 1d)
            {
                _ringGunLogTimer = 0d;
                GD.Print("[scenario] alice waiting for gadda16 to appear in VehicleField...");
            }
            return;
        }

        int ringSeat = -1;
        int index = 0;
        foreach (string seatNode in boat.SeatNodes)
        {
            if (seatNode == "Seat_RingGun")
            {
                ringSeat = index;
                break;
            }
            index++;
        }
        if (ringSeat < 0 || ringSeat >= boat.Seats.Count)
        {
            return;
        }

        // Until the gunner is seated, it is moved to the seat's standing point whenever it is more
        // than 2 m away, and a seat request goes out every 0.3 s.
        if (body.CurrentSeat == null || body.CurrentSeat.Vehicle != boat || body.CurrentSeat.Index != ringSeat)
        {
            Vector3 standing = boat.StandingPoint(boat.Seats[ringSeat]);
            if (body.GlobalPosition.DistanceTo(standing) > 2)
            {
                body.GlobalPosition = standing;
                body.Velocity = Vector3.Zero;
            }
            _ringGunBoardTimer += delta;
            if (_ringGunBoardTimer >= 0.3)
            {
                _ringGunBoardTimer = 0d;
                GD.Print($"[scenario] alice requesting ring gun seat {ringSeat} on {boat.Record.SpecId} (dist={body.GlobalPosition.DistanceTo(boat.GlobalPosition):0.0} m)");
                session.Vehicles.RequestSeat(boat, ringSeat);
            }
            return;
        }

        Vector3 forward = -boat.GlobalTransform.Basis.Z;
        Vector3 right = boat.GlobalTransform.Basis.X;
        // The aim is boat-relative: half the bow direction plus the starboard axis, normalized.
        // That is about 63° right of the bow (atan of 1 over 0.5), far enough to push the ring
        // past the 0.3 rad check.
        Vector3 aim = (forward * 0.5f + right).Normalized();

        // The camera is chosen once. The scene's PlayerCamera camera is used when found; otherwise
        // a new Camera3D is added under the session. It is then re-aimed and made current on every
        // call.
        if (_ringGunCamera == null)
        {
            var playerCamera = session.GetTree().Root.FindChild("PlayerCamera", true, false) as ThirdPersonCamera;
            _ringGunCamera = playerCamera?.Camera;
            if (_ringGunCamera == null)
            {
                _ringGunCamera = new Camera3D { Name = "AliceCamera", Current = true, Far = 1000, Fov = 60 };
                session.AddChild(_ringGunCamera);
            }
            _ringGunCamera.Current = true;
            _ringGunCamera.MakeCurrent();
        }
        _ringGunCamera.GlobalPosition = body.GlobalPosition + Vector3.Up * 1.5f;
        _ringGunCamera.LookAt(_ringGunCamera.GlobalPosition + aim, Vector3.Up);
        _ringGunCamera.MakeCurrent();

        if (session.GetTree().Root.FindChild("PlayerCamera", true, false) is ThirdPersonCamera thirdPerson)
        {
            thirdPerson.LookAtDirection(aim);
        }
        // Body yaw and first-person facing use the same Atan2(-x, -z) form, so the body faces
        // along the aim.
        body.Rotation = new Vector3(0, Mathf.Atan2(-aim.X, -aim.Z), 0);
        body.SyncFirstPersonFacing((float)Mathf.Atan2(-aim.X, -aim.Z), 0f);

        // Attack is pressed once and left held. It is released only when the run succeeds.
        if (!_ringGunTriggerPressed)
        {
            _ringGunTriggerPressed = true;
            Godot.Input.ActionPress("attack", 1f);
            GD.Print("[scenario] alice seated in " + boat.Record.SpecId + " ring gun seat; pressed attack to fire");
        }

        RingGun ring = boat.Ring;
        bool turned = ring != null && Mathf.Abs(ring.Yaw) > 0.3f;
        // The ring counts as having fired once it shows heat or the body has any shot index.
        bool fired = ring != null && (ring.Heat > 0f || body.ShotIndex > 0);
        if (turned && fired)
        {
            // The hold timer only grows while both conditions hold and is never reset, so the 1.2
            // s can build up over separate stretches.
            _ringGunHoldTimer += delta;
            if (_ringGunHoldTimer >= 1.2)
            {
                Godot.Input.ActionRelease("attack");
                Finish(true, $"alice ring gun turned to yaw={ring.Yaw:0.00} rad and fired (shots={body.ShotIndex}, heat={ring.Heat:0.00})");
                return;
            }
        }

        _ringGunLogTimer += delta;
        if (_ringGunLogTimer >= 1d)
        {
            _ringGunLogTimer = 0d;
            GD.Print($"[scenario] alice gunner: yaw={boat.Ring?.Yaw ?? 0f:0.00} rad, heat={boat.Ring?.Heat ?? 0f:0.00}, shots={body.ShotIndex}, holdTime={_ringGunHoldTimer:0.0} s");
        }
    }

    /// <summary>
    /// The watcher needs the gadda16 and its ring. When it is more than 10 m from the boat, it is
    /// moved 6 m along the boat's +Z axis.
    /// </summary>
    private void RingGunWatch(GameSession session, double delta)
    {
        if (session.Vehicles == null)
        {
            return;
        }
        Boat boat = session.Vehicles.Vehicles.OfType<Boat>().FirstOrDefault(b => b.Record.SpecId == "gadda16");
        RingGun ring = boat?.Ring;
        if (ring == null)
        {
            return;
        }

        PlayerController body = session.LocalClient?.Body;
        if (body != null && body.GlobalPosition.DistanceTo(boat.GlobalPosition) > 10)
        {
            body.GlobalPosition = boat.GlobalPosition + boat.GlobalBasis.Z * 6;
            body.Velocity = Vector3.Zero;
        }

        // The ChildEnteredTree handler is attached once to catch a child named MuzzleFlash. The
        // poll below also catches a flash that was already there before the hook, or outside the
        // handler's reach.
        if (!_ringGunMuzzleHooked && ring.Muzzle != null)
        {
            _ringGunMuzzleHooked = true;
            ring.Muzzle.ChildEnteredTree += node =>
            {
                if (node.Name == "MuzzleFlash")
                {
                    _ringGunSawMuzzleFlash = true;
                }
            };
        }
        if (ring.Muzzle?.GetNodeOrNull("MuzzleFlash") != null)
        {
            _ringGunSawMuzzleFlash = true;
        }

        PlayerController gunner = Named(session, MeshBuilder);
        // Success needs both a ring yaw beyond 0.3 rad and a seen muzzle flash. The gunner's shot
        // index is only reported, since the gunner may be missing here.
        if (Mathf.Abs(ring.Yaw) > 0.3f && _ringGunSawMuzzleFlash)
        {
            Finish(true, $"bob saw ring gun turned to yaw={ring.Yaw:0.00} rad and saw shot (muzzle flash={_ringGunSawMuzzleFlash}, alice shot index={gunner?.ShotIndex ?? 0})");
            return;
        }

        _ringGunBobLogTimer += delta;
        if (_ringGunBobLogTimer >= 1d)
        {
            _ringGunBobLogTimer = 0d;
            GD.Print($"[scenario] bob watching: ring yaw={ring.Yaw:0.00} rad, muzzle flash={_ringGunSawMuzzleFlash}, alice shot index={gunner?.ShotIndex ?? 0}");
        }
    }

    /// <summary>
    /// Returns "gadda16" when _name begins with "rws-boat", compared ordinally, and "galt16"
    /// otherwise.
    /// </summary>
    private string RwsVehicleSpec()
    {
        return _name.StartsWith("rws-boat", StringComparison.Ordinal) ? "gadda16" : "galt16";
    }
}
