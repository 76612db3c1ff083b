/*
 * Two firearm holds, Pistol and Rifle; Pistol is the default.
 */
namespace Zalteno.Core.Items;

public enum FirearmHold { Pistol, Rifle }
