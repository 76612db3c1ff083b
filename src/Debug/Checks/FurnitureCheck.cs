/*
 * Moves the player into the settlement building nearest to them, optionally restricted to one
 * type, and adds a camera high in a room corner that looks back across the interior. It then logs
 * what the furnishing pass produced for that building. Each frame _Process makes this camera
 * current again and advances _stage. After 3 s it saves a screenshot, then toggles alternating
 * compartments through FurnitureField. After 5.5 s it saves a second screenshot. The node frees
 * itself if there is no world or no matching building.
 */
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World;
using Zalteno.Core.World.Furniture;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.Debug.Checks;

/// <summary>Runtime inspection of furnished houses.</summary>
/// <remarks>
///  Walks the player to the nearest settlement building (of <see cref="HouseType"/>
///  when given), prints what the furnishing pass decided, toggles every other
///  furnished compartment and grabs a shot through a camera inside the room
///  before and after.</remarks>
public sealed partial class FurnitureCheck : Node
{
	public required PlayerController Player { get; init; }

	/// <summary>The building type to inspect; null means the nearest building.</summary>
	public string? HouseType { get; init; }

	SettlementBuilding?   _house;
	Camera3D?             _eye;
	float                 _elapsed;
	/// <summary>
	/// 0 before the first shot, 1 after the toggles, 2 once both shots are taken; each stage runs
	/// once.
	/// </summary>
	int                   _stage;

	public override void _Ready()
	{
		var world = WorldRuntime.Current;

		if (world is null)
		{
			QueueFree();
			return;
		}

		var all    = world.Field.Civil.Buildings;
		var origin = Player.GlobalPosition;
		var bestSq = float.MaxValue;

		foreach (var building in all)
		{
			// Squared horizontal distance; comparing squares gives the same nearest building
			// without a square root.
			var d = (float)((building.X - origin.X) * (building.X - origin.X)
			              + (building.Z - origin.Z) * (building.Z - origin.Z));

			if (HouseType is not null && building.Type != HouseType) continue;

			if (d < bestSq) { bestSq = d; _house = building; }
		}

		if (_house is null)
		{
			GD.PrintErr("FURNCHECK no house");
			QueueFree();
			return;
		}

		var forward = new Vector3(_house.ForwardX, 0f, _house.ForwardZ);
		// Forward turned a quarter turn in the XZ plane; for example, forward (1, 0) gives side
		// (0, -1).
		var side    = new Vector3(_house.ForwardZ, 0f, -_house.ForwardX);
		var floor   = new Vector3(_house.X, _house.FloorY, _house.Z);

		// Places the player 0.9 m short of the forward wall along the centre line, 0.1 m above the
		// floor.
		Player.GlobalPosition = floor + forward * (_house.Depth * 0.5f - 0.9f) + Vector3.Up * 0.1f;
		Player.Velocity       = Vector3.Zero;

		// Eye point 0.45 m in from both the forward and the side wall, 1.85 m up, aimed at a low
		// point toward the opposite back corner.
		var look  = floor + forward * (_house.Depth * 0.5f - 0.45f) + side * (_house.Width * 0.5f - 0.45f) + Vector3.Up * 1.85f;
		_eye = new Camera3D { Fov = 95f, Near = 0.05f };
		AddChild(_eye);
		_eye.LookAtFromPosition(look, floor - forward * (_house.Depth * 0.3f) - side * (_house.Width * 0.25f) + Vector3.Up * 0.4f);
		_eye.MakeCurrent();

		GD.Print($"FURNCHECK {_house.Type} #{_house.Id} {_house.Width}x{_house.Depth} at ({_house.X:0}, {_house.Z:0}), {SettlementFurnishing.Furnish(_house).Count} pieces");

		foreach (var piece in SettlementFurnishing.Furnish(_house))
			GD.Print($"FURNCHECK   {piece.Index}: {piece.Kind} in {piece.Room}");
	}

	public override void _Process(double delta)
	{
		_elapsed += (float)delta;
		_eye?.MakeCurrent();

		if (_stage == 0 && _elapsed > 3.0f)
		{
			_stage = 1;
			Shot("furncheck_shut");

			var field = FurnitureField.Current;

			if (field is not null && _house is not null)
			{
				// Every other compartment, counted across all pieces of the house.
				var others = 0;

				foreach (var piece in SettlementFurnishing.Furnish(_house))
				for (var compartment = 0; compartment < SettlementFurnishing.CompartmentsOf(piece.Kind).Length; compartment++)
					if (others++ % 2 == 0) field.ServerToggle(SettlementFurnishing.Pack(_house.Id, piece.Index, compartment), 0);

				GD.Print($"FURNCHECK {field.Compartments.Count} compartments standing, {field.StandingCount} houses furnished");
			}
		}
		else if (_stage == 1 && _elapsed > 5.5f)
		{
			_stage = 2;
			Shot("furncheck_open");
		}
	}

	void Shot(string name)
	{
		// When headless, both shots are skipped, but the toggles still run.
		if (App.LaunchOptions.Headless) return;

		var path = ProjectSettings.GlobalizePath($"user://{name}.png");
		GetViewport().GetTexture().GetImage().SavePng(path);
		GD.Print($"FURNCHECK shot {path}");
	}
}
