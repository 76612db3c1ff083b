using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.World.Building
{
	/// <summary>
	/// Placement and connection math for modular building
	///
	/// The rules are kept in one place so the in-game preview and the final placement can never disagree
	/// </summary>
	public static class BuildSnap
	{
		///<summary>How close in world units a snap point on a new piece has to come to a matching socket on an existing one</summary>
		public const float SnapRange = 1f/5*8;
		///<summary>How far from the aim point existing pieces are looked at when searching for a potential snap target</summary>
		public const float SearchRange = 4f*1.5f;
		///<summary>The grid a piece falls onto when there is nothing to snap to</summary>
		public const float GridStep = 0.5f;
		public const float SimpleGridStep = 1f;
		///<summary>Fine vertical step used by advanced mode</summary>
		public const float HeightStep = 0.1f;
		public const float SimpleHeightStep = 0.2f;
		///<summary>Lower bound on a piece's height for its upper points to count as raised</summary>
		public const float MinGroundEmbed = 0.05f;
		///<summary>Advanced rotation step: 22.5 degrees</summary>
		public const float YawStep = (float)Math.PI/8f;
		///<summary>Simple rotation step: 45 degrees</summary>
		public const float SimpleYawStep = (float)Math.PI/4f;

		public static float GridStepFor(BuildMode mode) => mode == BuildMode.Simple ? SimpleGridStep : GridStep;
		public static float HeightStepFor(BuildMode mode) => mode == BuildMode.Simple ? SimpleHeightStep : HeightStep;
		public static float YawStepFor(BuildMode mode) => mode == BuildMode.Simple ? SimpleYawStep : YawStep;

		/// <summary>
		/// Round a ground height down to the mode's height step. A tiny tolerance before flooring means a height that is
		/// already on a boundary, with floating point noise just under it, lands on that boundary rather than a full step
		/// lower. The tolerance is relative rather than absolute so it still counts once heights reach the hundreds
		/// </summary>
		public static float SnapHeight(float groundY, float pieceHeight = 0f, BuildMode mode = BuildMode.Advanced)
		{
			// These literals mirror HeightStep and SimpleHeightStep in double. Change them
			// together, or this rounding stops matching HeightStepFor.
			double step = mode == BuildMode.Simple ? 0.2 : 0.1;

			// Pieces taller than one step are lowered by up to 5 cm before rounding
			double footprintHeight = pieceHeight > 0f ? Math.Clamp(pieceHeight - step, 0, 0.05f) : 0;
			// Example in advanced mode: ground 1.23 under a 2-high piece is lowered by 0.05,
			// giving cell 11.8 and a result of 1.1. With no piece height the result is 1.2.
			double cell = (groundY - footprintHeight) / step;

			// Example: a cell of 11.999995 becomes 12, not 11. The tolerance stays at 1e-5 cells
			// up to |cell| 10 and grows beyond that, e.g. 1e-3 at cell 1000, a height of 100 in
			// advanced mode.
			double tol = Math.Max(1e-5, Math.Abs(cell) * 1e-6);

			// Floor rounds towards negative infinity, so -0.05 in advanced mode becomes -0.1, not
			// 0.
			return (float)(Math.Floor(cell + tol) * step);
		}

		/// <summary>
		/// Aim point clamped onto the mode's build grid with yaw rounded to the mode's rotation step — used when nothing
		/// could be snapped to
		/// </summary>
		public static (Vector3 Position, float Yaw) OnGrid(Vector3 aim, float yaw, BuildMode mode = BuildMode.Advanced, float pieceHeight = 0f, Func<float, float, float> groundAt = null, bool snapHeight = true)
		{
			float step = GridStepFor(mode);
			// Example in advanced mode: x 1.3 is 2.6 steps, rounded to 3, giving 1.5. Simple mode
			// gives 1.
			float x = (float)(Mathf.Round(aim.X / step) * step);
			float z = (float)(Mathf.Round(aim.Z / step) * step);
			float y = (float)aim.Y;

			// An aim close to the ground is pulled onto it; one far above it keeps its own height and is not snapped
			bool anchored = true;

			if (groundAt != null)
			{
				// Sampled at the snapped x and z, where the piece will stand, not at the aim.
				float ground = groundAt(x, z);

				// A missing ground sample leaves anchored true, so the raw aim height is still
				// height-snapped.
				if (!float.IsNegativeInfinity(ground) && !float.IsNaN(ground))
				{
					// Within 1.5 units the piece sits on the ground. Further off, it keeps the aim
					// height unrounded.
					if (Mathf.Abs(y - ground) <= 1.5f) y = ground;
					else anchored = false;
				}
			}

			// Foundations pass snapHeight false and keep the sampled ground height exactly.
			float cy = snapHeight && anchored ? SnapHeight(y, pieceHeight, mode) : y;
			var newPosition = new Vector3(x, cy, z);
			float newYaw = SnapYaw(yaw, mode);

			return (newPosition, newYaw);
		}

		/// <summary>Round yaw to the nearest mode yaw step and wrap into [-PI, PI)</summary>
		public static float SnapYaw(float yaw, BuildMode mode)
		{
			float step = YawStepFor(mode);

			// Mathf.Wrap returns a value in [-π, π), so a half turn always comes out as -π.
			// Example: yaw 3.0 in advanced mode is 7.64 steps, rounded to 8 steps = π, then
			// wrapped to -π.
			return (float)Mathf.Wrap(Mathf.Round(yaw/step)*step, -Mathf.Pi, Mathf.Pi);
		}

		///<summary>Rotate a build-local offset by yaw around world Y — same convention as the socket math below</summary>
		public static Vector3 RotateY(Vector3 local, float yaw)
		{
			// With yaw π/2, local (1,0,0) becomes (0,0,-1). The alongX and alongZ axes in Sockets
			// must follow the same convention.
			float cos = Mathf.Cos(yaw), sin = Mathf.Sin(yaw);

			return new Vector3(
				local.X*cos + local.Z*sin,
				local.Y,
				-local.X*sin + local.Z*cos);
		}

		/// <summary>
		/// Named attachment points on a piece, in its own local space, so the player can pick which corner or edge of a
		/// piece is meant to land where
		/// </summary>
		public static IReadOnlyList<BuildSnapPoint> SnapPoints(BuildKind kind, Vector3 size)
		{
			// The origin is the centre of the piece's base: X and Z use half extents, and Y runs
			// from 0 to the full height.
			float half = (float)(size.X*0.5f);
			float depth = (float)(size.Z*0.5f);
			float height = (float)size.Y;

			// For every kind, the order of the returned points is what a snapPointIndex refers to
			// in SnapPointLabel and TrySnapPoint. Reordering changes which point an index selects.
			switch (kind)
			{
				// Flat pieces offer their corners, edge midpoints and centres on both top and base
				case BuildKind.Foundation:
				case BuildKind.Floor:
				case BuildKind.RoofFlat:

					return new[]
					{
						new BuildSnapPoint("Top NW", new Vector3(-half, height, -depth)),
						new BuildSnapPoint("Top NE", new Vector3(half, height, -depth)),
						new BuildSnapPoint("Top SE", new Vector3(half, height, depth)),
						new BuildSnapPoint("Top SW", new Vector3(-half, height, depth)),
						new BuildSnapPoint("Base NW", new Vector3(-half, 0, -depth)),
						new BuildSnapPoint("Base NE", new Vector3(half, 0, -depth)),
						new BuildSnapPoint("Base SE", new Vector3(half, 0, depth)),
						new BuildSnapPoint("Base SW", new Vector3(-half, 0, depth)),
						new BuildSnapPoint("Top N", new Vector3(0, height, -depth)),
						new BuildSnapPoint("Top E", new Vector3(half, height, 0)),
						new BuildSnapPoint("Top S", new Vector3(0, height, depth)),
						new BuildSnapPoint("Top W", new Vector3(-half, height, 0)),
						new BuildSnapPoint("Top Center", new Vector3(0, height, 0)),
						new BuildSnapPoint("Base Center", new Vector3(0, 0, 0))
					};

				case BuildKind.Wall:
				case BuildKind.Doorway:
				case BuildKind.Palisade:
				case BuildKind.Window:
				case BuildKind.WideWindow:
				case BuildKind.CrossBrace:
				case BuildKind.Railing:
				case BuildKind.GateFrame:
				case BuildKind.Arch:

					return new[]
					{
						new BuildSnapPoint("Bottom Left", new Vector3(-half, 0, 0)),
						new BuildSnapPoint("Bottom Right", new Vector3(half, 0, 0)),
						new BuildSnapPoint("Bottom Center", new Vector3(0, 0, 0)),
						new BuildSnapPoint("Top Left", new Vector3(-half, height, 0)),
						new BuildSnapPoint("Top Right", new Vector3(half, height, 0)),
						new BuildSnapPoint("Top Center", new Vector3(0, height, 0))
					};

				case BuildKind.Beam:

					return new[]
					{
						new BuildSnapPoint("Left", new Vector3(-half, height*0.5f, 0)),
						new BuildSnapPoint("Right", new Vector3(half, height*0.5f, 0)),
						new BuildSnapPoint("Center", new Vector3(0, height*0.5f, 0)),
						new BuildSnapPoint("Bottom Left", new Vector3(-half, 0, 0)),
						new BuildSnapPoint("Bottom Right", new Vector3(half, 0, 0)),
						new BuildSnapPoint("Bottom Center", new Vector3(0, 0, 0)),
						new BuildSnapPoint("Top Left", new Vector3(-half, height, 0)),
						new BuildSnapPoint("Top Right", new Vector3(half, height, 0)),
						new BuildSnapPoint("Top Center", new Vector3(0, height, 0))
					};

				// The angled wall only reaches its full height on the right end
				case BuildKind.WallAngle:

					return new[]
					{
						new BuildSnapPoint("Bottom Left", new Vector3(-half, 0, 0)),
						new BuildSnapPoint("Bottom Right", new Vector3(half, 0, 0)),
						new BuildSnapPoint("Bottom Center", new Vector3(0, 0, 0)),
						new BuildSnapPoint("Top Right", new Vector3(half, height, 0))
					};

				// A gable is a wall with a peak, so its base reads like a wall's and its top is a single apex
				case BuildKind.Gable:

					return new[]
					{
						new BuildSnapPoint("Bottom Left", new Vector3(-half, 0, 0)),
						new BuildSnapPoint("Bottom Right", new Vector3(half, 0, 0)),
						new BuildSnapPoint("Bottom Center", new Vector3(0, 0, 0)),
						new BuildSnapPoint("Apex", new Vector3(0, height, 0))
					};

				case BuildKind.Pillar:

					return new[]
					{
						new BuildSnapPoint("Base", new Vector3(0, 0, 0)),
						new BuildSnapPoint("Top", new Vector3(0, height, 0))
					};

				// Both ends of the ramp and its middle
				case BuildKind.BeamAngle:

					return new[]
					{
						new BuildSnapPoint("Low End", new Vector3(0, 0, -depth)),
						new BuildSnapPoint("High End", new Vector3(0, height, depth)),
						new BuildSnapPoint("Mid", new Vector3(0, height*0.5f, 0))
					};

				// A pitched roof offers its four eave corners and its ridge
				case BuildKind.Roof:
				case BuildKind.RoofRidge:

					return new[]
					{
						new BuildSnapPoint("Eave NW", new Vector3(-half, 0, -depth)),
						new BuildSnapPoint("Eave NE", new Vector3(half, 0, -depth)),
						new BuildSnapPoint("Eave SE", new Vector3(half, 0, depth)),
						new BuildSnapPoint("Eave SW", new Vector3(-half, 0, depth)),
						new BuildSnapPoint("Ridge W", new Vector3(-half, height, 0)),
						new BuildSnapPoint("Ridge E", new Vector3(half, height, 0)),
						new BuildSnapPoint("Ridge Center", new Vector3(0, height, 0)),
						new BuildSnapPoint("Base Center", new Vector3(0, 0, 0))
					};

				case BuildKind.RoofSlope:

					// A slope runs from its low eave on -z up to its top edge on +z
					return new[]
					{
						new BuildSnapPoint("Eave NW", new Vector3(-half, 0, -depth)),
						new BuildSnapPoint("Eave NE", new Vector3(half, 0, -depth)),
						new BuildSnapPoint("Eave Center", new Vector3(0, 0, -depth)),
						new BuildSnapPoint("Top NW", new Vector3(-half, height, depth)),
						new BuildSnapPoint("Top NE", new Vector3(half, height, depth)),
						new BuildSnapPoint("Top Center", new Vector3(0, height, depth))
					};

				case BuildKind.RoofOCorner:

					return new[]
					{
						new BuildSnapPoint("Eave Corner", new Vector3(-half, 0, -depth)),
						new BuildSnapPoint("Eave E", new Vector3(half, 0, -depth)),
						new BuildSnapPoint("Eave S", new Vector3(-half, 0, depth)),
						new BuildSnapPoint("Peak", new Vector3(half, height, depth)),
						new BuildSnapPoint("Base Center", new Vector3(0, 0, 0))
					};

				case BuildKind.RoofICorner:

					return new[]
					{
						new BuildSnapPoint("Valley Foot", new Vector3(-half, 0, -depth)),
						new BuildSnapPoint("Top E", new Vector3(half, height, -depth)),
						new BuildSnapPoint("Top S", new Vector3(-half, height, depth)),
						new BuildSnapPoint("Top Peak", new Vector3(half, height, depth)),
						new BuildSnapPoint("Base Center", new Vector3(0, 0, 0))
					};

				// The top edge on +z and the eave corners on -z
				case BuildKind.RoofOverhang:

					return new[]
					{
						new BuildSnapPoint("Top Left", new Vector3(-half, height, depth)),
						new BuildSnapPoint("Top Right", new Vector3(half, height, depth)),
						new BuildSnapPoint("Top Center", new Vector3(0, height, depth)),
						new BuildSnapPoint("Eave Left", new Vector3(-half, 0, -depth)),
						new BuildSnapPoint("Eave Right", new Vector3(half, 0, -depth))
					};

				// The crest's apex point sits a little below its full height, never lower than one height step
				case BuildKind.RoofCrest:

					return new[]
					{
						new BuildSnapPoint("Base Center", new Vector3(0, 0, 0)),
						new BuildSnapPoint("Base Left", new Vector3(-half, 0, 0)),
						new BuildSnapPoint("Base Right", new Vector3(half, 0, 0)),
						new BuildSnapPoint("Apex", new Vector3(0, Mathf.Max(HeightStep, height - 0.35f), 0))
					};

				case BuildKind.Stairs:

					// The foot of the flight on -z, its top on +z
					return new[]
					{
						new BuildSnapPoint("Bottom Left", new Vector3(-half, 0, -depth)),
						new BuildSnapPoint("Bottom Right", new Vector3(half, 0, -depth)),
						new BuildSnapPoint("Bottom Center", new Vector3(0, 0, -depth)),
						new BuildSnapPoint("Top Left", new Vector3(-half, height, depth)),
						new BuildSnapPoint("Top Right", new Vector3(half, height, depth)),
						new BuildSnapPoint("Top Center", new Vector3(0, height, depth))
					};

				// Steps only offer their top threshold face
				case BuildKind.Steps:

					return new[]
					{
						new BuildSnapPoint("Threshold Center", new Vector3(0, height, -depth)),
						new BuildSnapPoint("Threshold Left", new Vector3(-half, height, -depth)),
						new BuildSnapPoint("Threshold Right", new Vector3(half, height, -depth))
					};

				case BuildKind.Balcony:

					return new[]
					{
						new BuildSnapPoint("Back Left", new Vector3(-half, 0, -depth)),
						new BuildSnapPoint("Back Right", new Vector3(half, 0, -depth)),
						new BuildSnapPoint("Back Center", new Vector3(0, 0, -depth))
					};

				// Kinds not listed offer a single point at the base centre.
				default:

					return new[] { new BuildSnapPoint("Center", new Vector3(0, 0, 0)) };
			}
		}

		///<summary>Compact display name used by the preview reference and by the exactness status text</summary>
		public static string SnapPointLabel(ItemDefinition item, int snapPointIndex)
		{
			// Any negative index means no point was chosen.
			if (snapPointIndex < 0) return "AUTO";

			IReadOnlyList<BuildSnapPoint> points = SnapPoints(BuildKinds.Of(item), item.WorldSize);

			// Indices past the end wrap: index 15 on a 14-point deck gives "TOP NE".
			return points.Count == 0 ? "AUTO" : points[snapPointIndex%points.Count].Label.ToUpperInvariant();
		}

		/// <summary>
		/// Decide where a new piece goes: free placement, a door or step socket, a classic socket when preferred, a named
		/// snap point, or the build grid when nothing could be snapped to
		/// </summary>
		public static BuildSnapResult ResolvePlacement(ItemDefinition item, Vector3 aim, float desiredYaw, BuildMode mode, IReadOnlyList<int> nearbyIds, IReadOnlyDictionary<int, BuildRecord> records, int snapPointIndex = -1, bool freePlace = false, bool preferClassicSocket = false, Func<float, float, float> groundAt = null)
		{
			float snappedYaw = SnapYaw(desiredYaw, mode);

			// Free placement keeps the aim exactly but still rotates by the mode's yaw step, and
			// reports no snap.
			if (freePlace) return new BuildSnapResult(aim, snappedYaw, false, aim, "FREE", default, 0f, false);

			BuildKind candidate = BuildKinds.Of(item);
			float pieceHeight = (float)item.WorldSize.Y;

			// Foundations follow the terrain rather than the height grid
			bool snapHeight = candidate != BuildKind.Foundation;

			// Doors and steps only ever go into the socket of a frame or doorway
			if (BuildKinds.IsDoor(candidate) || candidate == BuildKind.Steps)
			{
				// Doors and steps never try snap points. Without a fitting socket they fall back
				// to the grid.
				if (TrySnap(item, aim, nearbyIds, records, out BuildSocket hinge))
				{
					// A door keeps the facing the player asked for, turning around on its hinge when needed
					float hingeYaw = BuildKinds.IsDoor(candidate)
						? Mathf.Cos(hinge.Yaw - desiredYaw) < 0f ? (float)Mathf.Wrap(hinge.Yaw + Mathf.Pi, -Mathf.Pi, Mathf.Pi) : hinge.Yaw
						: hinge.Yaw;
					// The doorstep socket sits lower by the steps' own height. Adding that height
					// back puts the anchor at the doorway's base, the same point TrySnap measured
					// the aim against.
					Vector3 hingeAnchor = hinge.Kind == SocketKind.Doorstep ? hinge.Position + Vector3.Up*item.WorldSize.Y : hinge.Position;

					return new BuildSnapResult(hinge.Position, hingeYaw, true, hingeAnchor, BuildKinds.IsDoor(candidate) ? "HINGE" : "THRESHOLD",
						hinge.GridOrigin, hinge.GridYaw, hinge.HasGridFrame);
				}

				var (doorGridPosition, doorGridYaw) = OnGrid(aim, desiredYaw, mode, pieceHeight, groundAt, snapHeight);

				return new BuildSnapResult(doorGridPosition, doorGridYaw, false, doorGridPosition, "GRID", default, 0f, false);
			}

			// These kinds never take the classic socket, only snap points or the grid.
			bool pointOnly = candidate == BuildKind.Pillar || BuildKinds.IsRoof(candidate) || candidate == BuildKind.Gable || candidate == BuildKind.RoofCrest;

			// The classic socket is tried only when it is preferred, no point is chosen and the
			// kind is not pointOnly. Short-circuiting means TrySnap runs only then. The socket is
			// also refused when the aim is more than 0.15 below it, so aiming under a ledge falls
			// through to the snap points.
			if (preferClassicSocket && snapPointIndex < 0 && !pointOnly && TrySnap(item, aim, nearbyIds, records, out BuildSocket classic) &&
			    aim.Y >= classic.Position.Y - 0.15f)
				return new BuildSnapResult(classic.Position, classic.Yaw, true, classic.Position, "AUTO", classic.GridOrigin, classic.GridYaw, classic.HasGridFrame);

			// Gets the already snapped yaw, so a piece placed by a point faces on the mode's
			// rotation steps.
			if (TrySnapPoint(item, aim, snappedYaw, nearbyIds, records, snapPointIndex, out BuildSnapResult pointResult)) return pointResult;

			var (gridPosition, gridYaw) = OnGrid(aim, desiredYaw, mode, pieceHeight, groundAt, snapHeight);

			return new BuildSnapResult(gridPosition, gridYaw, false, gridPosition,
				snapPointIndex < 0 ? "GRID" : SnapPointLabel(item, snapPointIndex), default, 0f, false);
		}

		/// <summary>
		/// Find the existing piece's snap point the aim ray points at most directly, from an explicit ray rather than from
		/// where the ray happened to hit a surface
		/// </summary>
		/// <param name="maxReach">Straight-line distance from reachOrigin within which an existing piece's point still counts</param>
		/// <param name="candidate">The kind about to be placed; roof-like candidates only look at upright and roof hosts</param>
		/// <param name="snapPoint">World position of the chosen point, or default(Vector3) if none was found</param>
		/// <returns>true if a point lies within reach close enough to the ray; snapPoint is only meaningful then</returns>
		public static bool TryFindSnapPointAlongRay(Vector3 rayOrigin, Vector3 rayDirection, Vector3 reachOrigin, float maxReach, BuildKind candidate, IReadOnlyList<int> nearbyIds, IReadOnlyDictionary<int, BuildRecord> records, out Vector3 snapPoint)
		{
			snapPoint = default;

			// A near-zero direction cannot be normalised, so no point is chosen.
			if (rayDirection.LengthSquared() < 1e-6f) return false;

			var unitDir = rayDirection.Normalized();
			// Reach is measured from reachOrigin, which need not be rayOrigin. Both sides of the
			// comparison are squared.
			float maxDistSq = maxReach*maxReach;

			// A roof-like candidate only rests on upright or roof hosts, and on upright ones only at their raised points
			bool roofly = IsRoofLike(candidate);

			float bestFacing = float.PositiveInfinity;
			bool found = false;

			for (int i = 0; i < nearbyIds.Count; i++)
			{
				if (!records.TryGetValue(nearbyIds[i], out BuildRecord record)) continue;
				if (!ItemDatabase.Has(record.ItemId)) continue;

				ItemDefinition host = ItemDatabase.Get(record.ItemId);
				BuildKind hostKind = BuildKinds.Of(host);

				// Doors never decide facing
				if (BuildKinds.IsDoor(hostKind)) continue;

				float hostH = (float)host.WorldSize.Y;

				if (roofly && !IsUpright(hostKind) && !BuildKinds.IsRoof(hostKind)) continue;

				IReadOnlyList<BuildSnapPoint> hostPoints = SnapPoints(hostKind, host.WorldSize);

				for (int j = 0; j < hostPoints.Count; j++)
				{
					Vector3 hostLocal = hostPoints[j].Local;

					// Example: on a wall 3 high only the top points are raised. A beam's Center,
					// at exactly half height, also counts as raised.
					bool raised = hostH > MinGroundEmbed && hostLocal.Y >= hostH*0.5f;

					if (roofly && IsUpright(hostKind) && !raised) continue;

					Vector3 worldSocket = record.Position + RotateY(hostLocal, record.Yaw);

					if (worldSocket.DistanceSquaredTo(reachOrigin) > maxDistSq) continue;

					Vector3 toSocket = worldSocket - rayOrigin;
					float along = (float)toSocket.Dot(unitDir);

					// Points behind the ray origin or within 0.4 along it are ignored.
					if (along <= 0.4f) continue;

					// The accepted cone widens with distance along the ray
					float rayDist = (float)(toSocket - unitDir*along).Length();
					// Example: 2 units along the ray the cone is 0.46 wide. It reaches its 0.9 cap
					// at about 5.14 along.
					float rayCone = Mathf.Min(0.9f, 0.14f*along + 0.18f);

					if (rayDist > rayCone) continue;

					// Ranked mainly by how close the point passes to the ray, with a small penalty for distance along it so
					// the nearer of two equally aimed-at points wins
					float score = rayDist + 0.015f*along;

					// Only a strictly lower score replaces the best, so on a tie the first record
					// and point in list order are kept.
					if (score < bestFacing)
					{
						bestFacing = score;
						snapPoint = worldSocket;
						found = true;
					}
				}
			}

			return found;
		}

		private static bool IsRoofLike(BuildKind kind) => BuildKinds.IsRoof(kind) || kind == BuildKind.Gable || kind == BuildKind.RoofCrest;

		/// <summary>
		/// Snap a point of a new piece onto the nearest point of any existing piece — the precision path, where the player
		/// has chosen which point of what they are building is meant to land where. With no point chosen every point of the
		/// new piece is tried, restricted to the pairings <see cref="IsAutoPairAllowed"/> accepts
		/// </summary>
		public static bool TrySnapPoint(ItemDefinition item, Vector3 aim, float desiredYaw, IReadOnlyList<int> nearbyIds, IReadOnlyDictionary<int, BuildRecord> records, int snapPointIndex, out BuildSnapResult result)
		{
			result = default;

			BuildKind candidate = BuildKinds.Of(item);
			IReadOnlyList<BuildSnapPoint> ownPoints = SnapPoints(candidate, item.WorldSize);

			if (ownPoints.Count == 0) return false;

			// A chosen index wraps the same way as in SnapPointLabel, so the snapped point and its
			// label agree. With no choice, every point from 0 on is tried.
			int firstSel = snapPointIndex >= 0 ? snapPointIndex%ownPoints.Count : 0;

			int selCount = snapPointIndex >= 0 ? 1 : ownPoints.Count - firstSel;

			var selected = new (string Label, Vector3 Offset)[selCount];

			for (int i = 0; i < selCount; i++)
			{
				BuildSnapPoint p = ownPoints[firstSel + i];
				// Offsets are rotated here once by the yaw passed in, which ResolvePlacement has
				// already snapped.
				selected[i] = (p.Label, RotateY(p.Local, desiredYaw));
			}

			// Hosts whose origin is further than SearchRange from the aim are skipped
			const float SearchRangeSq = SearchRange*SearchRange;

			// Half the new piece's height, used to measure how far the placed piece's middle lands from the aim
			float aimHeight = (float)(item.WorldSize.Y*0.5f);
			bool candidateRoofLike = IsRoofLike(candidate);

			float bestScore = float.PositiveInfinity;
			bool found = false;

			for (int i = 0; i < nearbyIds.Count; i++)
			{
				if (!records.TryGetValue(nearbyIds[i], out BuildRecord record)) continue;

				Vector3 hostPos = record.Position;

				if (hostPos.DistanceSquaredTo(aim) > SearchRangeSq) continue;
				if (!ItemDatabase.Has(record.ItemId)) continue;

				ItemDefinition other = ItemDatabase.Get(record.ItemId);
				BuildKind otherKind = BuildKinds.Of(other);

				// Doors are never built onto
				if (BuildKinds.IsDoor(otherKind)) continue;

				IReadOnlyList<BuildSnapPoint> otherPoints = SnapPoints(otherKind, other.WorldSize);
				// Same kind, facing the same or the opposite way. |sin| under 0.08 allows about
				// 4.6 degrees either side of a multiple of π.
				bool stacking = otherKind == candidate && Mathf.Abs(Mathf.Sin(record.Yaw - desiredYaw)) < 0.08f;
				bool autoMixed = snapPointIndex < 0;
				float otherH = (float)other.WorldSize.Y;

				var hostBox = new StructureBox(record.Position, record.Yaw, other.WorldSize,
					other.SupportLossVertical, other.SupportLossHorizontal, otherKind, StructureMaterial.Wood);

				for (int o = 0; o < otherPoints.Count; o++)
				{
					Vector3 hostLocal = otherPoints[o].Local;
					Vector3 world = record.Position + RotateY(hostLocal, record.Yaw);
					bool raised = otherH > MinGroundEmbed && hostLocal.Y >= otherH*0.5f;

					float scoreWeight;

					if (candidateRoofLike && IsUpright(otherKind) && raised && world.Y > aim.Y)
					{
						// A roof aimed below the raised top of an upright piece looks for it in a column above the aim,
						// with the height difference weighing less than the lateral one
						float ax = (float)(world.X - aim.X), az = (float)(world.Z - aim.Z);
						float rise = (float)(world.Y - aim.Y);

						// Only the lateral offset is held to SnapRange, 1.6. The point may be up
						// to 2.4 above the aim.
						if (ax*ax + az*az > SnapRange*SnapRange || rise > 2.4f) continue;

						// Rise weighs a quarter as much as lateral offset. Example: 1 sideways and
						// 2 up scores 1 + 0.25*4 = 2, where the plain squared distance of 5 would
						// already exceed SnapRange squared, 2.56.
						scoreWeight = ax*ax + az*az + 0.25f*rise*rise;
					}
					else
					{
						if (world.DistanceSquaredTo(aim) > SnapRange*SnapRange) continue;

						scoreWeight = (float)world.DistanceSquaredTo(aim);
					}

					for (int s = 0; s < selCount; s++)
					{
						Vector3 selLocal = ownPoints[firstSel + s].Local;

						// Without a chosen point only the pairings that make sense for the two kinds are tried
						if (autoMixed && !IsAutoPairAllowed(otherKind, hostLocal, (float)other.WorldSize.Y,
							candidate, selLocal, (float)item.WorldSize.Y)) continue;

						// Moves the candidate so its selected point, rotated by desiredYaw, lands
						// exactly on the host's point.
						Vector3 newPos = world - selected[s].Offset;

						// The same kind at the same yaw landing on the host's own position would be a duplicate
						if (stacking && newPos.DistanceSquaredTo(record.Position) < 0.04f) continue;

						// Without a chosen point the new piece may not end up inside the host
						if (autoMixed && StructureSolver.Overlaps(new StructureBox(newPos, desiredYaw, item.WorldSize,
							item.SupportLossVertical, item.SupportLossHorizontal, candidate, StructureMaterial.Wood), hostBox)) continue;

						// Prefer placements whose middle lands near the aim
						Vector3 snapTarget = newPos + Vector3.Up*aimHeight;

						// Example: when a 3-high piece's base lands 1.5 below the aim, the middle
						// term is zero and scoreWeight alone decides.
						float score = scoreWeight + 0.12f*(float)snapTarget.DistanceSquaredTo(aim);

						if (score < bestScore)
						{
							bestScore = score;

							// The grid frame follows the host being built onto
							Vector3 originOnHostTop = BuildGridOverlay.SeamOriginFor(record.Position, record.Yaw, other.WorldSize);

							// Snapping only moves the piece. Its yaw stays as given, and the
							// anchor is the host's point.
							result = new BuildSnapResult(newPos, desiredYaw, true, world, selected[s].Label.ToUpperInvariant(),
								originOnHostTop, record.Yaw, true);
							found = true;
						}
					}
				}
			}

			return found;
		}

		/// <summary>
		/// Pairings of a host point and a candidate point an automatically snapped candidate may use, decided by the two
		/// kinds and whether each point is raised (in the upper half of its piece) or low
		/// </summary>
		/// <param name="candLocal">The matching point's own coordinate on the candidate</param>
		/// <param name="candH">The candidate's own height, same raised test as hostH</param>
		private static bool IsAutoPairAllowed(BuildKind hostKind, Vector3 hostLocal, float hostH, BuildKind candKind, Vector3 candLocal, float candH)
		{
			// Adds RoofFlat to the kinds IsDeck accepts. The two tests are not interchangeable,
			// since the socket path uses IsDeck.
			static bool IsDeckLike(BuildKind k) => k == BuildKind.Foundation || k == BuildKind.Floor || k == BuildKind.RoofFlat;

			// How many horizontal axes a point sits off-centre on: 0 centre, 1 edge midpoint, 2 corner
			static int PointClass(Vector3 p) => (Mathf.Abs(p.X) > 0.05f ? 1 : 0) + (Mathf.Abs(p.Z) > 0.05f ? 1 : 0);

			// The rules below are tried in order and the first match decides. A Wall or Pillar on
			// a slab therefore never reaches the wider upright rules further down.
			bool hostRaised = hostH > MinGroundEmbed && hostLocal.Y >= hostH*0.5f;
			bool candRaised = candH > MinGroundEmbed && candLocal.Y >= candH*0.5f;

			// Slab to slab: the same kind of point (corner to corner, edge to edge) at the same level, never centres
			if (IsDeckLike(hostKind) && IsDeckLike(candKind))
			{
				int hostPin = PointClass(hostLocal);
				int candPin = PointClass(candLocal);

				// Example: a deck's Top NE, class 2 and raised, pairs only with a candidate's top
				// corner. Centre points never pair.
				return hostRaised == candRaised && hostPin == candPin && hostPin > 0;
			}

			// Walls and pillars meet a slab either on its top or hanging below it
			if (IsDeckLike(hostKind) && (candKind == BuildKind.Wall || candKind == BuildKind.Pillar))
				return hostRaised && !candRaised || !hostRaised && candRaised;

			// Other upright pieces only stand on a slab's top
			if (IsDeckLike(hostKind) && IsUpright(candKind) && candKind != BuildKind.Beam)
				return hostRaised && !candRaised;

			// A slab only rests on an upright piece's top
			if (IsUpright(hostKind) && IsDeckLike(candKind))
				return hostRaised && !candRaised;

			// Anything but top to top. A candidate's low point meets any host point; its top meets
			// only a host's low point.
			if (hostKind == BuildKind.Pillar && candKind == BuildKind.Pillar)
				return !candRaised || !hostRaised && candRaised;

			if (IsUpright(hostKind) && candKind == BuildKind.Gable)
			{
				// A gable stands on an upright piece's top; next to another gable it is placed by its base
				if (hostKind != BuildKind.Gable) return hostRaised && !candRaised;

				return !candRaised;
			}

			// Pillar and gable pairings were settled above. Beams on either side fall through to
			// the later rules.
			if (IsUpright(hostKind) && IsUpright(candKind) && hostKind != BuildKind.Beam && candKind != BuildKind.Beam)
				return !candRaised;

			// A crest only sits on another piece's top
			if (candKind == BuildKind.RoofCrest) return hostRaised && !candRaised;

			// An overhang hangs its top from a roof's lower points, and meets an upright piece top to top
			if (candKind == BuildKind.RoofOverhang)
			{
				if (BuildKinds.IsRoof(hostKind)) return candRaised && !hostRaised;
				// An overhang on any other host falls through to the final rule.
				if (IsUpright(hostKind)) return hostRaised && candRaised;
			}

			// Remaining pairs are all allowed, except a roof on an upright piece, which needs the
			// host's raised point against the candidate's low one.
			return !IsUpright(hostKind) || !BuildKinds.IsRoof(candKind) || hostRaised && !candRaised;
		}

		/// <summary>
		/// Find the nearest compatible socket among the pieces near the aim point
		///
		/// Pieces further than SearchRange from <c>aim</c> are not examined at all
		/// </summary>
		public static bool TrySnap(ItemDefinition item, Vector3 aim, IEnumerable<BuildPiece> pieces, out BuildSocket socket)
		{
			BuildKind candidate = BuildKinds.Of(item);
			// Starting from SnapRange squared, only sockets within 1.6 of the aim can win. Ties
			// keep the first.
			float bestDist = SnapRange*SnapRange;
			socket = default;
			bool found = false;

			foreach (BuildPiece piece in pieces)
			{
				Vector3 p = piece.Position;

				// The search radius applies to the piece's origin; its sockets are then held to
				// SnapRange.
				if (p.DistanceSquaredTo(aim) > SearchRange*SearchRange) continue;
				if (!ItemDatabase.Has(piece.ItemId)) continue;

				foreach (BuildSocket s in Sockets(piece, ItemDatabase.Get(piece.ItemId), item, candidate))
				{
					// A doorstep socket sits below the doorway by the candidate's height, so
					// distance is measured from the lifted point, the doorway's base.
					Vector3 reach = s.Kind == SocketKind.Doorstep ? s.Position + Vector3.Up*item.WorldSize.Y : s.Position;
					float dist = (float)reach.DistanceSquaredTo(aim);

					if (dist < bestDist)
					{
						bestDist = dist;
						socket = s;
						found = true;
					}
				}
			}

			return found;
		}

		/// <summary>
		/// Id form of <see cref="TrySnap(ItemDefinition, Vector3, IEnumerable{BuildPiece}, out BuildSocket)"/> that works
		/// from the build records alone without touching scene nodes, and also fills in the host's grid frame
		/// </summary>
		public static bool TrySnap(ItemDefinition item, Vector3 aim, IReadOnlyList<int> nearbyIds, IReadOnlyDictionary<int, BuildRecord> records, out BuildSocket socket)
		{
			BuildKind candidate = BuildKinds.Of(item);
			float bestDist = SnapRange*SnapRange;
			socket = default;
			bool found = false;

			for (int i = 0; i < nearbyIds.Count; i++)
			{
				if (!records.TryGetValue(nearbyIds[i], out BuildRecord record)) continue;

				Vector3 p = record.Position;

				if (p.DistanceSquaredTo(aim) > SearchRange*SearchRange) continue;
				if (!ItemDatabase.Has(record.ItemId)) continue;

				ItemDefinition host = ItemDatabase.Get(record.ItemId);
				Vector3 seamOrigin = BuildGridOverlay.SeamOriginFor(record.Position, record.Yaw, host.WorldSize);

				foreach (BuildSocket s in Sockets(record.Position, record.Yaw, host, item, candidate))
				{
					// Same lift as in the other overload. Keep it matched with that one and with
					// the anchor in ResolvePlacement.
					Vector3 reach = s.Kind == SocketKind.Doorstep ? s.Position + Vector3.Up*item.WorldSize.Y : s.Position;
					float dist = (float)reach.DistanceSquaredTo(aim);

					if (dist < bestDist)
					{
						bestDist = dist;

						// Grid info comes from the host being built onto, not the candidate being placed — the seam runs along the
						// host's own walls, so that is the frame the player sees laid across the footprint
						BuildSocket resolved = s;
						resolved.GridOrigin = seamOrigin;
						resolved.GridYaw = record.Yaw;
						resolved.HasGridFrame = true;
						socket = resolved;
						found = true;
					}
				}
			}

			return found;
		}

		/// <summary>
		/// Sockets an existing piece offers a candidate of the given kind
		/// </summary>
		public static IEnumerable<BuildSocket> Sockets(BuildPiece piece, ItemDefinition host, ItemDefinition item, BuildKind candidate)
		{
			// Only the Y Euler angle is used, so any tilt of the node is ignored.
			return Sockets(piece.Position, (float)piece.Rotation.Y, host, item, candidate);
		}

		/// <summary>
		/// Node-free overload of <see cref="Sockets(BuildPiece, ItemDefinition, ItemDefinition, BuildKind)" />, working from a
		/// host's position and yaw
		/// </summary>
		public static IEnumerable<BuildSocket> Sockets(Vector3 basePoint, float yaw, ItemDefinition host, ItemDefinition item, BuildKind candidate)
		{
			BuildKind hostKind = BuildKinds.Of(host);
			Vector3 size = host.WorldSize;
			// The host's local axes in world space
			Vector3 alongX = new Vector3(Mathf.Cos(yaw), 0, -Mathf.Sin(yaw));
			Vector3 alongZ = new Vector3(Mathf.Sin(yaw), 0, Mathf.Cos(yaw));

			Vector3 top = basePoint + Vector3.Up*size.Y;

			const float QuarterTurn = (float)(Mathf.Pi / 2);

			// A door only ever meets something through the frame it is being hung in
			if (BuildKinds.IsDoor(candidate))
			{
				if (BuildKinds.DoorFitsFrame(candidate, hostKind))
					yield return new BuildSocket(basePoint, yaw, SocketKind.Hang);

				yield break;
			}

			if (IsDeck(hostKind))
			{
				// Upright pieces stand on the top borders of a deck
				if (Fits(SocketKind.Edge, candidate))
				{
					// Sockets sit at the middle of each top border. The two on the X sides turn a
					// quarter turn so an upright runs along that border. yaw + QuarterTurn is not
					// wrapped and may exceed π.
					yield return new BuildSocket(top + alongZ*size.Z*0.5f, yaw, SocketKind.Edge);
					yield return new BuildSocket(top - alongZ*size.Z*0.5f, yaw, SocketKind.Edge);
					yield return new BuildSocket(top + alongX*size.X*0.5f, yaw + QuarterTurn, SocketKind.Edge);
					yield return new BuildSocket(top - alongX*size.X*0.5f, yaw + QuarterTurn, SocketKind.Edge);
				}

				// A deck of the same level sits on top, flush

				if (Fits(SocketKind.Deck, candidate))
					yield return new BuildSocket(top, yaw, SocketKind.Deck);

				// Another deck tiles on either side at the same level
				if (Fits(SocketKind.Beside, candidate) && IsDeck(candidate))
				{
					// Offsets by the host's full size, so a neighbour of the same size abuts it
					// edge to edge.
					yield return new BuildSocket(basePoint + alongX*size.X, yaw, SocketKind.Beside);
					yield return new BuildSocket(basePoint - alongX*size.X, yaw, SocketKind.Beside);
					yield return new BuildSocket(basePoint + alongZ*size.Z, yaw, SocketKind.Beside);
					yield return new BuildSocket(basePoint - alongZ*size.Z, yaw, SocketKind.Beside);
				}

				// Deck hosts offer nothing beyond these.
				yield break;
			}

			// Hosts that are neither deck nor upright offer no sockets.
			if (!IsUpright(hostKind)) yield break;

			// Steps go below a doorway on either side, facing away from it
			if (candidate == BuildKind.Steps && hostKind == BuildKind.Doorway) {
				// Half the doorway's depth plus half the steps' depth makes the two footprints
				// meet. Example: a doorway 0.2 deep and steps 1 deep give 0.6.
				float stepReach = (float)(size.Z + item.WorldSize.Z) * 0.5f;
				Vector3 down = Vector3.Up * item.WorldSize.Y;
				// Lowered by the steps' height so their top meets the doorway's base. The far-side
				// socket faces the other way.
				yield return new BuildSocket(basePoint + alongZ*stepReach - down, yaw, SocketKind.Doorstep);
				yield return new BuildSocket(basePoint - alongZ*stepReach - down, (float)(yaw + Mathf.Pi), SocketKind.Doorstep);
			}

			if (Fits(SocketKind.Stack, candidate))
			{
				yield return new BuildSocket(top, yaw, SocketKind.Stack);
			}

			// Upright pieces continue the host's line at a full width to either side
			if (Fits(SocketKind.Beside, candidate) && IsUpright(candidate))
			{
				yield return new BuildSocket(basePoint + alongX*size.X, yaw, SocketKind.Beside);
				yield return new BuildSocket(basePoint - alongX*size.X, yaw, SocketKind.Beside);
			}

			// Floors and roofs span from the host's top, reaching half their own depth to either side
			if (Fits(SocketKind.Span, candidate))
			{
				// The candidate's centre lands half its own depth out, putting its edge on the
				// host's centre line. Example: a floor 4 deep is placed 2 from the wall's line.
				float reach = (float)(item.WorldSize.Z*0.5f);

				yield return new BuildSocket(top + alongZ*reach, yaw, SocketKind.Span);
				yield return new BuildSocket(top - alongZ*reach, yaw, SocketKind.Span);
			}
		}

		/// <summary>Things that have a floor and a footprint and meet things at its edges</summary>
		public static bool IsDeck(BuildKind kind) => kind == BuildKind.Foundation || kind == BuildKind.Floor;

		/// <summary>
		/// Pieces that stand upright: walls, doorways, pillars, gables, beams and the like
		/// </summary>
		public static bool IsUpright(BuildKind kind) => kind == BuildKind.Wall || kind == BuildKind.Doorway || kind == BuildKind.Pillar || kind == BuildKind.Palisade || kind == BuildKind.Window || kind == BuildKind.Gable || kind == BuildKind.WideWindow || kind == BuildKind.WallAngle || kind == BuildKind.Beam || kind == BuildKind.CrossBrace || kind == BuildKind.Railing || kind == BuildKind.GateFrame || kind == BuildKind.Arch;

		private static bool Fits(SocketKind socket, BuildKind candidate)
		{
			switch (socket)
			{
				case SocketKind.Edge:
					return IsUpright(candidate);

				case SocketKind.Stack:
					return IsUpright(candidate) || candidate == BuildKind.Pillar;

				// Floors and roofs span between upright supports
				case SocketKind.Span:
					return candidate == BuildKind.Floor || BuildKinds.IsRoof(candidate);

				// Foundations never go on top of a deck
				case SocketKind.Deck:
					// This accepts uprights too, so a deck offers them its centre socket as well
					// as the edges. Steps are only placed at a doorway.
					return candidate != BuildKind.Foundation && candidate != BuildKind.Steps;

				case SocketKind.Beside:
					// Steps are only placed at a doorway
					return candidate != BuildKind.Steps;

				// Below a doorway, for steps only
				case SocketKind.Doorstep:
					return candidate == BuildKind.Steps;

				case SocketKind.Hang:
					return BuildKinds.IsDoor(candidate);
			}

			// A socket kind not listed fits nothing.
			return false;
		}
	}
}
