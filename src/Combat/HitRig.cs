using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Combat;

/// <summary>
/// Hit boxes on a body: one box along each bone that matters (fingers and toes fold into their
/// hand or foot), each naming the <see cref="HitZone"/> it stands for. The boxes sit on the
/// hitbox layer (1024) as one area, are built at the pose the model shows, and follow the bones
/// when the geometry is asked about, so a shot meets the body where it stands.
/// </summary>
public sealed partial class HitRig : Area3D
{
    /// <summary>The collision layer ray queries look for hit boxes on.</summary>
    public const uint Layer = 1024u;

    /// <summary>Bone-name pieces that never get a box of their own.</summary>
    private static readonly string[] Folded = { "Index", "Thumb", "Middle", "Ring", "Little", "Pinky", "Finger", "Toe" };

    /// <summary>Every rig on the tree, for the queries that freshen the ones they pass.</summary>
    private static readonly HashSet<HitRig> Live = new();

    /// <summary>Until when (ticks, ms) every rig follows every frame because shots are in flight.</summary>
    private static ulong _fullRateUntil;

    private sealed class Part
    {
        public CollisionShape3D Shape;
        public int Bone = -1;
        public Transform3D Offset = Transform3D.Identity;
        public Vector3 HalfExtents;
        public HitZone Zone;
    }

    private readonly List<Part> _parts = new();
    private readonly Dictionary<CollisionShape3D, HitZone> _zoneByShape = new();
    private Node3D _model;
    private Vector3 _trackedAt;
    private ulong _followedFrame;
    private bool _suspended;

    /// <summary>The skeleton the boxes ride, or null for a model without one.</summary>
    public Skeleton3D Skeleton { get; private set; }

    /// <summary>How many boxes the rig carries.</summary>
    public int PartCount => _parts.Count;

    /// <summary>The animal these boxes belong to, when the rig hangs on one.</summary>
    public Animal Body => GetParent() as Animal;

    /// <summary>The player these boxes belong to, when the rig hangs on one.</summary>
    public PlayerController Player => GetParent() as PlayerController;

    /// <summary>Boxes for an animal's model, sized by its species where the model has no bones.</summary>
    public static HitRig Build(Node3D model, AnimalSpecies species, string path)
        => Make(model, species?.BodyRadius ?? 0.3f, species?.BodyHeight ?? 1.8f, path);

    /// <summary>Boxes for a player's model.</summary>
    public static HitRig BuildForPlayer(Node3D model, string key) => Make(model, 0.3f, 1.8f, key);

    /// <summary>Shots are in flight: every rig follows its bones every frame for half a second.</summary>
    public static void KeepFullRate() => _fullRateUntil = Time.GetTicksMsec() + 500UL;

    /// <summary>Puts the boxes of every rig near the segment where their bones are now.</summary>
    public static void FreshenAlong(Vector3 from, Vector3 to)
    {
        foreach (var rig in Live)
        {
            Vector3 at = rig._trackedAt;
            Vector3 closest = Geometry3D.GetClosestPointToSegment(at, from, to);
            if (closest.DistanceSquaredTo(at) <= 9f) rig.Follow();
        }
    }

    /// <summary>Puts the boxes of every rig near a point where their bones are now.</summary>
    public static void FreshenAround(Vector3 position, float reach)
    {
        float within = 3f + Mathf.Max(0f, reach);
        foreach (var rig in Live)
            if (rig._trackedAt.DistanceSquaredTo(position) <= within * within) rig.Follow();
    }

    private static HitRig Make(Node3D model, float radius, float height, string key)
    {
        var rig = new HitRig
        {
            Name = "HitRig",
            CollisionLayer = Layer,
            CollisionMask = 0u,
            Monitoring = false,
            Monitorable = true,
        };
        rig._model = model;
        rig.Skeleton = model == null ? null : FindSkeleton(model);
        if (rig.Skeleton != null) rig.BoxBones(rig.Skeleton, radius);
        if (rig._parts.Count == 0) rig.BoxWhole(radius, height);
        rig._trackedAt = model != null && model.IsInsideTree() ? model.GlobalTransform.Origin : Vector3.Zero;
        return rig;
    }

    private static Skeleton3D FindSkeleton(Node node)
    {
        if (node is Skeleton3D skeleton) return skeleton;
        foreach (Node child in node.GetChildren())
            if (FindSkeleton(child) is { } found) return found;
        return null;
    }

