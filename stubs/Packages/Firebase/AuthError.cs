// Stand-in for Firebase Auth's Firebase.Auth.AuthError: the sign-in error codes.
namespace Firebase.Auth
{
    public enum AuthError
    {
        None,
        InvalidCredential,
        InvalidEmail,
        MissingEmail,
        MissingPassword,
        WeakPassword,
        WrongPassword,
        UserNotFound,
        UserDisabled,
        EmailAlreadyInUse,
        CredentialAlreadyInUse,
        AccountExistsWithDifferentCredentials,
        NetworkRequestFailed,
        TooManyRequests,
    }
}
