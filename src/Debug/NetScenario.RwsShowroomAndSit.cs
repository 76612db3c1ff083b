/*
 * Drives the networked debug scenarios for a vehicle weapon station, a showroom shelf, and sitting
 * on chairs and the ground. Each role method is called repeatedly with the session and, for most,
 * the frame delta. On each call it reads the current replicated state, advances a stage counter or
 * sets one-shot flags, and resends requests on retry timers until the server's answer shows up.
 * Host-side watchers confirm from their own view what a client has done. Every role ends the
 * scenario through Finish once its conditions hold. Progress lives in fields on this partial class
 * and is shared between calls.
 */
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World;
using Zalteno.Core.World.Furniture;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Showroom;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Water;
using Zalteno.Core.Vehicles;
using Zalteno.Core.Combat;

namespace Zalteno.Core.Debug;

public sealed partial class NetScenario : Node
{
    /// <summary>
    /// Host-side record of drops near the showroom site, keyed by drop id, holding each drop's item
    /// id and position as last seen, so a drop that later vanishes can be identified as the taken
    /// one.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, (string Item, Vector3 Pos)> _showroomSeen = new();
    /// <summary>
    /// Item id of the taken shelf drop. The host fills it from _showroomSeen and the client from
    /// its own pick, and a restock must carry the same item id.
    /// </summary>
    private string _showroomPickedItem;

    /// <summary>Index of the seat that operates the vehicle's first mount, or -1 when there is none.</summary>
    private static int RwsOperatorSeatIndex(Vehicle vehicle)
    {
        // With no mounts there is no operator seat, so callers get -1, RwsStationOf returns null
        // and the seated check fails.
        if (vehicle.Record.Spec.Mounts.Count == 0) return -1;
        // The seat is matched by node name, and the position found in SeatNodes is then used as an
        // index into Seats. For example, an operator "B" with seat nodes [A, B, C] gives 1.
        string operatorSeat = vehicle.Record.Spec.Mounts[0].Operator;
        int index = 0;
        foreach (string seatNode in vehicle.SeatNodes)
        {
            if (seatNode == operatorSeat) return index;
            index++;
        }
        return -1;
    }

    /// <summary>
    /// Returns null for any index outside Seats, including the -1 for "no operator seat", and also
    /// when the gun at that seat is not a StationGun.
    /// </summary>
    private static StationGun RwsStationOf(Vehicle vehicle, int seatIndex)
    {
        if (seatIndex < 0 || seatIndex >= vehicle.Seats.Count) return null;
        return vehicle.GunAt(vehicle.Seats[seatIndex]) as StationGun;
    }

