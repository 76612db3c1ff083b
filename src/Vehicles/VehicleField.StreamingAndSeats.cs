using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Persistence;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// Owns the lifetime of every vehicle in the world — the authority spawns,
/// repairs, breaks, and reclaims them, and every client sees a body that is
/// driven from snapshots.
///
/// Vehicles stream: a vehicle is a live body only while somebody is near it,
/// and goes back to its record when nobody is. A vehicle in use keeps its body.
/// </summary>
public sealed partial class VehicleField : Node
{
    /// <summary>
    /// Whether a body in the world is in use: controlled, simulating, piloted,
    /// occupied, running, recently shoved, or still moving.
    /// </summary>
    public static bool IsVehicleInUse(Vehicle vehicle)
    {
        if (vehicle.ControllerPeer != 0 || vehicle.IsSimulating)
            return true;

        if (vehicle.Pilot is not null)
            return true;

        foreach (Vehicle.Seat seat in vehicle.Seats)
        {
            if (!seat.IsFree)
                return true;
        }

        if (vehicle.EngineOn)
            return true;

        if (vehicle.RecentlyShoved)
            return true;

        // Still moving: whatever drove it last is letting go, and freeing the
        // body now would dump that momentum straight back into the record.
        if (vehicle.Motion.LengthSquared() > 0.05f || vehicle.LinearVelocity.LengthSquared() > 0.05f)
            return true;

        return false;
    }

    /// <summary>
    /// Whether a body should be returned to its record: not in use, and farther
    /// than the stream-out radius from the nearest focus.
    /// </summary>
    public static bool ShouldFree(bool inUse, float distanceToNearestPlayer, float streamOutRadius = StreamOutRadius)
        => !inUse && distanceToNearestPlayer > streamOutRadius;

    /// <summary>Whether a parked vehicle should be spawned live: a focus is close enough to have it on screen.</summary>
    public static bool ShouldSpawn(float distanceToNearestPlayer, float streamInRadius = 180f)
        => distanceToNearestPlayer <= streamInRadius;

    /// <summary>
    /// Every point in the world the field has to watch — the target where one is
    /// set, otherwise the local player, every body the session has, and the
    /// current camera where there is a viewport for one.
    /// </summary>
    private List<Vector3> GetFoci()
    {
        // The list is one shared buffer, cleared on every call. A caller must finish with it
        // before anything calls GetFoci again, and that includes DistanceToNearestPlayer.
        _scratchFoci.Clear();

        // While a valid target is set, only the target counts. If it is out of the tree the list
        // comes back empty, so every idle body is freed and nothing spawns.
        if (Target is not null && GodotObject.IsInstanceValid(Target))
        {
            if (Target.IsInsideTree())
                _scratchFoci.Add(Target.GlobalPosition);
            return _scratchFoci;
        }

        PlayerController local = PlayerController.Local;
        if (local is not null && GodotObject.IsInstanceValid(local) && local.IsInsideTree())
            _scratchFoci.Add(local.GlobalPosition);

        // Host-side bot bodies are explicitly tracked in Session.Bodies.
        foreach (Node3D body in Session.Bodies.Values)
        {
            if (GodotObject.IsInstanceValid(body) && body.IsInsideTree())
            {
                // Duplicates are removed by exact position only. Nearby points are all kept and
                // just cost an extra distance test.
                if (!_scratchFoci.Contains(body.GlobalPosition))
                    _scratchFoci.Add(body.GlobalPosition);
            }
        }

        Camera3D camera = GetViewport()?.GetCamera3D();
        if (camera is not null && GodotObject.IsInstanceValid(camera) && camera.IsInsideTree() && camera.Current
            && !_scratchFoci.Contains(camera.GlobalPosition))
            _scratchFoci.Add(camera.GlobalPosition);

        return _scratchFoci;
    }

    /// <summary>The distance from <paramref name="position"/> to the nearest point still watching the world.</summary>
    private float DistanceToNearestPlayer(Vector3 position)
    {
        var foci = GetFoci();
        // No focus counts as infinitely far. ShouldFree then holds for any idle body, and
        // ShouldSpawn never does.
        if (foci.Count == 0)
            return float.MaxValue;

        float nearest = float.MaxValue;
        for (int i = 0; i < foci.Count; i++)
        {
            float d = (float)position.DistanceSquaredTo(foci[i]);
            if (d < nearest) nearest = d;
        }
        return Mathf.Sqrt(nearest);
    }

