using Godot;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.World.Weather;
namespace Zalteno.Core.World.Building;

/// <summary>A placed building piece, on the <b>build layer</b>.</summary>
[GlobalClass]
public sealed partial class BuildPiece : StaticBody3D
{
    /// <summary>
    /// This is the 64 in the mask of 65 given to every piece.
    /// </summary>
    public const uint BuildLayer = 1u << 6;
    public const uint HedgeLayer = 1u << 15;

    public int PieceId { get; private set; }
    public string ItemId { get; private set; } = string.Empty;
    public float Health { get; private set; }
    public float MaxHealth { get; private set; }
    public BuildKind Kind { get; private set; }
    public int Tier { get; private set; } = 1;

    private static readonly StringName ParamPaint = "paint_data";
    /// <summary>How much of the weather a piece is exposed to, 0–1.</summary>
    public float WeatherExposure => _weatherExposure;
    private float _weatherExposure = 1f;

    public void SetWeatherExposure(float exposure)
    {
        // Values outside 0–1 are clamped before the change test.
        exposure = Mathf.Clamp(exposure, 0f, 1f);
        // Changes of 0.01 or less are dropped so materials are not rewritten for jitter. A slow
        // drift still applies once it moves more than 0.01 from the stored value.
        if (Mathf.Abs(_weatherExposure - exposure) <= 0.01f) return;
        _weatherExposure = exposure;
        BuildingMaterials.SetWeatherExposure(this, exposure);
        // Below half exposure the wet look is turned off.
        WorldWetLook.SetSuppressed(this, exposure < 0.5f);
    }

    // ---- door state -------------------------------------------------------
    public const float DoorSwing = -Mathf.Pi / 2f;          // radians
    private const float DoorSwingSpeed = 5f;                 // rad/s

    private Node3D _visual;
    /// <summary>The imported model, if any — the mesh a door leaf is plucked out of.</summary>
    private Node3D _model;
    private StandardMaterial3D _mat;
    private Color _baseColor;
    private Vector3 _size;

    private Node3D _leaf;                 // the moving leaf (door, or a gate's left leaf)
    private CollisionShape3D _leafHull;
    private Node3D _leafRight;
    private CollisionShape3D _leafRightHull;
    private float _leafAngle;

    public bool IsOpen { get; private set; }

    public bool IsDoor => BuildKinds.IsDoor(Kind);

    /// <summary>World size of one leaf — for door carving.</summary>
    public Vector3 LeafSize =>
        Kind == BuildKind.DoubleGate ? BuildShapes.GateLeaf(_size, true).Size : BuildShapes.Leaf(_size).Size;

    /// <summary>World transform of the moving leaf, for door carving.</summary>
    public Transform3D LeafGlobalTransform =>
        (_leaf != null && GodotObject.IsInstanceValid(_leaf))
            ? _leaf.GlobalTransform
            : GlobalTransform * (Kind == BuildKind.DoubleGate
                ? BuildShapes.GateLeafTransform(_size, _leafAngle, true)
                : BuildShapes.LeafTransform(_size, _leafAngle));

    /// <summary>Whether this piece currently blocks movement — open doors and gaps do not.</summary>
    public bool Blocks => !IsOpen && !BuildKinds.IsOpening(Kind);

    public ushort Paint { get; private set; }

    public void ApplyDamage(float damage) => SetHealth(Health - damage);

    /// <summary>Open or close a door. <paramref name="immediate"/> skips the swing animation.</summary>
    public void SetOpen(bool open, bool immediate = false)
    {
        if (!IsDoor) return;
        IsOpen = open;
        // Processing drives the swing. The immediate path snaps the angle and turns processing
        // back off.
        SetProcess(true);
        if (immediate)
        {
            _leafAngle = open ? DoorSwing : 0f;
            ApplyLeaf();
            SetProcess(false);
        }
    }

    public override void _Process(double delta)
    {
        float target = IsOpen ? DoorSwing : 0f;
        // Stop per-frame work once the leaf has reached the target; SetOpen turns it back on.
        if (Mathf.IsEqualApprox(_leafAngle, target))
        {
            SetProcess(false);
            return;
        }
        // At 5 rad/s a quarter turn (about 1.571 rad) takes about 0.31 s.
        _leafAngle = Mathf.MoveToward(_leafAngle, target, (float)delta * DoorSwingSpeed);
        ApplyLeaf();
    }

