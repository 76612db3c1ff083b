using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;
using Zalteno.Core.Net;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// Owns vehicle truth and streams it toward the driver. Per the network rule this relays rather
/// than copying or replaying movement history: each body follows the newest snapshot and corrects
/// smoothly, it does not try to recompute position from old frames.
///
/// Trust is per vehicle, not per game. In a build with a driver, that driver simulates their own
/// vehicle's physics and the host relays their snapshots as given.
/// </summary>
public sealed partial class VehicleField : Node
{
	// The host is the single writer of vehicle records. Every change is pushed back out so
	// drivers holding a stale copy are corrected.

	private void ServerRepair(long peer, long id)
	{
		if (!_bodies.TryGetValue(id, out var body)
			|| PlayerOf(peer) is not { IsDead: false } actor
			|| actor.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory")) is not { } inventory
			|| actor.GlobalPosition.DistanceTo(body.GlobalPosition) > WorkReach)
		{
			return;
		}

		var record = body.Record;
		var stage = record.CurrentStage;
		var bag = inventory.Main;

		if (stage is null)
		{
			if (record.Health >= 0.999f)
			{
				Tell(actor, $"The {record.Spec.Name} needs nothing.");
				return;
			}
			string part = record.Spec.Kind switch
			{
				"car" => "body",
				"boat" => "hull",
				_ => "airframe",
			};
			if (bag.CountOf(PatchCost.ItemId) < PatchCost.Count
				|| bag.Remove(PatchCost.ItemId, PatchCost.Count) < PatchCost.Count)
			{
				inventory.PushSync();
				Tell(actor, $"Patching the {part} takes {PatchCost.Count} {ItemDatabase.Get(PatchCost.ItemId).DisplayName}.");
				return;
			}
			record.Health = Mathf.Min(1.0f, record.Health + PatchAmount);
			inventory.PushSync();
			BroadcastRecord(record);
			Tell(actor, $"{char.ToUpperInvariant(part[0])}{part[1..]} patched: " +
				$"{record.Health * 100.0f:0}%.");
			return;
		}

		int delivered = 0;
		for (int i = 0; i < stage.Cost.Count; i++)
		{
			int wanted = record.Owed(i);
			if (wanted <= 0)
			{
				continue;
			}
			int taken = bag.Remove(stage.Cost[i].ItemId, wanted);
			if (taken <= 0)
			{
				continue;
			}
			if (record.Delivered.Length != stage.Cost.Count)
			{
				int[] grown = record.Delivered;
				System.Array.Resize(ref grown, stage.Cost.Count);
				record.Delivered = grown;
			}
			record.Delivered[i] += taken;
			delivered += taken;
		}

		if (delivered == 0)
		{
			string waiting = string.Join(", ", stage.Cost
				.Select((c, i) => (c, i))
				.Where(p => record.Owed(p.i) > 0)
				.Select(p => $"{record.Owed(p.i)} {ItemDatabase.Get(p.c.ItemId).DisplayName}"));
			Tell(actor, $"{stage.Name} still needs {waiting}.");
			return;
		}

		inventory.PushSync();
		RightIfTipped(body);
		if (record.TryAdvance())
		{
			if (record.IsRepaired)
			{
				record.Health = 1.0f;
			}
			Tell(actor, record.IsRepaired
				? $"The {record.Spec.Name} is whole again. It needs fuel."
				: $"{stage.Name} repaired. Next: {record.CurrentStage!.Name}.");
			GD.Print($"[vehicles] {id} {stage.Id} done by peer {peer}");
		}
		else
		{
			Tell(actor, $"{stage.Name}: {delivered} part(s) fitted.");
		}
		BroadcastRecord(record);
	}

	/// <summary>
	/// Stands a settled vehicle back on the ground when repairs finish.
	/// </summary>
	private void RightIfTipped(Vehicle vehicle)
	{
		if (vehicle.ControllerPeer != 0 || Session.Runtime is null)
		{
			return;
		}
		// How far the vehicle's own up-axis leans off reality. About 37 degrees, so a car that has
		// rolled but not fallen over is left alone.
		var lean = new Basis(vehicle.Record.Rotation).Y.Dot(Vector3.Up);
		if (lean > 0.8f)
		{
			return;
		}
		GD.Print($"[vehicles] {vehicle.VehicleId} righted");
		var (position, rotation) = RestingPose(
			vehicle.Record.Spec, vehicle.Record.Position, YawOf(vehicle.Record.Rotation),
			vehicle.Record.IsRepaired);
		ParkEverywhere(vehicle, position, rotation);
	}

