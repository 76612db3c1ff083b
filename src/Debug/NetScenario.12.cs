using System;
using System.Linq;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Debug;

/// <summary>
/// <para>
/// An end-to-end check that asks the authority to do something and watches the copies come back,
/// rather than checking the condition that rules the attempt out (reach, carry capacity, recipes,
/// terrain). Every assertion here is about state the server owns or the outcome of a request the
/// host could refuse silently.
/// </para>
///
/// <para>
/// Selected with <c>--netscenario=NAME</c>; every peer runs its own side of the same scenario.
/// </para>
///
/// <para>Scenarios:</para>
/// <list type="bullet">
/// <item><c>build</c> - the client asks for a blueprint; the host builds it and the client's copy of
///   the field holds it.</item>
/// <item><c>build-replay</c> - a second client joins later and is sent a workbench that stands.</item>
/// <item><c>move</c> - the client walks, stands still for several heartbeats, then walks again; the
///   host's copy tracks the whole way.</item>
/// <item><c>animals</c> - the client walks out towards a far cow; its copy holds the near animal and
///   not the far one, then the far one as it comes close, and loses the near one as it leaves.</item>
/// <item><c>maintenance</c> - the host sets an update deadline once a player is in; the client must
///   see a countdown within the notice and be sent off for the restart. Other maintenance names
///   expect to be turned away.</item>
/// <item><c>mesh</c> - every peer at once, each walking to a spot of its own: one builds, the host
///   drops an item by the builder who picks it up, and one leaves. Checks that everybody sees
///   everybody at the same place, that a building and an item apply to every copy, and that the
///   leaver's body goes when it leaves.</item>
/// </list>
/// </summary>
public sealed partial class NetScenario : Node
{
    /// <summary>
    /// Parsed by prefix, so everything after the equals sign becomes the scenario name, including
    /// anything a later maintenance variant appends.
    /// </summary>
    private const string Flag = "--netscenario=";

    private const string Blueprint = "workbench";

    /// <summary>Long enough to outrun a dirty machine's delta cold start.</summary>
    private const double TimeoutSeconds = 90.0;
    /// <summary>
    /// The mesh gets a longer limit than the single scenarios because it runs six barriers in turn,
    /// each waiting on the slowest peer.
    /// </summary>
    private const double MeshTimeoutSeconds = 200.0;
    /// <summary>
    /// Seconds between repeated build requests. A refusal is silent, so the only sign of failure is
    /// that nothing has arrived by then.
    /// </summary>
    private const double RetrySeconds = 3.0;

    /// <summary>Where the mover rests, as offsets from where it started.</summary>
    private static readonly Vector3 FirstRest = new(25f, 0f, 0f);
    /// <summary>
    /// Fifteen metres along z from the first rest. The host's drift check relies on that gap.
    /// </summary>
    private static readonly Vector3 SecondRest = new(25f, 0f, 15f);

    /// <summary>Where the host puts the cows, as offsets from where the mover started.</summary>
    private static readonly Vector3 NearCow = new(30f, 0f, 0f);

    /// <summary>160 m out, beyond the range the client is sent animals in.</summary>
    private static readonly Vector3 FarCow = new(-160f, 0f, 0f);

    /// <summary>Where the client stands on the way out, and where it stops by the far cow.</summary>
    private static readonly Vector3 HalfwayStand = new(-40f, 0f, 0f);
    /// <summary>
    /// Five metres past the far cow, so the client ends up well inside the 40 m radius CowsAt
    /// counts around it.
    /// </summary>
    private static readonly Vector3 FarStand = new(-165f, 0f, 0f);

    /// <summary>
    /// Peer ids already stocked, so each inventory gets its timber and rope once even though the
    /// check runs every frame.
    /// </summary>
    private readonly HashSet<long> _supplied = new();

    private double _elapsed;
    private string _name = string.Empty;
    private double _retryIn;
    private bool _done;

    // Mesh: who the players are, and the schedule everyone follows. A sequence of barriers rather than
    // overlapping timers, so that a build can finish before anyone walks off and a drop before the
    // dropper leaves: each barrier is reached only when every peer has said it has arrived.
    private const string MeshFlag = "--netmesh=";
    private const string BodiesFlag = "--netbodies=";
    private const string MeshBuilder = "alice";
    private const string MeshLeaver = "bob";
    private const string MeshDropItem = "canned_beans";
    private const int PhaseBodies = 0;
    private const int PhaseMove = 1;
    private const int PhaseBuild = 2;
    private const int PhaseDrop = 3;
    private const int PhaseTake = 4;
    private const int PhaseLeave = 5;
    private const double MeshGraceSeconds = 3.0;
    private const double MeshLeaveSeconds = 60.0;
    /// <summary>
    /// Filled from the command line on the first running frame of the mesh. They stay empty until
    /// then, and with both empty the first barrier passes at once.
    /// </summary>
    private string[] _meshPeople = System.Array.Empty<string>();
    private string[] _meshBodies = System.Array.Empty<string>();
    private string _who = string.Empty;
    private int _meshPhase;
    private bool _meshWorking;
    private double _meshClock;
    private double _meshAnnounceIn;
    private double _meshLogIn;
    private double _meshRetryIn;
    /// <summary>
    /// Counted down only in the leave step, so it starts full.
    /// </summary>
    private double _meshGrace = MeshGraceSeconds;
    private bool _meshHooked;
    private bool _meshLeft;
    /// <summary>
    /// The pause after leaving before the pass is reported and the process quits.
    /// </summary>
    private double _meshQuitIn = 1.0;
    /// <summary>
    /// Highest step each named peer has announced. A name that was never heard is missing here and
    /// shows as -1 in the status line.
    /// </summary>
    private readonly Dictionary<string, int> _meshHeard = new();

