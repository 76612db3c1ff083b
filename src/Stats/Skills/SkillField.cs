using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Stats.Skills;

/// <summary>
/// Authoritative skill keeper for one World. Keeps every player's ledger, grants XP from
/// gameplay events, applies the death loss, and narrows the ledger onto the same wire every
/// other record uses. Each client's Skill Book is a dumb display fed by messages, with no
/// local advancement.
/// </summary>
/// <remarks>
/// Boundary note: deaths, kills, teams and delivery all flow through the host and
/// GameSession already. The hooks that pass peer ids are server-side: nothing on clients
/// calls them.
/// </remarks>
public sealed partial class SkillField : Node
{
    public const string NodeName = "SkillField";

    /// <summary>Seconds between skill syncs.</summary>
    public const double SyncInterval = 1.0;

    /// <summary>Seconds between movement samples for the travel-source skills.</summary>
    public const double MoveSampleInterval = 0.25;

    /// <summary>Per-second speed cap for body travel.</summary>
    public const float MaxBodySpeed = 9f;

    /// <summary>A creature this close can hear the sneak.</summary>
    public const float SneakWitnessRadius = 30f;

    /// <summary>A grounded walk within this distance of a creature print is tracking, not
    /// walking.</summary>
    public const float TrailRadius = 3f;

    /// <summary>How long a print still reads as fresh for a reader standing on it.</summary>
    public const float TrailReader = 0.5f;

    /// <summary>Load, as a share of the body's limit, that counts as conditioning work.</summary>
    public const float HeavyLoadShare = 0.5f;

    /// <summary>Per-second speed cap for a body piloting a vehicle. Driving growth is earned
    /// at power the player commanded; a hull that out-runs this is being dragged or falling.</summary>
    public const float MaxVehicleSpeed = 100f;

    /// <summary>Downward reach when reading what a moving hull rests on.</summary>
    public const float CarrierProbe = 4f;

    /// <summary>Seconds between publishing what each peer may see of the others.</summary>
    public const double OthersInterval = 2.0;

    public const string ChoppingTag = "chopping";

    /// <summary>Server-wide multiplier on every grant.</summary>
    public static float ServerRate { get; set; } = 1f;

    /// <summary>
    /// What one peer is told about another: the main-skill number for anyone, and the full
    /// list only to a teammate.
    /// </summary>
    public sealed record PeerSkills(int MainLevel, SkillSet? Skills);

    public required GameSession Session { get; init; }
    public static SkillField? Current { get; private set; }

    private readonly Dictionary<long, PeerSkills> _others = new();
    private readonly Dictionary<long, string> _othersSent = new();
    private readonly Dictionary<long, Mover> _movers = new();

    /// <summary>What each other peer's skills currently read, already narrowed.
    /// <see cref="OthersChanged"/> fires on every change.</summary>
    public IReadOnlyDictionary<long, PeerSkills> Others => _others;
    public event System.Action? OthersChanged;

    private bool IsAuthority => Session.IsAuthority;
    private double _othersTimer;

    public override void _EnterTree() => Current = this;

    public override void _ExitTree()
    {
        // Clears the static only if it still points here, so a newer SkillField that entered first
        // is not unset.
        if (Current == this) Current = null;
    }

    /// <summary>Whether the peer's body carries a held item of the tag, the way the body's
    /// chop attack finds it. Server truth, since bodies exist only there.</summary>
    public bool Wields(long peer, string tag)
    {
        if (!Session.Bodies.TryGetValue(peer, out Node3D? body)) return false;
        return body is PlayerController pc && pc.HeldItemTagged(tag);
    }

    // ---- Granting -------------------------------------------------------------------------

    private double _syncTimer;
    private double _moveTimer;

