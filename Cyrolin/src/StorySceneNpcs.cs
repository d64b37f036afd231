/*
 * Relabels actors whose "NPCType" nameplate reads "Priest" in four story scenes as Stone Wardens,
 * each with its own talk line. In the Harbour warden's scene the copy also becomes a quest giver,
 * with an NPCdata of id 14, a quest marker and a trigger reception. ApplyLoaded sets the static
 * Enabled flag and reapplies it to every loaded scene, and OnSceneLoaded covers scenes loaded
 * later, but only while enabled. ApplyScene also moves the Karina and Sigreag givers between their
 * roster position and the one QuestGiverLocations.Find returns. Converted actors keep their
 * component when disabled, so enabling again reuses it instead of adding another.
 */
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Turns unused "Priest" NPC copies in the story scenes into Stone Wardens
/// with their own talk lines; the Harbour copy becomes Warden Halvek, a quest
/// giver. While enabled, the Karina and Sigreag givers stand at their story
/// locations and return to their default ones when disabled.
/// </summary>
public sealed class StorySceneNpcs : MonoBehaviour
{
    /// <summary>
    /// Shared by every instance; IsAvailable and the scene-load hook both read it.
    /// </summary>
    public static bool Enabled { get; private set; }

    private TextMeshPro label;
    private string talkKey;
    private string talkFallback;
    private NPCdata giver;
    private GameObject reception;
    public bool IsAvailable => Enabled && label != null;

