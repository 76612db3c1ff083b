using System;
using System.Diagnostics.CodeAnalysis;
using Godot;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.Actor.Rigging;
using Zalteno.Core.Items;

namespace Zalteno.Core.Actor.Player;

/// <summary>
/// Reading the controller's motion into blend positions and requested states.
/// </summary>
public partial class PlayerAnimator
{
    /// <summary>Eases the blend position toward the controller's and writes it to every blend state.</summary>
    private void UpdateBlend(float dt)
    {
        Vector2 target = _controller.LocomotionBlend;
        // A frame-rate-independent exponential ease. With dt 1/60 and smoothing 0.06, the blend
        // covers about 24% of the remaining gap each step. Smoothing of 0 or less snaps straight
        // to the target.
        _blend = BlendSmoothing <= 0f ? target : _blend.Lerp(target, 1f - Mathf.Exp(-dt / BlendSmoothing));
        // Every blend state is written every frame, including ones that aren't active, so a state
        // entered mid-move already starts at the current position.
        SetBlendPosition(GroundState);
        SetBlendPosition(CrouchState);
        SetBlendPosition(SwimState);
        SetBlendPosition(JumpState);
        SetBlendPosition(FallState);
        SetBlendPosition(LandState);
    }

    private void SetBlendPosition(string state)
    {
        var path = Loco + state + "/blend_position";
        // A 1-D state takes only the Y component, matching how its points were placed from
        // Point.Y.
        if (_oneDimensional.Contains(state)) _tree.Set(path, _blend.Y);
        else _tree.Set(path, _blend);
    }

    private void UpdateState(float dt)
    {
        // The hold counts down to zero and never goes below it.
        _oneShotRemaining = Mathf.Max(0f, _oneShotRemaining - dt);
        UpdateCharge();

        // An attack is its own state and its own one-shot. A new swing re-fires the state even while
        // the previous one's animation is still playing, so back-to-backs read as fast as the swings.
        // Return straight after starting it so the resolver below doesn't travel the tree again.
        if (_controller.IsAttacking && _controller.AttackIndex != _lastAttackIndex)
        {
            _lastAttackIndex = _controller.AttackIndex;
            // Combo step 2 with a held item travels to the charge state without Start.
            if (_controller.AttackComboStep == 2)
            {
                if (_controller.IsBareHanded) { _requested = AttackPunchHookState; _playback.Start(AttackPunchHookState, true); }
                else { _requested = AttackChargeState; _playback.Travel(AttackChargeState, true); }   // a held charge loops, not a one-shot
                return;
            }
            string attackState = ResolveAttackState(_controller);
            _requested = attackState;
            _playback.Start(attackState, true);
            return;
        }

        string state = ResolveState();
        // Travel is only called on a change, so repeating a request every frame doesn't restart
        // the transition.
        if (state == _requested) return;

        _requested = state;
        // Travel (not a teleporting start) so the tree cross-fades into the new state with the
        // transition's own fade time.
        _playback.Travel(state, true);
        // This resets the hold for each state that is entered; states other than Jump and Land get
        // 0, which clears any leftover hold.
        _oneShotRemaining = OneShotLength(state);
    }

    /// <summary>
    /// Turns the controller's current state and motion into the state to be in: rest states first,
    /// then swimming, charges and attacks, the jump and land reactions, and finally falling,
    /// crouching or the ground.
    /// </summary>
    private string ResolveState()
    {
        if (_controller.IsSleeping) return SleepingState;
        if (_controller.IsSeated)
            return _controller.CurrentSeat is { Standing: true } ? GroundState : SeatedState;
        if (_controller.Medium == PlayerController.MovementMedium.Water) return SwimState;
        if (_controller.IsCharging || _controller.IsAttacking && _controller.AttackComboStep == 2)
            return _controller.IsBareHanded && _controller.IsAttacking ? AttackPunchHookState : AttackChargeState;
        if (_controller.IsAttacking) return ResolveAttackState(_controller);

        // The jump reaction is a one-shot, played once from the moment the player leaves the ground.
        if (_controller.IsTakingOff || _controller.JumpedThisFrame) return JumpState;

        // The land reaction is kicked off on contact, or already when the probe predicts the ground
        // inside LandLeadTime, so the clip's impact lines up with the landing.
        if (_controller.LandedThisFrame || _controller.TimeToLand <= LandLeadTime) return LandState;

        // A reaction that started a moment before the character's made contact is allowed
        // to finish even after the character's settled onto the ground, whatever they're doing now.
        bool reacting = _oneShotRemaining > 0f && _requested is JumpState or LandState;
        if (reacting && _controller.Medium != PlayerController.MovementMedium.Water) return _requested;

        if (_controller.Medium is PlayerController.MovementMedium.Air or PlayerController.MovementMedium.Fly)
            return FallState;

        return _controller.IsCrouching ? CrouchState : GroundState;
    }