    /// <summary>
    /// Put the world back together for where it is looking from — free every
    /// body that is not in use and that no focus is near, and stand up every
    /// parked vehicle that some focus is close to. On the authority, a wreck
    /// that has had its time is removed instead of being given a body.
    /// </summary>
    public void UpdateStreaming()
    {
        var foci = GetFoci();
        // With nothing to watch and nothing live, there is no work.
        if (foci.Count == 0 && _bodies.Count == 0)
            return;

        // This matches the ShouldFree default. Between 180 and 220 a live body stays live and a
        // parked one stays parked, so at 200 neither changes.
        float freeRange2 = StreamOutRadius * StreamOutRadius;

        _scratchEvict.Clear();
        foreach (var (id, vehicle) in _bodies)
        {
            // A body in use stays whatever the distance. Invalid instances are skipped, not freed
            // here.
            if (!GodotObject.IsInstanceValid(vehicle) || IsVehicleInUse(vehicle))
                continue;

            bool displaced = false;
            // Outside the tree the global position is unavailable, so the local one is used.
            Vector3 current = vehicle.IsInsideTree() ? vehicle.GlobalPosition : vehicle.Position;
            foreach (Vector3 focus in foci)
            {
                if (current.DistanceSquaredTo(focus) <= freeRange2)
                {
                    displaced = true;
                    break;
                }
            }
            if (!displaced)
                _scratchEvict.Add(id);
        }
        // Bodies are freed only after the scan, so the dictionary being enumerated is not changed
        // under it.
        foreach (long id in _scratchEvict)
            FreeVehicleBody(id);

        // With no focus, idle bodies were freed above, but nothing is spawned.
        if (foci.Count == 0)
            return;

        float spawnRange2 = 180f * 180f;

        // Removal waits until the records loop ends. The list is only created once a wreck has
        // decayed.
        List<long> decayed = null;

        foreach ((long id, VehicleRecord record) in _records)
        {
            if (_bodies.ContainsKey(id))
                continue;

            // Wherever the body was set down, not where it was made.
            Vector3 position = record.Position;

            // Streamed in inside a tighter radius than the one it streams out
            // at, so a player circling at the boundary does not see it appear
            // and disappear the whole way round.
            bool spawn = false;
            foreach (Vector3 focus in foci)
            {
                if (position.DistanceSquaredTo(focus) <= spawnRange2)
                {
                    spawn = true;
                    break;
                }
            }

            if (!spawn)
                continue;

            // A wreck that has had its time is dead for every player at once,
            // and only the authority may say so, so it is never given a body
            // here — it is handed over to be taken away.
            if (IsAuthority && Weather(record, Catchup.Now, false))
            {
                (decayed ??= new()).Add(id);
                continue;
            }

            SpawnLocal(record);
        }

        if (decayed is not null)
        {
            foreach (long id in decayed)
            {
                GD.Print($"[vehicles] wrecked vehicle {id} decayed after 5 days");
                ServerRemove(id);
            }
        }
    }

    /// <summary>Tell one newly connected player about everything already out there, with its occupants.</summary>
    public void SendExistingTo(long peerId)
    {
        if (!IsAuthority) return;

        foreach (VehicleRecord record in _records.Values)
        {
            // The spawn goes first, so the client has the vehicle before any seat or controller
            // message for it. Parked records get only the spawn.
            RpcId(peerId, MethodName.SpawnVehicle, record.ToArray());

            if (_bodies.TryGetValue(record.Id, out Vehicle vehicle))
            {
                foreach (Vehicle.Seat seat in vehicle.Seats)
                {
                    if (!seat.IsFree)
                        RpcId(peerId, MethodName.SeatChanged, vehicle.VehicleId, seat.Index, seat.OccupantPeer);
                }

                if (vehicle.ControllerPeer != 0L)
                    RpcId(peerId, MethodName.ControllerChanged, vehicle.VehicleId, vehicle.ControllerPeer);
            }
        }
    }

