/*
 * Drives a loading overlay. ShowSpinner only shows it and sets its message, while StartFeedback
 * also spins the icon and arms a ten-second timeout through coroutines on the host set by
 * ConfigureFeedback. HideSpinner hides the overlay and zeroes the icon rotation, and the rotation
 * loop then ends on its next frame; StopFeedback also stops both coroutines. The visibility
 * callback receives false on show and true on hide. If the timeout fires while the overlay is
 * still shown, it logs a warning, stops the feedback and raises TimedOut.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Manages a loading spinner overlay with rotation animation and a safety timeout.
/// </summary>
public class ArmorySpinnerHelper
{
    private const float SPINNER_TIMEOUT_SECONDS = 10f;
    private const float SPINNER_ROTATION_SPEED = 300f; // degrees per second

    private readonly VisualElement _spinner;
    private readonly Label _spinnerLabel;
    private readonly VisualElement _spinnerIcon;
    private readonly Action<bool> _onSpinnerVisibilityChanged;
    /// <summary>
    /// Stays null until ConfigureFeedback is called. Without it, StartFeedback shows a static
    /// spinner with no timeout.
    /// </summary>
    private MonoBehaviour _coroutineHost;
    private string _sceneName;

    private Coroutine _spinnerTimeoutCoroutine;
    private Coroutine _spinnerRotationCoroutine;
    private float _spinnerRotationAngle;

    public Action TimedOut;

    public ArmorySpinnerHelper(
        VisualElement spinner,
        Label spinnerLabel,
        VisualElement spinnerIcon,
        Action<bool> onSpinnerVisibilityChanged = null)
    {
        _spinner = spinner;
        _spinnerLabel = spinnerLabel;
        _spinnerIcon = spinnerIcon;
        _onSpinnerVisibilityChanged = onSpinnerVisibilityChanged;
    }

    /// <summary>
    /// Reads only the inline display style that this class sets. Both the rotation loop and the
    /// timeout poll it.
    /// </summary>
    public bool IsVisible => _spinner != null &&
                             _spinner.style.display == DisplayStyle.Flex;

    public void ConfigureFeedback(MonoBehaviour coroutineHost, string sceneName)
    {
        _coroutineHost = coroutineHost;
        // Blank scene names become "UnknownScene" so the timeout warning carries a scene tag.
        _sceneName = string.IsNullOrWhiteSpace(sceneName) ? "UnknownScene" : sceneName;
    }

    /// <summary>
    /// Shows the spinner WITHOUT starting rotation or timeout.
    /// Use for synchronous operations (within first frame).
    /// </summary>
    public void ShowSpinner(string message)
    {
        if (_spinner == null) return;

        if (_spinnerLabel != null)
        {
            _spinnerLabel.text = string.IsNullOrWhiteSpace(message) ? "Loading..." : message;
        }

        _spinner.style.display = DisplayStyle.Flex;
        _onSpinnerVisibilityChanged?.Invoke(false);
    }

    /// <summary>
    /// Starts the spinner with animation AND timeout protection.
    /// Use for async operations that may never call HideSpinner.
    /// </summary>
    public void StartFeedback(string message)
    {
        ShowSpinner(message);

        if (_coroutineHost == null)
        {
            return;
        }

        _spinnerRotationAngle = 0f;
        // Each call restarts the timeout, so the ten seconds count from the latest start.
        if (_spinnerTimeoutCoroutine != null)
        {
            _coroutineHost.StopCoroutine(_spinnerTimeoutCoroutine);
        }

        // A running rotation loop is reused rather than doubled. The loop clears this handle
        // itself when the spinner is no longer visible.
        if (_spinnerRotationCoroutine == null)
        {
            _spinnerRotationCoroutine = _coroutineHost.StartCoroutine(SpinnerRotateRoutine());
        }

        _spinnerTimeoutCoroutine = _coroutineHost.StartCoroutine(SpinnerSafetyTimeoutRoutine());
    }

    public void HideSpinner()
    {
        if (_spinner != null)
        {
            _spinner.style.display = DisplayStyle.None;
        }

        ResetRotation();
        _onSpinnerVisibilityChanged?.Invoke(true);
    }

    public void StopFeedback()
    {
        HideSpinner();
        StopCoroutines();
    }

    public void ApplyRotation(float angle)
    {
        if (_spinnerIcon == null) return;

        _spinnerIcon.style.rotate = new StyleRotate(
            new Rotate(Angle.Degrees(angle)));
    }

    public void ResetRotation()
    {
        if (_spinnerIcon == null) return;

        _spinnerIcon.style.rotate = new StyleRotate(new Rotate(Angle.Degrees(0f)));
    }

    public void Cleanup()
    {
        StopFeedback();
    }

    private void StopCoroutines()
    {
        if (_coroutineHost == null)
        {
            // With no host to stop them on, the handles are only cleared.
            _spinnerTimeoutCoroutine = null;
            _spinnerRotationCoroutine = null;
            return;
        }

        if (_spinnerTimeoutCoroutine != null)
        {
            _coroutineHost.StopCoroutine(_spinnerTimeoutCoroutine);
            _spinnerTimeoutCoroutine = null;
        }

        if (_spinnerRotationCoroutine != null)
        {
            _coroutineHost.StopCoroutine(_spinnerRotationCoroutine);
            _spinnerRotationCoroutine = null;
        }
    }

    private IEnumerator SpinnerRotateRoutine()
    {
        while (IsVisible)
        {
            // At 300 degrees per second, a 0.02 s frame adds 6 degrees; the modulo keeps the angle
            // below 360.
            _spinnerRotationAngle = (_spinnerRotationAngle + SPINNER_ROTATION_SPEED * Time.deltaTime) % 360f;
            ApplyRotation(_spinnerRotationAngle);
            yield return null;
        }

        _spinnerRotationCoroutine = null;
    }

    private IEnumerator SpinnerSafetyTimeoutRoutine()
    {
        yield return new WaitForSeconds(SPINNER_TIMEOUT_SECONDS);

        if (IsVisible)
        {
            Debug.LogWarning($"[WARNING][{_sceneName}][ArmorySpinnerHelper][SpinnerSafetyTimeoutRoutine] Spinner timed out after {SPINNER_TIMEOUT_SECONDS}s.");
            // StopFeedback runs before TimedOut, so handlers see the spinner already hidden.
            StopFeedback();
            TimedOut?.Invoke();
        }

        _spinnerTimeoutCoroutine = null;
    }
}
