// Everything about vehicles that belongs to the world rather than to one machine: who sits
// where, who may drive, who paid for what, and where each one is. The machines themselves
// live in `Vehicle`.
//
// Everything a client may ask of the host is one request method here, named SubmitX.

namespace Zalteno.Core.Vehicles;

using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;
using Zalteno.Core.Net;

/// <summary>
/// The registry of vehicles in the world.
/// </summary>
public sealed partial class VehicleField : Node
{
    // ------------------------------------------------------------------
    // Damage and repair from the machine's side
    // ------------------------------------------------------------------

    /// <summary>
    /// The machine announcing damage it has already applied locally. The authority applies
    /// it to the saved record; a client forwards it to the host.
    /// </summary>
    internal void ReportDamage(
        Vehicle vehicle,
        float health,
        int knockTo,
        string message
    )
    {
        var outcome = ApplyDamage(vehicle.Record, health, knockTo);
        vehicle.ApplyRecord();
        Tell(vehicle.Pilot, message);
        if (!IsAuthority)
        {
            _ = RpcId(1, MethodName.SubmitDamage, vehicle.VehicleId, health, knockTo);
            return;
        }
        if (outcome == VehicleDamageOutcome.Destroyed)
        {
            ServerRemove(vehicle.VehicleId);
        }
        else
        {
            BroadcastRecord(vehicle.Record);
        }
    }

    /// <summary>
    /// Anyone may ask; the host applies the damage as a fraction of max health.
    /// </summary>
    public void RequestDamage(long vehicleId, float damage)
    {
        if (IsAuthority)
        {
            ServerDamage(vehicleId, damage);
            return;
        }
        _ = RpcId(1, MethodName.SubmitDamageFromAttack, vehicleId, damage);
    }

    private void ServerDamage(long id, float damage)
    {
        if (!float.IsFinite(damage) || damage < 0 || !_records.TryGetValue(id, out var record))
        {
            return;
        }
        var fraction = damage / Mathf.Max(record.MaxHealth, 1);
        var fresh = record.Health - fraction;
        var outcome = ApplyDamage(record, fresh, -1);
        if (outcome == VehicleDamageOutcome.Destroyed)
        {
            ServerRemove(id);
            return;
        }
        if (_bodies.TryGetValue(id, out var body))
        {
            body.ApplyRecord();
            if (body.Pilot is not null)
            {
                Tell(
                    body.Pilot,
                    outcome == VehicleDamageOutcome.Wrecked
                        ? "The vehicle was destroyed!"
                        : "The vehicle took a hit!"
                );
            }
        }
        BroadcastRecord(record);
    }

    /// <param name="knockTo">-1 for none; otherwise the highest stage to revert to.</param>
    internal static VehicleDamageOutcome ApplyDamage(
        VehicleRecord record,
        float health,
        int knockTo
    )
    {
        if (knockTo >= 0 && record.Stage > knockTo)
        {
            record.KnockBackTo(knockTo);
        }
        if (health <= 0)
        {
            if (record.Stage == 0)
            {
                record.Health = 0;
                return VehicleDamageOutcome.Destroyed;
            }
            record.KnockBackTo(0);
            record.Health = 1;
            return VehicleDamageOutcome.Wrecked;
        }
        record.Health = Mathf.Clamp(health, 0, 1);
        return VehicleDamageOutcome.Damaged;
    }

    // ------------------------------------------------------------------
    // Snapshots: body and telemetry in one pass
    // ------------------------------------------------------------------

    internal void SendSnapshot(Vehicle vehicle)
    {
        var transform = vehicle.GlobalTransform;
        var basis = transform.Basis.Orthonormalized();
        var quaternion = basis.GetRotationQuaternion();
        var record = vehicle.Record;
        var physicsClock = Vehicle.PhysicsClock;

        if (IsAuthority)
        {
            HostSnapshot(
                _net.LocalPeerId,
                vehicle.VehicleId,
                physicsClock,
                transform.Origin,
                quaternion,
                vehicle.LinearVelocity,
                vehicle.Rpm,
                vehicle.Throttle,
                vehicle.StateFlags,
                record.Fuel
            );
            return;
        }
        if (_net.IsOnline)
        {
            _ = RpcId(
                1,
                MethodName.SubmitSnapshot,
                vehicle.VehicleId,
                physicsClock,
                transform.Origin,
                quaternion,
                vehicle.LinearVelocity,
                vehicle.Rpm,
                vehicle.Throttle,
                vehicle.StateFlags,
                record.Fuel
            );
        }
    }

