using System.Collections.Generic;

/// <summary>
/// The recolourable colours of each skin's sprites, keyed "body:&lt;skinId&gt;" or
/// "weapon:&lt;skinId&gt;". The colours are measured from the skin sprites; no skin has its table
/// here, so an unlisted skin keeps its own colours (SkinDyeCache prepares nothing for it).
/// </summary>
public static class SkinDyeTable
{
    public static readonly IReadOnlyDictionary<string, SkinDye.Colour[]> Palettes =
        new Dictionary<string, SkinDye.Colour[]>();
}
