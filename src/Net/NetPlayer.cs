using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;
using Zalteno.Core.Stats;

namespace Zalteno.Core.Net;

/// <summary>
/// Networking for one player body.
///
/// The owning peer's input steers it and is broadcast; everyone else plays
/// that state back a snapshot-delay later. The component drives only the
/// body's networked surface, so it does not care whether the body is a local
/// player, a remote player, or an AI occupying a remote player's place.
///
/// Actions (swings, shots, impacts, reloads, emotes) go out as reliable
/// events when the body's counters change; held and worn items are resent
/// on a timer.
/// </summary>
public sealed partial class NetPlayer : Node
{
    /// <summary>
    /// Layout of the packed state int: bits 0-3 the four movement flags, 4-5 the medium, 6 aiming,
    /// 7 flashlight, 8-15 pitch, 16 charging, 17-23 charge level, 24 holding light, 25-28 lean,
    /// 29-31 ground sit. All 32 bits are in use, so a new field has no free room.
    /// </summary>
    public const int FlagGrounded = 1;
    public const int FlagSprinting = 2;
    public const int FlagCrouching = 4;
    public const int FlagWading = 8;
    public const int MediumShift = 4;
    public const int MediumMask = 3;
    public const int FlagAiming = 64;
    public const int FlagFlashlight = 128;
    public const int PitchShift = 8;
    public const int PitchMask = 255;
    public const int FlagCharging = 65536;
    public const int ChargeShift = 17;
    public const int ChargeMask = 127;
    public const int FlagHoldingLight = 16777216;
    public const int LeanShift = 25;
    public const int LeanMask = 15;
    /// <summary>
    /// Lean is stored as -7..7 offset by 7, so it occupies 0..14 of its four bits, and 15 is never
    /// written.
    /// </summary>
    const int LeanSteps = 7;
    /// <summary>
    /// Ground sit takes bits 29 to 31, so bit 31 is the sign bit, and the parachute marker 5
    /// (binary 101) makes the whole int negative. Every read of a field masks after shifting,
    /// because &gt;&gt; on a negative int fills the top with ones.
    /// </summary>
    public const int GroundSitShift = 29;
    public const int GroundSitMask = 7;
    public const int GroundSitParachute = 5;

    PlayerController _body = null!;
    NetworkService? _net;
    float _sendTimer;

    /// <summary>
    /// Whether this peer owns the body, fixed when the node is ready.
    /// </summary>
    bool _owned;
    int _sentAttackIndex;
    int _sentShotIndex;
    int _sentReloadIndex;
    int _sentEmoteIndex;
    /// <summary>
    /// Token buckets for the host's checks on this body's submissions, starting full. States allow
    /// a burst of 10 and refill at 40/s, twice the owner's 20/s send rate. Events allow a burst of
    /// 48 and refill at 60/s.
    /// </summary>
    double _stateBudget = 10;
    double _eventBudget = 48;
    const double StateBurst = 10, StateRefillPerSecond = 40;
    const double EventBurst = 48, EventRefillPerSecond = 60;
    /// <summary>
    /// Zero until the first refill, which then adds nothing.
    /// </summary>
    double _budgetStamp;

    /// <summary>
    /// Longest accepted weapon key. A realistic key is a few dozen
    /// characters, so this only refuses deliberate oversize.
    /// </summary>
    const int MaxHeldKeyLength = 512;

    /// <summary>
    /// The weapon key last sent for this body. Empty means nothing held.
    /// </summary>
    string _sentHeld = string.Empty;
    float _holdResendTimer;

    /// <summary>
    /// Held items resend this often. They travel on the reliable channel, so
    /// one landing while the peer still had no such body would otherwise only
    /// be repaired by the next change — and a connection before any change
    /// would never show held gear. A few bytes per few seconds is the price
    /// of that.
    /// </summary>
    const float HoldResendSeconds = 3f;

    /// <summary>
    /// The worn items last sent, as item ids joined with commas. Resent on a
    /// timer like the held item, and for the same reason.
    /// </summary>
    string _sentWorn = string.Empty;
    const int MaxWornKeyLength = 1024;
    float _wornResendTimer;

