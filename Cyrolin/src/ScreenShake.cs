/*
 * Shakes the main camera when a critical hit lands. Kick finds or adds a ScreenShake on the
 * tracked main camera and calls Trigger, which scales the strength by the saved level (forced off
 * when reduced motion is on) and drops weaker or too-frequent kicks. Each LateUpdate, Step undoes
 * the last offset and adds a new one snapped to whole art pixels. When a render pipeline finishes
 * drawing this camera, the offset is taken away again, so the transform holds it only between
 * LateUpdate and the end of rendering. The static active field points at the one shaker in use.
 */
using Cyrolin.UI.Hud;
using UnityEngine;

public sealed class ScreenShake : MonoBehaviour
{
    public const string PrefKey = "camera.screen_shake";
    public const float ART_PIXEL_UNITS = 0.02f;
    public const float CRIT_DEALT_STRENGTH = 1f;
    public const float CRIT_TAKEN_STRENGTH = 0.7f;
    public const float MAX_PIXELS = 3f;
    public const float DURATION_SECONDS = 0.15f;
    public const float MIN_KICK_INTERVAL = 0.12f;

    /// <summary>
    /// -1 means not yet read; the getter loads lazily and clamps any stored value into Off..Normal.
    /// </summary>
    static int levelPref = -1;
                
    public static ScreenShakeLevel Level
    {
        get
        {
            if (levelPref < 0) levelPref = Mathf.Clamp(PlayerPrefs.GetInt(PrefKey, (int)ScreenShakeLevel.Normal), (int)ScreenShakeLevel.Off, (int)ScreenShakeLevel.Normal);
            return (ScreenShakeLevel)levelPref;
        }
        set
        {
            levelPref = Mathf.Clamp((int)value, (int)ScreenShakeLevel.Off, (int)ScreenShakeLevel.Normal);
            PlayerPrefs.SetInt(PrefKey, levelPref);
            PlayerPrefs.Save();
            // Switching to Off ends a running shake at once so no offset stays on the camera.
            if (EffectiveScale <= 0f) CancelActive();
        }
    }

    /// <summary>
    /// Reduced motion overrides the saved level without changing it.
    /// </summary>
    public static ScreenShakeLevel EffectiveLevel => HudRuntimeController.ReducedMotion ? ScreenShakeLevel.Off : Level;

    public static float EffectiveScale
    {
        get
        {
            switch (EffectiveLevel)
            {
                case ScreenShakeLevel.Low: return 0.5f;
                case ScreenShakeLevel.Normal: return 1f;
                default: return 0f;
            }
        }
    }

    public static void ResetToDefaults()
    {
        PlayerPrefs.DeleteKey(PrefKey);
        PlayerPrefs.Save();
        // With the key deleted, the next read falls back to Normal.
        ReloadSaved();
    }

    public static void ReloadSaved()
    {
        levelPref = -1;
        // Clearing the cache makes EffectiveScale re-read the saved value right away.
        if (EffectiveScale <= 0f) CancelActive();
    }

    public static void CancelActive()
    {
        if (active != null) active.Cancel();
    }
    
    static ScreenShake active;

    public static void Kick(float strength)
    {
        if (strength <= 0f || EffectiveScale <= 0f) return;
        var shaker = EnsureOnMainCamera();
        if (shaker != null) shaker.Trigger(strength, Time.unscaledTime);
    }

    public static bool TryKickOnCriticalHit(bool localAttacker, bool localVictim)
    {
        // Only hitting someone else gives the stronger kick; any hit on the local victim,
        // including a self-hit, uses the taken strength. True is returned even when settings skip
        // the shake.
        if (localAttacker && !localVictim) { Kick(CRIT_DEALT_STRENGTH); return true; }
        if (localVictim) { Kick(CRIT_TAKEN_STRENGTH); return true; }
        return false;
    }

    static ScreenShake EnsureOnMainCamera()
    {
        var main = ObjectHelper.Current != null ? ObjectHelper.Current.GetTrackedMainCamera() : Camera.main;
        // Without a camera, the old shaker is kept only while it is still enabled.
        if (main == null) return active != null && active.isActiveAndEnabled ? active : null;
        if (active != null && active.gameObject == main.gameObject) return active;
        // When the main camera changes, the shaker moves to it: reuse its component or add one,
        // then make it active.
        if (!main.TryGetComponent(out ScreenShake shaker)) shaker = main.gameObject.AddComponent<ScreenShake>();
        active = shaker;
        return shaker;
    }

    Camera ownCamera;
    Vector3 applied;
    float activeStrength;
    float elapsed;
    float remaining;
    float lastKickTime;
    bool hasKicked;
    int kickCount;

