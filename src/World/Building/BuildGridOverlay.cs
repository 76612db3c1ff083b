using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.World.Building;

/// <summary>
/// Blueprint-style grid overlay rendered while placing building pieces.
/// Most placements show a single floor grid anchored to the host edge so it matches the existing build.
/// Pieces with noticeable height also show a smaller head grid at their top/cap plane.
/// </summary>
public sealed partial class BuildGridOverlay : MeshInstance3D
{
    /// <summary>Plane sits a few millimetres above the snapped surface so it never z-fights the host mesh.</summary>
    public const float PlaneLift = 0.018f;
    public const float GridRadius = 10f;
    /// <summary>Head plane is clipped to a smaller disc so it reads as the cap-height grid around the cursor.</summary>
    public const float TopGridRadius = 3.5f;

    /// <summary>World-space size of a "bay" (one snap cell). Matches the placement step.</summary>
    public const float MajorBayStep = 2f;

    private const string ShaderPath = "res://Assets/Shaders/Building/BuildGrid.gdshader";

    private ShaderMaterial _material;
    private MeshInstance3D _topPlane;
    private ShaderMaterial _topMaterial;

    public bool TopGridVisible => _topPlane?.Visible ?? false;

    public float TopGridLocalY => (float)(_topPlane?.Position.Y ?? 0.0);

    /// <summary>Build the overlay node hierarchy. Caller adds it to the scene and wires visibility.</summary>
    public static BuildGridOverlay Create()
    {
        BuildGridOverlay overlay = new()
        {
            Name = "BuildGridOverlay",
            // Big enough that the disc + its grid never reveal the edge as the plane tracks the cursor.
            Mesh = new PlaneMesh { Size = new Vector2(GridRadius * 2f, GridRadius * 2f), SubdivideWidth = 0, SubdivideDepth = 0 },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            GIMode = GeometryInstance3D.GIModeEnum.Disabled,
            Visible = false,
        };
        MeshInstance3D top = new()
        {
            Name = "BuildTopGridOverlay",
            Mesh = new PlaneMesh { Size = new Vector2(TopGridRadius * 2f, TopGridRadius * 2f), SubdivideWidth = 0, SubdivideDepth = 0 },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            GIMode = GeometryInstance3D.GIModeEnum.Disabled,
            Visible = false,
        };
        overlay.AddChild(top);
        overlay._topPlane = top;
        // If the shader is missing, both materials stay null and ApplyMaterial leaves them
        // untouched.
        if (ResourceLoader.Exists(ShaderPath))
        {
            Shader shader = GD.Load<Shader>(ShaderPath);
            if (shader is not null)
            {
                overlay._material = new ShaderMaterial { Shader = shader };
                overlay._material.SetShaderParameter("grid_radius", GridRadius);
                overlay._material.SetShaderParameter("major_step", BuildGridOverlay.MajorBayStep);
                overlay._material.SetShaderParameter("ring_strength", 1.0f);
                overlay._material.SetShaderParameter("opacity_scale", 1.0f);
                overlay.MaterialOverride = overlay._material;
                // The head grid gets its own material so it can use a smaller radius, no ring and
                // lower opacity.
                overlay._topMaterial = new ShaderMaterial { Shader = shader };
                overlay._topMaterial.SetShaderParameter("grid_radius", TopGridRadius);
                overlay._topMaterial.SetShaderParameter("major_step", BuildGridOverlay.MajorBayStep);
                overlay._topMaterial.SetShaderParameter("ring_strength", 0.0f);
                overlay._topMaterial.SetShaderParameter("opacity_scale", 0.85f);
                top.MaterialOverride = overlay._topMaterial;
            }
        }
        return overlay;
    }