    /// <summary>
    /// Where a returning player who saved in a vehicle's seat should stand, whether
    /// that seat can be taken again, and a label for it. Null when the vehicle is
    /// gone, the seat does not exist, or the vehicle is no longer where the player
    /// saved from it.
    /// </summary>
    public VehicleReturn? PlanReturn(long id, int seatIndex, Vector3 savedAt)
    {
        // Clients never plan a return.
        if (!IsAuthority || Session.Runtime is null)
            return null;

        // The field may not have started yet when a save is being loaded.
        if (!_started)
            Begin();

        if (!_records.TryGetValue(id, out VehicleRecord record))
            return null;

        // A seat index is only worth keeping while the vehicle is still where
        // the player saved from it.
        if (PositionOf(record).DistanceTo(savedAt) > 4)
            return null;

        Vehicle vehicle = Find(id);
        if (vehicle is null || seatIndex < 0 || seatIndex >= vehicle.Seats.Count)
            return null;

        Vehicle.Seat seat = vehicle.Seats[seatIndex];
        // A plan is still returned when the seat is taken or the vehicle is unrepaired. Board is
        // then false and only the standing point applies.
        bool board = seat.IsFree && record.IsRepaired;

        string text = $"{record.SpecId} ({seat.Label})";

        // The 0.9 lift is added before the transform, so it follows the boat's own up axis.
        return new VehicleReturn(vehicle is Boat
            // On a boat the player stands at the seat itself, a little above it.
            ? vehicle.GlobalTransform * (seat.Local.Origin + Vector3.Up * 0.9f)
            : vehicle.StandingPoint(seat), board, text);
    }

    /// <summary>
    /// Put a returning player back into the seat they saved from — the authority's
    /// side of <see cref="PlanReturn"/>, with the same checks as any other boarding.
    /// </summary>
    public void BoardOnReturn(long peer, long id, int seatIndex)
    {
        // This goes through the full ServerSeat checks, so the player must already be seated or
        // within reach of the seat.
        if (IsAuthority)
            ServerSeat(peer, id, seatIndex);
    }

    private void OnPeerLeft(long peerId)
    {
        if (!IsAuthority) return;

        // Let the host note the departing player before the seats below are emptied.
        Session.Host?.CaptureDeparting(peerId);

        // This loops over a copy, so seat and parking changes made inside the loop cannot disturb
        // the enumeration.
        foreach (Vehicle vehicle in _bodies.Values.ToArray())
        {
            foreach (Vehicle.Seat seat in vehicle.Seats)
            {
                // Every seat the peer held is released, on every live vehicle.
                if (seat.OccupantPeer == peerId)
                    SetSeatEverywhere(vehicle.VehicleId, seat.Index, 0L);
            }

            // Only vehicles the peer controlled are parked. A passenger leaving just frees the
            // seat.
            if (vehicle.ControllerPeer == peerId)
            {
                VehicleRecord record = vehicle.Record;

                // Park it at rest where its record says it is.
                if (Session.Runtime is not null)
                {
                    (Vector3 at, Quaternion tilt) = RestingPose(record.Spec, record.Position,
                        YawOf(record.Rotation), record.IsRepaired);
                    ParkEverywhere(vehicle, at, tilt);
                }
                else
                    ParkEverywhere(vehicle, record.Position, record.Rotation);
            }
        }
    }

    public void RequestSeat(Vehicle vehicle, int seat)
    {
        // Peer 1 is the host in Godot's multiplayer. A client asks it, and the host runs the same
        // Server method itself with its own peer id. The Request methods below follow this
        // pattern.
        if (IsAuthority)
            ServerSeat(_net.LocalPeerId, vehicle.VehicleId, seat);
        else
            RpcId(1L, MethodName.SubmitSeat, vehicle.VehicleId, seat);
    }

    public void RequestLeave(Vehicle vehicle, bool eject = false)
    {
        if (IsAuthority)
            ServerLeave(_net.LocalPeerId, vehicle.VehicleId, eject);
        else
            RpcId(1L, MethodName.SubmitLeave, vehicle.VehicleId, eject);
    }

