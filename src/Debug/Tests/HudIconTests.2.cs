// ======================================================================
// HUD iconography tests
//
// The badge and vital strip and the Prompt glyphs are drawn, never
// decoded, so the facts below cannot be checked against a texture.
// What they can say is the important thing:
//
//   * no two status badges share an icon, because a player decodes
//     these in a glance and two badges drawn alike force a reads
//     them at all;
//   * every badge icon and every vital has a drawing, because an
//     enum member with no case is a blank tile on the survival
//     surface;
//   * every glyph survives a degenerate canvas and a range of sizes,
//     drawn for real into a control so the same CanvasItem calls the
//     game makes are the ones asserted, with no exception thrown.
//
// A glyph that only works at one size is a bug that shows up the
// first time someone reads the HUD at a non-default scale.
// ======================================================================

using System;
using System.Collections.Generic;

using Godot;

using Zalteno.Core.Client.Hud;
using Zalteno.Core.Client.Status;
using Zalteno.Core.Client.Vitals;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Debug.Tests;

public static class HudIconTests
{
	public static void Register(SelfTest.Suite suite)
	{
		suite.Test("no two status badges share an icon", BadgeIconsAreDistinct);
		suite.Test("every badge icon has a drawing", EveryBadgeIconDraws);
		suite.Test("every vital has its own drawing", EveryVitalDraws);
		suite.Test("a glyph survives any size it is asked for", GlyphsSurviveOddSizes);
		suite.Test("the Link reads cold, mild and hot air apart", TelemetryTemperatureInk);
	}

	// -------------------- external temperature -----------------------

	/// <summary>
	/// The Link's temperature line earns its place only if an hour of
	/// cold weather reads differently from a mild morning; every other
	/// reading on the strip is a colour, and this one joins them.  The
	/// banding is the point: inside the comfort band the warmth tint is
	/// withheld so routine weather stays out of the colour budget, and
	/// beyond it the ramp saturates rather than running the whole
	/// Celsius scale.
	/// </summary>
	private static void TelemetryTemperatureInk()
	{
		// Each reading sits in a different band: 15 °C inside the comfort band, -10 °C on the cold
		// ramp and 38 °C on the hot ramp, so one bad band edge fails only its own assertion.
		var mild = LinkTelemetry.TemperatureInk(15.0f);
		var cold = LinkTelemetry.TemperatureInk(-10.0f);
		var hot = LinkTelemetry.TemperatureInk(38.0f);

		// Inside the comfort band the ink must be exactly the plain ink, so routine weather adds
		// no tint.
		SelfTest.Assert.True(mild == HoloStyle.Ink, "a mild day is tinted");
		// Cold must show as blue beating red by more than 0.2, a margin wide enough to be seen and
		// not only measured.
		SelfTest.Assert.True(cold.B > cold.R + 0.2f, $"-10 degrees does not read cold ({cold})");
		SelfTest.Assert.True(hot.R > hot.B + 0.3f, $"38 degrees does not read hot ({hot})");
		// At -40 °C the ramp must have saturated to the cold ink exactly, so colour stops changing
		// past the band's end.
		SelfTest.Assert.True(
			LinkTelemetry.TemperatureInk(-40.0f) == HoloStyle.Cold,
			"deep cold does not saturate to the cold ink");
	}

	// ------------------------- badge set -----------------------------

	private static void BadgeIconsAreDistinct()
	{
		// Maps each icon to the first badge id that claimed it, so a clash message can name both
		// badges.
		var seen = new Dictionary<UiGlyphs.BadgeIcon, string>();

		foreach (var badge in StatusEffectsView.Badges)
		{
			// TryAdd fails on a repeated icon, and that failure is the collision being tested.
			SelfTest.Assert.True(
				seen.TryAdd(badge.Icon, badge.Id),
				$"'{badge.Id}' and '{seen.GetValueOrDefault(badge.Icon)}' are both drawn as {badge.Icon}");
		}

		// Every badge must leave one entry; a shortfall means two badges share an icon.
		SelfTest.Assert.Equal(StatusEffectsView.Badges.Length, seen.Count, "a badge lost its icon");
	}

	private static void EveryBadgeIconDraws()
	{
		var probe = new GlyphProbe();

		try
		{
			// Walks the enum, not the badge list, so an icon no badge uses yet must still draw.
			foreach (var icon in Enum.GetValues<UiGlyphs.BadgeIcon>())
			{
				Nothrow($"the {icon} badge glyph", () => probe.Render(
					() => UiGlyphs.Badge(probe, icon, new(20.0f, 20.0f), Colors.White)));
			}
		}
		finally
		{
			// The probe is a Godot node and is not collected with managed memory, so it is freed
			// even when an assertion throws.
			probe.Free();
		}
	}

	// ------------------------- vital strip ---------------------------

