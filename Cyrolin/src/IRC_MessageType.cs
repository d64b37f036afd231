/// <summary>
/// What IRC_engine.parseIRCdata found in one line from the chat server.
/// </summary>
public enum IRC_MessageType
{
    /// <summary>
    /// As the first member this is 0, so it is also the default value of any unset field of this
    /// type.
    /// </summary>
    IRC_unhandled,
    IRC_reaction,
    IRC_echoMessage,
    IRC_dataChannelMessage,
    IRC_localChatMessage,
    IRC_action,
    IRC_chatMessage,
    IRC_privmsg_action,
    IRC_privmsg,
    IRC_notice,
    IRC_joined,
    IRC_left,
    RplNamReply,
    /// <summary>
    /// This and the other ERR_ and RPL_ names follow the standard IRC numeric reply names.
    /// </summary>
    ERR_NICKNAMEINUSE,
    ERR_NICKNAMEINVALID,
    RPL_UMODEIS,
    RPL_MOTDSTART,
    RPL_MOTD,
    RPL_ENDOFMOTD,
    ERR_NOMOTD,
    RPL_YOURHOST,
    RPL_TOPIC,
    IRC_ping,
    ERR_BADCHANNELKEY,
    RPL_LIST,
    ERR_NOSUCHNICK,
    ERR_NOTREGISTERED,
    ERR_UNKNOWNCOMMAND,
}
