using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Godot;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.Actor.Rigging;

namespace Zalteno.Core.Actor.Player;

/// <summary>
/// Plays a player's locomotion through a per-entity <see cref="AnimationTree"/> driving a
/// <see cref="AnimationNodeStateMachine"/>. The state machine owns the shell—Godot's
/// <c>start()</c>/<c>travel()</c> and the transition fade times—and a blend space inside each
/// state owns the clips within it, so a moving character transitions smoothly in <em>time</em>
/// while blending <em>between motions</em> in space.
///
/// The <see cref="AnimationTree"/> is built and added at runtime, not editor authored.
/// <c>AnimationNodeStateMachine</c> and the blend nodes are <c>GodotClass</c>es callable from C#,
/// so the same object model is reachable from code.
///
/// Each state holds the clips listed in <c>res://Data/Locomotion.json</c>, positioned by the
/// character's locomotion blend. While a state has a single clip that's just an animation node.
/// <c>start()</c> is used for attacks and getting up, <c>travel()</c> for every other change.
/// </summary>
[GlobalClass]
public partial class PlayerAnimator : Node
{
    // One place for the state-machine state names and clip names, so resolving a state, routing
    // transitions and building the reactions can't disagree.
    private const string GroundState = "Ground";
    private const string CrouchState = "Crouch";
    private const string JumpState = "JumpStart";
    private const string FallState = "Falling";
    private const string LandState = "Land";
    private const string SwimState = "Swim";
    private const string SeatedState = "Seated";
    private const string SleepingState = "Sleeping";
    public const string AttackSlashState = "AttackSlash";   // Sword Regular A
    public const string AttackChopState = "AttackChop";     // one-handed v1 / pickaxe
    public const string AttackPunchJabState = "AttackPunchJab";     // bare-hand, first hit
    public const string AttackPunchCrossState = "AttackPunchCross";     // bare-hand, second hit
    public const string AttackPunchHookState = "AttackPunchHook";     // bare-hand, wind-up / third hit
    public const string AttackPushState = "AttackPush";     // off-hand follow-up swing
    public const string AttackChargeState = "AttackCharge";    // two-handed v1
    public const string AttackSpearThrustState = "AttackSpearThrust";   // spear, first hit
    public const string AttackBackhandState = "AttackBackhand";     // spear and cleaver follow-up
    public const string AttackHeavySmashState = "AttackHeavySmash";     // heavy weapon, first hit
    public const string AttackCleaveState = "AttackCleave";     // axe and club, first hit
    private const string Loco = "parameters/loco/";
    private const string ChargeScaleParam = "parameters/loco/AttackCharge/scale/scale";
    private const string ChargeSeekParam = "parameters/loco/AttackCharge/seek/seek_request";
    private const string GunBlendParam = "parameters/gun_layer/blend_amount";
    private const string HoldMixParam = "parameters/hold_mix/blend_amount";
    private const string RifleReadyParam = "parameters/rifle/ready/blend_amount";
    private const string PistolTree = "parameters/pistol/";
    private const string RifleTree = "parameters/rifle/";
    private const float RifleRaiseTime = 0.2f;  // long guns snap up into the aim
    private const float GunRaiseTime = 0.14f;   // pistol draw and stow
    [Export] public NodePath ControllerPath { get; set; } = "..";

    /// <summary>
    /// What the character is doing—the top level of the locomotion state machine
    /// (<c>Ground</c>/<c>Crouch</c>/<c>Jump</c>/<c>Fall</c>/<c>Land</c>, or an attack). The state's own
    /// blend inside it is the continuous motion and isn't part of this.
    /// </summary>
    public string CurrentState => _requested;

    private const string LibraryName = "loco";   // default library; the root is "loco/…"

