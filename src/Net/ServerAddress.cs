namespace Zalteno.Core.Net;

/// <summary>
/// A connectable game server: address, port and display name.
/// </summary>
public readonly record struct ServerAddress(string Host, int Port, string Name);
