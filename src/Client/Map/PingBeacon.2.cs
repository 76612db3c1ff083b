using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World;

namespace Zalteno.Core.Client.Map;

/// <summary>
/// The signpost a real beacon is: a cold broadcast of light pushed up through the overcast, a still
/// ring laid across the ground and a human stack of "callsign / metres" floating over it. Colour
/// carries the blocking — the warm party palette and allocated no-go red come from
/// <see cref="Zalteno.Core.Client.Supplies.PingPalette"/>, so the map, the supply drops, the ground
/// decals and this beam all speak one language. You needn't look at a beacon to know whose it was or
/// how far it had walked, so it writes both into its own label rather than a tooltip.
/// </summary>
public sealed partial class PingBeacon : Node3D
{
    private const float BeamHeight = 160f, BeamRadius = 0.45f;
    private const float RingSize = 14f;
    private const float SplatDepth = 24f;
    private const float RingAt = 0.85f;
    private const int Ripples = 3;
    private const int BeamPriority = 10;

    private static readonly StringName ParamColour = "colour", ParamFade = "fade", ParamPulse = "pulse",
        ParamAge = "age", ParamHeight = "height";
    private static Shader _beamShader;
    private static (ImageTexture Albedo, ImageTexture Emission)? _ringTexture, _markTexture;

    private ShaderMaterial _beamMaterial;
    private readonly Decal[] _ripples = new Decal[Ripples];
    private Decal _mark;
    private MeshInstance3D _beam;
    private Label3D _plate;
    private int _metresShown = -1;

    /// <summary>The ping this node draws; <see cref="PingField"/> frees the node when its Age runs out.</summary>
    public required PingField.Ping Ping { get; init; }

    /// <summary>Resolved once by <see cref="PingPalette"/> so the beam, the map icon and the reticle agree.</summary>
    public required Color Colour { get; init; }

    /// <inheritdoc/>
    public override void _Ready()
    {
        // Beacons are spawned from the input thread, never inside _PhysicsProcess, so nothing steps
        // them — and a beacon is static scenery at a specific world position, which is the one thing
        // physics interpolation must not smear. In 4.7 Decal bakes its GlobalTransform from the live
        // interpolated transform at creation and never re-derives it.
        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;
        // Sits on the terrain height, floored at 0. With no current world it falls back to 0.
        GlobalPosition = new Vector3(Ping.At.X, Mathf.Max(World.WorldRuntime.Current?.HeightAt(Ping.At.X, Ping.At.Y) ?? 0f, 0f),
            Ping.At.Y);

        // These statics are shared by every beacon and are loaded or built only by the first one.
        _beamShader ??= GD.Load<Shader>("res://Assets/Shaders/Ui/PingBeam.gdshader");
        // Both rings are the same for every beacon, so they're built once and reused.
        _ringTexture ??= BuildRing(RingAt, 0.035f, dashed: false, dot: false);
        _markTexture ??= BuildRing(RingAt, 0.07f, dashed: true, dot: true);

        _beamMaterial = new ShaderMaterial { Shader = _beamShader };
        _beamMaterial.RenderPriority = BeamPriority;
        _beamMaterial.SetShaderParameter(ParamColour, Colour);
        _beamMaterial.SetShaderParameter(ParamHeight, BeamHeight);

        _beam = new MeshInstance3D
        {
            Name = "Beam",
            Mesh = new CylinderMesh { TopRadius = BeamRadius, BottomRadius = BeamRadius, Height = BeamHeight,
                RadialSegments = 12, Rings = 1, CapTop = false, CapBottom = false },
            MaterialOverride = _beamMaterial,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Position = new Vector3(0f, BeamHeight * 0.5f, 0f),
            // Transparent and vertex-displaced, so it takes no part in global illumination.
            GIMode = GeometryInstance3D.GIModeEnum.Disabled,
        };
        AddChild(_beam);

        // The mark's size is the ripple formula at p = 0: radius 7 × 0.16 = 1.12, so across = 2 ×
        // 1.12 / 0.85 ≈ 2.64. Ripples are therefore born exactly on the mark's ring.
        _mark = Splat("Mark", _markTexture.Value, 2f * 7f * 0.16f / RingAt);
        for (int i = 0; i < Ripples; i++) _ripples[i] = Splat($"Ripple{i}", _ringTexture.Value, RingSize);

        _plate = new Label3D
        {
            Name = "Plate",
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FixedSize = true, NoDepthTest = true, PixelSize = 0.0016f,
            FontSize = 36, OutlineSize = 12,
            // The body takes the colour and the outline stays black — a full-saturation wash against
            // black is what kept neon ponds' text readable, and pastel-on-pastel is not.
            Modulate = Colour.Lerp(Colors.White, BeamRadius), OutlineModulate = new Color(0f, 0f, 0f, 0.85f),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
            Position = new Vector3(0f, 4f, 0f),
            RenderPriority = BeamPriority, OutlineRenderPriority = BeamPriority - 1,
        };
        if (Client.Widgets.UiKit.FontHud is { } font) _plate.Font = font;
        AddChild(_plate);

        Refresh();
    }

