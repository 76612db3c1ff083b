using System.Linq;
using Godot;

namespace Zalteno.Core.Debug
{
	public partial class CaptureHarness : Node
	{
		public async override void _Process(double delta)
		{
			if (_done)
				return;

			// Hold requests until the world has drawn at least once.
			if (_awaitWorld && !_worldShown && !WorldShown((float)delta))
				return;
			// Time only starts counting once the world wait is over, so every scheduled time in
			// the run is measured from the first drawn world frame.
			_elapsed += (float)delta;

			// Keep the requested keys held for as long as the run goes on.
			foreach (var action in _press)
			{
				// Pressing only when not already held avoids a fresh press every frame; unknown
				// action names are skipped.
				if (InputMap.HasAction(action) && !Input.IsActionPressed(action))
					Input.ActionPress(action);
			}

			RunTaps();
			MoveMouse();
			TurnMouse((float)delta);
			RunClicks();
			StageWildlife((float)delta);
			RunHoldPress();
			RunInputScript();
			RunCraftRequest();
			RunTreeFell();
			RunDigCheck();
			RunCutCheck();
			RunTrunkTrace();
			RunUnequipAndLeave();
			RunCrowdShoot();
			AimDoorGunAtTree();
			RunTownWreck();
			// Roll a ground-dust emitter over the terrain: offset from the player by
			// (x, z), held at a height above the ground, fed at a rate and moved at a speed.
			if (_dustAt != null && _elapsed > 2f)
			{
				if (_dustLab == null)
				{
					_dustLab = Zalteno.Core.Vehicles.GroundDust.Create("DustLab", 36, 2.4f, 2f);
					_dustLab.EmissionShape = Godot.CpuParticles3D.EmissionShapeEnum.Box;
					_dustLab.EmissionBoxExtents = new Vector3(0.18f, 0.05f, 0.15f);
					_dustLab.Direction = new Vector3(0f, 0.45f, 1f);
					_dustLab.Spread = 30f;
					_dustLab.InitialVelocityMin = 0.6f;
					_dustLab.InitialVelocityMax = 2.2f;
					_dustLab.Gravity = new Vector3(0f, 0.25f, 0f);
					_dustLab.DampingMin = 1.2f;
					_dustLab.DampingMax = 2.4f;
					GetTree().Root.AddChild(_dustLab);

					var local = Zalteno.Core.Actor.Player.PlayerController.Local;
					// Index 1 is the height above ground, not a y offset; indices 3 and 4 are feed
					// rate (default 1) and speed (default 5).
					var wheel = (local != null ? local.GlobalPosition : Vector3.Zero) + new Vector3(_dustAt[0], 0f, _dustAt[2]);
					// With no world, the ground counts as height 0.
					float ground = Zalteno.Core.World.WorldRuntime.Current?.HeightAt((float)wheel.X, (float)wheel.Z) ?? 0f;
					_dustLab.GlobalPosition = new Vector3(wheel.X, ground + _dustAt[1], wheel.Z);
				}

				// Moves along -Z at speed per second: 5 at 60 fps is about 0.083 per frame.
				var at = _dustLab.GlobalPosition + new Vector3(0f, 0f, -(_dustAt.Length > 4 ? _dustAt[4] : 5f) * (float)delta);
				_dustLab.GlobalPosition = at;
				var (color, tint) = Zalteno.Core.Vehicles.GroundDust.SurfaceAt(at);
				_dustLab.Feed(_dustAt.Length > 3 ? _dustAt[3] : 1f, color, tint, (float)delta);
			}

			// Sample the probe once the world has had a moment to settle.
			if (_probe && _elapsed > 1f)
				ProbeSample();

			// Frame a vehicle, from a seat or from a fixed offset in its own space,
			// preferring one that has someone aboard.
			if (_camVehicle != null || _camSeat != null)
			{
				var field = Zalteno.Core.Vehicles.VehicleField.Current;
				if (field != null && field.Count > 0)
				{
					var aircraft = field.Vehicles.FirstOrDefault(v => v.Seats.Any(s => !s.IsFree)) ?? field.Vehicles.FirstOrDefault();
					if (aircraft != null)
					{
						if (_freeCam == null)
						{
							_freeCam = new Camera3D { Name = "CaptureFreeCam", Far = 32000f, Fov = 60f };
							GetTree().Root.AddChild(_freeCam);
						}
						var world = aircraft.GetGlobalTransformInterpolated();
						Vector3 position, target;
						if (_camSeat != null)
						{
							var seat = aircraft.Seats.FirstOrDefault(s => !s.IsFree);
							var cockpit = seat != null ? seat.Local.Origin : Vector3.Zero;
							position = world * (cockpit + new Vector3(0f, _camSeat[0], 0f));
							// Looks 3 m along the seat's forward (-Z), dropped by index 1, 0.2 by
							// default.
							target = position + world.Basis * new Vector3(0f, _camSeat.Length > 1 ? -_camSeat[1] : -0.2f, -3f);
						}
						else
						{
							position = world * new Vector3(_camVehicle[0], _camVehicle[1], _camVehicle[2]);
							// Target indices are 5 for x, 3 for y and 4 for z, all in the
							// vehicle's own space.
							target = world * new Vector3(_camVehicle.Length > 5 ? _camVehicle[5] : 0f,
								_camVehicle.Length > 3 ? _camVehicle[3] : DefaultFirstTapAt,
								_camVehicle.Length > 4 ? _camVehicle[4] : 0f);
						}
						_freeCam.LookAtFromPosition(position, target, Vector3.Up);
						_freeCam.MakeCurrent();
						// Skips the fixed-point, sun, moon and angle framings so only one framing
						// drives the view this frame; the aim and everything after it still run.
						goto skipPlayerCam;
					}
				}
			}

			// Frame the player from a free camera placed relative to her own facing.
			if (_camPlayer != null)
			{
				var local = FindLocalPlayer();
				if (local != null)
				{
					// Turn first-person mode off so the player's body is drawn
					// for this framing.
					local.SetFirstPersonVisuals(false);
					var rig = PlayerRig();
					if (rig != null && rig.IsFirstPerson)
						rig.SetFirstPerson(false);
					if (_freeCam == null)
					{
						_freeCam = new Camera3D { Name = "CaptureFreeCam", Far = 1000f, Fov = 50f };
						GetTree().Root.AddChild(_freeCam);
					}
					// Offsets are along the model's Z axis, its right and up, so a
					// framing names the same side of her whichever way she faces.
					var model = local.Model;
					// Without a model, the view direction is flattened to the horizontal so the
					// offsets stay level.
					var facing = model != null ? model.GlobalBasis.Z : new Vector3(local.ViewDirection.X, 0f, local.ViewDirection.Z).Normalized();
					var right = Vector3.Up.Cross(facing).Normalized();
					var from = local.GlobalPosition;
					// Camera offsets are right, up and along facing; indices 3 to 5 give the
					// target height (default 1.15), lateral and forward offsets.
					var position = from + right * _camPlayer[0] + Vector3.Up * _camPlayer[1] + facing * _camPlayer[2];
					var height = _camPlayer.Length > 3 ? _camPlayer[3] : 1.15f;
					var lateral = _camPlayer.Length > 4 ? _camPlayer[4] : 0f;
					var forward = _camPlayer.Length > 5 ? _camPlayer[5] : 0f;
					var target = from + right * lateral + Vector3.Up * height + facing * forward;
					_freeCam.LookAtFromPosition(position, target, Vector3.Up);
					_freeCam.MakeCurrent();
					goto skipPlayerCam;
				}
			}

			// A free camera at a fixed point and angle, for a terrain capture with nothing to aim at.
			if (_camAt != null || (_tentView && TentViewCam()))
			{
				// Far plane sized to the camera's altitude.
				if (_freeCam == null)
				{
					_freeCam = new Camera3D
					{
						Name = "CaptureFreeCam",
						Far = Zalteno.Core.Actor.Player.ThirdPersonCamera.FarForAltitude(32000f, _camAt[1]),
					};
					GetTree().Root.AddChild(_freeCam);
				}

				// Glide along (dx, dz) between a start and an end time.
				var glide = _camGlide;
				// Glide is (dx, dz, start, end), with the offset scaled by seconds walked; start 2
				// and end 6 at 4 s gives 2 × (dx, dz). An end before the start never moves.
				var walked = glide != null
					? Godot.Mathf.Clamp(_elapsed - glide[2], 0f, Godot.Mathf.Max(glide[3] - glide[2], 0f))
					: 0f;
				_freeCam.GlobalPosition = new Vector3(
					_camAt[0] + walked * (_camGlide?[0] ?? 0f),
					_camAt[1],
					_camAt[2] + walked * (_camGlide?[1] ?? 0f));
				// The camera-at array is x, y, z, yaw, pitch in degrees: index 4 goes to X
				// rotation and index 3 to Y.
				_freeCam.GlobalRotation = new Vector3(Godot.Mathf.DegToRad(_camAt[4]), Godot.Mathf.DegToRad(_camAt[3]), 0f);
				_freeCam.MakeCurrent();
			}
			else if (_lookSun)
			{
				// Face the player's own camera into the sun, from her eyes.
				var rig = PlayerRig();
				if (rig != null)
				{
					var sun = Zalteno.Core.World.Sky.CelestialController.Instance?.SunDirection ?? Vector3.Up;
					rig.LookAtDirection(sun);
					rig.SetDistance(0f);
				}
			}
			else if (_lookMoon)
			{
				// Face the moon, aimed a little below it.
				var rig = PlayerRig();
				if (rig != null)
				{
					var moon = Zalteno.Core.World.Sky.CelestialController.Instance?.MoonDirection ?? Vector3.Up;
					var shaft = (moon + Vector3.Down * 0.35f).Normalized();
					rig.LookAtDirection(shaft);
					rig.SetDistance(3f);
				}
			}
			else if (_camAngles.HasValue)
			{
				// Switch angles at the given times, then keep the current one on every
				// frame so the view does not drift before the capture.
				foreach (var (at, angles) in _camAnglesAt)
				{
					// Each due entry overwrites the last, so the last due entry in list order
					// wins.
					if (_elapsed >= at)
						_camAngles = angles;
				}
				var rig = PlayerRig();
				if (rig != null)
				{
					rig.SetAngles(
						(float)Godot.Mathf.DegToRad(_camAngles.Value.X + _camSpin * _elapsed),
						(float)Godot.Mathf.DegToRad(_camAngles.Value.Y));
					rig.SetDistance(_camDistance);
					// Match first person to the request.
					if (_firstPerson && !rig.IsFirstPerson)
						rig.SetFirstPerson(true);
					else if (!_firstPerson && _camDistance > 0f && rig.IsFirstPerson)
						rig.SetFirstPerson(false);
				}
			}

			skipPlayerCam:
			// Hold the free aim at the latest angles whose time has come.
			if (_aimAt.Count > 0)
			{
				var rig = PlayerRig();
				if (rig != null)
				{
					Vector3? aim = null;
					foreach (var (at, angles) in _aimAt)
					{
						if (_elapsed >= at)
							aim = angles;
					}
					if (aim.HasValue)
						rig.SetFreeAim(
							(float)Godot.Mathf.DegToRad(aim.Value.X),
							(float)Godot.Mathf.DegToRad(aim.Value.Y),
							(float)Godot.Mathf.DegToRad(aim.Value.Z));
				}
			}

			RunTimedKills();
			TakeSeriesShots();

			if (_noGrass)
			{
				var grass = Zalteno.Core.World.WorldRuntime.Current?.GetNodeOrNull<Node3D>("Grass");
				if (grass != null && grass.Visible)
					grass.Visible = false;
			}

			// Hide the named nodes for the rest of the run, looking them up again
			// every 60 frames so nodes that appear later are caught too.
			if (_hideNodes.Length > 0)
			{
				// Hiding starts on the first frame whose count is a multiple of 60; until then the
				// list may be empty.
				if (Godot.Engine.GetProcessFrames() % 60 == 0)
				{
					_hiding.Clear();
					foreach (var pattern in _hideNodes)
					{
						// A leading `!` stops the node processing instead of hiding it.
						var keepInTree = pattern.StartsWith('!');
						// Owned is false, so nodes created at runtime without an owner are matched
						// too.
						var found = GetTree().Root.FindChildren(
							keepInTree ? pattern[1..] : pattern, "", true, false);
						foreach (var node in found)
						{
							if (keepInTree)
							{
								ReportProcessing(node);
								node.ProcessMode = ProcessModeEnum.Disabled;
							}
							else
								_hiding.Add(node);
						}
					}
				}
				foreach (var node in _hiding)
				{
					// A node freed since the last lookup stays in the list until the next refresh,
					// so it is skipped here.
					if (!GodotObject.IsInstanceValid(node))
						continue;
					if (node is CanvasItem item)
					{
						if (item.Visible) item.Visible = false;
					}
					else if (node is CanvasLayer layer)
						layer.Visible = false;
					else if (node is Node3D spatial)
						spatial.Visible = false;
				}
			}

			// Strip the hud for a clean frame. The screen effects stay visible unless
			// they are turned off too, in which case they also stop processing.
			if (_noHud)
			{
				// Runs every frame, so layers added later are hidden as well.
				foreach (var node in GetTree().Root.FindChildren("*", "CanvasLayer", true, false))
				{
					if (_noScreenFx && node is Zalteno.Core.Client.ScreenFx.ScreenEffects effects)
						effects.ProcessMode = ProcessModeEnum.Disabled;

					// The screen-effects layer is hidden only when screen effects are turned off;
					// all other canvas layers always are.
					if (_noScreenFx || !(node is Zalteno.Core.Client.ScreenFx.ScreenEffects))
						((CanvasLayer)node).Visible = false;
				}
			}

			// Sample only the steady part of the window, after the world has loaded.
			if (_elapsed > _hold * 0.5f)
			{
				var sample = Engine.GetFramesPerSecond();
				_fpsMin = System.Math.Min(_fpsMin, sample);
				_fpsSum += sample;
				_fpsCount++;

				// Frame-to-frame gap, for the frame-time histogram.
				var now = Godot.Time.GetTicksUsec();
				// The first sampled frame has no earlier tick and records no gap, so N samples
				// give N-1 frame times.
				if (_frameTickUs != 0)
					_frameMs.Add((now - _frameTickUs) / 1000f);
				_frameTickUs = now;

				// GPU and per-frame counts, alongside the frame-rate, so the report shows
				// whether a drop is the renderer or the simulation around it.
				var rid = GetViewport().GetViewportRid();
				_gpuMsSum += RenderingServer.ViewportGetMeasuredRenderTimeGpu(rid);
				_primitivesSum += Performance.GetMonitor(Performance.Monitor.RenderTotalPrimitivesInFrame);
				_cpuRenderSum += RenderingServer.ViewportGetMeasuredRenderTimeCpu(rid);
				_drawCallsSum += Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame);
				_objectsSum += Performance.GetMonitor(Performance.Monitor.RenderTotalObjectsInFrame);
				_processMsSum += Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000.0;
				_physicsTickMsSum += Performance.GetMonitor(Performance.Monitor.TimePhysicsProcess) * 1000.0;
				var ticksAt = Godot.Engine.GetPhysicsFrames();
				// The first sample adds no ticks but is still counted, so ticks per frame divides
				// by every sampled frame.
				_physicsTicksSum += _physicsFramesAt == 0 ? 0 : ticksAt - _physicsFramesAt;
				_physicsFramesAt = ticksAt;
			}