    /// <summary>
    /// Restarts the state machine in the land (or, crouching, the crouch) state so the character
    /// gets back up, holding it for <see cref="LandRecoveryTime"/>.
    /// </summary>
    public void PlayGetUp()
    {
        // Without a built tree there is nothing to restart, so a get-up requested before _Ready
        // has succeeded does nothing.
        if (_playback == null) return;
        // A crouching character wakes into the crouch blend rather than the land reaction, so it
        // doesn't stand up and then drop back down.
        string wake = _controller is { IsCrouching: true } ? CrouchState : LandState;
        _requested = wake;
        // Start rather than Travel: the machine jumps straight into the wake state instead of
        // crossing through whatever it was in, such as Sleeping or a swing.
        _playback.Start(wake, true);
        // Setting the hold keeps ResolveState returning the land state until it runs out; when
        // waking into Crouch the hold has no effect, because the resolver only honours it for Jump
        // and Land.
        _oneShotRemaining = LandRecoveryTime;
    }
    [Export] public string ConfigPath { get; set; } = "res://Data/Locomotion.json";
    /// <summary>Base fade between states when nothing more specific applies. Set in the editor.</summary>
    [Export] public float TransitionTime { get; set; } = 0.15f;
    /// <summary>How long the blend position eases toward the requested one; it's positioned by speed,
    /// which changes every frame, so it's smoothed here rather than left to track it directly.</summary>
    [Export(PropertyHint.Range, "0,0.5,0.005")] public float BlendSmoothing { get; set; } = 0.06f;
    /// <summary>Upper bound on how long the land reaction holds its state.</summary>
    [Export] public float LandRecoveryTime { get; set; } = 0.45f;
    /// <summary>Upper bound on how long the jump reaction holds its state.</summary>
    [Export] public float TakeoffTime { get; set; } = 0.4f;
    /// <summary>Open-loop lead for the land clip: go as soon as the probe says the ground will
    /// be reached inside this much time, rather than waiting for contact.</summary>
    [Export] public float LandLeadTime { get; set; } = 0.25f;
    // ---- runtime state ----------------------------------------------------
    private PlayerController _controller;
    private AnimationTree _tree;
    private AnimationNodeStateMachinePlayback _playback;

    /// <summary>States built as a 1-D blend space, whose blend position is a single value.</summary>
    private readonly HashSet<string> _oneDimensional = new HashSet<string>();
    private LocomotionSet _set;
    private Vector2 _blend;
    private string _requested = GroundState;
    private float _oneShotRemaining;
    private int _lastAttackIndex = -1;
    private TorchCarryPose _carryPose;
    private GunAimPose _aimPose;
    private HeadAimPose _headPose;
    private SupportHandPose _supportPose;
    private ControlHandsPose _controlHands;
    private FlashlightPose _flashPose;
    private GlancePose _glancePose;
    private FootPlacement _feetPose;
    private HandGripPose _gripPose;
    private LapHandsPose _lapPose;
    private BodyDynamics _bodyDynamics;
    private InertialBlend _inertia;
    private SeatTwistPose _seatTwist;
    private EmotePose _emotePose;
    private float _gunWeight;
    private float _rifleReady;
    private int _lastShotIndex, _lastReloadIndex;
    /// <summary>Length of the hand-mechanic clips in library time, so a reload can be played at
    /// whatever rate stretches it over the gun's cycle without recutting the clip.</summary>
    private float _pistolReloadLength = 1f, _rifleReloadLength = 1f;
    private const float CarryRamp = 0.22f;  // the visible half of the hold-to-equip ramp

    /// <summary>How long a hand takes to close or open on a new grip: a hand, not a switch.</summary>
    private const float GripTime = 0.12f;

