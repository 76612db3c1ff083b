/*
 * Builds a 3D test stage entirely in code: lights, a floor, an orbit camera, one of two humanoid
 * characters, and a weapon hung from a hand bone through a BoneAttachment3D → SocketOffset →
 * weapon chain. _Ready runs its steps in a fixed order. Command-line arguments fill the runtime
 * fields first, then come the stage, an optional camera focus, the character load, the UI, the
 * first clip and an optional screenshot. Loading a character rebuilds the animation player, its
 * clip library and the socket chain, and re-equips the weapon when the equip flag is on. UI
 * controls and keyboard shortcuts write the same shared fields and call the same apply methods, so
 * the view and the controls stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Zalteno.Core.Debug.Labs
{
    /// <summary>
    /// Interactive weapon-test scene. Instantiates a humanoid character with a PackedScene weapon parented under a bone socket.
    /// Provides UI controls to play swing and locomotion clips, equip/unequip, change playback speed, switch camera framing, and tune the weapon grip alignment at runtime.
    /// </summary>
    public partial class WeaponTestScene : Node3D
    {
        /// <summary>
        /// Describes one selectable clip. Name is shown in the dropdown and matched by --anim=.
        /// Path is the scene file that carries the clip, and ClipName is the key it is stored under
        /// in the animation library and in _loadedClips. Loop picks linear looping or none at load
        /// time. Speed defaults to 1.0, and no entry below sets it.
        /// </summary>
        public sealed record AnimationSource(
            string Name,
            string Path,
            string ClipName,
            bool Loop,
            float Speed = 1.0f);

        /// <summary>
        /// The array index is the id used by the animation dropdown, by the 1–8 keyboard shortcuts
        /// (Key1 plays index 0) and by _currentAnimIndex. The eight entries here line up with those
        /// eight keys, and every entry loops.
        /// </summary>
        private static readonly AnimationSource[] SwingAnimations =
        {
            new("Axe Chop (Two-Handed)", "res://Assets/Animation/Mesh2Motion/Chop Tree.glb", "Chop_Tree", true),
            new("Axe Slash (One-Handed)", "res://Assets/Animation/Mesh2Motion/Sword Attack.glb", "Sword_Attack", true),
            new("Fast Cleave (Regular A)", "res://Assets/Animation/Mesh2Motion/Sword Regular A.glb", "Sword_Regular_A", true),
            new("Combo Cleave (3-Hit)", "res://Assets/Animation/Mesh2Motion/Sword Regular Combo.glb", "Sword_Regular_Combo", true),
            new("Combat Ready Stance", "res://Assets/Animation/Mesh2Motion/Idle Sword.glb", "Idle_Sword", true),
            new("Relaxed Idle", "res://Assets/Animation/Mesh2Motion/Idle A.glb", "Idle_A", true),
            new("Walk with Weapon", "res://Assets/Animation/Mesh2Motion/Walk.glb", "Walk", true),
            new("Jog with Weapon", "res://Assets/Animation/Mesh2Motion/Jog.glb", "Jog", true),
        };

        /// <summary>
        /// Index 0 is the male model and index 1 the female one. _characterIndex, the Tab cycle,
        /// the character dropdown ids and the SocketPosition switch all rely on this order.
        /// </summary>
        private static readonly string[] Characters =
        {
            "res://Assets/Models/Characters/PlayerMale.glb",
            "res://Assets/Models/Characters/PlayerFemale.glb",
        };

        // Exported & tunable via Inspector
        [Export] public PackedScene? WeaponScene { get; set; }
        /// <summary>
        /// Name of the skeleton bone that SetupWeaponSocket looks up and follows with a
        /// BoneAttachment3D. If the loaded skeleton has no bone by this name, no socket and no
        /// weapon are created.
        /// </summary>
        [Export] public string BoneName { get; set; } = "RightHand";
        
        /// <summary>
        /// Male palm socket coordinates (meters).
        /// </summary>
        [Export] public Vector3 MaleSocketPosition { get; set; } = new Vector3(0.01f, 0.085f, -0.01f);
        /// <summary>
        /// Female palm socket coordinates (meters).
        /// </summary>
        [Export] public Vector3 FemaleSocketPosition { get; set; } = new Vector3(0.02f, 0.075f, -0.012f);
        /// <summary>
        /// Returns and assigns socket position relative to the active character gender.
        /// </summary>
        [Export]
        public Vector3 SocketPosition
        {
            // Index 1 selects the female offset; any other index, including the default 0, uses
            // the male one.
            get => _characterIndex == 1 ? FemaleSocketPosition : MaleSocketPosition;
            set
            {
                // Writes only the slot of the character active at that moment. So --pos= stores
                // into the male slot unless a --char=female argument came earlier on the command
                // line.
                if (_characterIndex == 1) FemaleSocketPosition = value;
                else MaleSocketPosition = value;
            }
        }
        /// <summary>
        /// Socket rotation in Euler degrees. Default: Z = -90°.
        /// </summary>
        [Export] public Vector3 SocketRotationDegrees { get; set; } = new Vector3(0.0f, 0.0f, -90.0f);

        // Scene Runtime State
        private int _characterIndex = 0;
        /// <summary>
        /// Index into SwingAnimations of the clip shown. It is kept across character reloads so Tab
        /// and the character dropdown can replay the same clip.
        /// </summary>
        private int _currentAnimIndex = 0;
        /// <summary>
        /// Equip state is kept apart from _weaponInstance. The flag survives a character reload
        /// while the instance reference is cleared, and SetupWeaponSocket uses the flag to decide
        /// whether to spawn a new weapon.
        /// </summary>
        private bool _isEquipped = true;
        /// <summary>
        /// Playback multiplier from the speed slider. PlayAnimation reapplies it because
        /// LoadCharacter creates a fresh AnimationPlayer each time.
        /// </summary>
        private float _playbackSpeed = 1.0f;
        /// <summary>
        /// Tracked alongside the button text. TogglePlayPause decides from the player's IsPlaying()
        /// rather than from this flag.
        /// </summary>
        private bool _isPaused = false;
        /// <summary>
        /// A negative value means no seek. A value of zero or more, from --seek=, makes
        /// PlayAnimation jump to that time in seconds and pause there.
        /// </summary>
        private float _initialSeek = -1.0f;

        // Scene Nodes
        private Node3D? _characterInstance = null!;
        /// <summary>
        /// These references point into the current character's subtree. LoadCharacter nulls them
        /// together before the old character is freed.
        /// </summary>
        private Skeleton3D? _skeleton = null!;
        private BoneAttachment3D? _boneAttachment = null!;
        private Node3D? _weaponInstance = null;
        private AnimationPlayer? _animPlayer = null;
        /// <summary>
        /// Maps each clip key to its retargeted Animation, mirroring the player's library. _Process
        /// and the scrub slider use it to read a clip's Length from the player's current animation
        /// name.
        /// </summary>
        private readonly Dictionary<string, Animation> _loadedClips = new();

        // Camera Control (Orbit)
        private Node3D? _camPivot = null!;
        private Camera3D? _camera = null!;
        /// <summary>
        /// Distance from the pivot to the camera in meters; the mouse wheel keeps it within 1 to 8.
        /// </summary>
        private float _camDistance = 3.2f;
        /// <summary>
        /// X is the pivot's yaw and Y its pitch, both in radians. Pitch is clamped to ±1.2 while
        /// dragging.
        /// </summary>
        private Vector2 _camRot = new Vector2(0.0f, 0.25f);
        /// <summary>
        /// True while the right or middle mouse button is held; mouse motion orbits the camera only
        /// then.
        /// </summary>
        private bool _isDragging = false;

        // UI Controls
        private OptionButton? _animDropdown = null;
        private Button? _playPauseBtn = null;
        private HSlider? _speedSlider = null;
        private Label? _speedLabel = null;
        private CheckButton? _equipToggle = null;
        private OptionButton? _charDropdown = null;
        private HSlider? _scrubSlider = null;
        private Label? _timeLabel = null;

        // Automation Path
        private string _shotPath = string.Empty;
        /// <summary>
        /// Set from --focus= in lowercase. "hand" and "impact" pick a start framing; any other
        /// value leaves the default body view.
        /// </summary>
        private string _focusMode = string.Empty;

        // Socket Node
        private Node3D? _socketOffset = null;

        // Tunning Coordinates
        private string _markerInfoText = "No marker detected";
        /// <summary>
        /// The status text lives in a field as well as in this label. AlignWeaponToHandleMarker
        /// runs during LoadCharacter, before BuildUI has created the label, and BuildUI then seeds
        /// the label from the field.
        /// </summary>
        private Label? _markerInfoLabel = null;
        /// <summary>
        /// Transform of the grip marker in weapon-root space, found by AlignWeaponToHandleMarker.
        /// UpdateWeaponAlignment rebuilds the weapon pose from it on every tuning change.
        /// </summary>
        private Transform3D _baseMarkerTransform = Transform3D.Identity;
        
        // Current adjust limits and offsets
        private float _userRotationOffset = 0.0f;
        /// <summary>
        /// Live grip offsets. Yaw is in degrees; height, inward and forward are in meters. They
        /// match the BuildUI slider ranges and the --yaw=, --height=/--grip=, --inward= and --fwd=
        /// arguments.
        /// </summary>
        private float _userHeightOffset = 0.0f;
        private float _userInwardOffset = 0.0f;
        private float _userForwardOffset = 0.0f;
        
        // Alignment tuning controls
        private HSlider? _rotSlider = null;
        private Label? _rotLabel = null;
        private HSlider? _heightSlider = null;
        private Label? _heightLabel = null;
        private HSlider? _inwardSlider = null;
        private Label? _inwardLabel = null;
        private HSlider? _forwardSlider = null;
        private Label? _forwardLabel = null;

        public override void _Ready()
        {
            // Arguments are read first so the character index, clip index, socket values and
            // offsets they set are in place before anything is built from them.
            ParseArguments();
            BuildStage();
            // The stage must exist before either focus call, because both move _camPivot, which
            // BuildStage creates. They also read _characterIndex, which the arguments have already
            // set.
            if (_focusMode == "hand")
            {
                FocusOnWeapon();
            }
            else if (_focusMode == "impact")
            {
                FocusOnImpact();
            }
            // Loading the character runs the marker alignment. That fills _markerInfoText before
            // BuildUI copies it into its label.
            LoadCharacter(_characterIndex);
            BuildUI();
            // Runs after BuildUI so PlayAnimation can update the play button text and the dropdown
            // selection.
            PlayAnimation(_currentAnimIndex);
            // A non-empty path from --shot= turns the run into a one-shot capture that saves a PNG
            // and quits.
            if (_shotPath.Length > 0)
            {
                CaptureShot();
            }
        }

        /// <summary>
        /// Reads both the engine and user argument lists and applies each recognised --key=value
        /// option in list order. A later repeat of an option overwrites the earlier value, and
        /// unrecognised arguments are ignored.
        /// </summary>
        private void ParseArguments()
        {
            // Need to check both standard and override user arguments
            var allArgs = OS.GetCmdlineArgs().Concat(OS.GetCmdlineUserArgs());
            foreach (var arg in allArgs)
            {
                if (arg.StartsWith("--shot="))
                {
                    // The slice offset equals the prefix length: "--shot=" is 7 characters, so
                    // "--shot=out.png" gives "out.png".
                    _shotPath = arg[7..];
                }
                else if (arg.StartsWith("--anim="))
                {
                    string animSearch = arg[7..];
                    // Case-insensitive substring match against the display name or the clip key,
                    // keeping the first hit. "--anim=cleave" stops at index 2 (Fast Cleave), and
                    // "--anim=sword" stops at index 1 through the clip key Sword_Attack. No match
                    // leaves the index unchanged.
                    for (int i = 0; i < SwingAnimations.Length; i++)
                    {
                        if (SwingAnimations[i].Name.Contains(animSearch, StringComparison.OrdinalIgnoreCase) ||
                            SwingAnimations[i].ClipName.Contains(animSearch, StringComparison.OrdinalIgnoreCase))
                        {
                            _currentAnimIndex = i;
                            break;
                        }
                    }
                }
                else if (arg.StartsWith("--focus="))
                {
                    _focusMode = arg[8..].ToLowerInvariant();
                }
                else if (arg.StartsWith("--rot="))
                {
                    var parts = arg[6..].Split(',');
                    // Exactly three comma-separated values are needed, e.g. "--rot=0,0,-90"; any
                    // other count leaves the rotation unchanged.
                    if (parts.Length == 3)
                    {
                        SocketRotationDegrees = new Vector3(parts[0].ToFloat(), parts[1].ToFloat(), parts[2].ToFloat());
                    }
                }
                else if (arg.StartsWith("--pos="))
                {
                    var parts = arg[6..].Split(',');
                    if (parts.Length == 3)
                    {
                        // The value is only stored here; ApplySocketTransform copies it onto the
                        // SocketOffset node when the socket is built.
                        SocketPosition = new Vector3(parts[0].ToFloat(), parts[1].ToFloat(), parts[2].ToFloat());
                    }
                }
                else if (arg.StartsWith("--seek="))
                {
                    _initialSeek = arg[7..].ToFloat();
                }
                else if (arg.StartsWith("--inward="))
                {
                    _userInwardOffset = arg[9..].ToFloat();
                }
                else if (arg.StartsWith("--char="))
                {
                    string who = arg[7..].ToLowerInvariant();
                    // Only "female" or "1" selects index 1. Every other value, including "male",
                    // selects index 0.
                    _characterIndex = (who == "female" || who == "1") ? 1 : 0;
                }
                else if (arg.StartsWith("--fwd="))
                {
                    _userForwardOffset = arg[6..].ToFloat();
                }
                else if (arg.StartsWith("--height=") || arg.StartsWith("--grip="))
                {
                    // Both prefixes share this branch, so the value's start is found from the "="
                    // rather than from a fixed length. "--height=0.02" slices from 9, and
                    // "--grip=0.02" slices from 7.
                    int idx = arg.IndexOf('=') + 1;
                    _userHeightOffset = arg[idx..].ToFloat();
                }
                else if (arg.StartsWith("--yaw="))
                {
                    _userRotationOffset = arg[6..].ToFloat();
                }
            }
        }

        /// <summary>
        /// Builds the static scene once: environment, two directional lights, a 20 × 20 m floor and
        /// the camera rig. In the rig the camera is a child of a pivot node, so rotating the pivot
        /// orbits the camera around it.
        /// </summary>
        private void BuildStage()
        {
            // 1. Environment & Lights
            WorldEnvironment worldEnv = new WorldEnvironment();
            Godot.Environment env = new Godot.Environment();
            env.BackgroundMode = Godot.Environment.BGMode.Color;
            env.BackgroundColor = new Color(0.12f, 0.13f, 0.15f, 1.0f);
            env.AmbientLightSource = Godot.Environment.AmbientSource.Color;
            env.AmbientLightColor = new Color(0.4f, 0.42f, 0.48f, 1.0f);
            env.AmbientLightEnergy = 0.8f;
            env.TonemapMode = Godot.Environment.ToneMapper.Filmic;
            worldEnv.Environment = env;
            AddChild(worldEnv);

            // Key Light
            DirectionalLight3D keyLight = new DirectionalLight3D();
            keyLight.LightEnergy = 2.2f;
            keyLight.ShadowEnabled = true;
            // Only the key light casts shadows. The fill light's yaw of -140° is exactly opposite
            // the key light's 40°, so it lights the other side.
            keyLight.RotationDegrees = new Vector3(-45.0f, 40.0f, 0.0f);
            AddChild(keyLight);

            // Fill Light
            DirectionalLight3D fillLight = new DirectionalLight3D();
            fillLight.LightEnergy = 0.8f;
            fillLight.RotationDegrees = new Vector3(30.0f, -140.0f, 0.0f);
            AddChild(fillLight);

            // 2. Floor
            PlaneMesh floorMesh = new PlaneMesh();
            floorMesh.Size = new Vector2(20.0f, 20.0f);
            StandardMaterial3D floorMat = new StandardMaterial3D();
            floorMat.AlbedoColor = new Color(0.18f, 0.20f, 0.23f, 1.0f);
            floorMat.Roughness = 0.85f;
            floorMat.Metallic = 0.1f;
            floorMesh.Material = floorMat;
            MeshInstance3D floor = new MeshInstance3D();
            floor.Mesh = floorMesh;
            AddChild(floor);

            // 3. Camera Pivot & Camera
            _camPivot = new Node3D();
            _camPivot.Position = new Vector3(0.0f, 1.1f, 0.0f); // Focus on torso/waist
            AddChild(_camPivot);

            _camera = new Camera3D();
            _camera.Current = true;
            _camera.Fov = 38.0f;
            _camPivot.AddChild(_camera);
            // The camera sits on the pivot's local +Z axis at _camDistance. Facing along its
            // default -Z, it looks back at the pivot whatever the pivot's rotation.
            _camera.Position = new Vector3(0.0f, 0.0f, _camDistance);
            UpdateCameraTransform();
        }

        /// <summary>
        /// Replaces the current character with Characters[index] and rebuilds everything that hangs
        /// off it: the skeleton lookup, a new AnimationPlayer with its retargeted clip library, and
        /// the weapon socket chain. Callers replay the current clip afterwards, since the new
        /// player starts with nothing playing.
        /// </summary>
        private void LoadCharacter(int index)
        {
            // Clear existing character if any
            if (_characterInstance != null)
            {
                // QueueFree frees the whole subtree at the end of the frame, taking the old
                // player, socket nodes and weapon with it. The references are cleared now, and the
                // clip cache is emptied so it can match the new library.
                _characterInstance.QueueFree();
                _characterInstance = null;
                _skeleton = null;
                _boneAttachment = null;
                _weaponInstance = null;
                _animPlayer = null;
                _loadedClips.Clear();
            }

            _characterIndex = index;
            // Reuse mode returns the cached PackedScene when the same model has been loaded
            // before, so switching back and forth does not reload the file.
            var characterResource = ResourceLoader.Load<PackedScene>(Characters[_characterIndex], null, ResourceLoader.CacheMode.Reuse);
            _characterInstance = characterResource!.Instantiate<Node3D>()!;
            _characterInstance.Name = "Character";
            AddChild(_characterInstance);

            // Find Skeleton3D
            _skeleton = FindChildOfType<Skeleton3D>(_characterInstance);
            // Without a skeleton there is nothing to animate or attach to. The character stays in
            // the scene with no player, clips or weapon.
            if (_skeleton == null)
            {
                GD.PrintErr("WeaponTestScene: Skeleton3D not found on character!");
                return;
            }

            // The new AnimationPlayer is added under the character, and its default root node is
            // its parent, so track paths resolve from the character root. This path from that root
            // to the skeleton is handed to the retarget call.
            string characterSkeletonPath = (string)_characterInstance.GetPathTo(_skeleton, false);

            // Create AnimationPlayer on character
            _animPlayer = new AnimationPlayer();
            _animPlayer.Name = "WeaponAnimPlayer";
            _characterInstance.AddChild(_animPlayer);

            AnimationLibrary lib = new AnimationLibrary();

            foreach (var anim in SwingAnimations)
            {
                // Each clip comes from its own scene file. A file that fails to load is logged and
                // skipped, leaving that clip out of the library.
                PackedScene? animSource = ResourceLoader.Load<PackedScene>(anim.Path, null, ResourceLoader.CacheMode.Reuse);
                if (animSource == null)
                {
                    GD.PrintErr($"WeaponTestScene: Cannot load animation source '{anim.Path}'");
                    continue;
                }

                Node sourceNode = animSource.Instantiate();
                // The clip is read from the first AnimationPlayer found depth-first in the
                // instanced scene, and only the first animation in that player's list is used.
                AnimationPlayer? sourcePlayer = FindChildOfType<AnimationPlayer>(sourceNode);
                
                // A scene with no player, or with an empty one, adds nothing and logs nothing.
                // PlayAnimation's HasAnimation check then passes over that entry.
                if (sourcePlayer != null && sourcePlayer.GetAnimationList().Length > 0)
                {
                    // Get the animation from the source player
                    string originalClipName = sourcePlayer.GetAnimationList()[0];
                    Animation sourceClip = sourcePlayer.GetAnimation(originalClipName);
                    
                    // Duplicate to prevent modifying original cache
                    Animation duplicateClip = (sourceClip.Duplicate(false) as Animation) ?? sourceClip;
                    
                    // Retarget the clip's tracks onto the character's skeleton
                    Zalteno.Core.Actor.Rigging.HumanoidClip.Retarget(duplicateClip, _skeleton, characterSkeletonPath, null);
                    
                    // Loop mode is set on the copy, so the looping choice from SwingAnimations
                    // does not touch the cached source resource.
                    duplicateClip.LoopMode = anim.Loop 
                        ? Animation.LoopModeEnum.Linear 
                        : Animation.LoopModeEnum.None;

                    // Both stores use the same ClipName key. That lets _Process and the scrub
                    // slider find a clip's length from the player's CurrentAnimation name.
                    lib.AddAnimation(anim.ClipName, duplicateClip);
                    _loadedClips[anim.ClipName] = duplicateClip;
                }

                // The instanced source scene was only needed to reach its player. It was never
                // added to the tree and is queued for freeing here.
                sourceNode.QueueFree();
            }

            // An empty library name makes this the default library, so clips are played and looked
            // up by bare ClipName with no library prefix.
            _animPlayer.AddAnimationLibrary(string.Empty, lib);

            // Socket setup runs last, once the skeleton and animation player exist.
            SetupWeaponSocket();
        }

        /// <summary>
        /// Builds the hand socket chain: Skeleton3D → BoneAttachment3D, which follows the posed
        /// bone → SocketOffset, which holds the per-character offset and rotation → weapon. It then
        /// applies the offset and re-equips. The logging before that only prints the bone's rest
        /// pose and its direct child bones.
        /// </summary>
        private void SetupWeaponSocket()
        {
            if (_skeleton == null) return;

            // Check target bone exists
            int boneIdx = _skeleton.FindBone(BoneName);
            if (boneIdx < 0)
            {
                GD.PrintErr($"WeaponTestScene: Bone '{BoneName}' not found in skeleton!");
                return;
            }

            // Log the bone's rest transform and its children's local offsets
            Transform3D boneRest = _skeleton.GetBoneRest(boneIdx);
            GD.Print($"BONELOG: Bone {BoneName} idx={boneIdx} rest.origin={boneRest.Origin} rest.basis={boneRest.Basis}");
            // Scans every bone to find those whose parent is the target bone and logs their rest
            // offsets.
            for (int ci = 0; ci < _skeleton.GetBoneCount(); ci++)
            {
                if (_skeleton.GetBoneParent(ci) == boneIdx)
                {
                    Transform3D cr = _skeleton.GetBoneRest(ci);
                    GD.Print($"BONELOG: Child of {BoneName}: {_skeleton.GetBoneName(ci)} offset={cr.Origin}");
                }
            }

            _boneAttachment = new BoneAttachment3D();
            _boneAttachment.Name = "WeaponAttachment";
            _boneAttachment.BoneName = BoneName;
            _skeleton.AddChild(_boneAttachment);

            // Add SocketOffset node (used for coordinate tuning)
            _socketOffset = new Node3D();
            _socketOffset.Name = "SocketOffset";
            _boneAttachment.AddChild(_socketOffset);
            
            // The offset is applied first so the weapon is parented to an already-placed socket.
            // EquipWeapon then recreates the weapon if the equip flag is on, since the previous
            // weapon went away with the old character.
            ApplySocketTransform();

            // Re-instantiate weapon if equipped was enabled
            EquipWeapon(_isEquipped);
        }

        /// <summary>
        /// Copies the current character's socket position and the shared Euler rotation onto
        /// SocketOffset. Does nothing before a socket exists.
        /// </summary>
        public void ApplySocketTransform()
        {
            if (_socketOffset == null) return;
            _socketOffset.Position = SocketPosition;
            _socketOffset.RotationDegrees = SocketRotationDegrees;
        }

        /// <summary>
        /// Records the wanted state first, even when no socket exists yet, so a later
        /// SetupWeaponSocket can act on it. Unequipping frees the weapon. Equipping creates one
        /// only when none exists, so a repeated equip leaves the current weapon as it is.
        /// </summary>
        public void EquipWeapon(bool equip)
        {
            _isEquipped = equip;
            if (_socketOffset == null) return;

            if (!_isEquipped)
            {
                if (_weaponInstance != null)
                {
                    _weaponInstance.QueueFree();
                    _weaponInstance = null;
                }
                return;
            }

            if (_weaponInstance == null)
            {
                // Use configured WeaponScene or fallback directly to fully-defined Axe weapon scene
                PackedScene? chosenScene = WeaponScene ?? ResourceLoader.Load<PackedScene>("res://Assets/Weapons/Axe/Axe.tscn", null, ResourceLoader.CacheMode.Reuse);

                // chosenScene is null only when WeaponScene is unset and the fixed axe path fails
                // to load. In that case nothing is equipped, although _isEquipped stays true.
                if (chosenScene != null)
                {
                    _weaponInstance = chosenScene.Instantiate<Node3D>()!;
                    _weaponInstance.Name = "EquippedAxe";
                    _socketOffset.AddChild(_weaponInstance);
                    // Sets the weapon's local transform so its grip marker, rather than its root,
                    // sits on the socket.
                    AlignWeaponToHandleMarker(_weaponInstance);
                }
                else
                {
                    GD.PrintErr("WeaponTestScene: Failed to load Axe weapon scene!");
                }
            }
        }

        /// <summary>
        /// Searches the weapon subtree recursively for a grip marker. It tries the names Handle,
        /// Grip, GripPoint and Socket in that order and takes the first one found.
        /// </summary>
        private void AlignWeaponToHandleMarker(Node3D weapon)
        {
            // Find a child named "Handle" or "Grip" in the weapon scene
            Node3D? marker = weapon.FindChild("Handle", true, false) as Node3D;
            if (marker == null)
            {
                marker = weapon.FindChild("Grip", true, false) as Node3D;
            }
            if (marker == null)
            {
                marker = weapon.FindChild("GripPoint", true, false) as Node3D;
            }
            if (marker == null)
            {
                marker = weapon.FindChild("Socket", true, false) as Node3D;
            }

            // With no marker, the weapon keeps the transform from its own scene, with its root at
            // the socket, and _baseMarkerTransform is left as it was. Later slider moves still
            // call UpdateWeaponAlignment, which then works from the value already stored.
            if (marker == null)
            {
                _markerInfoText = "Blender Marker: None (using root)";
                if (_markerInfoLabel != null) _markerInfoLabel.Text = _markerInfoText;
                GD.Print("WEAPONALIGN: No Handle/Grip marker found in weapon. Using weapon root transform.");
                return;
            }

            // Calculate transform of marker relative to weapon root
            Transform3D markerTransformLocal = Transform3D.Identity;
            // Walks up from the marker to the weapon root, multiplying each Node3D's local
            // transform on the left, which gives the marker's transform in weapon-root space. For
            // example, a marker at local (0, 0.1, 0) under a child at (0, 0.5, 0) ends at (0, 0.6,
            // 0). Non-3D nodes on the way contribute nothing.
            Node? curr = marker;
            while (curr != null && curr != weapon)
            {
                if (curr is Node3D node3d)
                {
                    markerTransformLocal = node3d.Transform * markerTransformLocal;
                }
                curr = curr.GetParent();
            }

            _baseMarkerTransform = markerTransformLocal;
            GD.Print($"BASE_MARKER: origin={_baseMarkerTransform.Origin} basis={_baseMarkerTransform.Basis}");

            UpdateWeaponAlignment();
        }
        
        /// <summary>
        /// Called whenever a tuning value changes. It always starts again from
        /// _baseMarkerTransform, so the offsets are absolute rather than cumulative.
        /// </summary>
        private void UpdateWeaponAlignment()
        {
            if (_weaponInstance == null) return;

            // The goal: transform of weapon root relative to the SocketOffset parent.
            // The SocketOffset is already aligned to the bone attachment (which is aligned with hand).
            // So target marker transform in socket space is: Inverse(BaseMarkerTransform).
            
            Transform3D modifiedMarker = _baseMarkerTransform;
            
            // Apply live adjustments from UI sliders
            modifiedMarker.Origin += new Vector3(0, _userHeightOffset, 0); 

            // The height offset is added to the marker before inversion, so it slides the weapon
            // by minus that amount along the weapon root's own Y axis. Angles within 0.001° of
            // zero skip the rotation step.
            if (Mathf.Abs(_userRotationOffset) > 0.001f)
            {
                Basis rot = new Basis(Vector3.Up, Mathf.DegToRad(_userRotationOffset));
                // Right-multiplying turns the marker about its own Y axis. After inversion this
                // becomes a turn of the whole weapon by minus the slider angle, about
                // SocketOffset's Y axis through the socket origin.
                modifiedMarker.Basis = modifiedMarker.Basis * rot;
            }
            
            Transform3D targetWeaponTransform = modifiedMarker.AffineInverse();
            // Forward and inward are added after inversion, so they move the weapon along
            // SocketOffset's X and Z axes, in meters, whatever the marker's orientation. A forward
            // of 0.02 shifts it 2 cm along socket X.
            Vector3 forwardVector = new Vector3(_userForwardOffset, 0, _userInwardOffset);
            targetWeaponTransform.Origin += forwardVector;

            // Apply transformation
            _weaponInstance.Transform = targetWeaponTransform;

            // Update diagnostic text logs
            Vector3 eulers = modifiedMarker.Basis.GetEuler(EulerOrder.Yxz);
            // The displayed angles are the adjusted marker basis decomposed in Y-X-Z order and
            // converted to degrees.
            Vector3 eulerDegs = new Vector3(
                Mathf.RadToDeg(eulers.X),
                Mathf.RadToDeg(eulers.Y),
                Mathf.RadToDeg(eulers.Z)
            );
            // Offsets are shown in centimeters with an explicit sign: a forward of 0.015 m shows
            // as +1.5cm, and zero shows as 0.0.
            _markerInfoText = $"Marker: 'Handle' | Grip: ({modifiedMarker.Origin.X:F2}, {modifiedMarker.Origin.Y:F2}, {modifiedMarker.Origin.Z:F2}) | Fwd: {_userForwardOffset * 100.0f:+0.0;-0.0;0.0}cm | Inw: {_userInwardOffset * 100.0f:+0.0;-0.0;0.0}cm | Rot: ({eulerDegs.X:F0}°, {eulerDegs.Y:F0}°, {eulerDegs.Z:F0}°)";
            if (_markerInfoLabel != null) _markerInfoLabel.Text = _markerInfoText;

            GD.Print($"WEAPONALIGN: Aligned weapon to pos={_weaponInstance.Position}, rotEuler={_weaponInstance.Rotation}");
        }

        /// <summary>
        /// Plays SwingAnimations[index] on the current player; an out-of-range index or a missing
        /// player is ignored. An entry whose clip failed to load still becomes the current index,
        /// but nothing new plays.
        /// </summary>
        public void PlayAnimation(int index)
        {
            if (_animPlayer == null || index < 0 || index >= SwingAnimations.Length)
                return;

            _currentAnimIndex = index;
            AnimationSource anim = SwingAnimations[_currentAnimIndex];

            if (_animPlayer.HasAnimation(anim.ClipName))
            {
                _animPlayer.Play(anim.ClipName);
                // Speed is reapplied on every play because each character load creates a new
                // player at the default scale.
                _animPlayer.SpeedScale = _playbackSpeed;
                _isPaused = false;
                if (_playPauseBtn != null) _playPauseBtn.Text = "Pause";

                // Update UI dropdown if triggered from input/shortcuts
                if (_animDropdown != null && _animDropdown.Selected != index)
                {
                    // Assigning Selected in code does not emit ItemSelected, so this sync does not
                    // call back into PlayAnimation.
                    _animDropdown.Selected = index;
                }

                // Apply initial seek if requested
                if (_initialSeek >= 0.0f)
                {
                    // Seeking with update set to true shows the pose at once even though playback
                    // is then paused. Since _initialSeek is not cleared, every later clip change
                    // also lands paused at the same time.
                    _animPlayer.Seek(_initialSeek, true);
                    _animPlayer.Pause();
                    _isPaused = true;
                    if (_playPauseBtn != null) _playPauseBtn.Text = "Play";
                }
            }
        }

        /// <summary>
        /// Moves the scrub slider and time label along with playback. It skips frames while the
        /// slider has focus so it does not fight the user's drag, and it skips zero-length clips to
        /// avoid dividing by zero.
        /// </summary>
        public override void _Process(double delta)
        {
            if (_animPlayer != null && _animPlayer.IsPlaying() && _scrubSlider != null && !_scrubSlider.HasFocus())
            {
                string clipName = _animPlayer.CurrentAnimation;
                if (_loadedClips.TryGetValue(clipName, out Animation? animRes) && animRes!.Length > 0)
                {
                    float currentPos = (float)_animPlayer.CurrentAnimationPosition;
                    float clipLen = (float)animRes.Length;
                    float normalized = currentPos / clipLen;
                    // SetValueNoSignal keeps the slider's ValueChanged handler, which seeks the
                    // player, from firing on this update. For example, 0.6 s into a 2.4 s clip
                    // sets the slider to 0.25.
                    _scrubSlider.SetValueNoSignal(normalized);
                    if (_timeLabel != null)
                    {
                        _timeLabel.Text = $"{currentPos:F2}s / {clipLen:F2}s";
                    }
                }
            }
        }

        /// <summary>
        /// Only input that the UI did not consume arrives here, so clicks on the panel do not orbit
        /// the camera.
        /// </summary>
        public override void _UnhandledInput(InputEvent @event)
        {
            // Camera orbit with right-click drag or middle-click drag
            if (@event is InputEventMouseButton mb)
            {
                if (mb.ButtonIndex == MouseButton.Right || mb.ButtonIndex == MouseButton.Middle)
                {
                    // Dragging starts when either button is pressed and ends when it is released.
                    _isDragging = mb.Pressed;
                }
                else if (mb.ButtonIndex == MouseButton.WheelUp)
                {
                    // Each wheel notch changes the distance by 0.25 m, clamped to 1–8 m. From the
                    // default 3.2, nine notches in give 0.95, which is raised to 1.0.
                    _camDistance = Mathf.Max(1.0f, _camDistance - 0.25f);
                    UpdateCameraTransform();
                }
                else if (mb.ButtonIndex == MouseButton.WheelDown)
                {
                    _camDistance = Mathf.Min(8.0f, _camDistance + 0.25f);
                    UpdateCameraTransform();
                }
            }
            else if (@event is InputEventMouseMotion motion && _isDragging)
            {
                // Uses 0.008 rad per pixel, so a 100-pixel horizontal drag turns the view by 0.8
                // rad. Pitch is clamped to ±1.2 rad so the camera cannot pass over the top.
                _camRot.X -= motion.Relative.X * 0.008f;
                _camRot.Y = Mathf.Clamp(_camRot.Y - motion.Relative.Y * 0.008f, -1.2f, 1.2f);
                UpdateCameraTransform();
            }
            // Keyboard shortcuts
            else if (@event is InputEventKey key && key.Pressed)
            {
                switch (key.Keycode)
                {
                    // Keys 1–8 map to indices 0–7 of SwingAnimations.
                    case Key.Key1: PlayAnimation(0); break;
                    case Key.Key2: PlayAnimation(1); break;
                    case Key.Key3: PlayAnimation(2); break;
                    case Key.Key4: PlayAnimation(3); break;
                    case Key.Key5: PlayAnimation(4); break;
                    case Key.Key6: PlayAnimation(5); break;
                    case Key.Key7: PlayAnimation(6); break;
                    case Key.Key8: PlayAnimation(7); break;
                    case Key.Space: TogglePlayPause(); break;
                    case Key.E: ToggleEquip(); break;
                    case Key.Tab:
                        // Cycles through Characters, wrapping to 0 after the last one. It then
                        // replays the current clip on the new player and syncs the dropdown.
                        _characterIndex = (_characterIndex + 1) % Characters.Length;
                        LoadCharacter(_characterIndex);
                        PlayAnimation(_currentAnimIndex); // Return to current clip after load
                        if (_charDropdown != null) _charDropdown.Selected = _characterIndex;
                        break;
                    case Key.R: ResetCamera(); break;
                }
            }
        }

        /// <summary>
        /// Applies _camRot as the pivot's pitch (X) and yaw (Y) and places the camera at
        /// _camDistance on the pivot's Z axis. Does nothing before BuildStage has made the rig.
        /// </summary>
        private void UpdateCameraTransform()
        {
            if (_camPivot == null || _camera == null) return;
            _camPivot.Rotation = new Vector3(_camRot.Y, _camRot.X, 0.0f);
            _camera.Position = new Vector3(0.0f, 0.0f, _camDistance);
        }

        /// <summary>
        /// Restores the default body framing, using the same values the fields start with and
        /// BuildStage gives the pivot.
        /// </summary>
        private void ResetCamera()
        {
            _camRot = new Vector2(0.0f, 0.25f);
            _camDistance = 3.2f;
            if (_camPivot != null)
                _camPivot.Position = new Vector3(0.0f, 1.1f, 0.0f);
            UpdateCameraTransform();
        }

        /// <summary>
        /// Orbit and zoom the camera to frame the hand and weapon grip socket alignment.
        /// </summary>
        public void FocusOnWeapon()
        {
            // Closer framing with the pivot moved off-center, by an amount that depends on
            // _characterIndex.
            _camRot = new Vector2(0.45f, 0.15f);
            _camDistance = 1.35f;
            Vector3 targetPivot = _characterIndex == 1 
                ? new Vector3(-0.27f, 1.00f, 0.0f) 
                : new Vector3(-0.32f, 1.05f, 0.0f);
            if (_camPivot != null)
                _camPivot.Position = targetPivot;
            UpdateCameraTransform();
        }

        /// <summary>
        /// Orbit and zoom the camera to frame downward impact arc paths.
        /// </summary>
        public void FocusOnImpact()
        {
            // Wider, lower view: the pivot drops to 0.8 m and the camera is yawed to the opposite
            // side from the hand framing.
            _camRot = new Vector2(-0.8f, 0.3f);
            _camDistance = 2.2f;
            if (_camPivot != null)
                _camPivot.Position = new Vector3(0.0f, 0.8f, 0.0f);
            UpdateCameraTransform();
        }

        /// <summary>
        /// Decides from the player's IsPlaying() rather than from _isPaused. Play() with no name
        /// resumes the current clip from where it was paused.
        /// </summary>
        private void TogglePlayPause()
        {
            if (_animPlayer == null) return;
            if (_animPlayer.IsPlaying())
            {
                _animPlayer.Pause();
                _isPaused = true;
                if (_playPauseBtn != null) _playPauseBtn.Text = "Play";
            }
            else
            {
                _animPlayer.Play();
                _isPaused = false;
                if (_playPauseBtn != null) _playPauseBtn.Text = "Pause";
            }
        }

        /// <summary>
        /// Flips the equip flag and syncs the check button. Setting ButtonPressed emits Toggled,
        /// whose handler calls EquipWeapon again with the same value, and that second call changes
        /// nothing.
        /// </summary>
        private void ToggleEquip()
        {
            EquipWeapon(!_isEquipped);
            if (_equipToggle != null) _equipToggle.ButtonPressed = _isEquipped;
        }

        /// <summary>
        /// Builds the control panel in a CanvasLayer so it draws over the 3D view, and wires each
        /// control to the same methods the keyboard shortcuts use. Controls are kept in fields so
        /// PlayAnimation, _Process and the toggles can update them later.
        /// </summary>
        private void BuildUI()
        {
            CanvasLayer uiLayer = new CanvasLayer();
            AddChild(uiLayer);

            MarginContainer margin = new MarginContainer();
            margin.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            margin.AddThemeConstantOverride("margin_left", 20);
            margin.AddThemeConstantOverride("margin_top", 20);
            margin.AddThemeConstantOverride("margin_right", 20);
            margin.AddThemeConstantOverride("margin_bottom", 20);
            // The full-screen margin ignores the mouse, so clicks outside the panel fall through
            // to _UnhandledInput for camera orbiting.
            margin.MouseFilter = Control.MouseFilterEnum.Ignore;
            uiLayer.AddChild(margin);

            PanelContainer panel = new PanelContainer();
            panel.CustomMinimumSize = new Vector2(340.0f, 0.0f);
            // The shrink flags keep the panel in the top-left corner at its 340-pixel minimum
            // width instead of stretching it across the margin.
            panel.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
            panel.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
            StyleBoxFlat panelStyle = new StyleBoxFlat();
            panelStyle.BgColor = new Color(0.1f, 0.11f, 0.14f, 0.92f);
            panelStyle.CornerRadiusTopLeft = 8;
            panelStyle.CornerRadiusTopRight = 8;
            panelStyle.CornerRadiusBottomLeft = 8;
            panelStyle.CornerRadiusBottomRight = 8;
            panelStyle.ContentMarginLeft = 16.0f;
            panelStyle.ContentMarginTop = 16.0f;
            panelStyle.ContentMarginRight = 16.0f;
            panelStyle.ContentMarginBottom = 16.0f;
            panel.AddThemeStyleboxOverride("panel", panelStyle);
            margin.AddChild(panel);

            VBoxContainer controls = new VBoxContainer();
            controls.AddThemeConstantOverride("separation", 10);
            panel.AddChild(controls);

            Label title = new Label();
            title.Text = "AXE WEAPON TEST HARNESS";
            title.HorizontalAlignment = HorizontalAlignment.Center;
            title.AddThemeColorOverride("font_color", new Color(1.0f, 0.85f, 0.40f, 1.0f));
            title.AddThemeFontSizeOverride("font_size", 16);
            controls.AddChild(title);

            HSeparator sep = new HSeparator();
            controls.AddChild(sep);

            HBoxContainer charRow = new HBoxContainer();
            Label charLabel = new Label();
            charLabel.Text = "Character:";
            charRow.AddChild(charLabel);
            _charDropdown = new OptionButton();
            _charDropdown.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            _charDropdown.AddItem("Player Male (1.78m)", 0);
            _charDropdown.AddItem("Player Female (1.78m)", 1);
            _charDropdown.Selected = _characterIndex;
            // Item ids equal Characters indices, so the id is passed straight to LoadCharacter.
            // The clip is replayed because the new character gets a fresh player.
            _charDropdown.ItemSelected += (long id) =>
            {
                LoadCharacter((int)id);
                PlayAnimation(_currentAnimIndex);
            };
            charRow.AddChild(_charDropdown);
            controls.AddChild(charRow);

            _equipToggle = new CheckButton();
            _equipToggle.Text = "Equip Axe in Right Hand";
            _equipToggle.ButtonPressed = _isEquipped;
            _equipToggle.Toggled += (bool pressed) => EquipWeapon(pressed);
            controls.AddChild(_equipToggle);

            HSeparator sep2 = new HSeparator();
            controls.AddChild(sep2);

            Label animLabel = new Label();
            animLabel.Text = "Swing / Stance Animation:";
            controls.AddChild(animLabel);

            _animDropdown = new OptionButton();
            for (int i = 0; i < SwingAnimations.Length; i++)
            {
                _animDropdown.AddItem(SwingAnimations[i].Name, i);
            }
            _animDropdown.Selected = _currentAnimIndex;
            // Dropdown item ids equal SwingAnimations indices.
            _animDropdown.ItemSelected += (long id) => PlayAnimation((int)id);
            controls.AddChild(_animDropdown);

            HBoxContainer transRow = new HBoxContainer();
            _playPauseBtn = new Button();
            _playPauseBtn.Text = "Pause";
            _playPauseBtn.CustomMinimumSize = new Vector2(80.0f, 0.0f);
            _playPauseBtn.Pressed += TogglePlayPause;
            transRow.AddChild(_playPauseBtn);

            _timeLabel = new Label();
            _timeLabel.Text = "0.00s / 0.00s";
            _timeLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            _timeLabel.HorizontalAlignment = HorizontalAlignment.Right;
            transRow.AddChild(_timeLabel);
            controls.AddChild(transRow);

            _scrubSlider = new HSlider();
            _scrubSlider.MinValue = 0.0;
            _scrubSlider.MaxValue = 1.0;
            _scrubSlider.Step = 0.005;
            // Seeks to the slider's fraction of the current clip's length, e.g. 0.5 on a 2.4 s
            // clip seeks to 1.2 s. Nothing happens when no clip is current or its name is not in
            // _loadedClips.
            _scrubSlider.ValueChanged += (double val) =>
            {
                if (_animPlayer != null && _animPlayer.CurrentAnimation.ToString().Length > 0 && _loadedClips.TryGetValue(_animPlayer.CurrentAnimation.ToString(), out var animRes))
                {
                    _animPlayer.Seek(val * animRes.Length, true);
                }
            };
            controls.AddChild(_scrubSlider);

            HBoxContainer speedRow = new HBoxContainer();
            Label speedLabelText = new Label();
            speedLabelText.Text = "Speed:";
            speedRow.AddChild(speedLabelText);
            _speedSlider = new HSlider();
            _speedSlider.MinValue = 0.1;
            _speedSlider.MaxValue = 2.0;
            _speedSlider.Step = 0.05;
            _speedSlider.Value = _playbackSpeed;
            _speedSlider.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            _speedLabel = new Label();
            _speedLabel.Text = $"{_playbackSpeed:F2}x";
            _speedLabel.CustomMinimumSize = new Vector2(45.0f, 0.0f);
            // Speed runs from 0.1 to 2.0 in 0.05 steps. The new value is kept for future plays and
            // applied to the live player at once.
            _speedSlider.ValueChanged += (double val) =>
            {
                _playbackSpeed = (float)val;
                _speedLabel.Text = $"{_playbackSpeed:F2}x";
                if (_animPlayer != null) _animPlayer.SpeedScale = _playbackSpeed;
            };
            speedRow.AddChild(_speedSlider);
            speedRow.AddChild(_speedLabel);
            controls.AddChild(speedRow);

            HSeparator sep4 = new HSeparator();
            controls.AddChild(sep4);

            HBoxContainer camRow = new HBoxContainer();
            Button btnCamBody = new Button(); btnCamBody.Text = "Body"; btnCamBody.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            btnCamBody.Pressed += ResetCamera;
            Button btnCamHand = new Button(); btnCamHand.Text = "Hand"; btnCamHand.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            btnCamHand.Pressed += FocusOnWeapon;
            Button btnCamImpact = new Button(); btnCamImpact.Text = "Impact"; btnCamImpact.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            btnCamImpact.Pressed += FocusOnImpact;
            camRow.AddChild(btnCamBody);
            camRow.AddChild(btnCamHand);
            camRow.AddChild(btnCamImpact);
            controls.AddChild(camRow);

            Label markerLabel = new Label();
            // The label reference is kept so later alignments can rewrite its text.
            _markerInfoLabel = markerLabel;
            markerLabel.Text = _markerInfoText;
            markerLabel.HorizontalAlignment = HorizontalAlignment.Center;
            markerLabel.AutowrapMode = TextServer.AutowrapMode.Word;
            markerLabel.AddThemeColorOverride("font_color", new Color(0.45f, 0.90f, 0.65f, 1.0f));
            markerLabel.AddThemeFontSizeOverride("font_size", 11);
            controls.AddChild(markerLabel);

            HSeparator sepFine = new HSeparator();
            controls.AddChild(sepFine);

            Label fineLabel = new Label();
            fineLabel.Text = "Live Alignment Tuning:";
            fineLabel.AddThemeColorOverride("font_color", new Color(1.0f, 0.85f, 0.40f, 1.0f));
            fineLabel.AddThemeFontSizeOverride("font_size", 12);
            controls.AddChild(fineLabel);

            // Yaw (Rotation)
            HBoxContainer rotRow = new HBoxContainer();
            rotRow.AddChild(new Label { Text = "Yaw:" });
            _rotSlider = new HSlider();
            // Yaw runs from -180° to 180° in 5° steps; each change rebuilds the weapon pose from
            // scratch.
            _rotSlider.MinValue = -180.0; _rotSlider.MaxValue = 180.0; _rotSlider.Step = 5.0;
            _rotSlider.Value = _userRotationOffset;
            _rotSlider.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            _rotLabel = new Label { Text = $"{_userRotationOffset:+0;-0;0}°", CustomMinimumSize = new Vector2(40.0f, 0.0f) };
            _rotSlider.ValueChanged += (double val) =>
            {
                _userRotationOffset = (float)val;
                _rotLabel.Text = $"{_userRotationOffset:+0;-0;0}°";
                UpdateWeaponAlignment();
            };
            rotRow.AddChild(_rotSlider);
            rotRow.AddChild(_rotLabel);
            controls.AddChild(rotRow);

            // Height (Up/Down)
            HBoxContainer heightRow = new HBoxContainer();
            heightRow.AddChild(new Label { Text = "Grip Z:" });
            _heightSlider = new HSlider();
            // The height offset ranges ±6 cm in 5 mm steps and is shown in centimeters.
            _heightSlider.MinValue = -0.06; _heightSlider.MaxValue = 0.06; _heightSlider.Step = 0.005;
            _heightSlider.Value = _userHeightOffset;
            _heightSlider.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            _heightLabel = new Label { Text = $"{_userHeightOffset * 100.0f:+0.0;-0.0;0.0}cm", CustomMinimumSize = new Vector2(50.0f, 0.0f) };
            _heightSlider.ValueChanged += (double val) =>
            {
                _userHeightOffset = (float)val;
                _heightLabel.Text = $"{_userHeightOffset * 100.0f:+0.0;-0.0;0.0}cm";
                UpdateWeaponAlignment();
            };
            heightRow.AddChild(_heightSlider);
            heightRow.AddChild(_heightLabel);
            controls.AddChild(heightRow);

            // Inward (X)
            HBoxContainer inwardRow = new HBoxContainer();
            inwardRow.AddChild(new Label { Text = "Inward:" });
            _inwardSlider = new HSlider();
            // Inward and forward both range ±4 cm in 2 mm steps.
            _inwardSlider.MinValue = -0.04; _inwardSlider.MaxValue = 0.04; _inwardSlider.Step = 0.002;
            _inwardSlider.Value = _userInwardOffset;
            _inwardSlider.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            _inwardLabel = new Label { Text = $"{_userInwardOffset * 100.0f:+0.0;-0.0;0.0}cm", CustomMinimumSize = new Vector2(50.0f, 0.0f) };
            _inwardSlider.ValueChanged += (double val) =>
            {
                _userInwardOffset = (float)val;
                _inwardLabel.Text = $"{_userInwardOffset * 100.0f:+0.0;-0.0;0.0}cm";
                UpdateWeaponAlignment();
            };
            inwardRow.AddChild(_inwardSlider);
            inwardRow.AddChild(_inwardLabel);
            controls.AddChild(inwardRow);

            // Forward (Fwd/Back offset from bone origin)
            HBoxContainer fwdRow = new HBoxContainer();
            fwdRow.AddChild(new Label { Text = "Fwd/Back:" });
            _forwardSlider = new HSlider();
            _forwardSlider.MinValue = -0.04; _forwardSlider.MaxValue = 0.04; _forwardSlider.Step = 0.002;
            _forwardSlider.Value = _userForwardOffset;
            _forwardSlider.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            _forwardLabel = new Label { Text = $"{_userForwardOffset * 100.0f:+0.0;-0.0;0.0}cm", CustomMinimumSize = new Vector2(50.0f, 0.0f) };
            _forwardSlider.ValueChanged += (double val) =>
            {
                _userForwardOffset = (float)val;
                _forwardLabel.Text = $"{_userForwardOffset * 100.0f:+0.0;-0.0;0.0}cm";
                UpdateWeaponAlignment();
            };
            fwdRow.AddChild(_forwardSlider);
            fwdRow.AddChild(_forwardLabel);
            controls.AddChild(fwdRow);

            // Reset controls
            HBoxContainer resetRow = new HBoxContainer();
            Button btnAngled = new Button { Text = "45° Out", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            btnAngled.Pressed += () =>
            {
                _userRotationOffset = -115.0f;
                // Setting Value emits ValueChanged only when the value actually changes, and the
                // handler then updates the offset and label too. The explicit call below covers
                // the case where the slider already held this value.
                if (_rotSlider != null) _rotSlider.Value = -115.0;
                UpdateWeaponAlignment();
            };
            Button btnForward = new Button { Text = "Forward", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            btnForward.Pressed += () =>
            {
                // Preset yaw of -65°, applied the same way as the preset above.
                _userRotationOffset = -65.0f;
                if (_rotSlider != null) _rotSlider.Value = -65.0;
                UpdateWeaponAlignment();
            };
            Button btnInward = new Button { Text = "Inward", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            btnInward.Pressed += () =>
            {
                _userRotationOffset = 0.0f;
                if (_rotSlider != null) _rotSlider.Value = 0.0;
                UpdateWeaponAlignment();
            };
            Button btnReset = new Button { Text = "Reset", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            btnReset.Pressed += () =>
            {
                // Zeroes all four offsets and sliders, returning the weapon to the plain
                // marker-at-socket pose.
                _userRotationOffset = 0.0f;
                _userHeightOffset = 0.0f;
                _userInwardOffset = 0.0f;
                _userForwardOffset = 0.0f;
                if (_rotSlider != null) _rotSlider.Value = 0.0;
                if (_heightSlider != null) _heightSlider.Value = 0.0;
                if (_inwardSlider != null) _inwardSlider.Value = 0.0;
                if (_forwardSlider != null) _forwardSlider.Value = 0.0;
                UpdateWeaponAlignment();
            };
            resetRow.AddChild(btnAngled);
            resetRow.AddChild(btnForward);
            resetRow.AddChild(btnInward);
            resetRow.AddChild(btnReset);
            controls.AddChild(resetRow);

            Label shortcutHint = new Label();
            shortcutHint.Text = "Shortcuts: 1-8=Select Anim | Space=Pause\nE=Equip | Tab=Gender | Drag/Wheel=Orbit";
            shortcutHint.HorizontalAlignment = HorizontalAlignment.Center;
            shortcutHint.AddThemeColorOverride("font_color", new Color(0.60f, 0.65f, 0.75f, 1.0f));
            shortcutHint.AddThemeFontSizeOverride("font_size", 11);
            controls.AddChild(shortcutHint);
        }

        /// <summary>
        /// Declared async void so it can wait on a timer after _Ready returns, while frames keep
        /// running. It ends by quitting with exit code 0 whether or not the PNG was written.
        /// </summary>
        private async void CaptureShot()
        {
            // A headless display server does not render, so the run exits at once without writing
            // a file.
            if (DisplayServer.GetName() == "headless")
            {
                GD.Print("WEAPONCHECK screenshot skipped: headless run");
                GetTree().Quit(0);
                return;
            }

            // Waits 0.8 s so the character, weapon and first animation frames have been processed
            // and drawn before poses and pixels are read.
            await ToSignal(GetTree().CreateTimer(0.8), SceneTreeTimer.SignalName.Timeout);

            if (_socketOffset != null)
            {
                // The global socket and weapon axes are printed so the alignment can be checked
                // from the log as well as from the image.
                Vector3 pos = _socketOffset.GlobalPosition;
                Vector3 bx = _socketOffset.GlobalBasis.X;
                Vector3 by = _socketOffset.GlobalBasis.Y;
                Vector3 bz = _socketOffset.GlobalBasis.Z;
                GD.Print($"SOCKET_GLOBAL: pos={pos} basis_x={bx} basis_y={by} basis_z={bz}");
            }
            if (_weaponInstance != null)
            {
                Vector3 wpos = _weaponInstance.GlobalPosition;
                Vector3 wbx = _weaponInstance.GlobalBasis.X;
                Vector3 wby = _weaponInstance.GlobalBasis.Y;
                Vector3 wbz = _weaponInstance.GlobalBasis.Z;
                GD.Print($"WEAPON_GLOBAL: pos={wpos} basis_x={wbx} basis_y={wby} basis_z={wbz}");
            }

            // A null anywhere in the viewport, texture or image chain gives a null image and an
            // error message instead of a file.
            Image? img = GetViewport()?.GetTexture()?.GetImage();
            if (img != null)
            {
                Error err = img.SavePng(_shotPath);
                // Prints the Error value returned by SavePng; Error.Ok means the file was written.
                GD.Print($"WEAPONCHECK shot={_shotPath} result={err}");
            }
            else
            {
                GD.PrintErr("WEAPONCHECK failed: Viewport image was null");
            }
            GetTree().Quit(0);
        }

        /// <summary>
        /// Depth-first, pre-order search. It returns the root itself if it matches, otherwise the
        /// first match in child order, and null when the subtree has none.
        /// </summary>
        private static T? FindChildOfType<T>(Node root) where T : Node
        {
            if (root is T match)
                return match;

            foreach (Node child in root.GetChildren())
            {
                T? found = FindChildOfType<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
