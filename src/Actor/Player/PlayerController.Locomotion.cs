using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Weather;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.Actor.Player;

/// <summary>Third-person body: movement, stair climbing, water and footsteps.</summary>
public partial class PlayerController : CharacterBody3D
{
    // -- The flow ------------------------------------------------------------

    private void PhysicsTick(double delta)
    {
        TickBullets((float)delta);
        UpdateGlide((float)delta);
        TickPlayerHitBoxes();
        TickEmote((float)delta);
        // A body waits to go limp until collision exists under it. With no world runtime, it goes
        // limp at once.
        if (_limpPending && IsDead && (WorldRuntime.Current?.HasCollisionAt(GlobalPosition) ?? true))
            GoLimp();
        if (IsDead || IsSeated || IsSleeping || IsSittingDown)
            Lean = 0;
        if (Simulated && IsSittingOnGround && (IsDead || IsSeated || IsSleeping))
            StandFromGround();

        // Everything below drives the player — another body's units never touch this one.
        if (!Simulated || IsDead)
        {
            UpdateParachuteVisual((float)delta);
            TickProxyPant((float)delta);
            if (IsDead && Simulated && !IsOnFloor())
            {
                // A dead body keeps only gravity. Its horizontal speed is dropped.
                Velocity = new Vector3(0, Velocity.Y - _gravity * (float)delta, 0);
                MoveAndSlide();
                KeepAboveGround();
            }
            return;
        }

        float dt = (float)delta;
        UpdateTripCooldown(dt);
        if (IsTripped)
        {
            UpdateTripped(dt);
            return;
        }
        if (IsSeated) { StepSeated(dt); return; }
        if (IsSleeping) { StepSleeping(dt); return; }
        if (IsOnChair) { StepOnChair(dt); return; }
        if (IsSittingOnGround)
        {
            if (IsTripped || IsStandingOnVehicle)
                StandFromGround();
        }
        if (StepGroundSit(dt)) return;
        StepUnstick(dt);
        TickStairs(dt);
        JumpedThisFrame = false;
        LandedThisFrame = false;

        Vector3 velocity = Velocity;
        // Coyote time: for 0.12 s after leaving a floor the body still counts as grounded, unless
        // it is rising faster than 0.1 m/s, as after a jump.
        _groundGrace = IsOnFloor() ? GroundGrace : Mathf.Max(0f, _groundGrace - (float)delta);
        bool grounded = IsOnFloor() || (_groundGrace > 0f && velocity.Y <= 0.1f);

        // Work out where we are in the world before acting on it — submerged, wading, or on land.
        MovementMedium was = Medium;
        UpdateMedium(grounded);

        // Diving from a drop counts in full — entering the water is the end of the fall, not a soft landing.
        if (was == MovementMedium.Air && Medium == MovementMedium.Water)
            ApplyLandingDamage((float)-velocity.Y, intoDeepWater: true);

        UpdateTimers(dt, grounded);
        CheckParachuteTriggers(dt, grounded);

        bool attackHeld = Pressed("attack");
        // A rising edge against the previous step's held state also counts, so a press that
        // JustPressed did not report still fires once.
        bool attackPress = JustPressed("attack") || (attackHeld && !_attackHeldLastStep);
        _attackHeldLastStep = attackHeld;
        bool shoveHeld = Pressed("shove");
        bool shovePress = JustPressed("shove") || (shoveHeld && !_shoveHeldLastStep);
        _shoveHeldLastStep = shoveHeld;
        // The firearm and fuel handlers get first claim on the attack input. When either one
        // consumes it, mining, building and melee are skipped this step.
        if (!StepFirearm(dt, attackPress, attackHeld) && !StepFuelAndMatches(dt, attackPress, attackHeld))
        {
            if (HoldingAMiningTool() && JustPressed("fire_mode"))
                CycleMiningMode();
            else if (HoldingHammer && JustPressed("fire_mode"))
                ToggleBuildMode();
            StepAttackInput(attackPress, attackHeld, dt);
        }
        // Shoving is off while holding the hammer, and while a planned piece is shown with the
        // previous-page key held.
        if (shovePress && !HoldingHammer && (PlannedPiece == null || !Pressed("menu_page_prev")))
            TryShove();
        StepFlashlight();
        UpdateAttack(dt);

        _staggerTimer = Mathf.Max(0f, _staggerTimer - dt);
        // Knockback is consumed once. Its upward part can only raise the vertical speed, never
        // lower it, and it is dropped in water.
        if (_pendingKnockback.LengthSquared() > 0.0001f)
        {
            velocity.X += _pendingKnockback.X;
            velocity.Z += _pendingKnockback.Z;
            if (_pendingKnockback.Y > 0 && Medium != MovementMedium.Water)
                velocity.Y = Mathf.Max(velocity.Y, _pendingKnockback.Y);
            _pendingKnockback = Vector3.Zero;
        }

        UpdateBuildGhost();
        // The takeoff timer only applies on the ground. It is cleared as soon as the body leaves
        // the ground.
        if (_takeoffTimer > 0f && Medium != MovementMedium.Ground) _takeoffTimer = 0f;

        Basis cameraBasis = GetCameraBasis();
        Vector3 wish = ReadWishDirection(cameraBasis);
        if (Medium == MovementMedium.Water)
            ApplySwim(ref velocity, wish, cameraBasis, dt);
        else if (Medium == MovementMedium.Fly)
            ApplyFly(ref velocity, wish, dt);
        else if (_parachuting)
            StepParachute(ref velocity, dt);
        else
        {
            ApplyHorizontal(ref velocity, wish, ResolveTargetSpeed(wish), grounded, dt);
            ApplyVertical(ref velocity, grounded, dt);
            ApplyWadeCurrent(ref velocity, dt);
        }

        // Captured before MoveAndSlide clears the vertical speed against the floor. A fall is
        // positive, and this is the speed that landing damage and landing sounds read.
        float impact = (float)-velocity.Y;
        Vector3 intent = velocity;
        Velocity = velocity;
        // Step up before sliding, so the sweep walks the slope rise instead of a wall.
        StepUpIfBlocked(dt, grounded);

        // Authoritative floor height before the slide — the drop onto it reads the step, not the full fall.
        float preY = (float)GlobalPosition.Y;
        MoveAndSlide();
        bool standingVehicle = false;
        {
            var n = GetSlideCollisionCount();
            for (int si = 0; si < n; si++)
            {
                var sc = GetSlideCollision(si);
                // A vehicle contact whose normal points mostly upward (Y above 0.5) counts as
                // standing on it. Side hits do not.
                if (sc.GetCollider(0) is Vehicle && sc.GetNormal(0).Y > 0.5f)
                { standingVehicle = true; break; }
            }
        }
        IsStandingOnVehicle = standingVehicle;
        CheckObstacleCollisionsForTrip(intent);
        CheckSlopeSlideForTrip(dt);
        KeepOutOfEnemyCamps();
        bool hasFloor = KeepAboveGround();

        bool groundedBefore = grounded;
        grounded = IsOnFloor() || hasFloor;
        // Walked off a tread — settle onto the one below.
        bool stepped = !grounded && StepDownIfOver(groundedBefore);
        grounded |= stepped;

        // Positive when the body ended lower than it started. Sliding down a slope only counts as
        // a step down on near-level floor (normal Y above 0.95) or after StepDownIfOver moved the
        // body.
        float rise = (float)(preY - GlobalPosition.Y);
        if (groundedBefore && grounded && Medium == MovementMedium.Ground && rise > 0.05f
            && (stepped || GetFloorNormal().Y > 0.95f))
            NoteStep(-rise);

        // Medium was set before the move, so a landing counts only when this tick began airborne.
        // Entering water is handled by the dive check instead.
        LandedThisFrame = grounded && !_wasGrounded && Medium == MovementMedium.Air;
        _wasGrounded = grounded;

        if (grounded && _parachuting)
            CloseParachute(true, false);
        if (LandedThisFrame) { ApplyLandingDamage(impact, intoDeepWater: false); CheckLandingForTrip(impact); }
        UpdateFootsteps(dt, grounded, impact);
        ReleaseIfEmbedded(dt);
        UpdateLandingPrediction();

        if (!_parachuting)
            UpdateFacing(cameraBasis, wish, dt);

        UpdateParachuteVisual(dt);

        StepLean(dt, cameraBasis);

        // The value is clamped because float error can push it just outside the range that Asin
        // accepts.
        AimPitch = (float)Mathf.Asin(Mathf.Clamp(-cameraBasis.Z.Y, -1f, 1f));
        ViewDirection = -cameraBasis.Z;
        PublishAnimationState();
        UpdateWaterFX(dt);
        UpdateFoliageFX(dt);
    }

