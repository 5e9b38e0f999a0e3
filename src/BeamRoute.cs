namespace ForgeOrdnanceArsenal;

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
}
