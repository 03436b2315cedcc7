namespace Lanretia.Core.Sim;

/// <summary>Passed into a weapon/special to mint a missile element.</summary>
public sealed class MissileSpec
{
    /// <summary>
    /// Angle units, 0..63.
    /// </summary>
    public int? Angle;       // explicit launch heading; null = facing
    public int Offset;        // display units along the heading
    public int Lateral;
    public int Speed;
    /// <summary>
    /// Defaults give a one-frame, one-damage, one-hp bolt of radius 2 display units.
    /// </summary>
    public int Life = 1, Damage = 1, Hp = 1, Radius = 2;
    public int Blast;
    public Beh Beh;
    public Look Look = Look.Bolt;
}

/// <summary>Handed to a ship's AI decision: the simulation, the ship, its target and
/// derived scalars.</summary>
public sealed class AiContext
{
    public required SimState S;
    public required Element Ship, Target;
    public required ShipDef Def;
    /// <summary>
    /// Null ThreatDist means no threat was measured.
    /// </summary>
    public double Dist;
    public int AimErr;
    public double? ThreatDist;
    public bool NearPlanet, TargetNearPlanet;
}

/// <summary>Per-class AI tuning and an optional special-use decision.</summary>
public sealed class AiProfile
{
    public double Range;
    public int ProjSpeed;
    public bool MinesBehind;
    public bool Homing;
    /// <summary>
    /// Returns whether the ship should use its special now; null leaves the special unused by the
    /// AI.
    /// </summary>
    public Func<AiContext, bool>? Special;
}

/// <summary>
/// Static data for one ship class; thrust values are in display units and scaled up to velocity
/// units when used.
/// </summary>
public sealed class ShipDef
{
    public required string Id, Name, Cls, Blurb, WeaponName, SpecialName;
    public int Cost, MaxCrew, MaxEnergy, EnergyRegen, EnergyWait, MaxThrust, ThrustInc, ThrustWait, TurnWait;
    public int WeaponCost, WeaponWait, SpecialCost, SpecialWait;
    public int Mass, Radius;
    public required Action<SimState, Element> Fire;
    public Action<SimState, Element>? Special;
    /// <summary>
    /// Extra gate on the special beyond its cost and wait, when set.
    /// </summary>
    public Func<SimState, Element, bool>? SpecialCond;
    public Action<SimState, Element>? Pre;
    public AiProfile Ai = new();
}
