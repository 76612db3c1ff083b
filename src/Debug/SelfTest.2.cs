using System.Diagnostics;

using Godot;

using Zalteno.Core.Debug.Tests;

namespace Zalteno.Core.Debug;

// Run with `--selftest` to execute headless unit tests. `--selftest=NAME` runs only the named
// suite (comma separated). The program exits 0 on success and non-zero on failure, so an
// automated agent can judge a run without a human reading any log output.
//
//     godot -- --selftest
//     godot -- --selftest=worldgen
public static class SelfTest
{
    // Every test suite, in the order they run. Registration order fixes the output order, which
    // keeps a failing run easy to compare against a passing one.
    private static readonly (string Name, Action<Suite> Register)[] Suites =
    {
        ("worldgen", WorldGenTests.Register),
        ("data", DataTests.Register),
        ("gathering", GatheringTests.Register),
        ("hitzones", HitZoneTests.Register),
        ("animalrig", AnimalRigTests.Register),
        ("vitals", VitalsTests.Register),
        ("save", SaveTests.Register),
        ("net", NetTests.Register),
        ("siege", SiegeTests.Register),
        ("structure", StructureTests.Register),
        ("clouds", CloudTests.Register),
        ("audio", AudioTests.Register),
        ("menu", MenuBackdropTests.Register),
        ("clothing", ClothingTests.Register),
        ("eyes", EyeTests.Register),
        ("hair", HairTests.Register),
        ("screenfx", ScreenFxTests.Register),
    };

    // Returns true when the command line requested a self-test run. The exit code is only
    // meaningful when this returns true.
    public static bool TryRun(out int exitCode)
    {
        exitCode = 0;

        var arguments = new List<string>();
        arguments.AddRange(OS.GetCmdlineArgs());
        arguments.AddRange(OS.GetCmdlineUserArgs());

        var requested = false;
        var filter = string.Empty;
        // Engine and user arguments are scanned together, so the flag works on either side of
        // "--". If the flag appears more than once, the last filter wins.
        foreach (var argument in arguments)
        {
            if (argument == "--selftest")
            {
                requested = true;
            }
            else if (argument.StartsWith("--selftest=", StringComparison.Ordinal))
            {
                requested = true;
                // The prefix "--selftest=" is 11 characters, so this takes everything after the
                // '='. A bare "--selftest=" leaves an empty filter, which runs every suite.
                filter = argument[11..];
            }
        }

        if (!requested)
        {
            return false;
        }

        exitCode = Run(filter);
        return true;
    }

    public static int Run(string filter)
    {
        // A comma separated list of suite names. An empty list runs everything.
        var wanted = new HashSet<string>();
        // Names are lowercased to match the lowercase entries in Suites, so "WorldGen" selects
        // "worldgen". Empty pieces such as "a,,b" or a trailing comma are dropped, and duplicates
        // collapse in the set.
        foreach (var name in filter.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(name => name.ToLowerInvariant()))
        {
            wanted.Add(name);
        }

        var watch = Stopwatch.StartNew();
        var passed = 0;
        var failures = new List<string>();
        var ran = new List<string>();

        foreach (var (name, register) in Suites)
        {
            // A name that matches no suite is silently ignored as long as some other name matched.
            if (wanted.Count > 0 && !wanted.Contains(name))
            {
                continue;
            }

            ran.Add(name);
            var suite = new Suite(name);
            // Registration runs only for selected suites, so an excluded suite's setup code never
            // executes.
            register(suite);

            foreach (var test in suite.Cases)
            {
                var label = name + "/" + test.Name;
                // Tests run in registration order and synchronously on this thread. A test that
                // hangs stalls the whole run.
                var failure = Execute(test);

                if (failure is null)
                {
                    passed++;
                    GD.Print("[selftest]   pass  " + label);
                }
                else
                {
                    failures.Add(label + ": " + failure);
                    GD.PrintErr("[selftest]   FAIL  " + label + ": " + failure);
                }
            }
        }

        // This also catches a selected suite that registered zero tests. That run still counts as
        // matched and passes with 0 tests.
        if (ran.Count == 0)
        {
            // The message quotes the raw filter rather than the normalised names, so the user sees
            // exactly what they typed.
            GD.PrintErr($"[selftest] no suite matched '{filter}'. " +
                $"Known suites: {string.Join(", ", Suites.Select(s => s.Name))}");

            return 1;
        }

        watch.Stop();

        // The run fails if any test fails. Failures are printed once inline and again here, so the
        // summary sits together at the end of the log.
        if (failures.Count > 0)
        {
            GD.PrintErr($"[selftest] FAIL — {failures.Count} of {passed + failures.Count} " +
                $"in {watch.ElapsedMilliseconds} ms");

            foreach (var failure in failures)
            {
                GD.PrintErr("[selftest]   " + failure);
            }

            return 1;
        }

        GD.Print($"[selftest] PASS — {passed} test(s) across {ran.Count} suite(s) " +
            $"in {watch.ElapsedMilliseconds} ms");

        return 0;
    }

