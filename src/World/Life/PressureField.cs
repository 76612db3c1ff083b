using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Net;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Persistence;

namespace Zalteno.Core.World.Life;

/// <summary>
/// Pressure is one number for where the player is: a baseline (wild ground
/// is quiet, a settlement's centre is loud and the ground out of one carries
/// some of its noise with it) times a day-night curve times a disturbance
/// the player put there that quiets on its own, plus the weight of the
/// roaming hordes over the cell. The disturbance and the hordes' losses are
/// saved with the world; the baselines are derived again from it.
/// </summary>
/// <remarks>
/// Everything here runs on the authority. The day-night curve is of game
/// time (<see cref="Catchup"/>).
/// </remarks>
public sealed partial class PressureField : Node
{
	public const string NodeName = "Pressure";

	/// <summary>
	/// How fast an artificial quiet settles, in seconds: the time constant of
	/// its decay, two days.
	/// </summary>
	public const double DecaySeconds = 172800.0;

	/// <summary>A cap so standing on a cell cannot pin it as loud forever.</summary>
	public const float MaxDisturbance = 4f;

	/// <summary>A floor below every reading.</summary>
	public const float MinPressure = 0.3f;

	/// <summary>The ceiling on the whole, so a stack of baselines cannot run away.</summary>
	public const float MaxPressure = 5f;

	/// <summary>
	/// The share of a disturbance each of the eight cells around the one it
	/// lands in takes; the middle takes all of it.
	/// </summary>
	public const float NeighbourShare = 0.35f;

	/// <summary>What one shot adds to the cell it lands in.</summary>
	public const float PerGunshot = 0.04f;

	/// <summary>
	/// What a piece of construction adds to the cell it lands in, a fraction of
	/// a shot's.
	/// </summary>
	public const float PerBuildPiece = 0.015f;

	public const float WildBaseline = 0.6f;

	/// <summary>
	/// The middle of a city: loud enough that nothing even stops to graze.
	/// </summary>
	public const float CityBaseline = 2.5f;

	public const float VillageBaseline = 1.6f;

	/// <summary>
	/// How far past a settlement's radius its noise carries before thinning
	/// back to wild.
	/// </summary>
	public const float SettlementFringe = 350f;

	/// <summary>
	/// A disturbance quiet enough that keeping its cell is not worth it:
	/// below this, <see cref="Prune"/> drops it.
	/// </summary>
	const float Forgotten = 0.005f;

	/// <summary>
	/// How often, in seconds, the authority writes down what disturbance is left.
	/// </summary>
	const double AutosaveInterval = 30.0;

	/// <summary>
	/// The disturbance file's format. The baselines are not in it: they are
	/// regenerated from the world.
	/// </summary>
	const int Format = 1;

	const string FileName = "pressure.json";

	bool _started;
	bool _dirty;

	readonly Dictionary<long, (float value, double at)> _disturbed = new();
	readonly Dictionary<long, float> _baseline = new();

	// the roaming hordes of the world's roads, listed once on the first read
	List<RoamingHorde>? _hordes;

	// how long, in game seconds, one lost wolf of a horde takes to grow back
	public const double HordeRegrowSeconds = 28_800.0;

	public required GameSession Session { get; init; }

	// where the autosave puts its file; derived from the session on first use
	string _directory = string.Empty;
	double _saveIn = AutosaveInterval;

	// each horde's lost count and the game second it was last thinned at
	readonly Dictionary<int, (int lost, double at)> _thinned = new();

	public static PressureField? Current { get; private set; }

	/// <summary>
	/// The horde <paramref name="horde"/> is now, at <paramref name="now"/>: its
	/// `Size` minus what is still lost of it after grow-back.
	/// </summary>
	public int StrengthOf(RoamingHorde horde, double now)
	{
		EnsureStarted();
		// A horde never thinned, or absent after a load, reads at its full Size.
		return _thinned.TryGetValue(horde.Id, out var t) ? Math.Max(0, horde.Size - LostAt(t.lost, t.at, now)) : horde.Size;
	}

	/// <summary>
	/// A single wolf of `horde` killed at <paramref name="now"/>: what is still
	/// lost of it plus one, capped at `horde.Size`, growing back from now.
	/// </summary>
	public void Thin(RoamingHorde horde, double now)
	{
		EnsureStarted();
		// The loss held so far is grown back to now before the new kill is added and the clock
		// restarts, so the earlier partial regrowth progress is dropped.
		var held = _thinned.TryGetValue(horde.Id, out var t) ? LostAt(t.lost, t.at, now) : 0;
		// Capped at Size, so killing more than a horde holds never stores a debt beyond it.
		_thinned[horde.Id] = (Math.Min(horde.Size, held + 1), now);
		_dirty = true;
	}

