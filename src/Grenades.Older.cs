/*
 * Simulates the grenade launcher's projectiles in place of its bullet. LauncherFire calls
 * BeforeFire and AfterFire around each bullet weapon shot. AfterFire turns a suppressed launcher
 * shot into a GrenadeShot: the host feeds it straight into OnShot, while a client both predicts a
 * local flight and sends the shot to the host. Tick releases delayed host shots, expires
 * settlement records and moves every flight; only the host raycasts and detonates. Burst explodes
 * and broadcasts, and clients use OnBurst to settle the matching flight by shooter, loan and
 * sequence.
 */
using System;
using System.Collections.Generic;
using ForgeAudio;
using ForgeCore;
using ForgeVisual;
using Gear;
using Player;
using SNetwork;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

// The grenade launcher's projectiles. The launcher's own bullet is suppressed and
// replaced by a grenade.
//
// CO-OP: the host alone simulates the real (damaging) grenade. A client shooter
// predicts a display-only copy and sends the shot to the host; the host's shot
// and burst messages then replace or settle that copy.
internal static class Grenades
{
    /// <summary>
    /// Downward acceleration in units per second squared, added to each flight's velocity every
    /// Tick.
    /// </summary>
    private const float Gravity = 9.81f;
    /// <summary>
    /// Seconds before the host detonates a flight on its own. Clients drop an unsettled flight two
    /// seconds after this.
    /// </summary>
    private const float Lifetime = 6f;
    /// <summary>
    /// The distance ahead of the origin where a grenade appears, and also the length of the host's
    /// spawn-blocking raycast.
    /// </summary>
    private const float Spawn = 0.7f;

    /// <summary>
    /// BeforeFire sets this and AfterFire clears it. LauncherBullet reads it through Suppressing to
    /// skip the bullet hit in between.
    /// </summary>
    private static bool _suppress;
    /// <summary>
    /// The pre-increment in AfterFire makes the first sequence 1, so 0 never names a real shot, and
    /// OnBurst rejects 0.
    /// </summary>
    private static uint _nextShot;
    private static readonly List<Flight> Flights = new();
    // Shots awaiting their authorized delay, and bursts already shown (kept a while so
    // a late shot message doesn't relaunch a settled grenade).
    private static readonly List<(GrenadeShot Shot, float At)> Pending = new();
    /// <summary>
    /// Maps a key to the time its record may be dropped, Lifetime + 2 seconds after settling; a
    /// burst at 100 s is kept until 108 s.
    /// </summary>
    private static readonly Dictionary<(ulong, Guid, uint), float> Settled = new();

    private static FxHandle? _explosion;
    /// <summary>
    /// A reused scratch list, so Tick can collect expired keys without removing from Settled while
    /// enumerating it.
    /// </summary>
    private static readonly List<(ulong, Guid, uint)> Expired = new();

    internal static bool Suppressing => _suppress;

    // Armed around the launcher's shot and nothing else; every other weapon in
    // the game fires untouched.
    internal static void BeforeFire(BulletWeapon weapon)
    {
        // Local agents only.
        if (HeavyWeapons.ActiveLauncher == null || weapon.Owner == null ||
            !weapon.Owner.IsLocallyOwned ||
            weapon.ItemDataBlock?.inventorySlot != InventorySlot.GearSpecial)
        {
            return;
        }

        // From here until AfterFire, LauncherBullet skips the launcher's bullet hit.
        _suppress = true;
    }

