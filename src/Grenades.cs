/*
 * Simulates launcher rounds as ballistic projectiles. The fire hooks call BeforeFire and AfterFire
 * for the local player, and AfterFire builds a GrenadeShot from the launch point and aim
 * direction. The host authorizes the shot, delays or broadcasts it, and launches it. A client
 * shows a predicted round and sends the shot to the host. Tick moves every flight under gravity,
 * but only the host sweeps for hits and detonates; it then records the shot in Settled and
 * broadcasts a burst. Every round is keyed by shooter, loan and sequence, which lets clients swap
 * a prediction for the host's copy and drop duplicate messages.
 */
using System;
using System.Collections.Generic;
using Enemies;
using ForgeCore;
using ForgeOrdnance;
using ForgeVisual;
using Gear;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

internal static class Grenades
{
    /// <summary>
    /// Subtracted from the vertical velocity each frame in Tick.
    /// </summary>
    private const float Gravity = 9.81f;
    /// <summary>
    /// Seconds until the host detonates a round in flight, and the base for how long a settled key
    /// is kept (Lifetime + 2 = 8 seconds).
    /// </summary>
    private const float Lifetime = 6f;
    /// <summary>
    /// Fallback launch distance ahead of the eye, and also the length of the host's sweep at
    /// launch.
    /// </summary>
    private const float Spawn = 0.7f;
    /// <summary>
    /// A shown muzzle farther than this from the eye is ignored in favour of the fallback point.
    /// </summary>
    private const float MuzzleReach = 2f;
    /// <summary>
    /// Radius of the enemy sphere sweep and of the overlap check at launch.
    /// </summary>
    private const float RoundRadius = 0.15f;
    /// <summary>
    /// Seconds a client's own predicted round may wait for the host's copy before Tick removes it.
    /// </summary>
    private const float PredictionWindow = 1.5f;
    /// <summary>The upward speed the host adds to every round's launch velocity.</summary>
    internal const float Lift = 1.5f;

    /// <summary>
    /// One round in flight. Tick advances Position and Velocity. Ends is the host's timed
    /// detonation. PredictedUntil is nonzero only for a client's own prediction. TrueEdge of 0 or
    /// more marks a rocket and is passed to area damage; -1 marks a plain grenade.
    /// </summary>
    private sealed class Flight
    {
        public ForgeVisual.Trail Trail;
        public ulong Shooter;
        public Guid Loan;
        public uint Sequence;
        public Vector3 Position;
        public Vector3 Velocity;
        public float Damage;
        public float Radius;
        public float Ends;
        public float PredictedUntil;
        public GameObject Look;
        public float TrueEdge = -1f;
        public EnemyAgent? Struck;
    }

    /// <summary>
    /// Live rounds, iterated backwards by Tick so removal by index is safe.
    /// </summary>
    private static readonly List<Flight> Flights = new();
    /// <summary>
    /// Authorized shots the host launches once Time.time reaches the paired time.
    /// </summary>
    private static readonly List<(GrenadeShot Shot, float At)> Pending = new();
    /// <summary>
    /// Keys of detonated shots with their expiry time, used to ignore late shot and burst messages
    /// for the same round.
    /// </summary>
    private static readonly Dictionary<(ulong Shooter, Guid Loan, uint Sequence), float> Settled = new();
    /// <summary>
    /// Scratch list so Tick does not modify Settled while enumerating it.
    /// </summary>
    private static readonly List<(ulong Shooter, Guid Loan, uint Sequence)> Expired = new();
    /// <summary>
    /// Pre-incremented, so the first sequence is 1; OnBurst rejects sequence 0.
    /// </summary>
    private static uint _nextShot;

    /// <summary>
    /// Sets the flag only for the local player's special-slot weapon while a launcher is active, so
    /// the bullet-hit hook withholds that shot's bullet damage.
    /// </summary>
    internal static void BeforeFire(BulletWeapon weapon)
    {
        if (HeavyWeapons.ActiveLauncher == null) return;
        if (weapon.Owner == null || weapon.Owner != ForgeCore.Players.Local) return;
        if (weapon.ItemDataBlock is not { inventorySlot: Player.InventorySlot.GearSpecial }) return;
        WithheldBullet.Launcher = true;
    }

