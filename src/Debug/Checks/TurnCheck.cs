using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;

namespace Zalteno.Core.Debug.Checks;

/// Turns the camera against the body so we can *see* what the turn does — the part no
/// number can show. Drives Input exactly like a mouse, so it exercises the real
/// ThirdPersonCamera; nothing here knows about pivots or smoothing.
///
/// Every scenario is filmed from one fixed wide camera, placed along the circle around
/// the figure and aimed at its chest.
public sealed partial class TurnCheck : Node3D
{
    public required PlayerController Player { get; init; }
    /// Runs one console command.
    public Func<string, string> Run { get; init; }
    public string OutDir { get; init; } = string.Empty;
    /// <summary>
    /// Starts above the 2 s threshold so the first cull runs on the first tick.
    /// </summary>
    private float _sinceCull = 99f;

    public string[] Only { get; init; } = Array.Empty<string>();   // empty == all

    // Holds press an action over a span; sweeps orbit the camera eased over a span, the way a mouse would.
    private readonly record struct Hold(string Action, float From, float To);
    private readonly record struct Sweep(float At, float Over, float Yaw, float Pitch);

    private sealed record Scenario(string Name, Hold[] Holds, Sweep[] Sweeps)
    {
        /// <summary>
        /// Counts as moving only when move_forward is held.
        /// </summary>
        public bool Moving => Holds.Any(h => h.Action == "move_forward");
    }

    // Grab interval fixed, not tied to the physics rate, so sheets built at any
    // Engine.PhysicsTicksPerSecond line up.
    private const float Interval = 0.15f;
    private const int Columns = 6, Rows = 4;
    private const int CellWidth = 260, CellHeight = 340;
    private const float Settle = 1.2f;

    private ThirdPersonCamera _camera;
    private Camera3D _film;          // the fixed wide camera EVERYTHING is filmed with
    private Scenario _current;
    private float _t, _nextShot, _settled;
    private bool _waiting = true;

    // Body yaw when the scenario started; the film camera is placed relative to it.
    private float _heading;
    private float _lastSweep;
    private readonly Queue<Scenario> _queue = new();
    private readonly List<Image> _frames = new();
    private int _pending;
    private float _alignWait;
    private float _filmAngle = -Mathf.DegToRad(34f);
    private float _side = 1f;   // ±1 — direction of the turn, see FaceClearGround

    private const float FilmDistance = 3.0f;

    public override void _Ready()
    {
        // Names in Only must match exactly; names that match no scenario select nothing.
        foreach (var c in All)
            if (Only.Length == 0 || Only.Contains(c.Name))
                _queue.Enqueue(c);

        _film = new Camera3D { Fov = 46f };
        AddChild(_film);

        System.IO.Directory.CreateDirectory(OutDir);
        GD.Print($"TURNCHECK {_queue.Count} scenario(s) into {OutDir}");
    }

    public override void _Process(double delta) => PlaceFilm();

    private bool _padDone;
    private const float Clear = 22f;

    /// Fixed outside the figure, along the circle, aimed at its chest.
    private void PlaceFilm()
    {
        if (_film is null || !GodotObject.IsInstanceValid(Player)) return;
        var a = _heading + _filmAngle;
        // The unit vector along yaw a, with forward as -Z. The film sits FilmDistance out along
        // it, 0.35 m above the chest.
        var radial = new Vector3(-Mathf.Sin(a), 0f, -Mathf.Cos(a));
        var chest = Player.GlobalPosition + Vector3.Up * 0.95f;
        _film.GlobalPosition = chest + radial * FilmDistance + Vector3.Up * 0.35f;
        _film.LookAt(chest);
    }

