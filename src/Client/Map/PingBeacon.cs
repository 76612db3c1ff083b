using System;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.World;
using Godot;

namespace Zalteno.Core.Client.Map;

// One ping rendered in the world as placed things: a vertical beam at full
// height, a ground mark, concentric ripples that spread out from the mark
// across the ground, and a plate naming the sender and how far away they are.
//
// The beam, mark and ripples all take the ping's one fade value: it drives
// the decals' modulate alpha and the beam's shader, so none of them outlives
// the others. Clear() — room change, disconnect — runs with no beacon alive
// and drops the shared beam shader and ring textures.
public sealed partial class PingBeacon : Node3D
{
    const float BeamHeight = 160;
    const float BeamRadius = 0.45f;

    // The ripples grow from the mark's size outward until their ring is
    // about RingSize across.
    const float RingSize = 14;
    const float SplatDepth = 24;
    const float RingAt = 0.85f;
    const int Ripples = 3;

    // One number every reader above 0 shares — every pixel in one frame.
    const int BeamPriority = 10;

    static readonly StringName ParamColour = "colour";
    static readonly StringName ParamFade = "fade";
    static readonly StringName ParamPulse = "pulse";
    static readonly StringName ParamAge = "age";
    static readonly StringName ParamHeight = "height";

    static Shader _beamShader;
    static (ImageTexture Albedo, ImageTexture Emission)? _ringTexture;
    static (ImageTexture Albedo, ImageTexture Emission)? _markTexture;

    readonly Decal[] _ripples = new Decal[Ripples];
    ShaderMaterial _beamMaterial;
    Decal _mark;
    MeshInstance3D _beam;
    Label3D _plate;

    /// <summary>
    /// Metres is never negative, so -1 makes the first Refresh always write the text.
    /// </summary>
    int _metresShown = -1;
    public static void Clear()
    {
        _beamShader = null;
        _ringTexture = null;
        _markTexture = null;
    }

    public required PingField.Ping Ping { get; init; }

    // Set by whoever builds the beacon — the colour the sender asked for,
    // resolved once so the beam, the splat and the plate all agree.
    public required Color Colour { get; init; }

    public override void _Ready()
    {
        // One position per tick and nothing between: a beam strafing along
        // between them would be a long silver line standing in nowhere.
        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;

        float ground = WorldRuntime.Current?.HeightAt(Ping.At.X, Ping.At.Y) ?? 0;
        // The beacon never sits below height zero, even where the ground does. Ping.At's Y is the
        // world Z.
        GlobalPosition = new Vector3(Ping.At.X, Mathf.Max(ground, 0), Ping.At.Y);

        // These are built once, shared by every beacon, and rebuilt after Clear().
        _beamShader ??= GD.Load<Shader>("res://Assets/Shaders/Ui/PingBeam.gdshader");
        _ringTexture ??= BuildRing(RingAt, 0.035f, dashed: false, dot: false);
        _markTexture ??= BuildRing(RingAt, 0.07f, dashed: true, dot: true);

        _beamMaterial = new ShaderMaterial { Shader = _beamShader, RenderPriority = BeamPriority };
        _beamMaterial.SetShaderParameter(ParamColour, Colour);
        _beamMaterial.SetShaderParameter(ParamHeight, BeamHeight);

        // One lit cylinder, open both ends.
        _beam = new MeshInstance3D
        {
            Name = "Beam",
            Mesh = new CylinderMesh
            {
                TopRadius = BeamRadius,
                BottomRadius = BeamRadius,
                Height = BeamHeight,
                RadialSegments = 12,
                Rings = 1,
                CapTop = false,
                CapBottom = false,
            },
            MaterialOverride = _beamMaterial,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Position = new Vector3(0, BeamHeight / 2, 0),
            GIMode = GeometryInstance3D.GIModeEnum.Disabled,
        };
        AddChild(_beam);

        // Same RingAt correction: the decal is 2.64 across so that its dashed ring shows 2.24
        // across, matching where the ripples start.
        _mark = Splat("Mark", _markTexture.Value, RingSize * 0.16f / RingAt);
        for (int i = 0; i < Ripples; i++)
            _ripples[i] = Splat($"Ripple{i}", _ringTexture.Value, RingSize);

        _plate = new Label3D
        {
            Name = "Plate",

            // Billboarded and not depth-tested: over a cliff, behind a drift,
            // in the middle of a reef — the plate stays readable.
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FixedSize = true,
            NoDepthTest = true,
            PixelSize = 0.0016f,
            FontSize = 36,
            OutlineSize = 12,
            Modulate = Colour.Lerp(Colors.White, 0.45f),
            OutlineModulate = new Color(0, 0, 0, 0.85f),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,

            Position = new Vector3(0, 4, 0),
            RenderPriority = BeamPriority,
            OutlineRenderPriority = BeamPriority - 1,
        };
        if (UiKit.FontHud != null) _plate.Font = UiKit.FontHud;
        AddChild(_plate);
        Refresh();
    }

