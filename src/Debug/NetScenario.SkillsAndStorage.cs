/*
 * Runs the opt-in net.skills and net.storage multiplayer scenarios, with one method per role that
 * takes the frame delta, keeps its progress in the partial class's fields and ends the run through
 * Finish. For skills, the client steps through run, jump, crouch-walk and drive phases by pressing
 * Godot input actions. Meanwhile the host, once it sees the client's body holding a chopping tool,
 * chops a tree credited to that client. The client passes when all five skills have risen past the
 * claimed snapshot and a reload of the flushed skills file agrees. For storage, the host sets
 * teams, places a chest and gives wood; the storer moves the wood in, the teammate must see it,
 * and the enemy must be refused with a notice. FindDeterministicDeadwood and PickStump pick a
 * reproducible dead-wood stump and a standing spot near it.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Net;
using Zalteno.Core.Stats;
using Zalteno.Core.Stats.Skills;
using Zalteno.Core.Items;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Building;
using Zalteno.Core.App;

namespace Zalteno.Core.Debug;

/// <summary>
/// The opt-in end-to-end scenarios for the multiplayer megatest: the net.skills
/// and net.storage halves of the host and its clients.
/// </summary>
public sealed partial class NetScenario : Node
{
    /// <summary>
    /// net.skills, client half: a frame-by-frame phase machine in _skillPhase that trains Running,
    /// Jumping, Sneaking and Driving through simulated input. Woodcutting comes from the host's
    /// chops in WatchSkillsHost. The method then checks both the live SkillBook and the file it
    /// writes.
    /// </summary>
    private void SkillsFromClient(GameSession session, double delta)
    {
        PlayerController body = session.LocalClient?.Body;
        // The pattern only matches a non-null Runtime whose simulation is not live, so a missing
        // Runtime does not stop the scenario.
        if (body is null || session.Runtime is { IsSimulationLive: false }) return;
        SkillBook skills = SkillBook.Current;
        if (skills is null || !skills.Synced) return;// the SkillsOf snapshot hasn't reached us yet

        // Auto-select an axe slot so chopping (which reads HeldItem) works
        // without manual input. An axe in the hotbar is selected; one past
        // the hotbar is moved into slot 0 first.
        PlayerInventory localBag = session.LocalClient?.Inventory;
        // The host only credits chops while this body holds a chopping-tagged item, so Woodcutting
        // can never rise without this selection.
        if (localBag is not null && !body.HeldItemTagged("chopping"))
        {
            for (int i = 0; i < localBag.Main.Size; i++)
            {
                ItemStack s = localBag.Main[i];
                if (s is null || s.IsEmpty || s.ItemId != "axe") continue;
                // Example: an axe found at slot 12 is moved to slot 0 this frame. On a later frame
                // the loop finds it at i = 0 and selects it.
                if (i >= 9)
                {
                    localBag.Perform(InventoryOp.Move, SlotRef.Main(i), SlotRef.Main(0));
                    break;
                }
                localBag.Selected = i;
                break;
            }
        }

        // _skillOrigin doubles as a first-synced-frame flag, so the log line prints once.
        // _skillClock starts counting only after the sync.
        if (_skillOrigin is null)
        {
            _skillOrigin = body.GlobalPosition;
            GD.Print($"[scenario] client's skills synced ({skills.Skills.Entries.Count} trained); starting to run");
        }
        _skillClock += delta;
        int cap = SkillDatabase.MaxLevel;
        int startWc = skills.Skills.Level("woodcutting");
        int startRun = skills.Skills.Level("run");
        int startJump = skills.Skills.Level("jumping");
        int startSneak = skills.Skills.Level("sneaking");
        int startDrive = skills.Skills.Level("driving");
        // Each gain is the skill's continuous level now minus the level in the Claimed snapshot,
        // so 0.05 means a twentieth of a level earned since that snapshot.
        float woodGain = skills.Skills.Get("woodcutting").Continuous(cap) - skills.Claimed.Get("woodcutting").Continuous(cap);
        float runGain = skills.Skills.Get("run").Continuous(cap) - skills.Claimed.Get("run").Continuous(cap);
        float jumpGain = skills.Skills.Get("jumping").Continuous(cap) - skills.Claimed.Get("jumping").Continuous(cap);
        float sneakGain = skills.Skills.Get("sneaking").Continuous(cap) - skills.Claimed.Get("sneaking").Continuous(cap);
        float driveGain = skills.Skills.Get("driving").Continuous(cap) - skills.Claimed.Get("driving").Continuous(cap);

        // Phases 1-3 on foot; Phase 4 drives the car.
        if (_skillPhase == SkillPhase.Run)
        {
            Input.ActionPress("move_forward");
            Input.ActionPress("sprint");
            // After a second of standing still (walled spawn), dodge sideways.
            if (body.Velocity.LengthSquared() < 0.5f && _skillClock > 1.5)
                Input.ActionPress("move_right");
            else
                Input.ActionRelease("move_right");
            // Releasing sprint here keeps it from leaking into the jump phase, which only presses
            // forward and jump.
            if (runGain >= 0.05f)
            {
                Input.ActionRelease("sprint");
                _skillPhase = SkillPhase.Jump;
                _jumpStep = JumpStep.Press;
                _skillJumpStepTimer = 0;
                _skillJumpAirborne = false;
                GD.Print($"[scenario] Running reached +{runGain:0.00}; starting jumps");
            }
        }
        else if (_skillPhase == SkillPhase.Jump)
        {
            // Press W + Space, wait for landing (or 2s timeout), cooldown, repeat.
            // JumpStep is a state machine on _skillJumpStepTimer.
            Input.ActionPress("move_forward");
            // Press holds jump for 0.08 s. Air waits for a landing or 2 s. Cooldown waits 0.37 s
            // and then either loops back to Press or leaves for the crouch phase.
            switch (_jumpStep)
            {
                case JumpStep.Press:
                    Input.ActionPress("jump");
                    _skillJumpStepTimer += delta;
                    if (_skillJumpStepTimer >= 0.08)
                    {
                        Input.ActionRelease("jump");
                        _jumpStep = JumpStep.Air;
                        _skillJumpStepTimer = 0;
                        _skillJumpAirborne = false;
                    }
                    break;
                case JumpStep.Air:
                    _skillJumpStepTimer += delta;
                    // Track airborne state.
                    if (!body.IsOnFloor() || body.Medium == PlayerController.MovementMedium.Air)
                        _skillJumpAirborne = true;
                    // A landing only counts after the body was seen airborne, so a frame that is
                    // still on the floor right after the press is not taken as a finished jump.
                    if (_skillJumpAirborne && body.IsOnFloor() && body.Medium == PlayerController.MovementMedium.Ground)
                    {
                        _skillJumpsCompleted++;
                        _jumpStep = JumpStep.Cooldown;
                        _skillJumpStepTimer = 0;
                        _skillJumpAirborne = false;
                        GD.Print($"[scenario] Jump {_skillJumpsCompleted} landed (client body.Jumps={body.Jumps}, jumpGain={jumpGain:0.00})");
                    }
                    else if (_skillJumpStepTimer > 2.0)
                    {
                        Input.ActionRelease("jump");
                        _jumpStep = JumpStep.Cooldown;
                        _skillJumpStepTimer = 0;
                        _skillJumpAirborne = false;
                    }
                    break;
                case JumpStep.Cooldown:
                    _skillJumpStepTimer += delta;
                    if (_skillJumpStepTimer >= 0.37)
                    {
                        _skillJumpStepTimer = 0;
                        // && binds tighter than ||, so this reads (at least 2 landings and
                        // jumpGain ≥ 0.05) or at least 6 landings. Six landings end the phase even
                        // with no Jumping gain.
                        if (_skillJumpsCompleted >= 2 && jumpGain >= 0.05f || _skillJumpsCompleted >= 6)
                        {
                            Input.ActionRelease("move_forward");
                            _skillPhase = SkillPhase.Crouch;
                            GD.Print($"[scenario] Completed {_skillJumpsCompleted} jumps (+{jumpGain:0.00} Jumping); starting crouch-walk");
                        }
                        else
                        {
                            _jumpStep = JumpStep.Press;
                        }
                    }
                    break;
            }
        }
        else if (_skillPhase == SkillPhase.Crouch)
        {
            _skillCrouchTimer += delta;
            Input.ActionPress("crouch");
            Input.ActionPress("move_forward");
            // A squared speed under 0.2 (about 0.45 m/s) after a second of crouching counts as
            // blocked, so the body strafes right until it moves again.
            if (body.Velocity.LengthSquared() < 0.2f && _skillCrouchTimer > 1.0)
                Input.ActionPress("move_right");
            else
                Input.ActionRelease("move_right");
            // The 2 s minimum keeps the crouch phase running for at least two seconds even if
            // Sneaking already shows a gain.
            if (sneakGain >= 0.05f && _skillCrouchTimer >= 2.0)
            {
                Input.ActionRelease("crouch");
                Input.ActionRelease("move_forward");
                Input.ActionRelease("move_right");
                // All drive sub-state is reset here because the Drive phase is entered only once
                // and each step reads these timers from zero.
                _skillPhase = SkillPhase.Drive;
                _driveStep = DriveStep.Board;
                _skillDriveTimer = 0;
                _skillDriveStepTimer = 0;
                _skillDriveLogTimer = 0;
                _skillEngineToggled = false;
                GD.Print($"[scenario] Sneaking reached +{sneakGain:0.00}; starting Drive phase");
            }
        }
        else if (_skillPhase == SkillPhase.Drive)
        {
            // Prefers a mule4, the spec WatchSkillsHost spawns, and falls back to any replicated
            // Car.
            Car car = session.Vehicles.Vehicles.OfType<Car>()
                .FirstOrDefault(c => c.Record.SpecId == "mule4")
                ?? session.Vehicles.Vehicles.OfType<Car>().FirstOrDefault();
            // The car replicates from the host's spawn, which can arrive after
            // the client's first frames; wait for it.
            if (car is null)
            {
                _skillDriveLogTimer += delta;
                if (_skillDriveLogTimer >= 1.0)
                {
                    _skillDriveLogTimer = 0;
                    GD.Print("[scenario] waiting for car to appear in VehicleField...");
                }
                // Returning here also skips the pass/fail check at the end of the method for this
                // frame.
                return;
            }
            // With no HelmSeat, seat 0 is requested.
            int helmIdx = car.HelmSeat?.Index ?? 0;
            if (_driveStep == DriveStep.Board)
            {
                if (!body.IsPiloting)
                {
                    // Teleport toward the car if far away; always re-send SeatRequest every
                    // 0.3s until the driver is actually seated.
                    if (car.Seats.Count > helmIdx)
                    {
                        // Teleporting to the seat's standing point keeps the body near enough to
                        // board wherever the host placed the car.
                        Vector3 standing = car.StandingPoint(car.Seats[helmIdx]);
                        if (body.GlobalPosition.DistanceTo(standing) > 2f)
                            body.GlobalPosition = standing;
                    }
                    _skillDriveStepTimer += delta;
                    // The first SeatRequest goes out after 0.3 s have built up, and a new one
                    // every 0.3 s until IsPiloting turns true.
                    if (_skillDriveStepTimer >= 0.3)
                    {
                        _skillDriveStepTimer = 0;
                        GD.Print($"[scenario] requesting helm seat {helmIdx} on {car.Record.SpecId} (dist={body.GlobalPosition.DistanceTo(car.GlobalPosition):0.0} m)");
                        session.Vehicles.RequestSeat(car, helmIdx);
                    }
                    return;
                }
                GD.Print($"[scenario] seated in {car.Record.SpecId} at helm (piloting={body.IsPiloting}); starting engine");
                _driveStep = DriveStep.Crank;
                _skillDriveStepTimer = 0;
                _skillDriveLogTimer = 0;
            }
            if (_driveStep == DriveStep.Crank)
            {
                if (!car.EngineOn)
                {
                    // ToggleEngine is called only once, guarded by _skillEngineToggled. Later
                    // frames only log while waiting for EngineOn.
                    if (!_skillEngineToggled)
                    {
                        _skillEngineToggled = true;
                        GD.Print("[scenario] cranking engine via ToggleEngine()...");
                        car.ToggleEngine();
                    }
                    _skillDriveLogTimer += delta;
                    if (_skillDriveLogTimer >= 1.0)
                    {
                        _skillDriveLogTimer = 0;
                        GD.Print($"[scenario] waiting for EngineOn... (engineOn={car.EngineOn})");
                    }
                    return;
                }
                GD.Print($"[scenario] car EngineOn={car.EngineOn}; driving forward");
                _driveStep = DriveStep.Accelerate;
                _skillDriveTimer = 0;
                _skillDriveLogTimer = 0;
            }
            if (_driveStep == DriveStep.Accelerate)
            {
                // _skillDriveTimer only advances in this step, so the 7.5 s condition below means
                // 7.5 s of holding forward with the engine on.
                _skillDriveTimer += delta;
                _skillDriveLogTimer += delta;
                Input.ActionPress("move_forward");
                if (_skillDriveLogTimer >= 1.0)
                {
                    _skillDriveLogTimer = 0;
                    GD.Print($"[scenario] driving: t={_skillDriveTimer:0.0}s, speed={car.ForwardSpeed:0.0} m/s, drivingGain={driveGain:0.00}");
                }
            }
        }

        // Woodcutting is part of this test, so the client cannot pass until the host's chops have
        // credited it.
        bool gainedAll = woodGain >= 0.05f && runGain >= 0.05f && jumpGain >= 0.05f && sneakGain >= 0.05f && driveGain >= 0.05f;
        if (gainedAll && _skillDriveTimer >= 7.5)
        {
            ReleaseSkillActions();
            // Flushes and then reads skills.Path into a fresh SkillSet, so what is compared is
            // what was written, not the in-memory book.
            skills.Flush();
            SkillSet file = new();
            SkillBook.Load(skills.Path, file);
            // startWc is the level read from the live book this frame, so the file must match it
            // exactly.
            if (file.Level("woodcutting") != startWc)
            {
                Finish(false, $"skills.json holds Woodcutting {file.Level("woodcutting")}, the host said {startWc}");
                return;
            }
            float fileWood = file.Get("woodcutting").Continuous(cap) - skills.Claimed.Get("woodcutting").Continuous(cap);
            float fileRun = file.Get("run").Continuous(cap) - skills.Claimed.Get("run").Continuous(cap);
            float fileJump = file.Get("jumping").Continuous(cap) - skills.Claimed.Get("jumping").Continuous(cap);
            float fileSneak = file.Get("sneaking").Continuous(cap) - skills.Claimed.Get("sneaking").Continuous(cap);
            float fileDrive = file.Get("driving").Continuous(cap) - skills.Claimed.Get("driving").Continuous(cap);
            if (fileWood < 0.05f || fileRun < 0.05f || fileJump < 0.05f || fileSneak < 0.05f || fileDrive < 0.05f)
            {
                Finish(false, $"skills.json missing gains: Woodcutting {fileWood:0.00}, Running {fileRun:0.00}, Jumping {fileJump:0.00}, Sneaking {fileSneak:0.00}, Driving {fileDrive:0.00}");
                return;
            }
            Finish(true,
                $"the host trained Woodcutting +{woodGain:0.0} to {startWc}, Running +{runGain:0.0} to {startRun}, " +
                $"Jumping +{jumpGain:0.0} to {startJump}, Sneaking +{sneakGain:0.0} to {startSneak} and Driving +{driveGain:0.0} to {startDrive}, and skills.json has them");
        }
        else if (_skillClock > 65.0)
        {
            ReleaseSkillActions();
            Finish(false, $"after 65 s the client gained Woodcutting {woodGain:0.00}, Running {runGain:0.00}, Jumping {jumpGain:0.00}, Sneaking {sneakGain:0.00} and Driving {driveGain:0.00} levels (wanted some of each)");
        }
    }

    /// <summary>net.skills (host half), found through the replicated body: spawn
    /// a car near the client once, then chop the tree nearest it while it holds
    /// a chopping tool and credit the client, until enough chops have landed.</summary>
    private void WatchSkillsHost(GameSession session, double delta)
    {
        if (_skillHostDone || session.Host is null || FellField.Current is not { } ledger) return;
        // The client is the last player that is not the host itself.
        PlayerSession spot = null;
        // Peer id 1 is the server in Godot's multiplayer API. With several clients, the last one
        // in Players is used.
        foreach (PlayerSession p in session.Host.Players)
            if (p.PeerId != 1L) { spot = p; }
        if (spot?.Skills is null || !session.Bodies.TryGetValue(spot.PeerId, out Node3D body)) return;
        // Once: spawn a mule4 near the body (host -> replicates).
        if (!_skillCarSpawned && session.Vehicles is { } vf)
        {
            _skillCarSpawned = true;
            // 12 m along the body's basis X axis, with the car's yaw taken from the same basis.
            Vector3 spawnPos = body.GlobalPosition + body.GlobalBasis.X * 12f;
            float spawnYaw = VehicleField.YawOf(body.GlobalBasis);
            Vehicle v = vf.ServerPlace("mule4", spawnPos, spawnYaw);
            GD.Print($"[scenario] host spawned mule4 {v?.VehicleId} at {spawnPos}");
        }
        // Only a player body holding a chopping tool gets chops.
        if (body is not PlayerController pc || !pc.HeldItemTagged("chopping")) return;
        _skillChopClock += delta;
        // One chop every 0.2 s, so the 12 chops need at least 2.4 s of the client holding the
        // tool.
        if (_skillChopClock < 0.2) return;
        _skillChopClock = 0;
        List<TreePlacement> near = new();
        ledger.TreesWithin(body.GlobalPosition, 60f, near);
        if (near.Count == 0) { Finish(false, "no tree within 60 m of the client to chop"); return; }
        // The first entry TreesWithin returns is used. ServerChop credits spot.PeerId, which is
        // what raises the client's Woodcutting.
        TreePlacement tree = near[0];
        ledger.ServerChop(tree.Id, 0.01f, tree.Position, spot.PeerId);
        _skillChops++;
        // _skillHostDone makes every later call return at once after the pass.
        if (_skillChops >= 12)
        {
            _skillHostDone = true;
            Finish(true, $"chopped {_skillChops} times for {spot.DisplayName}: Woodcutting {spot.Skills.Level("woodcutting")}, " +
                         $"Running {spot.Skills.Level("run")}");
        }
    }

    // --------------- net.storage ---------------

    /// <summary>The first storage chest in the current BuildField, as (id, position).</summary>
    private static (int Id, Vector3 Position)? FindChest()
    {
        if (BuildField.Current is not { } build) return null;
        // Returns the first record whose ItemId is ChestItem in RecordsById's enumeration order,
        // or null when there is no BuildField or no chest.
        foreach ((int itemKey, BuildRecord record) in build.RecordsById)
            if (record.ItemId == ChestItem) return (itemKey, record.Position);
        return null;
    }

    /// net.storage, the host: alice builds a chest, carol is put on the other
    /// team, and then the host waits for the chest to show the wood.
    private void WatchStorageHost(GameSession session, double delta)
    {
        if (session.Host is null || BuildField.Current is not { } build) return;
        PlayerSession alice = session.Host.Players.FirstOrDefault(p => p.DisplayName == MeshBuilder);
        PlayerSession bob = session.Host.Players.FirstOrDefault(p => p.DisplayName == MeshLeaver);
        PlayerSession carol = session.Host.Players.FirstOrDefault(p => p.DisplayName == "carol");
        if (alice is null || bob is null || carol is null) return;
        // Wait until all three are on a team.
        if (alice.Team == 0 || bob.Team == 0 || carol.Team == 0) return;
        PlayerController body = Named(session, MeshBuilder);
        // The server-side inventory of alice's body receives the wood, so alice needs a replicated
        // body first.
        if (body is null || body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory")) is not { } bag) return;

        if (_storageStage == 0)
        {
            // Teams before the build: alice and bob share one team.
            session.Teams.ServerAssign(alice.PeerId, 1);
            session.Teams.ServerAssign(bob.PeerId, 1);
            // Carol goes on the other team.
            session.Teams.ServerAssign(carol.PeerId, 2);
            _storageStage = 1;
            // Returning after assigning teams means the chest is placed on a later frame, after
            // ownership by team is set.
            return;
        }
        if (_storageStage == 1)
        {
            int key = 0;
            // Try two rings of spots around alice and give up only if the
            // ground will not take the chest anywhere.
            for (int attempt = 0; attempt < 16 && key <= 0; attempt++)
            {
                // Attempts 0 to 7 use radius 2 and attempts 8 to 15 use radius 3, at eighth-turn
                // angles. Example: attempt 3 gives angle 3π/4 and offset (-1.41, 0, 1.41).
                float angle = (float)(attempt * Mathf.Tau / 8.0);
                float radius = attempt < 8 ? 2f : 3f;
                Vector3 spot = body.GlobalPosition + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                // Without a Runtime, the spot keeps alice's own height.
                if (session.Runtime is { } world) spot.Y = world.HeightAt((float)spot.X, (float)spot.Z);
                // ServerPlace returning a key of 0 or less means that spot was refused, and the
                // loop tries the next one.
                key = build.ServerPlace(ChestItem, spot, 0f, alice.PeerId);
            }
            if (key <= 0 || !build.TryGetRecord(key, out BuildRecord record))
            {
                Finish(false, $"host could not place a {ChestItem} anywhere near {MeshBuilder} at {body.GlobalPosition}");
                return;
            }
            // Exactly 10 logs, which is the amount every later check expects to see in the chest.
            bag.ServerGive(new ItemStack("wood_log", 10));
            GD.Print($"[scenario] host built chest {key} at {record.Position} for {MeshBuilder} (team {session.Teams.TeamOf(alice.PeerId)}); " +
                $"{MeshLeaver} team {session.Teams.TeamOf(bob.PeerId)}, {"carol"} team {session.Teams.TeamOf(carol.PeerId)}; gave {MeshBuilder} {10} wood_log");
            _storageStage = 2;
            return;
        }
        // Stage 2: alice stores through the client path, so watch the server's
        // chest until it reflects that.
        if (FindChest() is { } found && build.ChestContents(found.Id) is { } contents)
            if (contents.CountOf("wood_log") >= 10)
                Finish(true, $"host: chest {found.Id} holds {contents.CountOf("wood_log")} wood_log");
    }

    /// <summary> The client half every actor shares: stand at the replicated
    /// chest and ask to open it every two seconds. Returns true once the chest
    /// is open.</summary>
    private bool StandAtChestAndOpen(GameSession session, double delta, out PlayerInventory bag)
    {
        // bag is assigned before the early return, so callers can still read it when this returns
        // false.
        bag = session.LocalClient?.Inventory;
        PlayerController body = session.LocalClient?.Body;
        if (body is null || bag is null || FindChest() is not { } chest) return false;
        // The Notice handler is added once. _storageNotice keeps the latest line and
        // _storageRefusal keeps the latest one containing "belongs to".
        if (!_storageHooked)
        {
            _storageHooked = true;
            // Keep every line the server said: the failure message on an
            // enemy's run has to say what the refusal was, or that there
            // wasn't one.
            bag.Notice += text =>
            {
                GD.Print($"[scenario] {session.LocalDisplayName()} told: {text}");
                _storageNotice = text;
                if (text.Contains("belongs to")) _storageRefusal = text;
            };
        }
        // A fixed offset of 1.4 m along X and 0.4 m up from the chest. The body only snaps back
        // when it drifts more than 1 m, with its velocity zeroed.
        Vector3 standAt = chest.Position + new Vector3(1.4f, 0.4f, 0f);
        if (body.GlobalPosition.DistanceTo(standAt) > 1f)
        {
            body.GlobalPosition = standAt;
            body.Velocity = Vector3.Zero;
        }
        // Once the chest is open, this returns before touching _storageRetry, so the 3 s countdown
        // in StorageStorer is the only thing that consumes it.
        if (bag.OpenChestId == chest.Id) return true;
        _storageRetry -= delta;
        // An open request goes out whenever the countdown reaches zero, then every 2 s while the
        // chest is still shut.
        if (_storageRetry <= 0)
        {
            _storageRetry = 2;
            BuildField.Current?.RequestOpenChest(chest.Id);
        }
        return false;
    }

    /// <summary>
    /// net.storage, alice's client: open her own chest, move the wood into chest slot 0 once (stage
    /// 0), then judge the result 3 s later (stage 1).
    /// </summary>
    private void StorageStorer(GameSession session, double delta)
    {
        _storageClock += delta;
        if (StandAtChestAndOpen(session, delta, out PlayerInventory bag) &&
            bag?.OpenChest is { } chest)
        {
            if (_storageStage == 0)
            {
                // Store through a real inventory move: the same move a drag
                // from a bag slot onto the chest's first slot makes.
                int from = FindItemInBag(bag, "wood_log");
                // No wood_log in the bag yet, because the host's ServerGive has not arrived, so
                // the move waits for a later frame.
                if (from < 0) return;
                bag.Perform(InventoryOp.Move, SlotRef.Main(from), new SlotRef(SlotArea.Chest, 0));
                GD.Print($"[scenario] {MeshBuilder} moved wood from bag slot {from} into chest {bag.OpenChestId}");
                _storageStage = 1;
                _storageRetry = 3;
                return;
            }
            // Stage 1: give the move a few seconds, then judge by what the
            // chest and the bag show.
            _storageRetry -= delta;
            if (_storageRetry > 0) return;
            // A pass needs all 10 logs in the chest and none left in the bag, so a partial move or
            // a copy both fail.
            if (chest.CountOf("wood_log") >= 10 && bag.Main.CountOf("wood_log") == 0)
            {
                Finish(true, $"{MeshBuilder} stored {chest.CountOf("wood_log")} wood_log in chest {bag.OpenChestId}");
                return;
            }
            Finish(false, $"{MeshBuilder}'s chest shows {chest.CountOf("wood_log")} wood_log, her bag {bag.Main.CountOf("wood_log")}");
            return;
        }
        if (_storageClock > TimeoutSeconds)
            Finish(false, $"{MeshBuilder} never got her own chest open");
    }

    /// <summary>
    /// net.storage, bob's client: passes as soon as the teammate's chest opens showing at least 10
    /// logs, so it depends on alice's move landing within 120 s.
    /// </summary>
    private void StorageTeammate(GameSession session, double delta)
    {
        _storageClock += delta;
        if (StandAtChestAndOpen(session, delta, out PlayerInventory bag) &&
            bag?.OpenChest is { } chest && chest.CountOf("wood_log") >= 10)
        {
            Finish(true, $"{MeshLeaver} opened his teammate's chest {bag.OpenChestId} and sees {chest.CountOf("wood_log")} wood_log");
            return;
        }
        if (_storageClock > 120)
            Finish(false, $"{MeshLeaver}: chest open {bag?.OpenChest is not null}, wood seen {bag?.OpenChest?.CountOf("wood_log") ?? 0}");
    }

    /// <summary>
    /// net.storage, carol's client: opening the chest at any time fails the run, and staying out
    /// passes only when a refusal notice arrived.
    /// </summary>
    private void StorageEnemy(GameSession session, double delta)
    {
        if (StandAtChestAndOpen(session, delta, out _))
        {
            Finish(false, "carol opened the other team's chest");
            return;
        }
        // The clock starts only once a chest has replicated, so the 20 s is counted from the chest
        // being visible, not from the start.
        if (BuildField.Current is null || FindChest() is null) return;
        _storageClock += delta;
        if (_storageClock > 20) // The refusal is a reliable round trip — 20 s is plenty.
        {
            // _storageRefusal is only filled by notices containing "belongs to". Any other last
            // notice is just reported.
            bool told = !string.IsNullOrEmpty(_storageRefusal);
            Finish(told, told
                ? "carol was kept out of the other team's chest and told: " + _storageRefusal
                : "carol was kept out but never told why (last notice: " + _storageNotice + ")");
        }
    }

    /// <summary>The search around the spawn for a deadwood stump: the nearest
    /// deadwood that is not cut down yet, in growing square rings.</summary>
    private static (long Id, Vector3 Base, float Height)? FindDeterministicDeadwood(WorldRuntime world)
    {
        // Search rings are centred on the spawn point for index 0, or on the origin when no spawn
        // is found.
        Vector3 center = world.TryFindSpawn(0, out Vector3 hit) ? hit : Vector3.Zero;
        // Twenty square regions with half-widths 20, 40 … 400 m. Each rescans its whole square,
        // and the first square holding a candidate decides the result.
        for (float radius = 20f; radius <= 400f; radius += 20f)
        {
            Rect2 region = new(center.X - radius, center.Z - radius, radius * 2f, radius * 2f);
            TreeLedger ledger = FellField.Current?.Ledger ?? TreeLedger.Empty;
            // Scatter at full density and at the "low" quality; a stump counts
            // only when it shows up in both.
            PropTileData wood = PropScatter.Build(world.Surface, region, 1f, ledger);
            HashSet<long> deadwood = new();
            // Ids from the "low"-density scatter form the filter set. The full-density pass below
            // keeps only stumps whose id is also in this set.
            foreach (PropGroup g in PropScatter.Build(world.Surface, region, PropField.QualityDensity("low"), ledger).Groups)
                if (PropMaterial.IsDeadwood(g.MeshIndex))
                    for (int i = 0; i < g.Count; i++)
                        deadwood.Add(BushCuts.IdAt(g.Buffer[i * 20 + 3], g.Buffer[i * 20 + 11]));
            long? bestId = null;
            Vector3 bestBase = Vector3.Zero;
            float bestHeight = 0f;
            float bestScore = float.MaxValue;
            foreach (PropGroup g in wood.Groups)
            {
                if (!PropMaterial.IsDeadwood(g.MeshIndex)) continue;
                for (int i = 0; i < g.Count; i++)
                {
                    // Each instance takes 20 floats in Buffer. The code reads floats 3, 7 and 11
                    // as the base x, y, z and float 16 as the scale.
                    int o = i * 20;
                    Vector3 b = new(g.Buffer[o + 3], g.Buffer[o + 7], g.Buffer[o + 11]);
                    long id = BushCuts.IdAt((float)b.X, (float)b.Z);
                    // The score is the squared horizontal distance to the centre. The height is
                    // ignored.
                    float score = (float)new Vector2(b.X - center.X, b.Z - center.Z).LengthSquared();
                    if (!deadwood.Contains(id) || BushCuts.IsCut(id)) continue;
                    // Ties on score go to the smaller id, so the same world always yields the same
                    // stump.
                    if (!(score < bestScore || (score == bestScore && bestId is long prev && id < prev))) continue;
                    bestId = id;
                    bestBase = b;
                    float scale = g.Buffer[o + 16];
                    // Example: a log with scale 2 gives an aim height of 0.56 m, and another
                    // dead-wood mesh with scale 2 gives 0.32 m.
                    bestHeight = (PropMaterial.IsLog(g.MeshIndex) ? 0.28f : 0.16f) * scale;
                    bestScore = score;
                }
            }
            if (bestId is long foundId)
                return (foundId, bestBase, bestHeight);
        }
        return null;
    }

    /// <summary>Pick the stump once per client and derive a fixed standing spot
    /// 2.5 m away from it.</summary>
    private bool PickStump(WorldRuntime world, string who)
    {
        // A non-zero _stumpId caches the pick, so the stump and standing spot stay fixed for the
        // rest of the run.
        if (_stumpId != 0) return true;
        // Returns false without caching when no stump is found, so a later call searches again.
        if (FindDeterministicDeadwood(world) is not (long id, Vector3 b, float h)) return false;
        _stumpId = id;
        _stumpPos = b;
        _stumpAimHeight = h;
        // Eight-way ring, pick the spot whose height sits closest to the
        // stump's base.
        float best = float.MaxValue;
        for (int i = 0; i < 8; i++)
        {
            float angle = (float)(i * Mathf.Tau / 8.0);
            Vector3 spot = _stumpPos + new Vector3(Mathf.Cos(angle) * 2.5f, 0f, Mathf.Sin(angle) * 2.5f);
            spot.Y = world.Surface.Height((float)spot.X, (float)spot.Z);
            float lift = (float)Mathf.Abs(spot.Y - _stumpPos.Y);
            // Strict < keeps the earliest direction on ties. Example: lifts of 0.3, 0.1 and 0.1 at
            // directions 0, 1 and 2 pick direction 1.
            if (lift < best) { best = lift; _stumpStand = spot; }
        }
        GD.Print($"[scenario] {who} picks dead wood {_stumpId} at {_stumpPos.Snapped(Vector3.One * 0.1f)} (vegetation {GameSettings.GrassQuality})");
        return true;
    }
}
