using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Combat;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Life.Crowd;
using Zalteno.Core.World.Streaming;
using Zalteno.Core.World.Water;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.World.Life;

/// <summary>
/// One animal in the world. Not a player: no camera and no input, and two
/// modes.
///
/// The host owns the simulation and everything a hit interacts with.
/// Where an animal is, what it does and its awareness are decided here, so
/// tracking and fleeing are the same for every player rather than whatever
/// each could see on their own.
///
/// A client's copy only shows the model. It buffers the host's snapshots
/// and plays them back about 120 ms behind, which hides multiplayer latency
/// and keeps motion looking smooth.
/// </summary>
public sealed partial class Animal : CharacterBody3D
{
    /// <summary>
    /// Leap an obstacle on purpose. Called from the general movement path each
    /// frame. Detects walls, corners and dead ends; picks a safe height.
    /// </summary>
    void UpdateStuckAndJump(float delta)
    {
        // Snapshot control stays on the host only (callers check _authority).
        if (_record.IsDead || _record.IsStaggered)
        {
            // Dead or staggered bodies keep the stuck clock at zero, so a creature doesn't leap
            // the moment it recovers.
            _record.StuckDuration = 0f;
            return;
        }

        // Track real wall contacts (walls / cave mouths / spires) so the jump can
        // aim over whatever is actually in the way instead of just the body.
        if (IsOnWall())
        {
            var n = GetWallNormal();
            // A normal with |Y| under 0.7 is more than about 45.6° from vertical, so only surfaces
            // steeper than that are recorded as faces.
            if (n.Y is < 0.7f and > -0.7f)
            {
                // Almost vertical = a wall face; keep the surface normal for later.
                var h = n with { Y = 0 };
                var len = h.Normalized();
                // Normalized leaves a zero vector at zero, so this rejects a face with no usable
                // horizontal direction.
                if (len.LengthSquared() > 0.01f)
                {
                    _record.LastObstacleNormal = len; // Godot dir is already unit
                    _record.LastObstacleTime = Time.GetTicksMsec();
                }
            }
        }

        var wantSpeed = (float)_record.Desired.Length();
        if (wantSpeed < 0.2f)
        {
            // Mind says the creature isn't trying to move any more: just wind the stuck
            // clock back (the jump may already have been issued this frame).
            _record.StuckDuration = Mathf.Max(0f, _record.StuckDuration - delta * 2f);
            return;
        }

        var horizVel = new Vector2(Velocity.X, Velocity.Z);
        var actualSpeed = horizVel.Length();

        // Are we wall-blocked or just not covering ground? A ramp slightly steeper than the
        // floor margin also reads as "on wall", and slopes of that gradient are the whole
        // terrain: counting one as a wall jammed a creature on every such hillside, which is
        // the "stuck on a bump" it kept reporting. A real face near head height sits almost
        // vertical against the hit and blocks the way, so a ramp and a fence apart.
        var wallHit =
            !OnStairs
            && IsOnWall()
            && Mathf.Abs(GetWallNormal().Y) < Mathf.Cos((FloorMaxAngle + Mathf.Pi * 0.5f) * 0.5f)
            && _alignment > 0.3f; // pushing into the face, not alongside it
        // Example: WalkSpeed 2 counts as distressed below 0.5 m/s actual while wanting at least 1
        // m/s and facing the move with alignment above 0.6.
        var distressed =
            actualSpeed < 0.25f * _record.WalkSpeed && wantSpeed >= _record.WalkSpeed * 0.5f && _alignment > 0.6f;

        if (wallHit || distressed)
        {
            _record.StuckDuration += delta;
        }
        else
        {
            _record.StuckDuration = Mathf.Max(0f, _record.StuckDuration - delta * 2f);
        }

        // Fire the jump (cooldown honoring Stuck Jumping / JumpCooldownTime).
        if (!_record.Species.CanJump || !IsOnFloor() || _record.JumpCooldown > 0)
        {
            // The stuck clock has already been updated, so it keeps building during cooldown and a
            // jump can fire on the first grounded frame after it ends.
            return;
        }

        if (Hop)
        {
            // The straight-up hop carries no horizontal boost, and the 3 s cooldown below replaces
            // the one ExecuteJump just set.
            ExecuteJump(_record.Species.JumpHeight, Vector3.Zero);
            // Clear so it doesn't hop on every following bump.
            _record.JumpCooldown = 3.0f;
            return;
        }

        // With no usable desired direction, the heading falls back to the facing from yaw; yaw 0
        // faces -Z.
        var heading =
            _record.Desired.LengthSquared() > 0.01f
                ? _record.Desired.Normalized()
                : new Vector3(-Mathf.Sin(_record.Yaw), 0, -Mathf.Cos(_record.Yaw));

        // Boar / crocodile / raptor chasing a player: use the vision-cone target
        // (Mind locks it and sets it to Quarry.Player) so it really tries to
        // hop the creek / rock instead of waiting for unreliable physical
        // collision proof. Nothing to clear over = no hop (they only jump real things).
        if (_record.State
                is AnimalState.Investigate
                    or AnimalState.Stalk
                && _record.Target != Quarry.None
                && _record.LastKnown != Vector3.Zero
            )
        {
            // Mind already sets LastKnown = player.GlobalPosition for Quarry.Player when a
            // visible player is hunted (see Mind.Step + Senses.RiseAwareness). This stops
            // driving Yaw straight at the player (avoids circling).
            var toPlayer = _record.LastKnown - GlobalPosition;

            // Don't jump straight up at the camera / into the player's own npc. Check real
            // vertical + that we're actually closing distance on the ground first.
            var deltaY = (float)toPlayer.Y;
            // Jumps only at targets between 0.55 m and JumpHeight + 0.6 m above, and between 0.5 m
            // and max(AttackRange + 1.8, 3.2) away on the flat: AttackRange 2 allows up to 3.8 m.
            var horizDist = Senses.Flat(GlobalPosition, _record.LastKnown);
            if (
                deltaY >= 0.55f
                && deltaY <= _record.Species.JumpHeight + 0.6f
                && horizDist <= Mathf.Max(_record.Species.AttackRange + 1.8f, 3.2f)
                && horizDist >= 0.5f
            )
            {
                var toPlayerDir = toPlayer with { Y = 0 };
                var dirHoriz = toPlayerDir.Normalized();
                // An alignment above 0.35 means the target is within about 69.5° of the heading.
                var alignToPlayer = dirHoriz.Dot(heading);
                // Only when roughly facing the player (stops wild leaps while he just wanders).
                if (alignToPlayer > 0.35f)
                {
                    // The jump height clears the target's rise by 0.25 m when that beats the
                    // species height: JumpHeight 1 and a 1.4 m rise give 1.65 m.
                    var clearVy = Mathf.Max(_record.Species.JumpHeight, deltaY + 0.25f);
                    // Horizontal push of at least 3.2 m/s; RunSpeed 6 gives 4.5.
                    ExecuteJump(clearVy, toPlayerDir.Normalized() * Mathf.Max(_record.RunSpeed * 0.75f, 3.2f));

                    // "uses attack" cooldown wants a minimum ~3.2 s till next vision jump.
                    // (General physical obstacles keep the =idle baseline above.)
                    _record.JumpCooldown = Mathf.Max(3.2f, _record.Species.JumpCooldownTime * 2.2f);

                    // Small "attack n" on launch. Reuses the existing voisers (no new catalogs).
                    var (voice, voicePitch) = ResolveVoice(_record.Species.Voice, true, false);
                    if (voice is SfxCue call)
                    {
                        Sfx.Play(
                            call,
                            GlobalPosition + Vector3.Up * (_record.Species.BodyHeight * 0.90f),
                            voicePitch + 1f
                        );
                    }
                    // Returning here keeps the obstacle jump below from firing on the same frame.
                    return;
                }
            }
        }

        // If we're stuck facing a wall, check if we can safely hop over it
        if (_record.StuckDuration > 0.25f && CanClearObstacleWithJump(heading, out var clearanceHeight))
        {
            // Needs 0.25 s of being stuck and a passing clearance check before it fires.
            ExecuteJump(clearanceHeight, heading * Mathf.Max(_record.WalkSpeed * 1.6f, 2.6f));
            _record.JumpCooldown = Mathf.Max(2.5f, _record.Species.JumpCooldownTime * 1.8f);
        }
        else if (_record.StuckDuration > 0.95f && !IsTouchingTripHazard())
        {
            // Dead end or something we can't safely clear - panic to a fresh angle
            var panicHeading = heading;
            // If we just hit a real face in the last moment, jump away from it
            if (_record.LastObstacleNormal.LengthSquared() > 0.01f)
            {
                // The recent face normal bends the heading away from it: heading (1,0,0) against
                // normal (0,0,1) gives about (0.86, 0, 0.51).
                var push = heading + _record.LastObstacleNormal * 0.6f;
                panicHeading = push.Normalized() with { Y = 0 };
            }

            // The panic jump waits for 0.95 s of being stuck, uses the plain species height and
            // pushes at 1.5 times walk speed, at least 2.2 m/s. It never fires while touching a
            // trip hazard.
            ExecuteJump(
                _record.Species.JumpHeight,
                panicHeading * Mathf.Max(_record.WalkSpeed * 1.5f, 2.2f)
            );
            // At least 3 s, or twice the species cooldown if longer.
            _record.JumpCooldown = Mathf.Max(3.0f, _record.Species.JumpCooldownTime * 2.0f);
        }
    }

