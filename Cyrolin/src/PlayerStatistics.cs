/*
 * Keeps a client-side copy of a player's statistics on a Mirror NetworkBehaviour. The server
 * pushes updates through target RPCs: per-stat deltas, absolute sets, or a full serialized
 * snapshot that replaces the local data. Every RPC raises Changed and stamps LastUpdatedUtc.
 * Getters read the local copy, and the total, session and account getters all return the same
 * value.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;
using Mirror;

public class PlayerStatistics : NetworkBehaviour
{
    [HideInInspector] public PlayerGeneral PlayerGeneral;

    /// <summary>
    /// Only the snapshot RPC replaces this object. The delta and set RPCs mutate it in place and
    /// are dropped while it is null.
    /// </summary>
    private PlayerStatisticsData _clientStats;

    // Fires on every net change (deltas, sets, full snapshot) so UI stays live without polling.
    public event System.Action Changed;
    public System.DateTime LastUpdatedUtc { get; private set; }
    public bool FullSnapshotLoaded { get; private set; }

    public PlayerStatisticsData Data => _clientStats;

    private void RaiseChanged()
    {
        LastUpdatedUtc = System.DateTime.UtcNow;
        Changed?.Invoke();
    }

    private void Start()
    {
        // If a snapshot arrived before Start, the data is already set, so defaults fill in only
        // when nothing has arrived yet.
        if (_clientStats == null)
        {
            _clientStats = PlayerStatisticsData.CreateDefault();
        }
    }

    public long GetTotal(StatType stat)
    {
        // Returns 0 before any data exists.
        return _clientStats?.Get(stat) ?? 0;
    }

    public long GetSession(StatType stat)
    {
        // Session and total are the same scope.
        return GetTotal(stat);
    }

    public long GetAccount(StatType stat)
    {
        return GetTotal(stat);
    }

    public int GetMinutesPlayed()
    {
        return (int)GetTotal(StatType.MinutesPlayed);
    }

    #region Target RPCs

    [TargetRpc]
    private void TargetStatDelta(NetworkConnection target, int statType, long delta)
    {
        // A delta that arrives before any data exists is discarded, not queued, so it never
        // reaches a later snapshot.
        if (_clientStats == null) return;
        var stat = (StatType)statType;
        _clientStats.Add(stat, delta);
        RaiseChanged();
    }

    [TargetRpc]
    private void TargetStatSet(NetworkConnection target, int statType, long value)
    {
        if (_clientStats == null) return;
        var stat = (StatType)statType;
        _clientStats.Set(stat, value);
        RaiseChanged();
    }

    [TargetRpc]
    private void TargetUpdateStatisticsData(NetworkConnection target, byte[] data)
    {
        try
        {
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            bf.Binder = new StatisticsBinder();
            MemoryStream ms = new MemoryStream(data);
            // The binder limits which types the formatter will instantiate, and a rejected type
            // throws into the catch. RestoreFromSerialization runs only after a successful cast.
            _clientStats = (PlayerStatisticsData)bf.Deserialize(ms);
            _clientStats.RestoreFromSerialization();
            FullSnapshotLoaded = true;
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[PlayerStatistics] Failed to deserialize statistics: {e.Message}");
            // On failure the data resets to defaults and FullSnapshotLoaded is false. Changed
            // still fires, so listeners see the reset.
            _clientStats = PlayerStatisticsData.CreateDefault();
            FullSnapshotLoaded = false;
        }
        RaiseChanged();
    }

    #endregion

    // Only lets the snapshot resolve game types, plain values and generic collections of them.
    private sealed class StatisticsBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // The name is resolved as "typeName, assemblyName". Unresolved or disallowed types
            // throw SerializationException, which aborts the whole deserialization.
            var type = Type.GetType($"{typeName}, {assemblyName}");
            if (type == null || !IsAllowed(type)) throw new SerializationException($"Type not allowed: {typeName}");
            return type;
        }

        private static bool IsAllowed(Type type)
        {
            // Arrays are judged by their element type. Generic collections qualify only if every
            // type argument does, so Dictionary<int,long> passes while List<Action> fails on the
            // delegate. Anything else must live in PlayerStatisticsData's assembly.
            if (type.IsArray) return IsAllowed(type.GetElementType());
            if (typeof(Delegate).IsAssignableFrom(type)) return false;
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(DateTime) || type == typeof(decimal)) return true;
            if (type.IsGenericType && type.Namespace == "System.Collections.Generic") return type.GetGenericArguments().All(IsAllowed);
            return type.Assembly == typeof(PlayerStatisticsData).Assembly;
        }
    }
}
