/*
 * Runs a scripted end-to-end test of the Taproot dungeons from Godot's per-frame _Process,
 * stepping through a Phase state machine. Each phase moves the player, calls debug and command
 * hooks on RootField, waits on _phaseClock and then asserts through Check, which tallies passes
 * and failures and logs each one. Phases hand data forward through fields: the two nodes captured
 * in WaitReady, the distance saved for the pursuit phases, the zombie sent in Route, and
 * _deeperExpected from Return2. Next must be called to change phase, because it also resets the
 * phase clock and the height extremes that Watch records. The Done phase prints the totals and
 * quits with exit code 1 if anything failed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Roots;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// The Taproot chamber, end to end: a survivor wakes a node and is carried
/// down into its dungeon; its rooms wake as the survivor walks in, the Warden
/// falls with its pack, a zombie finds its way round the bends, stairs and
/// commands carry the survivor between levels and the surface, and a reset
/// un-roots the node.
/// </summary>
public sealed partial class ChamberCheck : Node
{
    /// <summary>
    /// The check moves the survivor by assigning GlobalPosition directly and tops up its Vitals
    /// every frame.
    /// </summary>
    public required PlayerController Player { get; init; }

    /// <summary>
    /// Starts at the default value, WaitReady, the first enum member.
    /// </summary>
    private Phase _phase;
    /// <summary>
    /// Read fresh on each use. It is passed as the waking and sending peer and as the quarry
    /// credited with the Warden kill.
    /// </summary>
    private long Peer => NetworkService.Instance.LocalPeerId;

    /// <summary>
    /// Set in Return2 from dungeon 1's floor count. It decides whether Deeper and Upper demand a
    /// level change or pass straight through.
    /// </summary>
    private bool _deeperExpected;
    /// <summary>
    /// Total seconds since the check began. It is compared with _nextTell to throttle the waiting
    /// messages to one every 5 s.
    /// </summary>
    private double _clock;
    /// <summary>
    /// Seconds since the last Next. Every phase waits on this value, and only Next and SecondGuards
    /// set it.
    /// </summary>
    private double _phaseClock;
    private double _nextTell;
    private int _failures;
    private int _passes;
    /// <summary>
    /// Captured in WaitReady. Every later phase dereferences it with !, which holds because phases
    /// only run after WaitReady has set it.
    /// </summary>
    private RootNode _first;
    private RootNode _second;
    /// <summary>
    /// The nearest mob's distance, saved at the end of Chamber and Boss so that Pursuit can judge
    /// whether the guards closed in.
    /// </summary>
    private float _closest;
    /// <summary>
    /// Both extremes start at their opposite limits, so the first Watch sample sets both values;
    /// Next restores these starting values.
    /// </summary>
    private float _lowest = float.MaxValue;
    private float _highest = float.MinValue;
    /// <summary>
    /// Null until Route sends its zombie. Route uses this field to tell its one-time search frame
    /// apart from the polling frames that follow.
    /// </summary>
    private AnimalRecord? _router;
    /// <summary>
    /// The flat XZ gap when the zombie was sent; it is used only in the pass/fail message.
    /// </summary>
    private float _routeStart;

    /// <summary>
    /// Both clocks advance before the readiness test, so time spent waiting for the singletons
    /// still counts toward WaitReady's 3 s delay.
    /// </summary>
    public override void _Process(double delta)
    {
        _clock += delta;
        _phaseClock += delta;

        var network = RootField.Current;
        var animals = AnimalField.Current;
        var world = WorldRuntime.Current;
        // Until all three singletons exist, the check only logs every 5 s and returns, so no phase
        // can advance and no check runs.
        if (network == null || animals == null || world == null)
        {
            if (_clock > _nextTell)
            {
                _nextTell = _clock + 5;
                GD.Print($"CHAMBERCHECK waiting: roots {network != null}, animals {animals != null}, world {world != null}");
            }
            return;
        }

        // Keep the survivor from dying while the test runs.
        var vitals = Player.Vitals;
        // This is skipped at zero health, so it only tops up a living survivor and never revives a
        // dead one.
        if (vitals != null && vitals.CurrentHealth > 0f)
        {
            vitals.CurrentHealth = vitals.MaxHealth;
        }

        // This shares _nextTell with the message above, so the two throttled logs never both fire
        // on the same frame.
        if (_phase == Phase.WaitReady && _clock > _nextTell)
        {
            _nextTell = _clock + 5;
            GD.Print($"CHAMBERCHECK waiting: network {network.Network?.Nodes.Count.ToString() ?? "none"}, released {world.IsPlayerReleased}");
        }

        switch (_phase)
        {
            case Phase.WaitReady:
                // Two nodes are needed because the second run uses Nodes[1]. The 3 s delay counts
                // from start-up, since nothing has called Next yet.
                if (network.Network is { Nodes.Count: >= 2 } net && world.IsPlayerReleased && _phaseClock > 3)
                {
                    // Start from dungeons no earlier run has touched.
                    network.DebugForgetDungeons();
                    _first = net.Nodes[0];
                    _second = net.Nodes[1];
                    GD.Print($"CHAMBERCHECK network of {net.Nodes.Count} nodes; first {_first.Id} second {_second.Id}");
                    Next(Phase.Wake);
                }
                break;

            case Phase.Wake:
                // The survivor stands 4 m up and 6 m off the first node when waking it; Entrance
                // then expects them to have been carried into dungeon 0.
                Player.GlobalPosition = _first!.Position + new Vector3(0, 4, 6);
                Check(network.DebugWake(_first, Peer), "the run opened");
                Next(Phase.Entrance);
                break;

            case Phase.Entrance:
                // Samples the height every frame for the 4 s window, so the floor checks cover the
                // whole descent and not just its last frame.
                Watch();
                if (_phaseClock > 4.0)
                {
                    // A slot below zero is read as the surface everywhere in this check; 0 and 1
                    // are the two dungeons under test.
                    int slot = Slot(world, Player.GlobalPosition);
                    Check(slot == 0, $"the survivor was carried down to dungeon 0 (slot {slot}, at {Player.GlobalPosition.Snapped(Vector3.One * 0.1f)})");
                    // Passes only if the lowest point stayed above FloorY - 0.5 and the highest
                    // stayed below FloorY + 4 over the whole window.
                    Check(_lowest > TaprootChamber.FloorY - 0.5f, $"and did not fall through the floor (lowest {_lowest:0.00}, floor {TaprootChamber.FloorY})");
                    Check(_highest < TaprootChamber.FloorY + 4f, $"nor float (highest {_highest:0.00})");
                    Check(network.IsUnlocked(_first!.Id), "the node is warded");
                    Check(network.Chambers?.Has(0, 0) ?? false, "the dungeon is built");
                    Check(MobsIn(animals, world, 0).Count == 0, "the entrance is quiet: nothing is woken yet");
                    Check(network.DebugWarden(_first.Id) == null, "and the Warden sleeps");
                    Check(RealmName(world, Player.GlobalPosition) == "The Taproot", "the world says the survivor is in the Taproot realm");
                    Check(network.StockedCount >= 1, "the unlocked dungeon's alcove caches were laid");
                    // And they lie ON the chamber floor: a cache floating where
                    // its alcove was, or sunk into the stone, is a prize nobody
                    // can reach.
                    var drops = DropField.Current;
                    // Without a DropField, every alcove check is skipped, and only the
                    // StockedCount check speaks for the caches.
                    if (drops != null)
                    {
                        var centre0 = TaprootChamber.Centre(world.ChamberDistrictX, 0, 0);
                        // The layout is rebuilt from the world seed for dungeon 0, level 0; later
                        // phases find rooms and spots the same way.
                        foreach (var alcove in DungeonLayout.For(world.Seed, 0, 0).Rooms.Where(r => r.Kind == DungeonRoomKind.Alcove))
                        {
                            // CountNear returns how many drops lie within the alcove's radius, and
                            // reports their lowest and highest Y through the out parameters.
                            int held = drops.CountNear(
                                TaprootChamber.ToWorld(centre0, alcove.Centre), alcove.Radius,
                                out float minY, out float maxY);
                            Check(held >= AlcoveLoot.Data.StacksMin, $"alcove {alcove.Index} holds its cache ({held} stack(s))");
                            // When nothing is held, the height range is not judged; the count
                            // check above already records that case.
                            Check(held == 0 || (minY > TaprootChamber.FloorY - 0.5f && maxY < TaprootChamber.FloorY + 1.0f),
                                $"and it lies on the floor ({minY:0.00}..{maxY:0.00}, floor {TaprootChamber.FloorY})");
                        }
                    }
                    Next(Phase.Chamber);
                }
                break;

            case Phase.Chamber:
            {
                // The guards sleep in the first sub-chamber; standing in it
                // wakes them.
                var centre = TaprootChamber.Centre(world.ChamberDistrictX, 0, 0);
                var layout = DungeonLayout.For(world.Seed, 0, 0);
                // Room index 1 is the first sub-chamber; DebugWoken is expected to list 1, and
                // Places is asked for spots in room 1.
                var room = layout.Rooms[1];
                var spot = layout.Places(1, 1, 0.3f)[0];
                // The survivor is set half a metre above the layout spot so they settle onto the
                // floor.
                Player.GlobalPosition = TaprootChamber.ToWorld(centre, spot) + new Vector3(0, 0.5f, 0);
                if (_phaseClock > 1.5)
                {
                    var guards = MobsIn(animals, world, 0);
                    Check(network.DebugWoken(_first!.Id).Contains(1), "walking into the first sub-chamber woke it");
                    Check(guards.Count >= 2, $"and its guards are there ({guards.Count})");
                    Check(network.DebugWarden(_first.Id) == null, "but the Warden still sleeps");
                    Check(guards.All(m => Mathf.Abs(m.Position.Y - TaprootChamber.FloorY) < 1.5f), "every guard is on the floor");
                    // Guard positions are mapped back to layout coordinates and may lie up to 10 m
                    // beyond the room's radius.
                    Check(guards.All(m => TaprootChamber.ToLocal(centre, m.Position).DistanceTo(room.Centre) < room.Radius + 10f), "and woke in that room");
                    // Saved so Pursuit can compare against it. Pursuit leaves the survivor where
                    // this phase put them.
                    _closest = Closest(guards);
                    GD.Print($"CHAMBERCHECK closest guard {_closest:0.0} m; guards {string.Join(", ", guards.Select(m => $"{m.Position.Snapped(Vector3.One * 0.1f)}:{m.State}"))}");
                    Next(Phase.Pursuit);
                }
                break;
            }

            case Phase.Pursuit:
                if (_phaseClock > 7.0)
                {
                    var guards = MobsIn(animals, world, 0);
                    float now = Closest(guards);
                    // Passes if the nearest guard gained more than 2 m, or is within 3 m. For
                    // example, 12 -> 9 m passes and 12 -> 10.5 m fails, while 2.5 m passes even
                    // without a 2 m gain.
                    Check(now < _closest - 2f || now < 3f, $"the guards came for the survivor ({_closest:0.0} m -> {now:0.0} m)");
                    Check(guards.All(m => Mathf.Abs(m.Position.Y - TaprootChamber.FloorY) < 1.5f), "and stayed on the floor while doing it");
                    Next(Phase.Boss);
                }
                break;

            case Phase.Boss:
            {
                // Walking into the deepest level's boss room wakes the Warden
                // and its pack.
                int deepest = TaprootChamber.FloorCount(world.Seed, 0) - 1;
                // The deepest level is built before the survivor is moved onto it. If Chambers is
                // null, the ?. skips this call.
                network.Chambers?.Ensure(0, world, deepest);
                var layout = DungeonLayout.For(world.Seed, 0, deepest);
                var centre = TaprootChamber.Centre(world.ChamberDistrictX, 0, deepest);
                Player.GlobalPosition = TaprootChamber.ToWorld(centre, layout.BossArrival(0)) + new Vector3(0, 0.5f, 0);
                if (_phaseClock > 1.5)
                {
                    var warden = network.DebugWarden(_first!.Id);
                    // Woken rooms on level 0 are tracked by their bare index, and deeper rooms by
                    // level * 100 + index; a boss room 5 on level 2 is 205.
                    int tracked = deepest == 0 ? layout.BossIndex : deepest * 100 + layout.BossIndex;
                    Check(network.DebugWoken(_first.Id).Contains(tracked), "walking into the boss room woke it");
                    Check(warden != null, "the Warden is up");
                    if (warden != null)
                    {
                        Check(Mathf.Abs(warden.Position.Y - TaprootChamber.FloorY) < 1.5f, "on the floor");
                        // The Warden's current health must exceed five times its species' normal
                        // maximum.
                        Check(warden.Health > warden.Species.MaxHealth * 5f, "and tough");
                        // Health is allowed 0.01 above MaxHealth to absorb float rounding in the
                        // comparison.
                        Check(warden.IsBoss && warden.Health <= warden.MaxHealth + 0.01f, "marked as a boss, with a full health to measure its bar against");
                        Check(warden.Body?.GetNodeOrNull<OmniLight3D>("BossLight") != null, "and glowing, with a light of its own");
                        Check(MobsIn(animals, world, 0).Count(m => m.IsBoss) == 1, "and it is the only boss among the pack");
                    }
                    var pack = MobsIn(animals, world, 0);
                    Check(pack.Count >= 4, $"with a pack beside it ({pack.Count} mobs in the dungeon)");
                    _closest = Closest(pack);
                    Next(Phase.BossPursuit);
                }
                break;
            }

            case Phase.BossPursuit:
                if (_phaseClock > 7.0)
                {
                    var pack = MobsIn(animals, world, 0);
                    Check(pack.All(m => Mathf.Abs(m.Position.Y - TaprootChamber.FloorY) < 1.5f), "the pack kept to the floor in the boss room");
                    // Closest is evaluated twice, once for the test and once for the message; the
                    // mobs may not move between the two calls.
                    Check(Closest(pack) < 4f, $"and reached the survivor ({Closest(pack):0.0} m)");
                    Next(Phase.Kill);
                }
                break;

            case Phase.Kill:
            {
                var warden = network.DebugWarden(_first!.Id);
                Check(warden != null, "the Warden is tracked");
                // One hit of 1e7, credited to the local peer's player. If no Warden is tracked,
                // nothing is struck, and Aftermath's checks record the outcome.
                if (warden != null) animals.ServerDamage(warden.Id, 1e7f, Actor.Mind.Quarry.Player(Peer));
                Next(Phase.Aftermath);
                break;
            }

            case Phase.Aftermath:
                if (_phaseClock > 4.0)
                {
                    Check(network.IsRooted(_first!.Id), "killing the Warden rooted the node");
                    Check(network.IsUnlocked(_first.Id), "and the dungeon is still unlocked");
                    Check(Slot(world, Player.GlobalPosition) == 0, "the survivor was not carried up: they stay as long as they like");
                    Check(MobsIn(animals, world, 0).Count == 0, "and the dungeon stays empty: the pack fell with the Warden");
                    // Triggers the ambient spawn straight away, so Wanderers can look for the
                    // result 4 s later rather than waiting on its own timing.
                    network.DebugAmbientNow();
                    Next(Phase.Wanderers);
                }
                break;

            case Phase.Wanderers:
                if (_phaseClock > 4.0)
                {
                    var wanderers = MobsIn(animals, world, 0);
                    // One to three wanderers inclusive pass; an empty dungeon or a fourth zombie
                    // fails.
                    Check(wanderers.Count is >= 1 and <= 3, $"wanderers turned up now and then ({wanderers.Count})");
                    Check(network.DebugWarden(_first!.Id) == null, "and none of them is a Warden");
                    Check(wanderers.All(m => Mathf.Abs(m.Position.Y - TaprootChamber.FloorY) < 1.5f), "they are on the floor");
                    Next(Phase.Route);
                }
                break;

            case Phase.Route:
            {
                // The first frame searches for a spot and sends the zombie; every later frame
                // falls to the else branch and polls the gap.
                if (_router == null)
                {
                    // Find a spot in the chamber that is NOT in line of sight
                    // of the survivor, who stands on the arrival spot.
                    var centre = TaprootChamber.Centre(world.ChamberDistrictX, 0, 0);
                    var layout = DungeonLayout.For(world.Seed, 0, 0);
                    var route = DungeonRoute.For(world.Seed, 0, 0);
                    // The survivor is set on level 0's arrival spot, so the line-of-sight and walk
                    // tests below run from there.
                    Player.GlobalPosition = TaprootChamber.ToWorld(centre, layout.Arrival(0));
                    var there = layout.Arrival(0);
                    // The farthest walk round the bends that is still short
                    // enough for a chase.
                    Vector2? far = null;
                    float farWalk = 0f;
                    // Scans a 96 by 96 cell grid in steps of 2 on each axis, 48 x 48 = 2304
                    // candidates, and CentreOf turns each index into a layout coordinate.
                    for (var cx = 0; cx < 96; cx += 2)
                    {
                        for (var cy = 0; cy < 96; cy += 2)
                        {
                            var candidate = new Vector2(DungeonLayout.CentreOf(cx), DungeonLayout.CentreOf(cy));
                            // Keeps only open cells within 24 m in a straight line of the arrival
                            // spot.
                            if (!layout.IsOpenCell(cx, cy) || candidate.DistanceTo(there) > 24) continue;
                            // A candidate with a clear line to the survivor is skipped, so the
                            // chosen spot forces the zombie round at least one bend.
                            if (route.Clear(candidate, there)) continue;
                            // The walk around the bends, replayed stepwise as
                            // the zombie takes it.
                            float walk = WalkLength(route, candidate, there);
                            // WalkLength returns float.MaxValue for a walk that never arrives,
                            // which fails the 26 m bound, so unreachable spots are never chosen.
                            if (walk < 26f && walk > farWalk)
                            {
                                far = candidate;
                                farWalk = walk;
                            }
                        }
                    }
                    Check(far != null, "there is a spot round a bend from the survivor");
                    // On failure the survivor is still lifted out, so Leave and everything after
                    // it can still run from the surface.
                    if (far == null) { network.LeaveChambers(); Next(Phase.Leave); break; }
                    _router = network.DebugSendMob(0, far.Value, Peer, Player.GlobalPosition);
                    Check(_router != null, $"a zombie was sent from {farWalk:0} m round the bends ({far.Value.DistanceTo(there):0} m straight)");
                    // The gap is measured flat in X and Z, so the difference in height between the
                    // zombie and the survivor does not count.
                    _routeStart = _router == null ? 0 : (float)new Vector2(_router.Position.X - Player.GlobalPosition.X, _router.Position.Z - Player.GlobalPosition.Z).Length();
                    if (_router == null) { network.LeaveChambers(); Next(Phase.Leave); break; }
                }
                else
                {
                    float gap = (float)new Vector2(_router.Position.X - Player.GlobalPosition.X, _router.Position.Z - Player.GlobalPosition.Z).Length();
                    // The phase ends on arrival, after 45 s, or if the zombie dies; only the gap
                    // decides the pass.
                    if (gap < 3.5f || _phaseClock > 45.0 || _router.IsDead)
                    {
                        Check(gap < 3.5f, $"it came round the bends to the survivor ({_routeStart:0} m -> {gap:0.0} m in {_phaseClock:0} s)");
                        Check(Mathf.Abs(_router.Position.Y - TaprootChamber.FloorY) < 1.5f, "on the floor all the way");
                        // This is the same lift as the 'chamber up' command, and Leave checks
                        // where it put the survivor.
                        network.LeaveChambers();
                        Next(Phase.Leave);
                    }
                }
                break;
            }

            case Phase.Leave:
                if (_phaseClock > 3.0)
                {
                    // 'chamber up' lifts the survivor back to the node itself.
                    int slot = Slot(world, Player.GlobalPosition);
                    // A flat distance: passing needs the survivor on the surface and within 40 m
                    // of the first node in X and Z.
                    float dist = (float)new Vector2(Player.GlobalPosition.X - _first!.Position.X, Player.GlobalPosition.Z - _first.Position.Z).Length();
                    Check(slot < 0 && dist < 40f, $"'chamber up' carried the survivor back to the node ({dist:0.0} m from it, slot {slot})");
                    Check(RealmName(world, Player.GlobalPosition) == "The surface", "and they are back in the open world");
                    Next(Phase.SecondWake);
                }
                break;

            case Phase.SecondWake:
                // This repeats the Wake phase for the second node, from the same offset.
                Player.GlobalPosition = _second!.Position + new Vector3(0, 4, 6);
                Check(network.DebugWake(_second, Peer), "the second run opened");
                Next(Phase.SecondGuards);
                break;

            case Phase.SecondGuards:
                // Acts once, in the first frame past 3 s. Forcing the clock to 3.2 shuts this
                // window, and the break skips the 5 s test on that frame.
                if (_phaseClock > 3.0 && _phaseClock < 3.2)
                {
                    Check(Slot(world, Player.GlobalPosition) == 1, "carried down into dungeon 1");
                    var layout = DungeonLayout.For(world.Seed, 1, 0);
                    var centre = TaprootChamber.Centre(world.ChamberDistrictX, 1, 0);
                    Player.GlobalPosition = TaprootChamber.ToWorld(centre, layout.Places(1, 1, 0.3f)[0]) + new Vector3(0, 0.5f, 0);
                    _phaseClock = 3.2;
                    break;
                }
                if (_phaseClock > 5.0)
                {
                    // Walking into the next dungeon's first sub-chamber wakes
                    // its guards.
                    Check(MobsIn(animals, world, 1).Count >= 2, "guards woke in dungeon 1's first chamber");
                    Next(Phase.Stairs);
                }
                break;

            case Phase.Stairs:
            {
                var layout = DungeonLayout.For(world.Seed, 1, 0);
                // For the first 0.2 s the survivor is set onto the exit stairs each frame; after
                // that they are left alone so the stairs can carry them up.
                if (_phaseClock < 0.2)
                {
                    // Step onto the exit stairs.
                    var centre = TaprootChamber.Centre(world.ChamberDistrictX, 1, 0);
                    var exit = TaprootChamber.ExitPoint(centre, layout);
                    Player.GlobalPosition = exit + new Vector3(0, 0.5f, 0);
                    break;
                }
                if (_phaseClock > 4.0)
                {
                    float dist = (float)new Vector2(Player.GlobalPosition.X - _second!.Position.X, Player.GlobalPosition.Z - _second.Position.Z).Length();
                    // A negative slot together with being within 40 m of the second node shows the
                    // stairs lifted the survivor to that node.
                    Check(Slot(world, Player.GlobalPosition) < 0 && dist < 40f, $"walking onto the stairs carried the survivor up ({dist:0.0} m from the node)");
                    Next(Phase.Abandon);
                }
                break;
            }

            case Phase.Abandon:
                // A dungeon the survivor walked away from must empty and
                // settle like any other.
                if (_phaseClock > 32.0)
                {
                    Check(network.IsUnlocked(_second!.Id), "a dungeon everyone has left stays open for good");
                    Check(!network.IsRooted(_second.Id), "and roots nothing: leaving is not winning");
                    Check(Slot(world, Player.GlobalPosition) < 0, "the survivor is still up on the surface");
                    Check(MobsIn(animals, world, 1).Count == 0, "and what the visit woke is gone: the dungeon is as it was before");
                    // In again through the nearest node.
                    string reply = network.EnterNearestChamber(false);
                    Check(reply.StartsWith("Node 1 is the nearest", System.StringComparison.Ordinal), $"'chamber down' takes them into the nearest node's dungeon ({reply})");
                    Next(Phase.Return2);
                }
                break;

            case Phase.Return2:
                if (_phaseClock > 3.0)
                {
                    // Go on as soon as the survivor is below, or give up after
                    // ten seconds.
                    if (Slot(world, Player.GlobalPosition) == 1 || _phaseClock > 10.0)
                    {
                        Check(Slot(world, Player.GlobalPosition) == 1, "it can be gone down into again");
                        string reply = network.EnterNearestChamber(false);
                        // A second level down: the dungeon may have only one,
                        // in which case the reply says so and there is nothing
                        // deeper.
                        _deeperExpected = TaprootChamber.FloorCount(world.Seed, 1) > 1;
                        Check(_deeperExpected
                            ? reply.Contains("Level 2 of", System.StringComparison.Ordinal)
                            : reply.StartsWith("Already on the deepest", System.StringComparison.Ordinal),
                            $"'chamber down' below ground goes a level deeper in the same dungeon ({reply})");
                        Next(Phase.Deeper);
                    }
                }
                break;

            case Phase.Deeper:
                if (_phaseClock > 3.0)
                {
                    // TryAt reports the slot and the zero-based level; the message adds 1 so
                    // levels read as 1-based.
                    bool onIt = TaprootChamber.TryAt(world.ChamberDistrictX, world.Seed,
                        (float)Player.GlobalPosition.X, (float)Player.GlobalPosition.Z,
                        out int slotD, out int levelD);
                    // With a single-floor dungeon, the first operand makes this pass regardless of
                    // where the survivor stands.
                    Check(!_deeperExpected || (onIt && slotD == 1 && levelD == 1), $"and the survivor is on level 2 of the same dungeon (slot {slotD}, level {levelD + 1})");
                    if (_deeperExpected)
                    {
                        // And back up: 'chamber up' below the first level goes
                        // a level up.
                        string upReply = network.LeaveNearestChamber(false);
                        Check(upReply.Contains("Level 1 of", System.StringComparison.Ordinal), $"'chamber up' below the first level goes a level up ({upReply})");
                    }
                    Next(Phase.Upper);
                }
                break;

            case Phase.Upper:
                // With no deeper level, this acts on the first frame; otherwise it waits 3 s for
                // the 'chamber up' issued in Deeper to land.
                if (!_deeperExpected || _phaseClock > 3.0)
                {
                    if (_deeperExpected)
                    {
                        bool onIt = TaprootChamber.TryAt(world.ChamberDistrictX, world.Seed,
                            (float)Player.GlobalPosition.X, (float)Player.GlobalPosition.Z,
                            out int slotU, out int levelU);
                        Check(onIt && slotU == 1 && levelU == 0, $"and the survivor is on level 1 of the same dungeon (slot {slotU}, level {levelU + 1})");
                    }
                    // Back into dungeon 1's first sub-chamber: the new visit
                    // must wake it again.
                    var layout = DungeonLayout.For(world.Seed, 1, 0);
                    var centre = TaprootChamber.Centre(world.ChamberDistrictX, 1, 0);
                    // This uses the same spot as SecondGuards, so a second wake in this room shows
                    // that the first visit's state was cleared.
                    Player.GlobalPosition = TaprootChamber.ToWorld(centre, layout.Places(1, 1, 0.3f)[0]) + new Vector3(0, 0.5f, 0);
                    Next(Phase.Rewake);
                }
                break;

            case Phase.Rewake:
                if (_phaseClock > 2.5)
                {
                    Check(MobsIn(animals, world, 1).Count >= 2, "and its first chamber wakes again on the new visit");
                    // Put this node's surface back in the state a fresh one
                    // is in before the reset test.
                    network.DebugAmbientNow();
                    Check(network.IsRooted(_first!.Id), "the first node is still rooted before the reset");
                    // Resets dungeon 0; the only part of the reply that is tested is the word
                    // "reset".
                    string reply = network.ResetChamber(0);
                    Check(reply.Contains("reset"), $"'chamber reset 0' says it did it");
                    Next(Phase.Reset);
                }
                break;

            case Phase.Reset:
                if (_phaseClock > 1.0)
                {
                    Check(!network.IsRooted(_first!.Id), "reset un-roots the node");
                    Check(network.IsUnlocked(_first.Id), "and leaves its dungeon open");
                    Check(MobsIn(animals, world, 0).Count == 0, "and empties it");
                    // Enter again: the Warden must be back, and 'chamber down'
                    // must say there is no deeper level.
                    GD.Print(network.EnterChamber(0));
                    Next(Phase.ResetBoss);
                }
                break;

            case Phase.ResetBoss:
                if (_phaseClock > 3.0)
                {
                    var warden = network.DebugWarden(_first!.Id);
                    Check(warden != null && warden.IsBoss, "the Warden is back, and is a boss again");
                    string down = network.EnterNearestChamber(false);
                    Check(down.StartsWith("Already on the deepest", System.StringComparison.Ordinal), $"and 'chamber down' in the Warden's room says there is no deeper level");
                    string reply = network.ResetChamber(0);
                    // A second reset must also report "reset" and leave the node un-rooted.
                    Check(reply.Contains("reset") && !network.IsRooted(_first.Id), $"it can be reset again");
                    Next(Phase.Done);
                }
                break;

            case Phase.Done:
                GD.Print($"CHAMBERCHECK {_passes} passed, {_failures} failed");
                GetTree().Quit(_failures == 0 ? 0 : 1);
                // Moves past Done to a value no case matches, so later frames before the quit
                // takes effect do nothing.
                _phase = Phase.Done + 1;
                break;
        }
    }

    /// <summary>
    /// Phases run strictly in declared order: every Next call names the member after the current
    /// one, including Route's early exits to Leave.
    /// </summary>
    private enum Phase
    {
        WaitReady, Wake, Entrance, Chamber, Pursuit, Boss, BossPursuit, Kill, Aftermath,
        Wanderers, Route, Leave, SecondWake, SecondGuards, Stairs, Abandon, Return2,
        Deeper, Upper, Rewake, Reset, ResetBoss, Done,
    }

    /// <summary>
    /// Resetting the clock and the height extremes here gives every phase its own timing and its
    /// own floor samples.
    /// </summary>
    private void Next(Phase phase)
    {
        _phase = phase;
        _phaseClock = 0;
        _lowest = float.MaxValue;
        _highest = float.MinValue;
    }

    /// <summary>
    /// Called only during Entrance; it widens the running minimum and maximum with the survivor's
    /// current height.
    /// </summary>
    private void Watch()
    {
        float y = (float)Player.GlobalPosition.Y;
        _lowest = Mathf.Min(_lowest, y);
        _highest = Mathf.Max(_highest, y);
    }

    /// <summary>
    /// Returns the name of the realm at this X and Z position; the check compares it with "The
    /// Taproot" and "The surface".
    /// </summary>
    private static string RealmName(WorldRuntime world, Vector3 at) => world.RealmAt((float)at.X, (float)at.Z).Name;

    /// <summary>
    /// Uses only X and Z, so a survivor's height never changes the slot; a negative result means
    /// the surface.
    /// </summary>
    private static int Slot(WorldRuntime world, Vector3 at) => TaprootChamber.SlotAt(world.ChamberDistrictX, (float)at.X, (float)at.Z);

    /// <summary>
    /// The ground the zombie's pursuit actually walks between two points,
    /// replayed step by step along the route's own headings.
    /// </summary>
    private static float WalkLength(DungeonRoute route, Vector2 from, Vector2 to)
    {
        // Steps at most 0.5 m toward route.Step's next point, for up to 400 steps (200 m at most),
        // and stops within 1 m of the goal. A heading of zero length moves nothing, so a stuck
        // walk runs out its steps and returns float.MaxValue.
        float total = 0;
        var position = from;
        for (int step = 0; step < 400 && position.DistanceTo(to) > 1f; step++)
        {
            var heading = route.Step(position, to) - position;
            float distance = Mathf.Min(0.5f, (float)heading.Length());
            position += heading.Normalized() * distance;
            total += distance;
        }
        return position.DistanceTo(to) > 1f ? float.MaxValue : total;
    }

    /// <summary>Live zombies in a dungeon, counting the Warden.</summary>
    private static List<AnimalRecord> MobsIn(AnimalField animals, WorldRuntime world, int slot) =>
        animals.Animals.Where(a => !a.IsDead && a.Species.Id == "zombie" && Slot(world, a.Position) == slot).ToList();

    /// <summary>
    /// Measures full 3D distance, height included, and returns float.MaxValue for an empty list, so
    /// "&lt; 4 m" style checks fail when no mobs are left.
    /// </summary>
    private float Closest(List<AnimalRecord> mobs) =>
        (float)(mobs.Count == 0 ? float.MaxValue : mobs.Min(m => m.Position.DistanceTo(Player.GlobalPosition)));

    /// <summary>
    /// A failing check only counts and logs; it never stops the run, so the phases that follow
    /// still execute and report.
    /// </summary>
    private void Check(bool ok, string what)
    {
        if (ok) { _passes++; GD.Print($"CHAMBERCHECK pass  {what}"); }
        else { _failures++; GD.PrintErr($"CHAMBERCHECK FAIL  {what}"); }
    }
}
