/*
 * Runs scripted network checks whose scenario is chosen by a command-line user argument. _Ready
 * reads the scenario name, and _Process then drives that scenario once per frame until Finish is
 * called or a timeout passes. Maintenance and mesh scenarios branch off first. Every other
 * scenario waits for a live GameSession and a BuildField, then picks a host or client routine by
 * name and by whether the app runs as server. Each routine is a small state machine kept in fields
 * of this partial class, usually with a countdown that spaces out repeated requests, and it calls
 * Finish with a pass or fail message once the outcome it watches for appears.
 */
using System;
using System.IO;
using System.Linq;
using Godot;
using Zalteno.Core;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World.Building;

namespace Zalteno.Core.Debug;

public sealed partial class NetScenario : Node
{
    /// <summary>A client taking a Deep Contract at a ClearPassage spire and killing the zombies
    /// near it until the round advances and the reward arrives.</summary>
    void ContractsClient(Zalteno.Core.Net.GameSession session, double delta)
    {
        // Nothing happens until the local body, its inventory, the roots system and the animal
        // system all exist; any of them missing just skips the frame.
        var player = session.LocalClient?.Body;
        var inventory = session.LocalClient?.Inventory;
        var roots = session.Roots;
        var animals = session.Animals;
        if (player is null || inventory is null || roots is null || animals is null)
            return;

        // The spire is chosen only once. Its contract round and the player's current count of the
        // reward item are stored as baselines, so that success later means both values rose above
        // what they were at pick time.
        if (!_contractNodePicked)
        {
            if (TryPickClearSpire(roots, out var spire, out var spireContract))
            {
                _contractNode = spire.Id;
                _contractNodePicked = true;
                _contractInitialRound = roots.ContractRoundOf(spire.Id);
                // Only the first reward entry is tracked. When the contract lists no reward,
                // "resonance_cell" is counted instead, and the log below reports a count of 1.
                _contractRewardItem = spireContract.Reward.Count > 0
                    ? spireContract.Reward[0].ItemId
                    : "resonance_cell";
                _contractInitialReward = inventory.CountOf(_contractRewardItem);
                GD.Print($"[scenario] client found ClearPassage spire {spire.Id.Packed} "
                         + $"(round {_contractInitialRound}, reward {_contractRewardItem} x"
                         + $"{(spireContract.Reward.Count > 0 ? spireContract.Reward[0].Count : 1)}, "
                         + $"have {_contractInitialReward})");
            }
            else
                return;
        }

        // The node is looked up again every frame rather than cached, so a missing network or an
        // unknown id simply pauses the scenario.
        if (roots.Network is not { } net
            || !net.TryGetNode(_contractNode, out var node))
            return;

        // The player is pinned to a spot 3 units along X and 1.5 up from the spire. Whenever it
        // drifts more than 1.5 away, it is teleported back and its velocity is cleared, keeping it
        // within the 50-unit strike radius used below.
        var stand = node.Position + new Vector3(3f, 1.5f, 0f);
        if (player.GlobalPosition.DistanceTo(stand) > 1.5f)
        {
            player.GlobalPosition = stand;
            player.Velocity = Vector3.Zero;
        }

        // One countdown serves both stages. It paces contract requests in stage 0 and volleys in
        // stage 1, and a value at or below zero means an action is due.
        _contractRetry -= delta;

        switch (_contractStage)
        {
            case 0:
                // Stage 0 polls for an active contract first and only sends a new request when
                // none is visible and the countdown has run out. Requests therefore repeat every 2
                // s until the contract appears.
                if (roots.ContractActiveAt(_contractNode, out var firstKind, out var firstGot, out var firstNeed))
                {
                    GD.Print($"[scenario] client sees active contract {firstKind} ({firstGot}/{firstNeed}) at spire {_contractNode.Packed}");
                    _contractStage = 1;
                    // A short delay before the first volley in stage 1.
                    _contractRetry = 0.25;
                }
                else if (_contractRetry <= 0)
                {
                    _contractRetry = 2;
                    roots.RequestContract(_contractNode, player.GlobalPosition);
                    GD.Print($"[scenario] client requested contract at spire {_contractNode.Packed}");
                }
                break;

            case 1:
                // All three conditions must hold at once: the round has advanced, no contract is
                // active any more, and the reward count grew. For example, baselines of round 3
                // and 0 cells pass once the spire reports round 4, no active contract, and 1 or
                // more cells.
                if (roots.ContractRoundOf(_contractNode) > _contractInitialRound
                    && !roots.ContractActiveAt(_contractNode, out _, out _, out _)
                    && inventory.CountOf(_contractRewardItem) > _contractInitialReward)
                {
                    Finish(true, $"client completed Deep Contract at spire {_contractNode.Packed}: "
                                 + $"round {_contractInitialRound}->{roots.ContractRoundOf(_contractNode)}, "
                                 + $"{_contractRewardItem} {_contractInitialReward}->{inventory.CountOf(_contractRewardItem)}");
                    break;
                }

                // Fire at every live zombie near the node so the contract keeps crediting.
                if (_contractRetry <= 0)
                {
                    // Volleys repeat every ShotGap seconds. Each volley requests 1000 damage to
                    // the body of every live zombie within 50 units of the spire, with a zero hit
                    // direction.
                    _contractRetry = ShotGap;
                    var struck = 0;
                    foreach (var animal in animals.Animals)
                        if (!animal.IsDead && animal.Species.Id == "zombie"
                            && animal.Position.DistanceTo(node.Position) <= 50f)
                        {
                            animals.RequestDamage(animal.Id, 1000f, Vector3.Zero, Zalteno.Core.Combat.HitZone.Body);
                            struck++;
                        }
                    if (struck > 0)
                        GD.Print($"[scenario] client struck {struck} contract zombie(s) near spire {_contractNode.Packed}");
                }
                break;
        }
    }

