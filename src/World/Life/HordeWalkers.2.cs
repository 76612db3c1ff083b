/*
 * Turns roaming hordes that come near a player into spawned zombies on the authority. It walks
 * them along their road route and lets them go once no player is near. _PhysicsProcess throttles
 * work to one Tick per second, and Tick runs Walk then Publish. Walk keeps each horde's spawned
 * members in _walking and its still-unspawned count in _toSpawn. Publish averages each horde's
 * living members into one point and sends it by RPC to peers and to itself, refilling the static
 * _live list that _ExitTree clears.
 */
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Net;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Life;

public sealed partial class HordeWalkers : Node
{
    public const string NodeName = "HordeWalkers";
    /// <summary>
    /// A horde starts walking only within 220 of a player but is let go only beyond ReleaseRadius
    /// (300), so a horde near the edge is not spawned and released on alternate ticks.
    /// </summary>
    public const float EmbodyRadius = 220f;
    public const float ReleaseRadius = 300f;
    public const float Spread = 9f;
    /// <summary>
    /// Measured in real seconds; Walk converts it to in-game seconds through the day length.
    /// </summary>
    private const double LookAheadSeconds = 20d;
    private const double TickInterval = 1d;
    private const int SpawnsPerTick = 4;

    private double _tickIn;

    private readonly Dictionary<int, List<AnimalRecord>> _walking = new Dictionary<int, List<AnimalRecord>>();
    private readonly Dictionary<int, int> _toSpawn = new Dictionary<int, int>();
    /// <summary>
    /// Static, so Live can be read without a reference to the node; it holds whatever the last
    /// ReceiveLive call delivered.
    /// </summary>
    private static readonly List<LiveHorde> _live = new List<LiveHorde>();

    public required GameSession Session { get; init; }

    public IReadOnlyDictionary<int, List<AnimalRecord>> Walking => _walking;

    public static IReadOnlyList<LiveHorde> Live => _live;

    public readonly record struct LiveHorde(int Id, Vector2 Position, int Count);

    public override void _PhysicsProcess(double delta)
    {
        if (!Session.IsAuthority || Session.Runtime is null || Session.State != GameSession.SessionState.Running)
        {
            return;
        }
        // With players gone, ticking continues while any horde is walking so those hordes can
        // still be released.
        if ((Session.Host?.Players.Count ?? 0) == 0 && _walking.Count == 0)
        {
            return;
        }
        _tickIn -= delta;
        if (_tickIn > 0d)
        {
            return;
        }
        _tickIn = TickInterval;
        Tick();
    }

    private void Tick()
    {
        if (PressureField.Current is not { } pressure
            || AnimalField.Current is not { } animals
            || Session.Runtime is not { } world
            || TimeManager.Instance is not { } time)
        {
            return;
        }
        Walk(pressure, animals, world, time);
        Publish();
    }

