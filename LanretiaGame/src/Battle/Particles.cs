using Godot;
using Lanretia.Core.Sim;
using Lanretia.Game.Art;

namespace Lanretia.Game.Battle;

/// <summary>
/// Cosmetic only. Kind (PKind.cs) decides which of the fields below are read when drawing.
/// </summary>
public sealed class Particle
{
	public PKind Kind;
	public Vector2 Pos;
	public Vector2 Vel;
	public Vector2 To;        // Line endpoint
	public Color Color = Colors.White;
	/// <summary>
	/// Life counts down from Max, so Life / Max gives the remaining fraction.
	/// </summary>
	public float Life;        // seconds remaining
	public float Max;
	public float Size;
	public float Drag;
	public float R0, R1;      // ring radii
	public float Width;       // ring width
	public float Len;         // debris length
	public float Rot;
	public float Spin;
	/// <summary>
	/// Id of the ship a Seek particle heads for.
	/// </summary>
	public int Target;        // element id for Seek

	public Particle() { }
}
