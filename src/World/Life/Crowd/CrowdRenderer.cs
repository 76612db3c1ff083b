using System.Collections.Generic;
using Godot;
using Godot.Bridge;
using Zalteno.Core.Combat;

namespace Zalteno.Core.World.Life.Crowd;

public sealed partial class CrowdRenderer : Node3D
{
    public const string NodeName = "CrowdRenderer";
    public const float DrawRange = 250;
    public const float NearRange = 45;
    public const float FadeSeconds = 0.3f;
    private const double OriginSnap = 64;

    // How far ahead, in seconds since its last tick, a record is carried along
    // its heading.
    private const float CarryOn = 0.75f;

    // How quickly a drawn body follows its record, and how fast it turns.
    private const float Follow = 6;
    private const float TurnRate = 4;

    // a 3x4 transform and four custom floats per instance
    private const int Stride = 16;

    // A kill fells: the body tips onto its side, then lies as the mesh sinks into
    // the ground.
    public const float FallSeconds = 0.6f;
    public const float LieSeconds = 4;
    public const float SinkSeconds = 1.5f;

    // What has been drawn of a record, kept between frames.
    private sealed class Drawn
    {
        public AnimalRecord? Record;   // the record last drawn
        public float DeadFor;          // time since it was first drawn dead
        public Vector3          At;
        public float            Yaw;
        public double            Phase;
        public int               Gait;
        public int               FromGait;
        public float             Fade = 1;
        public float            ActiveFor;
        public ulong             Frame;   // the last process frame a body was drawn
    }

    private sealed class Batch
    {
        public required MultiMeshInstance3D Node;
        public required MultiMesh           Mesh;
        public int                      Count;
        public float[]              Buffer = [];
    }

    private readonly Dictionary<int, Drawn>                        _drawn   = [];
    private readonly Dictionary<(string, int, bool), Batch>        _batches = [];
    private readonly List<int>                                      _gone    = [];

    // With --crowdall on the command line an active record is drawn as well,
    // beside its solo body.
    private static readonly bool Beside = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--crowdall") >= 0;

    public required AnimalField Field { get; init; }

    public static CrowdRenderer? Current { get; private set; }

    public override void _EnterTree() => Current = this;

    public override void _ExitTree()
    {
        // A renderer that has already replaced this one as Current is left in place.
        if (Current == this) Current = null;
    }

    // This node jumps to a new snapped origin between frames; interpolating it
    // would smear that jump across every instance.
    public override void _Ready()
    {
        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;
    }

    private Vector3 _eye;

    public int DrawnLastFrame { get; private set; }

    // Timed under NodeName by <see cref="LifeProfile"/>.
    public override void _Process(double delta)
    {
        long started = LifeProfile.Begin();
        DrawTick(delta);
        LifeProfile.End(NodeName, started);
    }

    private void DrawTick(double delta)
    {
        // Without a camera nothing is rebuilt, and the last uploaded buffers stay on screen.
        if (GetViewport()?.GetCamera3D() is not { } camera) return;

        float frame = (float)delta;
        Vector3 eye = camera.GlobalPosition;

        // The shared space is shifted onto whole steps of OriginSnap, so the
        // floats handed to the driver stay small however far from the world
        // origin the camera is. The whole picture comes in by the same amount,
        // so what can be seen does not move.
        Vector3 origin = new(
            (float)(System.Math.Round(eye.X / OriginSnap) * OriginSnap),
            (float)(System.Math.Round(eye.Y / OriginSnap) * OriginSnap),
            (float)(System.Math.Round(eye.Z / OriginSnap) * OriginSnap));
        GlobalTransform = new Transform3D(Basis.Identity, origin);

        // Batches and their buffers persist; only the counts restart each frame.
        foreach (var batch in _batches.Values) batch.Count = 0;
        ulong frameNow = Engine.GetProcessFrames();
        ulong now = Time.GetTicksMsec();

        int drawn = 0;
        _eye = eye;

        foreach (var record in Field.Animals) drawn += Consider(record, eye, origin, frame, frameNow, now) ? 1 : 0;

        // Replicas mirrored from elsewhere are drawn the same way.
        foreach (var record in Field.CrowdReplicas) drawn += Consider(record, eye, origin, frame, frameNow, now) ? 1 : 0;
        DrawnLastFrame = drawn;

        Upload();
        Forget(frameNow);
    }

