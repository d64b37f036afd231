/*
 * Shows a tutorial popup at most once per player. A tutorial already marked complete only runs the
 * callback. Otherwise its text is looked up and shown, and closing the popup records completion
 * before running the caller's callback.
 */
using System;
using UnityEngine;

/// <summary>
/// Extension methods for TutorialPopupController to support interactive tutorial flow
/// </summary>
public static class TutorialPopupExtensions
{
    /// <summary>
    /// Shows an interactive tutorial popup with completion callback
    /// </summary>
    public static void ShowInteractiveTutorial(
        this TutorialPopupController popup,
        string tutorialId,
        PlayerGeneral playerGeneral,
        System.Action onDismiss,
        GameObject highlightButton = null,
        bool requireButtonClick = true)
    {
        // Neither null check invokes onDismiss, so a caller waiting on it stays blocked.
        if (popup == null)
        {
            Debug.LogError($"[ERROR][TutorialPopupExtensions][ShowInteractiveTutorial] Popup controller is null, cannot show tutorial '{tutorialId}' (with callback)");
            return;
        }

        if (playerGeneral == null)
        {
            Debug.LogError($"[ERROR][TutorialPopupExtensions][ShowInteractiveTutorial] PlayerGeneral is null, cannot show tutorial '{tutorialId}' (with callback)");
            return;
        }

        // The callback still runs here so that the caller's flow continues past skipped tutorials.
        if (playerGeneral.HasCompletedTutorial(tutorialId))
        {
            onDismiss?.Invoke();
            return;
        }

        TutorialConfig.TutorialData tutorial = TutorialConfig.GetTutorial(tutorialId);
        if (tutorial == null)
        {
            // An unknown id returns silently without invoking onDismiss.
            return;
        }
        
        // The tutorial is marked complete only on dismissal, so closing early leaves it pending
        // for the next call.
        Action wrappedCallback = () =>
        {
            playerGeneral.MarkTutorialComplete(tutorialId);
            onDismiss?.Invoke();
        };
        // For the inventory tutorial, highlightButton is ignored and the "OpenBag" destination is
        // used instead.
        if (tutorialId == "tutorial_inventory")
        {
            popup.ShowDestination(tutorial.Title, tutorial.Description, tutorial.ButtonText, "OpenBag", requireButtonClick, 0f, wrappedCallback, false);
        }
        else
        {
            popup.Show(tutorial.Title, tutorial.Description, tutorial.ButtonText, highlightButton, requireButtonClick, 0f, wrappedCallback, false);
        }
        popup.BindTutorial(tutorialId);
    }
}