    /// <summary>A host raising a horde of zombies round the builder's player, once.</summary>
    void WatchCrowdHost(Zalteno.Core.Net.GameSession session, double delta)
    {
        // Needs both the animal field, for spawning, and the runtime, for terrain height.
        if (Zalteno.Core.World.Life.AnimalField.Current is not { } field
            || session.Runtime is not { } runtime)
            return;

        // The horde is raised at most once; after one attempt the flag stops all further passes,
        // whatever the result.
        if (_crowdRaised)
            return;

        // When the named builder's player is not there yet, the method returns before setting the
        // flag, so the attempt is retried on a later frame.
        var player = Named(session, MeshBuilder);
        if (player is null)
            return;

        var raised = 0;
        var centre = player.GlobalPosition;
        for (var index = 0; index < CrowdHorde; index++)
        {
            // The angle grows by a fixed step per index and is used in radians by Cos and Sin.
            // Index 0 has angle 0, and index 1 has angle 2.39996.
            var angle = index * 2.39996f;
            // The product 90f * (index * 37 % CrowdHorde) is a float, so the division is not
            // truncated and the radius stays between 30 and just under 120. Index 0 gives 30, so
            // the first spot is 30 units along +X from the player.
            var radius = 30f + 90f * (index * 37 % CrowdHorde) / CrowdHorde;
            var spot = new Vector3(centre.X + Mathf.Cos(angle) * radius, 0f,
                                   centre.Z + Mathf.Sin(angle) * radius);
            // Each spawn point is dropped onto the terrain height at its X and Z position.
            spot.Y = runtime.HeightAt(spot.X, spot.Z);
            if (field.ServerSpawn("zombie", spot, angle, out _))
                raised++;
        }
        _crowdRaised = true;
        // Only successful spawns are counted. The scenario passes when at least 112 of the
        // CrowdHorde attempts succeeded.
        Finish(raised >= 112, $"the host raised {raised} of {CrowdHorde} zombies round {MeshBuilder}");
    }