    // -- Stairs and curbs ------------------------------------------------------

    /// <summary>Steps the body up a riser the body is walking into — a collision and level floor above it.</summary>
    private void StepUpIfBlocked(float dt, bool grounded)
    {
        // The snap is kept short on a vehicle so the body is not pulled onto the moving hull from
        // a step away.
        FloorSnapLength = IsStandingOnVehicle ? 0.04f : MaxStepUp;
        var h = new Vector3(Velocity.X, 0, Velocity.Z);
        if (!grounded || Medium != MovementMedium.Ground || Velocity.Y > 0.5f || h.LengthSquared() < 0.0001f) return;

        Transform3D from = GlobalTransform;
        Vector3 ahead = h.Normalized();
        // At least 0.05 m of sweep, so slow walking still reaches the riser. At 1 m/s and 60 Hz
        // the true motion would be only about 0.017 m.
        Vector3 motion = ahead * Mathf.Max(h.Length() * dt, 0.05f);
        if (RiserAhead(from, motion, ahead) is not Vector3 wall) return;

        float footHeight = (float)from.Origin.Y;
        // Past the wall, measure the floor on top.
        Vector3 over = wall + ahead * 0.06f;
        // Cast straight down just past the wall, from 0.02 m above the highest allowed step to
        // 0.01 m above the feet. A hit is the top of the tread.
        var top = Rays.Cast(GetWorld3D().DirectSpaceState, new Vector3(over.X, footHeight + MaxStepUp + 0.02f, over.Z), new Vector3(over.X, footHeight + 0.01f, over.Z), CollisionMask, GetRid());
        if (!top.Collided || top.Normal.Y < 0.7f) return;
        float rise = (float)(top.Position.Y - footHeight);
        // Rises at or below 0.01 m are left to the normal slide, and rises above MaxStepUp are
        // treated as walls.
        if (rise <= 0.01f || rise > MaxStepUp) return;

        Vector3 up = Vector3.Up * (rise + 0.01f);
        // TestMove returns true on a collision. The lift is abandoned if the head is blocked, or
        // if 0.12 m forward at the raised height is blocked.
        if (TestMove(from, up) || TestMove(from.Translated(up), ahead * StepProbe)) return;

        GlobalPosition += up;
        Velocity = new Vector3(Velocity.X, 0, Velocity.Z);
        // Grace keeps the body grounded for the next tick even though it may not touch the floor
        // yet after the teleport.
        _groundGrace = StepGrace;
        NoteStep((float)up.Y);
    }

