using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Drops;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Makes bushes bend away from vehicle bodies, fallen trunks, large dropped items and any displacer pushed for the frame. None of these needs a physics
/// collider.
///
/// The nearest 16 displacers to the focus are written into a 48-texel strip, three texels a slot. They are sorted by distance on the ground plane.
/// </summary>
public static class BushBend
{
    public const int Slots = 16;
    public const float MaxBendRadians = 1.28f;
    public const float MaxRange = 125f;
    public const float VehiclePad = 0.55f;
    public const float FallenTreePad = 0.4f;
    public const float MinDroppedItemSpan = 0.55f;
    public const float MinDroppedItemVolume = 0.18f;
    private const float MaxPlantRadius = 1.2f;
    private const float MaxRangeSq = MaxRange * MaxRange;

    private static readonly List<Candidate> _candidates = new(32);
    private static readonly List<Displacer> _manual = new(8);
    private static readonly Displacer[] _active = new Displacer[Slots];
    private static int _activeCount;

    private static Image _image;
    private static ImageTexture _texture;
    /// <summary>
    /// This is how many slots the materials were last given. Nonzero means they still point at the
    /// strip and must be pointed away when it empties.
    /// </summary>
    private static int _uploaded;

    /// <summary>
    /// Whether displacers are still gathered in a headless process. Even then, nothing is uploaded.
    /// </summary>
    public static bool AllowHeadless { get; set; }

    /// <summary>
    /// Whether to do this at all as the process stands: yes everywhere but a server, which has nothing to bend.
    /// </summary>
    private static bool Muted => LaunchOptions.Headless && !AllowHeadless;

    /// <summary>
    /// How many displacers are active right now, for the sanity overlay.
    /// </summary>
    public static int Live => _activeCount;

    public static ReadOnlySpan<Displacer> Active => _active.AsSpan(0, _activeCount);

    /// <summary>
    /// Forgets every displacer and unpoints the materials. This is called when a scene goes away; a new texture is made on the next upload.
    /// </summary>
    public static void Clear()
    {
        _candidates.Clear();
        _manual.Clear();
        Array.Clear(_active);
        _activeCount = 0;
        // Dropping both makes EnsureTexture build a fresh strip on the next upload.
        _image = null;
        _texture = null;
        // Left pointing, the materials would keep a texture that is no longer being filled and bend by whatever was last in it.
        if (_uploaded != 0)
        {
            _uploaded = 0;
            PropMaterial.SetBushBends(null, 0);
            BerryBushMesh.SetBushBends(null, 0);
        }
    }

    /// <summary>
    /// Adds a displacer for this frame only. It comes on top of the vehicles, fallen trunks and dropped items that <see cref="Step"/> finds by itself.
    /// </summary>
    public static void Push(Displacer displacer)
    {
        // A displacer with no strength would bend nothing, so it is not kept. Pushed displacers
        // are consumed by the next Step.
        if (!Muted && displacer.Strength > 0f) _manual.Add(displacer);
    }

