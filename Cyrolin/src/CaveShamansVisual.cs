/*
 * Registers three map visual ids with NewMapBehaviourVisuals before the first scene loads; each
 * callback builds a VFX spot on the enemy and calls Toggle. Toggle keeps one CaveShamansVisual per
 * enemy, recording the visual id it started and its VFX handle, so a later call can stop that
 * glow.
 */
using UnityEngine;
/// <summary>Glow effects for the cave shaman encounter's map visuals: a rarity
/// ring on the shaman, and a heat glow while casting and on raised units.</summary>
public sealed class CaveShamansVisual : MonoBehaviour
{
  public const int VISUAL_SHAMAN = 70;
  public const int VISUAL_CASTING = 71;
  public const int VISUAL_RAISED = 72;
  const string RARITY_GLOW = "lo_rarity";
  const string HEAT_GLOW = "st_burn";
  const int GOLD_ROW = 4;
  static bool _added;
  int value;
  VfxHandle glow;
  [RuntimeInitializeOnLoadMethod (RuntimeInitializeLoadType.BeforeSceneLoad)]
  static void Attach ()
  {
    // Stops the callbacks from being registered twice.
    if (_added) return;
    _added = true;
    NewMapBehaviourVisuals.Register (VISUAL_SHAMAN, (enemy, on) => Toggle (enemy, on, VISUAL_SHAMAN, new VfxSpot {
      Follow = enemy.transform,
      Anchor = VfxAnchor.Body,
      Row = GOLD_ROW,
    }, RARITY_GLOW));
    NewMapBehaviourVisuals.Register (VISUAL_CASTING, (enemy, on) => Toggle (enemy, on, VISUAL_CASTING, new VfxSpot {
      Follow = enemy.transform,
      Anchor = VfxAnchor.Body,
      PartMask = VfxDef.Bit (VfxPart.Base),
      Scale = 1.2f,
    }, HEAT_GLOW));
    NewMapBehaviourVisuals.Register (VISUAL_RAISED, (enemy, on) => Toggle (enemy, on, VISUAL_RAISED, new VfxSpot {
      Follow = enemy.transform,
      Anchor = VfxAnchor.Body,
      PartMask = VfxDef.Bit (VfxPart.Base),
      Scale = 0.6f,
    }, HEAT_GLOW));
  }
  static void Toggle (GameObject enemy, bool on, int value, VfxSpot spot, string id)
  {
    if (enemy == null) return;
    CaveShamansVisual held = enemy.GetComponent<CaveShamansVisual> ();
    if (held == null) held = enemy.AddComponent<CaveShamansVisual> ();
    // Only the glow recorded for this same value is stopped, so turning it on again restarts it; a
    // value of 0 means nothing is recorded.
    if (held.value == value) {
      VfxPlayer.Instance.Stop (held.glow, true);
      held.value = 0;
    }
    if (!on) return;
    held.glow = VfxPlayer.Instance.Play (id, spot, -1f);
    held.value = value;
  }
}
