using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Actor;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;

namespace Zalteno.Core.Net
{
    /// <summary>
    /// Authority for “the world as the server knows it”.
    /// <para>Lives only on the host. Admits and rejects joiners, replays the
    /// world to people who join late, and remembers where each character
    /// was when it left.</para>
    /// </summary>
    public sealed partial class GameHost : Node
    {
        /// <summary>
        /// How long a peer has to answer the challenge before we give up.
        /// </summary>
        private const double HandshakeTimeout = 15.0;

        private const int   MaxPasswordStrikes = 5;
        private const ulong StrikeWindowMs     = 60000UL;
        private const ulong LockoutMs          = 300000UL;

        private readonly Dictionary<long, PlayerSession>     _players = new();
        private readonly Dictionary<long, PendingPeer> _pending = new();
        private readonly Dictionary<string, PasswordStrikes> _strikes = new();
        private int    _spawnCursor;

        // Where each character was, and what its legacy loadout is.
        private PlayerStore _store;
        private const double CaptureInterval = 15.0; 
        private double      _captureIn = CaptureInterval;

        /// <summary>
        /// How far above the ground a returning character is put when the
        /// ground has risen above the spot they were saved at.
        /// </summary>
        private const float RestoreClearance = 0.5f;

        public required GameSession Session { get; init; }

        public IReadOnlyCollection<PlayerSession> Players => _players.Values;

        public ulong StartedAtMs { get; } = Time.GetTicksMsec();
        public double UptimeSeconds => (Time.GetTicksMsec() - StartedAtMs) / 1000.0;

        public override void _Ready()
        {
            // A world with no save behind it is a throwaway session (a test, a
            // smoke run): there is nowhere to put the record.
            if (Session.Runtime is not null)
            {
                _store = PlayerStore.LoadFrom(UserPaths.World(
                    Session.WorldPresetId, Session.WorldSeed));
                if (_store.Count > 0)
                    GD.Print($"[host] this world remembers {_store.Count} player(s)");
            }
        }

        public override void _Process(double delta)
        {
            ExpireHandshakes();

            // Handshake expiry runs even when there is no store to save to.
            if (_store is null) return;
            // The countdown resets to the full interval, not by the overshoot. Saves happen every
            // 15 s or a little more, and each one captures first.
            _captureIn -= delta;
            if (_captureIn > 0) return;
            _captureIn = CaptureInterval;
            CaptureEveryone();
            _store.Save();
        }

        public override void _Notification(int what)
        {
            if (what == NotificationWMCloseRequest)
            {
                // Positions are captured from live bodies before saving. _ExitTree only saves,
                // keeping whatever was last captured.
                CaptureEveryone();
                _store?.Save();
            }
        }

        public override void _ExitTree() => _store?.Save();

        // ------------------------------------------------------------
        // Queries
        // ------------------------------------------------------------

        public bool TryGetPlayer(long peerId, [NotNullWhen(true)] out PlayerSession player) =>
            _players.TryGetValue(peerId, out player);

        /// <summary>Remember where this character wants to come back to.</summary>
        public bool BindRespawn(long peerId, Vector3 point)
        {
            if (_store is null) return false;
            if (!TryGetPlayer(peerId, out var p)) return false;
            return _store.SetRespawn(p.PlayerId, p.CharacterId, point);
        }

        /// <summary>
        /// Where this character means to come back to, if there is anywhere.
        /// The point only counts while the campfire it was bound to does:
        /// knock it down and you are as stranded as if you had never lit one,
        /// and the bind record goes with it.
        /// </summary>
        public bool TryCampfireRespawn(long peerId, out Vector3 spawn, out bool lost)
        {
            spawn = Vector3.Zero;
            lost  = false;
            if (_store is null) return false;
            if (!TryGetPlayer(peerId, out var p)) return false;
            if (!_store.TryGetRespawn(p.PlayerId, p.CharacterId, out var point))
                return false;

            var fire = BuildField.Current?.RespawnPieceNear(point);
            if (fire is not null)
            {
                spawn = BuildField.Current.SpotBeside(fire, Session.Runtime);
                return true;
            }
            // Burnt out, or never a campfire at all: forget it rather than
            // check again next time.
            _store.SetRespawn(p.PlayerId, p.CharacterId, null);
            lost = true;
            return false;
        }

