/*
 * Client-side reactions of an enemy to server messages. Two targeted RPCs mark whether this enemy
 * is fighting the local player and move that player into or out of combat. A broadcast RPC shows a
 * floating combat text above the enemy after a 0.2-second coroutine delay. The text is localized
 * when it is a taunt key, spawned from the combat-text prefab under the enemy's first child, and
 * destroyed after a timeout. Awake caches the EnemySettings and EnemyStats these handlers read.
 */
using System;
using System.Collections;
using Assets.SimpleLocalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mirror;

//network behaviour is attached in order to send command/rpc with unity networking..
public class EnemyAggro : NetworkBehaviour
{
    private EnemySettings EnemySettings;
    private EnemyStats EnemyStats;

	void Awake()
    {
        EnemySettings = GetComponent<EnemySettings>();
        EnemyStats = GetComponent<EnemyStats>();

    }

    [TargetRpc]
    public void TargetSetAggroIcon(NetworkConnection target, GameObject enemy, GameObject player)
    {
        // The flag makes repeated calls no-ops, so enterInCombat runs once until
        // TargetUnSetAggroIcon clears it.
        if (EnemyStats.TargetsLocalPlayer) return;
        EnemyStats.TargetsLocalPlayer = true;

        player.GetComponent<PlayerGeneral>().enterInCombat();
    }

    [TargetRpc]
    public void TargetUnSetAggroIcon(NetworkConnection target, GameObject enemy, GameObject player)
    {
        // Clears without checking the flag, so leaveCombat runs even when this enemy was not
        // marked.
        EnemyStats.TargetsLocalPlayer = false;

        player.GetComponent<PlayerGeneral>().leaveCombat();
    }


    [ClientRpc]
    public void Rpc_show_CBT(string cbt_text_data, bool critical,string text_ocasion)
    {
        StartCoroutine(delay_anim(cbt_text_data, critical, text_ocasion));
    }


    IEnumerator delay_anim(string cbt_text_data, bool critical,string text_ocasion)
    {
        yield return new WaitForSeconds(.2f);
        showCombatText(cbt_text_data, critical, text_ocasion);
    }

    // A taunt key (mob.taunt.<id>[|<arg>]) is localized, the optional part
    // after '|' passed as the format argument. Anything that isn't a taunt
    // key passes through as the server's fallback text.
    private static string LocalizedShout(string key, string fallback)
    {
        if (key == null || !key.StartsWith("mob.taunt.")) return fallback;
        // Only the first two parts are used. For example, "mob.taunt.7|x" becomes
        // Localize("mob.taunt.7", "x"), and any further '|' parts are dropped.
        var parts = key.Split('|');
        try
        {
            return parts.Length > 1
                ? LocalizationManager.Localize(parts[0], parts[1])
                : LocalizationManager.Localize(key);
        }
        catch (Exception)
        {
            // Any localization exception falls back to the server text rather than showing
            // nothing.
            return fallback;
        }
    }

    void showCombatText(string cbt_text_data, bool critical,string text_ocasion)
    {
        try
        {
            string prefix;
            prefix = "";

            GameObject g;
            g = Instantiate(EnemySettings.CBTdialog_prefab);
            g.transform.SetParent(gameObject.transform.GetChild(0).transform);
            RectTransform o;
            o = g.GetComponent<RectTransform>();
            // After reparenting, the prefab's own local position, scale and rotation are copied so
            // the text sits where it was authored relative to the parent.
            o.transform.localPosition = EnemySettings.CBTdialog_prefab.transform.localPosition;
            o.transform.localScale = EnemySettings.CBTdialog_prefab.transform.localScale;
            o.transform.localRotation = EnemySettings.CBTdialog_prefab.transform.localRotation;

            //TextMeshPro
            TextMeshPro text;
            text = g.transform.GetChild(0).gameObject.GetComponent<TextMeshPro>();

            prefix = "<color=yellow>";
            // From here on, cbt_text_data holds the localized taunt, or text_ocasion when the key
            // is not a taunt key.
            cbt_text_data = LocalizedShout(cbt_text_data, text_ocasion);
            (text.text) = prefix + cbt_text_data + "</color>";

            g.GetComponent<Animator>().SetTrigger("Hit");

            // The test therefore matches on the value produced above. That text plays at 0.3 speed
            // and lives 4 seconds instead of 2.
            if (cbt_text_data == "slow_msg")
            {
                g.GetComponent<Animator>().speed = 0.3f;
                Destroy(g.gameObject, 4);
            }
            else
            {
                Destroy(g.gameObject, 2);
            }
        }
        catch (Exception)
        {
            // combat text is cosmetic; a failure here must not hurt the game
        }

    }
}
