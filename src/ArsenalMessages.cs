using System;

namespace ForgeOrdnanceArsenal;

/// <summary>What a borrower tells the host about its loan.</summary>
public enum LoanAction : byte { Returned, Stashed }

/// <summary>A borrower's loan notice to the host, naming the throw and claim attempt it came from.</summary>
public struct LoanNotice
{
    public ulong Summoner;
    public uint ThrowId;
    public uint Attempt;
    public LoanAction Action;
}

/// <summary>
/// A launcher round. The shooter sends its launch point and aim (unit length); the host replaces the
/// velocity, damage, radius and TrueEdge (-1 for a grenade, the edge share for a rocket) with its own.
/// </summary>
public struct GrenadeShot
{
    public ulong Shooter;
    public Guid Loan;
    public uint Sequence;
    public float OX, OY, OZ;
    public float VX, VY, VZ;
    public float Damage, Radius, TrueEdge;
}

/// <summary>Where the host burst a launcher round; Rocket is 1 for a rocket, 0 for a grenade.</summary>
public struct GrenadeBurst
{
    public ulong Shooter;
    public Guid Loan;
    public uint Sequence;
    public float X, Y, Z;
    public byte Rocket;
}

/// <summary>A homing bullet's tracer: from the shooter's muzzle to the locked enemy; the seed picks its curve.</summary>
public struct HomingShot
{
    public ulong Shooter;
    public float OX, OY, OZ;
    public float TX, TY, TZ;
    public uint Seed;
}
