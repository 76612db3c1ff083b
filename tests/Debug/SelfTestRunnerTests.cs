using System.Linq;
using Xunit;
using Zalteno.Core.Debug;

namespace Zalteno.Tests;

/// <summary>
/// The in-engine self-test's assertions, which every suite rests on: they fail where a value is
/// wrong, including a NaN that a plain range check would let through.
/// </summary>
public class SelfTestRunnerTests
{
    [Fact]
    public void AssertionsRejectWrongValuesAndNaN()
    {
        SelfTest.Assert.Near(1f, 1.05f, 0.1f, "within the tolerance");
        SelfTest.Assert.InRange(1f, 0f, 1f, "the top end is inside");

        var wrong = Assert.Throws<SelfTest.AssertionException>(() => SelfTest.Assert.Equal(3, 4, "count"));
        Assert.Equal("count: expected 3, got 4", wrong.Message);
        Assert.Throws<SelfTest.AssertionException>(() => SelfTest.Assert.Near(1f, float.NaN, 10f, "nan"));
        Assert.Throws<SelfTest.AssertionException>(() => SelfTest.Assert.InRange(float.NaN, 0f, 1f, "nan"));
        Assert.Throws<SelfTest.AssertionException>(() => SelfTest.Assert.Finite(float.PositiveInfinity, "inf"));
    }

    [Fact]
    public void HudIconTemperatureCaseSaturatesDeepColdToTheColdInk()
    {
        var suite = new SelfTest.Suite("hudicons");
        Zalteno.Core.Debug.Tests.HudIconTests.Register(suite);
        var temperature = suite.Cases.Single(c => c.Name == "the Link reads cold, mild and hot air apart");
        temperature.Body();
    }
}
