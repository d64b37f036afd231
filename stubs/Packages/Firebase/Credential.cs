// Stand-in for Firebase Auth's Firebase.Auth.Credential: a provider's proof of an account, here a Google id token.
namespace Firebase.Auth
{
    public class Credential
    {
        internal Credential(string idToken) => IdToken = idToken;

        internal string IdToken { get; }
    }
}
