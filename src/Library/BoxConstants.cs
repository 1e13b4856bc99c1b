/*
 * Fixed values for the Box connection: the built-in OAuth client registration, the default
 * redirect address for sign-in, the authorize and token endpoints that
 * AuthorisationProviderFactory uses, and two item-related strings.
 */
namespace PriraTor.Connectors.Box.Library
{
    public class BoxConstants
    {
        public static readonly string CLIENT_ID = "<client-id>";
        public static readonly string CLIENT_SECRET = "<client-secret>";
        public static readonly string REDIRECT_URL = "http://localhost";
        public static readonly string AUTHORISATION_ENDPOINT = "https://account.box.com/api/oauth2/authorize";
        public static readonly string TOKEN_ENDPOINT = "https://api.box.com/oauth2/token";
        public static readonly string ROOT_ID = "0";
        public static readonly string UPLOAD_MULTI_FIELD_DELIMITER = " || ";
    }
}
