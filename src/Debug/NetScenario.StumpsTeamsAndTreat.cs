using System;
using System.Linq;

using Godot;

using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Foliage;

using Environment = Godot.Environment;

namespace Zalteno.Core.Debug;

public sealed partial class NetScenario : Node
{
    private void WatchStumpsHost(GameSession session, double delta)
    {
        if (session.Host == null || WorldRuntime.Current == null) return;
        var shooter = Named(session, MeshBuilder);
        if (shooter == null || Named(session, MeshLeaver) == null) return;

        var inventory = shooter.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
        if (inventory == null) return;

        // Arming runs once and returns, so the rifle just given is only looked for from the next
        // call on.
        if (!_stumpArmed)
        {
            _stumpArmed = true;
            // Drop any rifle already in the main row so the fresh one is the
            // only one alice holds.
            for (int i = 0; i < inventory.Main.Size; i++)
            {
                var stack = inventory.Main[i];
                if (stack != null && stack.ItemId == Rifle) inventory.Main[i] = null;
            }
            inventory.ServerGive(new ItemStack(Rifle, 1, 1f, RifleRounds, FireMode.Single));
            GD.Print($"[scenario] host armed alice with a rifle and {RifleRounds} rounds");
            return;
        }

        // _stumpId is read only after PickStump succeeds.
        if (PickStump(WorldRuntime.Current, "host") && BushCuts.IsCut(_stumpId))
            Finish(true, $"host recorded dead wood {_stumpId} broken by rounds");
    }

    private void StumpsShooter(GameSession session, double delta)
    {
        var shooter = session.LocalClient?.Body;
        var inventory = session.LocalClient?.Inventory;
        if (shooter == null || inventory == null || WorldRuntime.Current == null) return;
        if (!PickStump(WorldRuntime.Current, MeshBuilder)) return;

        int slot = FindRifle(inventory);
        if (slot < 0)
        {
            _stumpLog += delta;
            if (_stumpLog >= 1) { _stumpLog = 0; GD.Print("[scenario] alice waiting for the rifle..."); }
            return;
        }

        // Move the rifle into slot eight and select it before firing.
        if (_stumpStage == 0)
        {
            PlayerController.TraceShots = true;
            // The move may take more than one call to land. FindRifle is asked again each call,
            // and the rifle is selected only once it reports slot eight.
            if (slot != 8)
                inventory.Perform(InventoryOp.Move, SlotRef.Main(slot), SlotRef.Main(8));
            else
            {
                inventory.Selected = slot;
                _stumpStage = 1;
            }
            return;
        }
        // Selecting the slot does not mean the body holds the rifle yet.
        if (!shooter.HoldingFirearm) return;

        if (BushCuts.IsCut(_stumpId))
        {
            // Inputs are released before finishing so no action stays pressed.
            Input.ActionRelease("attack");
            Input.ActionRelease("aim");
            Finish(true, $"alice broke dead wood {_stumpId} with {shooter.ShotIndex} real rounds");
            return;
        }
        var held = inventory.Main[slot];
        // A null stack is not treated as empty, so firing carries on.
        if (held != null && held.RoundsLoaded <= 0)
        {
            // Release first so the trigger is not left held once the rifle is empty.
            Input.ActionRelease("attack");
            Finish(false, $"alice spent all {RifleRounds} rounds and dead wood {_stumpId} still stands");
            return;
        }

        // Hold position, look at the stump, fire.
        var stand = _stumpStand;
        // The body snaps back only after drifting more than 0.3. Zeroing Velocity stops carried
        // motion from pushing it off again.
        if (shooter.GlobalPosition.DistanceTo(stand) > 0.3f)
        {
            shooter.GlobalPosition = stand;
            shooter.Velocity = Vector3.Zero;
        }
        // The aim line starts 1.4 above the feet position, the same point the camera is placed at.
        var eyeAt = shooter.GlobalPosition + Vector3.Up * 1.4f;
        var aimAt = _stumpPos + Vector3.Up * _stumpAimHeight;
        var toward = (aimAt - eyeAt).Normalized();
        // Godot faces -Z, so yaw 0 looks along -Z. A target along +X gives Atan2(-1, -0) = -π/2, a
        // quarter turn to the right.
        float yaw = (float)Mathf.Atan2(-toward.X, -toward.Z);
        // The clamp keeps Asin inside its domain. A component drifting just past ±1 after
        // normalizing would otherwise give NaN.
        float pitch = (float)Mathf.Asin(Mathf.Clamp(toward.Y, -1f, 1f));
        shooter.Rotation = new Vector3(0, yaw, 0);
        shooter.SyncFirstPersonFacing(yaw, pitch);

        if (_stumpCam == null)
        {
            var existing = session.GetTree().Root.FindChild("PlayerCamera", true, false)
                as ThirdPersonCamera;
            _stumpCam = existing?.Camera ?? new Camera3D { Name = "AliceStumpCamera", Far = 1000, Fov = 60 };
            // A camera taken from the player rig already has a parent. Only the newly made one is
            // added, since a node cannot have two parents.
            if (_stumpCam.GetParent() == null) session.AddChild(_stumpCam);
        }
        _stumpCam.GlobalPosition = eyeAt;
        _stumpCam.LookAt(aimAt);
        // This is done each call so the view stays on the aim line.
        _stumpCam.MakeCurrent();

        _stumpClock += delta;
        // Each press is held for three calls and then released. The next press waits until 0.35 s
        // have passed since the last one, so every shot is a separate press.
        if (_stumpPress > 0)
        {
            if (--_stumpPress == 0) Input.ActionRelease("attack");
        }
        else if (_stumpClock > 0.35)
        {
            _stumpClock = 0;
            _stumpPress = 3;
            Input.ActionPress("attack");
            GD.Print($"[scenario] alice fires at dead wood {_stumpId} (shots {shooter.ShotIndex}, rounds {inventory.Main[slot]?.RoundsLoaded})");
        }
    }