        public PlayerSession Resolve(string token)
        {
            // A numeric token is tried as a peer id first, so a display name made only of digits
            // resolves to that peer if one exists. Otherwise the first case-insensitive name match
            // wins.
            if (long.TryParse(token, out var peer) && _players.TryGetValue(peer, out var byPeer))
                return byPeer;
            return _players.Values.FirstOrDefault(p =>
                string.Equals(p.DisplayName, token, StringComparison.OrdinalIgnoreCase));
        }

        // ------------------------------------------------------------
        // World setup
        // ------------------------------------------------------------

        /// <summary>
        /// Put the ground loot on the ground. Server-side only, because only
        /// the server owns item pile lifetimes; everyone else learns about
        /// the pile through the spawn message.
        /// </summary>
        public void SpawnWorldItems()
        {
            int n = 0;
            foreach (var marker in GetTree().GetNodesInGroup("item_spawn").OfType<Node3D>())
            {
                string item  = marker.HasMeta("item")  ? marker.GetMeta("item").AsString() : "";
                // A count below 1 is raised to 1. An unknown item is reported and that marker is
                // skipped, while the other markers are still placed.
                int    count = marker.HasMeta("count") ? marker.GetMeta("count").AsInt32()  : 1;
                if (!ItemDatabase.Has(item)) { GD.PrintErr($"[host] {marker.Name} asks for unknown item '{item}'."); continue; }
                Session.Drops.ServerSpawn(new ItemStack(item, Mathf.Max(1, count)),
                                          marker.GlobalPosition, Vector3.Zero, Vector3.Zero);
                n++;
            }
            if (n > 0) GD.Print($"[host] placed {n} loot piles from the world's markers");
        }

        // ------------------------------------------------------------
        // Players
        // ------------------------------------------------------------

        /// <summary>
        /// The host is in, no question asked. It owns the machine the world
        /// lives on, so there is nothing to vote for and nobody to keep out.
        /// </summary>
        public void AdmitLocalHostPlayer(string playerId, CharacterProfile character,
                                         Godot.Collections.Dictionary bag)
        {
            // Peer id 1 is the server's own id in Godot multiplayer.
            var p = new PlayerSession
            {
                PeerId      = 1,
                DisplayName = CharacterProfile.SanitiseName(character.Name),
                Body        = character.Body,
                Look        = character.Look.Sanitised(),
                PlayerId    = CleanId(playerId),
                CharacterId = CleanId(character.Id),
                // The bag the menu already read off disk, handed straight
                // to SpawnInWorld below.
                ClaimedBag = bag
            };
            _players[p.PeerId] = p;
            SpawnInWorld(p);
        }

        public void OnPeerConnected(long peerId)
        {
            string address = NetworkService.Instance.AddressOf(peerId);
            // Checked before a nonce is issued, so a locked-out address gets no challenge to
            // answer.
            if (IsLockedOut(address))
            {
                Reject(peerId, "Too many wrong passwords from your address. Try again in a few minutes.");
                return;
            }

            // Say what we need, and wait. The player is not in the world
            // until the answer comes back.
            string nonce = JoinPassword.NewNonce();
            _pending[peerId] = new PendingPeer(nonce, address, Time.GetTicksMsec());
            Session.SendJoinChallenge(peerId, nonce, Session.PasswordRequired);
        }

        public void OnPeerDisconnected(long peerId)
        {
            _pending.Remove(peerId);
            if (!_players.TryGetValue(peerId, out var p)) return;
            // Capture runs while the session is still in _players and before the body is
            // despawned. IsDuplicateLogin needs the session in the dictionary, and the position is
            // read off the live body.
            Capture(p);
            _players.Remove(peerId);
            _store?.Save();
            Session.DespawnPlayerEverywhere(peerId);
            Session.BroadcastChat("*", $"{p.DisplayName} left the game.");
            GD.Print($"[host] {p.DisplayName} (peer {peerId}) disconnected.");
        }