    internal void Tell(PlayerController who, string text)
    {
        if (who is null || !GodotObject.IsInstanceValid(who))
        {
            return;
        }
        var inventory = who.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
        if (inventory is null)
        {
            return;
        }

        // `Notice` is client state (a popup), so a peer owes its own player the line from
        // the local call rather than waiting on its own mirror to hear about it.
        if (who == PlayerController.Local)
        {
            inventory.SendNotice(text);
        }
        else if (IsAuthority)
        {
            inventory.Notify(text);
        }
    }

    private PlayerController PlayerOf(long peer) =>
        Session.Bodies.TryGetValue(peer, out var body) ? body as PlayerController : null;
    private void ServerSeat(long peer, long id, int index)
    {
        if (
            !_bodies.TryGetValue(id, out var vehicle)
            || PlayerOf(peer) is not { IsDead: false } player
            || index < 0
            || index >= vehicle.Seats.Count
        )
        {
            return;
        }
        var seat = vehicle.Seats[index];
        if (!seat.IsFree)
        {
            Tell(player, "That seat is taken.");
            return;
        }
        var seatAt = vehicle.GlobalTransform * seat.Local.Origin;

        // Already seated needs no reach test at all.
        if (
            !player.IsSeated
            && player.GlobalPosition.DistanceTo(seatAt) > vehicle.BoardReach + 1
        )
        {
            return;
        }

        if (!vehicle.Record.IsRepaired)
        {
            // Nobody rides the frame.
            Tell(player, "It needs repairing before anyone can take it out.");
            return;
        }

        var from = player.CurrentSeat;
        if (from is not null && from.Vehicle != vehicle)
        {
            SetSeatEverywhere(from.Vehicle.VehicleId, from.Index, 0);
        }

        SetSeatEverywhere(id, index, peer);

        if (seat.IsHelm && vehicle.ControllerPeer != peer)
        {
            // The helm brings the machine's motor with it. Taking a vacant passenger seat
            // leaves the existing controller in place.
            SetControllerEverywhere(vehicle, peer);
        }
    }
    private void ServerLeave(long peer, long id)
    {
        if (!_bodies.TryGetValue(id, out var vehicle))
        {
            return;
        }
        foreach (var seat in vehicle.Seats)
        {
            if (seat.OccupantPeer == peer)
            {
                SetSeatEverywhere(id, seat.Index, 0);
            }
        }
    }

    /// <summary>
    /// Hand the machine to whoever is asking. A client asks and waits for the echo; the
    /// host does it where it stands.
    /// </summary>
    public void RequestTakeover(Vehicle vehicle)
    {
        if (IsAuthority)
        {
            ServerTakeover(_net.LocalPeerId, vehicle.VehicleId);
        }
        else
        {
            _ = RpcId(1, MethodName.SubmitTakeover, vehicle.VehicleId);
        }
    }

    private void ServerTakeover(long peer, long id)
    {
        if (!_bodies.TryGetValue(id, out var vehicle) || vehicle.ControllerPeer == peer || vehicle.Pilot is not null)
        {
            return;
        }
        var near = false;
        foreach (var other in _bodies.Values)
        {
            if (other != vehicle && other.ControllerPeer == peer && other.GlobalPosition.DistanceTo(vehicle.GlobalPosition) < VehicleField.FuelLifeDays)
            {
                near = true;
                break;
            }
        }
        if (near)
        {
            SetControllerEverywhere(vehicle, peer);
        }
    }

    // ------------------------------------------------------------------
    // Shoving, and whom the machine listens to
    // ------------------------------------------------------------------

