/*
 * Self-tests for session rules, team placement and the team-based limits on harm, chat, visibility
 * and map labels, each registered with the suite under a readable description. Most tests call
 * static helpers with literal inputs and compare the results against fixed expectations. Some of
 * them also build Godot objects: a test session, team and skill fields, and a time manager. The
 * tests free those objects themselves. The skill-based tests call SkillDatabase.UseForTests(null)
 * before building any SkillSet, so they all start from the same database setup.
 */
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Combat;
using Zalteno.Core.Net;
using Zalteno.Core.Stats.Skills;

namespace Zalteno.Core.Debug.Tests
{
    using Assert = SelfTest.Assert;
    using Suite = SelfTest.Suite;

    /// <summary>Teams, camps and the pvp flag: rule tags, team balance, and who may hurt whom.</summary>
    public static class TeamTests
    {
        /// <summary>
        /// Pairs each description with the private method that checks it; the description strings
        /// are what the suite reports, so they should keep matching what the method asserts.
        /// </summary>
        public static void Register(Suite suite)
        {
            suite.Test("Rules read from feature tags: PvE one team by default, PvP two to three teams",
                       RulesFromFeatures);
            suite.Test("Rules write themselves into the listing tags once, keeping the others",
                       RulesToFeatures);
            suite.Test("A saved world's rules outlast a restart; the command line keeps its other tags",
                       StartFeatures);
            suite.Test("The map names a camp yours, a team's, or just a camp",
                       CampNames);
            suite.Test("Only PvP lets different, placed teams hurt each other", CanHarm);
            suite.Test("A newcomer joins the smallest team, the lowest on a tie", PickTeam);
            suite.Test("In PvP a move may not leave a team two bigger than the smallest; in PvE any move goes",
                       MayMove);
            suite.Test("An xp= tag reads as a 1x to 5x rate, anything else as 1x", XpRate);
            suite.Test("The main level is the average of the five best skills", MainLevel);
            suite.Test("Teammates see each other's skills, other teams only the main level", Visibility);
            suite.Test("The host lands a player's hit only in PvP, on another team, alive, in reach and not absurd",
                       PlayerHitRules);
            suite.Test("A player killed by a player is put down to them by name", KilledByPlayer);
            suite.Test("Roster tooltip lists the top three skills by level and progress", RosterTooltip);
            suite.Test("PvP hides enemies on tags and map; PvE and teammates are revealed", Reveal);
            suite.Test("Pings and /t lines reach the sender's team only, everyone on a one-team host",
                       TeamTraffic);
            suite.Test("A line typed /t is team chat; /team and other commands are not", TeamLine);
            suite.Test("Host rules reflect session feature tags immediately, before any physics poll",
                       HostRulesImmediate);
            suite.Test("Strict season lock pins season, foliage weights, berries and astronomy all year around",
                       StrictSeasonLock);
            suite.Test("Server browser hides retired test and dev feature tags", RetiredFeatureTagsHidden);
        }

