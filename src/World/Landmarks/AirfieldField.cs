/*
 * Streams procedurally placed airfields in and out around the camera and player bodies, and builds
 * each one as a subtree of pavement, markings, structures, colliders and instanced lights.
 * `_Process` rechecks streaming every half second. It evicts airfields whose centre is farther
 * than the out radius from every focus, then builds at most one new one per check within the
 * shared stream budget. Each build stores a `BuiltAirfield` in `_active`, keyed by site index. The
 * build records the shader materials, beacon index ranges and animated nodes that
 * `UpdateAnimations` later needs. In that per-frame pass, light glow follows time of day and
 * weather. PAPI and threshold colours follow the camera, and the windsock and radar move only near
 * the camera. On a headless display server only the colliders are built and nothing is animated.
 */
using System;
using System.Collections.Generic;
using Godot;
using Godot.Collections;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Net;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Streaming;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Weather;
namespace Zalteno.Core.World.Landmarks
{
	public sealed partial class AirfieldField : Node3D
	{
		/// <summary>
		/// Name this node is given by whatever code adds it to the scene.
		/// </summary>
		public const string NodeName = "Airfields";

		/// <summary>
		/// Build and evict radii measured on the XZ plane only. An airfield is built within 2600,
		/// and removed only beyond 3000. The 400 gap stops a focus hovering near one radius from
		/// rebuilding the same airfield on every check.
		/// </summary>
		public const float StreamInRadius = 2600f;
		public const float StreamOutRadius = 3000f;
		/// <summary>
		/// Radar dish and windsock motion is skipped beyond this XZ distance from the camera. Light
		/// materials are still updated for every active airfield.
		/// </summary>
		private const float AnimateRadius = 1400f;
		private const double StreamCheckInterval = 0.5;
		/// <summary>
		/// Height of the pavement top face. It equals the top of each deck slab in `DeckSlabs`:
		/// centre -0.25 plus half of 0.6.
		/// </summary>
		private const float PavementY = 0.05f;
		private const float MarkingY = 0.075f;
		private const float YellowLift = 0.01f;
		private const float BarLift = 0.02f;
		private const string HangarPath = "res://Assets/Models/Airfield/hangar.glb";
		private const string TowerPath = "res://Assets/Models/Airfield/tower.glb";
		private const string FuelDepotPath = "res://Assets/Models/Airfield/fuel_depot.glb";
		private const string WindsockPath = "res://Assets/Models/Airfield/windsock.glb";
		private const string LightsPath = "res://Assets/Models/Airfield/runway_lights.glb";
		private const string LightShaderPath = "res://Assets/Shaders/Landmarks/RunwayLight.gdshader";
		private const string BeaconShaderPath = "res://Assets/Shaders/Landmarks/RunwayBeacon.gdshader";
		private const string PavementShaderPath = "res://Assets/Shaders/Landmarks/Pavement.gdshader";

		/// <summary>
		/// Most recently entered instance. It is cleared on exit only if it still points at this
		/// node.
		/// </summary>
		public static AirfieldField? Current { get; private set; }
		public required GameSession Session { get; init; }
		public int ActiveCount => _active.Count;

		/// <summary>
		/// Maps a material resource name, with any suffix after the first dot removed, to a
		/// triplanar surface set and tile scale. `TexturedFor` uses it to re-skin imported models.
		/// For example, "TowerConcrete.001" becomes "TowerConcrete", which gives ("Concrete", 3).
		/// </summary>
		private static readonly System.Collections.Generic.Dictionary<string, System.ValueTuple<string, float>> SurfaceOf = new System.Collections.Generic.Dictionary<string, System.ValueTuple<string, float>>
		{
			["Concrete"] = ("Concrete", 3f),
			["TowerConcrete"] = ("Concrete", 3f),
			["MastConcrete"] = ("Concrete", 2f),
			["LightConcrete"] = ("Concrete", 1.5f),
			["OliveSteel"] = ("Corrugated", 2f),
			["InteriorSteel"] = ("Corrugated", 2f),
			["DarkSteel"] = ("Sheet", 2f),
			["TowerDarkSteel"] = ("Sheet", 2f),
			["TowerOlive"] = ("Corrugated", 1.6f),
			["TowerConsole"] = ("Sheet", 1f),
			["RadarWhite"] = ("Sheet", 1.5f),
			["TankOlive"] = ("Sheet", 2.5f),
			["FuelStripe"] = ("Sheet", 2.5f),
			["PipeSteel"] = ("Sheet", 1f),
			["FireRed"] = ("Sheet", 1f),
			["HazardYellow"] = ("Sheet", 1f),
			["HazardBlack"] = ("Sheet", 1f),
			["MastSteel"] = ("Sheet", 1f)
		};

		/// <summary>
		/// Built airfields keyed by `AirfieldSite.Index`. The key is both the "already built" test
		/// and the handle for eviction.
		/// </summary>
		private readonly System.Collections.Generic.Dictionary<int, BuiltAirfield> _active = new System.Collections.Generic.Dictionary<int, BuiltAirfield>();
		/// <summary>
		/// World positions that count as "near" for streaming. The list is refilled on every
		/// streaming check and reused to avoid allocation.
		/// </summary>
		private readonly System.Collections.Generic.List<Vector3> _foci = new System.Collections.Generic.List<Vector3>();
		/// <summary>
		/// Keys chosen for eviction. They are collected first because `_active` cannot be modified
		/// while it is being enumerated.
		/// </summary>
		private readonly System.Collections.Generic.List<int> _evict = new System.Collections.Generic.List<int>();

		private PackedScene? _hangarScene;
		private PackedScene? _towerScene;
		private PackedScene? _fuelScene;
		private PackedScene? _windsockScene;
		private Shader? _lightShader;
		private Shader? _beaconShader;
		private Godot.Mesh? _edgeFixtureMesh;
		private Godot.Mesh? _edgeLensMesh;
		private Godot.Mesh? _taxiFixtureMesh;
		private Godot.Mesh? _taxiLensMesh;
		private Godot.Mesh? _thresholdFixtureMesh;
		private Godot.Mesh? _thresholdLensMesh;
		private Godot.Mesh? _papiFixtureMesh;
		private Godot.Mesh? _papiLensMesh;
		private Godot.Mesh? _approachFixtureMesh;
		private Godot.Mesh? _approachLensMesh;
		/// <summary>
		/// Set before any loading starts, so assets that fail to load are not retried on later
		/// builds.
		/// </summary>
		private bool _assetsLoaded;
		private bool _headless;
		/// <summary>
		/// Seconds until the next streaming check. It starts at 0, so the first running frame
		/// checks at once.
		/// </summary>
		private double _streamIn;
		/// <summary>
		/// Seconds accumulated while the session runs. It drives the windsock flutter and the wind
		/// resampling interval.
		/// </summary>
		private float _clock;
		private const float DeckSlabDepth = 0.6f;

		/// <summary>
		/// Shared across all instances and built lazily, one for plain pavement and one for painted
		/// markings. Whatever is first created is cached, including the untextured fallback.
		/// </summary>
		private static Material? _deckMaterial;
		private static Material? _paintMaterial;
		/// <summary>
		/// Each pavement edge gets a skirt that reaches 1.2 outward and drops to y -0.18, hiding
		/// the gap between the flat pavement and the terrain below it.
		/// </summary>
		private const float SkirtBevel = 1.2f;
		private const float SkirtY = -0.18f;

		/// <summary>
		/// Bit masks indexed by digit value. `DrawRunwayNumber` tests each bit to decide whether
		/// one of seven bars is drawn.
		/// </summary>
		private static readonly int[] SevenSeg = new int[10] { 63, 6, 91, 79, 102, 109, 125, 7, 127, 111 };
		/// <summary>
		/// Timing for the approach and edge-chase flashes. The same values go to the lens batches
		/// and to the beacon shader, so both are configured with identical timing. `SequencePulse`
		/// shows the curve they describe.
		/// </summary>
		public const float ApproachFlashPeriod = 0.65f;
		public const float ApproachFlashDuty = 0.08f;
		public const float ApproachFlashTail = 14f;
		public const float ApproachFlashIdle = 0.14f;
		public const float ApproachFlashPeak = 7f;
		public const float EdgeChasePeriod = 1.8f;
		public const float EdgeChaseDuty = 0.06f;
		public const float EdgeChaseTail = 10f;
		public const float EdgeChaseIdle = 0.82f;
		public const float EdgeChasePeak = 2.75f;
		/// <summary>
		/// Minimum `_clock` gap between weather samples for one airfield's windsock.
		/// </summary>
		private const double WindSampleInterval = 0.5;

		/// <summary>
		/// Wind speed at and above which the sock has no droop. `SockCalmDroop` is the droop angle
		/// in radians at zero wind.
		/// </summary>
		public const float SockFullWind = 7.7f;
		public const float SockCalmDroop = 1.3962635f;

		public override void _EnterTree()
		{
			Current = this;
		}

		public override void _Ready()
		{
			// `Current` is set again here as well as in `_EnterTree`. The headless check is made
			// once and then gates asset loading, visual building and animation.
			Current = this;
			_headless = DisplayServer.GetName() == "headless";
		}

		public override void _ExitTree()
		{
			// Another instance may have become `Current` since; only clear the static if it is
			// still this one.
			if (Current == this)
				Current = null;
			ClearAll();
		}

		public override void _Process(double delta)
		{
			// While there is no runtime or the session is not running, every built airfield is
			// freed. They will be rebuilt through streaming once the session runs again.
			WorldRuntime? runtime = Session.Runtime;
			if (runtime is null || Session.State != GameSession.SessionState.Running)
			{
				if (_active.Count > 0)
					ClearAll();
				return;
			}
			_clock += (float)delta;
			_streamIn -= delta;
			// Streaming runs on a fixed 0.5 s cadence rather than every frame. Resetting to the
			// interval, not adding to it, means a long frame triggers only one check.
			if (_streamIn <= 0.0)
			{
				_streamIn = StreamCheckInterval;
				UpdateStreaming(runtime.Field);
			}
			if (!_headless && _active.Count > 0)
				UpdateAnimations((float)delta);
		}

		/// <summary>
		/// Queues every built root for freeing and forgets all of them. Roots that are already
		/// invalid are skipped but still dropped from the dictionary.
		/// </summary>
		private void ClearAll()
		{
			foreach (AirfieldField.BuiltAirfield value in _active.Values)
			{
				if (GodotObject.IsInstanceValid(value.Root))
					value.Root.QueueFree();
			}
			_active.Clear();
		}

