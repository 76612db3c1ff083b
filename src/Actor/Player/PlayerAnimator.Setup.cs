using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Godot;
using Zalteno.Core.Actor.Rigging;

namespace Zalteno.Core.Actor.Player;

/// <summary>
/// Construction of the state machine, blend spaces and attack one-shots at
/// <see cref="_Ready"/>, since the editor can't author these into a .tscn the
/// way it does the locomotion library.</summary>
public partial class PlayerAnimator
{
    private AnimationNodeBlendTree BuildRoot(LocomotionSet set, Skeleton3D skeleton, string skeletonPath)
    {
        var root = new AnimationNodeBlendTree();
        // The state machine's node name is the same as the library name; the "parameters/loco/"
        // paths depend on that.
        root.AddNode(LibraryName, BuildStateMachine(set), new Vector2(-400f, 0f));
        // The gun layer: a pistol tree and a rifle tree, and hold_mix picks which one shows.
        root.AddNode("pistol", BuildGunTree("pistol_aim", "pistol_shoot", "pistol_reload"), new Vector2(-600f, 200f));
        // Only the rifle tree gets the low/ready blend that RifleReadyParam drives.
        root.AddNode("rifle", BuildGunTree("rifle_aim", "rifle_shoot", "rifle_reload", "rifle_low"), new Vector2(-600f, 400f));
        root.AddNode("hold_mix", new AnimationNodeBlend2(), new Vector2(-300f, 250f));
        root.ConnectNode("hold_mix", 0, "pistol");
        root.ConnectNode("hold_mix", 1, "rifle");
        // The layer covers the spine and up (DescendsFrom). A blend2 in filter mode passes its
        // input-0 path untouched and blends only the filtered bones toward input 1.
        var gunLayer = new AnimationNodeBlend2 { FilterEnabled = true };
        // If there is no "Spine" bone the filter stays empty, and the gun layer changes no bones.
        int spineBone = skeleton.FindBone("Spine");
        for (int b = 0; b < skeleton.GetBoneCount(); b++)
            if (spineBone >= 0 && DescendsFrom(skeleton, b, spineBone))
                gunLayer.SetFilterPath(new NodePath(skeletonPath + ":" + skeleton.GetBoneName(b)), true);
        root.AddNode("gun_layer", gunLayer, new Vector2(-100f, 0f));
        root.ConnectNode("gun_layer", 0, LibraryName);
        root.ConnectNode("gun_layer", 1, "hold_mix");
        root.ConnectNode("output", 0, "gun_layer");
        return root;
    }
    private static bool DescendsFrom(Skeleton3D skeleton, int bone, int ancestor)
    {
        for (int b = bone; b >= 0; b = skeleton.GetBoneParent(b))
            if (b == ancestor) return true;
        return false;
    }
    /// <summary>
    /// One gun's upper-body tree: the aim pose (for a long gun, a low/ready blend), a shot one-shot
    /// over it, and a time-scaled reload one-shot over both.
    /// </summary>
    private static AnimationNodeBlendTree BuildGunTree(string aim, string shoot, string reload, string low = null)
    {
        var tree = new AnimationNodeBlendTree();
        tree.AddNode("aim", new AnimationNodeAnimation { Animation = LibraryName + "/" + aim }, new Vector2(-600f, 0f));
        tree.AddNode("shot_clip", new AnimationNodeAnimation { Animation = LibraryName + "/" + shoot }, new Vector2(-600f, 150f));
        tree.AddNode("reload_clip", new AnimationNodeAnimation { Animation = LibraryName + "/" + reload }, new Vector2(-600f, 300f));
        tree.AddNode("reload_speed", new AnimationNodeTimeScale(), new Vector2(-400f, 300f));
        tree.AddNode("shoot", new AnimationNodeOneShot { FadeInTime = 0.02f, FadeOutTime = 0.12f }, new Vector2(-300f, 0f));
        tree.AddNode("reload", new AnimationNodeOneShot { FadeInTime = 0.12f, FadeOutTime = 0.18f }, new Vector2(-100f, 0f));
        // Without a low clip, the shot plays over the aim directly.
        string under = aim;
        if (low != null)   // raised or low
        {
            tree.AddNode("low", new AnimationNodeAnimation { Animation = LibraryName + "/" + low }, new Vector2(-600f, -150f));
            tree.AddNode("ready", new AnimationNodeBlend2(), new Vector2(-450f, -50f));
            tree.ConnectNode("ready", 0, "low");
            tree.ConnectNode("ready", 1, "aim");
            under = "ready";
        }
        tree.ConnectNode("reload_speed", 0, "reload_clip");
        tree.ConnectNode("shoot", 0, under);
        tree.ConnectNode("shoot", 1, "shot_clip");
        // The reload one-shot sits outside the shot one-shot, so while it plays the reload covers
        // any shot.
        tree.ConnectNode("reload", 0, "shoot");
        tree.ConnectNode("reload", 1, "reload_speed");
        tree.ConnectNode("output", 0, "reload");
        return tree;
    }
    private AnimationNodeStateMachine BuildStateMachine(LocomotionSet set)
    {
        var machine = new AnimationNodeStateMachine();
        machine.AddNode(GroundState, BuildBlend(set, "ground", GroundState), new Vector2(0f, 0f));
        machine.AddNode(CrouchState, BuildBlend(set, "crouch", CrouchState), new Vector2(0f, 160f));
        machine.AddNode(SwimState, BuildBlend(set, "water", SwimState), new Vector2(-260f, 0f));
        machine.AddNode(JumpState, BuildBlend(set, "air_takeoff", JumpState), new Vector2(260f, -80f));
        machine.AddNode(FallState, BuildBlend(set, "air_falling", FallState), new Vector2(400f, 0f));
        machine.AddNode(LandState, BuildBlend(set, "air_landing", LandState), new Vector2(260f, 80f));
        // The attacks, each its own state; the charge is a time-controlled tree.
        machine.AddNode(AttackSlashState, new AnimationNodeAnimation { Animation = LibraryName + "/attack_slash" }, new Vector2(-150f, -120f));
        machine.AddNode(AttackChopState, new AnimationNodeAnimation { Animation = LibraryName + "/attack_chop" }, new Vector2(0f, -120f));
        machine.AddNode(AttackChargeState, BuildChargeTree(), new Vector2(150f, -120f));
        machine.AddNode(AttackPunchJabState, new AnimationNodeAnimation { Animation = LibraryName + "/punch_jab" }, new Vector2(-150f, -200f));
        machine.AddNode(AttackPunchCrossState, new AnimationNodeAnimation { Animation = LibraryName + "/punch_cross" }, new Vector2(0f, -200f));
        machine.AddNode(AttackPunchHookState, new AnimationNodeAnimation { Animation = LibraryName + "/punch_hook" }, new Vector2(150f, -200f));
        machine.AddNode(AttackPushState, new AnimationNodeAnimation { Animation = LibraryName + "/push" }, new Vector2(300f, -200f));
        machine.AddNode(AttackSpearThrustState, new AnimationNodeAnimation { Animation = LibraryName + "/attack_spear_thrust" }, new Vector2(-150f, -280f));
        machine.AddNode(AttackBackhandState, new AnimationNodeAnimation { Animation = LibraryName + "/attack_backhand" }, new Vector2(0f, -280f));
        machine.AddNode(AttackHeavySmashState, new AnimationNodeAnimation { Animation = LibraryName + "/attack_heavy_smash" }, new Vector2(150f, -280f));
        machine.AddNode(AttackCleaveState, new AnimationNodeAnimation { Animation = LibraryName + "/attack_cleave" }, new Vector2(300f, -280f));
        // The rest states: the sitting and sleeping loops.
        machine.AddNode(SeatedState, new AnimationNodeAnimation { Animation = LibraryName + "/sit_idle" }, new Vector2(-260f, 160f));
        machine.AddNode(SleepingState, new AnimationNodeAnimation { Animation = LibraryName + "/sleep" }, new Vector2(-400f, 160f));

        string[] states = { GroundState, CrouchState, JumpState, FallState, LandState, SwimState, AttackSlashState, AttackChopState, AttackChargeState, AttackPunchJabState, AttackPunchCrossState, AttackPunchHookState, AttackPushState, AttackSpearThrustState, AttackBackhandState, AttackHeavySmashState, AttackCleaveState, SeatedState, SleepingState };
        // Every state links to every other one, so Travel and Start can reach any state directly;
        // adding a state means adding it to this list too.
        foreach (string from in states)
            foreach (string to in states)
                if (from != to) Link(machine, from, to);
        return machine;
    }
    /// <summary>
    /// The two-handed charge through a time control: while charging, scale 0 holds the clip and
    /// the seek places it at the controller's charge pose time; released, scale 1 plays it on into
    /// the swing.
    /// </summary>
    private static AnimationNodeBlendTree BuildChargeTree()
    {
        var tree = new AnimationNodeBlendTree();
        tree.AddNode("clip", new AnimationNodeAnimation { Animation = LibraryName + "/attack_heavy" }, new Vector2(-400f, 0f));
        tree.AddNode("scale", new AnimationNodeTimeScale(), new Vector2(-200f, 0f));
        // The seek sits last so a seek request places the clip's playhead after the time scale;
        // with scale 0 the clip stays frozen at that pose.
        tree.AddNode("seek", new AnimationNodeTimeSeek(), new Vector2(0f, 0f));
        tree.ConnectNode("scale", 0, "clip");
        tree.ConnectNode("seek", 0, "scale");
        tree.ConnectNode("output", 0, "seek");
        return tree;
    }
    private void UpdateCharge()
    {
        var c = _controller;
        if (c.IsCharging)
        {
            // The seek is requested every charging frame so the pose follows ChargePoseTime while
            // the time scale is 0.
            _tree.Set(ChargeScaleParam, 0f);
            _tree.Set(ChargeSeekParam, c.ChargePoseTime);
        }
        else
        {
            _tree.Set(ChargeScaleParam, 1f);
        }
    }

