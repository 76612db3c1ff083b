using System;
using Godot;
using Godot.Collections;
using Zalteno.Core.Actor;

namespace Zalteno.Core.App;

/// <summary>
/// One playable character: its id, name, body, look and when it was made.
/// </summary>
public sealed class CharacterProfile
{
    /// <summary>
    /// Ids are 32 hex digits with no dashes, since an id becomes part of a folder name.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Survivor";
    public BodyType Body { get; set; } = BodyType.Male;

    /// <summary>Eyes, skin and hair together (see Actor.Appearance).</summary>
    public Appearance Look { get; set; } = new();

    /// <summary>
    /// Seconds since the epoch, with fractions cut off; used to sort the listing oldest first.
    /// </summary>
    public long CreatedUnix { get; init; } = (long)Time.GetUnixTimeFromSystem();

    public string ScenePath => Body switch
    {
        BodyType.Female => "res://Scenes/Player/PlayerFemale.tscn",
        // Everything else, and a value read out of an old save that names none.
        _ => "res://Scenes/Player/Player.tscn",
    };

    /// <summary>A name is what arrives off the network and out of a file; treat it as such.</summary>
    public static string SanitiseName(string raw)
    {
        // Line breaks turn into spaces before trimming, so a name cannot span lines and "\n" on
        // its own becomes "Survivor".
        var name = (raw ?? string.Empty).Replace("\n", " ").Replace("\r", " ").Trim();
        // Cut to 24 characters after trimming; this can leave a trailing space that is not trimmed
        // again.
        if (name.Length > 24) name = name[..24];
        return name.Length == 0 ? "Survivor" : name;
    }

    public Dictionary ToDictionary() => new()
    {
        ["id"] = Id,
        ["name"] = Name,
        ["body"] = (int)Body,
        ["look"] = Look.ToWire(),
        ["created"] = CreatedUnix
    };

    public static CharacterProfile FromDictionary(Dictionary data)
    {
        // A missing key reads as the default Variant, which gives 0 here.
        var body = (BodyType)Read(data, "body").AsInt32();
        var id = Read(data, "id").AsString();
        return new CharacterProfile
        {
            Id = id.Length > 0 ? id : Guid.NewGuid().ToString("N"),
            Name = SanitiseName(Read(data, "name").AsString()),
            Body = Enum.IsDefined(body) ? body : BodyType.Male,
            Look = ReadLook(data, Enum.IsDefined(body) ? body : BodyType.Male),
            CreatedUnix = Read(data, "created").AsInt64()
        };
    }

    /// <summary>
    /// Reads the whole look, and falls back to an old save's answer to just the
    /// eyes.
    /// </summary>
    private static Appearance ReadLook(Dictionary data, BodyType body)
    {
        var wire = Read(data, "look").AsString();
        if (wire.Length > 0) return Appearance.FromWire(wire, body);

        var eyes = Read(data, "eyes").AsString();
        var look = Appearance.Default(body);
        // Eyes that are not a valid HTML colour leave the default look for that body untouched.
        return Godot.Color.HtmlIsValid(eyes) ? look with { Eyes = Godot.Color.FromHtml(eyes) } : look;
    }

    /// <summary>Reads safely out of `data`.</summary>
    private static Variant Read(Dictionary data, string key)
        => data.TryGetValue(key, out var v) ? v : default;
}