    public static void ApplyLoaded(bool enabled)
    {
        // An unchanged value returns early, so the loaded scenes are not walked again.
        if (enabled == Enabled)
        {
            return;
        }

        Enabled = enabled;
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            ApplyScene(SceneManager.GetSceneAt(i), enabled);
        }
    }

    public static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (Enabled)
        {
            ApplyScene(scene, true);
        }
    }

    public static void ApplyScene(Scene scene, bool enabled)
    {
        // Unloaded scenes and any scene outside these four names are left untouched.
        if (!scene.isLoaded
            || (scene.name != "18_harbour"
                && scene.name != "39_starting_zone"
                && scene.name != "7_S1"
                && scene.name != "21_v2_new_rynthia"))
        {
            return;
        }

        foreach (GameObject root in scene.GetRootGameObjects())
        {
            if (scene.name == TownQuestRoster.Karina.Scene)
            {
                MoveGiver(root, TownQuestRoster.Karina, enabled);
            }
            if (scene.name == TownQuestRoster.Sigreag.Scene)
            {
                MoveGiver(root, TownQuestRoster.Sigreag, enabled);
            }
            foreach (TextMeshPro nameplate in root.GetComponentsInChildren<TextMeshPro>())
            {
                // Only a text object named "NPCType" that has a parent counts as a nameplate, and
                // that parent is treated as the actor.
                if (nameplate.name != "NPCType" || nameplate.transform.parent == null)
                {
                    continue;
                }

                GameObject actor = nameplate.transform.parent.gameObject;
                StorySceneNpcs npc = actor.GetComponent<StorySceneNpcs>();
                // An actor already converted is switched either way. The "Priest" text test could
                // not find it while enabled, because its label then shows the warden name.
                if (npc != null)
                {
                    npc.Apply(enabled);
                }
                else if (enabled && nameplate.text == "Priest")
                {
                    npc = actor.AddComponent<StorySceneNpcs>();
                    npc.Initialize(nameplate, scene.name);
                    npc.Apply(true);
                }
            }
        }
    }

    private static void MoveGiver(GameObject root, QuestGiverLocation destination, bool enabled)
    {
        foreach (NPCquestReception reception in root.GetComponentsInChildren<NPCquestReception>())
        {
            NPCdata data = reception.NPCdata;
            if (data == null || data.NPCID != destination.NpcId)
            {
                continue;
            }
            // Enabling uses the roster position. Disabling looks up the same NpcId in
            // QuestGiverLocations.
            QuestGiverLocation location = enabled
                ? destination
                : QuestGiverLocations.Find(destination.NpcId);
            Vector3 current = data.transform.position;
            // Only X and Y change. A giver at (10, 2, 5) sent to (12, 2) gets delta (2, 0, 0) and
            // ends at (12, 2, 5).
            Vector3 delta = new Vector3(
                location.X - current.x,
                location.Y - current.y,
                0f);
            // A squared length under 1e-6 means the giver is within 0.001 units of the target, so
            // nothing is moved.
            if (delta.sqrMagnitude < 1e-6f)
            {
                continue;
            }
            data.transform.position += delta;
            // A reception object outside the giver's hierarchy does not follow
            // the giver, so it is moved by the same offset.
            if (!reception.transform.IsChildOf(data.transform))
            {
                reception.transform.position += delta;
            }
        }
    }

    private void Initialize(TextMeshPro nameplate, string scene)
    {
        label = nameplate;
        if (scene == TownQuestRoster.HarbourWarden.Scene)
        {
            talkKey = "npc.talk.halvek";
            talkFallback = "A deeper soul draws harder ground. Prove you can hold it.";
            // Only this branch creates a giver, and DisplayName and Interact test for it to pick
            // out Halvek.
            giver = gameObject.AddComponent<NPCdata>();
            giver.NPCID = 14;
            GameObject marker = new GameObject("Quest marker");
            marker.transform.SetParent(transform, false);
            marker.transform.SetAsFirstSibling();
            // Parented without keeping its world position, then placed 0.15 units above the
            // nameplate in world space.
            marker.transform.position = label.transform.position + Vector3.up * 0.15f;
            reception = new GameObject("Quest reception");
            reception.transform.SetParent(transform, false);
            // The reception uses the "scan" layer and a 2-unit trigger circle, and points at the
            // new giver.
            reception.layer = LayerMask.NameToLayer("scan");
            NPCquestReception trigger = reception.AddComponent<NPCquestReception>();
            trigger.NPCdata = giver;
            CircleCollider2D collider = reception.AddComponent<CircleCollider2D>();
            collider.radius = 2f;
            collider.isTrigger = true;
        }
        else if (scene == TownQuestRoster.Sigreag.Scene)
        {
            talkKey = "npc.talk.stone_warden.highlands";
            talkFallback = "Far from the Anchor. Still it holds.";
        }
        else if (scene == TownQuestRoster.Karina.Scene
            && transform.position.x < 80f)
        {
            talkKey = "npc.talk.stone_warden.ruin";
            talkFallback = "Do not listen to them. Stand up.";
        }
        else
        {
            talkKey = "npc.talk.stone_warden";
            talkFallback = "The stone holds you. Stand up.";
        }
    }

    private void Apply(bool enabled)
    {
        // Removing the handler first leaves exactly one subscription even when Apply(true) runs
        // more than once.
        Assets.SimpleLocalization.LocalizationManager.LocalizationChanged -= RefreshName;
        if (enabled)
        {
            Assets.SimpleLocalization.LocalizationManager.LocalizationChanged += RefreshName;
        }
        // Disabling writes "Priest" back, so the actor reads as it did before conversion.
        label.text = enabled ? DisplayName() : "Priest";
        if (reception != null)
        {
            reception.SetActive(enabled);
        }
        if (giver != null)
        {
            giver.enabled = enabled;
        }
    }

    private void RefreshName()
    {
        label.text = DisplayName();
    }

    private string DisplayName()
    {
        if (giver != null)
        {
            // Halvek's name is fixed and not localized; other wardens follow the current language.
            return "Warden Halvek";
        }
        return ArmoryLocalizationHelper.LocalizeWithFallback("npc.name.stone_warden", "Stone Warden");
    }

    private void OnDestroy()
    {
        // Drops the handler so a language change never calls into a destroyed component.
        Assets.SimpleLocalization.LocalizationManager.LocalizationChanged -= RefreshName;
    }

    public void Interact(PlayerGeneral player)
    {
        // If a quest is ready to hand in at this giver, claiming it ends the interaction before
        // any talk popup.
        if (IsAvailable && giver != null && player != null
            && NPCquestReception.TryClaimReadyAtGiver(player.PlayerQuestInfo, giver.NPCID, transform))
        {
            return;
        }
        System.Action requestOffers = () =>
        {
            // The callback can run after a confirm, so it checks again that the component still
            // exists, the giver is still available and the player is within 6 units.
            if (this != null && IsAvailable && giver != null && player != null
                && Vector2.Distance(player.transform.position, transform.position) <= 6f)
            {
                player.PlayerQuestInfo.RequestQuestOffers(giver, true);
            }
        };
        // If the popup is not shown, offers are requested straight away without waiting for a
        // confirm.
        if (!SharedPopupController.Show(player.ObjectHelper, () => new SharedPopupController.Content
            {
                Title = DisplayName(),
                Message = ArmoryLocalizationHelper.LocalizeWithFallback(talkKey, talkFallback),
                Confirm = ArmoryLocalizationHelper.LocalizeWithFallback("ui.continue", "Continue"),
                SingleAction = true
            }, requestOffers, null))
        {
            requestOffers();
        }
    }
}
