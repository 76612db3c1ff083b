using Godot;
using System;
using System.Collections.Generic;
using Zalteno.Core.Actor;
using Zalteno.Core.Items;

namespace Zalteno.Core.Net
{
/// <summary>
/// The network presence of a <see cref="PlayerController"/> instance.
///
/// Which peer is *driving* that player's body differs by authority:
///
///  - <b>Your own character:</b> move, jump, attack and reload are already real
///    actions on the local body, so nothing waits for a server round-trip. This
///    node just publishes the result.
///  - <b>Everyone else:</b> this node drives the body from the latest snapshots
///    it has been sent.
///
/// Updates are sent ~20 per second while the body renders at display rate, so
/// remote players are *interpolated between* snapshots rather than snapped.
/// Rendering a fixed 120 ms behind live keeps the feed smooth through a single
/// lost packet. Clients submit to the host, which relays to every peer.
/// </summary>
public sealed partial class NetPlayer : Node
{
    private const int FlagGrounded  = 1 << 0;
    private const int FlagSprinting = 1 << 1;
    private const int FlagCrouching = 1 << 2;
    private const int FlagWading    = 1 << 3;
    private const int MediumShift   = 4;
    private const int MediumMask    = 0b11;
    private const int FlagAiming    = 1 << 6;
    private const int PitchShift    = 8;
    private const int PitchMask     = 0xFF;

    private const float HoldResendSeconds = 3.0f;

    private PlayerController _body;
    private NetworkService _net;
    private float _sendTimer;
    private bool _owned;

    private int _sentAttackIndex;
    private int _sentShotIndex;
    private int _sentReloadIndex;

    // Held item and worn gear are re-sent on a timer as well as on change, so a
    // peer that joins late still learns them.
    private string _sentHeld = string.Empty;
    private float _holdResendTimer;

    private string _sentWorn = string.Empty;
    private float _wornResendTimer;

    private readonly List<Snapshot> _buffer = new();

    public override void _Ready()
    {
        if (GetParent() is not PlayerController body)
        {
            GD.PrintErr("NetPlayer must be a child of a PlayerController.");
            // Without a PlayerController parent, physics processing stops so _PhysicsProcess never
            // touches a null body.
            SetPhysicsProcess(false);
            return;
        }
        _body = body;
        _net = NetworkService.Instance;
        // Authority is read once here. If it changes later, this node keeps sending or replaying
        // by the old value.
        _owned = body.IsMultiplayerAuthority();

        // Starting from the body's current counters keeps actions that happened before _Ready from
        // being sent.
        _sentAttackIndex = body.AttackIndex;
        _sentShotIndex = body.ShotIndex;
        _sentReloadIndex = body.ReloadIndex;

        // A higher physics priority runs later, so the body has computed this
        // frame's yaw and aim pitch before PushState reads them.
        ProcessPhysicsPriority = 100;
    }

    public override void _PhysicsProcess(double delta)
    {
        if (_owned)
        {
            PushState((float)delta);
            PushActions((float)delta);
        }
        else
        {
            PlayBack();
        }
    }

    // ---- outgoing: the local body is real, the network just hears about it ---

    private void PushState(float delta)
    {
        _sendTimer -= delta;
        if (_sendTimer > 0f) return;
        // The timer is reset to a fixed value rather than adding the interval, so a long frame
        // delays the next send instead of causing a catch-up burst.
        _sendTimer = 0.05f;                       // 20 Hz

        // The timer is reset before the online check, so while offline this runs at most once per
        // interval.
        if (!_net.IsOnline) return;

        Vector3 position = _body.GlobalPosition;
        float yaw = ModelYaw();
        Vector3 velocity = _body.Velocity;
        int flags = PackFlags();

        if (_net.IsAuthority)
            // The host cannot RPC-target itself, so it broadcasts directly.
            Rpc(MethodName.ReceiveState, position, yaw, velocity, flags);
        else
            RpcId(1, MethodName.SubmitState,
                  position, yaw, velocity, flags);
    }

