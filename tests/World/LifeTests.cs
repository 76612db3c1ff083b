using System.Collections.Generic;
using Godot;
using Xunit;
using Zalteno.Core.World.Life;

namespace Zalteno.Tests;

/// <summary>Wild life: how animals keep apart.</summary>
public class LifeTests
{
    static AnimalRecord Deer(int index, Vector3 at) => new()
    {
        Id = AnimalId.Make(3, -2, index), Species = new AnimalSpecies { Id = "deer", BodyRadius = 0.5f },
        Home = at, Herd = 1, Position = at,
    };

    [Fact]
    public void TwoAnimalsOnOneSpotPartThroughCrowding()
    {
        var spot = new Vector3(12f, 4f, -7f);
        var a = Deer(1, spot);
        var b = Deer(2, spot);
        // The field hands over the animal's whole cell, itself and the dead included.
        var cell = new List<AnimalRecord> { a, b, Deer(3, spot) };
        cell[2].State = AnimalState.Dead;

        Vector3 pushA = Vector3.Zero, pushB = Vector3.Zero;
        Crowding.Accumulate(a, cell, ref pushA);
        Crowding.Accumulate(b, cell, ref pushB);

        Assert.Equal(1f, pushA.Length(), 4);
        Assert.Equal(0f, pushA.Y);
        Assert.Equal(-pushA, pushB);
        a.Position += pushA * 0.1f;
        b.Position += pushB * 0.1f;
        Assert.True(a.Position.DistanceTo(b.Position) > 0.19f);
    }

    [Fact]
    public void AHurtBossAtHomeIsNotPutAwayAsPristine()
    {
        var boss = Deer(4, Vector3.Zero);
        boss.Toughness = AnimalRecord.BossToughness;
        boss.Health = boss.MaxHealth;
        Assert.True(boss.IsPristine);
        // Still above the species' own maximum, but well short of the boss's.
        boss.Health = boss.Species.MaxHealth * 2f;
        Assert.False(boss.IsPristine);
    }
}