    private bool _meshWatchingLeave;

    // 0: not pinned yet; 1: pinned at this peer's own spot; 2: pinned back at home, to build there.
    private int _pinStage;
    private Vector3 _meshHome;
    private Vector3 _meshSpot;
    private int _meshAttempts;
    /// <summary>
    /// The number of dropped items of the mesh item when the drop step began. Drop and take are
    /// judged against it, not against zero.
    /// </summary>
    private int _dropBaseline;
    /// <summary>
    /// How many of the item the builder must hold to count the pick-up as done, which is one more
    /// than it held when the drop step began.
    /// </summary>
    private int _bagTarget;
    private bool _dropSpawned;
    /// <summary>
    /// Where each peer's body was when everyone was first seen, keyed by peer id. Each peer's spot
    /// is measured from here.
    /// </summary>
    private readonly Dictionary<long, Vector3> _meshSpawn = new();

    // Maintenance: a countdown the host runs and every client watching it must be shown, with the same
    // figure and no more than the ten the host asked for.
    private const int MaintenanceNotice = 10;
    private bool _maintenanceWritten;
    private bool _sawPlayers;
    private bool _watching;
    private bool _sawCountdown;

    // Movement: the client rests at two spots in turn and the host watches its copy follow.
    private const double StandSeconds = 4.0;
    private const float Tolerance = 0.75f;
    private int _animalStage;
    private int _hostStage;
    /// <summary>
    /// Null until the first usable frame. The pinned rests and the cow positions are all offsets
    /// from it.
    /// </summary>
    private Vector3? _origin;
    private double _phaseClock;
    private int _phase;
    /// <summary>
    /// The starting height, reused for every rest so the pinned body stays at ground level while
    /// only x and z change.
    /// </summary>
    private float _pinY;
    private int _sentAtStandStart;
    private double _hostStandClock;
    private bool _cowsSpawned;
    private double _animalClock;
    private double _goneFor;

    /// <summary>True when this run is asking the client to play one of the scenarios.</summary>
    public static bool Requested() => RequestedName() is not null;

    private static string? RequestedName()
    {
        foreach (string argument in OS.GetCmdlineUserArgs())
        {
            if (argument.StartsWith(Flag, StringComparison.Ordinal))
                return argument[Flag.Length..];
        }
        return null;
    }

    public override void _Ready()
    {
        _name = RequestedName() ?? string.Empty;

        string role = LaunchOptions.Mode == AppMode.Server ? "host" : "client";
        GD.Print($"[scenario] {role} running '{_name}'");
    }

    public override void _Process(double delta)
    {
        if (_done)
            return;

        _elapsed += delta;
        // Elapsed time counts from the first frame, so the limit also covers connecting and
        // loading, not just the scenario itself.
        if (_elapsed > (_name == "mesh" ? MeshTimeoutSeconds : TimeoutSeconds))
        {
            string progress = _name == "mesh" ? " (" + MeshStatus() + ")" : string.Empty;
            Finish(false, $"timed out after {(_name == "mesh" ? MeshTimeoutSeconds : TimeoutSeconds):0} s " +
                          $"without the expected result{progress}");
            return;
        }

        // Matched by prefix, so every maintenance-named scenario takes this path. Only the exact
        // name "maintenance" writes a deadline; the others only expect to be refused.
        if (_name.StartsWith("maintenance", StringComparison.Ordinal))
        {
            RunMaintenance();
            return;
        }

        if (_name == "mesh")
        {
            RunMesh(delta);
            return;
        }

        // Nothing can be checked until both the session and the build field exist, so early frames
        // return quietly.
        if (GameSession.Current is not GameSession session || BuildField.Current is not BuildField field)
            return;

        bool isHost = LaunchOptions.Mode == AppMode.Server;

        switch (_name)
        {
            case "build":
                if (isHost) WatchHost(session, field);
                else BuildFromClient(session, field, delta);
                break;

            case "build-replay":
                // The host has no part in the replay; only the late client judges it.
                if (isHost) return;
                ExpectReplay(session, field);
                break;

            case "move":
                if (isHost) WatchMover(session);
                else MoveFromClient(session, delta);
                break;

            case "animals":
                if (isHost) WatchAnimals(session);
                else WatchAnimalsFromClient(session, delta);
                break;

            default:
                Finish(false, $"unknown scenario '{_name}'");
                break;
        }
    }