    Vector3 _sentPosition, _sentVelocity;
    float _sentYaw, _sentViewYaw;
    int _sentFlags;
    float _quietFor;
    bool _hasSent;
    const float QuietHeartbeatSeconds = 0.5f;
    /// <summary>
    /// Squared thresholds: 0.0001 is a move of 0.01 units, and 0.001 is a velocity change of about
    /// 0.032.
    /// </summary>
    const float QuietDistanceSquared = 0.0001f;
    const float QuietVelocitySquared = 0.001f;

    /// <summary>Radians.</summary>
    const float QuietYaw = 0.002f;

    /// <summary>
    /// How long the ring may go without a snapshot before the body counts as
    /// having gone quiet. About two packets at top rate, so nothing normal
    /// qualifies.
    /// </summary>
    const double QuietGapSeconds = 0.2;

    /// <summary>
    /// Kept in arrival order and stamped with the local Now(). At most eight are kept, about 0.4 s
    /// at the 20/s send rate.
    /// </summary>
    readonly List<Snapshot> _buffer = [];
    readonly record struct Snapshot(
        double ArrivedAt, Vector3 Position, float Yaw, float ViewYaw,
        Vector3 Velocity, int Flags);

    /// <summary>
    /// How many state snapshots this body has sent.
    /// </summary>
    public int StatesSent { get; private set; }

    /// <summary>
    /// How many state snapshots this body has taken into its ring.
    /// </summary>
    public int StatesReceived { get; private set; }

    public override void _Ready()
    {
        // Without a PlayerController parent, physics processing stops, so the per-frame paths
        // never run with _body unset.
        if (GetParent() is not PlayerController body)
        {
            GD.PrintErr("NetPlayer must be a child of a PlayerController.");
            SetPhysicsProcess(false);
            return;
        }

        _body = body;
        _net = NetworkService.Instance;
        _owned = body.IsMultiplayerAuthority();
        // The counters start from the body's current values, so actions from before this node was
        // ready are not sent.
        _sentAttackIndex = body.AttackIndex;
        _sentShotIndex = body.ShotIndex;
        _sentReloadIndex = body.ReloadIndex;
        _sentEmoteIndex = body.EmoteIndex;

        // Behind BulletTrail's readback, so a swing or shot this frame is
        // packaged rather than carried over.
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
            PlayBack();
    }

    /// <summary>
    /// Sends at most one state every 0.05 s (20/s). The timer is reset rather than added to, so a
    /// long frame does not trigger catch-up sends.
    /// </summary>
    void PushState(float delta)
    {
        // An owned body is sent at a fixed rate on a local accumulator,
        // whichever peer is the authority.
        _sendTimer -= delta;
        if (_sendTimer > 0)
            return;
        _sendTimer = 0.05f;

        if (_net is not { IsOnline: true })
            return;

        Vector3 position = _body.GlobalPosition;
        // Godot's forward is -Z, so Atan2(-x, -z) is the yaw that turns -Z onto the view. A view
        // of (-1, 0, 0) gives pi/2.
        Vector3 view = _body.ViewDirection;

        // A seated body sends its view heading, since its carrier owns the
        // model's heading; any other body sends its model's yaw.
        float yaw = (float)(_body.IsSeated
                ? Mathf.Atan2(-view.X, -view.Z)
                : ModelYaw());

        float viewYaw = _body.ViewYaw;
        Vector3 velocity = _body.Velocity;
        int flags = PackFlags();

        // Do not repeat state for an unchanged body. A late packet either fills
        // a real hitch or lets the receiver prove that the stream had paused.
        if (_hasSent &&
            flags == _sentFlags &&
            position.DistanceSquaredTo(_sentPosition) < QuietDistanceSquared &&
            velocity.DistanceSquaredTo(_sentVelocity) < QuietVelocitySquared &&
            Mathf.Abs(Mathf.Wrap(yaw - _sentYaw, -Mathf.Pi, Mathf.Pi)) < QuietYaw &&
            Mathf.Abs(Mathf.Wrap(viewYaw - _sentViewYaw, -Mathf.Pi, Mathf.Pi)) < QuietYaw)
        {
            // Yaw differences are wrapped first, so headings of 3.14 and -3.14 count as about
            // 0.003 apart, not 6.28. Each skipped tick adds one send interval. After 0.5 s of
            // unchanged state, about ten skipped ticks, a heartbeat goes out and the count
            // restarts.
            _quietFor += 0.05f;
            if (_quietFor < QuietHeartbeatSeconds)
                return;
        }
        // Only a state that actually goes out becomes the reference for the next comparison.
        _quietFor = 0;
        _hasSent = true;
        _sentPosition = position;
        _sentVelocity = velocity;
        _sentYaw = yaw;
        _sentViewYaw = viewYaw;
        _sentFlags = flags;

        // Heartbeats count here too.
        StatesSent++;

        // The server relays to the other peers. On the authority itself the
        // state goes straight out to the peers.
        if (_net.IsAuthority)
            GameSession.RpcSeen(this, MethodName.ReceiveState,
                position, yaw, viewYaw, velocity, flags);
        else
            RpcId(1, MethodName.SubmitState,
                position, yaw, viewYaw, velocity, flags);
    }

