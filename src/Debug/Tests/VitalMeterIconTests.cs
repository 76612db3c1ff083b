/*
 * Tests that a VitalMeterIcon lays itself out only when something visible changes, and redraws its
 * glyphs only when its size changes. Each test builds an icon with a 30 by 30 size, drives it with
 * repeated _Process calls, and compares the icon's Updates or Redraws counters with exact expected
 * counts. The expected counts show that a first _Process always counts, and a later one counts
 * only if Fraction, Colour or Size moved since the last update. Every test frees its node in a
 * finally block.
 */
using Godot;
using Zalteno.Core.Client.Vitals;

namespace Zalteno.Core.Debug.Tests
{
    public static class VitalMeterIconTests
    {
        /// <summary>
        /// Each case is added to the suite as a name and a parameterless delegate, so the order
        /// here is the order the suite receives them.
        /// </summary>
        public static void Register(SelfTest.Suite suite)
        {
            suite.Test("first _Process counts one update and duplicate calls do not redraw", FirstProcessUpdatesOnce);
            suite.Test("changing Fraction updates once and duplicate calls do not redraw", ChangingFractionUpdatesOnce);
            suite.Test("changing Fraction within approx tolerance adds no update", FractionWithinToleranceAddsNoUpdate);
            suite.Test("changing Colour and Size each trigger one update", ChangingColourAndSizeUpdates);
            suite.Test("Fraction outside 0..1 clamps and adds no update", FractionClampingAddsNoUpdate);
            suite.Test("sequential visual changes redraw only when values move", SequentialRedrawOnlyOnChange);
            suite.Test("colour pulses and level changes tint and clip; only a resize redraws the glyphs", OnlyResizeRedrawsGlyphs);
        }

        private static void FirstProcessUpdatesOnce()
        {
            var icon = new VitalMeterIcon(VitalType.Health, 30f);
            // Size is set before the first _Process, so the initial update already uses this size
            // and the later resize tests start from 30 by 30.
            icon.Size = new Vector2(30, 30);
            try
            {
                // The same 0.016 delta is passed on every call, so only property changes between
                // calls differ from one step to the next.
                icon._Process(0.016);
                SelfTest.Assert.Equal(1, icon.Updates, "first _Process counts one update");

                // These repeated calls check that the icon remembers the values it last laid out,
                // so an unchanged state does not count a second update.
                icon._Process(0.016);
                icon._Process(0.016);
                SelfTest.Assert.Equal(1, icon.Updates, "two more calls with nothing changed leave Updates at 1");
            }
            finally
            {
                // The icon is never added to a scene tree, so it is freed by hand here; the
                // finally block frees it even if the body exits through an exception.
                icon.Free();
            }
        }

        private static void ChangingFractionUpdatesOnce()
        {
            var icon = new VitalMeterIcon(VitalType.Health, 30f);
            icon.Size = new Vector2(30, 30);
            try
            {
                icon._Process(0.016);
                SelfTest.Assert.Equal(1, icon.Updates, "initial process counts one update");

                icon.Fraction = 0.5f;
                icon._Process(0.016);
                // The expected count shows that the icon starts at Fraction 1.0, so moving to 0.5
                // is a real change.
                SelfTest.Assert.Equal(2, icon.Updates, "changing Fraction (1.0 to 0.5) gives exactly one more update");

                icon._Process(0.016);
                SelfTest.Assert.Equal(2, icon.Updates, "calling again with unchanged Fraction does not add another");
            }
            finally
            {
                icon.Free();
            }
        }

        private static void FractionWithinToleranceAddsNoUpdate()
        {
            var icon = new VitalMeterIcon(VitalType.Health, 30f);
            icon.Size = new Vector2(30, 30);
            try
            {
                icon.Fraction = 0.5f;
                icon._Process(0.016);
                SelfTest.Assert.Equal(1, icon.Updates, "initial process at 0.5 counts one update");

                // Near 0.5 a float step is about 6e-8, so adding 1e-7 does change the stored
                // value, to roughly 0.50000012. The test therefore checks the approximate
                // comparison and not exact equality.
                icon.Fraction += 1e-7f;
                icon._Process(0.016);
                SelfTest.Assert.Equal(1, icon.Updates, "changing Fraction within approx tolerance adds no update");
            }
            finally
            {
                icon.Free();
            }
        }

        private static void ChangingColourAndSizeUpdates()
        {
            var icon = new VitalMeterIcon(VitalType.Health, 30f);
            icon.Size = new Vector2(30, 30);
            try
            {
                icon._Process(0.016);
                SelfTest.Assert.Equal(1, icon.Updates, "initial process counts one update");

                // Only Colour changes here, with Fraction and Size unchanged, so any extra update
                // can come only from the colour.
                icon.Colour = Colors.Crimson;
                icon._Process(0.016);
                SelfTest.Assert.Equal(2, icon.Updates, "changing Colour adds one update");

                icon._Process(0.016);
                SelfTest.Assert.Equal(2, icon.Updates, "duplicate process with unchanged Colour does not update");

                icon.Size = new Vector2(40, 40);
                icon._Process(0.016);
                SelfTest.Assert.Equal(3, icon.Updates, "changing Size adds one update");

                icon._Process(0.016);
                SelfTest.Assert.Equal(3, icon.Updates, "duplicate process with unchanged Size does not update");
            }
            finally
            {
                icon.Free();
            }
        }

