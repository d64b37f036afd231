using System;

namespace Assets.SimpleLocalization
{
    /// <summary>
    /// Text built from one key whose placeholders are filled with the texts of other keys
    /// (LocalizationManager.LocalizeInsiders).
    /// </summary>
    public class LocalizedTextMultiple
    {
        /// <summary>One placeholder: the key of its text, shown as a grouped number when FormatNumber is set.</summary>
        [Serializable]
        public class insiderTypes
        {
            public string SubKey;
            public bool FormatNumber;
        }
    }
}
