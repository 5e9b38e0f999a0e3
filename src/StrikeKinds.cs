namespace ForgeOrdnanceArsenal;

/// <summary>
/// The strike a definition calls. Byte-sized: the wire carries it in one byte and checks it with
/// Enum.IsDefined on that byte.
/// </summary>
public enum StrikeKind : byte
{
    /// <summary>One heavy shell on the thrown point.</summary>
    Precision,
    /// <summary>Shells scattered over a disc across a duration.</summary>
    Area,
    /// <summary>Rows of shells walking forward from the thrown point.</summary>
    Creeping,
    /// <summary>A line of bomblets that split as they land.</summary>
    Cluster,
    /// <summary>One fire bomb: a blast and a burning zone.</summary>
    Incendiary,
    /// <summary>One canister: a burning gas zone.</summary>
    Gas,
    /// <summary>One emitter: a zone that slows enemies.</summary>
    Stasis,
    /// <summary>One shell on the enemy with the most health nearby.</summary>
    Hunter,
    /// <summary>A cutting beam that walks to the nearest reachable enemy.</summary>
    Beam,
}

/// <summary>The model a falling shell is drawn with; byte-sized like <see cref="StrikeKind"/>.</summary>
public enum ShellLook : byte { Shell, Bomblet, Canister, Emitter, Artillery, Drop }

/// <summary>The tags of the strike payload's records (other payloads use tags of their own).</summary>
public enum DataTag : byte { Shell, Zone, ZoneEnd, Beam, BeamEnd }