    private void Publish()
    {
        List<int> ids = new List<int>();
        List<float> xs = new List<float>();
        List<float> zs = new List<float>();
        List<int> counts = new List<int>();
        foreach (var (id, members) in _walking)
        {
            int standing = 0;
            Vector2 sum = Vector2.Zero;
            foreach (AnimalRecord member in members)
            {
                if (!member.IsDead)
                {
                    sum += new Vector2(member.Position.X, member.Position.Z);
                    standing++;
                }
            }
            if (standing != 0)
            {
                ids.Add(id);
                xs.Add(sum.X / standing);
                zs.Add(sum.Y / standing);
                counts.Add(standing);
            }
        }
        // An empty set is still sent when something was published before, so receivers clear their
        // stale entries; only a repeat of nothing is skipped.
        if (ids.Count == 0 && _live.Count == 0)
        {
            return;
        }
        int[] idArray = ids.ToArray();
        float[] xArray = xs.ToArray();
        float[] zArray = zs.ToArray();
        int[] countArray = counts.ToArray();
        Rpc(MethodName.ReceiveLive, idArray, xArray, zArray, countArray);
        // An Authority-mode RPC is not run locally by default, so the host fills its own _live by
        // calling the method directly.
        ReceiveLive(idArray, xArray, zArray, countArray);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered)]
    private void ReceiveLive(int[] ids, float[] xs, float[] zs, int[] counts)
    {
        _live.Clear();
        // Bounded by the shortest array, so arrays of unequal length drop their unmatched tail
        // instead of throwing.
        for (int i = 0; i < ids.Length && i < xs.Length && i < zs.Length && i < counts.Length; i++)
        {
            _live.Add(new LiveHorde(ids[i], new Vector2(xs[i], zs[i]), counts[i]));
        }
    }

    public override void _ExitTree()
    {
        _live.Clear();
    }

    private void Walk(PressureField pressure, AnimalField animals, WorldRuntime world, TimeManager time)
    {
        IReadOnlyList<Road> roads = world.Field.Civil.Roads;
        List<Vector3> players = PlayerPositions();
        double now = Catchup.Now;
        // Example: with 1200 real seconds per in-game day, 20 × 86400 / 1200 = 1440 in-game
        // seconds ahead of now.
        double ahead = now + LookAheadSeconds * 86400d / time.RealSecondsPerInGameDay;
        foreach (RoamingHorde horde in pressure.Hordes)
        {
            Vector2 at = RoamingHordes.PositionOf(horde, roads, now);
            float nearest = Nearest(players, at);
            if (!_walking.TryGetValue(horde.Id, out List<AnimalRecord> members))
            {
                // With no players, Nearest returns float.MaxValue, so an unwatched horde never
                // starts walking; a horde with no strength left is skipped too.
                if (!(nearest <= EmbodyRadius) || pressure.StrengthOf(horde, now) <= 0)
                {
                    continue;
                }
                _walking[horde.Id] = members = new List<AnimalRecord>();
                _toSpawn[horde.Id] = pressure.StrengthOf(horde, now);
                GD.Print($"[hordes] horde {horde.Id} walks: {_toSpawn[horde.Id]} of {horde.Size} on the road at ({at.X:0}, {at.Y:0})");
            }

            // At most four spawns per tick: a strength of 10 spawns 4, 4, then 2 over three ticks.
            // New members take offset indices starting at the current member count.
            if (_toSpawn.TryGetValue(horde.Id, out int pending) && pending > 0)
            {
                int batch = Mathf.Min(pending, SpawnsPerTick);
                Embody(horde, at, members, members.Count, batch, animals, world);
                _toSpawn[horde.Id] = pending - batch;
            }

            // Runs backwards so RemoveAt does not skip entries. A dead member thins the horde's
            // strength; one the animal field no longer holds is dropped without thinning.
            for (int i = members.Count - 1; i >= 0; i--)
            {
                AnimalRecord member = members[i];
                if (member.IsDead)
                {
                    pressure.Thin(horde, now);
                    members.RemoveAt(i);
                }
                else if (!animals.Holds(member))
                {
                    members.RemoveAt(i);
                }
            }

            // The horde stays live if its road position or any surviving member is within release
            // range of a player.
            bool inRange = nearest <= ReleaseRadius;
            foreach (AnimalRecord member in members)
            {
                inRange |= Nearest(players, new Vector2(member.Position.X, member.Position.Z)) <= ReleaseRadius;
            }
            bool stillSpawning = _toSpawn.GetValueOrDefault(horde.Id) > 0;

            // Releasing despawns every remaining member and forgets the horde, so if a player
            // comes near again it is embodied anew from its current strength.
            if (!inRange || (members.Count == 0 && !stillSpawning))
            {
                foreach (AnimalRecord member in members)
                {
                    animals.ServerDespawn(member);
                }
                _walking.Remove(horde.Id);
                _toSpawn.Remove(horde.Id);
                GD.Print(members.Count == 0 && inRange
                    ? $"[hordes] horde {horde.Id} is down: none of it left standing"
                    : $"[hordes] horde {horde.Id} walks on out of range ({members.Count} let go)");
            }
            else
            {
                Vector2 next = RoamingHordes.PositionOf(horde, roads, ahead);
                for (int i = 0; i < members.Count; i++)
                {
                    // Only members without a target are re-herded. Each one aims at the horde's
                    // future road position plus its own fixed offset, set on the terrain height
                    // there.
                    if (members[i].Target.IsNone)
                    {
                        Vector2 offset = Offset(horde.Id, i);
                        Vector3 goal = new Vector3(next.X + offset.X, 0f, next.Y + offset.Y);
                        goal.Y = world.HeightAt(goal.X, goal.Z);
                        AnimalBrain.OnHerded(members[i], goal, 30f);
                    }
                }
            }
        }
    }

    private static void Embody(RoamingHorde horde, Vector2 at, List<AnimalRecord> members, int first, int count, AnimalField animals, WorldRuntime world)
    {
        for (int i = first; i < first + count; i++)
        {
            Vector2 offset = Offset(horde.Id, i);
            float x = at.X + offset.X;
            float z = at.Y + offset.Y;
            float height = world.HeightAt(x, z);
            // Spots whose terrain height is below 1 are skipped, so a batch can add fewer members
            // than requested.
            if (height < 1f)
            {
                continue;
            }
            // The facing comes from the vector pointing back from the offset to the horde's
            // position.
            float facing = Mathf.Atan2(-offset.X, -offset.Y);
            if (animals.ServerSpawn("zombie", new Vector3(x, height, z), facing, out AnimalRecord spawned) && spawned != null)
            {
                members.Add(spawned);
            }
        }
    }

    private static Vector2 Offset(int hordeId, int member)
    {
        // Seeded by horde id and member index, so a member gets the same offset at spawn and for
        // every later goal. The square root on the radius spreads points evenly over the disc of
        // radius Spread.
        float angle = Catchup.Unit(hordeId, (uint)member, 1u, 49677u) * Mathf.Tau;
        float radius = Mathf.Sqrt(Catchup.Unit(hordeId, (uint)member, 2u, 49677u)) * Spread;
        return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
    }

    private List<Vector3> PlayerPositions()
    {
        List<Vector3> positions = new List<Vector3>();
        foreach (Node3D body in Session.Bodies.Values)
        {
            if (IsInstanceValid(body) && body.IsInsideTree())
            {
                // Any body that is not a PlayerController counts; only dead players are left out.
                if (body is not PlayerController player || !player.IsDead)
                {
                    positions.Add(body.GlobalPosition);
                }
            }
        }
        return positions;
    }

    private static float Nearest(List<Vector3> players, Vector2 at)
    {
        // An empty list yields float.MaxValue, which is never within either radius.
        float nearest = float.MaxValue;
        foreach (Vector3 player in players)
        {
            nearest = Mathf.Min(nearest, new Vector2(player.X - at.X, player.Z - at.Y).Length());
        }
        return nearest;
    }
}
