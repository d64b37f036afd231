// Stand-in for Firebase Auth's Firebase.Auth.Credential: a provider's proof of an account, here a Google id token.
namespace Firebase.Auth
{
    public class Credential
    {
        internal Credential(string provider, string idToken)
        {
            Provider = provider;
            IdToken = idToken;
        }

        public string Provider { get; }
        internal string IdToken { get; }
    }
}
