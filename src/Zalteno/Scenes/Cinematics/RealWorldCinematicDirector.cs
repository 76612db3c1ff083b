/*
 * Plays a scripted camera sequence over a generated world and then quits the engine. _Ready builds
 * an opaque black overlay, a camera, the world and its follow anchor, sets the time of day, lets
 * the subclass fill Shots, and snaps the camera to the first shot. A deferred step spawns subclass
 * actors, fades the overlay in and sets _initialized. _Process then waits PreWarmDuration, plays
 * each shot in list order with smoothstep interpolation and an overlay transition between shots,
 * and quits after the last one.
 */
using System.Collections.Generic;
using Godot;
using Zalteno.Core;
using Zalteno.Core.World;
using Zalteno.Core.World.Sky;

namespace Zalteno.Scenes.Cinematics
{
    /// <summary>
    /// Base class for automated cinematic trailers.
    /// Handles world loading, environment configuration, camera shot tweening,
    /// screen transitions, and controlled engine shutdown upon completion.
    /// </summary>
    public partial class RealWorldCinematicDirector : Node3D
    {
        [Export] public string WorldPresetId { get; set; } = "small_archipelago";
        [Export] public int WorldSeed { get; set; } = 1337;
        /// <summary>
        /// Multiplied by 3600 in _Ready before being sent to the TimeManager, so 12.0 becomes
        /// 43200.
        /// </summary>
        [Export] public float TimeOfDay { get; set; } = 12.0f; // Hours; 12.0 is noon
        [Export] public float AuroraIntensity { get; set; } = 0.0f;
        /// <summary>
        /// Becomes the position of the CinematicAnchor node that the world follows.
        /// </summary>
        [Export] public Vector3 AnchorPosition { get; set; } = Vector3.Zero;

        /// <summary>
        /// Seconds counted from the end of DeferredSetup before the first shot starts; the 0.8 s
        /// fade-in from black runs inside this wait.
        /// </summary>
        [Export] public float PreWarmDuration { get; set; } = 1.6f;
        [Export] public float TotalDuration { get; set; } = 12.0f;

        // Core world and render references
        protected WorldRuntime World;
        protected Camera3D Camera;
        protected ColorRect Overlay;
        protected CanvasLayer Canvas;

        /// <summary>
        /// Filled by SetupShots and played in list order; while the list is empty, _Process returns
        /// at once and the shot timeline never starts.
        /// </summary>
        protected List<CinematicShot> Shots = new();
        private int _currentShotIdx = 0;
        private float _shotElapsed = 0f;
        /// <summary>
        /// Reset to zero when pre-warm ends, so the time printed on quit covers only the shot
        /// timeline.
        /// </summary>
        private float _totalElapsed = 0f;
        private bool _preWarmed = false;
        private bool _initialized = false;
        private bool _quitting = false;

        public override void _Ready()
        {
            // 1. Build the overlay for smooth fade in/out transitions
            Canvas = new CanvasLayer { Layer = 100 };
            AddChild(Canvas);

            // Starts fully opaque and anchored to the full screen, hiding the first frames until
            // DeferredSetup fades its alpha to zero; Ignore stops it from taking mouse input.
            Overlay = new ColorRect
            {
                Color = new Color(0, 0, 0, 1),
                AnchorRight = 1.0f,
                AnchorBottom = 1.0f,
                MouseFilter = Control.MouseFilterEnum.Ignore
            };
            Canvas.AddChild(Overlay);

            // 2. Setup the cinematic camera
            Camera = new Camera3D
            {
                Current = true,
                Fov = 50.0f,
                Near = 0.1f,
                Far = 3000.0f
            };
            AddChild(Camera);

            // 3. Load world scene
            var worldScene = GD.Load<PackedScene>("res://Scenes/World/Archipelago.tscn");
            World = worldScene.Instantiate<WorldRuntime>();
            // Initialised before AddChild, so seed and preset are set before the world enters the
            // tree.
            World.Initialise(WorldSeed, WorldPresetId);
            AddChild(World);

            // 4. Seed the world's following anchor to our cinematic anchor node
            var anchor = new Node3D { Name = "CinematicAnchor", Position = AnchorPosition };
            AddChild(anchor);
            World.FollowWith(anchor);

            // Set time of day
            if (TimeManager.Instance != null)
            {
                TimeManager.Instance.RequestSetTime(TimeOfDay * 3600.0);
            }

            // Configure shots
            SetupShots();

            // Snap camera to first shot immediately to prevent frame 0 glitches
            if (Shots.Count > 0)
            {
                // Uses the first shot's start pose, which matches what _Process computes at eased
                // 0.
                Camera.GlobalPosition = Shots[0].PosStart;
                Camera.LookAt(Shots[0].TargetStart, Vector3.Up);
                Camera.Fov = Shots[0].FovStart;
            }

            // Deferred, so spawning and the fade-in run after _Ready has finished.
            CallDeferred(MethodName.DeferredSetup);
        }

