/*
 * Draws a fuel puddle as a small grid mesh draped over the ground under the node, and drives a
 * spill shader from its fuel amount, spread, burning and scorch state. Create sets clamped
 * starting values; _Ready adds the mesh child, drapes it and pushes the first uniforms; ApplyState
 * stores new values and redrapes only when the radius changes noticeably; _Process animates spread
 * and scorch each frame. After BeginScorchFade, opacity falls to zero and the node frees itself.
 * Headless launches skip all mesh and material work. Two static helpers spawn short flash effects
 * with sound that free themselves through a tween.
 */
using System;
using Godot;
using Godot.Collections;

namespace Zalteno.Core.World.Fx;

/// <summary>
/// Fuel spill draped on the ground.
/// </summary>
public sealed partial class FuelSpillVisual : Node3D
{
	/// <summary>
	/// Cells per side. 4 gives a 5x5 grid of 25 vertices and 32 triangles.
	/// </summary>
	private const int GridDivs = 4;
	/// <summary>
	/// Offset along the surface normal that keeps the puddle just above the ground it lies on.
	/// </summary>
	private const float SurfaceLift = 0.035f;
	/// <summary>
	/// Collision mask passed to the draping ray casts.
	/// </summary>
	private const uint SurfaceMask = 8257u;

	/// <summary>
	/// Loaded lazily on first use and shared by every spill material.
	/// </summary>
	private static Shader? _spillShader;
	private float _radius = 0.95f;
	private float _litres = 1f;
	private bool _burning;
	private float _spreadProgress = 0.12f;
	private float _scorch;
	/// <summary>
	/// Sent to the shader as opacity. It stays 1 until the fade-out lowers it to 0.
	/// </summary>
	private float _scorchFade = 1f;
	private bool _fadingOut;
	private float _fadeDuration = 10f;
	private float _seed;
	private Vector3 _normal = Vector3.Up;
	private ShaderMaterial? _material;
	private MeshInstance3D? _mesh;

	public FuelSpillVisual()
	{
	}

	public static FuelSpillVisual Create(int id, Vector3 worldPos, Vector3 normal, float litres, float radius,
		bool burning)
	{
		// Seed example: id 5 gives 5*37 = 185, then 185 % 1000 = 185, times 0.137 = 25.345. A
		// near-zero normal falls back to Up. A spill that is already burning starts fully spread
		// and partly scorched.
		return new FuelSpillVisual
		{
			Name = $"FuelSpill_{id}",
			_litres = Mathf.Max(0.05f, litres),
			_radius = Mathf.Clamp(radius, 0.45f, 1.75f),
			_burning = burning,
			_scorch = burning ? 0.55f : 0f,
			_spreadProgress = burning ? 1f : 0.18f,
			_seed = id * 37 % 1000 * 0.137f,
			_normal = normal.LengthSquared() > 0.01f ? normal.Normalized() : Vector3.Up,
			Position = worldPos
		};
	}

	public void ApplyState(float litres, float radius, bool burning)
	{
		float nextRadius = Mathf.Clamp(radius, 0.45f, 1.75f);
		// Small radius changes skip the rebuild. A change from 1.0 to 1.05 keeps the old mesh,
		// while 1.0 to 1.1 rebuilds it. Uniforms are not pushed here; _Process pushes them on the
		// next frame.
		bool resize = Math.Abs(nextRadius - _radius) > 0.06f;
		_litres = Mathf.Max(0f, litres);
		_radius = nextRadius;
		_burning = burning;
		// Draping reads GlobalPosition and the physics space, so it only runs once the node is in
		// the tree.
		if (resize && !App.LaunchOptions.Headless && IsInsideTree())
		{
			RebuildDrapedMesh();
		}
	}

	public void BeginScorchFade(float durationSec = 10f)
	{
		_burning = false;
		_litres = 0f;
		// Scorch is raised to at least 0.85 and is never lowered, so the burn mark stays visible
		// while the node fades.
		_scorch = Mathf.Max(_scorch, 0.85f);
		_fadingOut = true;
		_fadeDuration = Math.Max(durationSec, 0.5f);
		PushUniforms();
	}

