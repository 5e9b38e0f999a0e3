using System;
using System.Collections.Generic;
using ForgeCore;
using ForgeOrdnance;
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

/// <summary>The dispenser's presentation and its host-side field.</summary>
internal static class Dispenser
{
    /// <summary>How far the mounting plates rock to open.</summary>
    private const float OpenDegrees = 70f;

    /// <summary>
    /// 0.05 s gives twenty passes a second; each pass takes one half, so each munition is checked
    /// every 0.1 s.
    /// </summary>
    private const float CheckSeconds = 0.05f;
    private const float LeadDegrees = 25f;
    private const float Apex = 1.4f;
    /// <summary>
    /// Up to eight candidates per munition, stopping early once one lies at least 2 m from every
    /// earlier landing.
    /// </summary>
    private const int LayAttempts = 8;
    private const float LaySpacing = 2f;

    /// <summary>The host's view of a container's ground: each munition's landing spot and whether it is
    /// still there to trigger on. Cleared cells are synchronised so every client removes the same
    /// munition at the same moment.</summary>
    internal sealed class HostField
    {
        internal float[] Positions = Array.Empty<float>();
        /// <summary>
        /// One past the highest placed index, not the number placed; slots that found no floor stay
        /// zero with their bit clear.
        /// </summary>
        internal int Count;

        /// <summary>Which munitions are still lying, as a bitmask the burst payload carries to clients.</summary>
        internal ulong Lying;

        internal ulong Burst;
        internal float NextCheck;
        /// <summary>
        /// Flipped every pass, so odd and even indices are checked in turn.
        /// </summary>
        internal int Phase;
    }

    internal static void HostWork(Deployable u, float now)
    {
        if (!u.Laid)
        {
            // Set before laying, so a lay that finds no floor or fails to send is not retried
            // every frame.
            u.Laid = true;
            Lay(u);
        }
        if (u.Field != null)
        {
            Check(u, u.Field, now);
        }
    }

    internal static void HostEnd(Deployable u)
    {
        if (u.Field == null)
        {
            return;
        }
        // An all-clear record tells every client to take each munition away; the stored state is
        // cleared only after that send went through.
        u.Field.Lying = 0;
        u.Field.Burst = 0;
        if (Send(u, u.Field))
        {
            OrdnanceApi.ClearState(DeployableSpec.TypeName, u.Summoner, u.ThrowId);
        }
        u.Field = null;
    }

    private static bool Send(Deployable u, HostField field)
    {
        // Tag 20 is the one OnData accepts, and the name must match the one ClearState uses.
        return OrdnanceApi.SendState(DeployableSpec.TypeName, u.Summoner, u.ThrowId, 20,
            MineWire.Encode(field.Positions, field.Count, field.Lying, field.Burst,
                u.Position.x, u.Position.y, u.Position.z, u.DefinitionHash));
    }

