using System;
using ForgeCore;
using SNetwork;

namespace ForgeOrdnanceArsenal;

// Host-authoritative messaging: loan notices, grenade shots and grenade bursts. Each
// grenade message carries its loan, so a late message after a re-handover can't be
// mistaken for the new holder's.
internal static class ArsenalNetwork
{
    private const int InboxLimit = 256;

    private static NetChannel? _channel;

    /// <summary>
    /// Throws rather than returning null, so sending before Register fails loudly.
    /// </summary>
    private static NetChannel Channel => _channel ??
        throw new InvalidOperationException("Arsenal's network channel is not open.");

    internal static void Register()
    {
        // Inbox holds at most 256 messages between pumps.
        _channel = Net.Open("EvtaNix.ForgeOrdnanceArsenal", InboxLimit);
        _channel.On<LoanNotice>("Loan", HeavyWeapons.OnLoanNotice);
        _channel.On<GrenadeShot>("Grenade", Grenades.OnShot);        // projectiles stay host-authoritative
        _channel.On<GrenadeBurst>("GrenadeBurst", Grenades.OnBurst);
    }

    internal static void Clear()
    {
        _channel?.Clear();
    }

    internal static void Pump()
    {
        _channel?.Pump();
    }

    internal static void ToHost<T>(string name, T message) where T : unmanaged
    {
        // Best-effort: the result is ignored, so a shot that fails to send is simply lost.
        Channel.TryToHost(name, message);
    }

    internal static void Broadcast<T>(string name, T message) where T : unmanaged
    {
        Channel.Broadcast(name, message);
    }

    internal static bool IsPlayer(ulong lookup)
    {
        // Bots are excluded, as are lookups with no player.
        return SNet.TryGetPlayer(lookup, out var player) && player != null && !player.IsBot;
    }
}
