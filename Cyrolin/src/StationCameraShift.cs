using UnityEngine;

/// <summary>
/// While a station's crafting panel is open, shifts the main camera so the hero and the station
/// sit in the screen area left of the panel; eases back and removes itself once the panel closes.
/// </summary>
public sealed class StationCameraShift : MonoBehaviour
{
    private static StationCameraShift active;
    private const float SPEED = 6f; // easing rate: each frame closes 1 - exp(-SPEED*dt) of the remaining gap

    // Called each step while a window is up: find the camera, reuse or add the shifter, and hand
    // it the offset to ease to, or zero once the panel is closed or out of reach.
    public static void Follow(Rect windowPixels)
    {
        var station = CraftingStationVisual.Open;
        // No open panel and no shifter to ease back, so there is nothing to do.
        if (station == null && active == null) return;

        var cam = Camera.main;
        if (cam == null) return;

        // the active shifter is only reused when it sits on this camera
        var shifter = active != null && active.gameObject == cam.gameObject ? active : null;

        // The camera's parent stands for the hero; a camera with no parent never shifts.
        var povHost = cam.transform.parent;
        // Only a window whose left edge lies past a quarter of the screen, with the hero within 3
        // units of the station, shifts the view.
        var open = station != null && povHost != null
            && windowPixels.width > 0
            && windowPixels.xMin > Screen.width * 0.25f
            && Vector2.Distance(povHost.position, station.transform.position) < 3f;

        // No shifter is added just to ease to zero.
        if (!open && shifter == null) return;
        if (shifter == null) shifter = cam.gameObject.AddComponent<StationCameraShift>();

        shifter.target = open
            ? Offset(povHost.position, station.transform.position, windowPixels,
                new Vector2(Screen.width, Screen.height), cam.orthographicSize)
            : Vector3.zero;
    }

    // what the shifter last applied to the camera
    public Vector3 AppliedOffset => applied;

    public static Vector3 OffsetOn(Transform camera)
    {
        return active != null && active.transform == camera ? active.applied : Vector3.zero;
    }

    private Vector3 applied;
    private Vector3 target;

    private void Awake()
    {
        active = this;
    }

    // the camera shift in world units: centre between hero and station, then move the view right
    // so that centre lands in the middle of the area left of the window
    public static Vector3 Offset(Vector2 hero, Vector2 station, Rect windowPixels,
                                 Vector2 screen, float orthographicSize)
    {
        // a little above the midpoint between hero and station
        var centre = (hero + station) * 0.5f + new Vector2(0f, 0.27f);
        // World units per screen pixel, since the orthographic size is half the view height: size
        // 5 on 1080 px is about 0.00926.
        var pixel = 2f * orthographicSize / Mathf.Max(1f, screen.y);
        // Half the window's left edge. For example, on a 1920 px screen with the window at 1200,
        // the shift is (960 - 600) px, about 3.33 units.
        var pinX = (screen.x * 0.5f - windowPixels.xMin * 0.5f) * pixel;
        return new Vector3(centre.x - hero.x + pinX, centre.y - hero.y, 0f);
    }

    private void LateUpdate()
    {
        var step = Vector3.Lerp(applied, target, 1f - Mathf.Exp(-SPEED * Time.unscaledDeltaTime));
        // Snapping ends the endless shrinking steps, so the zero-offset removal below can happen.
        if ((step - target).sqrMagnitude < 1e-6f) step = target;
        if (!step.Equals(applied))
        {
            // Only the change is added, so other writes to localPosition survive.
            transform.localPosition += step - applied;
            PlayerTag.ResetFrameCamera();
        }
        applied = step;
        if (applied == Vector3.zero && target == Vector3.zero) Destroy(this);
    }

    private void OnDestroy()
    {
        if (active == this) active = null;
        if (applied == Vector3.zero) return;
        // Takes off whatever offset is still applied, so the camera returns to its unshifted
        // place.
        transform.localPosition -= applied;
        PlayerTag.ResetFrameCamera();
    }
}
