using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.App;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Map;
using Zalteno.Core.World.Salvage;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World;

/// <summary>
/// Owns the live world: one seed, one height field, no meshes and no collision until
/// the player comes near (design decision 169).
/// </summary>
public sealed partial class WorldRuntime : Node3D
{
	const int EditorSeed = 1337;
	const float SpawnClearance = 1.0f;
	const float SpawnMaxSlope = 22.0f;
	const float GateDetailRadius = 64.0f;
	const double GateTimeoutSeconds = 30.0;

	public int Seed { get; private set; } = EditorSeed;

	/// <summary>The preset the running world was generated with (design decision 194).</summary>
	public WorldPreset Preset { get; private set; } = WorldPreset.Resolve("archipelago");

	static WorldRuntime? s_current;
	public static WorldRuntime? Current => s_current;

	TerrainField? _field;
	public TerrainField Field => _field ??= new(new WorldSeed(Seed), Preset);

	TerrainOverlay? _overlay;

	/// <summary>Player-made terrain changes; empty in a fresh world (design decision 187).</summary>
	public TerrainOverlay Overlay => _overlay ??= new();

	TerrainSurface? _surface;

	/// <summary>The terrain the player stands on: base height plus edits (design decisions 176, 187).</summary>
	public TerrainSurface Surface => _surface ??= new(Field, Overlay);

	ChunkStreamer? _streamer;
	WaterSurfaces? _water;
	GrassField? _grass;
	PropField? _props;
	TreeField? _trees;
	TreeColliders? _trunks;
	MapTiles? _mapTiles;

	// The loading gate: the player is held until the ground under it is genuinely buildable.
	PlayerController? _gated;
	bool _released;
	double _gateElapsed;

	// Real-world clock autosave (design decision 210): one timer, re-armed for the next real
	// hour so every client saves at the same wall-clock moments.
	Timer? _autosaveTimer;

	public ChunkStreamer? Streamer => _streamer;
	public WaterSurfaces? Water => _water;
	public GrassField? Grass => _grass;
	public PropField? Props => _props;
	public TreeField? Trees => _trees;
	public TreeColliders? Trunks => _trunks;
	public MapTiles? MapTiles => _mapTiles;

	public bool HasGroundCoverage => _streamer?.HasGroundCoverage ?? false;
	public bool IsPlayerReleased => _released;

	/// <summary>
	/// One client in the world owns the shared state: terrain edits, regrowth, salvage
	/// respawn, rabbit thinning and the map cache. Everyone generates; only this one writes.
	/// </summary>
	public bool IsAuthority { get; set; }

	/// <summary>Called by the host before this enters the tree (design decision 194).</summary>
	public void Initialise(int seed, string presetId)
	{
		Seed = seed;
		Preset = WorldPreset.Resolve(presetId);
		// The cached field, overlay and surface are cleared so the next access rebuilds them from
		// the new seed and preset; this must happen before _Ready binds them.
		_field = null;
		_overlay = null;
		_surface = null;
	}