    /// <summary>Steps the body down onto the floor a step below, when one is there to catch it.</summary>
    private bool StepDownIfOver(bool grounded)
    {
        if (!grounded || Medium != MovementMedium.Ground || Velocity.Y > 0.1f || JumpedThisFrame || _takeoffTimer > 0f) return false;

        var bodyOrigin = GlobalPosition;
        var probe = Rays.Cast(GetWorld3D().DirectSpaceState, bodyOrigin + Vector3.Up * 0.05f, bodyOrigin + Vector3.Down * (MaxStepUp + 0.05f), CollisionMask, GetRid());
        if (!probe.Collided || probe.Normal.Y < 0.7f) return false;

        var drop = _stepLanding;
        // No collision within MaxStepUp below means a drop, not a step. In that case the body
        // falls normally instead of snapping down.
        if (!TestMove(GlobalTransform, Vector3.Down * MaxStepUp, drop)) return false;
        // While standing on a vehicle, the body only steps down onto that vehicle. This keeps it
        // from snapping off onto the ground beside it.
        if (IsStandingOnVehicle && drop.GetCollider(0) is not Vehicle) return false;

        GlobalPosition += drop.GetTravel();
        Velocity = new Vector3(Velocity.X, 0, Velocity.Z);
        _groundGrace = StepGrace;
        return true;
    }

    /// <summary>The riser the body is walking into — found by a swept test move, or among the walls touched in the
    /// last slide. Null when there is none.</summary>
    private Vector3? RiserAhead(Transform3D from, Vector3 motion, Vector3 ahead)
    {
        var bumped = _stepBlocked;
        if (TestMove(from, motion, bumped, maxCollisions: 4))
            for (int i = 0; i < bumped.GetCollisionCount(); i++)
                if (IsRiser(bumped.GetNormal(i), ahead)) return bumped.GetPosition(i);

        // Falls back to the walls touched in the last slide, which covers a riser the short sweep
        // did not reach.
        for (int i = 0; IsOnWall() && i < GetSlideCollisionCount(); i++)
        {
            var hit = GetSlideCollision(i);
            if (IsRiser(hit.GetNormal(0), ahead)) return hit.GetPosition(0);
        }
        return null;
    }

    /// <summary>
    /// A riser is steep (normal Y below 0.7) and faces back against the motion. A wall met head-on
    /// gives a dot of -1, while one brushed along its side stays above -0.3 and is ignored.
    /// </summary>
    private static bool IsRiser(Vector3 normal, Vector3 ahead) =>
        normal.Y < 0.7f && normal.X * ahead.X + normal.Z * ahead.Z < -0.3f;

    /// <summary>True while on a step or just off one.</summary>
    public bool OnStairs => _stairTimer > 0f;

    /// <summary>The floor the drawn body is standing on — the interpolated position when physics interpolation
    /// is on, plus the rise still being walked off.</summary>
    public float DrawnFloorY => (float)((IsPhysicsInterpolatedAndEnabled() ? GetGlobalTransformInterpolated().Origin.Y : GlobalPosition.Y) + StepVisualOffset);

