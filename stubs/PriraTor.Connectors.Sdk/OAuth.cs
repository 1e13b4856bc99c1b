// Stand-in for the host's connector SDK, sign-in (PriraTor.Connectors.Sdk.OAuth). The sign-in
// window is a stand-in of the sign-in service: it issues a new token for the OAuth client without
// any network. Token stores keep the token: SettingTokenStore in its setting, MemoryTokenStore in
// the SessionData.
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.OAuth
{
    public class OAuthClient
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public Uri RedirectUri { get; set; }
    }

    public class OAuthToken
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public string TokenType { get; set; }
    }

    public interface ISession
    {
        OAuthClient Client { get; }
        /// <summary>The token the last GetTokenAsync produced.</summary>
        OAuthToken CurrentToken { get; }
        Task<OAuthToken> GetTokenAsync();
        void Invalidate();
        void LogOut();
    }

    public enum GrantTypes { Implicit }

    public class AuthorizationServer
    {
        public AuthorizationServer(Uri authorization_endpoint, Uri token_endpoint)
        {
            AuthorizationEndpoint = authorization_endpoint;
        }

        public Uri AuthorizationEndpoint { get; }
    }

    public interface IAuthorizationProvider
    {
        AuthorizationServer Server { get; }
    }

    public static class AuthorizationProviderFactory
    {
        private class AuthorizationProvider : IAuthorizationProvider
        {
            public AuthorizationServer Server { get; set; }
        }

        public static IAuthorizationProvider Create(GrantTypes grant_type, AuthorizationServer server) =>
            new AuthorizationProvider { Server = server };
    }

    public static class TokenSerializer
    {
        public static string Serialize(OAuthToken token) => JsonConvert.SerializeObject(token);

        public static OAuthToken Deserialize(string text) => string.IsNullOrEmpty(text) ? null : JsonConvert.DeserializeObject<OAuthToken>(text);
    }

    public interface ITokenStore
    {
        OAuthToken GetToken();
        void SetToken(OAuthToken token);
        void Invalidate();
    }

    public class SettingTokenStore : ITokenStore
    {
        private readonly ISetting _setting;

        public SettingTokenStore(IContext context, ISetting setting)
        {
            _setting = setting;
        }

        public OAuthToken GetToken() => TokenSerializer.Deserialize(_setting.Value);

        public void SetToken(OAuthToken token) => _setting.Value = TokenSerializer.Serialize(token);

        public void Invalidate() => _setting.Value = "";
    }

    /// <summary>What one connector instance keeps between calls.</summary>
    public class SessionData
    {
        public SessionData(OAuthClient client, OAuthToken token)
        {
            Token = token;
        }

        public OAuthToken Token { get; set; }
    }

    public class MemoryTokenStore : ITokenStore
    {
        private readonly SessionData _session_data;

        public MemoryTokenStore(IContext context, SessionData session_data)
        {
            _session_data = session_data;
        }

        public OAuthToken GetToken() => _session_data.Token;

        public void SetToken(OAuthToken token) => _session_data.Token = token;

        public void Invalidate() => _session_data.Token = null;
    }

    public static class OAuthUtil
    {
        public static Task<OAuthToken> ShowLoginWindowAndGetAccessTokenAsync(IContext context, OAuthClient client,
            IAuthorizationProvider authorization_provider, SafeWindowHandle owner_window, ISetting form_position)
        {
            Console.WriteLine($"Signed in through {authorization_provider.Server.AuthorizationEndpoint} as OAuth client '{client.ClientId}' (sign-in stand-in)");
            return Task.FromResult(new OAuthToken
            {
                AccessToken = Guid.NewGuid().ToString("N"),
                RefreshToken = Guid.NewGuid().ToString("N"),
                ExpiresAt = DateTime.Now.AddHours(1),
                TokenType = "bearer"
            });
        }
    }

    /// <summary>The desktop client's session: the stored token, or a new sign-in when there is none.</summary>
    public class ClientSession : ISession
    {
        private readonly IContext _context;
        private readonly ITokenStore _token_store;
        private readonly IAuthorizationProvider _authorization_provider;
        private readonly SafeWindowHandle _owner_window;
        private readonly ISetting _form_position;

        public ClientSession(IContext context, OAuthClient client, ITokenStore token_store, IAuthorizationProvider authorization_provider,
            SafeWindowHandle owner_window, ISetting form_position)
        {
            _context = context;
            Client = client;
            _token_store = token_store;
            _authorization_provider = authorization_provider;
            _owner_window = owner_window;
            _form_position = form_position;
        }

        public OAuthClient Client { get; }
        public OAuthToken CurrentToken { get; private set; }

        public async Task<OAuthToken> GetTokenAsync()
        {
            var token = _token_store.GetToken();
            if (string.IsNullOrEmpty(token?.AccessToken))
            {
                token = await OAuthUtil.ShowLoginWindowAndGetAccessTokenAsync(_context, Client, _authorization_provider, _owner_window, _form_position).ConfigureAwait(false);
                _token_store.SetToken(token);
            }
            return CurrentToken = token;
        }

        public void Invalidate()
        {
            _token_store.Invalidate();
            CurrentToken = null;
        }

        public void LogOut() => Invalidate();
    }
}
