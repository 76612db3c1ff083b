/*
 * Parses console lines, runs them against a registry of named commands, and produces
 * tab-completion candidates for the bot commands. Execute strips an optional slash, splits the
 * line, finds the command by name or alias without regard to case, blocks console-only commands
 * for remote players, and runs the command with the static Caller set for the length of the run so
 * helpers such as DefaultPlayer know who issued it. Register, Unregister and Drop keep the ordered
 * list and the name dictionary in step and raise CommandsChanged after each change. The completion
 * methods take the split arguments, the index being completed and the typed prefix, and return
 * matching candidates; CompleteBot hands later positions to CompleteBotVerbArgs, which shares the
 * place, hunt and recipe helpers with CompleteSpawnBot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Life;
using Zalteno.Core.Bots;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.Server;

/// <summary>
/// The server console's command language. A leading '/' on a line is
/// optional and is stripped before parsing.
/// </summary>
public sealed partial class ConsoleCommands
{
    /// <summary>
    /// The session that issued the command currently being run by
    /// <see cref="Execute(string, PlayerSession?)"/>; <c>null</c> outside a run.
    /// </summary>
    public static PlayerSession? Caller { get; private set; }

    /// <summary>
    /// Fires whenever the set of registered commands changes, so tab
    /// completion knows to rebuild its index rather than reading a stale one.
    /// </summary>
    public event Action? CommandsChanged;

    public Action? OnClear { get; set; }

    /// <summary>
    /// When no quit callback is given, quitting runs the shutdown callback instead, so both fields
    /// are always set before the built-in commands are registered.
    /// </summary>
    public ConsoleCommands(Action requestShutdown, Action? requestQuit = null)
    {
        _requestShutdown = requestShutdown;
        _requestQuit = requestQuit ?? requestShutdown;
        RegisterBuiltIns();
    }

    /// <summary>
    /// A null caller counts as the server console, so console-only commands are allowed.
    /// </summary>
    public string Execute(string line) => Execute(line, null);

    /// <summary>
    /// Parses and runs one command line. Returns the output to print.
    /// </summary>
    public string Execute(string line, PlayerSession? caller)
    {
        // Only one leading slash is removed, so "//help" looks up "/help" and is reported as
        // unknown.
        string[] args = Split(line.StartsWith('/') ? line[1..] : line);
        // A line that Split turns into no tokens prints nothing instead of an error.
        if (args.Length == 0)
        {
            return string.Empty;
        }

        // The lookup ignores case and matches aliases as well as canonical names, because _byName
        // holds every name.
        if (!_byName.TryGetValue(args[0], out ConsoleCommand? command))
        {
            return $"Unknown command '{args[0]}'. Type 'help' for the list.";
        }

        // Only a remote session is refused: the console (null caller) and the local host's own
        // session may run console-only commands.
        if (caller is not null && !caller.IsLocalHost && command.ConsoleOnly)
        {
            return $"'{command.Name}' can only be run from the server console.";
        }

        // Caller is static and shared by every instance; the finally block clears it even when the
        // command throws, so it never leaks into a later run.
        Caller = caller;
        try
        {
            // The command receives only its arguments, without its own name: "bot kit scout" runs
            // bot with ["kit", "scout"].
            return command.Run(args[1..]);
        }
        catch (Exception exception)
        {
            // Any exception from the command becomes a line of output carrying only its message,
            // so a failing command never reaches the caller of Execute.
            return $"'{command.Name}' failed: {exception.Message}";
        }
        finally
        {
            Caller = null;
        }
    }

    /// <summary>
    /// Whether <paramref name="line"/> is handled on the client's own terminal
    /// rather than being sent across to the host.
    /// </summary>
    public static bool RunsOnClient(string line)
    {
        // The decision rests only on the first token, read without regard to case, and on how many
        // tokens follow it.
        string[] args = Split(line.StartsWith('/') ? line[1..] : line);
        if (args.Length == 0)
        {
            // An empty line has nothing to send, so it stays local.
            return true;
        }
        switch (args[0].ToLowerInvariant())
        {
            case "help" or "stop" or "quit" or "exit" or "die"
                or "map" or "cls" or "emote" or "world" or "birds"
                or "music" or "clear" or "screenfx" or "animlod" or "duskfog"
                or "skills" or "whoami" or "update":
                return true;
            case "fall" or "trip" or "stumble" or "tumble" or "fumble":
                // Only the bare form stays on the client; with arguments it is
                // sent to the host.
                return args.Length == 1;
            case "time" or "year" or "day" or "weather" or "season" or "vitals":
                // Only the bare form stays on the client; with arguments it is
                // sent to the host.
                return args.Length == 1;
            // "vehicle board" and the other three listed subcommands stay local, while a bare
            // "vehicle" or any other subcommand goes to the host.
            case "vehicle":
                return args.Length > 1 && args[1].ToLowerInvariant() is "board" or "engine" or "cloak" or "lift";
            case "lift" or "cloak" or "board" or "engine":
                return true;
            // Any unlisted command, including unknown ones, is sent to the host to run or reject.
            default:
                return false;
        }
    }

    /// <summary>
    /// Picks the player a command acts on by default: the calling session if the host still has a
    /// player for its PeerId, else the local host's player, else the first non-bot, else any
    /// player, and null when nobody is connected.
    /// </summary>
    private static PlayerSession? DefaultPlayer(GameHost host)
    {
        PlayerSession? caller = Caller;
        // Looking the caller up again by PeerId returns the host's current session for that peer,
        // and gives null if that peer is no longer present.
        PlayerSession? player = caller is not null && host.TryGetPlayer(caller.PeerId, out PlayerSession? found) ? found : null;
        return player
            ?? host.Players.FirstOrDefault(p => p.IsLocalHost)
            ?? host.Players.FirstOrDefault(p => !p.IsBot)
            ?? host.Players.FirstOrDefault();
    }

    /// <summary>
    /// Maps each canonical name and each alias to its command, ignoring case.
    /// </summary>
    private readonly Dictionary<string, ConsoleCommand> _byName = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Holds each registered command once, in registration order; a replacement is appended at the
    /// end instead of taking the old one's place.
    /// </summary>
    private readonly List<ConsoleCommand> _all = new();

    public IReadOnlyList<ConsoleCommand> All => _all;

    /// <summary>
    /// Registers a command, or replaces one already registered under the same
    /// name.
    /// </summary>
    public void Register(ConsoleCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The lookup also matches aliases, so a new command whose name equals another command's
        // alias removes that whole command.
        if (_byName.TryGetValue(command.Name, out ConsoleCommand? existing))
        {
            Drop(existing);
        }

        _all.Add(command);
        foreach (string name in NamesOf(command))
        {
            // A new alias that equals a name still held by a different command takes that
            // dictionary entry over without removing the other command from _all.
            _byName[name] = command;
        }

        CommandsChanged?.Invoke();
    }

    /// <summary>Removes a command by its canonical name. Aliases of it too.</summary>
    public bool Unregister(string name)
    {
        // Any name in _byName finds the command, aliases included; a null or unknown name returns
        // false and raises no event.
        if (name is null || !_byName.TryGetValue(name, out ConsoleCommand? existing))
        {
            return false;
        }

        Drop(existing);
        CommandsChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Removes a command from the list and from every one of its names that still points to it.
    /// </summary>
    private void Drop(ConsoleCommand command)
    {
        _all.Remove(command);
        foreach (string name in NamesOf(command))
        {
            // An alias since taken over by another command is left alone, so dropping one command
            // never removes another's entry.
            if (_byName.TryGetValue(name, out ConsoleCommand? current) && current == command)
            {
                _byName.Remove(name);
            }
        }
    }

    /// <summary>
    /// Yields the canonical name first and then the aliases; a null alias list counts as empty.
    /// </summary>
    private static IEnumerable<string> NamesOf(ConsoleCommand command)
    {
        yield return command.Name;
        foreach (string alias in command.Aliases ?? Array.Empty<string>())
        {
            yield return alias;
        }
    }

    private static string FormatBotNames(IReadOnlyList<BotEntry> bots)
    {
        // One bot prints its display name; three bots print "3 bots".
        return bots.Count == 1 ? bots[0].Session.DisplayName : $"{bots.Count} bots";
    }

    /// <summary>
    /// Completes the spawn-bot argument list: when the previous token is a keyword that takes a
    /// value, the value is completed; otherwise the keyword list is offered. With no team field
    /// "team" offers only "1"; with three teams it offers "1", "2", "3".
    /// </summary>
    private static IEnumerable<string> CompleteSpawnBot(string[] args, int argIndex, string prefix)
    {
        if (argIndex > 0)
        {
            switch (args[argIndex - 1].ToLowerInvariant())
            {
                case "team":
                    int teams = TeamField.Current?.Rules.Teams ?? 1;
                    return Enumerable.Range(1, teams)
                        .Select(n => n.ToString())
                        .Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                case "kit":
                    return BotCatalog.KitIds.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                case "goto" or "guard":
                    return CompleteBotPlace(prefix);
                case "hunt":
                    // Hunt values are completed as the first hunt argument: hunt subcommands plus
                    // species.
                    return CompleteHuntArg(Array.Empty<string>(), 0, prefix);
                case "engage" or "stance":
                    return StanceNames.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                case "gather" or "harvest" or "mine" or "chop" or "forage":
                    return BotGather.ResourceKeywords.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                case "dropoff" or "deliver" or "deposit":
                    return DropoffSubcommands.Concat(GetPlayerCandidates(prefix))
                        .Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        .Distinct();
                case "craft" or "make":
                    return CompleteCraftRecipe(prefix);
                case "build" or "construct":
                    return BotBuildCatalog.TemplateIds.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                case "board" or "enter":
                    return VehicleTypeKeywords.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                case "pickup" or "fetch":
                    return GetPlayerCandidates(prefix).Concat(VehicleTypeKeywords)
                        .Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        .Distinct();
                case "drive" or "sail":
                    return CompleteBotPlace(prefix);
                case "free" or "auto" or "ai":
                    return BotCatalog.ProfileIds.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                case "raid" or "defend":
                    return new[] { "team", "camp", "town", "here" }.Concat(CompleteBotPlace(prefix))
                        .Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        .Distinct();
                case "heal" or "medic":
                    return GetPlayerCandidates(prefix);
            }
        }

        // Offered after a keyword that takes no completable value, such as "persist" or "follow",
        // or after a finished value.
        string[] keywords =
        {
            "team", "kit", "persist", "camp", "goto", "follow", "guard", "hunt", "engage", "gather",
            "dropoff", "craft", "build", "board", "pickup", "drive", "free", "raid", "defend", "heal",
        };
        if (argIndex == 0)
        {
            // The first argument may also be a count, so small quantities are offered before the
            // keywords.
            return SmallQuantities.Concat(keywords).Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        return keywords.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Accepts both "bot &lt;verb&gt; &lt;target&gt; ..." and "bot &lt;target&gt; &lt;verb&gt;
    /// ...". Either way the tokens after the verb and target reach CompleteBotVerbArgs with index 0
    /// for the first of them: "bot Ann goto " and "bot goto Ann " both have argIndex 2, restIndex
    /// 0, and complete places.
    /// </summary>
    private static IEnumerable<string> CompleteBot(string[] args, int argIndex, string prefix)
    {
        if (argIndex == 0)
        {
            // The first position could be a verb or a target, so both sets are offered together.
            return BotSubcommands.Concat(GetBotTargetCandidates())
                .Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Distinct();
        }

        // A first token that isn't a verb is taken as a target, so the verb is args[1].
        if (!IsBotVerb(args[0]))
        {
            if (argIndex == 1)
            {
                return BotSubcommands.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            }

            return CompleteBotVerbArgs(args[1].ToLowerInvariant(), args.Skip(2).ToArray(), argIndex - 2, prefix);
        }

        string verb = args[0].ToLowerInvariant();
        if (argIndex == 1)
        {
            // "debug" also takes "off" in place of a target.
            if (verb == "debug")
            {
                return new[] { "off" }.Concat(GetBotTargetCandidates())
                    .Where(c => c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .Distinct();
            }

            // Listing takes no target, so nothing is offered.
            if (verb is "list" or "ls")
            {
                return Array.Empty<string>();
            }

            return GetBotTargetCandidates()
                .Where(c => c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Distinct();
        }

        return CompleteBotVerbArgs(verb, args.Skip(2).ToArray(), argIndex - 2, prefix);
    }

    /// <summary>
    /// Completes the arguments after verb and target; rest holds those tokens and restIndex is the
    /// position being completed within them. Verbs are checked in turn, and any verb or position
    /// not handled gets no candidates.
    /// </summary>
    private static IEnumerable<string> CompleteBotVerbArgs(string verb, string[] rest, int restIndex, string prefix)
    {
        if (verb == "kit" && restIndex == 0)
        {
            return BotCatalog.KitIds.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        if (verb == "persist" && restIndex == 0)
        {
            return new[] { "on", "off" }.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        if (verb is "goto" or "go" or "move" or "guard" or "patrol" && restIndex == 0)
        {
            return CompleteBotPlace(prefix);
        }

        if (verb == "follow" && restIndex == 0)
        {
            return GetPlayerCandidates(prefix);
        }

        if (verb is "engage" or "stance" && restIndex == 0)
        {
            return StanceNames.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        if (verb == "hunt")
        {
            return CompleteHuntArg(rest, restIndex, prefix);
        }

        if (verb is "gather" or "harvest" or "mine" or "chop" or "forage")
        {
            if (restIndex == 0)
            {
                return BotGather.ResourceKeywords.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            }

            // The second gather argument is an amount, or "keep".
            if (restIndex == 1)
            {
                return new[] { "10", "20", "50", "keep" }.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            }
        }

        if (verb is "dropoff" or "deliver" or "deposit" && restIndex == 0)
        {
            return DropoffSubcommands.Concat(GetPlayerCandidates(prefix))
                .Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Distinct();
        }

        if (verb is "craft" or "make" && restIndex == 0)
        {
            return CompleteCraftRecipe(prefix);
        }

        if (verb is "build" or "construct")
        {
            if (restIndex == 0)
            {
                return new[] { "list" }.Concat(BotBuildCatalog.TemplateIds)
                    .Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            }

            // After the template, every later position offers build modes, "here" and places.
            return BuildModeKeywords.Concat(new[] { "here" }).Concat(CompleteBotPlace(prefix))
                .Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Distinct();
        }

        if (verb is "board" or "enter" && restIndex == 0)
        {
            return VehicleTypeKeywords.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        if (verb is "pickup" or "fetch")
        {
            if (restIndex == 0)
            {
                return GetPlayerCandidates(prefix).Concat(VehicleTypeKeywords)
                    .Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .Distinct();
            }

            if (restIndex == 1)
            {
                return VehicleTypeKeywords.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            }
        }

        if (verb is "drive" or "sail" && restIndex == 0)
        {
            return CompleteBotPlace(prefix);
        }

        if (verb is "free" or "auto" or "ai" && restIndex == 0)
        {
            return BotCatalog.ProfileIds.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        if (verb == "raid")
        {
            if (restIndex == 0)
            {
                return new[] { "team", "camp", "town" }.Concat(CompleteBotPlace(prefix))
                    .Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .Distinct();
            }

            // A team number follows only "raid team"; without a team field three teams are
            // assumed.
            if (restIndex == 1 && rest.Length != 0 && rest[0].Equals("team", StringComparison.OrdinalIgnoreCase))
            {
                int teams = TeamField.Current?.Rules.Teams ?? 3;
                return Enumerable.Range(1, teams)
                    .Select(n => n.ToString())
                    .Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            }
        }

        if (verb == "defend" && restIndex == 0)
        {
            return CompleteBotPlace(prefix);
        }

        if (verb is "heal" or "medic" && restIndex == 0)
        {
            return GetPlayerCandidates(prefix);
        }

        // After the route subcommand, "add" and "set" take places at every later position, while
        // "loop" takes on or off.
        if (verb == "route")
        {
            if (restIndex == 0)
            {
                return RouteSubcommands.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            }

            if (rest.Length != 0 && rest[0].ToLowerInvariant() is "add" or "set")
            {
                return CompleteBotPlace(prefix);
            }

            if (rest.Length != 0 && rest[0].Equals("loop", StringComparison.OrdinalIgnoreCase))
            {
                return new[] { "on", "off" }.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            }
        }

        return Array.Empty<string>();
    }

    private static IEnumerable<string> CompleteCraftRecipe(string prefix)
    {
        // Blueprint recipes are left out. Ids are sorted and capped at 24.
        return RecipeDatabase.All
            .Where(r => !BuildPlans.IsBlueprint(r))
            .Select(r => r.Id)
            .Where(id => id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(id => id)
            .Take(24);
    }

    /// <summary>
    /// The first hunt argument is a subcommand or a species id; the second depends on the first:
    /// species after "animals", team numbers after "team", and player names after "player".
    /// </summary>
    private static IEnumerable<string> CompleteHuntArg(string[] rest, int restIndex, string prefix)
    {
        if (restIndex == 0)
        {
            // The "zombie" entry is never offered as a species to hunt.
            IEnumerable<string> species = AnimalDatabase.All.Select(a => a.Id).Where(id => id != "zombie");
            return HuntSubcommands.Concat(species)
                .Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Distinct();
        }

        if (restIndex == 1 && rest.Length != 0)
        {
            switch (rest[0].ToLowerInvariant())
            {
                case "animals" or "animal" or "wildlife":
                    return AnimalDatabase.All
                        .Select(a => a.Id)
                        .Where(id => id != "zombie")
                        .Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                case "team":
                    int teams = TeamField.Current?.Rules.Teams ?? 3;
                    return Enumerable.Range(1, teams)
                        .Select(n => n.ToString())
                        .Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                case "player":
                    return GetPlayerCandidates(prefix);
            }
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// Returns fixed targets plus the display names of all current bots, unfiltered; each caller
    /// applies the prefix itself.
    /// </summary>
    private static IEnumerable<string> GetBotTargetCandidates()
    {
        var candidates = new List<string> { "all", "nearest", "team:1", "team:2", "team:3" };
        BotField? field = BotField.Current;
        if (field is not null)
        {
            candidates.AddRange(field.All.Select(b => b.Session.DisplayName));
        }

        return candidates;
    }

    /// <summary>
    /// Offers place keywords, then settlement names when a session with a runtime exists, then
    /// player names. Distinct keeps the first copy, and the cap of 24 applies after filtering, so
    /// keywords crowd out later names.
    /// </summary>
    private static IEnumerable<string> CompleteBotPlace(string prefix)
    {
        IEnumerable<string> places = BotPlaceResolver.PlaceKeywords;
        IReadOnlyList<Settlement>? settlements = GameSession.Current?.Runtime?.Field.Civil.Settlements;
        if (settlements is not null)
        {
            places = places.Concat(settlements.Select(s => s.Name));
        }

        return places.Concat(GetPlayerCandidates(prefix))
            .Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Distinct()
            .Take(24);
    }
}
