/*
 * Lets a user pick one file in Box through a browse dialog, downloads it into the job's target
 * folder and records its Box id as a document reference. SettingDefinitions hooks OnBrowseSetting
 * to the settings' SettingBrowsing event and registers three settings, so the Import Folder
 * setting can be filled by browsing Box folders. ImportDocument later reads that stored folder as
 * the starting point of its own file dialog. Both entry points load the nested Settings object
 * fresh from the settings they receive and obtain a client through the shared Connector before
 * talking to Box. Failures are logged through the context and returned as ActionResult.Error
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
    [ActionDescriptor("ImportDocument", "Import Document",
        Description = "Import a Document for processing.")]
    internal class JobImportDocumentProvider : IJobImportDocument
    {
        private readonly Connector _connector;

        public JobImportDocumentProvider(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(IContext context, ISettings import_document_settings)
        {
            // Subscribing here is what makes browsing the Import Folder setting open the Box
            // folder picker in OnBrowseSetting.
            import_document_settings.SettingBrowsing += OnBrowseSetting;
            return Settings.SettingDefinitions(context, import_document_settings);
        }

        public ActionResult ImportDocument(IContext context, ISettings connection_settings, ISettings import_document_settings,
            IEnumerable<string> files_to_import, IEnumerable<string> files_to_delete, string target_folder,
            out string returned_document_path, IDocumentReferenceCollection document_references)
        {
            // The out parameter is cleared first so that every return, including the NoMapping
            // path and the catch block, leaves it null unless a download succeeds.
            returned_document_path = null;

            try
            {
                // load settings
                var settings = new Settings();
                settings.Load(import_document_settings);

                // Create a client
                if (!_connector.CreateClient(context, connection_settings, out IBoxClient client))
                {
                    return ActionResult.Error;
                }

                // This dialog browses documents rather than folders and opens at the configured
                // import folder; when none is stored, ImportFolder is null and a null id is
                // passed.
                var form = new BrowseWindowPresenter(new BoxBrowseWindowMediator(client, BrowseTypes.DOCUMENT), settings.ImportFolder?.Id);

                global::Box.V2.Models.BoxFile selected_file_box = null;

                var result = DialogUtil.ShowBrowseWindow(form, context, settings.FormPosition, out selected_file_box);

                // Any result other than true, such as a cancelled dialog, falls through to
                // NoMapping rather than Error.
                if (result == true)
                {
                    context.LogDebugMessage(LogLevel.Verbose, "Item returned = " + selected_file_box.Id);


                    // The async download is waited on synchronously, and GetAwaiter().GetResult()
                    // rethrows a failure as its original exception, which the catch below logs.
                    // DeleteOnImport is forwarded unchanged to the client.
                    var get_result = client.DownloadFileAsync(selected_file_box.Id, target_folder, settings.DeleteOnImport).GetAwaiter().GetResult();

                    if (get_result.Success)
                    {
                        returned_document_path = get_result.Value;
                        context.LogDebugMessage(LogLevel.Verbose, $"Download of file completed");

                        //add the doc ID to the document reference list
                        document_references.Add("DOCID", "Document ID", selected_file_box.Id, selected_file_box.Id, selected_file_box.Id);

                        return ActionResult.OK;
                    }
                    context.LogUserErrorMessage($"Download of file from Box failed - {get_result.ErrorMessage}");
                    return ActionResult.Error;
                }

                // Nothing selected so don't do anything
                return ActionResult.NoMapping;


            }
            catch (Exception ex)
            {
                // The exception is logged in full and its message shown to the user; the action
                // reports Error and nothing propagates to the caller.
                context.LogException(LogLevel.Error, ex, false);
                context.LogUserErrorMessage($"ImportDocument Ex: {ex.Message}");
                return ActionResult.Error;
            }
        }

        /// <summary>
        /// Runs whenever any setting is browsed but only acts on Import Folder; every path except a
        /// confirmed folder choice ends with e.Cancel set to true.
        /// </summary>
        protected void OnBrowseSetting(object sender, SettingBrowsingEventArgs e)
        {
            try
            {
                // load settings
                var settings = new Settings();
                // Settings come from e.ActionSettings, so the picker opens at the folder currently
                // stored, such as one saved by an earlier browse.
                settings.Load(e.ActionSettings);

                // Create a client
                if (!_connector.CreateClient(e.Context, e.ConnectionSettings, out IBoxClient client))
                {
                    e.Cancel = true;
                    return;
                }

                if (e.CurrentSetting.Id == Settings.IMPORT_FOLDER_PARAM_ID)
                {
                    var form = new BrowseWindowPresenter(new BoxBrowseWindowMediator(client, BrowseTypes.FOLDER), settings.ImportFolder?.Id);

                    global::Box.V2.Models.BoxFolder selected_folder = null;

                    e.Context.LogDebugMessage(LogLevel.Verbose, "Showing Browse Form");

                    var result = DialogUtil.ShowBrowseWindow(form, e.Context, settings.FormPosition, out selected_folder);

                    if (result == true)
                    {
                        // The chosen folder's id and name are serialised into a moniker string;
                        // Settings.Load reverses this with ItemMoniker.Deserialise, and its id
                        // then steers the import dialog.
                        var moniker = new ItemMoniker() {Id = selected_folder.Id, Name = selected_folder.Name};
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

            // Reached when a different setting was browsed, the dialog was not confirmed, or an
            // exception was caught.
            e.Cancel = true;
        }

        /// <summary>
        /// Action settings definition.
        /// </summary>
        private class Settings
        {
            public const string FORM_POSITION = "FormPosition";
            public const string IMPORT_FOLDER_PARAM_ID = "ImportFolder";
            public const string DELETE_ON_IMPORT_PARAM_ID = "DeleteOnImport";

            public static readonly string[] IMPORT_FILE_TYPES = new string[] { "bmp", "gif", "jpg", "jp2", "tif", "tiff", "pdf", "png" };
            /// <summary>
            /// Recomputed on each read; with the current list it yields
            /// "*.bmp|*.gif|*.jpg|*.jp2|*.tif|*.tiff|*.pdf|*.png".
            /// </summary>
            public static string FileTypes => string.Join("|", IMPORT_FILE_TYPES.Select(x => "*." + x).ToList());

            #region Settings properties

            public ISetting FormPosition { get; private set; }

            public ItemMoniker ImportFolder { get; private set; }

            public bool DeleteOnImport { get; private set; }

            #endregion

            /// <summary>
            /// Reads each setting by the ids that SettingDefinitions registers, so both must use
            /// the same constants.
            /// </summary>
            public void Load(ISettings action_settings)
            {
                FormPosition = action_settings[FORM_POSITION];
                var import_folder_json = action_settings[IMPORT_FOLDER_PARAM_ID].Value;
                // An empty or missing stored value means no folder has been chosen and gives a
                // null ImportFolder without attempting deserialisation.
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
                import_settings.AddCheckBoxSetting(DELETE_ON_IMPORT_PARAM_ID, "Delete on Import",
                    "Delete the imported file from Box, after download.");

                // mark as hidden.
                import_settings[FORM_POSITION].Visible = false;

                // Returns true unconditionally; no definition step reports failure.
                return true;
            }
        }
    }
}
