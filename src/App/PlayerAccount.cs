using System;
using System.Linq;
using Godot;
using FileAccess = Godot.FileAccess;

namespace Zalteno.Core.App;

/// <summary>
/// The player on this machine: the id every character saved here is filed under, with the
/// player's own choices (which character is selected, whether the old shared characters file
/// was carried over). Kept in <see cref="UserPaths.PlayerFile"/>; made on first use when there
/// is none.
/// </summary>
public sealed class PlayerAccount
{
    /// <summary>Written into every player.json.</summary>
    private const int Format = 1;

    private static PlayerAccount _current;

    /// <summary>The account of this machine, read on first use.</summary>
    public static PlayerAccount Current => _current ??= LoadOrCreate();

    public string Id { get; private init; } = string.Empty;

    /// <summary>The character the player last picked; empty for none.</summary>
    public string SelectedCharacterId { get; set; } = string.Empty;

    /// <summary>Whether the characters of the pre-account shared file were carried over.</summary>
    public bool ImportedLegacyCharacters { get; set; }

    /// <summary>A fresh id, for an account or a character.</summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>Writes player.json; false (logged) when it could not be written.</summary>
    public bool Save()
    {
        string path = UserPaths.PlayerFile(Id);
        if (!UserPaths.EnsureFor(path))
        {
            return false;
        }
        var data = new Godot.Collections.Dictionary
        {
            ["format"] = Format,
            ["id"] = Id,
            ["character"] = SelectedCharacterId,
            ["imported_legacy"] = ImportedLegacyCharacters,
        };
        return SafeFile.WriteText(path, Json.Stringify(data, "  "), nameof(PlayerAccount));
    }

    /// <summary>
    /// The first account folder under <see cref="UserPaths.Players"/> holding a readable
    /// player.json whose id matches its folder, else a new account, saved at once.
    /// </summary>
    private static PlayerAccount LoadOrCreate()
    {
        if (DirAccess.DirExistsAbsolute(UserPaths.Players))
        {
            foreach (string folder in DirAccess.GetDirectoriesAt(UserPaths.Players).Order(StringComparer.Ordinal))
            {
                if (!folder.StartsWith("player-", StringComparison.Ordinal))
                {
                    continue;
                }
                string id = folder["player-".Length..];
                string path = UserPaths.PlayerFile(id);
                if (!FileAccess.FileExists(path))
                {
                    continue;
                }
                var data = SafeFile.ReadObject(path, nameof(PlayerAccount));
                if (data == null || (data.TryGetValue("id", out Variant stored) && stored.AsString() != id))
                {
                    continue;
                }
                return new PlayerAccount
                {
                    Id = id,
                    SelectedCharacterId = data.TryGetValue("character", out Variant c) ? c.AsString() : string.Empty,
                    ImportedLegacyCharacters = data.TryGetValue("imported_legacy", out Variant l) && l.AsBool(),
                };
            }
        }

        var account = new PlayerAccount { Id = NewId() };
        account.Save();
        return account;
    }
}
