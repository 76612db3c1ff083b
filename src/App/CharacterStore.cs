using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Net;

namespace Zalteno.Core.App;

/// <summary>
/// The list is built on first access to All, for whichever Player is current then. Later changes go
/// to both the list and disk.
/// </summary>
public static class CharacterStore
{
    private static List<CharacterProfile> _cache;

    /// Everything stored on this machine, oldest first.
    public static IReadOnlyList<CharacterProfile> All => _cache ??= Load();

    public static event Action<CharacterProfile> SelectedChanged;

    public static PlayerAccount Player => PlayerAccount.Current;

    public static CharacterProfile Create(string name, BodyType body, Appearance look = null)
    {
        // A null look becomes the body's default. Either way it is sanitised before it is stored.
        var look_ = (look ?? Appearance.Default(body)).Sanitised();
        var profile = new CharacterProfile
        {
            Id = UnusedId(),
            Name = CharacterProfile.SanitiseName(name),
            Body = body,
            Look = look_
        };
        ((List<CharacterProfile>)All).Add(profile);
        Save(profile);
        Select(profile);
        return profile;
    }

    /// What the player sees in the picker and can remove. While someone is
    /// signed in, official characters are shown only to the account that
    /// owns them: two accounts on one machine never see each other's.
    public static IReadOnlyList<CharacterProfile> Listed =>
        [.. All.Where(c => !c.IsOfficial || !PlayerLogin.SignedIn || c.AccountSubject == PlayerLogin.Subject)];

    /// Official characters may be started only after account login, and
    /// only by the account that owns that character.
    public static bool CanPlayOfficial(CharacterProfile character)
        => OfficialJoinFor(character, PlayerLogin.SignedIn, PlayerLogin.Subject) == OfficialJoin.Go;

    /// Why an official character is or is not playable, as a pure function
    /// of who is signed in rather than the autoload's state, so tests can
    /// call it outside a running tree.
    public static OfficialJoin OfficialJoinFor(CharacterProfile character, bool signedIn, string subject)
    {
        // Sign-in is checked first, so a signed-out player gets SignIn even for a local character.
        if (!signedIn)
            return OfficialJoin.SignIn;
        // Whoever signed in last owns what is on disk, so a character whose
        // subject is someone else's has nothing to offer while that account is
        // signed in.
        if (!character.IsOfficial || character.AccountSubject.Length == 0
                || character.AccountSubject != subject)
            return OfficialJoin.Pick;
        return OfficialJoin.Go;
    }

    /// The official characters the given account may play, with who is
    /// signed in passed explicitly (mirroring `OfficialJoinFor` above) so it
    /// has a pure overload too.
    public static IReadOnlyList<CharacterProfile> OfficialChoices(
        IEnumerable<CharacterProfile> all, bool signedIn, string subject)
        => [.. all.Where(c => OfficialJoinFor(c, signedIn, subject) == OfficialJoin.Go)];

    public static IReadOnlyList<CharacterProfile> OfficialChoices()
        => OfficialChoices(All, PlayerLogin.SignedIn, PlayerLogin.Subject);

    /// Put an official character where the account says it is, replacing a
    /// copy of the same one, so the server's values are the ones that land
    /// on disk.
    public static CharacterProfile KeepOfficial(string subject, string accountCharacterId,
            string name, BodyType body, Appearance look, long createdUnix)
    {
        // The cast holds because All only ever returns the List built by Load.
        var all = (List<CharacterProfile>)All;
        var previous = Find(accountCharacterId);

        var profile = new CharacterProfile
        {
            Id = accountCharacterId,
            Kind = CharacterKind.Official,
            AccountSubject = subject,
            AccountCharacterId = accountCharacterId,
            Name = CharacterProfile.SanitiseName(name),
            Body = body,
            Look = look.Sanitised(),
            CreatedUnix = createdUnix > 0 ? createdUnix : previous?.CreatedUnix
                ?? (long)Godot.Time.GetUnixTimeFromSystem(),
            // A local view preference must survive the data changing
            // underneath it; nobody else can see CameraDistance or
            // FirstPerson at all.
            CameraDistance = previous?.CameraDistance,
            FirstPerson = previous?.FirstPerson ?? false
        };
        // A replacement keeps the old copy's place in the list, even if its creation time changed.
        if (previous != null)
            all[all.IndexOf(previous)] = profile;
        else
        {
            all.Add(profile);
            // Kept in the same order everyone else has: oldest first.
            all.Sort((a, b) => a.CreatedUnix.CompareTo(b.CreatedUnix));
        }

        Save(profile);
        return profile;
    }

    /// Drop an official copy the account no longer owns. A local character
    /// with the same id is left alone.
    public static void ForgetOfficial(string id)
    {
        var character = Find(id);
        // The pattern is false for a null result as well, so an unknown id does nothing.
        if (character is { IsOfficial: true })
            Delete(id);
    }

