// Stand-in for the Simple Sign-In asset's Assets.SimpleSignIn.Google.Scripts.SavedAuth: the saved Google grant of a
// client id, kept in a file (google_<client id>.json in LocalSignIn.Folder) from one run to the next.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using StandIn;

namespace Assets.SimpleSignIn.Google.Scripts
{
    public class SavedAuth
    {
        string m_ClientId;

        public TokenResponse TokenResponse { get; private set; }
        public UserInfo UserInfo { get; private set; }

        static string FilePath(string clientId) => Path.Combine(LocalSignIn.Folder, "google_" + clientId + ".json");

        // The saved grant, or null when there is none.
        public static SavedAuth GetInstance(string clientId)
        {
            if (!File.Exists(FilePath(clientId))) return null;
            JsonNode saved = JsonNode.Parse(File.ReadAllText(FilePath(clientId)));
            return Of(clientId, (string)saved["idToken"], (string)saved["refreshToken"], (long)saved["expires"], (string)saved["email"]);
        }

        static SavedAuth Of(string clientId, string idToken, string refreshToken, long expires, string email) => new SavedAuth
        {
            m_ClientId = clientId,
            TokenResponse = new TokenResponse
            {
                IdToken = idToken,
                RefreshToken = refreshToken,
                ExpirationTime = DateTimeOffset.FromUnixTimeSeconds(expires),
            },
            UserInfo = new UserInfo { email = email },
        };

        public void Delete() => File.Delete(FilePath(m_ClientId));

        // A new grant of the Google account for the client, valid for an hour, saved.
        internal static SavedAuth Grant(string clientId, string email)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The account's id follows from its email, so the same account keeps its id.
            string sub = "g" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email.ToLowerInvariant()))).Substring(0, 20);
            var payload = new JsonObject
            {
                ["iss"] = "local-google", ["aud"] = clientId, ["sub"] = sub, ["email"] = email, ["iat"] = now, ["exp"] = now + 3600,
            };
            string idToken = LocalSignIn.Encode(payload), refreshToken = Guid.NewGuid().ToString("N");
            var saved = new JsonObject
            {
                ["idToken"] = idToken,
                ["refreshToken"] = refreshToken,
                ["expires"] = now + 3600,
                ["email"] = email,
            };
            Directory.CreateDirectory(LocalSignIn.Folder);
            File.WriteAllText(FilePath(clientId), saved.ToJsonString());
            return Of(clientId, idToken, refreshToken, now + 3600, email);
        }
    }
}