    /// <summary>
    /// The state a swing plays in, from its combo step and the held item: the follow-up push, the
    /// bare-hand jab, cross and hook, any pickaxe swing's chop, or the held weapon's style swing.
    /// </summary>
    public static string ResolveAttackState(PlayerController controller)
    {
        // The push takes priority over the held item, so combo step 3 is the push for every hand.
        if (controller.AttackComboStep == 3) return AttackPushState;
        if (controller.IsBareHanded)
            return controller.AttackComboStep switch
            {
                1 => AttackPunchCrossState,
                2 => AttackPunchHookState,
                _ => AttackPunchJabState,
            };
        return controller.HeldItemId == "pickaxe"
            ? AttackChopState
            : ResolveMeleeAttackState(controller.HeldMelee.Style, controller.AttackComboStep);
    }

    /// <summary>
    /// A weapon style's swing at a combo step: step 0 is the style's primary attack (a spear
    /// thrusts, a heavy weapon smashes, an axe or club cleaves, anything else slashes), and the
    /// follow-up is a backhand for a spear or cleaver, else the chop.
    /// </summary>
    public static string ResolveMeleeAttackState(MeleeStyle style, int step) => style switch
    {
        MeleeStyle.Spear => step == 0 ? AttackSpearThrustState : AttackBackhandState,
        MeleeStyle.Heavy => step == 0 ? AttackHeavySmashState : AttackChopState,
        MeleeStyle.Cleaver => step == 0 ? AttackSlashState : AttackBackhandState,
        MeleeStyle.Club or MeleeStyle.Axe => step == 0 ? AttackCleaveState : AttackChopState,
        _ => step == 0 ? AttackSlashState : AttackChopState,
    };

    /// <summary>Half-life, in seconds, of the settle out of a turn in place.</summary>
    private const float TurnHalfLife = 0.26f;

    /// <summary>Half-life, in seconds, of any settle while a raised gun holds the arms.</summary>
    private const float GunHalfLife = 0.06f;

    /// <summary>Half-life, in seconds, of any other settle.</summary>
    private const float SwitchHalfLife = 0.1f;

    /// <summary>
    /// How quickly an <see cref="InertialBlend"/> lets go of the pose shown before a switch from
    /// <paramref name="from"/> to <paramref name="to"/>: with a raised gun the arms belong to the
    /// aim, so the old pose goes quickly; a turn in place otherwise settles slowly.
    /// </summary>
    public static float HalfLife(string from, string to, bool gunRaised)
    {
        if (gunRaised) return GunHalfLife;
        return from.StartsWith("Turn", StringComparison.Ordinal) ? TurnHalfLife : SwitchHalfLife;
    }

    /// <summary>
    /// How long a jump or land reaction holds its state before the resolver hands back to the
    /// blend spaces: the reaction clip's length, capped by <see cref="TakeoffTime"/> or
    /// <see cref="LandRecoveryTime"/>. Other states don't hold.
    /// </summary>
    private float OneShotLength(string state)
    {
        if (_set == null) return 0f;
        var clip = state switch
        {
            JumpState => _set.Find("air_takeoff", "idle"),
            LandState => _set.Find("air_landing", "idle"),
            _ => null,
        };
        if (clip == null) return 0f;
        float bound = state == LandState ? LandRecoveryTime : TakeoffTime;
        return Mathf.Min(clip.Length, bound);
    }
}
