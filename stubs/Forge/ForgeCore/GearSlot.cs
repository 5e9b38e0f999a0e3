// Stand-in for ForgeCore's special-slot lease (the maker's library is not available here): who holds the local special slot, and the own weapon it remembers.
using System;
using System.Collections.Generic;

namespace ForgeCore;

/// <summary>
/// The local player's special slot as plug-ins share it. Leases stack: the newest holder has the slot, and
/// every older one is suspended until the holders above it let go.
/// </summary>
public sealed partial class SpecialSlot
{
    readonly List<SpecialSlotLease> _leases = new();

    /// <summary>The holder that has the slot now, or null when the slot is free.</summary>
    public SpecialSlotLease? Top => _leases.Count == 0 ? null : _leases[^1];
    public bool Taken => _leases.Count != 0;

    /// <summary>The player's own special weapon, saved before it left the slot.</summary>
    public OwnSpecial? Own { get; private set; }
    /// <summary>True while the own weapon is out of the slot.</summary>
    public bool OwnAway { get; private set; }
    /// <summary>The owner that held the slot when the last checkpoint was saved (null: nobody).</summary>
    public string? CheckpointHolder { get; internal set; }

    /// <summary>Takes the slot for an owner; an earlier holder is suspended until this lease is disposed.</summary>
    public SpecialSlotLease Take(string owner, Func<string> describe)
    {
        var lease = new SpecialSlotLease(this, owner, describe);
        var before = Top;
        _leases.Add(lease);
        StandIn.Trace.Write(before is null ? $"special slot taken by {owner}"
            : $"special slot taken by {owner}; {before.Owner} suspended");
        return lease;
    }

    /// <summary>Saves the own weapon's wire form and checksum, with the ammunition it has now.</summary>
    public void Remember(string json, uint checksum)
    {
        Own = new OwnSpecial(json, checksum);
        Gear.ReadOwnAmmo(Own);
        StandIn.Trace.Write($"special slot remembers own weapon {checksum:x8} (pool {Own.Pool:0.##}, clip {Own.Clip})");
    }

    /// <summary>The own weapon is back in the slot.</summary>
    public void OwnReturned()
    {
        if (!OwnAway) return;
        OwnAway = false;
        StandIn.Trace.Write("special slot: own weapon returned");
    }

    internal void Leaves() => OwnAway = true;
    internal bool Holds(SpecialSlotLease lease) => _leases.Contains(lease);

    internal void Release(SpecialSlotLease lease)
    {
        var wasTop = ReferenceEquals(Top, lease);
        if (!_leases.Remove(lease)) return;
        StandIn.Trace.Write(wasTop && Top is { } next ? $"special slot freed by {lease.Owner}; {next.Owner} resumes"
            : $"special slot freed by {lease.Owner}");
    }

    /// <summary>The leases held now, oldest first (a checkpoint keeps them).</summary>
    internal SpecialSlotLease[] Leases => _leases.ToArray();

    /// <summary>A checkpoint reload: only the leases held when it was saved, and still not let go, remain.</summary>
    internal void RestoreLeases(SpecialSlotLease[] saved)
    {
        foreach (var lease in _leases.ToArray())
            if (Array.IndexOf(saved, lease) < 0)
            {
                _leases.Remove(lease);
                StandIn.Trace.Write($"special slot: checkpoint drops {lease.Owner}'s lease");
            }
    }
}

/// <summary>One holder's claim on the special slot.</summary>
public sealed partial class SpecialSlotLease : IDisposable
{
    readonly SpecialSlot _slot;
    readonly Func<string> _describe;
    bool _parked;

    internal SpecialSlotLease(SpecialSlot slot, string owner, Func<string> describe)
    {
        _slot = slot; Owner = owner; _describe = describe;
    }

    public string Owner { get; }
    /// <summary>What others are told while this holder has the slot.</summary>
    public string Refusal => _describe();
    /// <summary>Still in the slot: neither disposed nor dropped by a checkpoint reload.</summary>
    public bool Held => _slot.Holds(this);
    /// <summary>Held while a newer holder has the slot.</summary>
    public bool Suspended => Held && !ReferenceEquals(_slot.Top, this);
    /// <summary>The holder's own word that it has stopped using the slot while suspended.</summary>
    public bool Parked
    {
        get => _parked;
        set
        {
            if (_parked == value) return;
            _parked = value;
            StandIn.Trace.Write($"special slot: {Owner} {(value ? "parked" : "unparked")}");
        }
    }

    public void Dispose() => _slot.Release(this);
}

/// <summary>The player's own special weapon: its wire form and checksum, and the ammunition it had when it left.</summary>
public sealed partial class OwnSpecial
{
    internal OwnSpecial(string json, uint checksum) { Json = json; Checksum = checksum; }
    internal string Json { get; }
    public uint Checksum { get; }
    public float Pool { get; internal set; }
    public int Clip { get; internal set; }
}
