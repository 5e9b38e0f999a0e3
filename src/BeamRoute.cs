namespace ForgeOrdnanceArsenal;

/// <summary>What one <see cref="BeamRoute.Step{T}"/> did.</summary>
public enum RouteStep { Moving, Done, Blocked }

/// <summary>Whether the straight segment from a to b is blocked.</summary>
public interface IBlocker
{
    bool Blocked(float ax, float ay, float az, float bx, float by, float bz);
}

/// <summary>Whether the candidate at an index can be reached.</summary>
public interface IReach
{
    bool Reaches(int index);
}

/// <summary>
/// A bounded route of points, with the position it was created at.
/// </summary>
public sealed class BeamRoute
{
    /// <summary>
    /// Each point's coordinates sit at the same index in the three arrays, and indexes below Count
    /// are the only ones in use.
    /// </summary>
    public const int Capacity = 48;
    private readonly float[] _x = new float[Capacity];
    private readonly float[] _y = new float[Capacity];
    private readonly float[] _z = new float[Capacity];
    private int _count;
    private int _next;

    public float X, Y, Z;
    public float Moved;

    public BeamRoute(float x, float y, float z) { X = x; Y = y; Z = z; }

    public int Count => _count;
    public void Begin() { _count = 0; _next = 0; }

    /// <summary>
    /// Refuses the point once Capacity of them are in, and empties the
    /// route.
    /// </summary>
    public bool Add(float x, float y, float z)
    {
        // A full route is emptied as well as refused, so the next Add starts again at index zero.
        if (_count == Capacity) { Begin(); return false; }
        _x[_count] = x;
        _y[_count] = y;
        _z[_count] = z;
        _count++;
        return true;
    }

    /// <summary>
    /// Walks X, Y and Z up to distance along the points added since Begin, setting Moved to the
    /// distance covered. Stops short, without moving past, where the blocker reports the stretch it
    /// would walk blocked; Done once the last point is reached.
    /// </summary>
    public RouteStep Step<T>(float distance, ref T blocker) where T : IBlocker
    {
        Moved = 0f;
        for (; _next < _count; _next++)
        {
            float dx = _x[_next] - X, dy = _y[_next] - Y, dz = _z[_next] - Z;
            float length = System.MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            // A part-walked segment is finished from where the route stands; only the stretch
            // walked in this step is asked about.
            float share = length <= distance - Moved ? 1f : (distance - Moved) / length;
            if (length * share > 0f && blocker.Blocked(X, Y, Z, X + dx * share, Y + dy * share, Z + dz * share))
                return RouteStep.Blocked;
            X += dx * share; Y += dy * share; Z += dz * share;
            Moved += length * share;
            if (share < 1f) return RouteStep.Moving;
        }
        return RouteStep.Done;
    }
}
