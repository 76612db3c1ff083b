using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Rigging;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.World.Fx;

namespace Zalteno.Core.World.Life;

public sealed partial class Animal : CharacterBody3D
{
    /// The model's animation player, attached under its first child if it has none, with the
    /// kind's composite clip library built onto its skeleton where the kind names clip sources.
    internal static AnimationPlayer ClipsFor(Node3D model, AnimalSpecies species, AnimalId lookId)
    {
        AnimationPlayer player = FindPlayer(model) ?? AttachPlayer(model);
        // A kind with no clip sources keeps whatever clips the model already carries.
        if (player is not null && species.ClipSources.Count > 0)
        {
            Skeleton3D skeleton = FindDescendant<Skeleton3D>(model);
            if (skeleton is not null) BuildCompositeLibrary(player, skeleton, species, ModelFor(species, lookId));
        }
        return player;
    }

    /// The pace of the kind's walk or run: its measured gait where there is one, else the kind's own speed.
    internal static float GaitPace(AnimalSpecies species, bool run)
    {
        if (!AnimalGaits.TryGet(species.Id, run ? "run" : "walk", out AnimalGaits.Gait gait))
            return run ? species.RunSpeed : species.WalkSpeed;
        return gait.Speed;
    }

    /// A fresh player under the model's first child, only when that child carries a skeleton.
    static AnimationPlayer AttachPlayer(Node3D model)
    {
        // Only the first child is checked, so a skeleton under a later child gets no player and
        // null is returned.
        Node root = model.GetChildCount() > 0 ? model.GetChild(0) : null;
        if (root is null || FindDescendant<Skeleton3D>(root) is null) return null;
        var player = new AnimationPlayer { Name = "AnimationPlayer" };
        root.AddChild(player);
        return player;
    }

    static AnimationPlayer FindPlayer(Node root) => FindDescendant<AnimationPlayer>(root);

    /// The node itself or its first descendant of the type, depth first.
    static T FindDescendant<T>(Node root) where T : Node
    {
        if (root is T found) return found;
        foreach (Node child in root.GetChildren())
            if (FindDescendant<T>(child) is { } hit) return hit;
        return null;
    }

    static double Now() => Time.GetTicksUsec() / 1e6;

    /// <summary>
    /// StageEnd charges the time since the last begin or end to its stage and restarts the clock,
    /// so stages can be timed back to back.
    /// </summary>
    void StageBegin() { if (Profiling) _stageStart = System.Diagnostics.Stopwatch.GetTimestamp(); }
    void StageEnd(Stage stage)
    {
        if (!Profiling) return;
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        // Sums are kept per species rather than per animal, so every animal of a kind adds into
        // one row.
        if (!ProfileSums.TryGetValue(_record.Species.Id, out StageSums sums)) ProfileSums[_record.Species.Id] = sums = new StageSums();
        sums.Ticks[(int)stage] += now - _stageStart;
        // Only the Drive and Tripped stages count a call, which gives the report its
        // calls-per-frame figure.
        if (stage == Stage.Drive || stage == Stage.Tripped) sums.Calls++;
        _stageStart = now;
    }

    static void ProfileReport()
    {
        if (!Profiling) return;
        ulong frame = Engine.GetPhysicsFrames();
        // The first call only opens the window and prints nothing.
        if (_profileFrom == 0) { _profileFrom = frame; return; }
        // A report is printed at most once every 300 physics frames.
        if (frame - _profileFrom < 300) return;
        double frames = frame - _profileFrom;
        _profileFrom = frame;
        LifeProfile.Report();
        foreach (var (id, sums) in ProfileSums)
        {
            var parts = new System.Collections.Generic.List<string>();
            double total = 0;
            for (int i = 0; i < 17; i++)
            {
                // This converts stopwatch ticks to milliseconds per frame over the window. For
                // example, 3,000,000 ticks at 10 MHz over 300 frames is 1 ms per frame.
                double ms = sums.Ticks[i] * 1000.0 / System.Diagnostics.Stopwatch.Frequency / frames;
                total += ms;
                // Stages below the floor still count toward the total even though they are not
                // listed.
                if (ms >= 0.005) parts.Add($"{(Stage)i}={ms:F3}"); // 5 µs/frame floor
                // Each slot is zeroed once read, so every window starts from nothing.
                sums.Ticks[i] = 0;
            }
            GD.Print($"PERFANIMAL {id} x{sums.Calls / frames:F1} {total:F2} ms/tick: {string.Join(" ", parts)}");
            sums.Calls = 0;
        }
    }

