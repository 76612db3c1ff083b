using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Godot.Collections;
using Zalteno.Core.Actor;

namespace Zalteno.Core.App;

/// <summary>
/// The characters a player owns, and which one is selected: a shared tree, keyed
/// by the player identity (see <see cref="PlayerAccount"/>). Lives under the user
/// data dir, so a patch never touches it.
///
/// <para>
/// Each character has its own folder, named for its profile id, holding its own
/// <c>character.json</c>. The listing is read from those folders, so deleting a
/// character's folder cannot strand a pointer.
/// </para>
/// </summary>
public static class CharacterStore
{
    /// <summary>Where characters used to live, in one shared file. Read once, on first use.</summary>
    private const string LegacyPath = "user://characters.json";

    private static List<CharacterProfile> _cache;

    /// <summary>
    /// Loaded once on first read; after that only Create and Delete change the list, and never by
    /// reading from disk again.
    /// </summary>
    public static IReadOnlyList<CharacterProfile> All => _cache ??= Load();

    /// <summary>Fires whenever the selected character changes, with the new selection (null for none).</summary>
    public static event Action<CharacterProfile> SelectedChanged;

    /// <summary>The owner whose characters this is. See <see cref="PlayerAccount"/>.</summary>
    public static PlayerAccount Player => PlayerAccount.Current;

    /// <summary>Makes a character, saves it and selects it.</summary>
    public static CharacterProfile Create(string name, BodyType body, Appearance look = null)
    {
        var profile = new CharacterProfile
        {
            Id = UnusedId(),
            Name = CharacterProfile.SanitiseName(name),
            Body = body,
            Look = (look ?? Appearance.Default(body)).Sanitised()
        };
        ((List<CharacterProfile>)All).Add(profile);
        // The profile stays in the list even if Save fails, so it lasts only for this session.
        Save(profile);
        // Create stores SelectedCharacterId and raises the event, so Selected resolves to the
        // new character.
        Select(profile);
        return profile;
    }

    public static bool Delete(string id)
    {
        // Folders are removed only when a profile with that id was in the list.
        if (((List<CharacterProfile>)All).RemoveAll(c => c.Id == id) == 0) return false;
        // Its saves go with it.
        UserPaths.RemoveTree(UserPaths.Character(Player.Id, id));
        // Sends the new selection, which is null when none are left and the first character when
        // the deleted one was selected.
        SelectedChanged?.Invoke(Selected);
        return true;
    }

    public static CharacterProfile Find(string id)
        => All.FirstOrDefault(c => c.Id == id);

    /// <summary>The selected character, or the first one, or null when there are none.</summary>
    public static CharacterProfile Selected
    {
        get
        {
            // The stored id may point at a deleted character; falling back to the first keeps a
            // selection while any exist.
            var current = Find(Player.SelectedCharacterId) ?? (All.Count > 0 ? All[0] : null);
            return current;
        }
    }

    public static void Select(CharacterProfile profile)
    {
        // Throws when profile is null; nothing here clears the selection.
        Player.SelectedCharacterId = profile.Id;
        Player.Save();
        SelectedChanged?.Invoke(profile);
    }

    /// <summary>
    /// Writes one character's own file, so the others are not rewritten behind it.
    /// Returns false on failure; the character lives on in the session regardless.
    /// </summary>
    public static bool Save(CharacterProfile profile)
    {
        var path = UserPaths.CharacterFile(Player.Id, profile.Id);
        if (!UserPaths.EnsureFor(path)) return false;

        // Write mode truncates, so a shorter profile leaves no tail from the old file.
        using var io = FileAccess.Open(path, FileAccess.ModeFlags.Write);
        if (io == null)
        {
            GD.PrintErr($"CharacterStore: cannot write {path}: {FileAccess.GetOpenError()}");
            return false;
        }
        io.StoreString(Json.Stringify(profile.ToDictionary(), "  "));
        return true;
    }

