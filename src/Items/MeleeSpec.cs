using System;

using Godot;

namespace Zalteno.Core.Items;

// How an item behaves as a weapon, taken from the item rather than guessed from the name of the hand holding it - a fencing stick and a back-scratcher are both `stick`. Lives in an item's data as a `melee` block, which opts it into being held when attacking and decides how that swing reads.
public sealed record MeleeSpec {
    /// <summary>
    /// This value serves both Default and the fallback when the data gives no reach.
    /// </summary>
    public const float DefaultReach = 1.35f;

    // The shared defaults - an unremarkable one-handed strike.
    public static readonly MeleeSpec Default = new();

    public MeleeStyle Style { get; init; }
    public float Reach { get; init; } = DefaultReach;
    public float Arc { get; init; } = 1f;
    public float Speed { get; init; } = 1f;
    public float Stamina { get; init; } = 1f;
    public bool TwoHanded { get; init; }
    public bool HeavySound { get; init; }

    // The item's melee block, or null when the item has none and is not meant to be wielded. Values are clamped rather than trusted: a data file is the only place they can come from.
    public static MeleeSpec From(Godot.Collections.Dictionary item) {
        // No melee block, or one that is not a dictionary, means the item is never wielded.
        if (!item.TryGetValue("melee", out Variant value) || value.VariantType != Variant.Type.Dictionary) {
            return null;
        }
        Godot.Collections.Dictionary melee = value.AsGodotDictionary();
        // A missing, empty or unrecognised style becomes MeleeStyle.Default.
        MeleeStyle style = ParseStyle(Str(melee, "style", string.Empty));
        // Unset numbers fall back to Default's values before clamping. Only the two flags fall
        // back by style: spear and heavy default to two hands, club and heavy to the heavy sound.
        return new MeleeSpec {
            Style = style,
            Reach = Mathf.Clamp(Flt(melee, "reach", DefaultReach), 0.75f, 3.2f),
            Arc = Mathf.Clamp(Flt(melee, "arc", 1f), 0.45f, 1.6f),
            Speed = Mathf.Clamp(Flt(melee, "speed", 1f), 0.45f, 1.8f),
            Stamina = Mathf.Clamp(Flt(melee, "stamina", 1f), 0.4f, 2.5f),
            TwoHanded = Bool(melee, "two_handed", style is MeleeStyle.Spear or MeleeStyle.Heavy),
            HeavySound = Bool(melee, "heavy_sound", style is MeleeStyle.Club or MeleeStyle.Heavy),
        };
    }

    private static MeleeStyle ParseStyle(string raw) {
        // Underscores are dropped first so shield_bash and FacePunch can be written the way the item data already reads.
        return Enum.TryParse(raw.Replace("_", string.Empty), ignoreCase: true, out MeleeStyle parsed) ? parsed : MeleeStyle.Default;
    }

    /// <summary>
    /// An empty string counts as absent and gets the fallback.
    /// </summary>
    private static string Str(Godot.Collections.Dictionary data, string key, string fallback) =>
        data.TryGetValue(key, out Variant value) && value.AsString().Length > 0 ? value.AsString() : fallback;

    private static float Flt(Godot.Collections.Dictionary data, string key, float fallback) =>
        data.TryGetValue(key, out Variant value) ? (float)value.AsDouble() : fallback;

    private static bool Bool(Godot.Collections.Dictionary data, string key, bool fallback) =>
        data.TryGetValue(key, out Variant value) ? value.AsBool() : fallback;
}