    internal static void AfterFire(BulletWeapon weapon)
    {
        if (!_suppress)
        {
            return;
        }

        // The flag is cleared before any early return, so a suppressed shot can never leak into
        // the next weapon's fire.
        _suppress = false;
        var spec = HeavyWeapons.ActiveLauncher;
        var owner = weapon.Owner;
        if (spec == null || owner == null)
        {
            return;
        }

        var camera = owner.FPSCamera.transform;
        // The shot carries the camera origin and its unit forward direction rather than a
        // velocity, and Damage and Radius stay at their defaults here.
        var shot = new GrenadeShot
        {
            Shooter = SNet.LocalPlayer.Lookup,
            Loan = HeavyWeapons.ActiveLauncherIdentity,
            Sequence = ++_nextShot,
            OX = camera.position.x,
            OY = camera.position.y,
            OZ = camera.position.z,
            VX = camera.forward.x,
            VY = camera.forward.y,
            VZ = camera.forward.z,
        };
        // On the host, the shot takes the same OnShot path a client's message would, with the
        // local lookup as sender.
        if (SNet.IsMaster)
        {
            OnShot(SNet.LocalPlayer.Lookup, shot);
            return;
        }

        // A client predicts a display-only copy; the host simulates the real one.
        var predicted = shot;
        // The predicted velocity is the direction times the launcher's speed, with 1.5 added
        // upward; at speed 30, aiming straight ahead (0,0,1) gives (0,1.5,30).
        predicted.VX *= spec.Grenade.Speed;
        predicted.VY = predicted.VY * spec.Grenade.Speed + 1.5f;
        predicted.VZ *= spec.Grenade.Speed;
        Launch(predicted);
        // The unscaled shot goes to the host for authorization, and the host's broadcast later
        // replaces this prediction.
        ArsenalNetwork.ToHost("Grenade", shot);
    }

    internal static void OnShot(ulong sender, GrenadeShot shot)
    {
        if (SNet.IsMaster)
        {
            // Authorization can rewrite the shot through ref and set a delay; a refused shot is
            // dropped without any reply.
            if (!HeavyWeapons.AuthorizeGrenade(sender, ref shot, out var delay, out var failure))
            {
                return;
            }

            if (delay > 0f)
            {
                // A delayed shot waits in Pending until Tick reaches its release time.
                Pending.Add((shot, Time.time + delay));
            }
            else
            {
                LaunchHost(shot);
            }
        }
        else
        {
            // Clients accept shot broadcasts only from the current master.
            if (SNet.Master == null || sender != SNet.Master.Lookup)
            {
                return;
            }
            // The host's copy replaces any predicted flight that has the same shooter, loan and
            // sequence.
            RemoveFlight(shot.Shooter, shot.Loan, shot.Sequence);
            // A confirmed burst may settle before this best-effort confirmation is pumped.
            if (!Settled.ContainsKey((shot.Shooter, shot.Loan, shot.Sequence)))
            {
                Launch(shot);
            }
        }
    }

    private static void LaunchHost(GrenadeShot shot)
    {
        // The shot is broadcast before Launch, so it goes out ahead of any burst message Launch
        // sends when the spawn ray hits at once.
        ArsenalNetwork.Broadcast("Grenade", shot);
        Launch(shot);
    }

    private static void Launch(GrenadeShot s)
    {
        var flight = new Flight
        {
            Shooter = s.Shooter,
            Loan = s.Loan,
            Sequence = s.Sequence,
            Position = new Vector3(s.OX, s.OY, s.OZ),
            Velocity = new Vector3(s.VX, s.VY, s.VZ),
            Damage = s.Damage,
            Radius = s.Radius,
            Ends = Time.time + Lifetime,
        };
        // A shot with a non-finite origin or velocity is dropped whole.
        if (!float.IsFinite(flight.Position.x + flight.Position.y + flight.Position.z + flight.Velocity.x + flight.Velocity.y + flight.Velocity.z))
        {
            return;
        }
        // Removing the 1.5 lift recovers the aim direction; for the predicted (0,1.5,30) this
        // gives (0,0,30), which normalizes to (0,0,1).
        var direction = (flight.Velocity - Vector3.up * 1.5f).normalized;
        // Only the host checks the first 0.7 units. A wall or enemy that close bursts the grenade
        // 0.1 units off the surface, and no flight is added.
        if (SNet.IsMaster && Physics.Raycast(flight.Position, direction,
                out var hit, Spawn, LayerManager.MASK_WORLD | LayerManager.MASK_ENEMY_DAMAGABLE,
                QueryTriggerInteraction.Ignore))
        {
            Burst(flight, hit.point + hit.normal * 0.1f);
            return;
        }

        // The flight starts 0.7 units along the aim direction, past the span the host already
        // checked.
        flight.Position += direction * Spawn;
        var model = ArsenalArt.Bomblet;
        if (model != null)
        {
            flight.Look = model.Spawn(flight.Position,
                Quaternion.LookRotation(flight.Velocity) * ArsenalArt.FrontToForward);
        }

        Flights.Add(flight);
        ArsenalAudio.PlayAt(ArsenalAudio.Cue.GrenadeFire, flight.Position);
    }