    private void StumpsWatch(GameSession session, double delta)
    {
        var witness = session.LocalClient?.Body;
        var world = WorldRuntime.Current;
        if (witness == null || world == null) return;
        if (!PickStump(world, MeshLeaver)) return;

        if (BushCuts.IsCut(_stumpId))
            Finish(true, $"bob saw dead wood {_stumpId} broken and gone");
    }

    // ------------------------------------------------------------------ //
    // Teams (host-authoritative): the host places everyone on a team.     //
    // ------------------------------------------------------------------ //

    /// <summary>The session's peer id for the player named
    /// <paramref name="name"/>, whether it is the local player or a visible
    /// body.</summary>
    private static long PeerOf(GameSession session, string name)
    {
        // A peer id of 0 means unknown here. Callers wait while any peer they need is still 0.
        if (session.LocalDisplayName() == name && NetworkService.Instance.LocalPeerId != 0)
            return NetworkService.Instance.LocalPeerId;
        foreach (var (peerId, body) in session.Bodies)
            if (GameSession.DisplayNameOf(body) == name) return peerId;
        return 0;
    }

    /// <summary>The host's own job: once alice, bob, and carol are all
    /// assigned to a nonzero team, note it. Does not require them to be on
    /// distinct teams from each other.</summary>
    private void WatchTeamsHost(GameSession session)
    {
        if (session.Host == null) return;
        var alice = session.Host.Players.FirstOrDefault(p => p.DisplayName == MeshBuilder);
        var bob = session.Host.Players.FirstOrDefault(p => p.DisplayName == MeshLeaver);
        var carol = session.Host.Players.FirstOrDefault(p => p.DisplayName == "carol");
        if (alice == null || bob == null || carol == null) return;
        // Team 0 counts as not yet placed.
        if (alice.Team == 0 || bob.Team == 0 || carol.Team == 0) return;

        // The flag makes Finish run once, even though this is called on every tick.
        if (!_teamsHostPassed)
        {
            _teamsHostPassed = true;
            Finish(true, $"host placed players on teams: alice=team {alice.Team}, bob=team {bob.Team}, carol=team {carol.Team}");
        }
    }

