using System;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>A Ashvale roster actor displayed in its old-map location and wired to its normal NPC action.</summary>
public sealed class TownRosterNpc : MonoBehaviour
{
    NPCdetails _details;
    NPCdata _giver;
    GameObject _replacedNpc;
    GameObject _replacedReception;
    QuestGiverLocation _location;
    public Transform Marker { get; private set; }

    public void Initialize(NPCdetails details, int giverId)
    {
        _details = details;
        // A zero id leaves no giver, marker or scene hook; Interact then opens the bank dialog
        // instead of quest offers.
        if (giverId == 0) return;
        _location = QuestGiverLocations.Find(giverId);
        _giver = gameObject.AddComponent<NPCdata>(); _giver.NPCID = giverId;
        GameObject glyph = new GameObject("Quest marker"); Marker = glyph.transform; Marker.SetParent(transform, false);
        // The marker keeps the actor's x and z but takes its height from the details' type object
        // plus 0.15.
        Marker.position = new Vector3(transform.position.x, details.type.transform.position.y + .15f, transform.position.z);
        GameObject reception = new GameObject("Quest reception"); reception.transform.SetParent(transform, false);
        reception.layer = LayerMask.NameToLayer("scan");
        reception.AddComponent<NPCquestReception>().NPCdata = _giver;
        CircleCollider2D trigger = reception.AddComponent<CircleCollider2D>(); trigger.radius = 2f; trigger.isTrigger = true;
        SceneManager.sceneLoaded += SceneLoaded;
        // If the scene is not loaded yet, ReplaceAt returns at once, and the sceneLoaded hook
        // above handles it later.
        ReplaceAt(SceneManager.GetSceneByName(_location.Scene));
    }

    void SceneLoaded(Scene scene, LoadSceneMode mode) => ReplaceAt(scene);

    void ReplaceAt(Scene scene)
    {
        if (!scene.isLoaded || scene.name != _location.Scene) return;
        // Giver 11 takes over the quest reception held by NPC 1 in this scene, hiding both the
        // reception and its NPC.
        if (_giver.NPCID == 11)
        {
            foreach (NPCquestReception foundReception in FindObjectsByType<NPCquestReception>(FindObjectsSortMode.None))
            {
                NPCdata occupant = foundReception.NPCdata;
                if (occupant != null && occupant.NPCID == 1 && occupant.gameObject.scene == scene)
                {
                    _replacedReception = foundReception.gameObject;
                    _replacedNpc = occupant.gameObject;
                    break;
                }
            }
        }
        else if (_giver.NPCID == 12)
        {
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                Transform guards = root.transform.Find("NPC-guards");
                if (guards == null) continue;
                foreach (Transform guard in guards)
                {
                    // A guard counts as this actor's spot when it lies within 0.05 of the stored
                    // location on both axes.
                    if (Mathf.Abs(guard.position.x - _location.X) <= .05f && Mathf.Abs(guard.position.y - _location.Y) <= .05f)
                    {
                        _replacedNpc = guard.gameObject;
                        Animator guardAnimator = guard.GetComponentInChildren<Animator>();
                        RuntimeAnimatorController old = _details.Animator.runtimeAnimatorController;
                        // The guard's controller is copied only when the current controller is not
                        // already the one named for this actor.
                        bool oldGuard = old != null && old.name == NPCdetails.LookKey(_details.NPC_name);
                        if (guardAnimator != null && !oldGuard)
                        {
                            _details.Animator.runtimeAnimatorController = guardAnimator.runtimeAnimatorController;
                            // Always-animate for one Update(0) makes the new controller take
                            // effect even when the actor is offscreen, before complete culling is
                            // set.
                            _details.Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                            _details.Animator.Update(0);
                            _details.Animator.cullingMode = AnimatorCullingMode.CullCompletely;
                        }
                        break;
                    }
                }
            }
        }
        if (_replacedReception != null) _replacedReception.SetActive(false);
        if (_replacedNpc != null) _replacedNpc.SetActive(false);
    }

    void OnDisable()
    {
        // Unhooking stops later loads from hiding actors again after the originals have been shown
        // here.
        SceneManager.sceneLoaded -= SceneLoaded;
        if (_replacedNpc != null) _replacedNpc.SetActive(true);
        if (_replacedReception != null) _replacedReception.SetActive(true);
    }

    public void Interact(PlayerGeneral player)
    {
        // Claim a quest that is ready at this giver before routine dialogue.
        if (_giver != null && player != null && NPCquestReception.TryClaimReadyAtGiver(player.PlayerQuestInfo, _giver.NPCID, transform))
        {
            // A claimed quest ends the interaction, so no dialogue is shown in the same call.
            player.PlayerQuestInfo.CmdQuestAction(6, new[] { _giver.NPCID });
            return;
        }

        string key; string fallback;
        switch (_details.NPC_name)
        {
            case "Warden Maren": key = "npc.talk.maren"; fallback = "You are awake. Good. Breathe first, then we work."; break;
            case "Captain Orsen": key = "npc.talk.orsen"; fallback = "Stand your watch. Ten minutes. Eyes open."; break;
            case "Old Brann": key = "npc.talk.brann"; fallback = "Good hook, good fish. Bad hook, wet boots."; break;
            case "Yrsa": key = "npc.talk.yrsa"; fallback = "Cold hands, exact count."; break;
            // Names outside this list get no dialogue and no action.
            default: return;
        }
        // The popup may confirm later, so the actor, its active state, the player and a 2-unit
        // range (the same as the trigger radius) are checked again at that time.
        Action proceed = () => { if (this == null || !isActiveAndEnabled || player == null || Vector2.Distance(transform.position, player.transform.position) > 2f) return;
            if (_giver == null) { player.PlayerInventory.Inventory.OpenBankDialog(gameObject); return; }
            PlayerQuestInfo quests=player.PlayerQuestInfo; quests.CmdQuestAction(6,new[]{_giver.NPCID}); quests.RequestQuestOffers(_giver,true);
        };
        if (!SharedPopupController.Show(player.ObjectHelper, () => new SharedPopupController.Content
        {
            Title = _details.NPC_name,
            Message = ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback),
            Confirm = ArmoryLocalizationHelper.LocalizeWithFallback("ui.continue", "Continue"),
            SingleAction = true
        }, proceed))
        {
            // When the popup cannot be shown, the action runs at once instead of being lost.
            proceed();
        }
    }
}
