using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Zalteno.Core.Items;

/// <summary>
/// The watch's own module slots, read off an item's <c>watch</c> section.
/// </summary>
public sealed record WatchSpec
{
    /// <summary>How many <see cref="WatchModuleSpec"/> it holds.</summary>
    public int Slots { get; init; } = 2;

    /// <summary>Multiplier on the range of its modules.</summary>
    public float ScanRadiusMultiplier { get; init; } = 1f;

    /// <summary>Seconds between its module scans.</summary>
    public float ScanInterval { get; init; } = 3f;

    /// <summary>The empty watch's rating.</summary>
    public string TierName { get; init; } = "Mk.I";

    /// <summary>The slot keys, in order.</summary>
    public IReadOnlyList<string> SlotNames
    {
        get
        {
            // A new array on every read, one key per slot, numbered from one: three slots give
            // mod1, mod2, mod3.
            var names = new string[Slots];
            for (int i = 0; i < Slots; i++)
                names[i] = $"mod{i + 1}";
            return names;
        }
    }

    /// <summary>Whether this watch has a hole to put a module in.</summary>
    public bool HasSlot(string slot)
    {
        // Keys must match exactly, so mod0 and Mod1 are never slots.
        for (int i = 0; i < Slots; i++)
            if (slot == $"mod{i + 1}")
                return true;
        return false;
    }

    public static WatchSpec? From(Godot.Collections.Dictionary item)
    {
        // An item with no watch section, or one that isn't a dictionary, is not a watch at all.
        if (!item.TryGetValue("watch", out var section) || section.VariantType != Variant.Type.Dictionary)
            return null;
        var dict = section.AsGodotDictionary();
        // Each missing key takes its default. Present values are clamped, so slots 9 becomes 6 and
        // range_mul 0.1 becomes 0.5. The tier name is taken as written.
        int slots = dict.TryGetValue("slots", out var s) ? Mathf.Clamp(s.AsInt32(), 1, 6) : 2;
        float range = dict.TryGetValue("range_mul", out var r) ? Mathf.Clamp((float)r.AsDouble(), 0.5f, 5.0f) : 1f;
        float sweep = dict.TryGetValue("scan_interval", out var i) ? Mathf.Clamp((float)i.AsDouble(), 0.5f, 10.0f) : 3f;
        string tier = dict.TryGetValue("tier_name", out var t) ? t.AsString() : "Mk.I";
        return new WatchSpec { Slots = slots, ScanRadiusMultiplier = range, ScanInterval = sweep, TierName = tier };
    }
}

/// <summary>
/// What a <c>watch_module</c> can do. <see cref="None"/> is an item that happens to sit
/// in a watch slot without being a module.
/// </summary>
public enum WatchModuleKind { None, Heartbeat, Ore, Gps, Barometer }

/// <summary>
/// What a module plugged into a watch does, as read off it.
/// </summary>
public sealed record WatchModuleSpec
{
    public WatchModuleKind Kind { get; init; }

    /// <summary>How far it reaches, in world units.</summary>
    public float Range { get; init; } = 50f;

    /// <summary>How often it re-reads, in hertz, where the kind pulses.</summary>
    public float PulseRate { get; init; } = 2f;

    public static WatchModuleSpec? From(Godot.Collections.Dictionary item)
    {
        if (!item.TryGetValue("watch_module", out var section) || section.VariantType != Variant.Type.Dictionary)
            return null;
        var dict = section.AsGodotDictionary();
        // The kind is lowercased first, so GPS matches gps. A missing or unknown kind still yields
        // a spec, with Kind None.
        string kindName = dict.TryGetValue("kind", out var k) ? k.AsString().ToLowerInvariant() : string.Empty;
        var kind = kindName switch
        {
            "heartbeat" or "sonar" => WatchModuleKind.Heartbeat,
            "ore" or "minerals" or "prospector" => WatchModuleKind.Ore,
            "gps" or "waypoint" or "target" => WatchModuleKind.Gps,
            "barometer" or "storm" or "weather" => WatchModuleKind.Barometer,
            _ => WatchModuleKind.None,
        };
        // These have lower bounds only: range is at least 1, and pulse rate at least 0.2 Hz, which
        // is one pulse every five seconds.
        float range = dict.TryGetValue("range", out var r) ? Mathf.Max(1.0f, (float)r.AsDouble()) : 50f;
        float pulse = dict.TryGetValue("pulse_rate", out var p) ? Mathf.Max(0.2f, (float)p.AsDouble()) : 2f;
        return new WatchModuleSpec { Kind = kind, Range = range, PulseRate = pulse };
    }
}
