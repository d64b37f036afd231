/*
 * Plain structs passed between front door steps: backend results, the chosen world and server, and
 * the handover data used when connecting. Because these are structs, copying one copies its
 * fields, but a List field still refers to the same list, so changes made through either copy are
 * visible in both. A List left unset is null.
 */
using System.Collections.Generic;

namespace FrontDoor
{
    /// <summary>
    /// Holds Port as an int next to the chosen Server, whose own Port is a string, so the two can
    /// differ if the number is not parsed from the same value.
    /// </summary>
    public struct ConnectHandover
    {
        public WorldInfo World;
        public ServerInfo Server;
        public string ServerIP;
        public int Port;
        public string LoginToken;
        public LoginCredentials Credentials;
    }

    public struct ForgotPasswordResult
    {
        public bool Success;
        public string ErrorText;
    }

    /// <summary>
    /// Method says whether the username and password or the Google token applies; the unused fields
    /// can be left null.
    /// </summary>
    public struct LoginCredentials
    {
        public LoginMethod Method;
        public string Username;
        public string Password;
        public string GoogleToken;
    }

    public struct NewsEntry
    {
        public string Heading;
        public string Body;
    }

    /// <summary>
    /// Success false with ErrorText set is the failure shape shared by these result structs;
    /// Entries may be null when nothing loaded.
    /// </summary>
    public struct NewsResult
    {
        public bool Success;
        public string ErrorText;
        public List<NewsEntry> Entries;
    }

    public struct PickedServer
    {
        public WorldInfo World;
        public ServerInfo Server;
    }

    public struct PickedWorld
    {
        public WorldInfo World;
    }

    public struct RegisterResult
    {
        public bool Success;
        public string ErrorText;
    }

    /// <summary>
    /// On success, Worlds holds each world with its servers nested inside; LocalizationVersion is a
    /// plain string, so it is compared as text, not as a number.
    /// </summary>
    public struct RemoteDataResult
    {
        public bool Success;
        public string ErrorText;
        public bool GlobalLoginAllowed;
        public List<WorldInfo> Worlds;
        public string LocalizationVersion;
    }

    /// <summary>
    /// Every field is a string, Port and ReqRebirth included, so any numeric check must parse them
    /// first and deal with text that does not parse.
    /// </summary>
    public struct ServerInfo
    {
        public string Name;
        public string Population;
        public string IP;
        public string Port;
        public string ReqRebirth;
    }

    public struct WorldInfo
    {
        public string Title;
        public string Description;
        public string Rates;
        public string VersionNeeded;
        public string EndsOn;
        public List<ServerInfo> Servers;
    }
}