    /// <summary>A watcher holding no more bodies than the cap while knowing of far crowd
    /// members, shooting one of them and checking that it falls.</summary>
    void CrowdClient(Zalteno.Core.Net.GameSession session, double delta)
    {
        if (Zalteno.Core.World.Life.AnimalField.Current is not { } field)
            return;

        // Held bodies are the zombies that have a scene body on this client. Known members are the
        // crowd replicas the field tracks, which are counted separately.
        var held = 0;
        foreach (var animal in field.Animals)
            if (animal.Body is not null && animal.Species.Id == "zombie")
                held++;
        var known = field.CrowdReplicas.Count;

        if (_crowdTarget is null)
        {
            // The shot waits until this client knows of at least CrowdWanted replicas while
            // holding no more than MaxActive bodies. It returns early on every frame until both
            // conditions hold.
            if (known < CrowdWanted || held > Zalteno.Core.World.Life.AnimalField.MaxActive)
                return;
            // The first replica not already dead becomes the target. One 1000-damage head hit is
            // requested, and it is never resent.
            foreach (var record in field.CrowdReplicas)
                if (!record.IsDead) { _crowdTarget = record; break; }
            GD.Print($"[scenario] {MeshBuilder} holds {held} zombie bodies and knows of {known} more; shooting {_crowdTarget?.Id}");
            if (_crowdTarget is not null)
                field.RequestDamage(_crowdTarget.Id, 1000f, default, Zalteno.Core.Combat.HitZone.Head);
            return;
        }

        // Once a target is picked, the only remaining step is waiting for that replica to report
        // death.
        if (_crowdTarget.IsDead)
            Finish(true, $"{MeshBuilder} held {held} bodies and knew of {known} far ones; the one she shot, {_crowdTarget.Id}, fell where she saw it");
    }

    /// <summary>
    /// True when a scenario argument is present, even one with an empty name.
    /// </summary>
    public static bool Requested() => RequestedName() is not null;

    static string? RequestedName()
    {
        // Only user arguments are scanned, and the first one starting with Flag wins. Its text
        // after the prefix is the scenario name.
        foreach (var argument in OS.GetCmdlineUserArgs())
            if (argument.StartsWith(Flag, StringComparison.Ordinal))
                return argument[Flag.Length..];
        return null;
    }

    public override void _Ready()
    {
        // An empty name falls through to the default case in _Process and fails as unknown, but
        // only once a session and build field exist.
        _name = RequestedName() ?? string.Empty;
        var role = LaunchOptions.Mode == AppMode.Server ? "host" : "client";
        // Both shooting scenarios turn on shot tracing in the player controller before any frame
        // runs.
        if (_name is "shoot" or "shoot-relay")
            Zalteno.Core.Actor.Player.PlayerController.TraceShots = true;
        GD.Print($"[scenario] {role} running '{_name}'");
    }

