using System.Collections.Generic;
using Godot;
using Zalteno.Core.Rigging;

namespace Zalteno.Core.Actor;

/// <summary>
/// Drives the player's AnimationTree from PlayerController's movement
/// medium and state. Locomotion states are blend spaces over the
/// controller's (lateral, forward) blend point; the state machine only
/// switches between discrete states (ground, crouch, water, air, attacks),
/// which crossfade over a short transition. A pistol layer is blended
/// over the spine chain on top. The clip set comes from
/// Data/Locomotion.json.
/// </summary>
[GlobalClass]
public partial class PlayerAnimator : Node
{
    [Export] public NodePath ControllerPath { get; set; } = "..";
    [Export] public string ConfigPath { get; set; } = "res://Data/Locomotion.json";

    /// <summary>Crossfade between discrete locomotion states.</summary>
    [Export] public float TransitionTime { get; set; } = 0.15f;

    /// <summary>Seconds of smoothing for the continuous blend position.</summary>
    [Export(PropertyHint.Range, "0,0.5,0.005")] public float BlendSmoothing { get; set; } = 0.06f;

    /// <summary>How long the Land state holds after a landing.</summary>
    [Export] public float LandRecoveryTime { get; set; } = 0.45f;

    /// <summary>How long the Jump state holds after a takeoff.</summary>
    [Export] public float TakeoffTime { get; set; } = 0.4f;

    /// <summary>Seconds before a predicted landing that the land state
    /// is entered.</summary>
    [Export] public float LandLeadTime { get; set; } = 0.25f;

    /// <summary>Seconds over which the torch carry pose eases in or out.</summary>
    private const float CarryRamp = 0.22f;

    private const string LibraryName = "loco";

    private const string GroundState = "Ground";
    private const string CrouchState = "Crouch";

    public const string AttackSlashState = "AttackSlash";
    public const string AttackChopState = "AttackChop";
    public const string AttackChargeState = "AttackCharge";
    private const string JumpState = "JumpStart";
    private const string FallState = "Falling";
    private const string LandState = "Land";
    private const string SwimState = "Swim";

    // Parameter paths for the charged-swing state: while charging, the
    // clip is scaled to a dead stop and seeked to the charge pose time.
    // See BuildChargeTree.
    private const string Loco = "parameters/loco/";
    private const string ChargeScaleParam = Loco + "AttackCharge/scale/scale";
    private const string ChargeSeekParam = Loco + "AttackCharge/seek/seek_request";

    // Sustained hold-aim, outside the state machine: the pistol layer
    // blends over locomotion (filtered to the spine chain) while raised,
    // and the shoot/reload clips play through one-shots in that layer.
    private const string GunBlendParam = "parameters/gun_layer/blend_amount";
    private const string GunShootParam = "parameters/pistol/shoot/request";
    private const string GunReloadParam = "parameters/pistol/reload/request";
    private const string GunReloadScaleParam = "parameters/pistol/reload_speed/scale";

    // Time over which the raised pistol blends in or out.
    private const float GunRaiseTime = 0.14f;
    private PlayerController _controller;
    private AnimationTree _tree;
    private AnimationNodeStateMachinePlayback _playback;

    // States built as 1D blend spaces, which take only the forward
    // component of the blend point; see SetBlendPosition.
    private readonly HashSet<string> _oneDimensional = new();
    private LocomotionSet _set;
    private Vector2 _blend;
    private string _requested = GroundState;
    private float _oneShotRemaining;
    private int _lastAttackIndex = -1;
    private TorchCarryPose _carryPose;
    private GunAimPose _aimPose;
    private HeadAimPose _headPose;
    private float _gunWeight;
    private int _lastShotIndex;
    private int _lastReloadIndex;
    private float _reloadClipLength = 1f;

    /// <summary>
    /// This is the requested state. During a crossfade it may be ahead of what the playback is
    /// showing.
    /// </summary>
    public string CurrentState => _requested;