    // Returns null on success, otherwise a short failure description. An uncaught exception is a
    // failure rather than crashing the whole run, so one broken test cannot hide the rest.
    private static string? Execute(Case test)
    {
        try
        {
            test.Body();
            return null;
        }
        catch (AssertionException assertion)
        {
            return assertion.Message;
        }
        catch (Exception error)
        {
            // Only the type name and message are kept, for example "threw NullReferenceException:
            // ...". The stack trace is dropped.
            return "threw " + error.GetType().Name + ": " + error.Message;
        }
    }


    public sealed record Case(string Name, Action Body);

    // The collector handed to each suite's Register. Keeping it as a small object rather than a
    // global registry makes the behaviour explicit and leaves the suites trivially re-runnable.
    public sealed class Suite
    {
        private readonly List<Case> _cases = new();

        public Suite(string name) => Name = name;

        public string Name { get; }

        public IReadOnlyList<Case> Cases => _cases;

        /// <summary>
        /// Adding the same name twice is not rejected, and both cases run.
        /// </summary>
        public void Test(string name, Action body) => _cases.Add(new Case(name, body));
    }

    // A failed assertion. Expected, so it is reported without a stack trace — the message and the
    // location the caller passed in are the useful parts.
    public sealed class AssertionException : Exception
    {
        public AssertionException(string message) : base(message)
        {
        }
    }

    public static class Assert
    {
        public static void True(bool condition, string what)
        {
            if (!condition)
            {
                throw new AssertionException(what);
            }
        }

        /// <summary>
        /// Built on True, so the message is reported as passed in, with no "expected" detail.
        /// </summary>
        public static void False(bool condition, string what) => True(!condition, what);

        public static void Equal<T>(T expected, T actual, string what)
        {
            if (!EqualityComparer<T>.Default.Equals(expected, actual))
            {
                // Values are formatted with their default ToString. For floats this can round, so
                // two different values may print alike, which is the case Identical exists for.
                throw new AssertionException($"{what}: expected {expected}, got {actual}");
            }
        }

        // Compare floats by their exact bit pattern. The determinism tests rely on this: the
        // engine promises bit-identical output, and an epsilon comparison would let genuine
        // divergence slip through.
        public static void Identical(float expected, float actual, string what)
        {
            // Comparing raw bits means 0.0 and -0.0 count as different, while two NaNs with the
            // same payload count as equal. A NaN never equals anything under ==.
            if (BitConverter.SingleToInt32Bits(expected) != BitConverter.SingleToInt32Bits(actual))
            {
                throw new AssertionException($"{what}: expected {expected:R}, got {actual:R}");
            }
        }

        public static void Near(float expected, float actual, float tolerance, string what)
        {
            // The negated form makes a NaN on either side fail. A plain "difference > tolerance"
            // check would be false for NaN and let it pass.
            if (!(Math.Abs(expected - actual) <= tolerance))
            {
                throw new AssertionException(
                    $"{what}: expected {expected:0.####} ± {tolerance:0.####}, got {actual:0.####}");
            }
        }

        public static void InRange(float value, float low, float high, string what)
        {
            // Written negated so a NaN value or bound fails. Both ends are inclusive, so low ==
            // high only accepts that exact value.
            if (!(value >= low) || !(value <= high))
            {
                throw new AssertionException($"{what}: {value:0.####} outside [{low:0.####}, {high:0.####}]");
            }
        }

        public static void Finite(float value, string what)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                throw new AssertionException($"{what}: not finite ({value})");
            }
        }

        public static void NotEmpty<T>(IReadOnlyCollection<T> items, string what)
        {
            if (items.Count == 0)
            {
                throw new AssertionException(what + ": empty");
            }
        }

        public static void Fail(string what) => throw new AssertionException(what);
    }
}
