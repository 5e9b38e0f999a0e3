// Stand-in for ForgeOrdnance's definitions, throws and payload data records (the maker's library is not available here).
using System.Collections.Generic;
using AIGraph;
using Player;
using UnityEngine;

namespace ForgeOrdnance;

/// <summary>One ordnance definition read from a pack.</summary>
public sealed partial class OrdnanceDefinition
{
    internal OrdnanceDefinition(string id, string name, string type, object parameters)
    {
        Id = id; Name = name; Type = type; Parameters = parameters;
    }

    public string Id { get; }
    /// <summary>The display name given in the pack ("" when none).</summary>
    public string Name { get; }
    /// <summary>The payload type, as registered.</summary>
    public string Type { get; }
    /// <summary>What the type's parser returned for the definition's "parameters".</summary>
    public object Parameters { get; }
}

/// <summary>A throw's arrival: when its pod or shell lands (game seconds, <see cref="Time.time"/>). Delays asked of
/// <see cref="OrdnanceDelivery"/> count from it, so they agree whenever they are asked.</summary>
public sealed partial class OrdnanceArrival
{
    internal OrdnanceArrival(float landsAt) => LandsAt = landsAt;

    public float LandsAt { get; }
}

/// <summary>What every peer is shown of a throw.</summary>
public partial class OrdnancePresentation
{
    public OrdnanceDefinition Definition { get; init; } = null!;
    public object Parameters => Definition.Parameters;
    public ulong SummonerLookup { get; init; }
    public uint ThrowId { get; init; }
    public Vector3 Position { get; init; }
    public Quaternion Rotation { get; init; }
    public OrdnanceArrival Arrival { get; init; } = null!;
}

/// <summary>What the host runs a throw with.</summary>
public sealed partial class OrdnanceExecution : OrdnancePresentation
{
    public PlayerAgent Summoner { get; init; } = null!;
    public AIG_CourseNode? CourseNode { get; init; }
    /// <summary>The throw's overrides, each checked against the type's OverrideFields (empty when none).</summary>
    public IReadOnlyDictionary<string, double> Overrides { get; init; } = new Dictionary<string, double>();
}

/// <summary>Data or state the host sent for a throw, as a payload's OnData receives it.</summary>
public sealed partial class OrdnancePayloadData
{
    public string Type { get; init; } = "";
    public ulong SummonerLookup { get; init; }
    public uint ThrowId { get; init; }
    public byte Tag { get; init; }
    public byte[] Data { get; init; } = System.Array.Empty<byte>();
    /// <summary>True when kept state is delivered again (after a checkpoint reload).</summary>
    public bool Replayed { get; init; }
}
