/*
 * Holds the seventeen timed buffs as serializable plain fields, one for each PersistentBuffType
 * case that GetBuff maps, so the object can be saved and loaded as JSON. GetBuff is the single
 * enum-to-field lookup that SetBuff, GetEffectValue, HasActiveBuff and GetRemainingSeconds go
 * through, and each of these treats an unmapped type as "no buff". SetBuff works in Unix seconds
 * and either extends or restarts a buff's expiry. CleanExpiredBuffs and HasAnyActiveBuff read
 * every field directly instead of going through GetBuff. PlayerBuffDataResponse carries a
 * serialized PlayerBuffData as a string, which needs a second parse after the wrapper itself.
 */
using System;

/// <summary>
/// 플레이어 버프 데이터 (서버 저장/불러오기용)
/// JSON 직렬화 가능한 plain class
/// </summary>
[Serializable]
public class PlayerBuffData
{
    // 17개 영구 버프
    public PersistentBuff speedBuff;          // 이속 (%)
    public PersistentBuff hpRegenBuff;        // HP 근접회복 (초당)
    public PersistentBuff mpRegenBuff;        // MP 근접회복 (초당)
    public PersistentBuff critChanceBuff;     // 치명타 확률 (%)
    public PersistentBuff critDamageBuff;     // 치명타 데미지 (%)
    public PersistentBuff dodgeBuff;          // 회피 (%)
    public PersistentBuff atkSpeedBuff;       // 공속 (%)
    public PersistentBuff dropRateBuff;       // 아이템 드랍률 (%)
    public PersistentBuff goldDropBuff;       // 골드 드랍률 (%)
    public PersistentBuff cdReductionBuff;    // 쿨감 (%)
    public PersistentBuff castingSpeedBuff;   // 시전속도 (%)
    public PersistentBuff expGainBuff;        // 경험치 흡득 (%)
    public PersistentBuff maxHpBuff;          // HP 최대치 (%)
    public PersistentBuff maxMpBuff;          // MP 최대치 (%)
    public PersistentBuff pDefBuff;           // 방어력 (%)
    public PersistentBuff mDefBuff;           // 마법방어력 (%)
    public PersistentBuff damageBuff;         // 데미지 (%)

    /// <summary>
    /// Allocates every buff so that no field starts out null; CleanExpiredBuffs and
    /// HasAnyActiveBuff dereference each field without a null check and rely on this.
    /// </summary>
    public PlayerBuffData()
    {
        speedBuff = new PersistentBuff();
        hpRegenBuff = new PersistentBuff();
        mpRegenBuff = new PersistentBuff();
        critChanceBuff = new PersistentBuff();
        critDamageBuff = new PersistentBuff();
        dodgeBuff = new PersistentBuff();
        atkSpeedBuff = new PersistentBuff();
        dropRateBuff = new PersistentBuff();
        goldDropBuff = new PersistentBuff();
        cdReductionBuff = new PersistentBuff();
        castingSpeedBuff = new PersistentBuff();
        expGainBuff = new PersistentBuff();
        maxHpBuff = new PersistentBuff();
        maxMpBuff = new PersistentBuff();
        pDefBuff = new PersistentBuff();
        mDefBuff = new PersistentBuff();
        damageBuff = new PersistentBuff();
    }

    /// <summary>
    /// Returns a fresh instance whose buffs come only from the PersistentBuff constructor, with no
    /// timer set here.
    /// </summary>
    public static PlayerBuffData CreateDefault()
    {
        return new PlayerBuffData();
    }

