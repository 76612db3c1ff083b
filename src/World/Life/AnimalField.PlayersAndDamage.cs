using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Combat;
using Zalteno.Core.Net;
using Zalteno.Core.Stats.Skills;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Life;

public sealed partial class AnimalField : Node, IAnimalHabitat, ISightWorld
{
    /// <summary>Refreshes every local player's <see cref="PlayerTrail"/> and this frame's
    /// <see cref="Presence"/>, from the bodies the session knows - a host that lost a body simply has it
    /// forgotten, since <see cref="GameSession.Bodies"/> is the set of live ones. The body's voluntary
    /// state (<see cref="PlayerController.CurrentSeat"/>,
    /// <see cref="PlayerController.Medium"/>, <see cref="PlayerController.IsAttacking"/>, and
    /// <see cref="PlayerController.HoldingLight"/>) flows in through <see cref="Senses"/>.
    /// </summary>
    private void ReadPlayers(double delta)
    {
        _players.Clear();
        _playerPeers.Clear();
        _presences.Clear();
        foreach (var (peer, body) in Session.Bodies)
        {
            if (!GodotObject.IsInstanceValid(body) || !body.IsInsideTree())
            { continue; }
            var at = body.GlobalPosition;
            _players.Add(at);
            _playerPeers.Add(peer);
            // The trail is made in the player's footsteps as they walk anywhere but the home yard -
            // coming and going there leaves nothing to track - and forgotten on death.
            if (body is PlayerController { IsDead: true })
            { _trails.Remove(peer); continue; }
            var runtime = Session.Runtime;
            if (runtime != null && CampSites.Covers(runtime.Field, (float)at.X, (float)at.Z, -0.5f))
            { _trails.Remove(peer); continue; }
            if (!_trails.TryGetValue(peer, out var trail))
            { _trails[peer] = trail = new PlayerTrail(); }
            trail.Record(at, Time.GetTicksMsec() / 1000.0);
            if (body is PlayerController { } controller)
            {
                var concealed = controller.CurrentSeat is { Heated: true } || (controller.Vitals?.IsSheltered ?? false)
                    || IsSheltered(at);
                _presences.Add(Senses.PlayerPresence(
                    peer, at, controller.Velocity,
                    controller.IsSprinting, controller.IsCrouching,
                    swimming: controller.Medium == PlayerController.MovementMedium.Water,
                    flying: controller.Medium == PlayerController.MovementMedium.Fly,
                    attacking: controller.IsAttacking, holdingLight: controller.HoldingLight, concealed,
                    // The player's own hiding: the heard range scales by the body's Sneaking - host read, never wire.
                    (controller.IsCrouching ? SkillField.Current : null)?.HostFactor(peer, "sneaking", "stealth") ?? 1f));
            }
            else
            {
                // Not a player body: no movement of its own - but shelter is still taken into account.
                var sheltered = IsSheltered(at);
                _presences.Add(Senses.PlayerPresence(peer, at, Vector3.Zero, false, false, false, false, false, false, sheltered, 1f));
            }
        }
        // Trails of players that stopped being bodies go too.
        if (_trails.Count > _playerPeers.Count)
        {
            foreach (var peer in new List<long>(_trails.Keys))
            { if (!_playerPeers.Contains(peer)) { _trails.Remove(peer); } }
        }
    }

    /// <summary>The fading footprints of <paramref name="who"/>, or null (no trail kept for an NPC, and a
    /// player between runs without one).</summary>
    public PlayerTrail TrailOf(Quarry who)
        => who.IsPlayer && _trails.TryGetValue(who.Peer, out var t) ? t : null;

    /// <summary>Squared flat (XZ) distance - the animals' sense of "how close is it", which ignores height.</summary>
    private static float FlatSquared(Vector3 a, Vector3 b)
        => (float)((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));

    /// <summary>The distance from the nearest player's body.</summary>
    private float DistanceToNearestPlayer(float x, float z)
    {
        var nearest = float.MaxValue;
        foreach (var player in _players)
        {
            var dx = (float)(player.X - x);
            var dz = (float)(player.Z - z);
            nearest = Mathf.Min(nearest, dx * dx + dz * dz);
        }
        return nearest == float.MaxValue ? nearest : Mathf.Sqrt(nearest);
    }
    private float DistanceToNearestPlayer(Vector3 point) => DistanceToNearestPlayer((float)point.X, (float)point.Z);

    /// <summary>Files every record back into its cell's chest, first taking each active body's position
    /// into its record.</summary>
    private void CaptureEverything()
    {
        if (_store == null)
        { return; }
        foreach (var animal in _animals.Values)
        {
            if (animal.IsActive && animal.Body is { } body && GodotObject.IsInstanceValid(body))
            {
                animal.Position = body.IsInsideTree() ? body.GlobalPosition : body.Position;
            }
            Remember(animal);
        }
    }

    /// <summary>Files a record back into its cell's chest. An unscripted animal is always recorded; a
    /// scripted one only when it persists.</summary>
    private void Remember(AnimalRecord animal)
    {
        if (_store == null)
        { return; }
        if (!animal.IsScripted) { _store.Record(animal); return; }
        if (animal.Persists) { _store.RecordScripted(animal); }
    }

    /// <summary>The day now, on the shared year clock - the hour a sleeping animal wakes by.</summary>
    private static double Today()
    {
        var time = TimeManager.Instance;
        return time != null
            ? (time.Year - 1) * (double)time.DaysPerYear + time.DayOfYear + (time.GetTimeOfDayFloat() / 24.0)
            : 0.0;
    }