        private void DeferredSetup()
        {
            // Spawn sub-classed assets after initial world build
            if (World != null)
            {
                SpawnActorsAndProps(World);
            }

            // Smooth fade-in out of black
            CreateTween()
                .TweenProperty(Overlay, "color:a", 0.0f, 0.8f)
                .SetTrans(Tween.TransitionType.Cubic)
                .SetEase(Tween.EaseType.Out);

            // Until this is set, _Process does nothing, so pre-warm timing only begins after
            // actors are spawned.
            _initialized = true;
        }

        /// <summary>
        /// Configure trajectories/shots in subclasses.
        /// </summary>
        protected virtual void SetupShots()
        {
        }

        /// <summary>
        /// Spawn combatants, companions and props in subclasses.
        /// </summary>
        protected virtual void SpawnActorsAndProps(WorldRuntime world)
        {
        }

        public override void _Process(double delta)
        {
            if (!_initialized || Camera == null || Shots.Count == 0) return;

            float dt = (float)delta;
            _totalElapsed += dt;

            // Pre-shot setup duration before camera begins
            if (!_preWarmed)
            {
                // At the end of pre-warm the timers restart, so shot 0 begins from zero elapsed
                // time and its transition plays.
                if (_totalElapsed >= PreWarmDuration)
                {
                    _preWarmed = true;
                    _totalElapsed = 0f; // Restart cinematic timeline
                    _shotElapsed = 0f;
                    _currentShotIdx = 0;

                    // Transition into first shot
                    TriggerTransition(Shots[0].TransitionType, 0.5f);
                }
                return;
            }

            // All shots are complete
            if (_currentShotIdx >= Shots.Count)
            {
                QuitScene();
                return;
            }

            CinematicShot shot = Shots[_currentShotIdx];
            _shotElapsed += dt;

            // Smoothstep progression along the shot
            float t = Mathf.Clamp(_shotElapsed / Mathf.Max(shot.Duration, 0.001f), 0.0f, 1.0f);
            float eased = t * t * (3.0f - 2.0f * t); // Classic smoothstep

            // Camera Position & LookAt
            Camera.GlobalPosition = shot.PosStart.Lerp(shot.PosEnd, eased);
            Vector3 lookTarget = shot.TargetStart.Lerp(shot.TargetEnd, eased);
            Camera.Fov = Mathf.Lerp(shot.FovStart, shot.FovEnd, eased);
            // Run after the position update, so the orientation is computed from this frame's
            // camera position.
            Camera.LookAt(lookTarget, Vector3.Up);

            // Transition to next shot
            if (_shotElapsed >= shot.Duration)
            {
                _currentShotIdx++;
                _shotElapsed = 0f;

                if (_currentShotIdx < Shots.Count)
                {
                    // Later shots get a 0.6 s transition, while shot 0 gets 0.5 s at the end of
                    // pre-warm.
                    TriggerTransition(Shots[_currentShotIdx].TransitionType, 0.6f);
                }
                else
                {
                    // Quits in the same frame the last shot ends, without waiting for a further
                    // frame.
                    QuitScene();
                }
            }
        }

        /// <summary>
        /// Each known type sets the overlay to a tinted, partly transparent color and tweens its
        /// alpha to zero over duration; any other string leaves the overlay unchanged.
        /// </summary>
        private void TriggerTransition(string type, float duration)
        {
            if (Overlay == null) return;
            var tw = CreateTween();

            if (type == "flash")
            {
                Overlay.Color = new Color(0.92f, 0.96f, 1.0f, 0.75f);
                tw.TweenProperty(Overlay, "color:a", 0.0f, duration)
                  .SetTrans(Tween.TransitionType.Quad)
                  .SetEase(Tween.EaseType.Out);
            }
            else if (type == "flare")
            {
                Overlay.Color = new Color(1.0f, 0.78f, 0.35f, 0.65f);
                tw.TweenProperty(Overlay, "color:a", 0.0f, duration)
                  .SetTrans(Tween.TransitionType.Quad)
                  .SetEase(Tween.EaseType.Out);
            }
            else if (type == "crossfade")
            {
                Overlay.Color = new Color(0.02f, 0.03f, 0.05f, 0.8f);
                tw.TweenProperty(Overlay, "color:a", 0.0f, duration)
                  .SetTrans(Tween.TransitionType.Cubic)
                  .SetEase(Tween.EaseType.Out);
            }
        }

        private void QuitScene()
        {
            // Guard so the log line and Quit run once, even if both completion paths in _Process
            // reach this method.
            if (_quitting) return;
            _quitting = true;

            GD.Print($"[CinematicDirector] Finished recording '{Name}' after {_totalElapsed:0.0}s. Quitting engine.");
            // Exit code 0 signals normal completion to whatever launched the engine.
            GetTree().Quit(0);
        }
    }
}
