using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Life;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Vitals;

/// <summary>
/// Boss health bar: a wide, phase-segmented bar with the warden's
/// current move as telegraph text, pinned to the top centre of the
/// screen.
///
/// Shown whenever a boss animal exists within <see cref="Range"/>,
/// fading out once it leaves the field or dies. The bar follows the
/// boss's health with a lagging "damage trail" so hits read as a slow
/// drain rather than an instant snap.
/// </summary>
public sealed partial class BossBarView : Control
{
	/// <summary>World radius within which a nearby boss is tracked.</summary>
	public const float Range = 90.0f;

	/// <summary>Boss title text.</summary>
	public const string Title = "WARDEN";

	const float FadeSpeed = 4.0f;
	const float TrailSpeed = 1.5f;

	float _alpha;
	float _trailFraction;
	float _lastHealth;
	float _lastMaxHealth = 1f;
	WardenArchetype _lastArchetype;
	int _lastTier;
	int _lastPhase = 1;
	BossAction _lastMove;

	// Last boss seen. Once it dies Nearest skips it, so death is
	// detected off the AnimalRecord itself.
	AnimalRecord _trackedBoss;

	// Health/Max only change when the boss takes a hit; caching the
	// formatted string avoids a per-frame string alloc.
	float _cachedHealth = -1f, _cachedMax = -1f;
	string _cachedHealthText = "";

	public override void _Ready()
	{
		UiKit.Fill(this);
		MouseFilter = MouseFilterEnum.Ignore;
	}

	public override void _Process(double delta)
	{
		float dt = (float)delta;
		var field = AnimalField.Current;
		var camera = GetViewport()?.GetCamera3D();
		AnimalRecord boss = null;
		if (field != null && camera != null)
		{
			boss = Nearest(field.Animals, camera.GlobalPosition, Range);
		}

		if (boss != null)
		{
			_lastHealth = boss.Health;
			_lastMaxHealth = boss.MaxHealth;
			_lastArchetype = boss.BossArchetype;
			_lastTier = boss.BossTier;
			// Clamped to at least 1 because the phase label maps anything other than 1 or 2 to
			// "III".
			_lastPhase = Math.Max(1, boss.BossPhase);
			_lastMove = boss.BossMove;
			_trackedBoss = boss;
		}
		else if (_trackedBoss != null && _trackedBoss.IsDead)
		{
			// Nearest skips a dead boss, so its health is zeroed here to drain the bar to empty
			// while it fades. A boss that leaves range alive keeps its last values.
			_lastHealth = 0f;
			_lastMaxHealth = _trackedBoss.MaxHealth;
			_lastMove = BossAction.None;
		}

		float target = boss != null ? 1.0f : 0.0f;
		// At 4 per second a full fade in or out takes 0.25 s.
		_alpha = Mathf.MoveToward(_alpha, target, FadeSpeed * dt);

		float frac = Fraction(_lastHealth, _lastMaxHealth);
		// A heal snaps the trail up at once. Damage drains it at 1.5 bar-widths per second, so a
		// drop from 0.8 to 0.5 takes 0.2 s.
		if (_trailFraction < frac)
		{
			_trailFraction = frac;
		}
		else if (_trailFraction > frac)
		{
			_trailFraction = Mathf.MoveToward(_trailFraction, frac,
				TrailSpeed * dt);
		}

		// Forget the boss once fully faded, so the dead-boss branch stops running and the record
		// is released.
		if (_alpha <= 0.001f && target == 0f)
		{
			_trackedBoss = null;
		}

		// Redraws every frame because the fade and the trail animate even when nothing else
		// changes.
		QueueRedraw();
	}

