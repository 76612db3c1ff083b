using Godot;

namespace Zalteno.Core.App;

/// Host difficulty. Defaults to Easy.
public static class DifficultyRules
{
    public static Difficulty Active { get; private set; }

    /// Hunger and thirst are modeled at every difficulty.
    public static bool ModelsNeeds => true;

    /// A needs-only mode would be a Peaceful preset instead.
    public static bool ModelsBleedingAndPain => true;

    /// Survival applies bleeding and pain at full strength; Easy halves them
    /// rather than removing them.
    public static float BleedingAndPainScale => Active == Difficulty.Survival ? 1.0f : 0.5f;

    public static void Use(Difficulty difficulty)
    {
        // Setting the active difficulty again is a no-op and logs nothing.
        if (Active == difficulty)
            return;
        Active = difficulty;
        GD.Print("[rules] difficulty: " + Name(difficulty));
    }

    /// <summary>
    /// Case and surrounding whitespace are ignored. Anything unrecognised, including an empty
    /// string, becomes Easy.
    /// </summary>
    public static Difficulty Parse(string text) => text.Trim().ToLowerInvariant() switch
    {
        "survival" or "hard" or "1" => Difficulty.Survival,
        _ => Difficulty.Easy
    };

    /// <summary>
    /// Only 1 means Survival, matching "1" in Parse. Every other number is Easy.
    /// </summary>
    public static Difficulty FromInt(int value) =>
        value == 1 ? Difficulty.Survival : Difficulty.Easy;

    public static string Name(Difficulty difficulty) => difficulty switch
    {
        Difficulty.Survival => "Survival",
        _ => "Easy"
    };

    public static string Describe(Difficulty difficulty) => difficulty switch
    {
        Difficulty.Survival =>
            "Hunger, thirst, comfort, bleeding and pain are all modeled and can kill you.",
        _ => "Comfort, slow-draining hunger and thirst. Milder bleeding and pain."
    };
}
