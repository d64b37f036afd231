/*
 * Supports the game's sign-in screen. It translates fixed English captions into localized text,
 * holds login form and startup status state, computes retry delays and countdowns, and keeps the
 * server list up to date. Startup and refresh state are kept per ObjectHelper in weak tables, so
 * each owner gets one instance that is dropped once the owner is collected. The server refresher
 * must be opened for a client before Tick or Request do anything. Each request downloads data,
 * validates it and stores it on the owner. Open and Close bump a revision number so that results
 * arriving late are discarded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.CompilerServices;
using Firebase.Auth;
using Mirror;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Maps each known caption to a localization key and passes the caption in as the fallback text, so
/// a missing translation still shows English.
/// </summary>
internal static class FrontDoorCopy
{
    /// <summary>
    /// The same constant is both the text shown and a case label below, so editing the wording also
    /// changes which caption string matches.
    /// </summary>
    internal const string REGISTRATION_PASSWORD_NOTICE = "Cyrolin servers never store your password.";
    public static string Text(string caption)
    {
        // Matching is exact and case-sensitive. A caption that differs even in spacing or arrows
        // (for example "Read news  →" with two spaces) falls through untranslated.
        switch (caption)
        {
            case "Sign in": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.sign.in", caption);
            case "Welcome back, adventurer.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.welcome.back.adventurer", caption);
            case "Password": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.password", caption);
            case "Remember me": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.remember.me", caption);
            case "Login": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.login", caption);
            case "Create an account": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.create.an.account", caption);
            case "Forgot password?": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.forgot.password", caption);
            case "Discord support": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.discord.support", caption);
            case "Email": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.email", caption);
            case "Email or username": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.email.or.username", caption);
            case "Confirm password": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.confirm.password", caption);
            case "Confirm email": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.confirm.email", caption);
            case "Use a real email you can open. If the email is wrong or fake, you cannot reset your password and you lose this account when passwords are reset.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.registration.email.warning", caption);
            case "Back": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.back", caption);
            case REGISTRATION_PASSWORD_NOTICE: return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.registration.password.notice", caption);
            case "Register": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.register", caption);
            case "Sign in with Google": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.sign.in.with.google", caption);
            case "Continue with Google": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.continue.with.google", caption);
            case "Use another account": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.use.another.account", caption);
            case "Use email instead": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.use.email.instead", caption);
            case "Back to Google": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.back.to.google", caption);
            case "Welcome to Cyrolin Online": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.welcome.to.cyrolin.online", caption);
            case "Privacy policy": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.privacy.policy", caption);
            case "Terms and conditions": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.terms.and.conditions", caption);
            case "Continue": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.continue", caption);
            case "Startup": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.startup", caption);
            case "Connection": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.connection", caption);
            case "Choose a world": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.choose.a.world", caption);
            case "Choose a server": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.choose.a.server", caption);
            case "Your account": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.your.account", caption);
            case "Select a world": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.select.a.world", caption);
            case "No worlds are available.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.no.worlds.are.available", caption);
            case "Select a server": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.select.a.server", caption);
            case "No servers are available.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.no.servers.are.available", caption);
            case "Server": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.server", caption);
            case "Rebirths": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.rebirths", caption);
            case "Load": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.load", caption);
            case "Status": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.status", caption);
            case "Next": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.next", caption);
            case "Play": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.play", caption);
            case "Log out": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.log.out", caption);
            case "Prepare the game": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.prepare.the.game", caption);
            case "Load the map": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.load.the.map", caption);
            case "Connect to the server": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.connect.to.the.server", caption);
            case "News": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.news", caption);
            case "NEW": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.new", caption);
            case "Read news  →": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.read.news", caption);
            case "Cyrolin Online News": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.cyrolin.online.news", caption);
            case "Open wiki page  ↗": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.open.wiki.page", caption);
            case "Change server": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.change.server", caption);
            case "Choose a server. Close returns to your current game.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.choose.a.server.close.returns.to.your.current.game", caption);
            case "No servers available. Close to return to your game.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.no.servers.available.close.to.return.to.your.game", caption);
            case "Close": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.close", caption);
            case "Your connection stays active until you select a server.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.your.connection.stays.active.until.you.select.a.server", caption);
            case "This world needs a different game version. Choose another world or close.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.this.world.needs.a.different.game.version.choose.another.world.or.close", caption);
            case "Current": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.current", caption);
            case "Locked": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.locked", caption);
            case "Update": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.update", caption);
            case "Unavailable": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.unavailable", caption);
            case "Switch": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.switch", caption);
            case "Server selection changed. Choose another server or close.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.server.selection.changed.choose.another.server.or.close", caption);
            case "Could not select this server. Choose another server or close.": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.could.not.select.this.server.choose.another.server.or.close", caption);
            case "Maintenance": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.maintenance", caption);
            case "Retry": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.retry", caption);
        }
        // Unknown captions come back unchanged. A null caption matches no case and is returned as
        // null.
        return caption;
    }
}
/// <summary>
/// Mutable state for the login form, shared by whatever code draws the form and handles its
/// buttons; all fields are public and set directly.
/// </summary>
public sealed class FrontDoorLoginState
{
    /// <summary>
    /// Defaults are empty strings rather than null because KnownAccount reads Account.Length.
    /// </summary>
    public string Email = "", Password = "", Account = "", Method = "";
    public bool Remember = true, ManualVisible, GoogleVisible, SessionEnded, EmailOpen, Enabled = true, OtherAccount, SupportVisible, ContactSupportVisible, GuestAllowed;
    public string SupportReasonCode = "", SupportRefusalCode = "", SupportRefusalText = "";
    /// <summary>
    /// Keeps a delegate rather than a string, so Text is recomputed on every read and can reflect
    /// current values such as a changed language.
    /// </summary>
    private Func<string> status = () => "";
    /// <summary>
    /// True only when the support panel is shown, a refusal has been recorded and SupportContact
    /// reports the page as on for this owner.
    /// </summary>
    public bool LegacySupportPage(ObjectHelper owner) { return SupportVisible && ContactSupportVisible && SupportContact.PageOn(owner); }
    /// <summary>
    /// Recording a refusal also makes the contact-support option visible. Null arguments are stored
    /// as empty strings.
    /// </summary>
    public void SetSupportRefusal(string reasonCode, string refusalCode, string refusalText) { ContactSupportVisible = true; SupportReasonCode = reasonCode ?? ""; SupportRefusalCode = refusalCode ?? ""; SupportRefusalText = refusalText ?? ""; }
    public void ClearSupportRefusal() { ContactSupportVisible = false; SupportReasonCode = SupportRefusalCode = SupportRefusalText = ""; }
    /// <summary>
    /// Example: Method "guest" with SessionEnded and OtherAccount both false gives true whatever
    /// Remember holds. Method "email" with Remember true but Account "" gives false.
    /// </summary>
    public bool KnownAccount { get { return !SessionEnded && !OtherAccount && (GuestMethod || (Remember && Account.Length > 0)); } }
    public bool GoogleMethod { get { return string.Equals(Method, "google", StringComparison.OrdinalIgnoreCase); } }
    public bool GuestMethod { get { return string.Equals(Method, "guest", StringComparison.OrdinalIgnoreCase); } }
    /// <summary>
    /// Guest play is offered only when allowed, no remembered account applies and the email form is
    /// closed.
    /// </summary>
    public bool GuestOffered { get { return GuestAllowed && !KnownAccount && !EmailOpen; } }
    /// <summary>
    /// The setter captures the value in a local so later reads return that fixed text. The getter
    /// turns a null result into "".
    /// </summary>
    public string Text { get { return status() ?? ""; } set { string text = value; status = () => text; } }
    public void Write(Func<string> resolve) { status = resolve; }
    /// <summary>
    /// The password is always cleared on sign-out. The email is cleared only for Google sign-ins,
    /// so an email login keeps its address prefilled.
    /// </summary>
    public void SignedOut() { OtherAccount = false; SupportVisible = false; ClearSupportRefusal(); SupportContact.BeginSignedOutLogBoundary(); Password = ""; if (GoogleMethod) Email = ""; }
    public void BackToGoogle() { EmailOpen = false; SupportVisible = false; ClearSupportRefusal(); }
    public void AttemptStarted() { SupportVisible = false; ClearSupportRefusal(); SupportContact.BeginSignedOutLogBoundary(); }
    /// <summary>
    /// Static check that depends only on the owner: logins are blocked during maintenance or when a
    /// newer version is required.
    /// </summary>
    public static bool LoginAllowed(ObjectHelper owner) { return !FrontDoorMaintenance.Blocks(owner) && !FrontDoorVersion.Required(owner); }
    /// <summary>
    /// Also requires the form to be enabled, no pending consent and no visible version prompt, so a
    /// maintenance block alone is enough to disable actions.
    /// </summary>
    public bool CanAct(ObjectHelper owner) { return Enabled && !FrontDoorConsent.Required && LoginAllowed(owner) && !FrontDoorVersion.Visible(owner); }
    /// <summary>
    /// Unlike CanAct, this ignores Enabled and maintenance, so support stays reachable while logins
    /// are blocked.
    /// </summary>
    public bool CanContactSupport(ObjectHelper owner) { return !FrontDoorConsent.Required && !FrontDoorVersion.Visible(owner); }
}
public sealed class FrontDoorStartup
{
    /// <summary>
    /// Entries live as long as their owner. GetOrCreateValue builds a new instance with the
    /// implicit public constructor on first access.
    /// </summary>
    private static readonly ConditionalWeakTable<ObjectHelper, FrontDoorStartup> states = new ConditionalWeakTable<ObjectHelper, FrontDoorStartup>();
    public static FrontDoorStartup Get(ObjectHelper owner) { return states.GetOrCreateValue(owner); }
    private Func<string> status = () => "";
    public bool IsError, Visible = true;
    /// <summary>
    /// RetryAt of -1 means no retry is scheduled; any value of zero or more counts as waiting.
    /// </summary>
    public float Progress, RetryAt = -1f;
    public string Text { get { return status() ?? ""; } }
    public void Write(Func<string> resolve, bool error = false) { status = resolve; IsError = error; }
    public bool Waiting { get { return RetryAt >= 0f; } }
    /// <summary>
    /// Setting 0 keeps Waiting true but marks a time that realtimeSinceStartup has already passed.
    /// </summary>
    public void RetryNow() { if (Waiting) RetryAt = 0f; }
}
public static class FrontDoorRetry
{
    public const float FirstSeconds = 10f;
    public const float MaxSeconds = 60f;
    /// <summary>
    /// failures is clamped to 0..8, then the delay is 10·2^failures capped at 60: 0 gives 10 s, 1
    /// gives 20 s, 2 gives 40 s, 3 or more give 60 s. Negative counts act as 0.
    /// </summary>
    public static float Delay(int failures) { return Mathf.Min(MaxSeconds, FirstSeconds * Mathf.Pow(2f, Mathf.Clamp(failures, 0, 8))); }
    /// <summary>
    /// Remaining seconds are rounded up and never shown below 1. For example, 2.3 s left shows 3,
    /// and an overdue retry shows 1.
    /// </summary>
    public static string Countdown(float retryAt) { return string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.retry.in", "Trying again in {0} s"), Mathf.Max(1, Mathf.CeilToInt(retryAt - Time.realtimeSinceStartup))); }
}
public sealed class FrontDoorServerRefresh
{
    private static readonly ConditionalWeakTable<ObjectHelper, FrontDoorServerRefresh> states = new ConditionalWeakTable<ObjectHelper, FrontDoorServerRefresh>();
    /// <summary>
    /// active is the client whose screen owns the refresh. revision invalidates in-flight callbacks
    /// after Open or Close. pending blocks overlapping requests. next is the clock time when Tick
    /// next requests.
    /// </summary>
    private readonly ObjectHelper owner; private object active; private int revision; private bool pending; private float next;
    /// <summary>
    /// Feed and Clock are public delegates, so callers can replace the download or the time source.
    /// </summary>
    public Action<Action<List<RemoteData>>> Feed; public Func<float> Clock = () => Time.realtimeSinceStartup;
    public Func<string> ClientVersion = () => Application.version;
    public bool Pending { get { return pending; } }
    public bool Failed { get; private set; }
    /// <summary>
    /// A factory is passed because the constructor is private and needs the owner.
    /// </summary>
    public static FrontDoorServerRefresh Get(ObjectHelper owner) { return states.GetValue(owner, key => new FrontDoorServerRefresh(key)); }
    /// <summary>
    /// By default a request runs Download as a coroutine on the owner.
    /// </summary>
    private FrontDoorServerRefresh(ObjectHelper owner) { this.owner = owner; Feed = complete => owner.StartCoroutine(Download(complete)); }
    /// <summary>
    /// Reopening with the same client changes nothing. A new client resets Failed and schedules its
    /// first automatic request 10 s out rather than immediately.
    /// </summary>
    public void Open(object client) { if (active == client) return; active = client; revision++; next = Clock() + FrontDoorRetry.FirstSeconds; Failed = false; }
    /// <summary>
    /// Only the active client can close, so a stale screen closing late cannot cancel a newer one.
    /// </summary>
    public void Close(object client) { if (active != client) return; active = null; revision++; }
    /// <summary>
    /// Meant to be polled. While a request is pending, Request returns at once, and next only moves
    /// when a result arrives.
    /// </summary>
    public void Tick(object client) { if (Clock() >= next) Request(client); }
    public void Request(object client)
    {
        // Requests are ignored for a client that is not active, when nothing is open, or while one
        // is already in flight.
        if (active != client || active == null || pending) return; pending = true; int requestRevision = revision, done = 0;
        Action<List<RemoteData>> complete = data =>
        {
            // Guarantees a single completion even if Feed calls complete and then throws, which
            // would trigger complete(null) in the catch below.
            if (Interlocked.Exchange(ref done, 1) != 0) return;
            // pending is cleared before the staleness check, so a discarded result still lets the
            // next request start. A stale result leaves next, Failed and the data untouched.
            pending = false; if (requestRevision != revision || active != client) return;
            // The next poll is rescheduled after success or failure alike, at a fixed 10 s rather
            // than the growing FrontDoorRetry.Delay.
            next = Clock() + FrontDoorRetry.FirstSeconds;
            // Valid data needs a non-empty list whose first entry has all_worlds set.
            bool valid = data != null && data.Count > 0 && data[0] != null && data[0].all_worlds != null;
            Failed = !valid; if (!valid) return;
            // The owner's list is replaced only on valid data, so a failed refresh keeps the
            // previous list.
            owner.RemoteData_list = data;
            int version;
            // The minimum-version check applies only to FrontDoorSource clients with a
            // whole-number version string. A version like "1.2.3" fails TryParse and skips it.
            if (client is FrontDoorSource && int.TryParse(ClientVersion(), out version))
                FrontDoorVersion.ApplyMinimum(owner, data[0], version);
        };
        // A synchronous exception from Feed is reported as a failed refresh through the same
        // completion path.
        try { Feed(complete); } catch (Exception) { complete(null); }
    }
    private IEnumerator Download(Action<List<RemoteData>> complete)
    {
        List<RemoteData> loaded = null;
        // The finally passes loaded to complete once the request ends, whether it succeeded or
        // threw. loaded is still null on any failure.
        try
        {
            using (UnityWebRequest request = UnityWebRequest.Get(owner._endpoint_base + "/download.php?v=" + Application.version))
            {
                // Requests give up after 15 seconds.
                request.timeout = 15; yield return request.SendWebRequest();
                // Parse exceptions are swallowed, so malformed XML leaves loaded null and the
                // refresh is marked Failed.
                if (request.result == UnityWebRequest.Result.Success) try { loaded = owner.LoadDataFromXML(request.downloadHandler.text); } catch (Exception) { }
            }
        }
        finally { complete(loaded); }
    }
}