    public override void _PhysicsProcess(double delta)
    {
        // Looked up by node name each tick until found; until then the whole check idles.
        _camera ??= GetTree().Root.FindChild("PlayerCamera", recursive: true, owned: false)
                    as ThirdPersonCamera;
        if (_camera is null) return;

        float dt = (float)delta;

        if (_waiting)
        {
            // Bake the slope pad once the figure is standing on the floor.
            if (!_padDone && Player.IsOnFloor() && SlopePad.Wanted(out float bank))
            { _padDone = true; SlopePad.Build(this, Player, bank); _settled = 0f; return; }

            _settled = Player.IsOnFloor() ? _settled + dt : 0f;
            // Needs 3 s on the floor in a row and no grab still in flight.
            if (_settled < 3f || _pending > 0) return;

            if (_queue.Count == 0)
            {
                GD.Print("TURNCHECK done");
                SetPhysicsProcess(false);
                // Ends the whole process once the queue is empty.
                GetTree().Quit(0);
                return;
            }
            _current = _queue.Dequeue();
            // Starting just below zero lets holds and sweeps that begin at 0 fire on the first
            // tick, since they trigger when clock < From and _t >= From.
            _t = -0.0001f;
            _nextShot = 0f;
            _lastSweep = 0f;
            _waiting = false;

            // Start each scenario on a known camera from a known facing.
            _heading = Player.ModelYaw;
            // Yaw is left as is; pitch moves from its target to the default.
            _camera.Orbit(0f, Mathf.DegToRad(_camera.DefaultPitchDegrees) - _camera.TargetPitch);
            ChooseFilmAngle();
            PlaceFilm();
            _frames.Clear();
            _side = 1f;

            GD.Print("TURNCHECK == " + _current.Name + " ==");
            // Only moving scenarios turn to clear ground, and only when no slope pad is wanted.
            if (_current.Moving && !SlopePad.Wanted(out _)) FaceClearGround();
        }

        // Moving scenarios first turn toward clear ground; keep the recorder silent
        // while that turn plays out.
        if (_alignWait > 0f)
        {
            _alignWait -= dt;
            // Kept just below zero so that once the wait ends, every event timed at 0 still fires.
            _t = -0.0001f;                    // keep clear of every timed event
            _nextShot = 0f;
            // The film keeps following the body while it turns.
            _heading = Player.ModelYaw;
            // The heading has changed, so the old film angle may now be blocked.
            if (_alignWait <= 0f) { ChooseFilmAngle(); }
            return;
        }

        if (_current is null) return;

        // Clear stray mobs every two seconds rather than every frame.
        _sinceCull += dt;
        // Run is optional; without it no cull happens.
        if (_sinceCull > 2f) { _sinceCull = 0f; Run?.Invoke("kill mobs 2000"); }

        float clock = _t;
        _t += dt;

        // Holds
        foreach (var h in _current.Holds)
        {
            // Edge-triggered: each press or release fires once, on the tick whose span crosses its
            // time.
            if (clock < h.From && _t >= h.From) Input.ActionPress(h.Action);
            else if (clock < h.To && _t >= h.To) Input.ActionRelease(h.Action);
        }

        // Sweeps: feed the camera the eased share of each sweep for this tick, the way
        // a mouse would; yaw is mirrored by the chosen turn direction.
        foreach (var s in _current.Sweeps)
        {
            // Ease clamps to 0..1, so the slices add up to exactly the full sweep. For example,
            // 90° over 1.6 s has given 45° by 0.8 s into the sweep.
            float wasDone = Ease((clock - s.At) / s.Over);
            float nowDone = Ease((_t - s.At) / s.Over);
            if (nowDone > wasDone)
                _camera.Orbit(
                    -Mathf.DegToRad(s.Yaw) * _side * (nowDone - wasDone),
                    Mathf.DegToRad(s.Pitch) * (nowDone - wasDone));
        }

        // Film it
        if (_t >= _nextShot && _frames.Count < Columns * Rows)
        {
            _nextShot += Interval;
            int i = _frames.Count;
            // Reserves the slot in shot order. Grab fills it later, and _pending counts the grabs
            // still in flight.
            _frames.Add(null);
            _pending++;
            Grab(i);
            Print();
        }

        // Every slot is reserved at once, so this waits for the last async grab to land.
        if (_frames.Count >= Columns * Rows && _pending == 0) Finish();
    }

    /// Metres a straight ray from the figure's waist travels before hitting anything,
    /// looking `heading`, capped at Clear.
    private float Free(float heading)
    {
        var origin = Player.GlobalPosition + Vector3.Up * 1f;   // waist
        var target = origin + new Vector3(-Mathf.Sin(heading), 0f, -Mathf.Cos(heading)) * Clear;

        // Mask is every layer: a wall's collider might not be on layer 1.
        var q = PhysicsRayQueryParameters3D.Create(origin, target, uint.MaxValue);
        // Without this the ray would stop on the player's own collider.
        q.Exclude = new Godot.Collections.Array<Rid> { Player.GetRid() };
        var hit = GetWorld3D().DirectSpaceState.IntersectRay(q);
        return hit.Count == 0 ? Clear : (float)origin.DistanceTo((Vector3)hit["position"]);
    }