	private void ServerRefuel(long peer, long id)
	{
		if (!_bodies.TryGetValue(id, out var body)
			|| PlayerOf(peer) is not { IsDead: false } actor
			|| actor.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory")) is not { } inventory
			|| actor.GlobalPosition.DistanceTo(body.GlobalPosition) > WorkReach)
		{
			return;
		}

		var record = body.Record;
		var spec = record.Spec;
		if (record.Fuel >= spec.FuelCapacity - 0.5f)
		{
			Tell(actor, "The tank is full.");
			return;
		}
		if (inventory.Main.Remove(spec.FuelItem, 1) < 1)
		{
			Tell(actor, $"You need a {ItemDatabase.Get(spec.FuelItem).DisplayName}.");
			return;
		}
		record.Fuel = Mathf.Min(spec.FuelCapacity, record.Fuel + spec.FuelPerItem);
		inventory.PushSync();
		BroadcastRecord(record);
		Tell(actor, $"Refuelled: {record.Fuel:0} / {spec.FuelCapacity:0} L.");
	}

	/// <summary>
	/// Moves or folds the tray if that is at all plausible, returning what it is doing for the chat;
	/// null for anything the host has no reason to accept -- a body it does not know as a truck
	/// with a tray.
	/// </summary>
	public string? ServerPressLift(long id, Car.LiftButton button)
	{
		if (!IsAuthority || !_bodies.TryGetValue(id, out var body) || body is not Car { HasTailLift: true } car)
		{
			return null;
		}
		car.Record.Lift = car.LiftAfter(button);
		BroadcastRecord(car.Record);
		return car.Record.Lift switch
		{
			Car.LiftFolded => "folding",
			Car.LiftLevel => "going level",
			_ => "lowering",
		};
	}

	/// <summary>
	/// A lift button press reaches the host only if it is about a real truck with a tray, a driver
	/// who is on foot, <em>and</em> someone who really is at its controls. Without that last check
	/// anyone could fold another player's tray from across the map with no more than a vehicle id.
	/// </summary>
	private void ServerLift(long peer, long id, int button)
	{
		if (!_bodies.TryGetValue(id, out var body) || body is not Car { HasTailLift: true } car
			|| PlayerOf(peer) is not { IsDead: false, IsSeated: false } actor
			|| button < 0 || button > 1)
		{
			return;
		}
		var asked = (Car.LiftButton)button;

		bool atTheControls = false;
		foreach (var control in car.LiftControls)
		{
			if (control.Button == asked && (car.GlobalTransform * control.Position)
					.DistanceTo(actor.GlobalPosition) <= LiftPressReach)
			{
				atTheControls = true;
			}
		}
		if (!atTheControls)
		{
			return;
		}

		int asking = car.LiftAfter(asked);
		if (asking == car.Record.Lift)
		{
			return;
		}
		car.Record.Lift = asking;
		BroadcastRecord(car.Record);
	}

	private void ServerPark(long peer, long id, Vector3 position, Quaternion rotation)
	{
		if (!_bodies.TryGetValue(id, out var body)
			|| body.ControllerPeer != peer
			|| body.Pilot is not null)
		{
			return;
		}
		ParkEverywhere(body, position, rotation);
	}

	private void ParkEverywhere(Vehicle vehicle, Vector3 position, Quaternion rotation)
	{
		vehicle.Record.Position = position;
		vehicle.Record.Rotation = rotation;
		SetControllerEverywhere(vehicle, 0);
		Rpc(MethodName.Parked, vehicle.VehicleId, position, rotation);
		vehicle.Park(position, rotation);
	}

