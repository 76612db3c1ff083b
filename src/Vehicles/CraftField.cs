using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// <para>What a plane does <b>to the ground</b>. The light it makes lives here, as two
/// decals that belong to the air and lean over the surface.</para>
///
/// <para>One is the pool: a soft glow shaped by the craft's own outline. The other is the
/// arcs, a ring of fine strokes around the craft that turns on its own.</para>
///
/// <para>They are <b>horizontal</b>: a decal projects along its own axis, so this keeps it
/// pointing the way it was built and only moves and turns it. Out of sail they <b>go
/// dark</b>: a reactor that has powered down should not still be flooding the street.</para>
/// </summary>
public sealed partial class CraftField : Node3D
{
    private const int Px = 512;

    /// <summary>The layer the craft itself rides on. The decals skip it, so they light the
    /// ground and not the body that makes the light.</summary>
    public const uint CraftLayer = 1u << 19;

    /// <summary>How much ground to carry, centred under the craft.</summary>
    private const float Span = 34.0f;

    /// <summary>The decals' projection depth.</summary>
    private const float Depth = 1.7f;

    // -- maps -------------------------------------------------------------

    /// <summary>One per <b>pack</b>: the kind lives in the spec, and a hull is where
    /// a kind finds a face. Lazily baked once per session.</summary>
    private static readonly Dictionary<string, ImageTexture> _pools = new();

    /// <summary>The <b>arcs</b> belong to the air, not the craft: one map for every hull and
    /// every flight, so it lives beside the pools rather than inside them.</summary>
    private static ImageTexture _arcs;

    /// <summary>
    /// The leading NUL character keeps this key apart from any pack id that does not itself start
    /// with one. Arcs and pools can then share one dictionary and one lock.
    /// </summary>
    private const string ArcsKey = "\0arcs";

    /// <summary>The CPU half of those maps, computed off the main thread. Keyed with the same
    /// ids as <see cref="_pools"/>, so a Build finds a bake that matches and falls back to
    /// baking when none exists; <see cref="ArcsKey"/> carries the arcs. Lock-guarded because
    /// one side writes from a task and the other reads from the main thread.</summary>
    private static readonly Dictionary<string, Image> _baked = new();

    private static readonly object _bakedLock = new();

    private Decal _poolDecal;
    private Decal _arcDecal;

    /// <summary>The arcs' own turning: they do not follow the craft's heading the way the
    /// pool does, but spin at a pace set by the craft's strength.</summary>
    private float _turn;

    /// <summary>Builds the field for a pack's craft: its pool glow, shaped by the hull's
    /// outline, and the shared arcs.</summary>
    public void Build(string specId = "irrbloss")
    {
        // A pack the prebake reached finds its image here; a pack it did not pays its own
        // once, and is cached for the rest of the session.
        if (!_pools.TryGetValue(specId, out var pool))
            _pools[specId] = pool = ImageTexture.CreateFromImage(TakeBaked(specId) ?? PoolImage(specId));

        // The arc texture is static, so it is built once and shared by every field.
        if (_arcs is null)
            _arcs = ImageTexture.CreateFromImage(TakeBaked(ArcsKey) ?? ArcsImage());

        _poolDecal = Make("FieldPool", pool);
        _arcDecal = Make("FieldArcs", _arcs);
    }

    /// <summary>Computes every pack's pool and the arc map off the main thread — pure
    /// functions of built-in data. <b>Call before <see cref="Build"/> runs.</b></summary>
    public static void Prebake(IEnumerable<string> specIds)
    {
        // The ids are copied here, on the caller's thread, so the task never enumerates a sequence
        // the caller might still change.
        var ids = specIds.ToArray();

        // Fire and forget; each bake stores its own image if it finishes first.
        Task.Run(() =>
        {
            // Any exception stays inside the task and only logs a warning. Build then bakes
            // whatever is still missing itself.
            try
            {
                foreach (var id in ids)
                    Store(id, PoolImage(id));
                Store(ArcsKey, ArcsImage());
            }
            catch (System.Exception e)
            {
                // The bake recomputes lazily on demand; a failed prebake costs a
                // draw, not a flight.
                GD.PushWarning("[craft] could not pre-bake the ground field: " + e.Message);
            }
        });
    }