    /// <summary>The rise still being walked off, interpolated between the last two physics ticks.</summary>
    public float StepVisualOffset => Mathf.Lerp(_stepOffsetPrev, _stepOffset, (float)Engine.GetPhysicsInterpolationFraction());

    /// <summary>Eases the body onto the riser, decays the rise still to be walked off, counts the flight of
    /// stairs — once per frame from the tick, before physics reads any of it.</summary>
    private void TickStairs(float dt)
    {
        _stepOffsetPrev = _stepOffset;
        // Exponential decay with a 0.06 s time constant. At 60 Hz each tick keeps about 76% of the
        // offset, and after 0.06 s about 37% remains.
        _stepOffset *= Mathf.Exp(-dt / StepSmoothTime);
        _sinceStep += dt;
        _stairTimer = Mathf.Max(0f, _stairTimer - dt);
        _stairBlend = Mathf.MoveToward(_stairBlend, OnStairs ? 1f : 0f, dt / StairEase);
    }

    /// <summary>Hands a riser's rise to the visual, and flags the start of a flight when steps come close together.</summary>
    private void NoteStep(float rise)
    {
        // The sign is flipped so the drawn body stays at its old height and eases onto the new
        // one. A 0.2 m step up sets the offset to -0.2, which then decays to zero. The offset is
        // clamped to ±MaxStepUp so quick successive steps cannot pile up.
        if (Mathf.Abs(rise) < MinStep) return;
        _stepOffset = Mathf.Clamp(_stepOffset - rise, -MaxStepUp, MaxStepUp);
        // Two risers less than 0.7 s apart count as a flight of stairs. Each one after that keeps
        // OnStairs true for another 0.45 s.
        if (_sinceStep < StairStepGap) _stairTimer = StairHold;
        _sinceStep = 0f;
    }

    // -- Footsteps -------------------------------------------------------------

    /// <summary>Paces the footsteps in body metres rather than seconds, so a sprint reads as a faster cadence.</summary>
    private void UpdateFootsteps(float dt, bool grounded, float fallSpeed)
    {
        // The jump's own footfall — off a level floor nothing would step the body again until the foot came down.
        if (JumpedThisFrame)
        {
            Sfx.Play(Sfx.Footstep(SurfaceUnderfoot()), GlobalPosition, 2f);
            _footstepDetector.Reset();
        }

        if (LandedThisFrame)
        {
            // A short landing is the boot — only a real fall gets the whoomf, and that one tramples the surface.
            if (fallSpeed > 4f)
            {
                // Scales over 6 m/s past 4 m/s. At 3 m/s past it, heaviness is 0.5, so the
                // landing plays at -2 dB and the footstep at 2.5 dB.
                float heaviness = Mathf.Clamp((fallSpeed - 4f) / 6f, 0f, 1f);
                Sfx.Play(SfxCue.Land, GlobalPosition, Mathf.Lerp(-8f, 4f, heaviness));
                Sfx.Play(Sfx.Footstep(SurfaceUnderfoot()), GlobalPosition, Mathf.Lerp(0f, 5f, heaviness));
                _strideDistance = 0;
                _footstepDetector.Reset();
                return;
            }
        }

        // Off the ground the feet are silent, unless the body is wading.
        if (Medium != MovementMedium.Ground && !IsWading) { _strideDistance = 0; return; }

        float speedNow = (float)new Vector2(Velocity.X, Velocity.Z).Length();

        if (_skeleton == null && _model != null)
        {
            _skeleton = _model.FindChild("GeneralSkeleton", true, false) as Skeleton3D
                     ?? _model.FindChild("Skeleton3D", true, false) as Skeleton3D;
        }

        if (IsBot && !LaunchOptions.Headless)
        {
            var camera = GetViewport()?.GetCamera3D();
            // Bots more than 40 m from the camera skip footsteps. The detector is reset so a stale
            // foot state does not fire when they come back into range.
            if (camera != null && (camera.GlobalPosition - GlobalPosition).LengthSquared() > 40f * 40f)
            {
                _footstepDetector.Reset();
                return;
            }
        }

        if (_skeleton != null)
        {
            _footstepDetector.Update(
                _skeleton,
                GetWorld3D(),
                GlobalPosition,
                grounded,
                speedNow,
                dt,
                SurfaceUnderfoot);
        }

        if (!_footstepDetector.IsConfigured)
        {
            if (IsWading) { _strideDistance = 0; return; }
            // Capping the carried distance at 0.5 m means the first step after starting comes
            // soon, but never on the very first frame.
            if (!grounded || speedNow < 0.3f) { _strideDistance = Mathf.Min(_strideDistance, 0.5f); return; }

            _strideDistance += speedNow * dt;
            // Stride length grows with speed: 0.7 m at 1.4 m/s or slower, 1.1 m at 3.7 m/s, 1.5 m
            // at 6 m/s or faster.
            float stride = Mathf.Lerp(0.7f, 1.5f, Mathf.Clamp((speedNow - 1.4f) / 4.6f, 0f, 1f));
            if (_strideDistance < stride) return;
            _strideDistance -= stride;

            float db = IsCrouching ? -9f : IsSprinting ? 3f : IsWalking ? -4f : 0f;
            Sfx.Play(Sfx.Footstep(SurfaceUnderfoot()), GlobalPosition, db);
        }
    }

