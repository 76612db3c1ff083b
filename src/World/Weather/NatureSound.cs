using Godot;

namespace Zalteno.Core.World.Weather;

public static class NatureSound
{
	/// <summary>
	/// The area beds, in the order of <see cref="BedFiles"/> and <see cref="BedCapDb"/>:
	/// Forest, Grassland, Lake, Wetlands, Riparian, Pond.
	/// </summary>
	public enum Bed { Crickets, Birds, Gulls, Frogs, Insects, Pond }

	/// <summary>
	/// This must equal the enum's size and both bed arrays' lengths.
	/// </summary>
	public const int BedCount = 6;

	/// <summary>The folder holding the owl hoots.</summary>
	public const string OwlFolder = "res://Assets/Audio/Ambience/Nature/Owl";

	/// <summary>The owls' ceiling, in dB.</summary>
	public const float OwlCapDb = -16f;

	/// <summary>Calls in a second - sparse, one owl now and then.</summary>
	public const float OwlCallsPerSecond = 0.08f;

	/// <summary>The gain added on top of a rumble's level, in dB.</summary>
	public const float RumbleCapDb = 6f;

	/// <summary>
	/// BedDb indexes this by (int)Bed, so the order must follow the enum, as must BedCapDb.
	/// </summary>
	public static readonly string[] BedFiles =
	[
		"res://Assets/Audio/Ambience/Nature/crickets_loop.ogg",  // Forest
		"res://Assets/Audio/Ambience/Nature/birds_loop.ogg",    // Grassland
		"res://Assets/Audio/Ambience/Nature/gulls_loop.ogg",    // Lake
		"res://Assets/Audio/Ambience/Nature/frogs_loop.ogg",    // Wetlands
		"res://Assets/Audio/Ambience/Nature/insects_loop.ogg",  // Riparian
		"res://Assets/Audio/Ambience/Nature/pond_loop.ogg",     // Pond
	];

	/// <summary>Per-bed ceilings, in dB.</summary>
	public static readonly float[] BedCapDb =
	[
		-8f, // Forest     - crickets_loop
		-8f, // Grassland  - birds_loop
		-7f, // Lake       - gulls_loop
		-8f, // Wetlands   - frogs_loop
		-9f, // Riparian   - insects_loop
		-6f, // Pond       - pond_loop
	];

	public static readonly string[] RumbleFiles =
	[
		"res://Assets/Audio/Weather/Thunder/rumble_01.ogg",
		"res://Assets/Audio/Weather/Thunder/rumble_02.ogg",
		"res://Assets/Audio/Weather/Thunder/rumble_03.ogg",
		"res://Assets/Audio/Weather/Thunder/rumble_04.ogg",
		"res://Assets/Audio/Weather/Thunder/rumble_05.ogg",
		"res://Assets/Audio/Weather/Thunder/rumble_06.ogg",
	];

	/// <summary>
	/// A bed's volume in dB from its linear level, never above that bed's ceiling.
	/// </summary>
	public static float BedDb(Bed bed, float level) => Volume(level, BedCapDb[(int)bed]);

	/// <summary>An owl's volume, like a bed's but under the owls' own ceiling.</summary>
	public static float OwlDb(float level) => Volume(level, OwlCapDb);

	static float Volume(float level, float capDb)
	{
		// A level of 0.001 is -60 dB below the ceiling. Anything at or below it drops straight to
		// the -80 dB floor.
		if (level <= 0.001f)
		{
			return -80f; // effectively silent, and not log10(0)
		}

		// The linear level is scaled so that 1 lands on the ceiling, and the clamp keeps levels
		// above 1 from going higher. For example, a Forest level of 0.5 gives about -6 + -8 = -14
		// dB.
		return Mathf.Clamp(Mathf.LinearToDb(level) + capDb, -80f, capDb);
	}

	/// <summary>The distance as a fraction of 5 km, `0` being right here and `1` at 5 km or more.</summary>
	static float Far(float distanceMetres) => Mathf.Clamp(distanceMetres / 5000f, 0f, 1f);

	/// <summary>
	/// The volume a rumble plays at, given how far away it is: louder close in, fading
	/// with distance, and quieter again when it sits under a clap.
	/// </summary>
	public static float RumbleDb(float distanceMetres, bool underClap)
	{
		// Rumbles have no ceiling clamp, but the 0.9 maximum bounds them. At 0 m that gives about
		// 5.1 dB, at 5 km about -9.9 dB, and a clap takes off a further 8 dB.
		return Mathf.LinearToDb(
			Mathf.Lerp(0.9f, 0.16f, Far(distanceMetres)) * (underClap ? 0.4f : 1f))
			+ RumbleCapDb;
	}

	/// <summary>
	/// The pitch a rumble plays at: unchanged close in, tuned down to `0.8` by 5 km.
	/// </summary>
	public static float RumblePitch(float distanceMetres)
	{
		// At 2.5 km this gives a pitch of 0.9.
		return Mathf.Lerp(1f, 0.8f, Far(distanceMetres));
	}
}
