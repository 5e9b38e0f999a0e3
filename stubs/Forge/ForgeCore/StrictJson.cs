// Stand-in for ForgeCore's StrictJson readers: the maker's library is not available here.
using System;
using System.Globalization;
using System.Text.Json;

namespace ForgeCore;

/// <summary>A refused JSON field: <see cref="Field"/> is its path (prefix + name), the message says why.</summary>
public sealed partial class StrictJsonException : Exception
{
    public StrictJsonException(string field, string message) : base(message) => Field = field;

    public string Field { get; }
}

/// <summary>
/// Strict readers for pack JSON: unknown fields, wrong types and out-of-range values are refused
/// with a <see cref="StrictJsonException"/> naming the field as prefix + name.
/// </summary>
public static partial class StrictJson
{
    /// <summary>Refuses any field of <paramref name="obj"/> that is neither known nor also allowed.</summary>
    public static void OnlyKnown(JsonElement obj, string prefix, string[] known, string[]? alsoAllowed = null, string? what = null)
    {
        RequireObject(obj, prefix);
        foreach (var property in obj.EnumerateObject())
        {
            if (Array.IndexOf(known, property.Name) >= 0 || alsoAllowed != null && Array.IndexOf(alsoAllowed, property.Name) >= 0) continue;
            throw new StrictJsonException(prefix + property.Name,
                "is not a field of " + (what ?? "this object") + " (known: " + string.Join(", ", known) + ").");
        }
    }

    /// <summary>A reference given as a number id or as a string name: (id, null) or (null, name).</summary>
    public static (uint?, string?) Reference(JsonElement obj, string prefix, string name)
    {
        var value = Required(obj, prefix, name);
        if (value.ValueKind == JsonValueKind.Number && value.TryGetUInt32(out var id) && id != 0) return (id, null);
        if (value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text) return (null, text);
        throw new StrictJsonException(prefix + name, "must be an id (a whole number above 0) or a name (a non-empty string).");
    }

    /// <summary>
    /// A number in [min, max]; missing gives the fallback, or is refused when there is none.
    /// </summary>
    public static double Number(JsonElement obj, string prefix, string name, double? fallback, double min, double max)
        => Read(obj, prefix, name, fallback, min, max, false);

    /// <summary>Like <see cref="Number"/>, but the value must be a whole number.</summary>
    public static double Integer(JsonElement obj, string prefix, string name, double? fallback, double min, double max)
        => Read(obj, prefix, name, fallback, min, max, true);

    /// <summary>An enum value given by its exact name.</summary>
    public static TEnum Enum<TEnum>(JsonElement obj, string prefix, string name) where TEnum : struct, System.Enum
    {
        var value = Required(obj, prefix, name);
        var names = System.Enum.GetNames<TEnum>();
        if (value.ValueKind == JsonValueKind.String && Array.IndexOf(names, value.GetString()) >= 0)
            return System.Enum.Parse<TEnum>(value.GetString()!);
        throw new StrictJsonException(prefix + name, "must be one of " + string.Join(", ", names) + ".");
    }

    static double Read(JsonElement obj, string prefix, string name, double? fallback, double min, double max, bool whole)
    {
        RequireObject(obj, prefix);
        if (!obj.TryGetProperty(name, out var value))
            return fallback ?? throw new StrictJsonException(prefix + name, "is required.");
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) || !double.IsFinite(number))
            throw new StrictJsonException(prefix + name, "must be a number.");
        if (whole && Math.Floor(number) != number)
            throw new StrictJsonException(prefix + name, "must be a whole number.");
        if (number < min || number > max)
            throw new StrictJsonException(prefix + name, "must be between " + min.ToString(CultureInfo.InvariantCulture)
                + " and " + max.ToString(CultureInfo.InvariantCulture) + ".");
        return number;
    }

    static JsonElement Required(JsonElement obj, string prefix, string name)
    {
        RequireObject(obj, prefix);
        return obj.TryGetProperty(name, out var value) ? value : throw new StrictJsonException(prefix + name, "is required.");
    }

    static void RequireObject(JsonElement obj, string prefix)
    {
        if (obj.ValueKind != JsonValueKind.Object)
            throw new StrictJsonException(prefix.Length == 0 ? "Payload" : prefix.TrimEnd('.'), "must be an object.");
    }
}
