/*
 * Checks DepositKind.Fits against each limit in turn: the ring range, the biome set, the maximum
 * height and the minimum slope. A continent name passed as an extra argument raises the lowest
 * ring allowed.
 */
using System.Collections.Generic;
using Xunit;
using Zalteno.Core.World.Deposits;
using static Zalteno.Core.World.Gen.BiomeTable;
using static Zalteno.Core.World.Gen.Frontier;

namespace Zalteno.Tests;

/// <summary>Resource deposits: where a kind may sit.</summary>
public class DepositTests
{
    [Fact]
    public void DepositFitsOnlyItsRingsBiomesAndGround()
    {
        // Iron takes rings from NearIsles to FarIsles, or only FarIsles on a continent, in Rock or
        // Tundra, at heights up to 80 and slopes from 10.
        var iron = new DepositKind
        {
            Id = "iron", Name = "Iron", Item = "iron_ore",
            MinRing = Ring.NearIsles, ContinentMinRing = Ring.FarIsles, MaxRing = Ring.FarIsles,
            Biomes = new HashSet<Biome> { Biome.Rock, Biome.Tundra },
            MaxHeight = 80f, MinSlope = 10f,
        };
        // Each false case below changes one argument from this passing baseline of NearIsles,
        // Rock, 40 and 20.
        Assert.True(iron.Fits(Ring.NearIsles, Biome.Rock, 40f, 20f));
        Assert.False(iron.Fits(Ring.StartIsland, Biome.Rock, 40f, 20f), "below its ring");
        Assert.False(iron.Fits(Ring.OuterReaches, Biome.Rock, 40f, 20f), "past its ring");
        Assert.False(iron.Fits(Ring.NearIsles, Biome.Desert, 40f, 20f), "not its biome");
        Assert.False(iron.Fits(Ring.NearIsles, Biome.Rock, 90f, 20f), "too high");
        Assert.False(iron.Fits(Ring.NearIsles, Biome.Rock, 40f, 5f), "too flat");
        // On a named continent the continent's lowest ring applies.
        Assert.False(iron.Fits(Ring.NearIsles, Biome.Rock, 40f, 20f, "Vishang"));
        Assert.True(iron.Fits(Ring.FarIsles, Biome.Rock, 40f, 20f, "Vishang"));
    }
}
