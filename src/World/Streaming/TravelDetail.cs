using Godot;

namespace Zalteno.Core.World.Streaming;

/// <summary>
/// <b>The one place the world's reach rules are decided.</b> Trees, hedges, shrubs,
/// post-ground scatter, grass, collision and the build budget are all streaming COSTS that
/// grow with the square of the radius. This turns the camera's own motion into the single
/// number they share, so the world shrinks for a viewer who is hurtling and widens back for
/// one who stops. One measured value, shaped once, read by everyone.
/// </summary>
public static class TravelDetail
{
	/// <summary>The longest look-ahead the game takes, in metres.</summary>
	private const float LookaheadMax = 150f;

	/// <summary>A jump in the focus position of this many metres or more in one update is
	/// taken as a teleport — respawn, reset, a warp — not as speed. It is not fed into the
	/// measured speed, and the velocity is cleared.</summary>
	private const float TeleportMetres = 50f;

	/// <summary>Time constant, in seconds, over which the measured speed and velocity settle
	/// to a new value.</summary>
	private const float SpeedEase = 0.5f;

	/// <summary>
	/// Eased ground speed of the focus, metres per second.
	/// </summary>
	public static float Speed { get; private set; }

	/// <summary>Camera height above the ground, never negative.</summary>
	public static float Height { get; private set; }

	/// <summary>
	/// Stays at 1/60 until the first update with a positive dt.
	/// </summary>
	public static float LastDt { get; private set; } = 1f / 60f;

	private static Vector3? _last;

	/// <summary>Velocity along the ground, metres per second each way. The vector the
	/// look-ahead cuts are made along; zero after a teleport.</summary>
	public static Vector2 Velocity { get; private set; }

	/// <summary>0 near the ground, rising smoothly to 1 between 8 m and 30 m of height.</summary>
	public static float Aloft => Mathf.SmoothStep(8f, 30f, Height);

	/// <summary>
	/// Where the viewer is heading: <paramref name="from"/> moved along <see cref="Velocity"/>
	/// for <paramref name="seconds"/>, the offset capped at the longest look-ahead.
	/// </summary>
	public static Vector2 Ahead(Vector2 from, float seconds) =>
		from + (Velocity * seconds).LimitLength(LookaheadMax);

	internal static void Update(Vector3 camera, float ground, float dt)
	{
		Update(camera, camera, ground, dt);
	}

	internal static void Update(Vector3 camera, Vector3 focus, float ground, float dt)
	{
		// A zero or negative step is ignored entirely, since speed divides by it.
		if (dt <= 0) return;
		LastDt = dt;
		Height = Mathf.Max(0, camera.Y - ground);
		// The first update only records the focus, because speed needs two positions.
		if (_last is Vector3 previous)
		{
			// Ground plane only, so climbing or falling adds nothing.
			float moved = new Vector2(focus.X - previous.X, focus.Z - previous.Z).Length();
			// A teleport zeroes velocity but leaves the eased speed where it was.
			if (moved < TeleportMetres)
			{
				// Independent of frame rate. At dt 1/60 the blend is about 0.033, and after 0.5 s
				// a step change is about 63% absorbed.
				float blend = 1 - Mathf.Exp(-dt / SpeedEase);
				Speed = Mathf.Lerp(Speed, moved / dt, blend);
				Velocity = Velocity.Lerp(new Vector2(focus.X - previous.X, focus.Z - previous.Z) / dt, blend);
			} else Velocity = Vector2.Zero;
		}
		_last = focus;
		float factor = ClutterFactor(Speed, Aloft);
		// The clutter factor drops at once. It rises only after 1.5 s at or below 20 m/s, then by
		// at most 0.8 per second, so a full recovery from 0 takes another 1.25 s.
		if (factor < _clutterFactor)
		{
			_clutterFactor = factor;
			_clutterCalm = 0;
		}
		else if (factor > _clutterFactor)
		{
			if (Speed <= ClutterCalmSpeed)
			{
				_clutterCalm = Mathf.Min(_clutterCalm + dt, ClutterCalmSeconds);
				if (_clutterCalm >= ClutterCalmSeconds)
					_clutterFactor = Mathf.MoveToward(_clutterFactor, factor, .8f * dt);
			}
			else
			{
				_clutterCalm = 0;
			}
		}
		else if (Speed <= ClutterCalmSpeed) _clutterCalm = Mathf.Min(_clutterCalm + dt, ClutterCalmSeconds);
	}

	/// <summary>
	/// 1 at or below <c>from</c> speed, the caller-chosen <c>least</c> at or above <c>to</c>,
	/// with a smooth join in between rather than a linear ramp. Above the last edge it holds
	/// <c>least</c>, so no caller is asked for less than its own floor by SPEED.
	/// </summary>
	public static float Keep(float from, float to, float least) =>
		Mathf.Lerp(1f, least, Mathf.SmoothStep(from, to, Speed));

	/// <summary>The same falloff, applied only as far as <see cref="Aloft"/> — a viewer on the
	/// ground keeps everything.</summary>
	public static float KeepAloft(float from, float to, float least) =>
		Mathf.Lerp(1f, Keep(from, to, least), Aloft);

