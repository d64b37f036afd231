/*
 * Holds the remote configuration feed that JsonUtility fills from server JSON: login and guest
 * switches, client version limits, support settings and a nested list of worlds, each with its
 * servers. Lowercase public fields match the JSON keys. Helpers read the recommended client build
 * and turn a server id into a display name.
 */
using System;
using System.Collections.Generic;
[Serializable]
public class RemoteData
{
    public bool global_login_allowed;
    public string global_login_message;
    public string quest_data;
    public string titles_data;
    public List<Worlds> all_worlds;
    public string localization;
    public string client_min;
    public string client_recommended;
    public string client_recommended_windows;
    public string client_update_url;
    public bool guest_play_allowed;
    public bool connection_choice_allowed;
    public string support_email;
    public bool support_page_on;
    
    public RemoteData(bool global_login_allowed, string quest_data, string titles_data, List<Worlds> all_worlds, string localization)
    {
        this.global_login_allowed = global_login_allowed;
        this.quest_data = quest_data;
        this.titles_data = titles_data;
        this.all_worlds = all_worlds;
        this.localization = localization;
    }

    public RemoteData() { }

    /// <summary>
    /// On Windows a Windows-specific value wins if it parses and is not negative; otherwise the
    /// general value is used, and null comes back if it does not parse. Example: windows "-1" and
    /// general "120" gives 120.
    /// </summary>
    public int? RecommendedClientBuild(bool windows)
    {
        if (windows && int.TryParse(client_recommended_windows, out var wv) && wv >= 0) return wv;
        if (!int.TryParse(client_recommended, out var value)) return null;
        return value;
    }

    public static string WorldName(string serverID)
    {
        // Uses the feed list on ObjectHelper.Current and returns the id unchanged when there is no
        // current instance.
        return WorldName(ObjectHelper.Current?.RemoteData_list, serverID);
    }

    /// <summary>
    /// Only the first feed entry is searched. Null worlds, server lists and servers are skipped,
    /// and the id itself is returned when nothing matches or the match has an empty name. Example:
    /// "eu1" matching a server named "Europe" gives "Europe"; an unknown "xx" gives "xx".
    /// </summary>
    public static string WorldName(List<RemoteData> feed, string serverID)
    {
        if (string.IsNullOrEmpty(serverID) || feed == null || feed.Count == 0 || feed[0]?.all_worlds == null) return serverID;
        foreach (var world in feed[0].all_worlds)
        {
            if (world?.servers == null) continue;
            foreach (var server in world.servers)
            {
                if (server != null && server.serverID == serverID && !string.IsNullOrEmpty(server.name)) return server.name;
            }
        }
        return serverID;
    }

    [Serializable]
    public class Worlds
    {
        public string title;
        public string description;
        public string rates;
        public string version_needed;
        public string ends_on;
        public string text_key;
        public List<Servers> servers;

        public Worlds(string title, string description, string rates, string version_needed, string ends_on, List<Servers> servers)
        {
            this.title = title;
            this.description = description;
            this.rates = rates;
            this.version_needed = version_needed;
            this.ends_on = ends_on;
            this.servers = servers;
        }

        public Worlds() { }
    }

    [Serializable]
    public class Servers
    {
        public string serverID;
        public string name;
        public string population;
        public string IP;
        public string port;
        public string udp_port;
        public string req_rebirth;

        public Servers() { }

        /// <summary>
        /// Leaves serverID and udp_port unset, so WorldName cannot match servers built this way.
        /// </summary>
        public Servers(string name, string population, string iP, string port, string req_rebirth)
        {
            this.name = name;
            this.population = population;
            IP = iP;
            this.port = port;
            this.req_rebirth = req_rebirth;
        }
    }
}