	/// <summary>
	/// Accepts a snapshot from whoever currently drives this particular vehicle.
	/// </summary>
	private void HostSnapshot(
		long sender, long id, double at, Vector3 position, Quaternion rotation,
		Vector3 velocity, float rpm, float throttle, int flags, float fuel)
	{
		if (!_bodies.TryGetValue(id, out var body) || body.ControllerPeer != sender)
		{
			return;
		}
		if (!position.IsFinite() || !rotation.IsFinite() || !velocity.IsFinite()
			|| !float.IsFinite(fuel) || !double.IsFinite(at))
		{
			return;
		}
		var record = body.Record;
		record.Position = position;
		record.Rotation = rotation;
		record.Fuel = Mathf.Clamp(fuel, 0.0f, record.Spec.FuelCapacity);

		// Forward before swallowing it, so every other machine keeps a live picture of someone
		// else's vehicle.
		if (_net!.IsOnline)
		{
			Rpc(MethodName.ReceiveSnapshot, id, at, position, rotation, velocity, rpm, throttle, flags, record.Fuel);
		}
		body.Receive(at, position, rotation, velocity);
		body.ReceiveTelemetry(rpm, throttle, flags);
	}

	private void SetSeatEverywhere(
		long id, int index, long peer, bool eject = false)
	{
		Rpc(MethodName.SeatChanged, id, index, peer, eject);
		ApplySeat(id, index, peer, eject);
	}

	private void SetControllerEverywhere(Vehicle vehicle, long peer)
	{
		Rpc(MethodName.ControllerChanged, vehicle.VehicleId, peer);
		vehicle.SetController(peer);
	}

	/// <summary>Sends a record everywhere and applies it on this machine too.</summary>
	private void BroadcastRecord(VehicleRecord record)
	{
		Rpc(MethodName.RecordChanged, record.ToArray());
		if (_bodies.TryGetValue(record.Id, out var body))
		{
			body.ApplyRecord();
		}
	}

	/// <summary>
	/// Sits a peer in a seat.
	/// A body is only built for a seat someone actually takes; passengers who never sit down cost
	/// nothing.
	/// </summary>
	private void ApplySeat(long id, int index, long peer, bool eject = false)
	{
		if (!_bodies.TryGetValue(id, out var body))
		{
			if (peer != 0 && _records.TryGetValue(id, out var record))
			{
				SpawnLocal(record);
				body = _bodies.GetValueOrDefault(id);
			}
			if (body is null)
			{
				return;
			}
		}
		var actor = peer != 0 ? PlayerOf(peer) : null;
		body.AssignSeat(index, peer, actor, eject);
	}

	private bool FromHost() => Multiplayer.GetRemoteSenderId() == 1;