    public void RequestRepair(Vehicle vehicle)
    {
        if (IsAuthority)
            ServerRepair(_net.LocalPeerId, vehicle.VehicleId);
        else
            RpcId(1L, MethodName.SubmitRepair, vehicle.VehicleId);
    }

    public void RequestLift(Car car, Car.LiftButton button)
    {
        if (IsAuthority)
            ServerLift(_net.LocalPeerId, car.VehicleId, (int)button);
        else
            RpcId(1L, MethodName.SubmitLift, car.VehicleId, (int)button);
    }

    public void RequestRefuel(Vehicle vehicle)
    {
        if (IsAuthority)
            ServerRefuel(_net.LocalPeerId, vehicle.VehicleId);
        else
            RpcId(1L, MethodName.SubmitRefuel, vehicle.VehicleId);
    }

    /// <summary>A shove is a nudge delivered like an edit: the controller's body is moved locally, everyone sees it.</summary>
    public void RequestShove(Vehicle vehicle, Vector3 impulse, Vector3 point)
    {
        if (IsAuthority)
            ServerShove(_net.LocalPeerId, vehicle.VehicleId, impulse, point);
        else
            RpcId(1L, MethodName.SubmitShove, vehicle.VehicleId, impulse, point);
    }

    /// <summary>Park the vehicle where it stands now.</summary>
    /// <param name="vehicle">The vehicle to park.</param>
    internal void RequestPark(Vehicle vehicle)
    {
        // The vehicle parks at its current global pose.
        Transform3D transform = vehicle.GlobalTransform;
        RequestPark(vehicle, transform.Origin, transform.Basis.GetRotationQuaternion());
    }

    /// <summary>
    /// Park the vehicle at the given pose — directly on the authority, otherwise
    /// by asking the host.
    /// </summary>
    /// <param name="vehicle">The vehicle to park.</param>
    /// <param name="position">The exact global position to park at.</param>
    /// <param name="rotation">The exact global orientation to park at.</param>
    internal void RequestPark(Vehicle vehicle, Vector3 position, Quaternion rotation)
    {
        if (IsAuthority)
            ServerPark(_net.LocalPeerId, vehicle.VehicleId, position, rotation);
        else
            RpcId(1L, MethodName.SubmitPark, vehicle.VehicleId, position, rotation);
    }

    /// <summary>Damage seen on this machine is applied locally at once, then sent to the host, or acted on by it.</summary>
    internal void ReportDamage(Vehicle vehicle, float health, int knockTo, string message)
    {
        // This runs on clients too. There ServerApplyDamage returns before dropping parts, so only
        // the authority spills salvage.
        VehicleDamageOutcome outcome = ServerApplyDamage(vehicle.Record, health, knockTo);
        vehicle.ApplyRecord();
        Tell(vehicle.Pilot, message);

        // A client sends the raw health and knockTo rather than the outcome, so the host works the
        // outcome out against its own record.
        if (!IsAuthority)
            RpcId(1L, MethodName.SubmitDamage, vehicle.VehicleId, health, knockTo);
        else if (outcome == VehicleDamageOutcome.Destroyed)
            ServerDestroy(vehicle.VehicleId);
        else
            BroadcastRecord(vehicle.Record);
    }

    public void RequestDamage(long vehicleId, float damage)
    {
        if (IsAuthority)
            ServerDamage(vehicleId, damage);
        else
            RpcId(1L, MethodName.SubmitDamageFromAttack, vehicleId, damage);
    }

