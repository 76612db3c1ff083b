using System.Collections.Generic;

namespace Zalteno.Core.World.Gen.Civil;

/// <summary>
/// Swedish-sounding settlement names from a root + ending table: cities get a terminal
/// (-stad, -borg, -koeping, -hamn, -vik, -sund), homesteads a croft-style ending, villages and
/// towns the others (-by, -torp, -naes, -hult, -ryd, -aas, -tuna, -boda, -sele, -mark, -fors,
/// -dal). Deterministic in (seed, id, kind) and unique within the world.
/// </summary>
public static class SettlementNames
{
	/// <summary>Swedish place-name roots — the syllable that sounds right before the
	/// terminals. Drawn deterministically per (seed, id), so names stay reproducible.</summary>
	private static readonly string[] Roots =
	[
		"Ask", "Bjoerk", "Ek", "Hag", "Lind", "Mos", "Ny", "Oest",
		"Sand", "Sten", "Val", "Ved", "Berg", "Holm", "Kaerr", "Lund",
		"Rud", "Sjoe", "Tall", "Ul", "Gran", "Hed", "Myr", "Norr",
		"Soeder", "Vaester", "Alm", "Froe", "Grim", "Hjort", "Karl", "Lin",
		"Mal", "Nor", "Raa", "Sval", "Tor", "Varg", "Oer", "Sol",
		"Kvarn", "Ljung", "Ros", "Skog", "Vit", "Svart", "Roe", "Gull",
	];

	/// <summary>City terminals: fewer than villages' — cities are allowed to sound grander.</summary>
	private static readonly string[] CityEndings = ["stad", "borg", "koeping", "hamn", "vik", "sund"];

	/// <summary>Homestead endings: the croft, the cottage, the farm, the holding.</summary>
	private static readonly string[] HomesteadEndings = ["torpet", "stugan", "gaarden", "hemmanet"];

	/// <summary>A village or town's terminal.</summary>
	private static readonly string[] VillageEndings =
	[
		"by", "torp", "naes", "hult", "ryd", "aas", "tuna", "boda",
		"sele", "mark", "fors", "dal",
	];

	/// <summary>
	/// Draws a name for a settlement of the given kind, unique within the world, retrying a bounded
	/// number of times from salted hashes of (seed, <paramref name="id"/>). Falls back to
	/// root + first ending + id — still deterministic, even though every draw collided.
	/// </summary>
	/// <param name="seed">World seed.</param>
	/// <param name="id">Settlement id, used as entropy and in the fallback name.</param>
	/// <param name="kind">Which ending table to draw from (city, homestead or village).</param>
	/// <param name="taken">Names already used in this world; the returned name is added to it.</param>
	/// <returns>The chosen name, e.g. "Valtorp".</returns>
	public static string Pick(int seed, int id, SettlementKind kind, HashSet<string> taken)
	{
		// Cities, homesteads and everything else each draw from their own endings.
		var endings = SettlementKinds.IsCity(kind) ? CityEndings :
			kind == SettlementKind.Homestead ? HomesteadEndings : VillageEndings;
		// Up to 32 salted draws. The first name not yet in taken wins, and the same seed, id and
		// taken set always give the same name.
		for (int salt = 0; salt < 32; salt++)
		{
			// Root and ending use separate hash lanes (last argument 0 and 1), so they vary
			// independently.
			string name = Roots[WorldSeed.ToRange(WorldSeed.Hash(seed, id, salt, 0), Roots.Length)]
				+ endings[WorldSeed.ToRange(WorldSeed.Hash(seed, id, salt, 1), endings.Length)];
			// HashSet.Add returns false on a collision, so claiming and checking the name happen
			// in one step.
			if (taken.Add(name)) return name;
		}
		// The id suffix makes the fallback differ per settlement. With a negative id the modulo
		// would give a negative index.
		string fallback = $"{Roots[id % Roots.Length]}{endings[0]} {id}";
		// Recorded so that later picks see it as taken.
		taken.Add(fallback);
		return fallback;
	}
}
