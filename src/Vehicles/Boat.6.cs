using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.World;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// A displacement boat: the LOM-8 troop boat, the cabin cruiser, and everything along those lines.
/// </summary>
public sealed partial class Boat : Vehicle
{
	public const int FlagEngineOn = 1;
	public const int FlagRunningLights = 2;
	public const int FlagSearchLight = 4;
	public const int FlagBoost = 8;
	public const int FlagStarting = 16;
	public const int FlagVentilating = 32;
	public const int FlagAnchored = 64;
	const int SteerShift = 8;
	const int LeverShift = 16;

	/// <summary>One trace line every this many seconds. 0 switches it off.</summary>
	static readonly float TraceEvery = TraceInterval();
	static readonly bool Trace = TraceEvery > 0f;

	static float TraceInterval()
	{
		foreach (string arg in OS.GetCmdlineUserArgs())
		{
			// The bare flag traces every 0.5 s. With "=seconds" the value after the 13-character
			// prefix is read, with a floor of 20 ms.
			if (arg == "--boat-trace") return 0.5f;
			if (arg.StartsWith("--boat-trace=", StringComparison.Ordinal))
				return Mathf.Max(arg[13..].ToFloat(), 0.02f);
		}

		return 0f;
	}

	public BoatProfile Profile { get; private set; } = BoatProfile.Lom8;

	BoatHull? _hull;

	/// <summary>Depth of each hull vertex under the surface; -1 where it is clear of the water.</summary>
	float[] _depths = [];

	/// <summary>The vertices on the sheer line: the deck edge, which a bow wave must top.</summary>
	int[] _gunwale = [];

	/// <summary>Sample points spread over the footprint at keel height, for the spatial queries.</summary>
	const int GridAcross = 3;
	const int GridAlong = 8;
	Vector3[] _grid = [];
	float[] _gridSurface = [];
	bool[] _gridWet = [];
	(int a, int b, int c, int d, float fa, float fb)[] _vertexGrid = [];

	/// <summary>Draft at rest with the model's real weight aboard, and the wetted area it gives.</summary>
	float _draft;
	float _restWetted;
	BoatHull.Coefficients _water;
	BoatHull.Load _load;

	/// <summary>Extra drag from the displacement hump, as a newton figure, for <c>--boat-trace</c>.</summary>
	float _humpForce;

	public override float ExitReach(Seat seat) =>
		Mathf.Max(base.ExitReach(seat), Profile.ImpactSize.X * 0.5f + 0.6f - Mathf.Abs(seat.Local.Origin.X));

	/// <summary>The lever, -1..1, and where the helm is pushing it.</summary>
	float _lever;
	float _leverTarget;
	float _steerInput;
	float _motorYaw;
	bool _boost;
	bool _engineOn;
	float _startTimer;
	float _rpm;
	LightMode _lights;

	public float ForwardSpeed { get; private set; }

	/// <summary>The lever, -1..1, also for boats simulated elsewhere.</summary>
	public float Lever => IsSimulating ? _lever : (((StateFlags >> 16) & 255) - 128) / 127f;
	/// <summary>
	/// Decodes the steer byte packed at SteerShift. A simulating boat divides by the
	/// full-speed-range steer angle, the same divisor SteerFractionLocal uses when packing.
	/// </summary>
	public float SteerFraction => IsSimulating ? _motorYaw / Mathf.DegToRad(Profile.MaxSteerDegrees) : (((StateFlags >> 8) & 255) - 128) / 127f;
	public float EngineRpm => Rpm * Profile.MaxRpm;

	/// <summary>The lamps lit.</summary>
	public LightMode Lights => (StateFlags & FlagSearchLight) != 0 ? LightMode.Search
		: (StateFlags & FlagRunningLights) != 0 ? LightMode.Running : LightMode.Off;

	/// <summary>The propellers are drawing air.</summary>
	public bool Ventilating => (StateFlags & FlagVentilating) != 0;
	public bool Starting => (StateFlags & FlagStarting) != 0;

	/// <summary>Laid to a rode over the bow. Stays put until the helm takes it up again.</summary>
	public bool Anchored => IsSimulating ? _anchored : Record.Anchored;

	/// <summary>Metres of water under the keel, from the world's ground height. <see cref="float.PositiveInfinity"/>
	/// out of the water or off the map.</summary>
	public float DepthUnderKeel { get; private set; } = float.PositiveInfinity;

	float _depthIn;

	/// <summary>Hull-local waterline: centre X,Z and half-extents X,Z, for the bow wave.</summary>
	Vector2 _waterlineCentre;
	Vector2 _waterlineHalf = new(3.5f, 1f);
	const string WaterCapShader = """
		shader_type spatial;
		render_mode unshaded, cull_disabled, depth_draw_always, shadows_disabled, fog_disabled;
		void fragment() {
			ALBEDO = vec3(0.0);
			ALPHA = 0.0;
		}

		""";
	static Shader? _waterCapShader;

	public Node3D? SteeringWheelNode => _wheel;
	public float Immersion => _immersion;
	public float Thrust => _thrust;

	protected override IReadOnlyList<SeatSpec> SeatLayout =>
		Record.SpecId == "gadda16" ? Gadda16Layout : Lom8Layout;

	static readonly SeatSpec[] Lom8Layout =
	[
		new("Seat_Helm", "Coxswain", Helm: true, Passenger: false, FiresWeapon: true, UsesRadio: false),
		new("Seat_Mate", "Mate", Helm: false, Passenger: false, FiresWeapon: true, UsesRadio: false),
		new("Seat_TroopL1", "Troop bench", Helm: false, Passenger: true, FiresWeapon: false, UsesRadio: false),
		new("Seat_TroopR1", "Troop bench", Helm: false, Passenger: true, FiresWeapon: false, UsesRadio: false),
		new("Seat_TroopL2", "Troop bench", Helm: false, Passenger: true, FiresWeapon: false, UsesRadio: false),
		new("Seat_TroopR2", "Troop bench", Helm: false, Passenger: true, FiresWeapon: false, UsesRadio: false),
		new("Seat_TroopL3", "Troop bench", Helm: false, Passenger: true, FiresWeapon: false, UsesRadio: false),
		new("Seat_TroopR3", "Troop bench", Helm: false, Passenger: true, FiresWeapon: false, UsesRadio: false),
	];

	/// <summary>The cabin boat: helm and commander on the radio, two hatches with weapons, a troop cabin.</summary>
	static readonly SeatSpec[] Gadda16Layout =
	[
		new("Seat_Helm", "Coxswain", Helm: true, Passenger: false, FiresWeapon: false, UsesRadio: true),
		new("Seat_Commander", "Commander", Helm: false, Passenger: false, FiresWeapon: false, UsesRadio: true),
		new("Seat_HatchF", "Forward hatch", Helm: false, Passenger: true, FiresWeapon: true, UsesRadio: false),
		new("Seat_HatchA", "Aft hatch", Helm: false, Passenger: true, FiresWeapon: true, UsesRadio: false),
		new("Seat_TroopL1", "Troop cabin", Helm: false, Passenger: false, FiresWeapon: false, UsesRadio: true),
		new("Seat_TroopR1", "Troop cabin", Helm: false, Passenger: false, FiresWeapon: false, UsesRadio: true),
		new("Seat_TroopL2", "Troop cabin", Helm: false, Passenger: false, FiresWeapon: false, UsesRadio: true),
		new("Seat_TroopR2", "Troop cabin", Helm: false, Passenger: false, FiresWeapon: false, UsesRadio: true),
		new("Seat_TroopL3", "Troop cabin", Helm: false, Passenger: false, FiresWeapon: false, UsesRadio: true),
		new("Seat_TroopR3", "Troop cabin", Helm: false, Passenger: false, FiresWeapon: false, UsesRadio: true),
		new("Seat_TroopL4", "Troop cabin", Helm: false, Passenger: false, FiresWeapon: false, UsesRadio: true),
		new("Seat_TroopR4", "Troop cabin", Helm: false, Passenger: false, FiresWeapon: false, UsesRadio: true),
		new("Seat_TroopL5", "Troop cabin", Helm: false, Passenger: false, FiresWeapon: false, UsesRadio: true),
		new("Seat_TroopR5", "Troop cabin", Helm: false, Passenger: false, FiresWeapon: false, UsesRadio: true),
		new("Seat_TroopL6", "Troop cabin", Helm: false, Passenger: false, FiresWeapon: false, UsesRadio: true),
		new("Seat_TroopR6", "Troop cabin", Helm: false, Passenger: false, FiresWeapon: false, UsesRadio: true),
	];

	// --- Wiring ------------------------------------------------------------------------------

	/// <summary>Which lamps are lit.</summary>
	public enum LightMode { Off, Running, Search }

	sealed class Motor
	{
		public required string Name;
		public Node3D? Node;
		public Vector3 Pivot;
		public Basis Rest = Basis.Identity;
		public Node3D? Prop;
		public Basis PropRest = Basis.Identity;
		public Vector3 PropOffset;
		public float Spin;
		public GroundDust? Splash;
		/// <summary>Fraction of the propeller in the water, refreshed at the start of each tick.</summary>
		public float Wet = 1f;
	}

	readonly Motor[] _motors =
	[
		new Motor { Name = "L" },
		new Motor { Name = "R" },
	];

	Basis _wheelRest = Basis.Identity;
	Basis _leverRest = Basis.Identity;
	StandardMaterial3D[] _navMaterials = [];
	StandardMaterial3D[] _mastMaterials = [];
	StandardMaterial3D[] _searchMaterials = [];
	float _tilt = 1f; // 1 up; eased back down while they run
	Vector3 _stemHead = new(0, 1.4f, -4.4f);