    private void ServerDamage(long id, float damage)
    {
        if (!_records.TryGetValue(id, out VehicleRecord record))
            return;

        // Health is a fraction of MaxHealth, so raw damage is scaled down. With MaxHealth 200 and
        // health 0.5, 50 damage leaves 0.25. The floor of 1 avoids dividing by zero or by a
        // negative.
        float health = record.Health - damage / Mathf.Max(record.MaxHealth, 1.0f);
        VehicleDamageOutcome outcome = ServerApplyDamage(record, health, -1);
        // A destroyed vehicle goes straight to ServerDestroy, and no record broadcast follows.
        if (outcome == VehicleDamageOutcome.Destroyed)
        {
            ServerDestroy(id);
            return;
        }

        if (_bodies.TryGetValue(id, out Vehicle vehicle))
        {
            vehicle.ApplyRecord();
            // Only a pilot is told about the hit, and a wreck gets its own message.
            if (vehicle.Pilot is not null)
                Tell(vehicle.Pilot, outcome == VehicleDamageOutcome.Wrecked ? "The vehicle was destroyed!" : "The vehicle took a hit!");
        }

        BroadcastRecord(record);
    }

    /// <summary>
    /// <see cref="ApplyDamage"/>, and on the authority the parts a knocked-back vehicle
    /// lost dropped into the world where a player can find them.
    /// </summary>
    private VehicleDamageOutcome ServerApplyDamage(VehicleRecord record, float health, int knockTo)
    {
        // Both are taken before ApplyDamage can knock the record back. The clone keeps the old
        // deliveries even if the record's array is changed.
        int stageBefore = record.Stage;
        int[] delivered = (int[])record.Delivered.Clone();

        VehicleDamageOutcome outcome = ApplyDamage(record, health, knockTo);

        if (!IsAuthority)
            return outcome;

        // Destroyed counts even when the stage did not change. A stage-0 hull that is destroyed
        // still gives back what was delivered toward its stage.
        bool partsLost = record.Stage < stageBefore || outcome == VehicleDamageOutcome.Destroyed;

        // Drops land at the live body when there is one, otherwise at the saved position.
        Vector3 at = _bodies.TryGetValue(record.Id, out Vehicle body) && GodotObject.IsInstanceValid(body)
            ? body.GlobalPosition
            : record.Position;

        var spilled = LostStageSalvage(record.Spec, stageBefore, delivered, record.Stage, partsLost);
        for (int i = 0; i < spilled.Count; i++)
        {
            // The golden angle apart, so several parts from one hit do not land
            // in one stack.
            float angle = i * 2.39996f;
            // The radius is 2 across and the lift 2.5 up. Part 0 flies along +X, and part 1 about
            // 137.5 degrees round from it.
            Vector3 spread = new(Mathf.Cos(angle) * 2.0f, 2.5f, Mathf.Sin(angle) * 2.0f);

            Session.Drops.ServerSpawn(spilled[i], at + Vector3.Up * 1.5f, spread, Vector3.Zero);
        }

        if (spilled.Count > 0)
            GD.Print($"[vehicles] {record.Id} ({record.SpecId}) lost stages {record.Stage}..{stageBefore}: " +
                     string.Join(", ", spilled.Select(stack => stack.Label)));

        return outcome;
    }

    /// <summary>
    /// What a damage event that lowers the vehicle's stage gives back: the cost of every
    /// stage the hull fell through and, when parts were lost, what had already been
    /// delivered toward the stage it fell to — each cut down to a salvage share.
    /// </summary>
    public static List<ItemStack> LostStageSalvage(VehicleSpec spec, int stageBefore, int[] delivered, int stageAfter, bool partsLost)
    {
        int fromStage = Mathf.Clamp(stageAfter, 0, spec.Stages.Count);
        int toStage = Mathf.Clamp(stageBefore, 0, spec.Stages.Count);

        var totals = new Dictionary<string, int>();

        void Keep(string itemId, int count)
        {
            // Zero or negative counts, and items the database does not know, are dropped.
            if (count > 0 && ItemDatabase.Has(itemId))
                totals[itemId] = totals.TryGetValue(itemId, out int held) ? held + count : count;
        }

        // Every stage from stageAfter up to, but not including, stageBefore pays back its full
        // cost. Nothing comes back when the stage did not fall.
        for (int stage = fromStage; stage < toStage; stage++)
        {
            foreach (RecipeIngredient ingredient in spec.Stages[stage].Cost)
                Keep(ingredient.ItemId, ingredient.Count);
        }

        // Deliveries line up with the bill of stage stageBefore by position. Each is clamped to
        // that ingredient's count, and entries past the shorter of the two are ignored.
        if (partsLost && toStage < spec.Stages.Count)
        {
            IReadOnlyList<RecipeIngredient> bill = spec.Stages[toStage].Cost;
            for (int i = 0; i < bill.Count && i < delivered.Length; i++)
                Keep(bill[i].ItemId, Mathf.Clamp(delivered[i], 0, bill[i].Count));
        }

        // Only a share of the parts comes back.
        var parts = new List<ItemStack>();
        foreach ((string itemId, int count) in totals)
        {
            // Counts are summed across stages before the cut, then floored. 3 gives 2 and 1 gives
            // nothing, but 1 plus 1 from two stages gives 1.
            int salvaged = Mathf.FloorToInt(count * 0.8f);
            if (salvaged > 0 && ItemDatabase.Has(itemId))
                parts.Add(new ItemStack(itemId, salvaged));
        }

        return parts;
    }

