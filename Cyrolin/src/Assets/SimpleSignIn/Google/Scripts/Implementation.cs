/*
 * Three Google sign-in implementation choices, with fixed values 0 to 2.
 */
namespace Assets.SimpleSignIn.Google.Scripts
{
    public enum Implementation
    {
        DeepLinking = 0,
        LoopbackFlow = 1,
        AuthorizationMiddleware = 2,
    }
}
