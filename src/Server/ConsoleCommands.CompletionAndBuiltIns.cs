/*
 * Works out what a partly typed console line could become, finishes it, and registers the built-in
 * console commands, with the handlers for skills and the operator list. GetCompletions hands the
 * line, minus any leading '/', to ParseLine. ParseLine splits it into the command name, the index
 * of the argument being typed, that argument's partial text and everything before it. Name
 * candidates come from the _byName table, and argument candidates come from the matched command's
 * CompleteArg. Complete and FormatCandidateStrip both start from those candidates, so all three
 * parse the same line the same way. RegisterBuiltIns fills the command table through Add and
 * Register before any of this has anything to offer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.ScreenFx;
using Zalteno.Core.Net;
using Zalteno.Core.Stats.Skills;

namespace Zalteno.Core.Server
{
    /// <summary>
    /// The typed commands, /-prefixed or not, the way a source engine console works,
    /// with argument completion.
    /// </summary>
    public sealed partial class ConsoleCommands
    {
        /// <summary>
        /// The completion candidates for a partly typed line, for highlighting and for
        /// <see cref="Complete"/>: the command names that begin with the typed name,
        /// else every command containing it; past the name, the command's own argument
        /// candidates, each as the whole line. Candidates carry the '/' when the typed
        /// line did.
        /// </summary>
        public IReadOnlyList<string> GetCompletions(string line)
        {
            // A null line yields no candidates rather than throwing, so callers can pass the input
            // box text unchecked.
            if (line == null) return Array.Empty<string>();
            // The slash is stripped before parsing so the first token is the command name. It is
            // put back on every candidate, so each one can replace the typed line as is.
            bool hasSlash = line.StartsWith('/');
            string raw = hasSlash ? line[1..] : line;
            ParseLine(raw, out string cmdName, out int argIndex, out string argPrefix, out string lineBeforeToken);

            // An argIndex of -1 means the name itself is still being typed. On an empty line
            // argPrefix is "", every name starts with it, and so all commands are listed.
            if (argIndex < 0)
            {
                // Prefix matches come first: typing "ve" offers only names that begin with it,
                // such as "version", "vehicle" and "vehicles".
                List<string> startsWith = new();
                startsWith.AddRange(
                    _byName.Keys.Where(
                        name => name.StartsWith(argPrefix, StringComparison.OrdinalIgnoreCase)));
                string[] matches = startsWith.ToArray();
                List<string> names = new();

                // The substring search runs only when nothing starts with the typed text. Typing
                // "ave" matches no name at its start, so any name containing it, such as "save",
                // is offered instead.
                var candidates = matches.Length == 0
                    ? _byName.Keys.Where(
                        name => name.Contains(argPrefix, StringComparison.OrdinalIgnoreCase))
                    : matches;

                // Sorting without regard to case keeps the order stable from call to call, so an
                // active index into this list keeps pointing at the same name.
                names.AddRange(candidates.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .Select(name => (hasSlash ? "/" : "") + name));
                return names;
            }
            else
            {
                // An unknown command, or one registered without a CompleteArg, gets no argument
                // candidates.
                if (_byName.TryGetValue(cmdName, out ConsoleCommand command)
                    && command.CompleteArg != null)
                {
                    // The args passed on include the partial token being typed. For "give bob ap"
                    // they are [bob, ap], with argIndex 1 and argPrefix "ap", so the completer
                    // sees both what came before and what is being typed.
                    var parts = Split(raw);
                    string[] args = parts.Length > 1 ? parts[1..] : Array.Empty<string>();
                    // Each argument candidate is prefixed with the line up to the current token,
                    // slash included, so it is a whole line: "give bob " plus a candidate.
                    string prefix = (hasSlash ? "/" : "") + lineBeforeToken;
                    List<string> candidates = new();
                    candidates.AddRange(
                        command.CompleteArg(args, argIndex, argPrefix)
                            .Select(candidate => prefix + candidate));
                    return candidates;
                }
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// The completed line: the shared extension of a command name or an argument,
        /// or, when the candidate is unique, all of it.
        /// </summary>
        public string Complete(string line)
        {
            var candidates = GetCompletions(line);
            // With nothing to offer, the line comes back unchanged.
            if (candidates.Count == 0) return line;
            if (candidates.Count == 1)
            {
                string c = candidates[0];
                // A unique candidate gets a trailing space so that the next completion moves on to
                // the following argument. One that already ends in a space is left alone, so
                // repeated completion does not pile up spaces.
                return c.EndsWith(' ') ? c : c + " ";
            }
            // With several candidates, the line extends only as far as they all agree. Because the
            // prefix is cut from the first candidate, the result takes that candidate's casing
            // rather than the typed one.
            return LongestCommonPrefix(candidates);
        }

        /// <summary>Longest case-insensitive shared start of candidate strings.</summary>
        public static string LongestCommonPrefix(IReadOnlyList<string> items)
        {
            // An empty list has no shared start, and returning "" here also keeps items[0] from
            // being read.
            if (items.Count == 0) return string.Empty;
            // The prefix starts as the whole first item, so the first pass of the loop always
            // matches itself.
            string prefix = items[0];
            foreach (string item in items)
            {
                // The prefix shrinks one character at a time until the current item starts with
                // it. Earlier items still match because only characters are taken off. For
                // ["/fix", "/fit"], "/fix" becomes "/fi".
                while (!item.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    prefix = prefix[..^1];
                    // Once nothing is shared, the loop stops early instead of trimming an empty
                    // string.
                    if (prefix.Length == 0) return string.Empty;
                }
            }
            return prefix;
        }

        public static string FormatCandidateSummary(
            IReadOnlyList<string> completions,
            string currentText)
        {
            // An active index of -1 matches no position, so the summary brackets nothing.
            return FormatCandidateStrip(completions, currentText, -1);
        }

        /// <summary>
        /// Completion candidates the way a console shows them: the word as it was
        /// typed (the command name, or the argument on its own), nothing more, with
        /// the one at the active index surrounded by brackets -
        /// [send] over [kickall]. Candidates keep their full names for completion;
        /// this is only the display. Returns "" with no candidates.
        /// </summary>
        public static string FormatCandidateStrip(
            IReadOnlyList<string> completions,
            string currentText,
            int activeIndex)
        {
            if (completions.Count == 0) return string.Empty;

            bool slash = currentText.StartsWith('/');
            string raw = slash ? currentText[1..] : currentText;
            // Only lineBeforeToken is needed here. It is recomputed from the current text so the
            // part every candidate shares can be cut off for display.
            ParseLine(raw, out string _, out int _, out string _, out string lineBeforeToken);
            string prefix = (slash ? "/" : "") + lineBeforeToken;

            var strip = new List<string>(completions.Count);
            for (int i = 0; i < completions.Count; i++)
            {
                string c = completions[i];
                // For the text "/give bob ap", the prefix is "/give bob ", and a candidate "/give
                // bob apple" shows as "apple". A candidate that does not start with the prefix is
                // shown whole, and Trim drops the trailing space a completed name can carry.
                string word = c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    ? c[prefix.Length..].Trim()
                    : c;
                // A candidate that adds nothing beyond the prefix is skipped. Because i still
                // counts it, activeIndex keeps matching positions in the completions list.
                if (word.Length == 0) continue;
                strip.Add(i == activeIndex ? "[" + word + "]" : word);
            }
            // Three spaces keep the words apart on one line without any other separator.
            return string.Join("   ", strip);
        }

        private static void ParseLine(string raw,
            out string cmdName,
            out int argIndex,
            out string argPrefix,
            out string lineBeforeToken)
        {
            // A trailing space means the last token is finished and the next argument has begun,
            // even though it has no characters yet.
            bool wantsNextArg = raw.EndsWith(' ');
            var parts = Split(raw);

            // When Split gives no tokens, the line is treated as an empty name being typed, which
            // lists every command.
            if (parts.Length == 0)
            {
                cmdName = string.Empty;
                argIndex = -1;
                argPrefix = string.Empty;
                lineBeforeToken = string.Empty;
                return;
            }

            if (!wantsNextArg)
            {
                // A single token with no trailing space is the command name in progress, so it
                // doubles as the prefix to match names against.
                if (parts.Length == 1)
                {
                    cmdName = parts[0];
                    argIndex = -1;
                    argPrefix = parts[0];
                    lineBeforeToken = string.Empty;
                }
                else
                {
                    cmdName = parts[0];
                    // The first argument has index 0. For "tp bob ca" there are three parts, so
                    // argIndex is 1, argPrefix is "ca" and lineBeforeToken is "tp bob ".
                    argIndex = parts.Length - 2;
                    argPrefix = parts[^1];
                    // The slice cuts the last token's length off the end of raw. This is right
                    // only because, with no trailing space, raw ends exactly with that token.
                    lineBeforeToken = raw[..^argPrefix.Length];
                }
            }
            else
            {
                cmdName = parts[0];
                // After a space the next argument has index parts.Length - 1. "give " gives 0 and
                // "give bob " gives 1, with an empty prefix and the whole raw line as what comes
                // before.
                argIndex = parts.Length - 1;
                argPrefix = string.Empty;
                lineBeforeToken = raw;
            }
        }

        /// <summary>
        /// Commands that need aliases, or that are built with named arguments, are registered
        /// directly with Register. The rest go through Add, which fills in the defaults. The
        /// category strings group commands by theme, such as Console, Server, World, Items, Vitals,
        /// Operators and Movement.
        /// </summary>
        private void RegisterBuiltIns()
        {
            // Help gets its own completer, CompleteHelp, for the optional command argument.
            Add("help", "[command]", "List the commands, or explain one.",
                Help, CompleteHelp, "Console");
            // Clear is registered with the alias "cls", which is why it goes through Register
            // rather than Add.
            Register(new ConsoleCommand(
                "clear", "", "Clear the console or message log.",
                Run: _ => ClearCmd(), Category: "Console", Aliases: new[] { "cls" }));

            Add("status", "", "World, uptime, port and player count.", _ => Status(), category: "Server");
            Add("players", "", "Everyone connected, with peer id and ping.", _ => PlayersList(), category: "Server");
            Add("teams", "[1-3]", "The rules and each team with its players; with a number, set how many teams (host only).", TeamsCmd, category: "Server");
            Add("pvp", "[on|off]", "Show PvP or PvE, or switch it (host only). PvP needs two teams and gets them.", PvpCmd, category: "Server");
            Add("team", "<player> <n>", "Assign a player to a team (host only).", TeamCmd, CompleteTeam, "Server");
            Add("say", "<message>", "Send a message to every player.", Say, category: "Server");
            Add("kick", "<player> [reason]", "Disconnect a player by name or peer id.", Kick, CompleteKick, "Server");
            Add("spawn", "<item|species|vehicle|bot> [options]",
                "Drop items, spawn wildlife/mobs, place vehicles, or spawn autonomous bots.",
                SpawnCmd, CompleteSpawn, "World");
            Add("bot", "<list|status|remove|kit|persist|tp|goto|follow|guard|route|hunt|engage|gather|dropoff|craft|build|board|disembark|pickup|drive|free|raid|defend|heal|stop|debug> [args]  (or: bot <target> <verb> ...)",
                "Direct, inspect, kit, persist, debug or remove spawned bots (operator only).",
                BotCmd, CompleteBot, "World");
            Add("vehicle", "<spawn [type] [wreck] [height] [@x,z[,bearing]]|list|board [seat] [type]|engine|fix [id]|fit [item] [id]|unfit [id]|wreck [id]|remove [id]|wrecks [radius]|lift <tilt|lower> [id]>",
                "Place, list, repair or remove vehicles, or find the crashed ones (host only).",
                VehicleCmd, CompleteVehicle, "World");
            Add("pressure", "[disturb <amount>|roll|hordes]",
                "How thick the undead are here and why; add disturbance, or roll tonight's siege now (host only).",
                PressureCmd, category: "World");
            Add("build", "<piece>", "Stand a build piece in front of you, no hammer needed (host only).", BuildCmd, CompleteBuild, "World");
            Add("spawnanimal", "<species> [count] [player]", "Place wildlife (or a mob) at a player's feet.",
                SpawnAnimalCmd, CompleteSpawnAnimal, "World");
            Add("fix", "[id]", "Repair and fuel a vehicle (nearest or by id).", FixCmd, CompleteVehicleId, "World");
            Add("remove", "[id]", "Remove a vehicle from the world (nearest or by id).", RemoveCmd, CompleteVehicleId, "World");
            Add("wreck", "[id]", "Write off a vehicle into a wreck (nearest or by id).", WreckCmd, CompleteVehicleId, "World");
            Add("board", "[seat] [type]", "Board the nearest vehicle, or the nearest of a type.", BoardCmd, CompleteBoard, "World");
            Add("engine", "", "Toggle the engine of the vehicle you are sitting in.", _ => EngineCmd(), category: "World");
            Add("cloak", "", "Toggle the cloak of the Irrbloss you are sitting in.", _ => CloakCmd(), category: "World");
            Add("lift", "<tilt|lower> [id]", "Operate a truck tail lift.", LiftCmd, CompleteLift, "World");
            Register(new ConsoleCommand(
                "vehicles", "", "List all active and culled vehicles in this session.",
                Run: _ => VehicleListCmd(), Category: "World", Aliases: new[] { "vlist" }));
            Add("wrecks", "[radius]", "List crash sites within a radius (default 4000 m).", WrecksCmd, category: "World");
            Add("fit", "[item] [id]", "Fit an item (default rws) onto a vehicle mount.", FitCmd, CompleteFit, "World");
            Add("unfit", "[id]", "Remove a fitted item from a vehicle mount.", UnfitCmd, CompleteVehicleId, "World");
            Add("give", "[player] <item> [count]", "Put items into a player's bag.", Give, CompleteGive, "Items");
            Add("refit", "[player]", "Mend everything a player carries and wears, load their guns and bows, top each one's ammunition up to 200, and repair and fuel the vehicle they drive; your own vitals too. Alt+F1 in a debug build.", RefitCmd, category: "Items");
            Add("buildkit", "[player]", "Drop basic building materials (logs, stone, nails, rope, scrap metal, clay, iron ingots, hide, plant fibre, and a hammer) in a ring around a player. Alt+F2 in a debug build.", BuildKitCmd, category: "Items");
            Add("items", "[filter]", "List the item ids this build knows.", ItemList, CompleteItems, "Items");
            Add("drops", "", "How many items are lying on the ground.", _ => Drops(), category: "Items");
            Add("version", "", "Build and protocol version.", _ => VersionInfo(), category: "Server");
            Add("update", "[check|status|enable|disable]", "Check for the latest version or configure automatic checks.", UpdateCmd, CompleteUpdate, "Server");
            Add("save", "", "Write the world to disk now and snapshot a backup.", _ => SaveCmd(), category: "Server");
            Add("backups", "", "List this world's backup snapshots, newest first.", _ => BackupsCmd(), category: "Server");
            Add("restore", "<number|snapshot|cancel>", "Put a backup (from 'backups') back when the world next starts.", RestoreCmd, category: "Server");
            Add("terrain", "", "How much ground has been dug, with a checksum to compare peers by.", _ => TerrainCmd(), category: "World");
            Add("dig", "<x> <z> [strokes]", "Dig the ground at a spot, as if with a pickaxe (host only).", DigCmd, category: "World");
            Add("grow", "[player]", "Advance the nearest standing tree to its next lifecycle stage (host only).", GrowCmd, CompleteGrow, "World");
            Add("map", "<reveal [radius]|reset>", "Uncover the map (all of it, or within a radius of you) or put it all back under fog (this character only).", MapCmd, CompleteMap, "World");
            Add("world", "[<system> <on|off>]", "Current world info, or toggle a world system (Terrain, Grass, Trees...).", WorldCmd, category: "World");
            // Stop and quit are flagged ConsoleOnly, as are newcycle, op and deop below; quit also
            // gets the alias "exit".
            Register(new ConsoleCommand("stop", "", "Stop the server, or leave the current session in-game.",
                Run: _ => Stop(), Category: "Server", ConsoleOnly: true));
            Register(new ConsoleCommand("quit", "", "Quit the game, or shut the server down.",
                Run: _ => Quit(), Category: "Server", Aliases: new[] { "exit" }, ConsoleOnly: true));
            Add("newcycle", "", "After the Convergence: make the next cycle (a new seed) the world this server opens next, and shut down so it can be restarted.",
                _ => NewCycleCmd(), category: "Server", consoleOnly: true);
            // Op reuses CompleteKick for its player argument, while deop has its own completer,
            // CompleteDeop.
            Add("op", "<player|playerId>", "Let a player run admin commands from chat (saved in ops.json).", OpCmd, CompleteKick, "Operators", consoleOnly: true);
            Add("deop", "<player|playerId>", "Take a player's admin commands away.", DeopCmd, CompleteDeop, "Operators", consoleOnly: true);
            Add("ops", "", "Who may run admin commands here.", _ => OpsList(), category: "Operators");
            Add("whoami", "", "Your player id, for a server admin to make you an operator.", _ => WhoAmI(), category: "Operators");
            Add("time", "[time|+N|-N]", "Get or set the time of day.", Time, CompleteTime, "World");
            Add("duskfog", "[on|off|toggle|<0..1>]", "Toggle, force or inspect environmental volumetric noise fog.", DuskFogCmd, CompleteDuskFog, "World");
            Add("day", "[1-N|+N|-N]", "Get or set the day of the year.", DayCmd, CompleteDayYear, "World");
            Add("season", "[auto|spring|summer|autumn|winter]", "Show the current season, or lock the host to one season all year around (host only).", SeasonCmd, category: "World");
            Add("year", "[year|+N|-N]", "Get or set the year.", YearCmd, CompleteDayYear, "World");
            Add("weather", "[type] [now]", "Get or set the current weather; it blends in over half a minute unless now.",
                Weather, CompleteWeather, "World");
            Add("birds", "[pass|lift]", "Send a flock now: a V crossing the sky (pass, the default) or one bursting from the nearest tree (lift). This machine only.",
                BirdsCmd, CompleteBirds, "World");
            Add("music", "[next|stop|<mood> [seed] [sky]]",
                "Show the music, or change the piece now (crossfading): a new one of this mood (next), one of a mood (day, night, hearth, sea, flight, dungeon, dread, threat), optionally as a weather colours it (fair, grey, fog, rain, storm, snow, blizzard), or silence (stop). This machine only.",
                MusicCmd, CompleteMusic, "World");
            Add("vitals", "[player]", "View current vital metrics.", VitalsCmd, category: "Vitals");
            // The handlers for screenfx, animlod and bodycap come from other types, not from this
            // class.
            Add("screenfx", "[channel <0-1|auto> | preset | auto]", "Show or force the screen effects (this machine only).",
                ScreenEffects.Command, CompleteScreenFx, "Vitals");
            Add("animlod", "[<full m> [<half m>] | off | default]", "Show or set how far animals are posed every frame (and every second frame to the half range, every third beyond); 'off' poses all of them every frame. This machine only.",
                Zalteno.Core.World.Life.Animal.AnimationLodCommand, category: "World");
            Add("bodycap", "[<0-500> | default]", "Show or set how many animals may have a full body at once; the rest are drawn as the baked crowd. On the host.",
                Zalteno.Core.World.Life.AnimalField.BodyCapCommand, category: "World");
            Add("heal", "[amount] [player]", "Restore health.", HealCmd, category: "Vitals");
            Add("damage", "<amount> [player] [raw]", "Land a blow. Armour, pain and bleeding apply unless 'raw'.", DamageCmd, category: "Vitals");
            Add("stamina", "<amount> [player]", "Set or restore stamina.", StaminaCmd, category: "Vitals");
            Add("sanity", "<amount> [player]", "Set or adjust sanity.", SanityCmd, category: "Vitals");
            Add("wet", "<0-100> [player]", "Set how soaked the clothes are.", WetCmd, category: "Vitals");
            Add("burn", "[seconds] [player]", "Ignite player with fire / burn effect.", BurnCmd, category: "Vitals");
            Add("extinguish", "[player]", "Extinguish burn effect from player.", ExtinguishCmd, category: "Vitals");
            Add("die", "", "Kill your own character (you can respawn from the death screen).",
                _ => DieCmd(), category: "Vitals");

            // A development-build command only.
            if (OS.IsDebugBuild())
                Add("skills", "[on|off]", "Show this character's skill levels, or switch every skill's effect off (as level 0) or back on; this machine only, development builds only.", SkillsCmd, CompleteSkills, "Vitals");

            Add("chamber", "[node [boss]|down [boss]|up [surface]|reset [node|all]]", "List the Taproot dungeons; 'chamber <node>' takes every connected player down to that node's dungeon and opens its run; 'chamber <node> boss' goes straight to the Warden's room; 'chamber down' goes one level deeper in the dungeon you are in ('chamber down boss': to its Warden's room), or from the surface into the dungeon of the node nearest you; 'chamber up' goes one level up in the dungeon you are in, out to the surface from its first level ('chamber up surface': straight out), or from the surface brings everyone in a dungeon back; 'chamber reset [node|all]' un-roots the node(s) so the Warden is back, asleep, and clears the dungeon.",
                ChamberCmd, category: "World");
            Add("contract", "[number|open [wake|hold|sever]]", "Deep Contracts: list each spire's offer; 'contract <number>' goes to that spire and takes its contract; 'contract open [ending]' roots every node and ends the world as chosen, without the fights, for testing.",
                ContractCmd, category: "World");

            Add("siege", "[start [waves]|stop]", "Show, start or stop a zombie siege (host only).",
                SiegeCmd, CompleteSiege, "World");
            Add("kill", "<mobs|animals|zombies|species|player> [radius]",
                "Kill creatures within a radius of the players (default 150 m), or a player by name or peer id.",
                KillCmd, CompleteKill, "World");
            // Teleport passes its completer and category by position, with "tp" as an alias.
            Register(new ConsoleCommand(
                "teleport", "[player] <place|vehicle [type]|x z|nato|player>",
                "Teleport yourself or a player to their team's camp, the closest place of a kind, vehicle (of a type), coordinates, NATO grid coord, or player.",
                TpCmd, CompleteTp, "Movement",
                new[] { "tp" }));
            Register(new ConsoleCommand(
                "fall", "[player|mobs|animals|zombies|species] [radius]",
                "Trip into a temporary ragdoll fall and get back up to feet.",
                FallCmd, CompleteTripTarget, "Movement",
                new[] { "trip", "tumble" }));
            // The inline completer ignores the arguments and the index, so the emote names are
            // offered at any argument position, filtered only by the typed prefix.
            Register(new ConsoleCommand(
                "emote", "<wave|point|cheer|shrug|salute>",
                "Play an emote with your character (bare hands, standing or walking); everyone nearby sees it.",
                EmoteCmd,
                (_, _, prefix) => Emotes.All.Where(
                    n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)),
                "Movement"));
            Register(new ConsoleCommand(
                "fumble", "[player|mobs|animals|zombies|species] [radius]",
                "Stumble and counter a fall without fully ragdolling.",
                FumbleCmd, CompleteTripTarget, "Movement",
                new[] { "stumble" }));
        }

        /// <summary>
        /// Add maps its consoleOnly flag onto the record's ConsoleOnly. Commands registered through
        /// it get no aliases and fall into the "General" category unless another is given.
        /// </summary>
        private void Add(string name, string usage, string summary,
            Func<string[], string> run,
            Func<string[], int, string, IEnumerable<string>> completeArg = null,
            string category = "General",
            bool consoleOnly = false)
        {
            Register(new ConsoleCommand(name, usage, summary, run, completeArg, category, ConsoleOnly: consoleOnly));
        }

        private static IEnumerable<string> CompleteSkills(string[] args, int index, string prefix)
        {
            // Only the first argument has candidates, the switch words in SkillsSwitch.
            if (index != 0) return System.Array.Empty<string>();
            return SkillsSwitch.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        internal static string SkillsCmd(string[] args)
        {
            // An argument first flips the global SkillBook.Disabled flag and then reports as if no
            // argument had been given. Any word other than on or off returns the usage without
            // changing the flag, and extra arguments are ignored.
            if (args.Length != 0)
                switch (args[0].ToLowerInvariant())
                {
                    case "off": SkillBook.Disabled = true; break;
                    case "on": SkillBook.Disabled = false; break;
                    default: return "Usage: skills [on|off]";
                }

            string switched = SkillBook.Disabled ? "OFF: every skill acts as level 0" : "on";
            SkillBook book = SkillBook.Current;
            // With no current skill book, the reply still confirms the switch state, since the
            // flag is global and does not need a character.
            if (book == null)
                return $"Skills {switched}. No character in a world on this machine.";

            // Only skills above level 0 are listed, in the order SkillDatabase.All gives them,
            // each as its id followed by its level.
            IEnumerable<string> parts = SkillDatabase.All
                .Select(s => ((string)s.Id, level: book.Skills.Level(s.Id)))
                .Where(s => s.Item2 > 0)
                .Select(s => $"{s.Item1} {s.Item2}");
            string shown = string.Join(", ", parts);
            // When no skill has a level yet, the list reads "none yet" rather than being left
            // empty.
            return $"Skills {switched}. Levels: {(shown.Length > 0 ? shown : "none yet")}.";
        }

        private static string OpCmd(string[] args)
        {
            // Without a running session there is no operator list to change.
            GameHost host = GameSession.Current?.Host;
            if (host == null) return "No world is running.";
            if (args.Length == 0) return "Usage: op <player|playerId>";

            string who = args[0];
            // A connected player is looked up first, by whatever Resolve accepts for args[0].
            PlayerSession found = host.Resolve(who);
            if (found != null)
            {
                // The local host is refused here because it is an operator anyway, so nothing is
                // added to the list for it.
                if (found.IsLocalHost) return $"{found.DisplayName} is hosting, and is always an operator.";
                // A connected player whose id is shorter than OperatorList.MinIdLength is refused
                // rather than stored.
                if (found.PlayerId.Length < OperatorList.MinIdLength)
                    return $"{found.DisplayName} joined with an id too short to trust ('{found.PlayerId}').";
                // Operators.Add returns false when the id is already there, and that becomes the
                // "already" reply without a second entry.
                if (!host.Operators.Add(found.PlayerId, found.DisplayName))
                    return $"{found.DisplayName} is already an operator.";
                // The new operator is told over the session, and the grant is logged with both
                // name and id.
                host.Session.SendCommandReply(found.PeerId, "You are now an operator on this server: /help lists the commands.");
                GD.Print($"[ops] {found.DisplayName} ({found.PlayerId}) made an operator.");
                return $"{found.DisplayName} is now an operator.";
            }

            // Not connected: a player id can still be granted now, so an operator can
            // be made in advance instead of only once they have joined.
            string asId = GameHost.CleanId(who);
            // The text is accepted as an id only if CleanId leaves it unchanged and it is at least
            // MinIdLength long. Anything CleanId alters is refused, not quietly corrected.
            if (asId != who || asId.Length < OperatorList.MinIdLength)
                return $"No connected player called '{who}', and it is not a player id " +
                       $"(at least {OperatorList.MinIdLength} letters and digits).";
            // An id granted ahead of time is stored with an empty display name, because no name is
            // known for it yet.
            if (!host.Operators.Add(asId, string.Empty))
                return $"{asId} is already an operator.";
            return $"{asId} is now an operator; they will be told when they next join.";
        }

        private static string DeopCmd(string[] args)
        {
            GameHost host = GameSession.Current?.Host;
            if (host == null) return "No world is running.";
            if (args.Length == 0) return "Usage: deop <player|playerId>";

            PlayerSession found = host.Resolve(args[0]);
            // A player who is not connected can still be removed: the argument is then looked up
            // in the operator list itself.
            string id = found?.PlayerId ?? host.Operators.Find(args[0])?.PlayerId;
            // The reply names the connected player if there is one, and otherwise echoes the
            // argument as typed.
            string who = found?.DisplayName ?? args[0];
            // The local host is not on the list, so it falls into this branch and gets its own
            // reply instead of "not an operator".
            if (id == null || !host.Operators.Contains(id))
                return found?.IsLocalHost == true
                    ? $"{who} is hosting, and is always an operator."
                    : $"{who} is not an operator.";
            // Operators that come from the ZALTENO_OPS environment variable cannot be removed from
            // here.
            if (host.Operators.IsFromEnvironment(id))
                return $"{who} is an operator through ZALTENO_OPS; remove them there and restart.";

            // After removal, only a connected player is told. An offline one simply finds the
            // commands gone, while the console log records the change either way.
            host.Operators.Remove(id);
            if (found != null)
                host.Session.SendCommandReply(found.PeerId, "You are no longer an operator on this server.");
            GD.Print($"[ops] {who} ({id}) is no longer an operator.");
            return $"{who} is no longer an operator.";
        }
    }
}