	// -- RPCs ----------------------------------------------------------------

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitSeat(long id, int index)
	{
		if (IsAuthority)
		{
			ServerSeat(Multiplayer.GetRemoteSenderId(), id, index);
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitLeave(long id, bool eject)
	{
		if (IsAuthority)
		{
			ServerLeave(Multiplayer.GetRemoteSenderId(), id, eject);
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitRepair(long id)
	{
		if (IsAuthority)
		{
			ServerRepair(Multiplayer.GetRemoteSenderId(), id);
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitRefuel(long id)
	{
		if (IsAuthority)
		{
			ServerRefuel(Multiplayer.GetRemoteSenderId(), id);
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitLift(long id, int button)
	{
		if (IsAuthority)
		{
			ServerLift(Multiplayer.GetRemoteSenderId(), id, button);
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitPark(long id, Vector3 position, Quaternion rotation)
	{
		if (IsAuthority)
		{
			ServerPark(Multiplayer.GetRemoteSenderId(), id, position, rotation);
		}
	}

	/// <summary>
	/// A small bump, relayed rather than computed.
	/// </summary>
	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitShove(long id, Vector3 impulse, Vector3 point)
	{
		if (IsAuthority)
		{
			ServerShove(Multiplayer.GetRemoteSenderId(), id, impulse, point);
		}
	}

	/// <summary>"I want to drive." The host decides.</summary>
	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitTakeover(long id)
	{
		if (IsAuthority)
		{
			ServerTakeover(Multiplayer.GetRemoteSenderId(), id);
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void ShoveVehicle(long id, Vector3 impulse, Vector3 point)
	{
		if (FromHost() && _bodies.TryGetValue(id, out var body))
		{
			body.ApplyShove(impulse, point);
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitDamageFromAttack(long id, float damage)
	{
		if (IsAuthority && float.IsFinite(damage) && PlayerOf(Multiplayer.GetRemoteSenderId()) is { IsDead: false })
		{
			ServerDamage(id, Mathf.Clamp(damage, 0f, MaxDamagePerRequest));
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitDamage(long id, float health, int knockTo)
	{
		if (!IsAuthority || !_bodies.TryGetValue(id, out var body)
			|| body.ControllerPeer != Multiplayer.GetRemoteSenderId())
		{
			return;
		}
		if (ServerApplyDamage(body.Record, health, knockTo) == VehicleDamageOutcome.Destroyed)
		{
			ServerDestroy(id);
		}
		else
		{
			BroadcastRecord(body.Record);
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered)]
	private void SubmitSnapshot(
		long id, double at, Vector3 position, Quaternion rotation,
		Vector3 velocity, float rpm, float throttle, int flags, float fuel)
	{
		if (IsAuthority)
		{
			HostSnapshot(
				Multiplayer.GetRemoteSenderId(), id, at,
				position, rotation, velocity, rpm, throttle, flags, fuel);
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered)]
	private void ReceiveSnapshot(
		long id, double at, Vector3 position, Quaternion rotation,
		Vector3 velocity, float rpm, float throttle, int flags, float fuel)
	{
		// Rejected while this machine is driving that vehicle.
		if (FromHost() && _bodies.TryGetValue(id, out var body) && !body.IsSimulating)
		{
			body.Receive(at, position, rotation, velocity);
			body.ReceiveTelemetry(rpm, throttle, flags);
			body.Record.Fuel = fuel;
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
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

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void RemoveVehicle(long id)
	{
		if (FromHost())
		{
			RemoveLocal(id);
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SeatChanged(long id, int index, long peer, bool eject)
	{
		if (FromHost())
		{
			ApplySeat(id, index, peer, eject);
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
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
		if (_bodies.TryGetValue(id, out var body))
		{
			body.SetController(peer);
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void RecordChanged(Godot.Collections.Array data)
	{
		if (!FromHost() || !long.TryParse(data[0].AsString(), out long id)
			|| !_records.TryGetValue(id, out var record))
		{
			return;
		}
		var position = record.Position;
		var rotation = record.Rotation;
		record.Apply(data);
		if (_bodies.TryGetValue(id, out var body))
		{
			// Whatever driver is holding this vehicle has the live position; the host's echo of a
			// repair or a refuel is to account for a part or the fuel, not to move the body back to
			// where it was last written back. Without this guard a repair pins a driven machine.
			if (body.ControllerPeer != 0)
			{
				record.Position = position;
				record.Rotation = rotation;
			}
			body.ApplyRecord();
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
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
		if (_bodies.TryGetValue(id, out var body))
		{
			body.Record.Position = position;
			body.Record.Rotation = rotation;
			body.Park(position, rotation);
		}
	}

	// -- Mounted gear ---------------------------------------------------------

	/// <summary>
	/// The first item in the bag a free mount will take, with that mount: "fit this, taken from
	/// here". (-1, "") when there is none or the chassis is not repaired yet.
	/// </summary>
	public static (int Mount, string ItemId) FittableFrom(VehicleRecord record, Inventory bag)
	{
		if (!record.Has("chassis"))
		{
			return (-1, "");
		}
		for (int i = 0; i < record.Spec.Mounts.Count; i++)
		{
			if (record.MountedAt(i).Length > 0)
			{
				continue;
			}
			string accepts = record.Spec.Mounts[i].Accepts;
			foreach (var stack in bag.Stacks)
			{
				if (!stack.IsEmpty && stack.Definition.Tags.Contains(accepts))
				{
					return (i, stack.ItemId);
				}
			}
		}
		return (-1, "");
	}

	/// <summary>The mount with something fitted in it, or -1.</summary>
	public static int FittedMount(VehicleRecord record)
	{
		for (int i = 0; i < record.Spec.Mounts.Count; i++)
		{
			if (record.MountedAt(i).Length > 0)
			{
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// Asks to fit the first item the player is carrying which this mount will take, or to take
	/// the fitted one off and stow it -- one door in each direction, not a per-vehicle catalogue.
	/// </summary>
	public void RequestMount(Vehicle vehicle, int mount, bool fit)
	{
		if (IsAuthority)
		{
			ServerMount(_net!.LocalPeerId, vehicle.VehicleId, mount, fit);
			return;
		}
		RpcId(1, MethodName.SubmitMount, vehicle.VehicleId, mount, fit);
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitMount(long id, int mount, bool fit)
	{
		if (IsAuthority)
		{
			ServerMount(Multiplayer.GetRemoteSenderId(), id, mount, fit);
		}
	}

	/// <summary>
	/// Fits what the player is carrying on <c>fit</c>, or takes the fitted item off and stows it
	/// on the other. Either way the host's records and every copy of the truck catch up.
	/// </summary>
	private void ServerMount(long peer, long id, int mount, bool fit)
	{
		if (!_bodies.TryGetValue(id, out var body)
			|| PlayerOf(peer) is not { IsDead: false, IsSeated: false } actor
			|| actor.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory")) is not { } inventory
			|| actor.GlobalPosition.DistanceTo(body.GlobalPosition) > WorkReach)
		{
			return;
		}

		var record = body.Record;
		if (mount < 0 || mount >= record.Spec.Mounts.Count)
		{
			return;
		}

		string change = fit
			? Fit(record, mount, inventory.Main)
			: Unfit(record, mount, inventory.Main);
		if (change.Length == 0)
		{
			inventory.PushSync();
			BroadcastRecord(record);
			string item = fit ? record.MountedAt(mount) : string.Empty;
			Tell(actor, fit
				? $"Fitted the {ItemDatabase.Get(item).DisplayName}."
				: $"Taken off and stowed in your bag.");
		}
		else
		{
			Tell(actor, change);
		}
	}

	/// <summary>
	/// Fits an item from the bag at a mount. Returns the reason it did not happen, or "" when it
	/// did. Allowed only on a body whose chassis is in hand.
	/// </summary>
	public static string Fit(VehicleRecord record, int mount, Inventory bag)
	{
		if (!record.Has("chassis"))
		{
			return $"Repair the {record.Spec.Name}'s body first.";
		}
		if (record.MountedAt(mount).Length > 0)
		{
			return "Something is already fitted there.";
		}
		string accepts = record.Spec.Mounts[mount].Accepts;
		string item = "";
		foreach (var stack in bag.Stacks)
		{
			if (!stack.IsEmpty && stack.Definition.Tags.Contains(accepts))
			{
				item = stack.ItemId;
				break;
			}
		}
		if (item.Length == 0 || bag.Remove(item, 1) < 1)
		{
			return "You have nothing that fits this mount.";
		}
		record.SetMounted(mount, item);
		return "";
	}

	/// <summary>
	/// Takes the fitted item off into the bag. Fails for want of room rather than falling back to
	/// dropping it at someone's feet.
	/// </summary>
	public static string Unfit(VehicleRecord record, int mount, Inventory bag)
	{
		string item = record.MountedAt(mount);
		if (item.Length == 0)
		{
			return "Nothing is fitted there.";
		}
		// No definition means no stack to carry it in, so the mount is simply emptied.
		if (!ItemDatabase.Has(item))
		{
			record.SetMounted(mount, "");
			return "";
		}
		var thing = new ItemStack(item, 1, 1.0f, -1, FireMode.Single);
		if (bag.Add(thing) > 0)
		{
			return "No room in your bag for it.";
		}
		record.SetMounted(mount, "");
		return "";
	}

	/// <summary>
	/// Sets what a mount holds outright, or empties it. "" names no item, so all mounts empty
	/// together; anything else must be something the truck actually has a mount for. Returns what
	/// was done, or null off the host or for an unknown vehicle.
	/// </summary>
	public string? ServerSetMount(long id, string itemId)
	{
		if (!IsAuthority || !_records.TryGetValue(id, out var record))
		{
			return null;
		}
		var mounts = record.Spec.Mounts;
		if (itemId.Length == 0)
		{
			for (int i = 0; i < mounts.Count; i++)
			{
				record.SetMounted(i, "");
			}
			BroadcastRecord(record);
			return $"{id}: mounts emptied.";
		}
		if (!ItemDatabase.Has(itemId))
		{
			return $"No item '{itemId}'.";
		}
		for (int i = 0; i < mounts.Count; i++)
		{
			if (ItemDatabase.Get(itemId).Tags.Contains(mounts[i].Accepts))
			{
				record.SetMounted(i, itemId);
				BroadcastRecord(record);
				return $"{id}: {ItemDatabase.Get(itemId).DisplayName} fitted on the {mounts[i].Id} mount.";
			}
		}
		return $"A {record.Spec.Name} has no mount for that.";
	}
}