    public override void _Ready()
    {
        _controller = GetNodeOrNull<PlayerController>(ControllerPath);
        if (_controller == null)
        {
            GD.PrintErr($"PlayerAnimator: no PlayerController at {ControllerPath}");
            // Physics processing is turned off. _PhysicsProcess also guards against the null
            // fields.
            SetPhysicsProcess(false);
            return;
        }

        // The first Skeleton3D anywhere under the controller is taken. Its parent becomes the rig
        // that hosts the tree.
        Skeleton3D skeleton = FindChild<Skeleton3D>(_controller);
        var rig = skeleton?.GetParent() as Node3D;
        if (rig == null)
        {
            GD.PrintErr("PlayerAnimator: no Skeleton3D under the player");
            SetPhysicsProcess(false);
            return;
        }

        // Track paths are "<skeleton name>:<bone>". They resolve because the tree is added under
        // the skeleton's parent, which is the tree's default root.
        string skeletonPath = skeleton.Name;
        _set = LocomotionSet.Load(ConfigPath, skeleton, skeletonPath);
        LoadAttackClips(_set.Library, skeleton, skeletonPath);
        LoadPistolClips(_set.Library, skeleton, skeletonPath);

        // This is read after the pistol clips load. It stays at 1 s when there is no reload clip,
        // so the scale still has a divisor.
        _reloadClipLength = _set.Library.HasAnimation("pistol_reload")
            ? _set.Library.GetAnimation("pistol_reload").Length
            : 1f;

        _tree = new AnimationTree { Name = "AnimationTree" };
        // The tree advances in physics frames, the same frames in which _PhysicsProcess sets its
        // parameters.
        _tree.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Physics;
        // BuildRoot reads _set and the skeleton, so the clips must be loaded first. The charge and
        // pistol parameter paths also rely on the node names chosen there.
        _tree.TreeRoot = BuildRoot(_set, skeleton, skeletonPath);
        rig.AddChild(_tree);
        // Every clip node refers to its animation as "loco/<clip>", so the library has to be
        // registered under LibraryName.
        _tree.AddAnimationLibrary(LibraryName, _set.Library);
        _tree.Active = true;

        // The "loco" segment of this path is the state machine's node name in BuildRoot, which
        // must stay equal to LibraryName. A null playback stops every per-frame update, because
        // _PhysicsProcess returns early.
        _playback = _tree.Get(Loco + "playback").As<AnimationNodeStateMachinePlayback>();
        _playback?.Start(GroundState, true);

        _carryPose = new TorchCarryPose
        {
            Name = nameof(TorchCarryPose),
            Influence = 0f,
        };
        // Carry and aim start at zero influence and ease in. The head pose starts fully on.
        skeleton.AddChild(_carryPose);

        _aimPose = new GunAimPose
        {
            Name = nameof(GunAimPose),
            Influence = 0f,
        };
        skeleton.AddChild(_aimPose);

        _headPose = new HeadAimPose
        {
            Name = nameof(HeadAimPose),
            Influence = 1f,
        };
        skeleton.AddChild(_headPose);
    }

    public override void _PhysicsProcess(double delta)
    {
        if (_controller == null || _tree == null || _playback == null)
        {
            return;
        }

        float dt = (float)delta;
        UpdateBlend(dt);
        UpdateState(dt);
        UpdateCarryPose(dt);
        UpdateGunLayer(dt);
        UpdateHeadPose(dt);
    }

    /// <summary>
    /// Points the head stage at the aim point (or straight along the view
    /// while input is off) and fades it out while the player is dead.
    /// </summary>
    private void UpdateHeadPose(float dt)
    {
        if (_headPose == null)
        {
            return;
        }

        PlayerController c = _controller;

        Vector3 eye = c.GlobalPosition + (Vector3.Up * 1.6f);
        _headPose.LookAt = c.InputEnabled
            ? c.GetAimPoint(60f, 201u)
            : eye + (c.ViewDirection * 30f);
        _headPose.HasTarget = !c.IsDead;
        // At dt·4 per second a full fade takes 0.25 s.
        _headPose.Influence = Mathf.MoveToward(
            _headPose.Influence,
            c.IsDead ? 0f : 1f,
            dt * 4f);
    }

