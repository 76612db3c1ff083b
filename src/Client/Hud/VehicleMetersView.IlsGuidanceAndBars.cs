/*
 * Draws a labelled percentage bar for the vehicle meters HUD, with a style struct passed by
 * reference to carry fonts, sizes and colours, plus a set of rung values and a guidance record.
 */
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.Client.Hud;

public sealed partial class VehicleMetersView : Control
{
	private readonly Vector2[] _diamond = new Vector2[4];

	/// <summary>
	/// Nine positive and nine negative values, in steps of ten from 10 to 90.
	/// </summary>
	private static readonly float[] LadderRungs =
	[
		10f, 20f, 30f, 40f, 50f, 60f, 70f, 80f, 90f,
		-10f, -20f, -30f, -40f, -50f, -60f, -70f, -80f, -90f
	];

	private struct BarTextStyle {
		public VehicleMetersView view;
		public Font font;
		public float y;
		public float scale;
		public int cap;
		public Color caption;
		public Font numbers;
		public int num;
		public Color ink;
	}

	public readonly record struct IlsGuidance(
		AirfieldSite Airfield,
		float BearingDeg,
		float DistanceM,
		float LocalizerNorm,
		float GlideslopeNorm,
		string ActiveRunway,
		bool InApproachEnvelope);

	/// <summary>
	/// The value is treated as a 0–1 fraction: at scale 1, 0.4 fills 20 of the 50-pixel track and
	/// prints "40%".
	/// </summary>
	private void DrawPercentBar(float x, string label, float value, Color colour, ref BarTextStyle style)
	{
		DrawString(style.font, new Vector2(x, style.y + 3.5f * style.scale), label,
			HorizontalAlignment.Left, fontSize: style.cap, modulate: style.caption);

		Rect2 track = new(x + 32f * style.scale, style.y - 2f * style.scale, 50f * style.scale, 4f * style.scale);
		// The track's alpha follows the caption's alpha, so fading the caption also fades the
		// empty track.
		DrawRect(track, new Color(1, 1, 1, 0.1f * style.caption.A), filled: true);
		DrawRect(new Rect2(track.Position, new Vector2(track.Size.X * value, track.Size.Y)), colour, filled: true);
		// Readings below 25% are printed in the bar colour instead of the normal ink.
		DrawString(style.numbers, new Vector2(track.End.X + 5f * style.scale, style.y + 4f * style.scale),
			$"{value * 100f:0}%", HorizontalAlignment.Left, fontSize: style.num,
			modulate: value < 0.25f ? colour : style.ink);
	}
}
