using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.Actor.Steering;
using Zalteno.Core.Client.Map;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.Bots;

/// <summary>
/// Walks a bot toward its goal along a GPS route planned over the terrain field. The route plans on a worker thread
/// (<see cref="Task"/>) and flips in as a whole, replanning when the goal moves materially, the travel mode changes or
/// the bot is off-route. Below a direct-cross threshold the goal is walked to in a straight line.
/// </summary>
public sealed class BotNavigator : IDisposable
{
    /// <summary>A goal closer than this is walked straight to — a route is not worth planning for a few metres.</summary>
    public const float DirectPlanThreshold = 18.0f;

    /// <summary>Never replan more often than this, and only after the previous plan lands.</summary>
    public const float MinReplanSeconds = 2.0f;

    /// <summary>The goal must move at least this far before the route is redone for it.</summary>
    public const float GoalMoveReplan = 10.0f;

    /// <summary>No progress for this long is "stuck": without it a wall the bot aimed into would hold it still forever.</summary>
    public const float StuckWindowSeconds = 1.15f;

    /// <summary>Progress over one window below this counts as stuck.</summary>
    public const float StuckMinMove = 0.4f;

    private CancellationTokenSource? _cts;
    private Task<GpsRoute?>? _pending;
    private Vector2 _pendingGoal;
    private GpsTravelMode _pendingMode;
    private float _replanCooldown;
    private int _detourSign = 1;   // Which side the next sidestep goes; flipped on every stall.
    private Vector2 _progressAnchor;
    private float _progressTimer;
    private float _detourTimer;
    private int _stuckCount;

    /// <summary>The current GPS route, or <c>null</c> when no plan has landed (straight-line walking applies).</summary>
    public GpsRoute? Route { get; private set; }

    /// <summary>How far along <see cref="Route"/> the bot is — the point each tick steers toward.</summary>
    public int WaypointIndex { get; private set; }

    /// <summary>The goal the current route was planned for, for the replan comparisons.</summary>
    public Vector2 PlannedGoal { get; private set; }

    /// <summary>The travel mode the current route was planned for — a change of mode replans the route.</summary>
    public GpsTravelMode PlannedMode { get; private set; }

    /// <summary>Drop any route and pending plan — the bot was recalled, arrived, or left its ward.</summary>
    public void Clear()
    {
        // The replan cooldown, the detour side and the planned goal and mode are all kept.
        CancelPending();
        Route = null;
        WaypointIndex = 0;
        _detourTimer = 0.0f;
        _progressTimer = 0.0f;
        _stuckCount = 0;
    }

    /// <summary>True while a sidestep detour is bending the heading.</summary>
    public bool IsDetouring => _detourTimer > 0.0f;

    /// <summary>How many stalls in a row the bot has had; reset once it makes progress, arrives or is cleared.</summary>
    public int StuckCount => _stuckCount;

    public void Dispose()
    {
        CancelPending();
    }