	public override void _Ready()
	{
		s_current = this;
		GD.Print($"[world] seed {Seed}, preset '{Preset.Id}' ({Preset.Fingerprint:X8}), " +
			$"generator v{WorldPreset.GeneratorVersion}");

		if (IsAuthority)
		{
			// A real editing session resumes from the running game's clock (design decision
			// 210), unless the launch explicitly pinned the sun (design decision 68).
			if (LaunchOptions.TimeOfDay < 0f
				&& WorldSave.TryReadHeader(Preset.Id, Seed, out var header)
				&& header.TotalInGameSeconds >= 0d)
			{
				TimeManager.Instance?.LoadSavedTime(header.TotalInGameSeconds);
			}

			// The overlay is restored before any streamer binds to it, so the first chunks already
			// include saved edits.
			int restored = WorldSave.Load(Field, Overlay);
			if (restored > 0)
				GD.Print($"[world] restored {restored} edited terrain tile(s) from disk");

			// Re-armed for the next real-world hour boundary.
			_autosaveTimer = new Timer
			{
				Name = "Autosave",
				OneShot = true,
				Autostart = false,
			};
			AddChild(_autosaveTimer);
			_autosaveTimer.Timeout += OnAutosaveTimer;
			_autosaveTimer.Start(SecondsUntilNextRealHour());
		}

		var regrowth = new Timer { Name = "Regrowth", Autostart = true, WaitTime = 10.0 };
		AddChild(regrowth);
		regrowth.Timeout += OnRegrowthTimer;

		// The shared terrain material is bound to the field before the streamer receives it.
		TerrainMaterial.Bind(Field);

		_streamer = new ChunkStreamer { Name = "Terrain" };
		AddChild(_streamer);
		_streamer.Bind(Surface, TerrainMaterial.Shared);

		_water = new WaterSurfaces { Name = "Water" };
		AddChild(_water);
		_water.Bind(Field);

		_grass = new GrassField { Name = "Grass" };
		AddChild(_grass);
		_grass.Bind(Surface);

		_props = new PropField { Name = "Props" };
		AddChild(_props);
		_props.Bind(Surface);

		_trees = new TreeField { Name = "Trees" };
		AddChild(_trees);
		_trees.Bind(Surface);

		_trunks = new TreeColliders { Name = "TreeColliders" };
		AddChild(_trunks);
		_trunks.Bind(Surface);

		_mapTiles = new MapTiles { Name = "MapTiles" };
		AddChild(_mapTiles);
		_mapTiles.Bind(Field);

		var stones = new StoneScatter { Name = "StoneScatter" };
		AddChild(stones);
		stones.Bind(Surface);

		AddChild(BuildOcean());
	}

	public override void _Process(double delta) => UpdateLoadingGate(delta);

	// The tree is about to go: leave one final rolling save behind so the next launch resumes
	// where this run ended (design decision 168).
	public override void _ExitTree()
	{
		Save();
		// This only clears the static if it still points here, so a newer runtime that already
		// registered is not dropped.
		if (s_current == this) s_current = null;
	}

	/// <summary>
	/// Rolling save of the seed and the terrain overlay. Called at quit and by the hourly
	/// autosave (design decision 168); a no-op for a non-authority client.
	/// </summary>
	public void Save(string label = "auto")
	{
		if (!IsAuthority) return;

		// Felled trees and salvage first (decision 177).
		FellField.Current?.Save();
		SalvageField.Current?.Save();

		// Drops are dormant copies of world objects (the salvage pattern).
		DropField.Current?.Save();

		// Buildings are static-world objects (decision 219).
		BuildField.Current?.Save();

		// Durable animal kills, alongside the wreck counts (design decision 221).
		AnimalField.Current?.Save();

		// The world overlay is written last, after every per-feature field has saved.
		WorldSave.Save(Field, Overlay, label);
	}

	// Saves on the real-world hour (design decision 210) and re-arms for the next one.
	void OnAutosaveTimer()
	{
		Save();
		_autosaveTimer?.Start(SecondsUntilNextRealHour());
	}

	static double SecondsUntilNextRealHour()
	{
		var now = Time.GetTimeDictFromSystem(utc: false);
		int minute = now["minute"].AsInt32();
		int second = now["second"].AsInt32();
		// Minutes and seconds past the hour in local time, e.g. 14:37:20 gives 3600 - (37*60 + 20)
		// = 1360 seconds to wait.
		double remaining = 3600 - ((minute * 60) + second);
		// At zero remaining, exactly on the hour, it waits a full hour so the one-shot timer is
		// never started with no time left.
		return remaining < 1 ? 3600 : remaining;
	}

