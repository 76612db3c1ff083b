using Godot;

namespace Zalteno.Core.World.Water;

/// <summary>Attach to a RigidBody3D. Keeps a set of probes on the hull in sync with the global water surface.</summary>
public partial class BuoyancyComponent : Node
{
	[Export] public float FloatForce = 18f;
	/// <summary>Metres of hull submerged at which the buoyancy reaches FloatForce.</summary>
	[Export] public float SubmergedDepth = 1f;
	/// <summary>Extra buoyancy fraction available once the probe is ReserveDepth deeper than SubmergedDepth.</summary>
	[Export] public float SubmergedReserve = 0.6f;
	[Export] public float ReserveDepth = 1.2f;
	[Export] public float WaterDrag = 2.5f;
	[Export] public float SinkDrag = 5f;
	/// <summary>Metres of hull that must stay above the water surface. Negative = unmanaged.</summary>
	[Export] public float MinFreeboard = -1f;
	private Vector3 _deckLocal;

	[Export] public float WaterAngularDrag = 2f;
	/// <summary>How strongly the water current drags the body along its flow direction.</summary>
	[Export] public float FlowInfluence = 0.6f;
	[Export] public Godot.Collections.Array<Vector3> ProbePoints = new();
	[Export] public bool SplashRipples = true;
	[Export] public float SplashMinSpeed = 1.5f;

	private RigidBody3D _body;
	private Vector3[] _probes;
	private Aabb _localBounds;
	private bool _wasInWater;
	private float _rippleCooldown;
	private float _wakeCooldown;

	public override void _Ready()
	{
		_body = GetParent<RigidBody3D>();
		if (_body == null)
		{
			GD.PrintErr("[BuoyancyComponent] Must be a child of a RigidBody3D.");
			SetPhysicsProcess(false);
			return;
		}
		BuildProbes();
	}

	private void BuildProbes()
	{
		_localBounds = GetLocalBounds();
		Aabb deckBounds = _localBounds;
		_deckLocal = new Vector3(
			deckBounds.Position.X + deckBounds.Size.X * 0.5f,
			deckBounds.Position.Y + deckBounds.Size.Y,
			deckBounds.Position.Z + deckBounds.Size.Z * 0.5f);

		// Probes are copied once in _Ready, so later edits to ProbePoints are not used.
		if (ProbePoints != null && ProbePoints.Count > 0)
		{
			_probes = new Vector3[ProbePoints.Count];
			for (int i = 0; i < ProbePoints.Count; i++)
			{
				_probes[i] = ProbePoints[i];
			}
			return;
		}

		// Fallback: 5-point layout derived from the body's collider bounds.
		Aabb local = GetLocalBounds();
		Vector3 halfSize = local.Size * 0.5f;
		Vector3 origin = local.Position + halfSize;
		float offX = halfSize.X * 0.7f;
		float offZ = halfSize.Z * 0.7f;
		// Probes sit halfway between centre and bottom, at 70% of the half-extents.
		float y = origin.Y - halfSize.Y * 0.5f;
		_probes = new[]
		{
			new Vector3(origin.X - offX, y, origin.Z - offZ),
			new Vector3(origin.X + offX, y, origin.Z - offZ),
			new Vector3(origin.X - offX, y, origin.Z + offZ),
			new Vector3(origin.X + offX, y, origin.Z + offZ),
			new Vector3(origin.X, y, origin.Z),
		};
	}

	/// <summary>
	/// Only the first CollisionShape3D child counts, and only its position is applied, not its
	/// rotation or scale.
	/// </summary>
	private Aabb GetLocalBounds()
	{
		if (_body == null) return new Aabb(new Vector3(-0.5f, -0.5f, -0.5f), Vector3.One);
		foreach (var child in _body.GetChildren(false))
		{
			if (child is CollisionShape3D cs && cs.Shape != null)
			{
				var debugMesh = cs.Shape.GetDebugMesh();
				Aabb bounds = debugMesh.GetAabb();
				// Translate by the shape node's own transform so offcentered colliders match
				// their actual offset in local body space.
				return new Aabb(bounds.Position + cs.Position, bounds.Size);
			}
		}
		return new Aabb(new Vector3(-0.5f, -0.5f, -0.5f), Vector3.One);
	}