	public static ShaderMaterial CreateSpillMaterial(float seedOffset = 0f)
	{
		_spillShader ??= GD.Load<Shader>("res://Assets/Shaders/Fx/FuelSpill.gdshader");
		ShaderMaterial material = new ShaderMaterial { Shader = _spillShader };
		material.RenderPriority = 1;
		material.SetShaderParameter(Interned.Name("seed_offset"), seedOffset);
		material.SetShaderParameter(Interned.Name("spread_progress"), 1f);
		material.SetShaderParameter(Interned.Name("fuel_strength"), 1f);
		material.SetShaderParameter(Interned.Name("burning"), 0f);
		material.SetShaderParameter(Interned.Name("scorch"), 0f);
		material.SetShaderParameter(Interned.Name("opacity"), 1f);
		return material;
	}

	public override void _Ready()
	{
		if (App.LaunchOptions.Headless)
		{
			return;
		}

		// Each spill gets its own material so its uniforms don't affect other puddles.
		_material = CreateSpillMaterial(_seed);
		_mesh = new MeshInstance3D
		{
			Name = "PuddleMesh",
			MaterialOverride = _material,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
		};
		AddChild(_mesh);
		// The mesh child must exist first, because RebuildDrapedMesh returns early without it.
		RebuildDrapedMesh();
		PushUniforms();
	}

	public override void _Process(double delta)
	{
		if (App.LaunchOptions.Headless || _material == null)
		{
			return;
		}

		float dt = Math.Max((float)delta, 0.0001f);
		// At 3.4 per second, a fresh spill at 0.18 reaches full spread in about 0.24 s.
		_spreadProgress = Mathf.MoveToward(_spreadProgress, 1f, dt * 3.4f);
		if (_fadingOut)
		{
			// Opacity falls linearly over _fadeDuration seconds, which is 10 s by default, and the
			// node is freed near zero.
			_scorchFade = Mathf.MoveToward(_scorchFade, 0f, dt / _fadeDuration);
			PushUniforms();
			if (_scorchFade <= 0.001f)
			{
				QueueFree();
			}

			return;
		}

		if (_burning)
		{
			// Scorch rises 0.25 per second, so a burning spill goes from 0.55 to 1 in 1.8 s.
			_scorch = Mathf.MoveToward(_scorch, 1f, dt * 0.25f);
		}

		PushUniforms();
	}

	private void PushUniforms()
	{
		if (_material == null)
		{
			return;
		}

		// Strength example: 0.325 L gives 0.5, and 0.65 L or more gives 1. During fade-out the
		// fuel is hidden entirely.
		float strength = _fadingOut ? 0f : Mathf.Clamp(_litres / 0.65f, 0f, 1f);
		_material.SetShaderParameter(Interned.Name("spread_progress"), _spreadProgress);
		_material.SetShaderParameter(Interned.Name("fuel_strength"), strength);
		_material.SetShaderParameter(Interned.Name("burning"), _burning ? 1f : 0f);
		_material.SetShaderParameter(Interned.Name("scorch"), _scorch);
		_material.SetShaderParameter(Interned.Name("opacity"), _scorchFade);
	}

