/*
 * Drives a node's SpriteRenderer from frame arrays loaded out of one atlas. Show picks the sheet
 * by skill and material, loads the idle, half, glint, strike, spawn and vanish clips, then starts
 * the spawn clip, which settles into an idle loop. ShowAction and Vanish stop the running playback
 * coroutine before starting their own, so one clip at a time writes the sprite. The remaining
 * count in yields decides which idle art and tint the node rests on. When no full idle frames
 * load, the node shows the material icon, strikes are skipped and the takedown only clears the
 * picture.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.U2D;

/// <summary>Paints a resource node's art and plays its spawn, strike and takedown clips. It is
/// the client-side counterpart to GatheringNode. Frames are loaded from the atlas by sheet and
/// clip name. A node with no art shows its material icon instead.</summary>
public sealed class GatheringNodeVisual : MonoBehaviour
{
    const string FallbackOreSheet = "ore_tin";

    [SerializeField] SpriteRenderer picture;
    [SerializeField] SpriteAtlas atlas;

    public SpriteRenderer Picture => picture;
    public SpriteAtlas Atlas => atlas;
    public Color RestingColor { get; private set; } = Color.white;

    const string GlintClip = "glint";
    /// <summary>Seconds between glints on a mining node resting at its visual yield limit.</summary>
    const float GlintInterval = 4f;
    static readonly WaitForSeconds OreActionFrame = new WaitForSeconds(1f / 12f);
    static readonly WaitForSeconds HerbActionFrame = new WaitForSeconds(0.1f);
    static readonly WaitForSeconds SpawnFrame = new WaitForSeconds(0.125f);
    static readonly WaitForSeconds SwayFrame = new WaitForSeconds(0.5f);
    static readonly WaitForSeconds GlintPause = new WaitForSeconds(GlintInterval);
    static readonly Color LastHitTint = new Color(0.8f, 0.76f, 0.72f);

    GatheringNodeKind kind;
    Sprite[] full;
    Sprite[] half;
    Sprite[] glint;
    Sprite[] action;
    Sprite[] spawn;
    Sprite[] vanish;
    Coroutine playback;
    int yields;

    public void Show(GatheringNodeKind nodeKind, int remaining)
    {
        kind = nodeKind;
        yields = remaining;

        var sheet = SheetName(kind.Skill, kind.Item.ToString());
        var mining = kind.Skill == ProfessionSkill.Mining;
        // Non-mining idles load two frames so PlayThenIdle can sway between them, while mining
        // idles load one. A null result means this sheet has no such clip.
        full = Load(sheet, kind.Clips[0], mining ? 1 : 2);

        if (full == null)
        {
            picture.sprite = MaterialsView.Icon(kind.Item);
            return;
        }

        // Only mining nodes get a half-yield idle and a glint. For the others these stay null, so
        // PlayThenIdle rests on full art with no tint and no glint.
        half = mining ? Load(sheet, kind.Clips[1], 1) : null;
        glint = mining ? Load(sheet, GlintClip, 1) : null;
        action = Load(sheet, kind.ActionClip, 3);
        spawn = Load(sheet, kind.SpawnClip, 4);
        vanish = Load(sheet, kind.VanishClip, 3);
        // The handle is kept so ShowAction and Vanish can stop this clip before starting theirs.
        playback = StartCoroutine(PlayThenIdle(spawn, SpawnFrame));
    }

    public void ShowAction(int remaining)
    {
        yields = remaining;
        if (full == null) return;

        // Stopping first keeps an unfinished spawn or idle loop from overwriting the strike
        // frames.
        if (playback != null) StopCoroutine(playback);
        playback = StartCoroutine(PlayThenIdle(
            action, kind.Skill == ProfessionSkill.Mining ? OreActionFrame : HerbActionFrame));
    }

    public void Vanish()
    {
        // The tree-fall sound plays before any art check, so it sounds even when there are no
        // vanish frames.
        if (GatheringFeel.IsTreeNode(kind)) GameAudio.Play("action_tree_fall", transform.position);

        if (playback != null) StopCoroutine(playback);

        if (vanish == null)
        {
            picture.sprite = null;
            return;
        }

        // With worldPositionStays true the sprite keeps its place once detached. PlayVanish then
        // destroys this object at the end of the clip.
        transform.SetParent(null, true);

        StartCoroutine(PlayVanish());
    }

    Sprite[] Load(string sheet, string clip, int count)
        => list_of_resourcesDB.GetGatheringNodeFrames(atlas, sheet, clip, count);

    /// <summary>Plays the given frames once at that pace and then settles on the node's idle for
    /// its yield.</summary>
    IEnumerator PlayThenIdle(Sprite[] frames, WaitForSeconds delay)
    {
        if (frames != null)
            foreach (var frame in frames)
            {
                picture.sprite = frame;
                yield return delay;
            }

        // Example: with a limit of 3 and 3 yields left, poor is true, the tint is white and the
        // full idle shows. With 1 yield left and half art loaded, the node rests on the half idle
        // with LastHitTint.
        var limit = GatheringNodeKinds.VisualYieldLimit(kind, CodeSwitches.MiningRound3On);
        var poor = yields >= limit;

        // The tint is used only when the count is below the limit, exactly one yield is left and
        // half art exists. Otherwise it is white.
        RestingColor = poor || yields != 1 || half == null ? Color.white : LastHitTint;
        picture.color = RestingColor;

        var idle = poor || half == null ? full : half;
        // The idle loops never end, so this coroutine runs until ShowAction or Vanish stops it.
        picture.sprite = idle[0];
        if (idle.Length > 1)
            while (true)
            {
                yield return SwayFrame;
                picture.sprite = idle[1];
                yield return SwayFrame;
                picture.sprite = idle[0];
            }
        // This is reached only for a single-frame idle, because the sway loop above never exits.
        // It glints only when the count sits exactly at the limit.
        if (yields == limit && glint != null)
            while (true)
            {
                yield return GlintPause;
                picture.sprite = glint[0];
                yield return OreActionFrame;
                picture.sprite = idle[0];
            }

        // This is reached only when neither loop runs, so the idle stays on its first frame.
        playback = null;
    }

    /// <summary>Plays the takedown: the action frames, if any, then the vanish frames. It then
    /// clears the picture and destroys the node's object.</summary>
    IEnumerator PlayVanish()
    {
        if (action != null)
        {
            // The takedown replays the strike at the same pace as ShowAction before the vanish
            // frames.
            var cut = kind.Skill == ProfessionSkill.Mining ? OreActionFrame : HerbActionFrame;
            foreach (var frame in action)
            {
                picture.sprite = frame;
                yield return cut;
            }
        }

        foreach (var frame in vanish)
        {
            picture.sprite = frame;
            // The vanish frames use the herb pace for every skill.
            yield return HerbActionFrame;
        }

        picture.sprite = null;
        Destroy(gameObject);
    }

    /// <summary>The sheet a node's frames are drawn from, by skill and material name. It is
    /// null where there is none.</summary>
    public static string SheetName(ProfessionSkill skill, string materialName)
    {
        // Mining maps material names to ore sheets. Unknown names give null, which makes Load find
        // nothing so the icon is shown.
        if (skill == ProfessionSkill.Mining)
        {
            switch (materialName)
            {
                case "t_ore": return FallbackOreSheet;
                case "i_ore": return "ore_iron";
                case "copper_ore": return "ore_copper";
                case "gold_nugg": return "ore_gold";
                case "andes_rock": return "ore_andesite";
                case "bismuth_ore": return "ore_bismuth";
                case "anc_ore": return "ore_ancient";
                case "tita_ore": return "ore_titanium";
                case "runite_ore": return "ore_runite";
                case "lalaz_ore": return "ore_lapis";
                case "turq_ore": return "ore_turquoise";
                case "m_ore": return "ore_meteorite";
                case "drag_ore": return "ore_dragonite";
                case "palladium_ore": return "ore_palladium";
                // These materials have no sheet of their own and borrow the fallback ore art.
                case "chromium_ore":
                case "granite_rock":
                case "manganese_ore":
                case "silver_ore":
                case "cobalt_ore":
                    return FallbackOreSheet;
                default: return null;
            }
        }

        if (skill != ProfessionSkill.Herbalism) return null;

        if (materialName == "corrosive_herbs") return "herb_marigold";
        // Example: "flax_fibre" drops its suffix and becomes "fibre_flax".
        if (materialName.EndsWith("_fibre", System.StringComparison.Ordinal))
            return "fibre_" + materialName.Substring(0, materialName.Length - "_fibre".Length);

        // Example: "desert_aloe" loses its underscores to "desertaloe", which is then shortened,
        // giving "herb_aloe".
        return "herb_" + materialName.Replace("_", "")
            .Replace("desertaloe", "aloe")
            .Replace("snowcrocus", "crocus")
            .Replace("mountainarnica", "arnica");
    }
}
