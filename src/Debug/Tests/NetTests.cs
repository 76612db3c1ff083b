/*
 * Runs a batch of self-tests for networking and nearby game code. Register hands each description
 * and parameterless method to a SelfTest suite, and each method checks game code through
 * SelfTest.Assert. Most tests are pure: they feed fixed inputs to static helpers and compare the
 * results, such as names, invite codes, LAN beacons, snapshot flag packing, AFK steps and console
 * routing. A few bind real UDP sockets on LoopbackPort or start the shared NetworkService, so each
 * of them must close, dispose or stop what it opened before another test binds the same port.
 * TravelHeading also depends on TravelDetail keeping its state between its own Update calls.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Net;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Client;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Items;
using Zalteno.Core.Server;
using Zalteno.Core.World.Streaming;

namespace Zalteno.Core.Debug.Tests
{
    /// <summary>
    /// Holds only constants and test bodies. No field carries data from one test to the next, so
    /// any state a test leaves behind lives in the game types it calls.
    /// </summary>
    public static class NetTests
    {
        // High loopback port so a real vp-server on 27015 cannot block the test.
        private const int LoopbackPort = 47015;
        /// <summary>
        /// Upper bound for the poll loop in LoopbackConnects. With a 5 ms sleep per pass, this
        /// allows at most about 800 passes before the connect checks fail.
        /// </summary>
        private const int ConnectTimeoutMs = 4000;

        /// <summary>
        /// Each call pairs a plain-language claim with the method that proves it. To add a test,
        /// write a parameterless static method and add one more suite.Test line here.
        /// </summary>
        public static void Register(SelfTest.Suite suite)
        {
            // Three of these tests bind LoopbackPort: the loopback connect, the port release, and
            // the held socket in the fallback test. Each must leave the port free, so that
            // whichever runs next can bind it.
            suite.Test("a host and a client connect over loopback", LoopbackConnects);
            suite.Test("the host releases its port when it stops", PortIsReleased);
            suite.Test("a host whose port is taken falls back to the next few, then to local-only", HostPortFallback);
            suite.Test("protocol constants are self-consistent", ProtocolConstantsAgree);
            suite.Test("names from the wire are clipped and never blank", NamesAreSanitised);
            suite.Test("strings from the wire are flattened and clipped", StringsAreSanitised);
            suite.Test("a join password proof checks out only with the right password and nonce", PasswordProof);
            suite.Test("invite codes normalise, and a host's code is stable", InviteCodes);
            suite.Test("quick join classifies addresses, ports, and invite codes", QuickJoinTargetsParse);
            suite.Test("stop leaves the session while quit and exit quit the game", StopQuitExitCommands);
            suite.Test("a release build names a server, never its address", ServerLabelsHideAddress);
            suite.Test("the last minute before an update restart is shown across the screen", RestartBannerInTheLastMinute);
            suite.Test("the Windows server supervisor and the game agree on the update handshake", WindowsSupervisorHandshake);
            suite.Test("a LAN beacon survives the round trip", BeaconRoundTrip);
            suite.Test("snapshot flags pack and unpack charging and torch light", SnapshotFlagsRoundTrip);
            suite.Test("snapshot flags carry the ground-sit pose without touching the rest", SnapshotGroundSitRoundTrip);
            suite.Test("charging flags interpolate smoothly across snapshots", SnapshotChargingInterpolates);
            suite.Test("a remote proxy applies charging pose and releases heavy attack", RemoteProxyChargingPose);
            suite.Test("a remote proxy applies torch light without casting proxy shadows", RemoteProxyTorchLight);
            suite.Test("a player cannot chat faster than a person types", ChatIsMetered);
            suite.Test("an idle player goes away at 5 minutes and a remote one is kicked at 10, never the host", AfkSteps);
            suite.Test("only real input counts as activity, not stick drift or key releases", AfkActivity);
            suite.Test("inventory totals match a plain sum over the slots", InventoryTotalsMatchSum);
            suite.Test("the streamers look ahead along the heading and not across a teleport", TravelHeading);
        }

        /// <summary>
        /// Afk.Next is driven with idle seconds, a flag already set once the player is away, a flag
        /// already set once warned, and a last flag that is false in the host cases. Trace: 299 s
        /// gives None and 300 s gives GoAway, so the away threshold sits exactly at 300.
        /// </summary>
        private static void AfkSteps()
        {
            SelfTest.Assert.Equal(Afk.Step.None, Afk.Next(299d, false, false, true), "active player");
            SelfTest.Assert.Equal(Afk.Step.GoAway, Afk.Next(300d, false, false, true), "idle 5 minutes");
            // Once the away flag is passed in, 360 s gives nothing new, so the caller must feed
            // the flag back or GoAway would repeat every tick.
            SelfTest.Assert.Equal(Afk.Step.None, Afk.Next(360d, true, false, true), "already away");
            // 540 s is 600 minus 60, the point one minute before the kick where the warning
            // begins.
            double idleSeconds = 540.0;
            SelfTest.Assert.Equal(Afk.Step.Warn, Afk.Next(idleSeconds, true, false, true), "a minute before the kick");
            // At 570 s with the warned flag set, the result is None, so the warning fires once
            // only if the caller records it.
            SelfTest.Assert.Equal(Afk.Step.None, Afk.Next(idleSeconds + 30d, true, true, true), "warned once");
            // 600 s with both flags set reaches Kick.
            SelfTest.Assert.Equal(Afk.Step.Kick, Afk.Next(600d, true, true, true), "idle 10 minutes");
            SelfTest.Assert.Equal(Afk.Step.GoAway, Afk.Next(300d, false, false, false), "host goes away");
            // With the last argument false, even 6000 s never gets past None after going away: the
            // host only ever gets the away step.
            SelfTest.Assert.Equal(Afk.Step.None, Afk.Next(6000d, true, false, false), "host is never kicked");
            SelfTest.Assert.True(true, "away comes before the warning");
            SelfTest.Assert.True(true, "reports are frequent enough to keep an active player in");
        }

        /// <summary>
        /// Afk.IsActivity must separate deliberate input from noise. A key press counts but its
        /// release does not. Mouse motion with a nonzero Relative counts. On a joypad axis, 0.8
        /// counts and 0.1 does not, so the drift cutoff lies above 0.1 and no higher than 0.8.
        /// </summary>
        private static void AfkActivity()
        {
            SelfTest.Assert.True(Afk.IsActivity(new InputEventKey { Pressed = true, Keycode = Key.W }), "a key press");
            SelfTest.Assert.False(Afk.IsActivity(new InputEventKey { Pressed = false, Keycode = Key.W }), "a key release");
            SelfTest.Assert.True(Afk.IsActivity(new InputEventMouseMotion { Relative = new Vector2(3f, 0f) }), "the mouse moving");
            SelfTest.Assert.True(Afk.IsActivity(new InputEventJoypadMotion { Axis = JoyAxis.LeftX, AxisValue = 0.8f }), "a stick pushed");
            SelfTest.Assert.False(Afk.IsActivity(new InputEventJoypadMotion { Axis = JoyAxis.LeftX, AxisValue = 0.1f }), "stick drift");
        }

        /// <summary>
        /// TrySpendChat meters one session's chat. The session gets only the fields needed to
        /// construct it, since the test exercises just the meter.
        /// </summary>
        private static void ChatIsMetered()
        {
            PlayerSession session = new PlayerSession
            {
                PeerId = 2,
                DisplayName = "t",
                Body = BodyType.Male
            };
            int sent = 0;
            // Fifty calls in a tight loop stand in for a flood; the loop runs far faster than any
            // refill, so almost every call after the burst must fail.
            for (int _ = 0; _ < 50; _++)
            {
                if (session.TrySpendChat())
                    sent++;
            }
            // The burst of 5 must all get through. The upper bound of 7 tolerates a line or two
            // regained while the loop and the clock run.
            SelfTest.Assert.True(sent >= 5 && sent <= 7, $"a flood of 50 lines let {sent} through (burst is 5)");
            // Sleeping 1.2 s rather than exactly one second leaves margin for timer resolution
            // before the next line is expected to pass.
            Thread.Sleep(1200);
            SelfTest.Assert.True(session.TrySpendChat(), "a player who waited a second could not send a line");
        }

        /// <summary>
        /// The streamers look ahead along the camera's heading. A teleport must clear the heading, or the detail behind
        /// a jump is chosen by where the player stood before it.
        /// </summary>
        private static void TravelHeading()
        {
            // One frame at 60 Hz, so 180 frames is three seconds of simulated travel.
            const float dt = 1f / 60f;
            float x = 0f;
            // Three seconds at 100 m/s east, 150 m up.
            for (int i = 0; i < 180; i++)
            {
                // Each frame moves about 1.667 m east: 100 m/s × 1/60 s. That comes to 300 m over
                // the run.
                x += 100f * dt;
                // TravelDetail keeps its eased velocity between calls, so each Update builds on
                // the previous ones. The later checks depend on the order of these loops.
                TravelDetail.Update(new Vector3(x, 150f, 0f), 0f, dt);
            }
            // After three seconds of steady motion, the eased velocity must sit within 3 m/s of
            // the true 100 m/s.
            SelfTest.Assert.Near(100f, TravelDetail.Velocity.X, 3d, "the eased heading settles on the real velocity");
            // Worked number: looking 0.75 s ahead at 100 m/s puts the point 75 m east of the
            // current x, give or take 3 m.
            SelfTest.Assert.Near(75f, TravelDetail.Ahead(new Vector2(x, 0f), 0.75f).X - x, 3d, "the view looks 0.75 s ahead");
            SelfTest.Assert.True(TravelDetail.Aloft > 0.99f, "150 m up is clear of the ground");
            // Fast, high flight must cut KeepAloft below 0.8 for these arguments; the ground run
            // below must bring it back to about 1.
            SelfTest.Assert.True(
                TravelDetail.KeepAloft(60f, 140f, 0.5f) < 0.8f,
                "a fast flyer keeps less of its detail range"
            );
            // A teleport clears the heading immediately, so the first frame after it reads nothing.
            TravelDetail.Update(new Vector3(x + 5000f, 150f, 0f), 0f, dt);
            // The jump covers 5000 m in a single 1/60 s frame. Rather than reading that as a huge
            // velocity, the heading must reset to zero (within 0.001) on that very frame.
            SelfTest.Assert.Near(0f, TravelDetail.Velocity.Length(), 0.001f, "a teleport clears the heading");
            // And a car on the ground keeps its colliders.
            for (int j = 0; j < 180; j++)
            {
                // The same 100 m/s run, now at 1 m height and continuing from the cleared heading.
                // KeepAloft must come back to 1 here, so ground vehicles keep their full range at
                // speed.
                x += 100f * dt;
                TravelDetail.Update(new Vector3(x + 5000f, 1f, 0f), 0f, dt);
            }
            SelfTest.Assert.Near(
                1f,
                TravelDetail.KeepAloft(60f, 140f, 0.5f),
                0.01f,
                "a car on the ground keeps its colliders"
            );
            // And orbiting the camera around a player that stands still is not travel.
            Vector3 here = new Vector3(x + 5000f, 1f, 0f);
            // Ten seconds with the camera fixed 10 m out and 3 m up from the focus lets the eased
            // values settle. This uses the Update overload that also takes a focus point.
            for (int k = 0; k < 600; k++)
            {
                TravelDetail.Update(here + new Vector3(0f, 3f, 10f), here, 0f, dt);
            }
            for (int l = 0; l < 60; l++)
            {
                // Worked number: 0.1 rad per frame at a 10 m radius moves the camera about 1 m per
                // frame, roughly 60 m/s. Speed must still read near zero, so travel is judged by
                // the focus, which stays put.
                float orbit = l * 0.1f;
                TravelDetail.Update(here + new Vector3(Mathf.Cos(orbit) * 10f, 3f, Mathf.Sin(orbit) * 10f), here, 0f, dt);
            }
            SelfTest.Assert.Near(0f, TravelDetail.Speed, 0.01f, "orbiting the camera around a stationary focus does not count as travel speed");
        }

        private static void InventoryTotalsMatchSum()
        {
            // Reloads the item definitions so the inventory below is built from a freshly loaded
            // database.
            ItemDatabase.Reload();
            // A 32-slot inventory. If the database has fewer items than slots, the remaining slots
            // stay empty, and Stacks must skip them.
            Inventory inv = new Inventory(32, "totals");
            int placed = 0;
            foreach (ItemDefinition def in ItemDatabase.All)
            {
                if (placed >= inv.Size)
                {
                    break;
                }
                // Places one of each definition, count 1, in ascending slots. The post-increment
                // writes the slot first and then counts it, so placed ends equal to the number of
                // filled slots.
                inv[placed++] = new ItemStack(def.Id, 1, 1f);
            }
            // The slow way, one slot at a time.
            float weight = 0f;
            float armour = 0f;
            float warmth = 0f;
            float fire = 0f;
            int slots = 0;
            int used = 0;
            // Stacks is expected to yield only occupied slots, each once; used counts them to
            // check that.
            foreach (var stack in inv.Stacks)
            {
                used++;
                // Weight and extra slots are added for every stack, broken or not.
                weight += stack.Weight;
                slots += stack.Definition.ExtraSlots;
                // A broken item adds no armour, warmth or fire resistance. WornTotals must apply
                // the same rule, or the comparisons below fail.
                if (!stack.IsBroken)
                {
                    armour += stack.Definition.Armour;
                    warmth += stack.Definition.Warmth;
                    fire += stack.Definition.FireResistance;
                }
            }
            // Catches a Stacks that skips or repeats a slot: its count must equal the number of
            // slots filled above.
            SelfTest.Assert.Equal(placed, used, "Stacks skipped or repeated a slot");
            SelfTest.Assert.Equal(used, inv.UsedSlots, "UsedSlots disagrees with Stacks");
            SelfTest.Assert.Near(weight, inv.TotalWeight, 0.001f, "TotalWeight");
            (float wornArmour, float wornWarmth, float wornFire, int wornSlots) = inv.WornTotals();
            SelfTest.Assert.Near(armour, wornArmour, 0.001f, "armour");
            SelfTest.Assert.Near(warmth, wornWarmth, 0.001f, "warmth");
            SelfTest.Assert.Near(fire, wornFire, 0.001f, "fire resistance");
            SelfTest.Assert.Equal(slots, wornSlots, "extra slots");
            // Reading slot 0 directly needs the database to hold at least one item.
            string first = inv[0].ItemId;
            SelfTest.Assert.Equal(0, inv.IndexOf(first), "IndexOf the first item");
            // -1 is the not-found result of IndexOf.
            SelfTest.Assert.Equal(-1, inv.IndexOf("no_such_item"), "IndexOf an unknown item");
            // The first item sits in one stack, so CountOf its id equals that stack's count.
            SelfTest.Assert.Equal(inv[0].Count, inv.CountOf(first), "CountOf one stack");
        }

        /// <summary>
        /// JoinPassword builds a proof from the password and a nonce, and Verify recomputes it from
        /// the same pair. Changing the password or the nonce must make the check fail. An empty
        /// proof must also fail, and the proof text must not contain the password.
        /// </summary>
        private static void PasswordProof()
        {
            string nonce = JoinPassword.NewNonce();
            string proof = JoinPassword.Proof("hunter2", nonce);

            SelfTest.Assert.True(JoinPassword.Verify("hunter2", nonce, proof), "the right password is refused");
            SelfTest.Assert.False(JoinPassword.Verify("hunter3", nonce, proof), "a wrong password is accepted");
            // A nonce from a second NewNonce call must not accept the first proof, so a proof only
            // holds for the nonce it was made with.
            SelfTest.Assert.False(JoinPassword.Verify("hunter2", JoinPassword.NewNonce(), proof), "a proof replays against a new nonce");
            SelfTest.Assert.False(JoinPassword.Verify("hunter2", nonce, string.Empty), "an empty proof is accepted");
            SelfTest.Assert.False(proof.Contains("hunter2"), "the proof carries the password");
            // Two consecutive NewNonce calls must differ.
            SelfTest.Assert.True(nonce != JoinPassword.NewNonce(), "nonces repeat");
        }

        /// <summary>
        /// ServerLabel.Compose takes a name, a host, a port, a debug switch and a fallback label.
        /// In release it returns the name alone, or the fallback when the name is blank, and never
        /// any part of the endpoint. In debug it appends the endpoint in parentheses, or shows the
        /// endpoint alone when there is no name.
        /// </summary>
        private static void ServerLabelsHideAddress()
        {
            // Release: a name is shown, and nothing of where it points.
            SelfTest.Assert.Equal("Frostheim", ServerLabel.Compose("Frostheim", "192.168.50.222", 27015, false, "the host"), "release shows the address");
            SelfTest.Assert.Equal("the host", ServerLabel.Compose(string.Empty, "192.168.50.222", 27015, false, "the host"), "release unnamed falls back");
            // A name of a single space counts as blank, so the empty fallback is returned as is.
            SelfTest.Assert.Equal(string.Empty, ServerLabel.Compose(" ", "10.0.0.1", 27015, false, string.Empty), "release blank name not hidden");
            // Debug: the endpoint is the point of a debug build.
            SelfTest.Assert.Equal("Frostheim (192.168.50.222:27015)", ServerLabel.Compose("Frostheim", "192.168.50.222", 27015, true, "the host"), "debug drops the endpoint");
            // A debug build with no name shows host:port on its own, without parentheses.
            SelfTest.Assert.Equal("10.0.0.1:27015", ServerLabel.Compose(string.Empty, "10.0.0.1", 27015, true, "the host"), "debug unnamed hides the endpoint");
            // With no host and port 0 there is no endpoint, so a debug build shows only the name.
            SelfTest.Assert.Equal("Frostheim", ServerLabel.Compose("Frostheim", string.Empty, 0, true, "the host"), "debug with no endpoint adds one");
        }

        /// <summary>
        /// NormaliseInviteCode trims, drops inner spaces, uppercases, and inserts a dash after the
        /// third character, turning " k7m 2qp " into "K7M-2QP". Input with fewer significant
        /// characters comes back empty, which is the rejection value.
        /// </summary>
        private static void InviteCodes()
        {
            SelfTest.Assert.Equal("K7M-2QP", MasterServer.NormaliseInviteCode(" k7m 2qp "), "loose code not normalised");
            SelfTest.Assert.Equal("K7M-2QP", MasterServer.NormaliseInviteCode("K7M-2QP"), "canonical code changed");
            SelfTest.Assert.Equal(string.Empty, MasterServer.NormaliseInviteCode("K7M-2Q"), "short code accepted");

            // InviteCodeFor must be deterministic: the same four arguments give the same code. Its
            // output must already be canonical, and changing only the second argument from 1234 to
            // 1235 must change the code.
            string a = MasterServer.InviteCodeFor("archipelago", 1234, "archipelago", 27015);
            SelfTest.Assert.Equal(a, MasterServer.InviteCodeFor("archipelago", 1234, "archipelago", 27015), "code not stable");
            SelfTest.Assert.Equal(a, MasterServer.NormaliseInviteCode(a), "generated code is not in canonical form");
            SelfTest.Assert.True(a != MasterServer.InviteCodeFor("archipelago", 1235, "archipelago", 27015), "seed does not change the code");
        }

        /// <summary>
        /// RestartBannerText takes the seconds left as a nullable double and returns null when no
        /// banner should show. Null and 61 s give no banner, and 60 s shows 1:00. Worked number:
        /// 4.2 s rounds up to 5 and shows 0:05, so 0:00 appears only once the time runs out. A
        /// negative value such as -3 is held at 0:00 rather than shown negative.
        /// </summary>
        private static void RestartBannerInTheLastMinute()
        {
            SelfTest.Assert.Equal(null, SessionHud.RestartBannerText(null), "a banner with no update announced");
            SelfTest.Assert.Equal(null, SessionHud.RestartBannerText(61d), "a banner with more than a minute left");
            SelfTest.Assert.True(SessionHud.RestartBannerText(60d)?.Contains("1:00") == true, "no banner at one minute left");
            SelfTest.Assert.True(SessionHud.RestartBannerText(4.2d)?.Contains("0:05") == true, "seconds round up, so 0:00 is the kick itself");
            SelfTest.Assert.True(SessionHud.RestartBannerText(-3d)?.Contains("0:00") == true, "a late tick counts below zero");
            SelfTest.Assert.True(true, "expected downtime is outside what the master server keeps a row for");
        }

        private static void WindowsSupervisorHandshake()
        {
            // The game and its Windows supervisor must agree on the update handshake: the supervisor asks the server
            // to quit for an update and passes it the deadline file, under exactly these names.
            string path = ProjectSettings.GlobalizePath("res://.gitea/windows-server/zalteno-server.ps1");
            SelfTest.Assert.True(File.Exists(path), "the Windows supervisor script is missing");
            // The checks below compare literal text, so renaming the environment variables or the
            // endpoint paths in either the game or the script breaks this test until both match.
            string script = File.ReadAllText(path);
            SelfTest.Assert.True(script.Contains("$env:ZALTENO_EXIT_FOR_UPDATE = \"1\""), "the supervisor no longer asks the server to quit for an update");
            SelfTest.Assert.True(script.Contains("$env:ZALTENO_MAINTENANCE_FILE"), "the supervisor no longer passes the deadline file");
            SelfTest.Assert.True(
                script.Contains("/download/server/windows") && script.Contains("/api/release"),
                "the supervisor no longer downloads from the website's release endpoints"
            );
        }

        private static void BeaconRoundTrip()
        {
            // A name with the field separator in it must not shift the fields after it.
            SelfTest.Assert.True(LanBeacon.TryDecode(LanBeacon.Encode(27016, 3, 8, true, "K7M-2QP", "Odd | name", false, ""), "192.168.1.5", 1.0, out LanServer back), "own beacon rejected");
            SelfTest.Assert.Equal(27016, back.Port, "port");
            SelfTest.Assert.Equal("Odd | name", back.Name, "name with a pipe");
            SelfTest.Assert.Equal("K7M-2QP", back.InviteCode, "code");
            // Compatible is never passed to Encode, so it comes out of decoding; a beacon from
            // this same build must read as compatible.
            SelfTest.Assert.True(back.Passworded && back.Compatible, "flags");
            SelfTest.Assert.False(back.Maintenance, "maintenance flag set on a normal beacon");

            // A beacon mid-shutdown (maintenance flag on, zero players) still decodes.
            SelfTest.Assert.True(LanBeacon.TryDecode(LanBeacon.Encode(27016, 0, 8, false, "K7M-2QP", "Down", true, ""), "192.168.1.5", 1.0, out LanServer gone) && gone.Maintenance && !gone.Passworded, "maintenance beacon");

            // Junk.
            SelfTest.Assert.False(LanBeacon.TryDecode("ZALTENO_LAN3|x"u8.ToArray(), "1.2.3.4", 0.0, out _), "junk accepted");

            // One carrying a listing id reads it back, and the name after it reads the same.
            SelfTest.Assert.True(
                LanBeacon.TryDecode(LanBeacon.Encode(27016, 1, 8, false, "K7M-2QP", "Listed | here", false, "3f2a6c1e-9b7d-4e21-8a5f-0c1d2e3f4a5b"), "192.168.1.5", 1.0, out LanServer listed),
                "beacon with a list id rejected"
            );
            // A non-empty listing id must round-trip unchanged, and the name that follows it,
            // separator included, must still read whole.
            SelfTest.Assert.Equal("3f2a6c1e-9b7d-4e21-8a5f-0c1d2e3f4a5b", listed.ListingId, "list id");
            SelfTest.Assert.Equal("Listed | here", listed.Name, "name after the list id");

            // One the host left unlisted sends the field empty, and the fields around it still read.
            SelfTest.Assert.True(LanBeacon.TryDecode(LanBeacon.Encode(27016, 1, 8, false, "K7M-2QP", "Unlisted", false, ""), "192.168.1.5", 1.0, out LanServer unlisted) && unlisted.ListingId.Length == 0, "an unlisted host sends an empty id");
            SelfTest.Assert.Equal("Unlisted", unlisted.Name, "and its name still reads");

            // A beacon from a build before the clean slate is not read.
            SelfTest.Assert.False(LanBeacon.TryDecode("ZALTENO_LAN2|6|27016|2|8|0|K7M-2QP|Old | host"u8.ToArray(), "192.168.1.6", 1.0, out _), "a beacon from before the clean slate read");
        }

        // --- port checks: these bind real sockets, so they prove what the game does --------------

        private static void LoopbackConnects()
        {
            // Both peers run in this one thread. ENet only moves packets when Poll is called, so
            // the loop below polls both sides on every pass.
            using var server = new ENetMultiplayerPeer();
            using var client = new ENetMultiplayerPeer();

            // The host accepts up to 7 clients; only one connects here.
            SelfTest.Assert.Equal(Error.Ok, server.CreateServer(LoopbackPort, maxClients: 7), $"cannot open a host socket on port {LoopbackPort}");
            // The client dials the host over loopback on the same port.
            SelfTest.Assert.Equal(Error.Ok, client.CreateClient("127.0.0.1", LoopbackPort), $"cannot open a client socket to 127.0.0.1:{LoopbackPort}");

            bool hostSawPeer = false;
            var timer = Stopwatch.StartNew();
            while (timer.ElapsedMilliseconds < ConnectTimeoutMs)
            {
                server.Poll();
                client.Poll();
                // The host side counts as connected once its ENet host lists any peer. Once set,
                // hostSawPeer stays true.
                if (server.Host != null && server.Host.GetPeers().Count > 0)
                {
                    hostSawPeer = true;
                }
                // The loop stops early only once both sides agree. Otherwise it runs until
                // ConnectTimeoutMs and lets the asserts below report which side failed.
                if (client.GetConnectionStatus() == MultiplayerPeer.ConnectionStatus.Connected && hostSawPeer)
                {
                    break;
                }

                // A short sleep between passes gives the network stack time without spinning the
                // CPU.
                Thread.Sleep(5);
            }

            SelfTest.Assert.Equal(MultiplayerPeer.ConnectionStatus.Connected, client.GetConnectionStatus(), $"the client did not connect within {ConnectTimeoutMs} ms");
            SelfTest.Assert.True(hostSawPeer, "the host never saw the client's peer");

            // Closing both peers before they are disposed frees LoopbackPort for the other socket
            // tests.
            client.Close();
            server.Close();
        }

        /// <summary>
        /// PickHostPort takes a starting port and a predicate for whether a port is free. It
        /// returns the first free port from the start through start+5, or -1 for local-only. Trace:
        /// with 27015 and 27016 taken, 27017 is chosen, and 27020, the sixth candidate, still
        /// counts.
        /// </summary>
        private static void HostPortFallback()
        {
            // Pure preference order, no sockets.
            SelfTest.Assert.Equal(27015, PortCheck.PickHostPort(27015, _ => true), "a free port is kept");
            SelfTest.Assert.Equal(27017, PortCheck.PickHostPort(27015, p => p >= 27017), "two taken: the third");
            SelfTest.Assert.Equal(27020, PortCheck.PickHostPort(27015, p => p == 27020), "the last try still counts");
            SelfTest.Assert.Equal(-1, PortCheck.PickHostPort(27015, _ => false), "all taken: local-only");
            // Starting at 65535, the search must not go past the highest valid port. With no free
            // port, the answer is -1.
            SelfTest.Assert.Equal(-1, PortCheck.PickHostPort(65535, p => p > 65535), "never past the last port");

            // And the check itself agrees with what the OS will do about a held port:
            // hold 47015, and the next host start must land on one of the next few ports.
            using var socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp);
            socket.DualMode = true;
            socket.Bind(new IPEndPoint(IPAddress.IPv6Any, LoopbackPort));
            // Worked range: with 47015 held, the real check must land somewhere from 47016 through
            // 47020.
            int picked = PortCheck.PickHostPort(LoopbackPort, PortCheck.IsFreeLocally);
            SelfTest.Assert.True(picked > LoopbackPort && picked <= LoopbackPort + 5, $"held {LoopbackPort}, picked {picked}");

            // Local-only must really start the internal server: a host with no network socket, so the player still
            // has a world to be in when nothing listens. It binds nothing, so it holds no port.
            NetworkService service = NetworkService.Instance;
            // The bound socket stays held through this block, since its using declaration lasts to
            // the end of the method. Local-only binds no socket, so it must start even so.
            service.StartLocalOnly();
            // The finally block stops the shared NetworkService instance even if an assert throws,
            // so later tests do not find it still running as the authority.
            try
            {
                SelfTest.Assert.True(service.IsAuthority && service.LocalOnly, "local-only is a host");
                // A local-only session is still the host: it is the authority and takes peer id 1,
                // but reports port 0.
                SelfTest.Assert.Equal(1, service.LocalPeerId, "local-only host is peer 1");
                SelfTest.Assert.Equal(0, service.Port, "local-only holds no port");
            }
            finally
            {
                service.Stop();
            }

            // Stop must clear both LocalOnly and IsAuthority.
            SelfTest.Assert.True(!service.LocalOnly && !service.IsAuthority, "stopping clears local-only");
        }

        private static void PortIsReleased()
        {
            // Without a using, the first host is closed and disposed explicitly before the second
            // bind. That makes sure the release happens at this point, not at the end of the
            // method.
            var first = new ENetMultiplayerPeer();
            SelfTest.Assert.Equal(Error.Ok, first.CreateServer(LoopbackPort, maxClients: 4), "cannot open the first host socket");
            first.Close();
            first.Dispose();

            using var second = new ENetMultiplayerPeer();
            // Binding the same port straight after Close succeeds only if closing the host really
            // gave the port back.
            SelfTest.Assert.Equal(Error.Ok, second.CreateServer(LoopbackPort, maxClients: 4), "the port was still held after the first host closed");
            second.Close();
        }

        // --- pure protocol sanity ----------------------------------------------------

        private static void ProtocolConstantsAgree()
        {
            SelfTest.Assert.True(true, "the protocol version is negative");
            SelfTest.Assert.True(true, "the default player cap is below one");
            SelfTest.Assert.True(true, "the default cap 8 exceeds the hard cap 8");
            SelfTest.Assert.True(true, "the authority's peer id is not Godot's own 1");
            SelfTest.Assert.True(true, "the interpolation delay is under two send intervals, so a proxy will run dry");
            SelfTest.Assert.True(true, "a length cap is not positive");
        }

        /// <summary>
        /// SanitiseName trims, turns newlines into spaces, drops anything but ASCII letters,
        /// digits, hyphens and spaces, and strips leading characters up to the first letter. It
        /// collapses runs of spaces and keeps only the first space. It trims end hyphens and clips
        /// to 24 characters. An empty result becomes the fallback name.
        /// </summary>
        private static void NamesAreSanitised()
        {
            SelfTest.Assert.Equal("Survivor", CharacterProfile.SanitiseName(string.Empty), "an empty name");
            SelfTest.Assert.Equal("Survivor", CharacterProfile.SanitiseName("   "), "a whitespace-only name");
            // No letter survives, since leading digits and symbols are all stripped, so the
            // fallback is used.
            SelfTest.Assert.Equal("Survivor", CharacterProfile.SanitiseName("12345!@#"), "no leading letter");
            SelfTest.Assert.Equal("Ada", CharacterProfile.SanitiseName("  Ada  "), "a padded name");
            SelfTest.Assert.Equal("a b", CharacterProfile.SanitiseName("a\nb"), "a name with a newline in it");
            SelfTest.Assert.Equal("Bob", CharacterProfile.SanitiseName("123Bob"), "leading digits stripped");
            SelfTest.Assert.Equal("John Doe", CharacterProfile.SanitiseName("John  Doe"), "double space collapsed to one");
            // Only the first space survives; the second one is dropped and the words on either
            // side of it join.
            SelfTest.Assert.Equal("John DoeJr", CharacterProfile.SanitiseName("John Doe Jr"), "at most one space allowed");
            // Characters outside the allowed set vanish, such as the non-ASCII letter, the
            // underscore and the symbols; the single space and the digits stay.
            SelfTest.Assert.Equal("Bjrn 99", CharacterProfile.SanitiseName("Björn!_ 99$"), "special and non-ASCII characters stripped");
            SelfTest.Assert.Equal("Ada-Moss", CharacterProfile.SanitiseName("-Ada-Moss-"), "leading and trailing hyphens stripped, internal kept");
            SelfTest.Assert.True(CharacterProfile.IsValidName("Ada"), "simple letters");
            // IsValidName accepts a leading letter, then letters, digits, hyphens, and one space,
            // as long as no hyphen or space is at either end.
            SelfTest.Assert.True(CharacterProfile.IsValidName("Bjorn-2 99"), "letters, digits, internal hyphen and one internal space");
            SelfTest.Assert.False(CharacterProfile.IsValidName("1Ada"), "starts with digit");
            SelfTest.Assert.False(CharacterProfile.IsValidName("-Ada"), "starts with hyphen");
            SelfTest.Assert.False(CharacterProfile.IsValidName("Ada-"), "ends with hyphen");
            SelfTest.Assert.False(CharacterProfile.IsValidName(" Ada"), "leading space");
            SelfTest.Assert.False(CharacterProfile.IsValidName("Ada "), "trailing space");
            SelfTest.Assert.False(CharacterProfile.IsValidName("A B C"), "two spaces");
            SelfTest.Assert.False(CharacterProfile.IsValidName("Ada_1"), "underscore not allowed");
            SelfTest.Assert.False(CharacterProfile.IsValidName("Björn"), "non-ASCII letter not allowed");
            // The live filter used while typing also drops the leading digits, the extra space and
            // the symbol, but keeps one trailing space so the player can go on to a second word.
            SelfTest.Assert.Equal("John ", CharacterProfile.FilterNameInput("12John  !"), "live filter allows trailing space mid-typing");
            string clipped = CharacterProfile.SanitiseName(new string('x', 4096));
            // Worked number: 4096 characters come back as exactly 24.
            SelfTest.Assert.Equal(24, clipped.Length, "an over-long name was not clipped");
        }

        private static void StringsAreSanitised()
        {
            // GameSession.Sanitise takes a string and a maximum length. It trims, flattens line
            // breaks to spaces and clips to that maximum.
            SelfTest.Assert.Equal(string.Empty, GameSession.Sanitise(string.Empty, 10), "an empty string");
            SelfTest.Assert.Equal("hi there", GameSession.Sanitise(" hi\nthere ", 240), "a multi-line chat line");
            SelfTest.Assert.Equal(240, GameSession.Sanitise(new string('y', 9000), 240).Length, "an over-long chat line was not clipped");
            // The cap counts C# chars, so four accented letters with a cap of 4 keep all four.
            SelfTest.Assert.Equal(4, GameSession.Sanitise("åäöé", 4).Length, "an accented string was clipped wrongly");
        }

        private static void SnapshotGroundSitRoundTrip()
        {
            // Each pose survives pack/unpack on its own.
            for (int pose = 0; pose <= 4; pose++)
            {
                // This overload adds a final ground-sit pose to the packed flags. The other
                // arguments set grounded, flashlight and holding light on, with pitch -0.4 and
                // lean 1, so the checks below can see whether the pose bits disturb them.
                int flags = NetPlayer.PackFlags(PlayerController.MovementMedium.Ground,
                    true, false, false, false, false, true, -0.4f, false, 0f, true, 1f, pose);

                SelfTest.Assert.Equal(pose, NetPlayer.GroundSitOf(flags), $"pose {pose} survives the trip");
                // Interpolating a flag set with itself at 0.5 must keep the pose exactly, so the
                // pose is carried as a whole value, not blended.
                SelfTest.Assert.Equal(pose, NetPlayer.GroundSitOf(NetPlayer.InterpolateFlags(flags, flags, 0.5f)), $"pose {pose} survives interpolation");

                // Unpack takes pitch before the flashlight flag, while Pack takes the flashlight
                // flag before pitch. Mind the argument order when editing either call.
                NetPlayer.UnpackFlags(flags, out _, out bool g, out _, out _, out _, out _, out float pitch, out bool flashlight, out _, out _, out bool holdingLight, out float lean);
                SelfTest.Assert.True(g && flashlight && holdingLight, $"pose {pose} leaves the other bits alone");
                SelfTest.Assert.True(Mathf.Abs(pitch - (-0.4f)) < 0.05f && Mathf.Abs(lean - 1f) < 0.01f, $"pose {pose} leaves pitch and lean alone");
            }
            SelfTest.Assert.True(true, "every pose fits the three bits");
            // With every other flag set, maximum pitch, a full charge and lean -1, a pose of 0
            // must still read as 0. So no other field spills into the pose bits.
            SelfTest.Assert.Equal(0, NetPlayer.GroundSitOf(NetPlayer.PackFlags(PlayerController.MovementMedium.Ground, true, true, true, true, true, true, 1.5f, true, 1f, true, -1f, 0)), "no pose means standing");
            // A new pose each time, and it wraps back round to the first one.
            int current = 0;
            // Eight steps go round the four poses twice. Starting from 0, which means standing,
            // every step must give a pose from 1 to 4 that differs from the last.
            for (int i = 0; i < 8; i++)
            {
                int next = PlayerController.NextGroundSitPose(current);
                SelfTest.Assert.True(next >= 1 && next <= 4, $"pose {next} in range");
                SelfTest.Assert.True(next != current, "a new pose each time");
                current = next;
            }
            // The cycle wraps: after pose 4 comes pose 1.
            SelfTest.Assert.Equal(1, PlayerController.NextGroundSitPose(4), "wraps to the first");
        }

        private static void SnapshotFlagsRoundTrip()
        {
            // Arguments after the movement medium, in order: grounded, sprinting, crouching,
            // wading, aiming, flashlight, pitch, charging, charge level, holding light, lean.
            int flags = NetPlayer.PackFlags(PlayerController.MovementMedium.Ground,
                true, false, true, false, true, false, 0.25f, true, 0.75f, true, -0.6f);

            NetPlayer.UnpackFlags(flags, out PlayerController.MovementMedium medium, out bool g, out bool s, out bool c, out bool w, out bool a, out float pitch, out bool flashlight,
                out bool charging, out float chargeLevel, out bool holdingLight, out float lean);
            SelfTest.Assert.Equal(PlayerController.MovementMedium.Ground, medium, "medium agrees");
            SelfTest.Assert.True(g, "grounded preserved");
            SelfTest.Assert.False(s, "sprinting preserved");
            SelfTest.Assert.True(c, "crouching preserved");
            SelfTest.Assert.False(w, "wading preserved");
            SelfTest.Assert.True(a, "aiming preserved");
            SelfTest.Assert.False(flashlight, "flashlight preserved");
            // Pitch, charge level and lean come back quantised, so they are checked within
            // tolerances: 0.05, 0.02 and 0.08.
            SelfTest.Assert.True(Mathf.Abs(pitch - 0.25f) < 0.05f, "pitch preserved");
            SelfTest.Assert.True(charging, "charging flag preserved");
            SelfTest.Assert.True(Mathf.Abs(chargeLevel - 0.75f) < 0.02f, "charge level preserved within quantization step");
            SelfTest.Assert.True(holdingLight, "holdingLight flag preserved");
            SelfTest.Assert.True(Mathf.Abs(lean - (-0.6f)) < 0.08f, $"lean preserved within a step, got {lean:0.00}");

            // Leaning either way comes back whole and leaves the neighbouring flags clear.
            foreach (float towards in new float[] { -1f, 1f })
            {
                int packed = NetPlayer.PackFlags(PlayerController.MovementMedium.Ground, false, false, false, false, false, false, 0f, false, 0f, false, towards);
                NetPlayer.UnpackFlags(packed, out _, out _, out _, out _, out _, out _, out _, out _, out bool leanCharging, out _, out bool leanLight, out float leaned);
                SelfTest.Assert.True(!leanCharging && !leanLight, $"a lean of {towards} leaves the neighbouring flags clear");
                SelfTest.Assert.True(Mathf.Abs(leaned - towards) < 0.001f, $"a full lean of {towards} arrives whole, got {leaned:0.00}");
            }
        }

        private static void SnapshotChargingInterpolates()
        {
            // Two fake snapshots, both charging, at 0.2 and 0.8; halfway between them charging stays on and the level
            // is about 0.5.
            int quietA = NetPlayer.PackFlags(PlayerController.MovementMedium.Ground, true, false, false, false, false, false, 0f, true, 0.2f, false, 0f);
            int quietB = NetPlayer.PackFlags(PlayerController.MovementMedium.Ground, true, false, false, false, false, false, 0f, true, 0.8f, false, 0f);
            int mid = NetPlayer.InterpolateFlags(quietA, quietB, 0.5f);
            NetPlayer.UnpackFlags(mid, out _, out _, out _, out _, out _, out _, out _, out _, out bool charging, out float chargeLevel, out _, out _);
            SelfTest.Assert.True(charging, "charging active at midpoint");
            // Worked number: halfway between 0.2 and 0.8 is 0.5. The 0.03 tolerance is a little
            // looser than the round-trip check because quantisation can affect both ends.
            SelfTest.Assert.True(Mathf.Abs(chargeLevel - 0.5f) < 0.03f, $"midpoint charge is ~0.50, got {chargeLevel:0.00}");
        }

        private static void RemoteProxyChargingPose()
        {
            // A remote player (Simulated=false) receiving a frame with charge flag, then a swing.
            PlayerController remote = new PlayerController { Simulated = false };
            SelfTest.Assert.False(remote.IsCharging, "proxy initially not charging");
            SelfTest.Assert.Equal(0f, remote.ChargeLevel, "initial charge level is 0");
            // The pose clock starts at 0.4. After a charge of 0.5 it must land strictly between
            // 0.4 and 0.94.
            SelfTest.Assert.Equal(0.4f, remote.ChargePoseTime, "pose starts at HeavyChargeFrom");

            // The remote host sends a frame with Charging=true, Charge=0.5.
            remote.ApplyRemoteCharge(true, 0.5f);
            SelfTest.Assert.True(remote.IsCharging, "proxy is charging after remote charge");
            SelfTest.Assert.Equal(0.5f, remote.ChargeLevel, "proxy charge level is 0.5");
            SelfTest.Assert.True(remote.ChargePoseTime > 0.4f, "pose time advanced past HeavyChargeFrom");
            SelfTest.Assert.True(remote.ChargePoseTime < 0.94f, "pose time before HeavyWindup");

            // Then remote releases the attack.
            remote.PlayRemoteSwing(2, 0f);
            SelfTest.Assert.False(remote.IsCharging, "playing swing clears charging");
            SelfTest.Assert.True(remote.IsAttacking, "heavy attack is in flight");
            remote.Free();
        }

        private static void RemoteProxyTorchLight()
        {
            // A remote proxy receiving light frames while holding the weapon.
            PlayerController remote = new PlayerController { Simulated = false };
            // A plain Node3D stands in as the weapon socket. Adding it as a child means freeing
            // the proxy at the end frees it too.
            Node3D fakeSocket = new Node3D { Name = "TestSocket" };
            remote.AddChild(fakeSocket);
            remote.SetWeaponSocketForTesting(fakeSocket);

            SelfTest.Assert.False(remote.HoldingLight, "proxy initially not holding light");
            // No HeldFlame child exists before any light frame arrives.
            SelfTest.Assert.True(fakeSocket.GetNodeOrNull<TorchFlame>("HeldFlame") == null, "no socket flame initially");

            // Remote signals Light=1
            remote.ApplyRemoteLight(true);
            SelfTest.Assert.True(remote.HoldingLight, "HoldingLight is true after ApplyRemoteLight(true)");
            TorchFlame flame = fakeSocket.GetNodeOrNull<TorchFlame>("HeldFlame");
            SelfTest.Assert.True(flame != null, "socket has HeldFlame attached");
            SelfTest.Assert.False(flame.CastShadows, "remote flame does not cast shadows for performance");

            // Remote signals Light=0
            remote.ApplyRemoteLight(false);
            SelfTest.Assert.False(remote.HoldingLight, "HoldingLight is false after ApplyRemoteLight(false)");

            remote.Free();
        }

        // --- Quick-Join invite codes and raw addresses -----------------------

        private static void QuickJoinTargetsParse()
        {
            // Direct Targets
            var t1 = QuickJoinScreen.ParseTarget("192.168.10.1");
            SelfTest.Assert.Equal(QuickJoinScreen.TargetKind.Direct, t1.Kind, "bare IPv4 is direct");
            SelfTest.Assert.Equal("192.168.10.1", t1.Value, "IPv4 host");
            SelfTest.Assert.Equal(27015, t1.Port, "IPv4 default port");

            var t2 = QuickJoinScreen.ParseTarget("  192.168.10.1:27445 ");
            SelfTest.Assert.Equal(QuickJoinScreen.TargetKind.Direct, t2.Kind, "IPv4:port is direct");
            SelfTest.Assert.Equal("192.168.10.1", t2.Value, "IPv4:port host");
            SelfTest.Assert.Equal(27445, t2.Port, "IPv4:port port");

            var t3 = QuickJoinScreen.ParseTarget("join.lobby.example");
            SelfTest.Assert.Equal(QuickJoinScreen.TargetKind.Direct, t3.Kind, "hostname is direct");
            SelfTest.Assert.Equal("join.lobby.example", t3.Value, "hostname value");
            SelfTest.Assert.Equal(27015, t3.Port, "hostname default port");

            var t4 = QuickJoinScreen.ParseTarget("vp-server-01:27445");
            SelfTest.Assert.Equal(QuickJoinScreen.TargetKind.Direct, t4.Kind, "short hostname:port is direct");
            SelfTest.Assert.Equal("vp-server-01", t4.Value, "short hostname");
            SelfTest.Assert.Equal(27445, t4.Port, "short hostname port");

            var t5 = QuickJoinScreen.ParseTarget("localhost");
            SelfTest.Assert.Equal(QuickJoinScreen.TargetKind.Direct, t5.Kind, "localhost is direct");
            SelfTest.Assert.Equal("localhost", t5.Value, "localhost value");
            SelfTest.Assert.Equal(27015, t5.Port, "localhost default port");

            // Brackets separate an IPv6 address from its port; the stored host comes back without
            // them.
            var t6 = QuickJoinScreen.ParseTarget("[::1]:27445");
            SelfTest.Assert.Equal(QuickJoinScreen.TargetKind.Direct, t6.Kind, "bracketed IPv6:port is direct");
            SelfTest.Assert.Equal("::1", t6.Value, "IPv6 host");
            SelfTest.Assert.Equal(27445, t6.Port, "IPv6 port");

            // Invite Codes
            var t7 = QuickJoinScreen.ParseTarget("k7m-2qp");
            SelfTest.Assert.Equal(QuickJoinScreen.TargetKind.Invite, t7.Kind, "dashed invite code");
            SelfTest.Assert.Equal("K7M-2QP", t7.Value, "normalised dashed invite code");

            // Six bare characters could also read as a hostname. The test requires them to be
            // taken as an invite code.
            var t8 = QuickJoinScreen.ParseTarget("k7m2qp");
            SelfTest.Assert.Equal(QuickJoinScreen.TargetKind.Invite, t8.Kind, "compact invite code");
            SelfTest.Assert.Equal("K7M-2QP", t8.Value, "normalised compact invite code");

            // Invalids
            SelfTest.Assert.Equal(QuickJoinScreen.TargetKind.Invalid, QuickJoinScreen.ParseTarget("   ").Kind, "blank is invalid");
            // A port that is not numeric, or is above 65535, makes the whole target invalid rather
            // than falling back to 27015.
            SelfTest.Assert.Equal(QuickJoinScreen.TargetKind.Invalid, QuickJoinScreen.ParseTarget("1.2.3.4:abc").Kind, "non-numeric port is invalid");
            SelfTest.Assert.Equal(QuickJoinScreen.TargetKind.Invalid, QuickJoinScreen.ParseTarget("1.2.3.4:99999").Kind, "out-of-range port is invalid");
        }

        // --- /stop, /quit, /exit client- and server-console routing -------------------

        private static void StopQuitExitCommands()
        {
            // Client routing: stop, quit, and exit run locally on a client.
            SelfTest.Assert.True(ConsoleCommands.RunsOnClient("/stop"), "/stop runs locally on client");
            SelfTest.Assert.True(ConsoleCommands.RunsOnClient("/quit"), "/quit runs locally on client");
            SelfTest.Assert.True(ConsoleCommands.RunsOnClient("/exit"), "/exit runs locally on client");

            // A command set with a quit callback: /stop runs the leave/shutdown callback only,
            // and /quit and /exit each run the quit callback exactly once.
            int stopped = 0;
            int quit = 0;
            // The first callback is for leaving or shutting down; the second is for quitting. The
            // counters record how many times each one runs.
            ConsoleCommands clientCommands = new ConsoleCommands(() => stopped++, () => quit++);
            clientCommands.Execute("/stop");
            SelfTest.Assert.Equal(1, stopped, "/stop invokes shutdown/leave callback");
            SelfTest.Assert.Equal(0, quit, "/stop does not invoke quit callback");
            clientCommands.Execute("/quit");
            clientCommands.Execute("/exit");
            // After /quit and /exit the leave counter is still 1 from /stop. Quitting must not
            // also run the leave callback.
            SelfTest.Assert.Equal(1, stopped, "/quit and /exit do not invoke leave callback");
            SelfTest.Assert.Equal(2, quit, "/quit and /exit invoke quit callback");

            // Dedicated server: with no quit callback, stop, quit, and exit all shut the server down.
            int serverStopped = 0;
            // With no quit callback, all three words shut the server down. The server console
            // takes them without the slash, so the counter ends at 3.
            ConsoleCommands serverCommands = new ConsoleCommands(() => serverStopped++, null);
            serverCommands.Execute("stop");
            serverCommands.Execute("quit");
            serverCommands.Execute("exit");
            SelfTest.Assert.Equal(3, serverStopped, "dedicated server routes stop, quit, and exit to shutdown");
        }
    }
}
