using Godot;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.App;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.World.Showroom;

/// <summary>The static collider and dark-wood visual for a finished shelf.</summary>
/// <remarks>
/// One board per tier, posts along the front and back, and a back panel.
/// </remarks>
public sealed partial class ShowroomShelfBody : StaticBody3D
{
	/// <summary>What the slots were planned with.</summary>
	public ShelfPlan Plan { get; private init; }

	private const float PostSize = 0.08f;

	private const float BackThickness = 0.02f;

	private static readonly StandardMaterial3D DarkWoodMaterial = new()
	{
		AlbedoColor = new Color(0.28f, 0.18f, 0.11f, 1f),
		Roughness = 0.9f,
	};

	/// <summary>
	/// Builds a shelf: one board per tier, posts along the front and back, and a back panel.
	/// </summary>
	/// <param name="plan">The slot plan the shelf sits on.</param>
	/// <param name="groundHeight">Ground height at a world-local X/Z, for the legs.</param>
	public static ShowroomShelfBody Build(ShelfPlan plan, System.Func<float, float, float>? groundHeight)
	{
		// Without a height source the ground is taken as flat at zero.
		groundHeight ??= (_, _) => 0f;
		// It sits on layers 1 and 7 and has an empty mask, so it is only collided against and
		// detects nothing.
		var body = new ShowroomShelfBody { Plan = plan, CollisionLayer = 0b_0100_0001, CollisionMask = 0 };
		var length = plan.Length;

		for (var tier = 0; tier < plan.Tiers; tier++)
		{
			// The top face lands at tier × TierHeight + BoardThickness, the height where the
			// layout rests items.
			var boardCenterY = tier * plan.TierHeight + plan.BoardThickness - plan.BoardThickness * 0.5f;
			var size = new Vector3(length, plan.BoardThickness, plan.Depth);
			var position = new Vector3(length * 0.5f, boardCenterY, 0f);
			var collision = new CollisionShape3D
			{
				Name = $"Board{tier}",
				Position = position,
				Shape = new BoxShape3D { Size = size },
			};
			var visual = new MeshInstance3D
			{
				Name = "Visual",
				Mesh = new BoxMesh { Size = size },
				MaterialOverride = DarkWoodMaterial,
			};
			// The mesh is a child of the shape so it takes the shape's position.
			collision.AddChild(visual);
			body.AddChild(collision);
		}

		var topBoardTop = plan.Tiers > 0 ? (plan.Tiers - 1) * plan.TierHeight + plan.BoardThickness : plan.BoardThickness;
		// Posts are inset half their size, so their outer faces line up with the board edges. On a
		// board shallower than a post, both rows sit at the centre.
		var postNearZ = plan.Depth >= PostSize ? (plan.Depth - PostSize) * 0.5f : 0f;
		var postFarZ = plan.Depth >= PostSize ? -(plan.Depth - PostSize) * 0.5f : 0f;
		var postIndex = 0;
		void AddPost(float px, float pz)
		{
			var bottom = -groundHeight(px, pz);
			var top = topBoardTop;
			// The 0.01 floor keeps the box valid where the ground rises above the top board.
			var height = System.MathF.Max(0.01f, top - bottom);
			var centerY = (top + bottom) * 0.5f;
			var size = new Vector3(PostSize, height, PostSize);
			var position = new Vector3(px, centerY, pz);
			var collision = new CollisionShape3D { Name = $"Post{postIndex++}", Position = position, Shape = new BoxShape3D { Size = size } };
			var visual = new MeshInstance3D { Name = "Visual", Mesh = new BoxMesh { Size = size }, MaterialOverride = DarkWoodMaterial };
			collision.AddChild(visual);
			body.AddChild(collision);
		}
		if (length > 0f)
		{
			// Posts go about every three metres. A length of 7 rounds to 2 intervals, giving post
			// pairs at 0, 3.5 and 7.
			var interior = System.Math.Max(1, (int)System.MathF.Round(length / 3f));
			for (var n = 0; n <= interior; n++)
			{
				var px = n * length / interior;
				AddPost(px, postFarZ);
				AddPost(px, postNearZ);
			}
		}

		var backHeight = topBoardTop + 0.5f;
		// The panel sits behind the boards, with its front face at Z = -Depth / 2.
		var backCenterZ = -((plan.Depth + BackThickness) * 0.5f);
		var backSize = new Vector3(length, backHeight, BackThickness);
		var backPosition = new Vector3(length * 0.5f, backHeight * 0.5f, backCenterZ);
		var back = new CollisionShape3D
		{
			Name = "Back",
			Position = backPosition,
			Shape = new BoxShape3D { Size = backSize },
		};
		var backVisual = new MeshInstance3D
		{
			Name = "Visual",
			Mesh = new BoxMesh { Size = backSize },
			MaterialOverride = DarkWoodMaterial,
		};
		back.AddChild(backVisual);
		body.AddChild(back);

		if (!LaunchOptions.Headless)
			WorldWetLook.RegisterTree(body, WetLook.SurfaceKind.Hard, true);
		return body;
	}
}