    /// <summary>
    /// An on-foot player shoving has their force applied by whoever owns the machine, so the
    /// request goes through here the way board and patch do.
    /// </summary>
    private void ServerShove(long peer, long id, Vector3 impulse, Vector3 point)
    {
        if (
            !_bodies.TryGetValue(id, out var vehicle)
            || PlayerOf(peer) is not { IsDead: false, IsSeated: false } player
            || !vehicle.Record.IsRepaired
            || player.GlobalPosition.DistanceTo(point) > 5f
            || !impulse.IsFinite()
            || !point.IsFinite()
        )
        {
            return;
        }
        impulse = impulse.LimitLength(3000);
        // Somebody has to be listening, or the impulse goes nowhere. A machine with no
        // controller is claimed by the one shoving it.
        if (vehicle.ControllerPeer == 0)
        {
            SetControllerEverywhere(vehicle, peer);
        }
        var owner = vehicle.ControllerPeer;
        if (owner == _net.LocalPeerId)
        {
            vehicle.ApplyShove(impulse, point);
            return;
        }
        _ = RpcId(owner, MethodName.ShoveVehicle, id, impulse, point);
    }

    // ------------------------------------------------------------------
    // Repairing and refuelling
    // ------------------------------------------------------------------
    // These are host-answered because they touch the machine's own record and the
    // submitting player's inventory. Any peer may ask; the result broadcasts to everyone.

    private void ServerRepair(long peer, long id)
    {
        if (
            !_bodies.TryGetValue(id, out var vehicle)
            || PlayerOf(peer) is not { IsDead: false } player
            || player.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"))
                is not { } inventory
            || player.GlobalPosition.DistanceTo(vehicle.GlobalPosition) > WorkReach
        )
        {
            return;
        }
        var record = vehicle.Record;
        var stage = record.CurrentStage;
        if (stage is null)
        {
            // Patching the airframe works any time, even on one being driven.
            if (record.Health >= 0.999f)
            {
                Tell(player, $"The {record.Spec.Name} needs nothing.");
                return;
            }
            if (inventory.Main.CountOf(PatchCost.ItemId) < PatchCost.Count
                || inventory.Main.Remove(PatchCost.ItemId, PatchCost.Count) < PatchCost.Count)
            {
                inventory.PushSync();
                Tell(
                    player,
                    $"Patching the airframe takes {PatchCost.Count} {ItemDatabase.Get(PatchCost.ItemId).DisplayName}."
                );
                return;
            }
            record.Health = Mathf.Min(1f, record.Health + PatchAmount);
            inventory.PushSync();
            BroadcastRecord(record);
            Tell(player, $"Airframe patched: {record.Health * 100:0}%.");
            return;
        }

        var fitted = 0;
        for (var index = 0; index < stage.Cost.Count; index++)
        {
            var owed = record.Owed(index);
            if (owed <= 0)
            {
                continue;
            }
            var take = inventory.Main.Remove(stage.Cost[index].ItemId, owed);
            if (take > 0)
            {
                if (record.Delivered.Length != stage.Cost.Count)
                {
                    var resized = record.Delivered;
                    Array.Resize(ref resized, stage.Cost.Count);
                    record.Delivered = resized;
                }
                record.Delivered[index] += take;
                fitted += take;
            }
        }
        if (fitted == 0)
        {
            var missing = string.Join(
                ", ",
                stage.Cost.Select((cost, index) => (cost, index))
                    .Where(pair => record.Owed(pair.index) > 0)
                    .Select(pair =>
                        $"{record.Owed(pair.index)} {ItemDatabase.Get(pair.cost.ItemId).DisplayName}"
                    )
            );
            Tell(player, $"{stage.Name} still needs {missing}.");
            return;
        }

        inventory.PushSync();

        // A machine left on its roof gets set back on its wheels before the fitting below
        // finishes.
        RightIfTipped(vehicle);

        if (record.TryAdvance())
        {
            if (record.IsRepaired)
            {
                record.Health = 1;
            }
            Tell(
                player,
                record.IsRepaired
                    ? $"The {record.Spec.Name} is whole again. It needs fuel."
                    : $"{stage.Name} repaired. Next: {record.CurrentStage.Name}."
            );
            GD.Print($"[vehicles] {id} {stage.Id} done by peer {peer}");
        }
        else
        {
            Tell(player, $"{stage.Name}: {fitted} part(s) fitted.");
        }
        // Every fitting is broadcast, whether or not it completed the stage, so a client
        // waiting on the host's echo shows the delivered amount climb instead of flatlining
        // until the whole stage is done.
        BroadcastRecord(record);
    }

