// Stand-in for the game's enemies: an agent with health that wakes when hurt, a speed factor and a tag flag.
using System;
using UnityEngine;

namespace Enemies;

public partial class EnemyAgent : Agents.Agent
{
    /// <summary>The body is a sphere of this radius, centred 1 m above <see cref="Position"/>.</summary>
    public const float Radius = 0.6f;

    public int Id { get; internal set; }
    public Vector3 Position { get => transform.position; set => transform.position = value; }
    public bool Alive => !WasCollected && Damage.Health > 0f;
    public AIGraph.AIG_CourseNode CourseNode { get; set; } = null!;
    public EnemyDamage Damage { get; internal set; } = null!;
    public Transform? AimTarget { get; internal set; }
    public Collider? Collider { get; internal set; }
    /// <summary>1 is normal; slows multiply it.</summary>
    public float Speed { get; set; } = 1f;
    public bool IsTagged { get; set; }
    /// <summary>Set when the enemy takes damage, or by the host.</summary>
    public bool Awake { get; set; }
}

/// <summary>An enemy's health.</summary>
public partial class EnemyDamage
{
    readonly EnemyAgent _owner;
    internal EnemyDamage(EnemyAgent owner, float health) { _owner = owner; Health = HealthMax = health; }

    public float Health { get; private set; }
    public float HealthMax { get; }

    /// <summary>Deals damage; health never goes below 0, and the enemy wakes.</summary>
    public void Take(float amount)
    {
        if (!_owner.Alive || !(amount > 0f)) return;
        Health = Math.Max(0f, Health - amount);
        _owner.Awake = true;
        StandIn.Trace.Write($"enemy {_owner.Id} took {amount:0.##} (health {Health:0.##})");
    }
}