    /// <summary>Host side: place the vehicle, hand alice the weapon station, and confirm it is fitted,
    /// turned from the commander seat, and taken back off into her bag.</summary>
    private void WatchRwsHost(GameSession session, double delta)
    {
        // Waits until vehicles exist and both the builder and the leaver players are present
        // before doing anything.
        if (session.Vehicles == null) return;
        PlayerController alice = Named(session, MeshBuilder);
        PlayerController bob = Named(session, MeshLeaver);
        if (alice == null || bob == null) return;
        PlayerInventory bag = alice.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
        if (bag == null) return;

        string specId = RwsVehicleSpec();
        // One-shot setup: the vehicle is placed 5 units along alice's local +X, lifted 0.5 above
        // the terrain height and facing her yaw, and she gets one station item. The flag is set
        // first, so a failed placement (logged as "null") is not retried.
        if (!_rwsSpawned)
        {
            _rwsSpawned = true;
            Vector3 at = alice.GlobalPosition + alice.GlobalBasis.X * 5f;
            WorldRuntime runtime = session.Runtime;
            // Without a world runtime the spawn keeps alice's own height.
            if (runtime != null) at.Y = runtime.HeightAt((float)at.X, (float)at.Z) + 0.5f;
            float yaw = VehicleField.YawOf(alice.GlobalBasis);
            Vehicle placed = session.Vehicles.ServerPlace(specId, at, yaw, false);
            bag.ServerGive(new ItemStack(RwsItem, 1, 1f, -1, FireMode.Single, null));
            GD.Print($"[scenario] host placed {specId} {(placed != null ? placed.VehicleId.ToString() : "null")} and gave alice 1 {RwsItem}");
        }

        // Takes the first vehicle whose spec matches. That is not necessarily the one placed above
        // if another of the same spec exists.
        Vehicle vehicle = session.Vehicles.Vehicles.FirstOrDefault(v => v.Record.SpecId == specId);
        if (vehicle == null) return;
        int seat = RwsOperatorSeatIndex(vehicle);
        // Fitted means mount 0 currently holds the station item id.
        bool fitted = vehicle.Record.MountedAt(0) == RwsItem;
        if (fitted && !_rwsHostSawFit)
        {
            _rwsHostSawFit = true;
            GD.Print("[scenario] host confirmed Vapenstation 01 fitted on " + specId + " mount 0");
        }
        StationGun station = RwsStationOf(vehicle, seat);
        // Alice counts as seated only when she is in this vehicle and in exactly the operator seat
        // found above.
        bool aliceSeated = seat >= 0 && alice.CurrentSeat != null && alice.CurrentSeat.Vehicle == vehicle && alice.CurrentSeat.Index == seat;
        // The checks are ordered as fit, then turn, then removal. A turn counts only after the fit
        // was seen and while alice is seated, and the turret yaw must exceed 0.3 rad either way.
        if (_rwsHostSawFit && !_rwsHostSawTurn && aliceSeated && station != null && Mathf.Abs(station.Yaw) > 0.3f)
        {
            _rwsHostSawTurn = true;
            GD.Print($"[scenario] host confirmed alice turned Vapenstation 01 on {specId} to yaw={station.Yaw:0.00} rad");
        }
        // Removal passes only after the turn was seen, once mount 0 no longer holds the station
        // and alice's bag again has at least one.
        if (_rwsHostSawTurn && !fitted && bag.CountOf(RwsItem) >= 1)
        {
            Finish(true, "host confirmed Vapenstation 01 fitted on " + specId + ", turned by commander, and taken off back into bag");
            return;
        }

        // Prints a status line every 2 seconds of accumulated frame time.
        _rwsHostLogTimer += delta;
        if (_rwsHostLogTimer >= 2.0)
        {
            _rwsHostLogTimer = 0;
            GD.Print($"[scenario] host {specId} rws waiting: sawFit={_rwsHostSawFit}, sawTurn={_rwsHostSawTurn}, fitted={fitted}, aliceSeated={aliceSeated}, yaw={(station?.Yaw ?? 0f):0.00}, bagRws={bag.CountOf(RwsItem)}");
        }
    }