        /// <summary>Teammates hear and see each other, and everyone on a one-team host hears everyone.</summary>
        private static void TeamTraffic()
        {
            // Shares takes the host's team count, whether the listener is the sender, and the two
            // players' teams; with a count of 1 it holds even for team 0, the unplaced value.
            Assert.True(TeamField.Shares(1, false, 1, 1), "one team: everyone");
            Assert.True(TeamField.Shares(1, false, 0, 0), "one team: even before placing");
            Assert.True(TeamField.Shares(2, false, 2, 2), "teammates");
            Assert.False(TeamField.Shares(2, false, 1, 2), "never the other side");
            // With three teams, two unplaced players (team 0 each) do not count as teammates, so a
            // shared 0 is not treated as a shared team.
            Assert.False(TeamField.Shares(3, false, 0, 0), "two unplaced players are not a team");
            // The sender flag overrides the team check, so a sender hears their own ping or line
            // even while still unplaced.
            Assert.True(TeamField.Shares(3, true, 0, 0), "the sender always hears their own");
        }
        /// <summary>/t talks to the team.</summary>
        private static void TeamLine()
        {
            // IsTeamLine reports the match as its return value and hands the text after the prefix
            // back through the out parameter.
            Assert.True(GameSession.IsTeamLine("/t meet at the tower", out string msg), "/t is team chat");
            Assert.Equal("meet at the tower", msg, "with the rest as the message");
            // Leading and trailing spaces and an upper-case T are accepted, and the message comes
            // back trimmed down to "hello".
            Assert.True(GameSession.IsTeamLine("  /T  hello ", out msg) && msg == "hello", "any case, spaces trimmed");
            // A bare /t still matches, with an empty message, so callers must check the length
            // before sending.
            Assert.True(GameSession.IsTeamLine("/t", out msg) && msg.Length == 0, "an empty /t is team chat with nothing to send");
            // "/team 2" is refused, so /t has to stand as a whole word rather than just begin the
            // command.
            Assert.False(GameSession.IsTeamLine("/team 2", out _), "/team is the team command");
            Assert.False(GameSession.IsTeamLine("/time 12:00", out _), "nor any other command");
            // The prefix only counts at the start of the line.
            Assert.False(GameSession.IsTeamLine("hello /t", out _), "a line that only contains /t is said to all");
        }
        private static void HostRulesImmediate()
        {
            // Builds a hosting session whose feature string already carries pvp and teams=2, so
            // the rules can be read without any physics tick running.
            GameSession session = GameSession.CreateForTest(new SessionRequest
            {
                Role = SessionRole.Host,
                Features = "test|pvp|teams=2"
            });
            var field = new TeamField { Session = session };

            // The comparison relies on SessionRules comparing equal by mode and team count, since
            // a freshly built value is checked against the getter's result.
            Assert.Equal(new SessionRules(PlayMode.PvP, 2), field.Rules, "Rules getter on hosting session refreshes immediately from session features");

            // Both objects are Godot objects created by this test, so it frees them itself once
            // the check is done.
            field.Free();
            session.Free();
        }

        /// <summary>In PvP the host judges a player's blow: teams, the living, reach and sanity.</summary>
        private static void PlayerHitRules()
        {
            var pvp = new SessionRules(PlayMode.PvP, 2);
            // Refuse takes the rules, attacker and target teams, attacker-dead and target-dead
            // flags, distance, damage, hit kind and a final flag. It returns null when the hit
            // lands, or a short reason string otherwise.
            Assert.Equal(null, PlayerHitField.Refuse(pvp, 1, 2, false, false, 2f, 30f, PlayerHitKind.Melee, false), "an enemy beside you: lands");
            Assert.Equal(null, PlayerHitField.Refuse(pvp, 1, 2, false, false, 300f, 60f, PlayerHitKind.Round, false), "a round at 300 m: lands");

            Assert.Equal("PvE host", PlayerHitField.Refuse(new SessionRules(PlayMode.PvE, 3), 1, 2, false, false, 2f, 30f, PlayerHitKind.Melee, false), "PvE: never");
            Assert.Equal("teammate", PlayerHitField.Refuse(pvp, 2, 2, false, false, 2f, 30f, PlayerHitKind.Melee, false), "no friendly fire");
            Assert.Equal("not on a team yet", PlayerHitField.Refuse(pvp, 0, 2, false, false, 2f, 30f, PlayerHitKind.Melee, false), "unplaced: no");
            // The fifth argument marks the target dead and the fourth marks the attacker dead;
            // both give the same "dead" reason.
            Assert.Equal("dead", PlayerHitField.Refuse(pvp, 1, 2, false, true, 2f, 30f, PlayerHitKind.Melee, false), "not a corpse");
            Assert.Equal("dead", PlayerHitField.Refuse(pvp, 1, 2, true, false, 2f, 30f, PlayerHitKind.Melee, false), "not from a corpse");
            Assert.Equal("too far", PlayerHitField.Refuse(pvp, 1, 2, false, false, 20f, 30f, PlayerHitKind.Melee, false), "a swing from 20 m");
            Assert.Equal("too far", PlayerHitField.Refuse(pvp, 1, 2, false, false, 5000f, 30f, PlayerHitKind.Round, false), "a round from 5 km");
            // Damage must be positive and bounded: a million, NaN and zero are all refused, while
            // 30 and 60 pass above.
            Assert.Equal("damage out of range", PlayerHitField.Refuse(pvp, 1, 2, false, false, 2f, 1e6f, PlayerHitKind.Melee, false), "a million damage");
            Assert.Equal("damage out of range", PlayerHitField.Refuse(pvp, 1, 2, false, false, 2f, float.NaN, PlayerHitKind.Melee, false), "NaN damage");
            Assert.Equal("damage out of range", PlayerHitField.Refuse(pvp, 1, 2, false, false, 2f, 0f, PlayerHitKind.Melee, false), "no damage");
            // A NaN distance is refused as too far, so the reach check cannot be slipped past with
            // a NaN value.
            Assert.Equal("too far", PlayerHitField.Refuse(pvp, 1, 2, false, false, float.NaN, 30f, PlayerHitKind.Round, false), "a NaN distance");

            // The character trains like a creature of their tier: main level 45 is tier 3, the best (100) the 3x cap's 6.
            Assert.Equal(1, PlayerHitField.TierOf(0), "a fresh character trains like a tier-1 creature");
            // The tier samples pin the mapping at three points: main level 0 gives tier 1, 45
            // gives tier 3 and 100 gives tier 6.
            Assert.Equal(3, PlayerHitField.TierOf(45), "main level 45 is tier 3");
            Assert.Equal(6, PlayerHitField.TierOf(100), "the best are tier 6 (the 3x training cap)");

            // Death is credited to whoever landed the last blow, ten seconds back.
            Assert.True(PlayerHitField.KilledBy(1000, 11000), "a death 10 s after the hit is the attacker's kill");
            Assert.False(PlayerHitField.KilledBy(1000, 11001), "but not later");
            Assert.False(PlayerHitField.KilledBy(5000, 4000), "nor before the hit");
        }

