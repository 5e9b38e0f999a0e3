// Stand-in for ForgeOrdnance's claimables and claim protocol (the maker's library is not available here).
//
// A claim, as the host and the claimant run it (one process here, stepped by OrdnanceApi.Tick):
//   1. The claimable opens (its pod's bays open, or its open time passes): Opened. It can be claimed once the
//      host opened its bay (OrdnanceDelivery.HostOpenClaim).
//   2. The local player presses Use (host side: OrdnanceApi.UseNearest(from, reach)): Prompt is shown; a prompt
//      that is not usable stops here. The host asks HostCheck(player): a text refuses.
//   3. The claimant installs: Install(ClaimInstall), which later calls Installed() or Failed().
//   4. Once installed, the host asks HostVerify(player) each tick: Wait asks again, Refuse(reason) cancels
//      (Cancelled(reason) on the claimant), Accept(token) commits: the claimable is taken and Committed(result)
//      runs. An attempt not settled within ClaimSeconds is cancelled.
//   5. Withdraw() removes the claimable (a pending attempt is cancelled first): Removed.
using System;
using Player;
using UnityEngine;

namespace ForgeOrdnance;

/// <summary>The callbacks of a claimable (all optional).</summary>
public sealed partial class ClaimableSpec
{
    public Func<ClaimPrompt>? Prompt { get; init; }
    /// <summary>Host: a text refuses the claimant.</summary>
    public Func<PlayerAgent, string?>? HostCheck { get; init; }
    /// <summary>Claimant: installs what was claimed, then calls Installed() or Failed().</summary>
    public Action<ClaimInstall>? Install { get; init; }
    /// <summary>Claimant: the host cancelled the attempt (the reason).</summary>
    public Action<string>? Cancelled { get; init; }
    /// <summary>Host: after the install, Wait, Refuse or Accept.</summary>
    public Func<PlayerAgent, ClaimVerdict>? HostVerify { get; init; }
    /// <summary>Every peer: the claim was committed.</summary>
    public Action<ClaimResult>? Committed { get; init; }
    /// <summary>Every peer: the claimable opened.</summary>
    public Action? Opened { get; init; }
    /// <summary>Every peer: the claimable was withdrawn.</summary>
    public Action? Removed { get; init; }
}

/// <summary>What the use prompt shows; not usable means Use does nothing.</summary>
public sealed partial class ClaimPrompt
{
    public ClaimPrompt(string text, string key, bool usable)
    {
        Text = text ?? ""; Key = key ?? ""; Usable = usable;
    }

    public string Text { get; }
    public string Key { get; }
    public bool Usable { get; }
}

public enum ClaimVerdictKind { Wait, Refuse, Accept }

/// <summary>The host's answer to an installed claim.</summary>
public readonly partial struct ClaimVerdict
{
    ClaimVerdict(ClaimVerdictKind kind, string reason, Guid token) { Kind = kind; Reason = reason; Token = token; }

    public ClaimVerdictKind Kind { get; }
    public string Reason { get; }
    public Guid Token { get; }

    public static ClaimVerdict Wait => new(ClaimVerdictKind.Wait, "", Guid.Empty);
    public static ClaimVerdict Refuse(string reason) => new(ClaimVerdictKind.Refuse, reason ?? "", Guid.Empty);
    public static ClaimVerdict Accept(Guid token) => new(ClaimVerdictKind.Accept, "", token);
}

/// <summary>A committed claim.</summary>
public sealed partial class ClaimResult
{
    internal ClaimResult(ulong player, uint attempt, bool ours, Guid token)
    {
        Player = player; Attempt = attempt; Ours = ours; Token = token;
    }

    /// <summary>The claimant's lookup.</summary>
    public ulong Player { get; }
    public uint Attempt { get; }
    /// <summary>True on the claimant's own peer.</summary>
    public bool Ours { get; }
    /// <summary>The token the host accepted with.</summary>
    public Guid Token { get; }
}

/// <summary>One claim attempt, as the claimant installs it.</summary>
public sealed partial class ClaimInstall
{
    readonly OrdnanceClaimable _claimable;

    internal ClaimInstall(OrdnanceClaimable claimable, uint attempt, PlayerAgent claimant, float startedAt)
    {
        _claimable = claimable; Attempt = attempt; Claimant = claimant; StartedAt = startedAt;
    }

    public ulong Summoner => _claimable.Summoner;
    public uint ThrowId => _claimable.ThrowId;
    public uint Attempt { get; }
    public PlayerAgent Claimant { get; }
    public float StartedAt { get; }
    public bool IsInstalled { get; private set; }
    /// <summary>Failed, cancelled or committed.</summary>
    public bool IsEnded { get; private set; }

    /// <summary>The claimant installed it; the host verifies it next.</summary>
    public void Installed()
    {
        if (IsEnded || IsInstalled) return;
        IsInstalled = true;
        StandIn.Trace.Write($"claim of {_claimable.Name} installed (attempt {Attempt})");
    }

    /// <summary>The claimant could not install it; the attempt ends.</summary>
    public void Failed()
    {
        if (IsEnded) return;
        End();
        _claimable.AttemptFailed(this);
    }

    internal void End() => IsEnded = true;
}

