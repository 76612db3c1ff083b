using Godot;
using Zalteno.Core.Combat;
using Zalteno.Core.World;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// <see cref="HitRig"/>: a creature takes a shot where its body is.
/// <para>
/// Four things to hold on to. Every species gets several boxes — not the zero
/// that leaves every hit a named miss, and not the one capsule that calls a
/// headshot a chest hit. An upright body reads head apart from chest apart
/// from legs. The boxes are built at the pose the model shows, because that is
/// the pose somebody aims at; and they are followed when the geometry is asked
/// about, so a shot that arrives after the maintenance pass still meets where
/// things stand.
/// </para>
/// </summary>
public static class HitBoxTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("every species gets hit boxes",
            EverySpeciesCovered);
        suite.Test("an upright body reads head, chest and shin apart",
            UprightParts);
        suite.Test("fingers and toes do not get boxes of their own",
            DigitsFoldAway);
        suite.Test("the head stays a headshot when the spine bends",
            BoxesFollowThePose);
        suite.Test("boxes nobody follows are put on the body by the query that looks for them",
            QueryFreshensBoxes);
    }

    /// <summary>
    /// Every model on every species earns boxes that separate the zones — so a
    /// new model cannot arrive with no box at all, and cannot arrive as one box
    /// that makes every head a chest.
    /// </summary>
    private static void EverySpeciesCovered()
    {
        AnimalDatabase.Reload();
        foreach (var species in AnimalDatabase.All)
        {
            foreach (var path in species.ModelPaths)
            {
                // Model paths with no resource behind them are skipped, so only models in the
                // project are checked.
                if (!ResourceLoader.Exists(path)) continue;
                Run(species, path, (rig, skeleton) =>
                {
                    // Four boxes is the floor, one more than the three zones checked below
                    // strictly need.
                    SelfTest.Assert.True(rig.PartCount >= 4,
                        $"{species.Id} on {path.GetFile()}: only {rig.PartCount} hit boxes");
                    SelfTest.Assert.True(rig.HasZone(HitZone.Head), species.Id + ": nothing on it counts as a head");
                    SelfTest.Assert.True(rig.HasZone(HitZone.Body), species.Id + ": nothing on it counts as a body");
                    SelfTest.Assert.True(rig.HasZone(HitZone.Limb), species.Id + ": nothing on it counts as a limb");
                });
            }
        }
    }

    /// <summary>
    /// An upright creature's head, chest and shin are not the same answer — the
    /// whole reason one capsule was not enough.
    /// </summary>
    private static void UprightParts()
    {
        Zombie((rig, skeleton) =>
        {
            SelfTest.Assert.Equal(HitZone.Head, AimAt(rig, Bone(skeleton, "Head")), "the skull");
            SelfTest.Assert.Equal(HitZone.Body, AimAt(rig, Bone(skeleton, "Chest")), "the chest");
            SelfTest.Assert.Equal(HitZone.Limb, AimAt(rig, Bone(skeleton, "LeftLowerLeg")), "the shin");
            SelfTest.Assert.Equal(HitZone.Limb, AimAt(rig, Bone(skeleton, "RightUpperArm")), "an arm");
        });
    }

    /// <summary>
    /// Fingers and thumbs carry no box of their own, and the rig stays small.
    /// </summary>
    private static void DigitsFoldAway()
    {
        Zombie((rig, skeleton) =>
        {
            // The ceiling catches digit bones that get boxes of their own even when they are not
            // named Index or Thumb.
            SelfTest.Assert.True(rig.PartCount <= 24,
                $"a zombie carries {rig.PartCount} boxes; something is not folding in");
            SelfTest.Assert.False(rig.CarriesBoneNamed(skeleton, "Index"), "a finger has a box of its own");
            SelfTest.Assert.False(rig.CarriesBoneNamed(skeleton, "Thumb"), "a thumb has a box of its own");
        });
    }

    /// <summary>
    /// Boxes are built at the pose the model shows — the pose somebody aims at —
    /// and follow the bones after that. Here the spine bends the head down from
    /// where it was built, and a shot at that head must still be a headshot.
    /// </summary>
    private static void BoxesFollowThePose()
    {
        Zombie((rig, skeleton) =>
        {
            // Head height at the built pose, taken before the bend, is the baseline for the drop
            // check.
            var rest = Bone(skeleton, "Head").Y;
            var spine = skeleton.FindBone("Spine");
            SelfTest.Assert.True(spine >= 0, "the rig has no Spine bone");

            // This sets the Spine's pose rotation to 45 degrees about the right axis rather than
            // adding to it, and the head, further up the chain, moves with it.
            skeleton.SetBonePoseRotation(spine, new Quaternion(Vector3.Right, Mathf.DegToRad(45.0f)));
            // Without this the boxes stay at the built pose, and the shot below would be measured
            // against a head that is no longer there.
            rig.Follow();
            var head = Bone(skeleton, "Head");
            // Unless the head drops more than 0.15 m, a box left at the built pose could still
            // catch the shot and the test would prove nothing.
            SelfTest.Assert.True(head.Y < rest - 0.15f,
                $"the bend did not move the head: {rest:0.00} m standing, {head.Y:0.00} m hunched");

            // Where the head now is, read the capsule way — straight, on the body
            // radius — goes into the message. The shot must still be a headshot.
            var straight = HitZones.Classify(AnimalDatabase.Get("zombie"), Vector3.Zero, 0.0f, head);
            // Only this aimed answer is asserted; the capsule reading above goes into the message
            // and nothing else.
            SelfTest.Assert.Equal(HitZone.Head, AimAt(rig, head),
                "the skull, hunched (the capsule reading calls this " + HitZones.Label(straight) + ")");
        });
    }

    /// <summary>
    /// A ray aimed straight at a point, dead level, three metres to the front of
    /// it, and the zone it meets.
    /// </summary>
    private static HitZone AimAt(HitRig rig, Vector3 target)
    {
        // Godot's forward is -Z, so a start 3 m along +Z shoots back at the target, and the 8 m
        // range reaches it with room to spare.
        var origin = target + new Vector3(0, 0, 3);
        SelfTest.Assert.True(rig.Aim(origin, Vector3.Forward, 8.0f, out var zone, out _),
            $"nothing at all at {target.Snapped(Vector3.One * 0.01f)}");
        return zone;
    }

    /// <summary>
    /// A named bone's place in the world.
    /// </summary>
    private static Vector3 Bone(Skeleton3D skeleton, string bone)
    {
        var index = skeleton.FindBone(bone);
        SelfTest.Assert.True(index >= 0, "the rig has no " + bone + " bone");
        // The bone pose is relative to the skeleton, so the skeleton's global transform turns it
        // into a world position.
        return skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(index).Origin;
    }

    /// <summary>
    /// Put the boxes on the zombie species' first model.
    /// </summary>
    private static void Zombie(System.Action<HitRig, Skeleton3D> check)
    {
        AnimalDatabase.Reload();
        SelfTest.Assert.True(AnimalDatabase.Has("zombie"), "no zombie species to test");
        var species = AnimalDatabase.Get("zombie");
        // Only the first model is used, and a zombie with no model paths throws here.
        Run(species, species.ModelPaths[0], check);
    }

    /// <summary>
    /// Put the species' boxes on its model and hand the rig and its skeleton
    /// over while both are still on the tree, which is how the world builds and
    /// uses them. (A pose is only a thing a skeleton holds once the skeleton has
    /// run, and off the tree nothing runs it.)
    /// </summary>
    private static void Run(AnimalSpecies species, string path, System.Action<HitRig, Skeleton3D> check)
    {
        var host = SelfTest.Host;
        // With no host there is no tree, and the test returns without asserting anything.
        if (host is null) return;

        var body = new Node3D { Name = "HitBoxTestModel" };
        var model = ResourceLoader.Load<PackedScene>(path).Instantiate<Node3D>();
        body.AddChild(model);
        // The body is on the tree before the rig is built, so the skeleton has run and holds the
        // pose the boxes are built from.
        host.AddChild(body);

        HitRig? rig = null;
        try
        {
            rig = HitRig.Build(body, species, path);
            host.AddChild(rig);

            var skeleton = rig.Skeleton;
            if (skeleton is null)
            {
                // No skeleton: there still has to be a hit shape.
                SelfTest.Assert.True(rig.PartCount >= 1, path.GetFile() + ": no hit shape at all");
                // The check callback never runs for a model without a skeleton, so zone checks
                // only ever see skinned models.
                return;
            }
            // Follow runs once before the check so the boxes start at the current pose.
            rig.Follow();
            check(rig, skeleton);
        }
        finally
        {
            // The rig is null here only if Build threw.
            rig?.QueueFree();
            body.QueueFree();
        }
    }

    /// <summary>
    /// A shot can land before the maintenance pass has put the boxes where the
    /// body stands. This builds a zombie away from the origin, tells the rig
    /// where the body is, and a ray at chest height must meet this rig.
    /// </summary>
    private static void QueryFreshensBoxes()
    {
        var host = SelfTest.Host;
        if (host is null) return;

        SelfTest.Assert.True(
            ResourceLoader.Exists("res://Assets/Models/Characters/ZombieMale.glb"),
            "the zombie model is at res://Assets/Models/Characters/ZombieMale.glb");

        // Far from the origin, so boxes left at the origin or at the build position cannot meet
        // the ray.
        var feet = new Vector3(1300, 0, 40);
        var body = new Node3D { Name = "HitBoxQueryBody", Position = feet };
        var model = ResourceLoader.Load<PackedScene>("res://Assets/Models/Characters/ZombieMale.glb")
            .Instantiate<Node3D>();
        body.AddChild(model);
        host.AddChild(body);

        HitRig? rig = null;
        try
        {
            // The species is built inline with its own radius and height, so this test does not
            // depend on the species file.
            var species = new AnimalSpecies { Id = "zombie", Name = "Zombie", BodyRadius = 0.30f, BodyHeight = 1.80f };
            rig = HitRig.Build(body, species, "res://Assets/Models/Characters/ZombieMale.glb");
            body.AddChild(rig);
            // Track is the only thing that moves the boxes here; Follow is never called.
            rig.Track(feet);

            // Straight through the chest, front to back.
            var hit = Rays.Cast(null, feet + new Vector3(0, 1.20f, -5), feet + new Vector3(0, 1.20f, 5), 1024u, default(Rid), true);
            SelfTest.Assert.True(hit.Collided, "a ray at chest height meets the boxes the query put up");
            SelfTest.Assert.True(hit.Collided && ReferenceEquals(hit.Collider, rig),
                $"and it is this rig ({hit.Collider})");
        }
        finally
        {
            rig?.QueueFree();
            body.QueueFree();
        }
    }
}
