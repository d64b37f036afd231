// Stand-in for the game's account web server (the client's _endpoint_LoginServer), on 127.0.0.1 over http and https.
// It takes the id tokens of the sign-in stand-in (LocalSignIn), keeps accounts and heroes in memory and in
// account-server.json in its folder, grants one login token an account, bound to the device it was granted to, and
// answers as the client reads: a CSV line, a refusal starting with #Error#, JSON for the settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Firebase.Auth;

namespace StandIn.Servers
{
    public sealed class AccountServer
    {
        // The server's class table, by wire name.
        static readonly string[] Classes = { "Warrior", "Mage", "Archer", "Support" };
        static readonly Regex HeroName = new Regex("^[A-Za-z][A-Za-z0-9]{2,11}$");
        const int MaxSlots = 4;
        // Gems a hero pays to unlock one more hero slot.
        const int SlotPrice = 456;
        // One comma-free field: the feature states envelope, turning on the feature flags the login reply sends.
        static readonly string FeatureMessage = "@states:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(new JsonObject
        {
            ["features"] = new JsonArray(new[] { "hero_slots_v1", "leagues_v1" }
                .Select(key => (JsonNode)new JsonObject { ["key"] = key, ["state"] = "on" }).ToArray()),
        }.ToJsonString()));

        readonly object m_Lock = new object();
        readonly string m_File;
        readonly List<Account> m_Accounts;
        // Login token -> the account's uid and the device it was granted to.
        readonly Dictionary<string, (string uid, string device)> m_Sessions = new Dictionary<string, (string, string)>();
        HttpHost m_Host;

        AccountServer(string folder)
        {
            m_File = Path.Combine(folder, "account-server.json");
            m_Accounts = File.Exists(m_File)
                ? JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(m_File))
                : new List<Account>();
        }

        public int Port => m_Host.Port;
        // The address the client is given: the https one.
        public string Url => "https://127.0.0.1:" + m_Host.SecurePort;

        // Port 0 takes a free port.
        public static AccountServer Start(int port, string folder)
        {
            var server = new AccountServer(folder);
            server.m_Host = HttpHost.Start(port, "account server", server.Handle);
            return server;
        }

        public void Stop() => m_Host.Stop();

        // The chosen hero of the account that holds this login token, or null for a token not granted or replaced.
        public Hero ChosenHero(string loginToken)
        {
            lock (m_Lock)
            {
                Account account = loginToken != null && m_Sessions.TryGetValue(loginToken, out var session) ? Find(session.uid) : null;
                return account == null ? null : Chosen(account);
            }
        }

        // Every account's heroes, as they are now.
        public List<Hero> Heroes()
        {
            lock (m_Lock) return m_Accounts.SelectMany(a => a.Heroes).ToList();
        }

        // Writes the accounts file; the game server may call it after changing a hero.
        public void Save()
        {
            lock (m_Lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(m_File));
                File.WriteAllText(m_File, JsonSerializer.Serialize(m_Accounts, new JsonSerializerOptions { WriteIndented = true }));
            }
        }

        (int, string) Handle(HttpListenerRequest request, string body)
        {
            lock (m_Lock)
            {
                switch (request.Url.AbsolutePath)
                {
                    case "/auth/exchange":
                        return (200, Exchange(HttpHost.Json(body)));
                    case "/wp-content/AOO/auth_v2/login.php":
                        return (200, LegacyLogin(HttpHost.Form(body)));
                    case "/character/select.php":
                        return (200, Select(HttpHost.Form(body)));
                    case "/character/create.php":
                        return (200, Create(HttpHost.Form(body)));
                    case "/character/slot.php":
                        return (200, UnlockSlot(HttpHost.Form(body)));
                    case "/auth/registration_check.php":
                        // No account here predates the sign-in service, so every address may register.
                        return string.IsNullOrWhiteSpace(HttpHost.Text(HttpHost.Json(body), "email"))
                            ? (400, "#Error#email") : (200, "registration-allowed");
                    case "/auth/deletion.php":
                        return (200, Deletion(HttpHost.Json(body)));
                    case "/auth/settings.php":
                        return (200, Settings(HttpHost.Json(body)));
                    case "/auth/guest_link_check.php":
                        return GuestLinkCheck(HttpHost.Json(body));
                    case "/client/step.php":
                        return (200, Step(HttpHost.Form(body)));
                    default:
                        return (404, "Not found");
                }
            }
        }

        // {id_token, conn, version, platform}: the id token names the account.
        string Exchange(JsonObject body)
        {
            if (!LocalSignIn.TryReadIdToken(HttpHost.Text(body, "id_token"), out string uid, out string email, out _))
                return "#Error#706 Sign in again.";
            return SignIn(uid, email, HttpHost.Text(body, "conn"));
        }

        // The old login form: an email and password, or a Google token, checked against the sign-in service's accounts.
        string LegacyLogin(Dictionary<string, string> form)
        {
            string user = Field(form, "user"), password = Field(form, "pass"), googleToken = Field(form, "g_token");
            List<LocalAccount> users = LocalAccounts.Load(out _);
            LocalAccount found;
            if (googleToken != null)
            {
                found = LocalSignIn.TryReadGoogleToken(googleToken, out string googleId, out _) ? users.Find(a => a.GoogleId == googleId) : null;
            }
            else if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
                return "#Error#Please fill username and password";
            else
                found = users.Find(a => a.PasswordHash != null && string.Equals(a.Email, user.Trim(), StringComparison.OrdinalIgnoreCase)
                    && a.PasswordHash == LocalAccounts.Hash(a.Uid, password));
            return found == null ? "#Error#Incorrect username or password" : SignIn(found.Uid, found.Email, Field(form, "conn"));
        }

        // Grants a new login token (the account's older one stops working) and answers the login reply:
        // 0 welcome-access-granted, 1 token, 2 rebirths, 3-7 the single-hero form, 8 slots, 9 slot price,
        // 10 chosen hero id, 11 heroes, 12 features, 13 deletion date.
        string SignIn(string uid, string email, string device)
        {
            Account account = Find(uid);
            // An account whose deletion date has come is deleted now, and the sign-in starts a new one.
            if (account?.DeletionDate != null && string.CompareOrdinal(account.DeletionDate, DateTime.UtcNow.ToString("yyyy-MM-dd")) <= 0)
            {
                m_Accounts.Remove(account);
                account = null;
            }
            if (account == null)
            {
                account = new Account { Uid = uid };
                m_Accounts.Add(account);
            }
            account.Email = email;
            foreach (string old in m_Sessions.Where(s => s.Value.uid == uid).Select(s => s.Key).ToList()) m_Sessions.Remove(old);
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            m_Sessions[token] = (uid, device);
            Save();
            Console.WriteLine("[account server] " + (email ?? "guest " + uid) + " signed in (" + account.Heroes.Count + " heroes)");

            Hero chosen = Chosen(account);
            string heroes = string.Join(";", account.Heroes.Select(h =>
                string.Join(":", h.Id, h.Name, h.Class, h.Level, h.Body, h.Weapon, h.Gems, h.League, h.Dead ? 1 : 0)));
            return string.Join(",", "welcome-access-granted", token, chosen?.Rebirths ?? 0,
                account.Heroes.Count, 0, chosen?.Class, chosen?.Name, chosen?.Level ?? 0,
                account.Slots, SlotPrice, chosen?.Id ?? 0, heroes, FeatureMessage, account.DeletionDate);
        }

        // {character_id, token, hwid}
        string Select(Dictionary<string, string> form)
        {
            Account account = Session(form);
            if (account == null) return "#Error#token";
            Hero hero = HeroOf(account, form);
            if (hero == null) return "#Error#character";
            account.Selected = hero.Id;
            Save();
            Console.WriteLine("[account server] hero chosen: " + hero.Name + " (" + hero.Class + ", level " + hero.Level + ")");
            return "ok," + hero.Id;
        }

        // {name, class, league, suggest, token, hwid}
        string Create(Dictionary<string, string> form)
        {
            Account account = Session(form);
            if (account == null) return "#Error#token";
            string name = Field(form, "name") ?? "", heroClass = Field(form, "class");
            if (!HeroName.IsMatch(name)) return "#Error#name_invalid";
            if (Array.IndexOf(Classes, heroClass) < 0) return "#Error#class_invalid";
            if (!int.TryParse(Field(form, "league"), out int league) || league < 0 || league > 3) return "#Error#league";
            if (account.Heroes.Count >= account.Slots) return "#Error#slots";
            if (NameTaken(name))
            {
                if (Field(form, "suggest") != "1") return "#Error#name_taken";
                for (int n = 1; ; n++)
                {
                    string suggestion = name.Substring(0, Math.Min(name.Length, 12 - n.ToString().Length)) + n;
                    if (!NameTaken(suggestion)) return "#Error#name_taken," + suggestion;
                }
            }
            var hero = new Hero
            {
                Id = m_Accounts.SelectMany(a => a.Heroes).Select(h => h.Id).DefaultIfEmpty(0).Max() + 1,
                Name = name,
                Class = heroClass,
                League = league,
            };
            account.Heroes.Add(hero);
            account.Selected = hero.Id;
            Save();
            Console.WriteLine("[account server] hero created: " + hero.Name + " (" + hero.Class + ", league " + league + ")");
            return "ok," + hero.Id;
        }

        // {character_id, token, hwid}: the hero pays the slot price in gems.
        string UnlockSlot(Dictionary<string, string> form)
        {
            Account account = Session(form);
            if (account == null) return "#Error#token";
            Hero payer = HeroOf(account, form);
            if (payer == null) return "#Error#character";
            if (account.Slots >= MaxSlots) return "#Error#max";
            if (payer.Gems < SlotPrice) return "#Error#gems";
            payer.Gems -= SlotPrice;
            account.Slots++;
            Save();
            return "ok," + payer.Gems + "," + account.Slots;
        }

        // {token, step, version, n, reason}: one funnel step of a signed-in client.
        string Step(Dictionary<string, string> form)
        {
            if (!m_Sessions.ContainsKey(Field(form, "token") ?? "")) return "#Error#token";
            Console.WriteLine("[account server] step " + string.Join(" ", new[] { Field(form, "step"), Field(form, "n"), Field(form, "reason") }.Where(f => f != null)));
            return "ok";
        }

        // {id_token, action}: "request" sets the deletion 30 days out, "cancel" clears it.
        string Deletion(JsonObject body)
        {
            Account account = IdTokenAccount(body);
            if (account == null) return "#Error#token";
            switch (HttpHost.Text(body, "action"))
            {
                case "request":
                    account.DeletionDate ??= DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd");
                    break;
                case "cancel":
                    account.DeletionDate = null;
                    break;
                default:
                    return "#Error#action";
            }
            Save();
            Console.WriteLine("[account server] " + (account.Email ?? "guest " + account.Uid)
                + (account.DeletionDate == null ? ": deletion cancelled" : ": deletion set for " + account.DeletionDate));
            return "deletion," + account.DeletionDate;
        }

        // {id_token, action, settings}: "read" answers {ok, has_settings, updated_at, settings}, "save" {ok}.
        string Settings(JsonObject body)
        {
            Account account = IdTokenAccount(body);
            string action = HttpHost.Text(body, "action"), settings = HttpHost.Text(body, "settings");
            JsonObject reply;
            if (account == null)
                reply = new JsonObject { ["ok"] = false, ["error"] = "token" };
            else if (action == "read")
                reply = new JsonObject
                {
                    ["ok"] = true,
                    ["has_settings"] = account.Settings != null,
                    ["updated_at"] = account.SettingsSavedAt ?? "",
                    ["settings"] = account.Settings ?? "",
                };
            else if (action == "save" && settings != null)
            {
                account.Settings = settings;
                account.SettingsSavedAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                Save();
                reply = new JsonObject { ["ok"] = true };
            }
            else
                reply = new JsonObject { ["ok"] = false, ["error"] = "action" };
            return reply.ToJsonString();
        }

        // {id_token, google_id_token, platform}: may the guest take this Google account?
        (int, string) GuestLinkCheck(JsonObject body)
        {
            if (!LocalSignIn.TryReadIdToken(HttpHost.Text(body, "id_token"), out string uid, out string email, out _))
                return (401, "#Error#token");
            if (!LocalSignIn.TryReadGoogleToken(HttpHost.Text(body, "google_id_token"), out _, out string googleEmail))
                return (400, "#Error#google_token");
            if (googleEmail != null && string.Equals(email, googleEmail, StringComparison.OrdinalIgnoreCase))
                return (200, "guest-link-done");
            bool taken = googleEmail != null && m_Accounts.Exists(a => a.Uid != uid && string.Equals(a.Email, googleEmail, StringComparison.OrdinalIgnoreCase));
            return (200, taken ? "guest-link-taken" : "guest-link-free");
        }

        Account Find(string uid) => m_Accounts.Find(a => a.Uid == uid);

        static Hero Chosen(Account account) => account.Heroes.Find(h => h.Id == account.Selected) ?? account.Heroes.FirstOrDefault();

        // The account of a login token granted to the same device.
        Account Session(Dictionary<string, string> form) =>
            m_Sessions.TryGetValue(Field(form, "token") ?? "", out var session) && session.device == Field(form, "hwid") ? Find(session.uid) : null;

        Account IdTokenAccount(JsonObject body) =>
            LocalSignIn.TryReadIdToken(HttpHost.Text(body, "id_token"), out string uid, out _, out _) ? Find(uid) : null;

        static Hero HeroOf(Account account, Dictionary<string, string> form) =>
            long.TryParse(Field(form, "character_id"), out long id) ? account.Heroes.Find(h => h.Id == id) : null;

        bool NameTaken(string name) =>
            m_Accounts.Exists(a => a.Heroes.Exists(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase)));

        static string Field(Dictionary<string, string> form, string name) => form.TryGetValue(name, out string value) ? value : null;
    }
}