    /// Swing the leaf(s) about their hinges and move their hulls to match.
    private void ApplyLeaf()
    {
        if (Kind == BuildKind.DoubleGate)
        {
            if (_leaf != null && _leafHull != null)
            {
                Transform3D f = BuildShapes.GateLeafTransform(_size, _leafAngle, true);
                _leaf.Transform = f;
                _leafHull.Transform = f;
            }
            if (_leafRight != null && _leafRightHull != null)
            {
                Transform3D f = BuildShapes.GateLeafTransform(_size, _leafAngle, false);
                _leafRight.Transform = f;
                _leafRightHull.Transform = f;
            }
            return;
        }
        if (_leaf == null || _leafHull == null) return;
        Transform3D t = BuildShapes.LeafTransform(_size, _leafAngle);
        _leaf.Transform = t;
        _leafHull.Transform = t;
    }

    /// <summary>Paint the whole piece.</summary>
    public void SetPaint(ushort paint, float yaw)
    {
        Paint = paint;
        // Paint is kept even when the item is unknown; only the shader data is skipped.
        if (!ItemDatabase.Has(ItemId)) return;
        ApplyPaintData(this, PaintSurface.ShaderData(paint, ItemDatabase.Get(ItemId), yaw));
    }

    /// <summary>Set <c>paint_data</c> on every mesh under <paramref name="root"/>, everywhere under it.</summary>
    private static void ApplyPaintData(Node root, Color data)
    {
        // A window's glass is left unpainted.
        if (root is MeshInstance3D mi && mi.Name != "Glass")
            mi.SetInstanceShaderParameter(ParamPaint, data);
        // The recursion also reaches the model and moved door leaves, since they are children of
        // the piece.
        foreach (Node child in root.GetChildren())
            ApplyPaintData(child, data);
    }

    public void SetHealth(float health)
    {
        // Negative damage heals, but never above MaxHealth.
        Health = Mathf.Clamp(health, 0f, MaxHealth);
        UpdateDamageVisuals();
    }

    private void UpdateDamageVisuals()
    {
        if (_mat == null) return;
        // A zero max counts as full health. At a quarter health the tint is 75% of the way to dark
        // red.
        float frac = MaxHealth > 0 ? Health / MaxHealth : 1f;
        _mat.AlbedoColor = frac < 1f ? _baseColor.Lerp(new Color(0.3f, 0.1f, 0.08f), 1f - frac) : _baseColor;
    }

