using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Streaming;

namespace Zalteno.Core.World.Building;

/// <summary>Makes glass glow like a window at night without a real light behind every pane.</summary>
/// <remarks>
/// A small pool of SpotLight3D lamps is handed out to the glazed panes nearest the camera, a few
/// times a second. Each lamp sits just inside its pane, aimed inward and a little down. It fades
/// with distance and takes its colour and strength from the sky and ambient light. Indoors, a pane
/// with a wall between it and the eye gets no lamp.
/// </remarks>
public sealed partial class WindowLights : Node3D
{
	public const string NodeName = "WindowLights";

	/// <summary>
	/// Every glazed opening, registered where the glass is made. Panes whose owner has been freed
	/// are pruned a few at a time from a cursor, and also when a search reaches them.
	/// </summary>
	private static readonly List<Pane> Panes = [];

	/// <summary>
	/// A pane with a baked pose. Its inward side is the one facing <paramref name="roomCentre"/>,
	/// judged along the pane's Z axis.
	/// </summary>
	public static void AddPane(Node3D owner, Transform3D world, Vector3 roomCentre)
	{
		// The side with open air, judged by which way the pane faces ("Z"): the sign of the room
		// centre's offset along the pane's normal. One sign serves every wall direction, since the
		// comparison uses a dot product along the normal rather than an axis.
		var normal = world.Basis.Z;
		// An edge-on pane, with a dot product of exactly zero, counts as facing +Z. A baked pane
		// therefore always has Inside 1 or -1 and never goes through RoomSide.
		int inside = (roomCentre - world.Origin).Dot(normal) >= 0 ? 1 : -1;
		Panes.Add(new Pane { Owner = owner,
			Local = owner.GlobalTransform.AffineInverse() * world,
			IsStatic = true, WorldOrigin = world.Origin,
			WorldInward = (normal * inside).Normalized(), Inside = inside });
	}

	/// <summary>
	/// A pane whose owner moves or swaps, which a baked transform cannot describe. The lamp is
	/// re-aimed from <paramref name="piece"/>'s own transform instead, and its inward side is
	/// worked out later from the world around it.
	/// </summary>
	public static void AddPane(Node3D piece, Transform3D local)
	{
		// Inside starts at 0 and CheckedAt at negative infinity, so the first search that finds
		// this pane in reach asks RoomSide at once.
		Panes.Add(new Pane { Owner = piece, Local = local });
	}
	private const int PoolSize = 12;
	private const float Reach = 32f;
	private const float FadeFrom = 24f;
	private const float Interval = 0.25f;
	private const float FadeRate = 2.5f;

	private readonly List<Lamp> _lamps = [];
	private readonly List<(float Distance, Pane Pane)> _near = [];
	private readonly HashSet<Pane> _chosen = [];
	private readonly Queue<Lamp> _free = [];
	private int _pruneCursor;
	private float _timer;

	public override void _Ready()
	{
		for (int i = 0; i < PoolSize; i++)
		{
			var light = new SpotLight3D
			{
				Name = $"Window{i}",
				Visible = false,
				ShadowEnabled = false,
				ShadowBias = 0.05f,
				ShadowNormalBias = 1f,
				SpotRange = 10f,
				SpotAngle = 70f,
				SpotAttenuation = 1.2f,
				SpotAngleAttenuation = 1.3f,
				LightSpecular = 0.08f,
				LightIndirectEnergy = 0f,
				LightVolumetricFogEnergy = 0f,
				TopLevel = true
			};
			AddChild(light);
			_lamps.Add(new Lamp { Light = light });
		}
	}

	/// <summary>
	/// Panes is static and shared by every instance, so this empties the registry for any
	/// WindowLights created later too.
	/// </summary>
	public override void _ExitTree() => Panes.Clear();
	// A pane is only lit while it is near the camera, so what is paid for is the pool, whatever
	// the number of panes.
	private const float Strength = 3.8f;