    /// <summary>
    /// Blends the hold-aim pose in while the pistol is raised (underwater
    /// drops it), and fires the shoot/reload clips through the layer's
    /// one-shots when PlayerController signals a new shot or reload.
    /// One-shots only restart on a counter change.
    /// </summary>
    private void UpdateGunLayer(float dt)
    {
        PlayerController c = _controller;
        // A raised gun is lowered underwater even while GunRaised stays true.
        bool raised = c.GunRaised && c.Medium != PlayerController.MovementMedium.Water;

        _gunWeight = Mathf.MoveToward(
            _gunWeight,
            raised ? 1f : 0f,
            dt / GunRaiseTime);
        _tree.Set(GunBlendParam, _gunWeight);

        if (_aimPose != null)
        {
            _aimPose.Pitch = c.AimPitch;
            // During a reload the aim pose drops even while the gun stays raised. Otherwise it
            // follows _gunWeight, so it never leads the layer.
            float aim = c.GunRaised && !c.IsReloading ? _gunWeight : 0f;
            _aimPose.Influence = Mathf.MoveToward(_aimPose.Influence, aim, dt / GunRaiseTime);
        }

        // The shot one-shot fires on any change of the counter, up or down, and only once per
        // change.
        if (c.ShotIndex != _lastShotIndex)
        {
            _lastShotIndex = c.ShotIndex;
            _tree.Set(GunShootParam, (int)AnimationNodeOneShot.OneShotRequest.Fire);
        }

        if (c.ReloadIndex != _lastReloadIndex)
        {
            _lastReloadIndex = c.ReloadIndex;

            // Stretch the clip to the remaining reload duration (floored
            // so a near-zero duration cannot blow up the scale), then fire.
            float reloadSeconds = Mathf.Max(0.2f, c.ReloadSecondsRemaining);
            _tree.Set(GunReloadScaleParam, _reloadClipLength / reloadSeconds);
            _tree.Set(GunReloadParam, (int)AnimationNodeOneShot.OneShotRequest.Fire);
        }
        else if (!c.IsReloading
                 && _tree.Get("parameters/pistol/reload/active").AsBool())
        {
            _tree.Set(GunReloadParam, (int)AnimationNodeOneShot.OneShotRequest.FadeOut);
        }
    }

    /// <summary>
    /// Eases the carry stage in and out with the torch's held state so
    /// picking it up and putting it away glide rather than snap.
    /// </summary>
    private void UpdateCarryPose(float dt)
    {
        if (_carryPose == null)
        {
            return;
        }

        float target = _controller.HoldingLight ? 1f : 0f;
        float step = dt / CarryRamp;
        _carryPose.Influence = Mathf.MoveToward(_carryPose.Influence, target, step);
    }

    /// <summary>
    /// Eases the blend position toward the controller's locomotion blend
    /// point and hands the same value to every locomotion state.
    /// </summary>
    private void UpdateBlend(float dt)
    {
        Vector2 target = _controller.LocomotionBlend;

        // This is frame-rate independent exponential smoothing. With 0.06 s at 60 Hz, each frame
        // moves about 24% of the remaining gap.
        _blend = BlendSmoothing <= 0f
            ? target
            : _blend.Lerp(target, 1f - Mathf.Exp(-dt / BlendSmoothing));

        // Inactive states also get the value, so a state that is entered mid-move starts at the
        // current blend. Attack states have no blend position.
        SetBlendPosition(GroundState);
        SetBlendPosition(CrouchState);
        SetBlendPosition(SwimState);
        SetBlendPosition(JumpState);
        SetBlendPosition(FallState);
        SetBlendPosition(LandState);
    }

