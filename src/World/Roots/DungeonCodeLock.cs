using System;
using System.Collections.Concurrent;

namespace Zalteno.Core.World.Roots;

// 4-digit panel code per dungeon room, digits labelled with Roman numerals I–IV.
public static partial class DungeonCodeLock
{
    private const int CodeSalt = 0x5A17C0DE;

    public const int CodeLength = 4;

    private static readonly string[] Numerals = { "I", "II", "III", "IV" };

    // Clue memory keyed by world seed + dungeon slot, kept for the life of the process.
    private static readonly ConcurrentDictionary<(int Seed, int Slot), char?[]> Discovered = new();

    /// <summary>
    /// Out-of-range indexes give "?" instead of throwing, unlike DigitOf; RomanOf(2) is "III".
    /// </summary>
    public static string RomanOf(int digitIndex) =>
        digitIndex >= 0 && digitIndex < CodeLength ? Numerals[digitIndex] : "?";

    /// <summary>
    /// The room's code: four different digits, drawn from the world seed and the dungeon slot,
    /// so every machine and every run agrees on it.
    /// </summary>
    public static string CodeFor(int worldSeed, int slot)
    {
        Span<char> digits = stackalloc char[10];
        for (int i = 0; i < 10; i++) digits[i] = (char)('0' + i);
        // A partial Fisher-Yates shuffle: the first four places are the code.
        for (int i = 0; i < CodeLength; i++)
        {
            int pick = i + Gen.WorldSeed.ToRange(Gen.WorldSeed.Hash(worldSeed ^ CodeSalt, slot, i), 10 - i);
            (digits[i], digits[pick]) = (digits[pick], digits[i]);
        }
        return new string(digits[..CodeLength]);
    }

    public static char DigitOf(int worldSeed, int slot, int digitIndex)
    {
        if (digitIndex is < 0 or >= CodeLength) throw new ArgumentOutOfRangeException(nameof(digitIndex));
        return CodeFor(worldSeed, slot)[digitIndex];
    }

    // True iff the full guess matches the room's generated code.
    public static bool IsCorrect(int worldSeed, int slot, string guess) =>
        IsValidFormat(guess) && string.Equals(CodeFor(worldSeed, slot), guess, StringComparison.Ordinal);

    public static bool IsValidFormat(string text)
    {
        // Accepts only the ASCII characters 0-9, so other Unicode digits fail; null or any length
        // other than 4 also fails.
        if (text is null || text.Length != CodeLength) return false;
        foreach (var c in text)
            if (c is < '0' or > '9') return false;
        return true;
    }

    // Per-digit hint for Mastermind-style feedback (Absent / Misplaced / Exact).
    public enum DigitHint { Absent, Misplaced, Exact }

    public readonly record struct GuessResult(string Guess, DigitHint[] Hints, bool Solved);

    public static GuessResult EvaluateGuess(string secret, string guess)
    {
        var hints = new DigitHint[CodeLength];
        // An invalid secret or guess yields all-Absent hints and Solved false; a null guess is
        // reported as an empty string.
        if (!IsValidFormat(secret) || !IsValidFormat(guess))
            return new GuessResult(guess ?? string.Empty, hints, false);

        // Exact matches are taken first and only the unmatched secret digits are counted, so an
        // exact digit is never also reported as misplaced. Secret 1123 with guess 1211 gives
        // Exact, Misplaced, Misplaced, Absent.
        Span<int> secretCounts = stackalloc int[10];
        int exact = 0;
        for (int i = 0; i < CodeLength; i++)
        {
            if (guess[i] == secret[i])
            {
                hints[i] = DigitHint.Exact;
                exact++;
            }
            else
            {
                secretCounts[secret[i] - '0']++;
            }
        }
        for (int i = 0; i < CodeLength; i++)
        {
            if (hints[i] == DigitHint.Exact) continue;
            int d = guess[i] - '0';
            if (secretCounts[d] > 0)
            {
                hints[i] = DigitHint.Misplaced;
                // Each Misplaced uses up one unmatched secret digit, so a repeated guess digit is
                // marked at most as often as it remains.
                secretCounts[d]--;
            }
            else
            {
                hints[i] = DigitHint.Absent;
            }
        }
        return new GuessResult(guess, hints, exact == CodeLength);
    }

    // ---------------------------------------------------------- clue digit memory

    // Remember which digit the paper clue revealed for this room. True when newly learned.
    public static bool RememberClue(int worldSeed, int slot, int digitIndex, char digit)
    {
        // Bad input returns false, the same result as "already known".
        if (digitIndex is < 0 or >= CodeLength || digit is < '0' or > '9') return false;
        var perSlot = Discovered.GetOrAdd((worldSeed, slot), _ => new char?[CodeLength]);
        // Storing a different digit also counts as new; storing the same digit again returns
        // false.
        bool wasNew = perSlot[digitIndex] != digit;
        perSlot[digitIndex] = digit;
        return wasNew;
    }

    public static bool IsClueDiscovered(int worldSeed, int slot, int digitIndex) =>
        digitIndex >= 0 && digitIndex < CodeLength
        && Discovered.TryGetValue((worldSeed, slot), out var perSlot)
        && perSlot[digitIndex] is not null;

    public static char?[] DiscoveredClues(int worldSeed, int slot)
    {
        // A copy is returned so callers cannot change the stored clues; an unknown room gives all
        // nulls.
        var copy = new char?[CodeLength];
        if (Discovered.TryGetValue((worldSeed, slot), out var perSlot))
            Array.Copy(perSlot, copy, CodeLength);
        return copy;
    }

    public static void ForgetClues(int worldSeed, int slot) => Discovered.TryRemove((worldSeed, slot), out _);

    public static void ForgetAllClues() => Discovered.Clear();
}
