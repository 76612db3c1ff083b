/*
 * Drives the player through a fixed list of scripted input scenarios and measures how smoothly the
 * skeleton's pose changes while each one plays. _PhysicsProcess runs a wait-then-play cycle: it
 * waits until the player has stood on the floor, unseated, for 2.5 seconds, dequeues the next
 * scenario, fires its timed steps at the input map, camera, vehicles and viewport, and calls
 * Finish once the scenario's length has passed. OnSkeletonUpdated, subscribed by Hook, records a
 * sample on each skeleton update. Report turns those samples into printed summaries and a CSV per
 * scenario, with extra arm traces for turn_then_aim. When the queue is empty the game quits with
 * exit code 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Debug.Checks;

public sealed partial class BlendCheck : Node3D
{
    /// <summary>
    /// Scenarios still to run. _Ready fills it from All, filtered by Only, and they are consumed in
    /// order.
    /// </summary>
    readonly Queue<Scenario> _queue = new();
    /// <summary>
    /// Indexes of the measured bones. _last holds each one's rotation from the previous skeleton
    /// update at the same index, and Hook sizes both.
    /// </summary>
    int[] _bones = [];
    Quaternion[] _last = [];
    Scenario? _current;
    ThirdPersonCamera? _camera;
    Skeleton3D? _skeleton;
    PlayerAnimator? _animator;
    /// <summary>
    /// True between scenarios, while the player is brought back to rest. It starts true so the
    /// first scenario also waits.
    /// </summary>
    bool _waiting = true;
    /// <summary>
    /// Both start high so the first mob cull and the first leave request happen on the first tick
    /// that reaches them, with no delay.
    /// </summary>
    float _sinceCull = 99f;
    float _sinceLeave = 99f;

    readonly List<Sample> _samples = new();
    /// <summary>
    /// Camera sweeps started by View steps, each as start time, end time and total yaw in degrees.
    /// Cleared for each scenario.
    /// </summary>
    readonly List<(float From, float To, float Yaw)> _sweeps = new();
    /// <summary>
    /// These stay -1 until Hook runs, and also when FindBone finds no bone of that name. GetRot
    /// then treats them as identity.
    /// </summary>
    int _spineBone = -1, _chestBone = -1, _upperChestBone = -1, _luaBone = -1, _ruaBone = -1, _llaBone = -1, _rlaBone = -1, _lhBone = -1, _rhBone = -1;
    /// <summary>
    /// Rotations of the tracked bones at the previous skeleton update. They are used only in
    /// turn_then_aim to get per-bone speeds.
    /// </summary>
    Quaternion _prevSpine = Quaternion.Identity, _prevChest = Quaternion.Identity, _prevUpperChest = Quaternion.Identity,
               _prevLua = Quaternion.Identity, _prevRua = Quaternion.Identity,
               _prevLla = Quaternion.Identity, _prevRla = Quaternion.Identity,
               _prevLh = Quaternion.Identity, _prevRh = Quaternion.Identity;
    readonly List<AimSample> _aimSamples = new();
    /// <summary>
    /// Scenario time at which the gun was first seen raised in turn_then_aim, or -1 until then.
    /// </summary>
    float _aimStartTime = -1f;

    /// <summary>
    /// One skeleton update: scenario time, animator state, RMS bone speed in deg/s, the rate of
    /// change of that score, and the fastest bone with its speed.
    /// </summary>
    readonly record struct Sample(float T, string State, float Score, float Jerk, string Bone, float BoneSpeed);

    /// <summary>
    /// Per-update arm and spine speeds in deg/s inside the aim window, plus arm rotations so
    /// AngleTrace can compare them to the final pose.
    /// </summary>
    readonly record struct AimSample(
        float T,
        float LuaSpeed, float RuaSpeed, float LlaSpeed, float RlaSpeed, float LhSpeed, float RhSpeed,
        float SpineSpeed, float ChestSpeed, float UpperChestSpeed,
        Quaternion LuaRot, Quaternion RuaRot, Quaternion LlaRot, Quaternion RlaRot, Quaternion LhRot, Quaternion RhRot);

    (float first, float max, float last, float reversal, bool monotone) AngleTrace(Func<AimSample, Quaternion> getRot, Quaternion target)
    {
        // Gives the angle in degrees from each aim sample's rotation to the target, which Report
        // sets to the last sample's rotation, so the series should fall toward 0. Reversal adds up
        // every rise above 0.05 degrees, meaning movement away from the final pose, and the trace
        // counts as monotone while that total stays under 2. Example: 30, 20, 22, 10, 0 rises once
        // by 2, giving reversal 2 and monotone false. It needs at least one sample, which Report
        // checks before calling it.
        var angles = _aimSamples.Select(s => (float)Mathf.RadToDeg(getRot(s).AngleTo(target))).ToArray();
        float first = angles[0];
        float max = angles.Max();
        float last = angles[^1];
        float reversal = 0f;
        for (int i = 1; i < angles.Length; i++)
        {
            float dv = angles[i] - angles[i - 1];
            if (dv > 0.05f) reversal += dv;
        }
        return (first, max, last, reversal, reversal < 2f);
    }
    /// <summary>
    /// Index of the next step of the current scenario that has not been applied yet.
    /// </summary>
    int _step;

    enum Kind { Press, Release, View, Seat, Leave, Shot }
    /// <summary>
    /// At is seconds into the scenario. Over and Yaw apply only to View, as sweep duration and yaw
    /// in degrees. Steps must be listed in rising At order, because the dispatcher stops at the
    /// first step that is not yet due.
    /// </summary>
    readonly record struct Step(float At, Kind Kind, string Action = "", float Over = 0, float Yaw = 0);
    /// <summary>
    /// Length is the scenario time at which Finish ends the run, even if steps are left over.
    /// </summary>
    sealed record Scenario(string Name, float Length, params Step[] Steps);

    /// <summary>Press a key, act, release, wait for the model to come to rest.</summary>
    static readonly Scenario[] All =
    [
        new("start_stop", 5,
            new Step(1.0f, Kind.Press, "move_forward"),
            new Step(3.0f, Kind.Release, "move_forward")),
        new("walk_stop", 5,
            new Step(1.0f, Kind.Press, "move_forward"), new Step(1.0f, Kind.Press, "walk"),
            new Step(3.0f, Kind.Release, "move_forward"), new Step(3.0f, Kind.Release, "walk")),
        new("sprint_stop", 5,
            new Step(0.5f, Kind.Press, "move_forward"), new Step(0.5f, Kind.Press, "sprint"),
            new Step(3.0f, Kind.Release, "move_forward"), new Step(3.0f, Kind.Release, "sprint")),
        new("jog_to_sprint", 5,
            new Step(0.5f, Kind.Press, "move_forward"),
            new Step(2.0f, Kind.Press, "sprint"), new Step(3.5f, Kind.Release, "sprint"),
            new Step(4.5f, Kind.Release, "move_forward")),
        new("crouch_cycle", 5,
            new Step(1.0f, Kind.Press, "crouch"), new Step(2.5f, Kind.Release, "crouch")),
        new("crouch_walk", 6,
            new Step(0.5f, Kind.Press, "move_forward"),
            new Step(1.5f, Kind.Press, "crouch"), new Step(3.5f, Kind.Release, "crouch"),
            new Step(5.0f, Kind.Release, "move_forward")),
        new("jump_stand", 4,
            new Step(1.0f, Kind.Press, "jump"), new Step(1.1f, Kind.Release, "jump")),
        new("jump_run", 5,
            new Step(0.5f, Kind.Press, "move_forward"),
            new Step(1.8f, Kind.Press, "jump"), new Step(1.9f, Kind.Release, "jump"),
            new Step(4.0f, Kind.Release, "move_forward")),
        new("punch_stand", 4,
            new Step(1.0f, Kind.Press, "attack"), new Step(1.1f, Kind.Release, "attack")),
        new("punch_walk", 5,
            new Step(0.5f, Kind.Press, "move_forward"),
            new Step(1.5f, Kind.Press, "attack"), new Step(1.6f, Kind.Release, "attack"),
            new Step(3.5f, Kind.Release, "move_forward")),
        new("turn_stand_90", 4,
            new Step(1.0f, Kind.View, Yaw: 90, Over: 0.8f)),
        new("turn_stand_180_quick", 4,
            new Step(1.0f, Kind.View, Yaw: 180, Over: 0.25f)),
        new("turn_jog_90", 5,
            new Step(0.5f, Kind.Press, "move_forward"),
            new Step(1.5f, Kind.View, Yaw: 90, Over: 0.8f),
            new Step(4.0f, Kind.Release, "move_forward")),
        new("start_turning", 4,
            new Step(1.0f, Kind.Press, "move_forward"),
            new Step(1.0f, Kind.View, Yaw: 40, Over: 0.3f),
            new Step(3.0f, Kind.Release, "move_forward")),
        new("turn_then_walk", 5,
            new Step(1.0f, Kind.View, Yaw: 90, Over: 0.8f),
            new Step(2.05f, Kind.Press, "move_forward"),
            new Step(4.0f, Kind.Release, "move_forward")),
        new("turn_then_aim", 5,
            new Step(1.0f, Kind.View, Yaw: 90, Over: 0.8f),
            new Step(1.7f, Kind.Press, "aim"),
            new Step(1.75f, Kind.Shot),
            new Step(1.9f, Kind.Shot),
            new Step(4.5f, Kind.Release, "aim")),
        new("start_look", 4.5f,
            new Step(1.0f, Kind.Press, "move_forward"),
            new Step(1.1f, Kind.Shot), new Step(1.3f, Kind.Shot), new Step(1.5f, Kind.Shot),
            new Step(1.7f, Kind.Shot), new Step(2.0f, Kind.Shot), new Step(2.6f, Kind.Shot),
            new Step(3.0f, Kind.Release, "move_forward")),
        new("sit_stand", 8,
            new Step(1.0f, Kind.Seat), new Step(4.5f, Kind.Leave)),
        new("sit_look", 8,
            new Step(1.0f, Kind.Seat), new Step(3.5f, Kind.Shot),
            new Step(4.5f, Kind.Leave), new Step(4.7f, Kind.Shot), new Step(5.5f, Kind.Shot)),
        new("idle_fidget", 40,
            new Step(2.0f, Kind.Press, "move_forward"), new Step(3.0f, Kind.Release, "move_forward"),
            new Step(33.0f, Kind.Press, "move_forward"), new Step(34.0f, Kind.Release, "move_forward")),
    ];

    /// <summary>
    /// An empty Only runs every scenario. Otherwise only the named ones run, still in the order of
    /// All.
    /// </summary>
    public override void _Ready()
    {
        foreach (var s in All)
            if (Only.Length == 0 || Only.Contains(s.Name)) _queue.Enqueue(s);
        Directory.CreateDirectory(OutDir);
        GD.Print($"BLENDCHECK {_queue.Count} scenario(s) into {OutDir}");
    }

    string State()
    {
        // Found lazily by the node name Animator under the player, then cached.
        _animator ??= Player.GetNodeOrNull<PlayerAnimator>("Animator");
        // Returns "?" when no animator is found, and samples then record that string as their
        // state.
        return _animator?.CurrentState ?? "?";
    }

    /// <summary>
    /// The player whose skeleton is measured and whose seat and floor contact gate each scenario.
    /// </summary>
    public required PlayerController Player { get; init; }
    public string OutDir { get; init; } = string.Empty;
    /// <summary>
    /// Names of the scenarios to run; empty means all of them.
    /// </summary>
    public string[] Only { get; init; } = [];
    /// <summary>
    /// Runs a console command given as text. Here it only culls mobs, and its result is ignored.
    /// </summary>
    public Func<string, string> Run { get; init; }

    public override void _ExitTree()
    {
        // The probe is gone but the skeleton is the game's.
        if (_skeleton is not null && GodotObject.IsInstanceValid(_skeleton))
            _skeleton.SkeletonUpdated -= OnSkeletonUpdated;
    }

    /// <summary>
    /// _PhysicsProcess calls this on every tick until the player has a skeleton; once _skeleton is
    /// set, the calls stop.
    /// </summary>
    void Hook()
    {
        _skeleton = Player.Skeleton;
        if (_skeleton is null) return;

        // Fingers, toes, hair and twist bones are left out.
        var bones = new List<int>();
        for (int i = 0; i < _skeleton.GetBoneCount(); i++)
        {
            string n = _skeleton.GetBoneName(i);
            // This is a substring match, so any bone name that contains one of these fragments is
            // skipped, whatever its side or prefix.
            if (n.Contains("Thumb") || n.Contains("Index") || n.Contains("Middle") ||
                n.Contains("Ring") || n.Contains("Little") || n.Contains("Toe") ||
                n.Contains("Hair") || n.Contains("Twist"))
                continue;
            bones.Add(i);
        }
        _bones = bones.ToArray();
        // Bones tracked on their own for the turn_then_aim report. A missing bone yields -1.
        _spineBone = _skeleton.FindBone("Spine");
        _chestBone = _skeleton.FindBone("Chest");
        _upperChestBone = _skeleton.FindBone("UpperChest");
        _luaBone = _skeleton.FindBone("LeftUpperArm");
        _ruaBone = _skeleton.FindBone("RightUpperArm");
        _llaBone = _skeleton.FindBone("LeftLowerArm");
        _rlaBone = _skeleton.FindBone("RightLowerArm");
        _lhBone = _skeleton.FindBone("LeftHand");
        _rhBone = _skeleton.FindBone("RightHand");

        // Name the modifiers to turn off while the bones are measured.
        foreach (string name in (System.Environment.GetEnvironmentVariable("ZALTENO_BLEND_OFF") ?? "")
                     .Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // Each name in the comma list ZALTENO_BLEND_OFF is looked up as a path under the
            // skeleton. Names that don't resolve to a SkeletonModifier3D are ignored without a
            // message.
            if (_skeleton.GetNodeOrNull<SkeletonModifier3D>(name) is { } m)
            {
                // Nothing in this class turns a disabled modifier back on, so it stays off for the
                // rest of the run.
                m.SetProcess(false);
                m.Active = false;
                GD.Print("BLENDCHECK off " + name);
            }
        }

        // Sized after filtering, so each slot lines up with _bones at the same index.
        _last = new Quaternion[_bones.Length];

        // The skeleton updates while the animation tree is poked, so sample
        // there: once per physics tick it is comparing poses that were never
        // on screen at the same time.
        _skeleton.SkeletonUpdated += OnSkeletonUpdated;
    }

    /// <summary>
    /// Engine clock time of the last update, in seconds. Zero means the next update is the first
    /// one of a scenario.
    /// </summary>
    double _lastTime;
    /// <summary>
    /// Score of the previous sample, kept to compute the next sample's jerk.
    /// </summary>
    float _lastScore;

    /// <summary>
    /// Runs once per skeleton update, which can happen more often than the physics tick. Speeds use
    /// real elapsed time from the engine clock, not the scenario time _t.
    /// </summary>
    void OnSkeletonUpdated()
    {
        // Nothing is recorded between scenarios.
        if (_skeleton is null || _current is null) return;

        double now = Godot.Time.GetTicksUsec() / 1e6;
        double dt = now - _lastTime;

        // A missing bone (-1) reads as identity, so the aim record still fills.
        Quaternion GetRot(int u) => u < 0 ? Quaternion.Identity : _skeleton.GetBonePoseRotation(u);
        // Degrees turned per second between two rotations, using this update's dt.
        float Speed(Quaternion prev, Quaternion cur) => (float)(Mathf.RadToDeg(prev.AngleTo(cur)) / (float)dt);

        // _PhysicsProcess sets _lastTime to zero at each scenario start, so the first update only
        // stores rotations.
        bool first = _lastTime == 0;
        _lastTime = now;
        float rms = 0, worst = 0;
        string worstBone = string.Empty;
        for (int i = 0; i < _bones.Length; i++)
        {
            var cur = _skeleton.GetBonePoseRotation(_bones[i]);
            // A gap under 0.1 ms counts as no time passed, which keeps the division from blowing
            // up. The rotation is still stored.
            if (!first && dt > 0.0001)
            {
                // Example: a bone that turns 3 degrees between updates 0.01 s apart moves at 300
                // deg/s.
                float speed = (float)(Mathf.RadToDeg(_last[i].AngleTo(cur)) / (float)dt);
                rms += speed * speed;
                if (speed > worst) { worst = speed; worstBone = _skeleton.GetBoneName(_bones[i]); }
            }
            _last[i] = cur;
        }
        // Nothing is scored for a first update or a near-zero gap.
        if (first || dt <= 0.0001) return;

        // RMS over all measured bones, so one fast bone weighs more than it would in a plain mean.
        // Example: speeds 300 and 400 give sqrt((90000 + 160000) / 2) ≈ 353.6 deg/s.
        float score = Mathf.Sqrt(rms / _bones.Length);
        // How fast the score itself changes. A score going from 100 to 130 in 0.02 s gives 1500.
        float jerk = Mathf.Abs(score - _lastScore) / (float)dt;
        _lastScore = score;

        // Stamped with the scenario time _t, which only moves on physics ticks, so several samples
        // can share one time.
        _samples.Add(new Sample(_t, State(), score, jerk, worstBone, worst));

        if (_current.Name == "turn_then_aim")
        {
            // The aim window starts at the first update after the player reports the gun raised.
            if (_aimStartTime < 0 && Player.GunRaised) _aimStartTime = _t;

            var spineR = GetRot(_spineBone);
            var chestR = GetRot(_chestBone);
            var upperChestR = GetRot(_upperChestBone);
            var luaR = GetRot(_luaBone);
            var ruaR = GetRot(_ruaBone);
            var llaR = GetRot(_llaBone);
            var rlaR = GetRot(_rlaBone);
            var lhR = GetRot(_lhBone);
            var rhR = GetRot(_rhBone);

            // Samples are taken only within 1.55 s of the raise; the report labels this as a 1.5 s
            // window.
            if (_aimStartTime >= 0 && _t >= _aimStartTime && _t <= _aimStartTime + 1.55f && !first && dt > 0.0001)
            {
                _aimSamples.Add(new AimSample(_t,
                    Speed(_prevLua, luaR), Speed(_prevRua, ruaR),
                    Speed(_prevLla, llaR), Speed(_prevRla, rlaR),
                    Speed(_prevLh, lhR), Speed(_prevRh, rhR),
                    Speed(_prevSpine, spineR), Speed(_prevChest, chestR), Speed(_prevUpperChest, upperChestR),
                    luaR, ruaR, llaR, rlaR, lhR, rhR));
            }

            // These are updated on every update of this scenario, inside the window or not, so the
            // first windowed speed is measured against the update just before it.
            _prevSpine = spineR;
            _prevChest = chestR;
            _prevUpperChest = upperChestR;
            _prevLua = luaR;
            _prevRua = ruaR;
            _prevLla = llaR;
            _prevRla = rlaR;
            _prevLh = lhR;
            _prevRh = rhR;
        }
    }

    /// <summary>
    /// Scenario clock in seconds. It starts just below zero and is reset to that value for each
    /// scenario.
    /// </summary>
    float _t = -0.0001f;
    /// <summary>
    /// Seconds the player has been on the floor and out of any seat while waiting.
    /// </summary>
    float _settled;
    /// <summary>
    /// _fidgetFor is how long the animator has been in Fidget. _shots counts fidget screenshots,
    /// and at most two are taken per run.
    /// </summary>
    float _fidgetFor;
    int _shots;

    public override void _PhysicsProcess(double delta)
    {
        // Nothing runs until a node named PlayerCamera exists anywhere under the root.
        _camera ??= GetTree().Root.FindChild("PlayerCamera", true, false) as ThirdPersonCamera;
        if (_camera is null) return;
        // The tick that hooks the skeleton does nothing else.
        if (_skeleton is null) { Hook(); return; }

        float dt = (float)delta;

        _sinceCull += dt;
        // Every 2 seconds of physics time, waiting or not, the command "kill mobs 2000" is sent
        // through Run if Run is set.
        if (_sinceCull > 2f)
        {
            _sinceCull = 0;
            Run?.Invoke("kill mobs 2000");
        }

        // Leaving Fidget, or being between scenarios, resets the timer. The count also resets
        // unless both shots were already taken, so a later fidget writes fidget_0 again.
        if (_current is not null && State() == "Fidget")
        {
            _fidgetFor += dt;
            // One shot after 1.5 s in Fidget and a second after 3.5 s. Each fires once, on the
            // first tick past its mark, because _shots then moves on.
            if (_fidgetFor > 1.5f && _shots == 0 || _fidgetFor > 3.5f && _shots == 1)
            {
                var img = GetViewport().GetTexture().GetImage();
                img.SavePng(System.IO.Path.Combine(OutDir!, $"fidget_{_shots++}.png"));
            }
        }
        else { _fidgetFor = 0; _shots = _shots == 2 ? 2 : 0; }

        // Waiting phase: get the player out of any vehicle and onto the floor, then start the next
        // scenario.
        if (_waiting)
        {
            var veh = Player.CurrentSeat?.Vehicle;
            if (veh is not null)
            {
                // While the player is seated, a leave request goes out at most once per second
                // until the seat clears.
                if (_sinceLeave > 1f)
                {
                    _sinceLeave = 0;
                    GameSession.Current?.Vehicles.RequestLeave(veh);
                }
                _sinceLeave += dt;
            }
            // The slope pad is built at most once, on the first waiting tick on the floor for
            // which SlopePad.Wanted returns true. The settle count then starts over.
            if (!_padDone && Player.IsOnFloor() && SlopePad.Wanted(out float wantedPitch))
            {
                _padDone = true;
                SlopePad.Build(this, Player, wantedPitch);
                _settled = 0;
                return;
            }

            // Any tick off the floor or in a seat restarts the 2.5 s count.
            _settled = Player.IsOnFloor() && Player.CurrentSeat is null ? _settled + dt : 0;
            if (_settled < 2.5f) return;

            // This is checked only once the player has settled, so the player also comes to rest
            // after the last scenario before the game quits.
            if (_queue.Count == 0)
            {
                GD.Print("BLENDCHECK done");
                SetPhysicsProcess(false);
                GetTree().Quit(0);
                return;
            }

            // Resets the per-scenario clock, step index, sample lists and aim window.
            _current = _queue.Dequeue();
            _t = -0.0001f;
            _step = 0;
            _waiting = false;
            _samples.Clear();
            _sweeps.Clear();
            _aimSamples.Clear();
            _aimStartTime = -1f;
            // For turn_then_aim, the item kloc7 is moved into main slot 0 if it sits in a later
            // slot. Slot 0 is then selected and handed to the player.
            if (_current.Name == "turn_then_aim")
            {
                var inv = Player.GetNodeOrNull<Zalteno.Core.Items.PlayerInventory>("Inventory");
                if (inv is not null)
                {
                    int pistol = inv.Main.IndexOf("kloc7");
                    if (pistol > 0) inv.Perform(Zalteno.Core.Items.InventoryOp.Move, Zalteno.Core.Items.SlotRef.Main(pistol), Zalteno.Core.Items.SlotRef.Main(0));
                    // The selection passes through 1 before 0, so slot 0 is assigned even if it
                    // was already selected.
                    inv.Selected = 1; inv.Selected = 0;
                    Player.UpdateHeldWeapon(inv.HandStack);
                    GD.Print($"BLENDCHECK turn_then_aim holding firearm={Player.HoldingFirearm} slot={inv.Selected} item={inv.HandStack?.ItemId}");
                }
            }

            _heading = Player.ModelYaw;
            // The first update measures against nothing.
            _lastTime = 0;
            GD.Print("BLENDCHECK == " + _current.Name + " ==");
        }
        if (_current is null) return;

        _t += dt;
        // Fires every step that is due, in list order, so several steps with the same time all
        // fire on one tick.
        while (_step < _current.Steps.Length && _current.Steps[_step].At <= _t)
        {
            Apply(_current.Steps[_step]);
            _step++;
        }
        foreach (var (from, to, yaw) in _sweeps)
        {
            // Rotate by what the ease advanced this frame.
            float before = Ease((_t - dt - from) / (to - from));
            // Each tick the camera turns by the growth of the eased fraction. Example: a 90-degree
            // sweep from 1.0 to 1.8 is at 0.5 when _t is 1.4. The pieces add up to the full 90
            // degrees, faster in the middle than at the ends, and sweeps that have ended turn
            // nothing.
            float now = Ease((_t - from) / (to - from));
            // Orbit takes radians, and the yaw is negated before it is passed.
            if (now > before) _camera.Orbit(-Mathf.DegToRad(yaw) * (now - before), 0);
        }

        // Checked after the steps run, so a step at exactly Length still fires before Finish.
        if (_t >= _current.Length) Finish();
    }

    /// <summary>
    /// Smoothstep of x clamped to [0, 1]: 0 before a sweep, 1 after it and 0.5 halfway through.
    /// </summary>
    static float Ease(float x) => Mathf.SmoothStep(0, 1, Mathf.Clamp(x, 0, 1));
    float _heading;

    void Apply(Step step)
    {
        switch (step.Kind)
        {
            case Kind.Press:
                // A pressed action stays held until a Release step or Finish.
                Input.ActionPress(step.Action);
                break;
            case Kind.Release:
                Input.ActionRelease(step.Action);
                break;
            case Kind.View:
                // Stored as a time interval, and _PhysicsProcess turns the camera across it.
                _sweeps.Add((step.At, step.At + step.Over, step.Yaw));
                break;
            // The game's own seat request.
            case Kind.Seat:
                Board();
                break;
            // The screenshot is the artifact the numbers are checked against.
            case Kind.Shot:
                GD.Print($"BLENDCHECK shot {step.At}: body {Player.GlobalPosition} model {Player.Model?.GlobalPosition} local {Player.Model?.Position} seated {Player.CurrentSeat is not null} vehicle {Player.CurrentSeat?.Vehicle.GlobalPosition}");
                var image = GetViewport().GetTexture().GetImage();
                // Named after the scenario and the step time to one decimal, so two shots less
                // than 0.1 s apart could share a file.
                image.SavePng(System.IO.Path.Combine(OutDir, $"{_current!.Name}_{step.At:0.0}.png"));
                break;
            case Kind.Leave:
                // Asks the session to take the player out of the vehicle that owns the seat. If
                // there is no seat, no request is made.
                if (Player.CurrentSeat?.Vehicle is { } left)
                    GameSession.Current?.Vehicles.RequestLeave(left);
                break;
        }
    }

    /// <summary>
    /// Vehicle spawned for Seat steps. It is reused across scenarios while it is still a valid
    /// instance.
    /// </summary>
    Vehicle? _car;
    /// <summary>
    /// Set once the slope pad has been built, and never cleared.
    /// </summary>
    bool _padDone;

    /// <summary>
    /// Places a vehicle beside the player if none is alive, then requests seat 0 through the
    /// session.
    /// </summary>
    void Board()
    {
        var session = GameSession.Current;
        if (session is null) return;
        if (_car is null || !GodotObject.IsInstanceValid(_car))
        {
            float yaw = Player.ModelYaw;
            var back = new Basis(Vector3.Up, yaw);
            // The spot lies 0.9 m along the player's X axis, turned by the model yaw.
            Vector3 at = Player.GlobalPosition + back * new Vector3(0.9f, 0, 0);
            // Spawned 0.4 m above that spot, facing the same yaw.
            _car = session.Vehicles.ServerPlace("mule4", at + Vector3.Up * 0.4f, yaw)!;
            if (_car is not null)
            {
                // Moves the vehicle so that seat 0's horizontal offset, turned by the yaw, lands
                // on the spot 0.2 m up. The seat's height offset is not subtracted.
                var root = _car.Seats[0].Local.Origin;
                _car.GlobalPosition = at + Vector3.Up * 0.2f
                    - new Basis(Vector3.Up, yaw) * new Vector3(root.X, 0, root.Z);
            }
        }
        // Requested even when the vehicle already existed, so later Seat steps reuse it.
        if (_car is not null) session.Vehicles.RequestSeat(_car, 0);
    }

    /// <summary>
    /// Ends the current scenario. _current is cleared first, so the skeleton callback stops
    /// sampling.
    /// </summary>
    void Finish()
    {
        var done = _current!;
        _current = null;
        // Releases every action the scenario pressed, even ones a Release step already let go.
        foreach (var s in done.Steps.Where(s => s.Kind == Kind.Press))
            Input.ActionRelease(s.Action);
        Report(done);
        _waiting = true;
        // Restarts the settle count so the next scenario waits the full 2.5 s.
        _settled = 0;
    }

    /// <summary>
    /// Prints the summary for a scenario and writes its CSV. turn_then_aim also gets its arm
    /// report.
    /// </summary>
    void Report(Scenario scenario)
    {
        if (_samples.Count == 0)
        {
            GD.Print($"BLENDCHECK {scenario.Name}: no samples");
            return;
        }
        // The first 0.2 s of scenario time is left out of the summary figures, but the CSV keeps
        // it.
        var body = _samples.Where(s => s.T > 0.2f).ToList();
        var worst = body.OrderByDescending(s => s.Score).First();
        var peakJerk = body.OrderByDescending(s => s.Jerk).First();
        float mean = body.Average(s => s.Score);
        // Takes index (int)(count * 0.95) in rising jerk order. For example, 50 samples give index
        // 47.
        float p95 = body.OrderBy(s => s.Jerk).ElementAt((int)(body.Count * 0.95f)).Jerk;
        // Invariant culture keeps the decimal point the same whatever the machine's locale.
        GD.Print(string.Create(CultureInfo.InvariantCulture,
                 $"BLENDCHECK {scenario.Name,-22} frames {body.Count,4}  " +
                 $"mean {mean,6:0.0}  peak {worst.Score,6:0.0} deg/s at {worst.T:0.00}s [{worst.State}] ({worst.Bone})  " +
                 $"jerk peak {peakJerk.Jerk,8:0} at {peakJerk.T:0.00}s [{peakJerk.State}] ({peakJerk.Bone})  p95 {p95,7:0}"));

        // What locomotion transitions cost: the pose speed just before and
        // just after each state switch.
        string prev = body[0].State;
        // A switch is any sample whose state differs from the state of the sample before it.
        for (int i = 1; i < body.Count; i++)
        {
            if (body[i].State == prev) continue;
            float t0 = body[i].T;
            // Highest score in the 0.25 s before the switch, or 0 if there is none.
            float before = body.Where(s => s.T < t0 && s.T >= t0 - 0.25f).Select(s => s.Score).DefaultIfEmpty(0).Max();
            var after = body.Where(s => s.T >= t0 && s.T < t0 + 0.25f).ToArray();
            float peakAfter = after.Select(s => s.Score).DefaultIfEmpty(0).Max();
            // Highest jerk among the first three samples at or after the switch.
            float atSwitch = after.Take(3).Select(s => s.Jerk).DefaultIfEmpty(0).Max();
            GD.Print(string.Create(CultureInfo.InvariantCulture,
                $"BLENDCHECK   switch {t0:0.00}s {prev}->{body[i].State}  pose speed before {before:0} after {peakAfter:0}  first-frames jerk {atSwitch:0}"));
            prev = body[i].State;
        }

        // The biggest jerks: where the motion was wrong, and for how long.
        // One number per run says how bad it was; this says what it was.
        var spikes = new List<float>();
        // Walks the samples from highest jerk down and keeps up to three that lie more than 0.3 s
        // from every one already kept, so one burst is reported once.
        foreach (var s in body.OrderByDescending(s => s.Jerk))
        {
            if (spikes.All(t => Mathf.Abs(t - s.T) > 0.3f))
            {
                spikes.Add(s.T);
                GD.Print(string.Create(CultureInfo.InvariantCulture,
                    $"BLENDCHECK   spike {s.T:0.00}s [{s.State}] jerk {s.Jerk:0} pose speed {s.Score:0.0} worst {s.Bone} {s.BoneSpeed:0}"));
                if (spikes.Count == 3) break;
            }
        }

        // One row per sample, including the first 0.2 s, with invariant formatting.
        var csv = new System.Text.StringBuilder("t,state,pose_speed,jerk,worst_bone,worst_speed\n");
        foreach (var s in _samples)
            csv.Append(System.FormattableString.Invariant($"{s.T:0.000},{s.State},{s.Score:0.0},{s.Jerk:0},{s.Bone},{s.BoneSpeed:0}\n"));
        // One file per scenario name, so running the same scenario again overwrites it.
        System.IO.File.WriteAllText(System.IO.Path.Combine(OutDir!, $"blend_{scenario.Name}.csv"), csv.ToString());

        if (scenario.Name == "turn_then_aim" && _aimSamples.Count > 0)
        {
            // The last windowed sample serves as the final aim pose for the angle traces.
            var last = _aimSamples.Last();
            // Each peak pairs the left and right bones. The spine peak takes the largest of the
            // three spine bones.
            float peakUpper = Mathf.Max(_aimSamples.Max(s => s.LuaSpeed), _aimSamples.Max(s => s.RuaSpeed));
            float peakFore = Mathf.Max(_aimSamples.Max(s => s.LlaSpeed), _aimSamples.Max(s => s.RlaSpeed));
            float peakHand = Mathf.Max(_aimSamples.Max(s => s.LhSpeed), _aimSamples.Max(s => s.RhSpeed));
            float peakSpine = Mathf.Max(_aimSamples.Max(s => s.SpineSpeed), Mathf.Max(_aimSamples.Max(s => s.ChestSpeed), _aimSamples.Max(s => s.UpperChestSpeed)));

            GD.Print(string.Create(CultureInfo.InvariantCulture,
                     $"BLENDCHECK turn_then_aim 1.5s window from {(_aimStartTime >= 0 ? _aimStartTime : 1.35f):0.00}s:\n" +
                     $"  Upper arm peak speed: LeftUpperArm {_aimSamples.Max(s => s.LuaSpeed):0.0} deg/s, RightUpperArm {_aimSamples.Max(s => s.RuaSpeed):0.0} deg/s (peak {peakUpper:0.0})\n" +
                     $"  Forearm peak speed:   LeftLowerArm {_aimSamples.Max(s => s.LlaSpeed):0.0} deg/s, RightLowerArm {_aimSamples.Max(s => s.RlaSpeed):0.0} deg/s (peak {peakFore:0.0})\n" +
                     $"  Hand peak speed:      LeftHand {_aimSamples.Max(s => s.LhSpeed):0.0} deg/s, RightHand {_aimSamples.Max(s => s.RhSpeed):0.0} deg/s (peak {peakHand:0.0})\n" +
                     $"  Spine peak speed:     Spine {_aimSamples.Max(s => s.SpineSpeed):0.0} deg/s, Chest {_aimSamples.Max(s => s.ChestSpeed):0.0} deg/s, UpperChest {_aimSamples.Max(s => s.UpperChestSpeed):0.0} deg/s (peak {peakSpine:0.0})"));

            // Each arm bone is compared with its own rotation in the last sample.
            var luaTrace = AngleTrace(s => s.LuaRot, last.LuaRot);
            var ruaTrace = AngleTrace(s => s.RuaRot, last.RuaRot);
            var llaTrace = AngleTrace(s => s.LlaRot, last.LlaRot);
            var rlaTrace = AngleTrace(s => s.RlaRot, last.RlaRot);
            var lhTrace = AngleTrace(s => s.LhRot, last.LhRot);
            var rhTrace = AngleTrace(s => s.RhRot, last.RhRot);

            GD.Print(string.Create(CultureInfo.InvariantCulture,
                     $"  Arm bone angles against final aim pose:\n" +
                     $"    LeftUpperArm:  start {luaTrace.first:0.0}°, max {luaTrace.max:0.0}°, end {luaTrace.last:0.0}°, reversal {luaTrace.reversal:0.0}°, monotone: {luaTrace.monotone}\n" +
                     $"    RightUpperArm: start {ruaTrace.first:0.0}°, max {ruaTrace.max:0.0}°, end {ruaTrace.last:0.0}°, reversal {ruaTrace.reversal:0.0}°, monotone: {ruaTrace.monotone}\n" +
                     $"    LeftLowerArm:  start {llaTrace.first:0.0}°, max {llaTrace.max:0.0}°, end {llaTrace.last:0.0}°, reversal {llaTrace.reversal:0.0}°, monotone: {llaTrace.monotone}\n" +
                     $"    RightLowerArm: start {rlaTrace.first:0.0}°, max {rlaTrace.max:0.0}°, end {rlaTrace.last:0.0}°, reversal {rlaTrace.reversal:0.0}°, monotone: {rlaTrace.monotone}\n" +
                     $"    LeftHand:      start {lhTrace.first:0.0}°, max {lhTrace.max:0.0}°, end {lhTrace.last:0.0}°, reversal {lhTrace.reversal:0.0}°, monotone: {lhTrace.monotone}\n" +
                     $"    RightHand:     start {rhTrace.first:0.0}°, max {rhTrace.max:0.0}°, end {rhTrace.last:0.0}°, reversal {rhTrace.reversal:0.0}°, monotone: {rhTrace.monotone}"));
        }
    }
}