    private static bool IsFolded(string bone)
    {
        foreach (string piece in Folded)
            if (bone.Contains(piece, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static HitZone ZoneOf(string bone)
    {
        string name = bone.ToLowerInvariant();
        if (name.Contains("head") || name.Contains("neck") || name.Contains("skull") || name.Contains("jaw")) return HitZone.Head;
        if (name.Contains("hip") || name.Contains("pelvis") || name.Contains("spine") || name.Contains("chest")
            || name.Contains("torso") || name.Contains("body") || name.Contains("root")) return HitZone.Body;
        return HitZone.Limb;
    }

    // One box per bone, from the bone to its children (or, for an end bone, half its parent's
    // length onward), a third as thick as it is long.
    private void BoxBones(Skeleton3D skeleton, float radius)
    {
        int count = skeleton.GetBoneCount();
        for (int bone = 0; bone < count; bone++)
        {
            string name = skeleton.GetBoneName(bone);
            if (IsFolded(name)) continue;
            Vector3 start = skeleton.GetBoneGlobalPose(bone).Origin;
            Vector3 end = start;
            int reached = 0;
            foreach (int child in skeleton.GetBoneChildren(bone))
            {
                if (IsFolded(skeleton.GetBoneName(child))) continue;
                end += skeleton.GetBoneGlobalPose(child).Origin - start;
                reached++;
            }
            HitZone zone = ZoneOf(name);
            if (reached > 0) end = start + (end - start) / reached;
            else
            {
                int parent = skeleton.GetBoneParent(bone);
                if (parent < 0) continue;
                Vector3 along = start - skeleton.GetBoneGlobalPose(parent).Origin;
                // A head carries on for as long as its neck; other ends for half their bone.
                end = start + along * (zone == HitZone.Head ? 1.6f : 0.5f);
            }
            float length = (end - start).Length();
            if (length < 0.03f) continue;
            float thick = Mathf.Clamp(length * (zone == HitZone.Limb ? 0.35f : 0.8f), 0.05f, Mathf.Max(radius * 1.4f, 0.08f));
            Vector3 axis = (end - start) / length;
            Basis basis = BasisAlong(axis);
            var boneGlobal = skeleton.GetBoneGlobalPose(bone);
            var centre = new Transform3D(basis, (start + end) * 0.5f);
            AddPart(zone, new Vector3(thick, length, thick) * 0.5f, bone, boneGlobal.AffineInverse() * centre);
        }
    }

    // A model without bones: a torso box with a head on it and the legs below.
    private void BoxWhole(float radius, float height)
    {
        float r = Mathf.Max(radius, 0.05f), h = Mathf.Max(height, 0.2f);
        AddPart(HitZone.Limb, new Vector3(r, h * 0.2f, r), -1, new Transform3D(Basis.Identity, new Vector3(0f, h * 0.2f, 0f)));
        AddPart(HitZone.Body, new Vector3(r, h * 0.225f, r), -1, new Transform3D(Basis.Identity, new Vector3(0f, h * 0.625f, 0f)));
        AddPart(HitZone.Head, new Vector3(r * 0.7f, h * 0.075f, r * 0.7f), -1, new Transform3D(Basis.Identity, new Vector3(0f, h * 0.925f, 0f)));
    }

    private static Basis BasisAlong(Vector3 y)
    {
        Vector3 x = Mathf.Abs(y.Dot(Vector3.Forward)) > 0.9f ? Vector3.Right : Vector3.Forward.Cross(y).Normalized();
        Vector3 z = x.Cross(y).Normalized();
        return new Basis(x, y, z);
    }

    private void AddPart(HitZone zone, Vector3 halfExtents, int bone, Transform3D offset)
    {
        var shape = new CollisionShape3D
        {
            Name = $"Box{_parts.Count}",
            Shape = new BoxShape3D { Size = halfExtents * 2f },
        };
        AddChild(shape);
        _parts.Add(new Part { Shape = shape, Bone = bone, Offset = offset, HalfExtents = halfExtents, Zone = zone });
        _zoneByShape[shape] = zone;
    }

    public override void _EnterTree()
    {
        if (!_suspended) Live.Add(this);
        Follow();
    }

    public override void _ExitTree() => Live.Remove(this);

    /// <summary>Whether any box stands for <paramref name="zone"/>.</summary>
    public bool HasZone(HitZone zone) => _parts.Exists(p => p.Zone == zone);

    /// <summary>Whether a bone whose name holds <paramref name="piece"/> has a box of its own.</summary>
    public bool CarriesBoneNamed(Skeleton3D skeleton, string piece)
        => _parts.Exists(p => p.Bone >= 0 && skeleton.GetBoneName(p.Bone).Contains(piece, StringComparison.OrdinalIgnoreCase));

    /// <summary>Tells the rig where its body stands, for the queries that freshen it.</summary>
    public void Track(Vector3 feet) => _trackedAt = feet;

    /// <summary>Switches the boxes off while nobody may hurt the body, and back on.</summary>
    public void Suspend(bool off)
    {
        if (off == _suspended) return;
        _suspended = off;
        foreach (var part in _parts) part.Shape.SetDeferred(CollisionShape3D.PropertyName.Disabled, off);
    }

    /// <summary>A dead body takes no more hits: its boxes go off for good.</summary>
    public void Retire()
    {
        Suspend(true);
        Live.Remove(this);
    }

    /// <summary>Follows the bones each frame while shots are in flight, else every sixth frame.</summary>
    public void FollowIfDue()
    {
        ulong frame = Engine.GetPhysicsFrames();
        if (Time.GetTicksMsec() < _fullRateUntil || frame - _followedFrame >= 6UL) Follow();
    }

    /// <summary>Puts every box where its bone stands now.</summary>
    public void Follow()
    {
        _followedFrame = Engine.GetPhysicsFrames();
        if (!IsInsideTree()) return;
        Transform3D root = Skeleton != null && Skeleton.IsInsideTree() ? Skeleton.GlobalTransform
            : _model != null && _model.IsInsideTree() ? _model.GlobalTransform : GlobalTransform;
        _trackedAt = root.Origin;
        foreach (var part in _parts)
        {
            Transform3D bone = part.Bone >= 0 && Skeleton != null ? Skeleton.GetBoneGlobalPose(part.Bone) : Transform3D.Identity;
            part.Shape.GlobalTransform = root * bone * part.Offset;
        }
    }

    /// <summary>The zone of the box a ray query reported by its shape index.</summary>
    public HitZone ZoneOfShape(int shapeIndex)
    {
        uint owner = ShapeFindOwner(shapeIndex);
        return ShapeOwnerGetOwner(owner) is CollisionShape3D shape && _zoneByShape.TryGetValue(shape, out var zone)
            ? zone : HitZone.Body;
    }

    /// <summary>
    /// The nearest box a shot from <paramref name="origin"/> along <paramref name="direction"/>
    /// meets within <paramref name="range"/>, its zone and where it meets it.
    /// </summary>
    public bool Aim(Vector3 origin, Vector3 direction, float range, out HitZone zone, out Vector3 point)
    {
        Follow();
        zone = HitZone.Body;
        point = origin;
        if (direction.LengthSquared() < 1e-8f) return false;
        Vector3 dir = direction.Normalized();
        float best = range;
        bool found = false;
        foreach (var part in _parts)
        {
            if (part.Shape.Disabled) continue;
            Transform3D box = part.Shape.GlobalTransform.Orthonormalized();
            Transform3D toLocal = box.AffineInverse();
            Vector3 o = toLocal * origin;
            Vector3 d = toLocal.Basis * dir;
            if (!Slab(o, d, part.HalfExtents, out float t) || t > best) continue;
            best = t;
            zone = part.Zone;
            point = origin + dir * t;
            found = true;
        }
        return found;
    }

    /// <summary>The middle of the first box of <paramref name="zone"/>.</summary>
    public bool TryAimPoint(HitZone zone, out Vector3 point)
    {
        Follow();
        foreach (var part in _parts)
        {
            if (part.Zone != zone) continue;
            point = part.Shape.GlobalTransform.Origin;
            return true;
        }
        point = Vector3.Zero;
        return false;
    }

    // Ray against an axis-aligned box about the origin; the entry distance, or 0 from inside.
    private static bool Slab(Vector3 o, Vector3 d, Vector3 half, out float t)
    {
        float near = 0f, far = float.MaxValue;
        for (int axis = 0; axis < 3; axis++)
        {
            float oa = (float)o[axis], da = (float)d[axis], h = (float)half[axis];
            if (Mathf.Abs(da) < 1e-8f)
            {
                if (oa < -h || oa > h) { t = 0f; return false; }
                continue;
            }
            float t1 = (-h - oa) / da, t2 = (h - oa) / da;
            if (t1 > t2) (t1, t2) = (t2, t1);
            near = Mathf.Max(near, t1);
            far = Mathf.Min(far, t2);
            if (near > far) { t = 0f; return false; }
        }
        t = near;
        return true;
    }
}