    /// <summary>If the vehicle's body is past 37 degrees from upright with no one driving it, snap it back to its footprint level, axle-aligned pose.</summary>
    private void RightIfTipped(Vehicle vehicle)
    {
        if (vehicle.ControllerPeer != 0 || Session.Runtime is null)
        {
            return;
        }
        var basis = new Basis(vehicle.Record.Rotation);
        if (basis.Y.Dot(Vector3.Up) > 0.8f) // 37 degrees
        {
            return;
        }
        GD.Print($"[vehicles] {vehicle.VehicleId} righted");
        // Straightening the lean keeps the machine's yaw.
        var (position, rotation) = RestingPose(
            vehicle.Record.Spec,
            vehicle.Record.Position,
            YawOf(vehicle.Record.Rotation),
            vehicle.Record.IsRepaired
        );
        ParkEverywhere(vehicle, position, rotation);
    }

    private void ServerRefuel(long peer, long id)
    {
        if (
            !_bodies.TryGetValue(id, out var vehicle)
            || PlayerOf(peer) is not { IsDead: false } player
            || player.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"))
                is not { } inventory
            || player.GlobalPosition.DistanceTo(vehicle.GlobalPosition) > WorkReach
        )
        {
            return;
        }
        var record = vehicle.Record;
        var spec = record.Spec;
        if (record.Fuel >= spec.FuelCapacity - 0.5f)
        {
            Tell(player, "The tank is full.");
            return;
        }
        if (inventory.Main.Remove(spec.FuelItem, 1) < 1)
        {
            Tell(player, $"You need a {ItemDatabase.Get(spec.FuelItem).DisplayName}.");
            return;
        }
        record.Fuel = Mathf.Min(spec.FuelCapacity, record.Fuel + spec.FuelPerItem);
        inventory.PushSync();
        BroadcastRecord(record);
        Tell(player, $"Refuelled: {record.Fuel:0} / {spec.FuelCapacity:0} L.");
    }

    // ------------------------------------------------------------------
    // Tail lift
    // ------------------------------------------------------------------

    /// <summary>
    /// A press of the tail lift applied on the host.
    ///
    /// Returns what the press meant, for the message under the crosshair. Null off-host or
    /// when the machine has no tail lift.
    /// </summary>
    public string ServerPressLift(long id, Car.LiftButton button)
    {
        if (!IsAuthority || !_bodies.TryGetValue(id, out var node) || node is not Car car || !car.HasTailLift)
        {
            return null;
        }
        car.Record.Lift = car.LiftAfter(button);
        BroadcastRecord(car.Record);
        return car.Record.Lift switch
        {
            0 => "folding",
            1 => "going level",
            _ => "lowering",
        };
    }

    private void ServerLift(long peer, long id, int button)
    {
        if (
            !_bodies.TryGetValue(id, out var node)
            || node is not Car car
            || !car.HasTailLift
            || PlayerOf(peer) is not { IsDead: false } player
            || player.IsSeated
            || button is < 0 or > 1
        )
        {
            return;
        }
        var requested = (Car.LiftButton)button;

        // Found by position rather than handed over, since the press carries none. Measured
        // in world space, since this is the reach that decides whether somebody may work
        // the loading deck.
        var near = false;
        foreach (var control in car.LiftControls)
        {
            near |= control.Button == requested
                && (car.GlobalTransform * control.Position).DistanceTo(player.GlobalPosition)
                    <= LiftPressReach;
        }
        if (!near)
        {
            return;
        }
        var after = car.LiftAfter(requested);
        if (after == car.Record.Lift)
        {
            return;
        }
        car.Record.Lift = after;
        BroadcastRecord(car.Record);
    }

