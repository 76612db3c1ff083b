/*
 * Runs scripted multiplayer checks inside the game, keeping one group of state fields per
 * scenario; the code here carries out the archery and berries scenarios. In archery, the host
 * waits for bob, arms alice, and passes once a new arrow drop lands near her. Alice's client moves
 * and selects the bow, waits until it is ready, aims at the ground ahead and shoots eight arrows
 * through the real "attack" action, then checks her arrow count, stamina cost and focus. Bob's
 * client passes once it has seen a deep enough draw and an ArrowFlight node in the scene. In
 * berries, the host picks the nearest uncut berry clump to the spawn and passes when it is cut and
 * alice holds more berries.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.Bots;

namespace Zalteno.Core.Debug;

/// <summary>Drives real GameClients through a scripted interaction.
///
///   <c>--netscenario=archery</c>  host arms Alice with a bow and arrows; Alice
///                                 draws and looses on ordinary Attack input;
///                                 Bob sees her draw and the arrow in flight.
///   <c>--netscenario=berries</c>  host finds the nearest uncut berry clump to the
///                                 spawn; it passes once the clump is picked and
///                                 Alice holds more berries.
///
/// Every scenario polls a condition instead of sleeping a fixed delay.</summary>
public sealed partial class NetScenario : Node {
	/// <summary>
	/// Command-line prefix; the text after it names the scenario, as in --netscenario=archery.
	/// </summary>
	const string Flag = "--netscenario=";
	const string Blueprint = "workbench";
	const double TimeoutSeconds = 90.0;
	const double RetrySeconds = 3.0;

	double _elapsed;
	double _retryIn;
	bool _done;

	// ------------------------- archery action over the channel ------------------
	bool _archeryArmed;
	/// <summary>
	/// Shooter progress: 0 puts the bow in slot 8 and selects it, 1 waits until alice, bob and the
	/// arrows are ready, 2 aims and shoots.
	/// </summary>
	int _archeryStage;
	int _arrowsLoosed;
	/// <summary>
	/// Highest DrawShare bob has seen on alice; it only ever rises, and the watcher needs at least
	/// 0.3 before it looks for an arrow.
	/// </summary>
	float _bobSawDraw;
	double _archeryClock;
	/// <summary>
	/// Time attack has been held for the current draw; a value of zero or less marks a new draw,
	/// when the starting stamina is captured.
	/// </summary>
	double _holdTimer;
	/// <summary>
	/// Pause of 0.3 s after each release before the next press.
	/// </summary>
	double _shotCooldown;
	/// <summary>
	/// Tracks the press/release alternation used to nock an arrow while the bow holds no round.
	/// </summary>
	bool _nockPressed;
	/// <summary>
	/// Position captured when shooting starts; alice is put back here with zero velocity on every
	/// frame so that she stays in place while aiming.
	/// </summary>
	Vector3? _archeryOrigin;
	float _archeryYaw;
	Camera3D _archeryCam;
	/// <summary>
	/// Largest stamina drop over any single draw; a pass needs at least 1, together with a peak
	/// AimFocus of at least 0.3.
	/// </summary>
	float _mostDrawCost;
	float _mostFocus;

	// ------------------------- berries --------------------------------------------
	long _berryTargetId;
	Vector3 _berryTargetPos;
	double _berryClock;
	int _berryRequests;

	// ------------------------- bots -----------------------------------------------
	bool _botsSpawned;
	bool _botRetaliationOrdered;
	double _botShotDelay;
	BotEntry _scenarioBot;
	BotEntry _crafterBot;
	BotEntry _driverBot;
	BotEntry _builderBot;
	BotEntry _freeBot;
	Vehicle _driverCar;
	Vector3 _driverCarStart;
	int _buildStartPieceCount;
	bool _crafterDropoffOrdered;
	bool _crafterDone;
	bool _driverDone;
	bool _builderDone;
	bool _freeWillDone;
	Vector3 _botStartPos;
	bool _botWalkedClient;
	bool _aliceMovedToBot;
	Vector3 _clientBotStartPos;
	bool _clientSawBotStart;
	int _botsStage;
	double _botsClock;
	int _botsPress;
	double _slotClientIn;

	// ------------------------- contracts ------------------------------------------
	bool _contractsOpened;
	MonolithId _contractNode;
	bool _contractNodePicked;
	int _contractStage;
	int _contractInitialRound;
	int _contractInitialReward;
	double _contractRetry;

	// ------------------------- crowd ----------------------------------------------
	const int CrowdHorde = 150;
	const int CrowdWanted = 40;
	bool _crowdRaised;
	AnimalRecord _crowdTarget;

	// ------------------------- maintenance shutdown -------------------------------
	const int MaintenanceNotice = 10;
	bool _maintenanceWritten;
	bool _sawPlayers;

	// ------------------------- client terrain watch -------------------------------
	bool _watching;

	// ------------------------- respawn --------------------------------------------
	bool _sawCountdown;
	bool _doorPlaced;
	bool _doorDestroyRequested;
	int _respawnHostStage;
	int _respawnClientStage;

	double _respawnClock;

	// ------------------------- firearms -------------------------------------------
	const string Rifle = "ark24";
	const int RifleRounds = 30;
	const int Shots = 3;
	const double ShotGap = 0.4;
	const int BurstShots = 5;
	bool _rifleGiven;
	double _fireDiag;
	int _shotsFired;
	double _fireClock;

	// ------------------------- modes ----------------------------------------------
	const string AmmoItem = "rifle_ammo";
	const int PartRounds = 5;
	const int AmmoGiven = 100;
	bool _modesClientReloaded;
	double _modesClock;

	// ------------------------- regrowth ------------------------------------------
	int _treeHostStage;
	long _felledCell;
	double _regrowShiftDelay;
	int _regrowStage;
	long _regrowCell;
	double _shootClock;
	int _shootStage;
	int _pressFrames;
	double _shootWaitBob;

	// ------------------------- hit ------------------------------------------------
	const string TargetId = "cow";
	const float FirstHit = 10f;
	AnimalRecord _target;
	AnimalRecord _hitTarget;
	int _hitHostStage;
	int _hitClientStage;

	// ------------------------- stand ----------------------------------------------
	const double StandSeconds = 4.0;
	const float Tolerance = 0.75f;
	Vector3? _origin;
	double _phaseClock;
	int _phase;
	float _pinY;
	int _sentAtStandStart;
	double _hostStandClock;
	int _hostStage;

	// ------------------------- animals --------------------------------------------
	const string CowId = "cow";
	bool _cowsSpawned;
	int _animalStage;
	double _animalClock;
	double _goneFor;

	// ------------------------- forage ---------------------------------------------
	bool _forageArmed;
	long _forageTargetId;
	Vector3 _forageTargetPos;
	Vector3 _forageStand;
	int _forageStage;
	double _forageClock;
	int _foragePress;
	Camera3D _forageCam;
	double _forageLogTimer;

	// ------------------------- jet ------------------------------------------------
	bool _jetSpawned;
	long _jetId;
	Vector3 _jetStartPos;
	bool _jetHostSawBoard;
	bool _jetHostSawAb;
	double _jetHostLogTimer;
	int _jetStage;
	double _jetRetryTimer;
	double _jetHoldTimer;
	double _jetLogTimer;
	bool _jetInputsHeld;
	Vector3 _jetBobInitialPos;
	bool _jetBobHasInitial;
	bool _jetBobSawAb;
	double _jetBobLogTimer;

	// ------------------------- mesh -----------------------------------------------
	const string MeshFlag = "--netmesh=";
	const string BodiesFlag = "--netbodies=";
	const double MeshTimeoutSeconds = 200.0;
	const string MeshBuilder = "alice";
	const string MeshLeaver = "bob";
	const string MeshDropItem = "canned_beans";
	const int PhaseBodies = 0;
	const int PhaseMove = 1;
	const int PhaseBuild = 2;
	const int PhaseDrop = 3;
	const int PhaseTake = 4;
	const int PhaseLeave = 5;
	const double MeshGraceSeconds = 3.0;
	const double MeshLeaveSeconds = 60.0;
	int _meshPhase;
	bool _meshWorking;
	double _meshClock;
	double _meshAnnounceIn;
	double _meshLogIn;
	double _meshRetryIn;
	bool _meshHooked;
	bool _meshLeft;
	bool _meshWatchingLeave;
	int _pinStage;
	Vector3 _meshHome;
	Vector3 _meshSpot;
	int _meshAttempts;
	int _dropBaseline;
	int _bagTarget;
	bool _dropSpawned;

	// ------------------------- pvp ------------------------------------------------
	bool _pvpArmed;
	int _pvpStage;
	double _pvpClock;
	int _pvpPress;

	// ------------------------- ring gun -------------------------------------------
	bool _ringGunBoatSpawned;
	double _ringGunHostLogTimer;
	Camera3D _ringGunCamera;
	double _ringGunBoardTimer;
	double _ringGunHoldTimer;
	bool _ringGunTriggerPressed;
	double _ringGunLogTimer;
	bool _ringGunMuzzleHooked;
	bool _ringGunSawMuzzleFlash;
	double _ringGunBobLogTimer;

	// ------------------------- rwsmount -----------------------------------------
	const string RwsItem = "rws";
	bool _rwsSpawned;
	bool _rwsHostSawFit;
	bool _rwsHostSawTurn;
	double _rwsHostLogTimer;
	int _rwsStage;
	Camera3D _rwsCamera;
	double _rwsRetryTimer;
	double _rwsHoldTimer;
	bool _rwsTriggerPressed;
	double _rwsLogTimer;
	bool _rwsBobSawFit;
	bool _rwsBobSawTurn;
	bool _rwsBobSawFire;
	bool _rwsBobMuzzleHooked;
	double _rwsBobLogTimer;

	// ------------------------- showroom -----------------------------------------
	int _showroomStage;
	int _showroomPickedId;
	Vector3 _showroomPickedPos;
	int _showroomInitialCount;
	double _showroomRetry;

	// ------------------------- sit ------------------------------------------------
	const int SitScenarioPose = 3;
	int _sitStage;
	double _sitClock;
	double _sitRetry;
	long _sitChair;
	bool _sitHostSawChair;

	// ------------------------- skill, all three tiers -----------------------------
	Vector3? _skillOrigin;
	double _skillClock;
	int _skillChops;
	double _skillChopClock;
	bool _skillHostDone;
	bool _skillCarSpawned;
	SkillPhase _skillPhase;
	JumpStep _jumpStep;
	int _skillJumpsCompleted;
	double _skillJumpStepTimer;
	bool _skillJumpAirborne;
	double _skillCrouchTimer;
	DriveStep _driveStep;
	double _skillDriveTimer;
	double _skillDriveStepTimer;
	double _skillDriveLogTimer;
	bool _skillEngineToggled;

	// ------------------------- storage --------------------------------------------
	const string ChestItem = "storage_chest";
	const int StoredWood = 10;
	int _storageStage;
	double _storageClock;
	double _storageRetry;
	bool _storageHooked;

	// ------------------------- stump (axe cuts a standing REAL pine) --------------
	bool _stumpArmed;
	long _stumpId;
	Vector3 _stumpPos;
	float _stumpAimHeight;
	Vector3 _stumpStand;
	int _stumpStage;
	double _stumpClock;
	int _stumpPress;
	Camera3D _stumpCam;
	double _stumpLog;

	// ------------------------- teams ----------------------------------------------
	bool _teamsHostPassed;
	bool _teamsSpeakerHooked;
	bool _teamsSpeakerSent;
	bool _teamsSpeakerHeardBack;
	double _teamsSpeakerSettle;
	bool _teamsListenerHooked;
	bool _switchedTeam;
	bool _receivedTeamChat;
	int _receivedTeamChatTeam;
	bool _receivedChat;
	bool _receivedPing;
	bool _pingLogged;

	// ------------------------- record ---------------------------------------------
	bool _recordingStarted;
	double _recordTimer;

	// ------------------------- listener port --------------------------------------
	long _listenerAlicePeer;
	int _listenerAliceTeam;
	int _listenerMyTeam;

	// ------------------------- treat ---------------------------------------------
	bool _treatBled;
	double _treatClock;
	double _treatAsk;
	bool _treatHeld;
	float _treatLastBleed;
	int _treatMost;
	const string TreatItem = "bandage";

	/// <summary>
	/// Lets go of the synthetic attack press so it does not stay held once the shooting is over.
	/// </summary>
	static void ReleaseArcheryActions() {
		Input.ActionRelease("attack");
	}

	/// <summary>
	/// Linear scan of the main slots that skips empty ones; returns the first slot index whose item
	/// matches, or -1 when none does.
	/// </summary>
	static int FindItemInBag(PlayerInventory bag, string itemId) {
		for (int i = 0; i < bag.Main.Size; i++) {
			ItemStack stack = bag.Main[i];
			if (stack != null && stack.ItemId == itemId)
				return i;
		}
		return -1;
	}

	/// <summary>
	/// Host side of archery, split on _archeryArmed. It returns quietly until alice's inventory
	/// node exists.
	/// </summary>
	void WatchArcheryHost(GameSession session, double delta) {
		PlayerController alice = Named(session, "alice");
		PlayerInventory bag = alice?.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
		if (bag == null)
			return;

		// Arming waits for bob and happens once. Every existing ground drop id is recorded first,
		// so arrows already lying around can never satisfy the check below.
		if (!_archeryArmed) {
			if (Named(session, "bob") == null)
				return;
			_archeryArmed = true;
			foreach (DroppedItem drop in session.Drops.Items)
				_initialDrops.Add(drop.DropId);
			// Clears any old bow and arrow stacks, so that alice ends up with only the bow and the
			// 20 arrows given next.
			for (int i = 0; i < bag.Main.Size; i++) {
				ItemStack stack = bag.Main[i];
				if (stack != null && (stack.ItemId == "bow" || stack.ItemId == "arrow"))
					bag.Main[i] = null;
			}
			bag.ServerGive(new ItemStack("bow", 1, 1f, 0, FireMode.Single, null));
			bag.ServerGive(new ItemStack("arrow", 20, 1f, -1, FireMode.Single, null));
			GD.Print($"[scenario] host armed alice with bow and 20 arrows ({_initialDrops.Count} existing ground drop(s))");
			return;
		}

		// Passes on the first drop that was not recorded at arming, holds arrows and lies within
		// 40 m of alice. For example, a new arrow 12 m away passes; one 55 m away is ignored and
		// checked again next frame.
		foreach (DroppedItem drop in session.Drops.Items) {
			if (_initialDrops.Contains(drop.DropId) || drop.Stack.ItemId != "arrow")
				continue;
			var distance = drop.GlobalPosition.DistanceTo(alice.GlobalPosition);
			if (distance <= 40) {
				Finish(true, $"host confirmed recovered arrow drop {drop.DropId} at {drop.GlobalPosition} ({distance:0.#} m from alice)");
				return;
			}
		}
	}

	/// <summary>
	/// Bob's client side. It ratchets up the highest draw share seen while alice holds the bow,
	/// then searches the whole scene recursively for a node whose name starts with ArrowFlight and
	/// passes on the first match.
	/// </summary>
	void ArcheryWatch(GameSession session) {
		if (session.LocalClient?.Body == null)
			return;

		PlayerController alice = Named(session, "alice");
		if (alice != null && alice.HoldingBow && alice.DrawShare > _bobSawDraw) {
			_bobSawDraw = alice.DrawShare;
			GD.Print($"[scenario] bob sees alice's bow drawn to {_bobSawDraw:0.00}");
		}
		if (_bobSawDraw < 0.3f)
			return;

		Node scene = session.GetTree()?.CurrentScene;
		if (scene?.FindChild("ArrowFlight*", true, false) is ArrowFlight arrow)
			Finish(true, $"bob saw alice draw to {_bobSawDraw:0.00} and {arrow.Name} at {arrow.GlobalPosition} flying toward {arrow.GlobalTransform.Basis.Y}");
	}

	/// <summary>
	/// Alice's client side. Each frame it does nothing while there is no body or inventory, while a
	/// runtime exists but its simulation is not live, or while no bow is in the bag.
	/// </summary>
	void ArcheryShooter(GameSession session, double delta) {
		GameClient client = session.LocalClient;
		PlayerController body = client?.Body;
		if (body == null)
			return;
		PlayerInventory bag = client.Inventory;
		if (bag == null)
			return;
		WorldRuntime runtime = session.Runtime;
		if (runtime != null && !runtime.IsSimulationLive)
			return;

		int bowSlot = FindItemInBag(bag, "bow");
		if (bowSlot < 0)
			return;

		if (_archeryStage == 0) {
			// Moves the bow to slot 8, then returns; the next frame finds it there and selects it.
			if (bowSlot != 8) {
				bag.Perform(InventoryOp.Move, SlotRef.Main(bowSlot), SlotRef.Main(8), 0);
				return;
			}
			bag.Selected = bowSlot;
			_archeryStage = 1;
			return;
		}

		// Readiness needs HoldingFirearm, a body named bob in the session, and at least 20 arrows.
		// The log fires only on the frame where the waiting clock first passes 5 s.
		if (_archeryStage == 1) {
			PlayerController.TraceShots = true;
			bool bobPresent = session.Bodies.Values.Any(b => GameSession.DisplayNameOf(b) == "bob");
			int arrows = bag.Main.CountOf("arrow");
			if (!body.HoldingFirearm || !bobPresent || arrows < 20) {
				_archeryClock += delta;
				if (_archeryClock > 5 && _archeryClock - delta <= 5)
					GD.Print($"[scenario] alice waiting: holding firearm={body.HoldingFirearm}, bob in session={bobPresent}, arrows={arrows}");
				return;
			}

			// Later compared with the bag count to prove the arrows were really spent.
			_initialArrowCount = arrows;
			_archeryOrigin = body.GlobalPosition;
			_archeryYaw = body.ModelYaw;

			// Tries eight yaws 45° apart and keeps the one with the highest terrain 15 m ahead;
			// ties keep the earlier yaw. Forward is (-sin yaw, 0, -cos yaw), so yaw 0 faces -Z and
			// yaw π/2 faces -X.
			TerrainField field = WorldRuntime.Current?.Field;
			if (field != null) {
				float highest = float.MinValue;
				float bestYaw = _archeryYaw;
				for (int i = 0; i < 8; i++) {
					float yaw = (float)(i * (System.Math.PI / 4));
					Vector3 direction = new Vector3(-Mathf.Sin(yaw), 0, -Mathf.Cos(yaw));
					Vector3 probe = body.GlobalPosition + direction * 15f;
					float ground = field.Height((float)probe.X, (float)probe.Z);
					if (ground > highest) {
						highest = ground;
						bestYaw = yaw;
					}
				}
				_archeryYaw = bestYaw;
				GD.Print($"[scenario] alice selected shooting yaw={_archeryYaw:0.00} (ground 15m ahead at Y={highest:0.0})");
			}

			// Uses the player camera's Camera3D when one exists; otherwise it adds its own camera
			// under the session and makes it current.
			if (_archeryCam == null) {
				var playerCamera = session.GetTree().Root.FindChild("PlayerCamera", true, false) as ThirdPersonCamera;
				_archeryCam = playerCamera?.Camera;
				if (_archeryCam == null) {
					_archeryCam = new Camera3D { Name = "ArcheryCamera", Current = true, Far = 1000, Fov = 60 };
					session.AddChild(_archeryCam);
				}
				_archeryCam.Current = true;
				_archeryCam.MakeCurrent();
			}

			// Reset so that stage 2 can reuse the clock for its 5 s wait after the last shot.
			_archeryClock = 0;
			_archeryStage = 2;
			GD.Print($"[scenario] alice ready with bow and {_initialArrowCount} arrows; bob is present; beginning to shoot");
			return;
		}

		if (_archeryOrigin is Vector3 origin) {
			body.GlobalPosition = origin;
			body.Velocity = Vector3.Zero;
		}

		// After eight arrows, the bag must have lost at least eight: from 20, at most 12 may
		// remain. Draw cost and focus are checked next; if the count has not dropped yet, it waits
		// up to 5 s and then fails.
		if (_arrowsLoosed >= 8) {
			ReleaseArcheryActions();
			int left = bag.Main.CountOf("arrow");
			if (left <= _initialArrowCount - 8) {
				if (_mostDrawCost < 1f || _mostFocus < 0.3f) {
					Finish(false, $"drawing cost at most {_mostDrawCost:0.0} stamina and focus reached {_mostFocus:0.00}: the draw does not tire or concentrate");
					return;
				}
				Finish(true, $"alice loosed {_arrowsLoosed} arrows on real input; bag arrows dropped from {_initialArrowCount} to {left}");
				return;
			}
			_archeryClock += delta;
			if (_archeryClock > 5)
				Finish(false, $"alice loosed {_arrowsLoosed} arrows but bag arrows is {left} (expected <= {_initialArrowCount - 8})");
			return;
		}

		// Aims at the ground 15 m ahead from an eye point 1.4 m above the body. For example, a
		// target 1.4 m below the eye gives aim.Y ≈ -0.093, so the pitch is about -0.093 rad,
		// slightly downward.
		Vector3 forward = new Vector3(-Mathf.Sin(_archeryYaw), 0, -Mathf.Cos(_archeryYaw));
		Vector3 target = body.GlobalPosition + forward * 15f;
		TerrainField terrain = WorldRuntime.Current?.Field;
		if (terrain != null)
			target.Y = terrain.Height((float)target.X, (float)target.Z);
		Vector3 eye = body.GlobalPosition + Vector3.Up * 1.4f;
		Vector3 aim = (target - eye).Normalized();
		float pitch = (float)Mathf.Asin(aim.Y);

		if (_archeryCam != null) {
			_archeryCam.GlobalPosition = eye;
			_archeryCam.LookAt(target, Vector3.Up);
			_archeryCam.MakeCurrent();
		}
		// Turns the follow camera, the body yaw and the first-person facing the same way, so the
		// shot leaves along the aim.
		if (session.GetTree().Root.FindChild("PlayerCamera", true, false) is ThirdPersonCamera followCamera)
			followCamera.LookAtDirection(aim);
		body.Rotation = new Vector3(0, _archeryYaw, 0);
		body.SyncFirstPersonFacing(_archeryYaw, pitch);

		// Shoots only while the selected slot actually holds the bow.
		ItemStack held = bag.SelectedStack;
		if (held == null || held.ItemId != "bow")
			return;

		if (_shotCooldown > 0) {
			_shotCooldown -= delta;
			return;
		}

		// With no round loaded, this nocks: press attack for one frame, release on the next, and
		// repeat. While the body reports IsReloading the press stays released and the alternation
		// restarts.
		if (held.RoundsLoaded == 0) {
			if (body.IsReloading) {
				Input.ActionRelease("attack");
				_nockPressed = false;
				return;
			}
			if (!_nockPressed) {
				Input.ActionPress("attack", 1f);
				_nockPressed = true;
				return;
			}
			Input.ActionRelease("attack");
			if (!body.IsReloading)
				_nockPressed = false;
			return;
		}

		// With a round loaded, attack is held down. Stamina is sampled when the draw starts and
		// the peak AimFocus is tracked.
		_nockPressed = false;
		Input.ActionPress("attack", 1f);
		float stamina = body.Vitals?.CurrentStamina ?? -1f;
		if (_holdTimer <= 0)
			_drawStartStamina = stamina;
		_holdTimer += delta;
		_mostFocus = Mathf.Max(_mostFocus, body.AimFocus);

		// Alternates draw lengths: even-numbered shots are held 1.0 s and odd-numbered shots 2.5
		// s. On release, the stamina spent since the draw began feeds the largest recorded cost.
		double holdFor = _arrowsLoosed % 2 == 0 ? 1.0 : 2.5;
		if (_holdTimer >= holdFor) {
			float share = body.DrawShare;
			_mostDrawCost = Mathf.Max(_mostDrawCost, _drawStartStamina - stamina);
			GD.Print($"[scenario] alice loosed arrow {_arrowsLoosed + 1} at DrawShare={share:0.00} " + $"focus={body.AimFocus:0.00} stamina {_drawStartStamina:0.0} -> {stamina:0.0}");
			Input.ActionRelease("attack");
			_arrowsLoosed++;
			_holdTimer = 0;
			_shotCooldown = 0.3;
		}
	}

	/// <summary>
	/// Returns null when the berry season position is NaN or bilberries do not bear at full
	/// density; otherwise it searches outward from the spawn for an uncut berry clump.
	/// </summary>
	static (long Id, Vector3 Position)? FindDeterministicBerries(WorldRuntime world) {
		if (float.IsNaN(BerrySeason.Position) || !BerrySeason.Bears(GroundCover.Kind.Bilberry, 1f))
			return null;

		// Falls back to the world origin when no spawn is found. Tiles are 48 units wide, so a
		// spawn at X = -10 lies in tile -1 because FloorToInt rounds down.
		Vector3 spawn = world.TryFindSpawn(0, out Vector3 found) ? found : Vector3.Zero;
		int tileX = Mathf.FloorToInt((float)spawn.X / 48f);
		int tileZ = Mathf.FloorToInt((float)spawn.Z / 48f);

		// Searches square rings by Chebyshev distance: ring r visits only the tiles whose larger
		// axis offset equals r, out to ring 24. The result is the closest clump within the first
		// ring that has one, so clumps in later rings are not compared against it.
		for (int ring = 0; ring <= 24; ring++) {
			long? bestId = null;
			Vector3 bestPos = Vector3.Zero;
			float bestDist = float.MaxValue;
			for (int x = tileX - ring; x <= tileX + ring; x++) {
				for (int z = tileZ - ring; z <= tileZ + ring; z++) {
					if (System.Math.Max(System.Math.Abs(x - tileX), System.Math.Abs(z - tileZ)) != ring)
						continue;
					var tile = new Rect2(x * 48f, z * 48f, 48f, 48f);
					// Rebuilds the ground cover for the tile at density 1 and keeps only the berry
					// meshes. Each instance is a 20-float record whose X, Y and Z are read at
					// offsets 3, 7 and 11.
					foreach (PropGroup group in GroundCover.Build(world.Surface, tile, 1f).Groups) {
						if (!PropMaterial.IsCoverBerry(group.MeshIndex))
							continue;
						for (int i = 0; i < group.Count; i++) {
							var pos = new Vector3(group.Buffer[i * 20 + 3], group.Buffer[i * 20 + 7], group.Buffer[i * 20 + 11]);
							long id = BushCuts.CoverIdAt((float)pos.X, (float)pos.Z);
							float dist = (float)new Vector2(pos.X - spawn.X, pos.Z - spawn.Z).LengthSquared();
							if (BushCuts.IsCut(id))
								continue;
							// Keeps the smallest horizontal squared distance to the spawn and
							// breaks ties with the lower id, so the choice does not depend on
							// iteration order.
							if (dist < bestDist || (dist == bestDist && id < bestId)) {
								bestDist = dist;
								bestId = id;
								bestPos = pos;
							}
						}
					}
				}
			}
			if (bestId.HasValue)
				return (bestId.Value, bestPos);
		}
		return null;
	}

	/// <summary>
	/// Host side of berries. The first call with no target chooses one and records alice's combined
	/// bilberry and lingonberry count.
	/// </summary>
	void WatchBerriesHost(GameSession session, double delta) {
		WorldRuntime world = WorldRuntime.Current;
		if (world == null)
			return;
		PlayerInventory bag = Named(session, "alice")?.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
		if (bag == null)
			return;

		if (_berryTargetId == 0) {
			var found = FindDeterministicBerries(world);
			// Fails if the season is known but no clump is found; while the season is NaN it keeps
			// retrying on later frames.
			if (found == null) {
				if (!float.IsNaN(BerrySeason.Position))
					Finish(false, $"host found no bilberry or lingonberry in fruit within 24 tiles of the spawn (season {BerrySeason.Position:0.00})");
				return;
			}
			(_berryTargetId, _berryTargetPos) = found.Value;
			_berriesBefore = bag.CountOf("bilberries") + bag.CountOf("lingonberries");
			GD.Print($"[scenario] host: berry clump {_berryTargetId} at {_berryTargetPos.Snapped(Vector3.One * 0.1f)}; alice holds {_berriesBefore} berries");
			return;
		}

		// Once the chosen clump is cut, the scenario ends: it passes only if alice's berry count
		// rose, and fails otherwise.
		if (BushCuts.IsCut(_berryTargetId)) {
			int berries = bag.CountOf("bilberries") + bag.CountOf("lingonberries");
			Finish(berries > _berriesBefore, $"host: clump {_berryTargetId} picked, alice's berries {_berriesBefore} -> {berries}");
		}
	}
}
