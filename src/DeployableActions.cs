using System;
using System.Collections.Generic;
using Enemies;
using ForgeAudio;
using ForgeCore;
using ForgeOrdnance;
using ForgeVisual;
using Player;
using SNetwork;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

/// <summary>
/// What a landed deployable does once the device stands: dispensers, scanners, and
/// the game's fog repeller that a floodlight stands and feeds its remaining life.
/// </summary>
internal static class DeployableActions
{
    /// <summary>The game's fog repeller item id.</summary>
    private const uint FogRepellerItem = 117u;

    /// <summary>Host-side time awareness: arm once on the first frame, then work.</summary>
    internal static void HostWork(Deployable u, float now)
    {
        // The first call per deployable seeds Rng from Seed, so one seed always gives the same
        // sequence. NextAt = now lets a scanner scan on that same frame.
        if (!u.Started)
        {
            u.Started = true;
            u.Rng = new Random(u.Seed);
            u.NextAt = now;
            // A floodlight stands its fog repeller once, when it starts working.
            if (u.Spec.Kind == DeployableKind.Floodlight) StandFog(u);
        }
        // Floodlights have no per-frame host work here beyond standing the fog repeller at start.
        switch (u.Spec.Kind)
        {
            case DeployableKind.Dispenser: Dispenser.HostWork(u, now); break;
            case DeployableKind.Scanner: Scan(u, now); break;
        }
    }

    /// <summary>The host's clean-up when the campaign's life ends.</summary>
    internal static void HostEnd(Deployable u)
    {
        // The dispenser's end runs first, then the fog repeller is despawned.
        Dispenser.HostEnd(u);
        DespawnFog(u);
    }

    /// <summary>Host only: despawns the fog repeller the floodlight stood or claimed.</summary>
    internal static void DespawnFog(Deployable u)
    {
        // Off the host, the fields are left untouched.
        if (!Session.IsHost) return;
        IReplicator? replicator = null;
        var spawned = u.FogReplicator;
        // Both fields are cleared before despawning, so a second call finds nothing and despawns
        // nothing.
        u.FogReplicator = null;
        // A repeller this floodlight spawned takes precedence. Only without one is the claimed
        // repeller reached through its replication wrapper.
        if (spawned is not null)
        {
            if (!spawned.WasCollected) replicator = spawned.Cast<IReplicator>();
        }
        else
        {
            var fog = u.FogItem;
            if (fog is not null && !fog.WasCollected)
            {
                var wrapper = fog.ReplicationWrapper;
                if (wrapper is not null && !wrapper.WasCollected) replicator = wrapper.Replicator;
            }
        }
        u.FogItem = null;
        // Despawn only when a live replicator was found.
        if (replicator is not null) Items.Despawn(replicator);
    }

    /// <summary>
    /// The source operator when still present; the local operator otherwise.
    /// </summary>
    internal static PlayerAgent Owner(Deployable u) => u.Source != null && !u.Source.WasCollected ? u.Source : Players.Local
        ?? throw new InvalidOperationException("No player agent owns the munition.");

    /// <summary>
    /// The scanner: once per <see cref="DeployableSpec.Scan"/>, tags every untagged enemy
    /// in range whose alert state is engaged or recovering.
    /// </summary>
    private static void Scan(Deployable u, float now)
    {
        // The next scan is timed from now, not from NextAt, so a late frame pushes later scans
        // back instead of catching up. With Scan = 2 and frames at 0 and 2.5, the next scan is at
        // 4.5.
        if (now < u.NextAt) return;
        u.NextAt = now + u.Spec.Scan;
        ReadOnlySpan<EnemyAgent> near = ForgeCore.Enemies.Near(u.Position, u.Spec.Range);
        for (int i = 0; i < near.Length; i++)
        {
            var e = near[i];
            // This skips null entries, already tagged enemies, and any alert state other than
            // engaged or recovering.
            if (e == null || e.IsTagged || ForgeCore.Enemies.Alert(e) is not (EnemyAlert.Engaged or EnemyAlert.Recovering)) continue;
            ToolSyncManager.WantToTagEnemy(e);
        }
    }

    /// <summary>
    /// Stands the game's fog repeller on the floodlight's node, just above it. A refused
    /// spawn logs once: the light still works, it just does not clear fog.
    /// </summary>
    private static void StandFog(Deployable u)
    {
        // The spawn needs the landing node, so its absence throws instead of spawning unplaced.
        if (u.Node is null) throw new InvalidOperationException("The landing course node is gone.");
        ItemSpawnRefusal refusal = default;
        // The repeller is spawned half a metre above the floodlight's position.
        var fog = Items.Spawn(FogRepellerItem, InventorySlot.Consumable,
            new pItemData_Custom { ammo = 1f }, ItemMode.Dropped, u.Position + Vector3.up * 0.5f, Quaternion.identity, u.Node, ref refusal);
        if (fog is null) Plugin.Logger.ErrorOnce("The floodlight could not stand the game's fog repeller (" + refusal + "); it lights but does not clear fog.");
        // Stored even when null; DespawnFog then falls back to a claimed FogItem.
        u.FogReplicator = fog;
    }

    /// <summary>
    /// Catches spawned fog repellers and hands each to a waiting floodlight, or keeps it
    /// until one claims it.
    /// </summary>
    internal static void OnItemSpawned(pItemSpawnData data, ItemReplicator replicator)
    {
        // Other items, or a missing replicator or item, are ignored.
        var fog = replicator?.Item?.TryCast<FogRepellerInstance>();
        if (fog == null) return;
        if (!Claim(fog)) Unclaimed.Add(fog);
    }