    /// <summary>Ground contact for a body foot — turns the planted foot into the footfall sound, the wading
    /// ripple, a snow track and a splash on wet ground.</summary>
    private void OnFootTouchdown(Vector3 contactPoint, Surface surface, bool isLeft)
    {
        if (IsWading)
        {
            WaterSplashFX.SpawnFootstep(contactPoint, IsSprinting ? 1.3f : 0.8f, GetTree().Root);
            Sfx.Play(SfxCue.Wade, contactPoint, IsSprinting ? 2f : -2f);
            var tw = WaterSystem.Instance;
            if (tw != null)
            {
                tw.RegisterRipple(contactPoint, IsSprinting ? 0.45f : 0.25f);
                Vector3 tv = new Vector3(Velocity.X, 0, Velocity.Z);
                tw.RegisterWake(contactPoint, tv, 0.65f, 0.5f, -1f);
            }
            return;
        }

        if (Medium != MovementMedium.Ground) return;

        float db = IsCrouching ? -9f : IsSprinting ? 3f : IsWalking ? -4f : 0f;
        Sfx.Play(Sfx.Footstep(surface), contactPoint, db);

        // Snow lets the foot track; a wooden floor or a deck slat does not.
        if (surface != Surface.Wood && Vitals?.IsSheltered != true)
        {
            var snow = SnowTracks.Current;
            if (snow != null)
            {
                Vector3 fwd = _footstepDetector.FootForward;
                Vector3 sole = _footstepDetector.SoleCentre;
                if (fwd == Vector3.Zero)
                {
                    Vector3 v = new Vector3(Velocity.X, 0, Velocity.Z);
                    // 0.09 is 0.3 m/s squared. Below that speed the track points the way the body
                    // faces.
                    fwd = v.LengthSquared() > 0.09f ? v : -GlobalBasis.Z;
                    sole = contactPoint;
                }
                float depth = IsCrouching ? 0.25f : IsWalking ? 0.5f : IsSprinting ? 1.0f : 0.75f;
                snow.Press(sole, fwd, isLeft, depth, TrackShape.Boot);
            }
        }

        // Wet ground splashes underfoot, out in the open.
        if (WeatherManager.Instance?.SurfaceWetness > 0.25f && surface != Surface.Wood && !(Vitals?.IsSheltered ?? false))
            WaterSplashFX.SpawnFootstep(contactPoint, IsSprinting ? 0.6f : 0.35f, GetTree().Root);
    }

    /// <summary>What the ground under a point is made of — the sole rays see what the feet see.</summary>
    private Surface SurfaceUnderfoot(Vector3 atPosition)
    {
        for (int i = 0; i < GetSlideCollisionCount(); i++)
        {
            // Touching any build piece in the last slide overrides terrain and roads.
            if (BuildField.IsBuildCollider(GetSlideCollision(i).GetCollider(0)))
                return Surface.Wood;
        }
        if (!Simulated)
        {
            var d = GetWorld3D()?.DirectSpaceState;
            if (d != null && Rays.Cast(d, atPosition + Vector3.Up * 0.3f, atPosition + Vector3.Down * 0.3f, 64u, default(Rid)).Collided)
                return Surface.Wood;
        }
        var runtime = WorldRuntime.Current;
        if (runtime == null) return Surface.Grass;

        float floor = runtime.HeightAt((float)atPosition.X, (float)atPosition.Z);
        // More than 0.3 m above the terrain while on a floor means standing on something other
        // than the ground, so the step reads as wood.
        if (atPosition.Y - floor > 0.3f && IsOnFloor())
            return Surface.Wood;

        // On the road bed — gravel before its start (Along < 0), rock along it; a narrow verge
        // either side of the bed is packed gravel.
        RoadPaint paint = runtime.Field.Civil.Paint((float)atPosition.X, (float)atPosition.Z, 1f);

        if (paint.HalfWidth > 0f)
        {
            float lateral = Mathf.Abs(paint.Lateral);
            // Road surfaces apply only where the paint reports a width. Within 0.9 m past the
            // bed's edge the verge is gravel.
            if (lateral <= paint.HalfWidth)
                return paint.Along < 0f ? Surface.Gravel : Surface.Rock;
            if (lateral <= paint.HalfWidth + 0.9f) return Surface.Gravel;
        }

        float snow = WeatherManager.Instance?.SnowCover ?? 0f;
        float wet  = WeatherManager.Instance?.SurfaceWetness ?? 0f;
        bool sheltered = (Vitals?.IsSheltered ?? false) || (AnimalField.Current?.IsSheltered(atPosition) ?? false);
        return Sfx.SurfaceOf(runtime.BiomeAt((float)atPosition.X, (float)atPosition.Z), snow, wet, sheltered);
    }

