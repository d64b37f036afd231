// Stand-in for the Simple Sign-In asset's Assets.SimpleSignIn.Google.Scripts.TokenResponse: the tokens of a Google grant.
using System;

namespace Assets.SimpleSignIn.Google.Scripts
{
    public class TokenResponse
    {
        public string IdToken { get; internal set; }
        public string RefreshToken { get; internal set; }
        internal DateTimeOffset ExpirationTime { get; set; }

        public bool Expired => DateTimeOffset.UtcNow >= ExpirationTime;
    }
}