    /// <summary>
    /// PersistentBuffType으로 해당 버프 참조 가져오기
    /// </summary>
    public PersistentBuff GetBuff(PersistentBuffType buffType)
    {
        // Every enum case has its own field, so callers get the live object and not a copy;
        // changing it changes this data. Values outside these cases get null, which callers check.
        switch (buffType)
        {
            case PersistentBuffType.Speed: return speedBuff;
            case PersistentBuffType.HpRegen: return hpRegenBuff;
            case PersistentBuffType.MpRegen: return mpRegenBuff;
            case PersistentBuffType.CritChance: return critChanceBuff;
            case PersistentBuffType.CritDamage: return critDamageBuff;
            case PersistentBuffType.Dodge: return dodgeBuff;
            case PersistentBuffType.AtkSpeed: return atkSpeedBuff;
            case PersistentBuffType.DropRate: return dropRateBuff;
            case PersistentBuffType.GoldDrop: return goldDropBuff;
            case PersistentBuffType.CdReduction: return cdReductionBuff;
            case PersistentBuffType.CastingSpeed: return castingSpeedBuff;
            case PersistentBuffType.ExpGain: return expGainBuff;
            case PersistentBuffType.MaxHp: return maxHpBuff;
            case PersistentBuffType.MaxMp: return maxMpBuff;
            case PersistentBuffType.PDef: return pDefBuff;
            case PersistentBuffType.MDef: return mDefBuff;
            case PersistentBuffType.Damage: return damageBuff;
            default: return null;
        }
    }

    /// <summary>
    /// PersistentBuffType으로 해당 버프 값 설정 (누적)
    /// </summary>
    public bool SetBuff(PersistentBuffType buffType, long durationSeconds, float effectValue, int sourceItemId, bool replace = false)
    {
        // A type that GetBuff does not map returns false and leaves every buff unchanged.
        var buff = GetBuff(buffType);
        if (buff == null) return false;

        // Current time in Unix seconds, the same unit that expiresAtTimestamp is stored in and
        // compared against.
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // replace 플래그가 ON이고 기존 남은 시간이 새 버프보다 긴 경우 덮어씌우기 차단
        if (replace && buff.expiresAtTimestamp > now + durationSeconds)
        {
            // With replace set, a longer existing buff wins. For example, with now=1000, an
            // existing expiry of 1500 and a duration of 300, 1500 > 1300, so nothing changes and
            // the method returns false.
            return false;
        }

        // Stacking path: if the buff is still running, the new duration is added to its expiry.
        // For example, an expiry of 1500 plus 300 becomes 1800.
        if (!replace && buff.expiresAtTimestamp > now)
        {
            buff.expiresAtTimestamp += durationSeconds;
        }
        else
        {
            // Reached when the buff has run out, or when replace is set and the old expiry is not
            // later than the new one. The timer restarts from now, for example 1000 + 300 = 1300.
            buff.expiresAtTimestamp = now + durationSeconds;
        }
        // The effect value and source always take the latest call's values, even when the time was
        // stacked onto an earlier buff.
        buff.effectValue = effectValue;
        buff.sourceItemId = sourceItemId;
        return true;
    }

    /// <summary>
    /// PersistentBuffType의 남은 효과값 반환
    /// </summary>
    public float GetEffectValue(PersistentBuffType buffType)
    {
        var buff = GetBuff(buffType);
        // Unknown or expired buffs give 0, so callers can apply the value without first checking
        // HasActiveBuff.
        if (buff == null || buff.IsExpired()) return 0f;
        return buff.effectValue;
    }

    /// <summary>
    /// PersistentBuffType 활성화 여부
    /// </summary>
    public bool HasActiveBuff(PersistentBuffType buffType)
    {
        var buff = GetBuff(buffType);
        if (buff == null) return false;
        return !buff.IsExpired();
    }

    /// <summary>
    /// PersistentBuffType 남은 시간 (초)
    /// </summary>
    public long GetRemainingSeconds(PersistentBuffType buffType)
    {
        var buff = GetBuff(buffType);
        if (buff == null) return 0;
        // Returns 0 for an unmapped type; otherwise the remaining time comes from PersistentBuff
        // itself.
        return buff.GetRemainingSeconds();
    }