    private bool Consider(AnimalRecord record, Vector3 eye, Vector3 origin, float dt, ulong frame, ulong now)
    {
        if (record.Species.CrowdLooks <= 0 || CrowdBake.For(record.Species) is not { Ready: true } bake) return false;

        // A boss, or one coming up out of the ground: those are the solo
        // `Animal`'s to show.
        if (record.IsBoss || record.IsRising) return false;

        _drawn.TryGetValue(record.Id.Packed, out var state);
        if (record.IsDead)
        {
            // A dead one is drawn only while it is still remembered and has no
            // active solo body, for as long as its fall, lying and sinking last.
            if (state is null || record.IsActive || (state.DeadFor += dt) > FallSeconds + LieSeconds + SinkSeconds) return false;

            state.Frame = frame;
            Add(bake, record, state, origin);
            return true;
        }

        if (Beside && record.IsActive && record.Body is { } body && GodotObject.IsInstanceValid(body))
        {
            state ??= _drawn[record.Id.Packed] = new Drawn();
            state.At = body.GlobalPosition + body.GlobalBasis.X * 1.2f;
            state.Yaw = record.Yaw;
            // The position comes from the solo body, so only the gait and phase advance.
            Step(state, record, bake, dt, now, false);
        }
        else if (record.IsActive)
        {
            // The solo body is on show; a copy drawn before lingers only for a
            // moment so the hand-over does not blink.
            if (state is null || (state.ActiveFor += dt) > 0.45f) return false;
        }
        else
        {
            // Nearby only: the rest of a world's crowd exists for the scalar
            // simulation, not for anyone looking at one pen.
            Vector3 offset = record.Position with { Y = eye.Y } - eye;
            if (offset.X * offset.X + offset.Z * offset.Z > DrawRange * DrawRange) return false;

            state ??= _drawn[record.Id.Packed] = new Drawn
            {
                At = record.Position,
                Yaw = record.Yaw,

                // So a group of the same look does not walk in step.
                Phase = (record.Id.Packed & 0xFF) / 255d,
            };

            state.Record = record;
            // A later hand-over gets its full 0.45 s again.
            state.ActiveFor = 0;
            Step(state, record, bake, dt, now, true);
        }

        state.Frame = frame;
        Add(bake, record, state, origin);
        return true;
    }

    private static void Step(Drawn state, AnimalRecord record, CrowdBake bake, float dt, ulong now, bool followAtSpeed)
    {
        if (!followAtSpeed)
        {
            Gait(state, record, bake, dt);
            return;
        }

        // The record's position is the truth, carried forward along its heading
        // for the time since its last tick; the drawn body eases towards that,
        // or jumps there when it is far off.
        float carry = Mathf.Clamp((now - record.TickedAtMs) / 1000f, 0, CarryOn);
        Vector3 predicted = record.Position + record.Desired * carry;
        // This is frame-rate independent: at 60 fps, ease is 1 - e^-0.1, about 0.095 per frame.
        float ease = 1 - Mathf.Exp(-Follow * dt);
        // A body more than 5 units off its predicted spot snaps to it instead of gliding.
        state.At = state.At.DistanceSquaredTo(predicted) > 25 ? predicted : state.At.Lerp(predicted, ease);

        if (record.Speed > 0.1f)
        {
            // The error is wrapped to [-π, π] so the body turns the short way. At 4 rad/s it turns
            // about 0.067 rad per frame at 60 fps.
            float error = (float)Mathf.Wrap((float)Mathf.Atan2(-record.Desired.X, -record.Desired.Z) - state.Yaw, -Mathf.Pi, Mathf.Pi);
            state.Yaw = (float)Mathf.Wrap(state.Yaw + Mathf.Clamp(error, -TurnRate * dt, TurnRate * dt), -Mathf.Pi, Mathf.Pi);
        }

        Gait(state, record, bake, dt);
    }