    /// <summary>
    /// A capsule from an oriented box. Its long direction on the ground is whichever of the box's own axes has the largest horizontal extent. Its half-height
    /// is the box's vertical extent. Its half-extents are the worst case over all three axes, because an ellipse must never be narrower than the thing it
    /// stands for. <paramref name="xform"/> maps the box's local space to the world, and the box is centred at <paramref name="boxCentre"/>.
    /// </summary>
    public static Displacer FromBox(Transform3D xform, Vector3 boxCentre, Vector3 boxSize, float pad, float strength = 1f)
    {
        // Scale is stripped from the axes, so boxSize is used as given. Only the centre goes
        // through the full transform.
        var basis = xform.Basis.Orthonormalized();
        var centre = xform * boxCentre;
        // Each half-size is at least 0.05 m, so a flat or empty box still leaves a footprint.
        var halfSize = new Vector3(Mathf.Max((float)(boxSize.X * 0.5f), 0.05f), Mathf.Max((float)(boxSize.Y * 0.5f), 0.05f), Mathf.Max((float)(boxSize.Z * 0.5f), 0.05f));

        // This is the vertical half-extent of the turned box: each axis adds its half-size times
        // how far it points up. An upright 2 x 1 x 4 box gives 0.5.
        var halfY = (float)(Math.Abs(basis.X.Y) * halfSize.X + Math.Abs(basis.Y.Y) * halfSize.Y + Math.Abs(basis.Z.Y) * halfSize.Z);

        var axisX = new Vector2((float)basis.X.X, (float)basis.X.Z);
        var axisY = new Vector2((float)basis.Y.X, (float)basis.Y.Z);
        var axisZ = new Vector2((float)basis.Z.X, (float)basis.Z.Z);

        var extentX = (float)(axisX.Length() * halfSize.X);
        var extentY = (float)(axisY.Length() * halfSize.Y);
        var extentZ = (float)(axisZ.Length() * halfSize.Z);
        Vector2 direction;
        // Ties go to Z, then Y, then X. An axis pointing straight up has no ground length and
        // cannot be normalized, so it is passed over.
        if (extentZ >= extentX && extentZ >= extentY && axisZ.LengthSquared() > 1e-6f)
            direction = axisZ.Normalized();
        else if (extentY >= extentX && axisY.LengthSquared() > 1e-6f)
            direction = axisY.Normalized();
        else if (axisX.LengthSquared() > 1e-6f)
            direction = axisX.Normalized();
        else
            direction = Vector2.Right;
        var perpendicular = new Vector2(-direction.Y, direction.X);

        // Each half-width is the sum of every axis's projection onto that ground direction. An
        // upright 2 x 1 x 4 box turned only about Y gives 2 along and 1 across at any heading. A
        // tilted box gives a wider footprint.
        var halfAlong = (float)(Math.Abs(axisX.Dot(direction)) * halfSize.X + Math.Abs(axisY.Dot(direction)) * halfSize.Y + Math.Abs(axisZ.Dot(direction)) * halfSize.Z);
        var halfAcross = (float)(Math.Abs(axisX.Dot(perpendicular)) * halfSize.X + Math.Abs(axisY.Dot(perpendicular)) * halfSize.Y + Math.Abs(axisZ.Dot(perpendicular)) * halfSize.Z);

        return new Displacer(centre, direction, MathF.Max(halfAlong, 0.05f), MathF.Max(halfAcross, 0.05f), MathF.Max(halfY, 0.05f), MathF.Max(pad, 0.05f), Math.Clamp(strength, 0f, 1f));
    }

    /// <summary>
    /// Whether a dropped item is big enough to bend bushes. If it is, this also gives its body size, pad and strength. Clothing never is; anything else must
    /// reach both the minimum span and the minimum volume.
    /// </summary>
    public static bool IsBigDroppedItem(ItemDefinition item, out Vector3 size, out float pad, out float strength)
    {
        // The size is set even when the item is rejected.
        size = DroppedItem.BodySize(item);
        pad = 0f;
        strength = 0f;
        if (item.Category == ItemCategory.Clothing) return false;
        var longSpan = (float)Mathf.Max(size.X, size.Z);
        var volume = (float)(size.X * size.Y * size.Z);
        if (longSpan < MinDroppedItemSpan || volume < MinDroppedItemVolume) return false;

        // A 0.8 x 0.5 x 0.6 item (volume 0.24) gets pad 0.24, raised to 0.25, and strength 0.55 +
        // 0.084 = 0.634. A 1 x 0.1 x 0.1 pole fails on volume. The pad reaches its 0.5 cap from a
        // 1.67 m span, and the strength reaches 0.95 from a volume of about 1.14.
        pad = Math.Clamp(longSpan * 0.30f, 0.25f, 0.50f);
        strength = Math.Clamp(0.55f + volume * 0.35f, 0.6f, 0.95f);
        return true;
    }