	// --- The laid anchor --------------------------------------------------------------------------
	//
	// The anchor lies on the seabed ahead of the bow. Past the swing radius the rode pulls the
	// stem head back toward it; past the holding limit the anchor drags. Simulating boats only.

	/// <summary>The rode reaches no further.</summary>
	const float AnchorMaxDepth = 25f;
	/// <summary>Faster than this the anchor is not let go.</summary>
	const float AnchorDropSpeed = 2f;
	/// <summary>Pull per metre past the swing radius, per kg of hull.</summary>
	const float AnchorStiffness = 1.5f;
	/// <summary>Pull per m/s of outward drift, per kg of hull.</summary>
	const float AnchorDamping = 1.5f;
	/// <summary>The most the anchor holds, as a fraction of the boat's weight; past it she drags.</summary>
	const float AnchorHold = 0.45f;

	bool _anchored;

	/// <summary>Whether the last control change left this machine simulating her.</summary>
	bool _wasSimulating;
	Vector3 _anchorAt;
	MeshInstance3D? _rode;

	// --- Wheel and throttle ----------------------------------------------------------------------

	public override bool EngineOn => IsSimulating ? _engineOn : (StateFlags & FlagEngineOn) != 0;

	/// <summary>The chase camera follows the local helm.</summary>
	public override bool CameraChases => IsLocallyPiloted;
	public override bool ChaseAllowsOrbit => true;
	public override float CameraDistance => Profile.CameraDistance;
	public override float CameraHeight => Profile.CameraHeight;
	/// <summary>Forward lever and reverse lever.</summary>
	public override float ThrottleMeter => Mathf.Max(Lever, 0f);
	public override float BrakeMeter => Mathf.Max(-Lever, 0f);
	public override float RequestedTurn => -_steerInput;
	public override float NormalizedTurnRate => Mathf.Clamp(SteerFraction, -1f, 1f);
	public override float PitchDemand => Lever;
	public override float RollDemand => -_steerInput;
	public override bool BoostActive => (StateFlags & FlagBoost) != 0;

	// --- Shape -----------------------------------------------------------------------------------

	Node3D? _wheel;
	Node3D? _lever3D;
	SpotLight3D? _searchLamp;
	CarAudio? _audio;
	Transform3D _modelRest = Transform3D.Identity;

	// --- Vehicle hooks -------------------------------------------------------------------------------

	protected override Box? ImpactBox => (Profile.ImpactCentre, Profile.ImpactSize);
	protected override bool FloatsItself => true;
	protected override Vector3 AirIntake => Profile.AirIntake;
	protected override Color HullColour => Profile.HullColour;
	protected override bool Scorches => false; // the engine's exhaust has nowhere to show.
	protected override float WreckReach => 3.2f;
	/// <summary>Dressed as a wreck off the map or where the ground stands higher than the shallows.</summary>
	protected override bool DressesWreck => GlobalPosition is var p
		&& (WorldRuntime.Current is not { } w || w.HeightAt(p.X, p.Z) > -0.3f);
	Basis _wreckList = Basis.Identity;
	Vector3 _bob;
	Vector3 _bobTilt;

	public override void _Ready()
	{
		Profile = BoatProfile.For(Record.SpecId);

		Mass = Profile.Mass;
		CenterOfMassMode = CenterOfMassModeEnum.Custom;
		CenterOfMass = Profile.CentreOfMass;
		Inertia = Profile.Inertia;
		// Linear damping is only the trickle; resistance is the hull being walked aside, in
		// Simulate, so a boat coasting to a stop meets the water's thickness.
		LinearDampMode = DampMode.Replace;
		AngularDampMode = DampMode.Replace;
		LinearDamp = 0.0f;
		AngularDamp = 0.05f;
		ContactMonitor = true;
		MaxContactsReported = 6;
		PhysicsMaterialOverride = new PhysicsMaterial { Friction = 0.3f };

		SeatPelvisOffset = Profile.SeatPelvisOffset;
		_water = new BoatHull.Coefficients(Profile.PressureLinear, Profile.PressureCross,
			Profile.Suction, Profile.SuctionFadeSpeed, Profile.SkinFriction, Profile.SlowDamping);

		base._Ready();

		_modelRest = Drawn.Local;
		BuildHydro();

		foreach (Motor m in _motors)
		{
			m.Node = Part($"{Profile.MotorNode}_{m.Name}");
			// Propeller nodes are named with the motor letter alone, without the profile's motor
			// prefix.
			m.Prop = Part($"Prop_{m.Name}");
			if (m.Node is not null)
			{
				m.Rest = m.Node.Basis;
				// The pivot is taken in the body's frame so thrust lands at the right point
				// whatever nodes sit in between.
				m.Pivot = RelativeTransform(m.Node, this).Origin;
			}
			else
			{
				// Models without separate parts still get their propellers drawn where they are.
				m.Pivot = new(m.Name == "L" ? -0.5f : 0.5f, 0.92f, 3.86f);
			}

			if (m.Prop is not null)
			{
				m.PropRest = m.Prop.Basis;
				m.PropOffset = RelativeTransform(m.Prop, this).Origin - m.Pivot;
			}
			else
			{
				// The fallback puts the propeller this far below and aft of the pivot.
				m.PropOffset = new(0, -1.02f, 0.62f);
			}
		}

		_wheel = Part("SteeringWheel");
		_wheelRest = _wheel?.Basis ?? Basis.Identity;
		_lever3D = Part("Throttle");
		_leverRest = _lever3D?.Basis ?? Basis.Identity;

		if (!LaunchOptions.Headless)
		{
			BuildLights();
			BuildSpray();
			BuildRode();
			_audio = new CarAudio
			{
				Name = "MotorAudio",
				Position = new(0, 1.2f, Length * 0.48f), // aft, by the motors
				RedlineRpm = Profile.MaxRpm,
				UnitSize = Profile.AudioUnitSize,
			};
			AddChild(_audio);
		}

		ApplyRecord();
	}

	Node3D? Part(string name) => Model.FindChild(name, true, false) as Node3D;

	// Hull footprint, read from the hydro mesh, with fallback figures while there is none.
	float Length => _hull?.Footprint.Y ?? 8.4f;
	float Beam => _hull?.Footprint.X ?? 2.5f;

	protected override void BuildShapes()
	{
		if (BuildHullsFromModel()) return;

		// A scene not yet carrying the measured figures keeps the primitives and still floats on them.
		AddShape(new BoxShape3D { Size = new(2.4f, 1.1f, 8f) },
			new(Basis.Identity, new(0, LeaveHoldSeconds, -0.2f)));
	}

	/// <summary>Keeps the dry hull registered with the water's mask while the boat is in the tree.</summary>
	public override void _EnterTree()
	{
		base._EnterTree();
		if (_dryHull is not null) WaterHullMask.Register(_dryHull);
	}

	public override void _ExitTree()
	{
		base._ExitTree();
		if (_dryHull is not null) WaterHullMask.Unregister(_dryHull);
	}
	WaterHullMask.Hull? _dryHull;

	void BuildHydro()
	{
		// The hydrostatic hull is a hidden mesh in the model: measured once, then removed.
		if (Model.FindChild("Hydro_Hull", true, false) is MeshInstance3D hull && hull.Mesh is not null)
		{
			_hull = BoatHull.FromMesh(hull.Mesh, RelativeTransform(hull, this));
			hull.GetParent().RemoveChild(hull);
			hull.QueueFree();
		}
		if (_hull is null)
		{
			GD.PrintErr($"[boat] {Record.SpecId}: the model has no Hydro_Hull; it cannot float.");
			return;
		}

		_depths = new float[_hull.Vertices.Length];
		_gunwale = SheerLine(_hull);
		BuildGrid();

		// The draft has to be worked out before MeasureWaterline, which reads it. The rest wetted
		// area reads it too.
		_draft = _hull.DraftFor(Mass);
		MeasureWaterline();
		FindStemHead();
		BuildWaterCap();

		_restWetted = _hull.WettedAt(_draft);
		GD.Print($"[boat] {Record.SpecId}: {_hull.Panels.Length} hull panels, {_hull.Footprint.X:0.00} x {_hull.Footprint.Y:0.00} m, " +
			$"floats at {_draft:0.000} m draft, {_restWetted:0.0} m2 wetted (profile says {Profile.Draft:0.000})");
	}

	/// <summary>The deck edge: the vertices on edges that belong to only one panel, in the
	/// upper half of the hull. A bow wave that does not reach this line has not boarded anything.</summary>
	static int[] SheerLine(BoatHull hull)
	{
		var uses = new Dictionary<long, int>();
		void Pair(int a, int b)
		{
			// An edge is keyed by its lower vertex in the high 32 bits and its higher one in the
			// low 32 bits, so A-B and B-A count as one edge. The uint cast keeps the low half from
			// sign-extending over the high half.
			long key = ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
			uses[key] = uses.TryGetValue(key, out int u) ? u + 1 : 1;
		}
		foreach (BoatHull.Panel panel in hull.Panels)
		{
			Pair(panel.A, panel.B);
			Pair(panel.B, panel.C);
			Pair(panel.C, panel.A);
		}

		// Only open edges: an edge shared by two panels is inside the hull's skin.
		var edge = new HashSet<int>();
		foreach ((long key, int count) in uses)
		{
			// A count of 1 means only one panel uses the edge, so it lies on the open rim of the
			// hull.
			if (count != 1) continue;
			edge.Add((int)(key >> 32));
			edge.Add((int)(key & 0xFFFFFFFF));
		}
		// And only the upper half of the hull: open edges low down are not the deck edge.
		float low = hull.Keel + (hull.Sheer - hull.Keel) * 0.5f;
		edge.RemoveWhere(i => hull.Vertices[i].Y < low);
		var list = new int[edge.Count];
		int n = 0;
		foreach (int i in edge) list[n++] = i;
		return list;
	}