    /// <summary>
    /// An id nothing on disk already answers to. GUIDs essentially never collide,
    /// but "essentially" is asked of a name that ends up a folder, and handing two
    /// characters one folder is a deletion waiting for a good reason.
    /// </summary>
    private static string UnusedId()
    {
        string id;
        // Loops until the folder does not exist yet, which is checked under this player's id.
        do id = PlayerAccount.NewId();
        while (DirAccess.DirExistsAbsolute(UserPaths.Character(Player.Id, id)));
        return id;
    }

    /// <summary>
    /// The index is the folders, not a list: a [<c>character-</c>] folder is a
    /// character's, and a character is whatever its own file says it is. Doing it
    /// this way means deleting a character's folder cannot strand a pointer, and
    /// a byte lost out of one index cannot cost any character its save.
    /// </summary>
    private static List<CharacterProfile> Load()
    {
        ImportLegacy();

        var found = new List<CharacterProfile>();
        var root = UserPaths.Characters(Player.Id);
        // No folder just means no characters; nothing is created by reading.
        if (!DirAccess.DirExistsAbsolute(root)) return found;

        using var dir = DirAccess.Open(root);
        if (dir == null) return found;

        foreach (var name in dir.GetDirectories())
        {
            // Ordinal, so only an exact lower-case prefix counts as a character folder.
            if (!name.StartsWith("character-", StringComparison.Ordinal)) continue;
            var folder = $"{root}/{name}";
            if (!FileAccess.FileExists(folder + "/character.json")) continue;

            var parsed = Json.ParseString(FileAccess.GetFileAsString(folder + "/character.json"));
            if (parsed.VariantType != Variant.Type.Dictionary)
            {
                GD.PrintErr($"CharacterStore: {folder}/character.json is not a character; ignoring it.");
                continue;
            }

            var profile = CharacterProfile.FromDictionary(parsed.AsGodotDictionary());
            // A character is looked up by the folder it lives in, so one that has
            // wandered from its own id would be deleted under the wrong name.
            if (UserPaths.Character(Player.Id, profile.Id) != folder)
            {
                GD.PrintErr($"CharacterStore: {folder}/character.json names character '{profile.Id}', " +
                            "which is not its folder; ignoring it.");
                continue;
            }

            found.Add(profile);
        }

        // Oldest first, so the listing reads the same from one launch to the next.
        found.Sort((a, b) => a.CreatedUnix.CompareTo(b.CreatedUnix));
        return found;
    }

    /// <summary>
    /// Moves the old single shared <c>characters.json</c> across, once. It was
    /// written before there was a per-player tree at all, so it is this player's
    /// full stop.
    /// </summary>
    private static void ImportLegacy()
    {
        if (Player.ImportedLegacyCharacters) return;
        // The flag is set before the import runs, so a crash partway through never runs it a
        // second time.
        Player.ImportedLegacyCharacters = true;

        if (!FileAccess.FileExists(LegacyPath))
        {
            Player.Save();
            return;
        }

        var parsed = Json.ParseString(FileAccess.GetFileAsString(LegacyPath));
        // Anything other than an array is ignored and the flag is still saved, so a broken legacy
        // file is never read again.
        if (parsed.VariantType == Variant.Type.Array)
        {
            var imported = 0;
            foreach (var row in parsed.AsGodotArray())
            {
                if (row.VariantType != Variant.Type.Dictionary) continue;

                var profile = CharacterProfile.FromDictionary(row.AsGodotDictionary());
                // Never overwrite a character a newer build has already written.
                if (FileAccess.FileExists(UserPaths.CharacterFile(Player.Id, profile.Id))) continue;

                // Only successful writes are counted; a failed one is not tried again on a later
                // launch.
                if (Save(profile)) imported++;
            }
            GD.Print($"[player] imported {imported} character(s) from {LegacyPath}");
        }

        Player.Save();

        // The old file is left in place; nothing here ever writes it again.
    }
}
