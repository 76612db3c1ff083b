/*
 * Self-tests for the menu backdrop, the loading and error status screens, the pause screen, the
 * seasonal calendar, the pre-generated 3D menu scenery, the mist veil and how moves are held
 * behind it. Register adds every check to a SelfTest.Suite. Most checks build nodes that never
 * enter the scene tree and call _Ready (and sometimes _ExitTree) by hand, then free them. Private
 * members of StatusScreen are reached through reflection. Checks that change global settings, the
 * dev-build flag or the selected character restore them in finally blocks, so later checks see the
 * values they started with.
 */
using System;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Net;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Debug.Tests;

public static class MenuBackdropTests
{
	/// <summary>
	/// Pairs each human-readable description with the parameterless method that runs that check, so
	/// the suite can label what it runs.
	/// </summary>
	public static void Register(SelfTest.Suite suite)
	{
		suite.Test("menu backdrop is completely hidden and suspended by default", BackdropInitiallySuspended);
		suite.Test("menu backdrop show and hide transitions toggle suspension correctly", BackdropTransitions);
		suite.Test("every menu backdrop style has a shader", BackdropStylesAllLoad);
		suite.Test("status screen isolates errors while loading allows backdrop through", StatusScreenBackdropAlpha);
		suite.Test("loading screen lore fragments are valid and non-empty", LoadingLoreFragmentsAreValid);
		suite.Test("status screen builds loading vignette without static concept background", StatusScreenBuildsVignetteWithoutTexture);
		suite.Test("seasonal calendar evaluates seasons and holiday easter eggs correctly", SeasonalCalendarEvaluatesCorrectly);
		suite.Test("menu backdrop seasonal overlay initializes and cycles presets", SeasonalOverlayInitializesAndCycles);
		suite.Test("game menu pause screen builds rail and telemetry content panel", GameMenuScreenBuildsContentPanel);
		suite.Test("pre-generated menu scenery loads fast with camp, campfire, and seasonal state", PreGeneratedMenuSceneryLoadsAndAppliesSeason);
		suite.Test("menu scenery survivor loads idle and stretch animations", MenuScenerySurvivorLoadsIdleAndStretch);
		suite.Test("menu backdrop mist veil shader loads and toggles for 3D scenery fade-in", MistVeilTogglesAndFadesOut);
		suite.Test("the mist veil reports no wait once it already covers the screen", MistVeilReportsCoverTime);
		suite.Test("a local teleport or respawn waits for the fog; anyone else's moves at once", LocalMoveWaitsForCover);
		suite.Test("the host counts a sent player at their destination until they get there", SentPlayerCountsAtDestination);
		suite.Test("menu season defaults to local-time auto in release and exposes switcher only in dev", MenuSeasonSwitcherDevOnlyAndAutoInRelease);
		suite.Test("menu scenery camera parallax shifts subtly and clamps to bounds", MenuSceneryCameraParallaxBounds);
		suite.Test("menu scenery keeps bushes and tall props clear of the foreground camera", MenuSceneryCameraForegroundClearOfBushes);
	}

	/// <summary>
	/// _Ready runs on a detached node, so the check sees only the state _Ready itself leaves
	/// behind: hidden, alpha 0, processing disabled, and the ShaderBackdrop child hidden as well.
	/// </summary>
	private static void BackdropInitiallySuspended()
	{
		var backdrop = new MenuBackdrop();
		backdrop._Ready();

		SelfTest.Assert.False(backdrop.Visible, "backdrop.Visible initially");
		SelfTest.Assert.Equal(0.0f, backdrop.Modulate.A, "backdrop.Modulate.A initially");
		SelfTest.Assert.Equal(Node.ProcessModeEnum.Disabled, backdrop.ProcessMode, "backdrop.ProcessMode initially");

		// GetNodeOrNull lets a missing child show up as the failed "exists" assertion rather than
		// as a failed lookup.
		var rect = backdrop.GetNodeOrNull<ColorRect>("ShaderBackdrop");
		SelfTest.Assert.True(rect != null, "ShaderBackdrop exists");
		SelfTest.Assert.False(rect.Visible, "ShaderBackdrop.Visible initially");

		backdrop.QueueFree();
	}

	/// <summary>
	/// Show must turn on the node, its ShaderBackdrop child and processing; hide must undo all
	/// three and reset alpha to 0. Alpha after show is not checked, so a fade-in is not pinned down
	/// here.
	/// </summary>
	private static void BackdropTransitions()
	{
		var backdrop = new MenuBackdrop();
		backdrop._Ready();

		var rect = backdrop.GetNode<ColorRect>("ShaderBackdrop");

		backdrop.ShowBackdrop();
		SelfTest.Assert.True(backdrop.Visible, "backdrop.Visible after ShowBackdrop");
		SelfTest.Assert.Equal(Node.ProcessModeEnum.Inherit, backdrop.ProcessMode, "backdrop.ProcessMode after ShowBackdrop");
		SelfTest.Assert.True(rect.Visible, "ShaderBackdrop.Visible after ShowBackdrop");

		backdrop.HideBackdrop();
		SelfTest.Assert.False(backdrop.Visible, "backdrop.Visible after HideBackdrop");
		SelfTest.Assert.Equal(0.0f, backdrop.Modulate.A, "backdrop.Modulate.A after HideBackdrop");
		SelfTest.Assert.Equal(Node.ProcessModeEnum.Disabled, backdrop.ProcessMode, "backdrop.ProcessMode after HideBackdrop");
		SelfTest.Assert.False(rect.Visible, "ShaderBackdrop.Visible after HideBackdrop");

		backdrop.QueueFree();
	}

