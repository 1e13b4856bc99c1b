// Stand-in for the Box SDK's authentication types (Box.V2.Auth): what src/ calls, no more.
using System;
using System.Threading.Tasks;

namespace Box.V2.Auth
{
    /// <summary>The tokens that requests are made with.</summary>
    public class OAuthSession
    {
        public OAuthSession(string access_token, string refresh_token, int expires_in, string token_type)
        {
            AccessToken = access_token;
        }

        public string AccessToken { get; }
    }

    public class SessionAuthenticatedEventArgs : EventArgs
    {
        public SessionAuthenticatedEventArgs(OAuthSession session) { }
    }

    /// <summary>Where the client gets its session, and a new one when a request is refused.</summary>
    public interface IAuthRepository
    {
        OAuthSession Session { get; }
        event EventHandler SessionInvalidated;
        event EventHandler<SessionAuthenticatedEventArgs> SessionAuthenticated;
        Task<OAuthSession> AuthenticateAsync(string authCode);
        Task LogoutAsync();
        Task<OAuthSession> RefreshAccessTokenAsync(string accessToken);
    }
}
