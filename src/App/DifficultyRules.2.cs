using Godot;

namespace Zalteno.Core.App;

/// <summary>
/// What the active difficulty changes, as one boolean read by the systems rather
/// than a switch in each.
///
/// <para>
/// Survival adds the needs model; Easy leaves it out.
/// </para>
/// </summary>
public static class DifficultyRules
{
    /// <summary>
    /// Until Use is called, the rules are Easy, with no needs.
    /// </summary>
    public static Difficulty Active { get; private set; } = Difficulty.Easy;

    /// <summary>Whether hunger, thirst, fatigue, bleeding and pain run at all.</summary>
    public static bool ModelsNeeds => Active == Difficulty.Survival;

    public static void Use(Difficulty difficulty)
    {
        // Using the active difficulty again prints nothing.
        if (Active == difficulty) return;
        Active = difficulty;
        GD.Print("[rules] difficulty: " + Name(difficulty));
    }

    /// <summary>
    /// Case-insensitive, so <c>--difficulty=survival</c> and a settings file that
    /// says "Survival" mean the same thing. Anything unrecognised is Easy.
    /// </summary>
    public static Difficulty Parse(string text)
    {
        // Throws on null text. "HARD " and "1" also mean Survival.
        var t = text.Trim().ToLowerInvariant();
        return t == "survival" || t == "hard" || t == "1" ? Difficulty.Survival : Difficulty.Easy;
    }

    /// <summary>The settings file stores the enum as a number, so an out of range value reads as Easy.</summary>
    public static Difficulty FromInt(int value) => value == 1 ? Difficulty.Survival : Difficulty.Easy;

    public static string Name(Difficulty difficulty) => difficulty == Difficulty.Survival ? "Survival" : "Easy";

    public static string Describe(Difficulty difficulty)
        => difficulty == Difficulty.Survival
            ? "Hunger, thirst, bleeding and pain. Food and water are a clock."
            : "Health, stamina and sanity only. Eat when you are hurt, not when you are hungry.";
}