    private void ServerPark(long peer, long id, Vector3 position, Quaternion rotation)
    {
        if (!_bodies.TryGetValue(id, out var vehicle) || vehicle.ControllerPeer != peer || vehicle.Pilot is not null)
        {
            return;
        }
        ParkEverywhere(vehicle, position, rotation);
    }

    private void ParkEverywhere(Vehicle vehicle, Vector3 position, Quaternion rotation)
    {
        vehicle.Record.Position = position;
        vehicle.Record.Rotation = rotation;
        SetControllerEverywhere(vehicle, 0); // Left on the machine, it would still be driving.
        _ = Rpc(
            MethodName.Parked,
            vehicle.VehicleId,
            position,
            rotation
        );
        vehicle.Park(position, rotation);
    }

    // ------------------------------------------------------------------
    // Host side
    // ------------------------------------------------------------------

    /// <summary>
    /// Host authority: validate and apply the controller's declared pose, echo it to the
    /// other peers when online.
    /// </summary>
    private void HostSnapshot(
        long sender,
        long id,
        double at,
        Vector3 position,
        Quaternion rotation,
        Vector3 velocity,
        float rpm,
        float throttle,
        int flags,
        float fuel
    )
    {
        if (
            !_bodies.TryGetValue(id, out var vehicle)
            || vehicle.ControllerPeer != sender
            || !position.IsFinite()
            || !rotation.IsFinite()
            || !velocity.IsFinite()
            || !float.IsFinite(fuel)
            || !double.IsFinite(at)
        )
        {
            return;
        }
        var record = vehicle.Record;
        record.Position = position;
        record.Rotation = rotation;
        record.Fuel = Mathf.Clamp(fuel, 0, record.Spec.FuelCapacity);
        if (_net.IsOnline)
        {
            _ = Rpc(
                MethodName.ReceiveSnapshot,
                id,
                at,
                position,
                rotation,
                velocity,
                rpm,
                throttle,
                flags,
                record.Fuel
            );
        }
        vehicle.Receive(at, position, rotation, velocity);
        vehicle.ReceiveTelemetry(rpm, throttle, flags);
    }

    // ------------------------------------------------------------------
    // The broadcasts: sent to every peer and applied here directly.
    // ------------------------------------------------------------------

    private void SetSeatEverywhere(long id, int index, long peer)
    {
        _ = Rpc(MethodName.SeatChanged, id, index, peer);
        ApplySeat(id, index, peer);
    }
    private void SetControllerEverywhere(Vehicle vehicle, long peer)
    {
        _ = Rpc(MethodName.ControllerChanged, vehicle.VehicleId, peer);
        vehicle.SetController(peer);
    }
    private void BroadcastRecord(VehicleRecord record)
    {
        _ = Rpc(MethodName.RecordChanged, record.ToArray());
        if (_bodies.TryGetValue(record.Id, out var mirror))
        {
            mirror.ApplyRecord();
        }
    }

    private void ApplySeat(long id, int index, long peer)
    {
        if (!_bodies.TryGetValue(id, out var vehicle))
        {
            // A SeatChanged can reach this host for a machine it hasn't streamed in yet;
            // materialise it from the record, then seat.
            if (peer != 0 && _records.TryGetValue(id, out var record))
            {
                SpawnLocal(record);
                vehicle = _bodies.GetValueOrDefault(id);
            }
            if (vehicle is null)
            {
                return;
            }
        }
        var who = peer != 0 ? PlayerOf(peer) : null;
        vehicle.AssignSeat(index, peer, who);
    }

    private bool FromHost() => Multiplayer.GetRemoteSenderId() == 1;

    // ------------------------------------------------------------------
    // Client to host: everything a player doing something may ask of the authority.
    // ------------------------------------------------------------------

    [Rpc(
        MultiplayerApi.RpcMode.AnyPeer,
        CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable
    )]
    private void SubmitSeat(long id, int index)
    {
        if (IsAuthority)
        {
            ServerSeat(Multiplayer.GetRemoteSenderId(), id, index);
        }
    }

