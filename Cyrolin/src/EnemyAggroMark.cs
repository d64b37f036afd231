/*
 * Shows or hides an aggro box and a frame on an enemy plate. When the box turns on, it pops
 * through scales 1.35, 1.15 and 1 in 0.083-second steps.
 */
using System.Collections;
using UnityEngine;

// Aggro box beside the enemy name plus the frame; the box pops in when shown.
public class EnemyAggroMark : MonoBehaviour
{
    public SpriteRenderer Box;
    public GameObject Frame;

    const float Gap = 0.03f;
    const float PopStep = 0.083f;
    static readonly float[] PopScales = { 1.35f, 1.15f, 1f };
    static WaitForSeconds _popWait;
    Coroutine _pop;

    public void Show(bool box, bool frame) {
        if (Frame != null && Frame.activeSelf != frame)
            Frame.SetActive(frame);
        // Returning when the box is already in the requested state keeps a running pop from
        // restarting.
        if (Box == null || Box.gameObject.activeSelf == box) return;
        if (_pop != null) {
            StopCoroutine(_pop);
            _pop = null;
        }
        // A stopped pop could leave the box enlarged, so the scale is reset first.
        Box.transform.localScale = Vector3.one;
        Box.gameObject.SetActive(box);
        if (box && isActiveAndEnabled)
            _pop = StartCoroutine(Pop());
    }

    // Puts the box just left of the name.
    public void PlaceBox(float nameWidth, float y) {
        if (Box == null || Box.sprite == null) return;
        // With nameWidth 2 and sprite extents.x 0.1, x = -1 - 0.03 - 0.1 = -1.13, leaving a 0.03
        // gap left of a centred name.
        Box.transform.localPosition = new Vector3(-nameWidth * 0.5f - Gap - Box.sprite.bounds.extents.x, y, 0f);
    }

    IEnumerator Pop() {
        // One WaitForSeconds is shared by every instance.
        if (_popWait == null) _popWait = new WaitForSeconds(PopStep);
        foreach (float scale in PopScales) {
            Box.transform.localScale = new Vector3(scale, scale, 1f);
            yield return _popWait;
        }
        _pop = null;
    }
}