/// <summary>Something in the world a player may claim (a weapon in a pod's bay, say).</summary>
public sealed partial class OrdnanceClaimable
{
    /// <summary>Seconds an attempt may take from Use to its commit.</summary>
    public const float ClaimSeconds = 10f;

    uint _attempts;
    ClaimInstall? _pending;

    internal OrdnanceClaimable(ulong summoner, uint throwId, int bay, Vector3 position, float readyAt, ClaimableSpec spec)
    {
        Summoner = summoner; ThrowId = throwId; Bay = bay; Position = position; ReadyAt = readyAt; Spec = spec;
    }

    public ulong Summoner { get; }
    public uint ThrowId { get; }
    public int Bay { get; }
    public Vector3 Position { get; }
    public float ReadyAt { get; }
    public ClaimableSpec Spec { get; }
    /// <summary>Opened (Opened ran).</summary>
    public bool IsReady { get; private set; }
    public bool IsTaken { get; private set; }
    public bool IsWithdrawn { get; private set; }
    internal string Name => $"bay {Bay} of throw {ThrowId}";

    /// <summary>Takes the claimable away: a pending attempt is cancelled, then Removed runs.</summary>
    public void Withdraw()
    {
        if (IsWithdrawn) return;
        IsWithdrawn = true;
        if (_pending is { } p) Cancel(p, "the claimable was withdrawn");
        OrdnanceDelivery.Claimables.Remove(this);
        StandIn.Trace.Write($"claimable withdrawn: {Name}");
        Spec.Removed?.Invoke();
    }

    internal bool Usable => IsReady && !IsTaken && !IsWithdrawn;

    /// <summary>Steps 2 and 3 of the protocol for a claimant.</summary>
    internal bool Use(PlayerAgent claimant)
    {
        var prompt = Spec.Prompt?.Invoke();
        if (prompt is not null) StandIn.Trace.Write($"prompt: {prompt.Key} {prompt.Text}".Replace("  ", " "));
        if (prompt is { Usable: false }) return false;
        if (_pending is not null) { StandIn.Trace.Write($"claim of {Name} already in progress"); return false; }
        if (!OrdnanceDelivery.IsHostOpen(this)) { StandIn.Trace.Write($"claim of {Name} refused: not open yet"); return false; }
        if (Spec.HostCheck?.Invoke(claimant) is { } refusal)
        {
            StandIn.Trace.Write($"claim of {Name} refused: {refusal}");
            return false;
        }
        var attempt = _pending = new ClaimInstall(this, ++_attempts, claimant, Time.time);
        StandIn.Trace.Write($"claim of {Name} by player {claimant.Owner.Lookup} (attempt {attempt.Attempt})");
        if (Spec.Install is { } install) install(attempt);
        else attempt.Installed();
        return true;
    }

    internal void AttemptFailed(ClaimInstall attempt)
    {
        if (!ReferenceEquals(_pending, attempt)) return;
        _pending = null;
        StandIn.Trace.Write($"claim of {Name} failed (attempt {attempt.Attempt})");
    }

    /// <summary>Steps 1 and 4: opening, then the host's verification of an installed attempt.</summary>
    internal void Step(float now)
    {
        if (!IsReady && !IsWithdrawn && now >= ReadyAt)
        {
            IsReady = true;
            StandIn.Trace.Write($"claimable open: {Name}");
            Spec.Opened?.Invoke();
        }
        if (_pending is not { } p) return;
        if (now - p.StartedAt > ClaimSeconds) { Cancel(p, "the claim timed out"); return; }
        if (!p.IsInstalled || !StandIn.World.IsHost) return;
        var verdict = Spec.HostVerify?.Invoke(p.Claimant) ?? ClaimVerdict.Accept(Guid.Empty);
        if (verdict.Kind == ClaimVerdictKind.Refuse) Cancel(p, verdict.Reason);
        else if (verdict.Kind == ClaimVerdictKind.Accept) Commit(p, verdict.Token);
    }

    void Cancel(ClaimInstall p, string reason)
    {
        _pending = null;
        p.End();
        StandIn.Trace.Write($"claim of {Name} cancelled: {reason}");
        Spec.Cancelled?.Invoke(reason);
    }

    void Commit(ClaimInstall p, Guid token)
    {
        _pending = null;
        p.End();
        IsTaken = true;
        OrdnanceDelivery.Claimables.Remove(this);
        ulong player = p.Claimant.Owner.Lookup;
        StandIn.Trace.Write($"claim of {Name} committed to player {player}");
        Spec.Committed?.Invoke(new ClaimResult(player, p.Attempt, player == StandIn.World.LocalPlayer.Owner.Lookup, token));
    }
}

public static partial class OrdnanceApi
{
    /// <summary>Host side: the local player presses Use; the nearest open claimable within reach is claimed
    /// (the protocol at the top of this file). True when a claim attempt started.</summary>
    public static bool UseNearest(Vector3 from, float reach)
    {
        OrdnanceClaimable? nearest = null;
        float best = 0f;
        foreach (var c in OrdnanceDelivery.Claimables)
        {
            if (!c.Usable) continue;
            float d = Vector3.Distance(from, c.Position);
            if (nearest is null ? d <= reach : d < best) { best = d; nearest = c; }
        }
        if (nearest is null)
        {
            StandIn.Trace.Write($"nothing to use within {reach:0.##} m");
            return false;
        }
        return nearest.Use(StandIn.World.LocalPlayer);
    }
}
