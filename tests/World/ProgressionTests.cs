/*
 * Checks that DungeonCodeLock derives the same code each time for a seed and slot, with all digits
 * distinct, and that its format, correctness, single-digit and guess checks agree with it.
 */
using System.Linq;
using Xunit;
using Zalteno.Core.World.Roots;

namespace Zalteno.Tests;

/// <summary>Progression: a dungeon's code lock.</summary>
public class ProgressionTests
{
    [Fact]
    public void CodeLockDigitsComeFromTheSeedAndSlot()
    {
        string code = DungeonCodeLock.CodeFor(4242, 0);
        Assert.Equal(code, DungeonCodeLock.CodeFor(4242, 0));
        Assert.True(DungeonCodeLock.IsValidFormat(code));
        // Distinct characters equal to CodeLength means no digit repeats.
        Assert.Equal(DungeonCodeLock.CodeLength, code.Distinct().Count());
        Assert.True(DungeonCodeLock.IsCorrect(4242, 0, code));
        Assert.Equal(code[2], DungeonCodeLock.DigitOf(4242, 0, 2));
        // Across slots the codes differ.
        Assert.True(Enumerable.Range(0, 8).Select(slot => DungeonCodeLock.CodeFor(4242, slot)).Distinct().Count() > 1);
        Assert.True(DungeonCodeLock.EvaluateGuess(code, code).Solved);
    }
}