    /// <summary>Matches a spawned fog repeller to a floodlight within two metres that has none.</summary>
    private static bool Claim(FogRepellerInstance fog)
    {
        // Squared distance under 4 means within 2 m, since 2² = 4. The first floodlight in
        // Deployables.All without a repeller takes it.
        var at = fog.transform.position;
        foreach (var u in Deployables.All)
            if (u.Spec.Kind == DeployableKind.Floodlight && u.FogItem == null && (u.Position - at).sqrMagnitude < 4f)
            { u.FogItem = fog; return true; }
        return false;
    }

    /// <summary>Feeds the fog repeller the floodlight's radius and remaining life, once.</summary>
    internal static void ApplyFog(Deployable u, float now)
    {
        // The search runs only while this light has none. Dead repellers are pruned first so that
        // reading their position is not attempted.
        if (u.FogItem == null && Unclaimed.Count > 0)
        {
            Unclaimed.RemoveAll(f => f == null || f.WasCollected);
            for (int i = 0; i < Unclaimed.Count; i++)
                if ((u.Position - Unclaimed[i].transform.position).sqrMagnitude < 4f) { u.FogItem = Unclaimed[i]; Unclaimed.RemoveAt(i); break; }
        }
        var fog = u.FogItem;
        // FogApplied makes this a one-time write; later calls return here.
        if (fog == null || u.FogApplied) return;
        if (fog.WasCollected) { u.FogItem = null; return; }
        var sphere = fog.m_repellerSphere;
        // FogApplied stays false on this path, so the sphere is tried again next call.
        if (sphere == null) return;   // the repeller's sphere is not there yet; next frame
        // Life is what remains of the floodlight, at least 5 s. A light ending in 3 s gives 5 s;
        // one ending in 40 s gives 40 s.
        sphere.Range = u.Spec.FogRadius;
        // At least five seconds of life.
        sphere.LifeDuration = Mathf.Max(5f, u.EndsAt - now);
        u.FogApplied = true;
    }

    /// <summary>The clean-level guard: dead records break Unity equality, so the list goes too.</summary>
    internal static void Clear()
    {
        // Both lists are emptied together when the level is cleared.
        Unclaimed.Clear();
        Dispenser.Clear();
    }

    /// <summary>Fog repellers that arrived with no floodlight waiting, claimed later by position.</summary>
    private static readonly List<FogRepellerInstance> Unclaimed = new();
}

/// <summary>
/// The deployable ordnance payload: parses and checks its spec, hands the arrival to
/// the deployables, and describes its shell.
/// </summary>
internal sealed class DeployablePayload : IOrdnancePayload, IOrdnancePayloadParser
{
    public object Parse(System.Text.Json.JsonElement payload)
    {
        var spec = DeployableSpec.Parse(payload);
        // The head model must already be registered when the payload is parsed. Otherwise the
        // error names the Head parameter.
        var head = Models.Get(spec.Head) ?? throw new PayloadParameterException(nameof(DeployableSpec.Head), "no ForgeVisual model " + spec.Head + " is registered (its pack must be registered in its plugin's Load).");
        // A dispenser model missing one of its required parts is refused here in the parser.
        if (spec.Kind == DeployableKind.Dispenser && Dispenser.MissingPart(head.Prefab) is { } missing)
            throw new PayloadParameterException(nameof(DeployableSpec.Head), "the model " + spec.Head + " has no part named " + missing + " (a dispenser needs column, plate1..., mount1...).");
        // An empty Munition skips this check; a named one must be registered.
        if (spec.Munition.Length > 0 && Models.Get(spec.Munition) is null)
            throw new PayloadParameterException(nameof(DeployableSpec.Munition), "no ForgeVisual model " + spec.Munition + " is registered (its pack must be registered in its plugin's Load).");
        return spec;
    }

    // The arrival is this kind's own.
    public bool HasOwnArrival => true;
    public void Execute(OrdnanceExecution execution)
    {
        Deployables.HostArrived(execution);
    }
    public void OnArrived(OrdnancePresentation presentation) => Deployables.Arrived(presentation);

    /// <summary>Payload data, handed to the dispenser.</summary>
    public void OnData(OrdnancePayloadData data) => Dispenser.OnData(data);

    /// <summary>The shell with the device's head on it.</summary>
    public OrdnanceShellAppearance GetShellAppearance(OrdnanceDefinition definition)
    {
        // This cast assumes Parameters is the DeployableSpec that Parse returned for this payload.
        var spec = (DeployableSpec)definition.Parameters;
        // For a dispenser, the Dive set below is 1 − Lift. A pose lift of 0.25 gives 0.75, and a
        // full lift of 1 gives 0.
        var shell = new OrdnanceShellAppearance(spec.Burrow, spec.WorkSeconds)
        {
            Head = Models.Get(spec.Head),
            HeadScale = spec.Scale,
            HeadFront = ArsenalArt.FrontToForward,
        };
        // Dispensers sink with the inverse of the lift their pose gives.
        if (spec.Kind == DeployableKind.Dispenser)
            shell.Dive = seconds => 1f - DispenserPlan.Pose(spec, seconds).Lift;
        return shell;
    }
}
