/*
 * Registers one self-test that checks the exact strings DistanceText.Format returns for distances
 * in metres. Each case covers one boundary, and the message names the rule it pins: unit choice,
 * rounding across a unit edge, the decimal, and sign.
 */
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.Bots;
using Zalteno.Core.Client;
using Zalteno.Core.Client.Hud;
using Zalteno.Core.Client.Inventory;
using Zalteno.Core.Debug;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// How a distance is written: whole metres, then kilometres, then mil (ten
/// kilometres), with at most one decimal and never a trailing ".0".
/// </summary>
public static class DistanceTextTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("distances read as m, then km, then mil, with at most one decimal", PicksUnitAndDecimals);
    }

    private static void PicksUnitAndDecimals()
    {
        SelfTest.Assert.Equal("0 m", DistanceText.Format(0d), "zero");
        SelfTest.Assert.Equal("640 m", DistanceText.Format(640.4), "metres are whole");
        // 999.7 m would round to "1000 m", so the expected "1 km" means the unit is picked by the
        // rounded value, not the raw one.
        SelfTest.Assert.Equal("1 km", DistanceText.Format(999.7), "rounds up into km, not 1000 m");
        SelfTest.Assert.Equal("1.5 km", DistanceText.Format(1500d), "one decimal of km");
        SelfTest.Assert.Equal("2 km", DistanceText.Format(2000d), "no trailing .0");
        SelfTest.Assert.Equal("9.8 km", DistanceText.Format(9791d), "under a mil stays km");
        // 9960 m is 9.96 km, which rounds to 10.0 km, so it moves up to mil: 0.996 mil rounds to
        // "1 mil".
        SelfTest.Assert.Equal("1 mil", DistanceText.Format(9960d), "rounds up into mil, not 10 km");
        // 19079 m divided by 10000 gives 1.9079 mil, which rounds to one decimal as "1.9".
        SelfTest.Assert.Equal("1.9 mil", DistanceText.Format(19079d), "a mil is ten kilometres");
        SelfTest.Assert.Equal("12.3 mil", DistanceText.Format(123456d), "long distances stay in mil");
        SelfTest.Assert.Equal("250 m", DistanceText.Format(-250d), "sign ignored");
    }
}
