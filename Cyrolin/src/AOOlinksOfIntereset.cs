using System;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

    public class AOOlinksOfIntereset : MonoBehaviour
    {

    public VisualTreeAsset LeaderboardLayout;
    public VisualTreeAsset GameGuideLayout;

    // Installs the game guide controller when the object loads
    private void Start()
    {
        // Installs the controller on load and again on every open.
        GameGuideController.Install(this);
    }

    // Opens the game guide, unless the nickname gate is active
    public void OpenGuide()
    {
        // Opening is ignored silently while the nickname gate is up.
        if (ObjectHelper.Current != null && ObjectHelper.Current.NicknameGateActive)
        {
            return;
        }

        // If Install returns nothing, no guide opens.
        GameGuideController.Install(this)?.Open();
    }

    // The panel's own router, for every link in it: leaderboard links open the
    // leaderboard panel when possible, every other link is opened outside the app.
    public void openURL(string url)
    {
        // A leaderboard link that fails to open in the app falls through to the external opener.
        if (LeaderboardPanelController.IsLeaderboardUrl(url) && LeaderboardPanelController.TryOpen(this, LeaderboardLayout))
        {
            return;
        }

        openExternal(url);
    }

    // Opens a URL outside the app
    private Action<string> openExternal = Application.OpenURL;
}