		/// <summary>
		/// Loads models, shaders and light meshes once, on the first build. Missing resources leave
		/// their field null, and the build code then skips that part or falls back.
		/// </summary>
		private void EnsureAssets()
		{
			if (_assetsLoaded || _headless)
				return;
			_assetsLoaded = true;
			_hangarScene = LoadScene(HangarPath);
			_towerScene = LoadScene(TowerPath);
			_fuelScene = LoadScene(FuelDepotPath);
			_windsockScene = LoadScene(WindsockPath);
			_lightShader = (ResourceLoader.Exists(LightShaderPath) ? ResourceLoader.Load<Shader>(LightShaderPath) : null);
			_beaconShader = (ResourceLoader.Exists(BeaconShaderPath) ? ResourceLoader.Load<Shader>(BeaconShaderPath) : null);
			// The runway lights scene is only a container of named meshes. It is instantiated
			// outside the tree, each mesh resource is read from it, and then it is freed
			// immediately. The meshes stay referenced by the fields after the node is gone.
			PackedScene? packedScene = LoadScene(LightsPath);
			if (packedScene != null)
			{
				Node template = packedScene.Instantiate();
				if (template != null)
				{
					_edgeFixtureMesh = ExtractMesh(template, "EdgeFixture");
					_edgeLensMesh = ExtractMesh(template, "EdgeLens");
					_taxiFixtureMesh = ExtractMesh(template, "TaxiFixture");
					_taxiLensMesh = ExtractMesh(template, "TaxiLens");
					_thresholdFixtureMesh = ExtractMesh(template, "ThresholdFixture");
					_thresholdLensMesh = ExtractMesh(template, "ThresholdLens");
					_papiFixtureMesh = ExtractMesh(template, "PapiFixture");
					_papiLensMesh = ExtractMesh(template, "PapiLens");
					_approachFixtureMesh = ExtractMesh(template, "ApproachFixture");
					_approachLensMesh = ExtractMesh(template, "ApproachLens");
					template.Free();
				}
			}
		}

		/// <summary>
		/// Searches the whole subtree for a node with this name regardless of owner. It returns
		/// null when the node is absent or is not a `MeshInstance3D`.
		/// </summary>
		private static Godot.Mesh? ExtractMesh(Node root, string childName)
		{
			if (!(root.FindChild(childName, recursive: true, owned: false) is MeshInstance3D meshInstance3D))
				return null;
			return meshInstance3D.Mesh;
		}

		/// <summary>
		/// Returns null instead of loading when the path does not exist, so a missing asset does
		/// not become a load error.
		/// </summary>
		private static PackedScene? LoadScene(string path)
		{
			if (!ResourceLoader.Exists(path))
				return null;
			return ResourceLoader.Load<PackedScene>(path);
		}

		/// <summary>
		/// Collects the active camera (not on headless), the local client's body, and, on the
		/// authority, every connected player's body. A dedicated authority thus keeps airfields
		/// streamed around remote players even without a camera. Invalid or freed nodes are
		/// skipped.
		/// </summary>
		private void GatherFoci()
		{
			_foci.Clear();
			if (!_headless)
			{
				Camera3D? camera = GetViewport()?.GetCamera3D();
				if (camera != null && GodotObject.IsInstanceValid(camera))
					_foci.Add(camera.GlobalPosition);
			}
			PlayerController? playerController = Session.LocalClient?.Body;
			if (playerController != null && GodotObject.IsInstanceValid(playerController))
				_foci.Add(playerController.GlobalPosition);
			if (!Session.IsAuthority)
				return;
			GameHost? host = Session.Host;
			if (host == null)
				return;
			foreach (PlayerSession player in host.Players)
			{
				Node3D? body3D = player.Body3D;
				if (body3D != null && GodotObject.IsInstanceValid(body3D))
					_foci.Add(body3D.GlobalPosition);
			}
		}

		/// <summary>
		/// Evicts first, then builds at most one site per call. A burst of nearby sites is
		/// therefore spread over successive half-second checks.
		/// </summary>
		private void UpdateStreaming(TerrainField field)
		{
			System.Collections.Generic.IReadOnlyList<AirfieldSite> sites = AirfieldSites.Of(field);
			if (sites.Count == 0)
				return;
			GatherFoci();
			// With no focus at all, nothing is evicted either, and the current set is kept as it
			// is.
			if (_foci.Count == 0)
				return;
			float inRadiusSq = StreamInRadius * StreamInRadius;
			float outRadiusSq = StreamOutRadius * StreamOutRadius;
			_evict.Clear();
			foreach (System.Collections.Generic.KeyValuePair<int, AirfieldField.BuiltAirfield> item in _active)
			{
				var (index, builtAirfield) = item;
				// `MinDistSq` takes the nearest focus, so an airfield is removed only when every
				// focus is beyond the out radius.
				if (MinDistSq(builtAirfield.Site.Centre) > outRadiusSq)
					_evict.Add(index);
			}
			for (int i = 0; i < _evict.Count; i++)
			{
				int key = _evict[i];
				if (_active.Remove(key, out var value) && GodotObject.IsInstanceValid(value.Root))
					value.Root.QueueFree();
			}
			for (int j = 0; j < sites.Count; j++)
			{
				AirfieldSite airfieldSite = sites[j];
				// A site is built when it is not yet active, is within the in radius of some
				// focus, and `StreamBudget` still allows work under this request. The elapsed
				// build time in microseconds is then charged to the budget.
				if (!_active.ContainsKey(airfieldSite.Index) && !(MinDistSq(airfieldSite.Centre) > inRadiusSq) && StreamBudget.Allowance(1500) > 0)
				{
					ulong ticksUsec = Godot.Time.GetTicksUsec();
					EnsureAssets();
					_active[airfieldSite.Index] = BuildAirfield(airfieldSite, field);
					StreamBudget.Spend(Godot.Time.GetTicksUsec() - ticksUsec);
					// Only one airfield is built per check.
					break;
				}
			}
		}

		/// <summary>
		/// Squared XZ distance from the target to the nearest focus. It returns `float.MaxValue`
		/// when there are no foci, which is never within either radius.
		/// </summary>
		private float MinDistSq(Vector3 target)
		{
			float best = float.MaxValue;
			for (int i = 0; i < _foci.Count; i++)
			{
				float dx = (float)(_foci[i].X - target.X);
				float dz = (float)(_foci[i].Z - target.Z);
				float distSq = dx * dx + dz * dz;
				if (distSq < best)
					best = distSq;
			}
			return best;
		}

		/// <summary>
		/// Creates the root at the site centre, turned by the site yaw, so all later coordinates
		/// are in runway-local space. In this space Z runs along the runway, X across it, and
		/// `ApronSide` picks the side for the apron and buildings. Colliders are added before the
		/// headless return, so a headless authority still has collision.
		/// </summary>
		private BuiltAirfield BuildAirfield(AirfieldSite site, TerrainField field)
		{
			Node3D root = new Node3D
			{
				Name = "Airfield_" + site.Index,
				Position = site.Centre,
				Rotation = new Vector3(0.0f, site.Yaw, 0.0f)
			};
			AddChild(root);
			BuiltAirfield builtAirfield = new BuiltAirfield
			{
				Site = site,
				Root = root
			};
			// Example with ApronSide = -1: the hangar sits at (-70, -40), the tower at (-54, -89)
			// and the fuel depot at (-71, -16). The windsock sits on the opposite side at
			// +(HalfWidth + 11).
			float hangarX = site.ApronSide * 70f;
			float hangarZ = -40f;
			// Both sides use the same mirror rule, so hangarYaw and towerYaw are equal and the fuel
			// depot reuses hangarYaw.
			float hangarYaw = ((site.ApronSide > 0f) ? ((float)(-System.Math.PI / 2.0)) : ((float)(System.Math.PI / 2.0)));
			float towerX = site.ApronSide * 54f;
			float towerZ = -89f;
			float towerYaw = ((site.ApronSide > 0f) ? ((float)(-System.Math.PI / 2.0)) : ((float)(System.Math.PI / 2.0)));
			float fuelX = site.ApronSide * 71f;
			float fuelZ = -16f;
			float sockX = 0f - site.ApronSide * (site.HalfWidth + 11f);
			float sockZ = -40f;
			AddStructureColliders(root, hangarX, hangarZ, hangarYaw, towerX, towerZ, fuelX, fuelZ);
			AddDeckCollider(root, site);
			if (_headless)
				return builtAirfield;
			MeshInstance3D pavement = new MeshInstance3D
			{
				Name = "Pavement",
				Mesh = BuildPavementMesh(site),
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
			};
			root.AddChild(pavement);
			MeshInstance3D markings = new MeshInstance3D
			{
				Name = "Markings",
				Mesh = BuildMarkingsMesh(site),
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
			};
			root.AddChild(markings);
			if (_hangarScene != null)
			{
				Node3D hangar = _hangarScene.Instantiate<Node3D>();
				hangar.Name = "Hangar";
				hangar.Position = new Vector3(hangarX, 0.0f, hangarZ);
				hangar.Rotation = new Vector3(0.0f, hangarYaw, 0.0f);
				Texture(hangar);
				root.AddChild(hangar);
			}
			if (_towerScene != null)
			{
				Node3D tower = _towerScene.Instantiate<Node3D>();
				tower.Name = "Tower";
				tower.Position = new Vector3(towerX, 0.0f, towerZ);
				tower.Rotation = new Vector3(0.0f, towerYaw, 0.0f);
				Texture(tower);
				root.AddChild(tower);
				// Nodes looked up by name inside the imported models. If a model lacks them they
				// stay null, and `UpdateAnimations` checks for null before moving them.
				builtAirfield.RadarDish = tower.FindChild("RadarDish", recursive: true, owned: false) as Node3D;
			}
			if (_fuelScene != null)
			{
				Node3D fuelDepot = _fuelScene.Instantiate<Node3D>();
				fuelDepot.Name = "FuelDepot";
				fuelDepot.Position = new Vector3(fuelX, 0.0f, fuelZ);
				fuelDepot.Rotation = new Vector3(0.0f, hangarYaw, 0.0f);
				Texture(fuelDepot);
				root.AddChild(fuelDepot);
			}
			if (_windsockScene != null)
			{
				Node3D windsock = _windsockScene.Instantiate<Node3D>();
				windsock.Name = "Windsock";
				windsock.Position = new Vector3(sockX, 0.0f, sockZ);
				Texture(windsock);
				root.AddChild(windsock);
				builtAirfield.SockPivot = windsock.FindChild("SockPivot", recursive: true, owned: false) as Node3D;
			}
			// Lighting is built last and fills the `BuiltAirfield` material and index fields that
			// `UpdateAnimations` depends on.
			BuildLighting(site, field, root, builtAirfield);
			return builtAirfield;
		}

