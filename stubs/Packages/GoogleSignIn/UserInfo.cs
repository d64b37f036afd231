// Stand-in for the Simple Sign-In asset's Assets.SimpleSignIn.Google.Scripts.UserInfo: the signed-in Google account.
namespace Assets.SimpleSignIn.Google.Scripts
{
    public class UserInfo
    {
        public string email;
    }
}
