/*
 * Runs on the authoritative peer once per second. It turns each roaming horde from the pressure
 * field into zombie animals when a living player comes within EmbodyRadius of the horde's point on
 * the road. Zombies are spawned in batches and kept per horde in _walking, with the count still
 * owed in _toSpawn. Idle members are steered toward where the horde will be a little ahead in
 * time. A dead member thins the horde's strength. When no player is within ReleaseRadius of the
 * horde or any member, or nothing is left and nothing is owed, the survivors are despawned. Each
 * tick's per-horde centroids go to every peer through ReceiveLive, which refills the static Live
 * list.
 */
using Godot;
using System.Collections.Generic;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Net;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Life;

public sealed partial class HordeWalkers : Node
{
    public const string NodeName = "HordeWalkers";
    /// <summary>
    /// _live is static, so clearing it here keeps one session's hordes from lingering after the
    /// node leaves the tree.
    /// </summary>
    public override void _ExitTree() { _live.Clear(); }
    public readonly record struct LiveHorde(int Id, Vector2 Position, int Count);

    /// <summary>
    /// Embodying at 220 but releasing only past 300 leaves a band, so a player idling near the edge
    /// does not make a horde spawn and despawn on alternate ticks.
    /// </summary>
    public const float EmbodyRadius = 220f;
    public const float ReleaseRadius = 300f;
    /// <summary>
    /// Largest distance a member's slot sits from the horde's centre, in both Embody and the
    /// herding targets.
    /// </summary>
    public const float Spread = 9f;
    /// <summary>Keeps the members' places apart from every other roll made from a horde's id.</summary>
    private const uint HordeSalt = 0x484Fu;
    /// <summary>
    /// Real seconds; Walk converts this into in-game time using the current day length.
    /// </summary>
    private const double LookAheadSeconds = 20.0;
    private const double TickInterval = 1.0;
    private const int SpawnsPerTick = 4;

    /// <summary>
    /// Shared by every instance and replaced whole by each ReceiveLive, so readers always see one
    /// complete publication.
    /// </summary>
    private static readonly List<LiveHorde> _live = new();

    public required GameSession Session { get; init; }
    /// <summary>
    /// Keyed by horde id; an entry exists from the tick a horde embodies until it is released.
    /// </summary>
    private readonly Dictionary<int, List<AnimalRecord>> _walking = new();
    private readonly Dictionary<int, int> _toSpawn = new();
    private double _tickIn;

    public IReadOnlyDictionary<int, List<AnimalRecord>> Walking => _walking;

    public static IReadOnlyList<LiveHorde> Live => _live;

    public override void _PhysicsProcess(double delta)
    {
        // Only the authority simulates hordes; other peers just receive ReceiveLive.
        if (!Session.IsAuthority || Session.Runtime == null || Session.State != GameSession.SessionState.Running)
        {
            return;
        }

        // Ticking must go on while hordes walk even with no players, since that is what releases
        // them.
        if ((Session.Host?.Players.Count ?? 0) == 0 && _walking.Count == 0)
        {
            return;
        }

        _tickIn -= delta;
        if (_tickIn > 0.0)
        {
            return;
        }

        // Reset rather than added to, so one long frame yields a single tick instead of a burst of
        // catch-up ticks.
        _tickIn = TickInterval;
        Tick();
    }

    private void Tick()
    {
        var pressure = PressureField.Current;
        var animals = AnimalField.Current;
        var world = Session.Runtime;
        var time = TimeManager.Instance;
        // If any of these is missing, the whole tick is skipped, publishing included.
        if (pressure == null || animals == null || world == null || time == null)
        {
            return;
        }

        Walk(pressure, animals, world, time);
        Publish();
    }