    void PushActions(float delta)
    {
        // Offline, the counters follow the body and queued impacts are dropped, so going online
        // later does not replay old actions.
        if (_net is not { IsOnline: true })
        {
            _sentAttackIndex = _body.AttackIndex;
            _sentShotIndex = _body.ShotIndex;
            _sentReloadIndex = _body.ReloadIndex;
            _sentEmoteIndex = _body.EmoteIndex;
            _body.PendingImpacts.Clear();
            return;
        }

        if (_body.AttackIndex != _sentAttackIndex)
        {
            _sentAttackIndex = _body.AttackIndex;
            // A changed counter is consumed whether or not the body is still attacking; only a
            // change seen while attacking is sent.
            if (_body.IsAttacking)
                Send(MethodName.SubmitSwing, MethodName.ReceiveSwing,
                    _body.AttackComboStep, ModelYaw());
        }

        if (_body.ShotIndex != _sentShotIndex)
        {
            _sentShotIndex = _body.ShotIndex;

            // The wire carries the shot as a From/To segment.
            PlayerController.ShotRecord shot = _body.LastShot;
            Send(MethodName.SubmitShot, MethodName.ReceiveShot,
                shot.From, shot.To, shot.Normal, (int)shot.Impact);
        }

        // Non-hitscan bullets impact later and travel independently of this body.
        // This broadcasts that contact when it happens.
        while (_body.PendingImpacts.TryDequeue(out PlayerController.ImpactRecord impact))
            Send(MethodName.SubmitImpact, MethodName.ReceiveImpact,
                impact.At, impact.Normal, (int)impact.Impact);

        if (_body.ReloadIndex != _sentReloadIndex)
        {
            _sentReloadIndex = _body.ReloadIndex;
            // As with swings, the counter is consumed even when no reload is sent.
            if (_body.IsReloading)
                Send(MethodName.SubmitReload, MethodName.ReceiveReload,
                    _body.ReloadRacks);
        }

        if (_body.EmoteIndex != _sentEmoteIndex)
        {
            _sentEmoteIndex = _body.EmoteIndex;

            // Zero means no emote, so there is nothing to tell the other peers.
            if (_body.EmoteId != 0)
                Send(MethodName.SubmitEmote, MethodName.ReceiveEmote,
                    _body.EmoteId);
        }

        // Both timers start at zero, so the first online tick sends the held and worn items. After
        // that, each goes out on change or every 3 s.
        _holdResendTimer -= delta;
        string held = _body.HeldKey;
        if (held != _sentHeld || _holdResendTimer <= 0)
        {
            _sentHeld = held;
            _holdResendTimer = HoldResendSeconds;
            Send(MethodName.SubmitHold, MethodName.ReceiveHold, held);
        }

        _wornResendTimer -= delta;
        string worn = _body.WornKey;
        if (worn != _sentWorn || _wornResendTimer <= 0)
        {
            _sentWorn = worn;
            _wornResendTimer = HoldResendSeconds;
            Send(MethodName.SubmitWorn, MethodName.ReceiveWorn, worn);
        }
    }

    /// <summary>
    /// One body event, out the way every body event goes out: straight to
    /// everyone on the authority, up to it from anywhere else.
    /// </summary>
    void Send(StringName submit, StringName receive, params Variant[] args)
    {
        // _net is non-null here, because Send is only called from PushActions after its IsOnline
        // check.
        if (_net.IsAuthority)
            GameSession.RpcJoined(this, receive, args);
        else
            RpcId(1, submit, args);
    }

