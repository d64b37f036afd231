/// <summary>
/// Chat lines the client reports to the server for moderation (CmdReportChatLine).
/// </summary>
public static class ChatAudit
{
    /// <summary>Where the line went. Travels as a byte.</summary>
    public enum Kind : byte
    {
        Private,
        Trade,
        Public,
        Party,
        Guild,
        Room,
    }
}