    public bool IsShaking => remaining > 0f;
    
    public Vector3 AppliedOffset => applied;

    public static Vector3 OffsetOn(Transform camera)
    {
        return active != null && active.transform == camera ? active.applied : Vector3.zero;
    }
    
    public int KickCount => kickCount;
    
    void Awake()
    {
        ownCamera = GetComponent<Camera>();
        // A shaker added by any means takes over as the active one.
        active = this;
    }

    void OnEnable()
    {
        UnityEngine.Rendering.RenderPipelineManager.endCameraRendering += OnEndCameraRendering;
    }
        
    void OnDisable()
    {
        UnityEngine.Rendering.RenderPipelineManager.endCameraRendering -= OnEndCameraRendering;
        // Undoing here keeps a disabled shaker from leaving the camera displaced.
        RestoreApplied();
    }

    void OnDestroy()
    {
        RestoreApplied();
        if (active == this) active = null;
    }

    void LateUpdate()
    {
        // Still steps while an offset is applied, so the last one gets undone.
        if (remaining <= 0f && applied == Vector3.zero) return;
        Step(Time.unscaledDeltaTime);
    }

    void OnEndCameraRendering(UnityEngine.Rendering.ScriptableRenderContext context, Camera cam)
    {
        // Other cameras' render events are ignored.
        if (cam == ownCamera) RestoreApplied();
    }
    
    public bool Trigger(float strength, float now)
    {
        var scale = EffectiveScale;                         
        if (strength <= 0f || scale <= 0f)
        {
            if (scale <= 0f) Cancel();
            return false;
        }
        var scaled = Mathf.Clamp01(strength) * scale;
        // During a shake only a stronger kick restarts it; when idle, a kick within 0.12 s of the
        // last accepted one is dropped. At Low (0.5), a dealt crit becomes 0.5 and a taken crit
        // 0.35, so the taken one is ignored mid-shake.
        if (remaining > 0f) { if (scaled <= activeStrength) return false; }
        else if (hasKicked && now - lastKickTime < MIN_KICK_INTERVAL) return false;
        activeStrength = scaled;
        elapsed = 0f;
        remaining = DURATION_SECONDS;
        lastKickTime = now;
        hasKicked = true;
        kickCount++;
        return true;
    }
    
    public Vector3 Step(float deltaTime)
    {
        // Undoing the previous offset first keeps offsets from adding up across frames.
        RestoreApplied();
        if (remaining <= 0f || EffectiveScale <= 0f)
        {
            remaining = 0f;
            elapsed = 0f;
            activeStrength = 0f;
            return Vector3.zero;
        }
        if (deltaTime < 0f) deltaTime = 0f;
        // A final frame that outlasts the shake ends it with no offset.
        if (deltaTime >= remaining)
        {
            remaining = 0f;
            elapsed = DURATION_SECONDS;
            activeStrength = 0f;
            return Vector3.zero;
        }
        float t = Mathf.Clamp01(elapsed / DURATION_SECONDS);
        float decay = 1f - t;
        // Odd and even kicks start half a turn apart, so back-to-back shakes start in opposite
        // directions.
        float phase = ((kickCount & 1) == 1 ? 0f : Mathf.PI) + t * Mathf.PI * 5f;
        float amp = MAX_PIXELS * activeStrength * decay;
        // Example: strength 1 at Normal, elapsed 0.075 s, odd kick: t 0.5, amp 1.5, phase 2.5π
        // gives px 0; sin(3.25π)·0.9 ≈ -0.64 gives py -1, i.e. -0.02 units.
        int px = Mathf.RoundToInt(Mathf.Cos(phase) * amp);
        int py = Mathf.RoundToInt(Mathf.Sin(phase * 1.3f) * amp * 0.6f);
        var offset = new Vector3(px * ART_PIXEL_UNITS, py * ART_PIXEL_UNITS, 0f);
        elapsed += deltaTime;
        remaining -= deltaTime;
        // A zero offset leaves applied at zero, so there is nothing to undo later.
        if (offset != Vector3.zero)
        {
            transform.localPosition += offset;
            applied = offset;
            PlayerTag.ResetFrameCamera();
        }
        return offset;
    }

    public void Cancel()
    {
        RestoreApplied();
        remaining = 0f;
        elapsed = 0f;
        activeStrength = 0f;
    }

    void RestoreApplied()
    {
        // Taking back only what was added keeps any other camera movement made meanwhile.
        if (applied == Vector3.zero) return;
        transform.localPosition -= applied;
        applied = Vector3.zero;
        PlayerTag.ResetFrameCamera();
    }
}
