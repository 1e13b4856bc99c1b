// Stand-in for the Box SDK's client configuration (Box.V2.Config).
using System;

namespace Box.V2.Config
{
    public class BoxConfig
    {
        /// <summary>The OAuth client; the stand-in sign-in doesn't check it.</summary>
        public BoxConfig(string client_id, string client_secret, Uri redirect_uri) { }
    }
}
