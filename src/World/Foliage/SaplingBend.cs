using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Fx;

namespace Zalteno.Core.World.Foliage;

/// <summary>Vehicle-pressed bend registry for saplings.
/// A fixed set of slots, each one a pressed or springing-back trunk. The live slots are packed into
/// a 48×1 RGBAF texture the trunk shader samples: texel 2i = (root, angle), texel 2i+1 = (dir, 0).
/// Angle is a radian lean in the bend direction. Pressed slots ease toward their target lean;
/// released slots swing back under a damped spring and are freed once they settle.</summary>
public static class SaplingBend
{
    /// <summary>Fixed registry size. Overflow recycles the least-pressed slot.</summary>
    public const int Slots = 24;

    /// <summary>Bend limit in radians (≈79°).</summary>
    public const float MaxBendRadians = 1.38f;

    /// <summary>Padding around the hull box within which a sapling is still pressed.</summary>
    public const float BumperPad = 0.35f;

    /// <summary>Released slots spring back under this stiffness and damping.</summary>
    private const float SpringStiffness = 16.0f;

    /// <summary>
    /// ω = √16 = 4 rad/s, and the damping ratio is 3.2 / (2·4) = 0.4. The spring is underdamped, so
    /// a released trunk overshoots past upright before it settles.
    /// </summary>
    private const float SpringDamping = 3.2f;

    /// <summary>Near-rest snap tolerances.</summary>
    private const float SettleAngle = 0.008f;
    private const float SettleVel = 0.02f;

    private static readonly Slot[] _slots = new Slot[Slots];

    private static Image _image;
    private static ImageTexture _texture;
    /// <summary>
    /// Number of slots last handed to the trunk material; nonzero means the shader still holds
    /// bends that must be cleared.
    /// </summary>
    private static int _uploaded;
    private static float _soundRest;

    /// <summary>Allows bends to be simulated in headless runs.</summary>
    public static bool AllowHeadless { get; set; }

    /// <summary>
    /// In headless runs, Press and Step do nothing unless AllowHeadless is set.
    /// </summary>
    private static bool Muted => LaunchOptions.Headless && !AllowHeadless;

    /// <summary>Live (pressed or releasing) slots.</summary>
    public static int Live
    {
        get
        {
            int n = 0;
            for (int i = 0; i < Slots; i++)
            {
                if (_slots[i].Active) { n++; }
            }

            return n;
        }
    }

    /// <summary>Current radian lean for a sapling key (zero if it has no slot).</summary>
    public static float AngleOf(long key)
    {
        for (int i = 0; i < Slots; i++)
        {
            if (_slots[i].Active && _slots[i].Key == key) { return _slots[i].Angle; }
        }

        return 0f;
    }

    /// <summary>Lean direction for a sapling key (zero if it has no slot).</summary>
    public static Vector2 DirectionOf(long key)
    {
        for (int i = 0; i < Slots; i++)
        {
            if (_slots[i].Active && _slots[i].Key == key) { return _slots[i].Dir; }
        }

        return Vector2.Zero;
    }

    /// <summary>Forget all slots + the uploaded state.</summary>
    public static void Clear()
    {
        for (int i = 0; i < Slots; i++) { _slots[i] = default; }

        _image = null;
        _texture = null;
        _soundRest = 0f;
        // The material is told only when something was uploaded, so repeated clears don't touch
        // it.
        if (_uploaded != 0)
        {
            _uploaded = 0;
            TreeMaterial.SetSaplingBends(null, 0);
        }
    }

