using Godot;

namespace Zalteno.Core.Items
{
    /// <summary>
    /// A shooter tool's firing parameters, read from an item's `"firearm"`
    /// dictionary, e.g. `"firearm": {"ammo": "9mm"}`.
    ///
    /// A spec either loads from belt stock (`MagazineItem` empty —
    /// `Capacity` sizes the drum) or carries a magazine item of its own
    /// (`MagazineItem` set — `Capacity` sizes that magazine).
    /// </summary>
    public sealed record FirearmSpec
    {
        /// The ammunition item consumed per round fired.
        public string AmmoItem { get; init; } = string.Empty;

        /// The magazine item this tool carries, or empty for a magazine-less
        /// gun that loads from belt stock.
        public string MagazineItem { get; init; } = string.Empty;

        /// Rounds held — the belt drum of a magazine-less gun, or the
        /// carried magazine's capacity.
        public int Capacity { get; init; } = 17;

        /// Seconds between shots.
        public float FireInterval { get; init; } = 0.14f;

        /// <summary>
        /// From clamps this to 1–2000.
        /// </summary>
        public float Range { get; init; } = 150f;

        /// <summary>
        /// Reload duration; From clamps it to 0.2–10.
        /// </summary>
        public float ReloadTime { get; init; } = 2.1f;

        /// Cone half-apex, in degrees, from the hip ...
        public float HipSpread { get; init; } = 3f;

        /// ... and while aiming.
        public float AimSpread { get; init; } = 0.35f;

        /// Pitch kick per shot, in degrees.
        public float Recoil { get; init; } = 1.6f;

        /// The shot's loudness.
        public float Loudness { get; init; } = 110f;

        /// True when the gun carries a magazine item of its own.
        public bool UsesMagazine => MagazineItem.Length > 0;

        /// The firearm spec read from `item`, or null when `item` has no
        /// `firearm` dictionary.
        public static FirearmSpec From(Dictionary item)
        {
            Variant raw;
            // A missing `firearm` key, or one not holding a dictionary, means the item is no
            // firearm.
            if (!item.TryGetValue("firearm", out raw) ||
                raw.VariantType != Variant.Type.Dictionary)
                return null;
            Dictionary data = raw.AsGodotDictionary();
            // Absent keys take the property defaults, then every value is clamped. Capacity is
            // truncated before clamping: 350 gives 200, and 0.9 gives 0 and then 1.
            return new FirearmSpec
            {
                AmmoItem = Str(data, "ammo", string.Empty),
                MagazineItem = Str(data, "magazine", string.Empty),
                Capacity = Mathf.Clamp((int)Flt(data, "capacity", 17f), 1, 200),
                FireInterval = Mathf.Clamp(Flt(data, "fire_interval", 0.14f), 0.02f, 5f),
                Range = Mathf.Clamp(Flt(data, "range", 150f), 1f, 2000f),
                ReloadTime = Mathf.Clamp(Flt(data, "reload_time", 2.1f), 0.2f, 10f),
                HipSpread = Mathf.Clamp(Flt(data, "hip_spread", 3f), 0f, 30f),
                AimSpread = Mathf.Clamp(Flt(data, "aim_spread", 0.35f), 0f, 30f),
                Recoil = Mathf.Clamp(Flt(data, "recoil", 1.6f), 0f, 20f),
                Loudness = Mathf.Clamp(Flt(data, "loudness", 110f), 0f, 1000f)
            };
        }

        private static string Str(Dictionary data, string key, string fallback)
        {
            Variant raw;
            // An empty value counts as absent, so `"magazine": ""` still makes a gun that loads
            // from belt stock.
            return data.TryGetValue(key, out raw) && raw.AsString().Length > 0
                ? raw.AsString() : fallback;
        }

        private static float Flt(Dictionary data, string key, float fallback)
        {
            Variant raw;
            // A present key is always converted and never replaced by the fallback; only the
            // caller's clamp bounds the result.
            return data.TryGetValue(key, out raw) ? (float)raw.AsDouble() : fallback;
        }
    }
}
