/*
 * Holds the player's favourite servers, each identified by a key, invite code or LAN address, and
 * stores them as JSON. Local loads the file lazily once and keeps the shared instance, and
 * SaveLocal writes it back. Add, Refresh and Remove locate entries through
 * FavouriteServer.Matches. Add and Refresh fold new details into a match through Merge instead of
 * adding a second entry.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;

namespace Zalteno.Core.App;

public sealed class FavouriteServers
{
    private static FavouriteServers? _loaded;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly List<FavouriteServer> _items = new();

    public IReadOnlyList<FavouriteServer> Items => _items;

    public FavouriteServer? Find(string key, string inviteCode, string lanAddress)
        => _items.Find(f => f.Matches(key, inviteCode, lanAddress));

    public bool Contains(string key, string inviteCode, string lanAddress)
        => Find(key, inviteCode, lanAddress) is not null;

    public bool Add(string key, string inviteCode, string lanAddress, string name)
    {
        // With no identity at all, nothing is stored; a name alone is refused.
        if (key.Length == 0 && inviteCode.Length == 0 && lanAddress.Length == 0)
        {
            return false;
        }

        int existing = _items.FindIndex(f => f.Matches(key, inviteCode, lanAddress));
        if (existing < 0)
        {
            _items.Add(new FavouriteServer(key, inviteCode, lanAddress, name));
            return true;
        }

        _items[existing] = Merge(_items[existing], key, inviteCode, lanAddress, name);
        return true;
    }

    public bool Remove(string key, string inviteCode, string lanAddress)
        => _items.RemoveAll(f => f.Matches(key, inviteCode, lanAddress)) > 0;

    /// Keeps a favourite's stored details fresh. A favourite is stored by
    /// its identity, so a server that renames itself or changes address must
    /// refresh the listing without asking the player to unstar and star again.
    public bool Refresh(string key, string inviteCode, string lanAddress, string name)
    {
        int i = _items.FindIndex(f => f.Matches(key, inviteCode, lanAddress));
        if (i < 0)
        {
            return false;
        }

        FavouriteServer updated = Merge(_items[i], key, inviteCode, lanAddress, name);
        // No write happens when == reports the merged entry unchanged, so false means the listing
        // is as it was.
        if (updated == _items[i])
        {
            return false;
        }

        _items[i] = updated;
        return true;
    }

    private static FavouriteServer Merge(
        FavouriteServer old,
        string key, string inviteCode, string lanAddress, string name)
        => new(
            key.Length > 0 ? key : old.Key,
            inviteCode.Length > 0 ? inviteCode : old.InviteCode,
            lanAddress.Length > 0 ? lanAddress : old.LanAddress,
            name.Length > 0 ? name : old.Name);

    public string ToJson()
        => JsonSerializer.Serialize(new FileShape { Servers = _items }, Json);

    public static FavouriteServers FromJson(string? text)
    {
        var favourites = new FavouriteServers();
        if (string.IsNullOrWhiteSpace(text))
        {
            return favourites;
        }

        // Loading goes through Add, so matching entries merge and entries with no identity drop.
        // Malformed JSON is swallowed and yields an empty list.
        try
        {
            var shape = JsonSerializer.Deserialize<FileShape>(text, Json);
            foreach (FavouriteServer favourite in shape?.Servers ?? [])
            {
                if (favourite is not null)
                {
                    favourites.Add(favourite.Key ?? string.Empty,
                        favourite.InviteCode ?? string.Empty,
                        favourite.LanAddress ?? string.Empty,
                        favourite.Name ?? string.Empty);
                }
            }
        }
        catch (JsonException)
        {
        }

        return favourites;
    }

    public static FavouriteServers Local
    {
        get
        {
            if (_loaded is null)
            {
                // SafeFile returns a Godot object, which is turned back into JSON text for
                // System.Text.Json; a null read gives an empty list. This runs only on first
                // access.
                _loaded = FromJson(SafeFile.ReadObject(UserPaths.FavouriteServersFile,
                    "favourite servers") is { } json ? Godot.Json.Stringify(json) : null);
            }

            return _loaded;
        }
    }

    public static void SaveLocal()
    {
        // Nothing is written if Local was never read or EnsureFor returns false.
        if (_loaded is not null && UserPaths.EnsureFor(UserPaths.FavouriteServersFile))
        {
            SafeFile.WriteText(UserPaths.FavouriteServersFile, _loaded.ToJson(),
                "favourite servers");
        }
    }

    private sealed class FileShape
    {
        [JsonPropertyName("servers")]
        public List<FavouriteServer> Servers { get; set; } = [];
    }
}