    /// <summary>Underfoot at the body, for the jump's own footfall.</summary>
    private Surface SurfaceUnderfoot() => SurfaceUnderfoot(GlobalPosition);

    // -- Water -------------------------------------------------------------------

    /// <summary>Splashes, wakes and ripples as the body enters, swims and wades through water.</summary>
    private void UpdateWaterFX(float dt)
    {
        // Cooldowns tick down first, so a poke in any branch below tests the same time as its neighbours.
        _swimWakeCooldown -= dt;
        _swimRippleCooldown -= dt;

        bool inWater = (Medium == MovementMedium.Water || IsWading) && _water != null;
        // Without a water volume the body's own height stands in for the surface.
        float surface = _water?.SurfaceAt(GlobalPosition) ?? (float)GlobalPosition.Y;
        // The point on the surface above the body — every branch below uses it.
        Vector3 surfacePoint = new Vector3(GlobalPosition.X, surface, GlobalPosition.Z);

        // Walking in is a splash; falling in is a plunge whose size follows the speed of the fall.
        if (inWater && !_wasInWater)
        {
            float impact = (float)Mathf.Abs(Velocity.Y);
            if (impact > 1f)
            {
                WaterSplashFX.SpawnPlunge(surfacePoint, impact, 70f, GetTree().Root, emitRipple: true);
                // Plunge volume follows the fall speed: 1.5 m/s gives -3.6 dB, 6 m/s gives 0 dB,
                // and the result is clamped to the range -8 to 3 dB.
                Sfx.Play(SfxCue.Splash, surfacePoint, Mathf.Clamp((impact - 6f) * 0.8f, -8f, 3f));
            }
            else
                WaterSplashFX.SpawnFootstep(surfacePoint, 1.0f, GetTree().Root);
        }
        _wasInWater = inWater;

        var ws = WaterSystem.Instance;
        if (!inWater || ws == null) return;

        // Swimming: a stroke each time the wake cooldown allows, with its ripple just ahead of the body.
        var horizVel = new Vector3(Velocity.X, 0, Velocity.Z);
        float speed = (float)horizVel.Length();
        // Swimming speed is measured against the current, so drifting with the flow makes no
        // stroke.
        float relative = (float)(Medium == MovementMedium.Water ? (horizVel - WaterFlow).Length() : speed);

        if (Medium == MovementMedium.Water)
        {
            if (relative > 0.35f)
            {
                if (ws.RegisterWakeWithCooldown(surfacePoint, horizVel, 0.8f, 0.85f, ref _swimWakeCooldown, 0.2f, -1f))
                {
                    WaterSplashFX.SpawnSwimStroke(surfacePoint + horizVel.Normalized() * 0.4f, 0.9f, GetTree().Root);
                    Sfx.Play(SfxCue.SwimStroke, surfacePoint, 0f);
                }
                ws.RegisterRippleWithCooldown(surfacePoint, 0.35f, ref _swimRippleCooldown, 0.35f);
            }
            else if (speed > 0.35f)
            {
                // drifting still — a quieter, slower wake and surface pool ripple
                ws.RegisterWakeWithCooldown(surfacePoint, horizVel, 0.6f, 0.45f, ref _swimWakeCooldown, 0.3f, -1f);
                ws.RegisterRippleWithCooldown(surfacePoint, 0.25f, ref _swimRippleCooldown, 0.45f);
            }
            return;
        }

        // Wading without foot bones — a splash every pace of distance covered.
        if (IsWading && !_footstepDetector.IsConfigured && speed > 0.4f)
        {
            _wadeDistance += speed * dt;
            float step = IsSprinting ? 1.5f : 1.0f;
            if (_wadeDistance >= step)
            {
                // Reset to zero rather than reduced by one step, so any leftover distance is
                // dropped.
                _wadeDistance = 0;
                WaterSplashFX.SpawnFootstep(surfacePoint, IsSprinting ? 1.3f : 0.8f, GetTree().Root);
                Sfx.Play(SfxCue.Wade, surfacePoint, IsSprinting ? 2f : -2f);
                ws.RegisterRipple(surfacePoint, IsSprinting ? 0.45f : 0.25f);
                ws.RegisterWake(surfacePoint, horizVel, 0.65f, 0.5f, -1f);
            }
        }
    }