	private void RebuildDrapedMesh()
	{
		if (_mesh == null)
		{
			return;
		}

		// Without a physics space the grid stays a flat square on the tangent plane.
		PhysicsDirectSpaceState3D? space = GetWorld3D()?.DirectSpaceState;
		Vector3 center = GlobalPosition;
		int cols = GridDivs + 1;
		int vertexCount = cols * cols;
		Vector3[] verts = new Vector3[vertexCount];
		Vector3[] normals = new Vector3[vertexCount];
		Vector2[] uv = new Vector2[vertexCount];

		// Steep surfaces, where the normal's Y is 0.35 or less, are draped as if flat. The
		// cross-product axis is switched when the tangent lies close to X, to avoid a degenerate
		// basis.
		Vector3 tangent = _normal.Y > 0.35f ? _normal : Vector3.Up;
		Vector3 tangentX = Math.Abs(tangent.X) < 0.9f
			? Vector3.Right.Cross(tangent).Normalized()
			: Vector3.Forward.Cross(tangent).Normalized();
		Vector3 tangentY = tangent.Cross(tangentX).Normalized();

		for (int zi = 0; zi < cols; zi++)
		{
			float z = zi / (float)GridDivs;
			// This maps grid indices to offsets from -radius to +radius. With radius 1, zi = 1
			// gives z = 0.25 and wz = -0.5.
			float wz = (z * 2f - 1f) * _radius;
			for (int xi = 0; xi < cols; xi++)
			{
				float x = xi / (float)GridDivs;
				float wx = (x * 2f - 1f) * _radius;
				int index = zi * cols + xi;
				Vector3 groundWorld = center + tangentX * wx + tangentY * wz;
				Vector3 local = tangentX * wx + tangentY * wz + tangent * SurfaceLift;
				Vector3 surfaceNormal = tangent;

				if (space != null)
				{
					// Each vertex casts straight down, from 0.9 above to 1.4 below the spot on the
					// tangent plane.
					Vector3 from = groundWorld + Vector3.Up * 0.9f;
					Vector3 to = groundWorld + Vector3.Down * 1.4f;
					RayHit hit = Rays.Cast(space, from, to, SurfaceMask);
					// Hits more than 1.25 above or below the centre are rejected, so walls or
					// ledges don't stretch the puddle.
					if (hit.Collided && Math.Abs((hit.Position - center).Y) < 1.25f)
					{
						surfaceNormal = hit.Normal.LengthSquared() > 0.01f ? hit.Normal.Normalized() : Vector3.Up;
						local = hit.Position - center + surfaceNormal * SurfaceLift;
					}
					else
					{
						// When no usable hit is found, the vertex falls back to terrain height.
						// The normal stays the tangent, and the plane position is kept if the
						// height is also out of range.
						WorldRuntime? runtime = WorldRuntime.Current;
						if (runtime != null)
						{
							float terrainY = runtime.HeightAt(groundWorld.X, groundWorld.Z);
							if (float.IsFinite(terrainY) && Math.Abs(terrainY - center.Y) < 1.25f)
							{
								local = new Vector3(groundWorld.X - center.X, terrainY - center.Y + SurfaceLift, groundWorld.Z - center.Z);
							}
						}
					}
				}

				verts[index] = local;
				normals[index] = surfaceNormal;
				uv[index] = new Vector2(x, z);
			}
		}

		// Each cell is split into two triangles, (a, c, b) and (b, c, d), with a as top-left and d
		// as bottom-right.
		int[] indices = new int[GridDivs * GridDivs * 6];
		int ii = 0;
		for (int row = 0; row < GridDivs; row++)
		{
			for (int col = 0; col < GridDivs; col++)
			{
				int a = row * cols + col;
				int b = a + 1;
				int c = a + cols;
				int d = c + 1;
				indices[ii++] = a;
				indices[ii++] = c;
				indices[ii++] = b;
				indices[ii++] = b;
				indices[ii++] = c;
				indices[ii++] = d;
			}
		}

		Godot.Collections.Array arrays = new Godot.Collections.Array();
		// The surface array needs a slot for every array type, with unused slots left null.
		arrays.Resize((int)Mesh.ArrayType.Max);
		arrays[(int)Mesh.ArrayType.Vertex] = verts;
		arrays[(int)Mesh.ArrayType.Normal] = normals;
		arrays[(int)Mesh.ArrayType.TexUV] = uv;
		arrays[(int)Mesh.ArrayType.Index] = indices;

		// An existing ArrayMesh is reused and cleared, so a rebuild replaces its surface rather
		// than adding another.
		ArrayMesh arrayMesh = _mesh.Mesh as ArrayMesh ?? new ArrayMesh();
		arrayMesh.ClearSurfaces();
		arrayMesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
		_mesh.Mesh = arrayMesh;
	}