		/// <summary>
		/// Adds one static body on collision layer 64 with mask 0, so it is only hit by others and
		/// detects nothing itself. Hangar boxes are given in hangar-local coordinates and rotated
		/// by the hangar yaw. Tower and fuel boxes are axis-aligned in the airfield frame and
		/// ignore the building yaw.
		/// </summary>
		private static void AddStructureColliders(Node3D root, float hangarX, float hangarZ, float hangarYaw, float towerX, float towerZ, float fuelX, float fuelZ)
		{
			StaticBody3D staticBody3D = new StaticBody3D
			{
				Name = "AirfieldColliders",
				CollisionLayer = 64u,
				CollisionMask = 0u
			};
			root.AddChild(staticBody3D);
			Basis hBasis = new Basis(Vector3.Up, hangarYaw);
			Vector3 hOrigin = new Vector3(hangarX, 0.0f, hangarZ);
			// Maps a box centre from hangar-local space into airfield space: rotate by the hangar
			// basis, then offset to the hangar origin. The box itself takes the same rotation.
			void AddHangarBox(Vector3 localPos, Vector3 size)
			{
				CollisionShape3D node = new CollisionShape3D
				{
					Shape = new BoxShape3D
					{
						Size = size
					},
					Transform = new Transform3D(hBasis, hOrigin + hBasis * localPos)
				};
				staticBody3D.AddChild(node);
			}
			// Two side walls at local x ±8.5 spanning y 0 to 6, a back wall at z -10.2, and a roof
			// slab at y 6.4 to 7.0. The +z side is left without a box.
			AddHangarBox(new Vector3(-8.5f, 3.0f, 0.0f), new Vector3(0.7f, 6.0f, 21.0f));
			AddHangarBox(new Vector3(8.5f, 3.0f, 0.0f), new Vector3(0.7f, 6.0f, 21.0f));
			AddHangarBox(new Vector3(0.0f, 3.4f, -10.2f), new Vector3(17.6f, 6.8f, 0.7f));
			AddHangarBox(new Vector3(0.0f, 6.7f, 0.0f), new Vector3(16.0f, 0.6f, 21.0f));
			// Tower base spans y 0 to 3.2. The shaft box above it spans 3.2 to 13.2, so the two
			// stack without overlap.
			staticBody3D.AddChild(new CollisionShape3D
			{
				Shape = new BoxShape3D
				{
					Size = new Vector3(6.5f, 3.2f, 6.5f)
				},
				Position = new Vector3(towerX, 1.6f, towerZ)
			});
			staticBody3D.AddChild(new CollisionShape3D
			{
				Shape = new BoxShape3D
				{
					Size = new Vector3(4.8f, 10.0f, 4.8f)
				},
				Position = new Vector3(towerX, 8.2f, towerZ)
			});
			staticBody3D.AddChild(new CollisionShape3D
			{
				Shape = new BoxShape3D
				{
					Size = new Vector3(6.2f, 3.0f, 9.2f)
				},
				Position = new Vector3(fuelX, 1.5f, fuelZ)
			});
		}

		/// <summary>
		/// Returns (centre, size) for the three deck boxes: the runway, the apron, and the
		/// connector between them. Each box has its top at y 0.05. The connector spans X from
		/// HalfWidth to 31 on the apron side, so its width is positive only while HalfWidth is
		/// below 31. For HalfWidth 22.5 it is centred at 26.75 and is 8.5 wide.
		/// </summary>
		internal static System.ValueTuple<Vector3, Vector3>[] DeckSlabs(AirfieldSite site)
		{
			float centreY = -0.25f;
			float apronX = site.ApronSide * 58f;
			float halfWidth = site.HalfWidth;
			float apronInnerX = 31f;
			float connectorX = site.ApronSide * ((halfWidth + apronInnerX) * 0.5f);
			float connectorHalfWidth = (apronInnerX - halfWidth) * 0.5f;
			return new System.ValueTuple<Vector3, Vector3>[3]
			{
				new System.ValueTuple<Vector3, Vector3>(new Vector3(0.0f, centreY, 0.0f), new Vector3(site.HalfWidth * 2f, DeckSlabDepth, site.HalfLength * 2f)),
				new System.ValueTuple<Vector3, Vector3>(new Vector3(apronX, centreY, -40.0f), new Vector3(54.0f, DeckSlabDepth, 76.0f)),
				new System.ValueTuple<Vector3, Vector3>(new Vector3(connectorX, centreY, -40.0f), new Vector3(connectorHalfWidth * 2f, DeckSlabDepth, 18.0f))
			};
		}
		/// <summary>
		/// Ground collision for the paved areas, on layer 1 with mask 0. It uses the same slabs as
		/// `DeckSlabs`.
		/// </summary>
		private static void AddDeckCollider(Node3D root, AirfieldSite site)
		{
			StaticBody3D staticBody3D = new StaticBody3D
			{
				Name = "DeckCollider",
				CollisionLayer = 1u,
				CollisionMask = 0u
			};
			root.AddChild(staticBody3D);
			System.ValueTuple<Vector3, Vector3>[] slabs = DeckSlabs(site);
			for (int i = 0; i < slabs.Length; i++)
			{
				var (position, size) = slabs[i];
				staticBody3D.AddChild(new CollisionShape3D
				{
					Shape = new BoxShape3D
					{
						Size = size
					},
					Position = position
				});
			}
		}
		/// <summary>
		/// Builds one triangle mesh for the runway, apron and connector, with vertex colours for
		/// the flat top and the skirts. Each rectangle gets a skirt on all four edges. The runway
		/// side and the apron side that face each other leave a gap in z from -49 to -31, where the
		/// connector skirts take over.
		/// </summary>
		internal static ArrayMesh BuildPavementMesh(AirfieldSite site)
		{
			SurfaceTool surfaceTool = new SurfaceTool();
			surfaceTool.Begin(Mesh.PrimitiveType.Triangles);
			Color white = new Color(1f, 1f, 1f, 1f);
			Color skirtGrey = new Color(0.82f, 0.82f, 0.84f, 1f);
			Color patchGrey = new Color(0.55f, 0.55f, 0.57f, 1f);
			float apronSide = site.ApronSide;
			float connectorZ = -40f;
			float connectorHalfZ = 9f;
			float halfWidth = site.HalfWidth;
			float apronInnerX = 31f;
			System.ValueTuple<float, float> connectorGap = new System.ValueTuple<float, float>(connectorZ - connectorHalfZ, connectorZ + connectorHalfZ);
			float runwayX = 0f;
			float runwayZ = 0f;
			float hx = site.HalfWidth;
			float hz = site.HalfLength;
			float pavementY = PavementY;
			Color topColor = white;
			Color skirtColor = skirtGrey;
			// The gap is put on the runway edge that faces the apron: +X when ApronSide is
			// positive, -X otherwise. The apron below gets the mirrored choice.
			System.ValueTuple<float, float>? runwayGapPlusX = (apronSide > 0f) ? connectorGap : null;
			System.ValueTuple<float, float>? runwayGapMinusX = (apronSide < 0f) ? connectorGap : null;
			AddPavedRect(surfaceTool, runwayX, runwayZ, hx, hz, pavementY, topColor, skirtColor, runwayGapPlusX, runwayGapMinusX);
			// Darker patches near both runway ends, at least 60 from centre. They sit 0.008 above
			// the pavement so they draw over it.
			float patchZ = System.MathF.Max(60f, site.HalfLength - 115f);
			AddFlatQuad(surfaceTool, 0f, 0f - patchZ, 6.5f, 44f, 0.058f, patchGrey);
			AddFlatQuad(surfaceTool, 0f, patchZ, 6.5f, 44f, 0.058f, patchGrey);
			float cx = apronSide * 58f;
			float cz = -40f;
			float hx2 = 27f;
			float hz2 = 38f;
			float pavementY2 = PavementY;
			Color topColor2 = white;
			Color skirtColor2 = skirtGrey;
			System.ValueTuple<float, float>? apronGapPlusX = (apronSide < 0f) ? connectorGap : null;
			System.ValueTuple<float, float>? apronGapMinusX = (apronSide > 0f) ? connectorGap : null;
			AddPavedRect(surfaceTool, cx, cz, hx2, hz2, pavementY2, topColor2, skirtColor2, apronGapPlusX, apronGapMinusX);
			float connectorX = apronSide * ((halfWidth + apronInnerX) * 0.5f);
			float connectorHalfWidth = (apronInnerX - halfWidth) * 0.5f;
			AddFlatQuad(surfaceTool, connectorX, connectorZ, connectorHalfWidth, connectorHalfZ, PavementY, white);
			// The connector only needs skirts on its two Z edges. Its X ends meet the runway and
			// apron gaps, so both ends are unflared.
			AddSkirt(surfaceTool, new Vector3(connectorX - connectorHalfWidth, PavementY, connectorZ - connectorHalfZ), new Vector3(connectorX + connectorHalfWidth, PavementY, connectorZ - connectorHalfZ), new Vector3(0.0f, 0.0f, -1.0f), flareA: false, flareB: false, white, skirtGrey);
			AddSkirt(surfaceTool, new Vector3(connectorX - connectorHalfWidth, PavementY, connectorZ + connectorHalfZ), new Vector3(connectorX + connectorHalfWidth, PavementY, connectorZ + connectorHalfZ), new Vector3(0.0f, 0.0f, 1.0f), flareA: false, flareB: false, white, skirtGrey);
			// Normals are generated from the triangle winding, which `AddSkirt` keeps consistent
			// by swapping endpoints.
			surfaceTool.GenerateNormals();
			ArrayMesh arrayMesh = surfaceTool.Commit();
			arrayMesh.SurfaceSetMaterial(0, PavementMaterial(painted: false));
			return arrayMesh;
		}

