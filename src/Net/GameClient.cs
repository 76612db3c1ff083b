using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Stats;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Stats.Skills;
using Zalteno.Core.World.Progression;


namespace Zalteno.Core.Net;

/// The local player's side of a game session: takes this machine's own body, adds the
/// nodes that persist the character's files, and gives the body its camera.
public sealed partial class GameClient : Node
{
    private const string CameraScene = "res://Scenes/Player/PlayerCamera.tscn";

    /// Scaled by the player's mouse sensitivity setting to give the camera's sensitivity.
    private const float BaseMouseSensitivity = 0.0032f;

    /// The local player's camera, once AttachToLocalBody has added it; the view is read
    /// off it so it persists along with the rest of the character.
    private ThirdPersonCamera _camera;

    /// Throttles saving the view while playing: written at most every two seconds, plus
    /// once more when the node leaves the tree.
    private double _viewSaveTimer;

    /// The session this client plays in.
    public required GameSession Session { get; init; }

    /// The character this client plays, whose files and view it persists.
    public required CharacterProfile Character { get; init; }

    /// This machine's own body, once AttachToLocalBody has been called.
    public PlayerController Body { get; private set; }

    /// Whether the local body has arrived.
    public bool IsPlaying => Body != null;

    /// The local body's inventory, once the body has arrived.
    public PlayerInventory? Inventory => Body?.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));

    /// <summary>
    /// The local body's vitals, once the body has arrived.
    /// </summary>
    public PlayerVitals? Vitals => Body?.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));

    /// Writes out the local body's inventory and this client's map fog, sightings, stats
    /// and skills at once; whatever is missing is skipped.
    public void FlushInventory()
    {
        // The inventory saver hangs under the inventory node, not under this client.
        Body?.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"))
            ?.GetNodeOrNull<InventorySaver>(Interned.Path("InventorySaver"))?.Flush();
        GetNodeOrNull<MapFog>(Interned.Path("MapFog"))?.Flush();
        GetNodeOrNull<MonolithLog>(Interned.Path("MonolithLog"))?.Flush();
        GetNodeOrNull<VehicleSightings>(Interned.Path("VehicleSightings"))?.Flush();
        GetNodeOrNull<CharacterStatsTracker>(Interned.Path("CharacterStatsTracker"))?.Flush();
        GetNodeOrNull<SkillBook>(Interned.Path("SkillBook"))?.Flush();
    }

    /// <summary>
    /// Points the journal at this character before any body arrives; needs a current account.
    /// </summary>
    public override void _EnterTree() => JournalStore.UseCharacter(PlayerAccount.Current.Id, Character.Id);

    /// Takes the given body as this machine's own: enables its input, adds the nodes that
    /// persist the character's files and, unless headless, instances the player camera
    /// and points it at the body.
    public void AttachToLocalBody(PlayerController body)
    {
        Body = body;
        body.InputEnabled = true;

        // Official play keeps no local inventory or skills file.
        if (body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory")) is { } inventory)
        {
            inventory.AddChild(new InventorySaver
            {
                Name = "InventorySaver",
                Path = Session.PlaysOfficially ? string.Empty
                    : UserPaths.InventoryFile(PlayerAccount.Current.Id, Character.Id),
            });
        }

        // An existing SkillBook is kept with its own path and field rather than replaced.
        if (GetNodeOrNull(Interned.Path("SkillBook")) is null)
        {
            AddChild(new SkillBook
            {
                Name = "SkillBook",
                Path = Session.PlaysOfficially ? string.Empty : UserPaths.SkillsFile(PlayerAccount.Current.Id, Character.Id),
                Field = Session.Skills,
            });
        }
        AddChild(new CharacterStatsTracker { Name = "CharacterStatsTracker", Client = this, PlayerId = PlayerAccount.Current.Id, CharacterId = Character.Id, Body = body, Official = Session.PlaysOfficially });
        AddChild(new MapFog { Name = "MapFog", Client = this, Path = UserPaths.FogFile(PlayerAccount.Current.Id, Character.Id, Session.WorldPresetId, Session.WorldSeed) });
        AddChild(new MonolithLog { Name = "MonolithLog", Client = this, Path = UserPaths.SightingsFile(PlayerAccount.Current.Id, Character.Id, Session.WorldPresetId, Session.WorldSeed) });
        AddChild(new VehicleSightings { Name = "VehicleSightings", Client = this, Path = UserPaths.VehicleSightingsFile(PlayerAccount.Current.Id, Character.Id, Session.WorldPresetId, Session.WorldSeed) });

        // Headless clients still get the savers but no camera, so _camera stays null.
        if (LaunchOptions.Headless)
            return;

        var scene = ResourceLoader.Load<PackedScene>(CameraScene);
        // A missing scene and a root that is not a ThirdPersonCamera both end here.
        if (scene?.Instantiate() is not ThirdPersonCamera camera)
        {
            GD.PrintErr($"GameClient: cannot instance {CameraScene}; the player has no camera.");
            return;
        }

        _camera = camera;
        camera.Name = "PlayerCamera";
        // For example, a sensitivity setting of 1.5 gives 0.0048.
        camera.MouseSensitivity = BaseMouseSensitivity * GameSettings.MouseSensitivity;
        camera.RotationLag = GameSettings.MouseSmoothing;
        // A path relative to the camera's own place under the session.
        camera.TargetPath = new NodePath($"../{Session.PlayersRoot.Name}/{body.Name}");
        // Seeds the lag from the body, so the first frame doesn't ease in from identity.
        camera.Rotation = new Vector3(0, body.ModelYaw, 0);
        // The camera must be under the session before its relative TargetPath and restored view
        // take effect.
        Session.AddChild(camera);
        camera.RestoreView(Character.CameraDistance, Character.FirstPerson);
    }

    public override void _Process(double delta)
    {
        _viewSaveTimer -= delta;
        if (_viewSaveTimer > 0)
            return;

        // The timer starts at zero, so the first frame checks the view at once; later checks come
        // every two seconds.
        _viewSaveTimer = 2;
        RememberView();
    }

    public override void _ExitTree() => RememberView();

    private void RememberView()
    {
        // There is no camera when headless or when the scene failed to load, and it sits under the
        // session, so it may already be freed or out of the tree here.
        if (_camera is not { } camera || !GodotObject.IsInstanceValid(camera) || !camera.IsInsideTree())
            return;

        // Rounding to hundredths keeps tiny zoom jitter from counting as a change, e.g. 4.237
        // saves as 4.24.
        var distance = Mathf.Snapped(camera.ZoomDistance, 0.01f);
        // A first-person view the camera entered on its own is saved as third person; only a
        // chosen first-person view persists.
        var firstPerson = camera.IsFirstPerson && !camera.AutoFirstPerson;
        // The character file is written only when distance or mode actually changed, not on every
        // two-second tick.
        if (Character.CameraDistance is { } saved && Mathf.IsEqualApprox(saved, distance)
            && Character.FirstPerson == firstPerson)
        {
            return;
        }

        Character.CameraDistance = distance;
        Character.FirstPerson = firstPerson;
        CharacterStore.Save(Character);
    }

    /// Turns game input on or off: gates the local body's movement and the camera's input
    /// and physics updates, and, unless headless, captures the mouse for play or frees it
    /// for a menu.
    public void SetGameInputEnabled(bool enabled)
    {
        GameInputEnabled = enabled;
        if (Body != null)
            Body.InputEnabled = enabled;
        if (_camera != null)
        {
            _camera.InputEnabled = enabled;
            // Physics processing stops too, so the camera holds still while a menu is open.
            _camera.SetPhysicsProcess(enabled);
        }

        if (!LaunchOptions.Headless)
            Input.MouseMode = enabled ? Input.MouseModeEnum.Captured : Input.MouseModeEnum.Visible;
    }

    /// The state last set by SetGameInputEnabled.
    public bool GameInputEnabled { get; private set; } = true;
}
