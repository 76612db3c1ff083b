using Zalteno.Core.Items;

namespace Zalteno.Core.Bots;

/// <summary>The weapon a bot draws for the current situation, with its engagement band and pacing.</summary>
public readonly record struct BotWeaponChoice(
    int SlotIndex,
    ItemStack Stack,
    bool IsFirearm,
    bool NeedsReload,
    float EffectiveRange,
    float IdealMinRange,
    float IdealMaxRange,
    float FireInterval,
    float BaseDamage);