    public static bool Delete(string id)
    {
        // RemoveAll drops every entry with this id. The folder is removed only when at least one
        // entry matched.
        int removed = ((List<CharacterProfile>)All).RemoveAll(c => c.Id == id);
        if (removed == 0)
            return false;

        UserPaths.RemoveTree(UserPaths.Character(Player.Id, id));
        // Listeners get the selection as it now resolves: the oldest remaining character, or null
        // when none are left.
        SelectedChanged?.Invoke(Selected);
        return true;
    }

    public static CharacterProfile Find(string id) => All.FirstOrDefault(c => c.Id == id);

    public static CharacterProfile Selected
    {
        get
        {
            // A missing or deleted selection falls back to the oldest character. The result is
            // null only when the store is empty.
            var character = Find(Player.SelectedCharacterId);
            if (character == null && All.Count > 0)
                character = All[0];
            return character;
        }
    }

    public static void Select(CharacterProfile profile)
    {
        Player.SelectedCharacterId = profile.Id;
        // The choice is persisted before listeners hear of it.
        Player.Save();
        SelectedChanged?.Invoke(profile);
    }

    public static bool Save(CharacterProfile profile)
    {
        string file = UserPaths.CharacterFile(Player.Id, profile.Id);
        // When the folder cannot be made, nothing is written and the result is false.
        if (!UserPaths.EnsureFor(file))
            return false;
        return SafeFile.WriteText(file,
            Json.Stringify(profile.ToDictionary(), "  "), nameof(CharacterStore));
    }

    private static string UnusedId()
    {
        // Only has to avoid an id that already belongs to a character.
        while (true)
        {
            // A new id is drawn only when an existing character folder already uses the candidate.
            string candidate = PlayerAccount.NewId();
            if (!DirAccess.DirExistsAbsolute(UserPaths.Character(Player.Id, candidate)))
                return candidate;
        }
    }

    private static List<CharacterProfile> Load()
    {
        // The import runs before the folder scan, so characters it writes are listed in this same
        // load.
        ImportLegacy();

        var list = new List<CharacterProfile>();
        string root = UserPaths.Characters(Player.Id);
        if (!DirAccess.DirExistsAbsolute(root))
            return list;

        using var dir = DirAccess.Open(root);
        if (dir == null)
            return list;

        foreach (string entry in dir.GetDirectories())
        {
            if (!entry.StartsWith("character-", StringComparison.Ordinal))
                continue;
            string file = root + "/" + entry + "/character.json";
            if (!FileAccess.FileExists(file))
                continue;
            var data = SafeFile.ReadObject(file, nameof(CharacterStore));
            if (data == null)
                continue;
            var profile = CharacterProfile.FromDictionary(data);
            // The file knows which character it is; if that disagrees with
            // the folder it is filed in, it is ignored.
            if (UserPaths.Character(Player.Id, profile.Id) != root + "/" + entry)
            {
                GD.PrintErr($"{nameof(CharacterStore)}: {file} names character " +
                    $"'{profile.Id}', which is not its folder; ignoring it.");
                continue;
            }
            list.Add(profile);
        }

        list.Sort((a, b) => a.CreatedUnix.CompareTo(b.CreatedUnix));
        return list;
    }

    private const string LegacyPath = "user://characters.json";

    /// A one-time carry-over per account: pre-account characters lived in
    /// one shared file.
    private static void ImportLegacy()
    {
        if (Player.ImportedLegacyCharacters)
            return;
        // The flag is set before reading, so an unreadable or non-array file is not retried. It is
        // saved even when no legacy file exists.
        Player.ImportedLegacyCharacters = true;

        if (FileAccess.FileExists(LegacyPath))
        {
            var parsed = Json.ParseString(FileAccess.GetFileAsString(LegacyPath));
            if (parsed.VariantType == Variant.Type.Array)
            {
                int imported = 0;
                foreach (var entry in parsed.AsGodotArray())
                {
                    if (entry.VariantType != Variant.Type.Dictionary)
                        continue;
                    var character = CharacterProfile.FromDictionary(entry.AsGodotDictionary());
                    // Never overwrite one the player already had here.
                    if (FileAccess.FileExists(UserPaths.CharacterFile(Player.Id, character.Id)))
                        continue;
                    // Only characters that were actually written count toward the logged total.
                    if (Save(character))
                        imported++;
                }
                GD.Print($"[player] imported {imported} character(s) from {LegacyPath}");
            }
        }
        Player.Save();
    }
}

/// <summary>Whether a character may join an official server, as <see cref="CharacterStore.OfficialJoinFor"/> decides.</summary>
public enum OfficialJoin
{
    /// <summary>It may: an official survivor of the account signed in.</summary>
    Go,
    /// <summary>Nobody is signed in: sign in first.</summary>
    SignIn,
    /// <summary>Signed in, but this survivor is not one of the account's official ones: pick one.</summary>
    Pick,
}