    public static BuildPiece Create(int id, ItemDefinition item, Vector3 position, float yaw, float health)
    {
        // MaxHealth and the starting Health both use Max(1, Durability), so MaxHealth is at least
        // 1 and Health starts within range. CollisionMask 65 is bit 0 plus the build layer (64).
        var piece = new BuildPiece
        {
            Name = $"Piece{id}",
            PieceId = id,
            ItemId = item.Id,
            Kind = BuildKinds.Of(item),
            Tier = item.Tier,
            MaxHealth = Mathf.Max(1f, item.Durability),
            Health = Mathf.Clamp(health, 0f, Mathf.Max(1f, item.Durability)),
            Position = position,
            Rotation = new Vector3(0, yaw, 0),
            CollisionLayer = Hedge.Is(item) ? HedgeLayer : BuildLayer,
            CollisionMask = 65u,
            _baseColor = item.Tint,
        };

        var mat = new StandardMaterial3D { AlbedoColor = item.Tint, Roughness = 0.85f };
        piece._mat = mat;
        piece._size = item.WorldSize;

        if (item.Id == "campfire")
        {
            BuildShapes.Build(null, piece.Kind, item.WorldSize, mat, piece);
        }
        else
        {
            piece._visual = new Node3D { Name = "Body" };
            piece.AddChild(piece._visual);
            BuildShapes.Build(piece._visual, piece.Kind, item.WorldSize, mat, piece);
        }

        // The model is the visible part; the static shapes above stay as collision.
        piece._model = LoadModel(item, id, position, yaw);
        if (piece._model != null)
        {
            piece.AddChild(piece._model);
            if (piece._visual != null)
            {
                piece._visual.Visible = false;
                DisableShadows(piece._visual);
            }
            if (!LaunchOptions.Headless)
                WorldWetLook.RegisterTree(piece._model, WetLook.SurfaceKind.Hard, true);
        }
        else if (piece._visual != null && !LaunchOptions.Headless)
        {
            // No model — the static shapes are the visible part.
            WorldWetLook.RegisterTree(piece._visual, WetLook.SurfaceKind.Hard, true);
        }

        if (BuildKinds.IsWindow(piece.Kind))
        {
            var (width, sill, height) = BuildShapes.GlazingOf(piece.Kind, item.WorldSize);
            // The glass body has its own layer (bit 12) and an empty mask, so it can be hit on
            // that layer but detects nothing itself.
            var glass = new StaticBody3D { Name = "Glass", CollisionLayer = 1u << 12, CollisionMask = 0 };
            glass.AddChild(new CollisionShape3D
            {
                Shape = new BoxShape3D { Size = new Vector3(width, height, item.WorldSize.Z) },
                Position = new Vector3(0, sill + height * 0.5f, 0),
            });
            piece.AddChild(glass);
            if (!LaunchOptions.Headless)
                WindowLights.AddPane(piece, new Transform3D(Basis.Identity, new Vector3(0, sill + height * 0.5f, 0)));
        }

        if (piece.Kind == BuildKind.DoubleGate)
        {
            // Both gate leaves use the left leaf's size.
            var size = BuildShapes.GateLeaf(item.WorldSize, true).Size;
            piece._leaf = AttachGateLeaf(piece, "LeafLeft", size);
            piece._leafRight = AttachGateLeaf(piece, "LeafRight", size);

            piece._leafHull = new CollisionShape3D
            {
                Name = "LeafLeftHull",
                Shape = new BoxShape3D { Size = size },
            };
            piece.AddChild(piece._leafHull);
            piece._leafRightHull = new CollisionShape3D
            {
                Name = "LeafRightHull",
                Shape = new BoxShape3D { Size = size },
            };
            piece.AddChild(piece._leafRightHull);
            // ApplyLeaf does nothing until the hulls exist, so it must come after they are added.
            piece.ApplyLeaf();
        }
        else if (piece.Kind == BuildKind.Door)
        {
            var leaf = BuildShapes.Leaf(item.WorldSize).Size;

            // Prefer the model's own leaf, if the asset has one.
            piece._leaf = piece._model?.FindChild("Leaf", true, false) as Node3D;
            // FindChild searches recursively, and with owned=false it also finds nodes instanced
            // from the model's scene.
            if (piece._leaf == null)
            {
                // No model leaf: make a cube leaf, which `ApplyLeaf` swings the same way.
                var mesh = new MeshInstance3D
                {
                    Name = "Leaf",
                    Mesh = new BoxMesh { Size = leaf },
                    MaterialOverride = piece._mat,
                };
                // Body keeps an identity transform, so ApplyLeaf's transform means the same
                // whether the leaf sits under Body or under the piece.
                if (piece._visual != null) piece._visual.AddChild(mesh);
                else piece.AddChild(mesh);
                piece._leaf = mesh;
            }
            else
            {
                // Move the model's leaf onto the piece itself.
                piece._leaf.GetParent()?.RemoveChild(piece._leaf);
                // The old owner is no longer an ancestor after the move, so ownership is cleared
                // before re-parenting.
                ClearOwner(piece._leaf);
                piece.AddChild(piece._leaf);
            }
            piece._leafHull = new CollisionShape3D
            {
                Name = "LeafHull",
                Shape = new BoxShape3D { Size = leaf },
            };
            piece.AddChild(piece._leafHull);
            piece.ApplyLeaf();
        }

        // New pieces start idle; SetOpen turns processing on when a door moves.
        piece.SetProcess(false);
        piece.UpdateDamageVisuals();

        if (item.Id == "campfire")
        {
            // The campfire keeps no body node.
            if (piece._visual != null)
            {
                piece.RemoveChild(piece._visual);
                piece._visual.QueueFree();
                piece._visual = null;
            }
            // One lean for the model, the hulls and the fire.
            var lean = GroundLean(position, yaw);
            // One ground lean is shared by the model, the collision shapes and the fire, so they
            // all tilt together.
            if (piece._model != null)
            {
                piece._model.Transform = new Transform3D(lean, Vector3.Zero);
                EnableModelShadows(piece._model);
            }
            foreach (Node child in piece.GetChildren())
            {
                // Replace only the shape's rotation and keep its offset from the piece origin.
                if (child is CollisionShape3D col) col.Transform = new Transform3D(lean, col.Position);
                else if (child != piece._model) DisableShadows(child);
            }
            var fire = new CampfireFire { Name = "CampfireFire", GroundLean = lean };
            piece.AddChild(fire);
            fire.Position = new Vector3(0, 0.02f, 0);
        }

        return piece;

        // A gate leaf: the model's own, moved onto the piece, or else a cube.
        Node3D AttachGateLeaf(BuildPiece owner, string childName, Vector3 size)
        {
            if (owner._model?.FindChild(childName, true, false) is Node3D found)
            {
                found.GetParent()?.RemoveChild(found);
                ClearOwner(found);
                owner.AddChild(found);
                return found;
            }
            var mesh = new MeshInstance3D
            {
                Name = childName,
                Mesh = new BoxMesh { Size = size },
                MaterialOverride = owner._mat,
            };
            if (owner._visual != null) owner._visual.AddChild(mesh);
            else owner.AddChild(mesh);
            return mesh;
        }
    }