    public override void _Process(double delta) => Refresh();

    void Refresh()
    {
        float fade = Ping.Fade;

        // Once the ping stops beaconing, the ripples die out over 0.6s
        // after the 5s mark.
        float pulse = Ping.Beaconing
            ? 1
            : Mathf.Clamp(1 - ((Ping.Age - 5f) / 0.6f), 0, 1);
        _beamMaterial.SetShaderParameter(ParamFade, fade);
        _beamMaterial.SetShaderParameter(ParamPulse, pulse);
        _beamMaterial.SetShaderParameter(ParamAge, Ping.Age);

        // Flicker steps in 100ms bins off the shared clock, so it changes at most ten times a
        // second.
        float tick = Mathf.Floor(Time.GetTicksMsec() / 100.0f);
        _mark.Modulate = Colour with { A = fade * Flicker(tick, 0) };
        for (int i = 0; i < Ripples; i++)
        {
            // Each ripple is offset by a third of a cycle so the three stay evenly spaced; at 0.75
            // cycles per second each one spans about 1.33s.
            float phase = Mathf.PosMod(Ping.Age * 0.75f + i / (float)Ripples, 1);
            float grow = RingSize * 0.5f * (0.16f + phase * 0.82f);
            // The texture draws its ring at RingAt of the decal's half-width, so dividing by
            // RingAt makes the visible ring's radius equal grow. At phase 0, grow is 1.12 and the
            // ring is 2.24 across, the mark's size; at phase 1 it is 13.72, close to RingSize.
            float across = 2f * grow / RingAt;
            _ripples[i].Size = new Vector3(across, SplatDepth, across);
            // Alpha falls as the ring widens, so each ripple is gone by the time it wraps back to
            // the centre.
            _ripples[i].Modulate = Colour with { A = (1 - phase) * pulse * fade * Flicker(tick, i + 1) };
            _ripples[i].Visible = pulse > 0;
        }

        var camera = GetViewport()?.GetCamera3D();
        if (camera != null)
        {
            float distance = camera.GlobalPosition.DistanceTo(GlobalPosition);
            // Widening with camera distance keeps the beam visible from far off. At 100 units the
            // scale is 3 and the radius about 1.35; it never drops below the mesh's own radius.
            float width = Mathf.Max(1, distance * 0.03f);
            _beam.Scale = new Vector3(width, 1, width);
        }

        // Distance from the local player's own controller; without one the
        // plate reads zero.
        var hearer = PlayerControllerPosition() ?? GlobalPosition;
        // Ground distance only: height difference is ignored.
        int metres = Mathf.RoundToInt(
            new Vector2(hearer.X - GlobalPosition.X, hearer.Z - GlobalPosition.Z).Length());
        // The label text is only rebuilt when the rounded metres change.
        if (metres != _metresShown)
        {
            _metresShown = metres;
            _plate.Text = $"{Ping.Owner}\n{DistanceText.Format(metres)}";
        }
        _plate.Modulate = _plate.Modulate with { A = fade };
        // At full fade this restores the outline alpha set in _Ready.
        _plate.OutlineModulate = _plate.OutlineModulate with { A = 0.85f * fade };
    }

