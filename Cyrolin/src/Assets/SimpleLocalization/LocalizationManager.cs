/*
 * Loads per-language translation tables from CSV text into one shared Dictionary and answers key
 * lookups for the current Language. Text comes from CSV files in a persistent data folder, from
 * TextAssets under Resources "Localization", or from downloaded text that TryPrepareDownload
 * validates and InstallDownloaded makes live; every source passes through ReplaceMarkers and
 * ParseDictionaries. Earlier sources claim keys first, and bundled rows merged afterwards only
 * fill gaps or replace text that matches the stale tables at the end of the class. Lookup reads
 * the bundled tables on first use when Dictionary is empty, and Language changes, installs and
 * NotifyVipStreakRewardChanged raise LocalizationChanged so shown text can be refreshed.
 */
using System; // For StringSplitOptions
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text; // For using StringBuilder
using System.Text.RegularExpressions; // For using Regex
using UnityEngine; // For Debug, Application and Resources

namespace Assets.SimpleLocalization
{
    /// <summary>
    /// Static, so all state lives in the fields below and is shared by every caller; nothing here
    /// takes a lock around the shared tables.
    /// </summary>
    public static class LocalizationManager
    {
        /// <summary>
        /// Starts with an empty handler, so raising it needs no null check when no subscriber is
        /// attached; it fires from the Language setter, InstallDownloaded and
        /// NotifyVipStreakRewardChanged, but not from Read.
        /// </summary>
        public static event Action LocalizationChanged = () => { };

        /// <summary>
        /// Outer key is a language name taken from a CSV header column, such as "English"; inner
        /// maps a row key to its raw cell text. Backslash escapes stay in the stored text and only
        /// become characters in sanitizeString at lookup. The field is readonly but its contents
        /// are cleared and refilled in place, so a reference held elsewhere sees each reload.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, string>> Dictionary = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Empty until the first Read that gets past its early return; from then on it points at a
        /// "Localization" folder under Application.persistentDataPath, whether or not that folder
        /// exists.
        /// </summary>
        public static string localization_path = string.Empty;

        /// <summary>
        /// The language whose inner table Lookup reads; it must equal a header column name exactly,
        /// or lookups report a missing language.
        /// </summary>
        private static string _language = "English";
        /// <summary>
        /// True once the bundled Resources tables have been merged into Dictionary; together with a
        /// non-empty Dictionary it lets Read(true) and LoadFromResources skip repeated work.
        /// </summary>
        private static bool _bundledLoaded;

        /// <summary>
        /// Raises LocalizationChanged without touching any table, so listeners re-query their text;
        /// Lookup checks the feature state on every call for the reward keys, so no reload is
        /// involved.
        /// </summary>
        internal static void NotifyVipStreakRewardChanged()
        {
            LocalizationChanged();
        }

        public static string Language
        {
            get
            {
                return _language;
            }

            set
            {
                // Plain ordinal string equality: setting the same value again raises nothing,
                // while "english" counts as a change. No check is made that the language exists in
                // Dictionary; a wrong name only shows up as a missing-language result in Lookup.
                if (_language == value)
                {
                    return;
                }

                _language = value;
                LocalizationChanged();
            }
        }

        public static void AutoLanguage()
        {
            // Once Language is not "English" the switch sees SystemLanguage.English, which no case
            // handles, so nothing changes. While it is "English" a Portuguese or Spanish system
            // language picks that column, and any other leaves Language as it is.
            switch (Language == "English" ? Application.systemLanguage : SystemLanguage.English)
            {
                case SystemLanguage.Portuguese:
                    // These names match the header columns TryPrepareDownload requires, so Lookup
                    // finds their tables in any accepted download.
                    Language = "PortugueseBR";
                    break;
                case SystemLanguage.Spanish:
                    Language = "Spanish";
                    break;
            }
        }