    /// <inheritdoc/>
    public override void _Process(double delta)
    {
        Refresh();
    }

    /// <summary>The beam, the ground ring and the callsign all share this timing, so they can't drift apart.</summary>
    private void Refresh()
    {
        // The whole beacon dims in step with the map icon and the HUD field over the last second of
        // its life — a unit going stale fades rather than vanishing, so you see it not refreshing.
        float fade = Ping.Fade;
        // It beacons for its first five seconds, then holds dark but still capturing, with the
        // callsign dimmer. The light *leaving* is state you see: "they've stopped electing to show".
        float pulse = Ping.Beaconing ? 1f : Mathf.Clamp(1f - (Ping.Age - 5f) / 0.6f, 0f, 1f);
        _beamMaterial.SetShaderParameter(ParamFade, fade);
        _beamMaterial.SetShaderParameter(ParamPulse, pulse);
        _beamMaterial.SetShaderParameter(ParamAge, Ping.Age);

        // A transmitter you can only hear is having a bad radio night: the fixtures go out together,
        // with just the standing flicker of a beacon that's still holding its tower.
        float tick = Mathf.Floor(Time.GetTicksMsec() / 100f);

        _mark.Modulate = new Color(Colour, fade * Flicker(tick, 0));
        for (int i = 0; i < Ripples; i++)
        {
            // Each ripple is born at the core and walks outwards over its cycle. `2 * radius / RingAt`
            // is the size at which the ring's anti-aliased centre lands exactly on that radius.
            float p = Mathf.PosMod(Ping.Age * 0.75f + i / (float)Ripples, 1f);
            // The radius runs from 1.12 at p = 0 to 6.86 at p = 1. At p = 1 the decal is about
            // 16.1 across.
            float radius = 7f * (0.16f + p * 0.82f);
            float across = 2f * radius / RingAt;
            _ripples[i].Size = new Vector3(across, SplatDepth, across);
            _ripples[i].Modulate = new Color(Colour, (1f - p) * pulse * fade * Flicker(tick, i + 1));
            // Hides the ripples entirely once the pulse reaches zero, rather than leaving fully
            // transparent decals in the scene.
            _ripples[i].Visible = pulse > 0f;
        }

        // The beam is a fixed width on screen rather than in the world, so it never fattens into a
        // wall up close nor disappears at a glance; it still gives the player a bearing.
        if (GetViewport()?.GetCamera3D() is { } camera)
        {
            float dist = camera.GlobalPosition.DistanceTo(GlobalPosition);
            // Below about 33 m the beam keeps its world radius. Beyond that it widens linearly, so
            // at 100 m it is three times wider.
            float thicken = Mathf.Max(1f, dist * 0.03f);
            _beam.Scale = new Vector3(thicken, 1f, thicken);
        }

        var here = PlayerControllerPosition() ?? GlobalPosition;
        // This is horizontal distance only, so height differences between player and beacon don't
        // count. Without a player it reads 0 m.
        int metres = Mathf.RoundToInt(new Vector2(here.X - GlobalPosition.X, here.Z - GlobalPosition.Z).Length());
        // The label is only rewritten when the whole-metre value changes, not every frame. The
        // initial -1 forces the first write.
        if (metres != _metresShown)
        {
            _metresShown = metres;
            // At 1000 m and above the label switches to kilometres with one decimal, so 1234 shows
            // as "1.2 km".
            _plate.Text = Ping.Owner + "\n" + (metres >= 1000 ? $"{metres / 1000f:0.0} km" : $"{metres} m");
        }
        // The RGB is kept and only alpha is replaced from fade each frame. Repeated calls
        // therefore don't compound.
        _plate.Modulate = new Color(_plate.Modulate, fade);
        _plate.OutlineModulate = new Color(_plate.OutlineModulate, 0.85f * fade);
    }

    /// <summary>One of the beacon's decals, at the scene landscape's own basis so it conforms to the sweep.</summary>
    private Decal Splat(string name, (ImageTexture Albedo, ImageTexture Emission) texture, float across)
    {
        var decal = new Decal
        {
            Name = name,
            Size = new Vector3(across, SplatDepth, across),
            TextureAlbedo = texture.Albedo,
            TextureEmission = texture.Emission,
            EmissionEnergy = 1.2f,
            AlbedoMix = 1f,
            Modulate = Colour,
            NormalFade = 0.35f,
            UpperFade = 0.15f, LowerFade = 0.15f,
        };
        AddChild(decal);
        return decal;
    }

