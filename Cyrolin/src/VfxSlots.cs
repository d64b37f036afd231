using System.Collections.Generic;
using UnityEngine;

// The one place a pooled FX child GameObject is created -- every pool in the
// FX system borrows from here, so the total child count has a single owner.
// At the cap further requests are skipped with a throttled warning, never a
// merge or an eviction of visible work.
//
// Slots are plain GameObjects because acquire/release must also toggle
// activeSelf -- inactive children cost nothing to render.
public sealed class VfxSlots
{
    public const int PREWARM = 64;
    public const int CAP = 1024;
    const float WARNING_INTERVAL = 10f;

    readonly Transform container;
    readonly Stack<SpriteRenderer> free = new(PREWARM);
    Material defaultMaterial;
    int total;
    float nextWarning;
    int skipped;

    /// <summary>
    /// Slots ever created minus slots waiting in the pool.
    /// </summary>
    public int InUse => total - free.Count;
    public Material DefaultMaterial => defaultMaterial;

    public VfxSlots(Transform container)
    {
        this.container = container;
    }

    // Opt-in, so the caller owns prewarm timing.
    public void Prewarm()
    {
        // total counts every slot, in use or not. This tops up to 64, and a second call adds
        // nothing.
        while (total < PREWARM)
        {
            free.Push(Create());
        }
    }

    // Returns null once the cap is reached; the request is counted as skipped.
    public SpriteRenderer Acquire()
    {
        SpriteRenderer sr;
        if (free.Count > 0)
        {
            sr = free.Pop();
        }
        else if (total < CAP)
        {
            sr = Create();
        }
        else
        {
            Skip();
            return null;
        }
        ResetRenderer(sr);
        sr.gameObject.SetActive(true);
        return sr;
    }

    // Returns a slot to the pool, reset and inactive.
    public void Release(SpriteRenderer sr)
    {
        if (sr == null)
        {
            return;
        }
        ResetRenderer(sr);
        sr.gameObject.SetActive(false);
        free.Push(sr);
    }

    // Every reset is total, so a reused slot carries nothing over.
    void ResetRenderer(SpriteRenderer sr)
    {
        Transform t = sr.transform;
        t.localPosition = Vector3.zero;
        t.localRotation = Quaternion.identity;
        t.localScale = Vector3.one;
        sr.sprite = null;
        sr.color = Color.white;
        sr.enabled = true;
        sr.flipX = sr.flipY = false;
        sr.sharedMaterial = defaultMaterial;
        sr.sortingLayerID = 0;
        sr.sortingOrder = 0;
    }

    SpriteRenderer Create()
    {
        GameObject go = new GameObject("slot");
        go.transform.SetParent(container, false);
        SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
        if (defaultMaterial == null)
        {
            // Captured from the first slot, so later resets restore it after callers swap
            // materials.
            defaultMaterial = sr.sharedMaterial; // the SpriteRenderer default
        }
        go.SetActive(false);
        total++;
        return sr;
    }

    void Skip()
    {
        skipped++;
        // nextWarning starts at 0, so the first skip warns at once. Later skips are counted and
        // reported together at most every 10 s of unscaled time, which keeps running at timeScale
        // 0.
        if (Time.unscaledTime < nextWarning)
        {
            return;
        }
        nextWarning = Time.unscaledTime + WARNING_INTERVAL;
        Debug.LogWarning($"[WARNING][VfxSlots][Acquire] cap {CAP} reached, {skipped} requests skipped");
        skipped = 0;
    }
}
