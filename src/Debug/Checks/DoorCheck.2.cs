using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Towns;

namespace Zalteno.Core.Debug.Checks;

/// <summary>Stand outside a settlement house, open the door, walk in, report how far in the
/// player got against the house's own numbers, then look at the window from outside. Takes
/// whichever house is nearest the player's start.</summary>
public sealed partial class DoorCheck : Node
{
	public required PlayerController Player { get; init; }
	public bool Stay { get; init; }
	/// <summary>Which house type to find. Empty takes the nearest one-storey house.</summary>
	public string HouseType { get; init; }
	private const float Seconds = 5f;

	private SettlementBuilding _house;
	private float _elapsed;
	/// <summary>
	/// Starts at the lowest float so the first physics frame always sets it, even when the player
	/// begins well outside.
	/// </summary>
	private float _deepest = float.MinValue;
	private Vector3 _start;
	private long _doorId;
	/// <summary>Walk a closed door first, to check it stops you.</summary>
	private bool _shutWalk = true;
	private const float ShutSeconds = 3f;
	private bool _openShot;

	public override void _Ready()
	{
		World.WorldRuntime world = WorldRuntime.Current;
		if (world == null)
		{
			QueueFree();
			return;
		}
		float spawnX = Player.GlobalPosition.X, spawnZ = Player.GlobalPosition.Z;
		float best = float.MaxValue;
		foreach (SettlementBuilding b in world.Field.Civil.Buildings)
		{
			bool wanted = string.IsNullOrEmpty(HouseType)
				? b.Type is "cottage" or "cabin" or "longhouse" or "shed" or "shop"
					or "stonehouse" or "storehouse"
				: b.Type == HouseType;
			if (!wanted)
			{
				continue;
			}
			float dx = b.X - spawnX, dz = b.Z - spawnZ;
			float d = dx * dx + dz * dz;
			if (d < best)
			{
				best = d;
				_house = b;
			}
		}
		if (_house == null)
		{
			GD.PrintErr("DOORCHECK no " + (HouseType ?? "one-storey") + " house in this world");
			QueueFree();
			return;
		}
		Vector3 doorway = new(_house.X, 0f, _house.Z);
		// The first doorway piece sets both the stand point and the door id; without one the house
		// centre is used and _doorId stays 0.
		for (int k = 0; k < _house.Pieces.Length; k++)
		{
			PiecePlacement p = _house.Pieces[k];
			if (SettlementDoor.IsDoorway(p.Piece))
			{
				doorway = new Vector3(p.X, 0f, p.Z);
				_doorId = SettlementDoor.Pack(_house.Id, k);
				break;
			}
		}
		BuildField field = BuildField.Current;
		// A door left open from an earlier run would let the shut-door walk pass, so it is closed
		// first.
		if (field != null && field.IsSettlementDoorOpen(_doorId))
		{
			field.ServerToggleSettlementDoor(_doorId);
		}
		Vector3 forward = new(_house.ForwardX, 0f, _house.ForwardZ);
		// Six metres out along the house's forward, which the depth sum treats as the front; the
		// 0.3 m lift keeps the player from spawning into the ground.
		Vector3 g = doorway + forward * 6f;
		g.Y = world.HeightAt(g.X, g.Z) + 0.3f;
		_start = g;
		Player.GlobalPosition = g;
		Player.Velocity = Vector3.Zero;
		if (GetTree().Root.FindChild("PlayerCamera", true, false) is ThirdPersonCamera camera)
		{
			// Yaw from Atan2(ForwardX, ForwardZ) turns the camera along the house's forward axis.
			camera.SetAngles(Mathf.Atan2(_house.ForwardX, _house.ForwardZ), Mathf.DegToRad(-10f));
		}
		Input.ActionPress("move_forward");
		GD.Print($"DOORCHECK {_house.Type} #{_house.Id} at ({_house.X:0}, {_house.Z:0}), floor {_house.FloorY:0.00}, " +
				$"starting {g.Snapped(Vector3.One * 0.1f)}");
	}

