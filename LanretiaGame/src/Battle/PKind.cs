/*
 * Declares seven byte-backed enum values, Ion through Line.
 */
namespace Lanretia.Game.Battle;

/// <summary>
/// Values count up from Ion at zero, so reordering renumbers members.
/// </summary>
public enum PKind : byte { Ion, Spark, Seek, Smoke, Ring, Debris, Line }