    /// <summary>Alice: fit the weapon station, take the commander seat, turn and fire, then dismount
    /// and take the station off again.</summary>
    private void RwsGunner(GameSession session, double delta)
    {
        PlayerController body = session.LocalClient?.Body;
        if (body == null) return;
        PlayerInventory bag = session.LocalClient.Inventory;
        if (bag == null || session.Vehicles == null) return;

        PlayerController.TraceShots = true;
        string specId = RwsVehicleSpec();
        Vehicle vehicle = session.Vehicles.Vehicles.FirstOrDefault(v => v.Record.SpecId == specId);
        if (vehicle == null) return;
        int seat = RwsOperatorSeatIndex(vehicle);
        // The operator seat index must be valid for Seats, so vehicles without one are ignored.
        if (seat < 0 || seat >= vehicle.Seats.Count) return;
        bool fitted = vehicle.Record.MountedAt(0) == RwsItem;
        StationGun station = RwsStationOf(vehicle, seat);

        switch (_rwsStage)
        {
            // Stage 0 ends as soon as the station is both recorded on mount 0 and present as a
            // StationGun at the operator seat.
            case 0:
                if (fitted && station != null)
                {
                    GD.Print("[scenario] alice sees Vapenstation 01 fitted on " + specId);
                    _rwsStage = 1;
                    _rwsRetryTimer = 0;
                    return;
                }
                // Without the item in the bag there is nothing to fit yet, for example before the
                // host's give has arrived.
                if (bag.CountOf(RwsItem) <= 0) return;
                // Keeps her beside the vehicle, then sends a fit request (true) for mount 0 at
                // most every 0.5 s until the fit shows up.
                StandBeside(vehicle, body);
                _rwsRetryTimer -= delta;
                if (_rwsRetryTimer <= 0)
                {
                    _rwsRetryTimer = 0.5;
                    session.Vehicles.RequestMount(vehicle, 0, true);
                    GD.Print("[scenario] alice requested fit of Vapenstation 01 on " + specId + " mount 0");
                }
                break;
            case 1:
            {
                // Until she sits in the operator seat, she is moved to that seat's standing point
                // whenever she is more than 2 units from it, and the seat is requested every
                // ShotGap seconds.
                if (body.CurrentSeat == null || body.CurrentSeat.Vehicle != vehicle || body.CurrentSeat.Index != seat)
                {
                    Vector3 stand = vehicle.StandingPoint(vehicle.Seats[seat]);
                    if (body.GlobalPosition.DistanceTo(stand) > 2f)
                    {
                        body.GlobalPosition = stand;
                        body.Velocity = Vector3.Zero;
                    }
                    _rwsRetryTimer -= delta;
                    if (_rwsRetryTimer <= 0)
                    {
                        _rwsRetryTimer = ShotGap;
                        session.Vehicles.RequestSeat(vehicle, seat);
                        GD.Print($"[scenario] alice requesting Commander seat {seat} on {specId}");
                    }
                    return;
                }

                Vector3 forward = -vehicle.GlobalTransform.Basis.Z;
                Vector3 right = vehicle.GlobalTransform.Basis.X;
                Vector3 aim = (forward * 0.4f + right).Normalized();
                // The camera is resolved only once: it is the PlayerCamera's inner camera if that
                // node exists, otherwise a new camera added to the session.
                if (_rwsCamera == null)
                {
                    var follow = session.GetTree().Root.FindChild("PlayerCamera", true, false) as ThirdPersonCamera;
                    _rwsCamera = follow?.Camera;
                    if (_rwsCamera == null)
                    {
                        _rwsCamera = new Camera3D { Name = "AliceRwsCamera", Current = true, Far = 1000, Fov = 60 };
                        session.AddChild(_rwsCamera);
                    }
                    _rwsCamera.Current = true;
                    _rwsCamera.MakeCurrent();
                }
                // On every call the camera sits 1.5 above the body and looks along the aim, and is
                // made current again.
                _rwsCamera.GlobalPosition = body.GlobalPosition + Vector3.Up * 1.5f;
                _rwsCamera.LookAt(_rwsCamera.GlobalPosition + aim, Vector3.Up);
                _rwsCamera.MakeCurrent();
                var view = session.GetTree().Root.FindChild("PlayerCamera", true, false) as ThirdPersonCamera;
                view?.LookAtDirection(aim);
                float yaw = (float)Mathf.Atan2(-aim.X, -aim.Z);
                body.Rotation = new Vector3(0, yaw, 0);
                body.SyncFirstPersonFacing(yaw, 0f);
                // The attack action is pressed once and then held until the release below.
                if (!_rwsTriggerPressed)
                {
                    _rwsTriggerPressed = true;
                    Input.ActionPress("attack");
                    GD.Print("[scenario] alice seated as Commander on " + specId + "; turning turret and firing");
                }

                bool turned = station != null && Mathf.Abs(station.Yaw) > 0.3f;
                // Firing counts either by station heat or by the body's shot counter.
                bool fired = station != null && (station.Heat > 0f || body.ShotIndex > 0);
                if (turned && fired)
                {
                    // The hold timer grows only on calls where both turn and fire are seen, and it
                    // is never reset here, so the 1.5 s is total time, not continuous time.
                    _rwsHoldTimer += delta;
                    if (_rwsHoldTimer >= 1.5)
                    {
                        // Releasing attack and moving to stage 2 clears the pressed flag, and
                        // resetting the retry timer lets the first leave request go out at once.
                        Input.ActionRelease("attack");
                        _rwsTriggerPressed = false;
                        _rwsStage = 2;
                        _rwsRetryTimer = 0;
                        GD.Print($"[scenario] alice finished firing on {specId} (yaw={station.Yaw:0.00} rad, heat={station.Heat:0.00}, shots={body.ShotIndex}); dismounting");
                    }
                }
                _rwsLogTimer += delta;
                if (_rwsLogTimer >= 1.0)
                {
                    _rwsLogTimer = 0;
                    GD.Print($"[scenario] alice {specId} rws gunner: yaw={(station?.Yaw ?? 0f):0.00} rad, heat={(station?.Heat ?? 0f):0.00}, shots={body.ShotIndex}, hold={_rwsHoldTimer:0.0} s");
                }
                break;
            }
            case 2:
                // While still seated she asks to leave every ShotGap seconds and does nothing
                // else.
                if (body.CurrentSeat != null)
                {
                    _rwsRetryTimer -= delta;
                    if (_rwsRetryTimer <= 0)
                    {
                        _rwsRetryTimer = ShotGap;
                        session.Vehicles.RequestLeave(vehicle, false);
                    }
                    return;
                }
                // Passes only once she is out of the seat, mount 0 is empty of the station, and
                // the item is back in her bag.
                if (!fitted && bag.CountOf(RwsItem) >= 1)
                {
                    Finish(true, $"alice fitted, turned, fired (shots={body.ShotIndex}), and removed Vapenstation 01 on {specId}");
                    return;
                }
                // Otherwise she goes beside the vehicle and requests removal (false) of mount 0
                // every 0.5 s.
                StandBeside(vehicle, body);
                _rwsRetryTimer -= delta;
                if (_rwsRetryTimer <= 0)
                {
                    _rwsRetryTimer = 0.5;
                    session.Vehicles.RequestMount(vehicle, 0, false);
                    GD.Print("[scenario] alice requested removal of Vapenstation 01 from " + specId + " mount 0");
                }
                break;
        }
    }

