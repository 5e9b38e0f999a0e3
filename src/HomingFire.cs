/*
 * Homing shots for the local player's special weapon. A hook before each bullet-weapon shot locks
 * one target through ArsenalCombat.PickAimed and sets WithheldBullet.Homing. A hook after the shot
 * calls Resolve and then always clears both. OnShot takes networked HomingShot messages, and Show
 * plays the sound and starts a tracer. ArcTrails flies each tracer along a curve and is advanced
 * by Plugin.Tick.
 */
using System;
using Enemies;
using Gear;
using ForgeCore;
using ForgeVisual;
using Player;
using SNetwork;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

/// <summary>
/// Heat-seeking bullets. The shooter locks the in-sight enemy nearest their
/// aim at the instant of the shot; no lock means a normal round.
/// </summary>
static partial class HomingFire
{
    static readonly ForgeCore.Combat.Shot Shot = new();

    /// <summary>Travel speed of the tracer arcs, in metres per second.</summary>
    const float TracerSpeed = 70f;
    /// <summary>
    /// Bounds on tracer flight time in seconds, applied to distance over 70 m/s: 35 m takes 0.5 s,
    /// 5 m rises to 0.22 s and 100 m falls to 0.6 s.
    /// </summary>
    const float TracerMin = 0.22f;
    const float TracerMax = 0.6f;

    static EnemyAgent _locked;
    static uint _seed;
    static TrailStyle _style;

    internal static void Subscribe()
    {
        GameHooks.Fire.BulletWeapon.Before(weapon =>
        {
            // A failed lock is reset so the shot goes out as a normal round.
            try { Lock(weapon); } catch (Exception e) { WithheldBullet.Homing = false; _locked = null; Plugin.Logger.ErrorOnce("Tracking rifle lock failed: " + e); }
        });
        GameHooks.Fire.BulletWeapon.After((weapon, _) =>
        {
            try { Resolve(weapon); }
            catch (Exception e) { Plugin.Logger.ErrorOnce("Tracking rifle hit failed: " + e); }
            finally { WithheldBullet.Homing = false; _locked = null; }
        });
    }

    /// <summary>
    /// Pick the target for this shot and only this shot. Only the local player's
    /// special weapon is altered, and only while a homing weapon is active; no
    /// pick leaves _locked null and the shot goes normally.
    /// </summary>
    static void Lock(BulletWeapon weapon)
    {
        // Reset first so a lock left from an earlier shot never carries over.
        WithheldBullet.Homing = false;
        _locked = null;

        var heavy = HeavyWeapons.ActiveHoming;
        var owner = weapon.Owner;
        if (heavy == null || owner == null || owner != Players.Local) return;
        if (weapon.ItemDataBlock?.inventorySlot != InventorySlot.GearSpecial) return;

        var eye = owner.FPSCamera.transform;
        _locked = ArsenalCombat.PickAimed(owner, eye.position, eye.forward, heavy.Angle, heavy.Range);
        WithheldBullet.Homing = _locked != null;
    }

    internal static void OnShot(ulong sender, HomingShot shot)
    {
        var origin = new Vector3(shot.OX, shot.OY, shot.OZ);
        var target = new Vector3(shot.TX, shot.TY, shot.TZ);
        // The sum of the coordinates is non-finite if any of them is NaN or infinite, and tracers
        // longer than 150 m are dropped too.
        if (!float.IsFinite(origin.x + origin.y + origin.z + target.x + target.y + target.z) ||
            (target - origin).sqrMagnitude > 150f * 150f) return;

        if (Session.IsHost)
        {
            // The host relays a shot only when the named shooter sent it, and clients take shots
            // only from the host.
            if (sender != shot.Shooter || !ArsenalNetwork.Channel.IsPlayer(sender)) return;
            ArsenalNetwork.Broadcast("Homing", shot);
        }
        else if (!ArsenalNetwork.Channel.FromHost(sender)) return;

        // The local player's own shots are not drawn from network messages.
        if (shot.Shooter == SNet.LocalPlayer?.Lookup) return;
        Show(shot);
    }

