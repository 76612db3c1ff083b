namespace Zalteno.Core.App;

/// <summary>Whether this process is running the multiplayer authority (a
/// dedicated server, or a listen host playing the game on the same machine) or a
/// client connected to one. Chosen once at boot and read everywhere.</summary>
public enum AppMode
{
    /// <summary>
    /// Client is value 0, so a default AppMode is Client.
    /// </summary>
    Client,
    Server,
}

/// <summary>
/// How the game treats survival needs. <see cref="Survival"/> is the realistic
/// baseline; <see cref="Easy"/> is the forgiving mode.
/// </summary>
public enum Difficulty
{
    /// <summary>
    /// Easy is value 0, so a default Difficulty is Easy, not the Survival baseline.
    /// </summary>
    Easy,
    Survival,
}

/// <summary>
/// Male or female survivor.
/// </summary>
public enum BodyType
{
    Male,
    Female,
}
