// Stand-in for ForgeOrdnance's OrdnanceApi (the maker's library is not available here).
// The payload registry, definitions read from packs, throws, and the data and state the host sends to every
// peer's payload.
//
// This process is the host and its only peer: what the host sends is delivered to the payload's OnData on the
// next Tick. Host-side members the example calls:
//   OrdnanceApi.LoadPack(path)                       read a pack (format below), then raise DefinitionsReady
//   OrdnanceApi.Throw(definitionId, at, overrides)   the local player throws an ordnance at a point
//   OrdnanceApi.Tick(now)                            every frame, with Time.time (runs throws, timers, claims, shells)
//   OrdnanceApi.UseNearest(from, reach)              the local player presses Use (OrdnanceClaimable.cs)
//   OrdnanceApi.ReplayStates()                       after a checkpoint reload: pods, shells and claimables go,
//                                                    every kept state comes again (Replayed)
//   OrdnanceApi.EndLevel()                           at level end: throws, pods, shells, claimables and states go
//
// Pack format (JSON):
//   { "definitions": [
//       { "id": "arsenal.precision", "name": "Precision strike", "type": "arsenal.Strike",
//         "parameters": { "Kind": "Precision", ... } },
//       ... ] }
// "id" (unique) and "type" (a registered payload type) are required; "name" is the display name (the id when
// absent); "parameters" (an object, {} when absent) goes to the type's Parse. A definition that is refused is
// logged naming why (the parameter, for a parser's refusal); the others load.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;

namespace ForgeOrdnance;

public static partial class OrdnanceApi
{
    /// <summary>The largest state or data record a throw may send, in bytes.</summary>
    public const int MaxDataBytes = 4096;

    internal static readonly ForgeCore.ModLog Log = ForgeCore.Log.For("EvtaNix.ForgeOrdnance");

    static readonly Dictionary<string, IOrdnancePayload> Payloads = new(StringComparer.Ordinal);
    static readonly List<OrdnanceDefinition> Loaded = new();
    static readonly Dictionary<StateKey, (long Order, byte[] Data)> States = new();
    static List<OrdnancePayloadData> _outbox = new();
    static long _stateOrder;
    static uint _lastThrowId;

    readonly record struct StateKey(string Type, ulong Summoner, uint ThrowId, byte Tag);

    /// <summary>Raised after a pack's definitions are loaded.</summary>
    public static event Action? DefinitionsReady;

    /// <summary>Every loaded definition, in load order.</summary>
    public static IReadOnlyList<OrdnanceDefinition> Definitions => Loaded;

    /// <summary>Keeps a payload type; a null payload, an empty type or a type already registered is refused
    /// (logged).</summary>
    public static bool RegisterPayload(string type, IOrdnancePayload payload)
    {
        if (string.IsNullOrWhiteSpace(type) || payload is null)
        {
            Log.Error($"Payload type '{type}' refused: {(payload is null ? "the payload is null" : "the type is empty")}.");
            return false;
        }
        if (!Payloads.TryAdd(type, payload))
        {
            Log.Error($"Payload type '{type}' refused: it is already registered.");
            return false;
        }
        return true;
    }

    /// <summary>The payload registered under a type, or null.</summary>
    internal static IOrdnancePayload? Payload(string type) => Payloads.TryGetValue(type, out var p) ? p : null;

    /// <summary>The definition's name, or its id when it has none.</summary>
    public static string DisplayName(OrdnanceDefinition definition) =>
        string.IsNullOrWhiteSpace(definition.Name) ? definition.Id : definition.Name;