        private static void KilledByPlayer()
        {
            // FromPlayer builds a player-kind cause whose description and tagline embed the given
            // name.
            DeathCause cause = DeathCause.FromPlayer("Alice");
            Assert.Equal(DeathCauseKind.Player, cause.Kind, "kind");
            Assert.Equal("Killed by Alice", cause.GetDescription(), "description");
            // The tagline is the upper-case form of the name inside a fixed suffix.
            Assert.Equal("KILLED BY ALICE // PROTOCOL SEVERED", cause.GetTagline(), "tagline");
            // A blank or whitespace-only name falls back to "Another survivor".
            Assert.Equal("Killed by Another survivor", DeathCause.FromPlayer(" ").GetDescription(), "no name");
        }

        /// <summary>The game type and team count come from the host's listing tags.</summary>
        private static void RulesFromFeatures()
        {
            Assert.Equal(SessionRules.Default, SessionRules.FromFeatures(""), "no tags is PvE with one team");
            Assert.Equal(new SessionRules(PlayMode.PvE, 1), SessionRules.FromFeatures("test|season=winter"), "unrelated tags change nothing");
            // pvp on its own implies two teams.
            Assert.Equal(new SessionRules(PlayMode.PvP, 2), SessionRules.FromFeatures("pvp"), "PvP alone gets two teams");
            Assert.Equal(new SessionRules(PlayMode.PvP, 3), SessionRules.FromFeatures("test|PvP|teams=3"), "PvP with three teams, any case");
            // In PvP the team count is clamped to 2..3: teams=1 becomes 2 and teams=9 becomes 3.
            Assert.Equal(new SessionRules(PlayMode.PvP, 2), SessionRules.FromFeatures("pvp|teams=1"), "PvP needs at least two teams");
            Assert.Equal(new SessionRules(PlayMode.PvP, 3), SessionRules.FromFeatures("pvp|teams=9"), "never more than three");
            // Tags may be split by commas as well as bars, and PvE keeps an explicit count of 2.
            Assert.Equal(new SessionRules(PlayMode.PvE, 2), SessionRules.FromFeatures("pve,teams=2"), "comma-separated works too");
            // An unreadable count falls back to the default for the mode.
            Assert.Equal(new SessionRules(PlayMode.PvE, 1), SessionRules.FromFeatures("teams=banana"), "a bad count is the default");
            // Make guards a mode value cast from an out-of-range integer by turning it into PvE.
            Assert.Equal(PlayMode.PvE, SessionRules.Make((PlayMode)7, 2).Mode, "an unknown mode off the wire is PvE");
        }

