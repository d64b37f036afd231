// Another copy of VfxTable's ALL and PIECE_PARTS initialisers. It stays out of the build:
// VfxTable.2.cs fills both tables in its static constructor, and these rows need a VfxDef
// constructor and an Rgb type that nothing defines.
public static partial class VfxTable {
    /// <summary>
    /// Eleven rows in array order, each id led by its two-digit position (00 to 10) and then a slug
    /// of the display name given as the second argument, so a row's index matches its id prefix.
    /// Being readonly fixes only the array reference; code can still replace single rows at
    /// runtime.
    /// </summary>
    public static readonly VfxDef[] ALL = new VfxDef[] {
        new VfxDef("00-aurora-fall", "Aurora Fall", 70, 0, 8, 8, new Rgb(130, 40, 180), new Rgb(40, 0, 60), 0.55f, 270, 2.42f, 285, 285, 0.75f, new Rgb(200, 100, 210), new Rgb(110, 30, 140), false, false),
        new VfxDef("01-bloodsting", "Bloodsting", 0, 20, 8, 8, new Rgb(220, 30, 40), new Rgb(90, 0, 10), 0.5f, 0, 9.31f, 0, 0, 0.75f, new Rgb(255, 110, 110), new Rgb(120, 20, 25), false, false),
        new VfxDef("02-moss-and-tarnish", "Moss And Tarnish", 110, 15, 8, 8, new Rgb(120, 145, 105), new Rgb(64, 64, 64), 2.4f, 100, 0.39f, 0, 0, 0.7f, new Rgb(215, 120, 100), new Rgb(118, 66, 52), false, false),
        new VfxDef("03-gilded-glint", "Gilded Glint", 45000, 8500, 8, 8, new Rgb(205, 158, 58), new Rgb(100, 60, 10), 0.5f, 60000, 28.71f, 60000, 60000, 0.75f, new Rgb(255, 225, 120), new Rgb(140, 100, 30), false, false),
        new VfxDef("04-blue-jackpot", "Blue Jackpot", 225, 20, 40000, 40000, new Rgb(0, 90, 240), new Rgb(0, 30, 140), 0.5f, 225, 86.66f, 40000, 0, 0, new Rgb(190, 220, 255), new Rgb(0, 60, 180), true, false),
        new VfxDef("05-gold-jackpot", "Gold Jackpot", 40000, 20, 20, 40000, new Rgb(232, 250, 150), new Rgb(150, 240, 255), 0.5f, 20000, 21.56f, 0, 0, 0, new Rgb(220, 215, 60), new Rgb(190, 155, 30), true, false),
        new VfxDef("06-purple-jackpot", "Purple Jackpot", 290, 20, 40, 40000, new Rgb(115, 65, 175), new Rgb(25, 0, 90), 0.5f, 0, 1.58f, 0, 0, 0.75f, new Rgb(230, 155, 235), new Rgb(155, 80, 215), true, false),
        new VfxDef("07-red-jackpot", "Red Jackpot", 12, 20, 40, 40000, new Rgb(175, 15, 30), new Rgb(255, 190, 130), 0.5f, 0, 9.31f, 40000, 40000, 0, new Rgb(215, 50, 30), new Rgb(120, 20, 25), true, false),
        new VfxDef("08-silver-jackpot", "Silver Jackpot", 210, 20, 40000, 40, new Rgb(25, 40, 62), new Rgb(248, 246, 240), 0.5f, 0, 0.39f, 0, 0, 0.75f, new Rgb(170, 185, 205), new Rgb(70, 85, 105), true, false),
        new VfxDef("09-rainbow-jackpot", "Rainbow Jackpot", 0, 0, 40000, 10, new Rgb(220, 150, 255), new Rgb(170, 250, 245), 0.5f, 7000, 19.51f, 0, 0, 0.75f, new Rgb(255, 90, 90), new Rgb(245, 80, 120), false, true),
        new VfxDef("10-random-jackpot", "Random Jackpot", 155, 25, 90, 30, new Rgb(80, 220, 245), new Rgb(100, 220, 200), 2.4f, 60000, 14.17f, 110000, 110000, 0.75f, new Rgb(215, 155, 255), new Rgb(160, 80, 200), true, false)
    };

    /// <summary>
    /// The collection initializer calls Add for each pair, so a repeated key would throw
    /// ArgumentException while the static fields initialise instead of overwriting the earlier
    /// pair. Values run from 1 to 4 in key order, so none is 0, the byte that TryGetValue hands
    /// back for a key it lacks.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<string, byte> PIECE_PARTS = new System.Collections.Generic.Dictionary<string, byte>() {
        { "AA", 1 },
        { "BB", 2 },
        { "CC", 3 },
        { "DD", 4 }
    };
}
