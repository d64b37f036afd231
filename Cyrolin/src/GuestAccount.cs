using System;
using Assets.SimpleLocalization;
using UnityEngine;

public static class GuestAccount
{
    private const string ReminderDayKey = "guest.save.reminder.day";

    /// <summary>
    /// Raised after a successful Google link so listeners can lift their locks.
    /// </summary>
    public static event Action StateChanged;

    public static void NotifyStateChanged()
    {
        StateChanged?.Invoke();
    }

    public static bool IsGuest
    {
        get { return FirebaseAuthService.IsGuest; }
    }

    public static string Text(string key, string english)
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, english);
    }

    public static string PlayAsGuest
    {
        get { return Text("ui.guest.play", "Play as guest"); }
    }

    public static string ContinueAsGuest
    {
        get { return Text("ui.guest.continue", "Continue as guest"); }
    }

    public static string SignInWarning
    {
        get { return Text("ui.guest.signin.warning", "Guest heroes live only on this phone. If you change or reset this phone, a guest account and its heroes are lost. Save them with Google at any time."); }
    }

    public static string SaveTitle
    {
        get { return Text("ui.guest.save.title", "Save your account"); }
    }

    public static string SaveButton
    {
        get { return Text("ui.guest.save.button", "Save account with Google"); }
    }

    public static string SaveShort
    {
        get { return Text("ui.guest.save.short", "Save with Google"); }
    }

    public static string ReminderMessage
    {
        get { return Text("ui.guest.reminder", "Your heroes live only on this phone. If you change or reset this phone, a guest account and its heroes are lost. Save them with Google to keep them."); }
    }

    public static string Later
    {
        get { return Text("ui.guest.later", "Later"); }
    }

    public static string Back
    {
        get { return Text("ui.frontdoor.back", "Back"); }
    }

    public static string Saved
    {
        get { return Text("ui.guest.saved", "Account saved. Trade, mail and chat open at your next sign-in."); }
    }

    public static string SaveFailed
    {
        get { return Text("ui.guest.save.failed", "Google sign-in did not finish. Your guest heroes stay here. Try again."); }
    }

    public static string LeaveButton
    {
        get { return Text("ui.guest.leave", "Leave guest account"); }
    }

    public static string LeaveMessage
    {
        get { return Text("ui.guest.leave.warning", "Your guest heroes are lost for ever. Nobody can bring them back. Save the account with Google first to keep them."); }
    }

    public static string LogOutMessage
    {
        get { return Text("ui.guest.logout.warning", "Your guest account stays on this phone. If you sign in with another account, you lose the guest heroes."); }
    }

    public static string OtherAccountMessage
    {
        get { return Text("ui.guest.other.warning", "If you sign in with another account, you lose your guest heroes. Save them with Google first."); }
    }

    public static string BuyLocked
    {
        get { return Text("ui.guest.buy.locked", "Save your account with Google to buy."); }
    }

    public static string ActionLockReason
    {
        get { return Text("ui.guest.action.locked", "Save your account with Google to use this."); }
    }

    public static string ChatLockReason
    {
        get { return Text("ui.guest.chat.locked", "Save your account with Google to chat."); }
    }

    // True when this session may not trade, mail or chat: a guest account, or a
    // session that still holds a guest login token.
    public static bool IsSessionLocked(ObjectHelper owner = null)
    {
        if (IsGuest)
        {
            return true;
        }
        // With no owner and no current player, a non-guest session counts as unlocked.
        ObjectHelper player = owner != null ? owner : ObjectHelper.Current;
        return player != null && player.GuestLoginToken;
    }

    // Guests are told to save; a saved account still holding a guest session is
    // shown "Saved".
    public static string ChatLockDisplayReason(ObjectHelper owner = null)
    {
        if (!IsGuest)
        {
            return Saved;
        }
        return ChatLockReason;
    }

    // The single gate for mail, trades and chat: true means the action is blocked
    // and the lock is already explained. Guests are offered to save with Google;
    // saved accounts still holding a guest session are shown "Saved".
    public static bool ExplainLock(ObjectHelper owner, string reason = null)
    {
        if (!IsSessionLocked(owner))
        {
            return false;
        }
        // With no owner there is nowhere to show a popup. The action is still blocked, only
        // silently.
        if (owner == null)
        {
            return true;
        }
        // A locked session that is not a guest still holds a guest login token. Saving again would
        // not help, so only a Close button is shown.
        if (!IsGuest)
        {
            SharedPopupController.Show(owner, () => new SharedPopupController.Content
            {
                Title = SaveTitle,
                Message = Saved,
                HideConfirm = true,
                Cancel = Text("ui.frontdoor.close", "Close")
            });
            return true;
        }
        SharedPopupController.Show(
            owner,
            () => new SharedPopupController.Content
            {
                Title = SaveTitle,
                Message = reason != null ? reason : ActionLockReason,
                Confirm = SaveButton,
                Cancel = Text("ui.frontdoor.close", "Close")
            },
            () => { SettingsPanelController.Instance?.OpenGuestSave(); },
            null);
        return true;
    }

    public static string CheckoutLockReason
    {
        get
        {
            // A non-guest reaching checkout still holds the guest session and has to sign in
            // again.
            if (!IsGuest)
            {
                return Text("ui.guest.buy.sign.in", "Sign in again to buy with your saved account.");
            }
            return BuyLocked;
        }
    }

    // Once per day per guest account.
    public static string ReminderKey(string guestUid)
    {
        // Keyed by uid, so each guest account on this device keeps its own daily reminder.
        return "guest.save.reminder.day." + guestUid;
    }

    public static bool ReminderDue(string lastShownDay, DateTime today)
    {
        // Any stored value other than today's "yyyy-MM-dd" stamp counts as due, including the
        // empty default for a device that never saw the reminder.
        return lastShownDay != today.ToString("yyyy-MM-dd");
    }

    // Shows the save reminder to a guest at most once a day.
    public static void RemindAtWorldEntry(ObjectHelper owner)
    {
        if (owner == null || !IsGuest)
        {
            return;
        }
        string uid = FirebaseAuthService.CurrentUid;
        if (string.IsNullOrEmpty(uid))
        {
            return;
        }
        string key = ReminderKey(uid);
        // Read once, so the due check and the stored stamp use the same local day even across
        // midnight.
        DateTime today = DateTime.Now;
        if (!ReminderDue(PlayerPrefs.GetString(key, ""), today))
        {
            return;
        }
        if (!ShowReminder(owner))
        {
            // Nothing was shown. Leave the day unmarked so a later attempt today
            // still reminds.
            return;
        }
        PlayerPrefs.SetString(key, today.ToString("yyyy-MM-dd"));
        PlayerPrefs.Save();
    }

    // Play as guest: asks to confirm with Play as guest / Back.
    public static bool ConfirmPlay(ObjectHelper owner, Action play)
    {
        return SharedPopupController.Show(
            owner,
            () => new SharedPopupController.Content
            {
                Title = PlayAsGuest,
                Message = SignInWarning,
                Confirm = PlayAsGuest,
                Cancel = Back
            },
            play);
    }

    public static bool ShowReminder(ObjectHelper owner)
    {
        return SharedPopupController.Show(
            owner,
            () => new SharedPopupController.Content
            {
                Title = SaveTitle,
                Message = ReminderMessage,
                Confirm = SaveShort,
                Cancel = Later
            },
            () => SaveWithGoogle(owner, null));
    }

    // Links Google to the current guest account, stores the Google method and
    // e-mail on the login form and releases the lock. Runs for an active guest
    // or a login form still carrying the guest method.
    public static async void SaveWithGoogle(ObjectHelper owner, Action<string> done)
    {
        // Only a guest, or a login form that still carries the guest method, can be linked. A
        // missing owner or Google login centre does nothing.
        if (owner == null || owner.LoginCenterGoogle == null || (!IsGuest && !owner.LoginForm.GuestMethod))
        {
            return;
        }
        string result;
        try
        {
            await owner.LoginCenterGoogle.LinkGuestWithGoogle();
            // The await can outlast the owner. A destroyed Unity object also compares equal to
            // null, so nothing is written to a login form that is gone.
            if (owner == null)
            {
                return;
            }
            owner.LoginForm.Method = "google";
            owner.LoginForm.Email = FirebaseAuthService.CurrentEmail;
            FrontDoorPreferences.Save(owner);
            // Release the lock only after the save actually returned success, so a
            // failed attempt leaves the session locked.
            NotifyStateChanged();
            result = Saved;
        }
        catch (FirebaseAuthService.AuthFailure failure)
        {
            result = FailureText(failure.Key);
        }
        catch (OperationCanceledException)
        {
            // A cancelled sign-in shows no popup and does not call done.
            return;
        }
        catch (Exception error)
        {
            Debug.LogWarning("[WARNING][GuestAccount][SaveWithGoogle] " + error.Message);
            result = SaveFailed;
        }
        if (owner == null)
        {
            return;
        }
        // When a callback is given, it shows the result itself and no popup opens.
        if (done != null)
        {
            done.Invoke(result);
            return;
        }
        SharedPopupController.Show(
            owner,
            () => new SharedPopupController.Content
            {
                Title = SaveTitle,
                Message = result,
                HideConfirm = true,
                Cancel = Text("ui.frontdoor.close", "Close")
            });
    }

    // Guest-only text for a Google account that already owns an account, so the
    // guest heroes stay and nothing merges. Other link failures fall through to
    // the shared table.
    public static string FailureText(string key)
    {
        switch (key)
        {
            case "ui.frontdoor.guest.google.used":
                return Text(key, "This Google account already has a Cyrolin account. Your guest heroes stay here.");
            default:
                return FirebaseAuthService.Text(key);
        }
    }

    // Log-out warning with Save with Google and Log out.
    public static void ConfirmLogOut(ObjectHelper owner, Action logOut)
    {
        // Confirm saves with Google, the secondary button logs out, and Back does neither.
        SharedPopupController.ShowWithSecondary(
            owner,
            () => new SharedPopupController.Content
            {
                Title = Text("ui.frontdoor.log.out", "Log out"),
                Message = LogOutMessage,
                Confirm = SaveShort,
                Secondary = Text("ui.frontdoor.log.out", "Log out"),
                Cancel = Back,
                ConfirmFirst = true
            },
            () => SaveWithGoogle(owner, null),
            logOut);
    }

    // Signing in with another account loses this device's guest heroes, so the
    // warning offers Save with Google first.
    public static void ConfirmOtherAccount(ObjectHelper owner, Action switchAccount)
    {
        SharedPopupController.ShowWithSecondary(
            owner,
            () => new SharedPopupController.Content
            {
                Title = FrontDoorCopy.Text("Use another account"),
                Message = OtherAccountMessage,
                Confirm = SaveShort,
                Secondary = FrontDoorCopy.Text("Use another account"),
                Cancel = Back,
                ConfirmFirst = true
            },
            () => SaveWithGoogle(owner, null),
            switchAccount);
    }

    public static void ConfirmLeave(ObjectHelper owner)
    {
        SharedPopupController.Show(
            owner,
            () => new SharedPopupController.Content
            {
                Title = LeaveButton,
                Message = LeaveMessage,
                Confirm = LeaveButton,
                Cancel = Back
            },
            () =>
            {
                ServerLogin login;
                // IsGuest is read again when Leave is confirmed, because the popup can stay open
                // while the account state changes.
                if (IsGuest && owner.TryGetComponent(out login))
                {
                    login.LeaveGuest();
                }
            });
    }
}
