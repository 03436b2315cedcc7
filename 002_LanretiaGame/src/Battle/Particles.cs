using Godot;
using Lanretia.Core.Sim;
using Lanretia.Game.Art;

namespace Lanretia.Game.Battle;

/// <summary>
/// Kind decides which of the fields below are read when drawing.
/// </summary>
public enum PKind { Dot, Ring, Beam, Orb, Trace, HullFragment, Missile }

/// <summary>
/// Cosmetic only.
/// </summary>
public sealed class Particle
{
	public PKind Kind;
	public Vector2 Pos;
	public Vector2 Vel;
	public Vector2 To;        // Beam/Trace endpoint
	public Color Color = Colors.White;
	/// <summary>
	/// Life counts down from Max, so Life / Max gives the remaining fraction.
	/// </summary>
	public float Life;        // seconds remaining
	public float Max;
	public float Size;
	public float Drag;
	public float R0, R1;      // ring radii
	public float Width;       // beam width
	public float Len;         // trace length
	public float Rot;
	public float Spin;
	/// <summary>
	/// Id of the element a missile heads for.
	/// </summary>
	public int Target;        // element id for Missile

	public Particle() { }
}
