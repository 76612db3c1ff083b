using System.Collections.Generic;
using System;
using Godot;

namespace Zalteno.Core.Net;

/// <summary>
/// Keeps every participant's team, answers who shares with whom and who may harm whom,
/// remembers the team a character was on so that rejoining puts them back, and lets a
/// player change teams. The authority side keeps the roster and pushes it to clients.
/// <see cref="Teams"/> is the local copy keyed by peer id, 0 being unassigned.
/// </summary>
public sealed partial class TeamField : Node
{
    public const string NodeName = "TeamField";
    /// <summary>
    /// The authority rescans players and rules at most every half second of physics time.
    /// </summary>
    const double PollInterval = 0.5;
    /// <summary>Seconds between team changes, to stop flicking back and forth.</summary>
    public const double ChangeCooldown = 10;

    /// <summary>The running one, when there is one. Everything ask through here.</summary>
    public static TeamField Current { get; private set; }

    public required GameSession Session { get; init; }
    double _poll;
    /// <summary>
    /// The features the current rules were read from; null until they were first read.
    /// </summary>
    string? _rulesFrom;
    /// <summary>
    /// Holds the default until the first read, and on clients until the first roster arrives.
    /// </summary>
    SessionRules _rules = SessionRules.Default;

    /// <summary>
    /// The rules of the current session, read from its features.
    /// </summary>
    public SessionRules Rules
    {
        get
        {
            // A host catches up with changed features before answering.
            if (Session!.IsHosting && _rulesFrom != Session.Features) RefreshRules();
            return _rules;
        }
        private set => _rules = value;
    }

    /// <summary>Raised when the roster changes, so the buttons catch up.</summary>
    public event Action? RosterChanged;
    /// <summary>Whether this side owns the roster.</summary>
    bool IsAuthority => Session!.IsAuthority;

    /// <summary>
    /// Peer id to team. Always written together with PlayerSession.Team in Place.
    /// </summary>
    readonly Dictionary<long, int> _teams = [];
    /// <summary>The team each character was last on, keyed by player id and character id.</summary>
    readonly Dictionary<string, int> _remembered = new(StringComparer.Ordinal);
    /// <summary>
    /// Seconds of the last accepted request per peer; dropped when the peer leaves.
    /// </summary>
    readonly Dictionary<long, double> _lastChange = [];

    public IReadOnlyDictionary<long, int> Teams => _teams;

    /// <summary>
    /// Unknown peers read as 0, unassigned.
    /// </summary>
    public int TeamOf(long peer) => _teams.GetValueOrDefault(peer, 0);

    /// <summary>
    /// Whether these two are on the same side. With at most one team everyone shares;
    /// a player always shares with themselves; otherwise both need the same assigned team.
    /// </summary>
    public bool SharesWith(long a, long b) => Shares(Rules.Teams, a == b, TeamOf(a), TeamOf(b));

    /// <summary>
    /// The rule behind <see cref="SharesWith"/> on plain values, for callers without a roster.
    /// </summary>
    public static bool Shares(int teams, bool self, int teamA, int teamB) =>
        teams <= 1 || self || (teamA > 0 && teamA == teamB);

    /// <summary>
    /// Unlike SharesWith, this ignores the team count, so unassigned players only match themselves.
    /// </summary>
    public bool SameTeam(long a, long b)
    {
        if (a == b) return true;
        var teamA = TeamOf(a);
        return teamA > 0 && teamA == TeamOf(b);
    }

    /// <summary>Whether <paramref name="attacker"/>'s blows can reach <paramref name="victim"/> under these rules.</summary>
    public bool CanHarm(long attacker, long victim) =>
        attacker != victim && Rules.CanHarm(TeamOf(attacker), TeamOf(victim));

    public override void _EnterTree() => Current = this;
    public override void _ExitTree()
    {
        // Cleared only while still the current one, so a newer instance that entered first stays
        // registered.
        if (ReferenceEquals(Current, this)) Current = null;
    }

    /// <summary>
    /// The least represented team, numbered from 1; ties go to the lower team.
    /// </summary>
    public static int PickTeam(IReadOnlyList<int> counts)
    {
        // For counts [2,1,1], index 1 wins and team 2 is returned; an empty list returns 1.
        var least = 0;
        for (var team = 1; team < counts.Count; team++)
            if (counts[team] < counts[least]) least = team;
        return least + 1;
    }