    /// <summary>
    /// Works out whether the body is swimming, wading, on the ground or in the air, and records the water's
    /// depth, flow and how deep the head is under its surface.
    /// </summary>
    private void UpdateMedium(bool grounded)
    {
        WaterVolume water = FindWater();
        // The ocean is used only when no water volume contains the feet.
        if (water == null && WaterSystem.Instance is WaterSystem ocean && InOcean(ocean))
            water = ocean;
        _water = water;

        if (water == null)
        {
            SubmersionDepth = 0;
            // A head far above any surface, so depth checks read it as dry.
            HeadDepth = -100f;
            IsSubmerged = false;
            WaterDepth = 0;
            IsWading = false;
            WaterFlow = Vector3.Zero;
            // Fly leaves the medium untouched, so flying through a pond wades, swims and climbs out the same as walking.
            if (Medium != MovementMedium.Fly)
                Medium = grounded ? MovementMedium.Ground : MovementMedium.Air;
            return;
        }

        SubmersionDepth = water.DepthAt(GlobalPosition);
        WaterDepth = DepthOverFloor(water);
        WaterFlow = water.Flow;
        var world = WorldRuntime.Current;
        if (world != null)
            WaterFlow += WorldEdge.Current(world.Preset, GlobalPosition);

        float crown                     = IsCrouching ? 1.15f : HeadHeight;
        Vector3 head                    = GlobalPosition + Vector3.Up * crown;
        HeadDepth                       = water.DepthAt(head);
        IsSubmerged                     = HeadDepth > 0f;

        // Hysteresis. Swimming starts at SwimDepth and only ends once the depth falls below
        // SwimDepth minus SwimExitMargin, so the body does not flicker between swimming and wading
        // at the edge.
        bool deep   = Medium == MovementMedium.Water ? WaterDepth > SwimDepth - SwimExitMargin : WaterDepth >= SwimDepth;
        // Shallow water that still reaches the feet counts as wading.
        IsWading    = !deep && SubmersionDepth > 0f;
        // Fly is its own medium — the player decides when it ends.
        if (Medium != MovementMedium.Fly)
            Medium = deep ? MovementMedium.Water : grounded ? MovementMedium.Ground : MovementMedium.Air;
    }

    /// <summary>
    /// True over the open sea: the ocean has water at the player's feet and its surface reaches them.
    /// </summary>
    private bool InOcean(WaterSystem ocean)
    {
        Vector3 head = GlobalPosition + Vector3.Up * 0.1f;
        return ocean.HasWaterAt(head) && ocean.GetWaveHeight(head) >= head.Y;
    }

    /// <summary>How deep the water is right here — depth is measured from the surface down to the floor.</summary>
    private float DepthOverFloor(WaterVolume water)
    {
        float probeLength = SwimDepth + 3f;
        var  feet         = GlobalPosition + Vector3.Up * 0.3f;
        var  floor        = feet + Vector3.Down * probeLength;
        var  hit          = Rays.Cast(GetWorld3D().DirectSpaceState, feet, floor, CollisionMask, GetRid());
        // When the ray finds no floor, the full probe length is returned, which is deeper than
        // SwimDepth, so the body swims.
        return hit.Collided ? (float)(water.SurfaceAt(GlobalPosition) - hit.Position.Y) : probeLength;
    }

    /// <summary>The water volume at the feet whose surface sits highest, or null on dry land.</summary>
    private WaterVolume FindWater()
    {
        World3D world = GetWorld3D();
        if (world == null) return null;

        PhysicsDirectSpaceState3D space = world.DirectSpaceState;
        WaterVolume best = null;
        float bestSurface = float.NegativeInfinity;
        Vector3 feet = GlobalPosition + Vector3.Up * 0.1f;
        foreach (Godot.Collections.Dictionary hit in Rays.At(space, feet, WaterMask, true, 4))
        {
            if (hit[Interned.Key("collider")].As<GodotObject>() is not WaterVolume volume) continue;
            float surface = volume.SurfaceAt(feet);
            // Volumes whose surface is below the feet are skipped. On equal surfaces the first hit
            // is kept.
            if (surface < feet.Y || surface <= bestSurface) continue;
            best = volume;
            bestSurface = surface;
        }
        return best;
    }

