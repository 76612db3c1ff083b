using Godot;

namespace Zalteno.Core.App;

/// <summary>
/// Where everything the game saves lives, all of it under user://, never res://.
///
/// <code>
/// user://saves/
///   settings.cfg, controls.cfg, favourite_servers.json
///   worlds/{preset}-{seed}/           world.json, meta.json and the rest of a world
///   players/player-{id}/player.json
///   players/player-{id}/characters/character-{id}/
///     character.json, inventory.json, skills.json, stats.json, journal.json
///     worlds/{preset}-{seed}/         fog.bin, sightings.json, vehicles.json
/// user://cache/map/{preset}-{seed}/   map tiles, rebuilt when missing
/// </code>
/// </summary>
public static class UserPaths
{
    /// <summary>The root of every save.</summary>
    public static string Base => "user://saves";

    /// <summary>The settings file (a ConfigFile).</summary>
    public static string Settings => Base + "/settings.cfg";

    /// <summary>The key and pad bindings (a ConfigFile).</summary>
    public static string Controls => Base + "/controls.cfg";

    /// <summary>The servers the player starred.</summary>
    public static string FavouriteServersFile => Base + "/favourite_servers.json";

    /// <summary>One folder a world.</summary>
    public static string Worlds => Base + "/worlds";

    /// <summary>One folder a player account on this machine.</summary>
    public static string Players => Base + "/players";

    /// <summary>A world's folder, named {preset}-{seed}.</summary>
    public static string World(string presetId, int seed) => $"{Worlds}/{presetId}-{seed}";

    /// <summary>A world's main save.</summary>
    public static string WorldFile(string presetId, int seed) => World(presetId, seed) + "/world.json";

    /// <summary>A world's record for the world list.</summary>
    public static string WorldMetaFile(string presetId, int seed) => World(presetId, seed) + "/meta.json";

    /// <summary>The rendered map tiles of a world; a cache, so kept apart from the saves.</summary>
    public static string MapCache(string presetId, int seed) => $"user://cache/map/{presetId}-{seed}";

    /// <summary>A player account's folder.</summary>
    private static string Player(string playerId) => $"{Players}/player-{playerId}";

    /// <summary>A player account's own file.</summary>
    public static string PlayerFile(string playerId) => Player(playerId) + "/player.json";

    /// <summary>The folder holding a player's characters.</summary>
    public static string Characters(string playerId) => Player(playerId) + "/characters";

    /// <summary>One character's folder.</summary>
    public static string Character(string playerId, string characterId)
        => $"{Characters(playerId)}/character-{characterId}";

    public static string CharacterFile(string playerId, string characterId)
        => Character(playerId, characterId) + "/character.json";

    public static string InventoryFile(string playerId, string characterId)
        => Character(playerId, characterId) + "/inventory.json";

    public static string SkillsFile(string playerId, string characterId)
        => Character(playerId, characterId) + "/skills.json";

    public static string StatsFile(string playerId, string characterId)
        => Character(playerId, characterId) + "/stats.json";

    public static string JournalFile(string playerId, string characterId)
        => Character(playerId, characterId) + "/journal.json";

    /// <summary>What a character knows of one world lives in its own folder under the character.</summary>
    private static string CharacterWorld(string playerId, string characterId, string presetId, int seed)
        => $"{Character(playerId, characterId)}/worlds/{presetId}-{seed}";

    /// <summary>The map fog a character has cleared in a world.</summary>
    public static string FogFile(string playerId, string characterId, string presetId, int seed)
        => CharacterWorld(playerId, characterId, presetId, seed) + "/fog.bin";

    /// <summary>The monoliths a character has seen in a world.</summary>
    public static string SightingsFile(string playerId, string characterId, string presetId, int seed)
        => CharacterWorld(playerId, characterId, presetId, seed) + "/sightings.json";

    /// <summary>The vehicles a character has seen in a world.</summary>
    public static string VehicleSightingsFile(string playerId, string characterId, string presetId, int seed)
        => CharacterWorld(playerId, characterId, presetId, seed) + "/vehicles.json";

    /// <summary>Makes a directory and its parents. False (logged) when it cannot be made.</summary>
    public static bool Ensure(string directory)
    {
        if (DirAccess.DirExistsAbsolute(directory))
        {
            return true;
        }
        Error error = DirAccess.MakeDirRecursiveAbsolute(directory);
        if (error != Error.Ok)
        {
            GD.PrintErr($"UserPaths: cannot create {directory}: {error}");
            return false;
        }
        return true;
    }

    /// <summary>Makes the directory a file goes in.</summary>
    public static bool EnsureFor(string file) => Ensure(file.GetBaseDir());

    /// <summary>
    /// Deletes a directory and everything in it. True when it is gone, including when it never
    /// existed; false (logged) when something in it could not be removed.
    /// </summary>
    public static bool RemoveTree(string directory)
    {
        if (!DirAccess.DirExistsAbsolute(directory))
        {
            return true;
        }
        bool ok = true;
        foreach (string sub in DirAccess.GetDirectoriesAt(directory))
        {
            ok &= RemoveTree(directory + "/" + sub);
        }
        foreach (string file in DirAccess.GetFilesAt(directory))
        {
            ok &= DirAccess.RemoveAbsolute(directory + "/" + file) == Error.Ok;
        }
        ok &= DirAccess.RemoveAbsolute(directory) == Error.Ok;
        if (!ok)
        {
            GD.PrintErr($"UserPaths: could not remove all of {directory}");
        }
        return ok;
    }
}