    private static void Store(string key, Image image)
    {
        lock (_bakedLock)
            _baked[key] = image;
    }

    /// <summary>Takes the baked image out: the texture takes over and the CPU copy leaves.</summary>
    private static Image TakeBaked(string key)
    {
        // Removing the image means each bake is handed over at most once. A second Build for the
        // same pack is served by the texture cache instead.
        lock (_bakedLock)
            return _baked.Remove(key, out var image) ? image : null;
    }

    private Decal Make(string name, Texture2D emission)
    {
        var d = new Decal
        {
            Name = name,
            Size = new Vector3(Span, Depth, Span),

            // Only emission: the field is light added to the ground.
            TextureEmission = emission,
            EmissionEnergy = 0.0f,

            // Soften the decal where surfaces turn away from it and toward the top and
            // bottom of its box.
            NormalFade = 0.35f,
            UpperFade = 0.2f,
            LowerFade = 0.5f,

            // Every layer below the craft's own.
            CullMask = CraftLayer - 1,

            // Hidden until the craft is really being flown.
            Visible = false,

            TopLevel = true,
        };
        AddChild(d);
        return d;
    }

    /// <summary>Retargets both decals and pours their emission — the controller's one call
    /// per frame.</summary>
    public void Step(float dt, Vector3 craft, float groundY, float yaw, float strength, float clock)
    {
        // Step before Build does nothing.
        if (_poolDecal is null || _arcDecal is null) return;

        var lit = strength > 0.01f;
        // Visibility is set before the early return, so a powered-down craft always leaves both
        // decals hidden.
        _poolDecal.Visible = _arcDecal.Visible = lit;
        if (!lit) return;

        // The turn rate is 0.5 + strength radians per second. At strength 1 it reaches 1.5 rad/s,
        // about one turn every 4.2 s. Wrapping keeps the angle bounded over long flights.
        _turn = Mathf.Wrap(_turn + dt * (0.5f + strength), 0.0f, Mathf.Tau);

        // Centred under the craft, just below the ground line.
        var at = new Vector3(craft.X, groundY + 0.45f - 0.85f, craft.Z);

        // A fast flicker for the arcs and a slow, barely-there shimmer for the pool.
        float flicker = 0.82f + 0.18f * Mathf.Sin(clock * 23.0f) * Mathf.Sin(clock * 7.3f);
        float tremble = 0.85f + 0.15f * Mathf.Sin(clock * 1.7f);

        // Rotating only about Up keeps the projection axis vertical, whatever the craft's pitch or
        // roll.
        _poolDecal.GlobalTransform = new Transform3D(new Basis(Vector3.Up, yaw), at);
        _poolDecal.EmissionEnergy  = strength * 2.0f * tremble;

        _arcDecal.GlobalTransform = new Transform3D(new Basis(Vector3.Up, _turn), at);
        _arcDecal.EmissionEnergy  = strength * 3.2f * flicker;
    }

    // -- image -------------------------------------------------------------

    /// <summary>The accent the ground cue carries: a cold blue.</summary>
    private static readonly Vector3 Cold = new(0.22f, 0.80f, 1.0f);

