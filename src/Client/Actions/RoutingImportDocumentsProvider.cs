/*
 * Registers the settings for a routing import action, answers the browse button on its folder
 * setting with a Box folder picker, and at run time downloads files from the chosen Box folder
 * into a local target folder. The nested Settings class owns the setting ids, declaring them and
 * reading them back. The browse handler and ImportDocuments each load a fresh Settings, then build
 * a new Box client through the connector before doing any work. SettingDefinitions has to run
 * before any browse happens, because it is what subscribes the browse handler.
 */
using System;
using System.Collections.Generic;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Client.Actions;
using System.Linq;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.UI.BrowseWindow;
using PriraTor.Connectors.Sdk.Extensions;
using Box.V2.Models;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.Presenters;
using PriraTor.Connectors.Sdk.UI.Shared.Common;
using PriraTor.Connectors.Box.UI;
using PriraTor.Connectors.Box.Library;
using System.Windows.Forms;

namespace PriraTor.Connectors.Box.Client.Actions
{
    [ActionDescriptor("RouteImportDocuments", "Route Import Documents", Description = "Import Documents using Routing.")]
    class RoutingImportDocumentsProvider : IRoutingImportDocuments
    {
        /// <summary>
        /// Builds a new Box client on every browse and every import call; no client is kept between
        /// calls.
        /// </summary>
        readonly Connector _connector;

