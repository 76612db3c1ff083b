using Godot;
using Zalteno.Core.Client.Map;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// The player arrow the map and the mini-map share: turned to the heading so
/// it points where DrawMarker's wedge points, and placing it only moves and
/// turns it, never draws it again.
/// </summary>
public static class MapArrowTests
{
	public static void Register(SelfTest.Suite suite)
	{
		suite.Test("a turned arrow points where DrawMarker's arrow points for every yaw",
			TurnedArrowMatchesMarker);

		suite.Test("placing the arrow moves and turns it without touching its drawing",
			PlaceOnlyTransforms);

		suite.Test("another player's arrow is recorded again only for a new size or colour",
			PeerArrowRestyles);
	}

	/// <summary>
	/// MapView.DrawMarker draws the wedge with its tip straight up at 0 and turns
	/// it to <c>-yaw</c> about its base; the body's forward at yaw is
	/// <c>(-sin yaw, -cos yaw)</c>. Where the arrow's own node ends up pointing
	/// must match those two for every heading.
	/// </summary>
	private static void TurnedArrowMatchesMarker()
	{
		// yaw runs from -3.6 to 3.6 in 0.45 steps, past ±π both ways, so wrap-around headings are
		// covered.
		for (int i = -8; i <= 8; i++)
		{
			float yaw = i * 0.45f;
			// The arrow is never added to a tree, so it must be freed in finally or it outlives
			// the test.
			var arrow = new MapView.ArrowMark(12f, null);
			try
			{
				arrow.Place(Vector2.Zero, yaw);

				// (0, -1) is straight up in Godot's y-down 2D space, the wedge's tip at 0, turned
				// by the node's rotation.
				var fromNode = new Vector2(0, -1).Rotated(arrow.Rotation);
				var fromYaw = new Vector2(-Mathf.Sin(yaw), -Mathf.Cos(yaw));
				SelfTest.Assert.True(fromNode.DistanceTo(fromYaw) < 1e-5f,
					$"yaw {yaw:0.00}: arrow {fromNode} vs marker {fromYaw}");
			}
			finally
			{
				arrow.Free();
			}
		}
	}

	private static void PlaceOnlyTransforms()
	{
		var arrow = new MapView.ArrowMark(12f, null);
		try
		{
			arrow.Place(new Vector2(90, 75), 1.2f);
			arrow.Place(new Vector2(91, 74), 1.3f);

			SelfTest.Assert.Equal(new Vector2(91, 74), arrow.Position, "placed at the given point");
			// Float comparison: two Places in a row must leave only the last yaw, as -yaw.
			SelfTest.Assert.True(Mathf.IsEqualApprox(arrow.Rotation, -1.3f),
				"turned to -yaw");
			// Draws counts drawing passes. Place is only expected to set the transform.
			SelfTest.Assert.Equal(0, arrow.Draws,
				"placing never draws");
		}
		finally
		{
			arrow.Free();
		}
	}

	/// <summary>
	/// A walking, turning player only moves the arrow; a new size or a new
	/// colour records its style again, once per change.
	/// </summary>
	private static void PeerArrowRestyles()
	{
		Color red = new(0.9f, 0.2f, 0.2f);
		var arrow = new MapView.ArrowMark(9.6f, red);
		try
		{
			// Walking around, turning - the common case - costs nothing.
			for (int i = 0; i < 30; i++)
				arrow.Place(new Vector2(40 + i, 60 - i), i * 0.1f, 9.6f, red);
			SelfTest.Assert.Equal(0, arrow.Restyles,
				"a walking, turning player only moves the arrow");

			// Pinned to the edge: smaller, recorded again once.
			arrow.Place(new Vector2(3, 70), 0f, 3f, red);
			SelfTest.Assert.Equal(1, arrow.Restyles, "pinned to the edge, smaller: recorded again once");

			// A new team colour: recorded again once.
			arrow.Place(new Vector2(3, 71), 0.1f, 3f, new Color(0.2f, 0.4f, 0.9f));
			SelfTest.Assert.Equal(2, arrow.Restyles, "a new team colour: recorded again once");

			SelfTest.Assert.Equal(0, arrow.Draws, "out of a tree, nothing is drawn");
		}
		finally
		{
			arrow.Free();
		}
	}
}
