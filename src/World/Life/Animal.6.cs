using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Rigging;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Life;

/// <summary>
/// One animal in a cell: filled from the deterministic plan, stepped by the Director when
/// authority, buffered and played back otherwise.
/// </summary>
[GlobalClass]
public sealed partial class Animal : CharacterBody3D
{
    public const uint MobLayer = 8;

    private const float ClipBlend = 0.18f;
    private const int ModelSeed = 0x2B1E;
    private const int OutfitSeed = 0x0C10;
    private const float ShuffleSpeed = 0.35f;
    private static readonly Vector2 RateRange = new(0.65f, 1.55f);

    public AnimalRecord Record => _record;
    public float Yaw => _record.Yaw;

    /// <summary>Degrees added to the model's facing about up; loaded assets vary in which way they point.</summary>
    [Export] public float ModelYawOffsetDegrees { get; set; } = 180f;

    private AnimalRecord _record;
    private Node3D _model;
    private AnimationPlayer _player;
    private WorldRuntime _world;
    private readonly List<Snapshot> _buffer = new();
    private float _gravity = 9.8f;
    private string _clip = string.Empty;
    // Random phase so a visible herd's idle calls do not land in unison. GD's RNG keeps this
    // off the simulation: deterministic generation still goes through WorldSeed.
    private float _voiceTimer = (float) GD.RandRange(1.0, 10.0);
    private bool _authority;

    // The zombie's collapse, and the held attack voice that stops a charge looking lifeless.
    private AnimalState _voicedState;
    private bool _ragdolled;
    private Ragdoll _ragdoll;

    /// <summary>Places and configures an animal before it enters the tree.</summary>
    public static Animal Create(AnimalRecord record, bool authority)
    {
        var species = record.Species;
        var animal = new Animal
        {
            Name = NodeNameFor(record.Id),
            _record = record,
            _authority = authority,
            CollisionLayer = MobLayer,
            CollisionMask = 9, // layer 1 and other mobs
            Position = record.Position,
        };
        var collision = new CollisionShape3D
        {
            Name = "Collision",
            Shape = new CapsuleShape3D
            {
                Radius = species.BodyRadius,
                Height = Mathf.Max(species.BodyHeight, species.BodyRadius * 2f),
            },
            Position = new Vector3(0f, species.BodyHeight * 0.5f, 0f),
        };
        animal.AddChild(collision);
        animal.AddChild(BuildModel(species, record.Id));
        return animal;
    }

    /// <summary>Node name for an animal, so the pipe can find it on either tree.</summary>
    public static string NodeNameFor(AnimalId id) => $"A{id.Packed}";

    public override void _Ready()
    {
        _gravity = (float) ProjectSettings.GetSetting("physics/3d/default_gravity", 9.8f);
        _world = WorldRuntime.Current;
        _model = GetNodeOrNull<Node3D>("Model");
        // An existing player anywhere in the model is preferred. One is attached only if none is
        // found.
        _player = _model is not null ? FindPlayer(_model) ?? AttachPlayer(_model) : null;
        if (_record.Species.ClipSources.Count > 0 && _model is not null && _player is not null)
        {
            // Retarget the borrowed clips onto the model's own skeleton.
            var skeleton = FindDescendant<Skeleton3D>(_model);
            if (skeleton is not null)
                BuildCompositeLibrary(_player, skeleton, _record.Species.ClipSources);
        }
        ApplyFacing(_record.Yaw);
        Play(ClipFor(_record.State, _record.Speed), _record.Speed);
    }

