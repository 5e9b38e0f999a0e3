using System;
using ForgeCore;
using ForgeOrdnance;

namespace ForgeOrdnanceArsenal;

/// <summary>
/// Arsenal's own network channel: heavy-weapon loans, grenade shots and bursts,
/// and homing shots.
/// </summary>
internal static class ArsenalNetwork
{
    /// <summary>The channel's inbox limit.</summary>
    private const int InboxLimit = 256;

    private static NetChannel? _channel;

    /// <summary>Opens the channel and registers its message handlers.</summary>
    internal static void Register()
    {
        // This must run before ToHost or Broadcast, which go through Channel and throw while it is
        // unopened. Clear and Pump instead do nothing until then.
        _channel = Net.Open(Plugin.Id, InboxLimit);
        // Each handler is bound to a message name; a sender must use the same string for the
        // message to reach it.
        _channel.On<LoanNotice>("Loan", HeavyWeapons.OnLoanNotice);
        _channel.On<GrenadeShot>("Grenade", Grenades.OnShot);
        _channel.On<GrenadeBurst>("GrenadeBurst", Grenades.OnBurst);
        _channel.On<HomingShot>("Homing", HomingFire.OnShot);
    }

    /// <summary>Clears the channel's queues.</summary>
    internal static void Clear() => _channel?.Clear();

    /// <summary>Runs every queued handler.</summary>
    internal static void Pump() => _channel?.Pump();

    /// <summary>Sends to the host, if there is one.</summary>
    internal static void ToHost<T>(string name, T message) where T : unmanaged => Channel.TryToHost(name, message);

    /// <summary>Broadcasts a message on the channel.</summary>
    internal static void Broadcast<T>(string name, T message) where T : unmanaged => Channel.Broadcast(name, message);

    /// <summary>The open channel; throws if asked before Register has run.</summary>
    internal static NetChannel Channel => _channel ?? throw new InvalidOperationException("Arsenal's network channel is not open.");
}