    internal static void AfterFire(BulletWeapon weapon)
    {
        // The flag is cleared before any early return, so it never carries over to a later shot.
        if (!WithheldBullet.Launcher) return;
        WithheldBullet.Launcher = false;
        var launcher = HeavyWeapons.ActiveLauncher;
        var shooter = weapon.Owner;
        if (launcher == null || shooter == null) return;

        var eye = shooter.FPSCamera.transform;
        var origin = LaunchPoint(weapon, eye);
        // Velocity holds only the unit aim direction here. Damage, Radius and TrueEdge are not
        // set.
        var shot = new GrenadeShot
        {
            Shooter = SNetwork.SNet.LocalPlayer.Lookup,
            Loan = HeavyWeapons.ActiveLauncherIdentity,
            Sequence = ++_nextShot,
            OX = origin.x, OY = origin.y, OZ = origin.z,
            VX = eye.forward.x, VY = eye.forward.y, VZ = eye.forward.z,
        };

        // The host sends its own shot through the same authorization path as a remote one.
        if (ForgeCore.Session.IsHost)
        {
            OnShot(SNetwork.SNet.LocalPlayer.Lookup, shot);
            return;
        }

        // The host scales shipped launch values; own-round prediction must use the same constants before acknowledgement.
        var grenade = launcher.Spec.Grenade;
        var speed = grenade.Speed;
        var predicted = shot;
        predicted.VX *= speed;
        // VY also gets the upward Lift. With speed 40 and forward.y 0.5, VY = 0.5
        // * 40 + 1.5 = 21.5.
        predicted.VY = predicted.VY * speed + Lift;
        predicted.VZ *= speed;
        // Marks the prediction as a rocket when the spec uses true damage, so the right mesh and
        // effects are chosen.
        predicted.TrueEdge = grenade.TrueDamage ? grenade.EdgeShare : -1f;
        // The prediction lives until the host's copy replaces it in OnShot, or until
        // PredictionWindow expires in Tick.
        Launch(predicted, Time.time + PredictionWindow);
        ArsenalNetwork.ToHost("Grenade", shot);
    }

    /// <summary>
    /// Uses the shown muzzle when the attachment exists and the point is finite and within
    /// MuzzleReach of the eye. Example: a muzzle 3 units away gives 9 &gt; 4, so the round starts
    /// at eye + forward * 0.7.
    /// </summary>
    private static Vector3 LaunchPoint(BulletWeapon weapon, Transform eye)
    {
        var muzzle = weapon.MuzzleAlign;
        if (muzzle != null && !muzzle.WasCollected)
        {
            var shown = ForgeCore.Combat.ShownMuzzle(weapon, eye.position);
            // The sum is non-finite if any component is NaN or infinite, so one test covers all
            // three.
            if (float.IsFinite(shown.x + shown.y + shown.z) && (shown - eye.position).sqrMagnitude <= MuzzleReach * MuzzleReach)
                return shown;
        }
        return eye.position + eye.forward * Spawn;
    }

    /// <summary>
    /// On the host, authorization may rewrite the shot through ref. A refusal is logged once, and a
    /// positive wait queues the shot. A client accepts only host messages: it drops its prediction
    /// for the key and skips launching if the burst already settled the shot.
    /// </summary>
    internal static void OnShot(ulong sender, GrenadeShot shot)
    {
        if (ForgeCore.Session.IsHost)
        {
            if (!HeavyWeapons.AuthorizeGrenade(sender, ref shot, out var wait, out var refusal))
            {
                Plugin.Logger.ErrorOnce("arsenal-launcher-refused",
                    "a launcher shot was refused: " + refusal + ".");
                return;
            }
            if (wait > 0f) Pending.Add((shot, Time.time + wait));
            else LaunchHost(shot);
            return;
        }

        if (!ArsenalNetwork.Channel.FromHost(sender)) return;
        RemoveFlight(shot.Shooter, shot.Loan, shot.Sequence);
        if (Settled.ContainsKey((shot.Shooter, shot.Loan, shot.Sequence))) return;
        Launch(shot);
    }

    private static void LaunchHost(GrenadeShot shot)
    {
        // Broadcasts first so clients receive the shot, then runs the local launch, where the host
        // does its hit tests.
        ArsenalNetwork.Broadcast("Grenade", shot);
        Launch(shot);
    }

