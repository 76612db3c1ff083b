/*
 * Declares the vehicle HUD's last vehicle id and seat, both starting at -1, and an empty
 * constructor.
 */
using Godot;

namespace Zalteno.Core.Client.Hud;

public sealed partial class VehicleHud : Control
{
    private long _lastVehicleId = -1;
    private int _lastSeat = -1;

    public VehicleHud()
    {
    }
}