    /// <summary>
    /// Apply damage to a record: knock it back to a stage if asked, then destroy it,
    /// wreck it, or set its health. The result is left for the caller to act on.
    /// </summary>
    internal static VehicleDamageOutcome ApplyDamage(VehicleRecord record, float health, int knockTo)
    {
        // Knock-back only ever lowers the stage. A negative knockTo means no knock-back.
        if (knockTo >= 0 && record.Stage > knockTo)
            record.KnockBackTo(knockTo);

        if (health <= 0.0f)
        {
            if (record.Stage == 0)
            {
                record.Health = 0.0f;
                return VehicleDamageOutcome.Destroyed;
            }

            // Out of health with stages left: it becomes a wreck at the first
            // stage, with full health.
            record.KnockBackTo(0);
            record.Health = 1.0f;
            return VehicleDamageOutcome.Wrecked;
        }

        // Health above 1 is clamped down to 1.
        record.Health = Mathf.Clamp(health, 0.0f, 1.0f);
        return VehicleDamageOutcome.Damaged;
    }

    /// <summary>This machine's end of a drive: post it for everyone, and for the host's copy of it.</summary>
    internal void SendSnapshot(Vehicle vehicle)
    {
        Transform3D transform = vehicle.GlobalTransform;
        Quaternion rotation = transform.Basis.Orthonormalized().GetRotationQuaternion();
        double clock = Vehicle.PhysicsClock;
        VehicleRecord rec = vehicle.Record;

        if (IsAuthority)
        {
            HostSnapshot(_net.LocalPeerId, vehicle.VehicleId, clock, transform.Origin, rotation,
                vehicle.LinearVelocity, vehicle.Rpm, vehicle.Throttle, vehicle.StateFlags, rec.Fuel);
        }
        else if (_net.IsOnline)
        {
            RpcId(1L, MethodName.SubmitSnapshot,
                vehicle.VehicleId, clock, transform.Origin, rotation, vehicle.LinearVelocity,
                vehicle.Rpm, vehicle.Throttle, vehicle.StateFlags, rec.Fuel);
        }
    }

    /// <summary>Show a notice to one player.</summary>
    internal void Tell(PlayerController who, string text)
    {
        if (who is null || !GodotObject.IsInstanceValid(who))
            return;

        var inventory = who.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
        if (inventory is null)
            return;

        // Remote players are told only from the authority. On a client, a notice for anyone but
        // the local player is dropped.
        if (who == PlayerController.Local)
            inventory.SendNotice(text);
        else if (IsAuthority)
            inventory.Notify(text);
    }

    private PlayerController PlayerOf(long peer)
    {
        // A body that is not a PlayerController counts as no player.
        return Session.Bodies.TryGetValue(peer, out Node3D body) ? body as PlayerController : null;
    }