    /// <summary>
    /// Animates a rig that has no clips of its own out of other assets' libraries, all of them
    /// retargeted onto this skeleton.
    /// </summary>
    private static void BuildCompositeLibrary(
        AnimationPlayer player,
        Skeleton3D skeleton,
        IReadOnlyDictionary<string, string> sources)
    {
        // Track paths are relative to the player's parent, which is the node AnimationPlayer
        // resolves tracks from by default.
        var path = player.GetParent().GetPathTo(skeleton);
        var library = new AnimationLibrary();
        foreach (var (internalName, source) in sources)
        {
            if (!ResourceLoader.Exists(source))
            {
                GD.PrintErr($"[animals] missing clip source '{source}' for '{internalName}'");
                continue;
            }
            var donor = ResourceLoader.Load<PackedScene>(source).Instantiate();
            var clips = FindDescendant<AnimationPlayer>(donor);
            var names = clips?.GetAnimationList() ?? System.Array.Empty<string>();
            if (clips is not null && names.Length > 0)
            {
                // Only the first animation of each donor is taken, under the clip's internal name.
                var animation = clips.GetAnimation(names[0]);
                // A duplicate is retargeted so the donor scene's own resource is not rewritten.
                // The original is used only if the duplicate comes back as something other than an
                // Animation.
                var owned = animation.Duplicate() as Animation ?? animation;
                HumanoidClip.Retarget(owned, skeleton, path.ToString());
                library.AddAnimation(internalName, owned);
            }
            else
            {
                GD.PrintErr($"[animals] no animation in '{source}' for clip '{internalName}'");
            }
            donor.QueueFree();
        }
        // The default library is replaced rather than merged, so clips built into the rig give way
        // to the composite set.
        if (player.HasAnimationLibrary(""))
            player.RemoveAnimationLibrary("");
        player.AddAnimationLibrary("", library);
    }

    public override void _PhysicsProcess(double delta)
    {
        if (_authority)
            Drive((float) delta);
        else
            PlayBack();
        // Ragdoll runs before the animation update so that, on the frame of death, _ragdolled is
        // already set and no death clip is started.
        UpdateRagdoll();
        UpdateAnimation();
        UpdateVoice((float) delta);
    }

    /// <summary>
    /// Collapses a zombie ragdoll in place of the death clip, once, in the simulation frame.
    /// </summary>
    private void UpdateRagdoll()
    {
        if (!_record.IsDead || _ragdolled || _model is null)
            return;
        // The flag is set before the skeleton lookup, so a model without a skeleton does not retry
        // every frame.
        _ragdolled = true;
        var skeleton = FindDescendant<Skeleton3D>(_model);
        if (skeleton is null)
            return;
        // No effect outlives the moment: a zombie more than two seconds dead keeps its body but
        // skips the thrash and the fast sink.
        bool recent = Time.GetTicksMsec() - _record.DiedAtMs < 2000;
        // The player is paused instead of stopped so the skeleton holds its last pose for the
        // ragdoll to start from.
        _player?.Pause();
        CollisionLayer = 0; // the body is scenery now and no longer has the player in it
        _ragdoll = Ragdoll.Spawn(
            skeleton,
            _record.Species.Mass,
            _authority ? Velocity : Vector3.Zero,
            recent ? _record.DeathImpactPoint : GlobalPosition,
            recent ? _record.DeathImpactVelocity : Vector3.Zero);
    }

    /// <summary>Terrain regenerates around the player, so an animal standing where ground has just
    /// dropped away would otherwise stand in the air: ride it down to whatever is under it now.</summary>
    private void KeepAboveGround()
    {
        if (_world is null)
            return;
        var position = GlobalPosition;
        float ground = _world.HeightAt(position.X, position.Z);
        // Only lifts the animal. Being above ground is left to gravity, and only downward speed is
        // cleared when snapping up.
        if (position.Y >= ground)
            return;
        position.Y = ground;
        GlobalPosition = position;
        Velocity = new Vector3(Velocity.X, 0f, Velocity.Z);
    }

    /// <summary>Buffers a state snapshot from the authority for playback a fixed delay behind.</summary>
    public void ReceiveState(Vector3 position, float yaw, AnimalState state, float speed)
    {
        _buffer.Add(new Snapshot(Now(), position, yaw, state, speed));
        // Keep only the newest eight snapshots. Older ones can never be bracketed once the 0.12 s
        // delay has passed them.
        while (_buffer.Count > 8)
            _buffer.RemoveAt(0);
    }

