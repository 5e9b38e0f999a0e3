// Stand-in for the game's sentry gun: the gun and its bullet-firing part, whose Fire() has a patch point.
using StandIn;
using UnityEngine;

public partial class SentryGunInstance : Component
{
    /// <summary>Host side: the gun's bullet-firing part.</summary>
    public SentryGunInstance_Firing_Bullets Firing => gameObject.GetComponent<SentryGunInstance_Firing_Bullets>()!;
}

public partial class SentryGunInstance_Firing_Bullets : Component
{
    /// <summary>Wraps Fire(): one shot along the muzzle; an enemy in line takes Damage.</summary>
    public static readonly PatchPoint<SentryGunInstance_Firing_Bullets> FirePatch = new();

    public Transform MuzzleAlign { get; internal set; } = null!;
    /// <summary>The gun this part belongs to.</summary>
    public Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase? m_core { get; internal set; }
    public float Damage { get; set; } = 10f;

    public void Fire() => FirePatch.Run(this, () =>
    {
        var at = MuzzleAlign.position;
        Trace.Write($"{m_core?.TryCast<SentryGunInstance>()?.name ?? name} fired");
        if (Physics.Raycast(at, MuzzleAlign.forward, out var hit, 300f, LayerManager.MASK_WORLD | LayerManager.MASK_ENEMY_DAMAGABLE)
            && hit.collider.GetComponentInParent<Enemies.EnemyAgent>() is { } enemy)
            enemy.Damage.Take(Damage);
    });
}