    private void Link(AnimationNodeStateMachine machine, string from, string to)
    {
        float xfade = TransitionTime;
        // Swings fade in quickly so they read without delay. Leaving any attack uses the 0.2 s
        // RifleRaiseTime so the recovery is softer.
        if (to == AttackSlashState || to == AttackChopState || to == AttackPunchJabState || to == AttackPunchCrossState || to == AttackPunchHookState || IsStyleSwing(to)) xfade = 0.08f;
        else if (to == AttackPushState) xfade = 0.1f;
        else if (to == AttackChargeState) xfade = 0.12f;
        else if (from == AttackSlashState || from == AttackChopState || from == AttackPushState || from == AttackChargeState || from == AttackPunchJabState || from == AttackPunchCrossState || from == AttackPunchHookState || IsStyleSwing(from)) xfade = RifleRaiseTime;
        machine.AddTransition(from, to, new AnimationNodeStateMachineTransition
        {
            XfadeTime = xfade,
            SwitchMode = AnimationNodeStateMachineTransition.SwitchModeEnum.Immediate,
            AdvanceMode = AnimationNodeStateMachineTransition.AdvanceModeEnum.Enabled,
        });
    }
    /// <summary>The swings only a weapon style plays (see <see cref="ResolveMeleeAttackState"/>).</summary>
    private static bool IsStyleSwing(string state)
        => state is AttackSpearThrustState or AttackBackhandState or AttackHeavySmashState or AttackCleaveState;