	// what is left of `lost` wolves of a horde thinned at `since`, at `now`: every whole
	// `HordeRegrowSeconds` left alone puts one wolf back, until none are lost at all
	public static int LostAt(int lost, double since, double now) =>
		Math.Max(0, lost - (int)(Math.Max(0.0, now - since) / HordeRegrowSeconds));

	public override void _Ready() => Current = this;

	public override void _ExitTree()
	{
		Save();
		if (Current == this) Current = null;
	}

	public override void _Notification(int what)
	{
		// quit: a kill since the last autosave writes before the window closes
		if (what == NotificationWMCloseRequest) Save();
	}

	public override void _PhysicsProcess(double delta)
	{
		if (!Session.IsAuthority || Session.Runtime == null || Session.State != GameSession.SessionState.Running) return;
		EnsureStarted();
		_saveIn -= delta;
		if (_saveIn <= 0.0)
		{
			_saveIn = AutosaveInterval;
			// The prune marks the state dirty whenever it drops a cell, so the file written next
			// has the forgotten cells removed.
			Prune(Catchup.Now);
			Save();
		}
	}

	// the runtime lands a moment after the session runs, so this starts on the
	// first use that finds it
	void EnsureStarted()
	{
		// This runs on any read, so the load happens on first use instead of in _Ready, when the
		// runtime may not exist yet.
		if (_started || !Session.IsAuthority || Session.Runtime == null) return;
		_started = true;
		_directory = UserPaths.World(Session.WorldPresetId, Session.WorldSeed);
		Load();
	}

	// what decayed to indifference, deleted: the dictionary would otherwise
	// grow without bound over a long session
	void Prune(double now)
	{
		List<long>? gone = null;
		foreach (var (key, (value, at)) in _disturbed)
		{
			// With a time constant of two days, a capped value of 4 falls below Forgotten after
			// about 13.4 days, since ln(800) * 2 days is roughly 13.4 days.
			if (Decayed(value, now - at) < Forgotten) (gone ??= new List<long>()).Add(key);
		}
		if (gone == null) return;
		foreach (var key in gone) _disturbed.Remove(key);
		_dirty = true;
	}

	void Save()
	{
		// Writes nothing when nothing changed or when no directory has been derived yet; the
		// latter holds until EnsureStarted has run on the authority.
		if (!_dirty || _directory.Length == 0 || !UserPaths.Ensure(_directory)) return;
		var cells = new Godot.Collections.Array();
		foreach (var (key, (value, at)) in _disturbed)
		{
			var (cx, cz) = Unkey(key);
			cells.Add(new Godot.Collections.Dictionary { ["cx"] = cx, ["cz"] = cz, ["v"] = value, ["t"] = at });
		}
		var path = $"{_directory}/{FileName}";
		using var file = FileAccess.Open(path, FileAccess.ModeFlags.Write);
		if (file == null)
		{
			GD.PrintErr($"[pressure] cannot write {path}: {FileAccess.GetOpenError()}");
			return;
		}
		var hordes = new Godot.Collections.Array();
		foreach (var (id, (lost, at)) in _thinned)
			hordes.Add(new Godot.Collections.Dictionary { ["id"] = id, ["lost"] = lost, ["t"] = at });
		file.StoreString(Json.Stringify(
			new Godot.Collections.Dictionary { ["format"] = Format, ["cells"] = cells, ["hordes"] = hordes }, indent: "\t"));
		// Cleared only after a successful write, so a failed open leaves the state dirty and it is
		// tried again at the next autosave.
		_dirty = false;
	}

