using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using Godot.Collections;
using GColor = Godot.Color;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Net;

namespace Zalteno.Core.App;

/// Where a profile's values come from and who may play it.
public enum CharacterKind
{
    /// Local to this client, permanent until deleted.
    Character,

    /// A copy of a character the account server grants. It is read-only here
    /// and is discarded once the account stops owning it.
    Official
}

/// <summary>
/// One character as stored on this machine. ToDictionary and FromDictionary must stay in step,
/// because character.json round-trips through them.
/// </summary>
public sealed class CharacterProfile
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens. Create replaces it, and so does
    /// KeepOfficial, which uses the account's character id instead.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Survivor";

    /// Everything about how the survivor is dressed and built: height, build,
    /// hair, the works.
    ///
    /// This is what makes two characters of the same frame differ.
    public Appearance Look { get; set; } = new();

    /// Per-character so people with different-sized monitors can each keep a
    /// comfortable camera without fighting over the others. Null until set.
    public float? CameraDistance { get; set; }

    /// Per-character view: first- or third-person.
    public bool FirstPerson { get; set; }

    /// <summary>
    /// Whole seconds, since the cast drops the fraction. The store sorts by this, oldest first.
    /// </summary>
    public long CreatedUnix { get; init; } = (long)Godot.Time.GetUnixTimeFromSystem();

    public CharacterKind Kind { get; init; } = CharacterKind.Character;
    public bool IsOfficial => Kind == CharacterKind.Official;

    /// The account that owns an official character, and that character's id
    /// on it. Empty for a local character.
    public string AccountSubject { get; set; } = string.Empty;
    public string AccountCharacterId { get; set; } = string.Empty;

    /// Which gender of player body this character uses.
    public BodyType Body { get; set; } = BodyType.Male;

    /// <summary>
    /// Every body other than Female, including an unknown value, gets the default player scene.
    /// </summary>
    public string ScenePath => Body == BodyType.Female
        ? "res://Scenes/Player/PlayerFemale.tscn"
        : "res://Scenes/Player/Player.tscn";

    /// Name rules:
    /// 1-24 ASCII chars, leading letter, then letters/digits/`-`/one space,
    /// not ending in a space or `-`.
    /// A raw string that violates this is rejected outright, not silently
    /// cleaned.
    public static bool IsValidName(string raw)
    {
        if (string.IsNullOrEmpty(raw) || raw.Length > 24)
            return false;

        // A one-letter name passes, because raw[0] and raw[^1] are then the same letter.
        if (!IsAsciiLetter(raw[0]) || raw[^1] is ' ' or '-')
            return false;

        // At most one space anywhere. "Ann-Marie Lee" passes, while "Ann Marie Lee" fails at its
        // second space.
        bool sawSpace = false;
        for (int i = 1; i < raw.Length; i++)
        {
            char c = raw[i];
            if (IsAsciiLetter(c) || IsAsciiDigit(c) || c == '-')
                continue;

            if (c == ' ' && !sawSpace)
            {
                sawSpace = true;
                continue;
            }

            return false;
        }

        return true;
    }

    /// Per-keystroke filter for a name being typed. Drops leading non-letters
    /// and anything off-charset (never closes the widget or otherwise
    /// interrupts entry), turns tabs and line breaks into a space, keeps only
    /// the first space, and stops at 24 characters. A trailing space or
    /// hyphen is still allowed here, since more characters may follow it;
    /// `SanitiseName` removes it on commit.
    public static string FilterNameInput(string raw)
    {
        if (string.IsNullOrEmpty(raw))
            return string.Empty;

        var sb = new StringBuilder(Math.Min(raw.Length, 24));
        bool sawFirstLetter = false;
        bool sawSpace = false;

        foreach (char original in raw)
        {
            // Clipboard-pasted whitespace other than a single ordinary
            // space (tab, newline, carriage return) is treated identically
            // to a single space. Every other off-charset character is
            // simply dropped.
            char c = original is '\t' or '\n' or '\r' ? ' ' : original;

            // Whitespace before the first letter has already become a space here, and it is
            // dropped. So it never uses up the single allowed space.
            if (!sawFirstLetter)
            {
                if (!IsAsciiLetter(c))
                    continue; // leading non-letters are dropped outright
                sb.Append(c);
                sawFirstLetter = true;
                continue;
            }

            if (IsAsciiLetter(c) || IsAsciiDigit(c) || c == '-')
            {
                sb.Append(c);
            }
            else if (c == ' ' && !sawSpace)
            {
                // Only the first space is kept.
                sb.Append(' ');
                sawSpace = true;
            }
            // else: off-charset, or a second space -- dropped.

            if (sb.Length >= 24)
                break;
        }

        return sb.ToString();
    }

    /// Final commit pass, run on the way into `Create`/`KeepOfficial`:
    /// filters like `FilterNameInput` and then drops a trailing space or
    /// hyphen, since nothing further will follow once the player commits.
    /// An empty result becomes the default name.
    public static string SanitiseName(string raw)
    {
        // Both characters are trimmed together, so "Bo -" becomes "Bo". The result, or the default
        // name, always passes IsValidName.
        string filtered = FilterNameInput(raw).TrimEnd(' ', '-');
        return filtered.Length == 0 ? "Survivor" : filtered;
    }

    private static bool IsAsciiLetter(char c)
        => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z';

    private static bool IsAsciiDigit(char c)
        => c is >= '0' and <= '9';

    // The stored file keeps its short key names, so older character files
    // still read.

    public Dictionary ToDictionary()
    {
        var d = new Dictionary
        {
            ["id"] = Id,
            ["name"] = Name,
            ["body"] = (int)Body,
            // The whole look travels as one value.
            ["look"] = Look.ToWire(),
            ["created"] = CreatedUnix,
            ["first_person"] = FirstPerson,
        };
        // Local files carry no "kind" key, and FromDictionary reads a missing key as a local
        // character.
        if (IsOfficial)
        {
            d["kind"] = "official";
            d["account_sub"] = AccountSubject;
            d["account_character"] = AccountCharacterId;
        }
        // The key is left out when no distance is set, so FromDictionary's ContainsKey check reads
        // it back as null.
        if (CameraDistance is float dist)
            d["camera_distance"] = dist;
        return d;
    }

    public static CharacterProfile FromDictionary(Dictionary data)
    {
        // A missing "body" reads as 0. A value outside BodyType also falls back to 0, for both
        // Body and the look's default.
        var body = (BodyType)Read(data, "body").AsInt32();
        string id = Read(data, "id").AsString();

        // Both account keys, not just the kind: the subject is what decides
        // who may play it now and who it is removed from later, so it cannot
        // be missing just because the link key was. A file without them is a
        // normal local character.
        bool officialKind = Read(data, "kind").AsString() == "official"
            && Read(data, "account_sub").AsString().Length > 0
            && Read(data, "account_character").AsString().Length > 0;

        return new CharacterProfile
        {
            Id = id.Length > 0 ? id : Guid.NewGuid().ToString("N"),
            Name = SanitiseName(Read(data, "name").AsString()),
            Body = (BodyType)(Enum.IsDefined(body) ? (int)body : 0),
            Look = ReadLook(data, (BodyType)(Enum.IsDefined(body) ? (int)body : 0)),
            CreatedUnix = Read(data, "created").AsInt64(),
            CameraDistance = data.ContainsKey("camera_distance")
                ? (float)data["camera_distance"].AsDouble()
                : null,
            FirstPerson = Read(data, "first_person").AsBool(),
            Kind = officialKind ? CharacterKind.Official : CharacterKind.Character,
            AccountSubject = officialKind ? Read(data, "account_sub").AsString() : string.Empty,
            AccountCharacterId = officialKind
                ? Read(data, "account_character").AsString() : string.Empty
        };
    }

    private static Appearance ReadLook(Dictionary data, BodyType body)
    {
        string wire = Read(data, "look").AsString();
        if (wire.Length > 0)
            return Appearance.FromWire(wire, body);

        // `eyes` predates the rest of the look: it is the only trace an
        // older character file has of how it was dressed, so it is kept on
        // top of the default look.
        string eyes = Read(data, "eyes").AsString();
        var look = Appearance.Default(body);
        return GColor.HtmlIsValid(eyes) ? look with { Eyes = GColor.FromHtml(eyes) } : look;
    }

    /// <summary>
    /// A missing key yields the default (Nil) Variant, so numbers and flags read as 0 and false.
    /// </summary>
    private static Variant Read(Dictionary data, string key)
        => data.TryGetValue(key, out var value) ? value : default;
}