        /// <summary>The rules are written into the listing tags once, the host's other tags kept.</summary>
        private static void RulesToFeatures()
        {
            var rules = new SessionRules(PlayMode.PvP, 3);
            // Trace: the old pve and teams=1 tags are dropped, test and season=winter keep their
            // order, and the new pvp and teams=3 tags are appended at the end.
            Assert.Equal("test|season=winter|pvp|teams=3", rules.ToFeatures("test|pve|teams=1|season=winter"),
                         "old mode and team tags replaced");
            Assert.Equal("pve|teams=1", SessionRules.Default.ToFeatures(""), "a plain host advertises PvE, one team");
            // Writing the rules into a string and parsing it back yields equal rules, with the
            // unrelated xp=2 tag left alone.
            Assert.Equal(rules, SessionRules.FromFeatures(rules.ToFeatures("xp=2")), "what is written reads back the same");
            Assert.Equal("PvP, 3 teams", rules.Describe(), "described for the browser");
            Assert.Equal("PvE, 1 team", SessionRules.Default.Describe(), "singular for one team");
        }

        /// <summary>A server picks its rules by how it was started, unless the saved world already decided them; the command line's other tags are kept.</summary>
        private static void StartFeatures()
        {
            // StartFeatures takes the command-line tags first and the saved world's tags second.
            // Here the saved pvp|teams=3 replaces the command line's pve|teams=1, while its xp=2
            // is kept.
            Assert.Equal("xp=2|pvp|teams=3",
                         SessionRules.StartFeatures("xp=2|pve|teams=1", "pvp|teams=3"),
                         "saved rules win, xp= stays");
            Assert.Equal("pvp|teams=2",
                         SessionRules.StartFeatures("pvp|teams=2", ""),
                         "a world that never changed its rules takes the command line's");
            // A saved season tag is appended after the command line's own tags.
            Assert.Equal("xp=2|season=winter", SessionRules.StartFeatures("xp=2", "season=winter"),
                         "saved locked season persists across restarts");
            Assert.Equal("xp=2|season=autumn",
                         SessionRules.StartFeatures("xp=2|season=winter", "season=autumn"),
                         "saved locked season overrides command line season");
            // Saved tags that are neither rules nor a season are not carried over.
            Assert.Equal("xp=2", SessionRules.StartFeatures("xp=2", "foo=bar"), "unrelated tags change nothing");
            Assert.Equal(string.Empty, SessionRules.StartFeatures(null, null), "nothing at all");
            // Names reports whether a feature string holds any play-rule tag; xp and season tags
            // do not count.
            Assert.True(SessionRules.Names("pve"), "pve names the rules");
            Assert.False(SessionRules.Names("xp=2|season=winter"), "xp and season do not name play rules");
        }

