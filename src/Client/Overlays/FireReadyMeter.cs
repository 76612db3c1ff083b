using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Overlays;

/// <summary>
/// Readiness bar just under the reticle: it empties and refills with the held weapon's fire cycle, so a slow gun's cadence
/// is readable at a glance. Once the cycle is complete the bar stays shown briefly, then fades. [Body] is the player it
/// reads; hidden while [Suppressed], unarmed, or when the cycle is shorter than [MinCycle].
/// </summary>
public partial class FireReadyMeter : Control {
	/// <summary> Below this cycle the shots land faster than the bar moves, so its sweep stops carrying information - it stays
	/// hidden. </summary>
	public const float MinCycle = 0.25f;

	/// <summary> How long the bar stays shown after the cycle completes before it fades. </summary>
	private const float ReadyHold = 0.22f;

	private const float Width = 56f;
	private const float Height = 3f;
	private const float Below = 30f;

	public PlayerController Body { get; set; }

	/// <summary> Hidden while <c>true</c>. </summary>
	public bool Suppressed { get; set; }

	private float _alpha;
	private float _fill = 1f;
	/// <summary>
	/// Starting at ReadyHold keeps the bar hidden on spawn, before any shot has been fired.
	/// </summary>
	private float _readyFor = ReadyHold;
	/// <summary> True while the bar is emptying and refilling after a shot. </summary>
	private bool _cycling;

	public override void _Ready() {
		UiKit.Fill(this);
		MouseFilter = MouseFilterEnum.Ignore;
	}

	public override void _Process(double delta) {
		float dt = (float)delta;
		// Both the firearm check and the minimum cycle must hold; a fast gun or an empty hand
		// hides the bar even mid-shot.
		bool armedHold = !Suppressed && Body is { HoldingFirearm: true, FireCycleSeconds: >= MinCycle };
		float fillTarget = Body?.FireCycle ?? 1f;

		// A shot drops FireCycle below 1; once it is back at 1 it reads as ready again. The bar then holds full until the
		// next shot rather than re-emptying every frame.
		if (armedHold && fillTarget < 1f) {
			_cycling = true;
			_readyFor = 0f;
		}
		else if (_cycling) {
			// Runs on the one frame a cycle ends, or when arming drops mid-cycle, so the ready
			// hold and settle outline count from that moment.
			_cycling = false;
			_readyFor = 0f;
		}
		else {
			_readyFor += dt;
		}

		// Unarmed, the fill is forced full so a fading bar never shows a stale partial sweep.
		_fill = armedHold ? fillTarget : 1f;
		bool shown = armedHold && (_cycling || _readyFor < ReadyHold);
		// Fades in at 14 per second (about 0.07 s) but out at 5 per second (about 0.2 s).
		_alpha = Mathf.MoveToward(_alpha, shown ? 1f : 0f, dt * (shown ? 14f : 5f));
		Visible = _alpha > 0.005f;
		if (Visible) QueueRedraw();
	}

	public override void _Draw() {
		Vector2 vp = GetViewportRect().Size;
		float cx = (float)((vp.X - Width) * .5);
		float cy = (float)(vp.Y * .5 + Below);

		DrawRect(new Rect2(cx - 1, cy - 1, Width + 2, Height + 2), new Color(.04f, .05f, .06f, .6f * _alpha));
		// White while ready; orange while cycling.
		bool ready = !_cycling;
		Color fill = ready ? new Color(1f, 1f, 1f, .95f * _alpha) : new Color(1f, .72f, .28f, .9f * _alpha);
		float fillW = Width * Mathf.Clamp(_fill, 0f, 1f);
		if (fillW > .5f) DrawRect(new Rect2(cx, cy, fillW, Height), fill);
		// Ready settle: a white outline that fades over ReadyHold so the return to ready reads as a beat.
		if (ready) {
			float settle = 1f - Mathf.Clamp(_readyFor / ReadyHold, 0f, 1f);
			DrawRect(new Rect2(cx - 3, cy - 3, Width + 6, Height + 6), new Color(1f, 1f, 1f, .18f * settle * _alpha), false, 1f);
		}
	}
}
