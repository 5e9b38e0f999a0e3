using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnanceArsenal;

/// <summary>
/// Trail styles for launched shells: a warm additive ribbon with grey smoke
/// puffs, lighter for the grenade and heavier for the rocket. Styles are built
/// the first time a trail is wanted and shared after: neither carries
/// per-flight state.
/// </summary>
static class ShellTrails
{
    static TrailStyle _grenade;
    static TrailStyle _rocket;

    internal static ForgeVisual.Trail Rent(Vector3 at, bool rocket)
    {
        var sheets = ArsenalArt.Sheets;
        // Each style is built once and shared. The smoke sheet is read at that first build and
        // kept.
        var style = rocket ? _rocket ??= new TrailStyle
        {
            RibbonPoints = 30, RibbonStep = 0.02f, RibbonWidth = 0.22f, RibbonTaper = 0.08f,
            RibbonHead = new Color(1f, 0.85f, 0.55f, 0.95f), RibbonTail = new Color(1f, 0.45f, 0.15f, 0f),
            RibbonBlend = FxBlend.Additive,
            Puffs = new[]
            {
                Smoke(sheets?.Smoke, 26, 0.5f, 3f, 1.8f, 0.45f),
            }
        }
        : _grenade ??= new TrailStyle
        {
            RibbonPoints = 26, RibbonStep = 0.02f, RibbonWidth = 0.1f, RibbonTaper = 0.06f,
            RibbonHead = new Color(1f, 0.9f, 0.7f, 0.8f), RibbonTail = new Color(0.9f, 0.6f, 0.3f, 0f),
            RibbonBlend = FxBlend.Additive,
            Puffs = new[]
            {
                Smoke(sheets?.Smoke, 18, 0.3f, 2.4f, 1.3f, 0.3f)
            }
        };
        return Trails.Rent(at, style);
    }

    /// <summary>
    /// The rocket emits 26 puffs a second, growing from 0.5 to 3 over 1.8 s. The grenade emits 18,
    /// growing from 0.3 to 2.4 over 1.3 s. Size and life vary by 25%.
    /// </summary>
    static TrailPuff Smoke(SpriteSheet sheet, float perSecond, float size, float end, float life, float alpha) => new()
    {
        Sheet = sheet, PerSecond = perSecond,
        Size = size, SizeJitter = 0.25f, SizeEnd = end,
        Life = life, LifeJitter = 0.25f, Spread = 0.04f,
        Velocity = new Vector3(0f, 0.25f, 0f), VelocityJitter = new Vector3(0.15f, 0.1f, 0.15f),
        Drag = 0.8f, Spin = 0.6f,
        Colour0 = new Color(0.62f, 0.6f, 0.58f, alpha), Colour1 = new Color(0.45f, 0.44f, 0.43f, 0f)
    };
}