    /// <summary>Bob: stay near the vehicle and confirm he sees the station fitted, turned, fired and removed.</summary>
    private void RwsWatch(GameSession session, double delta)
    {
        if (session.Vehicles == null) return;
        string specId = RwsVehicleSpec();
        Vehicle vehicle = session.Vehicles.Vehicles.FirstOrDefault(v => v.Record.SpecId == specId);
        if (vehicle == null) return;

        PlayerController body = session.LocalClient?.Body;
        if (body != null && body.GlobalPosition.DistanceTo(vehicle.GlobalPosition) > 10f)
        {
            body.GlobalPosition = vehicle.GlobalPosition + vehicle.GlobalBasis.Z * 6f;
            body.Velocity = Vector3.Zero;
        }

        int seat = RwsOperatorSeatIndex(vehicle);
        bool fitted = vehicle.Record.MountedAt(0) == RwsItem;
        StationGun station = RwsStationOf(vehicle, seat);
        if (fitted && station != null)
        {
            if (!_rwsBobSawFit)
            {
                _rwsBobSawFit = true;
                GD.Print("[scenario] bob sees Vapenstation 01 fitted on " + specId);
            }
            // The child-added handler is attached once per scenario. When a node named MuzzleFlash
            // is added under the muzzle, firing counts as seen even if the flash is gone by the
            // next call.
            if (!_rwsBobMuzzleHooked && station.Muzzle != null)
            {
                _rwsBobMuzzleHooked = true;
                station.Muzzle.ChildEnteredTree += node =>
                {
                    if (node.Name == "MuzzleFlash") _rwsBobSawFire = true;
                };
            }
            // Firing also counts when a flash is present right now, or when alice's shot counter
            // is above zero as bob sees it.
            if (station.Muzzle?.GetNodeOrNull("MuzzleFlash") != null) _rwsBobSawFire = true;
            PlayerController alice = Named(session, MeshBuilder);
            if (alice != null && alice.ShotIndex > 0) _rwsBobSawFire = true;
            if (!_rwsBobSawTurn && Mathf.Abs(station.Yaw) > 0.3f)
            {
                _rwsBobSawTurn = true;
                GD.Print($"[scenario] bob sees Vapenstation 01 turret on {specId} turned to yaw={station.Yaw:0.00} rad");
            }
        }
        // Passes only after fit, turn and fire were all seen and the station is no longer fitted,
        // so a removal seen before firing does not pass.
        if (_rwsBobSawFit && _rwsBobSawTurn && _rwsBobSawFire && !fitted)
        {
            Finish(true, "bob saw Vapenstation 01 fitted on " + specId + ", turret turn, fire, and taken back off");
            return;
        }

        _rwsBobLogTimer += delta;
        if (_rwsBobLogTimer >= 1.5)
        {
            _rwsBobLogTimer = 0;
            GD.Print($"[scenario] bob {specId} rws watch: sawFit={_rwsBobSawFit}, sawTurn={_rwsBobSawTurn}, sawFire={_rwsBobSawFire}, fitted={fitted}, yaw={(station?.Yaw ?? 0f):0.00}");
        }
    }