    /// <summary>
    /// Renders the buffer a fixed delay behind the newest snapshot, clamping to the newest one
    /// when the stream dries up so an animal never extrapolates into the floor.
    /// </summary>
    private void PlayBack()
    {
        if (_buffer.Count == 0)
            return;
        // Playback runs 0.12 s behind now, so the target usually falls between two snapshots
        // already held. At 60 Hz sends that is about seven frames of slack, which fits inside the
        // eight-snapshot buffer.
        double target = Now() - 0.12f;
        var newest = _buffer[^1];
        if (_buffer.Count == 1 || target >= newest.ArrivedAt)
        {
            Apply(newest.Position, newest.Yaw, newest.State, newest.Speed);
            return;
        }
        // Walk from newest to oldest and interpolate within the first pair whose earlier snapshot
        // is at or before the target.
        for (int i = _buffer.Count - 1; i > 0; i--)
        {
            var later = _buffer[i];
            var earlier = _buffer[i - 1];
            if (target < earlier.ArrivedAt)
                continue;
            double span = later.ArrivedAt - earlier.ArrivedAt;
            // Two snapshots that arrived in the same microsecond have no span, so snap to the
            // later one instead of dividing by zero. Example: earlier at 1.00 s, later at 1.05 s,
            // target 1.02 s gives t = 0.4.
            float t = span <= 0d ? 1f : (float) ((target - earlier.ArrivedAt) / span);
            Apply(
                earlier.Position.Lerp(later.Position, t),
                // Shortest way round, the same blend the remote player uses.
                earlier.Yaw + Mathf.Wrap(later.Yaw - earlier.Yaw, -Mathf.Pi, Mathf.Pi) * t,
                later.State,
                Mathf.Lerp(earlier.Speed, later.Speed, t));
            return;
        }
        // Target predates the whole buffer: hold at the oldest rather than extrapolating.
        var oldest = _buffer[0];
        Apply(oldest.Position, oldest.Yaw, oldest.State, oldest.Speed);
    }

    private void Apply(Vector3 position, float yaw, AnimalState state, float speed)
    {
        GlobalPosition = position;
        _record.Position = position;
        _record.Yaw = yaw;
        _record.State = state;
        _record.Speed = speed;
        ApplyFacing(yaw);
    }

    private void ApplyFacing(float yaw)
    {
        if (_model is null)
            return;
        var rotation = _model.Rotation;
        rotation.Y = yaw + Mathf.DegToRad(ModelYawOffsetDegrees);
        _model.Rotation = rotation;
    }

    private void UpdateAnimation()
    {
        if (_ragdolled)
            return;
        string wanted = ClipFor(_record.State, _record.Speed);
        if (wanted != _clip)
        {
            Play(wanted, _record.Speed);
            return;
        }
        // Rate is only rescaled while moving faster than a shuffle. Below that the clip keeps
        // whatever rate Play last gave it.
        if (_player is not null && _record.Speed > ShuffleSpeed)
            _player.SpeedScale = RateFor(_record.State, _record.Speed);
    }

    /// <summary>Which clip should be playing for a state, falling back to the species' usual animations.</summary>
    private string ClipFor(AnimalState state, float speed) => state switch
    {
        AnimalState.Dead => _record.Species.Clip("death"),
        AnimalState.Attack => _record.Species.Clip("attack"),
        AnimalState.Flee => _record.Species.Clip("run"),
        // A standing pose that is still moving along walks instead.
        AnimalState.Idle => speed > ShuffleSpeed ? _record.Species.Clip("walk") : _record.Species.Clip("idle"),
        AnimalState.Graze => speed > ShuffleSpeed ? _record.Species.Clip("walk") : _record.Species.Clip("graze"),
        AnimalState.Alert or AnimalState.Investigate =>
            speed > ShuffleSpeed ? _record.Species.Clip("walk") : _record.Species.Clip("idle_alt"),
        // A slow stagger walks belt-high; only a real charge earns the run clip.
        AnimalState.Wander or AnimalState.Stalk =>
            speed > _record.Species.WalkSpeed * 1.8f
                ? _record.Species.Clip("run")
                : _record.Species.Clip("walk"),
        _ => _record.Species.Clip("idle"),
    };

    /// <summary>Clip speed that keeps a walk or run cycle in step with how fast the animal is going.</summary>
    private float RateFor(AnimalState state, float speed)
    {
        // A clip plays at its natural rate at run speed if it is the run clip, otherwise at walk
        // speed. The ratio is clamped to 0.65 to 1.55. Example: walk speed 1.2 moving at 2.4 gives
        // 2.0, clamped to 1.55.
        float natural = ClipFor(state, speed) == _record.Species.Clip("run")
            ? _record.Species.RunSpeed
            : _record.Species.WalkSpeed;
        return natural <= 0.01f ? 1f : Mathf.Clamp(speed / natural, RateRange.X, RateRange.Y);
    }