    private void ServerSeat(long peer, long id, int index)
    {
        // An unknown vehicle, a missing or dead player, or a bad index is dropped without a
        // notice.
        if (!_bodies.TryGetValue(id, out Vehicle vehicle)
            || PlayerOf(peer) is not { } player || player.IsDead
            || index < 0 || index >= vehicle.Seats.Count)
            return;

        Vehicle.Seat seat = vehicle.Seats[index];
        if (!seat.IsFree)
        {
            Tell(player, "That seat is taken.");
            return;
        }

        // Boarding is measured from the seat itself; a player already seated
        // may switch seats without walking over.
        Vector3 reach = vehicle.GlobalTransform * seat.Local.Origin;
        // Only a player on foot is range-checked, with 1 of slack past BoardReach. The bot path
        // allows 2.5.
        if (!player.IsSeated && player.GlobalPosition.DistanceTo(reach) > vehicle.BoardReach + 1.0f)
            return;

        if (!vehicle.Record.IsRepaired)
        {
            Tell(player, "It needs repairing before anyone can take it out.");
            return;
        }

        // One passenger seat at a time, helm or not.
        if (player.CurrentSeat is { } current && current.Vehicle != vehicle)
            SetSeatEverywhere(current.Vehicle.VehicleId, current.Index, 0L);

        SetSeatEverywhere(id, index, peer);

        // Taking the helm hands control of the body to that peer; bots, with
        // negative ids, are driven by the host.
        long controller = peer > 0L ? peer : 1L;
        if (seat.IsHelm && vehicle.ControllerPeer != controller)
            SetControllerEverywhere(vehicle, controller);
    }

    /// <summary>
    /// Put a host-owned embarked test body into a seat without going through <c>RpcId(1)</c>.
    /// The authority enacts seating exactly as it does for a peer, but the caller is
    /// already the host.
    /// </summary>
    public bool ServerBoardBot(long botPeer, long vehicleId, int seatIndex, out string error)
    {
        error = string.Empty;
        if (!IsAuthority || botPeer >= 0L)
        {
            error = "Only host-owned bots can use ServerBoardBot.";
            return false;
        }
        if (!_bodies.TryGetValue(vehicleId, out Vehicle vehicle)
            || PlayerOf(botPeer) is not { } player || player.IsDead)
        {
            error = $"Vehicle #{vehicleId} is not active.";
            return false;
        }
        if (!vehicle.Record.IsRepaired)
        {
            error = $"{vehicle.Record.Spec.Name} #{vehicleId} needs repair before boarding.";
            return false;
        }

        // A negative index means the helm if it is free, otherwise the first free seat.
        int index = seatIndex;
        if (index < 0)
        {
            Vehicle.Seat helm = vehicle.HelmSeat;
            if (helm is not null && helm.IsFree)
                index = helm.Index;
            else
            {
                foreach (Vehicle.Seat seat in vehicle.Seats)
                {
                    if (seat.IsFree)
                    {
                        index = seat.Index;
                        break;
                    }
                }
            }
        }
        if (index < 0 || index >= vehicle.Seats.Count || !vehicle.Seats[index].IsFree)
        {
            error = $"{vehicle.Record.Spec.Name} #{vehicleId} has no free seat.";
            return false;
        }

        // Look up the target seat's world position. If the bot is already seated,
        // the distance check is skipped because it is already at a vehicle.
        Vector3 reach = vehicle.GlobalTransform * vehicle.Seats[index].Local.Origin;
        if (!player.IsSeated && player.GlobalPosition.DistanceTo(reach) > vehicle.BoardReach + 2.5f)
        {
            error = "Too far from vehicle to board.";
            return false;
        }

        // One seat at a time - see ServerSeat.
        if (player.CurrentSeat is { } previous && previous.Vehicle != vehicle)
            SetSeatEverywhere(previous.Vehicle.VehicleId, previous.Index, 0L);

        SetSeatEverywhere(vehicleId, index, botPeer);

        // Only hand control to the host when the bot actually took the helm,
        // as ServerSeat does.
        if (vehicle.Seats[index].IsHelm && vehicle.ControllerPeer != 1L)
            SetControllerEverywhere(vehicle, 1L);

        return true;
    }

    /// <summary>Pull a host-owned embarked test body out of its seat without the peer-only RpcId(1) path.</summary>
    public bool ServerDisembarkBot(long botPeer)
    {
        if (!IsAuthority || botPeer >= 0L)
            return false;

        bool found = false;
        foreach (Vehicle vehicle in _bodies.Values)
        {
            foreach (Vehicle.Seat seat in vehicle.Seats)
            {
                if (seat.OccupantPeer == botPeer)
                {
                    // Only the control source is cleared. ControllerPeer is left as it is.
                    if (seat.IsHelm)
                        vehicle.ControlSource = null;
                    SetSeatEverywhere(vehicle.VehicleId, seat.Index, 0L);
                    found = true;
                }
            }
        }
        return found;
    }