    /// <summary>
    /// A state's tree. One clip is just a static animation; two get a 1-D blend; three or more get
    /// a true 2-D blend, made by <see cref="BuildBlendSpace2D"/>.
    /// </summary>
    private Godot.AnimationRootNode BuildBlend(LocomotionSet set, string state, string stateNode)
    {
        var clips = set.Get(state);
        if (clips.Count == 0)
        {
            GD.PrintErr("PlayerAnimator: no clips for state '" + state + "'");
            // A state with no clips becomes an empty animation node, so the machine still builds;
            // an error is logged.
            return new Godot.AnimationNodeAnimation();
        }
        if (clips.Count == 1) return Animation(clips[0]);
        // Exactly two clips make a 1-D blend.
        if (clips.Count < 3) return BuildBlendSpace1D(clips, stateNode);
        return BuildBlendSpace2D(clips);
    }

    /// <summary>
    /// A 1-D blend—two intensities of the same motion, placed by each clip's <c>Point.Y</c>, which
    /// makes the blend position a dial for <i>how fast</i> movement reads as, independent of how
    /// fast the character actually goes (that's the capsule's job).
    /// </summary>
    private AnimationNodeBlendSpace1D BuildBlendSpace1D(IReadOnlyList<LocomotionSet.Clip> clips, string stateNode)
    {
        // Registering the state name here is what makes SetBlendPosition write a float rather than
        // a Vector2.
        _oneDimensional.Add(stateNode);
        var blend = new AnimationNodeBlendSpace1D
        {
            Sync = true,
        };
        // The range starts at 0 so it always covers 0; for points 0.5 and 1 the space runs from
        // -0.25 to 1.25.
        float low = 0f, high = 0f;
        foreach (var clip in clips)
        {
            blend.AddBlendPoint(Animation(clip), clip.Point.Y);
            low = Mathf.Min(low, clip.Point.Y);
            high = Mathf.Max(high, clip.Point.Y);
        }

        // A little headroom past each blend point, so the character is never sitting right at an
        // end.
        blend.MinSpace = low - 0.25f;
        blend.MaxSpace = high + 0.25f;
        return blend;
    }

