/*
 * Starting a session from two feature strings should keep the second string's mode, team count and
 * season while still carrying the first string's other flags, such as fast.
 */
using Xunit;
using Zalteno.Core.Net;
using Zalteno.Core.World.Sky;

namespace Zalteno.Tests;

public class SessionRulesTests
{
    [Fact]
    public void SavedRulesAndSeasonWinOverTheLaunchFeatures()
    {
        string start = SessionRules.StartFeatures("pve|teams=1|season=summer|fast", "pvp|teams=7|season=fall");

        SessionRules rules = SessionRules.FromFeatures(start);
        Assert.True(rules.IsPvP);
        Assert.Equal(SessionRules.MaxTeams, rules.Teams);
        Assert.Equal(Season.Autumn, SessionRules.LockedSeasonFrom(start));
        Assert.Contains("fast", start.Split('|'));
    }
}