	/// <summary>How far past the front wall the player's feet are - negative is standing
	/// outside (or on the threshold), positive is in.</summary>
	public override void _PhysicsProcess(double delta)
	{
		if (_house == null)
		{
			return;
		}
		_elapsed += (float)delta;
		Vector3 p = Player.GlobalPosition;
		// u is the signed distance along the house's forward axis from its centre; with the front
		// wall at Depth/2, Depth/2 - u is how far past that wall the feet are. Example: Depth 6, u
		// 4 gives -1, a metre outside.
		float u = (p.X - _house.X) * _house.ForwardX + (p.Z - _house.Z) * _house.ForwardZ;
		_deepest = Mathf.Max(_deepest, _house.Depth * 0.5f - u);

		if (_shutWalk)
		{
			if (_elapsed < ShutSeconds)
			{
				return;
			}
			// Under 0.3 m past the wall counts as held by the shut door.
			GD.Print($"DOORCHECK shut door {(_deepest < 0.3f ? "held" : "LET THROUGH")}: got {_deepest:0.00} m in");
			Shot("doorcheck_shut");
			bool opened = BuildField.Current?.ServerToggleSettlementDoor(_doorId) == true
					&& BuildField.Current.IsSettlementDoorOpen(_doorId);
			GD.Print($"DOORCHECK door {_doorId} {(opened ? "opened" : "did NOT open")}");
			_shutWalk = false;
			// The depth and clock restart and the player goes back to the start, so the open-door
			// walk is measured on its own.
			_elapsed = 0f;
			_deepest = float.MinValue;
			Player.GlobalPosition = _start;
			Player.Velocity = Vector3.Zero;
			return;
		}

		// Take the open-door shot before the player is inside.
		if (!_openShot && _elapsed > 0.6f)
		{
			_openShot = true;
			Shot("doorcheck_open");
		}

		// True once per quarter second: the quarter index of this frame's end differs from the one
		// at its start, so the log and shots run about four times a second whatever the frame
		// rate.
		if (Mathf.FloorToInt(_elapsed * 4f) != Mathf.FloorToInt((_elapsed - (float)delta) * 4f))
		{
			if (GetTree().Root.FindChild("PlayerCamera", true, false) is ThirdPersonCamera c0 && c0.Camera is Camera3D cam)
			{
				GD.Print($"DOORCHECK walk {_elapsed:0.00}s: player {(_deepest > 0f ? "in" : "out")} " +
						$"{_deepest:0.00} m, camera {(Inside(cam.GlobalPosition) ? "inside" : "OUTSIDE")}");
				if (_deepest > 0f)
				{
					Shot($"doorcheck_walk{Mathf.RoundToInt(_elapsed * 100f):000}");
				}
			}
		}
		if (_elapsed < Seconds)
		{
			return;
		}
		Input.ActionRelease("move_forward");
		// Only more than 0.8 m past the front wall counts as entered, so standing on the threshold
		// does not.
		bool entered = _deepest > 0.8f;
		GD.Print($"DOORCHECK {(entered ? "entered" : "BLOCKED")}: got {_deepest:0.00} m in past the front wall " +
				$"(house is {_house.Depth:0.0} m deep), standing at y {p.Y:0.00}");
		SetPhysicsProcess(false);
		if (Stay)
		{
			ReportArm();
			return;
		}
		LookAtWindow();
	}

	private void Shot(string name)
	{
		// With no rendered viewport a shot is skipped, though the log lines still print.
		if (LaunchOptions.Headless)
		{
			return;
		}
		string path = ProjectSettings.GlobalizePath("user://" + name + ".png");
		GetViewport().GetTexture().GetImage().SavePng(path);
		GD.Print("DOORCHECK shot " + path);
	}

	/// <summary>The camera arm can reach past the wall once the player turns - sweep the orbit
	/// angles and cast a ray from the arm's pivot to where the camera ends up, to see whether
	/// a wall is between them.</summary>
	private void ReportArm()
	{
		_sweep = 0;
		SetProcess(true);
	}

	/// <summary>Up and down as well as around - a view that only ever knows the walk-by height
	/// would pass every yaw and still be wrong the moment the camera rests higher.</summary>
	private static readonly float[] SweepPitches = { -60f, -10f, 35f };

	private int _sweep = -1;
	private int _sweepFrames;
	private float _spun;
	private int _spinFrames;
	private int _spinThrough;

