using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Rigging;

namespace Zalteno.Core.Debug.Labs;

/// <summary>
/// Command-line rig and retarget verification.
///
/// Reports, per character path and source: how many bones the source
/// animation drives, how many of those resolve on the character, and the
/// worst rest-pose delta. Afterwards the selected source is retargeted onto
/// the first character, which is shown paused on a small stage.
///
/// godot --headless --path . res://Core/Debug/Scenes/RigVerification.tscn
/// godot --headless --path . res://Core/Debug/Scenes/RigVerification.tscn --source=1
/// godot --path .           res://Core/Debug/Scenes/RigVerification.tscn --shot=user://rig.png --hold
/// </summary>
public partial class RigVerification : Node3D
{
    /// <summary>Character models whose rigs are checked against every
    /// source; the first one is also the model shown on the stage.</summary>
    private static readonly string[] Characters =
    {
        "res://Assets/Models/Characters/PlayerMale.glb",
        "res://Assets/Models/Characters/PlayerFemale.glb",
    };

    /// <summary>Labelled animation sources: Mesh2Motion, in both axis
    /// modes, then the two Mixamo forms.</summary>
    private static readonly (string Label, string Path)[] Sources =
    {
        ("M2M/default", "res://Assets/Animation/Mesh2Motion/Jog.glb"),
        ("M2M/unreal", "res://Assets/Animation/Mesh2Motion/Walk.glb"),
        ("Mixamo/fbx", "res://Assets/Animation/Mixamo/Walking.fbx"),
        ("Mixamo/glb", "res://Assets/Animation/Mixamo/Crouch Walk Forward.glb"),
    };

    /// <summary>--shot writes a PNG after the source cycle has played;
    /// empty means off.</summary>
    private string _shotPath = string.Empty;

    /// <summary>Clip to play; matches on substring so "Jog" still hits
    /// "Jog_Fwd_Loop".</summary>
    private string _clip = "Walk";

    /// <summary>Index into Sources. --source=N.</summary>
    private int _sourceIndex = 0;

    private bool _hold = false;

    public override async void _Ready()
    {
        ParseArguments();
        foreach (var path in Characters)
            foreach (var (label, source) in Sources)
                Report(path, label, source);
        CompareSources();
        var subject = BuildStage();
        PlaySourceClip(subject, _clip);

        // The headless display server has no renderer, so there is no viewport image to save; the
        // shot is skipped with a message instead of failing.
        if (_shotPath.Length > 0 && DisplayServer.GetName() != "headless") {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // The first FramePostDraw can precede a frame that has the stage in it; waiting for a
            // second post-draw makes the viewport texture hold the posed character before it is
            // read back.
            await ToSignal(RenderingServer.Singleton,
                RenderingServer.SignalName.FramePostDraw);
            await ToSignal(RenderingServer.Singleton,
                RenderingServer.SignalName.FramePostDraw);
            var error = GetViewport().GetTexture().GetImage().SavePng(_shotPath);
            GD.Print($"RIGCHECK shot={_shotPath} result={error}");
        } else if (_shotPath.Length > 0) {
            GD.Print("RIGCHECK shot skipped: headless run has no renderer");
        }
        // Without --hold the process quits once the report, stage and any shot are done; --hold
        // keeps the window open to inspect the pose.
        if (!_hold)
            GetTree().Quit();
    }

    private void ParseArguments()
    {
        // Both lists are scanned, so the flags work before or after "--"; a flag given twice keeps
        // its last value.
        foreach (var argument in OS.GetCmdlineArgs().Concat(OS.GetCmdlineUserArgs()))
            if (argument.StartsWith("--shot="))
                _shotPath = argument[7..];
            else if (argument.StartsWith("--clip="))
                _clip = argument[7..];
            else if (argument.StartsWith("--source="))
                _sourceIndex = Mathf.Clamp(
                    argument[9..].ToInt(), 0, Sources.Length - 1);
            else if (argument == "--hold")
                _hold = true;
    }

