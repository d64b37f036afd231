// Part of the Firebase stand-in (not an outside API): one account of the local accounts file.
namespace Firebase.Auth
{
    internal sealed class LocalAccount
    {
        public string Uid { get; set; }
        public string Email { get; set; }
        // SHA-256 of the uid, a colon and the password; null when the account has no password.
        public string PasswordHash { get; set; }
        public bool Anonymous { get; set; }
        // The Google account's id (its token's sub) once Google is linked.
        public string GoogleId { get; set; }
    }
}