        public RoutingImportDocumentsProvider(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(
            IContext context,
            ISettings import_documents_settings)
        {
            // Each call adds the handler again, so calling this twice on the same settings object
            // would attach it twice.
            import_documents_settings.SettingBrowsing += OnBrowseSetting;

            return Settings.SettingDefinitions(context, import_documents_settings);
        }

        void OnBrowseSetting(
            object sender,
            SettingBrowsingEventArgs e)
        {
            try
            {
                var settings = new Settings();
                
                // The current values are loaded so the picker can open at the folder that is
                // already stored.
                settings.Load(e.ActionSettings);

                // Without a client the browse is cancelled, and the setting keeps its old value.
                if(!_connector.CreateClient(e.Context, e.ConnectionSettings, out IBoxClient client))
                {
                    e.Cancel = true;

                    return;
                }

                // Only the import folder setting is handled; any other id falls through to the
                // cancel at the end.
                switch (e.CurrentSetting.Id)
                {
                    case Settings.IMPORT_FOLDER_PROPERTY_ID:
                        {
                            var presenter = new BrowseWindowPresenter(
                                new BoxBrowseWindowMediator(client, BrowseTypes.FOLDER),
                                settings.ImportFolder?.Id);

                            e.Context.LogDebugMessage(LogLevel.Debug, "Showing Browse Form");

                            // Only a confirmed pick writes a new value; the folder id and name are
                            // stored together as one serialised moniker, which Settings.Load turns
                            // back into an ItemMoniker.
                            if (DialogUtil.ShowBrowseWindow(presenter, e.Context, settings.FormPosition, out BoxFolder item) == true)
                            {
                                var moniker = new ItemMoniker
                                {
                                    Id = item.Id,
                                    Name = item.Name
                                };

                                e.NewValue = moniker.Serialise();

                                e.Context.LogDebugMessage(LogLevel.Debug, $"Item returned = {item.Id}");

                                // Returning here skips the final cancel, and this is the only path
                                // that keeps the new value.
                                return;
                            }

                            break;
                        }
                }
            }
            catch (Exception ex)
            {        
                // The exception is logged and reported to the user, and the browse then falls
                // through to the cancel.
                e.Context.LogException(LogLevel.Error, ex);
                e.Context.LogUserErrorMessage($"OnBrowseSetting Ex: {ex.Message}");
            }

            // Reached when the dialog is not confirmed, the setting id is not handled, or an
            // exception was caught.
            e.Cancel = true;
        }

        public ActionResult ImportDocuments(
            IContext context,
            ISettings connection_settings,
            ISettings import_documents_settings,
            IEnumerable<string> files_to_import,
            IEnumerable<string> files_to_delete,
            string target_folder,
            out string returned_document_path,
            IDocumentReferenceCollection document_references)
        {
            // The out value must be set on every path, and it stays empty even when the import
            // succeeds.
            returned_document_path = "";

            try
            {
                var settings = new Settings();

                settings.Load(import_documents_settings);

                // A client that cannot be created fails the action without a user message here.
                if(!_connector.CreateClient(context, connection_settings, out IBoxClient boxClient))
                    return ActionResult.Failed;

                // Each list becomes one pipe-joined string, so a.pdf and b.pdf give "a.pdf|b.pdf"
                // and an empty list gives "".
                var files_to_import_string = string.Join("|", files_to_import.NonNull());
                var files_to_delete_string = string.Join("|", files_to_delete.NonNull());

                // Blocks on the async download because this method returns its result
                // synchronously. GetResult rethrows the task's own exception into the catch below.
                // A null folder id is passed when no folder was chosen.
                var res = boxClient.DownloadFilesAsync(settings.ImportFolder?.Id, files_to_import_string, files_to_delete_string, target_folder, settings.DeleteOnDownload, settings.FileCountLimit).GetAwaiter().GetResult();

                if(res.Success)
                {
                    return ActionResult.Success;
                }

                context.LogUserErrorMessage("Download of files from Box failed");

                return ActionResult.Failed;
            }
            catch (Exception ex)
            { 
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage($"ImportDocuments Ex: {ex.Message}");

                return ActionResult.Failed;
            }
        }

        /// <summary>
        /// Holds the setting ids in one place, so declaring the settings and loading them use the
        /// same keys.
        /// </summary>
        private class Settings
        {
            public const string FORM_POSITION = "FormPosition";
            public const string IMPORT_FOLDER_PROPERTY_ID = "ImportFolder";
            public const string FILE_LIMIT_PROPERTY_ID = "FileCountLimit";
            public const string DELETE_ON_DOWNLOAD_PARAM_ID = "DeleteOnDownload";

            public ISetting FormPosition { get; private set; }

            public ItemMoniker ImportFolder { get; private set; }

            public int FileCountLimit { get; private set; }

            public bool DeleteOnDownload { get; private set; }

            public void Load(
            ISettings action_settings )
            {
                // Keeps the setting object itself rather than its value, because it is passed to
                // the browse window.
                FormPosition = action_settings[FORM_POSITION];

                var importFolderValue = action_settings[IMPORT_FOLDER_PROPERTY_ID].Value;

                // An empty value leaves ImportFolder null, which is why callers read it with ?.Id.
                ImportFolder = string.IsNullOrEmpty(importFolderValue) ? null : ItemMoniker.Deserialise(importFolderValue);

                // Passes 0 as the fallback to ValueAsInt32, which matches the declared default of
                // "0".
                FileCountLimit = action_settings[FILE_LIMIT_PROPERTY_ID].ValueAsInt32(0);

                DeleteOnDownload = action_settings[DELETE_ON_DOWNLOAD_PARAM_ID].Checked;
            }

            public static bool SettingDefinitions(
            IContext context,
            ISettings import_documents_settings)
            {
                import_documents_settings.AddTextSetting(
                    settingId: FORM_POSITION,
                    settingName: "Form Position");

                // The browse setting is the one that raises SettingBrowsing, which is handled by
                // OnBrowseSetting.
                import_documents_settings.AddBrowseSetting(
                    settingId: IMPORT_FOLDER_PROPERTY_ID,
                    settingName: "Folder",
                    description: "Enter the folder on Box to import from.");

                // Integer validation and a default of "0" keep the stored value usable by Load.
                import_documents_settings.AddTextSetting(
                    settingId: FILE_LIMIT_PROPERTY_ID,
                    settingName: "File import limit",
                    description: "Specify the maximum number of files to import per session, or leave as 0 for unlimited.",
                    validation: ConnectorTextBoxValidations.ValidateInteger,
                    defaultValue: "0");

                import_documents_settings.AddCheckBoxSetting(
                    settingId: DELETE_ON_DOWNLOAD_PARAM_ID,
                    settingName: "Delete on Download",
                    description: "Delete the downloaded file from Box, after download.");

                // The setting must be added before it can be looked up by id here; it is hidden
                // and holds only the window position.
                import_documents_settings[FORM_POSITION].Visible = false;

                return true;
            }
        }
    }
}