    internal static void Tick(float now)
    {
        // The index advances only when an entry stays, because RemoveAt shifts the next entry into
        // the current slot.
        for (var index = 0; index < Pending.Count;)
        {
            var (shot, at) = Pending[index];
            if (now < at)
            {
                index++;
                continue;
            }

            Pending.RemoveAt(index);
            // A shot released after this peer has stopped being master is discarded.
            if (SNet.IsMaster)
            {
                LaunchHost(shot);
            }
        }
        Expired.Clear();
        foreach (var settlement in Settled)
        {
            if (now >= settlement.Value) { Expired.Add(settlement.Key); }
        }
        foreach (var key in Expired) { Settled.Remove(key); }
        if (Flights.Count == 0)
        {
            return;
        }

        var dt = Time.deltaTime;
        var terrain = LayerManager.MASK_WORLD | LayerManager.MASK_ENEMY_DAMAGABLE;
        // Iterating backwards lets flights be removed inside the loop without skipping any.
        for (var index = Flights.Count - 1; index >= 0; index--)
        {
            var flight = Flights[index];
            try
            {
            // next is computed from the velocity before this step's gravity, so gravity only shows
            // up in the following step.
            var next = flight.Position + flight.Velocity * dt;
            flight.Velocity += Vector3.down * (Gravity * dt);
            // Move the whole step at once.
            var delta = next - flight.Position;
            // Clients give the host two seconds past Lifetime to send a burst, then remove the
            // flight without showing an explosion.
            if (!SNet.IsMaster && now >= flight.Ends + 2f)
            {
                Flights.RemoveAt(index);
                if (flight.Look != null && !flight.Look.WasCollected) { UnityEngine.Object.Destroy(flight.Look); }
                Plugin.Error("Grenade settlement timed out for " + flight.Shooter + "/" + flight.Sequence +
                    "; projectile removed without a predicted explosion.");
                continue;
            }
            // At the end of its life, a host flight detonates wherever it is, without needing a
            // hit.
            var detonate = SNet.IsMaster && now >= flight.Ends;
            var impact = next;
            // The host casts along this step's path, from the current position to next, against
            // world and damageable enemy layers.
            if (SNet.IsMaster && !detonate &&
                Physics.Raycast(flight.Position, delta.normalized, out var hit, delta.magnitude, terrain,
                    QueryTriggerInteraction.Ignore))
            {
                detonate = true;
                // Pulling the point 0.1 units along the surface normal keeps the burst out of the
                // surface.
                impact = hit.point + hit.normal * 0.1f;
            }

            flight.Position = impact;
            if (flight.Look != null && !flight.Look.WasCollected)
            {
                flight.Look.transform.position = impact;
                // Re-aiming is skipped below a speed of 0.1, where the velocity is too short to
                // give a dependable rotation.
                if (flight.Velocity.sqrMagnitude > 0.01f)
                {
                    flight.Look.transform.rotation =
                        Quaternion.LookRotation(flight.Velocity) * ArsenalArt.FrontToForward;
                }
            }

            if (!detonate)
            {
                continue;
            }

            Burst(flight, impact);
            // Burst has already destroyed the model, so only the list entry is left to remove.
            Flights.RemoveAt(index);
            } catch (Exception exception)
            {
                // A flight that throws is dropped so it can't fail again.
                Flights.RemoveAt(index);
                // The catch clause sees the same flight, so its model is destroyed here as well.
                if (flight.Look != null && !flight.Look.WasCollected) { UnityEngine.Object.Destroy(flight.Look); }
                Plugin.Error("A grenade failed: " + exception);
            }
        }
    }

