using System;

namespace Zalteno.Core.App;

/// <summary>
/// Helpers for copies between float arrays and double (real) arrays.
/// </summary>
public static class RealArray
{
    /// <summary>Allocates a double copy of a float array.</summary>
    public static double[] From(float[] values) => Array.ConvertAll(values, static v => (double)v);

    /// <summary>Allocates a float copy of a double array.</summary>
    public static float[] ToFloat(double[] values) => Array.ConvertAll(values, static v => (float)v);
}