	public override void _PhysicsProcess(double delta)
	{
		var water = WaterSystem.Instance;
		if (water == null || _body == null || _probes == null || _probes.Length == 0) return;

		float dt = (float)delta;
		_rippleCooldown -= dt;
		_wakeCooldown -= dt;
		// Each probe weighs 1/N, so submergedTotal runs from 0 to 1; with 5 probes each counts
		// 0.2. Probes outside water still count in N.
		float contribution = 1f / _probes.Length;
		float submergedTotal = 0f;
		Vector3 avgFlow = Vector3.Zero;

		foreach (var probe in _probes)
		{
			Vector3 worldPos = _body.GlobalTransform * probe;
			if (!water.HasWaterAt(worldPos)) continue;
			water.SampleWater(worldPos, out float surfaceY, out Vector3 normal, out Vector3 flow);
			float depth = surfaceY - worldPos.Y;
			if (depth <= 0f) continue;

			float buoyancy = Mathf.Min(depth / SubmergedDepth, 1f);
			submergedTotal += buoyancy * contribution;
			avgFlow += flow * contribution;

			// Reserve grows linearly past SubmergedDepth. At depth 1.8 with the defaults: (1.8 -
			// 1) / 1.2 ≈ 0.67, times 0.6 ≈ 0.4, so lift reaches 1.4 times FloatForce.
			float reserve = ReserveDepth > 0f
				? SubmergedReserve * Mathf.Min(Mathf.Max(depth - SubmergedDepth, 0f) / ReserveDepth, 1f)
				: 0f;

			// Probes buoyancy (straight up).
			Vector3 force = Vector3.Up * (FloatForce * (buoyancy + reserve) * contribution * _body.Mass);
			// The offset is world-oriented from the body origin, so unevenly submerged probes
			// produce torque that rights the hull.
			_body.ApplyForce(force, worldPos - _body.GlobalPosition);
		}

		// Clearing _wasInWater makes the next contact count as a first-contact splash.
		if (submergedTotal <= 0f)
		{
			_wasInWater = false;
			return;
		}

		// Frame-rate-independent drag: desired damping fraction per second → per-step factor.
		float linearDragFactor = Mathf.Exp(-WaterDrag * submergedTotal * dt);
		float angularDragFactor = Mathf.Exp(-WaterAngularDrag * submergedTotal * dt);
		// Drag acts on velocity relative to FlowInfluence times the current, so the body settles
		// toward drifting with the flow rather than toward rest.
		Vector3 currentLinear = _body.LinearVelocity - avgFlow * FlowInfluence;
		Vector3 newLinear = avgFlow * FlowInfluence + currentLinear * linearDragFactor;
		float lossedBuoyancy = newLinear.Y - avgFlow.Y * FlowInfluence;
		if (lossedBuoyancy < 0f)
		{
			// Sinking motion relative to the current gets the extra SinkDrag damping.
			float sinkFactor = Mathf.Exp(-SinkDrag * submergedTotal * dt);
			newLinear.Y = avgFlow.Y * FlowInfluence + lossedBuoyancy * sinkFactor;
		}
		_body.LinearVelocity = newLinear;
		_body.AngularVelocity = _body.AngularVelocity * angularDragFactor;

		// Runs after damping so its raised vertical velocity is not damped again this step.
		EnforceFreeboard(water, dt);

		if (SplashRipples)
		{
			// The 0.2 m floor keeps a radius of at least 0.1 for tiny colliders.
			float hullHalfL = Mathf.Max(_localBounds.Size.Z, 0.2f) * 0.5f;
			float hullHalfW = Mathf.Max(_localBounds.Size.X, 0.2f) * 0.5f;
			float hullRadius = Mathf.Max(hullHalfL, hullHalfW);
			// Splash on first contact.
			if (!_wasInWater && _rippleCooldown <= 0f)
			{
				float impactSpeed = Mathf.Abs(_body.LinearVelocity.Y);
				if (impactSpeed >= SplashMinSpeed)
				{
					water.RegisterSplash(_body.GlobalPosition,
						WaterDisplacement.ForImpact(impactSpeed, _body.Mass, hullRadius));
					WaterSplashFX.SpawnPlunge(_body.GlobalPosition, impactSpeed, _body.Mass,
						GetTree()?.Root, false);
					_rippleCooldown = 0.25f;
				}
			}
			else if (_wasInWater)
			{
				Vector3 planarVel = new(_body.LinearVelocity.X, 0f, _body.LinearVelocity.Z);
				float speed = planarVel.Length();
				if (speed > 0.5f)
				{
					float submergedHeight = Mathf.Max(_localBounds.Size.Y, 0.12f) * submergedTotal;
					WaterDisplacement.ObjectWake wake = WaterDisplacement.ForObjectWake(
						_body.Mass, hullRadius, submergedHeight, speed);

					// Large hulls push a hull block; smaller rigid bodies keep the lightweight radial wake.
					bool wakeAdded;
					if (hullRadius >= 0.9f)
					{
						Transform3D hullTransform = _body.GlobalTransform;
						Vector3 heading = -hullTransform.Basis.Z;
						heading.Y = 0f;
						// If the body's forward axis is near vertical, use the travel direction
						// instead. Speed is above 0.5 here, so the division is defined.
						heading = heading.LengthSquared() > 0.0001f ? heading.Normalized() : planarVel / speed;
						water.AddHull(_body.GetInstanceId(), _body.GlobalPosition, heading, planarVel,
							hullHalfL, hullHalfW, wake.Depth, wake.Foam, wake.Push);
						// The hull block is refreshed every step; the cooldown here only gates
						// spray.
						wakeAdded = _wakeCooldown <= 0f;
						if (wakeAdded)
						{
							_wakeCooldown = 0.18f;
						}
					}
					else
					{
						wakeAdded = water.RegisterWakeWithCooldown(
							_body.GlobalPosition,
							planarVel,
							hullRadius * 2f,
							wake.WakeIntensity,
							ref _wakeCooldown,
							0.18f,
							wake.Push);
					}

					// Only fast passes of larger hulls throw spray.
					if (wakeAdded && speed > 3.2f && hullRadius >= 0.45f)
					{
						Transform3D hullTransform = _body.GlobalTransform;
						Vector3 lateral = hullTransform.Basis.X;
						Vector3 lateralNormal = lateral.Normalized();
						WaterSplashFX.SpawnBoatSpray(_body.GlobalPosition + lateralNormal * (hullHalfW * 0.8f), lateralNormal, speed, GetTree()?.Root);
						WaterSplashFX.SpawnBoatSpray(_body.GlobalPosition - lateralNormal * (hullHalfW * 0.8f), -lateralNormal, speed, GetTree()?.Root);
					}

					if (_rippleCooldown <= 0f)
					{
						water.RegisterSplash(_body.GlobalPosition,
							WaterDisplacement.ForImpact(speed * 0.5f, _body.Mass * 0.35f, hullRadius * 0.65f));
						_rippleCooldown = 0.35f;
					}
				}
			}
		}

		_wasInWater = true;
	}

	// Lifts the body so its deck stays at least MinFreeboard above the water surface.
	private void EnforceFreeboard(WaterSystem water, float dt)
	{
		if (_body == null || MinFreeboard < 0f || dt <= 0f) return;
		Vector3 rider = _body.GlobalTransform * _deckLocal;
		if (!water.HasWaterAt(rider)) return;
		water.SampleWater(rider, out float surfaceY, out _, out Vector3 normal);
		float minY = surfaceY + MinFreeboard;
		float deficit = minY - rider.Y;
		if (deficit <= 0f) return;

		// Placing the body up shifts every probe with it, so apply only the deficit.
		_body.GlobalPosition += Vector3.Up * deficit;

		Vector3 vel = _body.LinearVelocity;
		float normalUp = normal.Y * FlowInfluence;
		// Only ever raises vertical velocity, never lowers it.
		if (vel.Y < normalUp)
		{
			vel.Y = normalUp;
			_body.LinearVelocity = vel;
		}
	}
}