	private static void BackdropStylesAllLoad()
	{
		// Every name in GameSettings.MenuBackdrops must map to a shader file of the same name, so
		// adding a style without its file fails this loop.
		foreach (var style in GameSettings.MenuBackdrops)
		{
			var path = $"res://Assets/Shaders/MenuBackdrop/{style}.gdshader";
			SelfTest.Assert.True(ResourceLoader.Exists(path), $"backdrop shader exists: {path}");

			var shader = ResourceLoader.Load<Shader>(path, null, ResourceLoader.CacheMode.Reuse);
			SelfTest.Assert.True(shader != null, $"backdrop shader loads: {path}");
			// A plain substring test on the shader source: the include name just has to appear
			// somewhere in the code text.
			SelfTest.Assert.True(shader.GetCode().Contains("common.gdshaderinc"), $"backdrop shader uses the shared palette: {path}");
		}
	}

	private static void StatusScreenBackdropAlpha()
	{
		var loading = new StatusScreen
		{
			Heading = "Loading",
			Message = "Building terrain...",
		};
		// BackdropAlpha is a non-public instance property, so reflection is the only way in; if it
		// is renamed the lookup returns null and the "exists" assertion fails.
		var backdropAlphaProp =
			typeof(StatusScreen).GetProperty("BackdropAlpha", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
		SelfTest.Assert.True(backdropAlphaProp != null, "BackdropAlpha property exists");
		var loadingAlpha = (float)backdropAlphaProp.GetValue(loading);
		// A loading screen must be fully transparent (exactly 0) so the animated backdrop shows
		// behind the card.
		SelfTest.Assert.Equal(0.0f, loadingAlpha, "Loading StatusScreen BackdropAlpha must be 0.0 (transparent to show shader)");

		var instantEntranceProp = typeof(StatusScreen).GetProperty(
			"InstantEntrance",
			System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
		SelfTest.Assert.True(instantEntranceProp != null, "InstantEntrance property exists");
		// InstantEntrance is read from the loading instance only; the error screen's value is not
		// checked.
		SelfTest.Assert.True((bool)instantEntranceProp.GetValue(loading), "StatusScreen InstantEntrance must be true");

		var error = new StatusScreen
		{
			Heading = "Error",
			Message = "Server full",
			IsError = true,
			OnDismiss = () =>
			{
			},
		};
		// An error screen, with IsError set and a dismiss callback, must cover the backdrop almost
		// completely: any value from 0.95 upward passes.
		var errorAlpha = (float)backdropAlphaProp.GetValue(error);
		SelfTest.Assert.True(errorAlpha >= 0.95f, "Error StatusScreen BackdropAlpha must be opaque (>= 0.95)");

		loading.QueueFree();
		error.QueueFree();
	}

	private static void LoadingLoreFragmentsAreValid()
	{
		// Concepts is a static non-public field, hence BindingFlags.Static and GetValue(null); the
		// cast requires its type to stay LoadingConcept[].
		var field = typeof(StatusScreen).GetField("Concepts", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
		SelfTest.Assert.True(field != null, "StatusScreen.Concepts field exists");
		var concepts = (StatusScreen.LoadingConcept[])field.GetValue(null);
		// At least 8 entries, and each entry needs both a title and a tip that are not null, empty
		// or whitespace.
		SelfTest.Assert.True(concepts.Length >= 8, $"Must have at least 8 loading concepts (found {concepts.Length})");
		foreach (var c in concepts)
		{
			SelfTest.Assert.False(string.IsNullOrWhiteSpace(c.LocationTitle), $"LocationTitle is not empty");
			SelfTest.Assert.False(string.IsNullOrWhiteSpace(c.TipOrLore), $"TipOrLore is not empty");
		}
	}

	private static void StatusScreenBuildsVignetteWithoutTexture()
	{
		var loading = new StatusScreen
		{
			Heading = "Loading",
			Message = "Building terrain...",
		};
		loading._Ready();
		// Asserting False on "!= null" means the node must be absent: loading screens frame the
		// card with a vignette instead of a picture.
		SelfTest.Assert.False(loading.GetNodeOrNull<TextureRect>("LoadingConceptBackground") != null, "Loading screen should not instantiate LoadingConceptBackground TextureRect");
		SelfTest.Assert.True(loading.GetNodeOrNull<ColorRect>("LoadingVignette") != null, "LoadingVignette overlay created to frame card against shader");
		loading.QueueFree();

		var error = new StatusScreen
		{
			Heading = "Error",
			Message = "Server full",
			IsError = true,
			OnDismiss = () =>
			{
			},
		};
		// An error screen must build neither the picture nor the vignette, so the opaque error
		// backdrop stays plain.
		error._Ready();
		SelfTest.Assert.False(error.GetNodeOrNull<TextureRect>("LoadingConceptBackground") != null, "Error screen should not have LoadingConceptBackground");
		SelfTest.Assert.False(error.GetNodeOrNull<ColorRect>("LoadingVignette") != null, "Error screen should not have LoadingVignette");
		error.QueueFree();
	}

	private static void SeasonalCalendarEvaluatesCorrectly()
	{
		// Two Easter results pin the movable-feast calculation, because the Easter event on
		// Evaluate depends on it.
		var easter2026 = SeasonalCalendar.CalculateEaster(2026);
		SelfTest.Assert.Equal(new DateTime(2026, 4, 5), easter2026, "Easter 2026 is April 5");

		var easter2027 = SeasonalCalendar.CalculateEaster(2027);
		SelfTest.Assert.Equal(new DateTime(2027, 3, 28), easter2027, "Easter 2027 is March 28");

		// Christmas (Dec 25)
		var christmas = SeasonalCalendar.Evaluate(new DateTime(2026, 12, 25));
		// Each Evaluate call must yield both the season and the event for that day; the ordinary
		// days in winter and autumn check that the event stays None when no holiday applies.
		SelfTest.Assert.Equal(SeasonType.Winter, christmas.Season, "Christmas is winter");
		SelfTest.Assert.Equal(SeasonalEventType.Christmas, christmas.Event, "Dec 25 triggers Christmas event");

		// Non-holiday winter (Jan 15)
		var winter = SeasonalCalendar.Evaluate(new DateTime(2026, 1, 15));
		SelfTest.Assert.Equal(SeasonType.Winter, winter.Season, "Jan 15 is winter");
		SelfTest.Assert.Equal(SeasonalEventType.None, winter.Event, "Jan 15 has no holiday event");

		// Easter Sunday 2026 (Apr 5)
		var easterSpan = SeasonalCalendar.Evaluate(new DateTime(2026, 4, 5));
		SelfTest.Assert.Equal(SeasonType.Spring, easterSpan.Season, "Easter is spring");
		SelfTest.Assert.Equal(SeasonalEventType.Easter, easterSpan.Event, "Easter Sunday triggers Easter event");

		// Midsummer (Jun 21)
		var midsummer = SeasonalCalendar.Evaluate(new DateTime(2026, 6, 21));
		SelfTest.Assert.Equal(SeasonType.Summer, midsummer.Season, "Midsummer is summer");
		SelfTest.Assert.Equal(SeasonalEventType.Midsummer, midsummer.Event, "June 21 triggers Midsummer event");

		// Halloween (Oct 31)
		var halloween = SeasonalCalendar.Evaluate(new DateTime(2026, 10, 31));
		SelfTest.Assert.Equal(SeasonType.Autumn, halloween.Season, "Halloween is autumn");
		SelfTest.Assert.Equal(SeasonalEventType.Halloween, halloween.Event, "Oct 31 triggers Halloween event");

		// Non-holiday autumn (Oct 15)
		var autumnNormal = SeasonalCalendar.Evaluate(new DateTime(2026, 10, 15));
		SelfTest.Assert.Equal(SeasonType.Autumn, autumnNormal.Season, "Oct 15 is autumn");
		SelfTest.Assert.Equal(SeasonalEventType.None, autumnNormal.Event, "Oct 15 has no holiday event");

		// Lucia (Dec 13)
		var lucia = SeasonalCalendar.Evaluate(new DateTime(2026, 12, 13));
		SelfTest.Assert.Equal(SeasonType.Winter, lucia.Season, "Lucia is winter");
		SelfTest.Assert.Equal(SeasonalEventType.Lucia, lucia.Event, "Dec 13 triggers Lucia event");

		// Valborg (Apr 30)
		var valborg = SeasonalCalendar.Evaluate(new DateTime(2026, 4, 30));
		SelfTest.Assert.Equal(SeasonType.Spring, valborg.Season, "Valborg is spring");
		SelfTest.Assert.Equal(SeasonalEventType.Valborg, valborg.Event, "April 30 triggers Valborg event");

		// Perseids (Aug 12)
		var perseids = SeasonalCalendar.Evaluate(new DateTime(2026, 8, 12));
		SelfTest.Assert.Equal(SeasonType.Summer, perseids.Season, "Perseids is summer");
		SelfTest.Assert.Equal(SeasonalEventType.Perseids, perseids.Event, "Aug 12 triggers Perseids event");

		// Harvest Festival (Sep 22)
		var harvest = SeasonalCalendar.Evaluate(new DateTime(2026, 9, 22));
		SelfTest.Assert.Equal(SeasonType.Autumn, harvest.Season, "Harvest is autumn");
		SelfTest.Assert.Equal(SeasonalEventType.Harvest, harvest.Event, "Sept 22 triggers Harvest event");

		// Polar Night (Jan 8)
		var polarNight = SeasonalCalendar.Evaluate(new DateTime(2026, 1, 8));
		SelfTest.Assert.Equal(SeasonType.Winter, polarNight.Season, "Polar Night is winter");
		SelfTest.Assert.Equal(SeasonalEventType.PolarNight, polarNight.Event, "Jan 8 triggers Polar Night event");

		// Lore titles check
		SelfTest.Assert.Equal("THE YULE BEACON", SeasonalCalendar.GetLoreConceptTitle(SeasonType.Winter, SeasonalEventType.Christmas), "Yule beacon lore title");
		SelfTest.Assert.Equal("SAMHAIN VEIL ANOMALY", SeasonalCalendar.GetLoreConceptTitle(SeasonType.Autumn, SeasonalEventType.Halloween), "Samhain veil anomaly lore title");
		SelfTest.Assert.Equal("THE VERNAL AWAKENING", SeasonalCalendar.GetLoreConceptTitle(SeasonType.Spring, SeasonalEventType.Easter), "Vernal awakening lore title");
		SelfTest.Assert.Equal("THE MIDNIGHT SUN", SeasonalCalendar.GetLoreConceptTitle(SeasonType.Summer, SeasonalEventType.Midsummer), "Midnight sun lore title");
		SelfTest.Assert.Equal("FEAST OF LIGHT", SeasonalCalendar.GetLoreConceptTitle(SeasonType.Winter, SeasonalEventType.Lucia), "Lucia lore title");
		SelfTest.Assert.Equal("THE VALBORG PYRES", SeasonalCalendar.GetLoreConceptTitle(SeasonType.Spring, SeasonalEventType.Valborg), "Valborg lore title");
		SelfTest.Assert.Equal("THE PERSEID TRANSIT", SeasonalCalendar.GetLoreConceptTitle(SeasonType.Summer, SeasonalEventType.Perseids), "Perseids lore title");
		SelfTest.Assert.Equal("HÖSTBLÓT EQUINOX", SeasonalCalendar.GetLoreConceptTitle(SeasonType.Autumn, SeasonalEventType.Harvest), "Harvest lore title");
		SelfTest.Assert.Equal("THE POLAR NIGHT", SeasonalCalendar.GetLoreConceptTitle(SeasonType.Winter, SeasonalEventType.PolarNight), "Polar Night lore title");
	}

	private static void SeasonalOverlayInitializesAndCycles()
	{
		// Verify shader loads
		var shaderPath = "res://Assets/Shaders/MenuBackdrop/seasonal_overlay.gdshader";
		SelfTest.Assert.True(ResourceLoader.Exists(shaderPath), $"seasonal overlay shader exists: {shaderPath}");
		// The overlay shader must exist, load and pull in the shared include, the same rule the
		// style shaders follow.
		var shader = ResourceLoader.Load<Shader>(shaderPath, null, ResourceLoader.CacheMode.Reuse);
		SelfTest.Assert.True(shader != null, $"seasonal overlay shader loads: {shaderPath}");
		SelfTest.Assert.True(shader.GetCode().Contains("common.gdshaderinc"), "seasonal overlay shader includes common.gdshaderinc");

		var backdrop = new MenuBackdrop();
		backdrop._Ready();

		var overlayRect = backdrop.GetNodeOrNull<ColorRect>("SeasonalOverlay");
		SelfTest.Assert.True(overlayRect != null, "SeasonalOverlay ColorRect exists");
		// The overlay is a separate ColorRect from ShaderBackdrop, but it follows the same
		// hidden-until-shown rule.
		SelfTest.Assert.False(overlayRect.Visible, "SeasonalOverlay initially suspended/hidden");

		backdrop.ShowBackdrop();
		SelfTest.Assert.True(overlayRect.Visible, "SeasonalOverlay visible after ShowBackdrop");

		// The season calls below may change the saved menu season, so it is captured here and
		// written back, then saved, in the finally block.
		var originalSeason = GameSettings.MenuSeason;
		try
		{
			// Cycle seasons and verify
			var initialPreset = backdrop.SeasonPreset;
			// CycleSeason must return a non-blank display name and land on a preset different from
			// the one before the call.
			var firstCycle = backdrop.CycleSeason();
			SelfTest.Assert.False(string.IsNullOrWhiteSpace(firstCycle), "CycleSeason returns display name");
			SelfTest.Assert.False(backdrop.SeasonPreset == initialPreset, "CycleSeason changes SeasonPreset");

			// SetSeason takes a preset string and stores it as given; the halloween preset must
			// map to autumn plus the Halloween event.
			backdrop.SetSeason("halloween");
			SelfTest.Assert.Equal("halloween", backdrop.SeasonPreset, "SetSeason sets preset");
			SelfTest.Assert.Equal(SeasonType.Autumn, backdrop.CurrentSeasonInfo.Season, "Halloween season is Autumn");
			SelfTest.Assert.Equal(SeasonalEventType.Halloween, backdrop.CurrentSeasonInfo.Event, "Halloween event is set");

			var mat = (ShaderMaterial)overlayRect.Material;
			// The test fixes the uniform values the halloween preset pushes into the overlay
			// material; both season_mode and event_mode must read back as 3.
			SelfTest.Assert.Equal(3, (int)mat.GetShaderParameter("season_mode"), "season_mode shader uniform updated");
			SelfTest.Assert.Equal(3, (int)mat.GetShaderParameter("event_mode"), "event_mode shader uniform updated");
		}
		finally
		{
			GameSettings.MenuSeason = originalSeason;
			GameSettings.Save();
		}

		backdrop.QueueFree();
	}

	private static void GameMenuScreenBuildsContentPanel()
	{
		// The three callbacks are empty lambdas; the check only looks at the layout _Ready builds,
		// not at any button behaviour.
		var screen = new PauseScreen
		{
			OnResume = () =>
			{
			},
			OnSettings = () =>
			{
			},
			OnLeave = () =>
			{
			}
		};
		screen._Ready();

		// Both nodes are looked up by name as direct children of the screen.
		SelfTest.Assert.True(screen.GetNodeOrNull<PanelContainer>("MenuRail") != null, "MenuRail exists");
		SelfTest.Assert.True(screen.GetNodeOrNull<MarginContainer>("MenuContent") != null, "MenuContent exists");

		screen.QueueFree();
	}

	private static void PreGeneratedMenuSceneryLoadsAndAppliesSeason()
	{
		// Each of the five samples needs all four baked resources; the file names follow the id,
		// so a gap in the numbering fails here.
		for (var i = 1; i <= 5; i++)
		{
			SelfTest.Assert.True(ResourceLoader.Exists(MenuTerrain.GetTerrainMeshPath(i)), $"pre-generated MenuTerrainMesh_{i}.res exists");
			SelfTest.Assert.True(ResourceLoader.Exists(MenuTerrain.GetGrassMeshPath(i)), $"pre-generated MenuGrass_{i}.res exists");
			SelfTest.Assert.True(ResourceLoader.Exists(MenuTerrain.GetPropsScenePath(i)), $"pre-generated MenuProps_{i}.res exists");
			SelfTest.Assert.True(ResourceLoader.Exists(MenuTerrain.GetScenePath(i)), $"pre-generated MenuScenery_{i}.tscn exists");
		}

		// Check sample selection
		var firstPick = MenuTerrain.PickSampleId(0);
		SelfTest.Assert.True(firstPick >= 1 && firstPick <= 5, "firstPick in range 1..SampleCount");
		// Passing the first pick as the previous id must give a different id in range, which keeps
		// the menu from showing the same scene twice in a row.
		var secondPick = MenuTerrain.PickSampleId(firstPick);
		SelfTest.Assert.True(secondPick >= 1 && secondPick <= 5 && secondPick != firstPick, "secondPick in range and avoids repeating previousSampleId");

		// Instantiate the scene of the first pick
		var scenePath = MenuTerrain.GetScenePath(firstPick);
		var packed = ResourceLoader.Load<PackedScene>(scenePath);
		SelfTest.Assert.True(packed != null, "picked MenuScenery_<id>.tscn loads");

		var instance = packed.Instantiate<MenuTerrain>();
		// The scene is never added to the tree; the checks below depend on _Ready building the
		// whole landscape right away in that case.
		instance._Ready();

		// Verify components exist
		var terrain = instance.GetNodeOrNull<MeshInstance3D>("UnifiedBackdropTerrain");
		SelfTest.Assert.True(terrain?.Mesh != null, "UnifiedBackdropTerrain has pre-generated mesh");

		var campsite = instance.GetNodeOrNull<Node3D>("Campsite");
		SelfTest.Assert.True(campsite != null, "Campsite node exists");

		var campfire = instance.GetNodeOrNull<Node3D>("MenuCampfireModel");
		SelfTest.Assert.True(campfire != null, "Separate MenuCampfireModel node exists");

		var cinders = instance.GetNodeOrNull<Node3D>("MenuCampfireFire");
		SelfTest.Assert.True(cinders != null, "MenuCampfireFire node exists");

		var camera = instance.GetNodeOrNull<Camera3D>("MenuCamera");
		SelfTest.Assert.True(camera != null, "MenuCamera exists");

		var forest = instance.GetNodeOrNull<Node3D>("NordicTrees");
		// A missing forest node makes the nullable comparison false, so it fails this check rather
		// than throwing.
		SelfTest.Assert.True(forest?.GetChildCount() >= 50, "NordicTrees forest spawned (>= 50 trees)");

		var distantTrees = instance.GetNodeOrNull<MultiMeshInstance3D>("DistantBillboardTrees");
		SelfTest.Assert.True(
			distantTrees?.Multimesh is not null
			&& distantTrees.Multimesh.InstanceCount >= 500,
			"DistantBillboardTrees MultiMesh has >= 500 distant billboard trees");

		var grass = instance.GetNodeOrNull<MultiMeshInstance3D>("MenuGrass");
		// Counts are lower bounds: 500 distant trees, 1000 grass tufts, and at least one prop
		// child.
		SelfTest.Assert.True(grass?.Multimesh != null && grass.Multimesh.InstanceCount >= 1000, "MenuGrass MultiMesh has >= 1000 grass tufts");

		// Check props
		var decals = instance.GetNodeOrNull<Node3D>("MenuProps");
		SelfTest.Assert.True(decals != null && decals.GetChildCount() > 0, "MenuProps understory foliage spawned");

		// A scene built outside the tree builds its landscape at once and reports it is built.
		SelfTest.Assert.True(instance.IsBuilt, "scenery outside the tree builds at once and reports IsBuilt");
		SelfTest.Assert.True(grass?.Multimesh?.Mesh != null, "MenuGrass MultiMesh is given the blade mesh");
		// Only MultiMeshInstance3D children are checked, and each must have its mesh assigned.
		// With no such children, All passes without checking anything.
		SelfTest.Assert.True(
			decals.GetChildren().OfType<MultiMeshInstance3D>().All(p => p.Multimesh?.Mesh is not null),
			"every MenuProps MultiMesh is given its prop mesh"
		);

		// A preloaded copy takes its landscape from the shared preload.
		var preloadedGrass = ResourceLoader.Load<MultiMesh>(MenuTerrain.GetGrassMeshPath(secondPick), null, ResourceLoader.CacheMode.Reuse);
		var preloadedCopy = ResourceLoader.Load<PackedScene>(MenuTerrain.GetScenePath(secondPick), null, ResourceLoader.CacheMode.Reuse).Instantiate<MenuTerrain>();
		// The preloaded grass and props are set before _Ready, because _Ready decides whether to
		// load its own copies or use these.
		preloadedCopy.PreloadedGrass = preloadedGrass;
		preloadedCopy.PreloadedProps = ResourceLoader.Load<PackedScene>(MenuTerrain.GetPropsScenePath(secondPick), null, ResourceLoader.CacheMode.Reuse);
		preloadedCopy._Ready();
		// == here compares references, so the scene must draw this very MultiMesh object, not a
		// copy loaded separately.
		SelfTest.Assert.True(
			preloadedCopy.GetNodeOrNull<MultiMeshInstance3D>("MenuGrass")?.Multimesh == preloadedGrass,
			"scenery draws the preloaded grass MultiMesh instead of loading its own"
		);
		SelfTest.Assert.True(preloadedCopy.GetNodeOrNull<Node3D>("MenuProps")?.GetChildCount() > 0, "scenery instances the preloaded props");
		// _ExitTree is called by hand to match the manual _Ready before the node is freed at once.
		preloadedCopy._ExitTree();
		preloadedCopy.Free();

		// The first-use paths name everything zone one reads, and every path must exist.
		var firstUsePaths = MenuTerrain.FirstUsePaths(
			ResourceLoader.Load<PackedScene>(MenuTerrain.GetPropsScenePath(firstPick), null, ResourceLoader.CacheMode.Reuse)
		);
		SelfTest.Assert.True(firstUsePaths.All(path => ResourceLoader.Exists(path)), "every first-use path exists");
		// Tree variant indices 0 through 25 must each have their source model listed, as must
		// every bark and leaf texture path from TreeMaterial.
		SelfTest.Assert.True(
			Enumerable.Range(0, 26).All(i => firstUsePaths.Contains(TreeMaterial.SourcePathOf(i))),
			"first-use paths cover every tree variant's model (the impostor bake reads them all)"
		);
		SelfTest.Assert.True(
			TreeMaterial.MaterialFilePaths().All(firstUsePaths.Contains),
			"first-use paths cover the tree bark and leaf textures"
		);
		SelfTest.Assert.True(firstUsePaths.Contains("res://Assets/Items/campfire/campfire.glb"), "first-use paths cover the campfire model");

		// Test seasons via SetSeason
		var nowInfo = SeasonalCalendar.Evaluate(System.DateTime.Now, true);
		instance.SetSeason("auto");
		SelfTest.Assert.Equal(nowInfo.Season, instance.CurrentSeasonInfo.Season, "auto season matches local computer time");

		instance.SetSeason("winter");
		SelfTest.Assert.Equal(SeasonType.Winter, instance.CurrentSeasonInfo.Season, "winter season active");
		// Winter needs snow cover above 0.5, and the summer check below needs exactly 0, so a
		// change of season must also reset the cover.
		SelfTest.Assert.True(instance.CurrentSnowCover > 0.5f, "snow_cover > 0.5 in winter");
		// The menu snows the game's own weather particles: one snow, sharing the game's Snow.gdshader.
		var snow = instance.GetNodeOrNull<GpuParticles3D>("MenuSnowfall")?.ProcessMaterial as ShaderMaterial;
		SelfTest.Assert.True(snow?.Shader?.ResourcePath == "res://Assets/Shaders/Weather/Snow.gdshader", "winter menu snows the game's own snowfall rig (Snow.gdshader)");
		SelfTest.Assert.True(instance.IsSnowing, "MenuSnowfall emits in winter");

		// A flake is a crystal, not a blob: the prebaked atlas is a mipmapped 4x2 crystal sheet.
		Precipitation.PrebakeFlakeAtlas();
		var fallbackSnow = Precipitation.CreateSnowfall(Vector3.One, 16, out _, out var fallbackMaterial);
		// The atlas image must have mipmaps and be exactly twice as wide as it is tall, the shape
		// of a grid four cells wide and two high with square cells.
		var fallbackAtlas = fallbackMaterial.GetShaderParameter("texture_albedo").As<ImageTexture>()?.GetImage();
		SelfTest.Assert.True(
			fallbackAtlas is not null && fallbackAtlas.HasMipmaps() && fallbackAtlas.GetWidth() == 2 * fallbackAtlas.GetHeight(),
			"a prebaked flake atlas is a mipmapped 4x2 crystal sheet"
		);
		// Resetting texture_albedo drops the material's reference to the atlas before the
		// temporary snowfall node is freed.
		fallbackMaterial.SetShaderParameter("texture_albedo", default);
		fallbackSnow.Free();
		// A missing SeasonalParticles node counts as not emitting, through ?? false, so this
		// passes when the emitter is absent or switched off.
		SelfTest.Assert.False(
			instance.GetNodeOrNull<CpuParticles3D>("SeasonalParticles")?.Emitting ?? false,
			"the dot emitter stays off in winter, so there is one snow, not two"
		);

		// Summer
		instance.SetSeason("summer");
		SelfTest.Assert.Equal(SeasonType.Summer, instance.CurrentSeasonInfo.Season, "summer season active");
		SelfTest.Assert.Equal(0.0f, instance.CurrentSnowCover, "snow_cover == 0 in summer");
		// Leaving winter must stop the snowfall as well as clear the snow cover.
		SelfTest.Assert.False(instance.IsSnowing, "MenuSnowfall stops outside winter");

		// Autumn
		instance.SetSeason("autumn");
		SelfTest.Assert.Equal(SeasonType.Autumn, instance.CurrentSeasonInfo.Season, "autumn season active");
		// The autumn mix gives full weight to the third component and zero to the other three.
		SelfTest.Assert.Equal(new Vector4(0, 0, 1, 0), instance.CurrentSeasonMix, "season_mix is autumn");

		instance._ExitTree();
		instance.Free();
	}

	private static void MenuSeasonSwitcherDevOnlyAndAutoInRelease()
	{
		// Both the dev flag and the saved season are global, so they are captured here and
		// restored in finally, whatever the assertions do.
		var originalDev = WorldPreset.DevBuild;
		var originalSeason = GameSettings.MenuSeason;
		try
		{
			// Non-dev build: MenuTerrain.ResolveInitialSeasonPreset always resolves to "auto"
			GameSettings.MenuSeason = "summer";
			WorldPreset.DevBuild = false;
			// With a non-dev build the saved preset is ignored: "summer" is saved, yet "auto" must
			// come back.
			SelfTest.Assert.Equal(
				"auto",
				MenuTerrain.ResolveInitialSeasonPreset(),
				"non-dev build always resolves 3D menu season to auto (local computer time)"
			);

			// Dev build: MenuTerrain.ResolveInitialSeasonPreset honours GameSettings.MenuSeason
			WorldPreset.DevBuild = true;
			// With a dev build the same saved value, "summer", must be returned as stored.
			SelfTest.Assert.Equal(
				"summer",
				MenuTerrain.ResolveInitialSeasonPreset(),
				"dev build honours saved MenuSeason preset"
			);
		}
		finally
		{
			WorldPreset.DevBuild = originalDev;
			GameSettings.MenuSeason = originalSeason;
		}
	}

	private static void MenuScenerySurvivorLoadsIdleAndStretch()
	{
		// Select a male survivor profile if none exists, since this is a headless test.
		var originalProfile = CharacterStore.Selected;
		var createdTemp = false;
		if (originalProfile == null)
		{
			var temp = CharacterStore.Create("MenuTestSurvivor", BodyType.Male);
			CharacterStore.Select(temp);
			createdTemp = true;
		}

		try
		{
			// Sample 1 is loaded directly by path rather than through GetScenePath.
			var scn = ResourceLoader.Load<PackedScene>("res://Scenes/Menu/MenuScenery_1.tscn");
			var instance = scn.Instantiate<MenuTerrain>();
			instance._Ready();

			// The survivor is looked up by a path below Campsite, so it must be a child of that
			// node.
			var survivor = instance.GetNodeOrNull<Node3D>("Campsite/SurvivorCharacter");
			SelfTest.Assert.True(survivor != null, "SurvivorCharacter spawned at campsite");

			// The animation player must carry the idle clip and both fidget clips, each looked up
			// by name.
			var player = survivor.GetNodeOrNull<AnimationPlayer>("MenuAnimPlayer");
			SelfTest.Assert.True(player != null, "MenuAnimPlayer exists on survivor");
			SelfTest.Assert.True(player.HasAnimation("idle"), "idle animation loaded");
			SelfTest.Assert.True(player.HasAnimation("fidget_stretch"), "fidget_stretch animation loaded");
			SelfTest.Assert.True(player.HasAnimation("fidget_look"), "fidget_look animation loaded");

			instance._ExitTree();
			instance.Free();
		}
		finally
		{
			// Cleanup deletes whichever profile is selected at this point, which is the temporary
			// one unless something during the test changed the selection.
			if (createdTemp)
			{
				var current = CharacterStore.Selected;
				if (current != null)
				{
					CharacterStore.Delete(current.Id);
				}
			}
			// The original profile is selected again only if there was one; with none, the
			// selection stays as it is after the delete.
			if (originalProfile != null)
			{
				CharacterStore.Select(originalProfile);
			}
		}
	}

	private static void MistVeilTogglesAndFadesOut()
	{
		// 1. Verify shader loads
		var shaderPath = "res://Assets/Shaders/MenuBackdrop/mist_veil.gdshader";
		// The veil shader must exist and load before the backdrop is built.
		SelfTest.Assert.True(ResourceLoader.Exists(shaderPath), "mist_veil.gdshader exists");
		var shader = ResourceLoader.Load<Shader>(shaderPath, null, ResourceLoader.CacheMode.Reuse);
		SelfTest.Assert.True(shader != null, "mist_veil.gdshader loads");

		// 2. Initialize MenuBackdrop
		var backdrop = new MenuBackdrop();
		backdrop._Ready();

		var veilRect = backdrop.GetNodeOrNull<ColorRect>("MistVeilBackdrop");
		var mainRect = backdrop.GetNodeOrNull<ColorRect>("ShaderBackdrop");
		SelfTest.Assert.True(veilRect != null, "MistVeilBackdrop exists");
		SelfTest.Assert.False(veilRect.Visible, "MistVeilBackdrop hidden initially");

		// 3. Test show mist veil
		backdrop.ShowMistVeil();
		// Showing the veil must make the backdrop visible and set IsMistVeilActive, with the veil
		// rect shown and the main shader rect hidden, so only the mist is drawn.
		SelfTest.Assert.True(backdrop.Visible, "backdrop visible during mist veil");
		SelfTest.Assert.True(backdrop.IsMistVeilActive, "IsMistVeilActive true");
		SelfTest.Assert.True(veilRect.Visible, "MistVeilBackdrop visible during ShowMistVeil");
		SelfTest.Assert.False(mainRect.Visible, "ShaderBackdrop hidden during ShowMistVeil");

		// 4. Test hide
		backdrop.HideBackdrop();
		// HideBackdrop must also end the veil: the backdrop, its active flag and its rect are all
		// cleared together.
		SelfTest.Assert.False(backdrop.Visible, "backdrop hidden after 3D scenery ready");
		SelfTest.Assert.False(backdrop.IsMistVeilActive, "IsMistVeilActive cleared on HideBackdrop");
		SelfTest.Assert.False(veilRect.Visible, "MistVeilBackdrop hidden after HideBackdrop");

		backdrop.Free();
	}

	private static void MistVeilReportsCoverTime()
	{
		var backdrop = new MenuBackdrop();
		// ShowMistVeil returns how long a caller must wait before the screen is covered; a fade
		// time of 0 must give 0, within 1e-6.
		backdrop._Ready();

		// An instant veil needs no wait, and a second show while the veil already covers needs none either.
		SelfTest.Assert.Near(
			0.0f,
			backdrop.ShowMistVeil(0.0f),
			1e-6f,
			"an instant veil needs no wait"
		);
		// After the instant veil the screen is already covered, so asking again with a 0.5 fade
		// must still give 0 instead of another wait.
		SelfTest.Assert.Near(0.0f, backdrop.ShowMistVeil(0.5f), 1e-6f, "a veil already covering needs no wait");

		backdrop.Free();
	}

	/// <summary>
	/// A local move waits for the veil to cover the screen; another player's move, or a local one
	/// with no veil, runs at once.
	/// </summary>
	private static void LocalMoveWaitsForCover()
	{
		var moved = 0;
		Action move = () => moved++;
		string heading = null;
		Action held = null;
		Action<string, Action> veil = (text, m) =>
		{
			heading = text;
			held = m;
		};

		// For a local move with a veil available, RouteMove must pass the move to the veil rather
		// than run it.
		GameSession.RouteMove(true, veil, "Travelling", move);
		SelfTest.Assert.True(moved == 0, "the local player does not move before the fog covers the screen");
		SelfTest.Assert.True(heading == "Travelling" && held != null, "the move is handed to the fog with its heading");
		// Calling the held move stands for the veil reporting full cover; the count then reaches
		// 1.
		held();
		SelfTest.Assert.True(moved == 1, "the held move runs once covered");

		// A move for another player ignores the veil and runs at once, which brings the count to
		// 2.
		GameSession.RouteMove(false, veil, "Travelling", move);
		SelfTest.Assert.True(moved == 2, "another player's body moves at once");

		// A null veil means there is nothing to wait for, so even a local move runs at once and
		// the count reaches 3.
		GameSession.RouteMove(true, null, "Travelling", move);
		SelfTest.Assert.True(moved == 3, "with no fog (headless, a dedicated server) the local move runs at once");
	}

	/// <summary>
	/// A move sent to the host is in transit until the body is near where it was sent, and a move
	/// whose arrival never shows stops hiding the player after a cap.
	/// </summary>
	private static void SentPlayerCountsAtDestination()
	{
		// The destination is 60 units away horizontally and 40 down, far outside any arrival
		// radius, so standing at the start counts as in transit.
		var from = new Vector3(100f, 0f, 100f);
		var destination = new Vector3(100f, -40f, 160f);
		// The third argument is a ulong that separates the cases: at 400 the player is still on
		// the way, and near the destination at 600 it has arrived.
		SelfTest.Assert.True(GameSession.InTransit(from, destination, 400UL), "still at the old place: on the way");
		SelfTest.Assert.False(GameSession.InTransit(destination + new Vector3(1f, 0f, 1f), destination, 600UL), "near the destination: arrived");
		// Still at the start but at 6000, InTransit must report false, so the cap lies above 400
		// and no higher than 6000.
		SelfTest.Assert.False(GameSession.InTransit(from, destination, 6000UL), "capped, so a lost move does not hide a player for ever");
	}

	private static void MenuSceneryCameraParallaxBounds()
	{
		// The scene is instantiated but never readied; ComputeParallaxCameraPosition and
		// MainCameraPosition must work without _Ready.
		var fixedScene = ResourceLoader.Load<PackedScene>("res://Scenes/Menu/MenuScenery_1.tscn");
		var instance = fixedScene.Instantiate<MenuTerrain>();

		// Center mouse -> base camera position
		var centered = instance.ComputeParallaxCameraPosition(Vector2.Zero);
		// A zero offset must return the base position, within 0.0001.
		SelfTest.Assert.True(centered.DistanceTo(instance.MainCameraPosition) < 0.0001f, "centered mouse keeps base camera position");

		// Right edge -> shift by ParallaxMaxX
		var rightEdge = instance.ComputeParallaxCameraPosition(new Vector2(1.0f, 0.0f));
		var shift = rightEdge.DistanceTo(instance.MainCameraPosition);
		// An offset of 1 on X must move the camera 0.28 units from the base position, within
		// 0.001.
		SelfTest.Assert.Near(0.28f, (float)shift, 0.001f, "right edge shifts by ParallaxMaxX");

		// Out-of-bounds mouse -> clamped to edge
		var outOfBounds = instance.ComputeParallaxCameraPosition(new Vector2(5.0f, 0.0f));
		// An offset of 5 must give the same position as 1, so the input is clamped before scaling.
		SelfTest.Assert.True(outOfBounds.DistanceTo(rightEdge) < 0.0001f, "out-of-bounds mouse clamps to edge");

		// Top edge (up) -> shift by ParallaxMaxY
		var topEdge = instance.ComputeParallaxCameraPosition(new Vector2(0.0f, -1.0f));
		var upShift = topEdge.DistanceTo(instance.MainCameraPosition);
		// An offset of -1 on Y must move the camera 0.14 units, half the horizontal range.
		SelfTest.Assert.Near(0.14f, (float)upShift, 0.001f, "top edge shifts by ParallaxMaxY");
		// A negative Y input must raise the camera, so the sign is flipped between input and world
		// height.
		SelfTest.Assert.True(topEdge.Y > instance.MainCameraPosition.Y, "moving mouse up lifts camera slightly");

		instance.Free();
	}

	/// <summary>
	/// No tall foreground prop of any sample's props scene may stand where it obstructs that
	/// sample's menu camera.
	/// </summary>
	private static void MenuSceneryCameraForegroundClearOfBushes()
	{
		// Every sample is checked against its own camera, because each scene places its camera
		// differently.
		for (var sample = 1; sample <= 5; sample++)
		{
			var instance = ResourceLoader.Load<PackedScene>(MenuTerrain.GetScenePath(sample)).Instantiate<MenuTerrain>();
			// Only the camera position is needed, so the scene is freed right after it is read.
			var cam = instance.MainCameraPosition;
			instance.Free();

			var props = ResourceLoader.Load<PackedScene>(MenuTerrain.GetPropsScenePath(sample)).Instantiate<Node3D>();
			try
			{
				// Only children named "Prop_" followed by an integer are props; the number is the
				// variant that the baker's checks take.
				foreach (var child in props.GetChildren().OfType<MultiMeshInstance3D>())
				{
					var name = child.Name.ToString();
					// Anything else, or a variant the baker does not class as a tall foreground
					// prop, is skipped.
					if (!name.StartsWith("Prop_", StringComparison.Ordinal)
						|| !int.TryParse(name["Prop_".Length..], out var variant)
						|| !MenuSceneryBaker.IsTallForegroundProp(variant))
					{
						continue;
					}

					var meshMulti = child.Multimesh;
					// A missing MultiMesh or one with no instances has nothing to place, so it is
					// skipped.
					if (meshMulti is null || meshMulti.InstanceCount <= 0)
					{
						continue;
					}

					var buf = meshMulti.Buffer;
					// 20 floats per instance must match how the props were baked. In Godot's 3D
					// transform layout, offsets 3 and 11 inside each block are the origin's X and
					// Z.
					const int Stride = 20;
					for (var i = 0; i < meshMulti.InstanceCount; i++)
					{
						// For instance 2 the block starts at float 40, so X is read at 43 and Z at
						// 51.
						var idx = i * Stride;
						var px = buf[idx + 3];
						var pz = buf[idx + 11];
						// Only the ground position is tested; height and scale do not enter the
						// obstruction check.
						SelfTest.Assert.False(
							MenuSceneryBaker.IsObstructingMenuCamera(px, pz, cam, variant),
							$"sample {sample} prop mesh {variant} at ({px:F1}, {pz:F1}) must not obstruct camera at ({cam.X:F1}, {cam.Z:F1})");
					}
				}
			}
			finally
			{
				// The props scene is freed in finally, so a failed assertion does not leave it
				// allocated.
				props.Free();
			}
		}
	}

}