    private void PushActions(float delta)
    {
        // While offline the counters still track the body, so actions made offline are not sent as
        // a burst once the game is online.
        if (!_net.IsOnline)
        {
            _sentAttackIndex = _body.AttackIndex;
            _sentShotIndex = _body.ShotIndex;
            _sentReloadIndex = _body.ReloadIndex;
            return;
        }

        // Actions are detected by a counter changing rather than a flag, so two swings in one
        // frame still count as a change. A swing that already ended before this frame is skipped.
        if (_body.AttackIndex != _sentAttackIndex)
        {
            _sentAttackIndex = _body.AttackIndex;
            if (_body.IsAttacking)
                Send(MethodName.SubmitSwing, MethodName.ReceiveSwing,
                     _body.AttackComboStep, ModelYaw());
        }

        if (_body.ShotIndex != _sentShotIndex)
        {
            _sentShotIndex = _body.ShotIndex;
            PlayerController.ShotRecord shot = _body.LastShot;
            Send(MethodName.SubmitShot, MethodName.ReceiveShot,
                 shot.From, shot.To, shot.Normal, (int)shot.Impact);
        }

        if (_body.ReloadIndex != _sentReloadIndex)
        {
            _sentReloadIndex = _body.ReloadIndex;
            if (_body.IsReloading)
                Send(MethodName.SubmitReload, MethodName.ReceiveReload, _body.ReloadRacks);
        }

        _holdResendTimer -= delta;
        string held = _body.HeldItemId;
        // Equal strings alone do not suppress the send. The timer re-sends every 3 s so peers that
        // joined late catch up.
        if (held != _sentHeld || _holdResendTimer <= 0f)
        {
            _sentHeld = held;
            _holdResendTimer = HoldResendSeconds;
            Send(MethodName.SubmitHold, MethodName.ReceiveHold, held);
        }

        _wornResendTimer -= delta;
        string worn = _body.WornKey;
        if (worn != _sentWorn || _wornResendTimer <= 0f)
        {
            _sentWorn = worn;
            _wornResendTimer = HoldResendSeconds;
            Send(MethodName.SubmitWorn, MethodName.ReceiveWorn, worn);
        }
    }

    /// <summary>
    /// The host cannot RPC itself, so its own actions are sent direct to peers.
    /// Everything else is submitted to the host, which relays it.
    /// </summary>
    private void Send(StringName submit, StringName receive, params Variant[] args)
    {
        if (_net.IsAuthority)
            Rpc(receive, args);
        else
            RpcId(1, submit, args);
    }

    private int PackFlags()
    {
        // The movement medium takes bits 4-5 through MediumMask, so only values 0..3 survive the
        // decode in Apply.
        int flags = (int)_body.Medium << MediumShift;
        if (_body.IsOnFloor())   flags |= FlagGrounded;
        if (_body.IsSprinting)   flags |= FlagSprinting;
        if (_body.IsCrouching)   flags |= FlagCrouching;
        if (_body.IsWading)      flags |= FlagWading;
        if (_body.IsAiming)      flags |= FlagAiming;
        // Upper-body pitch, squeezed to a byte, so remote players look where
        // they point.
        float pitch = Mathf.Clamp(_body.AimPitch / Mathf.Pi + 0.5f, 0f, 1f);
        // Pitch is packed as 0..255 in bits 8-15, above the flag bits 0-6. AimPitch is clamped to
        // -pi/2..pi/2 first, so -pi/2 maps to 0, 0 to 128 and pi/2 to 255.
        flags |= Mathf.RoundToInt(pitch * PitchMask) << PitchShift;
        return flags;
    }

    private float ModelYaw()
    {
        Node3D model = _body.GetNodeOrNull<Node3D>(_body.ModelPath);
        // Without a model node the yaw is sent as 0. The configured offset is subtracted so peers
        // get the facing without the model's mesh correction.
        return model is null
            ? 0f
            : model.Rotation.Y - Mathf.DegToRad(_body.ModelYawOffsetDegrees);
    }

