/*
 * Draws debug overlays for watched bots by rebuilding one shared line mesh and a set of floating
 * labels on each Refresh call. Watch and Unwatch edit the set of peer ids, and Refresh draws only
 * bots in that set whose body is still a valid instance. Each watched bot gets its route, a line
 * to its destination, a ring for guard goals and a status label. Every drawn point goes through
 * Lift, so lines follow terrain height when a world is given. Labels for bots missing from a pass
 * are freed at the end of that pass.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Net;
using Zalteno.Core.World;

namespace Zalteno.Core.Bots;

/// <summary>
/// Server-side draw tool for watching bots: a line-list ImmediateMesh per watched
/// bot with (1) the navmesh route as grounded segments, (2) a line from the bot
/// to its current destination (the active goal point beats the goal anchor,
/// so a detour shows up where the bot is actually heading) and (3) a ring around
/// a guard spot. Over each watched bot a billboard Label3D with the goal + navigation state.
///
/// Inert on the headless host.
/// </summary>
public sealed partial class BotDebugDraw : Node3D
{
	/// <summary>
	/// Peer ids chosen for drawing; Refresh skips bots whose id is not in this set.
	/// </summary>
	private readonly HashSet<long> _watched = new();
	/// <summary>
	/// One label per peer id, created on demand and freed through RemoveLabel or Clear.
	/// </summary>
	private readonly Dictionary<long, Label3D> _labels = new();

	private ImmediateMesh? _mesh;
	private MeshInstance3D? _meshInstance;

	public bool AnyWatched => _watched.Count > 0;

	public bool IsWatched(long peerId) => _watched.Contains(peerId);

	public void Watch(long peerId) => _watched.Add(peerId);

	public void Unwatch(long peerId)
	{
		_watched.Remove(peerId);
		RemoveLabel(peerId);
	}

	public void Clear()
	{
		_watched.Clear();
		foreach (var label in _labels.Values)
			if (GodotObject.IsInstanceValid(label))
				label.QueueFree();
		_labels.Clear();
		_mesh?.ClearSurfaces();
	}

	/// <summary>
	/// Called repeatedly; each call discards the previous lines and rebuilds the whole mesh from
	/// the given bots.
	/// </summary>
	public void Refresh(IEnumerable<BotEntry> bots, TeamField teams, WorldRuntime? world)
	{
		if (LaunchOptions.Headless || _watched.Count == 0)
		{
			_mesh?.ClearSurfaces();
			return;
		}

		// Creates the mesh on first use, so _mesh is non-null from here on.
		EnsureMesh();
		_mesh.ClearSurfaces();
		_mesh.SurfaceBegin(Mesh.PrimitiveType.Lines);

		// Collects ids drawn in this pass so labels for bots that vanished or lost their body can
		// be removed afterwards.
		var alive = new HashSet<long>();

		foreach (var bot in bots)
		{
			if (!_watched.Contains(bot.PeerId)) continue;
			var body = bot.Body;
			if (body is null || !GodotObject.IsInstanceValid(body)) continue;
			alive.Add(bot.PeerId);

			var position = body.GlobalPosition;
			var team = teams.TeamOf(bot.PeerId);

			// --- Label ---
			var label = GetOrCreateLabel(bot.PeerId);
			label.GlobalPosition = position + Vector3.Up * 2.25f;
			var tierTag = bot.Tier == BotSimTier.Active ? "ACT" : "CRS";
			var detourTag = bot.Navigator.IsDetouring ? " [DETOUR]" : string.Empty;
			var combatLabel = string.IsNullOrEmpty(bot.CombatTargetLabel) ? string.Empty : $"\nFIGHT: {bot.CombatTargetLabel}";
			label.Text = $"{bot.Session.DisplayName} [T{team} | {tierTag} | {bot.Stance}]\n" +
				$"{bot.Goal.Describe(position)}{detourTag}{combatLabel}";

			// --- Route ---
			var route = bot.Navigator.Route;
			// A route with n points gives n-1 segments; fewer than two points draws nothing.
			if (route is not null && route.Points is not null && route.Points.Count >= 2)
			{
				var routeColor = new Color(0.25f, 0.88f, 1.0f);
				for (var i = 0; i < route.Points.Count - 1; i++)
				{
					var a = route.Points[i].Position;
					var b = route.Points[i + 1].Position;
					// The bot's height is the fallback when no world surface is available.
					var pa = Lift(world, a, position.Y);
					var pb = Lift(world, b, position.Y);
					DrawLine(pa, pb, routeColor);
				}
			}

			// --- Destination line ---
			if (bot.Goal.Kind != BotGoalKind.Idle)
			{
				// Guard goals point at GuardSpot; other kinds prefer ActiveGoalPoint and fall back
				// to the target position.
				var destination = bot.Goal.Kind == BotGoalKind.Guard
					? bot.Goal.GuardSpot
					: bot.ActiveGoalPoint ?? bot.Goal.Target.Position;
				DrawLine(position + Vector3.Up * 0.6f, Lift(world, new Vector2(destination.X, destination.Z), destination.Y),
					new Color(1.0f, 0.82f, 0.25f));
			}

			// --- Guard radius ring ---
			if (bot.Goal.Kind == BotGoalKind.Guard)
				DrawCircle(world, bot.Goal.Target.Position, bot.Goal.GuardRadius, new Color(0.35f, 0.92f, 0.45f));
		}

		_mesh.SurfaceEnd();
		// Iterates over a copy of the keys because RemoveLabel changes the dictionary.
		foreach (var id in new List<long>(_labels.Keys))
			if (!alive.Contains(id))
				RemoveLabel(id);
	}

	private void EnsureMesh()
	{
		if (_mesh is not null) return;
		_mesh = new ImmediateMesh();
		var material = new StandardMaterial3D
		{
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
			VertexColorUseAsAlbedo = true,
			NoDepthTest = true
		};
		_meshInstance = new MeshInstance3D
		{
			Name = "BotDebugLines",
			Mesh = _mesh,
			MaterialOverride = material,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
		};
		AddChild(_meshInstance);
	}

	private Label3D GetOrCreateLabel(long peerId)
	{
		if (_labels.TryGetValue(peerId, out var existing) && GodotObject.IsInstanceValid(existing))
			return existing;
		var label = new Label3D
		{
			Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
			FontSize = 36,
			PixelSize = 0.005f,
			OutlineSize = 6,
			NoDepthTest = true,
			Modulate = new Color(0.95f, 0.98f, 1f)
		};
		AddChild(label);
		_labels[peerId] = label;
		return label;
	}

	private void RemoveLabel(long peerId)
	{
		if (_labels.Remove(peerId, out var label) && GodotObject.IsInstanceValid(label))
			label.QueueFree();
	}

	private void DrawLine(Vector3 a, Vector3 b, Color color)
	{
		// The colour is set again before each vertex so both ends of the segment carry it.
		_mesh!.SurfaceSetColor(color);
		_mesh.SurfaceAddVertex(a);
		_mesh.SurfaceSetColor(color);
		_mesh.SurfaceAddVertex(b);
	}

	private void DrawCircle(WorldRuntime? world, Vector3 center, float radius, Color color)
	{
		// Twenty-four chords of Tau/24 radians (15 degrees) each close the ring.
		const int Segments = 24;
		for (var i = 0; i < Segments; i++)
		{
			var a0 = (float)(i * Mathf.Tau / Segments);
			var a1 = (float)((i + 1) * Mathf.Tau / Segments);
			var p0 = new Vector2(center.X + Mathf.Cos(a0) * radius, center.Z + Mathf.Sin(a0) * radius);
			var p1 = new Vector2(center.X + Mathf.Cos(a1) * radius, center.Z + Mathf.Sin(a1) * radius);
			DrawLine(Lift(world, p0, center.Y), Lift(world, p1, center.Y), color);
		}
	}

	private static Vector3 Lift(WorldRuntime? world, Vector2 xz, float fallbackY)
	{
		// Uses the terrain height at the XZ point when a world exists, then adds 0.5 so lines sit
		// above the ground.
		var y = world is not null ? world.Surface.Height(xz.X, xz.Y) : fallbackY;
		return new Vector3(xz.X, y + 0.5f, xz.Y);
	}
}