    /// The kind's rising clip, if it rises and the player has that clip.
    string RiseClip => _record.Species.RiseSeconds > 0 && _player is not null && _player.HasAnimation(_record.Species.Clip("rise")) ? _record.Species.Clip("rise") : null;
    /// How far into the rising it is, in seconds — what the bursts of earth thrown along the way
    /// wait for. Never negative.
    float RiseElapsed => Mathf.Max(0f, _record.Species.RiseSeconds - _record.RiseLeft);

    /// Runs the rise down where this is not the authority, and throws each burst of earth as its
    /// moment passes (a burst already half a second old is skipped rather than thrown late).
    void UpdateRise(float delta)
    {
        if (!_record.IsRising) return;
        // Only a copy without authority counts RiseLeft down here. The clamp stops RiseElapsed at
        // RiseSeconds.
        if (!_authority) _record.RiseLeft = Mathf.Max(0f, _record.RiseLeft - delta);
        float elapsed = RiseElapsed;
        // Entries are taken strictly in order, so an entry smaller than the one before it waits
        // for that one. A long tick can pass several bursts in a single call.
        while (_riseBursts < RiseBursts.Length && elapsed >= RiseBursts[_riseBursts])
        {
            // The first burst is thrown at 0.6 and later ones at 1.4. A burst passed more than 0.5
            // s ago is counted but not thrown.
            if (elapsed - RiseBursts[_riseBursts] < 0.5f) ThrowRiseEarth(_riseBursts == 0 ? 0.6f : 1.4f);
            _riseBursts++;
        }
    }

    /// Debris of the ground under it, thrown upward, and its sound, louder the stronger the burst.
    void ThrowRiseEarth(float strength)
    {
        if (LaunchOptions.Headless || _world is null) return;
        Vector3 at = GlobalPosition;
        DebrisFX.Material material = DebrisFX.ForGround(_world.BiomeAt((float)at.X, (float)at.Z));
        DebrisFX.Spawn(material, at + Vector3.Up * 0.05f, Vector3.Up, strength, 1f, new Vector3(0.35f, 0.05f, 0.5f), 1.5f);
        // The volume runs from -4 at strength 0.6 to 0.8 at strength 1.4, and strengths above 1.6
        // are capped at 2.
        Sfx.Play(material == DebrisFX.Material.Stone ? SfxCue.StoneCrumble : SfxCue.BulletDirt, at, Mathf.Lerp(-4f, 2f, Mathf.Clamp(strength - 0.6f, 0f, 1f)));
    }

    bool SteppedLately => _sinceStep < 0.25f;

    /// What the last slide ran into: a blocking obstacle, or some other wall.
    void NoteSceneryAhead()
    {
        KinematicCollision3D last = GetSlideCollisionCount() > 0 ? GetLastSlideCollision() : null;
        bool mob = last is not null && IsBlockedObstacle(last.GetCollider());
        _mobAhead = mob;
        _sceneryAhead = last is not null && !mob && IsOnWall();
    }

    bool StepHeld => _stepGrace > 0f;

    public bool OnStairs => _stairTimer > 0f || _sinceStep < 0.35f;

    /// <summary>
    /// For example, body height 1.2 at size 1 gives 0.3. A small body at size 0.4 would give 0.12
    /// and is raised to 0.15, and large bodies stop at 0.42.
    /// </summary>
    internal static float StepHeightFor(float bodyHeight, float size) => Mathf.Clamp(0.25f * bodyHeight * size, 0.15f, 0.42f);