    /// <summary>The hull's own kind, in light: a broad base glow, a few rings, the hull's
    /// outline as a clean line and a small hex pattern under the craft. Nothing here
    /// animates.</summary>
    private static Image PoolImage(string specId)
    {
        // The one per-hull thing a pack's plane is: its outline. A pack without a hull
        // falls back to the shared primary silhouette.
        var outline = OutlineFor(specId);
        // The grid is stored row-major at j * Px + i. Bake reads it in that order.
        var field = new float[Px * Px];

        for (int j = 0; j < Px; j++)
        for (int i = 0; i < Px; i++)
        {
            // World offset from centre (= under the craft), in -Span/2..Span/2.
            var p = new Vector2((i + 0.5f) / Px * Span - Span / 2, (j + 0.5f) / Px * Span - Span / 2);
            var r = p.Length();
            // Despite its name, this holds the polar angle in radians, from -π to π.
            var length = Mathf.Atan2(p.Y, p.X);

            // A broad, barely-there base glow so the silhouette reads on any surface.
            float v = 0.20f * Mathf.Exp(-(r * r) / (2 * 2.4f * 2.4f));

            v += 0.70f * Line(r - 1.9f, 0.035f);

            // Fourteen sine periods around the ring give fourteen dashes. The smoothstep turns
            // each period into a soft-edged on/off segment.
            v += 0.55f * Line(r - 3.1f, 0.040f) * Mathf.SmoothStep(-0.2f, 0.2f, Mathf.Sin(length * 14.0f));

            v += 0.22f * Line(r - 5.3f, 0.030f);

            // The silhouette itself, lit: a <b>clean line</b> rather than a soft smear.
            var d = SignedDistance(outline, p) - 0.45f;
            // The line peaks where d equals 0.25. That is 0.7 outside the true outline, since 0.45
            // was already subtracted.
            v += 0.9f * Line(d - 0.25f, 0.05f);

            // A whisper of coverage just inside the line.
            v += 0.1f * (1.0f - Mathf.SmoothStep(-0.6f, 0.1f, d)) * (d < 0.0f ? 1.0f : 0.0f);

            // The hex pattern fades out between radius 1.6 and 2.6, so it only shows right under
            // the craft.
            v += 0.28f * Hex(p * 2.2f) * (1.0f - Mathf.SmoothStep(1.6f, 2.6f, r));

            // Clamping keeps the summed terms, which can add up to well over 1, inside the image's
            // range.
            field[j * Px + i] = Mathf.Clamp(v, 0.0f, 1.0f);
        }
        return Bake(field);
    }

    /// <summary>Which hull a pack flies: its own outline, with the shared primary silhouette
    /// as the fallback.</summary>
    private static Vector2[] OutlineFor(string specId) => specId switch
    {
        "nattramn" => OutlineNattramn,
        _ => Outline,
    };

    /// <summary>(along, beam) stations of the cropped delta, mirrored into a closed
    /// outline.</summary>
    private static Vector2[] OutlineNattramn
    {
        get
        {
            float[,] s =
            {
                {  14.00f,  0.16f },   // nose tip (along, beam)
                {  12.50f,  0.54f },
                {  10.20f,  1.38f },
                {   7.90f,  2.22f },
                {   5.60f,  3.08f },
                {   3.65f,  3.90f },   // shoulder
                {   3.25f,  3.05f },
                {   2.25f,  4.10f },
                {   0.55f,  5.48f },
                {  -1.12f,  6.82f },
                {  -2.90f,  8.15f },
                {  -5.05f,  9.20f },
                {  -5.80f,  8.80f },   // aft edge
            };
            int n = s.GetLength(0);
            var v = new Vector2[n * 2];
            for (int i = 0; i < n; i++)
            {
                // Beam maps to X and along maps to negated Y, so the nose points toward -Y. The
                // mirrored half is written in reverse order, so the array walks one closed loop.
                // For example, 13 stations give 26 vertices.
                v[i]             = new Vector2(s[i, 1], -s[i, 0]);
                v[n * 2 - 1 - i] = new Vector2(-s[i, 1], -s[i, 0]);
            }
            return v;
        }
    }