    /// <summary>Same bone, two sources, global rests compared. Prints the
    /// bones both sources list, ordered by how far their rest rotations
    /// disagree, worst first.</summary>
    private static void CompareSources()
    {
        // Sources 0 and 2 are compared: the default-axis Mesh2Motion form against the Mixamo FBX
        // form.
        var a = LoadSkeleton(Sources[0].Path, out var rootA);
        var b = LoadSkeleton(Sources[2].Path, out var rootB);
        if (a == null || b == null)
            return;
        var disagreements = new List<(float Angle, string Bone)>();
        for (var i = 0; i < a.GetBoneCount(); i++)
        {
            var name = a.GetBoneName(i);
            var j = b.FindBone(name);
            if (j < 0)
                continue;
            // Global rests are compared, not local ones, so a difference in a parent's rest shows
            // up on every bone below it.
            var restA = a.GetBoneGlobalRest(i);
            var restB = b.GetBoneGlobalRest(j);
            // AngleTo gives radians between the two rest rotations; converting to degrees makes
            // 0.5236 print as 30.00.
            var angle = Mathf.RadToDeg(
                restA.Basis.GetRotationQuaternion().AngleTo(
                    restB.Basis.GetRotationQuaternion()));
            disagreements.Add((angle, name));
        }
        // Sorted descending so the biggest disagreements come first; only the top 14 are printed.
        disagreements.Sort((x, y) => y.Angle.CompareTo(x.Angle));
        GD.Print($"RIGCHECK source-vs-source global rest disagreement "
            + $"({Sources[0].Label} vs {Sources[2].Label}), worst first:");
        foreach (var (angle, name) in disagreements.Take(14))
            GD.Print($"RIGCHECK   {name,-28} {angle,7:F2} deg");
        // Both roots are instantiated but never added to the tree, so they are freed here to avoid
        // leaking the loaded scenes.
        rootA.QueueFree();
        rootB.QueueFree();
    }

    private static void Report(string characterPath, string sourceLabel, string sourcePath)
    {
        var character = LoadSkeleton(characterPath, out var characterRoot);
        var source = LoadSkeleton(sourcePath, out var sourceRoot);
        if (character == null || source == null)
        {
            GD.Print($"RIGCHECK FAILED to load {characterPath} or {sourcePath}");
            return;
        }

        var label = characterPath.GetFile();
        // Each flag is printed separately so the message names which import still lacks a bone
        // map.
        if (!HumanoidClip.IsHumanoid(character)
            || !HumanoidClip.IsHumanoid(source)) {
            GD.Print($"RIGCHECK {label} <- {sourceLabel}: NOT RETARGETED "
                + $"(character mapped={HumanoidClip.IsHumanoid(character)}, "
                + $"source mapped={HumanoidClip.IsHumanoid(source)}) — "
                + "set retarget/bone_map in the .import of whichever is false");
            characterRoot.QueueFree();
            sourceRoot.QueueFree();
            return;
        }

        // Keyed by bone name because bone indices differ between the two skeletons.
        var restBy = new Dictionary<string, Transform3D>();
        for (var i = 0; i < source.GetBoneCount(); i++)
            restBy[source.GetBoneName(i)] = source.GetBoneRest(i);

        // Only bones the clip actually drives count.
        var unmapped = new List<string>();
        var worst = 0f;
        var worstBone = "-";
        var matched = 0;
        foreach (var driven in AnimatedBones(sourceRoot))
        {
            // A driven bone missing from the character is counted as unmapped; one missing from
            // the source's own skeleton is silently skipped and counted in neither total.
            if (character.FindBone(driven) < 0)
                { unmapped.Add(driven); continue; }
            if (!restBy.TryGetValue(driven, out var sourceRest))
                continue;
            var characterRest =
                character.GetBoneRest(character.FindBone(driven));
            var angle = Mathf.RadToDeg(
                characterRest.Basis.GetRotationQuaternion().AngleTo(
                    sourceRest.Basis.GetRotationQuaternion()));
            matched++;
            // Strict greater-than keeps the first bone hit when angles tie; with no matched bones
            // the report shows 0 and "-".
            if (angle > worst) { worst = angle; worstBone = driven; }
        }

        // animated counts only bones that landed in matched or unmapped, so bones skipped for
        // lacking a source rest are left out.
        GD.Print($"RIGCHECK {label} <- {sourceLabel}: "
            + $"animated={matched + unmapped.Count} matched={matched} "
            + $"unmapped={unmapped.Count} worstRestDelta={worst:F3}deg on {worstBone}");
        if (unmapped.Count > 0)
            GD.Print("RIGCHECK   unmapped bones: "
                + string.Join(", ", unmapped.Take(12)));
        characterRoot.QueueFree();
        sourceRoot.QueueFree();
    }

    private static Skeleton3D LoadSkeleton(string path, out Node root)
    {
        var scene = ResourceLoader.Load<PackedScene>(path);
        // An empty Node stands in as root so callers can always QueueFree it, even when the load
        // failed and null is returned.
        if (scene == null) { root = new Node(); return null; }
        root = scene.Instantiate();
        return FindNode<Skeleton3D>(root);
    }

    /// <summary>The bones a source's AnimationPlayer actually writes, so a
    /// rig that lacks a bone nothing animates is not reported as a defect.</summary>
    private static HashSet<string> AnimatedBones(Node root)
    {
        var bones = new HashSet<string>();
        var animationPlayer = FindNode<AnimationPlayer>(root);
        if (animationPlayer == null)
            return bones;
        foreach (var name in animationPlayer.GetAnimationList())
        {
            var animation = animationPlayer.GetAnimation(name);
            for (var track = 0; track < animation.GetTrackCount(); track++)
            {
                // A bone track path looks like "Skeleton3D:Hips"; the subname part is the bone
                // name, and tracks with no subname animate whole nodes and are ignored.
                var path = animation.TrackGetPath(track).GetConcatenatedSubNames();
                if (path.Length > 0)
                    bones.Add(path);
            }
        }
        return bones;
    }

