using System;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.Actor.Equipment;

/// <summary>
/// GPU pipelines and shader programs cost real time the first time something
/// uses them, so a first shot, impact or fire would hitch in the middle of play.
///
/// This fires one of every effect up front, behind the loading screen, in front
/// of the current camera, and draws one throwaway mesh per spatial shader. Each
/// stage runs on its own frame and everything it spawns frees itself.
/// </summary>
public sealed partial class GunFxWarmup : Node
{
    public const string NodeName = "GunFxWarmup";

    /// <summary>
    /// Static, so the warmup runs at most once per process; any node added after that frees itself
    /// on its first frame.
    /// </summary>
    static bool _done;

    // Frames to wait once a camera is up before anything is fired.
    const int SettleFrames = 3;

    /// <summary>
    /// False once warmed, when headless, or when the "--nofxwarm" user argument is given.
    /// </summary>
    public static bool Wanted()
        => !_done && !LaunchOptions.Headless
           && Array.IndexOf(OS.GetCmdlineUserArgs(), "--nofxwarm") < 0;

    int _frames;
    int _stage;

    public override void _Process(double delta)
    {
        if (_done) { QueueFree(); return; }

        // No world yet: wait. Player already released: the session is ending,
        // so give up.
        var world = WorldRuntime.Current;
        if (world == null || world.IsPlayerReleased)
        {
            if (WorldRuntime.Current is { IsPlayerReleased: true }) QueueFree();
            return;
        }

        // Wait for a live camera and a few settled frames, then run one stage
        // per frame.
        var cam = GetViewport()?.GetCamera3D();
        // The count only advances while a live camera exists. With SettleFrames at 3, frames 1 and
        // 2 return and stage 0 runs on frame 3. After that, every frame runs the next stage.
        if (cam == null || !cam.IsInsideTree() || ++_frames < SettleFrames) return;

        // Three stages on three consecutive frames: shot FX, world FX, then shaders, after which
        // the node is done.
        switch (_stage++)
        {
            case 0: FireShotFx(world, cam); break;
            case 1: FireWorldFx(world, cam); break;
            default:
                WarmSpatialShaders(world, cam);
                _done = true;
                GD.Print($"[fx] shot, world FX and {SpatialShaders.Length} spatial shaders warmed behind the loading screen");
                QueueFree();
                break;
        }
    }

    /// <summary>Spatial shaders compiled up front, one throwaway mesh each.</summary>
    internal static readonly string[] SpatialShaders =
    {
        "res://Assets/Shaders/Building/BuildingSurface.gdshader",
        "res://Assets/Shaders/Building/BuildingGlass.gdshader",
        "res://Assets/Shaders/Building/SnowShell.gdshader",
        "res://Assets/Shaders/Terrain/Boulder.gdshader",
        "res://Assets/Shaders/Terrain/OreRock.gdshader",
        "res://Assets/Shaders/Fx/CoalBed.gdshader",
        "res://Assets/Shaders/Fx/Dust.gdshader",
        "res://Assets/Shaders/Fx/Fireball.gdshader",
        "res://Assets/Shaders/Fx/Flame.gdshader",
        "res://Assets/Shaders/Fx/IrrblossCloak.gdshader",
        "res://Assets/Shaders/Fx/Shockwave.gdshader",
        "res://Assets/Shaders/Fx/SkidMark.gdshader",
        "res://Assets/Shaders/Fx/Spark.gdshader",
        "res://Assets/Shaders/Fx/StoveFire.gdshader",
        "res://Assets/Shaders/Fx/WetSheen.gdshader",
        "res://Assets/Shaders/Ui/InteractGlow.gdshader",
        "res://Assets/Shaders/Ui/InteractGlowShell.gdshader",
        "res://Assets/Shaders/Ui/PingBeam.gdshader",
        "res://Assets/Shaders/Ui/SeatHighlight.gdshader",
        "res://Assets/Shaders/Weather/PrecipAdd.gdshader",
        "res://Assets/Shaders/Weather/PrecipSoft.gdshader",
        "res://Assets/Shaders/Weather/AirMotesDraw.gdshader",
        "res://Assets/Shaders/Weather/BirdsDraw.gdshader",
        "res://Assets/Shaders/Weather/WindLines.gdshader",
        "res://Assets/Shaders/Weather/WindTrail.gdshader",
        "res://Assets/Shaders/Weather/CreepingFog.gdshader",
    };

