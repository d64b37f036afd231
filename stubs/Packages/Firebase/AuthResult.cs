// Stand-in for Firebase Auth's Firebase.Auth.AuthResult: the outcome of a sign-in, the signed-in user.
namespace Firebase.Auth
{
    public class AuthResult
    {
        internal AuthResult(FirebaseUser user) => User = user;

        public FirebaseUser User { get; }
    }
}
