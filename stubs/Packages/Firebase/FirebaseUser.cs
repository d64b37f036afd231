// Stand-in for Firebase Auth's Firebase.Auth.FirebaseUser: a signed-in account of the local accounts file.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using StandIn;

namespace Firebase.Auth
{
    public class FirebaseUser
    {
        readonly FirebaseAuth m_Auth;
        string m_Token;

        internal FirebaseUser(FirebaseAuth auth, LocalAccount account, string signInProvider)
        {
            m_Auth = auth;
            Account = account;
            SignInProvider = signInProvider;
        }

        internal LocalAccount Account { get; }
        // The provider this sign-in used, as its id tokens name it.
        internal string SignInProvider { get; set; }

        public string UserId => Account.Uid;
        public string Email => Account.Email ?? "";
        public bool IsAnonymous => Account.Anonymous;

        public IEnumerable<IUserInfo> ProviderData
        {
            get
            {
                var data = new List<IUserInfo>();
                if (Account.PasswordHash != null) data.Add(new ProviderUserInfo("password", Account.Email, Account.Email));
                if (Account.GoogleId != null) data.Add(new ProviderUserInfo("google.com", Account.GoogleId, Account.Email));
                return data;
            }
        }

        // The cached id token while it is unexpired, else a fresh one.
        public Task<string> TokenAsync(bool forceRefresh)
        {
            if (!m_Auth.Exists(Account)) return FirebaseAuth.Fail<string>(AuthError.UserNotFound, "The account no longer exists.");
            if (forceRefresh || m_Token == null || LocalSignIn.Expired(LocalSignIn.Decode(m_Token)))
                m_Token = LocalAccounts.IdToken(Account, SignInProvider);
            return Task.FromResult(m_Token);
        }

        public Task ReloadAsync() =>
            m_Auth.Exists(Account) ? Task.CompletedTask : FirebaseAuth.Fail<bool>(AuthError.UserNotFound, "The account no longer exists.");

        public Task<AuthResult> LinkWithCredentialAsync(Credential credential) => m_Auth.Link(this, credential);
    }
}
