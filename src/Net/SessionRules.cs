/*
 * Reads and rewrites a features string of tokens separated by '|' or ','. The tokens carry the
 * play mode, team count, locked season and XP rate. FromFeatures and Make turn the mode and team
 * tokens into a clamped SessionRules value. ToFeatures writes that value back, and
 * WithLockedSeason does the same for the season, each replacing its own tokens, keeping all others
 * and joining with '|'. StartFeatures combines a launch string with saved features, and every
 * reader goes through the shared Tokens splitter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.Net;

/// <summary>
/// Launch-time session choices, carried in the features string.
/// </summary>
public readonly record struct SessionRules(PlayMode Mode, int Teams)
{
    public const int MaxTeams = 3;
    public const float MaxXpRate = 5f;
    public static SessionRules Default => new(PlayMode.PvE, 1);
    public bool IsPvP => Mode == PlayMode.PvP;

    public static SessionRules FromFeatures(string features)
    {
        PlayMode mode = PlayMode.PvE;
        // Zero stands for no teams token; Make replaces it with the mode's minimum.
        int teams = 0;
        foreach (string token in Tokens(features))
        {
            string normalized = token.ToLowerInvariant();
            if (normalized == "pvp")
            {
                mode = PlayMode.PvP;
            }
            else if (normalized == "pve")
            {
                mode = PlayMode.PvE;
            }
            else if (normalized.StartsWith("teams=", StringComparison.Ordinal) &&
                     int.TryParse(normalized.AsSpan(6), out int parsed))
            {
                teams = parsed;
            }
        }
        return Make(mode, teams);
    }

    public static bool Names(string features) => Tokens(features).Any(token =>
    {
        string normalized = token.ToLowerInvariant();
        return normalized is "pvp" or "pve" || normalized.StartsWith("teams=", StringComparison.Ordinal);
    });

    /// <summary>Launch features with the rules and locked season taken from the saved features, when those name them.</summary>
    public static string StartFeatures(string launch, string saved)
    {
        // Saved rules replace the launch's mode and teams only when saved names one of them, and a
        // missing half takes its default: saved "teams=2" over launch "pvp" yields "pve|teams=2".
        string builtinFeatures = Names(saved) ? FromFeatures(saved).ToFeatures(launch) : (launch ?? string.Empty);
        string result = builtinFeatures;
        if (NamesSeason(saved))
        {
            // An unrecognised saved season gives null, which strips any season token from the
            // launch string instead of keeping it.
            result = WithLockedSeason(result, LockedSeasonFrom(saved));
        }
        return result;
    }

    /// <summary>Locked season from a features string, if one was launched.</summary>
    public static Season? LockedSeasonFrom(string features)
    {
        foreach (string token in Tokens(features))
        {
            // Only the first season token is read; an unknown value there returns null without
            // looking at later tokens.
            if (!token.StartsWith("season=", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Slicing at 7 skips the "season=" prefix.
            string value = token[7..].Trim().ToLowerInvariant();
            return value switch
            {
                "spring" => Season.Spring,
                "summer" => Season.Summer,
                "autumn" or "fall" => Season.Autumn,
                "winter" => Season.Winter,
                _ => null
            };
        }
        return null;
    }

    public static bool NamesSeason(string features) =>
        Tokens(features).Any(t => t.StartsWith("season=", StringComparison.OrdinalIgnoreCase));

    public static string WithLockedSeason(string features, Season? locked)
    {
        List<string> kept = [];
        foreach (string token in Tokens(features))
        {
            if (!token.StartsWith("season=", StringComparison.OrdinalIgnoreCase))
            {
                kept.Add(token);
            }
        }
        // A null season only removes the existing season tokens.
        if (locked is { } season)
        {
            kept.Add("season=" + season.ToString().ToLowerInvariant());
        }
        return string.Join("|", kept);
    }

    public static SessionRules Make(PlayMode mode, int teams)
    {
        // Undefined values cast to PlayMode fall back to PvE.
        if (!Enum.IsDefined(mode))
        {
            mode = PlayMode.PvE;
        }
        // PvP needs at least two teams. Make(PvP, 1) gives 2 teams, Make(PvE, 0) gives 1, and
        // Make(PvE, 9) gives 3.
        int minimum = mode == PlayMode.PvP ? 2 : 1;
        return new SessionRules(mode, teams <= 0 ? minimum : Math.Clamp(teams, minimum, MaxTeams));
    }

    public string ToFeatures(string features)
    {
        List<string> kept = [];
        foreach (string token in Tokens(features))
        {
            string normalized = token.ToLowerInvariant();
            if (normalized is not ("pvp" or "pve") &&
                !normalized.StartsWith("teams=", StringComparison.Ordinal))
            {
                kept.Add(token);
            }
        }
        // Mode and team tokens are always appended after the kept tokens.
        kept.Add(IsPvP ? "pvp" : "pve");
        kept.Add($"teams={Teams}");
        return string.Join("|", kept);
    }

    /// <summary>
    /// Team numbers of zero or below count as unassigned, so those players can neither harm nor be
    /// harmed.
    /// </summary>
    public bool CanHarm(int attackerTeam, int victimTeam) =>
        IsPvP && attackerTeam > 0 && victimTeam > 0 && attackerTeam != victimTeam;

    /// <summary>Uniform XP multiplier from features (<c>xp=N</c>, 1–5). Defaults to 1.</summary>
    public static float XpRateFrom(string features)
    {
        foreach (string token in Tokens(features))
        {
            // Unparsable or non-finite xp tokens are skipped and the first valid one wins. For
            // example, "xp=0.5" gives 1 and "xp=10" gives 5.
            if (token.StartsWith("xp=", StringComparison.OrdinalIgnoreCase) &&
                float.TryParse(token.AsSpan(3), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float rate) &&
                float.IsFinite(rate))
            {
                return Math.Clamp(rate, 1f, MaxXpRate);
            }
        }
        return 1f;
    }

    public static string TeamName(int team) => team is >= 1 and <= MaxTeams ? $"Team {team}" : "No team";
    public string Describe() => $"{(IsPvP ? "PvP" : "PvE")}, {Teams} team{(Teams == 1 ? "" : "s")}";

    private static IEnumerable<string> Tokens(string features)
    {
        if (string.IsNullOrWhiteSpace(features))
        {
            yield break;
        }
        // Surrounding spaces are trimmed, and empty or blank tokens are dropped.
        foreach (string raw in features.Split(['|', ','], StringSplitOptions.RemoveEmptyEntries))
        {
            string token = raw.Trim();
            if (token.Length > 0)
            {
                yield return token;
            }
        }
    }
}
