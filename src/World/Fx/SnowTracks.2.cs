using System.Runtime.CompilerServices;
using Godot;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.World.Fx;

/// <summary>
/// Footprints in snow. A fixed pool of <see cref="Decal"/>s is reused round-robin. Each
/// print's albedo and normal textures are generated once per foot from an elliptical
/// depth field with a raised rim around it. The decal is oriented along the direction
/// of travel. Prints fade over a depth-dependent hold, on a clock that runs faster in
/// snowfall, and they fade out as the lying snow under them thins.
/// </summary>
public sealed partial class SnowTracks : Node3D
{
    public const string NodeName = nameof(SnowTracks);

    /// <summary>Number of pooled decals; when the pool wraps, the oldest slot is reused.</summary>
    private const int PoolSize = 112;

    /// <summary>Prints farther than this from the camera are not laid, metres.</summary>
    private const float LayRange = 70f;

    /// <summary>Below this lying depth no print is laid.</summary>
    private const float MinDepth = 0.03f;

    /// <summary>Depth at which a print reaches full prominence.</summary>
    private const float FullDepth = 0.3f;

    /// <summary>Lying depth assumed wherever the ground itself is snow (see <see cref="Lying"/>).</summary>
    private const float GroundDepth = 0.1f;

    /// <summary>Extra clock rate at full snowfall, on top of real time.</summary>
    private const float FallSpeedup = 6f;

    /// <summary>Print width before scaling, metres.</summary>
    private const float DecalWidth = 0.3f;

    /// <summary>Print length before scaling, metres.</summary>
    private const float DecalLength = 0.4f;

    /// <summary>Height of the projection box, metres.</summary>
    private const float DecalHeight = 0.5f;

    private readonly Decal[] _decals = new Decal[PoolSize];
    private readonly float[] _born = new float[PoolSize];
    private readonly float[] _hold = new float[PoolSize];
    private readonly float[] _weight = new float[PoolSize];
    private readonly float[] _shown = new float[PoolSize];
    private readonly bool[] _ground = new bool[PoolSize];
    private readonly bool[] _live = new bool[PoolSize];
    private int _next;

    /// <summary>The live instance, or null.</summary>
    public static SnowTracks Current { get; private set; }

    /// <summary>The snowfall-scaled clock the holds run on, seconds.</summary>
    public static float Clock { get; private set; }

    /// <summary>
    /// How prominent a print is: depth over <see cref="FullDepth"/>, clamped to 0.2..1.
    /// </summary>
    public static float Prominence(float depth) => Mathf.Clamp(depth / FullDepth, 0.2f, 1f);

    /// <summary>
    /// How long a print holds on <see cref="Clock"/>, seconds: 45 s light to 220 s deep.
    /// </summary>
    public static float Hold(float depth) => Mathf.Lerp(45f, 220f, Prominence(depth));

    /// <summary>
    /// The print's visibility over the lying depth: off below 2 cm, full above 6 cm.
    /// </summary>
    public static float Shows(float depth) => Mathf.SmoothStep(0.02f, 0.06f, depth);

    /// <summary>The mark's visibility after <paramref name="age"/> seconds under a hold of <paramref name="hold"/> (<see cref="Hold"/>): full while laid, smooth over the last 60%.</summary>
    public static float Remaining(float age, float hold) =>
        1f - Mathf.SmoothStep(0.4f, 1f, age / Mathf.Max(hold, 1f));

    /// <summary>The living clock's multiplier on real time, 1..7 with snowfall 0..1.</summary>
    public static float ClockRate(float snowfall) => 1f + (FallSpeedup * Mathf.Clamp(snowfall, 0f, 1f));

    /// <summary>What lies here: the weather's depth, raised to at least <see cref="GroundDepth"/> wherever the ground is snow.</summary>
    public static float Lying(bool groundIsSnow, float weatherDepth) =>
        groundIsSnow ? Mathf.Max(weatherDepth, GroundDepth) : weatherDepth;

    public override void _Ready()
    {
        // The most recently readied instance becomes Current.
        Current = this;

        // Ignore the parent's transform; the decals carry their own global placement.
        TopLevel = true;
    }

    public override void _ExitTree()
    {
        // Clears only if this is still the registered instance, so a newer SnowTracks that became
        // Current is kept.
        if (Current == this)
        {
            Current = null;
        }
    }