    /// <summary>
    /// A 2-D blend over three or more clips, each placed at its <see cref="LocomotionSet.Clip.Point"/>.
    /// </summary>
    private static AnimationNodeBlendSpace2D BuildBlendSpace2D(IReadOnlyList<LocomotionSet.Clip> clips)
    {
        var blend = new AnimationNodeBlendSpace2D
        {
            Sync = true,
            BlendMode = AnimationNodeBlendSpace2D.BlendModeEnum.Interpolated,
        };

        // The range is always at least -1 to 1 on each axis, plus 0.5 margin; a point at (2, 0)
        // gives a maximum of (2.5, 1.5).
        var low = new Vector2(-1f, -1f);
        var high = new Vector2(1f, 1f);
        foreach (var clip in clips)
        {
            blend.AddBlendPoint(Animation(clip), clip.Point);
            low = new Vector2(Mathf.Min(low.X, clip.Point.X), Mathf.Min(low.Y, clip.Point.Y));
            high = new Vector2(Mathf.Max(high.X, clip.Point.X), Mathf.Max(high.Y, clip.Point.Y));
        }

        blend.MinSpace = low - Vector2.One * 0.5f;
        blend.MaxSpace = high + Vector2.One * 0.5f;
        return blend;
    }

    private static AnimationNodeAnimation Animation(LocomotionSet.Clip clip) =>
        new AnimationNodeAnimation { Animation = LibraryName + "/" + clip.Name };

    /// <summary>
    /// Finds the skeleton and model root as children of the player rather than at fixed paths, so this
    /// doesn't care how deep the model import lands or what it happens to be named.
    /// </summary>
    private static T FindChild<T>(Node root) where T : Node
    {
        // The search goes depth first and includes the root itself, so a player node that is
        // itself of type T is returned.
        if (root is T match) return match;
        foreach (var child in root.GetChildren())
        {
            if (FindChild<T>(child) is { } found) return found;
        }

        return null;
    }

    /// <summary>
    /// Loads the attack clips once, retargeting each from its Mesh2Motion skeleton onto the player's by bone name.
    /// </summary>
    private static void LoadAttackClips(
        AnimationLibrary library, Skeleton3D skeleton, string skeletonPath)
    {
        LoadAttackClip(library, "attack_slash", "res://Assets/Animation/Mesh2Motion/Sword Regular A.glb", skeleton, skeletonPath);
        LoadAttackClip(library, "attack_chop", "res://Assets/Animation/Mesh2Motion/Chop Tree.glb", skeleton, skeletonPath);
        // Same file as attack_chop but looped under another name, so the charge can hold and scrub
        // it without changing the one-shot chop.
        LoadAttackClip(library, "attack_heavy", "res://Assets/Animation/Mesh2Motion/Chop Tree.glb", skeleton, skeletonPath, loop: true);
        LoadAttackClip(library, "punch_jab", "res://Assets/Animation/Mesh2Motion/Punch Jab.glb", skeleton, skeletonPath);
        LoadAttackClip(library, "punch_cross", "res://Assets/Animation/Mesh2Motion/Punch Cross.glb", skeleton, skeletonPath);
        LoadAttackClip(library, "punch_hook", "res://Assets/Animation/Mesh2Motion/Melee Hook.glb", skeleton, skeletonPath);
        LoadAttackClip(library, "push", "res://Assets/Animation/Mesh2Motion/Push.glb", skeleton, skeletonPath);
        // The weapon styles' own swings.
        LoadAttackClip(library, "attack_spear_thrust", "res://Assets/Animation/Mesh2Motion/Spear Thrust.glb", skeleton, skeletonPath);
        LoadAttackClip(library, "attack_heavy_smash", "res://Assets/Animation/Mesh2Motion/Heavy Smash.glb", skeleton, skeletonPath);
        LoadAttackClip(library, "attack_backhand", "res://Assets/Animation/Mesh2Motion/Sword Regular B.glb", skeleton, skeletonPath);
        LoadAttackClip(library, "attack_cleave", "res://Assets/Animation/Mesh2Motion/Sword Regular C.glb", skeleton, skeletonPath);
    }

