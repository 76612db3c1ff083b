using Xunit;
using Zalteno.Core.Server;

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
}