    private void Publish()
    {
        var ids = new List<int>();
        var xs = new List<float>();
        var zs = new List<float>();
        var counts = new List<int>();
        // Centroid of the living members only; a horde with none alive is left out of the
        // publication.
        foreach (var (id, members) in _walking)
        {
            var sum = Vector2.Zero;
            var n = 0;
            foreach (var member in members)
            {
                if (member.IsDead)
                {
                    continue;
                }
                sum += new Vector2(member.Position.X, member.Position.Z);
                n++;
            }
            if (n == 0)
            {
                continue;
            }
            ids.Add(id);
            xs.Add((float)(sum.X / n));
            zs.Add((float)(sum.Y / n));
            counts.Add(n);
        }
        // Sends once more after the last horde goes, so peers clear their lists, then stays quiet
        // while both sides are empty.
        if (ids.Count == 0 && _live.Count == 0)
        {
            return;
        }

        var ida = ids.ToArray();
        var xa = xs.ToArray();
        var za = zs.ToArray();
        var ca = counts.ToArray();
        // Rpc reaches only the other peers, so the authority applies the same arrays to itself
        // directly.
        Rpc(MethodName.ReceiveLive, ida, xa, za, ca);
        ReceiveLive(ida, xa, za, ca);
    }

    /// <summary>
    /// Each tick sends the full list, so a lost packet is simply superseded by the next one.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered)]
    private void ReceiveLive(int[] ids, float[] xs, float[] zs, int[] counts)
    {
        _live.Clear();
        // Bounded by the shortest array, so mismatched lengths drop the extra entries instead of
        // throwing.
        for (var i = 0; i < ids.Length && i < xs.Length && i < zs.Length && i < counts.Length; i++)
        {
            _live.Add(new LiveHorde(ids[i], new Vector2(xs[i], zs[i]), counts[i]));
        }
    }

    private void Walk(PressureField pressure, AnimalField animals, WorldRuntime world, TimeManager time)
    {
        var roads = world.Field.Civil.Roads;
        var players = PlayerPositions();
        var now = Catchup.Now;
        // Example: with 1200 real seconds per in-game day, 86400 × 20 / 1200 gives 1440 in-game
        // seconds ahead.
        var ahead = now + 86_400.0 * LookAheadSeconds / time.RealSecondsPerInGameDay;
        foreach (var horde in pressure.Hordes)
        {
            var at = RoamingHordes.PositionOf(horde, roads, now);
            var near = Nearest(players, at);
            if (!_walking.TryGetValue(horde.Id, out var members))
            {
                // A horde not yet walking embodies only when a player is within EmbodyRadius and
                // its current strength is positive.
                if (!(near <= EmbodyRadius) || pressure.StrengthOf(horde, now) <= 0)
                {
                    continue;
                }
                _walking[horde.Id] = members = new List<AnimalRecord>();
                _toSpawn[horde.Id] = pressure.StrengthOf(horde, now);
                GD.Print($"[hordes] horde {horde.Id} walks: {_toSpawn[horde.Id]} of {horde.Size} on the road at ({at.X:0}, {at.Y:0})");
            }

            // Owed spawns go out at most SpawnsPerTick per tick; a strength of 10 spawns 4, 4,
            // then 2 over three ticks.
            if (_toSpawn.TryGetValue(horde.Id, out var owing) && owing > 0)
            {
                var batch = Mathf.Min(owing, SpawnsPerTick);
                // The current member count is passed as the first slot index, so new spawns take
                // slots after the existing members.
                Embody(horde, at, members, members.Count, batch, animals, world);
                _toSpawn[horde.Id] = owing - batch;
            }

            // Runs backwards so RemoveAt does not shift entries not yet visited.
            for (var i = members.Count - 1; i >= 0; i--)
            {
                var member = members[i];
                if (member.IsDead)
                {
                    // Each death thins the horde exactly once, because the member is removed right
                    // after.
                    pressure.Thin(horde, now);
                    members.RemoveAt(i);
                    continue;
                }
                // Members the animal field no longer holds are dropped without thinning the horde.
                if (!animals.Holds(member))
                {
                    members.RemoveAt(i);
                }
            }

            var withPlayer = near <= ReleaseRadius;
            foreach (var member in members)
            {
                withPlayer |= Nearest(players, new Vector2(member.Position.X, member.Position.Z)) <= ReleaseRadius;
            }
            var stillOwing = _toSpawn.GetValueOrDefault(horde.Id) > 0;
            // Release happens when nobody is in range, or when every member is gone and nothing is
            // still owed.
            if (!withPlayer || (members.Count == 0 && !stillOwing))
            {
                foreach (var member in members)
                {
                    animals.ServerDespawn(member);
                }

                _walking.Remove(horde.Id);
                _toSpawn.Remove(horde.Id);
                GD.Print(members.Count == 0 && withPlayer
                    ? $"[hordes] horde {horde.Id} is down: none of it left standing"
                    : $"[hordes] horde {horde.Id} walks on out of range ({members.Count} let go)");
                continue;
            }

            var aheadAt = RoamingHordes.PositionOf(horde, roads, ahead);
            for (var i = 0; i < members.Count; i++)
            {
                // Only members without a target are re-herded, so a member already heading
                // somewhere keeps its course.
                if (!members[i].Target.IsNone)
                {
                    continue;
                }
                // Slot i gives the same offset as at spawn time, so the formation is kept around
                // the look-ahead point.
                var offset = Offset(horde.Id, i);
                var target = new Vector3(aheadAt.X + offset.X, 0, aheadAt.Y + offset.Y);
                target.Y = world.HeightAt((float)target.X, (float)target.Z);
                AnimalBrain.OnHerded(members[i], target, 30f);
            }
        }
    }