    private void SetBlendPosition(string state)
    {
        string path = $"{Loco}{state}/blend_position";
        // _oneDimensional is filled while the tree is built in _Ready. A 1D space takes a float
        // blend position, not a Vector2.
        if (_oneDimensional.Contains(state))
        {
            // 1D spaces see the forward component of the blend point.
            _tree.Set(path, _blend.Y);
        }
        else
        {
            _tree.Set(path, _blend);
        }
    }

    private void UpdateState(float dt)
    {
        _oneShotRemaining = Mathf.Max(0f, _oneShotRemaining - dt);
        UpdateCharge();

        // A new swing is recognised by a change in AttackIndex while attacking. Holding the attack
        // alone does not restart it.
        if (_controller.IsAttacking && _controller.AttackIndex != _lastAttackIndex)
        {
            _lastAttackIndex = _controller.AttackIndex;
            // Combo step 2 records the charge state, starts it from the beginning and returns.
            if (_controller.AttackComboStep == 2)
            {
                _requested = AttackChargeState;
                _playback.Start(AttackChargeState, true);
                return;
            }

            // A pickaxe always chops.
            string attackState = _controller.AttackComboStep == 1 || _controller.HeldItemId == "pickaxe"
                ? AttackChopState
                : AttackSlashState;
            _requested = attackState;
            // Start with reset restarts the clip even when that attack state is already playing.
            // Travel would not replay it.
            _playback.Start(attackState, true);
            // Attacks leave _oneShotRemaining untouched, so the Jump/Land hold is not extended by
            // them.
            return;
        }

        string next = ResolveState();
        // Travel is only requested when the resolved state changes.
        if (next == _requested)
        {
            return;
        }

        _requested = next;
        _playback.Travel(next);
        // The hold time is nonzero only for Jump and Land.
        _oneShotRemaining = OneShotLength(next);
    }

    /// <summary>
    /// Picks the state to play. Branch order below is the priority order.
    /// </summary>
    private string ResolveState()
    {
        PlayerController c = _controller;

        // Water outranks everything, including attacks, so a swing underwater still shows Swim.
        if (c.Medium == PlayerController.MovementMedium.Water)
        {
            return SwimState;
        }

        if (c.IsCharging || (c.IsAttacking && c.AttackComboStep == 2))
        {
            return AttackChargeState;
        }

        if (c.IsAttacking)
        {
            return c.AttackComboStep != 1 && c.HeldItemId != "pickaxe"
                ? AttackSlashState
                : AttackChopState;
        }

        if (c.IsTakingOff || c.JumpedThisFrame)
        {
            return JumpState;
        }

        // The land state is entered up to LandLeadTime before touchdown, so the clip is already
        // playing on contact.
        if (c.LandedThisFrame || c.TimeToLand <= LandLeadTime)
        {
            return LandState;
        }

        // This keeps Jump or Land playing until its hold runs out. A new takeoff or landing above
        // still takes priority.
        bool inLandRecovery = _oneShotRemaining > 0f
            && (_requested == JumpState || _requested == LandState);

        if (inLandRecovery && c.Medium != PlayerController.MovementMedium.Water)
        {
            return _requested;
        }

        switch (c.Medium)
        {
            case PlayerController.MovementMedium.Air:
            case PlayerController.MovementMedium.Fly:
                return FallState;

            // This covers every medium other than Air and Fly. Water has already returned above.
            default:
                return c.IsCrouching ? CrouchState : GroundState;
        }
    }

    /// <summary>
    /// How long to let the Jump/Land state play before handing back,
    /// capped at the clip's own length.
    /// </summary>
    private float OneShotLength(string state)
    {
        // Without a clip set there is no hold, and Jump/Land give way on the next frame.
        if (_set == null)
        {
            return 0f;
        }

        LocomotionSet.Clip clip = state switch
        {
            JumpState => _set.Find("air_takeoff", "idle"),
            LandState => _set.Find("air_landing", "idle"),
            _ => null,
        };
        if (clip == null)
        {
            return 0f;
        }

        float seconds = state == LandState ? LandRecoveryTime : TakeoffTime;
        // For example, a 0.3 s landing clip holds 0.3 s, and a 0.8 s clip holds LandRecoveryTime
        // (0.45 s).
        return Mathf.Min(clip.Length, seconds);
    }