    /// <summary>
    /// Resolve the grid frame from a snapped placement and its item. The returned
    /// <see cref="BuildGridFrame.HasTopGrid"/> flag is set for pieces at least 0.15 units tall; head-cut builds
    /// (steps, roof overhangs, and walls/pillars hanging below their anchor) expose only a single grid at the anchor plane.
    /// </summary>
    public static BuildGridFrame ResolveFrame(ItemDefinition item, BuildSnapResult snapped, BuildMode mode)
    {
        BuildKind kind = BuildKinds.Of(item);
        // Head-cut only applies to snapped placements. A wall or pillar counts as hanging once its
        // position sits more than 0.1 below its anchor.
        bool headCut = snapped.Snapped
            && (kind == BuildKind.Steps || kind == BuildKind.RoofOverhang
                || ((kind == BuildKind.Wall || kind == BuildKind.Pillar) && snapped.Position.Y < snapped.AnchorWorld.Y - 0.1f));

        // Head-cut pieces put the grid at the anchor plane rather than at the piece's own height.
        float gridY = headCut ? (float)snapped.AnchorWorld.Y : (float)snapped.Position.Y;
        float gridYaw;
        Vector3 gridOrigin;
        if (snapped.Snapped && snapped.HasGridFrame)
        {
            gridYaw = snapped.GridYaw;
            gridOrigin = snapped.GridOrigin;
        }
        else
        {
            // Without a host frame the grid is unrotated, with its origin one unit from the world
            // origin on X and Z.
            gridYaw = 0f;
            gridOrigin = new Vector3(1f, gridY, 1f);
        }
        // Cursor offset from the grid origin, rotated by the grid yaw so it can be wrapped per
        // bay.
        Vector3 localCursor = snapped.Position - gridOrigin;
        float cosYaw = Mathf.Cos(gridYaw);
        float sinYaw = Mathf.Sin(gridYaw);
        float rotatedX = (float)(localCursor.X * cosYaw - localCursor.Z * sinYaw);
        float rotatedZ = (float)(localCursor.X * sinYaw + localCursor.Z * cosYaw);
        // Phase within one bay, in [0, 2): a rotated X of -0.5 gives 1.5.
        float offsetX = WrapMod(rotatedX, MajorBayStep);
        float offsetZ = WrapMod(rotatedZ, MajorBayStep);

        float minorStep = BuildSnap.GridStepFor(mode);
        // Piece yaw relative to the grid, wrapped to [-π, π]; yaw 3.5 on a grid yaw of 0 gives
        // about -2.78.
        float relativeYaw = (float)Mathf.Wrap(snapped.Yaw - gridYaw, -Mathf.Pi, Mathf.Pi);
        Vector2 halfSize = new((float)item.WorldSize.X * 0.5f, (float)item.WorldSize.Z * 0.5f);

        Vector3 planeCenter = new(snapped.Position.X, gridY + BuildGridOverlay.PlaneLift, snapped.Position.Z);
        float pieceHeight = (float)item.WorldSize.Y;
        // Only pieces that are not head-cut and are at least 0.15 tall get a head grid, placed at
        // the piece height.
        bool hasTopGrid = !headCut && pieceHeight >= 0.15f;

        return new BuildGridFrame
        {
            Center = planeCenter,
            GridYaw = gridYaw,
            GridOffset = new Vector2(offsetX, offsetZ),
            MajorStep = BuildGridOverlay.MajorBayStep,
            MinorStep = minorStep,
            PieceHalfSize = halfSize,
            PieceRelativeYaw = relativeYaw,
            HasTopGrid = hasTopGrid,
            TopLocalY = hasTopGrid ? pieceHeight : 0f,
        };
    }

    /// <summary>
    /// A host at least 1.5 across an axis shifts the origin half a bay along that axis in the
    /// host's frame. A 2×2 host at (4,0,6) with yaw 0 gives (5,0,7).
    /// </summary>
    public static Vector3 SeamOriginFor(Vector3 hostPos, float hostYaw, Vector3 hostSize)
    {
        float localX = hostSize.X >= 1.5f ? BuildGridOverlay.MajorBayStep * 0.5f : 0f;
        float localZ = hostSize.Z >= 1.5f ? BuildGridOverlay.MajorBayStep * 0.5f : 0f;
        return hostPos + BuildSnap.RotateY(new Vector3(localX, 0f, localZ), hostYaw);
    }

    /// <summary>Apply the per-frame grid parameters to both floor and head grids.</summary>
    public void Apply(in BuildGridFrame frame, Color accentColor)
    {
        Position = frame.Center;
        Rotation = new Vector3(0.0f, frame.GridYaw, 0.0f);
        Visible = true;
        // Accent alpha is forced to 1, so fading comes from opacity_scale instead.
        Color accent = new(accentColor.R, accentColor.G, accentColor.B, 1f);
        ApplyMaterial(_material, in frame, accent);
        if (_topPlane is not null)
        {
            _topPlane.Visible = frame.HasTopGrid;
            if (frame.HasTopGrid)
            {
                // The head plane is a child, so this Y is measured from the lifted floor plane and
                // shares its yaw.
                _topPlane.Position = new Vector3(0.0f, frame.TopLocalY, 0.0f);
                ApplyMaterial(_topMaterial, in frame, accent);
            }
        }
    }

    private static void ApplyMaterial(ShaderMaterial mat, in BuildGridFrame frame, Color accent)
    {
        if (mat is null)
        {
            return;
        }
        mat.SetShaderParameter("grid_offset", frame.GridOffset);
        mat.SetShaderParameter("major_step", frame.MajorStep);
        mat.SetShaderParameter("minor_step", frame.MinorStep);
        mat.SetShaderParameter("piece_half", frame.PieceHalfSize);
        mat.SetShaderParameter("piece_rel_yaw", frame.PieceRelativeYaw);
        mat.SetShaderParameter("accent_color", accent);
    }

    private static float WrapMod(float value, float period)
    {
        // C# % keeps the sign of the dividend, so a negative remainder is moved up by one period.
        float wrapped = value % period;
        return wrapped < 0f ? wrapped + period : wrapped;
    }
}
