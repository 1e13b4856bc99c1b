/*
 * Registers the settings for a routing output action, answers the browse button on its folder
 * setting with a Box folder picker, and at run time uploads one document file to the chosen Box
 * folder. It follows the same flow as the import action: load a fresh nested Settings, create a
 * Box client through the connector, then act. Browsing only works after SettingDefinitions has
 * subscribed OnBrowseSetting.
 */
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;
using System;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.UI.BrowseWindow;
using PriraTor.Connectors.Sdk.Extensions;
using Box.V2.Models;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.Presenters;
using PriraTor.Connectors.Box.UI;
using PriraTor.Connectors.Box.Library;

namespace PriraTor.Connectors.Box.Client.Actions
{
    [ActionDescriptor("RouteOutputDocument", "Route Output Document", Description = "Output Document using Routing.")]
    class RoutingOutputDocumentProvider : IRoutingOutputDocument
    {
        /// <summary>
        /// Used to create a new Box client for each upload and for each browse.
        /// </summary>
        readonly Connector _connector;

        public RoutingOutputDocumentProvider(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(
            IContext context,
            ISettings output_settings)
        {
            // Subscribing here ties the browse handler to these settings; a second call would
            // attach it twice.
            output_settings.SettingBrowsing += OnBrowseSetting;

            return Settings.SettingDefinitions(context, output_settings);
        }

        public ActionResult OutputDocument(
            IContext context,
            ISettings connection_settings,
            ISettings output_settings,
            string document_path,
            IDocumentReferenceCollection document_references,
            IDocumentInfo document_info)
        {
            try
            {
                var settings = new Settings();

                settings.Load(output_settings);

                // A client that cannot be created returns Failed without logging a user message in
                // this method.
                if (!_connector.CreateClient(context, connection_settings, out IBoxClient client))
                    return ActionResult.Failed;

                // Waits synchronously on the upload. A null folder id is passed when no output
                // folder has been chosen.
                var result = client.UploadFileAsync(document_path, settings.OutputFolder?.Id).GetAwaiter().GetResult();

                // A failed upload is a failure; BoxClient has logged its cause.
                return result.Success ? ActionResult.Success : ActionResult.Failed;
            }
            catch (Exception ex)
            {          
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage($"OutputDocument Ex: {ex.Message}");

                return ActionResult.Failed;
            }
        }

        /// <summary>
        /// Mirrors the import provider's handler, but is protected rather than private.
        /// </summary>
        protected void OnBrowseSetting(
            object sender,
            SettingBrowsingEventArgs e)
        {
            try
            {
                var settings = new Settings();

                settings.Load(e.ActionSettings);

                // Cancelling leaves the stored folder unchanged when no client can be made.
                if(!_connector.CreateClient(e.Context, e.ConnectionSettings, out IBoxClient client))
                {
                    e.Cancel = true;

                    return;
                }

                // Only the output folder setting opens a picker; any other id ends in the cancel
                // below.
                switch (e.CurrentSetting.Id)
                {
                    case Settings.OUTPUT_FOLDER_PARAM_ID:
                        {
                            var presenter = new BrowseWindowPresenter(
                                new BoxBrowseWindowMediator(client, BrowseTypes.FOLDER),
                                settings.OutputFolder?.Id);

                            e.Context.LogDebugMessage(LogLevel.Debug, "Showing Browse Form");

                            // A confirmed pick is stored as a serialised id and name moniker,
                            // which Load later turns back into OutputFolder.
                            if (DialogUtil.ShowBrowseWindow(presenter, e.Context, settings.FormPosition, out BoxFolder item) == true)
                            {
                                var moniker = new ItemMoniker
                                {
                                    Id = item.Id,
                                    Name = item.Name
                                };

                                e.NewValue = moniker.Serialise();

                                e.Context.LogDebugMessage(LogLevel.Debug, $"Item returned = {item.Id}");

                                // Skips the trailing cancel, so the new value is kept.
                                return;
                            }

                            break;
                        }
                }
            }
            catch (Exception ex)
            {          
                e.Context.LogException(LogLevel.Error, ex);
                e.Context.LogUserErrorMessage($"OnBrowseSetting Ex: {ex.Message}");
            }

            // Reached on a cancelled dialog, an unhandled setting id, or a caught exception.
            e.Cancel = true;
        }

        private class Settings
        {
            public const string FORM_POSITION = "FormPosition";
            public const string OUTPUT_FOLDER_PARAM_ID = "OutputFolder";

            public ISetting FormPosition { get; private set; }

            public ItemMoniker OutputFolder { get; private set; }

            public void Load(
            ISettings action_settings)
            {
                // The setting object itself is kept because the browse window uses it for its
                // position.
                FormPosition = action_settings[FORM_POSITION];

                var outputFolderValue = action_settings[OUTPUT_FOLDER_PARAM_ID].Value;

                // An empty value gives a null OutputFolder, and callers read its id with ?.Id.
                OutputFolder = string.IsNullOrEmpty(outputFolderValue) ? null : ItemMoniker.Deserialise(outputFolderValue);
            }

            public static bool SettingDefinitions(
            IContext context,
            ISettings output_settings)
            {
                output_settings.AddTextSetting(
                    settingId: FORM_POSITION,
                    settingName: "Form Position");

                output_settings.AddBrowseSetting(
                    settingId: OUTPUT_FOLDER_PARAM_ID,
                    settingName: "Output Folder",
                    description: "Enter the target folder on Box");

                // Only valid after FORM_POSITION has been added above; this hides the position
                // setting from the user.
                output_settings[FORM_POSITION].Visible = false;

                return true;
            }
        }
    }
}
