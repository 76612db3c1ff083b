/*
 * Turns one parsed bot console order (a verb plus its argument tokens) into calls on the bot field
 * for each targeted bot, and returns the text reply shown to whoever issued it. Direct orders
 * first switch off each target's free will. A switch on the verb then checks the arguments, turns
 * place words into waypoints through BotPlaceResolver using the team of the first target, and
 * applies the same order to every target. Bad input returns a usage or error string as soon as it
 * is found. Names in replies come from FormatBotNames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Bots;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Server;

public sealed partial class ConsoleCommands
{
    /// <summary>
    /// Returns a reply string for every path, including usage text and errors. Expects targets to
    /// hold at least one entry, because several orders read targets[0] for the team or the route
    /// count. refPos is the origin for "here", relative places and distance reports. caller may be
    /// null, and orders that need a person then ask for an explicit name.
    /// </summary>
    private static string ApplyBotOrder(
        GameSession session,
        GameHost host,
        BotField bots,
        List<BotEntry> targets,
        string verb,
        string[] rest,
        PlayerSession? caller,
        Vector3 refPos)
    {
        // With no calling player, peer id 1 is passed to place resolution and to the live GPS and
        // ping drive orders in place of a caller.
        var callerPeer = caller?.PeerId ?? 1L;

        // Any explicit direct/system command strips the autonomous free-will agency
        if (verb is not ("free" or "auto" or "ai" or "iq" or "engage" or "stance" or "bubble" or "intel" or "intelligence" or "say"))
        {
            // This runs before the verb is checked, so an unknown verb, or a known one that then
            // fails on its arguments, has already cleared free will and its current action. Verbs
            // in the exclusion list leave free will alone: intelligence, bubbles and stance change
            // a setting rather than give a task, and "ai", "free" and "auto" switch free will back
            // on.
            foreach (var e in targets)
            {
                e.FreeWillEnabled = false;
                e.FreeWillAction = BotFreeWillAction.None;
            }
        }

        // Each case either returns early with usage or error text before it touches any bot, or
        // applies the order to all targets and returns a summary. Aliases share one case, so "go",
        // "goto" and "move" behave the same.
        switch (verb)
        {
            case "intel" or "iq" or "intelligence":
            {
                // The value is parsed with the invariant culture, so "0.5" works whatever the
                // server locale is and "0,5" is rejected.
                if (rest.Length == 0 || !float.TryParse(rest[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float intelVal))
                    return "Usage: bot <target> intel <0.0-1.0>  (0.0 dull, 0.5 loyal soldier, 1.0 self-preserving leader)";
                // The parsed value goes through BotIntelligence.Clamp once, and the same clamped
                // value is both set on every target and printed with two decimals.
                float clamped = BotIntelligence.Clamp(intelVal);
                foreach (var e in targets)
                    bots.SetIntelligence(e, clamped);
                return $"Set intelligence={clamped:0.00} on {FormatBotNames(targets)}.";
            }

            case "bubble" or "say":
            {
                // Bubble names are parsed by BotIntelligence.TryParseBubble. The usage text lists
                // BubbleKeywords joined with '|'.
                if (rest.Length == 0 || !BotIntelligence.TryParseBubble(rest[0], out var bubbleKind))
                    return $"Usage: bot <target> bubble <{string.Join('|', BubbleKeywords)}>";
                foreach (var e in targets)
                    bots.ShowBubble(e, bubbleKind, 4.5f, true, true);
                return $"Showed {bubbleKind} bubble on {FormatBotNames(targets)}.";
            }

            // Stop clears the current order for each target and reports the count. It also ran the
            // free-will strip above, so a stopped bot stays idle.
            case "stop" or "idle" or "halt":
            {
                foreach (var e in targets)
                    bots.StopOrder(e);
                return $"Stopped {targets.Count} bot(s).";
            }

            case "go" or "goto" or "move":
            {
                // Goto needs at least one place token. All tokens go to the resolver together, so
                // multi-word town names and "x z" coordinates both stay one query.
                if (rest.Length == 0)
                    return "Usage: bot <target> goto <town|monolith|camp|airfield|base|road|ping|gps|here|townName|player|x z|nato>";
                // The team comes from the first target only, so when bots from different teams are
                // ordered together, places such as "camp" or "base" are looked up for that first
                // bot's team.
                int team = session.Teams.TeamOf(targets[0].PeerId);
                if (!BotPlaceResolver.TryResolve(session, rest, refPos, team, callerPeer, out var placeWaypoint, out var placeError))
                    return placeError;
                foreach (var e in targets)
                    bots.SetGoto(e, placeWaypoint);
                // The reported distance is horizontal only, taken on X and Z from refPos. For
                // example, refPos (0, 5, 0) and a waypoint at (30, 0, 40) give 50 m, whatever the
                // height difference.
                float dist = new Vector2(placeWaypoint.Position.X - refPos.X, placeWaypoint.Position.Z - refPos.Z).Length();
                return $"Ordered {FormatBotNames(targets)} to go to {placeWaypoint.Label} ({dist:0} m away).";
            }

            // With no tokens the caller is the leader and the gap is 3.5. A first token that
            // parses as a number is read as the distance, so "follow 6" follows the caller at 6.
            // Any other first token is looked up as a player or bot name, with an optional
            // distance after it.
            case "follow":
            {
                // usage: follow [player] [distance]   — default follow the caller
                PlayerSession? leader = caller;
                float keep = 3.5f;
                if (rest.Length >= 1)
                {
                    // The number test comes before the name lookup, so a player whose whole name
                    // is a number can't be picked by that name here.
                    if (float.TryParse(rest[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float soloDist))
                    {
                        keep = soloDist;
                    }
                    else
                    {
                        leader = host.Resolve(rest[0]);
                        if (leader == null) return $"No player or bot called '{rest[0]}'.";
                        if (rest.Length >= 2 && float.TryParse(rest[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float keep2))
                            keep = keep2;
                    }
                }
                // This is reached only when no name was given and there is no caller, for example
                // an order typed at a server console.
                if (leader == null) return "Specify who to follow: bot <target> follow <player> [distance]";
                int n = 0;
                foreach (var e in targets)
                {
                    // A target that is itself the leader is skipped. If that leaves nobody to
                    // order, the reply below says so.
                    if (e.PeerId == leader.PeerId) continue;
                    bots.SetFollow(e, leader.PeerId, leader.DisplayName, keep);
                    n++;
                }
                if (n == 0) return "A bot cannot follow itself.";
                // Only the reply clamps the distance, to 1.8–30 m. SetFollow gets the raw keep
                // value. For example, "follow 50" sends 50 and prints 30.
                return $"Ordered {n} bot(s) to follow {leader.DisplayName} (distance {Mathf.Clamp(keep, 1.8f, 30f):0.#} m).";
            }

            // Radius defaults to 12, and the place defaults to refPos labelled "here". A final
            // numeric token is split off as the radius, except where it looks like the second half
            // of an "x z" coordinate pair.
            case "guard" or "patrol":
            {
                // usage: guard [place] [radius]    — default guard where the caller is standing
                float radius = 12f;
                string[] placeRest = rest;
                // Worked cases: "guard town 20" gives radius 20 at "town". "guard 15" gives radius
                // 15 here. "guard 100 200" keeps radius 12 and resolves both numbers as a place,
                // because the token before the last one is also numeric.
                if (rest.Length >= 1 && float.TryParse(rest[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out float tailRadius))
                {
                    // the last token is a radius unless the token before it is a number too
                    if (rest.Length > 1 && !float.TryParse(rest[^2], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    {
                        radius = tailRadius;
                        placeRest = rest[..^1];
                    }
                    else if (rest.Length == 1)
                    {
                        radius = tailRadius;
                        placeRest = Array.Empty<string>();
                    }
                }
                // guardSpot is assigned on both branches: directly for "here", or through the
                // resolver's out parameter, which returns early on failure.
                BotWaypoint guardSpot;
                if (placeRest.Length == 0)
                {
                    guardSpot = new BotWaypoint(refPos, "here");
                }
                else
                {
                    int team = session.Teams.TeamOf(targets[0].PeerId);
                    if (!BotPlaceResolver.TryResolve(session, placeRest, refPos, team, callerPeer, out guardSpot, out var guardError))
                        return guardError;
                }
                foreach (var e in targets)
                    bots.SetGuard(e, guardSpot, radius);
                // The reply shows the radius clamped to 3–120 m, while SetGuard receives the
                // unclamped value.
                return $"Ordered {FormatBotNames(targets)} to guard {guardSpot.Label} (radius {Mathf.Clamp(radius, 3f, 120f):0} m).";
            }

            // Route has its own sub-command as the first token. The team for every sub-command
            // that resolves places is taken from the first target.
            case "route":
            {
                if (rest.Length == 0)
                    return "Usage: bot <target> route <set <places...> [loop]|add <place>|loop [on|off]|clear|list>";
                // The sub-command is lowercased, so "SET" and "set" both work. Place tokens after
                // it keep their case.
                string routeAction = rest[0].ToLowerInvariant();
                int team = session.Teams.TeamOf(targets[0].PeerId);
                switch (routeAction)
                {
                    // Clearing a route is the same call as the stop order. It ends whatever order
                    // the bot has, not only a route.
                    case "clear":
                        foreach (var e in targets) bots.StopOrder(e);
                        return $"Cleared route for {FormatBotNames(targets)}.";
                    case "list":
                    {
                        var sb = new System.Text.StringBuilder();
                        foreach (var bot in targets)
                        {
                            // A bot counts as having no route when its goal is not a route, or
                            // when the route has no points.
                            if (bot.Goal.Kind != BotGoalKind.Route || bot.Goal.RoutePoints.Count == 0)
                            {
                                sb.AppendLine($"{bot.Session.DisplayName}: no active route.");
                                continue;
                            }
                            // The stop at the bot's current RouteIndex is shown in square
                            // brackets, for example "camp -> [town] -> base" while it heads for
                            // town.
                            var names = string.Join(" -> ", bot.Goal.RoutePoints.Select((p, idx) => idx == bot.Goal.RouteIndex ? $"[{p.Label}]" : p.Label));
                            sb.AppendLine($"{bot.Session.DisplayName} (loop={bot.Goal.RouteLoop}): {names}");
                        }
                        return sb.ToString().TrimEnd();
                    }
                    case "loop":
                    {
                        // "route <name> loop on|off" toggles; plain "route <name> loop" turns it on
                        bool loopOn = rest.Length < 2 || !rest[1].Equals("off", StringComparison.OrdinalIgnoreCase);
                        // Loop is switched off only by an explicit "off", in any case. Any other
                        // second word, or none, switches it on. SetRouteLoop reports per bot
                        // whether it changed anything, and the reply counts those bots.
                        int toggled = 0;
                        foreach (var e in targets)
                            if (bots.SetRouteLoop(e, loopOn)) toggled++;
                        return toggled > 0
                            ? $"Set route loop={(loopOn ? "on" : "off")} for {toggled} bot(s)."
                            : "No active route to toggle. Add waypoints with 'bot <target> route add <place>' first.";
                    }
                    // "route add" resolves everything after "add" as one place, relative to
                    // refPos, and appends it to each target's route.
                    case "add":
                    {
                        if (rest.Length < 2) return "Usage: bot <target> route add <place>";
                        if (!BotPlaceResolver.TryResolve(session, rest[1..], refPos, team, callerPeer, out var added, out var routeError))
                            return routeError;
                        foreach (var e in targets)
                            bots.AddRoutePoint(e, added);
                        // The stop count in the reply is read from the first target only.
                        return $"Added '{added.Label}' to route for {FormatBotNames(targets)} ({targets[0].Goal.RoutePoints.Count} stop(s)).";
                    }
                    case "set":
                    {
                        // A trailing "loop" in any case is removed from the stop list and turns
                        // looping on, so "route set town camp loop" gives two looping stops.
                        var args = rest[1..];
                        bool loop = false;
                        if (args.Length > 0 && args[^1].Equals("loop", StringComparison.OrdinalIgnoreCase))
                        {
                            loop = true;
                            args = args[..^1];
                        }
                        if (args.Length == 0) return "Usage: bot <target> route set <place1> <place2> ... [loop]  (separate multi-word places with ';')";
                        // allow ';' to separate multi-word place queries, otherwise each token is one place
                        var joined = string.Join(' ', args);
                        // Without ';', each token is its own stop. With ';', tokens are rejoined
                        // and split on it, so "route set old mill; camp" gives two stops, "old
                        // mill" and "camp", while "route set old mill" gives two stops, "old" and
                        // "mill".
                        string[] routeTokens = joined.Contains(';')
                            ? joined.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                            : args;
                        var waypoints = new List<BotWaypoint>();
                        // Each stop is resolved relative to the stop before it rather than refPos,
                        // so relative or nearest-place queries chain along the route. The first
                        // stop starts from refPos.
                        Vector3 previous = refPos;
                        foreach (var spec in routeTokens)
                        {
                            var tokens = spec.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            // The first stop that fails to resolve ends the order with its text.
                            // No target gets a partial route.
                            if (!BotPlaceResolver.TryResolve(session, tokens, previous, team, callerPeer, out var waypoint, out var routeError))
                                return $"Route stop '{spec}': {routeError}";
                            waypoints.Add(waypoint);
                            previous = waypoint.Position;
                        }
                        foreach (var e in targets)
                            bots.SetRoute(e, waypoints, loop);
                        string routeDesc = string.Join(" -> ", waypoints.Select(w => w.Label));
                        return $"Set route ({waypoints.Count} stops{(loop ? ", loop" : "")}) for {FormatBotNames(targets)}: {routeDesc}.";
                    }
                    default:
                        return "Usage: bot <target> route <set|add|loop|clear|list> ...";
                }
            }

            // "engage" and "stance" are in the free-will exclusion list, so changing stance keeps
            // autonomous behaviour running.
            case "engage" or "stance":
            {
                if (rest.Length == 0)
                    return "Usage: bot <target> engage <aggressive|defensive|passive>";
                // Synonyms are matched lowercased. Anything unrecognised maps to null, which the
                // pattern below rejects.
                BotStance? stanceOpt = rest[0].ToLowerInvariant() switch
                {
                    "aggressive" or "aggro" or "attack" or "hostile" => BotStance.Aggressive,
                    "defend" or "normal" or "default" or "defensive" => BotStance.Defensive,
                    "passive" or "hold" or "peaceful" => BotStance.Passive,
                    _ => null
                };
                // The pattern both rejects null and unwraps the nullable into a plain BotStance.
                if (stanceOpt is not BotStance chosenStance)
                    return $"Unknown stance '{rest[0]}'. Use aggressive, defensive, or passive.";
                foreach (var e in targets)
                    bots.SetStance(e, chosenStance);
                return $"Set {FormatBotNames(targets)} engagement stance to {chosenStance.ToString().ToLowerInvariant()}.";
            }

            // The first word picks the hunt kind in this order: animal keywords, zombie keywords,
            // "team", "player", a species id, and finally a bare player or bot name.
            case "hunt":
            {
                if (rest.Length == 0)
                    return "Usage: bot <target> hunt <animals [species]|zombies|team <n>|player <name>|<species>>";
                // Determine hunt type
                var kindWord = rest[0].ToLowerInvariant();
                // With no species token, animalSpecies stays empty, and the reply says "animals".
                if (kindWord is "animals" or "animal" or "wildlife")
                {
                    var animalSpecies = String.Empty;
                    if (rest.Length >= 2)
                    {
                        var specieName = rest[1].ToLowerInvariant();
                        // "zombie" is refused as a species here even when AnimalDatabase holds it,
                        // and it is left out of the suggested names. Zombies have their own hunt
                        // order.
                        if (!AnimalDatabase.Has(specieName) || specieName == "zombie")
                        {
                            var validNames = String.Join(", ", AnimalDatabase.All.Select(a => a.Id).Where(id => id != "zombie"));
                            return $"Unknown animal species '{rest[1]}'. Known: {validNames}.";
                        }
                        animalSpecies = specieName;
                    }
                    foreach (var e in targets)
                        bots.SetHuntAnimals(e, animalSpecies);
                    var desc = animalSpecies.Length > 0 ? animalSpecies : "animals";
                    return $"Ordered {FormatBotNames(targets)} to hunt {desc}.";
                }
                else if (kindWord is "zombies" or "zombie")
                {
                    foreach (var e in targets)
                        bots.SetHuntZombies(e);
                    return $"Ordered {FormatBotNames(targets)} to hunt zombies.";
                }
                else if (kindWord == "team")
                {
                    // Team numbers outside 1 to 3, or a missing or non-integer token, give the
                    // usage text.
                    if (rest.Length < 2 || !int.TryParse(rest[1], out var teamNum) || teamNum < 1 || teamNum > 3)
                        return $"Usage: bot <target> hunt team <1..{3}>";
                    foreach (var e in targets)
                        bots.SetHuntTeam(e, teamNum);
                    // The order is still applied when PvP is off. The reply only adds a note.
                    var pvpWarning = session.Teams.Rules.IsPvP ? string.Empty : " (Note: session PvP is currently off.)";
                    return $"Ordered {FormatBotNames(targets)} to hunt {SessionRules.TeamName(teamNum)}.{pvpWarning}";
                }
                else if (kindWord == "player")
                {
                    if (rest.Length < 2)
                        return "Usage: bot <target> hunt player <name>";
                    var p = host.Resolve(rest[1]);
                    if (p == null) return $"No player or bot called '{rest[1]}'.";
                    foreach (var e in targets)
                        bots.SetHuntPlayer(e, p.PeerId, p.DisplayName);
                    var pvpWarning = session.Teams.Rules.IsPvP ? string.Empty : " (Note: session PvP is currently off.)";
                    return $"Ordered {FormatBotNames(targets)} to hunt {p.DisplayName}.{pvpWarning}";
                }
                else
                {
                    // A bare species id is checked before player names, so a player named like a
                    // species can be hunted only through "hunt player <name>". Unlike the
                    // "animals" branch, this one doesn't exclude "zombie".
                    if (AnimalDatabase.Has(kindWord))
                    {
                        foreach (var e in targets)
                            bots.SetHuntAnimals(e, kindWord);
                        return $"Ordered {FormatBotNames(targets)} to hunt {kindWord}.";
                    }
                    // The last fallback treats the token as a player or bot name, which behaves
                    // the same as "hunt player <name>".
                    var target = host.Resolve(rest[0]);
                    if (target != null)
                    {
                        foreach (var e in targets)
                            bots.SetHuntPlayer(e, target.PeerId, target.DisplayName);
                        var pvpWarning = session.Teams.Rules.IsPvP ? string.Empty : " (Note: session PvP is currently off.)";
                        return $"Ordered {FormatBotNames(targets)} to hunt {target.DisplayName}.{pvpWarning}";
                    }
                    return $"Unknown hunt target '{rest[0]}'. Use: animals [species], zombies, team <n>, player <name>, or a species id.";
                }
            }

            // With no tokens, the resource is chosen by the verb: "chop" gives wood, "mine" gives
            // stone, "forage" gives berries, and "gather" or "harvest" give "any".
            case "gather" or "forage" or "mine" or "chop" or "harvest":
            {
                // When tokens are present, the first one is always the resource, so "chop 20"
                // tries to parse "20" as a resource and fails.
                var resourceToken = rest.Length > 0 ? rest[0] : verb switch
                {
                    "chop" => "wood",
                    "mine" => "stone",
                    "forage" => "berries",
                    _ => "any"
                };
                if (!BotGather.TryParseResource(resourceToken, out var kind, out var tag, out var label))
                    return $"Unknown resource '{resourceToken}'. Try: {string.Join(", ", BotGather.ResourceKeywords)}.";
                int haul = 0;
                bool hasDropoff = true;
                // Options start after the resource token, and later ones override earlier ones.
                // For example, "gather wood 30 nodrop" sets haul 30 and no dropoff. A haul of 0 is
                // passed when no positive number is given.
                for (var i = 1; i < rest.Length; i++)
                {
                    var opt = rest[i].ToLowerInvariant();
                    if (opt is "nodrop" or "keep" or "stay")
                        hasDropoff = false;
                    else if (opt is "dropoff" or "deposit")
                        hasDropoff = true;
                    else if (int.TryParse(rest[i], out int n) && n > 0)
                        haul = n;
                }
                foreach (var e in targets)
                    bots.SetGather(e, kind, tag, label, haul, hasDropoff);
                var haulNote = haul > 0 ? $" ({haul})" : string.Empty;
                return $"Ordered {FormatBotNames(targets)} to gather {label}{haulNote}.";
            }

            // bot <name> dropoff [chest [id]|camp|player [name]|<item>]
            case "dropoff" or "deliver" or "deposit":
            {
                // The defaults are auto mode, no player (peer 0, empty name) and no item filter.
                // With no tokens, the order is auto with no item filter.
                var mode = BotDropoffMode.Auto;
                long playerPeerId = 0;
                string playerName = string.Empty;
                string itemId = string.Empty;
                if (rest.Length >= 1)
                {
                    var word = rest[0].ToLowerInvariant();
                    // The mode word is compared lowercased. The optional item id after it is
                    // passed with its original case, whereas a bare item id further down is
                    // lowercased.
                    if (word == "chest")
                    {
                        mode = BotDropoffMode.Chest;
                        if (rest.Length >= 2) itemId = rest[1];
                    }
                    else if (word is "camp" or "tent")
                    {
                        mode = BotDropoffMode.Camp;
                        if (rest.Length >= 2) itemId = rest[1];
                    }
                    else if (word is "auto" or "nearest")
                    {
                        mode = BotDropoffMode.Auto;
                        if (rest.Length >= 2) itemId = rest[1];
                    }
                    else if (word == "player" && rest.Length >= 2)
                    {
                        // "player" with no name after it doesn't come here. It falls to the
                        // bare-token branch, which looks up "player" as a name.
                        var p = host.Resolve(rest[1]);
                        if (p == null) return $"No player or bot called '{rest[1]}'.";
                        mode = BotDropoffMode.Player;
                        playerPeerId = p.PeerId;
                        playerName = p.DisplayName;
                        if (rest.Length >= 3) itemId = rest[2];
                    }
                    else
                    {
                        // a bare token names either a player or an item id
                        var p = host.Resolve(rest[0]);
                        // A bare token is tried as a player or bot name first and only then as an
                        // item id, so a name that matches an item id picks the player.
                        if (p != null)
                        {
                            mode = BotDropoffMode.Player;
                            playerPeerId = p.PeerId;
                            playerName = p.DisplayName;
                            if (rest.Length >= 2) itemId = rest[1];
                        }
                        else if (ItemDatabase.Has(word))
                        {
                            // A bare item id keeps auto mode and only restricts what is dropped
                            // off.
                            itemId = word;
                        }
                        else
                        {
                            return $"Unknown dropoff target '{rest[0]}'. Use: chest, camp, tent, <player>, or an item id.";
                        }
                    }
                }
                foreach (var e in targets)
                    bots.SetDropoff(e, mode, playerPeerId, playerName, itemId);
                // The reply names the target from the mode alone. For auto mode it mentions both
                // chest and camp tent.
                var targetDesc = mode switch
                {
                    BotDropoffMode.Chest => "nearest team chest",
                    BotDropoffMode.Camp => "team camp tent store",
                    BotDropoffMode.Player => playerName,
                    _ => "nearest team chest or camp tent"
                };
                var itemNote = itemId.Length > 0 ? $" ({itemId})" : string.Empty;
                return $"Ordered {FormatBotNames(targets)} to drop off resources{itemNote} at {targetDesc}.";
            }

            case "craft" or "make":
            {
                if (rest.Length == 0)
                    return "Usage: bot <target> craft <recipe|item> [count]";
                // A successful resolve that yields no recipe is also treated as a failure and
                // returns recipeError.
                if (!BotGather.TryResolveRecipe(rest[0], out var recipe, out var recipeError) || recipe == null)
                    return recipeError;
                int count = 1;
                if (rest.Length >= 2)
                {
                    // A count of zero, a negative count or a non-integer count is rejected instead
                    // of clamped.
                    if (!int.TryParse(rest[1], out count) || count < 1) return $"Invalid craft count '{rest[1]}'.";
                }
                // Counts above 50 are cut to 50, so "craft rope 200" crafts 50.
                count = Math.Clamp(count, 1, 50);
                foreach (var e in targets)
                    bots.SetCraft(e, recipe, count);
                var station = recipe.NeedsStation ? $" (uses {recipe.StationName})" : string.Empty;
                return $"Ordered {FormatBotNames(targets)} to craft {count}x {recipe.DisplayName}{station}.";
            }

            case "build" or "construct":
            {
                // "build" with no tokens, or "build list", prints the template ids in the usage
                // text.
                if (rest.Length == 0 || rest[0].Equals("list", StringComparison.OrdinalIgnoreCase))
                {
                    var templates = string.Join(", ", BotBuildCatalog.TemplateIds);
                    return $"Usage: bot <target> build <template> [here|@x,z|place] [gather|supplied]  (templates: {templates})";
                }
                if (!BotBuildCatalog.TryGet(rest[0], out var template))
                {
                    var templates = string.Join(", ", BotBuildCatalog.TemplateIds);
                    return $"Unknown build template '{rest[0]}'. Available: {templates}.";
                }
                // remaining tokens: an optional spatial place and/or a build mode
                var mode = BotBuildMode.Gather;
                // After the template, each token is either a mode word or part of the place. The
                // last mode word wins, and the place words keep their order. For example, "build
                // hut supplied north gate" gives Supplied mode at place "north gate".
                var placeTokens = new List<string>();
                for (var i = 1; i < rest.Length; i++)
                {
                    var w = rest[i].ToLowerInvariant();
                    if (w is "supplied" or "free" or "creative")
                        mode = BotBuildMode.Supplied;
                    else if (w is "gather" or "survival")
                        mode = BotBuildMode.Gather;
                    else
                        placeTokens.Add(rest[i]);
                }
                // With no place tokens, the build origin is refPos, shown as "nearby".
                Vector3 origin = refPos;
                string placeLabel = "nearby";
                if (placeTokens.Count > 0)
                {
                    int team = session.Teams.TeamOf(targets[0].PeerId);
                    if (!BotPlaceResolver.TryResolve(session, placeTokens.ToArray(), refPos, team, callerPeer, out var waypoint, out var buildError))
                        return buildError;
                    origin = waypoint.Position;
                    placeLabel = waypoint.Label;
                }
                // The build rotation is taken from the caller's body: its ModelYaw if it is a
                // PlayerController that Godot still counts as a valid instance, otherwise 0. Every
                // target gets the same rotation and origin.
                var callerPlayer = caller?.Body3D as PlayerController;
                float rotation = callerPlayer != null && GodotObject.IsInstanceValid(callerPlayer)
                    ? callerPlayer.ModelYaw
                    : 0f;
                foreach (var e in targets)
                    bots.SetBuild(e, template, origin, rotation, mode);
                var modeNote = mode == BotBuildMode.Supplied ? "supplied" : "gather";
                return $"Ordered {FormatBotNames(targets)} to build {template.Name} ({template.Pieces.Count} pieces, {modeNote}) at {placeLabel}.";
            }

            // id 0 means no vehicle id was given, seat -1 means no seat was given, and an empty
            // kindWord means any vehicle kind.
            case "board" or "enter":
            {
                // bot <name> board [vehicleId|car|boat|mount|rig] [seat] [gunner]
                long id = 0;
                string kindWord = string.Empty;
                int seat = -1;
                bool gunner = false;
                for (var i = 0; i < rest.Length; i++)
                {
                    var word = rest[i].ToLowerInvariant();
                    switch (word)
                    {
                        case "gunner" or "gun" or "doorgun":
                            gunner = true;
                            break;
                        default:
                        {
                            // A positive number counts as a vehicle id only as the first token. A
                            // non-negative integer from the second token on is a seat. The first
                            // other word becomes the kind. For example, "board 42 1 gunner" gives
                            // id 42, seat 1 and gunner, and "board boat 2" gives kind boat and
                            // seat 2.
                            if (i == 0 && long.TryParse(rest[i], out long explicitId) && explicitId > 0)
                                id = explicitId;
                            else if (i >= 1 && int.TryParse(rest[i], out int seatIndex) && seatIndex >= 0)
                                seat = seatIndex;
                            else if (kindWord.Length == 0)
                                kindWord = word;
                            break;
                        }
                    }
                }
                foreach (var e in targets)
                    bots.SetBoard(e, id, kindWord, seat, gunner);
                // The reply prefers an id over a kind, and in the seat note the gunner flag wins
                // over a seat index.
                var target = id > 0 ? $"vehicle #{id}" : kindWord.Length > 0 ? $"nearest {kindWord}" : "nearest vehicle";
                var seatNote = gunner ? " (gunner seat)" : seat >= 0 ? $" (seat {seat})" : string.Empty;
                return $"Ordered {FormatBotNames(targets)} to board {target}{seatNote}.";
            }

            case "leave" or "exit" or "disembark":
            {
                // Disembark returns whether the bot was actually seated, so only those bots are
                // counted.
                int freed = 0;
                foreach (var e in targets)
                    if (bots.Disembark(e)) freed++;
                return freed > 0
                    ? $"Disembarked {freed} bot(s)."
                    : $"None of {FormatBotNames(targets)} were seated in a vehicle.";
            }

            // bot <name> pickup [player] [car|boat|<vehicleId>] (optional short range)
            case "fetch" or "pickup":
            {
                // The passenger defaults to the caller. A first token that resolves to a player or
                // bot replaces the passenger, and a second token is the vehicle filter. Otherwise
                // the first token itself is the filter.
                PlayerSession? passenger = caller;
                string vehicleFilter = string.Empty;
                if (rest.Length >= 1)
                {
                    var named = host.Resolve(rest[0]);
                    if (named != null)
                    {
                        passenger = named;
                        if (rest.Length >= 2) vehicleFilter = rest[1].ToLowerInvariant();
                    }
                    else
                    {
                        vehicleFilter = rest[0].ToLowerInvariant();
                    }
                }
                // Without a caller, a named passenger is required.
                if (passenger == null)
                    return "Usage: bot <target> pickup [player] [car|boat|mule4|oxe14|galt16|bjorn24|lom8|gadda16]";
                foreach (var e in targets)
                    bots.SetPickup(e, passenger.PeerId, passenger.DisplayName, vehicleFilter);
                var vehNote = vehicleFilter.Length > 0 ? $" in a {vehicleFilter}" : string.Empty;
                return $"Ordered {FormatBotNames(targets)} to pick up {passenger.DisplayName}{vehNote}.";
            }

            // vehicle driving orders: bot <name> drive|fly <gps|ping|place...|patrol>
            case "drive" or "fly" or "sail":
            {
                // "gps" and "ping" set a live target tied to the caller's peer. "patrol" uses
                // refPos. Any other tokens are resolved as a fixed place.
                if (rest.Length == 0)
                    return "Usage: bot <target> drive|fly <gps|ping|place|patrol>";
                var action = rest[0].ToLowerInvariant();
                // The issuer name falls back to "host" when there is no caller. It appears in the
                // reply, and SetDriveLiveGps receives it alongside callerPeer.
                if (action is "gps" or "waypoint")
                {
                    var issuer = caller?.DisplayName ?? "host";
                    foreach (var e in targets)
                        bots.SetDriveLiveGps(e, callerPeer, issuer);
                    return $"Ordered {FormatBotNames(targets)} to pilot to {issuer}'s live GPS pin.";
                }
                if (action == "ping")
                {
                    var issuer = caller?.DisplayName ?? "host";
                    foreach (var e in targets)
                        bots.SetDriveLivePing(e, callerPeer, issuer);
                    return $"Ordered {FormatBotNames(targets)} to pilot to the latest team map ping.";
                }
                // Patrol is sent as an ordinary drive waypoint at refPos labelled "patrol", not as
                // a separate patrol call.
                if (action == "patrol")
                {
                    var center = new BotWaypoint(refPos, "patrol");
                    foreach (var e in targets)
                        bots.SetDriveWaypoint(e, center);
                    return $"Ordered {FormatBotNames(targets)} to fly patrol around current sector.";
                }
                int team = session.Teams.TeamOf(targets[0].PeerId);
                if (!BotPlaceResolver.TryResolve(session, rest, refPos, team, callerPeer, out var waypoint, out var error))
                    return error;
                foreach (var e in targets)
                    bots.SetDriveWaypoint(e, waypoint);
                float dist = new Vector2(waypoint.Position.X - refPos.X, waypoint.Position.Z - refPos.Z).Length();
                // Only "fly" is echoed as such. "drive" and "sail" both report "drive".
                var verbWord = verb == "fly" ? "fly" : "drive";
                return $"Ordered {FormatBotNames(targets)} to {verbWord} to {waypoint.Label} ({dist:0} m away).";
            }

            case "land":
            {
                // With no tokens, SetLand receives null, and the reply reports the nearest landing
                // zone or airfield.
                BotWaypoint? landingZone = null;
                if (rest.Length > 0)
                {
                    int team = session.Teams.TeamOf(targets[0].PeerId);
                    if (!BotPlaceResolver.TryResolve(session, rest, refPos, team, callerPeer, out var lz, out var landError))
                        return landError;
                    landingZone = lz;
                }
                foreach (var e in targets)
                    bots.SetLand(e, landingZone);
                var where = landingZone != null ? $" at {landingZone.Value.Label}" : " at nearest LZ/airfield";
                return $"Ordered {FormatBotNames(targets)} to land{where}.";
            }

            case "ai" or "free" or "auto":
            {
                // With no token, the catalog's default profile is used. A given name must match a
                // catalog profile, and the reply reports that profile's Id rather than the typed
                // text.
                var profileId = BotCatalog.DefaultProfile;
                // An optional first token names the profile to use
                if (rest.Length >= 1)
                {
                    if (!BotCatalog.TryGetProfile(rest[0], out var requested))
                    {
                        var valid = string.Join(", ", BotCatalog.ProfileIds);
                        return $"Unknown profile '{rest[0]}'. Available: {valid}.";
                    }
                    profileId = requested.Id;
                }
                foreach (var e in targets)
                    bots.SetFreeWill(e, profileId);

                return $"Enabled autonomous free will ({profileId}) on {FormatBotNames(targets)}.";
            }

            // The target is chosen in this order: "team <1..3>" raids that team, using refPos as
            // the position; other tokens resolve as a place; with no tokens, the choice falls
            // through to the PvP or town defaults below. targetTeam stays 0 unless a team is
            // chosen.
            case "raid":
            {
                int targetTeam = 0;
                BotWaypoint destination = new BotWaypoint(refPos, "target");
                
                // A "team" token with a bad or out-of-range number doesn't match here, so "team 7"
                // is sent to the place resolver as a place.
                if (rest.Length >= 2 && rest[0].Equals("team", StringComparison.OrdinalIgnoreCase) && int.TryParse(rest[1], out int tNum) && tNum >= 1 && tNum <= 3)
                {
                    targetTeam = tNum;
                    destination = new BotWaypoint(refPos, SessionRules.TeamName(targetTeam));
                }
                else if (rest.Length >= 1)
                {
                    int callerTeam = session.Teams.TeamOf(targets[0].PeerId);
                    if (!BotPlaceResolver.TryResolve(session, rest, refPos, callerTeam, callerPeer, out destination, out var raidError))
                        return raidError;
                }
                else
                {
                    // With no tokens, and when PvP is on with at least two teams, the opposing
                    // team is picked. Team 1 raids team 2, and any other team raids team 1.
                    // Otherwise the nearest town is tried, and if that fails, refPos is labelled
                    // "area".
                    int callerTeam = session.Teams.TeamOf(targets[0].PeerId);
                    if (session.Teams.Rules.IsPvP && session.Teams.Rules.Teams >= 2)
                    {
                        targetTeam = callerTeam == 1 ? 2 : 1;
                        destination = new BotWaypoint(refPos, SessionRules.TeamName(targetTeam));
                    }
                    else if (BotPlaceResolver.TryResolve(session, new[] { "town" }, refPos, callerTeam, callerPeer, out var townWaypoint, out _))
                    {
                        destination = townWaypoint;
                    }
                    else
                    {
                        destination = new BotWaypoint(refPos, "area");
                    }
                }
                // Each target decides on its own whether to accept. Decliners show a No bubble and
                // get no raid order. Accepters get the raid and an Attack bubble.
                int acceptedRaid = 0;
                int declinedRaid = 0;
                foreach (var e in targets)
                {
                    // Health is read from the "Vitals" child of the bot's body as a fraction. A
                    // missing node or a MaxHealth of 0 counts as full health, 1. Bleeding counts
                    // when CurrentBleeding is above 0.5.
                    var playerNode = e.Body?.GetNodeOrNull<PlayerVitals>("Vitals");
                    float health = playerNode != null && playerNode.MaxHealth > 0f ? playerNode.CurrentHealth / playerNode.MaxHealth : 1f;
                    bool isBleeding = playerNode != null && playerNode.CurrentBleeding > 0.5f;
                    
                    if (BotIntelligence.ShouldDeclineSuicidalOrder(e.Intelligence, health, isBleeding, true))
                    {
                        bots.ShowBubble(e, BotBubbleKind.No, 3.5f, force: true);
                        declinedRaid++;
                        continue;
                    }
                    
                    bots.SetRaid(e, destination, targetTeam);
                    bots.ShowBubble(e, BotBubbleKind.Attack, 3.5f, force: true);
                    acceptedRaid++;
                }
                
                // The reply counts accepted bots and adds a note only when at least one bot
                // declined.
                string declinedNote = declinedRaid > 0 ? $" ({declinedRaid} high-intel wounded bot(s) declined!)" : string.Empty;
                if (targetTeam > 0)
                    return $"Ordered {acceptedRaid} bot(s) to raid {SessionRules.TeamName(targetTeam)}!{declinedNote}";
                else
                    return $"Ordered {acceptedRaid} bot(s) to raid {destination.Label}!{declinedNote}";
            }

            // The radius defaults to 16 and is clamped to 5–80. Unlike guard, a trailing number is
            // always taken as the radius when there are two or more tokens, so "defend 100 200"
            // resolves "100" as the place with radius 80.
            case "defend":
            {
                // usage: defend [place|here] [radius]
                float radiusVal = 16f;
                string[] targetRest = rest;
                if (rest.Length >= 2 && float.TryParse(rest[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedRadius))
                {
                    radiusVal = Math.Clamp(parsedRadius, 5f, 80f);
                    targetRest = rest[..^1];
                }
                else if (rest.Length == 1 && float.TryParse(rest[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float solitaryRadius))
                {
                    radiusVal = Math.Clamp(solitaryRadius, 5f, 80f);
                    targetRest = Array.Empty<string>();
                }

                // With no place tokens, the team camp is tried first, then refPos labelled
                // "position". Any failure there is silent. An explicit place that fails returns
                // its error.
                int team = session.Teams.TeamOf(targets[0].PeerId);
                BotWaypoint defPoint;
                if (targetRest.Length == 0)
                {
                    if (!BotPlaceResolver.TryResolve(session, new[] { "camp" }, refPos, team, callerPeer, out defPoint, out _))
                        defPoint = new BotWaypoint(refPos, "position");
                }
                else
                {
                    if (!BotPlaceResolver.TryResolve(session, targetRest, refPos, team, callerPeer, out defPoint, out var defError))
                        return defError;
                }
                foreach (var e in targets)
                    bots.SetDefend(e, defPoint, radiusVal);
                return $"Ordered {FormatBotNames(targets)} to defend {defPoint.Label} ({radiusVal:0} m perimeter).";
            }

            case "medic" or "heal":
            {
                // With no token, peer 0 and an empty name are passed, and the reply says "nearest
                // wounded teammate". A token that names nobody returns an error.
                long medTarget = 0;
                string medName = string.Empty;
                if (rest.Length >= 1)
                {
                    var p = host.Resolve(rest[0]);
                    if (p == null) return $"No player or bot called '{rest[0]}'.";
                    medTarget = p.PeerId;
                    medName = p.DisplayName;
                }
                foreach (var e in targets)
                    bots.SetHeal(e, medTarget, medName);
                var medNameLabel = medName.Length > 0 ? medName : "nearest wounded teammate";
                return $"Ordered {FormatBotNames(targets)} to heal {medNameLabel}.";
            }

            // This case returns only after the free-will strip near the top has already run for
            // the unknown verb.
            default:
                return $"Unknown bot order '{verb}'.";
        }
    }
}
