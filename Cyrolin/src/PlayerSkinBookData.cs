using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

/// <summary>
/// 플레이어 스킨북 데이터
/// </summary>
[Serializable]
public class PlayerSkinBookData
{
    public HashSet<int> ownedSkinIds;
    public int equippedBodySkinId;
    public int equippedWeaponSkinId;
    /// <summary>장착한 포탈 스킨 id</summary>
    [OptionalField(VersionAdded = 3)]
    public int portal_skin_id;

    /// <summary>skinsLoaded — 서버에서 스킨 목록 로드 완료 여부</summary>
    public bool skinsLoaded;

    /// <summary>
    /// 활성화된 기간제 스킨 엔트리
    /// </summary>
    public List<SkinLimitedTimeEntry> activeLimitedTimeEntries;

    /// <summary>
    /// 스킨 획득 소스 기록 (skinId → source)
    /// </summary>
    [OptionalField(VersionAdded = 2)]
    public Dictionary<int, SkinSource> skinSources;

    /// <summary>
    /// Fields left out here default to 0, so 0 stands for "nothing equipped" in every slot,
    /// including portal_skin_id.
    /// </summary>
    public PlayerSkinBookData()
    {
        ownedSkinIds = new HashSet<int>();
        activeLimitedTimeEntries = new List<SkinLimitedTimeEntry>();
        skinSources = new Dictionary<int, SkinSource>();
        equippedBodySkinId = 0;
        equippedWeaponSkinId = 0;
        skinsLoaded = false;
    }

    /// <summary>
    /// Data saved before version 2 carries no skinSources. Rebuilding it keeps AddSkin, RemoveSkin
    /// and IsExchangeable from hitting null.
    /// </summary>
    [OnDeserialized]
    private void OnDeserialized(StreamingContext context)
    {
        if (skinSources == null)
            skinSources = new Dictionary<int, SkinSource>();
    }

    /// <summary>
    /// 스킨 보유 확인
    /// </summary>
    public bool HasSkin(int skinId)
    {
        return ownedSkinIds.Contains(skinId);
    }

    /// <summary>
    /// 스킨 추가 (기본 Purchase 소스)
    /// </summary>
    public void AddSkin(int skinId)
    {
        // Re-adding an owned skin keeps one ID but overwrites its source, here with Purchase,
        // which makes it exchangeable.
        ownedSkinIds.Add(skinId);
        skinSources[skinId] = SkinSource.Purchase;
    }

    /// <summary>
    /// 스킨 추가 (소스 명시)
    /// </summary>
    public void AddSkin(int skinId, SkinSource source)
    {
        ownedSkinIds.Add(skinId);
        skinSources[skinId] = source;
    }

    /// <summary>
    /// 스킨 제거 (착용 해제 포함)
    /// </summary>
    public void RemoveSkin(int skinId)
    {
        ownedSkinIds.Remove(skinId);
        skinSources.Remove(skinId);

        if (equippedBodySkinId == skinId)
            equippedBodySkinId = 0;
        if (equippedWeaponSkinId == skinId)
            equippedWeaponSkinId = 0;
        if (portal_skin_id == skinId)
            portal_skin_id = 0;
    }

    /// <summary>
    /// 현재 착용 중인지 확인
    /// </summary>
    public bool IsSkinEquipped(int skinId)
    {
        // Because 0 marks an empty slot, skinId 0 reports true while either slot is empty.
        return equippedBodySkinId == skinId || equippedWeaponSkinId == skinId;
    }

    /// <summary>
    /// 교환 가능 여부
    /// </summary>
    public bool IsExchangeable(int skinId)
    {
        // A skin with no recorded source counts as exchangeable. Among recorded sources, only
        // Purchase and Migration are.
        if (skinSources == null || !skinSources.TryGetValue(skinId, out var source))
            return true;
        return source == SkinSource.Purchase || source == SkinSource.Migration;
    }

    /// <summary>
    /// 직업별 보유 스킨 목록
    /// </summary>
    public List<int> GetOwnedByClass(SkinBookClass playerClass)
    {
        var result = new List<int>();
        foreach (var id in ownedSkinIds)
        {
            // IDs with no definition are skipped, so the result can be shorter than the owned set.
            var data = SkinBookDefinitions.GetSkin(id);
            if (data != null && data.playerClass == playerClass)
                result.Add(id);
        }
        return result;
    }

    /// <summary>
    /// 부위별 보유 스킨 목록
    /// </summary>
    public List<int> GetOwnedByType(SkinType skinType)
    {
        var result = new List<int>();
        foreach (var id in ownedSkinIds)
        {
            var data = SkinBookDefinitions.GetSkin(id);
            if (data != null && data.skinType == skinType)
                result.Add(id);
        }
        return result;
    }

    /// <summary>
    /// 직업별 수집 진행도
    /// </summary>
    public (int owned, int total) GetClassProgress(SkinBookClass playerClass)
    {
        int owned = 0;
        foreach (var id in ownedSkinIds)
        {
            var data = SkinBookDefinitions.GetSkin(id);
            // Hidden skins count in neither owned nor total. Example: owning 5 skins of a class,
            // one of them hidden, gives owned 4 against the visible total.
            if (data != null && data.playerClass == playerClass && data.availability != SkinAvailability.Hidden)
                owned++;
        }
        int total = SkinBookDefinitions.GetVisibleCountByClass(playerClass);
        return (owned, total);
    }

    /// <summary>
    /// 전체 수집 진행도
    /// </summary>
    public (int owned, int total) GetGlobalProgress()
    {
        int owned = 0;
        foreach (var id in ownedSkinIds)
        {
            var data = SkinBookDefinitions.GetSkin(id);
            if (data != null && data.availability != SkinAvailability.Hidden)
                owned++;
        }
        int total = SkinBookDefinitions.GetVisibleCount();
        return (owned, total);
    }

    /// <summary>
    /// Includes hidden and undefined IDs, so it can be larger than the owned count from
    /// GetGlobalProgress.
    /// </summary>
    public int GetOwnedCount() => ownedSkinIds.Count;
}