    /// The first of a few angles around the figure with a clear line of sight past the
    /// film distance; falls back to -34°.
    private void ChooseFilmAngle()
    {
        foreach (float deg in new[] { -34f, 34f, -80f, 80f, -140f, 140f })
        {
            _filmAngle = Mathf.DegToRad(deg);
            // The line of sight must clear 3.6 m, beyond the camera itself.
            if (Free(Player.ModelYaw + _filmAngle) > FilmDistance * 1.2f) return;
        }
        _filmAngle = -Mathf.DegToRad(34f);
    }

    /// Face the heading with the most room, measured by a fan of waist-high probes, then
    /// pick the turn direction by the room on either side of it.
    private void FaceClearGround()
    {
        float best = -1f, bestHeading = Player.ModelYaw;
        for (int i = 0; i < 24; i++)
        {
            // 24 headings, 15° apart.
            float heading = (float)(i * Mathf.Tau / 24.0);
            // Five probes across ±50°; the nearest hit counts.
            float clear = float.PositiveInfinity;
            // Probes at -50, -25, 0, 25 and 50°.
            for (float deg = -50f; deg <= 50f; deg += 25f)
                clear = Mathf.Min(clear, Free(heading + Mathf.DegToRad(deg)));
            if (clear > best) { best = clear; bestHeading = heading; }
        }

        // Turn toward whichever side has more room 70° off that heading.
        float freeRight = Free(bestHeading - Mathf.DegToRad(70f));
        float freeLeft = Free(bestHeading + Mathf.DegToRad(70f));
        // Ties turn right.
        _side = freeRight >= freeLeft ? 1f : -1f;

        // Wrapping to ±π turns the short way: from 170° to -170° is +20°, not -340°. The pitch
        // term brings pitch back to the default.
        _camera.Orbit(
            (float)Mathf.Wrap(bestHeading - _camera.Yaw, -Mathf.Pi, Mathf.Pi),
            Mathf.DegToRad(_camera.DefaultPitchDegrees) - _camera.TargetPitch);
        _alignWait = 2.0f;   // recording waits out the turn

        GD.Print($"TURNCHECK   facing {Mathf.RadToDeg(bestHeading):0} with {best:0.0} m clear ahead; turning {(_side > 0 ? "right" : "left")} (right {freeRight:0.0} m, left {freeLeft:0.0} m)");
    }

    private static float Ease(float x) => Mathf.SmoothStep(0f, 1f, Mathf.Clamp(x, 0f, 1f));

    /// <summary>
    /// The gap is wrapped to ±180°, so 350° prints as -10°.
    /// </summary>
    private void Print() => GD.Print(
        $"TURNCHECK  t {_t:0.00}  view {Mathf.RadToDeg(_camera.Yaw),7:0.0}  body {Mathf.RadToDeg(Player.ModelYaw),7:0.0}  gap {Mathf.RadToDeg((float)Mathf.Wrap(_camera.Yaw - Player.ModelYaw, -Mathf.Pi, Mathf.Pi)),7:0.0}  " +
        $"rate {Mathf.RadToDeg(Player.TurnRate),7:0}/s  speed {Player.PlanarSpeed:0.0}  pitch {Mathf.RadToDeg(_camera.Pitch):0}");

    /// Draw one frame through the film camera, read it back, restore the main camera and
    /// store the cropped cell.
    private async void Grab(int index)
    {
        var main = GetViewport().GetCamera3D();
        // Swap cameras just before the frame is drawn and back right after it.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePreDraw);
        // The film camera is current only for this one drawn frame.
        _film?.MakeCurrent();
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        // Read back after the draw, so the image holds the film camera's view.
        var image = GetViewport().GetTexture().GetImage();
        if (main is not null && GodotObject.IsInstanceValid(main))
            main.MakeCurrent();

        // Crop a centred strip with the cell's aspect, then scale it to the cell.
        int w = Mathf.Min(image.GetWidth(),
            Mathf.RoundToInt(image.GetHeight() * CellWidth / (float)CellHeight));
        var cell = image.GetRegion(new Rect2I((image.GetWidth() - w) / 2, 0, w, image.GetHeight()));
        cell.Resize(CellWidth, CellHeight, Image.Interpolation.Lanczos);
        cell.Convert(Image.Format.Rgb8);
        _frames[index] = cell;
        _pending--;
    }

