/*
 * Models a cause of death as a kind plus optional detail text and turns it into two strings: an
 * uppercase tagline for the death screen and a short phrase for the chronicle. Static properties
 * and factories build the values. FromCreature and FromBloodLoss trim the name they are given,
 * falling back to "Creature" and to null respectively when it is blank. GetTagline and
 * GetDescription each switch on the kind, and for creature kills both hand the detail to helpers
 * that match known creature names by substring before using generic wording. Kinds without their
 * own arm fall to the default arm.
 */
using System;

namespace Zalteno.Core.Combat;

/// <summary>
/// Describes how a creature or the player died, narrowing the player's
/// cause-of-death down to something readable across UI, chronicle and death screen.
/// </summary>
public readonly record struct DeathCause(DeathCauseKind Kind, string? Detail = null)
{
    /// <summary>
    /// Unknown carries no detail, so GetDescription's default arm returns "The Fog" for it.
    /// </summary>
    public static DeathCause Unknown => new(DeathCauseKind.Unknown);
    /// <summary>
    /// FallingTree, Explosion and Vehicle set a detail string, but both text methods return fixed
    /// text for these kinds, so that detail shows only through the Detail property.
    /// </summary>
    public static DeathCause FallingTree => new(DeathCauseKind.FallingTree, "Falling Tree");
    public static DeathCause Drowning => new(DeathCauseKind.Drowning);
    public static DeathCause Starvation => new(DeathCauseKind.Starvation);
    public static DeathCause Dehydration => new(DeathCauseKind.Dehydration);
    public static DeathCause Fire => new(DeathCauseKind.Fire);
    public static DeathCause Burn => new(DeathCauseKind.Burn);
    public static DeathCause ExtremeHeat => new(DeathCauseKind.ExtremeHeat);
    public static DeathCause Hypothermia => new(DeathCauseKind.Hypothermia);
    public static DeathCause Suicide => new(DeathCauseKind.Suicide);
    public static DeathCause Explosion => new(DeathCauseKind.Explosion, "Explosion");
    public static DeathCause Vehicle => new(DeathCauseKind.Vehicle, "Vehicle");

    /// <summary>
    /// Killed by a named creature. <paramref name="name"/> is the creature's
    /// display name (e.g. "Zombie").
    /// </summary>
    public static DeathCause FromCreature(string name) =>
        new(DeathCauseKind.Creature, string.IsNullOrWhiteSpace(name) ? "Creature" : name.Trim());

    /// <summary>
    /// Bled out after taking untended wounds. <paramref name="attacker"/> is the
    /// display name of the creature that caused the wounds, if known —
    /// drives the wound-flavored tagline ("BLED OUT FROM ZOMBIE WOUNDS").
    /// </summary>
    public static DeathCause FromBloodLoss(string? attacker = null) =>
        new(
            DeathCauseKind.BloodLoss,
            string.IsNullOrWhiteSpace(attacker) ? null : attacker.Trim()
        );

    /// <summary>
    /// One-liner shown in the death screen header (e.g. "SLAIN BY A ZOMBIE").
    /// </summary>
    public string GetTagline() =>
        Kind switch
        {
            DeathCauseKind.Creature => CreatureTagline(Detail),
            DeathCauseKind.FallingTree => "CRUSHED BY A FALLING TREE // PROTOCOL SEVERED",
            DeathCauseKind.Drowning => "DROWNED IN THE DEPTHS // PROTOCOL SEVERED",
            DeathCauseKind.BloodLoss => string.IsNullOrWhiteSpace(Detail)
                ? "SUCCUMBED TO BLOOD LOSS // PROTOCOL SEVERED"
                : $"BLED OUT FROM {Detail.ToUpperInvariant()} WOUNDS // PROTOCOL SEVERED",
            DeathCauseKind.Starvation => "STARVED IN THE WASTES // PROTOCOL SEVERED",
            DeathCauseKind.Dehydration => "PERISHED FROM THIRST // PROTOCOL SEVERED",
            DeathCauseKind.Fire => "CONSUMED BY THE FLAMES // PROTOCOL SEVERED",
            DeathCauseKind.Burn => "SUCCUMBED TO SEVERE BURNS // PROTOCOL SEVERED",
            DeathCauseKind.ExtremeHeat => "PERISHED FROM EXTREME HEAT // PROTOCOL SEVERED",
            DeathCauseKind.Hypothermia => "FROZE IN THE BITTER COLD // PROTOCOL SEVERED",
            DeathCauseKind.Suicide => "MANUALLY TERMINATED // PROTOCOL SEVERED",
            DeathCauseKind.Explosion => "CAUGHT IN THE BLAST // PROTOCOL SEVERED",
            DeathCauseKind.Vehicle => "CRUSHED BY A VEHICLE // PROTOCOL SEVERED",
            _ => "THE FOG HAS CLAIMED ANOTHER SOUL // PROTOCOL SEVERED",
        };

    /// <summary>
    /// Short human-readable phrase for the Chronicle (e.g. "Slain by Zombie").
    /// </summary>
    public string GetDescription() =>
        Kind switch
        {
            DeathCauseKind.Creature => CreatureDescription(Detail),
            DeathCauseKind.FallingTree => "Crushed by Falling Tree",
            DeathCauseKind.Drowning => "Drowning",
            DeathCauseKind.BloodLoss => string.IsNullOrWhiteSpace(Detail)
                ? "Blood Loss"
                : $"Blood Loss ({Detail})",
            DeathCauseKind.Starvation => "Starvation",
            DeathCauseKind.Dehydration => "Dehydration",
            DeathCauseKind.Fire => "Fire",
            DeathCauseKind.Burn => "Burn Injuries",
            DeathCauseKind.ExtremeHeat => "Heatstroke (Extreme Heat)",
            DeathCauseKind.Hypothermia => "Hypothermia (Freezing)",
            DeathCauseKind.Suicide => "Self-inflicted",
            DeathCauseKind.Explosion => "Caught in an Explosion",
            DeathCauseKind.Vehicle => "Hit by a Vehicle",
            _ => string.IsNullOrWhiteSpace(Detail) ? "The Fog" : Detail!,
        };

    private static string CreatureTagline(string? name)
    {
        // A blank name reaches this check only when a value is built with the constructor
        // directly, since FromCreature substitutes "Creature" and would yield "KILLED BY A
        // CREATURE".
        if (string.IsNullOrWhiteSpace(name))
            return "SLAIN IN THE WILDERNESS // PROTOCOL SEVERED";

        // Matching ignores case, works by substring and follows the order below, so "Zombie Wolf"
        // hits the zombie line first and "Bullfrog" counts as a bull.
        string lower = name.ToLowerInvariant();
        if (lower.Contains("zombie"))
            return "SLAIN BY A ZOMBIE // PROTOCOL SEVERED";
        if (lower.Contains("wolf"))
            return "MAULED BY A WOLF // PROTOCOL SEVERED";
        if (lower.Contains("bear"))
            return "MAULED BY A BEAR // PROTOCOL SEVERED";
        if (lower.Contains("bull"))
            return "GORED BY A BULL // PROTOCOL SEVERED";

        // Any name not matched above, for example "Owl", falls through to here and becomes "KILLED
        // BY AN OWL // PROTOCOL SEVERED".
        return $"KILLED BY {WithArticle(name)} // PROTOCOL SEVERED";
    }

    /// <summary>
    /// Uses the same blank check and substring order as CreatureTagline, so the tagline and the
    /// chronicle phrase always agree on which creature matched.
    /// </summary>
    private static string CreatureDescription(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "Creature Attack";

        string lower = name.ToLowerInvariant();
        if (lower.Contains("zombie"))
            return "Slain by Zombie";
        if (lower.Contains("wolf"))
            return "Mauled by Wolf";
        if (lower.Contains("bear"))
            return "Mauled by Bear";
        if (lower.Contains("bull"))
            return "Gored by Bull";

        // The name is used as stored, with no case change, unlike the uppercased tagline.
        return $"Killed by {name}";
    }

    private static string WithArticle(string name)
    {
        // Reading name[0] is valid here because CreatureTagline returns early for blank names.
        // Only the first letter is checked, so "Owl" gives "AN OWL" and "Hyena" gives "A HYENA".
        char first = char.ToLowerInvariant(name[0]);
        bool vowel = first is 'a' or 'e' or 'i' or 'o' or 'u';
        return vowel ? $"AN {name.ToUpperInvariant()}" : $"A {name.ToUpperInvariant()}";
    }
}
