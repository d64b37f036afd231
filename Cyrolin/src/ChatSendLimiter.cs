using UnityEngine;

// Token-bucket rate limiting for chat.
public static class ChatSendLimiter
{
    const int Burst = 10;
    const float RechargeSeconds = 10f;

    static float tokens = Burst;
    static float lastRefill;

    // True (and one token spent) if a message may be sent now; otherwise waitSeconds says how long.
    public static bool TrySend(out float waitSeconds)
    {
        float now = Time.realtimeSinceStartup;
        // Refills one token per 10 seconds, capped at Burst; Max keeps a backward clock from
        // removing tokens.
        tokens = Mathf.Min(Burst, tokens + Mathf.Max(0f, now - lastRefill) / RechargeSeconds);
        lastRefill = now;
        if (tokens >= 1f)
        {
            tokens -= 1f;
            waitSeconds = 0f;
            return true;
        }

        // Time until the bucket reaches one token; for example, 0.4 tokens left gives (1 - 0.4) *
        // 10 = 6 seconds.
        waitSeconds = (1f - tokens) * RechargeSeconds;
        return false;
    }

    // Chat line shown when a send is refused.
    public static string Refusal(float waitSeconds)
    {
        return string.Format(
            ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.spam.wait", "Too many messages. Wait {0}s before you send another one."),
            Mathf.CeilToInt(waitSeconds));
    }
}
