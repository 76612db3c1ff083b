using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Life;

/// <summary>
/// Measured gait clips for animals: which clip plays for a role, how fast the creature
/// travels while it plays and how long the clip lasts.
///
/// <para>Keyed by species, then by behavioural role.</para>
/// </summary>
public static class AnimalGaits
{
    public const string Path = "res://Data/AnimalGaits.json";

    // Read on the first query and kept until Reload drops it.
    static Dictionary<string, Dictionary<string, Gait>> _table;

    /// <summary>The table entry for a species and role. False where no entry exists or
    /// its speed is too small to use.</summary>
    public static bool TryGet(string species, string role, out Gait gait)
    {
        // Loaded lazily. After Reload the next query parses the file again, and a failed parse
        // stays cached as an empty table until Reload.
        _table ??= Load();
        if (_table.TryGetValue(species, out var byRole) && byRole.TryGetValue(role, out gait))
            return gait.Speed > 0.05f;
        gait = default;
        return false;
    }

    /// <summary>Reparse the JSON on the next query.</summary>
    public static void Reload() => _table = null;

    // A missing file yields an empty table rather than an error.
    static Dictionary<string, Dictionary<string, Gait>> Load()
    {
        var table = new Dictionary<string, Dictionary<string, Gait>>();
        if (!FileAccess.FileExists(Path)) return table;
        using var file = FileAccess.Open(Path, FileAccess.ModeFlags.Read);
        if (Json.ParseString(file.GetAsText()).Obj is not Godot.Collections.Dictionary root)
        {
            GD.PrintErr($"[gaits] {Path} is not a JSON object");
            return table;
        }
        foreach (var species in root)
        {
            // Species or roles whose value is not a JSON object are skipped without a message.
            if (species.Value.Obj is not Godot.Collections.Dictionary byRole) continue;
            var gaits = new Dictionary<string, Gait>();
            foreach (var entry in byRole)
            {
                if (entry.Value.Obj is not Godot.Collections.Dictionary gait) continue;
                // Missing fields fall back to an empty clip and zero speed and length. Speed 1.5
                // with length 0.8 gives a Stride of 1.2 m.
                gaits[entry.Key.AsString()] = new Gait(
                    gait.TryGetValue("clip",   out var clip)   ? clip.AsString()    : string.Empty,
                    gait.TryGetValue("speed",  out var speed)  ? (float)speed.AsDouble()  : 0f,
                    gait.TryGetValue("length", out var length) ? (float)length.AsDouble() : 0f);
            }
            table[species.Key.AsString()] = gaits;
        }
        return table;
    }

    /// <param name="Clip">The exact clip name the animation player holds it under.</param>
    /// <param name="Speed">m/s of horizontal travel while it plays.</param>
    /// <param name="Length">The clip's duration, as the file declares it.</param>
    public readonly record struct Gait(string Clip, float Speed, float Length)
    {
        /// <summary>Metres of travel covered by one play of the clip.</summary>
        public float Stride => Speed * Length;
    }
}