    [Rpc(
        MultiplayerApi.RpcMode.AnyPeer,
        CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable
    )]
    private void SubmitLeave(long id)
    {
        if (IsAuthority)
        {
            ServerLeave(Multiplayer.GetRemoteSenderId(), id);
        }
    }

    [Rpc(
        MultiplayerApi.RpcMode.AnyPeer,
        CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable
    )]
    private void SubmitRepair(long id)
    {
        if (IsAuthority)
        {
            ServerRepair(Multiplayer.GetRemoteSenderId(), id);
        }
    }

    [Rpc(
        MultiplayerApi.RpcMode.AnyPeer,
        CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable
    )]
    private void SubmitRefuel(long id)
    {
        if (IsAuthority)
        {
            ServerRefuel(Multiplayer.GetRemoteSenderId(), id);
        }
    }

    [Rpc(
        MultiplayerApi.RpcMode.AnyPeer,
        CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable
    )]
    private void SubmitLift(long id, int button)
    {
        if (IsAuthority)
        {
            ServerLift(Multiplayer.GetRemoteSenderId(), id, button);
        }
    }

    [Rpc(
        MultiplayerApi.RpcMode.AnyPeer,
        CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable
    )]
    private void SubmitPark(long id, Vector3 position, Quaternion rotation)
    {
        if (IsAuthority)
        {
            ServerPark(Multiplayer.GetRemoteSenderId(), id, position, rotation);
        }
    }

    [Rpc(
        MultiplayerApi.RpcMode.AnyPeer,
        CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable
    )]
    private void SubmitShove(long id, Vector3 impulse, Vector3 point)
    {
        if (IsAuthority)
        {
            ServerShove(Multiplayer.GetRemoteSenderId(), id, impulse, point);
        }
    }

    [Rpc(
        MultiplayerApi.RpcMode.AnyPeer,
        CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable
    )]
    private void SubmitTakeover(long id)
    {
        if (IsAuthority)
        {
            ServerTakeover(Multiplayer.GetRemoteSenderId(), id);
        }
    }

    /// <summary>
    /// Host to the machine's owner, applied where the machine is simulated so the impulse
    /// isn't then overwritten by that peer's own snapshot a frame later. Only calls from the
    /// host are applied.
    /// </summary>
    [Rpc(
        MultiplayerApi.RpcMode.AnyPeer,
        CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable
    )]
    private void ShoveVehicle(long id, Vector3 impulse, Vector3 point)
    {
        if (FromHost() && _bodies.TryGetValue(id, out var vehicle))
        {
            vehicle.ApplyShove(impulse, point);
        }
    }

    /// <summary>
    /// A client's attacker asks the host, which keeps one authority per machine.
    /// </summary>
    [Rpc(
        MultiplayerApi.RpcMode.AnyPeer,
        CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable
    )]
    private void SubmitDamageFromAttack(long id, float damage)
    {
        if (IsAuthority && float.IsFinite(damage) && PlayerOf(Multiplayer.GetRemoteSenderId()) is { IsDead: false })
        {
            ServerDamage(id, Mathf.Clamp(damage, 0f, MaxDamagePerRequest));
        }
    }

    [Rpc(
        MultiplayerApi.RpcMode.AnyPeer,
        CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable
    )]
    private void SubmitDamage(long id, float health, int knockTo)
    {
        if (!IsAuthority || !float.IsFinite(health) || !_bodies.TryGetValue(id, out var vehicle) || vehicle.ControllerPeer != Multiplayer.GetRemoteSenderId())
        {
            return;
        }
        if (ApplyDamage(vehicle.Record, health, knockTo) == VehicleDamageOutcome.Destroyed)
        {
            ServerRemove(id);
            return;
        }
        BroadcastRecord(vehicle.Record);
    }

    /// <summary>
    /// Unreliable, like the player body: a dropped packet is replaced by the next one and
    /// nothing waits on it. Sent by whoever controls the machine.
    /// </summary>
    [Rpc(
        MultiplayerApi.RpcMode.AnyPeer,
        CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered
    )]
    private void SubmitSnapshot(
        long id,
        double at,
        Vector3 position,
        Quaternion rotation,
        Vector3 velocity,
        float rpm,
        float throttle,
        int flags,
        float fuel
    )
    {
        if (IsAuthority)
        {
            HostSnapshot(
                Multiplayer.GetRemoteSenderId(),
                id,
                at,
                position,
                rotation,
                velocity,
                rpm,
                throttle,
                flags,
                fuel
            );
        }
    }