    /// <summary>Release every seat one peer holds.</summary>
    public void ServerLeaveAll(long peer)
    {
        foreach (Vehicle vehicle in _bodies.Values)
        {
            foreach (Vehicle.Seat seat in vehicle.Seats)
            {
                if (seat.OccupantPeer == peer)
                    SetSeatEverywhere(vehicle.VehicleId, seat.Index, 0L);
            }
        }
    }

    private void ServerLeave(long peer, long id, bool eject = false)
    {
        if (!_bodies.TryGetValue(id, out Vehicle vehicle))
            return;

        foreach (Vehicle.Seat seat in vehicle.Seats)
        {
            if (seat.OccupantPeer == peer)
                SetSeatEverywhere(id, seat.Index, 0L, eject);
        }
    }

    public void RequestTakeover(Vehicle vehicle)
    {
        if (IsAuthority)
            ServerTakeover(_net.LocalPeerId, vehicle.VehicleId);
        else
            RpcId(1L, MethodName.SubmitTakeover, vehicle.VehicleId);
    }

    /// <summary>
    /// Take over a vehicle nobody pilots — allowed only for a peer already
    /// controlling another vehicle nearby.
    /// </summary>
    private void ServerTakeover(long peer, long id)
    {
        if (!_bodies.TryGetValue(id, out Vehicle vehicle)
            || vehicle.ControllerPeer == peer || vehicle.Pilot is not null)
            return;

        bool allowed = false;
        foreach (Vehicle other in _bodies.Values)
        {
            if (other == vehicle)
                continue;

            if (other.ControllerPeer == peer)
            {
                // The peer must control another vehicle within 40 of this one. Passengers in this
                // vehicle do not block the takeover; only a pilot does.
                if (other.GlobalPosition.DistanceTo(vehicle.GlobalPosition) < 40.0f)
                {
                    allowed = true;
                    break;
                }
            }
        }

        if (allowed)
            SetControllerEverywhere(vehicle, peer);
    }

    // Only a player on foot, within reach of the point, may shove a repaired
    // vehicle; the impulse is capped and applied by whoever controls the body.
    private void ServerShove(long peer, long id, Vector3 impulse, Vector3 point)
    {
        if (!_bodies.TryGetValue(id, out Vehicle vehicle)
            || PlayerOf(peer) is not { } player || player.IsDead || player.IsSeated
            || !vehicle.Record.IsRepaired || player.GlobalPosition.DistanceTo(point) > 5.0f
            || !impulse.IsFinite() || !point.IsFinite())
            return;

        // This caps the impulse length at 3000 and keeps its direction.
        impulse = impulse.LimitLength(3000.0f);

        // An uncontrolled body is handed to the shover first, so there is a controller to apply
        // the shove.
        if (vehicle.ControllerPeer == 0L)
            SetControllerEverywhere(vehicle, peer);

        long controller = vehicle.ControllerPeer;
        // Only the controller of the body applies the shove. Any other peer forwards it by RPC.
        if (controller == _net.LocalPeerId)
            vehicle.ApplyShove(impulse, point);
        else
            RpcId(controller, MethodName.ShoveVehicle, id, impulse, point);
    }

    /// <summary>Repair on behalf of a host-owned test body, applied through the
    /// authority path instead of the RpcId(1) that only reaches from other peers.</summary>
    public void ServerRepairByBot(long botPeer, long id)
    {
        // Only negative ids, the host's bots, pass.
        if (IsAuthority && botPeer < 0L)
            ServerRepair(botPeer, id);
    }

    /// <summary>Refuel on behalf of a host-owned test body — see ServerRepairByBot.</summary>
    public void ServerRefuelByBot(long botPeer, long id)
    {
        if (IsAuthority && botPeer < 0L)
            ServerRefuel(botPeer, id);
    }
}
