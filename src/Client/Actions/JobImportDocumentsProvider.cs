/*
 * Imports files from a configured Box folder in a single batch call, with no dialog at import
 * time; only the Import Folder setting is chosen interactively, through OnBrowseSetting.
 * SettingDefinitions subscribes that handler and registers four settings, including a numeric file
 * count limit. ImportDocuments loads those settings, creates a client through the shared
 * Connector, flattens the caller's import and delete lists into pipe-separated strings and hands
 * everything to the client's batch download. The outcome of that one call decides between
 * ActionResult.OK and ActionResult.Error, and exceptions are logged and reported as Error.
 */
using System;
using System.Collections.Generic;
using PriraTor.Connectors.Box.Library;
using PriraTor.Connectors.Box.UI;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.Presenters;
using IContext = PriraTor.Connectors.Sdk.Client.IContext;
using PriraTor.Connectors.Sdk.Extensions;

namespace PriraTor.Connectors.Box.Client.Actions
{
    [ActionDescriptor("ImportDocuments", "Import Documents",
        Description = "Import Documents for processing.")]
    internal class JobImportDocumentsProvider : IJobImportDocuments
    {
        private readonly Connector _connector;

        public JobImportDocumentsProvider(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(IContext context, ISettings import_document_settings)
        {
            import_document_settings.SettingBrowsing += OnBrowseSetting;
            return Settings.SettingDefinitions(context, import_document_settings);
        }

        public ActionResult ImportDocuments(IContext context, ISettings connection_settings, ISettings import_documents_settings,
            IEnumerable<string> files_to_import, IEnumerable<string> files_to_delete, string target_folder, out string returned_document_path,
            IDocumentReferenceCollection document_references)
        {
            // No path here sets a document path; null is assigned up front because the out
            // parameter must be set before every return, including the catch.
            returned_document_path = null;

            try
            {
                // load settings
                var settings = new Settings();
                settings.Load(import_documents_settings);

                // Create a client
                if (!_connector.CreateClient(context, connection_settings, out IBoxClient client))
                {
                    return ActionResult.Error;
                }

                // Both lists are joined with "|" after NonNull; for example "a.pdf" and "b.pdf"
                // give "a.pdf|b.pdf", and an empty list gives an empty string.
                var import_filter = string.Join("|", files_to_import.NonNull());
                var delete_filter = string.Join("|", files_to_delete.NonNull());

                // The folder id is null when no import folder is stored. The call blocks on the
                // async batch download with DeleteOnImport and FileCountLimit forwarded unchanged,
                // and any exception surfaces in the catch below.
                var get_result = client.DownloadFilesAsync(settings.ImportFolder?.Id, import_filter, delete_filter, target_folder, settings.DeleteOnImport, settings.FileCountLimit).GetAwaiter().GetResult();

                if (get_result.Success)
                {
                    context.LogDebugMessage(LogLevel.Verbose, $"Download of files completed");

                    return ActionResult.OK;
                }

                context.LogUserErrorMessage($"Download of files from Box failed");
                return ActionResult.Error;
            }
            catch (Exception ex)
            {
                // The exception is logged in full and its message shown to the user; the action
                // reports Error instead of throwing.
                context.LogException(LogLevel.Error, ex, false);
                context.LogUserErrorMessage($"ImportDocuments Ex: {ex.Message}");
                return ActionResult.Error;
            }
        }

        /// <summary>
        /// Runs for any browsed setting but only acts on Import Folder; a confirmed folder choice
        /// returns early with a new value, and every other path sets e.Cancel to true.
        /// </summary>
        protected void OnBrowseSetting(object sender, SettingBrowsingEventArgs e)
        {
            try
            {
                // load settings
                var settings = new Settings();
                settings.Load(e.ActionSettings);

                // Create a client
                if (!_connector.CreateClient(e.Context, e.ConnectionSettings, out IBoxClient client))
                {
                    e.Cancel = true;
                    return;
                }

                if (e.CurrentSetting.Id == Settings.IMPORT_FOLDER_PARAM_ID)
                {
                    // The picker shows folders only and starts at the stored folder, or at a null
                    // id when none is stored.
                    var form = new BrowseWindowPresenter(new BoxBrowseWindowMediator(client, BrowseTypes.FOLDER), settings.ImportFolder?.Id);

                    global::Box.V2.Models.BoxFolder selected_folder = null;

                    e.Context.LogDebugMessage(LogLevel.Verbose, "Showing Browse Form");

                    var result = DialogUtil.ShowBrowseWindow(form, e.Context, settings.FormPosition, out selected_folder);

                    if (result == true)
                    {
                        // The selected folder is stored as a serialised moniker, which Load turns
                        // back into ImportFolder for the next import run.
                        var moniker = new ItemMoniker() { Id = selected_folder.Id, Name = selected_folder.Name };
                        e.NewValue = moniker.Serialise();
                        e.Context.LogDebugMessage(LogLevel.Verbose, "Item returned = " + selected_folder.Id);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                e.Context.LogException(LogLevel.Error, ex, false);
                e.Context.LogUserErrorMessage($"OnBrowseSetting Ex: {ex.Message}");
            }

            // Reached when another setting was browsed, the dialog was not confirmed, or an
            // exception was caught.
            e.Cancel = true;

        }

        /// <summary>
        /// Action settings definition.
        /// </summary>
        private class Settings
        {
            public const string FORM_POSITION = "FormPosition";
            public const string FILE_LIMIT_PROPERTY_ID = "FileCountLimit";
            public const string IMPORT_FOLDER_PARAM_ID = "ImportFolder";
            public const string DELETE_ON_IMPORT_PARAM_ID = "DeleteOnImport";
            
            #region Settings properties

            public ISetting FormPosition { get; private set; }

            public ItemMoniker ImportFolder { get; private set; }

            public int FileCountLimit { get; private set; }

            public bool DeleteOnImport { get; private set; }
            #endregion

            public void Load(ISettings action_settings)
            {
                FormPosition = action_settings[FORM_POSITION];
                // ValueAsInt32 is given 0 as its fallback, matching the setting's default of "0",
                // which its description presents to the user as unlimited.
                FileCountLimit = action_settings[FILE_LIMIT_PROPERTY_ID].ValueAsInt32(0);
                var import_folder_json = action_settings[IMPORT_FOLDER_PARAM_ID].Value;
                // An empty or missing stored value gives a null ImportFolder without attempting
                // deserialisation.
                ImportFolder = string.IsNullOrEmpty(import_folder_json) ? null : ItemMoniker.Deserialise(import_folder_json);
                DeleteOnImport = action_settings[DELETE_ON_IMPORT_PARAM_ID].Checked;
            }

            /// <summary>
            /// Gets the setting definitions.
            /// </summary>
            public static bool SettingDefinitions(IContext context, ISettings import_settings)
            {
                import_settings.AddTextSetting(FORM_POSITION, "Form Position", "");
                import_settings.AddBrowseSetting(IMPORT_FOLDER_PARAM_ID, "Import Folder", "Enter the folder on Box to import from.");
                // NumericOnly restricts the input and "0" is the initial value, so a new action
                // starts at the value described as unlimited.
                import_settings.AddTextSetting(FILE_LIMIT_PROPERTY_ID, "File import limit", "Specify the maximum number of files to import per session, or leave as 0 for unlimited.", 
                    ConnectorTextBoxValidations.NumericOnly, "0");
                import_settings.AddCheckBoxSetting(DELETE_ON_IMPORT_PARAM_ID, "Delete on Import", "Delete the imported file from Box, after download.");
                
                // mark as hidden.
                import_settings[FORM_POSITION].Visible = false;

                // Returns true unconditionally.
                return true;
            }
        }
    }

    
}