    private static void StandBeside(Vehicle vehicle, PlayerController body)
    {
        // Moves the body only when it is more than 5.5 units from the vehicle origin. It then goes
        // to 2.5 units along the vehicle's +X axis and 0.4 up. A body 3 units away stays where it
        // is.
        Vector3 spot = vehicle.GlobalPosition + vehicle.GlobalBasis.X * 2.5f + Vector3.Up * 0.4f;
        if (body.GlobalPosition.DistanceTo(vehicle.GlobalPosition) > 5.5f)
        {
            body.GlobalPosition = spot;
            body.Velocity = Vector3.Zero;
        }
    }

    /// <summary>Host side: note the shelf's drops, spot the one taken, and pass once it is restocked in place.</summary>
    private void WatchShowroomHost(GameSession session)
    {
        // Only runs where a host exists, a showroom has a site, and the builder player is present.
        if (session.Host == null) return;
        ShowroomField showroom = session.GetNodeOrNull<ShowroomField>("Showroom");
        if (showroom == null || showroom.Site is not Vector3 site) return;
        if (Named(session, MeshBuilder) == null) return;

        // A picked id of 0 means nothing has been found taken yet.
        if (_showroomPickedId == 0)
        {
            foreach (DroppedItem drop in session.Drops.Items)
            {
                // Every drop within 45 units of the site is recorded or refreshed on each call.
                if (drop.GlobalPosition.DistanceTo(site) <= 45f)
                    _showroomSeen[drop.DropId] = (drop.Stack.ItemId, drop.GlobalPosition);
            }
            // At least 20 drops must have been recorded before a missing one is treated as taken.
            if (_showroomSeen.Count < 20) return;
            foreach (var (id, (item, pos)) in _showroomSeen)
            {
                // The first recorded drop that the drop list can no longer find becomes the taken
                // one.
                if (session.Drops.Find(id) == null)
                {
                    _showroomPickedId = id;
                    _showroomPickedItem = item;
                    _showroomPickedPos = pos;
                    GD.Print($"[scenario] host saw showroom drop #{id} ({item}) taken at {pos}; awaiting restock");
                    break;
                }
            }
            return;
        }

        // A restock is any other drop id with the same item within 1.2 units of where the taken
        // drop was.
        DroppedItem restocked = session.Drops.Items.FirstOrDefault(d => d.DropId != _showroomPickedId && d.Stack.ItemId == _showroomPickedItem && d.GlobalPosition.DistanceTo(_showroomPickedPos) <= 1.2f);
        if (restocked != null)
            Finish(true, $"host restocked {_showroomPickedItem} as drop #{restocked.DropId} after #{_showroomPickedId} was taken");
    }