    /// <summary>
    /// Credits one event. The only server-side mutation that raises a level. Returns the XP
    /// actually granted.
    /// </summary>
    public float Grant(long peer, string skillId, string xpEvent, float times = 1f)
    {
        // Peer ids of zero or below are never credited.
        if (!IsAuthority || peer <= 0) return 0f;
        SkillDefinition? skill = SkillDatabase.Get(skillId);
        if (skill == null ||
            Session.Host == null ||
            !Session.Host.TryGetPlayer(peer, out PlayerSession? player) ||
            player.Skills == null)
            return 0f;
        SkillSet set = player.Skills;

        // Worked example: an event worth 2 XP at times 1.5, both rates 1 and comfort 0.8 grants 2
        // × 1.5 × 0.8 = 2.4.
        float granted = skill.XpFor(xpEvent) * times * SkillDatabase.Rate * ServerRate * ComfortOf(peer);
        // A zero, negative or non-finite product returns before anything is marked dirty, so a bad
        // rate can never write NaN into a ledger.
        if (granted <= 0f || !float.IsFinite(granted)) return 0f;

        int had = set.Level(skillId);
        int gained = set.Award(skillId, granted);
        // Marked dirty even when no level was gained, so partial XP progress still syncs on the
        // next flush.
        player.SkillsDirty.Add(skillId);
        if (gained > 0)
        {
            GD.Print($"[skills] {player.DisplayName} {skill.Name} {had} -> {set.Level(skillId)}");
            // Setting the timer to the full interval makes the next physics tick flush at once, so
            // a level-up reaches the Skill Book without waiting up to a second.
            _syncTimer = SyncInterval;
        }
        return granted;
    }

    /// <summary>A strike the body landed on a creature. Server side.</summary>
    public void CreatureHit(long peer, int tier, bool head, bool killed)
    {
        if (!IsAuthority || !Session.Bodies.TryGetValue(peer, out Node3D? body)) return;
        if (body is not PlayerController pc) return;
        SkillDefinition? skill = HandSkill(pc);
        if (skill == null) return;

        float times = Challenge(tier);
        Grant(peer, skill.Id, "hit", times);
        // Head and kill are separate grants on top of the hit, so a killing head strike makes
        // three grants at the same challenge.
        if (head) Grant(peer, skill.Id, "head", times);
        if (killed) Grant(peer, skill.Id, "kill", times);
    }

    /// <summary>
    /// How this peer's levels scale another system's value: one plus the skill's effect,
    /// never below 0.05. Server side.
    /// </summary>
    public float HostFactor(long peer, string skillId, string effect)
    {
        // Worked example: an effect of -0.3 gives 0.7, and -2 gives 0.05, so a scaled value never
        // reaches zero or turns negative.
        return Mathf.Max(0.05f, 1f + HostEffect(peer, skillId, effect));
    }

    /// <summary>The skill's plain effect points for this peer; zero off the host or without a ledger.</summary>
    public float HostEffect(long peer, string skillId, string effect)
    {
        if (!IsAuthority ||
            Session.Host == null ||
            !Session.Host.TryGetPlayer(peer, out PlayerSession? player) ||
            player.Skills == null)
            return 0f;
        return player.Skills.Effect(skillId, effect);
    }

    /// <summary>Growth pays for effort, not for comfort: the body's comfort scales what
    /// every grant is worth.</summary>
    private float ComfortOf(long peer)
    {
        if (!Session.Bodies.TryGetValue(peer, out Node3D? body)) return 1f;
        PlayerVitals? vitals = body.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        // With no body or no vitals node, comfort leaves the grant unscaled.
        return vitals == null ? 1f : SkillDatabase.ComfortFactor(vitals.CurrentComfort);
    }

    /// <summary>Called with the tier of the creature that died under the peer's blow.</summary>
    public void KillCredit(long peer, int tier)
    {
        if (!IsAuthority || !Session.Bodies.TryGetValue(peer, out Node3D? body)) return;
        if (body is not PlayerController pc) return;
        SkillDefinition? skill = HandSkill(pc);
        if (skill != null) Grant(peer, skill.Id, "kill", Challenge(tier));
    }

    /// <summary>The body's attacking skill from what it holds; at a mounted gun no skill is
    /// credited.</summary>
    internal static SkillDefinition? HandSkill(PlayerController body)
    {
        return HandSkill(body.HeldItemId, body.MountedGun != null);
    }

    internal static SkillDefinition? HandSkill(string heldItemId, bool atMountedGun)
    {
        return atMountedGun ? null : SkillDatabase.ForItem(heldItemId);
    }

    /// <summary>The toughness dial, clamped between half and triple.</summary>
    public static float Challenge(int tier) => Mathf.Clamp(1f + 0.5f * (tier - 1), 0.5f, 3f);

