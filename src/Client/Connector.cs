using System;
using System.Windows.Forms;
using PriraTor.Connectors.Box.Client.Actions;
using PriraTor.Connectors.Box.Library;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.OAuth;

namespace PriraTor.Connectors.Box.Client
{
    /// <summary>
    /// One instance serves every registered action, so _store is shared by all of them for the life
    /// of the connector.
    /// </summary>
    public class Connector : IConnector
    {
        /// <summary>
        /// Session data kept by this connector instance, so its value is
        /// maintained between calls, including calls to different actions.
        /// </summary>
        private SessionData _store;

        public string Id { get; } = "Box";

        public string DisplayName { get; } = "Box";

        public string Description { get; } = "Box Connector";

        public string DocumentationPath { get; } = "PriraTor BOX Connector User Guide.pdf";

        /// <summary>
        /// Registers the action providers for this connector
        /// </summary>
        /// <param name="context"></param>
        /// <param name="actions"></param>
        public void RegisterActions(IContext context, IConnectorActions actions)
        {
            // Every provider gets this connector so it can call CreateClient and share the same
            // session data.
            actions.RegsiterType<IJobImportDocument, JobImportDocumentProvider>(() => new JobImportDocumentProvider(this));
            actions.RegsiterType<IJobImportDocuments, JobImportDocumentsProvider>(() => new JobImportDocumentsProvider(this));
            actions.RegsiterType<IJobOutputDocument, JobOutputDocumentProvider>(() => new JobOutputDocumentProvider(this));
            actions.RegsiterType<IKfiBrowse, KfiBrowseDocumentProvider>(() => new KfiBrowseDocumentProvider(this));
            actions.RegsiterType<IKfiBrowse, KfiBrowseFolderProvider>(() => new KfiBrowseFolderProvider(this));
            actions.RegsiterType<IKfiBrowse, KfiBrowseMetadataMultiSelectProvider>(() => new KfiBrowseMetadataMultiSelectProvider(this));
            actions.RegsiterType<IKfiBrowse, KfiBrowseMetadataSingleSelectProvider>(() => new KfiBrowseMetadataSingleSelectProvider(this));
            actions.RegsiterType<IKfiBrowse, KfiBrowseMetadataTypeProvider>(() => new KfiBrowseMetadataTypeProvider(this));
            actions.RegsiterType<IRoutingImportDocuments, RoutingImportDocumentsProvider>(() => new RoutingImportDocumentsProvider(this));
            actions.RegsiterType<IRoutingOutputDocument, RoutingOutputDocumentProvider>(() => new RoutingOutputDocumentProvider(this));
            actions.RegsiterType<IUploadDocument, UploadDocumentProvider>(() => new UploadDocumentProvider(this));
        }

        /// <summary>
        /// Defines the settings available for this connector
        /// </summary>
        /// <param name="context"></param>
        /// <param name="setting_definitions"></param>
        /// <returns></returns>
        public bool SettingDefinitions(IContext context, ISettings setting_definitions)
        {
            // The handlers are attached before the definitions are added, so they are already in
            // place when the settings are first shown for editing.
            setting_definitions.SettingBrowsing += OnBrowseSetting;
            setting_definitions.InitialisedForEdit += OnInitialiseSettings;
            setting_definitions.SettingChanging += OnSettingChanging;

            return Settings.SettingDefinitions(context, setting_definitions);
        }

        /// <summary>
        /// Called to maintain the connector heartbeat.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        ActionResult IConnector.Heartbeat(IContext context)
        {
            return ActionResult.SuccessNoResults;
        }

        ActionResult IConnector.Load(IContext context)
        {
            return ActionResult.SuccessNoResults;
        }

        ActionResult IConnector.Unload(IContext context)
        {
            return ActionResult.SuccessNoResults;
        }

