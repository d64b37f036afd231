using GGEZ;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// LateUpdate runs after scripts at lower execution order, so it reads positions already moved this
/// frame.
/// </summary>
[DefaultExecutionOrder(10)]
public class PlayerCam : MonoBehaviour, IFixedTickable, ITickable
{
    public float smoothSpeed = 0.125f;
    public Transform target;
    // When false, snap to the target each tick instead of lerping.
    public bool lerping = false;
    public Vector3 offset;
    private float finalUnitSize;

    public PlayerGeneral PlayerGeneral;

    // Screen-pixel lift applied to the camera; 0 when there is none.
    public static float HeroLiftPixels;

    [SerializeField]
    private int pixelsPerUnit = 16;
    [SerializeField]
    private int verticalUnitsOnScreen = 4;

    public float FinalUnitSize
    {
        get { return finalUnitSize; }
    }

    public int PixelsPerUnit
    {
        get { return pixelsPerUnit; }
    }

    public int VertUnitsOnScreen
    {
        get { return verticalUnitsOnScreen; }
    }

    // Screen pixels -> world units against the real viewport.
    public static float LiftWorldUnits(float pixels, float orthographicSize, float screenHeight)
    {
        // 8 pixels at size 5 on a 1080-high screen gives 8·10/1080 ≈ 0.074 units. A zero height
        // returns 0 rather than dividing by it.
        return screenHeight > 0f ? pixels * 2f * orthographicSize / screenHeight : 0f;
    }

    private Camera lens;
    private Vector3 desiredPosition;
    private Vector3 smoothedPosition;

    private bool pixelCameraLooked;
    private PerfectPixelCamera pixelCamera;
    private Vector3 followBase;
    private bool followBaseValid;

    // The follower currently driving the pixel camera's external projection.
    private static PlayerCam projectionOwner;

    private static bool motionInterpolationEnabled;
    private static Rigidbody2D localHeroBody;
    private static Rigidbody2D resetBody;
    private static int resetTicksLeft;
    public const int RESUME_AFTER_STEPS = 2;

    private bool Spectating
    {
        get { return PlayerGeneral != null && PlayerGeneral.PlayerAccountInfo != null && PlayerGeneral.PlayerAccountInfo.spectatorMode; }
    }

    private bool LateFollow
    {
        // True only for the registered local hero body, with interpolation on and not spectating.
        get { return MotionInterpolationEnabled && target != null && localHeroBody != null && target == localHeroBody.transform && !Spectating; }
    }

    private PerfectPixelCamera PixelCamera
    {
        get
        {
            // The flag caches a missing component too, so the lookup runs once.
            if (!pixelCameraLooked)
            {
                pixelCamera = GetComponent<PerfectPixelCamera>();
                pixelCameraLooked = true;
            }
            return pixelCamera;
        }
    }

    public static bool MotionInterpolationEnabled
    {
        get { return motionInterpolationEnabled; }
        set
        {
            motionInterpolationEnabled = value;
            // Route owner position resets through this component while enabled.
            Mirror.NetworkTransformBase.OwnerPositionReset = value ? (System.Action<Mirror.NetworkBehaviour, Transform, Vector3>)ResetOwnerPosition : null;
            // The wait and the projection are cleared first, so the apply below sets None.
            if (!value) { DropResetWait(); ReleaseProjectionOwner(); }
            ApplyHeroInterpolation(localHeroBody);
        }
    }

    // Count at most one reset-control tick per physics step.
    public static void CountResetStep(double fixedTime)
    {
        // Both the ticker and any outside caller may report the same step, and only the first call
        // for a given fixedTime counts.
        if (fixedTime == resetCountedStep) return;
        resetCountedStep = fixedTime;
        CountResetWait();
    }
    /// <summary>
    /// -1 never equals a running fixed time, so the first step always counts.
    /// </summary>
    private static double resetCountedStep = -1;

    private static readonly ResetWaitTicker resetWaitTicker = new ResetWaitTicker();
    private sealed class ResetWaitTicker : IFixedTickable
    {
        public void OnFixedTick(float fixedDeltaTime)
        {
            CountResetStep(Time.fixedTimeAsDouble);
        }
    }

    // What the hero body's Rigidbody2D.interpolation should be right now, with a temporary authoritative reset overriding the requested interpolation.
    public static RigidbodyInterpolation2D HeroInterpolation
    {
        get { return motionInterpolationEnabled && resetBody == null ? RigidbodyInterpolation2D.Interpolate : RigidbodyInterpolation2D.None; }
    }

    // Applies HeroInterpolation to the local hero body.
    public static void ApplyHeroInterpolation(Rigidbody2D body)
    {
        if (body != null && body == localHeroBody)
            body.interpolation = HeroInterpolation;
    }