    public override void _Process(double delta)
    {
        // After Finish has run, every later frame does nothing.
        if (_done)
            return;

        _elapsed += delta;
        // The timeout is checked before any dispatch, so every scenario, maintenance included,
        // fails once its limit passes. Mesh runs use their own limit and add a status text to the
        // message.
        var timeout = _name == "mesh" ? MeshTimeoutSeconds : TimeoutSeconds;
        if (_elapsed > timeout)
        {
            var suffix = _name == "mesh" ? $" ({MeshStatus()})" : string.Empty;
            Finish(false, $"timed out after {timeout:0} s without the expected result{suffix}");
            return;
        }

        // Any name beginning with "maintenance" goes to RunMaintenance, which then tells the plain
        // name apart from the others.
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

        var session = Net.GameSession.Current;
        // Every scenario below waits for the build field as well as the session, even those that
        // never touch buildings.
        if (session is null || Zalteno.Core.World.Building.BuildField.Current is not { } field)
            return;

        // True on the server. Each "when role" case comes before the bare case of the same name,
        // so the host takes the first and a client falls through to the second. Names with no
        // guarded case run the same routine on both sides, and "build-replay" and "doors-replay"
        // do nothing on the host.
        var role = LaunchOptions.Mode == AppMode.Server;
        switch (_name)
        {
            case "build" when role: WatchHost(session, field); break;
            case "build": BuildFromClient(session, field, delta); break;
            case "build-replay":
                if (!role) ExpectReplay(session, field);
                break;
            case "doors" when role: WatchDoorsHost(session, field); break;
            case "doors": DoorsFromClient(session, field, delta); break;
            case "doors-replay":
                if (!role) ExpectDoorsReplay(session, field, delta);
                break;
            case "respawn" when role: WatchRespawnHost(session); break;
            case "respawn": RespawnFromClient(session, delta); break;
            case "fire" when role:
            case "fire-rate" when role: WatchFireHost(session, delta); break;
            case "fire":
            case "fire-rate": FireFromClient(session, delta); break;
            case "fire-modes" when role: WatchModesHost(session); break;
            case "fire-modes": ModesFromClient(session, delta); break;
            case "trees" when role: WatchTreesHost(session, delta); break;
            case "trees":
            case "trees-replay": ExpectFelledTree(session); break;
            case "trees-regrow": ExpectTreeRegrowth(session, delta); break;
            case "shoot" when role: WatchShootHost(session, delta); break;
            case "shoot": ShootFromClient(session, delta); break;
            case "shoot-relay": WatchRelayedShot(session); break;
            case "fire-hit" when role: WatchHitHost(session); break;
            case "fire-hit": HitFromClient(session, delta); break;
            case "move" when role: WatchMover(session); break;
            case "move": MoveFromClient(session, delta); break;
            case "pvp" when role: WatchPvpHost(session); break;
            case "pvp": PvpShooter(session, delta); break;
            case "pvp-target": PvpTarget(session); break;
            case "bots" when role: WatchBotsHost(session); break;
            case "bots": BotsClient(session, delta); break;
            case "botslots" when role: WatchBotSlotsHost(session); break;
            case "botslots": BotSlotsClient(session, delta); break;
            case "archery" when role: WatchArcheryHost(session, delta); break;
            case "archery": ArcheryShooter(session, delta); break;
            case "archery-watch": ArcheryWatch(session); break;
            case "teams" when role: WatchTeamsHost(session); break;
            case "teams-speak": TeamsSpeaker(session, delta); break;
            case "teams-listen": TeamsListener(session, delta); break;
            case "storage" when role: WatchStorageHost(session, delta); break;
            case "storage-store": StorageStorer(session, delta); break;
            case "storage-teammate": StorageTeammate(session, delta); break;
            case "storage-enemy": StorageEnemy(session, delta); break;
            case "ringgun" when role: WatchRingGunHost(session, delta); break;
            case "ringgun-gunner": RingGunGunner(session, delta); break;
            case "ringgun-watch": RingGunWatch(session, delta); break;
            case "forage" when role: WatchForageHost(session, delta); break;
            case "forage-shooter": ForageShooter(session, delta); break;
            case "forage-watch": ForageWatch(session, delta); break;
            case "berries" when role: WatchBerriesHost(session, delta); break;
            case "berries-picker": BerryPicker(session, delta); break;
            case "berries-watch": BerryWatch(session, delta); break;
            case "stumps" when role: WatchStumpsHost(session, delta); break;
            case "stumps-shooter": StumpsShooter(session, delta); break;
            case "stumps-watch": StumpsWatch(session, delta); break;
            case "contracts" when role: WatchContractsHost(session); break;
            case "contracts": ContractsClient(session, delta); break;
            case "crowd" when role: WatchCrowdHost(session, delta); break;
            case "crowd": CrowdClient(session, delta); break;
            case "treat" when role: WatchTreatHost(session, delta); break;
            case "treat-medic": TreatMedic(session, delta); break;
            case "treat-patient": TreatPatient(session, delta); break;
            case "sit" when role: WatchSitHost(session); break;
            case "sit": SitClient(session, delta); break;
            case "showroom" when role: WatchShowroomHost(session); break;
            case "showroom": ShowroomClient(session, delta); break;
            case RwsItem when role: WatchRwsHost(session, delta); break;
            case "rws-boat" when role: WatchRwsHost(session, delta); break;
            case "rws-gunner": RwsGunner(session, delta); break;
            case "rws-boat-gunner": RwsGunner(session, delta); break;
            case "rws-watch": RwsWatch(session, delta); break;
            case "rws-boat-watch": RwsWatch(session, delta); break;
            case "jet" when role: WatchJetHost(session, delta); break;
            case "jet": JetPilotClient(session, delta); break;
            case "jet-watch": JetWatchClient(session, delta); break;
            case "skills" when role: WatchSkillsHost(session, delta); break;
            case "skills": SkillsFromClient(session, delta); break;
            case "animals" when role: WatchAnimals(session); break;
            case "animals": WatchAnimalsFromClient(session, delta); break;
            default: Finish(false, $"unknown scenario '{_name}'"); break;
        }
    }

