using Godot;

namespace Zalteno.Core.World.Snow;

/// <summary>
/// Hands the snow shaders the fires that melt it: each frame the warm spots pushed so far, as
/// (x, y, z, reach), in the global shader parameter <see cref="Parameter"/> when the project
/// declares it.
/// </summary>
public static class SnowShaderDrive
{
    /// <summary>The global shader parameter the snow and grass shaders read.</summary>
    public const string Parameter = "snow_fire_warmth";

    /// <summary>The most warm spots one frame carries.</summary>
    public const int MaxSpots = 8;

    private static readonly Vector4[] Spots = new Vector4[MaxSpots];
    private static int _count;
    private static ulong _frame = ulong.MaxValue;
    private static bool? _declared;

    /// <summary>Adds a fire's warm disc for this frame; spots past <see cref="MaxSpots"/> are dropped.</summary>
    public static void PushFireWarmth(Vector3 at, float reach)
    {
        ulong frame = Engine.GetProcessFrames();
        if (frame != _frame)
        {
            // A new frame starts empty.
            _frame = frame;
            _count = 0;
            System.Array.Clear(Spots);
        }
        if (_count >= MaxSpots) return;
        Spots[_count++] = new Vector4(at.X, at.Y, at.Z, reach);
        _declared ??= RenderingServer.GlobalShaderParameterGetList().Contains(Parameter);
        if (_declared == true)
            RenderingServer.GlobalShaderParameterSet(Parameter, Spots);
    }
}
