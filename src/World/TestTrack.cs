using Godot;

namespace Zalteno.Core.World;

/// <summary>
/// A straight strip with posts, centre dashes and distance boards every 100m along its length, plus two vehicles
/// placed for the host.
///
/// Laid out in code rather than the editor: a .tscn turns hundreds of posts into a file nobody can review.
///
/// Geometry is simple boxes and planes, one material per colour, and the posts and dashes are MultiMesh
/// instances rather than nodes.
/// </summary>
public partial class TestTrack : Node3D
{
    [Export] public float Length { get; set; } = 8000f;
    [Export] public float RoadWidth { get; set; } = 9f;
    [Export] public float GroundWidth { get; set; } = 600f;
    [Export] public float PostSpacing { get; set; } = 20f;
    [Export] public float BoardSpacing { get; set; } = 100f;

    private bool _vehiclesPlaced;

    /// <summary>How far the road runs on behind the zero board.</summary>
    private const float RunUp = 120f;
    private const float DashLength = 3f;
    private const float DashGap = 9f;

    public override void _Ready()
    {
        BuildGround();
        BuildRoad();
        BuildPosts();
        BuildBoards();
    }

    /// <summary>
    /// The host's own two vehicles, once the session is the authority and its vehicle field exists. Runs once,
    /// then stops processing.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_vehiclesPlaced)
        {
            SetProcess(false);
            return;
        }

        Net.GameSession session = Net.GameSession.Current;
        // Waits frame by frame until a session exists, is the authority and has a vehicle field;
        // clients never place.
        if (session == null || !session.IsAuthority || session.Vehicles is not { } vehicles)
        {
            return;
        }

        // Set before the count check, so placement is tried once even when vehicles were already
        // present.
        _vehiclesPlaced = true;

