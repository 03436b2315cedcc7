/*
 * Shared small enums plus input flags; the Buttons values are distinct powers of two, so they
 * combine with | into one int per frame and are tested with &.
 */
namespace Lanretia.Core.Sim;

public enum Ev : byte { Ion, Blast, Hit, Boom, Rubble, Wave, Blink, Burn, Leech, Cloak, Arrive, Bump, Kill, Warp, Snd, Over }

public enum Kind : byte { Misc, Ship, Planet, Asteroid, Rubble, Proj, Laser }

public enum Look : byte { None, Bolt, Shell, Flak, Pellet, Missile, Lance, Pod, Drone, Mine, Arc, Needle, Laser }

public enum Beh : byte { None, Homing, Mine, Drone }

public enum PlayerStatus : byte { Choose, Warp, Active, Out }

public static class Buttons
{
    public const int Left = 1, Right = 2, Thrust = 4, Weapon = 8, Special = 16;
}