    /// <summary>Unreliable echo from the host.</summary>
    [Rpc(
        MultiplayerApi.RpcMode.AnyPeer,
        CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered
    )]
    private void ReceiveSnapshot(
        long id,
        double at,
        Vector3 position,
        Quaternion rotation,
        Vector3 velocity,
        float rpm,
        float throttle,
        int flags,
        float fuel
    )
    {
        if (!FromHost() || !_bodies.TryGetValue(id, out var vehicle) || vehicle.IsSimulating)
        {
            return;
        }
        vehicle.Receive(at, position, rotation, velocity);
        vehicle.ReceiveTelemetry(rpm, throttle, flags);
        vehicle.Record.Fuel = fuel;
    }

    [Rpc(
        MultiplayerApi.RpcMode.AnyPeer,
        CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable
    )]
    private void SpawnVehicle(Godot.Collections.Array data)
    {
        if (!FromHost() || VehicleRecord.FromArray(data) is not { } record)
        {
            return;
        }
        if (_records.TryGetValue(record.Id, out var existing))
        {
            existing.Apply(data);
            return;
        }
        _records[record.Id] = record;
        if (DistanceToNearestPlayer(record.Position) <= StreamInRadius)
        {
            SpawnLocal(record);
        }
    }

    [Rpc(
        MultiplayerApi.RpcMode.AnyPeer,
        CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable
    )]
    private void RemoveVehicle(long id)
    {
        if (FromHost())
        {
            RemoveLocal(id);
        }
    }

    [Rpc(
        MultiplayerApi.RpcMode.AnyPeer,
        CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable
    )]
    private void SeatChanged(long id, int index, long peer)
    {
        if (FromHost())
        {
            ApplySeat(id, index, peer);
        }
    }

    [Rpc(
        MultiplayerApi.RpcMode.AnyPeer,
        CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable
    )]
    private void ControllerChanged(long id, long peer)
    {
        if (!FromHost())
        {
            return;
        }
        if (peer != 0 && !_bodies.ContainsKey(id) && _records.TryGetValue(id, out var record))
        {
            SpawnLocal(record);
        }
        if (_bodies.TryGetValue(id, out var vehicle))
        {
            vehicle.SetController(peer);
        }
    }

    [Rpc(
        MultiplayerApi.RpcMode.AnyPeer,
        CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable
    )]
    private void RecordChanged(Godot.Collections.Array data)
    {
        if (
            !FromHost()
            || !long.TryParse(data[0].AsString(), out var id)
            || !_records.TryGetValue(id, out var record)
        )
        {
            return;
        }

        // The echo must not move a machine somebody is driving: its controller is the
        // authority on it, and the next sync corrects any drift. Everything else is applied
        // from the echo.
        var position = record.Position;
        var rotation = record.Rotation;
        record.Apply(data);
        if (_bodies.TryGetValue(id, out var vehicle))
        {
            if (vehicle.ControllerPeer != 0)
            {
                record.Position = position;
                record.Rotation = rotation;
            }
            vehicle.ApplyRecord();
        }
    }

    [Rpc(
        MultiplayerApi.RpcMode.AnyPeer,
        CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable
    )]
    private void Parked(long id, Vector3 position, Quaternion rotation)
    {
        if (!FromHost())
        {
            return;
        }
        if (_records.TryGetValue(id, out var record))
        {
            record.Position = position;
            record.Rotation = rotation;
        }
        if (_bodies.TryGetValue(id, out var vehicle))
        {
            // These, not only `Park`'s body move, or the next snapshot echo carries the
            // controller's OLD position back and the car hops after it.
            vehicle.Record.Position = position;
            vehicle.Record.Rotation = rotation;
            vehicle.Park(position, rotation);
        }
    }
}
