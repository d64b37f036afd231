public static partial class VfxTable {

    public const int NUMBER_DENSITY = 2;
    public const int NUMBER_OUTLINE_PX = 1;

    /// <summary>
    /// Every VFX, in ordinal order of Id.
    /// </summary>
    public static readonly VfxDef[] ALL;

    /// <summary>
    /// Part number of each piece, keyed by the piece's id.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<string, byte> PIECE_PARTS;

    /// <summary>
    /// Filled from ALL on the first call to Find and null until then, so the map holds ALL as it
    /// stood at that first lookup.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, VfxDef> _byId;

    /// <summary>
    /// Looks a VFX up by its id, or returns null when there is none.
    /// </summary>
    public static VfxDef Find(string id) {
        VfxDef e;
        if (_byId == null) {
            // Sized to ALL.Length so filling it never needs to grow the table.
            _byId = new System.Collections.Generic.Dictionary<string, VfxDef>(ALL.Length);
            foreach (VfxDef h in ALL) {
                // The indexer is used rather than Add, so a repeated id keeps the later entry in
                // ALL instead of throwing.
                _byId[h.Id] = h;
            }
        }
        // The default string comparer matches ids exactly, case included, so "00-Aurora-Fall"
        // finds nothing. A null id makes TryGetValue throw ArgumentNullException rather than
        // return null.
        if (!_byId.TryGetValue(id, out e)) {
            return null;
        }
        return e;
    }
}
