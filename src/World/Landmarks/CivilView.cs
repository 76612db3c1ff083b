using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.World.Landmarks;

/// <summary>
/// The civil plan's settlements and roads, the showroom position and the lookups the
/// landmarks need from it, carried as values.
/// </summary>
internal readonly record struct CivilView(
    IReadOnlyList<Settlement> Settlements,
    IReadOnlyList<Road> Roads,
    Vector3? Showroom,
    Func<float, float, Settlement?> SettlementAt,
    Func<float, float, float> PreAirfieldHeight);
