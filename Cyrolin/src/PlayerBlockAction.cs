/*
 * Sends a block request for a nickname through the local player and shows one localized
 * notification for the outcome. A handler on MailReplyReceived matches the reply by a fresh
 * request id; a 15-second realtime coroutine reports a timeout if no reply arrives first.
 */
using System;
using System.Collections;
using Mirror;
using UnityEngine;

// One block action for nearby-player UI. The server answers with a reply
// code; only "ok" counts as success, anything else shows a warning.
public static class PlayerBlockAction
{
    public static void Block(string nickname)
    {
        if (string.IsNullOrWhiteSpace(nickname))
            return;

        var local = ObjectHelper.LocalPlayerComponent<PlayerGeneral>();
        if (local == null)
            return;
        var helper = local.ObjectHelper;
        // A new id per call, so replies to other requests are ignored.
        var request = "block:" + Guid.NewGuid().ToString("N");
        var answered = false;
        Action<string, string, string> done = null;
        done = (id, code, json) =>
        {
            // The answered flag lets only the first of reply or timeout notify; the handler then
            // unsubscribes.
            if (id != request || answered)
                return;
            answered = true;
            local.MailReplyReceived -= done;
            if (code == "ok")
                helper?.NotificationHandler?.UpdateLocalizedInfo(
                    () => string.Format(
                        ArmoryLocalizationHelper.LocalizeWithFallback(
                            "ui.block.done",
                            "{0} is blocked. Unblock in Friends > Blocked players."
                        ),
                        nickname
                    )
                );
            else
                helper?.NotificationHandler?.UpdateLocalizedWarnings(
                    () => string.Format(
                        ArmoryLocalizationHelper.LocalizeWithFallback(
                            "ui.block.failed",
                            "You could not block {0}. Try again."
                        ),
                        nickname
                    )
                );
        };
        // Subscribing before the command is sent means a fast reply is not missed.
        local.MailReplyReceived += done;
        local.CmdMailBlock(request, nickname, true);
        // A lost reply: surface failure locally after a bounded wait.
        local.StartCoroutine(LostReply(() => done(request, "timeout", null)));
    }

    static IEnumerator LostReply(Action fail)
    {
        // Realtime wait, unaffected by timeScale; if the reply already came, the timeout call
        // returns without effect.
        yield return new WaitForSecondsRealtime(15f);
        fail();
    }
}