		/// <summary>
		/// Builds the painted markings as flat quads above the pavement: side lines, threshold
		/// bars, aiming bars, runway numbers, a dashed centreline, and the yellow taxi and apron
		/// markings. Yellow is drawn at y 0.085 and 0.095, above the white at 0.075, so it wins
		/// where they overlap.
		/// </summary>
		internal static ArrayMesh BuildMarkingsMesh(AirfieldSite site)
		{
			SurfaceTool surfaceTool = new SurfaceTool();
			surfaceTool.Begin(Mesh.PrimitiveType.Triangles);
			Color paint = new Color(0.9f, 0.9f, 0.87f, 1f);
			Color yellow = new Color(0.92f, 0.74f, 0.16f, 1f);
			float halfLength = site.HalfLength;
			float halfWidth = site.HalfWidth;
			float mouthFromZ = -49f;
			float mouthToZ = -31f;
			// The side line on the apron side is split around the connector mouth (z -49 to -31).
			// The opposite side line runs unbroken, 4 short of each end.
			float edgeLineX = site.ApronSide * (halfWidth - 0.85f);
			float lineFromZ = 0f - (halfLength - 4f);
			float lineToZ = halfLength - 4f;
			AddFlatQuad(surfaceTool, 0f - edgeLineX, 0f, 0.28f, halfLength - 4f, MarkingY, paint);
			// Example with HalfLength 900: the first segment is centred at -472.5 with half length
			// 423.5, covering -896 to -49.
			AddFlatQuad(surfaceTool, edgeLineX, (lineFromZ + mouthFromZ) * 0.5f, 0.28f, (mouthFromZ - lineFromZ) * 0.5f, MarkingY, paint);
			AddFlatQuad(surfaceTool, edgeLineX, (mouthToZ + lineToZ) * 0.5f, 0.28f, (lineToZ - mouthToZ) * 0.5f, MarkingY, paint);
			// For each end (i = -1, then +1): three bars each side of centre at x 2.6, 6.0 and
			// 9.4, 16 in from the end. Then one bar each side at ±6.2, 92 in from the end.
			for (int i = -1; i <= 1; i += 2)
			{
				float keysZ = (float)i * (halfLength - 16f);
				for (int j = 0; j < 3; j++)
				{
					float keyX = 2.6f + (float)j * 3.4f;
					AddFlatQuad(surfaceTool, keyX, keysZ, 0.85f, 11f, MarkingY, paint);
					AddFlatQuad(surfaceTool, 0f - keyX, keysZ, 0.85f, 11f, MarkingY, paint);
				}
				float z = (float)i * (halfLength - 92f);
				AddFlatQuad(surfaceTool, 6.2f, z, 2f, 13f, MarkingY, paint);
				AddFlatQuad(surfaceTool, -6.2f, z, 2f, 13f, MarkingY, paint);
			}
			site.RunwayNumbers();
			// `MathF.Round` rounds halves to even. Example: heading 274 gives 27, and the
			// reciprocal is (27 + 17) % 36 + 1 = 9, printed "09". A heading of 355 rounds to 36,
			// and % 36 gives 0, which is mapped back to 36 with reciprocal 18.
			int number = (int)System.MathF.Round(site.HeadingDegrees() / 10f) % 36;
			if (number <= 0)
				number = 36;
			int reciprocal = (number + 17) % 36 + 1;
			// The -Z end gets the heading number. The +Z end gets the reciprocal, rotated half a
			// turn by `flipZ`.
			DrawRunwayNumber(surfaceTool, number.ToString("00"), 0f, 0f - (halfLength - 42f), flipZ: false, paint);
			DrawRunwayNumber(surfaceTool, reciprocal.ToString("00"), 0f, halfLength - 42f, flipZ: true, paint);
			// Centreline dashes 17 long every 30, from 62 in from one end to 62 in from the other.
			for (float dashZ = 0f - (halfLength - 62f); dashZ <= halfLength - 62f; dashZ += 30f)
				AddFlatQuad(surfaceTool, 0f, dashZ, 0.35f, 8.5f, MarkingY, paint);
			float apronSide = site.ApronSide;
			float cx = apronSide * 58f;
			float connectorZ = -40f;
			float centreFromX = 0f;
			float centreToX = apronSide * 68f;
			// Yellow taxi centreline at z -40, from runway centre out to x = ApronSide × 68, so it
			// crosses the connector and reaches into the apron.
			AddFlatQuad(surfaceTool, (centreFromX + centreToX) * 0.5f, connectorZ, System.MathF.Abs(centreToX - centreFromX) * 0.5f, 0.25f, 0.085f, yellow);
			// Two parallel hold bars 0.85 apart, 6.5 beyond the runway edge on the apron side.
			float holdX = apronSide * (halfWidth + 6.5f);
			AddFlatQuad(surfaceTool, holdX, connectorZ, 0.25f, 7.8f, 0.095f, yellow);
			AddFlatQuad(surfaceTool, holdX + apronSide * 0.85f, connectorZ, 0.25f, 7.8f, 0.095f, yellow);
			// A lead-in line at x ±52 from z -40 to -20, ending in a crosswise stop bar at z -20.
			float leadInX = apronSide * 52f;
			float stopZ = connectorZ + 20f;
			AddFlatQuad(surfaceTool, leadInX, connectorZ + 10f, 0.25f, 10f, 0.085f, yellow);
			AddFlatQuad(surfaceTool, apronSide * 65f, connectorZ, 0.35f, 3.2f, 0.095f, yellow);
			AddFlatQuad(surfaceTool, leadInX, stopZ, 3.2f, 0.35f, 0.095f, yellow);
			// Two lines just inside the apron's ±Z edges (the apron spans z -78 to -2), at -76.8
			// and -3.2.
			AddFlatQuad(surfaceTool, cx, connectorZ - 38f + 1.2f, 25.8f, 0.2f, 0.085f, yellow);
			AddFlatQuad(surfaceTool, cx, connectorZ + 38f - 1.2f, 25.8f, 0.2f, 0.085f, yellow);
			surfaceTool.GenerateNormals();
			ArrayMesh arrayMesh = surfaceTool.Commit();
			arrayMesh.SurfaceSetMaterial(0, PavementMaterial(painted: true));
			return arrayMesh;
		}

		/// <summary>
		/// Returns the cached material for this flag, or creates it. The textured shader is used
		/// only when both asphalt textures and the pavement shader exist. Otherwise a
		/// vertex-coloured `StandardMaterial3D` is used: dark for the deck, white for paint, so the
		/// vertex colours carry the marking colour.
		/// </summary>
		private static Material PavementMaterial(bool painted)
		{
			Material? material = ((!painted) ? _deckMaterial : _paintMaterial);
			if (material != null)
				return material;
			Texture2D albedo = SurfaceTextures.Load("Asphalt", "albedo");
			Texture2D normal = SurfaceTextures.Load("Asphalt", "normal");
			Material created;
			if (albedo == null || normal == null || !ResourceLoader.Exists(PavementShaderPath))
			{
				StandardMaterial3D standardMaterial3D = new StandardMaterial3D
				{
					VertexColorUseAsAlbedo = true,
					AlbedoColor = (painted ? Colors.White : new Color(0.165f, 0.172f, 0.182f, 1f)),
					Roughness = (painted ? 0.72f : 0.88f)
				};
				created = standardMaterial3D;
			}
			else
			{
				ShaderMaterial shaderMaterial = new ShaderMaterial
				{
					Shader = ResourceLoader.Load<Shader>(PavementShaderPath)
				};
				shaderMaterial.SetShaderParameter("asphalt", albedo);
				shaderMaterial.SetShaderParameter("asphalt_normal", normal);
				shaderMaterial.SetShaderParameter("tile", SurfaceTextures.Tile("Asphalt", 3f));
				shaderMaterial.SetShaderParameter("painted", painted);
				created = shaderMaterial;
			}
			if (painted)
				_paintMaterial = created;
			else
				_deckMaterial = created;
			return created;
		}

		/// <summary>
		/// Replaces each surface's active `BaseMaterial3D` in the subtree with a triplanar version
		/// when its name is listed in `SurfaceOf`. Unlisted materials and non-base materials are
		/// left as they are. Returns the number of surfaces replaced.
		/// </summary>
		internal static int Texture(Node root)
		{
			int replaced = 0;
			foreach (MeshInstance3D item in root.FindChildren("*", "MeshInstance3D", recursive: true, owned: false))
			{
				if (item.Mesh == null)
					continue;
				for (int i = 0; i < item.Mesh.GetSurfaceCount(); i++)
				{
					if (!(item.GetActiveMaterial(i) is BaseMaterial3D source))
						continue;
					Material? material = TexturedFor(source);
					if (material != null)
					{
						item.SetSurfaceOverrideMaterial(i, material);
						replaced++;
					}
				}
			}
			return replaced;
		}

		private static Material? TexturedFor(BaseMaterial3D source)
		{
			string name = source.ResourceName;
			// Only a dot after the first character trims the name, so a name that begins with a
			// dot is looked up unchanged.
			int dot = name.IndexOf('.');
			if (dot > 0)
				name = name.Substring(0, dot);
			if (!SurfaceOf.TryGetValue(name, out var surface))
				return null;
			return SurfaceTextures.Triplanar(source, surface.Item1, surface.Item2);
		}

		/// <summary>
		/// Adds a flat rectangle with a skirt on every edge. A ±X side with a gap gets two skirts,
		/// from the -Z corner to the gap start and from the gap end to the +Z corner. The
		/// gap-facing ends are left unflared, so they do not overlap whatever fills the gap.
		/// </summary>
		private static void AddPavedRect(SurfaceTool st, float cx, float cz, float hx, float hz, float y, Color topColor, Color skirtColor, System.ValueTuple<float, float>? gapPlusX = null, System.ValueTuple<float, float>? gapMinusX = null)
		{
			void AddSide(float x, float outward, System.ValueTuple<float, float>? gap)
			{
				Vector3 outwardDir = new Vector3(outward, 0.0f, 0.0f);
				if (!gap.HasValue)
				{
					AddSkirt(st, new Vector3(x, y, cz - hz), new Vector3(x, y, cz + hz), outwardDir, flareA: true, flareB: true, topColor, skirtColor);
					return;
				}
				var (gapFrom, gapTo) = gap.GetValueOrDefault();
				AddSkirt(st, new Vector3(x, y, cz - hz), new Vector3(x, y, gapFrom), outwardDir, flareA: true, flareB: false, topColor, skirtColor);
				AddSkirt(st, new Vector3(x, y, gapTo), new Vector3(x, y, cz + hz), outwardDir, flareA: false, flareB: true, topColor, skirtColor);
			}
			AddFlatQuad(st, cx, cz, hx, hz, y, topColor);
			AddSkirt(st, new Vector3(cx - hx, y, cz - hz), new Vector3(cx + hx, y, cz - hz), new Vector3(0.0f, 0.0f, -1.0f), flareA: true, flareB: true, topColor, skirtColor);
			AddSkirt(st, new Vector3(cx - hx, y, cz + hz), new Vector3(cx + hx, y, cz + hz), new Vector3(0.0f, 0.0f, 1.0f), flareA: true, flareB: true, topColor, skirtColor);
			AddSide(cx + hx, 1f, gapPlusX);
			AddSide(cx - hx, -1f, gapMinusX);
		}

