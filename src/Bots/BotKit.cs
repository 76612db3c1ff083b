using Godot;

namespace Zalteno.Core.Bots;

/// <summary>Display name paired with a body type.</summary>
public readonly record struct BotNameEntry(string Name, App.BodyType Body);

/// <summary>One item stack in a bot's kit, with its count and loaded amount.</summary>
public readonly record struct BotKitItem(string Id, int Count, int Loaded);

/// <summary>A bot's loadout: worn items, the held item and carried stacks.</summary>
public sealed record BotKit(string Id, string Description, string[] Worn, string Held, BotKitItem[] Items);
