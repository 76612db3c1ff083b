/*
 * Replicates a player's vitals between the owning peer and the host (peer 1), and relays
 * host-driven actions back to the owner. The owner's PushReplication sends meter snapshots. A
 * non-host owner submits them to the host. The host checks that the sender is this node's
 * multiplayer authority, applies the values and relays a subset to joined peers through
 * GameSession.RpcJoined. Receivers accept data only from peer 1 and only on instances they do not
 * own. Restore, kill, treat and ignite run directly when the host owns the player; otherwise the
 * host forwards them to the owner, which accepts them only from peer 1.
 */
using Godot;
using Godot.Collections;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Audio;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Stats;

namespace Zalteno.Core.Actor.Player;

public partial class PlayerVitals : Node
{
    // ---- replication (host-authoritative, vetted) ----------------------

    /// <summary>Owner side: replicate meter deltas to everyone. Changes are sent
    /// right away in a crisis, otherwise at most every send interval, and at
    /// least every couple of seconds.</summary>
    private void PushReplication(float dt)
    {
        var net = NetworkService.Instance;
        if (net == null || !net.IsOnline) return;
        // Time since the last packet; it is reset only when a packet actually goes out.
        _sinceSent += dt;
        // A crisis sends at once, whatever the interval: health moved by 0.5 or more, health
        // crossed zero, or burning started or stopped.
        bool crisis = Mathf.Abs(CurrentHealth - _sentHealth) >= 0.5f
            || (CurrentHealth <= 0f) != (_sentHealth <= 0f)
            || (CurrentBurn > 0f) != (_sentBurn > 0f); // entering/leaving a fire
        bool mood = Mathf.Abs(CurrentStamina - _sentStamina) >= 1f
            || Mathf.Abs(CurrentSanity - _sentSanity) >= 1f;
        bool slow = Mathf.Abs(CurrentHunger - _sentHunger) >= 1f
            || Mathf.Abs(CurrentThirst - _sentThirst) >= 1f
            || Mathf.Abs(CurrentWetness - _sentWetness) >= 1f
            || Mathf.Abs(CurrentBleeding - _sentBleeding) >= 1f
            || Mathf.Abs(CurrentPain - _sentPain) >= 1f
            || Mathf.Abs(CurrentBurn - _sentBurn) >= 1f
            || Mathf.Abs(CurrentComfort - _sentComfort) >= 2f;
        // Crisis sends now. Mood or slow drift sends once SendInterval has passed. With no
        // qualifying change, a packet still goes out when HeartbeatSeconds has elapsed.
        if (!crisis && !((mood || slow) && _sinceSent >= SendInterval))
            if (_sinceSent < HeartbeatSeconds) return;
        // The sent snapshot is saved first, so the next call measures its thresholds against what
        // peers last received.
        _sentHealth = CurrentHealth; _sentStamina = CurrentStamina;
        _sentSanity = CurrentSanity; _sentHunger = CurrentHunger;
        _sentThirst = CurrentThirst; _sentWetness = CurrentWetness;
        _sentBleeding = CurrentBleeding; _sentPain = CurrentPain;
        _sentBurn = CurrentBurn; _sentComfort = CurrentComfort;
        _sinceSent = 0f;
        // The host owner broadcasts only five meters. A client owner sends all ten to peer 1,
        // which relays the same five.
        if (net.IsAuthority)
            GameSession.RpcJoined(this, MethodName.ReceiveVitals,
                CurrentHealth, CurrentStamina, CurrentSanity, CurrentWetness, CurrentBurn);
        else
            RpcId(1, MethodName.SubmitVitals, CurrentHealth, CurrentStamina,
                CurrentSanity, CurrentHunger, CurrentThirst, CurrentWetness,
                CurrentBleeding, CurrentPain, CurrentBurn, CurrentComfort);
    }