		/// <summary>
		/// Builds a sloped band from edge a–b outward by `SkirtBevel`, down to `SkirtY`. A flared
		/// end pushes the outer corner a further 1.2 along the edge, so neighbouring skirts meet
		/// diagonally at rectangle corners.
		/// </summary>
		private static void AddSkirt(SurfaceTool st, Vector3 a, Vector3 b, Vector3 outward, bool flareA, bool flareB, Color topColor, Color botColor)
		{
			Vector3 along = (b - a).Normalized();
			Vector3 outerA = a + outward * SkirtBevel - ((!flareA) ? Vector3.Zero : (along * SkirtBevel));
			Vector3 outerB = b + outward * SkirtBevel + ((!flareB) ? Vector3.Zero : (along * SkirtBevel));
			outerA.Y = SkirtY;
			outerB.Y = SkirtY;
			// Keeps the winding consistent whichever way a–b runs. With a along +X and outward -Z
			// the cross product has Y +1, so nothing changes. For the +Z edge (outward +Z) it has
			// Y -1, so the endpoints and outer corners are swapped.
			if (along.Cross(outward).Y < 0.0)
			{
				Vector3 newA = b;
				Vector3 newB = a;
				Vector3 oldOuterA = outerA;
				outerA = outerB;
				outerB = oldOuterA;
				b = newB;
				a = newA;
			}
			AddSlopedStrip(st, a, b, outerB, outerA, topColor, botColor);
		}

		/// <summary>
		/// Two triangles (0,1,2) and (0,2,3) at one height and one colour. hx and hz are half
		/// extents.
		/// </summary>
		private static void AddFlatQuad(SurfaceTool st, float cx, float cz, float hx, float hz, float y, Color color)
		{
			Vector3 corner0 = new Vector3(cx - hx, y, cz - hz);
			Vector3 corner1 = new Vector3(cx + hx, y, cz - hz);
			Vector3 corner2 = new Vector3(cx + hx, y, cz + hz);
			Vector3 corner3 = new Vector3(cx - hx, y, cz + hz);
			st.SetColor(color);
			st.AddVertex(corner0);
			st.AddVertex(corner1);
			st.AddVertex(corner2);
			st.AddVertex(corner0);
			st.AddVertex(corner2);
			st.AddVertex(corner3);
		}