    private static T FindNode<T>(Node root) where T : Node
    {
        // Depth-first, parent before children, so the first matching node in tree order wins.
        if (root is T typed)
            return typed;
        foreach (var child in root.GetChildren())
        {
            var found = FindNode<T>(child);
            if (found != null)
                return found;
        }
        return null;
    }

    /// <summary>A visible stage: a flat background colour, ambient and
    /// directional light, a camera, and the first character at the
    /// origin.</summary>
    private Node3D BuildStage()
    {
        // A flat colour background and coloured ambient light keep the character readable without
        // a sky or scene assets.
        var environment = new Environment
        {
            BackgroundMode = Environment.BGMode.Color,
            BackgroundColor = new Color(0.16f, 0.17f, 0.19f),
            AmbientLightSource = Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.45f, 0.48f, 0.55f),
            AmbientLightEnergy = 0.7f,
        };
        AddChild(new WorldEnvironment { Environment = environment });

        var light = new DirectionalLight3D
        {
            LightEnergy = 2.0f,
            RotationDegrees = new Vector3(-45f, 40f, 0f),
        };
        AddChild(light);

        var camera = new Camera3D
        {
            Current = true,
            Fov = 40f,
            Position = new Vector3(0f, 1.05f, 3.6f),
        };
        AddChild(camera);

        var scene = ResourceLoader.Load<PackedScene>(Characters[0]);
        var subject = scene.Instantiate<Node3D>();
        AddChild(subject);
        return subject;
    }

    /// <summary>Retargets every clip of the selected source onto the
    /// subject's skeleton, plays the requested clip on a player added to
    /// the subject's root and pauses it a quarter of the way in.</summary>
    private void PlaySourceClip(Node3D subject, string clip)
    {
        var (sourceLabel, sourcePath) = Sources[_sourceIndex];
        var source = ResourceLoader.Load<PackedScene>(sourcePath).Instantiate();
        var animationPlayer = FindNode<AnimationPlayer>(source);
        if (animationPlayer == null)
        {
            GD.Print("RIGCHECK no AnimationPlayer in source");
            return;
        }
        var skeleton = FindNode<Skeleton3D>(subject);
        if (skeleton == null)
        {
            GD.Print("RIGCHECK no Skeleton3D on the character");
            return;
        }
        // Tracks are bound relative to the character's own root.
        string skeletonPath = subject.GetPathTo(skeleton);
        GD.Print($"RIGCHECK characterRoot={subject.Name} skeletonPath={skeletonPath} "
            + $"bones={skeleton.GetBoneCount()} motionScale={skeleton.MotionScale:F3}");
        // A player on the character's root, so the bound tracks resolve.
        var driver = new AnimationPlayer { Name = "AnimationPlayer" };
        subject.AddChild(driver);
        // Every clip of the source, duplicated and retargeted, goes into
        // the driver's default library.
        var library = new AnimationLibrary();
        var total = 0;
        foreach (var libraryName in animationPlayer.GetAnimationLibraryList())
        {
            var source2 = animationPlayer.GetAnimationLibrary(libraryName);
            foreach (var animationName in source2.GetAnimationList())
            {
                // The clip is duplicated so retargeting edits a copy, not the shared imported
                // resource; if the cast fails the original is used.
                var animation = source2.GetAnimation(animationName).Duplicate() as Animation
                    ?? source2.GetAnimation(animationName);
                total += HumanoidClip.Retarget(animation, skeleton, skeletonPath);
                library.AddAnimation(animationName, animation);
            }
        }
        // An empty library name makes the clips playable by their bare names.
        driver.AddAnimationLibrary(string.Empty, library);
        GD.Print($"RIGCHECK source={sourceLabel} boundTracks={total}");

        var available = driver.GetAnimationList();
        // Substring match on the requested clip; if nothing matches the first clip plays, and with
        // no clips nothing plays.
        var name = available.FirstOrDefault(a => a.Contains(clip))
            ?? available.FirstOrDefault() ?? string.Empty;
        GD.Print($"RIGCHECK available={string.Join(", ", available)} playing='{name}'");
        if (name.Length > 0)
        {
            var animation = driver.GetAnimation(name);
            driver.Play(name);
            // Seeking with update applies the pose immediately, so the paused frame shows a
            // quarter of the clip's length.
            driver.Seek(animation.Length * 0.25, update: true);
            driver.Pause();
        }
        // The source scene is only needed for its animations; it is freed once the copies are in
        // the driver's library.
        source.QueueFree();
    }
}