    // Replaces any previous local hero body, stopping it first.
    public static void LocalHeroStarted(Rigidbody2D body)
    {
        // The old body is stopped so it does not keep interpolation on.
        if (localHeroBody != null && localHeroBody != body)
            LocalHeroStopped(localHeroBody);
        // A pending wait belongs to the previous body.
        DropResetWait();
        localHeroBody = body;
        ApplyHeroInterpolation(body);
    }

    // Clears the local hero body, turns its interpolation off and releases the projection.
    public static void LocalHeroStopped(Rigidbody2D body)
    {
        if (body == null || body != localHeroBody)
            return;
        DropResetWait();
        body.interpolation = RigidbodyInterpolation2D.None;
        localHeroBody = null;
        ReleaseProjectionOwner();
    }

    // Restarts the reset countdown for the body being reset.
    public static void LocalHeroDisabled(Rigidbody2D body)
    {
        // The same restart as an inactive body during the countdown.
        if (body != null && body == resetBody) resetTicksLeft = RESUME_AFTER_STEPS + 1;
    }

    public static void ReleaseProjectionForSpectator()
    {
        ReleaseProjectionOwner();
    }

    private static void DropResetWait()
    {
        resetBody = null;
        resetTicksLeft = 0;
    }

    public static void ResetOwnerPosition(Mirror.NetworkBehaviour host, Transform hero, Vector3 destination)
    {
        if (hero == null)
            return;
        // Only the owned hero root that is the registered local body takes the
        // parked-interpolation path. Everything else is a plain transform move.
        Rigidbody2D body = MotionInterpolationEnabled && host != null && Mirror.NetworkTransformBase.IsOwnedHeroRoot(host, hero) ? hero.GetComponent<Rigidbody2D>() : null;
        if (body == null || body != localHeroBody)
        {
            hero.position = destination;
            return;
        }

        ResetOwnedHero(body, destination);
        // Snap the hero's tracked camera to the new position.
        PlayerGeneral general = hero.GetComponent<PlayerGeneral>();
        Camera trackedCamera = general != null && general.ObjectHelper != null ? general.ObjectHelper.GetTrackedMainCamera(general) : null;
        PlayerCam sceneCamera = trackedCamera != null ? trackedCamera.GetComponent<PlayerCam>() : null;
        if (sceneCamera != null)
            sceneCamera.SnapToHero(hero);
    }

    // Moves the local hero to the destination and parks its interpolation for a few physics steps.
    public static void ResetOwnedHero(Rigidbody2D body, Vector3 destination)
    {
        if (body == null || body != localHeroBody)
            return;
        resetBody = body;
        resetTicksLeft = RESUME_AFTER_STEPS + 1;
        if (Application.isPlaying)
            TickManager.Instance.RegisterFixedTickable(resetWaitTicker);
        // Park interpolation for its whole countdown.
        body.interpolation = RigidbodyInterpolation2D.None;
        body.position = destination;
        // Rigidbody2D.position is 2D, so z is taken from the destination.
        body.transform.position = new Vector3(body.position.x, body.position.y, destination.z);
        // Makes the physics scene see the new pose before the next step.
        Physics2D.SyncTransforms();
    }

    // Counts down one physics step of the reset wait and restores interpolation when it ends.
    public static void CountResetWait()
    {
        if (resetBody == null && resetTicksLeft == 0)
            return;
        // A wait is dropped when the body was replaced or interpolation was switched off.
        if (resetBody == null || resetBody != localHeroBody || !MotionInterpolationEnabled)
        {
            DropResetWait();
            return;
        }

        // While the body is not simulated or is inactive, the countdown restarts at its full
        // length.
        if (!resetBody.simulated || !resetBody.gameObject.activeInHierarchy)
        {
            // Restart the countdown while the body is not simulated or inactive.
            resetTicksLeft = RESUME_AFTER_STEPS + 1;
            return;
        }
        // With RESUME_AFTER_STEPS 2 the countdown starts at 3, so interpolation returns on the
        // third counted physics step.
        if (--resetTicksLeft > 0)
            return;
        // Keep the body before DropResetWait nulls resetBody. HeroInterpolation only returns
        // Interpolate once resetBody is null.
        var body = resetBody;
        DropResetWait();
        ApplyHeroInterpolation(body);
    }

    // Frame-rate independent blend factor, scaled from the fixed step to the frame's delta time.
    public static float FollowLerp(float smoothSpeed, float deltaTime, float fixedDeltaTime)
    {
        // Clamped speeds return early so Pow never sees a base outside 0..1. A zero or negative
        // time also yields 0, meaning no movement.
        if (smoothSpeed <= 0f)
            return 0f;
        if (smoothSpeed >= 1f)
            return 1f;
        if (deltaTime <= 0f || fixedDeltaTime <= 0f)
            return 0f;
        // Compounds the per-fixed-step blend over the frame's share of steps. With smoothSpeed
        // 0.125, fixed step 0.02 and a 0.04 frame, the exponent is 2 and the result is 1 - 0.875²
        // = 0.234375, the same as two fixed-step lerps.
        return 1f - Mathf.Pow(1f - smoothSpeed, deltaTime / fixedDeltaTime);
    }

