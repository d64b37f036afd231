/*
 * Keeps one roster state per ObjectHelper, built from a login reply. It turns that reply into
 * heroes, slot counts and feature flags, then lets the player pick a hero, create one or buy a
 * slot through POST requests to the login server. Route must run for a reply before the roster
 * shows, because it captures the token and authentication attempt that later checks and requests
 * use. Every request goes through Request, whose callback is dropped once the revision counter
 * moves; Route and ReturnToLogin both move it. A session refusal on select or create renews once
 * and retries; a second refusal ends the session, and a creation draft is kept for the next Route
 * of the same account.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>Home roster, restore, create, slots and ban notice for the front door.</summary>
public sealed class FrontDoorCharacterCreate
{
    /// <summary>
    /// Weak keys let an entry live only as long as its owner object is reachable; Get creates
    /// entries lazily.
    /// </summary>
    private static readonly ConditionalWeakTable<ObjectHelper, FrontDoorCharacterCreate> states =
        new ConditionalWeakTable<ObjectHelper, FrontDoorCharacterCreate>();

    private readonly ObjectHelper owner;
    private readonly List<Hero> heroes = new List<Hero>();
    /// <summary>
    /// Raw flag only; SelectionVisible also requires the attempt and token captured here to still
    /// match the owner.
    /// </summary>
    private bool selectionVisible;
    private int attempt;
    /// <summary>
    /// Bumped by Route and ReturnToLogin; pending callbacks compare their captured value against it
    /// to drop stale replies.
    /// </summary>
    private int revision;
    /// <summary>
    /// Taken from reply[1] in Route and added to every POST by BuildPost.
    /// </summary>
    private string token;
    private int selectedClass;
    /// <summary>
    /// Raw league flags; the public properties and League read them through the leagues feature
    /// gate.
    /// </summary>
    private bool selfFound;
    private bool hardcore;

    /// <summary>
    /// Default sender runs Send as a coroutine on the owner; Request ignores every call to the
    /// callback after the first.
    /// </summary>
    public System.Action<UnityWebRequest, System.Action<bool, string>> Transport;
    /// <summary>
    /// Receives a callback told whether the session was refreshed; the default is the owner's
    /// RefreshSession.
    /// </summary>
    public System.Action<System.Action<bool>> Renew;
    private const string GuestPrefix = "guest:";
    private const string SessionRefused = "#Error#token";
    private const string NameTaken = "#Error#name_taken";
    /// <summary>
    /// Form values kept when the session ends mid-creation; Route takes and clears it, restoring
    /// only for a matching non-empty account key with a free slot.
    /// </summary>
    private Draft heldDraft;

    private FrontDoorCharacterCreate(ObjectHelper owner)
    {
        this.owner = owner;
        Transport = (request, complete) => owner.StartCoroutine(Send(request, complete));
        Renew = owner.RefreshSession;
    }

    public IReadOnlyList<Hero> Heroes => heroes;
    public int SelectedIndex { get; private set; }
    private Hero SelectedHero => HasHero ? heroes[SelectedIndex] : null;
    public bool FormOpen { get; private set; }
    /// <summary>
    /// Route clamps this to 1..4 and falls back to 1.
    /// </summary>
    public int UnlockedSlots { get; private set; } = 1;
    /// <summary>
    /// Fallback price used when the reply has no valid non-negative price.
    /// </summary>
    public int SlotPrice { get; private set; } = 456;
    /// <summary>
    /// Set from a one-shot PlayerPrefs flag that Route deletes once read.
    /// </summary>
    public bool HeroSwitch { get; private set; }
    private string name = "";
    private string accountKey = "";
    public string FeatureMessage { get; private set; } = "";
    public string DeletionDate { get; private set; } = "";
    /// <summary>
    /// Date the deletion popup was last shown for, so repeated Routes with the same date do not
    /// show it again.
    /// </summary>
    private string deletionNoticeShown = "";

    public string Refusal { get; private set; } = "";
    public string ReturnRefusalCode { get; private set; } = "";
    public string SlotRefusal { get; private set; } = "";

    /// <summary>
    /// Turns false without touching the flag when a newer authentication attempt starts or the
    /// owner's token changes.
    /// </summary>
    public bool SelectionVisible => selectionVisible && owner != null &&
                                    owner.AuthenticationOwned(attempt) && owner.login_token == token;
    public bool HasHero => heroes.Count > 0;
    public string HeroName => SelectedHero?.Name ?? "";
    public int? HeroClass => SelectedHero?.Class;
    public int? HeroLevel => SelectedHero?.Level;
    public int HeroArmorSkin => SelectedHero?.BodySkin ?? 0;
    public int HeroWeaponSkin => SelectedHero?.WeaponSkin ?? 0;
    public int HeroGems => SelectedHero?.Gems ?? 0;
    public bool CanChoose => SelectionVisible && !owner.AutomaticSignIn && !Pending &&
        !FrontDoorConsent.Required && !FrontDoorSource.Held(owner) &&
        FrontDoorLoginState.LoginAllowed(owner) && !FrontDoorVersion.Visible(owner);
    /// <summary>
    /// Both flags are parsed from FeatureMessage, which Route fills from reply[12].
    /// </summary>
    public bool HeroSlotsAvailable => FeatureStateReader
        .Read(FeatureMessage, "hero_slots_v1").IsOn;
    public bool LeaguesAvailable => FeatureStateReader
        .Read(FeatureMessage, "leagues_v1").IsOn;

    /// <summary>
    /// With leagues off, resets the raw flags so League reads 0 and stale choices do not return if
    /// the feature turns on later.
    /// </summary>
    private void ClearHeldLeagueChoices()
    {
        if (!LeaguesAvailable)
            selfFound = hardcore = false;
    }
    public bool Pending { get; private set; }
    /// <summary>
    /// Shown only for a ban code that came with refusal text, and not while a slot error is
    /// showing.
    /// </summary>
    public bool ShowContactSupport =>
        !Pending && string.IsNullOrEmpty(SlotRefusal) &&
        !string.IsNullOrEmpty(Refusal) &&
        ServerNetworkManager.IsBanRefusalCode(ReturnRefusalCode);
    /// <summary>
    /// The creation form shows when the roster is empty or the player opened it explicitly.
    /// </summary>
    public bool Visible => SelectionVisible && (!HasHero || FormOpen);
    public bool CanEdit => Visible && !Pending && !FrontDoorConsent.Required &&
                           FrontDoorLoginState.LoginAllowed(owner) &&
                           !FrontDoorVersion.Visible(owner);
    /// <summary>
    /// Needs a free slot besides a valid nickname; four heroes with four slots can never confirm.
    /// </summary>
    public bool CanConfirm => CanEdit && heroes.Count < UnlockedSlots &&
                              NicknameRules.IsValid(name);

    public string Name
    {
        get => name;
        // Ignored unless editable; null becomes empty, and any refusal is cleared so a stale error
        // disappears while typing.
        set { if (CanEdit) { name = value ?? ""; Refusal = ""; ReturnRefusalCode = ""; } }
    }

    public int SelectedClass
    {
        get => selectedClass;
        // Indices outside the class catalog are ignored silently.
        set { if (CanEdit && value >= 0 && value < ClassesCatalog.Names.Length) selectedClass = value; }
    }

    public bool SelfFound
    {
        get => LeaguesAvailable && selfFound;
        set { ClearHeldLeagueChoices(); if (CanEdit && LeaguesAvailable) { selfFound = value; Refusal = ""; ReturnRefusalCode = ""; } }
    }

    public bool Hardcore
    {
        get => LeaguesAvailable && hardcore;
        set { ClearHeldLeagueChoices(); if (CanEdit && LeaguesAvailable) { hardcore = value; Refusal = ""; ReturnRefusalCode = ""; } }
    }

    /// <summary>
    /// Bit mask sent to the server: self-found adds 1, hardcore adds 2, so both give 3 and hardcore
    /// alone gives 2.
    /// </summary>
    public int League
    {
        get
        {
            ClearHeldLeagueChoices();
            return (selfFound ? 1 : 0) | (hardcore ? 2 : 0);
        }
    }

    public FrontDoor.FrontDoorState State =>
        !Visible ? FrontDoor.FrontDoorState.ServerSelect :
        FrontDoor.FrontDoorState.CharacterCreate;

    public static FrontDoorCharacterCreate Get(ObjectHelper owner) =>
        states.GetValue(owner, key => new FrontDoorCharacterCreate(key));


    /// <summary>
    /// Rebuilds all state from a login reply array. Indices read: 1 token, 8 unlocked slots, 9 slot
    /// price, 10 selected hero id, 11 roster, 12 feature message; replies without index 11 use the
    /// single-hero fields 3 to 7.
    /// </summary>
    public static void Route(ObjectHelper owner, string[] reply)
    {
        var state = Get(owner);
        // Moving the revision drops callbacks from requests sent before this reply.
        state.revision++;
        state.Pending = false;
        state.SlotRefusal = state.ReturnRefusalCode = state.Refusal = "";
        string returnCode;
        state.Refusal = ServerNetworkManager.TakeReturnReason(out returnCode) ?? "";
        state.ReturnRefusalCode = returnCode ?? "";
        if (ServerNetworkManager.IsBanRefusalCode(state.ReturnRefusalCode) && !string.IsNullOrEmpty(state.Refusal))
            SupportContact.NoteServerReply("game_server_ban", state.ReturnRefusalCode + ": " + state.Refusal);
        state.name = "";
        state.selectedClass = 0;
        state.FormOpen = false;
        state.selfFound = state.hardcore = false;
        // The draft is taken here and restored only after the roster is parsed, so the free-slot
        // check sees the new roster.
        var restored = state.heldDraft;
        state.heldDraft = null;
        state.FeatureMessage = reply.Length > 12 ? reply[12] : "";
        state.heroes.Clear();
        state.SelectedIndex = 0;
        // For example "7" gives 4, "0" gives 1, and a missing or non-numeric value gives 1.
        state.UnlockedSlots = reply.Length > 8 && int.TryParse(reply[8], out int unlocked) ? Mathf.Clamp(unlocked, 1, 4) : 1;
        state.SlotPrice = reply.Length > 9 && int.TryParse(reply[9], out int price) && price >= 0 ? price : 456;
        state.attempt = owner.AuthenticationAttempt;
        state.token = reply.Length > 1 ? reply[1] : "";
        state.accountKey = AccountKey(owner, state.ReadFirebaseEmail, state.ReadFirebaseUid, state.ReadGuest);
        // One-shot flag: read as HeroSwitch, then removed so the next login does not see it.
        state.HeroSwitch = UnityEngine.PlayerPrefs.GetInt("frontdoor.open.heroes", 0) == 1;
        if (state.HeroSwitch)
        {
            UnityEngine.PlayerPrefs.DeleteKey("frontdoor.open.heroes");
            UnityEngine.PlayerPrefs.Save();
        }

        // Roster is semicolon-separated entries of colon-separated fields: id, name, class, level,
        // body skin, weapon skin, gems, then optional league and dead values.
        if (reply.Length > 11)
        {
            foreach (var entry in reply[11].Split(';'))
            {
                var fields = entry.Split(':');
                // Skips entries with under seven fields, non-positive id or level, negative gems
                // or an id already added. For example "12:Ana:x:5:3:1:40" gives id 12, level 5,
                // gems 40, and a null class unless "x" is a known wire name.
                if (fields.Length >= 7 && long.TryParse(fields[0], out long id) && id > 0 &&
                    int.TryParse(fields[3], out int level) && level > 0 &&
                    int.TryParse(fields[4], out int body) && int.TryParse(fields[5], out int weapon) &&
                    int.TryParse(fields[6], out int gems) && gems >= 0 && !state.heroes.Exists(hero => hero.Id == id))
                {
                    state.heroes.Add(new Hero
                    {
                        Id = id,
                        Name = fields[1].Trim(),
                        Class = ClassIndex(fields[2]),
                        Level = level,
                        BodySkin = body,
                        WeaponSkin = weapon,
                        Gems = gems,
                        League = fields.Length > 7 && int.TryParse(fields[7], out int season) ? season : (int?)null,
                        Dead = fields.Length > 8 && int.TryParse(fields[8], out int dead) ? dead : (int?)null
                    });
                    // Stops at four heroes, matching the slot clamp above.
                    if (state.heroes.Count == 4) break;
                }
            }
            // If the selected id is not in the parsed roster, SelectedIndex stays 0.
            if (long.TryParse(reply[10], out long selected))
            {
                int index = state.heroes.FindIndex(hero => hero.Id == selected);
                if (index >= 0) state.SelectedIndex = index;
            }
        }
        else if (reply.Length <= 3 || !int.TryParse(reply[3], out int wire) || wire != 0)
        {
            if (reply.Length <= 4 || reply[4] != "1")
                state.heroes.Add(new Hero { Id = 0, Name = reply.Length > 6 ? reply[6].Trim() : "",
                    Class = reply.Length > 5 ? ClassIndex(reply[5]) : null,
                    Level = reply.Length > 7 && int.TryParse(reply[7], out int characterLevel) && characterLevel > 0 ? characterLevel : (int?)null });
        }

        // Restoring reopens the form with the draft's name, class and league flags.
        if (restored != null && restored.Account.Length > 0 && restored.Account == state.accountKey && state.heroes.Count < state.UnlockedSlots)
            state.Restore(restored);

        state.selectionVisible = true;
        FrontDoorSteps.HeroesShown(owner, state.heroes.Count, state.token, owner.AutomaticSignIn);
        FrontDoorSource.HideSelection(owner);
        if (owner.AutomaticSignIn) FrontDoorSource.ShowRestoredAccount(owner);
        FeatureStateReader.NotifyChanged();
        state.DeletionDate = AccountDeletion.FromLogin(reply);
        // Shows the notice only for a date it has not yet been shown for.
        if (state.DeletionDate.Length > 0 && state.deletionNoticeShown != state.DeletionDate)
            state.ShowDeletionNotice();
    }

    /// <summary>
    /// Shows the deletion popup only while the game is active; the date is recorded only after Show
    /// succeeds, so a refused or throwing popup is tried again on the next Route.
    /// </summary>
    private void ShowDeletionNotice()
    {
        if (!AccountDeletion.InGame(owner))
            return;
        string date = DeletionDate;
        try
        {
            if (!SharedPopupController.Show(owner, () => new SharedPopupController.Content
            {
                Title = ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.delete.title", "Account deletion"),
                Message = string.Format(ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.frontdoor.delete.pending", "Your account and heroes are deleted on {0}. Keep your account?"), date),
                Confirm = ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.delete.keep", "Keep my account"),
                Cancel = ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.delete.continue", "Continue")
            }, KeepAccount, null))
                return;
            deletionNoticeShown = date;
        }
        catch (System.Exception error)
        {
            Debug.LogWarning("[WARNING][FrontDoorCharacterCreate][ShowDeletionNotice] notice skipped: " + error.Message);
        }
    }

    /// <summary>
    /// An empty result means the deletion was cancelled and the date is cleared; any other result
    /// sets Refusal and shows the notice again.
    /// </summary>
    private void KeepAccount()
    {
        AccountDeletion.Send(owner, true, result =>
        {
            if (result == "")
            {
                DeletionDate = "";
                return;
            }
            Refusal = ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.settings.delete.failed", "The request failed. Try again.");
            ShowDeletionNotice();
        });
    }

    public void OpenSelection()
    {
        // Reopens the roster only while the token and attempt from the last Route are still
        // current; any open form is closed.
        if (string.IsNullOrEmpty(token) || !owner.AuthenticationOwned(attempt) || owner.login_token != token)
            return;
        selectionVisible = true;
        FormOpen = false;
    }

    public void Select(int index)
    {
        // Picking is ignored while the form is open or for out-of-range indices; any error text is
        // cleared.
        if (!CanChoose || FormOpen || index < 0 || index >= heroes.Count)
            return;
        SelectedIndex = index;
        SlotRefusal = ReturnRefusalCode = Refusal = "";
    }

    public void OpenForm()
    {
        // League flags reset on opening, but name and class keep their last values.
        if (CanChoose && !FormOpen && heroes.Count < UnlockedSlots)
        {
            selfFound = hardcore = false;
            FormOpen = true;
            SlotRefusal = ReturnRefusalCode = Refusal = "";
        }
    }

    /// <summary>
    /// Hides the roster and hands over to the world list.
    /// </summary>
    private void EnterWorlds()
    {
        selectionVisible = false;
        owner.populateWorlds();
        FrontDoorSource.ShowSelection(owner);
    }

    public void Enter() => Enter(false);

    /// <summary>
    /// The retried flag lets a session refusal renew once; the retried call ends the session
    /// instead.
    /// </summary>
    private void Enter(bool retried)
    {
        if (!CanChoose || !HasHero || FormOpen) return;
        // The game connection is closed before either path so a new world choice starts from none.
        ServerNetworkManager.CloseGameConnection();
        var hero = SelectedHero;
        // Id 0 marks the hero built from the single-hero reply shape; no select request is sent
        // for it.
        if (hero.Id == 0)
        {
            EnterWorlds();
            return;
        }
        Request("/character/select.php",
            new Dictionary<string, string> { ["character_id"] = hero.Id.ToString() },
            (success, reply) =>
            {
                // Only an exact "ok,<id>" reply naming this hero counts, for example "ok,12" for
                // hero 12.
                var fields = reply.Split(',');
                bool selected = success && fields.Length == 2 && fields[0] == "ok" &&
                    long.TryParse(fields[1], out long selectedId) && selectedId == hero.Id;
                if (selected) EnterWorlds();
                else if (reply == SessionRefused && !retried) RenewSession(hero.Id);
                else if (reply == SessionRefused) SessionEnded();
                else if (string.IsNullOrEmpty(reply)) Refusal = FrontDoorSource.L("error.login", "The request failed. Try again.");
                else Refusal = reply;
                if (!selected) FrontDoorSteps.Step("world", "select_failed", false, -1);
            });
    }

    /// <summary>
    /// If renewal fails and nothing moved the revision, the session ends; if a Route or logout
    /// moved it, the failure is ignored. On success the hero is found again by id and entry retried
    /// once.
    /// </summary>
    private void RenewSession(long heroId)
    {
        int before = revision;
        Pending = true;
        Renew(renewed =>
        {
            if (!renewed)
            {
                if (revision == before) SessionEnded();
                return;
            }
            Pending = false;
            int index = heroes.FindIndex(hero => hero.Id == heroId);
            if (index < 0) return;
            SelectedIndex = index;
            Enter(true);
        });
    }

    /// <summary>
    /// Closes the form, returns to the login menu and writes a red session-ended message there.
    /// </summary>
    private void SessionEnded()
    {
        Pending = false;
        FormOpen = false;
        ReturnToLogin();
        owner.LoginForm.Write(() => "<color=red>" +
            ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.frontdoor.session.ended", "Your session ended. Sign in again.") + "</color>");
    }

    public void Close()
    {
        // Ignored while a request is pending; otherwise closes the form first and returns to login
        // only when no form is open.
        if (Pending) return;
        if (FormOpen)
            FormOpen = false;
        else
            ReturnToLogin();
    }

    private void ReturnToLogin()
    {
        selectionVisible = false;
        // Moving the revision here drops replies to requests still in flight.
        revision++;
        ServerNetworkManager.CloseGameConnection();
        owner.CancelLoginAuthentication();
        FrontDoorSource.HideSelection(owner);
        owner.re_order_login_menu();
    }

    private UnityWebRequest BuildPost(string path, Dictionary<string, string> fields)
    {
        // Adds token and device identifier to the caller's dictionary, so every form carries them;
        // requests time out after 15 seconds.
        fields["token"] = token;
        fields["hwid"] = SystemInfo.deviceUniqueIdentifier;
        var request = UnityWebRequest.Post(owner._endpoint_LoginServer.TrimEnd('/') + path, fields);
        request.timeout = 15;
        return request;
    }

    /// <summary>
    /// Builds the same create request Confirm sends, without sending it.
    /// </summary>
    public UnityWebRequest BuildRequest() =>
        BuildPost("/character/create.php", CreateFields(name, selectedClass, League));

    /// <summary>
    /// The class index selects the wire name from the catalog; "suggest" is always "1".
    /// </summary>
    private static Dictionary<string, string> CreateFields(
        string heroName, int heroClass, int league) =>
        new Dictionary<string, string>
        {
            ["name"] = heroName,
            ["class"] = ClassesCatalog.WireNames[heroClass],
            ["league"] = league.ToString(),
            ["suggest"] = "1"
        };

    /// <summary>
    /// Sets Pending and clears errors, then sends. The completed flag makes apply run at most once
    /// and disposes the request; replies that arrive after the revision moved or the roster hid are
    /// dropped. A thrown exception while building or sending reports failure with an empty reply.
    /// </summary>
    private void Request(string path, Dictionary<string, string> fields, System.Action<bool, string> apply)
    {
        Pending = true;
        SlotRefusal = ReturnRefusalCode = Refusal = "";
        int requestRevision = revision;
        bool completed = false;
        UnityWebRequest request = null;
        System.Action<bool, string> finish = null;
        finish = (success, reply) =>
        {
            if (completed)
                return;
            completed = true;
            request?.Dispose();
            if (requestRevision != revision || !SelectionVisible)
                return;
            Pending = false;
            // Replies reach apply trimmed, with null turned into empty.
            apply(success, (reply ?? "").Trim());
        };
        try
        {
            request = BuildPost(path, fields);
            Transport(request, finish);
        }
        catch (System.Exception)
        {
            finish(false, "");
        }
    }

    /// <summary>
    /// Reopens the form with the draft values without checking edit rules; callers check slots
    /// first.
    /// </summary>
    private void Restore(Draft draft)
    {
        name = draft.Name;
        selectedClass = draft.Class;
        selfFound = draft.SelfFound;
        hardcore = draft.Hardcore;
        FormOpen = true;
    }

    public void Confirm() => Confirm(false);

    private void Confirm(bool retried)
    {
        ClearHeldLeagueChoices();
        if (!CanConfirm) return;
        // Values are captured so the added hero and the draft match exactly what was sent.
        string createdName = name;
        int createdClass = selectedClass;
        int createdLeague = League;
        var draft = new Draft { Name = name, Account = accountKey, Class = selectedClass,
                                League = createdLeague, SelfFound = selfFound, Hardcore = hardcore };
        Request("/character/create.php", CreateFields(createdName, createdClass, createdLeague),
            (success, reply) =>
            {
                var fields = reply.Split(',');
                // A name-taken reply may carry a suggestion after the comma; a valid one replaces
                // the name, and Refusal holds the code for display. It is checked before the
                // success flag.
                if (fields.Length == 2 && fields[0] == NameTaken)
                {
                    if (NicknameRules.IsValid(fields[1])) name = fields[1];
                    Refusal = NameTaken;
                    return;
                }
                // Success is "ok,<id>" with a positive id; the hero is added locally at level 1
                // and selected.
                if (success && fields.Length == 2 && fields[0] == "ok" &&
                    long.TryParse(fields[1], out long id) && id > 0)
                {
                    heroes.Add(new Hero { Id = id, Name = createdName, Class = createdClass, Level = 1, League = createdLeague });
                    name = "";
                    SelectedIndex = heroes.Count - 1;
                    FormOpen = false;
                    FrontDoorSource.HideSelection(owner);
                }
                else if (reply == SessionRefused && !retried) RenewForDraft(draft);
                else if (reply == SessionRefused) EndKeepingDraft(draft);
                else Refusal = string.IsNullOrWhiteSpace(reply) ? FrontDoorSource.L("error.login", "The request failed. Try again.") : FrontDoorSource.Clean(reply);
            });
    }

    /// <summary>
    /// Ignored if another authentication attempt took over. A renewal is expected to bring a new
    /// Route; a renewal without one counts as a failure and keeps the draft.
    /// </summary>
    private void RenewForDraft(Draft draft)
    {
        int before = revision;
        int draftAttempt = attempt;
        Pending = true;
        Renew(renewed =>
        {
            if (!owner.AuthenticationOwned(draftAttempt))
                return;
            if (!renewed || revision == before)
            {
                if (revision == before) EndKeepingDraft(draft);
                return;
            }
            // Skipped if the new roster is hidden, busy or full.
            if (!SelectionVisible || Pending || heroes.Count >= UnlockedSlots) return;
            Restore(draft);
            // Stops with the form open if the league changed on restore, for example a draft with
            // League 3 when leagues are now off reads 0.
            if (League != draft.League) return;
            Confirm(true);
        });
    }

    /// <summary>
    /// Ends the session but keeps the draft so the next Route for the same account reopens the form
    /// with it.
    /// </summary>
    private void EndKeepingDraft(Draft draft)
    {
        SessionEnded();
        heldDraft = draft;
    }

    public void ConfirmSlotPurchase()
    {
        // Requires the slot feature, a server-known selected hero (Id above 0) and fewer than four
        // slots.
        if (!HeroSlotsAvailable || !CanChoose || FormOpen || SelectedHero == null ||
            SelectedHero.Id <= 0 || UnlockedSlots >= 4)
            return;
        int purchaseRevision = revision;
        int price = SlotPrice;
        int slots = UnlockedSlots;
        Hero payer = SelectedHero;
        SharedPopupController.Show(owner, () => new SharedPopupController.Content
        {
            Title = FrontDoorSource.L("ui.frontdoor.character.locked", "Locked"),
            Message = string.Format(FrontDoorSource.L(
                "ui.frontdoor.character.unlock.confirm", "Unlock a hero slot for {0} gems from {1}?"), price, payer.Name),
            Confirm = FrontDoorSource.L("ui.confirm", "Confirm"),
            Cancel = FrontDoorSource.L("ui.autogen.Cancel", "Cancel")
        }, () =>
        {
            // Confirm runs only if revision, hero, price and slot count are unchanged since the
            // popup opened, so a Route or purchase in between cancels it.
            if (!HeroSlotsAvailable || purchaseRevision != revision || SelectedHero != payer ||
                SlotPrice != price || UnlockedSlots != slots)
                return;
            UnlockSlot();
        }, null);
    }

    /// <summary>
    /// Sends the purchase charged to the selected hero. A session refusal ends the session at once
    /// with no renewal, and other failures go to SlotRefusal.
    /// </summary>
    public void UnlockSlot()
    {
        if (!HeroSlotsAvailable || !CanChoose || FormOpen || SelectedHero == null ||
            SelectedHero.Id <= 0 || UnlockedSlots >= 4)
            return;
        Hero payer = SelectedHero;
        Request("/character/slot.php",
            new Dictionary<string, string> { ["character_id"] = payer.Id.ToString() },
            (success, reply) =>
            {
                var fields = reply.Split(',');
                // Success is "ok,<gems>,<slots>" with slots rising and at most 4; for example
                // "ok,300,2" from one slot sets the hero's gems to 300 and slots to 2.
                if (success && fields.Length == 3 && fields[0] == "ok" &&
                    int.TryParse(fields[1], out int gems) && gems >= 0 &&
                    int.TryParse(fields[2], out int slots) && slots > UnlockedSlots && slots <= 4)
                {
                    payer.Gems = gems;
                    UnlockedSlots = slots;
                }
                else if (reply == SessionRefused)
                    SessionEnded();
                else if (string.IsNullOrEmpty(reply))
                    SlotRefusal = FrontDoorSource.L("error.login", "The request failed. Try again.");
                else
                    SlotRefusal = reply;
            });
    }

    /// <summary>
    /// Maps trimmed server codes to localized text; unknown non-blank replies are passed through
    /// Clean, and blank ones give the generic failure text.
    /// </summary>
    public static string RefusalText(string reply) => reply.Trim() switch
    {
        "#Error#slots" => FrontDoorSource.L("ui.frontdoor.character.slots", "No free hero slot."),
        "#Error#gems" => FrontDoorSource.L("ui.frontdoor.character.unlock.gems", "Not enough gems."),
        "#Error#max" => FrontDoorSource.L("ui.frontdoor.character.unlock.max", "All hero slots are unlocked."),
        "#Error#online" => FrontDoorSource.L("ui.frontdoor.character.unlock.online", "Log out of the game first."),
        "#Error#character" => FrontDoorSource.L("ui.frontdoor.character.missing", "This hero is not on your account."),
        NameTaken => FrontDoorSource.L("ui.frontdoor.character.name.taken", "This name is already in use."),
        "#Error#name_invalid" => FrontDoorSource.L("ui.frontdoor.character.name.characters", "A–Z first. Then A–Z or 0–9."),
        "#Error#class_invalid" => FrontDoorSource.L("ui.frontdoor.character.class.invalid", "Choose a class."),
        "#Error#exists" => FrontDoorSource.L("ui.frontdoor.character.exists", "This account already has a hero."),
        SessionRefused => ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.session.ended", "Your session ended. Sign in again."),
        "#Error#coming_soon" => FrontDoorSource.L("ui.arena.coming.soon", "Coming soon"),
        "#Error#league_fresh" => FrontDoorSource.L("ui.frontdoor.character.league.fresh", "This hero already received items. Create a new hero for this league."),
        "#Error#league" or "#Error#busy" or "#Error#database" => FrontDoorSource.L("error.manualreg.requestfailed", "The request failed. Try again later."),
        _ when !string.IsNullOrWhiteSpace(reply) => FrontDoorSource.Clean(reply),
        _ => FrontDoorSource.L("error.login", "The request failed. Try again.")
    };

    private static IEnumerator Send(UnityWebRequest request, System.Action<bool, string> complete)
    {
        yield return request.SendWebRequest();
        // Success is true only for Result.Success, but the body text is passed on either way.
        complete(request.result == UnityWebRequest.Result.Success, request.downloadHandler.text);
    }

    /// <summary>Resolves a DB class wire name to the inspector index.</summary>
    private static int? ClassIndex(string value)
    {
        // Returns null for names missing from WireNames or for indices beyond the Names list.
        int index = System.Array.IndexOf(ClassesCatalog.WireNames, value);
        return index >= 0 && index < ClassesCatalog.Names.Length ? index : (int?)null;
    }

    /// <summary>
    /// Id 0 marks the hero from the single-hero reply; nullable fields stay null when the reply
    /// lacks them. Gems change after a slot purchase.
    /// </summary>
    public sealed class Hero
    {
        public long Id;
        public string Name;
        public int? Class;
        public int? Level;
        public int BodySkin;
        public int WeaponSkin;
        public int Gems;
        public int? League;
        public int? Dead;
    }
    /// <summary>
    /// Snapshot of the creation form; Account ties it to the AccountKey it was made under.
    /// </summary>
    private sealed class Draft
    {
        public string Name;
        public string Account;
        public int Class;
        public int League;
        public bool SelfFound;
        public bool Hardcore;
    }
    /// <summary>
    /// Replaceable readers of the signed-in identity that AccountKey uses.
    /// </summary>
    internal System.Func<string> ReadFirebaseEmail = () => FirebaseAuthService.CurrentEmail;
    internal System.Func<string> ReadFirebaseUid = () => FirebaseAuthService.CurrentUid;
    internal System.Func<bool> ReadGuest = () => FirebaseAuthService.IsGuest;

    /// <summary>
    /// Empty unless the login method is Firebase. Guests get the prefix plus their uid, or empty if
    /// there is no uid; other users get their email or empty. An empty key never restores a draft.
    /// </summary>
    private static string AccountKey(ObjectHelper owner,
        System.Func<string> readEmail, System.Func<string> readUid, System.Func<bool> readGuest)
    {
        if (owner == null || owner.login_method_used != ObjectHelper.login_type.firebase) return "";
        if (readGuest()) { string uid = readUid() ?? ""; return uid.Length > 0 ? GuestPrefix + uid : ""; }
        return readEmail() ?? "";
    }
}
