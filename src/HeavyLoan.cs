namespace ForgeOrdnanceArsenal;

/// <summary>How a loan ended; None while it runs.</summary>
public enum LoanEnd { None = 0, Down, Dropped, Empty }

/// <summary>
/// A weapon lent to the client: it runs until the holder is down, drops
/// it, or it is empty after settling from the pickup.
/// </summary>
public sealed class HeavyLoan
{
    /// <summary>Emptiness is not judged before this long after the start.</summary>
    public const float SettleSeconds = 1.5f;
    public LoanEnd Ended { get; private set; }
    public float StartedAt { get; }
    public HeavyLoan(float startedAt) => StartedAt = startedAt;

    public LoanEnd Update(float now, int clip, int reserve, bool dropPressed, bool down)
    {
        // Once ended, a loan reports None, so the end is seen only once.
        if (Ended != LoanEnd.None) return LoanEnd.None;
        // Down takes priority over a drop, and both take priority over emptiness.
        if (down) Ended = LoanEnd.Down;
        else if (dropPressed) Ended = LoanEnd.Dropped;
        else if (now - StartedAt >= SettleSeconds && clip <= 0 && reserve <= 0) Ended = LoanEnd.Empty;
        return Ended;
    }
}

/// <summary>
/// The host's budget and cadence for a launcher in a loanee's hand.
/// Shots are admitted by the loan's identity, a rising sequence and a
/// declared origin within reach; refused shots spend no budget.
/// </summary>
internal sealed class LauncherLoan
{
    internal const float OriginTolerance = 2.4f;
    internal readonly HeavyWeaponSpec Spec;
    internal readonly uint GearChecksum;
    internal int Remaining { get; private set; }
    private readonly float _interval;
    private float _nextShot;
    private uint _lastShot;
    internal readonly System.Guid Identity;

    /// <summary>A new loan draws its identity; one adopted from a shot keeps the shot's.</summary>
    internal LauncherLoan(HeavyWeaponSpec spec, uint gearChecksum, int ammunition, float interval, float createdAt, System.Guid identity = default)
    {
        if (spec.Grenade == null || ammunition <= 0 || !float.IsFinite(interval) || interval <= 0 || !float.IsFinite(createdAt)) throw new System.ArgumentException("Invalid host launcher budget or cadence.");
        Spec = spec;
        GearChecksum = gearChecksum;
        Remaining = ammunition;
        _interval = interval;
        _nextShot = createdAt;
        Identity = identity == System.Guid.Empty ? System.Guid.NewGuid() : identity;
    }

    internal bool TrySchedule(System.Guid identity, uint sequence, float now, float originDistanceSquared, out float delay, out string reason)
    {
        delay = 0;
        reason = identity != Identity ? "wrong loan identity"
            : sequence == 0 || sequence <= _lastShot ? "stale shot identity"
            : !(originDistanceSquared <= OriginTolerance * OriginTolerance) || !float.IsFinite(originDistanceSquared) ? "origin outside host-observed reach"
            : !float.IsFinite(now) || now < 0 ? "invalid host time"
            : Remaining <= 0 ? "loan ammunition exhausted" : "";
        if (reason.Length != 0) return false;
        // A shot arriving early is not refused. It is delayed until the cadence allows, so bursts
        // queue at one interval apart.
        float fireAt = System.Math.Max(now, _nextShot);
        float next = fireAt + _interval;
        if (!float.IsFinite(fireAt) || !float.IsFinite(next))
        {
            reason = "fire schedule overflowed";
            return false;
        }
        // Budget and sequence are taken only after every check has passed.
        Remaining--;
        _lastShot = sequence;
        _nextShot = next;
        delay = fireAt - now;
        return true;
    }
}
