/*
 * Moves the player body and keeps its presentation in step with that movement. UpdateMedium
 * decides between ground, air and water and fills the water fields (depths, flow, wading).
 * ApplySwim, ApplyWadeCurrent, UpdateWaterFX and PublishAnimationState then read those fields.
 * Input flows from MoveAxis through ReadWishDirection into ResolveTargetSpeed and ApplyHorizontal,
 * while UpdateTimers feeds the jump buffer and coyote timers that ApplyVertical uses. _modelYaw is
 * shared by facing, directional clamping, the animation blend and network state. ApplyNetworkState
 * drives a remote proxy from received values instead of input and reuses the same effect updaters.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Water;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Actor.Player;

public partial class PlayerController : CharacterBody3D
{
    /// <summary>
    /// While positive, ApplyHorizontal scales horizontal acceleration to 12%, so a staggered player
    /// barely changes speed or direction.
    /// </summary>
    private float _staggerTimer;

    /// <summary>
    /// Checks run from most to least specific, and the first match wins: a build piece touched this
    /// frame, a build surface hit by a short vertical ray on mask 64, standing more than 0.3 above
    /// terrain, road paint, and finally the biome combined with weather. A missing world runtime
    /// falls back to grass.
    /// </summary>
    private Audio.Surface SurfaceUnderfoot(Vector3 atPosition)
    {
        for (int i = 0; i < GetSlideCollisionCount(); i++)
        {
            if (GetSlideCollision(i).GetCollider(0) is World.Building.BuildPiece)
            {
                return Audio.Surface.Wood;
            }
        }
        // Simulated bodies skip the physics ray and rely only on slide collisions and the terrain
        // and road checks below.
        if (!Simulated)
        {
            PhysicsDirectSpaceState3D space = GetWorld3D()?.DirectSpaceState;
            if (space is not null
                && Rays.Cast(space, atPosition + Vector3.Up * 0.3f, atPosition + Vector3.Down * 0.3f,
                    64u).Collided)
            {
                return Audio.Surface.Wood;
            }
        }
        WorldRuntime runtime = WorldRuntime.Current;
        if (runtime is null)
        {
            return Audio.Surface.Grass;
        }
        // Standing on a floor while 0.3 or more above the terrain height means the body rests on
        // some structure rather than the ground, so it is treated as wood.
        if (atPosition.Y - runtime.HeightAt(atPosition.X, atPosition.Z) > 0.3f && IsOnFloor())
        {
            return Audio.Surface.Wood;
        }
        World.Gen.Civil.RoadPaint paint = runtime.Field.Civil.Paint(atPosition.X, atPosition.Z, 1f);
        if (paint.HalfWidth > 0f)
        {
            // Example: with HalfWidth 2 and Lateral -2.5, across is 2.5. That is past the road
            // edge but within 2.9, so the result is gravel from the shoulder band.
            float across = Mathf.Abs(paint.Lateral);
            if (across <= paint.HalfWidth)
            {
                return paint.Along < 0f ? Audio.Surface.Gravel : Audio.Surface.Rock;
            }
            if (across <= paint.HalfWidth + 0.9f)
            {
                return Audio.Surface.Gravel;
            }
        }
        float cover = WeatherManager.Instance?.SnowCover ?? 0f;
        float wetness = WeatherManager.Instance?.SurfaceWetness ?? 0f;
        // Shelter counts from either the player's vitals or the animal field at this point, so
        // covered spots can report a dry or snow-free surface in bad weather.
        bool sheltered = Vitals?.IsSheltered == true || World.Life.AnimalField.Current?.IsSheltered(atPosition) == true;
        return Audio.Sfx.SurfaceOf(runtime.BiomeAt(atPosition.X, atPosition.Z), cover, wetness, sheltered);
    }

    private Audio.Surface SurfaceUnderfoot() => SurfaceUnderfoot(GlobalPosition);

    /// <summary>
    /// Cooldowns tick down before any early return, so they keep expiring even while the player is
    /// out of water.
    /// </summary>
    private void UpdateWaterFX(float dt)
    {
        _swimWakeCooldown -= dt;
        _swimRippleCooldown -= dt;

        // Entry effects fire only on the frame immersion turns from false to true. Wading counts
        // as immersion, so stepping into shallow water also splashes.
        bool immersed = Medium == MovementMedium.Water || IsWading;
        if (immersed && !_wasInWater)
        {
            float entrySpeed = Mathf.Abs(Velocity.Y);
            if (entrySpeed > 1f)
            {
                World.Water.WaterSplashFX.SpawnPlunge(GlobalPosition, entrySpeed, 70f, GetTree().Root);
                // The value passed with the splash grows with entry speed and is clamped to [-8,
                // 3]. Example: speed 4 gives (4-6)*0.8 = -1.6, and speed 12 gives 4.8, which is
                // clamped to 3.
                Audio.Sfx.Play(Audio.SfxCue.Splash, GlobalPosition, Mathf.Clamp((entrySpeed - 6f) * 0.8f, -8f, 3f));
            }
            else
            {
                World.Water.WaterSplashFX.SpawnFootstep(GlobalPosition, 1f, GetTree().Root);
            }
        }
        // This is updated before the HasWaterAt check, so leaving the water is recorded even when
        // the water system reports nothing here.
        _wasInWater = immersed;

        if (World.Water.WaterSystem.Instance is null || !World.Water.WaterSystem.Instance.HasWaterAt(GlobalPosition))
        {
            return;
        }

        var planarV = new Vector3(Velocity.X, 0f, Velocity.Z);
        float speed = planarV.Length();
        if (Medium == MovementMedium.Water)
        {
            if (speed > 0.35f)
            {
                // The stroke splash and sound play only when the wake is actually registered,
                // which the 0.20 cooldown limits. The splash is placed 0.4 ahead along the planar
                // direction of travel.
                if (World.Water.WaterSystem.Instance.RegisterWakeWithCooldown(GlobalPosition, planarV, 0.8f, 0.85f, ref _swimWakeCooldown, 0.20f))
                {
                    World.Water.WaterSplashFX.SpawnSwimStroke(GlobalPosition + planarV.Normalized() * 0.4f, 0.9f, GetTree().Root);
                    Audio.Sfx.Play(Audio.SfxCue.SwimStroke, GlobalPosition, 0f);
                }
                World.Water.WaterSystem.Instance.RegisterRippleWithCooldown(GlobalPosition, 0.35f, ref _swimRippleCooldown, 0.35f);
            }
        }
        else if (IsWading && !_footstepDetector.IsConfigured && speed > HeavyChargeFrom)
        {
            // Planar distance accumulates until one stride is covered: 1 unit walking, 1.5
            // sprinting. The counter then resets to zero, and leftover distance is dropped.
            _wadeDistance += speed * dt;
            float stride = IsSprinting ? 1.5f : 1f;
            if (_wadeDistance >= stride)
            {
                _wadeDistance = 0f;
                World.Water.WaterSplashFX.SpawnFootstep(GlobalPosition, IsSprinting ? 1.3f : 0.8f, GetTree().Root);
                Audio.Sfx.Play(Audio.SfxCue.Wade, GlobalPosition, IsSprinting ? 2f : -2f);
                World.Water.WaterSystem.Instance.RegisterRipple(GlobalPosition, IsSprinting ? 0.45f : StepGrace);
                World.Water.WaterSystem.Instance.RegisterWake(GlobalPosition, planarV, 0.65f, 0.5f);
            }
        }
    }

    /// <summary>
    /// Sets the water fields and Medium. Fly is never overwritten here; only UpdateTimers toggles
    /// in and out of it.
    /// </summary>
    private void UpdateMedium(bool grounded)
    {
        WaterVolume water = FindWater();
        // A water volume found by the overlap query takes priority. The global ocean is used only
        // when no volume is found and the wave surface is above the feet.
        if (water is null && World.Water.WaterSystem.Instance is World.Water.WaterSystem ocean && InOcean(ocean))
        {
            water = ocean;
        }
        _water = water;
        if (water is null)
        {
            SubmersionDepth = 0f;
            // -100 keeps HeadDepth far negative out of water, so IsSubmerged-style comparisons
            // against zero stay false.
            HeadDepth = -100f;
            IsSubmerged = false;
            WaterDepth = 0f;
            IsWading = false;
            WaterFlow = Vector3.Zero;
            if (Medium != MovementMedium.Fly)
            {
                Medium = grounded ? MovementMedium.Ground : MovementMedium.Air;
            }
            return;
        }

        SubmersionDepth = water.DepthAt(GlobalPosition);
        WaterDepth = DepthOverFloor(water);
        WaterFlow = water.Flow;
        // Crouching lowers the head probe to 1.15, so a crouched player can become submerged in
        // water that a standing player's head clears.
        float headHeight = IsCrouching ? 1.15f : HeadHeight;
        Vector3 head = GlobalPosition + Vector3.Up * headHeight;
        HeadDepth = water.DepthAt(head);
        IsSubmerged = HeadDepth > 0f;

        // Hysteresis: entering swimming needs WaterDepth >= SwimDepth, but staying in it only
        // needs more than SwimDepth - SwimExitMargin. Example: with SwimDepth 1.2 and margin 0.2,
        // the player starts swimming at 1.2 and stops only at 1.0 or shallower, which avoids
        // flicker at the threshold.
        bool swimming = Medium == MovementMedium.Water
            ? WaterDepth > SwimDepth - SwimExitMargin
            : WaterDepth >= SwimDepth;
        // Wading means the feet are in water but the depth does not qualify as swimming.
        IsWading = !swimming && SubmersionDepth > 0f;
        if (Medium != MovementMedium.Fly)
        {
            Medium = swimming ? MovementMedium.Water : grounded ? MovementMedium.Ground : MovementMedium.Air;
        }
    }

    /// <summary>
    /// The probe sits 0.1 above the feet, and the wave height must reach it, so a trough below the
    /// feet does not count as being in the ocean.
    /// </summary>
    private bool InOcean(World.Water.WaterSystem ocean)
    {
        Vector3 probe = GlobalPosition + Vector3.Up * 0.1f;
        return ocean.HasWaterAt(probe) && ocean.GetWaveHeight(probe) >= probe.Y;
    }

    /// <summary>
    /// Casts from 0.3 above the feet down SwimDepth + 3 and returns the distance from the water
    /// surface to the hit floor. With no floor hit it returns the full probe length, which always
    /// exceeds SwimDepth, so bottomless water counts as swimmable.
    /// </summary>
    private float DepthOverFloor(WaterVolume water)
    {
        float probe = SwimDepth + 3f;
        Vector3 top = GlobalPosition + Vector3.Up * 0.3f;
        Vector3 bottom = top + Vector3.Down * probe;
        RayHit hit = Rays.Cast(GetWorld3D().DirectSpaceState, top, bottom, CollisionMask, GetRid());
        return hit.Collided ? water.SurfaceAt(GlobalPosition) - hit.Position.Y : probe;
    }

    /// <summary>
    /// Queries up to 4 overlapping shapes at a point 0.1 above the feet and keeps the water volume
    /// with the highest surface that is not below that point. Volumes whose surface is under the
    /// point are ignored, and on equal surfaces the first result is kept.
    /// </summary>
    private WaterVolume FindWater()
    {
        World3D world = GetWorld3D();
        if (world is null)
        {
            return null;
        }
        PhysicsDirectSpaceState3D space = world.DirectSpaceState;
        WaterVolume best = null;
        float bestSurface = float.NegativeInfinity;

        var point = GlobalPosition + Vector3.Up * 0.1f;
        foreach (Godot.Collections.Dictionary result in Rays.At(space, point, WaterMask, true, 4))
        {
            if (result[Interned.Key("collider")].As<GodotObject>() is not WaterVolume volume)
            {
                continue;
            }
            float top = volume.SurfaceAt(point);
            if (top < point.Y || top <= bestSurface)
            {
                continue;
            }
            best = volume;
            bestSurface = top;
        }
        return best;
    }

    /// <summary>
    /// Fly resets the jog and walk flags because ResolveTargetSpeed is not used in this mode.
    /// Sprint and crouch are read directly from input.
    /// </summary>
    private void ApplyFly(ref Vector3 velocity, Vector3 wish, float dt)
    {
        IsSprinting = Pressed("sprint");
        IsCrouching = Pressed("crouch");
        IsJogging = false;
        IsWalking = false;
        float speed = IsSprinting ? FlySprintSpeed : FlySpeed;
        // Accelerating uses FlyAcceleration, tripled while sprinting. With no input,
        // FlyDeceleration brings the velocity to rest.
        float acceleration = wish.LengthSquared() > 0.0001f
            ? IsSprinting ? FlyAcceleration * 3f : FlyAcceleration
            : FlyDeceleration;
        var horizontal = new Vector3(velocity.X, 0f, velocity.Z).MoveToward(wish * speed, acceleration * dt);
        velocity.X = horizontal.X;
        velocity.Z = horizontal.Z;

        float vertical = 0f;
        // Jump and crouch add +1 and -1. Holding both gives 0, so vertical motion decelerates to a
        // stop.
        if (Pressed("jump"))
        {
            vertical++;
        }
        if (IsCrouching)
        {
            vertical--;
        }
        // Sprinting reuses FlySprintSpeed for the vertical target as well, so climbing and diving
        // match the horizontal sprint speed.
        float verticalTarget = IsSprinting ? FlySprintSpeed : FlyVerticalSpeed;
        float verticalAcceleration = Mathf.Abs(vertical) > 0.001f
            ? IsSprinting ? FlyAcceleration * 3f : FlyAcceleration
            : FlyDeceleration;
        velocity.Y = Mathf.MoveToward(velocity.Y, vertical * verticalTarget, verticalAcceleration * dt);
    }

    private void ApplySwim(ref Vector3 velocity, Vector3 wish, float dt)
    {
        IsSprinting = false;
        IsCrouching = false;
        IsJogging = false;
        IsWalking = false;

        // The target includes WaterFlow, so with no input the swimmer settles to the current's
        // velocity instead of stopping.
        var horizontal = new Vector3(velocity.X, 0f, velocity.Z)
            .MoveToward(WaterFlow + wish * SwimSpeed, SwimAcceleration * dt);
        velocity.X = horizontal.X;
        velocity.Z = horizontal.Z;

        float vertical = 0f;
        if (Pressed("jump"))
        {
            vertical++;
        }
        if (Pressed("crouch"))
        {
            vertical--;
        }
        float verticalTarget;
        if (Mathf.Abs(vertical) > 0.001f)
        {
            verticalTarget = vertical * SwimVerticalSpeed;
        }
        else
        {
            // Without vertical input, a spring pulls the body toward FloatDepth. Example:
            // submersion 1.5, FloatDepth 1.2 and stiffness 4 give a target of 1.2 upward, clamped
            // to ±SwimVerticalSpeed. Being shallower than FloatDepth gives a negative target,
            // which sinks the body back down.
            verticalTarget = Mathf.Clamp(
                (SubmersionDepth - FloatDepth) * BuoyancyStiffness,
                -SwimVerticalSpeed,
                SwimVerticalSpeed);
        }
        velocity.Y = Mathf.MoveToward(velocity.Y, verticalTarget, SwimAcceleration * dt);
    }

    /// <summary>
    /// The drift scales with immersion up to WadeCurrentDepth. Example: submersion 0.3 with
    /// WadeCurrentDepth 0.6 gives half the drift. The target is the current velocity plus the
    /// drift, so each frame adds at most SwimAcceleration*dt in the flow direction.
    /// </summary>
    private void ApplyWadeCurrent(ref Vector3 velocity, float dt)
    {
        if (!IsWading || WaterFlow.LengthSquared() < 0.0001f)
        {
            return;
        }
        float immersion = Mathf.Clamp(SubmersionDepth / WadeCurrentDepth, 0f, 1f);
        Vector3 drift = WaterFlow * WadeCurrentFactor * immersion;
        var horizontal = new Vector3(velocity.X, 0f, velocity.Z);
        var target = horizontal + drift;
        horizontal = horizontal.MoveToward(target, SwimAcceleration * dt);
        velocity.X = horizontal.X;
        velocity.Z = horizontal.Z;
    }

    private void UpdateTimers(float dt, bool grounded)
    {
        // Coyote time is refilled every grounded frame and only drains while airborne, so a jump
        // stays allowed briefly after walking off an edge.
        _coyoteTimer = grounded ? CoyoteTime : Mathf.Max(0f, _coyoteTimer - dt);
        _jumpDoubleTapTimer = Mathf.Max(0f, _jumpDoubleTapTimer - dt);
        if (JustPressed("jump"))
        {
            // A second jump press within 0.3 seconds toggles Fly. Both timers are cleared, so the
            // second press does not also trigger a normal jump.
            if (_jumpDoubleTapTimer > 0f)
            {
                Medium = Medium == MovementMedium.Fly
                    ? (grounded ? MovementMedium.Ground : MovementMedium.Air)
                    : MovementMedium.Fly;
                _jumpDoubleTapTimer = 0f;
                _jumpBufferTimer = 0f;
            }
            else
            {
                _jumpDoubleTapTimer = 0.3f;
                _jumpBufferTimer = JumpBufferTime;
            }
        }
        else
        {
            // The buffer decays only on frames without a fresh press, because a press has just
            // refilled it.
            _jumpBufferTimer = Mathf.Max(0f, _jumpBufferTimer - dt);
        }
    }

    private Vector3 ReadWishDirection(Basis cameraBasis)
    {
        var axis = MoveAxis();
        if (axis.LengthSquared() < 0.0001f)
        {
            return Vector3.Zero;
        }
        // Snapping rounds the stick angle to the nearest multiple of 45 degrees and keeps its
        // magnitude, capped at 1. Example: an angle of -0.405 rad divided by π/4 is about -0.52,
        // which rounds to -1, so the axis snaps to -π/4.
        if (EightWaySnap)
        {
            float angle = axis.Angle();
            angle = Mathf.Round(angle / (Mathf.Pi / 4f)) * (Mathf.Pi / 4f);
            axis = Vector2.FromAngle(angle) * Mathf.Min(axis.Length(), 1f);
        }
        else if (axis.LengthSquared() > 1f)
        {
            axis = axis.Normalized();
        }

        Vector3 right = Flatten(cameraBasis.X);
        Vector3 forward = Flatten(-cameraBasis.Z);
        // When the camera looks straight down, its forward vector flattens to zero, so the
        // camera's up vector is used as forward instead.
        if (forward.LengthSquared() < 0.0001f)
        {
            forward = Flatten(cameraBasis.Y);
        }
        // The axis Y is negated because GetVector reports move_forward as negative Y, while
        // forward should add along the camera's facing.
        return (right * axis.X + forward * -axis.Y).LimitLength(1f);
    }

    /// <summary>
    /// Drops the vertical part and normalizes. A near-vertical input returns zero rather than an
    /// unstable normalization.
    /// </summary>
    private static Vector3 Flatten(Vector3 v)
    {
        v.Y = 0f;
        return v.LengthSquared() > 0.0001f ? v.Normalized() : Vector3.Zero;
    }

    /// <summary>
    /// Without an active camera, this uses the body's own basis when in the tree, otherwise
    /// identity, so the wish direction still resolves.
    /// </summary>
    private Basis GetCameraBasis()
    {
        Camera3D camera = GetViewport()?.GetCamera3D();
        if (camera is null)
        {
            return IsInsideTree() ? GlobalTransform.Basis : Basis.Identity;
        }
        return camera.GlobalTransform.Basis;
    }

    /// <summary>
    /// Sets the movement-mode flags as a side effect and returns the capped planar speed. Vitals
    /// and inventory nodes are looked up lazily and cached, and missing vitals allow both sprinting
    /// and jogging.
    /// </summary>
    internal float ResolveTargetSpeed(Vector3 wish)
    {
        if (_vitals is null)
        {
            _vitals = GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        }
        bool canSprint = _vitals?.CanSprint ?? true;
        bool canJog = _vitals?.CanJog ?? true;

        if (_inventory is null)
        {
            _inventory = GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
        }
        bool gunRaised = false;

        float loadFactor = 1f;

        bool moving = wish.LengthSquared() > 0.0001f;
        // Attacking skips the flag updates below and allows only 35% of walk speed.
        if (IsAttacking)
        {
            return moving ? WalkSpeed * 0.35f * loadFactor : 0f;
        }
        if (IsCharging)
        {
            IsSprinting = false;
            IsJogging = false;
            IsWalking = moving;
            return moving ? WalkSpeed * ChargeMoveFactor * loadFactor : 0f;
        }

        IsCrouching = Pressed("crouch");
        IsSprinting = !IsCrouching && !gunRaised && canSprint && Pressed("sprint") && moving;
        bool walkOnly = !canJog || gunRaised;
        // A partial stick tilt under 0.9 counts as holding walk, so analog input walks without the
        // walk action.
        bool walkHeld = Pressed("walk") || wish.Length() < 0.9f;
        IsWalking = !IsCrouching && !IsSprinting && moving && (walkOnly || walkHeld);
        IsJogging = !IsCrouching && !IsSprinting && !IsWalking && moving;
        if (GunRaised && IsSprinting)
        {
            IsSprinting = false;
            IsJogging = moving && !IsWalking;
        }
        // Aiming downgrades jogging to walking. Sprinting is already excluded by the gun-raised
        // check above.
        if (IsAiming && IsJogging)
        {
            IsJogging = false;
            IsWalking = true;
        }

        float maxSpeed = IsCrouching
            ? CrouchSpeed
            : IsSprinting ? SprintSpeed : IsWalking ? WalkSpeed : RunSpeed;
        // On stairs, non-sprint speeds above StairJogSpeed blend toward it by _stairBlend.
        // Example: RunSpeed 5, StairJogSpeed 3 and blend 0.5 give 4.
        if (!IsSprinting && maxSpeed > StairJogSpeed)
        {
            maxSpeed = Mathf.Lerp(maxSpeed, StairJogSpeed, _stairBlend);
        }
        maxSpeed *= loadFactor * (_vitals?.PainSpeedFactor ?? 1f);

        // Speed is then scaled by pain, by the footing's speed factor, and by WadeSpeedFactor
        // while wading, in that order. These are all multiplications, so the order does not change
        // the result.
        maxSpeed *= Footing.FootSpeed;

        if (IsWading)
        {
            maxSpeed *= WadeSpeedFactor;
        }
        return maxSpeed;
    }

    /// <summary>
    /// Reprobes the ground surface at most every 250 ms unless the body has moved 1 unit or more
    /// since the last probe. Both conditions must hold to reuse the cached Footing.
    /// </summary>
    private void RefreshFooting()
    {
        ulong now = Godot.Time.GetTicksMsec();
        Vector3 position = GlobalPosition;
        if (now - _footingMsec < 250u && _footingProbe.DistanceSquaredTo(position) < 1f)
        {
            return;
        }
        _footingMsec = now;
        _footingProbe = position;
        Footing = GroundSurface.At(position, true);
    }

    private void ApplyHorizontal(ref Vector3 velocity, Vector3 wish, float targetSpeed, bool grounded, float dt)
    {
        var horizontal = new Vector3(velocity.X, 0f, velocity.Z);
        // The target is clamped per direction relative to the model's yaw, so backward and
        // sideways speeds stay below forward speed.
        Vector3 target = ClampDirectional(wish * targetSpeed, targetSpeed);
        float acceleration = wish.LengthSquared() > 0.0001f ? Acceleration : Deceleration;
        // Airborne control scales acceleration by AirControl. On the ground, the cached footing's
        // grip scales it instead, so slippery surfaces respond more slowly.
        if (!grounded)
        {
            acceleration *= AirControl;
        }
        else
        {
            RefreshFooting();
            acceleration *= Footing.FootGrip;
        }
        if (_staggerTimer > 0f)
        {
            acceleration *= 0.12f;
        }
        horizontal = horizontal.MoveToward(target, acceleration * dt);
        velocity.X = horizontal.X;
        velocity.Z = horizontal.Z;
    }

    /// <summary>
    /// Rotates the target into model space, where forward is -Z. It clamps forward to
    /// [-MaxBackwardSpeed, forwardLimit] and strafe to ±MaxStrafeSpeed, then rotates back. Example:
    /// a pure sideways target of 5 with MaxStrafeSpeed 3 comes out as 3 sideways.
    /// </summary>
    private Vector3 ClampDirectional(Vector3 target, float forwardLimit)
    {
        if (target.LengthSquared() < 0.0001f)
        {
            return target;
        }
        Vector3 local = target.Rotated(Vector3.Up, -_modelYaw);
        float forward = -local.Z;
        float strafe = local.X;
        forward = Mathf.Clamp(forward, -MaxBackwardSpeed, forwardLimit);
        strafe = Mathf.Clamp(strafe, -MaxStrafeSpeed, MaxStrafeSpeed);
        return new Vector3(strafe, 0f, -forward).Rotated(Vector3.Up, _modelYaw);
    }

    private void ApplyVertical(ref Vector3 velocity, bool grounded, float dt)
    {
        if (!grounded)
        {
            velocity.Y -= _gravity * dt;
        }
        else if (velocity.Y < 0f)
        {
            // While grounded, downward speed is held at -0.1 instead of zero, so the body keeps
            // pressing into the floor and does not build up fall speed.
            velocity.Y = -0.1f;
        }

        // A jump first starts a takeoff delay and launches only when the delay expires, with v =
        // sqrt(2gh). Example: g 9.8 and JumpHeight 1.2 give about 4.85.
        if (_takeoffTimer > 0f)
        {
            _takeoffTimer -= dt;
            if (_takeoffTimer <= 0f)
            {
                _takeoffTimer = 0f;
                velocity.Y = Mathf.Sqrt(2f * _gravity * JumpHeight);
                JumpedThisFrame = true;
            }
        }
        else if (!IsAttacking && !IsCharging && _jumpBufferTimer > 0f && _coyoteTimer > 0f)
        {
            _jumpBufferTimer = 0f;
            _coyoteTimer = 0f;
            // The minimum of 0.0001 keeps the timer positive, so the launch happens on a later
            // frame even when JumpAnticipation is zero.
            _takeoffTimer = Mathf.Max(JumpAnticipation, 0.0001f);
        }
    }

    private void UpdateLandingPrediction()
    {
        float fallSpeed = -Velocity.Y;
        if (Medium != MovementMedium.Air || fallSpeed <= 0f)
        {
            TimeToLand = float.PositiveInfinity;
            return;
        }

        // The ray length is the distance fallen in one second at constant gravity (v + g/2), so
        // only landings about a second away are predicted.
        float horizon = fallSpeed + 0.5f * _gravity;
        Vector3 probe = GlobalPosition + Vector3.Up * 0.1f;
        RayHit hit = Rays.Cast(GetWorld3D().DirectSpaceState, probe, probe + Vector3.Down * horizon,
            CollisionMask, GetRid());
        if (!hit.Collided)
        {
            TimeToLand = float.PositiveInfinity;
            return;
        }

        float drop = Mathf.Max(0f, GlobalPosition.Y - hit.Position.Y);
        // Solves drop = v*t + g*t²/2 for t. Example: fall speed 2, gravity 10 and a drop of 1.2
        // give (sqrt(4 + 24) - 2) / 10 ≈ 0.33 s.
        TimeToLand = (Mathf.Sqrt(fallSpeed * fallSpeed + 2f * _gravity * drop) - fallSpeed) / _gravity;
    }

    private void UpdateFacing(Basis cameraBasis, Vector3 wish, float dt)
    {
        if (_model is null)
        {
            return;
        }

        float targetYaw;
        float maxStep;
        // First-person view, or aiming with a firearm, snaps the model to the camera yaw with no
        // turn-rate limit.
        if (_isFirstPersonVisuals || (IsAiming && HoldingFirearm))
        {
            targetYaw = Mathf.Atan2(cameraBasis.Z.X, cameraBasis.Z.Z);
            _modelYaw = targetYaw;
            Vector3 fpRotation = _model.Rotation;
            fpRotation.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
            _model.Rotation = fpRotation;
            return;
        }

        // Attacking, charging, a raised gun or leaning turns toward the camera yaw at 1.5 times
        // the normal turn speed.
        if (IsAttacking || IsCharging || GunRaised || Mathf.Abs(Lean) > 0.01f)
        {
            float gunYaw = Mathf.Atan2(cameraBasis.Z.X, cameraBasis.Z.Z);
            float step = Mathf.DegToRad(TurnSpeed * 1.5f) * dt;
            _modelYaw = RotateToward(_modelYaw, gunYaw, step);
            Vector3 rotation = _model.Rotation;
            rotation.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
            _model.Rotation = rotation;
            return;
        }

        if (Facing == MoveFacing.Headings)
        {
            targetYaw = Mathf.Atan2(cameraBasis.Z.X, cameraBasis.Z.Z);
        }
        else if (wish.LengthSquared() > 0.0001f)
        {
            // Otherwise the model faces the movement direction. -X and -Z are used because model
            // forward is -Z. With no input, the current yaw is kept.
            targetYaw = Mathf.Atan2(-wish.X, -wish.Z);
        }
        else
        {
            return;
        }

        maxStep = Mathf.DegToRad(TurnSpeed) * dt;
        _modelYaw = RotateToward(_modelYaw, targetYaw, maxStep);
        Vector3 lookRotation = _model.Rotation;
        lookRotation.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
        _model.Rotation = lookRotation;
    }

    /// <summary>
    /// Returns the first point hit along the camera's center ray up to maxDistance, excluding this
    /// body. Without a camera, it projects from the body's own forward direction.
    /// </summary>
    public Vector3 GetAimPoint(float maxDistance = 500f, uint collisionMask = 1u)
    {
        Camera3D camera = GetViewport()?.GetCamera3D();
        if (camera is null)
        {
            return GlobalPosition - GlobalTransform.Basis.Z * maxDistance;
        }
        Vector3 origin = camera.GlobalPosition;
        var forward = -camera.GlobalTransform.Basis.Z;
        var end = origin + forward * maxDistance;
        PhysicsDirectSpaceState3D space = GetWorld3D()?.DirectSpaceState;
        if (space is null)
        {
            return end;
        }
        RayHit hit = Rays.Cast(space, origin, end, collisionMask, GetRid());
        return hit.Collided ? hit.Position : end;
    }

    /// <summary>
    /// Wraps the difference to [-π, π] so the turn takes the short way. Example: from 170° to -170°
    /// gives a delta of -340°, which wraps to +20°.
    /// </summary>
    private static float RotateToward(float from, float to, float maxStep)
    {
        float delta = Mathf.Wrap(to - from, -Mathf.Pi, Mathf.Pi);
        return from + Mathf.Clamp(delta, -maxStep, maxStep);
    }

    /// <summary>
    /// Every input read goes through InputEnabled, so disabling input also stops sprinting,
    /// crouching and jumping inside the movement modes.
    /// </summary>
    private bool Pressed(string action)
        => InputEnabled && Input.IsActionPressed(Interned.Name(action));

    private bool JustPressed(string action)
        => InputEnabled && Input.IsActionJustPressed(Interned.Name(action));

    private Vector2 MoveAxis()
    {
        if (!InputEnabled)
        {
            return Vector2.Zero;
        }
        return Input.GetVector(
            Interned.Name("move_left"), Interned.Name("move_right"),
            Interned.Name("move_forward"), Interned.Name("move_back"));
    }

    /// <summary>
    /// Sets the yaw and applies it to the model immediately, fetching the model lazily if it has
    /// not been cached yet.
    /// </summary>
    public void SetFacing(float modelYaw)
    {
        _modelYaw = modelYaw;
        if (_model is null)
        {
            _model = GetNodeOrNull<Node3D>(ModelPath);
        }
        if (_model is not null)
        {
            Vector3 rotation = _model.Rotation;
            rotation.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
            _model.Rotation = rotation;
        }
    }

    public void ApplyNetworkState(Vector3 position, float modelYaw, Vector3 velocity,
        MovementMedium medium, bool grounded, bool sprinting, bool crouching, bool wading)
    {
        // While seated, the received position and velocity are ignored. Only the view direction,
        // built from yaw and AimPitch, and the firearm state are updated.
        if (IsSeated)
        {
            var seatedLook = new Vector3(-Mathf.Sin(modelYaw), 0f, -Mathf.Cos(modelYaw));
            seatedLook = seatedLook.Rotated(new Vector3(Mathf.Cos(modelYaw), 0f, -Mathf.Sin(modelYaw)), AimPitch);
            ViewDirection = seatedLook.Normalized();
            PublishAnimationState();
            StepRemoteFirearm((float)GetPhysicsProcessDeltaTime());
            return;
        }
        if (IsSleeping)
        {
            PinToBed();
            PublishAnimationState();
            return;
        }
        GlobalPosition = position;
        Velocity = velocity;
        Medium = medium;
        IsSprinting = sprinting;
        IsCrouching = crouching;
        IsWading = wading;
        var planarV = new Vector3(velocity.X, 0f, velocity.Z);
        float planarSpeed = planarV.Length();
        // Walk and jog are inferred from planar speed, split at the midpoint of WalkSpeed and
        // RunSpeed. Example: walk 2 and run 5 put the split at 3.5.
        IsWalking = !crouching && !sprinting && planarSpeed > 0.01f && planarSpeed < (RunSpeed + WalkSpeed) * 0.5f;
        IsJogging = !crouching && !sprinting && planarSpeed >= (RunSpeed + WalkSpeed) * 0.5f;

        // These comparisons read _wasGrounded before it is updated, so they detect the frame on
        // which the grounded state changes.
        JumpedThisFrame = medium == MovementMedium.Air && _wasGrounded;
        LandedThisFrame = grounded && !_wasGrounded && medium != MovementMedium.Water;
        _wasGrounded = grounded;
        TimeToLand = float.PositiveInfinity;

        _modelYaw = modelYaw;
        if (_model is not null)
        {
            Vector3 rotation = _model.Rotation;
            rotation.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
            _model.Rotation = rotation;
        }
        var look = new Vector3(-Mathf.Sin(_modelYaw), 0f, -Mathf.Cos(_modelYaw));
        look = look.Rotated(new Vector3(Mathf.Cos(_modelYaw), 0f, -Mathf.Sin(_modelYaw)), AimPitch);
        ViewDirection = look.Normalized();
        PublishAnimationState();

        float dt = (float)GetPhysicsProcessDeltaTime();
        UpdateAttack(dt);
        StepRemoteFirearm(dt);
        // Keeps the highest fall speed seen across airborne frames, so the landing footstep gets
        // the peak speed. It is cleared only after UpdateFootsteps has used it on a grounded
        // frame.
        float fallSpeed = Mathf.Max(_proxyFallSpeed, -velocity.Y);
        UpdateFootsteps(dt, grounded, fallSpeed);
        _proxyFallSpeed = grounded ? 0f : fallSpeed;
        UpdateWaterFX(dt);
        UpdateFoliageFX(dt);
    }

    private void PublishAnimationState()
    {
        var planar = new Vector3(Velocity.X, 0f, Velocity.Z);
        PlanarSpeed = planar.Length();
        // In water the current is subtracted, so drifting with the flow does not animate as
        // walking. The local frame gives strafe on X and forward as -Z.
        var ground = Medium == MovementMedium.Water ? planar - WaterFlow : planar;
        var local = ground.Rotated(Vector3.Up, -_modelYaw);
        LocomotionBlend = new Vector2(local.X, -local.Z);
    }

    /// <summary>
    /// Runs once, guarded by _socketOffset. The footstep detector and wrist link are bound to
    /// whichever skeleton is found even when it has no RightHand bone. A weapon socket is created
    /// only when that bone exists.
    /// </summary>
    public void SetupWeaponSocket()
    {
        if (_socketOffset is not null || _model is null)
        {
            return;
        }
        _skeleton = _model.FindChild("GeneralSkeleton", true, false) as Skeleton3D
            ?? _model.FindChild("Skeleton3D", true, false) as Skeleton3D;
        if (_skeleton is null)
        {
            return;
        }

        _footstepDetector.Bind(_skeleton);
        WristLink.Attach(_skeleton, this);

        if (_skeleton.FindBone("RightHand") < 0)
        {
            return;
        }

        _weaponAttachment = new BoneAttachment3D
        {
            Name = "WeaponAttachment",
            BoneName = "RightHand",
        };
        _skeleton.AddChild(_weaponAttachment);

        _socketOffset = new Node3D { Name = "SocketOffset" };
        _weaponAttachment.AddChild(_socketOffset);

        ApplySocketTransform();
    }

    public void ApplySocketTransform()
    {
        if (_socketOffset is null)
        {
            return;
        }

        Vector3 degrees = new(0f, 0f, -90f);
        Vector3 position = new(0.02f, 0.075f, -0.012f);
        Vector3 positionFemale = new(0.01f, 0.085f, -0.010f);
        // Firearm settings are applied last and override the light-holding values when both flags
        // are set.
        if (HoldingLight)
        {
            degrees = new Vector3(105f, -60f, -495f);
            position = new Vector3(0.1f, 0.08f, 0.04f);
            positionFemale = position;
        }
        if (HoldingFirearm)
        {
            degrees = Hold.SocketDegrees;
            position = Hold.SocketPosition;
            positionFemale = Hold.SocketPosition;
        }
        // The body type selects which of the two position sets is written. Rotation is the same in
        // both branches.
        if (Body == BodyType.Female)
        {
            _socketOffset.Position = position;
            _socketOffset.RotationDegrees = degrees;
        }
        else
        {
            _socketOffset.Position = positionFemale;
            _socketOffset.RotationDegrees = degrees;
        }
    }

    public string WornKey
    {
        get
        {
            string worn = _model is not null ? Actor.Body.Outfit.For(_model)?.WornKey ?? string.Empty : string.Empty;
            if (OffHandItemId.Length > 0)
            {
                // The off-hand item is appended with a comma, or stands alone when nothing is
                // worn.
                return worn.Length > 0 ? worn + "," + OffHandItemId : OffHandItemId;
            }
            return worn;
        }
    }

    public void Dress(System.Collections.Generic.IEnumerable<string> itemIds)
    {
        // The sequence is materialized once because it is enumerated twice, by DressOffHand and by
        // Wear.
        itemIds = itemIds.ToList();
        DressOffHand(itemIds);
        if (_model is null)
        {
            _model = GetNodeOrNull<Node3D>(ModelPath);
        }
        if (_model is not null)
        {
            Actor.Body.CharacterModel.Wear(_model, itemIds);
            // First-person visuals are reapplied after wearing, so newly added items follow the
            // current view mode.
            if (_isFirstPersonVisuals)
            {
                SetFirstPersonVisuals(true);
            }
        }
    }
}