        /// <summary>
        /// Rebuilds Dictionary from scratch unless a bundled-only read is asked for and bundled
        /// tables are already in place. With false, persistent CSV files are parsed first so their
        /// rows claim keys, then bundled assets fill keys still missing. A bundled row for a key a
        /// file already set is kept out unless the file's text is listed as stale, and such a row
        /// counts toward the malformed warning. Files are read in the order Directory.GetFiles
        /// returns them, and when two files share a key the first one wins.
        /// </summary>
        public static void Read(bool load_from_Resources)
        {
            // Lookup only calls Read(true) when Dictionary is empty, so this exit matters for
            // direct callers that ask for bundled data repeatedly.
            if (load_from_Resources && _bundledLoaded && Dictionary.Count > 0)
            {
                return;
            }

            // In the persistent branch Dictionary is already non-empty when LoadFromResources
            // runs, so without this reset it would see the old flag and return without merging the
            // bundled rows.
            _bundledLoaded = false;
            localization_path = Path.Combine(Application.persistentDataPath, "Localization");

            if (Dictionary.Count > 0)
            {
                Dictionary.Clear();
            }

            if (load_from_Resources)
            {
                LoadFromResources();
            }
            else
            {
                // Set when at least one *.csv file is present and used only for the log line
                // below; the bundled merge runs either way.
                bool foundPersistent = false;

                if (Directory.Exists(localization_path))
                {
                    Debug.Log($"[LocalizationManager] [{DateTime.Now:HH:mm:ss.fff}] Loading locals from: {localization_path}");

                    // Only the top level of the folder is searched, and only names ending in .csv.
                    string[] csv_Files = Directory.GetFiles(localization_path, "*.csv");
                    Debug.Log($"[LocalizationManager] [{DateTime.Now:HH:mm:ss.fff}] Found {csv_Files.Length} CSV files");

                    foreach (string file in csv_Files)
                    {
                        foundPersistent = true;
                        Debug.Log($"[LocalizationManager] [{DateTime.Now:HH:mm:ss.fff}] Reading file: {file}");

                        string csv_text;
                        // Reads the whole file as UTF-8 and disposes the reader before parsing; a
                        // file that cannot be read throws out of Read, leaving Dictionary partly
                        // filled and _bundledLoaded false.
                        using (StreamReader localization_file = new StreamReader(file, Encoding.UTF8))
                        {
                            csv_text = localization_file.ReadToEnd();
                        }

                        Debug.Log($"[LocalizationManager] [{DateTime.Now:HH:mm:ss.fff}] File read complete. Size: {csv_text.Length} chars");

                        // ReplaceMarkers runs before the quote handling in ParseDictionaries, so a
                        // [Newline] marker outside quotes becomes a real line break and splits the
                        // row at that point.
                        string modified_csv_text = ReplaceMarkers(csv_text);
                        Debug.Log($"[LocalizationManager] [{DateTime.Now:HH:mm:ss.fff}] ReplaceMarkers complete. Starting build_dictionaries...");

                        // Warnings on and stale replacement off, so a key already set by an
                        // earlier file keeps its first text and the later row counts as malformed.
                        BuildDictionaries(modified_csv_text, Dictionary);
                        Debug.Log($"[LocalizationManager] [{DateTime.Now:HH:mm:ss.fff}] build_dictionaries complete for file");
                    }
                }

                if (!foundPersistent)
                {
                    Debug.Log($"[LocalizationManager] [{DateTime.Now:HH:mm:ss.fff}] No persistent localization files found. Falling back to Resources.");
                }

                Debug.Log($"[LocalizationManager] [{DateTime.Now:HH:mm:ss.fff}] Loading bundled localization files as fallback for missing keys.");
                // Runs after the persistent files so bundled rows only fill gaps or replace text
                // found in the stale tables.
                LoadFromResources();
            }
        }

        /// <summary>
        /// Skips only when the bundled tables are already merged and the table has content; an
        /// emptied Dictionary always reloads, whatever the flag says.
        /// </summary>
        private static void LoadFromResources()
        {
            if (_bundledLoaded && Dictionary.Count > 0)
            {
                return;
            }

            LoadBundledTranslations(Dictionary);
            _bundledLoaded = true;
        }

        private static void LoadBundledTranslations(Dictionary<string, Dictionary<string, string>> translations)
        {
            // LoadAll returns every TextAsset under Resources folders named "Localization"; each
            // is parsed with warnings and stale replacement on, and the order between assets
            // decides which one sets a shared key first.
            foreach (TextAsset static_text_asset in Resources.LoadAll<TextAsset>("Localization"))
            {
                ParseDictionaries(ReplaceMarkers(static_text_asset.text), translations, true, true);
            }
        }

        /// <summary>
        /// Takes tables that passed TryPrepareDownload and merges the bundled assets into them, so
        /// keys or whole languages the download lacks are filled and stale text is replaced, while
        /// downloaded text wins otherwise. Dictionary then holds those same inner dictionaries, so
        /// later changes to the passed tables show up in lookups. Add cannot collide because
        /// Dictionary was just cleared and the source keys are unique. The event fires once, after
        /// the swap.
        /// </summary>
        internal static void InstallDownloaded(Dictionary<string, Dictionary<string, string>> translations)
        {
            LoadBundledTranslations(translations);
            Dictionary.Clear();

            foreach (KeyValuePair<string, Dictionary<string, string>> item in translations)
            {
                Dictionary.Add(item.Key, item.Value);
            }

            // Marks bundled data as merged so a later Read(true) keeps the installed tables
            // instead of reloading from Resources.
            _bundledLoaded = true;
            LocalizationChanged();
        }

        /// <summary>
        /// Turns off stack traces for warnings just for this one log so the message stays a single
        /// line; the finally restores the earlier setting even if logging throws. keys holds at
        /// most ten row keys, and a blank key shows as an empty entry.
        /// </summary>
        private static void WarnMalformedRows(int count, List<string> keys)
        {
            StackTraceLogType previous = Application.GetStackTraceLogType(LogType.Warning);

            try
            {
                Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);
                Debug.LogWarning($"[WARNING] [LocalizationManager] Malformed CSV rows: {count}. First keys: {string.Join(", ", keys)}");
            }
            finally
            {
                Application.SetStackTraceLogType(LogType.Warning, previous);
            }
        }

