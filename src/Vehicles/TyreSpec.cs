using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Zalteno.Core.World;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// A tyre's per-surface grip and its effect on the wheel's suspension, rolling and sinkage, read from the tyre data file.
/// </summary>
public sealed class TyreSpec
{
    public const string Path = "res://Data/Tyres.json";
    public const string DefaultId = "all_terrain";

    /// <summary>What a wheel with no tyre behaves like: exactly as the suspension was tuned by hand.</summary>
    public static readonly TyreSpec Neutral = new() { Id = DefaultId, Name = "All-terrain", Grip = new Dictionary<SurfaceKind, float>() };

    private static Dictionary<string, TyreSpec> _all;

    public required string Id { get; init; }
    public required string Name { get; init; }

    /// <summary>Multiplier on the tyre's own lateral grip and on the cornering force, per surface. Absent is 1.</summary>
    public required IReadOnlyDictionary<SurfaceKind, float> Grip { get; init; }

    /// <summary>Multiplier on the suspension's spring rate. Absent is 1.</summary>
    public float Stiffness { get; init; } = 1f;

    /// <summary>Multiplier on the wheel's spin-to-speed ratio. Absent is 1.</summary>
    public float Rolling { get; init; } = 1f;

    /// <summary>Multiplier on how far the wheel sinks below its neutral rest length. Absent is 1.</summary>
    public float Sinkage { get; init; } = 1f;

    /// <summary>The surface's own multiplier, or 1 for a surface the file does not name.</summary>
    public float GripOn(SurfaceKind kind) => Grip.TryGetValue(kind, out float grip) ? grip : 1f;

    /// <summary>
    /// Parsed once on first use; a missing or empty file gives no tyres, and Get then falls back to
    /// Neutral.
    /// </summary>
    public static IReadOnlyDictionary<string, TyreSpec> All => _all ??= Parse(FileAccess.GetFileAsString(Path));

    /// <summary>The tyre with this id; a wheel with no tyre or an unknown id gets the default tyre.</summary>
    public static TyreSpec Get(string id) => id is not null && All.TryGetValue(id, out TyreSpec tyre) ? tyre : All.TryGetValue(DefaultId, out TyreSpec neutral) ? neutral : Neutral;

    public static Dictionary<string, TyreSpec> Parse(string json)
    {
        // Ids are case-sensitive.
        var result = new Dictionary<string, TyreSpec>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(json)) return result;

        using JsonDocument document = JsonDocument.Parse(json);
        foreach (JsonProperty entry in document.RootElement.EnumerateObject())
        {
            // Keys starting with an underscore, and non-object entries, are skipped.
            if (entry.Name.StartsWith('_') || entry.Value.ValueKind != JsonValueKind.Object) continue;
            JsonElement body = entry.Value;
            // The grip table is optional; one without it is the neutral tyre under its own name.
            var grip = new Dictionary<SurfaceKind, float>();
            // One unknown or wrongly cased surface throws and fails the whole file; a repeated
            // surface keeps its last value.
            if (body.TryGetProperty("grip", out JsonElement given) && given.ValueKind == JsonValueKind.Object)
                foreach (JsonProperty surface in given.EnumerateObject())
                    grip[Enum.TryParse(surface.Name, ignoreCase: false, out SurfaceKind kind) ? kind
                        : throw new FormatException($"{Path}: tyre '{entry.Name}' names a surface '{surface.Name}' that does not exist")] = surface.Value.GetSingle();
            // A repeated tyre id keeps its last entry.
            result[entry.Name] = new TyreSpec
            {
                Id = entry.Name,
                Name = body.TryGetProperty("name", out JsonElement label) ? label.GetString() ?? entry.Name : entry.Name,
                Grip = grip,
                Stiffness = Number(body, "stiffness"),
                Rolling = Number(body, "rolling"),
                Sinkage = Number(body, "sinkage"),
            };
        }
        return result;
    }

    /// <summary>
    /// Missing or non-numeric gives 1; an explicit 0 is kept.
    /// </summary>
    private static float Number(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number ? value.GetSingle() : 1f;
}