        // Skip when some are already there: a reload has the host's vehicles in the snapshot by the time
        // this runs, and placing more would overlap them.
        if (vehicles.Count == 0)
        {
            vehicles.ServerPlace("mule4", new Vector3(-2.2f, 0.05f, -4f), 0f, wreck: false);
            vehicles.ServerPlace("wren6", new Vector3(22f, 0.05f, 6f), 0f, wreck: false);
        }
    }

    // ==================================================================== pieces

    private void BuildGround()
    {
        // The ground runs an extra 120m past the road's far end beyond the run-up, so the paved
        // strip never reaches its edge.
        float totalLength = Length + RunUp + 120f;

        StaticBody3D ground = new() { Name = "Ground", CollisionLayer = 1u, CollisionMask = 0 };
        // Centred at -Length/2 while the road spans +RunUp to -Length, so the extra length splits
        // evenly between both ends.
        ground.Position = new Vector3(0, -0.5f, -Length / 2f);
        ground.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(GroundWidth, 1f, totalLength) } });
        ground.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(GroundWidth, 1f, totalLength) }, MaterialOverride = Flat(new Color(0.34f, 0.43f, 0.24f), 1f) });
        AddChild(ground);
    }

    private void BuildRoad()
    {
        float pave = Length + RunUp;
        // The road spans z = +RunUp to z = -Length; with the defaults, 8120m long centred at z =
        // -3940.
        float centre = (RunUp - Length) / 2f;

        AddChild(new MeshInstance3D { Name = "Road", Mesh = new PlaneMesh { Size = new Vector2(RoadWidth, pave) }, Position = new Vector3(0, 0.01f, centre), MaterialOverride = Flat(new Color(0.16f, 0.16f, 0.17f), 0.9f) });

        // Dashes: one painted centre line along the whole paved length.
        int dashes = (int)(pave / (DashLength + DashGap));
        PlaneMesh dash = new() { Size = new Vector2(0.18f, DashLength) };

        AddChild(Instanced("Dashes", dash, Flat(new Color(0.92f, 0.92f, 0.88f), 0.7f), dashes, i =>
            new Transform3D(Basis.Identity, new Vector3(0, 0.02f, RunUp - (i * (DashLength + DashGap))))));
    }

    /// <summary>Posts every <see cref="PostSpacing"/> metres, alternating white/red between the two road edges: speed made visible.</summary>
    private void BuildPosts()
    {
        // The +1 puts a post at both 0 and Length; defaults give 8000 / 20 + 1 = 401 per colour.
        int count = (int)(Length / PostSpacing) + 1;
        float offset = (RoadWidth / 2f) + 1.2f;
        BoxMesh mesh = new() { Size = new Vector3(0.14f, 1.1f, 0.14f) };

        AddChild(Instanced("PostsWhite", mesh, Flat(new Color(0.95f, 0.95f, 0.95f), 0.6f), count,
            i => PostAt(i % 2 == 0 ? -offset : offset, i * PostSpacing, tall: true)));

        AddChild(Instanced("PostsRed", mesh, Flat(new Color(0.85f, 0.12f, 0.10f), 0.6f), count,
            i => PostAt(i % 2 == 0 ? offset : -offset, i * PostSpacing, tall: false)));
    }

    private static Transform3D PostAt(float x, float along, bool tall)
    {
        float height = tall ? 1.0f : 0.7f;
        // The y of 0.55 times height centres the scaled 1.1m box on the ground.
        return new Transform3D(Basis.Identity.Scaled(new Vector3(1, height, 1)), new Vector3(x, 0.55f * height, -along));
    }

    /// <summary>Distance boards every <see cref="BoardSpacing"/> metres along the road: a yellow placard with the range written on both faces.</summary>
    private void BuildBoards()
    {
        // Not instanced: 81 boards is 162 labels, which is nothing, and each one wants its own text.
        Node3D holder = new() { Name = "Boards" };
        AddChild(holder);

        float offset = (RoadWidth / 2f) + 3f;
        BoxMesh sign = new() { Size = new Vector3(2.4f, 1.1f, 0.08f) };
        BoxMesh pole = new() { Size = new Vector3(0.12f, 2.2f, 0.12f) };
        StandardMaterial3D yellow = Flat(new Color(0.95f, 0.78f, 0.10f), 0.6f);
        StandardMaterial3D greyPole = Flat(new Color(0.30f, 0.30f, 0.30f), 0.8f);

        // Float accumulation; with the defaults, 0 to 8000 in steps of 100 gives 81 boards.
        for (float at = 0; at <= Length; at += BoardSpacing)
        {
            Node3D board = new() { Name = $"Board{(int)at}", Position = new Vector3(offset, 0, -at) };

            board.AddChild(new MeshInstance3D { Mesh = pole, MaterialOverride = greyPole, Position = new Vector3(0, 1.1f, 0) });
            board.AddChild(new MeshInstance3D { Mesh = sign, MaterialOverride = yellow, Position = new Vector3(0, 2.6f, 0) });

            // 1000m and over reads in km to one decimal, e.g. 2500 shows as "2.5 km".
            string written = at >= 1000f ? $"{at / 1000f:0.0} km" : $"{at:0} m";
            foreach (float side in new[] { 1f, -1f })
            {
                board.AddChild(new Label3D
                {
                    Text = written,
                    FontSize = 96,
                    PixelSize = 0.008f,
                    Modulate = Colors.Black,
                    OutlineSize = 0,
                    Position = new Vector3(0, 2.6f, 0.05f * side),
                    RotationDegrees = new Vector3(0, side > 0 ? 0 : 180, 0)
                });
            }

            holder.AddChild(board);
        }
    }

    // ==================================================================== helpers

    private static MultiMeshInstance3D Instanced(string name, Mesh mesh, Material material, int count, System.Func<int, Transform3D> place)
    {
        MultiMesh multi = new() { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = mesh, InstanceCount = count };
        for (int i = 0; i < count; i++)
        {
            multi.SetInstanceTransform(i, place(i));
        }

        return new MultiMeshInstance3D { Name = name, Multimesh = multi, MaterialOverride = material };
    }

    private static StandardMaterial3D Flat(Color colour, float roughness)
        => new() { AlbedoColor = colour, Roughness = roughness };
}
