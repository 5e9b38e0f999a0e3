using ForgeCore;
using Gear;
using SNetwork;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

static partial class HomingFire
{
    /// <summary>
    /// Deal the locked shot's hit. The rifle's own bullet hit was withheld, so the weapon's bullet
    /// damage lands on the locked enemy at its aim point, and the tracer is shown here and sent on:
    /// broadcast by the host, sent to the host (which relays it) by a client. No lock: a normal round.
    /// </summary>
    static void Resolve(BulletWeapon weapon)
    {
        var target = _locked;
        var owner = weapon.Owner;
        if (!WithheldBullet.Homing || target == null || target.WasCollected || !target.Alive || owner == null) return;

        var eye = owner.FPSCamera.transform;
        var origin = weapon.MuzzleAlign != null ? Combat.ShownMuzzle(weapon, eye.position) : eye.position;
        var aim = ForgeCore.Enemies.AimPoint(target);
        var direction = (aim - origin).normalized;
        Combat.BulletDamage(target.Damage, weapon.ArchetypeData.Damage, owner, aim, direction, -direction);

        var shot = new HomingShot
        {
            Shooter = SNet.LocalPlayer.Lookup,
            OX = origin.x, OY = origin.y, OZ = origin.z,
            TX = aim.x, TY = aim.y, TZ = aim.z,
            Seed = ++_seed
        };
        Show(shot);
        if (Session.IsHost) ArsenalNetwork.Broadcast("Homing", shot);
        else ArsenalNetwork.ToHost("Homing", shot);
    }
}
