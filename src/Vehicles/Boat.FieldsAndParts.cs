/*
 * Holds the state shared by the other parts of the partial Boat class: per-motor and per-fender
 * simulation records, grid buffers, rest poses for animated parts, material arrays and a fixed
 * seat table for each boat profile. Most arrays start empty rather than null, so code can read
 * their Length before anything is assigned. Tracing is decided once, when the type initializes.
 */
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Bots;
using Zalteno.Core.World;

namespace Zalteno.Core.Vehicles;

public sealed partial class Boat : Vehicle
{
	/// <summary>
	/// Defaults to Lom8, and only code inside Boat can change it.
	/// </summary>
	public BoatProfile Profile { get; private set; } = BoatProfile.Lom8;

	/// <summary>
	/// Always two motors, L and R; the array reference is readonly, but each Motor's fields are
	/// mutable.
	/// </summary>
	private readonly Motor[] _motors =
	[
		new Motor { Name = "L" }, new Motor { Name = "R" },
	];

	private float _tilt = 1f;

	private float[] _depths = [];

	private int[] _gunwale = [];

	private Vector3 _stemHead = new(0f, 1.4f, -4.4f);

	private readonly List<HangingFender> _fenders = [];

	private bool[] _gridWet = [];

	private (int a, int b, int pa, int pb, float dt, float da)[] _vertexGrid = [];

	private Vector3[] _grid = [];
	private float[] _gridSurface = [];

	private readonly List<OmniLight3D> _cabinLamps = [];

	private Basis _wheelRest = Basis.Identity;
	private Basis _leverRest = Basis.Identity;

	private StandardMaterial3D[] _navMaterials = [];
	private StandardMaterial3D[] _mastMaterials = [];

	private StandardMaterial3D[] _searchMaterials = [];

	private Transform3D _modelRest = Transform3D.Identity;
	private Basis _wreckList = Basis.Identity;

	private Vector2 _waterlineHalf = new(3.5f, 1f);

	/// <summary>
	/// Starts at positive infinity, so it compares greater than any finite depth until it is first
	/// set.
	/// </summary>
	public float DepthUnderKeel { get; private set; } = float.PositiveInfinity;

	/// <summary>
	/// Each SeatSpec pairs a node name and a label with four flags; the first flag is true only for
	/// Seat_Helm in all three layouts. Lom8 has eight seats: helm, mate and six troop benches.
	/// </summary>
	private static readonly SeatSpec[]	Lom8Layout =
	[
		new("Seat_Helm",    "Coxswain",     true, false, true, false), new("Seat_Mate",    "Mate",         false, false, true, false),
		new("Seat_TroopL1", "Troop bench", false, true, false, false), new("Seat_TroopR1", "Troop bench", false, true, false, false),
		new("Seat_TroopL2", "Troop bench", false, true, false, false), new("Seat_TroopR2", "Troop bench", false, true, false, false),
		new("Seat_TroopL3", "Troop bench", false, true, false, false), new("Seat_TroopR3", "Troop bench", false, true, false, false),
	];

	/// <summary>
	/// Seventeen seats: the troop cabin seats set only the fourth flag, while the two hatches and
	/// the ring gun set the second and third flags, or only the third.
	/// </summary>
	private static readonly SeatSpec[] Gadda16Layout =
	[
		new("Seat_Helm",      "Coxswain",     true, false, false, true),  new("Seat_Commander", "Commander",    false, false, false, true),
		new("Seat_HatchF",    "Forward hatch",  false, true, true, false), new("Seat_HatchA", "Aft hatch",  false, true, true, false),
		new("Seat_TroopL1",   "Troop cabin", false, false, false, true), new("Seat_TroopR1",   "Troop cabin", false, false, false, true),
		new("Seat_TroopL2",   "Troop cabin", false, false, false, true), new("Seat_TroopR2",   "Troop cabin", false, false, false, true),
		new("Seat_TroopL3",   "Troop cabin", false, false, false, true), new("Seat_TroopR3",   "Troop cabin", false, false, false, true),
		new("Seat_TroopL4",   "Troop cabin", false, false, false, true), new("Seat_TroopR4",   "Troop cabin", false, false, false, true),
		new("Seat_TroopL5",   "Troop cabin", false, false, false, true), new("Seat_TroopR5",   "Troop cabin", false, false, false, true),
		new("Seat_TroopL6",   "Troop cabin", false, false, false, true), new("Seat_TroopR6",   "Troop cabin", false, false, false, true), new("Seat_RingGun", "Ring gun", false, false, true, false),
	];

	private static readonly SeatSpec[] Skarv7Layout =
	[
		new("Seat_Helm", "Coxswain", true, false, false, false), new("Seat_Mate", "Navigator", false, true, false, false),
		new("Seat_RearL", "Port crew", false, true, false, false),            new("Seat_RearR", "Starboard crew", false, true, false, false),
	];

	/// <summary>
	/// Cached as static StringName values so the shader parameter names are not converted from
	/// strings on every use.
	/// </summary>
	private static readonly StringName ParamJetFlow         = "jet_flow";
	private static readonly StringName ParamJetSpeed        = "jet_speed";
	private static readonly StringName ParamJetLength       = "jet_length";
	private static readonly StringName ParamJetRadius       = "jet_radius";
	private static readonly StringName ParamGravityLocal    = "gravity_local";
	private static readonly StringName ParamSeaTint        = "sea_tint";

	/// <summary>
	/// Static initializers run in textual order, so Trace must follow TraceEvery; in the reverse
	/// order Trace would read 0 and stay false.
	/// </summary>
	private static readonly float TraceEvery = TraceInterval();
	private static readonly bool  Trace      = TraceEvery > 0;

	/// <summary>
	/// Per-motor record; Rest and PropRest default to identity and Wet to 1.
	/// </summary>
	private sealed class Motor
	{
		public required string Name;
		public Node3D Node;
		public Vector3 Pivot;
		public Node3D Prop;
		public Vector3 PropOffset;

		public Vector3 IntakeLocal;

		public float Spin;
		public float JetPrime;

		public WaterSpray Splash;
		public WaterSpray JetSpray;
		public CpuParticles3D JetDroplets;
		public MeshInstance3D JetPlume;
		public ShaderMaterial JetMaterial;
		public float JetRippleCooldown;
		public float JetSuppressCooldown;

		public Basis Rest = Basis.Identity;
		public Basis PropRest = Basis.Identity;
		public float Wet = 1f;
	}

	/// <summary>
	/// Keeps two angles with their velocities and the previous pivot position, so the swing can be
	/// integrated from frame to frame; Primed starts false.
	/// </summary>
	private sealed class HangingFender
	{
		public required Node3D Node;
		public float Length;
		public float Damping;
		public float Pitch;
		public float Roll;
		public float VelPitch;
		public float VelRoll;
		public Vector3 PrevPivotWorld;
		public Vector3 PivotVel;
		public bool Primed;
		public Basis Rest = Basis.Identity;
	}

	public enum LightMode { Off, Running, Search }
}
