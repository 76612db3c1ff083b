/*
 * Turns an item's "firearm" table into an immutable description of a gun: From reads every key
 * with a default and a clamp, and Ranged then adds the projectile keys and bow-style sound
 * fallbacks when the table names a projectile. With makes a new copy for each attachment listed in
 * a mods string, scaling and combining fields as it goes. Derived properties such as Automatic,
 * Flare, UsesMagazine and the cue getters are computed from the stored values whenever they are
 * read, so they follow any copy made by With.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Godot.Collections;
using Zalteno.Core.Audio;

namespace Zalteno.Core.Items;

/// <summary>
/// The shape of a gun, read from an item that can fire.
///
/// Everything with a firing story says so in its <c>firearm</c> table, so no
/// gun is a type of its own and adding one is a data edit.
/// </summary>
public sealed record FirearmSpec
{
    public const float MinDraw = 0.15f;

    public string AmmoItem { get; init; } = "";
    public string MagazineItem { get; init; } = "";
    public int Capacity { get; init; } = 17;
    public float FireInterval { get; init; } = 0.14f;

    public FireMode[] Modes { get; init; } = new[] { FireMode.Single };

    public int BurstCount { get; init; } = 3;

    /// <summary>
    /// True whenever Auto appears anywhere in Modes, so a gun offering both Single and Auto counts
    /// as automatic.
    /// </summary>
    public bool Automatic => System.Array.IndexOf(Modes, FireMode.Auto) >= 0;

    public bool Suppressed { get; init; }

    public int Pellets { get; init; } = 1;
    public float PelletSpread { get; init; }
    /// <summary>
    /// Shares a total evenly across pellets, so 90 damage over 9 pellets gives 10 each; Max(1, …)
    /// stops a Pellets of 0 set through init from dividing by zero.
    /// </summary>
    public float PelletDamage(float totalDamage) => totalDamage / Mathf.Max(1, Pellets);
    public float PelletKnockback(float totalKnockback) => totalKnockback / Mathf.Max(1, Pellets);

    public float FlareBurn { get; init; }
    public Godot.Color FlareColour { get; init; } = new(1.0f, 0.28f, 0.12f);
    /// <summary>
    /// From clamps FlareBurn to 0–60, so any positive burn time marks the round as a flare.
    /// </summary>
    public bool Flare => FlareBurn > 0f;

    public float Structural { get; init; } = DefaultStructural;
    public const float DefaultStructural = 0.01f;

    public SfxCue? ShotSound { get; init; }
    public SfxCue? RackSound { get; init; }
    public SfxCue? MagOutSound { get; init; }
    public SfxCue? MagInSound { get; init; }
    public SfxCue? DrySound { get; init; }

    /// <summary>
    /// A cue named in the table wins; otherwise the hold picks the rifle or pistol variant. For
    /// ranged items Ranged has already filled these sounds, so this fallback is not reached.
    /// </summary>
    public SfxCue MagOutCue =>
        MagOutSound ?? (Hold == FirearmHold.Rifle ? SfxCue.RifleMagOut : SfxCue.MagOut);

    public SfxCue MagInCue =>
        MagInSound ?? (Hold == FirearmHold.Rifle ? SfxCue.RifleMagIn : SfxCue.MagIn);

    public SfxCue DryCue =>
        DrySound ?? (Hold == FirearmHold.Rifle ? SfxCue.RifleDryFire : SfxCue.DryFire);

    public FirearmHold Hold { get; init; } = FirearmHold.Pistol;
    public float Range { get; init; } = 150f;
    public float MuzzleVelocity { get; init; } = 350f;
    public float Zero { get; init; } = 25f;
    public float ReloadTime { get; init; } = 2.10f;
    public float HipSpread { get; init; } = 3.0f;
    public float AimSpread { get; init; } = 0.35f;
    public float Recoil { get; init; } = 1.6f;
    public float Loudness { get; init; } = 110f;

    public int StructuralTier { get; init; } = 1;
    public SightSpec Sight { get; init; } = SightSpec.Irons;
    /// <summary>
    /// An empty MagazineItem, which is the default, means the gun is not fed from a separate
    /// magazine item.
    /// </summary>
    public bool UsesMagazine => MagazineItem.Length > 0;

    public IReadOnlyList<string> Slots { get; init; } = System.Array.Empty<string>();
    public string DefaultMods { get; init; } = "";

    /// <summary>
    /// A plain ordinal match. ReadSlots lowercases every entry, so a spec built by From only
    /// matches lowercase slot names.
    /// </summary>
    public bool HasSlot(string slot) => Slots.Contains(slot);

    /// <summary>
    /// A copy of this firearm wearing <paramref name="mods"/>.
    /// </summary>
    public FirearmSpec With(string mods)
    {
        // Returns the same instance rather than a copy; sharing it is harmless because the record
        // is immutable.
        if (mods.Length == 0) return this;
        var spec = this;
        // Mods are applied in parse order, and ids with no database entry or no Attachment are
        // skipped. Their effects compound, so two parts with Recoil 0.8 take 1.6 to 1.6 × 0.8 ×
        // 0.8 = 1.024.
        foreach (var id in WeaponMods.Parse(mods).Values)
        {
            if (!ItemDatabase.Has(id)) continue;
            var part = ItemDatabase.Get(id).Attachment;
            if (part is null) continue;
            // Numbers multiply, while the flags combine differently: a single part with Flash
            // false removes the flash, any suppressor makes the gun suppressed, and the last part
            // that carries a sight decides the sight.
            spec = spec with
            {
                Recoil       = spec.Recoil       * part.Recoil,
                HipSpread    = spec.HipSpread    * part.HipSpread,
                AimSpread    = spec.AimSpread    * part.AimSpread,
                Loudness     = spec.Loudness     * part.Loudness,
                Flash        = spec.Flash        && part.Flash,
                FlashScale   = spec.FlashScale   * part.FlashScale,
                PelletSpread = spec.PelletSpread * part.PelletSpread,
                Suppressed   = spec.Suppressed   || part.IsSuppressor,
                Sight        = part.Sight ?? spec.Sight,
            };
        }
        return spec;
    }

    public bool Flash { get; init; } = true;
    public float FlashScale { get; init; } = 1.0f;

    /// <summary>
    /// <c>0 disables draw mode</c>.
    /// </summary>
    public float DrawTime { get; init; }
    /// <summary>
    /// Draw mode applies only to ranged items, because Ranged is the only place DrawTime is set
    /// from data.
    /// </summary>
    public bool Draws => DrawTime > 0f;
    public float DrawStamina { get; init; }
    public float ReloadStamina { get; init; }

    public float FocusTime { get; init; }
    /// <summary>
    /// FocusTime is clamped to 0–10 in Ranged, and the default of 0 leaves focus off.
    /// </summary>
    public bool HasFocus => FocusTime > 0f;
    public float FocusStamina { get; init; }

    /// <summary>
    /// 1 = no effect.
    /// </summary>
    public float FocusSpread { get; init; } = 1f;

    public string Projectile { get; init; } = "";
    /// <summary>
    /// True only when the table names a projectile; this is the same test Ranged uses to decide
    /// whether to apply its keys.
    /// </summary>
    public bool Visible => Projectile.Length > 0;

    public float Recover { get; init; }

    /// <summary>
    /// The draw curve: speed rises linearly from 0.45 with no draw to 1 at
    /// full draw; damage is the square of that speed.
    /// </summary>
    public static float DrawSpeed(float draw) =>
        Mathf.Lerp(0.45f, 1f, Mathf.Clamp(draw, 0f, 1f));

    /// <summary>
    /// Worked through the curve: a draw of 0.5 gives speed 0.725 and damage 0.525625; no draw gives
    /// 0.45 and 0.2025; full draw gives 1 and 1. Values outside 0–1 are clamped first.
    /// </summary>
    public static float DrawDamage(float draw)
    {
        var speed = DrawSpeed(draw);
        return speed * speed;
    }

    /// <summary>
    /// Builds the firearm a firearm-bearing item describes, or null for one that
    /// has no firing story.
    /// </summary>
    public static FirearmSpec? From(Dictionary item)
    {
        // Returns null both when the key is missing and when it holds something other than a
        // dictionary.
        if (!item.TryGetValue("firearm", out var raw) || raw.VariantType != Variant.Type.Dictionary)
            return null;
        // Integer fields are read as floats, truncated and then clamped, so a capacity of 0.5
        // becomes 0 and then 1. A flare colour that is missing or not valid HTML falls back to the
        // same orange as the property's default.
        var data = raw.AsGodotDictionary();

        // One table either way: "ranged" is just the set of extra keys rather
        // than a second schema. Clamps keep a bad value from reaching the scene.
        var firearm = new FirearmSpec
        {
            AmmoItem       = Str(data, "ammo", ""),
            MagazineItem   = Str(data, "magazine", ""),
            Capacity       = Mathf.Clamp((int)Flt(data, "capacity", 17f), 1, 200),
            FireInterval   = Mathf.Clamp(Flt(data, "fire_interval", 0.14f), 0.02f, 5f),
            Modes          = ReadModes(data),
            BurstCount     = Mathf.Clamp((int)Flt(data, "burst", 3f), 2, 10),
            Hold           = Str(data, "hold", "pistol") == "rifle"
                             ? FirearmHold.Rifle : FirearmHold.Pistol,
            Range          = Mathf.Clamp(Flt(data, "range", 150f), 1f, 2000f),
            MuzzleVelocity = Mathf.Clamp(Flt(data, "muzzle_velocity", 350f), 50f, 2000f),
            Zero           = Mathf.Clamp(Flt(data, "zero", 25f), 0f, 1000f),
            ReloadTime     = Mathf.Clamp(Flt(data, "reload_time", 2.10f), 0.2f, 10f),
            HipSpread      = Mathf.Clamp(Flt(data, "hip_spread", 3.0f), 0f, 30f),
            AimSpread      = Mathf.Clamp(Flt(data, "aim_spread", 0.35f), 0f, 30f),
            Pellets        = Mathf.Clamp((int)Flt(data, "pellets", 1f), 1, 32),
            PelletSpread   = Mathf.Clamp(Flt(data, "pellet_spread", 0f), 0f, 30f),
            Recoil         = Mathf.Clamp(Flt(data, "recoil", 1.6f), 0f, 20f),
            Loudness       = Mathf.Clamp(Flt(data, "loudness", 110f), 0f, 1000f),
            Sight          = SightSpec.From(data),
            Slots          = ReadSlots(data),
            DefaultMods    = ReadMods(data),
            Structural     = Mathf.Clamp(Flt(data, "structural", DefaultStructural), 0f, 10f),
            ShotSound      = CueNamed(data, "shot_sound"),
            RackSound      = CueNamed(data, "rack_sound"),
            MagOutSound    = CueNamed(data, "mag_out_sound"),
            MagInSound     = CueNamed(data, "mag_in_sound"),
            DrySound       = CueNamed(data, "dry_sound"),
            StructuralTier = Mathf.Clamp((int)Flt(data, "structural_tier", 1f), 1, 4),
            FlareBurn      = Mathf.Clamp(Flt(data, "flare_burn", 0f), 0f, 60f),
            FlareColour    = (Str(data, "flare_colour", "") is string flareColour && flareColour.Length > 0
                && Godot.Color.HtmlIsValid(flareColour)
                    ? Godot.Color.FromHtml(flareColour)
                    : new Godot.Color(1f, 0.28f, 0.12f)),
        };
        // Ranged returns this same object unchanged when no projectile is named.
        return firearm.Ranged(data);
    }

    private FirearmSpec Ranged(Dictionary data)
    {
        var projectile = Str(data, "projectile", "");
        if (projectile.Length == 0) return this;

        // The draw time is held in a local because the second with block also needs it to choose
        // between bow and gun sounds.
        var draw = Mathf.Clamp(Flt(data, "draw_time", 0f), 0f, 5f);
        // The second with reads the sound properties from this, so they are the values From set,
        // which are null for keys the table left out. Those nulls become bow or gun cues depending
        // on draw time. Flash is replaced outright, overriding the default of true unless "flash"
        // is present and true.
        return this with
        {
            DrawTime        = draw,
            DrawStamina     = Mathf.Clamp(Flt(data, "draw_stamina", 0f), 0f, 100f),
            ReloadStamina   = Mathf.Clamp(Flt(data, "reload_stamina", 0f), 0f, 100f),
            FocusTime       = Mathf.Clamp(Flt(data, "focus_time", 0f), 0f, 10f),
            FocusStamina    = Mathf.Clamp(Flt(data, "focus_stamina", 0f), 0f, 100f),
            FocusSpread     = Mathf.Clamp(Flt(data, "focus_spread", 1f), 0.1f, 1f),
            Projectile      = projectile,
            Recover         = Mathf.Clamp(Flt(data, "recover", 0f), 0f, 1f),
        } with
        {
            // A ranged item shows no muzzle flash unless its table asks for one.
            Flash = data.ContainsKey("flash") && data["flash"].AsBool(),
            ShotSound    = ShotSound    ?? (draw > 0f ? SfxCue.BowRelease : SfxCue.Gunshot),
            MagOutSound  = MagOutSound  ?? (draw > 0f ? SfxCue.BowDraw : SfxCue.MagOut),
            MagInSound   = MagInSound   ?? SfxCue.BowNock,
            RackSound    = RackSound    ?? SfxCue.AimCloth,
            DrySound     = DrySound     ?? SfxCue.BowNock
        };
    }

    /// <summary>
    /// Parses case-insensitively. IsDefined rejects numeric text such as "999", which parses but
    /// matches no cue, and a missing or empty key yields null.
    /// </summary>
    private static SfxCue? CueNamed(Dictionary data, string key) =>
        System.Enum.TryParse(Str(data, key, ""), true, out SfxCue cue) && System.Enum.IsDefined(cue) ? cue : null;

    /// <summary>
    /// A missing key or a value that is not an array gives an empty list.
    /// </summary>
    private static string[] ReadSlots(Dictionary data)
    {
        var slots = new List<string>();
        if (data.TryGetValue("slots", out var raw) && raw.VariantType == Variant.Type.Array)
            foreach (Variant entry in raw.AsGodotArray())
                slots.Add(entry.AsString().ToLowerInvariant());
        return slots.ToArray();
    }

    /// <summary>
    /// Flattens the table into string keys and values and formats it into the same string form that
    /// With hands to WeaponMods.Parse. A missing key or a non-dictionary value gives "".
    /// </summary>
    private static string ReadMods(Dictionary data)
    {
        if (!data.TryGetValue("mods", out var raw) || raw.VariantType != Variant.Type.Dictionary)
            return "";
        var shape = new System.Collections.Generic.Dictionary<string, string>();
        var given = raw.AsGodotDictionary();
        foreach (Variant key in given.Keys)
            shape[key.AsString()] = given[key].AsString();
        return WeaponMods.Format(shape);
    }

    /// <summary>
    /// Accepts aliases and drops repeats while keeping first-seen order, so ["semi", "auto",
    /// "single"] yields Single, Auto. A list that is empty or holds only unknown names falls
    /// through to the automatic flag.
    /// </summary>
    private static FireMode[] ReadModes(Dictionary data)
    {
        var modes = new List<FireMode>();
        if (data.TryGetValue("fire_modes", out var raw) && raw.VariantType == Variant.Type.Array)
        {
            foreach (Variant entry in raw.AsGodotArray())
            {
                var mode = entry.AsString().ToLowerInvariant() switch
                {
                    "single" or "semi" => (FireMode?)FireMode.Single,
                    "burst"            => FireMode.Burst,
                    "auto" or "automatic" => FireMode.Auto,
                    _                  => null,
                };
                // Repeated known modes are skipped silently; only unknown names raise a warning.
                if (mode.HasValue && !modes.Contains(mode.Value)) modes.Add(mode.Value);
                else if (!mode.HasValue)
                    GD.PushWarning($"[items] unknown fire mode '{entry}'");
            }
        }
        // Without fire_modes, the "automatic" flag picks auto over single.
        if (modes.Count == 0)
            modes.Add(data.TryGetValue("automatic", out var auto) && auto.AsBool()
                ? FireMode.Auto : FireMode.Single);
        return modes.ToArray();
    }

    /// <summary>
    /// An empty string counts as absent, so it yields the fallback rather than "".
    /// </summary>
    private static string Str(Dictionary data, string key, string fallback) =>
        data.TryGetValue(key, out Variant v) && v.AsString().Length > 0 ? v.AsString() : fallback;

    /// <summary>
    /// Applies no range limit of its own; every caller clamps the value it gets back.
    /// </summary>
    private static float Flt(Dictionary data, string key, float fallback) =>
        data.TryGetValue(key, out Variant v) ? (float)v.AsDouble() : fallback;
}