	// A few plots of damaged land slowly recover (design decision 156).
	void OnRegrowthTimer()
	{
		if (!Overlay.DecayDamage(0.05f, out var rect)) return;

		// The damaged rect is grown by one unit on every side, e.g. (10,10,4,4) becomes (9,9,6,6),
		// so chunks and scatter just across the border repaint too.
		var repaint = new Rect2(rect.Position.X - 1, rect.Position.Y - 1, rect.Size.X + 2, rect.Size.Y + 2);
		_streamer?.Invalidate(repaint);
		_grass?.Invalidate(repaint);
		_props?.Invalidate(repaint);
		// The stone scatter is looked up by the name it was added under in _Ready.
		GetNode<StoneScatter>("StoneScatter")?.Invalidate(repaint);
	}

	public void FollowWith(Node3D target)
	{
		if (_streamer is null) return;
		_streamer.Target = target;
		if (_water is not null) _water.Target = target;
		if (_grass is not null) _grass.Target = target;
		if (_props is not null) _props.Target = target;
		if (_trees is not null) _trees.Target = target;
		if (_trunks is not null) _trunks.Target = target;
		GetNode<StoneScatter>("StoneScatter").Target = target;

		if (target is PlayerController player)
		{
			_gated = player;
			// Following a new player re-arms the gate, even if a previous one had already been
			// released.
			_released = false;
			_gateElapsed = 0;
			player.Simulated = false;
		}
	}

	/// <summary>
	/// Holds the player still until the generator really is finished: the ground under
	/// them is ready with collision, or a generous timeout has passed (design decision 172).
	/// </summary>
	void UpdateLoadingGate(double delta)
	{
		if (_released || _gated is null || _streamer is null) return;
		if (!GodotObject.IsInstanceValid(_gated)) { _gated = null; return; }

		_gateElapsed += delta;
		var position = _gated.GlobalPosition;
		_gated.Velocity = Vector3.Zero;
		// The player is pinned one unit above the edited surface every frame, so it cannot fall
		// before collision exists and it follows the ground as it settles.
		_gated.GlobalPosition = new Vector3(position.X, HeightAt(position.X, position.Z) + 1.0f, position.Z);
		// Without this reset the frame-to-frame snap would be drawn as a slide from the last
		// interpolated position.
		_gated.ResetPhysicsInterpolation();

		// Wait for the patch within reach to be BUILT CONCAVE (decision 181), not just
		// ready: a convex hull floor has no interior and a player boots straight through it.
		bool ready = _streamer.HasCollisionAt(position)
			&& _streamer.IsDetailReadyAt(position, GateDetailRadius);
		// Once the timeout passes the player is released even when the ground is not ready, so a
		// stuck streamer cannot hold it forever.
		if (!ready && _gateElapsed < GateTimeoutSeconds) return;

		if (!ready)
			GD.PrintErr($"[world] loading gate gave up after {GateTimeoutSeconds:0}s with " +
				$"{_streamer.ReadyCount}/{_streamer.ChunkCount} chunks ready; releasing anyway.");
		else
			GD.Print($"[world] ground ready after {_gateElapsed:0.00}s " +
				$"({_streamer.ChunkCount} chunks); releasing the player.");
		_gated.Simulated = true;
		_released = true;
	}

	public float HeightAt(float x, float z) => Surface.Height(x, z);
	public BiomeTable.Biome BiomeAt(float x, float z) => Surface.SurfaceBiome(x, z);