    /// <summary>
    /// A predictedUntil of 0 marks an authoritative round.
    /// </summary>
    private static void Launch(GrenadeShot s, float predictedUntil = 0f)
    {
        var g = new Flight
        {
            Shooter = s.Shooter,
            Loan = s.Loan,
            Sequence = s.Sequence,
            Position = new Vector3(s.OX, s.OY, s.OZ),
            Velocity = new Vector3(s.VX, s.VY, s.VZ),
            Damage = s.Damage,
            Radius = s.Radius,
            TrueEdge = s.TrueEdge,
            Ends = Time.time + Lifetime,
            PredictedUntil = predictedUntil
        };
        // Rejects non-finite input before the round enters Flights.
        if (!float.IsFinite(g.Position.x + g.Position.y + g.Position.z + g.Velocity.x + g.Velocity.y + g.Velocity.z)) return;
        // This removes the upward Lift that every launch velocity carries, so effects point along
        // the aim.
        var forward = (g.Velocity - Vector3.up * Lift).normalized;
        Flights.Add(g);
        // Flash is skipped only when a client receives the host's copy of its own shot, because
        // the prediction already flashed. A failed look is caught, and the round stays in Flights.
        try { ShowLaunch(g, forward, s.Shooter != SNetwork.SNet.LocalPlayer.Lookup || ForgeCore.Session.IsHost || predictedUntil > 0f); }
        catch (Exception ex) { Plugin.Logger.ErrorOnce("arsenal-launcher-look-failed", "a launcher shot's look failed: " + ex); }
        if (!ForgeCore.Session.IsHost) return; // remote rounds are presentation only; the host settles them
        // The host detonates at once if the round starts inside an enemy or the first Spawn units
        // are blocked, without waiting for Tick.
        var immediate = ForgeCore.Enemies.Near(g.Position, RoundRadius);
        if (immediate.Length > 0) g.Struck = immediate[0];
        var blocked = immediate.Length > 0;
        var hitPoint = g.Position;
        if (!blocked && Sweep(g.Position, forward, Spawn, out var hit, out g.Struck))
        {
            blocked = true;
            // Moves 0.1 off the surface along its normal so the blast sits in front of it.
            hitPoint = hit.point + hit.normal * 0.1f;
        }
        if (!blocked) return;

        Flights.Remove(g);
        Burst(g, hitPoint);
    }

    private static void ShowLaunch(Flight flight, Vector3 forward, bool flash)
    {
        var mesh = flight.TrueEdge >= 0f ? ArsenalArt.Rocket : ArsenalArt.Grenade;
        if (mesh != null)
            flight.Look = mesh.Spawn(flight.Position, Quaternion.LookRotation(flight.Velocity) * ArsenalArt.FrontToForward, null);
        if (!flash) return;
        if (flight.TrueEdge >= 0f)
        {
            ArsenalFxSlots.Play(ArsenalFxSlots.RocketMuzzle, flight.Position, forward);
            // Places the backblast behind the launch point by the shooter's held weapon length.
            var backblast = flight.Position - forward * HeavyWeapons.HeldLength(flight.Shooter);
            ArsenalFxSlots.Play(ArsenalFxSlots.RocketBackblast, backblast, -forward);
            ArsenalAudio.PlayAt(ArsenalAudio.Cue.RecoillessFire, flight.Position);
            ArsenalAudio.PlayAt(ArsenalAudio.Cue.RecoillessBackblast, flight.Position);
        }
        else
        {
            ArsenalFxSlots.Play(ArsenalFxSlots.GrenadeMuzzle, flight.Position, forward);
            ArsenalAudio.PlayAt(ArsenalAudio.Cue.GrenadeFire, flight.Position);
        }
    }