    /// <summary>The distance from the nearest player, to a cell's middle.</summary>
    private float DistanceToCell(int cellX, int cellZ)
    {
        var centre = RangeCells.Centre(cellX, cellZ);
        return DistanceToNearestPlayer((float)centre.X, (float)centre.Y);
    }

    /// <summary>A cell's map key: the cell indices cast unsigned, high bits the x, low bits the z.</summary>
    private static long CellKey(int cellX, int cellZ)
        => ((long)(uint)cellX << 32) | (uint)cellZ;
    private static (int cellX, int cellZ) UnpackCell(long key)
        => ((int)(key >> 32), (int)unchecked((uint)key));

    /// <summary>Whether the calling peer is the host (peer 1).</summary>
    private bool FromHost() => Multiplayer.GetRemoteSenderId() == 1;

    /// <summary>The host told us an animal died - mark it dead with its death impact and raise
    /// <c>MobKilled</c>.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void AnimalKilled(int packed, Vector3 impactPoint, Vector3 impactVelocity, long killerPeer)
    {
        if (!FromHost() || !_animals.TryGetValue(packed, out var animal))
        { return; }
        animal.Health = 0f;
        animal.State = AnimalState.Dead;
        animal.DiedAtMs = Time.GetTicksMsec();
        animal.DeathImpactPoint = impactPoint;
        animal.DeathImpactVelocity = impactVelocity.LimitLength(15f);
        MobKilled?.Invoke(animal.Species.DisplayName, animal.Position, killerPeer);
    }

    /// <summary>The host told us a mob died - raise <c>MobKilled</c> as this peer's kill.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void NotifyMobKilled(string speciesName, Vector3 at)
    {
        if (!FromHost())
        { return; }
        MobKilled?.Invoke(speciesName, at, NetworkService.Instance.LocalPeerId);
    }
    private static void RecordDeathImpact(AnimalRecord animal, Vector3 origin, Vector3 knockback)
    {
        var away = new Vector3(animal.Position.X - origin.X, 0f, animal.Position.Z - origin.Z);
        var dir = knockback.LengthSquared() > 0.01f ? knockback.Normalized()
            : away.LengthSquared() > 0.01f ? away.Normalized() : Vector3.Zero;
        var speed = (float)knockback.Length();
        if (speed < 0.1f && dir != Vector3.Zero) { speed = 2f; }
        animal.DeathImpactVelocity = dir * speed;
        animal.DeathImpactPoint = animal.Position + Vector3.Up * animal.Species.BodyHeight * 0.6f
            - dir * animal.Species.BodyRadius;
    }

    /// <summary>The host settled a blow an animal dealt to a player - if it is this peer's body, take the
    /// hit and its knockback.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void AnimalAttacked(int packed, long peerId, float damage, Vector3 knockback)
    {
        if (Multiplayer.GetRemoteSenderId() != 0 && !FromHost()) { return; }   // local or the host's own echo
        // This peer's own body takes it: its knockback too, from wherever the host says.
        if (peerId != NetworkService.Instance.LocalPeerId)
        { return; }
        if (Session.LocalClient?.Body is { CurrentSeat: { Heated: true } })
        { return; }
        var species = _animals.TryGetValue(packed, out var animal) ? animal.Species : AnimalSpecies.Unknown;
        if (Session.LocalClient?.Body is { } body && knockback.LengthSquared() > 0.01f)
        {
            var dir = knockback.Normalized();
            Session.LocalClient.Vitals?.RecordHit(
                body.GlobalPosition + Vector3.Up * 1.3f - dir * 0.3f, knockback);
        }
        Session.LocalClient?.Vitals?.TakeHit(damage, species.DisplayName);
        Session.LocalClient?.Body?.ApplyKnockback(knockback.LimitLength(15f));
        GD.Print($"[animals] {species.DisplayName} hits you for {damage:0}"
            + (knockback.LengthSquared() > 0.01f ? $", knocked back {knockback.Length():0.0} m/s" : string.Empty));
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitDamage(int packedAnimalId, float amount, Vector3 knockback, int zone)
    {
        if (!IsAuthority) { return; }
        if (!float.IsFinite(amount) || amount < 0f || !knockback.IsFinite()) { return; }
        var peerId = Multiplayer.GetRemoteSenderId();
        ServerDamage(new AnimalId(packedAnimalId), amount, Quarry.Player(peerId), knockback.LimitLength(15f), Zone(zone));
    }

    /// <summary>The animal's damage entry point: applied directly on the host, otherwise sent to the host
    /// together with <paramref name="knockback"/> and <paramref name="zone"/>.</summary>
    public void RequestDamage(AnimalId id, float amount, Vector3 knockback = default, HitZone zone = HitZone.Body)
    {
        if (IsAuthority) { ServerDamage(id, amount, Quarry.Player(NetworkService.Instance.LocalPeerId), knockback, zone); }
        else { RpcId(1, MethodName.SubmitDamage, id.Packed, amount, knockback, (int)zone); }
    }

    /// <summary>The wire's zone index, validated back into a <see cref="HitZone"/> - an index past the set is no blow in particular.</summary>
    private static HitZone Zone(int wire)
        => wire >= 0 && wire <= 2 ? (HitZone)wire : HitZone.Body;
}