    /// <summary>
    /// Inputs outside their range are clamped, so they never spill into a neighbouring field. Lean
    /// -1 packs 0, lean 0 packs 7, and lean 1 packs 14.
    /// </summary>
    public static int PackFlags(
        PlayerController.MovementMedium medium,
        bool grounded,
        bool sprinting,
        bool crouching,
        bool wading,
        bool aiming,
        bool flashlight,
        float aimPitch,
        bool charging = false,
        float chargeLevel = 0,
        bool holdingLight = false,
        float lean = 0,
        int groundSit = 0)
    {
        // Two bits for the medium: its states are mutually exclusive already.
        int flags = (int)medium << MediumShift;
        flags |= (Mathf.Clamp(groundSit, 0, GroundSitMask) & GroundSitMask) << GroundSitShift;
        flags |= (Mathf.Clamp(Mathf.RoundToInt(lean * LeanSteps), -LeanSteps, LeanSteps) + LeanSteps) << LeanShift;
        if (grounded)
            flags |= FlagGrounded;
        if (sprinting)
            flags |= FlagSprinting;
        if (crouching)
            flags |= FlagCrouching;
        if (wading)
            flags |= FlagWading;
        if (aiming)
            flags |= FlagAiming;
        if (flashlight)
            flags |= FlagFlashlight;

        if (charging)
        {
            flags |= FlagCharging;

            // Rounded, not truncated, so both peers land on the same bucket.
            int bucket = Mathf.Clamp(Mathf.RoundToInt(chargeLevel * ChargeMask), 0, ChargeMask);
            // A charge level of 0.25 gives bucket 32, which reads back as 32/127, about 0.252.
            // When not charging, this slot stays zero.
            flags |= bucket << ChargeShift;
        }

        if (holdingLight)
            flags |= FlagHoldingLight;

        // Aim pitch maps -pi/2..pi/2 onto the pitch byte.
        float eighths = (float)Mathf.Clamp(aimPitch / Mathf.Pi + 0.5, 0d, 1d);
        // An aim pitch of pi/2 packs 255 and -pi/2 packs 0. One step is pi/255, about 0.0123 rad.
        flags |= Mathf.RoundToInt(eighths * PitchMask) << PitchShift;
        return flags;
    }

    /// <summary>
    /// The inverse of <see cref="PackFlags(PlayerController.MovementMedium, bool, bool, bool, bool, bool, bool, float, bool, float, bool, float, int)"/>,
    /// bar the ground sit, which <see cref="GroundSitOf"/> reads.
    /// </summary>
    public static void UnpackFlags(
        int flags,
        out PlayerController.MovementMedium medium,
        out bool grounded,
        out bool sprinting,
        out bool crouching,
        out bool wading,
        out bool aiming,
        out float pitch,
        out bool flashlight,
        out bool charging,
        out float chargeLevel,
        out bool holdingLight,
        out float lean)
    {
        lean = LeanOf(flags);
        medium = (PlayerController.MovementMedium)((flags >> MediumShift) & MediumMask);
        grounded = (flags & FlagGrounded) != 0;
        sprinting = (flags & FlagSprinting) != 0;
        crouching = (flags & FlagCrouching) != 0;
        wading = (flags & FlagWading) != 0;
        aiming = (flags & FlagAiming) != 0;
        pitch = (float)((((flags >> PitchShift) & PitchMask) / (float)PitchMask - 0.5f) * Mathf.Pi);
        flashlight = (flags & FlagFlashlight) != 0;
        charging = (flags & FlagCharging) != 0;
        // Reads 0 whenever the charging bit is clear, whatever the slot holds.
        chargeLevel = charging ? ((flags >> ChargeShift) & ChargeMask) / (float)ChargeMask : 0;
        holdingLight = (flags & FlagHoldingLight) != 0;
    }

