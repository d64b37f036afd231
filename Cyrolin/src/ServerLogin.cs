/*
 * Handles leaving the game world. Logout saves settings, leaves and signs out of Google. Leaving a
 * guest session also signs out of Firebase and forgets the saved method. Switching heroes stores a
 * flag, then leaves without signing out.
 */
using TMPro;
using UnityEngine;

public class ServerLogin : MonoBehaviour
{
    public const string OpenHeroesPreference = "frontdoor.open.heroes";
    public ObjectHelper ObjectHelper;

    public void logout()
    {
        AccountSettingsSync.FlushOnSignOut(ObjectHelper);
        LeaveWorld();
        ObjectHelper.LoginCenterGoogle.SignOut(false);
    }

    public void LeaveGuest()
    {
        logout();
        FirebaseAuthService.SignOut(true);
        ObjectHelper.LoginForm.Method = string.Empty;
        FrontDoorPreferences.ForgetMethod();
    }

    public void SwitchHero()
    {
        PlayerPrefs.SetInt(OpenHeroesPreference, 1);
        // Saved explicitly before the reload starts, so the flag is written out before the game
        // reloads.
        PlayerPrefs.Save();
        LeaveWorld();
    }

    void LeaveWorld()
    {
        VipLoginLine.Reset();
        // The logout command goes to the server before the reload, which is scheduled 0.05 seconds
        // later.
        ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdLogOut();
        ObjectHelper._ServerNetworkManager.reload_game_in_time(0.05f);
    }
}