        /// <summary>Strict season lock: host insists on one of spring/summer/autumn/winter. Season, foliage weights, berries, and astronomy stay pinned all year.</summary>
        private static void StrictSeasonLock()
        {
            // LockedSeasonFrom picks the season tag out of the other tags and accepts "fall" and
            // any letter case.
            Assert.Equal(Zalteno.Core.World.Sky.Season.Autumn, SessionRules.LockedSeasonFrom("season=autumn|pvp|teams=2"), "reads autumn");
            Assert.Equal(Zalteno.Core.World.Sky.Season.Autumn, SessionRules.LockedSeasonFrom("season=fall"), "fall alias reads as autumn");
            Assert.Equal(Zalteno.Core.World.Sky.Season.Winter, SessionRules.LockedSeasonFrom("season=WINTER"), "case-insensitive winter");
            Assert.Equal(Zalteno.Core.World.Sky.Season.Spring, SessionRules.LockedSeasonFrom("season=spring"), "reads spring");
            Assert.Equal(Zalteno.Core.World.Sky.Season.Summer, SessionRules.LockedSeasonFrom("season=summer"), "reads summer");
            // The result is nullable; "auto" and a missing tag both give no value, meaning the
            // season is not locked.
            Assert.True(!SessionRules.LockedSeasonFrom("season=auto").HasValue, "auto is unlocked");
            Assert.True(!SessionRules.LockedSeasonFrom("pvp|teams=2").HasValue, "missing tag is unlocked");
            // WithLockedSeason removes the existing season tag and appends the new one last;
            // passing null only removes it.
            Assert.Equal("pvp|teams=2|season=autumn",
                         SessionRules.WithLockedSeason("season=winter|pvp|teams=2", Zalteno.Core.World.Sky.Season.Autumn),
                         "replaces old season tag");
            string cleared = "pvp|teams=2";
            Assert.Equal(cleared, SessionRules.WithLockedSeason("season=winter|pvp|teams=2", null), "clearing lock removes season tag");

            // A 365-day year keeps the sample days below inside one year.
            Zalteno.Core.World.Sky.TimeManager time = new() { DaysPerYear = 365 };
            try
            {
                time.SetLockedSeason(Zalteno.Core.World.Sky.Season.Autumn);
                foreach (int day in new int[] { 10, 105, 196, 287, 355 })
                {
                    // The saved time is in seconds. Day 10 becomes 9 * 86400 + 43200 = 820800,
                    // which is noon of that day.
                    time.LoadSavedTime((day - 1) * 86400d + 43200d);
                    Assert.Equal(Zalteno.Core.World.Sky.Season.Autumn, time.CurrentSeason, $"day {day} stays Autumn");
                    // The assert expects the Z component of the foliage weights to be 1, the pure
                    // Autumn blend, on every sampled day.
                    Assert.InRange((float)Zalteno.Core.World.Weather.SeasonField.Weights(time).Z, 0.999f, 1.001f, $"day {day} foliage weight is pure Autumn");
                    // The berry season position stays at 2.5 all year, within a tolerance of
                    // 0.001.
                    Assert.InRange(Zalteno.Core.World.Foliage.BerrySeason.PositionOf(time), 2.499f, 2.501f, $"day {day} berry season stays mid-Autumn");
                    // The astronomy day also maps into Autumn, so sun and sky agree with the
                    // locked season.
                    Assert.Equal(Zalteno.Core.World.Sky.Season.Autumn, time.SeasonOfDay(time.EffectiveDayOfYear - 1), $"day {day} effective astronomy day is in Autumn");
                }
                // After the lock is cleared, day 196 reads as Summer again, showing that the lock
                // and not the calendar produced the Autumn results.
                time.ClearLockedSeason();
                time.LoadSavedTime((196 - 1) * 86400d + 43200d);
                Assert.Equal(Zalteno.Core.World.Sky.Season.Summer, time.CurrentSeason, "unlocked day 196 is Summer");
            }
            finally
            {
                // The finally block frees the time manager even if something in the try block
                // throws.
                time.Free();
            }
        }

        /// <summary>The server browser drops the test and dev tags, keeps the rest, and puts the official badge first.</summary>
        private static void RetiredFeatureTagsHidden()
        {
            (string icons, string tooltip) = Client.Menus.JoinScreen.FormatFeatures("test|dev|season=winter|pvp|teams=2", false);
            // FormatFeatures returns an icon string and a tooltip, and both are checked for the
            // test and dev entries.
            Assert.False(icons.Contains("🧪"), "test icon hidden");
            Assert.False(icons.Contains("🛠\uFE0F"), "dev icon hidden");
            Assert.True(icons.Contains("❄\uFE0F"), "winter icon kept");
            Assert.True(icons.Contains("⚔\uFE0F"), "pvp icon kept");
            Assert.False(tooltip.Contains("Test"), "test tooltip hidden");
            Assert.False(tooltip.Contains("Dev"), "dev tooltip hidden");

            (string officialIcons, string officialTooltip) = Client.Menus.JoinScreen.FormatFeatures("season=winter|pvp|teams=2", true);
            // When the official flag is set, the official badge leads the icon string.
            Assert.True(officialIcons.StartsWith("🛡\uFE0F"), "official badge is first in features");
            Assert.True(officialTooltip.Contains("Official"), "official tooltip included");
        }