    /// <summary>Pure geometry test: does the sapling at <paramref name="saplingRoot"/> touch the
    /// vehicle's hull box (centre and size in vehicle-local space), and how hard? A height band
    /// gate, the XZ distance to the box padded by <see cref="BumperPad"/> with linear falloff, and a
    /// contact-height factor combine multiplicatively.
    /// Returns the penetration fraction (target bend = fraction × <see cref="MaxBendRadians"/>);
    /// <paramref name="bendDir"/> is the lean direction: along the motion when the vehicle moves,
    /// else extending an existing lean, else away from the vehicle.</summary>
    public static bool TestVehicleOverlap(
        Transform3D vehicleXform,
        Vector3 boxCentre, Vector3 boxSize,
        Vector3 vehicleMotion, Vector3 saplingRoot,
        float saplingHeight,
        Vector2 existingDir,
        out Vector2 bendDir, out float targetFraction)
    {
        bendDir = existingDir;
        targetFraction = 0f;

        Vector3 local = saplingRoot - vehicleXform.Origin;
        // The basis is orthonormalized so that a scaled vehicle transform doesn't stretch the
        // local distances compared against the box.
        Basis orth = vehicleXform.Basis.Orthonormalized();
        float localX = (float)local.Dot(orth.X);
        float localY = (float)local.Dot(orth.Y);
        float localZ = (float)local.Dot(orth.Z);

        Vector3 half = boxSize * 0.5f;
        float bandMin = (float)(boxCentre.Y - half.Y);
        float bandMax = (float)(boxCentre.Y + half.Y);

        // Height gate: the box must overlap the trunk, from just below the root up to its top.
        if (bandMin > localY + saplingHeight || bandMax < localY - 0.5f)
        {
            return false;
        }

        // XZ bumper gate: distance from the sapling to the hull box footprint.
        float extX = Mathf.Max(0f, Mathf.Abs(localX - (float)boxCentre.X) - (float)half.X);
        float extZ = Mathf.Max(0f, Mathf.Abs(localZ - (float)boxCentre.Z) - (float)half.Z);
        float span = Mathf.Sqrt((extX * extX) + (extZ * extZ));
        if (span >= BumperPad)
        {
            return false;
        }

        // Distance falloff: full press at the box, nothing at the edge of the pad.
        float distanceFactor = 1f - (span / BumperPad);

        // Contact height above the root: low contacts press fully, higher ones fade toward the crown.
        float contactHeight = bandMin - localY;
        float heightFactor = contactHeight <= 0.8f
            ? 1f
            : Mathf.Clamp((saplingHeight - contactHeight) / Mathf.Max(saplingHeight * 0.6f, 0.5f), 0f, 1f);

        targetFraction = distanceFactor * heightFactor;
        if (targetFraction <= 0.01f)
        {
            return false;
        }

        Vector2 motionXz = new((float)vehicleMotion.X, (float)vehicleMotion.Z);
        float motionLen = (float)motionXz.Length();
        // Uses the unrotated world offset, so rivenDir points away from the vehicle in world XZ.
        // Within 5 cm (0.05² = 0.0025) it falls back to the vehicle's −Z axis.
        Vector2 offset = new((float)local.X, (float)local.Z);
        Vector2 rivenDir = offset.LengthSquared() > 0.0025f
            ? offset.Normalized()
            : new Vector2((float)-orth.Z.X, (float)-orth.Z.Z).Normalized();
        // When moving faster than the pad threshold, the lean follows the motion 78 % and pushes
        // outward 22 %.
        if (motionLen > BumperPad)
        {
            Vector2 motionDir = motionXz / motionLen;
            Vector2 blended = (motionDir * 0.78f) + (rivenDir * 0.22f);
            bendDir = blended.LengthSquared() > 0.0001f ? blended.Normalized() : motionDir;
        }
        else if (existingDir.LengthSquared() > 0.5f)
        {
            bendDir = existingDir.Normalized(); // already bent — the new hit extends the lean
        }
        else
        {
            bendDir = rivenDir.LengthSquared() > 0.0001f ? rivenDir : Vector2.Right;
        }

        return true;
    }

    /// <summary>Marks a sapling as pressed toward the target lean. <paramref name="allowFx"/>: a
    /// fresh hit may spawn a leaf puff and play a brush sound (rate-limited).</summary>
    public static void Press(
        long key,
        Vector3 root,
        Vector2 dir,
        float targetFraction,
        bool allowFx = true)
    {
        if (Muted || targetFraction <= 0f)
        {
            return;
        }

        Vector2 heading = dir.LengthSquared() > 0.0001f ? dir.Normalized() : Vector2.Right;
        float target = Mathf.Clamp(targetFraction, 0f, 1f) * MaxBendRadians;
        int slot = FindOrAllocate(key);
        ref Slot pressed = ref _slots[slot];
        // Fresh means a new slot or one not pressed last frame. Effects therefore fire once at the
        // start of a contact, not every frame.
        bool freshHit = !pressed.Active || !pressed.WasPressed;
        pressed.Active = true;
        pressed.Key = key;
        pressed.Root = root;
        // A deeper press already made this frame keeps its direction.
        pressed.Dir = pressed.Pressed && pressed.Target >= target ? pressed.Dir : heading;
        pressed.Target = Mathf.Max(pressed.Target, target); // overlapping hits keep the deepest
        pressed.Pressed = true;

        if (freshHit && allowFx && !LaunchOptions.Headless)
        {
            // A small leaf puff toward the bend heading, and one brush sound at most every 0.22 s.
            var puffDir = new Vector3(heading.X, 0.25f, heading.Y);
            DebrisFX.Spawn(
                DebrisFX.Material.Leaves,
                root + (Vector3.Up * 0.9f),
                puffDir,
                0.7f, 0.9f,
                default, 0.5f);
            // _soundRest counts down in Step, so at most one brush sound plays per 0.22 s across
            // all saplings.
            if (_soundRest <= 0f)
            {
                _soundRest = 0.22f;
                Sfx.Play(SfxCue.FoliageBrush, root + (Vector3.Up * 0.6f), -2f);
            }
        }
    }

