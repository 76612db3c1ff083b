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
		public const string NodeName = "Airfields";

		public const float StreamInRadius = 2600f;
		public const float StreamOutRadius = 3000f;
		private const float AnimateRadius = 1400f;
		private const double StreamCheckInterval = 0.5;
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

		public static AirfieldField? Current { get; private set; }
		public required GameSession Session { get; init; }
		public int ActiveCount => _active.Count;

		/// <summary>
		/// Keys are material names with any suffix after the first '.' removed. Only listed names
		/// are retextured, with the named surface and tile scale.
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

		private readonly System.Collections.Generic.Dictionary<int, BuiltAirfield> _active = new System.Collections.Generic.Dictionary<int, BuiltAirfield>();
		private readonly System.Collections.Generic.List<Vector3> _foci = new System.Collections.Generic.List<Vector3>();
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
		private bool _assetsLoaded;
		private bool _headless;
		private double _streamIn;
		private float _clock;
		private const float DeckSlabDepth = 0.6f;

		private static Material? _deckMaterial;
		private static Material? _paintMaterial;
		private const float SkirtBevel = 1.2f;
		private const float SkirtY = -0.18f;

		/// <summary>
		/// Indexed by digit 0-9; the bit layout is the one DrawRunwayNumber reads.
		/// </summary>
		private static readonly int[] SevenSeg = new int[10] { 63, 6, 91, 79, 102, 109, 125, 7, 127, 111 };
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
		private const double WindSampleInterval = 0.5;

		public const float SockFullWind = 7.7f;
		public const float SockCalmDroop = 1.3962635f;

		public override void _EnterTree()
		{
			Current = this;
		}

		public override void _Ready()
		{
			Current = this;
			// Headless builds only colliders: no assets, meshes, lights or animation.
			_headless = DisplayServer.GetName() == "headless";
		}

		public override void _ExitTree()
		{
			// Another instance may already have replaced Current, so it is only cleared when it is
			// still this one.
			if (Current == this)
				Current = null;
			ClearAll();
		}

		public override void _Process(double delta)
		{
			WorldRuntime? runtime = Session.Runtime;
			// Leaving the running state unloads every airfield; they rebuild on return.
			if (runtime is null || Session.State != GameSession.SessionState.Running)
			{
				if (_active.Count > 0)
					ClearAll();
				return;
			}
			_clock += (float)delta;
			_streamIn -= delta;
			// _streamIn starts at 0, so the first running frame checks streaming at once.
			if (_streamIn <= 0.0)
			{
				_streamIn = StreamCheckInterval;
				UpdateStreaming(runtime.Field);
			}
			if (!_headless && _active.Count > 0)
				UpdateAnimations((float)delta);
		}

		private void ClearAll()
		{
			foreach (AirfieldField.BuiltAirfield value in _active.Values)
			{
				if (GodotObject.IsInstanceValid(value.Root))
					value.Root.QueueFree();
			}
			_active.Clear();
		}

		private void EnsureAssets()
		{
			if (_assetsLoaded || _headless)
				return;
			// The flag is set before loading so missing assets aren't retried each build. Null
			// results just skip the matching model or fall back to sphere lenses.
			_assetsLoaded = true;
			_hangarScene = LoadScene(HangarPath);
			_towerScene = LoadScene(TowerPath);
			_fuelScene = LoadScene(FuelDepotPath);
			_windsockScene = LoadScene(WindsockPath);
			_lightShader = (ResourceLoader.Exists(LightShaderPath) ? ResourceLoader.Load<Shader>(LightShaderPath) : null);
			_beaconShader = (ResourceLoader.Exists(BeaconShaderPath) ? ResourceLoader.Load<Shader>(BeaconShaderPath) : null);
			PackedScene? packedScene = LoadScene(LightsPath);
			if (packedScene != null)
			{
				// The light template is instantiated only to read its meshes, then freed without
				// ever entering the tree. The fields keep the mesh resources alive.
				Node node = packedScene.Instantiate();
				if (node != null)
				{
					_edgeFixtureMesh = ExtractMesh(node, "EdgeFixture");
					_edgeLensMesh = ExtractMesh(node, "EdgeLens");
					_taxiFixtureMesh = ExtractMesh(node, "TaxiFixture");
					_taxiLensMesh = ExtractMesh(node, "TaxiLens");
					_thresholdFixtureMesh = ExtractMesh(node, "ThresholdFixture");
					_thresholdLensMesh = ExtractMesh(node, "ThresholdLens");
					_papiFixtureMesh = ExtractMesh(node, "PapiFixture");
					_papiLensMesh = ExtractMesh(node, "PapiLens");
					_approachFixtureMesh = ExtractMesh(node, "ApproachFixture");
					_approachLensMesh = ExtractMesh(node, "ApproachLens");
					node.Free();
				}
			}
		}

		private static Godot.Mesh? ExtractMesh(Node root, string childName)
		{
			// owned: false is needed because nodes in a fresh instance may have no owner set.
			if (!(root.FindChild(childName, recursive: true, owned: false) is MeshInstance3D meshInstance3D))
				return null;
			return meshInstance3D.Mesh;
		}

		private static PackedScene? LoadScene(string path)
		{
			if (!ResourceLoader.Exists(path))
				return null;
			return ResourceLoader.Load<PackedScene>(path);
		}

		/// <summary>
		/// The authority also streams around every remote player's body. This gives their positions
		/// airfield colliders even where no local camera is.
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

		private void UpdateStreaming(TerrainField field)
		{
			System.Collections.Generic.IReadOnlyList<AirfieldSite> list = AirfieldSites.Of(field);
			if (list.Count == 0)
				return;
			GatherFoci();
			// Returning with no foci avoids evicting everything, since MinDistSq would report
			// float.MaxValue.
			if (_foci.Count == 0)
				return;
			// Different in and out radii give hysteresis: a site between 2600 and 3000 m neither
			// builds nor unloads, so it can't flicker.
			float num = StreamInRadius * StreamInRadius;
			float num2 = StreamOutRadius * StreamOutRadius;
			_evict.Clear();
			foreach (System.Collections.Generic.KeyValuePair<int, AirfieldField.BuiltAirfield> item in _active)
			{
				var (index, builtAirfield) = item;
				if (MinDistSq(builtAirfield.Site.Centre) > num2)
					_evict.Add(index);
			}
			// Keys are collected first because the dictionary can't be modified while it is
			// enumerated.
			for (int i = 0; i < _evict.Count; i++)
			{
				int key = _evict[i];
				if (_active.Remove(key, out var value) && GodotObject.IsInstanceValid(value.Root))
					value.Root.QueueFree();
			}
			for (int j = 0; j < list.Count; j++)
			{
				AirfieldSite airfieldSite = list[j];
				// At most one airfield is built per check, and only when the stream budget has
				// room. The measured build time in microseconds is charged back to the shared
				// budget.
				if (!_active.ContainsKey(airfieldSite.Index) && !(MinDistSq(airfieldSite.Centre) > num) && StreamBudget.Allowance(1500) > 0)
				{
					ulong ticksUsec = Godot.Time.GetTicksUsec();
					EnsureAssets();
					_active[airfieldSite.Index] = BuildAirfield(airfieldSite, field);
					StreamBudget.Spend(Godot.Time.GetTicksUsec() - ticksUsec);
					break;
				}
			}
		}

		/// <summary>
		/// Only horizontal X/Z distance counts, so height never affects streaming.
		/// </summary>
		private float MinDistSq(Vector3 target)
		{
			float num = float.MaxValue;
			for (int i = 0; i < _foci.Count; i++)
			{
				float num2 = (float)(_foci[i].X - target.X);
				float num3 = (float)(_foci[i].Z - target.Z);
				float num4 = num2 * num2 + num3 * num3;
				if (num4 < num)
					num = num4;
			}
			return num;
		}

		private BuiltAirfield BuildAirfield(AirfieldSite site, TerrainField field)
		{
			Node3D node3D = new Node3D
			{
				Name = "Airfield_" + site.Index,
				Position = site.Centre,
				Rotation = new Vector3(0.0f, site.Yaw, 0.0f)
			};
			AddChild(node3D);
			BuiltAirfield builtAirfield = new BuiltAirfield
			{
				Site = site,
				Root = node3D
			};
			float num = site.ApronSide * 70f;
			float num2 = -40f;
			// Both sides use the same mirror rule, so num3 and num6 are equal and the fuel depot
			// reuses num3.
			float num3 = ((site.ApronSide > 0f) ? ((float)(-System.Math.PI / 2.0)) : ((float)(System.Math.PI / 2.0)));
			float num4 = site.ApronSide * 54f;
			float num5 = -89f;
			float num6 = ((site.ApronSide > 0f) ? ((float)(-System.Math.PI / 2.0)) : ((float)(System.Math.PI / 2.0)));
			float num7 = site.ApronSide * 71f;
			float num8 = -16f;
			float num9 = 0f - site.ApronSide * (site.HalfWidth + 11f);
			float num10 = -40f;
			// Colliders get the same positions and hangar yaw as the models below, so move both
			// together. They are built before the headless return so servers still get collision.
			AddStructureColliders(node3D, num, num2, num3, num4, num5, num7, num8);
			AddDeckCollider(node3D, site);
			if (_headless)
				return builtAirfield;
			MeshInstance3D meshInstance3D = new MeshInstance3D
			{
				Name = "Pavement",
				Mesh = BuildPavementMesh(site),
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
			};
			node3D.AddChild(meshInstance3D);
			MeshInstance3D meshInstance3D2 = new MeshInstance3D
			{
				Name = "Markings",
				Mesh = BuildMarkingsMesh(site),
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
			};
			node3D.AddChild(meshInstance3D2);
			if (_hangarScene != null)
			{
				Node3D node3D2 = _hangarScene.Instantiate<Node3D>();
				node3D2.Name = "Hangar";
				node3D2.Position = new Vector3(num, 0.0f, num2);
				node3D2.Rotation = new Vector3(0.0f, num3, 0.0f);
				Texture(node3D2);
				node3D.AddChild(node3D2);
			}
			if (_towerScene != null)
			{
				Node3D node3D3 = _towerScene.Instantiate<Node3D>();
				node3D3.Name = "Tower";
				node3D3.Position = new Vector3(num4, 0.0f, num5);
				node3D3.Rotation = new Vector3(0.0f, num6, 0.0f);
				Texture(node3D3);
				node3D.AddChild(node3D3);
				builtAirfield.RadarDish = node3D3.FindChild("RadarDish", recursive: true, owned: false) as Node3D;
			}
			if (_fuelScene != null)
			{
				Node3D node3D4 = _fuelScene.Instantiate<Node3D>();
				node3D4.Name = "FuelDepot";
				node3D4.Position = new Vector3(num7, 0.0f, num8);
				node3D4.Rotation = new Vector3(0.0f, num3, 0.0f);
				Texture(node3D4);
				node3D.AddChild(node3D4);
			}
			if (_windsockScene != null)
			{
				Node3D node3D5 = _windsockScene.Instantiate<Node3D>();
				node3D5.Name = "Windsock";
				node3D5.Position = new Vector3(num9, 0.0f, num10);
				Texture(node3D5);
				node3D.AddChild(node3D5);
				builtAirfield.SockPivot = node3D5.FindChild("SockPivot", recursive: true, owned: false) as Node3D;
			}
			BuildLighting(site, field, node3D, builtAirfield);
			return builtAirfield;
		}

		private static void AddStructureColliders(Node3D root, float hangarX, float hangarZ, float hangarYaw, float towerX, float towerZ, float fuelX, float fuelZ)
		{
			// Layer 64 with mask 0: these bodies are found by others but look for nothing
			// themselves. The deck uses layer 1.
			StaticBody3D staticBody3D = new StaticBody3D
			{
				Name = "AirfieldColliders",
				CollisionLayer = 64u,
				CollisionMask = 0u
			};
			root.AddChild(staticBody3D);
			// Hangar boxes are given in hangar-local space, then rotated and offset. Example for
			// ApronSide 1 (yaw -π/2): local (8.5, 3, 0) lands at (70, 3, -31.5). The +Z face has
			// no box, so it stays open.
			Basis hBasis = new Basis(Vector3.Up, hangarYaw);
			Vector3 hOrigin = new Vector3(hangarX, 0.0f, hangarZ);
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
			AddHangarBox(new Vector3(-8.5f, 3.0f, 0.0f), new Vector3(0.7f, 6.0f, 21.0f));
			AddHangarBox(new Vector3(8.5f, 3.0f, 0.0f), new Vector3(0.7f, 6.0f, 21.0f));
			AddHangarBox(new Vector3(0.0f, 3.4f, -10.2f), new Vector3(17.6f, 6.8f, 0.7f));
			AddHangarBox(new Vector3(0.0f, 6.7f, 0.0f), new Vector3(16.0f, 0.6f, 21.0f));
			// The tower boxes are square in plan, so they need no yaw.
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
		/// Three slabs are built: runway, apron, and the connector between them. Each is 0.6 m deep
		/// centred at -0.25, so its top sits at 0.05, level with the painted pavement.
		/// </summary>
		internal static System.ValueTuple<Vector3, Vector3>[] DeckSlabs(AirfieldSite site)
		{
			float num = -0.25f;
			float num2 = site.ApronSide * 58f;
			float halfWidth = site.HalfWidth;
			float num3 = 31f;
			// The connector spans from the runway edge to x = 31, where the apron (58 ± 27)
			// begins. Example: HalfWidth 22.5 gives centre 26.75 and half-width 4.25. HalfWidth
			// must stay below 31 for a positive size.
			float num4 = site.ApronSide * ((halfWidth + num3) * 0.5f);
			float num5 = (num3 - halfWidth) * 0.5f;
			return new System.ValueTuple<Vector3, Vector3>[3]
			{
				new System.ValueTuple<Vector3, Vector3>(new Vector3(0.0f, num, 0.0f), new Vector3(site.HalfWidth * 2f, DeckSlabDepth, site.HalfLength * 2f)),
				new System.ValueTuple<Vector3, Vector3>(new Vector3(num2, num, -40.0f), new Vector3(54.0f, DeckSlabDepth, 76.0f)),
				new System.ValueTuple<Vector3, Vector3>(new Vector3(num4, num, -40.0f), new Vector3(num5 * 2f, DeckSlabDepth, 18.0f))
			};
		}
		private static void AddDeckCollider(Node3D root, AirfieldSite site)
		{
			StaticBody3D staticBody3D = new StaticBody3D
			{
				Name = "DeckCollider",
				CollisionLayer = 1u,
				CollisionMask = 0u
			};
			root.AddChild(staticBody3D);
			System.ValueTuple<Vector3, Vector3>[] array = DeckSlabs(site);
			for (int i = 0; i < array.Length; i++)
			{
				var (position, val) = array[i];
				staticBody3D.AddChild(new CollisionShape3D
				{
					Shape = new BoxShape3D
					{
						Size = val
					},
					Position = position
				});
			}
		}
		internal static ArrayMesh BuildPavementMesh(AirfieldSite site)
		{
			SurfaceTool surfaceTool = new SurfaceTool();
			surfaceTool.Begin(Mesh.PrimitiveType.Triangles);
			Color color = new Color(1f, 1f, 1f, 1f);
			Color color2 = new Color(0.82f, 0.82f, 0.84f, 1f);
			Color color3 = new Color(0.55f, 0.55f, 0.57f, 1f);
			float apronSide = site.ApronSide;
			float num = -40f;
			float num2 = 9f;
			float halfWidth = site.HalfWidth;
			float num3 = 31f;
			System.ValueTuple<float, float> value = new System.ValueTuple<float, float>(num - num2, num + num2);
			float num4 = 0f;
			float num5 = 0f;
			float hx = site.HalfWidth;
			float hz = site.HalfLength;
			float pavementY = PavementY;
			Color topColor = color;
			Color skirtColor = color2;
			// The runway skirt leaves a gap at z -49..-31 on the apron side. The apron's skirt
			// leaves the same gap on its runway-facing side, so the connector joins without a lip.
			System.ValueTuple<float, float>? num6 = (apronSide > 0f) ? value : null;
			System.ValueTuple<float, float>? num9 = (apronSide < 0f) ? value : null;
			AddPavedRect(surfaceTool, num4, num5, hx, hz, pavementY, topColor, skirtColor, num6, num9);
			float num10 = System.MathF.Max(60f, site.HalfLength - 115f);
			// Heights step up by layer: pavement 0.05, end patches 0.058, white paint 0.075,
			// yellow 0.085-0.095. This keeps coplanar quads from flickering.
			AddFlatQuad(surfaceTool, 0f, 0f - num10, 6.5f, 44f, 0.058f, color3);
			AddFlatQuad(surfaceTool, 0f, num10, 6.5f, 44f, 0.058f, color3);
			float cx = apronSide * 58f;
			float cz = -40f;
			float hx2 = 27f;
			float hz2 = 38f;
			float pavementY2 = PavementY;
			Color topColor2 = color;
			Color skirtColor2 = color2;
			System.ValueTuple<float, float>? num11 = (apronSide < 0f) ? value : null;
			System.ValueTuple<float, float>? num13 = (apronSide > 0f) ? value : null;
			AddPavedRect(surfaceTool, cx, cz, hx2, hz2, pavementY2, topColor2, skirtColor2, num11, num13);
			float x = apronSide * ((halfWidth + num3) * 0.5f);
			float num14 = (num3 - halfWidth) * 0.5f;
			AddFlatQuad(surfaceTool, x, num, num14, num2, PavementY, color);
			// The connector gets skirts only on its ±Z edges; its ends butt against the runway and
			// apron.
			AddSkirt(surfaceTool, new Vector3(x - num14, PavementY, num - num2), new Vector3(x + num14, PavementY, num - num2), new Vector3(0.0f, 0.0f, -1.0f), flareA: false, flareB: false, color, color2);
			AddSkirt(surfaceTool, new Vector3(x - num14, PavementY, num + num2), new Vector3(x + num14, PavementY, num + num2), new Vector3(0.0f, 0.0f, 1.0f), flareA: false, flareB: false, color, color2);
			surfaceTool.GenerateNormals();
			ArrayMesh arrayMesh = surfaceTool.Commit();
			arrayMesh.SurfaceSetMaterial(0, PavementMaterial(painted: false));
			return arrayMesh;
		}

		internal static ArrayMesh BuildMarkingsMesh(AirfieldSite site)
		{
			SurfaceTool surfaceTool = new SurfaceTool();
			surfaceTool.Begin(Mesh.PrimitiveType.Triangles);
			Color color = new Color(0.9f, 0.9f, 0.87f, 1f);
			Color color2 = new Color(0.92f, 0.74f, 0.16f, 1f);
			float halfLength = site.HalfLength;
			float halfWidth = site.HalfWidth;
			float num = -49f;
			float num2 = -31f;
			float num3 = site.ApronSide * (halfWidth - 0.85f);
			float num4 = 0f - (halfLength - 4f);
			float num5 = halfLength - 4f;
			AddFlatQuad(surfaceTool, 0f - num3, 0f, 0.28f, halfLength - 4f, MarkingY, color);
			// The apron-side edge line is split to leave the connector mouth (z -49..-31)
			// unpainted.
			AddFlatQuad(surfaceTool, num3, (num4 + num) * 0.5f, 0.28f, (num - num4) * 0.5f, MarkingY, color);
			AddFlatQuad(surfaceTool, num3, (num2 + num5) * 0.5f, 0.28f, (num5 - num2) * 0.5f, MarkingY, color);
			for (int i = -1; i <= 1; i += 2)
			{
				float num6 = (float)i * (halfLength - 16f);
				for (int j = 0; j < 3; j++)
				{
					float num7 = 2.6f + (float)j * 3.4f;
					AddFlatQuad(surfaceTool, num7, num6, 0.85f, 11f, MarkingY, color);
					AddFlatQuad(surfaceTool, 0f - num7, num6, 0.85f, 11f, MarkingY, color);
				}
				float z = (float)i * (halfLength - 92f);
				AddFlatQuad(surfaceTool, 6.2f, z, 2f, 13f, MarkingY, color);
				AddFlatQuad(surfaceTool, -6.2f, z, 2f, 13f, MarkingY, color);
			}
			site.RunwayNumbers();
			// Headings are rounded to tens and mapped to 1..36, with 0 shown as 36. The reciprocal
			// adds 18 within that range. Examples: 355° gives 36 then 18, and 90° gives 09 then
			// 27.
			int val = (int)System.MathF.Round(site.HeadingDegrees() / 10f) % 36;
			if (val <= 0)
				val = 36;
			int val2 = (val + 17) % 36 + 1;
			DrawRunwayNumber(surfaceTool, val.ToString("00"), 0f, 0f - (halfLength - 42f), flipZ: false, color);
			DrawRunwayNumber(surfaceTool, val2.ToString("00"), 0f, halfLength - 42f, flipZ: true, color);
			// Centre-line dashes are 17 m long every 30 m, stopping 62 m short of each end.
			for (float num8 = 0f - (halfLength - 62f); num8 <= halfLength - 62f; num8 += 30f)
				AddFlatQuad(surfaceTool, 0f, num8, 0.35f, 8.5f, MarkingY, color);
			float apronSide = site.ApronSide;
			float cx = apronSide * 58f;
			float num9 = -40f;
			float val3 = 0f;
			float val4 = apronSide * 68f;
			AddFlatQuad(surfaceTool, (val3 + val4) * 0.5f, num9, System.MathF.Abs(val4 - val3) * 0.5f, 0.25f, 0.085f, color2);
			float num10 = apronSide * (halfWidth + 6.5f);
			AddFlatQuad(surfaceTool, num10, num9, 0.25f, 7.8f, 0.095f, color2);
			AddFlatQuad(surfaceTool, num10 + apronSide * 0.85f, num9, 0.25f, 7.8f, 0.095f, color2);
			float num11 = apronSide * 52f;
			float num12 = num9 + 20f;
			AddFlatQuad(surfaceTool, num11, num9 + 10f, 0.25f, 10f, 0.085f, color2);
			AddFlatQuad(surfaceTool, apronSide * 65f, num9, 0.35f, 3.2f, 0.095f, color2);
			AddFlatQuad(surfaceTool, num11, num12, 3.2f, 0.35f, 0.095f, color2);
			AddFlatQuad(surfaceTool, cx, num9 - 38f + 1.2f, 25.8f, 0.2f, 0.085f, color2);
			AddFlatQuad(surfaceTool, cx, num9 + 38f - 1.2f, 25.8f, 0.2f, 0.085f, color2);
			surfaceTool.GenerateNormals();
			ArrayMesh arrayMesh = surfaceTool.Commit();
			arrayMesh.SurfaceSetMaterial(0, PavementMaterial(painted: true));
			return arrayMesh;
		}

		private static Material PavementMaterial(bool painted)
		{
			// Materials are cached statically per painted flag and shared by every airfield.
			// Whichever variant is built first stays for the session.
			Material? material = ((!painted) ? _deckMaterial : _paintMaterial);
			if (material != null)
				return material;
			Texture2D texture2D = SurfaceTextures.Load("Asphalt", "albedo");
			Texture2D texture2D2 = SurfaceTextures.Load("Asphalt", "normal");
			Material material2;
			// If either texture or the shader is missing, a vertex-colour material is used
			// instead. White albedo lets the marking colours through unchanged.
			if (texture2D == null || texture2D2 == null || !ResourceLoader.Exists(PavementShaderPath))
			{
				StandardMaterial3D standardMaterial3D = new StandardMaterial3D
				{
					VertexColorUseAsAlbedo = true,
					AlbedoColor = (painted ? Colors.White : new Color(0.165f, 0.172f, 0.182f, 1f)),
					Roughness = (painted ? 0.72f : 0.88f)
				};
				material2 = standardMaterial3D;
			}
			else
			{
				ShaderMaterial shaderMaterial = new ShaderMaterial
				{
					Shader = ResourceLoader.Load<Shader>(PavementShaderPath)
				};
				shaderMaterial.SetShaderParameter("asphalt", texture2D);
				shaderMaterial.SetShaderParameter("asphalt_normal", texture2D2);
				shaderMaterial.SetShaderParameter("tile", SurfaceTextures.Tile("Asphalt", 3f));
				shaderMaterial.SetShaderParameter("painted", painted);
				material2 = shaderMaterial;
			}
			if (painted)
				_paintMaterial = material2;
			else
				_deckMaterial = material2;
			return material2;
		}

		/// <summary>
		/// Only BaseMaterial3D surfaces with a mapped name get an override material. Returns how
		/// many surfaces were replaced.
		/// </summary>
		internal static int Texture(Node root)
		{
			int num = 0;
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
						num++;
					}
				}
			}
			return num;
		}

		private static Material? TexturedFor(BaseMaterial3D source)
		{
			string text = source.ResourceName;
			// Example: "OliveSteel.001" becomes "OliveSteel". A name starting with '.' is kept
			// whole.
			int num = text.IndexOf('.');
			if (num > 0)
				text = text.Substring(0, num);
			if (!SurfaceOf.TryGetValue(text, out var value))
				return null;
			return SurfaceTextures.Triplanar(source, value.Item1, value.Item2);
		}

		private static void AddPavedRect(SurfaceTool st, float cx, float cz, float hx, float hz, float y, Color topColor, Color skirtColor, System.ValueTuple<float, float>? gapPlusX = null, System.ValueTuple<float, float>? gapMinusX = null)
		{
			void bnd(float x, float outward, System.ValueTuple<float, float>? gap)
			{
				Vector3 outward2 = new Vector3(outward, 0.0f, 0.0f);
				if (!gap.HasValue)
				{
					AddSkirt(st, new Vector3(x, y, cz - hz), new Vector3(x, y, cz + hz), outward2, flareA: true, flareB: true, topColor, skirtColor);
					return;
				}
				var (num, num2) = gap.GetValueOrDefault();
				AddSkirt(st, new Vector3(x, y, cz - hz), new Vector3(x, y, num), outward2, flareA: true, flareB: false, topColor, skirtColor);
				AddSkirt(st, new Vector3(x, y, num2), new Vector3(x, y, cz + hz), outward2, flareA: false, flareB: true, topColor, skirtColor);
			}
			AddFlatQuad(st, cx, cz, hx, hz, y, topColor);
			AddSkirt(st, new Vector3(cx - hx, y, cz - hz), new Vector3(cx + hx, y, cz - hz), new Vector3(0.0f, 0.0f, -1.0f), flareA: true, flareB: true, topColor, skirtColor);
			AddSkirt(st, new Vector3(cx - hx, y, cz + hz), new Vector3(cx + hx, y, cz + hz), new Vector3(0.0f, 0.0f, 1.0f), flareA: true, flareB: true, topColor, skirtColor);
			bnd(cx + hx, 1f, gapPlusX);
			bnd(cx - hx, -1f, gapMinusX);
		}

		private static void AddSkirt(SurfaceTool st, Vector3 a, Vector3 b, Vector3 outward, bool flareA, bool flareB, Color topColor, Color botColor)
		{
			Vector3 vector = (b - a).Normalized();
			// The bevel runs 1.2 m outward and down to -0.18. Flared ends also extend 1.2 m along
			// the edge so neighbouring skirts meet at the corners. Unflared ends stop flush at a
			// gap.
			Vector3 vector2 = a + outward * SkirtBevel - ((!flareA) ? Vector3.Zero : (vector * SkirtBevel));
			Vector3 vector3 = b + outward * SkirtBevel + ((!flareB) ? Vector3.Zero : (vector * SkirtBevel));
			vector2.Y = SkirtY;
			vector3.Y = SkirtY;
			// For a +Z edge facing +X the cross product points up. Swapping the ends for the
			// opposite case keeps the same winding on every side, so all skirts face the same way
			// after GenerateNormals.
			if (vector.Cross(outward).Y < 0.0)
			{
				Vector3 vector4 = b;
				Vector3 vector5 = a;
				Vector3 vector6 = vector2;
				vector2 = vector3;
				vector3 = vector6;
				b = vector5;
				a = vector4;
			}
			AddSlopedStrip(st, a, b, vector3, vector2, topColor, botColor);
		}

		private static void AddFlatQuad(SurfaceTool st, float cx, float cz, float hx, float hz, float y, Color color)
		{
			Vector3 vector = new Vector3(cx - hx, y, cz - hz);
			Vector3 vector2 = new Vector3(cx + hx, y, cz - hz);
			Vector3 vector3 = new Vector3(cx + hx, y, cz + hz);
			Vector3 vector4 = new Vector3(cx - hx, y, cz + hz);
			// The vertex order fixes the winding and so the face direction; keep it when editing.
			st.SetColor(color);
			st.AddVertex(vector);
			st.AddVertex(vector2);
			st.AddVertex(vector3);
			st.AddVertex(vector);
			st.AddVertex(vector3);
			st.AddVertex(vector4);
		}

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
		/// Mask bits per digit: 1 top, 2 upper right, 4 lower right, 8 bottom, 16 lower left, 32
		/// upper left, 64 middle. flipZ mirrors the digits so the far end reads from the other
		/// direction.
		/// </summary>
		private static void DrawRunwayNumber(SurfaceTool st, string digits, float cx, float cz, bool flipZ, Color color)
		{
			float num = (flipZ ? (-1f) : 1f);
			for (int i = 0; i < 2 && i < digits.Length; i++)
			{
				int num2 = digits[i] - 48;
				// Non-digit characters are skipped; only the first two characters are drawn.
				if ((uint)num2 > 9u)
					continue;
				int num3 = SevenSeg[num2];
				float num4 = cx + (((i == 0) ? (-2.7f) : 2.7f) * num);
				if ((num3 & 1) != 0)
					AddFlatQuad(st, num4, cz + 3.2f * num, 1.65f, 0.42f, MarkingY, color);
				if ((num3 & 8) != 0)
					AddFlatQuad(st, num4, cz - 3.2f * num, 1.65f, 0.42f, MarkingY, color);
				if ((num3 & 0x40) != 0)
					AddFlatQuad(st, num4, cz, 1.65f, 0.42f, MarkingY, color);
				if ((num3 & 2) != 0)
					AddFlatQuad(st, num4 + 1.65f * num, cz + 1.6f * num, 0.42f, 1.6f, MarkingY, color);
				if ((num3 & 4) != 0)
					AddFlatQuad(st, num4 + 1.65f * num, cz - 1.6f * num, 0.42f, 1.6f, MarkingY, color);
				if ((num3 & 0x20) != 0)
					AddFlatQuad(st, num4 - 1.65f * num, cz + 1.6f * num, 0.42f, 1.6f, MarkingY, color);
				if ((num3 & 0x10) != 0)
					AddFlatQuad(st, num4 - 1.65f * num, cz - 1.6f * num, 0.42f, 1.6f, MarkingY, color);
			}
		}
		private void BuildLighting(AirfieldSite site, TerrainField field, Node3D root, BuiltAirfield built)
		{
			float halfLength = site.HalfLength;
			float halfWidth = site.HalfWidth;
			float apronSide = site.ApronSide;
			List<Transform3D> list = new List<Transform3D>();
			List<AirfieldField.LightInstance> list2 = new List<AirfieldField.LightInstance>();
			List<AirfieldField.LightInstance> beacons = new List<AirfieldField.LightInstance>();
			List<float> list3 = new List<float>();
			// Edge lights sit every 40 m starting 10 m in from each end. Example: HalfLength 600
			// gives 30 positions per side.
			for (float num = 0f - halfLength + 10f; num <= halfLength - 10f; num += 40f)
				list3.Add(num);
			Color color3 = new Color(1f, 0.95f, 0.84f, 1f);
			Color color4 = new Color(1f, 0.72f, 0.18f, 1f);
			float num8 = halfLength - 135f;
			int num10 = Math.Max(1, list3.Count);
			for (int k = 0; k < list3.Count; k++)
			{
				float num11 = list3[k];
				// k / count gives each pair a 0..1 position along the runway for the chase.
				float num13 = (float)k / (float)num10;
				// Lights within 135 m of either end are amber.
				Color color = ((System.MathF.Abs(num11) >= num8) ? color4 : color3);
				Color color2 = new Color(num13, 1f, 1f, 1f);
				float[] array = new float[2] { -1f, 1f };
				for (int l = 0; l < array.Length; l++)
				{
					float num14 = array[l] * (halfWidth + 1.4f);
					list.Add(new Transform3D(Basis.Identity, new Vector3(num14, 0.0f, num11)));
					list2.Add(new AirfieldField.LightInstance(new Transform3D(Basis.Identity, new Vector3(num14, 0.435f, num11)), color, color2));
					beacons.Add(new AirfieldField.LightInstance(new Transform3D(Basis.Identity, new Vector3(num14, 0.45f, num11)), color, new Color(num13, 1f, 1.15f, 1.05f)));
				}
			}
			CreateFixtureBatch(root, "RunwayEdgeFixtures", _edgeFixtureMesh, list);
			(built.EdgeLights, built.EdgeMat) = CreateLensBatch(root, "RunwayEdgeLights", _edgeLensMesh, 0.09f, list2, EdgeChasePeriod, EdgeChaseDuty, EdgeChaseTail, EdgeChaseIdle, EdgeChasePeak, 0.0035f, 3.2f, 1f);
			List<Transform3D> list4 = new List<Transform3D>();
			List<AirfieldField.LightInstance> list5 = new List<AirfieldField.LightInstance>();
			Color color5 = new Color(0.12f, 1f, 0.36f, 1f);
			Color color6 = new Color(1f, 0.16f, 0.1f, 1f);
			Color steadyCustom = new Color(0f, 0f, 1f, 1f);
			Basis basis = Basis.Identity;
			Basis basis2 = new Basis(Vector3.Up, System.MathF.PI);
			// This must equal the number of lights per end in the loop below (n = -3..3, so 7).
			// The per-frame recolour loop walks exactly this many indices from each start.
			built.BeaconThreshPerEnd = 7;
			for (int m = -1; m <= 1; m += 2)
			{
				if (m < 0)
					built.BeaconThreshLowStart = beacons.Count;
				else
					built.BeaconThreshHighStart = beacons.Count;
				float num16 = (float)m * (halfLength + 1.2f);
				Basis basis3 = ((m > 0) ? basis : basis2);
				Basis basis4 = ((m > 0) ? basis2 : basis);
				for (int n = -3; n <= 3; n++)
				{
					float num17 = (float)n * 4f;
					list4.Add(new Transform3D(Basis.Identity, new Vector3(num17, 0.0f, num16)));
					// Each threshold fixture carries two lenses 0.088 m either side of the bar,
					// turned half a turn apart by the bases. Green faces away from the runway and
					// red faces along it.
					list5.Add(new AirfieldField.LightInstance(new Transform3D(basis3, new Vector3(num17, 0.34f, num16 + (float)m * 0.088f)), color5, steadyCustom));
					list5.Add(new AirfieldField.LightInstance(new Transform3D(basis4, new Vector3(num17, 0.34f, num16 - (float)m * 0.088f)), color6, steadyCustom));
					beacons.Add(new AirfieldField.LightInstance(new Transform3D(Basis.Identity, new Vector3(num17, 0.4f, num16)), (m < 0) ? color5 : color6, new Color(0f, 0f, 1.3f, 1.1f)));
				}
			}
			CreateFixtureBatch(root, "ThresholdFixtures", _thresholdFixtureMesh, list4);
			(built.ThresholdLights, built.ThresholdMat) = CreateLensBatch(root, "ThresholdLights", _thresholdLensMesh, 0.08f, list5, 0f, 0.1f, 8f, 1f, 1f, 0.003f, 3f, 0.35f);
			List<Transform3D> list6 = new List<Transform3D>();
			List<AirfieldField.LightInstance> list7 = new List<AirfieldField.LightInstance>();
			Color taxiBlue = new Color(0.14f, 0.5f, 1f, 1f);
			void AddTaxi(float x, float z)
			{
				list6.Add(new Transform3D(Basis.Identity, new Vector3(x, 0.0f, z)));
				list7.Add(new AirfieldField.LightInstance(new Transform3D(Basis.Identity, new Vector3(x, 0.395f, z)), taxiBlue, steadyCustom));
				beacons.Add(new AirfieldField.LightInstance(new Transform3D(Basis.Identity, new Vector3(x, 0.42f, z)), taxiBlue, new Color(0f, 0f, 0.85f, 0.78f)));
			}
			float num20 = halfWidth + 2.5f;
			float num22 = 31f;
			float num24 = -40f;
			for (float num25 = num20; num25 <= num22; num25 += 6f)
			{
				AddTaxi(apronSide * num25, num24 - 10f);
				AddTaxi(apronSide * num25, num24 + 10f);
			}
			// This row runs along x = 30 at the apron side, from z -78 to -3 every 15 m.
			for (float z2 = num24 - 38f; z2 <= num24 + 38f; z2 += 15f)
				AddTaxi(apronSide * 30f, z2);
			CreateFixtureBatch(root, "TaxiwayFixtures", _taxiFixtureMesh, list6);
			(built.TaxiLights, built.TaxiMat) = CreateLensBatch(root, "TaxiwayLights", _taxiLensMesh, 0.07f, list7, 0f, 0.1f, 8f, 1f, 1f, 0.0025f, 2.6f, 1f);
			List<Transform3D> list8 = new List<Transform3D>(8);
			List<AirfieldField.LightInstance> list9 = new List<AirfieldField.LightInstance>(8);
			Color color8 = new Color(0f, 0f, 1.15f, 1f);
			Color color9 = new Color(1f, 0.98f, 0.9f, 1f);
			Color red = new Color(1f, 0.14f, 0.08f, 1f);
			// The beacon list is shared by every light group, so its order is load-bearing. The
			// recorded start indices are how UpdateAnimations finds the threshold and PAPI beacons
			// to recolour. Insert new beacons only after these groups or update the offsets.
			built.BeaconPapiStart = beacons.Count;
			for (int num26 = 0; num26 < 4; num26++)
			{
				Vector3 vector = new Vector3(halfWidth + 6f + (float)num26 * 2.8f, 0.0f, 0f - (halfLength - 72f));
				// Initial PAPI state is two red (inner, j = 0,1) and two white (outer), the
				// on-slope picture. UpdateAnimations overwrites it every frame.
				Color color10 = ((3 - num26 < 2) ? color9 : red);
				list8.Add(new Transform3D(basis2, vector));
				list9.Add(new AirfieldField.LightInstance(new Transform3D(basis2, vector + new Vector3(0.0f, 0.56f, -0.245f)), color10, color8));
				beacons.Add(new AirfieldField.LightInstance(new Transform3D(Basis.Identity, vector + new Vector3(0.0f, 0.6f, -0.25f)), color10, new Color(0f, 0f, 1.45f, 1.15f)));
			}
			for (int num27 = 0; num27 < 4; num27++)
			{
				Vector3 vector2 = new Vector3(0f - (halfWidth + 6f + (float)num27 * 2.8f), 0.0f, halfLength - 72f);
				Color color11 = ((3 - num27 < 2) ? color9 : red);
				list8.Add(new Transform3D(basis, vector2));
				list9.Add(new AirfieldField.LightInstance(new Transform3D(basis, vector2 + new Vector3(0.0f, 0.56f, 0.245f)), color11, color8));
				beacons.Add(new AirfieldField.LightInstance(new Transform3D(Basis.Identity, vector2 + new Vector3(0.0f, 0.6f, 0.25f)), color11, new Color(0f, 0f, 1.45f, 1.15f)));
			}
			CreateFixtureBatch(root, "PapiFixtures", _papiFixtureMesh, list8);
			(built.PapiLights, built.PapiMat) = CreateLensBatch(root, "PapiLights", _papiLensMesh, 0.12f, list9, 0f, 0.1f, 8f, 1f, 1f, 0.0025f, 2.5f, 0.2f);
			List<Transform3D> list10 = new List<Transform3D>();
			List<AirfieldField.LightInstance> list11 = new List<AirfieldField.LightInstance>();
			Color color12 = new Color(0.94f, 0.97f, 1f, 1f);
			Color center = new Color(1f, 0.94f, 0.84f, 1f);
			for (int num28 = -1; num28 <= 1; num28 += 2)
			{
				Basis basis3 = ((num28 > 0) ? basis : basis2);
				for (int num29 = 0; num29 < 6; num29++)
				{
					// Bars are 18 + (5 - i) * 14 m beyond the threshold, so i = 0 is farthest (88
					// m) and i = 5 nearest (18 m). The phase i / 7 makes the flash run from the
					// far bar toward the runway.
					float num31 = 18f + (float)(5 - num29) * 14f;
					float num33 = (float)num28 * (halfLength + num31);
					Vector3 vector3 = site.ToWorld(0f, num33, 0f);
					float num34 = field.Height((float)vector3.X, (float)vector3.Z);
					// The approach light is skipped where the terrain height is at or below 0.3.
					// It is also skipped where the terrain is more than 14 m off the site centre
					// height, so no mast floats or sinks. Surviving masts follow the terrain and
					// put the lens 1.3 m above it.
					if (!(num34 <= 0.3f))
					{
						float num35 = num34 - (float)site.Centre.Y;
						if (!(System.MathF.Abs(num35) > 14f))
						{
							float num36 = (float)num29 / 7f;
							Vector3 position = new Vector3(0.0f, num35 + 1.3f, num33 + (float)num28 * 0.13f);
							list10.Add(new Transform3D(basis3, new Vector3(0.0f, num35, num33)));
							list11.Add(new AirfieldField.LightInstance(new Transform3D(basis3, position), color12, new Color(num36, 1f, 1f, 1f)));
							beacons.Add(new AirfieldField.LightInstance(new Transform3D(Basis.Identity, position), color12, new Color(num36, 2f, 1.45f, 1.35f)));
							// Only the bar at 46 m (i = 3) gets side lights at ±4 m. Their custom
							// r is 0, so they get no sequence position.
							if (num29 == 3)
							{
								float[] array2 = new float[2] { -4f, 4f };
								for (int num37 = 0; num37 < array2.Length; num37++)
								{
									float num38 = array2[num37];
									Vector3 vector4 = site.ToWorld(num38, num33, 0f);
									float num39 = field.Height((float)vector4.X, (float)vector4.Z);
									if (!(num39 <= 0.3f))
									{
										float num40 = num39 - (float)site.Centre.Y;
										if (!(System.MathF.Abs(num40) > 14f))
										{
											Vector3 position2 = new Vector3(num38, num40 + 1.3f, num33 + (float)num28 * 0.13f);
											list10.Add(new Transform3D(basis3, new Vector3(num38, num40, num33)));
											list11.Add(new AirfieldField.LightInstance(new Transform3D(basis3, position2), center, new Color(0f, 0f, 0.85f, 1f)));
											beacons.Add(new AirfieldField.LightInstance(new Transform3D(Basis.Identity, position2), center, new Color(0f, 0f, 1.05f, 0.95f)));
										}
									}
								}
							}
						}
					}
				}
				// 6/7 continues the sequence after the nearest bar's 5/7, so the pair beside the
				// threshold flashes last.
				float num43 = 0.85714287f;
				float num45 = (float)num28 * (halfLength + 1.6f);
				Basis basis4 = basis3.Scaled(new Vector3(0.82f, 0.78f, 0.82f));
				float[] array3 = new float[2] { -1f, 1f };
				for (int num46 = 0; num46 < array3.Length; num46++)
				{
					float num47 = array3[num46] * (halfWidth + 4.8f);
					Vector3 position3 = new Vector3(num47, 1.014f, num45 + (float)num28 * 0.11f);
					list10.Add(new Transform3D(basis4, new Vector3(num47, 0.0f, num45)));
					list11.Add(new AirfieldField.LightInstance(new Transform3D(basis3, position3), color12, new Color(num43, 1f, 1.15f, 1f)));
					beacons.Add(new AirfieldField.LightInstance(new Transform3D(Basis.Identity, position3), color12, new Color(num43, 2f, 1.55f, 1.4f)));
				}
			}
			CreateFixtureBatch(root, "ApproachFixtures", _approachFixtureMesh, list10);
			(built.ApproachLights, built.ApproachMat) = CreateLensBatch(root, "ApproachLights", _approachLensMesh, 0.12f, list11, ApproachFlashPeriod, ApproachFlashDuty, ApproachFlashTail, ApproachFlashIdle, ApproachFlashPeak, 0.0035f, 3.4f, 0.3f);
			(built.HighAltBeacons, built.BeaconMat) = CreateBeaconBatch(root, "RunwayBeacons", beacons);
		}

		private System.ValueTuple<MultiMeshInstance3D?, ShaderMaterial?> CreateBeaconBatch(Node3D parent, string name, List<AirfieldField.LightInstance> instances)
		{
			// With no beacon shader or no beacons, both returns are null. The per-frame beacon
			// recolouring then skips itself.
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
			// Without the light shader the material comes back null, so per-frame glow and fog
			// updates skip this batch.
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

		public static float SequencePulse(float timeSeconds, float phase, float period, float duty, float tail, float idle, float peak)
		{
			// A non-positive or tiny period means steady: 1 is returned whatever idle and peak
			// are.
			if (period <= 0.001f)
				return 1f;
			// The phase shifts each light within the period. The fractional part is the position
			// in the cycle, held at 1 for the duty fraction and then decaying exponentially.
			// Example with edge-chase values: time 0.9 s, phase 0 gives fraction 0.5. Then
			// exp(-0.44 * 10) ≈ 0.012, giving 0.82 + 1.93 * 0.012 ≈ 0.84.
			float num = timeSeconds / period - phase;
			float num2 = num - System.MathF.Floor(num);
			float num3 = ((num2 < duty) ? 1f : System.MathF.Exp((0f - (num2 - duty)) * tail));
			return idle + (peak - idle) * num3;
		}

		public static int PapiWhiteCount(float glideAngleDegrees)
		{
			// Bands are about a third of a degree wide around 3°. Example: 2.6° gives 1, 3.0°
			// gives 2, 3.6° gives 4.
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

		public static System.ValueTuple<float, float> SockPose(float windAngle, float speed, float siteYaw)
		{
			// atan2(cos a, sin a) equals π/2 - a wrapped. The result is taken relative to the site
			// yaw because the sock pivot lives under the rotated airfield root.
			float angle = System.MathF.Atan2(System.MathF.Cos(windAngle), System.MathF.Sin(windAngle));
			float t = System.Math.Clamp(speed / SockFullWind, 0f, 1f);
			// 1.3962635 rad is 80°. Speed 0 droops fully, 7.7 or more hangs level. Example: speed
			// 3.85 gives t = 0.5, 0.5^0.7 ≈ 0.616, droop ≈ 0.54 rad.
			float value = SockCalmDroop * (1f - System.MathF.Pow(t, 0.7f));
			return new System.ValueTuple<float, float>(Mathf.Wrap(angle - siteYaw, (float)(-System.Math.PI), (float)System.Math.PI), value);
		}

		private static float SwingToward(float yaw, float target, float dt, float speed)
		{
			// Wrapping the difference makes the sock turn the short way across ±π. The rate 0.4 +
			// 0.35 * speed per second is frame-rate independent. Example: speed 4 at 60 fps moves
			// about 3% of the gap per frame.
			float num = Mathf.Wrap(target - yaw, (float)(-System.Math.PI), (float)System.Math.PI);
			float num2 = 0.4f + speed * 0.35f;
			return Mathf.Wrap(yaw + num * (1f - System.MathF.Exp((0f - num2) * dt)), (float)(-System.Math.PI), (float)System.Math.PI);
		}


		private void UpdateAnimations(float dt)
		{
			Camera3D? camera3D = GetViewport()?.GetCamera3D();
			// Without a camera the origin stands in as the viewing position.
			Godot.Vector3 cameraPos = ((camera3D != null && GodotObject.IsInstanceValid(camera3D)) ? camera3D.GlobalPosition : Godot.Vector3.Zero);
			WeatherManager? weather = WeatherManager.Instance;
			float num = 1f + (weather?.LiveGust ?? 0f) * 0.4f;
			TimeManager? instance = TimeManager.Instance;
			// Hour of day mapped so 06:00 and 18:00 give 0, noon 1 and midnight -1. Without a
			// TimeManager it behaves as noon.
			float num2 = System.MathF.Sin((float)(((((object?)instance != null) ? (instance.TotalInGameSeconds % 86400.0 / 3600.0) : 12.0) - 6.0) / 12.0 * System.Math.PI));
			// Darkness is 1 once the sun term is at or below -0.08 and 0 at or above 0.27.
			float item2 = System.Math.Clamp(1f - (num2 + 0.08f) / 0.35f, 0f, 1f);
			float num3;
			num3 = ((weather != null) ? System.Math.Clamp(weather.AtPlayer.PrecipitationMmH / 6f + weather.AtPlayer.FogDensity * 80f, 0f, 1f) : 0f);
			// Rain and fog can raise glow to at most three quarters of the night level.
			float num4 = System.MathF.Max(item2, num3 * 0.75f);
			// Glow ranges from 0.55 in daylight to 2.4 at night; approach lights range from 0.85
			// to 2.5.
			float num5 = 0.55f + num4 * 1.85f;
			float num6 = 0.85f + num4 * 1.65f;
			float num7 = AnimateRadius * AnimateRadius;
			Color white = new Color(1f, 0.98f, 0.9f, 1f);
			Color red = new Color(1f, 0.14f, 0.08f, 1f);
			Color item3 = new Color(0.12f, 1f, 0.36f, 1f);
			Color item4 = new Color(1f, 0.16f, 0.1f, 1f);
			float item5;
			item5 = ((weather != null) ? System.MathF.Max(0f, weather.AtPlayer.FogDensity) : 0f);
			foreach (AirfieldField.BuiltAirfield value2 in _active.Values)
			{
				// The second component of ToLocal is used as the camera's along-runway coordinate,
				// where the low end is at negative Z. Its sign flips the chase direction and
				// decides which threshold end shows green.
				var (_, sign) = value2.Site.ToLocal((float)cameraPos.X, (float)cameraPos.Z);
				float item7 = ((sign <= 0f) ? 1f : (-1f));
				if (value2.EdgeMat != null)
				{
					value2.EdgeMat.SetShaderParameter(Interned.Name("glow_mult"), num5);
					value2.EdgeMat.SetShaderParameter(Interned.Name("weather_fog"), item5);
					value2.EdgeMat.SetShaderParameter(Interned.Name("flash_dir"), item7);
				}
				if (value2.ThresholdMat != null)
				{
					value2.ThresholdMat.SetShaderParameter(Interned.Name("glow_mult"), num5 * 1.1f);
					value2.ThresholdMat.SetShaderParameter(Interned.Name("weather_fog"), item5);
				}
				if (value2.TaxiMat != null)
				{
					value2.TaxiMat.SetShaderParameter(Interned.Name("glow_mult"), num5 * 0.95f);
					value2.TaxiMat.SetShaderParameter(Interned.Name("weather_fog"), item5);
				}
				if (value2.PapiMat != null)
				{
					value2.PapiMat.SetShaderParameter(Interned.Name("glow_mult"), num5 * 1.2f);
					value2.PapiMat.SetShaderParameter(Interned.Name("weather_fog"), item5);
				}
				if (value2.ApproachMat != null)
				{
					value2.ApproachMat.SetShaderParameter(Interned.Name("glow_mult"), num6);
					value2.ApproachMat.SetShaderParameter(Interned.Name("weather_fog"), item5);
				}
				if (value2.BeaconMat != null)
				{
					value2.BeaconMat.SetShaderParameter(Interned.Name("glow_mult"), num5 * 1.25f);
					value2.BeaconMat.SetShaderParameter(Interned.Name("weather_fog"), item5);
					value2.BeaconMat.SetShaderParameter(Interned.Name("edge_dir"), item7);
				}
				MultiMesh? multimesh = value2.HighAltBeacons?.Multimesh;
				if (multimesh != null && value2.BeaconThreshPerEnd > 0)
				{
					// The end on the camera's side turns green and the far end red. Colours are
					// written by index from the start offsets recorded while the beacon list was
					// filled.
					Color color = ((sign <= 0f) ? item3 : item4);
					Color color2 = ((sign <= 0f) ? item4 : item3);
					for (int i = 0; i < value2.BeaconThreshPerEnd; i++)
					{
						multimesh.SetInstanceColor(value2.BeaconThreshLowStart + i, color);
						multimesh.SetInstanceColor(value2.BeaconThreshHighStart + i, color2);
					}
				}
				MultiMesh? multimesh2 = value2.PapiLights?.Multimesh;
				// The count check guards the fixed 0..7 indexing below. It only passes when both
				// four-unit rows were built.
				if (multimesh2 != null && multimesh2.InstanceCount == 8)
				{
					float num8 = System.MathF.Max(0f, (float)(cameraPos.Y - value2.Site.Centre.Y));
					float halfLength = value2.Site.HalfLength;
					float lowDistance = System.MathF.Max(20f, 0f - (sign + (halfLength - 72f)));
					// The glide angle comes from height above the site centre over the
					// along-runway distance to the PAPI row at ∓(HalfLength - 72). The distance is
					// clamped to 20 m so the angle stays finite at or past the bar. Example:
					// HalfLength 600, camera 1000 m short of the low row and 52.4 m up gives
					// atan(52.4 / 1000) ≈ 3.0°, which shows two white.
					int num9 = PapiWhiteCount(System.MathF.Atan2(num8, lowDistance) * 57.295776f);
					float highDistance = System.MathF.Max(20f, sign - (halfLength - 72f));
					int num10 = PapiWhiteCount(System.MathF.Atan2(num8, highDistance) * 57.295776f);
					for (int j = 0; j < 4; j++)
					{
						int num11 = 3 - j;
						// Units are white from the outermost inward: unit j is white when 3 - j <
						// whiteCount. One white lights only j = 3, three white light j = 1..3.
						// Indices 0-3 are the low-end row and 4-7 the high-end row, as
						// BuildLighting added them.
						Color color3 = ((3 - j < num9) ? white : red);
						Color color4 = ((num11 < num10) ? white : red);
						multimesh2.SetInstanceColor(j, color3);
						multimesh2.SetInstanceColor(4 + j, color4);
						if (multimesh != null)
						{
							multimesh.SetInstanceColor(value2.BeaconPapiStart + j, color3);
							multimesh.SetInstanceColor(value2.BeaconPapiStart + 4 + j, color4);
						}
					}
				}
				float num12 = (float)(cameraPos.X - value2.Site.Centre.X);
				float num13 = (float)(cameraPos.Z - value2.Site.Centre.Z);
				// Only the radar and windsock are limited to AnimateRadius. Light materials and
				// colours above are updated for every active airfield.
				if (!(num12 * num12 + num13 * num13 > num7))
				{
					if (value2.RadarDish != null && GodotObject.IsInstanceValid(value2.RadarDish))
						value2.RadarDish.RotateY(dt * 0.9f);
					if (value2.SockPivot != null && GodotObject.IsInstanceValid(value2.SockPivot))
					{
						// Wind is sampled per airfield at most every 0.5 s of running time.
						// WindSampledAt starts at negative infinity so the first animated frame
						// samples at once.
						if (weather != null && _clock - value2.WindSampledAt >= WindSampleInterval)
						{
							WeatherSample weatherSample = weather.SampleAt(value2.Site.Centre);
							value2.WindAngle = weatherSample.WindAngle;
							value2.WindSpeed = weatherSample.WindSpeed;
							value2.WindSampledAt = _clock;
						}
						float num14 = value2.WindSpeed * num;
						var (angle, num15) = SockPose(value2.WindAngle, num14, value2.Site.Yaw);
						// SockYaw starts as NaN so the first pose snaps instead of swinging in
						// from zero.
						value2.SockYaw = float.IsNaN(value2.SockYaw) ? angle : SwingToward(value2.SockYaw, angle, dt, num14);
						float num16 = 1f - num15 / SockCalmDroop;
						// Adding the site index offsets the flutter phase so neighbouring
						// airfields don't move in step. The amplitude grows with how far the sock
						// is lifted and with gust.
						float num17 = System.MathF.Sin(_clock * (3.5f + num14 * 0.6f) + (float)value2.Site.Index) * (0.02f + 0.06f * num16 * (num - 0.9f));
						value2.SockPivot.Rotation = new Godot.Vector3((num15 + num17), (value2.SockYaw + num17 * 0.8f), 0.0f);
					}
				}
			}
		}

		/// <summary>
		/// Holds what the per-frame update needs: node handles, materials to retune, beacon index
		/// offsets and windsock state.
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
			public int BeaconPapiStart;
			public int BeaconThreshLowStart;
			public int BeaconThreshHighStart;
			public int BeaconThreshPerEnd;
			public float SockYaw = float.NaN;
			public double WindSampledAt = double.NegativeInfinity;
		}

		/// <summary>
		/// Custom is written as per-instance custom data for the shaders. r carries the light's
		/// sequence position where one is set.
		/// </summary>
		private readonly record struct LightInstance(Transform3D Transform, Color Color, Color Custom);
	}
}