    void StepUpIfBlocked(float delta, bool grounded)
    {
        // While grounded the floor snap reaches a step's height, so a stair walked down keeps its footing
        float stepHeight = _record == null ? 0.42f : StepHeightFor(_record.Species.BodyHeight, _record.Size);
        // With no snap in the air, a jump or fall is never pulled back down onto the ground.
        FloorSnapLength = grounded ? stepHeight : 0f;
        TickVisualOffset(delta);
        // The timers run before the early return, so they keep counting down while airborne, dead
        // or down.
        _sinceStep += delta;
        _stairTimer = Mathf.Max(0f, _stairTimer - delta);
        _stepGrace = Mathf.Max(0f, _stepGrace - delta);
        if (!grounded || _record == null || _record.IsDead || _ragdolled || _tripped) return;

        Vector3 vel = new(Velocity.X, 0, Velocity.Z);
        // Bodies moving upward and bodies slower than 0.05 m/s across the ground are never lifted.
        if (Velocity.Y > 0.5 || vel.LengthSquared() < 0.0025f) return;
        // Only worth a probe just after a step, while a climb is held, against scenery, or when
        // the body falls short of its pace with no other animal or obstacle in the way.
        bool stalled = !IsOnFloor() || _record.Speed < _record.Desired.Length() * 0.6f;
        if (!SteppedLately && !StepHeld && !_sceneryAhead && (!stalled || _mobAhead))
            return;

        Transform3D from = GlobalTransform;
        Vector3 ahead = vel.Normalized();
        // The probe reaches at least 5 cm ahead, so a slow body still touches the riser.
        Vector3 motion = ahead * Mathf.Max(vel.Length() * delta, StepTouch);

        // The foot of the step, if there is a riser ahead at all.
        Vector3? riser = RiserAhead(from, motion, ahead) ?? AnkleRiser(ahead, stepHeight);
        if (riser is not Vector3 foot) return;
        float floorY = (float)from.Origin.Y;
        // The point is taken 6 cm past the foot of the riser, so the ray lands on the tread rather
        // than the face.
        Vector3 upper = foot + ahead * StepReach;
        // A way over the lip: walkable ground just past the riser, within a step's height.
        RayHit overRay = Rays.Cast(GetWorld3D()?.DirectSpaceState, new Vector3(upper.X, floorY + stepHeight + 0.02f, upper.Z), new Vector3(upper.X, floorY + 0.01f, upper.Z), CollisionMask, GetRid());
        // A landing only counts if it is walkable ground, tilted no more than about 45°.
        if (!overRay.Collided || overRay.Normal.Y < 0.7f || IsBlockedObstacle(overRay.Collider)) return;
        float rise = (float)(overRay.Position.Y - floorY);
        // A lift counts only if it is between 1 cm and one step height.
        if (rise <= 0.01f || rise > stepHeight) return;
        Vector3 lift = Vector3.Up * (rise + 0.01f);
        // Both the lift and a 12 cm move forward at the raised height must be free. Otherwise the
        // body stays where it is.
        if (TestMove(from, lift, null, 0.001f, false, 1) || TestMove(from.Translated(lift), ahead * StepProbe, null, 0.001f, false, 1))
            return;

        GlobalPosition = from.Origin + lift;
        // Vertical velocity is cleared so the lift does not carry on as upward motion.
        Velocity = new Vector3(Velocity.X, 0f, Velocity.Z);
        NoteStep((float)lift.Y, stepHeight);
    }