    /// <summary>
    /// Whether <paramref name="from"/> may move to <paramref name="to"/> against
    /// <paramref name="counts"/>: the target has to exist and differ, and where players
    /// fight each other it may not end more than one above the smallest team.
    /// </summary>
    public static bool MayMove(SessionRules rules, IReadOnlyList<int> counts, int from, int to)
    {
        if (to < 1 || to > rules.Teams || to == from) return false;
        if (!rules.IsPvP) return true;
        // Works on a copy so the caller's counts stay untouched.
        var after = new int[counts.Count];
        for (var i = 0; i < counts.Count; i++) after[i] = counts[i];
        // An unassigned player (0) frees no slot.
        if (from >= 1 && from <= after.Length) after[from - 1]--;
        after[to - 1]++;
        // Holds the smallest count after the move. For counts [3,2], moving 2 to 1 gives [4,1]; 4
        // - 1 = 3, so the move is refused.
        var most = int.MaxValue;
        foreach (var count in after) most = Math.Min(most, count);
        return after[to - 1] - most <= 1;
    }

    public override void _PhysicsProcess(double delta)
    {
        // Clients only mirror the roster, and nothing can be placed without a host.
        if (!IsAuthority || Session.Host is null) return;
        _poll += delta;
        if (_poll < PollInterval) return;
        _poll = 0;

        // Rules go first, so players unseated by a smaller team count are placed again in this
        // same pass.
        var changed = RefreshRules();
        var seen = new HashSet<long>();
        foreach (var player in Session.Host.Players)
        {
            seen.Add(player.PeerId);
            changed |= PlaceIfNew(player);
        }
        // Iterates over a copy because entries are removed inside the loop.
        foreach (var peer in new List<long>(_teams.Keys))
            if (!seen.Contains(peer))
            {
                _teams.Remove(peer);
                _lastChange.Remove(peer);
                changed = true;
            }
        if (changed) Broadcast();
    }

    /// <summary>
    /// Gives a freshly joined player a team, and settles a character
    /// back onto the team they left on. A team chosen this session is never
    /// overridden by the stored one, it was decided after joining.
    /// </summary>
    public int EnsurePlaced(PlayerSession player)
    {
        if (!IsAuthority) return player.Team;
        // Non-short-circuit | so placement still runs when the rules changed.
        if (RefreshRules() | PlaceIfNew(player)) Broadcast();
        return player.Team;
    }

    /// <summary>
    /// Rereads the rules when the session's features changed, and reports whether they did.
    /// Players on a team that no longer exists are unseated so they get placed again.
    /// </summary>
    internal bool RefreshRules()
    {
        if (_rulesFrom == Session!.Features) return false;
        _rulesFrom = Session.Features;
        Rules = SessionRules.FromFeatures(Session.Features);
        GD.Print($"[teams] {Rules.Describe()}");
        var host = Session.Host;
        if (host is not null)
            foreach (var player in host.Players)
                if (player.Team > Rules.Teams)
                {
                    // Team 0 makes PlaceIfNew treat them as new. Their remembered team is kept.
                    player.Team = 0;
                    _teams.Remove(player.PeerId);
                }
        Session.Listing?.Refresh();
        return true;
    }

    /// <summary>Places a player who has no team yet; true when the roster changed.</summary>
    bool PlaceIfNew(PlayerSession player)
    {
        if (player.Team != 0) return false;
        var saved = Rejoining(player);
        // A remembered team is reused only if it still exists and, in PvP, joining it keeps the
        // balance.
        var team = saved > 0 && saved <= Rules.Teams && (!Rules.IsPvP || MayMove(Rules, Counts(), 0, saved))
            ? saved
            : PickTeam(Counts());
        Place(player, team);
        GD.Print($"[teams] {player.DisplayName} joins {SessionRules.TeamName(team)}");
        return true;
    }

    // --- setting it ---

    /// <summary>Host-side: puts a player on a team without asking. True on success.</summary>
    public bool ServerAssign(long peer, int team)
    {
        if (!IsAuthority || Session!.Host is null ||
            !Session.Host.TryGetPlayer(peer, out var player)) return false;
        // Skips the balance check and the cooldown, and does not restart the cooldown.
        if (team is < 1 || team > Rules.Teams) return false;
        Place(player, team);
        Broadcast();
        return true;
    }

