using Zalteno.Core.Items;

namespace Zalteno.Core.Vehicles;

/// <summary>A socket on a chassis for something besides the hull itself — a cannon;
/// a scoop or a winch in time. <paramref name="Id"/> is the name the point is known by; <paramref name="Anchor"/> is
/// the Node3D in the model the mounted thing behaves from.</summary>
public sealed record MountPoint(string Id, string Anchor, string Accepts, string Operator = "");
