/*
 * Persists one StoveRecord per stove id as JSON in a save directory. LoadFrom binds a store to a
 * directory and reads the file if it exists. A file with a wrong or missing format is set aside,
 * and entries are parsed leniently with negative counts clamped. Default records are dropped on
 * load and skipped on save. Save writes whatever dictionary it is given, or deletes the file when
 * nothing remains.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.World.Towns;

/// <summary>One stove's persistent state.</summary>
public sealed class StoveRecord
{
    /// <summary>is the stove burning?</summary>
    public bool IsLit { get; set; }

    /// <summary>whole logs in the fire box</summary>
    public int StoredLogs { get; set; }

    /// <summary>sticks, each worth half a log</summary>
    public int StoredSticks { get; set; }

    /// <summary>burn time left</summary>
    public double BurnSecondsLeft { get; set; }

    /// <summary>time the record was last updated</summary>
    public double LastUpdatedAt { get; set; }

    /// <summary>logs + sticks/2</summary>
    public double StoredFuelLogs => StoredLogs + StoredSticks * 0.5;

    /// <summary>
    /// LastUpdatedAt is ignored here. An unlit stove with no fuel and no burn time carries nothing
    /// worth saving.
    /// </summary>
    public bool IsDefault => !IsLit && StoredLogs <= 0 && StoredSticks <= 0 && BurnSecondsLeft <= 0.0;
}

/// <summary>
/// stoves.json in the save directory: stoves that are lit or still hold fuel, keyed by stove id. A file of
/// another format is set aside and ignored.
/// </summary>
public sealed class StoveStore
{
    private const int Format = 0;
    private const string FileName = "stoves.json";

    private string _directory = string.Empty;

    /// <summary>stove id → record</summary>
    public Dictionary<int, StoveRecord> Stoves { get; } = new();

    public static StoveStore LoadFrom(string directory)
    {
        var store = new StoveStore { _directory = directory };
        var path = $"{directory}/{FileName}";
        if (!FileAccess.FileExists(path)) return store;
        var root = Json.ParseString(FileAccess.GetFileAsString(path)).AsGodotDictionary();
        // JSON numbers parse as doubles, so the format is read as a double and cast. A null root
        // or a missing key also counts as a mismatch.
        if (root == null || !root.TryGetValue("format", out var format) || (int)format.AsDouble() != Format)
        {
            GD.PrintErr($"StoveStore: {path} is not a format {Format} stove file; ignoring it.");
            SafeFile.SetAside(path, "StoveStore");
            return store;
        }
        // A correct format with no usable stoves section gives an empty store, and the file is not
        // set aside.
        if (!root.TryGetValue("stoves", out var stovesValue) || stovesValue.AsGodotDictionary() is not { } stoves) return store;

        foreach (Variant key in stoves.Keys)
        {
            // JSON object keys are strings, so ids are parsed back to int, and non-numeric keys
            // are skipped.
            if (!int.TryParse(key.AsString(), out var id)) continue;
            if (stoves[key].AsGodotDictionary() is not { } node) continue;
            // A missing field falls back to false or 0. For example, "logs": -3 becomes 0 and
            // "logs": 2.7 becomes 2 through truncation.
            var record = new StoveRecord
            {
                IsLit = node.TryGetValue("lit", out var lit) && lit.AsBool(),
                StoredLogs = node.TryGetValue("logs", out var logs) ? Mathf.Max(0, (int)logs.AsDouble()) : 0,
                StoredSticks = node.TryGetValue("sticks", out var sticks) ? Mathf.Max(0, (int)sticks.AsDouble()) : 0,
                BurnSecondsLeft = node.TryGetValue("burn", out var burn) ? Math.Max(0.0, burn.AsDouble()) : 0.0,
                LastUpdatedAt = node.TryGetValue("at", out var at) ? at.AsDouble() : 0.0,
            };
            if (!record.IsDefault) store.Stoves[id] = record;
        }
        return store;
    }

    /// <summary>Writes every non-default record; removes the file when none is left.</summary>
    public void Save(IReadOnlyDictionary<int, StoveRecord> stoves)
    {
        // A store not created by LoadFrom has an empty directory, so Save does nothing. It also
        // does nothing if the directory cannot be ensured.
        if (string.IsNullOrEmpty(_directory) || !UserPaths.Ensure(_directory)) return;
        var path = $"{_directory}/{FileName}";
        var inner = new Godot.Collections.Dictionary();
        foreach (var (key, record) in stoves)
        {
            if (record.IsDefault) continue;
            // Ids become string keys because JSON objects need them, and LoadFrom parses them
            // back.
            inner[key.ToString()] = new Godot.Collections.Dictionary
            {
                ["lit"] = record.IsLit,
                ["logs"] = record.StoredLogs,
                ["sticks"] = record.StoredSticks,
                ["burn"] = record.BurnSecondsLeft,
                ["at"] = record.LastUpdatedAt,
            };
        }
        if (inner.Count == 0)
        {
            // RemoveAbsolute needs an OS path, so the Godot path is globalized first.
            if (FileAccess.FileExists(path)) DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
            return;
        }
        // The format number is written so that LoadFrom accepts the file.
        var root = new Godot.Collections.Dictionary { ["format"] = Format, ["stoves"] = inner };
        SafeFile.WriteText(path, Json.Stringify(root), "StoveStore");
    }
}
