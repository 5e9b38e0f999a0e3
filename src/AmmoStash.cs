namespace ForgeOrdnanceArsenal;

/// <summary>
/// A weapon's ammunition pool and clip.
/// </summary>
public sealed record AmmoStash(float Pool, int Clip);