    /// <summary>Advance the registry one frame: ease pressed slots toward their target, spring
    /// released slots back to rest (two substeps on long frames), free settled ones, then pack the
    /// live slots into the texture the trunk shader samples. With <paramref name="trunks"/> given,
    /// live vehicles press standing saplings first.</summary>
    public static void Step(float dt, System.Collections.Generic.IReadOnlyCollection<TreeTrunk> trunks = null)
    {
        if (Muted || dt <= 0f)
        {
            return;
        }

        _soundRest = Mathf.Max(0f, _soundRest - dt);

        // Live vehicles press standing saplings through the same press channel.
        if (trunks != null && trunks.Count > 0)
        {
            VehicleField field = VehicleField.Current;
            if (field != null && field.ActiveCount > 0)
            {
                ScanVehicles(field, trunks);
            }
        }

        // dt is capped at 0.1. Example: a dt of 0.05 gives two spring substeps of 0.025; a dt of
        // 0.3 gives two of 0.05.
        float step = Mathf.Min(dt, 0.1f);
        int substeps = step > 0.035f ? 2 : 1;
        float sub = step / substeps;

        int used = 0;
        for (int i = 0; i < Slots; i++)
        {
            ref Slot s = ref _slots[i];
            if (!s.Active)
            {
                continue;
            }

            if (s.Pressed)
            {
                // Exponential ease toward the target, with at least 18 rad/s of travel while rising.
                float fset = 1f - Mathf.Exp(-28f * step);
                float ease = Mathf.Lerp(s.Angle, s.Target, fset);
                if (s.Target > s.Angle)
                {
                    // 18 rad/s is 0.3 rad per frame at 60 fps, so a fresh hit reaches its lean in
                    // a few frames.
                    ease = Mathf.Max(ease, Mathf.MoveToward(s.Angle, s.Target, step * 18f));
                }
                s.Angle = Mathf.Clamp(ease, -0.35f, MaxBendRadians);
                // Velocity is zeroed so a release starts the spring from rest at the current lean.
                s.Vel = 0f;
            }
            else
            {
                for (int j = 0; j < substeps; j++)
                {
                    // Velocity is updated before angle (semi-implicit Euler), which keeps the
                    // damped spring stable at these substep sizes.
                    float accel = (-SpringStiffness * s.Angle) - (SpringDamping * s.Vel);
                    s.Vel += accel * sub;
                    s.Angle += s.Vel * sub;
                }

                s.Angle = Mathf.Clamp(s.Angle, -0.45f, MaxBendRadians);
                // A settled slot is reset to default, which frees it for FindOrAllocate.
                if (Mathf.Abs(s.Angle) < SettleAngle && Mathf.Abs(s.Vel) < SettleVel)
                {
                    s = default;
                    continue;
                }
            }

            // Clearing Pressed and Target means a sapling not pressed again before the next Step
            // starts springing back.
            s.WasPressed = s.Pressed;
            s.Pressed = false;
            s.Target = 0f;
            used++;
        }

        // When the last slot frees, one more upload runs with zero slots so the shader drops the
        // old bends.
        if (used == 0 && _uploaded == 0)
        {
            return;
        }

        if (LaunchOptions.Headless)
        {
            _uploaded = used; // count parity, no GPU
            return;
        }

        EnsureTexture();
        int written = 0;
        // Live slots are packed densely from texel 0, so the shader reads only the first 2 ×
        // written texels.
        for (int i = 0; i < Slots && written < used; i++)
        {
            ref Slot s = ref _slots[i];
            if (!s.Active)
            {
                continue;
            }

            _image.SetPixel(written * 2, 0, new Color((float)s.Root.X, (float)s.Root.Y, (float)s.Root.Z, s.Angle));
            _image.SetPixel((written * 2) + 1, 0, new Color((float)s.Dir.X, (float)s.Dir.Y, 0f, 0f));
            written++;
        }

        _texture.Update(_image);
        _uploaded = written;
        TreeMaterial.SetSaplingBends(_texture, written);
    }

