// Stand-in for the Box SDK's client configuration (Box.V2.Config).
using System;

namespace Box.V2.Config
{
    public class BoxConfig
    {
        public BoxConfig(string client_id, string client_secret, Uri redirect_uri)
        {
            ClientId = client_id;
            ClientSecret = client_secret;
            RedirectUri = redirect_uri;
        }

        public string ClientId { get; }
        public string ClientSecret { get; }
        public Uri RedirectUri { get; }
    }
}
