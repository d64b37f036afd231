using System;

/// <summary>
/// 던전 진행 데이터 (서버 저장/불러오기용)
/// </summary>
[Serializable]
public class PlayerDungeonProgress
{
    /// <summary>마지막 랜덤 던전 인스턴스 요청 시각 (Unix timestamp, 초 단위)</summary>
    public long lastInstanceRequest;

    /// <summary>가장 높은 클리어 티어 (0: 미클리어)</summary>
    public int lastCompletedRandomDungeonTier;

    /// <summary>
    /// Zero in both fields means no instance request recorded and no random dungeon tier cleared.
    /// </summary>
    public PlayerDungeonProgress()
    {
        lastInstanceRequest = 0;
        lastCompletedRandomDungeonTier = 0;
    }

    public static PlayerDungeonProgress CreateDefault()
    {
        return new PlayerDungeonProgress();
    }
}

/// <summary>
/// 서버 응답 래퍼 (PlayerDungeonProgress 전용)
/// </summary>
[Serializable]
public class PlayerDungeonProgressResponse
{
    public bool success;
    public string data; // JSON string of PlayerDungeonProgress
    public string error;
}
