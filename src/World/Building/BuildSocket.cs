using Godot;

namespace Zalteno.Core.World.Building;

/// <summary>A point on a built piece where the next one can go, facing the way the builder aimed at it.</summary>
public record struct BuildSocket(Vector3 Position, float Yaw, SocketKind Kind, Vector3 GridOrigin = default, float GridYaw = 0.0f, bool HasGridFrame = false);