    /// <summary>
    /// Loads every clip into the shared library before the tree is built, because the tree's
    /// animation nodes name their clips by library path.
    /// </summary>
    public override void _Ready()
    {
        _controller = GetNodeOrNull<PlayerController>(ControllerPath);
        if (_controller == null)
        {
            GD.PrintErr("PlayerAnimator: no PlayerController at " + ControllerPath);
            // With physics processing off the animator stays inert, and no update ever runs
            // against a null controller or tree.
            SetPhysicsProcess(false);
            return;
        }

        var skeleton = FindChild<Skeleton3D>(_controller);
        // The tree is parented to the skeleton's parent, and the filter paths are written relative
        // to that node, so a skeleton with no Node3D parent gets no tree at all.
        if (skeleton?.GetParent() is not Node3D modelRoot)
        {
            GD.PrintErr("PlayerAnimator: no Skeleton3D under the player");
            SetPhysicsProcess(false);
            return;
        }

        // The skeleton's own name is used as the path from the model root, which only holds while
        // the skeleton is a direct child of that root, and the check above makes sure it is.
        string skeletonPath = skeleton.Name;
        _set = LocomotionSet.Load(ConfigPath, skeleton, skeletonPath);
        LoadAttackClips(_set.Library, skeleton, skeletonPath);
        LoadPistolClips(_set.Library, skeleton, skeletonPath);
        LoadRifleClips(_set.Library, skeleton, skeletonPath);
        LoadAttackClip(_set.Library, "sit_idle", "res://Assets/Animation/Mesh2Motion/Sitting Idle.glb", skeleton, skeletonPath, loop: true);
        LoadAttackClip(_set.Library, "sleep", "res://Assets/Animation/Mesh2Motion/Sleeping.glb", skeleton, skeletonPath, loop: true);
        // Read after every load so the reload rate can be worked out from the clip's true length;
        // a missing clip falls back to 1 second.
        _pistolReloadLength = ClipLength("pistol_reload");
        _rifleReloadLength = ClipLength("rifle_reload");

        _tree = new AnimationTree
        {
            Name = "AnimationTree",
            CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Physics,
            TreeRoot = BuildRoot(_set, skeleton, skeletonPath),
        };
        // The tree has to be in the scene before the library is added and the playback fetched,
        // since the playback parameter only exists on a live tree.
        modelRoot.AddChild(_tree);
        _tree.AddAnimationLibrary(LibraryName, _set.Library);
        _tree.Active = true;
        // The playback object sits at the state machine's node name plus "playback"; that node is
        // named "loco", the same name as the library.
        _playback = _tree.Get(Loco + "playback").As<AnimationNodeStateMachinePlayback>();
        // If the tree doesn't expose a playback, _playback stays null and _PhysicsProcess returns
        // early on every frame.
        _playback?.Start(GroundState, true);

        // Poses run on the skeleton after the state machine, in the order they're added.
        skeleton.AddChild(new ForearmTwistPose { Name = "ForearmTwistPose", Influence = 1f });
        // The settle out of a state switch blends back to the clip's pose, so the poses below fit
        // feet, arms and hands onto the settled body.
        _inertia = new InertialBlend { Name = "InertialBlend", Influence = 1f };
        skeleton.AddChild(_inertia);
        // Poses that are faded in at runtime start at 0 so nothing pops on the first frame; the
        // ones that are always on start at 1.
        _feetPose = new FootPlacement { Name = "FootPlacement", Influence = 0f, Character = _controller };
        skeleton.AddChild(_feetPose);
        _bodyDynamics = new BodyDynamics { Name = "BodyDynamics", Influence = 0f };
        skeleton.AddChild(_bodyDynamics);
        _carryPose = new TorchCarryPose { Name = "TorchCarryPose", Influence = 0f };
        skeleton.AddChild(_carryPose);
        // The seated turn is in the spine before the aim pitches it and the lean rolls it.
        _seatTwist = new SeatTwistPose { Name = "SeatTwistPose", Influence = 1f };
        skeleton.AddChild(_seatTwist);
        _aimPose = new GunAimPose { Name = "GunAimPose", Influence = 0f, Character = _controller };
        skeleton.AddChild(_aimPose);
        skeleton.AddChild(new LeanPose { Name = "LeanPose", Influence = 1f, Character = _controller });
        // After the pose that holds the item, and before the support hand that follows the gun hand.
        skeleton.AddChild(new HeldItemClearance { Name = "HeldItemClearance", Influence = 1f, Character = _controller });
        _supportPose = new SupportHandPose { Name = "SupportHandPose", Influence = 0f };
        skeleton.AddChild(_supportPose);
        _headPose = new HeadAimPose { Name = "HeadAimPose", Influence = 1f, Character = _controller };
        skeleton.AddChild(_headPose);
        _controlHands = new ControlHandsPose { Name = "ControlHandsPose", Influence = 0f, Character = _controller };
        skeleton.AddChild(_controlHands);
        _lapPose = new LapHandsPose { Name = "LapHandsPose", Influence = 0f };
        skeleton.AddChild(_lapPose);
        _flashPose = new FlashlightPose { Name = "FlashlightPose", Influence = 1f, Character = _controller };
        skeleton.AddChild(_flashPose);
        _glancePose = new GlancePose { Name = "GlancePose", Influence = 1f, Character = _controller };
        skeleton.AddChild(_glancePose);
        _emotePose = new EmotePose { Name = "EmotePose", Influence = 1f, Character = _controller };
        skeleton.AddChild(_emotePose);
        _gripPose = new HandGripPose { Name = "HandGripPose", Influence = 1f };
        skeleton.AddChild(_gripPose);
    }

