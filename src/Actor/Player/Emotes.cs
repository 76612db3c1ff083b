namespace Zalteno.Core.Actor.Player;

/// <summary>
/// The emote catalogue.
/// 0 means none; ids are 1-based into the catalogue order.
/// </summary>
public static class Emotes
{
	public const int None = 0;
	public const int Wave = 1;
	public const int Point = 2;
	public const int Cheer = 3;
	public const int Shrug = 4;
	public const int Salute = 5;

	/// <summary>
	/// This order defines the ids above and must match Lengths entry for entry.
	/// </summary>
	private static readonly string[] Names = { "wave", "point", "cheer", "shrug", "salute" };

	/// <summary>Seconds each emote holds.</summary>
	private static readonly float[] Lengths = { 2.8f, 2.2f, 2.6f, 1.8f, 2.2f };

	public static int Count => Names.Length;
	public static System.Collections.Generic.IReadOnlyList<string> All => Names;

	/// <summary>Resolves a (lowercased) name to its 1-based id, or 0 for none.</summary>
	public static int Parse(string name)
	{
		if (string.IsNullOrWhiteSpace(name)) { return None; }
		// A name outside the catalogue makes IndexOf return -1, and the +1 turns that into None.
		// Case and surrounding spaces are ignored, so " Wave " resolves to 1.
		return System.Array.IndexOf(Names, name.Trim().ToLowerInvariant()) + 1;
	}

	public static string NameOf(int id) => id < 1 || id > Count ? string.Empty : Names[id - 1];
	public static float SecondsOf(int id) => id < 1 || id > Count ? 0f : Lengths[id - 1];
}
