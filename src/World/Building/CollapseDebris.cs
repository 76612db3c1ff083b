using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.World.Building;

/// <summary>
/// What a fallen member leaves as it goes. A static body carries no velocity,
/// so this body does the falling, with the member rebuilt as it stood.
/// </summary>
public sealed partial class CollapseDebris : RigidBody3D
{
    /// <summary>How many are falling at once.</summary>
    const int Budget = 28;
    /// <summary>How long a board is allowed to be underfoot before it crumbles.</summary>
    const float Linger = 4f;
    /// <summary>How long the last of it takes with the light.</summary>
    const float Fade = 1.4f;

    /// <summary>
    /// Shared by all debris and capped at Budget. It rises in Spawn and falls only when a node is
    /// predeleted.
    /// </summary>
    static int _live;
    public static int Live => _live;

    StandardMaterial3D _coat;
    ItemDefinition _item;
    bool _crumbled;
    float _age;
    Vector3 _shove, _spin;

    /// <summary>
    /// Drops a rebuilt member where it stood. null when too many are already
    /// falling or there is no tree to hold it.
    /// </summary>
    public static CollapseDebris Spawn(ItemDefinition item, Vector3 basePoint, float yaw, float health)
    {
        if (_live >= Budget || Engine.GetMainLoop() is not SceneTree tree
            || tree.Root is not { } parent) return null;

        var debris = new CollapseDebris
        {
            Name = "Debris",
            Position = basePoint,
            Rotation = new Vector3(0f, yaw, 0f),
            CollisionLayer = 0,
            CollisionMask = 1,
            GravityScale = 1.2f,
            ContinuousCd = true,
            _coat = new StandardMaterial3D
            {
                AlbedoColor = item.Tint.Lerp(new Color(0.22f, 0.16f, 0.13f, 1f), 0.35f),
                Roughness = 0.95f,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            },
            _item = item,
        };

        var body = new Node3D { Name = "Body" };
        debris.AddChild(body);
        BuildShapes.Build(body, BuildKinds.Of(item), item.WorldSize, debris._coat, debris);
        if (item.IsBuoyant)
            debris.AddChild(new BuoyancyComponent
            {
                Name = "Buoyancy",
                FloatForce = 18f,
                SubmergedDepth = 0.5f,
                WaterDrag = 2.5f,
                FlowInfluence = 0.6f,
            });

        // Added deferred so spawning is allowed during physics or tree callbacks. The count rises
        // now, before the node is in the tree.
        parent.CallDeferred(Node.MethodName.AddChild, debris);
        _live++;

        var random = new RandomNumberGenerator();
        random.Randomize();
        // The push and the spin scale with height, but never with less than 0.6, so short pieces
        // still tumble.
        var feet = Mathf.Max(0.6f, item.WorldSize.Y);
        debris._shove = new Vector3(random.RandfRange(-1f, 1f), -0.4f,
            random.RandfRange(-1f, 1f)) * feet;
        debris._spin = new Vector3(random.RandfRange(-1f, 1f), random.RandfRange(-0.3f, 0.3f),
            random.RandfRange(-1f, 1f)) * feet * 1.5f;

        // A board already hurt starts older: it crumbles sooner than one that
        // was sound when it fell.
        var ruin = item.Durability > 0f ? Mathf.Clamp(health / item.Durability, 0f, 1f) : 1f;
        // A sound board starts at 0 and a ruined one at half of Linger. With Linger 4 and health
        // at a quarter of durability, ruin is 0.25 and age starts at 1.5.
        debris._age = Linger * (1f - ruin) * 0.5f;
        return debris;
    }

    public override void _Ready()
    {
        // Applied once the body is in the tree, since impulses given before that would not reach
        // the physics server.
        ApplyCentralImpulse(_shove);
        ApplyTorqueImpulse(_spin);
    }

    // Leaves the count as the node is freed.
    public override void _Notification(int what)
    {
        // Clamped at zero so an extra predelete can never drive the count negative.
        if ((long)what == NotificationPredelete) _live = Mathf.Max(0, _live - 1);
    }

    public override void _Process(double delta)
    {
        _age += (float)delta;
        if (_age < Linger) return;

        // The crumble effect plays once. After that, only the fade runs.
        if (!_crumbled && _item is not null)
        {
            _crumbled = true;
            var size = _item.WorldSize * 0.35f;
            DebrisFX.Break(DebrisFX.ForItem(_item),
                GlobalTransform * (Vector3.Up * _item.WorldSize.Y * 0.5f),
                new Vector3(Mathf.Max(size.X, size.Z), Mathf.Min(size.Y, 0.4f),
                    Mathf.Max(size.X, size.Z)),
                tint: _item.Tint);
        }

        // Runs from 0 to 1 over Fade seconds after Linger. The node is freed once it reaches 1.
        var left = (_age - Linger) / Fade;
        if (left >= 1f)
        {
            QueueFree();
            return;
        }
        if (_coat is not null)
        {
            var coat = _coat;
            var colour = coat.AlbedoColor;
            // This works only because the coat was made with alpha transparency in Spawn.
            colour.A = 1f - left;
            coat.AlbedoColor = colour;
        }
    }
}
