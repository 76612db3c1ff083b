/*
 * Console commands that kill, trip or fumble players and creatures, play emotes, set sanity and
 * teleport players, with tab-completion for each. Kill and stumble follow one pattern. A session
 * without a host may only target its own character. On the host, a target word is a creature group
 * (mobs, animals, zombies), then a species id, and otherwise a player name. Creatures are chosen
 * by flat XZ distance from any live player body within a clamped radius. Teleport first decides
 * who moves, then tries a vehicle, then coordinates, then place words through BotPlaceResolver,
 * and finishes with ServerTeleport.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Bots;
using Zalteno.Core.Client.ScreenFx;
using Zalteno.Core.Net;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Server
{
public sealed partial class ConsoleCommands
    {
        /// <summary>
        /// Returns a console message rather than throwing. Without a host it can only hand off to
        /// DieCmd, and only when the target is the local body's display name or the local peer id.
        /// </summary>
        private static string KillCmd(string[] args)
        {
            if (args.Length == 0) return "Usage: kill <mobs|animals|zombies|species|player> [radius]";

            var session = GameSession.Current;
            if (session == null) return "No world is running.";

            string target = args[0];
            var host = session.Host;
            if (host == null)
            {
                // A client may only kill itself, by name or by peer id.
                var self = session.LocalClient?.Body;
                string selfName = self != null ? GameSession.DisplayNameOf(self) : null;
                // The peer id is formatted with the invariant culture so that a typed number such
                // as "12" compares the same on any locale.
                bool isSelf = selfName != null
                    && (string.Equals(target, selfName, StringComparison.OrdinalIgnoreCase)
                        || target == NetworkService.Instance.LocalPeerId.ToString(CultureInfo.InvariantCulture));
                if (!isSelf)
                    return "Only the host can kill creatures or other players. Use /die for yourself.";
                return DieCmd();
            }

            // Group words win over species ids, and species ids win over player names, so a player
            // is only looked up when neither matches.
            string group = target.ToLowerInvariant();
            bool isGroup = group is "mobs" or "animals" or "zombies";
            bool isSpecies = !isGroup && AnimalDatabase.Has(group);
            if (!isGroup && !isSpecies)
            {
                // A player target ignores the radius entirely and is killed through the Vitals
                // child node of their body.
                var player = host.Resolve(target);
                if (player == null)
                    return "No player, creature group or species called '" + target + "'. Try mobs, animals, zombies or a species id.";
                var vitals = player.Body3D?.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
                if (vitals == null) return player.DisplayName + " has no body to kill.";
                if (vitals.IsDead) return player.DisplayName + " is already dead.";
                vitals.Kill();
                return "Killed " + player.DisplayName + ".";
            }

            float radius = DefaultKillRadius;
            // A bad second word stops the command at once, so the default radius is kept only when
            // no radius is given. Valid values are clamped: "5000" becomes 2000 and "0.2" becomes
            // 1.
            if (args.Length > 1 && !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out radius))
                return "'" + args[1] + "' is not a radius in metres.";
            radius = Mathf.Clamp(radius, 1f, 2000f);

            var animals = session.Animals;
            if (animals == null) return "Wildlife is not running in this session.";

            // Each player body that exists and is still a valid Godot object contributes one
            // centre. Freed bodies are skipped so that GlobalPosition is never read from them.
            var centres = host.Players
                .Select(p => p.Body3D)
                .Where(b => b != null && GodotObject.IsInstanceValid(b))
                .Select(b => b.GlobalPosition)
                .ToList();
            if (centres.Count == 0) return "No player is in the world to measure the radius from.";

            // A creature qualifies if it is alive, matches the group or species, and lies within
            // the radius of at least one centre. Height is ignored by FlatDistance.
            var victims = animals.Animals
                .Where(a => !a.IsDead && Matches(a.Species, group, isSpecies))
                .Where(a => centres.Any(c => FlatDistance(c, a.Position) <= radius))
                .ToList();

            int killed = 0;
            foreach (var victim in victims)
            {
                // Knock the body away from the nearest player.
                Vector3 nearest = centres.OrderBy(c => FlatDistance(c, victim.Position)).First();
                Vector3 away = victim.Position - nearest;
                away.Y = 0;
                // Y is zeroed first, so only horizontal offset counts. Inside 0.1 m horizontally
                // (squared length 0.01) the push is zero, which avoids normalising a near-zero
                // vector. Otherwise the knock is 4 units along the away direction.
                Vector3 push = away.LengthSquared() > 0.01f ? away.Normalized() * 4f : Vector3.Zero;
                // Damage of ten times the species' max health is meant to be lethal. A victim is
                // counted only when ServerDamage returns true.
                if (animals.ServerDamage(victim.Id, victim.Species.MaxHealth * 10f, Actor.Mind.Quarry.None, push, default(Combat.HitZone)))
                    killed++;
            }

            // A species is labelled by its database display name. A group is labelled by the
            // lower-cased word the user typed.
            string label = isSpecies ? AnimalDatabase.Get(group).DisplayName : group;
            if (killed != 0) return $"Killed {killed} {label} within {radius:0} m of a player.";
            return $"No {label} within {radius:0} m of a player.";
        }

        /// <summary>
        /// Zombie-ness is a case-insensitive "zombie" substring test on the species id, so
        /// "forest_zombie" matches "zombies" but not "animals". "mobs", or any other group word,
        /// matches every species. A species target needs a case-insensitive exact id match.
        /// </summary>
        private static bool Matches(AnimalSpecies species, string group, bool isSpecies)
        {
            bool zombie = species.Id.Contains("zombie", StringComparison.OrdinalIgnoreCase);
            if (isSpecies) return string.Equals(species.Id, group, StringComparison.OrdinalIgnoreCase);
            switch (group)
            {
                case "zombies": return zombie;
                case "animals": return !zombie;
                default: return true;
            }
        }

        /// <summary>
        /// Horizontal distance on X and Z only. For example, (0, 50, 0) and (3, 0, 4) are 5 apart.
        /// </summary>
        private static float FlatDistance(Vector3 a, Vector3 b)
            => (float)new Vector2(a.X - b.X, a.Z - b.Z).Length();

        /// <summary>
        /// For the first argument it offers KillTargets, then species ids sorted
        /// case-insensitively, filtered by prefix, followed by player names. The second argument
        /// offers KillRadii, and later arguments offer nothing.
        /// </summary>
        private static IEnumerable<string> CompleteKill(string[] args, int argIndex, string prefix)
        {
            if (argIndex == 0)
                return KillTargets
                    .Concat(AnimalDatabase.All.Select(s => s.Id).OrderBy(id => id, StringComparer.OrdinalIgnoreCase))
                    .Where(c => c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .Concat(GetPlayerCandidates(prefix));
            if (argIndex != 1) return Array.Empty<string>();
            return KillRadii.Where(r => r.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Emotes.Parse returning 0 means no emote or an unknown one, and the list is shown. On
        /// success the empty string means the console prints nothing.
        /// </summary>
        private static string EmoteCmd(string[] args)
        {
            string list = string.Join(", ", Emotes.All);
            int emote = Emotes.Parse(args.Length != 0 ? args[0] : null);
            if (emote == 0) return "Emotes: " + list + ". Use: emote <name>";

            var session = GameSession.Current;
            if (session == null) return "No world is running.";

            var body = session.LocalClient?.Body;
            // On a host with no local client body, the host's default player is used instead.
            if (body == null && session.Host != null)
                body = DefaultPlayer(session.Host)?.Body3D as PlayerController;
            if (body == null)
                return "No local character to emote with (this is a console with no player of its own).";

            if (!body.PlayEmote(emote))
                return "Cannot emote now: hands must be empty, and no running, aiming, swinging, sitting or falling.";
            return string.Empty;
        }

        /// <summary>
        /// FallCmd and FumbleCmd differ only by the isFall flag passed to the shared routine below.
        /// </summary>
        private static string FallCmd(string[] args) => ApplyStumble(args, true);

        private static string FumbleCmd(string[] args) => ApplyStumble(args, false);

        // Trips (falls) or fumbles (drops what is held) the caller, a player, or creatures near players.
        private static string ApplyStumble(string[] args, bool isFall)
        {
            string verb = isFall ? "trip" : "fumble";
            string past = isFall ? "tripped" : "fumbled";
            string done = isFall ? "Tripped" : "Fumbled";

            var session = GameSession.Current;
            if (session == null) return "No world is running.";

            // With no arguments the caller's own character is affected, or the host's default
            // player when there is no local body.
            if (args.Length == 0)
            {
                var body = session.LocalClient?.Body;
                if (body == null && session.Host != null)
                    body = DefaultPlayer(session.Host)?.Body3D as PlayerController;
                if (body == null)
                    return "No local character to " + verb + " (this is a console with no player of its own).";
                if (body.IsDead) return "Cannot " + verb + " while dead.";
                // A failed trip on a body that is already tripped reports "Already fallen". Any
                // other failure, and every fumble failure, reports "Could not".
                if (isFall ? body.Trip(true) : body.Fumble(true)) return done + ".";
                if (!isFall || !body.IsTripped) return "Could not " + verb + ".";
                return "Already fallen.";
            }

            string target = args[0];
            var host = session.Host;
            if (host == null)
            {
                // This is the same self-match rule as kill. A client that names itself is stumbled
                // directly, with no host involved.
                var self = session.LocalClient?.Body;
                string selfName = self != null ? GameSession.DisplayNameOf(self) : null;
                bool isSelf = selfName != null
                    && (string.Equals(target, selfName, StringComparison.OrdinalIgnoreCase)
                        || target == NetworkService.Instance.LocalPeerId.ToString(CultureInfo.InvariantCulture));
                if (isSelf)
                {
                    if (isFall ? self.Trip(true) : self.Fumble(true)) return done + ".";
                    if (!isFall || !self.IsTripped) return "Could not " + verb + ".";
                    return "Already fallen.";
                }
                return $"Only the host can {verb} creatures or other players. Use /{verb} for yourself.";
            }

            string group = target.ToLowerInvariant();
            bool isGroup = group is "mobs" or "animals" or "zombies";
            bool isSpecies = !isGroup && AnimalDatabase.Has(group);
            if (!isGroup && !isSpecies)
            {
                var player = host.Resolve(target);
                if (player == null)
                    return "No player, creature group or species called '" + target + "'. Try mobs, animals, zombies or a species id.";
                var victim = player.Body3D as PlayerController;
                if (victim == null) return player.DisplayName + " has no body to " + verb + ".";
                if (victim.IsDead) return player.DisplayName + " is already dead.";
                if (isFall ? victim.Trip(true) : victim.Fumble(true)) return done + " " + player.DisplayName + ".";
                if (!isFall || !victim.IsTripped) return player.DisplayName + " could not be " + past + ".";
                return player.DisplayName + " has already fallen.";
            }

            // The radius is parsed and clamped exactly as in KillCmd, from 1 to 2000.
            float radius = DefaultKillRadius;
            if (args.Length > 1 && !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out radius))
                return "'" + args[1] + "' is not a radius in metres.";
            radius = Mathf.Clamp(radius, 1f, 2000f);

            var animals = session.Animals;
            if (animals == null) return "Wildlife is not running in this session.";

            var centres = host.Players
                .Select(p => p.Body3D)
                .Where(b => b != null && GodotObject.IsInstanceValid(b))
                .Select(b => b.GlobalPosition)
                .ToList();
            if (centres.Count == 0) return "No player is in the world to measure the radius from.";

            var targets = animals.Animals
                .Where(a => !a.IsDead && Matches(a.Species, group, isSpecies))
                .Where(a => centres.Any(c => FlatDistance(c, a.Position) <= radius))
                .ToList();

            // Only creatures with a live body can stumble.
            int count = 0;
            foreach (var record in targets)
            {
                // A creature record may have no body or a freed one. Such creatures are skipped,
                // and only a true result from Trip or Fumble raises the count.
                var animal = record.Body;
                if (animal != null && GodotObject.IsInstanceValid(animal)
                    && (isFall ? animal.Trip(true) : animal.Fumble(true)))
                    count++;
            }

            string label = isSpecies ? AnimalDatabase.Get(group).DisplayName : group;
            if (count != 0) return $"{done} {count} {label} within {radius:0} m of a player.";
            // A zero count can mean no creature was in range, or that no creature in range had a
            // live body or accepted the stumble.
            return $"No active {label} within {radius:0} m to {verb}.";
        }

        /// <summary>
        /// Offers the same candidates as CompleteKill: groups, sorted species ids and players
        /// first, then radii.
        /// </summary>
        private static IEnumerable<string> CompleteTripTarget(string[] args, int argIndex, string prefix)
        {
            if (argIndex == 0)
                return KillTargets
                    .Concat(AnimalDatabase.All.Select(s => s.Id).OrderBy(id => id, StringComparer.OrdinalIgnoreCase))
                    .Where(c => c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .Concat(GetPlayerCandidates(prefix));
            if (argIndex != 1) return Array.Empty<string>();
            return KillRadii.Where(r => r.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The first argument offers effect channel names, preset keys, and the words heart, lungs
        /// and auto. Any later argument offers a fixed set of strengths plus auto.
        /// </summary>
        private static IEnumerable<string> CompleteScreenFx(string[] args, int argIndex, string prefix)
        {
            IEnumerable<string> options;
            if (argIndex == 0)
                options = [.. ScreenEffects.ChannelNames, .. ScreenEffects.Presets.Keys, "heart", "lungs", "auto"];
            else
                options = ["0", "0.5", "1", "auto"];
            return options.Where(o => o.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        private static string SanityCmd(string[] args)
        {
            // The amount must parse with the invariant culture, so "0.5" works but "0,5" does not.
            if (args.Length == 0 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float amount))
                return "Usage: sanity <amount> [player]";

            var vitals = ResolveVitals(args.Length > 1 ? args[1] : null);
            if (vitals == null) return "No player vitals found.";

            // The value is clamped to [0, MaxSanity]. For example, 150 with a max of 100 stores
            // 100, and -5 stores 0.
            vitals.CurrentSanity = Mathf.Clamp(amount, 0f, vitals.MaxSanity);
            return $"Sanity set to {vitals.CurrentSanity:F1}/{vitals.MaxSanity:F1}.";
        }

        /// <summary>
        /// teleport [player] &lt;place|vehicle [type]|x z|nato|player&gt;: moves the caller, or the named
        /// player, to a place word, the nearest vehicle (of a type), coordinates (~ for here), a grid
        /// reference or another player. "spawn" is the player's team camp.
        /// </summary>
        private static string TpCmd(string[] args)
        {
            const string usage = "Usage: teleport [player] <place|vehicle [type]|x z|nato|player>";
            if (args.Length == 0) return usage;
            var session = GameSession.Current;
            // Only a session that is the authority gets a host here, so clients are refused before
            // anything is resolved.
            GameHost host = session?.IsAuthority == true ? session.Host : null;
            if (host == null) return "Only the host can teleport.";

            // A first word that names a player, with more words after it, picks who moves.
            PlayerSession who = null;
            // The first word chooses the mover only when more words follow and it is neither a
            // place word nor a number or relative coordinate. "tp alice camp" moves alice, while a
            // lone word is always treated as the destination.
            if (args.Length > 1 && !IsTpPlace(args[0]) && Coordinate(args[0], 0f) == null)
                who = host.Resolve(args[0]);
            // When a mover was named, the destination words start after the name.
            string[] dest = who != null ? args[1..] : args;
            who ??= DefaultPlayer(host);
            if (who?.Body3D is not Node3D body || !GodotObject.IsInstanceValid(body))
                return "No player to teleport.";

            Vector3 from = body.GlobalPosition;
            string first = dest[0].ToLowerInvariant();
            Vector3 to;
            string label;
            // This is the vehicle branch: "vehicle" with an optional type, or a bare vehicle type
            // word that is not also a TpPlaces entry.
            if (first == "vehicle" || (IsVehicleType(first) && !TpPlaces.Contains(first)))
            {
                string type = first == "vehicle" ? (dest.Length > 1 ? dest[1] : null) : dest[0];
                Vector3? beside = ClosestVehicle(session, from, type, out label);
                if (beside == null) return $"No {label} found.";
                to = beside.Value;
                // With a runtime, Y is snapped to the surface plus 0.05 so the player lands on the
                // ground. Without one, the side point's own Y is kept.
                if (session.Runtime is { } runtime)
                    to.Y = TeleportSurface(runtime.Field, (float)to.X, (float)to.Z) + 0.05f;
            }
            else if (dest.Length >= 2 && Coordinate(dest[0], (float)from.X) is float x
                     && Coordinate(dest[1], (float)from.Z) is float z)
            {
                float y = session.Runtime is { } runtime ? TeleportSurface(runtime.Field, x, z) + 0.05f : (float)from.Y;
                to = new Vector3(x, y, z);
                label = $"({x:0}, {z:0})";
            }
            else
            {
                // "spawn" maps to the team camp and "settlements" to "settlement". Any other words
                // pass through unchanged.
                string[] words = first switch
                {
                    "spawn" => new[] { "camp" },
                    "settlements" => new[] { "settlement" },
                    _ => dest,
                };
                // The mover's team and peer id are passed so the resolver can pick places for that
                // player. An empty error falls back to the usage text.
                if (!BotPlaceResolver.TryResolve(session, words, from, session.Teams.TeamOf(who.PeerId), who.PeerId,
                        out BotWaypoint waypoint, out string error))
                    return string.IsNullOrEmpty(error) ? usage : error;
                to = waypoint.Position;
                label = waypoint.Label;
            }

            session.ServerTeleport(who.PeerId, to);
            return $"Teleported {who.DisplayName} to {label}.";
        }

        private static bool IsTpPlace(string word)
        {
            // Biome names match case-insensitively through Enum.TryParse, and vehicle types count
            // as places too.
            return TpPlaces.Contains(word.ToLowerInvariant())
                   // Plural of settlement, so you can say "tp settlements".
                   || word.Equals("settlements", StringComparison.OrdinalIgnoreCase)
                   || Enum.TryParse<World.Gen.BiomeTable.Biome>(word, true, out _)
                   || IsVehicleType(word);
        }

        // A spec id or the broad kind (tp vehicle car).
        private static bool IsVehicleType(string word)
            => Vehicles.VehicleSpec.Has(word)
               || Vehicles.VehicleSpec.All.Values.Any(spec => spec.Kind.Equals(word, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A null type matches every vehicle. A type that is an exact spec id compares ordinally,
        /// so case matters. Otherwise the spec's Kind is compared case-insensitively, which
        /// requires the spec id to be known.
        /// </summary>
        private static bool MatchesVehicleType(string specId, string type)
        {
            if (type == null) return true;
            if (Vehicles.VehicleSpec.Has(type)) return specId == type;
            return Vehicles.VehicleSpec.Has(specId)
                && Vehicles.VehicleSpec.Get(specId).Kind.Equals(type, StringComparison.OrdinalIgnoreCase);
        }

        // Nearest live vehicle or salvage wreck to a position, optionally
        // restricted by a type keyword. Skips anything close enough to be the one
        // being left behind.
        private static Vector3? ClosestVehicle(
            GameSession session, Vector3 from, string type, out string found)
        {
            // If nothing is found, this word is reported back through found. It is the type the
            // user gave, or "vehicle".
            string name = type ?? "vehicle";
            Vector3? best = null;
            float bestSq = float.MaxValue;
            // Ids of live vehicle records are remembered so that a wreck with the same id is not
            // considered twice.
            var seen = new System.Collections.Generic.HashSet<long>();

            void Consider(long id, string specId, Vector3 position, Quaternion rotation)
            {
                // The id is recorded before the type check, so even a non-matching live vehicle
                // still hides its wreck.
                seen.Add(id);
                float sq = (float)position.DistanceSquaredTo(from);
                // Anything within 1 m (a squared distance of at most 1) is skipped, because that
                // is the vehicle being left.
                if (!MatchesVehicleType(specId, type) || sq <= 1f || sq >= bestSq) return;
                bestSq = sq;
                // The player lands 4 units along the vehicle's own +X axis, which is turned by its
                // rotation, rather than on top of it.
                best = position + new Basis(rotation) * new Vector3(4f, 0f, 0f);
                name = Vehicles.VehicleSpec.Has(specId) ? Vehicles.VehicleSpec.Get(specId).Name : specId;
            }

            foreach (var record in session.Vehicles.AllRecords)
                Consider(record.Id, record.SpecId, session.Vehicles.PositionOf(record), record.Rotation);

            var runtime = session.Runtime;
            if (runtime != null)
            {
                var wrecks = new System.Collections.Generic.List<Vehicles.WreckPlacement>();
                // Wreck placements within 12000 of the start are gathered, using the runtime's
                // height sampler to place them.
                Vehicles.WreckSites.Near(
                    runtime.Field, (float)from.X, (float)from.Z, 12000f,
                    (x, z) => runtime.HeightAt(x, z), wrecks);
                foreach (var wreck in wrecks)
                {
                    // Wrecks already destroyed, or already seen as live vehicles, are skipped.
                    if (seen.Contains(wreck.Id) || session.Vehicles.DestroyedWrecks.Contains(wreck.Id)) continue;
                    Consider(wreck.Id, wreck.SpecId, wreck.Position,
                        new Quaternion(Vector3.Up, wreck.Yaw));
                }
            }

            found = name;
            return best;
        }

        /// <summary>
        /// The first word offers places, lower-cased biome names, vehicle types and players. A word
        /// after "vehicle" offers only vehicle types. The second word offers destinations only when
        /// the first word resolves to a player and is not a place.
        /// </summary>
        private static IEnumerable<string> CompleteTp(string[] args, int index, string prefix)
        {
            var places = TpPlaces
                .Concat(Enum.GetNames(typeof(World.Gen.BiomeTable.Biome)).Select(x => x.ToLowerInvariant()))
                .Where(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            var vehicleTypes = Vehicles.VehicleSpec.All.Keys
                .Concat(Vehicles.VehicleSpec.All.Values.Select(v => v.Kind))
                .Distinct()
                .Where(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            if (index > 0 && args[index - 1].Equals("vehicle", StringComparison.OrdinalIgnoreCase))
                return vehicleTypes;

            // After a player's name, the second word is the destination.
            bool canBePlayer = index == 1 && args.Length > 0 && !IsTpPlace(args[0])
                               && GameSession.Current?.Host?.Resolve(args[0]) != null;
            if (index != 0 && !canBePlayer) return Array.Empty<string>();

            return places.Concat(vehicleTypes).Concat(GetPlayerCandidates(prefix));
        }

        /// <summary>Ground under a point for a /tp, including ponds. Floored at sea level so oceans work.</summary>
        internal static float TeleportSurface(
            World.Gen.TerrainField field, float x, float z)
        {
            // Negative terrain is floored at 0. A pond surface above the ground raises the result:
            // terrain at -3 gives 0, and ground 1 under a pond surface at 2 gives 2.
            float ground = field.Height(x, z);
            if (ground < 0f) ground = 0f;
            if (field.Features.TryPond(x, z, out World.Gen.Features.PondFeature pond, out _) && pond.SurfaceY > ground)
                ground = pond.SurfaceY;
            return ground;
        }

        // ~ or ^ means "here + value", like Minecraft; a bare ~ keeps the current
        // value. Returning null lets the place-name interpretation have a go instead.
        private static float? Coordinate(string text, float here)
        {
            // "~" alone returns here. With here = 10, "~5" gives 15 and "^-2" gives 8. "abc" and
            // "~abc" both return null, so the caller tries other meanings.
            bool relative = text.StartsWith('~') || text.StartsWith('^');
            string number = relative ? text[1..] : text;

            if (relative && number.Length == 0) return here;
            if (!float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                return null;
            return relative ? here + value : value;
        }
    }
}
