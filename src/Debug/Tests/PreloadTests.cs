/*
 * Registers self-tests that load assets and check the pure, worker-side computations behind
 * placement, streaming and preloading. Asset checks confirm that the gun-fx warmup shaders exist
 * and load, that the preloader manifest contains the building textures and audio loops in priority
 * order, and that the sample bank returns cached streams. SafeFile checks queue writes inside a
 * background scope and expect the next read to see only the newest payload. The remaining checks
 * rebuild the same seed-1337 archipelago terrain and compare each scan, packer, geometry builder
 * or pooled-buffer path against its per-cell or freshly allocated counterpart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.World;
using Zalteno.Core.World.Deposits;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Streaming;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Towns;
using Zalteno.Core.World.Water;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Debug.Tests;

using Assert = SelfTest.Assert;

/// <summary>Loading and scatter checks: every shader the gun-fx warmup preloads exists and loads,
/// and the pure stone/deposit scans match the placement paths.</summary>
public static class PreloadTests
{
	/// <summary>
	/// Each entry pairs the name the suite reports with the static method it runs, so a new check
	/// needs one method and one Test line here.
	/// </summary>
	public static void Register(SelfTest.Suite suite)
	{
		suite.Test("every spatial shader in GunFxWarmup exists and loads as a Shader", WarmupSpatialShadersExist);
		suite.Test("AssetPreloader includes all building surface textures", PreloaderIncludesBuildingTextures);
		suite.Test("AssetPreloader includes ambience and weather audio loops", PreloaderIncludesAudioLoops);
		suite.Test("SampleBank.Loop caches repeated lookups to the same stream instance", SampleBankCachesLoops);
		suite.Test("SafeFile.BackgroundWrites writes atomically and flushes before ReadObject", SafeFileBackgroundWriteRoundTrip);
		suite.Test("SafeFile.WriteBytes queues inside BackgroundWrites and ReadBytes sees the latest", SafeFileBackgroundBytesRoundTrip);
		suite.Test("Mote habitat fill is pure, dry over water and alive on land (worker-safe)", MoteHabitatFill);
		suite.Test("StoneScatter.ScanGrid matches TryPlace within radius and respects cancellation", StoneScatterScanGridMatchesTryPlace);
		suite.Test("DepositScatter.ScanGrid matches TryPlace within radius and respects cancellation", DepositScatterScanGridMatchesTryPlace);
		suite.Test("SettlementStructures.PackBatchBuffer packs 16- and 20-float MultiMesh buffers accurately", SettlementPackBatchBufferMatchesLayout);
		suite.Test("WaterSurfaces pure ribbon and pond builders produce valid geometry off-thread", WaterSurfacesPureBuildersWork);
		suite.Test("WaterShoreMask and TerrainShadowField buffer reuse matches fresh allocations", PooledBuffersMatchFresh);
		suite.Test("TravelDetail speed-adaptive LOD caps stay full on ground and cap cleanly at aircraft speeds", TravelDetailSpeedLodCaps);
		suite.Test("the animal warm-up reads garment hide tables and keeps faded materials' dither variants", AnimalWarmupCoversFirstSpawn);
		suite.Test("AssetPreloader prioritizes building textures and piece models before icons", PreloaderPrioritizesBuildingArt);
		suite.Test("SettlementStructures.ModelPathForArtKey resolves base and concrete keys and skips procedural pieces",
			SettlementArtKeyModelResolution);
	}


	/// <summary>The slow first spawn, both costs in one warm pass: species hides (cached) and
	/// every garment slug's hide table read, and a faded material's dither twin (small cache).</summary>
	static void AnimalWarmupCoversFirstSpawn()
	{
		// The asserted hide-table path is the garment path with ".glb" replaced by ".hides.json",
		// so warming a garment is expected to read that sibling file.
		Outfit.WarmGarment("res://Assets/Clothing/knee_socks/ZombieMale.glb");
		Assert.True(Outfit.HidesRead("res://Assets/Clothing/knee_socks/ZombieMale.hides.json"),
			"warming a garment did not read its hide table");
		var opaque = new StandardMaterial3D { AlbedoColor = new Color(0.3f, 0.6f, 0.2f) };
		var faded = new StandardMaterial3D { DistanceFadeMode = BaseMaterial3D.DistanceFadeModeEnum.PixelDither };
		StreamFade.Prepare(opaque);
		StreamFade.Prepare(opaque);                // cached: no second clone, no count change
		StreamFade.Prepare(faded);                 // nothing to do, no twin
		// After Prepare, a plain material has a dither twin kept for it, while a material already
		// set to PixelDither distance fade gets none.
		Assert.True(StreamFade.IsKept(opaque), "a plain material's dither twin is not kept");
		Assert.True(!StreamFade.IsKept(faded), "a material that already fades got a twin");
		Animal.WarmTypes();
	}

	// --- shaders ---
	static void WarmupSpatialShadersExist()
	{
		// Checking for a non-empty list first means an empty SpatialShaders array cannot pass the
		// loop below without testing anything.
		Assert.True(GunFxWarmup.SpatialShaders.Length != 0, "SpatialShaders list is non-empty");
		foreach (string path in GunFxWarmup.SpatialShaders)
		{
			// Exists is asserted before Load, so a missing file and a file that loads as some
			// other resource type fail with different messages.
			Assert.True(ResourceLoader.Exists(path), "warmup shader exists: " + path);
			// CacheMode.Reuse takes any already cached instance, so this also confirms the warmup
			// path hits the same cached shader.
			Assert.True(ResourceLoader.Load<Shader>(path, null, ResourceLoader.CacheMode.Reuse) != null,
				"warmup shader loads as Shader: " + path);
		}
	}

	// --- preload manifest ---
	static void PreloaderIncludesBuildingTextures()
	{
		// Only paths are compared, gathered into a set so membership does not depend on queue
		// order; order is checked separately in PreloaderPrioritizesBuildingArt.
		var preloaded = AssetPreloader.Wanted().Select(w => w.path).ToHashSet();
		// Four surfaces times albedo and normal gives eight texture paths that must all be in the
		// manifest.
		foreach (string surf in new[] { "boards", "stone", "shingles", "concrete" })
		{
			Assert.True(preloaded.Contains("res://Assets/Building/Textures/" + surf + "_albedo.png"),
				surf + "_albedo preloaded");
			Assert.True(preloaded.Contains("res://Assets/Building/Textures/" + surf + "_normal.png"),
				surf + "_normal preloaded");
		}
	}

	// --- audio cache ---
	static void PreloaderIncludesAudioLoops()
	{
		// Ambience and weather each contribute one required loop; other preloaded audio is not
		// checked here.
		var preloaded = AssetPreloader.Wanted().Select(w => w.path).ToHashSet();
		Assert.True(preloaded.Contains("res://Assets/Audio/Ambience/campfire_loop.ogg"),
			"campfire_loop preloaded");
		Assert.True(preloaded.Contains("res://Assets/Audio/Weather/wind_ambient_loop.ogg"),
			"wind_ambient_loop preloaded");
	}

	static void SampleBankCachesLoops()
	{
		// The same path is requested twice; the second call must come from the cache rather than
		// from a new load.
		var a = SampleBank.Loop("res://Assets/Audio/Ambience/campfire_loop.ogg");
		var b = SampleBank.Loop("res://Assets/Audio/Ambience/campfire_loop.ogg");
		Assert.True(a != null, "campfire loop loaded");
		// The == comparison is by reference here, so two separately loaded streams of the same
		// file would fail even though their content matches.
		Assert.True(a == b, "SampleBank.Loop returns the cached AudioStream instance");
	}

	// --- async safe save ---
	static void SafeFileBackgroundWriteRoundTrip()
	{
		string dir = "user://selftest_bg_save";
		UserPaths.Ensure(dir);
		string path = dir + "/sample.json";
		try
		{
			// While this scope is open, WriteText only queues; both writes target one path, so
			// only the second payload should remain once the scope closes.
			using (SafeFile.BackgroundWrites())
			{
				Assert.True(SafeFile.WriteText(path, "{\"version\":1,\"label\":\"first\"}", nameof(PreloadTests)),
					"first background write queued");
				Assert.True(SafeFile.WriteText(path, "{\"version\":2,\"label\":\"second\"}", nameof(PreloadTests)),
					"second background write queued");
			}
			// This read must see the queued data, which is why it comes after the scope is
			// disposed.
			var dict = SafeFile.ReadObject(path, nameof(PreloadTests));
			Assert.True(dict != null, "ReadObject flushes and reads the latest background write");
			// The JSON number arrives as a double, so version 2 is read as 2.0 and cast to int
			// before comparing.
			Assert.Equal(2, (int)dict["version"].AsDouble(), "latest version persisted");
			Assert.Equal("second", dict["label"].AsString(), "latest payload persisted");
		}
		finally { UserPaths.RemoveTree(dir); }
	}

	// --- background byte writes ---
	static void SafeFileBackgroundBytesRoundTrip()
	{
		string dir = "user://selftest_bg_bytes";
		UserPaths.Ensure(dir);
		string path = dir + "/sample.bin";
		try
		{
			// This write runs outside any background scope, leaving a 3-byte file as the baseline
			// for the queued writes.
			Assert.True(SafeFile.WriteBytes(path, new byte[] { 1, 2, 3 }, nameof(PreloadTests), null),
				"synchronous first write");
			using (SafeFile.BackgroundWrites())
			{
				// Only this write passes a predicate over a byte array; it accepts a length of 3,
				// matching the baseline file.
				Assert.True(SafeFile.WriteBytes(path, new byte[] { 4, 5, 6, 7 }, nameof(PreloadTests),
					old => old.Length == 3), "background write queued");
				Assert.True(SafeFile.WriteBytes(path, new byte[] { 8, 9 }, nameof(PreloadTests), null),
					"second background write queued");
			}
			// The trailing lambda accepts any bytes, so the check depends only on what was
			// written.
			var bytes = SafeFile.ReadBytes(path, nameof(PreloadTests), _ => true);
			Assert.True(bytes != null, "ReadBytes flushes and reads the background write");
			// Expecting "8,9" proves both ordering and truncation: if the 4-byte write were
			// applied last the result would be 4,5,6,7, and if the shorter write did not truncate
			// it would read 8,9,6,7.
			Assert.Equal("8,9", string.Join(",", bytes),
				"latest bytes persisted, in queue order");
		}
		finally { UserPaths.RemoveTree(dir); }
	}

	// --- worker-thread mote fill (pure, no engine) ---
	static void MoteHabitatFill()
	{
		// Seed 1337 with the "archipelago" preset and an empty overlay is the same terrain the
		// scatter tests build, so the results are reproducible.
		var surface = new TerrainSurface(
			new TerrainField(new WorldSeed(1337), WorldPreset.Resolve("archipelago")),
			new TerrainOverlay());
		// One water flag per cell of a 32 by 32 grid; the habitat buffers hold two bytes per cell,
		// at j*2 and j*2+1, which the messages call pollen and fireflies.
		var water = new bool[32 * 32];
		var a = new byte[32 * 32 * 2];
		var b = new byte[32 * 32 * 2];
		// Any square with a shoreline works; scan outward for one.
		bool seen = false;
		// Steps of 400 from -6000 to 6000 give 31 by 31 = 961 candidate squares; !seen in both
		// loop conditions stops the search after the first square that qualifies.
		for (float sx = -6000f; sx <= 6000f && !seen; sx += 400f)
			for (float sz = -6000f; sz <= 6000f && !seen; sz += 400f)
			{
				// Only squares whose opposite corners lie on different sides of sea level.
				if ((surface.Height(sx, sz) < 0f) == (surface.Height(sx + 64f, sz + 64f) < 0f)) continue;
				Precipitation.FillHabitat(surface, sx, sz, water, a);
				// Corner probing cannot catch a boundary sliver that a 64 m cell misses between
				// its corners; the fill saying both kinds exist is the shoreline itself.
				int n = water.Count(w => w);
				// A square whose fill comes back all land (n = 0) or all water (n = 1024) has no
				// shoreline, so the search moves on.
				if (n == 0 || n == water.Length) continue;
				seen = true;
				// The second fill writes into a separate buffer b so its bytes can be compared
				// against a; any hidden state would show up as a difference.
				Precipitation.FillHabitat(surface, sx, sz, water, b);
				Assert.True(a.SequenceEqual(b), "the same square fills the same twice");
				int alive = 0;
				for (int j = 0; j < water.Length; j++)
				{
					// Water cells must have both bytes zero; a water cell with any motes fails at
					// once and reports its index.
					if (water[j]) { Assert.True(a[j * 2] == 0 && a[j * 2 + 1] == 0, $"no motes over water (cell {j})"); continue; }
					if (a[j * 2] > 0 || a[j * 2 + 1] > 0) alive++;
				}
				// Only land cells are counted, so the message reports alive out of water.Length -
				// n land cells.
				Assert.True(alive > 0, $"land cells carry pollen or fireflies ({alive} of {water.Length - n})");
			}
		// If none of the 961 squares shows both water and land, the whole check fails here.
		Assert.True(seen, "a square with both water and land near the origin");
	}

	// --- scan equivalence ---
	static void StoneScatterScanGridMatchesTryPlace()
	{
		var surface = new TerrainSurface(
			new TerrainField(new WorldSeed(1337), WorldPreset.Resolve("archipelago")),
			new TerrainOverlay());
		// The Vector2 Y component stands for world Z: distances below pair At.Z with center.Y.
		var center = new Vector2(-200f, 50f);
		var scanned = StoneScatter.ScanGrid(surface, center, 60f);
		// A second identical scan must return the same list, element for element, for the
		// determinism check.
		var scannedAgain = StoneScatter.ScanGrid(surface, center, 60f);
		Assert.True(scanned.Count > 0, $"ScanGrid finds stones on land ({scanned.Count})");
		Assert.Equal(scanned.Count, scannedAgain.Count, "ScanGrid is deterministic");
		for (int i = 0; i < scanned.Count; i++)
		{
			Assert.Equal(scanned[i], scannedAgain[i], "identical stone placement across repeated scans");
			float dist = (float)new Vector2(scanned[i].At.X - center.X, scanned[i].At.Z - center.Y).Length();
			// The extra 0.001 m allows for float rounding at the rim of the 60 m radius.
			Assert.True(dist <= 60.001f, $"stone lies inside scan radius ({dist:0.0} m <= {60f} m)");
			(int cx, int cz) = ((int)(scanned[i].CellId >> 32), (int)(uint)scanned[i].CellId);
			// Re-placing the decoded cell with TryPlace must succeed and give the same position
			// and tier, so the grid scan and the per-cell path agree stone for stone.
			Assert.True(StoneScatter.TryPlace(surface, cx, cz, out var at, out var tier),
				"ScanGrid stone matches TryPlace");
			Assert.Equal(at, scanned[i].At, "position matches TryPlace");
			Assert.Equal(tier, scanned[i].Tier, "tier matches TryPlace");
		}
		var cancelled = new System.Threading.CancellationTokenSource();
		try
		{
			// Cancelling before the call means the token is already cancelled on entry, so
			// ScanGrid must return an empty list.
			cancelled.Cancel();
			Assert.Equal(0, StoneScatter.ScanGrid(surface, center, 60f, cancelled.Token).Count,
				"cancelled ScanGrid stops immediately");
		}
		finally { cancelled.Dispose(); }
	}

	static void DepositScatterScanGridMatchesTryPlace()
	{
		var surface = new TerrainSurface(
			new TerrainField(new WorldSeed(1337), WorldPreset.Resolve("archipelago")),
			new TerrainOverlay());
		var center = new Vector2(-200f, 50f);
		// The 140 m radius is wider than the 60 m stone scan, per the existing note, so every ring
		// is covered.
		var scanned = DepositScatter.ScanGrid(surface, center, 140f); // spans all three rings
		var scannedAgain = DepositScatter.ScanGrid(surface, center, 140f);
		// No count is asserted here, so the per-deposit checks run only over whatever the scan
		// returns.
		Assert.Equal(scanned.Count, scannedAgain.Count, "DepositScatter.ScanGrid is deterministic");
		for (int i = 0; i < scanned.Count; i++)
		{
			Assert.Equal(scanned[i].CellId, scannedAgain[i].CellId, "identical deposit cell across repeated scans");
			Assert.Equal(scanned[i].At, scannedAgain[i].At, "identical deposit position across repeated scans");
			float dist = (float)new Vector2(scanned[i].At.X - center.X, scanned[i].At.Z - center.Y).Length();
			Assert.True(dist <= 140.001f, $"deposit lies inside scan radius ({dist:0.0} m <= {140f} m)");
			(int cx, int cz) = DepositScatter.CellOf(scanned[i].CellId);
			Assert.True(DepositScatter.TryPlace(surface, cx, cz, out var at, out var kind, out _),
				"ScanGrid deposit matches TryPlace");
			Assert.Equal(at, scanned[i].At, "deposit position matches TryPlace");
			// Kinds are compared by Id, not by object identity.
			Assert.Equal(kind.Id, scanned[i].Kind.Id, "deposit kind matches TryPlace");
		}
		var cancelled = new System.Threading.CancellationTokenSource();
		try
		{
			cancelled.Cancel();
			Assert.Equal(0, DepositScatter.ScanGrid(surface, center, 140f, cancelled.Token).Count,
				"cancelled DepositScatter.ScanGrid stops immediately");
		}
		finally { cancelled.Dispose(); }
	}

	// --- MultiMesh packing ---
	static void SettlementPackBatchBufferMatchesLayout()
	{
		// A 0.5 rad yaw with a non-trivial origin, so rotated basis values and all three origin
		// components are packed.
		var xform = new Transform3D(
			Basis.FromEuler(new Vector3(0.0f, 0.5f, 0.0f)),
			new Vector3(12.5f, 4.25f, -7.75f));
		var paint = new Color(0.8f, 0.6f, 0.4f, 1.0f);
		var custom = new Color(1.0f, 0.35f, 0.0f, 0.0f);

		// With a single item, the buffer length equals the per-instance stride.
		var items = new List<(Transform3D xf, Color paint, Color custom, long seed)>
		{
			(xform, paint, custom, 42)
		};

		// With false, each instance takes 16 floats: a 3x4 transform in rows, whose fourth column
		// is the origin at 3, 7 and 11, then paint RGBA at 12 to 15.
		var data16 = SettlementStructures.PackBatchBuffer(items, false);
		Assert.Equal(16, data16.Length, "non-pane stride is 16 floats");
		// Transform origin .x/.y/.z packed at indices 3, 7, 11.
		Assert.Near(12.5f, data16[3], 0.0001f, "origin X packed at offset 3");
		Assert.Near(4.25f, data16[7], 0.0001f, "origin Y packed at offset 7");
		Assert.Near(-7.75f, data16[11], 0.0001f, "origin Z packed at offset 11");
		// Paint color packed at indices 12-15.
		Assert.Near(0.8f, data16[12], 0.0001f, "paint R packed at offset 12");
		Assert.Near(0.4f, data16[14], 0.0001f, "paint B packed at offset 14");

		// With true, four custom-data floats follow at 16 to 19, giving the 20-float stride.
		var data20 = SettlementStructures.PackBatchBuffer(items, true);
		Assert.Equal(20, data20.Length, "pane stride is 20 floats");
		// Custom data packed at indices 16-19.
		Assert.Near(1.0f, data20[16], 0.0001f, "custom R packed at offset 16");
		Assert.Near(0.35f, data20[17], 0.0001f, "custom G packed at offset 17");
	}

	// --- worker-thread geometry ---
	static void WaterSurfacesPureBuildersWork()
	{
		var field = new TerrainField(new WorldSeed(1337), WorldPreset.Resolve("archipelago"));
		// Two chained ribbon patches for the pure ribbon builder.
		var a = new WaterPatch(0f, 0f, 18f, 0f, 4.0f, 42f, 41f, 1.5f, 99, 0);
		// Patch b starts at the point where patch a ends, which is what chains the two ribbon
		// patches.
		var b = new WaterPatch(18f, 0f, 36f, 4f, 4.5f, 41f, 40f, 1.8f, 99, 1);
		var patches = new System.Collections.Generic.List<WaterPatch>(2) { a, b };
		WaterSurfaces.RibbonMeshData ribbon = WaterSurfaces.BuildRibbonMeshData(
			field, patches, 0f, 0f, 9f, 0.35f,
			4.0f);
		Assert.True(ribbon.Vertices.Length != 0 && ribbon.Indices.Length != 0,
			"ribbon builder produces vertices and indices");
		Assert.Equal(ribbon.Vertices.Length, ribbon.Normals.Length, "ribbon normals match vertices");
		// Tangents hold four floats per vertex, so their length is four times the vertex count.
		Assert.Equal(ribbon.Vertices.Length * 4, ribbon.Tangents.Length, "ribbon tangents match vertices");

		// Pond builder uses a trig fan (64 segments).
		WaterSurfaces.PondMeshData pond = WaterSurfaces.BuildPondMeshData(
			new WaterPatch(10f, 10f, 10f, 10f, 12f, 30f, 30f, 2f, 100, 0));
		// A 64-segment fan has 64 rim vertices plus one centre, 65 in all, and 64 triangles of 3
		// indices, 192 in all.
		Assert.True(pond.Vertices.Length == 65 && pond.Indices.Length == 192,
			"pond builder produces 64-segment fan");
	}

	// --- pooled-buffer equivalence ---
	/// <summary>A reused buffer must equal a freshly allocated one bit-for-bit: a stale neighbour
	/// sneaking through would flood the wrong shore and shadow patches of ground.</summary>
	static void PooledBuffersMatchFresh()
	{
		// Heights fall from 10 at x=0 to 2.5 at x=5, and all other columns sit at -2, giving a
		// land strip on the west with sea beyond.
		var z = new float[16 * 16];
		for (int y = 0; y < 16; y++)
			for (int x = 0; x < 16; x++)
				z[y * 16 + x] = x < 6 ? 10f - x * 1.5f : -2f;
		// This overload allocates its own result, which is the reference the reused buffers must
		// match.
		var mask = WaterShoreMask.OpenSea(z, 16);
		var dataA = new float[16 * 16];
		var maskA = new float[16 * 16];
		// Filling the reused buffers with junk (99 and -99) means any cell the pooled path fails
		// to overwrite shows up as a mismatch.
		Array.Fill(dataA, 99f);
		Array.Fill(maskA, -99f);
		WaterShoreMask.OpenSea(z, 16, dataA, maskA);
		var bands = ShoreSurf.TravelTime(z, mask, 16, 8f, null, null);
		var bandsA = new float[16 * 16];
		Array.Fill(bandsA, -1f);
		// The reused run reads the reused mask maskA and writes into bandsA pre-filled with -1, so
		// both stages of the pooled path are covered.
		ShoreSurf.TravelTime(z, maskA, 16, 8f, null, bandsA);
		for (int i = 0; i < z.Length; i++)
		{
			Assert.Equal(mask[i], maskA[i], "reused OpenSea matches fresh");
			Assert.Near(bands[i], bandsA[i], 1e-4f, "reused TravelTime matches fresh");
		}
		// The callback px + pz gives every sample a distinct, predictable value to compare.
		var field = TerrainShadowField.Resample(null, default, Vector2.Zero, 16, (px, pz) => px + pz);
		var fieldA = new float[16 * 16];
		// Unlike the other reused buffers, fieldA starts at zero rather than junk.
		TerrainShadowField.Resample(null, default, Vector2.Zero, 16, (px, pz) => px + pz,
			fieldA);
		for (int i = 0; i < field.Length; i++)
			Assert.Near(field[i], fieldA[i], 1e-4f, "reused Resample matches fresh");
	}

	// --- Travel detail (speed/alt LOD policy, pure: no engine) ---
	static void TravelDetailSpeedLodCaps()
	{
		// Terrain keeps LOD 0 on the ground.
		Assert.Equal(0, TravelDetail.TerrainMinLod(60.0f, 5.0f, 0),
			"ground driving stays at LOD 0");
		Assert.Equal(0, TravelDetail.TerrainMinLod(120.0f, 10.0f, 0),
			"low ground pass keeps LOD 0 for landing safety");
		// Aloft: faster and higher flight caps terrain further.
		Assert.Equal(1, TravelDetail.TerrainMinLod(55.0f, 25.0f, 0),
			"fast low flight caps terrain at LOD 1");
		Assert.Equal(2, TravelDetail.TerrainMinLod(100.0f, 45.0f, 0),
			"jet cruise aloft caps terrain at LOD 2");
		// Hysteresis: a slightly slower, lower cruise holds the cap.
		Assert.Equal(2, TravelDetail.TerrainMinLod(76.0f, 32.0f, 2),
			"hysteresis holds LOD 2 cleanly");
		// Slowing and descending restores LOD 0.
		Assert.Equal(0, TravelDetail.TerrainMinLod(30.0f, 12.0f, 1),
			"slowing and descending restores LOD 0");

		// Grass thresholds by speed, with hysteresis.
		Assert.Equal(0, TravelDetail.GrassMinLod(8.0f, 0), "walking uses full grass LOD 0");
		// From 0, 15 stays at 0, 20 goes to 1 and 30 goes to 2; from 1, 15 holds and 12 drops to
		// 0; from 2, 25 holds and 22 drops to 1.
		Assert.Equal(0, TravelDetail.GrassMinLod(15.0f, 0), "below 17 m/s from standing start stays at grass LOD 0");
		Assert.Equal(1, TravelDetail.GrassMinLod(20.0f, 0), "driving clamps grass to LOD 1");
		Assert.Equal(1, TravelDetail.GrassMinLod(15.0f, 1), "hysteresis holds grass LOD 1 down to 13 m/s");
		Assert.Equal(0, TravelDetail.GrassMinLod(12.0f, 1), "slowing below 13 m/s restores grass LOD 0");
		Assert.Equal(2, TravelDetail.GrassMinLod(30.0f, 0), "fast driving clamps grass to LOD 2");
		Assert.Equal(2, TravelDetail.GrassMinLod(25.0f, 2), "hysteresis holds grass LOD 2 down to 23 m/s");
		Assert.Equal(1, TravelDetail.GrassMinLod(22.0f, 2), "slowing below 23 m/s drops grass from LOD 2 to LOD 1");

		// Ground clutter reach shrinks with speed.
		Assert.Near(100.0f, TravelDetail.GroundClutterReach(100.0f, 5.0f, 0.0f, 0.0f), 0.01f, "walking keeps full clutter reach");
		Assert.True(TravelDetail.GroundClutterReach(100.0f, 35.0f, 0.0f, 0.0f) > 50.0f, "driving keeps moderate clutter reach");
		Assert.Near(0.0f, TravelDetail.GroundClutterReach(100.0f, 65.0f, 30.0f, 1.0f), 0.01f,
			"fast flight aloft drops tiny ground clutter to 0");

		// Towns: fast flight aloft switches to TownProxies only.
		Assert.False(TravelDetail.ShouldUseTownProxiesOnly(55.0f, 30.0f, false), "low heli flight keeps detailed towns");
		Assert.True(TravelDetail.ShouldUseTownProxiesOnly(90.0f, 55.0f, false), "jet cruise aloft stays on TownProxies");
		Assert.False(TravelDetail.ShouldUseTownProxiesOnly(50.0f, 30.0f, true), "slowing/descending exits proxy-only mode");
	}

	// --- preload priority ---
	/// <summary>Building surface textures sit at the head of the queue, ahead of the building
	/// piece models, which in turn come before the item icons.</summary>
	static void PreloaderPrioritizesBuildingArt()
	{
		// The list keeps manifest order so that indices can be compared.
		var wanted = AssetPreloader.Wanted().ToList();
		int firstTexture = wanted.FindIndex(w => w.path.StartsWith("res://Assets/Building/Textures/", StringComparison.Ordinal));
		int lastTexture = wanted.FindLastIndex(w => w.path.StartsWith("res://Assets/Building/Textures/", StringComparison.Ordinal));
		// Any Texture2D outside the building texture folder counts as an item icon for this
		// ordering check.
		int firstOtherIcon = wanted.FindIndex(w => w.typeHint == "Texture2D"
			&& !w.path.StartsWith("res://Assets/Building/Textures/", StringComparison.Ordinal));
		int firstModel = wanted.FindIndex(w => w.path.Contains("wood_wall", StringComparison.Ordinal) && w.typeHint == "PackedScene");
		// A FindIndex result of -1 fails these asserts: a missing texture fails the first, a
		// missing wood_wall model fails the second, and missing icons fail the third, so every
		// group must be present.
		Assert.True(firstTexture == 0, "building surface textures are queued first");
		Assert.True(firstModel > lastTexture, "building piece models follow building textures");
		Assert.True(firstOtherIcon > firstModel, "building piece models come before item icons");
	}

	// --- model-path resolution ---
	/// <summary>An @color bake key resolves to its base's model file, so the warm-up
	/// renders the same asset the build path loads; purely procedural pieces have no file.</summary>
	static void SettlementArtKeyModelResolution()
	{
		string white = SettlementStructures.ModelPathForArtKey("wood_wall");
		string concrete = SettlementStructures.ModelPathForArtKey("wood_wall@concrete");
		Assert.True(white is not null && white.Length > 0, "wood_wall resolves to a model path");
		// The @concrete variant must resolve to the very same path as the base key, not merely to
		// some non-null path.
		Assert.Equal(white, concrete, "@concrete key resolves to the same underlying model path");
		// Procedural pieces resolve to null rather than an empty string, so callers can test for
		// null to skip model loading.
		Assert.True(SettlementStructures.ModelPathForArtKey("stove") is null, "procedural stove has no model file");
		Assert.True(SettlementStructures.ModelPathForArtKey("stovepipe") is null, "procedural stovepipe has no model file");
		Assert.True(SettlementStructures.ModelPathForArtKey("chimney_shaft") is null, "procedural chimney_shaft has no model file");
		Assert.True(SettlementStructures.ModelPathForArtKey("house_stairs") is null, "procedural house_stairs has no model file");
	}
}