    private AnimationNodeBlendTree BuildRoot(
        LocomotionSet set,
        Skeleton3D skeleton,
        string skeletonPath)
    {
        var tree = new AnimationNodeBlendTree();
        // The names "loco", "pistol" and "gun_layer" make up the parameter paths used by the
        // constants above.
        tree.AddNode(LibraryName, BuildStateMachine(set), new Vector2(-400f, 0f));
        tree.AddNode("pistol", BuildPistolTree(), new Vector2(-400f, 200f));

        // Hold-aim layering: the locomotion layer drives the body; the
        // spine and every bone under it comes from the pistol layer
        // wherever the gun fades in.
        const string spineBone = "Spine";
        // With the filter on, only the filtered bones take input 1 (the pistol). All other bones
        // pass input 0 (locomotion) through.
        var blend = new AnimationNodeBlend2 { FilterEnabled = true };
        int spine = skeleton.FindBone(spineBone);
        for (int bone = 0; bone < skeleton.GetBoneCount(); bone++)
        {
            // If there is no "Spine" bone, no path is enabled and the pistol layer moves nothing.
            if (spine < 0 || !DescendsFrom(skeleton, bone, spine))
            {
                continue;
            }

            blend.SetFilterPath(skeletonPath + ":" + skeleton.GetBoneName(bone), true);
        }

        tree.AddNode("gun_layer", blend, new Vector2(-100f, 0f));
        tree.ConnectNode("gun_layer", 0, LibraryName);
        tree.ConnectNode("gun_layer", 1, "pistol");
        tree.ConnectNode("output", 0, "gun_layer");

        return tree;
    }

