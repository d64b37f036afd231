/*
 * Tracks at most one shard-upgrade attempt per player, identified by a GUID string that is saved
 * in PlayerPrefs under the current account before any server command is sent.
 * LoadPendingShardUpgrade must run first to set the account, because HoldShardUpgradeAttempt
 * refuses while it is empty. RequestShardUpgrade holds the attempt and then sends one of two
 * server commands, and the recovery coroutine keeps asking the server about a held attempt until
 * it is cleared.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using System;
using System.IO;
using System.Linq;
using UnityEngine.SceneManagement;
using System.Runtime.Serialization.Formatters.Binary;


public partial class PlayerInventory : NetworkBehaviour
{





    public string PendingShardUpgradeAttempt { get; private set; }
    public static bool ShardUpgradeReleaseEnabled
    {
        get { return true; }
    }
    public event Action<ShardUpgradeResult> ShardUpgradeCompleted;
    public ShardUpgradeResult LastShardUpgradeResult { get; private set; }
    private string ShardUpgradePendingKey
    {
        get { return "shard-upgrade.pending." + _shardUpgradeAccount; }
    }
    public bool RequestShardUpgrade(string attemptID, int targetUID, int materialID, int expectedLevel, int expectedBalance)
    {
        // Refuses a second request while one is pending, and refuses reuse of the attempt ID
        // behind the last result.
        if (!ShardUpgradeReleaseEnabled || PendingShardUpgradeAttempt != null || LastShardUpgradeResult?.AttemptID == attemptID)
        {
            return false;
        }
        if (!HoldShardUpgradeAttempt(attemptID))
        {
            return false;
        }
        if (SmithUpgradeServerOn)
            CmdSmithShardItemUpgrade(attemptID, targetUID, materialID, expectedLevel, expectedBalance);
        else
            CmdShardItemUpgrade(attemptID, targetUID, materialID, expectedLevel, expectedBalance);
        return true;
    }

    void LoadPendingShardUpgrade(string account)
    {
        _shardUpgradeAccount = account;
        string raw = PlayerPrefs.GetString(ShardUpgradePendingKey, "");
        Guid parsed;
        // Only a 32-digit lowercase hex GUID survives: TryParseExact with "N" accepts uppercase,
        // but ToString("N") emits lowercase, so the comparison rejects it. Any other stored value
        // loads as no pending attempt.
        PendingShardUpgradeAttempt = Guid.TryParseExact(raw, "N", out parsed) &&
                                     parsed.ToString("N") == raw ? raw : null;
    }
    bool HoldShardUpgradeAttempt(string attempt)
    {
        Guid _;
        if (string.IsNullOrEmpty(_shardUpgradeAccount) || PendingShardUpgradeAttempt != null ||
            !Guid.TryParseExact(attempt, "N", out _) || _.ToString("N") != attempt)
        {
            return false;
        }
        // Persisted before the command is sent, so LoadPendingShardUpgrade can restore the attempt
        // in a later session.
        PlayerPrefs.SetString(ShardUpgradePendingKey, attempt);
        PlayerPrefs.Save();
        PendingShardUpgradeAttempt = attempt;
        return true;
    }
    System.Collections.IEnumerator RecoverShardUpgradeRoutine()
    {
        _shardRecoveryActive = true;
        while (!PlayerGeneral.server_load_finish) yield return null;
        while (PendingShardUpgradeAttempt != null)
        {
            CmdRecoverShardUpgrade(PendingShardUpgradeAttempt);
            // Real-time wait, so timeScale does not slow the 5-second resend.
            yield return new WaitForSecondsRealtime(5f);
        }
        _shardRecoveryActive = false;
    }

    MemoryStream SerializeItem(InventoryItem InventoryItem)
    {
        BinaryFormatter bFormatter = new BinaryFormatter();
        MemoryStream mStream = new MemoryStream();

        bFormatter.Serialize(mStream, InventoryItem);
        return mStream;
    }

    static void RearmReceivedItem(byte[] item, out MemoryStream mStream, out BinaryFormatter binFormatter)
    {
        mStream = new MemoryStream();
        binFormatter = new BinaryFormatter { Binder = new GameDataBinder() };
        mStream.Write(item, 0, item.Length);
        // Rewound so reading starts at the first copied byte.
        mStream.Position = 0;
    }

    private bool ApplyGoldBalance(long gold, bool isGain)
    {
        // With Gold 100, gold 150 and isGain true, this returns true. With gold 80 it returns
        // false, but Gold still becomes 80.
        bool showedProceeds = isGain && gold > Gold;
        Gold = gold;
        return showedProceeds;
    }
}