    private static void Gait(Drawn state, AnimalRecord record, CrowdBake bake, float dt)
    {
        float speed = record.Speed;
        var species = record.Species;
        float walk = Animal.GaitPace(species, false);
        float run = Animal.GaitPace(species, true);
        // For example, walk 1.5 and run 5 give a boundary of (2.25 + 2.5) / 2 = 2.375. Speeds up
        // to 0.35 idle.
        float boundary = (walk * 1.5f + run * 0.5f) * 0.5f;
        int gait = speed <= Animal.CrowdMoveOn ? 0 : speed > boundary ? 2 : 1;

        // A gait changed midway through its fade does not start again from
        // nothing: the animation swings back to where the fade has got to and
        // carries on towards the other, so a quick change back blends rather
        // than cuts.
        if (gait != state.Gait)
        {
            // Reversing mid-fade swaps the ends and mirrors the weight, so a fade at 0.3 carries
            // on from 0.7.
            if (gait == state.FromGait && state.Fade < 1)
            {
                state.FromGait = state.Gait;
                state.Fade = 1 - state.Fade;
            }
            else
            {
                // Past halfway the gait being left is the one on show. Before that, the older
                // FromGait still dominates, so it is kept.
                state.FromGait = state.Fade >= 0.5f ? state.Gait : state.FromGait;
                state.Fade = 0;
            }

            state.Gait = gait;
        }

        state.Fade = Mathf.Min(1, state.Fade + dt / FadeSeconds);

        var clip = ClipOf(bake, state.Gait);

        // Playback follows the speed against the gait's own pace.
        float rate = state.Gait switch
        {
            1 => Mathf.Clamp(speed / Mathf.Max(walk, 0.01f), Animal.CrowdMinGaitRate, Animal.CrowdMaxWalkRate),
            2 => Mathf.Clamp(speed / Mathf.Max(run, 0.01f), Animal.CrowdMinGaitRate, 2.4f),
            _ => 1,
        };

        // Phase stays in [0, 1) and is shared by both clips of a fade.
        state.Phase = (state.Phase + dt * rate / clip.Seconds) % 1;
    }

    private static CrowdBake.Clip ClipOf(CrowdBake bake, int gait) => gait switch
    {
        1 => bake.Walk,
        2 => bake.Run,
        _ => bake.Idle,
    };

    private void Add(CrowdBake bake, AnimalRecord record, Drawn state, Vector3 origin)
    {
        int look = CrowdLooks.IndexOf(record.Species, record.Id);
        if (bake.Looks[look] is not { } mesh) return;

        // Near is a full 3D distance. Crossing 45 units moves the instance into the other batch
        // for that look.
        bool near = state.At.DistanceSquaredTo(_eye) < NearRange * NearRange;
        var key = (record.Species.Id, look, near);
        if (!_batches.TryGetValue(key, out var batch))
        {
            var multi = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseCustomData = true,
                Mesh = near ? mesh.Near : mesh.Far,
            };

            var node = new MultiMeshInstance3D
            {
                Name = $"Crowd_{record.Species.Id}_{look}_{(near ? "near" : "far")}",
                Multimesh = multi,

                // Only near batches cast shadows, unless shadows reach without
                // limit.
                CastShadow = near || float.IsPositiveInfinity(Animal.ShadowRange) ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off,
            };
            AddChild(node);

            batch = _batches[key] = new Batch { Node = node, Mesh = multi };
        }

        if ((batch.Count + 1) * Stride > batch.Buffer.Length)
            System.Array.Resize(ref batch.Buffer, System.Math.Max(Stride, (batch.Count + 1) * 2) * Stride);

        float size = record.Species.Scale * record.Size;