    /// <summary>
    /// Spawns slots first through first+count-1 around at. Points whose terrain height is below 1
    /// are skipped, and only successful spawns join members.
    /// </summary>
    private static void Embody(RoamingHorde horde, Vector2 at, List<AnimalRecord> members, int first, int count, AnimalField animals, WorldRuntime world)
    {
        for (var member = first; member < first + count; member++)
        {
            var offset = Offset(horde.Id, member);
            var x = (float)(at.X + offset.X);
            var z = (float)(at.Y + offset.Y);
            var h = world.HeightAt(x, z);
            if (h < 1f)
            {
                continue;
            }
            // atan2 of the negated offset turns each zombie to face the horde's centre.
            var yaw = (float)Mathf.Atan2(-offset.X, -offset.Y);
            if (animals.ServerSpawn("zombie", new Vector3(x, h, z), yaw, out var spawned) && spawned != null)
            {
                members.Add(spawned);
            }
        }
    }

    /// <summary>
    /// Deterministic per horde id and slot. Taking the square root of the uniform roll spreads
    /// points evenly over the disc; a roll of 0.25 gives 0.5 × 9 = 4.5.
    /// </summary>
    private static Vector2 Offset(int hordeId, int member)
    {
        var angle = (float)(Catchup.Unit(hordeId, (uint)member, 1, HordeSalt) * Mathf.Tau);
        var distance = Mathf.Sqrt(Catchup.Unit(hordeId, (uint)member, 2, HordeSalt)) * Spread;
        return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
    }

    /// <summary>
    /// Skips bodies that are freed, outside the tree, or dead players.
    /// </summary>
    private List<Vector3> PlayerPositions()
    {
        var positions = new List<Vector3>();
        foreach (var body in Session.Bodies.Values)
        {
            if (!GodotObject.IsInstanceValid(body) || !body.IsInsideTree())
            {
                continue;
            }
            if (body is PlayerController pawn && pawn.IsDead)
            {
                continue;
            }
            positions.Add(body.GlobalPosition);
        }
        return positions;
    }

    /// <summary>
    /// Horizontal distance only. An empty list returns float.MaxValue, which fails every radius
    /// test.
    /// </summary>
    private static float Nearest(List<Vector3> players, Vector2 at)
    {
        var best = float.MaxValue;
        foreach (var p in players)
        {
            best = (float)Mathf.Min(best, new Vector2(p.X - at.X, p.Z - at.Y).Length());
        }
        return best;
    }
}
