using Godot;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Client.Overlays;

/// <summary>
/// FLIR screen symbology: a fixed center cross, corner brackets for the next zoom step's field of view, azimuth and
/// elevation ladders with markers at the turret's current slew and elevation, and status readouts in the corners.
/// Pure code, no textures, so it inherits the viewport's stretch like every other overlay.
/// </summary>
public partial class FlirSymbology : Control {
	private static readonly Color Ink = new(.96f, .96f, .96f, .92f);
	private static readonly Color Shade = new(0f, 0f, 0f, .55f);
	private const int TextSize = 17;

	public required FlirView View { get; init; }

	public override void _Ready() {
		UiKit.Fill(this);
		MouseFilter = MouseFilterEnum.Ignore;
	}

	public override void _Draw() {
		Helicopter heli = View.Heli;
		Helicopter.FlirTurret turret = heli?.Flir;
		// With no helicopter or turret nothing is drawn.
		if (turret is null) return;

		Vector2 viewSize = Size;
		Vector2 center = viewSize * 0.5f;
		// All sizes scale with viewport height so proportions hold at any aspect ratio.
		float ppu = (float)viewSize.Y;

		// ---- fixed cross with a center gap ----
		float milLine = ppu * 0.018f;
		float fixedLen = ppu * 0.06f;
		Line(center + new Vector2(milLine, 0), center + new Vector2(milLine + fixedLen, 0));
		Line(center - new Vector2(milLine, 0), center - new Vector2(milLine + fixedLen, 0));
		Line(center + new Vector2(0, milLine), center + new Vector2(0, milLine + fixedLen));
		Line(center - new Vector2(0, milLine), center - new Vector2(0, milLine + fixedLen));

		// ---- FOV box for the next zoom step ----
		// The next FOV's extent in the current view is tan(next / 2) / tan(current / 2) of the screen half-height,
		// drawn as corner brackets.
		if (View.NextFovDegrees > 0f) {
			// Example: current 30°, next 10° gives tan 5° / tan 15° ≈ 0.087 / 0.268 ≈ 0.33, so the
			// brackets span about a third of the screen height.
			float narrowScale = Mathf.Tan(Mathf.DegToRad(View.NextFovDegrees) * 0.5f) / Mathf.Tan(Mathf.DegToRad(View.FovDegrees) * 0.5f);
			// FovDegrees is treated as the vertical angle, so the horizontal half-extent is the
			// vertical one times the aspect ratio.
			Vector2 fovHalf = new Vector2(viewSize.X / viewSize.Y, 1f) * (ppu * 0.5f * narrowScale);
			float bracket = (float)(Mathf.Min(fovHalf.X, fovHalf.Y) * 0.35f);
			foreach (Vector2 d in new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) }) {
				Vector2 corner = center + d * fovHalf;
				// Subtracting d turns each arm inward from its corner.
				Line(corner, corner - new Vector2(d.X * bracket, 0));
				Line(corner, corner - new Vector2(0, d.Y * bracket));
			}
		}

		// ---- azimuth ladder (slew right = scale right) ----
		float slew = -Mathf.RadToDeg(turret.Yaw);
		float pitch = Mathf.RadToDeg(turret.Pitch);
		float slewHalf = Mathf.RadToDeg(Helicopter.FlirTurret.MaxYaw);
		const float ladderHalf = 150f;
		Vector2 aL = new Vector2(center.X - viewSize.Y * 0.4f, viewSize.Y * 0.86f);
		Vector2 aR = new Vector2(center.X + viewSize.Y * 0.4f, viewSize.Y * 0.86f);
		Line(aL, aR);
		for (float t = -ladderHalf; t <= ladderHalf; t += 30f) {
			// Degrees from -slewHalf to +slewHalf map onto aL to aR; the longer tick at 0 marks
			// straight ahead.
			float x = (float)Mathf.Lerp(aL.X, aR.X, (t + slewHalf) / (2f * slewHalf));
			Line(new Vector2(x, aL.Y), new Vector2(x, aL.Y + (t == 0f ? 14f : 7f)));
		}
		float slewX = (float)Mathf.Lerp(aL.X, aR.X, (slew + slewHalf) / (2f * slewHalf));
		// With up false the base sits 11 px above the tip, so the caret points down onto the
		// ladder.
		Caret(new Vector2(slewX, aL.Y - 3f), false);

		// ---- elevation ladder (nose up = scale up) ----
		float pitchMax = Mathf.RadToDeg(Helicopter.FlirTurret.MaxPitch);
		float pitchMin = Mathf.RadToDeg(Helicopter.FlirTurret.MinPitch);
		Vector2 eT = new Vector2(viewSize.X - viewSize.Y * 0.08f, center.Y - viewSize.Y * 0.3f);
		Vector2 eB = new Vector2(eT.X, center.Y + viewSize.Y * 0.3f);
		Line(eT, eB);
		for (float e = 20f; e >= -90f; e -= 10f) {
			// pitchMax maps to the top end and pitchMin to the bottom.
			float y = (float)Mathf.Lerp(eT.Y, eB.Y, (pitchMax - e) / (pitchMax - pitchMin));
			Line(new Vector2(eT.X, y), new Vector2(eT.X + (e == 0f ? 14f : 7f), y));
		}
		float elY = (float)Mathf.Lerp(eT.Y, eB.Y, (pitchMax - pitch) / (pitchMax - pitchMin));
		// Marker left of the ladder line at the turret's elevation.
		Text(new Vector2(eT.X - 18f, elY + 6f), "▶", HorizontalAlignment.Left);

		// ---- status readouts in the top corners ----
		float inset = ppu * 0.04f;
		float rowStep = 22.95f;
		Text(new Vector2(inset, inset + rowStep), "FLIR   " + (View.BlackHot ? "BLK HOT" : "WHT HOT"), HorizontalAlignment.Left);
		Text(new Vector2(inset, inset + 2f * rowStep), $"{View.FovName}   {View.FovDegrees:0.0}°", HorizontalAlignment.Left);
		Text(new Vector2(inset, inset + 3f * rowStep), turret.AtLimit ? "GIMBAL LIMIT" : "STAB", HorizontalAlignment.Left);
		// A negative Range means no range; the target rows below are then left out.
		string range = View.Range >= 0f ? $"{View.Range:0} m" : "----";
		Text(new Vector2(viewSize.X - inset, inset + rowStep), "RNG   " + range, HorizontalAlignment.Right);
		if (View.Range >= 0f) {
			Text(new Vector2(viewSize.X - inset, inset + 2f * rowStep), $"TGT   {View.Target.X:0}, {View.Target.Z:0}", HorizontalAlignment.Right);
			float elev = (float)View.Target.Y;
			Text(new Vector2(viewSize.X - inset, inset + 3f * rowStep), $"ELEV  {elev:0} m", HorizontalAlignment.Right);
		}

		// ---- bottom rows ----
		Vector3 look = turret.LineOfSight;
		// Bearing is 0° along -Z and 90° along +X; PosMod wraps negatives, so (-1, 0, 0) gives
		// -90° and reads 270°.
		float bearing = (float)Mathf.PosMod(Mathf.RadToDeg(Mathf.Atan2(look.X, -look.Z)), 360.0);
		Text(new Vector2(inset, viewSize.Y - inset - rowStep), $"AZ {slew:+0;-0;0}°   EL {pitch:+0;-0;0}°", HorizontalAlignment.Left);
		Text(new Vector2(inset, viewSize.Y - inset), $"BRG {bearing:000}°", HorizontalAlignment.Left);
		// Aircraft heading from its own forward axis, not the aim's bearing.
		Vector3 fwd = -heli.GlobalBasis.Z;
		float heading = (float)Mathf.PosMod(Mathf.RadToDeg(Mathf.Atan2(fwd.X, -fwd.Z)), 360.0);
		// Speed in m/s times 3.6 gives km/h, so 10 m/s reads 36; the full velocity length includes
		// climb and sink.
		float kph = (float)(heli.LinearVelocity.Length() * 3.6f);
		Text(new Vector2(viewSize.X - inset, viewSize.Y - inset - rowStep), $"HDG {heading:000}°   ALT {heli.HeightAboveGround:0} m", HorizontalAlignment.Right);
		Text(new Vector2(viewSize.X - inset, viewSize.Y - inset), $"GS {kph:0} km/h", HorizontalAlignment.Right);
		Text(new Vector2(center.X, viewSize.Y - inset), "[MOUSE] Slew  ·  [WHEEL] Zoom  ·  [LMB] Polarity  ·  [T] Close", HorizontalAlignment.Center, 14);
	}

	private void Line(Vector2 a, Vector2 b) {
		// 1 px drop shade under an ink line so it reads against bright backgrounds too.
		DrawLine(a + Vector2.One, b + Vector2.One, Shade, 2f);
		DrawLine(a, b, Ink, 2f);
	}

	private void Caret(Vector2 tip, bool up) {
		float dir = up ? 1f : -1f;
		Vector2[] pts = { tip, tip + new Vector2(-7f, dir * 11f), tip + new Vector2(7f, dir * 11f) };
		DrawColoredPolygon(pts, Ink);
	}

	private void Text(Vector2 at, string text, HorizontalAlignment align, int fontSize = TextSize) {
		Font font = UiKit.FontConsole;
		// measure at the text's own size
		float w = (float)font.GetStringSize(text, HorizontalAlignment.Left, -1f, fontSize).X;
		// Width is measured left-aligned with no width limit, then the alignment is applied by
		// hand so shade and ink share one x.
		float x = (float)(align switch {
			HorizontalAlignment.Center => at.X - w * 0.5f,
			HorizontalAlignment.Right => at.X - w,
			_ => at.X
		});
		// The shade goes first so the ink is drawn over it.
		DrawString(font, new Vector2(x + 1f, at.Y + 1f), text, HorizontalAlignment.Left, -1f, fontSize, Shade);
		DrawString(font, new Vector2(x, at.Y), text, HorizontalAlignment.Left, -1f, fontSize, Ink);
	}
}