    /// <summary>Loads the pistol aim, shot and reload clips once, for the gun layer.</summary>
    private static void LoadPistolClips(
        AnimationLibrary library, Skeleton3D skeleton, string skeletonPath)
    {
        LoadAttackClip(library, "pistol_aim", "res://Assets/Animation/Mesh2Motion/Pistol Idle.glb", skeleton, skeletonPath, loop: true);
        LoadAttackClip(library, "pistol_shoot", "res://Assets/Animation/Mesh2Motion/Pistol Shoot.glb", skeleton, skeletonPath);
        LoadAttackClip(library, "pistol_reload", "res://Assets/Animation/Mesh2Motion/Pistol Reload.glb", skeleton, skeletonPath);
    }
    private static void LoadRifleClips(
        AnimationLibrary library, Skeleton3D skeleton, string skeletonPath)
    {
        LoadAttackClip(library, "rifle_aim", "res://Assets/Animation/Mesh2Motion/Rifle Aim.glb", skeleton, skeletonPath, loop: true);
        LoadAttackClip(library, "rifle_low", "res://Assets/Animation/Mesh2Motion/Rifle Low.glb", skeleton, skeletonPath, loop: true);
        LoadAttackClip(library, "rifle_shoot", "res://Assets/Animation/Mesh2Motion/Rifle Shoot.glb", skeleton, skeletonPath);
        LoadAttackClip(library, "rifle_reload", "res://Assets/Animation/Mesh2Motion/Rifle Reload.glb", skeleton, skeletonPath);
    }
    private float ClipLength(string name)
    {
        return _set != null && _set.Library.HasAnimation(name)
            ? (float)_set.Library.GetAnimation(name).Length : 1f;
    }

    private static void LoadAttackClip(
        AnimationLibrary library, string animName, string scenePath, Skeleton3D skeleton, string skeletonPath, bool loop = false)
    {
        // Names that are already present are skipped, so clips from the locomotion config or an
        // earlier load are kept.
        if (library.HasAnimation(animName)) return;
        if (!ResourceLoader.Exists(scenePath)) { GD.PrintErr("PlayerAnimator: missing attack clip scene " + scenePath); return; }

        var packed = ResourceLoader.Load<PackedScene>(scenePath, cacheMode: ResourceLoader.CacheMode.Reuse);
        if (packed == null) return;

        var instance = packed.Instantiate();
        var player = FindChild<AnimationPlayer>(instance);
        var names = player?.GetAnimationList() ?? Array.Empty<string>();
        if (player != null && names.Length > 0)
        {
            // The clip is copied before its loop mode is set and it is retargeted, so the imported
            // resource isn't changed; if the copy fails, the original is used.
            var clip = player.GetAnimation(names[0]).Duplicate(false) as Godot.Animation ?? player.GetAnimation(names[0]);
            clip.LoopMode = loop ? Godot.Animation.LoopModeEnum.Linear : Godot.Animation.LoopModeEnum.None;
            // Every track needs retargeting, not just the bone tracks—an unremapped track comes
            // through with an empty path and writes nothing at all, so the clip can play cleanly and have
            // no visible effect.
            var report = new List<string>();
            HumanoidClip.Retarget(clip, skeleton, skeletonPath, report);
            library.AddAnimation(animName, clip);
        }

        // Only the clip is kept; the instanced import scene is freed.
        instance.QueueFree();
    }
}
