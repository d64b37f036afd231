// Stand-in for Firebase Auth's Firebase.Auth.IUserInfo: an account's identity at one provider.
namespace Firebase.Auth
{
    public interface IUserInfo
    {
        string ProviderId { get; }
        string UserId { get; }
        string Email { get; }
    }
}