	// a missing or unreadable file reads as no disturbance and no horde thinned
	void Load()
	{
		var path = $"{_directory}/{FileName}";
		if (!FileAccess.FileExists(path)) return;
		var read = Json.ParseString(FileAccess.GetFileAsString(path));
		if (read.VariantType != Variant.Type.Dictionary) return;
		var data = read.AsGodotDictionary();
		// A file in any other format is ignored entirely rather than half read, and the world
		// starts with no disturbance.
		if (!data.TryGetValue("format", out var format) || (int)format.AsDouble() != Format) return;
		if (!data.TryGetValue("cells", out var cells) || cells.VariantType != Variant.Type.Array) return;
		foreach (var raw in cells.AsGodotArray())
		{
			if (raw.VariantType != Variant.Type.Dictionary) continue;
			var entry = raw.AsGodotDictionary();
			var cx = entry.TryGetValue("cx", out var a) ? (int)a.AsDouble() : 0;
			var cz = entry.TryGetValue("cz", out var b) ? (int)b.AsDouble() : 0;
			var value = entry.TryGetValue("v", out var c) ? (float)c.AsDouble() : 0f;
			var at = entry.TryGetValue("t", out var d) ? d.AsDouble() : 0.0;
			// Values read back are clamped into 0..MaxDisturbance, the same range Add keeps.
			_disturbed[Key(cx, cz)] = (Mathf.Clamp(value, 0f, MaxDisturbance), at);
		}
		// an old file with none simply reads no horde thinned at all
		if (data.TryGetValue("hordes", out var heardFrom) && heardFrom.VariantType == Variant.Type.Array)
			foreach (var raw in heardFrom.AsGodotArray())
			{
				if (raw.VariantType != Variant.Type.Dictionary) continue;
				var entry = raw.AsGodotDictionary();
				var id = entry.TryGetValue("id", out var a) ? (int)a.AsDouble() : -1;
				var lost = entry.TryGetValue("lost", out var b) ? (int)b.AsDouble() : 0;
				var at = entry.TryGetValue("t", out var c) ? c.AsDouble() : 0.0;
				// Entries with no id or no losses are skipped, because a horde with nothing lost
				// needs no entry.
				if (id >= 0 && lost > 0) _thinned[id] = (lost, at);
			}
		if (_disturbed.Count > 0) GD.Print($"[pressure] {_disturbed.Count} disturbed cell(s) remembered");
	}

	// what is left of the original effect after `seconds`: an exponential fall
	// with DecaySeconds as its time constant, never negative
	public static float Decayed(float value, double seconds) =>
		value * (float)Math.Exp(-Math.Max(0.0, seconds) / DecaySeconds);

	/// <summary>
	/// Game time's contribution: noon is the quietest the ground gets and
	/// midnight the loudest, not a step between them -- a scale, not a toggle.
	/// </summary>
	public static float NightFactor(double inGameSeconds)
	{
		// Wraps negative game seconds into 0..86400 as well, since C# % keeps the sign of the
		// dividend.
		var day = ((inGameSeconds % 86_400.0) + 86_400.0) % 86_400.0;
		// The cosine is 1 at second 0 and 0 at half a day, so with this formula second 0 of the
		// day is the loudest point and 43200 the quietest.
		var toNightPeak = 0.5f * (1f + Mathf.Cos((float)(day / 86_400.0 * Math.PI * 2.0)));
		// The factor runs from 0.8 to 1.5. At day 0 it is 0.8 + 0.7 * 1 = 1.5, and at 43200 it is
		// 0.8.
		return 0.8f + 0.7f * toNightPeak;
	}

	/// <summary>
	/// How loud a point is, before its day: a settlement's centre is loud (a
	/// city's the loudest of all), the ground within its radius takes all of
	/// it, and that noise thins back to wild over
	/// <see cref="SettlementFringe"/> past the radius.
	/// </summary>
	public static float Baseline(IEnumerable<Settlement> settlements, float x, float z)
	{
		var baseline = WildBaseline;
		foreach (var settlement in settlements)
		{
			var axis = SettlementKinds.IsCity(settlement.Kind) ? CityBaseline : VillageBaseline;
			var distance = new Vector2(settlement.X - x, settlement.Z - z).Length();
			var here = distance <= settlement.Radius
				? axis
				: Mathf.Lerp(axis, WildBaseline, Mathf.Clamp((distance - settlement.Radius) / SettlementFringe, 0f, 1f));
			// Overlapping settlements do not add up. The loudest one at the point wins, so two
			// villages side by side stay at village level.
			baseline = Mathf.Max(baseline, here);
		}
		return baseline;
	}

	/// <summary>
	/// The parts summed and clamped the one way everyone reads: the baseline
	/// times the day's factor, raised by the disturbance, plus
	/// <paramref name="hordes"/>, the weight of horde territory over the cell.
	/// </summary>
	public static float Combine(float baseline, float night, float disturbance, float hordes = 0f) =>
		Mathf.Clamp((baseline * night) * (1f + disturbance) + hordes, MinPressure, MaxPressure);

	// every roaming horde of the world's civil roads, listed once
	public IReadOnlyList<RoamingHorde> Hordes =>
		_hordes ??= Session.Runtime is { } runtime ? RoamingHordes.Of(Session.WorldSeed, runtime.Field.Civil.Roads) : [];

	public float HordesOf(int cellX, int cellZ, double now)
	{
		// each horde weighed by the share of its wolves still alive
		if (Session.Runtime is not { } runtime || Hordes.Count <= 0) return 0f;
		return RoamingHordes.WeightAt(Hordes, runtime.Field.Civil.Roads, RangeCells.Centre(cellX, cellZ), now,
			h => StrengthOf(h, now) / (float)h.Size);
	}

	// a position reads the cell it is in
	public float At(Godot.Vector3 position, double now)
	{
		var (cellX, cellZ) = RangeCells.At(position.X, position.Z);
		return AtCell(cellX, cellZ, now);
	}

