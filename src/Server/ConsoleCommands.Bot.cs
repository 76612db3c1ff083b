/*
 * Handles the host's "bot" console command and returns a text reply for the console. It reads the
 * words in either order, verb then target or target then verb, and passes the target text to
 * BotField.ResolveTargets along with the host player's position. Management verbs such as list,
 * status, remove, kit, persist, tp and debug are handled here against the shared BotField. Every
 * directive verb goes to ApplyBotOrder with the resolved bots and a default destination. A missing
 * target, a bad argument or a target that matches no bot ends the command early with a usage or
 * no-match reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Bots;
using Zalteno.Core.Client;
using Zalteno.Core.Items;
using Zalteno.Core.Net;

namespace Zalteno.Core.Server;

/// <summary>Bot commands: manage live roster bots plus issue directives to any target. Host-only.</summary>
public sealed partial class ConsoleCommands
{
    /// <summary>
    /// Usage mistakes come back as reply strings, so the console prints them like any other result.
    /// </summary>
    private static string BotCmd(string[] args)
    {
        GameSession session = GameSession.Current;
        // Only an authoritative session with a Host may run this, and the check comes before any
        // bot state is read.
        if (session == null || !session.IsAuthority || session.Host == null)
        {
            return "Only the host can manage bots.";
        }

        BotField bots = session.Bots;
        // With no words after "bot", the full usage text is returned.
        if (args.Length == 0)
        {
            return "Usage: bot <verb> [target] [args]  OR  bot <target> <verb> [args]\n"
                   + "  Management: list | status <t> | remove <t|all> | kit <t> <kit> | persist <t> <on|off> | tp <t> <where> | debug <t|all|off>\n"
                   + "  Directives: goto <place> | follow [player] [dist] | guard [place|here] [radius] | route <set|add|loop|clear|list> ... | stop\n"
                   + "  Targets: <name>, team:<1-3>, nearest, all";
        }

        // Allow natural word order: <target> <verb> ... as well as <verb> <target> ...
        string verb;
        string? target = null;
        string[] rest;
        // When the first word is a verb, list/ls takes no target, so all later words become
        // arguments. Any other verb given alone leaves target null, and its case returns its own
        // usage line. For example, "bot goto" gives verb goto and no target, which returns "Usage:
        // bot <target> goto [args]".
        if (IsBotVerb(args[0]))
        {
            verb = args[0].ToLowerInvariant();
            if (verb is "list" or "ls")
            {
                rest = args[1..];
            }
            else if (args.Length >= 2)
            {
                target = args[1];
                rest = args[2..];
            }
            else
            {
                rest = Array.Empty<string>();
            }
        }
        else if (args.Length >= 2 && IsBotVerb(args[1]))
        {
            target = args[0];
            verb = args[1].ToLowerInvariant();
            rest = args[2..];
        }
        else
        {
            // Neither of the first two words is a verb, so the reply names the word that was tried
            // first.
            return $"Unknown bot subcommand '{args[0]}'. Try: {string.Join(", ", BotSubcommands)}.";
        }

        // The caller's position comes from the host's default player body, and only while that
        // node is still a valid Godot instance; otherwise it is null. Every ResolveTargets call
        // gets this position, and directives also use it as their default destination.
        PlayerSession? dp = DefaultPlayer(session.Host);
        Node3D? callerDriver = dp?.Body3D;
        Vector3? callerPos = callerDriver != null && GodotObject.IsInstanceValid(callerDriver)
            ? callerDriver.GlobalPosition : (Vector3?)null;

        switch (verb)
        {
            // Bots are listed in PeerId order so the output does not change between calls. A bot
            // without a body shows "? HP" and position (0, 0, 0).
            case "list" or "ls":
                if (bots.Count == 0)
                {
                    return $"No active bots (0/{bots.MaxBots}). Spawn one with 'spawn bot'.";
                }
                var sb = new StringBuilder();
                sb.AppendLine($"Bots ({bots.Count}/{bots.MaxBots}):");
                foreach (BotEntry b in bots.All.OrderBy(b => b.PeerId))
                {
                    int team = session.Teams.TeamOf(b.PeerId);
                    PlayerVitals? vitals = b.Body?.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
                    // Health is shown as whole numbers, and a dead bot shows DEAD in place of the
                    // numbers.
                    string hp = vitals == null ? "? HP" : vitals.IsDead ? "DEAD" : $"{vitals.CurrentHealth:0}/{vitals.MaxHealth:0} HP";
                    Vector3 p = b.Body?.GlobalPosition ?? Vector3.Zero;
                    string mode = b.Persist ? " [persist]" : string.Empty;
                    string tier = b.Tier == BotSimTier.Active ? "active" : "coarse";
                    string fight = !string.IsNullOrEmpty(b.CombatTargetLabel) ? $", fighting={b.CombatTargetLabel}" : string.Empty;
                    var seat = b.Body?.CurrentSeat;
                    // The vehicle part is shown only when the body sits in a seat, as the vehicle
                    // spec id and the vehicle number.
                    string inVeh = seat == null ? string.Empty : $", in {seat.Vehicle.Record.Spec.Id}#{seat.Vehicle.VehicleId}";
                    string autonomy = b.FreeWillEnabled ? $" [free:{b.ProfileId}]" : string.Empty;
                    sb.AppendLine($"  {b.Session.DisplayName} (peer {b.PeerId}, {SessionRules.TeamName(team)}, "
                                  + $"{hp}, {tier}, kit={b.KitId}, stance={b.Stance.ToString().ToLowerInvariant()}, order={b.Order}{inVeh}{fight}{autonomy}{mode}) "
                                  + $"at ({p.X:0}, {p.Y:0}, {p.Z:0})");
                }
                return sb.ToString().TrimEnd();

            // With no target, or the target "off", the overlay is turned off for every bot through
            // SetDebug(null, false).
            case "debug":
                if (target == null || target.Equals("off", StringComparison.OrdinalIgnoreCase))
                {
                    bots.SetDebug(null, false);
                    return "Bot debug overlay off.";
                }
                // "all" turns the overlay on for each bot, except that "all off" turns it off for
                // every bot.
                if (target.Equals("all", StringComparison.OrdinalIgnoreCase))
                {
                    if (rest.Length > 0 && rest[0].Equals("off", StringComparison.OrdinalIgnoreCase))
                    {
                        bots.SetDebug(null, false);
                        return "Bot debug overlay off.";
                    }
                    foreach (BotEntry b in bots.All)
                    {
                        bots.SetDebug(b, true);
                    }
                    return $"Bot debug overlay enabled for {bots.Count} bot(s).";
                }
                var debugTargets = bots.ResolveTargets(target, callerPos);
                if (debugTargets.Count == 0)
                {
                    return $"No bot matches '{target}'.";
                }
                // An explicit on/off word sets every matched bot to that state. A missing or
                // unknown word becomes null, and then each bot is toggled on its own. For example,
                // with two matched bots where only one is watched, the watched one turns off and
                // the other turns on.
                bool? onOff = rest.Length > 0 ? rest[0].ToLowerInvariant() switch
                {
                    "on" or "1" or "true" => (bool?)true,
                    "off" or "0" or "false" => (bool?)false,
                    _ => null,
                } : (bool?)null;
                bool? toggle = onOff;
                foreach (BotEntry b in debugTargets)
                {
                    bool next = toggle ?? !bots.IsDebugWatched(b.PeerId);
                    bots.SetDebug(b, next);
                }
                return $"Updated debug overlay for {debugTargets.Count} bot(s).";

            // Status prints one detailed line per matched bot. A missing body shows HP "?", held
            // "none", "no bag" and position zero.
            case "info" or "status":
            {
                if (target == null)
                {
                    return "Usage: bot status <target>";
                }
                var targets = bots.ResolveTargets(target, callerPos);
                if (targets.Count == 0)
                {
                    return $"No bot matches '{target}'.";
                }
                var info = new StringBuilder();
                foreach (BotEntry b in targets)
                {
                    int team = session.Teams.TeamOf(b.PeerId);
                    PlayerController? body = b.Body;
                    PlayerVitals? vitals = body?.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
                    PlayerInventory? inv = body?.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
                    string hp = vitals == null ? "?" : vitals.IsDead ? "DEAD" : $"{vitals.CurrentHealth:0.#}/{vitals.MaxHealth:0.#}";
                    string held = body != null && body.HeldKey.Length > 0 ? body.HeldKey : "none";
                    string bagText = inv == null ? "no bag" : $"{inv.Main.UsedSlots}/{inv.Main.Size} bag, {inv.Equipment.UsedSlots} worn";
                    // The route part appears only when the navigator has a route, and it gives the
                    // point count and the length rounded to whole metres.
                    string routeText = b.Navigator.Route is { } r ? $", route={r.Points.Count}pts ({r.Length:0}m)" : string.Empty;
                    string combatText = !string.IsNullOrEmpty(b.CombatTargetLabel) ? $", fighting={b.CombatTargetLabel}" : string.Empty;
                    // A vehicle seat takes precedence over sitting on the ground, so a seated bot
                    // never shows ", sitting".
                    string vehText = body?.CurrentSeat is { } veh
                        ? $", vehicle={veh.Vehicle.Record.Spec.Id}#{veh.Vehicle.VehicleId} ({veh.Label})"
                        : body != null && body.IsSittingOnGround ? ", sitting" : string.Empty;
                    // Stamina, sanity, temperature, pain and psych state are left out when vitals
                    // are missing or the bot is dead.
                    string bodyText = vitals == null || vitals.IsDead ? string.Empty
                        : $", stam={vitals.CurrentStamina:0}, san={vitals.CurrentSanity:0}, temp={vitals.FeltTemperatureC:0}C, pain={vitals.CurrentPain:0}, psych={b.PsychReaction.State}";
                    // The free-will part is added only for bots with free will enabled, and the
                    // craft plan is shown only when it is set.
                    string autonomyText = !b.FreeWillEnabled
                        ? string.Empty
                        : $", free={b.ProfileId}/{b.FreeWillAction}"
                            + (b.CraftPlan.IsSomething ? $", craft={b.CraftPlan.Signature}" : string.Empty);
                    Vector3 pos = body?.GlobalPosition ?? Vector3.Zero;
                    info.AppendLine($"{b.Session.DisplayName} [peer {b.PeerId}]: {SessionRules.TeamName(team)}, HP {hp}{bodyText}, intel={b.Intelligence:0.00}, "
                                    + $"tier={b.Tier}, kit={b.KitId}, stance={b.Stance.ToString().ToLowerInvariant()}, aggr={b.Temper.Shown:0.00}{(b.Trail.Following ? ", tracking" : string.Empty)}"
                                    + $", held={held}, {bagText}, persist={b.Persist}, order={b.Order}"
                                    + autonomyText + vehText + combatText + routeText + $", pos=({pos.X:0.0}, {pos.Y:0.0}, {pos.Z:0.0})");
                }
                return info.ToString().TrimEnd();
            }

            case "kick" or "rm" or "remove" or "despawn":
            {
                if (target == null)
                {
                    return "Usage: bot remove <target|all>";
                }
                // "all" takes the RemoveAll path, whose returned count decides between the empty
                // reply and the removed reply.
                if (target.Equals("all", StringComparison.OrdinalIgnoreCase))
                {
                    int n = bots.RemoveAll();
                    return n == 0 ? "No bots to remove." : $"Removed {n} bot(s).";
                }
                var targets = bots.ResolveTargets(target, callerPos);
                if (targets.Count == 0)
                {
                    return $"No bot matches '{target}'.";
                }
                var names = new List<string>();
                // Each display name is read before Remove is called for that peer, so the reply
                // can list every removed bot by name.
                foreach (BotEntry b in targets)
                {
                    names.Add(b.Session.DisplayName);
                    bots.Remove(b.PeerId);
                }
                return $"Removed {names.Count} bot(s): {string.Join(", ", names)}.";
            }

            // Kit stops at the first failed ApplyKit and returns its message. Bots handled earlier
            // in the loop keep the new kit. The success reply shows the kit id in lower case.
            case "kit":
            {
                if (target == null || rest.Length < 1)
                {
                    return $"Usage: bot <target> kit <kit>  (kits: {string.Join(", ", BotCatalog.KitIds)})";
                }
                var targets = bots.ResolveTargets(target, callerPos);
                if (targets.Count == 0)
                {
                    return $"No bot matches '{target}'.";
                }
                string kitId = rest[0];
                foreach (BotEntry b in targets)
                {
                    if (!bots.ApplyKit(b, kitId, out string msg))
                    {
                        return msg;
                    }
                }
                return $"Equipped kit '{kitId.ToLowerInvariant()}' on {targets.Count} bot(s).";
            }

            case "persist":
            {
                if (target == null || rest.Length < 1)
                {
                    return "Usage: bot <target> persist <on|off>";
                }
                // The on/off value is checked before targets are resolved, so a bad value gets the
                // usage reply even when no bot would match.
                string v = rest[0].ToLowerInvariant();
                bool desired;
                if (v is "on" or "true" or "1" or "yes")
                {
                    desired = true;
                }
                else if (v is "off" or "false" or "0" or "no")
                {
                    desired = false;
                }
                else
                {
                    return "Usage: bot <target> persist <on|off>";
                }
                var targets = bots.ResolveTargets(target, callerPos);
                if (targets.Count == 0)
                {
                    return $"No bot matches '{target}'.";
                }
                foreach (BotEntry b in targets)
                {
                    bots.SetPersist(b, desired);
                }
                // Only the reply text mentions bots.json; saving or removing the bot there is up
                // to SetPersist.
                return desired ? $"Marked {targets.Count} bot(s) persistent (saved to bots.json)."
                               : $"Marked {targets.Count} bot(s) ephemeral (removed from bots.json).";
            }

            // Teleport reuses TpCmd once per bot by putting the bot's display name in front of the
            // remaining words. The replies are joined one per line.
            case "tp":
            {
                if (target == null || rest.Length < 1)
                {
                    return "Usage: bot <target> tp <where>";
                }
                var targets = bots.ResolveTargets(target, callerPos);
                if (targets.Count == 0)
                {
                    return $"No bot matches '{target}'.";
                }
                var lines = new List<string>();
                foreach (BotEntry b in targets)
                {
                    lines.Add(TpCmd([b.Session.DisplayName, .. rest]));
                }
                return string.Join('\n', lines);
            }

            // ---- Directives -------------------------------------------------------
            case "idle" or "goto" or "move" or "follow" or "patrol" or "defend" or "guard" or "route"
                or "engage" or "medic" or "heal" or "auto" or "ai" or "free"
                or "drive" or "board" or "exit" or "disembark" or "leave" or "enter" or "sail"
                or "forage" or "gather" or "pickup"
                or "chop" or "mine" or "hunt" or "bubble" or "harvest" or "dropoff" or "deliver" or "deposit" or "make" or "craft" or "build" or "construct"
                or "stop" or "halt" or "fetch"
                or "raid" or "go" or "say" or "stance"
                or "intel" or "intelligence" or "iq":
            {
                if (target == null)
                {
                    return $"Usage: bot <target> {verb} [args]";
                }
                var targets = bots.ResolveTargets(target, callerPos);
                if (targets.Count == 0)
                {
                    return $"No bot matches '{target}'.";
                }
                // Default destination = the operator's position (the bots come to them).
                Vector3 defaultDest = callerPos ?? (targets[0].Body != null ? targets[0].Body!.GlobalPosition : Vector3.Zero);
                return ApplyBotOrder(session, session.Host, bots, targets, verb, rest, dp, defaultDest);
            }

            // This case is reached only when IsBotVerb accepts a word that no case above handles.
            default:
                return $"Unknown bot subcommand '{verb}'. Try: {string.Join(", ", BotSubcommands)}.";
        }
    }
}