    static void FireShotFx(Node3D world, Camera3D camera)
    {
        // A Godot camera looks down -Z, so this point is 1.5 units ahead of it, and dir points
        // back toward the camera.
        var origin = camera.GlobalPosition - camera.GlobalBasis.Z * 1.5f;
        var dir = camera.GlobalBasis.Z;

        var muzzle = new Node3D { Name = "WarmupMuzzle" };
        world.AddChild(muzzle);
        muzzle.GlobalPosition = origin;
        // Flash and smoke both, so the first real shot finds every node it
        // spawns already warm.
        GunFx.MuzzleFlash(muzzle, 1f);
        GunFx.MuzzleSmoke(origin, -dir, false);
        FreeLater(world, muzzle, 0.4);

        // Every impact kind except None.
        foreach (GunFx.Impact kind in Enum.GetValues<GunFx.Impact>())
            if (kind != GunFx.Impact.None) GunFx.ImpactBurst(world, origin, dir, kind);
    }

    /// <summary>Everything else the world spawns FX from: sparks, dust, an
    /// explosion, debris, water splashes and a burning campfire.</summary>
    static void FireWorldFx(Node3D world, Camera3D camera)
    {
        var origin = camera.GlobalPosition - camera.GlobalBasis.Z * 2.5f;
        var dir = camera.GlobalBasis.Z;

        ImpactFX.Sparks(origin, dir, 14, 6f);
        ImpactFX.Dust(origin, dir, new Color(0.6f, 0.55f, 0.45f), 0.3f, 6, 1.2f, 1.5f, -0.6f, 0.55f);
        ImpactFX.Fireball(origin, 0.4f, 0.9f, 18, 1.4f);
        ImpactFX.HotCore(origin, 0.4f, 0.24f);
        ImpactFX.Flash(origin, Colors.Orange, 1f, 2f, 0.1f);
        ImpactFX.Shockwave(origin, 0.8f, 0.6f, 1f);

        // One of each debris material.
        foreach (DebrisFX.Material m in Enum.GetValues<DebrisFX.Material>())
            DebrisFX.Spawn(m, origin, dir);

        WaterSplashFX.Spawn(origin, WaterSplashFX.SplashScale.Bullet, default, world);
        WaterSplashFX.SpawnBoatSpray(origin, dir, 8f, world);

        // Shadows and audio are off, so the warmup puts no sound into the loading screen.
        var flame = new CampfireFire { Name = "WarmupCampfire", EnableShadows = false, EnableAudio = false };
        world.AddChild(flame);
        flame.GlobalPosition = origin;
        FreeLater(world, flame, 0.3);
    }

    /// <summary>One tiny throwaway mesh per spatial shader, in a row in front
    /// of the camera.</summary>
    static void WarmSpatialShaders(Node3D world, Camera3D camera)
    {
        var holder = new Node3D { Name = "WarmupShaders" };
        world.AddChild(holder);
        // Two units ahead of the camera, the same -Z forward as the other stages.
        holder.GlobalPosition = camera.GlobalPosition - camera.GlobalBasis.Z * 2.0f;

        // A single quad resource is shared by every instance; only the material differs.
        var quad = new QuadMesh { Size = new Vector2(0.05f, 0.05f) };
        int n = SpatialShaders.Length;
        for (int i = 0; i < n; i++)
        {
            // A missing or unloadable path is skipped rather than stopping the loop, so the rest
            // still warm.
            if (!ResourceLoader.Exists(SpatialShaders[i])) continue;
            var shader = ResourceLoader.Load<Shader>(SpatialShaders[i]);
            if (shader == null) continue;
            // Centred row at a 0.06 spacing. With 26 shaders, x runs from -0.78 to 0.72, and each
            // 0.05 quad leaves a 0.01 gap.
            holder.AddChild(new MeshInstance3D
            {
                Name = $"WarmShader{i}",
                Mesh = quad,
                MaterialOverride = new ShaderMaterial { Shader = shader },
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Position = new Vector3((i - n * 0.5f) * 0.06f, 0, 0),
            });
        }
        // Leave the meshes up long enough to be drawn before the holder goes.
        FreeLater(world, holder, 0.3);
    }

    static void FreeLater(Node3D world, Node node, double seconds)
        => world.GetTree().CreateTimer(seconds).Timeout += () =>
        {
            // The node may already be gone, for example freed along with the world, before the
            // timer fires.
            if (GodotObject.IsInstanceValid(node)) node.QueueFree();
        };
}