    // Use the rendered orthographic snap size when its resolver is active.
    public static float LiftWorldUnitsSnapped(float pixels, float snapSizeWorldUnits)
    {
        // snapSizeWorldUnits is world units per rendered pixel.
        return pixels * snapSizeWorldUnits;
    }

    private float LiftUnits()
    {
        // No lift skips the component lookups.
        if (HeroLiftPixels == 0f)
            return 0f;
        if (lens == null) lens = GetComponent<Camera>();
        if (lens == null)
            return 0f;
        var projection = PixelCamera;
        if (projection != null && projection.isActiveAndEnabled)
            return LiftWorldUnitsSnapped(HeroLiftPixels, PerfectPixelCamera.SnapSize(lens.pixelRect.height, lens.orthographicSize, projection.TexturePixelsPerWorldUnit));
        return LiftWorldUnits(HeroLiftPixels, lens.orthographicSize, Screen.height);
    }

    // Late follow of the local hero while motion interpolation is on.
    private void LateUpdate()
    {
        if (!LateFollow)
        {
            ReleaseProjection();
            return;
        }

        Vector3 targetBase = target.position + offset;
        if (!followBaseValid)
        {
            // Undoes what WriteFollow adds, the effects and the subtracted lift, so the first late
            // frame starts exactly where the camera already is.
            followBase = transform.position - WorldEffectOffset(EffectOffset());
            followBase.y += LiftUnits();
            followBaseValid = true;
        }
        followBase = lerping ? Vector3.Lerp(followBase, targetBase, FollowLerp(smoothSpeed, Time.deltaTime, Time.fixedDeltaTime)) : targetBase;
        WriteFollow();
    }

    // Current screen shake and station camera shift offsets.
    private Vector3 EffectOffset()
    {
        return ScreenShake.OffsetOn(transform) + StationCameraShift.OffsetOn(transform);
    }

    private Vector3 WorldEffectOffset(Vector3 local)
    {
        return transform.parent != null ? transform.parent.TransformVector(local) : local;
    }

    private void WriteFollow()
    {
        // The lift is subtracted here and the effects are added in local space. Any change here
        // must be mirrored in the rebase above.
        transform.position = new Vector3(followBase.x, followBase.y - LiftUnits(), -10f);
        Vector3 effect = EffectOffset();
        if (effect != Vector3.zero)
            transform.localPosition += effect;
        if (TakeProjection())
            pixelCamera.UpdateProjection();
        // Tags are re-clamped against the camera's new position.
        PlayerTag.ResetFrameCamera();
        PlayerTag.ReclampAllAfterCameraMove();
    }

    private bool TakeProjection()
    {
        var projection = PixelCamera;
        if (lens == null) lens = GetComponent<Camera>();
        if (!isActiveAndEnabled || lens == null || !lens.isActiveAndEnabled || projection == null || !projection.isActiveAndEnabled || target == null || PlayerGeneral == null || Spectating)
        {
            if (projectionOwner == this) GiveProjectionBack();
            return false;
        }
        // Only one follower drives the shared projection. The previous owner is released and
        // rebases on its next follow.
        if (projectionOwner != this)
        {
            ReleaseProjectionOwner();
            projectionOwner = this;
        }
        // This is set again after the release above, because that release may have cleared it on
        // the same component.
        projection.ExternalProjection = true;
        return true;
    }

    private void ReleaseProjection()
    {
        followBaseValid = false;
        GiveProjectionBack();
    }

    private void GiveProjectionBack()
    {
        if (projectionOwner == this) projectionOwner = null;
        var projection = PixelCamera;
        // Only a projection left in external mode needs handing back.
        if (projection == null || !projection.ExternalProjection)
            return;
        projection.ExternalProjection = false;
        if (projection.isActiveAndEnabled)
            projection.UpdateProjection();
    }

    private static void ReleaseProjectionOwner()
    {
        if (projectionOwner != null) projectionOwner.ReleaseProjection();
        // ReleaseProjection clears the owner only for itself, so clear it here as well.
        projectionOwner = null;
    }

    private void OnDisable()
    {
        // A camera that disables or loses its active hero must not leak its external projection into another follower.
        ReleaseProjection();
    }

    // Take the PlayerGeneral from the parent.
    void Awake()
    {
        // Requires a parent transform. A missing PlayerGeneral is tolerated elsewhere.
        PlayerGeneral = transform.parent.gameObject.GetComponent<PlayerGeneral>();
    }

