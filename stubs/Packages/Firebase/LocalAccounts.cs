// Part of the Firebase stand-in (not an outside API): the accounts file (accounts.json in LocalSignIn.Folder), which
// holds the accounts and the signed-in uid, so a sign-in lasts from one run to the next.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using StandIn;

namespace Firebase.Auth
{
    internal static class LocalAccounts
    {
        static string FilePath => Path.Combine(LocalSignIn.Folder, "accounts.json");

        internal static List<LocalAccount> Load(out string current)
        {
            current = null;
            if (!File.Exists(FilePath)) return new List<LocalAccount>();
            JsonNode root = JsonNode.Parse(File.ReadAllText(FilePath));
            current = (string)root?["current"];
            return root?["users"]?.Deserialize<List<LocalAccount>>() ?? new List<LocalAccount>();
        }

        internal static void Save(List<LocalAccount> accounts, string current)
        {
            Directory.CreateDirectory(LocalSignIn.Folder);
            var root = new JsonObject { ["current"] = current, ["users"] = JsonSerializer.SerializeToNode(accounts) };
            File.WriteAllText(FilePath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        internal static LocalAccount Find(string uid) => Load(out _).Find(a => a.Uid == uid);

        internal static string NewUid() => Guid.NewGuid().ToString("N").Substring(0, 28);

        internal static string Hash(string uid, string password) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uid + ":" + password)));

        // A fresh id token of the account signed in with the provider, valid for an hour.
        internal static string IdToken(LocalAccount account, string provider)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var payload = new JsonObject
            {
                ["iss"] = "local-firebase",
                ["sub"] = account.Uid,
                ["user_id"] = account.Uid,
                ["iat"] = now,
                ["exp"] = now + 3600,
                ["firebase"] = new JsonObject { ["sign_in_provider"] = provider },
            };
            if (account.Email != null) payload["email"] = account.Email;
            return LocalSignIn.Encode(payload);
        }

        // The provider a restored sign-in is taken to have used.
        internal static string Provider(LocalAccount account) =>
            account.Anonymous ? "anonymous" : account.PasswordHash != null ? "password" : "google.com";
    }
}
