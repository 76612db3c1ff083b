/*
 * Runs self-tests of the GPS planner against hand-built grounds and one generated world, and
 * checks the route type, the JSON tuning, arrival and the compass ribbon. Register hands each test
 * to a SelfTest suite. Most tests build a TestGround from height, depth and road functions, call
 * GpsPlanner.Plan through the Plan helper with the shared Tuning, and check the result with
 * EndsAt, Walk and LengthOf. Walk and LengthOf both read a point's Kind as the kind of the leg
 * that leaves it. The seeded-world test also times each plan with the engine's microsecond clock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Godot;
using Zalteno.Core.Client;
using Zalteno.Core.Client.Hud;
using Zalteno.Core.Client.Map;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.Debug.Tests;

// Self-tests of the GPS route planner, the route type, its tuning and the compass.

public static class GpsRouteTests
{
    /// <summary>A hand-built ground: a height function, optionally water, optionally roads drawn by
    /// hand through the road-sampled overrides.</summary>
    private sealed class TestGround : IGpsGround
    {
        /// <summary>
        /// Depth defaults to null, which WaterDepth reads as no water anywhere; with no roads
        /// passed, Mud is an empty array and the ground has no road at all.
        /// </summary>
        public TestGround(Func<float, float, float> height,
            Func<float, float, float>? depth = null,
            params (Vector2 A, Vector2 B)[] roads)
        {
            High = height;
            Deep = depth;
            Mud = roads;
        }

        private readonly Func<float, float, float> High;
        private readonly Func<float, float, float>? Deep;
        private readonly (Vector2 A, Vector2 B)[] Mud;

        public float Height(float x, float z) => High(x, z);

        /// <summary>
        /// Takes central differences 2 m either side, so each difference spans 4 m, and turns the
        /// gradient's size into an angle. Example: a plane rising 1 m per metre of x gives E = 4
        /// and N = 0, so the gradient is 4 / 4 = 1, which is 45 degrees.
        /// </summary>
        public float SlopeDegrees(float x, float z)
        {
            float E = High(x + 2f, z) - High(x - 2f, z);
            float N = High(x, z + 2f) - High(x, z - 2f);
            return Mathf.RadToDeg(Mathf.Atan(Mathf.Sqrt(E * E + N * N) / 4f));
        }

        /// <summary>
        /// The ground height argument is ignored: depth comes only from the depth function, and is
        /// 0 without one.
        /// </summary>
        public float WaterDepth(float x, float z, float ground) => Deep?.Invoke(x, z) ?? 0f;

        /// <summary>
        /// With no roads Nearest returns null, so this is false for every point whatever the
        /// radius.
        /// </summary>
        public bool OnRoad(float x, float z, float within)
        {
            return Nearest(new Vector2(x, z), out float Distance) != null && Distance <= within;
        }

        /// <summary>
        /// Falls back to the unchanged point when no road lies within range, and also when there
        /// are no roads.
        /// </summary>
        public Vector2 SnapToRoad(float x, float z, float within)
        {
            Vector2? Closest = Nearest(new Vector2(x, z), out float Distance);
            return Closest != null && Distance <= within ? Closest.Value : new Vector2(x, z);
        }

        /// <summary>The closest point to <paramref name="at"/> on any road, and how far away it is.</summary>
        private Vector2? Nearest(Vector2 at, out float distance)
        {
            // Starts at infinity so the first segment always wins; with no segments the infinity
            // is returned alongside a null point.
            distance = float.PositiveInfinity;
            Vector2? Closest = null;
            foreach (var Edge in Mud)
            {
                Vector2 OnIt = Geometry2D.GetClosestPointToSegment(at, Edge.A, Edge.B);
                float D = (float)OnIt.DistanceTo(at);
                // Strict less-than keeps the earlier segment when two are equally close.
                if (D < distance) { distance = D; Closest = OnIt; }
            }
            return Closest;
        }
    }

    /// <summary>
    /// Read once, when the class is first used. The planning tests all use it except
    /// UnreachableEndsDirect, and the tuning tests parse the JSON file themselves.
    /// </summary>
    private static readonly GpsTuning Tuning = GpsTuning.Current;

    private static GpsRoute Plan(IGpsGround ground, GpsTravelMode mode, Vector2 from, Vector2 to)
        => GpsPlanner.Plan(ground, Tuning, mode, from, to);

    /// <summary>Every metre of a route, with the kind of ground under it.</summary>
    private static IEnumerable<(Vector2 Point, GpsLegKind Kind)> Walk(GpsRoute route, float step = 4f)
    {
        // Points are walked pairwise, so the final point is never yielded and a route of one point
        // yields nothing.
        for (int I = 0; I < route.Points.Count - 1; I++)
        {
            Vector2 A = route.Points[I].Position, B = route.Points[I + 1].Position;
            // There is at least one sample per leg, even for a zero-length leg. Example: a 10 m
            // leg with the default 4 m step gives N = 3, sampled at 0, 3.3 and 6.7 m; B itself is
            // left to the next leg.
            int N = Math.Max(1, Mathf.CeilToInt(A.DistanceTo(B) / step));
            for (int K = 0; K < N; K++)
                yield return (A.Lerp(B, (float)K / N), route.Points[I].Kind);
        }
    }

    /// <summary>The distance of the legs that carry a kind.</summary>
    private static float LengthOf(GpsRoute route, GpsLegKind kind)
    {
        float M = 0f;
        for (int I = 0; I < route.Points.Count - 1; I++)
            if (route.Points[I].Kind == kind)
                M += (float)route.Points[I].Position.DistanceTo(route.Points[I + 1].Position);
        return M;
    }

    private static void EndsAt(GpsRoute route, Vector2 from, Vector2 to)
    {
        SelfTest.Assert.True(route.Points.Count >= 2, $"route has {route.Points.Count} points");
        // Both ends must lie within a centimetre of the requested positions, so a start or end
        // moved to any snapped or sampled position fails.
        SelfTest.Assert.True(route.Points[0].Position.DistanceTo(from) < 0.01f, "route starts at the player");
        SelfTest.Assert.True(route.Points[^1].Position.DistanceTo(to) < 0.01f, "route ends on the waypoint");
    }

    /// <summary>
    /// Pairs each description with the method that checks it.
    /// </summary>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("A walker goes round a cliff ridge rather than over it", FootGoesRoundRidge);
        suite.Test("A car keeps to the road; a walker cuts across open ground", CarKeepsToRoad);
        suite.Test("A car goes round a hill too steep to drive up", CarAvoidsSteepHill);
        suite.Test("A boat rounds a spit of land and never leaves the water", BoatRoundsSpit);
        suite.Test("A waypoint on land by boat ends at the nearest water, then runs direct", BoatTargetOnLand);
        suite.Test("A waypoint ringed by cliffs is not reached; the route ends direct", UnreachableEndsDirect);
        suite.Test("Flying is a straight line", AirIsStraight);
        suite.Test("Route geometry: length, nearest point and point along", RouteGeometry);
        suite.Test("Data/Gps.json loads: a car is pickier than a walker", TuningLoads);
        suite.Test("A waypoint is reached closer on foot than in a vehicle, measured flat", ArrivalRadius);
        suite.Test("The compass puts a waypoint on the side it lies, as its ticks are laid out", CompassSide);
        suite.Test("In a seeded world a car follows a real road, and plans in time", SeededWorldCarFollowsRoad);
    }

    // ----- The test grounds -------------------------------------------------------

    private static void FootGoesRoundRidge()
    {
        // A wall 60 m high at x = 0 that falls to nothing 8 m either side and runs from z = -200
        // to 200. At x = 3, E is 30, so SlopeDegrees reads about 82 degrees on its flank.
        float Height(float x, float z) =>
            MathF.Abs(z) < 200f ? 60f * Mathf.Clamp(1f - MathF.Abs(x) / 8f, 0f, 1f) : 0f;
        var Ground = new TestGround(Height);

        Vector2 From = new(-150f, 0f), To = new(150f, 0f);
        GpsRoute Route = Plan(Ground, GpsTravelMode.Foot, From, To);

        EndsAt(Route, From, To);
        SelfTest.Assert.True(Route.Reached, "the far side is reachable round the end of the ridge");
        // Going round an end takes at least the two straight sides through (0, 200), 250 m each
        // and 500 m in all, so any route round the ridge passes 450.
        SelfTest.Assert.True(Route.Length > 450f, $"route goes round the ridge (length {Route.Length:0} m, straight is 300 m)");
        foreach (var (At, _) in Walk(Route))
            SelfTest.Assert.True(Mathf.Abs(At.X) > 6f || Mathf.Abs(At.Y) > 195f,
                $"route crosses the ridge at ({At.X:0}, {At.Y:0})");
    }

    private static void CarKeepsToRoad()
    {
        float Height(float _, float __) => 5f;
        // An L of road, 1000 m east then 1000 m north: 2000 m by road against about 1414 m in a
        // straight line.
        var Mud = new[] { (new Vector2(0f, 0f), new Vector2(1000f, 0f)), (new Vector2(1000f, 0f), new Vector2(1000f, 1000f)) };
        var Ground = new TestGround(Height, null, Mud);

        Vector2 From = new(0f, 0f), To = new(1000f, 1000f);

        GpsRoute Car = Plan(Ground, GpsTravelMode.Car, From, To);
        EndsAt(Car, From, To);
        SelfTest.Assert.True(Car.Reached, "car reaches the waypoint");
        float OnRoad = LengthOf(Car, GpsLegKind.Road);
        SelfTest.Assert.True(OnRoad > Car.Length * 0.85f, $"car route is mostly road ({OnRoad:0} of {Car.Length:0} m)");
        float Nearest = float.PositiveInfinity;
        foreach (var (At, _) in Walk(Car))
            Nearest = (float)Mathf.Min(Nearest, At.DistanceTo(new Vector2(1000f, 0f)));
        // The corner at (1000, 0) is where the two roads meet; a car route within 20 m of it
        // turned there rather than cutting across.
        SelfTest.Assert.True(Nearest < 20f, $"car route turns at the road's corner (closest {Nearest:0} m)");

        // A walker has no use for the road: on level open ground the cross-country way is the
        // straight line, and a road is never a shortcut.
        GpsRoute Foot = Plan(Ground, GpsTravelMode.Foot, From, To);
        EndsAt(Foot, From, To);
        // 1600 m lies between the 1414 m diagonal and the 2000 m road, so only a route that leaves
        // the road passes.
        SelfTest.Assert.True(Foot.Length < 1600f, $"walker cuts across ({Foot.Length:0} m, the road is 2000 m)");
        SelfTest.Assert.True(LengthOf(Foot, GpsLegKind.Terrain) > Foot.Length * 0.6f, "walker's route is mostly open ground");
    }

    private static void CarAvoidsSteepHill()
    {
        // A cone 80 m high whose sides reach the ground 150 m out, a flank of 80 m over 150 m
        // (about 28 degrees) everywhere inside that circle.
        float Height(float x, float z) =>
            Mathf.Max(0f, 80f * (1f - MathF.Sqrt(x * x + z * z) / 150f));
        var Ground = new TestGround(Height);

        Vector2 From = new(-400f, 0f), To = new(400f, 0f);
        GpsRoute Car = Plan(Ground, GpsTravelMode.Car, From, To);

        EndsAt(Car, From, To);
        SelfTest.Assert.True(Car.Reached, "car reaches the far side");
        foreach (var (At, _) in Walk(Car))
            SelfTest.Assert.True(At.Length() > 140f, $"car route climbs the hill at ({At.X:0}, {At.Y:0}), {At.Length():0} m from its top");
    }

    /// <summary>
    /// A shore with a spit of land running out from it: land at z >= 0 and in a strip 40 m wide
    /// that reaches 500 m out; everywhere else water 10 m deep.
    /// </summary>
    private static float SpitDepth(float x, float z)
    {
        // Example: (0, -300) is on the spit, (30, -300) is water, and (x, 10) is shore for any x.
        if (!(z < 0f) || (MathF.Abs(x) < 20f && z > -500f)) return 0f;
        return 10f;
    }

    private static void BoatRoundsSpit()
    {
        // Land is 2 m high and ground under water sits at -10 m, so height and depth agree with
        // SpitDepth.
        float Height(float x, float z) => SpitDepth(x, z) > 0f ? -10f : 2f;     // the spit and the shore are land
        var Ground = new TestGround(Height, SpitDepth);

        Vector2 From = new(-200f, -100f), To = new(200f, -100f);   // on the water either side of the spit
        GpsRoute Route = Plan(Ground, GpsTravelMode.Boat, From, To);

        EndsAt(Route, From, To);
        SelfTest.Assert.True(Route.Reached, "boat reaches the other side of the spit");
        bool Round = false;
        foreach (var (At, Kind) in Walk(Route))
        {
            // Only a route that passes beyond the spit's tip at z = -500 gets this far out; the 5
            // m slack covers samples taken every 4 m.
            Round |= At.Y < -495f;
            // Legs of any kind but Water are not checked here, so only the water legs must stay
            // over depth.
            SelfTest.Assert.True(Kind != GpsLegKind.Water || SpitDepth((float)At.X, (float)At.Y) > 0f,
                $"boat route runs over land at ({At.X:0}, {At.Y:0})");
        }
        SelfTest.Assert.True(Round, "boat route goes round the end of the spit");
        // Up to 5% of the length may be legs of another kind.
        SelfTest.Assert.True(LengthOf(Route, GpsLegKind.Water) > Route.Length * 0.95f, "boat route is all water");
    }

    private static void BoatTargetOnLand()
    {
        float Height(float x, float z) => SpitDepth(x, z) > 0f ? -10f : 2f;
        var Ground = new TestGround(Height, SpitDepth);

        // The start is on the water west of the spit. The waypoint is 250 m inland from the shore
        // at z = 0, so the nearest water to it is about 250 m away.
        Vector2 From = new(-200f, -100f), To = new(-150f, 250f);
        GpsRoute Route = Plan(Ground, GpsTravelMode.Boat, From, To);

        EndsAt(Route, From, To);
        SelfTest.Assert.True(Route.Points.Count >= 3, "route has a water part and a direct last stretch");
        // Points[^2] starts the last leg and its kind names that leg, so this is where the boat
        // stops and the direct stretch begins.
        GpsRoutePoint Landing = Route.Points[^2];
        SelfTest.Assert.Equal(GpsLegKind.Direct, Landing.Kind, "the stretch onto land is direct");
        SelfTest.Assert.True(SpitDepth((float)Landing.Position.X, (float)Landing.Position.Y) > 0f, "the boat stops on the water");
        // 300 m allows 50 m beyond the closest possible stop at the shoreline.
        SelfTest.Assert.True(Landing.Position.DistanceTo(To) < 300f,
            $"the boat stops near the waypoint ({Landing.Position.DistanceTo(To):0} m off; the shore is 250 m)");
    }

    private static void UnreachableEndsDirect()
    {
        // A crater ringed by a wall this steep can never be walked into.
        float Height(float x, float z)
        {
            // A ring of wall centred on the origin, peaking 60 m high at radius 100 and gone 6 m
            // either side; its flank rises 60 m in 6 m, about 84 degrees.
            float R = Mathf.Sqrt(x * x + z * z);
            return 60f * Mathf.Clamp(1f - MathF.Abs(R - 100f) / 6f, 0f, 1f);
        }
        var Ground = new TestGround(Height);

        Vector2 From = new(-300f, 0f), To = Vector2.Zero;
        // The with expression makes a copy that differs only in MaxExpanded, so the shared Tuning
        // used by the other tests is left as it is.
        var Tight = Tuning with { MaxExpanded = 40_000 };
        GpsRoute Route = GpsPlanner.Plan(Ground, Tight, GpsTravelMode.Foot, From, To);

        EndsAt(Route, From, To);
        SelfTest.Assert.False(Route.Reached, "the crater cannot be walked into");
        SelfTest.Assert.Equal(GpsLegKind.Direct, Route.Points[^2].Kind, "the last stretch is direct");
        // The waypoint is 100 m inside the wall's crest; 130 m lets the last planned point sit up
        // to 24 m outside the wall's outer foot at radius 106.
        SelfTest.Assert.True(Route.Points[^2].Position.DistanceTo(To) < 130f, "the route gets as close as the crater wall");
    }

    private static void AirIsStraight()
    {
        // Any call to Height throws and fails the test, so the planner must build this route
        // without sampling the ground.
        float Height(float _, float __) => throw new InvalidOperationException("flying must not sample the ground");
        var Ground = new TestGround(Height);

        Vector2 From = new(10f, 20f), To = new(5000f, -3000f);
        GpsRoute Route = Plan(Ground, GpsTravelMode.Air, From, To);

        EndsAt(Route, From, To);
        SelfTest.Assert.Equal(2, Route.Points.Count, "two points");
        SelfTest.Assert.Equal(GpsLegKind.Direct, Route.Points[0].Kind, "direct");
        // The length must match the straight distance, about 5833 m here, to within a centimetre.
        SelfTest.Assert.Near(From.DistanceTo(To), Route.Length, 0.01f, "length is the straight distance");
    }

    // ----- The route type ---------------------------------------------------------

    private static void RouteGeometry()
    {
        // A 100 m leg east, then a 50 m leg north; the last point's Direct kind belongs to no leg.
        var Route = new GpsRoute(GpsTravelMode.Foot,
        [
            new GpsRoutePoint(new Vector2(0f, 0f), GpsLegKind.Road),
            new GpsRoutePoint(new Vector2(100f, 0f), GpsLegKind.Terrain),
            new GpsRoutePoint(new Vector2(100f, 50f), GpsLegKind.Direct),
        ], true);

        SelfTest.Assert.Near(150f, Route.Length, 0.001f, "length");
        // AlongAt(1) is the distance travelled from the start to the second point.
        SelfTest.Assert.Near(100f, Route.AlongAt(1), 0.001f, "along at corner 1");

        // 125 m is 25 m into the second leg, which runs north from (100, 0), giving (100, 25).
        Vector2 Mid = Route.PointAt(125f);
        SelfTest.Assert.True(Mid.DistanceTo(new Vector2(100f, 25f)) < 0.001f, "point 125 m along");
        SelfTest.Assert.True(Route.PointAt(-5f) == Vector2.Zero && Route.PointAt(999f) == new Vector2(100f, 50f),
            "point along clamps to the ends");

        // (40, 7) lies 7 m off the first leg, beside its 40 m mark; the second argument is the leg
        // the search starts from.
        float Distance = Route.Nearest(new Vector2(40f, 7f), 0, out int Leg, out float Along);
        SelfTest.Assert.Near(7f, Distance, 0.001f, "distance off the first leg");
        SelfTest.Assert.Equal(0, Leg, "on the first leg");
        SelfTest.Assert.Near(40f, Along, 0.001f, "along the first leg");

        // Starting at leg 1 leaves the first leg out, so the closest point is (100, 7) on the
        // second leg, 60 m away.
        Distance = Route.Nearest(new Vector2(40f, 7f), 1, out Leg, out _);
        SelfTest.Assert.Equal(1, Leg, "a search from the second leg stays on it");
        SelfTest.Assert.Near(60f, Distance, 0.01f, "distance to the second leg");
    }

    private static void TuningLoads()
    {
        // Parses the shipped file directly, so this checks the file's values, not the Tuning read
        // through GpsTuning.Current.
        GpsTuning Game = GpsTuning.Parse(FileAccess.GetFileAsString("res://Data/Gps.json"));

        SelfTest.Assert.True(Game.MaxExpanded > 10_000, "a usable expansion cap");
        SelfTest.Assert.True(Game.Car.MaxSlopeDegrees < Game.Foot.MaxSlopeDegrees, "a car manages less slope than a walker");
        // Compares terrain costs between modes and, within the car's settings, road against
        // terrain; the road cost may equal the terrain cost.
        SelfTest.Assert.True(Game.Car.TerrainCost > Game.Foot.TerrainCost && Game.Car.RoadCost <= Game.Car.TerrainCost,
            "a car prefers the road more than a walker does");
        SelfTest.Assert.True(Game.Boat.MinDepth > 0f, "a boat needs water to float");
        SelfTest.Assert.True(Game.For(GpsTravelMode.Boat) == Game.Boat && Game.For(GpsTravelMode.Car) == Game.Car,
            "modes map to their settings");
    }

    private static void ArrivalRadius()
    {
        GpsTuning Game = GpsTuning.Parse(FileAccess.GetFileAsString("res://Data/Gps.json"));
        SelfTest.Assert.True(Game.Foot.Arrive > 0f, "a walker has an arrival radius");
        SelfTest.Assert.True(Game.Foot.Arrive < Game.Car.Arrive && Game.Car.Arrive <= Game.Boat.Arrive && Game.Boat.Arrive <= Game.ArriveAir,
            $"walker {Game.Foot.Arrive} < car {Game.Car.Arrive} <= boat {Game.Boat.Arrive} <= air {Game.ArriveAir}");

        // The waypoints below share this point's X and Z, (100, 200), and are offset only along z.
        Vector3 Here = new(100f, 40f, 200f);
        float Circle = Game.ArriveFor(GpsTravelMode.Foot);
        // 0.9 and 1.1 times the foot radius straddle its edge; the car check that follows expects
        // the car radius to be at least 1.1 times the walker's.
        SelfTest.Assert.True(GpsNavigator.HasArrived(Game, GpsTravelMode.Foot, new Vector2(100f, 200f + Circle * 0.9f), Here),
            "inside the radius on foot");
        SelfTest.Assert.False(GpsNavigator.HasArrived(Game, GpsTravelMode.Foot, new Vector2(100f, 200f + Circle * 1.1f), Here),
            "just outside it on foot");
        SelfTest.Assert.True(GpsNavigator.HasArrived(Game, GpsTravelMode.Car, new Vector2(100f, 200f + Circle * 1.1f), Here),
            "but a car there has arrived");
        // The player is 40 m above the waypoint here, so arrival must ignore height.
        SelfTest.Assert.True(GpsNavigator.HasArrived(Game, GpsTravelMode.Air, new Vector2(100f, 200f), Here),
            "height does not count: right overhead is arrived");

        // A name of "Waypoint" gives the unnamed line, while "Raid Camp" is appended after a
        // colon.
        SelfTest.Assert.Equal("GPS waypoint reached.", GpsNavigator.ArrivedNotice("Waypoint"), "plain waypoint line");
        SelfTest.Assert.Equal("GPS waypoint reached: Raid Camp.", GpsNavigator.ArrivedNotice("Raid Camp"), "named waypoint line");
    }

    /// <summary>Which side of the strip a tick goes on: right is to the right of your heading.</summary>
    private static void CompassSide()
    {
        // Heading 56: a waypoint at 30 lies to the left, one at 90 to the right.
        SelfTest.Assert.Near(-26f, CompassRibbon.OffsetOf(56f, 30f), 0.01f,
            "waypoint left of the heading");
        // OffsetOf gives bearing minus heading as a signed angle: 30 - 56 = -26 and 90 - 56 = 34.
        SelfTest.Assert.Near(34f, CompassRibbon.OffsetOf(56f, 90f), 0.01f, "waypoint right of the heading");

        // Across north: 10 a side of it either way.
        SelfTest.Assert.Near(20f, CompassRibbon.OffsetOf(350f, 10f), 0.01f, "across north, to the right");
        // The raw differences are 340 here and -340 above; they must wrap to -20 and 20, so the
        // offset is taken the short way round.
        SelfTest.Assert.Near(-20f, CompassRibbon.OffsetOf(10f, 350f), 0.01f, "across north, to the left");

        // The bearing function the ticks are measured with.
        SelfTest.Assert.Near(0f, CompassRibbon.HeadingOf(new Vector3(0f, 0f, -1f)), 0.01f, "-Z is north");
        // With -Z at 0 and +X at 90, headings grow from north towards east.
        SelfTest.Assert.Near(90f, CompassRibbon.HeadingOf(new Vector3(1f, 0f, 0f)), 0.01f, "+X is east");
    }

    /// <summary>
    /// One seeded world end to end: a car follows a real road, a car and a walker both reach a far
    /// settlement on the same landmass, and every plan finishes within its time cap.
    /// </summary>
    private static void SeededWorldCarFollowsRoad()
    {
        // Seed 4242 with the archipelago preset.
        var Seed = new WorldSeed(4242);
        var Preset = WorldPreset.Resolve("archipelago");
        var Field = new TerrainField(Seed, Preset, true, true);
        var Civil = Field.Civil;

        // The longest road between 1.5 and 6 km.
        Road? Model = null;
        // Keeps the longest road strictly between 1.5 and 6 km; on equal lengths the first one
        // found stays.
        foreach (Road Road in Civil.Roads)
        {
            float Length = Road.Length;
            if (Length > 1500f && Length < 6000f && (Model == null || Road.Length > Model.Length))
                Model = Road;
        }
        SelfTest.Assert.True(Model != null, "seed 4242 has a road 1.5-6 km long");
        // Picks nodes a tenth and nine tenths of the way through the node list; with 50 nodes,
        // that is indices 5 and 45.
        RoadNode A = Model!.Nodes[Model.Nodes.Length / 10];
        RoadNode B = Model.Nodes[Model.Nodes.Length * 9 / 10];
        // Road nodes give X and Z, and the planner's 2D points carry Z as their second coordinate.
        Vector2 From = new(A.X, A.Z), To = new(B.X, B.Z);

        var Ground = new GpsWorldGround(Field);
        // Ticks are microseconds, so dividing by 1000 gives milliseconds.
        ulong Start = Time.GetTicksUsec();
        GpsRoute Car = Plan(Ground, GpsTravelMode.Car, From, To);
        double CarMs = (Time.GetTicksUsec() - Start) / 1000.0;

        Start = Time.GetTicksUsec();
        GpsRoute Foot = Plan(Ground, GpsTravelMode.Foot, From, To);
        double FootMs = (Time.GetTicksUsec() - Start) / 1000.0;

        GD.Print($"[gps] road #{Model.Id} ({Model.Class}, {Model.Length:0} m): straight {From.DistanceTo(To):0} m; " +
            $"car {Car.Length:0} m, {LengthOf(Car, GpsLegKind.Road):0} m on road, {Car.Points.Count} corners, {CarMs:0} ms; " +
            $"foot {Foot.Length:0} m, {LengthOf(Foot, GpsLegKind.Road):0} m on road, {Foot.Points.Count} corners, {FootMs:0} ms");
        EndsAt(Car, From, To);
        SelfTest.Assert.True(Car.Reached, "car reaches the far end of the road");
        SelfTest.Assert.True(LengthOf(Car, GpsLegKind.Road) > Car.Length * 0.7f, "car route is mostly road");
        // The car may run up to 10% longer than the whole road, though it only travels between the
        // two chosen nodes.
        SelfTest.Assert.True(Car.Length < Model.Length * 1.1f, $"car route is no longer than the road ({Car.Length:0} vs {Model.Length:0} m)");
        SelfTest.Assert.True(Foot.Reached, "walker reaches it too");
        SelfTest.Assert.True(CarMs < 4000 && FootMs < 4000, $"plans take under 4 s on a worker (car {CarMs:0} ms, foot {FootMs:0} ms)");

        // And a longer trip: the farthest pair of settlements 3-12 km apart with land all the way
        // between them.
        var Pairs = new List<(float Length, Vector2 From, Vector2 To)>();
        // Every ordered pair is tried, so each pair appears twice, once per direction; a
        // settlement paired with itself is dropped by the 3 km floor.
        foreach (Settlement A2 in Civil.Settlements)
            foreach (Settlement B2 in Civil.Settlements)
            {
                float Length = (float)new Vector2(A2.X, A2.Z).DistanceTo(new Vector2(B2.X, B2.Z));
                if (Length is > 3000f and < 12000f)
                    Pairs.Add((Length, new Vector2(A2.X, A2.Z), new Vector2(B2.X, B2.Z)));
            }
        // Sorted longest first, so the first pair that passes the land check is the farthest.
        Pairs.Sort((X, Y) => Y.Length.CompareTo(X.Length));

        (float Length, Vector2 From, Vector2 To)? Chosen = null;
        foreach (var Pair in Pairs)
        {
            bool Over = true;
            // Sampled at every hundredth of the way.
            for (int I = 0; I <= 100 && Over; I++)
            {
                Vector2 At = Pair.From.Lerp(Pair.To, I / 100f);
                // Each sample needs less than 0.5 m of water; the loop condition ends the scan as
                // soon as Over turns false.
                Over = Ground.WaterDepth((float)At.X, (float)At.Y, Ground.Height((float)At.X, (float)At.Y)) < 0.5f;
            }
            // A pair is kept only if all 101 samples, both ends included, are dry.
            if (Over) { Chosen = Pair; break; }
        }
        SelfTest.Assert.True(Chosen != null, "seed 4242 has two settlements over 3 km apart on one landmass");
        var (Straight, P, Q) = Chosen!.Value;
        // Boat and air are not run on this trip; both land modes must reach the far settlement.
        foreach (GpsTravelMode Mode in new[] { GpsTravelMode.Car, GpsTravelMode.Foot })
        {
            Start = Time.GetTicksUsec();
            GpsRoute Route = Plan(Ground, Mode, P, Q);
            double Ms = (Time.GetTicksUsec() - Start) / 1000.0;
            GD.Print($"[gps] long {Mode}: straight {Straight:0} m, route {Route.Length:0} m, " +
                $"{LengthOf(Route, GpsLegKind.Road):0} m on road, reached {Route.Reached}, {Ms:0} ms");
            SelfTest.Assert.True(Route.Reached, $"a {Straight:0} m {Mode} trip over one landmass is reached");
            // The long trip gets twice the 4 s cap given to the road trip.
            SelfTest.Assert.True(Ms < 8000, $"a {Straight:0} m {Mode} plan takes under 8 s ({Ms:0} ms)");
        }
    }
}
