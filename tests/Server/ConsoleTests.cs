using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;
using Zalteno.Core.Server;
using Zalteno.Core.World.Sky;

namespace Zalteno.Tests;

public class ConsoleTests
{
    // The console's routing of typed commands: what a client answers itself and what goes to the host.
    [Fact]
    public void TypedCommandsRouteBetweenClientAndHost()
    {
        Assert.True(ConsoleCommands.RunsOnClient("/help"));
        Assert.True(ConsoleCommands.RunsOnClient("fall"));
        Assert.False(ConsoleCommands.RunsOnClient("/fall mobs 50"));
        Assert.False(ConsoleCommands.RunsOnClient("kick bob"));
        Assert.True(ConsoleCommands.RunsOnClient("vehicle board"));
        Assert.False(ConsoleCommands.RunsOnClient("vehicle spawn"));
    }

    // Tab completion extends a partial command only as far as every candidate agrees.
    [Fact]
    public void TabCompletionExtendsAsFarAsTheCandidatesAgree()
    {
        Assert.Equal("team", ConsoleCommands.LongestCommonPrefix(new[] { "team", "teams" }));
        Assert.Equal("te", ConsoleCommands.LongestCommonPrefix(new[] { "teleport", "TEAM" }));
        Assert.Equal(string.Empty, ConsoleCommands.LongestCommonPrefix(new[] { "say", "kick" }));
    }

    // `time` completes only times of day its parser reads, on their own or after "set".
    [Fact]
    public void TimeCompletesOnlyWhatItsHandlerReads()
    {
        MethodInfo complete = typeof(ConsoleCommands).GetMethod("CompleteTime", BindingFlags.NonPublic | BindingFlags.Static);
        string[] Complete(string[] args, int index, string prefix)
            => ((IEnumerable<string>)complete.Invoke(null, [args, index, prefix])).ToArray();

        Assert.Equal(["dawn", "day", "dusk"], Complete([], 0, "d"));
        Assert.Contains("set", Complete([], 0, ""));
        foreach (string word in Complete([], 0, "").Where(w => w != "set"))
            Assert.True(TimeManager.TryParseTime(word, out _, out _), word);
        foreach (string word in Complete(["set"], 1, ""))
            Assert.True(TimeManager.TryParseTime("set " + word, out _, out _), word);
    }
}