		/// <summary>
		/// a and b are the top edge, d and c the outer bottom edge under a and b. The colours fade
		/// from top to bottom across the band.
		/// </summary>
		private static void AddSlopedStrip(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color topColor, Color botColor)
		{
			st.SetColor(topColor);
			st.AddVertex(a);
			st.SetColor(botColor);
			st.AddVertex(d);
			st.SetColor(botColor);
			st.AddVertex(c);
			st.SetColor(topColor);
			st.AddVertex(a);
			st.SetColor(botColor);
			st.AddVertex(c);
			st.SetColor(topColor);
			st.AddVertex(b);
		}
		/// <summary>
		/// Draws up to two digits as seven-bar figures around (cx, cz). `flipZ` negates both X and
		/// Z offsets, which turns the number half a turn. Characters other than '0' to '9' are
		/// skipped, because a negative difference becomes a large unsigned value.
		/// </summary>
		private static void DrawRunwayNumber(SurfaceTool st, string digits, float cx, float cz, bool flipZ, Color color)
		{
			float dir = (flipZ ? (-1f) : 1f);
			for (int i = 0; i < 2 && i < digits.Length; i++)
			{
				int digit = digits[i] - 48;
				if ((uint)digit > 9u)
					continue;
				int mask = SevenSeg[digit];
				// The first digit is placed at -2.7 and the second at +2.7, both times `dir`, so
				// after a flip the pair still reads in order from the other end.
				float x = cx + (((i == 0) ? (-2.7f) : 2.7f) * dir);
				if ((mask & 1) != 0)
					AddFlatQuad(st, x, cz + 3.2f * dir, 1.65f, 0.42f, MarkingY, color);
				if ((mask & 8) != 0)
					AddFlatQuad(st, x, cz - 3.2f * dir, 1.65f, 0.42f, MarkingY, color);
				if ((mask & 0x40) != 0)
					AddFlatQuad(st, x, cz, 1.65f, 0.42f, MarkingY, color);
				if ((mask & 2) != 0)
					AddFlatQuad(st, x + 1.65f * dir, cz + 1.6f * dir, 0.42f, 1.6f, MarkingY, color);
				if ((mask & 4) != 0)
					AddFlatQuad(st, x + 1.65f * dir, cz - 1.6f * dir, 0.42f, 1.6f, MarkingY, color);
				if ((mask & 0x20) != 0)
					AddFlatQuad(st, x - 1.65f * dir, cz + 1.6f * dir, 0.42f, 1.6f, MarkingY, color);
				if ((mask & 0x10) != 0)
					AddFlatQuad(st, x - 1.65f * dir, cz - 1.6f * dir, 0.42f, 1.6f, MarkingY, color);
			}
		}
		/// <summary>
		/// Builds six instanced light groups and one beacon batch holding a glow quad for almost
		/// every lens. Beacons are appended in a fixed order: edge, threshold low end, threshold
		/// high end, taxi, PAPI, approach. The start indices recorded on `built` are used by
		/// `UpdateAnimations` to recolour the beacons, so that order must stay in step with those
		/// fields.
		/// </summary>
		private void BuildLighting(AirfieldSite site, TerrainField field, Node3D root, BuiltAirfield built)
		{
			float halfLength = site.HalfLength;
			float halfWidth = site.HalfWidth;
			float apronSide = site.ApronSide;
			List<Transform3D> edgeFixtures = new List<Transform3D>();
			List<AirfieldField.LightInstance> edgeLenses = new List<AirfieldField.LightInstance>();
			List<AirfieldField.LightInstance> beacons = new List<AirfieldField.LightInstance>();
			List<float> edgeZs = new List<float>();
			// Example with HalfLength 900: z runs from -890 to 870 in steps of 40, giving 45 rows
			// and 90 lights.
			for (float z = 0f - halfLength + 10f; z <= halfLength - 10f; z += 40f)
				edgeZs.Add(z);
			Color edgeWhite = new Color(1f, 0.95f, 0.84f, 1f);
			Color edgeAmber = new Color(1f, 0.72f, 0.18f, 1f);
			// Rows within 135 of either end use the amber lens colour; the rest use white.
			float amberFrom = halfLength - 135f;
			int pairCount = Math.Max(1, edgeZs.Count);
			for (int k = 0; k < edgeZs.Count; k++)
			{
				float z = edgeZs[k];
				// The chase phase runs from 0 to just under 1 along the runway and is stored in
				// the red channel of the custom data. `Math.Max` keeps the divisor at least 1.
				float chasePhase = (float)k / (float)pairCount;
				Color lensColor = ((System.MathF.Abs(z) >= amberFrom) ? edgeAmber : edgeWhite);
				Color custom = new Color(chasePhase, 1f, 1f, 1f);
				float[] sides = new float[2] { -1f, 1f };
				for (int l = 0; l < sides.Length; l++)
				{
					float x = sides[l] * (halfWidth + 1.4f);
					edgeFixtures.Add(new Transform3D(Basis.Identity, new Vector3(x, 0.0f, z)));
					edgeLenses.Add(new AirfieldField.LightInstance(new Transform3D(Basis.Identity, new Vector3(x, 0.435f, z)), lensColor, custom));
					beacons.Add(new AirfieldField.LightInstance(new Transform3D(Basis.Identity, new Vector3(x, 0.45f, z)), lensColor, new Color(chasePhase, 1f, 1.15f, 1.05f)));
				}
			}
			CreateFixtureBatch(root, "RunwayEdgeFixtures", _edgeFixtureMesh, edgeFixtures);
			(built.EdgeLights, built.EdgeMat) = CreateLensBatch(root, "RunwayEdgeLights", _edgeLensMesh, 0.09f, edgeLenses, EdgeChasePeriod, EdgeChaseDuty, EdgeChaseTail, EdgeChaseIdle, EdgeChasePeak, 0.0035f, 3.2f, 1f);
			List<Transform3D> thresholdFixtures = new List<Transform3D>();
			List<AirfieldField.LightInstance> thresholdLenses = new List<AirfieldField.LightInstance>();
			Color green = new Color(0.12f, 1f, 0.36f, 1f);
			Color thresholdRed = new Color(1f, 0.16f, 0.1f, 1f);
			Color steadyCustom = new Color(0f, 0f, 1f, 1f);
			Basis unturned = Basis.Identity;
			Basis halfTurn = new Basis(Vector3.Up, System.MathF.PI);
			// Seven posts per end, n from -3 to 3, spaced 4 apart. `UpdateAnimations` recolours
			// exactly this many beacons from each start index.
			built.BeaconThreshPerEnd = 7;
			for (int m = -1; m <= 1; m += 2)
			{
				if (m < 0)
					built.BeaconThreshLowStart = beacons.Count;
				else
					built.BeaconThreshHighStart = beacons.Count;
				// Each post gets two lenses 0.176 apart along Z: green on the outer side, red on
				// the runway side, each turned to face its own direction.
				float endZ = (float)m * (halfLength + 1.2f);
				Basis greenBasis = ((m > 0) ? unturned : halfTurn);
				Basis redBasis = ((m > 0) ? halfTurn : unturned);
				for (int n = -3; n <= 3; n++)
				{
					float x = (float)n * 4f;
					thresholdFixtures.Add(new Transform3D(Basis.Identity, new Vector3(x, 0.0f, endZ)));
					thresholdLenses.Add(new AirfieldField.LightInstance(new Transform3D(greenBasis, new Vector3(x, 0.34f, endZ + (float)m * 0.088f)), green, steadyCustom));
					thresholdLenses.Add(new AirfieldField.LightInstance(new Transform3D(redBasis, new Vector3(x, 0.34f, endZ - (float)m * 0.088f)), thresholdRed, steadyCustom));
					// The low end starts green and the high end red. `UpdateAnimations` repaints
					// these beacons each frame from the camera side.
					beacons.Add(new AirfieldField.LightInstance(new Transform3D(Basis.Identity, new Vector3(x, 0.4f, endZ)), (m < 0) ? green : thresholdRed, new Color(0f, 0f, 1.3f, 1.1f)));
				}
			}
			CreateFixtureBatch(root, "ThresholdFixtures", _thresholdFixtureMesh, thresholdFixtures);
			(built.ThresholdLights, built.ThresholdMat) = CreateLensBatch(root, "ThresholdLights", _thresholdLensMesh, 0.08f, thresholdLenses, 0f, 0.1f, 8f, 1f, 1f, 0.003f, 3f, 0.35f);
			List<Transform3D> taxiFixtures = new List<Transform3D>();
			List<AirfieldField.LightInstance> taxiLenses = new List<AirfieldField.LightInstance>();
			Color taxiBlue = new Color(0.14f, 0.5f, 1f, 1f);
			void AddTaxi(float x, float z)
			{
				taxiFixtures.Add(new Transform3D(Basis.Identity, new Vector3(x, 0.0f, z)));
				taxiLenses.Add(new AirfieldField.LightInstance(new Transform3D(Basis.Identity, new Vector3(x, 0.395f, z)), taxiBlue, steadyCustom));
				beacons.Add(new AirfieldField.LightInstance(new Transform3D(Basis.Identity, new Vector3(x, 0.42f, z)), taxiBlue, new Color(0f, 0f, 0.85f, 0.78f)));
			}
			// Connector taxi lights run from 2.5 beyond the runway edge to x 31 every 6, on both
			// connector edges. With HalfWidth 22.5 that gives x 25 and 31. With HalfWidth above
			// 28.5 no connector lights are placed.
			float taxiFromX = halfWidth + 2.5f;
			float taxiToX = 31f;
			float connectorZ = -40f;
			for (float x = taxiFromX; x <= taxiToX; x += 6f)
			{
				AddTaxi(apronSide * x, connectorZ - 10f);
				AddTaxi(apronSide * x, connectorZ + 10f);
			}
			// A line of taxi lights at x = ApronSide × 30 from z -78 to -3 every 15, six in all.
			for (float z2 = connectorZ - 38f; z2 <= connectorZ + 38f; z2 += 15f)
				AddTaxi(apronSide * 30f, z2);
			CreateFixtureBatch(root, "TaxiwayFixtures", _taxiFixtureMesh, taxiFixtures);
			(built.TaxiLights, built.TaxiMat) = CreateLensBatch(root, "TaxiwayLights", _taxiLensMesh, 0.07f, taxiLenses, 0f, 0.1f, 8f, 1f, 1f, 0.0025f, 2.6f, 1f);
			List<Transform3D> papiFixtures = new List<Transform3D>(8);
			List<AirfieldField.LightInstance> papiLenses = new List<AirfieldField.LightInstance>(8);
			Color papiCustom = new Color(0f, 0f, 1.15f, 1f);
			Color papiWhite = new Color(1f, 0.98f, 0.9f, 1f);
			Color red = new Color(1f, 0.14f, 0.08f, 1f);
			// PAPI beacons are the next eight entries: four at the low end, then four at the high
			// end, matching the PAPI lens order.
			built.BeaconPapiStart = beacons.Count;
			for (int j = 0; j < 4; j++)
			{
				Vector3 unit = new Vector3(halfWidth + 6f + (float)j * 2.8f, 0.0f, 0f - (halfLength - 72f));
				// j counts outward from the runway. The two outermost units (j 2 and 3) start
				// white and the inner two red. This is the same rule `UpdateAnimations` applies
				// with a white count of 2.
				Color lensColor = ((3 - j < 2) ? papiWhite : red);
				papiFixtures.Add(new Transform3D(halfTurn, unit));
				papiLenses.Add(new AirfieldField.LightInstance(new Transform3D(halfTurn, unit + new Vector3(0.0f, 0.56f, -0.245f)), lensColor, papiCustom));
				beacons.Add(new AirfieldField.LightInstance(new Transform3D(Basis.Identity, unit + new Vector3(0.0f, 0.6f, -0.25f)), lensColor, new Color(0f, 0f, 1.45f, 1.15f)));
			}
			for (int j = 0; j < 4; j++)
			{
				Vector3 unit = new Vector3(0f - (halfWidth + 6f + (float)j * 2.8f), 0.0f, halfLength - 72f);
				Color lensColor = ((3 - j < 2) ? papiWhite : red);
				papiFixtures.Add(new Transform3D(unturned, unit));
				papiLenses.Add(new AirfieldField.LightInstance(new Transform3D(unturned, unit + new Vector3(0.0f, 0.56f, 0.245f)), lensColor, papiCustom));
				beacons.Add(new AirfieldField.LightInstance(new Transform3D(Basis.Identity, unit + new Vector3(0.0f, 0.6f, 0.25f)), lensColor, new Color(0f, 0f, 1.45f, 1.15f)));
			}
			CreateFixtureBatch(root, "PapiFixtures", _papiFixtureMesh, papiFixtures);
			(built.PapiLights, built.PapiMat) = CreateLensBatch(root, "PapiLights", _papiLensMesh, 0.12f, papiLenses, 0f, 0.1f, 8f, 1f, 1f, 0.0025f, 2.5f, 0.2f);
			List<Transform3D> approachFixtures = new List<Transform3D>();
			List<AirfieldField.LightInstance> approachLenses = new List<AirfieldField.LightInstance>();
			Color approachWhite = new Color(0.94f, 0.97f, 1f, 1f);
			Color center = new Color(1f, 0.94f, 0.84f, 1f);
			for (int endSign = -1; endSign <= 1; endSign += 2)
			{
				Basis facing = ((endSign > 0) ? unturned : halfTurn);
				for (int i = 0; i < 6; i++)
				{
					// Masts run outward from 88 beyond the runway end (i = 0) in to 18 (i = 5), 14
					// apart.
					float beyond = 18f + (float)(5 - i) * 14f;
					float z = (float)endSign * (halfLength + beyond);
					Vector3 mastWorld = site.ToWorld(0f, z, 0f);
					float groundY = field.Height((float)mastWorld.X, (float)mastWorld.Z);
					// Each mast samples the terrain at its world position. It is skipped where the
					// ground is at or below 0.3, or more than 14 above or below the site centre.
					// Placed masts are raised by that difference, since the root sits at the
					// centre height.
					if (!(groundY <= 0.3f))
					{
						float rise = groundY - (float)site.Centre.Y;
						if (!(System.MathF.Abs(rise) > 14f))
						{
							// The mast's phase is i/7, stored in the red channel of its custom
							// data.
							float phase = (float)i / 7f;
							Vector3 position = new Vector3(0.0f, rise + 1.3f, z + (float)endSign * 0.13f);
							approachFixtures.Add(new Transform3D(facing, new Vector3(0.0f, rise, z)));
							approachLenses.Add(new AirfieldField.LightInstance(new Transform3D(facing, position), approachWhite, new Color(phase, 1f, 1f, 1f)));
							beacons.Add(new AirfieldField.LightInstance(new Transform3D(Basis.Identity, position), approachWhite, new Color(phase, 2f, 1.45f, 1.35f)));
							// Only the third mast from the outer end (i = 3) gets a crossbar light
							// at x ±4. Each side light repeats the same terrain and height checks.
							if (i == 3)
							{
								float[] sideXs = new float[2] { -4f, 4f };
								for (int k = 0; k < sideXs.Length; k++)
								{
									float sideX = sideXs[k];
									Vector3 sideWorld = site.ToWorld(sideX, z, 0f);
									float sideGroundY = field.Height((float)sideWorld.X, (float)sideWorld.Z);
									if (!(sideGroundY <= 0.3f))
									{
										float sideRise = sideGroundY - (float)site.Centre.Y;
										if (!(System.MathF.Abs(sideRise) > 14f))
										{
											Vector3 sidePosition = new Vector3(sideX, sideRise + 1.3f, z + (float)endSign * 0.13f);
											approachFixtures.Add(new Transform3D(facing, new Vector3(sideX, sideRise, z)));
											approachLenses.Add(new AirfieldField.LightInstance(new Transform3D(facing, sidePosition), center, new Color(0f, 0f, 0.85f, 1f)));
											beacons.Add(new AirfieldField.LightInstance(new Transform3D(Basis.Identity, sidePosition), center, new Color(0f, 0f, 1.05f, 0.95f)));
										}
									}
								}
							}
						}
					}
				}
				// A fixed phase shared by the two lights beside each runway end. It is larger than
				// every mast phase, which is at most 5/7.
				float pairPhase = 0.85714287f;
				float pairZ = (float)endSign * (halfLength + 1.6f);
				// Only the fixture model under the pair is scaled down. The lens keeps the
				// unscaled facing.
				Basis pairFixtureBasis = facing.Scaled(new Vector3(0.82f, 0.78f, 0.82f));
				float[] sides = new float[2] { -1f, 1f };
				for (int k = 0; k < sides.Length; k++)
				{
					float x = sides[k] * (halfWidth + 4.8f);
					Vector3 pairPosition = new Vector3(x, 1.014f, pairZ + (float)endSign * 0.11f);
					approachFixtures.Add(new Transform3D(pairFixtureBasis, new Vector3(x, 0.0f, pairZ)));
					approachLenses.Add(new AirfieldField.LightInstance(new Transform3D(facing, pairPosition), approachWhite, new Color(pairPhase, 1f, 1.15f, 1f)));
					beacons.Add(new AirfieldField.LightInstance(new Transform3D(Basis.Identity, pairPosition), approachWhite, new Color(pairPhase, 2f, 1.55f, 1.4f)));
				}
			}
			CreateFixtureBatch(root, "ApproachFixtures", _approachFixtureMesh, approachFixtures);
			(built.ApproachLights, built.ApproachMat) = CreateLensBatch(root, "ApproachLights", _approachLensMesh, 0.12f, approachLenses, ApproachFlashPeriod, ApproachFlashDuty, ApproachFlashTail, ApproachFlashIdle, ApproachFlashPeak, 0.0035f, 3.4f, 0.3f);
			(built.HighAltBeacons, built.BeaconMat) = CreateBeaconBatch(root, "RunwayBeacons", beacons);
		}

