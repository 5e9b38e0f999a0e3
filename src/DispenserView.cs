using System;
using System.Collections.Generic;
using ForgeCore;
using ForgeOrdnance;
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

/// <summary>How one viewer sees a dispenser container: the munitions on the mounts, then lying on the
/// floor. Every viewer derives this from the same facts – the burst moment, the schedule, the spots – so
/// the host's hit check and what each player sees agree.</summary>
internal sealed class DispenserView
{
    internal readonly List<Transform> Plates = new();
    internal Transform[] Mounts = Array.Empty<Transform>();
    internal ModelHandle Model;
    internal Articulation Art;
    internal Transform Column;
    internal bool RiseShown, PlatesOpen;
    internal DeployableSpec Spec;

    /// <summary>The spec found from a field record's definition, for a view that was created before its
    /// own unit arrived.</summary>
    internal DeployableSpec Late;

    /// <summary>Grows the per-munition tables to cover a new container's size without losing the
    /// landings already placed.</summary>
    internal void Size(int count)
    {
        // Only grows. Array.Resize keeps the cells already filled, so a later, smaller count keeps
        // the old ones.
        if (count <= Count)
        {
            return;
        }
        Array.Resize(ref Look, count);
        Array.Resize(ref At, count);
        Array.Resize(ref From, count);
        Array.Resize(ref Known, count);
        Array.Resize(ref Gone, count);
        Array.Resize(ref Flying, count);
        Array.Resize(ref Landed, count);
        Array.Resize(ref Armed, count);
        Count = count;
    }

    /// <summary>
    /// Destroys the looks only; landing spots and flags stay as they are.
    /// </summary>
    internal void Destroy()
    {
        for (int i = 0; i < Count; i++)
        {
            if (Look[i] != null && !Look[i].WasCollected)
            {
                UnityEngine.Object.Destroy(Look[i]);
            }
            Look[i] = null;
        }
    }

    /// <summary>
    /// The length that every table below shares.
    /// </summary>
    internal int Count;
    internal GameObject[] Look = Array.Empty<GameObject>();
    internal Vector3[] At = Array.Empty<Vector3>();
    internal Vector3[] From = Array.Empty<Vector3>();
    internal bool[] Known = Array.Empty<bool>();
    internal bool[] Gone = Array.Empty<bool>();
    internal bool[] Flying = Array.Empty<bool>();
    internal bool[] Landed = Array.Empty<bool>();
    internal bool[] Armed = Array.Empty<bool>();
}
