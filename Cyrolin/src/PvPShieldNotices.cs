/// <summary>
/// Rate-limits protected-player PvP notices on caller-supplied times. Each protected attack target
/// has an expiry of now + 5 seconds, and repeat attempts before it return null. Refusals are
/// limited the same way per (account, key) pair and report true only when a notice should be sent;
/// a null or empty account or key never sends one. The area notice is sent once per instance and is
/// never reset.
/// </summary>
public sealed class PvPShieldNotices
{
    public const string ATTACK_NOTICE = "ui.pvp.new-player.attack-protected";
    public const string AREA_NOTICE = "ui.pvp.new-player.enter-area";
    public const float NOTICE_SECONDS = 5f;

    private readonly System.Collections.Generic.Dictionary<int, float> _targetNotices =
        new System.Collections.Generic.Dictionary<int, float>();
    private readonly System.Collections.Generic.Dictionary<System.ValueTuple<string, string>, float> _refusalNotices =
        new System.Collections.Generic.Dictionary<System.ValueTuple<string, string>, float>();
    private bool _areaNoticeSent;

    public bool AreaNoticeSent { get { return _areaNoticeSent; } }

    public string AttackAttempt(int targetId, bool protectedTarget, float now)
    {
        if (!protectedTarget) return null;
        float lastSentAt;
        if (_targetNotices.TryGetValue(targetId, out lastSentAt) && now < lastSentAt)
            return null;
        _targetNotices[targetId] = now + NOTICE_SECONDS;
        return ATTACK_NOTICE;
    }

    public bool RefusalAttempt(string targetAccount, string key, float now)
    {
        if (string.IsNullOrEmpty(targetAccount) || string.IsNullOrEmpty(key)) return false;

        System.ValueTuple<string, string> noticeTarget =
            new System.ValueTuple<string, string>(targetAccount, key);
        float lastSentAt;
        if (_refusalNotices.TryGetValue(noticeTarget, out lastSentAt) && now < lastSentAt)
            return false;

        _refusalNotices[noticeTarget] = now + NOTICE_SECONDS;
        return true;
    }

    public string EnterArea(bool protectedInPvpArea)
    {
        if (!protectedInPvpArea || _areaNoticeSent) return null;
        _areaNoticeSent = true;
        return AREA_NOTICE;
    }
}