        // Authored towards -Z; yaw 0 heads that way.
        var basis = new Basis(Vector3.Up, state.Yaw + Mathf.Pi).Scaled(Vector3.One * size);
        var translate = state.At - origin;

        // A dead one tips onto its side over the fall, lies, then sinks into
        // the ground.
        if (state.DeadFor > 0)
        {
            float fell = Mathf.Clamp(state.DeadFor / FallSeconds, 0, 1);
            // The tip goes with the square of the fall, starting slowly and speeding up.
            basis *= new Basis(Vector3.Right, -1.507964440017468f * fell * fell);

            float sunk = Mathf.Clamp((state.DeadFor - FallSeconds - LieSeconds) / SinkSeconds, 0, 1);
            // At most it sinks 0.6 units below where it lay.
            translate += Vector3.Down * (0.6f * sunk);
        }

        // A fade packs the clip it leaves and the one it heads for together.
        var current = ClipOf(bake, state.Gait);
        var from = ClipOf(bake, state.FromGait);
        var (clip, clipPhase, clip2, clip2Phase) = state.Fade >= 1
            ? CrowdShader.Pack(current, (float)(state.Phase * current.Rows), current, 0f, 0f)
            : CrowdShader.Pack(
                from, (float)(state.Phase * from.Rows),
                current, (float)(state.Phase * current.Rows),
                state.Fade);

        int at = batch.Count * Stride;
        float[] floats = batch.Buffer;
        // Rows of a 3x4 transform: each row takes one component of the three basis columns, then
        // the translation. This is the layout Godot expects in a multimesh buffer without colours.
        floats[at + 0] = (float)basis.X.X; floats[at + 1] = (float)basis.Y.X; floats[at + 2]  = (float)basis.Z.X; floats[at + 3]  = (float)translate.X;
        floats[at + 4] = (float)basis.X.Y; floats[at + 5] = (float)basis.Y.Y; floats[at + 6]  = (float)basis.Z.Y; floats[at + 7]  = (float)translate.Y;
        floats[at + 8] = (float)basis.X.Z; floats[at + 9] = (float)basis.Y.Z; floats[at + 10] = (float)basis.Z.Z; floats[at + 11] = (float)translate.Z;
        floats[at + 12] = clip;
        floats[at + 13] = clipPhase;
        floats[at + 14] = clip2;
        floats[at + 15] = clip2Phase;