        public void HandleJoinRequest(long peerId, int protocolVersion, string name, int body,
                                      string playerId, string characterId, string look,
                                      Godot.Collections.Dictionary bag, string proof)
        {
            // Acts only on a peer that was challenged and has not joined yet. Removing the pending
            // entry here means a repeated or unsolicited request is ignored rather than admitting
            // the peer twice.
            if (_players.ContainsKey(peerId) || !_pending.Remove(peerId, out var pending)) return;

            // The only protocol version accepted is 1.
            if (protocolVersion != 1)
            {
                Reject(peerId, $"Version mismatch: the server speaks protocol " +
                               $"{1}, you speak {protocolVersion}.");
                return;
            }
            if (Session.PasswordRequired && !Session.CheckPassword(pending.Nonce, proof))
            {
                NoteFailedPassword(pending.Address);
                // An empty proof gets the "needs a password" text instead of "wrong password", but
                // it still counts as a strike.
                Reject(peerId, proof.Length == 0
                    ? "This server needs a password."
                    : "Wrong password.");
                return;
            }
            // The local host sits in _players too, so it takes one of the MaxPlayers slots.
            if (_players.Count >= Session.MaxPlayers)
            {
                Reject(peerId, $"The server is full ({Session.MaxPlayers} players).");
                return;
            }

            var p = new PlayerSession
            {
                PeerId      = peerId,
                DisplayName = UniqueName(CharacterProfile.SanitiseName(name)),
                Body        = System.Enum.IsDefined(typeof(BodyType), body)
                                  ? (BodyType)body : BodyType.Masculine,
                // The client sends its look; the server still judges it. In
                // particular the server refuses a look whose skeleton disagrees
                // with the body we decided it gets, so nobody arrives lopsided.
                Look        = Appearance.FromWire(GameSession.Sanitise(look, 256), (BodyType)(System.Enum.IsDefined(typeof(BodyType), body) ? body : (int)BodyType.Masculine)),
                PlayerId    = CleanId(playerId),
                CharacterId = CleanId(characterId),
                // What the client read off its own durable per-character
                // bag. SpawnInWorld stocks this in preference to the
                // world's legacy record.
                ClaimedBag  = bag
            };
            // Added before SpawnInWorld, so the duplicate-login checks in TryRestore, SavedBag and
            // SavedVitals see this session. UniqueName ran earlier, so the new name is never
            // compared against itself.
            _players[peerId] = p;

            // Tell the joiner where they are first, so their own player node
            // exists by the time anything else arrives.
            Session.AcceptJoin(peerId);
            Session.SendExistingBodiesTo(peerId, _players.Values);
            Session.Drops.SendExistingTo(peerId);
            Session.Animals.SendExistingTo(peerId);
            Session.Buildings.SendExistingTo(peerId);
            Session.Felling.SendExistingTo(peerId);
            Session.Salvage.SendExistingTo(peerId);
            SpawnInWorld(p);

            // The newcomer is otherwise unaware of the time of day and the
            // weather, which are only broadcast to those already connected.
            TimeManager.Instance?.SyncToClient(peerId);
            World.Weather.WeatherManager.Instance?.SyncToClient(peerId);

            Session.BroadcastChat("*", $"{p.DisplayName} joined the game.");
            GD.Print($"[host] {p.DisplayName} (peer {peerId}) joined as player " +
                     $"{p.PlayerId}, character {p.CharacterId}.");
        }

        public bool Kick(string token, string reason)
        {
            var p = Resolve(token);
            // The local host cannot be kicked, and a token that matches nobody returns false.
            if (p is null || p.IsLocalHost) return false;
            NetworkService.Instance.Disconnect(p.PeerId, reason);
            // This removes the player straight away. If the network layer later reports the same
            // disconnect, the second call stops at the _players lookup, so nothing is captured or
            // announced twice.
            OnPeerDisconnected(p.PeerId);
            return true;
        }