    /// <summary>
    /// Keeps <see cref="Route"/> pointed at the goal, replanning on the cooldown when the goal has moved or the bot is
    /// off-route. Cheap no-op tick otherwise; the planning itself runs on a worker thread.
    /// </summary>
    public void UpdateRoute(TerrainField field, Vector2 currentPos, Vector2 goalPos, float dt, GpsTravelMode mode = GpsTravelMode.Foot)
    {
        if (_replanCooldown > 0.0f)
        {
            // The cooldown counts down on every tick, including ticks that go on to return early.
            _replanCooldown = Math.Max(0.0f, _replanCooldown - dt);
        }
        // Adopt a finished plan; a failed or cancelled one leaves the previous route in place.
        if (_pending is not null && _pending.IsCompleted)
        {
            // The task and its goal and mode are captured before _pending is cleared, so the route
            // is adopted with the goal it was planned for.
            Task<GpsRoute?> task = _pending;
            Vector2 goal = _pendingGoal;
            GpsTravelMode plannedMode = _pendingMode;
            _pending = null;
            if (task.IsCompletedSuccessfully && task.Result is not null)
            {
                Route = task.Result;
                PlannedGoal = goal;
                PlannedMode = plannedMode;
                // Starts at point 1 because point 0 is where the plan began, which the bot has
                // already left.
                WaypointIndex = Route.Points.Count > 1 ? 1 : 0;
            }
        }

        // With no field, a finished plan is still adopted, but no new one can start.
        if (field is null)
        {
            return;
        }
        // Close goals are walked straight to.
        if (currentPos.DistanceTo(goalPos) <= DirectPlanThreshold)
        {
            // A plan still in flight is not cancelled. When it lands it is adopted, then dropped
            // here again while the goal stays this close.
            if (Route is not null)
            {
                Route = null;
                WaypointIndex = 0;
            }
            return;
        }

        bool wantReplan = Route is null || PlannedGoal.DistanceTo(goalPos) > GoalMoveReplan || PlannedMode != mode ||
            IsOffRoute(currentPos, Route, WaypointIndex, mode == GpsTravelMode.Foot ? 35.0f : 55.0f);
        // Only one plan runs at a time. A replan wanted during the cooldown waits for a later
        // tick.
        if (wantReplan && _pending is null && _replanCooldown <= 0.0f)
        {
            StartPlan(new GpsWorldGround(field), currentPos, goalPos, mode);
        }
    }

    /// <summary>The first route point at least <paramref name="lookaheadDist"/> away, advancing past reached waypoints;
    /// falls back to the final goal when the route is spent or absent.</summary>
    public Vector2 LookaheadPoint(Vector2 currentPos, Vector2 finalGoal, float lookaheadDist = 14.0f)
    {
        if (Route is null || Route.Points.Count == 0)
        {
            return finalGoal;
        }
        // Waypoints within max(6, 0.6 × lookahead) are passed, which is 8.4 m at the default 14 m.
        // The index never moves past the final point.
        while (WaypointIndex < Route.Points.Count - 1 &&
            currentPos.DistanceTo(Route.Points[WaypointIndex].Position) <= Math.Max(6.0f, lookaheadDist * 0.6f))
        {
            WaypointIndex++;
        }
        for (int i = WaypointIndex; i < Route.Points.Count; i++)
        {
            Vector2 point = Route.Points[i].Position;
            if (currentPos.DistanceTo(point) >= lookaheadDist)
            {
                return point;
            }
        }
        return finalGoal;
    }

    /// <summary>Test seam: install a finished route without a terrain field, so the path logic is unit-checkable.</summary>
    internal void SetRouteForTest(GpsRoute route, Vector2 goal)
    {
        CancelPending();
        Route = route;
        PlannedGoal = goal;
        // PlannedMode is left as it was, so a later UpdateRoute in a different mode will replan.
        WaypointIndex = route.Points.Count > 1 ? 1 : 0;
    }

    /// <summary>Corner-cut steering point: advance over vertices within cornerRadius, then aim at the next vertex. Falls back to finalGoal when there is no route.</summary>
    public Vector2 CurrentSteerPoint(Vector2 currentPos, Vector2 finalGoal, float cornerRadius = 4.0f)
    {
        if (Route is null || Route.Points.Count == 0)
        {
            return finalGoal;
        }
        // Advance past every vertex already reached — but never past the last one.
        while (WaypointIndex < Route.Points.Count - 1 &&
            currentPos.DistanceTo(Route.Points[WaypointIndex].Position) <= cornerRadius)
        {
            WaypointIndex++;
        }
        if (WaypointIndex >= Route.Points.Count)
        {
            return finalGoal;
        }
        return Route.Points[WaypointIndex].Position;
    }