    /// Stairs walked down: when the body has just left the floor after a step, it is put down onto
    /// the tread below if that is walkable ground within a step's height.
    void StepDownIfOver(bool grounded)
    {
        // The caller's grounded flag combined with IsOnFloor being false means the body has just
        // left the floor.
        if (!grounded || IsOnFloor() || _record == null || _record.IsDead || _ragdolled || _tripped || Velocity.Y > 0.1f) return;
        // Only just after a step up or down, and not while a climb is still held.
        if (_sinceStep <= 0f || StepHeld) return;

        float stepHeight = StepHeightFor(_record.Species.BodyHeight, _record.Size);
        // Snap reaches one step height here, even though the earlier pass set it this tick.
        FloorSnapLength = stepHeight;
        Vector3 origin = GlobalPosition;
        Rays.Cast(GetWorld3D()?.DirectSpaceState, origin + Vector3.Up * 0.05f, origin + Vector3.Down * (stepHeight + 0.05f), CollisionMask, GetRid());
        RayHit ray = Rays.Cast(GetWorld3D()?.DirectSpaceState, origin + Vector3.Up * 0.05f, origin + Vector3.Down * (stepHeight + 0.05f), CollisionMask, GetRid());
        if (!ray.Collided || ray.Normal.Y < 0.7f || IsBlockedObstacle(ray.Collider)) return;

        var landing = _stepLanding;
        // A false result means nothing lies within a step below, and the body is left to fall.
        if (!TestMove(GlobalTransform, Vector3.Down * stepHeight, landing, 0.001f, false, 1)) return;
        if (IsBlockedObstacle(landing.GetCollider(0))) return;
        Vector3 travel = landing.GetTravel();

        GlobalPosition += travel;
        Velocity = new Vector3(Velocity.X, 0f, Velocity.Z);
        NoteStep((float)travel.Y, stepHeight);
    }

    /// The first riser met by a test move along the way, or else by the body's current wall contacts.
    Vector3? RiserAhead(Transform3D from, Vector3 motion, Vector3 ahead)
    {
        var blocked = _stepBlocked;
        // Up to four contacts are examined, and blocking ones are passed over rather than ending
        // the search.
        if (TestMove(from, motion, blocked, maxCollisions: 4))
            for (int i = 0; i < blocked.GetCollisionCount(); i++)
                if (!IsBlockedObstacle(blocked.GetCollider(i)) && IsRiser(blocked.GetNormal(i), ahead))
                    return blocked.GetPosition(i);
        // A body sliding along a wall reports the wall in its slide contacts instead.
        for (int i = 0; IsOnWall() && i < GetSlideCollisionCount(); i++)
            if (GetSlideCollision(i) is var contact && !IsBlockedObstacle(contact.GetCollider(0)) && IsRiser(contact.GetNormal(0), ahead))
                return contact.GetPosition(0);
        return null;
    }

    /// A riser found by rays at ankle heights up to the step's height, probed only when the body
    /// is off the floor or falling short of its pace.
    Vector3? AnkleRiser(Vector3 ahead, float stepHeight)
    {
        if ((IsOnFloor() && _record.Speed >= _record.Desired.Length() * 0.6f) || GetWorld3D()?.DirectSpaceState is not { } space)
            return null;
        float ankle = _record.Species.BodyRadius * _record.Size + 0.2f;
        Vector3 at = GlobalPosition;
        // Rays start at 3, 15, 27 and 39 cm, and each stays below the step height.
        for (float height = 0.03f; height < stepHeight; height += 0.12f)
        {
            Vector3 begin = at + Vector3.Up * height;
            RayHit cast = Rays.Cast(space, begin, begin + ahead * ankle, CollisionMask, GetRid());
            if (cast.Collided && IsRiser(cast.Normal, ahead) && !IsBlockedObstacle(cast.Collider))
                return cast.Position;
        }
        return null;
    }

    /// A steep face turned against the way the body is heading.
    static bool IsRiser(Vector3 normal, Vector3 ahead) => normal.Y < 0.7f && normal.X * ahead.X + normal.Z * ahead.Z < -0.3f;

    /// Colliders not to be climbed: those on the blocking layers, other animals, and trip hazards.
    static bool IsBlockedObstacle(GodotObject collider)
    {
        if (collider is not CollisionObject3D body) return false;
        return (body.CollisionLayer & 2056u) != 0 || body is Animal
            || TripHazard.IdentifyObstacle(body) is not TripHazard.HazardKind.None;
    }

