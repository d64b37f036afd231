/*
 * Tracks at most one server-requested portal confirmation on the client and reports the player's
 * choice back to the server. Receive opens or closes the prompt for a portal id and prompt token
 * pair, and keeps that pair in static fields. The popup's confirm and cancel callbacks check those
 * fields before they answer. A prompt that cannot be shown gets a decline through SendResponse,
 * while a prompt closed by dismissal sends nothing. BuildContent supplies the popup text, using
 * localized strings with English fallbacks.
 */
using Mirror;
using UnityEngine;

// Client half of the server-owned portal confirmation. No modal UI lives
// here: a response can surface a shared popup, but only SharedPopupController
// is allowed to own visible chrome.
public static class PlayerPortalPrompt
{
    public const string EnterTitleKey = "ui.popup.portal.enter.title";
    public const string EnterMessageKey = "ui.popup.portal.enter.body";
    public const string EnterDetailKey = "ui.popup.portal.enter.detail";
    public const string EnterConfirmKey = "ui.popup.portal.enter.confirm";
    public const string ReturnTitleKey = "ui.popup.portal.return.title";
    public const string ReturnMessageKey = "ui.popup.portal.return.body";
    public const string ReturnDetailKey = "ui.popup.portal.return.detail";
    public const string ReturnConfirmKey = "ui.popup.portal.return.confirm";

    private static bool _open;
    private static uint _portalId;
    private static uint _promptToken;
    private static bool _isReturn;
    private static SharedPopupController _popup;

    public static bool IsOpen => _open;
    public static uint ActivePortalId => _portalId;
    public static uint ActivePromptToken => _promptToken;
    public static bool ActiveIsReturn => _isReturn;

    /// <summary>
    /// Returns the fallback when the lookup gives empty text or gives back the key itself, which
    /// counts as a missing translation.
    /// </summary>
    private static string L(string key, string fallback)
    {
        string value = Assets.SimpleLocalization.LocalizationManager.Localize(key);
        return !string.IsNullOrEmpty(value) && value != key ? value : fallback;
    }

    public static SharedPopupController.Content BuildContent(bool isReturn)
    {
        return new SharedPopupController.Content
        {
            TitleKey = isReturn ? ReturnTitleKey : EnterTitleKey,
            MessageKey = isReturn ? ReturnMessageKey : EnterMessageKey,
            Title = isReturn ? "Return portal?" : "Enter portal?",
            Message = isReturn
                ? "Go back to where you opened this portal?"
                : "Travel through your personal portal now?",
            Detail = isReturn
                ? L(ReturnDetailKey, "Return trip. Cancel keeps you here.")
                : L(EnterDetailKey, "Cancel keeps you here. Stepping away closes this prompt."),
            Confirm = isReturn ? L(ReturnConfirmKey, "Return") : L(EnterConfirmKey, "Travel"),
            ConfirmFirst = false
        };
    }

    public static void Receive(
        PlayerGeneral player,
        uint portalId,
        uint promptToken,
        bool isReturn,
        bool show)
    {
        // Zero is rejected as a portal id or token, so zero in the static fields always means no
        // prompt is open.
        if (player == null || portalId == 0 || promptToken == 0)
        {
            return;
        }

        if (!show)
        {
            if (_open && _portalId == portalId && (_promptToken == promptToken || promptToken == 0))
            {
                DismissCurrentSilently();
            }
            return;
        }

        var helper = player.ObjectHelper != null ? player.ObjectHelper : ObjectHelper.Current;
        var popup = helper != null ? helper.GetComponent<SharedPopupController>() : null;
        if (popup == null)
        {
            Debug.LogWarning("[WARNING][PlayerPortalPrompt][Receive] SharedPopupController missing; portal confirmation cancelled.");
            SendResponse(player, portalId, promptToken, false);
            return;
        }
        // A popup already shown for something else, or an open nickname confirmation, blocks this
        // prompt, and the server gets a decline rather than no answer.
        if (!_open && (popup.IsShown || helper.NicknameConfirmationOpen))
        {
            SendResponse(player, portalId, promptToken, false);
            return;
        }
        // A repeated show for the same portal and token is ignored, so the existing popup stays up
        // and no second response is sent.
        if (_open && _portalId == portalId && _promptToken == promptToken)
        {
            return;
        }

        // A newer prompt replaces the old one without answering the old token.
        if (_open)
        {
            DismissCurrentSilently();
        }

        _open = true;
        _portalId = portalId;
        _promptToken = promptToken;
        _isReturn = isReturn;
        _popup = popup;
        bool shown = SharedPopupController.Show(
            helper,
            () => BuildContent(isReturn),
            () =>
            {
                // The callback compares the state against its captured ids, so a click that
                // arrives after the prompt was replaced or dismissed sends nothing. Clearing the
                // state first leaves the prompt closed before the command goes out.
                if (!_open || _portalId != portalId || _promptToken != promptToken) return;
                ClearState();
                SendResponse(player, portalId, promptToken, true);
            },
            () =>
            {
                if (!_open || _portalId != portalId || _promptToken != promptToken) return;
                ClearState();
                SendResponse(player, portalId, promptToken, false);
            });
        // When Show reports failure, the state is rolled back only if it still names this prompt,
        // and the server is told the player declined.
        if (!shown)
        {
            if (_open && _portalId == portalId && _promptToken == promptToken)
            {
                ClearState();
            }
            SendResponse(player, portalId, promptToken, false);
        }
    }

    public static void DismissForPortal(uint portalId)
    {
        if (_open && _portalId == portalId)
        {
            DismissCurrentSilently();
        }
    }

    public static void DismissAll()
    {
        DismissCurrentSilently();
    }

    private static void DismissCurrentSilently()
    {
        if (!_open) return;
        // The popup reference is taken and the state cleared before Dismiss. If dismissing fires
        // the cancel callback, its open check then fails and no response is sent.
        var popup = _popup;
        ClearState();
        if (popup != null)
        {
            popup.Dismiss();
        }
    }

    private static void ClearState()
    {
        _open = false;
        _portalId = 0;
        _promptToken = 0;
        _isReturn = false;
        _popup = null;
    }

    private static void SendResponse(
        PlayerGeneral player,
        uint portalId,
        uint promptToken,
        bool confirm)
    {
        // Commands go out only from the local player's object while the client is active;
        // otherwise the answer is dropped.
        if (player != null && player.isLocalPlayer && NetworkClient.active)
        {
            player.CmdPortalEntryConfirm(portalId, promptToken, confirm);
        }
    }
}
