namespace Zalteno.Core.App;

/// <summary>
///     Information about a detected input controller.
/// </summary>
public readonly record struct PadInfo(int Id, string Name, string Guid, int Vendor, int Product, bool XInput);