        /// <summary>The roster tooltip lists the three best skills by name and level.</summary>
        private static void RosterTooltip()
        {
            SkillDatabase.UseForTests(null);
            // Null and empty skill sets both produce an empty string rather than a header or blank
            // lines.
            Assert.Equal(string.Empty, Client.Menus.PauseScreen.FormatRosterTooltip(null), "null skills: empty");
            Assert.Equal(string.Empty, Client.Menus.PauseScreen.FormatRosterTooltip(new SkillSet()),
                         "empty skills: empty");

            var skills = new SkillSet();
            skills.Set("run", 20, 0f);
            skills.Set("woodcutting", 35, 0f);
            skills.Set("swim", 10, 0f);
            skills.Set("foraging", 5, 0f);
            string text = Client.Menus.PauseScreen.FormatRosterTooltip(skills);
            // Trace: the skills are sorted by level, 35, 20 and 10, and foraging at 5 drops out.
            // Lines are newline-joined display names with "Lv" and the level.
            Assert.Equal("Woodcutting Lv 35\nRunning Lv 20\nSwimming Lv 10", text, "top three skills with names and levels");
        }

        /// <summary>In PvP only teammates are revealed; in PvE everyone is.</summary>
        private static void Reveal()
        {
            var pveOne = new SessionRules(PlayMode.PvE, 1);
            var pveTwo = new SessionRules(PlayMode.PvE, 2);
            var pvpTwo = new SessionRules(PlayMode.PvP, 2);
            var pvpThree = new SessionRules(PlayMode.PvP, 3);

            // In PvE every player is revealed, teammate or not, whatever the team count.
            Assert.True(Client.TeamColors.Reveal(pveOne, true), "PvE 1 team: teammate revealed");
            Assert.True(Client.TeamColors.Reveal(pveOne, false), "PvE 1 team: other revealed");
            Assert.True(Client.TeamColors.Reveal(pveTwo, true), "PvE 2 teams: teammate revealed");
            Assert.True(Client.TeamColors.Reveal(pveTwo, false), "PvE 2 teams: friendly other team revealed");

            Assert.True(Client.TeamColors.Reveal(pvpTwo, true), "PvP: teammate revealed");
            // In PvP only the teammate flag reveals a player.
            Assert.False(Client.TeamColors.Reveal(pvpTwo, false), "PvP: enemy on another team hidden");
            Assert.True(Client.TeamColors.Reveal(pvpThree, true), "PvP 3 teams: teammate revealed");
            Assert.False(Client.TeamColors.Reveal(pvpThree, false), "PvP 3 teams: enemy on another team hidden");

            // Teams 1 to 3 each have a fixed colour, compared exactly, alpha included.
            Assert.Equal(new Color(0.40f, 0.75f, 1.00f, 1f), Client.TeamColors.Of(1), "team 1 blue");
            Assert.Equal(new Color(0.95f, 0.50f, 0.35f, 1f), Client.TeamColors.Of(2), "team 2 orange");
            Assert.Equal(new Color(0.45f, 0.85f, 0.55f, 1f), Client.TeamColors.Of(3), "team 3 green");
            // Team 0, unplaced, uses the shared dim UI colour.
            Assert.Equal(Client.Widgets.UiKit.Dim, Client.TeamColors.Of(0), "unplaced dim");
        }

        /// <summary>The camps: your own team's is your camp, another team's is named by its team, and a spare one or any in a one-team game is just a camp.</summary>
        private static void CampNames()
        {
            // CampName takes the camp's team, the host's team count and the viewer's team; with
            // one team every camp is plainly "Camp".
            Assert.Equal("Camp", Client.Map.MapView.CampName(2, 1, 1), "one team: every camp is just a camp");
            Assert.Equal("Your camp", Client.Map.MapView.CampName(2, 3, 2), "your own team's");
            // An unplaced viewer, team 0, treats team 1's camp as home.
            Assert.Equal("Your camp", Client.Map.MapView.CampName(1, 2, 0), "not yet placed: team 1's is home");
            Assert.Equal("Team 3 camp", Client.Map.MapView.CampName(3, 3, 1), "another team's");
            // A camp numbered past the team count has no team, so it gets the plain name.
            Assert.Equal("Camp", Client.Map.MapView.CampName(3, 2, 1), "a spare camp past the team count");
            // Checks that the camp icon resolves to a loaded resource.
            Assert.True(Client.Map.MapIcons.Get("camp") != null, "the tent icon is imported");
        }

