using Godot;

namespace Zalteno.Core.World.Streaming;

/// <summary>
/// Camera travel state: height above the ground below, and ground speed and velocity, smoothed
/// (time constant `SpeedEase`). Detail cuts that scale with travel read it through `Keep`,
/// `KeepAloft` and `GroundReach`.
/// </summary>
public static class TravelDetail
{
    /// A ground step longer than this in one update is a teleport, not speed.
    private const float TeleportMetres = 50f;

    /// Camera height over the ground below, metres; 0 until the first update.
    public static float Height { get; private set; }

    /// Camera speed along the ground, metres/second, smoothed.
    public static float Speed { get; private set; }

    /// Camera velocity along the ground (x/z), metres/second, smoothed; zeroed on a teleport.
    public static Vector2 Velocity { get; private set; }

    /// Where the camera will be after `seconds` at its current velocity, at most `LookaheadMax`
    /// metres ahead of `from`.
    public static Vector2 Ahead(Vector2 from, float seconds) => from + (Velocity * seconds).LimitLength(LookaheadMax);

    /// <summary>
    /// Caps lookahead so a fast camera doesn't stream far-off ground; 40 m/s over 5 s would be 200
    /// m and is cut to 150.
    /// </summary>
    private const float LookaheadMax = 150f;

    private const float SpeedEase = 0.5f;

    private static Vector3? _last;

    /// `Keep`, applied in proportion to `Aloft`: 1 on the ground, `Keep` fully once high.
    public static float KeepAloft(float from, float to, float least)
        => Mathf.Lerp(1f, Keep(from, to, least), Aloft);

    /// 1 at ground speeds up to `from`, easing to `least` at `to` and beyond.
    public static float Keep(float from, float to, float least)
        => Mathf.Lerp(1f, least, Mathf.SmoothStep(from, to, Speed));

    /// How high the camera is: 0 up to 8 m above the ground, rising smoothly to 1 at 30 m.
    public static float Aloft =>
        Mathf.SmoothStep(8f, 30f, Height);

    /// The horizontal reach of a sphere of radius `distance` centred `Height` above the ground:
    /// `sqrt(distance² − Height²)`, or 0 if the sphere doesn't reach the ground at all.
    public static float GroundReach(float distance)
        => Mathf.Sqrt(Mathf.Max(0f, distance * distance - Height * Height));

    /// Takes this frame's camera position and the ground height below it.
    internal static void Update(Vector3 camera, float ground, float dt)
    {
        // A zero or negative step would divide by zero and leave the smoothing undefined.
        if (dt <= 0f) return;

        // Clamped to 0 so a camera below the sampled ground counts as on it.
        Height = Mathf.Max(0f, camera.Y - ground);
        if (_last is Vector3 last)
        {
            var moved = new Vector2(camera.X - last.X, camera.Z - last.Z);
            float step = moved.Length();
            // A longer step keeps the last speed but drops velocity, so lookahead doesn't shoot
            // along the jump.
            if (step < TeleportMetres)
            {
                // Frame-rate-independent easing: at 60 fps, 1 − e^(−0.0167/0.5) ≈ 0.033 of the way
                // toward the new value each frame.
                float ease = 1f - Mathf.Exp(-dt / SpeedEase);
                Speed = Mathf.Lerp(Speed, step / dt, ease);
                Velocity = Velocity.Lerp(moved / dt, ease);
            }
            else
            {
                Velocity = Vector2.Zero;
            }
        }
        // Stored even after a teleport, so the next frame measures from the new place.
        _last = camera;
    }
}
