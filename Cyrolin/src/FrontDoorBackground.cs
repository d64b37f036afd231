/*
 * Plays a silent, looping menu film into a render texture behind the login view. A still poster
 * from StreamingAssets stands in until the first frame arrives, and again after a failure. Bind
 * creates a display camera that only clears the screen, starts the poster load, and adds a
 * FrontDoorVideoCache whose Begin callback supplies the film path. Playback runs only while the
 * film is wanted, not held, the app is not paused and the component is active; ApplyPlayback
 * checks all of these. A playback error or a 15-second prepare timeout retries once with the
 * cache's previous file, then falls back to the poster. Hiding or disabling frees the texture and
 * the poster.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Video;

public sealed class FrontDoorBackground : MonoBehaviour
{
    private VideoPlayer player;
    private RenderTexture texture;
    private string videoPath;
    private Texture2D poster;
    private UnityWebRequest posterRequest;
    private Coroutine posterLoad;
    private FrontDoorView view;
    private Camera fallbackCamera;
    private Camera displayCamera;
    /// <summary>
    /// Taken when the fallback camera is set. Fail and OnDestroy restore it, so the camera's own
    /// state is not lost.
    /// </summary>
    private bool cameraWasEnabled;
    private bool wantsPlayback = true;
    private bool suspended;
    private bool held;
    private float prepareStarted;
    /// <summary>
    /// True from Prepare until the first frame is shown. Update uses it for the timeout and
    /// FirstFrame uses it to ignore stale frames.
    /// </summary>
    private bool waitingForFrame;
    private bool fallbackAttempted;
    public string ManifestUrl;
    public string CacheDirectory;
    public FrontDoorVideoCache Cache { get; private set; }
    public bool HasFrame { get; private set; }
    public bool Failed { get; private set; }
    public bool IsRunning => wantsPlayback && !held && !suspended && !Failed && isActiveAndEnabled && player != null && player.isPlaying;
    /// <summary>
    /// Shows the poster, which may still be null, while no film frame is on screen and after a
    /// failure.
    /// </summary>
    public Texture Texture => !HasFrame || Failed ? poster : (Texture)texture;
    public VideoPlayer Player => player;
    public void SetFallbackCamera(Camera camera) { fallbackCamera = camera; cameraWasEnabled = camera != null && camera.enabled; }
    private static string LocalUrl(string path) { return path.Contains("://") || path.StartsWith("jar:") ? path : new System.Uri(path).AbsoluteUri; }
    public void Bind(FrontDoorView target)
    {
        view = target;
        if (displayCamera == null)
        {
            var display = new GameObject("FrontDoorDisplayCamera");
            display.transform.SetParent(transform, false);
            displayCamera = display.AddComponent<Camera>();
            displayCamera.clearFlags = CameraClearFlags.SolidColor;
            displayCamera.backgroundColor = new Color32(6, 29, 44, 255);
            // With an empty culling mask and depth -100, this camera draws nothing. It only clears
            // the screen to a solid colour behind every other camera.
            displayCamera.cullingMask = 0;
            displayCamera.depth = -100;
            displayCamera.targetDisplay = 0;
            displayCamera.allowHDR = false;
            displayCamera.allowMSAA = false;
            displayCamera.useOcclusionCulling = false;
        }
        displayCamera.enabled = wantsPlayback && isActiveAndEnabled;
        ShowPoster();
        Cache = gameObject.AddComponent<FrontDoorVideoCache>();
        Cache.ManifestUrl = ManifestUrl;
        Cache.DirectoryPath = CacheDirectory;
        Cache.Begin(path => StartVideo(path));
    }
    /// <summary>
    /// Clears Failed so that a new path can play. The fallback flag marks the retry, so a second
    /// error goes to Fail rather than retrying again.
    /// </summary>
    private void StartVideo(string path, bool fallback = false) { videoPath = path; Failed = false; fallbackAttempted = fallback; PrepareVideo(); }
    private void PrepareVideo()
    {
        if (!wantsPlayback || !isActiveAndEnabled || Failed || string.IsNullOrEmpty(videoPath))
        {
            return;
        }

        // The player and its event handlers are created once and reused on each later prepare.
        // Stop comes before the url changes.
        if (player == null)
        {
            player = gameObject.AddComponent<VideoPlayer>();
            player.playOnAwake = false;
            player.isLooping = true;
            player.audioOutputMode = VideoAudioOutputMode.None;
            player.renderMode = VideoRenderMode.RenderTexture;
            player.waitForFirstFrame = true;
            player.skipOnDrop = true;
            player.source = VideoSource.Url;
            player.prepareCompleted += Prepared;
            player.errorReceived += PlaybackError;
            player.frameReady += FirstFrame;
        }
        player.Stop();
        if (texture == null)
        {
            texture = new RenderTexture(1920, 1080, 0, RenderTextureFormat.ARGB32);
            texture.name = "Login film render target";
            texture.Create();
        }

        HasFrame = false;
        player.targetTexture = texture;
        player.url = LocalUrl(videoPath);
        // Frame events are turned back on for every prepare, because FirstFrame turns them off
        // after the first frame.
        player.sendFrameReadyEvents = true;
        waitingForFrame = true;
        prepareStarted = Time.realtimeSinceStartup;
        player.Prepare();
    }
    private void ReleaseVideo(Texture replacement = null)
    {
        if (texture == null)
        {
            return;
        }

        // The view gets the replacement (null by default) before the texture is destroyed, so it
        // never holds a destroyed texture. The player is kept. A second call does nothing, because
        // the texture is already null.
        waitingForFrame = false;
        HasFrame = false;
        if (player != null)
        {
            player.sendFrameReadyEvents = false;
            player.Stop();
            player.targetTexture = null;
        }
        view?.SetBackground(replacement);
        texture.Release();
        Destroy(texture);
        texture = null;
    }
    private void ShowPoster()
    {
        // Prevents two loads at once and keeps an already loaded poster from being fetched again.
        if (!wantsPlayback || !isActiveAndEnabled || poster != null || posterLoad != null)
        {
            return;
        }

        posterLoad = StartCoroutine(LoadPoster());
    }
    private IEnumerator LoadPoster()
    {
        string url = LocalUrl(Path.Combine(Application.streamingAssetsPath, "FrontDoor/menu-poster.jpg"));
        var request = UnityWebRequestTexture.GetTexture(url, true);
        posterRequest = request;
        yield return request.SendWebRequest();
        // Both fields are cleared once the request finishes, so HideMedia will not dispose a
        // request that the using block already owns.
        posterLoad = null;
        posterRequest = null;
        using (request)
        {
            if (request.result != UnityWebRequest.Result.Success)
            {
                yield break;
            }

            poster = DownloadHandlerTexture.GetContent(request);
            poster.name = "Menu film fallback";
            // The poster is shown only while no film frame is on screen.
            if (!HasFrame || Failed)
            {
                view?.SetBackground(poster);
                if (fallbackCamera != null) fallbackCamera.enabled = false;
            }
        }
    }
    private void HideMedia()
    {
        ReleaseVideo();
        if (posterLoad != null)
        {
            StopCoroutine(posterLoad);
            posterLoad = null;
            // The coroutine stopped before reaching its using block, so the request has to be
            // disposed here.
            posterRequest.Dispose();
            posterRequest = null;
        }
        if (poster != null)
        {
            view?.SetBackground(null);
            Destroy(poster);
            poster = null;
        }
    }
    private void Prepared(VideoPlayer ready) { ApplyPlayback(); }
    private void FirstFrame(VideoPlayer ready, long frame)
    {
        if (Failed || !waitingForFrame || texture == null)
        {
            return;
        }
        // Frame events are switched off after the first frame so the handler does not run on every
        // frame. The cache is told that this file played.
        HasFrame = true;
        waitingForFrame = false;
        view?.SetBackground(texture);
        if (fallbackCamera != null) fallbackCamera.enabled = false;
        ready.sendFrameReadyEvents = false;
        Cache?.ConfirmPlayback();
    }
    private void PlaybackError(VideoPlayer sender, string message)
    {
        // Errors that arrive after a failure, after release, or while the film is hidden are
        // ignored.
        if (Failed || texture == null || !wantsPlayback || !isActiveAndEnabled)
        {
            return;
        }

        // The retry reuses the cache's previous file only if it still exists on disk. Because
        // StartVideo sets fallbackAttempted, at most one retry happens per start.
        if (!fallbackAttempted && Cache != null && !string.IsNullOrEmpty(Cache.PreviousPath) && File.Exists(Cache.PreviousPath))
        {
            StartVideo(Cache.PreviousPath, true);
            return;
        }

        Fail();
    }
    public void Fail()
    {
        if (Failed)
        {
            return;
        }

        Failed = true;
        ReleaseVideo(poster);
        if (fallbackCamera != null)
        {
            // The fallback camera comes back on only when there is no poster to show and it was on
            // before.
            fallbackCamera.enabled = poster == null && cameraWasEnabled;
        }
        Debug.LogWarning("[WARNING][FrontDoor][FrontDoorBackground][Fail] Menu film unavailable; retain the static background.");
    }
    private void Update()
    {
        // Goes through PlaybackError, so a timeout also gets the previous-file retry. PrepareVideo
        // resets the start time, so the retry gets its own 15 seconds.
        if (waitingForFrame && !Failed && player != null && !player.isPrepared && Time.realtimeSinceStartup - prepareStarted > 15f)
        {
            PlaybackError(player, "prepare timeout");
        }
    }
    private void ApplyPlayback()
    {
        // Nothing happens until the player is prepared. Prepared calls this again once preparation
        // finishes.
        if (player == null || Failed || !player.isPrepared)
        {
            return;
        }
        if (wantsPlayback && !held && !suspended && isActiveAndEnabled)
        {
            if (!player.isPlaying) player.Play();
        }
        else player.Pause();
    }
    public void SetVisible(bool visible)
    {
        if (wantsPlayback == visible)
        {
            return;
        }
        // Failed stays set, so showing the film again after a failure brings back only the poster.
        // The film stays off. Hiding keeps videoPath so that a later show can prepare the same
        // file again.
        wantsPlayback = visible;
        if (displayCamera != null) displayCamera.enabled = visible && isActiveAndEnabled;
        if (visible)
        {
            ShowPoster();
            PrepareVideo();
        }
        else HideMedia();
    }
    public void SetHeld(bool hold)
    {
        if (held != hold)
        {
            held = hold;
            ApplyPlayback();
        }
    }
    private void OnApplicationPause(bool paused) { suspended = paused; ApplyPlayback(); }
    private void OnDisable() { if (displayCamera != null) displayCamera.enabled = false; HideMedia(); }
    private void OnEnable()
    {
        // The poster reloads only after Bind has run. Before that, PrepareVideo also returns early
        // because there is no path yet.
        if (displayCamera != null)
        {
            displayCamera.enabled = wantsPlayback;
            ShowPoster();
        }
        PrepareVideo();
    }
    private void OnDestroy()
    {
        // The fallback camera is restored only while the view is still visible. The handlers are
        // removed before media cleanup, so a late player event cannot reach this object.
        if (fallbackCamera != null && view != null && view.IsVisible) fallbackCamera.enabled = cameraWasEnabled;
        if (player != null)
        {
            player.prepareCompleted -= Prepared;
            player.errorReceived -= PlaybackError;
            player.frameReady -= FirstFrame;
        }
        HideMedia();
        if (displayCamera != null) Destroy(displayCamera.gameObject);
    }
}