    // ---- incoming: the host relays to its own node, clients to theirs --------

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    private void SubmitState(Vector3 position, float yaw, Vector3 velocity, int flags)
    {
        // Only the host accepts submissions, and only from the peer that owns this player, so one
        // peer cannot move another's character.
        if (!_net.IsAuthority || Multiplayer.GetRemoteSenderId() != GetMultiplayerAuthority())
            return;
        Enqueue(position, yaw, velocity, flags);
        // The host replays the state locally and then relays it, because the host never receives
        // its own ReceiveState broadcast.
        Rpc(MethodName.ReceiveState, position, yaw, velocity, flags);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    private void ReceiveState(Vector3 position, float yaw, Vector3 velocity, int flags)
    {
        // Replayed state is taken only from the host (peer 1). The owner ignores echoes of its own
        // character.
        if (_owned || Multiplayer.GetRemoteSenderId() != 1)
            return;
        Enqueue(position, yaw, velocity, flags);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitSwing(int step, float yaw)
    {
        if (!_net.IsAuthority || Multiplayer.GetRemoteSenderId() != GetMultiplayerAuthority())
            return;
        _body.PlayRemoteSwing(step, yaw);
        Rpc(MethodName.ReceiveSwing, step, yaw);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceiveSwing(int step, float yaw)
    {
        if (!_owned && Multiplayer.GetRemoteSenderId() == 1)
            _body.PlayRemoteSwing(step, yaw);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitShot(Vector3 from, Vector3 to, Vector3 normal, int impact)
    {
        if (!_net.IsAuthority || Multiplayer.GetRemoteSenderId() != GetMultiplayerAuthority())
            return;
        _body.PlayRemoteShot(from, to, normal, impact);
        // This runs only on the host, so listeners hear each remote shot once, not once per peer.
        _body.AlertListenersToRemoteShot(GetMultiplayerAuthority());
        Rpc(MethodName.ReceiveShot, from, to, normal, impact);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceiveShot(Vector3 from, Vector3 to, Vector3 normal, int impact)
    {
        if (!_owned && Multiplayer.GetRemoteSenderId() == 1)
            _body.PlayRemoteShot(from, to, normal, impact);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitReload(bool racks)
    {
        if (!_net.IsAuthority || Multiplayer.GetRemoteSenderId() != GetMultiplayerAuthority())
            return;
        _body.PlayRemoteReload(racks);
        Rpc(MethodName.ReceiveReload, racks);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceiveReload(bool racks)
    {
        if (!_owned && Multiplayer.GetRemoteSenderId() == 1)
            _body.PlayRemoteReload(racks);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitHold(string itemId)
    {
        if (!_net.IsAuthority || Multiplayer.GetRemoteSenderId() != GetMultiplayerAuthority())
            return;
        ShowHeld(itemId);
        Rpc(MethodName.ReceiveHold, itemId);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceiveHold(string itemId)
    {
        if (!_owned && Multiplayer.GetRemoteSenderId() == 1)
            ShowHeld(itemId);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitWorn(string worn)
    {
        if (!_net.IsAuthority || Multiplayer.GetRemoteSenderId() != GetMultiplayerAuthority())
            return;
        // Worn gear travels as one comma-separated string. Empty entries are dropped, so an empty
        // string dresses nothing.
        _body.Dress(worn.Split(',', StringSplitOptions.RemoveEmptyEntries));
        Rpc(MethodName.ReceiveWorn, worn);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceiveWorn(string worn)
    {
        if (!_owned && Multiplayer.GetRemoteSenderId() == 1)
            _body.Dress(worn.Split(',', StringSplitOptions.RemoveEmptyEntries));
    }

    private void ShowHeld(string itemId)
    {
        // Repeated re-sends of the same id are ignored here, so the held weapon is not rebuilt
        // every 3 s.
        if (itemId == _body.HeldItemId) return;
        GD.Print($"[net] {_body.Name} now holds '{itemId}'");
        // An id missing from ItemDatabase, including an empty one, clears the held weapon.
        _body.UpdateHeldWeapon(ItemDatabase.Has(itemId) ? new ItemStack(itemId, 1, 1f, -1) : null);
    }

    // ---- remote replay: interpolate between snapshots ------------------------

    private void Enqueue(Vector3 position, float yaw, Vector3 velocity, int flags)
    {
        // Snapshots are stamped with local arrival time, not send time, so network jitter shows up
        // as uneven spacing between them.
        _buffer.Add(new Snapshot(Now(), position, yaw, velocity, flags));
        while (_buffer.Count > 8) _buffer.RemoveAt(0);
    }

    private void PlayBack()
    {
        if (_buffer.Count == 0) return;

        // A fixed age behind live. Interpolating two snapshots an interval apart
        // is what produces a smooth line rather than a staircase. 120 ms is a
        // little over two send intervals of headroom, enough to bridge a single
        // lost packet.
        double render = Now() - 0.12f;

        Snapshot newest = _buffer[_buffer.Count - 1];
        // With one snapshot, or render time at or past the newest, there is nothing to interpolate
        // toward, so the newest is held.
        if (_buffer.Count == 1 || render >= newest.ArrivedAt)
        {
            Apply(newest.Position, newest.Yaw, newest.Velocity, newest.Flags);
            return;
        }

        for (int i = _buffer.Count - 1; i > 0; i--)
        {
            Snapshot to = _buffer[i];
            Snapshot from = _buffer[i - 1];
            // The buffer runs oldest to newest, so the first pair scanning back whose older end is
            // not after render time brackets it.
            if (render < from.ArrivedAt) continue;

            double span = to.ArrivedAt - from.ArrivedAt;
            // If two snapshots arrived at the same tick the span is zero, so t = 1 jumps to the
            // newer one and avoids dividing by zero.
            float t = span <= 0 ? 1f : (float)((render - from.ArrivedAt) / span);
            Apply(from.Position.Lerp(to.Position, t),
                  LerpAngle(from.Yaw, to.Yaw, t),
                  from.Velocity.Lerp(to.Velocity, t),
                  to.Flags);
            return;
        }

        // Render time is older than everything we hold. Hold the oldest rather
        // than extrapolating into nonsense.
        Snapshot oldest = _buffer[0];
        Apply(oldest.Position, oldest.Yaw, oldest.Velocity, oldest.Flags);
    }

    private void Apply(Vector3 position, float yaw, Vector3 velocity, int flags)
    {
        _body.ApplyNetworkState(
            position, yaw, velocity,
            (PlayerController.MovementMedium)((flags >> MediumShift) & MediumMask),
            (flags & FlagGrounded)  != 0,
            (flags & FlagSprinting) != 0,
            (flags & FlagCrouching) != 0,
            (flags & FlagWading)    != 0);

        // This reverses PackFlags: 255 gives (1 - 0.5) * pi = pi/2. The round trip loses up to
        // about 0.006 rad, a half step of pi/255.
        float pitch = (((flags >> PitchShift) & PitchMask) / 255f - 0.5f) * Mathf.Pi;
        _body.ApplyRemoteAim((flags & FlagAiming) != 0, pitch);
    }

    /// <summary>
    /// Microsecond ticks give a monotonic clock in seconds for snapshot timing.
    /// </summary>
    private static double Now() => Time.GetTicksUsec() / 1_000_000.0;

    private static float LerpAngle(float from, float to, float t) =>
        from + Mathf.Wrap(to - from, -Mathf.Pi, Mathf.Pi) * t;

    private readonly record struct Snapshot(
        double ArrivedAt, Vector3 Position, float Yaw, Vector3 Velocity, int Flags);
}
}