    /// <summary>
    /// First releases due pending shots, then expires settled keys, then steps each flight.
    /// </summary>
    internal static void Tick(float now)
    {
        for (var i = 0; i < Pending.Count;)
        {
            var (shot, at) = Pending[i];
            if (now < at) { i++; continue; }
            Pending.RemoveAt(i);
            // If this peer is no longer host, the due shot is dropped.
            if (ForgeCore.Session.IsHost) LaunchHost(shot);
        }
        Expired.Clear();
        foreach (var (shotKey, until) in Settled) if (now >= until) Expired.Add(shotKey);
        foreach (var shotKey in Expired) Settled.Remove(shotKey);
        if (Flights.Count == 0) return;
        var dt = Time.deltaTime;
        for (var i = Flights.Count - 1; i >= 0; i--)
        {
            var g = Flights[i];
            try
            {
                // Position uses velocity from before this frame's gravity. Example: dt 0.02 and vy
                // 21.5 move the round 0.43 up, then vy becomes 21.3038.
                var travel = g.Position + g.Velocity * dt;
                g.Velocity += Vector3.down * (Gravity * dt);
                var drift = travel - g.Position;
                if (!ForgeCore.Session.IsHost && g.PredictedUntil > 0f && now >= g.PredictedUntil)
                {
                    Flights.RemoveAt(i);
                    Retire(g);
                    Plugin.Logger.ErrorOnce("arsenal-launcher-host-silent", "the host did not answer launcher shot "
                        + g.Sequence + " in time; the predicted round is removed.");
                    continue;
                }
                // A client round still flying 2 seconds past Ends without a burst is removed, and
                // no explosion is shown.
                if (!ForgeCore.Session.IsHost && now >= g.Ends + 2f)
                {
                    Flights.RemoveAt(i);
                    Retire(g);
                    Plugin.Logger.ErrorOnce($"Grenade settlement timed out for {g.Shooter}/{g.Sequence}; projectile removed without a predicted explosion.");
                    continue;
                }
                // Only the host detonates, either on time or on a sweep hit along this frame's
                // step; clients just move rounds.
                var detonate = ForgeCore.Session.IsHost && now >= g.Ends;
                var at = travel;
                if (ForgeCore.Session.IsHost && !detonate && Sweep(g.Position, drift.normalized, drift.magnitude,
                                                 out var hit, out g.Struck))
                {
                    detonate = true;
                    at = hit.point + hit.normal * 0.1f;
                }
                g.Position = at;
                if (detonate)
                {
                    Flights.RemoveAt(i);
                    Burst(g, at);
                }
                else
                {
                    try
                    {
                        // The trail is rented on the first moving frame, in rocket style when
                        // TrueEdge marks a rocket.
                        g.Trail ??= ShellTrails.Rent(at, g.TrueEdge >= 0f);
                        g.Trail?.Move(at, 0f);
                        if (g.Look != null && !g.Look.WasCollected)
                        {
                            g.Look.transform.position = at;
                            // Skips rotation at near-zero speed, where the look direction is
                            // degenerate.
                            if (g.Velocity.sqrMagnitude > 0.01f)
                                g.Look.transform.rotation = Quaternion.LookRotation(g.Velocity) * ArsenalArt.FrontToForward;
                        }
                    }
                    catch (Exception lookEx)
                    {
                        Plugin.Logger.ErrorOnce("arsenal-launcher-round-look-failed", "a launcher round's look failed: " + lookEx);
                    }
                }
            }
            catch (Exception ex)
            {
                // Presentation/physics must not disturb the combat detonation path. Detach first so a repeated
                // exception cannot evaluate the same failing state every frame.
                Flights.Remove(g);
                Retire(g);
                Plugin.Logger.ErrorOnce($"A grenade failed: {ex}");
            }
        }
    }

    /// <summary>
    /// Releases the trail and model only; callers remove the flight from Flights.
    /// </summary>
    private static void Retire(Flight f)
    {
        f.Trail?.End();
        f.Trail = null;
        if (f.Look != null && !f.Look.WasCollected) UnityEngine.Object.Destroy(f.Look);
    }

    internal static bool Blocked(Vector3 from, Vector3 direction, float distance)
        => Sweep(from, direction, distance, out _, out _);

    private static readonly ForgeCore.SweepQuery WorldSweep = new(4); // world geometry only (LayerManager.MASK_WORLD)
    private static readonly ForgeCore.SweepQuery EnemySweep = new(8);

    /// <summary>
    /// Casts a world ray (radius 0, triggers ignored) and an enemy sphere of RoundRadius (triggers
    /// included). The enemy result wins only if it hit and the world did not, or the enemy's first
    /// distance is shorter. struck is set only in that case. Returns true if either cast hit.
    /// </summary>
    private static bool Sweep(Vector3 from, Vector3 direction, float distance, out RaycastHit hit, out EnemyAgent? struck)
    {
        struck = null;
        var w = WorldSweep.Cast(from, 0f, direction, distance, LayerManager.MASK_WORLD, QueryTriggerInteraction.Ignore) > 0;
        var e = EnemySweep.Cast(from, RoundRadius, direction, distance, LayerManager.MASK_ENEMY_DAMAGABLE, QueryTriggerInteraction.Collide) > 0;
        var enemyFirst = e && (!w || EnemySweep[0].distance < WorldSweep[0].distance);
        hit = enemyFirst ? EnemySweep[0] : w ? WorldSweep[0] : default;
        if (enemyFirst) struck = hit.collider.GetComponentInParent<EnemyAgent>();
        return w || e;
    }

