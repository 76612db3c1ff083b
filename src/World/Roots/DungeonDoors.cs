/*
 * Builds a dungeon level's doors and code puzzle as Godot nodes: sliding blast doors, boss-vault
 * doors that start locked, a code pad beside each vault door, and tablets that each show one code
 * digit. BuildForLevel is the entry point. It fills a "DungeonDoors" container under the room with
 * doors and pads, and fills a "DungeonClues" container with tablets. RefreshBossDoorState later
 * finds the door container by that name to switch the vault lock on doors and pads. Once unlocked,
 * each door probes for nearby players and animals and slides its leaves, and stops colliding past
 * a set fraction. Pads and tablets add themselves to static lists while in the tree, so
 * FindNearest can return the closest one within reach.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Net;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.World.Roots;

public static partial class DungeonDoors
{
    /// <summary>
    /// Layer bit given to every collider built here: bulkhead, leaves, pads and tablets. Open
    /// leaves drop to layer 0. Mask 0 means these static bodies detect nothing themselves.
    /// </summary>
    private const uint DoorCollisionLayer = 1;

    /// <summary>
    /// Each vault door gets its pad right after it, because the pad keeps a reference to the door
    /// and reads its lock state for its starting colours. The clue container is only created when
    /// the layout has clues.
    /// </summary>
    internal static void BuildForLevel(
        Node3D room,
        int slot,
        DungeonLayout layout,
        Material plating,
        Material primary,
        Material secondary,
        BossTheme theme,
        bool bossDoorUnlocked)
    {
        // RefreshBossDoorState looks this container up by this exact name, so renaming it stops
        // later lock refreshes from finding any door.
        var roots = new Node3D { Name = "DungeonDoors" };
        room.AddChild(roots);
        for (var index = 0; index < layout.Doors.Count; index++)
        {
            var site = layout.Doors[index];
            // Ordinary blast doors always start unlocked; only vault doors follow
            // bossDoorUnlocked.
            var unlocked = !site.IsBossVaultDoor || bossDoorUnlocked;
            var door = new DungeonDoorNode(slot, layout.Floor, site, plating, primary, secondary, theme, unlocked);
            roots.AddChild(door);
            if (site.IsBossVaultDoor)
            {
                var pad = new DungeonCodePadNode(layout, slot, site, door, plating, theme);
                roots.AddChild(pad);
            }
        }
        if (layout.Clues.Count > 0)
        {
            var clueRoots = new Node3D { Name = "DungeonClues" };
            room.AddChild(clueRoots);
            for (var index = 0; index < layout.Clues.Count; index++)
            {
                var clue = layout.Clues[index];
                // Each tablet's digit comes from DungeonCodeLock.DigitOf with the world seed, slot
                // and digit index, so the same world and slot always give the same tablet text.
                var digit = DungeonCodeLock.DigitOf(layout.WorldSeedValue, slot, clue.DigitIndex);
                clueRoots.AddChild(new DungeonClueNode(layout.WorldSeedValue, slot, clue, digit, plating, primary, theme));
            }
        }
    }

    /// <summary>
    /// Returns quietly if the room has no door container. Only vault doors get SetUnlocked, and
    /// ordinary doors are left as they are. Pads just recolour, and playEffects reaches the doors
    /// only.
    /// </summary>
    internal static void RefreshBossDoorState(Node3D room, bool unlocked, bool playEffects = true)
    {
        var roots = room.GetNodeOrNull<Node3D>("DungeonDoors");
        if (roots is null)
            return;
        foreach (var child in roots.GetChildren())
        {
            if (child is DungeonDoorNode door && door.IsBossVaultDoor)
                door.SetUnlocked(unlocked, playEffects);
            else if (child is DungeonCodePadNode pad)
                pad.RefreshState(unlocked);
        }
    }

    /// <summary>
    /// Builds a new unshaded material on every call, with albedo and emission both set to the
    /// colour, so scene lighting does not dim the glow. Nothing is cached, so each recolour creates
    /// new material objects.
    /// </summary>
    internal static StandardMaterial3D GlowMat(Color colour, float energy)
    {
        var material = new StandardMaterial3D
        {
            AlbedoColor = colour,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            EmissionEnabled = true,
            Emission = colour,
            EmissionEnergyMultiplier = energy
        };
        return material;
    }

    /// <summary>
    /// Red lock colour and teal unlock colour, shared by door seams, the vault seal core, vault
    /// light, pad status bar and light, and recorded tablet pips.
    /// </summary>
    internal static readonly Color LockedGlowColor = new(0.95f, 0.2f, 0.14f);
    internal static readonly Color UnlockedGlowColor = new(0.2f, 0.98f, 0.78f);

    public sealed partial class DungeonDoorNode : Node3D
    {
        /// <summary>
        /// OpenRange and CloseRange give hysteresis. Something must come within 6.0 to start
        /// opening, but once the door is targeting open, anything within 7.4 keeps it open, so an
        /// entity near the edge does not flap it. CloseDelay is counted in 0.12 steps per empty
        /// probe, so the 17th empty probe (2.04) closes it.
        /// </summary>
        public const float OpenRange = 6.0f;
        public const float CloseRange = 7.4f;
        private const float CloseDelay = 2.0f;
        /// <summary>
        /// Raw open amount at which the leaves stop colliding and IsOpen turns true. Leaves move
        /// along a smoothstep curve, so at 0.62 they have slid about 68% of their travel (0.62² ×
        /// 1.76 ≈ 0.676).
        /// </summary>
        private const float PassableFraction = 0.62f;

        private readonly Node3D _leftLeaf;
        private readonly Node3D _rightLeaf;
        private readonly StaticBody3D _leftBody;
        private readonly StaticBody3D _rightBody;
        private readonly float _leafHalfWidth;
        private readonly float _slideDistance;
        private readonly float _slideDuration;
        private readonly Node3D _lockRing;
        private readonly MeshInstance3D _lockCoreMesh;
        private readonly MeshInstance3D _lockRingMesh;
        private readonly OmniLight3D _vaultLight;
        /// <summary>
        /// Linear open progress from 0 (closed) to 1 (fully open). _Process advances it, and
        /// ApplyLeafOffsets turns it into leaf positions.
        /// </summary>
        private float _openAmount;
        /// <summary>
        /// Time charged while nothing is in range and the door is targeting open. Any detection
        /// resets it to zero.
        /// </summary>
        private float _clearTimer;
        /// <summary>
        /// Countdown to the next proximity probe. It starts at 0, so the first unlocked frame
        /// probes at once.
        /// </summary>
        private float _probeTimer;
        private bool _targetOpen;
        /// <summary>
        /// Whether the leaves moved last frame, so the bolt sound plays only when movement starts
        /// and not on every moving frame.
        /// </summary>
        private bool _wasMoving;
        /// <summary>
        /// Mirrors whether the leaf bodies are on DoorCollisionLayer. It starts true to match the
        /// layer BuildLeaf gives them, so ApplyLeafOffsets only writes layers when this flips.
        /// </summary>
        private bool _collisionActive = true;

        public int Slot { get; }
        public int Floor { get; }
        public DungeonDoorSite Site { get; }
        public bool IsBossVaultDoor => Site.IsBossVaultDoor;
        public bool IsUnlocked { get; private set; }
        /// <summary>
        /// Uses the same threshold as the collision switch in ApplyLeafOffsets, so it is true
        /// exactly when the leaves have stopped colliding.
        /// </summary>
        public bool IsOpen => _openAmount >= PassableFraction;
        /// <summary>
        /// Extents are measured along the door's local X from its centre. The bulkhead wings run
        /// from the opening edge out to these extents.
        /// </summary>
        public float OpeningHalfWidth { get; }
        public float LeftOuterExtent { get; }
        public float RightOuterExtent { get; }
        public float BulkheadDepth { get; }

        /// <summary>
        /// Sets up all geometry once, in the door's local frame. X runs across the opening, Y is up
        /// and +Z points along IntoRoom. It ends with ApplyLeafOffsets to place the leaves closed.
        /// </summary>
        public DungeonDoorNode(
            int slot,
            int floor,
            DungeonDoorSite site,
            Material plating,
            Material primary,
            Material secondary,
            BossTheme theme,
            bool unlocked)
        {
            Slot = slot;
            Floor = floor;
            Site = site;
            IsUnlocked = unlocked;
            Name = site.IsBossVaultDoor ? "BossVaultDoor" : $"BlastDoor_{site.Index}";
            // In Godot a Y rotation of yaw turns local +Z into (sin yaw, 0, cos yaw). Atan2(x, y)
            // therefore aims +Z along IntoRoom, with the layout's 2D Y mapped to world Z.
            var yaw = Mathf.Atan2((float)site.IntoRoom.X, (float)site.IntoRoom.Y);
            Position = new Vector3(site.Position.X, 0.0f, site.Position.Y);
            Rotation = new Vector3(0.0f, yaw, 0.0f);

            var heavy = site.IsBossVaultDoor;
            var height = 5.45f;
            // Under a tall ceiling the bulkhead grows to 10.35, so the header transom fills up to
            // it.
            var bulkheadHeight = site.UnderTallCeiling ? 10.35f : 5.85f;
            var leafThickness = heavy ? 0.78f : 0.34f;
            var bulkheadDepth = heavy ? 1.16f : 0.72f;
            // The half-width is the smaller span minus 0.05, kept at no less than 1.25 and capped
            // at 2.05 for vault doors and 1.85 otherwise. For spans 3.0 and 1.6 this gives 1.55.
            // For spans of 0.9 it gives 1.25, and for wide spans it gives the cap.
            var openingHalfWidth = Mathf.Min(
                heavy ? 2.05f : 1.85f,
                Mathf.Max(1.25f, Mathf.Min(site.LeftSpan, site.RightSpan) - 0.05f));
            // Each wing reaches at least 0.55 past the opening and 0.75 past that side's span.
            // With an opening of 1.55 and LeftSpan 3.0, the left extent is max(2.1, 3.75) = 3.75.
            var leftOuterExtent = Mathf.Max(openingHalfWidth + 0.55f, site.LeftSpan + 0.75f);
            var rightOuterExtent = Mathf.Max(openingHalfWidth + 0.55f, site.RightSpan + 0.75f);
            OpeningHalfWidth = openingHalfWidth;
            LeftOuterExtent = leftOuterExtent;
            RightOuterExtent = rightOuterExtent;
            BulkheadDepth = bulkheadDepth;
            // Each leaf is centred at ±_leafHalfWidth and runs from the centre line to opening +
            // 0.3, overlapping the jamb by 0.3. Sliding by opening + 0.16 leaves the inner edge
            // 0.16 clear of the opening edge when fully open.
            var leafWidth = openingHalfWidth + 0.3f;
            _leafHalfWidth = leafWidth * 0.5f;
            _slideDistance = openingHalfWidth + 0.16f;
            // Seconds for a full open or close at the constant rate used in _Process.
            _slideDuration = heavy ? 1.35f : 0.55f;

            // One static body holds the shapes of both wings and the header. The leaves carry
            // their own bodies so their layers can be toggled separately.
            var bulkheadBody = new StaticBody3D { Name = "BulkheadCollider", CollisionLayer = DoorCollisionLayer, CollisionMask = 0 };
            AddChild(bulkheadBody);

            // With an opening of 1.55 and a left extent of 3.75, the wing is 2.2 wide and centred
            // at -2.65, covering -3.75 to -1.55.
            var leftWingWidth = leftOuterExtent - openingHalfWidth;
            var leftCenter = -(openingHalfWidth + leftWingWidth * 0.5f);
            AddBulkheadBlock("LeftWingWall", leftCenter, bulkheadHeight * 0.5f, leftWingWidth, bulkheadHeight, bulkheadDepth, plating, bulkheadBody);

            var rightWingWidth = rightOuterExtent - openingHalfWidth;
            var rightCenter = openingHalfWidth + rightWingWidth * 0.5f;
            AddBulkheadBlock("RightWingWall", rightCenter, bulkheadHeight * 0.5f, rightWingWidth, bulkheadHeight, bulkheadDepth, plating, bulkheadBody);

            var jambWidth = heavy ? 0.34f : 0.24f;
            var jambDepth = bulkheadDepth + 0.14f;
            // Jambs are meshes only and add no collision shape.
            foreach (var side in new[] { -1.0f, 1.0f })
            {
                AddChild(new MeshInstance3D
                {
                    Name = side < 0 ? "LeftJamb" : "RightJamb",
                    Mesh = new BoxMesh { Size = new Vector3(jambWidth, height, jambDepth) },
                    MaterialOverride = plating,
                    Position = new Vector3(side * (openingHalfWidth + jambWidth * 0.5f), height * 0.5f, 0.0f)
                });
            }

            // The header's underside sits at 5.33, 0.12 below the leaf tops so it overlaps them.
            // It is thick enough to reach the bulkhead top, but at least 0.45. Its centre shifts
            // when the wings differ: extents of 3.75 and 2.1 give a width of 5.85 centred at
            // -0.825, spanning -3.75 to 2.1.
            var headerHeight = height - 0.12f;
            var headerThickness = Mathf.Max(0.45f, bulkheadHeight - headerHeight);
            var totalWidth = leftOuterExtent + rightOuterExtent;
            var headerCenter = (rightOuterExtent - leftOuterExtent) * 0.5f;
            AddBulkheadBlock("HeaderTransom", headerCenter, headerHeight + headerThickness * 0.5f, totalWidth, headerThickness, bulkheadDepth, plating, bulkheadBody);
            // Vault door seams glow in the lock colour. Ordinary doors use the secondary material.
            var seamMat = heavy
                ? GlowMat(unlocked ? UnlockedGlowColor : LockedGlowColor, unlocked ? 2.6f : 2.2f)
                : secondary;
            (_leftLeaf, _leftBody) = BuildLeaf("LeftLeaf", -1.0f, leafWidth, height, leafThickness, plating, seamMat, heavy);
            (_rightLeaf, _rightBody) = BuildLeaf("RightLeaf", 1.0f, leafWidth, height, leafThickness, plating, seamMat, heavy);
            AddChild(_leftLeaf);
            AddChild(_rightLeaf);
            // The vault seal is parented to the left leaf at x = _leafHalfWidth, the leaf's inner
            // edge, so it sits on the centre seam when closed and slides away with that leaf. Its
            // z places it in front of the bulkhead on the side opposite IntoRoom.
            if (heavy)
            {
                var ringZ = -(bulkheadDepth * 0.5f) - 0.08f;
                _lockRing = new Node3D
                {
                    Name = "VaultLockSeal",
                    Position = new Vector3(_leafHalfWidth, height * 0.48f, ringZ)
                };
                _leftLeaf.AddChild(_lockRing);
                _lockRingMesh = new MeshInstance3D
                {
                    Name = "OuterSealRing",
                    Mesh = new TorusMesh { InnerRadius = 0.72f, OuterRadius = 0.98f, Rings = 8, RingSegments = 6 },
                    MaterialOverride = plating,
                    Rotation = new Vector3(Mathf.Pi * 0.5f, 0.0f, 0.0f)
                };
                _lockRing.AddChild(_lockRingMesh);
                _lockCoreMesh = new MeshInstance3D
                {
                    Name = "SealCore",
                    Mesh = new CylinderMesh { TopRadius = 0.52f, BottomRadius = 0.62f, Height = 0.14f, RadialSegments = 8 },
                    MaterialOverride = GlowMat(unlocked ? UnlockedGlowColor : LockedGlowColor, unlocked ? 3.0f : 2.4f),
                    Rotation = new Vector3(Mathf.Pi * 0.5f, 0.0f, 0.0f)
                };
                _lockRing.AddChild(_lockCoreMesh);
                // Four bars sit every 90° at radius 0.85, each rotated to point outward.
                // ApplyLeafOffsets turns the whole ring by up to 90° as the door opens.
                for (var bar = 0; bar < 4; bar++)
                {
                    var angle = bar * (Mathf.Pi * 0.5f);
                    _lockRing.AddChild(new MeshInstance3D
                    {
                        Name = $"SealBar{bar}",
                        Mesh = new BoxMesh { Size = new Vector3(0.16f, 0.55f, 0.14f) },
                        MaterialOverride = primary,
                        Position = new Vector3(Mathf.Sin(angle) * 0.85f, Mathf.Cos(angle) * 0.85f, -0.02f),
                        Rotation = new Vector3(0.0f, 0.0f, -angle)
                    });
                }
                _vaultLight = new OmniLight3D
                {
                    Name = "BossVaultLight",
                    Position = new Vector3(0.0f, height * 0.55f, -1.6f),
                    LightColor = unlocked ? UnlockedGlowColor : theme.Light.Lerp(LockedGlowColor, 0.55f),
                    LightEnergy = unlocked ? 2.2f : 1.9f,
                    OmniRange = 10.0f,
                    ShadowEnabled = false
                };
                AddChild(_vaultLight);
            }

            // With _openAmount at 0 this places both leaves closed and the ring unrotated.
            // Collision stays on, because 0 < 0.62 matches _collisionActive.
            ApplyLeafOffsets();
        }

        /// <summary>
        /// Adds a visible box and a matching collision box at the same local position. The shared
        /// body sits at the door origin, so mesh and shape line up.
        /// </summary>
        private void AddBulkheadBlock(
            string name,
            float cx,
            float cy,
            float width,
            float height,
            float depth,
            Material plating,
            StaticBody3D colliderBody)
        {
            AddChild(new MeshInstance3D
            {
                Name = name,
                Mesh = new BoxMesh { Size = new Vector3(width, height, depth) },
                MaterialOverride = plating,
                Position = new Vector3(cx, cy, 0.0f)
            });
            colliderBody.AddChild(new CollisionShape3D
            {
                Shape = new BoxShape3D { Size = new Vector3(width, height, depth) },
                Position = new Vector3(cx, cy, 0.0f)
            });
        }

        /// <summary>
        /// Builds one leaf around a node placed at side × _leafHalfWidth, with all parts local to
        /// it, so moving that node slides mesh and collider together. Returns the body so its layer
        /// can be switched without a node lookup.
        /// </summary>
        private (Node3D Leaf, StaticBody3D Body) BuildLeaf(string name, float side, float width, float height, float thickness, Material plating, Material seamMat, bool heavy)
        {
            var leaf = new Node3D { Name = name, Position = new Vector3(side * _leafHalfWidth, 0.0f, 0.0f) };
            leaf.AddChild(new MeshInstance3D
            {
                Name = "Slab",
                Mesh = new BoxMesh { Size = new Vector3(width, height, thickness) },
                MaterialOverride = plating,
                Position = new Vector3(0.0f, height * 0.5f, 0.0f)
            });
            // For the left leaf (side -1) this is +(width/2 - 0.05): the seam sits on the edge
            // facing the door's centre line. SetUnlocked finds it by the name "Seam".
            var innerEdgeX = -side * (width * 0.5f - 0.05f);
            leaf.AddChild(new MeshInstance3D
            {
                Name = "Seam",
                Mesh = new BoxMesh { Size = new Vector3(heavy ? 0.14f : 0.08f, height - 0.3f, thickness + 0.06f) },
                MaterialOverride = seamMat,
                Position = new Vector3(innerEdgeX, height * 0.5f, 0.0f)
            });
            var plateHeight1 = height * 0.32f;
            var plateHeight2 = height * 0.68f;
            // Two reinforcing plates at 32% and 68% of the height, tilted in opposite directions
            // and mirrored by side.
            foreach (var heightOffset in new[] { plateHeight1, plateHeight2 })
            {
                leaf.AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(width * 0.72f, heavy ? 0.34f : 0.22f, thickness + 0.12f) },
                    MaterialOverride = plating,
                    Position = new Vector3(side * 0.12f, heightOffset, 0.0f),
                    Rotation = new Vector3(0.0f, 0.0f, side * (heightOffset > height * 0.5f ? -0.18f : 0.18f))
                });
            }

            // The collider box matches the slab exactly. ApplyLeafOffsets toggles it by layer
            // rather than removing it.
            var body = new StaticBody3D { Name = "Collider", CollisionLayer = DoorCollisionLayer, CollisionMask = 0 };
            body.AddChild(new CollisionShape3D
            {
                Shape = new BoxShape3D { Size = new Vector3(width, height, thickness) },
                Position = new Vector3(0.0f, height * 0.5f, 0.0f)
            });
            leaf.AddChild(body);
            return (leaf, body);
        }

        /// <summary>
        /// Recolours the seal, light and both seams on every call, even when the state is
        /// unchanged. Seams get glow material whatever the door type. The vault light takes the
        /// plain lock colour here rather than the theme blend set at construction.
        /// </summary>
        public void SetUnlocked(bool unlocked, bool playEffects = true)
        {
            var changed = IsUnlocked != unlocked;
            IsUnlocked = unlocked;
            if (_lockCoreMesh is not null)
                _lockCoreMesh.MaterialOverride = GlowMat(unlocked ? UnlockedGlowColor : LockedGlowColor, unlocked ? 3.2f : 2.4f);
            if (_vaultLight is not null)
            {
                _vaultLight.LightColor = unlocked ? UnlockedGlowColor : LockedGlowColor;
                _vaultLight.LightEnergy = unlocked ? 2.4f : 1.9f;
            }
            var seamMat = GlowMat(unlocked ? UnlockedGlowColor : LockedGlowColor, unlocked ? 2.6f : 2.2f);
            if (_leftLeaf.GetNodeOrNull<MeshInstance3D>("Seam") is { } leftSeam)
                leftSeam.MaterialOverride = seamMat;
            if (_rightLeaf.GetNodeOrNull<MeshInstance3D>("Seam") is { } rightSeam)
                rightSeam.MaterialOverride = seamMat;
            // Locking snaps the door shut with no slide. ApplyLeafOffsets must run here because
            // _Process returns early while locked and would never move the leaves.
            if (!unlocked)
            {
                _targetOpen = false;
                _openAmount = 0.0f;
                ApplyLeafOffsets();
                return;
            }
            // Only a real locked-to-unlocked change sets the door to open and plays effects.
            // Repeat unlock calls only recolour. The slide itself happens in _Process.
            if (changed && unlocked)
            {
                _targetOpen = true;
                _clearTimer = 0.0f;
                // Sounds and shake need a world position, so they are skipped outside the tree,
                // when headless, or when playEffects is false.
                if (playEffects && !LaunchOptions.Headless && IsInsideTree())
                {
                    Sfx.Play(SfxCue.MetalCrash, GlobalPosition + Vector3.Up * 2.0f, 1.5f);
                    Sfx.Play(SfxCue.CraftDone, GlobalPosition + Vector3.Up * 2.0f, 0.5f);
                    Fx.ImpactFX.Shake(GlobalPosition, 0.35f, 18.0f);
                }
            }
        }

        /// <summary>
        /// While locked, the door only pulses the vault light and stays shut. While unlocked, it
        /// probes at most every 0.12 s. The probe timer is reset rather than added to, so long
        /// frames stretch the interval and the close delay becomes at least 2.04 s.
        /// </summary>
        public override void _Process(double delta)
        {
            var seconds = (float)delta;
            if (!IsUnlocked)
            {
                if (_vaultLight is not null && !LaunchOptions.Headless)
                {
                    // Energy swings between 1.2 and 2.1, with a period of 2π / 0.004 ≈ 1571 ms.
                    var pulse = 1.65f + 0.45f * Mathf.Sin(Time.GetTicksMsec() * 0.004f);
                    _vaultLight.LightEnergy = pulse;
                }
                return;
            }
            _probeTimer -= seconds;
            if (_probeTimer <= 0.0f)
            {
                _probeTimer = 0.12f;
                // The larger range applies while targeting open, giving the hysteresis described
                // at the range constants.
                if (IsAnyEntityNear(_targetOpen ? CloseRange : OpenRange))
                {
                    _targetOpen = true;
                    _clearTimer = 0.0f;
                }
                else if (_targetOpen)
                {
                    _clearTimer += 0.12f;
                    if (_clearTimer >= CloseDelay)
                        _targetOpen = false;
                }
            }
            var target = _targetOpen ? 1.0f : 0.0f;
            var previous = _openAmount;
            // MoveToward never overshoots the target. At 60 fps a normal door moves about 0.03 per
            // frame (0.0167 / 0.55), a vault door about 0.012.
            _openAmount = Mathf.MoveToward(_openAmount, target, seconds / _slideDuration);
            var isMoving = Mathf.Abs(_openAmount - previous) > 0.0001f;
            if (isMoving && !_wasMoving && !LaunchOptions.Headless && IsInsideTree())
                Sfx.Play(SfxCue.BoltLock, GlobalPosition + Vector3.Up * 2.0f, IsBossVaultDoor ? 1.0f : -4.0f);
            _wasMoving = isMoving;
            // Stationary frames skip ApplyLeafOffsets, so settled doors do no node or collision
            // writes.
            if (!isMoving)
                return;
            ApplyLeafOffsets();
        }

        /// <summary>
        /// Smoothstep easing: t = 3a² - 2a³, so an open amount of 0.25 gives t ≈ 0.156 and 0.5
        /// gives 0.5. The collision switch uses the raw amount, not t, and layers are written only
        /// when the switch flips.
        /// </summary>
        private void ApplyLeafOffsets()
        {
            var t = _openAmount * _openAmount * (3.0f - 2.0f * _openAmount);
            var offset = t * _slideDistance;
            _leftLeaf.Position = new Vector3(-_leafHalfWidth - offset, 0.0f, 0.0f);
            _rightLeaf.Position = new Vector3(_leafHalfWidth + offset, 0.0f, 0.0f);
            if (_lockRing is not null)
                _lockRing.Rotation = new Vector3(0.0f, 0.0f, t * (Mathf.Pi * 0.5f));
            var shouldCollide = _openAmount < PassableFraction;
            if (shouldCollide == _collisionActive)
                return;
            _collisionActive = shouldCollide;
            var layer = shouldCollide ? DoorCollisionLayer : 0u;
            _leftBody.CollisionLayer = layer;
            _rightBody.CollisionLayer = layer;
        }

        /// <summary>
        /// Counts any valid session body except dead players, and any animal not dead. Distance is
        /// measured flat on X and Z, and the height difference must be under 6. For range 6 the
        /// limit is 36, so a body at dx 4, dz 4 (32) counts. Returns false outside the tree.
        /// </summary>
        private bool IsAnyEntityNear(float range)
        {
            if (!IsInsideTree())
                return false;
            var doorPos = GlobalPosition;
            var rangeSq = range * range;
            var session = GameSession.Current;
            if (session is not null)
            {
                foreach (var kv in session.Bodies)
                {
                    if (!GodotObject.IsInstanceValid(kv.Value))
                        continue;
                    if (kv.Value is PlayerController pc && pc.IsDead)
                        continue;
                    var p = kv.Value.GlobalPosition;
                    var dx = (float)(p.X - doorPos.X);
                    var dz = (float)(p.Z - doorPos.Z);
                    if (dx * dx + dz * dz <= rangeSq && Mathf.Abs((float)(p.Y - doorPos.Y)) < 6.0f)
                        return true;
                }
            }
            // Animals are tested by their stored Position rather than a node's GlobalPosition.
            var field = AnimalField.Current;
            if (field is not null)
            {
                foreach (var animal in field.Animals)
                {
                    if (animal.IsDead)
                        continue;
                    var dx = (float)(animal.Position.X - doorPos.X);
                    var dz = (float)(animal.Position.Z - doorPos.Z);
                    if (dx * dx + dz * dz <= rangeSq && Mathf.Abs((float)(animal.Position.Y - doorPos.Y)) < 6.0f)
                        return true;
                }
            }
            return false;
        }
    }

    public sealed partial class DungeonCodePadNode : StaticBody3D
    {
        /// <summary>
        /// Registry is static and shared by every pad. Active hands out the live list, not a copy.
        /// </summary>
        public const float Reach = 3.2f;
        private static readonly List<DungeonCodePadNode> Registry = new();

        private readonly MeshInstance3D _statusBar;
        private readonly OmniLight3D _light;

        public static IReadOnlyList<DungeonCodePadNode> Active => Registry;
        public int WorldSeed { get; }
        public int Slot { get; }
        public int Floor { get; }
        public DungeonDoorNode Door { get; }
        public bool IsUnlocked => Door.IsUnlocked;

        /// <summary>
        /// Placed by FindCodePadPosition on the side opposite IntoRoom. The name uses a one-based
        /// floor number.
        /// </summary>
        public DungeonCodePadNode(
            DungeonLayout layout,
            int slot,
            DungeonDoorSite doorSite,
            DungeonDoorNode door,
            Material plating,
            BossTheme theme)
        {
            WorldSeed = layout.WorldSeedValue;
            Slot = slot;
            Floor = layout.Floor;
            Door = door;
            Name = $"BossCodePad_{slot}_L{layout.Floor + 1}";
            CollisionLayer = DungeonDoors.DoorCollisionLayer;
            CollisionMask = 0;
            var position = FindCodePadPosition(layout, doorSite, out var sideSign);
            Position = new Vector3(position.X, 0.0f, position.Y);
            var back = -doorSite.IntoRoom;
            var side = new Vector2(-doorSite.IntoRoom.Y, doorSite.IntoRoom.X);
            // Local +Z, where the keys and status bar face, points along back but is angled by
            // 0.35 against the pad's lateral offset, turning it toward the door's centre line.
            // With sideSign 0 it faces straight back.
            var faceBack = (back - side * (0.35f * sideSign)).Normalized();
            var yaw = Mathf.Atan2((float)faceBack.X, (float)faceBack.Y);
            Rotation = new Vector3(0.0f, yaw, 0.0f);

            AddChild(new MeshInstance3D
            {
                Name = "Pedestal",
                Mesh = new BoxMesh { Size = new Vector3(0.54f, 1.32f, 0.42f) },
                MaterialOverride = plating,
                Position = new Vector3(0.0f, 0.66f, 0.0f)
            });
            var head = new Node3D
            {
                Name = "ConsoleHead",
                Position = new Vector3(0.0f, 1.38f, 0.04f),
                Rotation = new Vector3(-0.48f, 0.0f, 0.0f)
            };
            AddChild(head);
            head.AddChild(new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = new Vector3(0.58f, 0.56f, 0.14f) },
                MaterialOverride = plating
            });
            // One glow material is shared by all twelve keys in a 4 × 3 grid spaced 0.13 across
            // and 0.095 down.
            var glyphMat = DungeonDoors.GlowMat(theme.Secondary.Lerp(new Color(0.35f, 0.95f, 1.0f), 0.5f), 2.4f);
            for (var row = 0; row < 4; row++)
            {
                for (var col = 0; col < 3; col++)
                {
                    head.AddChild(new MeshInstance3D
                    {
                        Mesh = new BoxMesh { Size = new Vector3(0.08f, 0.06f, 0.03f) },
                        MaterialOverride = glyphMat,
                        Position = new Vector3((col - 1) * 0.13f, 0.06f - row * 0.095f, 0.075f)
                    });
                }
            }
            _statusBar = new MeshInstance3D
            {
                Name = "StatusBar",
                Mesh = new BoxMesh { Size = new Vector3(0.42f, 0.07f, 0.04f) },
                MaterialOverride = DungeonDoors.GlowMat(door.IsUnlocked ? DungeonDoors.UnlockedGlowColor : DungeonDoors.LockedGlowColor, 2.8f),
                Position = new Vector3(0.0f, 0.19f, 0.075f)
            };
            head.AddChild(_statusBar);

            AddChild(new CollisionShape3D
            {
                Shape = new BoxShape3D { Size = new Vector3(0.62f, 1.65f, 0.52f) },
                Position = new Vector3(0.0f, 0.825f, 0.0f)
            });
            _light = new OmniLight3D
            {
                Name = "CodePadLight",
                Position = new Vector3(0.0f, 1.55f, 0.45f),
                LightColor = door.IsUnlocked ? DungeonDoors.UnlockedGlowColor : DungeonDoors.LockedGlowColor,
                LightEnergy = 1.3f,
                OmniRange = 5.5f,
                ShadowEnabled = false
            };
            AddChild(_light);
        }

        /// <summary>
        /// Recolours only. Lock state itself is read from the door through IsUnlocked.
        /// </summary>
        public void RefreshState(bool unlocked)
        {
            var colour = unlocked ? DungeonDoors.UnlockedGlowColor : DungeonDoors.LockedGlowColor;
            _statusBar.MaterialOverride = DungeonDoors.GlowMat(colour, 2.8f);
            _light.LightColor = colour;
        }

        /// <summary>
        /// The Contains check keeps a pad that leaves and re-enters the tree from being listed
        /// twice.
        /// </summary>
        public override void _EnterTree()
        {
            if (!Registry.Contains(this))
                Registry.Add(this);
        }

        public override void _ExitTree()
        {
            Registry.Remove(this);
        }

        /// <summary>
        /// Tries nine spots behind the door in order: first needing 0.55 clearance via IsClear,
        /// then any open cell via IsOpen. If none fits, falls back to 1.65 straight back with
        /// sideSign 1. Sign +1 pairs with LeftSpan and -1 with RightSpan.
        /// </summary>
        public static Vector2 FindCodePadPosition(DungeonLayout layout, DungeonDoorSite doorSite, out float sideSign)
        {
            var back = -doorSite.IntoRoom;
            var side = new Vector2(-doorSite.IntoRoom.Y, doorSite.IntoRoom.X);
            // Lateral offsets are the span minus 0.65, clamped to 0.75–1.55. A span of 3.0 gives
            // 1.55, and 1.2 gives 0.75.
            var leftWing = Math.Clamp(doorSite.LeftSpan - 0.65f, 0.75f, 1.55f);
            var rightWing = Math.Clamp(doorSite.RightSpan - 0.65f, 0.75f, 1.55f);
            var candidates = new[]
            {
                (Into: 1.85f, Sign: 1.0f, Lateral: leftWing),
                (Into: 1.85f, Sign: 1.0f, Lateral: leftWing * 0.75f),
                (Into: 1.85f, Sign: -1.0f, Lateral: rightWing),
                (Into: 1.85f, Sign: -1.0f, Lateral: rightWing * 0.75f),
                (Into: 2.45f, Sign: 1.0f, Lateral: leftWing * 0.75f),
                (Into: 2.45f, Sign: -1.0f, Lateral: rightWing * 0.75f),
                (Into: 1.65f, Sign: 1.0f, Lateral: 0.65f),
                (Into: 1.65f, Sign: -1.0f, Lateral: 0.65f),
                (Into: 1.85f, Sign: 0.0f, Lateral: 0.0f),
            };
            foreach (var candidate in candidates)
            {
                var floor = doorSite.Position + back * candidate.Into + side * (candidate.Sign * candidate.Lateral);
                if (layout.IsClear(floor, 0.55f))
                {
                    sideSign = candidate.Sign;
                    return floor;
                }
            }
            foreach (var candidate in candidates)
            {
                var floor = doorSite.Position + back * candidate.Into + side * (candidate.Sign * candidate.Lateral);
                if (layout.IsOpen((float)floor.X, (float)floor.Y))
                {
                    sideSign = candidate.Sign;
                    return floor;
                }
            }
            sideSign = 1.0f;
            return doorSite.Position + back * 1.65f;
        }

        /// <summary>
        /// Walks the list backward so RemoveAt does not skip entries, pruning pads that are freed
        /// or out of the tree. Uses full 3D squared distance against reach² (3.2 → 10.24). With ≤,
        /// a tie goes to the lower index, which is visited last. Returns null when nothing is in
        /// reach.
        /// </summary>
        public static DungeonCodePadNode? FindNearest(Vector3 playerPos, float reach = Reach)
        {
            DungeonCodePadNode? best = null;
            var bestDist = reach * reach;
            for (var index = Registry.Count - 1; index >= 0; index--)
            {
                var pad = Registry[index];
                if (!GodotObject.IsInstanceValid(pad) || !pad.IsInsideTree())
                {
                    Registry.RemoveAt(index);
                    continue;
                }
                var distance = (float)pad.GlobalPosition.DistanceSquaredTo(playerPos);
                if (distance <= bestDist)
                {
                    bestDist = distance;
                    best = pad;
                }
            }
            return best;
        }
    }

    public sealed partial class DungeonClueNode : StaticBody3D
    {
        public const float Reach = 3.2f;
        private static readonly List<DungeonClueNode> Registry = new();

        private readonly MeshInstance3D _pip;

        public static IReadOnlyList<DungeonClueNode> Active => Registry;
        public int WorldSeed { get; }
        public int Slot { get; }
        public int DigitIndex { get; }
        public char Digit { get; }
        /// <summary>
        /// Shows the digit's position as a Roman numeral, a middle dot, then the digit.
        /// </summary>
        public string DisplayCode => $"{DungeonCodeLock.RomanOf(DigitIndex)} · {Digit}";

        public DungeonClueNode(
            int worldSeed,
            int slot,
            DungeonClueSite site,
            char digit,
            Material plating,
            Material primary,
            BossTheme theme)
        {
            WorldSeed = worldSeed;
            Slot = slot;
            DigitIndex = site.DigitIndex;
            Digit = digit;
            Name = $"CipherTablet_{site.DigitIndex}";
            CollisionLayer = DungeonDoors.DoorCollisionLayer;
            CollisionMask = 0;
            Position = new Vector3(site.Position.X, 0.0f, site.Position.Y);
            var yaw = Mathf.Atan2((float)site.Facing.X, (float)site.Facing.Y);
            Rotation = new Vector3(0.0f, yaw, 0.0f);

            AddChild(new MeshInstance3D
            {
                Name = "Stele",
                Mesh = new BoxMesh { Size = new Vector3(0.92f, 2.05f, 0.30f) },
                MaterialOverride = plating,
                Position = new Vector3(0.0f, 1.025f, 0.0f)
            });
            // Trim strips at ±0.47 sit just outside the stele's 0.46 half-width.
            foreach (var side in new[] { -0.47f, 0.47f })
            {
                AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(0.06f, 1.85f, 0.34f) },
                    MaterialOverride = primary,
                    Position = new Vector3(side, 1.025f, 0.0f)
                });
            }
            // Single-sided and depth-tested, so the text reads only from the front (local +Z,
            // turned along site.Facing) and is hidden by geometry. z 0.17 sits just in front of
            // the 0.15 face.
            AddChild(new Label3D
            {
                Name = "GlyphText",
                Text = DisplayCode,
                FontSize = 96,
                PixelSize = 0.0042f,
                Modulate = theme.Secondary.Lerp(new Color(0.55f, 1.0f, 0.9f), 0.55f),
                OutlineModulate = new Color(0.02f, 0.08f, 0.1f),
                OutlineSize = 14,
                Position = new Vector3(0.0f, 1.38f, 0.17f),
                NoDepthTest = false,
                DoubleSided = false
            });
            // The pip starts in the unlock colour if DungeonCodeLock already has this clue as
            // discovered, and in the theme's primary colour otherwise.
            _pip = new MeshInstance3D
            {
                Name = "RecordedPip",
                Mesh = new BoxMesh { Size = new Vector3(0.56f, 0.07f, 0.04f) },
                MaterialOverride = DungeonDoors.GlowMat(
                    DungeonCodeLock.IsClueDiscovered(worldSeed, slot, site.DigitIndex)
                        ? DungeonDoors.UnlockedGlowColor
                        : theme.Primary,
                    2.6f),
                Position = new Vector3(0.0f, 0.88f, 0.16f)
            };
            AddChild(_pip);
            AddChild(new CollisionShape3D
            {
                Shape = new BoxShape3D { Size = new Vector3(0.98f, 2.1f, 0.38f) },
                Position = new Vector3(0.0f, 1.05f, 0.0f)
            });
            AddChild(new OmniLight3D
            {
                Name = "ClueLight",
                Position = new Vector3(0.0f, 1.45f, 0.65f),
                LightColor = theme.Secondary.Lerp(new Color(0.4f, 0.95f, 1.0f), 0.45f),
                LightEnergy = 1.25f,
                OmniRange = 6.5f,
                ShadowEnabled = false
            });
        }

        /// <summary>
        /// Returns RememberClue's result, but turns the pip to the recorded colour on every call,
        /// whether or not anything changed.
        /// </summary>
        public bool Record()
        {
            var changed = DungeonCodeLock.RememberClue(WorldSeed, Slot, DigitIndex, Digit);
            _pip.MaterialOverride = DungeonDoors.GlowMat(DungeonDoors.UnlockedGlowColor, 2.8f);
            return changed;
        }

        public override void _EnterTree()
        {
            if (!Registry.Contains(this))
                Registry.Add(this);
        }

        public override void _ExitTree()
        {
            Registry.Remove(this);
        }

        /// <summary>
        /// Same search as the pad version: backward walk with pruning of freed or detached tablets,
        /// squared 3D distance within reach², ties to the lower index, and null if none.
        /// </summary>
        public static DungeonClueNode? FindNearest(Vector3 playerPos, float reach = Reach)
        {
            DungeonClueNode? best = null;
            var bestDist = reach * reach;
            for (var index = Registry.Count - 1; index >= 0; index--)
            {
                var clue = Registry[index];
                if (!GodotObject.IsInstanceValid(clue) || !clue.IsInsideTree())
                {
                    Registry.RemoveAt(index);
                    continue;
                }
                var distance = (float)clue.GlobalPosition.DistanceSquaredTo(playerPos);
                if (distance <= bestDist)
                {
                    bestDist = distance;
                    best = clue;
                }
            }
            return best;
        }
    }
}
