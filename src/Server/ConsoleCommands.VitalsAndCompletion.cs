using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Roots;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Server
{
    /// <summary>
    /// The dev/server console commands. Each command is a name, aliases, a one-line
    /// description and an execute function returning the text shown to whoever typed
    /// it. Commands that need the host use <see cref="GameSession.Current"/>, so the
    /// same set works in the client console of a listen host.
    /// </summary>
    public sealed partial class ConsoleCommands
    {
        /// <summary>
        /// Contract phases. "contract" with no arguments reports where things stand;
        /// a number takes that node, and "open" moves the survivors on.
        /// </summary>
        private static string ContractCmd(string[] args)
        {
            var session = GameSession.Current;
            // Roots are read only when this session is the authority, so having no session and
            // being a plain client both end in the same host-only message.
            var roots = session != null && session.IsAuthority ? session.Roots : null;
            if (roots == null) return "Only the host can use the contracts.";
            if (args.Length == 0) return roots.DescribeContracts();
            if (args[0].Equals("open", System.StringComparison.OrdinalIgnoreCase))
            {
                // With no second word, "contract open" is the same as "contract open wake". The
                // word is lower-cased so "HOLD" or "Sever" still match.
                string kind = args.Length > 1 ? args[1].ToLowerInvariant() : "wake";
                return kind switch
                {
                    "wake" => roots.OpenWorldForContracts(RootEnding.Wake),
                    "hold" => roots.OpenWorldForContracts(RootEnding.Hold),
                    "sever" => roots.OpenWorldForContracts(RootEnding.Sever),
                    _ => "Usage: contract open [wake|hold|sever]",
                };
            }
            // Any integer goes straight to TakeContractAt with no range check here. Only words
            // that do not parse as a number reach the usage line.
            return int.TryParse(args[0], out int node)
                ? roots.TakeContractAt(node)
                : "Usage: contract [node number | open [wake|hold|sever]]";
        }

        /// <summary>
        /// A forced horde: "siege" reports it, "siege start [waves]" commits it on
        /// the spot, "siege stop" calls a running one off.
        /// </summary>
        private static string SiegeCmd(string[] args)
        {
            var session = GameSession.Current;
            var horde = session != null && session.IsAuthority ? session.Horde : null;
            if (horde == null) return "Only the host can call a siege.";
            if (args.Length == 0)
                return horde.IsSieging
                    ? $"Siege under way: {horde.WavesLeft} wave(s) to come."
                    : "No siege. 'siege start [waves]' begins one.";
            switch (args[0].ToLowerInvariant())
            {
                case "start":
                    // The default of 4 survives only when no count is typed. TryParse overwrites
                    // waves even when it fails, but that case returns the usage line. "siege
                    // start" gives 4 waves; "siege start 0" and "siege start x" both give the
                    // usage text.
                    int waves = 4;
                    if (args.Length > 1 && (!int.TryParse(args[1], out waves) || waves < 1))
                        return "Usage: siege start [waves] [tier]  (waves must be 1 or more)";
                    // Tier defaults to the host's own tier (falling back to 1 when there
                    // is no body to measure yet). An explicit [tier] argument lets the
                    // host force any value 1-4.
                    int tier = 1;
                    // A tier word that does not parse falls back to the host's tier instead of
                    // giving a usage error. Parsed values are clamped, so 9 becomes 4 and 0
                    // becomes 1.
                    if (args.Length > 2 && int.TryParse(args[2], out int forced))
                        tier = System.Math.Clamp(forced, 1, 4);
                    else
                    {
                        // The host's first player is taken as the host's own body. With no Host,
                        // no players, or a body that is not a PlayerController, the tier stays at
                        // 1.
                        var body = session.Host?.Players.FirstOrDefault()?.Body3D;
                        if (body is PlayerController local) tier = ProgressionTier.Of(local);
                    }
                    // A false return from StartSiege is read as a siege already running, and the
                    // existing siege is left untouched.
                    return horde.StartSiege(waves, tier)
                        ? $"Siege started: {waves} wave(s) at Tier {tier}, the first in 20 s."
                        : "A siege is already under way.";
                case "stop":
                    // Checked first so that stopping an idle horde reports back instead of calling
                    // StopSiege.
                    if (!horde.IsSieging) return "No siege is running.";
                    // Keep=true: zombies already out stay out.
                    horde.StopSiege(true);
                    return "Siege stopped. Zombies already out stay out; 'kill zombies' clears them.";
                default:
                    return "Usage: siege [start [waves]|stop]";
            }
        }

        private static IEnumerable<string> CompleteSiege(string[] args, int argIndex, string prefix)
        {
            // Only the start/stop word completes; the waves and tier that follow are free-form.
            if (argIndex != 0) return System.Array.Empty<string>();
            return SiegeCommands.Where(n => n.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Completion for <c>weather</c>: the first word is 'auto' or any weather
        /// type; the second offers 'now'.
        /// </summary>
        private static IEnumerable<string> CompleteWeather(string[] args, int argIndex, string prefix)
        {
            // "auto" is always listed first, then the weather names in enum declaration order.
            if (argIndex == 0)
                return new[] { "auto" }.Concat(Enum.GetNames<WeatherType>())
                    .Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            if (argIndex == 1 && "now".StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return new[] { "now" };
            return System.Array.Empty<string>();
        }

        /// <summary>
        /// Completion for <c>spawn</c>: animal/bot/item/vehicle first, then the
        /// thing itself at argIndex 1 (animal species, item ids,
        /// vehicle models), then a typical count for the prefix kinds
        /// (animal and item at argIndex 2; "bot" defers to the bot completion),
        /// then, for "animal" or "item" where more is expected, the
        /// player-name candidates
        /// <see cref="CompleteKick"/> also uses.
        /// </summary>
        private static IEnumerable<string> CompleteSpawn(string[] args, int argIndex, string prefix)
        {
            if (argIndex == 0)
            {
                string[] kinds = { "animal", "bot", "item", "vehicle" };
                var animalSpecies = AnimalDatabase.All.Select(s => s.Id);
                var vehicleModels = VehicleSpec.All.Keys;
                // The first word mixes the kind words with bare species, vehicle models and item
                // ids, because the shortcut shapes below accept those directly. Distinct drops an
                // id that appears in more than one list.
                var itemCandidates = GetItemCandidates(prefix);
                return kinds.Where(c => c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .Concat(animalSpecies.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                    .Concat(vehicleModels.Where(v => v.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                    .Concat(itemCandidates)
                    .Distinct();
            }
            string kind = args[0].ToLowerInvariant();
            // Kind words are tested before the database lookups below, so they win over an animal
            // or vehicle id with the same spelling. For bots, the kind word is dropped and
            // argIndex is shifted so the bot completer sees its own arguments starting at 0.
            if (kind == "bot" || kind == "bots")
                return CompleteSpawnBot(args.Skip(1).ToArray(), argIndex - 1, prefix);
            if (kind == "animal" || kind == "mob" || kind == "wildlife")
            {
                if (argIndex == 1)
                    return AnimalDatabase.All.Select(s => s.Id)
                        .Where(id => id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(id => id, StringComparer.OrdinalIgnoreCase);
                if (argIndex == 2)
                    return SmallQuantities.Where(c => c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        .Concat(GetPlayerCandidates(prefix));
                // Index 3 is the target player after the count; nothing is offered past it.
                return argIndex == 3 ? GetPlayerCandidates(prefix) : System.Array.Empty<string>();
            }
            if (kind == "vehicle")
            {
                if (argIndex == 1)
                    return VehicleSpec.All.Keys.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                // Every index from 2 onward offers "wreck" again.
                if (argIndex >= 2)
                    return new[] { "wreck" }.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                return System.Array.Empty<string>();
            }
            if (kind == "item")
            {
                if (argIndex == 1)
                    return GetItemCandidates(prefix);
                if (argIndex == 2)
                    return LargeQuantities.Where(c => c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        .Concat(GetPlayerCandidates(prefix));
                return argIndex == 3 ? GetPlayerCandidates(prefix) : System.Array.Empty<string>();
            }
            // Legacy shortcut ("spawn <animal>" vs "spawn animal <animal>"):
            // the bare word itself is the species id.
            if (AnimalDatabase.Has(kind))
            {
                if (argIndex == 1)
                    return SmallQuantities.Where(c => c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        .Concat(GetPlayerCandidates(prefix));
                return argIndex == 2 ? GetPlayerCandidates(prefix) : System.Array.Empty<string>();
            }
            // Same shortcut, but for "spawn <vehicle>" rather than "spawn vehicle <model>".
            if (VehicleSpec.Has(kind))
            {
                return new[] { "wreck" }.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            }
            // The old two-word shape: "spawn <item> 5" / "spawn <item> 5 <player>".
            if (argIndex == 1)
                return LargeQuantities.Where(c => c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .Concat(GetPlayerCandidates(prefix));
            return argIndex == 2 ? GetPlayerCandidates(prefix) : System.Array.Empty<string>();
        }

        /// <summary>Completion for <c>give</c>: a player name or item id first, then an item id or count, then a count.</summary>
        private static IEnumerable<string> CompleteGive(string[] args, int argIndex, string prefix)
        {
            if (argIndex == 0)
                return GetPlayerCandidates(prefix).Concat(GetItemCandidates(prefix));
            if (argIndex == 1)
            {
                // The shape depends on whether the first word is an item id. "give <item> |"
                // offers counts, while "give <player> |" offers item ids.
                bool firstIsItem = args.Length >= 1 && ItemDatabase.Has(args[0]);
                return firstIsItem ? LargeQuantities.Where(c => c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    : GetItemCandidates(prefix);
            }
            // Index 2 offers counts in either shape.
            return argIndex == 2
                ? LargeQuantities.Where(c => c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                : System.Array.Empty<string>();
        }

        /// <summary>Completion for <c>items</c>: item ids first (its optional count is free-form).</summary>
        private static IEnumerable<string> CompleteItems(string[] args, int argIndex, string prefix)
            => argIndex == 0 ? GetItemCandidates(prefix) : System.Array.Empty<string>();

        /// <summary>Completion for <c>kick</c>: player names.</summary>
        private static IEnumerable<string> CompleteKick(string[] args, int argIndex, string prefix)
            => argIndex == 0 ? GetPlayerCandidates(prefix) : System.Array.Empty<string>();

        /// <summary>Completion for <c>team</c>: a player name first, then team numbers (the rule set's team count).</summary>
        private static IEnumerable<string> CompleteTeam(string[] args, int argIndex, string prefix)
        {
            if (argIndex == 0) return GetPlayerCandidates(prefix);
            // With no TeamField nothing is offered. A rule set with Teams = 3 offers "1", "2" and
            // "3", and Teams of 0 or less offers none.
            if (argIndex == 1 && TeamField.Current is { } field)
            {
                var numbers = new List<string>();
                for (int t = 1; t <= field.Rules.Teams; t++) numbers.Add(t.ToString());
                return numbers.Where(o => o.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            }
            return System.Array.Empty<string>();
        }

        /// <summary>Completion for <c>help</c>: the command names themselves.</summary>
        private IEnumerable<string> CompleteHelp(string[] args, int argIndex, string prefix)
            => argIndex == 0
                ? _byName.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                              .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
                : System.Array.Empty<string>();

        /// <summary>
        /// Online player names, for tab completion. Names that contain a space are
        /// wrapped in quotes so they read back as a single argument. On a listen host
        /// the players are the host's own sessions; otherwise the local player's name
        /// stands in.
        /// </summary>
        private static IEnumerable<string> GetPlayerCandidates(string prefix)
        {
            var names = new List<string>();
            var host = GameSession.Current?.Host;
            if (host != null)
                names.AddRange(host.Players.Select(p => p.DisplayName));
            else
            {
                var session = GameSession.Current;
                if (session != null) names.Add(session.LocalDisplayName());
            }
            // Dedup, prefix filtering and sorting all run on the bare names, and quotes are added
            // last. The typed prefix is therefore matched against the unquoted name.
            return names.Distinct(StringComparer.OrdinalIgnoreCase)
                        .Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                        .Select(n => n.Contains(' ') ? "\"" + n + "\"" : n);
        }

        /// <summary>Item ids from <see cref="ItemDatabase"/>, filtered by prefix.</summary>
        private static IEnumerable<string> GetItemCandidates(string prefix)
            => ItemDatabase.All.Select(i => i.Id)
                .Where(id => id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .OrderBy(id => id, StringComparer.OrdinalIgnoreCase);

        /// <summary>The character whose vitals a console command edits: the named player when a name is given; otherwise the console's caller, then this client's own character, then the host's first player. Null when no such character is found.</summary>
        private static PlayerVitals ResolveVitals(string playerName)
        {
            var session = GameSession.Current;
            if (session == null) return null;
            if (string.IsNullOrEmpty(playerName))
            {
                // The caller's body first; then this client's own vitals, then the host's first player.
                var caller = Caller;
                // When the caller has a body, its own Vitals lookup is returned even if it is
                // null. It does not fall through to the local or host fallbacks.
                if (caller?.Body3D is { } own) return own.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
                var local = session.LocalClient?.Vitals;
                // The host's first player is used only when this client has no vitals of its own.
                if (local == null)
                {
                    var host = session.Host;
                    var first = host?.Players.FirstOrDefault();
                    var body = first?.Body3D;
                    if (body == null) return null;
                    local = body.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
                }
                return local;
            }
            // Names are resolved only through Host, so without one any given name yields null.
            var resolved = session.Host?.Resolve(playerName);
            var session2Body = resolved?.Body3D;
            return session2Body?.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        }

        private static string VitalsCmd(string[] args)
        {
            var v = ResolveVitals(args.Length > 0 ? args[0] : null);
            if (v == null) return "No player vitals found.";
            string line = $"Health:  {v.CurrentHealth:F1} / {v.MaxHealth:F1}\n"
                        + $"Stamina: {v.CurrentStamina:F1} / {v.MaxStamina:F1}\n"
                        + $"Sanity:  {v.CurrentSanity:F1} / {v.MaxSanity:F1}\n"
                        + $"Comfort: {v.CurrentComfort:F1} / {v.MaxComfort:F1}\n"
                        + $"Hunger:  {v.CurrentHunger:F1} / {v.MaxHunger:F1}\n"
                        + $"Thirst:  {v.CurrentThirst:F1} / {v.MaxThirst:F1}";
            // Bleeding and pain are listed only when they are modelled.
            if (PlayerVitals.BleedingAndPainModelled)
                line += $"\nBleed:   {v.CurrentBleeding:F1}\nPain:    {v.CurrentPain:F1}";
            return line;
        }

        private static string HealCmd(string[] args)
        {
            float amount = 100f;
            string playerName = null;
            // A number in first place is the amount, and the player comes second. Otherwise the
            // first word is the player and the amount stays 100. "heal 25 <player>" heals 25,
            // while "heal <player>" heals 100. A name that parses as a number is read as an
            // amount.
            if (args.Length > 0 && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
            {
                amount = parsed;
                if (args.Length > 1) playerName = args[1];
            }
            else if (args.Length > 0) playerName = args[0];
            var v = ResolveVitals(playerName);
            if (v == null) return "No player vitals found.";
            v.Heal(amount);
            // The figure printed is the requested amount, not the change in health.
            return $"Healed {amount:F0} HP. Health is now {v.CurrentHealth:F1}/{v.MaxHealth:F1}.";
        }

        private static string DamageCmd(string[] args)
        {
            if (args.Length == 0 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float amount))
                return "Usage: damage <amount> [player]";

            bool bypassArmour = false;
            string playerName = null;
            // After the amount, "raw" can appear in any position. The first other word is the
            // player, and any later words are ignored.
            for (int i = 1; i < args.Length; i++)
            {
                if (string.Equals(args[i], "raw", StringComparison.OrdinalIgnoreCase))
                    bypassArmour = true;
                else if (playerName == null)
                    playerName = args[i];
            }
            var v = ResolveVitals(playerName);
            if (v == null) return "No player vitals found.";

            float before = v.CurrentHealth;
            if (bypassArmour)
                v.TakeDamage(amount, true, true);
            else
                v.TakeHit(amount);
            // The damage is measured as the actual drop in health, so any reduction made inside
            // TakeHit shows up. For example, with amount 30 and health going from 100 to 82, dealt
            // is 18, which is below 29.95, so the reply adds "(30 blunted by armour)". The 0.05
            // margin keeps float rounding from triggering that note.
            float dealt = before - v.CurrentHealth;
            string raw = bypassArmour ? " (raw)" : (dealt < amount - 0.05f ? $" ({amount:F0} blunted by armour)" : string.Empty);
            return $"Dealt {dealt:F1} damage{raw}. Health is now {v.CurrentHealth:F1}/{v.MaxHealth:F1}.";
        }

        /// <summary>
        /// Sets the player's current stamina directly, clamped to zero and their max.
        /// </summary>
        private static string StaminaCmd(string[] args)
        {
            if (args.Length == 0 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float amount))
                return "Usage: stamina <amount> [player]";

            var v = ResolveVitals(args.Length > 1 ? args[1] : null);
            if (v == null) return "No player vitals found.";

            // Asking for 500 with a max of 100 sets 100, and asking for -5 sets 0.
            v.CurrentStamina = Mathf.Clamp(amount, 0f, v.MaxStamina);
            return $"Stamina set to {v.CurrentStamina:F1}/{v.MaxStamina:F1}.";
        }

        /// <summary>
        /// Sets the player's current wetness directly, clamped to 0..100.
        /// </summary>
        private static string WetCmd(string[] args)
        {
            if (args.Length == 0 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float amount))
                return "Usage: wet <0-100> [player]";

            var v = ResolveVitals(args.Length > 1 ? args[1] : null);
            if (v == null) return "No player vitals found.";

            // Wetness uses a fixed 0-100 scale rather than a per-player maximum.
            float value = Mathf.Clamp(amount, 0f, 100f);
            v.CurrentWetness = value;
            return $"Wetness set to {v.CurrentWetness:F0}/100.";
        }

        private static string BurnCmd(string[] args)
        {
            float seconds = 6f;
            string playerName = null;
            // Same argument shape as heal, except that a bare command burns for 6 seconds.
            if (args.Length > 0 && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
            {
                seconds = parsed;
                playerName = args.Length > 1 ? args[1] : null;
            }
            else if (args.Length > 0) playerName = args[0];
            var v = ResolveVitals(playerName);
            if (v == null) return "No player vitals found.";
            v.Ignite(seconds);
            // CurrentBurn is read back after Ignite, so it can differ from the seconds requested.
            return $"Ignited character for {seconds:F1}s (burn is now {v.CurrentBurn:F1}s).";
        }

        private static string ExtinguishCmd(string[] args)
        {
            var v = ResolveVitals(args.Length > 0 ? args[0] : null);
            if (v == null) return "No player vitals found.";
            v.ExtinguishBurn();
            return "Extinguished burn effect.";
        }

        private static string DieCmd()
        {
            // This always acts on this client's own character, never on the caller or a named
            // player. A console with no LocalClient cannot use it.
            var v = GameSession.Current?.LocalClient?.Vitals;
            if (v == null) return "No local character to kill (this is a console with no player of its own).";
            if (v.IsDead) return "You are already dead.";
            v.Kill();
            return "You died.";
        }
    }
}