    /// <summary>Client side: pick the nearest settled drop off the shelf and wait for its restock.</summary>
    private void ShowroomClient(GameSession session, double delta)
    {
        PlayerController body = session.LocalClient?.Body;
        if (body == null) return;
        PlayerInventory bag = session.LocalClient.Inventory;
        if (bag == null) return;
        ShowroomField showroom = session.GetNodeOrNull<ShowroomField>("Showroom");
        if (showroom == null || showroom.Site is not Vector3 site) return;
        // Waits until the showroom node has children.
        if (showroom.GetChildCount() == 0) return;

        // The retry countdown runs on every call, whatever the stage.
        _showroomRetry -= delta;
        switch (_showroomStage)
        {
            case 0:
            {
                // Picks the settled drop within 45 units of the site that is nearest the body. The
                // 20-drop minimum counts all drops in the session, not only those on the shelf.
                DroppedItem pick = session.Drops.Items
                    .Where(d => d.GlobalPosition.DistanceTo(site) <= 45f && d.Settled)
                    .OrderBy(d => d.GlobalPosition.DistanceSquaredTo(body.GlobalPosition))
                    .FirstOrDefault();
                if (pick == null || session.Drops.Items.Count < 20) return;
                _showroomPickedId = pick.DropId;
                _showroomPickedItem = pick.Stack.ItemId;
                _showroomPickedPos = pick.GlobalPosition;
                // The bag's count of that item before pickup is the baseline. Success is any rise
                // above it.
                _showroomInitialCount = bag.CountOf(_showroomPickedItem);
                _showroomStage = 1;
                _showroomRetry = 0;
                GD.Print($"[scenario] client sees showroom shelf ({session.Drops.Items.Count} drops); picking #{_showroomPickedId} ({_showroomPickedItem}) at {_showroomPickedPos}");
                return;
            }
            case 1:
            {
                // Holds the body still, unsimulated, 1 unit along +Z from the drop and 0.05 above
                // the terrain where a runtime exists, so it stays next to the drop.
                Vector3 stand = _showroomPickedPos + new Vector3(0, 0, 1);
                WorldRuntime runtime = session.Runtime;
                if (runtime != null) stand.Y = runtime.HeightAt((float)stand.X, (float)stand.Z) + 0.05f;
                body.Simulated = false;
                body.Velocity = Vector3.Zero;
                body.GlobalPosition = stand;
                if (bag.CountOf(_showroomPickedItem) > _showroomInitialCount)
                {
                    _showroomStage = 2;
                    GD.Print($"[scenario] client picked up {_showroomPickedItem} (now {bag.CountOf(_showroomPickedItem)}); waiting for restock");
                    return;
                }
                // A pickup is sent at once on entering this stage and again every 1.5 s until the
                // count rises.
                if (_showroomRetry <= 0)
                {
                    _showroomRetry = 1.5;
                    bag.RequestPickup(_showroomPickedId);
                }
                break;
            }
            case 2:
            {
                body.Simulated = false;
                body.Velocity = Vector3.Zero;
                // Same restock rule as the host: a different id with the same item within 1.2
                // units of the old spot.
                DroppedItem restocked = session.Drops.Items.FirstOrDefault(d => d.DropId != _showroomPickedId && d.Stack.ItemId == _showroomPickedItem && d.GlobalPosition.DistanceTo(_showroomPickedPos) <= 1.2f);
                if (restocked != null)
                    Finish(true, $"client saw showroom shelf, picked #{_showroomPickedId} ({_showroomPickedItem}), and received restocked drop #{restocked.DropId}");
                break;
            }
        }
    }