			if (_elapsed < _hold)
				return;

			// _done and SetProcess(false) are set before the checks and the await below, so a
			// frame arriving during the screenshot wait returns at once and the closing steps run
			// only once.
			_done = true;
			SetProcess(false);

			// Release every key the harness held.
			foreach (var action in _press)
			{
				if (InputMap.HasAction(action))
					Input.ActionRelease(action);
			}
			RunBagChecks();
			RunTreeChecks();
			RunStoneChecks();
			RunDepositChecks();
			if (_buildCheck)
			{
				var local = FindLocalPlayer();
				if (local != null)
				{
					Zalteno.Core.Debug.Checks.BuildChecks.Run(local);
				}
			}
			ReportCrafting();
			ReportWildlife();
			ReportState();
			ProbeReport();

			// Report the joint bends of every ragdoll.
			foreach (var node in GetTree().Root.FindChildren("Ragdoll", "", true, false))
			{
				if (node is Zalteno.Core.Actor.Rigging.Ragdoll rag)
				{
					var (worst, label) = rag.MeasureBends(8f);
					// Names the node three parents above the ragdoll; a worst value of 0 prints
					// OK.
					GD.Print($"CAPTURE ragdoll {rag.GetParent()?.GetParent()?.GetParent()?.Name}: {(worst == 0 ? "OK" : "OVER")} — {label}");
				}
			}