	/// <summary>The stem head, where the rode is made fast: the highest vertex within 5 cm of
	/// the hull's foremost point, on the centre line.</summary>
	void FindStemHead()
	{
		float min = float.MaxValue;
		foreach (Vector3 v in _hull!.Vertices) min = Mathf.Min(min, v.Z);
		Vector3 best = new(0, float.MinValue, min);
		foreach (Vector3 v in _hull.Vertices)
		{
			// Only vertices within 5 cm of the foremost Z are candidates, and the highest of them
			// wins. X is forced to the centre line.
			if (v.Z >= min + 0.05f || v.Y <= best.Y) continue;
			best = new(0, v.Y, v.Z);
		}
		_stemHead = best;
	}

	/// <summary>The waterline rectangle: the footprint of every vertex at or just above the
	/// resting waterline.</summary>
	void MeasureWaterline()
	{
		float line = _hull!.Keel + _draft;
		Vector2 lo = new(float.MaxValue, float.MaxValue), hi = new(float.MinValue, float.MinValue);
		foreach (Vector3 v in _hull.Vertices)
		{
			// Vertices up to 8 cm over the resting waterline count, so a hull whose side is steep
			// at the waterline still gives a non-empty box.
			if (v.Y > line + 0.08f) continue;
			lo = lo.Min(new Vector2(v.X, v.Z));
			hi = hi.Max(new Vector2(v.X, v.Z));
		}
		// A degenerate box leaves the earlier defaults as they are.
		if (lo.X < hi.X && lo.Y < hi.Y)
		{
			_waterlineCentre = (lo + hi) * 0.5f;
			_waterlineHalf = (hi - lo) * 0.5f;
		}
	}

	/// <summary>A lid over the dry hull at the gunwale, drawn invisible before the water so the
	/// sea does not show through the deck. Also registers the hull mask the water uses to cut
	/// its surface while she is not flooded.</summary>
	void BuildWaterCap()
	{
		if (_hull is null || _gunwale.Length < 4) return;

		// The two rails, each sorted from bow to stern, are zipped into a strip of triangles.
		var starboard = new List<Vector3>(); // X ≤ 0
		var port = new List<Vector3>();      // X ≥ 0
		foreach (int i in _gunwale)
		{
			Vector3 v = _hull.Vertices[i];
			// A vertex within 2 mm of the centre line goes into both rails, so the bow and stern
			// points close the strip on both sides.
			if (v.X <= 0.002f) starboard.Add(v);
			if (v.X >= -0.002f) port.Add(v);
		}
		starboard.Sort((a, b) => a.Z.CompareTo(b.Z));
		port.Sort((a, b) => a.Z.CompareTo(b.Z));
		if (starboard.Count < 2 || port.Count < 2) return;

		var faces = new List<Vector3>();
		// This merge walks both rails from bow to stern and always advances the rail whose next
		// vertex lies further forward. Each step emits one triangle, which gives one strip with no
		// gaps even when the rails have different vertex counts.
		for (int s = 0, p = 0; s < starboard.Count - 1 || p < port.Count - 1;)
		{
			// Once the port rail is used up, only starboard can advance, and the other way round.
			if (p >= port.Count - 1 || (s < starboard.Count - 1 && starboard[s + 1].Z <= port[p + 1].Z))
			{
				faces.Add(starboard[s]); faces.Add(starboard[s + 1]); faces.Add(port[p]);
				s++;
			}
			else
			{
				faces.Add(starboard[s]); faces.Add(port[p + 1]); faces.Add(port[p]);
				p++;
			}
		}

		// The hull is measured in the body's frame, but the cap and the mask hang under Model, so
		// the points are taken back through the model's rest transform.
		Transform3D toModel = _modelRest.AffineInverse();
		var verts = new Vector3[faces.Count];
		for (int i = 0; i < faces.Count; i++) verts[i] = toModel * faces[i];
		// The dry hull in the model's frame; it only masks the water while she is mostly dry.
		_dryHull = WaterHullMask.FromGunwale(Model,
			starboard.ConvertAll(v => toModel * v), port.ConvertAll(v => toModel * v),
			(toModel * new Vector3(0, _hull.Keel, 0)).Y, 0.2f,
			() => Flooded < 0.6f);
		if (_dryHull is not null) WaterHullMask.Register(_dryHull);

		var arrays = new Godot.Collections.Array();
		arrays.Resize((int)Mesh.ArrayType.Max);
		arrays[(int)Mesh.ArrayType.Vertex] = verts;
		var mesh = new ArrayMesh();
		mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
		// A single shader is shared by every boat. It writes depth but no colour, and
		// RenderPriority -1 makes it draw before the water so the sea is hidden under the deck.
		_waterCapShader ??= new Shader { Code = WaterCapShader };
		Model.AddChild(new MeshInstance3D
		{
			Name = "WaterCap",
			Mesh = mesh,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			GIMode = GeometryInstance3D.GIModeEnum.Disabled,
			MaterialOverride = new ShaderMaterial { Shader = _waterCapShader, RenderPriority = -1 },
		});
	}

	/// <summary>Keel-height sample points over the footprint, for the surface queries.</summary>
	void BuildGrid()
	{
		Aabb box = new(_hull!.Vertices[0], Vector3.Zero);
		foreach (Vector3 v in _hull.Vertices) box = box.Expand(v);

		_grid = new Vector3[GridAlong * GridAcross];
		_gridSurface = new float[_grid.Length];
		_gridWet = new bool[_grid.Length];
		for (int along = 0; along < GridAlong; along++)
			for (int across = 0; across < GridAcross; across++)
			{
				// With 3 across and 8 along, the nodes sit at 0, 0.5 and 1 of the beam and at
				// sevenths of the length, all at keel height.
				float x = Mathf.Lerp(box.Position.X, box.End.X, across / (GridAcross - 1f));
				float z = Mathf.Lerp(box.Position.Z, box.End.Z, along / (float)(GridAlong - 1));
				_grid[along * GridAcross + across] = new(x, _hull.Keel, z);
			}

		// Each vertex between the nodes around it, so its surface is an interpolation and not
		// whichever cell the keel happens to be over.
		_vertexGrid = new (int, int, int, int, float, float)[_hull.Vertices.Length];
		for (int i = 0; i < _hull.Vertices.Length; i++)
		{
			Vector3 v = _hull.Vertices[i];
			float fx = Mathf.Clamp(Mathf.InverseLerp(box.Position.X, box.End.X, v.X), 0f, 1f) * (GridAcross - 1);
			float fz = Mathf.Clamp(Mathf.InverseLerp(box.Position.Z, box.End.Z, v.Z), 0f, 1f) * (GridAlong - 1);
			// The cell index is capped at the next-to-last node so that x+1 and z+1 stay in the
			// grid. A vertex on the far edge then gets fraction 1 in the last cell.
			int x = Mathf.Min((int)fx, GridAcross - 2), z = Mathf.Min((int)fz, GridAlong - 2);
			_vertexGrid[i] = (z * GridAcross + x, z * GridAcross + x + 1,
				(z + 1) * GridAcross + x, (z + 1) * GridAcross + x + 1, fx - x, fz - z);
		}
	}

	void BuildLights()
	{
		_navMaterials = OwnGlow("NavLights");
		_mastMaterials = OwnGlow("MastLight");
		_searchMaterials = OwnGlow("SearchLight");

		// The searchlight's beam is a spot light of its own, at the lamp's mount.
		Vector3 at = Part("Light_Search") is Node3D searchMount
			? RelativeTransform(searchMount, this).Origin : new(-0.32f, 2.6f, -0.5f);
		_searchLamp = new SpotLight3D
		{
			Name = "SearchLamp",
			Position = at,
			Rotation = new(Mathf.DegToRad(-6f), 0, 0),
			SpotRange = 140f,
			SpotAngle = 11f,
			SpotAngleAttenuation = 0.8f,
			LightEnergy = 9f,
			LightColor = new(1f, 0.97f, 0.9f),
			ShadowEnabled = false,
			Visible = false,
		};
		AddChild(_searchLamp);

		// A small warm lamp at each cabin light mount.
		foreach (Node found in Model.FindChildren("Light_Cabin*", recursive: true, owned: false))
		{
			if (found is not Node3D mount) continue;
			var lamp = new OmniLight3D
			{
				Name = $"CabinLamp{_cabinLamps.Count}",
				Position = RelativeTransform(mount, this).Origin,
				OmniRange = 4.5f, OmniAttenuation = 1.2f,
				LightEnergy = 0.9f,
				LightColor = new(1f, 0.88f, 0.7f),
				ShadowEnabled = false, Visible = false,
			};
			AddChild(lamp);
			_cabinLamps.Add(lamp);
		}
	}
	readonly List<OmniLight3D> _cabinLamps = [];

	/// <summary>Duplicated materials on every surface of a named mesh, for the lamp sets
	/// that share the model's one glow resource.</summary>
	StandardMaterial3D[] OwnGlow(string meshName)
	{
		if (Model.FindChild(meshName, true, false) is not MeshInstance3D mesh || mesh.Mesh is null) return [];
		var list = new List<StandardMaterial3D>();
		for (int i = 0; i < mesh.Mesh.GetSurfaceCount(); i++)
		{
			if (mesh.Mesh.SurfaceGetMaterial(i) is not StandardMaterial3D m || !m.EmissionEnabled) continue;
			// Each boat gets its own copies, so one boat's lamps do not light the shared material
			// on the others.
			var own = (StandardMaterial3D)m.Duplicate();
			mesh.SetSurfaceOverrideMaterial(i, own);
			list.Add(own);
		}
		return [.. list];
	}

	protected override bool OwnsGlow(MeshInstance3D mesh) =>
		mesh.Name == "NavLights" || mesh.Name == "MastLight" || mesh.Name == "SearchLight";