    /// <summary>
    /// 만료된 버프 정리
    /// true: 정리된 버프 존재, false: 정리할 버프 없음
    /// </summary>
    public bool CleanExpiredBuffs()
    {
        bool hasCleanedBuff = false;

        // An expiry of 0 is taken to mean the buff was never set or has already been cleared, so
        // such buffs are skipped and do not count toward the result. The result is true only if at
        // least one buff was actually cleared by this call.
        if (speedBuff.expiresAtTimestamp != 0 && speedBuff.IsExpired()) { speedBuff.Clear(); hasCleanedBuff = true; }
        if (hpRegenBuff.expiresAtTimestamp != 0 && hpRegenBuff.IsExpired()) { hpRegenBuff.Clear(); hasCleanedBuff = true; }
        if (mpRegenBuff.expiresAtTimestamp != 0 && mpRegenBuff.IsExpired()) { mpRegenBuff.Clear(); hasCleanedBuff = true; }
        if (critChanceBuff.expiresAtTimestamp != 0 && critChanceBuff.IsExpired()) { critChanceBuff.Clear(); hasCleanedBuff = true; }
        if (critDamageBuff.expiresAtTimestamp != 0 && critDamageBuff.IsExpired()) { critDamageBuff.Clear(); hasCleanedBuff = true; }
        if (dodgeBuff.expiresAtTimestamp != 0 && dodgeBuff.IsExpired()) { dodgeBuff.Clear(); hasCleanedBuff = true; }
        if (atkSpeedBuff.expiresAtTimestamp != 0 && atkSpeedBuff.IsExpired()) { atkSpeedBuff.Clear(); hasCleanedBuff = true; }
        if (dropRateBuff.expiresAtTimestamp != 0 && dropRateBuff.IsExpired()) { dropRateBuff.Clear(); hasCleanedBuff = true; }
        if (goldDropBuff.expiresAtTimestamp != 0 && goldDropBuff.IsExpired()) { goldDropBuff.Clear(); hasCleanedBuff = true; }
        if (cdReductionBuff.expiresAtTimestamp != 0 && cdReductionBuff.IsExpired()) { cdReductionBuff.Clear(); hasCleanedBuff = true; }
        if (castingSpeedBuff.expiresAtTimestamp != 0 && castingSpeedBuff.IsExpired()) { castingSpeedBuff.Clear(); hasCleanedBuff = true; }
        if (expGainBuff.expiresAtTimestamp != 0 && expGainBuff.IsExpired()) { expGainBuff.Clear(); hasCleanedBuff = true; }
        if (maxHpBuff.expiresAtTimestamp != 0 && maxHpBuff.IsExpired()) { maxHpBuff.Clear(); hasCleanedBuff = true; }
        if (maxMpBuff.expiresAtTimestamp != 0 && maxMpBuff.IsExpired()) { maxMpBuff.Clear(); hasCleanedBuff = true; }
        if (pDefBuff.expiresAtTimestamp != 0 && pDefBuff.IsExpired()) { pDefBuff.Clear(); hasCleanedBuff = true; }
        if (mDefBuff.expiresAtTimestamp != 0 && mDefBuff.IsExpired()) { mDefBuff.Clear(); hasCleanedBuff = true; }
        if (damageBuff.expiresAtTimestamp != 0 && damageBuff.IsExpired()) { damageBuff.Clear(); hasCleanedBuff = true; }

        return hasCleanedBuff;
    }

    /// <summary>
    /// 활성 버프가 하나라도 있는지 확인
    /// </summary>
    public bool HasAnyActiveBuff()
    {
        // The OR stops at the first active buff. Unlike CleanExpiredBuffs, it does not skip zero
        // expiries and relies only on IsExpired.
        return !speedBuff.IsExpired() || !hpRegenBuff.IsExpired() || !mpRegenBuff.IsExpired() ||
               !critChanceBuff.IsExpired() || !critDamageBuff.IsExpired() || !dodgeBuff.IsExpired() ||
               !atkSpeedBuff.IsExpired() || !dropRateBuff.IsExpired() || !goldDropBuff.IsExpired() ||
               !cdReductionBuff.IsExpired() || !castingSpeedBuff.IsExpired() || !expGainBuff.IsExpired() ||
               !maxHpBuff.IsExpired() || !maxMpBuff.IsExpired() || !pDefBuff.IsExpired() ||
               !mDefBuff.IsExpired() || !damageBuff.IsExpired();
    }
}

/// <summary>
/// 서버 응답 래퍼 (PlayerBuffData 전용)
/// </summary>
[Serializable]
public class PlayerBuffDataResponse
{
    /// <summary>
    /// The success flag comes with error, and the payload in data is a second JSON document that
    /// must be parsed separately into PlayerBuffData.
    /// </summary>
    public bool success;
    public string data; // JSON string of PlayerBuffData
    public string error;
}