    /// <summary>(along, beam) stations of the primary silhouette, mirrored into a closed
    /// outline.</summary>
    private static Vector2[] Outline
    {
        get
        {
            float[,] s = { {12.6f,0.14f},{11.5f,0.35f},{9.5f,0.95f},{7.5f,1.55f},{5.5f,2.15f},{4.0f,2.6f},{3.0f,3.3f},{1.5f,4.4f},{0.0f,5.4f},{-1.5f,6.3f},{-3.0f,7.0f},{-4.6f,7.4f} };
            int n = s.GetLength(0);
            var v = new Vector2[n * 2];
            for (int i = 0; i < n; i++)
            {
                v[i]             = new Vector2(s[i, 1], -s[i, 0]);
                v[n * 2 - 1 - i] = new Vector2(-s[i, 1], -s[i, 0]);
            }
            return v;
        }
    }

    /// <summary>Negative inside. Winding disagreement is fine: the crossing parity is signed
    /// too.</summary>
    private static float SignedDistance(Vector2[] poly, Vector2 p)
    {
        float best = float.MaxValue;
        bool inside = false;
        int k = poly.Length - 1;
        for (int i = 0; i < poly.Length; k = i++)
        {
            var a = poly[k]; var b = poly[i];
            var ab = b - a;
            // The floor on the squared length keeps a zero-length edge from dividing by zero. Such
            // an edge clamps to its endpoint.
            float tt = Mathf.Clamp((p - a).Dot(ab) / Mathf.Max(ab.LengthSquared(), 1e-6f), 0f, 1f);
            best = Mathf.Min(best, (p - (a + ab * tt)).Length());
            // This is an even-odd ray crossing test. The first clause ensures a.Y and b.Y differ,
            // so the division never hits zero.
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside ? -best : best;
    }

    /// <summary>Turns a field of 0..1 levels into a decal's emission image: the cold accent, as
    /// bright and as opaque as the level, with mipmaps for the distance.</summary>
    private static Image Bake(float[] field)
    {
        var data = new byte[Px * Px * 4];
        for (int k = 0; k < field.Length; k++)
        {
            float v = Mathf.Clamp(field[k], 0f, 1f);
            data[k * 4 + 0] = (byte)Mathf.RoundToInt(Cold.X * v * 255f);
            data[k * 4 + 1] = (byte)Mathf.RoundToInt(Cold.Y * v * 255f);
            data[k * 4 + 2] = (byte)Mathf.RoundToInt(Cold.Z * v * 255f);
            data[k * 4 + 3] = (byte)Mathf.RoundToInt(v * 255f);
        }
        var image = Image.CreateFromData(Px, Px, false, Image.Format.Rgba8, data);
        image.GenerateMipmaps();
        return image;
    }

    /// <summary>Drops every cached map, baked or uploaded, so a quit leaves none behind.</summary>
    public static void Clear()
    {
        _pools.Clear();
        _arcs = null;
        lock (_bakedLock)
            _baked.Clear();
    }

    private static Image ArcsImage()
    {
        var field = new float[Px * Px];
        // The fixed seed draws the same arcs on every run and every thread. This is why one shared
        // map is enough.
        var rng = new RandomNumberGenerator { Seed = 1944 };

        const int bolts = 13;

        for (int b = 0; b < bolts; b++)
        {
            // Arcs live *around* the craft (a ring), fanning outward, each a short
            // meander that branches once or twice.
            float angle = Mathf.Tau * b / bolts + rng.RandfRange(-0.12f, 0.12f);
            float reach = rng.RandfRange(3.4f, 5.4f);

            // Every bolt starts at radius Depth (1.7) and grows outward to its reach, between 3.4
            // and 5.4.
            var from = Polar(angle, Depth);
            const int segments = 16;

            for (int s = 1; s <= segments; s++)
            {
                float t = s / (float)segments;
                // The wander grows with t, so a bolt leaves the ring straight and meanders more
                // toward its tip.
                float wander = angle + rng.RandfRange(-0.07f, 0.07f) * (0.3f + t);
                var to = Polar(wander, Mathf.Lerp(Depth, reach, t));

                Stroke(field, from, to, 0.028f, 1.0f - 0.5f * t);

                // The occasional branch: a shorter, fainter spur off the trunk.
                if (rng.Randf() < 0.12f)
                {
                    var spur = Polar(wander + rng.RandfRange(-0.3f, 0.3f),
                                     Mathf.Lerp(Depth, reach, t) + rng.RandfRange(0.4f, 0.9f));
                    Stroke(field, to, spur, 0.020f, 0.7f);
                }

                from = to;
            }
        }

        return Bake(field);
    }

    private static Vector2 Polar(float angle, float radius) =>
        new(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);

    private static float Line(float distance, float width)
    {
        float x = Mathf.Abs(distance) / width;
        // The cut at four widths drops values below e^-16. Pixels farther out cost nothing and add
        // nothing.
        return x < 4.0f ? Mathf.Exp(-x * x) : 0.0f;
    }

    /// <summary>A hex cell's mask: 1 inside (distance from the nearer of the two lattice
    /// centres is under the hexagon's inradius, 0.5), 0 outside, with a soft edge.</summary>
    private static float Hex(Vector2 uv)
    {
        // A sqrt(3)-tall cell holds two offset hex lattices. The nearer of the two centres picks
        // the cell.
        var r = new Vector2(1.0f, 1.7320508f);
        var h = r * 0.5f;

        var h0 = new Vector2(Mod(uv.X, r.X), Mod(uv.Y, r.Y)) - h;
        var h1 = new Vector2(Mod(uv.X - h.X, r.X), Mod(uv.Y - h.Y, r.Y)) - h;
        var closest = h0.LengthSquared() < h1.LengthSquared() ? h0 : h1;

        float edge = Mathf.Max(Mathf.Abs(closest.X) * 0.5f + Mathf.Abs(closest.Y) * 0.8660254f, Mathf.Abs(closest.X));
        return 1.0f - Mathf.SmoothStep(0.0f, 0.06f, 0.5f - edge);
    }

    /// <summary>
    /// This is a floored modulo. Unlike %, it stays in [0, m) for negative x, which the lattice
    /// fold needs.
    /// </summary>
    private static float Mod(float x, float m) => x - m * Mathf.Floor(x / m);

    private static void Stroke(float[] field, Vector2 a, Vector2 b, float width, float level)
    {
        float reach = (width * 4.0f) + 0.02f;

        // These lines map world bounds to pixel bounds over the same -Span/2..Span/2 grid as the
        // pixel centres. They are clamped to the image edges, so a stroke reaching past the map is
        // cut rather than overrunning the array.
        int minX = Mathf.Max(0, (int)((Mathf.Min(a.X, b.X) - reach + Span / 2) / Span * Px));
        int maxX = Mathf.Min(Px - 1, (int)((Mathf.Max(a.X, b.X) + reach + Span / 2) / Span * Px));
        int minY = Mathf.Max(0, (int)((Mathf.Min(a.Y, b.Y) - reach + Span / 2) / Span * Px));
        int maxY = Mathf.Min(Px - 1, (int)((Mathf.Max(a.Y, b.Y) + reach + Span / 2) / Span * Px));

        var ab = b - a;
        float lengthSquared = Mathf.Max(ab.LengthSquared(), 1e-6f);

        for (int j = minY; j <= maxY; j++)
        for (int i = minX; i <= maxX; i++)
        {
            var p = new Vector2((i + 0.5f) / Px * Span - Span / 2, (j + 0.5f) / Px * Span - Span / 2);

            float t = Mathf.Clamp((p - a).Dot(ab) / lengthSquared, 0.0f, 1.0f);
            float distance = (p - (a + ab * t)).Length();

            float core = Line(distance, width) * level;
            int p0 = j * Px + i;
            // Taking the max instead of summing keeps overlapping strokes and spurs from stacking
            // past a single stroke's brightness.
            field[p0] = Mathf.Max(field[p0], Mathf.Min(1.0f, core + 0.25f * Line(distance, width * 4.0f) * level));
        }
    }
}
