/*
 * Declares commands that the owning client sends to the server. They cover app pause steps,
 * frame-rate figures with device info, network stalls, audited chat lines, chat translation
 * requests, and skin purchase, milestone claim, equip and unequip. Each body is empty. As plain
 * Mirror [Command]s, they default to requiring that the caller owns this player object.
 */
using Firebase.Extensions;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;

public partial class PlayerGeneral : NetworkBehaviour
{
    [Command]
    void CmdReportAppPaused(string step)
    {
    }

    [Command]
    void CmdReportFrameRate(int avgFps, int lowFps, int chatFps,
        int targetFps, int refreshHz, string device)
    {
    }

    [Command]
    void CmdReportNetStall(int stallMs, byte transport, int rttMs)
    {
    }

    [Command]
    void CmdReportChatLine(ChatAudit.Kind kind, string destination, string text)
    {
    }

    [Command]
    void CmdTranslateChat(int request, string text, string language)
    {
    }

    [Command]
    void CmdPurchaseSkin(int skinId)
    {
    }

    [Command]
    void CmdClaimMilestoneSkin(int skinId)
    {
    }

    [Command]
    void CmdEquipSkin(int skinId, int skinType)
    {
    }

    [Command]
    void CmdUnequipSkin(int skinType)
    {
    }
}
