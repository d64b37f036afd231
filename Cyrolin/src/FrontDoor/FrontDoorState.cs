/*
 * Enumerations for the front door flow before play begins: screen states, login methods, login
 * outcomes and reasons a server pick is refused. All values are explicit, so numbers that are
 * stored or compared stay fixed.
 */
namespace FrontDoor
{
    public enum FrontDoorState
    {
        Loading = 0,
        Login = 1,
        Register = 2,
        ForgotPassword = 3,
        WorldSelect = 4,
        ServerSelect = 5,
        Connecting = 6,
        Error = 7,
        LoginServerDown = 8,
        VersionTooOld = 9,
        Banned = 10,
        LocalizationDownload = 11,
        Terms = 12,
        CharacterCreate = 13,
    }

    public enum LoginMethod
    {
        Password = 0,
        Google = 1,
    }

    public enum LoginOutcome
    {
        Failed = 0,
        Granted = 1,
        Banned = 2,
        AccountError706 = 3,
    }

    /// <summary>
    /// None, value 0, is the default and names no rejection; each other value gives one reason a
    /// server choice is refused.
    /// </summary>
    public enum ServerPickRejection
    {
        None = 0,
        WrongState = 1,
        CurrentServer = 2,
        RebirthTooLow = 3,
        VersionMismatch = 4,
        BadPort = 5,
    }
}