			if (_fpsCount > 0)
			{
				GD.Print($"CAPTURE fps avg={_fpsSum / _fpsCount:F0} min={_fpsMin:F0} over {_fpsCount} frames");
				GD.Print($"CAPTURE gpu avg={_gpuMsSum / _fpsCount:F2} ms, primitives avg={_primitivesSum / _fpsCount:F0}, render cpu avg={_cpuRenderSum / _fpsCount:F2} ms, draw calls avg={_drawCallsSum / _fpsCount:F0}, objects avg={_objectsSum / _fpsCount:F0}, worst process avg={_processMsSum / _fpsCount:F2} ms, worst physics tick avg={_physicsTickMsSum / _fpsCount:F2} ms x {_physicsTicksSum / _fpsCount:F2} a frame");
				// The frame-time histogram the average above hides: an occasional stall
				// barely moves the average but shows up here.
				if (_frameMs.Count > 0)
				{
					// The counts are taken before sorting, which does not change them.
					int over8 = _frameMs.Count(f => f > 8.8f);
					int over16 = _frameMs.Count(f => f > 16.7f);
					int over25 = _frameMs.Count(f => f > 25f);
					_frameMs.Sort();
					// With 200 sorted gaps, p50 is index 100 and p99 is index 198; with 100 gaps,
					// p99 is index 99, the maximum.
					GD.Print($"CAPTURE frametime p50={_frameMs[_frameMs.Count / 2]:F2} p99={_frameMs[(int)(_frameMs.Count * 0.99f)]:F2} max={_frameMs[^1]:F2} ms; frames over 8.8 ms (a missed 120 Hz): {over8} of {_frameMs.Count}, over 16.7: {over16}, over 25: {over25}");
				}
				var grass = Zalteno.Core.World.WorldRuntime.Current?.Grass;
				if (grass != null)
					GD.Print($"CAPTURE grass instances={grass.InstanceCount} in {grass.TileCount} tiles, blades~{grass.InstanceCount * 14}");
				var tree = Zalteno.Core.World.WorldRuntime.Current?.Trees;
				if (tree != null)
					GD.Print($"CAPTURE trees near={tree.InstanceCount} in {tree.TileCount} tiles, impostors={tree.Impostors?.InstanceCount ?? 0} in {tree.Impostors?.TileCount ?? 0} tiles");
			}

