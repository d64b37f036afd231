// Stand-in for Firebase Auth's Firebase.Auth.FirebaseAuth: signs in with email and password, anonymously (guests)
// or with a Google id token, against the local accounts file, which keeps the signed-in account for the next run.
// Calls end at once; a refused call fails with a FirebaseException whose ErrorCode is the AuthError.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using StandIn;

namespace Firebase.Auth
{
    public class FirebaseAuth
    {
        static FirebaseAuth s_DefaultInstance;

        readonly List<LocalAccount> m_Accounts;
        FirebaseUser m_User;

        FirebaseAuth()
        {
            m_Accounts = LocalAccounts.Load(out string current);
            LocalAccount account = m_Accounts.Find(a => a.Uid == current);
            if (account != null) m_User = new FirebaseUser(this, account, LocalAccounts.Provider(account));
        }

        public static FirebaseAuth DefaultInstance => s_DefaultInstance ??= new FirebaseAuth();

        public FirebaseUser CurrentUser => m_User;

        public Task<AuthResult> SignInWithEmailAndPasswordAsync(string email, string password)
        {
            AuthError? refused = Check(email, password);
            if (refused != null) return Fail<AuthResult>(refused.Value, "The email or password is not valid.");
            LocalAccount account = ByEmail(email);
            if (account == null) return Fail<AuthResult>(AuthError.UserNotFound, "There is no account with this email.");
            if (account.PasswordHash != LocalAccounts.Hash(account.Uid, password))
                return Fail<AuthResult>(AuthError.WrongPassword, "The password is wrong.");
            return Task.FromResult(new AuthResult(SignIn(account, "password")));
        }

        public Task<AuthResult> CreateUserWithEmailAndPasswordAsync(string email, string password)
        {
            AuthError? refused = Check(email, password);
            if (refused != null) return Fail<AuthResult>(refused.Value, "The email or password is not valid.");
            if (password.Length < 6) return Fail<AuthResult>(AuthError.WeakPassword, "The password must have 6 or more characters.");
            if (ByEmail(email) != null) return Fail<AuthResult>(AuthError.EmailAlreadyInUse, "This email already has an account.");
            var account = new LocalAccount { Uid = LocalAccounts.NewUid(), Email = email.Trim() };
            account.PasswordHash = LocalAccounts.Hash(account.Uid, password);
            m_Accounts.Add(account);
            return Task.FromResult(new AuthResult(SignIn(account, "password")));
        }

        // A guest already signed in stays the same guest; otherwise a new anonymous account is made.
        public Task<AuthResult> SignInAnonymouslyAsync()
        {
            if (m_User != null && m_User.IsAnonymous) return Task.FromResult(new AuthResult(m_User));
            var account = new LocalAccount { Uid = LocalAccounts.NewUid(), Anonymous = true };
            m_Accounts.Add(account);
            return Task.FromResult(new AuthResult(SignIn(account, "anonymous")));
        }

        // Signs in the account linked to the Google account of the token; the account with its email takes the link,
        // or a new one is made.
        public Task<FirebaseUser> SignInWithCredentialAsync(Credential credential)
        {
            if (!LocalSignIn.TryReadGoogleToken(credential?.IdToken, out string googleId, out string email))
                return Fail<FirebaseUser>(AuthError.InvalidCredential, "The Google credential is not valid.");
            LocalAccount account = m_Accounts.Find(a => a.GoogleId == googleId) ?? ByEmail(email);
            if (account == null)
            {
                account = new LocalAccount { Uid = LocalAccounts.NewUid(), Email = email };
                m_Accounts.Add(account);
            }
            account.GoogleId = googleId;
            return Task.FromResult(SignIn(account, "google.com"));
        }

        public void SignOut()
        {
            m_User = null;
            LocalAccounts.Save(m_Accounts, null);
        }

        // Links the Google account of the credential to the user's account, which stops being a guest.
        internal Task<AuthResult> Link(FirebaseUser user, Credential credential)
        {
            if (!Exists(user.Account)) return Fail<AuthResult>(AuthError.UserNotFound, "The account no longer exists.");
            if (!LocalSignIn.TryReadGoogleToken(credential?.IdToken, out string googleId, out string email))
                return Fail<AuthResult>(AuthError.InvalidCredential, "The Google credential is not valid.");
            if (m_Accounts.Exists(a => a != user.Account && a.GoogleId == googleId))
                return Fail<AuthResult>(AuthError.CredentialAlreadyInUse, "This Google account belongs to another account.");
            if (email != null && m_Accounts.Exists(a => a != user.Account && string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase)))
                return Fail<AuthResult>(AuthError.EmailAlreadyInUse, "This email already has an account.");
            user.Account.GoogleId = googleId;
            user.Account.Email ??= email;
            user.Account.Anonymous = false;
            user.SignInProvider = "google.com";
            LocalAccounts.Save(m_Accounts, m_User?.UserId);
            return Task.FromResult(new AuthResult(user));
        }

        internal bool Exists(LocalAccount account) => m_Accounts.Contains(account);

        internal static Task<T> Fail<T>(AuthError error, string message) =>
            Task.FromException<T>(new FirebaseException((int)error, message));

        FirebaseUser SignIn(LocalAccount account, string provider)
        {
            m_User = new FirebaseUser(this, account, provider);
            LocalAccounts.Save(m_Accounts, account.Uid);
            return m_User;
        }

        LocalAccount ByEmail(string email) =>
            m_Accounts.Find(a => a.Email != null && string.Equals(a.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

        static AuthError? Check(string email, string password)
        {
            if (string.IsNullOrWhiteSpace(email)) return AuthError.MissingEmail;
            string e = email.Trim();
            int at = e.IndexOf('@');
            if (at <= 0 || at == e.Length - 1 || e.IndexOf(' ') >= 0) return AuthError.InvalidEmail;
            if (string.IsNullOrEmpty(password)) return AuthError.MissingPassword;
            return null;
        }
    }
}
