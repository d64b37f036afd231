// Stand-in for the Simple Sign-In asset's Assets.SimpleSignIn.Google.Scripts.GoogleAuth: Google sign-in on this
// machine, which signs in as LocalSignIn.GoogleEmail without a browser. Answers come on the next frame, as the
// browser's would come later; a Cancel or SignOut in between drops them. No deep link comes back here.
using System;
using StandIn;

namespace Assets.SimpleSignIn.Google.Scripts
{
    public class GoogleAuth
    {
        int m_Attempt;

        public string ClientId => "local-google-client";

        public bool KeepsAttemptThroughFocus => false;

        public SavedAuth SavedAuth => SavedAuth.GetInstance(ClientId);

        public bool CanResume(string returnLink) => false;

        public bool TryResumeFromLink(string returnLink, Action<bool, string, UserInfo> callback,
            Action<bool, string, TokenResponse> tokenCallback, string loginHint) => false;

        // With caching, an unexpired saved grant of the account is used again.
        public void SignIn(Action<bool, string, UserInfo> callback, bool caching = true) =>
            Answer(() => callback(true, null, Grant(caching).UserInfo));

        public void GetTokenResponse(Action<bool, string, TokenResponse> callback) => GetTokenResponse(callback, null);

        public void GetTokenResponse(Action<bool, string, TokenResponse> callback, string loginHint) =>
            Answer(() => callback(true, null, Grant(true).TokenResponse));

        // Forgets the saved grant too when asked.
        public void SignOut(bool revokeAccessToken = false)
        {
            m_Attempt++;
            if (revokeAccessToken) SavedAuth?.Delete();
        }

        public void Cancel() => m_Attempt++;

        void Answer(Action answer)
        {
            int attempt = ++m_Attempt;
            Later.Run(() =>
            {
                if (attempt == m_Attempt) answer();
            });
        }

        SavedAuth Grant(bool caching)
        {
            SavedAuth saved = SavedAuth;
            if (caching && saved != null && saved.UserInfo.email == LocalSignIn.GoogleEmail && !saved.TokenResponse.Expired) return saved;
            return SavedAuth.Grant(ClientId, LocalSignIn.GoogleEmail);
        }
    }
}