        // ------------------------------------------------------------
        // Shutdown
        // ------------------------------------------------------------

        public void Shutdown()
        {
            // Where everyone is right now, and every bag as last loaded:
            // the next server reads all of it back in.
            CaptureEveryone();
            _store?.Save();

            // Say goodbye properly rather than letting everyone time out.
            foreach (var p in _players.Values.ToArray())
            {
                if (p.IsLocalHost) continue;
                NetworkService.Instance.Disconnect(p.PeerId, "The server is shutting down.");
            }
            // After this, OnPeerDisconnected finds no player and does nothing, so the capture
            // above stays the last one.
            _players.Clear();
            _pending.Clear();
        }

        private void ExpireHandshakes()
        {
            if (_pending.Count == 0) return;
            ulong now = Time.GetTicksMsec();
            // Iterates a copy, so entries can be removed inside the loop.
            foreach (var (peerId, pending) in _pending.ToArray())
            {
                // The timeout is compared in milliseconds: 15.0 s gives 15000 ms.
                if (now - pending.ConnectedAtMs <= HandshakeTimeout * 1000) continue;
                _pending.Remove(peerId);
                GD.Print($"[host] peer {peerId} never finished the handshake; dropped.");
                NetworkService.Instance.Disconnect(peerId, "The join handshake timed out. Is your game up to date?");
            }
        }

        private bool IsLockedOut(string address) =>
            address.Length > 0 &&
            _strikes.TryGetValue(address, out var s) &&
            s.LockedUntilMs > Time.GetTicksMsec();

        private void NoteFailedPassword(string address)
        {
            // An empty address is never counted, and IsLockedOut never blocks one either.
            if (address.Length == 0) return;
            ulong now = Time.GetTicksMsec();
            // A strike older than StrikeWindowMs starts a fresh window instead of adding to the
            // old count. Five wrong passwords within 60000 ms lock the address for 300000 ms (five
            // minutes).
            if (!_strikes.TryGetValue(address, out var s) || now - s.FirstAtMs > StrikeWindowMs)
            {
                s = new PasswordStrikes { FirstAtMs = now };
                _strikes[address] = s;
            }
            s.Count++;
            if (s.Count >= MaxPasswordStrikes)
            {
                s.LockedUntilMs = now + LockoutMs;
                // The count is reset and the window restarted at lockout time. Once the five
                // minutes are over, the next failure falls outside the window and starts a new
                // count of one.
                s.Count = 0;
                s.FirstAtMs = now;
                GD.Print($"[host] {address} locked out for {LockoutMs / 60000} min after {MaxPasswordStrikes} wrong passwords.");
            }
        }

        private void Reject(long peerId, string reason)
        {
            GD.Print($"[host] rejected peer {peerId}: {reason}");
            Session.RejectJoin(peerId, reason);
            // Give the reliable "no" a moment to go out before the connection
            // is taken down, or the joiner just sees a timeout.
            GetTree().CreateTimer(0.5).Timeout +=
                () => NetworkService.Instance.Disconnect(peerId, reason);
        }

        /// <summary>
        /// Spawn them where their body left off if they are a character we
        /// have seen before, somewhere else if not.
        /// <para>Three ways to end up not back where you left: the host
        /// asked for a deliberate start, there is nothing on file, or the
        /// same character is already in the world.</para>
        /// </summary>
        private void SpawnInWorld(PlayerSession player)
        {
            if (TryRestore(player, out var position, out float yaw))
            {
                // SavedBag is consumed whichever branch runs, so a restore and a fresh spawn both
                // hand over the claimed bag.
                Session.SpawnPlayerEverywhere(player, position, yaw, SavedBag(player), SavedVitals(player));
                return;
            }
            var (spawn, spawnYaw) = NextSpawn();
            Session.SpawnPlayerEverywhere(player, spawn, spawnYaw, SavedBag(player), SavedVitals(player));
        }