    /// <summary>
    /// Advances the clock and fades each live print by its age and by the snow now
    /// lying under it; prints that have faded out are hidden.
    /// </summary>
    public override void _Process(double delta)
    {
        var snowfall = WeatherManager.Instance?.LiveSnowIntensity ?? 0f;
        // Clock is static and only ever grows. Snowfall 1 makes it run 7× real time, so a 220 s
        // hold ends after about 31 real seconds.
        Clock += (float)delta * ClockRate(snowfall);
        // Coverage uses today's weather depth, not the depth when the print was laid. Slots on
        // snow ground are floored at 0.1 by Lying, which is above 0.06, so they keep full Shows
        // however the weather thins.
        var span = WeatherManager.Instance?.SnowDepth ?? 0f;

        for (var i = 0; i < PoolSize; i++)
        {
            if (!_live[i])
            {
                continue;
            }

            var decal = _decals[i];
            if (decal is null)
            {
                continue;
            }

            // Visibility is the product of age fade, current snow cover and laid weight. For
            // example, depth 0.15 and density 1 give prominence 0.5, a hold of 132.5 s and a
            // weight of 0.775.
            var alpha = Remaining(Clock - _born[i], _hold[i])
                        * Shows(Lying(_ground[i], span)) * _weight[i];
            // A faded slot stops being processed but keeps its decal. It is reused only when _next
            // wraps round to it.
            if (alpha <= 0.01f)
            {
                _live[i] = false;
                decal.Visible = false;
            }
            else if (Mathf.Abs(alpha - _shown[i]) > 0.01f)
            {
                // Modulate is only written when alpha has moved by more than 0.01, so a steady
                // print costs no per-frame update.
                _shown[i] = alpha;
                decal.Modulate = new Color(1f, 1f, 1f, alpha);
            }
        }
    }

    /// <summary>
    /// Stamps one footprint of the left or right foot at <paramref name="point"/>,
    /// oriented along <paramref name="heading"/> (the direction of travel). The lying
    /// depth and slope are sampled here and set the print's size, weight and hold.
    /// </summary>
    public void Press(Vector3 point, Vector3 heading, bool left, float density = 1f)
    {
        var runtime = WorldRuntime.Current;
        var weather = WeatherManager.Instance;
        if (runtime is null || weather is null)
        {
            return;
        }

        // Distance cull: no print beyond the camera's range.
        var camera = GetViewport()?.GetCamera3D();
        // Without a camera no distance cull is applied.
        if (camera is not null
            && camera.GlobalPosition.DistanceSquaredTo(point) > LayRange * LayRange)
        {
            return;
        }

        // What lies here now: the weather's depth, at least GroundDepth where the ground is snow.
        var groundIsSnow = GroundSurface.KindOf(
            runtime.Field.SurfaceBiome(point.X, point.Z)) == SurfaceKind.Snow;
        var depth = Lying(groundIsSnow, weather.SnowDepth);
        if (depth < MinDepth)
        {
            return;
        }

        // Surface normal from four height probes around the point.
        const float halfSpan = 0.3f;
        // These are central differences over 0.6 m: X and Z hold the downhill height drops and Y
        // holds the probe spacing, giving an unnormalised surface normal.
        var normal = new Vector3(
            runtime.HeightAt(point.X - halfSpan, point.Z)
            - runtime.HeightAt(point.X + halfSpan, point.Z),
            2f * halfSpan,
            runtime.HeightAt(point.X, point.Z - halfSpan)
            - runtime.HeightAt(point.X, point.Z + halfSpan)).Normalized();

        // Slope gate: no print on steep ground.
        if (normal.Y < 0.82f)
        {
            // A normal.Y below 0.82 means a slope steeper than about 35°.
            return;
        }

        // Travel frame: local +Z points back along the travel, +X right, +Y up the surface.
        heading.Y = 0f;
        // A vertical or zero heading falls back to Vector3.Forward, so the basis is always
        // defined.
        heading = heading.LengthSquared() > 1e-4f ? heading.Normalized() : Vector3.Forward;
        // Local +Z points back along the travel, so the print's toe end faces the direction of
        // motion.
        var forward = -heading;
        // Forward is projected onto the surface plane so that right, normal and forward form an
        // orthonormal basis. Heading is horizontal and normal.Y is at least 0.82, so this never
        // degenerates.
        forward = (forward - normal * forward.Dot(normal)).Normalized();
        var right = normal.Cross(forward);

        // Deeper snow makes a larger print; density scales its size, weight and hold.
        var prominence = Prominence(depth);
        var size = Mathf.Lerp(0.9f, 1.3f, prominence);
        // Density 1 gives a 1.1× size and 0 gives 0.8×, on top of the 0.9..1.3 from depth.
        density = Mathf.Clamp(density, 0f, 1f);
        size *= Mathf.Lerp(0.8f, 1.1f, density);
        var slot = _next;
        // Round-robin ignores _live, so the 113th press overwrites the oldest slot even if it is
        // still visible.
        _next = (_next + 1) % PoolSize;
        var decal = _decals[slot] ?? MakeDecal(slot);
        decal.Size = new Vector3(DecalWidth * size, DecalHeight, DecalLength * size);
        decal.GlobalTransform = new Transform3D(new Basis(right, normal, forward), point);
        var texture = Textures(left);
        decal.TextureAlbedo = texture.Albedo;
        decal.TextureNormal = texture.Normal;
        decal.Visible = true;

        var weight = Mathf.Lerp(0.55f, 1f, prominence) * density;
        _born[slot] = Clock;
        // Density 0..1 shortens the hold to between 50% and 100% of the depth-based value.
        _hold[slot] = Hold(depth) * Mathf.Lerp(0.5f, 1f, density);
        _weight[slot] = weight;
        // The -1 sentinel ensures the first _Process pass writes Modulate, because any real alpha
        // differs from it by more than 0.01.
        _shown[slot] = -1f;
        _ground[slot] = groundIsSnow;
        _live[slot] = true;
        // Remaining is 1 at age zero, so it is left out here. At density 0 the weight is 0 and the
        // next frame hides the slot.
        decal.Modulate = new Color(1f, 1f, 1f, weight * Shows(depth));
    }