        /// <summary>PvP host: a different, placed team is fair game. Everything else, no.</summary>
        private static void CanHarm()
        {
            var pvp = new SessionRules(PlayMode.PvP, 3);
            // CanHarm holds only in PvP, for two different teams that are both non-zero.
            Assert.True(pvp.CanHarm(1, 2), "PvP: other team");
            Assert.False(pvp.CanHarm(2, 2), "PvP: never a teammate");
            Assert.False(pvp.CanHarm(0, 2), "PvP: not before placed");

            Assert.False(new SessionRules(PlayMode.PvE, 3).CanHarm(1, 2), "PvE: never");
        }

        /// <summary>A newcomer picks the smallest team; an empty server starts at 1.</summary>
        private static void PickTeam()
        {
            // PickTeam takes the player count of each team and returns a 1-based team number; all
            // zeros give team 1.
            Assert.Equal(1, TeamField.PickTeam(new int[3]), "empty: team 1");
            // Teams 2 and 3 tie at zero, and the lower number wins.
            Assert.Equal(2, TeamField.PickTeam(new[] { 1, 0, 0 }), "then team 2");
            Assert.Equal(3, TeamField.PickTeam(new[] { 2, 2, 1 }), "the smallest");
            // A single-element count array can only give team 1.
            Assert.Equal(1, TeamField.PickTeam(new[] { 4 }), "one team: always team 1");
        }

        /// <summary>The 2v1 rule is the PvP fair-play rule: a host may move a player only to keep the smallest team at most one behind the biggest, and never off a team of one or onto their own.</summary>
        private static void MayMove()
        {
            var pvp = new SessionRules(PlayMode.PvP, 2);
            // MayMove takes the rules, the team counts, the current team and the target team.
            // Trace: 2/1 becomes 1/2, a gap of one, so the move is allowed.
            Assert.True(TeamField.MayMove(pvp, new[] { 2, 1 }, 1, 2), "PvP 2v1: moving to the smaller evens it");
            Assert.False(TeamField.MayMove(pvp, new[] { 1, 1 }, 1, 1), "not to the team you are on");
            // 1/1 would become 0/2, a gap of two, so the move is refused.
            Assert.False(TeamField.MayMove(pvp, new[] { 1, 1 }, 1, 2), "PvP 1v1: leaving makes it 0v2, refused");
            // 2/2/1 moving team 3 to team 1 gives 3/2/0, a gap of three, so the move is refused.
            Assert.False(TeamField.MayMove(new SessionRules(PlayMode.PvP, 3), new[] { 2, 2, 1 }, 3, 1),
                         "PvP 2/2/1: the lone player may not stack team 1 (3/2/0)");
            // In PvE the size checks are skipped.
            Assert.True(TeamField.MayMove(new SessionRules(PlayMode.PvE, 2), new[] { 1, 1 }, 1, 2),
                        "PvE: friends may group up freely");
            // A target team past the team count is refused.
            Assert.False(TeamField.MayMove(pvp, new[] { 1, 1 }, 1, 3), "no team 3 on a two-team host");
        }

        /// <summary>An <c>xp=</c> tag lists the host's training multiplier; a missing or unreadable one is the plain 1x, anything past 5x is the cap.</summary>
        private static void XpRate()
        {
            // A null feature string gives the plain rate of 1.
            Assert.Near(1.0f, SessionRules.XpRateFrom(null), 0.0001f, "nothing listed: 1x");
            Assert.Near(2.0f, SessionRules.XpRateFrom("pvp|xp=2|teams=2"), 0.0001f, "xp=2 is 2x");
            Assert.Near(1.5f, SessionRules.XpRateFrom("XP=1.5"), 0.0001f, "a decimal, any case");
            // The parsed rate is clamped to 1..5: 100 becomes 5 and 0.1 becomes 1.
            Assert.Near(5.0f, SessionRules.XpRateFrom("xp=100"), 0.0001f, "capped at 5x");
            Assert.Near(1.0f, SessionRules.XpRateFrom("xp=0.1"), 0.0001f, "never below 1x");
            // A parsed NaN and text that does not parse both give 1.
            Assert.Near(1.0f, SessionRules.XpRateFrom("xp=NaN"), 0.0001f, "NaN is 1x");
            Assert.Near(1.0f, SessionRules.XpRateFrom("xp=lots"), 0.0001f, "junk is 1x");
        }

