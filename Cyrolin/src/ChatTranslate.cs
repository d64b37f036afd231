/// <summary>Policy for player-initiated chat translation: maps the game language to a
/// translation language code and throttles outbound requests per minute. Enabled by the
/// "chat_translate_v1" code switch.</summary>
public static class ChatTranslate
{
    /// <summary>Code-switch flag that enables translation.</summary>
    public const string Feature = "chat_translate_v1";

    /// <summary>Longest text, in bytes, sent for translation.</summary>
    public const int MaxTextBytes = 400;

    /// <summary>Translation calls allowed per window.</summary>
    public const int PerMinute = 6;

    /// <summary>Length of the throttle window in seconds.</summary>
    public const double WindowSeconds = 60.0;

    /// <summary>The language code for a game language. Null for languages that aren't served.</summary>
    public static string LanguageCode(string gameLanguage)
    {
        if (gameLanguage == "English") return "en";
        if (gameLanguage == "PortugueseBR") return "pt";
        if (gameLanguage == "Spanish") return "es";
        // Null tells the caller not to offer translation for this language.
        return null;
    }

    /// <summary>Fixed-window throttle: up to <see cref="PerMinute"/> calls per
    /// <see cref="WindowSeconds"/>.</summary>
    public struct Window
    {
        double _end;
        int _used;

        /// <summary>
        /// A default Window has _end of 0, so the first call with a non-negative time opens a fresh
        /// window.
        /// </summary>
        public bool Take(double now)
        {
            // The window starts at the first call after expiry, not on a fixed grid. A window
            // opened at 0 ends at 60, so six calls at 59 and six more at 60 all pass.
            if (now >= _end) { _end = now + WindowSeconds; _used = 0; }
            // A refused call doesn't count toward the window.
            if (_used >= PerMinute) return false;
            _used++;
            return true;
        }
    }

    /// <summary>Outcome of a translation request.</summary>
    public enum Result : byte
    {
        Ok,

        PlayerLimit,

        DayLimit,

        Unavailable
    }
}