        /// <summary>
        /// Helper method for creating a BoxClient from settings
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="connection_settings">The connection settings.</param>
        /// <param name="client">The client.</param>
        /// <returns></returns>
        internal bool CreateClient(IContext context, ISettings connection_settings, out IBoxClient client)
        {
            client = null;

            try
            {
                var settings = new Settings();
                settings.Load(connection_settings);

                // The Custom registration's client id and secret come from the settings, as at
                // sign-in; otherwise the built-in ones are used. The redirect URI comes from the
                // settings.
                var oauth_client = new OAuthClient()
                {
                    ClientId = settings.OAuthRegistration == Settings.CUSTOM ? settings.ClientId : BoxConstants.CLIENT_ID,
                    ClientSecret = settings.OAuthRegistration == Settings.CUSTOM ? settings.ClientSecret : BoxConstants.CLIENT_SECRET,
                    RedirectUri = settings.RedirectUri
                };

                // The session data is created once and reused, so an in-memory token survives
                // between calls and between actions.
                if (_store == null)
                {
                    _store = new SessionData(oauth_client, null);
                }

                var authorisation_provider = AuthorisationProviderFactory(context);

                var token_store = TokenStoreFactory(context, connection_settings, _store);

                SafeWindowHandle owner_window = null;

                // null the owner window if we're not on the main UI thread otherwise
                // the Box OAuth client will throw an exception opening its dialog
                var owner_form = context.OwnerWindow as Form;
                // A window that is not a Form cannot be tested with InvokeRequired, so it is
                // always used as the owner.
                if (owner_form == null || owner_form.InvokeRequired == false)
                {
                    owner_window = SafeWindowHandle.FromWindow(context.OwnerWindow);
                }

                context.LogDebugMessage(LogLevel.Session, $"Creating session: ClientId='{oauth_client.ClientId}'");


                var session = new ClientSession(context, oauth_client, token_store, authorisation_provider,
                    owner_window, settings.FormPosition);

                client = new BoxClient(context, session, true);

                // The connect runs synchronously because the action interface is synchronous. The
                // SDK interface gives no guarantee that blocking here is free of deadlock on a UI
                // thread.
                var result = client.ConnectAsync().GetAwaiter().GetResult();

                if (result.Success)
                {
                    context.LogDebugMessage(LogLevel.Session, $"Connection successful");

                    return true;
                }

                // A failed connect falls through to the final return false, the same as an
                // exception, so callers only ever see a bool.
                context.LogDebugMessage(LogLevel.Warning, $"Unable to connect to Box. Status: {result.ErrorMessage}");
                context.LogUserErrorMessage($"CreateClient Ex: {result.ErrorMessage}");

            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage($"CreateClient Ex: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Creates an authorisation provider. In this case an implicit grant
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private IAuthorizationProvider AuthorisationProviderFactory(
            IContext context)
        {
            var server = new AuthorizationServer(
                new Uri(BoxConstants.AUTHORISATION_ENDPOINT),
                new Uri(BoxConstants.TOKEN_ENDPOINT)
            );

            // An implicit grant returns the access token straight from the authorisation redirect,
            // with no separate code exchange.
            return AuthorizationProviderFactory.Create(GrantTypes.Implicit, server);
        }

        /// <summary>
        /// Creates the token store.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="connection_settings">The connection settings.</param>
        /// <param name="session_data">The session data.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">No authorisation token found. OAuth Sign-In must be performed in the connection settings panel before this connector can be used in a background service.</exception>
        private ITokenStore TokenStoreFactory(IContext context, ISettings connection_settings, SessionData session_data)
        {
            // A background service cannot show a sign-in window, so it must already have a token
            // stored by the settings panel.
            if (context.RunningAsService && string.IsNullOrEmpty(connection_settings[Settings.AUTHORISATION_TOKEN].Value))
            {
                throw new Exception("No authorisation token found. OAuth" +
                    " Sign-In must be performed in the connection settings panel before this " + 
                    "connector can be used in a background service.");
            }

            // If we're routing, running as a service or we have a stored access token than use a setting based storage
            // mechanism. Otherwise we will start a new session and so do not need to use a storage mechanism.

            if (context.RoutingMode || context.RunningAsService || 
                !string.IsNullOrEmpty(connection_settings[Settings.AUTHORISATION_TOKEN].Value))
            {
                context.LogDebugMessage(LogLevel.Client, $"Creating SettingTokenStore");

                return new SettingTokenStore(context, connection_settings[Settings.AUTHORISATION_TOKEN]);
            }

            context.LogDebugMessage(LogLevel.Client, $"Creating MemoryTokenStore");

            return new MemoryTokenStore(context, session_data);
        }

        #region Settings

        /// <summary>
        /// The key strings are the ids the settings are stored under, so renaming one loses any
        /// value already saved for it.
        /// </summary>
        private class Settings
        {
            public const string OAUTH_REGISTRATION = "OAuthRegistration";
            public const string CLIENT_ID = "ClientId";
            public const string CLIENT_SECRET = "ClientSecret";
            private const string FORM_POSITION = "FormPosition";
            public const string REDIRECT_URI = "RedirectUri";
            public const string AUTHORISATION_TOKEN = "AuthorisationToken";
            public const string INBUILT = "Inbuilt";
            public const string CUSTOM = "Custom";

            private static readonly string[] OAUTH_REGISTRATIONS = new[]
            {
                INBUILT,
                CUSTOM
            };

            public string OAuthRegistration { get; private set; }
            public string ClientId { get; private set; }
            public string ClientSecret { get; private set; }
            public Uri RedirectUri { get; private set; }
            public string AuthorisationToken { get; private set; }
            public ISetting FormPosition { get; private set; }

            public void Load(ISettings action_settings)
            {
                OAuthRegistration = action_settings[OAUTH_REGISTRATION].Value;
                ClientId = action_settings[CLIENT_ID].Value;
                ClientSecret = action_settings[CLIENT_SECRET].Value;
                // new Uri throws on an empty or relative value, so a blank Redirect URI makes Load
                // fail, and both callers then log the error and return.
                RedirectUri = new Uri(action_settings[REDIRECT_URI].Value);
                AuthorisationToken = action_settings[AUTHORISATION_TOKEN].Value;
                FormPosition = action_settings[FORM_POSITION];
            }

            public static bool SettingDefinitions(IContext context, ISettings setting_definitions)
            {
                // Inbuilt is the default, so the client id, secret and redirect URI stay hidden
                // until Custom is chosen.
                setting_definitions.AddListSetting(
                    OAUTH_REGISTRATION,
                    "OAuth Registration",
                    "OAuth Registration for the connection to use. A custom registration is required if a different Redirect Uri is needed.",
                    ConnectorEditModes.RuntimeLocked,
                    INBUILT,
                    OAUTH_REGISTRATIONS
                );

                setting_definitions.AddTextSetting(
                    CLIENT_ID,
                    "Client ID",
                    "Client ID of the OAuth application registered for Box",
                    ConnectorTextBoxValidations.None,
                    string.Empty
                );

                setting_definitions.AddPasswordSetting(
                    CLIENT_SECRET,
                    "Client Secret",
                    "Client Secret of the OAuth application registered for Box",
                    string.Empty
                );

                setting_definitions.AddTextSetting(
                    REDIRECT_URI,
                    "Redirect URI",
                    "Redirect URI (localhost only)",
                    ConnectorTextBoxValidations.None,
                    BoxConstants.REDIRECT_URL
                );

                setting_definitions.AddBrowseSetting(
                    AUTHORISATION_TOKEN,
                    "OAuth Sign-In",
                    "Sign-in and store authorisation token. User will be prompted to login again once authorisation expires (except for when running PriraTor Server).",
                    ConnectorBrowseButtons.None,
                    ConnectorEditModes.Editable
                );

                setting_definitions.AddTextSetting(
                    FORM_POSITION,
                    "Authorisation Form Position",
                    "Stores the Authorisation Form size and position",
                    ConnectorTextBoxValidations.None,
                    string.Empty
                );

                // The form position is kept as a setting only so the sign-in window can restore
                // its size and place, so it is hidden from the user.
                setting_definitions[FORM_POSITION].Visible = false;

                return true;
            }
        }

        /// <summary>
        /// Handles the <see cref="ISettings.SettingChanging" /> event to perform custom handling w.r.t. inter-setting dependencies
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="SettingChangingEventArgs"/> instance containing the event data.</param>
        private void OnSettingChanging(object sender, SettingChangingEventArgs e)
        {
            if (e.CurrentSetting.Id == Settings.OAUTH_REGISTRATION)
            {
                // The new value is passed because the stored setting still holds the old one while
                // the change is in progress.
                UpdateAuthSettingsVisibility(e.NewValue, e.ActionSettings);
            }
        }

        /// <summary>
        /// Handles the <see cref="ISettings.InitialisedForEdit" /> event to perform custom setup behaviours
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="SettingsInitialisedEventArgs"/> instance containing the event data.</param>
        private void OnInitialiseSettings(object sender, SettingsInitialisedEventArgs e)
        {
            UpdateAuthSettingsVisibility(e.ActionSettings[Settings.OAUTH_REGISTRATION].Value, e.ActionSettings);
        }

        /// <summary>
        /// Updates the authentication settings visibility.
        /// </summary>
        /// <param name="authentication_type">Type of the authentication.</param>
        /// <param name="connection_settings">The connection settings.</param>
        private static void UpdateAuthSettingsVisibility(string authentication_type, ISettings connection_settings)
        {
            // Any value other than the two known registrations leaves visibility as it is.
            switch (authentication_type)
            {
                case Settings.INBUILT:
                    connection_settings[Settings.CLIENT_ID].Visible = false;
                    connection_settings[Settings.CLIENT_SECRET].Visible = false;
                    connection_settings[Settings.REDIRECT_URI].Visible = false;

                    break;

                case Settings.CUSTOM:
                    connection_settings[Settings.CLIENT_ID].Visible = true;
                    connection_settings[Settings.CLIENT_SECRET].Visible = true;
                    connection_settings[Settings.REDIRECT_URI].Visible = true;

                    break;
            }
        }

        /// <summary>
        /// Handle the setting browsing event. For the client, this means performing authentication
        /// and storing the authorisation token in the settings.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="SettingBrowsingEventArgs"/> instance containing the event data.</param>
        private void OnBrowseSetting(object sender, SettingBrowsingEventArgs e)
        {
            try
            {
                // Only the sign-in setting has a browse action; other settings are ignored here.
                if (e.CurrentSetting.Id == Settings.AUTHORISATION_TOKEN)
                {
                    var settings = new Settings();
                    settings.Load(e.ActionSettings);

                    OAuthClient oauth_client = null;

                    switch (settings.OAuthRegistration)
                    {
                        case Settings.INBUILT:
                            oauth_client = new OAuthClient()
                            {
                                ClientId = BoxConstants.CLIENT_ID,
                                ClientSecret = BoxConstants.CLIENT_SECRET,
                                RedirectUri = new Uri(BoxConstants.REDIRECT_URL)
                            };

                            break;

                        case Settings.CUSTOM:
                            oauth_client = new OAuthClient()
                            {
                                ClientId = settings.ClientId,
                                ClientSecret = settings.ClientSecret,
                                RedirectUri = settings.RedirectUri
                            };

                            break;

                        // An unknown registration cancels the browse, so the stored token stays as
                        // it was.
                        default:

                            e.Cancel = true;

                            return;
                    }

                    var authorisation_provider = AuthorisationProviderFactory(e.Context);

                    // This token store is never passed on; the token reaches the settings only
                    // through e.NewValue below.
                    var token_store = new SettingTokenStore(e.Context, e.ActionSettings[Settings.AUTHORISATION_TOKEN]);

                    var owner_window = SafeWindowHandle.FromWindow(e.Context.OwnerWindow);

                    var task = OAuthUtil.ShowLoginWindowAndGetAccessTokenAsync(e.Context, oauth_client,
                        authorisation_provider, owner_window, settings.FormPosition);

                    // The login window is awaited synchronously so the new value is set before the
                    // event handler returns.
                    var token = task.GetAwaiter().GetResult();

                    e.NewValue = TokenSerializer.Serialize(token);
                }
            }
            catch (Exception ex)
            {
                e.Context.LogException(LogLevel.Error, ex);
                e.Context.LogUserErrorMessage($"OnBrowseSetting Ex: {ex.Message}");
            }
        }

        #endregion
    }
}