	public static void SpawnIgnitionFlash(Node parent, Vector3 worldPos, float scale = 1f)
	{
		if (App.LaunchOptions.Headless || parent == null || !parent.IsInsideTree())
		{
			return;
		}

		Audio.Sfx.Play(Audio.SfxCue.FuelIgnite, worldPos);

		// The scale is clamped so light range and particle size stay within 0.7 to 1.8 times the
		// base values.
		float s = Mathf.Clamp(scale, 0.7f, 1.8f);
		Node3D flashRoot = new Node3D { Name = "FuelIgniteFlash" };
		parent.AddChild(flashRoot);
		// GlobalPosition is set after AddChild because it depends on the parent's transform.
		flashRoot.GlobalPosition = worldPos + Vector3.Up * 0.14f;

		OmniLight3D light = new OmniLight3D
		{
			Name = "FlashLight",
			LightColor = new Color(1f, 0.6f, 0.18f, 1f),
			LightEnergy = 7.5f * s,
			OmniRange = 12f * s,
			OmniAttenuation = 1.3f,
			ShadowEnabled = false
		};
		flashRoot.AddChild(light);

		ShaderMaterial burst = FireWind.CreateFlameMaterial(
			0.78f,
			3.6f,
			1.25f,
			0.9f,
			0.55f,
			0.25f,
			0.35f,
			true,
			true,
			0f,
			0,
			0.9f * s,
			1f,
			false);
		CpuParticles3D vapour = new CpuParticles3D
		{
			Name = "VapourBurst",
			Mesh = new QuadMesh { Size = new Vector2(0.75f * s, 0.95f * s) },
			MaterialOverride = burst,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			LocalCoords = false,
			OneShot = true,
			Explosiveness = 0.88f,
			Amount = 12,
			Lifetime = 0.45,
			EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
			EmissionSphereRadius = 0.4f * s,
			Direction = Vector3.Up,
			Spread = 55f,
			InitialVelocityMin = 1.4f,
			InitialVelocityMax = 3.2f * s,
			Gravity = new Vector3(0f, 2.2f, 0f),
			DampingMin = 1.5f,
			DampingMax = 2.6f,
			ScaleAmountMin = 0.7f,
			ScaleAmountMax = 1.35f,
			Emitting = true
		};
		flashRoot.AddChild(vapour);

		// The light fades over 0.42 s, then 0.35 s passes before the root frees itself. That is
		// about 0.77 s in all, long enough for the 0.45 s particles.
		Tween tween = flashRoot.CreateTween();
		tween.TweenProperty(light, "light_energy", 0f, 0.42f).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
		tween.TweenInterval(0.35);
		tween.TweenCallback(Callable.From(flashRoot.QueueFree));
	}

	/// <summary>
	/// Match-start fx: warm flare + a few ember sparks, plus a positional strike cue.
	/// </summary>
	public static void SpawnMatchFlash(Node parent, Vector3 worldPos)
	{
		if (App.LaunchOptions.Headless || parent == null || !parent.IsInsideTree())
		{
			return;
		}

		Audio.Sfx.Play(Audio.SfxCue.MatchStrike, worldPos);

		Node3D flash = new Node3D { Name = "MatchStrikeFx" };
		parent.AddChild(flash);
		flash.GlobalPosition = worldPos + Vector3.Up * 0.08f;

		OmniLight3D light = new OmniLight3D
		{
			Name = "MatchLight",
			LightColor = new Color(1.0f, 0.68f, 0.25f, 1f),
			LightEnergy = 2.8f,
			OmniRange = 4.5f,
			OmniAttenuation = 1.4f,
			ShadowEnabled = false
		};
		flash.AddChild(light);

		ShaderMaterial embers = FireWind.CreateSparkMaterial(4f, 22f, 0, 0.8f, true);
		CpuParticles3D sparks = new CpuParticles3D
		{
			Name = "MatchSparks",
			Mesh = new QuadMesh { Size = new Vector2(0.025f, 0.025f) },
			MaterialOverride = embers,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			LocalCoords = false,
			OneShot = true,
			Explosiveness = 0.92f,
			Amount = 14,
			Lifetime = 0.32,
			Direction = Vector3.Up,
			Spread = 75f,
			InitialVelocityMin = 0.8f,
			InitialVelocityMax = 2.4f,
			Gravity = new Vector3(0f, -6.5f, 0f),
			ScaleAmountMin = 0.6f,
			ScaleAmountMax = 1.1f,
			Emitting = true
		};
		flash.AddChild(sparks);

		Tween tween = flash.CreateTween();
		// The light fades over 0.5 s, then waits 0.15 s before freeing. The 0.32 s sparks finish
		// well inside that time.
		tween.TweenProperty(light, "light_energy", 0f, 0.5).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
		tween.TweenInterval(0.15);
		tween.TweenCallback(Callable.From(flash.QueueFree));
	}
}