    void RunMaintenance()
    {
        var session = Net.GameSession.Current;
        if (session is null)
            return;

        if (LaunchOptions.Mode == AppMode.Server)
        {
            // The player count is zero when there is no host object.
            var peers = session.Host?.Players.Count ?? 0;
            var path = System.Environment.GetEnvironmentVariable("ZALTENO_MAINTENANCE_FILE");

            // The deadline file is written only for the exact "maintenance" name, once, and only
            // after a player has joined and the environment variable names a path. It holds a Unix
            // time in seconds, ten seconds ahead.
            if (_name == "maintenance" && !_maintenanceWritten && peers > 0 && !string.IsNullOrEmpty(path))
            {
                _maintenanceWritten = true;
                _sawPlayers = true;
                var deadline = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 10;
                File.WriteAllText(path, deadline.ToString());
                GD.Print($"[scenario] host wrote the update deadline ({10} s)");
            }

            // _sawPlayers is set only together with the file write above, so on the host only the
            // plain "maintenance" name can pass here. It passes when the session is in maintenance
            // and the last player has left.
            if (_sawPlayers && session.InMaintenance && peers == 0)
                Finish(true, "the host closed the door, counted down and sent the player out");
            return;
        }

        if (!_watching)
        {
            // The flag keeps the Closed handler from being subscribed again on every frame.
            _watching = true;
            session.Closed += reason =>
            {
                if (_name == "maintenance")
                {
                    // For the plain name, the client passes only if it saw a valid countdown and
                    // the close reason mentions "restarting". For the other maintenance names, a
                    // reason mentioning "maintenance" counts as being correctly turned away.
                    var onTheirWay = reason.Contains("restarting", StringComparison.OrdinalIgnoreCase);
                    Finish(_sawCountdown && onTheirWay, $"disconnected ({reason}); countdown seen: {_sawCountdown}");
                }
                else
                    Finish(reason.Contains("maintenance", StringComparison.OrdinalIgnoreCase),
                           $"turned away: {reason}");
            };
        }

        if (_name == "maintenance" && session.MaintenanceSecondsLeft is { } remaining && !_sawCountdown)
        {
            // Only the first countdown reading is judged. A value in the range (0, 11] is
            // accepted, which leaves one second of room over the host's 10-second deadline; a
            // reading of 0 or 12.5 fails at once.
            _sawCountdown = remaining > 0 && remaining <= 11;
            GD.Print($"[scenario] client sees the countdown at {remaining:0.0} s");
            if (!_sawCountdown)
                Finish(false, $"countdown of {remaining:0.0} s is outside 0-{11} s");
        }
    }

    void WatchHost(Net.GameSession session, BuildField field)
    {
        // The _supplied set makes sure each peer is stocked with 10 logs and 2 ropes only once.
        foreach (var (peerId, body) in session.Bodies)
        {
            if (_supplied.Contains(peerId))
                continue;

            // A body whose inventory node is not there yet is left for a later
            // frame: a client's body is created before its inventory node, so
            // marking it supplied now would drop it for good.
            var inventory = body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
            if (inventory is null)
                continue;

            _supplied.Add(peerId);
            inventory.ServerGive(new ItemStack("wood_log", 10));
            inventory.ServerGive(new ItemStack("rope", 2));
            GD.Print($"[scenario] host stocked peer {peerId} with timber and rope");
        }

        // Any placed piece counts as success, whoever placed it.
        if (CountPieces(field) > 0)
            Finish(true, "the host holds the workbench the client asked for");
    }