    /// <summary>
    /// Creates the decal for one pool slot, added as a hidden child until
    /// <see cref="Press"/> places it.
    /// </summary>
    private Decal MakeDecal(int slot)
    {
        var decal = new Decal
        {
            Name = $"Print{slot}",

            // The print's albedo fully replaces the surface colour.
            AlbedoMix = 1f,

            // Projects only onto render layer 12.
            CullMask = 1u << 11,

            // Fades on surfaces that turn away from the projection.
            NormalFade = 0.5f,

            // Soft top and bottom of the projection box.
            UpperFade = 0.2f,
            LowerFade = 0.2f,

            // Fades out between 35 and 55 m from the camera.
            DistanceFadeEnabled = true,
            DistanceFadeBegin = 35f,
            DistanceFadeLength = 20f,

            Visible = false,
        };
        AddChild(decal);
        _decals[slot] = decal;
        return decal;
    }

    /// <summary>The generated albedo and normal images for one foot.</summary>
    public static (Image Albedo, Image Normal) PrintImages(bool left)
    {
        var textures = Textures(left);
        return (textures.Albedo.GetImage(), textures.Normal.GetImage());
    }

    // ---- generated textures -------------------------------------------------

    private sealed class TextureSet
    {
        public ImageTexture Albedo;
        public ImageTexture Normal;
    }

    private static TextureSet _leftSet;
    private static TextureSet _rightSet;
    private const int TexWidth = 64;
    private const int TexHeight = 96;

    /// <summary>Clamped grid read for the finite differences.</summary>
    private static float Sample(float[] field, int x, int y) =>
        field[(Mathf.Clamp(y, 0, TexHeight - 1) * TexWidth) + Mathf.Clamp(x, 0, TexWidth - 1)];

    private static TextureSet Textures(bool left)
    {
        if (left)
        {
            // Built lazily once per foot and held statically, so every instance shares the same
            // textures.
            return _leftSet ??= BuildTextures(true);
        }

        return _rightSet ??= BuildTextures(false);
    }

