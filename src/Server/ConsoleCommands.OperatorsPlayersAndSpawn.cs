/*
 * Console commands for operators, help text, session status and rules, teams, spawning, and the
 * pressure readout. Every command is a method that takes the split argument words and returns the
 * text to print; none of them throws for bad input, and refusals come back as messages. They all
 * read the running world through `GameSession.Current`, its `Host`, and the
 * `TeamField`/`PressureField` singletons, so each one first checks which of those exist. The
 * `spawn` entry point sends work to the item, animal, vehicle or bot handler. `pvp` and `teams`
 * both change the session rules through the shared `SetRules`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Server;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Server;

public sealed partial class ConsoleCommands
{
    // -----------------------------------------------------------------------
    // operators

    static string OpsList()
    {
        // Operators are stored on the host, so a client or an idle console with no host gets a
        // plain refusal instead of an empty list.
        var host = GameSession.Current?.Host;
        if (host == null)
        {
            return "No world is running.";
        }

        // The roster is copied into an array so it can be checked for emptiness and then
        // enumerated.
        var ops = new System.Collections.Generic.List<OperatorList.Entry>();
        ops.AddRange(host.Operators.All);
        var all = ops.ToArray();
        if (all.Length == 0)
        {
            return "Nobody is an operator. 'op <player>' makes one.";
        }

        // The console on the server or the overlay runs with `Caller == null`, so it shows
        // the real id. A player asking gets the truncated form, the same as `id`.
        var showFull = Caller == null || Caller.IsLocalHost;

        return string.Join(
            '\n',
            all.Select(e =>
            {
                // A player counts as online when any connected player has the same id, whatever
                // name the roster entry stored.
                var online = host.Players.Any(p => p.PlayerId == e.PlayerId);
                // Other askers see the first six characters of the id followed by an ellipsis.
                var id = showFull ? e.PlayerId : e.PlayerId[..6] + "…";
                // Entries with an empty name are shown as never having joined, so the id column is
                // the only way to identify them.
                var name = e.Name.Length > 0 ? e.Name : "(never joined)";
                // Names are padded to 24 columns so the ids line up; offline entries end with an
                // empty status column.
                return $"  {name,-24} {id}  {(online ? "online" : string.Empty)}";
            })
        );
    }

    /// <summary>
    /// Tab-completes `deop` from the operator roster rather than from `Players`.
    /// The roster is how you find someone asleep or offline, and a name that is not in it
    /// is an id that has to be retyped.
    /// </summary>
    static IEnumerable<string> CompleteDeop(string[] args, int argIndex, string prefix)
    {
        // Only the first argument is completed, and only where this process hosts the world.
        if (argIndex != 0 || GameSession.Current?.Host is not GameHost host)
        {
            return Array.Empty<string>();
        }

        // Entries with no stored name offer their id instead. The match is case-insensitive on the
        // prefix, and a name that contains a space comes back in double quotes.
        return host.Operators.All
            .Select(e => e.Name.Length > 0 ? e.Name : e.PlayerId)
            .Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(n => n.Contains(' ') ? "\"" + n + "\"" : n);
    }

    static string WhoAmI()
    {
        // The dedicated server has no player account of its own, so there is no id to print.
        if (LaunchOptions.Mode == AppMode.Server)
        {
            return "This is the server console; it is always allowed everything.";
        }

        var id = PlayerAccount.Current.Id;
        return $"Your player id is {id}. A server admin makes you an operator with: op {id}\n" +
               "Keep it to yourself otherwise: whoever has it can pass for you on servers that trust it.";
    }
    /// <summary>
    /// Clears the visible console backlog.
    /// </summary>
    string ClearCmd()
    {
        // Listeners are optional; with none attached the call does nothing. The empty result means
        // no line is added after the clear.
        OnClear?.Invoke();
        return string.Empty;
    }

    /// <summary>
    /// Matches opening and closing `color`, `b`, `i`, `u` and `url` tags, with or without an
    /// `=value`, in any letter case. Other bracketed text, including `[lb]` and `[rb]`, is left
    /// alone.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex BbcodeTagPattern = new(@"\[/?(?:color(?:=[^\]]+)?|b|i|u|url(?:=[^\]]+)?)\]", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// Hands out the single shared instance, so the pattern is built only once.
    /// </summary>
    private static System.Text.RegularExpressions.Regex BbcodeTagRegex() => BbcodeTagPattern;

    /// <summary>
    /// Removes the console's own formatting tags so help can be displayed on a client that has
    /// turned the feature off in settings. `[lb]` and `[rb]` are RichTextLabel's literal-bracket
    /// escapes, not formatting, and are restored.
    /// </summary>
    public static string StripMarkup(string text)
    {
        // Tags are removed before the escapes are turned back into brackets. For example, `[lb]b]`
        // stays as it is through the regex pass and becomes the literal text `[b]` only after it,
        // so it is not stripped.
        return string.IsNullOrEmpty(text)
                   ? string.Empty
                   : BbcodeTagRegex().Replace(text, string.Empty)
                                     .Replace("[lb]", "[")
                                     .Replace("[rb]", "]");
    }

    string Help(string[] args)
    {
        // With an argument, prints full detail for one command. The lookup uses `_byName`, so it
        // uses that dictionary's comparer.
        if (args.Length > 0)
        {
            if (!_byName.TryGetValue(args[0], out var cmd))
            {
                return $"No command called '{args[0]}'. Type 'help' for the list.";
            }

            // The usage part is left out entirely when the command takes no arguments, so no empty
            // colored span is printed.
            var usage = cmd.Usage.Length > 0 ? $" [color={ParameterColor}]{cmd.Usage}[/color]" : "";
            var nameLine = $"[color={CommandColor}]{cmd.Name}[/color]{usage}";
            var detail = $"{nameLine}\n  [color={DescriptionColor}]{cmd.Summary}[/color]";
            // The aliases line appears only when the array is non-null and has at least one entry.
            return cmd.Aliases is { Length: > 0 }
                ? detail + "\n  aliases: " + string.Join(", ", cmd.Aliases)
                : detail;
        }

        var lines = new List<string>();
        // Categories and the commands inside them are each sorted case-insensitively, so the
        // listing does not depend on registration order.
        foreach (var group in _all.GroupBy(c => c.Category).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            // The `[lb]` escape makes the header print as `[Category]` instead of being parsed as
            // a formatting tag.
            lines.Add($"[color={HeaderColor}][b][lb]{group.Key}][/b][/color]");
            lines.AddRange(group.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).Select(HelpLine));
        }

        // Closes the list with a pointer to the single-command form handled above.
        lines.Add($"Type '[color={CommandColor}]help[/color] [color={ParameterColor}]<command>[/color]' for its arguments and details.");
        return string.Join('\n', lines);
    }

    /// <summary>
    /// One `help` entry in the shape `[name] [arguments] — [summary]`: name blue,
    /// arguments amber, summary gray. Arguments longer than `HelpUsageMax` are shown
    /// as an ellipsis; the summary is shortened by `BriefSummary`.
    /// </summary>
    internal static string HelpLine(ConsoleCommand c)
    {
        // Three cases: no usage gives nothing, usage up to `HelpUsageMax` is shown after a space,
        // and anything longer is shown only as an ellipsis.
        var suffix = c.Usage.Length == 0
                         ? ""
                         : c.Usage.Length <= HelpUsageMax ? " " + c.Usage : " …";
        var usage = suffix.Length > 0 ? $"[color={ParameterColor}]{suffix}[/color]" : "";
        return $"  [color={CommandColor}]{c.Name}[/color]{usage} [color={MutedColor}]—[/color] [color={DescriptionColor}]{BriefSummary(c.Summary)}[/color]";
    }

    /// <summary>
    /// A summary for the listing: its first sentence, cut at a word boundary when it
    /// is longer than `HelpSummaryMax`.
    /// </summary>
    internal static string BriefSummary(string summary)
    {
        // Trimming first keeps leading spaces from shifting the boundary search.
        var s = summary.Trim();
        var cut = -1;
        // Takes whichever of ". " and "; " comes first. For "Spawns things; see help. More", the
        // "; " at index 13 wins over the later ". ".
        foreach (var boundary in new[] { ". ", "; " })
        {
            var i = s.IndexOf(boundary, StringComparison.Ordinal);
            // A boundary at index 0 is ignored, so a summary that starts with one of these
            // separators is not cut to nothing.
            if (i > 0 && (cut < 0 || i < cut))
            {
                cut = i;
            }
        }

        if (cut > 0)
        {
            s = s[..cut];
        }

        // Trailing periods, semicolons and spaces are removed, so "Spawns things." and "Spawns
        // things" give the same text.
        s = s.TrimEnd(['.', ';', ' ']);
        if (s.Length <= HelpSummaryMax)
        {
            return s;
        }

        // Searches backward from `HelpSummaryMax` for a space. It breaks there only if that space
        // is past index 30; otherwise it cuts hard at the limit. Either way a dangling comma is
        // trimmed before the ellipsis is added.
        var sp = s.LastIndexOf(' ', HelpSummaryMax);
        return (sp > 30 ? s[..sp] : s[..HelpSummaryMax]).TrimEnd(',', ' ') + "…";
    }

    // -----------------------------------------------------------------------
    // read

    static string Status()
    {
        var s = GameSession.Current;
        if (s == null)
        {
            return "No world is running.";
        }

        var loadingPreset = s.WorldPresetId;
        // A session with no host yet, or one not in the Running state, is reported as loading,
        // with the current loading step if one is set.
        if (s.Host is not { } host || s.State != GameSession.SessionState.Running)
        {
            var step = string.IsNullOrEmpty(s.LoadingStep) ? "loading" : s.LoadingStep;
            return $"session   {s.SessionName}\n" +
                   $"world     {s.SessionName} ({loadingPreset}) [loading...]\n" +
                   $"port      {NetworkService.Instance.Port}\n" +
                   $"status    {step}";
        }

        // The bots line is printed only when bots exist. It shows how many there are against
        // `BotRoom`.
        var bots = s.Bots?.Count ?? 0;
        var botPart = bots > 0
            ? $"bots      {bots}/{s.Bots.BotRoom} (in player slots; one slot is always kept free)\n"
            : string.Empty;
        // Players counts only humans against `MaxPlayers`, so bots do not make the server look
        // full here.
        return $"session   {s.SessionName}\n" +
               $"world     {s.SessionName} ({loadingPreset})\n" +
               $"port      {NetworkService.Instance.Port}\n" +
               $"players   {host.HumanPlayerCount}/{s.MaxPlayers}\n" +
               botPart +
               "uptime    " + FormatDuration(host.UptimeSeconds);
    }

    static string PlayersList()
    {
        var s = GameSession.Current;
        // This checks the session state before the host. A world that is still loading says so,
        // even where a host object already exists.
        if (s != null && s.State != GameSession.SessionState.Running)
        {
            var step = string.IsNullOrEmpty(s.LoadingStep) ? "loading" : s.LoadingStep;
            return $"World '{s.SessionName}' ({s.WorldPresetId}) is loading: {step}";
        }

        if (GameSession.Current?.Host is not { } host)
        {
            return "No world is running.";
        }

        if (host.Players.Count == 0)
        {
            return "Nobody is connected.";
        }

        // Rows are sorted by peer id, so the table order does not change between calls.
        var rows = host.Players.OrderBy(p => p.PeerId).Select(p =>
        {
            var ping = NetworkService.Instance.PingTo(p.PeerId);
            // The ping column says "bot" for bots and "host" for the local host; a negative ping
            // result prints "?".
            var pingText = p.IsBot ? "bot" : (p.IsLocalHost ? "host" : ping < 0 ? "?" : ping + " ms");
            return $"  {p.PeerId,-6} {p.DisplayName,-26} {p.Body,-7} {pingText,-8} {FormatDuration(p.ConnectedSeconds)}";
        });

        // The header uses the same column widths as the rows so the columns line up.
        return $"  {"peer",-6} {"name",-26} {"body",-7} {"ping",-8} connected\n" + string.Join('\n', rows);
    }

    /// <summary>
    /// Lists the teams, or sets how many there are. Only the host can change it.
    /// </summary>
    static string TeamsCmd(string[] args)
    {
        // With no argument this only reads, so it also works on a client through `TeamsList`.
        if (args.Length == 0)
        {
            return TeamsList();
        }

        var session = GameSession.Current;
        // Changing the count needs both rules to read and a hosting session; anything else gets
        // the host-only refusal.
        if (CurrentRules() is not { } rules || session == null || !session.IsHosting)
        {
            return "Only the host can change the rules.";
        }

        // Accepts only 1 to 3. The current play mode is passed through unchanged, so only the team
        // count moves.
        return int.TryParse(args[0], out var n) && n is >= 1 and <= 3
            ? SetRules(session, rules.Mode, n)
            : "Usage: teams [1-3]";
    }

    static string PvpCmd(string[] args)
    {
        if (CurrentRules() is not { } rules)
        {
            return "No world is running.";
        }

        // With no argument it only describes the rules, which also works on clients through
        // `CurrentRules`.
        if (args.Length == 0)
        {
            return rules.Describe() + ". Use 'pvp on' or 'pvp off' to change it.";
        }

        var session = GameSession.Current;
        if (session == null || !session.IsHosting)
        {
            return "Only the host can change the rules.";
        }

        // Word matching ignores letter case. An unrecognized word becomes null, which leads to the
        // usage line and not to a change.
        var mode = args[0].ToLowerInvariant() switch
        {
            "on" or "true" or "pvp" or "1" => PlayMode.PvP,
            "off" or "pve" or "false" or "0" => PlayMode.PvE,
            _ => (PlayMode?)null,
        };
        // The current team count is passed through unchanged, so only the mode moves.
        return mode is { } m ? SetRules(session, m, rules.Teams) : "Usage: pvp [on|off]";
    }

    /// <summary>
    /// The rules of the session in either role, or `null` with no world at all.
    /// The client has no session, only the `TeamField`.
    /// </summary>
    static SessionRules? CurrentRules()
    {
        var session = GameSession.Current;
        // When hosting, the rules are rebuilt from the session features; otherwise they come from
        // the client's `TeamField`, which is null without a world.
        return session != null && session.IsHosting
            ? SessionRules.FromFeatures(session.Features)
            : TeamField.Current?.Rules;
    }

    /// <summary>
    /// Shared by `pvp` and `teams`, which only change one half between them.
    /// `GameSession.ServerSetRules` applies the change and returns the rules in effect.
    /// </summary>
    static string SetRules(GameSession host, PlayMode mode, int teams)
    {
        // The rules are captured before the change so that a call which changes nothing can be
        // reported as such.
        var before = SessionRules.FromFeatures(host.Features);
        var after = host.ServerSetRules(mode, teams);
        // When the result equals the earlier rules, nothing is broadcast and the asker is told the
        // rules were already in effect.
        if (after == before)
        {
            return "Already " + after.Describe() + ".";
        }

        // Requesting PvP with one team adds a note, since the applied rules may differ from what
        // was asked for.
        var forced = mode == PlayMode.PvP && teams < 2
            ? " (PvP always has at least two teams)"
            : string.Empty;
        // Everyone connected is told about the change through server chat.
        host.BroadcastChat("Server", $"The rules are now {after.Describe()}.");
        // The reply says whether the new rules were saved with the world or last only until the
        // host restarts.
        return host.RulesSaved
            ? $"Rules set: {after.Describe()}{forced}. Saved with the world."
            : $"Rules set: {after.Describe()}{forced}. This world is not saved, so it lasts until the host restarts.";
    }

    static string TeamsList()
    {
        var field = TeamField.Current;
        if (field == null)
        {
            return "No world is running.";
        }

        // Falls back to the field's own rules if `CurrentRules` gives null.
        var rules = CurrentRules() ?? field.Rules;
        var lines = new System.Text.StringBuilder();
        lines.AppendLine(rules.Describe());

        var host = GameSession.Current?.Host;
        var session = GameSession.Current;
        // Teams are numbered from 1; team 0 is treated as no team (see the unassigned pass below).
        for (var t = 1; t <= rules.Teams; t++)
        {
            // Copies the loop variable for the comparisons inside the loop body.
            var team = t;
            var names = new List<string>();
            // On a host, connected players are listed by asking the field for each one's team.
            if (host != null)
            {
                foreach (var p in host.Players)
                {
                    if (field.TeamOf(p.PeerId) == team)
                    {
                        names.Add(p.DisplayName);
                    }
                }
            }
            else if (session != null)
            {
                // Without a host, membership comes from the field's peer-to-team map, and names
                // come from the session's spawned bodies.
                foreach (var (peer, assigned) in field.Teams)
                {
                    if (assigned == team)
                    {
                        var name = session.Bodies.TryGetValue(peer, out var body)
                            ? GameSession.DisplayNameOf(body)
                            : $"Peer {peer}";
                        names.Add(name);
                    }
                }
            }

            // Names are sorted case-insensitively so the order does not depend on join order.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            var members = names.Count > 0 ? string.Join(", ", names) : "(none)";
            lines.AppendLine($"  {SessionRules.TeamName(team)}: {members}");
        }

        // Players without a team get a line of their own; `team <player> <n>` assigns one.
        var unassigned = new List<string>();
        // Repeats the same host-or-client split to collect players whose team is 0.
        if (host != null)
        {
            foreach (var p in host.Players)
            {
                if (field.TeamOf(p.PeerId) == 0)
                {
                    unassigned.Add(p.DisplayName);
                }
            }
        }
        else if (session != null)
        {
            foreach (var (peer, assigned) in field.Teams)
            {
                if (assigned == 0)
                {
                    var name = session.Bodies.TryGetValue(peer, out var body)
                        ? GameSession.DisplayNameOf(body)
                        : $"Peer {peer}";
                    unassigned.Add(name);
                }
            }
        }

        if (unassigned.Count > 0)
        {
            unassigned.Sort(StringComparer.OrdinalIgnoreCase);
            lines.AppendLine($"  No team: {string.Join(", ", unassigned)}");
        }

        // The trailing newline left by the last `AppendLine` is trimmed off.
        return lines.ToString().TrimEnd();
    }

    /// <summary>
    /// Assigns a connected player to a team. Only the host can do it.
    /// </summary>
    static string TeamCmd(string[] args)
    {
        // Needs an authoritative session with a host and a team field; if any is missing, the
        // assignment is refused.
        if (GameSession.Current is not { IsAuthority: true } session || session.Host is not { } host ||
            TeamField.Current is not { } field)
        {
            return "Only the host can assign teams.";
        }

        if (args.Length < 2)
        {
            return "Usage: team <player> <n>";
        }

        // `host.Resolve` turns the typed name or id into a connected player, or null.
        var player = host.Resolve(args[0]);
        if (player == null)
        {
            return $"No connected player matches '{args[0]}'.";
        }

        // The upper bound comes from the field's current team count, so a team that the rules do
        // not have is rejected.
        if (!int.TryParse(args[1], out var team) || team < 1 || team > field.Rules.Teams)
        {
            return $"Team must be a number between 1 and {field.Rules.Teams}.";
        }

        // The reply depends on whether `ServerAssign` reported success.
        return field.ServerAssign(player.PeerId, team)
            ? $"Assigned {player.DisplayName} to {SessionRules.TeamName(team)}."
            : $"Failed to assign {player.DisplayName} to {SessionRules.TeamName(team)}.";
    }

    /// <summary>
    /// `spawn`: one item, a wild species, a bot, or a vehicle, chosen by a subcommand
    /// word or, without one, by the name itself.
    /// </summary>
    static string SpawnCmd(string[] args)
    {
        if (args.Length == 0)
        {
            return "Usage: spawn <item|species|vehicle|bot> [options]\n" +
                   "  spawn [item] <item> [count] [player]\n" +
                   "  spawn [animal] <species> [count] [player]\n" +
                   "  spawn [vehicle] [type] [wreck] [height] [@x,z[,bearing]]\n" +
                   "  spawn bot [count|name] [team <1-3>] [kit <id>] [persist] [camp|@x,z]";
        }

        // The subcommand word is matched in any letter case, and `rest` drops it before the word
        // is passed on.
        var sub = args[0].ToLowerInvariant();
        var rest = args.Skip(1).ToArray();
        // These words are checked first, so "bot", "item", "animal" and "vehicle" always act as
        // subcommands and never as names.
        if (sub is "bot" or "bots")
        {
            return SpawnBotCmd(rest);
        }
        if (sub == "item")
        {
            return SpawnItemCmd(rest);
        }
        if (sub is "animal" or "mob" or "wildlife")
        {
            return SpawnAnimalCmd(rest);
        }
        if (sub == "vehicle")
        {
            return SpawnVehicleCmd(rest);
        }

        // No subcommand word: the name decides, a vehicle first, then a species, then an item.
        if (VehicleSpec.Has(sub) || IsVehicleType(sub))
        {
            // Handlers are given the full argument list here, since the first word is itself the
            // name.
            return SpawnVehicleCmd(args);
        }
        if (AnimalDatabase.Has(sub))
        {
            return SpawnAnimalCmd(args);
        }
        // Falls through to items last. A name that none of the three sources knows gets a hint to
        // search with `items`.
        return ItemDatabase.Resolve(sub) != null
            ? SpawnItemCmd(args)
            : $"No item, animal species, or vehicle called '{args[0]}'. Try 'spawn [item|animal|vehicle] ...' or 'items {args[0]}'.";
    }

    static string SpawnItemCmd(string[] args)
    {
        if (args.Length == 0)
        {
            return "Usage: spawn [item] <item> [count] [player]";
        }

        if (GameSession.Current is not { Host: { } host } session)
        {
            return "No world is running.";
        }

        var itemId = args[0];
        // The typed name is replaced by the id that `ItemDatabase.Resolve` returns, so later
        // lookups use that id.
        var resolved = ItemDatabase.Resolve(itemId);
        if (resolved == null)
        {
            return $"No item called '{itemId}'. Try 'items {itemId}'.";
        }
        itemId = resolved;

        var count = 1;
        string target = null;
        // Two words mean either a count or a player, decided by whether the second parses as a
        // number.
        if (args.Length == 2)
        {
            if (int.TryParse(args[1], out var n))
            {
                count = n;
            }
            else
            {
                target = args[1];
            }
        }
        else if (args.Length >= 3)
        {
            if (int.TryParse(args[1], out var n))
            {
                count = n;
                target = args[2];
            }
            else if (int.TryParse(args[2], out var m))
            {
                target = args[1];
                count = m;
            }
            else
            {
                return $"'{args[1]}' is not a number.";
            }
        }

        // Zero or negative counts become 1, and counts above 999 become 999.
        count = Mathf.Clamp(count, 1, 999);

        PlayerSession who;
        if (!string.IsNullOrEmpty(target))
        {
            who = host.Resolve(target);
            if (who == null)
            {
                return $"No player called '{target}'.";
            }
        }
        else
        {
            // `DefaultPlayer` is used when no target is named.
            who = DefaultPlayer(host);
        }

        if (who == null)
        {
            return "No player is connected to spawn the item at.";
        }

        var body = who.Body3D;
        if (body == null)
        {
            return $"{who.DisplayName} does not have a spawned body yet.";
        }

        var pos = body.GlobalPosition;
        // Only a `PlayerController` body supplies a facing; any other body throws the items at
        // bearing 0.
        var bearing = body is PlayerController pc ? pc.ModelYaw : 0f;

        var def = ItemDatabase.Get(itemId);
        // Each pile holds at most the item's max stack, with a floor of 1. For example, 120 of an
        // item stacking to 50 makes piles of 50, 50 and 20, for three piles.
        var stackLimit = Mathf.Max(1, def.MaxStack);
        var remaining = count;
        var piles = 0;
        // The loop also stops after 50 piles.
        while (remaining > 0 && piles < 50)
        {
            var take = Mathf.Min(remaining, stackLimit);
            // Each pile goes through the session's drop system at the player's position and
            // facing.
            session.Drops.ServerThrow(
                new ItemStack(itemId, take, 1f, -1, FireMode.Single, null), pos, bearing);
            remaining -= take;
            piles++;
        }

        var what = def.DisplayName;
        return count != 1
            ? $"Spawned {count} × {what} ({piles} pile{(piles > 1 ? "s" : "")}) at {who.DisplayName}."
            : $"Spawned {what} at {who.DisplayName}.";
    }

    /// <summary>
    /// Puts a species of wild animal in the world, in a ring around a named player, or
    /// around the default player when none is named. The spawn goes through
    /// `AnimalField.ServerSpawn` and the animal is kept with the world. This is for testing
    /// and for admins, not a spawner.
    /// </summary>
    static string SpawnAnimalCmd(string[] args)
    {
        if (args.Length == 0)
        {
            return "Usage: spawn [animal] <species> [count] [player]";
        }

        if (GameSession.Current is not { Host: { } host } session)
        {
            return "No world is running.";
        }

        // The species name is checked with `AnimalDatabase.Has` exactly as typed.
        var species = args[0];
        if (!AnimalDatabase.Has(species))
        {
            return $"No species called '{species}'.";
        }

        var count = 1;
        string target = null;
        // The count and player are read the same way as for items, with the same order and error
        // rules.
        if (args.Length == 2)
        {
            if (int.TryParse(args[1], out var n))
            {
                count = n;
            }
            else
            {
                target = args[1];
            }
        }
        else if (args.Length >= 3)
        {
            if (int.TryParse(args[1], out var n))
            {
                count = n;
                target = args[2];
            }
            else if (int.TryParse(args[2], out var m))
            {
                target = args[1];
                count = m;
            }
            else
            {
                return $"'{args[1]}' is not a number.";
            }
        }

        // The count is clamped to 1 to 24.
        count = Mathf.Clamp(count, 1, 24);

        PlayerSession who;
        if (!string.IsNullOrEmpty(target))
        {
            who = host.Resolve(target);
            if (who == null)
            {
                return $"No player called '{target}'.";
            }
        }
        else
        {
            who = DefaultPlayer(host);
        }

        // A missing player and a player without a body both give the same message.
        var body = who?.Body3D;
        if (body == null)
        {
            return "No player is connected to spawn the animal near.";
        }

        var field = session.Animals;
        if (field == null)
        {
            return "Wildlife is not running in this session.";
        }

        var origin = body.GlobalPosition;
        var made = 0;
        for (var i = 0; i < count; i++)
        {
            // Animals are spread evenly around a circle. With 4, the angles are 0, 90, 180 and 270
            // degrees, each 3 units out from the player.
            var angle = (float)(i * Math.PI * 2 / Mathf.Max(1, count));
            var at = origin + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * 3f;
            // Only spawns that succeed and return an animal are counted and marked persistent, so
            // `made` can be lower than the requested count.
            if (field.ServerSpawn(species, at, 0f, out var animal, 1f, WardenArchetype.None, 0, true) && animal != null)
            {
                // Setting `Persists` is the step that keeps the animal with the world.
                animal.Persists = true;
                made++;
            }
        }

        var what = AnimalDatabase.Get(species).DisplayName;
        // The reply reports how many were actually made, which may differ from the count asked
        // for.
        return made != 1
            ? $"Spawned {made} × {what} at {who.DisplayName}."
            : $"Spawned {what} at {who.DisplayName}.";
    }

    // -----------------------------------------------------------------------
    // world difficulty, and the console face of the horde

    /// <summary>
    /// What the pressure at the asker's feet is made of, which is the only way a level
    /// designer can tune it: a zone that is blank here is a zone that stays safe.
    /// </summary>
    static string PressureCmd(string[] args)
    {
        var session = GameSession.Current;
        if (session is not { Host: { } host } || PressureField.Current is not { } field)
        {
            return "No world is running here.";
        }

        // Readings are taken at the default player's body; without one there is no place to
        // measure.
        if (DefaultPlayer(host)?.Body3D is not { } body)
        {
            return "No player.";
        }

        var at = body.GlobalPosition;
        var verb = args.Length > 0 ? args[0].ToLowerInvariant() : string.Empty;

        // After adding the disturbance there is no early return, so the normal readout follows and
        // already shows it.
        if (verb == "disturb")
        {
            // Adds a point of disturbance here, so the escalation that follows can be watched.
            var amount = args.Length > 1 && float.TryParse(args[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var a) ? a : 1f;
            PressureField.Disturb(at, amount);
        }
        else if (verb == "roll")
        {
            // Tonight's roll, taken now rather than waiting for dusk.
            session.Horde?.RollNightNow();
            return session.Horde?.IsSieging == true ? "The night's roll drew a horde." : "Tonight stays quiet.";
        }

        var now = Catchup.Now;
        // The position is turned into a cell with `RangeCells.At`, and every field lookup below
        // uses that cell and the same `now`.
        var (cx, cz) = RangeCells.At((float)at.X, (float)at.Z);
        var place = field.BaselineOf(cx, cz);
        var hour = PressureField.NightFactor(now);
        var disturbance = field.DisturbanceOf(cx, cz, now);
        var pressure = field.AtCell(cx, cz, now, true);
        var horde = field.HordesOf(cx, cz, now);
        // `Anchors.Covers` decides whether the siege part of the report applies.
        var anchored = Anchors.Covers(at);

        // Lists every roaming horde with its size, one per line. It is taken only when the session
        // has a runtime; otherwise "hordes" falls through to the normal readout.
        if (verb == "hordes" && session.Runtime is { } world)
        {
            return string.Join('\n', field.Hordes.Select(h => CycleText(roaming: h)));

            static string CycleText(RoamingHorde roaming) =>
                $"horde ({roaming.Size} fighters)";
        }

        // Bodies that are not a `PlayerController` are treated as tier 1.
        var tier = body is PlayerController pc ? ProgressionTier.Of(pc) : 1;
        var scaled = PressureField.ScaleByTier(pressure, tier);

        // Prints the pressure with its parts by name, then the tier-scaled value. Only at a base
        // does it add the siege chance from the unscaled pressure and the wave count from the
        // scaled one.
        return $"Pressure {pressure:0.00} = place {place:0.00} × hour {hour:0.00} × (1 + disturbance {disturbance:0.00})" +
               (horde > 0f ? $" + horde {horde:0.00}" : string.Empty) +
               $" (tier {tier} -> {scaled:0.00})" +
               (anchored
                   ? $". At a base: tonight's siege chance {HordeDirector.SiegeChance(pressure) * 100f:0}% ({HordeDirector.SiegeWaves(scaled, tier)} waves)."
                   : ". Not at a base.");
    }

}