    private void SampleMovement(float dt)
    {
        foreach ((long peer, Node3D body) in Session.Bodies)
        {
            if (body is not PlayerController pc ||
                !GodotObject.IsInstanceValid(pc))
                continue;
            Vector3 now = pc.GlobalPosition;
            if (!_movers.TryGetValue(peer, out Mover? mover))
            {
                // On first sight only the baseline is recorded, so the spawn position and any
                // jumps already counted are never credited as fresh work.
                _movers[peer] = new Mover
                {
                    Last = now,
                    WasDead = pc.IsDead,
                    Jumps = pc.Jumps,
                };
                continue;
            }

            Vector3 delta = now - mover.Last;
            mover.Last = now;

            int jumps = pc.Jumps - mover.Jumps;
            mover.Jumps = pc.Jumps;

            // Death folds into the same sweep that reads position: no call site to miss, and
            // the grace is checked once where the result is applied.
            if (pc.IsDead != mover.WasDead)
            {
                // WasDead is updated before OnDied, and only the alive-to-dead edge triggers the
                // loss, so a body lying dead across many samples loses skills once.
                mover.WasDead = pc.IsDead;
                if (pc.IsDead) OnDied(peer);
            }
            if (pc.IsDead) continue;

            // Seated, the travel belongs to the seat: the walking skills mean nothing there.
            if (pc.IsSeated)
            {
                // While seated, only the helm skill can grow; the walking, sneaking and load
                // skills below are skipped.
                if (HelmXp(pc, (float)delta.Length(), dt) is { } helm)
                    Grant(peer, helm.Skill, helm.Event, helm.Times);
                continue;
            }

            // Jumps are the counter difference since the last sample, capped at two per sample.
            if (jumps > 0) Grant(peer, "jumping", "jump", Mathf.Min(jumps, 2));

            // The < velocity * dt * headroom test that keeps ladders, portals and grapple
            // snaps out.
            float maxStep = MaxBodySpeed * dt;

            if (pc.Medium == PlayerController.MovementMedium.Water)
            {
                float travel = (float)delta.Length();
                if (travel > 0.05f && travel <= maxStep * 2f)
                    Grant(peer, "swim", "swimMeter", Mathf.Min(travel, maxStep));
                continue;
            }
            if (pc.Medium != PlayerController.MovementMedium.Ground) continue;
            // Ground travel is measured flat, so falling or climbing adds nothing. Swimming above
            // uses the full 3D length.
            float planar = (float)new Vector2(delta.X, delta.Z).Length();
            // The 0.05 m floor keeps standing jitter from earning XP.
            if (planar <= 0.05f || planar > maxStep * 2f) continue;
            planar = Mathf.Min(planar, maxStep);

            if (pc.IsCrouching)
            {
                bool near = AnimalField.Current?.Nearest(now, SneakWitnessRadius, true) != null;
                Grant(peer, "sneaking", near ? "nearCreature" : "crouchMeter", planar);
            }
            if (AnimalField.Current is { } life &&
                life.Spoor.Freshest(now,
                    TrailRadius,
                    AnimalField.SpoorClock,
                    TrailReader,
                    -1d,
                    null,
                    out _))
                Grant(peer, "tracking", "trailMeter", planar);
            if (IsHeavilyLoaded(pc)) Grant(peer, "conditioning", "loadedMeter", planar);

            if (pc.IsSprinting) Grant(peer, "run", "sprintMeter", planar);
            else if (!pc.IsCrouching && planar / dt > pc.WalkSpeed + 0.5f)
                Grant(peer, "run", "jogMeter", planar);
        }

        // Drop samples for peers that left so a slot does not inherit a stale baseline.
        if (_movers.Count > Session.Bodies.Count)
        {
            var stale = new List<long>();
            foreach (long peer in _movers.Keys)
                if (!Session.Bodies.ContainsKey(peer)) stale.Add(peer);
            foreach (long peer in stale) _movers.Remove(peer);
        }
    }

