namespace Zalteno.Core.Vehicles;

/// <summary>
/// One axle of the vehicle: its left and right wheel names, whether it steers, whether it is
/// at the front, its anti-roll stiffness and its axle node; whether it is a solid beam, and
/// whether its anti-roll bar lets go for crawling.
/// </summary>
public readonly record struct CarAxle(
    string Left,
    string Right,
    bool Steered,
    bool Front,
    float AntiRoll,
    string AxleNode,
    bool Beam = false,
    bool Disconnects = false);