    /// <summary>Host: restore meters; apply on the owner's instance.</summary>
    public void ServerRestore(Dictionary meters)
    {
        // The owning instance applies the restore locally; anywhere else it must be routed.
        if (HasAuthority) { Restore(meters); return; }
        var net = NetworkService.Instance;
        // Only an online host forwards to the owner. Any other caller does nothing.
        if (net != null && net.IsAuthority && net.IsOnline)
            RpcId(GetMultiplayerAuthority(), MethodName.RestoreOwned, meters);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RestoreOwned(Dictionary meters)
    {
        // AnyPeer lets every peer call this, so it runs only on the owner and only when peer 1
        // sent it.
        if (IsMultiplayerAuthority() && Multiplayer.GetRemoteSenderId() == 1)
            Restore(meters);
    }

    /// <summary>Host: kill this player (suicide command) on the owner.</summary>
    public void Kill()
    {
        if (HasAuthority)
        {
            // Damage of ten times MaxHealth, tagged DeathCause.Suicide.
            TakeDamage(MaxHealth * 10f, true, true, DeathCause.Suicide);
            return;
        }
        var net = NetworkService.Instance;
        if (net != null && net.IsAuthority && net.IsOnline)
            RpcId(GetMultiplayerAuthority(), MethodName.KillOwned);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void KillOwned()
    {
        if (IsMultiplayerAuthority() && Multiplayer.GetRemoteSenderId() == 1)
            TakeDamage(MaxHealth * 10f, true, true, DeathCause.Suicide);
    }

    /// <summary>Medicine: a consumable with effects that is neither food nor
    /// drink and is tagged "medical".</summary>
    public static bool IsMedicine(ItemDefinition item) =>
        item.IsConsumable && item.Effects.Count > 0 && !IsFoodOrDrink(item)
        && System.Linq.Enumerable.Contains(item.Tags, "medical");

    /// <summary>Host: consume a medicine item on the owner's instance (same
    /// route as ServerRestore).</summary>
    public bool ServerTreat(ItemDefinition item)
    {
        // Non-medicine is refused before any route is chosen, so nothing is sent for it.
        if (!IsMedicine(item)) return false;
        if (HasAuthority) return Consume(item);
        var net = NetworkService.Instance;
        if (net != null && net.IsAuthority && net.IsOnline)
        {
            // Only the id crosses the network. The true result means the request was sent, not
            // that the owner consumed the item.
            RpcId(GetMultiplayerAuthority(), MethodName.TreatOwned, item.Id);
            return true;
        }
        return false;
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void TreatOwned(string itemId)
    {
        if (!IsMultiplayerAuthority() || Multiplayer.GetRemoteSenderId() != 1)
            return; // only the host may make us take medicine in our own hands
        // The owner looks the id up again and rechecks IsMedicine, so unknown ids and non-medicine
        // are ignored.
        if (!ItemDatabase.Has(itemId)) return;
        var item = ItemDatabase.Get(itemId);
        if (item != null && IsMedicine(item)) Consume(item);
    }

    /// <summary>Host: ignite this player (fire/lava/meltable hit) on the owner's
    /// instance, same route as ServerRestore. Clamped again on the authority.</summary>
    public void ServerIgnite(float duration = 6f)
    {
        // Clamped before both routes. For example, a duration of 0.1 becomes 0.5.
        float d = Mathf.Clamp(duration, 0.5f, MaxBurnDuration);
        if (HasAuthority) { Ignite(d); return; }
        var net = NetworkService.Instance;
        if (net != null && net.IsAuthority && net.IsOnline)
            RpcId(GetMultiplayerAuthority(), MethodName.IgniteOwned, d);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void IgniteOwned(float duration)
    {
        // Non-finite durations are rejected, and the value is clamped again because the packet's
        // contents are not limited by the sender.
        if (IsMultiplayerAuthority() && Multiplayer.GetRemoteSenderId() == 1
            && float.IsFinite(duration))
            Ignite(Mathf.Clamp(duration, 0.5f, MaxBurnDuration));
    }

    /// <summary>Owner→host→everyone else: the last hit point and velocity.</summary>

    private void SendDeathHit()
    {
        var net = NetworkService.Instance;
        if (net == null || !net.IsOnline) return;
        // The host owner broadcasts directly; a client owner goes through peer 1.
        if (net.IsAuthority)
            GameSession.RpcJoined(this, MethodName.ReceiveDeathHit,
                LastHitPoint, LastHitVelocity);
        else
            RpcId(1, MethodName.SubmitDeathHit, LastHitPoint, LastHitVelocity);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitDeathHit(Vector3 point, Vector3 velocity)
    {
        var net = NetworkService.Instance;
        // Only this player's owner may report its death hit.
        if (net == null || !net.IsAuthority || Multiplayer.GetRemoteSenderId() != GetMultiplayerAuthority()) return;
        // The host records a velocity limited to length 20 but relays the raw vector. Receivers
        // apply the same limit themselves.
        RecordHit(point, velocity.LimitLength(20f));
        GameSession.RpcJoined(this, MethodName.ReceiveDeathHit, point, velocity);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceiveDeathHit(Vector3 point, Vector3 velocity)
    {
        // Non-owner instances accept the hit only from peer 1.
        if (!IsMultiplayerAuthority() && Multiplayer.GetRemoteSenderId() == 1)
            RecordHit(point, velocity.LimitLength(20f));
    }

    /// <summary>Drink/eat sound: played on the owner (instant) and replicated
    /// to everyone else.</summary>
    private void PlayConsumeCue(SfxCue cue)
    {
        if (_body == null || !GodotObject.IsInstanceValid(_body)) return;
        // Sounds come from 1.5 units above the body. The relay handlers use the same offset.
        Vector3 src = _body.GlobalPosition + Vector3.Up * 1.5f;
        // The owner hears the cue immediately, before the network check, so it also plays offline.
        Sfx.Play(cue, src);
        var net = NetworkService.Instance;
        if (net == null || !net.IsOnline) return;
        if (net.IsAuthority)
            GameSession.RpcJoined(this, MethodName.ReceiveConsumeCue, (int)cue);
        else
            RpcId(1, MethodName.SubmitConsumeCue, (int)cue);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitConsumeCue(int cue)
    {
        var net = NetworkService.Instance;
        // Enum.IsDefined drops integers that do not match an SfxCue member before the cast.
        if (net == null || !net.IsAuthority || Multiplayer.GetRemoteSenderId() != GetMultiplayerAuthority()
            || !System.Enum.IsDefined(typeof(SfxCue), cue)) return;
        var c = (SfxCue)cue;
        // The host plays the cue itself before relaying it, since RpcJoined is not shown to
        // include the host.
        if (_body != null && GodotObject.IsInstanceValid(_body))
            Sfx.Play(c, _body.GlobalPosition + Vector3.Up * 1.5f);
        GameSession.RpcJoined(this, MethodName.ReceiveConsumeCue, cue);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceiveConsumeCue(int cue)
    {
        // The owner already played its cue, so only non-owners from peer 1 play it.
        if (IsMultiplayerAuthority() || Multiplayer.GetRemoteSenderId() != 1
            || !System.Enum.IsDefined(typeof(SfxCue), cue)) return;
        if (_body != null && GodotObject.IsInstanceValid(_body))
            Sfx.Play((SfxCue)cue, _body.GlobalPosition + Vector3.Up * 1.5f);
    }

    // ---- vitals replication (host-authoritative, vetted) ----------------

    /// <summary>Owner→host: report meter levels. The host applies them, passes
    /// them to the stats and relays them to everyone else.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitVitals(float health, float stamina, float sanity,
        float hunger, float thirst, float wetness, float bleeding, float pain,
        float burn = -1f, float comfort = -1f)
    {
        var net = NetworkService.Instance;
        if (net == null || !net.IsAuthority || Multiplayer.GetRemoteSenderId() != GetMultiplayerAuthority())
            return;
        // While waiting for live vitals, a dead health is dropped here entirely. It is not
        // applied, not passed to the stats and not relayed.
        if (_awaitingLiveVitals && float.IsFinite(health) && health <= 0f)
            return; // Ignore stale dead-state packets queued before respawn reset vitals.
        ApplyReplicated(health, stamina, sanity, hunger, thirst, wetness, bleeding, pain, burn, comfort);
        // The stats receive the raw submitted values, not the clamped ones.
        OfficialStatsField.Current?.Vitals(GetMultiplayerAuthority(), health, hunger, thirst, bleeding, burn);
        // A missing burn (-1) is replaced with the host's current burn, so receivers never get the
        // sentinel from here.
        GameSession.RpcJoined(this, MethodName.ReceiveVitals,
            health, stamina, sanity, wetness, burn >= 0 ? burn : CurrentBurn);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceiveVitals(float health, float stamina, float sanity, float wetness, float burn = -1f)
    {
        if (IsMultiplayerAuthority() || Multiplayer.GetRemoteSenderId() != 1) return;
        // Only five meters arrive. The others keep their local values because ApplyReplicated's -1
        // defaults skip them.
        ApplyReplicated(health, stamina, sanity, wetness: wetness, burn: burn);
    }

    /// <summary>Non-finite health/stamina/sanity keep the local value; negative
    /// or non-finite optional meters are left unchanged.</summary>
    public void ApplyReplicated(float health, float stamina, float sanity,
        float hunger = -1f, float thirst = -1f, float wetness = -1f,
        float bleeding = -1f, float pain = -1f, float burn = -1f, float comfort = -1f)
    {
        // Non-finite health leaves the flag set. A finite health above zero clears it; zero or
        // below discards the whole update.
        if (_awaitingLiveVitals && float.IsFinite(health))
        {
            if (health <= 0f) return;
            _awaitingLiveVitals = false;
        }
        float oldHealth = CurrentHealth;
        // Health is clamped to 0 to MaxHealth. NaN or infinity keeps the old value; for example,
        // health of -5 becomes 0.
        CurrentHealth = Mathf.Clamp(float.IsFinite(health) ? health : oldHealth, 0f, MaxHealth);
        CurrentStamina = Mathf.Clamp(float.IsFinite(stamina) ? stamina : CurrentStamina, 0f, MaxStamina);
        CurrentSanity = Mathf.Clamp(float.IsFinite(sanity) ? sanity : CurrentSanity, 0f, MaxSanity);
        if (hunger >= 0f && float.IsFinite(hunger)) CurrentHunger = Mathf.Clamp(hunger, 0f, MaxHunger);
        if (thirst >= 0f && float.IsFinite(thirst)) CurrentThirst = Mathf.Clamp(thirst, 0f, MaxThirst);
        if (wetness >= 0f && float.IsFinite(wetness))
        {
            CurrentWetness = Mathf.Clamp(wetness, 0f, 100f);
            // The previous IsSoaked is passed in, so the model can base the new state on the old
            // one.
            IsSoaked = WetnessModel.Soaked(CurrentWetness, IsSoaked);
        }
        if (bleeding >= 0f && float.IsFinite(bleeding)) CurrentBleeding = Mathf.Clamp(bleeding, 0f, 100f);
        if (pain >= 0f && float.IsFinite(pain)) CurrentPain = Mathf.Clamp(pain, 0f, 100f);
        if (burn >= 0f && float.IsFinite(burn)) CurrentBurn = Mathf.Clamp(burn, 0f, MaxBurnDuration);
        if (comfort >= 0f && float.IsFinite(comfort))
            CurrentComfort = Mathf.Clamp(comfort, 0f, MaxComfort);
        // Listeners are notified once, after every meter is assigned.
        NotifyChange();
        // This plays only for drops of more than 0.5. The third argument is centred on a 10-point
        // drop: losing exactly 10 gives 0. The result is limited to ±4.
        if (CurrentHealth < oldHealth - 0.5f && _body != null)
            Sfx.Play(Sfx.Voiced(SfxCue.Hurt, _body.Body),
                _body.GlobalPosition + Vector3.Up * 1.5f,
                Mathf.Clamp((oldHealth - CurrentHealth - 10f) * 0.25f, -4f, 4f));
        // HealthDepleted fires only on the move from above zero to zero, so repeated zero packets
        // do not emit it again.
        if (oldHealth > 0 && CurrentHealth <= 0)
        {
            GD.Print($"[net] {GetParent()?.Name} died (replicated)");
            EmitSignal(SignalName.HealthDepleted);
        }
    }

    private void NotifyChange()
    {
        // Caches the values being emitted. Both signals fire on every call, whether or not
        // anything changed.
        _lastEmittedHealth = CurrentHealth;
        _lastEmittedStamina = CurrentStamina;
        _lastEmittedSanity = CurrentSanity;
        _lastEmittedAir = CurrentAir;
        _lastEmittedComfort = CurrentComfort;
        EmitSignal(SignalName.VitalsChanged, CurrentHealth, MaxHealth,
            CurrentStamina, MaxStamina, CurrentSanity, MaxSanity);
        EmitSignal(SignalName.AirChanged, CurrentAir, MaxAir);
    }
}