    // Follow the parent (or the PlayerGeneral) and register with the TickManager.
    void Start()
    {
        SetTarget(transform.parent != null ? transform.parent : PlayerGeneral != null ? PlayerGeneral.transform : null);

        // Guards against registering twice.
        if (!isRegisteredWithTickManager)
        {
            TickManager.Instance.RegisterFixedTickable(this);
            TickManager.Instance.RegisterTickable(this);
            isRegisteredWithTickManager = true;
        }
    }

    public void BindHero(PlayerGeneral hero)
    {
        PlayerGeneral = hero;
        if (!MotionInterpolationEnabled || hero == null)
            return;
        SetTarget(hero.transform);
        // The next late follow rebases from the current camera position.
        followBaseValid = false;
    }

    public void SetTarget(Transform hero)
    {
        target = hero;
        // A camera that stops late following returns the projection at once.
        if (!LateFollow) ReleaseProjection();
    }

    // Immediately composes one follow onto the hero.
    public void SnapToHero(Transform hero)
    {
        if (hero == null || Spectating)
            return;
        SetTarget(hero);
        // Forces a rebase even when the late follow is not taken.
        followBaseValid = false;
        if (!LateFollow) return;
        followBase = hero.position + offset;
        followBaseValid = true;
        WriteFollow();
    }
    private bool isRegisteredWithTickManager;

    void OnDestroy()
    {
        // A replaced camera must not strand its own external projection.
        ReleaseProjection();
        // The manager may already be gone during shutdown.
        if (isRegisteredWithTickManager && TickManager.Instance != null)
        {
            TickManager.Instance.UnregisterFixedTickable(this);
            TickManager.Instance.UnregisterTickable(this);
            isRegisteredWithTickManager = false;
        }
    }

    public void OnFixedTick(float fixedDeltaTime)
    {
        // While late following, LateUpdate is the only writer of the camera position.
        if (LateFollow) return;
        if (target != null)
        {
            desiredPosition = target.position + offset;
            // Lower the camera by the hero lift, converted from screen pixels to world units.
            if (HeroLiftPixels != 0f)
            {
                if (lens == null) lens = GetComponent<Camera>();
                if (lens != null)
                    desiredPosition.y -= LiftWorldUnits(HeroLiftPixels, lens.orthographicSize, Screen.height);
            }
            // Lerp between the current position and the target position based on the smoothSpeed
            smoothedPosition = Vector3.Lerp(transform.position, desiredPosition, smoothSpeed);
            
            // Apply the interpolated position to the camera
            if (lerping) transform.position = new Vector3(smoothedPosition.x, smoothedPosition.y, -10);
            else transform.position = new Vector3(desiredPosition.x, desiredPosition.y, -10);
        }
    }
    
    /// <summary>
    /// Countdown until minimap coordinates update.
    /// </summary>
    private float minimapUpdateTimer = 0f;

    /// <summary>
    /// Seconds between minimap coordinate updates.
    /// </summary>
    private const float MINIMAP_UPDATE_INTERVAL = 0.5f;

    /// <summary>
    /// Called by TickManager for variable-rate updates.
    /// Handles minimap coordinate updates.
    /// </summary>
    public void OnTick(float deltaTime)
    {
        minimapUpdateTimer += deltaTime;
        if (minimapUpdateTimer >= MINIMAP_UPDATE_INTERVAL)
        {
            // Leftover time is dropped, not carried over.
            minimapUpdateTimer = 0f;
            UpdateMinimapCoordinates();
        }
    }

    private void UpdateMinimapCoordinates()
    {
        // Re-acquires the player when the target was destroyed or never set.
        if (target == null && PlayerGeneral != null)
        {
            // No target assigned: follow the player.
            SetTarget(PlayerGeneral.gameObject.transform);
        }
    }

    private void SetOrthographicSize()
    {
        ValidateUserInput();
        // At 1080 high and 4 units, 270 rounds to 272 at 16 ppu, giving a size of 1080/544 ≈ 1.99.
        int textureHeight = UnityEngine.Screen.height / verticalUnitsOnScreen;
        finalUnitSize = GetNearestMultiple(textureHeight, pixelsPerUnit);
        UnityEngine.Camera.main.orthographicSize = (UnityEngine.Screen.height / (finalUnitSize * 2));
    }
    int GetNearestMultiple(int value, int multiple)
    {
        int remainder = value % multiple;
        int quotient = value - remainder;
        // An exact half rounds down, so 24 with a multiple of 16 gives 16.
        if (remainder > multiple / 2)
            quotient += multiple;
        return quotient;
    }
    void ValidateUserInput()
    {
        // Both values are divisors, so zero becomes 1.
        if (pixelsPerUnit == 0)
        {
            pixelsPerUnit = 1;
            return;
        }

        if (verticalUnitsOnScreen == 0)
        {
            verticalUnitsOnScreen = 1;
        }
    }
}