	public override void _Process(double delta)
	{
		float dt = (float)delta;
		UpdateGlassLighting();
		var camera = GetViewport()?.GetCamera3D();
		if (camera is null) return;
		Vector3 eye = camera.GlobalPosition;
		_timer -= dt;
		if (_timer <= 0f)
		{
			_timer = Interval;
			Choose(eye);
		}
		// Every lamp shares one colour and strength, read from the sky this frame.
		var (glassColour, glassAmbient) = SkyLight();
		foreach (var lamp in _lamps)
		{
			// A lamp whose Next differs from its Pane fades out first. It takes the new pane only
			// once Fade hits 0, so a handover costs up to 1 / FadeRate = 0.4 s dark.
			bool wanted = lamp.Pane is not null && lamp.Pane == lamp.Next && GodotObject.IsInstanceValid(lamp.Pane.Owner);
			// Glides out rather than cutting, so a pane does not blink off each time the pool
			// hands its lamp elsewhere.
			lamp.Fade = Mathf.MoveToward(lamp.Fade, wanted ? 1f : 0f, FadeRate * dt);
			// The pose is set only here, while the lamp is dark. A lit lamp keeps its pose for as
			// long as it stays lit.
			if (lamp.Fade <= 0f)
			{
				lamp.Pane = lamp.Next;
				lamp.Light.Visible = false;
				if (lamp.Pane is null || !GodotObject.IsInstanceValid(lamp.Pane.Owner)) { lamp.Pane = null; continue; }
				// Static panes aim from their baked pose; live ones from their piece's current
				// transform, since that is what moves them.
				if (lamp.Pane.IsStatic)
				{
					// Adding 0.18 down to a unit inward vector tilts the beam about 10 degrees
					// below level. The lamp sits 0.22 behind the glass.
					var inward = (lamp.Pane.WorldInward + Vector3.Down * 0.18f).Normalized();
					lamp.Light.GlobalTransform = new Transform3D(Basis.LookingAt(inward, Vector3.Up),
						lamp.Pane.WorldOrigin + lamp.Pane.WorldInward * 0.22f);
				}
				else
				{
					Transform3D piece = lamp.Pane.Owner.GlobalTransform * lamp.Pane.Local;
					Vector3 inward = (piece.Basis.Z * lamp.Pane.Inside).Normalized();
					var aim = (inward + Vector3.Down * 0.18f).Normalized();
					lamp.Light.GlobalTransform = new Transform3D(Basis.LookingAt(aim, Vector3.Up), piece.Origin + inward * 0.22f);
				}
			}
			float distance = (float)lamp.Light.GlobalPosition.DistanceTo(eye);
			// Full strength up to 24 m, nothing from 32 m. At 28 m the smoothstep gives 0.5, so
			// near is 0.5.
			float near = 1f - Mathf.SmoothStep(FadeFrom, Reach, distance);
			// For example, 3.8 × ambient 0.5 × fade 1 × near 1 gives 1.9.
			float energy = Strength * glassAmbient * lamp.Fade * near;
			lamp.Light.Visible = energy > 0.01f; lamp.Light.LightEnergy = energy;
			lamp.Light.LightColor = glassColour;
		}
	}