    /// <summary>The lean that stands a piece on the ground's surface at <paramref name="position"/>,
    /// facing <paramref name="yaw"/>. Identity with no ground near enough to stand on.</summary>
    public static Basis GroundLean(Vector3 position, float yaw)
    {
        WorldRuntime world = WorldRuntime.Current;
        // More than 2.5 above or below the height field counts as off the ground. A piece 3 above
        // the terrain gets no lean.
        if (world == null || Mathf.Abs(position.Y - world.HeightAt((float)position.X, (float)position.Z)) >= 2.5f)
            return Basis.Identity;                 // nowhere near the ground shape: nothing to stand on

        return LeanFromNormal(world.Surface.Normal((float)position.X, (float)position.Z), yaw);
    }

    /// <summary>A lean from a surface normal, taken in the frame of the facing <paramref name="yaw"/>,
    /// with its tilt capped at <paramref name="maxTilt"/>.</summary>
    public static Basis LeanFromNormal(Vector3 normal, float yaw, float maxTilt = Mathf.Pi / 4f)
    {
        if (normal.LengthSquared() < 0.0001f) return Basis.Identity;

        Vector3 n = normal.Normalized();
        float tilt = (float)n.AngleTo(Vector3.Up);
        // Cap the tilt by sliding the normal toward up. With a 60° slope and a 45° cap, the slerp
        // weight is 45/60 = 0.75, giving a 45° lean.
        if (tilt > maxTilt && tilt > 0.0001f) n = Vector3.Up.Slerp(n, maxTilt / tilt).Normalized();

        // The piece already carries its yaw in Rotation, so the normal is taken into that yawed
        // frame. Otherwise the lean would turn with the piece's facing.
        Vector3 local = new Basis(Vector3.Up, yaw).Inverse() * n;
        // The shortest-arc rotation from up onto the local normal, which tips the piece without
        // adding any turn about its own up axis.
        return new Basis(new Quaternion(Vector3.Up, local));
    }

    private static void EnableModelShadows(Node root)
    {
        if (root is GeometryInstance3D gi)
            gi.CastShadow = GeometryInstance3D.ShadowCastingSetting.On;
        foreach (Node child in root.GetChildren())
            EnableModelShadows(child);
    }

    /// <summary>Turn off shadow casting for everything under <paramref name="root"/>.</summary>
    private static void DisableShadows(Node root)
    {
        if (root is GeometryInstance3D gi)
            gi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        foreach (Node child in root.GetChildren())
            DisableShadows(child);
    }

    /// <summary>Fit a door's model to its frame depth.</summary>
    public void FitDoorFrame(float doorwayDepth)
    {
        if (!IsDoor || _model == null || _size.Z <= 0) return;
        // Stretch only depth to fill the doorway. A 0.3 doorway on a 0.2-deep door scales Z by
        // 1.5.
        _model.Scale = new Vector3(1f, 1f, doorwayDepth / _size.Z);
    }

    /// Clear Owner (recursive) so a scene-instanced child can be re-parented.
    private static void ClearOwner(Node root)
    {
        root.Owner = null;
        foreach (Node child in root.GetChildren()) ClearOwner(child);
    }

    // ---- models -----------------------------------------------------------

    private static Node3D LoadModel(ItemDefinition item, int pieceId, Vector3 position, float yaw)
    {
        // Hedges get no model when headless.
        if (Hedge.Is(item)) return LaunchOptions.Headless ? null : Hedge.Build(item, pieceId, position, yaw);

        string path = item.ModelPath.Length > 0 ? item.ModelPath
            : item.Id == "campfire" ? "res://Assets/Items/campfire/campfire.glb" : string.Empty;
        // An empty or missing path leaves the piece with only its static shapes.
        if (path.Length == 0 || !ResourceLoader.Exists(path)) return null;

        var model = GD.Load<PackedScene>(path)?.Instantiate() as Node3D;
        if (model == null) return null;

        model.Name = "Model";
        BuildingMaterials.Apply(model, true);
        ItemSkin.Apply(model);
        return model;
    }
}
