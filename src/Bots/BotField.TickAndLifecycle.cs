using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Stats.Skills;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Bots
{
	/// <summary>
	/// Authority-only bot runner. Owns the brain table keyed by synthetic peer id,
	/// ticks each brain-controlled body, and keeps <c>GameHost</c>'s player list in
	/// step (register on spawn, unregister on removal). Clients see bots purely as
	/// ordinary synced players.
	///
	/// The brains follow the "intelligence paradigm": every bot is a living person
	/// driven by need + context, may wander off and find things itself, and is
	/// coloured by a persistent psychology that shapes how it behaves.
	/// </summary>
	public sealed partial class BotField : Node
	{
		public static BotField Current { get; private set; }
		public required GameSession Session { get; init; }

		/// <summary>Bot body slots for a server with <paramref name="maxPlayers"/> slots and <paramref name="humans"/>
		/// people on it, with one slot always left open for someone to join. Xpilot's original setter allows
		/// <c>#robots + #humans <= MaxPlayers - 1</c>; saying that outright is what let a server "go Open while Full"
		/// (the bots filled the server, the player list filtered them out, and joiners found the Join button disabled
		/// until one of the bots despawned).</summary>
		public static int BotSlots(int maxPlayers, int humans) => Math.Max(0, maxPlayers - 1 - humans);

		/// <summary>Bot slots open right now. The sole authority on bot count: the admin commands, the panel and the
		/// respawn path all consult it. Without a host, or when bots don't take player slots, it reports
		/// <see cref="MaxBots"/>.</summary>
		public int BotRoom => BotsTakeSlots && Session.Host is { } host
			? Math.Min(MaxBots, BotSlots(Session.MaxPlayers, host.HumansAndJoining))
			: MaxBots;

		public double LastStepMs { get; private set; }
		public long ThinkCount { get; private set; }
		public long WalkCount { get; private set; }
		/// <summary>
		/// Stopwatch ticks are converted to milliseconds. For example, 10,000 ticks at 10 MHz is 1
		/// ms.
		/// </summary>
		public double ThinkMsTotal => _thinkTicks * 1000.0 / Stopwatch.Frequency;
		public double WalkMsTotal => _walkTicks * 1000.0 / Stopwatch.Frequency;

		public IReadOnlyCollection<BotEntry> All => _bots.Values;
		public int Count => _bots.Count;

		/// <summary>Smoothed FPS the pacing thresholds read.</summary>
		public float PacingFps => _smoothFps;

		/// <summary>
		/// Fewer frames mean rarer thinks: 60 fps gives 2, 50 gives 3, 40 gives 4, and 30 gives 6.
		/// A human within 15 m caps it at 3, so at 30 fps a nearby bot thinks every third tick
		/// rather than every sixth. With LoadLod off, every bot thinks every tick.
		/// </summary>
		public static int ThinkStride(float fps, float nearestHumanMetres)
		{
			if (!LoadLod) return 1;
			int stride = fps >= 57f ? 2 : fps >= 48f ? 3 : fps >= 38f ? 4 : 6;
			if (nearestHumanMetres < 15f) stride = Math.Min(stride, 3);
			return stride;
		}

		/// <summary>
		/// The walk stride depends only on distance. For example, 20 m gives 1, 40 m gives 2, and
		/// 100 m gives 4.
		/// </summary>
		public static int WalkStride(float nearestHumanMetres)
		{
			if (!LoadLod) return 1;
			return nearestHumanMetres <= 30f ? 1 : nearestHumanMetres <= 75f ? 2 : 4;
		}

		public override void _EnterTree() => Current = this;

		public override void _ExitTree()
		{
			// Persistent state is captured and saved before the navigators are disposed.
			CapturePersistent();
			_store?.Save();
			foreach (var bot in _bots.Values) bot.Navigator.Dispose();
			if (Current == this) Current = null;
		}

		public override void _Ready()
		{
			if (Session.IsAuthority && Session.Runtime != null)
				_store = BotStore.LoadFrom(UserPaths.World(Session.WorldPresetId, Session.WorldSeed));
			// Standalone tool, so it gets editor chrome: the bots' states drawn over the terrain.
			if (Session.IsAuthority && !LaunchOptions.Headless)
			{
				_debugDraw = new BotDebugDraw { Name = nameof(BotDebugDraw) };
				AddChild(_debugDraw);
			}
		}

		public override void _Notification(int what)
		{
			// A window close also saves, since the tree may not be torn down cleanly.
			if (what == NotificationWMCloseRequest && Session.IsAuthority)
			{
				CapturePersistent();
				_store?.Save();
			}
		}

		public override void _PhysicsProcess(double delta)
		{
			long lifeT = LifeProfile.Begin();
			FieldTick(delta);
			LifeProfile.End("BotField", lifeT);
		}

		private void FieldTick(double delta)
		{
			if (!Session.IsAuthority || Session.Host is not { } host || Session.State != GameSession.SessionState.Running) return;
			if (!_restored)
			{
				// _Ready loads the store only when Runtime already exists. This covers a runtime
				// that appears later. Restoring happens once, on the first authority tick that is
				// running.
				_store ??= Session.Runtime != null ? BotStore.LoadFrom(UserPaths.World(Session.WorldPresetId, Session.WorldSeed)) : null;
				_restored = true;
				RestorePersistentBots();
			}
			// The slot check runs every half second, not every frame.
			_slotCheckIn -= delta;
			if (_slotCheckIn <= 0d) { _slotCheckIn = 0.5d; KeepSlotFree(); }

			long frameBegin = Stopwatch.GetTimestamp();
			_thinkTick++;
			_gatherScansThisTick = 0;

			double smoothing = Engine.GetFramesPerSecond();
			// This is an exponential average, 90% old and 10% new. At 60 smoothed with a 40
			// reading, it becomes 58. A zero reading keeps the previous value.
			_smoothFps = smoothing > 0d ? (float)(_smoothFps * 0.9d + smoothing * 0.1d) : _smoothFps;
			double now = host.UptimeSeconds;
			float dt = (float)delta;

			_humanScratch.Clear();
			foreach (var ps in host.Players)
			{
				if (ps.IsBot) continue;
				var humanBody = ps.Body3D;
				// Freed bodies are skipped so the distance list never reads a disposed node.
				if (humanBody != null && GodotObject.IsInstanceValid(humanBody)) _humanScratch.Add(humanBody.GlobalPosition);
			}

			var runtime = Session.Runtime;
			var field = runtime?.Field;
			var camps = field == null ? Array.Empty<CampSite>() : CampSites.Of(field);
			int activeTeams = Session.Teams.Rules.Teams;
			foreach (var bot in _bots.Values)
			{
				var body = bot.Body;
				if (body == null || !GodotObject.IsInstanceValid(body)) continue;

				if (body.IsDead)
				{
					// A dead bot gives up its seat so the vehicle isn't held by a body that can't
					// drive.
					if (body.IsSeated) Session.Vehicles.ServerDisembarkBot(bot.PeerId);
					// On the first dead frame, only the respawn time is set. A RespawnAt of 0
					// means no respawn is pending.
					if (bot.RespawnAt <= 0d)
					{
						bot.RespawnAt = now + BotCatalog.RespawnSeconds;
						continue;
					}
					if (now < bot.RespawnAt) continue;
					bot.RespawnAt = 0d;
					bot.Navigator.Clear();
					// A new life is a new person: purpose, fixation and body strategies die with the old one. Personality traits stay.
					bot.Psych.Reset();
					bot.PsychReaction = BotVitalsReaction.ComposedDefault;
					// Back at the team spawn with a fresh kit.
					Session.ServerRespawnPlayer(bot.PeerId);
					// The kit is only reapplied if the respawn left the bot with nothing.
					ReapplyKitIfEmpty(bot);
					// One state-machine touch on the death frame: the repath clock and field
					// state reset after a respawn, keeping the pre-death timers would revive a
					// just-assigned target on stale numbers.
					var life = new Vector2(body.GlobalPosition.X, body.GlobalPosition.Z);
					BotLocomotion.Step(bot, new BotSteerResult(Vector2.Zero, BotPace.Idle, true, false, life),
						runtime, Session.Teams.TeamOf(bot.PeerId), activeTeams, 0f);
					continue;
				}

				// A body that is alive with a pending respawn was brought back by other means, so
				// the timer is dropped.
				if (bot.RespawnAt > 0) bot.RespawnAt = 0d;  // Revived (RCON, say).

				float nearestHuman = NearestHumanDistance(body.GlobalPosition);
				bot.Tier = BotNavigator.SelectTier(bot.Tier, nearestHuman, 200f, 220f);

				// Far bots are simulated positions, not bodies, until a player is
				// close enough to notice; ground snap and settling follow on arrival.
				if (bot.Tier == BotSimTier.Coarse)
				{
					bot.CoarseAccum += dt;
					// Coarse bots bank frame time and step about four times a second. At 60 fps
					// that is every 15 frames with roughly 0.25 s applied at once.
					if (bot.CoarseAccum < CoarseStepSeconds) continue;
					float coarseDt = bot.CoarseAccum;
					bot.CoarseAccum = 0f;
					StepBotGoal(bot, body, runtime, field, camps, activeTeams, coarseDt);
					continue;
				}
				// The coarse bank is cleared so a bot that drops back to coarse later starts from
				// zero.
				bot.CoarseAccum = 0f;

				// Cognition runs at a stride: omitted thinks bank their time and apply
				// once. In between, the last steer is replayed at the walk stride, one
				// physics frame per stride.
				bot.ThinkAccum += dt;
				int thinkStride = ThinkStride(_smoothFps, nearestHuman);
				// Each bot's peer-id hash offsets the tick counter so bots with the same stride
				// think on different frames. With stride 3, each bot thinks once every three
				// physics ticks and roughly a third of them think on any one tick. The unchecked
				// cast keeps a negative hash from throwing.
				bool thinkNow = thinkStride <= 1 || ((_thinkTick + unchecked((uint)bot.PeerId.GetHashCode())) % (uint)thinkStride == 0);
				// A bot that thinks this tick also walks this tick.
				int walkStride = thinkNow ? 1 : WalkStride(nearestHuman);
				try
				{
					long stepBegin = Stopwatch.GetTimestamp();
					if (thinkNow)
					{
						// A rationed bot paces its accrued travel over the single frame it does get.
						float walkFrame = Math.Min(dt + bot.WalkAccum, 0.1f);
						bot.WalkAccum = 0f;
						BotLocomotion.FrameDt = walkFrame;
						// If StepBotGoal leaves no steer, the walk path below skips this bot until
						// its next think, so a stale steer is never replayed.
						bot.LastSteer = null;  // A deep-think bot's steer must be fresh.
						StepBotGoal(bot, body, runtime, field, camps, activeTeams, bot.ThinkAccum);
						bot.ThinkAccum = 0f;
						_thinkTicks += Stopwatch.GetTimestamp() - stepBegin; ThinkCount++;
						continue;
					}
					if (bot.LastSteer is not { } cached) continue;
					bot.WalkAccum += dt;
					// A cached jump is never deferred by the walk stride.
					bool walkNow = walkStride <= 1 || cached.WantJump || ((_thinkTick + unchecked((uint)bot.PeerId.GetHashCode())) % (uint)walkStride == 0);
					if (!walkNow) continue;
					float walkDt = Math.Min(bot.WalkAccum, 0.1f);
					bot.WalkAccum = 0f;
					BotLocomotion.FrameDt = walkDt;
					BotLocomotion.Step(bot, cached, runtime, Session.Teams.TeamOf(bot.PeerId), activeTeams, walkDt);
					_walkTicks += Stopwatch.GetTimestamp() - stepBegin; WalkCount++;
				}
				finally { BotLocomotion.FrameDt = null; }
			}
			// Monitor overlay, always on while the tool runs.
			_debugDraw?.Refresh(_bots.Values, Session.Teams, runtime);
			LastStepMs = (Stopwatch.GetTimestamp() - frameBegin) * 1000.0 / Stopwatch.Frequency;

			// Checkpoint persistent bots on a slow timer, so a hard kill loses
			// at most one interval rather than forgetting anyone.
			if (_store != null)
			{
				_saveIn -= delta;
				if (_saveIn <= 0d)
				{
					_saveIn = SaveInterval;
					CapturePersistent();
					// The periodic save runs with background writes so the tick isn't held up by
					// disk.
					using (SafeFile.BackgroundWrites()) _store.Save();
				}
			}
		}

		// ---- Crafting -------------------------------------------------

		private HashSet<string> StationsNear(Vector3 anchor, IReadOnlyList<CampSite> camps, int team, int activeTeams)
		{
			// Ordinal comparison is used, and the 120 m radius is compared squared so no square
			// root is needed.
			var stations = new HashSet<string>(StringComparer.Ordinal);
			foreach (var (_, record) in Session.Buildings.RecordsById)
			{
				// Unknown item ids are skipped before Get.
				if (!ItemDatabase.Has(record.ItemId)) continue;
				var def = ItemDatabase.Get(record.ItemId);
				if (def != null && def.IsStation && record.Position.DistanceSquaredTo(anchor) < CraftStationRadius * CraftStationRadius)
					stations.Add(def.StationId);
			}
			foreach (var camp in camps)
			{
				// Any camp the team is admitted to counts as a campfire station.
				if (CampSites.Admits(camp.Team, team, activeTeams) && camp.Centre.DistanceSquaredTo(anchor) < CraftStationRadius * CraftStationRadius)
					stations.Add("campfire");
			}
			return stations;
		}

		/// <summary>Turn the bot's current craft plan step into an order. A step that keeps coming back
		/// unchanged is shunned for a while. Returns false when there is nothing to dispatch.</summary>
		private bool DispatchCraftGear(BotEntry bot, PlayerController body, WorldRuntime world, IReadOnlyList<CampSite> camps, int activeTeams)
		{
			var step = bot.CraftPlan;
			if (!step.IsSomething) return false;

			ulong nowMs = Time.GetTicksMsec();
			bool repeated = step.Signature == bot.CraftSignature && nowMs - bot.CraftSignatureAtMs < CraftRepeatWindowMs;
			bot.CraftRepeats = repeated ? bot.CraftRepeats + 1 : 0;
			// The callout is skipped when the previous signature already ends with this goal, so
			// the steps toward one goal are announced once.
			bool announce = !repeated && !bot.CraftSignature.EndsWith(">" + step.Goal, StringComparison.Ordinal);
			bot.CraftSignature = step.Signature;
			bot.CraftSignatureAtMs = nowMs;
			// The counter starts at 0 on a new step, so the fourth identical dispatch inside the
			// window shuns the goal until CraftShunMs has passed.
			if (bot.CraftRepeats >= 3)
			{
				bot.CraftShunned[step.Goal] = nowMs + CraftShunMs;
				bot.CraftRepeats = 0;
				GD.Print($"[bots] {bot.Session.DisplayName} gives up on making {step.Goal} for now ({step.Kind} {step.Item} kept failing)");
				return false;
			}

			// An unknown goal id is shown as the raw id.
			string goalName = ItemDatabase.Has(step.Goal) ? ItemDatabase.Get(step.Goal).Name : step.Goal;
			Vector3 here = body.GlobalPosition;
			int team = Session.Teams.TeamOf(bot.PeerId);
			switch (step.Kind)
			{
				case BotCraftStepKind.Fetch:
				{
					// A missing or empty fetch list dispatches nothing.
					if (step.Fetch is not { Count: > 0 } fetch) return false;
					MarkExplicitOrder(bot);
					bot.Navigator.Clear();
					ClearGatherNode(bot);
					bot.Goal = BotGoal.MakeFetch(step.StoreId, step.StorePosition, fetch);
					bot.ActiveGoalPoint = step.StorePosition;
					break;
				}
				case BotCraftStepKind.Gather:
				{
					if (BotCraftPlanner.Gatherable(step.Item, BotCraftPlanner.PickTier(CarriedOf(body))) is not { } source) return false;
					var (kind, resourceId) = source;
					// The bot gathers at least 4, plus 2 spare. A count of 1 gives 6, and a count
					// of 10 gives 12.
					SetGather(bot, kind, resourceId, step.Item, Math.Max(step.Count, 4) + 2, false);
					// This is set after SetGather, which builds the goal being changed.
					bot.Goal.GatherCarryFactor = CraftCarryFactor;
					break;
				}
				case BotCraftStepKind.Hunt:
					SetHuntAnimals(bot, "");
					break;
				case BotCraftStepKind.Craft:
				{
					if (RecipeDatabase.Get(step.Item) is not { } recipe) return false;
					SetCraft(bot, recipe, step.Count);
					break;
				}
				case BotCraftStepKind.PlaceStation:
				{
					if (!BotBuildCatalog.TryGet(step.Item, out var template)) return false;
					Vector3 site = TryFindAdmissibleCamp(here, team, activeTeams, camps, out var camp) ? camp.Centre : here;
					var plan = BuildPlans.For(step.Item);
					if (plan != null && plan.NeedsStation && TryFindNearestStation(site, plan.StationId, team, activeTeams, camps, out var station))
					{
						// Set up beside the station it needs, turning a third of the way round on each retry.
						Vector3 away = station - site;
						// The angle starts from the station-to-camp direction, falling back to 0
						// when the two nearly coincide. Each retry turns it 120°, and the site
						// sits 3.2 m from the station.
						float angle = (away.X * away.X + away.Z * away.Z > 0.01f ? (float)Mathf.Atan2(away.Z, away.X) : 0f) + bot.CraftRepeats * MathF.Tau / 3f;
						site = station + new Vector3(Mathf.Cos(angle) * 3.2f, 0f, Mathf.Sin(angle) * 3.2f);
					}
					SetBuild(bot, template, site, body.ModelYaw, BotBuildMode.Gather);
					break;
				}
				default:
					return false;
			}

			GD.Print($"[bots] {bot.Session.DisplayName} working toward {goalName}: {step.Kind} {step.Item} x{step.Count}");
			if (announce)
			{
				ShowBubble(bot, BotBubbleKind.Build, 3f, false, false);
				TryTeamCallout(bot, step.Kind == BotCraftStepKind.PlaceStation
					? "Putting down a " + goalName.ToLowerInvariant() + "."
					: "Making myself a " + goalName.ToLowerInvariant() + ".");
			}
			return true;
		}

		private static Dictionary<string, int> CarriedOf(PlayerController body)
		{
			var inventory = body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
			return inventory == null ? new Dictionary<string, int>() : Tally(inventory.Main);
		}

		/// <summary>Walk to the store, then take what the fetch order lists into the main inventory.
		/// Whatever doesn't fit goes back into the store.</summary>
		private void StepFetch(BotEntry bot, PlayerController body, WorldRuntime world, TerrainField field, IReadOnlyList<CampSite> camps, int activeTeams, float dt)
		{
			var goal = bot.Goal;
			Vector3 pos = body.GlobalPosition;
			var toStore = new Vector2(goal.FetchPoint.X - pos.X, goal.FetchPoint.Z - pos.Z);
			// Arrival is judged at 2.6 m while steering aims to stop within 2 m, so the bot
			// doesn't stall just outside the radius.
			if (toStore.Length() > 2.6f)
			{
				bot.ActiveGoalPoint = goal.FetchPoint;
				SteerBotToward(bot, body, goal.FetchPoint, 2f, world, field, camps, activeTeams, dt);
				return;
			}
			HoldStill(bot, body, goal.FetchPoint, world, activeTeams, dt);

			var inventory = body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
			// A positive id is a chest. A negative id stands for the camp store of team -id.
			var store = goal.FetchStoreId > 0
				? Session.Buildings.ChestContents(goal.FetchStoreId)
				: Session.Buildings.CampStoreContents(-goal.FetchStoreId, null);
			int taken = 0;
			if (inventory != null && store != null)
			{
				foreach (var (itemId, wanted) in goal.FetchItems)
				{
					int removed = store.Remove(itemId, wanted);
					if (removed <= 0) continue;
					int left = inventory.Main.Add(new ItemStack(itemId, removed, 1f, -1, FireMode.Single, null), 0, int.MaxValue);
					// Whatever the inventory refuses goes back into the store, so nothing is lost.
					// Only the net amount counts as taken.
					if (left > 0) store.Add(new ItemStack(itemId, left, 1f, -1, FireMode.Single, null), 0, int.MaxValue);
					taken += removed - left;
				}
				// Sync and the edit notice are sent once, and only if something actually moved.
				if (taken > 0)
				{
					inventory.PushSync();
					Session.Buildings.ServerChestEdited(goal.FetchStoreId > 0 ? goal.FetchStoreId : BuildField.TeamStoreId(-goal.FetchStoreId), bot.PeerId);
				}
			}
			GD.Print($"[bots] {bot.Session.DisplayName} took {taken} item(s) from {(goal.FetchStoreId > 0 ? $"chest #{goal.FetchStoreId}" : "the camp tent")}");
			// The fetch ends after one attempt, even when nothing was taken.
			StopOrder(bot, false);
		}

		// ---- Lifecycle ------------------------------------------------

		public bool TryGet(long peerId, [NotNullWhen(true)] out BotEntry bot) => _bots.TryGetValue(peerId, out bot);

		/// <summary>Null-safe validation of an optional team request. Authority-only helper.
		/// Spawn and PersistedBots both rely on this rather than silently falling back.</summary>
		public static bool ValidateTeamRequest(int? requestedTeam, SessionRules rules, out string error)
		{
			error = string.Empty;
			// No request means no preference and always passes.
			if (requestedTeam is not { } requested) return true;
			if (requested < 1 || requested > rules.Teams)
			{
				error = rules.Teams <= 1
					? $"Team {requested} is not active (host currently has 1 team). Use 'teams 2' or 'pvp on' first."
					: $"Team must be between 1 and {rules.Teams} ({rules.Describe()}).";
				return false;
			}
			return true;
		}

		/// <summary>
		/// Synthetic peer ids for bots. Negative so they can never collide with a real
		/// ENet peer (always >= 1, the server being <c>NetProtocol.ServerPeerId</c>), and distinct from 0.
		/// </summary>
		public static long NextBotPeerId(ref long cursor)
		{
			// The cursor yields -1, -2, -3 and so on. A zero or positive cursor is reset to -1
			// first.
			if (cursor >= 0L) cursor = -1L;
			return cursor--;
		}

		/// <summary>
		/// Create, register and spawn a bot. <paramref name="requestedTeam"/> may be null
		/// to auto-rotate. Bots always start at their owner team's spawn.
		/// Returns false on failure and sets <paramref name="error"/>.
		/// </summary>
		public bool Spawn(string requestedName, int? requestedTeam, string requestedKit, bool persist, Vector3? at, float? yaw,
			out BotEntry spawned, out string error, string existingBotId = null, BodyType? fixedBody = null,
			Appearance fixedLook = null, float? intelligence = null)
		{
			spawned = null;
			error = string.Empty;
			if (!Session.IsAuthority || Session.Host is not { } host)
			{
				error = "Bots can only be spawned by the host.";
				return false;
			}
			// MaxBots is checked on its own first so the hard cap gets its own message, since
			// BotRoom never exceeds MaxBots.
			if (_bots.Count >= MaxBots)
			{
				error = $"Bot limit reached ({_bots.Count}/{MaxBots}). Remove a bot first or raise MaxBots.";
				return false;
			}
			if (_bots.Count >= BotRoom)
			{
				error = $"No free player slot for a bot: {host.HumansAndJoining} player(s) and {_bots.Count} bot(s) of {Session.MaxPlayers} slots, and one slot is always kept open for someone to join.";
				return false;
			}

			var rules = Session.Teams.Rules;
			if (!ValidateTeamRequest(requestedTeam, rules, out error)) return false;

			string kitId = string.IsNullOrWhiteSpace(requestedKit) ? BotCatalog.DefaultKit : requestedKit.Trim().ToLowerInvariant();
			if (!BotCatalog.TryGetKit(kitId, out var kit))
			{
				error = $"Unknown kit '{kitId}'. Available: {string.Join(", ", BotCatalog.KitIds)}.";
				return false;
			}

			var existingNames = new HashSet<string>(host.Players.Select(p => p.DisplayName), StringComparer.OrdinalIgnoreCase);
			string name;
			BodyType body;
			Appearance look;
			if (!string.IsNullOrWhiteSpace(requestedName))
			{
				name = GameSession.Sanitise(requestedName, NetProtocol.MaxNameLength);
				// A name that sanitises to nothing falls back to a roster entry.
				if (name.Length == 0) { var r = BotCatalog.PickRosterEntry(existingNames, _nameCursor++); name = r.Name; body = fixedBody ?? r.Body; }
				else { name = UniqueName(name, existingNames); body = fixedBody ?? (_nameCursor++ % 2 == 0 ? BodyType.Male : BodyType.Female); }
			}
			else
			{
				var r = BotCatalog.PickRosterEntry(existingNames, _nameCursor++);
				name = r.Name;
				body = fixedBody ?? r.Body;
			}
			var botAppearance = fixedLook ?? BotCatalog.AppearanceFor(name, body);
			look = botAppearance.Sanitised();

			long peerId = NextBotPeerId(ref _nextPeerId);
			// A new id is the first 10 hex characters of a GUID. A passed-in id keeps a restored
			// bot's identity.
			string characterId = string.IsNullOrWhiteSpace(existingBotId) ? "bot-" + Guid.NewGuid().ToString("N")[..10] : existingBotId;
			var session = new PlayerSession
			{
				PeerId = peerId,
				DisplayName = name,
				Body = body,
				Look = look,
				PlayerId = "bot",
				CharacterId = characterId,
				IsPersistentBot = persist,
				Skills = new SkillSet(),
			};
			host.RegisterBot(session);

			// If the requested team is refused, the bot is placed automatically instead of
			// failing.
			int team = requestedTeam != null
				? (Session.Teams.ServerAssign(peerId, requestedTeam.Value) ? requestedTeam.Value : Session.Teams.EnsurePlaced(session))
				: Session.Teams.EnsurePlaced(session);

			var (pos, spawnYaw) = at is { } here
				? (GroundAt(here), yaw ?? 0f)
				: host.NextBotSpawn(team);
			Session.SpawnPlayerEverywhere(session, pos, spawnYaw, null, null, false);
			float intel = BotIntelligence.Clamp(intelligence ?? BotCatalog.RollIntelligence(Random.Shared.NextSingle()));
			var entry = new BotEntry
			{
				BotId = characterId,
				PeerId = peerId,
				Session = session,
				KitId = kit.Id,
				Persist = persist,
				Intelligence = intel,
				FreeWillEnabled = BotIntelligence.CanUseFreeWill(intel),
				HasOperatorOrder = false,
			};

			_bots[peerId] = entry;
			ApplyKitInternal(entry, kit);
			if (persist)
			{
				RecordPersistent(entry);
				_store?.Save();
			}

			GD.Print($"[bots] spawned {name} (peer {peerId}, team {team}, kit {kit.Id}, intel={entry.Intelligence:0.00}, persist={persist}) at {pos.Snapped(Vector3.One * 0.01f)}");
			spawned = entry;
			return true;
		}

		/// <summary>
		/// Change how capable a bot is. The level gates free will and scales, but never
		/// creates anything beyond the viable primitive set. A bot with its free will
		/// switched off keeps its human inertia: needs and judgement are unaffected.
		/// </summary>
		public void SetIntelligence(BotEntry bot, float level)
		{
			float clamped = BotIntelligence.Clamp(level);
			bot.Intelligence = clamped;
			if (!BotIntelligence.CanUseFreeWill(clamped))
			{
				bot.FreeWillEnabled = false;
				bot.FreeWillAction = BotFreeWillAction.None;
				if (BotIntelligence.IsCompletelyDull(clamped))
					StopOrder(bot, true);
			}
			else if (!bot.HasOperatorOrder && bot.Goal.Kind == BotGoalKind.Idle)
			{
				bot.FreeWillEnabled = true;   // Gaining free will makes a wandering bot eligible immediately.
				bot.FreeWillThinkTimer = 0f;
			}
			if (bot.Persist) { RecordPersistent(bot); _store?.Save(); }
		}

		/// <summary>Swap a bot's kit and re-equip it on the spot.</summary>
		public bool ApplyKit(BotEntry bot, string kitId, out string error)
		{
			error = string.Empty;
			if (!BotCatalog.TryGetKit(kitId, out var kit))
			{
				error = $"Unknown kit '{kitId}'. Available: {string.Join(", ", BotCatalog.KitIds)}.";
				return false;
			}
			bot.KitId = kit.Id;
			ApplyKitInternal(bot, kit);
			if (bot.Persist) { RecordPersistent(bot); _store?.Save(); }
			return true;
		}

		/// <summary>Make a bot archived or ephemeral. Archiving records it for the next
		/// run; un-archiving forgets it.</summary>
		public void SetPersist(BotEntry bot, bool persist)
		{
			bot.Persist = persist;
			bot.Session.IsPersistentBot = persist;
			if (persist) RecordPersistent(bot);
			else _store?.Remove(bot.BotId);
			_store?.Save();
		}

		/// <summary>Called when a bot is reassigned at runtime. Persistent bots record team;
		/// ephemeral bots only rebalance until they leave or are removed.</summary>
		public void OnTeamChanged(long peerId)
		{
			// Ephemeral bots keep no record, so their team change isn't stored.
			if (_bots.TryGetValue(peerId, out var bot) && bot.Persist)
				RecordPersistent(bot);
		}

		/// <summary>Make room for a human. A retired persistent bot stays archived for the next run.
		/// Empty slots with archived bots waiting are refilled in the same pass.</summary>
		private void KeepSlotFree()
		{
			int room = BotRoom;
			// The Count > 0 guard keeps Next from being called with zero. The bot to evict is
			// picked at random.
			while (_bots.Count > room && _bots.Count > 0)
			{
				var bot = _bots.Values.ElementAt(_rng.Next(_bots.Count));
				string botName = bot.Session.DisplayName;
				bool kept = bot.Persist;
				// The record is written before removal, and keepRecord stops Remove from deleting
				// it, so the bot can be restored later.
				if (kept) { RecordPersistent(bot); _store?.Save(); }
				Remove(bot.PeerId, keepRecord: kept);
				Session.BroadcastChat("Server", kept ? $"{botName} steps out to make room, and will be back when a slot frees up." : $"{botName} leaves to make room.");
			}
			// At most one archived bot comes back per pass. The pass runs every half second.
			if (_bots.Count < room && _store is { Count: > 0 } store && BenchedRecord(store, _bots.Values.Select(b => b.BotId)) is { } archived
				&& Restore(archived))
				Session.BroadcastChat("Server", $"{archived.Name} is back.");
		}

		/// <summary>Remove a bot. Withdraws it from the persistent set entirely (an explicit
		/// removal is intent to retire it). Returns false for an unknown peer id.</summary>
		public bool Remove(long peerId) => Remove(peerId, keepRecord: false);

		private bool Remove(long peerId, bool keepRecord)
		{
			if (!_bots.Remove(peerId, out var bot)) return false;
			// Gone for good: anyone still in its seat loses that seat (the vehicle parks there)
			// rather than being pulled along by a dead peer id.
			Session.Vehicles.ServerDisembarkBot(peerId);
			bot.Navigator.Dispose();
			_debugDraw?.Unwatch(peerId);
			if (bot.Persist && !keepRecord)
			{
				_store?.Remove(bot.BotId);
				_store?.Save();
			}
			Session.Host?.UnregisterBot(peerId);
			Session.DespawnPlayerEverywhere(peerId);
			GD.Print($"[bots] removed {bot.Session.DisplayName} (peer {peerId})");
			return true;
		}

		/// <summary>Remove every bot. Returns how many were removed.</summary>
		public int RemoveAll()
		{
			// This is a snapshot, because Remove changes the dictionary while the loop runs.
			var ids = _bots.Keys.ToArray();
			int n = 0;
			// This goes through the public Remove, so persistent bots lose their stored records
			// too.
			foreach (long id in ids) if (Remove(id)) n++;
			return n;
		}

		/// <summary>Bots matching a selector, judged by name, peer id, team and position.</summary>
		public List<BotEntry> ResolveTargets(string selector, Vector3? referencePoint = null)
		{
			var candidates = _bots.Values
				.Select(b => (b, b.Session.DisplayName, b.PeerId, Session.Teams.TeamOf(b.PeerId),
					b.Body is { } botBody && GodotObject.IsInstanceValid(botBody) ? botBody.GlobalPosition : Vector3.Zero))
				.ToList();
			return MatchSelector<BotEntry>(candidates, selector, referencePoint);
		}
	}
}
