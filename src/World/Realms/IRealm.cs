/*
 * Answers queries about a realm at an x and z position, and gives its name and whether it needs
 * terrain.
 */
namespace Zalteno.Core.World.Realms;

public interface IRealm
{
    string Name { get; }
    bool Contains(float x, float z);
    float HeightAt(float x, float z);
    bool NeedsTerrain { get; }
    int InstanceAt(float x, float z);
}
