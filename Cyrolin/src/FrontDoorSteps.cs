/*
 * Reports login-funnel steps to the login server as single fire-and-forget POSTs whose failures
 * are only logged. HeroesShown must run first: it stores the helper and fallback token that every
 * later send needs, and either sends the hero count at once or holds it for ReleaseHeld. Step
 * sends later steps until one is marked last, which drops the helper so further Step and
 * ReleaseHeld calls do nothing until HeroesShown runs again. Send picks the token, records
 * LastStep and builds the form, and Reason shortens free-text reasons.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>Best-effort funnel steps reported to the login server.</summary>
public static class FrontDoorSteps
{
    public const string Heroes = "heroes";
    public const string World = "world";
    public const string Connect = "connect";
    public const string Result = "result";
    private const string Route = "/client/step.php";

    /// <summary>
    /// Set by HeroesShown and cleared by a last Step; while it is null, nothing is sent.
    /// </summary>
    private static ObjectHelper owner;

    /// <summary>The hero count held back instead of being sent, -1 when none
    /// is held. ReleaseHeld delivers it exactly once.</summary>
    public static int HeldCount { get; private set; } = -1;

    public static string LastStep { get; private set; } = "";

    public static void HeroesShown(ObjectHelper helper, int count,
        string token, bool held)
    {
        owner = helper;
        grant = token ?? "";
        // With held true and count 3, HeldCount becomes 3 and nothing is sent yet; with held
        // false, any earlier held count is dropped as the new count goes out.
        HeldCount = held ? count : -1;
        if (!held)
            Send(Heroes, count, "");
    }

    /// <summary>Deliver the held count. Idempotent: the count is cleared
    /// before the single send.</summary>
    public static void ReleaseHeld()
    {
        if (HeldCount < 0 || owner == null)
            return;
        // Cleared before sending, so a repeated call finds -1 and returns.
        int count = HeldCount;
        HeldCount = -1;
        Send(Heroes, count, "");
    }

    public static void Step(string step, string reason = "", bool last = false,
        int count = -1)
    {
        if (owner == null)
            return;
        Send(step, count, reason);
        if (last)
            owner = null;
    }

    /// <summary>
    /// A non-empty live token wins; otherwise the chain grant is used, with null turned into "", so
    /// ("", null) gives "" and Send skips.
    /// </summary>
    public static string TokenFor(string live, string chainGrant)
    {
        if (!string.IsNullOrEmpty(live))
            return live;
        return chainGrant ?? "";
    }

    /// <summary>One attempt, caught wholly: a failure must never surface to
    /// the caller. Never raises, never retries. The token is in the BODY,
    /// never the URL.</summary>
    private static void Send(string step, int count, string reason)
    {
        try
        {
            if (owner == null)
                return;
            string token = TokenFor(owner.login_token, grant);
            if (token.Length == 0)
                return;
            string r = reason.Length > 0 ? Reason(reason) : "";
            // Recorded even when no endpoint is set, e.g. "result:-1:timeout", so the last attempt
            // is visible without a server.
            LastStep = $"{step}:{count}:{r}";
            if (string.IsNullOrEmpty(owner._endpoint_LoginServer))
                return;
            var form = new Dictionary<string, string>
            {
                ["token"] = token,
                ["step"] = step,
                ["version"] = Application.version
            };
            // The count is only sent when non-negative and is capped, so 1500 goes out as "999".
            if (count >= 0)
                form["n"] = Mathf.Min(count, 999).ToString();
            if (r.Length > 0)
                form["reason"] = r;
            var request = UnityWebRequest.Post(
                owner._endpoint_LoginServer.TrimEnd('/') + Route, form);
            request.timeout = 10;
            // Send returns before the request finishes; the callback only logs the outcome and
            // disposes the request.
            request.SendWebRequest().completed += (_ =>
            {
                if (request.result != UnityWebRequest.Result.Success)
                    Debug.LogWarning("[WARNING][FrontDoorSteps][Send] step " + step + " failed: HTTP " + request.responseCode + " " + request.result);
                else if (request.downloadHandler?.text != "ok")
                    Debug.LogWarning("[WARNING][FrontDoorSteps][Send] step " + step + " rejected: HTTP " + request.responseCode);
                request.Dispose();
            });
        }
        catch (Exception e)
        {
            Debug.LogWarning("[WARNING][FrontDoorSteps][Send] step " + step + " not sent: " + e.GetType().Name);
        }
    }

    /// <summary>Reduce a reason to at most 32 characters of [a-z0-9_].</summary>
    public static string Reason(string reason)
    {
        // For "$server.Timeout!", stripping gives "Timeout!", lowering gives "timeout!", and the !
        // becomes _, giving "timeout_". The "server." match is case-sensitive and runs before
        // lowering.
        string raw = reason.Replace("$", "").Replace("server.", "");
        var sb = new StringBuilder(32);
        string lower = raw.ToLowerInvariant();
        for (int i = 0; i < lower.Length && sb.Length < 32; i++)
        {
            char c = lower[i];
            sb.Append((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ? c : '_');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Fallback token from HeroesShown, used only when the helper's live login_token is empty.
    /// </summary>
    private static string grant = "";
}