    private void RunMaintenance()
    {
        if (GameSession.Current is not GameSession session)
            return;

        if (LaunchOptions.Mode == AppMode.Server)
        {
            // A null host counts as zero players. Before anyone has joined, that keeps the
            // deadline unwritten.
            int players = session.Host?.Players.Count ?? 0;
            // Written only once a player is in.
            string? file = System.Environment.GetEnvironmentVariable("ZALTENO_MAINTENANCE_FILE");
            // Without the environment variable no deadline is written, so the scenario can then
            // only time out.
            if (_name == "maintenance" && !_maintenanceWritten && players > 0 && !string.IsNullOrEmpty(file))
            {
                _maintenanceWritten = true;
                _sawPlayers = true;
                // A deadline as Unix seconds, ten seconds from now. For example, a current time of
                // 1000 writes 1010.
                long restartAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + MaintenanceNotice;
                System.IO.File.WriteAllText(file, restartAt.ToString());
                GD.Print($"[scenario] host wrote the update deadline ({MaintenanceNotice} s)");
            }

            // A pass needs all three: a player was seen, maintenance began, and the player count
            // dropped back to zero. An empty server at the start cannot pass.
            if (_sawPlayers && session.InMaintenance && players == 0)
                Finish(true, "the host closed the door, counted down and sent the player out");
            return;
        }

        if (!_watching)
        {
            _watching = true;
            // Subscribed once. Without the flag every frame would add another handler and Finish
            // would run once per handler.
            session.Closed += reason =>
            {
                if (_name == "maintenance")
                {
                    // Leaving is the point of this scenario: it must happen for the restart,
                    // and only after the countdown has been seen at all.
                    bool restart = reason.Contains("restarting", StringComparison.OrdinalIgnoreCase);
                    Finish(_sawCountdown && restart,
                        $"disconnected ({reason}); countdown seen: {_sawCountdown}");
                }
                else
                {
                    // Being turned away for maintenance is the point.
                    Finish(reason.Contains("maintenance", StringComparison.OrdinalIgnoreCase),
                        $"turned away: {reason}");
                }
            };
        }

        if (_name != "maintenance")
            return;

        double? left = session.MaintenanceSecondsLeft;
        if (left is not double seconds)
            return;

        if (!_sawCountdown)
        {
            // Inside the notice, and no more: the figure comes off the wire, not a client clock.
            _sawCountdown = seconds > 0 && seconds <= MaintenanceNotice + 1;
            GD.Print($"[scenario] client sees the countdown at {seconds:0.0} s");
            // Only the first figure seen is judged. After that the countdown is trusted to run
            // down.
            if (!_sawCountdown)
                Finish(false, $"countdown of {seconds:0.0} s is outside 0-{MaintenanceNotice + 1} s");
        }
    }