	/// <summary>
	/// One radius every tree stream uses. It falls off with speed, and further with speed
	/// while aloft, but never below <see cref="TreeFloor"/> (or the asked radius, if smaller).
	/// </summary>
	public static float TreeRange(float asked, float speed, float aloft)
	{
		// Example: asked 200 at 60 m/s on the ground gives 120. Fully aloft at 140 m/s it gives
		// 200 × 0.6 × 0.8 = 96. Asked 120 in that state would give 57.6 but holds at the 90 m
		// floor.
		float speedFactor = Mathf.Lerp(1f, .6f, Mathf.SmoothStep(25f, 60f, speed));
		// The aloft reduction itself comes in with speed, between 60 and 140 m/s.
		float height = Mathf.SmoothStep(60f, 140f, speed);
		float heightFactor = Mathf.Lerp(1f, Mathf.Lerp(1f, .8f, height), aloft);
		return Mathf.Max(asked * speedFactor * heightFactor, Mathf.Min(asked, TreeFloor));
	}

	/// <summary><see cref="TreeRange"/> at the current speed and height.</summary>
	public static float TreeRangeNow(float asked) => TreeRange(asked, Speed, Aloft);

	/// <summary>Horizontal reach on the ground of a sphere of the given radius around the camera.</summary>
	public static float GroundReach(float distance) =>
		Mathf.Sqrt(Mathf.Max(0f, distance * distance - Height * Height));

	/// <summary>Lowest terrain LOD allowed at this speed and height. A level already in use
	/// holds until lower thresholds are crossed, so the choice does not flicker.</summary>
	public static int TerrainMinLod(float speed, float height, int current = 0)
	{
		// Level 2 is entered at 35 m and 85 m/s, and held down to 28 m and 72 m/s. Level 1 is
		// entered at 18 m and 45 m/s, and held to 14 m and 36 m/s. Losing level 2 falls through to
		// the level 1 hold.
		if (current >= 2)
		{
			if (height >= 28f && speed >= 72f) return 2;
		}
		else if (height >= 35f && speed >= 85f) return 2;
		if (current >= 1)
		{
			if (height >= 14f && speed >= 36f) return 1;
		}
		else if (height >= 18f && speed >= 45f) return 1;
		return 0;
	}

	/// <summary>Lowest grass LOD allowed at this speed, with the same hold as
	/// <see cref="TerrainMinLod"/>.</summary>
	public static int GrassMinLod(float speed, int current = 0)
	{
		// Level 2 is entered at 27 m/s and held to 23. Level 1 is entered at 17 and held to 13.
		if (current >= 2)
		{
			if (speed >= 23f) return 2;
		}
		else if (speed >= 27f) return 2;
		if (current >= 1)
		{
			if (speed >= 13f) return 1;
		}
		else if (speed >= 17f) return 1;
		return 0;
	}

	public const float ClutterCalmSpeed = 20f, ClutterCalmSeconds = 1.5f;

	private static float _clutterFactor = 1f;
	private static float _clutterCalm = ClutterCalmSeconds;
	private static float ClutterFactor(float speed, float aloft)
	{
		// At 35 m/s on the ground the factor is 0.725, and at 75 m/s or more it is 0.
		float slow = Mathf.Lerp(1f, .45f, Mathf.SmoothStep(ClutterCalmSpeed, 50f, speed));
		float fast = Mathf.Lerp(1f, 0f, Mathf.SmoothStep(50f, 75f, speed));
		float height = Mathf.Lerp(1f, Mathf.Lerp(1f, 0f, Mathf.SmoothStep(38f, 58f, speed)), aloft);
		return slow * fast * height;
	}

	/// <summary>Base radius, scaled by the eased clutter factor, limited to the ground actually
	/// below the camera.</summary>
	public static float GroundClutterReach(float baseRadius) =>
		Mathf.Sqrt(Mathf.Max(0f, Mathf.Pow(baseRadius * _clutterFactor, 2f) - Height * Height));

	/// <summary>Pure variant of <see cref="GroundClutterReach(float)"/>'s chord formula for tests.</summary>
	public static float GroundClutterReach(float baseRadius, float speed, float height, float aloft)
	{
		float radius = baseRadius * ClutterFactor(speed, aloft);
		return Mathf.Sqrt(Mathf.Max(0f, Mathf.Pow(radius, 2f) - height * height));
	}

	/// <summary>Whether only tree impostors should be shown; a current choice holds until
	/// lower thresholds are crossed.</summary>
	public static bool ShouldUseTreeImpostorsOnly(float speed, float height, bool current)
	{
		// Entered at 55 m/s and 25 m, and held until speed drops below 42 or height below 18.
		if (!current) return speed >= 55f && height >= 25f;
		return speed >= 42f && height >= 18f;
	}

	/// <summary>Whether only town proxies should be shown; a current choice holds until
	/// lower thresholds are crossed.</summary>
	public static bool ShouldUseTownProxiesOnly(float speed, float height, bool current)
	{
		if (!current) return speed >= 75f && height >= 45f;
		return speed >= 62f && height >= 36f;
	}

	/// <summary>Tree radius that travel can never reduce below (unless less was asked for).</summary>
	public const float TreeFloor = 90f;
}