	private void Choose(Vector3 eye)
	{
		// The pool takes the NEAREST panes, not the first found. Panes whose building has gone
		// come out here, sparingly: the list is pruned from a cursor, a bounded number of checks
		// per call, rather than by walking all of it.
		for (int probed = 0; Panes.Count > 0 && probed < 64; probed++)
		{
			// Removals shrink the list, so the cursor wraps here. With fewer than 64 panes, one
			// call may check some panes twice.
			if (_pruneCursor >= Panes.Count) _pruneCursor = 0;
			var pane = Panes[_pruneCursor];
			// No owner: the building is gone, and the pane with it. The cursor is left in place: the
			// swap-remove put the list's last pane at THIS index, and it has not been checked yet.
			if (!GodotObject.IsInstanceValid(pane.Owner) || pane.Owner.IsQueuedForDeletion())
			{
				int last = Panes.Count - 1;
				Panes[_pruneCursor] = Panes[last];
				Panes.RemoveAt(last);
			}
			else _pruneCursor++;
		}
		// At speed, or aloft, every lamp is released.
		if (TravelDetail.Speed > 35f || TravelDetail.Aloft > 0.7f)
		{
			// Clearing Next makes every lamp fade out over up to 0.4 s rather than vanish.
			foreach (var lamp in _lamps) lamp.Next = null;
			return;
		}

		_near.Clear();
		double now = Time.GetTicksMsec() / 1000.0;
		var controller = CelestialController.Instance;
		bool indoors = controller is not null && controller.Indoors > 0.45f;
		var space = GetWorld3D()?.DirectSpaceState;
		const float maxSquared = Reach * Reach;
		// The loop runs backwards so a swap-remove at i pulls in a pane from the end that has
		// already been visited. Each pane is then seen once per call.
		for (int i = Panes.Count - 1; i >= 0; i--)
		{
			var pane = Panes[i];
			float d2 = 0f;
			if (pane.IsStatic)
			{
				// The cheap screen first: nearly every pane is out of reach at any moment.
				var at = pane.WorldOrigin;
				float dx = at.X - eye.X, dy = at.Y - eye.Y, dz = at.Z - eye.Z;
				d2 = dx * dx + dy * dy + dz * dz;
				if (d2 > maxSquared) continue;
			}
			// No owner any more: its building was freed since the last prune.
			if (!GodotObject.IsInstanceValid(pane.Owner) || pane.Owner.IsQueuedForDeletion())
			{
				int last = Panes.Count - 1;
				Panes[i] = Panes[last];
				Panes.RemoveAt(last);
				continue;
			}
			// GlobalTransform needs the owner in the tree. A detached owner's pane is kept but
			// skipped until it returns.
			if (!pane.Owner.IsInsideTree()) continue;
			// A live pane's position is read only after its owner has been found valid and in the
			// tree.
			if (!pane.IsStatic)
			{
				var at = pane.Owner.GlobalTransform * pane.Local.Origin;
				float dx = at.X - eye.X, dy = at.Y - eye.Y, dz = at.Z - eye.Z;
				d2 = dx * dx + dy * dy + dz * dz;
				if (d2 > maxSquared) continue;
			}
			float distance = Mathf.Sqrt(d2);
			// A pane whose inward side is still unknown asks the world again, at most every
			// eight seconds.
			if (pane.Inside == 0 && now - pane.CheckedAt > 8.0)
			{
				pane.CheckedAt = now;
				pane.Inside = RoomSide(pane.Owner.GlobalTransform * pane.Local);
			}
			// An undecided pane never gets a lamp. It is asked again after 8 s.
			if (pane.Inside == 0) continue;
			// No lamp behind a pane that has a wall between it and the eye: a coarse check against
			// what is rarely more than a couple of blocks away.
			if (indoors && space is not null)
			{
				Vector3 normal; Vector3 origin;
				if (pane.IsStatic)
				{
					origin = pane.WorldOrigin; normal = pane.WorldInward;
				}
				else
				{
					Transform3D piece = pane.Owner.GlobalTransform * pane.Local;
					origin = piece.Origin;
					normal = (piece.Basis.Z * pane.Inside).Normalized();
				}
				// Out past the wall on the lamp's side rather than in the face of it, or the ray
				// below would stop on the pane's own wall.
				var pointOfView = origin + normal * 0.25f;
				if (Rays.Cast(space, eye, pointOfView, 8257u).Collided) continue;
			}
			_near.Add((distance, pane));
		}
		_near.Sort((a, b) => a.Distance.CompareTo(b.Distance));
		int count = Mathf.Min(PoolSize, _near.Count);
		_chosen.Clear();
		for (int i = 0; i < count; i++) _chosen.Add(_near[i].Pane);
		// A lamp keeps its pane where it can; the ones that come free are given the panes that
		// are left.
		_free.Clear();
		foreach (var lamp in _lamps)
		{
			// Remove succeeds only while the lamp's pane is still among the nearest. The pane then
			// leaves the set, so no pane goes to two lamps.
			if (lamp.Pane is not null && _chosen.Remove(lamp.Pane)) lamp.Next = lamp.Pane;
			else _free.Enqueue(lamp);
		}
		foreach (var lamp in _free)
		{
			Pane? pane = null;
			// HashSet order is unspecified, so free lamps take the remaining panes in no
			// particular order.
			foreach (var candidate in _chosen) { pane = candidate; break; }
			if (pane is not null) _chosen.Remove(pane);
			// And the ones left over turn off, if the area empties of panes.
			lamp.Next = pane;
		}
	}

	/// <summary>
	/// The inward side of the pane along its Z axis (1 or -1), or 0 when neither side is decidable.
	/// Each side is scored by whether a ray up and a ray straight out from just beyond the glass
	/// hit anything; the more enclosed side is the inside.
	/// </summary>
	private int RoomSide(Transform3D pane)
	{
		var space = GetWorld3D()?.DirectSpaceState;
		int Score(float side)
		{
			var normal = pane.Basis.Z.Normalized() * side;
			// The rays start 0.8 m out from the glass, clear of the pane's own wall.
			var sill = pane.Origin + normal * 0.8f;
			int score = 0;
			// Inside, a ceiling is found above; outside, up is usually open sky.
			if (Rays.Cast(space, sill, sill + Vector3.Up * 6f, 8257u).Count > 0) score++;
			if (Rays.Cast(space, sill, sill + normal * 6f, 8257u).Count > 0) score++;
			return score;
		}
		if (space is null) return 0;
		// A tie makes no call rather than guessing.
		int inside = Score(1f), outside = Score(-1f);
		// For example, +Z scoring 2 and -Z scoring 1 gives 1, meaning +Z is inward.
		return inside == outside ? 0 : inside < outside ? -1 : 1;
	}