    /// <summary>
    /// Check if we can safely clear the current obstacle with a jump.
    /// Uses ray casts in front, above jump height, and down beyond the span.
    /// </summary>
    private bool CanClearObstacleWithJump(Vector3 heading, out float clearanceHeight)
    {
        // The out value is set before any early return, so every false return still leaves the
        // species height.
        clearanceHeight = _record.Species.JumpHeight;

        var world = GetWorld3D()?.DirectSpaceState;
        if (world == null)
        {
            // Outside a physics space nothing can be probed, so there is no jump.
            return false;
        }

        // Creeks, rocks, trees etc. are never obstacles to jump over - let Mind
        // route around them instead (stops the boar saying "stuck" at the stream).
        if (IsTouchingTripHazard())
        {
            return false;
        }

        var bodyRadius = _record.Species.BodyRadius;
        // Probe reach: a 0.5 m body radius looks 1.6 m ahead.
        var rayLength = bodyRadius + 1.1f;
        var self = GetRid();

        // Look for what is in the way along the capsule centreline.
        var start = GlobalPosition + Vector3.Up * 0.35f; // Capsule starts above feet
        var end = start + heading * rayLength;
        var forwardHit = Rays.Cast(world, start, end, CollisionMask, self, false);
        if (forwardHit.Collider is CollisionObject3D blocker
            && TripHazard.IdentifyObstacle(blocker) != TripHazard.HazardKind.None)
        {
            return false;
        }

        // Lower, chest-height spoke, so a low shelf below the centreline is
        // still seen. A trip hazard found here is never jumped either.
        var chestStart = GlobalPosition + Vector3.Up * Mathf.Clamp(
            _record.Species.BodyHeight * 0.5f,
            0.4f,
            1.2f);
        var chestEnd = chestStart + heading * rayLength;
        var chestForwardHit = Rays.Cast(world, chestStart, chestEnd, CollisionMask, self, false);
        if (chestForwardHit.Collider is CollisionObject3D chestBlocker
            && TripHazard.IdentifyObstacle(chestBlocker) != TripHazard.HazardKind.None)
        {
            return false;
        }

        // Check if we're hitting a wall or obstacle
        if (!forwardHit.Collided && !chestForwardHit.Collided && !IsOnWall())
        {
            return false;
        }

        // Also check whether sliding along a corner is about to slam into a fence the
        // same ray just let us past: walking "round" a corner onto a barrier that does not
        // block the centre/chest rays is how a creature walks into a wall.
        var slideCount = GetSlideCollisionCount();
        // Slide collisions from the last move are checked, so a hazard touched only while sliding
        // also refuses the jump.
        for (var i = 0; i < slideCount; i++)
        {
            var col = GetSlideCollision(i);
            if (col.GetCollider() is CollisionObject3D sliding
                && TripHazard.IdentifyObstacle(sliding) != TripHazard.HazardKind.None)
            {
                return false;
            }
        }

        // Clearance above the jump (+0.35 m of headroom), looking along the heading.
        var clearLen = _record.Species.JumpHeight + 0.35f;
        var clearStart = GlobalPosition + Vector3.Up * clearLen;
        var clearEnd = clearStart + heading * rayLength;
        // Any hit at jump height plus 0.35 m means no headroom.
        var upwardHit = Rays.Cast(world, clearStart, clearEnd, CollisionMask, self, false);
        if (upwardHit.Collided)
        {
            return false;
        }

        // Look down from the far end of the clearance ray for somewhere to land.
        var sweepEnd = clearEnd - Vector3.Up * (clearLen + 1f);
        // The landing ray runs from the far end of the headroom ray to 1 m below the feet.
        var downResult = Rays.Cast(world, clearEnd, sweepEnd, CollisionMask, self, false);

        if (downResult.Collided)
        {
            // Hitting something that would be a creature/corpse/etc. — never a
            // jump target (this is what let a boar hop *into* an agitated player).
            if (downResult.Collider is CollisionObject3D sweepBody
                && TripHazard.IdentifyObstacle(sweepBody) != TripHazard.HazardKind.None)
            {
                return false;
            }

            // Landing height is measured from the feet and must lie between -1.5 m and JumpHeight
            // + 0.15 m. Clearance is that height plus 0.35 m, at least 0.75 m: a 0.6 m ledge gives
            // 0.95 m.
            var deltaHeight = (float)(downResult.Position.Y - GlobalPosition.Y);

            // Only jump if the surface above is reachable (not impossibly high)
            if (deltaHeight <= _record.Species.JumpHeight + 0.15f && deltaHeight >= -1.5f)
            {
                // Slight extra clearance so we don't clip the surface
                clearanceHeight = Mathf.Max(0.75f, deltaHeight + 0.35f);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Stores the launch rather than touching Velocity: JumpLift is the upward speed for the wanted
    /// height, v = sqrt(2gh), so with g = 9.8 a 1 m jump lifts at about 4.43 m/s. The cooldown
    /// floor set here is overwritten by every caller that assigns its own cooldown after this call,
    /// so that assignment has to stay after it.
    /// </summary>
    private void ExecuteJump(float height, Vector3 horizontalBoost)
    {
        // Set velocity using basic physics: v = sqrt(2 * g * h)
        var vy = Mathf.Sqrt(2f * _gravity * height);
        _record.JumpLift = vy;
        _record.JumpBoost = horizontalBoost;
        _record.JumpCooldown = Mathf.Max(2.5f, _record.Species.JumpCooldownTime);
        _record.StuckDuration = 0f;
    }

    void KeepAboveGround()
    {
        if (_world == null)
        {
            return;
        }

        var p = GlobalPosition;
        var ground = _world.HeightAt((float)p.X, (float)p.Z);
        // Only a body below the terrain height is moved; one above it is left alone.
        if (p.Y >= ground)
        {
            return;
        }

        p.Y = ground;
        GlobalPosition = p;
        _caughtByGround = true;
        // Only the downward speed is removed, so horizontal motion carries on after the snap.
        Velocity = new Vector3(Velocity.X, 0f, Velocity.Z);
    }

    /// <summary>
    /// Buffers a snapshot of the host's state for playback.
    /// </summary>
    public void ReceiveState(
        Vector3 position,
        float yaw,
        AnimalState state,
        float speed,
        float awareness,
        Quarry target,
        int bossPhase = 1,
        BossAction bossMove = BossAction.None
    )
    {
        // Stamped with local arrival time, not host time, so the playback timeline follows when
        // snapshots got here.
        _buffer.Add(
            new Snapshot(
                Now(),
                position,
                yaw,
                state,
                speed,
                awareness,
                target,
                bossPhase,
                bossMove
            )
        );
        // Only the 8 newest are kept, dropped oldest first.
        while (_buffer.Count > 8)
        {
            _buffer.RemoveAt(0);
        }
    }

    /// <summary>
    /// Shows where the host had the animal a little while ago, between the
    /// two snapshots either side of that moment.
    /// </summary>
    void PlayBack()
    {
        if (_buffer.Count == 0)
        {
            return;
        }

        // Playback runs 0.12 s behind arrival, so it usually has a snapshot on each side.
        var at = Now() - 0.12f;
        var newest = _buffer[^1];

        // No rise means nothing here supports a climb figure.
        _segmentRise = 0f;
        // With one snapshot, or a playback time past the newest, the newest is held rather than
        // extrapolated.
        if (_buffer.Count == 1 || at >= newest.ArrivedAt)
        {
            Apply(
                newest.Position,
                newest.Yaw,
                newest.State,
                newest.Speed,
                newest.Awareness,
                newest.Target,
                newest.BossPhase,
                newest.BossMove
            );
            return;
        }

        // Walks from newest to oldest; the first pair whose older snapshot arrived at or before
        // the playback time brackets it.
        for (var i = _buffer.Count - 1; i > 0; i--)
        {
            var b = _buffer[i];
            var a = _buffer[i - 1];
            if (at < a.ArrivedAt)
            {
                continue;
            }

            var gap = b.ArrivedAt - a.ArrivedAt;
            // Two snapshots with the same arrival time would divide by zero, so b is shown
            // outright.
            var t = gap <= 0 ? 1f : (float)((at - a.ArrivedAt) / gap);

            // Rise over the bracketing segment, with the gap floored at 0.05 s so two snapshots
            // arriving together don't give a huge figure: 0.4 m over 0.02 s reads as 8 m/s, not
            // 20.
            _segmentRise = (float)((b.Position.Y - a.Position.Y) / (float)Mathf.Max(gap, 0.05));

            Apply(
                a.Position.Lerp(b.Position, t),
                (float)(a.Yaw + Mathf.Wrap(b.Yaw - a.Yaw, -Mathf.Pi, Mathf.Pi) * t),
                b.State,
                Mathf.Lerp(a.Speed, b.Speed, t),
                Mathf.Lerp(a.Awareness, b.Awareness, t),
                b.Target,
                b.BossPhase,
                b.BossMove
            );
            return;
        }

        // Behind the whole buffer: hold the oldest rather than extrapolate.
        var oldest = _buffer[0];
        Apply(
            oldest.Position,
            oldest.Yaw,
            oldest.State,
            oldest.Speed,
            oldest.Awareness,
            oldest.Target,
            oldest.BossPhase,
            oldest.BossMove
        );
    }

    void Apply(
        Vector3 position,
        float yaw,
        AnimalState state,
        float speed,
        float awareness,
        Quarry target,
        int bossPhase,
        BossAction bossMove
    )
    {
        GlobalPosition = position;
        _record.Position = position;
        _record.Yaw = yaw;
        _record.State = state;
        _record.Speed = speed;
        _record.Awareness = awareness;
        _record.Target = target;
        // A phase of 0 or less leaves the current boss phase in place.
        if (bossPhase > 0)
        {
            _record.BossPhase = bossPhase;
        }
        _record.BossMove = bossMove;
        ApplyFacing(yaw);
    }

    void ApplyFacing(float yaw)
    {
        if (_model == null)
        {
            return;
        }

        var r = _model.Rotation;
        r.Y = yaw + Mathf.DegToRad(ModelYawOffsetDegrees);
        _model.Rotation = r;
    }

    /// <summary>
    /// Works out what the body is doing in the air from how it is moving,
    /// and declares the change.
    ///
    /// The host reads its own velocity each frame: it is the authority, and
    /// has the velocity to read. A client cannot — what it is given it holds
    /// back — so it works the rise out over the segment between the two
    /// snapshots it is playing between instead.
    ///
    /// A client counts the body as grounded once that segment has stopped
    /// showing a fall for a short while.
    ///
    /// Runs before the figure is played, so a takeoff shows this frame rather
    /// than when the animation happens to be reached.
    /// </summary>
    void UpdateAir(float delta)
    {
        // The ragdoll runs the body, and a carcass has left the air behind.
        if (_record.IsDead || _ragdolled || delta <= 0f)
        {
            // Zero delta also returns here, so a paused frame leaves the timers alone.
            _air = AirPhase.Ground;
            return;
        }

        float rise;
        bool grounded;
        if (_authority)
        {
            // Swimming owns the vertical: buoyancy, diving off the surface and
            // surfacing to breathe are rises and falls of the body, not jumps
            // and landings.
            if (_isSwimming)
            {
                // While swimming the timers are also cleared, so leaving the water starts from a
                // clean Ground.
                _air = AirPhase.Ground;
                _airFor = 0f;
                _stillFor = 0f;
                return;
            }

            rise = (float)Velocity.Y;
            // A snap from KeepAboveGround counts as grounded for exactly one update, because the
            // flag is cleared right after it is read.
            grounded = IsOnFloor() || _caughtByGround;
            _caughtByGround = false;
        }
        else
        {
            rise = _segmentRise;

            // How long the segment has stopped contradicting the figure, so one
            // slow frame between two snapshots cannot settle it before it runs.
            _stillFor = rise > -0.6f ? _stillFor + delta : 0f;
            grounded = _stillFor >= 0.15f;
        }

        _airFor += delta;

        // Host takeoff needs 1.5 m/s up and leaving the floor. A client goes by ClientTakeoffSpeed
        // alone. Only the host blocks Ground to Falling while grounded, and only the host can go
        // straight from Rising to Landing; a client rise has to fall below -0.3 m/s first.
        var next = _air switch
        {
            AirPhase.Ground
                => rise > (_authority ? TakeoffSpeed : ClientTakeoffSpeed)
                    && (!_authority || !IsOnFloor())
                    ? AirPhase.Rising
                    : rise < DropSpeed && !(_authority && grounded)
                        ? AirPhase.Falling
                        : AirPhase.Ground,
            AirPhase.Rising
                => rise < -0.3f
                    ? AirPhase.Falling
                    : _authority && grounded && _airFor > 0.1f
                        ? AirPhase.Landing
                        : AirPhase.Rising,
            AirPhase.Falling
                => grounded && _airFor > 0.05f ? AirPhase.Landing : AirPhase.Falling,
            AirPhase.Landing
                => _airFor >= LandHold ? AirPhase.Ground : AirPhase.Landing,
            _ => _air,
        };

        // A rise or fall that has gone on far too long is given up on.
        if (next == _air && (_air is AirPhase.Rising or AirPhase.Falling) && _airFor > 3f)
        {
            // Rising or Falling for more than 3 s with no change is forced back to Ground, so a
            // missed landing can't leave the air figure looping.
            next = AirPhase.Ground;
        }

        // Every change restarts both timers, so each phase's minimum duration counts from its own
        // start.
        if (next != _air)
        {
            if (TraceAir)
            {
                var how = _authority ? "host" : "client";
                GD.Print($"[airtrace] {Name} {_air} -> {next} after {_airFor:0.00} s, rise {rise:0.0} m/s, {how}");
            }

            _air = next;
            _airFor = 0f;
            _stillFor = 0f;
        }
    }

    /// <summary>
    /// The clip the body's air phase calls for, or null while it is on the
    /// ground and the considered state machine should choose instead.
    /// </summary>
    string AirClip()
    {
        var wanted = _air switch
        {
            AirPhase.Rising => "jump",
            AirPhase.Falling => "fall",
            AirPhase.Landing => "land",
            _ => null,
        };

        // Null when grounded, when the species names no clip, or when the player lacks it; in each
        // case the ground state machine picks the figure even in the air.
        return wanted == null ? null : _record.Species.Clip(wanted) is { Length: > 0 } clip
            && _player != null
            && _player.HasAnimation((StringName)clip)
                ? clip
                : null;
    }

    /// <summary>
    /// Switches to an air phase's figure and coaxes it to where the body is
    /// in the phase.
    ///
    /// A jump plays on from a little in: the upward snap is done and the rest
    /// is the tuck in the air. A fall loops until the body lands. A landing
    /// plays once from a little in.
    /// </summary>
    void PlayAir(string clip)
    {
        _clip = clip;
        if (_player == null)
        {
            return;
        }

        // Only the fall loops; a jump and a landing play once.
        var animation = _player.GetAnimation((StringName)clip);
        // Only a fall is set to loop, so a jump or landing ends on its last frame.
        var wanted = _air == AirPhase.Falling
            ? Animation.LoopModeEnum.Linear
            : Animation.LoopModeEnum.None;
        if (animation.LoopMode != wanted)
        {
            animation.LoopMode = wanted;
        }

        _player.SpeedScale = 1f;
        _player.Play((StringName)clip, AirBlend);

        // A jump starts 0.25 s in and a landing 0.18 s in; a clip shorter than that plays from the
        // start.
        var start = _air == AirPhase.Rising ? TakeoffFrom
            : _air == AirPhase.Landing ? LandFrom
            : 0f;
        if (start > 0f && start < animation.Length)
        {
            _player.Seek(start, true);
        }
    }

    void UpdateAnimation(float delta)
    {
        if (_ragdolled)
        {
            return;
        }

        // A creature getting up plays its rise from where it fell rather than
        // snapping to its first clip.
        if (_record.IsRising)
        {
            if (RiseClip is { } rise)
            {
                if (rise != _clip)
                {
                    Play(rise, 0f);
                }
                return;
            }
        }

        // Airborne motion is owned by measured velocity, not guessed state:
        // the considered Idle/Walk choice does not see an upward launch, so a
        // creature that takes off from idle would show the idle figure all the
        // way up. Geometry only: it decides which figure is playing, never
        // whether a jump happened or where the body lands.
        if (AirClip() is { } airClip)
        {
            EndTurn();

            if (airClip != _clip)
            {
                PlayAir(airClip);
            }
            return;
        }

        // ClipFor sets _moving and _running as it chooses, and RateFor, Play and SmoothedRate read
        // them, so it has to run first each frame.
        var clip = ClipFor(_record.State, _record.Speed);

        // A heading that spun round is not a gait: the feet are set each
        // frame by the rate the *body* covers ground over its own arc,
        // which a stationary turn doesn't have — taken on faith this
        // wound a boar's legs up to an absurd frantic blur for as long
        // as the turn lasted. A turn is faced rather than run, and
        // read as rotation it is a graceful sweep.
        if (UpdateTurn(clip, delta))
        {
            TraceTurn();
            return;
        }

        if (clip != _clip)
        {
            Play(clip, _record.Speed);
            return;
        }

        if (_player != null)
        {
            _player.SpeedScale = SmoothedRate(RateFor(_record.State, _record.Speed), delta);
        }

        if (TraceGait && _authority && (_record.Speed > 0.05f || _gaitTraceAt > 0))
        {
            var now = Now();
            if (now >= _gaitTraceAt)
            {
                _gaitTraceAt = now + 0.5;
                GD.Print(
                    $"[gaittrace] {Name} {_record.Species.Id,-7} {_record.State,-11} speed {_record.Speed:0.00} "
                        + $"(wish {_record.Desired.Length():0.00}) align {_alignment:0.00} yaw {Mathf.RadToDeg(_record.Yaw):0} y {GlobalPosition.Y:0.00} "
                        + $"clip {_clip} rate {_player?.SpeedScale ?? 0:0.00}"
                );
            }
        }
    }

    /// <summary>Pace of the species' walk gait.</summary>
    float WalkPace =>
        AnimalGaits.TryGet(_record.Species.Id, "walk", out var g)
            ? g.Speed
            : _record.Species.WalkSpeed;

    /// <summary>Pace of the species' run gait.</summary>
    float RunPace =>
        AnimalGaits.TryGet(_record.Species.Id, "run", out var g)
            ? g.Speed
            : _record.Species.RunSpeed;

    /// <summary>
    /// The most a running figure is allowed to be played back at.
    ///
    /// Lower for a taller creature, whose feet read as sliding at a lower
    /// playback rate, and kept between 1.8 and 3.
    /// </summary>
    float MaxRunRate =>
        Mathf.Clamp(2f / Mathf.Sqrt(Mathf.Max(_record.Species.BodyHeight, 0.1f)), 1.8f, 3f);

    bool WantsRun(float speed)
    {
        // The run threshold is the midpoint of 1.5 times walk pace and half the run pace. Walk 1.5
        // and run 6 give 2.625, and a run starts above 2.89; a running creature is held to a
        // separate factor.
        var steps = WalkPace * 1.5f;
        var stops = RunPace * 0.5f;
        var join = (steps + stops) * 0.5f;
        return _running ? speed > join * 0.9f : speed > join * 1.1f;
    }

    string ClipFor(AnimalState state, float speed)
    {
        if (state == AnimalState.Dead)
        {
            return _record.Species.Clip("death");
        }

        // A creature getting up plays its rise and nothing else.
        if (_record.IsRising && RiseClip is { } rise)
        {
            _moving = false;
            _running = false;
            return rise;
        }

        if (_record.BossMove != BossAction.None)
        {
            var name = _record.BossMove switch
            {
                BossAction.PhaseRoar => "Roar",
                BossAction.ChargeWindup => "Roar",
                BossAction.Charging => "Sprint",
                BossAction.WallStun => "Dizzy",
                BossAction.StompWindup => "Smash",
                BossAction.SmashWindup => "Smash",
                BossAction.LeapSmash => "Smash",
                BossAction.AcidWindup => "Roar",
                BossAction.AcidSpit => "Roar",
                _ => null,
            };
            if (name != null && _player != null && _player.HasAnimation(name))
            {
                // A charge counts as running, so the rate and stride carry-over treat it as
                // locomotion.
                _moving = _record.BossMove == BossAction.Charging;
                _running = _moving;
                return name;
            }
            // Without a named clip, a charge at least reads as footwork.
            if (_record.BossMove == BossAction.Charging)
            {
                _moving = true;
                _running = true;
                return _record.Species.Clip("run");
            }
        }

        if (state == AnimalState.Attack)
        {
            return _record.Species.Clip("attack");
        }

        // Schmitt band around the walk speed. A creature's speed wobbling
        // across a single threshold every fraction of a second picked the
        // walk figure up and put it down just that often, and every flip
        // cross-faded at full blend.
        _moving = speed > (_moving ? MoveOff : MoveOn);

        if (_moving)
        {
            _running = WantsRun(speed);
            return _record.Species.Clip(_running ? "run" : "walk");
        }

        _running = false;
        return state switch
        {
            AnimalState.Graze => _record.Species.Clip("graze"),
            AnimalState.Alert or AnimalState.Investigate => _record.Species.Clip("idle_alt"),
            _ => _record.Species.Clip("idle"),
        };
    }

    float RateFor(AnimalState state, float speed)
    {
        if (_record.BossMove != BossAction.None && state != AnimalState.Dead)
        {
            return _record.BossMove switch
            {
                BossAction.Charging => 1.85f,
                BossAction.StompWindup => 1.25f,
                BossAction.SmashWindup => 1.25f,
                BossAction.PhaseRoar => 1.1f,
                BossAction.ChargeWindup => 1.1f,
                BossAction.AcidWindup => 1.1f,
                BossAction.AcidSpit => 1.1f,
                BossAction.WallStun => 0.9f,
                _ => 1f,
            };
        }

        if (state == AnimalState.Attack)
        {
            // The attack rate comes from the record's multiplier, kept within RateRange.
            return (float)Mathf.Clamp(_record.AttackSpeedMultiplier, RateRange.X, RateRange.Y);
        }

        if (state == AnimalState.Dead || !_moving)
        {
            return 1f;
        }

        if (_running)
        {
            var runPace = RunPace;
            // The playback rate follows speed over gait pace, clamped to 0.5 up to MaxRunRate:
            // pace 6 at 9 m/s plays at 1.5. A pace near zero plays at 1 instead of dividing.
            return runPace > 0.01f ? Mathf.Clamp(speed / runPace, MinGaitRate, MaxRunRate) : 1f;
        }

        var walkPace = WalkPace;
        // A walk is clamped tighter, between 0.5 and 1.5.
        return walkPace > 0.01f ? Mathf.Clamp(speed / walkPace, MinGaitRate, MaxWalkRate) : 1f;
    }

    float SmoothedRate(float target, float delta)
    {
        // Frame-rate independent easing: the rate moves about 63% toward the target in 0.1 s, and
        // about 15% per frame at 60 fps.
        _rate = Mathf.Lerp(_rate, target, 1f - Mathf.Exp(-RateResponse * delta));
        return _rate;
    }

    void Play(string clip, float speed)
    {
        var previous = _clip;
        // _clip is set before the null check, so a missing player doesn't make this retry every
        // frame.
        _clip = clip;
        if (_player == null)
        {
            return;
        }

        // Keep the same stride point when the gait changes, so the feet
        // carry over from walk to run rather than pulling up and starting
        // the run from rest.
        var phase = -1f;
        if (
            _moving
            && !string.IsNullOrEmpty(previous)
            && previous != clip
            && IsLocomotion(previous)
            && IsLocomotion(clip)
            && _player.CurrentAnimation == (StringName)previous
            && _player.HasAnimation((StringName)previous)
        )
        {
            var was = _player.GetAnimation((StringName)previous).Length;
            // The stride is carried as a fraction: 0.3 s into a 1 s walk seeks 0.18 s into a 0.6 s
            // run.
            phase = was > 0.01f ? (float)(_player.CurrentAnimationPosition / was) : -1f;
        }

        var fallback = false;
        if (!_player.HasAnimation((StringName)clip))
        {
            // A missing clip falls back to idle. If idle is missing too, nothing plays, but _clip
            // still names the request.
            clip = _record.Species.Clip("idle");
            fallback = true;
            if (!_player.HasAnimation((StringName)clip))
            {
                return;
            }
        }

        // Cycles loop and one-shots do not: a death has to stay where the
        // press left it, while a creature that settles back into idle still
        // gets a figure that plays on rather than holding its last frame.
        var animation = _player.GetAnimation((StringName)clip);
        var rising = _record.IsRising && clip == RiseClip;
        // Only a dead creature's own clip and a rise are held; a dead creature on the idle
        // fallback still loops.
        var holds = (_record.State == AnimalState.Dead && !fallback) || rising;
        var wanted = holds ? Animation.LoopModeEnum.None : Animation.LoopModeEnum.Linear;
        if (animation.LoopMode != wanted)
        {
            animation.LoopMode = wanted;
        }

        // A rise plays at rate 1 with no cross-fade, then seeks to how far the body has already
        // got, capped at the clip length.
        _rate = rising ? 1f : RateFor(_record.State, speed);
        _player.SpeedScale = _rate;
        _player.Play((StringName)clip, rising ? 0f : ClipBlend);

        // A rise picks up from how far the body has already got.
        if (rising)
        {
            _player.Seek(Mathf.Min(RiseElapsed, (float)animation.Length), true);
        }

        if (phase >= 0f)
        {
            // The stride seek comes after Play, so it lands in the new clip.
            _player.Seek(phase * animation.Length);
        }
    }

    bool IsLocomotion(string clip)
    {
        return clip == _record.Species.Clip("walk") || clip == _record.Species.Clip("run");
    }

    /// <summary>
    /// Builds an animal's model: the species scene full size, or a box
    /// standing in where it fails to load so a missing rig is a visible
    /// placeholder rather than an invisible creature.
    /// </summary>
    internal static Node3D BuildModel(AnimalSpecies species, AnimalId id, float size = 1f)
    {
        var holder = new Node3D
        {
            Name = "Model",
            Scale = Vector3.One * (species.Scale * size),
        };

        var path = ModelFor(species, id);
        var startUsec = Time.GetTicksUsec();
        if (ModelScene(path)?.Instantiate() is Node3D instance)
        {
            instance.Name = "Rig";
            holder.AddChild(instance);
            _traceInstanceMs = Ms(startUsec);
            if (species.Dressed && Outfit.For(holder) is { } outfit)
            {
                outfit.Grime = species.Grime;
                // The outfit seed depends only on the spawn cell and index, so every player sees
                // the same dress.
                outfit.DressStranger(draw =>
                    WorldSeed.ToUnit(WorldSeed.Hash(OutfitSeed + draw, id.CellX, id.CellZ, id.Index)));
                if (!LaunchOptions.Headless)
                {
                    WorldWetLook.RegisterHumanoid(holder);
                }
            }
            else if (!LaunchOptions.Headless)
            {
                // Fur wet-look, same preload cascade as Skelington.tscn.
                WorldWetLook.RegisterTree(holder, WetLook.SurfaceKind.Fur, true);
            }
            return holder;
        }

        GD.PrintErr(
            $"[animals] '{species.Id}' has no usable model at '{path}'; "
                + "using a placeholder box."
        );

        // The box is already sized from the species body, so only the size factor scales it.
        holder.Scale = Vector3.One * size;
        holder.AddChild(new MeshInstance3D
        {
            Name = "Placeholder",
            Mesh = new BoxMesh
            {
                Size = new Vector3(
                    species.BodyRadius * 2f,
                    species.BodyHeight,
                    species.BodyRadius * 3f
                ),
            },
            Position = new Vector3(0f, species.BodyHeight * 0.5f, 0f),
        });
        return holder;
    }

    /// <summary>
    /// Gives a boss an inner glow: an additive rim shader over every mesh of
    /// its model and a warm light at its chest.
    /// </summary>
    static void AddBossGlow(Animal body, Node3D model, float height)
    {
        // One material is shared by every boss and built on the first call. The rim is (1 - N·V)²,
        // with a 0.1 floor facing the camera, and a pulse between 0.7 and 1.0 every 2.86 s.
        _bossGlow ??= new ShaderMaterial
        {
            Shader = new Shader
            {
                Code = """
                    shader_type spatial;
                    render_mode blend_add, unshaded, cull_back, depth_draw_never;

                    void fragment()
                    {
                        // Brightest at the silhouette, so the body reads as lit from within.
                        float rim = pow(1.0 - clamp(dot(normalize(NORMAL), normalize(VIEW)), 0.0, 1.0), 2.0);
                        float pulse = 0.85 + 0.15 * sin(TIME * 2.2);
                        ALBEDO = vec3(1.0, 0.36, 0.08) * (0.10 + 0.9 * rim) * pulse;
                    }
                    """,
            },
        };

        foreach (var child in model.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
        {
            // An overlay draws over the mesh's own materials instead of replacing them.
            child.MaterialOverlay = _bossGlow;
        }

        body.AddChild(new OmniLight3D
        {
            Name = BossLightName,
            Position = new Vector3(0, height * 0.6f, 0),
            LightColor = new Color(1f, 0.42f, 0.14f, 1f),
            LightEnergy = 2.2f,
            OmniRange = 11f,
            OmniAttenuation = 1.4f,
            ShadowEnabled = false,
        });
    }

    private static PackedScene ModelScene(string path)
    {
        // A missing path is cached as null too, so it is looked up only once.
        if (!ModelScenes.TryGetValue(path, out var scene))
        {
            scene = ResourceLoader.Exists(path)
                ? ResourceLoader.Load<PackedScene>(path, cacheMode: ResourceLoader.CacheMode.Reuse)
                : null;
            ModelScenes[path] = scene;
        }
        return scene;
    }

    /// <summary>
    /// Builds and frees one hidden copy of each of an animal's models, so the
    /// first creature of the kind that appears finds its scenes, clips, hit
    /// rig and fade materials already prepared.
    /// </summary>
    public static void Warm(
        AnimalSpecies species,
        Godot.Node host,
        System.Collections.Generic.Queue<System.Action> later)
    {
        // With no list of paths, the single ModelPath is warmed.
        IEnumerable<string> paths = species.ModelPaths.Count > 0
            ? species.ModelPaths
            : [species.ModelPath];

        foreach (var path in paths)
        {
            if (ModelScene(path)?.Instantiate() is not Node3D rig)
            {
                continue;
            }

            var holder = new Node3D
            {
                Name = "WarmModel",
                Scale = Vector3.One * species.Scale,
                Visible = false,
            };
            rig.Name = "Rig";
            holder.AddChild(rig);
            // The copy joins the tree hidden, so steps that need a node in the tree can run on it.
            host.AddChild(holder);

            // Each garment a stranger of this kind may wear is warmed on a
            // later frame of its own.
            if (species.Dressed)
            {
                foreach (var garment in Outfit.StrangerGarmentPaths(holder))
                {
                    // Garments are queued for the caller to run on later frames, not warmed here.
                    later.Enqueue(() => Outfit.WarmGarment(garment));
                }
            }

            var player = FindPlayer(holder) ?? AttachPlayer(holder);
            if (species.ClipSources.Count > 0 && player != null)
            {
                var skeleton = FindDescendant<Skeleton3D>(holder);
                if (skeleton != null)
                {
                    BuildCompositeLibrary(player, skeleton, species, path);
                }
            }

            // The hit rig is where a swing's markers are read, and a second
            // creature of the same kind wants it already in the cache.
            HitRig.Build(holder, species, path).Free();

            // The model's fading materials are prepared now rather than when
            // the first creature fades out.
            StreamFade.Prepare(holder);

            // A dressed creature's cloth fades too.
            if (species.Dressed)
            {
                StreamFade.Prepare(Outfit.Cloth(Colors.White, species.Grime));
            }

            // The copy is taken out of the tree before it is freed.
            host.RemoveChild(holder);
            holder.Free();
        }
    }

    /// <summary>
    /// Creates and frees one instance of each node type an animal builds at
    /// run time, so that their first use during a game does not pay for
    /// setting the type up.
    /// </summary>
    public static void WarmTypes()
    {
        new Animal().Free();

        // The water-contact effect, with no body to follow.
        new WaterContactFx
        {
            Body = null,
        }.Free();

        // The burning effect.
        new BurnVisual().Free();
    }

    /// <summary>
    /// The figure a body in the crowd is dressed and markered by.
    /// </summary>
    AnimalId LookId =>
        _record.IsBoss ? _record.Id : CrowdLooks.LookOf(_record.Species, _record.Id);

    /// <summary>Which scene an animal's model comes from.</summary>
    internal static string ModelFor(AnimalSpecies species, AnimalId id)
    {
        // With zero or one listed path, the single ModelPath is used.
        if (species.ModelPaths.Count <= 1)
        {
            return species.ModelPath;
        }

        // A crowd body takes the figure of the link of the same rank, so
        // the two reads as the one animal.
        if (CrowdLooks.IsLook(id))
        {
            // A crowd look is picked by index, wrapping round the list.
            return species.ModelPaths[id.Index % species.ModelPaths.Count];
        }

        // Which one an animal is depends only on the world and where it
        // began, so two players looking at the same animal will see the
        // same one, and it is the same one from run to run.
        var choice = WorldSeed.Hash(ModelSeed, id.CellX, id.CellZ, id.Index);
        // The hash depends only on the seed, cell and index, so the choice is the same for every
        // player and every run.
        return species.ModelPaths[WorldSeed.ToRange(choice, species.ModelPaths.Count)];
    }
}