    void ServerRequest(long peer, int team)
    {
        if (Session!.Host is null || !Session.Host.TryGetPlayer(peer, out var player)) return;

        // A cooldown between changes.
        var now = Godot.Time.GetTicksMsec() / 1000.0;
        if (_lastChange.TryGetValue(peer, out var last) && now - last < ChangeCooldown)
        {
            Session.SendCommandReply(peer,
                $"Wait {Math.Ceiling(ChangeCooldown - (now - last))} s before changing team again.");
            return;
        }

        if (!MayMove(Rules, Counts(), player.Team, team))
        {
            Session.SendCommandReply(peer,
                team >= 1 && team <= Rules.Teams
                    ? $"{SessionRules.TeamName(team)} is full: teams may differ by one player at most."
                    : $"There is no {SessionRules.TeamName(team)} here.");
            return;
        }
        // Only accepted moves restart the cooldown.
        _lastChange[peer] = now;
        Place(player, team);
        Broadcast();
        Session.BroadcastChat("*", $"{player.DisplayName} joined {SessionRules.TeamName(team)}.");
    }

    /// <summary>Authority only: moves a player and remembers it where there is a character.</summary>
    void Place(PlayerSession player, int team)
    {
        player.Team = team;
        _teams[player.PeerId] = team;
        // Bots are not remembered.
        if (player.IsBot)
        {
            Session!.Bots?.OnTeamChanged(player.PeerId);
            return;
        }
        var key = Key(player);
        // Without both a player id and a character id, nothing is remembered or saved.
        if (key.Length <= 0) return;
        _remembered[key] = team;
        Session!.Host?.SaveTeam(player, team);
    }

    /// <summary>The team a character was on before, per memory, then what the character carries.</summary>
    int Rejoining(PlayerSession player)
    {
        var key = Key(player);
        if (key.Length <= 0) return 0;
        // This session's memory wins over what the host saved for the character.
        return _remembered.TryGetValue(key, out var team)
            ? team
            : Session!.Host?.SavedTeamOf(player) ?? 0;
    }

    /// <summary>Players per team, indexed by team - 1.</summary>
    int[] Counts()
    {
        // Unassigned players and teams beyond the current count are not counted.
        var counts = new int[Rules.Teams];
        foreach (var team in _teams.Values)
            if (team >= 1 && team <= counts.Length) counts[team - 1]++;
        return counts;
    }

    static string Key(PlayerSession p) =>
        p.PlayerId.Length > 0 && p.CharacterId.Length > 0 ? $"{p.PlayerId}/{p.CharacterId}" : "";

    void Broadcast()
    {
        var roster = new Godot.Collections.Dictionary();
        foreach (var (peer, team) in _teams)
            roster[peer] = team;
        RosterChanged?.Invoke();
        var host = Session!.Host;
        if (host is null) return;
        // The rules travel with the roster so a client knows the mode as soon as the first roster lands.
        foreach (var player in host.Players)
            if (player.PeerId != 1 && !player.IsBot)
                RpcId(player.PeerId, MethodName.RosterRpc,
                    (int)Rules.Mode, Rules.Teams, roster);
    }

    /// <remarks>
    /// Asks to join a team; the host checks the request and replies when it refuses.
    /// </remarks>
    public void RequestTeam(int team)
    {
        // The host's own request skips the network and goes in as peer 1.
        if (IsAuthority) ServerRequest(1, team);
        else RpcId(1, MethodName.SubmitTeam, team);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void SubmitTeam(int team)
    {
        if (IsAuthority) ServerRequest(Multiplayer.GetRemoteSenderId(), team);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void RosterRpc(
        int mode,
        int teams,
        Godot.Collections.Dictionary roster)
    {
        // Accepts rosters only from peer 1. The authority keeps its own copy.
        if (IsAuthority || Multiplayer.GetRemoteSenderId() != 1) return;
        Rules = SessionRules.Make((PlayMode)mode, teams);
        _teams.Clear();
        foreach (var (id, team) in roster)
            _teams[id.AsInt64()] = Math.Clamp(team.AsInt32(), 0, 3);
        RosterChanged?.Invoke();
    }
}