    /// <summary>Live vehicles press standing saplings within reach of their hull box, through the
    /// same press channel; effects only fire while the vehicle is moving.</summary>
    private static void ScanVehicles(VehicleField field, System.Collections.Generic.IReadOnlyCollection<TreeTrunk> trunks)
    {
        foreach (Vehicle vehicle in field.Vehicles)
        {
            if (!GodotObject.IsInstanceValid(vehicle) || !vehicle.IsInsideTree())
            {
                continue;
            }

            (Vector3, Vector3)? hull = vehicle.HullBox;
            if (hull == null)
            {
                continue;
            }

            var (boxCentre, boxSize) = hull.Value;
            Transform3D xform = vehicle.GlobalTransform;
            Vector3 origin = xform.Origin;
            // A cheap circle pre-check around the vehicle origin. Example: a 2 × 4.5 box gives a
            // reach of 2.25 + 0.35 + 1 = 3.6 and reach2 = 12.96.
            float reach = (float)(Mathf.Max(boxSize.X, boxSize.Z) * 0.5) + BumperPad + 1f;
            float reach2 = reach * reach;
            Vector3 motion = vehicle.Motion;

            foreach (TreeTrunk tree in trunks)
            {
                // Only sapling-stage trunks bend.
                if (tree.Placement.Stage != TreeStage.Sapling
                    || !GodotObject.IsInstanceValid(tree))
                {
                    continue;
                }

                Vector3 root = tree.Placement.Position;
                float dx = (float)(root.X - origin.X), dz = (float)(root.Z - origin.Z);
                if ((dx * dx) + (dz * dz) > reach2)
                {
                    continue;
                }

                long id = tree.Id.Packed;
                Vector2 dir = DirectionOf(id);
                if (TestVehicleOverlap(
                        xform, boxCentre, boxSize,
                        motion, root, tree.Placement.Height, dir,
                        out Vector2 bend, out float fraction))
                {
                    // Effects fire only when the motion's squared length exceeds 0.25, i.e. its
                    // length exceeds 0.5.
                    Press(id, root, bend, fraction, motion.LengthSquared() > 0.25f);
                }
            }
        }
    }

    /// <summary>Slot for a sapling key: existing slot first, then a free one, else recycle the
    /// slot that is furthest gone (least angle among released; if all pressed, the least-pressed).</summary>
    private static int FindOrAllocate(long key)
    {
        int free = -1;
        int recycle = 0;
        float recycleScore = float.MaxValue;
        for (int i = 0; i < Slots; i++)
        {
            ref Slot s = ref _slots[i];
            if (s.Active && s.Key == key)
            {
                return i;
            }

            if (!s.Active && free < 0)
            {
                free = i;
            }

            // Pressed slots rank above released ones; tie-break by the angle's magnitude.
            float score = (s.Pressed ? 10f : 0f) + Mathf.Abs(s.Angle);
            if (score < recycleScore)
            {
                recycleScore = score;
                recycle = i;
            }
        }

        if (free >= 0)
        {
            return free;
        }

        // The recycled slot restarts from zero angle, so the new key counts as a fresh hit.
        _slots[recycle] = default;
        return recycle;
    }

    private static void EnsureTexture()
    {
        if (_texture != null)
        {
            return;
        }

        // Two RGBAF texels per slot: 2 × 24 = 48 wide, one row.
        _image = Image.CreateEmpty(2 * Slots, 1, false, Image.Format.Rgbaf);
        _texture = ImageTexture.CreateFromImage(_image);
    }

    private struct Slot
    {
        public bool Active;
        public long Key;
        public Vector3 Root;
        public Vector2 Dir;
        public float Angle;
        public float Vel;
        public float Target;
        public bool Pressed;
        public bool WasPressed;
    }
}