		/// <summary>
		/// Builds unit quads drawn by the beacon shader, or returns two nulls when that shader is
		/// missing or there are no instances. Edge and approach timing is passed as separate
		/// uniform sets, because this single batch holds both kinds of light.
		/// </summary>
		private System.ValueTuple<MultiMeshInstance3D?, ShaderMaterial?> CreateBeaconBatch(Node3D parent, string name, List<AirfieldField.LightInstance> instances)
		{
			if (_beaconShader == null || instances.Count == 0)
				return new System.ValueTuple<MultiMeshInstance3D?, ShaderMaterial?>(null, null);
			QuadMesh quadMesh = new QuadMesh
			{
				Size = Vector2.One
			};
			ShaderMaterial shaderMaterial = new ShaderMaterial
			{
				Shader = _beaconShader
			};
			shaderMaterial.SetShaderParameter("glow_mult", 2f);
			shaderMaterial.SetShaderParameter("angular_size", 0.0068f);
			shaderMaterial.SetShaderParameter("weather_fog", 0f);
			shaderMaterial.SetShaderParameter("edge_dir", 1f);
			shaderMaterial.SetShaderParameter("edge_period", EdgeChasePeriod);
			shaderMaterial.SetShaderParameter("edge_duty", EdgeChaseDuty);
			shaderMaterial.SetShaderParameter("edge_tail", EdgeChaseTail);
			shaderMaterial.SetShaderParameter("edge_idle", EdgeChaseIdle);
			shaderMaterial.SetShaderParameter("edge_peak", EdgeChasePeak);
			shaderMaterial.SetShaderParameter("app_period", ApproachFlashPeriod);
			shaderMaterial.SetShaderParameter("app_duty", ApproachFlashDuty);
			shaderMaterial.SetShaderParameter("app_tail", ApproachFlashTail);
			shaderMaterial.SetShaderParameter("app_idle", ApproachFlashIdle);
			shaderMaterial.SetShaderParameter("app_peak", ApproachFlashPeak);
			// The instance count is set before any per-instance data is written. Colours and
			// custom data are enabled here so they can be rewritten per frame.
			MultiMesh multiMesh = new MultiMesh
			{
				TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
				UseColors = true,
				UseCustomData = true,
				InstanceCount = instances.Count,
				Mesh = quadMesh
			};
			for (int i = 0; i < instances.Count; i++)
			{
				multiMesh.SetInstanceTransform(i, instances[i].Transform);
				multiMesh.SetInstanceColor(i, instances[i].Color);
				multiMesh.SetInstanceCustomData(i, instances[i].Custom);
			}
			MultiMeshInstance3D multiMeshInstance3D = new MultiMeshInstance3D
			{
				Name = name,
				Multimesh = multiMesh,
				MaterialOverride = shaderMaterial,
				ExtraCullMargin = 48f,
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
			};
			parent.AddChild(multiMeshInstance3D);
			return new System.ValueTuple<MultiMeshInstance3D?, ShaderMaterial?>(multiMeshInstance3D, shaderMaterial);
		}

		/// <summary>
		/// Adds a plain instanced batch of fixture meshes with no per-instance colour. Nothing is
		/// added when the mesh failed to load or there are no transforms.
		/// </summary>
		private static void CreateFixtureBatch(Node3D parent, string name, Godot.Mesh? mesh, List<Transform3D> transforms)
		{
			if (mesh == null || transforms.Count == 0)
				return;
			MultiMesh multiMesh = new MultiMesh
			{
				TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
				InstanceCount = transforms.Count,
				Mesh = mesh
			};
			for (int i = 0; i < transforms.Count; i++)
				multiMesh.SetInstanceTransform(i, transforms[i]);
			parent.AddChild(new MultiMeshInstance3D
			{
				Name = name,
				Multimesh = multiMesh,
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
			});
		}

		/// <summary>
		/// Builds one instanced lens batch, using a small sphere of `fallbackRadius` when the lens
		/// mesh is missing. The returned `ShaderMaterial` is null when the light shader is missing.
		/// In that case the lenses use an unshaded vertex-coloured material, and `UpdateAnimations`
		/// skips uniform updates for them.
		/// </summary>
		private System.ValueTuple<MultiMeshInstance3D?, ShaderMaterial?> CreateLensBatch(Node3D parent, string name, Godot.Mesh? lensMesh, float fallbackRadius, List<AirfieldField.LightInstance> instances, float flashPeriod, float flashDuty, float flashTail, float flashIdle, float flashPeak, float distExpand = 0.002f, float distMaxScale = 4.2f, float fresnelRings = 1f)
		{
			Godot.Mesh mesh = lensMesh ?? new SphereMesh
			{
				Radius = fallbackRadius,
				Height = fallbackRadius * 2f,
				RadialSegments = 10,
				Rings = 6
			};
			ShaderMaterial? shaderMaterial = null;
			Material material;
			if (_lightShader != null)
			{
				shaderMaterial = new ShaderMaterial
				{
					Shader = _lightShader
				};
				shaderMaterial.SetShaderParameter("glow_mult", 1.8f);
				shaderMaterial.SetShaderParameter("flash_period", flashPeriod);
				shaderMaterial.SetShaderParameter("flash_duty", flashDuty);
				shaderMaterial.SetShaderParameter("flash_tail", flashTail);
				shaderMaterial.SetShaderParameter("flash_idle", flashIdle);
				shaderMaterial.SetShaderParameter("flash_peak", flashPeak);
				shaderMaterial.SetShaderParameter("flash_dir", 1f);
				shaderMaterial.SetShaderParameter("dist_start", 35f);
				shaderMaterial.SetShaderParameter("dist_expand", distExpand);
				shaderMaterial.SetShaderParameter("dist_max_scale", distMaxScale);
				shaderMaterial.SetShaderParameter("fresnel_rings", fresnelRings);
				material = shaderMaterial;
			}
			else
			{
				StandardMaterial3D standardMaterial3D = new StandardMaterial3D();
				standardMaterial3D.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
				standardMaterial3D.VertexColorUseAsAlbedo = true;
				material = standardMaterial3D;
			}
			MultiMesh multiMesh = new MultiMesh
			{
				TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
				UseColors = true,
				UseCustomData = true,
				InstanceCount = instances.Count,
				Mesh = mesh
			};
			for (int i = 0; i < instances.Count; i++)
			{
				multiMesh.SetInstanceTransform(i, instances[i].Transform);
				multiMesh.SetInstanceColor(i, instances[i].Color);
				multiMesh.SetInstanceCustomData(i, instances[i].Custom);
			}
			MultiMeshInstance3D multiMeshInstance3D = new MultiMeshInstance3D
			{
				Name = name,
				Multimesh = multiMesh,
				MaterialOverride = material,
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
			};
			parent.AddChild(multiMeshInstance3D);
			return new System.ValueTuple<MultiMeshInstance3D?, ShaderMaterial?>(multiMeshInstance3D, shaderMaterial);
		}

		/// <summary>
		/// Maps time and phase to a brightness between `idle` and `peak`. It holds at `peak` during
		/// the first `duty` fraction of each period, then decays with rate `tail`. A period at or
		/// below 0.001 returns 1. Example for the edge chase at t = 1.0 and phase 0: cycle 0.556 is
		/// past the duty of 0.06, so the pulse is exp(-0.496 × 10) ≈ 0.007, giving about 0.834.
		/// </summary>
		public static float SequencePulse(float timeSeconds, float phase, float period, float duty, float tail, float idle, float peak)
		{
			if (period <= 0.001f)
				return 1f;
			float cycle = timeSeconds / period - phase;
			float frac = cycle - System.MathF.Floor(cycle);
			float pulse = ((frac < duty) ? 1f : System.MathF.Exp((0f - (frac - duty)) * tail));
			return idle + (peak - idle) * pulse;
		}

		/// <summary>
		/// Angle bands in degrees: below 2.5 gives 0 whites, below 2.83 gives 1, below 3.17 gives
		/// 2, below 3.5 gives 3, otherwise 4. An angle of 3.0° gives 2.
		/// </summary>
		public static int PapiWhiteCount(float glideAngleDegrees)
		{
			if (glideAngleDegrees < 2.5f)
				return 0;
			if (glideAngleDegrees < 2.83f)
				return 1;
			if (glideAngleDegrees < 3.17f)
				return 2;
			if (glideAngleDegrees < 3.5f)
				return 3;
			return 4;
		}

		/// <summary>
		/// Returns the sock yaw in runway-local space, wrapped to ±π, and its droop. The droop is
		/// the full calm value at zero wind and falls to 0 at `SockFullWind`. Example: speed 3.85
		/// gives t = 0.5, 0.5^0.7 ≈ 0.616, and droop ≈ 0.384 × 1.396 ≈ 0.537.
		/// </summary>
		public static System.ValueTuple<float, float> SockPose(float windAngle, float speed, float siteYaw)
		{
			// atan2(cos w, sin w) equals π/2 − w. A wind angle of 0 therefore becomes a yaw of π/2
			// before the site yaw is removed.
			float angle = System.MathF.Atan2(System.MathF.Cos(windAngle), System.MathF.Sin(windAngle));
			float t = System.Math.Clamp(speed / SockFullWind, 0f, 1f);
			float droop = SockCalmDroop * (1f - System.MathF.Pow(t, 0.7f));
			return new System.ValueTuple<float, float>(Mathf.Wrap(angle - siteYaw, (float)(-System.Math.PI), (float)System.Math.PI), droop);
		}

		/// <summary>
		/// Eases yaw toward target along the shorter way round the circle. It uses an exponential
		/// factor, so the result does not depend on frame rate. Example: speed 4 gives a rate of
		/// 1.8, and a 16 ms frame closes about 2.8 % of the gap.
		/// </summary>
		private static float SwingToward(float yaw, float target, float dt, float speed)
		{
			float gap = Mathf.Wrap(target - yaw, (float)(-System.Math.PI), (float)System.Math.PI);
			float rate = 0.4f + speed * 0.35f;
			return Mathf.Wrap(yaw + gap * (1f - System.MathF.Exp((0f - rate) * dt)), (float)(-System.Math.PI), (float)System.Math.PI);
		}