    /// <summary>
    /// The helm-skill growth one stretch of travel earns a pilot, or nothing: the skill only
    /// counts while the vehicle's own engine is burning. A hull resting on a carrier mines
    /// nothing either: its speed is the heave it rides, not the pilot's agency.
    /// </summary>
    internal static (string Skill, string Event, float Times)? HelmXp(PlayerController body, float moved, float dt)
    {
        // The checks run cheapest first, so the ray in IsCarried is cast only when everything else
        // already qualifies.
        if (!body.IsPiloting
            || body.CurrentSeat?.Vehicle is not { EngineOn: true } vehicle
            || vehicle.SkillId is not { } helmSkill
            || HelmEvent(helmSkill) is not { } helmEvent
            || HelmXp(helmSkill, moved, dt) is not var (credited, _, times)
            || IsCarried(vehicle))
        {
            return null;
        }
        return (credited, helmEvent, times);
    }

    /// <summary>
    /// Whether the vehicle rests on a carrier: a short ray down through its middle. Server-side:
    /// the host reads the direct state of the world its hulls are bodies in.
    /// </summary>
    private static bool IsCarried(Vehicle vehicle)
    {
        return vehicle.IsInsideTree()
            && RestsOnVehicle(vehicle.GetWorld3D().DirectSpaceState, vehicle.HullMiddle, vehicle.GetRid());
    }

    /// <summary>True when a short ray straight down from the point meets a body on the
    /// carrier layer.</summary>
    internal static bool RestsOnVehicle(PhysicsDirectSpaceState3D space, Vector3 from, Rid self)
    {
        // Casts down CarrierProbe units from the hull middle and excludes the vehicle's own body,
        // so the hull cannot count as its own carrier.
        var below = Rays.Cast(space, from, from + Vector3.Down * CarrierProbe, 5245633u, self, false);
        // Only a collider with the tested layer bit set counts. No hit, or any other hit, means
        // not carried.
        return below.Collider is CollisionObject3D support && (support.CollisionLayer & 2048u) != 0;
    }

    /// <summary>
    /// The helm-skill credit one stretch earns at that skill, or nothing when the stretch is
    /// implausible (a standstill or a hull falling away) or the skill trains no ride.
    /// </summary>
    internal static (string Skill, string Event, float Times)? HelmXp(string skill, float moved, float dt)
    {
        float maxStep = MaxVehicleSpeed * dt;
        // Worked example: at dt 0.25 the cap is 100 × 0.25 = 25. A 30 m stretch is credited as 25,
        // anything over 50 earns nothing, and 0.1 m or less is a standstill.
        if (moved <= 0.1f || moved > maxStep * 2f) return null;
        string? helmEvent = HelmEvent(skill);
        if (helmEvent == null) return null;
        return (skill, helmEvent, Mathf.Min(moved, maxStep));
    }

    /// <summary>Which ledger event a helm skill id trains. The three are the whole vehicle
    /// growth track.</summary>
    internal static string? HelmEvent(string skill) => skill switch
    {
        "driving" => "driveMeter",
        "seamanship" => "helmMeter",
        "piloting" => "flyMeter",
        _ => null,
    };

    /// <summary>Loaded past the share of its limit.</summary>
    private static bool IsHeavilyLoaded(PlayerController body)
    {
        PlayerInventory? inv = body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
        // A zero limit never reads as loaded. With a limit of 40, a weight above 20 counts.
        return inv != null && inv.CarryLimit > 0f && inv.TotalWeight > inv.CarryLimit * HeavyLoadShare;
    }

    /// <summary>Applies the death loss to every skill, at most once per grace window: a death
    /// inside the grace loses nothing.</summary>
    private void OnDied(long peer)
    {
        if (Session.Host == null ||
            !Session.Host.TryGetPlayer(peer, out PlayerSession? player) ||
            player.Skills == null)
            return;

        // Seconds since engine start, the same clock SkillGraceUntil is stored in.
        double now = Time.GetTicksMsec() / 1000.0;
        if (player.SkillGraceUntil > now)
        {
            GD.Print($"[skills] {player.DisplayName} died inside the grace; no skill lost");
            return;
        }
        // The grace is stamped before the loss is applied, so a second death within
        // DeathGraceSeconds loses nothing.
        player.SkillGraceUntil = now + SkillDatabase.DeathGraceSeconds;

        float multiplier = SkillDatabase.DeathLoss(DifficultyRules.Active);
        player.Skills.ApplyDeathLoss(multiplier);
        foreach (string id in player.Skills.Entries.Keys) player.SkillsDirty.Add(id);
        GD.Print($"[skills] {player.DisplayName} died: every skill lost {multiplier:P0}");
        // SendFull pushes the whole ledger as a full replace and clears the dirty set that was
        // just filled.
        SendFull(player);
    }