    /// <summary>Alice: once alice, bob, and carol are all on teams and at
    /// least one listener shares her team while another does not, send one
    /// team line, one ordinary chat line and a map ping, then pass when her
    /// own team line comes back.</summary>
    private void TeamsSpeaker(GameSession session, double delta)
    {
        // The handler is hooked only once. Without the flag it would be added every call and fire
        // several times per message.
        if (!_teamsSpeakerHooked)
        {
            _teamsSpeakerHooked = true;
            session.TeamChatReceived += OnSpeakerTeamChat;
        }

        // This is checked before _teamsSpeakerSent, so the pass is reported on a later call once
        // the echo arrives.
        if (_teamsSpeakerHeardBack) { Finish(true, "alice heard her own team line back"); return; }
        if (_teamsSpeakerSent) return;

        long alicePeer = PeerOf(session, MeshBuilder);
        long bobPeer = PeerOf(session, MeshLeaver);
        long carolPeer = PeerOf(session, "carol");
        if (alicePeer == 0 || bobPeer == 0 || carolPeer == 0) return;
        int alicePeerTeam = session.Teams.TeamOf(alicePeer);
        int bobTeam = session.Teams.TeamOf(bobPeer);
        int carolTeam = session.Teams.TeamOf(carolPeer);
        if (alicePeerTeam == 0 || bobTeam == 0 || carolTeam == 0) return;

        // Wait until at least one listener shares alice's team and at least
        // one does not, then let that state hold for a second so the log
        // records the placed teams.
        bool sharedTeam = bobTeam == alicePeerTeam || carolTeam == alicePeerTeam;
        bool differingTeams = bobTeam != alicePeerTeam || carolTeam != alicePeerTeam;
        // With two listeners, both flags hold only when exactly one listener matches alice. For
        // alice 1, bob 1, carol 2 both are true. For alice 1, bob 2, carol 2 this waits, which is
        // the state where carol asks to join team 1.
        if (!sharedTeam || !differingTeams) return;
        // Only calls where the split holds add to this. Nothing resets it if the split later
        // breaks.
        _teamsSpeakerSettle += delta;
        if (_teamsSpeakerSettle < 1.0) return;
        // The flag is set before sending, so the three messages go out only once.
        _teamsSpeakerSent = true;

        GD.Print($"[scenario] alice: all players placed on teams — alice=team {alicePeerTeam}, bob=team {bobTeam}, carol=team {carolTeam}");

        // A real team-message line must be recognised by the public parser.
        if (!GameSession.IsTeamLine("/t hello team", out var teamText))
        { Finish(false, "GameSession.IsTeamLine failed to parse /t hello team"); return; }
        // The listeners and OnSpeakerTeamChat expect the parsed text to be exactly "hello team".
        session.SendTeamChat(teamText);
        // A plain sentence goes out as ordinary chat.
        session.SendChat("hello all");

        var alicePos = session.LocalClient?.Body?.GlobalPosition ?? Vector3.Zero;
        // The ping uses the ground plane (X, Z). Alice at (10, 0, 5) pings (12, 7). With no body
        // the fallback is (2, 2).
        var pingAt = new Vector2(alicePos.X + 2, alicePos.Z + 2);
        PingField.Current?.Request(pingAt);

        GD.Print($"[scenario] alice sent team chat '/t hello team', ordinary chat 'hello all', and placed ping at {pingAt}");
    }

    private void OnSpeakerTeamChat(string from, string text, int team)
    {
        GD.Print($"[scenario] alice received team chat from {from}: {text} (team {team})");
        // Both the sender name and the parsed text must match.
        if (from == MeshBuilder && text == "hello team") _teamsSpeakerHeardBack = true;
    }

