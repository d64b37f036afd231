/*
 * Shows a hazard's visual effect on clients while a server-synced flag is on. Turning the flag on
 * loads a prefab from Resources named after visualfx and parents it here. The effect is sized to
 * the collider's width and rotated by fence_direction. Turning the flag off destroys the effect.
 */
using Mirror;
using UnityEngine;

/// <summary>
/// Shows a hazard area's effect, which can be toggled on/off
/// </summary>
public class aoetrigger_hazard : NetworkBehaviour
{
    [Header("Effect Settings")]
    [SyncVar] public AoeVisualFX visualfx;
    [SyncVar] public float fence_direction;

    [Header("State")]
    [SyncVar(hook = nameof(OnEffectActiveChanged))]
    private bool isEffectActive;
    private GameObject currentEffect;
    private Collider2D hazardCollider;

    private void Awake()
    {
        hazardCollider = GetComponent<Collider2D>();
        if (hazardCollider == null)
        {
            Debug.LogError($"[ERROR][{gameObject.scene.name}][AOETriggerHazard] No Collider2D found on object");
        }
    }

    private void OnEffectActiveChanged(bool oldValue, bool newValue)
    {
        if (!isClient) return; // Only handle visuals on client side

        if (newValue)
        {
            SpawnEffect();
        }
        else
        {
            CleanupEffect();
        }
    }

    private void SpawnEffect()
    {
        // Replaces any effect already shown, so only one instance is ever alive.
        if (currentEffect != null) CleanupEffect();

        // Load effect prefab from Resources
        GameObject effectPrefab = Resources.Load<GameObject>($"Effects/{visualfx}");
        if (effectPrefab == null)
        {
            Debug.LogError($"[ERROR][{gameObject.scene.name}][AOETriggerHazard] Failed to load effect prefab for {visualfx}");
            return;
        }

        // Spawn single effect at transform position
        currentEffect = Instantiate(effectPrefab, transform.position, Quaternion.identity);
        currentEffect.transform.SetParent(transform);
        currentEffect.transform.localPosition = Vector3.zero;

        // Scale effect up to match collider size
        float scaleFactor = effectPrefab.transform.localScale.x * hazardCollider.bounds.size.x;
        currentEffect.transform.localScale = new Vector3(scaleFactor, scaleFactor, 1);

        // Rotate horizontally/vertically based on fence direction
        currentEffect.transform.rotation = Quaternion.Euler(0, 0, fence_direction);
    }

    private void CleanupEffect()
    {
        if (currentEffect != null)
        {
            Destroy(currentEffect);
            currentEffect = null;
        }
    }

    private void OnDestroy()
    {
        // Removes the spawned effect along with this object.
        CleanupEffect();
    }
}