    /// <summary>
    /// Builds one foot's textures from a depth field of three blended ellipses with a
    /// raised rim outside them; <paramref name="left"/> mirrors the offsets across the
    /// travel axis.
    /// </summary>
    private static TextureSet BuildTextures(bool left)
    {
        var sideSign = left ? 1f : -1f;
        var depth = new float[TexWidth * TexHeight];
        var pressedMask = new float[TexWidth * TexHeight];
        var ridgeMask = new float[TexWidth * TexHeight];

        for (var y = 0; y < TexHeight; y++)
        {
            for (var x = 0; x < TexWidth; x++)
            {
                // Maps each pixel centre to metres about the print centre: x in ±0.15, y in ±0.2.
                var px = ((x + 0.5f) / TexWidth - 0.5f) * DecalWidth;
                var py = ((y + 0.5f) / TexHeight - 0.5f) * DecalLength;

                var bowl = Ellipse(px - 0.01f * sideSign, py + 0.07f, 0.062f, 0.095f);
                var dip = Ellipse(px - 0.002f * sideSign, py - 0.015f, 0.04f, 0.06f);
                var outer = Ellipse(px + 0.004f * sideSign, py - 0.1f, 0.044f, 0.052f);
                // The ellipses are unioned with a smooth minimum, then negated so that inside is
                // positive and grows inward.
                var inside = -SmoothMin(SmoothMin(bowl, dip, 0.03f), outer, 0.03f);
                var pressed = Mathf.SmoothStep(0f, 0.012f, inside);
                var ridgeX = -inside - 0.016f;
                // The rim is a Gaussian peaking 1.6 cm outside the edge with a 1.4 cm spread, and
                // it is zero inside the print.
                var ridge = inside < 0f
                    ? Mathf.Exp(-(ridgeX * ridgeX) / (2f * 0.014f * 0.014f)) : 0f;

                // A faint ripple along the travel axis inside the print.
                var ripple = 0.5f + 0.5f * Mathf.Sin(py * 190f);

                var index = (y * TexWidth) + x;
                pressedMask[index] = pressed;
                ridgeMask[index] = ridge;
                depth[index] = -pressed * (1f - 0.1f * ripple) + 0.55f * ridge;
            }
        }

        var albedo = Image.CreateEmpty(TexWidth, TexHeight, true, Image.Format.Rgba8);
        var normalImage = Image.CreateEmpty(TexWidth, TexHeight, true, Image.Format.Rgb8);
        var pressedTint = new Color(0.4f, 0.47f, 0.62f, 1f);
        var ridgeTint = new Color(0.7f, 0.74f, 0.82f, 1f);

        for (var y = 0; y < TexHeight; y++)
        {
            for (var x = 0; x < TexWidth; x++)
            {
                var index = (y * TexWidth) + x;

                var innerBevel = pressedMask[index] * (1f - Mathf.SmoothStep(0.15f, 0.7f, pressedMask[index]));
                var fresh = 0.7f * pressedMask[index] + 0.2f * innerBevel;
                var rim = 0.45f * ridgeMask[index];
                var mix = fresh + rim * (1f - fresh);
                // When there is almost no coverage, the weighted average would divide by near
                // zero, so the ridge tint is used.
                var tint = mix > 1e-3f ? (pressedTint * fresh + ridgeTint * rim) / (fresh + rim) : ridgeTint;
                albedo.SetPixel(x, y, new Color(tint.R, tint.G, tint.B, Mathf.Clamp(mix, 0f, 1f)));

                // Central difference in metres per unit depth: the U step is 2 × 0.3 / 64 m and
                // the V step is 2 × 0.4 / 96 m. Clamped reads make the border one-sided.
                var gradientU = (Sample(depth, x + 1, y) - Sample(depth, x - 1, y)) / ((2f * DecalWidth) / TexWidth);
                var gradientV = (Sample(depth, x, y + 1) - Sample(depth, x, y - 1)) / ((2f * DecalLength) / TexHeight);
                // The 0.03 factor flattens the relief, and the axis signs set which way slopes
                // light.
                var localNormal = new Vector3(-gradientU * 0.03f, gradientV * 0.03f, 1f).Normalized();
                normalImage.SetPixel(x, y, new Color(localNormal.X * 0.5f + 0.5f,
                                                     localNormal.Y * 0.5f + 0.5f,
                                                     localNormal.Z * 0.5f + 0.5f, 1f));
            }
        }

        albedo.GenerateMipmaps(false);
        // True renormalises mip levels, which a normal map needs after averaging.
        normalImage.GenerateMipmaps(true);
        return new TextureSet
        {
            Albedo = ImageTexture.CreateFromImage(albedo),
            Normal = ImageTexture.CreateFromImage(normalImage),
        };
    }

    /// <summary>
    /// Approximate signed distance: negative inside, zero on the boundary, scaled by the smaller
    /// radius into roughly metres.
    /// </summary>
    private static float Ellipse(float x, float z, float radiusX, float radiusZ) =>
        (Mathf.Sqrt((x * x / (radiusX * radiusX)) + (z * z / (radiusZ * radiusZ))) - 1f) * Mathf.Min(radiusX, radiusZ);

    /// <summary>
    /// A log-sum-exp smooth minimum where k sets the blend width. It is never larger than min(a,
    /// b).
    /// </summary>
    private static float SmoothMin(float a, float b, float k) =>
        -k * Mathf.Log(Mathf.Exp(-a / k) + Mathf.Exp(-b / k));
}
