using System;
using PriraTor.Connectors.Box.Library;
using PriraTor.Connectors.Box.Service.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions.Download;
using PriraTor.Connectors.Sdk.Service.Actions.Lookup;
using PriraTor.Connectors.Sdk.Service.Actions.Upload;
using PriraTor.Connectors.Sdk.Service.Authorisation;

namespace PriraTor.Connectors.Box.Service
{
    /// <summary>
    /// The server-side connector. Its actions run for a signed-in user and connect with the token
    /// that the server holds for that user.
    /// </summary>
    public class Connector : IConnector
    {
        public string Id { get; } = "Box";

        public string DisplayName { get; } = "Box";

        public string Description { get; } = "Box Connector";

        /// <summary>
        /// Registers the action providers for this connector
        /// </summary>
        public void RegisterActions(IContext context, IConnectorActions actions)
        {
            actions.RegsiterType<IDownload, DocumentDownloadProvider>(() => new DocumentDownloadProvider(this));
            actions.RegsiterType<ILookup, LookupMetadataAttributeProvider>(() => new LookupMetadataAttributeProvider(this));
            actions.RegsiterType<ILookup, LookupMetadataMultiSelectProvider>(() => new LookupMetadataMultiSelectProvider(this));
            actions.RegsiterType<ILookup, LookupMetadataSingleSelectProvider>(() => new LookupMetadataSingleSelectProvider(this));
            actions.RegsiterType<ILookup, LookupMetadataTypeProvider>(() => new LookupMetadataTypeProvider(this));
            actions.RegsiterType<IUpload, UploadDocumentProvider>(() => new UploadDocumentProvider(this));
        }

        /// <summary>
        /// Connects a BoxClient with the user's token from the client authorisation. A request
        /// refused as unauthorised is retried once, as on the client.
        /// </summary>
        internal ActionResult CreateClient(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, out IBoxClient client)
        {
            client = null;

            try
            {
                // The server can't show a sign-in window, so it needs a token stored for the user.
                if (string.IsNullOrEmpty(client_authorisation?.CurrentToken?.AccessToken))
                {
                    context.LogDebugMessage(LogLevel.Warning, "No authorisation token found");

                    return new ActionResult(StatusCodes.Unauthorised, "No authorisation token found. OAuth Sign-In must be performed " +
                        "in the connection settings panel before this connector can be used on the server.");
                }

                context.LogDebugMessage(LogLevel.Session, $"Creating session: ClientId='{client_authorisation.Client?.ClientId}'");

                client = new BoxClient(context, client_authorisation, true);

                var result = client.ConnectAsync().GetAwaiter().GetResult();

                if (result.Success)
                {
                    context.LogDebugMessage(LogLevel.Session, $"Connection successful");

                    return new ActionResult(StatusCodes.Success);
                }

                context.LogDebugMessage(LogLevel.Warning, $"Unable to connect to Box. Status: {result.ErrorMessage}");

                return new ActionResult(result.StatusCode, $"CreateClient Ex: {result.ErrorMessage}");
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);

                return new ActionResult(StatusCodes.Error, $"CreateClient Ex: {ex.Message}");
            }
        }
    }
}