			// No renderer means no viewport image to save. Say so rather than
			// wait on a FramePostDraw that will never fire.
			if (DisplayServer.GetName() == "headless")
			{
				GD.Print("CAPTURE skipped: headless run has no renderer");
				GetTree().Quit();
				return;
			}

			if (_shotPath.Length > 0)
			{
				// Wait until the frame has finished drawing, so the saved image is the
				// completed render.
				await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
				var image = GetViewport().GetTexture().GetImage();
				GD.Print($"CAPTURE shot={_shotPath} result={image.SavePng(_shotPath)}");

				if (_solarPanel != 0)
				{
					var batteries = Zalteno.Core.World.Building.BuildField.Current?.ChestContents(_solarPanel);
					if (batteries != null)
					{
						var gameHours = ((Zalteno.Core.World.Sky.TimeManager.Instance?.TotalInGameSeconds ?? 0.0) - _solarFrom) / 3600.0;
						var lit = Zalteno.Core.World.Building.BuildField.Current?.ChargeLampLit(_solarPanel) ?? false;
						// Condition is shown as a percent, so 0.5 prints 50.000%. In-game seconds
						// since the start mark become hours: 7200 s gives 2.00 h.
						GD.Print($"CAPTURE solar-check: battery at {(batteries[0] is { } cell ? cell.Condition * 100f : (float?)null):0.000}% after {gameHours:0.00} in-game h, lamp {(lit ? "lit" : "dark")}");
					}
				}
			}

			GetTree().Quit();
		}
	}
}