    private void Play(string clip, float speed)
    {
        // _clip records the requested name even when the idle fallback plays or nothing plays, so
        // UpdateAnimation does not call Play again every frame.
        _clip = clip;
        if (_player is null)
            return;
        if (!_player.HasAnimation(clip))
        {
            clip = _record.Species.Clip("idle");
            if (!_player.HasAnimation(clip))
                return;
        }
        // Loop mode is set on the shared Animation resource. Dead animals play their clip once,
        // and everything else loops.
        _player.GetAnimation(clip).LoopMode = _record.State == AnimalState.Dead
            ? Animation.LoopModeEnum.None
            : Animation.LoopModeEnum.Linear;
        _player.SpeedScale = RateFor(_record.State, speed);
        _player.Play(clip, ClipBlend);
    }

    /// <summary>
    /// Builds the animal's model: this individual's pick of the species' models, dressed under
    /// its outfit seed where the species wears one, or a placeholder box when no model loads.
    /// </summary>
    private static Node3D BuildModel(AnimalSpecies species, AnimalId id)
    {
        var model = new Node3D
        {
            Name = "Model",
            // The loaded models are authored around human scale; this is what brings them down
            // to an animal's build (or up to a rider's).
            Scale = Vector3.One * species.Scale,
        };
        string path = ModelFor(species, id);
        if (ResourceLoader.Load<PackedScene>(path)?.Instantiate() is Node3D rig)
        {
            rig.Name = "Rig";
            model.AddChild(rig);
            if (species.Dressed) // a shell wears its set; a bare model animal stays as authored
            {
                var outfit = Outfit.For(model);
                if (outfit is not null)
                {
                    outfit.Grime = species.Grime;
                    outfit.Wear(Outfit.Stranger(Draws));
                    outfit.StrangerHair(Draws);
                }
            }
            return model;
        }
        // No model available: stand in with a crude box at the geometry's height rather than
        // leaving the animal invisible.
        GD.PrintErr(
            $"[animals] '{species.Id}' has no usable model at '{path}'; " +
            "using a placeholder box.");
        // Species scale is meant for the human-sized models. The box is already sized from body
        // dimensions, so scale resets to one.
        model.Scale = Vector3.One;
        model.AddChild(new MeshInstance3D
        {
            Name = "Placeholder",
            Mesh = new BoxMesh
            {
                Size = new Vector3(
                    species.BodyRadius * 2f,
                    species.BodyHeight,
                    species.BodyRadius * 3f),
            },
            Position = new Vector3(0f, species.BodyHeight * 0.5f, 0f),
        });
        return model;

        // One outfit draw per id, seeded apart from every other choice.
        float Draws(int draw) => WorldSeed.ToUnit(WorldSeed.Hash(OutfitSeed + draw, id.CellX, id.CellZ, id.Index));
    }

    /// <summary>Which source an individual uses: the single configured model, or one pick of the set.</summary>
    private static string ModelFor(AnimalSpecies species, AnimalId id)
    {
        // With zero or one entry in the set, the single ModelPath is used and no hash is drawn.
        if (species.ModelPaths.Count <= 1)
            return species.ModelPath;
        // The model pick is a hash of the id under ModelSeed, so every machine chooses the same
        // model for the same animal.
        uint hash = WorldSeed.Hash(ModelSeed, id.CellX, id.CellZ, id.Index);
        return species.ModelPaths[WorldSeed.ToRange(hash, species.ModelPaths.Count)];
    }

    /// <summary>
    /// Skeleton rigs ship without an AnimationPlayer; attach one under the model's first child,
    /// and only when that subtree holds a skeleton.
    /// </summary>
    private static AnimationPlayer AttachPlayer(Node3D model)
    {
        var root = model.GetChildCount() > 0 ? model.GetChild(0) : null;
        if (root is null || FindDescendant<Skeleton3D>(root) is null)
            return null;
        var player = new AnimationPlayer { Name = "AnimationPlayer" };
        root.AddChild(player);
        return player;
    }

    private static AnimationPlayer FindPlayer(Node root) => FindDescendant<AnimationPlayer>(root);

    /// <summary>The first node of a type in a subtree, the model's root included.</summary>
    private static T FindDescendant<T>(Node root) where T : Node
    {
        if (root is T found)
            return found;
        foreach (var child in root.GetChildren())
            if (FindDescendant<T>(child) is { } deeper)
                return deeper;
        return null;
    }

    private static double Now() => Time.GetTicksUsec() / 1_000_000.0;

    private readonly record struct Snapshot(
        double ArrivedAt,
        Vector3 Position,
        float Yaw,
        AnimalState State,
        float Speed);
}