    /// <summary>All locomotion intent for this bot this frame: the heading, the pace to walk it at, whether it has
    /// arrived and whether it wants to hop. The heading follows the route, bent by the avoider, the stuck sidestep, the
    /// obstacle detour, separation and the ward push, in that order.</summary>
    public BotSteerResult StepSteer(Vector2 currentPos, Vector2 finalGoal, float arriveRadius, bool isFollow, bool inDeepWater, float dt,
        Vector2 separationPush = default, Vector2 wardPush = default, Vector2 obstacleDetour = default,
        Func<Vector2, float, AvoidResult>? avoid = null)
    {
        Vector2 finalLeg = finalGoal - currentPos;
        float toTrue = (float)finalLeg.Length();
        // Arrival resets the stall tracking but leaves the route and the waypoint index as they
        // are.
        if (toTrue <= arriveRadius)
        {
            // Arrived; reset stuck tracking state.
            _progressTimer = 0.0f;
            _detourTimer = 0.0f;
            _stuckCount = 0;
            return new BotSteerResult(Vector2.Zero, BotPace.Idle, Arrived: true, WantJump: false, finalGoal);
        }

        bool wantJump = false;

        // 1. Stuck tracker.
        if (_progressTimer <= 0.0f)
        {
            _progressAnchor = currentPos;
            _progressTimer = 0.001f;
        }
        else
        {
            _progressTimer += dt;
            if (_progressTimer >= StuckWindowSeconds)
            {
                if (currentPos.DistanceTo(_progressAnchor) < StuckMinMove)
                {
                    _stuckCount++;
                    // Flip the sidestep side and hold it for 1 s plus 0.35 s per stall, capped at 2.5 s.
                    _detourSign = -_detourSign;
                    // The detour holds for 1.35 s after the first stall, 1.7 s after the second,
                    // 2.05 s after the third, 2.4 s after the fourth, and 2.5 s from then on.
                    _detourTimer = 1.0f + Math.Min(1.5f, _stuckCount * 0.35f);
                    if (!inDeepWater)
                    {
                        // Hop on every stalled window, except in deep water.
                        wantJump = true;
                    }
                    if (_stuckCount >= 2)
                    {
                        // A second stall drops the route and lifts the replan cooldown so a fresh plan can start.
                        Route = null;
                        // WaypointIndex is left stale here, but adopting the next plan resets it.
                        _replanCooldown = 0.0f;
                    }
                }
                else
                {
                    _stuckCount = 0;
                }
                // The anchor moves every window, stalled or not, so each window measures only its
                // own 1.15 s of progress.
                _progressAnchor = currentPos;
                _progressTimer = 0.001f;
            }
        }

        // 2. Head for the corner-cut steering point, or straight for the goal when standing on it.
        Vector2 steerPoint = CurrentSteerPoint(currentPos, finalGoal, cornerRadius: 4.0f);
        Vector2 toSteer = steerPoint - currentPos;
        // When the steer point sits on the bot, the bot heads straight for the goal. That leg is
        // non-zero because arrival was ruled out above.
        Vector2 direction = toSteer.LengthSquared() > 0.0001f ? toSteer.Normalized() : finalLeg.Normalized();

        // The avoider may bend the heading round an obstacle and ask for a hop.
        if (avoid is not null)
        {
            // The avoider is given the distance left to the arrival circle plus 0.3 m, so it does
            // not veer off for obstacles beyond the stopping point.
            AvoidResult sidestep = avoid(direction, (toTrue - arriveRadius) + 0.3f);
            if (sidestep.Direction.LengthSquared() > 0.0001f)
            {
                direction = sidestep.Direction.Normalized();
            }
            // The |= keeps a hop already requested by a stall. Hops are never requested in deep
            // water.
            wantJump |= sidestep.Hop && !inDeepWater;
        }

        // 2.5 Active side-step detour blend (35 %) during the stuck window.
        if (_detourTimer > 0.0f)
        {
            _detourTimer = Math.Max(0.0f, _detourTimer - dt);
            // The detour is the heading turned 90°, to the side _detourSign picks. Weighted 0.85
            // against 0.35, it bends the heading about 68° off course.
            Vector2 detour = new Vector2(-direction.Y * _detourSign, direction.X * _detourSign);
            direction = (direction * 0.35f + detour * 0.85f).Normalized();
        }

        // 2.6 Obstacle detour supplied by the caller.
        if (obstacleDetour.LengthSquared() > 0.0001f)
        {
            // The caller's detour is added at full weight before the separation and ward pushes.
            direction = (direction + obstacleDetour).Normalized();
        }

        // 2.7 Separation from nearby bodies, renormalised so the heading stays unit length.
        if (separationPush.LengthSquared() > 0.0001f)
        {
            // Separation is at most length 1, so at 0.65 weight it cannot fully reverse the
            // heading.
            direction = (direction + separationPush * 0.65f).Normalized();
        }

        // 2.8 Ward push — same blend as separation.
        if (wardPush.LengthSquared() > 0.0001f)
        {
            // At 2.2 weight the ward push outweighs the route heading, so the bot curves away even
            // when its route points at the camp.
            direction = (direction + wardPush * 2.2f).Normalized();
        }

        // Pace follows the true distance to the goal, not the distance to the steer point.
        BotPace pace = PickPace(toTrue, arriveRadius, isFollow, inDeepWater);
        return new BotSteerResult(direction, pace, Arrived: false, WantJump: wantJump, steerPoint);
    }

