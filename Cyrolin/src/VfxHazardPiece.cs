using UnityEngine;

// One named animation of a hazard's effect record, drawn from the atlases of its parts by its own clock.
public sealed class VfxHazardPiece
{
    // Part names in layer order; the fifth is the additive light overlay.
    private static readonly string[] PartNames = { "ground", "back", "front", "above", "light" };

    // Each part's own layer, with the light drawn on the front layer.
    private static readonly VfxHazardCanvas.Layer[] PartLayers = { VfxHazardCanvas.Layer.Ground, VfxHazardCanvas.Layer.Back, VfxHazardCanvas.Layer.Front, VfxHazardCanvas.Layer.Above, VfxHazardCanvas.Layer.Front };

    public enum Mode : byte
    {
        Loop = 0,   // repeats
        Once = 1,   // gone after the last frame
        Stretch = 2 // the frames spread once across Length
    }

    public struct Request
    {
        public int Row;
        public Mode Clock;
        public float Age;     // seconds since this view began, negative before
        public float Length;  // stretch only: seconds across
        public int StartFrame;
        public int FrameCount; // zero: all the piece's frames
        public VfxHazardCanvas.Pose Pose;
        public VfxHazardCanvas.Layer SingleLayer; // only a front-only piece is drawn on it
    }

    public readonly VfxDef Def;
    public readonly VfxPieceDef Piece;

    private readonly byte parts;
    private readonly Sprite[][] cache;

    private VfxHazardPiece(VfxDef def, VfxPieceDef piece)
    {
        Def = def;
        Piece = piece;
        // If no entry exists for "id@name", parts stays 0 and the piece draws nothing.
        VfxTable.PIECE_PARTS.TryGetValue(def.Id + '@' + piece.Name, out parts);
        // One sprite array per part and row, laid out part-major.
        cache = new Sprite[PartNames.Length * piece.Rows][];
    }

    public int Frames
    {
        get { return Piece.Frames; }
    }

    public static VfxHazardPiece Find(VfxDef def, string pieceName)
    {
        if (def == null || def.Pieces == null) return null;
        for (int i = 0; i < def.Pieces.Length; i++)
        {
            if (def.Pieces[i].Name == pieceName)
            {
                return new VfxHazardPiece(def, def.Pieces[i]);
            }
        }
        return null;
    }

    // Draws the current frame; returns false once a one-shot piece is over.
    public bool Draw(VfxHazardCanvas canvas, in Request request)
    {
        // Before its start the piece draws nothing but still reports itself as running.
        if (request.Age < 0f) return true;

        int frame = FrameOf(request);
        if (frame < 0) return false;

        int row = Mathf.Clamp(request.Row, 0, Piece.Rows - 1);
        // When front is the only non-light part, every part, light included, goes on the request's
        // single layer.
        bool singleCut = (parts & ~VfxDef.Bit(VfxPart.LIGHT)) == VfxDef.Bit(VfxPart.FRONT);
        for (int part = 0; part < PartNames.Length; part++)
        {
            // Bit n of parts selects PartNames[n].
            if ((parts & (1 << part)) == 0) continue;

            Sprite[] sprites = SpritesOf(part, row);
            // A part with fewer frames than asked is skipped, not clamped.
            if (sprites == null || frame >= sprites.Length) continue;

            canvas.Quad(sprites[frame], request.Pose, singleCut ? request.SingleLayer : PartLayers[part], part == 4);
        }
        return true;
    }
    // The frame for the request's clock, on the record's millisecond unit; -1 once a one-shot has run out.
    private int FrameOf(in Request request)
    {
        int frameCount = request.FrameCount > 0 ? request.FrameCount : Piece.Frames;
        int local;
        switch (request.Clock)
        {
            case Mode.Once:
                // Example: with Ms 80 and age 0.5 s, the frame is 6; with 6 frames that means the
                // piece is over.
                local = (int)(request.Age * 1000f / Mathf.Max(1, Piece.Ms));
                if (local >= frameCount) return -1;
                break;
            case Mode.Stretch:
                // Example: with Length 2 s and 8 frames, age 1.5 s gives frame 6. Any age at or
                // past Length stays on frame 7.
                local = Mathf.Min(frameCount - 1, (int)(request.Age / Mathf.Max(0.001f, request.Length) * frameCount));
                break;
            default:
                // Ms is floored at 1 so a zero cannot divide.
                local = ((int)(request.Age * 1000f / Mathf.Max(1, Piece.Ms))) % frameCount;
                break;
        }
        // The offset is added after wrapping, so frames run from StartFrame to StartFrame + count
        // - 1.
        return request.StartFrame + local;
    }

    private Sprite[] SpritesOf(int part, int row)
    {
        int index = part * Piece.Rows + row;
        if (cache[index] != null) return cache[index];

        cache[index] = VfxLibrary.PieceFrames(Def, Piece, PartNames[part], row);
        return cache[index];
    }
}