    private static void Burst(Flight f, Vector3 at)
    {
        // The model was only ever a projectile.
        if (f.Look != null && !f.Look.WasCollected)
        {
            UnityEngine.Object.Destroy(f.Look);
        }

        Combat.Explode(at, f.Radius, f.Damage, 600f);
        // The record expires Lifetime + 2 seconds after the burst.
        Settled[(f.Shooter, f.Loan, f.Sequence)] = Time.time + Lifetime + 2f;
        ArsenalNetwork.Broadcast("GrenadeBurst", new GrenadeBurst
        {
            Shooter = f.Shooter,
            Loan = f.Loan,
            Sequence = f.Sequence,
            X = at.x,
            Y = at.y,
            Z = at.z,
        });
        ShowBurst(at);
    }

    internal static void OnBurst(ulong sender, GrenadeBurst burst)
    {
        // Only the master's bursts count, and only well-formed ones.
        if (SNet.IsMaster || SNet.Master == null || sender != SNet.Master.Lookup ||
            burst.Shooter == 0UL || burst.Loan == Guid.Empty || burst.Sequence == 0U ||
            !float.IsFinite(burst.X) || !float.IsFinite(burst.Y) || !float.IsFinite(burst.Z))
        {
            return;
        }

        // TryAdd fails for a key that is already settled, so a repeated burst message plays no
        // second explosion.
        if (!Settled.TryAdd((burst.Shooter, burst.Loan, burst.Sequence),
                Time.time + Lifetime + 2f))
        {
            return;
        }

        // Any flight for this key, whether predicted or confirmed, is removed before the effect
        // plays.
        RemoveFlight(burst.Shooter, burst.Loan, burst.Sequence);
        ShowBurst(new Vector3(burst.X, burst.Y, burst.Z));
    }

    private static void RemoveFlight(ulong shooter, Guid loan, uint sequence)
    {
        // Every matching flight is removed, not only the first one found.
        for (var index = Flights.Count - 1; index >= 0; index--)
        {
            var flight = Flights[index];
            if (flight.Shooter == shooter && flight.Loan == loan && flight.Sequence == sequence)
            {
                if (flight.Look != null && !flight.Look.WasCollected)
                {
                    UnityEngine.Object.Destroy(flight.Look);
                }

                Flights.RemoveAt(index);
            }
        }
    }

    private static void ShowBurst(Vector3 at)
    {
        // The ??= stores null again when the effect isn't found, so the lookup retries on each
        // burst until it succeeds.
        _explosion ??= Fx.Find("Game:FX_Tripmine");
        if (_explosion != null)
        {
            Fx.Play(_explosion, at, Vector3.up);
        }

        ArsenalAudio.PlayAt(ArsenalAudio.Cue.GrenadeBurst, at);
    }

    internal static void Clear()
    {
        foreach (var flight in Flights)
        {
            if (flight.Look != null && !flight.Look.WasCollected)
            {
                UnityEngine.Object.Destroy(flight.Look);
            }
        }

        Flights.Clear();
        Pending.Clear();
        Settled.Clear();
        Expired.Clear();
        // Resetting the flag keeps a cleared session from starting with bullet hits suppressed.
        _suppress = false;
    }

    /// <summary>
    /// Flight is a class rather than a struct, so changes Tick makes through the list element
    /// persist.
    /// </summary>
    private sealed class Flight
    {
        internal ulong Shooter;
        internal Guid Loan;
        internal uint Sequence;
        internal Vector3 Position;
        internal Vector3 Velocity;
        internal float Damage;
        internal float Radius;
        /// <summary>
        /// The time at which the host detonates the flight and after which clients start their
        /// two-second grace.
        /// </summary>
        internal float Ends;
        /// <summary>
        /// The spawned projectile model, or null when no bomblet model exists.
        /// </summary>
        internal GameObject? Look;
    }
}