	// the same answer scaled by the world's progression tier
	public float At(Godot.Vector3 position, double now, int tier) => ScaleByTier(At(position, now), tier);

	public static float ScaleByTier(float pressure, int tier) => pressure * ProgressionTier.PressureMultiplier(tier);

	public float AtCell(int cellX, int cellZ, double now, bool withHordes = true) =>
		Combine(BaselineOf(cellX, cellZ), NightFactor(now), DisturbanceOf(cellX, cellZ, now),
			withHordes ? HordesOf(cellX, cellZ, now) : 0f);

	public float DisturbanceOf(int cellX, int cellZ, double now)
	{
		EnsureStarted();
		return _disturbed.TryGetValue(Key(cellX, cellZ), out var cell) ? Decayed(cell.value, now - cell.at) : 0f;
	}

	/// <summary>
	/// The middle of a cell's baseline, computed once: settlements and the
	/// world's seed are fixed, so the answer cannot change and need not be
	/// asked again the next time a creature in the cell needs it.
	/// </summary>
	public float BaselineOf(int cellX, int cellZ)
	{
		var key = Key(cellX, cellZ);
		// The cache is never cleared. If the runtime is not there yet, the wild baseline is cached
		// for the cell and kept from then on.
		if (_baseline.TryGetValue(key, out var value)) return value;
		var level = WildBaseline;
		if (Session.Runtime is { } runtime)
		{
			var centre = RangeCells.Centre(cellX, cellZ);
			level = Baseline(runtime.Field.Civil.Settlements, centre.X, centre.Y);
		}
		_baseline[key] = level;
		return level;
	}

	/// <summary>
	/// Something the player just did at <paramref name="position"/>: the cell
	/// they are in takes all of it, each of the eight around it
	/// <see cref="NeighbourShare"/> of it. Nothing here is synced and a client
	/// must not write it.
	/// </summary>
	public static void Disturb(Godot.Vector3 position, float strength)
	{
		var field = Current;
		if (field == null || strength <= 0f) return;
		field.EnsureStarted();
		// EnsureStarted does nothing on a client or before the runtime exists, so this return
		// keeps Disturb from writing cells that were never loaded.
		if (!field._started) return;
		var now = Catchup.Now;
		var (cx, cz) = RangeCells.At(position.X, position.Z);
		for (var dz = -1; dz <= 1; dz++)
		{
			for (var dx = -1; dx <= 1; dx++)
			{
				var share = dx == 0 && dz == 0 ? 1f : NeighbourShare;
				field.Add(cx + dx, cz + dz, strength * share, now);
			}
		}
	}

	/// <summary>
	/// Takes <paramref name="fraction"/> of what disturbance is left off the
	/// cell at <paramref name="position"/>.
	/// </summary>
	public void Relieve(Godot.Vector3 position, float fraction)
	{
		var (cx, cz) = RangeCells.At(position.X, position.Z);
		var key = Key(cx, cz);
		// A cell with no disturbance has nothing to take off and stays absent.
		if (_disturbed.TryGetValue(key, out var cell))
		{
			var now = Catchup.Now;
			// Restamping with now resets the cell's clock to the reduced value, which keeps
			// Decayed consistent for the cell.
			_disturbed[key] = (Decayed(cell.value, now - cell.at) * (1f - Mathf.Clamp(fraction, 0f, 1f)), now);
			_dirty = true;
		}
	}

	// the surviving value is computed at write time so the cell also carries
	// the moment it was last touched, not only the value at it
	void Add(int cellX, int cellZ, float amount, double now)
	{
		var key = Key(cellX, cellZ);
		// The old value is decayed to now before the new amount goes on, so the stored pair always
		// reads as a value at its own timestamp.
		var here = _disturbed.TryGetValue(key, out var cell) ? Decayed(cell.value, now - cell.at) : 0f;
		// Keeps the later of the two timestamps, so a write stamped with an earlier game second
		// never moves a cell's clock backwards and never makes its decay look longer than it was.
		_disturbed[key] = (Mathf.Min(MaxDisturbance, here + amount), Math.Max(now, cell.at));
		_dirty = true;
	}

	/// <summary>
	/// The x coordinate takes the high 32 bits and z the low 32, cast through uint so a negative z
	/// does not sign-extend over x. For example (1, -1) packs to 0x00000001_FFFFFFFF.
	/// </summary>
	static long Key(int cellX, int cellZ) => ((long)cellX << 32) | (uint)cellZ;

	// the exact inverse of Key over the int32 range a cell can take
	static (int cellX, int cellZ) Unkey(long key) => ((int)(key >> 32), (int)(uint)key);
}