    static void Show(in HomingShot shot)
    {
        ArsenalAudio.PlayShot(ArsenalAudio.Cue.HomingFire, new Vector3(shot.OX, shot.OY, shot.OZ), shot.Shooter == SNet.LocalPlayer?.Lookup);

        var sheets = ArsenalArt.Sheets;
        // Built on first use and then kept, so the glow sheet is the one available on that first
        // call.
        _style ??= new TrailStyle
        {
            RibbonPoints = 22, RibbonStep = 0.012f, RibbonWidth = 0.13f,
            RibbonHead = new Color(0.55f, 0.95f, 1f, 1f), RibbonTail = new Color(0.2f, 0.6f, 1f, 0f),
            RibbonBlend = FxBlend.Additive,
            Glow = sheets?.Glow, GlowSize = 0.55f, GlowColour = new Color(0.5f, 0.9f, 1f, 0.9f),
            HeadBack = 0f, Flicker = 0.2f
        };
        ArcTrails.Start(new Vector3(shot.OX, shot.OY, shot.OZ), new Vector3(shot.TX, shot.TY, shot.TZ),
            shot.Seed, _style, TracerSpeed, TracerMin, TracerMax);
    }

    internal static void Clear()
    {
        WithheldBullet.Homing = false;
        _locked = null;
        ArcTrails.Clear();
    }
}

/// <summary>Playback of fired homing tracers.</summary>
static class ArcTrails
{
    /// <summary>
    /// Start ignores new tracers while this many are in flight.
    /// </summary>
    const int MaxArcs = 24;

    static readonly System.Collections.Generic.List<Flight> Arcs = new();

    sealed class Flight
    {
        internal Trail Trail;
        internal Vector3 From, Control, To;
        internal float Start, Duration;
    }

    internal static void Start(Vector3 from, Vector3 to, uint seed, TrailStyle style, float speed, float minTime, float maxTime)
    {
        if (Arcs.Count >= MaxArcs || speed <= 0f ||
            !float.IsFinite(from.x + from.y + from.z + to.x + to.y + to.z)) return;
        var trail = Trails.Rent(from, style);
        if (trail == null) return;

        var delta = to - from;
        var distance = delta.magnitude;
        // This is a horizontal sideways direction, and near-vertical or zero-length shots fall
        // back to world right.
        var side = Vector3.Cross(delta.normalized, Vector3.up);
        if (side.sqrMagnitude < 0.01f) side = Vector3.right;
        side.Normalize();
        // The sideways bend is 35% of the distance, held between 1.5 and 9 m: 10 m gives 3.5, 2 m
        // gives 1.5 and 40 m gives 9. Seed parity picks the side, and the control point also lifts
        // by 0.35 of the bend.
        var bow = Mathf.Clamp(distance * 0.35f, 1.5f, 9f);
        var control = (from + to) * 0.5f + side * ((seed & 1) == 0 ? bow : -bow) + Vector3.up * (bow * 0.35f);
        Arcs.Add(new Flight
        {
            Trail = trail, From = from, Control = control, To = to,
            Start = Time.time, Duration = Mathf.Clamp(distance / speed, minTime, maxTime)
        });
    }

    internal static void Tick()
    {
        var now = Time.time;
        // Walks backwards so that RemoveAt does not skip entries.
        for (var i = Arcs.Count - 1; i >= 0; i--)
        {
            var flight = Arcs[i];
            var u = Mathf.Clamp01((now - flight.Start) / flight.Duration);
            var inv = 1f - u;
            if (flight.Trail.Alive)
                flight.Trail.Move(inv * inv * flight.From + 2f * inv * u * flight.Control + u * u * flight.To, u);
            // A tracer ends when it arrives or when its trail has already died.
            if (u >= 1f || !flight.Trail.Alive) { flight.Trail.End(); Arcs.RemoveAt(i); }
        }
    }

    internal static void Clear()
    {
        foreach (var flight in Arcs) flight.Trail.End();
        Arcs.Clear();
    }
}