    /// <summary>The chair in the generated settlements closest to a point, with its furniture id.</summary>
    private static (long Id, FurniturePlacement Chair)? NearestChair(Vector3 near)
    {
        SettlementNetwork civil = WorldRuntime.Current?.Field?.Civil;
        // Returns null until the settlement network reports its buildings ready.
        if (civil == null || !civil.BuildingsReady) return null;

        (long Id, FurniturePlacement Chair)? best = null;
        double bestDistance = double.MaxValue;
        foreach (SettlementBuilding building in civil.Buildings)
        {
            // Furniture is recomputed from each building on every call, and only chairs are
            // compared, by squared distance. The first of equally near chairs is kept, and null
            // comes back when no building has a chair.
            foreach (FurniturePlacement placement in SettlementFurnishing.Furnish(building))
            {
                if (placement.Kind != FurnitureKind.Chair) continue;
                double distance = near.DistanceSquaredTo(new Vector3(placement.X, placement.Y, placement.Z));
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    // The chair id comes from the building id and the placement, and it is
                    // compared later with the player's ChairId.
                    best = (FurnitureChair.IdOf(building.Id, placement), placement);
                }
            }
        }
        return best;
    }

    private void WatchSitHost(GameSession session)
    {
        PlayerController alice = Named(session, MeshBuilder);
        if (alice == null) return;
        // Records the first time alice is seen on a chair.
        if (!_sitHostSawChair && alice.IsOnChair)
        {
            _sitHostSawChair = true;
            GD.Print($"[scenario] host sees alice on chair {alice.ChairId} at {alice.GlobalPosition}");
        }
        // Passes only after the chair was seen, once she is off it and her ground sit pose reads
        // 3.
        if (_sitHostSawChair && !alice.IsOnChair && alice.GroundSitPose == 3)
            Finish(true, $"host saw alice on a chair, then sitting on the ground in pose {alice.GroundSitPose}");
    }

    /// <summary>Alice: sit on the nearest chair, get up again, then sit on the ground in pose 3.</summary>
    private void SitClient(GameSession session, double delta)
    {
        // One overall limit of 150 s across all stages. Going over fails the run and names the
        // stage.
        _sitClock += delta;
        if (_sitClock > 150)
        {
            Finish(false, $"alice stuck at stage {_sitStage}");
            return;
        }
        PlayerController body = session.LocalClient?.Body;
        if (body == null) return;
        FurnitureField furniture = FurnitureField.Current;
        if (furniture == null) return;

        // The retry countdown runs on every call before the stage logic.
        _sitRetry -= delta;
        switch (_sitStage)
        {
            case 0:
            {
                if (NearestChair(body.GlobalPosition) is not { } found) return;
                _sitChair = found.Id;
                body.Simulated = false;
                body.Velocity = Vector3.Zero;
                // Puts her 1 unit above the chosen chair with simulation off. The 2 s retry delays
                // the first sit request.
                body.GlobalPosition = new Vector3(found.Chair.X, found.Chair.Y + 1f, found.Chair.Z);
                GD.Print($"[scenario] alice goes to chair {_sitChair} at ({found.Chair.X:0.0}, {found.Chair.Y:0.0}, {found.Chair.Z:0.0})");
                _sitStage = 1;
                _sitRetry = 2;
                return;
            }
            case 1:
                if (body.IsOnChair)
                {
                    // Sitting on a chair other than the one requested fails at once.
                    if (body.ChairId != _sitChair)
                    {
                        Finish(false, $"alice was seated on chair {body.ChairId}, asked for {_sitChair}");
                        return;
                    }
                    GD.Print($"[scenario] alice is on chair {body.ChairId} at {body.GlobalPosition}");
                    _sitStage = 2;
                    // She stays seated for 3 s before the first request to get up.
                    _sitRetry = 3;
                    return;
                }
                if (_sitRetry <= 0)
                {
                    _sitRetry = 2;
                    furniture.RequestSitChair(_sitChair);
                }
                break;
            case 2:
                // After that wait, a leave request goes out every 2 s until she is off the chair,
                // and then simulation is turned back on.
                if (_sitRetry > 0) return;
                if (!body.IsOnChair)
                {
                    GD.Print($"[scenario] alice is up again at {body.GlobalPosition}");
                    body.Simulated = true;
                    _sitStage = 3;
                    // Gives the ground sit 30 s of retries before failing.
                    _sitRetry = 30;
                    return;
                }
                furniture.RequestLeaveChair();
                _sitRetry = 2;
                return;
            case 3:
                // Tries pose 3 on every call. The failure message includes whether she is on the
                // floor and her medium.
                if (body.SitOnGroundInPose(3))
                {
                    GD.Print($"[scenario] alice sits on the ground in pose {body.GroundSitPose}");
                    _sitStage = 4;
                    _sitRetry = 4;
                    return;
                }
                if (_sitRetry <= 0)
                    Finish(false, $"alice could not sit on the ground (on floor {body.IsOnFloor()}, medium {body.Medium})");
                break;
            case 4:
                // After 4 more seconds, passes only if the ground pose is still 3.
                if (_sitRetry <= 0)
                    Finish(body.GroundSitPose == 3, $"alice sat on chair {_sitChair}, got up, and sits on the ground in pose {body.GroundSitPose}");
                break;
        }
    }

    /// <summary>
    /// Releases the movement, sprint, jump, crouch and vehicle engine actions. The attack action is
    /// not among them.
    /// </summary>
    private static void ReleaseSkillActions()
    {
        Input.ActionRelease("move_forward");
        Input.ActionRelease("move_back");
        Input.ActionRelease("move_left");
        Input.ActionRelease("move_right");
        Input.ActionRelease("sprint");
        Input.ActionRelease("jump");
        Input.ActionRelease("crouch");
        Input.ActionRelease("vehicle_engine");
    }
}