        // ------------------------------------------------------------
        // Continuity
        // ------------------------------------------------------------

        /// <summary>
        /// The loadout this character joins with.
        /// <para>The bag it claimed on joining comes first. Failing that, a
        /// legacy inventory held in the world's record is taken, once, unless
        /// the same character is already in the world. With neither, the
        /// world stocks an empty loadout.</para></summary>
        private Godot.Collections.Dictionary SavedBag(PlayerSession player)
        {
            // Taken rather than borrowed, whichever branch produced it, so
            // the same bag is never handed out twice.
            var claimed = player.ClaimedBag;
            // Cleared before returning, so a later call for the same session cannot hand out the
            // same bag again.
            player.ClaimedBag = null;
            if (claimed is not null) return claimed;
            if (_store is null || player.CharacterId.Length == 0
                || IsDuplicateLogin(player)
                || !_store.TakeLegacyInventory(player.CharacterId, out var bag))
                return null;   // fresh start: the world stocks an empty loadout
            return bag;
        }

        // The character's saved vitals, when vitals are kept and this is the
        // only session playing the character.
        private Godot.Collections.Dictionary SavedVitals(PlayerSession player)
        {
            if (!LaunchOptions.PersistVitals
                || _store is null || player.CharacterId.Length == 0
                || _players.Values.Any(other => other != player && SameCharacter(other, player)))
                return null;   // see TryRestore on duplicate logins
            return _store.TryGetVitals(player.PlayerId, player.CharacterId, out var vitals)
                ? vitals : null;
        }

        /// <summary>
        /// The character's last saved position, if there is a character and
        /// it is still a good place to find them in.
        /// <para>The yaw is the one they were facing.</para></summary>
        private bool TryRestore(PlayerSession player, out Vector3 position, out float yaw)
        {
            position = Vector3.Zero;
            yaw      = 0f;
            // Set at launch, this sends every joiner to a fresh spawn instead of their saved spot.
            if (LaunchOptions.SpawnAt.HasValue) return false;     // deliberate
            if (_store is null || player.CharacterId.Length == 0) return false;
            if (!_store.TryGet(player.PlayerId, player.CharacterId, out var where)) return false;
            // A second log-in of the same character is not sent to the
            // first one's spot.
            foreach (var other in _players.Values)
                if (other != player && SameCharacter(other, player)) return false;

            position = where.Position;
            yaw      = where.Yaw;

            var runtime = Session.Runtime;
            if (runtime is not null)
            {
                // If the ground has risen above the saved spot, lift them
                // clear of it rather than start them inside it.
                float ground = runtime.Surface.Height(position.X, position.Z);
                // Only lifts, never lowers. A spot saved at y = 3.0 on ground now at 4.2 restores
                // at 4.7; a spot above the ground keeps its height.
                if (position.Y < ground) position.Y = ground + RestoreClearance;
            }
            GD.Print($"[host] {player.DisplayName} returns to {position.Snapped(Vector3.One * 0.01f)}");
            return true;
        }

        // ------------------------------------------------------------
        // Recording
        // ------------------------------------------------------------

        /// <summary>Read everyone's position off their own body and write it.</summary>
        private void CaptureEveryone()
        {
            foreach (var player in _players.Values)
                Capture(player);
        }

        private void Capture(PlayerSession player)
        {
            if (_store is null || player.CharacterId.Length == 0) return;
            // A session with no live body in the tree is skipped, so its last record is kept.
            if (player.Body3D is not PlayerController body || !body.IsInsideTree()) return;
            _store.Record(player.PlayerId, player.CharacterId, player.DisplayName,
                          player.Body, body.GlobalPosition, body.ModelYaw);

            // Same guard as TryRestore, for the same reason: two live sessions
            // of one character are one character seen from two places, and
            // only one of them writes its vitals.
            if (!LaunchOptions.PersistVitals || IsDuplicateLogin(player)) return;
            // When the body has no "Vitals" child, no vitals are written.
            var vitals = body.GetNodeOrNull<PlayerVitals>("Vitals");
            if (vitals is not null)
                _store.RecordVitals(player.PlayerId, player.CharacterId, vitals.Capture());
        }

