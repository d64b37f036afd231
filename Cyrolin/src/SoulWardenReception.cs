/*
 * Shows the NPC visual only while the local player has the "minions_window" feature on,
 * re-checking on each FeatureStateReader.Changed event, and labels its Name text when shown.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

using Mirror;

using TMPro;

public sealed class SoulWardenReception : MonoBehaviour
{
    [SerializeField] private GameObject visual;
    private void Awake() { FeatureStateReader.Changed += Refresh; Refresh(); NpcJobIcon.Attach(visual, NpcJob.Minions); }
    private void OnDestroy() { FeatureStateReader.Changed -= Refresh; }
    private void Refresh() {
        var local = NetworkClient.localPlayer ? NetworkClient.localPlayer.GetComponent<PlayerGeneral>() : null;
        // With no local player yet, open is false, so the visual stays hidden until a later
        // Changed event.
        var open = local && local.FeatureOn("minions_window");
        if (!visual) return;
        if (visual.activeSelf != open) visual.SetActive(open);
        if (open) {
            var l = visual.transform.Find("Name")?.GetComponent<TMP_Text>();
            if (l) l.text = PetsShopView.Text("ui.soul.warden", "Soul Warden");
        }
    }
}
