using System;
using Godot;

namespace Zalteno.Core.World.Foliage;

public sealed partial class CanopyField
{
    /// <summary>Smoothing time constant for the viewer's cover, in seconds.</summary>
    private const float Tau = 1.5f;

    /// <summary>
    /// Resolves the camera's own cover from the held map and eases
    /// ViewerCover and WoodCover towards it.
    /// </summary>
    private void UpdateViewerCover(float delta)
    {
        float cover = 0, wood = 0;

        Camera3D? camera = GetViewport()?.GetCamera3D();
        if (_live is not null && camera is not null && GodotObject.IsInstanceValid(camera))
        {
            Vector3 position = camera.GlobalPosition;
            // The map's Y axis holds world Z.
            int ix = (int)MathF.Floor((float)((position.X - _liveOrigin.X) / Texel));
            int iz = (int)MathF.Floor((float)((position.Z - _liveOrigin.Y) / Texel));
            // When the camera is outside the map, cover and wood stay 0, and both values ease
            // towards open.
            if (ix >= 0 && ix < Size && iz >= 0 && iz < Size)
            {
                int i = (iz * Size + ix) * 4;
                // The weights sum to 1.45, so the clamp is needed.
                cover = Math.Clamp(0.7f * _live[i] / 255f + CrownOpacity * _live[i + 1] / 255f, 0, 1);

                // Near cover averaged over a 9x9 grid of taps 6 texels apart.
                float sum = 0;
                int n = 0;
                for (int dz = -4; dz <= 4; dz++)
                    for (int dx = -4; dx <= 4; dx++)
                    {
                        // Taps reach 24 texels each way, a 49-texel span. Taps past the edge are
                        // left out of n.
                        int xx = ix + dx * 6, zz = iz + dz * 6;
                        if (xx < 0 || xx >= Size || zz < 0 || zz >= Size) continue;
                        sum += _live[(zz * Size + xx) * 4] / 255f;
                        n++;
                    }

                wood = n > 0 ? sum / n : 0;
            }
        }

        // The easing is frame-rate independent: after 1.5s the value has moved about 63% of the
        // way to its target.
        WoodCover = Mathf.Lerp(WoodCover, wood, 1f - MathF.Exp(-delta / Tau));
        ViewerCover = Mathf.Lerp(ViewerCover, cover, 1f - MathF.Exp(-delta / Tau));
    }
}