		/// <summary>
		/// Per-frame visuals for every active airfield. It sets glow and fog uniforms and the chase
		/// direction from the camera side, repaints threshold and PAPI beacons from the camera
		/// position, and, within `AnimateRadius`, spins the radar and poses the windsock. With no
		/// valid camera, the camera position is taken as the origin.
		/// </summary>
		private void UpdateAnimations(float dt)
		{
			Camera3D? camera3D = GetViewport()?.GetCamera3D();
			Godot.Vector3 cameraPos = ((camera3D != null && GodotObject.IsInstanceValid(camera3D)) ? camera3D.GlobalPosition : Godot.Vector3.Zero);
			WeatherManager? weather = WeatherManager.Instance;
			float gustScale = 1f + (weather?.LiveGust ?? 0f) * 0.4f;
			TimeManager? timeManager = TimeManager.Instance;
			// Hour of day mapped onto a sine: 0 at 06:00, 1 at noon, 0 at 18:00, -1 at midnight.
			// Without a `TimeManager`, noon is assumed.
			float sunTerm = System.MathF.Sin((float)(((((object?)timeManager != null) ? (timeManager.TotalInGameSeconds % 86400.0 / 3600.0) : 12.0) - 6.0) / 12.0 * System.Math.PI));
			// Example: at 06:00 darkness is 1 − 0.08/0.35 ≈ 0.77. It reaches 0 once the sine term
			// is at least 0.27.
			float darkness = System.Math.Clamp(1f - (sunTerm + 0.08f) / 0.35f, 0f, 1f);
			float murk;
			// Precipitation of 6 mm/h alone, or a fog density of 0.0125 alone, saturates murk at
			// 1.
			murk = ((weather != null) ? System.Math.Clamp(weather.AtPlayer.PrecipitationMmH / 6f + weather.AtPlayer.FogDensity * 80f, 0f, 1f) : 0f);
			// Murk counts for three quarters as much as darkness. At full glow level the lenses
			// get 2.4 and the approach lights 2.5.
			float glowLevel = System.MathF.Max(darkness, murk * 0.75f);
			float glow = 0.55f + glowLevel * 1.85f;
			float approachGlow = 0.85f + glowLevel * 1.65f;
			float animateRadiusSq = AnimateRadius * AnimateRadius;
			Color white = new Color(1f, 0.98f, 0.9f, 1f);
			Color red = new Color(1f, 0.14f, 0.08f, 1f);
			Color green = new Color(0.12f, 1f, 0.36f, 1f);
			Color thresholdRed = new Color(1f, 0.16f, 0.1f, 1f);
			float fog;
			fog = ((weather != null) ? System.MathF.Max(0f, weather.AtPlayer.FogDensity) : 0f);
			foreach (AirfieldField.BuiltAirfield built in _active.Values)
			{
				// Only the second value of `Site.ToLocal` is used. It is compared against
				// runway-local Z offsets below, so it stands for the camera's position along the
				// runway axis.
				var (_, sign) = built.Site.ToLocal((float)cameraPos.X, (float)cameraPos.Z);
				// A camera at or below zero on that axis gets direction 1, otherwise -1. Edge
				// lenses and beacons get the same value.
				float chaseDir = ((sign <= 0f) ? 1f : (-1f));
				if (built.EdgeMat != null)
				{
					built.EdgeMat.SetShaderParameter(Interned.Name("glow_mult"), glow);
					built.EdgeMat.SetShaderParameter(Interned.Name("weather_fog"), fog);
					built.EdgeMat.SetShaderParameter(Interned.Name("flash_dir"), chaseDir);
				}
				if (built.ThresholdMat != null)
				{
					built.ThresholdMat.SetShaderParameter(Interned.Name("glow_mult"), glow * 1.1f);
					built.ThresholdMat.SetShaderParameter(Interned.Name("weather_fog"), fog);
				}
				if (built.TaxiMat != null)
				{
					built.TaxiMat.SetShaderParameter(Interned.Name("glow_mult"), glow * 0.95f);
					built.TaxiMat.SetShaderParameter(Interned.Name("weather_fog"), fog);
				}
				if (built.PapiMat != null)
				{
					built.PapiMat.SetShaderParameter(Interned.Name("glow_mult"), glow * 1.2f);
					built.PapiMat.SetShaderParameter(Interned.Name("weather_fog"), fog);
				}
				if (built.ApproachMat != null)
				{
					built.ApproachMat.SetShaderParameter(Interned.Name("glow_mult"), approachGlow);
					built.ApproachMat.SetShaderParameter(Interned.Name("weather_fog"), fog);
				}
				if (built.BeaconMat != null)
				{
					built.BeaconMat.SetShaderParameter(Interned.Name("glow_mult"), glow * 1.25f);
					built.BeaconMat.SetShaderParameter(Interned.Name("weather_fog"), fog);
					built.BeaconMat.SetShaderParameter(Interned.Name("edge_dir"), chaseDir);
				}
				MultiMesh? beaconMesh = built.HighAltBeacons?.Multimesh;
				if (beaconMesh != null && built.BeaconThreshPerEnd > 0)
				{
					// The threshold beacons on the camera's end show green, and the far end shows
					// red.
					Color nearEnd = ((sign <= 0f) ? green : thresholdRed);
					Color farEnd = ((sign <= 0f) ? thresholdRed : green);
					for (int i = 0; i < built.BeaconThreshPerEnd; i++)
					{
						beaconMesh.SetInstanceColor(built.BeaconThreshLowStart + i, nearEnd);
						beaconMesh.SetInstanceColor(built.BeaconThreshHighStart + i, farEnd);
					}
				}
				MultiMesh? papiMesh = built.PapiLights?.Multimesh;
				// Runs only when the PAPI batch holds exactly the eight units built in
				// `BuildLighting`, four per end.
				if (papiMesh != null && papiMesh.InstanceCount == 8)
				{
					float height = System.MathF.Max(0f, (float)(cameraPos.Y - built.Site.Centre.Y));
					float halfLength = built.Site.HalfLength;
					// Horizontal distance from the camera to the low-end PAPI at z -(HalfLength −
					// 72), clamped to at least 20. Example: HalfLength 900, camera at -1800 and 50
					// above the centre gives a distance of 972 and an angle of about 2.94°, so 2
					// whites.
					float lowDistance = System.MathF.Max(20f, 0f - (sign + (halfLength - 72f)));
					int lowWhite = PapiWhiteCount(System.MathF.Atan2(height, lowDistance) * 57.295776f);
					float highDistance = System.MathF.Max(20f, sign - (halfLength - 72f));
					int highWhite = PapiWhiteCount(System.MathF.Atan2(height, highDistance) * 57.295776f);
					for (int j = 0; j < 4; j++)
					{
						// Units from the outer end turn white first: with a white count of 1 only
						// j = 3 is white. The same colours are written to the matching PAPI
						// beacons.
						int fromOuter = 3 - j;
						Color lowColor = ((3 - j < lowWhite) ? white : red);
						Color highColor = ((fromOuter < highWhite) ? white : red);
						papiMesh.SetInstanceColor(j, lowColor);
						papiMesh.SetInstanceColor(4 + j, highColor);
						if (beaconMesh != null)
						{
							beaconMesh.SetInstanceColor(built.BeaconPapiStart + j, lowColor);
							beaconMesh.SetInstanceColor(built.BeaconPapiStart + 4 + j, highColor);
						}
					}
				}
				float dx = (float)(cameraPos.X - built.Site.Centre.X);
				float dz = (float)(cameraPos.Z - built.Site.Centre.Z);
				if (!(dx * dx + dz * dz > animateRadiusSq))
				{
					if (built.RadarDish != null && GodotObject.IsInstanceValid(built.RadarDish))
						built.RadarDish.RotateY(dt * 0.9f);
					if (built.SockPivot != null && GodotObject.IsInstanceValid(built.SockPivot))
					{
						// Wind is sampled at the site centre at most every `WindSampleInterval` of
						// `_clock`. Starting from negative infinity forces a sample on the first
						// frame.
						if (weather != null && _clock - built.WindSampledAt >= WindSampleInterval)
						{
							WeatherSample weatherSample = weather.SampleAt(built.Site.Centre);
							built.WindAngle = weatherSample.WindAngle;
							built.WindSpeed = weatherSample.WindSpeed;
							built.WindSampledAt = _clock;
						}
						float speed = built.WindSpeed * gustScale;
						var (angle, droop) = SockPose(built.WindAngle, speed, built.Site.Yaw);
						// The first pose snaps straight to the target. After that the sock eases
						// toward the target with `SwingToward`.
						built.SockYaw = float.IsNaN(built.SockYaw) ? angle : SwingToward(built.SockYaw, angle, dt, speed);
						float lift = 1f - droop / SockCalmDroop;
						// Flutter grows with wind lift and gust. The site index offsets its phase,
						// so neighbouring socks do not move in step.
						float flutter = System.MathF.Sin(_clock * (3.5f + speed * 0.6f) + (float)built.Site.Index) * (0.02f + 0.06f * lift * (gustScale - 0.9f));
						built.SockPivot.Rotation = new Godot.Vector3((droop + flutter), (built.SockYaw + flutter * 0.8f), 0.0f);
					}
				}
			}
		}

		/// <summary>
		/// State kept per built airfield. It holds the root node, the nodes and materials that are
		/// updated each frame, and the beacon index ranges written by `BuildLighting`.
		/// </summary>
		private sealed class BuiltAirfield
		{
			public required AirfieldSite Site;
			public required Node3D Root;
			public Node3D? RadarDish;
			public Node3D? SockPivot;
			public float WindAngle;
			public float WindSpeed;
			public MultiMeshInstance3D? EdgeLights;
			public MultiMeshInstance3D? ThresholdLights;
			public MultiMeshInstance3D? TaxiLights;
			public MultiMeshInstance3D? PapiLights;
			public MultiMeshInstance3D? ApproachLights;
			public MultiMeshInstance3D? HighAltBeacons;
			public ShaderMaterial? EdgeMat;
			public ShaderMaterial? ThresholdMat;
			public ShaderMaterial? TaxiMat;
			public ShaderMaterial? PapiMat;
			public ShaderMaterial? ApproachMat;
			public ShaderMaterial? BeaconMat;
			/// <summary>
			/// Start offsets into the beacon instances. The PAPI range holds eight entries, and
			/// each threshold range holds `BeaconThreshPerEnd`.
			/// </summary>
			public int BeaconPapiStart;
			public int BeaconThreshLowStart;
			public int BeaconThreshHighStart;
			public int BeaconThreshPerEnd;
			/// <summary>
			/// NaN marks "not yet posed", so the first frame sets the yaw without easing.
			/// </summary>
			public float SockYaw = float.NaN;
			public double WindSampledAt = double.NegativeInfinity;
		}

		/// <summary>
		/// One light instance. `Custom` becomes the per-instance custom data, and for chasing
		/// lights its red channel carries the phase.
		/// </summary>
		private readonly record struct LightInstance(Transform3D Transform, Color Color, Color Custom);
	}
}