	public override void _Draw()
	{
		if (_alpha <= 0.001f)
		{
			return;
		}

		const float barWidthPx = 520.0f;
		const float barHeightPx = 16.0f;
		float barWidth = UiKit.Px((int)barWidthPx);
		float barHeight = UiKit.Px((int)barHeightPx);
		float viewWidth = (float)GetViewportRect().Size.X;
		float cx = viewWidth * 0.5f;
		float barTop = UiKit.Px(68);
		var theme = Zalteno.Core.World.Life.BossSpecs.ThemeOf(_lastArchetype);
		var barPos = new Vector2(cx - barWidth * 0.5f, barTop);

		// Plate behind the bar — dark, slightly larger.
		DrawRect(new Rect2(barPos - Vector2.One,
			new Vector2(barWidth + 2.0f, barHeight + 2.0f)),
			new Color(0f, 0f, 0f, 0.55f * _alpha), true);
		DrawRect(new Rect2(barPos, new Vector2(barWidth, barHeight)),
			new Color(0.08f, 0.09f, 0.12f, 0.88f * _alpha), true);

		float frac = Fraction(_lastHealth, _lastMaxHealth);

		// Damage trail under the fill — light amber segment that drains
		// after a hit so the player sees the damage land.
		if (_trailFraction > 0.001f)
		{
			var trail = new Color(0.98f, 0.82f, 0.48f, 0.85f * _alpha);
			DrawRect(new Rect2(barPos,
				new Vector2(barWidth * _trailFraction, barHeight)),
				trail, true);
		}

		// Health fill. Lerp from the theme's low colour to its fill colour
		// as HP stays healthy, so the player has a colour cue before the
		// bar empties.
		if (frac > 0.001f)
		{
			var low = theme.BarLow;
			var fill = low.Lerp(theme.BarFill, frac);
			fill.A = 0.95f * _alpha;
			DrawRect(new Rect2(barPos,
				new Vector2(barWidth * frac, barHeight)),
				fill, true);
		}

		// Phase markers — short vertical separators at the phase
		// transition thresholds. Drawn after the fill so they read over it.
		ReadOnlySpan<float> markers =
			Zalteno.Core.World.Life.BossSpecs.PhaseThresholds(
				Zalteno.Core.World.Life.BossSpecs.PhaseCountFor(_lastTier));
		for (int i = 0; i < markers.Length; i++)
		{
			float m = markers[i];
			// Thresholds are fractions of the bar, so a marker at 0.5 lands at half the bar width.
			float mx = barPos.X + barWidth * m;
			DrawLine(new Vector2(mx, barPos.Y),
				new Vector2(mx, barPos.Y + barHeight),
				new Color(0.02f, 0.02f, 0.04f, 0.9f * _alpha), 2.0f);
		}

		// Border on top of fill + markers so corners stay sharp.
		DrawRect(new Rect2(barPos, new Vector2(barWidth, barHeight)),
			new Color(0.02f, 0.02f, 0.03f, 0.85f * _alpha), false, 1.5f);

		var hud = UiKit.FontHud;
		if (hud == null)
		{
			return;
		}

		// Title / phase — sits above the bar. Title is the archetype's
		// display name; the phase + tier suffix is appended after it.
		string title = Zalteno.Core.World.Life.BossSpecs.TitleOf(_lastArchetype);
		string phase = _lastPhase switch { 1 => "I", 2 => "II", _ => "III" };
		string maxPhase = Zalteno.Core.World.Life.BossSpecs.PhaseCountFor(
			_lastTier) <= 2 ? "II" : "III";
		string title_label =
			$"{title}   •   PHASE {phase}/{maxPhase}" +
			(_lastTier > 0 ? $"  •  TIER {_lastTier + 1}" : string.Empty);

		int titleSize = UiKit.Px(19);
		var titleSizePx = hud.GetStringSize(title_label,
			HorizontalAlignment.Left, -1, titleSize);
		var titlePos = new Vector2(cx - titleSizePx.X * 0.5f,
			barPos.Y - UiKit.Px(6));
		// Shadow under the label so it stays legible on bright scenery.
		DrawString(hud, titlePos + Vector2.One, title_label,
			HorizontalAlignment.Left, -1, titleSize,
			new Color(0f, 0f, 0f, 0.85f * _alpha));
		DrawString(hud, titlePos, title_label,
			HorizontalAlignment.Left, -1, titleSize,
			new Color(0.95f, 0.95f, 0.97f, _alpha));

		// 'health / max' inline text on the bar. Centred vertically by
		// using the font's ascent rather than the baseline.
		if (_lastHealth != _cachedHealth || _lastMaxHealth != _cachedMax)
		{
			_cachedHealth = _lastHealth;
			_cachedMax = _lastMaxHealth;
			_cachedHealthText =
				$"{_lastHealth:0} / {_lastMaxHealth:0}";
		}
		int numSize = UiKit.Px(11);
		var numSizePx = hud.GetStringSize(_cachedHealthText,
			HorizontalAlignment.Left, -1, numSize);
		float numX = cx - numSizePx.X * 0.5f;
		float ascent = (float)hud.GetAscent(numSize);
		float descent = (float)hud.GetDescent(numSize);
		// Centre in the plate via (ascent - descent) / 2; fall back to a
		// bar-height fraction when the font reports zero ascent.
		float numY = ascent > 0.0f
			? barPos.Y + (barHeight + ascent - descent) * 0.5f
			: barPos.Y + barHeight * 0.5f + numSizePx.Y * 0.3f;
		var numPos = new Vector2(numX, numY);
		DrawString(hud, numPos + Vector2.One, _cachedHealthText,
			HorizontalAlignment.Left, -1, numSize,
			new Color(0f, 0f, 0f, 0.75f * _alpha));
		DrawString(hud, numPos, _cachedHealthText,
			HorizontalAlignment.Left, -1, numSize,
			new Color(0.95f, 0.95f, 0.96f, 0.95f * _alpha));

		// Telegraph label under the bar for the warden's current move.
		// Hidden when the move has no label.
		string telegraph = Zalteno.Core.World.Life.BossSpecs.TelegraphLabel(_lastMove);
		if (telegraph.Length > 0)
		{
			int tgtSize = UiKit.Px(13);
			var tgtSizePx = hud.GetStringSize(telegraph,
				HorizontalAlignment.Left, -1, tgtSize);
			var tgtPos = new Vector2(cx - tgtSizePx.X * 0.5f,
				barPos.Y + barHeight + UiKit.Px(16));
			// The wall-stun move always uses a fixed cyan, whatever the theme. Other moves take
			// the theme's primary colour.
			Color tint = _lastMove == BossAction.WallStun
				? new Color(0.55f, 0.95f, 1.0f, _alpha)
				: new Color(theme.Primary.R, theme.Primary.G, theme.Primary.B, _alpha);
			DrawString(hud, tgtPos + Vector2.One, telegraph,
				HorizontalAlignment.Left, -1, tgtSize,
				new Color(0f, 0f, 0f, 0.85f * _alpha));
			DrawString(hud, tgtPos, telegraph,
				HorizontalAlignment.Left, -1, tgtSize, tint);
		}
	}