    /// <summary>Zero-G drift — planar strength is still <see cref="FlyAcceleration"/>; world up/down uses the same rate on Y.</summary>
    private void ApplyFly(ref Vector3 velocity, Vector3 wish, float dt)
    {
        // Fly mode has no stance — this reads the live keys.
        IsSprinting = Pressed("sprint");
        IsCrouching = Pressed("crouch");
        IsJogging   = false;
        IsWalking   = false;

        float targetSpeed = IsSprinting ? FlySprintSpeed : FlySpeed;
        // No input decays at FlyDeceleration.
        float rate        = wish.LengthSquared() > 0.0001f
            ? (IsSprinting ? FlyAcceleration * 3f : FlyAcceleration)
            : FlyDeceleration;
        var   horizontal   = new Vector3(velocity.X, 0, velocity.Z);
        horizontal         = horizontal.MoveToward(wish * targetSpeed, rate * dt);
        velocity.X         = horizontal.X;
        velocity.Z         = horizontal.Z;

        float vertical = 0f;
        if (Pressed("jump"))   vertical += 1f;
        if (IsCrouching)       vertical -= 1f;
        float verticalTarget   = IsSprinting ? FlySprintSpeed : FlyVerticalSpeed;
        float verticalRate     = Mathf.Abs(vertical) > 0.001f
            ? (IsSprinting ? FlyAcceleration * 3f : FlyAcceleration)
            : FlyDeceleration;
        velocity.Y             = Mathf.MoveToward(velocity.Y, vertical * verticalTarget, verticalRate * dt);
    }

    /// <summary>How strongly a swimmer dives or climbs: the forward input, steered by the look pitch beyond a dead zone.</summary>
    public static float SwimDive(float forwardInput, float lookY, bool underwater)
    {
        // Backward input or near-zero forward input never dives or climbs.
        if (forwardInput <= 0.1f) return 0f;
        // On the surface the dead zone is wide and only looking down dives; under water a small pitch steers.
        float deadZone = underwater ? 0.17f : 0.5f;
        float overshoot = Mathf.Abs(lookY) - deadZone;
        if (overshoot <= 0f || (!underwater && lookY > 0f)) return 0f;
        // A negative result dives. Submerged with full forward input and a look Y of -0.5, the
        // overshoot is 0.33, which gives about -0.40.
        return Mathf.Sign(lookY) * Mathf.Clamp(overshoot / (1f - deadZone), 0f, 1f) * Mathf.Min(forwardInput, 1f);
    }

    /// <summary>One frame of the spring that holds the head on the surface.</summary>
    public static float SwimRiseTarget(float error, float surfaceRise, bool diving, float stiffness, float maxSpeed)
    {
        // A diver well below the surface rises slowly, without riding the surface's own motion.
        if (diving && error > 0.6f)
            return Mathf.Min(error * stiffness, 0.35f);
        // The wave's own rise rides underneath, so a crest carries the head up over it and a trough yields.
        return surfaceRise + Mathf.Clamp(error * stiffness, -maxSpeed, maxSpeed);
    }

    /// <summary>How fast the ocean surface is rising under the body — clamped, and zero unless the previous
    /// reading came from the previous physics tick.</summary>
    private float OceanSurfaceRise(float dt)
    {
        ulong tick           = Engine.GetPhysicsFrames();
        bool recentBefore    = _surfaceTick == tick - 1;
        _surfaceTick         = tick;
        // Outside the ocean the tick is cleared, so the first ocean reading after re-entry returns
        // zero instead of a jump.
        if (_water is not WaterSystem || dt <= 0f) { _surfaceTick = 0; return 0f; }
        // The surface height is the body's height plus how deep it sits under water.
        double surface       = GlobalPosition.Y + SubmersionDepth;
        double before        = _lastSurfaceY;
        _lastSurfaceY        = surface;
        if (!recentBefore) return 0f;
        // Clamped to 4 m/s either way so a skipped frame or a sudden wave cannot launch the head.
        return Mathf.Clamp((float)((surface - before) / dt), -4f, 4f);
    }

    /// <summary>
    /// The local body's own brush sound in foliage. BushRustle sounds every other body; this one
    /// follows the body's speed, at most once every 0.35 s.
    /// </summary>
    private void UpdateFoliageFX(float dt)
    {
        _foliageCooldown = Mathf.Max(0f, _foliageCooldown - dt);
        if (!Simulated || _foliageCooldown > 0f || PlanarSpeed < 1f || !IsInsideTree()) return;
        if (GetWorld3D()?.DirectSpaceState is not { } space) return;
        Vector3 at = GlobalPosition + Vector3.Up * 0.4f;
        var query = new PhysicsPointQueryParameters3D
        {
            Position = at,
            CollisionMask = FoliageHitbox.Layer,
            CollideWithAreas = true,
            CollideWithBodies = false,
        };
        if (space.IntersectPoint(query, 1).Count == 0) return;
        _foliageCooldown = 0.35f;
        Sfx.Play(SfxCue.FoliageBrush, at, -6f + Mathf.Min(PlanarSpeed, 5f));
    }
}
