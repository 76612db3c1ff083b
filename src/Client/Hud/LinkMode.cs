/*
 * Nine link modes; Field is the zero default value.
 */
namespace Zalteno.Core.Client.Hud;

public enum LinkMode
{
    Field,
    Combat,
    Shelter,
    Drive,
    Helm,
    Flight,
    Transit,
    Rider,
    Gunner
}