	/// <summary>
	/// The colour and strength shared by every lamp: the ambient colour's hue, its luminance, and
	/// while the sun is up a share of the sun's energy and colour.
	/// </summary>
	private (Color Colour, float Ambient) SkyLight()
	{
		var sky = GetViewport()?.World3D?.Environment;
		if (sky is null) return (Colors.White, 0f);
		var colour = sky.AmbientLightColor;
		// Dividing by the brightest channel keeps the hue at full value. Ambient (0.2, 0.4, 0.1)
		// becomes (0.5, 1, 0.25), with luma about 0.336.
		float strength = Mathf.Max(colour.R, Mathf.Max(colour.G, colour.B));
		// A near-black ambient yields no lamp strength, and it also avoids dividing by almost
		// zero.
		if (strength <= 0.0001f) return (Colors.White, 0f);
		float luma = colour.R * 0.2126f + colour.G * 0.7152f + colour.B * 0.0722f;
		colour /= strength;

		// While the sun is up, its own light joins the ambient, faded as it nears the horizon
		// and dimmed by an eclipse.
		float directional = 0f;
		var celestial = CelestialController.Instance;
		if (celestial is not null)
		{
			float sunHeight = (float)celestial.SunDirection.Y;
			// sunFade is 0 at a sun height of -0.05 or below and 1 at 0.15 or above.
			float sunFade = Mathf.SmoothStep(-0.05f, 0.15f, sunHeight);
			// A full eclipse still leaves 10 %.
			float covered = Mathf.Lerp(1f, 0.1f, celestial.LiveEclipseFactor);
			if (celestial.SunActive)
			{
				directional = celestial.SunEnergy * 0.25f * sunFade * covered;
				colour = colour.Lerp(celestial.SunColor, 0.25f);
			}
		}
		else
		{
			// No controller: an estimate from the ambient's brightness stands in.
			directional = Mathf.Clamp(luma * 2f, 0f, 1f) * 0.35f;
		}

		// Without SDFGI the lamps are held to a fraction of their strength.
		float feature = sky.SdfgiEnabled ? 1f : 0.55f;
		// For example, luma 0.336 with no sun and no SDFGI gives 0.336 × 0.55 ≈ 0.185.
		return (colour, (luma + directional) * feature);
	}

	/// <summary>
	/// Passes the current ambient light, the sun's or moon's light, how much direct light reaches
	/// the ground, and how far indoors the camera is on to the glass materials.
	/// </summary>
	private void UpdateGlassLighting()
	{
		Color ambient = Colors.White;
		float ambientEnergy = 0f;
		Color lightColor = new(1f, 0.95f, 0.85f, 1f); // warm default
		float lightEnergy = 0f;
		float directFactor = 1f;
		float indoors = 0f;

		var env = GetViewport()?.World3D?.Environment;
		if (env is not null)
		{
			ambient = env.AmbientLightColor;
			ambientEnergy = env.AmbientLightEnergy;
		}

		var celestial = CelestialController.Instance;
		if (celestial is not null)
		{
			indoors = celestial.Indoors;
			float sunHeight = (float)celestial.SunDirection.Y;
			// Direct light ramps from 0 to 1 as the sun height goes from -0.08 to 0.08.
			directFactor = Mathf.SmoothStep(-0.08f, 0.08f, sunHeight);
			directFactor *= Mathf.Lerp(1f, 0.1f, celestial.LiveEclipseFactor);

			if (celestial.SunActive)
			{
				lightColor = celestial.SunColor;
				lightEnergy = celestial.SunEnergy;
			}
			else
			{
				var moon = celestial.MoonLight;
				if (moon is not null && moon.Visible)
				{
					lightColor = moon.LightColor;
					lightEnergy = moon.LightEnergy * 0.1f;
				}
			}
		}
		else
		{
			// Fallback gradient when the celestial controller is unavailable:
			float luma = ambient.R * 0.2126f + ambient.G * 0.7152f + ambient.B * 0.0722f;
			directFactor = Mathf.Clamp(luma * 2f, 0f, 1f);
			// directFactor above 0.1 means ambient luma above 0.05.
			lightEnergy = directFactor > 0.1f ? 1f : 0f;
		}

		BuildingMaterials.UpdateGlassLighting(ambient, ambientEnergy, lightColor, lightEnergy, directFactor, indoors);
	}

	private sealed class Pane
	{
		public required Node3D Owner;
		public required Transform3D Local;			// relative to the owner
		public bool IsStatic;						// pose is baked; WorldOrigin and WorldInward are final
		public Vector3 WorldOrigin;
		public Vector3 WorldInward;
		public int Inside;
		public double CheckedAt = double.NegativeInfinity;
	}

	private sealed class Lamp
	{
		public required SpotLight3D Light;
		public Pane? Pane;
		public Pane? Next;
		public float Fade;
	}
}
