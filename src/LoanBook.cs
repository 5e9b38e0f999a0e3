using System;
using System.Collections.Generic;

namespace ForgeOrdnanceArsenal;

/// <summary>
/// Which player is lent a weapon, by which summoner's throw and attempt,
/// and whether the loan's ammunition is stashed.
/// </summary>
public sealed class LoanBook
{
    /// <summary>player -> (summoner, throw id, attempt).</summary>
    readonly Dictionary<ulong, (ulong Summoner, uint ThrowId, uint Attempt)> _loans = new();
    /// <summary>player -> whether an unmarked observation was seen since the stash.</summary>
    readonly Dictionary<ulong, bool> _stashed = new();

    public void Commit(ulong summoner, uint throwId, ulong player, uint attempt) => _loans[player] = (summoner, throwId, attempt);

    public bool Release(ulong summoner, uint throwId, ulong player, uint attempt)
    {
        // Only the exact throw and attempt that committed the loan can release it, so a stale
        // release cannot end a newer loan.
        if (!_loans.TryGetValue(player, out var loan) || loan != (summoner, throwId, attempt)) return false;
        _stashed.Remove(player);
        return _loans.Remove(player);
    }

    /// <summary>Marks the loan's ammunition as being put away.</summary>
    public bool Stash(ulong summoner, uint throwId, ulong player, uint attempt)
    {
        if (!_loans.TryGetValue(player, out var loan) || loan != (summoner, throwId, attempt)) return false;
        // TryAdd keeps an earlier unmarked sighting if Stash is repeated.
        _stashed.TryAdd(player, false);
        return true;
    }

    public bool IsStashed(ulong player) => _stashed.ContainsKey(player);

    /// <summary>Whether the player is lent a weapon.</summary>
    public bool HasLoan(ulong player) => _loans.ContainsKey(player);
    public bool Any => _loans.Count != 0;

    /// <summary>One observation of one loaned player's suit; says whether it is stashed.</summary>
    public bool Observe(ulong player, bool marked)
    {
        // For players not being stashed, the observation's own mark decides.
        if (!_stashed.TryGetValue(player, out bool sawUnmarked)) return marked;
        // The stash clears only after an unmarked sighting is followed by a marked one. Until then
        // the player counts as stashed.
        if (!marked) _stashed[player] = true;
        else if (sawUnmarked) _stashed.Remove(player);
        return true;
    }

    /// <summary>Drops every loan whose player is no longer borrowing.</summary>
    internal void ReconcileLoans(Func<ulong, bool> isStillBorrowing, Action<ulong> released)
    {
        List<ulong>? departed = null;
        foreach (var loan in _loans)
            if (!isStillBorrowing(loan.Key)) (departed ??= new()).Add(loan.Key);
        if (departed == null) return;
        foreach (var player in departed) { _loans.Remove(player); _stashed.Remove(player); released(player); }
    }

    public void Clear() { _loans.Clear(); _stashed.Clear(); }
}