    /// <summary>
    /// The order matters. The blend is written before the state is resolved, and the gun layer runs
    /// before the grip and flashlight because they read the _gunWeight and support influence it
    /// sets this frame.
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        if (_controller == null || _tree == null || _playback == null) return;
        float dt = (float)delta;
        // Body dynamics is stepped first so the poses that follow see this frame's body motion.
        _bodyDynamics?.Step(_controller, dt);
        UpdateBlend(dt);
        UpdateControlHands(dt);
        string was = _requested;
        UpdateState(dt);
        if (_requested != was) _inertia?.Trigger(HalfLife(was, _requested, _controller.GunRaised));
        UpdateCarryPose(dt);
        UpdateGunLayer(dt);
        UpdateHeadPose(dt);
        UpdateFeet(dt);
        UpdateFlashlight(dt);
        UpdateEmote();
        UpdateGrip(dt);
    }

    /// <summary>The emote's arms, eased in and out over its length.</summary>
    private void UpdateEmote()
    {
        if (_emotePose == null) return;
        var c = _controller;
        _emotePose.Emote = c.EmoteId;
        _emotePose.Time = c.EmoteTime;
        _emotePose.Weight = c.EmoteId == 0 ? 0f : EmotePose.Envelope(c.EmoteTime, Emotes.SecondsOf(c.EmoteId));
    }

    private void UpdateGrip(float dt)
    {
        if (_gripPose == null || _controller == null) return;
        var c = _controller;

        // Grips, each hand: pose and how firmly it's held; the pose relaxes in as the hand closes
        // or lets go so there's no snap. Right hand: controls on a steering station, trigger grip
        // with a firearm, rest when bare-handed in a seat, power grip otherwise.
        bool wheel = c.CurrentSeat != null
            && c.CurrentSeat.Vehicle.HandTargets(c.CurrentSeat, out _, out _);
        bool atControls = c.CurrentSeat != null && !c.CurrentSeat.Standing && !wheel;
        // The cases are checked top to bottom, so dead and piloting override holding a gun. For
        // example, a firearm at _gunWeight 0.7 gives a trigger grip at 0.3, because the aim pose
        // shapes the raised hand.
        var (right, rightFit) = c switch
        {
            _ when c.IsDead => (HandGripPose.Grip.Power, 0f),
            _ when wheel => (HandGripPose.Grip.Controls, 1f),
            _ when c.IsPiloting => (HandGripPose.Grip.Power, 0f),
            _ when c.HoldingFirearm => (HandGripPose.Grip.Trigger, 1f - _gunWeight),
            _ when c.IsBareHanded => atControls ? (HandGripPose.Grip.Rest, 1f) : (HandGripPose.Grip.Power, 0f),
            _ => (HandGripPose.Grip.Power, 1f),
        };
        // Left hand: controls on a steering station or cupped under a two-handed pistol; seated,
        // it rests as far as the support hand isn't holding anything.
        float cuppedFit = PistolCupped(c) ? _gunWeight : 0f;
        // With a cupped pistol at _gunWeight 0.5, the left hand takes the controls grip at weight
        // 0.5.
        var (left, leftFit) = c.IsDead ? (HandGripPose.Grip.Rest, 0f)
            : wheel ? (HandGripPose.Grip.Controls, 1f)
            : cuppedFit > 0f ? (HandGripPose.Grip.Controls, cuppedFit)
            : atControls ? (HandGripPose.Grip.Rest, 1f - (_supportPose?.Influence ?? 0f))
            : (HandGripPose.Grip.Rest, 0f);

        // Full travel takes GripTime: at 60 Hz a step is about 0.139, so a hand closes fully in
        // roughly 7 frames.
        float closeStep = dt / GripTime;
        (_gripPose.RightGrip, _gripPose.Right) = Close(_gripPose.RightGrip, _gripPose.Right, right, rightFit, closeStep);
        (_gripPose.LeftGrip, _gripPose.Left) = Close(_gripPose.LeftGrip, _gripPose.Left, left, leftFit, closeStep);
    }

    /// <summary>Holds a pose through a small weight until the hand gets there, then moves it: the
    /// hand changes shape before it lets go of what it's holding, and closes onto it after.</summary>
    private static (HandGripPose.Grip Grip, float Weight) Close(HandGripPose.Grip current, float weight,
        HandGripPose.Grip wanted, float target, float step)
    {
        // A hand changing grip first opens below the 0.02 threshold, and only then does it switch
        // shape and close, so one grip never morphs straight into another.
        if (current != wanted && weight > 0.02f) return (current, Mathf.MoveToward(weight, 0f, step));
        return (wanted, Mathf.MoveToward(weight, target, step));
    }

    /// <summary>Raises the flashlight arm, tucks it under a raised pistol or onto a long gun's
    /// support hand, and raises the glance.</summary>
    private void UpdateFlashlight(float dt)
    {
        if (_flashPose == null || _controller == null) return;
        var c = _controller;
        // Flashlight raise and tuck both take 0.25 s for full travel; the glance uses 0.18 s.
        float step = dt / 0.25f;
        _flashPose.Raise = Mathf.MoveToward(_flashPose.Raise, c.FlashlightRaised ? 1f : 0f, step);
        bool underPistol = c.HoldingFirearm && !c.HoldingLongGun && !c.IsReloading
            && (c.GunRaised || c.IsFirstPersonVisuals);
        _flashPose.UnderPistol = Mathf.MoveToward(_flashPose.UnderPistol, underPistol ? _gunWeight : 0f, step);
        // On a long gun the light follows the support hand's influence directly, with no easing,
        // so it tracks the regrip across a reload.
        _flashPose.OnLongGun = c.HoldingLongGun ? _supportPose?.Influence ?? 0f : 0f;
        if (_glancePose != null)
            _glancePose.Raise = Mathf.MoveToward(_glancePose.Raise, c.GlanceRaised ? 1f : 0f, dt / 0.18f);
    }

    /// <summary>Foot placement only while standing on the ground, awake and alive.</summary>
    private void UpdateFeet(float dt)
    {
        if (_feetPose == null || _controller == null) return;
        // Air, water and fly media, seats, sleep and death all fade foot placement out over 0.2 s,
        // so the feet don't reach for ground that isn't there.
        bool grounded = _controller.Medium == PlayerController.MovementMedium.Ground
            && !_controller.IsSeated && !_controller.IsSleeping && !_controller.IsDead;
        _feetPose.Influence = Mathf.MoveToward(_feetPose.Influence, grounded ? 1f : 0f, dt * 5f);
    }

    /// <summary>Points the head at the aim point (simulated players) or along the view direction.</summary>
    private void UpdateHeadPose(float dt)
    {
        // This has no null check on _controller; it relies on _PhysicsProcess having already
        // returned when the controller is null.
        if (_headPose == null) return;
        var c = _controller;
        // This is an eye height of 1.6 units above the character's origin, and a point 30 units
        // along the view is used as the look target.
        Vector3 eye = c.GlobalPosition + Vector3.Up * 1.6f;
        _headPose.LookAt = c.Simulated ? c.GetAimPoint(60f, 36289u) : eye + c.ViewDirection * 30f;
        bool resting = c.IsDead || c.IsSleeping;
        // While dead or sleeping the head has no target and its influence fades out over 0.25 s,
        // so it goes limp instead of tracking.
        _headPose.HasTarget = !resting;
        _headPose.Influence = Mathf.MoveToward(_headPose.Influence, resting ? 0f : 1f, dt * 4f);
    }

    /// <summary>
    /// The upper-body gun layer: how far it's raised, pistol or rifle tree, the rifle's low/ready
    /// blend, the aim pose, and the shot and reload one-shots. A reload is played at the rate that
    /// stretches its clip over the time the gun's reload has left.
    /// </summary>
    private void UpdateGunLayer(float dt)
    {
        var c = _controller;
        bool longGun = c.HoldingLongGun;
        bool swimming = c.Medium == PlayerController.MovementMedium.Water;
        bool pushing = c.IsAttacking && c.AttackComboStep == 3;
        // A raised gun, any long gun, or a first-person firearm arms the layer. Swimming, death,
        // sleep, the combo-3 push and piloting all lower it.
        bool armed = (c.GunRaised || longGun || c.IsFirstPersonVisuals && c.HoldingFirearm)
            && !swimming && !c.IsDead && !c.IsSleeping && !pushing && !c.IsPiloting;
        _gunWeight = Mathf.MoveToward(_gunWeight, armed ? 1f : 0f, dt / GunRaiseTime);
        _tree.Set(GunBlendParam, _gunWeight);
        // hold_mix is switched straight to 0 or 1 and not eased: it only chooses the pistol or
        // rifle tree, and _gunWeight does the fading.
        _tree.Set(HoldMixParam, longGun ? 1f : 0f);

        // Unlike armed, this doesn't include long guns, so a rifle that is carried but not raised
        // stays in its low pose.
        bool raised = (c.GunRaised || c.IsFirstPersonVisuals && c.HoldingFirearm) && !c.IsPiloting;
        _rifleReady = Mathf.MoveToward(_rifleReady, raised ? 1f : 0f, dt / RifleRaiseTime);
        _tree.Set(RifleReadyParam, _rifleReady);

        if (_aimPose != null)
        {
            _aimPose.Pitch = c.AimPitch;
            _aimPose.SocketBasis = c.Hold.SocketBasis;
            // A pistol has no low pose, so only the rifle scales the aim by its ready blend.
            float ready = longGun ? _rifleReady : 1f;
            // The aim pose is released during a reload so the reload clip can move the arms.
            float target = raised && !c.IsReloading ? _gunWeight * ready : 0f;
            _aimPose.Influence = Mathf.MoveToward(_aimPose.Influence, target, dt / GunRaiseTime);
        }
        UpdateSupportHand(c, longGun && armed);

        string gunTree = longGun ? RifleTree : PistolTree;
        // The trigger is drawn back through each shot and let back out after it.
        c.ApplyTriggerPull(c.LastShotMsec == 0 ? 0f : TriggerPullAt((Time.GetTicksMsec() - c.LastShotMsec) / 1000f));
        // Shots and reloads are counted on the controller; a change in the counter fires the
        // one-shot exactly once, however many frames pass between updates.
        if (c.ShotIndex != _lastShotIndex)
        {
            _lastShotIndex = c.ShotIndex;
            _tree.Set(gunTree + "shoot/request", (int)AnimationNodeOneShot.OneShotRequest.Fire);
        }
        if (c.ReloadIndex != _lastReloadIndex)
        {
            _lastReloadIndex = c.ReloadIndex;
            // The time is floored at 0.2 s so a nearly finished reload can't ask for a huge play
            // rate; for example, a 2 s clip with 1 s left plays at 2×.
            float duration = Mathf.Max(0.2f, c.ReloadSecondsRemaining);
            float length = longGun ? _rifleReloadLength : _pistolReloadLength;
            _tree.Set(gunTree + "reload_speed/scale", length / duration);
            _tree.Set(gunTree + "reload/request", (int)AnimationNodeOneShot.OneShotRequest.Fire);
            // Returning here skips the fade-out below on the frame a reload begins, in case the
            // controller's flag lags behind the counter.
            return;
        }
        if (!c.IsReloading)
        {
            // A reload that ended early (gun put away, switched) fades out rather than playing on.
            foreach (string tree in new[] { PistolTree, RifleTree })
                if (_tree.Get(tree + "reload/active").AsBool())
                    _tree.Set(tree + "reload/request", (int)AnimationNodeOneShot.OneShotRequest.FadeOut);
        }
    }

    /// <summary>
    /// Where the far hand goes: the held item's support wrist when active, or cupped under a
    /// two-handed pistol. It lets go and regrips across a reload, timed as fractions of the reload.
    /// </summary>
    private void UpdateSupportHand(PlayerController controller, bool active)
    {
        if (_supportPose == null) return;
        float target = 0f;
        // The support wrist is only offered for an armed long gun; otherwise a cupped pistol may
        // supply one, with an identity basis at the cupped wrist position.
        _supportPose.WristInHand = active ? controller.SupportWristInHand : null;
        if (_supportPose.WristInHand == null && PistolCupped(controller)
            && controller.Hold.Cupped?.Wrist is Vector3 wrist)
            _supportPose.WristInHand = new Transform3D(Basis.Identity, wrist);
        if (_supportPose.WristInHand != null)  // the offer
        {
            target = _gunWeight;
            if (controller.IsReloading)
            {
                var h = controller.Hold;
                float p = controller.ReloadProgress;
                // For example, with SupportLetGo 0.2 and SupportRegrip 0.8: progress 0.1 gives
                // half weight, 0.5 gives 0, and 0.9 gives 0.5 again. This assumes SupportLetGo is
                // above 0 and SupportRegrip is below 1.
                target *= p < h.SupportLetGo ? 1f - p / h.SupportLetGo
                    : p < h.SupportRegrip ? 0f : (p - h.SupportRegrip) / (1f - h.SupportRegrip);
            }
        }
        // Clamped because the reload fractions can go outside 0 to 1 if the progress runs past its
        // range.
        _supportPose.Influence = Mathf.Clamp(target, 0f, 1f);
    }

    /// <summary>A pistol held up in both hands: raised (or in first person), not reloading, no
    /// flashlight in the other hand.</summary>
    private static bool PistolCupped(PlayerController controller) =>
        controller.HoldingFirearm && !controller.HoldingLongGun && !controller.IsReloading
        && !controller.FlashlightRaised && !controller.IsDead && !controller.IsPiloting
        && (controller.GunRaised || controller.IsFirstPersonVisuals);
    private void UpdateControlHands(float dt)
    {
        if (_controlHands == null || _controller == null) return;
        bool active = _controller.CurrentSeat is { } seat && seat.Vehicle.HandTargets(seat, out _, out _);
        // The body's turn in its seat goes into the spine, since the model stays pinned to the seat.
        if (_seatTwist != null) _seatTwist.Twist = _controller.BenchTurn;
        _controlHands.Influence = Mathf.MoveToward(_controlHands.Influence, active ? 1f : 0f, dt * 2.5f);
        // Seated without a steering station and without a raised gun, the hands rest in the lap,
        // fitted to the outfit's lap standoff.
        if (_lapPose != null)
        {
            // A raised gun keeps the hands out of the lap even while seated; standing seats are
            // excluded.
            bool seated = !active && _controller.CurrentSeat is { Standing: false } && !_controller.GunRaised;
            // The lap standoff is refitted every seated frame, so an outfit change takes effect
            // while sitting.
            if (seated && _controller.Model is { } model
                && Outfit.For(model) is { } outfit) _lapPose.Fit(outfit.LapStandoff);
            _lapPose.Influence = Mathf.MoveToward(_lapPose.Influence, seated ? 1f : 0f, dt * 2.5f);
        }
    }

    private void UpdateCarryPose(float dt)
    {
        if (_carryPose == null) return;
        // Not during an attack or charge (the torch recedes while the player swings), and not while piloting.
        bool active = _controller.HoldingLight && !_controller.IsAttacking && !_controller.IsCharging
                      && !_controller.IsPiloting;
        float target = active ? 1f : 0f;
        // The carry pose takes CarryRamp to move fully in or out.
        _carryPose.Influence = Mathf.MoveToward(_carryPose.Influence, target, dt / CarryRamp);
    }

    /// <summary>Seconds after a shot at which the trigger is all the way back.</summary>
    private const float TriggerSqueeze = 0.05f;

    /// <summary>Seconds after a shot by which the trigger is back at rest.</summary>
    private const float TriggerRelease = 0.2f;

    /// <summary>
    /// How far the trigger is drawn back, 0 to 1, <paramref name="sinceShot"/> seconds after a shot:
    /// squeezed through in <see cref="TriggerSqueeze"/>, then let back out until <see cref="TriggerRelease"/>.
    /// </summary>
    public static float TriggerPullAt(float sinceShot)
    {
        if (sinceShot <= 0f || sinceShot >= TriggerRelease) return 0f;
        if (sinceShot <= TriggerSqueeze) return sinceShot / TriggerSqueeze;
        return 1f - (sinceShot - TriggerSqueeze) / (TriggerRelease - TriggerSqueeze);
    }

    /// <summary>
    /// Every how many frames a body this far from the camera is posed: every frame close by (inside
    /// 6 m even off screen, inside 30 m on screen), then one frame in every 20 m of distance, and at
    /// least every fourth frame off screen.
    /// </summary>
    public static int PoseStride(float distance, bool onScreen)
    {
        if (distance < 6f || (onScreen && distance < 30f)) return 1;
        int stride = Mathf.Max(1, Mathf.FloorToInt(distance / 20f));
        return onScreen ? stride : Mathf.Max(4, stride * 2);
    }
}
