/*
 * Backend contract for the front door: page links for registering and for resetting a password,
 * plus operations that load remote data, log in by password or Google token, and load news. Each
 * operation returns an IEnumerator, so it runs as a Unity coroutine and delivers its result
 * through the callback instead of a return value.
 */
using System;
using System.Collections;

namespace FrontDoor
{
    public interface IFrontDoorBackend
    {
        string RegisterPageUrl { get; }
        string ForgotPasswordPageUrl { get; }

        IEnumerator LoadRemoteData(Action<RemoteDataResult> onComplete);
        IEnumerator Login(string username, string password, Action<LoginResult> onComplete);
        IEnumerator GoogleLogin(string googleToken, Action<LoginResult> onComplete);
        IEnumerator LoadNews(Action<NewsResult> onComplete);
    }
}