	private static void EveryVitalDraws()
	{
		var probe = new GlyphProbe();

		// Keyed by glyph name, so two vitals mapped to one drawing fail here as well as in the
		// badge test.
		var drawn = new Dictionary<string, VitalType>();

		try
		{
			foreach (var vital in Enum.GetValues<VitalType>())
			{
				// Throws for a vital with no case, which surfaces as a test failure, not a blank
				// tile.
				var glyph = GlyphNameOf(vital);

				SelfTest.Assert.True(
					drawn.TryAdd(glyph, vital),
					$"{vital} and {drawn.GetValueOrDefault(glyph)} are both drawn as {glyph}");

				Nothrow($"the {vital} vital glyph", () => probe.Render(() =>
					DrawVital(probe, vital, new(18.0f, 18.0f))));
			}
		}
		finally
		{
			probe.Free();
		}
	}

	// -------------------- robustness to odd sizes --------------------

	private static void GlyphsSurviveOddSizes()
	{
		var probe = new GlyphProbe();

		try
		{
			// The sizes run from 1 px, where any inset goes to zero or below, up to 256 px, so
			// rounding and scaling are tried at both ends.
			foreach (var px in new[] { 1.0f, 4.0f, 9.0f, 64.0f, 256.0f })
			{
				var size = new Vector2(px, px);

				foreach (var icon in Enum.GetValues<UiGlyphs.BadgeIcon>())
				{
					Nothrow($"{icon} at {px:0} px", () => probe.Render(
						() => UiGlyphs.Badge(probe, icon, size, Colors.White)));
				}

				foreach (var vital in Enum.GetValues<VitalType>())
				{
					Nothrow($"{vital} at {px:0} px", () => probe.Render(() => DrawVital(probe, vital, size)));
				}
			}

			// A box far from square has to keep the aspect rule alive.
			foreach (var icon in Enum.GetValues<UiGlyphs.BadgeIcon>())
			{
				// 6 by 30 is five times taller than wide, so any glyph that assumes a square box
				// is tested off its usual path.
				Nothrow($"{icon} in a thin box", () => probe.Render(
					() => UiGlyphs.Badge(probe, icon, new(6.0f, 30.0f), Colors.White)));
			}
		}
		finally
		{
			probe.Free();
		}
	}

	/// <summary>
	/// Turns an exception into a failed assertion naming the glyph and size, so one bad glyph does
	/// not stop the rest of the loop.
	/// </summary>
	private static void Nothrow(string what, Action action)
	{
		try
		{
			action();
		}
		catch (Exception e)
		{
			SelfTest.Assert.True(false, $"{what} threw {e.GetType().Name}: {e.Message}");
		}
	}

	// ---------------- vital glyph dispatch (test-side) ---------------

	// These map each vital to its glyph; a vital with no case throws
	// here rather than drawing a blank tile on the strip.

	private static string GlyphNameOf(VitalType vital) => vital switch
	{
		VitalType.Health => "Heart",
		VitalType.Stamina => "Bolt",
		VitalType.Sanity => "Mind",
		VitalType.Comfort => "Thermometer",
		VitalType.Hunger => "Morsel",
		VitalType.Thirst => "Droplet",
		VitalType.Air => "Bubbles",
		_ => throw new ArgumentOutOfRangeException(nameof(vital), vital, "no glyph for this vital"),
	};

	/// <summary>
	/// Must list the same vitals as GlyphNameOf; each method throws on its own when a case is
	/// missing.
	/// </summary>
	private static void DrawVital(CanvasItem ci, VitalType vital, Vector2 size)
	{
		switch (vital)
		{
			case VitalType.Health: UiGlyphs.Heart(ci, size, Colors.White); break;
			case VitalType.Stamina: UiGlyphs.Bolt(ci, size, Colors.White); break;
			case VitalType.Sanity: UiGlyphs.Mind(ci, size, Colors.White); break;
			case VitalType.Comfort: UiGlyphs.Thermometer(ci, size, Colors.White); break;
			case VitalType.Hunger: UiGlyphs.Morsel(ci, size, Colors.White); break;
			case VitalType.Thirst: UiGlyphs.Droplet(ci, size, Colors.White); break;
			case VitalType.Air: UiGlyphs.Bubbles(ci, size, Colors.White); break;
			default: throw new ArgumentOutOfRangeException(nameof(vital), vital, "no glyph for this vital");
		}
	}

	// --------------------------- probe ---------------------------------

	/// <summary>
	/// A control that draws what the test tells it, through the exact
	/// CanvasItem entry the game's Controls use.  Nothing is stubbed:
	/// a degenerate size has to fail in the drawing code itself, and
	/// the only way to find out is to let the drawing happen.
	/// </summary>
	private sealed partial class GlyphProbe : Control
	{
		private Action? _current;

		#pragma warning disable IDE0051

		/// <summary>
		/// Draws immediately on the calling thread. The action is stored only for this one call and
		/// cleared afterwards, so a later engine redraw draws nothing.
		/// </summary>
		public void Render(Action action)
		{
			_current = action;
			// Sends the draw notification directly, so _Draw runs inside a real draw pass without
			// waiting a frame.
			Notification((int)NotificationDraw);
			_current = null;
		}

		/// <summary>
		/// With no action pending, a redraw the engine starts on its own is a no-op.
		/// </summary>
		public override void _Draw() => _current?.Invoke();

		#pragma warning restore IDE0051
	}
}
