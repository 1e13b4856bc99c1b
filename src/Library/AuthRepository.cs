using Box.V2.Auth;
using System;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.OAuth;

namespace PriraTor.Connectors.Box.Library
{
    /// <summary>
    /// Adapts the host's OAuth session to the storage SDK's repository, so the SDK uses tokens the
    /// product has already signed in for.
    /// </summary>
    internal class AuthRepository : IAuthRepository
    {

        public ISession ConnectorsSession { get; private set; }

        /// <summary>
        /// The SDK's view of the same tokens. It is rebuilt from ConnectorsSession, at creation and
        /// at each refresh.
        /// </summary>
        public OAuthSession Session { get; private set; }

        public event EventHandler SessionInvalidated;

        public event EventHandler<SessionAuthenticatedEventArgs> SessionAuthenticated;

        private AuthRepository(ISession connectors_session, OAuthSession box_session)
        {
            this.ConnectorsSession = connectors_session;
            this.Session = box_session;
        }

        /// <summary>
        /// Tries to authenticate, and sets up the session.
        /// </summary>
        /// <param name="session">Instance of ISession</param>
        public static async Task<AuthRepository> CreateSessionAsync(ISession session)
        {
            // This has to finish before CurrentToken is read, because CurrentToken holds whatever
            // the last fetch produced.
            await session.GetTokenAsync().ConfigureAwait(false);
            var token = session.CurrentToken;
            var box_session = new OAuthSession(token.AccessToken, token.RefreshToken, (int)(token.ExpiresAt.Value.ToUniversalTime() - DateTime.UtcNow).TotalSeconds, token.TokenType);
            return new AuthRepository(session, box_session);
        }

        /// <summary>
        /// Authentication with an authorization code is not supported.
        /// </summary>
        /// <param name="authCode">Authorization code from the OAuth2 call-back page.</param>
        public async Task<OAuthSession> AuthenticateAsync(string authCode)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Logs out of the session.
        /// </summary>
        public async Task LogoutAsync()
        {
            this.ConnectorsSession.LogOut();
        }

        /// <summary>
        /// Refresh the session.
        /// </summary>
        /// <param name="accessToken">The current access token.</param>
        /// <returns>The refreshed session.</returns>
        public async Task<OAuthSession> RefreshAccessTokenAsync(string accessToken)
        {
            // The host token is invalidated first, so the next GetTokenAsync fetches a new one
            // instead of returning the cached token. The accessToken argument is not used.
            this.ConnectorsSession.Invalidate();
            await this.ConnectorsSession.GetTokenAsync().ConfigureAwait(false);
            var token = this.ConnectorsSession.CurrentToken;
            this.Session = new OAuthSession(token.AccessToken, token.RefreshToken, (int)(token.ExpiresAt.Value.ToUniversalTime() - DateTime.UtcNow).TotalSeconds, token.TokenType);
            this.SessionAuthenticated?.Invoke(this, new SessionAuthenticatedEventArgs(this.Session));
            return this.Session;
        }
    }
}
