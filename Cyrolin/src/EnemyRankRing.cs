using UnityEngine;

// Ring round the plate portrait for elite and boss mobs; hidden by the
// nameplate prefs setting.
public class EnemyRankRing : MonoBehaviour
{
    public SpriteRenderer Ring;
    public Sprite EliteRing, BossRing;

    void Start() {
        var es = GetComponentInParent<EnemyStats>();
        // Dead or stat-less enemies get no ring. The sprite is chosen only here, so a later type
        // change is not reflected.
        Ring.sprite = es == null || es.CurrentHP <= 0 ? null : For(es.MonsterType_now);
        ApplySetting();
    }

    /// <summary>
    /// Unsubscribing on disable keeps the static event from calling back into disabled or destroyed
    /// rings.
    /// </summary>
    void OnEnable() { NameplatePrefs.Changed += ApplySetting; ApplySetting(); }
    void OnDisable() { NameplatePrefs.Changed -= ApplySetting; }
    void ApplySetting() {
        if (Ring != null) Ring.enabled = NameplatePrefs.EnemyEliteRing;
    }

    public Sprite For(EnemyStats.MonsterType type) => type switch {
        EnemyStats.MonsterType.boss => BossRing,
        EnemyStats.MonsterType.elite => EliteRing,
        _ => null,
    };
}