        batch.Count++;
    }

    /// <summary>
    /// A hitscan against the standing bodies drawn here with no active solo
    /// body: an upright column per body, split into head, body and limbs by
    /// the height it is struck at.
    /// </summary>
    public bool Cast(Vector3 from, Vector3 to, out AnimalRecord? hit, out Vector3 point, out HitZone zone, out float along)
    {
        hit = null;
        point = to;
        zone = HitZone.Body;
        along = float.MaxValue;

        var span = to - from;
        double length = span.Length();
        if (length < 1e-6) return false;

        var onto = span / (float)length;
        ulong frame = Engine.GetProcessFrames();  // only what was drawn in the last few frames
        foreach (var state in _drawn.Values)
        {
            if (state.Record is not { IsDead: false } record || record.IsActive || frame - state.Frame > 2) continue;

            float size = record.Species.Scale * record.Size;
            float column = record.Species.BodyHeight * size;
            float girth = Mathf.Max(0.25f, record.Species.BodyRadius * size);

            // The closest approach is found in the ground plane. Since `onto` is a unit vector,
            // at0 is a distance along the ray, clamped to the segment. A straight-down shot has dd
            // near 0 and is tested at `from`.
            var lateral = new Vector2((float)(from.X - state.At.X), (float)(from.Z - state.At.Z));
            var dir = new Vector2((float)onto.X, (float)onto.Z);
            float dd = (float)dir.LengthSquared();
            float at0 = dd > 1e-8f ? (float)(-lateral.Dot(dir) / dd) : 0;
            at0 = Mathf.Clamp(at0, 0, (float)length);

            var closest = from + onto * at0;
            float off = (float)new Vector2((float)(closest.X - state.At.X), (float)(closest.Z - state.At.Z)).Length();
            float rise = (float)(closest.Y - state.At.Y);
            // Requiring at0 below `along` keeps the nearest body struck so far.
            if (off > girth || rise < 0 || rise > column || at0 >= along) continue;

            // Half the chord through the column in the ground plane, turned into distance along
            // the ray by dividing by the ray's horizontal share. For example, girth 0.5 and miss
            // 0.3 give 0.4, and a level shot keeps 0.4. The 0.2 floor caps this for steep shots.
            float through = Mathf.Sqrt(Mathf.Max(0, girth * girth - off * off)) / Mathf.Max(0.2f, Mathf.Sqrt(dd));
            float enters = Mathf.Max(0, at0 - through);
            along = enters;
            hit = record;
            point = from + onto * enters;

            // The zone is read at the entry point, not at the closest point. Above 84% of the
            // column is the head, and below 45% a limb.
            var part = (float)((point.Y - state.At.Y) / column);
            zone = part > 0.84f ? HitZone.Head : part < 0.45f ? HitZone.Limb : HitZone.Body;
        }

        return hit is not null;
    }

    // The nearest standing body drawn here, at least `beyond` away, that `seen`
    // accepts; the point is taken up its body from its feet.
    internal Vector3? NearestFar(Vector3 from, float beyond, System.Func<Vector3, bool>? seen = null)
    {
        Vector3? best = null;
        double bestDistance = double.MaxValue;
        ulong frame = Engine.GetProcessFrames();   // only ones drawn in the last few frames

        foreach (var state in _drawn.Values)
        {
            if (state.Record is not { IsDead: false } record || record.IsActive || frame - state.Frame > 2) continue;

            double distance = state.At.DistanceSquaredTo(from);

            // The aim point is 60% of the way up its body.
            var point = state.At + Vector3.Up * (record.Species.BodyHeight * record.Species.Scale * record.Size * 0.6f);

            // `seen` is only asked about bodies that would beat the current best.
            if (distance >= beyond * beyond && distance < bestDistance && (seen is null || seen(point))) { bestDistance = distance; best = point; }
        }

        return best;
    }

    /// <summary>
    /// Stamped with the current frame so Cast and NearestFar see it at once and a sweep this frame
    /// keeps it. Replacing an existing state restarts its gait and phase.
    /// </summary>
    internal void Place(AnimalRecord record, Vector3 at) => _drawn[record.Id.Packed] = new Drawn
        { Record = record, At = at, Frame = Engine.GetProcessFrames() };

    private void Upload()
    {
        foreach (var batch in _batches.Values)
        {
            int capacity = batch.Buffer.Length / Stride;
            // InstanceCount only changes when a buffer grew, so the multimesh is not resized every
            // frame. The whole buffer is handed over below, so its length must stay capacity *
            // Stride.
            if (batch.Mesh.InstanceCount != capacity) batch.Mesh.InstanceCount = capacity;

            // Only the first Count instances are drawn, so stale floats left past them are
            // ignored.
            batch.Mesh.VisibleInstanceCount = batch.Count;
            batch.Node.Visible = batch.Count > 0;

            // The packed floats go to the server in one call rather than one
            // transform setter per instance.
            if (batch.Count > 0) RenderingServer.MultimeshSetBuffer(batch.Mesh.GetRid(), batch.Buffer);
        }
    }

    // A body not drawn this frame has its state forgotten; sweeping every
    // thirtieth frame keeps `_drawn` flat over a long session without paying
    // for a dictionary walk every frame.
    private void Forget(ulong frame)
    {
        // Only states stamped on this exact frame survive. Anything skipped on a sweep frame loses
        // its state, including a dead one mid-fall, which is then never drawn again.
        if (_drawn.Count == 0 || frame % 30 != 0) return;

        _gone.Clear();
        foreach (var (id, state) in _drawn)
            if (state.Frame != frame) _gone.Add(id);
        foreach (int id in _gone) _drawn.Remove(id);
    }
}