    /// <summary>How hard the bot should move this tick. A follower speeds up at shorter gaps than a bot heading for its
    /// own goal, so it neither lags nor bunches.</summary>
    public static BotPace PickPace(float distanceToGoal, float arriveRadius, bool isFollow, bool inDeepWater)
    {
        if (distanceToGoal <= arriveRadius)
        {
            return BotPace.Idle;
        }
        if (inDeepWater)
        {
            return BotPace.Swim;
        }
        // For example, with a 2 m arrive radius and the goal 20 m away, the gap is 18 m: a
        // follower sprints, while a bot on its own errand jogs.
        float gap = distanceToGoal - arriveRadius;
        if (isFollow)
        {
            return gap > 14.0f ? BotPace.Sprint : (gap > 2.5f ? BotPace.Jog : BotPace.Walk);
        }
        return gap > 22.0f ? BotPace.Sprint : (gap > 4.0f ? BotPace.Jog : BotPace.Walk);
    }

    /// <summary>Soft ward avoidance vector: a push pointing away from any rival camp within 16 m + margin of
    /// <paramref name="currentPos"/>, growing in strength as the bot closes the gap, plus a sideways share on the side
    /// of <paramref name="desiredDir"/>, so the bot still heads toward its goal — just curving around the rival camp.
    /// Zero when no rival camp is that close.</summary>
    public static Vector2 CampWardAvoidance(Vector2 currentPos, Vector2 desiredDir, int botTeam, int activeTeams,
        IReadOnlyList<CampSite> camps, float margin = 3.5f)
    {
        if (camps.Count == 0)
        {
            return Vector2.Zero;
        }
        Vector2 push = Vector2.Zero;
        // With the default margin, rival camps within 19.5 m push the bot.
        float danger = 16.0f + margin;
        foreach (CampSite camp in camps)
        {
            if (CampSites.Admits(camp.Team, botTeam, activeTeams))
            {
                continue; // an allied camp is an anchor, not an avoidance target
            }
            Vector2 away = currentPos - new Vector2(camp.Centre.X, camp.Centre.Z);
            float distance = (float)away.Length();
            if (distance >= danger)
            {
                continue;
            }
            // Strength ramps up as the bot closes inside the danger radius (0.25 at the edge, up to 1.5 further in).
            Vector2 outward = distance > 1e-2f ? away / distance : Vector2.Right;
            // Worked example with the 3.5 m margin: the push strength is 0.25 from 19.5 m down to
            // about 18.6 m, reaches 1.0 at 16 m, and is 1.5 at 14.25 m and closer.
            float strength = Mathf.Clamp((danger - distance) / margin, 0.25f, 1.5f);
            Vector2 sideways = new Vector2(-outward.Y, outward.X);
            // The sideways share has a fixed 0.9 strength on the side the bot already wants to go,
            // so it swings round the camp instead of stalling against it. Pushes from several
            // camps add up unnormalised.
            Vector2 sideSign = sideways.Dot(desiredDir) >= 0.0f ? sideways : -sideways;
            push += outward * strength + sideSign * 0.9f;
        }
        return push;
    }

