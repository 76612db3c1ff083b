using System;
using Godot;
using Godot.Collections;
using Zalteno.Core.App;

namespace Zalteno.Core.Stats.Skills;

/// <summary>The character's skills on this machine.</summary>
public sealed partial class SkillBook : Node
{
	public const string NodeName = "SkillBook";
	public const int FileVersion = 0;

	public static SkillBook Current { get; private set; }

	public required string Path { get; init; }

	public SkillSet Skills { get; } = new();

	/// <summary>A copy of the skills as they were loaded.</summary>
	public SkillSet Claimed { get; } = new();

	/// <summary>The field this book competes under.</summary>
	public required SkillField Field { get; init; }

	/// <summary>False until a full payload has arrived. Until then saving could overwrite the real record
	/// with a default one.</summary>
	public bool Synced { get; private set; }

	/// <summary>The skills changed.</summary>
	public event Action Changed;

	/// <summary>A skill reached a new level.</summary>
	public event Action<string, int> LeveledUp;

	/// <summary>This skill's bonus to an effect at its current level, as a fraction. 0 when there is
	/// no current book or when <see cref="Disabled"/> is set.</summary>
	public static float Effect(string skillId, string effect) =>
		Disabled ? 0f : Current?.Skills.Effect(skillId, effect) ?? 0f;

	/// <summary>When set, every skill effect reads as 0.</summary>
	public static bool Disabled { get; set; }

	/// <summary>A multiplier from a skill, never below a twentieth of the base.</summary>
	public static float Factor(string skillId, string effect) =>
		Mathf.Max(0.05f, 1f + Effect(skillId, effect));

	public override void _Ready()
	{
		// The last book to become ready is the one the static Effect and Factor read from.
		Current = this;
		Load(Path, Skills);
		// Copied right after loading and before any Receive, so Claimed keeps what was on disk.
		Claimed.CopyFrom(Skills);
		Field.Claim(Skills);
	}

	public override void _ExitTree()
	{
		// Cleared only if no newer book has taken over. Flushing here keeps changes still waiting
		// out the settle time.
		if (ReferenceEquals(Current, this)) Current = null;
		Flush();
	}

	public override void _Notification(int what)
	{
		if (what == NotificationWMCloseRequest) Flush();
	}

	private bool _pending;
	private double _saveIn;
	private const double SaveSettle = 2.0;   // a burst of improvements writes once, not per tick

	public override void _Process(double delta)
	{
		if (!_pending) return;
		_saveIn -= delta;
		if (_saveIn <= 0) Flush();
	}

	public void Receive(Dictionary payload, bool full)
	{
		// A snapshot from before the read, so only levels that rose fire LeveledUp.
		var before = new SkillSet();
		before.CopyFrom(Skills);
		Skills.Read(payload, full);
		// The |= means a later partial payload never clears Synced.
		Synced |= full;

		foreach (var (id, p) in Skills.Entries)
			if (p.Level > before.Level(id)) LeveledUp?.Invoke(id, p.Level);

		_pending = true;
		// Each payload restarts the countdown, so the write happens SaveSettle seconds after the
		// last change.
		_saveIn = SaveSettle;
		Changed?.Invoke();
	}

	public void Flush()
	{
		if (!_pending || !Synced) return;   // never overwrite a real record with a default one
		// This is cleared even when the write fails; only the next Receive marks the book pending
		// again.
		_pending = false;
		// With an empty path the book lives in memory only.
		if (Path.Length > 0) Save(Path, Skills);
	}

	public static void Load(string path, SkillSet into)
	{
		// Cleared first, so a missing or unreadable file leaves an empty set rather than the
		// previous contents.
		into.Clear();
		if (!FileAccess.FileExists(path)) return;

		var json = new Json();
		if (json.Parse(FileAccess.GetFileAsString(path)) == Error.Ok
			&& json.Data.VariantType == Variant.Type.Dictionary
			&& json.Data.AsGodotDictionary().TryGetValue("skills", out var stored)
			&& stored.VariantType == Variant.Type.Dictionary)
		{
			into.Read(stored.AsGodotDictionary(), full: true);
			return;
		}

		GD.PushWarning($"SkillBook: {path} is corrupt; moved aside and starting fresh");
		// Keeps the unreadable content beside the path, so the next save cannot overwrite it.
		DirAccess.RenameAbsolute(ProjectSettings.GlobalizePath(path), ProjectSettings.GlobalizePath(path) + ".corrupt");
	}

	public static bool Save(string path, SkillSet skills)
	{
		if (!UserPaths.EnsureFor(path)) return false;

		return SafeFile.WriteText(path,
			Json.Stringify(new Dictionary
			{
				["version"] = FileVersion,
				["skills"] = skills.ToFileDictionary(),
			}, "  "),
			NodeName);
	}
}