	/// <summary>
	/// Nearest alive boss within <paramref name="range"/> of
	/// <paramref name="from"/>, or <c>null</c>. The squared-distance
	/// boundary is inclusive.
	/// </summary>
	public static AnimalRecord Nearest(
		IEnumerable<AnimalRecord> animals, Vector3 from, float range)
	{
		// A non-finite or non-positive range matches nothing.
		if (animals == null || !float.IsFinite(range) || range <= 0f)
		{
			return null;
		}
		float rangeSq = range * range;
		AnimalRecord best = null;
		foreach (var a in animals)
		{
			if (a == null || !a.IsBoss || a.IsDead)
			{
				continue;
			}
			float sq = (float)from.DistanceSquaredTo(a.Position);
			// Only strictly farther animals are skipped. On a tie, the later one in the sequence
			// wins.
			if (sq > rangeSq)
			{
				continue;
			}
			best = a;
			// Shrinking the limit to the best distance so far means each later candidate must be
			// at least as close.
			rangeSq = sq;
		}
		return best;
	}

	/// <summary>
	/// Health fraction clamped to <c>[0, 1]</c>. Returns <c>0</c> for
	/// non-finite inputs or <c>max &lt;= 0</c> so the bar reads as empty
	/// rather than NaN.
	/// </summary>
	public static float Fraction(float health, float max)
	{
		if (!float.IsFinite(health) || !float.IsFinite(max) || max <= 0f)
		{
			return 0f;
		}
		return Mathf.Clamp(health / max, 0f, 1f);
	}
}