	void BuildSpray()
	{
		foreach (Motor m in _motors)
		{
			var splash = GroundDust.Create($"PropSplash_{m.Name}", 36, 0.8f, 0.9f);
			splash.EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere;
			splash.EmissionSphereRadius = 0.18f;
			splash.Direction = new(0, 1, 0.5f);
			splash.Spread = 28f;
			splash.InitialVelocityMin = 1.2f;
			splash.InitialVelocityMax = 3.2f;
			splash.Gravity = new(0, -9f, 0);
			splash.DampingMin = 0.4f;
			splash.DampingMax = 1f;
			AddChild(splash);
			m.Splash = splash;
		}
	}

	// --- The published state -----------------------------------------------------------------

	public override void ApplyRecord()
	{
		bool hull = Record.Has("hull");
		bool engines = Record.Has("engines");
		bool helm = Record.Has("helm");

		Show("HullDamage", !hull);
		foreach (string n in new[] { "Fender", "Windscreen", "WindscreenFrame", "Rails" }) Show(n, hull);
		Show(Profile.MotorNode + "_L", engines);
		Show(Profile.MotorNode + "_R", engines);
		foreach (string n in new[] { "SteeringWheel", "Throttle", "Screens", "MastLight", "SearchLight" }) Show(n, helm);

		// A wrecked hull rides down by the head and lists to port.
		_wreckList = hull ? Basis.Identity
			: Basis.FromEuler(new Vector3(Mathf.DegToRad(1.5f), 0, Mathf.DegToRad(-6f)), EulerOrder.Yxz);

		// An unrepaired record stops the engine and any start under way.
		if (!Record.IsRepaired)
		{
			_engineOn = false;
			_startTimer = 0f;
		}
	}

	void Show(string name, bool visible)
	{
		if (Part(name) is Node3D n) n.Visible = visible;
	}

	// --- Controls ----------------------------------------------------------------------------

	public override void ToggleEngine()
	{
		// Pressing again while running or cranking stops it.
		if (_engineOn || _startTimer > 0f)
		{
			_engineOn = false;
			_startTimer = 0f;
			return;
		}
		if (!Record.IsRepaired) { Field?.Tell(Pilot, "It will not start until it is repaired."); return; }
		if (Record.Fuel <= 0f) { Field?.Tell(Pilot, "The tank is dry."); return; }
		// Water drawn into a lit cylinder lifts the head off.
		if (!IntakeClear) { Field?.Tell(Pilot, "The motors are under water."); return; }
		// Cranking takes 1.2 s, then StepEngine lights the engine.
		_startTimer = 1.2f;
	}

	protected override bool MustHoldToLeave(Seat seat) => Motion.Length() > 3.0f;

	protected override void RiderKeys(Seat seat)
	{
		if (!seat.IsHelm) return;
		if (Input.IsActionJustPressed(Interned.Name("vehicle_engine"))) ToggleEngine();
		// Jump lets the anchor go or weighs it; going ahead weighs it as well.
		if (Input.IsActionJustPressed(Interned.Name("jump"))) ToggleAnchor();
		else if (_anchored && Input.IsActionJustPressed(Interned.Name("move_forward"))) ToggleAnchor();
		// Going ahead or astern with the engine off cranks it up, if it is repaired and has fuel.
		if (!_engineOn && _startTimer <= 0f && Record.IsRepaired && Record.Fuel > 0f
			&& (Input.IsActionJustPressed(Interned.Name("move_forward"))
			|| Input.IsActionJustPressed(Interned.Name("move_back"))))
		{
			ToggleEngine();
		}
		if (Input.IsActionJustPressed(Interned.Name("vehicle_lights"))
			|| Input.IsActionJustPressed(Interned.Name("flashlight")))
		{
			_lights = _lights switch { LightMode.Off => LightMode.Running, LightMode.Running => LightMode.Search, _ => LightMode.Off };
		}
	}

	protected override void DrownEngine()
	{
		_engineOn = false;
		_startTimer = 0f;
	}

	protected override void OnSeatChanged(Seat seat)
	{
		// Somebody at the helm switches the running lights on; an empty helm switches them off.
		if (seat.IsHelm) _lights = seat.Occupant is null ? LightMode.Off : LightMode.Running;
	}

	internal override void OnControlChanged()
	{
		// A change of control must not find the first tick holding a lever the last one left on.
		_restTimer = 0f;
		// The lever is zeroed so the new simulator does not start with a throttle left over from
		// the last one.
		_lever = 0f;
		bool simulating = IsSimulating;
		if (simulating && !_wasSimulating)
		{
			// Taking over: a laid anchor comes from the record and is laid again ahead of the bow.
			_anchored = Record.Anchored;
			// The anchor spot itself is never published, so the new simulator lays it again from
			// her current heading.
			if (_anchored) _anchorAt = AnchorSpot(GlobalTransform, 0.5f);
		}
		_wasSimulating = simulating;
	}

	// --- The anchor at the bow ---------------------------------------------------------------

	void ToggleAnchor()
	{
		if (_anchored)
		{
			_anchored = false;
			Field?.Tell(Pilot, "Anchor weighed.");
			return;
		}
		// Speed is checked through the water, in either direction.
		if (Mathf.Abs(ForwardSpeed) > AnchorDropSpeed)
		{
			Field?.Tell(Pilot, "Too fast to let the anchor go.");
			return;
		}

		Transform3D xf = GlobalTransform;
		Vector3 bow = xf * _stemHead;
		if (!SurfaceAt(bow, out float surface) || WorldRuntime.Current is null)
		{
			Field?.Tell(Pilot, "There is no water under the bow.");
			return;
		}
		Vector3 spot = AnchorSpot(xf, 0f);
		float depth = surface - spot.Y;
		// A seabed over 25 m down is refused. A bed above the surface shows as 0 m.
		if (depth > AnchorMaxDepth)
		{
			Field?.Tell(Pilot, $"The rode does not reach the bottom: {depth:0} m of water.");
			return;
		}

		_anchorAt = spot;
		_anchored = true;
		WaterSystem.Instance?.RegisterRipple(new Vector3(bow.X, surface, bow.Z), 1f);
		Field?.Tell(Pilot, $"Anchor down in {Mathf.Max(depth, 0f):0} m of water.");
	}

	/// <summary>The seabed spot ahead of the bow, a share of the swing radius out.</summary>
	Vector3 AnchorSpot(Transform3D xf, float share)
	{
		Vector3 head = xf * _stemHead;
		Vector3 outboard = -xf.Basis.Z;
		outboard.Y = 0f;
		outboard = outboard.LengthSquared() > 0.0001f ? outboard.Normalized() : Vector3.Forward;

		WorldRuntime? w = WorldRuntime.Current;
		// With no world the seabed is taken as 5 m under the stem head.
		float bed = w?.HeightAt(head.X, head.Z) ?? head.Y - 5f;
		// Share 0 drops the anchor 1 m ahead of the stem head. Share 0.5, used on a takeover, lays
		// it half a swing radius further out so the rode is near taut.
		Vector3 spot = head + outboard * (1f + SwingRadius(head.Y - bed) * share);
		spot.Y = w?.HeightAt(spot.X, spot.Z) ?? bed;
		return spot;
	}

	/// <summary>The swinging radius over a depth: twice the depth, at least 4 m.</summary>
	static float SwingRadius(float depth) => Mathf.Max(depth * 2f, 4f);

	/// <summary>The holding: a spring toward the anchor past the swing radius, damped by the
	/// outward speed of the bow and capped by the holding limit, past which the anchor drags.
	/// Applied at the stem head.</summary>
	void StepAnchor(float dt, Transform3D xf, Vector3 com)
	{
		if (!_anchored) return;
		Vector3 attach = xf * _stemHead;
		Vector3 offset = new Vector3(attach.X - _anchorAt.X, 0, attach.Z - _anchorAt.Z);
		float distance = offset.Length();
		float swing = SwingRadius(attach.Y - _anchorAt.Y);
		// Inside the swing radius the rode is slack and gives no force.
		if (distance <= swing) return;

		Vector3 radial = offset / distance;
		Vector3 surface = LinearVelocity + AngularVelocity.Cross(attach - com);
		float outward = surface.Dot(radial);
		// Pull is a spring on the metres past the swing radius plus damping on the outward speed
		// only, both per kg of hull.
		float limit = Mass * (AnchorStiffness * (distance - swing) + AnchorDamping * Mathf.Max(outward, 0f));
		float cap = Mass * 9.81f * AnchorHold;
		// Past the hold, 45% of her weight, the pull is capped and the anchor is dragged toward
		// her. It moves at least 0.2 m/s, so she cannot sit at the cap for good.
		if (limit > cap)
		{
			limit = cap;
			Vector3 slip = radial * (Mathf.Max(outward, 0.2f) * dt);
			_anchorAt.X += slip.X;
			_anchorAt.Z += slip.Z;
		}
		ApplyForce(-radial * limit, attach - xf.Origin);
	}