        /// <summary>The main level is the sum of the five best, over five slots, an empty slot counting as zero.</summary>
        private static void MainLevel()
        {
            SkillDatabase.UseForTests(null);
            var skills = new SkillSet();
            // An empty set has main level 0.
            Assert.Equal(0, skills.MainLevel(), "no skills: 0");
            skills.Set("run", 50, 0f);
            // The sum of the five best skills is always divided by five: 50 / 5 = 10.
            Assert.Equal(10, skills.MainLevel(), "one skill at 50 over five slots is 10");
            foreach ((string name, int level) in new[] {
                         ("swim", 40), ("woodcutting", 30), ("rifles", 20), ("blades", 10), ("axes", 1)
                     })
                skills.Set(name, level, 0f);
            // With six skills the lowest, 1, is left out: 150 / 5 = 30.
            Assert.Equal(30, skills.MainLevel(), "best five of six: (50+40+30+20+10)/5 = 30, the 1 is ignored");
        }

        /// <summary>Between two peers only the teammates' detail crosses the wire: a teammate's view holds their skills, anyone else's holds just the main level.</summary>
        private static void Visibility()
        {
            SkillDatabase.UseForTests(null);
            var bob = new SkillSet();
            bob.Set("run", 50, 1f);
            var carol = new SkillSet();
            carol.Set("rifles", 25, 0f);
            var dave = new SkillSet();
            // Peers 2 and 3 are on team 1 and peer 4 is on team 2; the local teammate predicate
            // looks both peers up in that map.
            var skills = new List<(long Peer, SkillSet Skills)> { (2, bob), (3, carol), (4, dave) };
            var teams = new Dictionary<long, int> { [2] = 1, [3] = 1, [4] = 2 };
            bool teammate(long a, long b) => teams[a] == teams[b];

            // ViewFor builds the dictionary sent to one viewer peer, keyed by the other peers' ids
            // as longs.
            Godot.Collections.Dictionary aliceView = SkillField.ViewFor(2, skills, teammate);
            Assert.False(aliceView.ContainsKey(2L), "you are not in your own view");
            Assert.True(aliceView.ContainsKey(3L) && aliceView.ContainsKey(4L), "you see everyone else");

            // The field is built without a session, since only ReceiveOthers and Others are
            // exercised.
            var alice = new SkillField { Session = null };
            alice.ReceiveOthers(aliceView);
            // Peer 3 is a teammate of viewer 2, so its full skills come through: rifles 25, and a
            // main level of 25 / 5 = 5.
            Assert.Equal(5, alice.Others[3].MainLevel, "teammate bob's main level");
            Assert.Equal(25, alice.Others[3].Skills?.Level("rifles"), "and alice sees bob's rifles, a teammate");
            // Peer 4 has no skills and a different team, so it gets main level 0 and null skills.
            Assert.Equal(0, alice.Others[4].MainLevel, "carol's main level");
            Assert.True(alice.Others[4].Skills == null, "but nothing more of carol, another team");

            // The view for peer 4 is received into the same field: peer 2 is on another team, so
            // only its main level arrives, 50 / 5 = 10, with no skills.
            Godot.Collections.Dictionary carolView = SkillField.ViewFor(4, skills, teammate);
            alice.ReceiveOthers(carolView);
            Assert.Equal(10, alice.Others[2].MainLevel, "carol sees alice's main level");
            Assert.True(alice.Others[2].Skills == null, "and not her skills");

            // The skill field is a Godot object made here, so the test frees it.
            alice.Free();
        }
    }
}
