// Stand-in for the Simple Sign-In asset's Assets.SimpleSignIn.Google.Scripts.JWT: reads an id token made by the local
// sign-in stand-ins (see LocalSignIn) and checks it.
using System;
using System.Text.Json.Nodes;
using StandIn;

namespace Assets.SimpleSignIn.Google.Scripts
{
    public class JWT
    {
        readonly JsonObject m_Payload;

        public JWT(string encoded)
        {
            m_Payload = LocalSignIn.Decode(encoded) ?? throw new ArgumentException("The token is not an id token of this machine.");
            Payload = m_Payload.ToJsonString();
        }

        // The payload's JSON text.
        public string Payload { get; }

        // True when the token is the Google sign-in's, for this client and unexpired.
        public void ValidateSignature(string clientId, Action<bool, string> callback)
        {
            if ((string)m_Payload["iss"] != "local-google") callback(false, "The token is not from Google sign-in.");
            else if ((string)m_Payload["aud"] != clientId) callback(false, "The token is for another client.");
            else if (LocalSignIn.Expired(m_Payload)) callback(false, "The token has expired.");
            else callback(true, null);
        }
    }
}