    /// <summary>The host stocks each peer with what a workbench takes and waits to hold the one the
    /// client asks for.</summary>
    private void WatchHost(GameSession session, BuildField field)
    {
        // Each peer's own inventory, topped up as its body appears: the host is the only side that
        // can actually hold an item.
        foreach (var (peer, body) in session.Bodies)
        {
            if (_supplied.Contains(peer))
                continue;
            if (body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory")) is not { } inventory)
                continue;

            _supplied.Add(peer);
            // Ten logs and two ropes per peer, given through the authority's own inventory call.
            inventory.ServerGive(new ItemStack("wood_log", MaintenanceNotice, 1f));
            inventory.ServerGive(new ItemStack("rope", 2, 1f));
            GD.Print($"[scenario] host stocked peer {peer} with timber and rope");
        }

        // Any workbench in the host's field passes. The host does not check which peer asked for
        // it.
        if (CountPieces(field) > 0)
            Finish(true, "the host holds the workbench the client asked for");
    }

    /// <summary>The client asks the host to build, and keeps asking until its own copy of the field
    /// holds the result: materials are scarce and a refusal is silent by design.</summary>
    private void BuildFromClient(GameSession session, BuildField field, double delta)
    {
        // Waits until the local player has both a body and an inventory, since the request goes
        // through the inventory and is aimed from the body.
        if (session.LocalClient is not { Body: { } body, Inventory: { } inventory })
            return;

        // Checked before asking again, so a request already accepted is not repeated once its
        // result has come back.
        if (CountPieces(field) > 0)
        {
            Finish(true, "the workbench the host accepted is in this client's field");
            return;
        }

        _retryIn -= delta;
        if (_retryIn > 0.0)
            return;
        _retryIn = RetrySeconds;

        // Three metres to one side of the player, close enough to be in reach.
        Vector3 spot = body.GlobalPosition + Vector3.Right * 3f;
        GD.Print($"[scenario] client asks for a {Blueprint} at {spot}");
        inventory.RequestBuild(Blueprint, spot);
    }

    /// <summary>A client asked for a build before this one joined; the host sent the grid it already
    /// had rather than leaving this client with nothing until a guest touches one.</summary>
    private void ExpectReplay(GameSession session, BuildField field)
    {
        if (session.LocalClient?.Body is null)
            return;

        if (CountPieces(field) > 0)
            Finish(true, "the late joiner was sent the workbench that was already standing");
    }

    /// <summary>Walks, stands, and walks again.</summary>
    private void MoveFromClient(GameSession session, double delta)
    {
        // Frames before the simulation is live are skipped, so the origin is never taken from a
        // body that has not settled.
        if (session.LocalClient?.Body is not { } body || session.Runtime is { IsSimulationLive: false })
            return;

        if (body.GetNodeOrNull<NetPlayer>(Interned.Path("Net")) is not { } player)
            return;

        if (_origin is null)
        {
            _origin = body.GlobalPosition;
            _pinY = body.GlobalPosition.Y;
            // Physics is turned off so that only the position written below moves the body, not
            // gravity or collisions.
            body.Simulated = false;
            GD.Print($"[scenario] client starts the move from {_origin}");
        }

        _phaseClock += delta;

        // Phases 0 and 1 rest at the first spot and phase 2 at the second. The move between them
        // is a single jump in position.
        Vector3 rest = (_phase < 2 ? FirstRest : SecondRest) + _origin.Value;
        rest.Y = _pinY;
        body.GlobalPosition = rest;
        // Velocity is zeroed every frame so no leftover motion gets sent as if the player were
        // walking.
        body.Velocity = Vector3.Zero;

        // Phase 0 gives the jump to the first rest 1.5 s to settle before the standing count
        // begins.
        if (_phase == 0 && _phaseClock >= 1.5)
        {
            _phase = 1;
            _phaseClock = 0.0;
            _sentAtStandStart = player.StatesSent;
        }
        else if (_phase == 1 && _phaseClock >= StandSeconds)
        {
            // Measured over the stand alone, so the walk into it cannot count against it.
            int during = player.StatesSent - _sentAtStandStart;
            GD.Print($"[scenario] client sent {during} state packet(s) while standing for {StandSeconds:0} s");
            // Over a 4 s stand, a heartbeat every 0.5 s gives about 8 packets. The pass window is
            // 3 to 24; a 0.05 s rate would give 80.
            if (during is < 3 or > 24)
                Finish(false, $"a standing player sent {during} packets in {StandSeconds:0} s " +
                              $"(expected about {StandSeconds / 0.5:0}, never {StandSeconds / 0.05:0})");
            else
            {
                _phase = 2;
                _phaseClock = 0.0;
            }
        }
        else if (_phase == 2 && _phaseClock >= 3.0)
        {
            Finish(true, "stood still on a heartbeat, then moved on");
        }
    }

    /// <summary>The host watches its copy of the mover: it must reach the first spot, keep its place
    /// while the mover stands there, and then reach the second.</summary>
    private void WatchMover(GameSession session)
    {
        // Distance on the ground plane only, so height differences between copies do not count.
        static float Planar(Vector3 from, Vector3 to) => new Vector2(from.X - to.X, from.Z - to.Z).Length();

        // The host is peer 1; the mover is another peer that has a body here.
        Node3D? mover = null;
        // The first non-host body is taken as the mover. Any peer other than 1 qualifies.
        foreach (var (peer, body) in session.Bodies)
        {
            if (peer != 1)
            {
                mover = body;
                break;
            }
        }

        if (mover is null)
            return;

        // The host's origin is wherever its copy of the mover is first seen. The offsets only line
        // up if the client starts from the same place.
        _origin ??= mover.GlobalPosition;
        Vector3 first = _origin.Value + FirstRest;
        Vector3 second = _origin.Value + SecondRest;

        switch (_hostStage)
        {
            case 0:
                if (Planar(mover.GlobalPosition, first) <= Tolerance)
                {
                    _hostStage = 1;
                    GD.Print("[scenario] host sees the mover reach the first spot");
                }
                break;

            case 1:
                // Time in stage 1 measured with this node's own frame time, since no delta is
                // passed in here.
                _hostStandClock += GetProcessDeltaTime();
                if (Planar(mover.GlobalPosition, first) > Tolerance)
                {
                    // Allow the walk itself: once it has begun it cannot still be charged to the
                    // stand time.
                    if (_hostStandClock >= StandSeconds - 0.5 && Planar(mover.GlobalPosition, second) <= 15.75f)
                    {
                        _hostStage = 2;
                        break;
                    }
                    // Leaving the first spot any earlier, or heading somewhere else, ends the run
                    // as a failure.
                    Finish(false, $"the mover's copy drifted to {mover.GlobalPosition} while it stood at {first}");
                }
                break;

            case 2:
                if (Planar(mover.GlobalPosition, second) <= Tolerance)
                {
                    // A mover without a Net node reports zero packets; it does not fail.
                    int heard = mover.GetNodeOrNull<NetPlayer>(Interned.Path("Net"))?.StatesReceived ?? 0;
                    Finish(true, $"the mover stood, kept its place on the heartbeat and moved on " +
                                 $"({heard} packets heard in all)");
                }
                break;
        }
    }

    private const string CowId = "cow";

    /// <summary>The host puts a cow near the mover and one far from it, and is done once its copy of
    /// the mover has reached the far one.</summary>
    private void WatchAnimals(GameSession session)
    {
        Node3D? mover = null;
        foreach (var (peer, body) in session.Bodies)
        {
            if (peer != 1)
            {
                mover = body;
                break;
            }
        }
        if (mover is null)
            return;

        _origin ??= mover.GlobalPosition;

        // Both cows are spawned once. The check waits a frame so the spawn has taken effect before
        // anything else looks.
        if (!_cowsSpawned)
        {
            _cowsSpawned = true;
            bool near = session.Animals.ServerSpawn(CowId, _origin.Value + NearCow);
            bool far = session.Animals.ServerSpawn(CowId, _origin.Value + FarCow);
            GD.Print($"[scenario] host spawned the cows (near {near}, far {far}); {session.Animals.ActiveCount} with bodies");
            return;
        }

        // The client judges what it was sent; the host has done its part once the mover stands by
        // the far cow.
        if (Flat(mover.GlobalPosition, _origin.Value + FarStand) <= 5.0f)
            Finish(true, $"the mover walked the cows' ground; {session.Animals.ActiveCount} body(ies) still live here");
    }

    private static int CowsAt(GameSession session, Vector3 spot)
    {
        int count = 0;
        foreach (AnimalRecord record in session.Animals.Animals)
        {
            // Skips records of other species, records with no body, and bodies already freed.
            if (record.Species.Id != CowId || record.Body is not Animal body || !GodotObject.IsInstanceValid(body))
                continue;
            // A body outside the scene tree has no usable global position, so the record's own
            // position is used.
            Vector3 where = body.IsInsideTree() ? body.GlobalPosition : record.Position;
            // Counts cows within 40 m of the spot on the ground plane.
            if (Flat(where, spot) <= 40.0f)
                count++;
        }
        return count;
    }

    /// <summary>Stands at the start, halfway out and by the far cow in turn, and checks which cows
    /// this copy holds at each.</summary>
    private void WatchAnimalsFromClient(GameSession session, double delta)
    {
        if (session.LocalClient?.Body is not { } body || session.Runtime is { IsSimulationLive: false })
            return;

        if (_origin is null)
        {
            _origin = body.GlobalPosition;
            _pinY = body.GlobalPosition.Y;
            body.Simulated = false;
        }

        // Stage 0 stands at the origin, stage 1 at 40 m out and stage 2 at 165 m. The far cow only
        // comes within range partway along.
        Vector3 offset = _animalStage switch
        {
            0 => Vector3.Zero,           // by the host's spawn point: the near cow is held and the far one is not
            1 => HalfwayStand,
            _ => FarStand,
        };
        Vector3 rest = _origin.Value + offset;
        rest.Y = _pinY;
        body.GlobalPosition = rest;
        body.Velocity = Vector3.Zero;
        _animalClock += delta;

        int nearCows = CowsAt(session, _origin.Value + NearCow);
        int farCows = CowsAt(session, _origin.Value + FarCow);

        switch (_animalStage)
        {
            case 0:
                // Long enough for the spawn message to have crossed.
                if (nearCows > 0 && _animalClock >= 6.0)
                {
                    if (farCows > 0)
                    {
                        Finish(false, "the client was sent a cow 160 m away, outside its range");
                        return;
                    }
                    GD.Print("[scenario] client holds the near cow and not the far one");
                    _animalStage = 1;
                    _animalClock = 0.0;
                }
                break;

            case 1:
                // Both cows must be held halfway out. From there the near cow is 70 m away and the
                // far one 120 m.
                if (farCows > 0 && nearCows > 0)
                {
                    GD.Print("[scenario] client walked over: it now holds the far cow too");
                    _animalStage = 2;
                    _animalClock = 0.0;
                }
                else if (_animalClock > 15.0)
                {
                    Finish(false, $"near {nearCows}, far {farCows}: the far cow never arrived as the client walked up to it");
                    return;
                }
                break;

            default:
                // Out by the far cow: the near one must be gone from this copy and the far one kept.
                if (nearCows == 0 && farCows > 0)
                {
                    _goneFor += delta;
                    if (_goneFor >= 3.0)
                    {
                        Finish(true, "saw only the cows in range, and lost the near one as it walked out of range");
                        return;
                    }
                }
                else if (_animalClock > 15.0)
                {
                    Finish(false, $"near {nearCows}, far {farCows}: the near cow was not taken away after the client left it");
                    return;
                }
                break;
        }
    }

    private static int CountPieces(BuildField field)
    {
        int count = 0;
        foreach (BuildRecord record in field.Records)
        {
            // Counts workbenches only, wherever they stand and whoever built them.
            if (record.ItemId == Blueprint)
                count++;
        }
        return count;
    }

    private void Finish(bool pass, string why)
    {
        // Set first so that nothing runs on any later frame, including a timeout after a pass on
        // the host.
        _done = true;
        // A scenario with several players needs to say which one drew the conclusion.
        string role = _name == "mesh" && _who.Length > 0
            ? _who
            : LaunchOptions.Mode == AppMode.Server ? "host" : "client";
        GD.Print($"[scenario] {role} '{_name}' {(pass ? "PASS" : "FAIL")}: {why}");

        // Each peer has its own process, so only a failure ends the host's. The host keeps running
        // after a pass so that the peers still connected to it can finish too.
        if (!pass || LaunchOptions.Mode != AppMode.Server)
            GetTree().Quit(pass ? 0 : 1);
    }

    private static string[] ListFlag(string flag)
    {
        foreach (string argument in OS.GetCmdlineUserArgs())
        {
            if (argument.StartsWith(flag, StringComparison.Ordinal))
                return argument[flag.Length..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        return System.Array.Empty<string>();
    }

    // ---- mesh ------------------------------------------------------------------

    // Places are a fixed offset per peer from where it came in, so the peers agree on them without a
    // shared counter.
    private static Vector3 SpotOf(long peer) => new(25f, 0f, 6f * (peer % 8));

    private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.X - b.X, a.Z - b.Z).Length();

    private static readonly string[] PhaseNames =
    {
        "bodies", "move", "build", "drop", "take", "leave",
    };

    private string MeshStatus()
    {
        string heard = string.Join(", ", _meshPeople.Select(p =>
            $"{p}={(_meshHeard.TryGetValue(p, out int h) ? h : -1)}"));
        // Clamped so the status line never reads past the last step name.
        string name = PhaseNames[Math.Min(_meshPhase, PhaseNames.Length - 1)];
        return $"in step {_meshPhase} ({name}, {(_meshWorking ? "working" : "waiting for the others")}); heard {heard}";
    }

    /// <summary>Runs this peer through the mesh steps, each entered only once every peer has
    /// announced that it has reached it.</summary>
    private void RunMesh(double delta)
    {
        // Once this peer has left, the session may be gone, so only the quit countdown runs.
        if (_meshLeft)
        {
            // Left with the grace already spent; a moment more before this process ends.
            _meshQuitIn -= delta;
            if (_meshQuitIn <= 0.0)
                Finish(true, "walked, built, picked up, was seen by everyone, and left");
            return;
        }

        // Nothing in the mesh runs before the session reports Running and the simulation is live.
        if (GameSession.Current is not GameSession session || session.State != GameSession.SessionState.Running)
            return;
        if (session.Runtime is { IsSimulationLive: false })
            return;

        if (!_meshHooked)
        {
            _meshHooked = true;
            _meshPeople = ListFlag(MeshFlag);
            _meshBodies = ListFlag(BodiesFlag);
            // The host names itself "host", and every other peer uses its player name. These names
            // must match those in --netmesh= for the barrier to close.
            _who = LaunchOptions.Mode == AppMode.Server ? "host" : LaunchOptions.PlayerName;
            // Peers announce the step they have reached over chat.
            session.ChatReceived += (_, text) => HearMesh(text);
            GD.Print($"[scenario] {_who} joins a mesh of {string.Join(',', _meshPeople)}; bodies {string.Join(',', _meshBodies)}");
        }

        // Only the authority can give items, so stocking happens on that side alone.
        if (session.IsAuthority)
            SupplyTimber(session);

        // Pinned every frame, ahead of the step logic, so the position a step checks is the one
        // just written.
        PinBody(session);

        _meshClock += delta;

        // After the leave step starts, this peer stops announcing and stops stepping, and only
        // watches.
        if (_meshWatchingLeave)
        {
            WatchLeaver(session);
            return;
        }

        _meshAnnounceIn -= delta;
        if (_meshAnnounceIn <= 0.0)
        {
            // Announced again every 2 s, so a peer that joined late or missed a message still
            // hears the current step.
            _meshAnnounceIn = 2.0;
            session.SendChat($"mesh {_who} {_meshPhase}");
        }

        // A step starts once every peer, this one included, has said it has reached it: no barrier is
        // entered alone and no peer finishes early.
        if (!_meshWorking)
        {
            // Needs every listed peer at this step or beyond. A peer already ahead still counts as
            // arrived.
            if (!_meshPeople.All(p => _meshHeard.TryGetValue(p, out int at) && at >= _meshPhase))
                return;
            _meshWorking = true;
            // The step clock restarts at entry, so time spent waiting at the barrier does not
            // count against the step.
            _meshClock = 0.0;
            GD.Print($"[scenario] {_who} is in step {_meshPhase} ({PhaseNames[_meshPhase]}) with everyone");
        }

        if (!Step(session, delta))
            return;

        _meshPhase++;
        _meshWorking = false;
        // Zero makes the next frame announce the new step straight away, not up to 2 s later.
        _meshAnnounceIn = 0.0;
        _meshClock = 0.0;
        _meshRetryIn = 0.0;
        EnterStep(session);
    }

    private void HearMesh(string text)
    {
        string[] parts = text.Split(' ');
        if (parts.Length == 3 && parts[0] == "mesh" && int.TryParse(parts[2], out int step))
            _meshHeard[parts[1]] = Math.Max(_meshHeard.GetValueOrDefault(parts[1], -1), step);
    }

    private void EnterStep(GameSession session)
    {
        if (_meshPhase == PhaseDrop)
        {
            // Taken at entry, before any drop exists, so that existing items of the same kind do
            // not satisfy the step.
            _dropBaseline = CountDrops(session);
            _bagTarget = session.LocalClient?.Inventory?.CountOf(MeshDropItem) ?? 0;
            _bagTarget++;
        }
    }

    private bool Step(GameSession session, double delta)
    {
        return _meshPhase switch
        {
            PhaseBodies => StepBodies(session, delta),
            PhaseMove => StepMove(session),
            PhaseBuild => StepBuild(session, delta),
            PhaseDrop => StepDrop(session),
            PhaseTake => StepTake(session, delta),
            _ => StepLeave(session, delta),
        };
    }

    /// <summary>Waits until the bodies this peer sees are, by name, the ones it was told to expect,
    /// then notes where each of them came in.</summary>
    private bool StepBodies(GameSession session, double delta)
    {
        var shown = new List<string>();
        // Both lists are sorted by ordinal order, so arrival order does not matter. A duplicate
        // name must appear as often on each side.
        shown.AddRange(session.Bodies.Values.Select(GameSession.DisplayNameOf).Order(StringComparer.Ordinal));
        string[] have = shown.ToArray();
        var want = new List<string>();
        want.AddRange(_meshBodies.Order(StringComparer.Ordinal));
        string[] expected = want.ToArray();

        if (!have.SequenceEqual(expected))
        {
            // After 20 s, every five seconds, so a bodies barrier that never completes shows what is wrong.
            _meshLogIn -= delta;
            // Silent for the first 20 s, then logs every 5 s.
            if (_meshClock > 20.0 && _meshLogIn <= 0.0)
            {
                _meshLogIn = 5.0;
                GD.Print($"[scenario] {_who} sees bodies [{string.Join(',', have)}], wants [{string.Join(',', expected)}]");
            }
            return false;
        }

        // Records every body's entry point once everyone is present. The move and drop steps
        // measure from these.
        foreach (var (peer, body) in session.Bodies)
            _meshSpawn[peer] = body.GlobalPosition;
        if (session.LocalClient?.Body is { } own)
            _meshHome = own.GlobalPosition;
        return true;
    }

    /// <summary>Holds this peer's body on the ground at its own spot, or back at home once it
    /// builds.</summary>
    private void PinBody(GameSession session)
    {
        if (_pinStage == 0 || session.LocalClient?.Body is not { } body)
            return;

        Vector3 at = _pinStage == 1 ? _meshSpot : _meshHome;
        if (session.Runtime is { } runtime)
            at.Y = runtime.HeightAt(at.X, at.Z) + 0.05f;
        body.Simulated = false;
        body.Velocity = Vector3.Zero;
        body.GlobalPosition = at;
    }

    /// <summary>Sends this peer to its own spot and waits until every other body is seen at
    /// its own. This peer's own copy is skipped.</summary>
    private bool StepMove(GameSession session)
    {
        if (_pinStage == 0 && session.LocalClient?.Body is not null)
        {
            // Each peer chooses its own spot from its own id. The others compute the same spot for
            // it from the same id.
            long mine = NetworkService.Instance.LocalPeerId;
            _meshSpot = _meshHome + SpotOf(mine);
            _pinStage = 1;
            GD.Print($"[scenario] {_who} (peer {mine}) walks to {_meshSpot}");
        }

        foreach (var (peer, body) in session.Bodies)
        {
            // Skips the local body, since that is pinned here and would trivially match.
            if (body == session.LocalClient?.Body)
                continue;
            // Every other body must be within 3 m of its expected spot before the step completes.
            if (Flat(body.GlobalPosition, _meshSpawn[peer] + SpotOf(peer)) > 3f)
                return false;
        }

        GD.Print($"[scenario] {_who} sees every other body at its own spot");
        return true;
    }

    /// <summary>Only the builder asks, so every copy counts the one workbench. Retries until its own
    /// copy holds the result, since the ask is refused silently when it is short, out of reach or
    /// heard too soon.</summary>
    private bool StepBuild(GameSession session, double delta)
    {
        if (BuildField.Current is not { } field)
            return false;

        if (_who == MeshBuilder && session.LocalClient is { Body: { } body, Inventory: { } inventory })
        {
            // The builder goes back home and is pinned there from now on, so its build spots are
            // near home.
            _pinStage = 2;
            if (CountPieces(field) == 0)
            {
                _meshRetryIn -= delta;
                if (_meshRetryIn <= 0.0)
                {
                    _meshRetryIn = RetrySeconds;
                    // Cycles through the offsets, one per attempt. For example, the 1st attempt
                    // goes +3 m on x, the 5th +6 m on x, and the 6th starts over.
                    Vector3 spot = body.GlobalPosition + BuildOffsets[_meshAttempts++ % BuildOffsets.Length];
                    if (session.Runtime is { } runtime)
                        spot.Y = runtime.HeightAt(spot.X, spot.Z);
                    GD.Print($"[scenario] {_who} asks for a {Blueprint} at {spot} (holding {inventory.CountOf("wood_log")} timber, {inventory.CountOf("rope")} rope)");
                    inventory.RequestBuild(Blueprint, spot);
                }
            }
        }

        // Everyone counts the same pieces, or does not yet.
        return CountPieces(field) > 0;
    }

    private static int CountDrops(GameSession session)
    {
        int count = 0;
        foreach (DroppedItem drop in session.Drops.Items)
        {
            if (drop.Stack.ItemId == MeshDropItem)
                count++;
        }

        return count;
    }

    /// <summary>Where the builder asks in turn, around where it stands.</summary>
    private static readonly Vector3[] BuildOffsets =
    {
        new(3f, 0f, 0f), new(-3f, 0f, 0f), new(0f, 0f, 3f), new(0f, 0f, -3f), new(6f, 0f, 0f),
    };

    private bool StepDrop(GameSession session)
    {
        // The host puts the item down 1.2 m along x from where the builder came in.
        if (session.IsAuthority && !_dropSpawned)
        {
            // If no body has the builder's name, the key is the default 0. The lookup below then
            // finds no spawn point and the step waits.
            long builder = session.Bodies.FirstOrDefault(b => GameSession.DisplayNameOf(b.Value) == MeshBuilder).Key;
            if (!_meshSpawn.TryGetValue(builder, out Vector3 spot))
                return false;

            // Set before the spawn, so the item is put down at most once even if spawning fails.
            _dropSpawned = true;
            Vector3 at = spot + Vector3.Right * 1.2f;
            if (session.Runtime is { } runtime)
                at.Y = runtime.HeightAt(at.X, at.Z) + 0.3f;
            bool placed = session.Drops.ServerSpawn(
                new ItemStack(MeshDropItem, 1, 1f), at, Vector3.Zero, Vector3.Zero) is not null;
            GD.Print($"[scenario] {_who} puts a {MeshDropItem} down by {MeshBuilder} at {at} (placed: {placed})");
        }

        // Every copy must see the drop.
        return CountDrops(session) > _dropBaseline;
    }

    private bool StepTake(GameSession session, double delta)
    {
        // Every five seconds the host logs where the drop lies against the builder.
        _meshLogIn -= delta;
        // Only the authority logs this, and only when both the builder and the drop are present.
        if (_meshLogIn <= 0.0 && session.IsAuthority)
        {
            _meshLogIn = 5.0;
            var alice = session.Bodies.Values.FirstOrDefault(b => GameSession.DisplayNameOf(b) == MeshBuilder);
            var listed = session.Drops.Items.FirstOrDefault(d => d.Stack.ItemId == MeshDropItem);
            if (alice is not null && listed is not null)
            {
                GD.Print($"[scenario] {_who}: drop {listed.DropId} at {listed.GlobalPosition} (settled {listed.Settled}), {MeshBuilder} at {alice.GlobalPosition}, {listed.GlobalPosition.DistanceTo(alice.GlobalPosition):0.0} m apart");
            }
        }

        // Only the builder asks, and keeps asking until its bag holds one more.
        if (_who == MeshBuilder && session.LocalClient?.Inventory is { } inventory)
        {
            _meshRetryIn -= delta;
            if (_meshRetryIn <= 0.0)
            {
                // Asked again every 2 s. The request may be refused silently while the drop is
                // still settling or out of reach.
                _meshRetryIn = 2.0;
                var drop = session.Drops.Items.FirstOrDefault(d => d.Stack.ItemId == MeshDropItem);
                if (drop is not null)
                {
                    GD.Print($"[scenario] {_who} picks up drop {drop.DropId} at {drop.GlobalPosition} from {inventory.GetParent<Node3D>().GlobalPosition}; room for {inventory.Main.RoomFor(new ItemStack(MeshDropItem, 1, 1f))}");
                    inventory.RequestPickup(drop.DropId);
                }
            }

            // Unlike the other peers, the builder also needs the item in its own bag before the
            // drop's disappearance counts.
            if (inventory.CountOf(MeshDropItem) < _bagTarget)
                return false;
        }

        // Every copy must see the drop gone.
        return CountDrops(session) <= _dropBaseline;
    }

    /// <summary>The leaver goes last, so every other step is checked against a session that is still
    /// going on; the rest watch its body go.</summary>
    private bool StepLeave(GameSession session, double delta)
    {
        // Given a moment to deliver the confirming snapshot before the socket is closed: there is no
        // acknowledgement to wait for.
        _meshGrace -= delta;
        // Every peer waits 3 s before leaving or watching.
        if (_meshGrace > 0.0)
            return false;

        if (_who == MeshLeaver)
        {
            GD.Print($"[scenario] {_who} leaves the session");
            _meshLeft = true;
            session.Leave("scenario done");
            // Returns false so the leaver never advances. From here the quit path at the top of
            // RunMesh finishes it.
            return false;
        }

        // The world the others keep: until the clock runs out, nobody may still see bob's body.
        _meshWatchingLeave = true;
        // The leave limit is measured from this moment.
        _meshClock = 0.0;
        return false;
    }

    /// <summary>Passes once the leaver's body is gone from this copy, and fails if it stays past
    /// the limit.</summary>
    private void WatchLeaver(GameSession session)
    {
        // Judged by display name, so any body with the leaver's name keeps this waiting.
        if (!session.Bodies.Values.Any(b => GameSession.DisplayNameOf(b) == MeshLeaver))
        {
            Finish(true, "every step was seen here, and bob's body went when he left");
            return;
        }

        if (_meshClock > MeshLeaveSeconds)
            Finish(false, $"{MeshLeaver} left but his body is still in the world after {MeshLeaveSeconds:0} s");
    }

    // Building needs timber and rope, and the builder need not be the authority, so the host stocks
    // every peer's own bag as its body appears.
    private void SupplyTimber(GameSession session)
    {
        foreach (var (peer, body) in session.Bodies)
        {
            if (_supplied.Contains(peer))
                continue;
            if (body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory")) is not { } inventory)
                continue;

            _supplied.Add(peer);
            inventory.ServerGive(new ItemStack("wood_log", MaintenanceNotice, 1f));
            inventory.ServerGive(new ItemStack("rope", 2, 1f));
            GD.Print($"[scenario] {_who} stocked peer {peer} (now {inventory.CountOf("wood_log")} timber, {inventory.CountOf("rope")} rope)");
        }
    }
}