    /// <summary>Bob and carol: once alice is on a known team, carol requests
    /// a switch onto alice's team. A listener on alice's team must receive
    /// her team chat, ping and ordinary chat; a listener on another team must
    /// receive the ordinary chat but neither of the others.</summary>
    private void TeamsListener(GameSession session, double delta)
    {
        string who = session.LocalDisplayName();

        if (!_teamsListenerHooked)
        {
            _teamsListenerHooked = true;
            // Anything from alice, whether chat, team chat or a ping, starts the eight-second
            // recording window.
            session.TeamChatReceived += (from, text, team) =>
            {
                GD.Print($"[scenario] {who} received team chat from {from}: {text} (team {team})");
                if (from == MeshBuilder)
                {
                    _receivedTeamChat = true; _receivedTeamChatText = text;
                    _receivedTeamChatTeam = team; _recordingStarted = true;
                }
            };
            session.ChatReceived += (from, text) =>
            {
                GD.Print($"[scenario] {who} received chat from {from}: {text}");
                if (from == MeshBuilder) { _receivedChat = true; _receivedChatText = text; _recordingStarted = true; }
            };
        }

        long alicePeer = PeerOf(session, MeshBuilder);
        if (alicePeer != 0)
        {
            // The last nonzero teams are cached, so a later TeamOf of 0 still leaves a team for
            // the verdict.
            _listenerAlicePeer = alicePeer;
            int t = session.Teams.TeamOf(alicePeer);
            if (t > 0) _listenerAliceTeam = t;
        }
        long myPeer = NetworkService.Instance.LocalPeerId;
        if (myPeer != 0)
        {
            int t = session.Teams.TeamOf(myPeer);
            if (t > 0) _listenerMyTeam = t;
        }

        // Carol's job: once she can see alice is on some team, request that
        // team via the sanctioned RequestTeam method end to end.
        if (who == "carol" && !_switchedTeam && _listenerAlicePeer != 0)
        {
            int aliceTeam = session.Teams.TeamOf(_listenerAlicePeer);
            int myTeam = myPeer != 0 ? session.Teams.TeamOf(myPeer) : 0;
            long bobPeer = PeerOf(session, MeshLeaver);
            int bobTeam = bobPeer != 0 ? session.Teams.TeamOf(bobPeer) : 0;
            // Only request the switch once carol shares a team with bob that
            // differs from alice's, so the test genuinely exercises carol
            // changing teams away from bob.
            if (aliceTeam > 0 && myTeam > 0 && bobTeam > 0 && myTeam != aliceTeam && bobTeam == myTeam)
            {
                // This runs only when carol and bob share a team other than alice's, as in alice
                // 1, bob 2, carol 2. Setting the flag first means the request is sent once.
                _switchedTeam = true;
                session.Teams.RequestTeam(aliceTeam);
                GD.Print($"[scenario] carol requested switch to alice's team (team {aliceTeam}) via RequestTeam");
            }
        }

        var field = PingField.Current;
        if (field != null)
            foreach (var ping in field.Live)
                if (ping.Owner == MeshBuilder)
                {
                    // Any live ping owned by alice counts, however many ticks it stays live.
                    if (!_pingLogged) { _pingLogged = true; GD.Print($"[scenario] {who} observed ping from {ping.Owner} at {ping.At}"); }
                    _receivedPing = true; _recordingStarted = true;
                }

        // The window gives late or blocked packets eight seconds to show up before judging. It
        // only starts once something from alice has arrived.
        if (!_recordingStarted) return;
        _recordTimer += delta;
        if (_recordTimer < 8.0) return;

        // bob (or whichever listener) observes the final team relationship.
        int listenerAliceTeam = _listenerAlicePeer != 0 ? session.Teams.TeamOf(_listenerAlicePeer) : 0;
        // Teams are read at the end, after carol's switch, with the cached value used when the
        // live one is 0.
        if (listenerAliceTeam == 0) listenerAliceTeam = _listenerAliceTeam;
        int listenerMyTeam = myPeer != 0 ? session.Teams.TeamOf(myPeer) : 0;
        if (listenerMyTeam == 0) listenerMyTeam = _listenerMyTeam;
        if (listenerAliceTeam == 0 || listenerMyTeam == 0)
        { Finish(false, $"{who} could not determine teams: myTeam={listenerMyTeam}, aliceTeam={listenerAliceTeam}"); return; }

        // A listener on alice's final team must have all three messages. One on another team must
        // have only the ordinary chat.
        if (listenerMyTeam == listenerAliceTeam)
        {
            // Teammate: team message, ping and ordinary chat must all be received.
            bool teamChatOk = _receivedTeamChat && _receivedTeamChatText == "hello team";
            bool pingOk = _receivedPing;
            bool chatOk = _receivedChat && _receivedChatText == "hello all";
            if (teamChatOk && pingOk && chatOk)
                Finish(true, $"{who} (team {listenerMyTeam}) is teammate of alice (team {listenerAliceTeam}): received team chat, ping, and ordinary chat");
            else
                Finish(false, $"{who} (team {listenerMyTeam}) teammate failure: teamChat={teamChatOk} ('{_receivedTeamChatText}'), ping={pingOk}, chat={chatOk} ('{_receivedChatText}')");
        }
        else
        {
            // Enemy: ordinary chat received, team-only packets blocked.
            bool chatOk = _receivedChat && _receivedChatText == "hello all";
            bool pass = !_receivedTeamChat && !_receivedPing && chatOk;
            if (pass)
                Finish(true, $"{who} (team {listenerMyTeam}) is enemy of alice (team {listenerAliceTeam}): received ordinary chat, and did not receive team chat or ping");
            else
                Finish(false, $"{who} (team {listenerMyTeam}) enemy failure: leaked teamChat={_receivedTeamChat} ('{_receivedTeamChatText}'), leaked ping={_receivedPing}, chat={chatOk} ('{_receivedChatText}')");
        }
    }