    /// <summary>Soft separation vector from other bodies: a sum of away-directions, each scaled by how far inside
    /// <paramref name="minSpacing"/> the two bodies stand, clamped to ≤1. Zero when every body is already at least that
    /// far away. An exactly-coincident body is skipped (no well-defined direction).</summary>
    public static Vector2 SeparationFrom(Vector2 self, IEnumerable<Vector2> others, float minSpacing = 1.6f)
    {
        Vector2 push = Vector2.Zero;
        float minSq = minSpacing * minSpacing;
        foreach (Vector2 other in others)
        {
            Vector2 away = self - other;
            float distSq = (float)away.LengthSquared();
            // Bodies within 0.01 m (1e-4 squared) have no usable direction, and bodies at or
            // beyond the spacing push nothing.
            if (distSq <= 1e-4f || distSq >= minSq)
            {
                continue;
            }
            float dist = Mathf.Sqrt(distSq);
            // The weight falls off linearly: at 0.8 m apart with the 1.6 m spacing, the push is
            // 0.5.
            push += away / dist * ((minSpacing - dist) / minSpacing);
        }
        return push.LengthSquared() > 1.0f ? push.Normalized() : push;
    }

    /// <summary>Which simulation tier a bot runs on. Hysteresis: Active within <paramref name="activeRadius"/> of the
    /// nearest human, back down to Coarse only past the larger release radius, so a body hovering at the boundary
    /// doesn't churn the rig build/free every frame.</summary>
    public static BotSimTier SelectTier(BotSimTier current, float nearestHumanDistance, float activeRadius = 200.0f, float releaseRadius = 220.0f)
    {
        if (current == BotSimTier.Active)
        {
            // Between 200 m and 220 m the tier stays as it was. This is the band that stops the
            // tier flipping back and forth.
            return nearestHumanDistance > releaseRadius ? BotSimTier.Coarse : BotSimTier.Active;
        }
        return nearestHumanDistance <= activeRadius ? BotSimTier.Active : BotSimTier.Coarse;
    }

    /// <summary>Is the bot clearly off its planned route — further than <paramref name="maxOffset"/> from the route,
    /// measured from the segment before its current waypoint onward?</summary>
    private static bool IsOffRoute(Vector2 pos, GpsRoute route, int segment, float maxOffset)
    {
        if (route.Points.Count < 2)
        {
            return false;
        }
        float offset = route.Nearest(pos, Math.Max(0, segment - 1), out _, out _);
        return offset > maxOffset;
    }

    /// <summary>
    /// Starts the replan cooldown when a plan starts, not when it lands, so a slow plan counts
    /// against the 2 s.
    /// </summary>
    private void StartPlan(IGpsGround ground, Vector2 start, Vector2 goal, GpsTravelMode mode)
    {
        CancelPending();
        _replanCooldown = MinReplanSeconds;
        _pendingGoal = goal;
        _pendingMode = mode;
        CancellationTokenSource cts = new CancellationTokenSource();
        _cts = cts;
        CancellationToken token = cts.Token;
        GpsTuning tuning = GpsTuning.Current;
        // Because the token is also passed to Task.Run, a plan cancelled before the worker picks
        // it up never runs.
        _pending = Task.Run(() => GpsPlanner.Plan(ground, tuning, mode, start, goal, token), token);
    }

    private void CancelPending()
    {
        if (_cts is not null)
        {
            try
            {
                // Cancel throws ObjectDisposedException on a disposed source. It is ignored so the
                // rest of the teardown still runs.
                _cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            _cts.Dispose();
            _cts = null;
        }
        // Dropping the task means a cancelled or superseded plan is never adopted, even if it
        // completes.
        _pending = null;
    }
}