    private static bool DescendsFrom(Skeleton3D skeleton, int bone, int ancestor)
    {
        // The walk climbs parents until it reaches -1. It includes the bone itself, so Spine is
        // filtered too.
        for (int walk = bone; walk >= 0; walk = skeleton.GetBoneParent(walk))
        {
            if (walk == ancestor)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The pistol layer: a one-shot for the shoot clip over an always-on
    /// aim clip, then a one-shot for the reload clip on top. The reload
    /// runs through a TimeScale first, so the clip can be stretched to
    /// the reload duration at request time without changing the clip.
    /// </summary>
    private static AnimationNodeBlendTree BuildPistolTree()
    {
        var tree = new AnimationNodeBlendTree();
        tree.AddNode("aim", new AnimationNodeAnimation { Animation = LibraryName + "/pistol_aim" },
            new Vector2(-600f, 0f));
        tree.AddNode("shot_clip", new AnimationNodeAnimation { Animation = LibraryName + "/pistol_shoot" },
            new Vector2(-600f, 150f));
        tree.AddNode("reload_clip", new AnimationNodeAnimation { Animation = LibraryName + "/pistol_reload" },
            new Vector2(-600f, 300f));
        // This node's name gives GunReloadScaleParam. The scale is set each time a reload fires.
        tree.AddNode("reload_speed", new AnimationNodeTimeScale(), new Vector2(-400f, 300f));
        tree.AddNode("shoot", new AnimationNodeOneShot
        {
            FadeInTime = 0.02f,
            FadeOutTime = 0.12f,
        }, new Vector2(-300f, 0f));
        tree.AddNode("reload", new AnimationNodeOneShot
        {
            FadeInTime = 0.12f,
            FadeOutTime = 0.18f,
        }, new Vector2(-100f, 0f));

        tree.ConnectNode("reload_speed", 0, "reload_clip");
        tree.ConnectNode("shoot", 0, "aim");
        tree.ConnectNode("shoot", 1, "shot_clip");
        // The reload sits above the shoot one-shot, so it covers a shot fired during a reload.
        tree.ConnectNode("reload", 0, "shoot");
        tree.ConnectNode("reload", 1, "reload_speed");
        tree.ConnectNode("output", 0, "reload");

        return tree;
    }

    /// <summary>
    /// One node per discrete state, with a transition between every pair
    /// so the StateMachinePlayback can <c>Travel</c> between any of them.
    /// </summary>
    private AnimationNodeStateMachine BuildStateMachine(LocomotionSet set)
    {
        var machine = new AnimationNodeStateMachine();

        machine.AddNode(GroundState, BuildBlend(set, "ground", GroundState), new Vector2(0f, 0f));
        machine.AddNode(CrouchState, BuildBlend(set, "crouch", CrouchState), new Vector2(0f, 160f));
        machine.AddNode(SwimState, BuildBlend(set, "water", SwimState), new Vector2(-260f, 0f));
        machine.AddNode(JumpState, BuildBlend(set, "air_takeoff", JumpState), new Vector2(260f, -80f));
        machine.AddNode(FallState, BuildBlend(set, "air_falling", FallState), new Vector2(400f, 0f));
        machine.AddNode(LandState, BuildBlend(set, "air_landing", LandState), new Vector2(260f, 80f));
        machine.AddNode(AttackSlashState, new AnimationNodeAnimation { Animation = LibraryName + "/attack_slash" },
            new Vector2(-150f, -120f));
        machine.AddNode(AttackChopState, new AnimationNodeAnimation { Animation = LibraryName + "/attack_chop" },
            new Vector2(0f, -120f));
        machine.AddNode(AttackChargeState, BuildChargeTree(),
            new Vector2(150f, -120f));

        // Every ordered pair of the nine states is linked, giving 72 transitions. A state added
        // here needs its node added above as well.
        string[] states = [
            GroundState, CrouchState, JumpState, FallState, LandState,
            SwimState, AttackSlashState, AttackChopState, AttackChargeState
        ];
        foreach (string from in states)
        {
            foreach (string to in states)
            {
                if (from != to)
                {
                    Link(machine, from, to);
                }
            }
        }

        return machine;
    }

    /// <summary>
    /// The charged swing: the heavy clip runs through a time-scale node
    /// and a seek node, so while charging UpdateCharge can stop it dead
    /// and hold it at the controller's charge pose time.
    /// </summary>
    private static AnimationNodeBlendTree BuildChargeTree()
    {
        var tree = new AnimationNodeBlendTree();
        tree.AddNode("clip", new AnimationNodeAnimation { Animation = LibraryName + "/attack_heavy" },
            new Vector2(-400f, 0f));
        tree.AddNode("scale", new AnimationNodeTimeScale(), new Vector2(-200f, 0f));
        tree.AddNode("seek", new AnimationNodeTimeSeek(), new Vector2(0f, 0f));

        tree.ConnectNode("scale", 0, "clip");
        tree.ConnectNode("seek", 0, "scale");
        tree.ConnectNode("output", 0, "seek");

        return tree;
    }

    private void UpdateCharge()
    {
        PlayerController c = _controller;
        if (c.IsCharging)
        {
            // Dead stop for the winding swing, held at the charge pose.
            _tree.Set(ChargeScaleParam, 0f);
            _tree.Set(ChargeSeekParam, c.ChargePoseTime);
        }
        else
        {
            _tree.Set(ChargeScaleParam, 1f);
        }
    }

    /// <summary>
    /// Adds a transition between two states. Swings fade in faster than
    /// ordinary locomotion changes, the charge state a little slower, and
    /// leaving an attack state takes a longer follow-through fade.
    /// </summary>
    private void Link(
        AnimationNodeStateMachine machine,
        string from,
        string to)
    {
        float fadeSeconds = TransitionTime;
        // The destination is checked first, so slash to chop uses the fast 0.08 s fade, not the
        // follow-through fade.
        if (to is AttackSlashState or AttackChopState)
        {
            fadeSeconds = 0.08f;
        }
        else if (to == AttackChargeState)
        {
            fadeSeconds = 0.12f;
        }
        else if (from is AttackSlashState or AttackChopState or AttackChargeState)
        {
            fadeSeconds = 0.2f;
        }

        machine.AddTransition(from, to, new AnimationNodeStateMachineTransition
        {
            XfadeTime = fadeSeconds,
            SwitchMode = AnimationNodeStateMachineTransition.SwitchModeEnum.Immediate,
            AdvanceMode = AnimationNodeStateMachineTransition.AdvanceModeEnum.Enabled,
        });
    }

    private AnimationRootNode BuildBlend(
        LocomotionSet set,
        string state,
        string stateNode)
    {
        IReadOnlyList<LocomotionSet.Clip> clips = set.Get(state);
        // A state with no clips becomes an empty animation node, so it poses nothing rather than
        // failing the build.
        if (clips.Count == 0)
        {
            GD.PrintErr($"PlayerAnimator: no clips for state '{state}'");
            return new AnimationNodeAnimation();
        }

        if (clips.Count == 1)
        {
            return Animation(clips[0]);
        }

        // Three or more clips use a 2D space, which needs at least three points to triangulate.
        // Exactly two clips fall through to 1D.
        if (clips.Count >= 3)
        {
            return BuildBlendSpace2D(clips);
        }

        return BuildBlendSpace1D(clips, stateNode);
    }

    /// <summary>
    /// Two-clip states, along the forward axis.
    /// </summary>
    private AnimationNodeBlendSpace1D BuildBlendSpace1D(
        IReadOnlyList<LocomotionSet.Clip> clips,
        string stateNode)
    {
        // Registering the node here is what makes SetBlendPosition send it a float.
        _oneDimensional.Add(stateNode);
        var space = new AnimationNodeBlendSpace1D
        {
            SyncMode = AnimationNodeBlendSpace1D.SyncModeEnum.DiscreteCarry,
        };
        // Starting at 0 keeps 0 inside the span. For points 0 and 1 the space becomes -0.25..1.25.
        float min = 0f;
        float max = 0f;
        foreach (LocomotionSet.Clip clip in clips)
        {
            space.AddBlendPoint(Animation(clip), clip.Point.Y, name: clip.Name);
            min = Mathf.Min(min, clip.Point.Y);
            max = Mathf.Max(max, clip.Point.Y);
        }

        // Space past the extreme points so the controller's occasional
        // out-of-span values stay inside the space instead of clamping
        // to the outermost clip.
        space.MinSpace = min - 0.25f;
        space.MaxSpace = max + 0.25f;
        return space;
    }

    /// <summary>
    /// The multi-directional locomotion states: directional clips over a
    /// (lateral, forward) plane. Interpolated blending keeps adjacent
    /// clips crossfading in both axes.
    /// </summary>
    private static AnimationNodeBlendSpace2D BuildBlendSpace2D(
        IReadOnlyList<LocomotionSet.Clip> clips)
    {
        var space = new AnimationNodeBlendSpace2D
        {
            SyncMode = AnimationNodeBlendSpace2D.SyncModeEnum.DiscreteCarry,
            BlendMode = AnimationNodeBlendSpace2D.BlendModeEnum.Interpolated,
        };

        // Starting at ±1 gives a span of at least -1..1. Points inside it give a space of
        // -1.5..1.5.
        Vector2 min = new Vector2(-1f, -1f);
        Vector2 max = new Vector2(1f, 1f);
        foreach (LocomotionSet.Clip clip in clips)
        {
            space.AddBlendPoint(Animation(clip), clip.Point, name: clip.Name);
            min = new Vector2(Mathf.Min(min.X, clip.Point.X), Mathf.Min(min.Y, clip.Point.Y));
            max = new Vector2(Mathf.Max(max.X, clip.Point.X), Mathf.Max(max.Y, clip.Point.Y));
        }

        // Half a unit beyond each extreme, so momentarily out-of-range
        // values still interpolate rather than clamp at a boundary clip.
        space.MinSpace = min - (Vector2.One * 0.5f);
        space.MaxSpace = max + (Vector2.One * 0.5f);

        return space;
    }

    private static AnimationNodeAnimation Animation(
        LocomotionSet.Clip clip)
    {
        return new AnimationNodeAnimation { Animation = LibraryName + "/" + clip.Name };
    }

    /// <summary>
    /// This is a depth-first search that includes the root. It returns the first match in child
    /// order, or null.
    /// </summary>
    private static T FindChild<T>(Node root) where T : Node
    {
        if (root is T match)
        {
            return match;
        }

        foreach (Node child in root.GetChildren())
        {
            T found = FindChild<T>(child);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Pulls the attack clips from their source scenes, retargeted onto
    /// the player's skeleton. Entries that already exist in the set's
    /// library are left alone.
    /// </summary>
    private static void LoadAttackClips(AnimationLibrary library, Skeleton3D skeleton, string skeletonPath)
    {
        LoadAttackClip(
            library,
            "attack_slash",
            "res://Assets/Mesh2Motion/Sword Regular A.glb",
            skeleton,
            skeletonPath);
        LoadAttackClip(
            library,
            "attack_chop",
            "res://Assets/Mesh2Motion/Chop Tree.glb",
            skeleton,
            skeletonPath);
        // The heavy swing reuses the chop scene, looped, so the charge state can hold it.
        LoadAttackClip(
            library,
            "attack_heavy",
            "res://Assets/Mesh2Motion/Chop Tree.glb",
            skeleton,
            skeletonPath,
            loop: true);
    }

    private static void LoadPistolClips(AnimationLibrary library, Skeleton3D skeleton, string skeletonPath)
    {
        LoadAttackClip(library, "pistol_aim",
            "res://Assets/Mesh2Motion/Pistol Idle.glb", skeleton, skeletonPath, loop: true);
        LoadAttackClip(library, "pistol_shoot",
            "res://Assets/Mesh2Motion/Pistol Shoot.glb", skeleton, skeletonPath);
        LoadAttackClip(library, "pistol_reload",
            "res://Assets/Mesh2Motion/Pistol Reload.glb", skeleton, skeletonPath);
    }

    private static void LoadAttackClip(AnimationLibrary library, string animName, string scenePath,
        Skeleton3D skeleton, string skeletonPath, bool loop = false)
    {
        // An existing entry wins, so a clip of the same name from Locomotion.json is never
        // replaced.
        if (library.HasAnimation(animName))
        {
            return;
        }

        if (!ResourceLoader.Exists(scenePath))
        {
            GD.PrintErr($"PlayerAnimator: missing attack clip scene {scenePath}");
            return;
        }

        if (ResourceLoader.Load<PackedScene>(scenePath, cacheMode: ResourceLoader.CacheMode.Reuse) is not { } scene)
        {
            return;
        }

        Node instance = scene.Instantiate();
        AnimationPlayer player = FindChild<AnimationPlayer>(instance);
        // Only the scene's first animation is used.
        string[] clips = player?.GetAnimationList() ?? System.Array.Empty<string>();
        if (player != null && clips.Length > 0)
        {
            Animation source = player.GetAnimation(clips[0]);
            // The copy is the one that gets edited, so the scene resource shared through the cache
            // stays unchanged. If Duplicate yields no Animation, the source is edited in place.
            Animation imported = source.Duplicate() as Animation ?? source;
            imported.LoopMode = loop ? Godot.Animation.LoopModeEnum.Linear : Godot.Animation.LoopModeEnum.None;
            var adapted = new List<string>();
            HumanoidClip.Retarget(imported, skeleton, skeletonPath, adapted);
            library.AddAnimation(animName, imported);
        }

        // The instance only served to reach its AnimationPlayer. The copied clip stays in the
        // library.
        instance.QueueFree();
    }
}