    void BuildFromClient(Net.GameSession session, BuildField field, double delta)
    {
        if (session.LocalClient is not { Body: { } player, Inventory: { } inventory })
            return;

        if (CountPieces(field) > 0)
        {
            Finish(true, "the workbench the host accepted is in this client's field");
            return;
        }

        // Requests are spaced at least 3 s apart. A request is sent whenever the countdown is at
        // or below zero, and then the countdown resets.
        _retryIn -= delta;
        if (_retryIn > 0)
            return;
        _retryIn = 3f;

        // The build spot is 3 units along +X from the player, with rotation 0.
        var spot = player.GlobalPosition + Vector3.Right * 3f;
        GD.Print($"[scenario] client asks for a {Blueprint} at {spot}");
        inventory.RequestBuild(Blueprint, spot, 0f);
    }

    // Never passes on an empty field: a late joiner that was sent nothing
    // runs into the timeout instead.
    void ExpectReplay(Net.GameSession session, BuildField field)
    {
        // The replay check waits until the local body exists.
        if (session.LocalClient?.Body is null)
            return;

        if (CountPieces(field) > 0)
            Finish(true, "the late joiner was sent the workbench that was already standing");
    }

    void WatchDoorsHost(Net.GameSession session, BuildField field)
    {
        // The peer-1 body is the listen host's own; any body not peer 1 is the client.
        Node3D? other = null;
        foreach (var (peerId, body) in session.Bodies)
            if (peerId != 1)
            {
                other = body;
                break;
            }
        if (other is null)
            return;

        if (!_doorPlaced)
        {
            // The door is placed 1.5 units along +X from the client's body. If ServerPlace returns
            // 0 or less, _doorPlaced stays false and placement is tried again next frame.
            var doorPoint = other.GlobalPosition + new Vector3(1.5f, 0f, 0f);
            // Set the door on the ground.
            if (session.Runtime is { } rt)
                doorPoint.Y = rt.HeightAt(doorPoint.X, doorPoint.Z);
            var doorId = field.ServerPlace("wood_door", doorPoint, 0f);
            if (doorId > 0)
            {
                _doorPlaced = true;
                GD.Print($"[scenario] host placed wood_door #{doorId} at {doorPoint}");
            }
        }

        // The host passes on any wood door that is both open and below 90 health, which are the
        // two changes the client requests.
        foreach (var (id, record) in field.RecordsById)
            if (record.ItemId == "wood_door" && record.Open && record.Health < 90f)
            {
                Finish(true, $"host observed door {id} open={record.Open} health={record.Health:0.0}");
                return;
            }
    }

    void DoorsFromClient(Net.GameSession session, BuildField field, double delta)
    {
        if (session.LocalClient?.Body is null)
            return;

        (int Id, BuildRecord Record)? door = null;
        // Only the first wood door in the records is used.
        foreach (var (id, record) in field.RecordsById)
            if (record.ItemId == "wood_door") { door = (id, record); break; }
        if (door is null)
            return;

        // One countdown paces both acts. Each request is repeated at most once a second until the
        // replicated record shows the change.
        _retryIn -= delta;
        // First act: toggle to open over the wire.
        if (!door.Value.Record.Open)
        {
            if (_retryIn <= 0f)
            {
                _retryIn = 1f;
                GD.Print($"[scenario] client requesting door {door.Value.Id} toggle (open)");
                field.RequestToggleDoor(door.Value.Id);
            }
            return;
        }
        // Second act: damage it over the wire to clear the bar.
        if (door.Value.Record.Health >= 90f)
        {
            if (_retryIn <= 0f)
            {
                _retryIn = 1f;
                GD.Print($"[scenario] client requesting door {door.Value.Id} damage");
                field.RequestDamagePiece(door.Value.Id, 25f);
            }
            return;
        }
        Finish(true, $"client toggled door open and damaged it (hp={door.Value.Record.Health:0.0}) over the wire");
    }