    /// <summary>
    /// Blend two packed states, as a snapshot falls between reception times.
    /// Discrete flags take <paramref name="toFlags"/>'s value outright; only
    /// the charge level and the lean, which genuinely move between the two,
    /// are interpolated.
    /// </summary>
    public static int InterpolateFlags(int fromFlags, int toFlags, float t)
    {
        int flags = toFlags;
        // Charge is blended only when both ends are charging; otherwise the slot from toFlags is
        // kept as it is.
        if ((fromFlags & FlagCharging) != 0 && (toFlags & FlagCharging) != 0)
        {
            int fromBucket = (fromFlags >> ChargeShift) & ChargeMask;
            int toBucket = (toFlags >> ChargeShift) & ChargeMask;
            int blended = Mathf.Clamp(
                Mathf.RoundToInt(Mathf.Lerp(fromBucket, toBucket, t)),
                0, ChargeMask);
            flags = (flags & ~(ChargeMask << ChargeShift)) | (blended << ChargeShift);
        }

        int fromLean = (fromFlags >> LeanShift) & LeanMask;
        int toLean = (toFlags >> LeanShift) & LeanMask;
        // Example: lean slots 0 (lean -1) and 14 (lean 1) at t = 0.5 give 7, which is a lean of 0.
        // The clamp keeps the result within 0..14, the range the packer writes.
        if (fromLean != toLean)
        {
            int blended = Mathf.Clamp(
                Mathf.RoundToInt(Mathf.Lerp(fromLean, toLean, t)),
                0, LeanMask - 1);
            flags = (flags & ~(LeanMask << LeanShift)) | (blended << LeanShift);
        }

        return flags;
    }

    /// <summary>
    /// The ground sit pose of a packed state, or zero where the slot carries
    /// the parachute marker read by <see cref="IsParachutingOf"/>.
    /// </summary>
    public static int GroundSitOf(int flags)
    {
        int encoded = (flags >> GroundSitShift) & GroundSitMask;
        return encoded == GroundSitParachute ? 0 : encoded;
    }

    /// <summary>
    /// Whether a remote replica should draw the parachute rather than an
    /// ordinary pose.
    /// </summary>
    public static bool IsParachutingOf(int flags) =>
        ((flags >> GroundSitShift) & GroundSitMask) == GroundSitParachute;

    /// <summary>Signed lean of a packed state, from -1 to 1.</summary>
    public static float LeanOf(int flags) =>
        Mathf.Clamp((((flags >> LeanShift) & LeanMask) - LeanSteps) / (float)LeanSteps, -1, 1);

    int PackFlags()
    {
        // While parachuting, the charge slot carries the brake level, the lean slot carries the
        // bank, and the ground sit slot carries the marker 5. Apply on the receiver reads them
        // back the same way.
        bool parachuting = _body.IsParachuting;
        bool chargingHere = parachuting
                ? _body.ParachuteBrakeLevel > 0.01f
                : _body.IsCharging || _body.HoldingBow && _body.DrawShare > 0;

        // A bow drawn to its remembered share counts as charging, because the
        // body's own charge level only climbs from a press and an AI never
        // presses anything.
        float level = parachuting
                ? _body.ParachuteBrakeLevel
                : _body.HoldingBow && _body.DrawShare > 0
                ? _body.DrawShare
                : _body.ChargeLevel;

        return PackFlags(_body.Medium, _body.IsGrounded, _body.IsSprinting,
                _body.IsCrouching, _body.IsWading, _body.IsAiming,
                _body.FlashlightOn, _body.AimPitch,
                chargingHere, level, _body.HoldingLight,
                parachuting ? _body.ParachuteBankNormalized : _body.Lean,
                parachuting ? GroundSitParachute : _body.GroundSitPose);
    }

    /// <summary>
    /// The body's model yaw with its per-item authoring correction removed,
    /// or zero when the body has no model.
    /// </summary>
    float ModelYaw()
    {
        var model = _body.GetNodeOrNull<Node3D>(_body.ModelPath);
        return (float)(model == null
                ? 0.0
                : model.Rotation.Y - Mathf.DegToRad(_body.ModelYawOffsetDegrees));
    }

    // ---- owner -> peers (through the server when there is one) ----