    /// Eases the gap between the body and its drawn model back to zero with a ~60ms time constant.
    void TickVisualOffset(float delta)
    {
        if (_model is null)
        {
            _stepVisualOffset = 0;
            return;
        }
        if (delta > 0)
        {
            // At a 60 Hz tick the offset keeps exp(-0.0167/0.06) ≈ 0.76 of itself, so 0.3 m
            // becomes about 0.23 m. Below 1 mm it snaps to zero.
            _stepVisualOffset *= Mathf.Exp(-delta / StepSmoothTime);
            if (Mathf.Abs(_stepVisualOffset) < 0.001f) _stepVisualOffset = 0;
        }
        // Drawn while there is an offset, and once more after it reaches zero to put the model back.
        if (_stepVisualOffset == 0 && !_stepOffsetDrawn) return;
        Vector3 shown = _model.GlobalPosition;
        shown.Y = GlobalPosition.Y + _stepVisualOffset;
        _model.GlobalPosition = shown;
        _stepOffsetDrawn = _stepVisualOffset != 0;
    }

    /// Records a level change of this body's own doing: the model is held back by the rise and
    /// eased after it, steps close together count as stairs, and a climb holds off the next probe.
    void NoteStep(float rise, float stepHeight)
    {
        if (Mathf.Abs(rise) < 0.01f) return;
        // Bounded, so steps taken before the last offset is spent cannot stack it up.
        _stepVisualOffset = Mathf.Clamp(_stepVisualOffset - rise, -stepHeight, stepHeight);
        if (_sinceStep < StairStepGap) _stairTimer = StairHold;
        _sinceStep = 0;
        // Only a climb holds off further probes, for 0.25 s.
        if (rise > 0) _stepGrace = StepGrace;
        // a step is progress, not being stuck
        if (_record is not null) _record.StuckDuration = 0;
    }

    /// The distance between footprints: scaled with the body's height, and up to twice as long at speed.
    internal static float TrackStride(float bodyHeight, float speed) => Mathf.Clamp(bodyHeight * 0.85f, 0.25f, 1.6f) * Mathf.Lerp(1f, 2f, Mathf.Clamp((speed - 2f) / 8f, 0f, 1f));

    /// How deep a step presses, from the body's mass and pace, clamped to 0.3–1.
    internal static float TrackDensity(float mass, float speed) => Mathf.Clamp(0.35f + Mathf.Sqrt(Mathf.Max(mass, 0)) * 0.025f + speed * 0.04f, 0.3f, 1);

    /// Presses alternating left and right footprints into the snow along the way walked, at the
    /// size of the body and its feet. Only on the ground: not while swimming, wading, airborne,
    /// dead or down.
    void UpdateTracks(float delta)
    {
        Vector3 at = GlobalPosition;
        SnowTracks tracks = SnowTracks.Current;
        // Resetting the start point whenever prints are off keeps movement made in the air or
        // water from counting as a stride.
        if (tracks == null || delta <= 0 || _record.IsDead || _ragdolled || _tripped || _isSwimming || _isWading || _air != AirPhase.Ground)
        {
            _trackFrom = at;
            _trackPrimed = false;
            return;
        }
        Vector3 step = new(at.X - _trackFrom.X, 0f, at.Z - _trackFrom.Z);
        _trackFrom = at;
        float distance = (float)step.Length();
        // The first tick after a reset, and any jump of more than 3 m in one tick, only sets the
        // start point.
        if (!_trackPrimed || distance > 3f) { _trackPrimed = true; return; }
        float speed = distance / delta;
        if (speed < 0.3f) return;
        float size = _record.Size;
        AnimalSpecies species = _record.Species;
        _trackStride += distance;
        float stride = TrackStride(species.BodyHeight * size, speed);
        if (_trackStride < stride || distance < 0.0001f) return;
        // The leftover distance carries into the next stride, capped at one stride, so a long tick
        // presses only one footprint.
        _trackStride = Mathf.Min(_trackStride - stride, stride);
        _trackLeft = !_trackLeft;
        Vector3 direction = step / distance;
        Vector3 right = new(-direction.Z, 0f, direction.X);
        float footSpread = species.Upright ? 0.11f * size : Mathf.Clamp(species.BodyRadius * size * 0.4f, 0.05f, 0.4f);
        Vector3 foot = at + right * (_trackLeft ? -footSpread : footSpread);
        // Mass grows with size cubed, so a half-size body presses with one eighth of the mass.
        tracks.Press(foot, direction, _trackLeft, TrackDensity(species.Mass * size * size * size, speed), species.Track, species.TrackLength * size / 0.3f, animal: true);
    }

