/*
 * Each frame reads the local player's body and requests a redraw only when firearm visibility or
 * reload progress changes; drawing then paints a progress ring over a faint full circle at the
 * viewport centre, with an outlined "RELOADING" label below it.
 */
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Net;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Vitals;

/// <summary>
/// Ammo status surface: a circular reload ring when the held firearm is
/// reloading.
/// </summary>
public sealed partial class AmmoView : Control
{
	const float ReloadRadius = 27.0f;

	PlayerController _body;
	float _reload;
	bool _shown;

	public override void _Ready()
	{
		UiKit.Fill(this);
		MouseFilter = MouseFilterEnum.Ignore;
	}

	public override void _Process(double delta)
	{
		_body = GameSession.Current?.LocalClient?.Body;
		bool shown = _body != null && _body.HoldingFirearm && !_body.IsDead;
		float reload = shown ? _body.ReloadProgress : 0f;
		// Comparing against the cached values keeps QueueRedraw from firing every frame while
		// progress holds still.
		if (shown != _shown || !Mathf.IsEqualApprox(reload, _reload))
		{
			_shown= shown;
			_reload = reload;
			QueueRedraw();
		}
	}

	public override void _Draw()
	{
		if (!_shown || _reload <= 0f)
		{
			return;
		}

		var center = GetViewportRect().Size * 0.5f;
		float radius = ReloadRadius;
		// Angle -π/2 points straight up, so the arc grows from the top; at _reload 0.5 it ends at
		// the bottom.
		float start = -Mathf.Pi * 0.5f;
		DrawArc(center, radius, 0f, Mathf.Tau, 48,
			new Color(0f, 0f, 0f, 0.45f), 4f, true);
		DrawArc(center, radius, start, start + Mathf.Tau * _reload, 48,
			new Color(0.95f, 0.85f, 0.45f, 0.95f), 3f, true);

		var font = UiKit.FontUiBold ?? UiKit.FontHud;
		if (font != null)
		{
			int size = Mathf.RoundToInt(23.0f);
			var textSize = font.GetStringSize("RELOADING",
				HorizontalAlignment.Left, -1, size);
			var pos = new Vector2(
				center.X - textSize.X * 0.5f,
				center.Y + radius + 28.0f);

			// The outline is drawn first so the filled text lands on top of it.
			DrawStringOutline(font, pos, "RELOADING",
				HorizontalAlignment.Left, -1, size,
				Mathf.RoundToInt(5.0f),
				new Color(0f, 0f, 0f, 0.9f));
			DrawString(font, pos, "RELOADING",
				HorizontalAlignment.Left, -1, size,
				new Color(0.98f, 0.82f, 0.36f, 1f));
		}
	}
}
