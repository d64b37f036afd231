/*
 * Holds the front-door menu's state: world and server selection, the restored sign-in session,
 * status text and the terms gate. FrontDoorSource wraps one ObjectHelper, but its selection state
 * lives in a static ConditionalWeakTable keyed by that owner, so every instance for the same owner
 * reads and writes one Selection. ShowWorlds and ShowServers reset that state and bump a revision.
 * Ping results carry the revision back, and SetEndpointStatus stores them only while it still
 * matches. State is recomputed on each read from the other front-door components.
 * FrontDoorWorldPing, FrontDoorServerReason and FrontDoorConsent supply ping times, refusal texts
 * and the stored terms agreement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UI;



/// <summary>
/// Keeps only the news cache itself; a server refresh registered through UpdateServerRefresh stays
/// open until Dispose closes it.
/// </summary>
public sealed class FrontDoorSource : IDisposable
{
	/// <summary>
	/// Static, so shared by every owner: NoteFullReturn sets both, and the next ShowSelection
	/// consumes and clears them once.
	/// </summary>
	static string fullReturnWorld, fullReturnServer;
	public readonly ObjectHelper Owner;
	public readonly RegisterAccount Registration;
	public const int MaskKeep = 2;
	/// <summary>
	/// Each read looks up the owner's entry, creating an empty Selection on first use.
	/// </summary>
	Selection selection => selections.GetOrCreateValue(Owner);
	/// <summary>
	/// Closes the refresh held by the previous client and bumps Revision, so pings still in flight
	/// for an older page fail OwnsPing. Ping results and the last world are copied here, so row
	/// order stays fixed while new pings arrive. Visible is left unchanged.
	/// </summary>
	public static void ShowWorlds(ObjectHelper owner)
	{
		var s = selections.GetOrCreateValue(owner);
		FrontDoorServerRefresh.Get(owner).Close(s.RefreshClient);
		s.RefreshClient = null; s.World = null; s.Revision++;
		s.EndpointStatus.Clear();
		s.Restored = false; s.FullRefusal = false;
		s.PingAtOpen = FrontDoorWorldPing.Snapshot();
		s.LastWorld = FrontDoorWorldPing.LastWorld();
	}
	/// <summary>Opens the server page for a world and returns the new revision, for the pings.</summary>
	public static int ShowServers(ObjectHelper owner, RemoteData.Worlds world)
	{
		// Resets through ShowWorlds first, so statuses of the previous world are gone before the
		// new world is set; callers pass the returned revision back to SetPing.
		ShowWorlds(owner);
		var s = selections.GetOrCreateValue(owner);
		s.World = world;
		return s.Revision;
	}
	public static bool SelectionVisible(ObjectHelper owner) =>
		selections.GetOrCreateValue(owner).Visible;
	public static void ShowSelection(ObjectHelper owner)
	{
		var state = selections.GetOrCreateValue(owner); state.Visible = true;
		var worldTitle = fullReturnWorld; var serverKey = fullReturnServer;
		// Cleared before the lookup, so a title that no longer matches is dropped rather than
		// retried on the next show.
		fullReturnServer = null; fullReturnWorld = null;
		var world = worldTitle == null ? null :
			owner.RemoteData_list?.FirstOrDefault()?.all_worlds?.FirstOrDefault(w =>
				w.title == worldTitle);
		// Without a remembered world, showing the menu is all this does; otherwise the world's
		// servers reopen with the full refusal restored, so NextOpenServer can offer another
		// server.
		if (world == null) return;
		owner.populateServers(world);
		state.FullRefusal = true; state.FullServer = serverKey;
	}
	/// <summary>
	/// A server with IP "h" and port "7000" gives "h:7000"; a null server gives an empty key.
	/// </summary>
	public static string ServerKey(RemoteData.Servers server) =>
		server == null ? "" : server.IP + ":" + server.port;
	/// <summary>Call before navigating away from the full server menu.</summary>
	public static void NoteFullReturn(ObjectHelper owner)
	{
		fullReturnServer = owner.OpenWorldServerKey;
		// Finds the first world in the first data entry that lists a server with the open key; the
		// title stays null when none does.
		fullReturnWorld = owner.RemoteData_list?.FirstOrDefault()?.all_worlds?.FirstOrDefault(w =>
			w.servers != null && w.servers.Any(s => ServerKey(s) == fullReturnServer))?.title;
	}
	public static void HideSelection(ObjectHelper owner)
	{
		ShowWorlds(owner);
		var selection = selections.GetOrCreateValue(owner); selection.Visible = false;
	}
	/// <summary>True while <paramref name="world"/> is still the world being probed.</summary>
	public static bool OwnsPing(ObjectHelper owner, int revision, RemoteData.Worlds world)
	{
		var s = selections.GetOrCreateValue(owner);
		// Both the revision and the world reference must match; a reopened page of the same world
		// has a newer revision and rejects old results.
		return s.Revision == revision && s.World == world;
	}
	/// <summary>Stores whether one endpoint answered.</summary>
	public static void SetPing(ObjectHelper owner, int revision, RemoteData.Worlds world,
		RemoteData.Servers server, bool online) =>
		SetEndpointStatus(owner, revision, world, server, online);
	internal static void SetEndpointStatus(ObjectHelper owner, int revision,
		RemoteData.Worlds world, RemoteData.Servers server, bool? online)
	{
		// A null status means the endpoint's state is unknown. Entries are keyed by the server
		// instance, not by its key string.
		if (OwnsPing(owner, revision, world))
			selections.GetOrCreateValue(owner).EndpointStatus[server] = online;
	}
	/// <summary>
	/// Only the first RemoteData entry is used; any null step yields an empty sequence.
	/// </summary>
	public IEnumerable<RemoteData.Worlds> Worlds =>
		Owner.RemoteData_list?.FirstOrDefault()?.all_worlds ??
		Enumerable.Empty<RemoteData.Worlds>();
	public IEnumerable<RemoteData.Servers> Servers =>
		selection.World?.servers ?? Enumerable.Empty<RemoteData.Servers>();
	/// <summary>Ping of the world's first server when the menu opened, for sorting.</summary>
	int? OpenPing(RemoteData.Worlds world)
	{
		var server = world?.servers?.FirstOrDefault();
		// Reads the snapshot taken when the menu opened, not live results; a negative value counts
		// as no ping.
		return server != null && selection.PingAtOpen.TryGetValue(ServerKey(server), out var ms) && ms >= 0
			? ms : (int?)null;
	}
	/// <summary>World rows shown in the front door.</summary>
	public IEnumerable<RemoteData.Worlds> WorldRows
	{
		get
		{
			// With compact rows off, worlds keep their data order. OrderBy is stable, so worlds
			// with equal pings keep their relative order.
			if (!CompactWorldRows) return Worlds;
			// Sort by ping to the first server; unknown pings go last.
			return Worlds.OrderBy(world => OpenPing(world) ?? int.MaxValue);
		}
	}
	/// <summary>The lowest-ping world; only meaningful once its ping came back.</summary>
	public RemoteData.Worlds BestWorld => !CompactWorldRows ? null :
		Worlds.Select(world => (world, FrontDoorWorldPing.Get(world?.servers?.FirstOrDefault())))
			.Where(row => row.Item2 >= 0).OrderBy(row => row.Item2).Select(row => row.world)
			.FirstOrDefault();
	/// <summary>
	/// Compares against the key captured at ShowWorlds; an empty key matches no world.
	/// </summary>
	public bool IsLastWorld(RemoteData.Worlds world) => CompactWorldRows &&
		selection.LastWorld.Length > 0 &&
		(world?.servers?.Any(server => ServerKey(server) == selection.LastWorld) ?? false);
	/// <summary>Null when selectable, a short reason otherwise.</summary>
	public string SelectReason(RemoteData.Servers server) =>
		Owner.CanSelectServer(server) || Owner.IsCurrentServer(server) ? null :
		FrontDoorServerReason.Text(server, Owner.login_rebirth);
	public string PingStatus(RemoteData.Servers server)
	{
		// A refusal reason wins over ping state. Without an entry for this revision the cell shows
		// a dash, null shows Unknown, then Offline or Online.
		var reason = SelectReason(server); if (reason != null) return reason;
		return !selection.EndpointStatus.TryGetValue(server, out var online) ? "—" :
			!online.HasValue ? L("ui.frontdoor.server.unknown", "Unknown") :
			!online.Value ? ArmoryLocalizationHelper.LocalizeWithFallback(
				"ui.offline.important", "<color=red>Offline</color>") :
			ArmoryLocalizationHelper.LocalizeWithFallback(
				"ui.online.success", "<color=green>Online</color>");
	}
	/// <summary>
	/// The restored state skips the visibility checks. Otherwise it needs manual sign-in with the
	/// menu shown and no character panel open. In every case terms must be accepted, login allowed
	/// and no version prompt shown.
	/// </summary>
	public bool CanNavigate => (State == "restored" || (!Owner.AutomaticSignIn && selection.Visible &&
		!Creation.Visible && !Creation.SelectionVisible)) && !FrontDoorConsent.Required &&
		FrontDoorLoginState.LoginAllowed(Owner) &&
		!FrontDoorVersion.Visible(Owner);
	public bool CanSelect(RemoteData.Servers server) =>
		State == "servers" && CanNavigate && Servers.Contains(server) &&
		Owner.CanSelectServer(server);
	public void SelectWorld(RemoteData.Worlds world)
	{
		if (!CanNavigate || !Worlds.Contains(world)) return;
		FrontDoorSteps.Step("world", "picked", false, world?.servers?.Count ?? 0);
		Owner.populateServers(world);
	}
	public bool FullRefusal => selection.FullRefusal;
	/// <summary>
	/// Also lets a full, non-current server be pressed, so pressing it can lead to the full refusal
	/// instead of doing nothing.
	/// </summary>
	public bool CanPressServer(RemoteData.Servers server) => CanSelect(server) ||
		(State == "servers" && CanNavigate && Servers.Contains(server) &&
			!Owner.IsCurrentServer(server) && FrontDoorLoadText.IsFull(server.population));
	public void SelectServer(RemoteData.Servers server)
	{
		if (!CanPressServer(server)) return;
		// A full server needs a FullWorldPass. Without one, the refusal records the server's key
		// so NextOpenServer starts searching after it.
		if (FrontDoorLoadText.IsFull(server.population) &&
			!FullWorldPass.Allows(Owner, server))
		{
			selection.FullRefusal = true;
			selection.FullServer = ServerKey(server);
			FrontDoorSteps.Step("world", "full", false, -1);
			return;
		}
		Owner.TrySelectServer(selection.World, server);
	}
	/// <summary>The next server in the world that has room; null otherwise.</summary>
	public RemoteData.Servers NextOpenServer
	{
		get
		{
			var servers = selection.World?.servers;
			if (!selection.FullRefusal || servers == null) return null;
			// FindIndex returns -1 when the full server is gone, so the search then starts at
			// index 0.
			var start = servers.FindIndex(s => ServerKey(s) == selection.FullServer) + 1;
			for (var i = 0; i < servers.Count; i++)
			{
				// Walks the list circularly. With four servers and the full one at index 2, the
				// order is 3, 0, 1, 2, and index 2 is skipped by its key. Null when no other
				// server can be selected.
				var s = servers[(start + i) % servers.Count];
				if (ServerKey(s) != selection.FullServer && Owner.CanSelectServer(s)) return s;
			}
			return null;
		}
	}
	public void JoinNextOpenServer()
	{
		var server = NextOpenServer;
		// Goes through SelectServer, so the same navigation and full-server gates apply to the
		// suggested server.
		if (server != null) SelectServer(server);
	}
	public void Back()
	{
		if (State == "servers" && CanNavigate) Owner.populateWorlds();
	}
	/// <summary>
	/// A change-detection string: every world's text fields and hash code, then ";", then every
	/// server's fields. It differs when any of those values changes.
	/// </summary>
	public string SelectionKey =>
		string.Join("|", Worlds.Select(w => (w.title ?? "") + (w.description ?? "") +
			(w.rates ?? "") + (w.ends_on ?? "") + (w.version_needed ?? "") +
			w.GetHashCode())) + ";" +
		string.Join("|", Servers.Select(s => s.GetHashCode() + (s.name ?? "") +
			(s.population ?? "") + (s.req_rebirth ?? "") + (s.IP ?? "") + (s.port ?? "")));
	public FrontDoorSource(ObjectHelper owner)
	{
		Owner = owner;
		// Searches inactive parents too; it may still be null, which EntryState and the
		// constructor's callers must allow.
		Registration = owner.GetComponentInParent<RegisterAccount>(true);
	}
	public FrontDoorLoginState Form => Owner.LoginForm;
	public FrontDoorCharacterCreate Creation => FrontDoorCharacterCreate.Get(Owner);
	public static void ShowRestoredAccount(ObjectHelper owner) =>
		selections.GetOrCreateValue(owner).Restored = true;
	public static bool Held(ObjectHelper owner) =>
		selections.GetOrCreateValue(owner).Restored;
	public void Play()
	{
		// Only acts from the restored state and when the start gate passes. Restored is cleared
		// before the held join resumes.
		if (!CanNavigate || State != "restored") return;
		if (!FrontDoorStartGate.Pass()) return;
		selection.Restored = false;
		FrontDoorSteps.ReleaseHeld();
		Owner.ResumeHeldJoin();
	}
	public void Logout()
	{
		if (!CanNavigate) return;
		SignOutNow();
	}
	/// <summary>Ends the restored session now, without asking again.</summary>
	void SignOutNow()
	{
		// Settings are flushed first, while the signed-in session still exists; the Google
		// sign-out comes last.
		AccountSettingsSync.FlushOnSignOut(Owner);
		selection.Restored = false;
		Owner.JoinHeldForNews = false;
		VipLoginLine.Reset();
		if (Creation.SelectionVisible) Creation.Close();
		Owner.LoginCenterGoogle.SignOut(false);
	}
	/// <summary>The login form, already entered with nothing restored.</summary>
	public void UseAnotherAccount()
	{
		if (!CanNavigate) return;
		// Logout re-checks CanNavigate; OtherAccount then makes the form open for a different
		// account.
		Logout();
		Form.OtherAccount = true;
	}
	/// <summary>Ends the session and opens the sign-in page, without asking.</summary>
	public void LogoutFromHeroes()
	{
		// Bypasses CanNavigate: it works only from the open character selection with nothing
		// pending, and closes the creation form first.
		if (Creation.Pending || !Creation.SelectionVisible) return;
		if (Creation.FormOpen) Creation.Close();
		SignOutNow();
		Form.OtherAccount = true;
	}
	/// <summary>Keeps the first two characters and the domain of an email.</summary>
	public static string MaskAccount(string account)
	{
		account = account?.Trim() ?? "";
		var at = account.LastIndexOf('@');
		return at < 1 ? account : account.Substring(0, Math.Min(2, at)) + "•••" + account.Substring(at);
	}
	/// <summary>Who is signed in, with the account masked; empty for guests.</summary>
	public string SignedInCaption
	{
		get
		{
			// Guests get an empty caption, which also suppresses the "Signed in as" text.
			var account = Form.GuestMethod || GuestAccount.IsGuest ? "" : MaskAccount(RestoredAccount);
			return account.Length == 0 ? "" :
				string.Format(L("ui.frontdoor.signed.in.as", "Signed in as {0}"), account);
		}
	}
	/// <summary>
	/// Prefers the email and falls back to the account name; Form.Email must not be null.
	/// </summary>
	public string RestoredAccount => Form.Email.Length > 0 ? Form.Email : Form.Account;
	public string State
	{
		get
		{
			// Update and maintenance override every other state, restored included.
			if (FrontDoorVersion.Required(Owner))
				return "update";
			if (FrontDoorMaintenance.Blocks(Owner))
				return "maintenance";
			var entry = EntryState;
			// Leaving the menu states clears Restored, so reading State has a side effect. After
			// "loading", for example, the restored view is gone for good.
			if (entry != "worlds" && entry != "servers" && entry != "characters" && entry != "create") selection.Restored = false;
			return selection.Restored ? "restored" : entry;
		}
	}
	string EntryState
	{
		get
		{
			// Checked in order, so the first visible panel wins; loading hides everything else.
			if (FrontDoorLoad.Get(Owner).Visible) return "loading";
			if (Startup.Visible) return "startup";
			if (Registration != null && Registration.Visible) return "register";
			if (Form.GoogleVisible || Form.ManualVisible)
				return Form.GoogleVisible ? "google" : "manual";
			if (Creation.State == FrontDoor.FrontDoorState.CharacterCreate) return "create";
			if (Creation.SelectionVisible) return "characters";
			if (selection.Visible) return selection.World != null ? "servers" : "worlds";
			return "none";
		}
	}
	/// <summary>
	/// The raw text last resolved and its formatted form.
	/// </summary>
	string newsRaw, newsText;
	/// <summary>News text formatted for display, cached until the raw text changes.</summary>
	public string News
	{
		get
		{
			var raw = FrontDoorNews.Resolve(Owner);
			// Formats only when the raw text changes. On the first read newsRaw is null, so a null
			// raw value returns the still-null newsText.
			if (raw == newsRaw) return newsText;
			newsRaw = raw;
			return newsText = FrontDoorNews.FormatForDisplay(raw);
		}
	}
	/// <summary>Follow a news hyperlink with the global behavior.</summary>
	public void OpenNewsLink(string id, Rect screenBounds,
		Action<string, string> tooltipSink = null, Action<string> openUrl = null)
	{
		// Wiki links are resolved to their page before dispatch.
		if (!string.IsNullOrEmpty(id) && id.StartsWith("link@", StringComparison.Ordinal))
		{
			var url = id.Substring("link@".Length);
			if (FrontDoorNews.IsWikiUrl(url))
			{
				var wiki = FrontDoorNews.ResolveNewsLinkUrl(url);
				// A wiki link that resolves to nothing drops the click.
				if (string.IsNullOrEmpty(wiki)) return;
				id = "link@" + wiki;
			}
		}
		// Anchored at the top-right corner of the link's bounds.
		HyperlinkDispatch.Dispatch(Owner, id, screenBounds,
			new Vector3(screenBounds.xMax, screenBounds.yMax, 0),
			Owner.transform, tooltipSink, openUrl);
	}
	FrontDoorStartup Startup => FrontDoorStartup.Get(Owner);
	FrontDoorLoad Load => FrontDoorLoad.Get(Owner);
	bool FormStatus => State == "manual" || State == "google";
	string LoginStatus
	{
		get
		{
			// The legacy-account help message replaces any form text.
			if (Form.LegacySupportPage(Owner)) return L(
				"ui.frontdoor.auth.legacy.get.help",
				"This email has an older Cyrolin account. Tap Get help to recover it.");
			// The guest warning appears only while the form has no text of its own.
			return Form.Text.Length == 0 && Form.GuestOffered ? GuestAccount.SignInWarning : Form.Text;
		}
	}
	/// <summary>
	/// Any state other than register, a login form or startup shows the loader's text. Line breaks
	/// are converted for display.
	/// </summary>
	public string Status =>
		(State == "register" ? Registration.Status :
		 FormStatus ? LoginStatus :
		 State == "startup" ? Startup.Text : Load.Text).Replace("<br>", "\n");
	/// <summary>
	/// A red color tag, in any letter case, marks form, startup and loader text as an error,
	/// alongside each source's own error flag.
	/// </summary>
	public bool StatusIsError =>
		State == "register" ? Registration.StatusIsError :
		FormStatus ? Form.Text.IndexOf("<color=red>",
			StringComparison.OrdinalIgnoreCase) >= 0 :
		State == "startup" ? Startup.IsError ||
			Startup.Text.IndexOf("<color=red>", StringComparison.OrdinalIgnoreCase) >= 0 :
		Load.IsError ||
			Load.Text.IndexOf("<color=red>", StringComparison.OrdinalIgnoreCase) >= 0;
	public float Progress => State == "startup" ? Startup.Progress : Load.Progress;
	public bool TermsVisible => FrontDoorConsent.Required;
	public bool Agreement
	{
		get => FrontDoorConsent.Checked(Owner);
		set => FrontDoorConsent.Check(Owner, value);
	}
	public void Agree() => FrontDoorConsent.Accept(Owner);
	public void OpenPolicy(bool privacy) =>
		Owner.GetComponentInParent<AOOlinksOfIntereset>(true)
			.openURL(privacy
				? "https://links.example/links/?target=privacypolicy"
				: "https://links.example/links/?target=tandc");
	/// <summary>World-description confirmation offered before joining.</summary>
	public bool ConfirmationVisible =>
		Owner.GetComponent<SharedPopupController>()?.IsShown ?? false;
	/// <summary>
	/// Turns line-break tags into newlines before tags are stripped, so breaks survive:
	/// "a&lt;br&gt;&lt;b&gt;b&lt;/b&gt;" becomes "a\nb".
	/// </summary>
	public static string Clean(string value) =>
		System.Text.RegularExpressions.Regex.Replace(
			(value ?? "").Replace("<br>", "\n"), "<[^>]+>", "");
	/// <summary>
	/// Looks up "ui.frontdoor.world.&lt;text_key&gt;.&lt;field&gt;"; a world without text_key uses
	/// the English text.
	/// </summary>
	public static string WorldText(RemoteData.Worlds world, string field, string english) =>
		Clean(string.IsNullOrEmpty(world?.text_key) ? english :
			L("ui.frontdoor.world." + world.text_key + "." + field, english));
	// Falls back to the English text when the key is missing.
	public static string L(string key, string fallback)
	{
		var value = ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
		// A result equal to the key is treated as missing. Found text is cleaned, but the fallback
		// is returned as given.
		return !string.IsNullOrEmpty(value) && value != key ? Clean(value) : fallback;
	}
	/// <summary>Button exists, is active and enabled, and is interactable.</summary>
	public static bool Allowed(Button source) => source != null &&
		source.isActiveAndEnabled && source.IsInteractable();
	/// <summary>Clicks the button when it is allowed.</summary>
	public static void Invoke(Button source)
	{
		if (Allowed(source)) source.onClick.Invoke();
	}
	public bool  RefreshPending => FrontDoorServerRefresh.Get(Owner).Pending;
	public bool  RefreshFailed  => FrontDoorServerRefresh.Get(Owner).Failed;
	/// <summary>
	/// Only on the servers page: clears the full refusal, starts new ping measurements, then asks
	/// for fresh server data.
	/// </summary>
	public void  RefreshServers()
	{
		if (!CanNavigate || State != "servers") return;
		selection.FullRefusal = false;
		Owner.MeasureWorldPings();
		FrontDoorServerRefresh.Get(Owner).Request(this);
	}
	/// <summary>
	/// Static and writable; false turns off ping sorting, BestWorld and the last-world mark.
	/// </summary>
	public static bool CompactWorldRows = true;
	public void UpdateServerRefresh()
	{
		var refresh = FrontDoorServerRefresh.Get(Owner);
		// Leaving the servers page or losing navigation closes this instance's refresh.
		if (State != "servers" || !CanNavigate) { refresh.Close(this); return; }
		// Registers as the refresh client, so the next ShowWorlds closes this refresh.
		selection.RefreshClient = this;
		refresh.Open(this);
		refresh.Tick(this);
		// State "servers" implies a world is set, so the title comparison below has a world. If
		// the world instance is no longer listed, the data was replaced.
		if (Worlds.Contains(selection.World)) return;
		var same = Worlds.FirstOrDefault(w =>
			string.Equals(w.title, selection.World.title, StringComparison.Ordinal));
		// No world with the same title remains, so the menu falls back to the world list.
		if (same == null)
		{
			ShowWorlds(Owner);
			return;
		}
		Owner.populateServers(same);
		// Registers again after reopening, in case the reopen passed through ShowWorlds, which
		// clears RefreshClient and closes the refresh.
		selection.RefreshClient = this;
		refresh.Open(this);
	}
	public void Dispose()
	{
		FrontDoorServerRefresh.Get(Owner).Close(this);
		// Clears the shared client only if it is this instance, so another instance's registration
		// survives.
		if (selection.RefreshClient == this)
			selection.RefreshClient = null;
	}
	/// <summary>
	/// Per-owner menu state, reached only through the selections table.
	/// </summary>
	sealed class Selection
	{
		public bool Visible, Restored, FullRefusal;
		public RemoteData.Worlds World;
		public string FullServer;
		public int Revision;
		public object RefreshClient;
		/// <summary>Null while the endpoint's state is unknown.</summary>
		public readonly Dictionary<RemoteData.Servers, bool?> EndpointStatus =
			new Dictionary<RemoteData.Servers, bool?>();
		/// <summary>
		/// Replaced by a fresh copy on every ShowWorlds.
		/// </summary>
		public Dictionary<string, int> PingAtOpen = new Dictionary<string, int>();
		public string LastWorld = "";
	}
	/// <summary>
	/// Entries do not keep their owner alive; GetOrCreateValue adds a default entry on first
	/// access.
	/// </summary>
	static readonly ConditionalWeakTable<ObjectHelper, Selection> selections =
		new ConditionalWeakTable<ObjectHelper, Selection>();
}
/// <summary>Ping times for the open selection menu.</summary>
public static class FrontDoorWorldPing
{
	/// <summary>Samples per endpoint.</summary>
	public const int Samples = 3;
	/// <summary>Preference key prefix for the world the player joined last, per account.</summary>
	public const string LastWorldPreference = "frontdoor.last.world.";
	/// <summary>Bumped whenever the results change.</summary>
	public static int Version { get; private set; }
	/// <summary>The menu's own round, so pings from an older one are dropped.</summary>
	public static int Round { get; private set; }
	/// <summary>
	/// Returns the new round number, so callers can tag their pings with it.
	/// </summary>
	public static int NewRound() => ++Round;
	public static void Clear()
	{
		results.Clear();
		// Version is bumped on every clear or write, so readers can tell the results changed.
		Version++;
	}
	public static void Set(string serverKey, int milliseconds)
	{
		results[serverKey] = milliseconds;
		Version++;
	}
	/// <summary>Median of the non-negative samples; -1 when there are none.</summary>
	public static int Median(IEnumerable<int> samples)
	{
		var ordered = samples.Where(ms => ms >= 0).OrderBy(ms => ms).ToList();
		// Negative samples are dropped. [30, 10, -1, 20] sorts to [10, 20, 30] and picks index 1
		// twice, giving 20. [10, 20, 30, 40] averages indexes 1 and 2, giving 25. [10, 15]
		// truncates to 12.
		return ordered.Count == 0 ? -1 : (ordered[(ordered.Count - 1) / 2] + ordered[ordered.Count / 2]) / 2;
	}
	/// <summary>A copy of the current results.</summary>
	public static Dictionary<string, int> Snapshot() =>
		new Dictionary<string, int>(results);
	/// <summary>-1 until this server has a value, or when none could be reached.</summary>
	public static int Get(RemoteData.Servers server) =>
		server != null && results.TryGetValue(FrontDoorSource.ServerKey(server), out var ms) ? ms : -1;
	/// <summary>Last remembered server key for the account, or empty when unknown.</summary>
	public static string LastWorld()
	{
		var account = ReadAccount() ?? "";
		// Keyed per account, so without a signed-in account there is no last world.
		return account.Length == 0 ? "" : FrontDoorPreferences.Read(LastWorldPreference + account);
	}
	/// <summary>Stores the key only when it changed.</summary>
	public static void RememberLastWorld(string serverKey)
	{
		var account = ReadAccount() ?? "";
		// An empty account or key stores nothing, and an unchanged key skips the write.
		if (account.Length > 0 && !string.IsNullOrEmpty(serverKey) &&
			FrontDoorPreferences.Read(LastWorldPreference + account) != serverKey)
			FrontDoorPreferences.Write(LastWorldPreference + account, serverKey);
	}
	/// <summary>
	/// Replaceable delegate; by default it reads the current user id.
	/// </summary>
	internal static Func<string> ReadAccount = () => FirebaseAuthService.CurrentUid;
	static readonly Dictionary<string, int> results = new Dictionary<string, int>();
}
/// <summary>Why a server cannot be selected.</summary>
public static class FrontDoorServerReason
{
	/// <summary>Reason shown when the requested server is full.</summary>
	public const string FullReason = "This server is full. Choose another server.";
	/// <summary>
	/// Uses L, so the localized text is cleaned of tags.
	/// </summary>
	public static string Full() =>
		FrontDoorSource.L("ui.frontdoor.server.full", FullReason);
	/// <summary>Full refusal with an open server to go to.</summary>
	public static string FullNext(RemoteData.Servers next) =>
		string.Format(FrontDoorSource.L("ui.frontdoor.server.full.next",
			"This server is full. {0} has room."), FrontDoorSource.Clean(next.name));
	/// <summary>Integer value of a rebirth requirement, 0 when absent or odd.</summary>
	public static int Rebirths(RemoteData.Servers server) =>
		int.TryParse(server?.req_rebirth, out var rebirths) ? rebirths : 0;
	/// <summary>Lookup key for the server-page status.</summary>
	public static string Key(RemoteData.Servers server, int playerRebirth) =>
		!FrontDoorLoadText.IsFull(server?.population) ? (Rebirths(server) <= playerRebirth ?
			"ui.frontdoor.unavailable" : "ui.frontdoor.server.needs.rebirth") : "ui.server.load.full";
	/// <summary>
	/// Full is checked first. Otherwise a rebirth requirement above the player's count gives "Needs
	/// rebirth N" (requirement "5" with 3 rebirths shows 5), and anything else is Unavailable.
	/// These texts are not cleaned of tags.
	/// </summary>
	public static string Text(RemoteData.Servers server, int playerRebirth)
	{
		var key = Key(server, playerRebirth);
		if (key == "ui.server.load.full")
			return ArmoryLocalizationHelper.LocalizeWithFallback(key, "Full");
		return key == "ui.frontdoor.server.needs.rebirth" ?
			string.Format(ArmoryLocalizationHelper.LocalizeWithFallback(key, "Needs rebirth {0}"),
				Rebirths(server)) :
			ArmoryLocalizationHelper.LocalizeWithFallback(key, "Unavailable");
	}
}
/// <summary>Terms checkbox gate before login or register enters.</summary>
public static class FrontDoorConsent
{
	/// <summary>False once the user has agreed.</summary>
	public static bool Required => FrontDoorPreferences.Read("t_and_c") != "agreed";
	/// <summary>Checkbox state, kept in memory per owner.</summary>
	public static bool Checked(ObjectHelper owner) =>
		states.GetOrCreateValue(owner).selected;
	/// <summary>
	/// The checkbox state lives only in memory; it is written to preferences by Accept.
	/// </summary>
	public static void Check(ObjectHelper owner, bool selected) =>
		states.GetOrCreateValue(owner).selected = selected;
	/// <summary>
	/// Does nothing once agreed. Accept with the box unchecked shows a warning instead of storing
	/// agreement.
	/// </summary>
	public static void Accept(ObjectHelper owner)
	{
		if (!Required) return;
		if (Checked(owner))
			FrontDoorPreferences.Write("t_and_c", "agreed");
		else
			owner.NotificationHandler.UpdateLocalizedWarnings(() =>
				LocalizationManager.Localize("ui.tandc.agreefirst"));
	}
	/// <summary>
	/// Holds one owner's checkbox state.
	/// </summary>
	sealed class State { public bool selected; }
	static readonly ConditionalWeakTable<ObjectHelper, State> states =
		new ConditionalWeakTable<ObjectHelper, State>();
}
