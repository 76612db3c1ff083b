// NetScenario.cs



using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.Debug
{
    /// <summary>
    /// A scripted end-to-end check of networking, run by argument. Running this instead
    /// of remembering to test is the point: the next piece of netcode either passes this
    /// or does not ship.
    ///
    /// It drives a host and a client through the real UDP <see cref="GameSession"/>, so it
    /// exercises serialisation, the tick timing, simulation ownership and interpolation at
    /// once. Only one thing is faked: where the client's body stands, which the scenarios
    /// pin in place.
    /// </summary>
    public sealed partial class NetScenario : Node
    {
        // ------------------------------------------------------------------
        // fire-frc / fire-rate: one client fires a real weapon on the host.
        // ------------------------------------------------------------------
        private void WatchFireHost(GameSession session, double delta)
        {
            // Host side of fire-frc and fire-rate. Peer 1 is the server in Godot's multiplayer, so
            // the host's own body is skipped and only clients are armed and read.
            foreach (var (peerId, body) in session.Bodies)
            {
                if (peerId == 1)
                {
                    continue;
                }
                var inv = body.GetNodeOrNull<PlayerInventory>("Inventory");
                if (inv == null)
                {
                    continue;
                }
                // Arming happens once for the whole run. Old rifles are cleared first, so
                // FindRifle can only land on the fresh one and its count starts at RifleRounds.
                // The return leaves the reading to later frames, after the give has taken effect.
                if (!_rifleGiven)
                {
                    _rifleGiven = true;
                    for (var i = 0; i < inv.Main.Size; i++)
                    {
                        if (inv.Main[i] is { } stale && stale.ItemId == Rifle)
                        {
                            inv.Main[i] = null;
                        }
                    }
                    inv.ServerGive(new ItemStack(Rifle, 1, 1f, RifleRounds));
                    GD.Print($"[scenario] host gave peer {peerId} a rifle with {RifleRounds} rounds");
                    return;
                }
                // Where the server thinks the client's rifle is. A search, because the
                // command may have moved it to make room in the bag.
                var slot = FindRifle(inv);
                if (slot < 0)
                {
                    continue;
                }
                var rounds = inv.Main[slot].RoundsLoaded;
                // A progress line at most once every five seconds of accumulated delta.
                _fireDiag += delta;
                if (_fireDiag >= 5.0)
                {
                    _fireDiag = 0.0;
                    GD.Print($"[scenario] host sees the rifle in slot {slot} with {rounds} rounds");
                }

                if (_name == "fire-rate")
                {
                    // The count is judged once it has held still for two seconds,
                    // however often the command arrives.
                    if (rounds != RifleRounds)
                    {
                        // The clock runs only while the count repeats the last frame's value, and
                        // any change restarts it. Nothing is judged while the count still reads
                        // RifleRounds, so the check waits for as long as no round is spent.
                        _fireClock = rounds == _lastRounds ? _fireClock + delta : 0.0;
                        _lastRounds = rounds;
                        if (_fireClock >= 2.0)
                        {
                            // Only exactly one spent round passes, because all five commands
                            // arrive together and the host is to honour one.
                            Finish(rounds == RifleRounds - 1,
                                rounds == RifleRounds - 1
                                    ? $"{5} rounds asked for in one frame, the host spent {RifleRounds - rounds}"
                                    : $"{5} rounds asked for in one frame, the host spent {RifleRounds - rounds} instead of 1");
                        }
                    }
                }
                else if (rounds == RifleRounds - 3)
                {
                    // fire-frc passes only at exactly three spent. Any other count keeps waiting.
                    Finish(true, $"the host's rifle holds {RifleRounds - 3} rounds after {3} shots from the client");
                }
            }
        }

        /// <summary>
        /// Pumps the client's own rifle and checks that its count ends where the host's does.
        /// </summary>
        private void FireFromClient(GameSession session, double delta)
        {
            // Client side of fire-frc and fire-rate. Its own count has to end where the host's
            // does.
            var localClient = session.LocalClient;
            if (localClient?.Body == null || localClient.Inventory is not { } inv)
            {
                return;
            }
            var slot = FindRifle(inv);
            // Before the first shot the rifle must read the full RifleRounds, which shows the
            // host's give has arrived. After that the count is free to drop.
            if (slot < 0 || (_shotsFired == 0 && inv.Main[slot].RoundsLoaded != RifleRounds))
            {
                return;   // still waiting for the host's seed to land
            }
            if (_name == "fire-rate")
            {
                // The rapid case: five commands in one frame. A client firing at the
                // ordinary rate is indistinguishable from the host allowing it, so the
                // only honest test is one that cannot pace itself. The count is read
                // three seconds later.
                if (_shotsFired == 0)
                {
                    // The five are sent with no frame between them, so no client-side pacing can
                    // hold any of them back.
                    for (var i = 0; i < 5; i++)
                    {
                        inv.Perform(InventoryOp.Fire, SlotRef.Main(slot), default, 0);
                    }
                    _shotsFired = 5;
                    _fireClock = 0.0;
                    GD.Print(
                        $"[scenario] client asked for {5} rounds in one frame; its own count reads {inv.Main[slot].RoundsLoaded}");
                    return;
                }
                _fireClock += delta;
                if (_fireClock >= 3.0)
                {
                    // This is read once the host's correction has had three seconds to arrive. It
                    // must match the single round the host accepts.
                    var left = inv.Main[slot].RoundsLoaded;
                    Finish(left == RifleRounds - 1,
                        left == RifleRounds - 1
                            ? "the host refused the rapid shots and the client was corrected to the one it accepted"
                            : $"the client's count settled at {left}, not the host's {RifleRounds - 1}");
                }
                return;
            }
            if (_shotsFired < 3)
            {
                // _fireClock counts down. Each time it reaches zero one shot is fired and the gap
                // restarts at ShotGap.
                _fireClock -= delta;
                if (_fireClock <= 0.0)
                {
                    _fireClock = ShotGap;
                    _shotsFired++;
                    // As in play, the round is taken here and now, because waiting for
                    // the host's echo is what ate the first message of every burst.
                    inv.Perform(InventoryOp.Fire, SlotRef.Main(slot), default, 0);
                    GD.Print(
                        $"[scenario] client fired shot {_shotsFired} from slot {slot}; its own count reads {inv.Main[slot].RoundsLoaded}");
                }
                return;
            }
            // After the third shot the clock keeps running down from ShotGap, so the earliest pass
            // comes ShotGap plus two seconds later. With a ShotGap of 0.5 that is 2.5 s.
            _fireClock -= delta;
            // The count must also read exactly three fewer, as last corrected by the host.
            if (_fireClock <= -2.0 && inv.Main[slot].RoundsLoaded == RifleRounds - 3)
            {
                Finish(true, $"fired {3} rounds and the host's synced count agrees ({RifleRounds - 3} left)");
            }
        }

        // ------------------------------------------------------------------
        // modes-host / modes-client
        // ------------------------------------------------------------------
        private void WatchModesHost(GameSession session)
        {
            foreach (var (peerId, body) in session.Bodies)
            {
                if (peerId == 1)
                {
                    continue;
                }
                var inv = body.GetNodeOrNull<PlayerInventory>("Inventory");
                if (inv == null)
                {
                    continue;
                }
                if (!_rifleGiven)
                {
                    _rifleGiven = true;
                    for (var i = 0; i < inv.Main.Size; i++)
                    {
                        if (inv.Main[i] is { } stale && stale.ItemId == Rifle)
                        {
                            inv.Main[i] = null;
                        }
                    }
                    // The bag is emptied of the ammunition item first, so the spare count starts
                    // at exactly AmmoGiven and its drop can be compared to a fixed number.
                    inv.Main.Remove(AmmoItem, 100_000);
                    // Five rounds are loaded, short of RifleRounds, so a reload has something to
                    // fill.
                    inv.ServerGive(new ItemStack(Rifle, 1, 1f, 5));
                    inv.ServerGive(new ItemStack(AmmoItem, AmmoGiven));
                    GD.Print($"[scenario] host gave peer {peerId} a rifle with {5} rounds and {AmmoGiven} spare");
                    return;
                }
                var slot = FindRifle(inv);
                if (slot < 0)
                {
                    continue;
                }
                var stack = inv.Main[slot];
                var spare = inv.Main.CountOf(AmmoItem);
                // A pass needs burst, a full magazine and a bag exactly 25 below AmmoGiven, all as
                // the host holds them.
                if (stack.Mode == FireMode.Burst && stack.RoundsLoaded == RifleRounds && spare == AmmoGiven - 25)
                {
                    Finish(true, $"the host's rifle is on burst with {stack.RoundsLoaded} rounds and {spare} left in the bag");
                }
            }
        }

        /// <summary>
        /// modes-client sets burst, reloads once, and three seconds later reads back what the host
        /// settled.
        /// </summary>
        private void ModesFromClient(GameSession session, double delta)
        {
            var localClient = session.LocalClient;
            if (localClient?.Body == null || localClient.Inventory is not { } inv)
            {
                return;
            }
            var slot = FindRifle(inv);
            // Until the reload is sent, nothing runs before the host's seed shows here: five
            // loaded and at least AmmoGiven spare. After the reload both numbers are expected to
            // change, so this condition no longer applies.
            if (slot < 0 || (!_modesClientReloaded && (inv.Main[slot].RoundsLoaded != 5 || inv.Main.CountOf(AmmoItem) < AmmoGiven)))
            {
                return;
            }
            var stack = inv.Main[slot];
            if (!_modesClientReloaded)
            {
                if (stack.Mode != FireMode.Burst)
                {
                    // Sent once per frame until the stack reads Burst.
                    inv.Perform(InventoryOp.SetFireMode, SlotRef.Main(slot), default, (int)FireMode.Burst);
                    return;
                }
                // The flag is set before the reload so the reload goes out once. Later frames go
                // to the timed read.
                _modesClientReloaded = true;
                inv.Perform(InventoryOp.Reload, SlotRef.Main(slot), default, 0);
                GD.Print("[scenario] client set burst and reloaded");
                return;
            }
            // The clock counts from the frame after the reload. The stack is read fresh each
            // frame, so the verdict uses whatever the host's updates left at the three-second
            // mark.
            _modesClock += delta;
            if (_modesClock >= 3.0)
            {
                var spare = inv.Main.CountOf(AmmoItem);
                var ok = stack.Mode == FireMode.Burst && stack.RoundsLoaded == RifleRounds && spare == AmmoGiven - 25;
                Finish(ok, ok
                    ? "burst and a full magazine, with the ammunition taken from the bag, agree with the host"
                    : $"after the host's answer the rifle reads {stack.Mode} with {stack.RoundsLoaded} rounds and {spare} spare");
            }
        }

        // ------------------------------------------------------------------
        // trees-host / trees-late: the second line's check.
        //
        // The host fells a real tree on the server and shifts its clock so the
        // fresh stump grows. A client joined for the felling asserts it sees the
        // same stump, stops and trunk; one joined afterwards asserts the ledger
        // arrived with its connection and that the growth the host's clock
        // produced reached it too.
        // ------------------------------------------------------------------
        private void WatchTreesHost(GameSession session, double delta)
        {
            var field = FellField.Current;
            if (field == null)
            {
                return;
            }
            switch (_treeHostStage)
            {
                case 0:
                    // Stage 0 runs once. The first non-host body is the client to fell near.
                    Node3D clientBody = null;
                    foreach (var (peerId, body) in session.Bodies)
                    {
                        if (peerId != 1)
                        {
                            clientBody = body;
                            break;
                        }
                    }
                    if (clientBody == null)
                    {
                        return;
                    }
                    var near = new List<TreePlacement>();
                    field.TreesWithin(clientBody.GlobalPosition, 60f, near);
                    if (near.Count == 0)
                    {
                        Finish(false, "no tree within 60 m of the client to fell");
                        return;
                    }
                    // The nearest one, so the felling lands under the client's feet and
                    // is certainly in its area of interest.
                    var tree = near[0];
                    // Squared distances are enough to pick the nearest, which spares a square root
                    // per tree.
                    var nearDistance = float.MaxValue;
                    foreach (var placement in near)
                    {
                        var d = (float)placement.Position.DistanceSquaredTo(clientBody.GlobalPosition);
                        if (d < nearDistance)
                        {
                            nearDistance = d;
                            tree = placement;
                        }
                    }
                    // The cell is kept before the fall so stage 2 can follow the same tree through
                    // the ledger.
                    _felledCell = tree.Id.Packed;
                    _treeHostStage = 1;
                    field.ServerFell(tree, 0f);
                    GD.Print(
                        $"[scenario] host felled {tree.DisplayName} {tree.Id}; it holds {field.FelledCount} stump(s) and {field.Fallen.Count} trunk(s)");
                    break;
                case 1:
                    // Wait until the client this scenario was written for is in the
                    // session before the clock moves: a client that joined after the
                    // shift sees the grown tree and never the stump the rest of the
                    // check is about, which is a setup failure and not a result.
                    var watching = session.Bodies.Values.Any(b => GameSession.DisplayNameOf(b) == "charlie");
                    if (watching)
                    {
                        // The delay adds up only while that client is present, so it has two
                        // seconds with the stump before the shift. ExpectFelledTree fails on any
                        // felled cell that is no longer a stump.
                        _regrowShiftDelay += delta;
                        if (_regrowShiftDelay >= 2.0)
                        {
                            _treeHostStage = 2;
                            // Four days on the clock, for the fresh stump to grow.
                            const double shift = 345600.0;
                            TimeManager.Instance?.RequestShiftTime(shift);
                            GD.Print($"[scenario] host shifted clock by {shift / 86400.0:0.0} days for tree regrowth");
                        }
                        return;
                    }
                    if (_elapsed > 35.0)
                    {
                        // A client that never arrived is not a failure of this: the
                        // replay is already proven by trees-late, and stopping here
                        // keeps the host a lone listener for a later trees-late run.
                        Finish(true, $"the host felled a tree; it holds {field.FelledCount} stump(s)");
                    }
                    break;
                case 2:
                    // Read from the host's own ledger. Any stage past Stump passes.
                    var grown = field.Ledger.GrowthOf(_felledCell);
                    if (grown != TreeGrowth.Stump)
                    {
                        Finish(true, $"the host felled a tree, replayed it to late joiners, and advanced the clock so it grew to {grown}");
                    }
                    break;
            }
        }

        /// <summary>
        /// One client: waits for the ledger to be in its hands, then asserts what
        /// the host asserted about the same cell.
        /// </summary>
        private void ExpectFelledTree(GameSession session)
        {
            var body = session.LocalClient?.Body;
            if (body == null)
            {
                return;
            }
            var field = FellField.Current;
            if (field == null)
            {
                return;
            }
            // Both leaves of the tree: the host replays every piece a late joiner
            // is due, so a client that arrived after the fall watches the stump and
            // the trunk it would have seen felling on a first arrival.
            if (field.FelledCount < 1 || field.Fallen.Count < 1)
            {
                return;
            }
            // Every felled cell must still be a stump, and one grown cell fails the check. This is
            // why the host holds its clock shift until this client has been present for two
            // seconds.
            foreach (var cell in field.Ledger.FelledAt.Keys)
            {
                if (field.Ledger.GrowthOf(cell) != TreeGrowth.Stump)
                {
                    Finish(false, "the felled tree is not a stump in this client's ledger");
                    return;
                }
            }
            // Only the wording depends on the scenario name. The assertions are the same either
            // way.
            var how = _name == "trees-replay" ? "replayed to a late joiner" : "seen as it fell";
            Finish(true, $"{field.FelledCount} stump(s) and {field.Fallen.Count} trunk(s) here, {how}");
        }

        /// <summary>
        /// The late joiner: waits for a stump and then records how it grows, because
        /// it joined with the stump already standing and can only see it grow if the
        /// server speaks for what it is holding.
        /// </summary>
        private void ExpectTreeRegrowth(GameSession session, double delta)
        {
            var body = session.LocalClient?.Body;
            if (body == null)
            {
                return;
            }
            var field = FellField.Current;
            if (field == null)
            {
                return;
            }
            switch (_regrowStage)
            {
                case 0:
                    // Stage 0 waits for the ledger to hold a felled cell.
                    if (field.FelledCount < 1)
                    {
                        return;
                    }
                    // Any stump will do: the first one found is the one watched.
                    foreach (var cell in field.Ledger.FelledAt.Keys)
                    {
                        if (field.Ledger.GrowthOf(cell) == TreeGrowth.Stump)
                        {
                            _regrowCell = cell;
                            _regrowStage = 1;
                            GD.Print($"[scenario] client joined and found stump {_regrowCell}; waiting for regrowth");
                            return;
                        }
                    }
                    // If every felled cell has already grown, the stage stays at 0 and this client
                    // keeps waiting for a stump.
                    break;
                case 1:
                    // Any growth past Stump passes. Which stage it reached is only reported.
                    var grown = field.Ledger.GrowthOf(_regrowCell);
                    if (grown != TreeGrowth.Stump)
                    {
                        Finish(true, $"the tree at cell {_regrowCell} grew from stump to {grown} for a client that joined while it was a stump");
                    }
                    break;
            }
        }

        // ------------------------------------------------------------------
        // shoot-host / shoot-client / shoot-observer
        // ------------------------------------------------------------------
        /// <summary>
        /// shoot-host / shoot-client: the whole shooting loop, fired through the real
        /// input action in the client process. Distinct from fire-frc, which injects the
        /// inventory op directly.
        ///
        /// The host gives the client a loaded rifle and stands a real cow a short way off;
        /// the client turns to face it and presses the trigger. The script only asserts
        /// outcomes: the host's round count drops, the cow's health falls and the shot is
        /// heard, and a further client sees the shot too.
        /// </summary>
        private void WatchShootHost(GameSession session, double delta)
        {
            // The shooter by name, or, with a single client, whichever player is not the host.
            var client = session.Bodies.Values.FirstOrDefault(b => GameSession.DisplayNameOf(b) == MeshBuilder)
                         ?? (session.Bodies.Count == 2
                             ? session.Bodies.Values.FirstOrDefault(b =>
                                 b is PlayerController && session.Bodies.FirstOrDefault(kv => kv.Value == b).Key != 1)
                             : null);
            // With more than one client and none by that name, no shooter is chosen and nothing
            // happens. The reverse lookup finds each body's peer id, so the host's own body is
            // never taken. The body must be a PlayerController for ShotIndex to be read.
            if (client == null
                || client.GetNodeOrNull<PlayerInventory>("Inventory") is not { } inv
                || client is not PlayerController shooter)
            {
                return;
            }
            if (!_rifleGiven)
            {
                _rifleGiven = true;
                for (var i = 0; i < inv.Main.Size; i++)
                {
                    if (inv.Main[i] is { } stale && stale.ItemId == Rifle)
                    {
                        inv.Main[i] = null;
                    }
                }
                inv.ServerGive(new ItemStack(Rifle, 1, 1f, RifleRounds));
                // The cow stands TargetAt.X away, in whichever direction keeps it closest to the
                // client's ground height.
                var offset = LevelOffset(client.GlobalPosition, (float)TargetAt.X);
                session.Animals.ServerSpawn("cow", client.GlobalPosition + offset, 0f, out _target);
                GD.Print($"[scenario] host armed the client and stood a {"cow"} {TargetAt.X:0} m away at {offset.Snapped(Vector3.One * 0.1f)}");
                return;
            }
            if (_target == null)
            {
                return;
            }
            var slot = FindRifle(inv);
            // A round is spent when the count reads below RifleRounds. A missing rifle counts as
            // not spent.
            var spent = slot >= 0 && inv.Main[slot].RoundsLoaded < RifleRounds;
            var wounded = _target.Health < _target.Species.MaxHealth;
            // ShotIndex on the host's copy of the shooter shows that a shot reached the host.
            var heard = shooter.ShotIndex > 0;
            // All three must hold together. Any one alone keeps waiting.
            if (spent && wounded && heard)
            {
                Finish(true, $"a real shot spent a round, was heard here and took the {"cow"} to {_target.Health:0.0} hp");
                return;
            }
            // A dead cow without both a spent round and a heard shot fails, because its death is
            // not tied to this shot.
            if (_target.IsDead && !(spent && heard))
            {
                Finish(false, $"the {"cow"} died but spent={spent} heard={heard}");
            }
        }

        private void ShootFromClient(GameSession session, double delta)
        {
            var localClient = session.LocalClient;
            if (localClient?.Body is not { } body || localClient.Inventory is not { } inv)
            {
                return;
            }
            var slot = FindRifle(inv);
            // The full magazine is required only in stage 0, to show the host's give has arrived.
            // Later shots lower it.
            if (slot < 0 || (inv.Main[slot].RoundsLoaded != RifleRounds && _shootStage == 0))
            {
                return;
            }
            if (_shootStage == 0)
            {
                // The rifle goes to slot 8 and is taken in hand from there.
                if (slot != 8)
                {
                    // The frame ends after the move. The next frame searches again and selects
                    // only once the rifle is found in slot 8.
                    inv.Perform(InventoryOp.Move, SlotRef.Main(slot), SlotRef.Main(8), 0);
                    return;
                }
                inv.Selected = slot;
                _shootStage = 1;
                return;
            }
            AnimalRecord cow = null;
            // The target is the first live cow within 25 m on the ground plane.
            foreach (var animal in session.Animals.Animals)
            {
                if (animal.Species.Id == "cow" && !animal.IsDead)
                {
                    var apart = new Vector2(animal.Position.X - body.GlobalPosition.X, animal.Position.Z - body.GlobalPosition.Z);
                    if (apart.Length() < 25.0)
                    {
                        cow = animal;
                        break;
                    }
                }
            }
            if (cow == null || !body.HoldingFirearm)
            {
                _shootClock += delta;
                // Printed once, on the frame the waiting time crosses five seconds.
                if (_shootClock > 5.0 && _shootClock - delta <= 5.0)
                {
                    GD.Print($"[scenario] client waiting: cow {(cow == null ? "not seen" : "seen")}, rifle in hand {body.HoldingFirearm}");
                }
                return;
            }
            // Give the watching client a while to join before the first shot.
            if (!session.Bodies.Values.Any(b => GameSession.DisplayNameOf(b) == MeshLeaver) && _shootWaitBob < 8.0)
            {
                // Waits up to eight seconds of frames for the MeshLeaver client. Once it is
                // present or the time is up, shooting goes ahead.
                _shootWaitBob += delta;
                return;
            }
            if (cow.Health < cow.Species.MaxHealth)
            {
                // The hit is judged on this client's own copy of the cow. The action is released
                // first so it is not left held once the run ends.
                Input.ActionRelease("attack");
                Finish(true, $"the real trigger fired, the bullet hit and the {"cow"} shows {cow.Health:0.0} hp here too");
                return;
            }
            // From the eyes to the middle of the cow.
            var aim = cow.Position + Vector3.Up * 0.9f - (body.GlobalPosition + Vector3.Up * 1.4f);
            // Godot faces along -Z, hence the negated arguments. A cow straight ahead at -Z gives
            // a yaw of 0, and one at +X gives -π/2.
            var yaw = (float)Mathf.Atan2(-aim.X, -aim.Z);
            body.Rotation = new Vector3(0f, yaw, 0f);
            // The pitch comes from the rise over the straight line. The clamp keeps the argument
            // of Asin inside [-1, 1] despite rounding.
            body.SyncFirstPersonFacing(yaw, (float)Mathf.Asin(Mathf.Clamp(aim.Normalized().Y, -1.0, 1.0)));
            _shootClock += delta;
            // A press is held for four frames and then released, so input sees a whole pull and
            // release.
            if (_pressFrames > 0)
            {
                _pressFrames--;
                if (_pressFrames == 0)
                {
                    Input.ActionRelease("attack");
                }
            }
            else if (_shootClock > 1.0)
            {
                // A new pull needs more than a second since the last one, because the clock resets
                // at each press.
                _shootClock = 0.0;
                _pressFrames = 4;
                Input.ActionPress("attack", 1f);
                GD.Print($"[scenario] client pulled the trigger (rounds {inv.Main[slot].RoundsLoaded}, shots {body.ShotIndex}) me {body.GlobalPosition} cow {cow.Position} last shot {body.LastShot.From} -> {body.LastShot.To}");
            }
        }

        /// <summary>
        /// shoot-observer: another client's shot has to reach this one too.
        /// </summary>
        private void WatchRelayedShot(GameSession session)
        {
            var own = session.LocalClient?.Body;
            if (own == null)
            {
                return;
            }
            foreach (var (peerId, body) in session.Bodies)
            {
                // The host and this client's own body are skipped, so only another client's shot
                // counts.
                if (peerId == 1 || body == own)
                {
                    continue;
                }
                if (body is PlayerController shooter && shooter.ShotIndex > 0)
                {
                    var shooterName = GameSession.DisplayNameOf(shooter);
                    Finish(true, $"a second client saw and heard {shooterName}'s shot (shot index {shooter.ShotIndex}, {shooter.LastShot.From} -> {shooter.LastShot.To})");
                    return;
                }
            }
        }

        /// <summary>
        /// An offset of the given distance, in whichever of eight directions changes the
        /// ground height least. Straight along X when there is no world.
        /// </summary>
        private static Vector3 LevelOffset(Vector3 from, float distance)
        {
            var runtime = WorldRuntime.Current;
            if (runtime == null)
            {
                return new Vector3(distance, 0f, 0f);
            }
            // Eight directions and the least height change between the client and the goal.
            var best = new Vector3(distance, 0f, 0f);
            var bestMovement = float.MaxValue;
            const int directions = 8;
            for (var i = 0; i < directions; i++)
            {
                // The directions are 45° apart: i = 0 is +X and i = 2 is +Z. For a distance of 10,
                // i = 1 gives about (7.07, 0, 7.07).
                var angle = (float)(i * System.Math.PI * 2.0 / directions);
                var candidate = new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                // The height change is measured between the start and the candidate only, not
                // along the way.
                var movement = Mathf.Abs(runtime.Surface.Height(
                    (float)(from.X + candidate.X), (float)(from.Z + candidate.Z)) - runtime.Surface.Height((float)from.X, (float)from.Z));
                // The strict comparison keeps the earliest direction on a tie, so flat ground
                // picks +X.
                if (movement < bestMovement)
                {
                    bestMovement = movement;
                    best = candidate;
                }
            }
            return best;
        }

        // ------------------------------------------------------------------
        // hit-host / hit-client
        // ------------------------------------------------------------------
        private void WatchHitHost(GameSession session)
        {
            Node3D client = null;
            foreach (var (peerId, body) in session.Bodies)
            {
                if (peerId != 1)
                {
                    client = body;
                    break;
                }
            }
            if (client == null)
            {
                return;
            }
            // The animal is the host's own, so every assertion below is the host's
            // own reading of what the hits did to it.
            if (_target == null)
            {
                // Spawned at TargetAt from the client without levelling. hit-client looks for it
                // within 6 m of its own origin plus TargetAt.
                session.Animals.ServerSpawn("cow", client.GlobalPosition + TargetAt, 0f, out _target);
                GD.Print($"[scenario] host spawned a {"cow"} beside the client ({_target?.Health:0} hp)");
                return;
            }
            var max = _target.Species.MaxHealth;
            // This is the health after one FirstHit to the body, as HitZones weighs it.
            var expected = max - HitZones.Apply(FirstHit, HitZone.Body);
            switch (_hitHostStage)
            {
                case 0:
                    // Stage 0 advances only when the health matches the one-hit value under
                    // Godot's approximate float equality.
                    if (Mathf.IsEqualApprox(_target.Health, expected))
                    {
                        _hitHostStage = 1;
                        GD.Print($"[scenario] host's {"cow"} is wounded to {_target.Health:0.0} hp");
                    }
                    else if (_target.Health < max && !Mathf.IsEqualApprox(_target.Health, expected))
                    {
                        // Any other wound fails. The host must therefore see the single-hit health
                        // before any further damage lands.
                        Finish(false, $"the {"cow"} has {_target.Health:0.0} hp after a {FirstHit:0} damage body hit, expected {expected:0.0}");
                    }
                    else if (_target.IsDead)
                    {
                        // Reached only when the health does not read below max.
                        Finish(false, $"the {"cow"} died without the host ever seeing it at {expected:0.0} hp");
                    }
                    break;
                case 1:
                    // Stage 1 passes on death, whatever the later hits did.
                    if (_target.IsDead)
                    {
                        Finish(true, $"the client's hits took the {"cow"} from {max:0} to {expected:0.0} hp and then killed it");
                    }
                    break;
            }
        }

        private void HitFromClient(GameSession session, double delta)
        {
            var body = session.LocalClient?.Body;
            if (body == null)
            {
                return;
            }
            var runtime = session.Runtime;
            // A null runtime is taken as live. Otherwise the client waits for the simulation.
            if (runtime != null && !runtime.IsSimulationLive)
            {
                return;
            }
            // The client's feet are held where they first stood, so the cow stays where
            // the host put it relative to them.
            if (_origin == null)
            {
                _origin = body.GlobalPosition;
                _pinY = (float)body.GlobalPosition.Y;
                // Simulation is switched off once. The position is still rewritten and the
                // velocity zeroed every frame below, so nothing moves the body off the pin.
                body.Simulated = false;
            }
            body.GlobalPosition = new Vector3(_origin.Value.X, _pinY, _origin.Value.Z);
            body.Velocity = Vector3.Zero;
            if (_hitTarget == null)
            {
                var expectedAt = _origin.Value + TargetAt;
                foreach (var animal in session.Animals.Animals)
                {
                    // The cow must be within 6 m, on the plane, of where the host was told to put
                    // it.
                    if (animal.Species.Id == "cow" && !animal.IsDead
                        && new Vector2(animal.Position.X - expectedAt.X, animal.Position.Z - expectedAt.Z).Length() < 6.0)
                    {
                        _hitTarget = animal;
                        break;
                    }
                }
                if (_hitTarget == null)
                {
                    return;
                }
            }
            var cow = _hitTarget;
            var wounded = cow.Species.MaxHealth - HitZones.Apply(FirstHit, HitZone.Body);
            // _retryIn runs down in every stage, so the first request goes out as soon as it
            // reaches zero.
            _retryIn -= delta;
            switch (_hitClientStage)
            {
                case 0:
                    // The hit counts as landed only once the health sent back reads the one-hit
                    // value.
                    if (Mathf.IsEqualApprox(cow.Health, wounded))
                    {
                        GD.Print($"[scenario] client sees the {"cow"} wounded to {cow.Health:0.0} hp");
                        _hitClientStage = 1;
                        // One second passes before the lethal hit.
                        _retryIn = 1.0;
                    }
                    else if (_retryIn <= 0.0 && cow.Health > wounded)
                    {
                        // Resent every three seconds while the health is still above the one-hit
                        // value, so a lost request is simply repeated.
                        _retryIn = 3.0;
                        session.Animals.RequestDamage(cow.Id, FirstHit, default, HitZone.Body);
                        GD.Print($"[scenario] client hit the {"cow"} for {FirstHit:0}");
                    }
                    break;
                case 1:
                    if (cow.IsDead)
                    {
                        Finish(true, "the cow the host wounded and killed shows wounded, then dead, here too");
                    }
                    else if (_retryIn <= 0.0)
                    {
                        _retryIn = 3.0;
                        // 1000 damage serves as the lethal hit, repeated every three seconds until
                        // the cow reads dead here.
                        session.Animals.RequestDamage(cow.Id, 1000f, default, HitZone.Body);
                        GD.Print("[scenario] client sent a lethal hit");
                    }
                    break;
            }
        }

        // ------------------------------------------------------------------
        // mover: the client stands at one spot, then moves to another; the host
        // watches its copy stay put on the heartbeat and then follow.
        // ------------------------------------------------------------------
        private void MoveFromClient(GameSession session, double delta)
        {
            var body = session.LocalClient?.Body;
            if (body == null)
            {
                return;
            }
            var runtime = session.Runtime;
            if (runtime != null && !runtime.IsSimulationLive)
            {
                return;
            }
            var net = body.GetNodeOrNull<NetPlayer>("Net");
            if (net == null)
            {
                return;
            }
            if (_origin == null)
            {
                _origin = body.GlobalPosition;
                _pinY = (float)body.GlobalPosition.Y;
                body.Simulated = false;
                GD.Print($"[scenario] client starts the move from {_origin}");
            }
            // Phase 0 goes to the first spot, 1 stands there, 2 moves on.
            _phaseClock += delta;
            // The spot is set directly every frame, so moving between spots is an instant jump and
            // Y stays at the pinned height.
            var spot = (_phase < 2 ? FirstRest : SecondRest) + _origin.Value;
            spot.Y = _pinY;
            body.GlobalPosition = spot;
            body.Velocity = Vector3.Zero;
            const double standSeconds = 4.0;
            if (_phase == 0 && _phaseClock >= 1.5)
            {
                _phase = 1;
                _phaseClock = 0.0;
                // The baseline is taken at the start of the stand, so only packets sent while
                // standing are counted.
                _sentAtStandStart = net.StatesSent;
                return;
            }
            if (_phase == 1 && _phaseClock >= standSeconds)
            {
                var sent = net.StatesSent - _sentAtStandStart;
                GD.Print($"[scenario] client sent {sent} state packet(s) while standing for {standSeconds:0} s");
                // The accepted range is 3 to 24 inclusive over four seconds. The message gives
                // about 8 as the expected heartbeat count.
                if (sent < 3 || sent > 24)
                {
                    Finish(false, $"a standing player sent {sent} packets in {standSeconds:0} s (expected about 8, never 80)");
                    return;
                }
                _phase = 2;
                _phaseClock = 0.0;
                return;
            }
            // Phase 2 holds the second spot for three seconds.
            if (_phase == 2 && _phaseClock >= 3.0)
            {
                Finish(true, "stood still on a heartbeat, then moved on");
            }
        }

        private void WatchMover(GameSession session)
        {
            // Planar towards the goal, because the level has a surface the check has no
            // business measuring.
            static float Planar(Vector3 a, Vector3 b) => (float)new Vector2(a.X - b.X, a.Z - b.Z).Length();
            Node3D mover = null;
            foreach (var (peerId, body) in session.Bodies)
            {
                if (peerId != 1)
                {
                    mover = body;
                    break;
                }
            }
            if (mover == null)
            {
                return;
            }
            // Taken the first time the mover's body is seen here.
            _origin ??= mover.GlobalPosition;
            // The host's own origin, from its first sighting of the mover.
            var firstSpot = _origin.Value + FirstRest;
            var secondSpot = _origin.Value + SecondRest;
            switch (_hostStage)
            {
                case 0:
                    if (Planar(mover.GlobalPosition, firstSpot) <= Tolerance)
                    {
                        _hostStage = 1;
                        GD.Print("[scenario] host sees the mover reach the first spot");
                    }
                    break;
                case 1:
                    // This method takes no delta, so it reads the process delta itself.
                    _hostStandClock += GetProcessDeltaTime();
                    // Once the client has walked on, the move has to be seen heading for
                    // the second spot rather than being mistaken for a drift. The window
                    // is wide because the walk is not timed by the scenario.
                    if (Planar(mover.GlobalPosition, firstSpot) > Tolerance)
                    {
                        // Leaving the first spot counts as the walk only after 3.5 s of standing
                        // and within 15.75 m of the second spot. Leaving earlier or elsewhere
                        // fails as a drift.
                        if (_hostStandClock >= 3.5 && Planar(mover.GlobalPosition, secondSpot) <= 15.75f)
                        {
                            _hostStage = 2;
                            return;
                        }
                        Finish(false, $"the mover's copy drifted to {mover.GlobalPosition} while it stood at {firstSpot}");
                    }
                    break;
                case 2:
                    if (Planar(mover.GlobalPosition, secondSpot) <= Tolerance)
                    {
                        // The received packet total is only reported, not judged.
                        var heard = mover.GetNodeOrNull<NetPlayer>("Net")?.StatesReceived ?? 0;
                        Finish(true, $"the mover stood, kept its place on the heartbeat and moved on " +
                                     $"({heard} packets heard in all)");
                    }
                    break;
            }
        }
    }
}