    // ---- Syncing --------------------------------------------------------------------------

    public override void _PhysicsProcess(double delta)
    {
        if (!IsAuthority || Session.Host == null) return;

        _moveTimer += delta;
        if (_moveTimer >= MoveSampleInterval)
        {
            // Passes the time actually accumulated rather than the nominal interval, so the speed
            // caps scale with it; resetting to zero then drops any overshoot.
            SampleMovement((float)_moveTimer);
            _moveTimer = 0;
        }

        _othersTimer += delta;
        if (_othersTimer >= OthersInterval)
        {
            _othersTimer = 0;
            PublishOthers();
        }

        _syncTimer += delta;
        if (_syncTimer < SyncInterval) return;
        _syncTimer = 0;

        foreach (PlayerSession player in Session.Host.Players)
        {
            if (player.Skills is not SkillSet set || player.SkillsDirty.Count == 0) continue;
            // Named delta2 because delta is the frame time parameter.
            var delta2 = new Godot.Collections.Dictionary();
            foreach (string id in player.SkillsDirty)
                delta2[id] = SkillSet.Wire(set.Get(id));
            // Each delta carries the current wire form of every touched skill rather than an
            // increment, so a repeated or lost-then-resent value stays correct.
            player.SkillsDirty.Clear();
            Deliver(player.PeerId, delta2, false);
        }
    }

    /// <summary>
    /// The view one viewer may read: the main-skill number for anyone, the full levels only
    /// from a teammate.
    /// </summary>
    public static Godot.Collections.Dictionary ViewFor(
        long viewer, IEnumerable<(long Peer, SkillSet Skills)> players, System.Func<long, long, bool> sameTeam)
    {
        var view = new Godot.Collections.Dictionary();
        foreach ((long peer, SkillSet skills) in players)
        {
            if (peer == viewer) continue;
            view[peer] = new Godot.Collections.Array
            {
                skills.MainLevel(),
                sameTeam(viewer, peer) ? skills.ToDictionary() : new Godot.Collections.Dictionary(),
            };
        }
        return view;
    }

    private void PublishOthers()
    {
        GameHost? host = Session.Host;
        if (host == null) return;
        var players = new List<(long, SkillSet)>();
        foreach (PlayerSession session in host.Players)
            if (session.Skills is SkillSet set) players.Add((session.PeerId, set));
        TeamField? teams = TeamField.Current;
        foreach (PlayerSession player in host.Players)
        {
            if (player.IsBot) continue;
            Godot.Collections.Dictionary view =
                ViewFor(player.PeerId, players, (a, b) => teams?.SameTeam(a, b) ?? true);
            string json = Godot.Json.Stringify(view);
            // The JSON text is compared against the last send, so an unchanged view is not resent
            // every two seconds.
            if (!_othersSent.TryGetValue(player.PeerId, out string? previous) || previous != json)
            {
                _othersSent[player.PeerId] = json;
                // Peer 1 is the host itself and is handed the view directly instead of by RPC.
                // Deliver does the same for skill payloads.
                if (player.PeerId == 1) ReceiveOthers(view);
                else RpcId(player.PeerId, MethodName.OthersRpc, view);
            }
        }
        // Drop memory for vanished peers so a reconnect starts fresh.
        if (_othersSent.Count > host.Players.Count)
        {
            var gone = new List<long>();
            foreach (long peer in _othersSent.Keys)
                if (!host.TryGetPlayer(peer, out _)) gone.Add(peer);
            foreach (long peer in gone) _othersSent.Remove(peer);
        }
    }