    /// <summary>Host side: reads a pack file (format at the top of this file), parses each definition with its
    /// type's parser, raises DefinitionsReady and returns how many definitions loaded.</summary>
    public static int LoadPack(string path)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(File.ReadAllText(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Error($"Pack {path} could not be read: {e.Message}");
            return 0;
        }
        int count = 0;
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("definitions", out var list) || list.ValueKind != JsonValueKind.Array)
            {
                Log.Error($"Pack {path} refused: it has no \"definitions\" array.");
                return 0;
            }
            int index = 0;
            foreach (var entry in list.EnumerateArray())
            {
                if (Load(path, index++, entry) is { } definition)
                {
                    Loaded.Add(definition);
                    count++;
                }
            }
        }
        DefinitionsReady?.Invoke();
        return count;
    }

    static OrdnanceDefinition? Load(string pack, int index, JsonElement entry)
    {
        string where = $"Definition {index} of pack {Path.GetFileName(pack)}";
        if (entry.ValueKind != JsonValueKind.Object) { Log.Error($"{where} refused: it is not an object."); return null; }
        string? id = Text(entry, "id"), type = Text(entry, "type"), name = Text(entry, "name");
        if (string.IsNullOrWhiteSpace(id)) { Log.Error($"{where} refused: \"id\" is missing."); return null; }
        where = $"Definition {id}";
        if (Find(id) is not null) { Log.Error($"{where} refused: the id is already loaded."); return null; }
        if (string.IsNullOrWhiteSpace(type)) { Log.Error($"{where} refused: \"type\" is missing."); return null; }
        if (!Payloads.TryGetValue(type, out var payload))
        {
            Log.Error($"{where} refused: no payload type '{type}' is registered.");
            return null;
        }
        if (entry.TryGetProperty("parameters", out var given) && given.ValueKind != JsonValueKind.Object)
        {
            Log.Error($"{where} refused: \"parameters\" is not an object.");
            return null;
        }
        using var empty = JsonDocument.Parse("{}");
        var parameters = given.ValueKind == JsonValueKind.Object ? given : empty.RootElement;
        object? parsed;
        try
        {
            parsed = payload is IOrdnancePayloadParser parser ? parser.Parse(parameters) : parameters.Clone();
        }
        catch (PayloadParameterException e)
        {
            Log.Error($"{where} refused: parameter {e.Parameter}: {e.Message}");
            return null;
        }
        catch (ForgeCore.StrictJsonException e)
        {
            Log.Error($"{where} refused: field {e.Field}: {e.Message}");
            return null;
        }
        catch (Exception e)
        {
            Log.Error($"{where} refused: its parser failed: {e}");
            return null;
        }
        if (parsed is null) { Log.Error($"{where} refused: its parser returned nothing."); return null; }
        return new OrdnanceDefinition(id, name ?? "", type, parsed);
    }

    static string? Text(JsonElement entry, string name) =>
        entry.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>The loaded definition with this id, or null.</summary>
    internal static OrdnanceDefinition? Find(string id) => Loaded.Find(d => d.Id == id);

    // ── Throws

    /// <summary>
    /// Host side: the local player throws a definition's ordnance at a point. The beacon lands
    /// <see cref="OrdnanceDelivery.BeaconSeconds"/> later: the host runs Execute, every peer gets OnBeaconLanded;
    /// the pod or shell lands after its fall and every peer gets OnArrived. Overrides must be the type's
    /// OverrideFields, within their bounds. Returns the throw id, or 0 when the throw is refused (logged).
    /// </summary>
    public static uint Throw(string definitionId, Vector3 at, IReadOnlyDictionary<string, double>? overrides = null)
    {
        if (!StandIn.World.IsHost) { Log.Error($"Throw of {definitionId} refused: this peer is not the host."); return 0; }
        var definition = Find(definitionId);
        if (definition is null) { Log.Error($"Throw refused: no definition {definitionId} is loaded."); return 0; }
        var payload = Payloads[definition.Type];
        var accepted = new Dictionary<string, double>();
        if (overrides is not null)
            foreach (var (name, value) in overrides)
            {
                var field = FieldOf(payload, name);
                var refusal = field is null ? $"is not an override of {definition.Type}" : field.Refusal(value);
                if (refusal is not null)
                {
                    Log.Error($"Throw of {definitionId} refused: override {name} {refusal}.");
                    return 0;
                }
                accepted[name] = value;
            }
        var summoner = StandIn.World.LocalPlayer;
        var from = summoner.EyePosition;
        float yaw = MathF.Atan2(at.x - from.x, at.z - from.z) * (180f / MathF.PI);
        float now = Time.time;
        bool shell = payload.GetShellAppearance(definition) is not null;
        float beacon = now + OrdnanceDelivery.BeaconSeconds;
        var execution = new OrdnanceExecution
        {
            Definition = definition, Summoner = summoner, SummonerLookup = summoner.Owner.Lookup,
            ThrowId = ++_lastThrowId, Position = at, Rotation = Quaternion.Euler(0f, yaw, 0f),
            CourseNode = StandIn.World.Node, Overrides = accepted,
            Arrival = new OrdnanceArrival(beacon +
                (shell ? OrdnanceDelivery.ShellFallSeconds : OrdnanceDelivery.PodFallSeconds)),
        };
        StandIn.Trace.Write($"ordnance {definition.Id} thrown at {at} (throw {execution.ThrowId})");
        OrdnanceDelivery.At(beacon, () => BeaconLanded(payload, execution));
        return execution.ThrowId;
    }

    static OrdnanceOverrideField? FieldOf(IOrdnancePayload payload, string name)
    {
        foreach (var field in payload.OverrideFields) if (field.Name == name) return field;
        return null;
    }

    static void BeaconLanded(IOrdnancePayload payload, OrdnanceExecution e)
    {
        StandIn.Trace.Write($"beacon of {e.Definition.Id} landed at {e.Position} (throw {e.ThrowId})");
        if (StandIn.World.IsHost) Guard(e, "Execute", () => payload.Execute(e));
        var shown = Presentation(e);
        Guard(e, "OnBeaconLanded", () => payload.OnBeaconLanded(shown));
        OrdnanceDelivery.At(e.Arrival.LandsAt, () => Guard(e, "OnArrived", () => payload.OnArrived(shown)));
    }

    static OrdnancePresentation Presentation(OrdnanceExecution e) => new()
    {
        Definition = e.Definition, SummonerLookup = e.SummonerLookup, ThrowId = e.ThrowId,
        Position = e.Position, Rotation = e.Rotation, Arrival = e.Arrival,
    };

    static void Guard(OrdnancePresentation p, string what, Action call)
    {
        try { call(); }
        catch (Exception ex) { Log.Error($"{p.Definition.Type} {what} failed for throw {p.ThrowId} ({p.Definition.Id}): {ex}"); }
    }

    // ── Data and state

    /// <summary>Host: sends data for a throw to every peer's payload of that type (delivered on the next Tick).</summary>
    public static bool SendData(string type, ulong summoner, uint throwId, byte tag, byte[] data)
    {
        if (!MaySend("Data", type, throwId, data)) return false;
        _outbox.Add(new OrdnancePayloadData { Type = type, SummonerLookup = summoner, ThrowId = throwId, Tag = tag,
            Data = (byte[])data.Clone() });
        return true;
    }

    /// <summary>Host: sends state for a throw like SendData and keeps it, the latest per tag, so a peer that
    /// comes (or reloads) later receives it too.</summary>
    public static bool SendState(string type, ulong summoner, uint throwId, byte tag, byte[] data)
    {
        if (!MaySend("State", type, throwId, data)) return false;
        States[new StateKey(type, summoner, throwId, tag)] = (++_stateOrder, (byte[])data.Clone());
        _outbox.Add(new OrdnancePayloadData { Type = type, SummonerLookup = summoner, ThrowId = throwId, Tag = tag,
            Data = (byte[])data.Clone() });
        return true;
    }

    /// <summary>Host: drops every kept state of a throw (nothing is sent).</summary>
    public static void ClearState(string type, ulong summoner, uint throwId)
    {
        var gone = new List<StateKey>();
        foreach (var key in States.Keys)
            if (key.Type == type && key.Summoner == summoner && key.ThrowId == throwId) gone.Add(key);
        foreach (var key in gone) States.Remove(key);
    }

    static bool MaySend(string what, string type, uint throwId, byte[] data)
    {
        string? refusal = !StandIn.World.IsHost ? "this peer is not the host"
            : !Payloads.ContainsKey(type) ? "the type is not registered"
            : data is null ? "the data is null"
            : data.Length > MaxDataBytes ? $"{data.Length} bytes are over {MaxDataBytes}" : null;
        if (refusal is null) return true;
        Log.Error($"Send{what} of {type} throw {throwId} refused: {refusal}.");
        return false;
    }

    /// <summary>Host side, after a checkpoint reload: the pods, shells and claimables this peer shows go (with no
    /// callback; host timers stay), and every kept state is delivered again with Replayed set, oldest first, for
    /// the payloads to rebuild them from.</summary>
    public static void ReplayStates()
    {
        OrdnanceDelivery.Reset(keepTimers: true);
        var kept = new List<(long Order, StateKey Key, byte[] Data)>();
        foreach (var (key, state) in States) kept.Add((state.Order, key, state.Data));
        kept.Sort((a, b) => a.Order.CompareTo(b.Order));
        foreach (var (_, key, data) in kept)
            _outbox.Add(new OrdnancePayloadData { Type = key.Type, SummonerLookup = key.Summoner, ThrowId = key.ThrowId,
                Tag = key.Tag, Data = (byte[])data.Clone(), Replayed = true });
    }

    /// <summary>Host side, every frame: delivers what was sent before this tick, then runs what falls due
    /// (throw stages, HostAfter timers, pods, claims, shells, turrets).</summary>
    public static void Tick(float now)
    {
        if (_outbox.Count != 0)
        {
            var sent = _outbox;
            _outbox = new List<OrdnancePayloadData>();
            foreach (var data in sent)
            {
                if (!Payloads.TryGetValue(data.Type, out var payload)) continue;
                try { payload.OnData(data); }
                catch (Exception e) { Log.Error($"{data.Type} OnData failed for throw {data.ThrowId} tag {data.Tag}: {e}"); }
            }
        }
        OrdnanceDelivery.Step(now);
        OrdnanceTurrets.Step(now);
    }

    /// <summary>Host side, at level end: pending throws, timers, data, kept states, pods, shells and claimables
    /// are dropped (no payload is called); definitions and payload types stay.</summary>
    public static void EndLevel()
    {
        _outbox.Clear();
        States.Clear();
        OrdnanceDelivery.Reset(keepTimers: false);
        OrdnanceTurrets.Reset();
    }
}
