// Stand-in for ForgeVisual's trails and beams; plain: a trail keeps its head and counts its puffs, a beam keeps the end it was last shown to.
using System.Collections.Generic;
using UnityEngine;

namespace ForgeVisual;

/// <summary>How a trail looks: a ribbon behind the head, puffs shed along the way, a flame and a glow at the head.</summary>
public sealed partial class TrailStyle
{
    public int RibbonPoints { get; set; }
    public float RibbonStep { get; set; }
    public float RibbonWidth { get; set; }
    public float RibbonTaper { get; set; }
    public Color RibbonHead { get; set; }
    public Color RibbonTail { get; set; }
    public FxBlend RibbonBlend { get; set; }
    public TrailPuff[]? Puffs { get; set; }
    public SpriteSheet? Flame { get; set; }
    public float FlameFps { get; set; }
    public float FlameSize { get; set; }
    public float FlameAspect { get; set; }
    public float FlameGrowth { get; set; }
    public Color FlameColour { get; set; }
    public SpriteSheet? Glow { get; set; }
    public float GlowSize { get; set; }
    public Color GlowColour { get; set; }
    public float HeadBack { get; set; }
    public float Flicker { get; set; }
}

/// <summary>Puffs a trail sheds: PerSecond of them while it moves.</summary>
public sealed partial class TrailPuff
{
    public SpriteSheet? Sheet { get; set; }
    public float PerSecond { get; set; }
    public Vector3 Offset { get; set; }
    public float Size { get; set; }
    public float SizeJitter { get; set; }
    public float SizeEnd { get; set; }
    public float Life { get; set; }
    public float LifeJitter { get; set; }
    public float Spread { get; set; }
    public Vector3 Velocity { get; set; }
    public Vector3 VelocityJitter { get; set; }
    public float Drag { get; set; }
    public bool Flip { get; set; }
    public float Spin { get; set; }
    public Color Colour0 { get; set; }
    public Color Colour1 { get; set; }
}

/// <summary>A rented trail: follows its head until ended.</summary>
public sealed partial class Trail
{
    readonly float[] _owed;
    float _lastMoved;

    public TrailStyle Style { get; }
    public Vector3 Head { get; private set; }
    public bool Alive { get; private set; } = true;
    /// <summary>Puffs shed so far (emitted into the sprite pool when the style has a sheet).</summary>
    public int PuffsShed { get; private set; }

    internal Trail(Vector3 at, TrailStyle style)
    {
        Style = style; Head = at; _lastMoved = Time.time;
        _owed = new float[style.Puffs?.Length ?? 0];
    }

    public void Move(Vector3 to, float progress)
    {
        if (!Alive) return;
        float now = Time.time, dt = Mathf.Max(0f, now - _lastMoved);
        _lastMoved = now;
        Head = to;
        var puffs = Style.Puffs;
        if (puffs is null) return;
        for (int i = 0; i < puffs.Length; i++)
        {
            var p = puffs[i];
            if (p is null) continue;
            _owed[i] += p.PerSecond * dt;
            for (; _owed[i] >= 1f; _owed[i] -= 1f)
            {
                PuffsShed++;
                if (p.Sheet is null) continue;
                var life = p.Life * (1f + p.LifeJitter * SpritePool.Range(-1f, 1f));
                var size = p.Size * (1f + p.SizeJitter * SpritePool.Range(-1f, 1f));
                var s = SpriteSpawn.Of(p.Sheet, SpriteFace.Billboard, to + p.Offset, life, size, size * p.SizeEnd, p.Colour0, p.Colour1);
                var j = p.VelocityJitter;
                s.Velocity = p.Velocity + new Vector3(j.x * SpritePool.Range(-1f, 1f), j.y * SpritePool.Range(-1f, 1f), j.z * SpritePool.Range(-1f, 1f));
                s.Drag = p.Drag; s.Spin = p.Spin; s.Flip = p.Flip;
                SpritePool.Emit(ref s);
            }
        }
    }

    public void End()
    {
        if (!Alive) return;
        Alive = false;
        Trails.Out.Remove(this);
        StandIn.Trace.Write($"trail ended at {VisualLog.At(Head)} ({PuffsShed} puffs)");
    }
}

public static partial class Trails
{
    /// <summary>How many trails may be out at once; more rents are declined.</summary>
    public const int Capacity = 64;
    internal static readonly List<Trail> Out = new();

    /// <summary>A trail starting at a point; null when every trail is out or no style is given.</summary>
    public static Trail? Rent(Vector3 at, TrailStyle style)
    {
        if (style is null || Out.Count >= Capacity) return null;
        var trail = new Trail(at, style);
        Out.Add(trail);
        StandIn.Trace.Write($"trail rented at {VisualLog.At(at)}");
        return trail;
    }
}

/// <summary>How a beam looks: a core and a glow, and whether it stands as a column.</summary>
public sealed partial class BeamStyle
{
    public float CoreWidth { get; set; }
    public float CorePerMetre { get; set; }
    public float GlowWidth { get; set; }
    public float CoreOpacity { get; set; }
    public float GlowOpacity { get; set; }
    public bool Column { get; set; }
}

/// <summary>A created beam: shown between two points each frame, until released.</summary>
public sealed partial class Beam
{
    public Vector3 To { get; private set; }
    public bool Released { get; private set; }
    public float Opacity { get; set; } = 1f;
    public float Width { get; set; } = 1f;
    public Color Hot { get; set; }
    public float CoreScale { get; set; } = 1f;
    public float GlowWidthScale { get; set; } = 1f;

    internal Beam(Color colour) => Hot = colour;

    public void Show(Vector3 from, Vector3 to)
    {
        if (Released) return;
        To = to;
    }

    public void Release()
    {
        if (Released) return;
        Released = true;
        Beams.Out.Remove(this);
        StandIn.Trace.Write($"beam released at {VisualLog.At(To)}");
    }
}

public static partial class Beams
{
    public const int Capacity = 32;
    internal static readonly List<Beam> Out = new();

    /// <summary>A new beam in a colour; null when every beam is out or no style is given.</summary>
    public static Beam? Create(Color colour, BeamStyle style)
    {
        if (style is null || Out.Count >= Capacity) return null;
        var beam = new Beam(colour);
        Out.Add(beam);
        StandIn.Trace.Write("beam created");
        return beam;
    }
}