        private static void FractionClampingAddsNoUpdate()
        {
            var icon = new VitalMeterIcon(VitalType.Health, 30f);
            icon.Size = new Vector2(30, 30);
            try
            {
                icon._Process(0.016);
                SelfTest.Assert.Equal(1, icon.Updates, "initial process at Fraction 1.0 counts one update");

                // From Fraction 1.0, the value 2.0 is expected to clamp back to 1.0, so the
                // compared value is unchanged and the count stays at 1.
                icon.Fraction = 2f;
                icon._Process(0.016);
                SelfTest.Assert.Equal(1, icon.Updates, "Fraction 2.0 after 1.0 clamps to 1.0 and adds no update");

                icon.Fraction = 0f;
                icon._Process(0.016);
                SelfTest.Assert.Equal(2, icon.Updates, "changing Fraction to 0.0 adds one update");

                // -1.0 clamps to the lower bound 0.0 that was just laid out, so both ends of the
                // 0..1 range are checked for no extra update.
                icon.Fraction = -1f;
                icon._Process(0.016);
                SelfTest.Assert.Equal(2, icon.Updates, "Fraction -1.0 after 0.0 clamps to 0.0 and adds no update");
            }
            finally
            {
                icon.Free();
            }
        }

        private static void SequentialRedrawOnlyOnChange()
        {
            var icon = new VitalMeterIcon(VitalType.Health, 30f);
            icon.Size = new Vector2(30, 30);
            try
            {
                icon._Process(0.016);
                SelfTest.Assert.Equal(1, icon.Updates, "first _Process counts one update");

                icon._Process(0.016);
                icon._Process(0.016);
                SelfTest.Assert.Equal(1, icon.Updates, "two more calls with nothing changed leave Updates at 1");

                icon.Fraction = 0.5f;
                icon._Process(0.016);
                SelfTest.Assert.Equal(2, icon.Updates, "changing Fraction (1.0 to 0.5) gives one more update");

                icon._Process(0.016);
                SelfTest.Assert.Equal(2, icon.Updates, "calling again with unchanged Fraction does not add another");

                // The tolerance check is repeated here after an update has already happened, so
                // the comparison is against the last laid-out value, not the starting one.
                icon.Fraction += 1e-7f;
                icon._Process(0.016);
                SelfTest.Assert.Equal(2, icon.Updates, "changing Fraction within approx tolerance adds no update");

                icon.Colour = Colors.Crimson;
                icon._Process(0.016);
                SelfTest.Assert.Equal(3, icon.Updates, "changing Colour adds one update");

                icon._Process(0.016);
                SelfTest.Assert.Equal(3, icon.Updates, "subsequent call with unchanged Colour does not update");

                icon.Size = new Vector2(40, 40);
                icon._Process(0.016);
                SelfTest.Assert.Equal(4, icon.Updates, "changing Size adds one update");

                icon._Process(0.016);
                SelfTest.Assert.Equal(4, icon.Updates, "subsequent call with unchanged Size does not update");

                // Fraction has been 0.5 since step 150, so returning to 1.0 counts as a change.
                // The next step then checks clamping from this upper bound.
                icon.Fraction = 1f;
                icon._Process(0.016);
                SelfTest.Assert.Equal(5, icon.Updates, "setting Fraction to 1.0 adds one update");

                icon.Fraction = 2f;
                icon._Process(0.016);
                SelfTest.Assert.Equal(5, icon.Updates, "Fraction 2.0 after 1.0 clamps to 1.0 and adds no update");
            }
            finally
            {
                icon.Free();
            }
        }

        private static void OnlyResizeRedrawsGlyphs()
        {
            var icon = new VitalMeterIcon(VitalType.Health, 30f);
            icon.Size = new Vector2(30, 30);
            try
            {
                icon._Process(0.016);
                // Redraws is a separate counter from Updates. The first layout must draw the
                // glyphs once.
                SelfTest.Assert.Equal(1, icon.Redraws, "the first layout draws the glyphs");

                // Each pass moves alpha up by 0.07 and Fraction down by 0.05. At i = 0 that is
                // alpha 0.2 with Fraction 1.0, and at i = 9 it is alpha 0.83 with Fraction 0.55.
                // At i = 0 only the colour differs from the starting state.
                for (int i = 0; i < 10; i++)
                {
                    icon.Colour = new Color(0.95f, 0.3f, 0.28f, 0.2f + i * 0.07f);
                    icon.Fraction = 1f - i * 0.05f;
                    icon._Process(0.016);
                }

                // The count is 1 initial update plus 10 loop passes, each with a changed colour,
                // giving 11.
                SelfTest.Assert.Equal(11, icon.Updates, "every colour and level change is laid out");
                SelfTest.Assert.Equal(1, icon.Redraws, "colour and level changes do not redraw the glyphs");

                // Only Size changes here, so this step is the only one in the test expected to
                // raise Redraws.
                icon.Size = new Vector2(40, 40);
                icon._Process(0.016);
                SelfTest.Assert.Equal(2, icon.Redraws, "a new size redraws the glyphs");
            }
            finally
            {
                icon.Free();
            }
        }
    }
}