        /// <summary>
        /// True when this session's character is in the world somewhere
        /// already, so its vitals are the other session's to save.
        /// <para>Scoped to the account, not just the character id, so
        /// another account's session must not make this one forget to save.</para></summary>
        private bool IsDuplicateLogin(PlayerSession player)
        {
            foreach (var other in _players.Values)
            {
                // Enumeration order decides who counts as the original. The session reached first
                // returns true for every later copy of the same account and character, and a
                // session returns false as soon as it reaches itself. So exactly one session of a
                // character writes vitals.
                if (other == player) return false;
                if (SameCharacter(other, player)) return true;
            }
            return false;
        }

        private static bool SameCharacter(PlayerSession a, PlayerSession b) =>
            a.CharacterId == b.CharacterId && a.PlayerId == b.PlayerId;

        /// <summary>
        /// Account and character ids become path segments and record keys, so
        /// only their own alphabet is allowed through.
        /// <para>A traversal attempt (<c>../</c>) loses its dots and slashes,
        /// which keeps it from ever building a path; the length cap is the
        /// second half, because nothing here is trusted not to be sent with a
        /// megabyte of nonsense in it.</para></summary>
        private static string CleanId(string raw)
        {
            var builder = new System.Text.StringBuilder(64);
            foreach (char c in raw ?? string.Empty)
            {
                // Output is capped at 64 characters, and anything outside letters, digits, '-' and
                // '_' is dropped, not replaced. For example, "../ab" becomes "ab", and null
                // becomes an empty id. An empty id turns off every store lookup and record for
                // that session.
                if (builder.Length == 64) break;
                if (char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_') builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// The next place to spawn: the world's own spawn search, else a spawn
        /// marker, else a ring around the origin so nobody is stacked in one pixel.
        /// </summary>
        private (Vector3 Position, float Yaw) NextSpawn()
        {
            // The cursor only ever grows, so each call gets a new slot. On the marker path it
            // wraps through the markers with a modulo.
            int slot = _spawnCursor++;
            if (Session.Runtime is not null)
            {
                Session.Runtime.TryFindSpawn(slot, out var runtimeSpawn);
                return (runtimeSpawn, slot * Mathf.Tau / 8f);
            }

            var markers = Session.WorldRoot?.GetTree().GetNodesInGroup("spawn_point")
                                           .OfType<Node3D>().ToArray() ?? System.Array.Empty<Node3D>();
            if (markers.Length > 0)
            {
                var marker = markers[slot % markers.Length];
                return (marker.GlobalPosition, marker.GlobalRotation.Y);
            }

            // Eight headings around a ring of radius 2.5 at height 1. Slot 3 gives angle 3·τ/8 ≈
            // 2.36 rad; slot 8 lands back on slot 0's spot.
            float angle = slot * Mathf.Tau / 8f;
            return (new Vector3(Mathf.Sin(angle) * 2.5f, 1f, Mathf.Cos(angle) * 2.5f), angle);
        }

        private string UniqueName(string wanted)
        {
            bool taken(string n) => _players.Values.Any(p => p.DisplayName == n);
            if (!taken(wanted)) return wanted;
            // Tries "Name (2)" through "Name (99)". Once all of those are taken, the plain name is
            // returned even though it is already in use.
            for (int i = 2; i < 100; i++)
            {
                string candidate = $"{wanted} ({i})";
                if (!taken(candidate)) return candidate;
            }
            return wanted;   // give up quietly rather than loop forever
        }

        private sealed record PendingPeer(string Nonce, string Address, ulong ConnectedAtMs);

        private sealed class PasswordStrikes
        {
            public int   Count;
            public ulong FirstAtMs;
            public ulong LockedUntilMs;
        }
    }
}
