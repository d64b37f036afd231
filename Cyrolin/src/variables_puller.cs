/*
 * Keeps a settings document with three teams, each with a chat style and members, plus a pvp gold
 * amount. Start installs built-in defaults first, choosing the live or dev YAML from
 * ObjectHelper.ConnectTo, then starts KeepDownloading. KeepDownloading retries the fetch a bounded
 * number of times. Each fetch goes through download_client_remote_vars, which lets only one
 * Download run at a time. Download hands the fetched text and the PlayerPrefs copy to Resolve,
 * which returns the download, the cache or the defaults. An accepted download is written back to
 * PlayerPrefs, and member names are lowercased after every attempt.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Text;
using YamlDotNet.Serialization;

public class variables_puller : MonoBehaviour
{
    /// <summary>
    /// PlayerPrefs key under which the last accepted downloaded YAML text is stored; Download reads
    /// it back as the fallback.
    /// </summary>
    public const string RemoteVarsCacheKey = "remote_vars_yaml";
    public const int TimeoutSeconds = 15;
    /// <summary>
    /// With 3, KeepDownloading makes at most three attempts and waits only between them, after the
    /// first and second failures.
    /// </summary>
    public const int MaxBackgroundAttempts = 3;
    public ObjectHelper ObjectHelper;//global_tools

    public remoteVars RemoteVars;
    /// <summary>
    /// True only when the latest Download accepted the downloaded text; a cache or defaults result
    /// leaves it false, so KeepDownloading tries again.
    /// </summary>
    public bool remoteVars_loaded = false;
    /// <summary>
    /// Set by Resolve, for example "loaded" or "download failed; cached copy used".
    /// </summary>
    public string remoteVars_status = "init";
    /// <summary>
    /// One of "defaults", "cache" or "download", and always changed together with RemoteVars.
    /// </summary>
    public string remoteVars_source = "defaults";
    public bool Downloading { get; private set; } = false;

    // Whether the current document came from the download or the local cache
    // rather than the built-in defaults.
    public bool FromFile => remoteVars_source == "download" || remoteVars_source == "cache";
    /// <summary>
    /// A missing ObjectHelper counts as not live, so the dev defaults are used.
    /// </summary>
    bool IsLive => ObjectHelper != null && ObjectHelper.ConnectTo == ObjectHelper.connection_type.Live;

    // The schema: a version, three teams with a chat style and a member list
    // each, and the gold needed for pvp.
    [Serializable]
    public class remoteVars
    {
        public int version;
        public Team admin_team;
        public Team mod_team;
        public Team tutor_team;
        public int pvp_gold_required;
    }
    [Serializable]
    public class Team
    {
        public Chat chat;
        public List<string> members;
    }
    [Serializable]
    public class Chat
    {
        public string text_color;
        public string icon_set;
        public int index;
    }

    void Start()
    {
        // Defaults up front so a member check in the first frame is not reading null.
        RemoteVars = Defaults(IsLive);
        StartCoroutine(KeepDownloading());
    }

    // Whether another background download may be tried after the given
    // number of failures.
    public static bool KeepTryingInBackground(int attempt)
    {
        // Attempt counts 0, 1 and 2 return true; 3 returns false.
        return attempt < MaxBackgroundAttempts;
    }

    IEnumerator KeepDownloading()
    {
        int failures = 0;

        while (KeepTryingInBackground(failures))
        {
            // Yielding the nested coroutine makes the loop wait until that attempt has fully
            // finished.
            yield return download_client_remote_vars();
            if (remoteVars_loaded)
            {
                yield break;
            }

            // With failures at 2, failures + 1 is 3 and fails this check, so the last failure ends
            // the loop without a pointless wait.
            if (KeepTryingInBackground(failures + 1))
            {
                // Realtime waiting ignores Time.timeScale, so pausing the game does not stall the
                // retries.
                yield return new WaitForSecondsRealtime(FrontDoorRetry.Delay(failures));
            }
            failures++;
        }
    }

    //settings
    public IEnumerator download_client_remote_vars(bool irc_reply_request = false)
    {
        //if another download is in progress
        if (Downloading)
        {
            // A second caller waits for the running download and reuses its result instead of
            // sending another request. Its own irc reply is not sent.
            while (Downloading)
                yield return null;
        }
        else
        {
            Downloading = true;
            try
            {
                yield return Download(irc_reply_request);
            }
            finally
            {
                // Clearing the flag in finally keeps it from staying set when the try block is
                // left by an exception. A stuck flag would make every later call spin in the wait
                // loop.
                Downloading = false;
            }
        }
    }

    private IEnumerator Download(bool irc_reply_request)
    {
        // The ?t= unix-seconds value changes the URL every second, so a response cached by URL is
        // not reused.
        string url = ObjectHelper._endpoint_ClientSettings + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        string downloaded = null;
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            request.timeout = TimeoutSeconds;
            yield return request.SendCapturedWebRequest("no");
            if (request.result == UnityWebRequest.Result.Success)
            {
                // On any failure downloaded stays null, which Resolve reports as "download
                // failed".
                downloaded = request.downloadHandler.text;
            }
        }

        // Null means nothing has been cached yet.
        string cached = PlayerPrefs.GetString(RemoteVarsCacheKey, null);

        bool loaded;
        remoteVars resolved = Resolve(downloaded, cached, IsLive, out loaded, out remoteVars_status, out var resolvedSource);
        // A defaults-only result does not replace a document that already came from a download or
        // the cache. The status and loaded flag still describe this attempt.
        if (resolvedSource != "defaults" || !FromFile)
        {
            RemoteVars = resolved;
            remoteVars_source = resolvedSource;
        }

        // This runs even when RemoteVars was kept; lowercasing twice changes nothing.
        NormalizeTeamMembers();
        remoteVars_loaded = loaded;

        // Only accepted downloads are cached, and only when the text differs from the stored copy,
        // which avoids a needless save.
        if (loaded && downloaded != cached)
        {
            PlayerPrefs.SetString(RemoteVarsCacheKey, downloaded);
            PlayerPrefs.Save();
        }

        if (irc_reply_request)
        {
            ObjectHelper.IRC_engine.sendDataChannel(string.Format("loaded:{0} status:{1}", remoteVars_loaded, remoteVars_status));
        }
    }

    // A download is either taken or rejected whole, never patched. On
    // rejection the last good cached copy wins, then the built-in defaults.
    public static remoteVars Resolve(string yamlText, string cachedYamlText, bool live, out bool usedDownloaded, out string status)
    {
        // Same resolution as below, with the source discarded.
        return Resolve(yamlText, cachedYamlText, live, out usedDownloaded, out status, out _);
    }

    public static remoteVars Resolve(string yamlText, string cachedYamlText, bool live, out bool usedDownloaded, out string status, out string source)
    {
        usedDownloaded = false;
        source = "defaults";
        // This stays the status when the text is null or empty.
        string err = "download failed";

        if (!string.IsNullOrEmpty(yamlText))
        {
            try
            {
                // Each call builds its own defaults, and Parse copies team objects from them into
                // the result.
                remoteVars vars = Parse(yamlText, Defaults(live));
                usedDownloaded = true;
                status = "loaded";
                source = "download";
                return vars;
            }
            catch (Exception e)
            {
                // A parse or validation message is kept, for example "yaml rejected: version below
                // 1".
                err = "yaml rejected: " + e.Message;
            }
        }

        status = err;

        if (!string.IsNullOrEmpty(cachedYamlText))
        {
            try
            {
                remoteVars vars = Parse(cachedYamlText, Defaults(live));
                status += "; cached copy used";
                source = "cache";
                Report(status);
                return vars;
            }
            catch (Exception) {}
        }

        status += "; built-in defaults used";
        Report(status);
        // Only the fallback paths log; a successful download returns before any Report.
        return Defaults(live);
    }

    static IDeserializer Deserializer()
    {
        // Unknown keys are skipped instead of failing the parse.
        return new DeserializerBuilder()
            .IgnoreUnmatchedProperties()
            .Build();
    }

    static remoteVars Parse(string yamlText, remoteVars defaults)
    {
        var deserializer = Deserializer();
        remoteVars parsed = deserializer.Deserialize<remoteVars>(new StringReader(yamlText));
        // An empty document can come back as null and is rejected here.
        if (parsed == null)
            throw new InvalidDataException("empty document");

        // Which keys the payload actually carried - a missing version or gold
        // amount takes the default one.
        var raw = deserializer.Deserialize<Dictionary<string, object>>(new StringReader(yamlText));

        // The typed pass leaves a missing int at 0. Here a missing key takes the default, while an
        // explicit 0 still fails the check below.
        if (!raw.ContainsKey("version"))
            parsed.version = defaults.version;
        if (!raw.ContainsKey("pvp_gold_required"))
            parsed.pvp_gold_required = defaults.pvp_gold_required;

        foreach (var team in new[] { "admin_team", "mod_team", "tutor_team" })
        {
            // A missing key, or a key with no value, leaves block null, and CheckTeam accepts
            // that.
            raw.TryGetValue(team, out var block);
            CheckTeam(team, block);
        }

        parsed.admin_team = WithTeamDefaults(parsed.admin_team, defaults.admin_team);
        parsed.mod_team = WithTeamDefaults(parsed.mod_team, defaults.mod_team);
        parsed.tutor_team = WithTeamDefaults(parsed.tutor_team, defaults.tutor_team);

        // These checks run after the defaults are filled in, so only explicit values fail;
        // "version: 0" throws.
        if (parsed.version < 1)
            throw new InvalidDataException("version below 1");
        if (parsed.pvp_gold_required < 1)
            throw new InvalidDataException("pvp_gold_required below 1");

        return parsed;
    }

    // A team block that is present must be a map; its chat block needs every
    // field set and a non-negative index, and its member list must hold
    // non-blank names. Anything else is rejected outright.
    static void CheckTeam(string team, object block)
    {
        if (block == null)
            return; // missing block - keep defaults

        // A scalar such as "admin_team: x" is rejected.
        if (!(block is Dictionary<object, object> fields))
            throw new InvalidDataException($"{team} is not a block");

        if (fields.TryGetValue("chat", out object chat))
        {
            if (!(chat is Dictionary<object, object> c))
                throw new InvalidDataException($"{team}.chat is not a block");
            foreach (var key in new[] { "text_color", "icon_set", "index" })
            {
                if (!c.TryGetValue(key, out object v) ||
                    string.IsNullOrWhiteSpace(v as string ?? v?.ToString()))
                    throw new InvalidDataException($"{team}.chat.{key} missing");
            }
            // The key is known to exist here. "-1" or "abc" is rejected.
            if (!int.TryParse(c["index"].ToString(), out int i) || i < 0)
                throw new InvalidDataException($"{team}.chat.index is not a number");
        }

        if (fields.TryGetValue("members", out object members))
        {
            // "members: []" or a scalar is rejected, while a missing members key falls back to the
            // default list in WithTeamDefaults.
            if (!(members is List<object> list) || list.Count == 0)
                throw new InvalidDataException($"{team}.members empty");
            foreach (var m in list)
                if (string.IsNullOrWhiteSpace(m as string))
                    throw new InvalidDataException($"{team}.members has a blank name");
        }
    }

    public static remoteVars Defaults(bool live)
    {
        // The constant YAML is parsed anew on each call, giving fresh objects that never pass
        // through CheckTeam.
        return Deserializer().Deserialize<remoteVars>(new StringReader(live ? LiveDefaultsYaml : DevDefaultsYaml));
    }

    static Team WithTeamDefaults(Team team, Team defaults)
    {
        // A missing team takes the whole default team; a present one takes only its missing chat
        // or members.
        if (team == null)
            return defaults;

        if (team.members == null)
            team.members = defaults.members;
        if (team.chat == null)
            team.chat = defaults.chat;
        return team;
    }

    static void Report(string status)
    {
        // Rejected YAML is logged as a warning; other fallbacks as info.
        if (status.StartsWith("yaml rejected", StringComparison.Ordinal))
            Debug.LogWarning("[WARNING] global_client_settings.yaml: " + status);
        else
            Debug.Log("[INFO] global_client_settings.yaml: " + status);
    }

    private void NormalizeTeamMembers()
    {
        // Mixed-case names are stored lowercased, so "AbC" becomes "abc"; null entries stay null.
        if (RemoteVars?.admin_team?.members != null)
        {
            for (int i = 0; i < RemoteVars.admin_team.members.Count; i++)
                RemoteVars.admin_team.members[i] = RemoteVars.admin_team.members[i]?.ToLowerInvariant();
        }

        if (RemoteVars?.mod_team?.members != null)
        {
            for (int i = 0; i < RemoteVars.mod_team.members.Count; i++)
                RemoteVars.mod_team.members[i] = RemoteVars.mod_team.members[i]?.ToLowerInvariant();
        }

        if (RemoteVars?.tutor_team?.members != null)
        {
            for (int i = 0; i < RemoteVars.tutor_team.members.Count; i++)
                RemoteVars.tutor_team.members[i] = RemoteVars.tutor_team.members[i]?.ToLowerInvariant();
        }
    }

    #region Files

    /// <summary>
    /// Used when connected to Live; its mixed-case names are lowercased after loading.
    /// </summary>
    public const string LiveDefaultsYaml =
        "version: 1\n" +
        "admin_team:\n" +
        "  chat: {text_color: red, icon_set: skill_iconset, index: 331}\n" +
        "  members: [admin, staffer_one, mod1, staffer_two]\n" +
        "mod_team:\n" +
        "  chat: {text_color: '#ff8000', icon_set: skill_iconset, index: 101}\n" +
        "  members: [InGameMod01, InGameMod02, staffer_one, relaychatbot]\n" +
        "tutor_team:\n" +
        "  chat: {text_color: '#e6cc80', icon_set: skill_iconset, index: 109}\n" +
        "  members: [staffer_one]\n" +
        "pvp_gold_required: 100000\n";

    /// <summary>
    /// Used otherwise; its admin list is longer and its mod list shorter than the live one.
    /// </summary>
    public const string DevDefaultsYaml =
        "version: 1\n" +
        "admin_team:\n" +
        "  chat: {text_color: red, icon_set: skill_iconset, index: 331}\n" +
        "  members: [admin, staffer_one, mod1, staffer_two, tester_one, tester_two, tester_three]\n" +
        "mod_team:\n" +
        "  chat: {text_color: '#ff8000', icon_set: skill_iconset, index: 101}\n" +
        "  members: [InGameMod01, InGameMod02, staffer_one]\n" +
        "tutor_team:\n" +
        "  chat: {text_color: '#e6cc80', icon_set: skill_iconset, index: 109}\n" +
        "  members: [staffer_one]\n" +
        "pvp_gold_required: 100000\n";

    #endregion
}
