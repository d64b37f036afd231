/*
 * Show sets the alpha target and either applies it at once or turns the component on so that
 * Update steps the alpha toward it each frame. SetAlpha is the only place where the tint and the
 * renderer's on/off state change.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

// Fades the gate layer over 1.5s through its tilemap alpha instead of letting
// it pop; the renderer is switched off once the layer is fully transparent.
[RequireComponent(typeof(Tilemap))]
public class VolcanoGateFade : MonoBehaviour
{
        const float FADE_SECONDS = 1.5f;

        Tilemap tilemap;
        TilemapRenderer tilemapRenderer;
        float target;

        public void Show(bool visible, bool instant)
        {
                // Update depends on these fields, so Show must run before the first Update.
                if (tilemap == null)
                {
                        tilemap = GetComponent<Tilemap>();
                        tilemapRenderer = GetComponent<TilemapRenderer>();
                }
                if (!gameObject.activeSelf) gameObject.SetActive(true);
                target = visible ? 1 : 0;
                if (instant) SetAlpha(target);
                else if (tilemapRenderer != null) tilemapRenderer.enabled = true;
                // The component runs only while a fade is in progress, and Update turns it off
                // when the target is reached.
                enabled = !instant;
        }

        void Update()
        {
                // The step is a fraction of the full 0 to 1 range. At 60 fps each frame moves the
                // alpha by about 1/90, so a full fade takes 1.5 s.
                float alpha = Mathf.MoveTowards(tilemap.color.a, target, Time.deltaTime / FADE_SECONDS);
                SetAlpha(alpha);
                if (Mathf.Approximately(alpha, target)) enabled = false;
        }

        void SetAlpha(float alpha)
        {
                Color tint = tilemap.color;
                tint.a = alpha;
                tilemap.color = tint;
                if (tilemapRenderer != null) tilemapRenderer.enabled = alpha > 0;
        }
}