    // ------------------------------------------------------------------ //
    // Bleeding control: the host hands alice a bandage, bob bleeds, and    //
    // alice asks to treat him.                                             //
    // ------------------------------------------------------------------ //

    /// <summary>Host's job: make sure alice holds a bandage, and pass once
    /// a treatment has been done.</summary>
    private void WatchTreatHost(GameSession session, double delta)
    {
        // Any completed treatment passes the host.
        if (PlayerInventory.TreatmentsDone > 0)
        { Finish(true, $"the host treated bob with alice's bandage ({PlayerInventory.TreatmentsDone} treatment)"); return; }

        var alice = Named(session, MeshBuilder);
        var bob = Named(session, MeshLeaver);
        if (alice == null || bob == null) return;
        var aliceInventory = alice.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
        if (aliceInventory == null) return;

        _treatClock += delta;
        // Until alice's inventory shows a bandage, one is given every three seconds, the first
        // after three. Once one is seen, giving stops.
        if (!_treatHeld)
        {
            if (aliceInventory.CountOf(TreatItem) > 0) { _treatHeld = true; GD.Print("[scenario] host: alice holds the bandage"); return; }
            if (_treatClock > 3.0) { _treatClock = 0; aliceInventory.ServerGive(new ItemStack(TreatItem, 1)); GD.Print("[scenario] host gave alice a bandage"); }
            return;
        }
    }

