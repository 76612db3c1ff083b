using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.App;
using Zalteno.Core.Items;

namespace Zalteno.Core.Net;

/// <summary>
/// One player's presence in a session: their body and their view, parented under the session root.
/// </summary>
public sealed partial class GameClient : Node
{
	private const string CameraScene = "res://Scenes/Player/PlayerCamera.tscn";

	/// <summary>Mouse sensitivity at a settings value of 1.0.</summary>
	private const float BaseMouseSensitivity = 0.0032f;
	/// <summary>
	/// Both are required at construction and never change afterwards.
	/// </summary>
	public required GameSession Session { get; init; }
	public required CharacterProfile Character { get; init; }

	/// <summary>Set once this client is embodied.</summary>
	public PlayerController? Body { get; private set; }
	public bool IsPlaying => Body is not null;

	/// <summary>Gameplay-facing state, discoverable through the embodied body.</summary>
	public PlayerInventory? Inventory => Body?.GetNodeOrNull<PlayerInventory>("Inventory");
	public PlayerVitals? Vitals => Body?.GetNodeOrNull<PlayerVitals>("Vitals");

	/// <summary>Persist the inventory now.</summary>
	public void FlushInventory() =>
		Body?.GetNodeOrNull<PlayerInventory>("Inventory")?.GetNodeOrNull<InventorySaver>("InventorySaver")?.Flush();

	/// <summary>Publish <paramref name="body"/> as this client's embodied player.</summary>
	public void AttachToLocalBody(PlayerController body)
	{
		Body = body;
		body.InputEnabled = true;

		var inv = body.GetNodeOrNull<PlayerInventory>("Inventory");
		// The saver path is keyed by account and character, so each character keeps its own
		// inventory file.
		inv?.AddChild(new InventorySaver { Name = "InventorySaver", Path = UserPaths.InventoryFile(PlayerAccount.Current.Id, Character.Id) });

		// Headless runs still get a body and inventory saving but no camera.
		if (LaunchOptions.Headless)
			return;

		var camera = ResourceLoader.Load<PackedScene>(CameraScene)?.Instantiate() as ThirdPersonCamera;
		if (camera is null)
		{
			GD.PrintErr($"GameClient: cannot instance {CameraScene}; the player has no camera.");
			return;
		}
		_camera = camera;
		camera.Name = "PlayerCamera";
		// Sensitivity and mouse smoothing come from the player's settings.
		camera.MouseSensitivity = BaseMouseSensitivity * GameSettings.MouseSensitivity;
		camera.RotationLag = GameSettings.MouseSmoothing;
		// The path is relative to the camera's parent, the session, so it holds only because the
		// camera is added under Session and the body under PlayersRoot.
		camera.TargetPath = new NodePath($"../{Session.PlayersRoot.Name}/{body.Name}");
		// Start the camera facing the way the body's model faces.
		camera.Rotation = new Godot.Vector3(0f, body.ModelYaw, 0f);
		Session.AddChild(camera);
	}

	private ThirdPersonCamera? _camera;

	/// <summary>Whether this player's keys still drive their body.</summary>
	public bool GameInputEnabled { get; private set; } = true;

	public void SetGameInputEnabled(bool enabled)
	{
		GameInputEnabled = enabled;
		if (Body is not null)
			Body.InputEnabled = enabled;
		// Before a camera exists only the body is switched.
		if (_camera is not null)
		{
			_camera.InputEnabled = enabled;
			// Released mouse still turns a lagging camera: camera motion takes its own switch.
			_camera.SetPhysicsProcess(enabled);
		}
		// Headless runs leave the mouse mode unchanged.
		if (!LaunchOptions.Headless)
			Godot.Input.MouseMode = enabled ? Godot.Input.MouseModeEnum.Captured : Godot.Input.MouseModeEnum.Visible;
	}
}
