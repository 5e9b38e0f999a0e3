// Stand-in for ForgeCore's Net channels. This process is one peer of the session: no other peer runs here.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ForgeCore;

public static partial class Net
{
    /// <summary>Opens a mod's channel.</summary>
    public static NetChannel Open(string id, int inboxLimit)
    {
        if (inboxLimit < 1) throw new ArgumentOutOfRangeException(nameof(inboxLimit), inboxLimit, "must be at least 1.");
        return new NetChannel(id, inboxLimit);
    }
}

/// <summary>
/// A mod's message channel. Messages are unmanaged structs sent as their bytes under a name; each
/// name has one handler. Received messages wait in the inbox (at most the inbox limit; more are
/// dropped) until <see cref="Pump"/> hands them to their handlers. Broadcasts go to the other peers
/// and a message to the host goes to the host: here that is this peer only when it is the host, so
/// only then does it come back through the inbox. <see cref="Inject{T}"/> delivers a message from
/// another peer.
/// </summary>
public sealed partial class NetChannel
{
    readonly string _id;
    readonly int _inboxLimit;
    readonly Dictionary<string, (int Size, Action<ulong, byte[]> Deliver)> _handlers = new();
    readonly Queue<(string Name, ulong Sender, byte[] Data)> _inbox = new();

    internal NetChannel(string id, int inboxLimit)
    {
        _id = id;
        _inboxLimit = inboxLimit;
    }

    static ModLog Log => ForgeCore.Log.For("ForgeCore");

    /// <summary>Binds the handler of a message name.</summary>
    public void On<T>(string name, Action<ulong, T> handler) where T : unmanaged
    {
        if (_handlers.ContainsKey(name)) throw new InvalidOperationException($"Channel {_id} already handles {name}.");
        _handlers[name] = (Marshal.SizeOf<T>(), (sender, data) => handler(sender, MemoryMarshal.Read<T>(data)));
    }

    /// <summary>Sends to every other peer of the session.</summary>
    public void Broadcast<T>(string name, T message) where T : unmanaged
        => StandIn.Trace.Write($"net {_id}: broadcast {name} ({Bytes(message).Length} bytes)");

    /// <summary>Sends to the host; false when there is no host.</summary>
    public bool TryToHost<T>(string name, T message) where T : unmanaged
    {
        if (Session.IsHost) return Receive(name, SNetwork.SNet.LocalPlayer!.Lookup, Bytes(message));
        if (SNetwork.SNet.Master is null) return false;
        StandIn.Trace.Write($"net {_id}: {name} to the host ({Bytes(message).Length} bytes)");
        return true;
    }

    /// <summary>Host side: a message from another peer arrives; false when the inbox is full.</summary>
    public bool Inject<T>(ulong sender, string name, T message) where T : unmanaged => Receive(name, sender, Bytes(message));

    /// <summary>Hands every message waiting now to its handler; messages sent meanwhile wait for the next pump.</summary>
    public void Pump()
    {
        for (int n = _inbox.Count; n > 0 && _inbox.Count > 0; n--)
        {
            var (name, sender, data) = _inbox.Dequeue();
            if (!_handlers.TryGetValue(name, out var handler))
            {
                Log.ErrorOnce(_id + "/" + name, $"Channel {_id} dropped {name}: no handler.");
                continue;
            }
            if (data.Length != handler.Size)
            {
                Log.ErrorOnce(_id + "/" + name + "/size", $"Channel {_id} dropped {name}: {data.Length} bytes, expected {handler.Size}.");
                continue;
            }
            try { handler.Deliver(sender, data); }
            catch (Exception e) { Log.ErrorOnce(_id + "/" + name + "/fail", $"Channel {_id} handler of {name} failed: {e}"); }
        }
    }

    /// <summary>Drops every waiting message.</summary>
    public void Clear() => _inbox.Clear();

    /// <summary>True when the lookup is a player of the session.</summary>
    public bool IsPlayer(ulong lookup) => Level.PlayerByLookup(lookup) != null;

    /// <summary>True when the lookup is the session's host.</summary>
    public bool FromHost(ulong lookup) => SNetwork.SNet.Master is { } host && host.Lookup == lookup;

    bool Receive(string name, ulong sender, byte[] data)
    {
        if (_inbox.Count >= _inboxLimit)
        {
            Log.ErrorOnce(_id + "/full", $"Channel {_id} inbox is full ({_inboxLimit}); {name} dropped.");
            return false;
        }
        _inbox.Enqueue((name, sender, data));
        return true;
    }

    static byte[] Bytes<T>(T message) where T : unmanaged => MemoryMarshal.AsBytes(new ReadOnlySpan<T>(ref message)).ToArray();
}