	public override void _Process(double delta)
	{
		// Twelve yaws 30 degrees apart for each pitch. _sweep runs 0 to 35 for the ray sweep,
		// equals 36 while spinning, and -1 or anything past 36 leaves this method idle.
		int frames = 12 * SweepPitches.Length;
		if (_sweep == frames)
		{
			Spin((float)delta);
			return;
		}
		if (_sweep < 0 || _sweep > frames)
		{
			return;
		}
		if (GetTree().Root.FindChild("PlayerCamera", true, false) is not ThirdPersonCamera camera
				|| camera.GetNodeOrNull<SpringArm3D>("Pitch/SpringArm3D") is not SpringArm3D arm)
		{
			_sweep = -1;
			return;
		}
		int degrees = (_sweep % 12) * 30;
		float pitch = SweepPitches[_sweep / 12];
		if (_sweepFrames == 0)
		{
			camera.SetAngles(Mathf.DegToRad(degrees), Mathf.DegToRad(pitch));
		}
		// Each pose is held twelve frames before sampling so the spring arm can settle at its new
		// length.
		if (++_sweepFrames < 12)
		{
			return;
		}
		Vector3 pivot = arm.GlobalPosition;
		Vector3 flag = arm.GetChild<Node3D>(0).GlobalPosition;
		RayHit wall = Rays.Cast(camera.GetWorld3D().DirectSpaceState, pivot, flag, arm.CollisionMask);
		bool outside = !Inside(flag);
		GD.Print($"DOORCHECK yaw {degrees,3} pitch {pitch,3:0}: arm {camera.ArmReach:0.00} of {arm.SpringLength:0.00} m, " +
				$"camera {(outside ? "OUTSIDE" : "inside")} at {flag.Snapped(Vector3.One * 0.01f)}, " +
				$"{(wall.Collided ? $"WALL between at {wall.Position.Snapped(Vector3.One * 0.01f)}" : "clear")}");
		string path = ProjectSettings.GlobalizePath($"user://doorcheck_yaw{degrees:000}_p{pitch:+00;-00}.png");
		if (!LaunchOptions.Headless)
		{
			GetViewport().GetTexture().GetImage().SavePng(path);
		}
		_sweep++;
		_sweepFrames = 0;
	}

	/// <summary>Turn around with the camera indoors, checking every pose against the walls
	/// physics back-face-culls: the ray pass hits the outside of a wall and reads fine, but
	/// the camera is the one the player sees - and from inside, a wall viewed from its
	/// back-faces canvas is see-through. Four turns at one height.</summary>
	private void Spin(float dt)
	{
		if (GetTree().Root.FindChild("PlayerCamera", true, false) is not ThirdPersonCamera camera
				|| camera.Camera is not Camera3D eye)
		{
			_sweep = -1;
			return;
		}
		// 540 degrees a second reaches the 1440 stop, four full turns, in about 2.7 seconds;
		// frames are counted so the report is a fraction of the frames actually sampled.
		_spun += 540f * dt;
		_spinFrames++;
		camera.SetAngles(Mathf.DegToRad(_spun), Mathf.DegToRad(-10f));
		// Everything the camera writes is final once this frame has run.
		Callable.From(() =>
		{
			Vector3 aim = Player.GlobalPosition + Vector3.Up * 1.6f;
			RayHit wall = Rays.Cast(camera.GetWorld3D().DirectSpaceState, aim, eye.GlobalPosition,
					camera.CollisionMask, Player.GetRid());
			if (wall.Collided || !Inside(eye.GlobalPosition))
			{
				_spinThrough++;
			}
		}).CallDeferred();
		if (_spun >= 1440f)
		{
			GD.Print($"DOORCHECK spin: camera behind a wall or outside in {_spinThrough} of {_spinFrames} frames");
			_sweep++;
		}
	}

	private bool Inside(Vector3 at)
	{
		SettlementBuilding b = _house;
		float dx = at.X - b.X, dz = at.Z - b.Z;
		float u = dx * b.ForwardX + dz * b.ForwardZ;
		// r is the sideways offset, the same offset turned a quarter turn; with u it gives the
		// point in the house's own axes, tested against half the depth and half the width.
		float r = dx * b.ForwardZ - dz * b.ForwardX;
		return Mathf.Abs(u) < b.Depth * 0.5f && Mathf.Abs(r) < b.Width * 0.5f;
	}

	/// <summary>Stand two metres out in front of the window piece and render.</summary>
	private void LookAtWindow()
	{
		foreach (PiecePlacement p in _house.Pieces)
		{
			if (p.Piece.EndsWith("window"))
			{
				Vector3 fwd = new(p.ForwardX, 0f, p.ForwardZ);
				Vector3 target = new(p.X, p.Y + 1.3f, p.Z);
				// The pane's recorded facing does not always point away from the house.
				Vector3 toHouse = new(p.X - _house.X, 0f, p.Z - _house.Z);
				// Flips the facing to point away from the house centre, so the camera ends up
				// outside the pane.
				if (fwd.Dot(toHouse) < 0f)
				{
					fwd = -fwd;
				}
				var cam = new Camera3D { Name = "WindowView", Fov = 60f };
				GetTree().CurrentScene.AddChild(cam);
				cam.GlobalPosition = target + fwd * 2f + Vector3.Up * 0.15f;
				cam.LookAt(target, Vector3.Up);
				cam.Current = true;
				GD.Print($"DOORCHECK looking at {p.Piece} from 2 m");
				return;
			}
		}
	}
}