	void BuildRode()
	{
		_rode = new MeshInstance3D { Name = "Rode", TopLevel = true, Visible = false,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
		_rode.Mesh = new CylinderMesh { TopRadius = 0.012f, BottomRadius = 0.012f, Height = 1f,
			RadialSegments = 5, Rings = 1, CapTop = false, CapBottom = false };
		_rode.MaterialOverride = new StandardMaterial3D
		{
			AlbedoColor = new(0.36f, 0.33f, 0.27f), // tarred manila
			Roughness = 0.9f,
		};
		AddChild(_rode);
	}

	void PresentAnchor()
	{
		if (_rode is null) return;
		bool show = Anchored && IsInsideTree();
		_rode.Visible = show;
		if (!show) return;

		// From the stem head as the model is drawn, bob included, down to the anchor.
		Vector3 top = Model.GlobalTransform * (_modelRest.AffineInverse() * _stemHead);
		Vector3 bottom;
		float depth;
		if (IsSimulating)
		{
			// Taut from the stem head to the anchor spot.
			bottom = _anchorAt;
		}
		else
		{
			// Known from the record alone: hang the rode ahead and down toward the seabed.
			Vector3 outboard = -GlobalBasis.Z;
			outboard.Y = 0f;
			outboard = outboard.LengthSquared() > 0.0001f ? outboard.Normalized() : Vector3.Forward;
			// Drawn only from the record, the hang is based on the height over ground, clamped to
			// 1..8 m, and reaches 1.2 times that far ahead.
			float height = WorldRuntime.Current is { } w ? Mathf.Clamp(top.Y - w.HeightAt(top.X, top.Z), 1f, 8f) : 4f;
			bottom = top + outboard * height * 1.2f + Vector3.Down * height;
		}
		Vector3 delta = bottom - top;
		depth = delta.Length();
		if (depth < 0.05f) { _rode.Visible = false; return; }
		Vector3 along = delta / depth;

		// The seed axis changes when the rode is near Right, so the cross product never collapses.
		Vector3 seed = Mathf.Abs(along.Dot(Vector3.Right)) < 0.9f ? Vector3.Right : Vector3.Forward;
		Vector3 sideways = seed.Cross(along).Normalized();
		Vector3 across = sideways.Cross(along);
		// The mesh is a 1 m cylinder along its Y axis, so scaling Y by the length and centring at
		// the midpoint stretches it from top to bottom.
		_rode.GlobalTransform = new(new Basis(sideways, along * depth, across), top + delta * 0.5f);
	}

	// --- Physics -----------------------------------------------------------------------------

	void ReadInput(float dt)
	{
		PlayerController? pilot = Pilot;
		bool local = pilot is not null && pilot == LocalPlayer && pilot.InputEnabled && !pilot.IsDead;

		float lever = 0f, steer = 0f;
		_boost = false;
		if (local)
		{
			// Sprint pushes the lever all the way; otherwise it stops at cruise.
			_boost = Input.IsActionPressed(Interned.Name("sprint"));
			float push = _boost ? 1f : Profile.CruiseLever;
			if (Input.IsActionPressed(Interned.Name("move_forward"))) lever += push;
			if (Input.IsActionPressed(Interned.Name("move_back"))) lever -= push;
			if (Input.IsActionPressed(Interned.Name("move_left"))) steer += 1;
			if (Input.IsActionPressed(Interned.Name("move_right"))) steer -= 1;
		}
		_leverTarget = lever;

		// Easing the lever off or across neutral goes at the stamp rate; pushing it further eases
		// in, unless boosting.
		bool stamp = Mathf.Abs(lever) < Mathf.Abs(_lever) || Mathf.Sign(lever) != Mathf.Sign(_lever);
		float rate = _boost || stamp ? Profile.LeverStampRate : Profile.LeverEaseRate;
		_lever = Mathf.MoveToward(_lever, lever, rate * dt);

		_steerInput = steer;
	}

	void StepEngine(float dt)
	{
		if (_startTimer > 0f)
		{
			_startTimer -= dt;
			_rpm = Mathf.MoveToward(_rpm, 350f, 900f * dt);
			if (_startTimer <= 0f)
			{
				_engineOn = true;
				_rpm = Profile.IdleRpm;
			}
		}

		if (_engineOn)
		{
			if (!Record.IsRepaired || Record.Fuel <= 0f)
			{
				// The motors stop the moment either runs out.
				_engineOn = false;
				Field?.Tell(Pilot, Record.Fuel <= 0f ? "Out of fuel." : "The motors have died.");
			}
		}

		// Nobody at the helm: a boat with no crew does not steam.
		if (Pilot is null && (_engineOn || _startTimer > 0f))
		{
			_engineOn = false;
			_startTimer = 0f;
		}

		// With the motors off the lever comes back to neutral and the revs run down.
		if (!_engineOn)
		{
			_lever = Mathf.MoveToward(_lever, 0f, Profile.LeverStampRate * dt);
			_rpm = Mathf.MoveToward(_rpm, _startTimer > 0f ? 350f : 0f, 2500f * dt);
			return;
		}

		// The motor wet fractions come from the previous tick's StepMotors, since that runs after
		// the engine.
		float wet = (_motors[0].Wet + _motors[1].Wet) * 0.5f;
		float magnitude = Mathf.Abs(_lever);
		float target = Profile.IdleRpm + (Profile.MaxRpm - Profile.IdleRpm) * magnitude
			* (0.82f + 0.18f * Mathf.Clamp(Mathf.Abs(ForwardSpeed) / Profile.PitchSpeed, 0f, 1f));
		// Out of the water the revs wind straight up, and fall when the water takes hold again.
		float load = Mathf.Lerp(Profile.IdleRpm + (Profile.MaxRpm * 1.04f - Profile.IdleRpm) * Mathf.Min(1f, magnitude * 1.6f), target, wet);
		_rpm = Mathf.MoveToward(_rpm, load, (load > _rpm ? 3200f : 2400f) * dt);

		// Burn is per minute, which is why it is divided by 60. It rises with lever^1.5 on top of
		// idle.
		float burn = Profile.FuelIdle + Profile.FuelFull * Mathf.Pow(magnitude, 1.5f);
		Record.Fuel = Mathf.Max(0f, Record.Fuel - burn * dt / 60f);
	}

	void StepSteering(float dt)
	{
		// The motors' steering angle narrows with speed, down to the high-speed figure.
		float speed = Mathf.Abs(ForwardSpeed);
		float degrees = Mathf.Lerp(Profile.MaxSteerDegrees, Profile.HighSpeedSteerDegrees,
			Mathf.Clamp(speed / Mathf.Max(Profile.SteerFalloffSpeed, 0.1f), 0f, 1f));
		float target = -_steerInput * Mathf.DegToRad(degrees);
		_motorYaw = Mathf.MoveToward(_motorYaw, target, Mathf.DegToRad(Profile.SteerRate) * dt);

		float wanted = _engineOn || _startTimer > 0f ? 0f : 1f;
		// The motors take 1 s to lower and 2.5 s to lift.
		_tilt = Mathf.MoveToward(_tilt, wanted, dt / (wanted < _tilt ? 1.0f : 2.5f));
	}

	protected override void Simulate(float dt)
	{
		if (dt <= 0f) return;
		Transform3D xf = GlobalTransform;
		Vector3 com = xf * CenterOfMass;

		ReadInput(dt);
		StepEngine(dt);

		ulong n0 = Trace ? Time.GetTicksUsec() : 0;
		Vector3 flow = Vector3.Zero;
		bool inWater = false;
		if (_hull is not null)
		{
			// The water surface over each grid node.
			for (int i = 0; i < _grid.Length; i++) _gridWet[i] = SurfaceAt(xf * _grid[i], out _gridSurface[i]);

			// Each hull vertex's depth under the surface interpolated between the four nodes
			// around it.
			for (int i = 0; i < _hull.Vertices.Length; i++)
			{
				(int c00, int c10, int c01, int c11, float fx, float fz) = _vertexGrid[i];
				// With all four nodes dry the vertex is marked clear of the water at -1, the same
				// value the solve reads as not immersed.
				if (!_gridWet[c00] && !_gridWet[c10] && !_gridWet[c01] && !_gridWet[c11]) { _depths[i] = -1f; continue; }

				// A dry node counts as a surface 10 km down, so a vertex next to the shore gets
				// pulled out of the water rather than onto a surface that is not there. The Max
				// with -1 below keeps that clipped.
				float s00 = _gridWet[c00] ? _gridSurface[c00] : -10000f;
				float s10 = _gridWet[c10] ? _gridSurface[c10] : -10000f;
				float s01 = _gridWet[c01] ? _gridSurface[c01] : -10000f;
				float s11 = _gridWet[c11] ? _gridSurface[c11] : -10000f;
				float surface = Mathf.Lerp(Mathf.Lerp(s00, s10, fx), Mathf.Lerp(s01, s11, fx), fz);
				_depths[i] = Mathf.Max(surface - (xf * _hull.Vertices[i]).Y, -1f);
				inWater |= _depths[i] > 0f;
			}
		}

		// Everything the hull does in the water, from the panel solve: buoyancy and its righting
		// torque, the water's resistance, and the damping of her rolling.
		InWater = inWater;
		if (inWater && _hull is not null)
		{
			flow = WaterFlowAt(xf.Origin);
			BoatHull.Load load = _hull.Solve(xf, com, LinearVelocity, AngularVelocity, _depths,
				flow, _water, _restWetted, Mass, dt);
			ApplyCentralForce(load.Force);
			ApplyTorque(load.Torque);
			_immersion = load.Immersion;
			_load = load;
			ApplyHump(flow, load.Immersion);

			// A slow drag that holds a drifting boat still, eased off above walking pace and
			// scaled by how much of her is immersed.
			Vector3 relative = LinearVelocity - flow;
			relative.Y = 0f;
			// The hold drag is full when still and fades linearly to zero at 3 m/s. Example: at
			// 1.5 m/s it works at half strength.
			float staticPart = Mathf.Clamp(1f - relative.Length() / 3.0f, 0f, 1f);
			ApplyCentralForce(-relative * (Mass * Profile.SlowDrag * staticPart
				* Mathf.Clamp(load.Immersion, 0f, 1f)));

			// This is the hull's forward axis, -Z, despite the name up. Damping spin about it
			// damps roll.
			Vector3 up = -xf.Basis.Z;
			// Roll damping follows the wetted area, from 25% to 100% of the figure at rest, so a
			// hull lifted half out of the water damps less. The 0.1 floor guards against a zero
			// rest area.
			float scale = Mathf.Clamp(load.WettedArea / Mathf.Max(_restWetted, 0.1f), 0.25f, 1f);
			ApplyTorque(-up * (AngularVelocity.Dot(up) * Profile.RollDamping * scale));
		}
		else
		{
			_immersion = 0f;
		}

		// Speed through the water, not over the ground, so a current alone does not count as
		// headway.
		ForwardSpeed = (LinearVelocity - flow).Dot(-xf.Basis.Z);
		StepSteering(dt);
		StepFlooding(dt, xf);
		StepMotors(xf, com, flow);
		StepAnchor(dt, xf, com);
		StepRest(dt, flow);

		if (Trace)
		{
			_traceIn -= dt;
			if (_traceIn <= 0f)
			{
				_traceIn = TraceEvery;
				Vector3 e = xf.Basis.GetEuler(EulerOrder.Yxz);
				float below = SurfaceAt(xf.Origin, out float ksurface) ? ksurface - xf.Origin.Y : float.NaN;
				GD.Print($"[boat] pos={GlobalPosition.Snapped(Vector3.One * 0.01f)} v={ForwardSpeed:0.0} m/s " +
					$"({ForwardSpeed * 1.944f:0} kn) side={(LinearVelocity - flow).Dot(xf.Basis.X):0.0} trim={Mathf.RadToDeg(e.X):0.0} heel={Mathf.RadToDeg(e.Z):0.0} " +
					$"yawrate={Mathf.RadToDeg(AngularVelocity.Y):0} keel={below:0.00} immersion={_immersion:0.00} lever={_lever:0.00} " +
					$"rpm={_rpm:0} thrust={_thrust:0} wet={_motors[0].Wet:0.0}/{_motors[1].Wet:0.0} steer={Mathf.RadToDeg(_motorYaw):0} " +
					$"tilt={_tilt:0.00} flooded={Flooded:0.00} eng={_engineOn} solve={(Time.GetTicksUsec() - n0) / 1000.0:0.00}ms");
				// The drag in newtons along the bow–stern axis, and the lift.
				Vector3 ahead = -xf.Basis.Z;
				GD.Print($"[boat]   drag N: dynamic={-_load.Dynamic.Dot(ahead):0} static={-_load.Static.Dot(ahead):0} " +
					$"friction={-_load.Friction.Dot(ahead):0} damping={-_load.Damping.Dot(ahead):0} hump={_humpForce:0} | " +
					$"lift N: dynamic={_load.Dynamic.Y:0} static={_load.Static.Y:0} damping={_load.Damping.Y:0} weight={Mass * 9.81f:0} " +
					$"wetted={_load.WettedArea:0.0}m2");
			}
		}

		// Steer and lever travel as bytes offset by 128, so -1..1 maps to 1..255 with 128 as
		// neutral; readers undo it as (b - 128) / 127. Example: a lever of -0.5 rounds to -64 and
		// is sent as 64.
		int steerByte = Mathf.Clamp(Mathf.RoundToInt(SteerFractionLocal() * 127f), -127, 127) + 128;
		int levByte = Mathf.Clamp(Mathf.RoundToInt(_lever * 127f), -127, 127) + 128;
		// Ventilating: under way with the propellers half out of the water.
		bool ventilating = _engineOn && Mathf.Abs(_lever) > 0.2f
			&& _motors[0].Wet + _motors[1].Wet < 1f;

		Rpm = _rpm / Profile.MaxRpm;
		Throttle = Mathf.Abs(_lever);
		Record.Anchored = _anchored;
		// Bits 0 to 6 are the single flags, bits 8 to 15 the steer byte and bits 16 to 23 the
		// lever byte. A new flag must stay below 256 or it runs into the steer byte.
		StateFlags = (_engineOn ? FlagEngineOn : 0)
			| (_lights != LightMode.Off ? FlagRunningLights : 0)
			| (_lights == LightMode.Search ? FlagSearchLight : 0)
			| (_boost && _engineOn ? FlagBoost : 0)
			| (_startTimer > 0f ? FlagStarting : 0)
			| (ventilating ? FlagVentilating : 0)
			| (_anchored ? FlagAnchored : 0)
			| (steerByte << SteerShift) | (levByte << LeverShift);
	}

	float SteerFractionLocal() => _motorYaw / Mathf.DegToRad(Profile.MaxSteerDegrees);

	/// <summary>The displacement hump: extra drag in a bell around <c>HumpSpeed</c>, weighted by
	/// immersion and coming on only under way.</summary>
	void ApplyHump(Vector3 flow, float immersion)
	{
		Vector3 relative = LinearVelocity - flow;
		relative.Y = 0;
		float speed = relative.Length();
		if (speed < 0.2f || Profile.HumpDrag <= 0f) return;
		// The width of the bell is HumpSpeed times LeaveHoldSeconds. Example: if that product is
		// 2, a speed 2 m/s off the hump speed gets exp(-1), about 37% of the peak.
		float z = (speed - Profile.HumpSpeed) / (Profile.HumpSpeed * LeaveHoldSeconds);
		float crest = Mathf.Exp(-z * z) * Mathf.Clamp(immersion, 0f, 1.2f);
		// The squared ramp keeps the hump out of low speeds. At half the hump speed it is a
		// quarter.
		float emerging = Mathf.Clamp(speed / Profile.HumpSpeed, 0f, 1f);
		_humpForce = Profile.HumpDrag * Mass * 9.81f * crest * emerging * emerging;
		ApplyCentralForce(-relative / speed * _humpForce);
	}

	/// <summary>Water comes aboard at the gunwales and through a holed hull, and leaves by pump.</summary>
	void StepFlooding(float dt, Transform3D xf)
	{
		if (_hull is null) return;
		int gunwales = 0;
		foreach (int i in _gunwale) gunwales += _depths[i] > 0f ? 1 : 0;
		// The share of deck-edge vertices under water sets the inflow. Example: with every one
		// under, 0.35 of the swamp mass comes in each second before pumping.
		float fraction = _gunwale.Length == 0 ? 0f : (float)gunwales / _gunwale.Length;
		float swamp = Mathf.Max(Profile.SwampMass, 1f);
		float inflow = fraction * 0.35f;
		// A missing hull part or health below 25% adds a steady leak that fills her in about 90 s.
		if (InWater && (!Record.Has("hull") || Record.Health < 0.25f)) inflow += 1f / 90f;
		// The pump's mass rate is divided by the swamp mass to give a flooded fraction per second,
		// the same unit as the inflow. The swamp mass is floored at 1 to avoid dividing by zero.
		float drained = Profile.BilgePump / swamp;
		Flooded = Mathf.Clamp(Flooded + (inflow - drained) * dt, 0f, 1f);
		if (Flooded <= 0.001f) return;
		// The flood weight acts at a point built from the centre of mass scaled by (0, 0.8, 0.66):
		// the X offset is dropped, the height is 80% of it and the fore-aft offset 66%.
		Vector3 at = xf * (Profile.CentreOfMass * new Vector3(0, 0.8f, 0.66f));
		ApplyForce(Vector3.Down * (Flooded * swamp * 9.81f), at - xf.Origin);
	}

	void StepMotors(Transform3D xf, Vector3 com, Vector3 flow)
	{
		_thrust = 0f;
		// Thrust only once the motors are almost fully down, at under 15% of full tilt. The factor
		// (1 - tilt/0.15) then ramps the thrust in as they finish lowering.
		bool driving = _engineOn && _tilt < 0.15f;
		Basis pose = new Basis(Vector3.Up, _motorYaw) * new Basis(Vector3.Right, -_tilt * Mathf.DegToRad(Profile.TiltUpDegrees));

		foreach (Motor m in _motors)
		{
			Vector3 at = xf * (m.Pivot + pose * m.PropOffset);
			float submersion = SurfaceAt(at, out float wsurface) ? wsurface - at.Y : -1f;
			// The wet fraction ramps smoothly from the surface down to 22 cm. It also feeds the
			// next tick's engine load, ventilation and spray.
			m.Wet = Mathf.SmoothStep(0f, 0.22f, submersion); // fully wet 22 cm under

			// The unit points along the hull at its current angle.
			Vector3 chord = xf.Basis * (pose * Vector3.Forward);
			Vector3 water = LinearVelocity + AngularVelocity.Cross(at - com) - flow;
			LowerUnit(m, at, chord, water, xf);

			if (!driving || Mathf.Abs(_lever) < 0.01f) continue;
			float advance = water.Dot(chord);
			// The faster the water already runs past the propeller, the less it pushes.
			float magnitude = Mathf.Abs(_lever);
			// Slip compares how fast the water comes into the propeller with the pitch speed.
			// Going ahead, the share is lever² minus signed slip², so at pitch speed and full
			// lever the thrust falls to zero. It is floored at -0.2×lever so that overspeed drags
			// a little.
			float slip = Mathf.Clamp(advance / Profile.PitchSpeed, -1f, 1.1f);
			float share = _lever > 0f
				? Mathf.Clamp(magnitude * magnitude - slip * Mathf.Abs(slip), -0.2f * magnitude, 1.2f)
				: -Profile.AsternFactor * magnitude * magnitude * Mathf.Clamp(1f + advance / (Profile.PitchSpeed * 0.5f), 0f, 1.2f);
			// Each motor's force is scaled by how wet it is, so a propeller in the air gives
			// nothing.
			float force = Profile.ThrustPerMotor * share * m.Wet * (1f - _tilt / 0.15f);
			ApplyForce(chord * force, at - xf.Origin);
			_thrust += force;
		}
	}

	/// <summary>The lower unit as a fin: side force from the angle of the water across it,
	/// scaled by how wet and how far down it is.</summary>
	void LowerUnit(Motor motor, Vector3 at, Vector3 chord, Vector3 water, Transform3D xf)
	{
		float up = 1f - _tilt;
		float blade = Profile.FinArea * motor.Wet * up * up;
		float speed = water.Length();
		if (blade <= 0f || speed < 0.3f) return;

		Vector3 athwart = xf.Basis.Y.Cross(chord).Normalized();
		// The angle of attack takes the absolute chordwise part, so going astern the fin still
		// gives side force the same way it does ahead.
		float foil = Mathf.Atan2(water.Dot(athwart), Mathf.Abs(water.Dot(chord)));

		// Lift falls away past the stall.
		float stall = Mathf.DegToRad(18f);
		// The lift coefficient is linear up to an 18° stall. Past it, it falls from the peak and
		// bottoms out at 35% of the peak.
		float laminar = Mathf.Abs(foil) <= stall ? Profile.FinLiftSlope * foil
			: Mathf.Sign(foil) * Profile.FinLiftSlope * stall
				* Mathf.Max(0.35f, 1f - (Mathf.Abs(foil) - stall) / stall);
		// Dynamic pressure ½ρv² times the wet, lowered blade area.
		float force = 0.5f * 1025f * speed * speed * blade; // sea water, kg/m³
		ApplyForce(-athwart * (force * laminar), at - xf.Origin);
	}

	void StepRest(float dt, Vector3 flow)
	{
		// Nobody parks a boat that is crewed, running, starting, freshly shoved or carrying a
		// rider.
		if (Pilot is not null || _engineOn || _startTimer > 0f || RecentlyShoved || HasRider())
		{
			_restTimer = 0f;
			return;
		}
		// Any contact counts as aground. Aground the stillness thresholds are tighter and the wait
		// is shorter.
		bool grounded = GetContactCount() > 0;
		bool afloat = InWater && !grounded && _hull is not null;
		// Afloat, stillness is measured against the water's drift; aground, against the ground.
		Vector3 relative = LinearVelocity - flow;
		// Afloat, only the horizontal drift against the current counts, so heave on the swell does
		// not block parking.
		bool still = afloat ? new Vector2(relative.X, relative.Z).Length() < 0.6f && AngularVelocity.Length() < 0.4f
			: LinearVelocity.Length() < 0.15f && AngularVelocity.Length() < 0.1f;
		_restTimer = still ? _restTimer + dt : 0f;
		if (_restTimer < (afloat ? 2.5f : 1.5f)) return;
		// Negative infinity keeps the park request from repeating until something resets the
		// timer.
		_restTimer = float.NegativeInfinity;

		// Afloat on calm water she is parked upright at her draft, flood water included.
		if (afloat && CalmSurfaceAt(GlobalPosition, out float surface))
		{
			// Parked upright at the draft for her mass plus the flood water. The keel offset moves
			// the body origin down from the waterline.
			float draft = _hull!.DraftFor(Mass + Flooded * Profile.SwampMass);
			Vector3 pos = GlobalPosition;
			float yaw = VehicleField.YawOf(GlobalBasis.GetRotationQuaternion());
			Field?.RequestPark(this, new Vector3(pos.X, surface - draft - _hull.Keel, pos.Z),
				new Basis(Vector3.Up, yaw).GetRotationQuaternion());
		}
		else
		{
			Field?.RequestPark(this);
		}
	}

	bool HasRider()
	{
		foreach (Seat seat in Seats) if (!seat.IsFree) return true;
		return false;
	}

	// --- Damage ------------------------------------------------------------------------------

	protected override float SpeedCeiling => Profile.PitchSpeed * 2f;
	protected override float SpinCeiling => 8f; // a tumbling hull

	public override void _IntegrateForces(PhysicsDirectBodyState3D state)
	{
		ClampRunaway(state);
		int count = state.GetContactCount();
		// The impact is judged against the velocity before this step, and only when a new
		// contact has arrived.
		Vector3 before = _lastVelocity;
		_lastVelocity = state.LinearVelocity;
		// A crash is judged only on the tick a contact count goes up, so a hull resting on a shore
		// is not hit again every tick.
		bool arrived = count > _lastContacts;
		_lastContacts = count;
		if (!IsSimulating || !arrived) return;

		// The hardest closing speed among the contacts, characters aside.
		float worst = 0f;
		int worstAt = -1;
		for (int i = 0; i < count; i++)
		{
			if (state.GetContactColliderObject(i) is CharacterBody3D) continue;
			// Head-on along the contact's own normal.
			Vector3 relative = before - state.GetContactColliderVelocityAtPosition(i);
			float closing = -relative.Dot(state.GetContactLocalNormal(i));
			if (closing <= worst) continue;
			worst = closing;
			worstAt = i;
		}

		if (worst > Profile.CrashSpeed)
			CallDeferred(MethodName.Crash, (worst - Profile.CrashSpeed) / 14f, worst);
		if (worstAt >= 0 && worst > Profile.CrashSpeed * 0.5f)
		{
			// Shown on the main thread, after the physics step.
			Vector3 point = state.GetContactLocalPosition(worstAt), normal = state.GetContactLocalNormal(worstAt);
			float hardness = worst / Profile.CrashSpeed;
			// The values are copied into locals before the deferred call, because the physics
			// state is not valid once the step is over.
			Callable.From(() => ShowStrike(point, normal, worst, hardness)).CallDeferred();
		}
	}

	void Crash(float damage, float impact)
	{
		ulong now = Time.GetTicksMsec();
		// Crashes within 600 ms of the last one are ignored, so contact from _IntegrateForces and
		// from OnGroundImpact for one hit counts once.
		if (now - _lastCrashMs < 600) return;
		_lastCrashMs = now;
		float health = Record.Health - damage;
		GD.Print($"[vehicles] {Record.Id} ran into something at {impact:0.0} m/s -> health {health:0.00}");
		Field?.ReportDamage(this, health, -1, health <= 0f ? "The hull is stove in." : "Holed!");
	}

	ulong _lastCrashMs;
	Vector3 _lastVelocity;
	int _lastContacts;

	protected override void OnGroundImpact(float speed)
	{
		if (speed > Profile.CrashSpeed) Crash((speed - Profile.CrashSpeed) / 14f, speed);
	}

	protected override void PresentFrame(float dt)
	{
		// Propellers turn only while the engine runs.
		if (!EngineOn) return;
		float lever = Lever;
		foreach (Motor m in _motors)
		{
			if (m.Prop is null) continue;
			// Propeller turns per second are the revs over 60, halved by the reduction. The spin
			// reverses with the lever, and neutral spins it ahead.
			float turns = Rpm * Profile.MaxRpm / 60f / 2f * Mathf.Sign(lever == 0f ? 1f : lever);
			m.Spin = Mathf.Wrap(m.Spin + turns * Mathf.Tau * dt, 0f, Mathf.Tau);
			m.Prop.Basis = m.PropRest * new Basis(Vector3.Back, m.Spin);
		}
	}

	// --- Presentation ------------------------------------------------------------------------

	float _traceIn;
	float _immersion;
	float _thrust;
	/// <summary>Seconds at rest; -inf once the boat has asked to be parked.</summary>
	float _restTimer;

	protected override void Present(float dt)
	{
		float steerFraction = SteerFraction;
		float lever = Lever;
		bool running = EngineOn;

		// Simulated elsewhere: the steering, tilt, speed and anchor follow the published state.
		if (!IsSimulating)
		{
			_motorYaw = steerFraction * Mathf.DegToRad(Profile.MaxSteerDegrees);
			float wanted = running || Starting ? 0f : 1f;
			_tilt = Mathf.MoveToward(_tilt, wanted, dt / (wanted < _tilt ? 1.0f : 2.5f));
			Vector3 ahead = -GlobalBasis.Z;
			ForwardSpeed = Motion.Dot(ahead);
			// A boat simulated elsewhere takes its anchor state from the flags, but only while
			// some peer controls her.
			if (ControllerPeer != 0) Record.Anchored = (StateFlags & FlagAnchored) != 0;
		}

		PoseControls(dt, steerFraction, lever, running);
		PoseBob(dt);
		PresentLights();
		PresentWater(dt);
		PresentAnchor();

		// A running engine never sounds below idle, even while the revs are ramping up.
		_audio?.Drive(running ? Mathf.Max(Rpm, Profile.IdleRpm / Profile.MaxRpm) : Rpm, Mathf.Abs(lever), running);
	}

	void PoseControls(float dt, float steerFraction, float lever, bool running)
	{
		Basis pose = new Basis(Vector3.Right, -_tilt * Mathf.DegToRad(Profile.TiltUpDegrees));
		Basis yaw = new Basis(Vector3.Up, _motorYaw);
		foreach (Motor m in _motors)
		{
			if (m.Node is not null) m.Node.Basis = yaw * pose * m.Rest;
		}

		if (_wheel is not null)
		{
			float rake = Mathf.DegToRad(Profile.SteeringRakeDegrees);
			Vector3 axis = new(0, Mathf.Cos(rake), Mathf.Sin(rake));
			float angle = -steerFraction * Mathf.DegToRad(Profile.MaxSteerDegrees) * Profile.SteeringWheelRatio;
			// The wheel is limited to ±270°, whatever the wheel ratio gives.
			_wheel.Basis = _wheelRest * new Basis(axis, Mathf.Clamp(angle, -270f * Mathf.DegToRad(1), 270 * Mathf.DegToRad(1)));
		}

		if (_lever3D is not null)
		{
			// Forward tips the lever away from the driver.
			_lever3D.Basis = _leverRest * new Basis(Vector3.Right, -lever * Mathf.DegToRad(Profile.LeverDegrees));
		}
	}

	void PoseBob(float dt)
	{
		Vector3 bob = Vector3.Zero;
		Vector3 tilt = Vector3.Zero;
		// Only an empty boat nobody simulates is bobbed here. For a simulated one the physics does
		// it.
		if (ControllerPeer == 0 && !HasRider())
		{
			// An empty boat nobody simulates rides the waves: four wave samples around her
			// give the heave, the trim and the heel of the drawn model.
			WaterSystem? ocean = WaterSystem.Instance;
			if (ocean is not null && IsInsideTree())
			{
				Transform3D xf = GlobalTransform;
				float keel = ocean.WaterLevel - Profile.Draft;
				// Only in open water deep enough, and only while she floats near the water level.
				if (ocean.GetWaterDepth(xf.Origin) > Profile.Draft + 0.25f && Mathf.Abs(xf.Origin.Y - keel) < 0.5f)
				{
					float fore = Length * 0.31f, across = Beam * 0.36f;
					float waveAhead = ocean.GetWaveHeight(xf * new Vector3(0, 0, -fore));
					float waveAstern = ocean.GetWaveHeight(xf * new Vector3(0, 0, fore));
					float waveStarboard = ocean.GetWaveHeight(xf * new Vector3(-across, 0, 0));
					float waveAport = ocean.GetWaveHeight(xf * new Vector3(across, 0, 0));
					float waveAmidships = (waveAhead + waveAstern + waveStarboard + waveAport) * 0.25f;
					bob = new Vector3(0, (waveAmidships - ocean.WaterLevel) * 0.85f, 0);
					// Trim from the fore-aft wave slope at 70% and heel from the beam slope at
					// 35%, so she leans less than the water.
					tilt = new Vector3(
						Mathf.Atan2(waveAhead - waveAstern, fore * 2f) * 0.7f, 0,
						Mathf.Atan2(waveStarboard - waveAport, across * 2f) * 0.35f);
				}
			}
		}

		// The easing is frame-rate independent and closes about 4/s of the remaining gap.
		float k = 1f - Mathf.Exp(-dt * 4f);
		_bob = _bob.Lerp(bob, k);
		_bobTilt = _bobTilt.Lerp(tilt, k);
		// The wreck list is applied after the bob, so a wrecked hull keeps its list while riding
		// the waves.
		Basis list = Basis.FromEuler(_bobTilt, EulerOrder.Yxz) * _wreckList;
		Drawn.Local = new Transform3D(list * _modelRest.Basis, _modelRest.Origin + _bob);
	}

	void PresentLights()
	{
		bool manned = Pilot is not null;
		// An unmanned boat shows no lamps whatever the flags say.
		LightMode mode = manned ? Lights : LightMode.Off;
		float nav = mode == LightMode.Off ? 0f : 3f;
		foreach (StandardMaterial3D m in _navMaterials) m.EmissionEnergyMultiplier = nav;
		foreach (StandardMaterial3D m in _mastMaterials) m.EmissionEnergyMultiplier = nav * 1.4f;
		bool search = mode == LightMode.Search;
		foreach (StandardMaterial3D m in _searchMaterials) m.EmissionEnergyMultiplier = search ? 8f : 0f;
		if (_searchLamp is not null) _searchLamp.Visible = search;

		// The cabin is lit while anybody is aboard.
		bool lit = manned || HasRider();
		foreach (OmniLight3D lamp in _cabinLamps) lamp.Visible = lit;
	}

	void PresentWater(float dt)
	{
		_depthIn -= dt;
		if (_depthIn <= 0f)
		{
			// The depth under the keel for the HUD, four times a second, only while afloat.
			_depthIn = 0.25f;
			Vector3 p = GlobalPosition;
			// The depth is reported only while she sits on or below the surface, within 20 cm.
			DepthUnderKeel = WorldRuntime.Current is { } w && SurfaceAt(p, out float s) && s > p.Y - 0.2f
				? Mathf.Max(0f, p.Y - w.HeightAt(p.X, p.Z))
				: float.PositiveInfinity;
		}

		// Afloat, she stirs the water: bow wave, wake and spray.
		Vector3 at = GlobalPosition;
		if (SurfaceAt(at, out float surface) && surface > at.Y - 0.05f)
		{
			WaterSystem? ocean = WaterSystem.Instance;
			if (ocean is not null)
			{
				StirWater(ocean, surface, dt);
				return;
			}
		}
		foreach (Motor m in _motors) m.Splash?.Feed(0f, default, 1f, dt);
	}

	/// <summary>Her run through the water: a hull pressure field at the bow, sized by the wetted
	/// waterline and the draft she is riding at, and a churn behind each propeller while the
	/// engine runs, with its spray.</summary>
	void StirWater(WaterSystem ocean, float surface, float dt)
	{
		if (_hull is null) return;
		Vector3 velocity = Motion;
		bool angling = EngineOn;
		if (!angling && velocity.LengthSquared() < 0.01f)
		{
			foreach (Motor m in _motors) m.Splash?.Feed(0f, default, 1f, dt);
			return;
		}

		Transform3D xf = GlobalTransform;
		ulong id = GetInstanceId();
		// The draft she is actually riding at, and how much of her rest draft that is.
		float draft = Mathf.Clamp(surface - (xf.Origin.Y + _hull.Keel), 0, _draft * 2f);
		float immersion = Mathf.Clamp(draft / Mathf.Max(_draft, 0.05f), 0, 1f);
		float length = _waterlineHalf.Y * Mathf.Lerp(LeaveHoldSeconds, 1f, immersion);
		// The field slides forward with speed ahead and aft going astern.
		float offset = Mathf.Clamp(ForwardSpeed/6f, -1, 1) * _waterlineHalf.Y * 0.35f;
		Vector3 bow = xf * new Vector3(_waterlineCentre.X, 0, _waterlineCentre.Y + (_waterlineHalf.Y - length) + offset);
		// A drifting hull stirs little; the push builds up with speed.
		float feather = Mathf.Lerp(0.1f, 1f, Mathf.SmoothStep(1.5f, 9f, velocity.Length()));
		ocean.AddHull(id, bow, -xf.Basis.Z, velocity, length * 0.9f, _waterlineHalf.X * 0.8f, Mathf.Min(draft * feather * 0.6f, 0.25f), 1.6f);

		// The propellers' wake and spray.
		float lever = Mathf.Abs(Lever);
		Basis pose = new Basis(Vector3.Up, _motorYaw) * new Basis(Vector3.Right, -_tilt * Mathf.DegToRad(Profile.TiltUpDegrees));
		for (int i = 0; i < _motors.Length; i++)
		{
			Motor m = _motors[i];
			if (!angling || m.Wet < 0.2f) // engine off or propeller clear: let the spray die away
			{
				m.Splash?.Feed(0f, default, 1f, dt);
				continue;
			}
			Vector3 propeller = xf * (m.Pivot + pose * m.PropOffset);
			if (m.Splash is { } cupful)
			{
				cupful.GlobalPosition = new(propeller.X, SurfaceAt(propeller, out float actual) ? actual : propeller.Y, propeller.Z);
				cupful.Feed(Mathf.Clamp(lever * 1.4f, 0f, 1f) * m.Wet, new(0.9f, 0.94f, 0.97f), 1f, dt);
			}
			float feet = Mathf.Abs(ForwardSpeed);
			float width = 0.25f + lever * 2.2f;
			// Each propeller's churn id is taken from the boat id mixed with a multiple per motor,
			// so the two wakes stay apart.
			ocean.AddChurn(id ^ 0x9E3779B97F4A7C15UL * (ulong)(i + 1), propeller, velocity,
				LeaveHoldSeconds + feet * 0.035f, width * m.Wet, (0.6f + lever * 2.5f) * m.Wet);
		}
	}

	/// <summary>The helm's hands: the left on the wheel rim, the right on the throttle lever.</summary>
	public override bool HandTargets(Seat seat, out Vector3 left, out Vector3 right)
	{
		left = right = Vector3.Zero;
		if (!seat.IsHelm || _wheel is null || _lever3D is null || !_wheel.IsInsideTree() || !_wheel.Visible)
			return false;

		float rake = Mathf.DegToRad(Profile.SteeringRakeDegrees);
		Vector3 axis = new(0, Mathf.Cos(rake), Mathf.Sin(rake));
		Vector3 side = Vector3.Right;
		Vector3 up = axis.Cross(side).Normalized();
		// The grip is kept above the wheel's centre whichever way the cross product points.
		if (up.Y < 0f) up = -up;
		float radius = Profile.SteeringRimRadius;
		// The left hand holds the rim 60° off the top, on the driver's left.
		Vector3 grip = (-side * Mathf.Sin(Mathf.DegToRad(60f)) + up * Mathf.Cos(Mathf.DegToRad(60f))) * radius;
		left = _wheel.GlobalTransform * (_wheelRest.Inverse() * grip);
		right = _lever3D.GlobalTransform * (_leverRest.Inverse() * new Vector3(0, 0.16f, 0));
		return true;
	}

	/// <summary>A life ring and a dark box among the wreckage.</summary>
	protected override void AddWreckPieces(Node3D dressing, RandomNumberGenerator rng, float reach)
	{
		var ring = new TorusMesh { InnerRadius = 0.22f, OuterRadius = 0.36f, Rings = 16, RingSegments = 8 };
		var orange = new StandardMaterial3D
		{
			AlbedoColor = new(0.85f, 0.32f, 0.1f),
			Roughness = 0.7f,
		};
		AddWreckPiece(ring, orange, rng, reach, 0.07f,
			new Vector3(rng.RandfRange(-0.1f, 0.1f), 0, rng.RandfRange(-0.1f, 0.1f)));
		AddWreckPiece(new BoxMesh { Size = new(0.36f, 0.48f, 0.18f) }, DarkMetal(), rng, reach, 0.09f,
			new Vector3(Mathf.Pi / 2f, rng.RandfRange(0f, Mathf.Tau), 0));
	}
}
