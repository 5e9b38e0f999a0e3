// Stand-in for ForgeOrdnance's payload contract (the maker's library is not available here).
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ForgeOrdnance;

/// <summary>
/// An ordnance payload type, registered with <see cref="OrdnanceApi.RegisterPayload"/>. The host runs
/// <see cref="Execute"/> once per throw when its beacon lands; every peer hears of the beacon landing and of
/// the arrival, and receives the data the host sends for the throw. The members with a body are for the
/// payloads that use them; the others keep the defaults.
/// </summary>
public partial interface IOrdnancePayload
{
    /// <summary>True when the payload starts its own pod or shell in <see cref="OnArrived"/>; otherwise the
    /// framework starts it before calling <see cref="OnArrived"/>. Every payload of this plug-in starts its own, so
    /// this stand-in leaves the framework's start out.</summary>
    bool HasOwnArrival { get; }

    /// <summary>Host: the throw's work.</summary>
    void Execute(OrdnanceExecution execution);

    /// <summary>Every peer: data or state the host sent for one of this type's throws.</summary>
    void OnData(OrdnancePayloadData data);

    /// <summary>Every peer: the throw's beacon landed.</summary>
    void OnBeaconLanded(OrdnancePresentation presentation) { }

    /// <summary>Every peer: the throw's pod or shell arrived.</summary>
    void OnArrived(OrdnancePresentation presentation) { }

    /// <summary>The numbers a throw may override, with their bounds; a throw naming any other is refused.</summary>
    IReadOnlyList<OrdnanceOverrideField> OverrideFields => Array.Empty<OrdnanceOverrideField>();

    /// <summary>True when the payload can be handed over directly, without a beacon throw.</summary>
    bool SupportsDirect => false;

    /// <summary>The shell a definition arrives in; null arrives in a pod.</summary>
    OrdnanceShellAppearance? GetShellAppearance(OrdnanceDefinition definition) => null;
}

/// <summary>Reads a definition's "parameters" into the object its throws carry as Parameters.</summary>
public partial interface IOrdnancePayloadParser
{
    /// <summary>Throws <see cref="PayloadParameterException"/> (or ForgeCore.StrictJsonException) naming the
    /// parameter that is wrong; a null result refuses the definition too.</summary>
    object? Parse(JsonElement payload);
}

/// <summary>A definition's parameter refused by a payload's parser.</summary>
public partial class PayloadParameterException : Exception
{
    public PayloadParameterException(string parameter, string message) : base(message) => Parameter = parameter;

    /// <summary>The parameter's name.</summary>
    public string Parameter { get; }
}

/// <summary>A number a throw may override, and its bounds.</summary>
public sealed partial class OrdnanceOverrideField
{
    public OrdnanceOverrideField(string name, double min, double max, bool integer)
    {
        Name = name; Min = min; Max = max; Integer = integer;
    }

    public string Name { get; }
    public double Min { get; }
    public double Max { get; }
    /// <summary>Whole numbers only.</summary>
    public bool Integer { get; }

    /// <summary>Why a value is refused, or null when it is accepted.</summary>
    internal string? Refusal(double value)
    {
        if (!double.IsFinite(value) || value < Min || value > Max) return $"must be within {Min} to {Max} (got {value})";
        if (Integer && Math.Floor(value) != value) return $"must be a whole number (got {value})";
        return null;
    }
}