    /// <param name="flags">The packed <see cref="PackFlags()"/> mask.</param>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer,
        TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered)]
    void SubmitState(
            Vector3 position,
            float yaw,
            float viewYaw,
            Vector3 velocity,
            int flags)
    {
        // Ownership is checked before the budget, so calls from other peers cannot spend the
        // owner's tokens. A packet that then fails the finite check has still used its token.
        if (!FromOwner() || !AllowState())
            return;

        // Non-finite values are dropped before they reach the host's replica or are relayed.
        if (!position.IsFinite() || !velocity.IsFinite()
            || !float.IsFinite(yaw) || !float.IsFinite(viewYaw))
            return;

        // The host plays this body back as well, so it buffers the state before relaying it.
        Enqueue(position, yaw, viewYaw, velocity, flags);
        GameSession.RpcSeen(this, MethodName.ReceiveState,
            position, yaw, viewYaw, velocity, flags);
    }

    /// <summary>
    /// Whether this call reached the authority from the peer that owns the
    /// body.
    /// </summary>
    bool FromOwner() =>
        _net is { IsAuthority: true } &&
        Multiplayer.GetRemoteSenderId() == GetMultiplayerAuthority();

    bool AllowState()
    {
        RefillBudgets();
        if (_stateBudget < 1)
            return false;
        _stateBudget--;
        return true;
    }

    bool AllowEvent()
    {
        RefillBudgets();
        if (_eventBudget < 1)
            return false;
        _eventBudget--;
        return true;
    }

    void RefillBudgets()
    {
        double now = Now();
        double elapsed = _budgetStamp == 0 ? 0 : Mathf.Max(0, now - _budgetStamp);
        _budgetStamp = now;
        _stateBudget = Mathf.Min(StateBurst,
                _stateBudget + elapsed * StateRefillPerSecond);
        _eventBudget = Mathf.Min(EventBurst,
                _eventBudget + elapsed * EventRefillPerSecond);
    }

    // ---- peers -> non-owner (snapshots) ----

    /// <param name="flags">The packed <see cref="PackFlags()"/> mask.</param>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer,
        TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered)]
    void ReceiveState(
            Vector3 position,
            float yaw,
            float viewYaw,
            Vector3 velocity,
            int flags)
    {
        // Only states relayed by peer 1, the server in Godot's high-level multiplayer, are taken,
        // and the owner never takes them.
        if (_owned || Multiplayer.GetRemoteSenderId() != 1)
            return;

        Enqueue(position, yaw, viewYaw, velocity, flags);
    }

    // ---- events: owner -> peers, emitted on the body ----

    /// <param name="yaw">
    /// The wielder's heading, so the strike comes out where they are
    /// pointing rather than from a body the replication only holds
    /// roughly still.
    /// </param>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void SubmitSwing(int step, float yaw)
    {
        if (!FromOwner() || !AllowEvent())
            return;

        _body.PlayRemoteSwing(step, yaw);
        OfficialStatsField.Current?.Swung(GetMultiplayerAuthority(), step);
        GameSession.RpcJoined(this, MethodName.ReceiveSwing, step, yaw);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void ReceiveSwing(int step, float yaw)
    {
        // Same filter as ReceiveState: only relays from peer 1, never on the owner.
        if (!_owned && Multiplayer.GetRemoteSenderId() == 1)
            _body.PlayRemoteSwing(step, yaw);
    }

    /// <summary>
    /// A cheer or gesture the body performed, by its index in
    /// <see cref="Emotes"/>.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void SubmitEmote(int id)
    {
        // Ids run from 1 to Emotes.Count; 0 means no emote and is never sent.
        if (!FromOwner() || !AllowEvent() || id < 1 || id > Emotes.Count)
            return;

        _body.PlayRemoteEmote(id);
        GameSession.RpcJoined(this, MethodName.ReceiveEmote, id);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void ReceiveEmote(int id)
    {
        if (!_owned && Multiplayer.GetRemoteSenderId() == 1)
            _body.PlayRemoteEmote(id);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void SubmitShot(Vector3 from, Vector3 to, Vector3 normal, int impact)
    {
        if (!FromOwner() || !AllowEvent())
            return;

        _body.PlayRemoteShot(from, to, normal, impact);
        _body.AlertListenersToRemoteShot(GetMultiplayerAuthority());
        OfficialStatsField.Current?.Fired(GetMultiplayerAuthority());
        GameSession.RpcJoined(this, MethodName.ReceiveShot, from, to, normal, impact);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void ReceiveShot(Vector3 from, Vector3 to, Vector3 normal, int impact)
    {
        if (!_owned && Multiplayer.GetRemoteSenderId() == 1)
            _body.PlayRemoteShot(from, to, normal, impact);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void SubmitImpact(Vector3 at, Vector3 normal, int impact)
    {
        if (!FromOwner() || !AllowEvent())
            return;

        _body.PlayRemoteImpact(at, normal, impact);
        GameSession.RpcJoined(this, MethodName.ReceiveImpact, at, normal, impact);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void ReceiveImpact(Vector3 at, Vector3 normal, int impact)
    {
        if (!_owned && Multiplayer.GetRemoteSenderId() == 1)
            _body.PlayRemoteImpact(at, normal, impact);
    }

    /// <param name="racks">Whether the finished reload closes with a rack.</param>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void SubmitReload(bool racks)
    {
        if (!FromOwner() || !AllowEvent())
            return;

        _body.PlayRemoteReload(racks);
        GameSession.RpcJoined(this, MethodName.ReceiveReload, racks);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void ReceiveReload(bool racks)
    {
        if (!_owned && Multiplayer.GetRemoteSenderId() == 1)
            _body.PlayRemoteReload(racks);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void SubmitHold(string itemId)
    {
        if (!FromOwner() || !AllowEvent())
            return;
        // Oversize keys are dropped without being shown or relayed.
        if (itemId.Length > MaxHeldKeyLength)
            return;

        ShowHeld(itemId);
        GameSession.RpcJoined(this, MethodName.ReceiveHold, itemId);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void ReceiveHold(string itemId)
    {
        if (!_owned && Multiplayer.GetRemoteSenderId() == 1)
            ShowHeld(itemId);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void SubmitWorn(string worn)
    {
        if (!FromOwner() || !AllowEvent())
            return;
        if (worn.Length > MaxWornKeyLength)
            return;

        // RemoveEmptyEntries drops the empty ids left by doubled or trailing commas.
        _body.Dress(worn.Split(',', System.StringSplitOptions.RemoveEmptyEntries));
        GameSession.RpcJoined(this, MethodName.ReceiveWorn, worn);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void ReceiveWorn(string worn)
    {
        if (!_owned && Multiplayer.GetRemoteSenderId() == 1)
            _body.Dress(worn.Split(',', System.StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Show an incoming weapon key: the id before the separator and the
    /// flavor after it rebuild a single stack, and an unknown id shows
    /// nothing held.
    /// </summary>
    void ShowHeld(string key)
    {
        // The 3 s resends repeat the current key, and this return keeps them from rebuilding the
        // stack each time.
        if (key == _body.HeldKey)
            return;
        // Only the first '|' splits: "a|b|c" gives id "a" and flavor "b|c". Without a '|', the
        // flavor is empty.
        int split = key.IndexOf('|');
        string id = split < 0 ? key : key[..split];
        string flavor = split < 0 ? string.Empty : key[(split + 1)..];
        GD.Print($"[net] {_body.Name} now holds '{key}'");
        _body.UpdateHeldWeapon(ItemDatabase.Has(id)
                ? new ItemStack(id, 1, 1, -1, FireMode.Single, flavor)
                : null);
    }

    void Enqueue(
            Vector3 position,
            float yaw,
            float viewYaw,
            Vector3 velocity,
            int flags)
    {
        StatesReceived++;

        double now = Now();
        // A standing sender heartbeats every 0.5 s, which is longer than this 0.2 s gap, so this
        // runs after each quiet stretch. The copy stamped now - 0.05 limits the move to the new
        // snapshot to 0.05 s instead of spreading it across the whole gap. A speed below 0.1
        // (squared 0.01) counts as standing.
        if (_buffer.Count > 0 && now - _buffer[^1].ArrivedAt > QuietGapSeconds)
        {
            // A long gap after a body that was standing still is a sender
            // that went quiet: repeat the newest snapshot just before now so
            // playback holds it until the new one, rather than easing across
            // the whole gap.
            if (_buffer[^1].Velocity.LengthSquared() < 0.01f)
            {
                Snapshot held = _buffer[^1];
                _buffer.Add(held with { ArrivedAt = now - 0.05 });
            }
        }
        _buffer.Add(new Snapshot(now, position, yaw, viewYaw, velocity, flags));

        // Thin the ring so a stalled queue cannot grow without bound.
        while (_buffer.Count > 8)
            _buffer.RemoveAt(0);
    }

    void PlayBack()
    {
        if (_buffer.Count == 0)
            return;

        // Playback runs 0.12 s behind arrival, more than two send intervals, so a later snapshot
        // is usually there to interpolate toward.
        double renderTime = Now() - NetProtocol.InterpolationDelay;
        Snapshot newest = _buffer[^1];
        // Past the newest stamp, or with a single snapshot, the newest state is held; nothing is
        // extrapolated.
        if (_buffer.Count == 1 || renderTime >= newest.ArrivedAt)
        {
            Apply(newest.Position, newest.Yaw, newest.ViewYaw, newest.Velocity, newest.Flags);
            return;
        }

        // Walks from the newest pair back to the first pair whose start is at or before
        // renderTime. Each earlier step was skipped because renderTime came before its start, so t
        // always lies in [0, 1).
        for (int i = _buffer.Count - 1; i > 0; i--)
        {
            Snapshot to = _buffer[i];
            Snapshot from = _buffer[i - 1];
            if (renderTime < from.ArrivedAt)
                continue;

            double span = to.ArrivedAt - from.ArrivedAt;
            // Equal stamps would divide by zero; t = 1 takes the later snapshot.
            float t = span <= 0 ? 1 : (float)((renderTime - from.ArrivedAt) / span);

            Apply(from.Position.Lerp(to.Position, t),
                  LerpAngle(from.Yaw, to.Yaw, t),
                  LerpAngle(from.ViewYaw, to.ViewYaw, t),
                  from.Velocity.Lerp(to.Velocity, t),
                  InterpolateFlags(from.Flags, to.Flags, t));
            return;
        }

        // Behind the whole buffer: playback has run out of data, so hold the
        // oldest state rather than extrapolating.
        Snapshot oldest = _buffer[0];
        Apply(oldest.Position, oldest.Yaw, oldest.ViewYaw, oldest.Velocity, oldest.Flags);
    }

    /// <summary>
    /// Runs every physics frame on a replica, whether or not a new snapshot arrived.
    /// </summary>
    void Apply(Vector3 position, float yaw, float viewYaw, Vector3 velocity, int flags)
    {
        UnpackFlags(flags, out PlayerController.MovementMedium medium,
                out bool grounded, out bool sprinting, out bool crouching, out bool wading,
                out bool aiming, out float pitch, out bool flashlight,
                out bool charging, out float chargeLevel, out bool holdingLight,
                out float lean);

        _body.ApplyNetworkState(position, yaw, viewYaw, velocity,
                medium, grounded, sprinting, crouching, wading);
        bool replicaParachuting = IsParachutingOf(flags);
        _body.ApplyRemoteAim(aiming, pitch);
        _body.SetFlashlightOn(flashlight);

        // A parachuting body carries its brake in the charge slot and its
        // bank in the lean slot, so neither shows as a charge or a lean.
        _body.ApplyRemoteCharge(!replicaParachuting && charging,
                replicaParachuting ? 0 : chargeLevel);

        _body.ApplyRemoteLight(holdingLight);
        _body.ApplyRemoteLean(replicaParachuting ? 0 : lean);
        _body.ApplyRemoteGroundSit(GroundSitOf(flags));
        _body.ApplyRemoteParachute(replicaParachuting,
                replicaParachuting ? lean : 0,
                replicaParachuting ? chargeLevel : 0);

    }

    /// <summary>
    /// Seconds on this process's monotonic clock. Snapshots are stamped with
    /// their local arrival time, so only this process's own stamps are ever
    /// compared against it.
    /// </summary>
    static double Now() => Godot.Time.GetTicksUsec() / 1_000_000.0;

    /// <summary>
    /// Takes the short way round. From 3.0 to -3.0 the raw gap of -6.0 wraps to about 0.283, so t =
    /// 0.5 gives about 3.14 rather than 0. The result is not wrapped back into -pi..pi.
    /// </summary>
    static float LerpAngle(float from, float to, float t)
    {
        double delta = Mathf.Wrap(to - from, -Mathf.Pi, Mathf.Pi);
        return (float)(from + delta * t);
    }
}
