using Xunit;
using Zalteno.Core.Stats;

namespace Zalteno.Tests;

public class ExertionTests
{
    // Full pace above the tired line, easing to half pace at empty stamina.
    [Fact]
    public void PaceEasesToHalfAsStaminaRunsOut()
    {
        Assert.Equal(1f, Exertion.Pace(1f));
        Assert.Equal(1f, Exertion.Pace(Exertion.TiredBelow));
        Assert.Equal(0.75f, Exertion.Pace(0.15f), 3);
        Assert.Equal(Exertion.EmptyPace, Exertion.Pace(-1f));
    }
}
