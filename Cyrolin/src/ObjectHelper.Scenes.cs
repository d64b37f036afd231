/*
 * Handles per-frame hotkeys, builds potion infusion requests from the player's inventory, and
 * loads or unloads the player's map scene additively behind a loading block. A scene load is one
 * operation, identified by a generation counter, the pending flag, the owning player and the scene
 * name. load_additive_scene starts two coroutines: _loading_new_scene runs the Unity async load,
 * rescans the pathfinding grid and marks the scene ready, and wait_till_load_finishes waits for
 * that and the server flag, lifts the block and calls CmdSceneLoad. Each coroutine keeps the
 * generation it started with and rechecks OwnsSceneOperation after every yield, so CancelSceneWork
 * or a newer load makes older coroutines quit. Passing the deadline or failing to load calls
 * FailSceneOperation, which blocks later scene calls and closes the game connection, while Update
 * runs MapWatchdog to restart a load that went missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using Mirror;
using Pathfinding;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Linq;
using TMPro;
using UnityEngine.UIElements;
using Cyrolin.UI.Hud;

public partial class ObjectHelper : MonoBehaviour
{
    // Funcions that i don't want to spam on the NetworkPlayer script
    //
    // Mainly contains the menu states and buttons functions
    // And the scene async load function
    // ^
    // So, the most important is the menu buttons and async loading
    #region Variables_

    // map load diagnostics
    const float MAP_COMPLETION_CHECK_INTERVAL_SECONDS = 5f;
    /// <summary>
    /// Set only by FailSceneOperation in this file; once true, MapWatchdog stops and
    /// SetLoadingBlockActive(false) no longer hides the loading screen.
    /// </summary>
    public bool MapLoadFailed { get; private set; }

    /// <summary>
    /// True only when no scene operation is pending, no failure return is pending and no map load
    /// has failed.
    /// </summary>
    internal bool WorldReadyForReturningHeroUpdate => !_scenePending && !_returnPending && !MapLoadFailed;

    /// <summary>
    /// An empty name is never loaded, and a scene whose unload is running counts as not loaded even
    /// if Unity still reports it as loaded, so loads wait for that unload.
    /// </summary>
    bool HasLoadedMap(string sceneName) => !string.IsNullOrEmpty(sceneName) && !_sceneUnloads.Contains(sceneName) && UnityEngine.SceneManagement.SceneManager.GetSceneByName(sceneName).isLoaded;
    /// <summary>
    /// Unlike HasLoadedMap, an empty name counts as ready: HasLoadedMap("") is false but
    /// MapReady("") is true, so a location with no scene finishes without loading anything.
    /// </summary>
    bool MapReady(string sceneName) => string.IsNullOrEmpty(sceneName) || HasLoadedMap(sceneName);

    private void Update()
    {
        // UI scale and the bug report log are refreshed every frame, before any of the hotkey
        // gates below can return early.
        UiScale.Refresh();
        PersistBugReportLog();
        if (LocalPlayerObject != null)
            PlayerGeneral?.TryShowPendingStatPointRefund();
        // Uses unscaled time so the watchdog keeps running when timeScale is 0; with the 5 second
        // interval, a check at 12.3 s schedules the next at 17.3 s.
        if (Time.unscaledTime >= _nextMapWatchdog)
        {
            _nextMapWatchdog = Time.unscaledTime + MAP_COMPLETION_CHECK_INTERVAL_SECONDS;
            MapWatchdog();
        }
        // Hotkeys run only once a local player exists, while hotkeys are not locked and the
        // nickname gate is inactive.
        if (LocalPlayerObject != null && !are_hotkeys_locked && !NicknameGateActive)
        {
            // Chat blocking is computed once and reused below: it gates the gameplay shortcuts and
            // also the inventory key, which sits outside that block.
            bool chatBlocksGameplay = ChatPanelController.BlocksGameplay(IRC_UI);
            bool gameplayShortcutsAllowed = GameplayHotkeysAllowed(chatBlocksGameplay);
            if (gameplayShortcutsAllowed)
            {
                SkillHotkeys();
                // Each binding rechecks KeyBindManager.Instance, so a missing manager simply
                // disables that key.
                if (KeyBindManager.Instance != null && KeyBindManager.Instance.GetKeyDown("hp_potion"))
                {
                    PlayerGeneral.PlayerInventory.UsePotion(Item.UseAs.HPPotion);
                }
                if (KeyBindManager.Instance != null && KeyBindManager.Instance.GetKeyDown("mp_potion"))
                {
                    PlayerGeneral.PlayerInventory.UsePotion(Item.UseAs.MPPotion);
                }
                if (KeyBindManager.Instance != null && KeyBindManager.Instance.GetKeyDown("auto_aim"))
                {
                    autoAim();
                }
                if (KeyBindManager.Instance != null && KeyBindManager.Instance.GetKeyDown("pick_up_item"))
                {
                    pickUp();
                }
                if (KeyBindManager.Instance != null && KeyBindManager.Instance.GetKeyDown("open_menu"))
                {
                    GameMenuController menu = GetComponentInChildren<GameMenuController>(true);
                    // An open menu is closed; otherwise the HUD view's menu is preferred and the
                    // GameMenuController is the fallback.
                    if (menu?.IsShown == true)
                    {
                        menu.CloseMenu();
                    }
                    else
                    {
                        HudRuntimeController hud = GetComponent<HudRuntimeController>();
                        if (hud?.View != null)
                            hud.OpenMenu();
                        else
                            menu?.OpenMenu();
                        // _s_menu runs only if the GameMenuController ended up shown, so opening
                        // the menu through the HUD view alone does not trigger it.
                        if (menu?.IsShown == true)
                            _s_menu();
                    }
                }
                if (KeyBindManager.Instance != null && KeyBindManager.Instance.GetKeyDown("open_pet_menu"))
                {
                    TogglePetList();
                }
                if (KeyBindManager.Instance != null && KeyBindManager.Instance.GetKeyDown("open_quest_log"))
                {
                    // The quest key toggles: an open quests panel is closed, otherwise the current
                    // quests are populated, which opens the log.
                    if (QuestsPanelController.Find(this)?.IsOpen == true)
                        QuestsPanelController.Find(this)?.Close();
                    else
                        populate_current_quests();
                }
                if (KeyBindManager.Instance != null && KeyBindManager.Instance.GetKeyDown("open_achievements") && AchievementPanelController != null)
                {
                    AchievementPanelController.Toggle();
                }
            }

            // The inventory key is outside the gameplay shortcut block so it can still close the
            // items window while another UI window is active; opening still requires shortcuts to
            // be allowed, and blocking chat stops both.
            if (!chatBlocksGameplay && KeyBindManager.Instance != null && KeyBindManager.Instance.GetKeyDown("open_inv"))
            {
                if (is_inventory_open)
                {
                    ItemsWindowController.CloseOwned();
                    // Closing the window also resets any pending inventory action.
                    Inventory.resetInventoryAction();
                    
                }
                else if (gameplayShortcutsAllowed)
                {
                    OpenItemsWindow();
                }
                
            }

            // toggleChatKey holds the bound key only on the frame the binding fires, and
            // KeyCode.None otherwise, which HandleChatHotkeys treats as no toggle this frame.
            KeyBindManager bindings = KeyBindManager.Instance;
            KeyCode toggleChatKey = bindings != null && bindings.GetKeyDown("open_chat")
                ? bindings.GetBinding("open_chat").Key
                : KeyCode.None;
            // Enter and the Submit button are polled raw here, apart from the key bindings,
            // because chat focusing works on those inputs directly.
            HandleChatHotkeys(
                Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter),
                Input.GetButtonDown("Submit"),
                toggleChatKey);
        }
    }

    /// <summary>
    /// Gameplay keys are allowed only when chat does not block them and no UI window is active; a
    /// missing EventSystemManager counts as no active windows.
    /// </summary>
    internal static bool GameplayHotkeysAllowed(bool chatBlocksGameplay)
    {
        return !chatBlocksGameplay
            && (EventSystemManager.Instance == null || !EventSystemManager.Instance.HasActiveUIWindows());
    }

    /// <summary>
    /// Looks up the HudRuntimeController once and caches it; returns true while the emotes panel is
    /// open or when emotes consumed Enter this frame, so chat does not also act on that Enter.
    /// </summary>
    internal bool EmotesOwnsSubmit()
    {
        if (cachedHudRuntime == null)
            TryGetComponent(out cachedHudRuntime);
        return cachedHudRuntime != null
            && cachedHudRuntime.View != null
            && (cachedHudRuntime.View.OpenPanel == "emotes"
                || cachedHudRuntime.View.ConsumedEmoteSubmitThisFrame);
    }

    /// <summary>
    /// First lets Enter or Submit focus the chat input, then applies the toggle key to open or
    /// close chat; the early returns keep one key press from doing both.
    /// </summary>
    internal void HandleChatHotkeys(bool enterPressed, bool submitPressed, KeyCode toggleChatKey)
    {
        ChatPanelController chat = ChatPanelController.Instance;
        // When the toggle key is bound to Enter, the same press could focus chat and then toggle
        // it, which the checks below prevent.
        bool toggleChatIsEnter = toggleChatKey == KeyCode.Return || toggleChatKey == KeyCode.KeypadEnter;

        // Unity UI submits the Enter that was used to close chat on the key-up
        // frame, before our polling code sees it. Claiming that release
        // prevents the click or old chat selection from opening it.
        if (enterPressed
            && chat != null
            && chat.Source == IRC_UI
            && chat.ReleasedInputOnSubmitThisFrame)
        {
            return;
        }

        if (IRC_UI.input_ready)
        {
            // If Enter is the toggle and chat is already open, focusing is skipped so the toggle
            // path below closes chat; if chat was closed, Enter opens and focuses it and then
            // returns so the toggle does not close it again.
            if (chat?.UsesDesktopWindow == true && chat.Source == IRC_UI)
            {
                if (enterPressed
                    && (!toggleChatIsEnter || !IRC_UI.is_chat_open)
                    && !KeyBindManager.Typing
                    && !EmotesOwnsSubmit()
                    && !chat.OtherWindowsOwnKeyboard
                    && (chat.IsShown || ChatPanelController.TryOpen(IRC_UI)))
                {
                    chat.FocusInputFromSubmit();

                    if (toggleChatIsEnter)
                        return;
                }
            }
            else if (submitPressed && IRC_UI.is_chat_open && chat?.IsShown == true && !KeyBindManager.Typing
                && !EmotesOwnsSubmit())
            {
                chat.FocusInput();
            }
        }

        // Nothing to toggle this frame, or the user is typing a key binding.
        if (toggleChatKey == KeyCode.None || KeyBindManager.Typing)
            return;
        if (toggleChatIsEnter && EmotesOwnsSubmit())
            return;
        if (IRC_UI.is_chat_open)
        {
            // Closing chat also closes its item preview.
            CloseChatItemPreview();
            ChatPanelController.TryHide(IRC_UI);
        }
        else
        {
            ChatPanelController.TryOpen(IRC_UI);
        }
    }


    public void OpenPotionInfusionPanel()
    {
        PotionInfusionPanelController.ShowInfusionPanel();
    }

    public void OpenPotionInfusionRecipe(int recipeId)
    {
        PotionInfusionPanelController.ShowRecipe(recipeId);
    }

    /// <summary>
    /// All outputs are set before any check so callers get defined values on failure. The target
    /// potion is found first, then the materials payload, and the first failing step's message is
    /// returned.
    /// </summary>
    public bool TryBuildPotionInfusionPanelAttemptRequest(
        out int potionUid,
        out int[] materialTypes,
        out int[] materialAmounts,
        out int catalystUid,
        out string failureReason)
    {
        potionUid = 0;
        materialTypes = null;
        materialAmounts = null;
        catalystUid = 0;
        failureReason = string.Empty;

        if (PlayerGeneral == null || Inventory == null || ItemDatabase == null)
        {
            failureReason = "Missing player/inventory references.";
            return false;
        }

        if (!TryFindPotionInfusionTargetPotionUid(out potionUid, out string potionError))
        {
            failureReason = potionError;
            return false;
        }

        if (!TryBuildPotionInfusionAttemptPayload(
            out materialTypes,
            out materialAmounts,
            out catalystUid,
            out string payloadError))
        {
            failureReason = payloadError;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only logs the fixed disabled message; no request is built or sent.
    /// </summary>
    private void TriggerPotionInfusionDevHotkeyAttempt()
    {
        ShowPotionInfusionDevHotkeyFeedback("[PotionInfusion][DevTest] Disabled outside development builds.");
    }

    /// <summary>
    /// Equipped items are searched before the inventory, so an equipped potion is chosen over a
    /// carried one.
    /// </summary>
    private bool TryFindPotionInfusionTargetPotionUid(out int potionUid, out string error)
    {
        potionUid = 0;
        error = string.Empty;

        if (TryFindPotionUidInList(Inventory.EquippedList, out potionUid))
            return true;

        if (TryFindPotionUidInList(Inventory.InventoryList, out potionUid))
            return true;

        error = "No HP/MP potion found in equipped items or inventory.";
        return false;
    }

    /// <summary>
    /// Returns the unique ID of the first HP or MP potion in list order. Null entries and item IDs
    /// unknown to the database are skipped, and a null list yields false.
    /// </summary>
    private bool TryFindPotionUidInList(List<InventoryItem> itemList, out int potionUid)
    {
        potionUid = 0;
        if (itemList == null)
            return false;

        for (int i = 0; i < itemList.Count; i++)
        {
            InventoryItem invItem = itemList[i];
            if (invItem == null)
                continue;

            Item itemData = ItemDatabase.FetchItemByID(invItem.itemID);
            if (itemData == null)
                continue;

            bool isHpPotion = itemData.useAs == Item.UseAs.HPPotion;
            bool isMpPotion = itemData.useAs == Item.UseAs.MPPotion;
            if (isHpPotion || isMpPotion)
            {
                potionUid = invItem.itemUniqueID;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Picks the first recipe, in database order, that has exactly three materials, has been
    /// discovered, is covered by held materials, and whose catalyst, if one is needed, is in the
    /// inventory.
    /// </summary>
    private bool TryBuildPotionInfusionAttemptPayload(
        out int[] materialTypes,
        out int[] materialAmounts,
        out int catalystUid,
        out string error)
    {
        materialTypes = null;
        materialAmounts = null;
        catalystUid = 0;
        error = string.Empty;

        // The materials list feeds the held amounts map and the inventory list is searched for
        // catalysts, so both must exist.
        if (Inventory.MaterialsList == null || Inventory.InventoryList == null)
        {
            error = "Inventory materials are not available yet.";
            return false;
        }

        Dictionary<material.material_translation, int> heldMaterials = BuildHeldMaterialsMap();
        if (heldMaterials.Count == 0)
        {
            error = "No materials available for infusion.";
            return false;
        }

        var recipes = PotionInfusionRecipeDatabase.GetAllRecipes();
        PotionInfusionRecipe firstMissingCatalystRecipe = null;

        for (int i = 0; i < recipes.Count; i++)
        {
            PotionInfusionRecipe recipe = recipes[i];
            if (recipe == null)
                continue;
            // Recipes without exactly three materials are skipped here because
            // BuildPayloadFromRecipe fills fixed three-slot arrays.
            if (recipe.materials == null || recipe.materials.Count != 3)
                continue;
            if (PlayerGeneral.potionInfusionData?.HasDiscovered(recipe.ID) != true)
                continue;
            if (!HasMaterialsForRecipe(recipe, heldMaterials))
                continue;

            bool requiresCatalyst = recipe.RequiresCatalyst();
            if (!requiresCatalyst)
            {
                catalystUid = 0;
                return BuildPayloadFromRecipe(recipe, out materialTypes, out materialAmounts, out error);
            }

            if (TryFindCatalystUidForRecipe(recipe, out int foundCatalystUid))
            {
                catalystUid = foundCatalystUid;
                return BuildPayloadFromRecipe(recipe, out materialTypes, out materialAmounts, out error);
            }

            // Only the first recipe that failed just on its catalyst is kept: if recipes A and B
            // both lack a catalyst, the error lists A's accepted IDs.
            if (firstMissingCatalystRecipe == null)
                firstMissingCatalystRecipe = recipe;
        }

        if (firstMissingCatalystRecipe != null)
        {
            var acceptedIds = firstMissingCatalystRecipe.GetAcceptedCatalystIds();
            error = "Missing catalyst item in inventory. Accepted IDs: " + string.Join(",", acceptedIds);
            return false;
        }

        error = "No infusion recipe found with enough materials.";
        return false;
    }

    /// <summary>
    /// Maps each held material to its amount; amounts of zero or less are left out, and if a name
    /// appears twice the later entry overwrites the earlier.
    /// </summary>
    private Dictionary<material.material_translation, int> BuildHeldMaterialsMap()
    {
        Dictionary<material.material_translation, int> heldMaterials = new Dictionary<material.material_translation, int>();
        for (int i = 0; i < Inventory.MaterialsList.Count; i++)
        {
            material mat = Inventory.MaterialsList[i];
            if (mat == null || mat.Amount_held <= 0)
                continue;
            heldMaterials[mat.Material_name] = mat.Amount_held;
        }
        return heldMaterials;
    }

    /// <summary>
    /// Each requirement must be present with at least the required amount: needing 3 while holding
    /// 2 returns false. Nothing is deducted, so recipes are checked one at a time.
    /// </summary>
    private bool HasMaterialsForRecipe(
        PotionInfusionRecipe recipe,
        Dictionary<material.material_translation, int> heldMaterials)
    {
        foreach (KeyValuePair<material.material_translation, int> requirement in recipe.materials)
        {
            if (!heldMaterials.TryGetValue(requirement.Key, out int heldAmount))
                return false;
            if (heldAmount < requirement.Value)
                return false;
        }
        return true;
    }

    /// <summary>
    /// An empty accepted list counts as found with catalyst UID 0.
    /// </summary>
    private bool TryFindCatalystUidForRecipe(PotionInfusionRecipe recipe, out int catalystUid)
    {
        catalystUid = 0;
        var acceptedCatalystIds = recipe.GetAcceptedCatalystIds();
        if (acceptedCatalystIds.Count == 0)
        {
            return true;
        }

        // Only the inventory list is searched, not equipped items, and the first item whose type
        // ID is accepted wins.
        for (int i = 0; i < Inventory.InventoryList.Count; i++)
        {
            InventoryItem invItem = Inventory.InventoryList[i];
            if (invItem == null)
                continue;

            if (acceptedCatalystIds.Contains(invItem.itemID))
            {
                catalystUid = invItem.itemUniqueID;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Sorting by the numeric material value gives a fixed order however the recipe dictionary
    /// enumerates: keys 7, 2, 5 become types [2, 5, 7], with amounts kept at the same indexes.
    /// </summary>
    private bool BuildPayloadFromRecipe(
        PotionInfusionRecipe recipe,
        out int[] materialTypes,
        out int[] materialAmounts,
        out string error)
    {
        materialTypes = null;
        materialAmounts = null;
        error = string.Empty;

        var sorted = recipe.materials
            .OrderBy(requirement => (int)requirement.Key)
            .ToList();

        // Rechecks the count so the three-slot arrays are never filled from a recipe of another
        // size.
        if (sorted.Count != 3)
        {
            error = "Recipe payload is invalid (expected 3 materials).";
            return false;
        }

        materialTypes = new int[3];
        materialAmounts = new int[3];
        for (int i = 0; i < sorted.Count; i++)
        {
            materialTypes[i] = (int)sorted[i].Key;
            materialAmounts[i] = sorted[i].Value;
        }

        return true;
    }

    private void ShowPotionInfusionDevHotkeyFeedback(string message)
    {
        // Log lines carry the object's scene name so messages can be traced to a scene.
        Debug.Log("[INFO][" + gameObject.scene.name + "][ObjectHelper][ShowPotionInfusionDevHotkeyFeedback] " + message);
    }

    /// <summary>
    /// Toggles the fish book, passing the player's fishing data when it is shown; without an
    /// assigned controller it only logs a warning.
    /// </summary>
    public void ToggleFishBook()
    {
        if (FishBookUIController != null)
        {
            if (FishBookUIController.IsVisible)
            {
                FishBookUIController.Hide();
            }
            else
            {
                FishBookUIController.Show(PlayerGeneral._fishingData);
            }
        }
        else
        {
            Debug.LogWarning("[WARNING] [FishBookUIController] Not assigned in ObjectHelper!");
        }
    }
    #endregion
    #region Additive Scene và Load_screen
    /// <summary>
    /// handles the additive scene loading and blocks any input untill everything  is loaded
    /// is state depend on the server
    /// </summary>
    public void scene_load_unload(string _old, string _new)
    {
        // Ignored after a failed load has started the return, or before the player exists.
        if (_returnPending || PlayerGeneral == null) return;

        PlayerGeneral player = PlayerGeneral;

        Debug.Log($"[SCENE_DEBUG] scene_load_unload ENTER: old='{_old}' new='{_new}' server_load_finish={player.server_load_finish} loadingSceneAsync={(loadingSceneAsync != null ? (loadingSceneAsync.isDone ? "done" : "in-progress") : "null")} sceneCount={UnityEngine.SceneManagement.SceneManager.sceneCount} frame={Time.frameCount}");
        Debug.Log("[SCENE_DEBUG] scene_load_unload LOADED_SCENES: " + GetLoadedScenesDebugString());

        // The old scene is unloaded in its own coroutine, at the same time as the new load; the
        // load coroutine waits for that unload if both name the same scene.
        if (!string.IsNullOrEmpty(_old) && _old != _new)
            StartCoroutine(unloading(_old));

        // An empty new scene cancels a pending load and drops the loading block at full progress;
        // with nothing pending it does nothing.
        if (string.IsNullOrEmpty(_new))
        {
            if (!_scenePending) return;

            CancelSceneWork();
            FrontDoorLoad.Get(this).Progress = 1f;
            SetLoadingBlockActive(false);
            return;
        }

        load_additive_scene(_new);
    }

    /// <summary>
    /// Starts a load for the player's location when nothing is pending and that map is not loaded;
    /// an empty location name also starts one, which then only waits for the server.
    /// </summary>
    public void EnsureMapLoad()
    {
        if (_returnPending || _scenePending || PlayerGeneral?.PlayerGuild == null) return;

        string sceneName = PlayerGeneral.PlayerGuild.player_location_scene_name;
        if (!HasLoadedMap(sceneName))
            load_additive_scene(sceneName);
    }

    /// <summary>
    /// Runs only after the server reports its load finished. It does nothing while a pending
    /// operation already targets this player and the current location, or while nothing is pending
    /// and the map is loaded.
    /// </summary>
    internal void MapWatchdog()
    {
        if (_returnPending
            || MapLoadFailed
            || PlayerGeneral == null
            || !PlayerGeneral.server_load_finish)
        {
            return;
        }

        string sceneName = PlayerGeneral.PlayerGuild != null
            ? PlayerGeneral.PlayerGuild.player_location_scene_name : null;
        if (string.IsNullOrEmpty(sceneName))
            return;

        // A pending load for an older scene, such as 'A' while the location now says 'B', does not
        // satisfy this check, so a load for 'B' starts.
        if (_scenePending
            ? ReferenceEquals(_scenePlayer, PlayerGeneral) && _sceneName == sceneName
            : HasLoadedMap(sceneName))
        {
            return;
        }

        Debug.LogWarning(
            "[WARNING] [SCENE_DEBUG] Map '" + sceneName + "' is not loaded and no load runs: start it again");
        load_additive_scene(sceneName);
    }

    /// <summary>
    /// If EnsureMapLoad started a load, _scenePending is now true and this returns, leaving
    /// wait_till_load_finishes to lift the block later.
    /// </summary>
    public void FinishTeleportLoading()
    {
        EnsureMapLoad();
        if (_returnPending || _scenePending || PlayerGeneral?.PlayerGuild == null) return;
        if (!HasLoadedMap(PlayerGeneral.PlayerGuild.player_location_scene_name)) return;
        FrontDoorLoad.Get(this).Progress = 1f;
        SetLoadingBlockActive(false);
    }

    /// <summary>
    /// Bumping the generation makes every coroutine holding the old value fail OwnsSceneOperation.
    /// keepWait and keepLoad let FailSceneOperation avoid stopping the coroutine it is called from;
    /// the fields are cleared either way.
    /// </summary>
    private void CancelSceneWork(bool keepWait = false, bool keepLoad = false)
    {
        _sceneGeneration++;
        _scenePending = false;
        _scenePlayer = null;
        _sceneName = null;
        Coroutine waitScene = _waitForLoadCoroutine;
        Coroutine loadScene = _loadingNewSceneCoroutine;
        _waitForLoadCoroutine = _loadingNewSceneCoroutine = null;
        if (!keepWait && waitScene != null) StopCoroutine(waitScene);
        if (!keepLoad && loadScene != null) StopCoroutine(loadScene);
        scene_load_status.Clear();
    }

    /// <summary>
    /// A repeat request for the same player and scene while it is pending is ignored so its
    /// coroutines are not restarted; any other request cancels earlier work and starts a fresh
    /// deadline.
    /// </summary>
    bool BeginSceneOperation(PlayerGeneral player, string sceneName)
    {
        if (_returnPending || player == null || player.PlayerGuild == null) return false;
        if (_scenePending && ReferenceEquals(_scenePlayer, player) && _sceneName == sceneName)
            return false;
        CancelSceneWork();
        _scenePlayer = player;
        _sceneName = sceneName;
        _sceneDeadline = Time.realtimeSinceStartupAsDouble + MAP_COMPLETION_TIMEOUT_SECONDS;
        _scenePending = true;
        return true;
    }

    /// <summary>
    /// Only affects a pending operation and ignores non-positive values: a deadline at 100.0
    /// extended by 5 becomes 105.0.
    /// </summary>
    public void ExtendSceneDeadline(float seconds)
    {
        if (!_scenePending || seconds <= 0f) return;
        _sceneDeadline += seconds;
    }

    /// <summary>
    /// The operation must still be the current generation for the current player, and the player's
    /// location must still equal the scene, so a location change mid-load abandons the coroutines.
    /// A null location compares as "", matching the empty name load_additive_scene uses for null.
    /// </summary>
    bool OwnsSceneOperation(int operation, PlayerGeneral player, string sceneName)
    {
        return !_returnPending
            && _scenePending
            && operation == _sceneGeneration
            && player != null
            && ReferenceEquals(PlayerGeneral, player)
            && ReferenceEquals(_scenePlayer, player)
            && _sceneName == sceneName
            && player.PlayerGuild != null
            && (player.PlayerGuild.player_location_scene_name ?? "") == sceneName;
    }

    void FailSceneOperation(int operation, bool fromLoad, string reason)
    {
        // A failure reported by a stale generation is ignored.
        if (_returnPending || operation != _sceneGeneration) return;
        FrontDoorSteps.Step("result", "map_" + reason, true);
        Debug.LogWarning(
            "[WARNING] [SCENE_DEBUG] Map load failed: '" + _sceneName + "', " + reason);
        // _returnPending is set before cancelling so scene calls made from here on return at once.
        _returnPending = true;
        MapLoadFailed = true;
        CancelSceneWork(keepWait: !fromLoad, keepLoad: fromLoad);
        FrontDoorLoad load = FrontDoorLoad.Get(this);
        load.Write(() => FrontDoorSource.L(
            "ui.frontdoor.map.failed",
            "Could not load the map."),
            error: true);
        // The bar is hidden but the block stays visible with the error text, and the game
        // connection is closed.
        load.BarVisible = false;
        SetLoadingBlockActive(true);
        ServerNetworkManager.CloseGameConnection();
    }

    public void load_additive_scene(string scene_name)
    {
        // Null becomes "" so ownership checks compare against the same empty name.
        scene_name = scene_name ?? "";
        if (!BeginSceneOperation(PlayerGeneral, scene_name))
            return;

        FrontDoorLoad load = FrontDoorLoad.Get(this);
        load.WriteLocalized("ui.loading.map");
        load.BarVisible = true;
        load.Progress = 0f;
        SetLoadingBlockActive(true);
        // The status starts as MapReady, so an empty or already loaded map skips the load
        // coroutine and only the wait coroutine runs.
        scene_load_status[scene_name] = MapReady(scene_name);
        if (!string.IsNullOrEmpty(scene_name)
            && !scene_load_status[scene_name])
        {
            // Both coroutines read the generation, player and scene set by BeginSceneOperation, so
            // they must start after it returns true.
            _loadingNewSceneCoroutine = StartCoroutine(
                _loading_new_scene(scene_name)
            );
        }
        _waitForLoadCoroutine = StartCoroutine(
            wait_till_load_finishes()
        );
    }

    /// <summary>
    /// After a failure, a hide request leaves the block visible. Showing it stops map ambience and
    /// clears the ground surface; hiding it restores both for the player's current map.
    /// </summary>
    public void SetLoadingBlockActive(bool active)
    {
        if (active || !MapLoadFailed)
            FrontDoorLoad.Get(this).Visible = active;
        if (active)
        {
            MapAmbience.StopAll();
            GroundSurface.SetCurrentMap(null);
            return;
        }
        // A failed heavy load must not leave stale client audio/surface state.
        if (!MapLoadFailed)
        {
            string map = PlayerGeneral != null
                && PlayerGeneral.PlayerGuild != null
                ? PlayerGeneral.PlayerGuild.player_location_scene_name : null;
            if (!string.IsNullOrEmpty(map))
            {
                MapAmbience.SetMap(map, EXP_PRIME);
                GroundSurface.SetCurrentMap(map);
            }
        }
    }

    /// <summary>
    /// Keeps the generation and player when it starts; in batch mode in the editor it waits one
    /// plain frame instead of the end of the frame.
    /// </summary>
    IEnumerator _loading_new_scene(string scene_name)
    {
        int operation = _sceneGeneration;
        PlayerGeneral player = _scenePlayer;
        if (Application.isEditor && Application.isBatchMode)
            yield return null;
        else
            yield return new WaitForEndOfFrame();

        if (!OwnsSceneOperation(operation, player, scene_name))
            yield break;
        if (Time.realtimeSinceStartupAsDouble >= _sceneDeadline)
        {
            FailSceneOperation(operation, true, "timeout");
            yield break;
        }

        // Waits until the unload coroutine removes this scene's name, while still giving up on a
        // lost operation or the deadline.
        while (_sceneUnloads.Contains(scene_name))
        {
            if (!OwnsSceneOperation(operation, player, scene_name))
                yield break;
            if (Time.realtimeSinceStartupAsDouble >= _sceneDeadline)
            {
                FailSceneOperation(operation, true, "timeout");
                yield break;
            }
            yield return null;
        }

        AsyncOperation load;
        // A load already running for this scene is reused, so a second request waits on the same
        // AsyncOperation instead of loading a second copy.
        _sceneLoads.TryGetValue(scene_name, out load);
        if (load == null && !HasLoadedMap(scene_name))
        {
            try
            {
                // A scene that cannot be loaded, or an exception here, leaves load null and fails
                // the operation as unavailable.
                if (Application.CanStreamedLevelBeLoaded(scene_name))
                    load = SceneManager.LoadSceneAsync(
                        scene_name,
                        LoadSceneMode.Additive
                    );
            }
            catch (Exception e)
            {
                Debug.LogWarning(
                    "[WARNING] [SCENE_DEBUG] Could not start map load: " + e.Message);
            }
            if (load == null)
            {
                FailSceneOperation(operation, true, "unavailable");
                yield break;
            }
            _sceneLoads[scene_name] = loadingSceneAsync = load;
        }

        while (load != null && !load.isDone)
        {
            if (!OwnsSceneOperation(operation, player, scene_name))
                yield break;
            if (Time.realtimeSinceStartupAsDouble >= _sceneDeadline)
            {
                FailSceneOperation(operation, true, "timeout");
                yield break;
            }
            // Progress is divided by 0.9 and clamped to fill the bar: 0.45 shows as 0.5, and 1.0
            // clamps to 1.
            FrontDoorLoad.Get(this).Progress =
                Mathf.Clamp01(load.progress / 0.9f);
            yield return null;
        }

        if (!OwnsSceneOperation(operation, player, scene_name))
            yield break;
        if (Time.realtimeSinceStartupAsDouble >= _sceneDeadline)
        {
            FailSceneOperation(operation, true, "timeout");
            yield break;
        }
        // The scene can be unloaded between the load finishing and this point, which HasLoadedMap
        // catches as unavailable.
        _sceneLoads.Remove(scene_name);
        if (!HasLoadedMap(scene_name))
        {
            FailSceneOperation(operation, true, "unavailable");
            yield break;
        }

        // The pathfinding grid is rescanned once the map's objects exist in the world.
        scan_grid();

        // Waits one more real second, still checking ownership and the deadline, before marking
        // the scene ready.
        double p = Time.realtimeSinceStartupAsDouble + 1;
        while (Time.realtimeSinceStartupAsDouble < p)
        {
            if (!OwnsSceneOperation(operation, player, scene_name))
                yield break;
            if (Time.realtimeSinceStartupAsDouble >= _sceneDeadline)
            {
                FailSceneOperation(operation, true, "timeout");
                yield break;
            }
            yield return null;
        }
        if (!OwnsSceneOperation(operation, player, scene_name))
            yield break;
        if (Time.realtimeSinceStartupAsDouble >= _sceneDeadline)
        {
            FailSceneOperation(operation, true, "timeout");
            yield break;
        }
        // wait_till_load_finishes polls this status; the draw probe then runs on its own.
        scene_load_status[scene_name] = true;
        _loadingNewSceneCoroutine = null;
        Debug.Log(
            $"[SCENE_DEBUG] map loaded scene='{scene_name}' frame={Time.frameCount}");
        StartCoroutine(WorldDrawProbe.Check(this, scene_name));
    }
    /// <summary>
    /// Scans only while the A* object is active and a grid graph exists; exceptions are logged and
    /// not rethrown, so a failed scan does not stop the load.
    /// </summary>
    void scan_grid(){
        try{
            if(Astar_object.activeInHierarchy){
                GridGraph _graph = AstarPath.active.data.gridGraph;
                if(_graph != null)
                    AstarPath.active.Scan(_graph);
            }
        }catch(Exception e){
            Debug.LogError("[ERROR][ObjectHelper][scan_path_grid] " + e.ToString());
        }
    }

    /// <summary>
    /// Waits for the server to report its load finished, then for the scene status and at least one
    /// second, lifts the block, waits another second and calls CmdSceneLoad(true) on the player.
    /// </summary>
    IEnumerator wait_till_load_finishes()
    {
        PlayerGeneral player = _scenePlayer;
        string sceneName = _sceneName;
        int operation = _sceneGeneration;
        while (OwnsSceneOperation(operation, player, sceneName)
               && !player.server_load_finish)
        {
            if (Time.realtimeSinceStartupAsDouble >= _sceneDeadline)
            {
                FailSceneOperation(operation, false, "timeout");
                yield break;
            }
            yield return null;
        }
        if (!OwnsSceneOperation(operation, player, sceneName)) yield break;

        // Runs for at least one second and until the status is true; a missing status entry counts
        // as not ready.
        double p=Time.realtimeSinceStartupAsDouble+1;
        while (Time.realtimeSinceStartupAsDouble < p
               || !scene_load_status.TryGetValue(sceneName, out bool status) || !status)
        {
            if (!OwnsSceneOperation(operation, player, sceneName)) yield break;
            if (Time.realtimeSinceStartupAsDouble >= _sceneDeadline)
            {
                FailSceneOperation(operation, false, "timeout");
                yield break;
            }
            yield return null;
        }
        if (!OwnsSceneOperation(operation, player, sceneName)) yield break;
        if (Time.realtimeSinceStartupAsDouble >= _sceneDeadline)
        {
            FailSceneOperation(operation, false, "timeout");
            yield break;
        }
        // Catches a map unloaded after its status was set; an empty scene name passes here.
        if (!MapReady(sceneName))
        {
            FailSceneOperation(operation, false, "unavailable");
            yield break;
        }
        SetLoadingBlockActive(false);
        FrontDoorSteps.Step("result", "in_world", true);
        p = Time.realtimeSinceStartupAsDouble + 1;
        while (Time.realtimeSinceStartupAsDouble < p)
        {
            if (!OwnsSceneOperation(operation, player, sceneName)) yield break;
            if (Time.realtimeSinceStartupAsDouble >= _sceneDeadline)
            {
                FailSceneOperation(operation, false, "timeout");
                yield break;
            }
            yield return null;
        }
        if (!OwnsSceneOperation(operation, player, sceneName)) yield break;
        if (Time.realtimeSinceStartupAsDouble >= _sceneDeadline)
        {
            FailSceneOperation(operation, false, "timeout");
            yield break;
        }
        if (!OwnsSceneOperation(operation, player, sceneName)) yield break;
        // Ownership is checked again before and after this call, so state of a newer operation
        // started meanwhile is not cleared below.
        player.CmdSceneLoad(true);
        if (!OwnsSceneOperation(operation, player, sceneName)) yield break;
        _scenePending = false;
        _waitForLoadCoroutine = null;
    }

    /// <summary>
    /// Clearing the status makes any running wait coroutine keep waiting until the load coroutine
    /// sets it again.
    /// </summary>
    public void ClearSceneLoadStatus()
    {
        scene_load_status.Clear();
    }

    public IEnumerator unloading(string scene_name){
        Debug.Log($"[SCENE_DEBUG] unloading ENTER scene='{scene_name}' isValid={UnityEngine.SceneManagement.SceneManager.GetSceneByName(scene_name).IsValid()} frame={Time.frameCount}");
        
        // Chỉ yield nếu sceneUnload chưa được tạo bởi scene khác
        if(!_sceneUnloads.Add(scene_name))
        {
            while(_sceneUnloads.Contains(scene_name))
                yield return null;
            yield break;
        }

        try
        {
            AsyncOperation load;
            // An unfinished load of the same scene is awaited first, so the unload always acts on
            // a completed load.
            if(_sceneLoads.TryGetValue(scene_name, out load) && !load.isDone)
                yield return load;
            _sceneLoads.Remove(scene_name);

            UnityEngine.SceneManagement.Scene map =
                SceneManager.GetSceneByName(scene_name);
            // A scene that is not loaded needs no unload; the finally block still removes the
            // name.
            if(!map.isLoaded) yield break;

            AsyncOperation unload =
                SceneManager.UnloadSceneAsync(
                    map,
                    UnloadSceneOptions.UnloadAllEmbeddedSceneObjects);
            if(unload == null) yield break;

            loadingSceneAsync = unload;
            yield return unload;

            Debug.Log("[SCENE_DEBUG] unloading DONE scene='" + scene_name + "' loaded_scenes=" + GetLoadedScenesDebugString());
        }
        finally
        {
            // Runs on each exit path of the try, including the early yield breaks, so waiting
            // unload callers and loads are released.
            _sceneUnloads.Remove(scene_name);
        }
    }
    /// <summary>
    /// Lists every scene Unity tracks with its loaded state, for example "[A(loaded=True),
    /// B(loaded=False)]".
    /// </summary>
    public string GetLoadedScenesDebugString()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("[");
        for(int i = 0; i < UnityEngine.SceneManagement.SceneManager.sceneCount; i++)
        {
            var scene = UnityEngine.SceneManagement.SceneManager.GetSceneAt(i);
            if(i > 0) sb.Append(", ");
            sb.Append($"{scene.name}(loaded={scene.isLoaded})");
        }
        sb.Append("]");
        return sb.ToString();
    }
    #endregion

}
