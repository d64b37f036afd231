// Stand-in for Firebase Auth's Firebase.Auth.GoogleAuthProvider: makes a credential of a Google sign-in.
namespace Firebase.Auth
{
    public static class GoogleAuthProvider
    {
        public static Credential GetCredential(string idToken, string accessToken) => new Credential(idToken);
    }
}