    /// <summary>
    /// Damage, settlement, broadcast and visuals each have their own try, so a failed blast still
    /// settles the key, notifies clients and cleans up.
    /// </summary>
    private static void Burst(Flight f, Vector3 at)
    {
        try
        {
            if (f.TrueEdge >= 0f)
                ForgeCore.Combat.AreaDamage(at, f.Radius, f.Damage, f.TrueEdge, 600f, ForgeCore.BlastLine.Area, null, f.Struck);
            else
                ForgeCore.Combat.Explode(at, f.Radius, f.Damage, 600f);
        }
        catch (Exception ex) { Plugin.Logger.ErrorOnce("arsenal-launcher-blast-failed", "a launcher round's blast failed: " + ex); }
        Settled[(f.Shooter, f.Loan, f.Sequence)] = Time.time + Lifetime + 2f;
        try
        {
            ArsenalNetwork.Broadcast("GrenadeBurst",
                new GrenadeBurst
                {
                    Shooter = f.Shooter,
                    Loan = f.Loan,
                    Sequence = f.Sequence,
                    X = at.x, Y = at.y, Z = at.z,
                    Rocket = (byte)(f.TrueEdge >= 0f ? 1 : 0)
                });
        }
        catch (Exception ex) { Plugin.Logger.ErrorOnce("arsenal-launcher-burst-message-failed", "a launcher round's burst message failed: " + ex); }
        try
        {
            // Moves the trail to the blast point before ending it.
            f.Trail?.Move(at, 0f);
            Retire(f);
            ShowBurst(at, f.TrueEdge >= 0f);
        }
        catch (Exception ex) { Plugin.Logger.ErrorOnce("arsenal-launcher-burst-look-failed", "a launcher round's burst look failed: " + ex); }
    }

    /// <summary>
    /// Accepts only host messages with nonzero ids, finite coordinates and Rocket 0 or 1. TryAdd
    /// fails for an already settled key, so a repeated burst neither shows twice nor removes a
    /// later round.
    /// </summary>
    internal static void OnBurst(ulong sender, GrenadeBurst burst)
    {
        if (!ArsenalNetwork.Channel.FromHost(sender) || burst.Shooter == 0 || burst.Loan == Guid.Empty || burst.Sequence == 0
            || burst.Rocket > 1 || !float.IsFinite(burst.X) || !float.IsFinite(burst.Y) || !float.IsFinite(burst.Z)) return;
        var settlement = (burst.Shooter, burst.Loan, burst.Sequence);
        if (!Settled.TryAdd(settlement, Time.time + Lifetime + 2f)) return;
        // A duplicated or stale burst for an already settled shot is ignored before it can remove a later one.
        RemoveFlight(burst.Shooter, burst.Loan, burst.Sequence);
        ShowBurst(new Vector3(burst.X, burst.Y, burst.Z), burst.Rocket == 1);
    }

    /// <summary>
    /// Removes every flight with this key, retiring its visuals.
    /// </summary>
    private static void RemoveFlight(ulong shooter, Guid loan, uint sequence)
    {
        for (var i = Flights.Count - 1; i >= 0; i--)
        {
            var f = Flights[i];
            if (f.Shooter != shooter || f.Loan != loan || f.Sequence != sequence) continue;
            Retire(f);
            Flights.RemoveAt(i);
        }
    }

    /// <summary>
    /// Visuals and sound only; no damage is applied here.
    /// </summary>
    internal static void ShowBurst(Vector3 at, bool rocket = false) // a blast is the same on every client
    {
        var sound = rocket ? ArsenalAudio.Cue.RecoillessBurst : ArsenalAudio.Cue.GrenadeBurst;
        if (rocket) ArsenalFxSlots.Play(ArsenalFxSlots.RocketBlast, at, Vector3.up);
        else       ForgeVisual.HeavyBlast.Play(at);
        ArsenalAudio.PlayAt(sound, at);
    }

    /// <summary>
    /// Resets all round state and the bullet-withhold flag; _nextShot keeps counting.
    /// </summary>
    internal static void Clear()
    {
        foreach (var f in Flights) Retire(f);
        Flights.Clear();
        Pending.Clear();
        Settled.Clear();
        Expired.Clear();
        WithheldBullet.Launcher = false;
    }
}
