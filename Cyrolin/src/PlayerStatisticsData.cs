using System;
using System.Collections.Generic;
using UnityEngine;

// 통계 항목 직렬화 구조
[Serializable]
public class StatEntry
{
    /// <summary>
    /// Stored as int so JsonUtility writes the enum's number. Renumbering StatType changes what
    /// saved entries mean.
    /// </summary>
    public int Type;
    public long Value;

    public StatEntry()
    {
        Type = 0;
        Value = 0;
    }

    public StatEntry(StatType type, long value)
    {
        Type = (int)type;
        Value = value;
    }

    public StatType GetStatType() => (StatType)Type;
}

[Serializable]
public class PlayerStatisticsData
{
    // 런타임용 Dictionary (JsonUtility는 Dictionary 직렬화 불가하므로 List 사용)
    [NonSerialized]
    public Dictionary<StatType, long> Stats;
    
    // 직렬화용 List
    public List<StatEntry> StatsList;
    public long CreatedAt;
    public long UpdatedAt;
    public int CurrentDaysAliveStreak;
    public string LastLoginDateForAlive = "";
    public bool DiedSinceLastLogin = false;

    public PlayerStatisticsData()
    {
        Stats = new Dictionary<StatType, long>();
        StatsList = new List<StatEntry>();
        CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        UpdatedAt = CreatedAt;
    }

    public static PlayerStatisticsData CreateDefault()
    {
        return new PlayerStatisticsData();
    }

    // Get a stat value (returns 0 if not found)
    public long Get(StatType stat)
    {
        // Stats is not serialized, so it can be null after loading until RestoreFromSerialization
        // runs.
        if (Stats == null) return 0;
        return Stats.TryGetValue(stat, out var value) ? value : 0;
    }

    // 스텟 값 설정
    public void Set(StatType stat, long value)
    {
        if (Stats == null) Stats = new Dictionary<StatType, long>();
        Stats[stat] = value;
        // Every write refreshes UpdatedAt, even when the value is unchanged.
        UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    // 스텟 증가
    public long Add(StatType stat, long amount)
    {
        if (Stats == null) Stats = new Dictionary<StatType, long>();
        var current = Get(stat);
        var newValue = current + amount;
        Stats[stat] = newValue;
        UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return newValue;
    }

    // Check if a stat exists
    public bool HasStat(StatType stat)
    {
        return Stats != null && Stats.ContainsKey(stat);
    }

    // JsonUtility 직렬화 전 Dictionary → List 변환
    public void PrepareForSerialization()
    {
        // Call before JsonUtility serializes. The list is rebuilt from scratch each time.
        StatsList = new List<StatEntry>();
        if (Stats != null)
        {
            foreach (var kvp in Stats)
            {
                // Dropping zeros does not change Get, which returns 0 for missing stats, but
                // HasStat turns false after a reload.
                if (kvp.Value != 0)  // 0이 아닌 값만 저장
                {
                    StatsList.Add(new StatEntry(kvp.Key, kvp.Value));
                }
            }
        }
    }

    // JsonUtility 역직렬화 후 List → Dictionary 변환
    public void RestoreFromSerialization()
    {
        Stats = new Dictionary<StatType, long>();
        if (StatsList != null)
        {
            foreach (var entry in StatsList)
            {
                var statType = entry.GetStatType();
                // Entries with None are discarded, and a repeated type keeps the last value.
                if (statType != StatType.None)
                {
                    Stats[statType] = entry.Value;
                }
            }
        }
    }

    // Merge session data (게임 세션 데이터 병합)
    public void MergeSession(PlayerStatisticsData sessionData)
    {
        if (sessionData?.Stats == null) return;
        
        foreach (var kvp in sessionData.Stats)
        {
            // Session values are added, not assigned: 10 saved kills plus 3 from the session gives
            // 13.
            Add(kvp.Key, kvp.Value);
        }
    }

    // 얕은 사본 (Dictionary는 새 인스턴스로 복사, 값 타입만 포함되므로 깊이 오염 없음)
    public PlayerStatisticsData Clone()
    {
        // StatsList is not copied; the copy's list stays empty until PrepareForSerialization runs
        // on it. If Stats is null here, the copy keeps the empty dictionary from its constructor.
        PlayerStatisticsData copy = new PlayerStatisticsData
        {
            CreatedAt = CreatedAt,
            UpdatedAt = UpdatedAt,
            LastLoginDateForAlive = LastLoginDateForAlive,
            CurrentDaysAliveStreak = CurrentDaysAliveStreak,
            DiedSinceLastLogin = DiedSinceLastLogin
        };

        if (Stats != null)
        {
            copy.Stats = new Dictionary<StatType, long>(Stats);
        }

        return copy;
    }
}

// 서버 응답 래퍼
[Serializable]
public class PlayerStatisticsResponse
{
    public bool success;
    public string data; // JSON string of PlayerStatisticsData
    public string error;
}