    /// <summary>
    /// Adds the vehicle and fallen-tree and big-item bodies to this pass's displacers (cleared each call), picks the nearest 16 and writes them
    /// into the strip. Call once per frame; far from anything there is nothing to do, and nothing is done.
    /// </summary>
    public static void Step(float dt, Vector3 focus)
    {
        // Nothing to bend: drop what was pushed and leave the strip as it is.
        if (Muted || dt < 0f) { _manual.Clear(); return; }

        // The list is rebuilt each pass, so a body that has gone drops out of the strip by itself.
        _candidates.Clear();

        var vehicles = VehicleField.Current;
        if (vehicles != null && vehicles.ActiveCount > 0)
            foreach (var vehicle in vehicles.Vehicles)
            {
                // Freed or detached nodes can still be listed, and a node outside the tree has no
                // usable global transform.
                if (!GodotObject.IsInstanceValid(vehicle) || !vehicle.IsInsideTree()) continue;
                if (vehicle.HullBox is not var (boxCentre, boxSize)) continue;
                AddIfInRange(FromBox(vehicle.GlobalTransform, boxCentre, boxSize, VehiclePad, 1f), focus);
            }

        // A fallen trunk is a box along its stem, from its base up its local Y axis.
        var fells = FellField.Current;
        if (fells != null && fells.Fallen is { Count: > 0 } fallen)
            for (var i = 0; i < fallen.Count; i++)
            {
                var tree = fallen[i];
                if (!GodotObject.IsInstanceValid(tree) || !tree.IsInsideTree()) continue;
                var length = tree.StemLength;
                // The box is centred halfway up the stem so it spans from base to tip, and it is
                // never under 0.25 m across.
                var across = Mathf.Max(tree.TrunkRadius * 2f, 0.25f);
                AddIfInRange(FromBox(tree.GlobalTransform, new Vector3(0, length * 0.5f, 0), new Vector3(across, length, across), FallenTreePad, 0.92f), focus);
            }

        // Only dropped items big enough to bend bushes count.
        var drops = DropField.Current;
        if (drops is { Items.Count: > 0 })
            foreach (var item in drops.Items)
            {
                if (!GodotObject.IsInstanceValid(item) || !item.IsInsideTree()) continue;
                if (!IsBigDroppedItem(item.Stack.Definition, out var size, out var pad, out var strength)) continue;
                // This is the same ground-plane test AddIfInRange makes, because a zero box centre
                // maps to the item's own position. Doing it first skips building capsules for far
                // items.
                if (HorizDistSq(item.GlobalPosition, focus) > MaxRangeSq) continue;
                AddIfInRange(FromBox(item.GlobalTransform, Vector3.Zero, size, pad, strength), focus);
            }

        foreach (var manual in _manual)
            AddIfInRange(manual, focus);
        // Pushed displacers last one pass only.
        _manual.Clear();

        // The strip holds 16. With more candidates than that, the sixteen nearest to the focus are kept.
        if (_candidates.Count > Slots)
            _candidates.Sort((a, b) => a.DistSq.CompareTo(b.DistSq));

        // With 16 or fewer candidates there is no sort, so the order is vehicles, trunks, items,
        // then pushed. The sort is not stable, so equal distances may swap.
        var count = Math.Min(_candidates.Count, Slots);
        _activeCount = count;
        for (var i = 0; i < count; i++)
            _active[i] = _candidates[i].Displacer;

        // If nothing is found now and nothing was bound before, the materials already point at
        // nothing.
        if (count == 0 && _uploaded == 0) return;

        // A headless process has nothing to bind: it only records the count.
        if (LaunchOptions.Headless) { _uploaded = count; return; }

        if (count == 0)
        {
            // With the strip empty, the texture is skipped and the materials are pointed back at nothing. Otherwise they would keep bending by the last
            // displacer.
            _uploaded = 0;
            PropMaterial.SetBushBends(null, 0);
            BerryBushMesh.SetBushBends(null, 0);
            return;
        }

        EnsureTexture();
        for (var i = 0; i < count; i++)
        {
            ref readonly var d = ref _active[i];
            // Slot i takes texels 3i to 3i + 2, so slot 5 uses 15 to 17. Slots past count keep
            // older values, and the count given to the materials marks how many are current.
            var texel = i * 3;
            _image.SetPixel(texel, 0, new Color((float)d.Center.X, (float)d.Center.Y, (float)d.Center.Z, d.Pad));
            _image.SetPixel(texel + 1, 0, new Color((float)d.AxisA.X, (float)d.AxisA.Y, d.HalfA, d.HalfB));
            // QuickRadius for HalfA 2, HalfB 1 and pad 0.55 is sqrt(5) + 0.55 + 1.2 ≈ 3.99 m.
            _image.SetPixel(texel + 2, 0, new Color(d.HalfY, d.Strength, d.QuickRadius, 0f));
        }
        // The texture was made from this same image, so size and format match.
        _texture.Update(_image);
        _uploaded = count;
        PropMaterial.SetBushBends(_texture, count);
        BerryBushMesh.SetBushBends(_texture, count);
    }