    /// The yaw change since the last tick, the shortest way round, and an eased turn rate from it.
    void TrackTurnYaw(float delta, out float step)
    {
        float yaw = _record.Yaw;
        // Wrapping takes the short way round: from 3.1 to -3.1 rad the raw difference of -6.2
        // wraps to about +0.08. The first tick has no previous yaw and gives zero.
        step = _turnYawKnown ? (float)Mathf.Wrap(yaw - _turnYawPrev, -Mathf.Pi, Mathf.Pi) : 0;
        _turnYawPrev = yaw;
        _turnYawKnown = true;
        // Eased faster while the rate grows than while it falls.
        float raw = delta > 0 ? step / delta : 0;
        // At 60 Hz a growing rate closes about 28% of the gap per tick and a falling one about
        // 12%.
        float rate = 1 - Mathf.Exp(-delta * (Mathf.Abs(raw) > Mathf.Abs(_turnRate) ? 20f : 8f));
        _turnRate = Mathf.Lerp(_turnRate, raw, rate);
    }

    /// Only while standing: not moving, alive, upright and neither attacking nor dying.
    bool TurnAllowed(string wanted) => !_moving && !_record.IsDead && !_ragdolled && _record.State != AnimalState.Attack && wanted != _record.Species.Clip("attack") && wanted != _record.Species.Clip("death");

    /// The kind's two turn clips, fetched and scanned once. Null when the kind lacks either.
    TurnClip[] ResolveTurnClips()
    {
        if (_player is null) return null;
        // The pair is cached even when an entry is null, so a missing clip is never looked up
        // again.
        if (_turnClips is null)
        {
            string leftName = _record.Species.Clip("turn_left"), rightName = _record.Species.Clip("turn_right");
            _turnClips = new[]
            {
                _player.HasAnimation(leftName) ? TurnClip.Of(_player.GetAnimation(leftName), "Hips") : null,
                _player.HasAnimation(rightName) ? TurnClip.Of(_player.GetAnimation(rightName), "Hips") : null,
            };
        }
        return _turnClips[0] is null || _turnClips[1] is null ? null : _turnClips;
    }

    /// Holds the clip at `time` with the player stopped, starting it (unlooped, blended in) only
    /// when it is not the clip already playing.
    void PlayTurn(string name, float time)
    {
        if (_player is null) return;
        if (_clip != name)
        {
            _clip = name;
            // This clears looping on the Animation itself, so the clip stays unlooped for later
            // plays from this player.
            if (_player.GetAnimation(name).LoopMode != Animation.LoopModeEnum.None)
                _player.GetAnimation(name).LoopMode = Animation.LoopModeEnum.None;
            _player.Play(name, customBlend: 0.2, customSpeed: 1, fromEnd: false);
        }
        // Speed zero stops the player advancing, so the seek alone sets the pose.
        _player.SpeedScale = 0;
        _player.Seek(Mathf.Max(time, 0.001f), update: true);
    }

    /// Prints the turn in progress at most twice a second when gait tracing is on.
    void TraceTurn()
    {
        // Now() is read in seconds, so the gap of 0.5 allows at most two prints each second.
        if (!TraceGait || Now() < _gaitTraceAt) return;
        _gaitTraceAt = Now() + 0.5;
        GD.Print($"[gaittrace] {Name} {_record.Species.Id,-7} turn {(_turnSide > 0 ? "left" : "right")} "
            + $"rate {Mathf.RadToDeg(_turnRate):0}°/s clip {Mathf.RadToDeg(_turnAngle):0}° of {Mathf.RadToDeg(_turnTarget):0}° "
            + $"yaw {Mathf.RadToDeg(_record.Yaw):0}{(_turnSettled ? " settling" : "")}");
    }

    void EndTurn()
    {
        _turning = false;
        _turnPending = 0;
    }
}
