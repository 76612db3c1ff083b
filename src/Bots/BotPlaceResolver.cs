/*
 * Turns a bot-goal request, given as a list of words, into a ground-level waypoint or an error
 * message. TryResolve tests the words in a fixed order: "here", explicit or relative coordinates,
 * the keyword branches, a grid reference, a bare settlement name, a player name and then a biome
 * name. The first test that matches returns. Every successful branch passes its point through
 * GroundPoint so that the waypoint sits on the terrain surface. TryFindSettlement, TryFindBiome
 * and TryCoord are the lookup and parsing helpers those branches share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Persistence;

namespace Zalteno.Core.Bots;

/// <summary>Set-bot-goal destinations: coordinates, map pings, GPS pins,
/// landmarks, settlements, players and biomes. Unknown words are tried as a
/// settlement name, then a player name, then a biome. Grid coordinates
/// (NATO/digraph) are world metres.</summary>
public static class BotPlaceResolver
{
    /// <summary>Destination keywords this resolver understands.</summary>
    public static readonly string[] PlaceKeywords =
        { "town", "settlement", "city", "capital", "village", "homestead", "monolith", "camp", "airfield", "base", "building", "road", "ping", "gps", "here" };

    /// <summary>Resolve a destination request. <paramref name="callerPeerId"/>
    /// is used to prioritize caller's own ping over teammates' pings.</summary>
    public static bool TryResolve(GameSession session, string[] tokens, Vector3 referencePos, int botTeam,
        long callerPeerId, out BotWaypoint waypoint, out string error)
    {
        // Both out values are set before any return, so every failure path only has to fill in the
        // error text.
        waypoint = default;
        error = string.Empty;
        if (tokens == null || tokens.Length == 0)
        {
            error = "Specify a destination: town|monolith|camp|airfield|base|road|ping|gps|here|<town name>|<player>|<x z>|@x,z|<nato>.";
            return false;
        }
        string first = tokens[0].Trim();
        string low = first.ToLowerInvariant();
        // The rejoined, trimmed request is used for the grid reference, the bare settlement name
        // and the final error message. Those cases can span several words, while the keyword
        // checks look only at the first word.
        string all = string.Join(' ', tokens).Trim();
        var world = session.Runtime;
        var host = session.Host;

        if (low == "here")
        {
            waypoint = new BotWaypoint(GroundPoint(world, referencePos), "here");
            return true;
        }

        // Explicit coordinates: "120 -340", "@x,z".
        if (first.StartsWith('@'))
        {
            string body = first[1..];
            var m = body.Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (m.Length >= 2 && TryCoord(m[0], (float)referencePos.X, out float mx) &&
                TryCoord(m[1], (float)referencePos.Z, out float mz))
            {
                // The Y value taken from referencePos is only a placeholder, because GroundPoint
                // replaces it with the surface height.
                var spot = GroundPoint(world, new Vector3(mx, referencePos.Y, mz));
                waypoint = new BotWaypoint(spot, $"({mx:0}, {mz:0})");
                return true;
            }
            error = $"Invalid coordinates '{first}'. Use @x,z.";
            return false;
        }
        // This runs before the keyword checks, so any two leading tokens that both parse as
        // coordinates are taken as a position. For example, "~ ~50" from (100, y, 200) becomes
        // (100, 250).
        if (tokens.Length >= 2 && TryCoord(tokens[0], (float)referencePos.X, out float cx0) && TryCoord(tokens[1], (float)referencePos.Z, out float cz0))
        {
            var spot = GroundPoint(world, new Vector3(cx0, referencePos.Y, cz0));
            waypoint = new BotWaypoint(spot, $"({cx0:0}, {cz0:0})");
            return true;
        }

        // Ping — middle-click map tracker.
        if (low == "ping")
        {
            var pf = PingField.Current;
            if (pf != null)
            {
                PingField.Ping match = null;
                // A ping is eligible when the bot has no team (botTeam <= 0) or the ping's owner
                // shares a team with the caller. The first eligible ping is kept, and a later ping
                // replaces it if it is newer. The caller's own ping wins outright and ends the
                // scan.
                foreach (var p in pf.Live)
                {
                    if (botTeam <= 0 || session.Teams.SharesWith(p.Peer, callerPeerId))
                    {
                        // prioritize caller's own ping
                        if (match == null || p.Peer == callerPeerId || (p.Born > match.Born))
                        {
                            match = p;
                            if (p.Peer == callerPeerId) break;
                        }
                    }
                }
                if (match != null)
                {
                    // The ping's 2D At stores world X in its X and world Z in its Y.
                    var spot = GroundPoint(world, new Vector3(match.At.X, referencePos.Y, match.At.Y));
                    waypoint = new BotWaypoint(spot, $"ping ({match.Owner})");
                    return true;
                }
            }
            error = "No active map ping found. Middle-click the map to place a ping first.";
            return false;
        }

        // GPS target — a pin set on the map.
        if (low == "gps")
        {
            var pf = PingField.Current;
            // The per-caller GPS pin from the ping field takes priority. The static GpsTarget
            // below is used only when that lookup fails or no ping field exists.
            if (pf != null && pf.TryGetGpsTarget(callerPeerId, out var pingTarget, out var pingLabel))
            {
                var spot = GroundPoint(world, pingTarget);
                string name = string.IsNullOrWhiteSpace(pingLabel) ? "GPS" : $"GPS ({pingLabel})";
                waypoint = new BotWaypoint(spot, name);
                return true;
            }
            // Fallback: check GpsTarget.Target
            if (GpsTarget.Target.HasValue)
            {
                var t = GpsTarget.Target.Value;
                var spot = GroundPoint(world, t);
                string name = string.IsNullOrWhiteSpace(GpsTarget.Label) ? "GPS" : $"GPS ({GpsTarget.Label})";
                waypoint = new BotWaypoint(spot, name);
                return true;
            }
            error = "No active GPS target set. Right-click the map to set a GPS pin first.";
            return false;
        }

        // Team camp — the bot's own team's camp, or an explicitly named team.
        if (low == "camp")
        {
            // If the bot has no team, team 1 is used. A second token overrides the team only when
            // it parses as 1, 2 or 3; otherwise it is ignored.
            int team = botTeam > 0 ? botTeam : 1;
            if (tokens.Length >= 2 && int.TryParse(tokens[1], out int explicitTeam) && explicitTeam >= 1 && explicitTeam <= 3)
                team = explicitTeam;
            if (world != null && CampSites.TryHome(world.Field, team, out var camp))
            {
                var spot = GroundPoint(world, camp.Centre);
                waypoint = new BotWaypoint(spot, $"{SessionRules.TeamName(team)} camp");
                return true;
            }
            error = "This world has no team camps.";
            return false;
        }

        // Airfield — nearest or named ("airfield", "airfield Arrowmere").
        if (low == "airfield")
        {
            if (world != null)
            {
                if (tokens.Length >= 2)
                {
                    // The name match is a case-insensitive substring test, and the first strip in
                    // AirfieldSites.Of order wins. If no strip name matches, the code falls
                    // through to the nearest airfield instead of reporting an error.
                    string airName = string.Join(' ', tokens[1..]);
                    foreach (var strip in AirfieldSites.Of(world.Field))
                        if (strip.Name.Contains(airName, StringComparison.OrdinalIgnoreCase))
                        {
                            waypoint = new BotWaypoint(GroundPoint(world, strip.ApronCentre), strip.Name);
                            return true;
                        }
                }
                if (AirfieldSites.TryNearest(world.Field, (float)referencePos.X, (float)referencePos.Z, out var nearAir, out _))
                {
                    waypoint = new BotWaypoint(GroundPoint(world, nearAir.ApronCentre), nearAir.Name);
                    return true;
                }
            }
            error = "No airfield found in this world.";
            return false;
        }

        // Monoliths — nearest, or Nth nearest on request.
        if (low == "monolith")
        {
            if (world != null)
            {
                var monos = new List<MonolithPlacement>();
                // The 100 km search radius collects candidates across a large area. The list is
                // then sorted by true 3D distance so that a requested index N means the Nth
                // nearest.
                MonolithSites.Near(world.Field, (float)referencePos.X, (float)referencePos.Z, 100_000f, world.HeightAt, monos);
                if (monos.Count > 0)
                {
                    monos.Sort((a, b) => a.Position.DistanceSquaredTo(referencePos).CompareTo(b.Position.DistanceSquaredTo(referencePos)));
                    int pick = 0;
                    // An index outside 1..Count, or one that does not parse, quietly falls back to
                    // the nearest monolith.
                    if (tokens.Length >= 2 && int.TryParse(tokens[1], out int n) && n >= 1 && n <= monos.Count)
                        pick = n - 1;
                    var m = monos[pick];
                    var sp = m.Position;
                    // Stand a few metres off it, not inside the stone.
                    var dir = new Vector3(sp.X - referencePos.X, 0, sp.Z - referencePos.Z);
                    // The bot stands 6 m back from the stone along the horizontal line toward the
                    // reference. For example, with the reference at (0, 0) and the stone at (10,
                    // 0), it stands at (4, 0). When the reference is within 1 m horizontally, it
                    // stands 6 m along +X instead.
                    var stand = dir.LengthSquared() > 1f ? sp - dir.Normalized() * 6f : sp + new Vector3(6f, 0, 0);
                    waypoint = new BotWaypoint(GroundPoint(world, stand), pick == 0 ? "monolith" : $"monolith #{pick + 1}");
                    return true;
                }
            }
            error = "No monolith found in this world.";
            return false;
        }

        // Base — the nearest placed base (its flag/anchor).
        if (low == "base")
        {
            Vector3? nearest = null;
            float best = float.MaxValue;
            foreach (var anchor in Anchors.Points)
            {
                float d2 = (float)anchor.DistanceSquaredTo(referencePos);
                // Distance here is full 3D, including height. The bot goes to a point 2.5 m along
                // +X from the anchor rather than onto the anchor itself.
                if (d2 < best) { best = d2; nearest = anchor + new Vector3(2.5f, 0, 0); }
            }
            if (nearest.HasValue)
            {
                waypoint = new BotWaypoint(GroundPoint(world, nearest.Value), "base");
                return true;
            }
            error = "No base anchor found.";
            return false;
        }

        // Nearest player-built structure.
        if (low == "building")
        {
            Vector3? nearest = null;
            float best = float.MaxValue;
            foreach (var rec in session.Buildings.Records)
            {
                var bpos = rec.Position;
                float d2 = (float)bpos.DistanceSquaredTo(referencePos);
                // This scan is also 3D, and on equal distances the earliest record wins. The
                // waypoint is the record's position itself, with no stand-off.
                if (d2 < best) { best = d2; nearest = rec.Position; }
            }
            if (nearest.HasValue)
            {
                waypoint = new BotWaypoint(GroundPoint(world, nearest.Value), "building");
                return true;
            }
            error = "No player-built structure found.";
            return false;
        }

        // Road — nearest road node.
        if (low == "road")
        {
            if (world != null)
            {
                Vector3? nearest = null;
                float bestD = float.MaxValue;
                foreach (var road in world.Field.Civil.Roads)
                {
                    foreach (var node in road.Nodes)
                    {
                        float dx = node.X - (float)referencePos.X;
                        float dz = node.Z - (float)referencePos.Z;
                        float d2 = dx * dx + dz * dz;
                        // Only horizontal distance counts when picking the road node. The node's
                        // own Y is kept here but is later replaced by GroundPoint.
                        if (d2 < bestD) { bestD = d2; nearest = new Vector3(node.X, node.Y, node.Z); }
                    }
                }
                if (nearest.HasValue)
                {
                    waypoint = new BotWaypoint(GroundPoint(world, nearest.Value), "road");
                    return true;
                }
            }
            error = "No road found in this world.";
            return false;
        }

        // Settlements by kind — the nearest of that kind, optionally named.
        if (low is "town" or "city" or "settlement" or "settlements" or "capital"
            or "village" or "homestead")
        {
            if (world != null)
            {
                // Any words after the kind keyword become a name filter. With a filter, the name
                // match decides the result instead of the distance.
                string nameFilter = tokens.Length >= 2 ? string.Join(' ', tokens[1..]) : null;
                if (TryFindSettlement(world.Field.Civil.Settlements, referencePos, low, nameFilter, out var s) && s != null)
                {
                    waypoint = new BotWaypoint(GroundPoint(world, new Vector3(s.X, s.PlaneY, s.Z)), s.Name);
                    return true;
                }
            }
            error = tokens.Length >= 2
                ? $"No settlement matching '{string.Join(' ', tokens[1..])}'."
                : $"No {low} found in this world.";
            return false;
        }

        // Grid square — encoded world metres.
        if (MilitaryGrid.TryParse(all, out var gridMetres, out string gridLabel))
        {
            var spot = GroundPoint(world, new Vector3(gridMetres.X, referencePos.Y, gridMetres.Y));
            waypoint = new BotWaypoint(spot, gridLabel);
            return true;
        }

        // A bare multi-word settlement name still works as "town <name>".
        if (world != null && TryFindSettlement(world.Field.Civil.Settlements, referencePos, "town", all, out var town) && town != null)
        {
            waypoint = new BotWaypoint(GroundPoint(world, new Vector3(town.X, town.PlaneY, town.Z)), town.Name);
            return true;
        }

        // A player's name: go to where they stand.
        if (host != null)
        {
            // Only the first word is looked up as a player. The IsInstanceValid check keeps a body
            // node that Godot has already freed from being read.
            var player = host.Resolve(first);
            if (player != null && player.Body3D is { } body && GodotObject.IsInstanceValid(body))
            {
                waypoint = new BotWaypoint(GroundPoint(world, body.GlobalPosition), player.DisplayName);
                return true;
            }
        }

        // The biome name is matched to BiomeTable.Biome without regard to case. This is the last
        // lookup tried before the request is rejected.
        if (world != null && Enum.TryParse<BiomeTable.Biome>(first, ignoreCase: true, out var wanted))
        {
            if (TryFindBiome(world.Field, referencePos, wanted, out var spot))
            {
                waypoint = new BotWaypoint(GroundPoint(world, spot), wanted.ToString());
                return true;
            }
        }

        error = $"Unknown destination '{all}'. Try: town, monolith, camp, airfield, base, road, ping, gps, " +
                "here, <town name>, <player>, <x z>, or NATO grid.";
        return false;
    }

    /// <summary>Nearest settlement of a kind, or the first of that kind whose
    /// name matches the filter.</summary>
    public static bool TryFindSettlement(IReadOnlyList<Settlement> settlements,
        Vector3 @from, string kindToken, string nameFilter, out Settlement match)
    {
        // An empty list returns false immediately. A null list is not handled and would throw on
        // Count.
        match = null;
        if (settlements.Count == 0) return false;

        // Kinds other than capital, city, village and homestead do not filter anything. That
        // includes any unrecognised keyword.
        bool UnderConsideration(Settlement s) => kindToken switch
        {
            "capital" => s.Kind == SettlementKind.Capital,
            "city" => SettlementKinds.IsCity(s.Kind),
            "village" => s.Kind == SettlementKind.Village,
            "homestead" => s.Kind == SettlementKind.Homestead,
            _ => true, // town/settlement/settlements: any
        };

        // Name matching ("to Fenwick City"): exact, then prefix, then contains.
        if (!string.IsNullOrWhiteSpace(nameFilter))
        {
            // Each pass keeps list order, and a stronger match type beats a closer settlement. For
            // example, the filter "Fen" against "Oldfen" and "Fenwick City" finds no exact match,
            // so the prefix pass picks "Fenwick City" before the contains pass could pick
            // "Oldfen".
            string wanted = nameFilter.Trim();
            match = settlements.Where(UnderConsideration)
                        .FirstOrDefault(s => s.Name.Equals(wanted, StringComparison.OrdinalIgnoreCase))
                    ?? settlements.Where(UnderConsideration)
                        .FirstOrDefault(s => s.Name.StartsWith(wanted, StringComparison.OrdinalIgnoreCase))
                    ?? settlements.Where(UnderConsideration)
                        .FirstOrDefault(s => s.Name.Contains(wanted, StringComparison.OrdinalIgnoreCase));
            return match != null;
        }

        // Only horizontal distance counts, and on a tie the settlement that comes first in the
        // list is kept.
        float bestD2 = float.MaxValue;
        foreach (var s in settlements.Where(UnderConsideration))
        {
            float dx = s.X - (float)@from.X;
            float dz = s.Z - (float)@from.Z;
            float d2 = dx * dx + dz * dz;
            if (d2 < bestD2) { bestD2 = d2; match = s; }
        }
        return match != null;
    }

    /// <summary>Scan outward from the reference for a patch of ground in the
    /// requested biome (square spiral, coarse step — this is a goal query,
    /// not a frame-budget concern).</summary>
    private static bool TryFindBiome(TerrainField field, Vector3 @from, BiomeTable.Biome wanted, out Vector3 spot)
    {
        // When nothing is found, spot is left at zero and false is returned. Callers use spot only
        // on success.
        spot = Vector3.Zero;
        const float step = 120f;
        // (x, z) counts grid cells from the reference. (dx, dz) is the current direction, leg is
        // the length of the current side and legIndex is the number of steps taken along it.
        int dx = 1, dz = 0, x = 0, z = 0, leg = 1, legIndex = 0;
        // The spiral's sides run 1, 1, 2, 2, 3, 3 and so on, so its 1600 samples fill a 40 by 40
        // block of cells. At 120 m per cell, that reaches roughly 2.4 km out on each side of the
        // reference.
        for (int i = 0; i < 1600; i++)
        {
            float wx = (float)from.X + x * step;
            float wz = (float)from.Z + z * step;
            var sample = field.Sample(wx, wz);
            // Samples at or below 0.5 height are skipped. The moisture-related argument is fixed
            // at 0 and jitter is turned off, so the same location always gives the same
            // classification.
            if (sample.Height > 0.5f &&
                BiomeTable.Classify(sample.Height, sample.Temperature, sample.Moisture, 0f, BiomeTable.Jitter.None) == wanted)
            {
                spot = new Vector3(wx, sample.Height, wz);
                return true;
            }
            x += dx; z += dz;
            // The direction turns 90 degrees after each side. The side length grows only after a
            // turn that leaves dz at 0, which happens once every two sides. Tracing from (0, 0):
            // (1, 0), then (1, 1), then (0, 1) and (-1, 1), then (-1, 0) and (-1, -1), and so on.
            if (++legIndex >= leg) { legIndex = 0; (dx, dz) = (-dz, dx); if (dz == 0) leg++; }
        }
        return false;
    }

    /// <summary>Parses one coordinate: absolute ("120") or relative to the
    /// origin with a leading ~ or ^ ("~-50", "~" alone is the origin), with
    /// finite-value checks.</summary>
    private static bool TryCoord(string token, float origin, out float value)
    {
        value = 0f;
        if (string.IsNullOrWhiteSpace(token)) return false;
        // The caller checks the whitespace test first, so token[0] is never read from an empty
        // string.
        char c = token[0];
        if (c == '^' || c == '~')
        {
            // A bare "~" or "^" returns the origin itself. "~-50" with origin 100 gives 50.
            if (token.Length == 1) { value = origin; return true; }
            // Parsing uses the invariant culture, so "1.5" reads the same on any locale. IsFinite
            // rejects "NaN", "Infinity" and values too large for a float that parse to infinity.
            if (float.TryParse(token[1..], NumberStyles.Float, CultureInfo.InvariantCulture, out float offset) &&
                float.IsFinite(offset)) { value = origin + offset; return true; }
            return false;
        }
        return float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
               float.IsFinite(value);
    }

    /// <summary>Walk waypoints must stand on the surface, never below zero
    /// height.</summary>
    private static Vector3 GroundPoint(WorldRuntime world, Vector3 point)
    {
        // Without a world runtime the point is returned unchanged, including its original height.
        if (world == null) return point;
        float ground = world.Surface.Height((float)point.X, (float)point.Z);
        // Ground below zero is raised to 0, and the point is lifted 0.05 m above it. For example,
        // a surface height of -3 gives Y = 0.05.
        if (ground < 0f) ground = 0f;
        return new Vector3(point.X, ground + 0.05f, point.Z);
    }
}