    /// <summary>
    /// The CPU copy of the shaders' <c>bush_bend_apply</c>: how a bush rooted at <paramref name="root"/>, <paramref name="height"/> tall and
    /// <paramref name="radius"/> wide, bends under <paramref name="slots"/>. <paramref name="roll"/> is the bush's own 0–1 hash and
    /// <paramref name="response"/> its material's <c>bend_response</c>. The strongest displacer wins: <paramref name="dir"/> is the unit ground
    /// direction (Y is world Z) the bush leans to and <paramref name="angle"/> its lean, up to <see cref="MaxBendRadians"/>. Returns whether it bends.
    /// </summary>
    public static bool Evaluate(Vector3 root, float height, float radius, float roll, float response, Displacer[] slots, out Vector2 dir, out float angle)
    {
        dir = Vector2.Zero;
        angle = 0f;
        var best = 0f;
        // The strip's QuickRadius counts on no plant reaching farther than this.
        radius = Math.Clamp(radius, 0.05f, MaxPlantRadius);
        foreach (var d in slots)
        {
            var offset = new Vector2((float)(root.X - d.Center.X), (float)(root.Z - d.Center.Z));
            if (offset.LengthSquared() > d.QuickRadius * d.QuickRadius) continue;

            // Vertical gate: the body's span must meet the bush's, from its root to its top; a gap fades the bend out over the pad.
            var gap = MathF.Max((float)(d.Center.Y - d.HalfY - root.Y) - height, (float)(root.Y - d.Center.Y - d.HalfY));
            var gate = 1f - SmoothStep(0f, d.Pad, gap);

            // The footprint's own frame: along its axis and across it.
            var across = new Vector2(-d.AxisA.Y, d.AxisA.X);
            var along = (float)offset.Dot(d.AxisA);
            var side = (float)offset.Dot(across);

            // Distance outside the ellipse, to first order: (f - 1) / |grad f| with f = |p / half|. Inside it, the bush is under the body.
            var q = MathF.Sqrt(along * along / (d.HalfA * d.HalfA) + side * side / (d.HalfB * d.HalfB));
            var grad = MathF.Sqrt(along * along / MathF.Pow(d.HalfA, 4) + side * side / MathF.Pow(d.HalfB, 4));
            var outside = (q > 1f ? (q - 1f) * q / grad : 0f) - d.Pad;
            // Full bend within the pad, fading to nothing over the plant's reach beyond it.
            var bend = d.Strength * gate * (1f - SmoothStep(0f, radius, outside));
            if (bend <= best) continue;
            best = bend;

            // Away from the body's spine: its axis less one width at each end. Along a long log the bush leans straight across it; off a short
            // body's end or corner, away from the centre.
            var spine = MathF.Max(d.HalfA - 2f * d.HalfB, 0f);
            var away = (along - Math.Clamp(along, -spine, spine)) * d.AxisA + side * across;
            // On the spine there is no away: the roll picks the side, a roll past one half the other side.
            dir = away.LengthSquared() > 1e-8f ? away.Normalized() : (roll < 0.5f ? across : -across);
        }

        angle = MathF.Min(MaxBendRadians * best * response, MaxBendRadians);
        return angle > 0f;
    }

    /// <summary>
    /// Squared ground distance is kept, so the sort needs no square root and height never counts.
    /// </summary>
    private static void AddIfInRange(Displacer displacer, Vector3 focus)
    {
        var distSq = HorizDistSq(displacer.Center, focus);
        if (distSq <= MaxRangeSq) _candidates.Add(new Candidate(displacer, distSq));
    }

    private static float HorizDistSq(Vector3 a, Vector3 b)
    {
        var dx = (float)(a.X - b.X);
        var dz = (float)(a.Z - b.Z);
        return dx * dx + dz * dz;
    }

    private static float SmoothStep(float edge0, float edge1, float x)
    {
        var t = Math.Clamp((x - edge0) / MathF.Max(edge1 - edge0, 1e-6f), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Creates the float strip on first use: one row, three texels for each slot.
    /// </summary>
    private static void EnsureTexture()
    {
        if (_texture != null) return;
        // Rgbaf keeps 32-bit floats per channel, so world coordinates are not rounded to a small
        // format.
        _image = Image.CreateEmpty(Slots * 3, 1, false, Image.Format.Rgbaf);
        _texture = ImageTexture.CreateFromImage(_image);
    }

    /// <summary>
    /// One capsule's footprint, as the bush shaders read it: <list type="bullet">
    /// <item><description><paramref name="Center"/> = capsule centre in world space;</description></item>
    /// <item><description><paramref name="AxisA"/> = unit direction of the capsule's ground footprint, XZ;</description></item>
    /// <item><description><paramref name="HalfA"/> = half the footprint's extent along that direction, the ellipse's semi-axis there;</description></item>
    /// <item><description><paramref name="HalfB"/> = half the footprint's extent along the perpendicular, the ellipse's semi-axis there;</description></item>
    /// <item><description><paramref name="HalfY"/> = half the body's own vertical extent;</description></item>
    /// <item><description><paramref name="Pad"/> = metres of margin beyond that ellipse;</description></item>
    /// <item><description><paramref name="Strength"/> = 0–1, how hard the bend is allowed to be at its worst.</description></item>
    /// </list>
    /// Every kind of body is given to the shader in this same shape.
    /// </summary>
    public readonly record struct Displacer(Vector3 Center, Vector2 AxisA, float HalfA, float HalfB, float HalfY, float Pad, float Strength)
    {
        /// <summary>
        /// The radius beyond which this displacer cannot reach a bush. It is the footprint's diagonal, plus the pad, plus the largest plant radius.
        /// </summary>
        public float QuickRadius => MathF.Sqrt(HalfA * HalfA + HalfB * HalfB) + Pad + MaxPlantRadius;
    }

    private readonly record struct Candidate(Displacer Displacer, float DistSq);
}
