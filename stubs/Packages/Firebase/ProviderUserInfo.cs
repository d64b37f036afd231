// Part of the Firebase stand-in (not an outside API): an account's identity at one provider.
namespace Firebase.Auth
{
    internal sealed class ProviderUserInfo : IUserInfo
    {
        internal ProviderUserInfo(string providerId, string userId, string email)
        {
            ProviderId = providerId;
            UserId = userId;
            Email = email;
        }

        public string ProviderId { get; }
        public string UserId { get; }
        public string Email { get; }
    }
}
