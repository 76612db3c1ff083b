using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.World.Landmarks;

/// <summary>
/// The stored stock of every camp: per team, and per camp that has no team, keyed by a string.
/// Kept in one JSON file in the user data directory.
/// </summary>
public sealed class CampStoreFile
{
	/// <summary>Version 0: <c>{"format": 0, "teams": {"1": [...]}, "personal": {"key": [...]}}</c>.</summary>
	public const int Format = 0;

	private const string FileName = "campstores.json";

	/// <summary>The number of stock slots a team has.</summary>
	public const int TeamSlots = 96;

	/// <summary>The number of stock slots a camp with no team has.</summary>
	public const int PersonalSlots = 48;

	private string _directory = string.Empty;
	private string _lastWritten = string.Empty;

	/// <summary>Stored stock per TEAM, keyed by team number.</summary>
	public Dictionary<int, Godot.Collections.Array> Teams { get; } = new();

	/// <summary>Stored stock per CAMP THAT HAS NO TEAM, keyed by a string.</summary>
	public Dictionary<string, Godot.Collections.Array> Personal { get; } = new();

	/// <summary>Reads the file from the given directory (empty maps if it is absent or not a camp store file).</summary>
	public static CampStoreFile LoadFrom(string directory)
	{
		var file = new CampStoreFile { _directory = directory };
		string path = directory + "/" + FileName;
		if (FileAccess.FileExists(path))
		{
			string text = FileAccess.GetFileAsString(path);
			// JSON numbers parse as doubles, hence AsDouble. A file that is not a format 0 camp
			// store is set aside, and the maps start empty.
			if (Json.ParseString(text).AsGodotDictionary() is { } root
					&& root.TryGetValue("format", out var format) && (int)format.AsDouble() == Format)
			{
				if (root.TryGetValue("teams", out var teams) && teams.VariantType == Variant.Type.Dictionary)
				{
					foreach (var entry in teams.AsGodotDictionary())
						if (int.TryParse(entry.Key.AsString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int key)
								&& entry.Value.VariantType == Variant.Type.Array)
							file.Teams[key] = entry.Value.AsGodotArray();
				}
				if (root.TryGetValue("personal", out var personal)
						&& personal.VariantType == Variant.Type.Dictionary)
				{
					foreach (var entry in personal.AsGodotDictionary())
						if (entry.Key.AsString().Length > 0 && entry.Value.VariantType == Variant.Type.Array)
							file.Personal[entry.Key.AsString()] = entry.Value.AsGodotArray();
				}
				// Keeping the text read lets a later save that would produce exactly this text
				// skip the write.
				file._lastWritten = text;
			}
			else
			{
				GD.PrintErr($"CampStoreFile: {path} is not a format {Format} camp store file; setting it aside.");
				SafeFile.SetAside(path, "CampStoreFile");
			}
		}
		return file;
	}

	/// <summary>Writes the file, skipping a write that would not change it, and removing it when nothing is stored.</summary>
	public void Save(IEnumerable<(int team, Godot.Collections.Array stock)> teams,
		IEnumerable<(string key, Godot.Collections.Array stock)> personal)
	{
		// An instance not made by LoadFrom has no directory and never writes.
		if (string.IsNullOrEmpty(_directory))
			return;
		// Stocks are merged into the maps, so teams and keys not passed this time keep what they
		// had.
		foreach (var (team, stock) in teams)
			Teams[team] = stock;
		foreach (var (key, stock) in personal)
			Personal[key] = stock;
		var entries = new Godot.Collections.Dictionary();
		// Empty stocks are left out of the file but stay in the maps.
		foreach (var pair in Teams)
			if (HasAny(pair.Value))
				entries[((long)pair.Key).ToString(CultureInfo.InvariantCulture)] = pair.Value;
		var playerEntries = new Godot.Collections.Dictionary();
		foreach (var pair in Personal)
			if (HasAny(pair.Value))
				playerEntries[pair.Key] = pair.Value;
		string path = _directory + "/" + FileName;
		if (entries.Count == 0 && playerEntries.Count == 0)
		{
			if (FileAccess.FileExists(path))
				DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
			// Clearing the remembered text makes the next save with stock write again.
			_lastWritten = string.Empty;
			return;
		}
		string text = Json.Stringify(new Godot.Collections.Dictionary
		{
			["format"] = Format,
			["teams"] = entries,
			["personal"] = playerEntries,
		}, indent: "", sortKeys: true);
		// When the directory check fails, _lastWritten is left as it was, so the next save tries
		// again.
		if (text == _lastWritten || !UserPaths.Ensure(_directory))
			return;
		SafeFile.WriteText(path, text, "CampStoreFile");
		_lastWritten = text;
	}

	private static bool HasAny(Godot.Collections.Array items)
	{
		foreach (Variant item in items)
			if (item.VariantType != Variant.Type.Nil && !(item.VariantType is Variant.Type.Float or Variant.Type.Int && item.AsDouble() == 0.0))
				return true;
		return false;
	}
}