	/// <summary>
	/// A dry, merely sloped spot near the island origin: the editor entry point and the
	/// player's start use the same search so they always agree.
	/// </summary>
	public bool TryFindSpawn(int index, out Vector3 position)
	{
		// Tools and tests can pin the start position instead (design decision 121).
		if (LaunchOptions.SpawnAt is (var lockedX, var lockedZ))
		{
			// A pinned spawn skips every height and slope check, so it may land in water or on a
			// cliff.
			position = new Vector3(lockedX, Field.Height(lockedX, lockedZ) + 1.0f, lockedZ);
			return true;
		}

		// First a spot that is dry AND reasonably level; failing that tolerate a rockier
		// one before dipping toward the water edge.
		if (TrySpawnPass(index, maxSlope: 16, minHeight: 2.0f, maxHeight: 45.0f, out position))
			return true;
		if (TrySpawnPass(index, maxSlope: 26, minHeight: 1.5f, maxHeight: 200.0f, out position))
			return true;
		// The last pass takes any ground at least 1 unit above sea level, whatever its slope or
		// height.
		if (TrySpawnPass(index, maxSlope: 90, minHeight: 1.0f, maxHeight: float.MaxValue, out position))
			return true;

		// The whole island underwater would be a bug in the preset, not a valid world.
		GD.PrintErr("[world] no spawnable ground on the start island; falling back to the origin.");
		// Only here is false returned; the position is still usable, one unit above the origin's
		// height.
		position = new Vector3(0.0f, Field.Height(0, 0) + 1.0f, 0.0f);
		return false;
	}

	bool TrySpawnPass(int index, float maxSlope, float minHeight, float maxHeight, out Vector3 position)
	{
		const int Attempts = 1000;
		const float GoldenAngle = 2.399963f;

		for (int probe = 0; probe < Attempts; probe++)
		{
			// Each index starts four steps further along the same golden-angle spiral, so spawn
			// index 0 probes steps 1, 2, 3 and index 1 probes 5, 6, 7, spreading players out.
			int spiral = (index * 4) + probe + 1;
			float angle = spiral * GoldenAngle;
			// Distance grows with the square root of the step, so probes cover the disc evenly:
			// step 1 is 25 units out, step 100 is 250.
			float distance = 25.0f * Mathf.Sqrt(spiral);
			float x = Mathf.Cos(angle) * distance;
			float z = Mathf.Sin(angle) * distance;

			float height = Field.Height(x, z);
			if (height < minHeight || height > maxHeight) continue;
			// A limit of 90 or more skips the slope read entirely, which the final pass relies on
			// to accept any dry spot.
			if (maxSlope < 90 && Field.SlopeDegrees(x, z) > maxSlope) continue;

			position = new Vector3(x, height + 1.0f, z);
			return true;
		}

		position = Vector3.Zero;
		return false;
	}

	/// <summary>
	/// Raise or lower the ground under a foot, once. In the real game this is where a
	/// shovel tool's radius and strength come from (design decision 185). The overlay is
	/// saved like the seed, no save button (decision 168).
	/// </summary>
	public void ApplyEdit(float centreX, float centreZ, float radius, float strength, float limit)
	{
		if (Overlay.ApplyBrush(centreX, centreZ, radius, strength, limit) is not { } rect) return;

		// Physics shape and grass/foam all read the surface, so everything repaints.
		var changed = new Rect2(rect.X - 1, rect.Z - 1, rect.Width + 2, rect.Depth + 2);
		_streamer?.Invalidate(changed);
		_grass?.Invalidate(changed);
		_props?.Invalidate(changed);
		_trees?.Invalidate(changed);
		GetNode<StoneScatter>("StoneScatter")?.Invalidate(changed);
	}

	Node3D BuildOcean()
	{
		// One body of water that covers the shore of every island (design decision 94).
		// Not a visual slab: a volume read by the player and vehicles.
		float extent = (Preset.WorldRadius + Preset.EdgeFalloff) * 2.5f;
		// Depth is twice the ocean floor's distance below zero, and the box centre sits half that
		// below the surface, so the top face lies at water level 0.
		float depth = Mathf.Abs(Preset.OceanFloor) * 2.0f;

		var ocean = new WaterSystem
		{
			Name = "Ocean",
			CollisionLayer = 1u << 4,
			CollisionMask = 0,
			WaterLevel = 0.0f,
		};
		var volume = new CollisionShape3D
		{
			Name = "Volume",
			Shape = new BoxShape3D { Size = new Vector3(extent, depth, extent) },
			Position = new Vector3(0, -depth * 0.5f, 0),
		};
		ocean.AddChild(volume);
		return ocean;
	}

}