    /// <summary>Fills the field: each munition flies on its own line from the same spot and lands on the
    /// floor along it, so the container's heading sets the pattern it dropped in.</summary>
    private static void Lay(Deployable u)
    {
        var spec = u.Spec;
        // Worked: 6 per round over 3 rounds gives 18 munitions and 54 floats.
        int total = spec.Count * spec.Rounds;
        var field = new HostField { Positions = new float[total * 3] };
        // The body's own yaw – the casing has no roll, so its vertical axis is the whole of its heading.
        float heading = u.Rotation.eulerAngles.y;
        // Sightline checks start 1.2 m, scaled, above the base.
        var from = u.Position + Vector3.up * (1.2f * spec.Scale);
        float minRange2 = spec.MinRange * spec.MinRange;
        float maxRange2 = spec.MaxRange * spec.MaxRange;
        var floor = default(RaycastHit);
        for (int i = 0; i < total; i++)
        {
            float baseline = heading + DispenserPlan.SlotDegrees(spec, i) + DispenserPlan.LaunchSpin(spec, i)
                             + LeadDegrees;
            // The first candidate lies straight along the munition's line, the rest spread round it. The
            // candidate furthest from the earlier landings wins.
            var best = -1f; var landed = Vector3.zero; bool found = false;
            for (int attempt = 0; attempt < LayAttempts && best < LaySpacing; attempt++)
            {
                float bearing = baseline + (attempt == 0 ? 0f : (float)(u.Rng.NextDouble() * 40.0 - 20.0));
                // Square root of a uniform mix of squared ranges spreads landings evenly over the
                // ring's area. With ranges 2 and 6 and a draw of 0.5, the range is √20 ≈ 4.47, not
                // 4.
                float range = Mathf.Sqrt(minRange2 + (maxRange2 - minRange2) * (float)u.Rng.NextDouble());
                var here = u.Position + Quaternion.Euler(0f, bearing, 0f) * Vector3.forward * range;
                if (!Level.FloorBelow(here + Vector3.up * 1.5f, 4f, out floor))
                {
                    continue;
                }
                // A normal y below 0.6 is steeper than about 53 degrees.
                if (floor.normal.y < 0.6f)
                {
                    continue; // a wall or a steep slope
                }
                // A candidate the launch point cannot see is dropped, so no munition flies through
                // world geometry.
                if (Physics.Linecast(from, floor.point + Vector3.up * 0.4f, LayerManager.MASK_WORLD, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                var point = floor.point + Vector3.up * 0.03f;
                // Scored on the straight distance between landings.
                float clear = float.MaxValue;
                // Only earlier munitions that actually landed count.
                for (int j = 0; j < i; j++)
                {
                    if ((field.Lying & (1UL << j)) != 0)
                    {
                        clear = Mathf.Min(clear, (new Vector3(field.Positions[j * 3], field.Positions[j * 3 + 1],
                            field.Positions[j * 3 + 2]) - point).sqrMagnitude);
                    }
                }
                // With no earlier landing, clear stays huge, so the first valid candidate is taken
                // at once.
                clear = Mathf.Sqrt(clear);
                if (clear > best)
                {
                    best = clear; landed = point; found = true;
                }
            }
            // A munition with no floor is left out; its bit stays clear and the rest still lay.
            if (!found)
            {
                continue;
            }
            field.Positions[i * 3] = landed.x;
            field.Positions[i * 3 + 1] = landed.y;
            field.Positions[i * 3 + 2] = landed.z;
            field.Lying |= 1UL << i;
            field.Count = i + 1;
        }
        if (field.Count == 0)
        {
            Plugin.Logger.ErrorOnce($"The dispenser found no floor to land a munition on within {spec.MaxRange} m.");
            return;
        }
        // The field is kept only when the send went through, so the host never triggers munitions
        // the clients were not told of.
        if (!Send(u, field))
        {
            return;
        }
        u.Field = field;
    }

    /// <summary>Detonates lying bomblets a guard has walked onto, and spends them doing so – a munition is
    /// not left armed on the ground once it has gone off. Each pass checks every other munition, the
    /// halves in turn, twenty passes a second.</summary>
    private static void Check(Deployable u, HostField field, float now)
    {
        if (now < field.NextCheck)
        {
            return;
        }
        field.NextCheck = now + CheckSeconds;
        field.Phase ^= 1;
        var spec = u.Spec;
        // Measured from ReadyAt, as the clients' schedule is, so a munition arms here when its
        // arming effect plays.
        float elapsed = now - u.ReadyAt;
        bool any = false;
        for (int i = 0; i < field.Count; i++)
        {
            if ((i & 1) != field.Phase || (field.Lying & (1UL << i)) == 0)
            {
                continue;
            }
            if (elapsed < DispenserPlan.LandAt(spec, i) + spec.ArmSeconds)
            {
                continue; // not armed yet
            }
            var at = new Vector3(field.Positions[i * 3], field.Positions[i * 3 + 1], field.Positions[i * 3 + 2]);
            // Straight-line range from the spot the munition lies on.
            bool hit = false;
            // The first live enemy within TriggerRadius sets it off.
            foreach (var enemy in ForgeCore.Enemies.Near(at, spec.TriggerRadius))
            {
                if (enemy != null && enemy.Alive)
                {
                    hit = true;
                    break;
                }
            }
            if (!hit)
            {
                continue;
            }
            // Taken before any damage is dealt, so a guard caught in the blast does not set it off a
            // second time.
            field.Lying &= ~(1UL << i);
            field.Burst |= 1UL << i;
            any = true;
            if (spec.Damage > 0)
            {
                Combat.Explode(at + Vector3.up * 0.15f, spec.BlastRadius, spec.Damage, spec.Force);
            }
            // A gas munition scatters its glue where it lay.
            if (spec.Spray > 0)
            {
                // Seed plus index gives each munition its own spray pattern.
                ArsenalCombat.SprayGlue(DeployableActions.Owner(u), at + Vector3.up * 0.3f, spec.Spray,
                    spec.SpraySpeed * 0.7f, spec.SpraySpeed * 1.3f, u.Seed + i);
            }
        }
        // At most one record per pass, however many went off.
        if (any)
        {
            Send(u, field);
        }
    }

    /// <summary>Every client's reconstruction of every container's ground: the spot each munition landed
    /// on, shown or taken away as the schedule says it should have.</summary>
    private static readonly Dictionary<(ulong, uint), DispenserView> Views = new();

    internal static void OnData(OrdnancePayloadData data)
    {
        if (data.Tag != 20)
        {
            return;
        }
        if (!MineWire.TryDecode(data.Data, out var positions, out int count, out ulong lying, out ulong burst, out var hash))
        {
            Plugin.Logger.Error($"A munition record of throw {data.ThrowId} was malformed and ignored.");
            return;
        }
        var key = (data.SummonerLookup, data.ThrowId);
        if (!Views.TryGetValue(key, out var view))
        {
            // A record with nothing lying for an unseen container has nothing to show.
            if (lying == 0)
            {
                return;
            }
            view = new DispenserView { Late = DefinitionOf(hash) };
            Views[key] = view;
        }
        view.Size(count);
        // Null when no dispenser definition matches the hash; ShowBurst handles that.
        var spec = view.Spec ?? view.Late;
        float now = Time.time;
        for (int i = 0; i < count; i++)
        {
            ulong bit = 1UL << i;
            var at = new Vector3(positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2]);
            if ((lying & bit) != 0)
            {
                // Only the first record that shows a munition lying sets its spot; later records
                // do not move it.
                if (!view.Known[i])
                {
                    view.At[i] = at;
                    view.Known[i] = true;
                    if (view.Spec == null)
                    {
                        PlaceStatic(view, i); // already on the ground, its container not seen yet
                    }
                }
                continue;
            }
            // Gone makes each removal happen once, even when a record repeats; slots that never
            // lay are marked gone here without a blast.
            if (view.Gone[i])
            {
                continue;
            }
            view.Gone[i] = true;
            // A replayed record takes the munition away without showing its blast.
            if ((burst & bit) != 0 && !data.Replayed)
            {
                ShowBurst(spec, at, now);
            }
            if (view.Look[i] != null && !view.Look[i].WasCollected)
            {
                UnityEngine.Object.Destroy(view.Look[i]);
            }
            view.Look[i] = null;
        }
        // A container already opened to a bigger count treats the rest as gone.
        if (view.Spec != null)
        {
            for (int i = count; i < view.Count; i++)
            {
                view.Gone[i] = true;
                if (view.Look[i] != null && !view.Look[i].WasCollected)
                {
                    UnityEngine.Object.Destroy(view.Look[i]);
                }
                view.Look[i] = null;
            }
        }
        // A view with no unit and nothing left lying is dropped.
        if (lying == 0 && view.Spec == null)
        {
            Views.Remove(key);
        }
    }

    private static DeployableSpec DefinitionOf(uint hash)
    {
        foreach (var definition in OrdnanceApi.Definitions)
        {
            if (definition.Parameters is DeployableSpec spec && spec.Kind == DeployableKind.Dispenser
                && Fnv.Hash32(definition.Id) == hash)
            {
                return spec;
            }
        }
        return null;
    }

    private static void PlaceStatic(DispenserView view, int i)
    {
        var spec = view.Late;
        var model = spec?.Munition is { Length: > 0 } ? Models.Get(spec.Munition) : null;
        model ??= ArsenalArt.Bomblet;
        view.Look[i] = model?.Spawn(view.At[i], ArsenalArt.FrontToForward);
    }

    /// <summary>The burst, at the place the munition actually was, and the sound that matches what it
    /// does.</summary>
    private static void ShowBurst(DeployableSpec spec, Vector3 at, float now)
    {
        if (spec != null && spec.Damage <= 0f)
        {
            // A gas munition bursts as itself, not as a mine: a soft click and the glue gun's shot, over a
            // cloud the size of its blast radius.
            ArsenalAudio.PlayAt(ArsenalAudio.Cue.GlueTrigger, at, 0f);
            ArsenalAudio.PlayGameEvent(ArsenalAudio.GlueGunShotEvent, at);
            ArsenalFxSlots.Play(ArsenalFxSlots.FoamSpray, at, Vector3.up,
                (spec.BlastRadius > 0 ? spec.BlastRadius : 3f) * 2f);
            return;
        }
        ArsenalAudio.PlayAt(ArsenalAudio.Cue.MineTrigger, at, 0f);
        // With no spec, the mine blast is drawn at the 7 m default.
        ArsenalFxSlots.Play(ArsenalFxSlots.MineBlast, at, Vector3.up, (spec?.BlastRadius ?? 7f) * 2f);
        ArsenalAudio.PlayAt(ArsenalAudio.Cue.MineExplode, at, 0f);
    }

    /// <summary>Poses the container and its munitions from where the unit is in its schedule, so it is
    /// the same on every client without any networked marker.</summary>
    internal static void Frame(Deployable u, GameObject head, float now)
    {
        var spec = u.Spec;
        var key = (u.Summoner, u.ThrowId);
        if (!Views.TryGetValue(key, out var view))
        {
            Views[key] = view = new DispenserView();
        }
        if (view.Spec == null)
        {
            // Built from a field record before the unit arrived – the real container's count and model
            // take over here.
            for (int i = 0; i < view.Count; i++)
            {
                if (view.Look[i] != null && !view.Look[i].WasCollected)
                {
                    UnityEngine.Object.Destroy(view.Look[i]);
                }
            }
            view.Spec = spec;
            view.Size(spec.Count * spec.Rounds);
        }
        if (view.Art == null)
        {
            Bind(view, head, spec);
        }
        float t = now - u.ReadyAt;
        var pose = DispenserPlan.Pose(spec, t);
        if (!view.RiseShown && pose.Open > 0f)
        {
            view.RiseShown = true;
            ArsenalFxSlots.Play(spec.Damage > 0f ? ArsenalFxSlots.MineRise : ArsenalFxSlots.FoamRise, u.Position, Vector3.up);
        }
        // Acts only on a change, so the opening and closing sounds play once per change.
        if ((pose.Open > 0f) != view.PlatesOpen)
        {
            view.PlatesOpen = !view.PlatesOpen;
            // Held while the plates are open; the opening and closing sounds are played on their own.
            if (view.PlatesOpen)
            {
                ArsenalAudio.Loop(ArsenalAudio.Cue.TossSpin, head, () => view.PlatesOpen);
            }
            ForgeOrdnance.OrdnanceArrivalSounds.Play(
                view.PlatesOpen ? ForgeOrdnance.OrdnanceArrivalSound.ExitOpening
                                : ForgeOrdnance.OrdnanceArrivalSound.ExitClosing,
                head.transform);
        }
        var articulation = view.Art;
        for (int i = 0; i < view.Plates.Count; i++)
        {
            articulation.Turn(view.Plates[i], Vector3.right, pose.Open * OpenDegrees);
        }
        articulation.Turn(view.Column, Vector3.up, pose.SpinDegrees);
        for (int i = 0; i < spec.Count * spec.Rounds; i++)
        {
            Munition(view, spec, i, t);
        }
    }

    /// <summary>Keeps the munitions of a bound view moving once the casing is gone.</summary>
    internal static void Settle(Deployable u, float now)
    {
        // A view that was never bound has no mounts to draw from.
        if (!Views.TryGetValue((u.Summoner, u.ThrowId), out var view) || view.Art == null)
        {
            return;
        }
        var spec = u.Spec;
        float t = now - u.ReadyAt;
        for (int i = 0; i < spec.Count * spec.Rounds; i++)
        {
            Munition(view, spec, i, t);
        }
    }

    private static void Bind(DispenserView view, GameObject head, DeployableSpec spec)
    {
        var art = new Articulation(head);
        view.Art = art;
        view.Model = spec.Munition.Length > 0 ? Models.Get(spec.Munition) : null;
        view.Model ??= ArsenalArt.Bomblet;
        view.Plates.AddRange(art.Named("plate"));
        // Needs at least one column part; MissingPart reports a model without one.
        view.Column = art.Named("column")[0];
        var mounts = art.Named("mount");
        // Sorted by number, so mount2 comes before mount10; a name with no number sorts as 0.
        mounts.Sort((a, b) => Number(a.name).CompareTo(Number(b.name)));
        view.Mounts = mounts.ToArray();
    }

    private static int Number(string name)
    {
        return int.TryParse(name["mount".Length..], out int n) ? n : 0;
    }

    /// <summary>The first of the container's parts missing from a cast, or null when it has them all.</summary>
    internal static string MissingPart(GameObject model)
    {
        var cast = new Articulation(model);
        foreach (var need in new[] { "column", "plate", "mount" })
        {
            if (cast.Named(need).Count == 0)
            {
                return need;
            }
        }
        return null;
    }

    /// <summary>One munition's life on this client: on its mount once its round is loaded, then flying to
    /// and settling on the floor spot the host already knows, then away when the host says it went off.
    /// Placed by index, so a container built first from a field record and fleshed out later by its own
    /// unit does not end up with the same munition drawn twice.</summary>
    private static void Munition(DispenserView view, DeployableSpec spec, int i, float t)
    {
        if (view.Gone[i] || view.Model == null)
        {
            return;
        }
        var look = view.Look[i];
        float launchAt = DispenserPlan.LaunchAt(spec, i);
        if (look == null || look.WasCollected)
        {
            // Round is i / Count: with 6 per round, munition 8 waits for round 1. A munition
            // already in flight is never respawned on a mount.
            if (view.Flying[i] || t < DispenserPlan.LoadedAt(spec, i / spec.Count))
            {
                return; // not shown until its round is loaded
            }
            // Mounts are reused round after round: with 6 mounts, munition 8 takes mount 2.
            var mount = view.Mounts[i % view.Mounts.Length];
            if (mount == null || mount.WasCollected)
            {
                return;
            }
            look = view.Model.Spawn(mount.position, mount.rotation * OnMount, mount);
            view.Look[i] = look;
            if (look == null)
            {
                // A failed spawn is marked gone, so it is not retried every frame.
                view.Gone[i] = true;
                return;
            }
            // Parented to the mount, so its scale is taken against the mount's own.
            look.transform.localScale = Vector3.one * (spec.SeatScale / mount.lossyScale.x);
        }
        if (view.Landed[i])
        {
            if (!view.Armed[i] && t >= DispenserPlan.LandAt(spec, i) + spec.ArmSeconds)
            {
                view.Armed[i] = true;
                ArsenalFxSlots.Play(ArsenalFxSlots.MineArm, view.At[i], Vector3.up);
            }
            return;
        }
        // Waits for its launch time and for the host's landing spot.
        if (t < launchAt || !view.Known[i])
        {
            return;
        }
        var tr = look.transform;
        if (!view.Flying[i])
        {
            view.Flying[i] = true;
            ArsenalAudio.PlayAt(ArsenalAudio.Cue.TossOne, tr.position, 0f);
            ArsenalFxSlots.Play(ArsenalFxSlots.MineScatter, tr.position, Vector3.up);
            view.From[i] = tr.position;
            // Keeps its world pose, so the column's spin no longer carries it.
            tr.SetParent(null, true);
        }
        float e = (t - launchAt) / spec.FlightSeconds;
        if (e >= 1f)
        {
            view.Landed[i] = true;
            tr.SetPositionAndRotation(view.At[i], ArsenalArt.FrontToForward);
            tr.localScale = Vector3.one;
            ArsenalAudio.PlayAt(spec.Damage > 0f ? ArsenalAudio.Cue.MineLand : ArsenalAudio.Cue.GlueLand, view.At[i], 0f);
            return;
        }
        tr.SetPositionAndRotation(Thrown.Arc(view.From[i], view.At[i], Apex, e),
            Quaternion.Euler(e * 540f, i * 47f, 0f) * ArsenalArt.FrontToForward);
        tr.localScale = Vector3.one * Mathf.Lerp(spec.SeatScale, 1f, e);
    }

    internal static void Release(Deployable u)
    {
        if (!Views.Remove((u.Summoner, u.ThrowId), out var view))
        {
            return;
        }
        view.Destroy();
    }

    /// <summary>Scene change – every view is dropped.</summary>
    internal static void Clear()
    {
        foreach (var view in Views.Values)
        {
            view.Destroy();
        }
        Views.Clear();
    }

    private static readonly Quaternion OnMount = Quaternion.Euler(-90f, 0f, 0f);
}