        /// <summary>
        /// Validates downloaded CSV text without touching Dictionary, returning true only when the
        /// header, every row and the version stamp pass. When requireStamp is false, text lacking
        /// the rows or bytes stamp still passes; declaredBytes is left at -1 unless the bytes stamp
        /// is found. On a false return the outputs hold whatever was set before the failing check,
        /// and translations may already be partly filled.
        /// </summary>
        internal static bool TryPrepareDownload(
            string text,
            bool requireStamp,
            out Dictionary<string, Dictionary<string, string>> translations,
            out float version,
            out int dataRows,
            out long declaredBytes)
        {
            // Outputs get defaults first so the early false returns leave defined values: version
            // 0, no rows, bytes -1.
            translations = new Dictionary<string, Dictionary<string, string>>();
            version = 0f;
            dataRows = 0;
            declaredBytes = -1L;

            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Reads only the first line (split at the first CR or LF, at most two pieces) and
            // strips spaces and a UTF-8 byte order mark from each column. This check works on the
            // raw text, before the quote handling in ParseDictionaries, so a quoted header cell
            // keeps its quote marks here and fails.
            string[] header = text.Split(new[] { '\r', '\n' }, 2)[0].Split(',').Select(column => column.Trim().Trim('\uFEFF')).ToArray();

            // Case-insensitive, so "key" or "KEY" also passes.
            if (!header[0].Equals("Key", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The set drops duplicates, so a count below the column count means a repeated
            // language; an empty name means a blank column such as a trailing comma; and the three
            // languages used by AutoLanguage and the stale tables must all be present, with extra
            // ones allowed.
            HashSet<string> languages = new HashSet<string>(header.Skip(1));
            if (languages.Count != header.Length - 1
                || languages.Contains(string.Empty)
                || !languages.IsSupersetOf(new[] { "English", "PortugueseBR", "Spanish" }))
            {
                return false;
            }

            // Any malformed row rejects the whole text: a short row, a blank-key row with too few
            // cells, or a repeated key, since stale replacement is off here. Warnings are off
            // because rejection itself is the outcome.
            if (ParseDictionaries(ReplaceMarkers(text), translations, false, false) != 0)
            {
                return false;
            }

            if (requireStamp)
            {
                // Strict: every cell of every language must be non-blank (covers data rows
                // and all stamp/recipe cells at once).
                bool anyBlankCell = translations.Values
                    .Any(language => language.Values.Any(string.IsNullOrWhiteSpace));
                if (anyBlankCell)
                {
                    return false;
                }
            }

            // English needs at least two entries and a version cell that parses with only a
            // decimal point allowed: "1.25" passes, while "-1", "+2" and "1e3" do not. Cells are
            // already trimmed by ParseDictionaries. The !(version > 0f) form rejects zero and also
            // NaN, because any comparison with NaN is false.
            if (!translations.TryGetValue("English", out Dictionary<string, string> englishTerms)
                || englishTerms.Count < 2
                || !englishTerms.TryGetValue("generic.localization.version", out string versionText)
                || !float.TryParse(
                    versionText,
                    NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture,
                    out version)
                || !(version > 0f)
                || float.IsInfinity(version))
            {
                return false;
            }

            // Starts as the full English entry count and drops by one for each of the two stamps
            // found below, so it stays at the full count when the rows stamp is absent.
            dataRows = englishTerms.Count;

            if (!englishTerms.TryGetValue("generic.localization.rows", out string rowsText))
            {
                return !requireStamp; // tolerant of a pre-stamp build
            }

            dataRows--;

            // NumberStyles.None accepts digits only. The stamp must equal the English entry count
            // including the stamp rows themselves: 250 text keys plus the version, rows and bytes
            // rows make 253, so the cell must read 253, and dataRows ends at 251 once the bytes
            // stamp is also found.
            if (!int.TryParse(
                    rowsText,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out int stampedRows)
                || stampedRows != englishTerms.Count)
            {
                return false;
            }

            if (!englishTerms.TryGetValue("generic.localization.bytes", out string bytesText))
            {
                return !requireStamp; // tolerant of a pre-stamp build
            }

            dataRows--;

            // Digits only and greater than zero; a value past long.MaxValue fails to parse and
            // rejects the text.
            if (!long.TryParse(
                    bytesText,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out long canonicalBytes)
                || canonicalBytes <= 0L)
            {
                return false;
            }

            declaredBytes = canonicalBytes;
            return true;
        }

        /// <summary>
        /// Persistent-file path: warnings on, stale replacement off, and the malformed count is
        /// discarded.
        /// </summary>
        private static void BuildDictionaries(string text, Dictionary<string, Dictionary<string, string>> translations)
        {
            ParseDictionaries(text, translations, true);
        }

        /// <summary>
        /// Parses one CSV text into translations, adding to what is already there, and returns the
        /// number of malformed rows. Header column 0 is the key column; each other column names a
        /// language, and cell i of a data row goes to language column i. A row is malformed when it
        /// has fewer cells than the header, or when any cell would overwrite an existing key that
        /// is not replaceable as stale; either way the cells that fit are still written.
        /// </summary>
        private static int ParseDictionaries(string text, Dictionary<string, Dictionary<string, string>> translations, bool warnMalformed, bool replaceStaleTranslations = false)
        {
            Debug.Log($"[LocalizationManager] [{DateTime.Now:HH:mm:ss.fff}] build_dictionaries: Starting regex matches...");

            // Regex to find quoted strings and change commas and new lines
            text = Regex.Replace(
                text,
                "\"[\\s\\S]*?\"",
                match => match.Value.Replace("\"", null).Replace(",", "[comma]").Replace("\n", "[newline]")
            );

            Debug.Log($"[LocalizationManager] [{DateTime.Now:HH:mm:ss.fff}] build_dictionaries: All replacements complete");

            Debug.Log($"[LocalizationManager] [{DateTime.Now:HH:mm:ss.fff}] build_dictionaries: Splitting lines...");
            // Splits on CRLF, LF or CR and drops blank lines, so blank rows never reach the
            // malformed count and the index k counts non-blank lines only.
            string[] lines = Regex.Split(text, "\\r\\n|\\n|\\r").Where(line => !string.IsNullOrWhiteSpace(line)).ToArray();
            Debug.Log($"[LocalizationManager] [{DateTime.Now:HH:mm:ss.fff}] build_dictionaries: Split into {lines.Length} lines");

            // Text with no non-blank line still logs a warning with a zero count when warnings are
            // on, but returns 0, so callers see no malformed rows.
            if (lines.Length == 0)
            {
                if (warnMalformed)
                {
                    WarnMalformedRows(0, new List<string>());
                }

                return 0;
            }

            // Trimmed the same way as in TryPrepareDownload; the name of column 0 is not checked
            // here.
            List<string> languages = lines[0].Split(',').Select(i => i.Trim().Trim('\uFEFF')).ToList();
            Debug.Log($"[LocalizationManager] [{DateTime.Now:HH:mm:ss.fff}] build_dictionaries: Found {languages.Count} languages: {string.Join(", ", languages)}");

            // Creates a table only for a language not yet present, so a language from an earlier
            // source keeps its entries and sources merge. Two columns with the same name share one
            // table, so the second column's cells collide with the first and mark the row
            // malformed.
            for (int i = 1; i < languages.Count; i++)
            {
                if (!translations.ContainsKey(languages[i])) //If current link text doesn't currently exist, create link entry.
                {
                    translations.Add(languages[i], new Dictionary<string, string>());
                }
            }

            Debug.Log($"[LocalizationManager] [{DateTime.Now:HH:mm:ss.fff}] build_dictionaries: Starting to process {lines.Length - 1} translation lines...");

            int malformedRows = 0;
            List<string> malformedSample = new List<string>();

            for (int k = 1; k < lines.Length; k++) //Cycle through each link.
            {
                // Cells are split on plain commas and trimmed before the tokens are restored, so a
                // restored comma or line break survives inside the cell. Cells beyond the header's
                // column count are ignored without marking the row.
                List<string> keyValues = lines[k].Split(',').Select(j => j.Trim()).Select(j => j.Replace("[comma]", ",").Replace("[newline]", "\n")).ToList();
                string key = keyValues[0].TrimStart().TrimEnd(); //Remove spaces.
                // Set before the key check, so a short row with a blank key still counts, and its
                // sample entry is an empty string.
                bool malformed = keyValues.Count < languages.Count;

                if (key != string.Empty) //Make sure keys are assigned.
                {
                    for (int i = 1; i < languages.Count; i++)
                    {
                        if (i < keyValues.Count) //Make sure language column exists in the selected link's row.
                        {
                            string language = languages[i];
                            Dictionary<string, string> terms = translations[language];

                            // Writes when the key is new for this language, or when stale
                            // replacement is on and the current text matches a stale entry; for
                            // example a persistent file still holding the earlier
                            // "ui.smith.work.risk" English text is overwritten by the bundled row.
                            // Otherwise the first text stays and the row is flagged, language by
                            // language, so one row can be partly written.
                            if (!terms.TryGetValue(key, out string existing)
                                || replaceStaleTranslations && IsStaleTranslation(key, language, existing))
                            {
                                terms[key] = keyValues[i];
                            }
                            else
                            {
                                malformed = true;
                            }
                        }
                        else
                        {
                            malformed = true;
                        }
                    }
                }

                if (malformed)
                {
                    malformedRows++;
                    // Keeps at most ten keys for the log while malformedRows counts every flagged
                    // row.
                    if (malformedSample.Count < 10)
                    {
                        malformedSample.Add(key);
                    }
                }

                // Progress log every 500 non-blank lines.
                if (k % 500 == 0)
                {
                    Debug.Log($"[LocalizationManager] [{DateTime.Now:HH:mm:ss.fff}] build_dictionaries: Processed {k}/{lines.Length} lines...");
                }
            }

            if (warnMalformed && malformedRows > 0)
            {
                WarnMalformedRows(malformedRows, malformedSample);
            }

            Debug.Log($"[LocalizationManager] [{DateTime.Now:HH:mm:ss.fff}] build_dictionaries: All lines processed successfully");
            return malformedRows;
        }

        /// <summary>
        /// Throws KeyNotFoundException naming the language or the key instead of returning null;
        /// TryLocalize is the non-throwing form. Both go through Lookup and so load the bundled
        /// tables on first use.
        /// </summary>
        public static string Localize(string localizationKey)
        {
            switch (Lookup(localizationKey, out string text))
            {
                case LookupResult.MissingLanguage:
                    throw new KeyNotFoundException("Language not found: " + Language);
                case LookupResult.MissingKey:
                    throw new KeyNotFoundException("Translation not found: " + localizationKey);
                default:
                    return text;
            }
        }

        internal static bool TryLocalize(string localizationKey, out string text)
        {
            return Lookup(localizationKey, out text) == LookupResult.Found;
        }

        /// <summary>
        /// Lets Localize tell a missing language from a missing key, while TryLocalize folds both
        /// into false.
        /// </summary>
        private enum LookupResult
        {
            Found,
            MissingLanguage,
            MissingKey
        }

        /// <summary>
        /// Keys that may have a ".shards" variant in the tables; the Ordinal comparer means case
        /// must match exactly.
        /// </summary>
        private static readonly HashSet<string> VipStreakRewardKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "item.name.4020", "item.desc.4020", "item.desc.29101", "item.desc.29102", "ui.vip.listing.gold",
            "ui.vip.listing.plat", "ui.daily.pet.skin.box",
            "ui.daily.keep.your.login.streak.alive.missing.a.day.resets.your.progress.gold.vip.unlocks.the.pet.skin.at.10",
            "ui.collections.pet.skin.box", "ui.collections.10.day.streak.pet.skin.box",
            "ui.collections.gold.and.platinum.pet.skin.box.at.a.10.day.login.streak.platinum.weapon.skin.box.at.a.20.day.streak"
        };

        /// <summary>
        /// An empty Dictionary triggers Read(true), so the first lookup may parse every bundled
        /// asset; if that still yields no table for Language, the result is MissingLanguage.
        /// </summary>
        private static LookupResult Lookup(string localizationKey, out string text)
        {
            text = null;

            if (Dictionary.Count == 0)
            {
                Read(true);
            }

            if (!Dictionary.TryGetValue(Language, out Dictionary<string, string> language))
            {
                return LookupResult.MissingLanguage;
            }

            // For the listed keys, when the local player exists and its FeatureOn check for
            // "minion_services_v1" returns true, the key with ".shards" appended is tried first,
            // such as "item.name.4020.shards". A null player counts as off, and when the variant
            // is absent the plain key is used.
            if (VipStreakRewardKeys.Contains(localizationKey))
            {
                PlayerGeneral localPlayer = ObjectHelper.LocalPlayerComponent<PlayerGeneral>();

                if ((localPlayer?.FeatureOn("minion_services_v1") ?? false)
                    && language.TryGetValue(localizationKey + ".shards", out string shardsText))
                {
                    text = sanitizeString(shardsText);
                    return LookupResult.Found;
                }
            }

            if (!language.TryGetValue(localizationKey, out string foundText))
            {
                return LookupResult.MissingKey;
            }

            // Stored text is raw and is sanitized on each lookup, which is why the stale tables
            // compare against the unsanitized form.
            text = sanitizeString(foundText);
            return LookupResult.Found;
        }

        /// <summary>
        /// Formats under the current culture; a placeholder index past args.Length throws
        /// FormatException. A call with only a key binds to the overload without args.
        /// </summary>
        public static string Localize(string localizationKey, params object[] args)
        {
            return string.Format(Localize(localizationKey), args);
        }
        /// <summary>
        /// Each insider's SubKey is localized and becomes argument i for the main text's {i}
        /// placeholders. With FormatNumber the localized text must parse as an int and is written
        /// with group separators, so "1500000" becomes "1,500,000" under a culture that groups with
        /// commas; non-numeric text throws. Any missing key throws from Localize.
        /// </summary>
        public static string LocalizeInsiders(string localizationKey, List<LocalizedTextMultiple.insiderTypes> args)
        {
            string localizedText = Localize(localizationKey);

            List<string> parameters = new List<string>();
            for (int i = 0; i < args.Count; i++)
            {
                if (args[i].FormatNumber)
                {
                    parameters.Add(string.Format("{0:#,##0}", int.Parse(Localize(args[i].SubKey))));
                }
                else
                {
                    parameters.Add(Localize(args[i].SubKey));
                }
            }
            return string.Format(localizedText, parameters.ToArray());
        }
        /// <summary>
        /// Only the exact marker "[Newline]" is replaced; Replace is case-sensitive, so the
        /// "[newline]" token ParseDictionaries uses internally is a separate thing. Every source
        /// passes through here before parsing.
        /// </summary>
        private static string ReplaceMarkers(string text)
        {
            return text.Replace("[Newline]", "\n");
        }
        public static string sanitizeString(string text_in)
        {
            string clean_string_out = text_in.Replace("\\n", "\n").Replace("\\u002c", ",").Replace("\\u0022", "\"");
            return clean_string_out;
        }
        /// <summary>
        /// Each word starting with "$$" is replaced by its translation after every leading '$' is
        /// removed, so "$$$ui.ok" looks up "ui.ok"; other words pass through unchanged. Each word,
        /// the last included, is followed by one space, so "Press $$ui.ok" returns "Press " plus
        /// the translation plus " ". Splitting is on single spaces, so a double space keeps an
        /// empty word, and punctuation attached to a marked word becomes part of the key.
        /// </summary>
        public static string Localize_auto(string full_text)
        {
            // Single-word path with the same result as the loop, trailing space included.
            if (full_text.IndexOf(' ') < 0)
            {
                return (full_text.StartsWith("$$") ? Localize(full_text.TrimStart('$')) : full_text) + " ";
            }

            string text_start_key = "$$";
            string[] words;
            words = full_text.Split(' ');
            // Initial capacity is the input length plus one space per word, the output size when
            // no word is translated.
            StringBuilder result = new StringBuilder(full_text.Length + words.Length);
            foreach (string word in words)
            {
                if (word.StartsWith(text_start_key))
                {
                    result.Append(Localize(word.TrimStart('$'))).Append(' ');
                }
                else
                {
                    result.Append(word).Append(' ');
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Earlier English, PortugueseBR and Spanish texts per key, written exactly as raw CSV
        /// cells store them, with backslash escapes kept as literal text, since the comparison runs
        /// against unsanitized stored text. A bundled row replaces an existing entry only when that
        /// entry equals one of these; a null slot never matches, so that language's text for the
        /// key is never replaced.
        /// </summary>
        static readonly Dictionary<string, (string English, string Portuguese, string Spanish)> StaleTranslations =
            new Dictionary<string, (string, string, string)>(StringComparer.Ordinal)
            {
                ["error.logged-from-another-device"] =
                (
                    "<color=red>Your account is still signed in or logged in from another device\\u002c try again in 5 minutes</color>",
                    "<color=red>Sua conta ainda está conectada ou foi iniciada em outro dispositivo. Tente novamente em 5 minutos.</color>",
                    "<color=red>Tu cuenta ha quedado conectada o se está utilizando desde otro dispositivo\\u002c vuelve a probar en 5 minutos</color>"
                ),
                ["server.fishing.afk_reduced"] =
                (
                    "AFK: Half EXP. No treasure.",
                    "AFK: Meia EXP. Sem tesouro.",
                    "AFK: Mitad de EXP. Sin tesoro."
                ),
                ["ui.prof.does.alchemy"] =
                (
                    "Infuse potions with herbs.",
                    "Infunda poções com ervas.",
                    "Infunde pociones con hierbas."
                ),
                ["ui.prof.does.herbalism"] =
                (
                    "Pick herbs on each map.",
                    "Colha ervas em cada mapa.",
                    "Recoge hierbas en cada mapa."
                ),
                ["ui.prof.does.mining"] =
                (
                    "Mine ore veins.",
                    "Minere veios de minério.",
                    "Mina vetas de mineral."
                ),
                ["ui.tutorial.tutorial_crafting.body"] =
                (
                    "<b>Craft</b> bars, kits and potions from your materials.\\n\\n<b>Who makes what:</b>\\n• <color=cyan>Mining</color> and <color=cyan>Herbalism</color> mine ore veins and pick herbs in the world. Monsters also drop crafting materials.\\n• <color=cyan>Smithing</color> smelts ore into bars, crafts kits and works on your gear.\\n• <color=cyan>Alchemy</color> uses recipe materials to infuse potions.{1}\\n\\n<b>Level and chance:</b>\\n• Each row shows the level it needs. Use a profession to raise its level.\\n• Before your first rebirth, your profession level limit is {0}. Check your current limit in Professions.\\n• A smelt can fail. The row shows your success chance with any active Work Meal bonus. A fail still uses the materials.\\n• A smelt needs Smithing and Mining at the level of the row.",
                    "<b>Crie</b> barras, kits e poções com seus materiais.\\n\\n<b>Quem faz o quê:</b>\\n• <color=cyan>Mineração</color> e <color=cyan>Herbalismo</color> mineram veios de minério e colhem ervas no mundo. Monstros também dão materiais de criação.\\n• <color=cyan>Ferraria</color> funde minério em barras, cria kits e trabalha no seu equipamento.\\n• <color=cyan>Alquimia</color> usa os materiais da receita para infundir poções.{1}\\n\\n<b>Nível e chance:</b>\\n• Cada linha mostra o nível que pede. Use uma profissão para subir o nível dela.\\n• Antes do primeiro renascimento, o limite das profissões é {0}. Veja seu limite atual em Profissões.\\n• Uma fundição pode falhar. A linha mostra sua chance de sucesso com o bônus ativo da Refeição de Trabalho. Uma falha também gasta os materiais.\\n• Fundir pede Ferraria e Mineração no nível da linha.",
                    "<b>Crea</b> barras, kits y pociones con tus materiales.\\n\\n<b>Quién hace qué:</b>\\n• <color=cyan>Minería</color> y <color=cyan>Herboristería</color> minan vetas de mineral y recogen hierbas en el mundo. Los monstruos también dan materiales de fabricación.\\n• <color=cyan>Herrería</color> funde mineral en barras, crea kits y trabaja en tu equipo.\\n• <color=cyan>Alquimia</color> usa los materiales de la receta para infundir pociones.{1}\\n\\n<b>Nivel y probabilidad:</b>\\n• Cada fila muestra el nivel que pide. Usa una profesión para subir su nivel.\\n• Antes del primer renacimiento, el límite de profesión es {0}. Consulta tu límite actual en Profesiones.\\n• Una fundición puede fallar. La fila muestra tu probabilidad de éxito con el bono activo de la Comida de Trabajo. Un fallo también gasta los materiales.\\n• Fundir pide Herrería y Minería al nivel de la fila."
                ),
                ["ui.prof.guide.alchemy.where"] =
                (
                    "Infusion recipes take herbs and their usual materials.",
                    "Receitas de infusão usam ervas e seus materiais de sempre.",
                    "Las recetas de infusión usan hierbas y sus materiales de siempre."
                ),
                ["ui.prof.guide.fishing.afk.penalty"] =
                (
                    "Stand still too long and manual catches give half EXP and no treasure. Move to reset.",
                    "Se ficar parado por muito tempo, a pesca manual dá meia EXP, sem tesouro. Mova-se para voltar ao normal.",
                    "Si te quedas quieto demasiado tiempo, la pesca manual da mitad de EXP, sin tesoro. Muévete para volver a lo normal."
                ),
                ["ui.prof.guide.herbalism.where"] =
                (
                    "Each map has its own herb. Plants are shared by all players; a picked plant comes back at another spot.",
                    "Cada mapa tem sua erva. As ervas são de todos os jogadores; uma erva colhida volta em outro ponto.",
                    "Cada mapa tiene su hierba. Las hierbas son de todos los jugadores; una hierba recogida vuelve en otro punto."
                ),
                ["ui.prof.guide.smithing.kits"] =
                (
                    "Smiths make kits in the Smith tab. A kit can be traded. Rerolls, polish, third mods and enchant moves use one kit each, and a kit always costs the same bars.",
                    "Ferreiros fazem kits na aba Forja. Um kit pode ser trocado. Rerrolagens, polimento, terceiro mod e troca de encanto usam um kit cada, e um kit custa sempre as mesmas barras.",
                    "Los herreros hacen kits en la pestaña Herrería. Un kit se puede intercambiar. Rehacer, pulir, tercer mod y mover encantamiento usan un kit cada uno, y un kit siempre cuesta los mismos lingotes."
                ),
                ["ui.smith.gear.facts.tries"] =
                (
                    "Quality {0} · Earlier tries: {1} (each adds {2}% to the corruption chance)",
                    "Qualidade {0} · Tentativas anteriores: {1} (cada uma soma {2}% à chance de corrupção)",
                    "Calidad {0} · Intentos anteriores: {1} (cada uno suma {2}% a la probabilidad de corrupción)"
                ),
                ["ui.smith.work.risk"] =
                (
                    "More tries raise the risk. Corruption stops all further work.",
                    "Mais tentativas aumentam o risco. Corrupção impede novos trabalhos.",
                    "Más intentos aumentan el riesgo. La corrupción impide más trabajo."
                ),
                ["ui.stats.balance.refunded"] =
                (
                    "LP and RP restored. Assign them in Stats.",
                    "LP e RP devolvidos. Use-os em Atributos.",
                    "LP y RP devueltos. Úsalos en Atributos."
                ),
                ["ui.tutorial.tutorial_upgrade.body"] =
                (
                    "<b>Upgrade</b> your equipment with shards!\\n\\n<b>One try spends:</b>\\n• <b>1 shard</b> by level: Prime Shard +0–+5 · Spirit Shard +6–+8 · Void Shard +9–+14\\n\\n<b><color=red>Failure:</color></b>\\nBelow +6 the item keeps its level. A failed try at +6–+8 can drop it 1 level, and from +9 it can drop 2. A failed try spends the shard.\\n\\n<b>Where they come from:</b>\\n• Old jewels turn into shards, one for one\\n• Bound or tradeable shards both work\\n\\nA <color=red>corrupted</color> item cannot be upgraded.",
                    "<b>Melhore</b> seu equipamento com fragmentos!\\n\\n<b>Uma tentativa gasta:</b>\\n• <b>1 fragmento</b> pelo nível: Fragmento Prime +0–+5 · Fragmento Spirit +6–+8 · Fragmento Void +9–+14\\n\\n<b><color=red>Falha:</color></b>\\nAbaixo de +6 o item mantém o nível. Uma falha em +6–+8 pode baixar 1 nível, e a partir de +9 pode baixar 2. Uma falha gasta o fragmento.\\n\\n<b>De onde vêm:</b>\\n• Joias antigas viram fragmentos, uma por uma\\n• Fragmentos vinculados ou negociáveis, ambos servem\\n\\nUm item <color=red>corrompido</color> não pode ser melhorado.",
                    "<b>Mejora</b> tu equipo con fragmentos!\\n\\n<b>Un intento gasta:</b>\\n• <b>1 fragmento</b> según el nivel: Fragmento Prime +0–+5 · Fragmento Spirit +6–+8 · Fragmento Void +9–+14\\n\\n<b><color=red>Fallo:</color></b>\\nPor debajo de +6 el objeto mantiene su nivel. Un fallo en +6–+8 puede bajarlo 1 nivel, y desde +9 puede bajarlo 2. Un fallo gasta el fragmento.\\n\\n<b>De dónde salen:</b>\\n• Las joyas viejas se convierten en fragmentos, una por una\\n• Sirven fragmentos vinculados y transferibles\\n\\nUn objeto <color=red>corrupto</color> no se puede mejorar."
                ),
                ["ui.tutorial.tutorial_upgrade.body_smith"] =
                (
                    "<b>Upgrade</b> your equipment with shards!\\n\\n<b>One try spends:</b>\\n• <b>1 shard</b> by level: Prime Shard +0–+5 · Spirit Shard +6–+8 · Void Shard +9–+14\\n• From +6 a try also costs <b>2 bars of one grade</b> (4 from +9)\\n\\n<b><color=red>Failure:</color></b>\\nBelow +6 the item keeps its level. A failed try at +6–+8 can drop it 1 level, and from +9 it can drop 2. A failed try spends the shard. Your Smithing level gives a chance to get it back (up to 50% at level 100).\\n\\n<b>Where they come from:</b>\\n• Old jewels turn into shards, one for one\\n• Bound or tradeable shards both work\\n• Bars come from smelting ore\\n\\nA <color=red>corrupted</color> item cannot be upgraded.",
                    "<b>Melhore</b> seu equipamento com fragmentos!\\n\\n<b>Uma tentativa gasta:</b>\\n• <b>1 fragmento</b> pelo nível: Fragmento Prime +0–+5 · Fragmento Spirit +6–+8 · Fragmento Void +9–+14\\n• A partir de +6 a tentativa também custa <b>2 barras de um só grau</b> (4 a partir de +9)\\n\\n<b><color=red>Falha:</color></b>\\nAbaixo de +6 o item mantém o nível. Uma falha em +6–+8 pode baixar 1 nível, e a partir de +9 pode baixar 2. Uma falha gasta o fragmento. Seu nível de Forja dá uma chance de recebê-lo de volta (até 50% no nível 100).\\n\\n<b>De onde vêm:</b>\\n• Joias antigas viram fragmentos, uma por uma\\n• Fragmentos vinculados ou negociáveis, ambos servem\\n• As barras vêm da fundição de minérios\\n\\nUm item <color=red>corrompido</color> não pode ser melhorado.",
                    "<b>Mejora</b> tu equipo con fragmentos!\\n\\n<b>Un intento gasta:</b>\\n• <b>1 fragmento</b> según el nivel: Fragmento Prime +0–+5 · Fragmento Spirit +6–+8 · Fragmento Void +9–+14\\n• Desde +6 el intento también cuesta <b>2 lingotes de un solo grado</b> (4 desde +9)\\n\\n<b><color=red>Fallo:</color></b>\\nPor debajo de +6 el objeto mantiene su nivel. Un fallo en +6–+8 puede bajarlo 1 nivel, y desde +9 puede bajarlo 2. Un fallo gasta el fragmento. Tu nivel de Herrería da una posibilidad de recuperarlo (hasta 50% en el nivel 100).\\n\\n<b>De dónde salen:</b>\\n• Las joyas viejas se convierten en fragmentos, una por una\\n• Sirven fragmentos vinculados y transferibles\\n• Los lingotes salen de fundir mineral\\n\\nUn objeto <color=red>corrupto</color> no se puede mejorar."
                ),
                ["ui.minions.service.text.2"] =
                (
                    "Travel to town from permitted areas after the cooldown ends.",
                    "Viaje para uma cidade de uma área permitida quando a recarga terminar.",
                    "Viaja a una ciudad desde una zona permitida cuando termine la recarga."
                ),
                ["ui.hud.party.payout"] =
                (
                    "You: {0:P0} of tier {1}",
                    "Você: {0:P0} do tier {1}",
                    "Tú: {0:P0} del tier {1}"
                ),
                ["ui.fishing.no.fish.bite.in.this.area"] =
                (
                    "No fish bite in this area.",
                    "Nenhum peixe morde nesta área.",
                    "Ningún pez pica en esta zona."
                ),
                ["ui.returninghero.title.cyrolin3"] =
                (
                    null,
                    "Boas-vindas de volta ao Cyrolin 3.0",
                    "Te damos la bienvenida a Cyrolin 3.0"
                ),
                ["ui.minions.carry.unlock.title"] =
                (
                    "Team place {0}",
                    "Espaço na equipe {0}",
                    "Espacio en el equipo {0}"
                ),
                ["ui.minions.team.buy"] =
                (
                    "Buy place {0}",
                    "Comprar espaço {0}",
                    "Comprar espacio {0}"
                ),
                ["ui.minions.team.buy.first"] =
                (
                    "Buy place {0} first",
                    "Compre o espaço {0} primeiro",
                    "Compra primero el espacio {0}"
                ),
                ["ui.minions.carry.unlock.description"] =
                (
                    "Carry one more Minion with you.",
                    "Leve mais um Lacaio com você.",
                    "Lleva un Esbirro más contigo."
                ),
                ["ui.minions.team.rule.on"] =
                (
                    "You carry {0} Minion for free. Places {1} to {2} cost {3} gems each. Only a carried Minion can go out. Change who you carry at the Soul Warden or a bank.",
                    "Você carrega {0} Lacaio de graça. Os espaços {1} a {2} custam {3} gemas cada. Só um Lacaio carregado pode sair. Troque quem você carrega no Guardião das Almas ou em um banco.",
                    "Llevas {0} Esbirro gratis. Los espacios {1} a {2} cuestan {3} gemas cada uno. Solo un Esbirro llevado puede salir. Cambia a quién llevas en el Guardián de Almas o en un banco."
                ),
                ["ui.minions.team.rule.on.short"] =
                (
                    "Only carried Minions go out. Change them at the Soul Warden or a bank.",
                    "Só saem Lacaios carregados. Troque no Guardião das Almas ou no banco.",
                    "Solo salen Esbirros llevados. Cámbialos en el Guardián de Almas o un banco."
                )
            };

        /// <summary>
        /// A key can appear only once per dictionary, so a key whose text changed more than once
        /// keeps its older earlier version here; "ui.stats.balance.refunded" is in both tables, so
        /// stored text matching either version is replaced.
        /// </summary>
        static readonly Dictionary<string, (string English, string Portuguese, string Spanish)> OlderStaleTranslations =
            new Dictionary<string, (string, string, string)>(StringComparer.Ordinal)
            {
                ["ui.stats.balance.refunded"] =
                (
                    "Your LP and RP were returned for the stat update. Assign them in the stats panel.",
                    "Seus LP e RP foram devolvidos para a atualização dos atributos. Distribua-os no painel de atributos.",
                    "Tus LP y RP se devolvieron por la actualización de atributos. Asígnalos en el panel de atributos."
                )
            };

        /// <summary>
        /// True when the text matches either table for this key and language.
        /// </summary>
        static bool IsStaleTranslation(string key, string language, string text)
        {
            return MatchesStale(StaleTranslations, key, language, text)
                || MatchesStale(OlderStaleTranslations, key, language, text);
        }

        static bool MatchesStale(Dictionary<string, (string, string, string)> table, string key, string language, string text)
        {
            // A key absent from the table never counts as stale, which keeps replacement limited
            // to the listed keys.
            if (!table.TryGetValue(key, out (string English, string Portuguese, string Spanish) old))
            {
                return false;
            }

            // The cases match the header column names; any other language never counts as stale,
            // so in extra language columns a repeated key keeps its first text.
            switch (language)
            {
                case "English":
                    return text == old.English;
                case "PortugueseBR":
                    return text == old.Portuguese;
                case "Spanish":
                    return text == old.Spanish;
                default:
                    return false;
            }
        }
    }
}
