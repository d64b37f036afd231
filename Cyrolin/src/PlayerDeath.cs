/*
 * Runs a networked player's death and respawn cycle on the client. triggerPlayerDeath swaps in the
 * dead sprite and, for the local player, opens the death panel; triggerRevival restores the live
 * state and closes it. A respawn goes out through CmdRespawn, or through CmdAcceptRevival when a
 * revival offer is accepted, and CheckRespawnSuccess then waits for isPlayerDead to change,
 * reopening the panel on timeout. respawnPending, deathSoundPlayed and selectedTip are shared by
 * these paths. When respawn is not allowed, a countdown leads to a spectate button that hides the
 * panel and polls allow_respawn until it turns true.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using Mirror;
using TMPro;
using System;
using UnityEngine.UIElements;
public class PlayerDeath : NetworkBehaviour
{
    private PlayerGeneral PlayerGeneral;
    public Sprite DeadPlayerSprite;
    public bool isPlayerDead = false;
    private bool deathSoundPlayed = false;
    /// <summary>
    /// Cached and reused by CheckForRespawnAvailable, so its polling loop yields the same wait
    /// object every half second instead of creating a new one.
    /// </summary>
    private readonly WaitForSeconds respawnPermissionWait = new WaitForSeconds(0.5f);
    private Coroutine respawnCheckCoroutine;
    /// <summary>
    /// Seconds CheckRespawnSuccess waits for a state change after its fixed half-second delay, so
    /// about 5.5 seconds pass in all before it gives up.
    /// </summary>
    private float respawnTimeout = 5f;
    /// <summary>
    /// Set when the local player requests a respawn and cleared when CheckRespawnSuccess ends or
    /// the player revives; while set, the panel shows a disabled "respawning" button and revival
    /// offers and EnableRespawnAction are ignored.
    /// </summary>
    private bool respawnPending = false;
    private string DeathMsg = "";
    public string CurrentDeathTip => DeathTipCatalog.Tip(selectedTip);
    public string CurrentDeathTipIcon => DeathTipCatalog.Icon(selectedTip);
    public VisualTreeAsset DeathLayout;
    private DeathPanelController deathPanel;
    /// <summary>
    /// -1 until showDeathSection first calls Choose; Choose and Revalidate are both passed the
    /// current index.
    /// </summary>
    private int selectedTip = -1;
    private void Awake()
    {
        PlayerGeneral = GetComponent<PlayerGeneral>();
    }
    public override void OnStartLocalPlayer()
    {
        // Only the local player gets a panel, so deathPanel stays null on remote copies, and each
        // panel call in this class is null-conditional.
        deathPanel = DeathPanelController.Install(this, DeathLayout);
        FeatureStateReader.Changed += FeatureStateChanged;
        // The flag is cleared before hiding, so the forced reset applies to only one local player
        // start.
        if (ObjectHelper.Current != null && ObjectHelper.ForceHideDeathUiOnNextLocalPlayer)
        {
            ObjectHelper.ForceHideDeathUiOnNextLocalPlayer = false;
            ForceHideDeathUi();
        }
    }

    void FeatureStateChanged()
    {
        // Only the report tip is re-checked; when Revalidate returns another index, the panel is
        // refreshed to show that tip.
        if (selectedTip != DeathTipCatalog.ReportTip || PlayerStatsCache.Instance == null) return;
        var element = DeathTipCatalog.HasElement(PlayerStatsCache.Instance.DifficultyStep);
        bool report = PlayerGeneral != null && PlayerGeneral.ReportTeachingOn;
        int next = DeathTipCatalog.Revalidate(selectedTip, element, report);
        if (next != selectedTip)
        {
            selectedTip = next;
            deathPanel?.Refresh();
        }
    }

    /// <summary>
    /// Removes the handler from the static event so it is not called on a destroyed component.
    /// </summary>
    void OnDestroy() => FeatureStateReader.Changed -= FeatureStateChanged;

    public void EnableRespawnAction()
    {
        // Keeps the button disabled while a request is in flight, so a second respawn cannot be
        // sent.
        if (!respawnPending)
        {
            deathPanel?.SetRespawnEnabled(true);
        }
    }
    public override void OnStopLocalPlayer()
    {
        FeatureStateReader.Changed -= FeatureStateChanged;
        ForceHideDeathUi();
        if (deathPanel != null) Destroy(deathPanel.gameObject);
        base.OnStopLocalPlayer();
    }
    [Command]
    public void CmdRespawn()
    {

    }
    [Command]
    public void CmdAcceptRevival(string key, int power)
    {

    }
    [TargetRpc]
    public void TargetSendDeathMsg(NetworkConnection target,string msg)
    {
        deathPanel?.SetPenalty(msg);
        DeathMsg = msg;
    }

    [ClientRpc]
    public void RpcmoveClientToSavedLocation(Vector3 location)
    {

        transform.position = location;
    }
    [TargetRpc]
    public void TargetSendRevival(NetworkConnection target,string key, int power)
    {
        // An offer that arrives during a pending respawn is dropped.
        if (respawnPending) return;
        deathPanel?.ShowRevival(() =>
        {
            CmdAcceptRevival(key, power);
            hideDeathSection();
            // Restarts the watchdog so only one CheckRespawnSuccess runs; it reopens the panel if
            // the revival does not change isPlayerDead.
            if (respawnCheckCoroutine != null) StopCoroutine(respawnCheckCoroutine);
            respawnCheckCoroutine = StartCoroutine(CheckRespawnSuccess());
        });
    }
    [TargetRpc]
    public void TargetForceShowRespawnScreen(NetworkConnection target)
    {
        // Passing true enables the respawn button even while allow_respawn is false.
        showDeathSection(true);
    }
    public void triggerRevival()
    {
        isPlayerDead = false;
        respawnPending = false;
        deathSoundPlayed = false;

        // The same child index is hidden in triggerPlayerDeath, so both methods depend on the
        // child order.
        transform.GetChild(1).gameObject.SetActive(true);
        var conditions = GetComponent<PlayerConditions>();
        if (conditions != null) conditions.RefreshStatusVisuals();
        // Clearing the sprite undoes the DeadPlayerSprite set on death.
        GetComponent<SpriteRenderer>().sprite = null;
        GetComponent<BoxCollider2D>().enabled = true;

        if (isLocalPlayer)
        {
            DeathMsg = "";
            deathPanel?.SetPenalty("");
            hideDeathSection();
            deathPanel?.HideRevival();
            GameAudio.PlayMusic("normal_music");
        }
    }
    public void triggerPlayerDeath()
    {
        // Effects play only on the change from alive to dead, so a repeated death call does not
        // play them again.
        bool playDeathVfx = !isPlayerDead;
        isPlayerDead = true;
        if (playDeathVfx) PlayDeathEffects();
        GetComponent<PlayerTargetController>().DisableTargeting();
        transform.GetChild(1).gameObject.SetActive(false);
        GetComponent<SpriteRenderer>().sprite = DeadPlayerSprite;

        if (isLocalPlayer)
        {
            PlayerGeneral.StopCombatMusicTimers();
            showDeathSection(false);
        }
    }

    private void PlayDeathEffects()
    {
        // Running effects and status visuals are cleared first, so the death effect plays alone at
        // the feet in world space.
        var target = VfxTarget.Get(transform);
        var conditions = GetComponent<PlayerConditions>();
        if (conditions != null) conditions.ClearStatusVisuals();
        VfxPlayer.Instance.StopAll(transform);
        var spot = new VfxSpot {
            Position = target.Feet,
            Anchor = VfxAnchor.World,
            Local = isLocalPlayer
        };
        VfxPlayer.Instance.Play("death", spot);
        VfxFloorMarks.Death(transform);
    }

    public void respawn()
    {

        if (isLocalPlayer)
        {
            // Stops an earlier watchdog so two copies do not both clear respawnPending.
            if (respawnCheckCoroutine != null)
            {
                StopCoroutine(respawnCheckCoroutine);
            }
            respawnPending = true;
            respawnCheckCoroutine = StartCoroutine(CheckRespawnSuccess());
            PlayerGeneral.ObjectHelper.trigger_SFX_UI("respawn");
            CmdRespawn();
        }

    }
    private IEnumerator CheckRespawnSuccess()
    {
        float elapsedTime = 0f;
        // Success is detected as any change of isPlayerDead from this snapshot.
        bool wasPlayerDead = isPlayerDead;

        yield return new WaitForSeconds(0.5f);

        // Frame time is counted only after the half-second delay; at 60 fps the loop runs about
        // 300 frames before it gives up.
        while (elapsedTime < respawnTimeout && isPlayerDead == wasPlayerDead)
        {
            elapsedTime += Time.deltaTime;
            yield return null;
        }

        respawnPending = false;
        // An unchanged state means the server gave no answer. respawnPending is already clear, so
        // the reopened panel offers respawn again if allow_respawn is still true.
        if (isPlayerDead == wasPlayerDead)
        {
            Debug.LogWarning("[WARNING][Death] Respawn request failed or timed out, re-enabling death section");
            deathPanel?.HideRevival();
            showDeathSection(false);
            PlayerGeneral.ObjectHelper?.NotificationHandler?.UpdateLocalizedWarnings(() =>
                ArmoryLocalizationHelper.LocalizeWithFallback("ui.death.respawn.timeout", "The server did not answer. Try respawn again."));
        }
    }
    private void showDeathSection(bool forceallowed)
    {

        // Does nothing while the player is alive.
        if (isPlayerDead)
        {
            var pvpDamage = GetComponent<PlayerPVPDamage>();
            var hud = ArenaHUDController.Instance;
            // In an arena with the match HUD visible, the arena overlay is shown in place of the
            // death panel.
            if (pvpDamage != null && pvpDamage.isInArena && hud != null && hud.IsMatchHudVisible)
            {
                hud.ShowRespawnOverlay(Mathf.CeilToInt(3f));
                hideDeathSection();
                return;
            }
            // Stopping the music, playing the sound and choosing a tip happen only while the panel
            // is hidden, so calls such as those from OnRespawnStateChanged keep the current tip.
            if (deathPanel == null || !deathPanel.IsShown)
            {
                GameAudio.StopMusic(2f);
                // deathSoundPlayed is reset only by triggerRevival and ForceHideDeathUi, so the
                // sound plays once per death.
                if (!deathSoundPlayed) GameAudio.Play("death_screen");
                deathSoundPlayed = true;
                var element = DeathTipCatalog.HasElement(PlayerStatsCache.Instance.DifficultyStep);
                bool report = PlayerGeneral != null && PlayerGeneral.ReportTeachingOn;
                selectedTip = DeathTipCatalog.Choose(selectedTip, element, report);
            }
            // Stops a running countdown before the button is set again, so the old countdown
            // cannot overwrite it.
            if (spectateCountdownCoroutine != null) StopCoroutine(spectateCountdownCoroutine);
            if (respawnPending)
            {
                deathPanel?.SetRespawn("ui.death.respawning", false, RespawnFromPanel);
                deathPanel?.ShowDeath();
                return;
            }

            // The non-short-circuit | evaluates both operands, and either one being true enables
            // respawn.
            if (PlayerGeneral.PlayerStats.allow_respawn | forceallowed)
            {

                deathPanel?.SetRespawn("ui.death.respawn", true, RespawnFromPanel);

            }
            else
            {

                // The button starts disabled at CeilToInt(3) = 3, and SpectateButtonCountdown then
                // updates it every frame.
                deathPanel?.SetRespawn("ui.death.countdown", false, SpectateFromPanel,
                    Mathf.CeilToInt(spectateDelay));
                spectateCountdownCoroutine = StartCoroutine(SpectateButtonCountdown());

            }
            deathPanel?.ShowDeath();
        }

    }

    void RespawnFromPanel()
    {
        // Disables the button at once, so a double click cannot send a second request.
        deathPanel?.SetRespawn("ui.death.respawning", false, RespawnFromPanel);
        respawn();
    }

    void SpectateFromPanel()
    {
        hideDeathSection();
        StartCoroutine(CheckForRespawnAvailable());
    }
    private IEnumerator CheckForRespawnAvailable()
    {

        // Checks every half second; once respawn is allowed, showDeathSection reopens the panel
        // with the button enabled.
        while (!PlayerGeneral.PlayerStats.allow_respawn)
        {
            yield return respawnPermissionWait;
        }


        showDeathSection(false);
    }

    float spectateDelay = 3f;

    private IEnumerator SpectateButtonCountdown()
    {

        float remainingTime = spectateDelay;

        Action spectate = SpectateFromPanel;
        // CeilToInt rounds up, so 2.4 seconds left shows 3 and 0.1 shows 1.
        while (remainingTime > 0)
        {
            deathPanel?.SetRespawn("ui.death.countdown", false, spectate,
                Mathf.CeilToInt(remainingTime));
            remainingTime -= Time.deltaTime;
            yield return null;
        }

        // When time runs out, the enabled button leads to spectating.
        deathPanel?.SetRespawn("ui.death.spectate", true, SpectateFromPanel);
    }
    public void OnRespawnStateChanged(bool canRespawn)
    {

        // Only a change to allowed reopens the panel; false is ignored.
        if (isLocalPlayer && deathPanel != null && canRespawn)
        {
            showDeathSection(false);
        }
    }
    public void ResetDeathUiIfAlive()
    {
        if (!isLocalPlayer)
            return;

        if (!isPlayerDead)
        {
            ForceHideDeathUi();
        }
    }
    public void ForceHideDeathUi()
    {
        if (!isLocalPlayer)
            return;

        if (respawnCheckCoroutine != null)
        {
            StopCoroutine(respawnCheckCoroutine);
            respawnCheckCoroutine = null;
        }

        if (spectateCountdownCoroutine != null)
        {
            StopCoroutine(spectateCountdownCoroutine);
            spectateCountdownCoroutine = null;
        }

        // Only the death flags and UI are reset; the sprite and collider are left as they are.
        isPlayerDead = false;
        respawnPending = false;
        deathSoundPlayed = false;
        DeathMsg = "";

        deathPanel?.SetPenalty("");
        // Leaves the button in its enabled respawn state for the next death.
        deathPanel?.SetRespawn("ui.death.respawn", true, RespawnFromPanel);
        hideDeathSection();
        deathPanel?.HideRevival();
        return;
    }
    void hideDeathSection()
    {
        deathPanel?.HideDeath();
    }
    private Coroutine spectateCountdownCoroutine;
}