    void ExpectDoorsReplay(Net.GameSession session, BuildField field, double delta)
    {
        if (session.LocalClient?.Body is null)
            return;

        (int Id, BuildRecord Record)? door = null;
        foreach (var (id, record) in field.RecordsById)
            if (record.ItemId == "wood_door") { door = (id, record); break; }

        // Phase one: the late joiner must see the door open and damaged below
        // the bar, then requests its destruction over the wire.
        if (!_doorDestroyRequested)
        {
            // The late joiner must see the door open with health of 75 or less before it asks for
            // destruction. A door that is still missing or closed keeps it waiting.
            if (door is null || door.Value.Record.Open == false || door.Value.Record.Health > 75f)
                return;
            GD.Print($"[scenario] late joiner verified open damaged door {door.Value.Id} (open={door.Value.Record.Open}, hp={door.Value.Record.Health:0.0}); requesting destruction");
            _doorDestroyRequested = true;
            _retryIn = 0.5f;
            // This first 500-point destruction request goes out at once. The countdown of 0.5 s
            // delays the first resend in phase two.
            field.RequestDamagePiece(door.Value.Id, 500f);
            return;
        }

        // Phase two: wait until the destruction has propagated.
        if (door is null)
        {
            Finish(true, "late joiner saw open, damaged door and destroyed it over the wire");
            return;
        }

        _retryIn -= delta;
        if (_retryIn <= 0f)
        {
            // Until then, the 500-point request is resent every second.
            _retryIn = 1f;
            field.RequestDamagePiece(door.Value.Id, 500f);
        }
    }

    /// <summary>The host must see the client alive, then dead, then alive again
    /// with its health restored.</summary>
    void WatchRespawnHost(Net.GameSession session)
    {
        // Peer 1 is skipped here as well; the first other body is taken to be the client.
        Node3D? client = null;
        foreach (var (peerId, body) in session.Bodies)
            if (peerId != 1) { client = body; break; }
        if (client is null) return;
        var vitals = client.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        if (vitals is null) return;

        switch (_respawnHostStage)
        {
            case 0: // wait for the client to be alive
                // Each stage waits for its condition: alive above 50 health, then dead or at zero
                // health, then alive again with at least 50 health.
                if (vitals.CurrentHealth > 50f && !vitals.IsDead)
                { _respawnHostStage = 1; GD.Print("[scenario] host sees client alive"); }
                break;
            case 1: // wait for health to drop to zero
                if (vitals.IsDead || vitals.CurrentHealth <= 0)
                { _respawnHostStage = 2; GD.Print("[scenario] host sees client died"); }
                break;
            case 2: // wait for the client to recover
                if (!vitals.IsDead && vitals.CurrentHealth >= 50f)
                    Finish(true, $"host observed client die, request respawn, and revive with {vitals.CurrentHealth:0.0} hp");
                break;
        }
    }

    void RespawnFromClient(Net.GameSession session, double delta)
    {
        var player = session.LocalClient?.Body;
        if (player is null) return;
        var vitals = player.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        if (vitals is null) return;

        switch (_respawnClientStage)
        {
            case 0:
                if (vitals.CurrentHealth > 50f && !vitals.IsDead)
                {
                    GD.Print("[scenario] client alive, committing suicide to test respawn");
                    // Kill runs on the client's own vitals. Stage 1 calls it again on each frame
                    // while the player is not yet dead.
                    vitals.Kill();
                    _respawnClientStage = 1;
                    _respawnClock = 0;
                }
                break;
            case 1:
                if (vitals.IsDead)
                {
                    // The clock only advances while the player is dead, so the respawn request
                    // goes out after 1.5 s of accumulated death.
                    _respawnClock += delta;
                    if (_respawnClock >= 1.5d)
                    {
                        GD.Print("[scenario] client dead for 1.5 s, requesting respawn");
                        session.RequestRespawn();
                        _respawnClientStage = 2;
                    }
                }
                else
                {
                    // Keep killing until the player is dead.
                    vitals.Kill();
                }
                break;
            case 2:
                // Recovery is judged by the same 50-health bar the host uses.
                if (!vitals.IsDead && vitals.CurrentHealth >= 50f)
                    Finish(true, $"died, requested respawn, and revived with full health ({vitals.CurrentHealth:0.0} hp) at {player.GlobalPosition}");
                break;
        }
    }

    /// <summary>The slot in the main grid holding the rifle, or -1.</summary>
    static int FindRifle(PlayerInventory bag)
    {
        // The scan returns the first slot in the main grid whose stack has the Rifle item id; a
        // null slot never matches the property pattern.
        for (var slot = 0; slot < bag.Main.Size; slot++)
        {
            var stack = bag.Main[slot];
            if (stack is { ItemId: Rifle })
                return slot;
        }
        return -1;
    }
}