    /// <summary>Bob's job is to keep bleeding until a treatment stops it,
    /// then pass on his own vitals.</summary>
    private void TreatPatient(GameSession session, double delta)
    {
        var bob = session.LocalClient?.Body;
        var vitals = bob?.Vitals;
        if (bob == null || vitals == null) return;
        _treatClock += delta;

        // Pass once the bleeding that was kept up has been stopped.
        if (_treatBled && _treatLastBleed >= 30f && vitals.CurrentBleeding <= 0f)
        { Finish(true, $"bob's own vitals: the bleed stopped at once after {_treatClock:0.0} s (health {vitals.CurrentHealth:0})"); return; }

        // Keep the patient bleeding so a treatment has something to stop.
        if (vitals.CurrentBleeding < 40f)
        {
            // Health is set once, on the first top-up, to 60% of max (for example 100 max gives
            // 60). Bleeding is topped back to 60 whenever it falls under 40.
            if (!_treatBled) { GD.Print("[scenario] bob starts bleeding"); vitals.CurrentHealth = vitals.MaxHealth * 0.60f; }
            _treatBled = true;
            vitals.CurrentBleeding = 60f;
        }

        // This is stored after any top-up, so the next call's pass check compares against it. A
        // stored 60 followed by a reading of 0 means a treatment cleared the bleed between two
        // calls. Because the top-up keeps it at 40 or more, it can never fade below 30 on its own.
        _treatLastBleed = vitals.CurrentBleeding;
    }

    /// <summary>Alice's job is to send the request honestly: equip the
    /// bandage, stand beside bob, face him, and ask to treat him through
    /// <see cref="PlayerInventory.RequestTreat"/>.</summary>
    private void TreatMedic(GameSession session, double delta)
    {
        _treatClock += delta;

        // Pass once the bandage count drops.
        if (session.LocalClient is { Inventory: { } scored })
        {
            int now = scored.CountOf(TreatItem);
            // _treatMost is the highest count seen so far. The pass needs a positive count first
            // and then a lower one, such as 1 then 0.
            if (_treatMost > 0 && now < _treatMost)
            { Finish(true, $"alice's bandage was used on bob ({_treatMost} -> {now})"); return; }
            _treatMost = Math.Max(_treatMost, now);
        }

        if (session.LocalClient is not { Body: { } mine, Inventory: { } inventory } ||
            Named(session, MeshLeaver) is not { } patient)
        {
            // This only spaces out the waiting log to once per ten seconds.
            if (_treatClock > 10.0)
            { _treatClock = 0; GD.Print($"[scenario] alice waiting: body {session.LocalClient?.Body != null}, bob seen {Named(session, MeshLeaver) != null}"); }
            return;
        }

        int bandage = inventory.CountOf(TreatItem);
        if (bandage == 0)
        {
            if (_treatClock > 10.0) { _treatClock = 0; GD.Print("[scenario] alice waiting for the bandage"); }
            return;
        }

        // Equip it and stand beside the patient.
        int slot = -1;
        // The first main slot holding the item is used.
        for (int i = 0; i < inventory.Main.Size; i++)
            if (inventory.Main[i]?.ItemId == TreatItem) { slot = i; break; }
        // Move the bandage alone into slot eight before selecting it.
        int wielded = 8;
        if (slot != wielded)
        {
            // If the count is positive but no main slot holds the item, nothing moves and this
            // keeps waiting.
            if (slot >= 0) inventory.Perform(InventoryOp.Move, SlotRef.Main(slot), SlotRef.Main(wielded));
            return;
        }
        inventory.Selected = slot;
        // The medic stands 1.5 along +X from bob.
        var standAt = patient.GlobalPosition + new Vector3(1.5f, 0, 0);
        if (mine.GlobalPosition.DistanceTo(standAt) > 0.4f)
        {
            mine.GlobalPosition = standAt;
            mine.Velocity = Vector3.Zero;
        }
        // Face the patient.
        var toward = patient.GlobalPosition - mine.GlobalPosition;
        // This uses the same yaw rule as the shooter. Only yaw is set here, with no pitch.
        mine.Rotation = new Vector3(0, Mathf.Atan2(-toward.X, -toward.Z), 0);

        _treatAsk -= delta;
        // Requests are spaced one second apart and repeat until the bandage count drops.
        if (_treatAsk <= 0)
        {
            _treatAsk = 1.0; // ask again once a second
            GD.Print($"[scenario] alice asks to treat bob (patient in view: {mine.PatientInView() != null})");
            inventory.RequestTreat(slot, patient.PeerId);
        }
    }
}