    Decal Splat(string name, (ImageTexture Albedo, ImageTexture Emission) texture, float across)
    {
        var decal = new Decal
        {
            Name = name,

            // No normal texture: the mark is only a colour source laid on
            // the ground.
            Size = new Vector3(across, SplatDepth, across),
            TextureAlbedo = texture.Albedo,
            TextureEmission = texture.Emission,

            // Enough to read as lit rather than held up against a dark world;
            // not enough to wash a floor out.
            EmissionEnergy = 1.2f,
            AlbedoMix = 1,

            Modulate = Colour,
            NormalFade = 0.35f,
            UpperFade = 0.15f,
            LowerFade = 0.15f,
        };
        AddChild(decal);
        return decal;
    }

    // Deterministic per tick, lane and sender: now and then a dip to a
    // quarter brightness.
    float Flicker(float tick, int lane)
    {
        // Ping.Peer in the seed gives each sender its own flicker pattern, and the lane gives each
        // decal its own. Any roll above 0.86 dips.
        float roll = Mathf.PosMod(Mathf.Sin(tick * 12.9898f + lane * 78.233f + Ping.Peer % 97) * 43758.547f, 1);
        return roll > 0.86f ? 0.25f : 1;
    }

    static (ImageTexture, ImageTexture) BuildRing(float at, float width, bool dashed, bool dot)
    {
        const int size = 256;

        ImageTexture Texture(byte[] data)
        {
            var image = Image.CreateFromData(size, size, false, Image.Format.Rgba8, data);
            image.GenerateMipmaps();
            return ImageTexture.CreateFromImage(image);
        }

        var coverage = new byte[size * size * 4];
        var radiance = new byte[size * size * 4];

        for (int z = 0; z < size; z++)
        {
            for (int x = 0; x < size; x++)
            {
                // Pixel centres map to -1..1, so radius 1 is the texture's edge and `at` is a
                // fraction of the half-width.
                float dx = ((x + 0.5f) / size) * 2 - 1;
                float dz = ((z + 0.5f) / size) * 2 - 1;
                float radius = Mathf.Sqrt(dx * dx + dz * dz);

                // The set ring: full at its radius, with the tint bleeding
                // past it.
                float ring = 1 - Mathf.SmoothStep(
                    width * 0.5f, width,
                    Mathf.Abs(radius - at));
                float bleed = 0.35f * (1 - Mathf.SmoothStep(0, width * 3, Mathf.Abs(radius - at)));
                float strength = Mathf.Max(ring, bleed);

                if (dashed)
                {
                    // A broken ring: 24 marks with gaps between them.
                    float around = (float)Mathf.PosMod(Mathf.Atan2(dz, dx) / (2 * Math.PI) * 24, 1);
                    strength *= Mathf.SmoothStep(0.08f, 0.16f, around) *
                                (1 - Mathf.SmoothStep(0.84f, 0.92f, around));
                }

                if (dot) strength = Mathf.Max(strength, 0.8f * (1 - Mathf.SmoothStep(0.12f, 0.22f, radius)));

                // Nothing reaches the texture's edge, so the smallest mips
                // don't smear the mark beyond its reach.
                strength *= 1 - Mathf.SmoothStep(0.97f, 1.0f, radius);

                int index = (z * size + x) * 4;
                byte value = (byte)(Mathf.Clamp(strength, 0, 1) * 255);
                // Coverage is white with the shape in alpha, so the decal's Modulate supplies
                // colour and fade. Radiance carries the shape in grey at full alpha for emission.
                coverage[index + 0] = 255;
                coverage[index + 1] = 255;
                coverage[index + 2] = 255;
                coverage[index + 3] = value;
                radiance[index + 0] = value;
                radiance[index + 1] = value;
                radiance[index + 2] = value;
                radiance[index + 3] = 255;
            }
        }
        return (Texture(coverage), Texture(radiance));
    }

    // The local player's own controller only.
    static Vector3? PlayerControllerPosition()
    {
        var controller = PlayerController.Local;
        // The controller may already be freed while the reference remains.
        return controller is { } && GodotObject.IsInstanceValid(controller)
            ? controller.GlobalPosition
            : (Vector3?)null;
    }
}