    private async void Finish()
    {
        var current = _current;
        _current = null;
        // Capture ends near 3.45 s and clearing _current stops the hold loop, so releases timed at
        // 3.6 s never fire on their own.
        foreach (var h in current.Holds) Input.ActionRelease(h.Action);

        var sheet = Image.CreateEmpty(Columns * CellWidth, Rows * CellHeight, false, Image.Format.Rgb8);
        // Cells fill row by row; frame 7 lands in column 1, row 1 of the 1560×1360 sheet.
        for (int i = 0; i < _frames.Count; i++)
        {
            var f = _frames[i];
            if (f is null) continue;
            sheet.BlitRect(f, new Rect2I(0, 0, CellWidth, CellHeight),
                           new Vector2I((i % Columns) * CellWidth, (i / Columns) * CellHeight));
        }
        string path = System.IO.Path.Combine(OutDir, $"turn_{current.Name}.png");
        GD.Print($"TURNCHECK sheet {path} result={sheet.SavePng(path)}");

        // Let the camera settle before the next scenario reuses the same figure.
        float until = Settle;
        while (until > 0f)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.PhysicsFrame);
            // Measured in physics time, so the wait is the same at any tick rate.
            until -= (float)GetPhysicsProcessDeltaTime();
        }
        // Skips the 3 s floor settle, because Settle has already been waited out.
        _settled = 3f;
        _waiting = true;
    }

    // ===== The scenarios worth seeing once =====

    private static readonly Scenario[] All =
    {
        new("stand_slow_90", Array.Empty<Hold>(), new[] { new Sweep(0.4f, 1.6f, 90f, 0f) }),
        new("stand_fast_180", Array.Empty<Hold>(), new[] { new Sweep(0.4f, 0.3f, 180f, 0f) }),
        new("stand_nudge_35", Array.Empty<Hold>(), new[] { new Sweep(0.4f, 0.4f, 35f, 0f) }),
        new("stand_look_up_turn", Array.Empty<Hold>(), new[] {
            new Sweep(0.2f, 0.4f, 0f, 40f), new Sweep(0.8f, 1.2f, 90f, 0f), new Sweep(2.4f, 0.6f, -60f, -70f) }),
        new("stand_look_down_turn", Array.Empty<Hold>(), new[] {
            new Sweep(0.2f, 0.4f, 0f, -35f), new Sweep(0.8f, 1.0f, -100f, 0f), new Sweep(2.4f, 0.6f, 40f, 35f) }),
        new("crouch_turn_120", new[] { new Hold("crouch", 0f, 3.6f) },
            new[] { new Sweep(0.8f, 1.0f, 120f, 0f) }),
        new("walk_turn_90", new[] { new Hold("move_forward", 0f, 3.6f), new Hold("walk", 0f, 3.6f) },
            new[] { new Sweep(1.0f, 1.0f, 90f, 0f) }),
        new("walk_start", new[] { new Hold("move_forward", 0.4f, 3.6f), new Hold("walk", 0.4f, 3.6f) }, Array.Empty<Sweep>()),
        new("jog_start", new[] { new Hold("move_forward", 0.4f, 3.6f) }, Array.Empty<Sweep>()),
        new("jog_turn_90", new[] { new Hold("move_forward", 0f, 3.6f) },
            new[] { new Sweep(1.0f, 0.8f, 90f, 0f) }),
        new("run_turn_90", new[] { new Hold("move_forward", 0f, 3.6f), new Hold("sprint", 0f, 3.6f) },
            new[] { new Sweep(1.2f, 0.8f, 90f, 0f) }),
        new("run_turn_180", new[] { new Hold("move_forward", 0f, 3.6f), new Hold("sprint", 0f, 3.6f) },
            new[] { new Sweep(1.2f, 0.4f, 180f, 0f) }),
    };
}