    /// <summary>Everyone else's skill numbers, on whichever peer it arrived; fires on each change.</summary>
    public void ReceiveOthers(Godot.Collections.Dictionary view)
    {
        // Each view is complete, so clearing first removes peers that are no longer listed.
        _others.Clear();
        foreach ((Variant id, Variant value) in view)
        {
            if (value.VariantType != Variant.Type.Array) continue;
            Godot.Collections.Array entry = value.AsGodotArray();
            if (entry.Count != 2) continue;
            // The level is clamped to 0..MaxLevel whatever the sender wrote.
            int level = Mathf.Clamp(entry[0].AsInt32(), 0, SkillDatabase.MaxLevel);
            SkillSet? skills = null;
            if (entry[1].VariantType == Variant.Type.Dictionary
                && entry[1].AsGodotDictionary() is { Count: > 0 } wire)
            {
                skills = new SkillSet();
                skills.Read(wire, true);
            }
            _others[id.AsInt64()] = new PeerSkills(level, skills);
        }
        OthersChanged?.Invoke();
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void OthersRpc(Godot.Collections.Dictionary view)
    {
        // Only the authority talks here, and the view holds one small entry per peer.
        if (Multiplayer.GetRemoteSenderId() != 1 || view.Count > 64) return;
        ReceiveOthers(view);
    }

    // ---- Claiming -------------------------------------------------------------------------

    /// <summary>Present the progress a linked character came with. Host: applied here.</summary>
    public void Claim(SkillSet saved)
    {
        Godot.Collections.Dictionary payload = saved.ToDictionary();
        // On the host the claim is applied directly as peer 1.
        if (IsAuthority) ServerClaim(1, payload);
        else RpcId(1, MethodName.SubmitClaim, payload);
    }

    /// <summary>
    /// The human behind a claiming body offered a ledger. A peer without a ledger yet takes
    /// the official record if the host holds one, else the offer. Any other peer is answered
    /// with the full truth already held, which overwrites a stale offer.
    /// </summary>
    public void ServerClaim(long peer, Godot.Collections.Dictionary claimed)
    {
        if (!IsAuthority || Session.Host == null ||
            !Session.Host.TryGetPlayer(peer, out PlayerSession? player))
            return;

        // An ongoing ledger wins: a later claim cannot overwrite it.
        if (player.Skills != null) { SendFull(player); return; }

        var set = new SkillSet();
        // A record the host already holds wins over the offer, and it is consumed so it applies
        // only once.
        set.Read(player.OfficialSkills ?? claimed, true);
        player.OfficialSkills = null;
        player.Skills = set;
        // Cleared because SendFull below sends the entire ledger anyway.
        player.SkillsDirty.Clear();
        GD.Print($"[skills] {player.DisplayName} claimed {set.Entries.Count} trained skills");
        SendFull(player);
    }

    private void SendFull(PlayerSession player)
    {
        if (player.Skills is not SkillSet set) return;
        player.SkillsDirty.Clear();
        Deliver(player.PeerId, set.ToDictionary(), true);
    }

    private void Deliver(long peer, Godot.Collections.Dictionary payload, bool full)
    {
        // Negative peer ids are dropped without sending.
        if (peer < 0) return;
        if (peer == 1)
        {
            SkillBook.Current?.Receive(payload, full);
            return;
        }
        if (full) RpcId(peer, MethodName.SkillsFull, payload);
        else RpcId(peer, MethodName.SkillsChanged, payload);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitClaim(Godot.Collections.Dictionary claimed)
    {
        // A character holds a few dozen records at worst; the cap keeps a hostile offer small.
        if (!IsAuthority || claimed.Count > 256) return;
        // The claimant is taken from the RPC sender, never from the payload.
        ServerClaim(Multiplayer.GetRemoteSenderId(), claimed);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SkillsFull(Godot.Collections.Dictionary skills)
    {
        // Only the host grows skills; a delta or an opening hand from anyone else is a lie.
        if (Multiplayer.GetRemoteSenderId() != 1) return;
        SkillBook.Current?.Receive(skills, true);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SkillsChanged(Godot.Collections.Dictionary skills)
    {
        if (Multiplayer.GetRemoteSenderId() != 1) return;
        SkillBook.Current?.Receive(skills, false);
    }

    /// <summary>Per-player movement sample state.</summary>
    private sealed class Mover
    {
        public Vector3 Last;
        public bool WasDead;
        public int Jumps;
    }
}
