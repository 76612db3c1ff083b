/*
 * Moves a main-menu camera between five stored viewpoints and layers a slow drift on top.
 * ConfigureViews stores a position, look target and field of view for each view, then snaps to the
 * main-menu view through SetView. TransitionTo picks one stored triple and tweens the drift
 * anchor, look target and fov toward it together. Every frame, _Process rebuilds Position from the
 * anchor plus the drift offset and re-aims at LookTarget, so moves go through _basePosition rather
 * than Position.
 */
using Godot;
using System;

namespace Zalteno.Core.Client;

/// <summary>
/// Cinematography for the main menu. A long-eased camera tween between named view
/// targets, plus a small idle sine drift for breath.
/// </summary>
public partial class MenuCameraController : Camera3D
{
    [Export] public Vector3 LookTarget { get; set; } = new(-50f, 160f, 350f);

    /// <summary>
    /// Scales how fast the drift phase grows; at 0.08 the horizontal sine repeats about every 78.5
    /// seconds (2π / 0.08), and the vertical cosine, at 0.7 of that rate, about every 112 seconds.
    /// </summary>
    [Export] public float DriftSpeed { get; set; } = 0.08f;
    [Export] public float DriftAmplitudeX { get; set; } = 1.4f;
    [Export] public float DriftAmplitudeY { get; set; } = 0.45f;

    public Vector3 MainMenuPos { get; set; }
    public Vector3 MainMenuTarget { get; set; }
    public float MainMenuFov { get; set; } = 48f;
    public Vector3 SurvivorsPos { get; set; }
    public Vector3 SurvivorsTarget { get; set; }
    public float SurvivorsFov { get; set; } = 38f;
    public Vector3 WorldsPos { get; set; }
    public Vector3 WorldsTarget { get; set; }
    public float WorldsFov { get; set; } = 52f;
    public Vector3 SettingsPos { get; set; }
    public Vector3 SettingsTarget { get; set; }
    public float SettingsFov { get; set; } = 56f;
    public Vector3 JoinPos { get; set; }
    public Vector3 JoinTarget { get; set; }
    public float JoinFov { get; set; } = 46f;

    public MenuCameraView CurrentView { get; private set; }

    /// <summary>
    /// Undrifted anchor; Position is always this plus the current drift offset.
    /// </summary>
    private Vector3 _basePosition;
    private double _time;
    private Tween _transitionTween;

    public override void _Ready()
    {
        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;
        // Takes the scene-placed position as the anchor so drift centres on it before any view is
        // configured.
        _basePosition = Position;
    }

    public void ConfigureViews(
        (Vector3 position, Vector3 target, float fov) mainMenu,
        (Vector3 position, Vector3 target, float fov) survivors,
        (Vector3 position, Vector3 target, float fov) worlds,
        (Vector3 position, Vector3 target, float fov) settings,
        (Vector3 position, Vector3 target, float fov) join)
    {
        MainMenuPos = mainMenu.position; MainMenuTarget = mainMenu.target; MainMenuFov = mainMenu.fov;
        SurvivorsPos = survivors.position; SurvivorsTarget = survivors.target; SurvivorsFov = survivors.fov;
        WorldsPos = worlds.position; WorldsTarget = worlds.target; WorldsFov = worlds.fov;
        SettingsPos = settings.position; SettingsTarget = settings.target; SettingsFov = settings.fov;
        JoinPos = join.position; JoinTarget = join.target; JoinFov = join.fov;
        SetView(MainMenuPos, MainMenuTarget, MainMenuFov);
    }

    public void SetView(Vector3 cameraPosition, Vector3 lookTarget, float fov = 48f)
    {
        Position = cameraPosition;
        // Moving the anchor too keeps the next _Process frame from pulling the camera back toward
        // the old spot.
        _basePosition = cameraPosition;
        LookTarget = lookTarget;
        Fov = fov;
        LookAt(LookTarget, Vector3.Up);
    }

    public void TransitionTo(MenuCameraView view, float duration = 1f)
    {
        CurrentView = view;
        // Any value not listed, including MainMenu, falls back to the main-menu triple.
        var (position, target, fov) = view switch
        {
            MenuCameraView.Survivors => (SurvivorsPos, SurvivorsTarget, SurvivorsFov),
            MenuCameraView.Worlds => (WorldsPos, WorldsTarget, WorldsFov),
            MenuCameraView.Settings => (SettingsPos, SettingsTarget, SettingsFov),
            MenuCameraView.Join => (JoinPos, JoinTarget, JoinFov),
            _ => (MainMenuPos, MainMenuTarget, MainMenuFov)
        };

        // Stops an earlier transition so two tweens never write the same properties; the new one
        // starts from wherever the camera currently is.
        _transitionTween?.Kill();
        _transitionTween = CreateTween();
        // Parallel mode runs all three tweens over the same duration instead of one after another.
        _transitionTween.SetParallel(true);
        _transitionTween.TweenProperty(this, "_basePosition", position, duration).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
        _transitionTween.TweenProperty(this, "LookTarget", target, duration).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
        _transitionTween.TweenProperty(this, "fov", fov, duration).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
    }

    public override void _Process(double delta)
    {
        _time += delta * DriftSpeed;

        float x = (float)Math.Sin(_time) * DriftAmplitudeX;
        float y = (float)Math.Cos(_time * 0.7f) * DriftAmplitudeY;

        // Build drift along screen-space up and screen-space right relative to the camera heading
        // so it never spins the camera around its own forward axis.
        var heading = (LookTarget - _basePosition).Normalized();
        // Heading is zero when the target equals the anchor; the fallback keeps the cross product
        // from being degenerate.
        if (heading.IsZeroApprox()) heading = Vector3.Forward;
        var screenRight = heading.Cross(Vector3.Up).Normalized();
        // At _time = π/2 the camera sits 1.4 units along screenRight, and vertical drift always
        // uses world up.
        Position = _basePosition + screenRight * x + Vector3.Up * y;
        LookAt(LookTarget, Vector3.Up);
    }
}
