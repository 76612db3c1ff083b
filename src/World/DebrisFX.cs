using Godot;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World;

/// <summary>
/// Small local debris burst for impacts and resource gathering.
/// The effect owns itself and frees after its few-particle lifetime.
/// </summary>
public sealed partial class DebrisFX : Node3D
{
	/// <summary>What a thing is made of decides the chip's look.</summary>
	public enum Material
	{
		/// <summary>Trunks, boards, furniture.</summary>
		Wood,
		/// <summary>Rock, metal, built walls.</summary>
		Stone,
		/// <summary>Bare ground scuffed up.</summary>
		Dirt,
	}

	// Shared meshes/materials. Created once; each burst only allocates its
	// small instance, which frees itself after its lifetime.
	private static BoxMesh _woodChip, _stoneChip, _dirtChip;
	private static StandardMaterial3D _woodMat, _stoneMat, _dirtMat;

	private static void EnsureResources()
	{
		// The wood mesh stands for the whole shared set, since all six are created together.
		if (_woodChip != null) return;
		_woodChip = Chip(new Vector3(0.16f, 0.045f, 0.045f));
		_stoneChip = Chip(new Vector3(0.11f, 0.085f, 0.095f));
		_dirtChip = Chip(new Vector3(0.10f, 0.080f, 0.095f));
		_woodMat = Coat(new Color(0.66f, 0.48f, 0.27f), 0.85f);
		_stoneMat = Coat(new Color(0.55f, 0.54f, 0.53f), 0.75f);
		_dirtMat = Coat(new Color(0.32f, 0.24f, 0.17f), 0.95f);
	}

	private static StandardMaterial3D Coat(Color albedo, float roughness)
	{
		var m = new StandardMaterial3D();
		m.AlbedoColor = albedo;
		m.Roughness = roughness;
		m.SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled;
		return m;
	}

	private static BoxMesh Chip(Vector3 size) => new BoxMesh { Size = size };

	/// <summary>
	/// Throws a burst of chips from <paramref name="position"/> along
	/// <paramref name="away"/> (normalized for you), themed for
	/// <paramref name="material"/>. <paramref name="strength"/> scales the
	/// count and speed — a struck-hard wall throws more than a footstep.
	/// </summary>
	public static void Spawn(Material material, Vector3 position, Vector3 away = default, float strength = 1f)
	{
		// With no scene tree or root there is nowhere to attach the burst, so nothing spawns.
		if (Engine.GetMainLoop() is not SceneTree tree || tree.Root == null) return;
		EnsureResources();

		// A near-zero direction is treated as absent and the burst goes straight up; otherwise the
		// 0.8 upward bias lifts sideways hits, so a flat hit of (1,0,0) leaves at about 39 degrees
		// above horizontal.
		Vector3 dir = away.LengthSquared() > 0.0001f
			? (away.Normalized() + Vector3.Up * 0.8f).Normalized()
			: Vector3.Up;
		// Clamping keeps counts and speeds in range: Stone at strength 3 throws 42 chips, and at
		// 0.4 throws 6.
		strength = Mathf.Clamp(strength, 0.4f, 3f);

		Mesh mesh;
		StandardMaterial3D mat;
		int baseAmount;
		float speed, lifetime, spread, scale;
		switch (material)
		{
			case Material.Wood: (mesh, mat, baseAmount, speed, lifetime, spread, scale) = (_woodChip, _woodMat, 10, 2.6f, 0.9f, 55f, 1.0f); break;
			case Material.Stone: (mesh, mat, baseAmount, speed, lifetime, spread, scale) = (_stoneChip, _stoneMat, 14, 3.4f, 0.8f, 65f, 1.0f); break;
			// Any value that is not Wood or Stone falls back to the dirt look.
			default: (mesh, mat, baseAmount, speed, lifetime, spread, scale) = (_dirtChip, _dirtMat, 12, 1.8f, 0.7f, 70f, 1.1f); break;
		}

		var root = new DebrisFX { Name = "Debris" };
		tree.Root.AddChild(root);
		root.GlobalPosition = position;

		var puff = new CpuParticles3D
		{
			Name = "Chips",
			Mesh = mesh,
			MaterialOverride = mat,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			Amount = Mathf.Max(3, Mathf.RoundToInt(baseAmount * strength)),
			Lifetime = lifetime,
			OneShot = true,
			Explosiveness = 1f,
			EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
			EmissionSphereRadius = 0.07f,
			Direction = dir,
			Spread = spread,
			InitialVelocityMin = speed * 0.45f * strength,
			InitialVelocityMax = speed * strength,
			Gravity = new Vector3(0f, -11f, 0f),
			DampingMin = 0.6f,
			DampingMax = 0.6f,
			AngularVelocityMin = -540f,
			AngularVelocityMax = 540f,
			ScaleAmountMin = scale * 0.6f,
			ScaleAmountMax = scale * 1.4f,
		};
		root.AddChild(puff);
		// Restart resets a one-shot emitter before emitting, so all chips leave at once with full
		// explosiveness.
		puff.Restart();
		puff.Emitting = true;

		// The root itself is just this burst. Free it once the burst (plus a
		// safety margin) is finished — nothing lingers in the scene tree.
		root.GetTree()?.CreateTimer(lifetime + 0.25f).Connect(SceneTreeTimer.SignalName.Timeout, Callable.From(root.QueueFree));
	}

	/// <summary>Chip material that fits the ground biome under a spot.</summary>
	public static Material ForGround(BiomeTable.Biome biome)
	{
		// Only Rock and Volcanic ground yields stone chips; every other biome scuffs up dirt.
		return biome is BiomeTable.Biome.Rock or BiomeTable.Biome.Volcanic
			? Material.Stone
			: Material.Dirt;
	}
}