    /// <summary>
    /// A per-fixture strobe — brightness multiplied by 0.25 rather than a hard cut, because the real
    /// thing is a lamp and a DMX fixture, neither of which goes black. Skewed towards *not* dropping
    /// so the icon's and the float button's two independent timings still land together most ticks.
    /// </summary>
    private float Flicker(float tick, int lane)
    {
        // Hashes the 100 ms tick, the lane and the owner's peer into 0..1. Peer % 97 gives each
        // owner its own pattern. Lane 0 is the mark and lanes 1..Ripples are the ripples, so
        // fixtures dim independently.
        float roll = Mathf.PosMod(Mathf.Sin(tick * 12.9898f + lane * 78.233f + (Ping.Peer % 97)) * 43758.5453f, 1f);
        // Only rolls above 0.86 dim, so roughly one tick in seven drops to a quarter brightness.
        return roll > 0.86f ? 0.25f : 1f;
    }

    /// <summary>
    /// The ground target, ring and core dot in one texture. Both channels are anti-aliased across
    /// the ring's own width, which is what keeps the ripples sliding rather than stepping while they
    /// grow. Albedo carries the RGB and the alpha, emission carries the luminance: decals show
    /// emission around the backlight, never around a texture's own alpha, and together they stop
    /// the legs comping dark over busy ground.
    /// </summary>
    private static (ImageTexture Albedo, ImageTexture Emission) BuildRing(float at, float width,
        bool dashed, bool dot)
    {
        const int Res = 256;
        static ImageTexture Texture(byte[] data)
        {
            var image = Image.CreateFromData(Res, Res, false, Image.Format.Rgba8, data);
            // Mipmaps keep the thin ring from shimmering when the decal is seen small or far away.
            image.GenerateMipmaps();
            return ImageTexture.CreateFromImage(image);
        }
        var albedo = new byte[Res * Res * 4];
        var emission = new byte[Res * Res * 4];
        for (int y = 0; y < Res; y++)
        {
            for (int x = 0; x < Res; x++)
            {
                // Maps pixel centres into -1..1, so r = 1 is the texture's inscribed edge.
                float u = (x + 0.5f) / Res * 2f - 1f, v = (y + 0.5f) / Res * 2f - 1f;
                float r = Mathf.Sqrt(u * u + v * v);
                // Fully opaque within half a width of the ring radius, fading to zero at one full
                // width.
                float circle = 1f - Mathf.SmoothStep(width * 0.5f, width, Mathf.Abs(r - at));
                // A faint halo around the ring, so the target reads against busy ground.
                float legs = 0.35f * (1f - Mathf.SmoothStep(0f, width * 3f, Mathf.Abs(r - at)));
                float a = Mathf.Max(circle, legs);
                if (dashed)
                {
                    // Splits the circle into 24 segments. Only the middle of each segment stays
                    // lit, leaving dashes with gaps.
                    float ang = Mathf.PosMod(Mathf.Atan2(v, u) / Mathf.Tau * 24f, 1f);
                    a *= Mathf.SmoothStep(0.08f, 0.16f, ang) * (1f - Mathf.SmoothStep(0.84f, 0.92f, ang));
                }
                if (dot) a = Mathf.Max(a, 0.8f * (1f - Mathf.SmoothStep(0.12f, 0.22f, r)));
                // Forces alpha to zero at the edge, so nothing is cut off at the decal's square
                // border.
                a *= 1f - Mathf.SmoothStep(0.97f, 1f, r);

                int i = (y * Res + x) * 4;
                byte glow = (byte)(Mathf.Clamp(a, 0f, 1f) * 255f);
                // Albedo is pure white, so the decal's Modulate alone supplies the colour.
                albedo[i] = albedo[i + 1] = albedo[i + 2] = 255;
                albedo[i + 3] = glow;
                emission[i] = emission[i + 1] = emission[i + 2] = glow;
                // Emission carries the same mask as greyscale at full alpha.
                emission[i + 3] = 255;
            }
        }
        return (Texture(albedo), Texture(emission));
    }

    /// <summary>The local player's body, or null before one exists — a beacon around shouldn't need one.</summary>
    private static Vector3? PlayerControllerPosition()
    {
        var local = PlayerController.Local;
        // IsInstanceValid guards against a freed controller that is still referenced.
        return local != null && GodotObject.IsInstanceValid(local) ? local.GlobalPosition : null;
    }
}
