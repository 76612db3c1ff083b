/*
 * Holds the state for one bot job as a single flat object. Kind picks which group of properties is
 * meaningful, and the other groups stay at their defaults. The static Make* factories set Kind and
 * fill only that group, clamping or normalising the inputs on the way in. Describe reads the
 * active group back and builds a short status string; when given a starting position, it adds a
 * horizontal distance through FormatWithDist.
 */
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Bots
{
    // The high-level job a bot is currently trying to fulfil. Keeping this as one mutable record
    // (rather than a class per job) means a bot can be switched between jobs with a single assignment.
    public sealed class BotGoal
    {
        /// <summary>
        /// Selects which property group Describe reads and which factory built the object;
        /// properties of other groups are ignored for that kind.
        /// </summary>
        public BotGoalKind Kind { get; set; }

        // Target for Goto, Guard, Drive and Land.
        public BotWaypoint Target { get; set; }

        // ---- Goto ---------------------------------------------------------------------------
        public float ArriveRadius { get; set; } = 2.5f;

        // ---- Follow -------------------------------------------------------------------------
        public long FollowPeerId { get; set; }
        /// <summary>
        /// Shown verbatim in the "follow" description; FollowPeerId is not used in any text.
        /// </summary>
        public string FollowName { get; set; } = string.Empty;
        /// <summary>
        /// MakeFollow clamps this to 1.8–30, so a request of 50 is stored as 30 and one of 1 as
        /// 1.8.
        /// </summary>
        public float FollowDistance { get; set; } = 3.5f;

        // ---- Guard --------------------------------------------------------------------------
        public float GuardRadius { get; set; } = 12f;
        // Where the bot patrols around.
        public Vector3 GuardSpot { get; set; }
        // Holds still at the current spot for a moment before picking the next one.
        public float GuardWait { get; set; }
        // Set when the bot rests at its anchor instead of patrolling.
        public bool GuardRest { get; set; }
        // Where the rest is taken; null when no seat was found.
        public Vector3? RestNightSeat { get; set; }
        // Camp fire near the resting seat; null when none is in scope.
        public Vector3? RestFire { get; set; }

        // ---- Route --------------------------------------------------------------------------
        public List<BotWaypoint> RoutePoints { get; } = new();
        /// <summary>
        /// Describe clamps this into range before using it, so an index of 7 on a three-point route
        /// displays as [3/3] with the last point's label rather than throwing.
        /// </summary>
        public int RouteIndex { get; set; }
        public bool RouteLoop { get; set; }

        // ---- Hunt ---------------------------------------------------------------------------
        public BotHuntKind HuntKind { get; set; }
        /// <summary>
        /// MakeHuntAnimals stores this trimmed and lower-cased, so " Deer " becomes "deer"; empty
        /// makes Describe say "hunt animals".
        /// </summary>
        public string HuntSpecies { get; set; } = string.Empty;
        /// <summary>
        /// Only read when HuntKind is Team.
        /// </summary>
        public int HuntTeam { get; set; }
        public long HuntPeerId { get; set; }
        /// <summary>
        /// Only read when HuntKind is Player, paired with HuntPeerId.
        /// </summary>
        public string HuntTargetName { get; set; } = string.Empty;

        // ---- Gather -------------------------------------------------------------------------
        public BotResourceKind GatherKind { get; set; }
        // The deposit-item filter the bot should hand off at the camp storage box.
        public string GatherDepositFilter { get; set; } = string.Empty;
        /// <summary>
        /// Display text for the gather job, used only by Describe.
        /// </summary>
        public string GatherLabel { get; set; } = string.Empty;
        // How many units to collect (0 = no cap - keep gathering until interrupted).
        public int GatherTargetCount { get; set; }
        /// <summary>
        /// Describe shows "collected/target" when GatherTargetCount is above zero, and otherwise
        /// just the collected count.
        /// </summary>
        public int GatherCollected { get; set; }
        // Carry multiplier handed to the harvester.
        public float GatherCarryFactor { get; set; } = 1f;
        // Whether a full pack auto-returns to the camp storage box.
        public bool GatherAutoDropoff { get; set; } = true;

        // ---- Dropoff / Fetch ----------------------------------------------------------------
        public BotDropoffMode DropoffMode { get; set; }
        /// <summary>
        /// Set by MakeDropoff; defaults to 0 when the mode does not target a player.
        /// </summary>
        public long DropoffPeerId { get; set; }
        /// <summary>
        /// Only appears in the description for Player mode.
        /// </summary>
        public string DropoffTargetName { get; set; } = string.Empty;
        // Empty = hand over everything carried; otherwise only matching item ids move.
        public string DropoffFilter { get; set; } = string.Empty;
        /// <summary>
        /// Another goal carried inside the dropoff, null unless the caller passes one; goals can
        /// therefore nest.
        /// </summary>
        public BotGoal? ResumeGoal { get; set; }

        // Fetch: withdraw these items from that store.
        public int FetchStoreId { get; set; }
        /// <summary>
        /// Used as the distance target when Describe is given a starting position for a Fetch goal.
        /// </summary>
        public Vector3 FetchPoint { get; set; }
        /// <summary>
        /// Defaults to an empty dictionary, never null; Describe lists each entry as "count x id",
        /// for example {"wood": 2} gives "2x wood".
        /// </summary>
        public IReadOnlyDictionary<string, int> FetchItems { get; set; } = new Dictionary<string, int>();

        // ---- Craft --------------------------------------------------------------------------
        public string CraftRecipeId { get; set; } = string.Empty;
        /// <summary>
        /// Shown with CraftRemaining as "craft label (n left)".
        /// </summary>
        public string CraftLabel { get; set; } = string.Empty;
        public int CraftRemaining { get; set; }
        /// <summary>
        /// Not touched by MakeCraft, so it starts at 0.
        /// </summary>
        public int CraftCompleted { get; set; }

        // ---- Vehicle ------------------------------------------------------------------------
        public long VehicleId { get; set; }
        /// <summary>
        /// Defaults to -1; MakeBoard passes its seatIndex through unchanged.
        /// </summary>
        public int VehicleSeatIndex { get; set; } = -1;
        /// <summary>
        /// Stored trimmed and lower-cased by MakeBoard and MakePickup; when VehicleId is 0 and this
        /// is empty, Board describes itself as "board vehicle".
        /// </summary>
        public string VehicleFilter { get; set; } = string.Empty;
        public BotDriveMode DriveMode { get; set; }
        /// <summary>
        /// Shared by Drive (the owner being driven for) and Pickup (the passenger being collected).
        /// </summary>
        public long ChauffeurPeerId { get; set; }
        public string ChauffeurTargetName { get; set; } = string.Empty;
        /// <summary>
        /// MakePickup starts this at AcquireVehicle; Describe appends a stage note for the three
        /// known stages.
        /// </summary>
        public BotPickupStage PickupStage { get; set; }
        /// <summary>
        /// Not set by any factory, so it starts false.
        /// </summary>
        public bool PickupHonked { get; set; }

        // ---- Build --------------------------------------------------------------------------
        public string BuildTemplateId { get; set; } = string.Empty;
        public string BuildLabel { get; set; } = string.Empty;
        // The world position the bot was asked to build at.
        public Vector3 BuildSiteCenter { get; set; }
        /// <summary>
        /// Not set by MakeBuild, so it starts at 0 while BuildSiteResolved is false.
        /// </summary>
        public float BuildSiteBaseY { get; set; }
        public float BuildSiteYaw { get; set; }
        /// <summary>
        /// MakeBuild starts this false alongside the requested centre and yaw.
        /// </summary>
        public bool BuildSiteResolved { get; set; }
        // Index of the next blueprint entry to place.
        public int BuildPieceIndex { get; set; }
        // How many pieces the bot has placed so far.
        public int BuildPlacedCount { get; set; }
        // Total blueprint size, cached at start.
        public int BuildPieceTotal { get; set; }
        /// <summary>
        /// Defaults to Gather when MakeBuild is called without a mode.
        /// </summary>
        public BotBuildMode BuildMode { get; set; }

        // ---- Heal ----------------------------------------------------------------------------
        public long HealPeerId { get; set; }
        /// <summary>
        /// An empty name makes Describe say "heal teammate".
        /// </summary>
        public string HealTargetName { get; set; } = string.Empty;

        // ---- Land ----------------------------------------------------------------------------
        public bool HasExplicitLandTarget { get; set; }
        // ---- Shared -------------------------------------------------------------------------
        public bool WantGunnerSeat { get; set; }

        // Friendly description for the UI / waypoint lists.
        public string Describe(Vector3? from = null)
        {
            // Every branch returns a non-null string, and unknown kinds fall back to "idle". Only
            // the Goto, Route, Fetch, Drive (Waypoint and other non-live modes) and Land (with an
            // explicit target) branches use the from argument, and they add a distance suffix only
            // when it has a value.
            return Kind switch
            {
                BotGoalKind.Idle => "idle",
                BotGoalKind.Goto => FormatWithDist("goto " + Target.Label, from, Target.Position),

                BotGoalKind.Follow => "follow " + FollowName,
                BotGoalKind.Guard => GuardRest
                    ? $"resting at {Target.Position.X:0}, {Target.Position.Z:0}"
                    : $"guard {Target.Label} ({GuardRadius:0}m)",
                BotGoalKind.Route => RoutePoints.Count == 0
                    ? "route (empty)"
                    : $"route [{Mathf.Clamp(RouteIndex, 0, RoutePoints.Count - 1) + 1}/{RoutePoints.Count}{(RouteLoop ? " loop" : string.Empty)}] {RoutePoints[Mathf.Clamp(RouteIndex, 0, RoutePoints.Count - 1)].Label}"
                        + FormatWithDist(string.Empty, from, RoutePoints[Mathf.Clamp(RouteIndex, 0, RoutePoints.Count - 1)].Position),

                BotGoalKind.Hunt => HuntKind switch
                {
                    BotHuntKind.Animals => string.IsNullOrEmpty(HuntSpecies) ? "hunt animals" : "hunt " + HuntSpecies,
                    BotHuntKind.Zombies => "hunt zombies",
                    BotHuntKind.Team => $"hunt team {HuntTeam}",
                    BotHuntKind.Player => "hunt " + HuntTargetName,
                    _ => "hunt",
                },

                BotGoalKind.Gather => GatherTargetCount > 0
                    ? $"gather {GatherLabel} ({GatherCollected}/{GatherTargetCount})"
                    : $"gather {GatherLabel} ({GatherCollected})",

                BotGoalKind.Dropoff => DropoffMode switch
                {
                    BotDropoffMode.Chest => "dropoff chest",
                    BotDropoffMode.Camp => "dropoff camp",
                    BotDropoffMode.Player => "dropoff " + DropoffTargetName,
                    _ => "dropoff",
                },

                BotGoalKind.Craft => $"craft {CraftLabel} ({CraftRemaining} left)",

                BotGoalKind.Fetch => FormatWithDist("fetch " + string.Join(", ", System.Linq.Enumerable.Select(FetchItems, kv => $"{kv.Value}x {kv.Key}")) + " from " + (FetchStoreId > 0 ? "chest" : "camp tent"), from, FetchPoint),

                BotGoalKind.Board => VehicleId > 0
                    ? $"board #{VehicleId}"
                    : "board " + (VehicleFilter.Length > 0 ? VehicleFilter : "vehicle"),

                BotGoalKind.Drive => DriveMode switch
                {
                    BotDriveMode.LiveGps => "drive GPS (" + (ChauffeurTargetName.Length > 0 ? ChauffeurTargetName : "live") + ")",
                    BotDriveMode.LivePing => "drive ping",
                    _ => "drive " + Target.Label + FormatWithDist(string.Empty, from, Target.Position),
                },

                BotGoalKind.Pickup => PickupStage switch
                {
                    BotPickupStage.AcquireVehicle => "pickup " + ChauffeurTargetName + " (finding vehicle)",
                    BotPickupStage.DriveToPassenger => "pickup " + ChauffeurTargetName + " (en route)",
                    BotPickupStage.WaitForBoarding => "pickup " + ChauffeurTargetName + " (waiting)",
                    _ => "pickup " + ChauffeurTargetName,
                },

                BotGoalKind.Build => $"build {BuildLabel} ({BuildPlacedCount}/{BuildPieceTotal})",
                BotGoalKind.Heal => "heal " + (string.IsNullOrEmpty(HealTargetName) ? "teammate" : HealTargetName),
                BotGoalKind.Land => HasExplicitLandTarget ? "land " + Target.Label + FormatWithDist(string.Empty, from, Target.Position) : "land",
                _ => "idle",
            };
        }

        /// <summary>
        /// Appends the distance on the ground plane, ignoring height. For example, from (0,5,0) to
        /// (3,0,4) gives "head (5m)". With an empty head, the result is " (5m)" with a leading
        /// space, so it can be concatenated straight onto a label.
        /// </summary>
        private static string FormatWithDist(string head, Vector3? from, Vector3 to)
        {
            // Without a starting point, no distance can be measured, so the head is returned
            // as-is.
            if (!from.HasValue)
            {
                return head;
            }

            // Only X and Z differences are used, so a bot directly above or below the target reads
            // as 0m.
            float d = new Vector2(to.X - from.Value.X, to.Z - from.Value.Z).Length();
            return $"{head} ({d:0}m)";
        }

        /// <summary>
        /// Every group keeps its defaults; Describe returns "idle".
        /// </summary>
        public static BotGoal MakeIdle() => new() { Kind = BotGoalKind.Idle };

        /// <summary>
        /// The arrive radius has a floor of 1, so MakeGoto(t, 0.5f) stores 1.
        /// </summary>
        public static BotGoal MakeGoto(BotWaypoint target, float arriveRadius = 2.5f)
        {
            // Only Kind, Target and ArriveRadius are set.
            return new BotGoal { Kind = BotGoalKind.Goto, Target = target, ArriveRadius = Mathf.Max(1f, arriveRadius) };
        }

        /// <summary>
        /// The distance is clamped to 1.8–30 before it is stored.
        /// </summary>
        public static BotGoal MakeFollow(long peerId, string name, float distance = 3.5f)
        {
            return new BotGoal
            {
                Kind = BotGoalKind.Follow,
                FollowPeerId = peerId,
                FollowName = name,
                FollowDistance = Mathf.Clamp(distance, 1.8f, 30f),
            };
        }

        /// <summary>
        /// The patrol spot starts at the anchor with no wait, and the radius is clamped to 3–120,
        /// so a request of 200 becomes 120.
        /// </summary>
        public static BotGoal MakeGuard(BotWaypoint anchor, float radius = 12f)
        {
            return new BotGoal
            {
                Kind = BotGoalKind.Guard,
                Target = anchor,
                GuardRadius = Mathf.Clamp(radius, 3f, 120f),
                GuardSpot = anchor.Position,
                GuardWait = 0f,
            };
        }

        /// <summary>
        /// A null species becomes an empty string, meaning any animal.
        /// </summary>
        public static BotGoal MakeHuntAnimals(string? species = null)
        {
            return new BotGoal { Kind = BotGoalKind.Hunt, HuntKind = BotHuntKind.Animals, HuntSpecies = (species ?? string.Empty).Trim().ToLowerInvariant() };
        }

        public static BotGoal MakeHuntZombies() => new() { Kind = BotGoalKind.Hunt, HuntKind = BotHuntKind.Zombies };

        /// <summary>
        /// The team number is stored as given, with no range check.
        /// </summary>
        public static BotGoal MakeHuntTeam(int team) => new() { Kind = BotGoalKind.Hunt, HuntKind = BotHuntKind.Team, HuntTeam = team };

        /// <summary>
        /// Both the peer id and the name are stored as given; only the name appears in Describe.
        /// </summary>
        public static BotGoal MakeHuntPlayer(long peerId, string name)
        {
            return new BotGoal { Kind = BotGoalKind.Hunt, HuntKind = BotHuntKind.Player, HuntPeerId = peerId, HuntTargetName = name };
        }

        /// <summary>
        /// A negative targetCount is raised to 0, which means no cap.
        /// </summary>
        public static BotGoal MakeGather(BotResourceKind kind, string depositFilter, string label, int targetCount = 0, bool autoDropoff = true)
        {
            return new BotGoal
            {
                Kind = BotGoalKind.Gather,
                GatherKind = kind,
                GatherDepositFilter = depositFilter,
                GatherLabel = label,
                GatherTargetCount = Mathf.Max(0, targetCount),
                GatherAutoDropoff = autoDropoff,
            };
        }

        /// <summary>
        /// Every argument is optional except mode; a resumeGoal passed here is kept as ResumeGoal.
        /// </summary>
        public static BotGoal MakeDropoff(BotDropoffMode mode, long targetPeerId = 0, string targetName = "", string itemFilter = "", BotGoal? resumeGoal = null)
        {
            return new BotGoal
            {
                Kind = BotGoalKind.Dropoff,
                DropoffMode = mode,
                DropoffPeerId = targetPeerId,
                DropoffTargetName = targetName,
                DropoffFilter = itemFilter,
                ResumeGoal = resumeGoal,
            };
        }

        /// <summary>
        /// The items dictionary is stored by reference as passed; a storeId of 0 or less makes
        /// Describe say "camp tent".
        /// </summary>
        public static BotGoal MakeFetch(int storeId, Vector3 point, IReadOnlyDictionary<string, int> items)
        {
            return new BotGoal { Kind = BotGoalKind.Fetch, FetchStoreId = storeId, FetchPoint = point, FetchItems = items };
        }

        /// <summary>
        /// A count below 1 is raised to 1, so MakeCraft(id, label, 0) still crafts once.
        /// </summary>
        public static BotGoal MakeCraft(string recipeId, string label, int count = 1)
        {
            return new BotGoal { Kind = BotGoalKind.Craft, CraftRecipeId = recipeId, CraftLabel = label, CraftRemaining = Mathf.Max(1, count) };
        }

        /// <summary>
        /// A vehicleId of 0 leaves the choice to VehicleFilter; a null filter is treated as empty.
        /// </summary>
        public static BotGoal MakeBoard(long vehicleId = 0, string vehicleFilter = "", int seatIndex = -1)
        {
            return new BotGoal
            {
                Kind = BotGoalKind.Board,
                VehicleId = vehicleId,
                VehicleFilter = (vehicleFilter ?? string.Empty).Trim().ToLowerInvariant(),
                VehicleSeatIndex = seatIndex,
            };
        }

        /// <summary>
        /// Driving uses a larger minimum arrive radius than walking: anything under 4 is raised to
        /// 4, and the default is 8.
        /// </summary>
        public static BotGoal MakeDriveWaypoint(BotWaypoint target, float arriveRadius = 8f)
        {
            return new BotGoal { Kind = BotGoalKind.Drive, DriveMode = BotDriveMode.Waypoint, Target = target, ArriveRadius = Mathf.Max(4f, arriveRadius) };
        }

        /// <summary>
        /// The arrive radius is fixed at 9 and Target is left unset, since Describe names the owner
        /// instead of a waypoint in this mode.
        /// </summary>
        public static BotGoal MakeDriveLiveGps(long ownerPeerId, string ownerName)
        {
            return new BotGoal { Kind = BotGoalKind.Drive, DriveMode = BotDriveMode.LiveGps, ChauffeurPeerId = ownerPeerId, ChauffeurTargetName = ownerName, ArriveRadius = 9f };
        }

        /// <summary>
        /// Same fields as MakeDriveLiveGps, differing only in DriveMode.
        /// </summary>
        public static BotGoal MakeDriveLivePing(long ownerPeerId, string ownerName)
        {
            return new BotGoal { Kind = BotGoalKind.Drive, DriveMode = BotDriveMode.LivePing, ChauffeurPeerId = ownerPeerId, ChauffeurTargetName = ownerName, ArriveRadius = 9f };
        }

        /// <summary>
        /// A pickup always starts by looking for a vehicle, with an arrive radius of 8.5.
        /// </summary>
        public static BotGoal MakePickup(long passengerPeerId, string passengerName, string vehicleFilter = "")
        {
            return new BotGoal
            {
                Kind = BotGoalKind.Pickup,
                ChauffeurPeerId = passengerPeerId,
                ChauffeurTargetName = passengerName,
                VehicleFilter = (vehicleFilter ?? string.Empty).Trim().ToLowerInvariant(),
                PickupStage = BotPickupStage.AcquireVehicle,
                ArriveRadius = 8.5f,
            };
        }

        /// <summary>
        /// The piece total is cached from template.Pieces.Count here, so Describe reports progress
        /// without needing the template; the index and placed count start at 0.
        /// </summary>
        public static BotGoal MakeBuild(BotBuildTemplate template, Vector3 requestedCenter, float siteYaw, BotBuildMode mode = BotBuildMode.Gather)
        {
            return new BotGoal
            {
                Kind = BotGoalKind.Build,
                BuildTemplateId = template.Id,
                BuildLabel = template.Name,
                BuildSiteCenter = requestedCenter,
                BuildSiteYaw = siteYaw,
                BuildSiteResolved = false,
                BuildPieceIndex = 0,
                BuildPlacedCount = 0,
                BuildPieceTotal = template.Pieces.Count,
                BuildMode = mode,
            };
        }

        /// <summary>
        /// Both arguments default to "no specific target".
        /// </summary>
        public static BotGoal MakeHeal(long peerId = 0, string name = "")
        {
            return new BotGoal { Kind = BotGoalKind.Heal, HealPeerId = peerId, HealTargetName = name };
        }

        /// <summary>
        /// BotWaypoint is a value type here; a null target leaves Target at its default and
        /// HasExplicitLandTarget false, so Describe prints just "land".
        /// </summary>
        public static BotGoal MakeLand(BotWaypoint? target = null)
        {
            return new BotGoal { Kind = BotGoalKind.Land, HasExplicitLandTarget = target.HasValue, Target = target ?? default };
        }
    }
}
